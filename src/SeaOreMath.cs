using UnityEngine;

namespace CysaRa.Content
{
    // Which ore lies at a spot, worked out the same way everywhere from the world
    // seed, the place and the depth of the ground under the water: the deeper the
    // ground, the better the ore can be.
    internal static class SeaOreMath
    {
        internal const int Copper = 0;
        internal const int Tin = 1;
        internal const int Iron = 2;
        internal const int Silver = 3;

        // how far below the surface each strand reaches
        internal const float MidDepth = 14f;
        internal const float DeepDepth = 22f;

        internal static readonly string[] Names = { "copper", "tin", "iron", "silver" };

        // the first of these that the game knows is used
        internal static readonly string[][] Prefabs =
        {
            new[] { "rock4_copper", "MineRock_Copper" },
            new[] { "MineRock_Tin" },
            new[] { "mudpile", "mudpile2" },
            new[] { "silvervein", "rock3_silver" }
        };

        // what has to be killed before that strand shows anything of itself
        internal static readonly string[] Keys =
        {
            "defeated_eikthyr",
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_dragon"
        };

        /// <summary>
        /// A roll below zero counts as zero. Below 14 units of depth the ore is copper or tin at
        /// even odds. From 14 it is iron half the time, copper a quarter and tin a quarter. From 22
        /// the split is 45% silver, 30% iron, 15% copper and 10% tin; for example a roll of 0.8 at
        /// depth 25 gives copper.
        /// </summary>
        internal static int Pick(float roll, float depth)
        {
            if (roll < 0f) roll = 0f;
            if (depth >= DeepDepth)
                return roll < 0.45f ? Silver : roll < 0.75f ? Iron : roll < 0.9f ? Copper : Tin;
            if (depth >= MidDepth)
                return roll < 0.5f ? Iron : roll < 0.75f ? Copper : Tin;
            return roll < 0.5f ? Copper : Tin;
        }

        /// <summary>
        /// The position is rounded to whole units, so any two points that round to the same unit
        /// get the same roll for a given seed.
        /// </summary>
        internal static float Roll(int seed, float x, float z)
        {
            // The seed is mixed with a fixed value, so this roll does not match other Hash01 rolls
            // made from the same seed and place.
            return UnderwaterGearMath.Hash01(Mathf.RoundToInt(x), Mathf.RoundToInt(z), seed ^ 0x5EA0);
        }
    }
}
