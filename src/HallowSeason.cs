using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/** Outside the autumn window (10 October to 2 November), creatures whose prefab name
    starts with MP_Hallow drop nothing. */
[HarmonyPatch]
internal static class HallowSeason
{
    internal static bool TestOpen;
    /// <summary>
    /// TestOpen forces the season open regardless of the date.
    /// </summary>
    internal static bool Open => TestOpen || Within(DateTime.Now);

    /** Whether the day falls between 10 October and 2 November. */
    internal static bool Within(DateTime day) => (day.Month == 10 && day.Day >= 10) || (day.Month == 11 && day.Day <= 2);

    /** Runs last, so it sees the final drop list. */
    [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static void OffSeason(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
    {
        // Creatures drop as normal in season, and when the instance or list is null.
        if (Open || __instance == null || __result == null) return;
        // The prefix is compared ordinally and case-sensitively, so every MP_Hallow creature is
        // matched and nothing else.
        if (Utils.GetPrefabName(__instance.gameObject).StartsWith("MP_Hallow", StringComparison.Ordinal))
            __result.Clear();
    }
}
