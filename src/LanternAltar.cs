// The plug-in's own LanternAltar, written from its users: the one altar in the world where the Lantern Ring is won.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Lantern Ring's altar, MP_LanternAltar: the server sets one down in the Meadows or the Black
    /// Forest, some way from the start. A player who has not won the ring there yet raises a band of
    /// guards when he comes near (LanternAltarSpot); once they have fallen, the players who stood by are
    /// freed, and each freed player may take one ring there, once. What the altar knows it keeps on its
    /// object: the guards ("user:id" pairs joined by ';'), the freed and the claimed players (ids joined
    /// by ';') and when the last band rose. A player who took the ring is marked in this world.
    /// </summary>
    [HarmonyPatch]
    internal static class LanternAltar
    {
        internal const string PrefabName = "MP_LanternAltar";
        internal const string TakeRpc = "MP_LanternAltar_Take";
        internal const string FirstBoss = "defeated_eikthyr";
        private const string Source = "blackmarble_altar_crystal";

        // Where the altar may stand, measured from the start.
        private const float Nearest = 300f;
        private const float Farthest = 900f;
        private const float PlaceEvery = 10f;

        internal static readonly int Hash = PrefabName.GetStableHashCode();
        internal static readonly int GuardsHash = "MP_LanternAltar_Guards".GetStableHashCode();
        internal static readonly int FreedHash = "MP_LanternAltar_Freed".GetStableHashCode();
        internal static readonly int ClaimedHash = "MP_LanternAltar_Claimed".GetStableHashCode();
        internal static readonly int WaveHash = "MP_LanternAltar_Wave".GetStableHashCode();

        /// <summary>"Ring altar waits for Eikthyr": while on, the altar sleeps until Eikthyr has fallen.</summary>
        internal static Synced<bool> WaitsForEikthyr;

        private static float _placeAt;
        private static bool _placed;

        /// <summary>Whether the altar sleeps: it waits for Eikthyr, who has not fallen in this world yet.</summary>
        internal static bool Asleep =>
            WaitsForEikthyr != null && WaitsForEikthyr.Value &&
            !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(FirstBoss));

        /// <summary>The key a player who took the ring carries, for this world.</summary>
        internal static string Mark()
        {
            World world = ZNet.World;
            return "mp_lr_altar_" + (world != null ? world.m_uid.ToString(CultureInfo.InvariantCulture) : "0");
        }

        internal static bool Marked(Player player) =>
            player != null && player.m_customData != null && player.m_customData.ContainsKey(Mark());

        /// <summary>The player ids the altar keeps under one of its lists.</summary>
        internal static List<long> Ids(ZDO zdo, int hash)
        {
            var ids = new List<long>();
            string kept = zdo != null ? zdo.GetString(hash, "") : "";
            if (string.IsNullOrEmpty(kept)) return ids;
            foreach (string one in kept.Split(';'))
            {
                if (long.TryParse(one, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && id != 0L && !ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        internal static void SetIds(ZDO zdo, int hash, List<long> ids)
        {
            if (zdo == null) return;
            zdo.Set(hash, ids == null ? "" : string.Join(";", ids.Distinct().Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray()));
        }

        // The altar's prefab: the game's crystal altar under our name, with the altar's own behaviour.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void MakePrefab(ZNetScene __instance)
        {
            try
            {
                GameObject made = PrefabManager.Instance.GetPrefab(PrefabName);
                if (made == null)
                {
                    if (PrefabManager.Instance.GetPrefab(Source) == null)
                    {
                        Plugin.Log.LogWarning("The game has no " + Source + " to make the ring altar from, so the Lantern Ring cannot be won.");
                        return;
                    }
                    made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, Source);
                    if (made == null) return;
                    ZNetView view = made.GetComponent<ZNetView>() ?? made.AddComponent<ZNetView>();
                    view.m_persistent = true;
                    Piece piece = made.GetComponent<Piece>();
                    if (piece != null)
                    {
                        piece.m_name = Loc.Token("lantern_altar_name");
                        piece.m_canBeRemoved = false;
                    }
                    if (made.GetComponent<LanternAltarSpot>() == null) made.AddComponent<LanternAltarSpot>();
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
                }
                if (__instance != null && __instance.GetPrefab(Hash) == null)
                {
                    __instance.m_prefabs.Add(made);
                    __instance.m_namedPrefabs[Hash] = made;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The ring altar could not be made, so the Lantern Ring cannot be won: " + e.Message);
            }
        }

        // The server sets the one altar down once its world is up, if the world has none yet.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void Place(ZNet __instance)
        {
            if (_placed || __instance == null || !__instance.IsServer() || !LanternRing.On || Time.time < _placeAt) return;
            _placeAt = Time.time + PlaceEvery;
            if (ZDOMan.instance == null || WorldGenerator.instance == null || ZoneSystem.instance == null) return;
            try
            {
                var found = new List<ZDO>();
                int index = 0;
                for (int guard = 0; guard < 1000000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(PrefabName, found, ref index); guard++)
                {
                }
                if (found.Count > 0)
                {
                    _placed = true;
                    return;
                }
                if (!Spot(out Vector3 at)) return;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, Hash);
                zdo.SetPrefab(Hash);
                zdo.Persistent = true;
                zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                _placed = true;
                Plugin.Log.LogInfo("The ring altar stands at " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z) + ".");
            }
            catch (Exception e)
            {
                _placed = true;
                Plugin.Log.LogWarning("The ring altar could not be set down in this world: " + e.Message);
            }
        }

        /// <summary>A dry spot in the Meadows or the Black Forest, between Nearest and Farthest from the start.</summary>
        private static bool Spot(out Vector3 at)
        {
            at = Vector3.zero;
            Vector3 start = Vector3.zero;
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (place.m_location != null && place.m_location.m_prefabName == "StartTemple") start = place.m_position;
            }
            float water = ZoneSystem.instance.m_waterLevel;
            // The same world always draws the same spot.
            var dice = new System.Random(WorldGenerator.instance.GetSeed());
            for (int tries = 0; tries < 400; tries++)
            {
                float angle = (float)(dice.NextDouble() * Math.PI * 2.0);
                float far = Nearest + (float)dice.NextDouble() * (Farthest - Nearest);
                float x = start.x + Mathf.Cos(angle) * far;
                float z = start.z + Mathf.Sin(angle) * far;
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(x, z);
                if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest) continue;
                float y = WorldGenerator.instance.GetHeight(x, z);
                if (y < water + 2f) continue;
                at = new Vector3(x, y, z);
                return true;
            }
            return false;
        }
    }
}
