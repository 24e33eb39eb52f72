using System;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Content
{
    /// <summary>
    /// Opening the painter's table and keeping out of its way.
    /// </summary>
    [HarmonyPatch]
    internal static class ArmourPaintPatches
    {
        /// <summary>
        /// Set on the first failure and never cleared, so only the first error is logged; later
        /// failures still close the window, without a log line.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Right-clicking a piece in the player's bag while the painter's table is open
        /// opens the picture for that piece.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        private static bool PaintFromBag(InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning false skips the game's own right-click, and Priority.First runs this ahead
            // of other prefixes. The game handles the click as usual whenever TryOpen does not
            // take it.
            return !ArmourPaintPanel.TryOpen(grid, item);
        }

        /// <summary>Keep the backpack up behind the paint window while the name is being typed.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static bool HoldBagWhileNaming()
        {
            // While a name is being typed, the game's whole inventory Update is skipped for as
            // long as Naming is true.
            return !ArmourPaintPanel.Naming;
        }

        /// <summary>Escape closes the painter's table first.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Update")]
        private static bool EscapeClosesTable()
        {
            if (!ArmourPaintPanel.IsOpen)
            {
                return true;
            }

            if (!ArmourPaintPanel.Naming && ArmourPaintPanel.CancelPressed())
            {
                ArmourPaintPanel.Close();
            }

            // While the table is open the game's menu update never runs. Escape closes only the
            // table, and while naming it does nothing at all.
            return false;
        }

        /// <summary>
        /// Once per frame, after the local player's update: let the open painter's table
        /// look at input. If it trips up, it is closed and the error is logged once.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CloseWhenDone(Player __instance)
        {
            if (!ArmourPaintPanel.IsOpen
                || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
            {
                return;
            }

            long cost = Timing.Begin();
            try
            {
                ArmourPaintPanel.Tick();
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The painter's table window tripped up and closed. The game carries on, "
                                        + "and this is only logged once. " + ex);
                }

                // Runs on every failure, not just the logged one, so a failing window never stays
                // open.
                ArmourPaintPanel.Close();
            }
            finally
            {
                // In finally, so the time is counted even when Tick throws.
                Timing.Add(TickTiming, cost);
            }
        }

        private static readonly int TickTiming = Timing.Part("The painter's table window after Player.Update");
    }
}
