using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using CysaRa.Content;

namespace CysaRa
{
    /// <summary>
    /// CysaRa's own words.
    ///
    /// Every line the mod adds to a window comes out in the player's language. The mod's words are added to
    /// the game's word store at start-up, under `$mp_` keys, and `Localization` turns each one into the mod's
    /// own text when it is drawn.
    ///
    /// Every language is shipped as a JSON file, `Translations/<Language>.json`, in the game's own spelling.
    /// The file is embedded in the mod's one DLL, so there is still only one file to install.
    ///
    /// English is the voice of the mod: the English line is what is said whenever a translation is missing.
    ///
    /// A file of words that reaches `BepInEx/config/<ExtraFolderName>/` is read as well, after the mod's own
    /// files. It fills in the keys the mod does not ship for that language. The name of the file is the
    /// setting it says words for (`Norwegian.json`), so a file there is enough for a setting the mod does not
    /// know by name.
    /// </summary>
    internal static class Loc
    {
        internal const string Prefix = "mp_";
        private const string ResourcePrefix = "CysaRa.Translations.";

        internal static IEnumerable<string> LanguageNames => Load().Keys;

        /// <summary>The English text of every message, the one language the mod promises to translate.</summary>
        internal static Dictionary<string, string> English
        {
            get
            {
                Load();
                return Languages.TryGetValue("English", out Dictionary<string, string> english) ? english : new Dictionary<string, string>();
            }
        }

        // Every language's words, keyed by the game's name for the language.
        private static readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // The keys of every language read from an embedded file, the mod's own or an add-on's.
        private static readonly Dictionary<string, HashSet<string>> Shipped =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // The keys of every language read from a player's extra file.
        private static readonly Dictionary<string, HashSet<string>> Extra =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        private static bool _loaded;
        private static bool _registered;

        internal static void Init()
        {
            Load();
            // Registration with Jotunn happens once. Later Init calls only make sure the tables
            // are loaded. Words added later reach Jotunn through Put and AddFrom instead.
            if (_registered) return;
            _registered = true;
            try
            {
                CustomLocalization cl = LocalizationManager.Instance.GetLocalization();
                foreach (KeyValuePair<string, Dictionary<string, string>> language in Languages)
                {
                    // Jotunn and the game see the keys with Prefix in front, while the tables here
                    // keep the bare key.
                    var words = new Dictionary<string, string>(language.Value.Count);
                    foreach (KeyValuePair<string, string> pair in language.Value)
                        words[Prefix + pair.Key] = pair.Value;
                    cl.AddTranslation(language.Key, words);
                }
            }
            catch (Exception ex)
            {
                // The languages were read from the mod's own files, so every message still reads when it is
                // asked for through the mod's own lookup.
                Plugin.Log?.LogWarning("Could not register CysaRa translations with Jotunn: " + ex.Message);
            }
        }

        internal static string Token(string key) => "$" + Prefix + key;

        // Placeholders are {0}, {1}, ... so a translation can put a value where its language wants the count.
        internal static string T(string key, params object[] args)
        {
            string text = Raw(key);
            if (args == null || args.Length == 0) return text;
            // A translation with a bad placeholder, such as {3} with only two arguments, throws
            // FormatException. The text is then shown unformatted instead of throwing into the UI.
            // Elide runs only after formatting, so it sees the real numbers.
            try { return Elide(string.Format(CultureInfo.InvariantCulture, text, args)); }
            catch (FormatException) { return text; }
        }

        // An English 'th' after a number is turned into the right ordinal, and Italian text gets its elisions.
        internal static string Elide(string text)
        {
            if (text == null) return null;
            // The "th" test comes before the English check because it is a cheap ordinal scan, and
            // Current() reaches into the game. An index of 0 is skipped because an ordinal needs
            // at least one digit before the "th". English text returns here, so it never reaches
            // the Italian elision step.
            if (text.IndexOf("th", StringComparison.Ordinal) > 0
                && string.Equals(Current(), "English", StringComparison.OrdinalIgnoreCase))
                return Ordinals(text);
            if (!ElisionMath.Needed(text)) return text;
            if (string.Equals(Current(), "Italian", StringComparison.OrdinalIgnoreCase)) return ElisionMath.Italian(text);
            return text;
        }

