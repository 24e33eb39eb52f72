using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The shot that still has to happen inside a throw's animation.</summary>
    internal sealed class LaterThrow
    {
        /// <summary>
        /// The object made for the shot, the rule it follows and the asset it came from are kept
        /// together until the animation fires it.
        /// </summary>
        internal GameObject Made;
        internal ThrowRule Rule;
        internal string Asset;
    }
}
