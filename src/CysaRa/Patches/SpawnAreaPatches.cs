/*
 * Forces ZNetScene.IsAreaReady to report true when the zone is loaded but the wait drags on. There
 * are two timers. One is for teleport landing, which waits 20 seconds. The other is for the first
 * spawn before a local player exists, which waits 6 seconds, or up to 20 while a bed has not
 * appeared. A timer restarts whenever the queried point moves more than 1 m, and each wait logs
 * one warning naming what is missing. BedPending and Stuck both fill and clear the shared Near
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // ZNetScene.IsAreaReady waits until every object of the zone has appeared. When the ground is
    // loaded but some object never appears, the game would wait forever: after a while the area is
    // reported ready anyway, on first spawn and on teleport landing alike.
    [HarmonyPatch]
    internal static class SpawnAreaPatches
    {
        private const float Patience = 6f;
        private const float LandingPatience = 20f;

        private static bool _toldLanding;
        private static Vector3 _landingTo;
        private static Vector3 _sinceAt;
        private static bool _told;
        /// <summary>
        /// -1 marks that no wait is running.
        /// </summary>
        private static float _landingSince = -1f;
        private static float _since = -1f;

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "IsAreaReady")]
        private static void SpawnAnyway(ZNetScene __instance, Vector3 point, ref bool __result)
        {
            try
            {
                // During a teleport only the landing timer runs, and the spawn timer is left
                // untouched.
                if (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting())
                {
                    if (!__result) Landing(__instance, point, ref __result);
                    return;
                }
                // Outside a teleport the landing wait is reset.
                _landingSince = -1f;
                _toldLanding = false;
                // The first-spawn wait only applies while no local player exists; a ready area
                // also ends it.
                if (__result || Player.m_localPlayer != null)
                {
                    _since = -1f;
                    _told = false;
                    return;
                }
                // The wait is not forced until the point's zone and the active area are loaded.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))
                    || !ZoneSystem.instance.IsActiveAreaLoaded()) return;

                float now = Time.realtimeSinceStartup;
                // The first failing call, or a point moved over 1 m, starts a new wait, so forcing
                // needs 6 seconds of failing calls at one spot.
                if (_since < 0f || Utils.DistanceXZ(_sinceAt, point) > 1f)
                {
                    _since = now;
                    _sinceAt = point;
                    _told = false;
                    return;
                }
                if (now - _since < Patience) return;
                // A bed still to appear is where the player spawns: give it longer.
                if (now - _since < LandingPatience && BedPending(__instance, point)) return;
                // One warning per wait, though the result is forced on every later call.
                if (!_told)
                {
                    _told = true;
                    Plugin.Log.LogWarning("Spawning: the ground is loaded but " + Stuck(__instance, point)
                        + " never appeared, so the game would wait forever. Spawning anyway after "
                        + Patience.ToString() + " seconds.");
                }
                __result = true;
            }
            catch (Exception e)
            {
                // On failure the game's own result stands.
                Plugin.Log.LogDebug("Spawning: the area check hit a problem: " + e.Message);
            }
        }

        private static void Landing(ZNetScene scene, Vector3 point, ref bool result)
        {
            Vector3 target = TargetPos(Player.m_localPlayer);
            // Only queries within 1 m of the teleport target, in a loaded zone, are timed.
            if (Utils.DistanceXZ(target, point) > 1f || ZoneSystem.instance == null
                || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return;

            float now = Time.realtimeSinceStartup;
            if (_landingSince < 0f || Utils.DistanceXZ(_landingTo, target) > 1f)
            {
                _landingSince = now;
                _landingTo = target;
                _toldLanding = false;
                return;
            }
            if (now - _landingSince < LandingPatience) return;
            if (!_toldLanding)
            {
                _toldLanding = true;
                Plugin.Log.LogWarning("Teleport: the ground is loaded but " + Stuck(scene, point)
                    + " never appeared, so the game would keep you on the loading screen forever. Landing anyway after "
                    + LandingPatience.ToString() + " seconds.");
            }
            result = true;
        }

        private static bool BedPending(ZNetScene scene, Vector3 point)
        {
            Near.Clear();
            // Fills Near with the zone's objects for the bed search.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), Near, null);
            bool pending = false;
            foreach (ZDO zdo in Near)
            {
                // An object with an instance has appeared and cannot hold up the spawn.
                if (scene.FindInstance(zdo) != null) continue;
                int prefab = zdo.GetPrefab();
                bool isBed;
                // Whether a prefab holds a Bed, including in inactive children, is cached by
                // prefab hash.
                if (!BedPrefabs.TryGetValue(prefab, out isBed))
                {
                    GameObject found = scene.GetPrefab(prefab);
                    isBed = found != null && found.GetComponentInChildren<Bed>(true) != null;
                    BedPrefabs[prefab] = isBed;
                }
                if (isBed)
                {
                    pending = true;
                    break;
                }
            }
            Near.Clear();
            return pending;
        }

        // Names and counts of the objects of the zone that have not appeared.
        private static string Stuck(ZNetScene scene, Vector3 point)
        {
            Near.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), Near, null);
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (ZDO zdo in Near)
            {
                // Without the validity method every object without an instance is counted.
                if ((ValidMethod == null || (bool)ValidMethod.Invoke(scene, new object[] { zdo }))
                    && scene.FindInstance(zdo) == null)
                {
                    GameObject found = scene.GetPrefab(zdo.GetPrefab());
                    // An unknown prefab is listed by its hash number.
                    string name = found != null ? found.name : zdo.GetPrefab().ToString();
                    int count;
                    counts.TryGetValue(name, out count);
                    counts[name] = count + 1;
                }
            }
            Near.Clear();
            // When nothing could be named, the message still reads as a sentence.
            if (counts.Count == 0) return "something nearby";
            return string.Join(", ", counts.Select(pair => pair.Key + " x" + pair.Value.ToString()));
        }

        private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        private static readonly Dictionary<int, bool> BedPrefabs = new Dictionary<int, bool>();
        private static readonly List<ZDO> Near = new List<ZDO>();
        /// <summary>
        /// Looked up by reflection; it may be null, which Stuck allows for.
        /// </summary>
        private static readonly MethodInfo ValidMethod = AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid");
    }
}