        // "2th" reads as a mistake to an English player. The ordinal depends on the last digit (2nd, 12th).
        private static readonly Regex Nth = new Regex(@"\b(\d+)th\b", RegexOptions.CultureInvariant);

        internal static string Ordinals(string text)
        {
            return Nth.Replace(text, m =>
            {
                string number = m.Groups[1].Value;
                int last = number[number.Length - 1] - '0';
                // The tens digit is checked first so 11, 12 and 13 keep "th" (11th, 12th, 13th)
                // while 21, 22 and 23 become 21st, 22nd, 23rd. For "112th" the tens digit is 1, so
                // it stays "112th".
                string suffix = number.Length > 1 && number[number.Length - 2] - '0' == 1 ? "th" :
                    last == 1 ? "st" : last == 2 ? "nd" : last == 3 ? "rd" : "th";
                return number + suffix;
            });
        }

        // English in its own words, for the few APIs that will not take a live lookup.
        internal static string En(string key, params object[] args)
        {
            Load();
            string text = Languages.TryGetValue("English", out Dictionary<string, string> english)
                && english.TryGetValue(key, out string word) ? word : key;
            if (args == null || args.Length == 0) return text;
            // This has the same guard against a bad placeholder as T, but without Elide. The
            // English result here never gets its ordinals fixed.
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        // A plural that picks its own words. Russian has three forms (1 / 2-4 / 5+, with the 11-14 exception);
        // every other language asks whether it is more than one. The key names the form used - 'key_one',
        // 'key_few', 'key_many' - and a language that does not write the form still reads with its 'key_many'.
        internal static string Plural(string key, long n, params object[] args)
        {
            // The absolute value picks the form, so -1 reads like 1. Math.Abs throws
            // OverflowException for long.MinValue.
            long m = Math.Abs(n);
            string rule;
            if (string.Equals(Current(), "Russian", StringComparison.OrdinalIgnoreCase))
            {
                long m10 = m % 10, m100 = m % 100;
                // For 21 the last digit is 1 and the last two are 21, so it is "one". 11 is "many"
                // because its last two digits are 11. For 22 the last digit is 2 and the last two
                // are 22, so it is "few". 12 to 14 fall to "many". 0 and 5 to 9 end in "many" too.
                rule = m10 == 1 && m100 != 11 ? "one" : (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) ? "few" : "many";
            }
            else rule = m == 1 ? "one" : "many";
            string id = key + "_" + rule;
            // Plural falls back to the "_many" form only when neither the current language nor
            // English has the chosen form. If "_many" is missing as well, T returns the raw key
            // id.
            if (!HasCurrentOrEnglish(id)) id = key + "_many";
            var x = new object[(args != null ? args.Length : 0) + 1];
            // The count always comes first in the arguments, as {0}, so the caller's own arguments
            // start at {1}.
            x[0] = n; if (args != null) Array.Copy(args, 0, x, 1, args.Length);
            return T(id, x);
        }

        private static bool HasCurrentOrEnglish(string key) => Has(Current(), key) || Has("English", key);

        // The setting the game is in at the moment, which is the game's own word for it.
        internal static string Current()
        {
            // The game's instance may not exist yet, or may throw during start-up. Any failure
            // reads as English, so a lookup never throws.
            try { if (Localization.instance != null) return Localization.instance.GetSelectedLanguage() ?? "English"; }
            catch { }
            return "English";
        }

        internal static string Raw(string key)
        {
            string language = Current();
            string found = FindIn(language, key);
            // If neither the current language nor English has the key, the bare key is shown so
            // that a missing word can be seen.
            if (found == null) return key;
            return NorseNames.Gloss(language, key, found);
        }

        // A message of the mod in the given language; English, when that language has nothing for the key.
        internal static string FindIn(string language, string key)
        {
            Load();
            if (key == null) return null;
            if (language != null && Languages.TryGetValue(language, out Dictionary<string, string> own)
                && own.TryGetValue(key, out string text)) return text;
            return Languages.TryGetValue("English", out Dictionary<string, string> english)
                && english.TryGetValue(key, out string fallback) ? fallback : null;
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<Localization, Dictionary<string, string>> LiveWords =
            SafeAccess.FieldRef<Localization, Dictionary<string, string>>("m_translations");

        // The game caches the words it returned (`m_cache`).
        private static readonly FieldInfo GameCache = AccessTools.Field(typeof(Localization), "m_cache");

        // Give the started game's own store the given keys in the given language, and empty the game's cache
        // so the words are read afresh.
        internal static void Relive(Localization localization, string language, ICollection<string> keys)
        {
            if (localization == null || LiveWords == null || keys == null) return;
            Dictionary<string, string> store = LiveWords(localization);
            if (store == null) return;
            foreach (string key in keys)
            {
                string word = FindIn(language, key);
                // The store is only written where a word exists, so a key missing in both
                // languages is left as it is.
                if (word != null) store[Prefix + key] = NorseNames.Gloss(language, key, word);
            }
            // A word the game already looked up is held in its own cache, and it is read again the next time
            // it is asked for.
            try
            {
                object game = GameCache != null ? GameCache.GetValue(localization) : null;
                // EvictAll is looked up by reflection on whatever object the cache field holds. If
                // it is missing, the cache is left alone and stale words stay until the game
                // evicts them.
                MethodInfo clear = game != null ? game.GetType().GetMethod("EvictAll",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
                if (clear != null) clear.Invoke(game, null);
            }
            catch (Exception ex) { Plugin.Log?.LogDebug("Could not clear the game's word cache: " + ex.Message); }
        }

        // A message added at run time, keyed 'key'. A language with no translation of its own reads in English.
        internal static void AddRuntime(string key, string english, string russian, string spanish = null,
            string portuguese = null, string italian = null)
        {
            Load();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(english)) return;
            Put("English", key, SettingWords.Resolve("English", english));
            Runtime("Russian", key, russian, english);
            Runtime("Spanish", key, spanish, english);
            Runtime("Portuguese_Brazilian", key, portuguese, english);
            Runtime("Italian", key, italian, english);
            // The game may already hold its word store, so the player's own word is put in it as well.
            try
            {
                if (Localization.instance != null && LiveWords != null)
                {
                    Dictionary<string, string> store = LiveWords(Localization.instance);
                    // Raw reads in the game's current language. That is why this goes in after
                    // every Put above has filled the tables.
                    if (store != null) store[Prefix + key] = Raw(key);
                }
            }
            catch (Exception ex) { Plugin.Log?.LogDebug("Could not add " + key + " to the game's words: " + ex.Message); }
        }

        private static void Runtime(string language, string key, string text, string english)
        {
            if (!string.IsNullOrEmpty(text)) { Put(language, key, SettingWords.Resolve(language, text)); return; }
            // A key a language already ships keeps its shipped word, rather than being narrowed back to English.
            if (Shipped.TryGetValue(language, out HashSet<string> shipped) && shipped.Contains(key)) return;
            // A key the player's extra file translates keeps the player's word as well.
            if (Extra.TryGetValue(language, out HashSet<string> extra) && extra.Contains(key)) return;
            Put(language, key, SettingWords.Resolve(language, english));
        }

        // Store a word for a language, and hand it to Jotunn as well.
        private static void Put(string language, string key, string value)
        {
            if (!Languages.TryGetValue(language, out Dictionary<string, string> words))
                Languages[language] = words = new Dictionary<string, string>(StringComparer.Ordinal);
            words[key] = value;

            try
            {
                LocalizationManager.Instance.GetLocalization().AddTranslation(language,
                    new Dictionary<string, string> { { Prefix + key, value } });
            }
            catch (Exception ex) { Plugin.Log?.LogDebug("Could not hand " + key + " to Jotunn: " + ex.Message); }
        }

        private static HashSet<string> ShippedIn(string language)
        {
            if (!Shipped.TryGetValue(language, out HashSet<string> keys))
                Shipped[language] = keys = new HashSet<string>(StringComparer.Ordinal);
            return keys;
        }

        internal static int AddFrom(Assembly assembly, string prefix)
        {
            Load();
            if (assembly == null || string.IsNullOrEmpty(prefix)) return 0;

            var added = new HashSet<string>(StringComparer.Ordinal);
            var byLanguage = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string[] names = assembly.GetManifestResourceNames();
            // Sorting makes add-on files apply in a fixed order, as Load does.
            Array.Sort(names, StringComparer.Ordinal);
            foreach (string resource in names)
            {
                if (!resource.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                string file = resource.Substring(prefix.Length);
                int dot = file.IndexOf('.');
                // A name with nothing before its first dot has no language, so it is skipped.
                if (dot <= 0) continue;
                string language = file.Substring(0, dot);
                try
                {
                    using Stream stream = assembly.GetManifestResourceStream(resource);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    Dictionary<string, string> parsed = ParseFlat(reader.ReadToEnd());
                    if (!Languages.TryGetValue(language, out Dictionary<string, string> current))
                        Languages[language] = current = new Dictionary<string, string>(StringComparer.Ordinal);
                    if (!byLanguage.TryGetValue(language, out Dictionary<string, string> payload))
                        byLanguage[language] = payload = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, string> pair in parsed)
                    {
                        string text = SettingWords.Resolve(language, pair.Value);
                        current[pair.Key] = text;
                        payload[Prefix + pair.Key] = text;
                        // Add-on keys count as shipped, so a player's extra file cannot override
                        // them either.
                        ShippedIn(language).Add(pair.Key);
                        added.Add(pair.Key);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("Could not read the add-on translation " + file + ": " + ex.Message);
                }
            }
            try
            {
                CustomLocalization cl = LocalizationManager.Instance.GetLocalization();
                foreach (KeyValuePair<string, Dictionary<string, string>> language in byLanguage)
                    cl.AddTranslation(language.Key, language.Value);
                Dictionary<string, string> store = Localization.instance != null && LiveWords != null
                    ? LiveWords(Localization.instance) : null;
                if (store != null)
                    foreach (string key in added)
                        store[Prefix + key] = Raw(key);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("Could not register the add-on translations with Jotunn: " + ex.Message);
            }
            // This counts distinct keys across all languages, not the pairs that were written.
            return added.Count;
        }

        internal static bool Has(string language, string key)
        {
            Load();
            return Languages.TryGetValue(language, out var l) && l.ContainsKey(key);
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            // The flag is set before any reading. A call made while the files are still being
            // read, through LanguageNames, Has or FindIn, then returns the partial tables instead
            // of recursing into Load again.
            if (_loaded) return Languages;
            _loaded = true;

            Assembly asm = typeof(Loc).Assembly;
            var prefix = ResourcePrefix;
            string[] names = asm.GetManifestResourceNames();
            // Sorting makes the load order the same every time. When two resources give the same
            // language and key, the later name in ordinal order wins.
            Array.Sort(names, StringComparer.Ordinal); // a stable order
            foreach (string resource in names)
            {
                if (!resource.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!resource.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                string file = resource.Substring(prefix.Length);
                int dot = file.IndexOf('.');
                // This has no dot guard, unlike AddFrom. It relies on every embedded file under
                // ResourcePrefix having a language part before the first dot.
                string language = file.Substring(0, dot);

                try
                {
                    using Stream stream = asm.GetManifestResourceStream(resource);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    Dictionary<string, string> parsed = ParseFlat(reader.ReadToEnd());
                    if (!Languages.TryGetValue(language, out Dictionary<string, string> existing))
                        Languages[language] = existing = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, string> kv in parsed)
                    {
                        existing[kv.Key] = SettingWords.Resolve(language, kv.Value);
                        ShippedIn(language).Add(kv.Key);
                    }
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("Could not read translation " + file + ": " + ex.Message); }
            }

            // The player's folder is read last. Every shipped key is already recorded in Shipped
            // by then, and LoadExtra relies on that to never overwrite one.
            LoadExtra();
            return Languages;
        }

        // -----------------------------------------------------------------------------------------
        //  Words added by whoever runs the mod.
        // -----------------------------------------------------------------------------------------

        // A translator who wants to ship text that is not in the mod - a language the mod does not write, or
        // missing words in one it does - does not have to rebuild the mod. A JSON file of the same shape as
        // the mod's own, reaching BepInEx/config/<ExtraFolderName>/, is read after all of the mod's own files,
        // and fills in every key the mod does not ship for that language. The template below is skipped.
        internal const string ExtraFolderName = "cysara_translations";
        private const string TemplateName = "template_English.json";

        internal static string ExtraFolder()
        {
            // The folder BepInEx itself reads configuration from.
            try { return Path.Combine(Paths.ConfigPath, ExtraFolderName); }
            catch (Exception) { return null; }
        }

        private static void LoadExtra()
        {
            string folder = ExtraFolder();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            string[] files;
            try { files = Directory.GetFiles(folder, "*.json"); }
            catch (Exception ex) { Plugin.Log?.LogWarning("Could not look in " + folder + " for translations: " + ex.Message); return; }
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                string name = Path.GetFileName(path);
                int dot = name.IndexOf('.');
                if (dot <= 0) continue;
                // The template is the words for reading and taking, not a setting of its own to add to the game.
                if (name.StartsWith("template", StringComparison.OrdinalIgnoreCase)) continue;
                string language = LanguageName(name.Substring(0, dot));
                // English is the fallback for every other language, so a player file cannot change
                // it.
                if (string.IsNullOrEmpty(language) || string.Equals(language, "English", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    Dictionary<string, string> parsed = ParseFlat(File.ReadAllText(path, Encoding.UTF8));
                    if (!Languages.TryGetValue(language, out Dictionary<string, string> current))
                        Languages[language] = current = new Dictionary<string, string>(StringComparer.Ordinal);
                    HashSet<string> shipped = ShippedIn(language);
                    if (!Extra.TryGetValue(language, out HashSet<string> extra))
                        Extra[language] = extra = new HashSet<string>(StringComparer.Ordinal);
                    var added = 0;
                    foreach (KeyValuePair<string, string> pair in parsed)
                    {
                        if (string.IsNullOrEmpty(pair.Key) || string.IsNullOrEmpty(pair.Value)) continue;
                        // Shipped keys stay.
                        if (shipped.Contains(pair.Key)) continue;
                        current[pair.Key] = SettingWords.Resolve(language, pair.Value);
                        extra.Add(pair.Key);
                        added++;
                    }
                    Plugin.Log?.LogInfo("Read " + added + " CysaRa words for " + language + " from " + path + ".");
                }
                catch (Exception ex) { Plugin.Log?.LogWarning("Could not read the translation file " + path + ": " + ex.Message); }
            }
        }

        // A setting a player wrote down, handed to the known name for it where there is one, ignoring case.
        private static string LanguageName(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return null;
            // A language already in the tables is matched first, so a file named "russian.json"
            // joins the shipped "Russian" entry.
            foreach (string known in Languages.Keys)
                if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase)) return known;
            try
            {
                if (Localization.instance != null)
                    foreach (string asked in Localization.instance.GetLanguages())
                        if (string.Equals(asked, name, StringComparison.OrdinalIgnoreCase)) return asked;
            }
            catch (Exception ex) { Plugin.Log?.LogDebug("Could not read the game's languages: " + ex.Message); }
            // A file naming a setting the game does not know keeps its own name, with a capital first letter.
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        // Writes every English key and its text into the extra folder, for a translator to copy, and reports
        // what was done in the player's own words.
        internal static List<string> WriteTemplate()
        {
            var report = new List<string>();
            string folder = ExtraFolder();
            if (string.IsNullOrEmpty(folder)) { report.Add(T("transl_template_failed", "BepInEx/config")); return report; }
            string path = Path.Combine(folder, TemplateName);
            try
            {
                Directory.CreateDirectory(folder);
                Dictionary<string, string> words = English;
                // The union also keeps a shipped English key whose text is missing. Such a key is
                // written with an empty value.
                var keys = new HashSet<string>(ShippedIn("English"), StringComparer.Ordinal);
                keys.UnionWith(words.Keys);
                var sorted = new List<string>(keys);
                sorted.Sort(StringComparer.Ordinal);
                var text = new StringBuilder(sorted.Count * 64);
                text.Append("{\n");
                for (int i = 0; i < sorted.Count; i++)
                {
                    words.TryGetValue(sorted[i], out string value);
                    text.Append("  ").Append(Quote(sorted[i])).Append(": ").Append(Quote(value ?? ""));
                    // The last entry gets no comma, so the file stays valid JSON for ParseFlat.
                    text.Append(i < sorted.Count - 1 ? ",\n" : "\n");
                }
                text.Append("}\n");
                // The file is written as UTF-8 without a BOM. Skip also accepts a BOM at the start
                // when the file is read back.
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
                report.Add(T("transl_template_done", sorted.Count, path));
                report.Add(T("transl_template_how", folder));
            }
            catch (Exception ex) { report.Add(T("transl_template_failed", path + " (" + ex.Message + ")")); }
            return report;
        }

        private static string Quote(string text)
        {
            var sb = new StringBuilder(text.Length + 2);
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // -----------------------------------------------------------------------------------------
        //  A flat JSON object  { "key": "value", ... }  -  no nesting, no numbers, no booleans.
        // -----------------------------------------------------------------------------------------

        internal static Dictionary<string, string> ParseFlat(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            Skip(json, ref i);
            Expect(json, ref i, '{');
            Skip(json, ref i);
            // An empty object returns an empty table. A file with no '{' throws FormatException,
            // which the callers log.
            if (i < json.Length && json[i] == '}') return result;
            while (true)
            {
                Skip(json, ref i);
                string key = ReadString(json, ref i);
                Skip(json, ref i);
                Expect(json, ref i, ':');
                Skip(json, ref i);
                string value = ReadString(json, ref i);
                // When a key appears twice, the later value wins.
                result[key] = value;
                Skip(json, ref i);
                // A trailing comma before '}' makes ReadString expect a quote and throw.
                if (i < json.Length && json[i] == ',') { i++; continue; }
                break;
            }
            Expect(json, ref i, '}');
            return result;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("expected '" + c + "' at " + i);
            i++;
        }

        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            int start = i;
            // Scan for the closing quote or an escape mark; a word with no escape is taken in one go.
            while (i < s.Length)
            {
                char c = s[i];
                // This is the fast path: a string with no escape is returned as one Substring
                // without a StringBuilder.
                if (c == '"') { i++; return s.Substring(start, i - 1 - start); }
                if (c == '\\') break;
                i++;
            }
            var sb = new StringBuilder();
            sb.Append(s, start, i - start);
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    // A backslash at the very end of the input throws IndexOutOfRangeException
                    // rather than FormatException. The callers catch every Exception.
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                            i += 4;
                            break;
                        // \", \\ and \/ are handled here by keeping the character itself. Any
                        // other unknown escape also keeps just the letter.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            throw new FormatException("unterminated string");
        }
    }
}
