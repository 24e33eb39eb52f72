/*
 * Keeps a set of raid changes, keyed by raid name, read from a global JSON file and an optional
 * per-world file that is laid over it field by field. Anywhere but a connected client, Look checks
 * both files at most every ten seconds, by write time and then by content. When either file
 * changes on a server, both texts are sent to every peer; a client instead asks with Ask and keeps
 * what OnBook receives. Every query calls Parse, which rebuilds Plans and Off only when the active
 * texts or the current language change, and logs any problems once per distinct summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The list of raids, kept where the operator can reach it.
    ///
    /// Two files beside the other CysaRa configs: cysara-sieges.json for the whole
    /// world, and cysara-sieges-{world}.json that adds to it for one world and lets that one
    /// change any of it. Every raid is identified by its name, so a raid left out of the book
    /// runs exactly as the game wrote it.
    /// </summary>
    internal static class SiegeBook
    {
        // The server sends its book to a joining player, so everyone carries the same raids.
        internal const string AskRpc = "CysaRa_SiegeBookAsk";
        /// <summary>
        /// Carries the two texts that Pack writes. OnBook accepts it only from the server peer,
        /// while AskRpc carries an empty package.
        /// </summary>
        internal const string BookRpc = "CysaRa_SiegeBook";

        /// <summary>
        /// Keys ignore case, so "Army_Eikthyr" and "army_eikthyr" are one raid. Parse clears and
        /// refills it, so its contents hold only until the active texts change.
        /// </summary>
        private static readonly Dictionary<string, SiegePlan> Plans = new Dictionary<string, SiegePlan>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled from the disabled lists of both files. IsOff also consults the config's own list,
        /// which this set does not hold.
        /// </summary>
        private static readonly HashSet<string> Off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fingerprint of the texts last parsed, of the form length:hash|length:hash. Setting it to
        /// null forces the next Parse to rebuild.
        /// </summary>
        private static string _parsedFrom;
        /// <summary>
        /// Messages are resolved to one language while parsing, so a language change must force a
        /// rebuild even when the texts are unchanged.
        /// </summary>
        private static string _parsedLanguage;
        /// <summary>
        /// The last summary written to the log, so the same result is not logged again on every
        /// rebuild.
        /// </summary>
        private static string _told;

        /// <summary>
        /// Texts read from this machine's files. These are what Pack sends, whether or not the book
        /// is switched on here.
        /// </summary>
        private static string _localGlobal = "";
        private static string _localWorld = "";

        /// <summary>
        /// Texts received from the server. Parse uses them only on a client, and Reset empties
        /// them.
        /// </summary>
        private static string _serverGlobal = "";
        private static string _serverWorld = "";

        /// <summary>
        /// Game time before which Look does not touch the disk again.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Last write times seen. DateTime.MinValue never matches a real file time, so it forces
        /// the next read.
        /// </summary>
        private static DateTime _globalStamp;
        private static DateTime _worldStamp;
        /// <summary>
        /// The world file in use. When it differs from the current world's path, Look drops the
        /// held world text.
        /// </summary>
        private static string _worldPath;
        /// <summary>
        /// Reset does not clear this, so the template is attempted at most once per process.
        /// </summary>
        private static bool _templateTried;
        /// <summary>
        /// Reset clears this, so the reference dump can be written again after a reset.
        /// </summary>
        private static bool _referenceWritten;

        private const string FileName = "cysara-sieges.json";
        private const string ReferenceName = "cysara-sieges-reference.txt";

        // Written when no book exists yet. Its sieges list is empty, so it changes no raid, and
        // the examples list is never read.
        private const string Template =
@"{
  ""_readme"": ""CysaRa siege book. Needs Upgraded sieges and Siege book on. Put entries in sieges to change a raid by its name or to add a new one, and names in disabled to switch raids off. A file called cysara-sieges-WORLD.json beside this one is laid over it for that world only, field by field. The server sends its book to everyone who joins. Copy from examples, which is never read. cysara-sieges-reference.txt lists every raid the game knows."",
  ""disabled"": [],
  ""sieges"": [],
  ""examples"": [
    {
      ""name"": ""army_eikthyr"",
      ""duration"": 150,
      ""chance"": 50,
      ""startMessage"": { ""English"": ""The boars are coming!"", ""Russian"": ""Кабаны идут!"", ""Spanish"": ""¡Vienen los jabalíes!"", ""Portuguese_Brazilian"": ""Os javalis estão chegando!"", ""Italian"": ""Arrivano i cinghiali!"" }
    },
    {
      ""name"": ""my_skeleton_host"",
      ""random"": true,
      ""nearBaseOnly"": true,
      ""duration"": 180,
      ""biomes"": [""Meadows"", ""BlackForest""],
      ""requiredKeys"": [""defeated_eikthyr""],
      ""forbiddenKeys"": [""defeated_bonemass""],
      ""anyKeys"": [],
      ""seasons"": [""Autumn"", ""Winter""],
      ""day"": false,
      ""night"": true,
      ""minDay"": 5,
      ""minBosses"": 1,
      ""warningSeconds"": 30,
      ""faction"": ""ashen"",
      ""music"": ""CombatEventL1"",
      ""environment"": ""Misty"",
      ""startMessage"": ""The dead walk on your walls!"",
      ""endMessage"": ""The dead lie still again."",
      ""spawns"": [
        { ""prefab"": ""Skeleton"", ""max"": 8, ""interval"": 4, ""chance"": 100, ""group"": [2, 3], ""levels"": [1, 2], ""hunt"": true },
        { ""prefab"": ""Skeleton_Poison"", ""max"": 2, ""interval"": 10, ""levels"": [1, 1] }
      ]
    },
    {
      ""name"": ""my_wave_siege"",
      ""random"": false,
      ""everyMinutes"": 90,
      ""chance"": 30,
      ""duration"": 240,
      ""stopSpawningAt"": 160,
      ""waves"": [
        { ""at"": 0, ""spawns"": [ { ""prefab"": ""Greydwarf"", ""max"": 6, ""interval"": 40, ""group"": [2, 3] } ] },
        { ""at"": 60, ""spawns"": [ { ""prefab"": ""Greydwarf_Elite"", ""max"": 3, ""interval"": 40 }, { ""prefab"": ""Greydwarf_Shaman"", ""max"": 2, ""interval"": 40 } ] },
        { ""at"": 120, ""spawns"": [ { ""prefab"": ""Troll"", ""max"": 1, ""interval"": 60, ""levels"": [2, 2], ""warlord"": true } ] }
      ]
    }
  ]
}
";

        /// <summary>
        /// Calls Parse first so the fingerprint matches the active texts, which lets callers notice
        /// any change to the book by comparing two values.
        /// </summary>
        internal static string Signature
        {
            get { Parse(); return _parsedFrom ?? ""; }
        }

        /// <summary>
        /// With no ZNet instance both properties are false, so the main menu counts as neither
        /// server nor client.
        /// </summary>
        private static bool Server { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        private static bool Remote { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }

        internal static string GlobalPath { get { return Path.Combine(Paths.ConfigPath, FileName); } }

        /// <summary>
        /// Makes the world name safe for a file name. Each character that is not a letter, digit,
        /// underscore or hyphen becomes an underscore, and a null name becomes empty.
        /// </summary>
        internal static string WorldPath(string world)
        {
            StringBuilder cleaned = new StringBuilder();
            string text = world ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Example: the world "My World!" yields cysara-sieges-My_World_.json.
                cleaned.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            }
            return Path.Combine(Paths.ConfigPath, "cysara-sieges-" + cleaned + ".json");
        }

        /// <summary>The plan for a raid, or null when the book has nothing to say about it.</summary>
        internal static SiegePlan Find(string name)
        {
            // Parses before the lookup, so a toggled Book setting or newly received text takes
            // effect on the very next query.
            Parse();
            if (string.IsNullOrEmpty(name)) return null;
            SiegePlan plan;
            Plans.TryGetValue(name, out plan);
            return plan;
        }

        /// <summary>Every raid the book adds or changes.</summary>
        internal static IEnumerable<SiegePlan> All()
        {
            // Returns the dictionary's live values, so a later Parse that rebuilds Plans also
            // changes what this collection holds.
            Parse();
            return Plans.Values;
        }

        /// <summary>Switched off in the book, or in the config's list.</summary>
        internal static bool IsOff(string name)
        {
            Parse();
            if (string.IsNullOrEmpty(name)) return false;
            // File-disabled names apply only while the book is on, because Parse empties Off when
            // it is off. The config list below applies either way.
            if (Off.Contains(name)) return true;
            string fromTable = Sieges.Disabled != null ? Sieges.Disabled.Value : "";
            if (string.IsNullOrEmpty(fromTable)) return false;
            // The config value is split on commas and semicolons, with each piece trimmed and
            // compared without case. Example: "army_eikthyr; army_bonemass" switches off
            // "Army_Bonemass".
            foreach (string piece in fromTable.Split(new char[] { ',', ';' }))
                if (string.Equals(piece.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Forgets the server's texts and the fingerprint, and sets the next look time to zero. The
        /// next Look reads at once and treats the world as new. Local texts and file stamps are
        /// kept, so an unchanged global file is not read again.
        /// </summary>
        internal static void Reset()
        {
            _serverGlobal = "";
            _serverWorld = "";
            _parsedFrom = null;
            _nextLook = 0f;
            _worldPath = null;
            _referenceWritten = false;
        }

        internal static void Look()
        {
            // Clients never read their own files and rely on the server's copy. Elsewhere the disk
            // is checked at most once every ten seconds.
            if (Remote || Time.time < _nextLook) return;
            _nextLook = Time.time + 10f;

            bool changed = false;
            // The template is written only once both the sieges feature and the book are on. If
            // either is off at the first look, the attempt waits for a later one.
            if (!_templateTried && Sieges.On && Sieges.Book != null && Sieges.Book.Value)
            {
                _templateTried = true;
                WriteTemplate();
            }
            changed |= ReadIfNewer(GlobalPath, ref _globalStamp, ref _localGlobal);

            World world = ZNet.World;
            // With no loaded world the path is null, which drops any held world text.
            string worldPath = world != null ? WorldPath(world.m_name) : null;
            if (worldPath != _worldPath)
            {
                _worldPath = worldPath;
                _worldStamp = DateTime.MinValue;
                _localWorld = "";
                // Forced true so a server pushes the new state even when the new world has no file
                // of its own.
                changed = true;
            }
            if (worldPath != null)
                changed |= ReadIfNewer(worldPath, ref _worldStamp, ref _localWorld);

            // Only a server pushes. PushToEveryone itself does nothing while there are no peers.
            if (changed && Server) PushToEveryone();
        }

        /// <summary>
        /// Resetting both stamps forces both files to be read. ReadIfNewer still reports no change
        /// when the text is identical, so an unchanged book is not pushed again.
        /// </summary>
        internal static void ReloadNow()
        {
            _globalStamp = DateTime.MinValue;
            _worldStamp = DateTime.MinValue;
            _nextLook = 0f;
            Look();
        }

        /// <summary>
        /// Returns true only when the held text actually changed. A file that disappears empties a
        /// non-empty text, and a file whose write time is unchanged is not opened at all.
        /// </summary>
        private static bool ReadIfNewer(string path, ref DateTime stamp, ref string text)
        {
            try
            {
                if (!File.Exists(path))
                {
                    if (text.Length == 0) return false;
                    text = "";
                    stamp = DateTime.MinValue;
                    return true;
                }
                DateTime now = File.GetLastWriteTimeUtc(path);
                if (now == stamp) return false;
                // The stamp is stored before the read. If the read then throws, the file is not
                // retried until its write time changes again, and the previously held text stays
                // in use.
                stamp = now;
                string fresh = File.ReadAllText(path, Encoding.UTF8);
                // A file rewritten with the same content still counts as unchanged.
                if (string.Equals(fresh, text, StringComparison.Ordinal)) return false;
                text = fresh;
                Plugin.Log.LogInfo("Siege book: read " + Path.GetFileName(path) + ".");
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Siege book: could not read " + Path.GetFileName(path) + ", so it is left out: " + exception.Message);
                return false;
            }
        }

        private static void Parse()
        {
            bool on = Sieges.Book != null && Sieges.Book.Value;
            bool remote = Remote;
            // With the book off both texts are empty, so Plans and Off come out empty.
            string global = on ? (remote ? _serverGlobal : _localGlobal) : "";
            string world = on ? (remote ? _serverWorld : _localWorld) : "";

            // Two texts with equal lengths and equal string hashes are treated as the same and not
            // parsed again.
            string fromGlobal = global.Length + ":" + global.GetHashCode().ToString(CultureInfo.InvariantCulture) + "|" + world.Length + ":" + world.GetHashCode().ToString(CultureInfo.InvariantCulture);
            string language = Loc.Current();
            if (fromGlobal == _parsedFrom && language == _parsedLanguage) return;
            _parsedFrom = fromGlobal;
            _parsedLanguage = language;

            // Cleared before gathering, so entries removed from a file disappear on the rebuild.
            Plans.Clear();
            Off.Clear();

            // A raid named in both files is one raid, the world's file winning field by field.
            Dictionary<string, Dictionary<string, object>> merged = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            // First-seen order: all of the global file's names, then any names the world file
            // adds.
            List<string> order = new List<string>();
            List<string> problems = new List<string>();

            Gather(global, FileName, merged, order, problems);
            // Must run after the global file, because Gather overwrites field by field and the
            // later file wins.
            Gather(world, "the world's own siege file", merged, order, problems);

            // Each raid is read on its own, so an exception in one entry is recorded and the rest
            // still load.
            foreach (string name in order)
            {
                try
                {
                    SiegePlan plan = Read(merged[name], problems);
                    // plan.Name is the merged "name" field, trimmed. That field is the last file's
                    // spelling, which may differ in case from the merged key.
                    if (plan != null) Plans[plan.Name] = plan;
                }
                catch (Exception exception)
                {
                    problems.Add(name + ": " + exception.Message);
                }
            }

            string summary = Plans.Count + " siege(s) and " + Off.Count + " switched off in the siege book" + (problems.Count > 0 ? ". Left out: " + string.Join("; ", problems) : ".");
            // Logged only when some book text exists and the summary differs from the last one.
            // Example: "2 siege(s) and 1 switched off in the siege book."
            if ((global.Length > 0 || world.Length > 0) && summary != _told)
            {
                _told = summary;
                if (problems.Count > 0) Plugin.Log.LogWarning("Siege book: " + summary);
                else Plugin.Log.LogInfo("Siege book: " + summary);
            }
        }

        /// <summary>
        /// The top level must be a JSON object. Disabled names go straight into Off, so both files'
        /// lists are joined and the world file cannot re-enable a name the global file switches
        /// off.
        /// </summary>
        private static void Gather(string text, string where, Dictionary<string, Dictionary<string, object>> merged, List<string> order, List<string> problems)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Dictionary<string, object> root;
            try { root = Supporters.MiniJson.Parse(text) as Dictionary<string, object>; }
            catch (Exception exception) { problems.Add(where + " is not valid JSON (" + exception.Message + ")"); return; }
            if (root == null) { problems.Add(where + " has no object at the top"); return; }

            object disabled;
            if (root.TryGetValue("disabled", out disabled) && disabled is List<object>)
                foreach (object o in (List<object>)disabled)
                {
                    string name = o as string;
                    if (name != null && name.Trim().Length > 0) Off.Add(name.Trim());
                }

            object list;
            if (!root.TryGetValue("sieges", out list) || !(list is List<object>)) return;

            foreach (object o in (List<object>)list)
            {
                Dictionary<string, object> entry = o as Dictionary<string, object>;
                object rawName;
                string name;
                // An entry counts only if it is an object with a non-blank string "name". Anything
                // else is noted and skipped.
                if (entry == null || !entry.TryGetValue("name", out rawName) || !((name = rawName as string) != null) || name.Trim().Length == 0)
                {
                    problems.Add(where + ": an entry without a name");
                    continue;
                }
                name = name.Trim();
                Dictionary<string, object> fields;
                if (!merged.TryGetValue(name, out fields))
                {
                    fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    merged[name] = fields;
                    order.Add(name);
                }
                // Whole values are replaced, so a world file's spawns or waves list replaces the
                // global list instead of adding to it. Example: global {duration:150, chance:50}
                // and world {chance:10} merge to duration 150 and chance 10.
                foreach (KeyValuePair<string, object> pair in entry)
                    fields[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Flag and Number return null when a key is missing or has the wrong type. Fields assigned
        /// straight from them keep that null, and fields with ?? take the default shown.
        /// </summary>
        private static SiegePlan Read(Dictionary<string, object> f, List<string> problems)
        {
            SiegePlan plan = new SiegePlan { Name = Text(f, "name").Trim() };

            plan.Enabled = Flag(f, "enabled") ?? true;
            plan.Random = Flag(f, "random");
            plan.NearBaseOnly = Flag(f, "nearBaseOnly");
            plan.PauseIfNoPlayer = Flag(f, "pauseIfNoPlayer");

            // Numbers are clamped, not rejected. Example: a duration of 9000 becomes 7200, and a
            // duration of 2 becomes 5.
            plan.Duration = Number(f, "duration", 5f, 7200f);
            plan.Range = Number(f, "range", 20f, 400f);
            plan.EveryMinutes = Number(f, "everyMinutes", 0f, 1440f);
            plan.Chance = Number(f, "chance", 0f, 100f);

            List<string> biomes = Names(f, "biomes");
            if (biomes != null)
                plan.Biomes = ParseBiomes(biomes, plan.Name, problems);

            plan.RequiredKeys = Names(f, "requiredKeys");
            plan.ForbiddenKeys = Names(f, "forbiddenKeys");
            plan.AnyKeys = Names(f, "anyKeys");

            plan.Seasons = Names(f, "seasons");
            plan.SeasonMiddle = Flag(f, "seasonMiddle") ?? false;
            plan.OncePerDay = Flag(f, "oncePerDay") ?? false;
            plan.Day = Flag(f, "day") ?? true;
            plan.Night = Flag(f, "night") ?? true;
            plan.MinDay = Number(f, "minDay", 0f, 100000f) ?? 0;
            plan.MaxDay = Number(f, "maxDay", 0f, 100000f) ?? 0;
            // Rounded after clamping. Example: 1.6 becomes 2.
            plan.MinBosses = Mathf.RoundToInt(Number(f, "minBosses", 0f, 10f) ?? 0);

            plan.StartMessage = Message(f, "startMessage");
            plan.EndMessage = Message(f, "endMessage");
            // Null when the key is absent, but an empty string when the key is present with a
            // value that is not a string.
            plan.Music = Has(f, "music") ? Text(f, "music") : null;
            plan.Environment = Has(f, "environment") ? Text(f, "environment") : null;
            plan.Warning = Number(f, "warningSeconds", 0f, 120f);
            // A missing faction gives an empty string, and any other value is compared in lower
            // case.
            plan.Faction = Text(f, "faction").Trim().ToLowerInvariant();

            plan.StopSpawningAt = Number(f, "stopSpawningAt", 0f, 7200f) ?? 0;

            object spawns;
            if (f.TryGetValue("spawns", out spawns) && spawns is List<object>)
                plan.Spawns = Spawns((List<object>)spawns, plan.Name, problems);

            object wave;
            if (f.TryGetValue("waves", out wave) && wave is List<object>)
            {
                plan.Waves = new List<WavePlan>();
                foreach (object o in (List<object>)wave)
                {
                    Dictionary<string, object> w = o as Dictionary<string, object>;
                    // Items in waves that are not objects are skipped silently.
                    if (w == null) continue;
                    WavePlan one = new WavePlan { At = Number(w, "at", 0f, 7200f) ?? 0 };
                    object ws;
                    if (w.TryGetValue("spawns", out ws) && ws is List<object>)
                        one.Spawns.AddRange(Spawns((List<object>)ws, plan.Name, problems));
                    // A wave whose spawns all failed, or that has none, is dropped.
                    if (one.Spawns.Count > 0) plan.Waves.Add(one);
                }
                // List.Sort is not stable, so waves sharing the same "at" value may come out in
                // either order.
                plan.Waves.Sort(delegate(WavePlan a, WavePlan b) { return a.At.CompareTo(b.At); });
                // An empty list becomes null, so a waves key whose waves were all dropped looks
                // the same as no waves key.
                if (plan.Waves.Count == 0) plan.Waves = null;
            }

            return plan;
        }

        private static List<SpawnPlan> Spawns(List<object> list, string owner, List<string> problems)
        {
            List<SpawnPlan> result = new List<SpawnPlan>();
            foreach (object o in list)
            {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                if (f == null) continue;
                string prefab = Text(f, "prefab").Trim();
                // Entries that are not objects are skipped without a note, while objects lacking a
                // prefab are recorded as problems.
                if (prefab.Length == 0) { problems.Add(owner + ": a spawn without a prefab"); continue; }
                // Defaults when a key is missing: max 1, interval 4 s, chance 100, hunt on, radius
                // 3, both day and night.
                SpawnPlan one = new SpawnPlan
                {
                    Prefab = prefab,
                    Max = Mathf.RoundToInt(Number(f, "max", 1f, 100f) ?? 1f),
                    Interval = Number(f, "interval", 0.5f, 3600f) ?? 4f,
                    Chance = Number(f, "chance", 0f, 100f) ?? 100f,
                    Hunt = Flag(f, "hunt") ?? true,
                    Radius = Number(f, "radius", 0f, 30f) ?? 3f,
                    Day = Flag(f, "day") ?? true,
                    Night = Flag(f, "night") ?? true,
                    RequiredKey = Text(f, "requiredKey").Trim(),
                    Warlord = Flag(f, "warlord") ?? false
                };
                // Group sizes are kept between 1 and 30, and levels between 1 and 10. Both go
                // through Pair.
                Pair(f, "group", "groupMin", "groupMax", 1, 30, out one.GroupMin, out one.GroupMax);
                Pair(f, "levels", "minLevel", "maxLevel", 1, 10, out one.MinLevel, out one.MaxLevel);
                result.Add(one);
            }
            return result;
        }

        /// <summary>The same answer whether the book writes "group": [2, 3] or "groupMin": 2, "groupMax": 3.</summary>
        private static void Pair(Dictionary<string, object> f, string both, string low, string high, int floor, int ceiling, out int min, out int max)
        {
            min = 1;
            max = 1;
            object list;
            if (f.TryGetValue(both, out list) && list is List<object> && ((List<object>)list).Count > 0)
            {
                List<object> values = (List<object>)list;
                min = Clamp(values[0], floor, ceiling, 1);
                max = values.Count > 1 ? Clamp(values[1], floor, ceiling, min) : min;
            }
            else
            {
                // In the named form a missing maximum copies the minimum. Example: "groupMin": 2
                // alone gives 2 and 2.
                min = Mathf.RoundToInt(Number(f, low, floor, ceiling) ?? 1f);
                max = Mathf.RoundToInt(Number(f, high, floor, ceiling) ?? min);
            }
            if (max < min) max = min;
        }

        private static int Clamp(object value, int floor, int ceiling, int fallback)
        {
            // Only numbers held as double count. A string such as "3" falls back instead of being
            // converted.
            if (!(value is double)) return fallback;
            return Mathf.Clamp(Mathf.RoundToInt((float)(double)value), floor, ceiling);
        }

        internal static Heightmap.Biome ParseBiomes(List<string> names, string owner, List<string> problems)
        {
            Heightmap.Biome result = 0;
            foreach (string raw in names)
            {
                // Spaces and underscores are removed and case is ignored. Example: "Black Forest"
                // and "black_forest" both match BlackForest. Matches are ORed together, so an
                // empty list gives no biome.
                string wanted = raw.Replace(" ", "").Replace("_", "");
                bool found = false;
                foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                    if (string.Equals(biome.ToString(), wanted, StringComparison.OrdinalIgnoreCase)) { result |= biome; found = true; break; }
                // problems may be null here, in which case unknown names are dropped without a
                // note.
                if (!found) problems?.Add(owner + ": no biome called " + raw);
            }
            return result;
        }

        private static bool Has(Dictionary<string, object> f, string key) { return f.ContainsKey(key); }

        private static string Text(Dictionary<string, object> f, string key)
        {
            object value;
            return f.TryGetValue(key, out value) && value is string ? (string)value : "";
        }

        private static bool? Flag(Dictionary<string, object> f, string key)
        {
            object value;
            // Only JSON true and false count. The string "true" is treated as absent.
            return f.TryGetValue(key, out value) && value is bool ? (bool)value : (bool?)null;
        }

        private static float? Number(Dictionary<string, object> f, string key, float low, float high)
        {
            object value;
            if (!f.TryGetValue(key, out value) || !(value is double)) return null;
            double number = (double)value;
            // NaN and infinities count as absent instead of being clamped.
            if (double.IsNaN(number) || double.IsInfinity(number)) return null;
            return Mathf.Clamp((float)number, low, high);
        }

        /// <summary>Either one string with commas, or a list of strings.</summary>
        private static List<string> Names(Dictionary<string, object> f, string key)
        {
            object value;
            // Null for a missing key, which keeps "not given" apart from an empty list. A value
            // that is neither a string nor a list gives an empty list.
            if (!f.TryGetValue(key, out value)) return null;
            List<string> result = new List<string>();
            string one = value as string;
            if (one != null)
            {
                // Example: "Autumn, Winter" gives Autumn and Winter, and blank pieces are dropped.
                foreach (string piece in one.Split(new char[] { ',', ';' }))
                    if (piece.Trim().Length > 0) result.Add(piece.Trim());
                return result;
            }
            foreach (object o in (value as List<object> ?? new List<object>()))
            {
                string s = o as string;
                if (s != null && s.Trim().Length > 0) result.Add(s.Trim());
            }
            return result;
        }

        private static string Message(Dictionary<string, object> f, string key)
        {
            object value;
            if (!f.TryGetValue(key, out value)) return null;
            string text = value as string;
            if (text != null) return text;
            Dictionary<string, object> byLanguage = value as Dictionary<string, object>;
            if (byLanguage != null)
            {
                // Tries the current language, then English, then the first string value in the
                // dictionary's own order. Example: with German the template's boar message falls
                // back to English.
                string language = Loc.Current();
                foreach (KeyValuePair<string, object> pair in byLanguage)
                    if (string.Equals(pair.Key, language, StringComparison.OrdinalIgnoreCase) && pair.Value is string) return (string)pair.Value;
                foreach (KeyValuePair<string, object> pair in byLanguage)
                    if (string.Equals(pair.Key, "English", StringComparison.OrdinalIgnoreCase) && pair.Value is string) return (string)pair.Value;
                foreach (KeyValuePair<string, object> pair in byLanguage)
                    if (pair.Value is string) return (string)pair.Value;
            }
            return null;
        }

        private static void WriteTemplate()
        {
            string path = GlobalPath;
            try
            {
                // An existing file is never overwritten. The template is written as UTF-8 without
                // a byte order mark.
                if (File.Exists(path)) return;
                File.WriteAllText(path, Template, new UTF8Encoding(false));
                Plugin.Log.LogInfo("Siege book: wrote an empty cysara-sieges.json with examples beside it in the file. Nothing in it changes a raid until you add entries to its sieges list.");
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Siege book: could not write cysara-sieges.json: " + exception.Message); }
        }

        /// <summary>
        /// A plain-words dump of every raid as the game knows it, beside the book, so the book can be
        /// written from a list of names and numbers. Written once and never read back.
        /// </summary>
        internal static void WriteReference(List<RandomEvent> events)
        {
            // Written at most once until the next Reset, never on a client, and only while both
            // the book and sieges are on.
            if (_referenceWritten || events == null || Remote || Sieges.Book == null || !Sieges.Book.Value || !Sieges.On) return;
            _referenceWritten = true;

            StringBuilder report = new StringBuilder();
            report.AppendLine("Every raid this game knows before the siege book changes it. This file is written for reading and is never read back.");
            report.AppendLine();
            foreach (RandomEvent raid in events)
            {
                if (raid == null) continue;
                report.Append(raid.m_name).Append(": random ").Append(raid.m_random ? "yes" : "no")
                    .Append(", near a base only ").Append(raid.m_nearBaseOnly ? "yes" : "no")
                    .Append(", ").Append(Mathf.RoundToInt(raid.m_duration)).Append(" s, biomes ").Append(raid.m_biome.ToString());
                if (raid.m_requiredGlobalKeys != null && raid.m_requiredGlobalKeys.Count > 0)
                    report.Append(", needs ").Append(string.Join(" ", raid.m_requiredGlobalKeys.ToArray()));
                if (raid.m_notRequiredGlobalKeys != null && raid.m_notRequiredGlobalKeys.Count > 0)
                    report.Append(", stops at ").Append(string.Join(" ", raid.m_notRequiredGlobalKeys.ToArray()));
                report.AppendLine();
                if (raid.m_spawn == null) continue;
                foreach (SpawnSystem.SpawnData spawn in raid.m_spawn)
                {
                    if (spawn == null || spawn.m_prefab == null) continue;
                    report.Append("    ").Append(spawn.m_prefab.name)
                        .Append(" up to ").Append(spawn.m_maxSpawned)
                        .Append(", every ").Append(spawn.m_spawnInterval.ToString("0.#", CultureInfo.InvariantCulture)).Append(" s")
                        .Append(", groups ").Append(spawn.m_groupSizeMin).Append(" to ").Append(spawn.m_groupSizeMax)
                        .Append(", levels ").Append(spawn.m_minLevel).Append(" to ").Append(spawn.m_maxLevel).AppendLine();
                }
            }
            try { File.WriteAllText(Path.Combine(Paths.ConfigPath, ReferenceName), report.ToString(), new UTF8Encoding(false)); }
            catch (Exception exception) { Plugin.Log.LogWarning("Siege book: could not write cysara-sieges-reference.txt: " + exception.Message); }
        }

        internal static void Ask()
        {
            ZNet net = ZNet.instance;
            // Only a connected client asks. The request is an empty package sent to the server
            // peer alone.
            if (net == null || net.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new ZPackage());
        }

        internal static void OnAsk(long sender, ZPackage package)
        {
            if (!Server || ZRoutedRpc.instance == null) return;
            // Looks first so the reply carries current texts. This is still subject to the
            // ten-second limit, and the reply goes only to the one who asked.
            Look();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BookRpc, Pack());
        }

        private static void PushToEveryone()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;
            // 0L addresses every peer. The server ignores its own copy, because OnBook returns on
            // a server.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BookRpc, Pack());
        }

        private static ZPackage Pack()
        {
            // A leading integer precedes the two texts. OnBook reads and discards it before
            // reading the strings in the same order.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(_localGlobal ?? "");
            package.Write(_localWorld ?? "");
            return package;
        }

        internal static void OnBook(long sender, ZPackage package)
        {
            if (Server || package == null || ZNet.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Packages from any peer other than the server are ignored.
            if (server == null || server.m_uid != sender) return;
            try
            {
                package.ReadInt();
                // The next Parse sees the new texts through their changed fingerprint. No rebuild
                // happens here.
                _serverGlobal = package.ReadString() ?? "";
                _serverWorld = package.ReadString() ?? "";
                Plugin.Log.LogInfo("Siege book: using the server's, " + (_serverGlobal.Length + _serverWorld.Length) + " characters.");
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Siege book: the server's could not be read, so none is used here: " + exception.Message); }
        }
    }
}
