/*
 * Keeps a creature at full health when SetupMaxHealth changes its maximum. The prefix notes
 * whether a living, locally owned non-player was full, and the postfix, running last, raises its
 * health to the new maximum.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class FullHealthPatches
    {
        /// <summary>
        /// Health within 0.5 of max counts as full, so 99.6 of 100 is full while 99.4 is not.
        /// </summary>
        internal const float FullWithin = 0.5f;
        internal static bool WasFull(float health, float max)
        {
            return !float.IsNaN(health) && !float.IsNaN(max) && max > 0f && health > 0f &&
                   health >= max - FullWithin;
        }

        [HarmonyPrefix]
        [HarmonyPriority(800)]
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static void Before(Character __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance.IsPlayer() || __instance.IsDead()) return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Without a valid view owned here, nothing is recorded and After does nothing.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            __state = WasFull(__instance.GetHealth(), __instance.GetMaxHealth());
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static void After(Character __instance, bool __state)
        {
            if (!__state || __instance == null || __instance.IsDead()) return;
            float max = __instance.GetMaxHealth();
            if (max > 0f && __instance.GetHealth() < max) __instance.SetHealth(max);
        }
    }
}
