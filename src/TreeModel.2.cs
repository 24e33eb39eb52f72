using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaRa.Content
{
    /// The tree itself, as pure rules.
    ///
    /// No Unity and no Valheim in here, so the graph, the numbers, the code
    /// and the JSON reader can be exercised straight on the desktop the way
    /// WildCode is. Everything around it - the screen, the save, the wire to
    /// Valheim - lives in Tree.cs and only ever reads what ends up here.
    internal static class TreeModel
    {
        /// Format 2 is the tab model: one tree with any number of body files
        /// behind it. Format 1 was a single body file with nothing around it.
        internal const int CodeFormat = 2;

        internal const string CodePrefix = "T2";

        /// Node numbers run 1 to this. 12 bits, the same reach the tab
        /// numbers in WildCode have, and it keeps a code short enough to
        /// paste.
        internal const int MaxNumber = 4095;

        // ---------------------------------------------------------------
        // JSON, without a library so it works in the plugin DLL and in the
        // desktop build alike.
        // ---------------------------------------------------------------

        internal static object ReadJson(string text)
        {
            var at = 0;
            var value = Value(text ?? "", ref at);
            Skip(text ?? "", ref at);
            // Anything but whitespace after the first value fails the whole read.
            if (at < (text ?? "").Length) throw new FormatException("unexpected text after the JSON at " + at);
            return value;
        }

        private static void Skip(string text, ref int at)
        {
            while (at < text.Length && (text[at] == ' ' || text[at] == '\n' || text[at] == '\r' || text[at] == '\t' || text[at] == '\uFEFF')) at++;
        }

        private static object Value(string text, ref int at)
        {
            Skip(text, ref at);
            if (at >= text.Length) throw new FormatException("the JSON ends too early");
            var c = text[at];
            if (c == '{')
            {
                at++;
                var map = new Dictionary<string, object>(StringComparer.Ordinal);
                Skip(text, ref at);
                if (at < text.Length && text[at] == '}') { at++; return map; }
                while (true)
                {
                    Skip(text, ref at);
                    var key = Str(text, ref at);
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
            if (c == '[')
            {
                at++;
                var list = new List<object>();
                Skip(text, ref at);
                if (at < text.Length && text[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(text, ref at));
                    Skip(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == ']') { at++; return list; }
                    throw new FormatException("a comma or closing bracket is missing at " + at);
                }
            }
            if (c == '"') return Str(text, ref at);
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            var startAt = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            // Only the usual number characters are gathered and double.TryParse decides; every
            // number comes out a double, never an int.
            if (startAt == at || !double.TryParse(text.Substring(startAt, at - startAt), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new FormatException("a value could not be read at " + startAt);
            return number;
        }

        private static bool Word(string text, ref int at, string word)
        {
            // Only the word itself is compared, so text like "trueX" reads true and then fails on
            // the leftover text.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private static string Str(string text, ref int at)
        {
            if (at >= text.Length || text[at] != '"') throw new FormatException("a string was expected at " + at);
            at++;
            var b = new StringBuilder();
            while (at < text.Length)
            {
                var c = text[at++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (at >= text.Length) break;
                var e = text[at++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                            throw new FormatException("a broken escape at " + at);
                        b.Append((char)code);
                        at += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: b.Append(e); break;
                }
            }
            throw new FormatException("a string never ends");
        }

        internal static string Quote(string text)
        {
            var b = new StringBuilder("\"");
            foreach (var c in text ?? "")
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        static string S(Dictionary<string, object> map, string key, string fallback = "")
            => map != null && map.TryGetValue(key, out var v) && v is string s ? s : fallback;

        static double D(Dictionary<string, object> map, string key, double fallback = 0)
        {
            if (map == null || !map.TryGetValue(key, out var v)) return fallback;
            if (v is double d) return d;
            return v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        }

        static bool B(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out var v) && v is bool b && b;

        static List<object> A(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out var v) && v is List<object> l ? l : new List<object>();

        static Dictionary<string, object> M(Dictionary<string, object> map, string key)
            => map != null && map.TryGetValue(key, out var v) && v is Dictionary<string, object> m ? m : null;

        static int[] Ints(List<object> list)
        {
            var result = new List<int>();
            // Non-numbers are skipped, not failed on, and numbers are rounded to the nearest
            // integer.
            foreach (var v in list) if (v is double d) result.Add((int)Math.Round(d));
            return result.ToArray();
        }

        // ---------------------------------------------------------------
        // Parsing and checking
        // ---------------------------------------------------------------

        /// Reads one JSON text into a definition. The first returned list
        /// holds the problems; nothing is returned at all if the format is
        /// not the one this build reads.
        internal static TreeDef Parse(string json, out List<string> problems)
        {
            problems = new List<string>();

            Dictionary<string, object> root;
            try
            {
                root = ReadJson(json) as Dictionary<string, object>;
            }
            catch (FormatException e)
            {
                problems.Add("the file is not readable JSON: " + e.Message);
                return null;
            }

            if (root == null)
            {
                problems.Add("the file does not hold a JSON object");
                return null;
            }

            var def = new TreeDef
            {
                Format = (int)D(root, "format"),
                Revision = (int)D(root, "revision"),
                Root = S(root, "root", "root"),
                Fingerprint = Fingerprint(json)
            };

            // A wrong format returns nothing, even though stats and nodes could still be read.
            if (def.Format != CodeFormat)
            {
                problems.Add("format " + def.Format + " is not one this CysaRa reads (" + CodeFormat + ")");
                return null;
            }

            var trunk = M(root, "trunk");
            def.TrunkName = S(trunk, "name");
            def.TrunkGloss = S(trunk, "gloss");

            var curve = M(root, "curve");
            def.CurveBase = (float)D(curve, "base", 2.5);
            def.CurveSteep = (float)D(curve, "steepness", 1.2);
            def.MaxLevel = (int)D(curve, "max_level", 170);

            def.LevelCeilings = Ints(A(root, "level_ceilings"));
            def.PointCeilings = Ints(A(root, "point_ceilings"));
            def.HitCap = (float)D(root, "hit_cap", 30);
            def.HitFloor = (float)D(root, "hit_floor", -15);

            var presets = M(root, "presets");
            if (presets != null)
                foreach (var entry in presets)
                {
                    var preset = entry.Value as Dictionary<string, object>;
                    def.Presets[entry.Key] = new[] { (float)D(preset, "values", 1), (float)D(preset, "caps", 1) };
                }

            var features = M(root, "features");
            if (features != null)
                foreach (var entry in features)
                    def.Features[entry.Key] = entry.Value as string ?? entry.Key;

            // The tree's own body takes the empty owner, so its themes belong to no tab.
            ReadBody(def, root, "");

            var stats = M(root, "stats");
            if (stats != null)
                foreach (var entry in stats)
                {
                    var s = entry.Value as Dictionary<string, object>;
                    def.Stats[entry.Key] = new TreeStatDef
                    {
                        Id = entry.Key,
                        Kind = S(s, "kind", "own"),
                        Unit = S(s, "unit", "flat"),
                        Cap = (float)D(s, "cap"),
                        Floor = (float)D(s, "floor"),
                        Text = S(s, "text"),
                        Skill = S(s, "skill"),
                        Code = S(s, "code"),
                        Needs = S(s, "needs"),
                        Invert = B(s, "invert")
                    };
                }

            foreach (var line in A(root, "migrations"))
            {
                var row = line as Dictionary<string, object>;
                var map = M(row, "map");
                if (row == null || map == null) continue;
                var steps = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var entry in map) if (entry.Value is string id) steps[entry.Key] = id;
                def.Migrations.Add(new KeyValuePair<int, Dictionary<string, string>>((int)D(row, "from"), steps));
            }

            Index(def);
            problems.AddRange(Check(def));
            return def;
        }

        /// Reads the themes, clusters and nodes of one body document into the
        /// tree. owner is the tab the file came as, and every theme takes it:
        /// that is what lets the one tree carry several tab files without
        /// handing their pages each other's bodies to draw.
        static void ReadBody(TreeDef def, Dictionary<string, object> root, string owner)
        {
            foreach (var entry in A(root, "themes"))
            {
                var t = entry as Dictionary<string, object>;
                if (t != null) def.Themes.Add(new TreeThemeDef { Id = S(t, "id"), Name = S(t, "name"), Gloss = S(t, "gloss"), Blurb = S(t, "blurb"), Owner = owner });
            }

            foreach (var entry in A(root, "clusters"))
            {
                var c = entry as Dictionary<string, object>;
                if (c == null) continue;
                var cluster = new TreeClusterDef { Id = S(c, "id"), Theme = S(c, "theme"), Name = S(c, "name"), Gloss = S(c, "gloss"), Needs = S(c, "needs") };
                // The first cluster under an id wins and later ones are ignored.
                if (!def.Clusters.ContainsKey(cluster.Id)) def.Clusters[cluster.Id] = cluster;
            }

            foreach (var entry in A(root, "nodes"))
            {
                var n = entry as Dictionary<string, object>;
                if (n == null) continue;
                var node = new TreeNodeDef
                {
                    Id = S(n, "id"),
                    N = (int)D(n, "n"),
                    Theme = S(n, "theme"),
                    Cluster = S(n, "cluster"),
                    Kind = S(n, "kind", "small"),
                    Cost = (int)D(n, "cost", 1),
                    X = (int)D(n, "x"),
                    Y = (int)D(n, "y"),
                    Name = S(n, "name"),
                    Gloss = S(n, "gloss"),
                    Bosses = (int)D(n, "bosses")
                };
                foreach (var link in A(n, "links"))
                    if (link is string id && id.Length > 0) node.Links.Add(id);
                var nodeStats = M(n, "stats");
                if (nodeStats != null)
                    foreach (var entry2 in nodeStats)
                        if (entry2.Value is double d) node.Stats.Add(new KeyValuePair<string, float>(entry2.Key, (float)d));
                def.Nodes.Add(node);
            }
        }

        /// Reads a further tab's body into a tree that already carries one,
        /// and tells why it cannot when that tab's nodes would dangle - one of
        /// them links to a stat nobody declared, say. Nothing of the tree is
        /// changed when it comes back empty-handed: every list is rolled back
        /// to where it stood.
        internal static bool AddTab(TreeDef def, string json, string owner, out string problem)
        {
            problem = "";

            Dictionary<string, object> root;
            try
            {
                root = ReadJson(json) as Dictionary<string, object>;
            }
            catch (FormatException e)
            {
                problem = "the tab is not readable JSON: " + e.Message;
                return false;
            }

            if (root == null)
            {
                problem = "the tab does not hold a JSON object";
                return false;
            }

            var markThemes = def.Themes.Count;
            var markNodes = def.Nodes.Count;
            var markClusters = new List<string>(def.Clusters.Keys);
            var markStats = new List<string>(def.Stats.Keys);

            ReadBody(def, root, owner ?? "");

            // Stats the tab brings along that the tree does not know yet are
            // added as the tab's own.
            var extra = M(root, "stats");
            if (extra != null)
                foreach (var entry in extra)
                {
                    var s = entry.Value as Dictionary<string, object>;
                    // A stat the tree already declares is never replaced by a tab, so one tab
                    // cannot change another's caps. New ones are always of kind "api".
                    if (!def.Stats.ContainsKey(entry.Key))
                        def.Stats[entry.Key] = new TreeStatDef
                        {
                            Id = entry.Key,
                            Kind = "api",
                            Unit = S(s, "unit", "flat"),
                            Cap = (float)D(s, "cap"),
                            Floor = (float)D(s, "floor"),
                            Text = S(s, "text"),
                            Needs = S(s, "needs"),
                            Invert = B(s, "invert")
                        };
                }

            Index(def);
            var found = Check(def);
            if (found.Count == 0)
            {
                // Only an accepted tab changes the fingerprint. It is chained on the previous one,
                // so the same tabs added in another order give another fingerprint.
                def.Fingerprint = Fingerprint(def.Fingerprint + "|" + owner + "|" + json);
                return true;
            }

            problem = found[0];
            // The marks taken before ReadBody let a rejected tab be taken back: themes and nodes
            // are only ever appended, so cutting the lists at their old counts removes exactly
            // what this tab added.
            def.Themes.RemoveRange(markThemes, def.Themes.Count - markThemes);
            def.Nodes.RemoveRange(markNodes, def.Nodes.Count - markNodes);
            // Clusters and stats are keyed, so the keys present before are compared instead.
            // ReadBody never overwrites an existing cluster id, so the clusters left all hold
            // their old values.
            foreach (var id in new List<string>(def.Clusters.Keys)) if (!markClusters.Contains(id)) def.Clusters.Remove(id);
            foreach (var id in new List<string>(def.Stats.Keys)) if (!markStats.Contains(id)) def.Stats.Remove(id);
            // The indexes were built with the rejected tab in them and must be rebuilt, or ById,
            // Adjacent and Depth would still point at removed nodes.
            Index(def);
            return false;
        }

        /// Rebuilds the lookup tables and the depth from the trunk. Called
        /// again after a body file is swapped out, hence on its own.
        static void Index(TreeDef def)
        {
            def.ById.Clear();
            def.ByNumber.Clear();
            def.Adjacent.Clear();
            def.Depth.Clear();

            foreach (var node in def.Nodes)
            {
                // The first node wins on a repeated id or number. Check reports the repeat, so
                // these tables stay usable even for a faulty tree.
                if (!def.ById.ContainsKey(node.Id)) def.ById[node.Id] = node;
                if (!def.ByNumber.ContainsKey(node.N)) def.ByNumber[node.N] = node;
                def.Clusters.TryGetValue(node.Cluster, out var cluster);
                // A node takes its feature need from its cluster; an unknown cluster leaves it
                // needing nothing.
                node.Needs = cluster != null ? cluster.Needs : "";
            }

            foreach (var node in def.Nodes)
                foreach (var link in node.Links)
                {
                    // Links are stored both ways, so a link written on either node is enough. The
                    // trunk gets an entry too, though it is no node.
                    Link(def, node.Id, link);
                    Link(def, link, node.Id);
                }

            // Depth from the trunk, counted in links, breadth first.
            var queue = new Queue<string>();
            // Nodes missing from Depth after this walk cannot be reached, which Check reports and
            // Follow sorts last.
            def.Depth[def.Root] = 0;
            queue.Enqueue(def.Root);
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                foreach (var next in def.Neighbours(at))
                    if (!def.Depth.ContainsKey(next)) { def.Depth[next] = def.Depth[at] + 1; queue.Enqueue(next); }
            }
        }

        static void Link(TreeDef def, string from, string to)
        {
            if (!def.Adjacent.TryGetValue(from, out var list)) { list = new List<string>(); def.Adjacent[from] = list; }
            if (!list.Contains(to)) list.Add(to);
        }

        /// Everything there is to get wrong with a tree, in words the screen
        /// and the log can show. Empty when the tree is sound.
        internal static List<string> Check(TreeDef def)
        {
            var found = new List<string>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var numbers = new HashSet<int>();
            var pages = new HashSet<string>(StringComparer.Ordinal);
            var spots = new HashSet<string>(StringComparer.Ordinal);

            foreach (var page in def.Themes)
                if (page.Id.Length == 0 || !pages.Add(page.Id)) found.Add("page " + page.Id + " is empty or listed twice");

            foreach (var cluster in def.Clusters.Values)
            {
                if (!pages.Contains(cluster.Theme)) found.Add("cluster " + cluster.Id + " sits on an unknown page");
                if (cluster.Needs.Length > 0 && !def.Features.ContainsKey(cluster.Needs)) found.Add("cluster " + cluster.Id + " needs an unknown feature " + cluster.Needs);
            }

            foreach (var node in def.Nodes)
            {
                // The root id is reserved for the trunk; a node under that name would clash with
                // it in Adjacent and Depth.
                if (node.Id.Length == 0 || node.Id == def.Root || !ids.Add(node.Id)) found.Add("node id " + node.Id + " is empty, the trunk's or used twice");
                if (node.N <= 0 || node.N > MaxNumber || !numbers.Add(node.N)) found.Add("node " + node.Id + " has a number that is out of range or used twice");
                // A node has to name a cluster that sits on the node's own page, not only one that
                // exists.
                if (!def.Clusters.TryGetValue(node.Cluster, out var cluster) || cluster.Theme != node.Theme) found.Add("node " + node.Id + " sits in an unknown cluster");
                if (node.Cost < 1 || node.Cost > 10) found.Add("node " + node.Id + " costs " + node.Cost + ", outside 1 to 10");
                if (node.Kind != "small" && node.Kind != "notable" && node.Kind != "keystone") found.Add("node " + node.Id + " is of an unknown kind " + node.Kind);
                // The spot key includes the page, so two pages may use the same coordinates.
                if (!spots.Add(node.Theme + "|" + node.X + "|" + node.Y)) found.Add("node " + node.Id + " sits on a spot that is already taken");

                if (node.Links.Count == 0) found.Add("node " + node.Id + " links to nothing");
                foreach (var link in node.Links)
                    if (link != def.Root && !def.ById.ContainsKey(link)) found.Add("node " + node.Id + " links to unknown " + link);

                var drawback = false;
                foreach (var pair in node.Stats)
                {
                    if (!def.Stats.ContainsKey(pair.Key)) found.Add("node " + node.Id + " uses unknown stat " + pair.Key);
                    if (pair.Value < 0) drawback = true;
                }
                // Negative stats and the keystone kind go together both ways: a drawback needs a
                // keystone, and a keystone needs a drawback.
                if (drawback && node.Kind != "keystone") found.Add("node " + node.Id + " has a drawback but is no keystone");
                if (!drawback && node.Kind == "keystone") found.Add("keystone " + node.Id + " has no drawback");

                if (!def.Depth.ContainsKey(node.Id)) found.Add("node " + node.Id + " cannot be reached from the trunk");
            }

            // Ascending lets equal neighbours through, so flat stretches are allowed; only a drop
            // is an error.
            if (!Ascending(def.PointCeilings) || def.PointCeilings.Length == 0) found.Add("the point ceilings are empty or go down");
            if (!Ascending(def.LevelCeilings) || def.LevelCeilings.Length == 0) found.Add("the level ceilings are empty or go down");
            if (def.CurveBase <= 0 || def.CurveSteep < 1 || def.CurveSteep > 3 || def.MaxLevel < 1) found.Add("the level curve is out of range");
            return found;
        }

        private static bool Ascending(int[] list)
        {
            for (var i = 1; i < list.Length; i++) if (list[i] < list[i - 1]) return false;
            return true;
        }

        /// The few bits the stored copy is checked against. Not cryptographic
        /// and never needed to be: it only names when someone who hand-edited
        /// the tree gets asked about it.
        internal static string Fingerprint(string text)
        {
            // Two 32-bit sums over the UTF-16 characters, wrapping on overflow, printed as 16 hex
            // digits.
            uint a = 2166136261, b = 16777619;
            foreach (var c in text ?? "")
            {
                a = (a ^ c) * 16777619;
                b = (b + c) * 2654435761;
            }
            return a.ToString("x8", CultureInfo.InvariantCulture) + b.ToString("x8", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------
        // Levels
        // ---------------------------------------------------------------

        /// What a level costs in total skill: the curve at that level,
        /// divided by the speed (held between 0.25 and 4), rounded.
        internal static int Need(TreeDef def, int level, float speed)
        {
            if (level <= 0) return 0;
            // The speed is clamped to 0.25..4 first, so zero or negative speeds cannot divide by
            // zero. Adding 0.5 before Floor rounds halves up. Example with base 2.5 and steepness
            // 1.2 at speed 1: level 1 needs 3 (2.5 rounded), level 10 needs 2.5 * 15.85 = 39.6, so
            // 40.
            return (int)Math.Floor(def.CurveBase * Math.Pow(level, def.CurveSteep) / Math.Max(0.25, Math.Min(4, speed)) + 0.5);
        }

        /// The level the character stands at on its combined skill.
        internal static int LevelFor(TreeDef def, int skillTotal, float speed)
        {
            var level = 0;
            while (level < def.MaxLevel && Need(def, level + 1, speed) <= skillTotal) level++;
            return level;
        }

        /// The ceiling that stands for a number of bosses beaten, held to
        /// the ends of the list. 0 when there is no list.
        internal static int CeilingFor(int[] ceilings, int bosses)
        {
            if (ceilings == null || ceilings.Length == 0) return 0;
            // Bosses beyond the list keep its last value. Example: ceilings {10, 20, 40} give 40
            // for 5 bosses.
            return ceilings[Math.Max(0, Math.Min(ceilings.Length - 1, bosses))];
        }

        /// The ceiling one boss further on, held to the end of the list.
        /// 0 when there is no list.
        internal static int NextCeiling(int[] ceilings, int bosses)
        {
            if (ceilings == null || ceilings.Length == 0) return 0;
            return ceilings[Math.Max(0, Math.Min(ceilings.Length - 1, bosses + 1))];
        }

        /// Reads a list of comma or space separated ceilings out of a
        /// setting, keeping the fallback when the text has nothing legal in
        /// it.
        internal static int[] ParseCeilings(string text, int[] fallback)
        {
            var values = new List<int>();
            foreach (var part in (text ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // One bad or out-of-range entry discards the whole setting, not just that entry,
                // so a typo never gives a partial list.
                if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 5000) return fallback;
                values.Add(n);
            }
            return values.Count > 0 && Ascending(values.ToArray()) ? values.ToArray() : fallback;
        }

        // ---------------------------------------------------------------
        // Points
        // ---------------------------------------------------------------

        /// How many points a character has earned right now. Nothing here
        /// reads Valheim, so the numbers can be tried from any test.
        internal static TreeTally Tally(TreeDef def, TreeSources sources, TreeRules rules)
        {
            var tally = new TreeTally();
            var bosses = Math.Max(0, sources.Bosses);
            var levelCeiling = CeilingFor(def.LevelCeilings, bosses);

            // Levels give one point each, but only up to the level ceiling the beaten bosses allow
            // and never past MaxLevel.
            tally.FromLevels = Math.Max(0, Math.Min(Math.Min(sources.Level, levelCeiling), def.MaxLevel));
            tally.FromBosses = bosses * Math.Max(0, rules.PerBoss);
            tally.FromMidgardBosses = Math.Max(0, sources.MidgardBosses) * Math.Max(0, rules.PerMidgardBoss);
            // Integer division drops any remainder; a rate of zero or less turns the source off,
            // not into a division by zero.
            tally.FromDeeds = rules.DeedsPerPoint > 0 ? Math.Max(0, sources.Deeds) / rules.DeedsPerPoint : 0;
            tally.FromFloors = rules.FloorsPerPoint > 0 ? Math.Max(0, sources.Floors) / rules.FloorsPerPoint : 0;

            var free = 0;
            foreach (var entry in sources.Free) free += Math.Max(0, entry.Value);
            // Free points are summed over all sources before the one cap is applied.
            tally.FromFree = Math.Min(free, Math.Max(0, rules.FreeCap));

            tally.Raw = tally.FromLevels + tally.FromBosses + tally.FromMidgardBosses + tally.FromDeeds + tally.FromFloors + tally.FromFree;
            // A ceiling list from the rules replaces the tree's own when it has entries.
            var ceilings = rules.PointCeilings != null && rules.PointCeilings.Length > 0 ? rules.PointCeilings : def.PointCeilings;
            tally.Ceiling = CeilingFor(ceilings, bosses);
            tally.NextCeiling = NextCeiling(ceilings, bosses);
            // Earned is Raw cut to the ceiling; Raw is kept so the screen can show what is held
            // back.
            tally.Earned = Math.Min(tally.Raw, tally.Ceiling);
            return tally;
        }

        /// The ids a ';' or ',' separated setting refers to. One id means that
        /// node, a cluster id means every node in the cluster, a page id means
        /// every node on the page - so a drawback or a switch can be written
        /// once instead of once per node.
        internal static HashSet<string> OffSet(TreeDef def, string setting)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (def == null || string.IsNullOrEmpty(setting)) return result;
            foreach (var raw in setting.Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Keys are lower-cased, so ids, clusters and pages only match when written in
                // lower case in the tree.
                var key = raw.Trim().ToLowerInvariant();
                // A key that is a node id is taken as that node only, even if a cluster or page
                // shares the name.
                if (def.ById.ContainsKey(key)) { result.Add(key); continue; }
                foreach (var node in def.Nodes)
                    if (node.Cluster == key || node.Theme == key) result.Add(node.Id);
            }
            return result;
        }

        /// Whether a node grants nothing right now, and why: switched off in
        /// the config, or its mod is not installed.
        internal static bool Inert(TreeNodeDef node, ICollection<string> off, ICollection<string> provided)
        {
            if (node == null) return true;
            if (off != null && off.Contains(node.Id)) return true;
            return node.Needs.Length > 0 && (provided == null || !provided.Contains(node.Needs));
        }

        /// What the owned nodes currently cost. A switched off or uninstalled
        /// node is free: it is simply not in play, and its points are the
        /// player's again until the setting goes back.
        internal static int Spent(TreeDef def, IEnumerable<string> owned, ICollection<string> off, ICollection<string> provided)
        {
            var spent = 0;
            foreach (var id in owned)
            {
                var node = def.Of(id);
                if (node != null && !Inert(node, off, provided)) spent += node.Cost;
            }
            return spent;
        }

        /// Whether a node can be taken next: it touches the trunk or a node
        /// already owned.
        internal static bool Touches(TreeDef def, ICollection<string> owned, string id)
        {
            foreach (var next in def.Neighbours(id))
                if (next == def.Root || owned.Contains(next)) return true;
            return false;
        }

        /// Every owned node still reachable from the trunk without the
        /// named one (or without anything, when none is named).
        internal static HashSet<string> Connected(TreeDef def, ICollection<string> owned, string without)
        {
            var reached = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            queue.Enqueue(def.Root);
            while (queue.Count > 0)
            {
                var at = queue.Dequeue();
                foreach (var next in def.Neighbours(at))
                {
                    // The without node is never entered, so owned nodes only reachable through it
                    // drop out. Nodes not owned are never walked through.
                    if (next == without || !owned.Contains(next) || !reached.Add(next)) continue;
                    queue.Enqueue(next);
                }
            }
            return reached;
        }

        /// Whether one owned node can be given back without stranding
        /// another owned node from the trunk. A node that is not owned
        /// cannot be given back.
        internal static bool CanRelease(TreeDef def, ICollection<string> owned, string id)
        {
            if (!owned.Contains(id)) return false;
            var reached = Connected(def, owned, id);
            foreach (var other in owned)
                if (other != id && def.ById.ContainsKey(other) && !reached.Contains(other)) return false;
            return true;
        }

        /// Which nodes a code written under an older tree means, in this one,
        /// and which of those still stand together from the trunk, in the
        /// order of the tree.
        internal static List<string> Migrate(TreeDef def, int from, IEnumerable<string> old)
        {
            var result = new List<string>();
            Dictionary<string, string> map = null;
            // If several lines share the same from, the last one is used.
            foreach (var line in def.Migrations) if (line.Key == from) map = line.Value;
            if (map == null || old == null) return result;

            var landed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in old)
            {
                var key = (id ?? "").Trim();
                if (map.TryGetValue(key, out var target) && def.ById.ContainsKey(target)) landed.Add(target);
            }

            // Moved nodes that are cut off from the trunk in the new tree are dropped, not kept as
            // floating picks.
            var standing = Connected(def, landed, null);
            foreach (var node in def.Nodes) if (standing.Contains(node.Id)) result.Add(node.Id);
            return result;
        }

        /// Everything the owned nodes add up to, scaled by the active preset
        /// and clamped to their limits.
        internal static Dictionary<string, float> Sum(TreeDef def, IEnumerable<string> owned, ICollection<string> off, ICollection<string> provided, float strength, string preset, HashSet<string> atCap)
        {
            var power = 1f;
            var cap = 1f;
            // A preset that is null or unknown leaves both scales at 1.
            if (preset != null && def.Presets.TryGetValue(preset, out var scale)) { power = scale[0]; cap = scale[1]; }

            var raw = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var id in owned)
            {
                var node = def.Of(id);
                if (node == null || Inert(node, off, provided)) continue;
                foreach (var pair in node.Stats)
                {
                    raw.TryGetValue(pair.Key, out var cur);
                    // Strength and the preset's value scale apply to every contribution before
                    // clamping; the cap scale only moves the limits.
                    raw[pair.Key] = cur + pair.Value * strength * power;
                }
            }

            var result = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var pair in raw)
            {
                // A summed stat the tree does not declare is dropped here, never passed on.
                if (!def.Stats.TryGetValue(pair.Key, out var stat)) continue;
                var ceiling = stat.Cap * cap;
                // Both limits scale with the preset's cap. Example: cap 30, floor -15, cap scale 2
                // hold a sum of 70 to 60.
                var value = Math.Max(stat.Floor * cap, Math.Min(ceiling, pair.Value));
                // atCap is judged on the unclamped sum with a small tolerance for float error, and
                // never for a stat whose ceiling is zero or less.
                if (atCap != null && pair.Value >= ceiling - 0.0001f && ceiling > 0) atCap.Add(pair.Key);
                result[pair.Key] = value;
            }
            return result;
        }

        /// The stat in the unit the hook wants it in.
        internal static float Applied(TreeStatDef stat, float value)
        {
            // "pct" stats are held in whole percent and handed on as a fraction, so 15 becomes
            // 0.15.
            return stat != null && stat.Unit == "pct" ? value / 100f : value;
        }

        // ---------------------------------------------------------------
        // Codes
        // ---------------------------------------------------------------

        /// Packs a set of nodes by number, as a bit field or as a sorted
        /// list of deltas, whichever comes out shorter.
        internal static string Encode(TreeDef def, IEnumerable<string> ids)
        {
            var numbers = new List<int>();
            foreach (var id in ids)
            {
                var node = def.Of(id);
                if (node != null && !numbers.Contains(node.N)) numbers.Add(node.N);
            }
            numbers.Sort();

            var varints = new List<byte>();
            var last = 0;
            foreach (var n in numbers)
            {
                var delta = n - last;
                last = n;
                // Seven bits per byte, low bits first, the high bit set on every byte but the
                // last. Example: a delta of 300 becomes 0xAC then 0x02. Deltas are never negative
                // because the numbers are sorted and distinct.
                while (delta >= 128) { varints.Add((byte)((delta & 127) | 128)); delta >>= 7; }
                varints.Add((byte)delta);
            }

            // One bit per number 0 to the highest, so bit 0 of the first byte stays unused; with
            // MaxNumber 4095 this is at most 512 bytes. Example: numbers {3, 10} give 2 bytes,
            // 00001000 and 00000100.
            var bits = new byte[(numbers.Count > 0 ? numbers[numbers.Count - 1] : 0) / 8 + 1];
            foreach (var n in numbers) bits[n / 8] |= (byte)(1 << (n % 8));

            var raw = new List<byte> { CodeFormat };
            // The bit field wins only when strictly shorter; on a tie the delta list is written.
            // Byte 1 is the layout marker Decode switches on: 0 for bits, 1 for deltas.
            if (bits.Length < varints.Count) { raw.Add(0); raw.AddRange(bits); }
            else { raw.Add(1); raw.AddRange(varints); }
            // The check byte covers the format byte, the layout marker and the body, and it is
            // appended last, so Decode must strip exactly one trailing byte before checking.
            raw.Add(Check(raw));
            // URL-safe base64 without padding, so the code survives being pasted into chat or a
            // setting; Decode puts the padding and the two swapped characters back.
            return CodePrefix + Convert.ToBase64String(raw.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte Check(List<byte> bytes)
        {
            var sum = 0;
            foreach (var b in bytes) sum = (sum * 31 + b) & 0xFFFF;
            return (byte)((sum ^ (sum >> 8) ^ 0x5A) & 0xFF);
        }

        /// Reads a code of this tree's own. Unknown numbers are dropped and
        /// counted: a code written under an older tree simply picks the still
        /// standing ones, which is the only sensible reading of it.
        internal static bool Decode(TreeDef def, string code, out List<string> ids, out int unknown)
        {
            ids = new List<string>();
            unknown = 0;

            var cleaned = new StringBuilder();
            foreach (var c in code ?? "") if (!char.IsWhiteSpace(c)) cleaned.Append(c);
            var text = cleaned.ToString();
            // The length limits bound the work on pasted input before any decoding is tried; 4
            // characters after the prefix are the fewest that can still hold the three bytes
            // checked below.
            if (!text.StartsWith(CodePrefix, StringComparison.Ordinal) || text.Length < CodePrefix.Length + 4 || text.Length > 2000) return false;

            var b64 = text.Substring(CodePrefix.Length).Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            byte[] raw;
            try { raw = Convert.FromBase64String(b64); }
            catch (FormatException) { return false; }
            // Three bytes are the least a code can be: format, layout marker and check byte. A
            // code of another format is refused outright, never read as this one.
            if (raw.Length < 3 || raw[0] != CodeFormat) return false;

            var body = new List<byte>(raw);
            body.RemoveAt(body.Count - 1);
            if (Check(body) != raw[raw.Length - 1]) return false;

            var numbers = new List<int>();
            if (raw[1] == 0)
            {
                // The bit field starts at byte 2, so bit i of the field stands for number (i - 2)
                // * 8 + bit. Number 0 can come out here and then just counts as unknown.
                for (var i = 2; i < raw.Length - 1; i++)
                    for (var bit = 0; bit < 8; bit++)
                        if ((raw[i] & (1 << bit)) != 0) numbers.Add((i - 2) * 8 + bit);
            }
            else if (raw[1] == 1)
            {
                var at = 2;
                var value = 0;
                while (at < raw.Length - 1)
                {
                    var n = 0;
                    var shift = 0;
                    byte chunk;
                    do
                    {
                        // A varint may not run into the check byte, and past four bytes (shift
                        // above 21) it is refused, which keeps n well inside an int.
                        if (at >= raw.Length - 1 || shift > 21) return false;
                        chunk = raw[at++];
                        n |= (chunk & 127) << shift;
                        shift += 7;
                    } while ((chunk & 128) != 0);
                    // Deltas add up to absolute numbers, the reverse of Encode's subtraction from
                    // the previous number.
                    value += n;
                    numbers.Add(value);
                }
            }
            else return false;

            foreach (var n in numbers)
            {
                // Numbers this tree does not hold are counted in unknown, not failed on, so a code
                // from a tree that has since lost nodes still reads. Duplicates collapse to one
                // id.
                if (def.ByNumber.TryGetValue(n, out var node)) { if (!ids.Contains(node.Id)) ids.Add(node.Id); }
                else unknown++;
            }
            return true;
        }

        /// What must be bought, in buying order, so that a plan can be
        /// followed: the nodes nearest the trunk first, each only once it
        /// touches what is held, fits the budget and is allowed.
        internal static List<string> Follow(TreeDef def, ICollection<string> owned, IEnumerable<string> plan, Func<TreeNodeDef, bool> allowed, int budget)
        {
            var buy = new List<string>();
            var have = new HashSet<string>(owned, StringComparer.Ordinal);
            var targets = new List<TreeNodeDef>();
            foreach (var id in plan)
            {
                var node = def.Of(id);
                if (node != null && !have.Contains(node.Id) && !targets.Contains(node)) targets.Add(node);
            }
            targets.Sort((a, b) =>
            {
                // Nodes with no depth sort last behind any real depth. The sort is not stable, so
                // equal depths may swap.
                var da = def.Depth.TryGetValue(a.Id, out var depthA) ? depthA : 9999;
                var db = def.Depth.TryGetValue(b.Id, out var depthB) ? depthB : 9999;
                return da.CompareTo(db);
            });

            var placed = true;
            // Passes repeat while anything was bought, since a purchase can make a skipped node
            // touch what is held. Each node is bought at most once, so this ends.
            while (placed)
            {
                placed = false;
                foreach (var node in targets)
                {
                    // A node too dear right now is skipped, not ended on; a cheaper one further on
                    // may still fit the budget.
                    if (have.Contains(node.Id) || node.Cost > budget) continue;
                    if (!Touches(def, have, node.Id)) continue;
                    if (allowed != null && !allowed(node)) continue;
                    have.Add(node.Id);
                    buy.Add(node.Id);
                    budget -= node.Cost;
                    placed = true;
                }
            }
            return buy;
        }
    }
}
