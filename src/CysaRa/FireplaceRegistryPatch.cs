/*
 * Hands each fireplace to StationRegistry right after the game runs that fireplace's Start method.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    [HarmonyPatch(typeof(Fireplace), "Start")]
    internal static class FireplaceRegistryPatch
    {
        private static void Postfix(Fireplace __instance) => StationRegistry.Add(__instance);
    }
}
