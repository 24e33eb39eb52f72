using System;
using System.Reflection.Emit;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Patches
{
    /// <summary>
    /// What broken gear does, and what a repair costs.
    /// </summary>
    [HarmonyPatch]
    internal static class GearBreakingPatches
    {
        /// <summary>
        /// Neither flag is ever reset, so each error is logged once per session.
        /// </summary>
        private static bool _tickFailed;
        private static bool _repairFailed;
        /// <summary>
        /// Registered once, when the class is first used.
        /// </summary>
        private static readonly int CheckBrokenGearTiming = Timing.Part("Gear breaking after Player.Update");

        /// <summary>
        /// Checks the player's gear once after every player Update, and times
        /// what that costs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void CheckBrokenGear(Player __instance)
        {
            long stopwatch = Timing.Begin();
            try
            {
                GearBreaking.Tick(__instance);
            }
            catch (Exception ex)
            {
                // Once, so the log is not flooded every frame.
                if (!_tickFailed) { _tickFailed = true; Plugin.Log.LogError("Gear breaking hit an error: " + ex); }
            }
            finally
            {
                // In finally, so the time is recorded even when Tick throws.
                Timing.Add(CheckBrokenGearTiming, stopwatch);
            }
        }

        /// <summary>
        /// Repairing one item goes through GearBreaking.RepairOne, which says
        /// whether the game's own repair still runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        private static bool PayForRepair(InventoryGui __instance)
        {
            try
            {
                // A false from RepairOne skips the game's own repair of that item.
                return GearBreaking.RepairOne(__instance);
            }
            catch (Exception ex)
            {
                // Left to the game so a mistake here cannot stop repairing.
                if (!_repairFailed) { _repairFailed = true; Plugin.Log.LogError("Repair cost hit an error: " + ex); }
                return true;
            }
        }
    }
}
