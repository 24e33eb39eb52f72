using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Makes dungeons bigger. Each kind of dungeon has its own room count (0 leaves the game's
// own), and every boss beaten in this world adds a share on top (GrowthPerBoss). The
// generator's min and max room counts are changed for one generation and put back after it.
// minRooms moves with its max, so the game's check between the two keeps working.
// Each change is written to the log.
[HarmonyPatch]
internal static class DungeonRooms
{
    internal static Synced<int> BurialChambers;
    internal static Synced<int> SunkenCrypts;
    internal static Synced<int> FrostCaves;
    internal static Synced<int> InfestedMines;
    internal static Synced<int> AshlandsForts;
    internal static Synced<int> GrowthPerBoss;

    // Highest room count ever asked for.
    private const int Most = 200;

    /// <summary>
    /// Several theme flags may be set at once; the first matching group in this order wins, and a
    /// dungeon of no listed kind gets null, so only GrowthPerBoss can change it.
    /// </summary>
    private static Synced<int> SettingFor(Room.Theme themes)
    {
        if ((themes & (Room.Theme.ForestCrypt | Room.Theme.ForestCryptHildir)) != 0)
        {
            return BurialChambers;
        }
        if ((themes & (Room.Theme.Crypt | Room.Theme.SunkenCrypt)) != 0)
        {
            return SunkenCrypts;
        }
        if ((themes & (Room.Theme.Cave | Room.Theme.CaveHildir)) != 0)
        {
            return FrostCaves;
        }
        if ((themes & (Room.Theme.DvergerTown | Room.Theme.DvergerBoss)) != 0)
        {
            return InfestedMines;
        }
        if ((themes & (Room.Theme.AshlandRuins | Room.Theme.FortressRuins)) != 0)
        {
            return AshlandsForts;
        }
        return null;
    }

    // New room counts for a dungeon kind: the kind's own value, else the game's max; then
    // grown by the set percentage for each boss beaten. Kept within 3 to 200; minRooms is
    // 3/4 of maxRooms, never below the game's own. False when nothing should change.
    internal static bool Plan(Room.Theme themes, int min, int max, int bosses, out int newMin, out int newMax)
    {
        newMin = min;
        newMax = max;
        Synced<int> own = SettingFor(themes);
        int mine = own != null ? own.Value : 0;
        // Growth is held to 0 to 50 percent per boss whatever the setting says.
        int grow = GrowthPerBoss != null ? Mathf.Clamp(GrowthPerBoss.Value, 0, 50) : 0;
        // With no own count and no growth there is nothing to do, and the game's counts stay as
        // they are.
        if (mine <= 0 && (grow <= 0 || bosses <= 0))
        {
            return false;
        }
        int target = mine > 0 ? mine : max;
        if (grow > 0 && bosses > 0)
        {
            // With growth 10 and 3 bosses beaten, a target of 40 becomes 40 × 1.3 = 52.
            target = Mathf.RoundToInt(target * (1f + grow * bosses / 100f));
        }
        target = Mathf.Clamp(target, 3, Most);
        // With a target of 52, minRooms becomes 39 unless the game's own min is larger.
        int scaled = mine > 0 || grow > 0 ? Mathf.Max(min, target * 3 / 4) : min;
        newMax = target;
        // minRooms stays at least 1 and below maxRooms, so a target of 3 with a game min of 5
        // still gives a min of 2.
        newMin = Mathf.Clamp(scaled, 1, Mathf.Max(1, target - 1));
        return newMin != min || newMax != max;
    }

    // DungeonGenerator.Generate(int seed, SpawnMode), for dungeons built room by room.
    // GrowthPerBoss counts the bosses beaten in this world.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
        new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    private static void Grow(DungeonGenerator __instance, out Kept __state)
    {
        __state = default;
        if (__instance == null || __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon)
        {
            return;
        }
        try
        {
            if (!Plan(__instance.m_themes, __instance.m_minRooms, __instance.m_maxRooms, BossGates.WorldBeaten(), out int min, out int max))
            {
                return;
            }
            // The game's counts are kept here so the finalizer can put them back, even if
            // generation throws.
            __state = new Kept { Changed = true, Min = __instance.m_minRooms, Max = __instance.m_maxRooms };
            __instance.m_minRooms = min;
            __instance.m_maxRooms = max;
            Plugin.Log.LogInfo("Bigger dungeons: " + __instance.name + " (" + __instance.m_themes + ") tries up to "
                + max + " rooms and keeps going past " + min + ", where the game would try " + __state.Max
                + " and stop past " + __state.Min + ".");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Bigger dungeons left a dungeon at the game's own size: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs after Generate whether it returned or threw, so the changed counts never outlive one
    /// generation; the exception is passed on unchanged.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate),
        new Type[] { typeof(int), typeof(ZoneSystem.SpawnMode) })]
    private static Exception PutBack(DungeonGenerator __instance, Kept __state, Exception __exception)
    {
        if (__state.Changed && __instance != null)
        {
            __instance.m_minRooms = __state.Min;
            __instance.m_maxRooms = __state.Max;
        }
        return __exception;
    }

    internal struct Kept
    {
        public bool Changed;
        public int Min;
        public int Max;
    }
}
