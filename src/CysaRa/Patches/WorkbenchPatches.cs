using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // The workbench options: crafting more at once (the amount the game keeps in a field
    // set in Awake) and the repair button working on all worn gear.
    [HarmonyPatch]
    internal static class WorkbenchPatches
    {
        private static readonly MethodInfo RepairOneItem =
            AccessTools.Method(typeof(InventoryGui), "RepairOneItem");

        private static readonly MethodInfo HaveRepairableItems =
            AccessTools.Method(typeof(InventoryGui), "HaveRepairableItems");

        private static readonly MethodInfo UpdateRepair =
            AccessTools.Method(typeof(InventoryGui), "UpdateRepair");

        private static bool _subscribed;

        // Armed by Show, read by later updates of the repair panel, cleared once acted on
        // or by Hide.
        private static bool _repairOnOpen;

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        [HarmonyPostfix]
        private static void SetCraftAmount(InventoryGui __instance)
        {
            ApplyCraftAmount(__instance);

            // Awake can run again for a new InventoryGui, so the handler is added once and always
            // reads the current instance.
            if (!_subscribed)
            {
                _subscribed = true;
                ConfigSync.Changed += () => ApplyCraftAmount(InventoryGui.instance);
            }
        }

        private static void ApplyCraftAmount(InventoryGui gui)
        {
            if (gui != null)
            {
                // The amount is kept between 2 and 100; a setting of 0 or 500 becomes 2 or 100.
                gui.m_multiCraftAmount = Mathf.Clamp(Plugin.MultiCraftAmount.Value, 2, 100);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRepairPressed")]
        [HarmonyPostfix]
        private static void RepairEverything(InventoryGui __instance)
        {
            if (Plugin.RepairEverythingAtOnce.Value)
            {
                // Runs after the game's own press has already repaired one item, so this finishes
                // the rest.
                RepairAll(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        [HarmonyPostfix]
        private static void StationOpened()
        {
            _repairOnOpen = true;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        [HarmonyPostfix]
        private static void StationClosed()
        {
            _repairOnOpen = false;
        }

        // Once the inventory is opened at a station, repairs everything without waiting
        // for "Repair" to be pressed.
        [HarmonyPatch(typeof(InventoryGui), "UpdateRepair")]
        [HarmonyPostfix]
        private static void RepairWhenTheStationOpens(InventoryGui __instance)
        {
            if (!_repairOnOpen)
            {
                return;
            }

            if (Plugin.RepairOnOpeningAStation == null || !Plugin.RepairOnOpeningAStation.Value
                || HaveRepairableItems == null)
            {
                // Disabled, or the check could not be found: the flag is dropped so later updates
                // return at once.
                _repairOnOpen = false;

                return;
            }

            // The station may not be set on the first panel update after Show, so the flag stays
            // armed until it is.
            if (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null)
            {
                // No station yet: wait for a later update of the panel.
                return;
            }

            // Cleared before repairing so each opening repairs at most once.
            _repairOnOpen = false;
            if ((bool)HaveRepairableItems.Invoke(__instance, null))
            {
                RepairAll(__instance);
            }
        }

        // Repairs repeatedly until nothing in the worn slots needs it, the same steps the
        // panel does, one item per call, and never more than 64 calls.
        private static void RepairAll(InventoryGui gui)
        {
            var player = Player.m_localPlayer;
            if (player == null || RepairOneItem == null || HaveRepairableItems == null)
            {
                return;
            }

            var worn = new List<ItemDrop.ItemData>();
            // The 64-call cap bounds the loop even if the repairable check keeps answering true.
            for (var i = 0; i < 64; i++)
            {
                if (!(bool)HaveRepairableItems.Invoke(gui, null))
                {
                    break;
                }

                worn.Clear();
                player.GetInventory().GetWornItems(worn);
                var before = worn.Count;

                RepairOneItem.Invoke(gui, null);

                // A repair that left the worn count unchanged means nothing more gets
                // repaired, so stop rather than loop.
                worn.Clear();
                player.GetInventory().GetWornItems(worn);
                // A repaired item drops out of the worn list, so a count that did not fall means
                // the call did nothing.
                if (worn.Count >= before)
                {
                    break;
                }
            }

            // Refreshes the panel once at the end instead of after each item.
            UpdateRepair?.Invoke(gui, null);
        }
    }
}
