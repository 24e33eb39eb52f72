using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Keeps ordinary spawns out of active player wards, plus an optional margin
// around them. Spawns put in by an event are left alone.

[HarmonyPatch]
internal static class WardSpawns
{
    internal static Synced<bool> NoSpawns;
    internal static Synced<float> Margin;

    // The farthest the margin may reach beyond a ward's radius.
    internal const float MostMargin = 100f;

    /// <summary>
    /// Spawn updates may run on more than one thread, so each keeps its own count of event passes.
    /// </summary>
    [System.ThreadStatic]
    private static int _events;

    private static readonly AccessTools.FieldRef<List<PrivateArea>> AllAreas =
        SafeAccess.StaticFieldRef<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");

    // PrivateArea's own network view, which decides whether that ward is live.
    // Private in vanilla, so this reads it through a field reference.
    private static readonly AccessTools.FieldRef<PrivateArea, ZNetView> AreaView =
        SafeAccess.FieldRef<PrivateArea, ZNetView>("m_nview");

    private static bool On => NoSpawns != null && NoSpawns.Value
                              && AllAreas != null && AreaView != null;

    // True while a spawn is going in because an event put it there. Thread
    // static because the counter is kept per thread.
    internal static bool EventSpawning => _events > 0;

    /// <summary>
    /// The configured margin is held between 0 and MostMargin; a negative setting acts as no
    /// margin.
    /// </summary>
    private static float Extra => Margin == null ? 0f : Mathf.Clamp(Margin.Value, 0f, MostMargin);

    // A distance counts as near when it is inside the ward plus the margin.
    internal static bool Within(float distance, float wardRadius, float margin)
        => distance < wardRadius + Mathf.Clamp(margin, 0f, MostMargin);

    internal static bool NearActiveWard(Vector3 point, float margin)
    {
        var areas = AllAreas();
        if (areas == null) return false;

        foreach (var area in areas)
        {
            if (area == null || area.m_ownerFaction != Character.Faction.Players) continue;

            var view = AreaView(area);
            if (view == null || !view.IsValid()) continue;
            if (!view.GetZDO().GetBool(ZDOVars.s_enabled, false)) continue;

            if (Within(Utils.DistanceXZ(area.transform.position, point), area.m_radius, margin))
                return true;
        }

        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    private static void EnterList(bool eventSpawners)
    {
        // Counted rather than flagged so nested event passes still leave the flag set until the
        // outermost one ends.
        if (eventSpawners) _events++;
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    private static System.Exception LeaveList(bool eventSpawners, System.Exception __exception)
    {
        // A finalizer runs even when the vanilla method throws, so the counter cannot stay raised
        // after a failure.
        if (eventSpawners && _events > 0) _events--;
        return __exception;   // never swallows the vanilla one
    }

    [HarmonyPostfix, HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
    private static void KeepAwayFromWards(ref Vector3 spawnPoint, ref bool __result)
    {
        // Points already rejected, event spawns, or the feature being off leave vanilla's answer
        // as it is.
        if (!__result || _events > 0 || !On) return;
        if (NearActiveWard(spawnPoint, Extra)) __result = false;
    }
}
