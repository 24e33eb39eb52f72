using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The creature spawners, now adjustable: each one's timing and how many of a kind it keeps alive
    // around it.
    [HarmonyPatch]
    internal static class SpawnerTiming
    {
        // >1 spawns more often (or less, below 1); 2 is twice as often, 0.5 twice as long between spawns.
        internal static Synced<float> Speed;

        // How many of a kind a spawner keeps alive inside its zone, as a multiple of what its prefab
        // says: 2 is twice as many, 0.5 half, never fewer than one.
        internal static Synced<float> Limit;

        /// <summary>
        /// Clamped to 0.1 to 10, so a zero or negative setting can never divide by zero or flip the
        /// interval.
        /// </summary>
        private static float SpeedValue { get { return Speed != null ? Mathf.Clamp(Speed.Value, 0.1f, 10f) : 1f; } }
        private static float LimitValue { get { return Limit != null ? Mathf.Clamp(Limit.Value, 0.1f, 5f) : 1f; } }

        // Each spawner's own values, recorded once before the mod ever touches it and put back if
        // the setting returns to 1. Keyed weakly, so nothing here keeps a despawned spawner alive.
        private static readonly ConditionalWeakTable<SpawnArea, Own> Kept = new ConditionalWeakTable<SpawnArea, Own>();

        private sealed class Own
        {
            public float Interval;
            public int Near;
            public int Total;
        }

        private static Own Of(SpawnArea area)
        {
            Own own;
            if (!Kept.TryGetValue(area, out own))
            {
                // Recorded from the live fields at first touch, so later scaling always starts
                // from these and never compounds.
                own = new Own { Interval = area.m_spawnIntervalSec, Near = area.m_maxNear, Total = area.m_maxTotal };
                Kept.Add(area, own);
            }
            return own;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        private static void BeforeUpdate(SpawnArea __instance)
        {
            if (__instance == null)
            {
                return;
            }
            float scale = SpeedValue;
            Own own;
            // A spawner not yet recorded is left alone at 1; once recorded it is rewritten each
            // time, so a return to 1 restores it.
            if (Mathf.Approximately(scale, 1f) && !Kept.TryGetValue(__instance, out own))
            {
                return;                                   // never touched, and the setting leaves it as it is
            }
            own = Of(__instance);
            // Never below two seconds: a 10-second interval at speed 10 gives 1, raised to 2.
            __instance.m_spawnIntervalSec = Mathf.Max(2f, own.Interval / scale);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static void BeforeSpawn(SpawnArea __instance)
        {
            if (__instance == null)
            {
                return;
            }
            float scale = LimitValue;
            Own own;
            if (Mathf.Approximately(scale, 1f) && !Kept.TryGetValue(__instance, out own))
            {
                return;                                   // never touched, and the setting leaves it as it is
            }
            own = Of(__instance);
            // Rounded and floored at one: 3 at 0.5 gives 1.5, which rounds to 2, and 1 at 0.1
            // gives 0, raised to 1.
            __instance.m_maxNear = Mathf.Max(1, Mathf.RoundToInt(own.Near * scale));
            __instance.m_maxTotal = Mathf.Max(1, Mathf.RoundToInt(own.Total * scale));
        }
    }
}
