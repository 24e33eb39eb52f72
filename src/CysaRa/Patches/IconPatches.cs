/*
 * Prefix on ItemData.GetIcon: a variant index inside the icon array lets the game's method run.
 * Any other index returns the first icon, or null when there are none, and skips the original.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // An item whose variant has no icon shows its first one instead.
    [HarmonyPatch]
    internal static class IconPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static bool SafeIcon(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            var icons = __instance == null ? null : __instance.m_shared?.m_icons;
            if (icons != null && __instance.m_variant >= 0 && __instance.m_variant < icons.Length) return true;
            __result = icons == null || icons.Length == 0 ? null : icons[0];
            return false;
        }
    }
}
