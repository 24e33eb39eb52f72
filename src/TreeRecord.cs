/*
 * Keeps per-character records of level, deeds, reset counters, node ids and source counts, and
 * moves them between memory and JSON text. Parse reads an object whose "characters" array holds
 * one object per character into a dictionary keyed by id, clamping numbers and clipping strings.
 * ToJson writes the same shape back, so a saved text reloads to the same values. Merge and
 * CopyProgress fold one dictionary into another, and no progress value ever drops in the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    internal sealed class TreeMove
    {
        internal int KeptPoints;
        internal int OldPoints;
        internal int Rebuilt;
        /// <summary>
        /// The shortfall of OldPoints over KeptPoints, never negative: OldPoints 12 and KeptPoints
        /// 9 give 3, while KeptPoints 14 gives 0 rather than -2.
        /// </summary>
        internal int Back => Math.Max(0, OldPoints - KeptPoints);
        internal string Start = "";
        internal readonly List<string> Kept = new List<string>();
    }

    /// <summary>
    /// Dictionary and set keys compare ordinally, so ids that differ only in letter case stay
    /// separate entries.
    /// </summary>
    internal sealed class TreeRecord
    {
        public long Id;
        /// <summary>
        /// Parse clips Name and Host to MaxName characters, and both Parse and Merge store an empty
        /// string instead of null.
        /// </summary>
        public string Name = "";
        public string Host = "";
        public int Level;
        public int Deeds;
        public int Resets;
        public long ResetAt;
        public int Migrated;
        public int Seeded;
        public string Start = "";
        /// <summary>
        /// After Parse, each id appears at most once, is non-empty and is at most MaxIdLength
        /// characters long.
        /// </summary>
        public readonly List<string> Nodes = new List<string>();
        public readonly Dictionary<string, long> TakenAt = new Dictionary<string, long>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Sources = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// OldBuild, Start, Moved, FreeResets and FreeMoves form an optional group that ToJson
        /// writes only when one of them differs from its default; Parse caps OldBuild at MaxIds
        /// entries.
        /// </summary>
        public readonly List<string> OldBuild = new List<string>();
        public readonly HashSet<string> MidgardBosses = new HashSet<string>(StringComparer.Ordinal);
        public int Moved;

        public int FreeResets;
        public int FreeMoves;
    }

    internal static class TreeRecords
    {
        internal const int MaxName = 40;
        internal const int MaxIds = 600;
        internal const int MaxIdLength = 48;

        /// <summary>
        /// One character's progress onto another's: level, deeds, sources and the boss record.
        /// </summary>
        internal static void CopyProgress(TreeRecord from, TreeRecord to)
        {
            if (from == null || to == null || ReferenceEquals(from, to))
                return;
            // Each value can only rise: level and deeds take the larger of the two, each source
            // takes the larger count, and bosses are unioned, so copying the same record twice
            // changes nothing. Example: to.Sources {a:2} and from.Sources {a:5, b:1} leave {a:5,
            // b:1}.
            to.Level = Math.Max(to.Level, from.Level);
            to.Deeds = Math.Max(to.Deeds, from.Deeds);
            foreach (KeyValuePair<string, int> pair in from.Sources)
            {
                int held;
                if (!to.Sources.TryGetValue(pair.Key, out held) || held < pair.Value)
                    to.Sources[pair.Key] = pair.Value;
            }
            foreach (string boss in from.MidgardBosses)
                to.MidgardBosses.Add(boss);
        }

        /// <summary>
        /// For an id new to into, a fresh record gets only Id, Name and Host before progress is
        /// copied, so its nodes and resets start empty. An existing record keeps its own name and
        /// host, and other is only read.
        /// </summary>
        internal static void Merge(Dictionary<long, TreeRecord> into, Dictionary<long, TreeRecord> other)
        {
            foreach (KeyValuePair<long, TreeRecord> pair in other)
            {
                TreeRecord held;
                if (!into.TryGetValue(pair.Key, out held))
                {
                    held = new TreeRecord { Id = pair.Value.Id, Name = pair.Value.Name ?? "", Host = pair.Value.Host ?? "" };
                    into[pair.Key] = held;
                }
                CopyProgress(pair.Value, held);
            }
        }

        /// <summary>
        /// Returns a copy of the node ids, which the caller may change freely, or null when there
        /// is no record or no nodes. settled is true when nodes exist or Seeded is non-zero, so a
        /// seeded record with no nodes gives null with settled true.
        /// </summary>
        internal static List<string> PageBuild(TreeRecord page, out bool settled)
        {
            settled = page != null && page.Seeded != 0;
            if (page != null && page.Nodes.Count > 0)
            {
                settled = true;
                return new List<string>(page.Nodes);
            }
            return null;
        }

        /// <summary>
        /// Builds the JSON by hand: ids go out as quoted strings, which Long parses back, every
        /// string passes through TreeModel.Quote, and numbers use invariant culture so the output
        /// does not depend on the machine's culture.
        /// </summary>
        internal static string ToJson(IEnumerable<TreeRecord> records, int format)
        {
            var builder = new StringBuilder();
            builder.Append("{\n  \"format\": ").Append(format.ToString(CultureInfo.InvariantCulture)).Append(",\n  \"characters\": [");
            bool first = true;
            foreach (TreeRecord n in records)
            {
                builder.Append(first ? "" : ",").Append("\n    {\"id\": \"").Append(n.Id.ToString(CultureInfo.InvariantCulture)).Append("\"");
                builder.Append(", \"name\": ").Append(TreeModel.Quote(n.Name));
                builder.Append(", \"host\": ").Append(TreeModel.Quote(n.Host));
                builder.Append(", \"level\": ").Append(n.Level.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"deeds\": ").Append(n.Deeds.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"resets\": ").Append(n.Resets.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"reset_at\": ").Append(n.ResetAt.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"migrated\": ").Append(n.Migrated.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"seeded\": ").Append(n.Seeded.ToString(CultureInfo.InvariantCulture));
                builder.Append(", \"nodes\": [");
                bool first2;
                for (int i = 0; i < n.Nodes.Count; i++)
                    builder.Append(i > 0 ? ", " : "").Append(TreeModel.Quote(n.Nodes[i]));
                builder.Append("], \"taken\": {");
                first2 = true;
                foreach (KeyValuePair<string, long> pair in n.TakenAt)
                {
                    builder.Append(first2 ? "" : ", ").Append(TreeModel.Quote(pair.Key)).Append(": ").Append(pair.Value.ToString(CultureInfo.InvariantCulture));
                    first2 = false;
                }
                builder.Append("}, \"sources\": {");
                first2 = true;
                foreach (KeyValuePair<string, int> pair in n.Sources)
                {
                    builder.Append(first2 ? "" : ", ").Append(TreeModel.Quote(pair.Key)).Append(": ").Append(pair.Value.ToString(CultureInfo.InvariantCulture));
                    first2 = false;
                }
                builder.Append("}, \"bosses\": [");
                first2 = true;
                foreach (string boss in n.MidgardBosses)
                {
                    builder.Append(first2 ? "" : ", ").Append(TreeModel.Quote(boss));
                    first2 = false;
                }
                builder.Append("]");
                // Parse reads a missing key here as 0 or an empty string, so leaving the group out
                // still reloads the same values.
                if (n.Start.Length > 0 || n.Moved != 0 || n.FreeResets != 0 || n.FreeMoves != 0 || n.OldBuild.Count > 0)
                {
                    builder.Append(", \"start\": ").Append(TreeModel.Quote(n.Start));
                    builder.Append(", \"moved\": ").Append(n.Moved.ToString(CultureInfo.InvariantCulture));
                    builder.Append(", \"free_resets\": ").Append(n.FreeResets.ToString(CultureInfo.InvariantCulture));
                    builder.Append(", \"free_moves\": ").Append(n.FreeMoves.ToString(CultureInfo.InvariantCulture));
                    builder.Append(", \"old_build\": [");
                    for (int i = 0; i < n.OldBuild.Count; i++)
                        builder.Append(i > 0 ? ", " : "").Append(TreeModel.Quote(n.OldBuild[i]));
                    builder.Append("]");
                }
                builder.Append("}");
                first = false;
            }
            builder.Append("\n  ]\n}\n");
            return builder.ToString();
        }

        /// <summary>
        /// A double is cast and loses its fraction toward zero, so 3.9 gives 3 and -3.9 gives -3. A
        /// string is parsed as an invariant integer, so "42" gives 42 and "4.2" gives 0. A null
        /// map, a missing key or any other value type gives 0.
        /// </summary>
        private static long Long(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value))
                return 0;
            if (value is double)
                return (long)(double)value;
            string text = value as string;
            long read;
            if (text != null && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out read))
                return read;
            return 0;
        }

        /// <summary>
        /// With max 40, a 45-character name keeps its first 40 characters.
        /// </summary>
        private static string Clip(string text, int max)
        {
            if (text == null)
                return "";
            return text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>Filled from JSON; does not touch what the dictionary already holds.</summary>
        internal static long Parse(string json, Dictionary<long, TreeRecord> into)
        {
            // Returns 0 and adds nothing unless the text is an object holding a "characters"
            // array; otherwise it returns "format", which is 0 when that key is absent.
            var root = TreeModel.ReadJson(json) as Dictionary<string, object>;
            object charsValue;
            List<object> characters;
            if (root == null || !root.TryGetValue("characters", out charsValue) || (characters = charsValue as List<object>) == null)
                return 0;
            long format = Long(root, "format");
            foreach (object item in characters)
            {
                var map = item as Dictionary<string, object>;
                if (map == null)
                    continue;
                long id = Long(map, "id");
                // The first entry for an id wins: a zero or missing id skips the entry, and so
                // does an id already held from the caller or from earlier in the same array.
                if (id == 0 || into.ContainsKey(id))
                    continue;
                // Out-of-range numbers are clamped, not rejected: level 12000 becomes 10000 and
                // deeds -3 becomes 0. A name that is not a string reads as empty.
                var record = new TreeRecord
                {
                    Id = id,
                    Name = Clip(map.TryGetValue("name", out var nameValue) ? nameValue as string : "", MaxName),
                    Host = Clip(map.TryGetValue("host", out var hostValue) ? hostValue as string : "", MaxName),
                    Level = (int)Math.Max(0, Math.Min(10000, Long(map, "level"))),
                    Deeds = (int)Math.Max(0, Math.Min(1000, Long(map, "deeds"))),
                    Resets = (int)Math.Max(0, Math.Min(100000, Long(map, "resets"))),
                    ResetAt = Long(map, "reset_at"),
                    Migrated = (int)Long(map, "migrated"),
                    Seeded = (int)Long(map, "seeded"),
                    Start = Clip(map.TryGetValue("start", out var startValue) ? startValue as string : "", MaxIdLength),
                    Moved = (int)Long(map, "moved"),
                    FreeResets = (int)Math.Max(0, Math.Min(10, Long(map, "free_resets"))),
                    FreeMoves = (int)Math.Max(0, Math.Min(10, Long(map, "free_moves")))
                };
                object buildValue;
                List<object> oldBuilds;
                if (map.TryGetValue("old_build", out buildValue) && (oldBuilds = buildValue as List<object>) != null)
                    foreach (object piece in oldBuilds)
                    {
                        // Non-string pieces clip to the empty string and are dropped, as are
                        // duplicates, and nothing more is added once MaxIds ids are held.
                        string name = Clip(piece as string, MaxIdLength);
                        if (name.Length > 0 && !record.OldBuild.Contains(name) && record.OldBuild.Count < MaxIds)
                            record.OldBuild.Add(name);
                    }
                object nodesValue;
                List<object> nodes;
                if (map.TryGetValue("nodes", out nodesValue) && (nodes = nodesValue as List<object>) != null)
                    foreach (object node in nodes)
                    {
                        string name = Clip(node as string, MaxIdLength);
                        if (name.Length > 0 && !record.Nodes.Contains(name))
                            record.Nodes.Add(name);
                    }
                object takenValue;
                Dictionary<string, object> taken;
                // Every key is kept, and a value that is neither a number nor an integer string is
                // stored as 0.
                if (map.TryGetValue("taken", out takenValue) && (taken = takenValue as Dictionary<string, object>) != null)
                    foreach (KeyValuePair<string, object> pair in taken)
                        record.TakenAt[pair.Key] = Long(taken, pair.Key);
                object sourcesValue;
                Dictionary<string, object> sources;
                if (map.TryGetValue("sources", out sourcesValue) && (sources = sourcesValue as Dictionary<string, object>) != null)
                    foreach (KeyValuePair<string, object> pair in sources)
                        record.Sources[pair.Key] = (int)Math.Max(0, Math.Min(100000, Long(sources, pair.Key)));
                object bossesValue;
                List<object> bosses;
                if (map.TryGetValue("bosses", out bossesValue) && (bosses = bossesValue as List<object>) != null)
                    foreach (object boss in bosses)
                    {
                        string text = boss as string;
                        if (text != null && text.Length > 0)
                            record.MidgardBosses.Add(text);
                    }
                into[id] = record;
            }
            return format;
        }
    }
}
