using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Patches
{
    // Prices the upgrade steps past the last quality tier the game knows, so that they keep
    // rising instead of repeating one flat price.
    [HarmonyPatch]
    internal static class UpgradeCostPatches
    {
        // What one more tier adds to one that already had.
        private const float Ramp = 0.1f;

        /// <summary>
        /// Off while the config entry is unbound or the extra level count is zero or below, so
        /// every price stays the game's own.
        /// </summary>
        internal static bool On => Plugin.ExtraUpgradeLevels != null && Plugin.ExtraUpgradeLevels.Value > 0;

        // Only GetAmount past quality 4, and only ever raising what the game asked for.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static void ExtraLevelsPayFullPrice(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // Tiers 4 and below keep the game's price untouched; the patch only prices the extra
            // levels.
            if (__instance == null || qualityLevel <= 4 || !On) return;

            // The flat amount counts only when the requirement is an upgrader resource, otherwise
            // it adds nothing.
            int honest = Honest(__instance.m_amountPerLevel, __instance.m_upgraderResource ? __instance.m_amount : 0, qualityLevel);
            // A higher game price is kept, so this can raise a price but never lower it.
            if (honest > __result) __result = honest;
        }

        // The price in units of one per level: nothing up to level 1, level minus one below 4, 4 at
        // level 4, and past it each further tier adds a little more than the one before.
        internal static float Slope(int qualityLevel)
        {
            // Example: level 1 gives 0, level 2 gives 1, level 3 gives 2, level 4 gives 4,
            // matching the steps the game knows.
            if (qualityLevel <= 4) return qualityLevel <= 1 ? 0f : qualityLevel < 4 ? qualityLevel - 1 : 4f;

            float beyond = qualityLevel - 4;
            // Example: level 5 gives 4 + 1 × 1.1 = 5.1, level 6 gives 4 + 2 × 1.2 = 6.4, level 7
            // gives 4 + 3 × 1.3 = 7.9, so each step costs more than the one before.
            return 4 + beyond * (1f + beyond * Ramp);
        }

        // The per level amount scaled by the slope, plus the flat amount an upgrader resource takes.
        internal static int Honest(int amountPerLevel, int flat, int qualityLevel)
        {
            // With no per level amount only the flat amount is charged, however high the level.
            if (amountPerLevel <= 0) return flat;
            // Example: amount per level 5 and flat 0 at level 6 gives floor(6.4 × 5) = 32.
            return Mathf.FloorToInt(Slope(qualityLevel) * amountPerLevel + flat);
        }
    }

    // Keep what was written on an item through an upgrade.
    //
    // The custom data is saved before crafting and put back on the upgraded item afterwards,
    // leaving out the keys that must not travel with it.
    [HarmonyPatch]
    internal static class UpgradeKeepPatches
    {
        /// <summary>
        /// Keys that are stripped before saving, so the upgraded item never inherits them.
        /// </summary>
        private static readonly string[] Passing = new[] { "MP_Slot", "MP_OffHand", "CysaRa.CrossbowLoaded" };

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> UpgradeItem =
            SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        /// <summary>
        /// Set after the first failure so the warning is logged once per session.
        /// </summary>
        private static bool _failed;

        [HarmonyPrefix]
        // Ahead of other patches, so what is saved here is the item before anything else changes it.
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static void Before(InventoryGui __instance, Player player, out Kept __state)
        {
            __state = null;
            // Only the local player's crafting is tracked, and nothing happens when the private
            // field could not be resolved.
            if (UpgradeItem == null || !player || player != Player.m_localPlayer) return;

            ItemDrop.ItemData item = UpgradeItem(__instance);
            Inventory inventory = player.GetInventory();
            if (item?.m_shared == null || item.m_customData == null || item.m_customData.Count == 0 || inventory == null) return;

            // A copy, so removing the passing keys does not touch the item's own data.
            Dictionary<string, string> kept = new(item.m_customData);
            foreach (string key in Passing) kept.Remove(key);
            // With nothing left to carry over, no state is kept and the postfix does nothing.
            if (kept.Count == 0) return;

            __state = new Kept
            {
                Before = new HashSet<ItemDrop.ItemData>(inventory.GetAllItems()),
                Name = item.m_shared.m_name,
                Slot = item.m_gridPos,
                Quality = item.m_quality,
                Data = kept
            };
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static void After(Player player, Kept __state)
        {
            if (__state == null || !player) return;

            try
            {
                Inventory inventory = player.GetInventory();
                if (inventory == null) return;

                ItemDrop.ItemData made = Made(inventory, __state);
                if (made == null) return;

                // Keys already on the new item win over the saved values.
                foreach (KeyValuePair<string, string> pair in __state.Data)
                    if (!made.m_customData.ContainsKey(pair.Key)) made.m_customData[pair.Key] = pair.Value;

                // The upgraded item comes out at full durability.
                if (made.m_shared.m_useDurability) made.m_durability = made.GetMaxDurability();
            }
            catch (System.Exception exception)
            {
                if (_failed) return;
                _failed = true;
                Plugin.Log.LogWarning("An upgraded item could not keep its rarity and marks: " + exception.Message);
            }
        }

        // The new item with the same name: the one in the old slot if there is one, otherwise the
        // first whose quality is at least one below the old quality.
        private static ItemDrop.ItemData Made(Inventory inventory, Kept kept)
        {
            ItemDrop.ItemData closest = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items that were already in the inventory before crafting are never picked, so
                // the old item cannot be mistaken for the new one.
                if (item?.m_shared == null || item.m_customData == null || kept.Before.Contains(item)) continue;
                if (!string.Equals(item.m_shared.m_name, kept.Name, System.StringComparison.Ordinal)) continue;
                // A match in the old slot is taken straight away, ahead of any closer candidate
                // found earlier.
                if (item.m_gridPos == kept.Slot) return item;

                // Only the first fitting item is remembered; later ones never replace it.
                if (closest == null && item.m_quality >= kept.Quality - 1) closest = item;
            }

            return closest;
        }

        internal sealed class Kept
        {
            internal HashSet<ItemDrop.ItemData> Before;
            internal string Name;
            internal Vector2i Slot;
            internal int Quality;
            internal Dictionary<string, string> Data;
        }
    }
}
