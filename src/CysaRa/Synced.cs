using BepInEx.Configuration;
using Jotunn.Utils;

namespace CysaRa
{
    /// <summary>
    /// One config entry, reading the effective value: the server value when one is in
    /// force, the vanilla value in a remote session or while held, the default while
    /// stepped aside, otherwise the local value. What you wrote is always LocalValue.
    /// </summary>
    public sealed class Synced<T> : ConfigSync.ISyncedEntry
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _vanilla;
        private T _serverValue;
        private bool _hasServerValue;
        // held: kept at the vanilla value (set by ConfigSync only).
        // steppedAside: the entry reads its default instead of the local setting.
        // asideHereOnly: stepped aside on this machine alone.
        private bool _held;
        private bool _steppedAside;
        private bool _asideHereOnly;

        public T Value
        {
            get
            {
                // Stepping aside on this machine alone outranks even a server value, so a local
                // step-aside still reads the default in a server session.
                if (_steppedAside && _asideHereOnly) return (T)_entry.DefaultValue;
                // A server value wins over every remaining state, held included.
                if (_hasServerValue) return _serverValue;
                // In a remote session without a server value the local setting is never used; the
                // vanilla value stands in.
                if (ConfigSync.RemoteSession) return _vanilla;
                if (_held) return _vanilla;
                if (_steppedAside) return (T)_entry.DefaultValue;
                return _entry.Value;
            }
        }

        /// <summary>The player's own persistent setting (also used for server pushes).</summary>
        public T LocalValue => _entry.Value;

        /// <summary>The entry behind this value, for listening to its own setting changing.</summary>
        internal ConfigEntryBase Entry => _entry;

        /// <summary>The vanilla game's value, for showing and resetting.</summary>
        public T VanillaValue => _vanilla;

        /// <summary>True while a server value is in force for this session.</summary>
        public bool IsServerControlled => _hasServerValue;

        /// <summary>Whether this entry is stepped aside to its default right now.</summary>
        public bool IsSteppedAside => _steppedAside;

        /// <summary>Whether this entry is held at the vanilla value now.</summary>
        public bool IsHeld => _held;

        string ConfigSync.ISyncedEntry.Key => _entry.Definition.Section + "/" + _entry.Definition.Key;
        bool ConfigSync.ISyncedEntry.HasServerValue => _hasServerValue;

        internal Synced(ConfigEntry<T> entry, T vanilla)
        {
            _entry = entry;
            _vanilla = vanilla;
        }

        public static implicit operator T(Synced<T> s) => s.Value;

        string ConfigSync.ISyncedEntry.SerializeLocal() =>
            TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));

        /// <summary>
        /// Mirrors Value except for stepping aside: what is sent as effective ignores it.
        /// </summary>
        string ConfigSync.ISyncedEntry.SerializeEffective() =>
            TomlTypeConverter.ConvertToString(_hasServerValue ? _serverValue : ConfigSync.RemoteSession || _held ? _vanilla : _entry.Value, typeof(T));

        /// <summary>
        /// What this machine uses of its own, ignoring any server value; a local-only step-aside is
        /// not shared, so it falls through to the local value.
        /// </summary>
        string ConfigSync.ISyncedEntry.SerializeInUse() =>
            TomlTypeConverter.ConvertToString(
                (_held ? _vanilla : (_steppedAside && !_asideHereOnly) ? (T)_entry.DefaultValue : _entry.Value), typeof(T));

        string ConfigSync.ISyncedEntry.SerializeVanilla() =>
            TomlTypeConverter.ConvertToString(_vanilla, typeof(T));

        bool ConfigSync.ISyncedEntry.SetLocalToVanilla()
        {
            // Compares the serialized text before and after, so the result is true only when the
            // stored setting actually changed.
            var old = TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));
            _entry.Value = _vanilla;
            return old != TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));
        }

        void ConfigSync.ISyncedEntry.ApplyServerValue(string raw)
        {
            try
            {
                // On a value that will not parse, any earlier server value stays in force, since
                // the flag is only set after a successful read.
                _serverValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
                _hasServerValue = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Could not read server value '{raw}' for {((ConfigSync.ISyncedEntry)this).Key}: {ex.Message}");
            }
        }

        bool ConfigSync.ISyncedEntry.Held => _held;
        object ConfigSync.ISyncedEntry.InForce => Value;

        void ConfigSync.ISyncedEntry.SetHeld(bool on) => _held = on;

        void ConfigSync.ISyncedEntry.SetStepAside(bool on, bool local)
        {
            _steppedAside = on;
            // The local flag is cleared whenever stepping aside is turned off, so a later
            // step-aside without it is never local by accident.
            _asideHereOnly = on && local;
        }

        void ConfigSync.ISyncedEntry.ClearServerValue()
        {
            _hasServerValue = false;
            // Resets the stored value too, so no stale server value lingers behind the flag.
            _serverValue = default;
        }
    }
}
