/*
 * Detects a fixed table of other BepInEx plugins, first by GUID and then by name pattern, and
 * reports where each one found overlaps CysaRa. For each such plugin it works out which overlaps
 * are live, meaning the other plugin's gate is on and at least one matching CysaRa setting is on,
 * and which keyboard shortcuts both sides bind to the same combination. Check runs at most once
 * per five seconds of unscaled time, rebuilds the shared Current list and builds a signature
 * string. Only a changed signature makes Report log per-mod lines, and Report then calls Tell,
 * which shows a summary to the local player once. Refresh and OnSpawn clear the throttle so the
 * next Check runs at once. The BaoAside and SenealAside rule tables and GateSignature expose the
 * same config reads to the step-aside logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa
{
    // Finds the other mods someone running CysaRa is most likely to have, and says where the two overlap.
    internal static class OtherMods
    {
        /// <summary>
        /// The Guid constants are looked up directly in Chainloader.PluginInfos, while the Package
        /// and Name constants are handed to the StepAside rules below; the Name constants are regex
        /// patterns.
        /// </summary>
        internal const string SenealGuid = "seneaL.valheim.ui";
        internal const string JarlsGuid = "com.damia.ageofjarls";
        internal const string SenealPackage = "seneaL-SeneaL_UI";
        internal const string SenealName = "^seneal(valheim)?ui$";
        internal const string BaoGuid = "brivovel.astafaraios.BrivovelAbsoluteOverhaul";
        internal const string BaoPackage = "Brivovel-brivovel_Absolute_Overhaul";
        internal const string BaoName = "^brivovelabsoluteoverhaul$";
        internal const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";

        /// <summary>
        /// A missing plugin counts as off, but a missing or unreadable CustomUI entry counts as on,
        /// because Truthy falls back to true.
        /// </summary>
        internal static bool SenealOn() => Loaded(SenealGuid) && Truthy(Read(SenealGuid, "General", "CustomUI"), true);

        /// <summary>
        /// Needs three things: the plugin is loaded, its General/CustomUI entry is on, and
        /// Elements/&lt;element&gt; is on. Any missing entry counts as on, so a loaded plugin with
        /// no "Compass" entry still answers true for "Compass".
        /// </summary>
        internal static bool SenealDraws(string element)
        {
            if (!Loaded(SenealGuid)) return false;
            if (!Truthy(Read(SenealGuid, "General", "CustomUI"), true)) return false;
            return Truthy(Read(SenealGuid, "Elements", element), true);
        }

        /// <summary>
        /// The mod must be loaded and the named entry must not read as off; an entry that is absent
        /// counts as on.
        /// </summary>
        internal static bool BaoOn(string section, string key) => Loaded(BaoGuid) && Truthy(Read(BaoGuid, section, key), true);

        internal static bool BaoArrows()
        {
            // The feature switch must be on before the arrow setting matters at all.
            if (!BaoOn("01 - Features", "Fishing & Throwing")) return false;
            var throwing = Read(BaoGuid, "30 - Fishing and Throwing", "Arrow Recovery Chance");
            // An absent arrow entry counts as on; otherwise Truthy decides. A float of 0.25 gives
            // true and 0f gives false.
            return throwing == null || Truthy(throwing, true);
        }

        /// <summary>
        /// Unscaled time before which Check returns at once; setting it to 0 makes the next Check
        /// run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Signature of the last pass that was reported; null forces the next Check to call Report.
        /// </summary>
        private static string _sig;
        /// <summary>
        /// Cleared and refilled in place by every Check, and handed out read-only through All.
        /// </summary>
        private static readonly List<Found> Current = new List<Found>();
        /// <summary>
        /// Last text logged for each GUID, so an unchanged block is not logged again when the
        /// overall signature changed only because of another mod.
        /// </summary>
        private static readonly Dictionary<string, string> Told =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Once set, Tell never shows the on-screen summary again for the rest of the session,
        /// since the field is static.
        /// </summary>
        private static bool _toldPlayer;

        internal static IReadOnlyList<Found> All => Current;

        /// <summary>
        /// Returns the loaded plugin that matches the neighbour, or null when none does.
        /// </summary>
        private static PluginInfo Find(Neighbour neighbour)
        {
            // An exact GUID hit wins. An empty Guid skips straight to the name patterns.
            if (!string.IsNullOrEmpty(neighbour.Guid)
                && Chainloader.PluginInfos.TryGetValue(neighbour.Guid, out var byGuid)
                && byGuid?.Metadata != null)
                return byGuid;

            // A neighbour that has no patterns and no GUID hit counts as absent.
            if (neighbour.Names.Length == 0) return null;

            // Returns the first match in dictionary enumeration order, and that order is not
            // defined by Dictionary.
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                // Our own plugin is skipped so a broad pattern can never match CysaRa itself.
                if (info?.Metadata == null || info.Metadata.GUID == "cysara") continue;
                // Each pattern is tried against both the GUID and the display name, after both
                // pass through StepAside.Squash.
                var guid = StepAside.Squash(info.Metadata.GUID);
                var name = StepAside.Squash(info.Metadata.Name);
                if (neighbour.Names.Any(r => r.IsMatch(guid) || r.IsMatch(name))) return info;
            }
            return null;
        }

        /// <summary>
        /// Only checks that the plugin is listed with metadata. Unlike ConfigOf, it does not need
        /// an Instance.
        /// </summary>
        internal static bool Loaded(string guid) =>
            Chainloader.PluginInfos.TryGetValue(guid, out var info) && info != null && info.Metadata != null;

        /// <summary>
        /// Returns null when the plugin is missing, has no Instance yet, or throws, so callers
        /// treat every failure as having no config.
        /// </summary>
        private static ConfigFile ConfigOf(string guid)
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info != null && info.Instance != null)
                    return info.Instance.Config;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the entry's boxed value, or null when the plugin, its config or the section/key
        /// pair is missing, or when reading throws. Truthy then maps that null to its fallback.
        /// </summary>
        internal static object Read(string guid, string section, string key)
        {
            var config = ConfigOf(guid);
            if (config == null) return null;
            try
            {
                var def = new ConfigDefinition(section, key);
                if (config.ContainsKey(def)) return config[def].BoxedValue;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Checks run in order: null, then bool, int and float, then trimmed text. A double 0.0 is
        /// none of those types, so it becomes the text "0" and gives false, while 0.5 gives true.
        /// Text such as "Hidden" is lowercased and gives false. An enum such as "Auto" or any other
        /// text gives true, and blank text gives the fallback.
        /// </summary>
        internal static bool Truthy(object value, bool fallback)
        {
            if (value == null) return fallback;
            if (value is bool b) return b;
            if (value is int i) return i != 0;
            if (value is float f) return f != 0f;

            var text = value.ToString().Trim();
            if (text.Length == 0) return fallback;
            switch (text.ToLowerInvariant())
            {
                case "false":
                case "off":
                case "no":
                case "0":
                case "vanilla":
                case "hidden":
                case "none":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Yields "[Section] Key=Combo" for each shortcut entry in another plugin's config. As an
        /// iterator, none of this runs until the caller enumerates it.
        /// </summary>
        private static IEnumerable<string> KeysOf(string guid)
        {
            var config = ConfigOf(guid);
            if (config == null) yield break;

            List<ConfigEntryBase> entries = null;
            // The entries are gathered into a list inside try/catch because C# does not allow
            // yield return inside a try that has a catch clause. If reading fails, entries stays
            // null and nothing is yielded.
            try { entries = config.Keys.ToList().Select(d => config[d]).ToList(); }
            catch (Exception) { }
            if (entries == null) yield break;

            foreach (var entry in entries)
            {
                var combo = Shortcut(entry?.BoxedValue);
                if (combo != null)
                    yield return "[" + entry.Definition.Section + "] " + entry.Definition.Key + "=" + combo;
            }
        }

        /// <summary>
        /// A KeyboardShortcut becomes its modifiers followed by its main key, joined with "+". For
        /// example, LeftControl with main key T gives "LeftControl+T". A bare KeyCode gives its
        /// name. KeyCode.None or any other type gives null, which callers treat as "not a key".
        /// </summary>
        private static string Shortcut(object value)
        {
            if (value is KeyboardShortcut shortcut)
            {
                if (shortcut.MainKey == KeyCode.None) return null;
                // Modifiers keep their stored order, so the same keys listed in a different order
                // give a different string and will not be seen as a clash.
                return string.Join("+", shortcut.Modifiers.Select(k => k.ToString()).Concat(new[] { shortcut.MainKey.ToString() }));
            }
            if (value is KeyCode key)
                return key != KeyCode.None ? key.ToString() : null;
            return null;
        }

        /// <summary>
        /// Builds a map from each of their combo strings to the labels bound to it, then checks
        /// each CysaRa shortcut whose feature is on against that map. Matching is exact text, so
        /// "T" and "LeftControl+T" do not clash.
        /// </summary>
        private static List<string> KeyClashes(string guid, string mod)
        {
            var clashes = new List<string>();
            if (Plugin.Settings == null) return clashes;

            var theirs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var line in KeysOf(guid))
            {
                // Splits at the last '=' because a combo string never contains one, while the
                // section or key label in front of it might.
                int eq = line.LastIndexOf('=');
                var combo = line.Substring(eq + 1);
                if (!theirs.TryGetValue(combo, out var names))
                    theirs[combo] = names = new List<string>();
                names.Add(line.Substring(0, eq));
            }
            // If the other plugin has no shortcuts, CysaRa's own settings are never read.
            if (theirs.Count == 0) return clashes;

            List<ConfigEntryBase> ours;
            try { ours = Plugin.Settings.Keys.ToList().Select(d => Plugin.Settings[d]).ToList(); }
            catch (Exception) { return clashes; }

            foreach (var entry in ours)
            {
                if (entry == null || !FeatureOn(entry.Definition)) continue;
                var combo = Shortcut(entry.BoxedValue);
                // Each clash reads like "Trash items key (Delete) and SomeMod 1.0 [Inventory]
                // TrashKey". A combo bound under several of their entries lists all of them.
                if (combo != null && theirs.TryGetValue(combo, out var names))
                    clashes.Add(entry.Definition.Key + " (" + combo + ") and " + mod + " " + string.Join(", ", names));
            }
            return clashes;
        }

        // Tells a feature's own enabled entry from the key that fires it, so a key whose feature is off clashes with nothing.
        private static bool FeatureOn(ConfigDefinition definition)
        {
            var key = definition.Key;
            // Only keys ending in " key" are tied to an enabled entry; any other shortcut always
            // counts as live.
            if (!key.EndsWith(" key", StringComparison.Ordinal)) return true;
            // Strips the four characters of " key", so "Trash items key" looks up "Trash items" in
            // the same section.
            var enabled = new ConfigDefinition(definition.Section, key.Substring(0, key.Length - 4));
            // With no such entry, or one that is not a bool, the key is treated as live.
            if (!Plugin.Settings.ContainsKey(enabled) || !(Plugin.Settings[enabled].BoxedValue is bool)) return true;
            // Goes through On, so a synced effective value wins over the local entry.
            return On(definition.Section + "/" + enabled.Key);
        }

        /// <summary>
        /// Clears only the throttle. _sig is kept, so Report runs only if the result actually
        /// changed.
        /// </summary>
        internal static void Refresh()
        {
            _next = 0f;
            Check();
        }

        /// <summary>
        /// The key has the form "Section/Key". The value comes from ConfigSync's effective value,
        /// then its option effective value, then the local Plugin.Settings entry as text. If none
        /// is found, the result is false.
        /// </summary>
        internal static bool On(string key)
        {
            string o = ConfigSync.EffectiveValue(key) ?? ConfigSync.OptionEffectiveValue(key);

            if (o == null && Plugin.Settings != null)
            {
                int slash = key.IndexOf('/');
                // The split is at the first slash, and a key with no slash or an empty section
                // stays null and gives false. For example, "8 - Containers/Craft from nearby
                // chests" becomes section "8 - Containers" and key "Craft from nearby chests".
                if (slash > 0)
                {
                    var def = new ConfigDefinition(key.Substring(0, slash), key.Substring(slash + 1));
                    if (Plugin.Settings.ContainsKey(def) && Plugin.Settings[def].BoxedValue != null)
                        o = Plugin.Settings[def].BoxedValue.ToString();
                }
            }
            return Truthy(o, false);
        }

        /// <summary>
        /// Writes one character per rule, "1" when the rule has no When gate or the gate returns
        /// true, and "0" otherwise. A mod that is not loaded contributes nothing. For example,
        /// three Seneal rules with the middle one off and Bao absent give "101|". Flipping any gate
        /// changes the string.
        /// </summary>
        internal static string GateSignature()
        {
            var seneal = Loaded(SenealGuid)
                ? string.Concat(SenealAside.Select(r => r.When == null || r.When() ? "1" : "0"))
                : "";
            var bao = Loaded(BaoGuid)
                ? string.Concat(BaoAside.Select(r => r.When == null || r.When() ? "1" : "0"))
                : "";
            return seneal + "|" + bao;
        }

        internal static void Check()
        {
            // Throttle: a full pass happens at most once every five seconds of unscaled time, so
            // pausing does not stop the clock.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 5f;

            var all = new List<Found>();
            // Current keeps the order of the Neighbours table.
            foreach (var n in Neighbours)
            {
                var info = Find(n);
                if (info == null) continue;

                var found = new Found
                {
                    Guid = info.Metadata.GUID,
                    Mod = info.Metadata.Name + " " + info.Metadata.Version,
                    Neighbour = n
                };
                foreach (var o in n.Overlaps)
                {
                    bool theirs;
                    // A gate that throws counts as on, so an unreadable setting still reports the
                    // overlap instead of hiding it.
                    try { theirs = o.Theirs(); }
                    catch (Exception) { theirs = true; }
                    if (!theirs) continue;
                    // An overlap is live only when at least one of its CysaRa settings is on as
                    // well.
                    if (o.Ours.Any(On)) found.Active.Add(o);
                }

                // A failure while comparing keys leaves an empty list, so the mod is still
                // reported.
                try { found.KeyClashes = KeyClashes(found.Guid, found.Mod); }
                catch (Exception) { found.KeyClashes = new List<string>(); }

                all.Add(found);
            }

            // The signature joins each mod's GUID, its live overlap ids and its clash texts, for
            // example "guid:senea_ore,senea_trash:". Any change there triggers Report.
            var sig = string.Join("|", all.Select(f =>
                f.Guid + ":" + string.Join(",", f.Active.Select(o => o.Id)) + ":" + string.Join(",", f.KeyClashes)));

            // Current is replaced on every pass, even when nothing changed, so All and Summary
            // always show the latest pass.
            Current.Clear();
            Current.AddRange(all);
            if (string.Equals(sig, _sig, StringComparison.Ordinal)) return;
            _sig = sig;
            Report();
        }

        private static void Report()
        {
            foreach (var found in Current)
            {
                var n = found.Neighbour;
                var lines = new List<string>();
                // A mod found with no live overlaps and no clashes gets a single info line.
                if (!found.Any)
                {
                    lines.Add(found.Mod + " is loaded. It " + n.Intro + ", but none of those CysaRa parts are on right now, so the two stay out of each other's way.");
                }
                else
                {
                    lines.Add(found.Mod + " is loaded. It " + n.Intro + ". CysaRa keeps running beside it and does not switch anything off for this, so here is what to watch for.");
                    foreach (var o in found.Active)
                        lines.Add(found.Mod + " and CysaRa " + string.Join(", ", o.Ours.Where(On).Select(k => k.Substring(k.IndexOf('/') + 1))) + ": " + o.Log);
                    foreach (var clash in found.KeyClashes)
                        lines.Add("Same key: CysaRa " + clash + ". Both react to one press. Change one of them.");
                }

                var text = string.Join("\n", lines);
                // Skips the mod if this exact block was already logged for it.
                if (Told.TryGetValue(found.Guid, out var told) && string.Equals(told, text, StringComparison.Ordinal)) continue;
                Told[found.Guid] = text;
                foreach (var line in lines)
                {
                    // Warning level is used when something overlaps; otherwise the line is logged
                    // as info.
                    if (found.Any) Plugin.Log.LogWarning(line);
                    else Plugin.Log.LogInfo(line);
                }
            }
            // Runs after every Report, but the _toldPlayer flag keeps the on-screen message to one
            // showing.
            Tell();
        }

        private static void Tell()
        {
            // Needs both a summary and a local player. If either is missing, the flag stays false
            // so a later call can try again.
            if (_toldPlayer) return;
            var summary = Summary();
            var player = Player.m_localPlayer;
            if (summary == null || player == null) return;
            _toldPlayer = true;
            player.Message(MessageHud.MessageType.TopLeft, summary, 0, null, false);
        }

        /// <summary>
        /// Clears both the throttle and the signature so Report runs in full; Told still suppresses
        /// log blocks that have not changed.
        /// </summary>
        internal static void OnSpawn()
        {
            _next = 0f;
            _sig = null;
            Check();
            Tell();
        }

        /// <summary>
        /// Only mods with live overlaps count, so key clashes alone never produce a summary. Null
        /// means there is nothing to show.
        /// </summary>
        internal static string Summary()
        {
            var active = Current.Where(f => f.Active.Count > 0).ToList();
            if (active.Count == 0) return null;
            return Loc.T("compat_overlap_summary", string.Join("; ", active.Select(f => f.Mod + ": " + Parts(f))));
        }

        /// <summary>
        /// Each live overlap is looked up as "compat_ov_" + Id, and the clash count is added under
        /// "compat_ov_keys". For example, senea_ore plus two clashes gives two labels, with 2
        /// passed to the second. A mod with neither gets "compat_ov_none".
        /// </summary>
        internal static string Parts(Found found)
        {
            var parts = found.Active.Select(o => Loc.T("compat_ov_" + o.Id)).ToList();
            if (found.KeyClashes.Count > 0) parts.Add(Loc.T("compat_ov_keys", found.KeyClashes.Count));
            if (parts.Count == 0) return Loc.T("compat_ov_none");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// The third argument of each rule lists CysaRa settings in the same Section/Key form that
        /// On uses, and the last argument is the When gate that GateSignature calls. Each gate here
        /// reads the other mod's config through BaoOn or BaoArrows.
        /// </summary>
        internal static readonly StepAside.Rule[] BaoAside =
        {
            new StepAside.Rule("bao_area_repair", "repairing every damaged piece near you with one hammer press",
                new[] { "3 - Building/Area repair radius" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("29 - Quality of Life - Area Repair", "Enable Area Repair")),
            new StepAside.Rule("bao_paths", "moving faster on roads and paths",
                new[] { "2 - Player/Path speed multiplier", "2 - Player/Ground effects" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("20 - Quality of Life - Paths", "Enable Path Travel")),
            new StepAside.Rule("bao_food_curve", "how fast food wears off",
                new[] { "2 - Player/Food decay curve" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("16 - Survival - Food", "Enable Gentler Food Decay")),
            new StepAside.Rule("bao_shield", "putting your shield back on with a one handed weapon",
                new[] { "4 - Combat/Shield follows weapon" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("32 - Combat - Quality of Life", "Auto Equip Recent Shield")),
            new StepAside.Rule("bao_crossbow", "keeping crossbows loaded when you put them away",
                new[] { "4 - Combat/Keep crossbows loaded" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("32 - Combat - Quality of Life", "Keep Crossbow and Grappling Hook Loaded")),
            new StepAside.Rule("bao_arrows", "getting arrows back after a shot",
                new[] { "4 - Combat/Arrow recovery chance", "4 - Combat/Arrow recovery by arrow kind", "4 - Combat/Arrow recovery from kills" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoArrows()),
            new StepAside.Rule("bao_bees", "beehives speeding up crops nearby",
                new[] { "5 - Production/Beehives speed up crops" }, new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("28 - Farming & Water", "Enable Beehive Pollination")),
        };

        /// <summary>
        /// The table goes through StepAside.OnlyHere before it is stored. The first two rules have
        /// no gate, so GateSignature writes "1" for them whenever they remain.
        /// </summary>
        internal static readonly StepAside.Rule[] SenealAside = StepAside.OnlyHere(new[]
        {
            new StepAside.Rule("equipment_slots", "equipment, food and ammo slots",
                new[] { "9 - Crafting and inventory/Equipment and quick slots allowed" }, new[] { SenealPackage }, new[] { SenealName }),
            new StepAside.Rule("bag_rows", "rows added to your bag",
                new[] { "9 - Crafting and inventory/Extra inventory rows", "9 - Crafting and inventory/Bag rows past 9" }, new[] { SenealPackage }, new[] { SenealName }),
            new StepAside.Rule("senea_status", "the status effect list",
                new[] { "1 - Quality of Life/Compact status effects", "1 - Quality of Life/Status icons follow the minimap" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("StatusEffects")),
            new StepAside.Rule("senea_crafting", "the search box, sort button and pinned recipes in the crafting window",
                new[] { "1 - Quality of Life/Crafting search", "1 - Quality of Life/Craft sort button", "1 - Quality of Life/Pinned recipes" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Crafting")),
            new StepAside.Rule("senea_hud", "moving HUD pieces, food colours on the health bar and the ammo count on the hotbar",
                new[] { "1 - Quality of Life/Move HUD pieces", "1 - Quality of Life/Coloured food bars", "1 - Quality of Life/Ammo count on the hotbar" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Hotbar") || SenealDraws("Health")),
            new StepAside.Rule("senea_compass", "the compass bar at the top of the screen",
                new[] { "1 - Quality of Life/Compass" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Compass") && !Truthy(Read(SenealGuid, "Elements", "CompassHidden"), false)),
            new StepAside.Rule("senea_bars", "health written on creature and boss bars",
                new[] { "1 - Quality of Life/Health on creature bars" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("EnemyBars") || SenealDraws("BossBars")),
            new StepAside.Rule("senea_edges", "the screen edge warnings for low health and stamina",
                new[] { "1 - Quality of Life/Screen edge warnings" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn() && Truthy(Read(SenealGuid, "HUD", "AlertFlash"), true)),
            new StepAside.Rule("senea_map", "zooming the map closer",
                new[] { "1 - Quality of Life/Map zooms closer" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("WorldMap")),
            new StepAside.Rule("senea_grave", "putting gear back on from your grave",
                new[] { "1 - Quality of Life/Grave puts your gear back on" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Inventory")),
            new StepAside.Rule("senea_store", "buying several at once at traders",
                new[] { "1 - Quality of Life/Buy several at traders" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Store")),
            new StepAside.Rule("senea_minimap", "the round minimap and the view cone",
                new[] { "1 - Quality of Life/Round minimap", "1 - Quality of Life/View cone on the map" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Minimap")),
            new StepAside.Rule("senea_mappins", "map pin looks, clusters and portal links",
                new[] { "1 - Quality of Life/Map pin style", "1 - Quality of Life/Map pin colours", "1 - Quality of Life/Map pin clusters", "1 - Quality of Life/Portal links on the map" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("WorldMap")),
            new StepAside.Rule("senea_trails", "trails to the chests used for crafting",
                new[] { "1 - Quality of Life/Show chests used for crafting" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn() && Truthy(Read(SenealGuid, "Crafting", "ChestLinks"), true)),
            new StepAside.Rule("senea_wallet", "the coin wallet",
                new[] { "9 - Crafting and inventory/Coin wallet" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Inventory") && Truthy(Read(SenealGuid, "Inventory", "Wallet"), true)),
            new StepAside.Rule("senea_hall", "the Hall interface style",
                new[] { "1 - Quality of Life/Interface style" }, new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn()),
        });

        /// <summary>
        /// Neighbours with an empty Guid are found only by their patterns, and those with a GUID
        /// and no patterns only by GUID. Gates that return true make the other mod's presence alone
        /// enough. The Truthy fallbacks differ: a missing SmelterAuto or Ore Detect entry counts as
        /// off, while the other gates count a missing entry as on.
        /// </summary>
        private static readonly Neighbour[] Neighbours =
        {
            new Neighbour(SenealGuid, new string[0],
                "draws its own interface and has a few gameplay helpers of its own that CysaRa also has",
                new[]
                {
                    new Overlap("senea_chests", new[] { "8 - Containers/Craft from nearby chests" },
                        () => Truthy(Read(SenealGuid, "Crafting", "FromChests"), true) || Truthy(Read(SenealGuid, "Crafting", "BuildFromChests"), true),
                        "Both take crafting and building materials from nearby chests. Turn one off: SeneaL UI's [Crafting] FromChests and BuildFromChests, or CysaRa's Craft from nearby chests."),
                    new Overlap("senea_fuel", new[] { "5 - Production/Stations fuel themselves" },
                        () => Truthy(Read(SenealGuid, "Crafting", "SmelterAuto"), false),
                        "Both top up smelters, kilns and fires by themselves. Turn one off: SeneaL UI's [Crafting] SmelterAuto or CysaRa's Stations fuel themselves."),
                    new Overlap("senea_ore", new[] { "1 - Quality of Life/Mark ore on your map" },
                        () => Truthy(Read(SenealGuid, "Ore", "Detect"), false),
                        "Both put ore deposits on your map, so each deposit can get two pins. Turn one off: SeneaL UI's [Ore] Detect or CysaRa's Mark ore on your map."),
                    new Overlap("senea_trash", new[] { "9 - Crafting and inventory/Trash items" },
                        () => Truthy(Read(SenealGuid, "Inventory", "Trash"), true),
                        "Both let you delete items from the bag, each with its own key. That is fine, just know that both keys work."),
                    new Overlap("senea_harvest", new[] { "5 - Production/Bulk harvest" },
                        () => Truthy(Read(SenealGuid, "Harvest", "AreaPickup"), true),
                        "Both pick everything around you at once. They use different keys, so both work, but one press of each picks twice the area you might expect."),
                }),
            new Neighbour(JarlsGuid, new string[0],
                "brings settlements, settlers who follow and fight for you, work totems and sieges on settlements, which CysaRa also has its own versions of",
                new[]
                {
                    new Overlap("jarls_companions", new[] { "0 - Features/Companions" },
                        () => true,
                        "CysaRa companions and AgeOfJarls settlers both follow you and fight. They were not made for each other, so watch whether they fight each other or get in each other's way."),
                    new Overlap("jarls_work", new[] { "0 - Features/Companion jobs" },
                        () => true,
                        "CysaRa companion jobs and AgeOfJarls work totems both put people to work at stations, gardens and kitchens. Keep them in different places, so two workers do not fight over one station."),
                    new Overlap("jarls_villages", new[] { "6 - World/Village", "6 - World/Village growth" },
                        () => true,
                        "CysaRa villages and AgeOfJarls settlements are separate things. A settlement founded inside or next to a CysaRa village can mix up who lives where, so found them apart."),
                    new Overlap("jarls_sieges", new[] { "4 - Combat/Village raids", "4 - Combat/Settlement assaults", "0 - Features/Upgraded sieges" },
                        () => true,
                        "Both mods send raids. CysaRa raids and AgeOfJarls sieges can land at the same time and stack on top of each other, so expect harder nights."),
                }),
            new Neighbour(CllcGuid, new[] { "^creaturelevel(and)?(loot)?control$" },
                "gives creatures more stars and can change their health, damage and loot. CysaRa already steps aside on stars and on enemy health and damage for it when Step aside for other mods is on",
                new[]
                {
                    new Overlap("cllc_bosses", new[] { "6 - World/Boss scaling" },
                        () => true,
                        "Both can make a boss tougher for every player near it, and the two add up. Keep one: CreatureLevelAndLootControl's boss settings or CysaRa's Boss scaling."),
                }),
            new Neighbour("", new[] { "^goo?s?combatoverhaul", "^gco$" },
                "changes how fights work, and CysaRa has a few combat helpers of its own",
                new[]
                {
                    new Overlap("gco_block", new[] { "4 - Combat/Reliable block" },
                        () => true,
                        "Both can change what a block does. If blocking feels wrong, turn off CysaRa's Reliable block first."),
                    new Overlap("gco_dodge", new[] { "0 - Features/Dodge skill bonuses", "1 - Quality of Life/Double tap to dodge" },
                        () => true,
                        "Both can change dodging. If a dodge costs or does something you do not expect, turn off the CysaRa one first."),
                }),
            new Neighbour("", new[] { "^brivovel.*absolute", "^absoluteoverhaul" },
                "adds and changes a lot of items, recipes and creatures",
                new[]
                {
                    new Overlap("brivovel_recipes", new[] { "9 - Crafting and inventory/Recipe changes" },
                        () => true,
                        "Both change recipes. If a recipe costs something odd, clear CysaRa's Recipe changes first and see whether it comes back right."),
                    new Overlap("brivovel_hud", new[] { "1 - Quality of Life/Move HUD pieces" },
                        () => true,
                        "Both can move HUD pieces. Once a piece is moved in Brivovel's layout editor, Brivovel puts it back every frame, so move that piece in one of them only."),
                    new Overlap("brivovel_unlocks", new[] { "1 - Quality of Life/New unlock pop ups" },
                        () => BaoOn("27 - Quality of Life - Interface", "Unlock Notifications"),
                        "Brivovel shows unlocks in its own list, so pop ups CysaRa hides can still show up there."),
                    new Overlap("brivovel_ship_pins", new[] { "1 - Quality of Life/Ships and portals on the map", "1 - Quality of Life/Auto pin ships you leave" },
                        () => true,
                        "Both can pin your ships on the map, so a ship can show two markers. Keep one of them on."),
                    new Overlap("brivovel_wisplight", new[] { "6 - World/Wisplight clear radius multiplier" },
                        () => true,
                        "Brivovel also sizes the Wisplight's clear circle by its quality, so the two can stack."),
                    new Overlap("brivovel_torch", new[] { "6 - World/Torch keeps off the freeze" },
                        () => true,
                        "Brivovel's warm torches stop Cold and this turns Freezing into Cold, so together a torch takes away winter cold completely."),
                }),
            new Neighbour("", new[] { "^(treextr)?pathofvalheiman$" },
                "can give your gear a rarity and magic of its own",
                new[]
                {
                    new Overlap("pov_loot", new[] { "6 - World/Loot rarity", "6 - World/Enchanting" },
                        () => !CysaRa.Content.OtherLoot.Manual,
                        "Both can mark the same piece of gear. If Path of Valheiman gives gear a rarity on this server, turn on Another mod handles loot rarity so only one mod marks it. Boss sets still drop, plain."),
                }),
        };

        /// <summary>
        /// Id appears in the signature and in the localisation key. Ours holds CysaRa setting
        /// paths, Theirs gates the overlap on the other mod's side, and Log is the line Report
        /// writes.
        /// </summary>
        internal sealed class Overlap
        {
            public readonly string Id;
            public readonly string[] Ours;
            public readonly Func<bool> Theirs;
            public readonly string Log;

            public Overlap(string id, string[] ours, Func<bool> theirs, string log)
            {
                Id = id;
                Ours = ours;
                Theirs = theirs;
                Log = log;
            }
        }

        internal sealed class Neighbour
        {
            public readonly string Guid;
            public readonly Regex[] Names;
            public readonly string Intro;
            public readonly Overlap[] Overlaps;

            public Neighbour(string guid, string[] names, string intro, Overlap[] overlaps)
            {
                Guid = guid;
                // The patterns are compiled once, at table creation, and match case-insensitively
                // and culture-invariantly.
                Names = names.Select(n => new Regex(n, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();
                Intro = intro;
                Overlaps = overlaps;
            }
        }

        internal sealed class Found
        {
            public string Guid;
            public string Mod;
            public Neighbour Neighbour;
            /// <summary>
            /// True when there is a live overlap or a key clash. Report uses it to choose the
            /// wording and log level, while Summary looks only at Active.
            /// </summary>
            public bool Any => Active.Count > 0 || KeyClashes.Count > 0;
            public List<Overlap> Active = new List<Overlap>();
            public List<string> KeyClashes = new List<string>();
        }
    }
}
