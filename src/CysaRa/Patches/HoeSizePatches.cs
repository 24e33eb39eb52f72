using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    /// <summary>
    /// Hoe stroke size: scales the size a terrain tool works at, sends a sized stroke, reads one off the wire,
    /// lets the ground take a stroke's undo, and resizes the range marker.
    /// </summary>
    [HarmonyPatch]
    internal static class HoeSizePatches
    {
        /// <summary>
        /// Lets the stroke size take the mouse wheel before the game reads it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static void KeepTheWheel(ref float __result)
        {
            // Runs after the game reads the wheel value, so the stroke size can take it and change
            // what the game gets.
            HoeSize.EatWheel(ref __result);
        }

        /// <summary>Every terrain operation is scaled to the current size before it is made.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static void SizeTheStroke(TerrainOp __instance)
        {
            // Runs in the same TerrainOp.Awake prefix slot as the ground tool patch, before the
            // operation stores its settings.
            HoeSize.Scale(__instance);
        }

        /// <summary>
        /// Sends a terrain operation along with its size.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
        private static bool SendTheSize(TerrainComp __instance, TerrainOp modifier)
        {
            // Returning false from HoeSize.Send skips the game's ApplyOperation, so the sized
            // stroke is sent in its place.
            return HoeSize.Send(__instance, modifier);
        }

        /// <summary>
        /// Reads a received terrain operation along with its size.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
        private static bool ReadTheSize(TerrainComp __instance, ZPackage pkg)
        {
            // The package must be read in the format Send wrote; returning false keeps the game
            // from reading it again.
            return HoeSize.Receive(__instance, pkg);
        }

        /// <summary>
        /// Every piece of ground takes the undo of a stroke sent to it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        private static void TakeTheUndo(TerrainComp __instance)
        {
            HoeUndo.Register(__instance);
        }

        /// <summary>Resizes the range marker to the current stroke size.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CircleProjector), "Update")]
        private static void SizeTheMarker(CircleProjector __instance)
        {
            // Patches the same CircleProjector.Update as the square marker, so the marker is both
            // sized and shaped each frame.
            HoeSize.SizeTheMarker(__instance);
        }
    }
}
