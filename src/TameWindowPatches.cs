using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Opening and shutting the window, and keeping the game out of its way while
    // it's up.
    //
    // Menu.Update handles Escape and pad Back - shedding the window rather than
    // opening pause - and bails out the moment it's up.
    [HarmonyPatch]
    internal static class TameWindowPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void KeyPressed(Player __instance) => TameWindow.Pressed(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static bool EscapeCloses()
        {
            if (!TameWindow.IsOpen) return true;
            if (Keys.ZDown(KeyCode.Escape) || Keys.ButtonDown("JoyButtonB")) TameWindow.Close();
            return false;
        }
    }
}
