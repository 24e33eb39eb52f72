/*
 * Hands the game's terrain and water methods to Content.Coastline. Three transpilers rewrite
 * levelling, raising and heightmap drawing, each given a label for messages and the number 2. The
 * draw is bracketed by BeforeDraw and AfterDraw. WaterVolume.Start passes each water volume to
 * Place, and Shape may change each GetWaterSurface result through ref.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Patches
{
    // Shaping is the work of Content/Coastline.cs.
    [HarmonyPatch]
    internal static class CoastlinePatches
    {
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.LevelTerrain))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> LevelFurther(IEnumerable<CodeInstruction> instructions) { return Content.Coastline.Widen(instructions, "levelling ground", 2); }

        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.RaiseTerrain))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RaiseFurther(IEnumerable<CodeInstruction> instructions) { return Content.Coastline.Widen(instructions, "raising ground", 2); }

        // Drawing the heightmap is widened the same way; the prefix and postfix
        // below bracket the draw.
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyToHeightmap))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> DrawFurther(IEnumerable<CodeInstruction> instructions) { return Content.Coastline.WidenDrawing(instructions, "drawing ground", 2); }

        /// <summary>
        /// Runs before the transpiled body, so BeforeDraw sees the component before any drawing
        /// happens.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyToHeightmap))]
        [HarmonyPrefix]
        private static void KeepWhatWasDug(TerrainComp __instance) { Content.Coastline.BeforeDraw(__instance); }

        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyToHeightmap))]
        [HarmonyPostfix]
        private static void DoneDrawing() { Content.Coastline.AfterDraw(); }

        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.Start))]
        [HarmonyPostfix]
        private static void PlaceTheSea(WaterVolume __instance) { Content.Coastline.Place(__instance); }

        /// <summary>
        /// __result is passed by ref, so the value Shape leaves is what callers of GetWaterSurface
        /// receive.
        /// </summary>
        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
        [HarmonyPostfix]
        private static void ShapeTheWave(WaterVolume __instance, Vector3 point, ref float __result)
        {
            Content.Coastline.Shape(__instance, point, ref __result);
        }
    }
}
