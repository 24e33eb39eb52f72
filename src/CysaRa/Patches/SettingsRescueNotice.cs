/*
 * Reads SettingsRescue.Notice and then clears it, so any later spawn shows nothing until a new
 * notice is set.
 */
using HarmonyLib;

namespace CysaRa.Patches
{
    // Shows the settings rescue notice once, when the local player spawns.
    [HarmonyPatch]
    internal static class SettingsRescueNotice
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void AfterSpawn(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || SettingsRescue.Notice == null) return;
            __instance.Message(MessageHud.MessageType.TopLeft, Loc.T("rest_rescue_notice", SettingsRescue.Notice));
            SettingsRescue.Notice = null;
        }
    }
}
