using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Lets a tamed creature raise a skill only when it has both a Tameable and a
    /// MonsterAI; other tamed characters skip it. Players are untouched.
    /// </summary>
    [HarmonyPatch]
    internal static class TamedSummonPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RaiseSkill")]
        private static bool SkipSummonSkill(Character __instance)
        {
            if (__instance == null || __instance is Player || !__instance.IsTamed())
                return true;
            // Returning false skips RaiseSkill, so a tamed creature missing either component never
            // raises a skill.
            return __instance.GetComponent<Tameable>() != null
                && __instance.GetComponent<MonsterAI>() != null;
        }
    }
}
