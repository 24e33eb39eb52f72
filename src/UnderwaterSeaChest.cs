/*
 * Keeps a list of enabled wreck chests, kept current by OnEnable and OnDisable, and answers two
 * searches over it: a count within a horizontal radius and the nearest in 3D. Both walk backwards
 * so destroyed entries drop out in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks a wreck chest, so opening it can refill it and the chests near a place can be found.
    /// </summary>
    internal sealed class UnderwaterSeaChest : MonoBehaviour
    {
        internal static readonly List<UnderwaterSeaChest> Live = new List<UnderwaterSeaChest>();

        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        /// <summary>
        /// Height is ignored, so a chest far below the point still counts.
        /// </summary>
        internal static int Within(Vector3 at, float reach)
        {
            int found = 0;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                UnderwaterSeaChest c = Live[i];
                if (c == null) { Live.RemoveAt(i); continue; }
                if (Utils.DistanceXZ(c.transform.position, at) <= reach) { found++; }
            }
            return found;
        }

        internal static UnderwaterSeaChest Nearest(Vector3 at, float reach, out float metres)
        {
            UnderwaterSeaChest found = null;
            // With nothing in reach, metres stays at reach and null returns; on a tie the lower
            // index wins.
            metres = reach;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                UnderwaterSeaChest c = Live[i];
                if (c == null) { Live.RemoveAt(i); continue; }
                float d = Vector3.Distance(c.transform.position, at);
                if (d <= metres) { metres = d; found = c; }
            }
            return found;
        }
    }
}
