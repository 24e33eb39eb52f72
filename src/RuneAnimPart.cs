/*
 * A plain holder of per-part state with no behaviour of its own; LampBase starts at -1, and
 * Radius, Shine and BaseColor have non-zero defaults.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class RuneAnimPart
    {
        internal Transform Pivot;
        internal Renderer Shown;
        internal Vector3 RestPos;
        internal Vector3 LastPos;
        internal float Rate;
        internal float Spun;
        internal float Ease;
        internal Color BaseColor = Color.white;
        internal float Radius = 0.5f;
        internal float Shine = 1f;
        internal float LampBase = -1f;

        internal float Turn;
    }
}
