// The plug-in's own RunawayMath, written from its users: the numbers RunawayGuard judges item drops by.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// RunawayGuard's arithmetic: a drop woken at the very centre of the world was given no place; a
    /// spot is a prefab at one place to the centimetre; copies counted on one spot stay counted for a
    /// minute, and more than Cap frames of copies there within it is a runaway; a drop lying under the
    /// ground near the centre is in the buried pile.
    /// </summary>
    internal static class RunawayMath
    {
        /// <summary>How long a spot's count (and a log line) stays fresh, in seconds.</summary>
        internal const float Window = 60f;

        /// <summary>Frames of copies on one spot within the window that are still allowed.</summary>
        internal const int Cap = 120;

        /// <summary>How far from the centre, across the ground, the buried pile reaches.</summary>
        internal const float PileReach = 4f;

        /// <summary>How far under the centre's ground a drop must lie to count as buried.</summary>
        internal const float Buried = 0.5f;

        internal static bool AtOrigin(Vector3 at) => at.sqrMagnitude < 0.0001f;

        internal static bool OverCap(int made) => made > Cap;

        internal static bool Fresh(float start, float now) => now >= start && now - start < Window;

        /// <summary>A prefab on one spot, to the centimetre.</summary>
        internal static long SpotKey(int prefab, Vector3 at)
        {
            int x = Mathf.RoundToInt(at.x * 100f);
            int y = Mathf.RoundToInt(at.y * 100f);
            int z = Mathf.RoundToInt(at.z * 100f);
            int place = (x * 73856093) ^ (y * 19349663) ^ (z * 83492791);
            return ((long)prefab << 32) | (uint)place;
        }

        /// <summary>Whether a drop lies in the pile buried at the centre: near it across the ground, and under the ground there.</summary>
        internal static bool InPile(Vector3 at, float ground)
        {
            return new Vector2(at.x, at.z).magnitude <= PileReach && at.y < ground - Buried;
        }
    }
}
