using System;
using BepInEx.Configuration;

namespace CysaRa
{
    /// <summary>
    /// A config value that follows the server when there is one.
    /// Read it like any other value (<c>Config.X.Value</c> gives the effective
    /// value). On a dedicated server, or in a world you host, it follows your
    /// own config file.
    /// </summary>
    public sealed class Synced<T> : ConfigSync.ISyncedEntry
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _vanilla;
        private T _serverValue;
        private bool _hasServerValue;
        // steppedAside: "Use vanilla" is on; asideHereOnly: it applies to this world only.
        private bool _steppedAside;
        private bool _asideHereOnly;
        private bool _held;

        public T Value
        {
            // Order decides which source wins: a world-only step-aside beats the server, the
            // server beats a remote session and a hold, and a hold beats a plain step-aside.
            // Moving a test changes which value the game sees.
            get
            {
                // Stepped aside for this world only: the entry's default, even over the server's value.
                if (_steppedAside && _asideHereOnly) return (T)_entry.DefaultValue;
                if (_hasServerValue) return _serverValue;
                // Connected to a remote server that has not sent this key: the vanilla value,
                // never your own file.
                if (ConfigSync.RemoteSession) return _vanilla;
                if (_held) return _vanilla;
                if (_steppedAside) return (T)_entry.DefaultValue;
                return _entry.Value;
            }
        }

        /// <summary>
        /// The value in your own config file, whether the server overrode it or not.
        /// </summary>
        public T LocalValue => _entry.Value;

        /// <summary>The underlying entry, for code that needs the binding itself.</summary>
        internal ConfigEntryBase Entry => _entry;

        public T VanillaValue => _vanilla;
        public bool IsServerControlled => _hasServerValue;
        /// <summary>True when "Use vanilla" is on for this value.</summary>
        public bool IsSteppedAside => _steppedAside;
        public bool IsHeld => _held;

        string ConfigSync.ISyncedEntry.Key => _entry.Definition.Section + "/" + _entry.Definition.Key;
        bool ConfigSync.ISyncedEntry.HasServerValue => _hasServerValue;

        internal Synced(ConfigEntry<T> entry, T vanilla)
        {
            _entry = entry;
            _vanilla = vanilla;
        }

        /// <summary>Works anywhere T does: <c>int x = Config.X;</c></summary>
        public static implicit operator T(Synced<T> s) => s.Value;

        /// <summary>
        /// Values cross as TOML strings so every T travels the same way; the server side sends
        /// these and the client parses them in ApplyServerValue.
        /// </summary>
        string ConfigSync.ISyncedEntry.SerializeLocal() => TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));

        /// <summary>
        /// The value the game sees, ignoring step-aside, so a host shares its real setting rather
        /// than a per-world choice.
        /// </summary>
        string ConfigSync.ISyncedEntry.SerializeEffective() =>
            TomlTypeConverter.ConvertToString(_hasServerValue ? _serverValue : (ConfigSync.RemoteSession || _held ? _vanilla : _entry.Value), typeof(T));

        /// <summary>
        /// What this machine itself uses: a hold gives vanilla, a step-aside for all worlds gives
        /// the default, a world-only one does not count here.
        /// </summary>
        string ConfigSync.ISyncedEntry.SerializeInUse() =>
            TomlTypeConverter.ConvertToString(_held ? _vanilla : (_steppedAside && !_asideHereOnly ? (T)_entry.DefaultValue : _entry.Value), typeof(T));

        string ConfigSync.ISyncedEntry.SerializeVanilla() => TomlTypeConverter.ConvertToString(_vanilla, typeof(T));

        // Writes the vanilla value into the config file. True only when the file changed.
        bool ConfigSync.ISyncedEntry.SetLocalToVanilla()
        {
            var before = TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));
            _entry.Value = _vanilla;
            // Compared as TOML text, so values that print alike count as unchanged even when T has
            // no useful Equals.
            return !string.Equals(before, TomlTypeConverter.ConvertToString(_entry.Value, typeof(T)), StringComparison.Ordinal);
        }

        void ConfigSync.ISyncedEntry.ApplyServerValue(string raw)
        {
            try
            {
                // On a parse failure both fields stay as they were, so an earlier server value, if
                // any, is kept.
                _serverValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
                _hasServerValue = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read server value '{raw}' for {((ConfigSync.ISyncedEntry)this).Key}: {e.Message}");
            }
        }

        bool ConfigSync.ISyncedEntry.Held => _held;

        void ConfigSync.ISyncedEntry.SetHeld(bool on) => _held = on;

        void ConfigSync.ISyncedEntry.SetStepAside(bool on, bool local)
        {
            _steppedAside = on;
            // A world-only step-aside can only be set together with stepping aside; turning it off
            // clears both.
            _asideHereOnly = on && local;
        }

        void ConfigSync.ISyncedEntry.ClearServerValue()
        {
            _hasServerValue = false;
            // Reset to default so a later reconnect never shows the previous server's value.
            _serverValue = default(T);
        }
    }
}
