/*
 * Detects a fixed table of other BepInEx plugins loaded beside CysaRa, reads their config through
 * the chainloader, and logs where their features overlap CysaRa settings that are on. Check finds
 * each Neighbours entry by exact GUID or by regex over the squashed GUID and name, evaluates every
 * Overlap's Theirs predicate and Ours keys, and gathers hotkeys both sides bind, storing the
 * results in Current. A signature of those results gates Report, which logs per plugin only text
 * that changed and then lets Tell show a single player message. Check is throttled to five
 * seconds, and Refresh and OnSpawn clear that throttle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Knowledge about the other mods that run alongside this one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every mod here is optional. A neighbour is found by its GUID or, failing that,
    /// by matching its squashed GUID and name against its patterns.
    /// </para>
    /// <para>
    /// For every neighbour found, the overlaps whose condition holds on their side and
    /// whose CysaRa settings are on are collected, together with hotkeys both
    /// mods bind, and reported to the log whenever that picture changes.
    /// </para>
    /// </remarks>
    internal static class OtherMods
    {
        /// <summary>
        /// Exact key for the Chainloader.PluginInfos lookups in Loaded, ConfigOf and Find. The
        /// Neighbour entry built on it has no patterns, so only a plugin registered under exactly
        /// this GUID is found for it.
        /// </summary>
        internal const string SenealGuid = "seneaL.valheim.ui";
        /// <summary>
        /// The Neighbour entry for this GUID also has no patterns, so its overlaps are reported
        /// only for a plugin registered under exactly this GUID.
        /// </summary>
        internal const string JarlsGuid = "com.damia.ageofjarls";
        /// <summary>
        /// Find tries this GUID first. The entry built on it also carries a pattern over the
        /// squashed name, so a plugin registered under another GUID can still be matched.
        /// </summary>
        internal const string CllcGuid = "org.bepinex.plugins.creaturelevelcontrol";

        /// <summary>When <see cref="Check"/> may look again, and what it saw last time.</summary>
        static float _next;
        /// <summary>
        /// Last signature Check built from its findings; Report runs only when a new one differs.
        /// It starts null and OnSpawn sets it back to null, and a built signature is never null (an
        /// empty scan gives an empty string), so the next Check then always reports.
        /// </summary>
        static string _overlapSignature;
        /// <summary>
        /// Set the first time Tell shows its message. Nothing clears it, so the local player sees
        /// at most one overlap message while this class lives.
        /// </summary>
        static bool _toldPlayer;

        /// <summary>
        /// Refilled in place at the end of each full Check and handed out read-only through All;
        /// Report and Summary read it.
        /// </summary>
        static readonly List<Found> Current = new List<Found>();
        /// <summary>
        /// Per matched plugin GUID, the exact text last logged for it. It is never cleared, so an
        /// unchanged report for a plugin is not logged twice, even after OnSpawn forces Report to
        /// run.
        /// </summary>
        static readonly Dictionary<string, string> Told = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>One known conflict: ours, theirs, and what it does.</summary>
        internal sealed class Overlap
        {
            /// <summary>
            /// Goes into the Check signature and forms the localisation key "compat_ov_" + Id that
            /// Parts looks up.
            /// </summary>
            public readonly string Id;
            /// <summary>
            /// CysaRa setting keys written "Section/Key", the form On splits at the first slash.
            /// The overlap counts when any one of them is on, and Report lists only those that are.
            /// </summary>
            public readonly string[] Ours;
            /// <summary>
            /// Checks the other mod's side, usually by reading its config. Check treats a throw
            /// from it as true, so an unreadable side still reports the overlap.
            /// </summary>
            public readonly Func<bool> Theirs;
            /// <summary>
            /// Advice sentence that Report appends after the list of CysaRa settings that are on.
            /// </summary>
            public readonly string Log;

            public Overlap(string id, string[] ours, Func<bool> theirs, string log)
            {
                Id = id; Ours = ours; Theirs = theirs; Log = log;
            }
        }

        /// <summary>One known neighbour: how to recognise it and what it rides over.</summary>
        internal sealed class Neighbour
        {
            /// <summary>
            /// Exact GUID that Find tries first. An empty string skips that lookup, so only Names
            /// can find the plugin.
            /// </summary>
            public readonly string Guid;
            /// <summary>
            /// Matched against StepAside.Squash of each plugin's GUID and name, never the raw text,
            /// so the patterns are written against the squashed form.
            /// </summary>
            public readonly Regex[] Names;
            /// <summary>
            /// A clause that Report places after "It " in both of its opening sentences, so it
            /// reads as a verb phrase with no closing full stop.
            /// </summary>
            public readonly string Intro;
            public readonly Overlap[] Overlaps;

            public Neighbour(string guid, string[] names, string intro, Overlap[] overlaps)
            {
                Guid = guid;
                // Patterns are compiled once, case-insensitive and culture-invariant. Because the
                // table holding them is a static field initialiser, a malformed pattern throws
                // during type initialisation of OtherMods rather than at match time.
                Names = names.Select(n => new Regex(n, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    .ToArray();
                Intro = intro;
                Overlaps = overlaps;
            }
        }

        /// <summary>
        /// The result one Check produced for one matched plugin. A fresh instance is built on every
        /// scan, and Report, Summary and Parts read it.
        /// </summary>
        internal sealed class Found
        {
            /// <summary>
            /// GUID of the plugin actually matched, which may differ from Neighbour.Guid when a
            /// pattern found it. Told and the signature are keyed on this one.
            /// </summary>
            public string Guid;
            /// <summary>
            /// Display label "Name Version" from the plugin metadata, used as the prefix of every
            /// log line and summary part for it.
            /// </summary>
            public string Mod;
            public Neighbour Neighbour;
            /// <summary>
            /// Overlaps whose Theirs held or threw and that have at least one CysaRa key on, kept
            /// in the Neighbour's table order.
            /// </summary>
            public List<Overlap> Active = new List<Overlap>();
            /// <summary>
            /// One text per CysaRa hotkey that matches a shortcut in the other mod's config, built
            /// by KeyClashes.
            /// </summary>
            public List<string> KeyClashes = new List<string>();
            /// <summary>
            /// Picks warning or info logging and the opening sentence in Report. Summary looks at
            /// Active alone, so a plugin with only key clashes is logged but not shown to the
            /// player.
            /// </summary>
            public bool Any => Active.Count > 0 || KeyClashes.Count > 0;
        }

        // ---- SeneaL UI ------------------------------------------------------

        internal const string SenealPackage = "seneaL-SeneaL_UI";
        /// <summary>
        /// Squashed-name pattern used by the SenealAside rules; the Neighbour entry for SenealGuid
        /// carries no patterns of its own.
        /// </summary>
        internal const string SenealName = "^seneal(valheim)?ui$";

        /// <summary>Whether SeneaL UI is loaded with its custom interface on.</summary>
        internal static bool SenealOn()
        {
            // False while the plugin is absent. A CustomUI value that is missing or unreadable
            // comes back null from Read and counts as on through Truthy's true fallback.
            return Loaded(SenealGuid) && Truthy(Read(SenealGuid, "General", "CustomUI"), true);
        }

        /// <summary>Whether SeneaL UI draws one element of the interface itself.</summary>
        internal static bool SenealDraws(string element)
        {
            // An absent plugin gives false without reading any config.
            if (!Loaded(SenealGuid)) return false;
            // Both the master CustomUI switch and the element's own switch must be on, and each
            // defaults to on when missing. With CustomUI "false" and Elements/Hotbar true,
            // SenealDraws("Hotbar") is false.
            return Truthy(Read(SenealGuid, "General", "CustomUI"), true) &&
                   Truthy(Read(SenealGuid, "Elements", element), true);
        }

        /// <summary>
        /// Conditions for StepAside, passed through StepAside.OnlyHere before being stored. Each
        /// lambda reads the other mod's config every time it is called rather than caching a value.
        /// GateSignature counts a rule whose When is null as in force.
        /// </summary>
        internal static readonly StepAside.Rule[] SenealAside = StepAside.OnlyHere(new[]
        {
            new StepAside.Rule("equipment_slots", "equipment, food and ammo slots",
                new[] { "9 - Crafting and inventory/Equipment and quick slots allowed" },
                new[] { SenealPackage }, new[] { SenealName }),
            new StepAside.Rule("bag_rows", "rows added to your bag",
                new[] { "9 - Crafting and inventory/Extra inventory rows", "9 - Crafting and inventory/Bag rows past 9" },
                new[] { SenealPackage }, new[] { SenealName }),
            new StepAside.Rule("senea_status", "the status effect list",
                new[] { "1 - Quality of Life/Compact status effects", "1 - Quality of Life/Status icons follow the minimap" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("StatusEffects")),
            new StepAside.Rule("senea_crafting", "the search box, sort button and pinned recipes in the crafting window",
                new[] { "1 - Quality of Life/Crafting search", "1 - Quality of Life/Craft sort button", "1 - Quality of Life/Pinned recipes" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Crafting")),
            new StepAside.Rule("senea_hud", "moving HUD pieces, food colours on the health bar and the ammo count on the hotbar",
                new[] { "1 - Quality of Life/Move HUD pieces", "1 - Quality of Life/Coloured food bars", "1 - Quality of Life/Ammo count on the hotbar" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Hotbar") || SenealDraws("Health")),
            new StepAside.Rule("senea_compass", "the compass bar at the top of the screen",
                new[] { "1 - Quality of Life/Compass" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Compass") && !Truthy(Read(SenealGuid, "Elements", "CompassHidden"), false)),
            new StepAside.Rule("senea_bars", "health written on creature and boss bars",
                new[] { "1 - Quality of Life/Health on creature bars" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("EnemyBars") || SenealDraws("BossBars")),
            new StepAside.Rule("senea_edges", "the screen edge warnings for low health and stamina",
                new[] { "1 - Quality of Life/Screen edge warnings" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn() && Truthy(Read(SenealGuid, "HUD", "AlertFlash"), true)),
            new StepAside.Rule("senea_map", "zooming the map closer",
                new[] { "1 - Quality of Life/Map zooms closer" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("WorldMap")),
            new StepAside.Rule("senea_grave", "putting gear back on from your grave",
                new[] { "1 - Quality of Life/Grave puts your gear back on" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Inventory")),
            new StepAside.Rule("senea_store", "buying several at once at traders",
                new[] { "1 - Quality of Life/Buy several at traders" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Store")),
            new StepAside.Rule("senea_minimap", "the round minimap and the view cone",
                new[] { "1 - Quality of Life/Round minimap", "1 - Quality of Life/View cone on the map" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Minimap")),
            new StepAside.Rule("senea_mappins", "map pin looks, clusters and portal links",
                new[] { "1 - Quality of Life/Map pin style", "1 - Quality of Life/Map pin colours", "1 - Quality of Life/Map pin clusters", "1 - Quality of Life/Portal links on the map" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("WorldMap")),
            new StepAside.Rule("senea_trails", "trails to the chests used for crafting",
                new[] { "1 - Quality of Life/Show chests used for crafting" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn() && Truthy(Read(SenealGuid, "Crafting", "ChestLinks"), true)),
            new StepAside.Rule("senea_wallet", "the coin wallet",
                new[] { "9 - Crafting and inventory/Coin wallet" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealDraws("Inventory") && Truthy(Read(SenealGuid, "Inventory", "Wallet"), true)),
            new StepAside.Rule("senea_hall", "the Hall interface style",
                new[] { "1 - Quality of Life/Interface style" },
                new[] { SenealPackage }, new[] { SenealName },
                () => SenealOn()),
        });

        // ---- Brivovel absolute overhaul --------------------------------------

        internal const string BaoGuid = "brivovel.astafaraios.BrivovelAbsoluteOverhaul";
        /// <summary>Its package id.</summary>
        internal const string BaoPackage = "Brivovel-brivovel_Absolute_Overhaul";
        /// <summary>
        /// Squashed-name pattern used by the BaoAside rules.
        /// </summary>
        internal const string BaoName = "^brivovelabsoluteoverhaul$";

        /// <summary>Whether a Brivovel setting is on, read from its own config.</summary>
        internal static bool BaoOn(string section, string key)
        {
            // Loaded is checked first, then the setting with a fallback of on, so a key missing
            // from this plugin's config counts as enabled.
            return Loaded(BaoGuid) && Truthy(Read(BaoGuid, section, key), true);
        }

        /// <summary>Brivovel's fishing and throwing on, and still giving arrows back
        /// after a shot.</summary>
        internal static bool BaoArrows()
        {
            // Arrow recovery sits under the fishing and throwing switch, so with that switch off
            // nothing else is read.
            if (!BaoOn("01 - Features", "Fishing & Throwing")) return false;
            // The chance can be numeric, so it goes through Truthy. A float 0 gives false and 0.25
            // gives true. A type that Truthy does not test directly is judged by its text, where
            // "0" is false and "0.5" is true.
            object v = Read(BaoGuid, "30 - Fishing and Throwing", "Arrow Recovery Chance");
            // A missing chance setting counts as recovery still being on.
            return v == null || Truthy(v, true);
        }

        /// <summary>Brivovel's tooltip presentation is drawing the styled tooltips,
        /// which fold the item text down to its first lines, and no other tooltip
        /// mod has taken over from it.</summary>
        internal static bool BaoFoldsTooltips()
        {
            // The presentation switch is the gate; every later step can only turn the answer to
            // false.
            if (!BaoOn("31 - Interface - Tooltips", "Enable BAO Tooltip Presentation")) return false;
            // ZenUI takes over only when Brivovel's own auto disable switch is on or missing.
            if (Loaded("ZenDragon.ZenUI") &&
                Truthy(Read(BaoGuid, "31 - Interface - Tooltips", "Auto Disable BAO Tooltip With ZenUI"), true)) return false;
            // Any of these other tooltip mods being present is taken to replace Brivovel's
            // tooltips.
            if (Loaded(SenealGuid) || Loaded("randyknapp.mods.epicloot") || NamedLoaded("runeforging")) return false;
            // The last step is the display style. Only "Detailed", in any letter case, unfolds the
            // text; a missing value or anything else, such as "Compact", means folding.
            object v = Read(BaoGuid, "31 - Interface - Tooltips", "BAO Tooltip Display Style");
            return v == null || !string.Equals(v.ToString(), "Detailed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike SenealAside, this array is stored as written, without StepAside.OnlyHere, and two
        /// of its entries set Local on their Rule.
        /// </summary>
        internal static readonly StepAside.Rule[] BaoAside =
        {
            new StepAside.Rule("bao_area_repair", "repairing every damaged piece near you with one hammer press",
                new[] { "3 - Building/Area repair radius" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("29 - Quality of Life - Area Repair", "Enable Area Repair")),
            new StepAside.Rule("bao_paths", "moving faster on roads and paths",
                new[] { "2 - Player/Path speed multiplier", "2 - Player/Ground effects" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("20 - Quality of Life - Paths", "Enable Path Travel")),
            new StepAside.Rule("bao_food_curve", "how fast food wears off",
                new[] { "2 - Player/Food decay curve" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("16 - Survival - Food", "Enable Gentler Food Decay")),
            new StepAside.Rule("bao_shield", "putting your shield back on with a one handed weapon",
                new[] { "4 - Combat/Shield follows weapon" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("32 - Combat - Quality of Life", "Auto Equip Recent Shield")),
            new StepAside.Rule("bao_crossbow", "keeping crossbows loaded when you put them away",
                new[] { "4 - Combat/Keep crossbows loaded" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("32 - Combat - Quality of Life", "Keep Crossbow and Grappling Hook Loaded")),
            new StepAside.Rule("bao_arrows", "getting arrows back after a shot",
                new[] { "4 - Combat/Arrow recovery chance", "4 - Combat/Arrow recovery by arrow kind", "4 - Combat/Arrow recovery from kills" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoArrows()),
            new StepAside.Rule("bao_bees", "beehives speeding up crops nearby",
                new[] { "5 - Production/Beehives speed up crops" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("28 - Farming & Water", "Enable Beehive Pollination")),
            new StepAside.Rule("bao_crouch", "a lower body while you crouch",
                new[] { "2 - Player/Smaller body when crouching", "2 - Player/Crouch height" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("27 - Quality of Life - Sneak", "Adjust Crouched Collider")),
            new StepAside.Rule("bao_ledge", "pulling yourself out of the water onto a ledge",
                new[] { "2 - Player/Hop out of water" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("31 - Movement", "Enable Contextual Ledge Climb")),
            new StepAside.Rule("bao_reset_ground", "putting the ground back with the hoe",
                new[] { "3 - Building/Reset ground on the hoe" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("27 - Quality of Life - Advanced", "Enable Terrain Reset")),
            new StepAside.Rule("bao_shield_bash", "bashing with your shield",
                new[] { "4 - Combat/Tower shield bash", "4 - Combat/Tower shield bash damage" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("32 - Combat - Shield Bash", "Enable Shield Bash")),
            new StepAside.Rule("bao_map_search", "searching the pins on the big map",
                new[] { "1 - Quality of Life/Map pin search" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("27 - Quality of Life - Interface", "Enable Map Pin Search")) { Local = true },
            new StepAside.Rule("bao_support", "showing how well a piece is held up while you build",
                new[] { "3 - Building/Support numbers while building" },
                new[] { BaoPackage }, new[] { BaoName },
                () => BaoOn("27 - QoL - Building Health", "Enable Hammer Health Display") &&
                      BaoOn("27 - QoL - Building Health", "Show Support")) { Local = true },
        };

        /// <summary>A loaded mod whose name or GUID holds a fragment, so a fork of a
        /// mod we conflict with, or one named differently, is still found.</summary>
        internal static bool NamedLoaded(string part)
        {
            // Scans every loaded plugin and compares the fragment with an ordinal Contains against
            // the squashed name and GUID, so the fragment has to be written in squashed form, as
            // the one in BaoFoldsTooltips is.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Entries without metadata are skipped rather than dereferenced.
                if (info?.Metadata == null) continue;
                if (StepAside.Squash(info.Metadata.Name).Contains(part) ||
                    StepAside.Squash(info.Metadata.GUID).Contains(part)) return true;
            }
            return false;
        }

        // ---- Brivovel monster mayhem -----------------------------------------

        internal const string BmmGuid = "brivovel.astafaraios.BrivovelMonsterMayhem";
        internal const string BmmPackage = "Brivovel-brivovel_MonsterMayehm";
        internal const string BmmName = "^brivovelmonstermayhem$";

        /// <summary>
        /// Same rule as BaoOn: an absent plugin gives false, and a missing key counts as on.
        /// </summary>
        internal static bool BmmOn(string section, string key)
        {
            return Loaded(BmmGuid) && Truthy(Read(BmmGuid, section, key), true);
        }

        /// <summary>Whether Monster mayhem holds random events back until more than
        /// one player is on.</summary>
        internal static bool BmmHoldsRaids()
        {
            if (!Loaded(BmmGuid)) return false;
            // The player threshold may arrive as any boxed type, so it is converted below rather
            // than cast.
            object v = Read(BmmGuid, "10 - Creature Systems", "Minimum Players For Random Events");
            // Convert.ToInt32 decides: 2 gives true, 1 or 0 gives false, and a float 1.6 rounds to
            // 2 and gives true. A missing value counts as holding raids back, and a value that
            // cannot convert, such as text that is not a number, throws and is also taken as true.
            try { return v == null || Convert.ToInt32(v) > 1; } catch (Exception) { return true; }
        }

        /// <summary>
        /// Two rules, each gated on the plugin's own taming switch for one animal.
        /// </summary>
        internal static readonly StepAside.Rule[] BmmAside =
        {
            new StepAside.Rule("bmm_deer", "taming deer",
                new[] { "6 - World/Tameable deer" },
                new[] { BmmPackage }, new[] { BmmName },
                () => BmmOn("31 - Deer", "Enable Deer Taming")),
            new StepAside.Rule("bmm_hares", "taming hares",
                new[] { "6 - World/Tameable hares" },
                new[] { BmmPackage }, new[] { BmmName },
                () => BmmOn("32 - Hare", "Enable Hare Taming")),
        };

        /// <summary>Whether a CysaRa setting is on, taking the value a server
        /// synced before the one in the local file.</summary>
        internal static bool On(string key)
        {
            // Lookup order is ConfigSync.EffectiveValue, then ConfigSync.OptionEffectiveValue, and
            // only when both give null the local entry in Plugin.Settings. For the local entry the
            // key is split at its first slash, so "8 - Containers/Craft from nearby chests"
            // becomes section "8 - Containers" and key "Craft from nearby chests". A key with no
            // slash, or one that starts with a slash, skips the local lookup.
            string v = ConfigSync.EffectiveValue(key) ?? ConfigSync.OptionEffectiveValue(key); if (v == null && Plugin.Settings != null) { int gap = key.IndexOf('/'); if (gap > 0) { var def = new ConfigDefinition(key.Substring(0, gap), key.Substring(gap + 1)); if (Plugin.Settings.ContainsKey(def)) v = Plugin.Settings[def].BoxedValue?.ToString(); } }
            // The fallback here is false, the opposite of the reads of other mods, so an unknown
            // or unset CysaRa key counts as off. Any text that is not in Truthy's false list, such
            // as "True", counts as on.
            return Truthy(v, false);
        }

        // ---- Finding and reading other mods ---------------------------------

        /// <summary>The neighbours found by the last <see cref="Check"/>.</summary>
        internal static IReadOnlyList<Found> All => Current;

        /// <summary>
        /// Exact GUID lookup first, then a pattern scan. Returns null when neither finds a plugin
        /// with metadata.
        /// </summary>
        static PluginInfo Find(Neighbour neighbour)
        {
            if (!string.IsNullOrEmpty(neighbour.Guid) &&
                Chainloader.PluginInfos.TryGetValue(neighbour.Guid, out PluginInfo byGuid) &&
                byGuid?.Metadata != null) return byGuid;
            // An entry with no patterns stops after the GUID lookup.
            if (neighbour.Names.Length == 0) return null;
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // This mod's own GUID is skipped so that broad patterns cannot match CysaRa
                // itself.
                if (info?.Metadata == null || info.Metadata.GUID == "cysara") continue;
                string guid = StepAside.Squash(info.Metadata.GUID);
                string name = StepAside.Squash(info.Metadata.Name);
                // Returns the first plugin the dictionary enumeration reaches whose squashed GUID
                // or name matches any pattern. When several match, that enumeration order decides
                // which one is reported.
                if (neighbour.Names.Any(r => r.IsMatch(guid) || r.IsMatch(name))) return info;
            }
            return null;
        }

        /// <summary>
        /// Needs only a registered entry with metadata, not a live instance, so Loaded can be true
        /// while ConfigOf still returns null.
        /// </summary>
        internal static bool Loaded(string guid)
        {
            return Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info != null && info.Metadata != null;
        }

        /// <summary>
        /// Returns the plugin instance's ConfigFile, or null when the GUID is unknown or has no
        /// instance. Any exception while reaching it also yields null.
        /// </summary>
        static ConfigFile ConfigOf(string guid)
        {
            try
            {
                if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info != null && info.Instance != null)
                    return info.Instance.Config;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The boxed value of another mod's setting, or null when it has none.</summary>
        internal static object Read(string guid, string section, string key)
        {
            // No config means null, which callers turn into their fallback through Truthy.
            ConfigFile config = ConfigOf(guid);
            if (config == null) return null;
            try
            {
                // A setting this config does not hold returns null, and exceptions from the lookup
                // are swallowed the same way.
                var definition = new ConfigDefinition(section, key);
                if (config.ContainsKey(definition)) return config[definition].BoxedValue;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Turns a boxed setting into on or off. A bool is used as is, and an int or float is on
        /// when nonzero. Every other value goes by its trimmed text, lower-cased invariantly, where
        /// only the listed words mean off. For example, " Off " and "Hidden" are false, "2" is
        /// true, and an enum value is judged by its name. Null and blank text give the caller's
        /// fallback.
        /// </summary>
        internal static bool Truthy(object value, bool fallback)
        {
            if (value == null) return fallback;
            if (value is bool b) return b;
            if (value is int i) return i != 0;
            if (value is float f) return f != 0f;
            string text = value.ToString().Trim();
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

        // ---- Shared hotkeys -------------------------------------------------

        /// <summary>Every hotkey another mod binds, as "[Section] Key=Shortcut".</summary>
        static IEnumerable<string> KeysOf(string guid)
        {
            // Runs lazily, only when the caller enumerates it, so the config is read at that point
            // and not when KeysOf is called.
            ConfigFile config = ConfigOf(guid);
            if (config == null) yield break;
            List<ConfigEntryBase> entries;
            // The entries are copied into a list inside try because C# allows no yield return
            // inside a try block that has a catch. A failure while copying ends the sequence
            // empty.
            try { entries = config.Keys.ToList().Select(d => config[d]).ToList(); }
            catch (Exception) { yield break; }
            foreach (ConfigEntryBase entry in entries)
            {
                // A null entry gives a null shortcut, which keeps entry.Definition below from
                // being reached.
                string shortcut = Shortcut(entry?.BoxedValue);
                if (shortcut != null)
                    yield return "[" + entry.Definition.Section + "] " + entry.Definition.Key + "=" + shortcut;
            }
        }

        /// <summary>
        /// Text form of a bindable value, or null when the value is not a binding.
        /// </summary>
        static string Shortcut(object value)
        {
            if (value is KeyboardShortcut shortcut)
            {
                // An unbound shortcut yields null, so unset keys never count as clashes.
                if (shortcut.MainKey == KeyCode.None) return null;
                // Modifiers come first and the main key last, joined with "+", so Left Alt with N
                // gives "LeftAlt+N". Both sides go through this method, and clashes are found by
                // comparing these strings exactly.
                return string.Join("+", shortcut.Modifiers.Select(k => k.ToString()).Concat(new[] { shortcut.MainKey.ToString() }));
            }
            // A plain KeyCode setting counts as a one-key shortcut.
            if (value is KeyCode code) return code != KeyCode.None ? code.ToString() : null;
            return null;
        }

        /// <summary>
        /// Compares every CysaRa binding whose feature is on against all bindings in the other
        /// mod's config, matched by the exact text that Shortcut produces.
        /// </summary>
        static List<string> KeyClashes(string guid, string mod)
        {
            var clashes = new List<string>();
            // Without CysaRa settings there is nothing to compare.
            if (Plugin.Settings == null) return clashes;
            // Maps each of their shortcut strings to every place that binds it, so one CysaRa key
            // can report several of theirs at once.
            var theirs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string line in KeysOf(guid))
            {
                // KeysOf puts the shortcut after the last "=", and KeyCode names hold no "=", so
                // this split still works when an "=" appears inside the section or key. From
                // "[General] Open=LeftAlt+N" it takes "LeftAlt+N" as the shortcut and "[General]
                // Open" as the place.
                int eq = line.LastIndexOf('=');
                string shortcut = line.Substring(eq + 1);
                if (!theirs.TryGetValue(shortcut, out List<string> places)) theirs[shortcut] = places = new List<string>();
                places.Add(line.Substring(0, eq));
            }
            // Stops before touching CysaRa settings when the other mod binds nothing.
            if (theirs.Count == 0) return clashes;
            List<ConfigEntryBase> ours;
            // Snapshot of CysaRa's entries; a failure here returns an empty list rather than
            // throwing.
            try { ours = Plugin.Settings.Keys.ToList().Select(d => Plugin.Settings[d]).ToList(); }
            catch (Exception) { return clashes; }
            foreach (ConfigEntryBase entry in ours)
            {
                // Hotkeys of a switched-off feature are skipped, as FeatureOn decides.
                if (entry == null || !FeatureOn(entry.Definition)) continue;
                string shortcut = Shortcut(entry.BoxedValue);
                if (shortcut != null && theirs.TryGetValue(shortcut, out List<string> places))
                    clashes.Add(entry.Definition.Key + " (" + shortcut + ") and " + mod + " " + string.Join(", ", places));
            }
            return clashes;
        }

        /// <summary>A "... key" setting counts only while the switch of the same name
        /// beside it is on.</summary>
        static bool FeatureOn(ConfigDefinition definition)
        {
            string key = definition.Key;
            // Only keys ending exactly in " key", lowercase and with the space, are tied to a
            // switch; all other keys always count.
            if (!key.EndsWith(" key", StringComparison.Ordinal)) return true;
            // Drops the four characters of " key", so "Chest name key" looks for a "Chest name"
            // entry in the same section.
            var toggle = new ConfigDefinition(definition.Section, key.Substring(0, key.Length - 4));
            // Without such an entry, or when its value is not a bool, the hotkey counts as on.
            if (!Plugin.Settings.ContainsKey(toggle) || !(Plugin.Settings[toggle].BoxedValue is bool)) return true;
            // Otherwise the switch is read through On, with the same lookup order as any other
            // CysaRa key.
            return On(definition.Section + "/" + toggle.Key);
        }

        // ---- Checking and reporting -----------------------------------------

        internal static void Refresh()
        {
            // Clears only the throttle. The signature is kept, so this logs only when something
            // has actually changed.
            _next = 0f;
            Check();
        }

        /// <summary>Which step aside rules are in force, one digit per rule.</summary>
        internal static string GateSignature()
        {
            // Each loaded plugin gives one digit per rule, in array order: "1" when the rule has
            // no condition or its condition holds. An absent plugin contributes an empty string
            // but still keeps its separator.
            string seneal = Loaded(SenealGuid) ? string.Concat(SenealAside.Select(r => r.When == null || r.When() ? "1" : "0")) : "";
            string bao = Loaded(BaoGuid) ? string.Concat(BaoAside.Select(r => r.When == null || r.When() ? "1" : "0")) : "";
            string bmm = Loaded(BmmGuid) ? string.Concat(BmmAside.Select(r => r.When == null || r.When() ? "1" : "0")) : "";
            // Example: "11|0010000000000|" means SeneaL with two rules in force, Brivovel with only
            // its third rule, and no Monster mayhem.
            return seneal + "|" + bao + "|" + bmm;
        }

        /// <summary>Looks at the neighbours again, at most every five seconds, and
        /// reports when what it finds has changed.</summary>
        internal static void Check()
        {
            // The throttle uses unscaled time, so a paused or slowed game clock does not delay the
            // next look.
            if (Time.unscaledTime < _next) return;
            // The next window is set before any work, so even a scan that throws further down
            // waits five seconds before the next try.
            _next = Time.unscaledTime + 5f;
            var found = new List<Found>();
            // Neighbours are walked in table order, which fixes the order of the signature, of
            // Current and of the report.
            foreach (Neighbour neighbour in Neighbours)
            {
                PluginInfo info = Find(neighbour);
                if (info == null) continue;
                // The label comes from the matched plugin's own metadata, not from the Neighbour
                // entry.
                string mod = info.Metadata.Name + " " + info.Metadata.Version;
                var entry = new Found { Guid = info.Metadata.GUID, Mod = mod, Neighbour = neighbour };
                foreach (Overlap overlap in neighbour.Overlaps)
                {
                    bool theirs;
                    // A predicate that throws is taken as the other side being on, so the overlap
                    // is still reported when its config cannot be read as expected.
                    try { theirs = overlap.Theirs(); }
                    catch (Exception) { theirs = true; }
                    // Any stops at the first CysaRa key that On finds on.
                    if (theirs && overlap.Ours.Any(On)) entry.Active.Add(overlap);
                }
                // KeysOf is lazy, so failures while walking the other mod's config surface here.
                // They leave an empty clash list instead of stopping the scan.
                try { entry.KeyClashes = KeyClashes(entry.Guid, mod); }
                catch (Exception) { entry.KeyClashes = new List<string>(); }
                // A plugin is kept even with nothing active, so Report can log the calm
                // informational line for it.
                found.Add(entry);
            }
            // Each plugin gives one segment of GUID, overlap ids and clash texts, separated by
            // colons, and the segments are joined by "|". A plugin with overlaps a and b and no
            // clashes gives "guid:a,b:". Any change in the ids or clash texts changes the string.
            string signature = string.Join("|", found.Select(f =>
                f.Guid + ":" + string.Join(",", f.Active.Select(o => o.Id)) + ":" + string.Join(",", f.KeyClashes)));
            // Current is replaced before the comparison, so All reflects the latest scan even when
            // nothing is reported.
            Current.Clear();
            Current.AddRange(found);
            // Unchanged findings end here, without logging or telling the player.
            if (string.Equals(signature, _overlapSignature, StringComparison.Ordinal)) return;
            _overlapSignature = signature;
            Report();
        }

        /// <summary>
        /// Builds the log lines for each found plugin and writes them unless that plugin's text
        /// equals what Told holds, then hands over to Tell.
        /// </summary>
        static void Report()
        {
            foreach (Found found in Current)
            {
                Neighbour neighbour = found.Neighbour;
                var lines = new List<string>();
                // Nothing active and no key clash gives one informational line.
                if (!found.Any)
                {
                    lines.Add(found.Mod + " is loaded. It " + neighbour.Intro + ", but none of those CysaRa parts are on right now, so the two stay out of each other's way.");
                }
                else
                {
                    // The opening warning line is followed by one line per active overlap and one
                    // per key clash.
                    lines.Add(found.Mod + " is loaded. It " + neighbour.Intro + ". CysaRa keeps running beside it and does not switch anything off for this, so here is what to watch for.");
                    foreach (Overlap overlap in found.Active)
                        lines.Add(found.Mod + " and CysaRa " +
                                  string.Join(", ", overlap.Ours.Where(On).Select(k => k.Substring(k.IndexOf('/') + 1))) +
                                  ": " + overlap.Log);
                    foreach (string clash in found.KeyClashes)
                        lines.Add("Same key: CysaRa " + clash + ". Both react to one press. Change one of them.");
                }
                string text = string.Join("\n", lines);
                // The whole text is compared, so a plugin whose findings did not change is skipped
                // while another whose findings did change is logged again.
                if (Told.TryGetValue(found.Guid, out string told) && string.Equals(told, text, StringComparison.Ordinal)) continue;
                Told[found.Guid] = text;
                foreach (string line in lines)
                {
                    // Each line is logged as a warning when something overlaps and as info
                    // otherwise.
                    if (found.Any) Plugin.Log.LogWarning(line);
                    else Plugin.Log.LogInfo(line);
                }
            }
            // Tell runs even when every plugin above was skipped.
            Tell();
        }

        /// <summary>Tells the local player once which parts overlap.</summary>
        static void Tell()
        {
            // Shows only one message per session, since the flag is never cleared.
            if (_toldPlayer) return;
            string summary = Summary();
            Player player = Player.m_localPlayer;
            // Without an overlap or a local player it returns before setting the flag, so a later
            // Report or OnSpawn can still show the message.
            if (summary == null || player == null) return;
            _toldPlayer = true;
            // The message goes to the top-left message area of the local player's HUD.
            player.Message(MessageHud.MessageType.TopLeft, summary, 0, null, false);
        }

        /// <summary>
        /// Forces a full check with reporting: _next at 0 passes the throttle, and a null signature
        /// never equals a built one. Told still holds back log text that has not changed, and Tell
        /// is given one more call afterwards.
        /// </summary>
        internal static void OnSpawn()
        {
            _next = 0f;
            _overlapSignature = null;
            Check();
            Tell();
        }

        /// <summary>
        /// Player-facing text that lists only plugins with active overlaps, each as "Mod: parts",
        /// joined with "; " and passed as the argument of the compat_overlap_summary text. It is
        /// null when nothing overlaps, which makes Tell wait.
        /// </summary>
        internal static string Summary()
        {
            List<Found> overlapping = Current.Where(f => f.Active.Count > 0).ToList();
            if (overlapping.Count == 0) return null;
            return Loc.T("compat_overlap_summary", string.Join("; ", overlapping.Select(f => f.Mod + ": " + Parts(f))));
        }

        internal static string Parts(Found found)
        {
            // One localised label per active overlap, keyed "compat_ov_" plus its Id.
            List<string> parts = found.Active.Select(o => Loc.T("compat_ov_" + o.Id)).ToList();
            // Key clashes add one label that carries their count, so three clashes give
            // compat_ov_keys with 3.
            if (found.KeyClashes.Count > 0) parts.Add(Loc.T("compat_ov_keys", found.KeyClashes.Count));
            // Falls back to compat_ov_none. Through Summary this cannot happen, because only
            // plugins with active overlaps reach Parts from there.
            if (parts.Count == 0) return Loc.T("compat_ov_none");
            return string.Join(", ", parts);
        }

        // ---- Known neighbours -----------------------------------------------

        static readonly Neighbour[] Neighbours =
        {
            new Neighbour(SenealGuid, new string[0],
                "draws its own interface and has a few gameplay helpers of its own that CysaRa also has",
                new[]
                {
                    new Overlap("senea_chests", new[] { "8 - Containers/Craft from nearby chests" },
                        () => Truthy(Read(SenealGuid, "Crafting", "FromChests"), true) ||
                              Truthy(Read(SenealGuid, "Crafting", "BuildFromChests"), true),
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
                    new Overlap("brivovel_ship_pins", new[] { "1 - Quality of Life/Ships and portals on the map", "1 - Quality of Life/Auto pin ships you leave", "1 - Quality of Life/Carts on the map" },
                        () => BaoOn("27 - Quality of Life - Interface", "Track Loaded Ships") ||
                              BaoOn("27 - Quality of Life - Interface", "Track Loaded Carts"),
                        "Both can mark your ships and carts on the map, so one can show two markers. Keep one of them on."),
                    new Overlap("brivovel_wisplight", new[] { "6 - World/Wisplight clear radius multiplier" },
                        () => BaoOn("12 - Equipment - Vanilla Exploration Accessories", "Enable BAO Wisplight Changes"),
                        "Brivovel also sizes the Wisplight's clear circle by its quality, so the two can stack."),
                    new Overlap("brivovel_torch", new[] { "6 - World/Torch keeps off the freeze" },
                        () => BaoOn("21 - Quality of Life - Survival", "Warm Held Torches"),
                        "Brivovel's warm torches stop Cold and this turns Freezing into Cold, so together a torch takes away winter cold completely."),
                    new Overlap("brivovel_chest_names", new[] { "8 - Containers/Chest names" },
                        () => BaoOn("27 - Quality of Life - Chests", "Enable Chest Labels"),
                        "Both let you name a chest and both start on Left Alt + N, so one press opens only one of the two name boxes. Give CysaRa's Chest name key another key. The CysaRa name is the one its sorting rules read."),
                    new Overlap("brivovel_hoe", new[] { "3 - Building/Scroll to size the hoe and cultivator" },
                        () => BaoOn("27 - QoL - Hoe Radius", "Enabled"),
                        "Both size the hoe with Left Alt and the mouse wheel. While Brivovel's is on the wheel sizes the hoe Brivovel's way and CysaRa keeps sizing the cultivator. If the hoe digs wider than you set, put CysaRa's hoe size back to normal or turn off Brivovel's [27 - QoL - Hoe Radius] Enabled."),
                    new Overlap("brivovel_trash", new[] { "9 - Crafting and inventory/Trash items" },
                        () => BaoOn("27 - QoL - Inventory", "Enable Discard Item"),
                        "Both destroy items when you press Delete twice. Brivovel's takes the item you are dragging and CysaRa's the one under the mouse when you drag nothing, so one press never takes from both. Only CysaRa gives materials back."),
                    new Overlap("brivovel_storage", new[] { "9 - Crafting and inventory/Storage buttons" },
                        () => BaoOn("27 - Quality of Life - Chests", "Enable Chest Sorting") && BaoOn("27 - Quality of Life - Chests", "Show Chest Sort Button") ||
                              BaoOn("27 - Quality of Life - Quick Store", "Enable Quick Store"),
                        "Both put buttons by an open chest, Brivovel for Sort and Quick Store and CysaRa for its storage buttons. If they sit on top of each other, turn one set off."),
                    new Overlap("brivovel_grow_timers", new[] { "1 - Quality of Life/Show grow timers" },
                        () => BaoOn("28 - Farming & Water - Interface", "Show Plant Growth Time") ||
                              BaoOn("27 - Quality of Life - Interface", "Show Plant Growth Progress"),
                        "Both write how long a crop has left when you look at it, so a crop can show it twice. CysaRa also times picked bushes and the crop in your hand."),
                    new Overlap("brivovel_station_timers", new[] { "1 - Quality of Life/Production timers", "1 - Quality of Life/Fermenter timer" },
                        () => BaoOn("27 - Quality of Life - Interface", "Enable Extended Device Information") &&
                              BaoOn("27 - Quality of Life - Interface", "Show Station Details"),
                        "Both add lines when you look at a smelter, kiln or fermenter, so some show twice. Turn one off if it gets crowded."),
                    new Overlap("brivovel_coords", new[] { "1 - Quality of Life/Map cursor coordinates", "1 - Quality of Life/Map coordinates for players" },
                        () => BaoOn("27 - QoL - Map Coordinates", "Enable Coordinates Overlay"),
                        "Both show coordinates. Brivovel puts them under the minimap and under the mouse on the big map, CysaRa on the big map with the land and how far it is. If two lines sit on the big map, turn off Brivovel's Show Map Cursor."),
                    new Overlap("brivovel_tooltips", new[]
                        {
                            "6 - World/Loot rarity", "6 - World/Loot sets", "6 - World/Rune sockets", "6 - World/Enchanting",
                            "0 - Features/Lantern Ring", "4 - Combat/Bow strength", "4 - Combat/Weapon stances",
                            "9 - Crafting and inventory/Transmog", "0 - Features/Cooking skill bonuses",
                            "1 - Quality of Life/Say which mod added a thing", "6 - World/Supporter legendaries in loot",
                            "0 - Features/Camp tents"
                        },
                        () => BaoFoldsTooltips(),
                        "Brivovel folds item tooltips down to their first lines until you hold its details key, Left Alt to start with, so CysaRa lines further down like marks, sets, sockets and powers only show while you hold it. To always see them, set Brivovel's [31 - Interface - Tooltips] BAO Tooltip Display Style to Detailed."),
                    new Overlap("brivovel_spears", new[] { "6 - World/Spearfishing" },
                        () => BaoOn("01 - Features", "Fishing & Throwing"),
                        "Brivovel catches a fish your thrown spear hits, so CysaRa's Spearfishing leaves spears to it and keeps catching fish with arrows and bolts. That way one throw never lands two fish."),
                    new Overlap("brivovel_cooking", new[] { "0 - Features/Cooking skill bonuses" },
                        () => BaoOn("18 - Cooking", "Enable Perfect Meals"),
                        "Both make food better as your Cooking skill grows, Brivovel with Perfect Meals and CysaRa with stronger meals, and the two add up. Turn one off if food feels too strong."),
                    new Overlap("brivovel_double_bed", new[] { "2 - Player/Sleep without setting spawn" },
                        () => Loaded(BaoGuid),
                        "Brivovel lets two people share a dragon bed and uses Left Shift and the use key on its right half to claim or free that side, the same press CysaRa uses to lie down without setting spawn. On a dragon bed one press can do both, so sleep without setting spawn in any other bed."),
                }),
            new Neighbour(BmmGuid, new[] { BmmName },
                "changes creatures, bosses, raids and taming, and CysaRa has a few of those of its own",
                new[]
                {
                    new Overlap("bmm_doors", new[] { "3 - Building/Access modes" },
                        () => BmmOn("12 - Monster AI", "Enable Monster Door Interaction"),
                        "Monster Mayhem lets some monsters open doors. It keeps them out of doors inside a ward and doors that need a key, but a Private door from Access modes is only shut to other players, so a monster that walks up to it outside a ward can still open it. Keep a ward up around your base or turn off Monster Mayhem's [12 - Monster AI] Enable Monster Door Interaction."),
                    new Overlap("bmm_bosses", new[] { "6 - World/Boss scaling" },
                        () => BmmOn("20 - Boss Combat", "Enable Nearby Player Scaling"),
                        "Both make a boss tougher for every player near it, and the two add up. Keep one: Monster Mayhem's [20 - Boss Combat] Enable Nearby Player Scaling or CysaRa's Boss scaling."),
                    new Overlap("bmm_feeding", new[] { "1 - Quality of Life/Tames eat from nearby chests" },
                        () => BmmOn("30 - Creature Taming", "Enabled") && BmmOn("30 - Creature Taming", "Enable Animal Container Feeding"),
                        "Both let tames eat from chests. Monster Mayhem only feeds from chests you switch on for it and CysaRa from any chest close by, so a tame next to a chest switched on for both can eat from it twice."),
                    new Overlap("bmm_tame_any", new[] { "6 - World/Tame any creature" },
                        () => BmmOn("30 - Creature Taming", "Enabled"),
                        "Monster Mayhem gives every tame it knows its own stances, Left Alt and the use key to switch them, and only a tame set to Follow comes along. A creature you tame through Tame any creature that Monster Mayhem does not know stays with CysaRa and follows on the use key as before. One Monster Mayhem knows, like a wolf, a boar or a greydwarf, follows Monster Mayhem's stances."),
                    new Overlap("bmm_mounts", new[] { "0 - Features/Mounts" },
                        () => BmmOn("30 - Creature Taming", "Enabled"),
                        "Monster Mayhem rides every saddled tame its own way: the use key takes the saddle off, Left Shift and the use key rides and Left Ctrl and the use key opens its saddle bags. A wolf, boar, troll or horse wearing a CysaRa saddle keeps CysaRa's riding, while the lox and asksvin keep Monster Mayhem's. A saddled wolf or boar only comes to the Mount whistle while its Monster Mayhem stance is Follow."),
                    new Overlap("bmm_raids", new[] { "0 - Features/Upgraded sieges" },
                        () => BmmHoldsRaids(),
                        "Monster Mayhem holds raids back on a server until enough players are on, 2 to start with, so CysaRa sieges only come once that many are playing. Its [10 - Creature Systems] Minimum Players For Random Events sets the number."),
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
    }

}
