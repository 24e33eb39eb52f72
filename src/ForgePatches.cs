/*
 * Harmony postfixes that look up a forge profile for an item through Forge.Of and change the
 * game's result only when one is found. The item-level stat patches run at first priority, so
 * postfixes that run after them see the forged values. The player-level patches add the worn
 * totals from Forge.Worn. The tooltip patch adds parts text to items carrying the MP_Forge entry.
 * The repair patch lets a forged item be mended at its own bench.
 */
using System.Text;

using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Applies a forged item's parts to what the game reads off it: damage, durability,
    /// block, armour, weight, draw and swing stamina, stride, the tooltip, and where it
    /// may be repaired.
    /// </summary>
    [HarmonyPatch]
    internal static class ForgePatches
    {
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
        static void PartDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            if (profile != null) Forge.ApplyDamage(profile, ref __result);
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
        static void PartDurability(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            // Durability scales by one plus the total and never drops below 1. For example, 200
            // with -0.6 gives 80, and any total of -1 or lower gives 1.
            if (profile != null) __result = Mathf.Max(1f, __result * (1f + profile.Total.Durability));
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) })]
        static void PartBlock(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            // A zero total is skipped. A total of -0.25 turns 40 block power into 30.
            if (profile != null && profile.Total.Block != 0f) __result *= 1f + profile.Total.Block;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
        static void PartArmour(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            // Armour changes only for a positive total, so a negative armour total leaves the
            // game's value as it is.
            if (profile != null && profile.Total.Armour > 0f) __result *= 1f + profile.Total.Armour;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        static void PartWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            // The stacked and single-item weights get the same factor, so both readings agree.
            if (profile != null && profile.Total.Weight != 0f) __result *= 1f + profile.Total.Weight;
        }

        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetNonStackedWeight")]
        static void PartWeightAlone(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            if (profile != null && profile.Total.Weight != 0f) __result *= 1f + profile.Total.Weight;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        static void PartDraw(ItemDrop.ItemData __instance, ref float __result)
        {
            Forge.Profile profile = Forge.Of(__instance);
            // Only bows get the drain change. The result is clamped at zero, so a total below -1
            // cannot turn the drain negative.
            if (profile != null && profile.Design.Bow && profile.Total.Stamina != 0f)
                __result = Mathf.Max(0f, __result * (1f + profile.Total.Stamina));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
        static void PartSwing(Player __instance, ref float __result)
        {
            // Adds the worn swing total to whatever the game's equipment modifier already gave.
            // PartStride does the same for movement with the other flag.
            __result += Forge.Worn(__instance, false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
        static void PartStride(Player __instance, ref float __result)
        {
            __result += Forge.Worn(__instance, true);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static void PartTale(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Skips calls flagged as appending and items without the MP_Forge entry. Otherwise
            // Forge.Tooltip appends to the game's text, with a null result treated as empty.
            if (appending || item?.m_customData == null || !item.m_customData.ContainsKey("MP_Forge")) return;

            StringBuilder text = new StringBuilder(__result ?? "");
            Forge.Tooltip(item, text);
            __result = text.ToString();
        }

        /// <summary>A forged item can be mended at the bench it was made at, once that bench
        /// is at the level its parts need.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        static void PartsMendAtTheirBench(ItemDrop.ItemData item, ref bool __result)
        {
            // This patch only turns a refusal into an allowance. A true result, the forge being
            // off, or no local player leaves the game's answer as it is.
            if (__result || !Forge.On || item == null || Player.m_localPlayer == null) return;

            Forge.Profile profile = Forge.Of(item);
            if (profile == null) return;

            CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
            // The player's current station must map to the design's bench through ForgeStations
            // and be at least the level the parts need.
            if (station != null && ForgeStations.BenchOf(station) == profile.Design.Bench
                && station.GetLevel() >= Forge.LevelFor(profile))
                __result = true;
        }
    }
}
