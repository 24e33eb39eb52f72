using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    // One score from what a player's realm already shows, five tiers, and each tier's numbers, extra stars and escort for a raid.
    // The score reads what the realm holds, the trophies on its walls, the bosses its people have beaten, how many factions are hostile to it and how far its name has travelled.
    // Everything here is arithmetic on numbers already computed by the host, so nothing raises on a null or a zero.
    internal static class SiegeScaleMath
    {
        /// <summary>
        /// Tier numbers index every per-tier array below, so they must stay 0 to 4 in order and
        /// match Tiers.
        /// </summary>
        internal const int Quiet = 0;
        internal const int Noticed = 1;
        internal const int Coveted = 2;
        internal const int Hunted = 3;
        internal const int Infamous = 4;
        internal const int Tiers = 5;

        /// <summary>
        /// One key per tier, in the same order as the tier numbers.
        /// </summary>
        internal static readonly string[] TierKeys = { "quiet", "noticed", "coveted", "hunted", "infamous" };

        // Caps on each part of the 0 to 100 score. Wealth is the largest single part,
        // and users count only past the first, so a lone player adds nothing.
        internal const float MostWealth = 35f;
        internal const float MostSize = 20f;
        internal const float MostProgress = 25f;
        internal const float MostFame = 15f;
        internal const float MostHostility = 6f;
        internal const float MostUsers = 10f;

        internal const int MostStars = 3;
        internal const int MostEscort = 12;

        // How far a folk's standing drifts each day when the realm's wealth outgrows what they tolerate, and where it stops.
        internal const float EnvyBase = 4000f;
        internal const int EnvyMostPerDay = 4;
        internal const int EnvyFloor = -60;

        internal const int HostileLine = -40;
        internal const int WarnLine = -30;

        internal const int AlliedLine = 40;
        internal const int TributeCoins = 100;
        internal const int TributeStep = 5;
        internal const int TributeTop = 10;
        internal const int TributesPerDay = 2;

        internal const float NearTerritory = 600f;
        internal const float FrontTerritory = 1500f;
        internal const float BorderPush = 3f;

        /// <summary>
        /// Worth per unit of each item by prefab name. Names match exactly and case counts;
        /// anything unlisted is worth nothing.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Values = new
            System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "Coins",            1 }, { "Amber",   5 }, { "AmberPearl",  10 }, { "Ruby",       20 }, { "SilverNecklace", 30 },
            { "CopperOre",        1 }, { "TinOre",  1 }, { "IronScrap",    2 }, { "SilverOre",    4 }, { "BlackMetalScrap",   6 }, { "FlametalOre",   10 }, { "FlametalOreNew",   10 },
            { "Copper",           3 }, { "Tin",     2 }, { "Bronze",      5 }, { "Iron",         6 }, { "Silver",         10 }, { "BlackMetal",     14 }, { "Flametal",         25 }, { "FlametalNew",      25 },
            { "Eitr",            10 },
            { "GemstoneRed",     40 }, { "GemstoneBlue", 40 }, { "GemstoneGreen", 40 },
        };

        private static readonly HashSet<string> BossTrophies = new HashSet<string>(StringComparer.Ordinal)
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader",
        };

        /// <summary>
        /// The lowest score for each tier. They must rise, because TierOf walks down from the top
        /// and takes the first floor met.
        /// </summary>
        internal static readonly int[] TierFloors = { 0, 20, 40, 60, 80 };
        internal static readonly float[] Numbers = { 1f, 1.15f, 1.3f, 1.5f, 1.75f };
        internal static readonly int[] ExtraStars = { 0, 0, 1, 1, 2 };
        internal static readonly int[] Escorts = { 0, 2, 3, 4, 6 };
        internal static readonly bool[] Leaders = { false, false, false, true, true };

        private static int Clamp(int value, int low, int high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        private static float Clamp(float value, float low, float high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        /// <summary>
        /// A null or unknown prefab counts as zero rather than failing.
        /// </summary>
        internal static int ValueOf(string prefab)
        {
            int value;
            return prefab != null && Values.TryGetValue(prefab, out value) ? value : 0;
        }

        internal static bool IsBossTrophy(string prefab)
        {
            return prefab != null && BossTrophies.Contains(prefab);
        }

        // A piece's weight in the realm's size by its material, so harder materials count for more.
        internal static float MaterialWeight(int material)
        {
            // Unlisted materials fall back to the lightest weight.
            switch (material)
            {
                case 0:  return 1f;
                case 8:  return 1f;
                case 3:  return 1.5f;
                case 1:  return 2f;
                case 7:  return 2f;
                case 2:  return 3f;
                case 4:  return 3f;
                case 6:  return 3f;
                case 5:  return 4f;
                default: return 1f;
            }
        }

        internal static float WealthPart(float wealth)
        {
            // Grows with the logarithm, so each tenfold rise in wealth adds the same amount. For
            // example, 1800 wealth gives 15 times log10(10), which is 15. The cap of 35 is reached
            // near 43,000. Negative wealth counts as none.
            return System.Math.Min(MostWealth, MostFame * (float)System.Math.Log10(1.0 + System.Math.Max(0.0, wealth) / 200.0));
        }

        internal static float SizePart(float weightedPieces)
        {
            // For example, 450 weighted pieces give 7 times log10(10), which is 7. The cap of 20
            // needs about 36,000.
            return System.Math.Min(MostSize, 7f * (float)System.Math.Log10(1.0 + System.Math.Max(0.0, weightedPieces) / 50.0));
        }

        internal static float ProgressPart(int bosses, int bossTrophies, int trophies)
        {
            // Ordinary trophies add a quarter each, up to 6, so 24 trophies fill this share.
            float cabin = System.Math.Min(6f, 0.25f * System.Math.Max(0, trophies));
            // Bosses and boss trophies are each held to 0 to 7. For example, 3 bosses, 2 boss
            // trophies and 10 trophies give 7.5 + 3 + 2.5, which is 13.
            return System.Math.Min(MostProgress, 2.5f * Clamp(bosses, 0, 7) + 1.5f * Clamp(bossTrophies, 0, 7) + cabin);
        }

        // Hostile factions add to a realm's fame, up to their own cap.
        internal static float FamePart(int fame, int hostileFactions)
        {
            // Fame 90 gives 5 times log10(10), which is 5. Each hostile faction adds 2, so a third
            // one already reaches the cap of 6.
            return System.Math.Min(MostFame, 5f * (float)System.Math.Log10(1.0 + System.Math.Max(0, fame) / 10.0))
                   + System.Math.Min(MostHostility, 2f * System.Math.Max(0, hostileFactions));
        }

        internal static float UsersPart(int users)
        {
            // One user gives 0 and three give 6. The cap of 10 is met from the fifth user on.
            return System.Math.Min(MostUsers, 3f * System.Math.Max(0, users - 1));
        }

        internal static int Score(float wealth, float weightedPieces, int bosses, int bossTrophies, int trophies, int fame, int hostileFactions, int users)
        {
            double total = WealthPart(wealth) + SizePart(weightedPieces) + ProgressPart(bosses, bossTrophies, trophies)
                           + FamePart(fame, hostileFactions) + UsersPart(users);
            // Rounded and held to 0 to 100, whatever the parts add up to.
            return Clamp((int)System.Math.Round(total), 0, TributeCoins);
        }

        /// <summary>
        /// For example, a score of 45 is Coveted and 80 or more is Infamous. Anything below 20,
        /// negatives included, is Quiet.
        /// </summary>
        internal static int TierOf(int score)
        {
            for (var tier = Infamous; tier > Quiet; tier--)
            {
                if (score >= TierFloors[tier]) return tier;
            }

            return Quiet;
        }

        internal static float NumbersFor(int tier, float strength, float cap)
        {
            tier = Clamp(tier, Quiet, Infamous);
            float spare = Numbers[tier] - 1f;
            // Only the share above 1 scales with strength, and strength is held to 0.25 to 2. For
            // example, Hunted at strength 2 gives 1 + 0.5 × 2, which is 2.
            float numbers = 1f + spare * Clamp(strength, 0.25f, 2f);
            // The cap is held to 1 to 3, and the result never drops below 1.
            return System.Math.Max(1f, System.Math.Min(numbers, Clamp(cap, 1f, 3f)));
        }

        internal static int StarsFor(int tier, float strength)
        {
            tier = Clamp(tier, Quiet, Infamous);
            // Strength above 1 adds no stars, only weaker settings reduce them. Infamous at
            // strength 0.25 gives Round(0.5), which is 0 because Math.Round rounds to the even
            // number.
            return Clamp((int)System.Math.Round(ExtraStars[tier] * System.Math.Min(1f, Clamp(strength, 0.25f, 2f))), 0, 2);
        }

        internal static int EscortFor(int tier, float strength, float cap)
        {
            tier = Clamp(tier, Quiet, Infamous);
            // The escort limit is four per unit of cap, so a cap of 1 allows 4 and a cap of 3
            // allows 12, which is also MostEscort.
            return Clamp((int)System.Math.Round(Escorts[tier] * Clamp(strength, 0.25f, 2f)), 0,
                System.Math.Min(MostEscort, (int)System.Math.Round(4f * Clamp(cap, 1f, 3f))));
        }

        // The highest tier a realm can reach, one step for every two bosses beaten.
        internal static int TierCap(int bosses)
        {
            // 0 bosses cap at Noticed, 1 or 2 bosses at Coveted, 3 or 4 at Hunted, and 5 or more
            // at Infamous. Quiet is never the cap.
            return Clamp(1 + (Clamp(bosses, 0, 7) + 1) / 2, 1, 4);
        }

        internal static int CappedTier(int tier, int bosses)
        {
            return System.Math.Min(Clamp(tier, Quiet, Infamous), TierCap(bosses));
        }

        internal static bool LeaderFor(int tier)
        {
            return Leaders[Clamp(tier, Quiet, Infamous)];
        }

        internal static int Spawned(int max, float numbers)
        {
            // Max is read as at least 1 and the result is held to 1 to 100. For example, 4 with
            // numbers 1.5 gives 6.
            return Clamp((int)System.Math.Round(System.Math.Max(1, max) * numbers), 1, 100);
        }

        // A creature already past the usual stars keeps its own level.
        internal static int RaisedStars(int maxLevel, int extra)
        {
            if (maxLevel > MostStars) return maxLevel;
            // For example, level 1 with 2 extra stars gives 3, and anything higher is still held
            // to MostStars.
            return Clamp(System.Math.Max(1, maxLevel) + System.Math.Max(0, extra), 1, MostStars);
        }

        // The wealth a folk tolerates before envy sets in, higher for mightier folk, more villages, better standing and the realm's own folk.
        internal static float EnvyThreshold(int might, int villages, int standing, bool ownFolk)
        {
            // For example, might 2, 4 villages and standing 50 for another folk give size 1.4 and
            // grace 2, so 4000 × 1.4 × 2 is 11,200.
            float size = 0.5f + 0.25f * System.Math.Max(0, might) + 0.1f * Clamp(villages, 0, 10);
            // Only standing between 0 and 100 raises the grace, and negative standing counts as 0.
            float grace = 1f + System.Math.Max(0, System.Math.Min(standing, 100)) / 50f;
            return EnvyBase * size * grace * (ownFolk ? 2f : 1f);
        }

        internal static int EnvyDrift(float wealth, float threshold)
        {
            // A threshold of zero or below never drifts, which also keeps the division below from
            // failing.
            if (threshold <= 0f || wealth <= threshold) return 0;
            float over = wealth / threshold - 1f;
            // Drift is one step plus two for each whole multiple over. Wealth at twice the
            // threshold gives 3, and the result is capped at 4 a day.
            return Clamp(1 + (int)System.Math.Floor(2f * over), 1, EnvyMostPerDay);
        }

        // The first time standing would cross into hostility it stops one short and warns instead.
        internal static int Envied(int standing, int drift, bool warned, out bool warnNow, out bool turnsHostile)
        {
            warnNow = false;
            turnsHostile = false;
            // Once standing sits at the floor it stops moving.
            if (drift <= 0 || standing <= EnvyFloor) return standing;

            int next = System.Math.Max(EnvyFloor, standing - System.Math.Min(drift, EnvyMostPerDay));
            if (standing > HostileLine && next <= HostileLine)
            {
                if (!warned)
                {
                    warnNow = true;
                    // For example, standing -38 with a drift of 4 would reach -42. Unwarned, it
                    // stops at -39 and warns, and the next drift crosses.
                    return System.Math.Max(next, HostileLine + 1);
                }

                turnsHostile = true;
                return next;
            }

            // Passing the warn line also warns, but only if no warning has been given yet.
            if (!warned && standing > WarnLine && next <= WarnLine) warnNow = true;
            return next;
        }

        internal static int Tribute(int standing, int paidToday)
        {
            // At most two payments a day, and none once standing reaches 10. From 7, one payment
            // gives 10, not 12.
            if (paidToday >= TributesPerDay || standing >= TributeTop) return standing;
            return System.Math.Min(TributeTop, standing + TributeStep);
        }

        internal static float RaidWeight(int standing, bool allied, float territoryDistance, bool envious)
        {
            // Allies and folk at 40 or more never raid.
            if (allied || standing >= AlliedLine) return 0f;

            // Every 20 points below zero adds one. For example, standing -40 that is envious and
            // within 600 gives 1 + 2 + 2 + 3, which is 8.
            float weight = 1f + System.Math.Max(0, -standing) / 20f;
            if (envious) weight += 2f;
            if (territoryDistance <= NearTerritory) weight += BorderPush;
            else if (territoryDistance <= FrontTerritory) weight += 1f;
            return weight;
        }

        // Picks an index by weight; the roll is held inside zero to one, and with no positive weight nothing is picked.
        internal static int Pick(float[] weights, float roll)
        {
            if (weights == null) return -1;

            float total = 0f;
            for (var i = 0; i < weights.Length; i++)
            {
                total += System.Math.Max(0f, weights[i]);
            }

            if (total <= 0f) return -1;

            // Holding the roll below 1 keeps a roll of exactly 1 from running past the last
            // weight. For example, weights 1 and 3 with roll 0.5 give 2, which skips the first and
            // picks index 1.
            float left = Clamp(roll, 0f, 0.9999f) * total;
            for (var i = 0; i < weights.Length; i++)
            {
                float weight = System.Math.Max(0f, weights[i]);
                if (left < weight) return i;
                left -= weight;
            }

            // Reached only by rounding at the very end.
            return -1;
        }
    }
}
