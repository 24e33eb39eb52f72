/*
 * Holds two plain records used to define legends. LegendDrop pairs a source name with a chest
 * flag, a percent chance and a star count that defaults to zero. LegendTier fixes its name and
 * core numbers in the constructor, where chop and stamina are optional and default to zero, and
 * leaves further mutable fields for callers to fill in afterwards.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class LegendDrop
    {
        internal readonly string Source;
        internal readonly bool Chest;
        internal readonly float Percent;
        internal readonly int Stars;

        internal LegendDrop(string source, bool chest, float percent, int stars = 0)
        {
            Source = source;
            Chest = chest;
            Percent = percent;
            Stars = stars;
        }
    }

    internal sealed class LegendTier
    {
        internal readonly string Name;
        internal readonly float Physical;
        internal readonly float Element;
        internal readonly float Durability;
        internal readonly float Block;
        internal readonly float Chop;
        internal readonly float Stamina;

        /// <summary>
        /// The constructor does not set these. They start at -1 (Movement at NaN, Into empty) and
        /// keep that value unless something assigns them later.
        /// </summary>
        internal float BlockForce = -1f;
        internal float Parry = -1f;
        internal float Weight = -1f;
        internal float Movement = float.NaN;

        internal string Into = "";

        internal float Knockback = -1f;

        internal float Armor = -1f;

        internal LegendTier(string name, float physical, float element, float durability, float block, float chop = 0f, float stamina = 0f)
        {
            Name = name;
            Physical = physical;
            Element = element;
            Durability = durability;
            Block = block;
            Chop = chop;
            Stamina = stamina;
        }
    }
}
