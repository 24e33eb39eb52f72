/*
 * Wraps a config entry so that reading it gives whichever value is in force. While options follow
 * the server and the player has not made this option personal, that is the server's value, or
 * vanilla if the server sent none. A held option reads as vanilla when there is no remote session,
 * and in every other case the player's own entry is read. ConfigSync drives the option through
 * IPlayerOption, setting the server value and the personal and held flags and reading the option's
 * values as TOML text.
 */
using System;
using BepInEx.Configuration;

namespace CysaRa
{
    // A player option: while options follow the server it reads the server's
    // value (or the vanilla default when the server sent none), unless the
    // player chose this one for themselves.
    public sealed class PlayerOption<T> : ConfigSync.IPlayerOption
    {
        readonly ConfigEntry<T> _entry;
        readonly T _vanilla;
        T _serverValue;
        bool _hasServerValue;
        bool _personal;
        bool _held;

        internal PlayerOption(ConfigEntry<T> entry, T vanilla)
        {
            _entry = entry;
            _vanilla = vanilla;
        }

        public T Value
        {
            get
            {
                // Personal takes precedence over following the server. For example, if the server
                // sent 5, the player has 2 and the option is personal, this returns 2.
                if (ConfigSync.OptionsFollowServer && !_personal)
                    return _hasServerValue ? _serverValue : _vanilla;
                // A held option plays as vanilla when not connected to a server.
                if (_held && !ConfigSync.RemoteSession)
                    return _vanilla;
                return _entry.Value;
            }
            // Writes always go to the local entry, so while the option follows the server, setting
            // a value does not change what Value returns.
            set => _entry.Value = value;
        }

        public T LocalValue => _entry.Value;

        public bool FollowsServer => ConfigSync.OptionsFollowServer && !_personal;

        public bool Personal => _personal && ConfigSync.OptionsFollowServer;

        public bool IsHeld => _held;

        internal bool Aside => StepAside.IsAside(_entry.Definition.Section + "/" + _entry.Definition.Key);

        public ConfigEntry<T> Entry => _entry;

        public static implicit operator T(PlayerOption<T> o) => o.Value;

        string ConfigSync.IPlayerOption.Key => _entry.Definition.Section + "/" + _entry.Definition.Key;

        string ConfigSync.IPlayerOption.SerializeLocal() =>
            TomlTypeConverter.ConvertToString(_entry.Value, typeof(T));

        /// <summary>
        /// A held option shares vanilla in place of the player's own value.
        /// </summary>
        string ConfigSync.IPlayerOption.SerializeShared() =>
            TomlTypeConverter.ConvertToString(_held ? _vanilla : _entry.Value, typeof(T));

        bool ConfigSync.IPlayerOption.Held => _held;

        void ConfigSync.IPlayerOption.SetHeld(bool on) => _held = on;

        object ConfigSync.IPlayerOption.InForce => Value;

        string ConfigSync.IPlayerOption.SerializeEffective() =>
            TomlTypeConverter.ConvertToString(Value, typeof(T));

        string ConfigSync.IPlayerOption.SerializeVanilla() =>
            TomlTypeConverter.ConvertToString(_vanilla, typeof(T));

        void ConfigSync.IPlayerOption.ApplyServerValue(string raw)
        {
            try
            {
                // If conversion throws, the earlier server value and its flag stay unchanged.
                _serverValue = (T)TomlTypeConverter.ConvertToValue(raw, typeof(T));
                _hasServerValue = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read server value '" + raw + "' for " + ((ConfigSync.IPlayerOption)this).Key + ": " + e.Message);
            }
        }

        void ConfigSync.IPlayerOption.SetPersonal(bool on) => _personal = on;

        void ConfigSync.IPlayerOption.ClearServerValue()
        {
            _hasServerValue = false;
            // Once this is cleared, Value gives vanilla while the option follows the server.
            _serverValue = default(T);
        }
    }
}
