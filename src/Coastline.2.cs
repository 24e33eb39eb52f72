/*
 * Lets terrain height go past the game's fixed ±8 metre limit, moves the sea level up or down, and
 * reshapes waves near the shore, all driven by plugin settings. Transpilers from Widen and
 * WidenDrawing swap the game's 8 and -8 constants for calls to Limit/Depth, or to
 * DrawLimit/DrawDepth, which also honour heights already stored in the zone being drawn.
 * BeforeDraw must run before a zone is drawn and AfterDraw after it, on the same thread, because
 * _kept is per thread. Follow runs on every config change: it redraws loaded ground when the limit
 * changes and places each water volume again when the sea offset changes.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The terrain height limit, the sea level offset and the shaping of waves near the shore.
    internal static class Coastline
    {
        /// <summary>
        /// Both the constant the transpiler looks for and the lowest value Limit will return.
        /// </summary>
        internal const float GameLimit = 8f;

        // The height the ground being drawn on this thread already holds beyond the limit.
        [System.ThreadStatic] private static float _kept;

        /// <summary>
        /// This reads the game's private list of loaded heightmaps; it is null if the field could
        /// not be found, and RedrawGround checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Heightmap>> LoadedGround =
            SafeAccess.StaticFieldRef<List<Heightmap>>(typeof(Heightmap), "s_heightmaps");

        /// <summary>
        /// Each target takes no arguments and returns a float, so it can replace an ldc.r4 in place
        /// without changing the stack.
        /// </summary>
        private static readonly MethodInfo Ceiling = AccessTools.Method(typeof(Coastline), nameof(Limit));
        private static readonly MethodInfo Floor = AccessTools.Method(typeof(Coastline), nameof(Depth));
        private static readonly MethodInfo DrawCeiling = AccessTools.Method(typeof(Coastline), nameof(DrawLimit));
        private static readonly MethodInfo DrawFloor = AccessTools.Method(typeof(Coastline), nameof(DrawDepth));

        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");

        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");

        private static float _placedOffset;
        private static bool _knowPristine;
        private static float _pristineSurface;
        private static float _pristineDrawHeight;
        private static float _drawnLimit = GameLimit;
        private static bool _saidSharedSurface;
        private static bool _saidLimit;

        /// <summary>
        /// Follow is only subscribed here, so no settings are applied before Init runs.
        /// </summary>
        internal static void Init()
        {
            ConfigSync.Changed += Follow;
        }

        internal static float Limit()
        {
            if (Plugin.TerrainHeightLimit != null)
            {
                // The setting is clamped to 8–64 metres, so it can never lower the game's own
                // limit; a value of 100 gives 64.
                return Mathf.Clamp(Plugin.TerrainHeightLimit.Value, GameLimit, 64f);
            }
            return GameLimit;
        }

        internal static float Depth()
        {
            return -Limit();
        }

        internal static float DrawLimit()
        {
            // While a zone is being drawn, its stored heights beyond the current limit raise the
            // limit for that zone alone, so lowering the setting does not flatten existing edits.
            return Mathf.Max(Limit(), _kept);
        }

        internal static float DrawDepth()
        {
            return -DrawLimit();
        }

        // The largest height beyond the game's own limit that a zone's edits already hold.
        internal static float Kept(float[] level, float[] smooth)
        {
            if (level == null)
            {
                return 0f;
            }
            float kept = 0f;
            for (int i = 0; i < level.Length; i++)
            {
                float value = level[i];
                // Only entries beyond ±8 count, so a zone with no such edits gives 0 and DrawLimit
                // falls back to Limit.
                if (value > GameLimit || value < -GameLimit)
                {
                    float smoothed = smooth != null && i < smooth.Length ? smooth[i] : 0f;
                    // Both the raw and the smoothed height count: level 10 with smooth -3 gives
                    // max(7, 10) = 10. A smooth array shorter than level is read as 0 past its
                    // end.
                    kept = Mathf.Max(new[] { kept, Mathf.Abs(value + smoothed), Mathf.Abs(value) });
                }
            }
            return Mathf.Min(kept, 64f);
        }

        internal static void BeforeDraw(TerrainComp comp)
        {
            // Zones with no TerrainComp, or an unreadable level field, give 0 and are drawn with
            // the configured limit.
            _kept = comp == null || LevelDelta == null
                ? 0f
                : Kept(LevelDelta(comp), SmoothDelta != null ? SmoothDelta(comp) : null);
        }

        internal static void AfterDraw()
        {
            _kept = 0f;
        }

        internal static float Offset()
        {
            if (Plugin.SeaLevelOffset != null)
            {
                return Mathf.Clamp(Plugin.SeaLevelOffset.Value, -4f, 4f);
            }
            return 0f;
        }

        private static float Taper()
        {
            if (Plugin.ShoreWaveTaper != null)
            {
                return Mathf.Clamp(Plugin.ShoreWaveTaper.Value, 0f, 20f);
            }
            return 0f;
        }

        private static float Rise()
        {
            if (Plugin.WaveRiseLimit != null)
            {
                return Mathf.Clamp(Plugin.WaveRiseLimit.Value, 0f, 8f);
            }
            return 0f;
        }

        private static float Fall()
        {
            if (Plugin.WaveFallLimit != null)
            {
                return Mathf.Clamp(Plugin.WaveFallLimit.Value, 0f, 8f);
            }
            return 0f;
        }

        internal static void Follow()
        {
            float limit = Limit();
            // Ground is redrawn only when the clamped limit really moves, not on every config
            // change.
            if (!Mathf.Approximately(limit, _drawnLimit))
            {
                _drawnLimit = limit;
                RedrawGround();
            }

            float offset = Offset();
            // The volumes are skipped only when the offset is unchanged and pristine heights are
            // already known; the first call always goes on, so it can capture them.
            if (Mathf.Approximately(offset, _placedOffset) && _knowPristine)
            {
                return;
            }
            _placedOffset = offset;

            List<WaterVolume> volumes = WaterVolume.Instances;
            if (volumes == null)
            {
                return;
            }
            for (int i = 0; i < volumes.Count; i++)
            {
                Place(volumes[i]);
            }
        }

        private static void RedrawGround()
        {
            List<Heightmap> loaded = LoadedGround != null ? LoadedGround() : null;
            if (loaded == null)
            {
                if (!_saidLimit)
                {
                    _saidLimit = true;
                    Plugin.Log.LogInfo("Terrain height limit changed, but the game's list of loaded ground could not be read, so the new limit shows as each zone is loaded again.");
                }
                return;
            }

            int redrawn = 0;
            for (int i = 0; i < loaded.Count; i++)
            {
                Heightmap heightmap = loaded[i];
                if (heightmap != null)
                {
                    // Each loaded heightmap is marked for rebuilding, so its mesh is built again
                    // under the new limit.
                    heightmap.Poke(1, false);
                    redrawn++;
                }
            }
            Plugin.Log.LogInfo("Terrain height limit is now " + _drawnLimit.ToString("0.##") + " metres; " + redrawn + " loaded zones were drawn again.");
        }

        internal static void Place(WaterVolume volume)
        {
            if (volume == null || volume.m_heightmap == null)
            {
                return;
            }

            MeshRenderer surface = volume.m_waterSurface;
            // The untouched surface offset and draw height are taken once, from the first usable
            // volume, and later volumes are placed from those same values. This keeps repeated
            // offsets from piling up.
            if (!_knowPristine)
            {
                _knowPristine = true;
                _pristineSurface = volume.m_surfaceOffset;
                _pristineDrawHeight = surface != null ? surface.transform.localPosition.y : 0f;
            }

            float offset = Offset();
            // An offset of 2 on a pristine surface offset of 0 gives 2, and the draw height moves
            // by the same 2.
            volume.m_surfaceOffset = _pristineSurface + offset;
            if (surface == null)
            {
                return;
            }

            // When the renderer is on the volume's own transform, moving it would move the volume
            // too, so only the physics offset changes. The warning appears once, and only for a
            // nonzero offset.
            if (surface.transform == volume.transform)
            {
                if (!_saidSharedSurface && !Mathf.Approximately(offset, 0f))
                {
                    _saidSharedSurface = true;
                    Plugin.Log.LogWarning("Sea level offset moved where the water is for swimming, boats and building, but this game's water surface is drawn by the same object that holds the water volume, so the sea is still drawn at its old height. Set Sea level offset back to 0 if that looks wrong.");
                }
                return;
            }

            Vector3 position = surface.transform.localPosition;
            position.y = _pristineDrawHeight + offset;
            surface.transform.localPosition = position;
        }

        // Tapers the waves towards the shore and limits how far they rise above and fall below the water level.
        internal static void Shape(WaterVolume volume, Vector3 point, ref float surface)
        {
            // Only global-wind water with a heightmap gets shaped.
            if (volume == null || volume.m_heightmap == null || !volume.m_useGlobalWind)
            {
                return;
            }

            float taper = Taper();
            float rise = Rise();
            float fall = Fall();
            // Taper, rise and fall each switch off at 0; with all three at 0 the game's wave stays
            // as it is.
            if (taper <= 0f && rise <= 0f && fall <= 0f)
            {
                return;
            }

            float level = volume.transform.position.y + volume.m_surfaceOffset;
            // Past WorldShape.Total, water with negative forced depth sits 100 metres lower, and
            // this base level matches that.
            if (volume.m_forceDepth < 0f && Utils.LengthXZ(point) > WorldShape.Total)
            {
                level -= 100f;
            }

            float wave = surface - level;
            if (wave == 0f)
            {
                return;
            }

            float ground;
            if (taper > 0f && volume.m_heightmap.GetWorldHeight(point, out ground))
            {
                // This smoothstep scales the wave by water depth: with taper 10, 5 metres of depth
                // gives t 0.5 and factor 0.5, while 2 metres gives t 0.2 and factor 0.104. At or
                // above the level on the shore, the wave goes flat.
                float t = Mathf.Clamp01((level - ground) / taper);
                wave *= t * t * (3f - 2f * t);
            }
            // Rise and fall cap the height above and below the level after the taper, so the taper
            // is applied first.
            if (rise > 0f && wave > rise)
            {
                wave = rise;
            }
            if (fall > 0f && wave < -fall)
            {
                wave = -fall;
            }
            surface = level + wave;
        }

        internal static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> instructions, string where, int expected)
        {
            return Widen(instructions, where, expected, Ceiling, Floor);
        }

        internal static IEnumerable<CodeInstruction> WidenDrawing(IEnumerable<CodeInstruction> instructions, string where, int expected)
        {
            return Widen(instructions, where, expected, DrawCeiling, DrawFloor);
        }

        // Replaces the game's own 8 and -8 metre constants with calls to the given limits.
        private static IEnumerable<CodeInstruction> Widen(IEnumerable<CodeInstruction> instructions, string where, int expected, MethodInfo ceiling, MethodInfo floor)
        {
            // The changes are made on copies so the untouched original list can still be returned
            // if the count is wrong.
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);
            List<CodeInstruction> widened = new List<CodeInstruction>(original.Count);
            foreach (CodeInstruction instruction in original)
            {
                widened.Add(new CodeInstruction(instruction));
            }

            int found = 0;
            if (ceiling != null && floor != null)
            {
                foreach (CodeInstruction instruction in widened)
                {
                    // Only float constants are matched; the exact comparison suits literal 8 and
                    // -8.
                    if (instruction.opcode != OpCodes.Ldc_R4 || !(instruction.operand is float))
                    {
                        continue;
                    }
                    float value = (float)instruction.operand;
                    if (value == GameLimit)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = ceiling;
                        found++;
                    }
                    else if (value == -GameLimit)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = floor;
                        found++;
                    }
                }
            }

            // The patch is all or nothing: a count above or below expected leaves that method on
            // the game's 8 metres.
            if (found != expected)
            {
                Plugin.Log.LogWarning("Terrain height limit found " + found + " of the game's own 8 metre limits in " + where + " instead of " + expected + ", most likely because a Valheim update changed it, so ground keeps the game's own 8 metres there.");
                return original;
            }
            return widened;
        }
    }
}
