using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // tut: cuts a roof mesh down to what lies inside a box on the X and Z axes,
    //      measured in the space the given matrix maps the mesh into.
    internal static class RoofTrim
    {
        private const float Epsilon = 0.0001f;

        private struct V
        {
            public Vector3 Pos;
            /// <summary>
            /// At is the position in the box's space and drives the cutting; Pos stays in the
            /// mesh's own space and is what gets written out.
            /// </summary>
            public Vector3 At;
            public Vector3 Normal;
            public Vector4 Tangent;
            public Vector2 Uv;
            public Vector2 Uv2;
            public Color Colour;
        }

        /// <summary>
        /// Every attribute is interpolated with the same t, so the UVs and colour of a new edge
        /// vertex line up with where it sits on the edge.
        /// </summary>
        private static V Mix(V a, V b, float t)
        {
            return new V
            {
                Pos = Vector3.Lerp(a.Pos, b.Pos, t),
                At = Vector3.Lerp(a.At, b.At, t),
                Normal = Vector3.Lerp(a.Normal, b.Normal, t).normalized,
                Tangent = Vector4.Lerp(a.Tangent, b.Tangent, t),
                Uv = Vector2.Lerp(a.Uv, b.Uv, t),
                Uv2 = Vector2.Lerp(a.Uv2, b.Uv2, t),
                Colour = Color.Lerp(a.Colour, b.Colour, t)
            };
        }

        // tut: keeps the part of a convex polygon on one side of the plane at limit
        //      along the given axis, adding a vertex wherever an edge crosses it.
        private static List<V> Cut(List<V> poly, int axis, float limit, bool keepBelow)
        {
            List<V> result = new List<V>(poly.Count + 2);
            if (poly.Count == 0) return result;

            for (int i = 0; i < poly.Count; i++)
            {
                V from = poly[i];
                V to = poly[(i + 1) % poly.Count];
                float dFrom = keepBelow ? limit - from.At[axis] : from.At[axis] - limit;
                float dTo = keepBelow ? limit - to.At[axis] : to.At[axis] - limit;
                // Points within Epsilon outside still count as inside, so a vertex lying on the
                // plane is kept once instead of spawning a near-duplicate crossing vertex.
                bool fromIn = dFrom >= -Epsilon;
                bool toIn = dTo >= -Epsilon;

                if (fromIn) result.Add(from);
                // The crossing point: t = dFrom / (dFrom - dTo). With dFrom 2 and dTo -1 the new
                // vertex sits at t = 2/3 along the edge, exactly on the plane. The signs differ
                // here, so the divisor is never zero.
                if (fromIn != toIn) result.Add(Mix(from, to, dFrom / (dFrom - dTo)));
            }
            return result;
        }

        /// <summary>
        /// Returns a mesh with no geometry but the same submesh count as the source, at least one,
        /// so it can stand in without breaking material slots.
        /// </summary>
        internal static Mesh Empty(Mesh mesh)
        {
            bool has = mesh != null;
            return new Mesh
            {
                name = (has ? mesh.name : "roof") + "_MPTrim",
                subMeshCount = has ? Mathf.Max(1, mesh.subMeshCount) : 1
            };
        }

        // tut: null when the mesh cannot be read or nothing of it is left inside.
        internal static Mesh Clip(Mesh mesh, Matrix4x4 into, float x0, float x1, float z0, float z1)
        {
            if (mesh == null || !mesh.isReadable) return null;

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            Vector2[] uvs = mesh.uv;
            Vector2[] uvs2 = mesh.uv2;
            Color[] colours = mesh.colors;

            // An attribute is carried only when it has one entry per vertex. Otherwise a filler
            // value is used while cutting and the channel is left off the output.
            bool hasNormals = normals.Length == vertices.Length;
            bool hasTangents = tangents.Length == vertices.Length;
            bool hasUv = uvs.Length == vertices.Length;
            bool hasUv2 = uvs2.Length == vertices.Length;
            bool hasColours = colours.Length == vertices.Length;

            List<Vector3> outVertices = new List<Vector3>();
            List<Vector3> outNormals = new List<Vector3>();
            List<Vector4> outTangents = new List<Vector4>();
            List<Vector2> outUv = new List<Vector2>();
            List<Vector2> outUv2 = new List<Vector2>();
            List<Color> outColours = new List<Color>();
            List<int[]> subMeshes = new List<int[]>();
            int triangles = 0;

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] source = mesh.GetTriangles(sub);
                List<int> indices = new List<int>();

                for (int tri = 0; tri + 2 < source.Length; tri += 3)
                {
                    List<V> poly = new List<V>(3);
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int index = source[tri + corner];
                        poly.Add(new V
                        {
                            Pos = vertices[index],
                            At = into.MultiplyPoint3x4(vertices[index]),
                            Normal = hasNormals ? normals[index] : Vector3.up,
                            Tangent = hasTangents ? tangents[index] : new Vector4(1f, 0f, 0f, 1f),
                            Uv = hasUv ? uvs[index] : Vector2.zero,
                            Uv2 = hasUv2 ? uvs2[index] : Vector2.zero,
                            Colour = hasColours ? colours[index] : Color.white
                        });
                    }

                    // Each cut takes a convex polygon in and gives a convex one back, so four cuts
                    // in a row leave a convex polygon with at most seven corners.
                    poly = Cut(poly, 0, x0, false);
                    poly = Cut(poly, 0, x1, true);
                    poly = Cut(poly, 2, z0, false);
                    poly = Cut(poly, 2, z1, true);
                    // A triangle that lies wholly outside, or is cut down to a line or a point,
                    // leaves fewer than three corners and is dropped.
                    if (poly.Count < 3) continue;

                    int first = outVertices.Count;
                    foreach (V v in poly)
                    {
                        outVertices.Add(v.Pos);
                        outNormals.Add(v.Normal);
                        outTangents.Add(v.Tangent);
                        outUv.Add(v.Uv);
                        outUv2.Add(v.Uv2);
                        outColours.Add(v.Colour);
                    }

                    // tut: the clipped polygon is convex, so a fan from its first
                    //      vertex covers it.
                    for (int k = 1; k + 1 < poly.Count; k++)
                    {
                        indices.Add(first);
                        indices.Add(first + k);
                        indices.Add(first + k + 1);
                        triangles++;
                    }
                }

                // Every source submesh gets an entry, even an empty one, so submesh indices and
                // the renderer's material slots stay aligned.
                subMeshes.Add(indices.ToArray());
            }

            if (triangles == 0) return null;

            Mesh trimmed = new Mesh { name = mesh.name + "_MPTrim" };
            // Above 65000 vertices the 16-bit index limit of 65535 is near, so 32-bit indices are
            // used.
            if (outVertices.Count > 65000) trimmed.indexFormat = IndexFormat.UInt32;

            trimmed.SetVertices(outVertices);
            if (hasNormals) trimmed.SetNormals(outNormals);
            if (hasTangents) trimmed.SetTangents(outTangents);
            if (hasUv) trimmed.SetUVs(0, outUv);
            if (hasUv2) trimmed.SetUVs(1, outUv2);
            if (hasColours) trimmed.SetColors(outColours);

            trimmed.subMeshCount = subMeshes.Count;
            for (int sub = 0; sub < subMeshes.Count; sub++)
                trimmed.SetTriangles(subMeshes[sub], sub);

            trimmed.RecalculateBounds();
            return trimmed;
        }
    }

    // tut: draws three coloured rings through the ghost's own centre while rotation
    //      mode is on.
    internal static class RotationGizmo
    {
        private const int Points = 64;

        private static readonly Color[] Colours =
        {
            new Color(0.95f, 0.30f, 0.25f, 1f),
            new Color(0.35f, 0.90f, 0.35f, 1f),
            new Color(0.30f, 0.55f, 1.00f, 1f)
        };

        private static GameObject _root;
        private static LineRenderer[] _rings;
        private static Material _material;
        private static bool _failed;

        // tut: follows the ghost, and turns itself off when the ghost is gone so it
        //      never lingers after placing.
        internal static void Show(GameObject ghost, int active)
        {
            // A missing ghost or one that is not active hides the rings, so they never stay behind
            // a placed or cancelled piece.
            if (ghost == null || !ghost.activeInHierarchy) { Hide(); return; }
            if (!Ensure()) return;
            if (!_root.activeSelf) _root.SetActive(true);

            float size = Radius(ghost);
            _root.transform.position = Centre(ghost);
            _root.transform.rotation = ghost.transform.rotation;
            _root.transform.localScale = Vector3.one * size;

            for (int axis = 0; axis < 3; axis++)
            {
                bool on = active == axis + 1;
                Color colour = Colours[axis];
                // With no axis active, all three rings are bright. Otherwise only the active one
                // is, and the other two are dimmed to 0.30 alpha.
                colour.a = active == 0 | on ? 0.9f : 0.30f;
                _rings[axis].startColor = colour;
                _rings[axis].endColor = colour;

                // tut: the one being swung is the thick one, so the set tells you
                //      which axis the drag is using rather than just showing that
                //      there are three.
                float width = (on ? 0.050f : 0.025f) * Mathf.Clamp(size, 0.6f, 3f);
                _rings[axis].startWidth = width;
                _rings[axis].endWidth = width;
            }
        }

        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        // tut: the middle of whatever the ghost renders, or its position when it
        //      renders nothing.
        private static Vector3 Centre(GameObject ghost)
        {
            Bounds bounds;
            return Measure(ghost, out bounds) ? bounds.center : ghost.transform.position;
        }

        // tut: what the rings are drawn to, rather than a fixed size, so a tall
        //      piece gets rings that reach past it and a small one gets rings that
        //      do not swallow it. Clamped so a stray far-out bound cannot put a ring
        //      in the sky.
        private static float Radius(GameObject ghost)
        {
            Bounds bounds;
            if (!Measure(ghost, out bounds)) return 1f;

            // The bounds' half-diagonal times 0.75. Extents of (1, 2, 1) give about 1.84, which is
            // kept within 0.4 to 6.
            return Mathf.Clamp(bounds.extents.magnitude * 0.75f, 0.4f, 6f);
        }

        // tut: the combined bounds of every enabled renderer under the ghost.
        private static bool Measure(GameObject ghost, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;

            Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled) continue;

                // tut: particle effects and lines are left out so a flame or the
                //      rings themselves do not stretch the bounds.
                if (renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;

                if (!any) { bounds = renderer.bounds; any = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return any;
        }

        // tut: built once and kept, across scene loads as well.
        private static bool Ensure()
        {
            if (_root != null) return true;
            // After a shader lookup fails, later calls return at once instead of searching and
            // logging again each frame.
            if (_failed) return false;

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                _failed = true;
                Plugin.Log.LogWarning("The rotation gizmo could not find a shader to draw with, so it stays hidden. Free rotation still works.");
                return false;
            }

            _material = new Material(shader);

            _root = new GameObject("MP_RotationGizmo");
            // The gizmo outlives scene loads, which is why _root being non-null is enough to skip
            // rebuilding.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _rings = new LineRenderer[3];
            for (int axis = 0; axis < 3; axis++)
            {
                GameObject line = new GameObject("Ring" + axis);
                line.transform.SetParent(_root.transform, false);

                LineRenderer ring = line.AddComponent<LineRenderer>();
                ring.sharedMaterial = _material;

                // tut: local space, so Show only has to move, turn and scale the
                //      root and the rings follow.
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.positionCount = Points;

                ring.shadowCastingMode = ShadowCastingMode.Off;
                ring.receiveShadows = false;

                for (int i = 0; i < Points; i++)
                {
                    float angle = i * Mathf.PI * 2f / Points;
                    float a = Mathf.Cos(angle);
                    float b = Mathf.Sin(angle);

                    // tut: rings around X, Y and Z in turn, matching the colours
                    //      above.
                    ring.SetPosition(i, axis == 0 ? new Vector3(0f, a, b)
                                      : axis == 1 ? new Vector3(a, 0f, b)
                                      : new Vector3(a, b, 0f));
                }

                _rings[axis] = ring;
            }

            // It starts hidden, and Show turns it on.
            _root.SetActive(false);
            return true;
        }
    }

    // tut: row counts for the inventory grid, kept as plain numbers so the rules
    //      can be reasoned about apart from the game's state.
    internal static class RowMath
    {
        internal const int Game = 9;
        internal const int Vanilla = 4;

        internal static int Floor(int extra, int pockets)
        {
            // Four base rows plus extra and pockets, each negative input counted as zero, then
            // held between 1 and Game. For example, 4 + 3 + 4 = 11 becomes 9.
            return Math.Max(1, Math.Min(Game, Vanilla + Math.Max(0, extra) + Math.Max(0, pockets)));
        }

        internal static int Want(int rowsBase, int extra, int pockets, int most)
        {
            // The larger of rowsBase and the vanilla rows plus extra, with pockets added on top,
            // then held between 1 and most.
            return Math.Max(1, Math.Min(most, Math.Max(rowsBase, Vanilla + Math.Max(0, extra)) + Math.Max(0, pockets)));
        }

        // tut: the rows wanted plus as many pack rows as still fit under the top,
        //      leaving room for the panel when there is one.
        internal static int Bag(int rowsBase, int extra, int pockets, int pack, int panel, int packRow, int most, out int adds)
        {
            // A panel takes one row from the ceiling the wanted rows are held to.
            int want = Want(rowsBase, extra, pockets, panel > 0 ? most - 1 : most);
            int reserved = panel > 0 ? Math.Max(panel, packRow + 1) : 0;
            // Pack rows only fill the room left under most after reserved and want. A negative
            // result becomes zero, so adds is never negative.
            adds = Math.Max(0, Math.Min(Math.Max(0, pack), most - reserved - want));
            return want + adds;
        }

        internal static bool PocketAdds(int rowsBase, int extra, int pockets, int adds, int most)
        {
            // At least one extra pocket is tried, so this tells whether a pocket would still grow
            // the grid or whether the cap at most already stops it.
            return Want(rowsBase, extra, pockets + Math.Max(1, adds), most) > Want(rowsBase, extra, pockets, most);
        }

        internal static int ForeignExtra(int saved, int visible)
        {
            if (visible < 1) return 0;

            // Rows showing beyond the saved count, with saved capped at Game. Nothing is showing
            // when visible is below 1, so it gives 0.
            return Math.Max(0, visible - Math.Min(saved, Game));
        }

        internal static int Settled(int saved, int floor, int bagTop, int foreignExtra)
        {
            // Settled never gives more than saved. A saved count at or below the floor comes back
            // unchanged.
            if (saved <= floor) return saved;

            int settled = Math.Max(Math.Max(1, floor), bagTop - Math.Max(0, foreignExtra));
            // Gives the smaller of saved and the settled count, which is never below the floor or
            // 1.
            return settled >= saved ? saved : settled;
        }

        internal static int Kept(int rows, int top, int most)
        {
            int bound = Math.Max(0, Math.Min(rows, most));
            // Rows are kept as they are while top fits within rows capped at most. Otherwise the
            // result grows to top.
            if (top <= bound) return rows;

            return Math.Max(rows, top);
        }
    }
}
