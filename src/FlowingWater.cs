// Flowing water: the water pieces players build are sources, and the server lets each spread as more water over lower ground nearby.
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// While "Flowing water enabled" is on, the server lets every built water piece (the MP_Water
    /// pieces) spread, every "Water flow seconds", one metre at a time onto ground no higher than its
    /// own surface: at most "Water cells per source" cells each, "Water cells in world" in all, and
    /// no farther than "Water spread distance" metres when that is above 0. A cell is a copy of its
    /// source's piece carrying "MP_WaterFrom" (its source). A player may build "Water sources per
    /// player" sources (SourceLimit). The console's "water" verbs and the panel's clear button ask
    /// the server through the CysaRa_Water* RPCs.
    /// </summary>
    [HarmonyPatch]
    internal static class FlowingWater
    {
        internal const string FromKey = "MP_WaterFrom";
        private const string CountRpc = "CysaRa_WaterCount";
        private const string CountResultRpc = "CysaRa_WaterCountResult";
        private const string ClearRpc = "CysaRa_WaterClear";
        private const string ClearResultRpc = "CysaRa_WaterClearResult";
        private const string TellRpc = "CysaRa_WaterTell";
        private const string TellResultRpc = "CysaRa_WaterTellResult";
        private const string RetryRpc = "CysaRa_WaterRetry";
        private const float Step = 1f;
        private const float DefaultSeconds = 2f;

        private static readonly HashSet<ZDOID> Settled = new HashSet<ZDOID>();
        private static List<string> _sourceNames;
        private static float _nextFlow;
        private static int _ownSources = -1;

        internal static bool On => Plugin.FlowingWaterEnabled != null && Plugin.FlowingWaterEnabled.Value;

        private static float Seconds => Plugin.WaterFlowSeconds != null && Plugin.WaterFlowSeconds.Value > 0f ? Plugin.WaterFlowSeconds.Value : DefaultSeconds;
        private static int PerSource => Plugin.WaterCellsPerSource != null ? Mathf.Max(0, Plugin.WaterCellsPerSource.Value) : 200;
        private static int InWorld => Plugin.WaterCellsInWorld != null ? Mathf.Max(0, Plugin.WaterCellsInWorld.Value) : 5000;
        private static int Spread => Plugin.WaterSpreadDistance != null ? Plugin.WaterSpreadDistance.Value : 0;
        private static int SourcesEach => Plugin.WaterSourcesPerPlayer != null ? Plugin.WaterSourcesPerPlayer.Value : 10;

        private static bool IsSourceName(string name)
        {
            return name != null && name.StartsWith("MP_Water", StringComparison.Ordinal)
                && name.Length > 8 && char.IsDigit(name[8]);
        }

        /// <summary>Whether the piece is one of the water pieces that flow.</summary>
        internal static bool IsSourcePiece(Piece piece)
        {
            return piece != null && IsSourceName(Utils.GetPrefabName(piece.gameObject));
        }

        private static List<string> SourceNames()
        {
            if (_sourceNames != null || ZNetScene.instance == null) return _sourceNames ?? new List<string>();
            _sourceNames = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab != null && IsSourceName(prefab.name) && prefab.GetComponent<Piece>() != null) _sourceNames.Add(prefab.name);
            return _sourceNames;
        }

        // Every water piece in the world, sources and cells apart.
        private static void Gather(List<ZDO> sources, List<ZDO> cells)
        {
            if (ZDOMan.instance == null) return;
            var found = new List<ZDO>();
            foreach (string name in SourceNames())
            {
                found.Clear();
                ZDOMan.instance.GetAllZDOsWithPrefab(name, found);
                foreach (ZDO zdo in found)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (zdo.GetZDOID(FromKey).IsNone()) sources.Add(zdo);
                    else cells.Add(zdo);
                }
            }
        }

        private static long Cell(Vector3 at)
        {
            long x = Mathf.RoundToInt(at.x / Step);
            long z = Mathf.RoundToInt(at.z / Step);
            return (x << 32) ^ (z & 0xffffffffL);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void Flow(ZNet __instance)
        {
            if (__instance == null || !__instance.IsServer() || !On || Time.time < _nextFlow) return;
            if (!HeavyTurn.Take()) return;
            _nextFlow = Time.time + Seconds;
            FlowOnce();
        }

        // One step for every source that still has room: one new cell beside its water, on ground no
        // higher than its surface.
        private static int FlowOnce()
        {
            var sources = new List<ZDO>();
            var cells = new List<ZDO>();
            Gather(sources, cells);
            if (ZoneSystem.instance == null || ZDOMan.instance == null) return 0;
            int total = cells.Count;
            var taken = new HashSet<long>();
            var bySource = new Dictionary<ZDOID, List<ZDO>>();
            foreach (ZDO zdo in sources) taken.Add(Cell(zdo.GetPosition()));
            foreach (ZDO cell in cells)
            {
                taken.Add(Cell(cell.GetPosition()));
                ZDOID from = cell.GetZDOID(FromKey);
                if (!bySource.TryGetValue(from, out List<ZDO> list)) bySource[from] = list = new List<ZDO>();
                list.Add(cell);
            }

            int made = 0;
            Vector3[] ways = { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            foreach (ZDO source in sources)
            {
                if (total >= InWorld) break;
                if (Settled.Contains(source.m_uid)) continue;
                bySource.TryGetValue(source.m_uid, out List<ZDO> own);
                int count = own != null ? own.Count : 0;
                if (count >= PerSource) continue;
                Vector3 origin = source.GetPosition();
                float level = origin.y;
                bool placed = false;
                var edge = new List<Vector3> { origin };
                if (own != null) foreach (ZDO cell in own) edge.Add(cell.GetPosition());
                foreach (Vector3 from in edge)
                {
                    foreach (Vector3 way in ways)
                    {
                        Vector3 to = from + way * Step;
                        if (taken.Contains(Cell(to))) continue;
                        if (Spread > 0 && new Vector2(to.x - origin.x, to.z - origin.z).magnitude > Spread) continue;
                        float ground = ZoneSystem.instance.GetGroundHeight(to);
                        if (ground > level) continue;
                        to.y = level;
                        ZDO cell = ZDOMan.instance.CreateNewZDO(to, source.GetPrefab());
                        cell.SetPrefab(source.GetPrefab());
                        cell.SetRotation(source.GetRotation());
                        cell.Set(FromKey, source.m_uid);
                        taken.Add(Cell(to));
                        placed = true;
                        break;
                    }
                    if (placed) break;
                }
                if (placed)
                {
                    made++;
                    total++;
                }
                else
                {
                    Settled.Add(source.m_uid);
                }
            }

            // Cells whose source is gone dry up.
            foreach (KeyValuePair<ZDOID, List<ZDO>> pair in bySource)
            {
                if (ZDOMan.instance.GetZDO(pair.Key) != null) continue;
                foreach (ZDO cell in pair.Value) ZDOMan.instance.DestroyZDO(cell);
            }
            return made;
        }

        /// <summary>Removes the flowed water within the metres (kept to 1..500) of a point; how many cells went.</summary>
        private static int Clear(Vector3 at, float metres)
        {
            metres = Mathf.Clamp(metres, 1f, 500f);
            var sources = new List<ZDO>();
            var cells = new List<ZDO>();
            Gather(sources, cells);
            int gone = 0;
            foreach (ZDO cell in cells)
            {
                if (Vector3.Distance(cell.GetPosition(), at) > metres) continue;
                ZDOMan.instance.DestroyZDO(cell);
                gone++;
            }
            // The sources nearby stay settled, so the water does not come straight back.
            foreach (ZDO source in sources)
                if (Vector3.Distance(source.GetPosition(), at) <= metres) Settled.Add(source.m_uid);
            return gone;
        }

        /// <summary>Clears the water around the local player: at once on the server, else through it.</summary>
        internal static void AskClear(float metres = 50f)
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                int gone = Clear(me.transform.position, metres);
                me.Message(MessageHud.MessageType.Center, Loc.T("water_cleared", gone));
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(me.transform.position);
            pkg.Write(metres);
            ZRoutedRpc.instance.InvokeRoutedRPC(ClearRpc, pkg);
        }

        internal static void OnClearRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            Vector3 at = pkg.ReadVector3();
            float metres = pkg.ReadSingle();
            var answer = new ZPackage();
            if (!AdminPanel.IsAdmin(sender))
            {
                answer.Write(-1);
            }
            else
            {
                answer.Write(Clear(at, metres));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearResultRpc, answer);
        }

        internal static void OnClearResult(long sender, ZPackage pkg)
        {
            if (pkg == null || Player.m_localPlayer == null) return;
            int gone = pkg.ReadInt();
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                gone < 0 ? Loc.T("water_not_admin") : Loc.T("water_cleared", gone));
        }

        /// <summary>Lets every settled source try to flow again here; lines saying so.</summary>
        internal static List<string> Retry()
        {
            int was = Settled.Count;
            Settled.Clear();
            _nextFlow = 0f;
            return new List<string> { Loc.T("water_retry", was) };
        }

        internal static void AskRetry()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(RetryRpc, new ZPackage());
        }

        internal static void OnRetryRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !AdminPanel.IsAdmin(sender)) return;
            Retry();
        }

        /// <summary>What this machine knows of the water: sources, cells, settled sources and the limits.</summary>
        internal static List<string> Tell()
        {
            var sources = new List<ZDO>();
            var cells = new List<ZDO>();
            Gather(sources, cells);
            return Lines(sources.Count, cells.Count, Settled.Count);
        }

        private static List<string> Lines(int sources, int cells, int settled)
        {
            return new List<string>
            {
                Loc.T(On ? "water_tell_on" : "water_tell_off"),
                Loc.T("water_tell_counts", sources, cells, settled),
                Loc.T("water_tell_limits", PerSource, InWorld, SourcesEach,
                    Seconds.ToString("0.#", CultureInfo.InvariantCulture))
            };
        }

        internal static void AskServer()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(TellRpc, new ZPackage());
        }

        internal static void OnTellRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var answer = new ZPackage();
            List<string> lines = Tell();
            answer.Write(lines.Count);
            foreach (string line in lines) answer.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellResultRpc, answer);
        }

        internal static void OnTellResult(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string line = pkg.ReadString();
                if (global::Console.instance != null) global::Console.instance.Print(line);
                else Plugin.Log.LogInfo(line);
            }
        }

        /// <summary>How many water sources the asking player has built (by creator id).</summary>
        internal static void OnCountRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            long player = pkg.ReadLong();
            var answer = new ZPackage();
            answer.Write(CountOf(player));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, CountResultRpc, answer);
        }

        internal static void OnCountResult(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            _ownSources = pkg.ReadInt();
        }

        private static int CountOf(long player)
        {
            var sources = new List<ZDO>();
            var cells = new List<ZDO>();
            Gather(sources, cells);
            int count = 0;
            foreach (ZDO zdo in sources)
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == player) count++;
            return count;
        }

        private static void AskCount(Player player)
        {
            if (player == null || ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(player.GetPlayerID());
            ZRoutedRpc.instance.InvokeRoutedRPC(CountRpc, pkg);
        }

        /// <summary>
        /// Refuses a water source past "Water sources per player" (0 or less: no limit). A client
        /// counts what it knows and what the server last said, and asks again after each one.
        /// </summary>
        [HarmonyPatch]
        internal static class SourceLimit
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
            private static bool Before(Player __instance, Piece piece)
            {
                if (!On || __instance == null || !IsSourcePiece(piece) || SourcesEach <= 0) return true;
                int have = Mathf.Max(CountOf(__instance.GetPlayerID()), _ownSources);
                if (have < SourcesEach) return true;
                __instance.Message(MessageHud.MessageType.Center, Loc.T("water_sources_full", SourcesEach));
                AskCount(__instance);
                return false;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
            private static void After(Player __instance, Piece piece)
            {
                if (!On || __instance == null || !IsSourcePiece(piece)) return;
                if (_ownSources >= 0) _ownSources++;
                AskCount(__instance);
            }
        }
    }
}
