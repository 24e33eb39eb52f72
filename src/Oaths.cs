/*
 * Keeps each player's sworn faction in a per-world text file on the server and carries it to
 * clients. A client calls Ask, and the server judges the request in OnAsk against the nearest
 * village flag. The server then writes Records, broadcasts the change through Spread and answers
 * the asker through Reply. OnResult writes the oath onto the asker's own ZDO, while OnCalm holds
 * the broadcast value in Holds so that ClientTick's Seen table, which Of reads, shows the new oath
 * before the ZDO replicates. ServerTick periodically breaks oaths whose standing has fallen and
 * re-sends the record wherever the replicated property has drifted from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The loyalty oath a player swears at a village flag, kept on the server per world
    // and mirrored on the player's replicated data.
    internal static class Oaths
    {
        /// <summary>
        /// Oaths are faction numbers checked through FactionBook; 0 stands for no oath, and Set
        /// removes the record instead of storing it.
        /// </summary>
        internal const int None = 0;
        internal const int Hearthguard = 1;
        internal const int Ashen = 2;

        // The property the sworn faction is replicated under.
        internal const string Key = "MP_FactionOath";
        /// <summary>
        /// The routed RPCs are a client's request to the server, the server's answer to one peer,
        /// and the broadcast announcing a change to everyone.
        /// </summary>
        internal const string AskRpc = "CysaRa_OathAsk";
        internal const string ResultRpc = "CysaRa_OathResult";
        internal const string CalmRpc = "CysaRa_OathCalm";

        // How long a broadcast oath is believed before the replicated value has to agree with it.
        private const float HoldFor = 20f;
        /// <summary>
        /// Creatures within this distance of the swearing player are settled by Calm; _calmFailed
        /// keeps a failing Calm to one warning.
        /// </summary>
        private const float CalmReach = 80f;
        private static bool _calmFailed;
        /// <summary>
        /// These are the wire values of the request written by Ask; OnAsk treats any value other
        /// than Renounce as a request to swear.
        /// </summary>
        private const int Renounce = 0;
        private const int Swear = 1;

        // How often the server heals the record against the replicated player, which is the thing that breaks an oath.
        private const float SyncEvery = 10f;

        // How often the client reads again which oath each player carries.
        private const float RefreshEvery = 2f;

        // How close to a village an oath has to be sworn.
        private const float Reach = 30f;
        internal static Synced<bool> Enabled;
        /// <summary>
        /// _path is the record file of the loaded world and _loadedFor the world it was read for;
        /// _nextSync and _nextRefresh are the Time.time marks before which ServerTick and
        /// ClientTick do nothing.
        /// </summary>
        private static string _path;
        private static World _loadedFor;
        private static float _nextSync;
        private static float _nextRefresh;
        /// <summary>
        /// The feature needs its own synced switch and both the village and faction features; while
        /// it is off, Of and RecordOf report None.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && Village.On && Factions.On; } }

        /// <summary>
        /// Clearing _path makes the next EnsureLoaded read the file again even for the same world
        /// object, because its early return needs _path to be set.
        /// </summary>
        internal static void Reset()
        {
            Records.Clear();
            Seen.Clear();
            Asked.Clear();
            Holds.Clear();
            _path = null;
            _nextSync = 0f;
            _nextRefresh = 0f;
        }

        internal static string Name(int oath)
        {
            return FactionBook.Valid(oath) ? FactionBook.Name(oath) : Loc.T("oath_nobody");
        }

        internal static int Of(Player player)
        {
            // Reads the client-side Seen table built by ClientTick and OnCalm, keyed by Unity
            // instance id, not the server record; an oath that FactionBook reports inactive counts
            // as None.
            if (player == null || !On)
            {
                return None;
            }
            int oath;
            return Seen.TryGetValue(player.GetInstanceID(), out oath) && FactionBook.Active(oath) ? oath : None;
        }

        // The oath on record for a player's key.
        internal static int RecordOf(string key)
        {
            if (!On || string.IsNullOrEmpty(key))
            {
                return None;
            }
            // Loads the world's file on first use, so every caller, including Check and OnAsk,
            // sees the stored records.
            EnsureLoaded();
            int oath;
            return Records.TryGetValue(key, out oath) && FactionBook.Active(oath) ? oath : None;
        }

        internal static int RecordOf(long uid)
        {
            // Both overloads map a peer uid or a character ZDOID to the same string key through
            // Fame, so all three look up one record.
            return RecordOf(Fame.KeyOf(uid));
        }

        internal static int RecordOf(ZDOID character)
        {
            return RecordOf(Fame.KeyOf(character));
        }

        internal static void ClientTick()
        {
            // Runs at most once every RefreshEvery seconds; OnResult sets _nextRefresh to 0 so the
            // next call rebuilds at once.
            if (Time.time < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.time + RefreshEvery;
            // Seen is rebuilt from scratch, so a player whose property returned to None, or who
            // left, drops out; it stays empty while the feature is off.
            Seen.Clear();
            if (!On)
            {
                return;
            }
            List<Player> players = Player.GetAllPlayers();
            if (players == null)
            {
                return;
            }
            foreach (Player player in players)
            {
                ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // A player without a valid network view reads as None.
                int oath = zdo != null ? zdo.GetInt(Key) : None;
                // A broadcast oath is believed until the replicated value agrees with it or the hold runs out,
                // so the nameplate turns at once rather than a sync later.
                ZDOID held = player.GetZDOID();
                KeyValuePair<int, float> hold;
                if (!held.IsNone() && Holds.TryGetValue(held, out hold))
                {
                    // A hold ends once the replicated value matches it or its time runs out; e.g.
                    // an oath broadcast at time 100 overrides a stale ZDO value until 120, after
                    // which the ZDO value wins.
                    if (hold.Key == oath || Time.time > hold.Value)
                    {
                        Holds.Remove(held);
                    }
                    else
                    {
                        oath = hold.Key;
                    }
                }
                // Only oaths FactionBook accepts are stored; any other value leaves the player
                // out, so Of returns None for them.
                if (FactionBook.Valid(oath))
                {
                    Seen[player.GetInstanceID()] = oath;
                }
            }
            // Bounds the hold table, since entries are only removed for players present in a tick;
            // clearing drops every pending hold at once.
            if (Holds.Count > 64)
            {
                Holds.Clear();
            }
        }

        // Whether a broadcast oath to this faction is still being held for the player.
        internal static bool JustSwore(Player player, int faction)
        {
            // A hold past its end time counts as finished here even before ClientTick removes it.
            if (player == null || Holds.Count == 0 || !FactionBook.Valid(faction))
            {
                return false;
            }
            ZDOID id = player.GetZDOID();
            KeyValuePair<int, float> hold;
            return !id.IsNone() && Holds.TryGetValue(id, out hold) && hold.Key == faction && Time.time <= hold.Value;
        }

        private static void Spread(long uid, int oath)
        {
            ZDOID id = Leaderboard.CharacterOf(uid);
            // Nothing is sent when the peer's character is unknown; the package carries the
            // character ZDOID and the oath, addressed to 0 so every peer receives it.
            if (id.IsNone() || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(id);
            package.Write(oath);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, CalmRpc, package);
        }

        internal static void OnCalm(long sender, ZPackage package)
        {
            // Packets that do not come from the server are dropped.
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            ZDOID id;
            int oath;
            // A short or malformed package is dropped rather than half applied.
            try
            {
                id = package.ReadZDOID();
                oath = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }
            if (id.IsNone())
            {
                return;
            }
            // An unknown faction number is treated as a renunciation.
            if (!FactionBook.Valid(oath))
            {
                oath = None;
            }
            // Held on this machine until the replicated value catches up with it.
            Holds[id] = new KeyValuePair<int, float>(oath, Time.time + HoldFor);
            // The player is found among the loaded players by ZDOID; if they are not loaded, only
            // the hold is kept, and ClientTick applies it if they appear within HoldFor seconds.
            Player player = null;
            List<Player> players = Player.GetAllPlayers();
            if (players != null)
            {
                foreach (Player candidate in players)
                {
                    if (candidate != null && candidate.GetZDOID() == id)
                    {
                        player = candidate;
                        break;
                    }
                }
            }
            if (player == null)
            {
                return;
            }
            if (FactionBook.Valid(oath))
            {
                Seen[player.GetInstanceID()] = oath;
            }
            else
            {
                Seen.Remove(player.GetInstanceID());
            }
            // Creatures are calmed only for a swear to an active faction, never for a
            // renunciation.
            if (!On || !FactionBook.Active(oath))
            {
                return;
            }
            try
            {
                Calm(player);
            }
            catch (Exception error)
            {
                // Only the first failure is logged, so a Calm that throws every time does not
                // flood the log.
                if (!_calmFailed)
                {
                    _calmFailed = true;
                    Plugin.Log.LogWarning("Swearing an oath could not calm the creatures near the player that swore it: " + error.Message);
                }
            }
        }

        // The monster's current targets and its alert switch, reached by reflection.
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticOf = SafeAccess.FieldRef<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly Action<BaseAI, bool> Alert = SafeAccess.Call<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", typeof(bool));

        private static void Calm(Player player)
        {
            // The reflection lookups can come back null; Calm needs TargetOf, while StaticOf and
            // Alert are used only when found.
            if (TargetOf == null)
            {
                return;
            }
            int calmed = 0;
            Vector3 spot = player.transform.position;
            foreach (Character creature in Character.GetAllCharacters())
            {
                // Only living non-player creatures within CalmReach of the player are considered.
                if (creature == null || creature is Player || creature.IsDead() || Vector3.Distance(creature.transform.position, spot) > CalmReach)
                {
                    continue;
                }
                ZNetView view = creature.GetComponent<ZNetView>();
                MonsterAI ai = creature.GetComponent<MonsterAI>();
                // Only the machine owning a creature's network object changes its AI, so every
                // peer receiving the broadcast calms just the creatures it owns.
                if (view == null || !view.IsValid() || !view.IsOwner() || ai == null)
                {
                    continue;
                }
                // A creature still hostile to the player is left as it is.
                if (BaseAI.IsEnemy(creature, player))
                {
                    continue;
                }
                // A creature aimed at the player loses its creature target, its static target and
                // its alert; an idle but alerted creature that belongs to a faction only loses its
                // alert.
                Character target = TargetOf(ai);
                if (target == player)
                {
                    TargetOf(ai) = null;
                    if (StaticOf != null)
                    {
                        StaticOf(ai) = null;
                    }
                    if (Alert != null)
                    {
                        Alert(ai, false);
                    }
                    calmed++;
                }
                else if (target == null && ai.IsAlerted() && Factions.FactionOf(creature) != None)
                {
                    if (Alert != null)
                    {
                        Alert(ai, false);
                    }
                    calmed++;
                }
            }
            if (calmed > 0)
            {
                Plugin.Log.LogInfo("An oath was sworn, so " + calmed.ToString() + " creature(s) near " + player.GetPlayerName() + " that are friends now stopped going after them.");
            }
        }

        internal static void Ask(bool swear)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(swear ? Swear : Renounce);
            if (ZNet.instance.IsServer())
            {
                // Local so this player can be answered without a round trip to themself.
                OnAsk(ZNet.GetUID(), new ZPackage(package.GetArray()));
                return;
            }
            // A client with no server peer or routed RPC sends nothing and gets no answer.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, package);
            }
        }

        internal static void OnAsk(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            // At most one request a second from each peer.
            float last;
            // The time is stamped before parsing, so even a malformed request uses up the peer's
            // second; e.g. of requests at 10.0 and 10.6, only the first is handled.
            if (Asked.TryGetValue(sender, out last) && Time.time - last < 1f)
            {
                return;
            }
            Asked[sender] = Time.time;
            int how;
            try
            {
                how = package.ReadInt();
            }
            catch (Exception)
            {
                return;
            }

            // Every reply carries the current record, so the client's property is rewritten even
            // when nothing changes.
            string key = Fame.KeyOf(sender);
            int current = RecordOf(key);
            if (!On)
            {
                Reply(sender, "oath_off", current);
                return;
            }
            Vector3 spot;
            // The request needs both a key for the sender and a known position for them.
            if (string.IsNullOrEmpty(key) || !VillageLife.PositionOf(sender, out spot))
            {
                Reply(sender, "oath_try_again", current);
                return;
            }
            VillageLife.Place flag = VillageLife.Near(spot, Reach);
            if (flag == null)
            {
                Reply(sender, "oath_far", current);
                return;
            }
            // The oath goes to the clan of the nearest village flag within Reach, not to a faction
            // picked by the player.
            int banner = VillageLife.ClanOf(flag);

            // Renouncing works at any flag in reach, whichever clan it belongs to.
            if (how == Renounce)
            {
                if (current == None)
                {
                    Reply(sender, "oath_none", current);
                    return;
                }
                Set(key, None);
                Spread(sender, None);
                Plugin.Log.LogInfo("Peer " + sender.ToString() + " renounced their oath to " + Name(current) + ".");
                Reply(sender, "oath_renounced", None, Name(current));
                return;
            }

            if (current == banner)
            {
                Reply(sender, "oath_already", current, Name(current));
                return;
            }
            // An oath to another faction has to be renounced first.
            if (current != None)
            {
                Reply(sender, "oath_renounce_first", current, Name(current));
                return;
            }
            // The Hearthguard will not take someone in bad repute with them.
            if (banner == Hearthguard && Factions.FameEnabled != null && Factions.FameEnabled.Value && Fame.Reputation(key) < 0)
            {
                Reply(sender, "oath_not_trusted", current);
                return;
            }
            // A newer faction judges the player's standing with itself.
            if (FactionBook.IsNew(banner) && Factions.FameEnabled != null && Factions.FameEnabled.Value && Fame.Standing(key, banner) < 0)
            {
                Reply(sender, "oath_not_trusted_faction", current, Name(banner));
                return;
            }
            // The record is saved first, then the village change, the diplomacy call and the
            // broadcast; the asker's reply comes last and writes the new oath onto their ZDO.
            Set(key, banner);
            // Swearing sets the village's raid day to today.
            flag.RaidDay = VillageLife.Today();
            VillageLife.Save();
            Diplomacy.Sworn(key, banner, sender);
            Spread(sender, banner);
            Plugin.Log.LogInfo("Peer " + sender.ToString() + " swore an oath to " + Name(banner) + " at the village at " + Mathf.RoundToInt(flag.Centre.x).ToString() + ", " + Mathf.RoundToInt(flag.Centre.z).ToString() + ".");
            // The message key is built from the faction's own key, so each faction has its own
            // sworn message.
            Reply(sender, "oath_sworn_" + FactionBook.Key(banner), banner, Name(banner));
        }

        private static void Set(string key, int oath)
        {
            EnsureLoaded();
            // With no world loaded, _path stays empty, and the record is left unchanged and
            // nothing is saved.
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }
            if (oath == None)
            {
                Records.Remove(key);
            }
            else
            {
                Records[key] = oath;
            }
            // Each change rewrites the whole file.
            Save();
        }

        private static void Reply(long uid, string text, int oath, string arg = "")
        {
            ZPackage package = new ZPackage();
            package.Write(text ?? "");
            package.Write(oath);
            package.Write(arg ?? "");
            // Null text or argument is sent as empty; a reply to this machine's own uid is handled
            // in place instead of routed.
            if (uid == ZNet.GetUID())
            {
                OnResult(uid, new ZPackage(package.GetArray()));
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, ResultRpc, package);
            }
        }

        internal static void OnResult(long sender, ZPackage package)
        {
            if (package == null || !ConfigSync.FromServer(sender))
            {
                return;
            }
            string text;
            int oath;
            string arg;
            try
            {
                text = package.ReadString();
                oath = package.ReadInt();
                arg = package.ReadString();
            }
            catch (Exception)
            {
                return;
            }
            // An unknown faction number is written as None.
            if (!FactionBook.Valid(oath))
            {
                oath = None;
            }
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            ZNetView view = local.GetComponent<ZNetView>();
            // Only the owner may write its ZDO, and the write is skipped when the value already
            // matches.
            if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetInt(Key) != oath)
            {
                view.GetZDO().Set(Key, oath);
            }
            // Forces the next ClientTick to rebuild Seen from the new value.
            _nextRefresh = 0f;
            // Replies with empty text, as Check sends to correct drift, change the property
            // silently; only oath_ keys produce a centre message.
            if (!string.IsNullOrEmpty(text) && text.StartsWith("oath_", StringComparison.Ordinal))
            {
                local.Message(MessageHud.MessageType.Center, Loc.T(text, Name(oath), arg));
            }
        }

        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _nextSync)
            {
                return;
            }
            // The mark advances before the feature check, so turning the feature on takes effect
            // within one interval.
            _nextSync = Time.time + SyncEvery;
            if (!On || ZDOMan.instance == null)
            {
            	return;
            }
            EnsureLoaded();
            // The record is put right against the replicated value, which anything that writes a property could change.
            if (!ZNet.instance.IsDedicated())
            {
                Check(ZNet.GetUID(), ZNet.instance.LocalPlayerCharacterID);
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers not yet ready are skipped until a later tick.
                if (peer != null && peer.IsReady())
                {
                    Check(peer.m_uid, peer.m_characterID);
                }
            }
        }

        private static void Check(long uid, ZDOID character)
        {
            if (character.IsNone())
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(character);
            string key = Fame.KeyOf(character);
            if (zdo == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            // Checks run in order: a broken Hearthguard oath, then a broken oath to a newer
            // faction, then a plain mismatch. A broken oath replies with None, so the client
            // clears its property.
            int oath = RecordOf(key);
            if (oath == Hearthguard && Factions.FameEnabled != null && Factions.FameEnabled.Value &&
                Renown.Attacks(Fame.Reputation(key)))
            {
                Set(key, None);
                Plugin.Log.LogInfo("Peer " + uid.ToString() + " fell so low with the Hearthguard that their oath to them is broken.");
                Reply(uid, "oath_broken", None);
                return;
            }
            // And the same fall with a newer faction the oath is sworn to.
            if (FactionBook.IsNew(oath) && Factions.FameEnabled != null && Factions.FameEnabled.Value &&
                Renown.Attacks(Fame.Standing(key, oath)))
            {
                Set(key, None);
                Plugin.Log.LogInfo("Peer " + uid.ToString() + " fell so low with the " + Name(oath) + " that their oath to them is broken.");
                Reply(uid, "oath_broken_faction", None, Name(oath));
                return;
            }
            // Empty text makes the client correct its property without a message; e.g. a record of
            // 2 against a replicated 0 sends 2.
            if (zdo.GetInt(Key) != oath)
            {
                Reply(uid, "", oath);
            }
        }

        private static void EnsureLoaded()
        {
            World world = ZNet.World;
            if (world == null)
            {
                return;
            }
            // Read once for each world.
            if (ReferenceEquals(world, _loadedFor) && _path != null)
            {
                return;
            }
            // The file sits in the config folder and is named by the world name, so a new world
            // object with the same name keeps the records already in memory.
            string path = Path.Combine(Paths.ConfigPath, "cysara-oaths-" + world.m_name + ".txt");
            _loadedFor = world;
            if (path == _path)
            {
                return;
            }
            _path = path;
            // Records from a previous world are dropped before reading; a missing file leaves them
            // empty.
            Records.Clear();
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    // Each line is key|oath, and fields past the second are ignored; lines with an
                    // empty key, an unparsable number or a faction FactionBook rejects are
                    // skipped, and a later line for a key overwrites an earlier one.
                    string[] parts = line.Split('|');
                    int oath;
                    if (parts.Length >= 2 && !string.IsNullOrEmpty(parts[0]) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out oath) && FactionBook.Valid(oath))
                    {
                        Records[parts[0]] = oath;
                    }
                }
            }
            catch (Exception error)
            {
                // A read failure is logged, and whatever was read before it is kept.
                Plugin.Log.LogWarning("Faction oaths could not read their record: " + error.Message);
            }
        }

        private static void Save()
        {
            if (string.IsNullOrEmpty(_path))
            {
                return;
            }
            try
            {
                // Writes one key|oath line per record, as UTF-8 without a byte order mark, in the
                // form EnsureLoaded reads back.
                string[] lines = new string[Records.Count];
                int i = 0;
                foreach (KeyValuePair<string, int> entry in Records)
                {
                    lines[i++] = entry.Key + "|" + entry.Value.ToString(CultureInfo.InvariantCulture);
                }
                File.WriteAllLines(_path, lines, new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Faction oaths could not save their record: " + error.Message);
            }
        }

        /// <summary>
        /// Records maps a player key to their oath on the server, with keys compared ordinally.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> Records = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Seen maps a Unity instance id to the oath shown on this client.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> Seen = new System.Collections.Generic.Dictionary<int, int>();
        /// <summary>
        /// Asked holds the time of each peer's last request, for the one-second limit in OnAsk.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> Asked = new System.Collections.Generic.Dictionary<long, float>();
        /// <summary>
        /// Holds maps a character to a broadcast oath and the Time.time at which belief in it ends.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, KeyValuePair<int, float>> Holds = new System.Collections.Generic.Dictionary<ZDOID, KeyValuePair<int, float>>();
    }
}
