using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Take down what a sea event left behind and nobody came for: finished event markers and octopus swarm creatures with no player near. This runs on the server, reading the records of the world rather than of whoever happens to be standing in it.
    ///
    /// Looking through what a world holds means every record the world has, so the search is done a step at a time, every five minutes, keeping its place between frames.
    /// </summary>
    [HarmonyPatch]
    internal static class SeaSweep
    {
        /// <summary>
        /// Seconds between sweeps, and also the wait after the server starts.
        /// </summary>
        internal const float Every = 300f;

        /// <summary>Three hundred metres: a record with a player this close is left alone.</summary>
        internal const float Clearance = 300f;

        private static readonly string[] Names = { "MP_SeaMarker", "MP_KrakenSpawn" };

        private static readonly int[] Hashes = { "MP_SeaMarker".GetStableHashCode(), "MP_KrakenSpawn".GetStableHashCode() };

        private static readonly List<ZDO> Found = new List<ZDO>();

        private static float _next = Every;

        /// <summary>Where the next part of the look through the records is picked up, or -1 between sweeps.</summary>
        private static int _index = -1;

        /// <summary>
        /// Loaded, near a player or tamed is always kept; otherwise a swarm creature goes, and a
        /// marker only once its end time has passed.
        /// </summary>
        internal static bool Gone(bool marker, bool loaded, bool playerNear, bool tamed, double now, float until)
        {
            if (loaded || playerNear || tamed) return false;
            return !marker || now > until;
        }

        /// <summary>Runs on the server's own update, so the sweep happens on the server's time and not a client's.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void Tick(ZNet __instance)
        {
            if (__instance == null || !__instance.IsServer() || ZDOMan.instance == null) return;

            if (_index < 0)
            {
                // Between sweeps only the timer is checked.
                if (Time.time < _next) return;

                _index = 0;
                Found.Clear();
            }

            try
            {
                // Returns false while the look is unfinished, keeping the index for the next
                // frame.
                if (!ZdoSweep.StepAny(ZDOMan.instance, Names, Hashes, Found, ref _index)) return;

                Sweep(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Living Water could not look through the world's records for sea things left behind: " + ex.Message);
            }

            // Reached after a finished sweep or a failure, so a failing sweep waits the full
            // interval too.
            Found.Clear();
            _index = -1;
            _next = Time.time + Every;
        }

        private static void Sweep(ZNet net)
        {
            double now = net.GetTimeSeconds();

            int markers = 0, swarms = 0;

            foreach (var zdo in Found)
            {
                if (zdo == null || !zdo.IsValid()) continue;

                bool marker = zdo.GetPrefab() == Hashes[0];
                // A record with a live object in the scene is in someone's loaded area and is left
                // to it.
                bool loaded = ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null;
                bool playerNear = ServerFar.PlayerNear(zdo.GetPosition(), Clearance);
                bool tamed = zdo.GetBool(ZDOVars.s_tamed, false);

                // A marker with no end time reads as the largest float and is never past it.
                if (Gone(marker, loaded, playerNear, tamed, now, zdo.GetFloat("MP_lw_until", float.MaxValue)))
                {
                    ServerFar.Destroy(zdo);
                    if (marker) markers++; else swarms++;
                }
            }

            if (markers > 0 || swarms > 0)
                Plugin.Log.LogInfo("Living Water took " + markers + " finished sea event marker(s) and " + swarms + " octopus swarm creature(s) left far behind out of the world, so the save does not keep growing.");
        }
    }
}
