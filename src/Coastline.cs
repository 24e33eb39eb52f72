/*
 * Lets terrain go past the game's fixed 8 metre height limit, and moves and reshapes the sea.
 * Transpilers go through Widen, which swaps the 8 and -8 float constants in a patched method for
 * calls to Limit and Depth, or to DrawLimit and DrawDepth for drawing code. Limit reads CysaRa's
 * setting and, when MyDirtyHoe is present and its heightmap settings are on, that plugin's
 * settings too. BeforeDraw and AfterDraw bracket a drawing call so that DrawLimit also covers
 * ground a TerrainComp already holds beyond the limit. Follow runs on each config change: it
 * redraws loaded ground when the limit moved and moves each water volume through Place when the
 * sea offset moved, while Shape flattens waves near the shore and caps their height.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Coastline
    {
        internal const float GameLimit = 8f;
        /// <summary>
        /// Kept per thread. BeforeDraw sets it and AfterDraw resets it, so the pair must run on the
        /// same thread around the drawing they cover. Outside that window it is 0 and DrawLimit
        /// equals Limit.
        /// </summary>
        [ThreadStatic] private static float _kept;
        private static float _placedOffset;
        /// <summary>
        /// Filled from the first volume Place sees. Every later volume is set from these values
        /// plus the offset, not from its own values.
        /// </summary>
        private static bool _knowPristine;
        private static float _pristineSurface;
        private static float _pristineDrawHeight;
        /// <summary>
        /// Each of these makes its message log only once while the game runs.
        /// </summary>
        private static bool _saidSharedSurface;
        private static bool _saidLimit;
        private const string DirtyGuid = "MagicMike.MyDirtyHoe";
        private static bool _dirtyLooked;
        private static ConfigEntry<bool> _dirtyOn;
        private static ConfigEntry<float> _dirtyHigh;
        private static ConfigEntry<float> _dirtyLow;
        private static readonly AccessTools.FieldRef<List<Heightmap>> LoadedGround =
            SafeAccess.StaticFieldRef<List<Heightmap>>(typeof(Heightmap), "s_heightmaps");
        private static readonly MethodInfo Ceiling = AccessTools.Method(
            typeof(Coastline), nameof(Limit));
        private static readonly MethodInfo Floor = AccessTools.Method(
            typeof(Coastline), nameof(Depth));
        private static readonly MethodInfo DrawCeiling = AccessTools.Method(
            typeof(Coastline), nameof(DrawLimit));
        private static readonly MethodInfo DrawFloor = AccessTools.Method(
            typeof(Coastline), nameof(DrawDepth));
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");
        /// <summary>
        /// The limit the ground was last drawn with. Follow redraws loaded ground only when Limit()
        /// moves away from it.
        /// </summary>
        private static float _drawnLimit = GameLimit;
        internal static void Init()
        {
            ConfigSync.Changed += Follow;
        }
        /// <summary>
        /// CysaRa's setting is clamped to 8..64, so a setting of 100 gives 64 and a setting of 4
        /// gives 8.
        /// </summary>
        internal static float Limit()
        {
            float Game = Plugin.TerrainHeightLimit == null
                ? GameLimit
                : Mathf.Clamp(Plugin.TerrainHeightLimit.Value, GameLimit, 64f);
            if (!Dirty()) return Game;
            // MyDirtyHoe's Min Height is taken as a depth, so high 30 and low -50 give 50. The
            // result is never below CysaRa's own limit and is clamped to 8..1000.
            return Mathf.Max(Game, Mathf.Clamp(
                Mathf.Max(_dirtyHigh.Value, -_dirtyLow.Value), GameLimit, 1000f));
        }
        internal static float Depth() => -Limit();
        internal static float DrawLimit() => Mathf.Max(Limit(), _kept);
        /// <summary>
        /// Looks for MyDirtyHoe only once, and only after ZNetScene exists. Before that it reports
        /// false without marking the search as done. If the plugin or any of the three settings is
        /// missing, its entry stays null and this stays false.
        /// </summary>
        private static bool Dirty()
        {
            if (!_dirtyLooked)
            {
                if (ZNetScene.instance == null) return false;
                _dirtyLooked = true;
                Look();
            }
            return _dirtyOn != null && _dirtyHigh != null
                && _dirtyLow != null && _dirtyOn.Value;
        }
        private static void Look()
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(DirtyGuid, out PluginInfo Owner)
                    || Owner?.Instance == null) return;
                ConfigFile Config = Owner.Instance.Config;
                Config.TryGetEntry(new ConfigDefinition(
                    "Heightmap Settings", "Enable Heightmap Settings"), out _dirtyOn);
                Config.TryGetEntry(new ConfigDefinition(
                    "Heightmap Settings", "Max Height"), out _dirtyHigh);
                Config.TryGetEntry(new ConfigDefinition(
                    "Heightmap Settings", "Min Height"), out _dirtyLow);
                if (_dirtyOn != null && _dirtyHigh != null && _dirtyLow != null)
                {
                    Plugin.Log.LogInfo(
                        "MyDirtyHoe is here, so the ground may go as far up and down"
                        + " as its Heightmap Settings allow whenever they are on, even"
                        + " where CysaRa reached the game's limits first.");
                }
            }
            catch (Exception E)
            {
                Plugin.Detail(
                    "MyDirtyHoe's height settings could not be read, so the ground keeps"
                    + " CysaRa's own limit: " + E.Message);
            }
        }
        internal static float DrawDepth() => -DrawLimit();
        /// <summary>
        /// Finds the largest stored height change that already lies beyond the game's 8 metres, so
        /// drawing does not cut it back. Only cells whose level delta alone passes ±8 count. For
        /// those, the larger of |level+smooth| and |level| is kept: level 12 with smooth -3 gives
        /// max(9, 12) = 12, while level 5 with smooth 10 is skipped. A null level array gives 0,
        /// and a null or short smooth array reads as 0.
        /// </summary>
        internal static float Kept(float[] level, float[] smooth)
        {
            if (level == null) return 0f;
            float Depth = 0f;
            for (int I = 0; I < level.Length; I++)
            {
                float Level2 = level[I];
                if (Level2 > GameLimit || Level2 < -GameLimit)
                {
                    float Smooth2 = smooth != null && I < smooth.Length ? smooth[I] : 0f;
                    Depth = Mathf.Max(Depth,
                        Mathf.Abs(Level2 + Smooth2), Mathf.Abs(Level2));
                }
            }
            // Capped at 64, the same top as CysaRa's own setting.
            return Mathf.Min(Depth, 64f);
        }
        internal static void BeforeDraw(TerrainComp comp)
        {
            // If the field accessors could not be made, this gives 0 and drawing stays at Limit().
            _kept = comp == null || LevelDelta == null ? 0f
                : Kept(LevelDelta(comp), SmoothDelta != null ? SmoothDelta(comp) : null);
        }
        internal static void AfterDraw() => _kept = 0f;
        /// <summary>
        /// The offset is clamped to ±4 metres, so a setting of 6 gives 4.
        /// </summary>
        internal static float Offset()
        {
            return Plugin.SeaLevelOffset == null
                ? 0f : Mathf.Clamp(Plugin.SeaLevelOffset.Value, -4f, 4f);
        }
        /// <summary>
        /// A missing setting reads as 0, which Shape treats as switched off.
        /// </summary>
        private static float Taper()
        {
            return Plugin.ShoreWaveTaper == null
                ? 0f : Mathf.Clamp(Plugin.ShoreWaveTaper.Value, 0f, 20f);
        }
        private static float Rise()
        {
            return Plugin.WaveRiseLimit == null
                ? 0f : Mathf.Clamp(Plugin.WaveRiseLimit.Value, 0f, 8f);
        }
        private static float Fall()
        {
            return Plugin.WaveFallLimit == null
                ? 0f : Mathf.Clamp(Plugin.WaveFallLimit.Value, 0f, 8f);
        }
        internal static void Follow()
        {
            float Drawn = Limit();
            if (!Mathf.Approximately(Drawn, _drawnLimit))
            {
                _drawnLimit = Drawn;
                RedrawGround();
            }
            float Wanted = Offset();
            // Until the pristine values are known, volumes are placed even when the offset equals
            // the stored value, so the first call records them.
            if (Mathf.Approximately(Wanted, _placedOffset) && _knowPristine) return;
            _placedOffset = Wanted;
            List<WaterVolume> Volumes = WaterVolume.Instances;
            if (Volumes == null) return;
            for (int I = 0; I < Volumes.Count; I++) Place(Volumes[I]);
        }
        private static void RedrawGround()
        {
            // If the game's list of loaded heightmaps cannot be read, zones pick up the new limit
            // only as they load again.
            List<Heightmap> Loaded = LoadedGround == null
                ? null : LoadedGround();
            if (Loaded == null)
            {
                if (!_saidLimit)
                {
                    _saidLimit = true;
                    Plugin.Log.LogInfo(
                        "Terrain height limit changed, but the game's list of loaded ground"
                        + " could not be read, so the new limit shows as each zone is"
                        + " loaded again.");
                }
                return;
            }
            int Drawn = 0;
            for (int I = 0; I < Loaded.Count; I++)
            {
                Heightmap Ground = Loaded[I];
                if (Ground == null) continue;
                Ground.Poke(true, false);
                Drawn++;
            }
            Plugin.Log.LogInfo("Terrain height limit is now "
                + _drawnLimit.ToString("0.##") + " metres; " + Drawn
                + " loaded zones were drawn again.");
        }
        internal static void Place(WaterVolume volume)
        {
            if (volume == null || volume.m_heightmap == null) return;
            MeshRenderer Surface = volume.m_waterSurface;
            if (!_knowPristine)
            {
                _knowPristine = true;
                _pristineSurface = volume.m_surfaceOffset;
                _pristineDrawHeight = Surface != null
                    ? Surface.transform.localPosition.y : 0f;
            }
            float Lift = Offset();
            // Built from the pristine value instead of being added to the current one, so repeated
            // calls with the same offset do not stack.
            volume.m_surfaceOffset = _pristineSurface + Lift;
            if (Surface == null) return;
            // When the renderer shares the volume's own transform, moving it would also move the
            // volume. In that case only the swimming offset changes, and a warning is given once
            // if the offset is not zero.
            if (Surface.transform == volume.transform)
            {
                if (!_saidSharedSurface && !Mathf.Approximately(Lift, 0f))
                {
                    _saidSharedSurface = true;
                    Plugin.Log.LogWarning(
                        "Sea level offset moved where the water is for swimming, boats"
                        + " and building, but this game's water surface is drawn by the"
                        + " same object that holds the water volume, so the sea is still"
                        + " drawn at its old height. Set Sea level offset back to 0 if"
                        + " that looks wrong.");
                }
                return;
            }
            Vector3 Drawn = Surface.transform.localPosition;
            Drawn.y = _pristineDrawHeight + Lift;
            Surface.transform.localPosition = Drawn;
        }
        /// <summary>
        /// Reshapes a wave height computed for a point on a wind-driven volume and writes it back
        /// through surface. Wave is the distance from the calm sea. With a taper width, Wave is
        /// scaled by a smoothstep of water depth over that width: ground 1 m below the sea with
        /// width 4 gives s = 0.25 and a factor of about 0.156. Depth at or beyond the width keeps
        /// the full wave, and dry ground gives none.
        /// </summary>
        internal static void Shape(WaterVolume volume, Vector3 point, ref float surface)
        {
            if (volume == null || volume.m_heightmap == null || !volume.m_useGlobalWind) return;
            float TaperWidth = Taper();
            float RiseLimit = Rise();
            float FallLimit = Fall();
            // With all three settings at 0, the game's wave is left as it is.
            if (TaperWidth <= 0f && RiseLimit <= 0f && FallLimit <= 0f) return;
            float Sea = volume.transform.position.y + volume.m_surfaceOffset;
            // Beyond WorldShape.Total from the origin, a volume with a negative forced depth
            // measures waves from a sea 100 metres lower.
            if (volume.m_forceDepth < 0f
                && Utils.LengthXZ(point) > WorldShape.Total) Sea -= 100f;
            float Wave = surface - Sea;
            if (Wave == 0f) return;
            if (TaperWidth > 0f
                && volume.m_heightmap.GetWorldHeight(point, out float Ground))
            {
                float Swell = Mathf.Clamp01((Sea - Ground) / TaperWidth);
                Wave *= Swell * Swell * (3f - 2f * Swell);
            }
            // The caps are applied after the taper, so they limit the already tapered wave.
            if (RiseLimit > 0f && Wave > RiseLimit) Wave = RiseLimit;
            if (FallLimit > 0f && Wave < -FallLimit) Wave = -FallLimit;
            surface = Sea + Wave;
        }
        /// <summary>
        /// For patched methods that should follow Limit alone. WidenDrawing instead lets ground
        /// already beyond the limit stay as it is drawn.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Widen(
            IEnumerable<CodeInstruction> instructions, string where, int expected)
        {
            return Widen(instructions, where, expected, Ceiling, Floor);
        }
        internal static IEnumerable<CodeInstruction> WidenDrawing(
            IEnumerable<CodeInstruction> instructions, string where, int expected)
        {
            return Widen(instructions, where, expected, DrawCeiling, DrawFloor);
        }
        /// <summary>
        /// Works on copies, so the untouched list can be returned when the count of swapped
        /// constants is not exactly the expected one; a partial replacement is never returned. Only
        /// ldc.r4 loads whose float operand is exactly 8 or -8 are swapped. Each swap replaces one
        /// pushed float with a static call that pushes one, so the stack stays the same.
        /// </summary>
        private static IEnumerable<CodeInstruction> Widen(
            IEnumerable<CodeInstruction> instructions, string where, int expected,
            MethodInfo ceiling, MethodInfo floor)
        {
            List<CodeInstruction> Original = new List<CodeInstruction>(instructions);
            List<CodeInstruction> Changed = new List<CodeInstruction>(Original.Count);
            foreach (CodeInstruction Instruction in Original)
                Changed.Add(new CodeInstruction(Instruction));
            int Found = 0;
            // If either helper method could not be resolved, nothing is swapped. Found then stays
            // 0, and the original is kept unless expected is 0.
            if (ceiling != null && floor != null)
            {
                foreach (CodeInstruction Instruction in Changed)
                {
                    if (Instruction.opcode != OpCodes.Ldc_R4) continue;
                    if (!(Instruction.operand is float Constant)) continue;
                    if (Constant == GameLimit)
                    {
                        Instruction.opcode = OpCodes.Call;
                        Instruction.operand = ceiling;
                        Found++;
                    }
                    else if (Constant == -GameLimit)
                    {
                        Instruction.opcode = OpCodes.Call;
                        Instruction.operand = floor;
                        Found++;
                    }
                }
            }
            if (Found != expected)
            {
                Plugin.Log.LogWarning(
                    "Terrain height limit found " + Found + " of the game's own "
                    + GameLimit.ToString("0") + " metre limits in " + where + " instead of "
                    + expected + ", most likely because a Valheim update changed it, so"
                    + " ground keeps the game's own " + GameLimit.ToString("0")
                    + " metres there.");
                return Original;
            }
            return Changed;
        }
    }
}
