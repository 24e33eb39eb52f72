using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Keys the game also uses.
    //
    // When F9 opens one of this mod's panels, the key hints skip their own F9 handling and only
    // redraw their text.
    [HarmonyPatch]
    internal static class VanillaKeyPatches
    {
        // Not public; it only redraws the hints from values the game has already stored.
        private static readonly System.Action<KeyHints> UpdateHints =
            SafeAccess.Call<System.Action<KeyHints>>(typeof(KeyHints), "UpdateHints", System.Type.EmptyTypes);

        // The radial menu stays shut while the cart hitch, a hearth stand or a manned ship claims the key.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.CheckKeyboardRadialPressed))]
        private static void KeepTheWheelShut(ref bool __result)
        {
            // Only ever turns the result off, never on, so the game's own rules for opening stay
            // as they are.
            if (__result && (CartHitch.Claims() || HearthStands.Claims() || ShipCombat.Manned != null)) __result = false;
        }

        [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.Update))]
        [HarmonyPrefix]
        private static bool KeepTheLayout(KeyHints __instance)
        {
            // With the redraw method missing the game's own update always runs, F9 handling
            // included.
            if (UpdateHints == null || !PanelTakesF9()) return true;

            UpdateHints(__instance);
            // Skipping the original for this frame keeps the hints from acting on the F9 press the
            // panel already took.
            return false;
        }

        // Only when no chat, console or text input has focus.
        private static bool PanelTakesF9()
        {
            if (!Keys.Down(KeyCode.F9) || Player.m_localPlayer == null || GUIManager.IsHeadless()) return false;

            if (Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || TextInput.IsVisible())
                return false;

            // Only a panel bound to plain F9 counts; panels on other keys never block the hints.
            return Takes(Plugin.AdminPanelKey) || Takes(Plugin.LeaderboardKey);
        }

        // Null before config binding runs.
        private static bool Takes(ConfigEntry<KeyboardShortcut> key)
        {
            return key != null && key.Value.MainKey == KeyCode.F9 && Shortcuts.Down(key.Value);
        }
    }
}
