using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // The game's auto-jump ledge does nothing while Ladders handles the climb.
    [HarmonyPatch]
    internal static class LadderPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(AutoJumpLedge), nameof(AutoJumpLedge.OnTriggerStay))]
        private static bool ComfortableClimb(AutoJumpLedge __instance, Collider collider)
        {
            // Returning false skips the game's ledge jump whenever Ladders takes the climb.
            return !Ladders.Climb(__instance, collider);
        }
    }
}
