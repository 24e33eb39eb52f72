using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Midpoints (or quarter points) along the edges of building pieces, for players who want
    /// to snap a piece into the middle of another rather than only to where the game's own points fall.
    ///
    /// These are the same kind of point the game's placement already looks for: a child transform tagged as a
    /// snap point. So the placement need not be changed at all - the middle of an edge is just one more
    /// candidate when snapping, and the one nearest the cursor wins, as always
    /// (PlayerOption.ExtraSnapPointsMode).
    /// </summary>
    internal static class ExtraSnapPoints
    {
        /// <summary>The tag the game's own snap points use.</summary>
        private const string Tag = "snappoint";

        private static string _applied;

        /// <summary>
        /// Whether fences, stakes and palisades get snap points at the four corners of their ends, so a panel
        /// can be set between two ends. Player-local: the points are the player's building options, so each
        /// client chooses for itself.
        /// </summary>
        internal static PlayerOption<bool> FenceSnaps;

        private static bool Fences { get { return FenceSnaps != null && FenceSnaps.Value && !FenceSnaps.Aside; } }

        internal static void Apply(bool again)
        {
            // Any value other than Middles or Quarters, including null, counts as Off.
            var mode = Plugin.ExtraSnapPointsMode == null ? "Off" : (Plugin.ExtraSnapPointsMode.Value ?? "Off");
            if (mode != "Middles" && mode != "Quarters") { mode = "Off"; }
            // Rebuilt not only when the choice changes but when the fence choice does, so the points the old
            // settings gave a fence are taken off it rather than left.
            var state = mode + (Fences ? "+fences" : "");
            // Unchanged settings are skipped unless a rebuild is asked for with again.
            if (state == _applied && !again) { return; }

            var hammerGo = PrefabManager.Instance.GetPrefab("Hammer");
            var hammer = hammerGo != null ? hammerGo.GetComponent<ItemDrop>() : null;
            var table = hammer?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null || table.m_pieces == null)
            {
                Plugin.Log.LogWarning("Could not read the hammer's pieces, so no extra snap points were added.");
                return;
            }

            // The state is only recorded once the table has been read, so a failed read is tried
            // again next time.
            _applied = state;
            var cleared = 0;
            foreach (var piece in table.m_pieces)
            {
                // Both groups are stripped from every piece before anything is added again. This
                // means a change of mode never leaves the old points behind. Only the extra group
                // is counted in the log.
                cleared += AddedSnapPoint.Strip(piece, "extra");
                AddedSnapPoint.Strip(piece, "fence");
            }

            // Fence points are added before the Off check, so fences still get them with the
            // midpoint mode off.
            if (Fences) { AddFenceSnaps(table); }

            // With the feature off, nothing is placed, so the game's own points stand exactly as shipped.
            if (mode == "Off")
            {
                Plugin.Log.LogInfo("Extra snap points are off, so building pieces snap the way the game has always snapped them"
                    + (cleared > 0 ? " (" + cleared + " taken off again)" : "") + ".");
                return;
            }

            var quarters = mode == "Quarters";
            var placed = 0;
            var pieces = 0;
            // Per-piece lists reused across the whole pass, cleared before each piece, so a piece is never
            // read with a previous piece's points still in the lists.
            var positions = new List<Vector3>();
            var names = new List<string>();
            foreach (var prefab in table.m_pieces)
            {
                // Containers are skipped.
                if (prefab == null || prefab.GetComponent<Container>() != null) { continue; }
                if (BuildingPieces.KeepsOwnSnapPoints(prefab.name)) { continue; }

                // Every existing point's position and name; a piece that already carries added points is left.
                positions.Clear();
                names.Clear();
                var already = false;
                var transform = prefab.transform;
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i);
                    // A single added point marks the whole piece as already done, and it is
                    // skipped.
                    if (child.GetComponent<AddedSnapPoint>() != null) { already = true; break; }
                    if (!child.CompareTag(Tag)) { continue; }
                    positions.Add(child.localPosition); names.Add(child.name);
                }
                if (already) { continue; }

                // The per-edge rule shared with the on-demand path, over this piece's points and names.
                var added = Named(positions, names, quarters);
                foreach (var point in added)
                {
                    // The "extra" group keeps these apart from the fence points when they are stripped.
                    AddedSnapPoint.Add(transform, (string)point.Item2, "extra", (Vector3)point.Item1);
                }
                if (added.Count > 0) { pieces++; placed += added.Count; }
            }

            Plugin.Log.LogInfo("Extra snap points (" + mode + "): " + placed + " on " + pieces + " building pieces.");
        }

        /// <summary>
        /// Fences and stakes: every piece whose name marks it a fence, a stake or a palisade, and which has
        /// fewer than two snap points of its own, gets points at the four corners of its ends, so a panel can
        /// be set between two ends.
        /// </summary>
        private static void AddFenceSnaps(PieceTable table)
        {
            var pieces = 0;
            foreach (var prefab in table.m_pieces)
            {
                if (prefab == null || prefab.GetComponent<Container>() != null) { continue; }
                if (!IsFence(prefab.name)) { continue; }

                var transform = prefab.transform;
                var existing = 0;
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (transform.GetChild(i).CompareTag(Tag)) { existing++; }
                }
                // A piece that already has two or more snap points keeps its own.
                if (existing >= 2) { continue; }

                Vector3 min, max;
                if (!LocalBounds(prefab, out min, out max)) { continue; }

                // The longer horizontal side is taken as the run. When x and z are equal, x is
                // used.
                var along = max.x - min.x >= max.z - min.z;
                var at = along ? (min.z + max.z) * 0.5f : (min.x + max.x) * 0.5f;
                // The corners of the footprint along the long way: bottom at the low end, top at the high end.
                var ends = along
                    ? new[] { new Vector3(min.x, min.y, at), new Vector3(max.x, min.y, at), new Vector3(min.x, max.y, at), new Vector3(max.x, max.y, at) }
                    : new[] { new Vector3(at, min.y, min.z), new Vector3(at, min.y, max.z), new Vector3(at, max.y, min.z), new Vector3(at, max.y, max.z) };
                var label = new[] { "Fence_BottomLeft", "Fence_BottomRight", "Fence_TopLeft", "Fence_TopRight" };
                for (int i = 0; i < ends.Length; i++)
                {
                    AddedSnapPoint.Add(transform, label[i], "fence", ends[i]);
                }
                pieces++;
            }
            Plugin.Log.LogInfo("Snap points on fences and stakes: " + pieces + " pieces got snap points at their ends.");
        }

        /// <summary>The pieces the fence points are added to.</summary>
        private static bool IsFence(string name)
        {
            var lower = (name ?? "").ToLowerInvariant();
            return lower.Contains("fence") || lower.Contains("stake") || lower.Contains("palisade");
        }

        /// <summary>
        /// The piece's rendered footprint in its OWN space, over its meshes: every mesh outside a LOD group, and
        /// within a LOD group only those of the first level, so a coarser copy of a part is not counted twice.
        /// Done by hand rather than with Renderer.bounds, which is in world space.
        /// </summary>
        private static bool LocalBounds(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            var found = false;
            var toRoot = prefab.transform.worldToLocalMatrix;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(false))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) { continue; }
                // A mesh inside a LOD group counts only if it belongs to level 0, so coarser LOD
                // copies do not widen the box.
                if (filter.GetComponentInParent<LODGroup>() != null && !FirstLod(filter)) { continue; }

                var b = mesh.bounds;
                // Maps mesh space to the prefab root's space by way of world space. This works
                // whatever the root's own transform is.
                var toParent = toRoot * filter.transform.localToWorldMatrix;
                // The bits of i pick min or max on each axis, giving all eight corners of the box.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) != 0 ? b.max.x : b.min.x,
                        (i & 2) != 0 ? b.max.y : b.min.y,
                        (i & 4) != 0 ? b.max.z : b.min.z);
                    var at = toParent.MultiplyPoint3x4(corner);
                    min = Vector3.Min(min, at);
                    max = Vector3.Max(max, at);
                    found = true;
                }
            }

            // Anything smaller than this is too small to be worth the points.
            return found && Vector3.Distance(min, max) > 0.2f;
        }

        private static bool FirstLod(MeshFilter filter)
        {
            var group = filter.GetComponentInParent<LODGroup>();
            var lods = group.GetLODs();
            // A group with no levels is treated as the first level, so its meshes still count.
            if (lods == null || lods.Length == 0) { return true; }
            var own = filter.GetComponent<Renderer>();
            foreach (var rend in lods[0].renderers) { if (rend == own) { return true; } }
            return false;
        }

        /// <summary>
        /// The extra points a single piece would be given, in its own space, for use while it is being moved
        /// around. Empty unless there are two or four points spread over at least 0.9 m.
        /// </summary>
        internal static List<Vector3> Extra(List<Vector3> at, bool quarters)
        {
            var midpoints = new List<Vector3>();
            // The positions only, without the labels.
            foreach (var point in Named(at, null, quarters)) { midpoints.Add((Vector3)point.Item1); }
            return midpoints;
        }

        /// <summary>
        /// The same extra points, each with the label it connects by ("Mid_A-B", "Quarter_A-B_1"...). Two points
        /// give the middle (or the three quarter points) between them; four points lying in a flat surface give
        /// the middles of its four shortest edges plus one in the centre.
        /// </summary>
        internal static List<(Vector3, string)> Named(List<Vector3> at, List<string> names, bool quarters)
        {
            var list = new List<(Vector3, string)>();
            if (at.Count == 2)
            {
                // Two points closer than 0.9 m get nothing, because there is no room for anything
                // between them.
                if (Vector3.Distance(at[0], at[1]) < 0.9f) { return list; }
                var names2 = Labels(at, names, 2);
                var pair = names2[0] + "-" + names2[1];
                if (quarters)
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        list.Add((Vector3.Lerp(at[0], at[1], i * 0.25f), "Quarter_" + pair + "_" + i));
                    }
                }
                else
                {
                    list.Add((Vector3.Lerp(at[0], at[1], 0.5f), "Mid_" + pair));
                }
                return list;
            }

            if (at.Count != 4) { return list; }

            var min = at[0];
            var max = at[0];
            foreach (var point in at) { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
            var size = max - min;
            // The four points must lie in a plane parallel to an axis, within 0.05 m, and span at
            // least 0.9 m on some axis. A slanted square fails the flatness test.
            if (Mathf.Min(size.x, Mathf.Min(size.y, size.z)) > 0.05f || Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < 0.9f) { return list; }

            var labels = Labels(at, names, 4);
            var edges = new List<System.Tuple<int, int, float>>();
            for (int i = 0; i < 4; i++)
            {
                for (int j = i + 1; j < 4; j++) { edges.Add(new System.Tuple<int, int, float>(i, j, Vector3.Distance(at[i], at[j]))); }
            }
            // Of the six pairs, the two diagonals are the longest, so the four shortest pairs are
            // the sides of a rectangle.
            foreach (var edge in edges.OrderBy(p => p.Item3).Take(4))
            {
                list.Add(((at[edge.Item1] + at[edge.Item2]) * 0.5f, "Mid_" + labels[edge.Item1] + "-" + labels[edge.Item2]));
            }
            list.Add(((at[0] + at[1] + at[2] + at[3]) * 0.25f, "Centre"));
            return list;
        }

        /// <summary>
        /// A readable name for each of the piece's own points: the point's recorded name where every point has
        /// one and none repeats; failing that the directional names from SnapPointNames.Positions, or numbers
        /// counting from one where those run out.
        /// </summary>
        private static string[] Labels(List<Vector3> at, List<string> names, int count)
        {
            var labels = new string[count];
            // Recorded names are used only when there is one for every point. An empty or repeated
            // name switches to the fallback labels for all points.
            var named = names != null && names.Count >= count;
            for (int i = 0; i < count; i++)
            {
                labels[i] = named ? SnapPointNames.Bare(names[i]) : "";
                if (labels[i].Length == 0) { named = false; }
                for (int j = 0; named && j < i; j++)
                {
                    if (labels[j] == labels[i]) { named = false; }
                }
            }
            if (!named)
            {
                var positions = SnapPointNames.Positions(at);
                for (int i = 0; i < count; i++) { labels[i] = i < positions.Length ? positions[i] : (i + 1).ToString(); }
            }
            return labels;
        }
    }
}
