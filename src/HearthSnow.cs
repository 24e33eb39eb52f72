using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The snowstorm the game draws, at a chosen share of its own amount.
    ///
    /// This lowers the maximum number of flakes each snowstorm particle system holds. "Preset" follows the lighter
    /// graphics setting (a fifth of the flakes on Low end, otherwise the game's own amount), "Less" draws half,
    /// "Least" a fifth, and anything else keeps the game's own amount. The setting is checked every two seconds.
    /// </summary>
    internal static class HearthSnow
    {
        internal static ConfigEntry<string> Snow;

        private static readonly Dictionary<ParticleSystem, int> Original = new Dictionary<ParticleSystem, int>();
        private static EnvMan _seen;
        private static float _applied = -1f;
        private static float _next;

        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            try
            {
                Follow();
            }
            catch (Exception ex)
            {
                // After a failure the next try is a minute away, not two seconds, so the warning
                // repeats at most once a minute.
                _next = Time.unscaledTime + 60f;
                Plugin.Log.LogWarning("Lighter graphics snow could not be applied, so snowstorms keep the game's own look: "
                    + ex.Message);
            }
        }

        private static void Follow()
        {
            var env = EnvMan.instance;
            if (env == null)
            {
                // Leaving the world drops the gathered systems and the applied share, so the next
                // manager starts fresh.
                if (_seen != null) { _seen = null; Original.Clear(); _applied = -1f; }
                return;
            }
            var share = Share();

            if (env != _seen)
            {
                _seen = env;
                Original.Clear();
                Gather(env);
                // The list is rebuilt for each new environment manager, so the last share pushed onto the previous
                // list says nothing about this one, even at an unchanged 100%.
                _applied = -1f;
            }
            // Nothing is re-pushed while the share is unchanged, so changes made by the game
            // itself stay until the share changes.
            if (Mathf.Approximately(share, _applied)) return;
            _applied = share;

            var changed = 0;
            foreach (var pair in Original)
            {
                // A destroyed particle system compares equal to null in Unity and is skipped; its
                // entry stays in the list.
                if (pair.Key == null) continue;
                var main = pair.Key.main;
                // The game's own amount at 100%; otherwise nothing below 50 flakes.
                main.maxParticles = share >= 1f ? pair.Value : Mathf.Max(50, Mathf.RoundToInt(pair.Value * share));
                changed++;
            }
            Plugin.Detail("Lighter graphics snow: " + changed + " snowstorm particle system(s) now draw "
                + Mathf.RoundToInt(share * 100f) + "% of the game's own flakes.");
        }

        private static void Gather(EnvMan env)
        {
            if (env.m_environments == null) return;
            foreach (var entry in env.m_environments)
            {
                if (entry == null || entry.m_psystems == null || entry.m_name == null) continue;
                // Underscores are removed before matching, so "Snow_Storm" and "SnowStorm" both
                // count.
                if (entry.m_name.Replace("_", "").IndexOf("snowstorm", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (var prefab in entry.m_psystems)
                {
                    if (prefab == null) continue;
                    foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // The first value seen is kept as the game's own amount, so a system
                        // shared by several environments is not recorded again.
                        if (ps != null && !Original.ContainsKey(ps)) Original[ps] = ps.main.maxParticles;
                    }
                }
            }
        }

        private static float Share()
        {
            var choice = Snow != null ? Snow.Value : "Preset";
            // An empty or missing setting behaves like "Preset".
            if (string.IsNullOrEmpty(choice) || string.Equals(choice, "Preset", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(Plugin.LighterGraphics?.Value, "Low end", StringComparison.OrdinalIgnoreCase)
                    ? 0.2f : 1f;
            }
            if (string.Equals(choice, "Less", StringComparison.OrdinalIgnoreCase)) return 0.5f;
            if (string.Equals(choice, "Least", StringComparison.OrdinalIgnoreCase)) return 0.2f;
            return 1f;
        }
    }
}
