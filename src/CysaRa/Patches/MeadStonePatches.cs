using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // The Hall of Mead and Bug Smashers' stones, set beside the spawn stones when they wake.
    [HarmonyPatch]
    internal static class MeadStonePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Location), "Awake")]
        private static void SetTheStones(Location __instance)
        {
            MeadStone.AddTo(__instance);
        }
    }
}
