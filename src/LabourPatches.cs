using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class LabourPatches
    {
        // Companions take no damage from falling trees or from impacts; every other hit still counts.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static bool NotUnderTheTree(Character __instance, HitData hit)
        {
            // Returning false skips the game's Damage entirely, so these hits have no effect at
            // all; the group name must match exactly.
            return __instance == null || hit == null || __instance.m_group != "CysaRaCompanion" || (hit.m_hitType != HitData.HitType.Tree && hit.m_hitType != HitData.HitType.Impact);
        }
    }
}
