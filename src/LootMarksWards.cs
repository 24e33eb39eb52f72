/*
 * Defines armour ward marks and the heat mark and applies them to a wearer. Add registers five
 * fixed-roll ward affixes, one per elemental damage type, plus a ranged heat affix. Strength turns
 * a worn ward into a resistance level: none, slight, or full when a high-tier piece carries it.
 * Shield runs after the game builds a player's armour damage modifiers and layers these levels on
 * top, reusing one shared list. Cooler adds the clamped heat total to the game's equipment heat
 * resistance. Everything is gated by the synced Enabled setting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ward marks: resistance to one elemental damage type, for armour.
    /// </summary>
    [HarmonyPatch]
    internal static class LootMarksWards
    {
        /// <summary>
        /// Stays null until the setting is bound; On and every affix's Also delegate treat null as
        /// off.
        /// </summary>
        internal static Synced<bool> Enabled;

        internal const string Fire = "rfi";
        internal const string Frost = "rfr";
        internal const string Poison = "rpo";
        internal const string Lightning = "rli";
        internal const string Spirit = "rsp";

        internal static bool IsWard(string code)
        {
            // Only the five resistance codes count, so the heat code "hot" and null both give
            // false.
            return code != null && Array.IndexOf(Codes, code) >= 0;
        }

        /// <summary>
        /// A worn marked piece at this tier or higher lifts the result from SlightlyResistant to
        /// Resistant.
        /// </summary>
        private const int StrongFrom = 4;
        private const LootMarks.Fit Clothes = LootMarks.Fit.Body;

        internal static bool On
        {
            get { return LootMarks.On && Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// Each ward rolls exactly 1 (Low = High = Most = 1, Step 0) and is unscaled, because only
        /// its presence matters. Heat rolls 3 to 6 in steps of 1.
        /// </summary>
        internal static void Add(List<LootMarks.Affix> into)
        {
            foreach (var c in Codes)
            {
                into.Add(new LootMarks.Affix
                {
                    Code = c, Key = "lward_" + c, Low = 1, High = 1, Step = 0, Most = 1,
                    Weight = 1, From = 2, Fits = Clothes, Unit = 1f, Scaled = false,
                    Also = delegate { return Enabled != null && Enabled.Value; },
                });
            }

            into.Add(new LootMarks.Affix
            {
                Code = Heat, Key = "lward_hot", Low = 3, High = 6, Step = 1, Most = 8,
                Weight = 1, From = 2, Fits = Clothes, Unit = 0.01f,
                Also = delegate { return Enabled != null && Enabled.Value; },
            });
        }

        // Each entry's index is the same in both arrays, so a code and its damage type never
        // disagree.
        private static readonly string[] Codes = { "rfi", "rfr", "rpo", "rli", "rsp" };
        private static readonly HitData.DamageType[] Kinds =
        {
            HitData.DamageType.Fire, HitData.DamageType.Frost,
            HitData.DamageType.Poison, HitData.DamageType.Lightning,
            HitData.DamageType.Spirit,
        };

        /// <summary>
        /// Shared by every Shield call with room for one entry per type. Shield clears it before
        /// refilling.
        /// </summary>
        private static readonly List<HitData.DamageModPair> Pairs = new List<HitData.DamageModPair>(5);

        /// <summary>What a marked armour set grants whoever wears it -- strength, not amount.</summary>
        internal static HitData.DamageModifier Strength(Player player, int index)
        {
            // Normal is the no-change answer, and Shield skips it, so a bad index or the feature
            // being off adds nothing.
            if (!On || player == null || index < 0 || index >= Codes.Length)
            {
                return HitData.DamageModifier.Normal;
            }

            // A zero total means no worn piece has this mark, so the tier scan is skipped.
            if (LootMarks.Total(player, Codes[index]) <= 0f)
            {
                return HitData.DamageModifier.Normal;
            }

            // One worn piece of a high enough tier that carries the mark is enough.
            foreach (var item in LootMarks.WornBy(player))
            {
                if (LootRarity.AmountOn(item, Codes[index]) > 0
                    && LootRarity.TierOf(item) >= StrongFrom)
                {
                    return HitData.DamageModifier.Resistant;
                }
            }

            // Marked, but only on pieces below tier 4.
            return HitData.DamageModifier.SlightlyResistant;
        }

        internal const string Heat = "hot";
        internal const float HeatMost = 0.15f;

        internal static float HeatShare(Player player)
        {
            if (!On || player == null)
            {
                return 0f;
            }

            // Several heat pieces stack only up to HeatMost. A total of 0.2 gives 0.15, and a
            // negative total gives 0.
            return Mathf.Clamp(LootMarks.Total(player, Heat), 0f, HeatMost);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.ApplyArmorDamageMods))]
        private static void Shield(Player __instance, ref HitData.DamageModifiers mods)
        {
            if (!On || __instance == null)
            {
                return;
            }

            // Without clearing, entries from the previous player or hit would be applied again.
            Pairs.Clear();
            for (int i = 0; i < Codes.Length; i++)
            {
                var m = Strength(__instance, i);
                // Types with no ward are left as the game set them.
                if (m != HitData.DamageModifier.Normal)
                {
                    Pairs.Add(new HitData.DamageModPair { m_type = Kinds[i], m_modifier = m });
                }
            }

            if (Pairs.Count > 0)
            {
                // Runs only when at least one ward applies, so a player with no wards gets the
                // game's modifiers unchanged.
                mods.Apply(Pairs);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentHeatResistanceModifier))]
        private static void Cooler(Player __instance, ref float __result)
        {
            float share = HeatShare(__instance);
            if (share > 0f)
            {
                // Added on top of whatever the game's own equipment already granted.
                __result += share;
            }
        }
    }
}
