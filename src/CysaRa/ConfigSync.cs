/*
 * Keeps two registries keyed by "Section/Key": settings a server locks (ISyncedEntry in Entries
 * and ByKey) and player options (IPlayerOption in Options and OptionsByKey) that follow the server
 * while connected unless the player keeps them personal. The host writes a version and key/value
 * pairs with BuildPackage and routes them with PushToEveryone. A client checks the sender with
 * FromServer, and ApplyPackage installs the values, records which of its own values differ and
 * which entries the server never sent. ClearServerValues undoes all of that session state on
 * leaving. Listeners on Changed re-apply settings, either at once through NotifyChanged or spread
 * over frames by RaiseLocalChange(changed) and Pump, during which Touches lets them skip entries
 * that did not change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CysaRa
{
    public static class ConfigSync
    {
        internal const string RpcName = "CysaRa_ConfigSync";
        /// <summary>
        /// Written first in every package and compared with the server's in ApplyPackage; a
        /// mismatch only logs a warning, and the values are still applied.
        /// </summary>
        const string ModVersion = "1.66.1";

        /// <summary>
        /// The _told flags and _overriddenSaid make each notice appear once per session;
        /// ClearServerValues resets them.
        /// </summary>
        static bool _toldOptions;
        /// <summary>
        /// The PlayersChooseTheirOwn text last parsed into _hostPersonal. It starts null, so the
        /// first HostPersonal call always parses, even when the text is empty.
        /// </summary>
        static string _hostPersonalFrom;
        static bool _toldOlder;
        static string _overriddenSaid;
        static bool _toldNewer;
        /// <summary>
        /// Pump checks this budget after each listener, so one slow listener can overrun it, and at
        /// least one listener runs per frame.
        /// </summary>
        const double SpreadBudgetMs = 4d;
        /// <summary>
        /// True only while Pump is running listeners; Touches then answers for entries in Touched
        /// only.
        /// </summary>
        static bool _onlyTouched;
        /// <summary>
        /// A snapshot of Changed's invocation list that Pump is working through, or null when
        /// nothing is pending; _queueAt is the next handler to run.
        /// </summary>
        static Delegate[] _queue;
        static int _queueAt;
        /// <summary>
        /// Time spent on the current queue, summed across frames, for the timing log.
        /// </summary>
        static double _queueMs;

        static readonly List<IPlayerOption> Options = new List<IPlayerOption>();
        static readonly Dictionary<string, IPlayerOption> OptionsByKey = new Dictionary<string, IPlayerOption>(StringComparer.Ordinal);
        /// <summary>
        /// Not readonly, because HostPersonal swaps in a newly parsed set whenever the host's text
        /// changes.
        /// </summary>
        static HashSet<string> _hostPersonal = new HashSet<string>(StringComparer.Ordinal);
        static readonly List<ISyncedEntry> Entries = new List<ISyncedEntry>();
        static readonly Dictionary<string, ISyncedEntry> ByKey = new Dictionary<string, ISyncedEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Overridden holds readable lines for the log; OverriddenLocal maps each such key to this
        /// player's own serialized value.
        /// </summary>
        static readonly List<string> Overridden = new List<string>();
        static readonly Dictionary<string, string> OverriddenLocal = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Short names of synced entries still without a server value after the last package.
        /// </summary>
        static readonly List<string> Unconfirmed = new List<string>();
        /// <summary>
        /// Entries changed since the current queue started; it grows across repeated
        /// RaiseLocalChange calls until the queue drains or NotifyChanged drops it.
        /// </summary>
        static readonly HashSet<ConfigEntryBase> Touched = new HashSet<ConfigEntryBase>();

        public static int OptionCount { get { return Options.Count; } }

        internal static bool OptionsFollowServer
        {
            // False outside a remote session; a missing ServerControlsPlayerOptions entry counts
            // as off.
            get { return RemoteSession && Plugin.ServerControlsPlayerOptions != null && Plugin.ServerControlsPlayerOptions.Value; }
        }

        internal static bool OptionFollowsServer(string key)
        {
            return OptionsFollowServer && !PersonalChoice.IsPersonal(key);
        }

        internal static int PersonalCount
        {
            get
            {
                // Personal choices only count while options follow the server; otherwise every
                // option is the player's anyway.
                if (!OptionsFollowServer) return 0;
                return PersonalChoice.Count;
            }
        }

        /// <summary>Whether a setting is entirely the player's own, with no server deciding it.</summary>
        internal static bool OnlyYours(string key)
        {
            // Synced keys and keys absent from Plugin.Settings are never only yours, and a local
            // key that is not an option always is. On a client, an option is yours when it does
            // not follow the server.
            if (key == null || IsSynced(key) || !LocalKey(key)) return false;
            if (!IsOption(key)) return true;
            if (RemoteSession) return !OptionFollowsServer(key);
            // On the host or offline, an option stays yours when there is no network, server
            // control is off, or a non-dedicated host has no peers; otherwise only keys the host
            // lists as players' own count.
            if (ZNet.instance == null || Plugin.ServerControlsPlayerOptions == null || !Plugin.ServerControlsPlayerOptions.Value) return true;
            if (!ZNet.instance.IsDedicated() && ZNet.instance.GetPeers().Count == 0) return true;
            return HostPersonal(key);
        }

        static bool HostPersonal(string key)
        {
            // A missing PlayersChooseTheirOwn entry or a null value is treated as empty text, and
            // the set is re-parsed only when the text changes.
            string from = Plugin.PlayersChooseTheirOwn == null ? "" : (Plugin.PlayersChooseTheirOwn.Value ?? "");
            if (!string.Equals(from, _hostPersonalFrom, StringComparison.Ordinal))
            {
                _hostPersonalFrom = from;
                _hostPersonal = PersonalChoice.Parse(from, null);
            }
            return _hostPersonal.Contains(key);
        }

        static void ApplyPersonal()
        {
            // Refreshes the player's personal choices first, then pushes the flag to every
            // registered option.
            PersonalChoice.Refresh();
            foreach (IPlayerOption option in Options)
                option.SetPersonal(PersonalChoice.IsPersonal(option.Key));
        }

        internal static PlayerOption<T> RegisterOption<T>(ConfigEntry<T> entry, T vanilla)
        {
            PlayerOption<T> option = new PlayerOption<T>(entry, vanilla);
            Options.Add(option);
            // The dictionary entry is overwritten for a repeated key, so lookups use the latest
            // registration.
            OptionsByKey[((IPlayerOption)option).Key] = option;
            return option;
        }

        internal static string ServerVersion { get; private set; }

        public static int UnrecognisedCount { get; private set; }

        public static int Count { get { return Entries.Count; } }

        internal static bool RemoteSession { get; private set; }

        internal static bool IsSynced(string key)
        {
            return ByKey.ContainsKey(key);
        }

        internal static bool IsOption(string key)
        {
            return OptionsByKey.ContainsKey(key);
        }

        internal static string OptionEffectiveValue(string key)
        {
            IPlayerOption option;
            if (!OptionsByKey.TryGetValue(key, out option)) return null;
            return option.SerializeEffective();
        }

        internal static string OptionVanillaValue(string key)
        {
            IPlayerOption option;
            if (!OptionsByKey.TryGetValue(key, out option)) return null;
            return option.SerializeVanilla();
        }

        internal static object InForce(string key)
        {
            if (key == null) return null;
            ISyncedEntry entry;
            // A key registered both as a synced entry and as an option resolves to the synced
            // entry.
            if (ByKey.TryGetValue(key, out entry)) return entry.InForce;
            IPlayerOption option;
            if (!OptionsByKey.TryGetValue(key, out option)) return null;
            return option.InForce;
        }

        internal static string EffectiveValue(string key)
        {
            ISyncedEntry entry;
            if (!ByKey.TryGetValue(key, out entry)) return null;
            return entry.SerializeEffective();
        }

        internal static string VanillaValue(string key)
        {
            ISyncedEntry entry;
            if (!ByKey.TryGetValue(key, out entry)) return null;
            return entry.SerializeVanilla();
        }

        internal static IEnumerable<string> SyncedKeys
        {
            get
            {
                foreach (ISyncedEntry entry in Entries) yield return entry.Key;
            }
        }

        internal static IEnumerable<string> OptionKeys
        {
            get
            {
                foreach (IPlayerOption option in Options) yield return option.Key;
            }
        }

        /// <summary>Holds exactly the named settings and releases the rest; returns how many are held.</summary>
        internal static int Hold(ICollection<string> keys)
        {
            int held = 0;
            foreach (ISyncedEntry entry in Entries)
            {
                // A null collection releases everything and returns 0; the count covers synced
                // entries and options together.
                bool on = keys != null && keys.Contains(entry.Key);
                entry.SetHeld(on);
                if (on) held++;
            }
            foreach (IPlayerOption option in Options)
            {
                bool on = keys != null && keys.Contains(option.Key);
                option.SetHeld(on);
                if (on) held++;
            }
            return held;
        }

        internal static bool IsHeld(string key)
        {
            ISyncedEntry entry;
            if (ByKey.TryGetValue(key, out entry)) return entry.Held;
            IPlayerOption option;
            return OptionsByKey.TryGetValue(key, out option) && option.Held;
        }

        internal static void SetStepAside(string key, bool on, bool local)
        {
            ISyncedEntry entry;
            // Only synced entries can step aside. An option or a plain local key is accepted
            // silently, and only a key CysaRa does not know is warned about.
            if (ByKey.TryGetValue(key, out entry))
            {
                entry.SetStepAside(on, local);
                return;
            }
            if (!OptionsByKey.ContainsKey(key) && !LocalKey(key))
                Plugin.Log.LogWarning("Step aside names a setting CysaRa does not have: " + key);
        }

        internal static bool LocalKey(string key)
        {
            // Splits at the first slash: "Combat/Damage" becomes section "Combat" and key
            // "Damage", and any later slashes stay in the key. A key with no slash or a leading
            // slash is never local.
            int slash = key.IndexOf('/');
            if (slash <= 0 || Plugin.Settings == null) return false;
            return Plugin.Settings.ContainsKey(new ConfigDefinition(key.Substring(0, slash), key.Substring(slash + 1)));
        }

        public static int OverriddenCount { get { return Overridden.Count; } }

        public static string[] OverriddenSettings { get { return Overridden.ToArray(); } }

        internal static IEnumerable<string> OverriddenKeys { get { return OverriddenLocal.Keys; } }

        internal static bool IsOverridden(string key)
        {
            return OverriddenLocal.ContainsKey(key);
        }

        internal static string OwnValue(string key)
        {
            string value;
            if (!OverriddenLocal.TryGetValue(key, out value)) return null;
            return value;
        }

        public static int UnconfirmedCount { get { return Unconfirmed.Count; } }

        public static bool IsAuthority
        {
            // True with no network at all, as well as on a server, so offline play counts as
            // authority.
            get { return ZNet.instance == null || ZNet.instance.IsServer(); }
        }

        public static event Action Changed;

        internal static Synced<T> Register<T>(ConfigEntry<T> entry, T vanilla)
        {
            Synced<T> synced = new Synced<T>(entry, vanilla);
            string key = ((ISyncedEntry)synced).Key;
            Entries.Add(synced);
            ByKey[key] = synced;
            return synced;
        }

        /// <summary>Puts settings missing from the file at vanilla; returns the short names of those changed.</summary>
        internal static List<string> StartMissingAtVanilla(HashSet<string> onDisk)
        {
            // Only entries absent from onDisk whose SetLocalToVanilla reports a change are listed.
            List<string> started = new List<string>();
            foreach (ISyncedEntry entry in Entries)
            {
                if (!onDisk.Contains(entry.Key) && entry.SetLocalToVanilla())
                    started.Add(ShortName(entry.Key));
            }
            return started;
        }

        static string ShortName(string key)
        {
            // "Combat/Damage" gives "Damage"; a key without a slash is returned whole.
            int slash = key.IndexOf('/');
            if (slash < 0) return key;
            return key.Substring(slash + 1);
        }

        internal static void BeginRemoteSession()
        {
            // Runs once per session. The second call returns without clearing or notifying, and
            // NotifyChanged lets listeners re-apply while no server values have arrived yet.
            if (RemoteSession) return;
            RemoteSession = true;
            Unconfirmed.Clear();
            Plugin.Log.LogInfo("Joined a server, so CysaRa settings stay at vanilla until the server sends its own.");
            NotifyChanged();
        }

        internal static ZPackage BuildPackage()
        {
            // Layout read back by ApplyPackage in the same order: version string, pair count, then
            // that many key and value strings, synced entries before options.
            ZPackage pkg = new ZPackage();
            pkg.Write(ModVersion);
            pkg.Write(Entries.Count + Options.Count);
            foreach (ISyncedEntry entry in Entries)
            {
                pkg.Write(entry.Key);
                // SerializeInUse sends what is really in force here, so a value received from
                // elsewhere is passed on rather than the local file's value.
                pkg.Write(entry.SerializeInUse());
            }
            foreach (IPlayerOption option in Options)
            {
                pkg.Write(option.Key);
                pkg.Write(option.SerializeShared());
            }
            return pkg;
        }

        internal static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // A server accepts only packages from its own UID, and a client only from its server
            // peer; with no network nothing is accepted.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        internal static void ApplyPackage(ZPackage pkg)
        {
            if (pkg == null) return;
            // Rewinds so reading starts at the version even if the package was read before.
            pkg.SetPos(0);
            string version = pkg.ReadString();
            ServerVersion = version;
            if (version != ModVersion)
                Plugin.Log.LogWarning("Server runs CysaRa " + version + " but this client runs " + ModVersion + ". Applying the settings it sent; update if anything looks wrong.");
            RemoteSession = true;
            int count = pkg.ReadInt();
            int applied = 0;
            int unrecognised = 0;
            List<KeyValuePair<string, string>> received = new List<KeyValuePair<string, string>>();
            // Clears earlier overrides and option server values first, so options missing from
            // this package do not keep a stale server value.
            Overridden.Clear();
            OverriddenLocal.Clear();
            foreach (IPlayerOption option in Options) option.ClearServerValue();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string raw = pkg.ReadString();
                received.Add(new KeyValuePair<string, string>(key, raw));
                IPlayerOption option;
                // Options are checked before synced entries; they are neither counted in applied
                // nor recorded as overridden.
                if (OptionsByKey.TryGetValue(key, out option))
                {
                    option.ApplyServerValue(raw);
                    continue;
                }
                ISyncedEntry entry;
                if (!ByKey.TryGetValue(key, out entry))
                {
                    unrecognised++;
                    continue;
                }
                string local;
                // The own value is captured before the server's replaces it; if serializing
                // throws, the comparison is skipped for that key.
                try { local = entry.SerializeLocal(); }
                catch (Exception) { local = null; }
                entry.ApplyServerValue(raw);
                applied++;
                // The comparison is on text: a local "1.5" against a server "1.50" is reported as
                // different.
                if (local != null && !string.Equals(local, raw, StringComparison.Ordinal))
                {
                    Overridden.Add(key + ": the server says " + raw + ", yours says " + local);
                    OverriddenLocal[key] = local;
                }
            }
            UnrecognisedCount = unrecognised;
            // All received pairs are written, including those this client does not recognise.
            LastServerExport.Write(version, received);
            ApplyPersonal();
            Unconfirmed.Clear();
            // Entries the package did not fill keep HasServerValue false and are listed as running
            // at vanilla.
            foreach (ISyncedEntry entry in Entries)
            {
                if (!entry.HasServerValue) Unconfirmed.Add(ShortName(entry.Key));
            }
            NotifyChanged();
            Plugin.Log.LogInfo("Applied " + applied + " settings from the server" + (unrecognised > 0 ? " (" + unrecognised + " unrecognised, ignored)" : "") + ".");
            if (OptionsFollowServer && !_toldOptions)
            {
                _toldOptions = true;
                // For example, with 10 options and 3 personal, it reports 7 following the server
                // and 3 staying the player's.
                Plugin.Log.LogInfo("The server controls player options: " + (Options.Count - PersonalCount) + " of your own settings follow the server while you are connected" + (PersonalCount > 0 ? ", and " + PersonalCount + " stay yours to choose" : "") + ".");
                CysaRa.Content.ServerSettingsNotice.TellOptions(Player.m_localPlayer);
            }
            if (Unconfirmed.Count > 0 && !_toldOlder)
            {
                _toldOlder = true;
                Plugin.Log.LogWarning("The server runs an older CysaRa, so " + Unconfirmed.Count + " newer settings stay at vanilla: " + string.Join(", ", Unconfirmed.ToArray()) + ".");
                CysaRa.Content.ServerSettingsNotice.TellOlder(Player.m_localPlayer);
            }
            if (unrecognised > 0 && !_toldNewer)
            {
                _toldNewer = true;
                Plugin.Log.LogWarning("The server runs CysaRa " + version + " and this game runs " + ModVersion + ", so " + unrecognised + " of the server's settings are unknown here and what they do stays off for this player. Updating CysaRa to the server's version fixes it.");
                CysaRa.Content.ServerSettingsNotice.TellNewer(Player.m_localPlayer);
            }
            // Joining with "|" lets an identical override list be recognised on a later package,
            // so the full list is not repeated. An empty list logs nothing and leaves the
            // remembered text as it was.
            string said = string.Join("|", Overridden.ToArray());
            if (Overridden.Count > 0 && said == _overriddenSaid)
            {
                Plugin.Log.LogInfo("The same " + Overridden.Count + " CysaRa setting(s) as before still differ from yours on this server, listed when you joined.");
                return;
            }
            if (Overridden.Count > 0)
            {
                _overriddenSaid = said;
                Plugin.Log.LogWarning("This server sets " + Overridden.Count + " CysaRa setting(s) differently from yours. On a server the host's settings are the ones in force and your own are ignored, so changing these in the launcher or the configuration manager will look like it does nothing until you leave. This is not another mod interfering.");
                foreach (string line in Overridden)
                    Plugin.Log.LogWarning("  " + line);
            }
        }

        internal static void PushToEveryone()
        {
            // Only a server with at least one peer broadcasts, using target 0L, ZRoutedRpc's
            // everybody address.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            int peers = ZNet.instance.GetPeers().Count;
            if (peers == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, new object[] { BuildPackage() });
            Plugin.Log.LogInfo("Sent the new settings to " + peers + " connected player(s).");
        }

        internal static void ClearServerValues()
        {
            // Any becomes true whenever at least one synced entry exists, so the log and
            // NotifyChanged follow even if no server value was ever received.
            bool any = false;
            foreach (ISyncedEntry entry in Entries)
            {
                entry.ClearServerValue();
                any = true;
            }
            foreach (IPlayerOption option in Options)
            {
                option.ClearServerValue();
                // Personal flags are cleared along with server values, and PersonalChoice is
                // reset, so the next session starts fresh.
                option.SetPersonal(false);
            }
            PersonalChoice.Reset();
            RemoteSession = false;
            _toldOlder = false;
            _toldNewer = false;
            _toldOptions = false;
            _overriddenSaid = null;
            ServerVersion = null;
            UnrecognisedCount = 0;
            Unconfirmed.Clear();
            Overridden.Clear();
            OverriddenLocal.Clear();
            CysaRa.Content.ServerSettingsNotice.Reset();
            if (any)
            {
                Plugin.Log.LogInfo("Reverted to local CysaRa settings; your own values are in force again.");
                NotifyChanged();
            }
        }

        internal static void RaiseLocalChange()
        {
            NotifyChanged();
        }

        internal static bool Pumping { get { return _queue != null; } }

        internal static bool Touches(ConfigEntryBase one)
        {
            // Outside Pump every entry counts as touched; inside it only queued entries do, and
            // null never does.
            return !_onlyTouched || (one != null && Touched.Contains(one));
        }

        internal static bool Touches(ConfigEntryBase one, ConfigEntryBase two)
        {
            // True when either entry is touched; the second is consulted only when the first is
            // not.
            if (_onlyTouched && (one == null || !Touched.Contains(one)))
                return two != null && Touched.Contains(two);
            return true;
        }

        internal static bool Touches<T>(Synced<T> one)
        {
            return Touches(one?.Entry);
        }

        internal static bool Touches<T>(PlayerOption<T> one)
        {
            return Touches((ConfigEntryBase)one?.Entry);
        }

        /// <summary>
        /// Queues the listeners for the changed settings, to be run by <see cref="Pump"/>
        /// a few milliseconds per frame.
        /// </summary>
        internal static void RaiseLocalChange(ICollection<ConfigEntryBase> changed)
        {
            // A null or empty set falls back to an immediate full notify, which also drops any
            // pending queue.
            if (changed == null || changed.Count == 0)
            {
                NotifyChanged();
                return;
            }
            Action listeners = Changed;
            // With no listeners nothing is queued and Touched is left as it is.
            if (listeners == null) return;
            foreach (ConfigEntryBase entry in changed)
            {
                if (entry != null) Touched.Add(entry);
            }
            // If a queue is already pending, its time and Touched entries carry over, but the
            // handler list restarts at the first handler, so every listener sees the union of
            // changes.
            if (_queue == null) _queueMs = 0d;
            _queue = listeners.GetInvocationList();
            _queueAt = 0;
        }

        internal static void Pump()
        {
            Delegate[] queue = _queue;
            if (queue == null) return;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            bool timing = Timing.On;
            _onlyTouched = true;
            try
            {
                // Stops as soon as _queue is replaced, for example when a listener calls
                // RaiseLocalChange or NotifyChanged; the remaining work then belongs to the new
                // queue.
                while (_queue == queue && _queueAt < queue.Length)
                {
                    // _queueAt is advanced before the call, so a handler that throws is not run
                    // again on the next frame.
                    Delegate handler = queue[_queueAt++];
                    long mark = timing ? Timing.Start() : 0L;
                    try
                    {
                        ((Action)handler)();
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " + (handler.Method.DeclaringType?.Name ?? "something") + ": " + error);
                    }
                    if (mark != 0L)
                        Timing.Stop(mark, (handler.Method.DeclaringType?.Name ?? "something") + "." + handler.Method.Name + " after a settings change");
                    if (Timing.Since(started) >= SpreadBudgetMs) break;
                }
            }
            finally
            {
                // Restored in finally so that Touches reports every entry once pumping ends, even
                // if something escapes the loop.
                _onlyTouched = false;
            }
            // A replaced queue is left for its own Pump calls. An unfinished one resumes next
            // frame: with 12 handlers and the budget spent after 5, _queueAt stays at 5.
            if (_queue != queue) return;
            _queueMs += Timing.Since(started);
            if (_queueAt < queue.Length) return;
            _queue = null;
            int touched = Touched.Count;
            Touched.Clear();
            if (timing)
                Plugin.Log.LogInfo("Timing: " + touched + " setting(s) changed, so " + queue.Length + " parts of CysaRa re-applied them in " + Math.Round(_queueMs) + " ms, spread over frames so no single frame waits on them all.");
        }

        static void NotifyChanged()
        {
            // A full notify covers every pending change, so the queue and Touched are dropped.
            if (_queue != null)
            {
                _queue = null;
                Touched.Clear();
            }
            // Listeners run from here see every entry as touched, even when NotifyChanged is
            // reached from inside Pump; the saved flag is restored afterwards.
            bool onlyTouched = _onlyTouched;
            _onlyTouched = false;
            try
            {
                NotifyAll();
            }
            finally
            {
                _onlyTouched = onlyTouched;
            }
        }

        static void NotifyAll()
        {
            Action listeners = Changed;
            if (listeners == null) return;
            if (!Timing.On)
            {
                // Each handler runs in its own try, so one failing listener does not stop the
                // rest.
                foreach (Delegate handler in listeners.GetInvocationList())
                {
                    try
                    {
                        ((Action)handler)();
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " + (handler.Method.DeclaringType?.Name ?? "something") + ": " + error);
                    }
                }
                return;
            }
            long started = Timing.Start();
            foreach (Delegate handler in listeners.GetInvocationList())
            {
                long mark = Timing.Start();
                try
                {
                    ((Action)handler)();
                }
                catch (Exception error)
                {
                    Plugin.Log.LogError("Error re-applying settings: " + error);
                }
                Timing.Stop(mark, (handler.Method.DeclaringType?.Name ?? "something") + "." + handler.Method.Name + " after a settings change");
            }
            // The count comes from a fresh invocation list, so it can differ if listeners
            // subscribed or unsubscribed during the run.
            Plugin.Log.LogInfo("Timing: settings changed, so " + listeners.GetInvocationList().Length + " parts of CysaRa re-applied them in " + Math.Round(Timing.Since(started)) + " ms.");
        }

        /// <summary>
        /// RegisterOption creates PlayerOption&lt;T&gt; and stores it as this interface; Key is the
        /// "Section/Key" text used for lookups and in packages.
        /// </summary>
        internal interface IPlayerOption
        {
            string Key { get; }
            string SerializeLocal();
            string SerializeEffective();
            string SerializeVanilla();
            void ApplyServerValue(string raw);
            void ClearServerValue();
            /// <summary>On when this player keeps their own value while the host lets players choose.</summary>
            void SetPersonal(bool on);
            /// <summary>The value the host sends to players for this option.</summary>
            string SerializeShared();

            bool Held { get; }
            void SetHeld(bool on);
            object InForce { get; }
        }

        /// <summary>A setting a server can lock.</summary>
        internal interface ISyncedEntry
        {
            string Key { get; }
            bool HasServerValue { get; }
            string SerializeLocal();
            string SerializeEffective();
            /// <summary>What is really in force here: the server's value while connected, the configured one otherwise.</summary>
            string SerializeInUse();
            string SerializeVanilla();
            /// <summary>For a setting missing from the file; true when it was changed.</summary>
            bool SetLocalToVanilla();
            void ApplyServerValue(string raw);
            void ClearServerValue();
            void SetStepAside(bool on, bool local);

            /// <summary>
            /// Set only through Hold, which turns this on for named entries and off for all others.
            /// </summary>
            bool Held { get; }
            void SetHeld(bool on);

            /// <summary>What is actually in force, in the type the setting promises.</summary>
            object InForce { get; }
        }
    }
}
