/*
 * Decides when Hugin tells a character where the ring altar stands, learns that position from the
 * host and marks it on the minimap. Each Tick calls Ask. On the host, Ask looks up the altar
 * directly. On a client, it sends AskCall to the server peer, whose Reply comes back as TellCall
 * and reaches Heard. Heard stores the result in static state shared by Tick, Pin and StoneLine.
 * Once a reason from Due has held for Settle seconds, plus up to WaitForPlace more while no answer
 * has come, Hugin speaks once and the pin is added. RegisterRpc must run on Game.Start first,
 * because Tick does nothing while _registered is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Hugin's rumour of where the ring altar stands, told once and marked on the map.
    /// </summary>
    /// <remarks>
    /// The altar the world records lives on the server, so the questions go to the host
    /// and every client adopts the answer.
    /// </remarks>
    [HarmonyPatch]
    internal static class RingRumour
    {
        /// <summary>
        /// Routed call names: only the server acts on AskCall, and only a client acts on TellCall
        /// from its server peer.
        /// </summary>
        internal const string AskCall = "MP_RingRumour_Ask";
        internal const string TellCall = "MP_RingRumour_Tell";
        internal const string TipName = "mp_ring_altar";
        internal const string FirstBoss = "defeated_eikthyr";
        /// <summary>
        /// MarkFor appends the world UID to this prefix, so the custom data mark is kept per world.
        /// </summary>
        internal const string PinnedKey = "mp_ring_rumour_";

        private const float Settle = 8f;
        /// <summary>
        /// Also used by Pin as a distance in metres: an existing pin with the altar label this
        /// close counts as the mark.
        /// </summary>
        private const float WaitForPlace = 20f;
        /// <summary>
        /// Radius in metres for the Forest samples, and the distance under which StoneLine says the
        /// altar is here.
        /// </summary>
        private const float NearForest = 150f;

        internal static bool Told
        {
            get { return _told; }
        }

        internal static string Why
        {
            get { return _why; }
        }

        internal static bool Known
        {
            get { return _known; }
        }

        internal static bool Answered
        {
            get { return _answered; }
        }

        internal static Vector3 Altar
        {
            get { return _altar; }
        }

        internal static bool Pinned
        {
            get { return _pinned; }
        }

        /// <summary>
        /// Reflective access to the minimap's pin list; Pin and Unpin check it for null before
        /// calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            SafeAccess.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Reused buffer for the FindAltar scan, cleared before and after each use.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        private static bool _registered;
        private static bool _known;
        private static bool _answered;
        private static Vector3 _altar;
        /// <summary>
        /// Earliest Time.time for the next ask: 30 s after each ask, and 60 s after a not-found
        /// answer.
        /// </summary>
        private static float _nextAsk;
        /// <summary>
        /// Time.time when the current reason was first seen; 0 means no reason is being timed.
        /// </summary>
        private static float _seenAt;
        private static bool _told;
        private static string _why = "";
        private static bool _pinned;
        /// <summary>
        /// Reset does not clear this, so Tick logs its failure warning at most once while the game
        /// runs.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Cached id of the altar found on the server, so FindAltar can skip a full scan; cleared
        /// only on Game.Start.
        /// </summary>
        private static ZDOID _serverAltar = ZDOID.None;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpc()
        {
            _registered = false;
            _serverAltar = ZDOID.None;
            Reset();
            // Without routed RPC, _registered stays false and Tick returns at once for the whole
            // session.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(AskCall, delegate(long sender, ZPackage package)
                {
                    Asked(sender, package);
                });
                ZRoutedRpc.instance.Register<ZPackage>(TellCall, delegate(long sender, ZPackage package)
                {
                    Answer(sender, package);
                });
                _registered = true;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The ring altar rumour could not set up its messages this session, "
                    + "so Hugin does not point to the altar. " + error.Message);
            }
        }

        /// <summary>
        /// Leaves _registered, _warned and the cached altar id as they are.
        /// </summary>
        internal static void Reset()
        {
            _known = false;
            _answered = false;
            _altar = Vector3.zero;
            _nextAsk = 0f;
            _seenAt = 0f;
            _told = false;
            _why = "";
            _pinned = false;
        }

        internal static string MarkFor()
        {
            // Uses 0 as the world UID when ZNet is missing.
            long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            return PinnedKey + uid.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Tick(Player player)
        {
            if (player == null || !_registered || !LanternRing.On)
            {
                return;
            }
            try
            {
                // Runs on every tick, even after Hugin has spoken, so an altar learnt later can
                // still be pinned.
                Ask();
                if (_told)
                {
                    if (_known && !_pinned)
                    {
                        Pin(player);
                    }
                    return;
                }
                // Says nothing to a character for whom LanternAltar.Marked reports true.
                if (LanternAltar.Marked(player))
                {
                    return;
                }
                string reason = Due(player);
                if (reason.Length == 0)
                {
                    // Did not hold, so the next condition to hold dates it again.
                    _seenAt = 0f;
                    return;
                }
                // The first tick a reason holds only starts the clock.
                if (_seenAt == 0f)
                {
                    _seenAt = Time.time;
                    return;
                }
                // Example: reason first seen at t=100, so Hugin speaks from t=108 if an answer
                // came, otherwise from t=128 at the latest, then with the no-pin text.
                if (Time.time < _seenAt + Settle || (!_answered && Time.time < _seenAt + Settle + WaitForPlace))
                {
                    return;
                }
                // Set before Show, so a failed or throwing Show is not retried; only Reset clears
                // it.
                _told = true;
                _why = reason;
                bool shown = BossHugin.Show(player, TipName, Loc.T(_known ? "ring_rumour_hugin_body"
                    : "ring_rumour_hugin_body_nopin"), Loc.T("ring_rumour_hugin_label"), Loc.T("ring_rumour_hugin_topic"));
                Plugin.Log.LogInfo("Hugin told this character about the ring altar (" + reason + ")"
                    + (shown ? "" : ", though the raven could not be shown") + ".");
                if (_known)
                {
                    Pin(player);
                }
            }
            catch (Exception error)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Hugin could not point to the ring altar, so nothing is said. "
                        + "The rest carries on. " + error.Message);
                }
            }
        }

        /// <summary>
        /// Why Hugin should say something now, or nothing.
        /// </summary>
        internal static string Due(Player player)
        {
            // The boss reason is checked first, so it wins over the forest reason.
            if (BossTales.Fallen(FirstBoss))
            {
                return "eikthyr";
            }
            if (!Forest(player.transform.position))
            {
                return "";
            }
            return "forest";
        }

        internal static bool Forest(Vector3 at)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null)
            {
                return false;
            }
            if (generator.GetBiome(at.x, at.z, 0.02f, false) == Heightmap.Biome.BlackForest)
            {
                return true;
            }
            // Samples eight points 45° apart on a 150 m circle; i=2 gives angle π/2, which samples
            // (x, z+150).
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                if (generator.GetBiome(at.x + Mathf.Cos(angle) * NearForest,
                    at.z + Mathf.Sin(angle) * NearForest, 0.02f, false) == Heightmap.Biome.BlackForest)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Ask()
        {
            if (_known || Time.time < _nextAsk || ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Set before asking, so an unanswered ask is repeated after 30 s at the earliest.
            _nextAsk = Time.time + 30f;
            if (ZNet.instance.IsServer())
            {
                // The host answers itself locally, without any network message.
                Reply(0L, true);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null)
            {
                // An empty package; the reply arrives through Answer.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskCall, new ZPackage());
            }
        }

        private static void Asked(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            Reply(sender, false);
        }

        private static void Reply(long target, bool local)
        {
            bool found = false;
            Vector3 at = Vector3.zero;
            // Reports not found while LanternRing is off, even if an altar exists.
            if (LanternRing.On && FindAltar(out at))
            {
                found = true;
            }
            if (local)
            {
                Heard(found, at);
                return;
            }
            ZPackage reply = new ZPackage();
            reply.Write(found);
            // The position is always written, as zero when nothing was found, so the reader can
            // always read a bool and then a vector.
            reply.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, TellCall, reply);
        }

        private static bool FindAltar(out Vector3 at)
        {
            at = Vector3.zero;
            if (ZDOMan.instance == null)
            {
                return false;
            }
            // The cached id is used only while its ZDO is still valid and still has the altar
            // prefab; otherwise a full scan runs.
            ZDO known = _serverAltar.IsNone() ? null : ZDOMan.instance.GetZDO(_serverAltar);
            if (known != null && known.IsValid() && known.GetPrefab() == LanternAltar.Hash)
            {
                at = known.GetPosition();
                return true;
            }
            Found.Clear();
            int index = 0;
            // The iterative call returns true when the scan is done; the guard stops it after a
            // million calls.
            for (int guard = 0; guard < 1000000
                && !ZDOMan.instance.GetAllZDOsWithPrefabIterative("MP_LanternAltar", Found, ref index); guard++)
            {
            }
            ZDO first = null;
            // Takes the first valid altar; any others are ignored.
            foreach (ZDO zdo in Found)
            {
                if (zdo != null && zdo.IsValid())
                {
                    first = zdo;
                    break;
                }
            }
            Found.Clear();
            if (first == null)
            {
                return false;
            }
            _serverAltar = first.m_uid;
            at = first.GetPosition();
            return true;
        }

        private static void Answer(long sender, ZPackage package)
        {
            // Accepts an answer only on a client, and only when the sender is the server peer.
            ZNetPeer server = ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer() : null;
            if (server == null || sender != server.m_uid)
            {
                return;
            }
            Heard(package.ReadBool(), package.ReadVector3());
        }

        private static void Heard(bool found, Vector3 at)
        {
            _answered = true;
            _known = found;
            _altar = found ? at : Vector3.zero;
            if (!found)
            {
                _nextAsk = Time.time + 60f;
            }
        }

        private static void Pin(Player player)
        {
            // Set before the checks, so Tick does not call Pin again this session even when it
            // returns early.
            _pinned = true;
            Minimap map = Minimap.instance;
            if (map == null || player.m_customData == null)
            {
                return;
            }
            string key = MarkFor();
            // The per-world key shows this character was already given the mark, so no second pin
            // is added.
            if (player.m_customData.ContainsKey(key))
            {
                return;
            }
            string label = Loc.T("lantern_altar_name");
            List<Minimap.PinData> existing = Pins != null ? Pins(map) : null;
            bool marked = false;
            if (existing != null)
            {
                foreach (Minimap.PinData pin in existing)
                {
                    // A pin with the same label within 20 m of the altar counts as the mark, so it
                    // is not doubled.
                    if (pin != null && pin.m_name == label && Utils.DistanceXZ(pin.m_pos, _altar) < WaitForPlace)
                    {
                        marked = true;
                        break;
                    }
                }
            }
            if (!marked)
            {
                map.AddPin(_altar, Minimap.PinType.Boss, label, true, false);
            }
            // The key is written even when an existing pin was kept instead of adding a new one.
            player.m_customData[key] = "1";
            Plugin.Log.LogInfo("Marked the ring altar on this character's map at "
                + Mathf.RoundToInt(_altar.x) + ", " + Mathf.RoundToInt(_altar.z) + ".");
        }

        /// <summary>
        /// Forgets the mark and removes the altar pins from the map.
        /// </summary>
        internal static void Unpin(Player player)
        {
            Minimap map = Minimap.instance;
            if (player != null && player.m_customData != null)
            {
                // Removing the key lets a later Pin call mark the altar again.
                player.m_customData.Remove(MarkFor());
            }
            List<Minimap.PinData> pins = map != null && Pins != null ? Pins(map) : null;
            if (pins == null)
            {
                return;
            }
            string label = Loc.T("lantern_altar_name");
            // Iterates over a copy because RemovePin changes the list.
            foreach (Minimap.PinData pin in pins.ToArray())
            {
                // Removes every pin carrying the altar label, whatever its position.
                if (pin != null && pin.m_name == label)
                {
                    map.RemovePin(pin);
                }
            }
        }

        /// <summary>
        /// Which way the ring is, written as a line of its own on the forest and meadow stones.
        /// </summary>
        /// <returns>Empty for a stone that does not carry the rumour and once the altar is
        /// marked; a vague line while no altar is known.</returns>
        internal static string StoneLine(Vector3 at, string label)
        {
            if (!LanternRing.On || string.IsNullOrEmpty(label) || !ForestOrMeadowStone(label)
                || LanternAltar.Marked(Player.m_localPlayer))
            {
                return "";
            }
            if (!_known)
            {
                return Loc.T("ring_rumour_stone_vague");
            }
            // Height is dropped, so the distance is measured on the map plane.
            Vector3 apart = _altar - at;
            apart.y = 0f;
            float distance = apart.magnitude;
            // Below 2000 m, rounds to the nearest 100 m with at least 100: 1260 gives 1300 and 40
            // gives 100. Otherwise it rounds to kilometres: 2600 gives 3.
            string far = distance < 2000f
                ? Loc.T("rumour_dist_m", (Mathf.Max(1, Mathf.RoundToInt(distance / 100f)) * 100).ToString(CultureInfo.InvariantCulture))
                : Loc.T("rumour_dist_km", Mathf.RoundToInt(distance / 1000f).ToString(CultureInfo.InvariantCulture));
            if (distance < NearForest)
            {
                return Loc.T("ring_rumour_stone_here");
            }
            return Loc.T("ring_rumour_stone_line", far, Loc.T("rumour_dir_" + Quarters[QuarterOf(apart)]));
        }

        /// <summary>
        /// Listed clockwise from north, matching the index QuarterOf returns.
        /// </summary>
        private static readonly string[] Quarters = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };

        private static bool ForestOrMeadowStone(string label)
        {
            foreach (Saga.Stone stone in Saga.Stones)
            {
                // Only Black Forest and Meadows stones count; the label must start with MP_Saga_,
                // the stone prefab and an underscore, compared ordinally.
                if (stone == null || stone.Biome != Heightmap.Biome.BlackForest && stone.Biome != Heightmap.Biome.Meadows)
                {
                    continue;
                }
                if (label.StartsWith("MP_Saga_" + stone.Prefab + "_", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static int QuarterOf(Vector3 apart)
        {
            // Atan2(x, z) gives the bearing clockwise from +z toward +x: (100, 0, 100) gives 45°
            // and index 1, northeast; -45° becomes 315° and index 7; 350° rounds to 8, which wraps
            // to 0, north.
            float angle = Mathf.Atan2(apart.x, apart.z) * Mathf.Rad2Deg;
            if (angle < 0f)
            {
                angle += 360f;
            }
            return Mathf.RoundToInt(angle / 45f) % 8;
        }
    }
}
