using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content {
    /// <summary>
    /// Pure model behind the tree tab. Nothing here touches Unity or BepInEx.
    ///
    /// <see cref="Parse"/> reads a tree file and <see cref="Check"/> / <see cref="CheckMap"/> decide
    /// whether it may be used, <see cref="Tally"/> counts the points a character holds and may spend,
    /// <see cref="Cheapest"/>, <see cref="PathTo"/> and <see cref="Rebuild"/> find the ways from the
    /// owned nodes to the others, <see cref="Follow"/> buys a plan the way the game does, and
    /// <see cref="Encode"/> / <see cref="Decode"/> write and read the share text.
    ///
    /// The share text is a prefix ("T2", or "T3" for a world map link) and the base64 of:
    /// the format byte, for a map link the number of the homeland, a byte saying how the node
    /// numbers follow (0: a bit field, 1: the gaps between the sorted numbers, seven bits a byte,
    /// least significant group first), the numbers, and a check byte. '+' and '/' become '-' and
    /// '_', and the '=' padding is left off.
    /// </summary>
    internal static class TreeModel {
        /// <summary>
        /// The format byte of a plain share code. Parse also takes it as the file format of a plain
        /// tree, so a file and its codes share one number.
        /// </summary>
        internal const int CodeFormat = 2;
        internal const string CodePrefix = "T2";

        /// <summary>A share link of the whole world map. Its format is 3, so a reader that only
        /// knows format 2 turns it down in Decode instead of mis-reading it.</summary>
        internal const int MapCodeFormat = 3;
        /// <summary>
        /// This has the same length as CodePrefix, and Decode relies on that when it cuts the
        /// prefix off with CodePrefix.Length for both kinds.
        /// </summary>
        internal const string MapCodePrefix = "T3";

        /// <summary>The highest number a node may carry.</summary>
        internal const int MaxNumber = 4095;

        #region File

        /// <summary>
        /// A small JSON reader: objects become <c>Dictionary&lt;string, object&gt;</c>,
        /// arrays <c>List&lt;object&gt;</c>, numbers <c>double</c>, and words true,
        /// false and null arrive as true, false and null. Enough for a file that was
        /// written by hand, but strict about the rest: text after the end of the value
        /// is an error, and so is a broken \u escape.
        /// </summary>
        internal static object ReadJson(string text) {
            // A null text reads as empty, which throws "ends too early" instead of a
            // NullReferenceException.
            int at = 0;
            object value = Value(text ?? "", ref at);
            // Trailing blanks after the value are allowed, but anything else left over is an
            // error.
            Skip(text ?? "", ref at);
            if (at < (text ?? "").Length) throw new FormatException("unexpected text after the JSON at " + at);
            return value;
        }

        /// <summary>Space, line breaks, tabs and a byte-order mark in front of a value.</summary>
        private static void Skip(string text, ref int at) {
            // The byte-order mark is skipped as if it were a blank, so a file saved with one still
            // reads.
            while (at < text.Length && (text[at] == ' ' || text[at] == '\n' || text[at] == '\r' || text[at] == '\t'
                || text[at] == '\uFEFF')) at++;
        }

        /// <summary>The next value from <paramref name="at"/>, and how far the text has got.</summary>
        private static object Value(string text, ref int at) {
            Skip(text, ref at);
            if (at >= text.Length) throw new FormatException("the JSON ends too early");
            char c = text[at];
            if (c == '{') {
                at++;
                // Keys compare ordinally. A key given twice keeps its last value, because the
                // assignment below overwrites the earlier one.
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                Skip(text, ref at);
                // An empty object is handled here, because the loop below always expects a key
                // first.
                if (at < text.Length && text[at] == '}') { at++; return map; }
                while (true) {
                    Skip(text, ref at);
                    string key = Str(text, ref at);
                    Skip(text, ref at);
                    if (at >= text.Length || text[at] != ':') throw new FormatException("a colon is missing at " + at);
                    at++;
                    map[key] = Value(text, ref at);
                    Skip(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == '}') { at++; return map; }
                    throw new FormatException("a comma or closing brace is missing at " + at);
                }
            }
            if (c == '[') {
                at++;
                var list = new List<object>();
                Skip(text, ref at);
                // An empty array is handled here for the same reason: the loop expects a value
                // first.
                if (at < text.Length && text[at] == ']') { at++; return list; }
                while (true) {
                    list.Add(Value(text, ref at));
                    Skip(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == ']') { at++; return list; }
                    throw new FormatException("a comma or closing bracket is missing at " + at);
                }
            }
            if (c == '"') return Str(text, ref at);
            // The words are matched ordinally, so "True" or "NULL" are not accepted and fall
            // through to the number reader, which then fails.
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            // The number reader grabs any run of these characters and lets double.TryParse decide.
            // "1e3" reads as 1000, while "1-2" or an empty run is an error.
            int begin = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            double number;
            // InvariantCulture keeps '.' as the decimal point on every system locale.
            if (begin == at || !double.TryParse(text.Substring(begin, at - begin), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out number)) {
                throw new FormatException("a value could not be read at " + begin);
            }
            return number;
        }

        private static bool Word(string text, ref int at, string word) {
            // CompareOrdinal with a length stays safe near the end of the text: a shorter
            // remainder simply does not match.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) == 0) { at += word.Length; return true; }
            return false;
        }

        /// <summary>A string in quotes, with the escapes JSON has.</summary>
        private static string Str(string text, ref int at) {
            if (at >= text.Length || text[at] != '"') throw new FormatException("a string was expected at " + at);
            at++;
            var s = new StringBuilder();
            while (at < text.Length) {
                char c = text[at++];
                if (c == '"') return s.ToString();
                if (c != '\\') { s.Append(c); continue; }
                // A backslash as the very last character leaves the loop and ends in "a string
                // never ends".
                if (at >= text.Length) break;
                char e = text[at++];
                switch (e) {
                    case 'n': s.Append('\n'); break;
                    case 'r': s.Append('\r'); break;
                    case 't': s.Append('\t'); break;
                    case 'b': s.Append('\b'); break;
                    case 'f': s.Append('\f'); break;
                    case 'u':
                        int code;
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out code)) throw new FormatException("a broken escape at " + at);
                        s.Append((char)code);
                        at += 4;
                        break;
                    // This branch covers \", \\ and \/, which stand for the character itself. Any
                    // other escaped letter is kept as that letter.
                    default: s.Append(e); break;
                }
            }
            throw new FormatException("a string never ends");
        }

        /// <summary>Writes a string back as JSON.</summary>
        internal static string Quote(string text) {
            var s = new StringBuilder("\"");
            foreach (char c in text ?? "") {
                if (c == '"' || c == '\\') s.Append('\\').Append(c);
                else if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else s.Append(c);
            }
            return s.Append('"').ToString();
        }

        /// <summary>
        /// The readers S, D, B, A and M never throw. A missing map, a missing key or a value of the
        /// wrong type gives the fallback.
        /// </summary>
        private static string S(Dictionary<string, object> map, string key, string fallback = "")
            => map != null && map.TryGetValue(key, out object v) && v is string s ? s : fallback;
        private static double D(Dictionary<string, object> map, string key, double fallback = 0) {
            if (map == null || !map.TryGetValue(key, out object v)) return fallback;
            if (v is double d) return d;
            double parsed;
            // A number written as a string is accepted as well, with the invariant culture.
            return v is string t && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }
        private static bool B(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out object v) && v is bool flag && flag;
        private static List<object> A(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out object v) && v is List<object> list ? list : new List<object>();
        private static Dictionary<string, object> M(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out object v) ? v as Dictionary<string, object> : null;

        /// <summary>
        /// Entries that are not numbers are dropped, and the rest are rounded to the nearest whole
        /// number. For example, 2.6 becomes 3.
        /// </summary>
        private static int[] Ints(List<object> list) {
            var result = new List<int>();
            foreach (object v in list) if (v is double d) result.Add((int)Math.Round(d));
            return result.ToArray();
        }

        /// <summary>Reads a file's text. Returns null and adds the reasons when the file cannot be used at all;
        /// otherwise adds what the check of the tree finds.</summary>
        internal static TreeDef Parse(string json, out List<string> problems) {
            // The out list is always created, so callers can read it even when null is returned.
            problems = new List<string>();
            Dictionary<string, object> root;
            try {
                // A JSON document whose top value is not an object yields null here and is
                // reported just below.
                root = ReadJson(json) as Dictionary<string, object>;
            } catch (FormatException e) {
                problems.Add("the file is not readable JSON: " + e.Message);
                return null;
            }
            if (root == null) {
                problems.Add("the file does not hold a JSON object");
                return null;
            }
            var def = new TreeDef {
                Format = (int)D(root, "format"),
                Revision = (int)D(root, "revision"),
                Root = S(root, "root", "root"),
                Fingerprint = Fingerprint(json),
            };
            // Only formats 2 and 3 are read. Anything else stops here, before any body is read.
            if (def.Format != CodeFormat && def.Format != MapCodeFormat) {
                problems.Add("format " + def.Format + " is not one this CysaRa reads (2 or 3)");
                return null;
            }
            Dictionary<string, object> trunk = M(root, "trunk");
            def.TrunkName = S(trunk, "name");
            def.TrunkGloss = S(trunk, "gloss");
            Dictionary<string, object> curve = M(root, "curve");
            def.CurveBase = (float)D(curve, "base", 2.5);
            def.CurveSteep = (float)D(curve, "steepness", 1.2);
            // These defaults apply when the file has no curve, and Check still holds them to its
            // ranges.
            def.MaxLevel = (int)D(curve, "max_level", 170);
            def.LevelCeilings = Ints(A(root, "level_ceilings"));
            def.PointCeilings = Ints(A(root, "point_ceilings"));
            def.HitCap = (float)D(root, "hit_cap", 30);
            def.HitFloor = (float)D(root, "hit_floor", -15);
            Dictionary<string, object> presets = M(root, "presets");
            if (presets != null) foreach (var p in presets) {
                Dictionary<string, object> m = p.Value as Dictionary<string, object>;
                // A preset holds two factors: index 0 scales values and index 1 scales caps. Sum
                // reads them in that order.
                def.Presets[p.Key] = new[] {(float)D(m, "values", 1), (float)D(m, "caps", 1)};
            }
            Dictionary<string, object> features = M(root, "features");
            // A feature whose value is not a string is named by its own key.
            if (features != null) foreach (var f in features) def.Features[f.Key] = f.Value as string ?? f.Key;
            // Nodes from the file itself get an empty owner. AddTab passes the tab's owner
            // instead.
            ReadBody(def, root, "");
            // ReadMap adds one page per homeland. It runs after ReadBody, so those pages follow
            // the file's own themes.
            if (def.IsMap) ReadMap(def, root);
            Dictionary<string, object> stats = M(root, "stats");
            if (stats != null) foreach (var s in stats) {
                Dictionary<string, object> m = s.Value as Dictionary<string, object>;
                def.Stats[s.Key] = new TreeStatDef {
                    Id = s.Key,
                    Kind = S(m, "kind", "own"),
                    Unit = S(m, "unit", "flat"),
                    Cap = (float)D(m, "cap"),
                    Floor = (float)D(m, "floor"),
                    Text = S(m, "text"),
                    Skill = S(m, "skill"),
                    Code = S(m, "code"),
                    Needs = S(m, "needs"),
                    Invert = B(m, "invert"),
                };
            }
            foreach (object o in A(root, "migrations")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                Dictionary<string, object> map = M(m, "map");
                if (m == null || map == null) continue;
                var translated = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in map) if (pair.Value is string target) translated[pair.Key] = target;
                // Migrations are kept as a list, not a dictionary, so two entries with the same
                // "from" can both be read. Migrate uses the last one.
                def.Migrations.Add(new KeyValuePair<int, Dictionary<string, string>>((int)D(m, "from"), translated));
            }
            // Index must run before the check, because the check reads ById and Depth.
            Index(def);
            // The problems are returned alongside a def. A non-empty list still comes with a def,
            // and the caller decides whether to use it.
            problems.AddRange(def.IsMap ? CheckMap(def) : Check(def));
            return def;
        }

        /// <summary>The themes, clusters and nodes of a file or a tab; the themes are marked with their owner.</summary>
        private static void ReadBody(TreeDef def, Dictionary<string, object> root, string owner) {
            foreach (object o in A(root, "themes")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) def.Themes.Add(new TreeThemeDef {
                    Id = S(m, "id"), Name = S(m, "name"), Gloss = S(m, "gloss"), Blurb = S(m, "blurb"), Owner = owner,
                });
            }
            foreach (object o in A(root, "clusters")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) {
                    var c = new TreeClusterDef {
                        Id = S(m, "id"), Theme = S(m, "theme"), Name = S(m, "name"), Gloss = S(m, "gloss"),
                        Needs = S(m, "needs"), Region = S(m, "region"), Icon = S(m, "icon"),
                    };
                    // A cluster id seen before keeps its first definition, so a tab cannot
                    // redefine a cluster of the tree.
                    if (!def.Clusters.ContainsKey(c.Id)) def.Clusters[c.Id] = c;
                }
            }
            foreach (object o in A(root, "nodes")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                var node = new TreeNodeDef {
                    Id = S(m, "id"), N = (int)D(m, "n"), Theme = S(m, "theme"), Cluster = S(m, "cluster"),
                    Kind = S(m, "kind", "small"), Cost = (int)D(m, "cost", 1), X = (int)D(m, "x"), Y = (int)D(m, "y"),
                    Name = S(m, "name"), Gloss = S(m, "gloss"), Bosses = (int)D(m, "bosses"),
                    Region = S(m, "region"), Icon = S(m, "icon"), MapX = (float)D(m, "x"), MapY = (float)D(m, "y"),
                };
                // Empty or non-string links are dropped here, so Check counts only real link
                // names.
                foreach (object link in A(m, "links")) if (link is string text && text.Length > 0) node.Links.Add(text);
                Dictionary<string, object> stats = M(m, "stats");
                // Only numeric stat values are kept. A negative value is what marks a drawback in
                // the checks.
                if (stats != null) foreach (var s in stats) if (s.Value is double v) node.Stats.Add(new KeyValuePair<string, float>(s.Key, (float)v));
                def.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Reads a user tab on top of the loaded tree.
        ///
        /// A tab adds its themes, clusters and nodes, and the stats the tree does not
        /// have yet. Returns whether the tab was put in: when the tree no longer
        /// passes its check, everything the tab added is taken out again and the
        /// first problem is reported.
        /// </summary>
        internal static bool AddTab(TreeDef def, string json, string owner, out string problem) {
            problem = "";
            Dictionary<string, object> root;
            try {
                root = ReadJson(json) as Dictionary<string, object>;
            } catch (FormatException e) {
                problem = "the tab is not readable JSON: " + e.Message;
                return false;
            }
            if (root == null) { problem = "the tab does not hold a JSON object"; return false; }
            // These counts and key lists are taken before reading the tab, so a failed tab can be
            // rolled back to exactly this state.
            int themes = def.Themes.Count, nodes = def.Nodes.Count;
            var clusters = new List<string>(def.Clusters.Keys);
            var stats = new List<string>(def.Stats.Keys);
            int pages = 0;
            // Each tab's themes carry a non-empty owner, so this counts the pages already added by
            // tabs. It picks the band for the new one.
            foreach (TreeThemeDef theme in def.Themes) if (theme.Owner.Length > 0) pages++;
            ReadBody(def, root, owner ?? "");
            if (def.IsMap) {
                // On a loaded map the tab's nodes go into a band of their own, one per tab.
                for (int i = nodes; i < def.Nodes.Count; i++) {
                    TreeNodeDef n = def.Nodes[i];
                    // Each band is 640 units wide and each grid step is 56 units. For example, the
                    // second tab (pages = 1) places x = 2 at 640 - 320 + 112 = 432.
                    n.MapX = pages * 640f - 320f + n.X * 56f;
                    n.MapY = -1760f - n.Y * 56f;
                }
            }
            Dictionary<string, object> own = M(root, "stats");
            if (own != null) foreach (var s in own) {
                Dictionary<string, object> m = s.Value as Dictionary<string, object>;
                // A tab never overrides a stat the tree has. Its own stats are marked "api"
                // whatever kind the tab names.
                if (!def.Stats.ContainsKey(s.Key)) def.Stats[s.Key] = new TreeStatDef {
                    Id = s.Key, Kind = "api", Unit = S(m, "unit", "flat"),
                    Cap = (float)D(m, "cap"), Floor = (float)D(m, "floor"), Text = S(m, "text"), Needs = S(m, "needs"),
                    Invert = B(m, "invert"),
                };
            }
            Index(def);
            List<string> problems = def.IsMap ? CheckMap(def) : Check(def);
            if (problems.Count == 0) {
                // The tree's stamp is chained with each accepted tab, so the same tree with
                // different tabs gets a different fingerprint.
                def.Fingerprint = Fingerprint(def.Fingerprint + "|" + owner + "|" + json);
                return true;
            }
            problem = problems[0];
            // Themes and nodes are only appended, so trimming back to the saved counts removes
            // exactly what the tab added.
            def.Themes.RemoveRange(themes, def.Themes.Count - themes);
            def.Nodes.RemoveRange(nodes, def.Nodes.Count - nodes);
            foreach (string id in new List<string>(def.Clusters.Keys)) if (!clusters.Contains(id)) def.Clusters.Remove(id);
            foreach (string id in new List<string>(def.Stats.Keys)) if (!stats.Contains(id)) def.Stats.Remove(id);
            // Index must run again, or the lookups would still point at the removed nodes.
            Index(def);
            return false;
        }

        #endregion
        #region Use

        /// <summary>
        /// Indexes the nodes by id and number, takes each node's need from its cluster,
        /// links the nodes both ways and works out each node's depth from the root.
        /// </summary>
        private static void Index(TreeDef def) {
            // Index rebuilds everything from scratch, so it can be called again after nodes are
            // added or removed.
            def.ById.Clear();
            def.ByNumber.Clear();
            def.Adjacent.Clear();
            def.Depth.Clear();
            foreach (TreeNodeDef node in def.Nodes) {
                // With duplicate ids or numbers, the first node wins the lookup. Check reports the
                // duplicate separately.
                if (!def.ById.ContainsKey(node.Id)) def.ById[node.Id] = node;
                if (!def.ByNumber.ContainsKey(node.N)) def.ByNumber[node.N] = node;
                TreeClusterDef cluster;
                // A node's need is always taken from its cluster. A node in an unknown cluster
                // gets no need.
                node.Needs = def.Clusters.TryGetValue(node.Cluster, out cluster) ? cluster.Needs : "";
            }
            foreach (TreeNodeDef node in def.Nodes) {
                // Links are stored both ways, so a link written on only one of the two nodes still
                // joins them.
                foreach (string link in node.Links) { Link(def, node.Id, link); Link(def, link, node.Id); }
            }
            var queue = new Queue<string>();
            // Depth is a breadth-first count of steps from the root, ignoring cost. Check uses it
            // for reachability and Follow for its order.
            def.Depth[def.Root] = 0;
            queue.Enqueue(def.Root);
            while (queue.Count > 0) {
                string current = queue.Dequeue();
                int depth = def.Depth[current];
                foreach (string next in def.Neighbours(current)) if (!def.Depth.ContainsKey(next)) { def.Depth[next] = depth + 1; queue.Enqueue(next); }
            }
        }

        private static void Link(TreeDef def, string from, string to) {
            List<string> list;
            if (!def.Adjacent.TryGetValue(from, out list)) { list = new List<string>(); def.Adjacent[from] = list; }
            // A link listed twice, or from both ends, is stored once.
            if (!list.Contains(to)) list.Add(to);
        }

        /// <summary>
        /// Everything that must hold before the nodes are used.
        /// An empty list is a file that may be used.
        /// </summary>
        internal static List<string> Check(TreeDef def) {
            var problems = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var numbers = new HashSet<int>();
            var themes = new HashSet<string>(StringComparer.Ordinal);
            var spots = new HashSet<string>(StringComparer.Ordinal);
            foreach (TreeThemeDef t in def.Themes) if (t.Id.Length == 0 || !themes.Add(t.Id)) problems.Add("page " + t.Id + " is empty or listed twice");
            foreach (TreeClusterDef c in def.Clusters.Values) {
                if (!themes.Contains(c.Theme)) problems.Add("cluster " + c.Id + " sits on an unknown page");
                if (c.Needs.Length > 0 && !def.Features.ContainsKey(c.Needs)) problems.Add("cluster " + c.Id + " needs an unknown feature " + c.Needs);
            }
            foreach (TreeNodeDef node in def.Nodes) {
                // Node ids may not equal the root, because the root is a start and not a node.
                if (node.Id.Length == 0 || node.Id == def.Root || !ids.Add(node.Id)) problems.Add("node id " + node.Id + " is empty, the trunk's or used twice");
                // Numbers must run from 1 to MaxNumber and be unique, because share codes identify
                // nodes only by number.
                if (node.N <= 0 || node.N > MaxNumber || !numbers.Add(node.N)) problems.Add("node " + node.Id + " has a number that is out of range or used twice");
                TreeClusterDef cluster;
                // The node's theme must match its cluster's theme, not just name an existing
                // cluster.
                if (!def.Clusters.TryGetValue(node.Cluster, out cluster) || cluster.Theme != node.Theme) problems.Add("node " + node.Id + " sits in an unknown cluster");
                if (node.Cost < 1 || node.Cost > 10) problems.Add("node " + node.Id + " costs " + node.Cost + ", outside 1 to 10");
                if (node.Kind != "small" && node.Kind != "notable" && node.Kind != "keystone") problems.Add("node " + node.Id + " is of an unknown kind " + node.Kind);
                // Two nodes of one page may not share a grid cell.
                if (!spots.Add(node.Theme + "|" + node.X + "|" + node.Y)) problems.Add("node " + node.Id + " sits on a spot that is already taken");
                if (node.Links.Count == 0) problems.Add("node " + node.Id + " links to nothing");
                // A link to the root is allowed, even though the root has no node entry.
                foreach (string link in node.Links) if (link != def.Root && !def.ById.ContainsKey(link)) problems.Add("node " + node.Id + " links to unknown " + link);
                bool has = false;
                foreach (var s in node.Stats) {
                    if (!def.Stats.ContainsKey(s.Key)) problems.Add("node " + node.Id + " uses unknown stat " + s.Key);
                    if (s.Value < 0) has = true;
                }
                // The rule is that a keystone has at least one negative stat, and no other kind
                // has any.
                if (has && node.Kind != "keystone") problems.Add("node " + node.Id + " has a drawback but is no keystone");
                if (!has && node.Kind == "keystone") problems.Add("keystone " + node.Id + " has no drawback");
                if (!def.Depth.ContainsKey(node.Id)) problems.Add("node " + node.Id + " cannot be reached from the trunk");
            }
            // An empty ceiling list would make CeilingFor give zero points, so it is rejected.
            if (!Ascending(def.PointCeilings) || def.PointCeilings.Length == 0) problems.Add("the point ceilings are empty or go down");
            if (!Ascending(def.LevelCeilings) || def.LevelCeilings.Length == 0) problems.Add("the level ceilings are empty or go down");
            if (def.CurveBase <= 0 || def.CurveSteep < 1 || def.CurveSteep > 3 || def.MaxLevel < 1) problems.Add("the level curve is out of range");
            return problems;
        }

        private static bool Ascending(int[] list) {
            for (int i = 1; i < list.Length; i++) if (list[i] < list[i - 1]) return false;
            return true;
        }

        /// <summary>
        /// A short stamp of the file's text: an FNV-1a hash over the characters, and a
        /// second multiplicative hash beside it to make a collision less likely.
        /// </summary>
        internal static string Fingerprint(string text) {
            // Both hashes start from the FNV-1a offset basis and prime. They run over UTF-16
            // chars, not bytes, and unchecked lets the multiplications wrap.
            uint a = 2166136261, b = 16777619;
            string s = text ?? "";
            for (int i = 0; i < s.Length; i++) {
                unchecked {
                    a = (a ^ s[i]) * 16777619;
                    b = (b + s[i]) * 2654435761;
                }
            }
            // The two 32-bit hashes give a 16 hex-digit stamp.
            return a.ToString("x8", CultureInfo.InvariantCulture) + b.ToString("x8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Points needed to go up to a level. The need is divided by <paramref name="speed"/>,
        /// which is held between a quarter and four, and rounded to the nearest.
        /// </summary>
        internal static int Need(TreeDef def, int level, float speed) {
            if (level <= 0) return 0;
            // With base 2.5 and steepness 1.2, level 10 needs 2.5 × 10^1.2 ≈ 39.6, which rounds to
            // 40 at speed 1 and to 20 at speed 2.
            double need = def.CurveBase * Math.Pow(level, def.CurveSteep);
            // A speed outside 0.25 to 4 is clamped, so 0 or a negative speed does not divide by
            // zero.
            double multiplier = Math.Max(0.25, Math.Min(4, speed));
            // Adding a half before flooring rounds halves up.
            return (int)Math.Floor(need / multiplier + 0.5);
        }

        /// <summary>
        /// The level these points put the character on, up to the curve's highest level.
        /// </summary>
        internal static int LevelFor(TreeDef def, int skillTotal, float speed) {
            int level = 0;
            while (level < def.MaxLevel && Need(def, level + 1, speed) <= skillTotal) level++;
            return level;
        }

        /// <summary>
        /// The ceiling a list holds for this many bosses, clamped at the last entry;
        /// zero for an empty list.
        /// </summary>
        internal static int CeilingFor(int[] ceilings, int bosses) {
            if (ceilings == null || ceilings.Length == 0) return 0;
            // The boss count is clamped at both ends, so a negative count reads entry 0 and a
            // large one reads the last entry.
            return ceilings[Math.Max(0, Math.Min(ceilings.Length - 1, bosses))];
        }

        /// <summary>
        /// The ceiling one boss further on, clamped at the last entry.
        /// </summary>
        internal static int NextCeiling(int[] ceilings, int bosses) {
            if (ceilings == null || ceilings.Length == 0) return 0;
            // This works like CeilingFor one boss on. At the last entry it returns the same value
            // as CeilingFor.
            return ceilings[Math.Max(0, Math.Min(ceilings.Length - 1, bosses + 1))];
        }

        /// <summary>
        /// A list of ceilings read from text: numbers from 0 to 5000 split by commas,
        /// semicolons, spaces or tabs, never going down. Anything else - a number that
        /// does not read, one out of range, an empty list or one that goes down - gives
        /// <paramref name="fallback"/>.
        /// </summary>
        internal static int[] ParseCeilings(string text, int[] fallback) {
            var values = new List<int>();
            foreach (string part in (text ?? "").Split(new[] {',', ';', ' ', '\t'}, StringSplitOptions.RemoveEmptyEntries)) {
                int n;
                // One bad part rejects the whole text, so a partly valid list is never used.
                if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0 || n > 5000) return fallback;
                values.Add(n);
            }
            // An empty text gives the fallback, as does a list that goes down. Equal neighbours
            // are allowed.
            return values.Count == 0 || !Ascending(values.ToArray()) ? fallback : values.ToArray();
        }

        /// <summary>
        /// The points counted from every source, whether or not they may be spent yet,
        /// and the part of them the ceiling for the bosses beaten lets the character spend.
        /// </summary>
        internal static TreeTally Tally(TreeDef def, TreeSources sources, TreeRules rules) {
            var tally = new TreeTally();
            // A negative boss count is treated as zero everywhere below.
            int bosses = Math.Max(0, sources.Bosses);
            int cap = CeilingFor(def.LevelCeilings, bosses);
            // Levels give one point each, but no more than the level ceiling for the bosses beaten
            // and no more than MaxLevel.
            tally.FromLevels = Math.Max(0, Math.Min(Math.Min(sources.Level, cap), def.MaxLevel));
            tally.FromBosses = bosses * Math.Max(0, rules.PerBoss);
            tally.FromMidgardBosses = Math.Max(0, sources.MidgardBosses) * Math.Max(0, rules.PerMidgardBoss);
            // Integer division drops the rest. For example, 7 deeds at 3 per point give 2. A rate
            // of zero or less gives no points at all.
            tally.FromDeeds = rules.DeedsPerPoint > 0 ? Math.Max(0, sources.Deeds) / rules.DeedsPerPoint : 0;
            tally.FromFloors = rules.FloorsPerPoint > 0 ? Math.Max(0, sources.Floors) / rules.FloorsPerPoint : 0;
            int amounts = 0;
            foreach (var pair in sources.Free) amounts += Math.Max(0, pair.Value);
            // Free points from all sources are summed first and then capped together, not capped
            // per source.
            tally.FromFree = Math.Min(amounts, Math.Max(0, rules.FreeCap));
            tally.Raw = tally.FromLevels + tally.FromBosses + tally.FromMidgardBosses + tally.FromDeeds + tally.FromFloors + tally.FromFree;
            // A ceiling list in the rules replaces the file's list. An empty or missing one falls
            // back to the file.
            int[] ceilings = rules.PointCeilings != null && rules.PointCeilings.Length > 0 ? rules.PointCeilings : def.PointCeilings;
            tally.Ceiling = CeilingFor(ceilings, bosses);
            tally.NextCeiling = NextCeiling(ceilings, bosses);
            // Raw is kept whole so the tab can show points waiting behind the ceiling. Earned is
            // what may be spent.
            tally.Earned = Math.Min(tally.Raw, tally.Ceiling);
            return tally;
        }

        /// <summary>
        /// The nodes the setting takes out of the game: named nodes, or every node of a
        /// named cluster, page or region. Names that match nothing are ignored.
        /// </summary>
        internal static HashSet<string> OffSet(TreeDef def, string setting) {
            var off = new HashSet<string>(StringComparer.Ordinal);
            if (def == null || string.IsNullOrEmpty(setting)) return off;
            string[] parts = setting.Split(new[] {',', ';', ' ', '\t', '\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in parts) {
                // Names are lowered before the lookup, so they match ids, clusters, pages and
                // regions only when those are written in lower case.
                string part = raw.Trim().ToLowerInvariant();
                if (def.ById.ContainsKey(part)) off.Add(part);
                else foreach (var node in def.Nodes) {
                    if (node.Cluster == part || node.Theme == part || (node.Region.Length > 0 && node.Region == part)) off.Add(node.Id);
                }
            }
            return off;
        }

        /// <summary>
        /// Whether a node does nothing: missing, switched off, or needing a feature that is not provided.
        /// </summary>
        internal static bool Inert(TreeNodeDef node, ICollection<string> off, ICollection<string> provided)
            => node == null || (off != null && off.Contains(node.Id)) || (node.Needs.Length > 0 && (provided == null || !provided.Contains(node.Needs)));

        /// <summary>Points the owned nodes cost - nodes that do nothing cost nothing.</summary>
        internal static int Spent(TreeDef def, IEnumerable<string> owned, ICollection<string> off, ICollection<string> provided) {
            int spent = 0;
            foreach (string id in owned) {
                TreeNodeDef node = def.Of(id);
                // Unknown ids and inert nodes add nothing, so switching a node off frees its
                // points without releasing it.
                if (node != null && !Inert(node, off, provided)) spent += node.Cost;
            }
            return spent;
        }

        /// <summary>
        /// Whether a node borders the start or an owned node. A starting node itself never does.
        /// </summary>
        internal static bool Touches(TreeDef def, ICollection<string> owned, string id) => Touches(def, owned, id, def.Root);
        internal static bool Touches(TreeDef def, ICollection<string> owned, string id, string start) {
            // A starting node is never buyable, even when it borders owned nodes.
            if (def.IsStart(id)) return false;
            // Only the given start counts as a border here. Another start does not make a
            // neighbour buyable.
            foreach (string next in def.Neighbours(id)) if (next == start || owned.Contains(next)) return true;
            return false;
        }

        /// <summary>
        /// The nodes of the owned set that can still be reached from the start,
        /// when the given node is treated as gone.
        /// </summary>
        internal static HashSet<string> Connected(TreeDef def, ICollection<string> owned, string without) => Connected(def, owned, without, def.Root);
        internal static HashSet<string> Connected(TreeDef def, ICollection<string> owned, string without, string start) {
            // The start itself is not put in the result, only owned nodes reached through owned
            // nodes.
            var done = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(start);
            while (queue.Count > 0) {
                string current = queue.Dequeue();
                foreach (string next in def.Neighbours(current)) {
                    // A null "without" excludes nothing, which Migrate and Move rely on.
                    if (next == without || !owned.Contains(next)) continue;
                    if (done.Add(next)) queue.Enqueue(next);
                }
            }
            return done;
        }

        /// <summary>Whether a node may be taken back without stranding the rest of the tree.</summary>
        internal static bool CanRelease(TreeDef def, ICollection<string> owned, string id) => CanRelease(def, owned, id, def.Root);
        internal static bool CanRelease(TreeDef def, ICollection<string> owned, string id, string start) {
            // A node that is not owned cannot be released.
            if (!owned.Contains(id)) return false;
            var kept = Connected(def, owned, id, start);
            // Unknown ids in the owned set are ignored, so stale picks never block a release.
            foreach (string other in owned) if (other != id && def.ById.ContainsKey(other) && !kept.Contains(other)) return false;
            return true;
        }

        /// <summary>A character's old picks, put onto this file's ids by the migration from the given revision;
        /// only those still joined to the root are kept - empty when there is no such migration.</summary>
        internal static List<string> Migrate(TreeDef def, int from, IEnumerable<string> old) {
            var ids = new List<string>();
            Dictionary<string, string> map = null;
            // If several migrations share the same "from", the last one listed wins.
            foreach (KeyValuePair<int, Dictionary<string, string>> pair in def.Migrations) if (pair.Key == from) map = pair.Value;
            if (map == null || old == null) return ids;
            var translated = new HashSet<string>(StringComparer.Ordinal);
            foreach (string number in old) {
                string target;
                string key = (number ?? "").Trim();
                // Old keys are trimmed before lookup. Targets that are not nodes of this file are
                // dropped.
                if (map.TryGetValue(key, out target) && def.ById.ContainsKey(target)) translated.Add(target);
            }
            // Picks no longer joined to the root through other picks are dropped.
            HashSet<string> kept = Connected(def, translated, null);
            // The result follows the file's node order, not the order of the old picks.
            foreach (TreeNodeDef node in def.Nodes) if (kept.Contains(node.Id)) ids.Add(node.Id);
            return ids;
        }

        /// <summary>
        /// The stats the owned nodes add up to, scaled by the strength and the preset's
        /// values, each held between its floor and cap scaled by the preset's caps.
        /// Nodes that do nothing are left out. <paramref name="atCap"/> is filled with
        /// the stats that reached their cap.
        /// </summary>
        internal static Dictionary<string, float> Sum(TreeDef def, IEnumerable<string> owned, ICollection<string> off, ICollection<string> provided, float strength, string preset, HashSet<string> atCap) {
            float values = 1, caps = 1;
            float[] bend;
            // An unknown or null preset leaves both factors at 1.
            if (preset != null && def.Presets.TryGetValue(preset, out bend)) {
                values = bend[0];
                caps = bend[1];
            }
            var raw = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string id in owned) {
                TreeNodeDef node = def.Of(id);
                if (node == null || Inert(node, off, provided)) continue;
                foreach (var s in node.Stats) {
                    float v;
                    raw.TryGetValue(s.Key, out v);
                    // Each stat adds up every active node's value, times the strength and the
                    // preset's value factor, before any cap.
                    raw[s.Key] = v + s.Value * strength * values;
                }
            }
            var capped = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var s in raw) {
                TreeStatDef stat;
                // Stats that the tree does not define are dropped here.
                if (!def.Stats.TryGetValue(s.Key, out stat)) continue;
                float ceiling = stat.Cap * caps;
                // The floor and cap are both scaled by the preset's cap factor. The floor is
                // applied last, so it wins if it exceeds the cap.
                float value = Math.Max(stat.Floor * caps, Math.Min(ceiling, s.Value));
                // The small tolerance counts float sums just under the cap as capped. A cap of
                // zero or less is never reported.
                if (atCap != null && s.Value >= ceiling - 0.0001f && ceiling > 0) atCap.Add(s.Key);
                capped[s.Key] = value;
            }
            return capped;
        }

        /// <summary>A stat in its applied unit: a percentage becomes a fraction.</summary>
        internal static float Applied(TreeStatDef stat, float value)
            => stat != null && stat.Unit == "pct" ? value / 100f : value;

        /// <summary>
        /// The share text for a set of nodes. The node numbers are written as a bit
        /// field when that is shorter, and otherwise as the gaps between them. When
        /// <paramref name="start"/> is given and the tree is a world map, the code is
        /// a map link that names the homeland whose starting node that is.
        /// </summary>
        internal static string Encode(TreeDef def, IEnumerable<string> ids) => Encode(def, ids, null);
        internal static string Encode(TreeDef def, IEnumerable<string> ids, string start) {
            var numbers = new List<int>();
            foreach (string id in ids) {
                TreeNodeDef node = def.Of(id);
                // Unknown ids are skipped and duplicate numbers are written once.
                if (node != null && !numbers.Contains(node.N)) numbers.Add(node.N);
            }
            // The numbers are sorted so the gaps are never negative.
            numbers.Sort();
            var chain = new List<byte>();
            int previous = 0;
            foreach (int n in numbers) {
                int delta = n - previous;
                previous = n;
                // The gaps are written seven bits at a time, lowest group first, with the high bit
                // meaning "more follows". For example, the numbers 3 and 200 give the gaps 3 and
                // 197, written as 03, C5, 01.
                while (delta >= 128) { chain.Add((byte)((delta & 127) | 128)); delta >>= 7; }
                chain.Add((byte)delta);
            }
            // The bit field needs one bit per number up to the largest. For example, a largest
            // number of 4095 takes 512 bytes. An empty set still takes one byte.
            byte[] bits = new byte[(numbers.Count > 0 ? numbers[numbers.Count - 1] : 0) / 8 + 1];
            foreach (int n in numbers) bits[n / 8] |= (byte)(1 << (n % 8));
            // A map link is written only for a map tree and only when a start is given. Otherwise
            // a plain T2 code is written.
            bool map = start != null && def.IsMap;
            var bytes = new List<byte> {(byte)(map ? MapCodeFormat : CodeFormat)};
            // The homeland byte is the region index plus one. A start that matches no region gives
            // -1 + 1 = 0, which Decode reads as no homeland.
            if (map) bytes.Add((byte)Math.Max(0, Math.Min(254, def.Regions.FindIndex(r => r.Start == start) + 1)));
            // The bit field is used only when it is strictly shorter. On a tie the gaps are
            // written.
            if (bits.Length < chain.Count) { bytes.Add(0); bytes.AddRange(bits); }
            else { bytes.Add(1); bytes.AddRange(chain); }
            // The check byte covers every byte before it, including the format byte and the
            // homeland byte.
            bytes.Add(Check(bytes));
            // The text is URL-safe base64 with the padding stripped. Decode puts the padding back
            // before reading.
            return (map ? MapCodePrefix : CodePrefix) + Convert.ToBase64String(bytes.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte Check(List<byte> bytes) {
            int sum = 0;
            // This is a rolling sum times 31, kept to 16 bits. It is then folded to one byte and
            // mixed with a fixed constant, so an all-zero body does not check to zero.
            foreach (byte b in bytes) sum = (sum * 31 + b) & 0xffff;
            return (byte)((sum ^ (sum >> 8) ^ 0x5a) & 0xff);
        }

        /// <summary>
        /// Reads a share link. The numbers are resolved through this file's own
        /// <see cref="TreeNodeDef.N"/>: a number that resolves to nothing here is
        /// not an error, <paramref name="unknown"/> counts them.
        /// </summary>
        internal static bool Decode(TreeDef def, string code, out List<string> ids, out int unknown)
            => Decode(def, code, out ids, out unknown, out string unused);

        /// <summary>
        /// Reads a share link of either kind. <paramref name="start"/> is the starting
        /// node of the homeland a map link names, or empty when it names none.
        /// </summary>
        internal static bool Decode(TreeDef def, string code, out List<string> ids, out int unknown, out string start) {
            ids = new List<string>();
            unknown = 0;
            start = "";
            var sb = new StringBuilder();
            string text = code ?? "";
            for (int k = 0; k < text.Length; k++) {
                char c = text[k];
                // Blanks anywhere are dropped, so a code split over lines or copied with spaces
                // still reads.
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            }
            string s = sb.ToString();
            // T3 is tested first. The two prefixes differ, so neither can be mistaken for the
            // other.
            bool map = s.StartsWith(MapCodePrefix, StringComparison.Ordinal);
            if (!map && !s.StartsWith(CodePrefix, StringComparison.Ordinal)) return false;
            // At least four base64 characters are needed for the shortest body, and the upper
            // bound keeps pasted junk from being decoded.
            if (s.Length < CodePrefix.Length + 4 || s.Length > 2000) return false;
            string text2 = s.Substring(CodePrefix.Length).Replace('-', '+').Replace('_', '/');
            while (text2.Length % 4 != 0) text2 += "=";
            byte[] bytes;
            try {
                bytes = Convert.FromBase64String(text2);
            } catch (FormatException) {
                return false;
            }
            int format = map ? MapCodeFormat : CodeFormat;
            int at = map ? 2 : 1;
            // The format byte must match the prefix, so a T2 prefix on format-3 bytes is refused.
            // There must also be room for the kind byte and the check byte.
            if (bytes.Length < at + 2 || bytes[0] != format) return false;
            {
                var body = new List<byte>(bytes);
                // The check byte is removed, and the rest is checked the same way Encode built it.
                body.RemoveAt(body.Count - 1);
                if (Check(body) != bytes[bytes.Length - 1]) return false;
            }
            // A homeland byte of 0, or one past the regions of this file, leaves start empty
            // instead of failing.
            if (map && bytes[1] > 0 && bytes[1] <= def.Regions.Count) start = def.Regions[bytes[1] - 1].Start;
            var numbers = new List<int>();
            if (bytes[at] == 0) {
                // The last byte is the check byte, so both loops stop before it.
                for (int k = at + 1; k < bytes.Length - 1; k++)
                    for (int bit = 0; bit < 8; bit++)
                        if ((bytes[k] & (1 << bit)) != 0) numbers.Add((k - at - 1) * 8 + bit);
            } else if (bytes[at] == 1) {
                int k = at + 1;
                int n = 0;
                while (k < bytes.Length - 1) {
                    int delta = 0, shift = 0;
                    byte b;
                    do {
                        // A group running into the check byte is an error. So is a fifth group,
                        // which would push the gap past 28 bits.
                        if (k >= bytes.Length - 1 || shift > 21) return false;
                        b = bytes[k++];
                        delta |= (b & 127) << shift;
                        shift += 7;
                    } while ((b & 128) != 0);
                    // Each gap adds to the running total, which turns the gaps back into the
                    // sorted numbers.
                    n += delta;
                    numbers.Add(n);
                }
            } else {
                return false;
            }
            foreach (int n in numbers) {
                TreeNodeDef node;
                // Numbers are resolved through this file. Unmatched numbers are counted, not
                // refused, so a code from another revision still loads what it can.
                if (def.ByNumber.TryGetValue(n, out node)) {
                    if (!ids.Contains(node.Id)) ids.Add(node.Id);
                } else unknown++;
            }
            return true;
        }

        /// <summary>
        /// The greedy part: takes the planned nodes closest to the root first, each
        /// only once it borders the root or a node already owned, until the points
        /// run out or none of the remaining ones can be taken. A planned node that
        /// does not border the owned ones yet comes back in a later pass.
        /// </summary>
        internal static List<string> Follow(TreeDef def, ICollection<string> owned, IEnumerable<string> plan, Func<TreeNodeDef, bool> allowed, int budget) {
            var bought = new List<string>();
            var have = new HashSet<string>(owned, StringComparer.Ordinal);
            var targets = new List<TreeNodeDef>();
            // Unknown, owned and repeated plan entries are dropped before the sort.
            foreach (string id in plan) { TreeNodeDef node = def.Of(id); if (node == null || have.Contains(node.Id) || targets.Contains(node)) continue; targets.Add(node); }
            // Nodes nearer the root are tried first. A node with no depth sorts last, at 9999.
            targets.Sort((a, b) => (def.Depth.TryGetValue(a.Id, out int da) ? da : 9999).CompareTo(def.Depth.TryGetValue(b.Id, out int db) ? db : 9999));
            bool again = true;
            // Passes repeat while anything was bought, because buying one node can make a node
            // skipped earlier in the pass border the owned set.
            while (again) {
                again = false;
                for (int i = 0; i < targets.Count; i++) {
                    TreeNodeDef node = targets[i];
                    // A node too dear for what is left is skipped, but a cheaper one later in the
                    // list may still be bought.
                    if (have.Contains(node.Id) || node.Cost > budget || !Touches(def, have, node.Id)) continue;
                    if (allowed != null && !allowed(node)) continue;
                    have.Add(node.Id);
                    bought.Add(node.Id);
                    // The budget only goes down by costs already checked against it, so it never
                    // goes below zero.
                    budget -= node.Cost;
                    again = true;
                }
            }
            return bought;
        }
        /// <summary>
        /// The world map only: the layout sizes, the homelands, the starting nodes
        /// and the drawn paths, each path with an arc when it has a valid one.
        /// </summary>
        private static void ReadMap(TreeDef def, Dictionary<string, object> root) {
            Dictionary<string, object> sizes = M(root, "sizes");
            // Only numeric sizes are kept.
            if (sizes != null) foreach (var pair in sizes) if (pair.Value is double d) def.Sizes[pair.Key] = (float)d;
            foreach (object o in A(root, "regions")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                var region = new TreeRegionDef {
                    Id = S(m, "id"), Name = S(m, "name"), Gloss = S(m, "gloss"), Blurb = S(m, "blurb"),
                    Colour = S(m, "colour"), Rune = S(m, "rune"), Start = S(m, "start"),
                };
                def.Regions.Add(region);
                // Every homeland is also a page of its own.
                def.Themes.Add(new TreeThemeDef {Id = region.Id, Name = region.Name, Gloss = region.Gloss, Blurb = region.Blurb});
            }
            foreach (object o in A(root, "starts")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                string id = S(m, "id");
                if (m == null || id.Length == 0) continue;
                def.Starts[id] = new TreeStartDef {
                    Id = id, Region = S(m, "region"), Kind = S(m, "kind", "start"), X = (float)D(m, "x"), Y = (float)D(m, "y"),
                };
            }
            foreach (object o in A(root, "edges")) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m == null) continue;
                var edge = new TreeEdgeDef {A = S(m, "a"), B = S(m, "b")};
                List<object> arc = A(m, "arc");
                // An arc is taken only as exactly three numbers with a positive radius. Otherwise
                // the path stays straight.
                if (arc.Count == 3 && arc[0] is double cx && arc[1] is double cy && arc[2] is double r && r > 0) {
                    edge.Arc = true;
                    edge.Cx = (float)cx;
                    edge.Cy = (float)cy;
                    edge.R = (float)r;
                }
                def.Edges.Add(edge);
            }
        }

        /// <summary>
        /// The checks for a world map: every homeland has a starting node, the root is
        /// one of them, every drawn path is a link, and every node of a homeland can be
        /// reached from every start.
        /// </summary>
        internal static List<string> CheckMap(TreeDef def) {
            var problems = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var numbers = new HashSet<int>();
            var regions = new HashSet<string>(StringComparer.Ordinal);
            foreach (TreeRegionDef r in def.Regions) {
                if (r.Id.Length == 0 || !regions.Add(r.Id)) problems.Add("homeland " + r.Id + " is empty or listed twice");
                if (!def.IsStart(r.Start)) problems.Add("homeland " + r.Id + " has no start");
            }
            // On a map the root must itself be one of the starts.
            if (!def.Starts.ContainsKey(def.Root)) problems.Add("the trunk is not a start");
            foreach (TreeStartDef s in def.Starts.Values) if (!regions.Contains(s.Region)) problems.Add("start " + s.Id + " sits in an unknown homeland");
            foreach (TreeClusterDef c in def.Clusters.Values)
                if (c.Needs.Length > 0 && !def.Features.ContainsKey(c.Needs)) problems.Add("cluster " + c.Id + " needs an unknown feature " + c.Needs);
            foreach (TreeNodeDef node in def.Nodes) {
                // Node ids may not clash with any start, because starts and nodes share the same
                // link names.
                if (node.Id.Length == 0 || def.IsStart(node.Id) || !ids.Add(node.Id)) problems.Add("node id " + node.Id + " is empty, a start's or used twice");
                if (node.N <= 0 || node.N > MaxNumber || !numbers.Add(node.N)) problems.Add("node " + node.Id + " has a number that is out of range or used twice");
                if (!def.Clusters.ContainsKey(node.Cluster)) problems.Add("node " + node.Id + " sits in an unknown cluster");
                if (node.Region.Length > 0 && !regions.Contains(node.Region)) problems.Add("node " + node.Id + " sits in an unknown homeland");
                if (node.Cost < 1 || node.Cost > 10) problems.Add("node " + node.Id + " costs " + node.Cost + ", outside 1 to 10");
                if (node.Kind != "small" && node.Kind != "notable" && node.Kind != "keystone") problems.Add("node " + node.Id + " is of an unknown kind " + node.Kind);
                if (node.Links.Count == 0) problems.Add("node " + node.Id + " links to nothing");
                foreach (string link in node.Links)
                    if (!def.IsStart(link) && !def.ById.ContainsKey(link)) problems.Add("node " + node.Id + " links to unknown " + link);
                bool has = false;
                foreach (var pair in node.Stats) {
                    if (!def.Stats.ContainsKey(pair.Key)) problems.Add("node " + node.Id + " uses unknown stat " + pair.Key);
                    if (pair.Value < 0) has = true;
                }
                if (has && node.Kind != "keystone") problems.Add("node " + node.Id + " has a drawback but is no keystone");
                if (!has && node.Kind == "keystone") problems.Add("keystone " + node.Id + " has no drawback");
            }
            // A drawn path must join two linked ends, in either direction, because links are
            // stored both ways.
            foreach (TreeEdgeDef edge in def.Edges) if (!def.Neighbours(edge.A).Contains(edge.B)) problems.Add("path " + edge.A + " to " + edge.B + " is not a link");
            foreach (string start in def.Starts.Keys) {
                // Each start is searched with nothing owned and no filter, which gives the raw
                // reach of that start.
                var best = Cheapest(def, start, new HashSet<string>(StringComparer.Ordinal), null);
                int missing = 0;
                foreach (TreeNodeDef node in def.Nodes) {
                    // A node with a homeland must be reached from every start. A node without one
                    // only needs to be reachable from the root, by depth.
                    bool reached = node.Region.Length > 0 ? best.ContainsKey(node.Id) : (start != def.Root || def.Depth.ContainsKey(node.Id));
                    if (!reached) missing++;
                }
                if (missing > 0) problems.Add(missing + " node(s) cannot be reached from " + start);
            }
            if (!Ascending(def.PointCeilings) || def.PointCeilings.Length == 0) problems.Add("the point ceilings are empty or go down");
            if (!Ascending(def.LevelCeilings) || def.LevelCeilings.Length == 0) problems.Add("the level ceilings are empty or go down");
            if (def.CurveBase <= 0 || def.CurveSteep < 1 || def.CurveSteep > 3 || def.MaxLevel < 1) problems.Add("the level curve is out of range");
            return problems;
        }

        /// <summary>
        /// The cheapest cost, in points, from a starting node to every node it reaches:
        /// owned nodes count as reached for free, other starting nodes are not walked
        /// through, and neither are nodes that <paramref name="allowed"/> refuses.
        /// </summary>
        internal static Dictionary<string, int> Cheapest(TreeDef def, string start, ICollection<string> owned, Func<TreeNodeDef, bool> allowed)
            => Search(def, start, owned, allowed, out _);

        private static Dictionary<string, int> Search(TreeDef def, string start, ICollection<string> owned, Func<TreeNodeDef, bool> allowed, out Dictionary<string, string> back) {
            var best = new Dictionary<string, int>(StringComparer.Ordinal);
            back = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ties on cost are broken by id, so two entries with equal cost stay distinct in the
            // set and the search order is repeatable.
            var queue = new SortedSet<KeyValuePair<int, string>>(Comparer<KeyValuePair<int, string>>.Create(
                (a, b) => a.Key == b.Key ? string.CompareOrdinal(a.Value, b.Value) : a.Key.CompareTo(b.Key)));
            best[start] = 0;
            queue.Add(new KeyValuePair<int, string>(0, start));
            // Owned nodes are seeded at cost zero, so paths may branch from any of them. Unknown
            // ids are ignored.
            foreach (string id in owned) if (def.ById.ContainsKey(id) && !best.ContainsKey(id)) { best[id] = 0; queue.Add(new KeyValuePair<int, string>(0, id)); }
            while (queue.Count > 0) {
                KeyValuePair<int, string> step = queue.Min;
                queue.Remove(step);
                // This skips stale entries whose cost has since improved.
                if (step.Key > best[step.Value]) continue;
                // Other starts are reached but never walked through, so a path cannot cross
                // another homeland's start.
                if (step.Value != start && def.IsStart(step.Value)) continue;
                var ways = new List<string>(def.Neighbours(step.Value));
                // Neighbours are visited in sorted order, so equal-cost ties always resolve the
                // same way.
                ways.Sort(StringComparer.Ordinal);
                foreach (string next in ways) {
                    TreeNodeDef node = def.Of(next);
                    // Starts have no node, so they are never entered as steps. Owned nodes are
                    // already at zero.
                    if (node == null || owned.Contains(next)) continue;
                    if (allowed != null && !allowed(node)) continue;
                    // Only the node entered is paid for. For example, start → a (cost 2) → b (cost
                    // 3) costs 5.
                    int cost = step.Key + node.Cost;
                    int old;
                    if (best.TryGetValue(next, out old) && cost >= old) continue;
                    // The old entry is removed before the better cost is added, so each node has
                    // at most one entry in the queue.
                    if (best.ContainsKey(next)) queue.Remove(new KeyValuePair<int, string>(old, next));
                    best[next] = cost;
                    back[next] = step.Value;
                    queue.Add(new KeyValuePair<int, string>(cost, next));
                }
            }
            return best;
        }

        /// <summary>
        /// The nodes to buy from the nearest owned one to the target, in the order
        /// they are bought, with the points that takes; nothing with a cost of zero
        /// when the target is unknown or owned already, and nothing with a cost of
        /// minus one when it cannot be reached within <paramref name="allowed"/>.
        /// <paramref name="start"/> is the starting node it is walked from.
        /// </summary>
        internal static List<string> PathTo(TreeDef def, ICollection<string> owned, string start, string target, Func<TreeNodeDef, bool> allowed, out int cost) {
            var path = new List<string>();
            cost = 0;
            // For an unknown or already owned target, the out cost stays 0 with an empty path.
            if (def.Of(target) == null || owned.Contains(target)) return path;
            Dictionary<string, string> back;
            var best = Search(def, start, owned, allowed, out back);
            if (!best.TryGetValue(target, out cost)) { cost = -1; return path; }
            string node = target;
            string previous;
            // Owned nodes and the start have no back entry, so the walk stops at the nearest owned
            // node and buys only what is missing.
            while (back.TryGetValue(node, out previous)) { path.Insert(0, node); node = previous; }
            return path;
        }

        /// <summary>
        /// Buys the planned nodes that are missing from the owned set, the cheapest
        /// reachable one first together with the nodes on its way, until the points
        /// run out or none of them can be reached. Returns the nodes added, in order.
        /// </summary>
        internal static List<string> Rebuild(TreeDef def, ICollection<string> owned, string start, IEnumerable<string> plan, Func<TreeNodeDef, bool> allowed, int budget) {
            var added = new List<string>();
            var have = new HashSet<string>(owned, StringComparer.Ordinal);
            var missing = new HashSet<string>(StringComparer.Ordinal);
            // Unknown and already owned planned nodes are dropped. Duplicates fold into the set.
            foreach (string id in plan) if (def.Of(id) != null && !have.Contains(id)) missing.Add(id);
            int left = budget;
            while (missing.Count > 0 && left > 0) {
                Dictionary<string, string> back;
                // The search is run again after every purchase, because new owned nodes make other
                // targets cheaper.
                var best = Search(def, start, have, allowed, out back);
                string pick = null;
                int pickCost = int.MaxValue;
                foreach (string id in missing) {
                    int cost;
                    if (!best.TryGetValue(id, out cost)) continue;
                    // Ties on cost go to the ordinally smaller id. The first match is always taken
                    // by the cost test, because pickCost starts at int.MaxValue.
                    if (cost < pickCost || (cost == pickCost && string.CompareOrdinal(id, pick) < 0)) { pickCost = cost; pick = id; }
                }
                // The loop stops at the first target it cannot afford, even if a dearer target
                // would be reachable.
                if (pick == null || pickCost > left) break;
                var chain = new List<string>();
                string node = pick;
                string previous;
                while (back.TryGetValue(node, out previous)) { chain.Insert(0, node); node = previous; }
                // Planned nodes passed on the way count as bought and leave the missing set.
                foreach (string id in chain) if (have.Add(id)) { added.Add(id); missing.Remove(id); }
                // pickCost equals the sum of the nodes just added, because owned nodes cost
                // nothing in the search.
                left -= pickCost;
            }
            return added;
        }

        /// <summary>
        /// The total cost of the given nodes; unknown ids count nothing.
        /// </summary>
        internal static int Points(TreeDef def, IEnumerable<string> ids) {
            int points = 0;
            foreach (string id in ids) {
                TreeNodeDef node = def.Of(id);
                if (node != null) points += node.Cost;
            }
            return points;
        }
        /// <summary>The root first, then every homeland's starting node, in the file's order.</summary>
        internal static List<string> StartOrder(TreeDef def) {
            var list = new List<string> {def.Root};
            // A homeland whose start is not a start, or repeats an earlier one, is left out.
            foreach (TreeRegionDef region in def.Regions) if (def.IsStart(region.Start) && !list.Contains(region.Start)) list.Add(region.Start);
            return list;
        }

        /// <summary>
        /// Moves the old picks to the best starting node. For every start the picks
        /// joined to it are kept and the rest are rebuilt within the points left -
        /// <paramref name="earned"/>, or when it is below zero the points of the old
        /// picks themselves. The start that ends with the most points wins; ties go to
        /// the one that kept more, then to the one that needed fewer new nodes, then to
        /// the one whose homeland holds more of the old picks.
        /// </summary>
        internal static TreeMove Move(TreeDef def, IEnumerable<string> old, Func<TreeNodeDef, bool> allowed, int earned) {
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            // Ids that are not nodes here are dropped before anything is counted.
            foreach (string id in old ?? new List<string>()) if (def.Of(id) != null) claimed.Add(id);
            TreeMove best = null;
            int bestKept = -1, bestTouching = -1;
            int bestFoundationDepth = int.MaxValue;
            int bestOldTaken = -1;
            // This is the cost of all old picks, used as the budget when earned is below zero.
            int initial = Points(def, claimed);
            foreach (string start in StartOrder(def)) {
                HashSet<string> kept = Connected(def, claimed, null, start);
                int keptPoints = Points(def, kept);
                // The points for rebuilding are what is left after the kept picks, and never below
                // zero.
                int limit = earned >= 0 ? Math.Max(0, earned - keptPoints) : Math.Max(0, initial - keptPoints);
                List<string> rebuilt = Rebuild(def, kept, start, claimed, allowed, limit);
                int oldTaken = 0;
                int foundationDepth = 0;
                foreach (string id in rebuilt) {
                    // Rebuilt nodes that were old picks count as recovered. New nodes only count
                    // toward the path cost.
                    if (claimed.Contains(id)) { oldTaken += def.Of(id).Cost; continue; }
                    foundationDepth += def.Of(id).Cost;
                }
                int takenPoints = keptPoints + oldTaken;
                string region = def.Starts.TryGetValue(start, out TreeStartDef hereDef) ? hereDef.Region : "";
                int touching = 0;
                // This is the cost of the old picks that lie in this start's homeland, used as the
                // last tie-break.
                foreach (string id in claimed) if (def.Of(id).Region == region) touching += def.Of(id).Cost;
                // The start with the most recovered points wins. Ties go to the one that kept
                // more, then to fewer new points, then to more picks in its homeland. Equal on all
                // four keeps the earlier start, with the root first.
                if (takenPoints > bestKept || (takenPoints == bestKept && (keptPoints > bestTouching || (keptPoints == bestTouching && (foundationDepth < bestFoundationDepth || (foundationDepth == bestFoundationDepth && touching > bestOldTaken)))))) {
                    best = new TreeMove {Start = start, KeptPoints = keptPoints, OldPoints = initial, Rebuilt = oldTaken};
                    // The kept picks are listed in file order.
                    foreach (TreeNodeDef node in def.Nodes) if (kept.Contains(node.Id)) best.Kept.Add(node.Id);
                    bestKept = takenPoints;
                    bestTouching = keptPoints;
                    bestFoundationDepth = foundationDepth;
                    bestOldTaken = touching;
                }
            }
            // This fallback is only for a tree with no start at all. StartOrder always holds the
            // root, so the loop sets best at least once.
            return best ?? new TreeMove {Start = def.Root, OldPoints = initial};
        }
        #endregion
    }
}
