using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// One stat a node can grant.  Caps and floor decide how far stacked nodes can
    /// push it.
    /// </summary>
    internal sealed class TreeStatDef
    {
        internal string Id = "";
        internal string Kind = "own";
        // "flat" = raw amount unless the file says otherwise.
        internal string Unit = "flat";
        internal float Cap;
        internal float Floor;
        internal bool Invert;
        internal string Text = "";
        internal string Skill = "";
        internal string Code = "";
        internal string Needs = "";
    }

    /// <summary>One theme along the trunk — a named stretch of the tree.</summary>
    internal sealed class TreeThemeDef
    {
        internal string Id = "";
        internal string Name = "";
        internal string Gloss = "";
        internal string Blurb = "";
        internal string Owner = "";
    }

    /// <summary>A named choice-branch off the trunk.</summary>
    internal sealed class TreeClusterDef
    {
        internal string Id = "";
        internal string Theme = "";
        internal string Name = "";
        internal string Gloss = "";
        internal string Needs = "";
        // The homeland it grows in on a map tree, and its icon there.
        internal string Region = "";
        internal string Icon = "";
    }

    /// <summary>
    /// One node on the board: its kind, cost, links and stats; `X` and `Y` are
    /// where it sits.
    /// </summary>
    internal sealed class TreeNodeDef
    {
        /// <summary>
        /// The number the node carries in the file, which keys ByNumber.
        /// </summary>
        internal int N;
        internal string Id = "";
        internal string Theme = "";
        // "" on the trunk.
        internal string Cluster = "";
        internal string Kind = "small";
        internal int Cost = 1;
        internal int X;
        internal int Y;
        internal readonly List<string> Links = new List<string>();
        internal readonly List<KeyValuePair<string, float>> Stats = new List<KeyValuePair<string, float>>();
        internal string Name = "";
        internal string Gloss = "";
        internal string Needs = "";
        internal int Bosses;
        // On a map tree: the homeland it sits in, its icon and where it is drawn on the map.
        internal string Region = "";
        internal string Icon = "";
        internal float MapX;
        internal float MapY;
    }

    /// <summary>
    /// The tree as read from its files: its stats, themes, clusters and nodes,
    /// with their links and depths, in one object.
    /// </summary>
    internal sealed class TreeDef
    {
        internal int Format;
        // The revision of the tree's layout.
        internal int Revision;

        /// <summary>
        /// Recomputed on each read by walking every node.
        /// </summary>
        internal int TotalCost
        {
            get
            {
                int sum = 0;
                foreach (TreeNodeDef n in Nodes)
                {
                    sum += n.Cost;
                }
                return sum;
            }
        }

        internal TreeNodeDef Of(string id)
        {
            // Ordinal lookup; an unknown or null id gives null rather than throwing.
            return id != null && ById.TryGetValue(id, out TreeNodeDef n) ? n : null;
        }

        /// <summary>
        /// Linear scan; the first theme with a matching id wins if ids repeat.
        /// </summary>
        internal TreeThemeDef Theme(string id)
        {
            foreach (TreeThemeDef t in Themes)
            {
                if (t.Id == id)
                {
                    return t;
                }
            }
            return null;
        }

        internal List<TreeNodeDef> InTheme(string theme)
        {
            List<TreeNodeDef> found = new List<TreeNodeDef>();
            foreach (TreeNodeDef n in Nodes)
            {
                if (n.Theme == theme)
                {
                    found.Add(n);
                }
            }
            return found;
        }

        internal List<string> Neighbours(string id)
        {
            // An unknown id gets a fresh empty list, so adding to it does not change the tree.
            return id != null && Adjacent.TryGetValue(id, out List<string> found) ? found : new List<string>();
        }
        internal string Root = "root";
        internal string TrunkName = "";
        internal string TrunkGloss = "";

        internal float CurveBase = 2.5f;
        internal float CurveSteep = 1.2f;
        internal int MaxLevel = 170;
        internal int[] LevelCeilings = new int[0];
        internal int[] PointCeilings = new int[0];

        internal float HitCap = 30f;
        internal float HitFloor = -15f;

        /// <summary>
        /// Preset names match regardless of case, unlike the other maps, which use ordinal keys.
        /// </summary>
        internal readonly Dictionary<string, float[]> Presets = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<TreeThemeDef> Themes = new List<TreeThemeDef>();
        internal readonly Dictionary<string, TreeClusterDef> Clusters = new Dictionary<string, TreeClusterDef>(StringComparer.Ordinal);

        // A map tree (format 3) also has homelands, starts, drawn sizes by kind and drawn paths.
        internal bool IsMap => Format == TreeModel.MapCodeFormat;
        internal readonly Dictionary<string, float> Sizes = new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly List<TreeRegionDef> Regions = new List<TreeRegionDef>();
        internal readonly Dictionary<string, TreeStartDef> Starts = new Dictionary<string, TreeStartDef>(StringComparer.Ordinal);
        internal readonly List<TreeEdgeDef> Edges = new List<TreeEdgeDef>();

        internal bool IsStart(string id)
        {
            return id != null && Starts.ContainsKey(id);
        }

        /// <summary>The homeland with this id, or null.</summary>
        internal TreeRegionDef RegionDef(string id)
        {
            return id == null ? null : Regions.Find(r => string.Equals(r.Id, id, StringComparison.Ordinal));
        }

        /// <summary>The homeland a start sits in, or "" for an unknown start.</summary>
        internal string RegionOfStart(string start)
        {
            return start != null && Starts.TryGetValue(start, out TreeStartDef found) ? found.Region ?? "" : "";
        }

        /// <summary>The start a homeland grows from, or "" for an unknown homeland.</summary>
        internal string StartOf(string region)
        {
            TreeRegionDef found = RegionDef(region);
            return found != null ? found.Start ?? "" : "";
        }
        internal readonly Dictionary<string, string> Features = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, TreeStatDef> Stats = new Dictionary<string, TreeStatDef>(StringComparer.Ordinal);

        internal readonly List<TreeNodeDef> Nodes = new List<TreeNodeDef>();
        internal readonly Dictionary<string, TreeNodeDef> ById = new Dictionary<string, TreeNodeDef>(StringComparer.Ordinal);
        // Nodes by the number they carry in the file.
        internal readonly Dictionary<int, TreeNodeDef> ByNumber = new Dictionary<int, TreeNodeDef>();
        /// <summary>
        /// Adjacency built from node links, keyed by node id.
        /// </summary>
        internal readonly Dictionary<string, List<string>> Adjacent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Each node's distance from the root.
        internal readonly Dictionary<string, int> Depth = new Dictionary<string, int>(StringComparer.Ordinal);
        // Before/after word pairs, keyed by the revision they were written for.
        internal readonly List<KeyValuePair<int, Dictionary<string, string>>> Migrations =
            new List<KeyValuePair<int, Dictionary<string, string>>>();
        internal string Fingerprint = "";
    }

    /// <summary>The counts a player's points are earned from.</summary>
    internal sealed class TreeSources
    {
        internal readonly Dictionary<string, int> Free = new Dictionary<string, int>(StringComparer.Ordinal);
        internal int Level;
        internal int Bosses;
        internal int MidgardBosses;
        internal int Deeds;
        internal int Floors;
    }

    /// <summary>
    /// What one player can claim, from one reading of their progress against
    /// the tree.
    /// </summary>
    internal sealed class TreeTally
    {
        // Where the points come from, before anything is spent.
        internal int FromLevels;
        internal int FromBosses;
        internal int FromMidgardBosses;
        internal int FromDeeds;
        internal int FromFloors;
        internal int FromFree;
        internal int Raw;
        internal int Ceiling;
        internal int NextCeiling;
        internal int Earned;
    }
}
