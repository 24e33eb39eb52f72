// The villages of the later lands in numbers: one row for each of the six kinds, and the plain arithmetic on them.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The six biome villages, kept free of the game: stilt villages in the swamp (0), stone halls
    /// in the mountains (1), timber forts on the plains (2), Dvergr outposts in the mistlands (3),
    /// fortresses in the ashlands (4) and ice halls in the deep north (5). Every array has one entry
    /// per kind, in that order.
    /// </summary>
    internal static class VillageBiomeMath
    {
        internal const int Kinds = 6;

        /// <summary>The location names, which are the kinds' keys as well.</summary>
        internal static readonly string[] Names =
            { "MP_VillageSwamp", "MP_VillageMountain", "MP_VillagePlains", "MP_VillageMistlands", "MP_VillageAshlands", "MP_VillageNorth" };

        /// <summary>The ids the old places know them by.</summary>
        internal static readonly string[] Ids =
            { "swampvillage", "mountainvillage", "plainsvillage", "mistvillage", "ashvillage", "northvillage" };

        /// <summary>The land each kind stands in, as the game's biome flag.</summary>
        internal static readonly int[] Lands =
        {
            (int)Heightmap.Biome.Swamp, (int)Heightmap.Biome.Mountain, (int)Heightmap.Biome.Plains,
            (int)Heightmap.Biome.Mistlands, (int)Heightmap.Biome.AshLands, (int)Heightmap.Biome.DeepNorth,
        };

        /// <summary>The size each kind counts as, a <see cref="VillageTier" />: village, town or stronghold.</summary>
        internal static readonly int[] Sizes = { 1, 2, 2, 1, 3, 2 };

        internal static readonly float[] Radii = { 26f, 28f, 32f, 30f, 34f, 30f };
        internal static readonly float[] WallRadii = { 22f, 24f, 28f, 26f, 30f, 26f };
        internal static readonly float[] LevelRadii = { 23f, 24.5f, 31.5f, 28f, 32f, 28f };
        internal static readonly float[] SmoothRadii = { 27f, 29f, 35f, 32f, 37f, 32f };
        internal static readonly float[] Spreads = { 10f, 11f, 12f, 11f, 13f, 12f };

        /// <summary>How high the floors stand on their posts: only the swamp's stand clear of the water.</summary>
        internal static readonly float[] Lifts = { 1.6f, 0f, 0f, 0f, 0f, 0f };

        internal static readonly float[] MinDistances = { 1500f, 2500f, 2500f, 4000f, 7000f, 7000f };
        internal static readonly float[] MaxDistances = { 7000f, 9000f, 9000f, 10000f, 10000f, 10000f };
        internal static readonly float[] Apart = { 1200f, 1500f, 1500f, 1800f, 2000f, 2000f };
        internal static readonly float[] Deltas = { 3f, 6f, 3f, 5f, 4f, 5f };

        /// <summary>The least height above the water each stands at.</summary>
        internal static readonly float[] Rises = { 0.5f, 60f, 1f, 5f, 2f, 5f };

        /// <summary>How many of each kind a rarity of 100 asks for.</summary>
        private static readonly float[] Shares = { 1f, 0.8f, 1f, 0.6f, 0.4f, 0.4f };

        private static readonly int[] CountBonus = { 0, 1, 1, 2, 3, 2 };
        private static readonly int[] StrengthBonus = { 0, 1, 1, 2, 2, 2 };
        private static readonly int[] GearBonus = { 0, 1, 1, 2, 2, 2 };
        private static readonly float[] CoinShare = { 1f, 1.25f, 1.5f, 1.75f, 2f, 1.75f };

        /// <summary>In a hundred, how many of each kind start held by the ashen raiders.</summary>
        private static readonly int[] AshenShare = { 30, 40, 60, 50, 100, 50 };

        /// <summary>The sides a new village of each kind may be held by from the start, as the factions number them; 0 is none.</summary>
        private static readonly int[] Holders = { 5, 3, 3, 0, 0, 3 };

        /// <summary>The bosses that must fall before a kind adds a star to its foes, by kind.</summary>
        private static readonly int[] StarFrom = { 2, 3, 4, 5, 6, 6 };

        /// <summary>What each kind asks the folk to bring, with the level it asks from, how many, and the key that unlocks it.</summary>
        internal static readonly string[][] WantItems =
        {
            new[] { "Guck", "Bloodbag", "Ooze", "Iron", "Chain" },
            new[] { "WolfPelt", "Obsidian", "Silver", "FreezeGland", "Crystal" },
            new[] { "Barley", "Flax", "LoxPelt", "BlackMetal", "Needle" },
            new[] { "Softtissue", "YggdrasilWood", "Sap", "Carapace", "Eitr" },
            new[] { "CharcoalResin", "Flametal", "AskHide", "MoltenCore", "CelestialFeather" },
            new[] { "WolfPelt", "Crystal", "FreezeGland", "Obsidian", "Silver" },
        };

        internal static readonly int[][] WantLevels =
        {
            new[] { 0, 1, 2, 3, 4 }, new[] { 0, 1, 2, 3, 4 }, new[] { 0, 1, 2, 3, 4 },
            new[] { 0, 1, 2, 3, 4 }, new[] { 0, 1, 2, 3, 4 }, new[] { 0, 1, 2, 3, 4 },
        };

        internal static readonly int[][] WantCounts =
        {
            new[] { 10, 5, 5, 3, 2 }, new[] { 3, 10, 3, 3, 5 }, new[] { 10, 10, 2, 3, 5 },
            new[] { 5, 10, 5, 3, 5 }, new[] { 10, 2, 2, 1, 3 }, new[] { 3, 5, 3, 10, 3 },
        };

        internal static readonly string[][] WantKeys =
        {
            new[] { "defeated_gdking", "defeated_gdking", "defeated_bonemass", "defeated_bonemass", "defeated_bonemass" },
            new[] { "defeated_bonemass", "defeated_bonemass", "defeated_bonemass", "defeated_dragon", "defeated_dragon" },
            new[] { "defeated_dragon", "defeated_dragon", "defeated_dragon", "defeated_dragon", "defeated_goblinking" },
            new[] { "defeated_goblinking", "defeated_goblinking", "defeated_goblinking", "defeated_goblinking", "defeated_queen" },
            new[] { "defeated_queen", "defeated_queen", "defeated_queen", "defeated_queen", "defeated_fader" },
            new[] { "defeated_bonemass", "defeated_dragon", "defeated_dragon", "defeated_dragon", "defeated_dragon" },
        };

        /// <summary>The kind of a biome village location, by its name; -1 for any other.</summary>
        internal static int KindOf(string location)
        {
            return string.IsNullOrEmpty(location) ? -1 : Array.IndexOf(Names, location);
        }

        internal static bool Valid(int kind) => kind >= 0 && kind < Kinds;

        /// <summary>The plains forts, the mistland outposts and the ashland fortresses stand in walls of their own.</summary>
        internal static bool Walled(int kind) => kind == 2 || kind == 3 || kind == 4;

        /// <summary>How far out a raid on a kind starts: clear of its wall where it has one, else of its edge.</summary>
        internal static float RaidOutside(int kind)
        {
            if (!Valid(kind))
            {
                return 0f;
            }
            return Walled(kind) ? WallRadii[kind] + 8f : Radii[kind] + 4f;
        }

        /// <summary>How many of a kind a rarity asks for: its share, one or up while the rarity is above nought.</summary>
        internal static int Quantity(int kind, int rarity)
        {
            if (!Valid(kind) || rarity <= 0)
            {
                return 0;
            }
            return Math.Max(1, (int)Math.Round(rarity / 20.0 * Shares[kind]));
        }

        /// <summary>A kind's foes: the count plus its bonus, one to <paramref name="most"/>.</summary>
        internal static int Count(int kind, int count, int most)
        {
            return Valid(kind) ? Math.Max(1, Math.Min(most, count + CountBonus[kind])) : count;
        }

        /// <summary>A kind's guard level: the level plus its bonus, nought to <paramref name="most"/>.</summary>
        internal static int Strength(int kind, int tier, int most)
        {
            return Valid(kind) ? Math.Max(0, Math.Min(most, tier + StrengthBonus[kind])) : tier;
        }

        /// <summary>A kind's foes gain a level once the bosses past its land have fallen; three at most.</summary>
        internal static int Stars(int kind, int stars, bool champion, int bosses)
        {
            if (!Valid(kind))
            {
                return stars;
            }
            int raised = stars + (bosses >= StarFrom[kind] ? 1 : 0);
            return Math.Min(3, Math.Max(stars, raised));
        }

        /// <summary>The gear tier of a kind's hoard: the tier plus its bonus, nought to <paramref name="most"/>.</summary>
        internal static int GearTier(int kind, int tier, int most)
        {
            return Valid(kind) ? Math.Max(0, Math.Min(most, tier + GearBonus[kind])) : tier;
        }

        /// <summary>A kind's purse: its share of the coins, never below nought.</summary>
        internal static int Coins(int kind, int coins)
        {
            return Valid(kind) ? Math.Max(0, (int)Math.Round(coins * CoinShare[kind])) : coins;
        }

        /// <summary>Does a village of a kind start ashen: its roll under the kind's share of the asked share.</summary>
        internal static bool StartsAshen(int kind, uint roll, int share)
        {
            if (!Valid(kind) || share <= 0)
            {
                return false;
            }
            return roll % 100u < (uint)(share * AshenShare[kind] / 100);
        }

        /// <summary>The side a new village of a kind is held by from the start, rarely: a third of rolls, or a coastal village's sea folk; 0 for none.</summary>
        internal static int NewHolder(int kind, uint roll, bool coastal)
        {
            if (!Valid(kind))
            {
                return 0;
            }
            if (coastal && roll % 100u < 30u)
            {
                return 4;
            }
            return Holders[kind] != 0 && roll % 3u == 0u ? Holders[kind] : 0;
        }
    }
}
