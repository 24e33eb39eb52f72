using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>One placed spot the beam can point at: where it is, which kind it answers to, and who created it.</summary>
    internal sealed class AreaInfo
    {
        internal Vector3 At;
        internal AreaKind Kind;
        internal bool DayOnly;
        internal long Creator;
        /// <summary>What the spot tells a player it is: its name where it has one, otherwise the kind it answers to.</summary>
        internal string Title => Name.Length > 0 ? Name : WorkAreas.KindName(Kind);

        /// <summary>
        /// Spots cover 12 units unless a radius is set.
        /// </summary>
        internal float Radius = 12f;
        /// <summary>
        /// An empty name makes Title fall back to the kind name.
        /// </summary>
        internal string Name = "";
        internal ZDOID Id = ZDOID.None;
    }
}
