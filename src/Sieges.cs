using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Makes the raids the game already sends harder and longer. Every knob works alone.
    //
    // Every raid is RandomEvent data on RandEventSystem: how many of each kind may gather at
    // once (m_maxSpawned), how often they may be brought (m_spawnInterval), how long it lasts
    // (m_duration), and the warning before the fight (m_spawnerDelay). Only the raids that
    // come near a base (m_nearBaseOnly) are touched. The warning is kept as it is, and only
    // the fighting part of a raid is made longer or shorter.
    //
    // And we do not fight anyone else's changes to it. Baselines never takes the number twice,
    // so whatever was there when Upgraded sieges first found the raid is the normal it is
    // measured from, and the multipliers stack on top of those numbers.
    internal static class Sieges
    {
        internal static Synced<bool> Enabled;
        internal static Synced<float> Strength;
        internal static Synced<float> Waves;
        internal static Synced<float> Length;
        internal static Synced<bool> GrowWithWorld;
        internal static Synced<int> CheckMinutes;
        internal static Synced<float> Chance;
        internal static Synced<bool> Book;
        internal static Synced<string> Disabled;
        internal static Synced<bool> FactionSieges;
        internal static Synced<bool> SeasonalSieges;
        internal static Synced<int> WarningSeconds;
        internal static Synced<string> Rewards;
        internal static Synced<bool> Scoring;
        internal static Synced<bool> Shrine;
        internal static Synced<int> ShrineCooldown;

        /// <summary>
        /// Off while the option is unbound and whenever the plugin has stepped aside.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && !SteppedAside; } }

        // Custom Raids owns the raids on a server that has it. So when it is installed
        // Upgraded sieges does nothing at all, and says so once.
        internal const string CustomRaidsGuid = "asharppen.valheim.custom_raids";

        private static int _aside = -1;
        internal static bool SteppedAside
        {
            get
            {
                // The value -1 means not checked yet. The plugin list is read once and the answer
                // is cached for the session, so the log line appears only once.
                if (_aside < 0)
                {
                    _aside = BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                             BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(CustomRaidsGuid)
                        ? 1 : 0;
                    if (_aside == 1)
                    {
                        Plugin.Log.LogInfo("Custom Raids is loaded, so Upgraded sieges steps aside: " +
                            "every raid, the siege book, faction and seasonal sieges and the war " +
                            "horn shrine are left to it, and CysaRa touches no raid at all.");
                    }
                }
                return _aside == 1;
            }
        }

        // The factor on how many attackers arrive at once: 1 leaves the game exactly as it
        // comes, above 1 is the harder day, below 1 an easier one, and more bosses beaten
        // raise it when the world growth option is on.
        internal static float StrengthFactor { get { return Clamped(Strength) * WorldFactor(); } }

        private static float Clamped(Synced<float> option)
        {
            // Every multiplier is kept within 0.25 to 5, and an option that is not bound yet
            // counts as 1.
            return option != null ? Mathf.Clamp(option.Value, 0.25f, 5f) : 1f;
        }

        internal static int BossesBeaten() { return BossProgress.WorldCount(); }

        // Stronger by how many bosses this world has beaten. Off for anyone who likes it flat.
        private static float WorldFactor()
        {
            if (GrowWithWorld == null || !GrowWithWorld.Value) return 1f;
            // Each boss beaten adds 12 percent. For example, 3 bosses give 1.36.
            return 1f + 0.12f * BossesBeaten();
        }

        private static readonly Dictionary<RandomEvent, Baseline> Baselines =
            new Dictionary<RandomEvent, Baseline>();

        // What the game wrote into a raid, remembered the first time this mod touches it,
        // so turning Enabled off puts back those numbers.
        private sealed class Baseline
        {
            public float Duration;
            public readonly List<int> MaxSpawned = new List<int>();
            public readonly List<float> Interval = new List<float>();
        }

        private static FieldInfo _eventsField;
        private static bool _looked;
        private static List<RandomEvent> Events()
        {
            if (RandEventSystem.instance == null) return null;
            // The field lookup runs only once, even if it fails, so the warning is logged a single
            // time and later calls simply return null.
            if (!_looked)
            {
                _looked = true;
                _eventsField = AccessTools.Field(typeof(RandEventSystem), "m_events");
                if (_eventsField == null)
                {
                    Plugin.Log.LogWarning("This Valheim keeps its raids somewhere new, so Upgraded " +
                        "sieges steps aside and raids stay exactly as the game makes them.");
                }
            }
            return _eventsField != null ? _eventsField.GetValue(RandEventSystem.instance) as List<RandomEvent> : null;
        }

        private static int _told = -1;
        internal static void Apply()
        {
            // Stepped aside means this touches no raid.
            if (SteppedAside) return;
            List<RandomEvent> events = Events();
            if (events == null) return;

            float strength = Clamped(Strength) * WorldFactor();
            float waves = Clamped(Waves);
            // Length grows with bosses beaten, as strength does, but the wave factor stays flat.
            float length = Clamped(Length) * WorldFactor();

            int raids = 0, totalSpawned = 0;
            foreach (RandomEvent ev in events)
            {
                // Raids that are not tied to a base are skipped and never get a baseline.
                if (ev == null || !ev.m_nearBaseOnly) continue;

                Baseline was;
                // The baseline is taken only the first time a raid object is seen. Later passes
                // always scale from it, so repeated calls never compound the multipliers.
                if (!Baselines.TryGetValue(ev, out was))
                {
                    was = new Baseline { Duration = ev.m_duration };
                    if (ev.m_spawn != null)
                    {
                        foreach (SpawnSystem.SpawnData s in ev.m_spawn)
                        {
                            // Null spawn entries are stored as 0 so that the remembered lists stay
                            // index-aligned with m_spawn.
                            was.MaxSpawned.Add(s != null ? s.m_maxSpawned : 0);
                            was.Interval.Add(s != null ? s.m_spawnInterval : 0f);
                        }
                    }
                    Baselines[ev] = was;
                }

                // The warning part is clamped into 0 to the remembered duration so that only the
                // fighting part is scaled and the result never drops below the warning. For
                // example, a duration of 120 with a delay of 20 and a length of 1.5 gives 20 + 100
                // * 1.5 = 170.
                float warning = Mathf.Clamp(ev.m_spawnerDelay, 0f, was.Duration);
                // When the mod is off, the remembered duration goes back unchanged, so no scaling
                // from an earlier pass is left behind.
                ev.m_duration = On ? warning + (was.Duration - warning) * length : was.Duration;

                if (ev.m_spawn != null)
                {
                    // The loop is bounded by both counts, so entries added to m_spawn after the
                    // baseline was taken are left untouched.
                    for (int i = 0; i < ev.m_spawn.Count && i < was.MaxSpawned.Count; i++)
                    {
                        SpawnSystem.SpawnData spawn = ev.m_spawn[i];
                        if (spawn == null) continue;
                        // The floor of 1 keeps every kind of attacker in the raid. For example, a
                        // base of 3 at a strength of 0.25 gives 0.75, which rounds to 1 rather
                        // than 0.
                        spawn.m_maxSpawned = On
                            ? Mathf.Max(1, Mathf.RoundToInt(was.MaxSpawned[i] * strength))
                            : was.MaxSpawned[i];
                        // A higher wave factor divides the interval, so spawns come more often.
                        // For example, an interval of 30 at a wave factor of 2 gives 15. The 0.25
                        // guard keeps the divisor above zero, and 0.5 is the shortest interval
                        // allowed.
                        spawn.m_spawnInterval = On
                            ? Mathf.Max(0.5f, was.Interval[i] / Mathf.Max(0.25f, waves))
                            : was.Interval[i];
                        totalSpawned += spawn.m_maxSpawned;
                    }
                }
                raids++;
            }

            // Said once per number, not every time the raids are tuned again.
            if (raids > 0 && _told != totalSpawned)
            {
                _told = totalSpawned;
                if (On)
                    Plugin.Log.LogInfo("Upgraded sieges: " + raids + " raid(s) tuned, up to " + totalSpawned +
                        " attackers between them, " + Mathf.RoundToInt(strength * 100f) + " percent of the " +
                        "numbers the game sends and " + Mathf.RoundToInt(length * 100f) + " percent of the " +
                        "length. Bosses beaten in this world: " + BossesBeaten() + ".");
                else
                    Plugin.Log.LogInfo("Upgraded sieges is off, so " + raids + " raid(s) are back to " +
                        "exactly what the game makes them.");
            }
        }
    }

    // The raids are tuned when the event system wakes and again before each raid starts.
    [HarmonyPatch]
    internal static class SiegePatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static void TuneRaidsOnAwake(RandEventSystem __instance)
        {
            // The roster is captured and rebuilt before Apply, so that the raids tuned here are
            // the final list for this pass.
            SiegeRoster.Capture(__instance);
            SiegeRoster.Rebuild(__instance);
            Sieges.Apply();
        }

        // Before a raid starts too, so raids added since Awake ran get the same treatment as the rest.
        [HarmonyPrefix, HarmonyPatch(typeof(RandEventSystem), "StartRandomEvent")]
        private static void TuneRaidsBeforeOne(RandEventSystem __instance)
        {
            SiegeRoster.Rebuild(__instance);
            Sieges.Apply();
        }
    }
}
