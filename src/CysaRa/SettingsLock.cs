// The settings lock: every setting's value kept in a file beside cysara.cfg, so an update cannot move what the player had.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace CysaRa
{
    /// <summary>
    /// With "Lock settings between updates" on, the value of every setting is written to a lock
    /// file beside the config, and kept up with each change. A setting the config file does not
    /// hold when it is read, one an update added or one the file lost, would start at its
    /// default; where the lock has a value for it, it starts at that value instead.
    /// </summary>
    internal static class SettingsLock
    {
        /// <summary>The lock file of a config: "cysara.cfg" is locked in "cysara.lock.txt".</summary>
        internal static string PathFor(ConfigFile config)
        {
            string file = config.ConfigFilePath;
            return Path.Combine(Path.GetDirectoryName(file) ?? "", Path.GetFileNameWithoutExtension(file) + ".lock.txt");
        }

        /// <summary>Writes every setting's value to the lock file; returns how many.</summary>
        internal static int Write(ConfigFile config)
        {
            if (config == null)
            {
                return 0;
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
            {
                string value = entry.Value.GetSerializedValue() ?? "";
                lines.Add(entry.Key.Section + "/" + entry.Key.Key + "=" + value.Replace("\r", "").Replace("\n", "\\n"));
            }
            try
            {
                File.WriteAllLines(PathFor(config), lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings lock: could not write the lock file: " + e.Message);
                return 0;
            }
            return lines.Count;
        }

        /// <summary>After a change: the lock takes the new values while it is on, and its file goes when it is off.</summary>
        internal static void Follow(ConfigFile config)
        {
            if (config == null)
            {
                return;
            }
            if (Plugin.LockSettings != null && Plugin.LockSettings.LocalValue)
            {
                Write(config);
                return;
            }
            string path = PathFor(config);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>On reading the config: every setting it did not hold takes the value the lock kept for it.</summary>
        internal static void ApplyOnLoad(ConfigFile config, HashSet<string> onDisk)
        {
            if (config == null || Plugin.LockSettings == null || !Plugin.LockSettings.LocalValue)
            {
                return;
            }
            string path = PathFor(config);
            if (!File.Exists(path))
            {
                Write(config);
                return;
            }
            Dictionary<string, string> locked = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        locked[line.Substring(0, split)] = line.Substring(split + 1).Replace("\\n", "\n");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings lock: could not read the lock file, so new settings keep their defaults: " + e.Message);
                return;
            }
            List<string> held = new List<string>();
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
                {
                    string key = entry.Key.Section + "/" + entry.Key.Key;
                    if ((onDisk != null && onDisk.Contains(key)) || !locked.TryGetValue(key, out string value)
                        || value == entry.Value.GetSerializedValue())
                    {
                        continue;
                    }
                    try
                    {
                        entry.Value.SetSerializedValue(value);
                        held.Add(key);
                    }
                    catch (Exception)
                    {
                        // A value that no longer reads for its setting leaves the default standing.
                    }
                }
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }
            if (held.Count > 0)
            {
                config.Save();
                Plugin.Log.LogInfo("Settings lock: " + held.Count + " setting(s) cysara.cfg did not hold took the values the lock kept: "
                    + string.Join(", ", held.ToArray()) + ".");
            }
        }
    }
}
