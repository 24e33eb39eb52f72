using HarmonyLib;
using CysaRa.Content;
using System;

namespace CysaRa.Patches
{
    // Keeps the character preview wearing what the character wears; the work is in
    // CharacterPreview.
    [HarmonyPatch]
    internal static class CharacterPreviewPatches
    {
        /// <summary>
        /// Each flag is set on its first failure and never reset, so each kind of error logs once
        /// per session.
        /// </summary>
        private static bool _tickFailed;
        private static bool _gearFailed;

        // Once a frame, after the inventory screen's Update. A failure is logged
        // once; the preview keeps trying.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static void AfterInventoryUpdate(InventoryGui __instance)
        {
            try { CharacterPreview.Tick(__instance); }
            catch (Exception error)
            {
                if (!_tickFailed)
                {
                    _tickFailed = true;
                    Plugin.Log.LogError("The character preview tripped up while the bag was open. It keeps trying, but tell Odin about this: " + error);
                }
            }
        }

        // Every gear change reaches this method.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment), new[] { typeof(VisEquipment), typeof(bool) })]
        private static void AfterSetupVisEquipment(Humanoid __instance, VisEquipment visEq)
        {
            // Skipped while the preview is off, since this runs on every humanoid's gear change.
            if (!CharacterPreview.On) return;
            try { CharacterPreview.Changed(__instance, visEq); }
            catch (Exception error)
            {
                if (!_gearFailed)
                {
                    _gearFailed = true;
                    Plugin.Log.LogError("The character preview could not follow a gear change. It keeps trying, but tell Odin about this: " + error);
                }
            }
        }

        // When the local player goes, the preview is dropped.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        private static void AfterPlayerGone(Player __instance)
        {
            try
            {
                // The preview is also dropped when no local player is left, which covers the local
                // player being destroyed first.
                if (Player.m_localPlayer == null || Player.m_localPlayer == __instance)
                    CharacterPreview.Drop();
            }
            catch (Exception error) { Plugin.Log.LogWarning("The character preview could not clear itself away: " + error.Message); }
        }
    }
}
