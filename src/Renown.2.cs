using CysaRa;

namespace CysaRa.Content {
    // The ladder of ranks a clan's standing with the player steps through, from enemy to friendly.
    internal static class Renown {
        internal const int Bottom = -100;
        internal const int Top = 100;

        // The floor of each rank, bottom to top:
        // hated, hostile, unfriendly, neutral, friendly, honoured, revered, kinsworn.
        //
        //	Hated       -100 to  -71
        //	Hostile      -70 to  -41
        //	Unfriendly   -40 to  -11
        //	Neutral      -10 to   9    zero stands at Neutral
        //	Friendly      10 to  39
        //	Honoured      40 to  69
        //	Revered       70 to  89
        //	Kinsworn      90 to 100
        private static readonly int[] Floors = { Bottom, -70, -40, -10, 10, 40, 70, 90 };

        private static readonly string[] Keys = {
            "standing_hated", "standing_hostile", "standing_unfriendly", "standing_neutral",
            "standing_friendly", "standing_honoured", "standing_revered", "standing_kinsworn"
        };

        internal static Rank Of(int reputation) {
            for (int i = Floors.Length - 1; i >= 0; i--) {
                if (reputation >= Floors[i]) {
                    return (Rank)i;
                }
            }
            return Rank.Hated;
        }

        internal static string Name(int reputation) {
            return Loc.T(Keys[(int)Of(reputation)]);
        }

        internal static string Token(int reputation) {
            return Loc.Token(Keys[(int)Of(reputation)]);
        }

        // Only the bottom two ranks attack.
        internal static bool Attacks(int reputation) {
            return (int)Of(reputation) <= 1;
        }

        internal static bool Welcomes(int reputation) {
            return (int)Of(reputation) >= 4;
        }

        internal static bool Trades(int reputation) {
            return (int)Of(reputation) >= 2;
        }

        internal static int FloorOf(Rank rank) {
            return Floors[(int)rank];
        }

        // The top of the last rank is the top of the ladder, not a floor one above the top.
        internal static int CeilingOf(Rank rank) {
            return (int)rank < Floors.Length - 1 ? Floors[(int)rank + 1] - 1 : Top;
        }

        internal static float PartWay(int reputation) {
            Rank rank = Of(reputation);
            int floor = FloorOf(rank);
            int ceiling = CeilingOf(rank);
            return ceiling <= floor ? 1f : UnityEngine.Mathf.Clamp01((float)(reputation - floor) / (ceiling - floor));
        }

        internal static UnityEngine.Color Colour(int reputation) {
            switch (Of(reputation)) {
                case Rank.Hated: return new UnityEngine.Color(0.72f, 0.12f, 0.11f, 0.95f);
                case Rank.Hostile: return new UnityEngine.Color(0.82f, 0.28f, 0.14f, 0.95f);
                case Rank.Unfriendly: return new UnityEngine.Color(0.85f, 0.55f, 0.18f, 0.95f);
                case Rank.Neutral: return new UnityEngine.Color(0.85f, 0.78f, 0.35f, 0.95f);
                case Rank.Friendly: return new UnityEngine.Color(0.55f, 0.75f, 0.32f, 0.95f);
                case Rank.Honoured: return new UnityEngine.Color(0.35f, 0.74f, 0.35f, 0.95f);
                case Rank.Revered: return new UnityEngine.Color(0.30f, 0.72f, 0.60f, 0.95f);
                default: return new UnityEngine.Color(0.40f, 0.70f, 0.90f, 0.95f);
            }
        }
    }
}
