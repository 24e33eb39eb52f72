/*
 * Runs a sweep over three launches that checks CysaRa and Lodge things survive their features
 * being switched off and then back on. The write suite finds every feature that owns saveable
 * things and switches it on. It then builds a cleared test ground holding items, pieces and
 * creatures, saves a per-world state file, and switches those features off. The check suite
 * reloads that file, confirms each thing kept its data with the features off, records what is
 * still registered, and switches the features back on. The back suite confirms registration,
 * equipping, working and following again, then clears the ground. Only the state file carries data
 * between launches, and settings are read and written in whichever config file FileOf finds them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // Write, then check off, then back. Every feature with things is switched on in a cleared test ground, its things are made and
    // saved, then the features are switched off; the next launches check that everything is kept with them off and works again with
    // them back on.
    internal static partial class PilotKeepAll1126
    {
        /// <summary>
        /// Every file this sweep writes starts with this mark: the per-world state file and each
        /// tsv table.
        /// </summary>
        internal const string Mark = "keepall1126";
        internal const int HubSettings = 25, HubRegistering = 15, PrefixMin = 6;
        internal const string LodgeGuid = "cysara.lodge", LodgeAssemblyName = "CysaRaLodge", LodgeMaster = "Lodge/The Lodge",
            SpellConjured = "MPL_SpellConj_";
        const string SafeSection = "9 - Crafting and inventory", SafeKey = "Keep items safe without CysaRa";
        const string ChestPrefab = "piece_chest_blackmetal";
        const float Reach = 44f;
        internal const string Grave = "tombstone";
        static int _deathsTaken, _gravesTaken;
        const string OldGraveId = "g000", OwnGraveId = "g001";
        internal const string ServeFlag = "-mptest-serve", ServerLogArg = "-mptest-serverlog";
        internal const string AskRpc = "CysaRa_KeepMixedAsk";
        internal const string TellRpc = "CysaRa_KeepMixedTell";
        internal const int Wire = 3;
        const float DropGap = 1.4f, StandOff = 8f, ServerWait = 20f, CarryWait = 8f;
        const int MostLines = 300, MostFileLines = 2000;
        const string HelperHint = "The server needs BepInEx/config/cysara-testpilot.flag holding " + ServeFlag
            + " before it starts, and the test character on the adminlist.txt in its save folder; docs/KEEPALL-MIXED.md has the commands";

        static ZRoutedRpc _told;
        static PilotKeepWatch _watch;

        /// <summary>
        /// Maps each suite name to its coroutine in the pilot's table. The watcher is started only
        /// when the running pilot's suite list holds a name starting with keepall1126mixed,
        /// compared without case, so ordinary runs never set it up.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["keepall1126write"] = Write;
            TestPilot.Suites["keepall1126check"] = CheckOff;
            TestPilot.Suites["keepall1126back"] = Back;
            TestPilot.Suites["keepall1126mixed"] = Mixed;
            TestPilot.Suites["keepall1126mixedback"] = MixedBack;
            TestPilot.Suites["keepall1126grave"] = Graveyard;
            if (TestPilot.Instance != null && TestPilot.Instance.SuiteNames.Any(n => n.StartsWith("keepall1126mixed", StringComparison.OrdinalIgnoreCase))) Watching();
        }

        /// <summary>
        /// True when the name starts with any entry of Prefixes, compared case-sensitively; a null
        /// name is never ours.
        /// </summary>
        internal static bool Ours(string name)
        {
            if (name == null) return false;
            foreach (string p in Prefixes) if (name.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Same prefix test as Ours, but against the Conjured list.
        /// </summary>
        internal static bool IsConjured(string name)
        {
            if (name == null) return false;
            foreach (string c in Conjured) if (name.StartsWith(c, StringComparison.Ordinal)) return true;
            return false;
        }

        internal static BaseUnityPlugin LodgePlugin()
        {
            // Null when the Lodge plugin is not loaded or the lookup throws, so callers only need
            // a null check.
            try { return Chainloader.PluginInfos.TryGetValue(LodgeGuid, out PluginInfo p) && p != null ? p.Instance : null; } catch { return null; }
        }

        /// <summary>
        /// Falls back to scanning every loaded assembly by simple name, so Lodge code is still
        /// found when its plugin instance is not listed by the chainloader.
        /// </summary>
        internal static Assembly LodgeAssembly()
        {
            BaseUnityPlugin p = LodgePlugin();
            if (p != null) return p.GetType().Assembly;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == LodgeAssemblyName) return a;
            return null;
        }

        /// <summary>
        /// Prefers the plugin metadata version. Otherwise it uses the assembly version, giving "?"
        /// when the assembly has none and an empty string when no Lodge assembly is loaded at all.
        /// </summary>
        internal static string LodgeVersion()
        {
            try { if (Chainloader.PluginInfos.TryGetValue(LodgeGuid, out PluginInfo p) && p?.Metadata != null) return p.Metadata.Version.ToString(); }
            catch { }
            Assembly a = LodgeAssembly();
            return a != null ? a.GetName().Version?.ToString() ?? "?" : "";
        }

        internal static ConfigFile FileOf(string section, string key)
        {
            ConfigDefinition d = new ConfigDefinition(section, key);
            // The CysaRa settings are checked first, so a setting present in both files is
            // read and written in that one.
            if (Plugin.Settings != null && Plugin.Settings.ContainsKey(d)) return Plugin.Settings;
            // Null when neither file defines the setting; Value then reads it as an empty string
            // and Switch lists it as missing.
            ConfigFile f = LodgePlugin()?.Config;
            return f != null && f.ContainsKey(d) ? f : null;
        }

        /// <summary>
        /// One state file per world name, so sweeps in different worlds do not read each other's
        /// state.
        /// </summary>
        static string StatePath(TestPilot t) { return Path.Combine(t.OutDir, Mark + "-" + t.WorldName + ".txt"); }

        /// <summary>
        /// Wraps a synchronous body as a coroutine so t.Run can take it. The body runs on the first
        /// MoveNext and the enumerator ends at once.
        /// </summary>
        static IEnumerator Do(TestPilot.Check c, Action<TestPilot.Check> body) { body(c); yield break; }

        static string Short(IEnumerable<string> list, int max = 700) { return TestPilot.Short(string.Join(", ", list.ToArray()), max); }

        /// <summary>
        /// Writes a tab-separated table, UTF-8 without a byte order mark, named with the pilot tag.
        /// A write failure is only noted, so it never fails the check it belongs to.
        /// </summary>
        static void Table(TestPilot t, TestPilot.Check c, string name, IEnumerable<string> lines)
        {
            try
            {
                string path = Path.Combine(t.OutDir, Mark + "-" + name + "-" + t.Tag + ".tsv");
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                c.Put(name + "_file", path);
            }
            catch (Exception e) { c.Note("could not write the " + name + " table: " + e.Message); }
        }

        static IEnumerator Write(TestPilot t)
        {
            // In a remote session the whole write sweep is skipped with a note; nothing is
            // switched or built.
            if (PilotKit.Remote)
            {
                yield return t.Run("keepall1126write", "solo world", c =>
                {
                    c.Skip("the keep everything sweep runs in a solo world; a server with features off and a player with them on is keepall1126mixed");
                });
                yield break;
            }
            PilotKeepMap map = null;
            yield return t.Run("keepall1126write", "features and their things, found in the code", c => Do(c, k =>
            {
                map = PilotKeepScan.Discover();
                Coverage(t, k, map);
            }), 600);
            // Discovery threw or never ran, so there is nothing to switch or build and the sweep
            // stops.
            if (map == null) yield break;

            string path = StatePath(t);
            // The previous state is read only so SwitchOn and the safe setting can reuse the
            // values recorded before the first run. A rerun after an interrupted sweep then still
            // remembers the settings as they were originally, not the ones the sweep left behind.
            PilotKeepState old = null;
            try { old = PilotKeepState.Load(path); }
            catch (Exception e) { TestPilot.Log("the old keep everything state could not be read, starting fresh: " + e.Message); }
            PilotKeepState st = new PilotKeepState();
            Dictionary<string, PilotKeepMade> made = new Dictionary<string, PilotKeepMade>(StringComparer.Ordinal);

            yield return t.Run("keepall1126write", "every feature with things switched on", c => Do(c, k => SwitchOn(k, st, map, old)), 120);
            // Realtime waits keep running even when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(2f);
            yield return t.Run("keepall1126write", "a cleared test ground", c => Ground(c, st, old), 300);
            yield return t.Run("keepall1126write", "items with their data in chests and the bag", c => MakeItems(c, st, map, made), 900);
            yield return t.Run("keepall1126write", "pieces and world objects placed", c => PlaceThings(c, st, map, made), 1200);
            yield return t.Run("keepall1126write", "creatures spawned and tamed where they can be", c => SpawnCreatures(c, st, map, made), 900);
            yield return t.Run("keepall1126write", "how things work with the features on", c => Baseline(c, made), 600);
            yield return t.Run("keepall1126write", "saved, and what stays after a short wait", c => Settle(t, c, st, map, made, path), 300);
            // Each feature goes to its recorded Off value. The new values take effect from the
            // next launch, which CheckOff expects.
            yield return t.Run("keepall1126write", "every feature with things switched off for the next launch", c => Do(c, k =>
                Switch(k, st.Features.Select(f => new KeyValuePair<string, string>(f.Id, f.Off)), "off")), 120);
            yield return new WaitForSecondsRealtime(6f);
            // Compares the things against the saved state right after switching off in the running
            // game, under its own tag, before any relaunch.
            yield return t.Run("keepall1126write", "kept when switched off during play", c => Compare(t, c, st, "switchedoff"), 300);
            // Leaves the player standing half a metre above the test ground centre, but only when
            // the state recorded an area.
            if (PilotKit.Me != null && st.HasArea) yield return PilotKit.MoveTo(st.Area + Vector3.up * 0.5f);
        }

        static IEnumerator CheckOff(TestPilot t)
        {
            string path = StatePath(t);
            PilotKeepState st = null;
            yield return t.Run("keepall1126check", "state from the first launch", c => Do(c, k => { st = Loaded(k, path); }), 120);
            // Without a state file Loaded has already skipped, so the rest of the launch is
            // skipped as well.
            if (st == null) yield break;

            // Confirms the settings really are off before any comparison, so a failure here means
            // the later results do not test the off case.
            yield return t.Run("keepall1126check", "every feature with things is off", c => Do(c, k => Expect(k, st, false)), 120);
            yield return t.Run("keepall1126check", "zones around the test ground loaded", c => Zones(c, st), 300);
            yield return t.Run("keepall1126check", "everything still registered with the features off", c => Do(c, k =>
            {
                Dictionary<string, string> kinds = PilotKeepScan.Kinds();
                Registered(k, st.Registered, kinds, "registered with the features on but missing with them off");
                // The registry with features off replaces any earlier record and is saved straight
                // away. Back relies on it to find prefabs that exist only while a feature is on.
                st.RegisteredOff.Clear();
                foreach (KeyValuePair<string, string> kv in kinds) st.RegisteredOff[kv.Key] = kv.Value;
                st.Save(path);
            }), 120);
            yield return t.Run("keepall1126check", "every thing and item kept with the same data", c => Compare(t, c, st, "off"), 300);
            yield return t.Run("keepall1126check", "bag and chests survive a save with the features off", c => RoundTrip(t, c, st), 300);
            // Puts every feature back to its On value so the third launch, Back, starts with them
            // on.
            yield return t.Run("keepall1126check", "every feature with things back on for the next launch", c => Do(c, k =>
                Switch(k, st.Features.Select(f => new KeyValuePair<string, string>(f.Id, f.On)), "on")), 120);
        }

        static IEnumerator Back(TestPilot t)
        {
            string path = StatePath(t);
            PilotKeepState st = null;
            yield return t.Run("keepall1126back", "state from the first launch", c => Do(c, k => { st = Loaded(k, path); }), 120);
            if (st == null) yield break;

            yield return t.Run("keepall1126back", "every feature with things is on again", c => Do(c, k => Expect(k, st, true)), 120);
            yield return t.Run("keepall1126back", "zones around the test ground loaded", c => Zones(c, st), 300);
            yield return t.Run("keepall1126back", "everything registered again", c => Do(c, k =>
            {
                Dictionary<string, string> now = PilotKeepScan.Kinds();
                Registered(k, st.Registered, now, "registered in the first launch but missing now");
                // Runs only if CheckOff recorded the off registry; if that launch was skipped,
                // this step compares just against the first launch.
                if (st.RegisteredOff.Count > 0)
                {
                    // onlyOn holds names registered now but absent with features off, sorted
                    // ordinally. Lost keeps only those whose kind Savable accepts. For example, if
                    // onlyOn holds one item and one effect, the item fails the check and the
                    // effect only adds to the count.
                    List<string> onlyOn = now.Keys.Where(n => !st.RegisteredOff.ContainsKey(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
                    List<string> lost = onlyOn.Where(n => PilotKeepMap.Savable(now[n])).ToList();
                    k.Put("registered_only_with_features_on", onlyOn.Count);
                    if (onlyOn.Count > 0) k.Put("only_on", Short(onlyOn, 3000));
                    if (lost.Count > 0)
                    {
                        k.Fail(lost.Count + " CysaRa item(s), piece(s), creature(s) or object(s) are registered only while their feature is on, so a world loaded with it off loses them: " + Short(lost, 700));
                        // Returning here keeps the effects-only note from being added on top of a
                        // failure.
                        return;
                    }
                    if (onlyOn.Count > 0) k.Note(onlyOn.Count + " effect prefab(s) are registered only while their feature is on; effects are never saved, so nothing is lost");
                }
            }), 120);
            yield return t.Run("keepall1126back", "every thing and item still there with the same data", c => Compare(t, c, st, "back"), 300);
            yield return t.Run("keepall1126back", "items equip again", c => Equips(c, st), 600);
            yield return t.Run("keepall1126back", "pieces work again", c => Works(c, st), 600);
            yield return t.Run("keepall1126back", "tames follow again", c => Follow(c, st), 300);
            yield return t.Run("keepall1126back", "test ground cleared and settings put back", c => Clean(t, c, st, path), 300);
        }

        /// <summary>
        /// Skips the check and returns null when the state file is missing or unreadable as state.
        /// Otherwise it reports how many things, items, features and gone entries the first launch
        /// recorded.
        /// </summary>
        static PilotKeepState Loaded(TestPilot.Check c, string path)
        {
            PilotKeepState st = PilotKeepState.Load(path);
            if (st == null)
            {
                c.Skip("no " + Path.GetFileName(path) + "; run keepall1126write in the same lane first");
                return null;
            }
            c.Put("things", st.Things.Count);
            c.Put("items", st.Items.Count);
            c.Put("features", st.Features.Count);
            c.Put("gone_with_features_on", st.Gone.Count);
            return st;
        }

        /// <summary>
        /// Reports what discovery found, writes the feature, thing, kind and via table, and fails
        /// when saved things have no owning feature. Unclaimed things would keep existing in saves
        /// while the sweep could never switch their feature off.
        /// </summary>
        static void Coverage(TestPilot t, TestPilot.Check c, PilotKeepMap map)
        {
            List<PilotKeepFeature> toggled = map.Toggled();
            c.Put("seconds", map.Seconds.ToString("0.0", CultureInfo.InvariantCulture));
            c.Put("types_scanned", map.Types);
            c.Put("methods_scanned", map.Methods);
            c.Put("registering_types", map.Registering);
            c.Put("hubs", map.Hubs);
            c.Put("server_on_off_settings", map.Features.Count);
            c.Put("features_with_things", toggled.Count);
            c.Put("megin", map.Megin.Length > 0 ? map.Megin : "not loaded");
            c.Put("megin_types_scanned", map.MeginTypes);
            // A feature whose setting is not in the CysaRa file comes from the Lodge add on.
            c.Put("megin_features_with_things", toggled.Count(f => FileOf(f.Section, f.Key) != Plugin.Settings));
            // Counts the saved prefabs whose names carry the Lodge prefix.
            c.Put("megin_prefabs_kept_in_saves", map.Claims.Keys.Count(k => k.StartsWith("MPL_", StringComparison.Ordinal)));
            if (map.Megin.Length == 0) c.Note("Megin (the Lodge add on) is not loaded in this game, so its MPL_ things are left out of the sweep");

            foreach (string kind in new[] { "item", "piece", "creature", "object", "effect", "location" })
                c.Put("prefabs_" + kind, map.Kinds.Values.Count(v => v == kind));
            c.Put("prefabs_kept_in_saves", map.Claims.Count);
            c.Put("unclaimed_count", map.Unclaimed.Count);
            foreach (PilotKeepFeature f in toggled)
                c.Put("feature " + f.Id, f.Things.Count + ": " + Short(f.Things, 400));

            // Unclaimed things go in the same table with "(none)" as their feature, so one file
            // shows the whole mapping.
            List<string> rows = new List<string> { "feature\tthing\tkind\tvia" };
            foreach (PilotKeepFeature f in toggled)
                foreach (string thing in f.Things)
                    rows.Add(f.Id + "\t" + thing + "\t" + map.Kinds[thing] + "\t" + (map.Via.TryGetValue(thing, out string via) ? via : ""));
            foreach (string u in map.Unclaimed)
                rows.Add("(none)\t" + u + "\t" + map.Kinds[u] + "\t" + (map.Via.TryGetValue(u, out string uvia) ? uvia : ""));
            Table(t, c, "map", rows);

            if (map.Unclaimed.Count > 0)
            {
                c.Put("unclaimed", Short(map.Unclaimed, 4000));
                c.Fail(map.Unclaimed.Count + " CysaRa thing(s) kept in saves that no feature claims, so the sweep cannot switch their feature off: " + Short(map.Unclaimed, 700));
            }
            // With no toggled features the rest of the sweep would have nothing to test, so this
            // counts as a discovery failure.
            c.Expect(toggled.Count > 0, "no feature claims anything, the discovery found nothing");
        }

        /// <summary>
        /// Works out each feature's On value, collects it, and writes them all in one Switch call.
        /// The Keep items safe setting is forced to false in the same call.
        /// </summary>
        static void SwitchOn(TestPilot.Check c, PilotKeepState st, PilotKeepMap map, PilotKeepState old)
        {
            List<string> wasOff = new List<string>();
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            Dictionary<string, PilotKeepFeature> before = old != null
                ? old.Features.ToDictionary(f => f.Id, f => f, StringComparer.Ordinal)
                : new Dictionary<string, PilotKeepFeature>(StringComparer.Ordinal);
            foreach (PilotKeepFeature f in map.Toggled())
            {
                string now = Value(f.Section, f.Key);
                // Before comes from the old state when that state recorded a non-empty value;
                // otherwise it is the current setting.
                f.Before = before.TryGetValue(f.Id, out PilotKeepFeature was) && was.Before.Length > 0 ? was.Before : now;
                // A choice feature keeps its current value unless that is "Off" or empty.
                // Otherwise it takes the first option that is not "Off", or "Off" if there is
                // none. With options Off, Small and Large, a current Off gives Small and a current
                // Large stays Large; plain features use "true".
                f.On = f.Choice
                    ? (now != "Off" && now.Length > 0 ? now : f.Options.FirstOrDefault(o => o != "Off") ?? "Off")
                    : "true";
                // Any feature whose current text differs from its On value counts as off at start,
                // including choice features that were on under another name.
                if (now != f.On) wasOff.Add(f.Id);
                values.Add(new KeyValuePair<string, string>(f.Id, f.On));
                st.Features.Add(f);
            }
            // The original Keep items safe value is kept across reruns the same way as Before.
            st.SafeBefore = old != null && old.SafeBefore.Length > 0 ? old.SafeBefore : Value(SafeSection, SafeKey);
            values.Add(new KeyValuePair<string, string>(SafeSection + "/" + SafeKey, "false"));
            c.Put("off_at_start", wasOff.Count);
            if (wasOff.Count > 0)
            {
                c.Put("off_at_start_list", Short(wasOff, 3000));
                c.Note(wasOff.Count + " feature(s) were off when the game started and are on from now; anything they only register at startup shows up when keepall1126back compares the registries. To start fully on, write the list with python tools/testpilot/keepall.py features <file> and pass it as MP_FEATURES to isolated.py configure");
            }
            c.Put("keep_items_safe_before", st.SafeBefore);
            Switch(c, values, "on");
        }

        /// <summary>
        /// Returns the setting in its TOML string form, such as "true" or an option name, so
        /// callers compare plain strings. Returns an empty string when no file defines it.
        /// </summary>
        internal static string Value(string section, string key)
        {
            ConfigFile f = FileOf(section, key);
            if (f == null) return "";
            ConfigEntryBase e = f[new ConfigDefinition(section, key)];
            return TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType);
        }

        /// <summary>
        /// Keys are "Section/Key", split at the first slash, so a section name must not contain one
        /// while a key may.
        /// </summary>
        static void Switch(TestPilot.Check c, IEnumerable<KeyValuePair<string, string>> values, string what)
        {
            if (Plugin.Settings == null)
            {
                c.Fail("no CysaRa settings file");
                return;
            }
            int changed = 0, megin = 0;
            List<string> missing = new List<string>(), refused = new List<string>();
            // Automatic saving is turned off for each file touched, so setting many entries does
            // not rewrite the file each time. The finally block restores the old flags even if a
            // conversion throws, and each file is then saved once.
            Dictionary<ConfigFile, bool> saving = new Dictionary<ConfigFile, bool>();
            saving[Plugin.Settings] = Plugin.Settings.SaveOnConfigSet;
            Plugin.Settings.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<string, string> v in values)
                {
                    int cut = v.Key.IndexOf('/');
                    ConfigDefinition d = new ConfigDefinition(v.Key.Substring(0, cut), v.Key.Substring(cut + 1));
                    ConfigFile f = FileOf(d.Section, d.Key);
                    if (f == null)
                    {
                        missing.Add(v.Key);
                        continue;
                    }
                    if (!saving.ContainsKey(f))
                    {
                        saving[f] = f.SaveOnConfigSet;
                        f.SaveOnConfigSet = false;
                    }
                    if (f != Plugin.Settings) megin++;
                    ConfigEntryBase e = f[d];
                    try
                    {
                        object value = TomlTypeConverter.ConvertToValue(v.Value, e.SettingType);
                        // Assigns only when the value differs, so changed counts real changes.
                        // Setting a feature that is already on adds nothing.
                        if (!object.Equals(e.BoxedValue, value))
                        {
                            e.BoxedValue = value;
                            changed++;
                        }
                        // Reading the value back as text catches entries that end up holding
                        // something other than what was asked for. Their keys are listed as
                        // refused.
                        if (TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType) != v.Value) refused.Add(v.Key);
                    }
                    catch (Exception ex) { refused.Add(v.Key + " (" + ex.Message + ")"); }
                }
            }
            finally
            {
                foreach (KeyValuePair<ConfigFile, bool> s in saving) s.Key.SaveOnConfigSet = s.Value;
            }
            // Saving happens after the flags are restored; the follow-up calls run with the files
            // already written.
            foreach (ConfigFile file in saving.Keys) file.Save();
            Plugin.SavedSettings();
            ConfigGuard.Remember(Plugin.Settings.ConfigFilePath);
            // The lock file is rewritten only when the lock setting is on locally, and its result
            // is reported.
            if (Plugin.LockSettings != null && Plugin.LockSettings.LocalValue) c.Put("lock_written", SettingsLock.Write(Plugin.Settings));
            c.Put("switched_" + what, changed);
            if (megin > 0) c.Put("megin_settings_" + what, megin);
            if (missing.Count > 0) c.Put("missing_settings", Short(missing, 700));
            if (refused.Count > 0) c.Fail(refused.Count + " setting(s) would not take the " + what + " value: " + Short(refused, 700));
        }

        /// <summary>
        /// Exact string comparison of each feature's current setting against the On or Off value
        /// stored in the state; any mismatch fails the check.
        /// </summary>
        static void Expect(TestPilot.Check c, PilotKeepState st, bool on)
        {
            List<string> wrong = new List<string>();
            foreach (PilotKeepFeature f in st.Features)
            {
                string now = Value(f.Section, f.Key);
                if (now != (on ? f.On : f.Off)) wrong.Add(f.Id + "=" + now);
            }
            c.Put("features", st.Features.Count);
            c.Put("wrong", wrong.Count);
            if (wrong.Count > 0)
                c.Fail(wrong.Count + " feature(s) are not " + (on ? "on" : "off") + " as the last launch left them, so this launch does not test what it should: " + Short(wrong, 700));
        }

        /// <summary>
        /// Searches at random for a dry, flat, mostly Meadows square of about 100 metres. The fixed
        /// seed makes the sequence of candidates repeat for the same start point and world.
        /// </summary>
        static Vector3 FindArea(Vector3 near, TestPilot.Check c)
        {
            WorldGenerator gen = WorldGenerator.instance;
            // Falls back to 30 as the water level when the zone system is not available.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            System.Random rnd = new System.Random(1126);
            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue, spread = 0f;
            int notMeadows = 0;
            // Stops after 2500 candidates, or sooner once a score of 1.5 or less is found.
            for (int i = 0; i < 2500 && bestScore > 1.5f; i++)
            {
                float angle = (float)(rnd.NextDouble() * Math.PI * 2d);
                // Candidates lie in a ring 300 to 3000 metres from the start point, in any
                // direction.
                float dist = 300f + (float)rnd.NextDouble() * 2700f;
                Vector3 at = near + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                float low = float.MaxValue, high = float.MinValue;
                int other = 0;
                bool dry = true;
                // Samples an 11 by 11 grid at 10 metre steps. The first point that is below water
                // level plus 1.5, or in the Ocean, Mountain, AshLands or DeepNorth biome, marks
                // the candidate wet and ends the sampling.
                for (float x = -50f; x <= 50f && dry; x += 10f)
                {
                    for (float z = -50f; z <= 50f && dry; z += 10f)
                    {
                        Vector3 p = at + new Vector3(x, 0f, z);
                        float h = gen.GetHeight(p.x, p.z);
                        Heightmap.Biome b = gen.GetBiome(p);
                        if (h < water + 1.5f || b == Heightmap.Biome.Ocean || b == Heightmap.Biome.Mountain
                            || b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) dry = false;
                        if (b != Heightmap.Biome.Meadows) other++;
                        low = Mathf.Min(low, h);
                        high = Mathf.Max(high, h);
                    }
                }
                // Height spread plus half a point for each sample outside Meadows. A spread of 3
                // metres with 2 such samples scores 4, so a flat meadow beats a flatter forest
                // edge.
                float score = high - low + other * 0.5f;
                if (dry && score < bestScore)
                {
                    bestScore = score;
                    spread = high - low;
                    notMeadows = other;
                    // The result sits at the terrain height of the candidate's centre, not at the
                    // lowest or highest sample.
                    best = new Vector3(at.x, gen.GetHeight(at.x, at.z), at.z);
                }
            }
            // No candidate was ever dry, so the score never moved from its start value and the
            // smaller flat-land search is used instead.
            if (bestScore == float.MaxValue)
            {
                c.Note("no wide dry ground found, using the flattest small spot");
                return PilotDev5.FlatLand(near, c);
            }
            c.Put("ground_spread", PilotKit.F(spread));
            c.Put("ground_points_not_meadows", notMeadows);
            return best;
        }
    }
}
