/*
 * Maps a reputation score between -100 and 100 onto eight ranks, from hated to kinsworn, by fixed
 * floors. The other members build on Of: localized names and tokens, the thresholds for attacking,
 * trading and welcoming, a rank's range, how far the score sits within it, and a display colour.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Renown
    {
        internal const int Bottom = -100;
        internal const int Top = 100;

        /// <summary>
        /// Ascending lower bounds, one per rank, indexed by the Rank value; Keys follows the same
        /// order.
        /// </summary>
        private static readonly int[] Floors = { -100, -70, -40, -10, 10, 40, 70, 90 };

        private static readonly string[] Keys =
        {
            "standing_hated", "standing_hostile", "standing_unfriendly", "standing_neutral",
            "standing_friendly", "standing_honoured", "standing_revered", "standing_kinsworn"
        };

        /// <summary>
        /// Scans from the highest floor down and returns the first one that is met. For example, 25
        /// fails 90, 70 and 40, passes 10 and gives index 4. A score below -100 gives Rank.Hated.
        /// </summary>
        internal static Rank Of(int reputation)
        {
            for (int i = Floors.Length - 1; i >= 0; i--)
            {
                if (reputation >= Floors[i]) return (Rank)i;
            }
            return Rank.Hated;
        }

        internal static string Name(int reputation)
        {
            return Loc.T(Keys[(int)Of(reputation)]);
        }

        internal static string Token(int reputation)
        {
            return Loc.Token(Keys[(int)Of(reputation)]);
        }

        /// <summary>
        /// True for hated and hostile (below -40); Trades starts at -40 and Welcomes at 10.
        /// </summary>
        internal static bool Attacks(int reputation)
        {
            return Of(reputation) <= Rank.Hostile;
        }

        internal static bool Welcomes(int reputation)
        {
            return Of(reputation) >= Rank.Friendly;
        }

        internal static bool Trades(int reputation)
        {
            return Of(reputation) >= Rank.Unfriendly;
        }

        internal static int FloorOf(Rank rank)
        {
            return Floors[(int)rank];
        }

        internal static int CeilingOf(Rank rank)
        {
            // The top of a range is one below the next floor; the last rank ends at Top. For
            // example, the range starting at 10 ends at 39.
            return (int)rank < Floors.Length - 1 ? Floors[(int)rank + 1] - 1 : Top;
        }

        internal static float PartWay(int reputation)
        {
            Rank rank = Of(reputation);
            int floor = FloorOf(rank);
            int ceiling = CeilingOf(rank);
            if (ceiling <= floor) return 1f;
            // For example, 25 in the 10 to 39 range gives 15 / 29, about 0.52. Scores outside -100
            // to 100 are clamped to 0 or 1.
            return Mathf.Clamp01((float)(reputation - floor) / (ceiling - floor));
        }

        internal static Color Colour(int reputation)
        {
            switch (Of(reputation))
            {
                case Rank.Hated: return new Color(0.72f, 0.12f, 0.11f, 0.95f);
                case Rank.Hostile: return new Color(0.82f, 0.28f, 0.14f, 0.95f);
                case Rank.Unfriendly: return new Color(0.85f, 0.55f, 0.18f, 0.95f);
                case Rank.Neutral: return new Color(0.85f, 0.78f, 0.35f, 0.95f);
                case Rank.Friendly: return new Color(0.55f, 0.75f, 0.32f, 0.95f);
                case Rank.Honoured: return new Color(0.35f, 0.74f, 0.35f, 0.95f);
                case Rank.Revered: return new Color(0.3f, 0.72f, 0.6f, 0.95f);
                // The default case covers the highest rank.
                default: return new Color(0.4f, 0.7f, 0.9f, 0.95f);
            }
        }
    }
}
