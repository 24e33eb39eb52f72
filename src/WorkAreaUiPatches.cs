/*
 * Ticks the work area and household windows after the local player's Update each frame, and closes
 * both if either tick throws, so one failure never stops the game.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The work area and the household, kept up each frame and closed if they trip up.
    /// </summary>
    [HarmonyPatch]
    internal static class WorkAreaUiPatches
    {
        private static bool _failed;

        [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
        private static void Watch(Player __instance)
        {
            // Player.Update runs for every player object, so only the local player's call drives
            // the windows.
            if (__instance != Player.m_localPlayer) return;
            try { AdminPanel.AreaTick(); AdminPanel.HouseholdTick(); }
            catch (System.Exception e)
            {
                // _failed is static and never cleared, so later exceptions still close both
                // windows but only the first is logged.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The work area or household window tripped up and closed. The game carries on, and this is only logged once. " + e);
                }

                AdminPanel.CloseArea(); AdminPanel.CloseHousehold();
            }
        }
    }
}
