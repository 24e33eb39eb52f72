/*
 * Reads the mod's BepInEx config file as plain text into section-to-key-to-value maps, using two
 * shared regexes that both parsing and key fixing rely on. Remember copies the file to a kept copy
 * at the path plus ".last-good", and KeptValues reads that copy back. RestoreMissing then passes
 * the current parse and the kept values through ConfigRestore.Restorable, sets only the entries
 * the loaded ConfigFile still binds, and saves once. Anything comes back only if Remember ran
 * earlier on a good file. FixKeys rewrites KeyboardShortcut values in place and keeps the byte
 * order mark and line endings. Most readers return null, an empty map or set, zero or false
 * instead of throwing when the file is missing or unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa
{
    // Reads the mod's config file as plain text, keeps a last good copy of it, and
    // repairs what a hand edit or an exported file can leave wrong.
    internal static class ConfigGuard
    {
        /// <summary>
        /// The mark is matched with StartsWith, so text after it on the same line still counts.
        /// </summary>
        internal const string ExportMark = "## CysaRa settings, exported by the launcher";

        // True when the file's leading comment block carries the launcher's export mark.
        internal static bool IsExport(string configPath)
        {
            // An IO error is swallowed and reported as not an export.
            try
            {
                if (!File.Exists(configPath)) return false;
                foreach (string line in File.ReadLines(configPath))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length == 0) continue;
                    // Only the leading comment block is searched. Blank lines are skipped, and the
                    // first non-comment line ends the search. "# a" then the mark then "[General]"
                    // gives true, while "[General]" followed by the mark gives false.
                    if (!trimmed.StartsWith("#", StringComparison.Ordinal)) return false;
                    if (trimmed.StartsWith(ExportMark, StringComparison.Ordinal)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Gives null for an absent or unreadable file, which Parse and IsExport(string[]) treat as
        /// nothing to examine.
        /// </summary>
        internal static string[] Lines(string configPath)
        {
            try { return File.Exists(configPath) ? File.ReadAllLines(configPath) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Unlike ReadFile, a null input or any parse exception gives null rather than an empty
        /// map, so callers can tell "no file" from "no entries".
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> Parse(string[] lines)
        {
            if (lines == null) return null;
            try { return Read(lines); }
            catch { return null; }
        }

        /// <summary>
        /// Same test as the path overload, run on lines already read, so one read can serve both
        /// this and Parse.
        /// </summary>
        internal static bool IsExport(string[] lines)
        {
            if (lines == null) return false;
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (!trimmed.StartsWith("#", StringComparison.Ordinal)) return false;
                if (trimmed.StartsWith(ExportMark, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // Every "Section/Key" in a parsed file, leaving out entries above the first section.
        internal static HashSet<string> KeysIn(Dictionary<string, Dictionary<string, string>> parsed)
        {
            // Ordinal comparison matches Read's dictionaries, so "general/X" and "General/X" are
            // different keys.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            if (parsed == null) return keys;
            foreach (KeyValuePair<string, Dictionary<string, string>> section in parsed)
            {
                // The "" section holds entries that appear before any header.
                if (section.Key.Length == 0) continue;
                foreach (string key in section.Value.Keys)
                    keys.Add(section.Key + "/" + key);
            }
            return keys;
        }

        // How many of the expected "Section/Key" entries the parsed file lacks.
        internal static int Missing(Dictionary<string, Dictionary<string, string>> parsed, IEnumerable<string> expectedKeys)
        {
            // A null parse counts as nothing missing, so an unreadable file is not reported as
            // lacking every key.
            if (parsed == null) return 0;
            try
            {
                int missing = 0;
                foreach (string expected in expectedKeys)
                {
                    int slash = expected.IndexOf('/');
                    // Names with no slash or a leading slash are skipped. The split is at the
                    // first slash, so "A/B/C" looks for key "B/C" in section "A".
                    if (slash <= 0) continue;
                    Dictionary<string, string> section;
                    // If expected is "General/Speed" and General holds only "Size", this counts
                    // one.
                    if (!parsed.TryGetValue(expected.Substring(0, slash), out section) || !section.ContainsKey(expected.Substring(slash + 1)))
                        missing++;
                }
                return missing;
            }
            catch { return 0; }
        }

        internal static string KeptCopy(string configPath)
        {
            return configPath + ".last-good";
        }

        internal static Dictionary<string, Dictionary<string, string>> Read(IEnumerable<string> lines)
        {
            Dictionary<string, Dictionary<string, string>> parsed = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Entries before the first header go into section "". That section is created only
            // when such an entry exists.
            string current = "";
            foreach (string line in lines)
            {
                Match header = Header.Match(line);
                if (header.Success)
                {
                    // A repeated header reopens the same dictionary, so its entries merge. A key
                    // written twice keeps its last value.
                    current = header.Groups[1].Value;
                    if (!parsed.ContainsKey(current))
                        parsed[current] = new Dictionary<string, string>(StringComparer.Ordinal);
                    continue;
                }

                // For example, "Speed = 1.5 = x" gives key "Speed" and value "1.5 = x", because
                // the key ends at the first '='.
                Match entry = Entry.Match(line);
                if (!entry.Success) continue;
                Dictionary<string, string> section;
                if (!parsed.TryGetValue(current, out section))
                    section = parsed[current] = new Dictionary<string, string>(StringComparer.Ordinal);
                section[entry.Groups[1].Value.Trim()] = entry.Groups[2].Value.Trim();
            }
            return parsed;
        }

        /// <summary>
        /// Counts the same way as the parsed overload but reads the file itself. An absent file or
        /// any error gives 0.
        /// </summary>
        internal static int Missing(string configPath, IEnumerable<string> expectedKeys)
        {
            try
            {
                if (!File.Exists(configPath)) return 0;
                Dictionary<string, Dictionary<string, string>> parsed = Read(File.ReadAllLines(configPath));
                int missing = 0;
                foreach (string expected in expectedKeys)
                {
                    int slash = expected.IndexOf('/');
                    if (slash <= 0) continue;
                    Dictionary<string, string> section;
                    if (!parsed.TryGetValue(expected.Substring(0, slash), out section) || !section.ContainsKey(expected.Substring(slash + 1)))
                        missing++;
                }
                return missing;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Gives an empty map, not null, for an absent or unreadable file.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> ReadFile(string configPath)
        {
            try
            {
                if (File.Exists(configPath)) return Read(File.ReadAllLines(configPath));
            }
            catch { }
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }

        // The values of the last good copy, or null for an exported file or when either file is missing.
        internal static Dictionary<string, Dictionary<string, string>> KeptValues(string configPath)
        {
            try
            {
                // Returning null for an export means RestoreMissing puts nothing back.
                if (IsExport(configPath)) return null;
                string kept = KeptCopy(configPath);
                if (!File.Exists(configPath) || !File.Exists(kept)) return null;
                return Read(File.ReadAllLines(kept));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the last good copy of cysara.cfg: " + e.Message);
                return null;
            }
        }

        // Puts back every bound setting the file lost since its last good copy; returns what was put back.
        internal static List<string[]> RestoreMissing(ConfigFile config, Dictionary<string, Dictionary<string, string>> before, Dictionary<string, Dictionary<string, string>> kept)
        {
            List<string[]> restored = new List<string[]>();
            if (config == null || kept == null) return restored;

            // SaveOnConfigSet is switched off so each SetSerializedValue does not write the file.
            // The finally block restores the caller's setting even when listing fails, and the
            // single Save below runs only if something changed.
            bool saveOnSet = config.SaveOnConfigSet;
            try
            {
                // Only settings the loaded ConfigFile defines are eligible, so kept entries for
                // settings no longer bound are left out.
                HashSet<string> bound = new HashSet<string>(config.Keys.Select(d => d.Section + "/" + d.Key), StringComparer.Ordinal);
                config.SaveOnConfigSet = false;
                foreach (string[] entry in ConfigRestore.Restorable(before, kept, bound))
                {
                    // Each entry is set on its own, so a value that fails is logged and skipped
                    // while the others are still restored. For example, kept "General/Speed = 2"
                    // with Speed absent from the file and bound in the config sets Speed to "2".
                    try
                    {
                        config[new ConfigDefinition(entry[0], entry[1])].SetSerializedValue(entry[2]);
                        restored.Add(entry);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Could not put back " + entry[0] + "/" + entry[1] + " from the last good copy: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not check cysara.cfg against its last good copy: " + e.Message);
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }

            if (restored.Count > 0) config.Save();
            return restored;
        }

        internal static HashSet<string> KeysIn(string configPath)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(configPath)) return keys;
                foreach (KeyValuePair<string, Dictionary<string, string>> section in Read(File.ReadAllLines(configPath)))
                {
                    if (section.Key.Length == 0) continue;
                    foreach (string key in section.Value.Keys)
                        keys.Add(section.Key + "/" + key);
                }
            }
            catch { }
            return keys;
        }

        /// <summary>
        /// Overwrites the kept copy with the current file. With no file, an existing kept copy is
        /// left as it was, and errors are ignored.
        /// </summary>
        internal static void Remember(string configPath)
        {
            try
            {
                if (File.Exists(configPath)) File.Copy(configPath, KeptCopy(configPath), true);
            }
            catch { }
        }

        // Rewrites key bindings spelled the way people type them ("ctrl+k", "[") into
        // Unity KeyCode names, keeping the file's byte order mark and line endings.
        internal static int FixKeys(string configPath, out string changed)
        {
            // Stays "" when nothing is fixed or on any error. Otherwise it becomes a comma list of
            // "Key old to new".
            changed = "";
            try
            {
                if (!File.Exists(configPath)) return 0;
                byte[] raw = File.ReadAllBytes(configPath);
                // The BOM is stripped before decoding so the first line does not start with
                // U+FEFF. It is written back below only if it was there.
                bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
                // Splitting on '\n' alone leaves each "\r" on its line, so CRLF and LF files both
                // round-trip.
                string[] lines = new UTF8Encoding(false).GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0)).Split('\n');
                List<string> fixes = new List<string>();
                // Set by a "# Setting type:" comment ending in KeyboardShortcut. It applies only
                // to the next entry line.
                bool shortcut = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    // The "\r" is removed only for matching, and lines[i] keeps the original.
                    string line = lines[i].TrimEnd('\r');
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("#", StringComparison.Ordinal))
                    {
                        if (trimmed.StartsWith("# Setting type:", StringComparison.Ordinal))
                            shortcut = trimmed.EndsWith("KeyboardShortcut", StringComparison.Ordinal);
                        continue;
                    }

                    Match entry = Entry.Match(line);
                    if (!entry.Success)
                    {
                        // A header clears the flag so a type comment cannot reach into the next
                        // section. Blank and other non-matching lines keep it.
                        if (Header.IsMatch(trimmed)) shortcut = false;
                        continue;
                    }

                    bool isShortcut = shortcut;
                    shortcut = false;
                    if (!isShortcut) continue;

                    string value = entry.Groups[2].Value.Trim();
                    string fixedValue = KeyValue(value);
                    // Null means some part was not recognised, and the line is left as written. An
                    // equal value is already in KeyCode form.
                    if (fixedValue != null && fixedValue != value)
                    {
                        // The key text is kept, spacing around '=' becomes " = ", and a trailing
                        // "\r" is put back. For example, "Toggle=ctrl+k\r" becomes "Toggle = K +
                        // LeftControl\r".
                        lines[i] = entry.Groups[1].Value + " = " + fixedValue + (lines[i].EndsWith("\r", StringComparison.Ordinal) ? "\r" : "");
                        fixes.Add(entry.Groups[1].Value.Trim() + " " + value + " to " + fixedValue);
                    }
                }

                if (fixes.Count == 0) return 0;

                // FileMode.Create truncates, so the rewritten text fully replaces the old
                // contents.
                byte[] text = new UTF8Encoding(false).GetBytes(string.Join("\n", lines));
                using (FileStream output = new FileStream(configPath, FileMode.Create, FileAccess.Write))
                {
                    if (bom) output.Write(new byte[] { 0xEF, 0xBB, 0xBF }, 0, 3);
                    output.Write(text, 0, text.Length);
                }
                changed = string.Join(", ", fixes);
                return fixes.Count;
            }
            catch { return 0; }
        }

        private static string KeyValue(string value)
        {
            if (value.Length == 0) return null;
            // The whole value is looked up first, so a single symbol such as "[" or "=" maps
            // directly before any splitting.
            if (KeySpellings.ContainsKey(value)) return KeySpellings[value];

            List<string> keys = new List<string>();
            // Splitting on spaces and '+' makes "Ctrl + K" and "ctrl+k" equal. "K + LeftControl"
            // splits and rejoins unchanged, so it counts as already fixed.
            foreach (string part in value.Split(new char[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = KeyName(part);
                // One unknown part abandons the whole value.
                if (key == null) return null;
                // A key typed twice appears once, so "ctrl+ctrl+k" becomes "K + LeftControl".
                if (!keys.Contains(key)) keys.Add(key);
            }
            // The main key goes first and the held modifiers follow it.
            int main = keys.FindIndex(k => !k.EndsWith("Control", StringComparison.Ordinal) && !k.EndsWith("Shift", StringComparison.Ordinal) && !k.EndsWith("Alt", StringComparison.Ordinal) && !k.EndsWith("Command", StringComparison.Ordinal));
            // -1 means only modifiers, and 0 means the main key is already first, so both keep
            // their order. Because modifiers are found by suffix, "shift+ctrl" stays "LeftShift +
            // LeftControl", and RightControl also counts as a modifier.
            if (main > 0)
            {
                string mainKey = keys[main];
                keys.RemoveAt(main);
                keys.Insert(0, mainKey);
            }
            // A value made only of separators, such as "+", yields no parts and gives null.
            return keys.Count != 0 ? string.Join(" + ", keys.ToArray()) : null;
        }

        private static string KeyName(string raw)
        {
            string spelled;
            if (KeySpellings.TryGetValue(raw, out spelled)) return spelled;
            // A lone digit becomes a top-row key, so "3" gives "Alpha3".
            if (raw.Length == 1 && raw[0] >= '0' && raw[0] <= '9') return "Alpha" + raw;
            if (raw.Length == 1 && char.IsLetter(raw[0]) && raw[0] < 128) return char.ToUpperInvariant(raw[0]).ToString();
            // Any other text starting with a digit is rejected before the KeyCode names are
            // searched.
            if (raw.Length > 0 && char.IsDigit(raw[0])) return null;
            // Names are compared case-insensitively, so "f5" gives "F5" and "space" gives "Space".
            foreach (string name in Enum.GetNames(typeof(KeyCode)))
            {
                if (string.Equals(name, raw, StringComparison.OrdinalIgnoreCase)) return name;
            }
            return null;
        }

        /// <summary>
        /// The key must start with something other than '#', '=', '[' or whitespace, so comments,
        /// headers and indented lines never match. The key stops before the first '=', with its
        /// trailing spaces dropped.
        /// </summary>
        private static readonly Regex Entry = new Regex("^([^#=\\[\\s][^=]*?)\\s*=\\s*(.*)$");
        /// <summary>
        /// The header must start at column 0. Greedy ".+" takes everything up to the last ']'.
        /// </summary>
        private static readonly Regex Header = new Regex("^\\[(.+)\\]\\s*$");

        /// <summary>
        /// Lookups ignore case, so "CTRL" and "Esc" match. Plain modifier words map to the
        /// left-hand keys.
        /// </summary>
        private static readonly Dictionary<string, string> KeySpellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "[", "LeftBracket" },
            { "]", "RightBracket" },
            { ";", "Semicolon" },
            { "'", "Quote" },
            { ",", "Comma" },
            { ".", "Period" },
            { "/", "Slash" },
            { "\\", "Backslash" },
            { "-", "Minus" },
            { "=", "Equals" },
            { "`", "BackQuote" },
            { "esc", "Escape" },
            { "enter", "Return" },
            { "ctrl", "LeftControl" },
            { "control", "LeftControl" },
            { "shift", "LeftShift" },
            { "alt", "LeftAlt" },
            { "del", "Delete" },
            { "ins", "Insert" },
            { "up", "UpArrow" },
            { "down", "DownArrow" },
            { "left", "LeftArrow" },
            { "right", "RightArrow" },
            { "pgup", "PageUp" },
            { "pgdn", "PageDown" }
        };
    }

    /// <summary>
    /// Works only on parsed maps and key sets, with no file access.
    /// </summary>
    internal static class ConfigRestore
    {
        // Entries of the kept copy, as { section, key, value }, that the current file lacks and the config still binds.
        internal static List<string[]> Restorable(Dictionary<string, Dictionary<string, string>> current, Dictionary<string, Dictionary<string, string>> kept, ICollection<string> bound)
        {
            List<string[]> restorable = new List<string[]>();
            // Null kept or null bound gives nothing. A null current is treated as empty, so every
            // bound kept entry qualifies.
            if (kept == null || bound == null) return restorable;

            foreach (KeyValuePair<string, Dictionary<string, string>> section in kept)
            {
                // Entries above the first header are skipped, as in KeysIn.
                if (section.Key.Length == 0) continue;
                Dictionary<string, string> now = null;
                if (current != null) current.TryGetValue(section.Key, out now);
                foreach (KeyValuePair<string, string> entry in section.Value)
                {
                    // Only absence counts, and a key present with another value is left alone.
                    // With kept General {Speed=2, Size=3}, current General {Size=5} and both
                    // bound, only {General, Speed, 2} is returned.
                    if (now != null && now.ContainsKey(entry.Key)) continue;
                    if (bound.Contains(section.Key + "/" + entry.Key))
                        restorable.Add(new string[] { section.Key, entry.Key, entry.Value });
                }
            }
            return restorable;
        }

        internal static HashSet<string> Names(IEnumerable<string[]> restorable, IEnumerable<string> alsoKept)
        {
            // Null alsoKept is treated as empty. Names from both sources merge into one set, so
            // duplicates collapse.
            HashSet<string> names = new HashSet<string>(alsoKept ?? new string[0], StringComparer.Ordinal);
            foreach (string[] entry in restorable)
                names.Add(entry[0] + "/" + entry[1]);
            return names;
        }
    }
}
