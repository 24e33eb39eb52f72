/*
 * Draws the hoe or cultivator brush as a line mesh over the ground. It is a lattice of points that
 * follows the terrain, each coloured by whether the tool would raise or lower it, plus an outline
 * at the target height and the slope line when HoeCraft has them. Tick runs each frame and hides
 * the mesh when nothing applies. Otherwise it rebuilds only when the ghost moves, the brush or the
 * HoeSize and HoeCraft revisions change, or half a second has passed. Draw fills reused arrays and
 * uploads them into one dynamic mesh that Make creates the first time it is needed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace CysaRa.Content
{
    // The shape the hoe and cultivator are about to act on, drawn as a grid over the ground. A
    // square here is that square, and the radius a circle of that radius.
    internal static class HoeGrid
    {
        internal static PlayerOption<bool> Enabled;
        internal const string AsideKey = "3 - Building/Hoe and cultivator grid";

        // The cap on the drawn radius.
        private const int MostSpan = 21;
        /// <summary>
        /// The lattice never exceeds 21 points a side, since half is capped at 20 and the step
        /// doubles past a radius of 10, so these sizes leave room for it plus the ring and the two
        /// slope ends.
        /// </summary>
        private const int MostSide = 44;
        private const int RingPoints = 48;
        private const int MostVertices = 1992;

        // Room for the lattice, the ring and the slope line.
        private const int MostIndices = 7848;

        /// <summary>
        /// Lines are drawn this far above the ground so they are not buried in it.
        /// </summary>
        private const float Lift = 0.06f;
        /// <summary>
        /// Even with nothing changed, the grid is rebuilt this often, so edits to the ground under
        /// a still cursor still show.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        /// <summary>
        /// Calm marks no change, Raise and Lower mark points the tool would move up or down by more
        /// than 0.1, and Line is for the outline and the slope.
        /// </summary>
        private static readonly Color Calm = new Color(0.85f, 0.9f, 0.8f, 0.32f);
        private static readonly Color Raise = new Color(0.95f, 0.72f, 0.35f, 0.55f);
        private static readonly Color Lower = new Color(0.45f, 0.68f, 0.95f, 0.55f);
        private static readonly Color Line = new Color(1f, 0.92f, 0.6f, 0.8f);

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        private static GameObject _root;
        private static Mesh _mesh;
        private static Material _material;

        // Reused, so a refresh does not allocate.
        private static readonly Vector3[] Points = new Vector3[MostVertices];
        private static readonly Color[] Colours = new Color[MostVertices];
        private static readonly int[] Indices = new int[MostIndices];
        private static readonly int[] Steps = new int[MostSide];
        /// <summary>
        /// Maps each lattice cell, row * side + col, to its vertex index, or to -1 for a cell
        /// outside a round brush.
        /// </summary>
        private static readonly int[] Slot = new int[MostSide * MostSide];

        /// <summary>
        /// The last heightmap sampled; Ground reuses it while points stay inside it.
        /// </summary>
        private static Heightmap _map;
        private static Vector3 _lastAt;
        private static Piece _lastPiece;
        private static float _lastRadius;
        private static bool _lastSquare;
        // The state beside the cursor that shapes what it is about to do — a size bound, a height
        // lock — each with a revision its own, so a press lands on the grid at once rather than
        // whenever the cursor next moves any distance.
        private static int _lastSize = -1;
        private static int _lastCraft = -1;
        private static float _next;
        /// <summary>
        /// Vertex count of the last draw, 0 while hidden.
        /// </summary>
        internal static int Drawn;

        internal static bool On()
        {
            // Headless runs get no grid.
            return Enabled != null && Enabled.Value
                && !StepAside.IsAside(AsideKey) && !StepAside.IsAside("3 - Building/Scroll to size the hoe and cultivator")
                && !GUIManager.IsHeadless();
        }

        internal static void Tick()
        {
            if (!On()) { Hide(); return; }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode() || HoeSize.Tool(player) < 0)
            {
                Hide();
                return;
            }

            Piece selected = player.GetSelectedPiece();
            TerrainOp op = HoeSize.OpOf(selected);
            GameObject ghost = Ghost != null ? Ghost.Invoke(player) : null;
            // The MP_ResetGround piece gets no grid, and neither does a brush whose area HoeSize
            // cannot give.
            if (op == null || ghost == null || !ghost.activeInHierarchy || selected.name == "MP_ResetGround"
                || !HoeSize.Area(player, selected, out float radius, out bool square))
            {
                Hide();
                return;
            }

            Vector3 at = ghost.transform.position;
            // Moves under 0.2 horizontally and 0.05 vertically don't count.
            bool moved = Mathf.Abs(at.x - _lastAt.x) > 0.2f || Mathf.Abs(at.z - _lastAt.z) > 0.2f || Mathf.Abs(at.y - _lastAt.y) > 0.05f;
            bool changed = selected != _lastPiece || !Mathf.Approximately(radius, _lastRadius)
                || square != _lastSquare || HoeSize.Revision != _lastSize || HoeCraft.Revision != _lastCraft;

            // A redraw is skipped only when the mesh is showing, nothing moved or changed, and the
            // refresh time has not come.
            if (_root != null && _root.activeSelf && !moved && !changed && Time.time < _next) return;

            _lastAt = at;
            _lastPiece = selected;
            _lastRadius = radius;
            _lastSquare = square;
            _lastSize = HoeSize.Revision;
            _lastCraft = HoeCraft.Revision;
            _next = Time.time + RefreshSeconds;

            Draw(at, op.m_settings, radius, square);
        }

        private static bool Make()
        {
            // The root, mesh and material are built once and reused; if the Sprites/Default shader
            // is missing, Make returns false and Draw does nothing.
            if (_root != null && _mesh != null) return _material != null;

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return false;

            _material = new Material(shader);
            _root = new GameObject("CysaRa_HoeGrid");
            // Kept across scene loads, so the objects are made only once.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _mesh = new Mesh();
            _mesh.MarkDynamic();
            _root.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = _root.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false;
            return true;
        }

        // The ground height at a point, or the point's own height where no heightmap holds it.
        private static float Ground(Vector3 at)
        {
            // A new heightmap is looked up only when the point leaves the cached one.
            if (_map == null || !_map.IsPointInside(at, 0f)) _map = Heightmap.FindHeightmap(at);
            if (_map != null && _map.GetWorldHeight(at, out float height)) return height;
            return at.y;
        }

        private static void Draw(Vector3 at, TerrainOp.Settings settings, float radius, bool square)
        {
            if (!Make()) return;

            // Snapped to whole metres horizontally, so the lattice points sit on whole-metre
            // positions.
            Vector3 origin = new Vector3(Mathf.Round(at.x), at.y, Mathf.Round(at.z));
            _root.transform.position = origin;

            // The drawn radius is capped at 20, and half is that radius rounded up less 0.001, so
            // a radius a hair over a whole number adds no extra row: 3.0005 gives 3.
            float far = Mathf.Min(radius, MostSpan - 1);
            int half = Mathf.Min(MostSpan - 1, Mathf.CeilToInt(far - 0.001f));
            // Past a radius of 10 every second offset is used, so a radius of 20 gives offsets
            // -20, -18 and so on up to 20.
            int step = far > 10f ? 2 : 1;
            int side = 0;
            for (int offset = -half; offset <= half; offset += step) Steps[side++] = offset;
            // The last offset always lands on the edge, so the outline reads as closed.
            if (Steps[side - 1] != half) Steps[side++] = half;

            bool levels = HoeCraft.Levels(settings);
            // A raising op shows the Raise colour everywhere; a levelling op compares each point
            // with its target.
            bool raising = settings.m_raise && !levels;
            // The fallback level when HoeCraft has no target: ghost height plus GroundTools.Offset
            // plus the op's level offset.
            float offset0 = at.y + GroundTools.Offset + settings.m_levelOffset;

            int v = 0;
            for (int row = 0; row < side; row++)
            {
                int dz = Steps[row];
                for (int col = 0; col < side; col++)
                {
                    int dx = Steps[col];
                    int slot = row * side + col;
                    Slot[slot] = -1;
                    // Round brushes drop cells beyond the radius, with 0.01 of slack so points
                    // right on it stay.
                    if (!square && dx * dx + dz * dz > far * far + 0.01f) continue;

                    Vector3 world = new Vector3(origin.x + dx, 0f, origin.z + dz);
                    float want = Ground(world);
                    Color colour = Calm;
                    if (raising) colour = Raise;
                    else if (levels)
                    {
                        float target = HoeCraft.TargetAt(world);
                        if (float.IsNaN(target)) target = offset0;
                        // A target of 14 over ground at 13.8 gives 0.2, shown as Raise; changes
                        // within 0.1 either way stay Calm.
                        float change = target - want;
                        if (change > 0.1f) colour = Raise;
                        else if (change < -0.1f) colour = Lower;
                    }

                    Slot[slot] = v;
                    // Positions are local to the root, which sits at origin.
                    Points[v] = new Vector3(dx, want + Lift - origin.y, dz);
                    Colours[v] = colour;
                    v++;
                }
            }

            // Join each point to its right and lower neighbours, skipping those outside the brush.
            int n = 0;
            for (int row = 0; row < side; row++)
            {
                for (int col = 0; col < side; col++)
                {
                    int a = Slot[row * side + col];
                    if (a < 0) continue;
                    if (col + 1 < side && Slot[row * side + col + 1] >= 0) { Indices[n++] = a; Indices[n++] = Slot[row * side + col + 1]; }
                    if (row + 1 < side && Slot[(row + 1) * side + col] >= 0) { Indices[n++] = a; Indices[n++] = Slot[(row + 1) * side + col]; }
                }
            }

            // The outline is drawn at the lock height or along the slope, so it shows where the
            // brush edge will end up rather than where the ground is now.
            if (levels && HoeCraft.Guiding)
            {
                int ringStart = v;
                for (int i = 0; i < RingPoints; i++)
                {
                    // A square brush draws its own outline rather than a circle.
                    float turn = i / (float)RingPoints * (float)Math.PI * 2f;
                    Vector3 p = square
                        ? OnSquare(turn, half)
                        : new Vector3(Mathf.Cos(turn) * far, 0f, Mathf.Sin(turn) * far);
                    Vector3 world = new Vector3(origin.x + p.x, 0f, origin.z + p.z);
                    float target = HoeCraft.TargetAt(world);
                    p.y = (float.IsNaN(target) ? Ground(world) : target) + Lift - origin.y;
                    Points[v] = p;
                    Colours[v] = Line;
                    v++;
                }
                // The modulo closes the loop from the last point back to the first.
                for (int i = 0; i < RingPoints; i++) { Indices[n++] = ringStart + i; Indices[n++] = ringStart + (i + 1) % RingPoints; }
            }

            // The slope being cut: one line from the first point to the cursor, so the two ends can
            // be lined up by eye rather than by recollecting their heights.
            if (HoeCraft.On() && HoeCraft.SlopeStage >= 1)
            {
                Vector3 start = HoeCraft.SlopeStart - origin;
                // Until the end is picked, the line runs to the cursor; it is straight and does
                // not follow the ground.
                Vector3 end = HoeCraft.SlopeStage == 2 ? HoeCraft.SlopeEnd - origin : at - origin;
                Points[v] = start + Vector3.up * Lift;
                Colours[v] = Line;
                Points[v + 1] = end + Vector3.up * Lift;
                Colours[v + 1] = Line;
                Indices[n++] = v;
                Indices[n++] = v + 1;
                v += 2;
            }

            // Emptying the indices first lets the vertex count shrink without the old indices
            // pointing past it.
            _mesh.SetIndices(Indices, 0, 0, MeshTopology.Lines, 0, true);
            _mesh.SetVertices(Points, 0, v);
            _mesh.SetColors(Colours, 0, v);
            _mesh.SetIndices(Indices, 0, n, MeshTopology.Lines, 0, true);

            Drawn = v;
            if (!_root.activeSelf) _root.SetActive(true);
        }

        // The point a length round a square's edge lies, for an angle measured round its centre.
        private static Vector3 OnSquare(float turn, float half)
        {
            float x = Mathf.Cos(turn);
            float z = Mathf.Sin(turn);
            // Dividing by the larger component pushes the direction out to the square's edge: at
            // 45 degrees both are about 0.707, giving the corner (half, half), and at 0 it gives
            // (half, 0).
            float reach = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
            return new Vector3(x / reach * half, 0f, z / reach * half);
        }

        private static void Hide()
        {
            // Only deactivates the root; the mesh is kept for the next draw.
            Drawn = 0;
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }
    }
}
