using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // A faction's raid passes over the players at peace with it, and a raid that starts brings the allies' bands.
    [HarmonyPatch]
    internal static class DiplomacyRaidPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
        private static void SpareThePeaceful(RandomEvent ev, List<Vector3> __result)
        {
            Diplomacy.SpareFromRaid(ev, __result);
        }

        // Only an event the game really set; a set that was held back leaves another event running.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
        private static void RaidStarted(RandEventSystem __instance, RandomEvent ev, Vector3 pos)
        {
            if (ev != null && __instance.GetCurrentRandomEvent() == ev) Diplomacy.RaidStarted(ev, pos);
        }
    }
}
