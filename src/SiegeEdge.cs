using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps raiders from coming up inside a base. A spawn point the game accepts for an event is
    /// refused when pieces built by players enclose it, so the raid picks ground outside the walls.
    /// </summary>
    [HarmonyPatch]
    internal static class SiegeEdge
    {
        private static readonly List<Piece> Near = new List<Piece>();
        private static readonly List<float> Across = new List<float>();
        private static readonly List<float> Along = new List<float>();

        private static bool _told;

        internal static bool InsideBase(Vector3 at)
        {
            Near.Clear();
            Across.Clear();
            Along.Clear();
            // Pieces up to 40 metres away are gathered and turned into offsets from the spawn
            // point for the enclosure test.
            Piece.GetAllPiecesInRadius(at, 40f, Near);
            foreach (Piece piece in Near)
            {
                // Only pieces a player built count.
                if (piece == null || piece.GetCreator() == 0L) continue;
                Vector3 offset = piece.transform.position - at;
                Across.Add(offset.x);
                Along.Add(offset.z);
            }
            Near.Clear();
            // The scratch lists are cleared before and after, so each call starts empty and keeps
            // no pieces alive between calls.
            bool enclosed = VillageCareMath.Enclosed(Across, Along, 40f, 8, 7);
            Across.Clear();
            Along.Clear();
            return enclosed;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
        private static void KeepRaidsOutside(ref Vector3 spawnPoint, ref bool __result)
        {
            // Only points the game already accepted while an event spawns are tested; ordinary
            // spawns and refused points pass through untouched.
            if (!__result || !WardSpawns.EventSpawning || !Sieges.On) return;
            if (!InsideBase(spawnPoint)) return;

            __result = false;
            if (_told) return;
            _told = true;
            Plugin.Log.LogInfo("A raider would have come up inside a base at " + Mathf.RoundToInt(spawnPoint.x) + ", " + Mathf.RoundToInt(spawnPoint.z) + ", so raids now pick ground outside the walls. This is only logged once.");
        }
    }
}
