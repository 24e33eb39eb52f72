// The loader's stand-in, configuration (working): ConfigDefinition, the section and key that name a setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx forbids =, line feed, tab, backslash, double quote, single quote and square
        /// brackets. This stub also forbids carriage return and a leading #, but it lets backslash
        /// and both quote marks through.
        /// </summary>
        private static readonly char[] InvalidCharacters = { '=', '\n', '\r', '\t', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return !ReferenceEquals(other, null) && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked
            {
                return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
            }
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;

        private static void CheckName(string value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            if (value.Trim().Length != value.Length)
            {
                throw new ArgumentException("Cannot start or end with whitespace: \"" + value + "\"", name);
            }
            if (value.IndexOfAny(InvalidCharacters) >= 0 || value.StartsWith("#", StringComparison.Ordinal))
            {
                throw new ArgumentException("Cannot contain any of = [ ] or a line break or tab: \"" + value + "\"", name);
            }
        }
    }
}
