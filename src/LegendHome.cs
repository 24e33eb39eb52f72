using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A Legend's claim on the world: where it stands now, what it
    /// is called, and how it last found its way home.
    /// </summary>
    internal sealed class LegendHome
    {
        internal string Id = "";
        internal string Prefab = "";
        /// <summary>Ground under the thing while it is where we found it.</summary>
        internal Vector3 At;
        /// <summary>How far it may have strayed and still be the same home.</summary>
        internal float Reach;
        /// <summary>A container is colonised by supporter items.</summary>
        internal bool Chest;
        internal Heightmap.Biome Land;
        /// <summary>
        /// Quarter, Band and Stars are stored exactly as given; nothing in this file reads them.
        /// </summary>
        internal int Quarter;
        internal int Band;
        internal int Stars;
        internal string Source = "";
    }
}
