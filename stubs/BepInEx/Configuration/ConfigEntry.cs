// The loader's stand-in, configuration (working): ConfigEntry<T>, a bound setting holding a value of type T.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after the value changed (by code, a reload or a read from the file), after which the file may be saved.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                try
                {
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception error)
                {
                    ConfigFile.Log.LogError("A SettingChanged handler of " + Definition + " failed: " + error);
                }
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }
}
