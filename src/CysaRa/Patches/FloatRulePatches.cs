using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // What floats on the water and what sinks, decided on each drop as it wakes.
    [HarmonyPatch]
    internal static class FloatRulePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void FloatOrSink(ItemDrop __instance)
        {
            FloatRules.Apply(__instance);
        }
    }
}
