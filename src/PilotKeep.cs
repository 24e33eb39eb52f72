/*
 * Holds a saved state (area and start positions, feature settings, registrations, claims, placed
 * things, items and three lists of names) and writes it to or reads it from a tab-separated UTF-8
 * text file, one record per line. Save writes each record as a tag followed by positional fields.
 * Every string is escaped with Esc so that tabs, line breaks, semicolons and equals signs inside a
 * value cannot split a field. Load splits each line on tabs, chooses a case by the tag and undoes
 * the escapes with Unesc. Lists are joined with ';', and maps are written as key=value pairs
 * joined with ';'. A separate shelf allocator hands out rectangle centres row by row across fixed
 * regions.
 */
namespace CysaRa.Content
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using BepInEx;
    using HarmonyLib;
    using UnityEngine;

    internal sealed class PilotKeepThing
    {
        internal string Id = "";
        internal string Kind = "";
        internal string Prefab = "";
        internal Vector3 At;
        internal bool Moves;
        internal bool Tame;
        internal string Use = "";
        /// <summary>
        /// Sorted with ordinal keys, so Pairs writes these entries in a stable key order and saving
        /// unchanged state produces identical text.
        /// </summary>
        internal readonly SortedDictionary<string, string> Data =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    internal sealed class PilotKeepItem
    {
        internal string Id = "";
        internal string Where = "";
        internal int X;
        internal int Y;
        internal bool Equips;
        internal string Prefab = "";
        internal int Stack;
        internal int Quality;
        internal int Variant;
        internal int WorldLevel;
        internal float Durability;
        internal long Crafter;
        internal string CrafterName = "";
        /// <summary>
        /// Sorted ordinally like PilotKeepThing.Data, so its pairs are written in a stable order.
        /// </summary>
        internal readonly SortedDictionary<string, string> Custom =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Save and Load must agree on the field order for each tag, so changing one row's layout in
    /// one method needs the same change in the other.
    /// </summary>
    internal sealed class PilotKeepState
    {
        internal string SafeBefore = "";
        internal bool HasArea;
        internal Vector3 Area;
        internal bool HasStart;
        internal Vector3 Start;
        internal readonly List<PilotKeepFeature> Features = new List<PilotKeepFeature>();
        internal readonly Dictionary<string, string> Registered =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> RegisteredOff =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<string>> Claims =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, PilotKeepThing> Things =
            new Dictionary<string, PilotKeepThing>(StringComparer.Ordinal);
        internal readonly Dictionary<string, PilotKeepItem> Items =
            new Dictionary<string, PilotKeepItem>(StringComparer.Ordinal);
        internal readonly List<string> Gone = new List<string>();
        internal readonly List<string> Deaths = new List<string>();
        internal readonly List<string> Graves = new List<string>();

        /// <summary>
        /// A backslash is escaped first as a doubled backslash, so a literal backslash followed by
        /// 't' is not read back as a tab. ';' and '=' become \s and \e so the text can sit inside
        /// separated lists; for example, "a;b=c" becomes "a\sb\ec". Null is treated as empty.
        /// </summary>
        internal static string Esc(string s)
        {
            var sb = new StringBuilder();
            string text = s ?? "";
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (c == '\\') sb.Append("\\\\");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == ';') sb.Append("\\s");
                else if (c == '=') sb.Append("\\e");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                // A lone backslash at the very end has nothing to escape and is kept as-is. An
                // unknown escape such as "\x" yields just 'x'.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' :
                    n == 's' ? ';' : n == 'e' ? '=' : n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escaped keys and values contain no raw ';' or '=', so both separators are unambiguous.
        /// An empty map yields an empty string.
        /// </summary>
        private static string Pairs(IDictionary<string, string> data) =>
            string.Join(";", data.Select(kv => Esc(kv.Key) + "=" + Esc(kv.Value)).ToArray());

        private static void ReadPairs(string text, IDictionary<string, string> into)
        {
            foreach (string part in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Because keys are escaped, the first '=' is always the separator. split > 0 skips
                // parts that have an empty key or no '=' at all. A repeated key keeps its last
                // value.
                int split = part.IndexOf('=');
                if (split > 0) into[Unesc(part.Substring(0, split))] = Unesc(part.Substring(split + 1));
            }
        }

        /// <summary>
        /// The "R" format with the invariant culture writes enough digits for the value to parse
        /// back and always uses '.' whatever the system locale.
        /// </summary>
        internal static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static float P(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// Writes three tab-separated columns, which Load reads back as three consecutive fields
        /// (for example, fields 4 to 6 of a thing row).
        /// </summary>
        private static string V(Vector3 v) => F(v.x) + "\t" + F(v.y) + "\t" + F(v.z);

        internal void Save(string path)
        {
            // Load has no case for this header tag, so the row is skipped on read, as is any other
            // unknown tag.
            var rows = new List<string> { "keepall1126\t1" };
            if (HasArea) rows.Add("area\t" + V(Area));
            if (HasStart) rows.Add("start\t" + V(Start));
            rows.Add("itemsafe\t" + Esc(SafeBefore));
            foreach (PilotKeepFeature f in Features)
                rows.Add("feature\t" + Esc(f.Section) + "\t" + Esc(f.Key) + "\t" +
                    (f.Choice ? "1" : "0") + "\t" + Esc(f.Before) + "\t" + Esc(f.On) + "\t" +
                    string.Join(";", f.Options.Select(Esc).ToArray()) + "\t" +
                    string.Join(";", f.Things.Select(Esc).ToArray()));
            // Dictionaries are written in ordinal key order so the output does not depend on hash
            // order. Features and the three name lists keep their list order.
            foreach (KeyValuePair<string, string> k in Registered.OrderBy(k => k.Key, StringComparer.Ordinal))
                rows.Add("registered\t" + Esc(k.Key) + "\t" + Esc(k.Value));
            foreach (KeyValuePair<string, string> k in RegisteredOff.OrderBy(k => k.Key, StringComparer.Ordinal))
                rows.Add("registeredoff\t" + Esc(k.Key) + "\t" + Esc(k.Value));
            foreach (KeyValuePair<string, List<string>> k in Claims.OrderBy(k => k.Key, StringComparer.Ordinal))
                rows.Add("claim\t" + Esc(k.Key) + "\t" + string.Join(";", k.Value.Select(Esc).ToArray()));
            foreach (PilotKeepThing t in Things.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
                rows.Add("thing\t" + Esc(t.Id) + "\t" + Esc(t.Kind) + "\t" + Esc(t.Prefab) + "\t" + V(t.At) +
                    "\t" + (t.Moves ? "1" : "0") + "\t" + (t.Tame ? "1" : "0") + "\t" + Esc(t.Use) +
                    "\t" + Pairs(t.Data));
            foreach (PilotKeepItem it in Items.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
                rows.Add("item\t" + Esc(it.Id) + "\t" + Esc(it.Where) + "\t" +
                    it.X.ToString(CultureInfo.InvariantCulture) + "\t" +
                    it.Y.ToString(CultureInfo.InvariantCulture) + "\t" + Esc(it.Prefab) + "\t" +
                    it.Stack.ToString(CultureInfo.InvariantCulture) + "\t" +
                    it.Quality.ToString(CultureInfo.InvariantCulture) + "\t" +
                    it.Variant.ToString(CultureInfo.InvariantCulture) + "\t" +
                    it.WorldLevel.ToString(CultureInfo.InvariantCulture) + "\t" +
                    F(it.Durability) + "\t" +
                    it.Crafter.ToString(CultureInfo.InvariantCulture) + "\t" +
                    Esc(it.CrafterName) + "\t" + (it.Equips ? "1" : "0") + "\t" + Pairs(it.Custom));
            foreach (string name in Gone) rows.Add("gone\t" + Esc(name));
            foreach (string player in Deaths) rows.Add("death\t" + Esc(player));
            foreach (string grave in Graves) rows.Add("grave\t" + Esc(grave));
            // Writes UTF-8 without a byte-order mark and replaces any existing file.
            File.WriteAllLines(path, rows.ToArray(), new UTF8Encoding(false));
        }

        internal static PilotKeepState Load(string path)
        {
            // A missing file yields null rather than an empty state, so callers must handle null.
            if (!File.Exists(path)) return null;
            var state = new PilotKeepState();
            foreach (string row in File.ReadAllLines(path))
            {
                // Fields are positional. A row with fewer fields than its tag needs throws
                // IndexOutOfRangeException, and a malformed number throws from Parse; either one
                // aborts the whole load.
                string[] d = row.Split('\t');
                switch (d[0])
                {
                    case "area": state.Area = new Vector3(P(d[1]), P(d[2]), P(d[3])); state.HasArea = true; break;
                    case "start": state.Start = new Vector3(P(d[1]), P(d[2]), P(d[3])); state.HasStart = true; break;
                    case "itemsafe": state.SafeBefore = Unesc(d[1]); break;
                    case "feature":
                        var f = new PilotKeepFeature { Section = Unesc(d[1]), Key = Unesc(d[2]), Choice = d[3] == "1",
                            Before = Unesc(d[4]), On = Unesc(d[5]), Options = d[6].Split(new[] { ';' },
                            StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToArray() };
                        foreach (string name in d[7].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            f.Things.Add(Unesc(name));
                        state.Features.Add(f);
                        break;
                    case "registered": state.Registered[Unesc(d[1])] = Unesc(d[2]); break;
                    case "registeredoff": state.RegisteredOff[Unesc(d[1])] = Unesc(d[2]); break;
                    // If two claim rows share a key, the later row replaces the earlier one.
                    case "claim": state.Claims[Unesc(d[1])] = d[2].Split(new[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries).Select(Unesc).ToList(); break;
                    case "thing":
                        var thing = new PilotKeepThing { Id = Unesc(d[1]), Kind = Unesc(d[2]),
                            Prefab = Unesc(d[3]), At = new Vector3(P(d[4]), P(d[5]), P(d[6])),
                            Moves = d[7] == "1", Tame = d[8] == "1", Use = Unesc(d[9]) };
                        ReadPairs(d[10], thing.Data);
                        // Entries are keyed by the Id read from the row, so the dictionary key
                        // always equals Id after loading, and a later row with the same Id wins.
                        state.Things[thing.Id] = thing;
                        break;
                    case "item":
                        var it = new PilotKeepItem { Id = Unesc(d[1]), Where = Unesc(d[2]),
                            X = int.Parse(d[3], CultureInfo.InvariantCulture),
                            Y = int.Parse(d[4], CultureInfo.InvariantCulture), Prefab = Unesc(d[5]),
                            Stack = int.Parse(d[6], CultureInfo.InvariantCulture),
                            Quality = int.Parse(d[7], CultureInfo.InvariantCulture),
                            Variant = int.Parse(d[8], CultureInfo.InvariantCulture),
                            WorldLevel = int.Parse(d[9], CultureInfo.InvariantCulture),
                            Durability = P(d[10]),
                            Crafter = long.Parse(d[11], CultureInfo.InvariantCulture),
                            CrafterName = Unesc(d[12]), Equips = d[13] == "1" };
                        ReadPairs(d[14], it.Custom);
                        state.Items[it.Id] = it;
                        break;
                    case "gone": state.Gone.Add(Unesc(d[1])); break;
                    case "death": state.Deaths.Add(Unesc(d[1])); break;
                    case "grave": state.Graves.Add(Unesc(d[1])); break;
                }
            }
            return state;
        }
    }

    internal sealed class PilotKeepMade
    {
        internal string Id = "";
        internal string Kind = "";
        internal string Prefab = "";
        internal GameObject Go;
        internal bool Moves;
    }

    /// <summary>
    /// Hands out rectangle centres in sequence. It fills rows from minimum x toward maximum x
    /// within a region and moves to the next region when a rectangle would cross that region's z
    /// limit. The position is held per instance, so a new shelf starts again at the first region.
    /// </summary>
    internal sealed class PilotKeepShelf
    {
        /// <summary>
        /// Each region holds minimum x, maximum x, starting z, limiting z and the z direction (+1
        /// or -1). The first grows from z 14 toward 104 across x -44 to 44; the second grows from z
        /// -14 toward -104 across x 6 to 44.
        /// </summary>
        private static readonly float[][] Regions =
        {
            new[] { -44f, 44f, 14f, 104f, 1f },
            new[] { 6f, 44f, -14f, -104f, -1f },
        };
        /// <summary>
        /// Spacing added between neighbours in a row and between rows.
        /// </summary>
        private const float Gap = 1.6f;
        private int _region;
        private float _x = Regions[0][0];
        private float _z = Regions[0][2];
        /// <summary>
        /// Depth of the deepest rectangle in the current row; z advances by this plus Gap when the
        /// row wraps.
        /// </summary>
        private float _depth;

        internal bool Next(float width, float depth, out Vector3 local)
        {
            while (_region < Regions.Length)
            {
                float[] r = Regions[_region];
                // Wraps to a new row only when not already at the row start. As a result, a
                // rectangle wider than the region is placed at the start instead of wrapping
                // forever.
                if (_x + width > r[1] && _x > r[0]) { _x = r[0]; _z += r[4] * (_depth + Gap); _depth = 0; }
                float end = _z + r[4] * depth;
                // If the rectangle would pass the region's z limit, the shelf moves to the next
                // region and retries the same rectangle there. Earlier regions are never
                // revisited.
                if ((r[4] > 0 && end > r[3]) || (r[4] < 0 && end < r[3]))
                {
                    ++_region;
                    if (_region < Regions.Length) { _x = Regions[_region][0]; _z = Regions[_region][2]; _depth = 0; }
                    continue;
                }
                // Example: a first call with width 4 and depth 2 has _x = -44 and _z = 14, and end
                // = 16 is within 104. It returns (-42, 0, 15) and leaves _x at -38.4 with a row
                // depth of 2. In the second region the centre's z is _z - depth/2, because the
                // direction is -1.
                local = new Vector3(_x + width / 2, 0, _z + r[4] * depth / 2);
                _x += width + Gap; _depth = Mathf.Max(_depth, depth);
                return true;
            }
            // With every region used up, it returns false with a zero vector, and every later call
            // does the same.
            local = Vector3.zero;
            return false;
        }
    }
}
