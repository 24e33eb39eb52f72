using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Wraps the game's swimming update so the swimming rules can adjust it before and
    /// restore it after.
    /// </summary>
    [HarmonyPatch]
    internal static class SwimmingPatches
    {
        /// <summary>
        /// First in and last out, so other patches see swimming with the rules already raised, and
        /// the rules are lowered after them.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void RaiseSwimming(Character __instance) => Swimming.Raise(__instance);

        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void LowerSwimming(Character __instance) => Swimming.Lower(__instance);

        /// <summary>
        /// Applies the swimming stamina rules after the player's stats update.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateStats", new[] { typeof(float) })]
        private static void RegenWhileSwimming(Player __instance, float dt) =>
            Swimming.TreadWater(__instance, dt);
    }
}
