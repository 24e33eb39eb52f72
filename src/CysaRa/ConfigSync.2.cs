using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Makes sure everyone on a CysaRa server plays by the server's settings.
    ///
    /// Only CysaRa applies the host's values. The player's own choices are still in the configuration
    /// file, so the moment they are not connected the game runs exactly as they set it.
    /// </summary>
    public static class ConfigSync
    {
        internal const string RpcName = "CysaRa_ConfigSync";

        private const string Version = "1.63.0";

        /// <summary>How long one frame may spend re-applying settings before the rest waits for the next.</summary>
        private const double SpreadBudgetMs = 4d;

        private static bool _toldOptions;
        private static bool _toldOlder;
        private static bool _toldNewer;
        private static string _overriddenSaid;

        private static System.Delegate[] _queue;
        private static int _queueAt;
        private static double _queueMs;

        /// <summary>How many settings each player keeps for themselves.</summary>
        public static int OptionCount => Options.Count;

        /// <summary>Whether the player's own settings follow the server's while connected.</summary>
        internal static bool OptionsFollowServer =>
            RemoteSession && Plugin.ServerControlsPlayerOptions != null && Plugin.ServerControlsPlayerOptions.Value;

        /// <summary>Whether the named player setting takes the server's value right now.</summary>
        internal static bool OptionFollowsServer(string key)
        {
            return OptionsFollowServer && !PersonalChoice.IsPersonal(key);
        }

        /// <summary>How many of the player's own settings stay theirs while the server controls the rest.</summary>
        internal static int PersonalCount => OptionsFollowServer ? PersonalChoice.Count : 0;

        private static void ApplyPersonal()
        {
            PersonalChoice.Refresh();
            foreach (var entry in Options) entry.SetPersonal(PersonalChoice.IsPersonal(entry.Key));
        }

        /// <summary>The CysaRa version the server said it runs.</summary>
        internal static string ServerVersion { get; private set; }

        /// <summary>How many settings the server sent that this version does not know.</summary>
        public static int UnrecognisedCount { get; private set; }

        /// <summary>How many settings the server decides for everyone.</summary>
        public static int Count => Entries.Count;

        /// <summary>Whether the host's values are currently in force on this machine.</summary>
        internal static bool RemoteSession { get; private set; }

        /// <summary>Whether the named setting is one the server decides for everyone.</summary>
        internal static bool IsSynced(string key)
        {
            return ByKey.ContainsKey(key);
        }

        /// <summary>Whether the named setting belongs to a player at all.</summary>
        internal static bool IsOption(string key)
        {
            return OptionsByKey.ContainsKey(key);
        }

        /// <summary>What the named setting is in force as, including the host's say-so.</summary>
        internal static string OptionEffectiveValue(string key)
        {
            IPlayerOption entry;
            return OptionsByKey.TryGetValue(key, out entry) ? entry.SerializeEffective() : null;
        }

        /// <summary>What the named setting is as first written in the file.</summary>
        internal static string OptionVanillaValue(string key)
        {
            IPlayerOption entry;
            return OptionsByKey.TryGetValue(key, out entry) ? entry.SerializeVanilla() : null;
        }

        /// <summary>What the named setting is in force as, including any the server decides.</summary>
        internal static string EffectiveValue(string key)
        {
            ISyncedEntry entry;
            return ByKey.TryGetValue(key, out entry) ? entry.SerializeEffective() : null;
        }

        /// <summary>What the named setting is as first written in the file.</summary>
        internal static string VanillaValue(string key)
        {
            ISyncedEntry entry;
            return ByKey.TryGetValue(key, out entry) ? entry.SerializeVanilla() : null;
        }

        /// <summary>The key of every setting the server decides for everyone.</summary>
        internal static IEnumerable<string> SyncedKeys
        {
            get { foreach (var entry in Entries) yield return entry.Key; }
        }

        /// <summary>The key of every setting that belongs to a player.</summary>
        internal static IEnumerable<string> OptionKeys
        {
            get { foreach (var entry in Options) yield return entry.Key; }
        }

        /// <summary>
        /// Marks the named settings as held and every other as not, and returns how many are held.
        /// </summary>
        internal static int Hold(ICollection<string> keys)
        {
            int held = 0;
            foreach (var entry in Entries)
            {
                // A null collection clears every hold; the count adds synced entries and player
                // options together.
                bool on = keys != null && keys.Contains(entry.Key);
                entry.SetHeld(on);
                if (on) held++;
            }
            foreach (var entry in Options)
            {
                bool on = keys != null && keys.Contains(entry.Key);
                entry.SetHeld(on);
                if (on) held++;
            }
            return held;
        }

        /// <summary>Whether the named CysaRa setting is currently held.</summary>
        internal static bool IsHeld(string key)
        {
            ISyncedEntry entry;
            // Synced entries are checked first, so a key in both lists reports the synced entry's
            // hold.
            if (ByKey.TryGetValue(key, out entry)) return entry.Held;

            IPlayerOption option;
            return OptionsByKey.TryGetValue(key, out option) && option.Held;
        }

        /// <summary>
        /// Tells the named setting the server decides to step aside or not, and warns when the name is
        /// not a CysaRa setting at all.
        /// </summary>
        internal static void SetStepAside(string key, bool on, bool local)
        {
            ISyncedEntry entry;
            if (ByKey.TryGetValue(key, out entry))
            {
                entry.SetStepAside(on, local);
                return;
            }

            // Only a name known nowhere is warned about; player options and local settings are
            // ignored quietly.
            if (!OptionsByKey.ContainsKey(key) && !LocalKey(key))
                Plugin.Log.LogWarning("Step aside names a setting CysaRa does not have: " + key);
        }

        private static bool LocalKey(string key)
        {
            int at = key.IndexOf('/');
            // A key with no slash, or one that starts with a slash, is not a section/name pair and
            // is never a local setting.
            if (at <= 0 || Plugin.Settings == null) return false;

            return Plugin.Settings.ContainsKey(new ConfigDefinition(key.Substring(0, at), key.Substring(at + 1)));
        }

        /// <summary>How many settings the server set differently from this machine's own.</summary>
        public static int OverriddenCount => Overridden.Count;

        /// <summary>The same list <see cref="OverriddenCount"/> counts, one line a setting.</summary>
        public static string[] OverriddenSettings => Overridden.ToArray();

        /// <summary>The keys of the settings the server set differently from this machine's own.</summary>
        internal static IEnumerable<string> OverriddenKeys => OverriddenLocal.Keys;

        /// <summary>Whether the named setting is one the server says a value for.</summary>
        internal static bool IsOverridden(string key)
        {
            return OverriddenLocal.ContainsKey(key);
        }

        /// <summary>The value the named setting held here before the server's value replaced it.</summary>
        internal static string OwnValue(string key)
        {
            string value;
            return OverriddenLocal.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>How many settings the server did not send, as an older CysaRa does.</summary>
        public static int UnconfirmedCount => Unconfirmed.Count;

        /// <summary>Fires when the settings in force have changed.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// Whether this machine is allowed to write settings that other players then play by.
        /// There is no machine but the one you play on in a single player world, so that is yours.
        /// </summary>
        public static bool IsAuthority => ZNet.instance == null || ZNet.instance.IsServer();

        internal static Synced<T> Register<T>(ConfigEntry<T> entry, T vanilla)
        {
            var synced = new Synced<T>(entry, vanilla);
            string key = ((ISyncedEntry)synced).Key;
            Entries.Add(synced);
            ByKey[key] = synced;
            return synced;
        }

        /// <summary>
        /// Sets every setting the file does not hold yet to its vanilla value, and returns the names of
        /// those that changed.
        /// </summary>
        internal static List<string> StartMissingAtVanilla(HashSet<string> onDisk)
        {
            List<string> set = new List<string>();
            foreach (var entry in Entries)
            {
                if (!onDisk.Contains(entry.Key) && entry.SetLocalToVanilla())
                    set.Add(ShortName(entry.Key));
            }
            return set;
        }

        private static string ShortName(string key)
        {
            int at = key.IndexOf('/');
            // Keys without a slash are returned whole; otherwise only the part after the first
            // slash.
            return at < 0 ? key : key.Substring(at + 1);
        }

        /// <summary>Marks the start of a session on a server, before the server has sent its settings.</summary>
        internal static void BeginRemoteSession()
        {
            // A second call while in session does nothing, so the unconfirmed list is not cleared
            // twice and listeners hear it once.
            if (RemoteSession) return;

            RemoteSession = true;
            Unconfirmed.Clear();
            Plugin.Log.LogInfo("Joined a server, so CysaRa settings stay at vanilla until the server sends its own.");
            NotifyChanged();
        }

        internal static ZPackage BuildPackage()
        {
            var package = new ZPackage();
            package.Write(Version);
            package.Write(Entries.Count + Options.Count);
            foreach (var entry in Entries)
            {
                package.Write(entry.Key);

                // What this machine is actually running with.
                package.Write(entry.SerializeInUse());
            }
            foreach (var entry in Options)
            {
                package.Write(entry.Key);
                package.Write(entry.SerializeShared());
            }
            return package;
        }

        /// <summary>Whether a routed message came from the host of the server this client is playing on.</summary>
        internal static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;

            // On the machine being played on there is no "server" to read from, it is this machine itself,
            // which is also what routed messages say is the sender there.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();

            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        internal static void ApplyPackage(ZPackage package)
        {
            if (package == null) return;

            package.SetPos(0);
            string version = package.ReadString();
            ServerVersion = version;
            if (version != Version)
            {
                Plugin.Log.LogWarning(
                    "Server runs CysaRa " + version + " but this client runs " + Version +
                    ". Applying the settings it sent; update if anything looks wrong.");
            }

            // From here every setting on this machine is the host's, for as long as it is connected.
            RemoteSession = true;

            int count = package.ReadInt();
            int applied = 0;
            int unknown = 0;
            var asSent = new List<KeyValuePair<string, string>>();
            // Each package replaces the whole overridden list; differences from an earlier package
            // do not carry over.
            Overridden.Clear();
            OverriddenLocal.Clear();

            // A player setting the server does not send stays the player's own.
            foreach (var entry in Options) entry.ClearServerValue();

            for (int i = 0; i < count; i++)
            {
                string key = package.ReadString();
                string value = package.ReadString();
                asSent.Add(new KeyValuePair<string, string>(key, value));

                IPlayerOption option;
                if (OptionsByKey.TryGetValue(key, out option))
                {
                    option.ApplyServerValue(value);
                    continue;
                }

                ISyncedEntry synced;
                if (ByKey.TryGetValue(key, out synced))
                {
                    // Remember what this was before it is taken over, so a line in the log can say what it
                    // was instead of leaving the client to guess why the one it asked for is not the one
                    // that took effect.
                    string own = null;
                    // A local value that fails to serialize is treated as unknown, so the setting
                    // is taken over without an overridden line.
                    try { own = synced.SerializeLocal(); } catch (System.Exception) { own = null; }

                    synced.ApplyServerValue(value);
                    applied++;

                    // Ordinal comparison of the serialized strings: a value that only differs in
                    // case or format still counts as a difference.
                    if (own != null && !string.Equals(own, value, System.StringComparison.Ordinal))
                    {
                        Overridden.Add(key + ": the server says " + value + ", yours says " + own);
                        OverriddenLocal[key] = own;
                    }
                }
                else
                {
                    // Keys neither list knows are counted but otherwise dropped; they are still
                    // kept in the export as they were sent.
                    unknown++;
                }
            }

            UnrecognisedCount = unknown;
            LastServerExport.Write(version, asSent);

            // Decide again which of the player's own settings stay theirs.
            ApplyPersonal();

            Unconfirmed.Clear();
            foreach (var entry in Entries)
            {
                // A synced setting the package did not name keeps no server value, and is listed
                // as unconfirmed.
                if (!entry.HasServerValue) Unconfirmed.Add(ShortName(entry.Key));
            }

            NotifyChanged();

            Plugin.Log.LogInfo("Applied " + applied + " settings from the server" +
                (unknown > 0 ? " (" + unknown + " unrecognised, ignored)" : "") + ".");

            // Each of these three notices is given once per session; ClearServerValues resets the
            // flags on leaving.
            if (OptionsFollowServer && !_toldOptions)
            {
                _toldOptions = true;
                Plugin.Log.LogInfo(
                    "The server controls player options: " + (Options.Count - PersonalCount) + " of your own settings " +
                    "follow the server while you are connected" +
                    (PersonalCount > 0 ? ", and " + PersonalCount + " stay yours to choose" : "") + ".");
                CysaRa.Content.ServerSettingsNotice.TellOptions(Player.m_localPlayer);
            }

            if (Unconfirmed.Count > 0 && !_toldOlder)
            {
                _toldOlder = true;
                Plugin.Log.LogWarning(
                    "The server runs an older CysaRa, so " + Unconfirmed.Count +
                    " newer settings stay at vanilla: " + string.Join(", ", Unconfirmed.ToArray()) + ".");
                CysaRa.Content.ServerSettingsNotice.TellOlder(Player.m_localPlayer);
            }

            if (unknown > 0 && !_toldNewer)
            {
                _toldNewer = true;
                Plugin.Log.LogWarning(
                    "The server runs CysaRa " + version + " and this game runs " + Version +
                    ", so " + unknown + " of the server's settings are unknown here and what they do stays off " +
                    "for this player. Updating CysaRa to the server's version fixes it.");
                CysaRa.Content.ServerSettingsNotice.TellNewer(Player.m_localPlayer);
            }

            // The same differences as last time get one line rather than the whole list again.
            string groupKey = string.Join("|", Overridden.ToArray());
            if (Overridden.Count > 0 && groupKey == _overriddenSaid)
            {
                Plugin.Log.LogInfo(
                    "The same " + Overridden.Count +
                    " CysaRa setting(s) as before still differ from yours on this server, listed when you joined.");
            }
            else if (Overridden.Count > 0)
            {
                _overriddenSaid = groupKey;
                Plugin.Log.LogWarning(
                    "This server sets " + Overridden.Count + " CysaRa setting(s) differently from yours. " +
                    "On a server the host's settings are the ones in force and your own are ignored, so changing " +
                    "these in the launcher or the configuration manager will look like it does nothing until you leave. " +
                    "This is not another mod interfering.");
                foreach (var line in Overridden) Plugin.Log.LogWarning("  " + line);
            }
        }

        /// <summary>Pushes the server's settings out to everyone already connected.</summary>
        internal static void PushToEveryone()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;

            int peers = ZNet.instance.GetPeers().Count;
            // With nobody connected nothing is sent, and no log line is written.
            if (peers == 0) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, BuildPackage());
            Plugin.Log.LogInfo("Sent the new settings to " + peers + " connected player(s).");
        }

        internal static void ClearServerValues()
        {
            // Set true by any synced entry at all, so the revert line and change event only depend
            // on entries being registered, not on a session having run.
            bool wasRemote = false;
            foreach (var entry in Entries)
            {
                entry.ClearServerValue();
                wasRemote = true;
            }
            foreach (var entry in Options)
            {
                entry.ClearServerValue();
                // Personal marks are cleared too, so a player option's own value is the one in
                // force after leaving.
                entry.SetPersonal(false);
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

            if (wasRemote) Plugin.Log.LogInfo("Reverted to local CysaRa settings; your own values are in force again.");

            if (wasRemote) NotifyChanged();
        }

        /// <summary>Tells everything listening that the player changed a setting by hand.</summary>
        internal static void RaiseLocalChange()
        {
            NotifyChanged();
        }

        /// <summary>
        /// Whether what <see cref="RaiseLocalChange(ICollection{ConfigEntryBase})"/> started to tell the
        /// game has not all been said yet, because it is spreading what it tells across frames.
        /// </summary>
        internal static bool Pumping => _queue != null;

        /// <summary>
        /// Whether the setting named is one the current pass was asked to look at. Outside a pass over
        /// particular settings everything is.
        /// </summary>
        internal static bool Touches(ConfigEntryBase one)
        {
            // Outside a spread pass this is always true; inside one, a null entry never counts as
            // touched.
            return !_onlyTouched || (one != null && Touched.Contains(one));
        }

        private static bool _onlyTouched;

        /// <summary>Two settings that count towards one value: either of them is one the pass needs.</summary>
        internal static bool Touches(ConfigEntryBase one, ConfigEntryBase two)
        {
            return !_onlyTouched || (one != null && Touched.Contains(one)) || (two != null && Touched.Contains(two));
        }

        internal static bool Touches<T>(Synced<T> one) => Touches(one?.Entry);

        internal static bool Touches<T>(PlayerOption<T> one) => Touches(one?.Entry);

        /// <summary>
        /// Tells everything listening that the given settings changed, spread across frames by
        /// <see cref="Pump"/>. With nothing named, everything is told at once.
        /// </summary>
        internal static void RaiseLocalChange(ICollection<ConfigEntryBase> changed)
        {
            // With nothing named there is nothing to filter on, so every listener hears the change
            // at once.
            if (changed == null || changed.Count == 0)
            {
                NotifyChanged();
                return;
            }

            System.Action handlers = Changed;
            // With no listeners, the touched set is never filled and nothing is queued.
            if (handlers == null) return;

            foreach (var entry in changed)
            {
                if (entry != null) Touched.Add(entry);
            }

            // The time total starts over only for a fresh pass; a change arriving mid-pass
            // restarts the handler list but keeps counting the time already spent.
            if (_queue == null) _queueMs = 0d;
            // Every handler is queued again from the start, because one that already ran may not
            // have seen the settings added to the touched set.
            _queue = handlers.GetInvocationList();
            _queueAt = 0;
        }

        /// <summary>Tells as many listeners about a pending change as fit in this frame's budget.</summary>
        internal static void Pump()
        {
            System.Delegate[] queue = _queue;
            if (queue == null) return;

            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            bool timing = Timing.On;
            _onlyTouched = true;
            try
            {
                // The loop stops as soon as a new change replaces the queue, so handlers from a
                // superseded pass are never called against the new one.
                while (_queue == queue && _queueAt < queue.Length)
                {
                    // The index moves on before the call, so a handler that throws is not called
                    // again on the next frame.
                    System.Delegate handler = queue[_queueAt++];
                    long mark = timing ? Timing.Start() : 0L;
                    try
                    {
                        ((System.Action)handler).Invoke();
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " +
                            (handler.Method.DeclaringType?.Name ?? "something") + ": " + ex);
                    }
                    if (mark != 0L)
                        Timing.Stop(mark, (handler.Method.DeclaringType?.Name ?? "something") + "." + handler.Method.Name + " after a settings change");

                    // At least one handler runs each frame even if it alone takes longer than the
                    // budget, so a pass always finishes.
                    if (Timing.Since(started) >= SpreadBudgetMs) break;
                }
            }
            finally
            {
                // Reset in finally so an unexpected throw cannot leave every later full
                // notification limited to the touched settings.
                _onlyTouched = false;
            }

            // A change raised from inside a handler replaced the queue; the new pass owns the
            // timing and the touched set, so this one stops here.
            if (_queue != queue) return;

            _queueMs += Timing.Since(started);
            if (_queueAt < queue.Length) return;

            _queue = null;
            int touched = Touched.Count;
            Touched.Clear();
            if (timing)
            {
                Plugin.Log.LogInfo("Timing: " + touched + " setting(s) changed, so " + queue.Length +
                    " parts of CysaRa re-applied them in " + System.Math.Round(_queueMs) +
                    " ms, spread over frames so no single frame waits on them all.");
            }
        }

        private static void NotifyChanged()
        {
            // A full notification covers whatever a spread pass still had to say, so the pending
            // pass and its touched set are dropped.
            if (_queue != null)
            {
                _queue = null;
                Touched.Clear();
            }

            // A full notification inside a spread pass must reach every setting, so the filter is
            // lifted and put back after.
            bool wasOnlyTouched = _onlyTouched;
            _onlyTouched = false;
            try
            {
                NotifyAll();
            }
            finally
            {
                _onlyTouched = wasOnlyTouched;
            }
        }

        private static void NotifyAll()
        {
            System.Action handlers = Changed;
            if (handlers == null) return;

            if (!Timing.On)
            {
                foreach (System.Delegate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        ((System.Action)handler).Invoke();
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("Error re-applying settings in " +
                            (handler.Method.DeclaringType?.Name ?? "something") + ": " + ex);
                    }
                }
                return;
            }

            long started = Timing.Start();
            foreach (System.Delegate handler in handlers.GetInvocationList())
            {
                long mark = Timing.Start();
                try
                {
                    ((System.Action)handler).Invoke();
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("Error re-applying settings: " + ex);
                }
                Timing.Stop(mark, (handler.Method.DeclaringType?.Name ?? "something") + "." + handler.Method.Name + " after a settings change");
            }

            Plugin.Log.LogInfo("Timing: settings changed, so " + handlers.GetInvocationList().Length +
                " parts of CysaRa re-applied them in " + System.Math.Round(Timing.Since(started)) + " ms.");
        }

        private static readonly List<IPlayerOption> Options = new List<IPlayerOption>();
        private static readonly Dictionary<string, IPlayerOption> OptionsByKey =
            new Dictionary<string, IPlayerOption>(System.StringComparer.Ordinal);

        /// <summary>Registers a setting that each player keeps for themselves.</summary>
        internal static PlayerOption<T> RegisterOption<T>(ConfigEntry<T> entry, T vanilla)
        {
            var option = new PlayerOption<T>(entry, vanilla);
            Options.Add(option);
            OptionsByKey[((IPlayerOption)option).Key] = option;
            return option;
        }

        /// <summary>A setting that lets each player choose how their game looks or behaves, not what the game is.</summary>
        internal interface IPlayerOption
        {
            string Key { get; }
            string SerializeLocal();
            string SerializeEffective();
            string SerializeVanilla();
            void ApplyServerValue(string raw);
            void ClearServerValue();

            /// <summary>
            /// Whether what this player set still rules this setting on a server that controls player
            /// options, or whether the server's value applies.
            /// </summary>
            void SetPersonal(bool on);

            /// <summary>What a server hands every connected player of this game: the host's own setting.</summary>
            string SerializeShared();

            bool Held { get; }
            void SetHeld(bool on);
        }

        private static readonly List<ISyncedEntry> Entries = new List<ISyncedEntry>();
        private static readonly Dictionary<string, ISyncedEntry> ByKey =
            new Dictionary<string, ISyncedEntry>(System.StringComparer.Ordinal);

        private static readonly List<string> Overridden = new List<string>();

        /// <summary>
        /// What each setting the server overrode held in this machine's file before the server's value
        /// replaced it.
        /// </summary>
        private static readonly Dictionary<string, string> OverriddenLocal =
            new Dictionary<string, string>(System.StringComparer.Ordinal);
        private static readonly List<string> Unconfirmed = new List<string>();

        /// <summary>The settings the pass spread across frames was asked to look at.</summary>
        private static readonly HashSet<ConfigEntryBase> Touched = new HashSet<ConfigEntryBase>();

        /// <summary>A setting the server decides for everyone, as the configuration manager edits it.</summary>
        internal interface ISyncedEntry
        {
            string Key { get; }
            bool HasServerValue { get; }
            string SerializeLocal();
            string SerializeEffective();
            string SerializeInUse();
            string SerializeVanilla();
            bool SetLocalToVanilla();
            void ApplyServerValue(string raw);
            void ClearServerValue();
            void SetStepAside(bool on, bool local);
            bool Held { get; }
            void SetHeld(bool on);
        }
    }
}
