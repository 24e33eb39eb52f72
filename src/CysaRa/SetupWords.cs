using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CysaRa
{
    // Finds an old cysara.cfg the player left in a folder the game never reads.
    //
    // A settings file in BepInEx/plugins or next to other installs does nothing:
    // only the one in BepInEx/config is loaded. Its values are copied into the
    // live config and the stray file is renamed.
    internal static class SettingsRescue
    {
        internal const string MovedSuffix = ".moved-to-config";

        // The names the moved files were given, joined by ", ". Null when there
        // was nothing to move.
        internal static string Notice;

        // Candidate files, best first. Everything in BepInEx/plugins, then a
        // plain one-level look at the places other installs keep configs.
        // Backups folders are skipped: they may hold copies made by later
        // versions of this mod, and copying those back would undo an upgrade.
        internal static List<string> Candidates(string configFile, string pluginsRoot,
            IEnumerable<string> shallowRoots)
        {
            string ours = Path.GetFullPath(configFile);
            var raw = new List<string>();
            if (!string.IsNullOrEmpty(pluginsRoot) && Directory.Exists(pluginsRoot))
            {
                // A folder that cannot be read loses all of its files, but the other roots are
                // still searched.
                try { raw.AddRange(Directory.GetFiles(pluginsRoot, "*.cfg", SearchOption.AllDirectories)); }
                catch { }
            }
            foreach (string root in shallowRoots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                try { raw.AddRange(Directory.GetFiles(root, "*.cfg", SearchOption.TopDirectoryOnly)); }
                catch { }
            }
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in raw)
            {
                string full = Path.GetFullPath(item);
                string name = Path.GetFileName(full);
                // The same file can be reached from pluginsRoot and from a shallow root; paths are
                // compared case-blind to match Windows.
                if (!seen.Add(full)) continue;
                // The live config is never a candidate, even when it turns up under one of the
                // roots.
                if (string.Equals(full, ours, StringComparison.OrdinalIgnoreCase)) continue;
                if (!name.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.IndexOf("cysara", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Checked on the full path, so any file under a cysara-backups folder at any
                // depth is dropped.
                if (full.IndexOf("cysara-backups", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                list.Add(full);
            }
            return list;
        }

        // Copies every known setting out of the file into the live config, then
        // renames the file so the player can see it was in the wrong place.
        // Returns the number of files whose settings were used; each one is
        // reported through warn so it survives in the game's own log.
        internal static int Run(BepInEx.Configuration.ConfigFile config, string pluginsRoot,
            IEnumerable<string> shallowRoots, Action<string> warn)
        {
            var renamed = new List<string>();
            int totalWritten = 0;
            foreach (string file in Candidates(config.ConfigFilePath, pluginsRoot, shallowRoots))
            {
                Dictionary<string, Dictionary<string, string>> read;
                try { read = ConfigGuard.Read(File.ReadAllLines(file)); }
                catch { continue; }
                int count = 0, written = 0;
                foreach (var section in read)
                {
                    // Keys outside any section come back under the empty name and cannot belong to
                    // a ConfigDefinition here.
                    if (section.Key.Length == 0) continue;
                    foreach (var pair in section.Value)
                    {
                        BepInEx.Configuration.ConfigDefinition def;
                        // The constructor can reject some section or key text; such pairs are
                        // skipped rather than ending the whole file.
                        try { def = new BepInEx.Configuration.ConfigDefinition(section.Key, pair.Key); }
                        catch { continue; }
                        if (!config.ContainsKey(def)) continue;
                        count++;
                        var entry = config[def];
                        // Values that already match are counted but not written, so written can be
                        // less than count, and a file that only repeats the live values is still
                        // renamed.
                        if (string.Equals(entry.GetSerializedValue(), pair.Value, StringComparison.Ordinal)) continue;
                        try { entry.SetSerializedValue(pair.Value); written++; }
                        catch { }
                    }
                }
                // Files holding none of this mod's settings are left alone and not renamed, even
                // when their name contains cysara.
                if (count == 0) continue;
                string dest = file + MovedSuffix;
                // A second run would find the earlier .moved-to-config file already there; the
                // timestamp keeps both instead of making File.Move throw.
                if (File.Exists(dest)) dest = file + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + MovedSuffix;
                try { File.Move(file, dest); }
                catch (Exception e)
                {
                    warn("Could not rename " + file + " after using its settings: " + e.Message
                        + ". Delete it by hand so nobody edits it by mistake.");
                    // On a failed rename the file keeps its name, so it is still reported and
                    // counted, and the next start will find it and apply it again.
                    dest = file;
                }
                totalWritten += written;
                renamed.Add(Path.GetFileName(dest));
                warn("Found CysaRa settings in " + file + ", a place the game never reads. "
                    + written + " of its " + count + " settings were put into " + config.ConfigFilePath
                    + (written < count ? " (the others already matched)" : "") + ", and the file was renamed to "
                    + Path.GetFileName(dest) + " so nobody edits the wrong one again. The only settings file "
                    + "CysaRa reads is BepInEx/config/cysara.cfg.");
            }
            // Save runs once after all files and only when a value really changed. Candidates are
            // best first, so when two files set the same key, the later one's value is the one
            // saved.
            if (totalWritten > 0) config.Save();
            if (renamed.Count > 0) Notice = string.Join(", ", renamed.ToArray());
            return renamed.Count;
        }
    }

    // The name a setting is shown under, and a note on what it changes, in the
    // player's language. Both are shipped as embedded data, and helpers can
    // merge in more at run time.
    internal static class SettingWords
    {
        internal static readonly Dictionary<string, string> ShownNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Supporter legendaries in loot"] = "Jarl weapons in loot",
            ["Bring new places to an old world"] = "New places in unexplored land",
            ["New places in old worlds"] = "Catch up villages and boss altars",
        };

        /// <summary>
        /// Embedded resources are named "CysaRa.Settings.settings-&lt;code&gt;.json" for notes
        /// and "CysaRa.Settings.settings-names-&lt;code&gt;.json" for names.
        /// </summary>
        private const string ResourcePrefix = "CysaRa.Settings.";
        internal const string MarkOpen = "[[";
        internal const string MarkClose = "]]";
        private static readonly Dictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Russian", "ru" }, { "Spanish", "es" }, { "Portuguese_Brazilian", "pt" }, { "Italian", "it" },
        };
        private static readonly Dictionary<string, Dictionary<string, string>> Names = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Dictionary<string, string>> Descriptions = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> DescriptionFiles = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Dictionary<string, string>> MoreNames = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Dictionary<string, string>> MoreDescriptions = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static bool _loaded;

        // The fixed display name for a few settings whose key differs from the
        // name shown, or null.
        internal static string Shown(string key)
        {
            return key != null && ShownNames.TryGetValue(key, out string shown) ? shown : null;
        }

        // A helper's name and note for a setting, merged over this build's
        // catalogue. The language may be a game language or its short code;
        // anything before a '/' in the key is dropped.
        internal static void Add(string language, string key, string name, string description)
        {
            // Takes either a game language ("Russian") or one of the known short codes in any case
            // ("RU" becomes "ru"); any other language is ignored.
            string code = CodeOf(language) ?? (Codes.ContainsValue((language ?? "").ToLowerInvariant()) ? language.ToLowerInvariant() : null);
            if (code == null || string.IsNullOrEmpty(key)) return;
            int slash = key.IndexOf('/');
            // "Section/Key" becomes "Key", so the helper words are found by the plain key that
            // Title and About pass in.
            string plain = slash >= 0 ? key.Substring(slash + 1) : key;
            if (!string.IsNullOrEmpty(name)) Into(MoreNames, code)[plain] = name;
            if (!string.IsNullOrEmpty(description)) Into(MoreDescriptions, code)[plain] = description;
        }

        private static Dictionary<string, string> Into(Dictionary<string, Dictionary<string, string>> all, string code)
        {
            if (!all.TryGetValue(code, out Dictionary<string, string> words))
            {
                words = new Dictionary<string, string>(StringComparer.Ordinal);
                all[code] = words;
            }
            return words;
        }

        private static string More(Dictionary<string, Dictionary<string, string>> all, string code, string key)
        {
            // Checked first so that lookups made before any helper has added words return at once.
            if (all.Count == 0 || code == null || key == null) return null;
            return all.TryGetValue(code, out Dictionary<string, string> words)
                && words.TryGetValue(key, out string found) && !string.IsNullOrEmpty(found) ? found : null;
        }

        // The short code for a game language, or null.
        internal static string CodeOf(string language)
        {
            return language != null && Codes.TryGetValue(language, out string code) ? code : null;
        }

        // The human title of a setting in the player's language, or its key.
        internal static string Title(string key)
        {
            return NameIn(Loc.Current(), key) ?? key;
        }

        // The human name of a section in the player's language, or its key.
        internal static string Section(string section)
        {
            return NameIn(Loc.Current(), section) ?? section;
        }

        /// <summary>
        /// The note for a setting: this build's notes, then a helper's, then the English text
        /// passed in. An empty entry counts as missing.
        /// </summary>
        internal static string About(string key, string english)
        {
            Load();
            string code = CodeOf(Loc.Current());
            if (code != null && key != null)
            {
                Dictionary<string, string> words = DescriptionsIn(code);
                if (words != null && words.TryGetValue(key, out string found) && !string.IsNullOrEmpty(found)) return found;
            }
            return More(MoreDescriptions, code, key) ?? english;
        }

        // A preset's name in the player's language when the catalogue has an
        // entry for it, and the value itself otherwise.
        internal static string Choice(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            string key = ChoiceKey(value);
            // The key is looked up in the English catalogue so that a preset with no entry at all
            // shows its own value, not the bare key.
            return Loc.Has("English", key) ? Loc.T(key) : value;
        }

        // The catalogue key for a preset: "choice_" followed by the lower-case
        // letters and digits of the value, each run of other characters between
        // them becoming one "_".
        internal static string ChoiceKey(string value)
        {
            var key = new StringBuilder("choice_");
            bool run = false;
            string raw = (value ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    // The length check keeps a leading run from adding "_" straight after
                    // "choice_" (7 characters). For example " Very  Hard! " gives
                    // "choice_very_hard", and a trailing run adds nothing.
                    if (run && key.Length > 7) key.Append('_');
                    key.Append(c);
                    run = false;
                }
                else run = true;
            }
            return key.ToString();
        }

        /// <summary>
        /// True when this build ships names for the language or a helper has added some.
        /// </summary>
        internal static bool HasNames(string language)
        {
            Load();
            string code = CodeOf(language);
            return code != null && (Names.ContainsKey(code) || MoreNames.ContainsKey(code));
        }

        // The name of a setting in a language's own catalogue, then a helper's
        // name, then the fixed display name.
        internal static string NameIn(string language, string key)
        {
            Load();
            string code = CodeOf(language);
            // With no known language, only the fixed display name can apply.
            if (code == null || key == null) return Shown(key);
            return Names.TryGetValue(code, out Dictionary<string, string> words)
                && words.TryGetValue(key, out string name) && !string.IsNullOrEmpty(name) ? name
                : More(MoreNames, code, key) ?? Shown(key);
        }

        // Replaces every [[key]] with that setting's name in the language, or
        // with the bare key when it has no name.
        internal static string Resolve(string language, string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf(MarkOpen, StringComparison.Ordinal) < 0) return text;
            var sb = new StringBuilder(text.Length);
            int at = 0;
            while (at < text.Length)
            {
                int open = text.IndexOf(MarkOpen, at, StringComparison.Ordinal);
                // Each close is searched only after its own open, so "]]" appearing before "[[" is
                // copied as plain text.
                int close = open < 0 ? -1 : text.IndexOf(MarkClose, open + MarkOpen.Length, StringComparison.Ordinal);
                if (open < 0 || close < 0)
                {
                    // An unclosed "[[" and everything after it is copied as it stands.
                    sb.Append(text, at, text.Length - at);
                    break;
                }
                sb.Append(text, at, open - at);
                string key = text.Substring(open + MarkOpen.Length, close - open - MarkOpen.Length);
                // NameIn falls back to the fixed display name, and past that to the bare key.
                sb.Append(NameIn(language, key) ?? key);
                at = close + MarkClose.Length;
            }
            return sb.ToString();
        }

        // A language's notes, read the first time one of them is needed. Names
        // are read all at once in Load.
        private static Dictionary<string, string> DescriptionsIn(string code)
        {
            if (Descriptions.TryGetValue(code, out Dictionary<string, string> words)) return words;
            if (!DescriptionFiles.TryGetValue(code, out string name)) return null;
            // Removed before parsing so that a file that fails to parse is tried and logged only
            // once; after that the language has no notes of its own.
            DescriptionFiles.Remove(code);
            words = Parse(name);
            if (words != null) Descriptions[code] = words;
            return words;
        }

        private static Dictionary<string, string> Parse(string name)
        {
            try
            {
                using (Stream s = typeof(SettingWords).Assembly.GetManifestResourceStream(name))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return Loc.ParseFlat(r.ReadToEnd());
            }
            catch (Exception e)
            {
                // Trims the prefix and ".json" so the log names just the file part, such as
                // settings-names-ru.
                Plugin.Log?.LogWarning("Could not read the setting words in "
                    + name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - ".json".Length)
                    + ": " + e.Message);
                return null;
            }
        }

        private static void Load()
        {
            if (_loaded) return;
            // Set before reading, so a failure part way through is not retried on every lookup.
            _loaded = true;
            foreach (string name in typeof(SettingWords).Assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                string part = name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - ".json".Length);
                // "settings-names-" is checked first because it also starts with "settings-" and
                // would otherwise be taken as a notes file with code "names-ru".
                bool names = part.StartsWith("settings-names-", StringComparison.Ordinal);
                string code = names ? part.Substring("settings-names-".Length)
                    : part.StartsWith("settings-", StringComparison.Ordinal) ? part.Substring("settings-".Length) : null;
                if (string.IsNullOrEmpty(code)) continue;
                // Notes are only recorded here by name and read on first use in DescriptionsIn;
                // name lists are parsed now.
                if (!names) { DescriptionFiles[code] = name; continue; }
                Dictionary<string, string> words = Parse(name);
                if (words != null) Names[code] = words;
            }
        }
    }
}
