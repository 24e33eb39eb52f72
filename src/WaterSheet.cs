using System;
using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>One water surface, stepped at quarter-cell steps and fitted.</summary>
    internal sealed class WaterSheet
    {
        /// <summary>
        /// How far a fitted corner is tucked in; the value stands as given, with no use of it in
        /// this file.
        /// </summary>
        internal const float Tuck = 0.05f;
        /// <summary>Terrain running over the dot is still caught - the water tucks into it.</summary>
        internal const float BankTuck = 0.30f;
        /// <summary>
        /// The surface is cast and sampled this far under the level, so ground flush with the water
        /// still counts as bank.
        /// </summary>
        internal const float Drop = 0.05f;
        /// <summary>How far the surface draws downhill to find the bank.</summary>
        internal const float Drape = 0.6f;
        /// <summary>How far above the bank the draped sheet sits.</summary>
        internal const float DrapeLift = 0.03f;
        /// <summary>How far under the level a neighbouring level must stand before a riser is built down to it.</summary>
        internal const float StepGap = 0.02f;
        /// <summary>How far apart two neighbouring levels may be and still run as one sheet.</summary>
        internal const float MergeGap = 0.08f;
        /// <summary>
        /// One cell is PerCell lattice steps, so Step times PerCell must stay 1: corner (i, j) lies
        /// at (i * Step, j * Step), and corner (8, 4) is at (2, 1), cell (2, 1)'s dot.
        /// </summary>
        internal const float Step = 0.25f;
        internal const int PerCell = 4;
        /// <summary>
        /// Half a cell in lattice steps; the unfitted lattice reaches Half past each dot.
        /// </summary>
        internal const int Half = 2;
        internal const int RingPoints = 6;
        /// <summary>How far a dot reaches for the pool.</summary>
        internal const float Reach = 1.5f;
        /// <summary>The lowest field a dry corner may have and still be draped rather than left soft.</summary>
        internal const float Soft = 0.5f;
        /// <summary>
        /// Casts run this far past the corner, so a bank just behind it still counts as a hit.
        /// </summary>
        internal const float Behind = 0.6f;
        /// <summary>
        /// Only the nearest Tries dots are asked whether a bank blocks the way to a corner.
        /// </summary>
        internal const int Tries = 2;
        /// <summary>
        /// Path spans longer than this are cut into pieces of at most this length, so a span of 2.3
        /// gets two points inside it.
        /// </summary>
        internal const float ClipStep = 1.0f;
        /// <summary>Past this slope a span is judged by its endpoints only - the bank does not curve that steeply.</summary>
        internal const float ClipSteep = 1.5f;
        /// <summary>How far the line may rest under its bank.</summary>
        internal const float ClipBelow = 0.05f;

        /// <summary>
        /// The four edge neighbours; Gather and the risers walk no diagonals.
        /// </summary>
        private static readonly (int, int)[] Sides = { (1, 0), (-1, 0), (0, 1), (0, -1) };

        private readonly Dictionary<(int, int), int> _index = new Dictionary<(int, int), int>();
        private readonly Dictionary<(int, int, int, int), int> _edges = new Dictionary<(int, int, int, int), int>();
        private readonly Dictionary<(int, int), float> _wet = new Dictionary<(int, int), float>();
        private readonly HashSet<(int, int)> _lattice = new HashSet<(int, int)>();
        private readonly HashSet<(int, int)> _pool;
        private readonly List<(float dd, int x, int y)> _near = new List<(float, int, int)>();
        private readonly HashSet<(int, int)> _banked = new HashSet<(int, int)>();
        private readonly HashSet<(int, int)> _soft = new HashSet<(int, int)>();
        private readonly Dictionary<(int, int), float> _field = new Dictionary<(int, int), float>();
        private readonly Dictionary<(int, int), int> _landed = new Dictionary<(int, int), int>();
        private readonly Func<int, int, float> _elsewhere;
        private readonly Func<float, float, float, float, float, float, SheetHit> _cast;
        private readonly Func<float, float, float, float> _ground;
        private readonly float _level;
        private readonly bool _fit;

        internal readonly List<(float x, float y, float z)> Vertices = new List<(float x, float y, float z)>();
        internal readonly List<(float x, float y, float z)> Normals = new List<(float x, float y, float z)>();
        internal readonly List<int> Triangles = new List<int>();

        /// <summary><c>Moved</c>: corners the bank brought in toward the dot. <c>Draped</c>: corners that found no bank and were laid on the ground - the drapes. <c>Steps</c>: risers standing on the far side of the pool's edge.</summary>
        internal int Moved, Draped, Steps;

        /// <summary>
        /// The callbacks may be null; each use then falls back to no hit, NaN ground or no
        /// neighbouring level.
        /// </summary>
        internal WaterSheet(HashSet<(int, int)> pool, float level, bool fit,
            Func<int, int, float> elsewhere, Func<float, float, float, float, float, float, SheetHit> cast, Func<float, float, float, float> ground)
        {
            _pool = pool;
            _level = level;
            _fit = fit;
            _elsewhere = elsewhere;
            _cast = cast;
            _ground = ground;
        }

        /// <summary>One level's water in a game layer, from <paramref name="start"/> over whatever carries that same surface.</summary>
        internal static void Gather((int, int) start, Func<int, int, float> levelAt, HashSet<(int, int)> taken, List<(int, int)> into)
        {
            into.Clear();
            // A start cell with no level, or one already taken, gives an empty list.
            if (float.IsNaN(levelAt(start.Item1, start.Item2)) || !taken.Add(start)) return;
            into.Add(start);

            // into grows while it is walked, so this is a breadth-first flood; taken keeps any
            // cell from landing in two pools.
            for (int c = 0; c < into.Count; c++)
            {
                var (x, y) = into[c];
                float level = levelAt(x, y);
                foreach (var (ax, ay) in Sides)
                {
                    var into1 = (x + ax, y + ay);
                    float other = levelAt(into1.Item1, into1.Item2);
                    // Levels within MergeGap chain, so a pool may drift more than MergeGap overall
                    // across many cells.
                    if (float.IsNaN(other) || Math.Abs(other - level) > MergeGap || taken.Contains(into1)) continue;
                    taken.Add(into1);
                    into.Add(into1);
                }
            }
        }

        /// <summary>Whether a level occupies that cell.</summary>
        private bool Elsewhere(int x, int z) => _elsewhere != null && !float.IsNaN(_elsewhere(x, z));

        internal void Build()
        {
            // Everything is cleared so Build can run again and give the same mesh.
            Vertices.Clear();
            Normals.Clear();
            Triangles.Clear();
            _index.Clear();
            _edges.Clear();
            _wet.Clear();
            _lattice.Clear();
            _banked.Clear();
            _soft.Clear();
            _field.Clear();
            _landed.Clear();
            Moved = Draped = Steps = 0;

            // the lattice carries half a cell past the dots, and a reach's worth when fitting
            int half = _fit ? (int)(Reach * PerCell) : Half;
            foreach (var (x, y) in _pool)
                for (int a = PerCell * x - half; a <= PerCell * x + half; a++)
                    for (int b = PerCell * y - half; b <= PerCell * y + half; b++) _lattice.Add((a, b));

            // one depth per corner first, and every square below reads its four corners' own: two squares sharing a corner must agree on where it is
            var keys = new List<(int, int)>(_lattice);
            // Sorting makes the order of corners, vertices and bank casts the same on every run.
            keys.Sort();
            // Classify fills _banked, _soft and _field, which Edge reads below, so every corner is
            // classified before any square is built.
            foreach (var (i, j) in keys) _wet[(i, j)] = Classify(i, j);

            var ring = new List<int>(RingPoints);
            var quad = new (int x, int y)[4];
            var wet = new bool[4];
            foreach (var (i, j) in keys)
            {
                quad[0] = (i, j);
                quad[1] = (i, j + 1);
                quad[2] = (i + 1, j + 1);
                quad[3] = (i + 1, j);

                int count = 0;
                for (int c = 0; c < 4; c++)
                {
                    // Corners off the lattice have no entry and count as dry.
                    wet[c] = _wet.TryGetValue(quad[c], out float d) && !float.IsNaN(d);
                    if (wet[c]) count++;
                }
                if (count == 0) continue;

                ring.Clear();
                // The ring starts at a wet corner, so ring[0] is always a real corner.
                int start = wet[0] ? 0 : wet[1] ? 1 : wet[2] ? 2 : 3;

                // one boundary at a time, in winding order so the square's faces come out with their normals pointing up
                for (int s = 0; s < 4; s++)
                {
                    int a = (start + s) % 4;
                    int b = (a + 1) % 4;
                    if (wet[a]) ring.Add(Point(quad[a]));
                    if (wet[a] != wet[b]) ring.Add(wet[a] ? Edge(quad[a], quad[b]) : Edge(quad[b], quad[a]));
                }

                // With corners 0 and 2 both wet the ring runs wet, edge, edge, wet, edge, edge, so
                // ring[5], ring[0], ring[1] caps one corner and ring[2], ring[3], ring[4] the
                // other.
                if (count == 2 && wet[0] == wet[2])
                {
                    // Two opposite corners wet: fan over the dry tip would put a facet across the square, so the two wet corners get caps of their own
                    Face(ring[5], ring[0], ring[1]);
                    Face(ring[2], ring[3], ring[4]);
                    continue;
                }

                // A wet corner facing a dry one across the square may pull a bank point into the
                // ring so the fan follows the bank.
                if (count < 4)
                    for (int c = 0; c < 4; c++) if (wet[c] && !wet[(c + 2) % 4]) Across(quad[c], quad[(c + 2) % 4], ring);

                // The ring is fanned from ring[0]; with no dry corner this is the square's two
                // triangles.
                for (int p = 1; p + 1 < ring.Count; p++) Face(ring[0], ring[p], ring[p + 1]);
            }

            // Where a lower level stands beside the pool, a riser runs down from this level to it
            if (_elsewhere != null)
            {
                // Sorted for the same reason as the corners: a steady vertex order.
                var pool1 = new List<(int, int)>(_pool);
                pool1.Sort();
                foreach (var (x, y) in pool1)
                    foreach (var (ax, ay) in Sides)
                    {
                        if (_pool.Contains((x + ax, y + ay))) continue;
                        float other = _elsewhere(x + ax, y + ay);
                        // Only a level at least StepGap under this one gets a riser; equal or
                        // higher neighbours get none.
                        if (float.IsNaN(other) || other >= _level - StepGap) continue;

                        // The riser stands on the shared cell edge: for side (1, 0) at dot (3, 5),
                        // it runs from (3.5, 4.5) to (3.5, 5.5).
                        float cx = x + ax * 0.5f, cz = y + ay * 0.5f;
                        float ax1 = cx - ay * 0.5f, ay1 = cz + ax * 0.5f, bx = cx + ay * 0.5f, by = cz - ax * 0.5f;
                        int at = Vertices.Count;
                        Vertices.Add((ax1, _level, ay1));
                        Vertices.Add((bx, _level, by));
                        Vertices.Add((bx, other, by));
                        Vertices.Add((ax1, other, ay1));
                        // Riser normals point outward, away from the pool.
                        for (int c = 0; c < 4; c++) Normals.Add((ax, 0, ay));
                        Triangles.Add(at); Triangles.Add(at + 1); Triangles.Add(at + 2);
                        Triangles.Add(at); Triangles.Add(at + 2); Triangles.Add(at + 3);
                        Steps++;
                    }
            }
        }

        /// <summary>The path but for the stretches that run under a level's water; the points that meet it are raised to it.</summary>
        internal static void Clip(List<(float x, float y, float z)> path, Func<int, int, float> levelAt, float lift, List<List<(float x, float y, float z)>> into)
        {
            into.Clear();

            // every unit the line crosses lands a point of its own
            var all = new List<(float x, float y, float z)>();
            for (int i = 0; i < path.Count; i++)
            {
                var (x, y, z) = path[i];
                if (i > 0)
                {
                    var (px, py, pz) = path[i - 1];
                    float dx = x - px, dz = z - pz, d = (float)Math.Sqrt(dx * dx + dz * dz);
                    // A span of length 0 gives no steps, so no points come between.
                    int steps = (int)Math.Ceiling(d / ClipStep);

                    // A steep drop is judged by its endpoints only
                    if (py - y <= Math.Max(d, 0.5f) * ClipSteep)
                        for (int s = 1; s < steps; s++)
                        {
                            float t = (float)s / steps;
                            all.Add((px + dx * t, py + (y - py) * t, pz + dz * t));
                        }
                }
                all.Add((x, y, z));
            }

            int count = all.Count;
            var water = new float[count];
            var gap = new bool[count];
            for (int i = 0; i < count; i++)
            {
                var (x, y, z) = all[i];
                // The point is rounded to the nearest cell, so point 2.5 reads cell 3.
                float shore = levelAt != null ? levelAt((int)Math.Floor(x + 0.5f), (int)Math.Floor(z + 0.5f)) : float.NaN;
                water[i] = shore;
                // A point is a gap when the water there stands above the line less lift and
                // ClipBelow.
                gap[i] = !float.IsNaN(shore) && shore > y - lift - ClipBelow;
            }

            List <(float x, float y, float z) > current = null;
            for (int i = 0; i < count; i++)
            {
                // A gap point with gap points on both sides is dropped and ends the current piece.
                if (gap[i] && (i == 0 || gap[i - 1]) && (i + 1 >= count || gap[i + 1]))
                {
                    if (current != null && current.Count >= 2) into.Add(current);
                    current = null;
                    continue;
                }

                // Two gap points in a row close the piece before this one starts a new one.
                if (current != null && gap[i] && gap[i - 1])
                {
                    if (current.Count >= 2) into.Add(current);
                    current = null;
                }

                var (x, y, z) = all[i];
                // A gap point kept at the end of a piece is raised to the water so the line meets
                // the surface.
                if (gap[i]) y = Math.Max(y, water[i]);
                if (current == null) current = new List<(float, float, float)>();
                current.Add((x, y, z));
            }

            // Pieces of fewer than two points are never emitted.
            if (current != null && current.Count >= 2) into.Add(current);
        }

        /// <summary>Strands along <paramref name="path"/> - both edges, the ground reached per edge - into one mesh, the strand's UV running over its length.</summary>
        internal static void Ribbon(List<(float x, float y, float z)> path, float width, float lift,
            Func<float, float, float, float> ground,
            List<(float x, float y, float z)> vertices, List<(float u, float v)> uvs, List<int> triangles)
        {
            vertices.Clear();
            uvs.Clear();
            triangles.Clear();
            if (path.Count < 2) return;

            // Two passes of corner cutting round the bends before the strand is laid
            var refined = new List<(float x, float y, float z)>(path);
            // Each pass keeps both ends and puts points at a quarter and three quarters of each
            // span; three points become five, then eight.
            for (int pass = 0; pass < 2; pass++)
            {
                var next = new List<(float, float, float)> { refined[0] };
                for (int i = 0; i + 1 < refined.Count; i++)
                {
                    var (ax, ay, az) = refined[i];
                    var (bx, by, bz) = refined[i + 1];
                    if (i > 0) next.Add((ax * 0.75f + bx * 0.25f, ay * 0.75f + by * 0.25f, az * 0.75f + bz * 0.25f));
                    if (i + 2 < refined.Count) next.Add((ax * 0.25f + bx * 0.75f, ay * 0.25f + by * 0.75f, az * 0.25f + bz * 0.75f));
                }
                next.Add(refined[refined.Count - 1]);
                refined = next;
            }

            float half = width * 0.5f;
            float along = 0;
            for (int i = 0; i < refined.Count; i++)
            {
                var (cx, cy, cz) = refined[i];
                var (px, _, pz) = refined[Math.Max(0, i - 1)];
                var (nx, _, nz) = refined[Math.Min(refined.Count - 1, i + 1)];

                float tx = nx - px, tz = nz - pz, length = (float)Math.Sqrt(tx * tx + tz * tz);
                // Coincident neighbours give no direction, so the strand falls back to lying
                // across x.
                if (length < 0.0001f) { tx = 1; tz = 0; length = 1; }
                // The right-hand normal in plan; the two edges stand half the width out on either
                // side.
                float rx = tz / length, rz = -tx / length;

                if (i > 0)
                {
                    var (bx, by, bz) = refined[i - 1];
                    // along is measured in 3D, so the V coordinate follows slope as well as plan
                    // length.
                    along += (float)Math.Sqrt((cx - bx) * (cx - bx) + (cy - by) * (cy - by) + (cz - bz) * (cz - bz));
                }

                for (int side = -1; side <= 1; side += 2)
                {
                    float x = cx + rx * half * side, z = cz + rz * half * side, y = cy;
                    // Ground is sought from BankTuck above the centre, so an edge on a rise still
                    // finds it.
                    float g = ground != null ? ground(x, cy + BankTuck, z) : float.NaN;
                    if (!float.IsNaN(g)) y = g + lift;
                    vertices.Add((x, y, z));
                    uvs.Add((side < 0 ? 0f : 1f, along));
                }
            }

            // Each step joins the two edge vertices of one point to the next point's two.
            for (int i = 0; i + 1 < refined.Count; i++)
            {
                int a = i * 2;
                triangles.Add(a); triangles.Add(a + 2); triangles.Add(a + 1);
                triangles.Add(a + 1); triangles.Add(a + 2); triangles.Add(a + 3);
            }
        }

        private void Face(int a, int b, int c)
        {
            // A triangle that repeats a vertex is dropped.
            if (a == b || b == c || a == c) return;
            var va = Vertices[a];
            var vb = Vertices[b];
            var vc = Vertices[c];
            // A face with no area in plan is not water.
            float area2 = (vb.x - va.x) * (vc.z - va.z) - (vc.x - va.x) * (vb.z - va.z);
            if (Math.Abs(area2) < 1e-6f) return;

            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }

        /// <summary>A quarter-cell corner, standing at its own depth.</summary>
        private int Point((int, int) at)
        {
            if (_index.TryGetValue(at, out int already)) return already;
            int index = Vertices.Count;
            // The depth comes from _wet, so it must only be called for corners Classify has
            // filled.
            Vertices.Add((at.Item1 * Step, _wet[at], at.Item2 * Step));
            Normals.Add((0, 1, 0));
            _index[at] = index;
            return index;
        }

        /// <summary>Where the boundary between a wet corner and a dry one lies: where the bank stops a cast from the wet corner, where a soft field fades out over ground, or at the wet corner itself.</summary>
        private int Edge((int, int) from, (int, int) to)
        {
            var key = (from.Item1, from.Item2, to.Item1, to.Item2);
            if (_edges.TryGetValue(key, out int already)) return already;

            // wet may be lowered by the drape below, and the new vertex then stands at that
            // height.
            float wet = _wet[from];

            float x = from.Item1 * Step, z = from.Item2 * Step;
            float dx = to.Item1 - from.Item1, dz = to.Item2 - from.Item2;
            float h = 0;
            SheetHit hit = _cast != null && _fit ? _cast(x, _level - Drop, z, dx, dz, Step) : default;
            if (hit.Hit)
            {
                // A hit on terrain pulls the rim BankTuck past it, otherwise by Drop, never past
                // the dry corner.
                h = Math.Min(Step, hit.Distance + (hit.Terrain ? BankTuck : Drop));
                ++Moved;
            }
            else if (_banked.Contains(to))
            {
                // A corner classified as banked takes the rim all the way to it.
                h = Step;
                ++Moved;
            }
            // the rim draws toward where the field falls to the soft limit, laid on the ground when there is ground near enough under it
            else if (_soft.Contains(to) && _field.TryGetValue(from, out float at) && _field.TryGetValue(to, out float across) && at > across)
            {
                // The rim sits where the field falls to Soft: with at 0.8 and across 0.2 it stands
                // at half a step.
                h = Step * Math.Min(1, Math.Max(0, (at - Soft) / (at - across)));
                float ground = _ground != null ? _ground(x + dx * h, _level - Drop, z + dz * h) : float.NaN;
                if (!float.IsNaN(ground) && ground > _level - Drape) wet = Math.Min(wet, ground + DrapeLift);
                else h = 0;
            }

            int index;
            if (h <= 0)
                index = Point(from);
            else if (h >= Step && _landed.TryGetValue(to, out int there))
                index = there;
            else
            {
                index = Vertices.Count;
                Vertices.Add((x + dx * h, wet, z + dz * h));
                Normals.Add((0, 1, 0));
                if (h >= Step) _landed[to] = index;
            }

            // Edges are keyed by direction, from wet to dry, so both squares on an edge get the
            // same vertex.
            _edges[key] = index;
            return index;
        }

        /// <summary>Brings the bank between a wet corner and the dry one across from it into the ring, where it falls inside the fan.</summary>
        private void Across((int, int) from, (int, int) to, List<int> ring)
        {
            if (_cast == null || !_fit) return;

            float x = from.Item1 * Step, z = from.Item2 * Step;
            float dx = to.Item1 - from.Item1, dz = to.Item2 - from.Item2, length = (float)Math.Sqrt(dx * dx + dz * dz);
            dx /= length;
            dz /= length;
            float reach = length * Step;
            SheetHit hit = _cast(x, _level - Drop, z, dx, dz, reach);
            // The cast runs along the diagonal, its length in lattice steps times Step.
            float h = hit.Hit ? Math.Min(reach, hit.Distance + (hit.Terrain ? BankTuck : Drop)) : _banked.Contains(to) ? reach : 0;
            if (h <= 0.001f) return;

            float px = x + dx * h, pz = z + dz * h;
            var (ox, _, oz) = Vertices[ring[0]];
            for (int m = 1; m + 1 < ring.Count; m++)
            {
                var (ax, _, az) = Vertices[ring[m]];
                var (bx, _, bz) = Vertices[ring[m + 1]];
                // Only the fan wedge whose two sides the bank point lies strictly inside takes it.
                if (Turn(ox, oz, ax, az, px, pz) >= -1e-6f || Turn(ox, oz, px, pz, bx, bz) >= -1e-6f) continue;
                // A bank point not past the wedge's far side would fold the fan, so it is left
                // out.
                if (Turn(ax, az, bx, bz, px, pz) <= 1e-6f) return;

                int index = Vertices.Count;
                Vertices.Add((px, _wet[from], pz));
                Normals.Add((0, 1, 0));
                ring.Insert(m + 1, index);
                return;
            }
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c in plan; positive when c lies to the left of a
        /// to b.
        /// </summary>
        private static float Turn(float ax, float az, float bx, float bz, float cx, float cz) =>
            (bx - ax) * (cz - az) - (bz - az) * (cx - ax);

        /// <summary>Whether the point lies within <paramref name="margin"/> of a pool cell.</summary>
        private bool InPool(float px, float pz, float margin)
        {
            // Cells are taken as unit squares centred on their dots, widened by margin.
            int x0 = (int)Math.Floor(px - margin - 0.5f), x1 = (int)Math.Ceiling(px + margin + 0.5f);
            int z0 = (int)Math.Floor(pz - margin - 0.5f), z1 = (int)Math.Ceiling(pz + margin + 0.5f);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (Math.Abs(px - x) <= 0.5f + margin + 0.0001f && Math.Abs(pz - z) <= 0.5f + margin + 0.0001f && _pool.Contains((x, z)))
                        return true;
            return false;
        }

        /// <summary>Whether every cell within one of the point is in the pool.</summary>
        private bool Inner(float px, float pz)
        {
            int x0 = (int)Math.Floor(px - 1f), x1 = (int)Math.Ceiling(px + 1f);
            int z0 = (int)Math.Floor(pz - 1f), z1 = (int)Math.Ceiling(pz + 1f);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (Math.Abs(px - x) <= 1.0001f && Math.Abs(pz - z) <= 1.0001f && !_pool.Contains((x, z)))
                        return false;
            return true;
        }

        /// <summary>Whether something stands between the dot and the cell the point rounds to.</summary>
        private bool Walled(int cx, int cz, float px, float pz)
        {
            // The target is rounded to a cell before the cast, and the cast runs Behind past it.
            int tx = (int)Math.Round(px), tz = (int)Math.Round(pz);
            float dx = tx - cx, dz = tz - cz, d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.001f || _cast == null) return false;
            return _cast(cx, _level - Drop, cz, dx / d, dz / d, d + Behind).Hit;
        }

        /// <summary>The depth of a quarter-cell corner, or NaN where it stays dry.</summary>
        private float Classify(int i, int j)
        {
            float x = i * Step, z = j * Step;
            bool inside = InPool(x, z, 0);
            if (!_fit) return inside ? _level : float.NaN;
            // Corners deep inside the pool take the level with no casts.
            if (inside && Inner(x, z)) return _level;
            // A corner outside this pool over a cell with another level stays dry, leaving it to
            // that level.
            if (!inside && Elsewhere((int)Math.Round(x), (int)Math.Round(z))) return float.NaN;

            _near.Clear();
            float field = 0;
            int x0 = (int)Math.Floor(x - Reach), x1 = (int)Math.Ceiling(x + Reach);
            int z0 = (int)Math.Floor(z - Reach), z1 = (int)Math.Ceiling(z + Reach);
            for (int cx = x0; cx <= x1; cx++)
                for (int cz = z0; cz <= z1; cz++)
                {
                    if (Math.Abs(x - cx) > Reach + 0.0001f || Math.Abs(z - cz) > Reach + 0.0001f || !_pool.Contains((cx, cz))) continue;
                    float ox = x - cx, oz = z - cz, dd = ox * ox + oz * oz;
                    _near.Add((dd, cx, cz));
                    if (dd < Reach * Reach)
                    {
                        // The field sums (1 - dd / Reach^2)^2 over nearby dots, so at distance
                        // 0.75 a dot adds 0.5625.
                        float w = 1 - dd / (Reach * Reach);
                        field += w * w;
                    }
                }
            _field[(i, j)] = field;
            // With no dot within reach the corner stays dry.
            if (_near.Count == 0) return float.NaN;

            // the nearest dots are asked in turn whether a bank stands between them and the corner
            _near.Sort();
            int tries = Math.Min(Tries, _near.Count);
            for (int r = 0; r < tries; r++)
            {
                var (dd, cx, cz) = _near[r];
                float d = (float)Math.Sqrt(dd);
                // A corner on a dot is always wet.
                if (d < 0.001f) return _level;
                float dx = (x - cx) / d, dz = (z - cz) / d;
                SheetHit hit = _cast != null ? _cast(cx, _level - Drop, cz, dx, dz, d + Behind) : default;
                // A bank closer than the corner blocks this dot; only the nearest dot's block
                // marks the corner banked.
                if (hit.Hit && hit.Distance < d)
                {
                    if (r == 0) _banked.Add((i, j));
                    continue;
                }

                if (inside || hit.Hit || Walled(cx, cz, x, z)) return _level;
                // A weak field leaves the corner dry but soft, for Edge to fade the rim over.
                if (field < Soft)
                {
                    _soft.Add((i, j));
                    return float.NaN;
                }

                float ground = _ground != null ? _ground(x, _level - Drop, z) : float.NaN;
                if (!float.IsNaN(ground) && ground > _level - Drape)
                {
                    Draped++;
                    // The drape never stands above the level.
                    return Math.Min(_level, ground + DrapeLift);
                }
                return float.NaN;
            }

            return float.NaN;
        }
    }
}
