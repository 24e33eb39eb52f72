/*
 * A Harmony prefix that skips Humanoid.EquipBestWeapon whenever CompanionCombat.KeepsTheBow
 * returns true for the same creature and targets.
 */
using HarmonyLib;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class CompanionBowPatches
    {
        /// <summary>
        /// Returning false here skips the original method entirely.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "EquipBestWeapon")]
        private static bool KeepTheBowInClose(Humanoid __instance, Character targetCreature,
            StaticTarget targetStatic)
            => !CompanionCombat.KeepsTheBow(__instance, targetCreature, targetStatic);
    }
}
