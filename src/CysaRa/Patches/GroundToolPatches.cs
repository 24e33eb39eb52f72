using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Add Reset ground to the terrain tools, turn the existing ones into lifts and sinks, and square the
    /// strokes.
    /// </summary>
    [HarmonyPatch]
    internal static class GroundToolPatches
    {
        /// <summary>After the game's terrain tools are made, add Reset ground to them.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void KnowResetGround(ObjectDB __instance)
        {
            AddSafely(__instance);
        }

        /// <summary>And after a connecting client's terrain tools are rebuilt, so Reset ground is on them too.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void KnowResetGroundAfterCopy(ObjectDB __instance)
        {
            AddSafely(__instance);
        }

        /// <summary>
        /// Add it and log when something goes wrong, so the exception never escapes and other mods still load.
        /// </summary>
        private static void AddSafely(ObjectDB db)
        {
            try
            {
                GroundTools.AddToObjectDB(db);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError(
                    "Could not add Reset ground to the game's terrain tools, so it is off this session. "
                    + "Other mods still load. " + e);
            }
        }

        /// <summary>A square ground tools marker is drawn as a square, and a round one stays round.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CircleProjector), "Update")]
        private static void SquareMarker(CircleProjector __instance)
        {
            GroundTools.SquareTheMarker(__instance);
        }

        /// <summary>Before a dig stroke is made, so what it stores is already Lift or Reset ground.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static void LiftOrSink(TerrainOp __instance)
        {
            GroundTools.BeforeOperation(__instance);
        }

        /// <summary>
        /// A stroke marked as Reset ground resets the ground under it instead of running the game's operation.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
        private static bool ResetInstead(TerrainComp __instance, Vector3 pos, ref TerrainOp.Settings modifier)
        {
            HoeCraft.BeforeOperation(__instance, pos, ref modifier);
            // -777 in m_smoothPower is the marker for a Reset ground stroke; any other value, or
            // no settings, runs the game's operation unchanged.
            if (modifier == null || modifier.m_smoothPower != -777f)
            {
                return true;
            }

            GroundTools.Reset(__instance, pos, modifier.m_smoothRadius, modifier.m_square);
            // Returning false skips the game's operation, so the reset is the only change this
            // stroke makes.
            return false;
        }

        /// <summary>Square strokes for a stroke that goes through the game's painting code.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static void SquarePaintBegin(TerrainOp.Settings settings)
        {
            // The flag is set for the duration of one PaintCleared call and read by
            // StrokeDistance, which replaces the distance inside it.
            GroundTools.SquareStroke = settings != null && GroundTools.Squared(settings.m_square);
        }

        /// <summary>
        /// A finalizer runs even when PaintCleared throws, so the square flag is always cleared and
        /// never leaks into a later round stroke.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static void SquarePaintEnd()
        {
            GroundTools.SquareStroke = false;
        }

        /// <summary>A square distance instead of a round one, for every pixel TerrainComp.PaintCleared paints.</summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(TerrainComp), "PaintCleared")]
        private static IEnumerable<CodeInstruction> SquarePaintDistance(IEnumerable<CodeInstruction> instructions)
        {
            return SquareDistance(instructions, "Square ground tools found no distance in TerrainComp.PaintCleared, so the hoe and cultivator paint round as the game does.");
        }

        /// <summary>Square strokes for Level ground and the paving pieces that level under them too.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static void SquareSmoothBegin(bool square)
        {
            // Same pairing as for painting: set before SmoothTerrain, cleared by the finalizer
            // below.
            GroundTools.SquareStroke = GroundTools.Squared(square);
        }

        /// <summary>
        /// Runs on success and on exception alike, so SquareStroke is false once SmoothTerrain is
        /// left.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static void SquareSmoothEnd()
        {
            GroundTools.SquareStroke = false;
        }

        /// <summary>A square distance instead of a round one, for every cell TerrainComp.SmoothTerrain levels.</summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(TerrainComp), "SmoothTerrain")]
        private static IEnumerable<CodeInstruction> SquareSmoothDistance(IEnumerable<CodeInstruction> instructions)
        {
            return SquareDistance(instructions, "Square ground tools found no distance in TerrainComp.SmoothTerrain, so level ground and paving smooth round as the game does.");
        }

        /// <summary>
        /// Replaces the first two-point Vector2.Distance in one of these methods with the stroke distance.
        /// A method that never makes that call is left as it is and a warning is logged.
        /// </summary>
        private static IEnumerable<CodeInstruction> SquareDistance(
            IEnumerable<CodeInstruction> instructions, string missing)
        {
            // If either method cannot be found, nothing is replaced and the warning below is
            // logged instead of failing the patch.
            MethodInfo round = AccessTools.Method(
                typeof(Vector2),
                nameof(Vector2.Distance),
                new[] { typeof(Vector2), typeof(Vector2) });
            MethodInfo square = AccessTools.Method(typeof(GroundTools), nameof(GroundTools.StrokeDistance));

            bool done = false;
            var result = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                // Only the first call is replaced; later Vector2.Distance calls in the same method
                // keep the round distance.
                if (!done && round != null && square != null && instruction.Calls(round))
                {
                    done = true;
                    // StrokeDistance takes the same two Vector2 arguments from the stack, so a
                    // plain call swap keeps the stack balanced. Labels and exception blocks move
                    // over so jumps and try regions that pointed at the old call still land on the
                    // new one.
                    result.Add(
                        new CodeInstruction(OpCodes.Call, square)
                            .WithLabels(instruction.labels)
                            .WithBlocks(instruction.blocks));
                    continue;
                }

                result.Add(instruction);
            }

            if (!done)
            {
                Plugin.Log.LogWarning(missing);
            }

            return result;
        }
    }
}
