/*
 * Logs the local player's texture and upscaling settings once, when that player first spawns,
 * through a Harmony postfix on Player.OnSpawned. Describe samples the main texture of two stock
 * building prefabs and the player's body, then adds global quality settings and private upscaler
 * fields read through Upscale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // What the running game is actually rendering with, read once the world
    // has started, so the log records what a player's machine is doing.
    [HarmonyPatch]
    internal static class TextureCheck
    {
        /// <summary>
        /// Static and never reset, so the log is written at most once per game process.
        /// </summary>
        private static bool _told;

        // Two plain building pieces with nothing swapped in show which way
        // the standard textures went on this build.
        internal static readonly string[] Pieces = { "stone_wall_1x1", "woodwall" };

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            // Spawns of players other than the local one are ignored.
            if (_told || __instance == null || __instance != Player.m_localPlayer) return;
            // Set before the try, so a failed read is not retried on a later spawn.
            _told = true;
            try
            {
                List<Sample> samples;
                // The samples are built only for the text; Describe also hands them back to any
                // other caller.
                Plugin.Log.LogInfo(Describe(__instance, out samples));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogInfo("Texture check could not read the textures this time: " + ex.Message);
            }
        }

        internal static string Describe(Player player, out List<Sample> samples)
        {
            samples = new List<Sample>();
            foreach (string piece in Pieces)
            {
                // With no ZNetScene, the prefab is null and Add records nothing for that piece.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece) : null;
                Add(samples, "the game's " + piece, prefab != null ? prefab.GetComponentInChildren<Renderer>(true) : null);
            }
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            if (vis != null) Add(samples, "your body", vis.m_bodyModel);

            // A missing field, or a value that is not a uint, falls back to uint.MaxValue, which
            // reads as "full". Example: 1080 gives "1080 rows".
            uint rows = Upscale("m_targetResolutionVertical") is uint u ? u : uint.MaxValue;
            // An automatic target resolution wins over any stored row count.
            string mode = Upscale("m_autoTargetResolution") is bool auto && auto ? "automatic" :
                          rows == uint.MaxValue ? "full" : rows.ToString(CultureInfo.InvariantCulture) + " rows";
            string text = "Texture check: texture detail drops "
                + QualitySettings.globalTextureMipmapLimit + " step(s), anisotropic "
                + QualitySettings.anisotropicFiltering + ", mip streaming "
                + (QualitySettings.streamingMipmapsActive ? "on" : "off")
                + ", 3D picture " + mode + " with " + Upscale("m_upscalingAlgorithm")
                + " upscaling, screen " + Screen.width + " by " + Screen.height + ".";
            foreach (Sample s in samples)
                text += " " + s.Where + " wears '" + s.Texture + "' " + s.Width + " by " + s.Height
                    + ", " + s.Mips + " mip(s), " + s.Filter + ", aniso " + s.Aniso + ", " + s.Format + ".";
            if (samples.Count == 0) text += " No sample texture was found to read.";
            return text;
        }

        // UpscaledFrameBuffer keeps its settings in private static fields.
        internal static object Upscale(string field)
        {
            FieldInfo f = AccessTools.Field(typeof(UpscaledFrameBuffer), field);
            // GetValue(null) reads a static field. A renamed or removed field gives null rather
            // than an exception.
            return f != null ? f.GetValue(null) : null;
        }

        private static void Add(List<Sample> samples, string where, Renderer shown)
        {
            Material mat = shown != null ? shown.sharedMaterial : null;
            // Only _MainTex is read, so a material without it adds no sample and can lead to the
            // "No sample texture" note.
            Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            if (tex == null) return;
            samples.Add(new Sample
            {
                Where = where, Texture = tex.name, Width = tex.width, Height = tex.height,
                Mips = tex.mipmapCount, Filter = tex.filterMode, Aniso = tex.anisoLevel,
                Format = tex is Texture2D t2d ? t2d.format.ToString() : tex.GetType().Name
            });
        }

        internal struct Sample
        {
            internal string Where, Texture, Format;
            internal int Width, Height, Mips, Aniso;
            internal FilterMode Filter;
        }
    }
}
