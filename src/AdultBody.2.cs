using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The model a Young grows into, and which pack dragon type it
    /// belongs to.</summary>
    sealed class AdultBody
    {
        /// <summary>
        /// Name, model and dragon type describe one adult form a Young can grow into.
        /// </summary>
        internal string Name;
        internal GameObject Model;
        internal PackDragonType Type;
        internal bool Moder;
    }
}
