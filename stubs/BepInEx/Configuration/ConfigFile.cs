// The loader's stand-in, configuration (working): ConfigFile, the settings of one .cfg text file, bound, read back and saved.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _ownerMetadata;
        private bool _reloading;
        private bool _binding;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every change of a setting's value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public event EventHandler ConfigReloaded;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries[key];
                }
            }
        }

        ConfigEntryBase IDictionary<ConfigDefinition, ConfigEntryBase>.this[ConfigDefinition key]
        {
            get => this[key];
            set => throw new NotSupportedException("Settings are added to a config file by binding them.");
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        /// <summary>The definitions of the bound settings, as a copy (safe to change settings while going through it).</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries.Keys.ToList();
                }
            }
        }

        ICollection<ConfigEntryBase> IDictionary<ConfigDefinition, ConfigEntryBase>.Values
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries.Values.ToList();
                }
            }
        }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.IsReadOnly => false;

        public int Count
        {
            get
            {
                lock (_ioLock)
                {
                    return _entries.Count;
                }
            }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                return _entries.ContainsKey(key);
            }
        }

        bool IDictionary<ConfigDefinition, ConfigEntryBase>.TryGetValue(ConfigDefinition key, out ConfigEntryBase value)
        {
            lock (_ioLock)
            {
                return _entries.TryGetValue(key, out value);
            }
        }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock)
            {
                return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item);
            }
        }

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (_ioLock)
            {
                ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, arrayIndex);
            }
        }

        void IDictionary<ConfigDefinition, ConfigEntryBase>.Add(ConfigDefinition key, ConfigEntryBase value)
        {
            throw new NotSupportedException("Settings are added to a config file by binding them.");
        }

        void ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            throw new NotSupportedException("Settings are added to a config file by binding them.");
        }

        bool ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>.Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock)
            {
                return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Remove(item);
            }
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                ConfigEntryBase found;
                if (_entries.TryGetValue(configDefinition, out found))
                {
                    entry = (ConfigEntry<T>)found;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        /// <summary>Takes a setting out of the file (its value is written no more).</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                return _entries.Remove(key);
            }
        }

        public void Clear()
        {
            lock (_ioLock)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// This overload is private in this stub, so callers bind only by section and key strings;
        /// BepInEx makes the ConfigDefinition overload public.
        /// </summary>
        private ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (configDefinition == null)
            {
                throw new ArgumentNullException(nameof(configDefinition));
            }
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: " + string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(type => type.Name).ToArray()) + " and enums");
            }
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(configDefinition, out existing))
                {
                    if (existing is ConfigEntry<T> typed)
                    {
                        return typed;
                    }
                    // A setting already bound with another type gives an ArgumentException here,
                    // where BepInEx casts the existing entry and so throws InvalidCastException.
                    throw new ArgumentException("The setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                string saved;
                // While the saved text is applied, _binding stops this stub from raising the
                // file's SettingChanged and from saving. BepInEx applies the text through the
                // ordinary setter, so there the file-level event and a save can run during a bind.
                if (_orphanedEntries.TryGetValue(configDefinition, out saved))
                {
                    // What the file holds wins over the default, quietly: no one has changed anything yet.
                    _binding = true;
                    try
                    {
                        entry.SetSerializedValue(saved);
                    }
                    finally
                    {
                        _binding = false;
                    }
                    _orphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Reads the file again: bound settings take the values it holds (raising SettingChanged where one changed),
        /// settings it leaves out keep theirs, and lines for settings not bound are kept to be written back.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                string[] lines = File.ReadAllLines(ConfigFilePath);
                _orphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string section = "";
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals <= 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, equals).Trim();
                        string value = line.Substring(equals + 1).Trim();
                        ConfigDefinition definition;
                        try
                        {
                            definition = new ConfigDefinition(section, key);
                        }
                        catch (ArgumentException)
                        {
                            // Lines whose section or key ConfigDefinition rejects are skipped
                            // here, where BepInEx lets that exception end the reload.
                            continue;
                        }
                        ConfigEntryBase entry;
                        if (_entries.TryGetValue(definition, out entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            _orphanedEntries[definition] = value;
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the file: a header naming the plug-in, then each section ([Section], sorted by name) with its settings
        /// (sorted by key), each under its "## " description and "# Setting type", "# Default value" and acceptable
        /// values lines, as "key = value"; lines for settings not bound are written back as they were read.
        /// </summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // This stub sorts both sections and keys ordinally. BepInEx orders only the
                // sections, with the default string comparison, and writes the keys of each
                // section with bound settings first, then unbound ones.
                var sections = new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.Ordinal);
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphanedEntries)
                {
                    SectionOf(sections, orphan.Key.Section)[orphan.Key.Key] = orphan.Value;
                }
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in _entries)
                {
                    SectionOf(sections, entry.Key.Section)[entry.Key.Key] = entry.Value;
                }
                var writer = new StringWriter();
                // Lines end with a bare line feed here, where BepInEx writes through a
                // StreamWriter with its default line ending.
                writer.NewLine = "\n";
                if (_ownerMetadata != null)
                {
                    writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                    writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                    writer.WriteLine();
                }
                foreach (KeyValuePair<string, SortedDictionary<string, object>> section in sections)
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (KeyValuePair<string, object> setting in section.Value)
                    {
                        writer.WriteLine();
                        if (setting.Value is ConfigEntryBase entry)
                        {
                            entry.WriteDescription(writer);
                            writer.WriteLine(setting.Key + " = " + entry.GetSerializedValue());
                        }
                        else
                        {
                            writer.WriteLine(setting.Key + " = " + setting.Value);
                        }
                    }
                    writer.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock)
            {
                return _entries.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null)
            {
                throw new ArgumentNullException(nameof(changedEntry));
            }
            if (_binding)
            {
                return;
            }
            try
            {
                // This stub calls all handlers in one guarded invoke, so a handler that throws
                // stops the ones after it. BepInEx calls each handler inside its own try.
                SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            }
            catch (Exception error)
            {
                Log.LogError("A SettingChanged handler of " + Path.GetFileName(ConfigFilePath) + " failed on " + changedEntry.Definition + ": " + error);
            }
            if (!_reloading && SaveOnConfigSet)
            {
                Save();
            }
        }

        private static SortedDictionary<string, object> SectionOf(SortedDictionary<string, SortedDictionary<string, object>> sections, string name)
        {
            SortedDictionary<string, object> section;
            if (!sections.TryGetValue(name, out section))
            {
                section = new SortedDictionary<string, object>(StringComparer.Ordinal);
                sections[name] = section;
            }
            return section;
        }
    }
}
