using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // Every piece of ground listens for excavation jobs sent to it.
    [HarmonyPatch]
    internal static class ExcavationPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        private static void ListenForJobs(TerrainComp __instance)
        {
            Excavation.Listen(__instance);
        }
    }
}
