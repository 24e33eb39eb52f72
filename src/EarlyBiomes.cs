using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Early Biomes keeps a creature that only comes after a later boss out of an earlier biome:
// a creature waiting for a boss past the biome's own place in the run does not spawn there.
// With a radius set, this only holds within that distance of the world centre.
[HarmonyPatch]
internal static class EarlyBiomes
{
    internal static Synced<bool> Enabled;
    internal static Synced<int> Radius;

    // The boss keys in the order of the run, and the creatures already reported.
    private static readonly string[] Bosses =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
        "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
    };
    private static readonly HashSet<string> Told = new HashSet<string>();

    private static bool On => Enabled != null && Enabled.Value;

    // Whether sieges are kept as well: while Early Biomes is on.
    internal static bool KeepsSieges => On;

    /// <summary>
    /// Step 1 is the first boss in the list; an empty or unknown key gives 0, which never holds a
    /// creature back.
    /// </summary>
    private static int BossStep(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return 0;
        }
        for (int i = 0; i < Bosses.Length; i++)
        {
            if (string.Equals(Bosses[i], key, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Places in the run match the boss steps: the Meadows' place is 1, so a creature waiting for
    /// the second boss is too hard there; other biomes give 0 and are left alone.
    /// </summary>
    private static int BiomeStep(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return 1;
            case Heightmap.Biome.BlackForest: return 2;
            case Heightmap.Biome.Swamp: return 3;
            case Heightmap.Biome.Mountain: return 4;
            case Heightmap.Biome.Plains: return 5;
            case Heightmap.Biome.Mistlands: return 6;
            default: return 0;
        }
    }

    // A creature is too hard for the biome it is in when it waits for a boss that comes
    // after that biome's place in the run. Places past the radius are left alone.
    internal static bool TooHard(SpawnSystem.SpawnData critter, Vector3 point)
    {
        if (!On || critter == null || WorldGenerator.instance == null)
        {
            return false;
        }
        int boss = BossStep(critter.m_requiredGlobalKey);
        if (boss == 0)
        {
            return false;
        }
        int radius = Radius != null ? Radius.Value : 0;
        // Distance is measured on the ground plane only, so height plays no part.
        if (radius > 0 && Utils.LengthXZ(point) > radius)
        {
            return false;
        }
        int biome = BiomeStep(WorldGenerator.instance.GetBiome(point));
        // A boss step equal to the biome's own step is allowed, so the biome's own boss creatures
        // still spawn.
        return biome > 0 && boss > biome;
    }

    // SpawnSystem.Spawn is what the spawners go through. The spawn data is shared, so this
    // keeps the creature out of that one spawn instead of changing it; event spawns are
    // not affected. Said once per creature, in the log.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
    private static bool KeepItEarly(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        try
        {
            if (eventSpawner || !TooHard(critter, spawnPoint))
            {
                return true;
            }
            string name = critter.m_prefab != null ? critter.m_prefab.name : "?";
            // The report goes to the log only the first time a given prefab name is kept out.
            if (Told.Add(name))
            {
                Plugin.Log.LogInfo("Early biomes stay early: kept " + name + " from spawning in "
                    + WorldGenerator.instance.GetBiome(spawnPoint)
                    + ", since it only comes after " + critter.m_requiredGlobalKey + ". Said once per creature.");
            }
            // False skips the game's Spawn for this one call only.
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Early biomes could not check a spawn: " + ex.Message);
            // On any error the spawn goes ahead as the game would.
            return true;
        }
    }
}
