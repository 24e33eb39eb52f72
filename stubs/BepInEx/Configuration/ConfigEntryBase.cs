// The loader's stand-in, configuration (working): ConfigEntryBase, one bound setting of a config file, typed or boxed.
using System;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !Description.AcceptableValues.ValueType.IsAssignableFrom(SettingType))
            {
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType.Name + ", not " + SettingType.Name + ".", nameof(configDescription));
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Reads the value from its text; text that cannot be read leaves the value as it was (and says so in the log).</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                // BepInEx parses the text every time and has no such early return. Here, text that
                // already matches the current value leaves a value with more precision than its
                // written form as it is.
                if (string.Equals(GetSerializedValue(), value, StringComparison.Ordinal))
                {
                    // Already holds what the text says (a value written with less precision than it has stays as it is).
                    return;
                }
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception error)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + error.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        internal T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
            {
                return (T)Description.AcceptableValues.Clamp(value);
            }
            return value;
        }

        internal void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the "## description", "# Setting type", "# Default value" and acceptable values comment lines.</summary>
        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    // This stub builds the example from the first two nonzero values of the enum
                    // itself, where BepInEx prints a fixed example.
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. " + string.Join(", ", Enum.GetValues(SettingType).Cast<object>().Where(flag => Convert.ToInt64(flag) != 0).Take(2).Select(flag => flag.ToString())) + ")");
                }
            }
        }
    }
}
