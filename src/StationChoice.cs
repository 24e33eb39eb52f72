using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    /// <summary>
    /// What a set asks of one station: whether automation may refill it, how far
    /// it reaches, and which items it leaves out.
    /// </summary>
    internal sealed class StationChoice
    {
        /// <summary>
        /// Null means this entry says nothing about on or off, so a broader group decides.
        /// </summary>
        public bool? On;
        /// <summary>
        /// Zero means no reach is set. Readers treat only positive values as set.
        /// </summary>
        public int Reach;
        public readonly List<string> Leave = new List<string>();

        /// <summary>
        /// Kept apart from <see cref="Leave"/>, which is what gets written back and
        /// shown, and squashed once when the table is read in rather than on every
        /// craft.
        /// </summary>
        private readonly HashSet<string> _left = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// An entry with no state, no reach and no items to leave out is treated as absent.
        /// </summary>
        public bool Empty => !On.HasValue && Reach <= 0 && Leave.Count == 0;

        /// <summary>Whether an item, squashed, is left out of this station.</summary>
        public bool Leaves(string squashed) =>
            !string.IsNullOrEmpty(squashed) && _left.Contains(squashed);

        /// <summary>
        /// Adds a name to leave out, once, however it is written.
        /// </summary>
        public void AddLeave(string name)
        {
            var key = ReserveMath.Squash(name);
            // Blank names are ignored. A second spelling of the same squashed name keeps the first
            // spelling as written.
            if (key.Length > 0 && _left.Add(key))
                Leave.Add(name.Trim());
        }

        public void RemoveLeave(string name)
        {
            var key = ReserveMath.Squash(name);
            // Every written form that squashes to the key is dropped, not only the first.
            if (_left.Remove(key))
                Leave.RemoveAll(l => ReserveMath.Squash(l) == key);
        }
    }

    /// <summary>
    /// Reads "smelter=on, eitrrefinery=off, cooking=on 25m" into a plan per
    /// station. GROUPS decide by fallback: "cooking" covers cookingstation,
    /// ironcookingstation and oven, "all" everything, and a named station
    /// beats its group, which beats all.
    /// </summary>
    internal static class StationChoiceMath
    {
        /// <summary>
        /// These are the concrete station kinds. Group words are not included.
        /// </summary>
        internal static readonly string[] Types =
        {
            "smelter", "blastfurnace", "kiln", "windmill", "spinningwheel",
            "eitrrefinery", "cookingstation", "ironcookingstation", "oven", "fermenter",
            "campfire", "hearth", "bonfire", "torch", "hottub", "beehive", "sapcollector"
        };

        /// <summary>
        /// This fixes the order Format writes entries in: groups first, then stations. Output stays
        /// stable whatever order the table was read in.
        /// </summary>
        private static readonly string[] Order =
        {
            Every, Cooking, Fires, "smelter", "blastfurnace", "kiln", "windmill",
            "spinningwheel", "eitrrefinery", "cookingstation", "ironcookingstation",
            "oven", "fermenter", "campfire", "hearth", "bonfire", "torch",
            "hottub", "beehive", "sapcollector"
        };

        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { Every, "All" }, { Cooking, "All cooking" }, { Fires, "All fires" },
            { "smelter", "Smelter" }, { "blastfurnace", "Blast furnace" }, { "kiln", "Kiln" },
            { "windmill", "Windmill" }, { "spinningwheel", "Spinning wheel" },
            { "eitrrefinery", "Eitr refinery" }, { "cookingstation", "Cooking station" },
            { "ironcookingstation", "Iron cooking station" }, { "oven", "Oven" },
            { "fermenter", "Fermenter" }, { "campfire", "Campfire" }, { "hearth", "Hearth" },
            { "bonfire", "Bonfire" }, { "torch", "Torch" }, { "hottub", "Hot tub" },
            { "beehive", "Beehive" }, { "sapcollector", "Sap collector" }
        };

        /// <summary>
        /// Unknown names are shown as they are, and null as empty.
        /// </summary>
        internal static string Word(string name) =>
            name == null ? "" : Words.TryGetValue(name, out var w) ? w : name;

        internal const string Every = "all";
        internal const string Cooking = "cooking";
        internal const string Fires = "fires";

        /// <summary>
        /// A campfire and everything that burns and feeds the same way as one: a
        /// hearth in a house, a lit bonfire, a hot tub, a wall torch. Naming
        /// "fires" switches them all together.
        /// </summary>
        internal static string GroupOf(string type)
        {
            switch (type)
            {
                case "cookingstation": case "ironcookingstation": case "oven":
                    return Cooking;
                case "campfire": case "hearth": case "hottub": case "bonfire": case "torch":
                    return Fires;
                default:
                    // A station outside any group is its own group. Layers checks for this so it
                    // does not yield the same entry twice.
                    return type;
            }
        }

        /// <summary>
        /// The one word for a station a command names, written the way the game
        /// calls it and in any case, or null when there is no such station.
        /// </summary>
        internal static string NameOf(string token)
        {
            // Aliases are matched after squashing, so case and spacing do not matter. For example
            // "Blast Furnaces" reaches "blastfurnaces".
            switch (ReserveMath.Squash(token))
            {
                case Every: case "every": case "everything": return Every;
                case "allcooking": case Cooking: case "cookingstations": case "allcookingstations": return Cooking;
                case Fires: case "fireplaces": case "fire": case "allfires": case "fireplace": return Fires;
                case "smelter": case "furnace": case "smelters": return "smelter";
                case "blastfurnace": case "blastfurnaces": return "blastfurnace";
                case "kilns": case "kiln": case "charcoalkiln": return "kiln";
                case "windmill": case "windmills": return "windmill";
                case "spinning": case "spinningwheel": case "spinningwheels": return "spinningwheel";
                case "eitr": case "refinery": case "eitrrefinery": return "eitrrefinery";
                case "spit": case "cookingstation": case "woodencookingstation": return "cookingstation";
                case "ironcookingstation": case "ironcooking": case "ironcookingstations": return "ironcookingstation";
                case "ovens": case "oven": case "stoneoven": return "oven";
                case "fermenters": case "fermenter": return "fermenter";
                case "firepit": case "campfire": case "campfires": case "ironfirepit": return "campfire";
                case "hearths": case "hearth": return "hearth";
                case "bonfire": case "bonfires": return "bonfire";
                case "torch": case "sconces": case "torches": case "brazier": case "braziers": case "sconce":
                    return "torch";
                case "hottubs": case "bathtub": case "hottub": return "hottub";
                case "hives": case "beehive": case "hive": case "beehives": return "beehive";
                case "sap": case "sapcollector": case "sapcollectors": return "sapcollector";
                default: return null;
            }
        }

        /// <summary>
        /// Tokens that are not a station: "doll", "mail box", and the like. Told
        /// back as unread, since a typo there would otherwise watch nothing.
        /// </summary>
        internal static Dictionary<string, StationChoice> Parse(string raw, List<string> unread = null)
        {
            var table = new Dictionary<string, StationChoice>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw))
                return table;

            // Commas, semicolons and newlines all separate entries, so a one-line setting and a
            // multi-line one read the same.
            foreach (var token in raw.Split(',', ';', '\n'))
            {
                var line = token.Trim();
                if (line.Length == 0)
                    continue;
                var equals = line.IndexOfAny(new[] { '=', ':' });
                // An entry with no separator, or with nothing before it, is not read. "=on" alone
                // names no station.
                var name = equals > 0 ? NameOf(line.Substring(0, equals)) : null;
                if (name == null)
                {
                    unread?.Add(line);
                    continue;
                }
                // A station named twice merges into one entry. Later words overwrite On and Reach.
                var choice = Get(table, name);
                var understood = true;
                foreach (var part in line.Substring(equals + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var word = part.Trim().ToLowerInvariant();
                    if (word == "on" || word == "yes" || word == "true")
                        choice.On = true;
                    else if (word == "off" || word == "no" || word == "false")
                        choice.On = false;
                    else if (word.Length > 1 && word[0] == '!')
                        choice.AddLeave(part.Trim().Substring(1));
                    // "25": this station's reach in metres. Only a whole
                    // non-negative number reads; anything else is told back.
                    else if (int.TryParse(word.TrimEnd('m'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var metres) && metres >= 0)
                        choice.Reach = Math.Min(metres, MostReach);
                    else
                        understood = false;
                }
                // A token that is only partly understood still keeps the words that were read. The
                // whole token is reported back as unread.
                if (!understood)
                    unread?.Add(line);
                // A station left with nothing set is dropped.
                if (choice.Empty)
                    table.Remove(name);
            }
            return table;
        }

        internal static StationChoice Get(Dictionary<string, StationChoice> table, string name)
        {
            if (!table.TryGetValue(name, out var choice))
            {
                choice = new StationChoice();
                table[name] = choice;
            }
            return choice;
        }

        /// <summary>
        /// The set for a station, whether it was named, in its group, or for
        /// everything. The first set that decides or measures wins; an absent
        /// entry falls back rather than reading as "off".
        /// </summary>
        private static IEnumerable<StationChoice> Layers(Dictionary<string, StationChoice> table, string type)
        {
            if (table == null || table.Count == 0 || string.IsNullOrEmpty(type))
                yield break;
            if (table.TryGetValue(type, out var exact))
                yield return exact;
            // For example, "oven" is checked as "oven", then "cooking", then "all".
            var group = GroupOf(type);
            if (group != type && table.TryGetValue(group, out var groupChoice))
                yield return groupChoice;
            if (table.TryGetValue(Every, out var everything))
                yield return everything;
        }

        internal static bool? OnFor(Dictionary<string, StationChoice> table, string type)
        {
            foreach (var layer in Layers(table, type))
                if (layer.On.HasValue)
                    return layer.On.Value;
            return null;
        }

        internal static int ReachFor(Dictionary<string, StationChoice> table, string type)
        {
            foreach (var layer in Layers(table, type))
                if (layer.Reach > 0)
                    return layer.Reach;
            return 0;
        }

        /// <summary>
        /// This is true if any layer leaves any of the names. A narrower entry cannot put back an
        /// item that a wider one leaves out.
        /// </summary>
        internal static bool Leaves(Dictionary<string, StationChoice> table, string type, params string[] names)
        {
            foreach (var layer in Layers(table, type))
                foreach (var name in names)
                    if (layer.Leaves(name))
                        return true;
            return false;
        }

        internal const int MostReach = 100;

        /// <summary>
        /// Whether one station takes part: the server set speaks for the server,
        /// then this client's own. A set that does not mention a station leaves
        /// the default alone.
        /// </summary>
        internal static bool Allowed(Dictionary<string, StationChoice> server,
            Dictionary<string, StationChoice> mine, string type, bool always)
        {
            // Only an explicit server "off" blocks a station. A server that says nothing allows
            // it.
            if (OnFor(server, type) == false)
                return false;
            // "always" overrides only this client's own choice, never the server's.
            return always || OnFor(mine, type) != false;
        }

        internal static float Cap(Dictionary<string, StationChoice> server, string type, float fallback)
        {
            var reach = ReachFor(server, type);
            // A server reach is held to 1..100 metres. With no server reach, the fallback is used
            // unchanged and not clamped.
            return reach <= 0 ? fallback : Math.Max(1f, Math.Min(MostReach, reach));
        }

        /// <summary>
        /// How far a station is allowed to find work: an explicit number of
        /// metres, capped by the server, or the server's full measure when there
        /// is none.
        /// </summary>
        internal static float Reach(Dictionary<string, StationChoice> server,
            Dictionary<string, StationChoice> mine, string type, int station, float fallback)
        {
            var cap = Cap(server, type, fallback);
            // A station's own number wins over this client's table. Either one can only shrink the
            // server cap, never pass it.
            var asked = station > 0 ? station : ReachFor(mine, type);
            // For example, a cap of 30 with 50 asked gives 30, and with 0 asked gives 30.
            return asked <= 0 ? cap : Math.Max(1f, Math.Min(cap, asked));
        }

        internal static string Format(Dictionary<string, StationChoice> table)
        {
            var sb = new StringBuilder();
            if (table == null)
                return "";
            foreach (var name in Order)
                if (table.TryGetValue(name, out var choice) && choice != null && !choice.Empty)
                {
                    if (sb.Length > 0)
                        sb.Append(", ");
                    sb.Append(Word(name)).Append('=');
                    var bits = new List<string>();
                    if (choice.On.HasValue)
                        bits.Add(choice.On.Value ? "on" : "off");
                    if (choice.Reach > 0)
                        bits.Add(choice.Reach.ToString(CultureInfo.InvariantCulture));
                    foreach (var leave in choice.Leave)
                        bits.Add("!" + leave);
                    sb.Append(string.Join(" ", bits.ToArray()));
                }
            return sb.ToString();
        }

    }
}
