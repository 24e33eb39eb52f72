using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CysaRa.Api
{
    /// <summary>
    /// The bindings an add-on adds on its own config file, written through the
    /// same machinery CysaRa's own settings stand on. A binding on
    /// cysara.cfg is refused here - that file belongs to CysaRa.
    /// </summary>
    public static class SettingsApi
    {
        /// <summary>True once the player is on someone else's server.</summary>
        public static bool OnRemoteServer => ConfigSync.RemoteSession;

        /// <summary>The player's own admin rights on this server as CysaRa sees them.</summary>
        public static bool LocalIsAdmin => Content.AdminPanel.LocalAdmin();

        /// <summary>A setting changed, whether this machine or some other did it.</summary>
        public static event Action Changed { add => ConfigSync.Changed += value; remove => ConfigSync.Changed -= value; }

        /// <summary>
        /// Binds a setting the server sends out and keeps on every machine.
        /// </summary>
        public static Synced<T> Bind<T>(ConfigFile file, string section, string key, T value, string description)
        {
            Check(file, section, key);
            // The value a setting falls back to in vanilla play is worked out from the default it
            // is bound with.
            return ConfigSync.Register(file.Bind(section, key, value, description), Vanilla(value, null));
        }

        /// <summary>
        /// Binds a range-checked setting, the slider BepInEx's Configuration
        /// Manager draws for it and the clamp that holds whatever a player types to
        /// the same range.
        /// </summary>
        public static Synced<T> Range<T>(ConfigFile file, string section, string key, T value, T min, T max, string description)
            where T : IComparable
        {
            Check(file, section, key);
            return ConfigSync.Register(
                file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<T>(min, max))),
                Vanilla(value, null));
        }

        /// <summary>
        /// Binds a setting that takes one of a named list of values, nothing
        /// outside it. The default value ought to be among <paramref name="options"/>.
        /// </summary>
        public static Synced<string> Choice(ConfigFile file, string section, string key, string value, string[] options, string description)
        {
            Check(file, section, key);
            return ConfigSync.Register(
                file.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueList<string>(options))),
                Vanilla(value, options));
        }

        // The game's own value of a setting: false for a switch, Off before
        // Vanilla among named values, else the first one listed, and otherwise
        // the value the setting defaults to.
        private static T Vanilla<T>(T value, string[] options)
        {
            // Every switch counts as off in vanilla play, whatever its default.
            if (typeof(T) == typeof(bool)) return (T)(object)false;
            if (options != null && options.Length > 0)
            {
                // Off is preferred to Vanilla, then the first option; for options
                // {"Low","Vanilla","Off"} it is Off.
                string vanilla = Array.Find(options, o => o == "Off") ?? Array.Find(options, o => o == "Vanilla") ?? options[0];
                return (T)(object)vanilla;
            }
            return value;
        }

        /// <summary>
        /// Binds a setting each player keeps for themselves.
        /// </summary>
        public static PlayerOption<T> Option<T>(ConfigFile file, string section, string key, T value, string description)
        {
            Check(file, section, key);
            return ConfigSync.RegisterOption(file.Bind(section, key, value, description), value);
        }

        /// <summary>
        /// True when the given peer is one of the server's admins, the server's own
        /// peer included. False without a network.
        /// </summary>
        public static bool IsAdmin(long peer)
        {
            if (ZNet.instance == null) return false;
            // The server's own peer is an admin without an entry in the admin list.
            if (ZNet.instance.IsServer() && peer == ZNet.GetUID()) return true;
            return Content.AdminPanel.IsAdmin(peer);
        }

        /// <summary>
        /// Adds a group of this add-on's own settings to the admin's page, titled by
        /// a language token. A repeat of the same id replaces.
        /// </summary>
        public static void AddPanelGroup(string id, string titleToken, IEnumerable<string> settingKeys)
        {
            if (MidgardApi.Active) Content.AdminPanel.AddGroup(id, Content.ApiBars.KeyOf(titleToken), settingKeys);
        }

        /// <summary>
        /// Adds the name and description a setting shows with in a language.
        /// </summary>
        public static void AddSettingWords(string language, string settingKey, string name, string description)
        {
            if (MidgardApi.Active) SettingWords.Add(language, settingKey, name, description);
        }

        internal static void Flush()
        {
            // Many setting changes within one frame cause one broadcast.
            if (!_dirty) return;
            // Cleared before raising so a change made in a handler is sent on the next frame.
            _dirty = false;
            ConfigSync.RaiseLocalChange();
            // On the server a change is pushed out to every client.
            if (ZNet.instance != null && ZNet.instance.IsServer()) ConfigSync.PushToEveryone();
        }

        private static bool _dirty;

        private static readonly HashSet<ConfigFile> Watched = new HashSet<ConfigFile>();

        private static void Check(ConfigFile file, string section, string key)
        {
            if (!MidgardApi.Active)
                throw new InvalidOperationException("Register with MidgardApi.Register before binding settings through CysaRa.");
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
                throw new ArgumentException("A setting needs a section and a key.");
            // Sections that begin with a digit are CysaRa's own.
            if (char.IsDigit(section[0])) throw new ArgumentException("An add-on section cannot start with a digit, those belong to CysaRa: " + section);
            // Compared by reference to CysaRa's own config file.
            if (file == Plugin.Settings)
                throw new ArgumentException("An add-on binds its settings on its own config file, not on cysara.cfg.");
            // A key already bound as a synced setting or as a player option, by any add-on, is
            // refused.
            if (ConfigSync.IsSynced(section + "/" + key) || ConfigSync.IsOption(section + "/" + key))
                throw new ArgumentException("This setting is already bound: " + section + "/" + key);
            // Each file gets one handler, however many settings are bound on it.
            if (Watched.Add(file)) file.SettingChanged += (sender, args) => _dirty = true;
        }
    }
}
