// The server leaderboard: kills, boss kills, deaths and time played per player, kept by the server and sent to whoever asks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Clients report kills and deaths ("CysaRa_StatEvent"); the server counts them by player name,
    /// notes who is online and for how long, keeps the record in cysara-leaderboard-&lt;world&gt;.txt
    /// and answers "CysaRa_BoardRequest" with the rows ("CysaRa_BoardResult"). Only while "Server
    /// leaderboard" is on. Joins, leaves, boss kills and deaths are posted to Discord under their
    /// switches either way.
    /// </summary>
    [HarmonyPatch]
    internal static class Leaderboard
    {
        /// <summary>
        /// One player's tallies, keyed in Rows by the same name; Seconds grows only through Credit
        /// and PeerLeft, and the record stores it rounded to whole seconds.
        /// </summary>
        internal sealed class Row
        {
            internal string Name = "";
            internal int Kills;
            internal int Bosses;
            internal int Deaths;
            internal float Seconds;
        }

        /// <summary>
        /// A present peer's name and the Time.time from which their not yet credited time runs;
        /// Credit moves Since forward after each crediting, so no span is counted twice.
        /// </summary>
        private sealed class Online
        {
            internal string Name = "";
            internal float Since;
        }

        /// <summary>
        /// Empty on purpose: it only gives Runner a component to start coroutines on.
        /// </summary>
        private sealed class Host : MonoBehaviour
        {
        }

        private const string EventRpc = "CysaRa_StatEvent";
        private const string RequestRpc = "CysaRa_BoardRequest";
        private const string ResultRpc = "CysaRa_BoardResult";
        /// <summary>
        /// Seconds between Tick's crediting and saving passes.
        /// </summary>
        private const float TickEvery = 60f;
        /// <summary>
        /// Caps the rows sent in one answer; the record on disk keeps every row.
        /// </summary>
        private const int MostRows = 50;

        /// <summary>
        /// Ordinal keys, so names differing only in case are separate rows.
        /// </summary>
        private static readonly Dictionary<string, Row> Rows = new Dictionary<string, Row>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by peer uid; filled by PeerJoined and emptied by PeerLeft and Shutdown.
        /// </summary>
        private static readonly Dictionary<long, Online> Present = new Dictionary<long, Online>();
        /// <summary>
        /// Starts at 0, so the first server Update that gets a heavy turn runs a pass.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Set by every change to a row and cleared only by a Save that succeeded.
        /// </summary>
        private static bool _dirty;
        private static string _path;
        /// <summary>
        /// Load compares the current world object with this one by reference to decide whether to
        /// read the record again.
        /// </summary>
        private static World _loadedFor;
        private static Host _host;

        /// <summary>The rows the server sent last, best first, for the board to show.</summary>
        internal static readonly List<Row> Seen = new List<Row>();
        /// <summary>
        /// Bumped once per answer received, an empty one included.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// False when the config entry is missing as well as when it is switched off.
        /// </summary>
        internal static bool On => Plugin.ServerLeaderboard != null && Plugin.ServerLeaderboard.Value;

        /// <summary>A kill or a death seen on this client, sent to the server (counted at once on the server).</summary>
        internal static void Report(string kind, ZDOID victim, ZDOID attacker, string prefab, bool boss)
        {
            // Outside a network session nothing is reported.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            // Null strings are written as empty ones, so the five fields always read back in the
            // same order.
            pkg.Write(kind ?? "");
            pkg.Write(victim);
            pkg.Write(attacker);
            pkg.Write(prefab ?? "");
            pkg.Write(boss);
            // The server skips the network: SetPos(0) rewinds the package just written, so OnEvent
            // reads it from its first field.
            if (ZNet.instance.IsServer())
            {
                pkg.SetPos(0);
                OnEvent(ZNet.GetUID(), pkg);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(EventRpc, pkg);
            }
        }

        internal static void OnEvent(long sender, ZPackage pkg)
        {
            // Fields are read in exactly the order Report wrote them: kind, victim, attacker,
            // prefab, boss.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null) return;
            string kind = pkg.ReadString();
            ZDOID victim = pkg.ReadZDOID();
            ZDOID attacker = pkg.ReadZDOID();
            string prefab = pkg.ReadString();
            bool boss = pkg.ReadBool();
            if (kind == "kill")
            {
                // The village bookkeeping and the Discord posts below run before the On check, so
                // they happen even while the leaderboard is off.
                VillageErrands.Killed(attacker, ZDOMan.instance != null ? ZDOMan.instance.GetZDO(victim) : null, prefab);
                Village.KilledVillager(attacker, Fame.KeyOf(attacker), prefab);
                if (boss && Plugin.DiscordBosses != null && Plugin.DiscordBosses.Value)
                {
                    string beaten = SagaRecord.Localize(SagaRecord.CreatureToken(prefab));
                    // When the localized creature name comes back empty, the raw prefab name is
                    // posted instead.
                    DiscordFeed.Post(DiscordFeed.Name(NameOf(PeerOf(attacker))) + " beat " + DiscordFeed.Name(beaten.Length > 0 ? beaten : prefab) + ".");
                }
            }
            else if (kind == "death" && Plugin.DiscordDeaths != null && Plugin.DiscordDeaths.Value)
            {
                long dead = PeerOf(victim);
                DiscordFeed.Post(DiscordFeed.Name(NameOf(dead != 0L ? dead : sender)) + " died.");
            }
            // Load is cheap after the first call for a world, so every counting path calls it
            // before touching Rows.
            if (!On) return;
            Load();
            if (kind == "kill")
            {
                // A killer that is no player gives PeerOf 0, NameOf null and RowOf null, so the
                // kill is not counted.
                Row row = RowOf(NameOf(PeerOf(attacker)));
                if (row == null) return;
                row.Kills++;
                // A boss kill also counts as a kill: a boss raises both Kills and Bosses by one.
                if (boss) row.Bosses++;
                _dirty = true;
            }
            else if (kind == "death")
            {
                // A death counts for the one whose character died, whoever reported it.
                long peer = PeerOf(victim);
                Row row = RowOf(NameOf(peer != 0L ? peer : sender));
                if (row == null) return;
                row.Deaths++;
                _dirty = true;
            }
        }

        /// <summary>Sends the rows, best first (boss kills, then kills, then fewest deaths), to the asker.</summary>
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            var answer = new ZPackage();
            if (!On)
            {
                // With the board off the answer is a count of 0, which still clears the asker's
                // Seen and bumps Version.
                answer.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, answer);
                return;
            }
            Load();
            // Credit runs first so the rows sent include the current session of everyone online.
            Credit();
            List<Row> best = Ranked().Take(MostRows).ToList();
            // The count, then five fields per row; OnResult reads them back in this order.
            answer.Write(best.Count);
            foreach (Row row in best)
            {
                answer.Write(row.Name);
                answer.Write(row.Kills);
                answer.Write(row.Bosses);
                answer.Write(row.Deaths);
                answer.Write(row.Seconds);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, answer);
        }

        internal static void OnResult(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // Seen is replaced as a whole by each answer, never merged.
            Seen.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Seen.Add(new Row
                {
                    Name = pkg.ReadString(),
                    Kills = pkg.ReadInt(),
                    Bosses = pkg.ReadInt(),
                    Deaths = pkg.ReadInt(),
                    Seconds = pkg.ReadSingle()
                });
            }
            Version++;
        }

        /// <summary>Asks the server for the board; the answer lands in Seen.</summary>
        internal static void Ask()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // The host asks itself directly; OnRequest still sends the answer through
            // InvokeRoutedRPC addressed to the host's own uid.
            if (ZNet.instance.IsServer()) OnRequest(ZNet.GetUID(), new ZPackage());
            else ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, new ZPackage());
        }

        internal static void PeerJoined(ZNetPeer peer)
        {
            // Uid 0 means no peer throughout this class, so such a peer is not tracked.
            if (peer == null || peer.m_uid == 0L) return;
            // A second join under the same uid overwrites the entry and restarts its clock.
            Present[peer.m_uid] = new Online { Name = peer.m_playerName ?? "", Since = Time.time };
            if (Plugin.DiscordJoins != null && Plugin.DiscordJoins.Value) DiscordFeed.Post(DiscordFeed.Name(peer.m_playerName) + " joined.");
        }

        internal static void PeerLeft(long uid)
        {
            // A uid never seen joining gives neither a post nor any time.
            if (!Present.TryGetValue(uid, out Online online)) return;
            if (Plugin.DiscordJoins != null && Plugin.DiscordJoins.Value) DiscordFeed.Post(DiscordFeed.Name(online.Name) + " left.");
            if (On)
            {
                Load();
                Row row = RowOf(online.Name);
                if (row != null)
                {
                    // Only the span since the last Credit is added; Mathf.Max keeps a backwards
                    // clock from subtracting time.
                    row.Seconds += Mathf.Max(0f, Time.time - online.Since);
                    _dirty = true;
                }
            }
            // Removed only after the time is credited, so a leave between ticks loses nothing.
            Present.Remove(uid);
        }

        /// <summary>The world closes: time played so far is counted and the record written.</summary>
        internal static void Shutdown()
        {
            // Credit marks the record changed whenever anyone present has a row, so the write here
            // happens even without new kills.
            if (ZNet.instance != null && ZNet.instance.IsServer() && On)
            {
                Load();
                Credit();
                Save();
            }
            // Everything is cleared, so the next world's first Load reads its own record afresh.
            Present.Clear();
            Rows.Clear();
            Seen.Clear();
            _loadedFor = null;
            _path = null;
            _dirty = false;
        }

        /// <summary>The peer whose character this is: the host's own for its character, else 0.</summary>
        internal static long PeerOf(ZDOID character)
        {
            // A ZDOID of None maps to no peer.
            if (character.IsNone() || ZNet.instance == null) return 0L;
            // Remote peers are searched first; the host's own character is matched afterwards
            // through the local player.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_characterID == character) return peer.m_uid;
            Player local = Player.m_localPlayer;
            if (local != null && local.GetZDOID() == character) return ZNet.GetUID();
            return 0L;
        }

        internal static ZDOID CharacterOf(long uid)
        {
            if (uid == 0L || ZNet.instance == null) return ZDOID.None;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer != null) return peer.m_characterID;
            Player local = Player.m_localPlayer;
            if (local != null && uid == ZNet.GetUID()) return local.GetZDOID();
            return ZDOID.None;
        }

        /// <summary>The names of everyone playing on this server now, the host's own player too.</summary>
        internal static List<string> OnlineNames()
        {
            var names = new List<string>();
            if (ZNet.instance == null) return names;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady() && !string.IsNullOrEmpty(peer.m_playerName)) names.Add(peer.m_playerName);
            Player local = Player.m_localPlayer;
            // The host's player is added unless a peer already has the same name.
            if (local != null && !names.Contains(local.GetPlayerName())) names.Add(local.GetPlayerName());
            return names;
        }

        /// <summary>A lasting object to run coroutines on (the board's own, made once).</summary>
        internal static MonoBehaviour Runner()
        {
            // Unity's null check is also true for a destroyed object, so a new host is made then;
            // DontDestroyOnLoad keeps it across scene loads.
            if (_host == null)
            {
                var go = new GameObject("CysaRa_Leaderboard");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<Host>();
            }
            return _host;
        }

        /// <summary>Appends the text as a JSON string, quoted and escaped.</summary>
        internal static void JsonString(StringBuilder b, string text)
        {
            b.Append('"');
            foreach (char ch in text ?? "")
            {
                switch (ch)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    default:
                        if (ch < ' ') b.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(ch);
                        break;
                }
            }
            b.Append('"');
        }

        // Every TickEvery seconds the server counts time played so far and writes the record if it changed,
        // taking one of the heavy turns.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "Update")]
        private static void Tick(ZNet __instance)
        {
            // The cheap checks come first, so HeavyTurn is only asked when a pass is due.
            if (__instance == null || !__instance.IsServer() || !On || Time.time < _nextTick) return;
            // Without a turn _nextTick stays unchanged, and the pass is tried again on the next
            // Update.
            if (!HeavyTurn.Take()) return;
            _nextTick = Time.time + TickEvery;
            Load();
            Credit();
            // Credit sets _dirty whenever a present player has a row, so with players online
            // nearly every pass writes the file.
            if (_dirty) Save();
        }

        private static IEnumerable<Row> Ranked()
        {
            // More boss kills rank first, then more kills, then fewer deaths, then more time; a
            // row with 2 bosses and 5 kills ranks above one with 1 boss and 40 kills.
            return Rows.Values.OrderByDescending(r => r.Bosses).ThenByDescending(r => r.Kills)
                .ThenBy(r => r.Deaths).ThenByDescending(r => r.Seconds);
        }

        private static string NameOf(long uid)
        {
            if (uid == 0L || ZNet.instance == null) return null;
            // The name noted at join wins over the peer's current name, and the host's own player
            // comes last.
            if (Present.TryGetValue(uid, out Online online) && online.Name.Length > 0) return online.Name;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName)) return peer.m_playerName;
            Player local = Player.m_localPlayer;
            return local != null && uid == ZNet.GetUID() ? local.GetPlayerName() : null;
        }

        private static Row RowOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // '|' splits the record's fields, so it cannot stand in a name there.
            name = name.Replace('|', '/');
            if (!Rows.TryGetValue(name, out Row row))
            {
                row = new Row { Name = name };
                Rows[name] = row;
            }
            return row;
        }

        // Time played up to now goes onto each present player's row; their clocks restart.
        private static void Credit()
        {
            // One now is taken for all players, so each clock restarts at the same moment.
            float now = Time.time;
            foreach (Online online in Present.Values)
            {
                Row row = RowOf(online.Name);
                if (row == null) continue;
                row.Seconds += Mathf.Max(0f, now - online.Since);
                online.Since = now;
                _dirty = true;
            }
        }

        private static void Load()
        {
            World world = ZNet.World;
            // The file is read once per world object; further calls return at once.
            if (world == null || (ReferenceEquals(world, _loadedFor) && _path != null)) return;
            _loadedFor = world;
            _path = Path.Combine(Paths.ConfigPath, "cysara-leaderboard-" + world.m_name + ".txt");
            // Rows is emptied before reading, so a missing file starts the world with an empty
            // board.
            Rows.Clear();
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    string[] parts = line.Split('|');
                    // Lines with fewer than five fields or an empty name are skipped, and extra
                    // fields are ignored.
                    if (parts.Length < 5 || parts[0].Length == 0) continue;
                    var row = new Row { Name = parts[0] };
                    // A field that fails to parse leaves that tally at 0, since TryParse writes 0
                    // on failure.
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out row.Kills);
                    int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out row.Bosses);
                    int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out row.Deaths);
                    float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out row.Seconds);
                    // When a name appears twice, the later line wins.
                    Rows[row.Name] = row;
                }
            }
            catch (Exception error)
            {
                // On a read error the rows read so far are kept.
                Plugin.Log.LogWarning("The leaderboard could not read its record: " + error.Message);
            }
        }

        private static void Save()
        {
            // Without a path, set only by Load, there is nowhere to write.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var lines = new List<string>();
                foreach (Row row in Rows.Values)
                {
                    // The "0" format rounds the seconds, so 3600.7 is saved as 3601 and the
                    // fraction is lost on reload.
                    lines.Add(row.Name + "|" + row.Kills.ToString(CultureInfo.InvariantCulture)
                        + "|" + row.Bosses.ToString(CultureInfo.InvariantCulture)
                        + "|" + row.Deaths.ToString(CultureInfo.InvariantCulture)
                        + "|" + row.Seconds.ToString("0", CultureInfo.InvariantCulture));
                }
                // The whole file is rewritten each time, in UTF-8 without a byte order mark.
                File.WriteAllLines(_path, lines, new UTF8Encoding(false));
                // Cleared only after a successful write, so a failed write is tried again on the
                // next pass.
                _dirty = false;
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The leaderboard could not write its record: " + error.Message);
            }
        }
    }
}
