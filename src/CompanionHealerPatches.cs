/*
 * Harmony prefix on MonsterAI.UpdateTarget that, for a companion which holds back, blanks its
 * senses and drops any current target.
 */
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CompanionHealerPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static bool StayOutOfFights(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            CompanionBehaviour c = CompanionBehaviour.For(__instance);
            if (c == null || !c.HoldsBack()) return true;
            canHearTarget = false;
            canSeeTarget = false;
            if (__instance.GetTargetCreature() != null) CompanionFight.Drop(__instance);
            // Returning false skips the game's own UpdateTarget, so no target is picked this tick.
            return false;
        }
    }
}
