using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Valheim lerps continuously between day and night ambient colour, sun colour and fog colour
    /// using the EnvMan's nightInt.
    ///
    /// SetEnv is the place that feeds those values to the shaders (Shader.SetGlobal*), so a postfix
    /// there scales what it set and re-publishes the result.
    ///
    /// Night brightness scales the night continuously: 0.5 is half as bright, 1.5 is half again as
    /// bright. Fog density and per-biome brightness are applied here as well.
    /// </summary>
    [HarmonyPatch]
    internal static class NightAndFogPatches
    {
        // Ambient floor stops 0 from producing pitch black at midnight.
        private const float AmbientFloor = 0.025f;
        /// <summary>
        /// Property ids are looked up once; SetEnv runs every frame.
        /// </summary>
        private static readonly int AmbientColorId = Shader.PropertyToID("_AmbientColor");
        private static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int SunFogColorId = Shader.PropertyToID("_SunFogColor");

        // Ceiling for the brightening. Past this the ambient term is already near 1:1 with the lit
        // surface and nothing a shader can still do reads as "brighter", so the config range tops
        // out here rather than advertising a setting that stops responding.
        private const float MaxBrightness = 3f;

        /// <summary>
        /// The display order of the per-biome brightness sliders.
        /// </summary>
        internal static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean,
        };

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
        private static void ScaleNightAndFog(EnvMan __instance, float nightInt)
        {
            // Nothing is done without a main camera, e.g. before a world is loaded.
            if (__instance == null || Utils.GetMainCamera() == null)
            {
                return;
            }

            // Read each time so a changed config value applies to the recomputed shader globals
            // immediately. 1.0 is vanilla and costs nothing.
            float density = Plugin.FogDensity != null ? Mathf.Clamp01(Plugin.FogDensity.Value) : 1f;
            if (density < 1f)
            {
                // Multiplies the density SetEnv has just set, so the change never builds up across
                // frames; 1 leaves it untouched.
                RenderSettings.fogDensity *= density;
            }

            ScaleNight(__instance, nightInt);
            ScaleBiome(__instance);
        }

        /// <summary>
        /// The player's brightness setting for a biome, or null for a biome without one.
        /// </summary>
        internal static PlayerOption<float> BrightnessFor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return Plugin.MeadowsBrightness;
                case Heightmap.Biome.BlackForest: return Plugin.BlackForestBrightness;
                case Heightmap.Biome.Swamp: return Plugin.SwampBrightness;
                case Heightmap.Biome.Mountain: return Plugin.MountainBrightness;
                case Heightmap.Biome.Plains: return Plugin.PlainsBrightness;
                case Heightmap.Biome.Mistlands: return Plugin.MistlandsBrightness;
                case Heightmap.Biome.AshLands: return Plugin.AshlandsBrightness;
                case Heightmap.Biome.DeepNorth: return Plugin.DeepNorthBrightness;
                case Heightmap.Biome.Ocean: return Plugin.OceanBrightness;
                default: return null;
            }
        }

        private static void ScaleBiome(EnvMan env)
        {
            PlayerOption<float> option = BrightnessFor(env.GetCurrentBiome());
            if (option == null)
            {
                return;
            }

            // Settings are held to 0.5 to 3; e.g. 2 scales light by 2 and fog by 1.5.
            float scale = Mathf.Clamp(option.Value, 0.5f, MaxBrightness);
            if (Mathf.Approximately(scale, 1f))
            {
                return;
            }

            // Fog gets half of the change, so distances don't wash out.
            Brighten(env, scale, 1f + ((scale - 1f) * 0.5f));
        }

        private static void ScaleNight(EnvMan __instance, float nightInt)
        {
            // Clamped to 0 to 3; an unbound config acts as 1, which changes nothing.
            float brightness = Plugin.NightBrightness != null ? Mathf.Clamp(Plugin.NightBrightness.Value, 0f, 3f) : 1f;
            float nightness = Mathf.Clamp01(nightInt);
            if (Mathf.Approximately(brightness, 1f) || nightness <= 0f)
            {
                return;
            }

            // Blend between full night and the untouched original by nightInt, so dawn/dusk
            // transition stays smooth instead of snapping when night starts/ends.
            float scale = Mathf.Lerp(1f, brightness, nightness);

            if (brightness > 1f)
            {
                // Fog gets half of the change at full night; e.g. 2 gives fog 1.5 when nightInt is
                // 1.
                Brighten(__instance, scale, Mathf.Lerp(1f, 1f + ((brightness - 1f) * 0.5f), nightness));
                return;
            }

            // Ambient
            Color ambient = RenderSettings.ambientLight;
            // Each channel is kept at or above the smaller of its own value and the floor, so
            // dimming never drops it below 0.025 at full night, and a channel already darker than
            // that is left as it was.
            float floor = Mathf.Lerp(1f, AmbientFloor, nightness);
            Color newAmbient = new Color(
                Mathf.Max(ambient.r * scale, Mathf.Min(ambient.r, floor)),
                Mathf.Max(ambient.g * scale, Mathf.Min(ambient.g, floor)),
                Mathf.Max(ambient.b * scale, Mathf.Min(ambient.b, floor)),
                ambient.a);
            RenderSettings.ambientLight = newAmbient;
            Shader.SetGlobalColor(AmbientColorId, newAmbient);

            // Sun/moon directional light
            Light sun = __instance.m_dirLight;
            if (sun != null)
            {
                sun.intensity *= scale;
                // Re-publish the sun colour with the scaled intensity.
                Shader.SetGlobalColor(SunColorId, sun.color * sun.intensity);
            }

            // Fog colour
            ScaleFog(Mathf.Lerp(1f, Mathf.Max(brightness, 0.15f), nightness));
        }

        private static void Brighten(EnvMan env, float scale, float fogScale)
        {
            // Ambient, because it lifts surfaces the sun never strikes without noticeably
            // desaturating the ones it does, and caps below white so day still reads as day.
            Color ambient = RenderSettings.ambientLight;
            Color newAmbient = new Color(
                Mathf.Min(ambient.r * scale, 1f),
                Mathf.Min(ambient.g * scale, 1f),
                Mathf.Min(ambient.b * scale, 1f),
                ambient.a);
            RenderSettings.ambientLight = newAmbient;
            Shader.SetGlobalColor(AmbientColorId, newAmbient);

            Light sun = env.m_dirLight;
            if (sun != null)
            {
                // Scales the intensity SetEnv has just set, so this does not compound from frame
                // to frame.
                sun.intensity *= scale;
                Shader.SetGlobalColor(SunColorId, sun.color * sun.intensity);
            }

            ScaleFog(fogScale);
        }

        private static void ScaleFog(float fogScale)
        {
            Color fog = RenderSettings.fogColor;
            RenderSettings.fogColor = new Color(
                Mathf.Min(fog.r * fogScale, 1f),
                Mathf.Min(fog.g * fogScale, 1f),
                Mathf.Min(fog.b * fogScale, 1f),
                fog.a);

            // Read back from the shader, because SetEnv's value is stored only there; it has no
            // cap at 1, unlike the fog colour above.
            Color sunFog = Shader.GetGlobalColor(SunFogColorId);
            Shader.SetGlobalColor(SunFogColorId, new Color(
                sunFog.r * fogScale,
                sunFog.g * fogScale,
                sunFog.b * fogScale,
                sunFog.a));
        }
    }
}
