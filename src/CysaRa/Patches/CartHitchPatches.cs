using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // A cart asked for by the hitch key is set in place before the game tries to attach it.
    [HarmonyPatch]
    internal static class CartHitchPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Vagon), "FixedUpdate")]
        private static void BeforeCartUpdate(Vagon __instance)
        {
            CartHitch.BeforeUpdate(__instance);
        }
    }
}
