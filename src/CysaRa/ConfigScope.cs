using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CysaRa
{
    /// <summary>
    /// Marks each setting in cysara.cfg as a server setting, a player option that
    /// follows the server while connected, a key, or one of yours, by putting that at the
    /// front of its description.
    /// </summary>
    internal static class ConfigScope
    {
        internal const string ServerTag = "[Server] ";
        internal const string OptionTag = "[Yours, follows the server while connected] ";
        internal const string KeyTag = "[Key, yours] ";
        internal const string YoursTag = "[Yours] ";

        /// <summary>
        /// The mark a setting carries: [Server] for a setting the server syncs, the option
        /// mark for a player option, the key mark for a keyboard shortcut or key code, and
        /// [Yours] for everything else.
        /// </summary>
        internal static string TagFor(ConfigEntryBase entry)
        {
            string key = entry.Definition.Section + "/" + entry.Definition.Key;
            // Synced is checked before option, so a key in both lists is marked as a server
            // setting.
            if (ConfigSync.IsSynced(key)) return ServerTag;
            if (ConfigSync.IsOption(key)) return OptionTag;
            if (entry.SettingType == typeof(KeyboardShortcut) || entry.SettingType == typeof(UnityEngine.KeyCode)) return KeyTag;
            return YoursTag;
        }
        /// <summary>
        /// The description has no setter, so the compiler-made backing field is written directly;
        /// when it is not found the marking is skipped rather than failing.
        /// </summary>
        static readonly FieldInfo DescriptionField = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");

        internal static void Apply(ConfigFile config)
        {
            if (DescriptionField == null)
            {
                Plugin.Log.LogWarning("Could not mark settings in cysara.cfg as server or yours: this BepInEx keeps descriptions differently.");
                return;
            }
            // A description that already starts with a tag is left as it is.
            int wanted = 0;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
                {
                    ConfigEntryBase entry = pair.Value;
                    ConfigDescription existing = entry.Description;
                    string text = existing != null ? existing.Description : "";
                    // Anything starting with "[" counts as already marked, so running this on
                    // every start never stacks tags.
                    if (text.StartsWith("[", StringComparison.Ordinal)) continue;
                    ConfigDescription fixed_ = new ConfigDescription(
                        TagFor(entry) + text, existing?.AcceptableValues, existing?.Tags ?? Array.Empty<object>());
                    DescriptionField.SetValue(entry, fixed_);
                    wanted++;
                }
                // Saved only when a description changed, so an already marked file is not
                // rewritten.
                if (wanted > 0) config.Save();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not mark settings in cysara.cfg as server or yours: " + error.Message);
            }
        }
    }
}
