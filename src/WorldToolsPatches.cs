using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Game hooks for the world tools.
    /// </summary>
    [HarmonyPatch]
    internal static class WorldToolsPatches
    {
        private static readonly int TickTiming = CysaRa.Timing.Part("World tools and runaway watch after ZNet.Update");

        // ---------- World tick ----------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterWorldToolsRpcs()
        {
            WorldTools.RegisterRpcs();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void WorldToolsTick()
        {
            // Time spent in the tick is added to TickTiming even when Tick throws.
            long work = CysaRa.Timing.Begin();
            try
            {
                WorldTools.Tick();
            }
            finally
            {
                CysaRa.Timing.Add(TickTiming, work);
            }
        }

        // ---------- ZoneSystem.SpawnZone ----------

        // The prefix notes, on the server only, whether the zone was already in the Generated set; the
        // postfix then acts only on a zone that was spawned and newly added to that set.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
        private static void BeforeSpawnZone(Vector2s zoneID, out bool __state)
        {
            // Defaults to "already generated" so the postfix does nothing on a client, without
            // ZNet, or if the lookup throws.
            __state = true;
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    System.Collections.Generic.HashSet<Vector2s> generated = WorldTools.Generated();
                    // A null set counts as already generated, so the postfix never acts on a zone
                    // it cannot check.
                    __state = generated == null || generated.Contains(zoneID);
                }
            }
            catch (Exception) { __state = true; }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
        private static void AfterSpawnZone(Vector2s zoneID, bool __result, bool __state)
        {
            // Acts only when the prefix saw the zone as new on the server and the game reports the
            // spawn done.
            if (__state || !__result)
            {
                return;
            }
            try
            {
                System.Collections.Generic.HashSet<Vector2s> generated = WorldTools.Generated();
                // Re-read after the spawn: only a zone that was added to the set during this call
                // is checked.
                if (generated == null || !generated.Contains(zoneID))
                {
                    // not a zone the world tools generated
                    return;
                }
                // Remember when the zone was made.
                WorldTools.Recently[zoneID] = Time.realtimeSinceStartup;
                WorldTools.AfterSpawn(zoneID);
            }
            catch (Exception e)
            {
                // A failing check only logs, so an error here never breaks the game's own zone
                // spawning.
                Plugin.Log.LogWarning("World tools could not check a zone the game just made: " + e.Message);
            }
        }

        // ---------- ZNet teardown ----------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void ForgetWorldTools()
        {
            // Clears the world tools' state when the network shuts down, so nothing carries over
            // to the next session.
            WorldTools.Forget();
        }
    }

}
