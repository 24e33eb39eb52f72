using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Says, at the foot of an item's tooltip, which mod added the item.
    /// </summary>
    [HarmonyPatch]
    internal static class WhoAddedThisPatches
    {
        /// <summary>
        /// Appended instead of prefixed, so every other line in the tooltip is already there
        /// and a mod's own tooltip work is left exactly as it was. The colour sets the line apart.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[]
            {
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
            })]
        private static void SayWhoAddedTheItem(ItemDrop.ItemData item, ref string __result)
        {
            // Items with no drop prefab are skipped, since the lookup goes by prefab.
            if (!WhoAddedThis.On || __result == null
                || (item == null ? null : item.m_dropPrefab) == null)
            {
                return;
            }
            string kind = WhoAddedThis.Of(item.m_dropPrefab);
            // An empty name means the adding mod is not known, and no line is added.
            if (kind.Length > 0)
            {
                // The line is appended after all other postfixes that ran before this one; a later
                // postfix can still add text below it.
                __result += "\n<color=#9b8bbf>" + Loc.T("whoadded_line", kind) + "</color>";
            }
        }
    }
}
