/*
 * Adds a taming or breeding status and extra info lines to an animal's hover text, and enlarges
 * the range MonsterAI searches for food. Built hover strings are cached in a shared HoverMemo
 * keyed by instance, data revision, display mode and incoming text, so an unchanged animal reuses
 * its string.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Adds taming and breeding status to animal hover text, and widens the range animals search for food.
    /// </summary>
    [HarmonyPatch]
    internal static class AnimalPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void AnimalStatus(Tameable __instance, ref string __result)
        {
            // A source counts only when its config entry exists, is enabled and the HoverSkill
            // check passes.
            bool vanilla = Plugin.ShowTamingProgress != null && Plugin.ShowTamingProgress.Value
                && Content.HoverSkill.Taming();
            bool breeding = Plugin.ShowBreedingStatus != null && Plugin.ShowBreedingStatus.Value
                && Content.HoverSkill.Breeding();
            bool bio = Content.TameInfo.On;
            if (!vanilla && !breeding && !bio || __instance == null || string.IsNullOrEmpty(__result))
                return;

            Character character = __instance.GetComponent<Character>();
            ZDO zdo = Content.AnimalLabels.Zdo(__instance);
            if (character == null || zdo == null) return;

            // Bitmask of the enabled sources, e.g. taming plus bio gives 1|4 = 5, so a memo built
            // under one mix is not reused under another.
            int mode = (vanilla ? 1 : 0) | (breeding ? 2 : 0) | (bio ? 4 : 0);
            string memo;
            if (Memo.Try(__instance, zdo.DataRevision, mode, __result, out memo))
            {
                __result = memo;
                return;
            }
            string original = __result;

            string status = character.IsTamed()
                ? breeding ? Content.AnimalLabels.BreedingReason(character, __instance, zdo) : ""
                : vanilla ? Content.AnimalLabels.TamingStatus(character, __instance, zdo) : "";
            string lines = bio ? Content.TameInfo.Lines(__instance, character) : null;
            if (!string.IsNullOrEmpty(lines))
                status = string.IsNullOrEmpty(status) ? lines : status + "\n" + lines;

            if (string.IsNullOrEmpty(status))
            {
                // Stored even when empty, mapping the text to itself, so the next hover skips the
                // lookups.
                Memo.Keep(__instance, zdo.DataRevision, mode, original, original, 0.5f);
                return;
            }

            // Status goes after the first line: "Name\n[E] Pet" becomes "Name\n<status>\n[E] Pet";
            // single-line text gets it appended.
            int newline = __result.IndexOf('\n');
            __result = newline < 0 ? __result + "\n" + status : __result.Substring(0, newline) + "\n" + status + __result.Substring(newline);
            Memo.Keep(__instance, zdo.DataRevision, mode, original, __result, 0.5f);
        }

        /// <summary>Multiplies the food search range by the configured attraction, capped at six times.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static void WidenFoodSearch(ref float maxRange)
        {
            float attraction = Plugin.AnimalFoodAttractionRange?.Value ?? 1f;
            // At or near 1 nothing changes; 2.5 multiplies the range by 2.5, and 10 is capped to
            // 6.
            if (attraction > 1f && !Mathf.Approximately(attraction, 1f))
                maxRange *= Mathf.Min(attraction, 6f);
        }

        private static readonly Content.HoverMemo Memo = new Content.HoverMemo();
    }
}
