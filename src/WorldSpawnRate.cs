/*
 * For each ordinary spawn list, the prefix divides every spawner's interval by the rate and stores
 * the old intervals in Harmony's state array. The finalizer puts those values back even when
 * UpdateSpawnList throws. For example, at rate 2 an interval of 100 s becomes 50 s, and at rate
 * 0.5 it becomes 200 s.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// <para>Makes wild creatures come more or less often, by shortening or lengthening each spawner's
/// interval while the game runs its spawn list. Raids keep their own pace.</para>
/// </summary>
[HarmonyPatch]
internal static class WorldSpawnRate
{
    internal static Synced<float> Rate;
    private static bool _told;

    private static float Value
    {
        // With no setting the rate is 1, and any setting is kept within 0.1 to 5.
        get { return Rate == null ? 1f : Mathf.Clamp(Rate.Value, 0.1f, 5f); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    private static void Before(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out float[] __state)
    {
        __state = null;
        float rate = Value;
        // Event spawn lists (raids) and a rate of 1 leave __state null, so the finalizer restores
        // nothing.
        if (eventSpawners || spawners == null || spawners.Count == 0 || Mathf.Approximately(rate, 1f)) return;

        __state = new float[spawners.Count];
        for (int i = 0; i < spawners.Count; i++)
        {
            SpawnSystem.SpawnData spawner = spawners[i];
            if (spawner == null) continue;
            __state[i] = spawner.m_spawnInterval;
            // The floor of 1 s holds at high rates: an interval of 2 s at rate 5 would be 0.4 s
            // but stays 1 s.
            spawner.m_spawnInterval = Mathf.Max(1f, spawner.m_spawnInterval / rate);
        }

        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo("World spawn rate: wild creatures come " + rate.ToString("0.##") + " times as often. Raids and creature spawners keep their own pace, and every creature limit stays the game's.");
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    private static Exception After(Exception __exception, List<SpawnSystem.SpawnData> spawners, float[] __state)
    {
        if (__state != null && spawners != null)
        {
            for (int i = 0; i < spawners.Count && i < __state.Length; i++)
            {
                if (spawners[i] != null && __state[i] > 0f)
                    spawners[i].m_spawnInterval = __state[i];
            }
        }
        // Returns the game's exception unchanged, or null when there was none, so errors still
        // surface after restoring.
        return __exception;
    }
}
