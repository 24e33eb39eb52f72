using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Patches that keep the Forge's window open while it is showing: closing when the
    /// player walks off or dies, and Escape belonging to the window rather than the game's
    /// own menu.
    /// </summary>
    [HarmonyPatch]
    internal static class ForgePanelPatches
    {
        private static readonly int TickTiming = Timing.Part("The forge window after Player.Update");

        private static bool _failed;


        /// <summary>Escape belongs to the window while it is open.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Menu), "Update")]
        private static bool EscapeClosesForge()
        {
            if (!ForgePanel.IsOpen)
            {
                return true;
            }
            if (ArmourPaintPanel.CancelPressed())
            {
                ForgePanel.Close();
            }
            // While the window is open the game's menu never updates, so Escape cannot open the
            // pause menu behind it.
            return false;
        }

        /// <summary>
        /// Closes the window the moment the player walks off or dies, or when the window
        /// itself fails.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void KeepForgeOpen(Player __instance)
        {
            if (!ForgePanel.IsOpen || __instance != Player.m_localPlayer) return;
            long mark = Timing.Begin();
            try { ForgePanel.Tick(); }
            catch (Exception error)
            {
                // Only the first failure is logged so a fault that repeats each frame does not
                // flood the log. The window closes every time regardless.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The forge window tripped up and closed. The game carries on, and this is only logged once. " + error);
                }
                ForgePanel.Close();
            }
            finally { Timing.Add(TickTiming, mark); }
        }
    }
}
