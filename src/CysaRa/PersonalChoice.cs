/*
 * Keeps the allow-list of settings, in "Section/Key" form, that a server may let each player set
 * for themselves, and turns the server's list into the set that is currently in force. Refresh
 * gets the list's text from ListFromServer, parses it again only when that text differs from the
 * last text parsed, and refills the shared Listed set that IsPersonal and Count read. Parse
 * accepts full keys, names without their section, or the word "All", which expands to every entry
 * of Safe except those also in NotInAll. Reset clears both the remembered text and Listed, so the
 * next Refresh parses from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CysaRa
{
    // Lets players choose their own value for an allow-list of settings that a
    // server names for them.
    internal static class PersonalChoice
    {
        /// <summary>
        /// Compared ignoring case in Parse, so "all" or "ALL" expands the same way as "All".
        /// </summary>
        internal const string AllWord = "All";

        // Settings a server may hand to its players to choose for themselves:
        // display, feedback and other personal preferences.
        internal static readonly HashSet<string> Safe = new HashSet<string>(StringComparer.Ordinal)
        {
            "1 - Quality of Life/Show the mead line",
            "1 - Quality of Life/Show the guide hint on join",
            "1 - Quality of Life/Show feature hints",
            "7 - Companions/Companion talk",
            "1 - Quality of Life/Companion map icons",
            "1 - Quality of Life/Portal picker on E",
            "1 - Quality of Life/Portal picker keeps your order",
            "1 - Quality of Life/Pick a portal on the map",
            "2 - Player/Show every skill from the start",
            "2 - Player/Auto eat",
            "2 - Player/Auto eat warning percent",
            "2 - Player/Auto eat percent",
            "2 - Player/Auto eat pauses near a workbench or on a boat",
            "1 - Quality of Life/Map cursor coordinates",
            "1 - Quality of Life/Minimap mouse wheel zoom",
            "1 - Quality of Life/Tiered portal glow",
            "1 - Quality of Life/Glow on game portals",
            "1 - Quality of Life/Tiered portal frames",
            "1 - Quality of Life/Radial menu page",
            "1 - Quality of Life/HUD buttons on the radial menu",
            "1 - Quality of Life/Hide fame bar",
            "2 - Player/See underwater while flying",
            "1 - Quality of Life/Show grow timers",
            "1 - Quality of Life/Hide dust clouds",
            "1 - Quality of Life/Holstered weapon positions",
            "1 - Quality of Life/Holster offset one-handed",
            "1 - Quality of Life/Holster offset two-handed",
            "1 - Quality of Life/Holster offset bow",
            "1 - Quality of Life/Holster offset shield",
            "1 - Quality of Life/Holster offset tool",
            "1 - Quality of Life/Holster offset atgeir",
            "10 - Sailing/Sailing zoom out",
            "10 - Sailing/First person on ships",
            "1 - Quality of Life/Crafting search",
            "1 - Quality of Life/Craft sort button",
            "1 - Quality of Life/Fermenter timer",
            "1 - Quality of Life/Fermenter timer style",
            "1 - Quality of Life/Hover stats",
            "1 - Quality of Life/Hover stats items",
            "1 - Quality of Life/Hover stats pickables",
            "1 - Quality of Life/Hover stats containers",
            "1 - Quality of Life/Hover stats top items",
            "1 - Quality of Life/Hover stats stations",
            "1 - Quality of Life/Hover stats creatures",
            "1 - Quality of Life/Hover stats build pieces",
            "1 - Quality of Life/Show taming progress",
            "1 - Quality of Life/Show breeding status",
            "1 - Quality of Life/Say what an update brought",
            "1 - Quality of Life/First person view",
            "1 - Quality of Life/Say which mod added a thing",
            "1 - Quality of Life/Compass",
            "1 - Quality of Life/Compass markers",
            "1 - Quality of Life/Deaths on the compass",
            "1 - Quality of Life/Compass marker range",
            "1 - Quality of Life/Compass position",
            "1 - Quality of Life/Compass scale",
            "1 - Quality of Life/Compass readout",
            "1 - Quality of Life/Compass coordinates",
            "1 - Quality of Life/Compass keeps north in the middle",
            "1 - Quality of Life/Teammate beacons",
            "1 - Quality of Life/Hunting glow",
            "1 - Quality of Life/Hunting glow strength",
            "1 - Quality of Life/Show ore support",
            "5 - Production/Show beehive pollination range",
            "5 - Production/Beehive space check",
            "5 - Production/Your stations by kind",
            "6 - World/Show where creatures spawn",
            "9 - Crafting and inventory/Quick-stack only with a bag or chest open",
            "9 - Crafting and inventory/Quick-stack takes the hotbar",
            "9 - Crafting and inventory/Restock ammo to",
            "9 - Crafting and inventory/Restock food and meads to",
            "9 - Crafting and inventory/Restock only favourites",
            "9 - Crafting and inventory/Sort by",
            "9 - Crafting and inventory/New items fill the bag from",
            "9 - Crafting and inventory/Storage buttons",
            "4 - Combat/Weapon readout",
            "4 - Combat/Weapon readout position",
            "4 - Combat/Ammo quiver bar",
            "4 - Combat/Weapon readout draw bar",
            "4 - Combat/Aim trajectory",
            "7 - Companions/Companion combat log",
            "3 - Building/Build camera wheel turns pieces",
            "1 - Quality of Life/Mark ore on your map",
            "1 - Quality of Life/Ore mark range",
            "1 - Quality of Life/Your own ore names",
            "1 - Quality of Life/Auto map pins",
            "1 - Quality of Life/Auto pin berry bushes",
            "1 - Quality of Life/Auto pin mushrooms",
            "1 - Quality of Life/Auto pin thistle",
            "1 - Quality of Life/Auto pin dungeons and caves",
            "1 - Quality of Life/Auto pin portals",
            "1 - Quality of Life/Auto pin ships you leave",
            "1 - Quality of Life/Auto pin wild beehives",
            "1 - Quality of Life/Auto pin other deposits",
            "1 - Quality of Life/Auto pin range",
            "1 - Quality of Life/Auto pin spacing",
            "1 - Quality of Life/Auto pins on the compass",
            "1 - Quality of Life/Extra map icons",
            "1 - Quality of Life/Map pin name switch",
            "1 - Quality of Life/Show area size while building",
            "1 - Quality of Life/Death counter",
            "1 - Quality of Life/Clock",
            "1 - Quality of Life/Night brightness",
            "1 - Quality of Life/Fog density",
            "1 - Quality of Life/Meadows brightness",
            "1 - Quality of Life/Black Forest brightness",
            "1 - Quality of Life/Swamp brightness",
            "1 - Quality of Life/Mountain brightness",
            "1 - Quality of Life/Plains brightness",
            "1 - Quality of Life/Mistlands brightness",
            "1 - Quality of Life/Ashlands brightness",
            "1 - Quality of Life/Deep North brightness",
            "1 - Quality of Life/Ocean brightness",
            "1 - Quality of Life/Hide the sky tree",
            "1 - Quality of Life/Show season on the HUD",
            "1 - Quality of Life/Season position",
            "1 - Quality of Life/Planting preview",
            "1 - Quality of Life/Planting guide",
            "1 - Quality of Life/Planting snap",
            "1 - Quality of Life/Planting nudge step",
            "10 - Sailing/Sea serpent alert",
            "10 - Sailing/See through sails",
            "1 - Quality of Life/Voice activation",
            "1 - Quality of Life/Voice activation level",
            "6 - World/Loot rarity glow",
            "1 - Quality of Life/Production timers",
            "1 - Quality of Life/Compact status effects",
            "1 - Quality of Life/Compact status effects as text",
            "1 - Quality of Life/Status icons follow the minimap",
            "1 - Quality of Life/Weather forecast",
            "1 - Quality of Life/Better chat window",
            "1 - Quality of Life/Coloured durability bars",
            "1 - Quality of Life/Coloured food bars",
            "1 - Quality of Life/Inventory opens instantly",
            "1 - Quality of Life/Biome notices",
            "1 - Quality of Life/Ammo count on the hotbar",
            "1 - Quality of Life/Item icons on hover",
            "1 - Quality of Life/Movable build panel",
            "1 - Quality of Life/Build panel rows",
            "1 - Quality of Life/Item and recipe browser",
            "1 - Quality of Life/Achievement goals",
            "1 - Quality of Life/Loading screen tips",
            "1 - Quality of Life/Grave puts your gear back on",
            "1 - Quality of Life/Buy several at traders",
            "4 - Combat/Damage numbers",
            "2 - Player/Hide your helmet",
            "2 - Player/Quiet ladders",
            "3 - Building/Rotation gizmo",
            "1 - Quality of Life/Skip the Valkyrie ride",
            "1 - Quality of Life/Tutorials you turned off count as read",
            "1 - Quality of Life/New unlock pop ups",
            "1 - Quality of Life/Map pin search",
            "1 - Quality of Life/Say what crafting took from chests",
            "7 - Companions/Companion follow distance",
            "7 - Companions/Companion work reach",
            "7 - Companions/Companion chest reach",
            "7 - Companions/Companion guard radius",
            "7 - Companions/Companion recall reach",
            "7 - Companions/Companion retreat at",
            "7 - Companions/Companion feeder reach",
            "7 - Companions/Companion fighters take on",
            "7 - Companions/Companion meals",
            "7 - Companions/Companions sleep at night",
            "7 - Companions/Your companions keep quiet",
            "7 - Companions/Companions wear only what you give",
            "7 - Companions/Companion nameplates",
            "7 - Companions/Tame nameplates",
            "7 - Companions/Your lead tames radius",
            "1 - Quality of Life/Show tame info",
            "1 - Quality of Life/Tame labels from afar",
            "1 - Quality of Life/Saddle seat height",
            "1 - Quality of Life/Tipsy blur",
            "1 - Quality of Life/Damage meter",
            "1 - Quality of Life/Red Hugin for CysaRa messages",
            "1 - Quality of Life/Oath microphone sensitivity",
            "10 - Sailing/Ship health bar"
        };

        // Choosable settings that "All" leaves out: a server has to name each
        // of them on its own for players to choose it.
        internal static readonly HashSet<string> NotInAll = new HashSet<string>(StringComparer.Ordinal)
        {
            "1 - Quality of Life/Night brightness",
            "1 - Quality of Life/Fog density",
            "1 - Quality of Life/Meadows brightness",
            "1 - Quality of Life/Black Forest brightness",
            "1 - Quality of Life/Swamp brightness",
            "1 - Quality of Life/Mountain brightness",
            "1 - Quality of Life/Plains brightness",
            "1 - Quality of Life/Mistlands brightness",
            "1 - Quality of Life/Ashlands brightness",
            "1 - Quality of Life/Deep North brightness",
            "1 - Quality of Life/Ocean brightness",
            "1 - Quality of Life/Hunting glow",
            "1 - Quality of Life/Hunting glow strength",
            "1 - Quality of Life/Mark ore on your map",
            "1 - Quality of Life/Ore mark range",
            "1 - Quality of Life/Auto pin dungeons and caves",
            "6 - World/Loot rarity glow",
            "10 - Sailing/Sea serpent alert"
        };

        // Short name -> full name, so the admin can write either.
        static readonly Dictionary<string, string> SafeByName = BuildNames();

        /// <summary>
        /// Builds SafeByName from Safe, storing each key under the text after its first slash: "1 -
        /// Quality of Life/Compass" is stored under "Compass". Static fields are initialised in the
        /// order they are written, so the SafeByName field has to come after Safe; otherwise
        /// BuildNames would read Safe before it is set. If two keys ever share a short name, the
        /// one met last replaces the other.
        /// </summary>
        static Dictionary<string, string> BuildNames()
        {
            // This dictionary ignores case, so an admin's "compass" still finds "Compass". Safe
            // itself compares ordinally, so IsSafe needs the exact spelling and case.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in Safe)
            {
                // Only the first slash splits the section from the name, and any later slashes
                // stay part of the name.
                var slash = key.IndexOf('/');
                // A key without a slash is stored under its whole text.
                names[slash >= 0 ? key.Substring(slash + 1) : key] = key;
            }
            return names;
        }

        /// <summary>
        /// Matches the full key exactly, case included. A short name such as "Compass" gives false
        /// here, and null gives false rather than throwing.
        /// </summary>
        internal static bool IsSafe(string key) =>
            key != null && Safe.Contains(key);

        // The key without its section.
        internal static string ShortName(string key)
        {
            // Null is read as empty so IndexOf cannot throw. A key with no slash comes back
            // unchanged, and null comes back as "".
            var slash = (key ?? "").IndexOf('/');
            return slash >= 0 ? key.Substring(slash + 1) : key ?? "";
        }

        // Turn the server's list into full keys. Names that are not choosable
        // are returned in unknown rather than failing.
        internal static HashSet<string> Parse(string raw, List<string> unknown = null)
        {
            // Ordinal, because the set holds full keys copied exactly from Safe, never the admin's
            // own spelling.
            var result = new HashSet<string>(StringComparer.Ordinal);
            // An empty or all-whitespace list gives an empty set and adds nothing to unknown.
            if (string.IsNullOrWhiteSpace(raw)) return result;

            // Only commas and semicolons separate names. New lines do not, so "Compass\nClock" is
            // read as one name, which is not found and goes to unknown.
            foreach (var part in raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = part.Trim();
                // RemoveEmptyEntries drops only pieces with no characters at all. A piece made
                // only of spaces trims to empty and is skipped here.
                if (name.Length == 0) continue;

                // "All" adds every choosable key that is not in NotInAll. Other names in the same
                // list are still read, so "All, Night brightness" also hands players the night
                // brightness setting.
                if (string.Equals(name, AllWord, StringComparison.OrdinalIgnoreCase))
                {
                    // If "All" is written twice, or together with a named key, the HashSet keeps
                    // each key only once.
                    foreach (var key in Safe)
                        if (!NotInAll.Contains(key)) result.Add(key);
                    continue;
                }

                // The first lookup treats the whole text as a short name. A full key misses that
                // lookup and is found through its part after the slash. The section part is never
                // checked, so "Wrong/Compass" also resolves to "1 - Quality of Life/Compass".
                if (SafeByName.TryGetValue(name, out var full) || SafeByName.TryGetValue(ShortName(name), out full))
                    result.Add(full);
                else
                    unknown?.Add(name);
            }
            // When a caller passes no unknown list, names that are not choosable are dropped
            // silently, and the result holds only the keys that were recognised.
            return result;
        }

        // What the server asked for, as the admin wrote it; empty when not
        // connected to a server.
        internal static string ListFromServer()
        {
            // The empty string parses to an empty Listed, so IsPersonal answers false for every
            // key and every option follows the server's value.
            if (!ConfigSync.RemoteSession || Plugin.PlayersChooseTheirOwn == null) return "";
            // A null entry value is turned into "", so this method never returns null and Refresh
            // compares against a non-null string.
            return Plugin.PlayersChooseTheirOwn.Value ?? "";
        }

        // Reparse only when the server's list has actually changed.
        static string _parsedFrom;

        /// <summary>
        /// The collection returned is Listed itself, not a copy, so later Refresh or Reset calls
        /// change what a caller already holds.
        /// </summary>
        internal static IReadOnlyCollection<string> Refresh()
        {
            var raw = ListFromServer();
            // _parsedFrom starts out null and ListFromServer never returns null, so the first call
            // always parses, even when the list is "". An unchanged list returns at once and does
            // not repeat the log lines below.
            if (string.Equals(raw, _parsedFrom, StringComparison.Ordinal)) return Listed;
            // The raw text is remembered before parsing, so a list with unknown names is parsed
            // and warned about once, not on every call.
            _parsedFrom = raw;

            // Listed is cleared and refilled in place instead of being replaced, so references
            // handed out earlier see the new contents.
            Listed.Clear();
            var unknown = new List<string>();
            Listed.UnionWith(Parse(raw, unknown));
            // The warning quotes the unknown names as the admin wrote them, after trimming.
            if (unknown.Count > 0)
                Plugin.Log.LogWarning("Players choose for themselves names settings that are not a player's own to choose, so they still follow the server: " +
                    string.Join(", ", unknown.ToArray()) + ".");
            // Players are told only when at least one setting is theirs to choose; an empty result
            // logs nothing.
            if (Listed.Count > 0)
                Plugin.Log.LogInfo("This server lets you choose " + Listed.Count + " of your own settings for yourself, so your own values are used for them while you are connected.");
            return Listed;
        }

        /// <summary>
        /// Answers from Listed as Refresh last filled it. After the server's list changes, this
        /// gives the old answer until Refresh runs again.
        /// </summary>
        internal static bool IsPersonal(string key) =>
            key != null && Listed.Contains(key);

        internal static int Count => Listed.Count;

        /// <summary>
        /// Used only from inside methods, so its place after the static fields that precede it does
        /// not affect initialisation.
        /// </summary>
        static readonly HashSet<string> Listed = new HashSet<string>(StringComparer.Ordinal);

        // Forgets the parsed list, so the next Refresh reads the server's again.
        internal static void Reset()
        {
            // Null rather than "" makes sure the next Refresh sees a difference, even when the
            // server's list is empty.
            _parsedFrom = null;
            Listed.Clear();
        }
    }
}
