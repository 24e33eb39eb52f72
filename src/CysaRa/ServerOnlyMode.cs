/*
 * Lets CysaRa run from the host alone while players without it join. A JSON list embedded in the
 * assembly sorts setting names into server-safe and client-side ones; Apply holds every synced key
 * not in the safe list through ConfigSync, and the Jotunn patch stops the host from asking joining
 * players for CysaRa. While the switch holds, the routed-RPC prefix checks each forwarded message
 * hash against names gathered from the assembly. It then sends CysaRa messages only to peers in
 * the Modded set, which network events fill and clear. ServerPulse separately writes a periodic
 * server status line while detailed logging is on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using CysaRa.Content;
using static CysaRa.Content.Supporters;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Server-only mode. Each setting is typed as server-only, when the change works
    /// from the server alone, or client-side, when it only works if every player has
    /// the mod. Turning server-only mode on holds the client-side ones at vanilla and
    /// leaves the others alone, so the mod works from the server alone, including for
    /// console and PC players without it.
    /// The type list is CysaRa.Data.serveronly-features.json.
    /// </summary>
    internal static class ServerOnlyMode
    {
        /// <summary>
        /// Section and Key identify the switch's own config entry; the SettingChanged handler in
        /// Init matches on both, and Keeps and IsSafe always treat Key as kept, so the switch
        /// itself is never held at vanilla.
        /// </summary>
        internal const string Section = "0 - Features";
        internal const string Key = "Server-only mode";
        /// <summary>
        /// Name of the embedded resource Load reads; if the stream is missing, every setting except
        /// the switch is held when the mode is on.
        /// </summary>
        internal const string DataName = "CysaRa.Data.serveronly-features.json";

        /// <summary>
        /// On reads LocalValue, while ServerSaysOn reads Value together with
        /// ConfigSync.RemoteSession.
        /// </summary>
        internal static Synced<bool> Setting;

        /// <summary>How many network messages the server held back this session.</summary>
        internal static int Dropped { get; private set; }

        internal static bool On
        {
            // False until Setting is assigned, so Apply called before then takes the off branch.
            get { return Setting != null && Setting.LocalValue; }
        }

        /// <summary>The switch is on and the guard is in place right now.</summary>
        internal static bool Holding
        {
            get { return _holding; }
        }

        internal static int HeldCount
        {
            get { return _held; }
        }

        internal static int SafeCount
        {
            // Zero until Load has filled Safe, and after a failed load, because Read clears the
            // set before parsing.
            get { return Safe.Count; }
        }

        internal static int FeatureCount
        {
            get { return _features; }
        }

        internal static bool DataLoaded
        {
            // False both before the first load and after one that failed, since _loaded is set
            // before the attempt.
            get { return _loaded && !_loadFailed; }
        }

        /// <summary>True only while we are the host, so someone joining elsewhere is untouched.</summary>
        internal static bool Active
        {
            get
            {
                ZNet net = ZNet.instance;
                // _holding alone is also true on a client whose own switch is on; the IsServer
                // check limits routing and Jotunn softening to the host.
                return _holding && net != null && net.IsServer();
            }
        }

        /// <summary>The host turned server-only mode on and we are in their session. Used to show where the value we see comes from.</summary>
        internal static bool ServerSaysOn
        {
            get { return Setting != null && ConfigSync.RemoteSession && Setting.Value; }
        }

        internal static void Init(ConfigFile file)
        {
            // Load runs before Apply so the safe list exists when Apply decides which keys to
            // hold.
            Load();
            Apply(true);
            // _watching ensures the handler is attached once, however many times Init runs.
            if (_watching || file == null) return;
            _watching = true;
            file.SettingChanged += delegate (object sender, SettingChangedEventArgs args)
            {
                ConfigDefinition definition = args?.ChangedSetting?.Definition;
                // Only changes to the switch itself re-run Apply; other settings changing do not
                // alter which keys are held.
                if (definition != null && definition.Section == Section && definition.Key == Key) Changed();
            };
        }

        internal static void Changed()
        {
            bool before = _holding;
            Apply(true);
            // Nothing is announced or pushed unless holding actually flipped, so saving the same
            // value twice sends no sync.
            if (before == _holding) return;
            ConfigSync.RaiseLocalChange();
            ConfigSync.PushToEveryone();
            // TellOtherMods reports at most once per process because of _toldMods.
            if (_holding) TellOtherMods();
        }

        /// <summary>Puts the settings the switch has to take back in place. Call again whenever the lists change.</summary>
        internal static void Apply(bool log)
        {
            if (!On)
            {
                // Remembers whether anything was held before clearing, so the "back to its own
                // value" line appears only when a switch from on to off really happened.
                bool restored = _holding || _held > 0;
                ConfigSync.Hold(null);
                _holding = false;
                _held = 0;
                if (restored && log) Plugin.Log.LogInfo("Server-only mode is off: every CysaRa setting is back to its own value, and players need CysaRa to join again.");
                return;
            }
            Load();
            HashSet<string> hold = new HashSet<string>(StringComparer.Ordinal);
            // Both synced keys and option keys are checked; each one Keeps rejects goes into the
            // held set, whose count ConfigSync.Hold returns.
            foreach (string key in ConfigSync.SyncedKeys.Concat(ConfigSync.OptionKeys))
            {
                if (!Keeps(key)) hold.Add(key);
            }
            _held = ConfigSync.Hold(hold);
            _holding = true;
            if (log)
            {
                // Worked example: with 120 synced keys, 30 option keys and 100 held, the log
                // reports 50 kept.
                int left = ConfigSync.Count + ConfigSync.OptionCount - _held;
                Plugin.Log.LogInfo("Server-only mode is on. " + _held + " settings that need CysaRa on every player stay at vanilla here, and " + left + " that work from the server alone keep their values. Players without CysaRa, on PC or on Xbox, PlayStation and Switch, can join, and the server never sends them a CysaRa message.");
                if (_loadFailed) Plugin.Log.LogWarning("Server-only mode could not read its list of server-only features, so it keeps every CysaRa setting at vanilla to be safe.");
            }
        }

        internal static bool Keeps(string fullKey)
        {
            // Keys carry a section prefix, so only the part after the first slash is compared with
            // the list.
            string name = NameOf(fullKey);
            if (name == Key) return true;
            // After a failed load only the switch is kept, so every other key is held at vanilla.
            return !_loadFailed && Safe.Contains(name);
        }

        internal static bool IsSafe(string name)
        {
            Load();
            // Unlike Keeps, this answers from the list even after a failed load, and a null name
            // is looked up as an empty string, which Read never adds.
            return name == Key || Safe.Contains(name ?? "");
        }

        internal static bool IsClassified(string name)
        {
            Load();
            return name == Key || Classified.Contains(name ?? "");
        }

        /// <summary>
        /// Worked example: "0 - Features/Server-only mode" gives "Server-only mode"; "a/b/c" gives
        /// "b/c", since only the first slash splits; a key with no slash is returned whole.
        /// </summary>
        internal static string NameOf(string fullKey)
        {
            string key = fullKey ?? "";
            int slash = key.IndexOf('/');
            return slash < 0 ? key : key.Substring(slash + 1);
        }

        private static void Load()
        {
            // _loaded is set before the read, so a failed load is tried once and not retried;
            // later calls rely on _loadFailed.
            if (_loaded) return;
            _loaded = true;
            try
            {
                string text;
                using (Stream stream = typeof(ServerOnlyMode).Assembly.GetManifestResourceStream(DataName))
                {
                    if (stream == null)
                    {
                        _loadFailed = true;
                        Plugin.Log.LogWarning("Server-only mode is missing its list of server-only features (" + DataName + "), so if it is turned on every CysaRa setting stays at vanilla.");
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream)) text = reader.ReadToEnd();
                }
                // Read throws on a malformed list; the catch below turns that into _loadFailed.
                Read(text);
            }
            catch (Exception ex)
            {
                _loadFailed = true;
                Plugin.Log.LogWarning("Server-only mode could not read its list of server-only features, so if it is turned on every CysaRa setting stays at vanilla: " + ex.Message);
            }
        }

        internal static void Read(string text)
        {
            // Clearing first means a Read that throws partway leaves only the names added before
            // the failure, and _features counts just those entries.
            Safe.Clear();
            Classified.Clear();
            _features = 0;
            // Expects a top-level object whose "features" member is an array; anything else throws
            // InvalidDataException.
            IList features = MiniJson.Parse(text ?? "") is IDictionary top ? top["features"] as IList : null;
            if (features == null) throw new InvalidDataException("no features list");
            foreach (object item in features)
            {
                // Entries that are not objects are skipped and not counted in _features.
                IDictionary feature = item as IDictionary;
                if (feature == null) continue;
                _features++;
                IList server = feature["server"] as IList;
                // Names under "server" go into both sets, names under "client" only into
                // Classified; empty strings and non-strings are ignored.
                if (server != null) foreach (object name in server) if (name is string s && s.Length > 0) { Safe.Add(s); Classified.Add(s); }
                IList client = feature["client"] as IList;
                if (client != null) foreach (object name in client) if (name is string s && s.Length > 0) Classified.Add(s);
            }
        }

        internal static void Started(ZNet net)
        {
            // Modded is cleared on every ZNet start, so peers from an earlier session never carry
            // over.
            Modded.Clear();
            if (!_holding || net == null || !net.IsServer()) return;
            // The assembly scan is costly and its result does not change within a process, so it
            // is built once and reused by IsOurs.
            if (_ours == null)
            {
                long t = System.Diagnostics.Stopwatch.GetTimestamp();
                _ours = OurHashes();
                Plugin.Log.LogInfo("Server-only mode knows " + _ours.Count + " CysaRa message names and keeps them away from players without the mod (" + Math.Round(Timing.Since(t)) + " ms).");
            }
            TellOtherMods();
        }

        /// <summary>Records that a player talked to us as if they have CysaRa, and so will read what the server sends them.</summary>
        internal static void Mark(long uid)
        {
            // A zero uid is ignored, and HashSet.Add returning false keeps the detail line to one
            // per peer.
            if (uid == 0 || !Modded.Add(uid)) return;
            if (_holding) Plugin.Detail("Server-only mode: peer " + uid + " has CysaRa, so it gets CysaRa messages.");
        }

        internal static bool HasMod(long uid)
        {
            return Modded.Contains(uid);
        }

        internal static void Forget(ZNetPeer peer)
        {
            if (peer != null) Modded.Remove(peer.m_uid);
        }

        internal static void ForgetAll()
        {
            Modded.Clear();
        }

        /// <summary>Watches the start of an incoming packet, up to which message it is, for a CysaRa message.</summary>
        internal static void Heard(ZNetPeer from, ZPackage package)
        {
            // Peers already marked are skipped, so the packet is only inspected until a peer
            // proves it has the mod.
            if (!_holding || from == null || package == null || Modded.Contains(from.m_uid)) return;
            // The read position is saved so the finally block can restore it and the game reads
            // the package as if it were untouched.
            int at = package.GetPos();
            try
            {
                package.ReadLong();
                package.ReadLong();
                package.ReadLong();
                package.ReadZDOID();
                // Three longs and a ZDOID are read past first; the int after them is taken as the
                // method hash. A short or malformed package throws and is ignored.
                if (IsOurs(package.ReadInt())) Mark(from.m_uid);
            }
            catch (Exception) { }
            finally { package.SetPos(at); }
        }

        /// <summary>Runs before the game sends a forwarded message, and answers for whatever it should not send.</summary>
        internal static bool Route(ZRoutedRpc.RoutedRPCData data)
        {
            // Returning true lets the game's own RouteRPC run; false skips it, because this method
            // is a Harmony prefix.
            if (!_holding || data == null) return true;
            ZNet net = ZNet.instance;
            // Clients and messages that are not CysaRa's always take the game's path unchanged.
            if (net == null || !net.IsServer() || !IsOurs(data.m_methodHash)) return true;
            try
            {
                ZPackage package = new ZPackage();
                // Serialised once and the same package reused for every recipient.
                data.Serialize(package);
                if (data.m_targetPeerID != 0)
                {
                    ZNetPeer target = net.GetPeer(data.m_targetPeerID);
                    // A target that is missing or not ready gets nothing, and Dropped does not
                    // count it; false is still returned so the game does not send it either.
                    if (target != null && target.IsReady()) Send(target, package);
                    return false;
                }
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    // A broadcast goes to every ready peer except the sender, each filtered by
                    // Send.
                    if (peer != null && peer.m_uid != data.m_senderPeerID && peer.IsReady()) Send(peer, package);
                }
                return false;
            }
            catch (Exception ex)
            {
                if (!_toldRouteFailed)
                {
                    _toldRouteFailed = true;
                    Plugin.Log.LogWarning("Server-only mode could not sort a message by who has CysaRa, so it went out the game's way: " + ex.Message);
                }
                // On any failure the message goes out the game's way, reaching every peer; the
                // warning is written only once per process.
                return true;
            }
        }

        private static void Send(ZNetPeer peer, ZPackage package)
        {
            if (Modded.Contains(peer.m_uid))
            {
                // Only peers seen sending a CysaRa message get one; a new player without the
                // mod gets none until they do.
                peer.m_rpc.Invoke("RoutedRPC", package);
                return;
            }
            // Dropped counts every message held back, one per recipient; only the first gets a log
            // line.
            Dropped++;
            if (!_toldDropped)
            {
                _toldDropped = true;
                Plugin.Log.LogInfo("Server-only mode kept a CysaRa message from " + (peer.m_playerName ?? "a player") + ", who plays without the mod and could not read it. This line is written once; the F9 panel's Commands tab counts the rest.");
            }
        }

        internal static bool IsOurs(int hash)
        {
            // Names found by the assembly scan are tried first; other hashes are answered by
            // asking who registered the handler.
            if (_ours == null) _ours = OurHashes();
            if (_ours.Contains(hash)) return true;
            bool registered;
            // Registered caches both yes and no per hash, so the reflection lookup runs at most
            // once for each hash.
            if (Registered.TryGetValue(hash, out registered)) return registered;
            bool yes = RegisteredByUs(hash);
            Registered[hash] = yes;
            return yes;
        }

        internal static bool OurName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string prefix in Prefixes)
            {
                // Ordinal and case-sensitive, which is why both "MP_" and "mp_" are listed.
                if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool RegisteredByUs(int hash)
        {
            try
            {
                // Reads ZRoutedRpc's private m_functions dictionary by reflection; a missing field
                // or instance makes the answer false.
                IDictionary functions = ZRoutedRpc.instance == null || Functions == null ? null : Functions.GetValue(ZRoutedRpc.instance) as IDictionary;
                object entry = functions != null && functions.Contains(hash) ? functions[hash] : null;
                if (entry == null) return false;
                // The first delegate field found on the entry decides: the hash is ours only when
                // that delegate's method is declared in the plugin assembly.
                foreach (FieldInfo field in entry.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    Delegate method = field.GetValue(entry) as Delegate;
                    if (method != null) return method.Method?.DeclaringType?.Assembly == typeof(Plugin).Assembly;
                }
            }
            catch (Exception) { }
            return false;
        }

        private static HashSet<int> OurHashes()
        {
            HashSet<int> set = new HashSet<int>();
            Assembly assembly = typeof(Plugin).Assembly;
            Module module = typeof(Plugin).Module;
            Type[] types;
            // If some types fail to load, the ones that did load are still scanned.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            BindingFlags look = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (Type type in types)
            {
                try
                {
                    foreach (FieldInfo field in type.GetFields(look))
                    {
                        // String constants are read directly from metadata.
                        if (field.IsLiteral && field.FieldType == typeof(string)) AddName(set, field.GetRawConstantValue() as string);
                    }
                    IEnumerable<MethodBase> bodies = type.GetMethods(look).Cast<MethodBase>().Concat(type.GetConstructors(look));
                    foreach (MethodBase tell in bodies)
                    {
                        byte[] il = tell.GetMethodBody()?.GetILAsByteArray();
                        if (il == null) continue;
                        // Scans raw IL for string literals: where the bytes at at and at+4 match
                        // the two checked values, the four bytes from at+1 are read as a token and
                        // resolved with Module.ResolveString. A chance match that is not a string
                        // token throws and is skipped.
                        for (int at = 0; at + 4 < il.Length; at++)
                        {
                            if (il[at] == 0x72 && il[at + 4] == 0x70)
                            {
                                // Each resolved string becomes a hash only if OurName accepts its
                                // prefix.
                                try { AddName(set, module.ResolveString(BitConverter.ToInt32(il, at + 1))); }
                                catch (Exception) { }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return set;
        }

        private static void AddName(HashSet<int> set, string name)
        {
            // GetStableHashCode is used because the stored hashes are compared with RPC method
            // hashes.
            if (OurName(name)) set.Add(name.GetStableHashCode());
        }

        /// <summary>Notes a player who joined without CysaRa or Jotunn, with the platform they connected from.</summary>
        internal static void Joined(ZNet net, ZRpc rpc)
        {
            if (!_holding || net == null || !net.IsServer() || rpc == null) return;
            try
            {
                // The peer is found by comparing the ZRpc reference, since RPC_PeerInfo gives the
                // connection, not the peer.
                ZNetPeer peer = net.GetPeers().FirstOrDefault(p => p != null && ReferenceEquals(p.m_rpc, rpc));
                // Players Jotunn has a version for are not logged; the line is meant only for
                // players with neither mod.
                if (peer == null || peer.m_uid == 0 || peer.m_socket == null || JotunnSaw(rpc)) return;
                string host = peer.m_socket.GetHostName();
                string platform = CrossplayIds.PlatformOf(host);
                Plugin.Log.LogInfo("Server-only mode let " + (peer.m_playerName ?? "a player") + " in on " + (platform.Length > 0 ? platform : "an unknown platform") + " (" + CrossplayIds.Describe(host, peer.m_playfabId) + ") without CysaRa or Jotunn. Nothing asked them for the mod.");
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Server-only mode could not note a join: " + ex.Message); }
        }

        /// <summary>True when Jotunn recorded a version for this player, or when that cannot be told.</summary>
        private static bool JotunnSaw(ZRpc rpc)
        {
            try
            {
                IDictionary versions = ClientVersions?.GetValue(null) as IDictionary;
                // Jotunn's ClientVersions is read as a static dictionary keyed by socket endpoint
                // string; any exception counts as seen, which keeps the join line quiet.
                return versions != null && versions.Contains(rpc.GetSocket().GetEndPointString());
            }
            catch (Exception) { return true; }
        }

        internal static bool Softens(string guid)
        {
            // Only CysaRa's own GUID is softened, and only while Active, so joining someone else's
            // server leaves Jotunn's check as it is.
            return guid == "cysara" && Active;
        }

        /// <summary>Other mods that already ask everyone who joins to have them, so the note can name them.</summary>
        internal static List<string> OthersEveryoneNeeds()
        {
            List<string> names = new List<string>();
            try
            {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                {
                    // Skips entries without metadata or a loaded instance, and CysaRa itself.
                    if (info?.Metadata == null || info.Instance == null || info.Metadata.GUID == "cysara") continue;
                    NetworkCompatibilityAttribute attr = info.Instance.GetType().GetCustomAttributes(typeof(NetworkCompatibilityAttribute), true).FirstOrDefault() as NetworkCompatibilityAttribute;
                    // Only ClientMustHaveMod and ServerMustHaveMod make a mod's name appear in the
                    // warning.
                    if (attr != null && (attr.EnforceModOnClients == CompatibilityLevel.ClientMustHaveMod || attr.EnforceModOnClients == CompatibilityLevel.ServerMustHaveMod)) names.Add(info.Metadata.Name);
                }
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Server-only mode could not look through the other mods: " + ex.Message); }
            return names;
        }

        private static void TellOtherMods()
        {
            if (_toldMods) return;
            _toldMods = true;
            foreach (string name in OthersEveryoneNeeds())
            {
                Plugin.Log.LogWarning(name + " asks every player to have it, so console players and players without mods still can't join while it is on this server. Server-only mode only covers CysaRa.");
            }
        }

        internal static string PanelNote()
        {
            ZNet net = ZNet.instance;
            if (net == null) return null;
            if (net.IsServer())
            {
                // On the host the note appears only while holding and shows how many settings are
                // held and how many messages were dropped.
                return _holding ? Loc.T("serveronly_panel_host", _held, Dropped) : null;
            }
            // On a client the note appears only when the host has the mode on; with no ZNet, such
            // as in the main menu, there is no note.
            return ServerSaysOn ? Loc.T("serveronly_panel_client") : null;
        }

        /// <summary>
        /// Built lazily by Started or the first IsOurs call.
        /// </summary>
        private static HashSet<int> _ours;
        private static bool _loaded;
        private static bool _loadFailed;
        private static bool _holding;
        private static int _held;
        private static int _features;
        private static bool _watching;
        private static bool _toldDropped;
        private static bool _toldRouteFailed;
        private static bool _toldMods;

        internal static readonly string[] Prefixes = { "CysaRa", "MP_", "mp_" };
        internal static readonly NetworkCompatibilityAttribute Soft = new NetworkCompatibilityAttribute(CompatibilityLevel.NoNeedForSync, VersionStrictness.Minor);
        private static readonly HashSet<string> Safe = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Classified = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Player uids seen sending a CysaRa message; only these receive CysaRa routed messages.
        /// </summary>
        private static readonly HashSet<long> Modded = new HashSet<long>();
        private static readonly Dictionary<int, bool> Registered = new Dictionary<int, bool>();
        /// <summary>
        /// Either field may be null when the reflected member is not found; every use handles a
        /// null here.
        /// </summary>
        private static readonly FieldInfo Functions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
        private static readonly FieldInfo ClientVersions = AccessTools.Field(AccessTools.TypeByName("Jotunn.Utils.ModCompatibility"), "ClientVersions");
    }

    /// <summary>While server-only mode is on, lets players without CysaRa or Jotunn join the host's world.</summary>
    [HarmonyPatch]
    internal static class ServerOnlyJotunn
    {
        /// <summary>The constructor Jotunn records each mod's network requirement with.</summary>
        private static MethodBase Target()
        {
            // Looked up by name so the class compiles and runs whatever Jotunn's internals look
            // like.
            Type module = AccessTools.TypeByName("Jotunn.Utils.ModModule");
            if (module == null) return null;
            return AccessTools.Constructor(module, new Type[] { typeof(BepInPlugin), typeof(NetworkCompatibilityAttribute) }, false);
        }

        private static bool Prepare()
        {
            // Returning false from Prepare tells Harmony to skip this patch instead of failing on
            // a missing constructor.
            if (Target() != null) return true;
            if (!_toldMissing)
            {
                _toldMissing = true;
                Plugin.Log.LogWarning("Server-only mode could not find Jotunn's version check, so with this Jotunn players without CysaRa may still be asked for it.");
            }
            return false;
        }

        private static MethodBase TargetMethod()
        {
            return Target();
        }

        private static void Prefix(BepInPlugin __0, ref NetworkCompatibilityAttribute __1)
        {
            // Swaps the requirement Jotunn records for this mod to NoNeedForSync, so it never asks
            // joining players for CysaRa.
            if (__0 != null && __1 != null && ServerOnlyMode.Softens(__0.GUID)) __1 = ServerOnlyMode.Soft;
        }

        private static bool _toldMissing;
    }

    /// <summary>
    /// While server-only mode is on, sends CysaRa messages only to players who
    /// have CysaRa, and keeps track of who does.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerOnlyRoutes
    {
        [HarmonyPrefix, HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        private static bool OnlyToModded(ZRoutedRpc.RoutedRPCData rpcData)
        {
            // The bool from Route decides whether the game's own RouteRPC still runs.
            return ServerOnlyMode.Route(rpcData);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
        private static void Started(ZNet __instance)
        {
            ServerOnlyMode.Started(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void Joined(ZNet __instance, ZRpc rpc)
        {
            ServerOnlyMode.Joined(__instance, rpc);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) })]
        private static void Left(ZNetPeer peer)
        {
            // Runs before the game's Disconnect, so the peer is still passed in when its uid is
            // removed.
            ServerOnlyMode.Forget(peer);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Down()
        {
            // Shutdown clears every mark, so no peer is remembered once the session ends.
            ServerOnlyMode.ForgetAll();
        }
    }

    /// <summary>
    /// With the F9 panel's detailed log on, writes how full the server is and how
    /// long the frames take, once a minute.
    /// </summary>
    internal static class ServerPulse
    {
        private const float Every = 60f;

        internal static void Tick()
        {
            if (Plugin.DetailedLog == null || !Plugin.DetailedLog.Value)
            {
                // With the detailed log off, all counters reset, so turning it back on starts a
                // fresh minute.
                _next = 0f;
                _frames = 0;
                _total = 0;
                _worst = 0f;
                return;
            }
            ZNet net = ZNet.instance;
            ZDOMan zdos = ZDOMan.instance;
            // Frames on clients, or before ZNet and ZDOMan exist, are not counted.
            if (net == null || zdos == null || !net.IsServer()) return;
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _total += dt;
            if (dt > _worst) _worst = dt;
            float now = Time.realtimeSinceStartup;
            // The first counted frame only sets the deadline, so the first line appears a full
            // minute later.
            if (_next <= 0f)
            {
                _next = now + Every;
                return;
            }
            if (now < _next) return;
            _next = now + Every;
            // Worked example: 3600 frames totalling 60 s give 60 × 1000 / 3600 ≈ 16.7 ms average
            // and 3600 / 60 = 60 fps; _worst is in seconds, so it is multiplied by 1000 for ms.
            double per = _frames > 0 ? _total * 1000 / _frames : 0;
            double fps = _total > 0 ? _frames / _total : 0;
            zdos.GetAverageStats(out float out_kb, out float in_kb);
            // Numbers use the invariant culture so the log reads the same on every locale.
            CultureInfo c = CultureInfo.InvariantCulture;
            Plugin.Log.LogInfo("Server pulse: " + net.GetNrOfPlayers().ToString(c) + " of " + PlayerCap.Cap().ToString(c) + " players, " + zdos.NrOfObjects().ToString(c) + " world objects, frame time " + Math.Round(per, 1).ToString(c) + " ms average and " + Math.Round(_worst * 1000d, 1).ToString(c) + " ms worst over the last minute (" + Math.Round(fps, 1).ToString(c) + " fps), " + Math.Round(out_kb, 1).ToString(c) + " objects sent and " + Math.Round(in_kb, 1).ToString(c) + " received a second" + WorldPregen.Pulse() + ".");
            _frames = 0;
            _total = 0;
            _worst = 0f;
        }

        /// <summary>
        /// Time.realtimeSinceStartup of the next report; zero means no window has started yet.
        /// </summary>
        private static float _next;
        private static int _frames;
        private static double _total;
        private static float _worst;
    }
}
