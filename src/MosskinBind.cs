// How Mosskin's own body sits on the Troll he is built on, for the parts fitted onto the creature afterwards (his trees).
using UnityEngine;

namespace CysaRa.Content
{
    internal static class MosskinBind
    {
        /// <summary>His body is made at the creature's own size and place (Mosskin.Register sets it at scale 1, at the root), so fitted parts keep theirs.</summary>
        internal static float FitScale => 1f;
        internal static Vector3 FitShift => Vector3.zero;
    }
}
