using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    // The configured sizes of chests, barrels, carts and ships.
    [HarmonyPatch]
    internal static class ContainerSizePatches
    {
        /// <summary>
        /// Before the container makes its inventory, which takes its width and height then.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "Awake")]
        private static void SizeTheContainer(Container __instance)
        {
            ContainerSizes.Apply(__instance);
        }
    }
}
