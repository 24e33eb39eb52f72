using BepInEx.Logging;
using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets one failed idea stop only itself.
    /// </summary>
    /// <remarks>
    /// Each idea here is started on its own, so a single failure quietly removes
    /// only that idea, says so once in the log, and the others still work.
    /// </remarks>
    [HarmonyPatch]
    internal static class Ideas56
    {
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        private static float _nextSlow;

        /// <summary>Run one idea, and let it fail without taking the others with it.</summary>
        internal static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Each label is logged only on its first failure; later failures under that label
                // are swallowed silently.
                if (Told.Add(what))
                {
                    Plugin.Log.LogError("The " + what + " tripped up. The game carries on, and this is only logged once. " + e);
                }
            }
        }

        /// <summary>Switch the ideas on, each one on its own.</summary>
        internal static void Register()
        {
            Run("loot tonic", LootTonic.Register);
            Run("tame feast", TameFeast.Register);
            Run("herb ward", HerbWard.Register);
            Run("wardrobe", TransmogWardrobe.Register);
            Run("cartography travel", CartoTravel.Register);
            Run("tame dung", TameDung.Register);
        }

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void Tick([NotNull] Player __instance)
        {
            // The postfix runs for every player object; only the local one drives the ticks.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            Run("wardrobe window", TransmogWardrobe.Tick);
            if (Time.time < _nextSlow)
            {
                return;
            }
            // The loot tonic check runs at most once a second of game time, while the wardrobe
            // window is checked every frame.
            _nextSlow = Time.time + 1.0f;
            Run("loot tonic check", LootTonic.Tick);
        }

        /// <summary>A tone worn over a prefab's own look, made on its own material.</summary>
        internal static void Tint(GameObject prefab, Color tone)
        {
            if (prefab == null)
            {
                return;
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    // Each material is copied before tinting so the shared original, used by other
                    // prefabs, keeps its colour.
                    Material m = new Material(mats[i]);
                    m.name = mats[i].name + "_mp56";
                    if (m.HasProperty("_Color"))
                    {
                        Color c = m.GetColor("_Color");
                        m.SetColor("_Color", new Color(c.r * tone.r, c.g * tone.g, c.b * tone.b, c.a));
                    }
                    mats[i] = m;
                }
                // Renderer.sharedMaterials returns a copy of the array, so the edited array must
                // be assigned back.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>World seconds, or zero before the game's clock is running.</summary>
        internal static double Now()
        {
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        }
    }
}
