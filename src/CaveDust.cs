/*
 * Thins dust, fog and haze particle effects near the local player while the player stands in a
 * location whose prefab name contains "cave", scaled by a synced amount. Tick runs Step at most
 * every 2 seconds and logs only the first failure. Step rescans when the cave changes or 8 seconds
 * have passed. For each new effect it records the original emission rate, max particles and
 * renderer state in Thinned, then scales them. A changed level rescales every recorded effect, and
 * full level restores all of them and forgets them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CaveDust
    {
        /// <summary>
        /// When unassigned, Level is 1 and nothing is thinned.
        /// </summary>
        internal static Synced<float> Amount;

        /// <summary>
        /// Lower-case substrings matched against the particle object's name.
        /// </summary>
        private static readonly string[] Words = new[] { "dust", "fog", "haze", "snow_from_roof" };

        /// <summary>
        /// Seconds between steps; Rescan is how long before the same cave is searched again.
        /// </summary>
        private const float Every = 2f;
        private const float Rescan = 8f;

        /// <summary>
        /// Search radius around the player, compared as a squared distance.
        /// </summary>
        internal const float Reach = 80f;

        private static readonly Dictionary<ParticleSystem, Kept> Thinned = new Dictionary<ParticleSystem, Kept>();
        /// <summary>
        /// Scratch list, so destroyed entries are removed after enumerating Thinned, not during it.
        /// </summary>
        private static readonly List<ParticleSystem> Gone = new List<ParticleSystem>();

        private static Location _cave;
        /// <summary>
        /// _scannedAt starts at -100 so the first cave is scanned at once. _applied is the level
        /// last pushed to Thinned, starting at full.
        /// </summary>
        private static float _next, _scannedAt = -100f, _applied = 1f;
        private static bool _warned;

        private sealed class Kept
        {
            public float Rate;
            public int Most;
            public bool Shown;
        }

        internal static float Level
        {
            // Clamped to 0..1, so 1.4 acts as 1 and -0.2 acts as 0.
            get { return Amount == null ? 1f : Mathf.Clamp01(Amount.Value); }
        }

        internal static int Count { get { return Thinned.Count; } }

        internal static bool IsCave(Location location)
        {
            return location != null && IsCaveName(Utils.GetPrefabName(location.gameObject));
        }

        internal static bool IsCaveName(string name)
        {
            // A case-insensitive substring match, so "Cave_Deep" matches; null or empty gives
            // false.
            return !string.IsNullOrEmpty(name) && name.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsHaze(ParticleSystem system)
        {
            if (system == null) return false;

            // Effects that belong to a fire, a creature, a dropped item or a pickable are not
            // part of the cave and are left alone.
            if (system.GetComponentInParent<Fireplace>() != null) return false;
            if (system.GetComponentInParent<Character>() != null) return false;
            if (system.GetComponentInParent<ItemDrop>() != null) return false;
            if (system.GetComponentInParent<Pickable>() != null) return false;

            // Lowercased so "Dust_Heavy" matches "dust".
            string name = system.gameObject.name.ToLowerInvariant();
            foreach (string word in Words)
                if (name.Contains(word)) return true;
            return false;
        }

        internal static bool InCave(Vector3 at)
        {
            return IsCave(Location.GetLocation(at, true));
        }

        internal static void Tick()
        {
            // Throttles callers to one step per Every seconds.
            if (Time.time < _next) return;
            _next = Time.time + Every;

            try { Step(); }
            catch (Exception oops)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Cave dust and haze could not thin the air this time, so the caves keep the game's own look. " + oops.Message);
                }
            }
        }

        internal static void Now()
        {
            // Resetting both timers makes this Tick step and rescan immediately.
            _next = 0f;
            _scannedAt = -100f;
            Tick();
        }

        private static void Step()
        {
            float level = Level;
            // Values within 0.001 of 1 count as full and undo all thinning.
            if (level >= 0.999f)
            {
                if (Thinned.Count > 0) RestoreAll();
                _cave = null;
                return;
            }

            Tidy();

            // Rescales every recorded system when the setting moves, for example from 0.5 to 0.2.
            if (!Mathf.Approximately(level, _applied))
            {
                _applied = level;
                foreach (KeyValuePair<ParticleSystem, Kept> row in Thinned)
                {
                    Set(row.Key, row.Value, level);
                }
            }

            Player player = Player.m_localPlayer;
            if (player == null) return;

            Location cave = Location.GetLocation(player.transform.position, true);
            if (!IsCave(cave)) return;

            // Walking from one pillar to the next stays in the same cave. Look again when the
            // cave is new, and then not every couple of seconds.
            if (cave == _cave && Time.time < _scannedAt + Rescan) return;
            _cave = cave;
            _scannedAt = Time.time;

            Vector3 near = player.transform.position;
            int found = 0;
            foreach (ParticleSystem system in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                // Systems already recorded are skipped, so Kept always holds the first-seen values
                // and never thinned ones.
                if (system == null || Thinned.ContainsKey(system)) continue;
                if ((system.transform.position - near).sqrMagnitude > Reach * Reach) continue;
                if (!IsHaze(system)) continue;

                ParticleSystemRenderer drawn = system.GetComponent<ParticleSystemRenderer>();
                Kept kept = new Kept
                {
                    Rate = system.emission.rateOverTimeMultiplier,
                    Most = system.main.maxParticles,
                    Shown = drawn == null || drawn.enabled
                };
                Thinned[system] = kept;
                Set(system, kept, level);
                found++;
            }

            if (found > 0) Plugin.Detail("Cave dust and haze thinned " + found + " dust and haze effect(s) in " + Utils.GetPrefabName(cave.gameObject) + " to " + Mathf.RoundToInt(level * 100f) + " percent.");
        }

        private static void Set(ParticleSystem system, Kept kept, float level)
        {
            if (system == null || kept == null) return;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTimeMultiplier = kept.Rate * level;

            ParticleSystem.MainModule main = system.main;
            // For example, Most 200 at level 0.25 gives 50; Most 2 at level 0.1 rounds to 0 and is
            // raised to 1; level 0 gives 0.
            main.maxParticles = level <= 0f ? 0 : Mathf.Max(1, Mathf.RoundToInt(kept.Most * level));

            ParticleSystemRenderer drawn = system.GetComponent<ParticleSystemRenderer>();
            if (level <= 0f)
            {
                // At zero, live particles are cleared and the renderer is hidden; above zero, the
                // renderer's original visibility returns.
                system.Clear(false);
                if (drawn != null) drawn.enabled = false;
            }
            else if (drawn != null)
            {
                drawn.enabled = kept.Shown;
            }
        }

        /// <summary>
        /// Drops entries whose system has been destroyed, since Unity's destroyed objects compare
        /// equal to null.
        /// </summary>
        private static void Tidy()
        {
            Gone.Clear();
            foreach (ParticleSystem system in Thinned.Keys)
                if (system == null) Gone.Add(system);
            foreach (ParticleSystem system in Gone) Thinned.Remove(system);
            Gone.Clear();
        }

        private static void RestoreAll()
        {
            foreach (KeyValuePair<ParticleSystem, Kept> row in Thinned)
            {
                ParticleSystem system = row.Key;
                if (system == null) continue;

                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTimeMultiplier = row.Value.Rate;

                ParticleSystem.MainModule main = system.main;
                main.maxParticles = row.Value.Most;

                ParticleSystemRenderer drawn = system.GetComponent<ParticleSystemRenderer>();
                if (drawn != null) drawn.enabled = row.Value.Shown;

                // Restarts stopped systems that are set to play on awake, such as ones left idle
                // while thinned.
                if (!system.isPlaying && main.playOnAwake) system.Play(false);
            }
            Thinned.Clear();
            // Marks full level as applied, so a later drop in Level rescales whatever is recorded
            // again.
            _applied = 1f;
        }
    }
}
