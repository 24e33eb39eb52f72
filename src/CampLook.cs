/*
 * Builds a procedural camp tent and a few related props from meshes and materials borrowed from
 * existing prefabs, which it looks up through Jotunn's PrefabManager. Tent uses MeshMaker to make
 * three canvas meshes of falling detail. It then adds trims, poles, ropes, stakes and tier groups;
 * Grab copies a prefab's visible mesh renderers under a new object, and Fit, Beam or Lie size and
 * place the copy. The renderers are registered in a three-level LODGroup before colliders are
 * added. Bedroll, Mend and Bundle dress other objects in the same way. The canvas and rope
 * materials and the dimmed emissive copies live in static fields shared by every call, so later
 * builds reuse whatever the first lookup found.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Local frame used throughout: x spans the width, z spans the depth with the door on the +z
    /// face, and y rises from the ground at 0.
    /// </summary>
    internal static class CampLook
    {
        /// <summary>
        /// Half the width along x, so the side walls stand at x = ±1.55.
        /// </summary>
        internal const float HalfWide = 1.55f;
        /// <summary>
        /// Half the depth along z: the door wall is at z = +1.6 and the back wall at -1.6.
        /// </summary>
        internal const float HalfDeep = 1.6f;
        /// <summary>
        /// Wall top height; walls, wall colliders, door posts and the roof base all key off it, so
        /// changing it moves the whole upper frame.
        /// </summary>
        internal const float Eave = 1.95f;
        /// <summary>
        /// Height of the roof peak, where the four roof triangles and the hip trims meet.
        /// </summary>
        internal const float Apex = 3.05f;
        /// <summary>
        /// Height at which the LOD0 skirt meets the wall; below it the skirt slopes out to the
        /// ground, and the hem trim runs at this height.
        /// </summary>
        internal const float Skirt = 0.28f;
        /// <summary>
        /// Extra x reach of the roof edge beyond the side walls; the roof, eave trims and rope
        /// anchors use HalfWide + Flare.
        /// </summary>
        internal const float Flare = 0.14f;
        /// <summary>
        /// Push of the skirt's ground edge at wall corners, applied at 0.8, so 0.256 outward and
        /// 0.256 sideways.
        /// </summary>
        internal const float CornerFlare = 0.32f;
        /// <summary>
        /// Extra z reach of the roof edge, and the outward push of the skirt's ground edge away
        /// from corners.
        /// </summary>
        internal const float Overhang = 0.14f;
        /// <summary>
        /// Half the door gap on the front wall: the nearer canvas meshes, colliders, hem and bands
        /// leave x between -0.52 and 0.52 open there.
        /// </summary>
        internal const float DoorHalf = 0.52f;

        /// <summary>
        /// Names of the tier child groups Tent creates; index 0 gets beam poles and hides, 1 gets
        /// bands, 2 gets rune stones.
        /// </summary>
        internal static readonly string[] TierGroups = { "MP_CampTier2", "MP_CampTier3", "MP_CampTier4" };

        /// <summary>
        /// Prefabs that parts are borrowed from; when one is missing its part is simply left out,
        /// because Grab and FirstMaterial return null.
        /// </summary>
        internal const string CanvasSource = "Morkhalla_Bedroll1";
        internal const string RollSource = "Morkhalla_Bedroll2";
        internal const string BeamSource = "darkwood_beam";
        internal const string PoleSource = "wood_pole";
        internal const string StakeSource = "piece_sharpstakes";
        internal const string RopeSource = "Karve";
        internal const string RugSource = "rug_deer";
        internal const string PatchSource = "rug_hare";
        internal const string RuneSource = "guard_stone";
        internal const string ChestSource = "piece_chest";
        internal const string AnvilSource = "forge_ext2";

        /// <summary>
        /// Sub-rectangle of the canvas texture that Uv maps wall and roof coordinates into: u from
        /// 0.04 to 0.96, v from 0.04 to 0.46.
        /// </summary>
        private static readonly Vector2 WallU = new Vector2(0.04f, 0.96f);
        private static readonly Vector2 WallV = new Vector2(0.04f, 0.46f);
        /// <summary>
        /// Rope line width; it stays 0.03 until FindRope reads one from the rope prefab and then
        /// lies within 0.015..0.05.
        /// </summary>
        private static float _ropeWide = 0.030f;

        /// <summary>
        /// Collects unshared triangles: each triangle gets its own three vertices, so
        /// RecalculateNormals yields flat faceted shading and the two faces of a two-sided triangle
        /// get opposite normals.
        /// </summary>
        private sealed class MeshMaker
        {
            private readonly string _name;
            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();

            internal MeshMaker(string name)
            {
                _name = name;
            }

            /// <summary>
            /// Swaps b and c when the edge cross product points away from outward, so the stored
            /// winding always faces the hint direction; twoSided then adds the same triangle
            /// reversed. A hint only needs the right side, not an exact normal.
            /// </summary>
            internal void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc, Vector3 outward, bool twoSided)
            {
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0f)
                {
                    Vector3 td = b; b = c; c = td;
                    Vector2 tu = ub; ub = uc; uc = tu;
                }
                Put(a, b, c, ua, ub, uc);
                if (twoSided)
                {
                    Put(a, c, b, ua, uc, ub);
                }
            }

            /// <summary>
            /// Splits the quad along the a-c diagonal, so the four points must be given in order
            /// around the quad.
            /// </summary>
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 outward, bool twoSided)
            {
                Tri(a, b, c, ua, ub, uc, outward, twoSided);
                Tri(a, c, d, ua, uc, ud, outward, twoSided);
            }

            /// <summary>
            /// Appends positions and UVs in lockstep; the indices continue from the current vertex
            /// count.
            /// </summary>
            private void Put(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
            {
                int i = _v.Count;
                _v.Add(a); _v.Add(b); _v.Add(c);
                _uv.Add(ua); _uv.Add(ub); _uv.Add(uc);
                _t.Add(i); _t.Add(i + 1); _t.Add(i + 2);
            }

            internal Mesh Make()
            {
                Mesh mesh = new Mesh { name = _name };
                mesh.SetVertices(_v);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_t, 0);
                mesh.RecalculateNormals();
                // Tangents are computed from the UVs and normals, so they must come after SetUVs
                // and RecalculateNormals.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Shared by all tents and filled lazily; _rope is set only by FindRope.
        /// </summary>
        private static Material _canvas;
        private static Material _rope;

        /// <summary>
        /// Falls back to the rug prefab's first material when the canvas prefab yields none. A null
        /// result is not kept, so the lookup runs again on the next access.
        /// </summary>
        internal static Material Canvas
        {
            get
            {
                if (_canvas == null)
                {
                    _canvas = FirstMaterial(CanvasSource) ?? FirstMaterial(RugSource);
                }
                return _canvas;
            }
        }

        /// <summary>
        /// Hangs an MP_CampLook child under tent that holds the canvas meshes and props, wires them
        /// into an LODGroup, then adds colliders directly under tent. The full list gets the LOD0
        /// canvas, the frame and every prop and tier group; mid gets the LOD1 canvas and the frame;
        /// far gets only the LOD2 canvas.
        /// </summary>
        internal static void Tent(GameObject tent)
        {
            GameObject look = new GameObject("MP_CampLook");
            look.layer = tent.layer;
            look.transform.SetParent(tent.transform, false);

            List<Renderer> full = new List<Renderer>();
            List<Renderer> mid = new List<Renderer>();
            List<Renderer> far = new List<Renderer>();

            // Each call builds new meshes, so every tent owns its own three canvas meshes.
            Renderer canvas0 = CanvasRenderer(look.transform, "MP_CampCanvas0", Canvas0());
            Renderer canvas1 = CanvasRenderer(look.transform, "MP_CampCanvas1", Canvas1());
            Renderer canvas2 = CanvasRenderer(look.transform, "MP_CampCanvas2", Canvas2());
            Add(full, canvas0);
            Add(mid, canvas1);
            Add(far, canvas2);

            Transform frame = new GameObject("MP_CampFrame").transform;
            frame.SetParent(look.transform, false);
            Trims(frame);

            Transform props = new GameObject("MP_CampProps").transform;
            props.SetParent(look.transform, false);
            Poles(props, PoleSource, 0.07f);
            Roll(props);
            Ropes(props);

            Transform tier2 = Group(look.transform, TierGroups[0]);
            Poles(tier2, BeamSource, 0.11f);
            Hides(tier2);

            Transform tier3 = Group(look.transform, TierGroups[1]);
            Bands(tier3);

            Transform tier4 = Group(look.transform, TierGroups[2]);
            Runes(tier4);

            // Collection runs after every part is built so GetComponentsInChildren finds them,
            // inactive ones included; frame trims stay visible at mid range while props and tier
            // details drop out after LOD0.
            foreach (Renderer r in frame.GetComponentsInChildren<Renderer>(true))
            {
                Add(full, r);
                Add(mid, r);
            }
            Transform[] outer = { props, tier2, tier3, tier4 };
            foreach (Transform t in outer)
            {
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    Add(full, r);
                }
            }

            // Thresholds are fractions of screen height and must fall from level to level: full
            // above 0.30, mid down to 0.10, far down to 0.018, and culled below that.
            LODGroup group = look.AddComponent<LODGroup>();
            group.SetLODs(new LOD[]
            {
                new LOD(0.30f, full.ToArray()),
                new LOD(0.10f, mid.ToArray()),
                new LOD(0.018f, far.ToArray())
            });
            group.RecalculateBounds();

            Solid(tent);
        }

        /// <summary>
        /// Skips null, which Grab and Beam return when nothing is built, and keeps each renderer
        /// once per list, since frame renderers go into two lists.
        /// </summary>
        private static void Add(List<Renderer> list, Renderer r)
        {
            if (r != null && !list.Contains(r))
            {
                list.Add(r);
            }
        }

        private static Transform Group(Transform parent, string name)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            return g.transform;
        }

        /// <summary>
        /// Maps a corner index to a point: 0 gives (-wide, y, +deep) front-left, 1 front-right, 2
        /// (+wide, y, -deep) back-right, and 3 or any other value back-left. Walking 0..3 goes
        /// round the rectangle.
        /// </summary>
        internal static Vector3 Corner(int i, float wide, float deep, float y)
        {
            float s = i == 1 || i == 2 ? 1f : -1f;
            float d = i == 0 || i == 1 ? 1f : -1f;
            return new Vector3(s * wide, y, d * deep);
        }

        /// <summary>
        /// Keeps the renderer's default material when Canvas is null.
        /// </summary>
        private static Renderer CanvasRenderer(Transform parent, string name, Mesh mesh)
        {
            GameObject g = new GameObject(name) { layer = parent.gameObject.layer };
            g.transform.SetParent(parent, false);
            MeshFilter filter = g.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer r = g.AddComponent<MeshRenderer>();
            Material canvas = Canvas;
            if (canvas != null)
            {
                r.sharedMaterial = canvas;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = true;
            return r;
        }

        /// <summary>
        /// Clamps both inputs to 0..1 and maps them into the WallU/WallV rectangle; for example,
        /// across 0.5 and up 1 give (0.5, 0.46).
        /// </summary>
        private static Vector2 Uv(float across, float up)
        {
            return new Vector2(
                Mathf.Lerp(WallU.x, WallU.y, Mathf.Clamp01(across)),
                Mathf.Lerp(WallV.x, WallV.y, Mathf.Clamp01(up)));
        }

        /// <summary>
        /// Outward direction of each wall: 0 front (+z, door side), 1 right (+x), 2 back, 3 left;
        /// any other value counts as left.
        /// </summary>
        private static Vector3 Out(int side)
        {
            switch (side)
            {
                case 0: return Vector3.forward;
                case 1: return Vector3.right;
                case 2: return Vector3.back;
                default: return Vector3.left;
            }
        }

        /// <summary>
        /// Adds one wall strip on a side, between positions from and to measured along Cross(up,
        /// outward), which is +x on the front and -z on the right side. The strip runs from the
        /// floor, or from Skirt, up to Eave. With skirt set, a second sloped quad runs from the
        /// Skirt line down to a ground line pushed outward.
        /// </summary>
        private static void WallPanel(MeshMaker mm, int side, float from, float to, bool skirt, bool twoSided)
        {
            Vector3 outward = Out(side);
            Vector3 along = Vector3.Cross(Vector3.up, outward);
            float reach = (side == 0 || side == 2) ? HalfDeep : HalfWide;
            float across = (side == 0 || side == 2) ? HalfWide : HalfDeep;
            Vector3 face = outward * reach;
            float bottom = skirt ? Skirt : 0f;

            Vector3 a = face + along * from + Vector3.up * bottom;
            Vector3 b = face + along * from + Vector3.up * Eave;
            Vector3 c = face + along * to + Vector3.up * Eave;
            Vector3 d = face + along * to + Vector3.up * bottom;

            // Positions become 0..1 texture u across the full wall; for example, front from -1.55
            // gives 0 and -0.52 gives 1.03 / 3.1 ≈ 0.33, so the two door-side panels share one
            // continuous texture.
            float i0 = (from + across) / (2f * across);
            float i1 = (to + across) / (2f * across);
            // Texture v of the skirt line, Skirt over the wall height, so the skirt quad takes the
            // bottom of the texture band.
            float tLow = skirt ? Skirt / 1.95f : 0f;

            mm.Quad(a, b, c, d, Uv(i0, tLow), Uv(i0, 1f), Uv(i1, 1f), Uv(i1, tLow), outward, twoSided);

            if (!skirt)
            {
                return;
            }

            // An end counts as a corner when it lies within 0.01 of the wall's half extent; door
            // edges at ±0.52 are not corners.
            bool endA = Mathf.Abs(Mathf.Abs(from) - across) < 0.01f;
            bool endB = Mathf.Abs(Mathf.Abs(to) - across) < 0.01f;
            // Ground points of the skirt at y 0: at corners they move 0.256 outward and 0.256
            // further along so neighbouring skirts meet on the diagonal, elsewhere only 0.14
            // outward.
            Vector3 a0 = face + outward * (endA ? CornerFlare * 0.8f : Overhang) + along * (from + (endA ? Mathf.Sign(from) * CornerFlare * 0.8f : 0f));
            Vector3 b0 = face + outward * (endB ? CornerFlare * 0.8f : Overhang) + along * (to + (endB ? Mathf.Sign(to) * CornerFlare * 0.8f : 0f));
            // The hint tilted upward keeps the sloped skirt facing out.
            mm.Quad(a0, a, d, b0, Uv(i0, 0f), Uv(i0, tLow), Uv(i1, tLow), Uv(i1, 0f), outward + Vector3.up * 0.3f, twoSided);
        }

        /// <summary>
        /// One triangle per side runs from two eave corners to the apex; the base corners sit at
        /// (±1.69, 1.89, ±1.74), 0.06 under the wall top.
        /// </summary>
        private static void Roof(MeshMaker mm, bool twoSided)
        {
            Vector3 apex = new Vector3(0f, Apex, 0f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 outward = Out(i);
                Vector3 a = Corner(EaveCorner(i, true), HalfWide + Flare, HalfDeep + Overhang, Eave - 0.06f);
                Vector3 b = Corner(EaveCorner(i, false), HalfWide + Flare, HalfDeep + Overhang, Eave - 0.06f);
                mm.Tri(a, b, apex, Uv(0f, 0f), Uv(1f, 0f), Uv(0.5f, 1f), outward + Vector3.up, twoSided);
            }
        }

        /// <summary>
        /// Gives each side its two eave corners in Corner's numbering: side 0 uses 0 and 1, and
        /// side 3 wraps to 3 and 0.
        /// </summary>
        private static int EaveCorner(int side, bool first)
        {
            switch (side)
            {
                case 0: return first ? 0 : 1;
                case 1: return first ? 1 : 2;
                case 2: return first ? 2 : 3;
                default: return first ? 3 : 0;
            }
        }

        /// <summary>
        /// Nearest detail: skirted, two-sided walls with a door gap and a two-sided roof.
        /// </summary>
        internal static Mesh Canvas0()
        {
            MeshMaker m = new MeshMaker("MP_CampCanvas_LOD0");
            WallPanel(m, 0, -HalfWide, -DoorHalf, true, true);
            WallPanel(m, 0, DoorHalf, HalfWide, true, true);
            WallPanel(m, 1, -HalfDeep, HalfDeep, true, true);
            WallPanel(m, 2, -HalfWide, HalfWide, true, true);
            WallPanel(m, 3, -HalfDeep, HalfDeep, true, true);
            Roof(m, true);
            return m.Make();
        }

        /// <summary>
        /// Middle detail: the same door gap, no skirts, and single-sided faces.
        /// </summary>
        internal static Mesh Canvas1()
        {
            MeshMaker m = new MeshMaker("MP_CampCanvas_LOD1");
            WallPanel(m, 0, -HalfWide, -DoorHalf, false, false);
            WallPanel(m, 0, DoorHalf, HalfWide, false, false);
            WallPanel(m, 1, -HalfDeep, HalfDeep, false, false);
            WallPanel(m, 2, -HalfWide, HalfWide, false, false);
            WallPanel(m, 3, -HalfDeep, HalfDeep, false, false);
            Roof(m, false);
            return m.Make();
        }

        /// <summary>
        /// Far detail: the front wall is one full panel with no door gap.
        /// </summary>
        internal static Mesh Canvas2()
        {
            MeshMaker m = new MeshMaker("MP_CampCanvas_LOD2");
            WallPanel(m, 0, -HalfWide, HalfWide, false, false);
            WallPanel(m, 1, -HalfDeep, HalfDeep, false, false);
            WallPanel(m, 2, -HalfWide, HalfWide, false, false);
            WallPanel(m, 3, -HalfDeep, HalfDeep, false, false);
            Roof(m, false);
            return m.Make();
        }

        /// <summary>
        /// Returns 0 for null, otherwise the index count over all submeshes divided by three.
        /// </summary>
        internal static int Triangles(Mesh mesh)
        {
            return mesh == null ? 0 : mesh.triangles.Length / 3;
        }

        /// <summary>
        /// Adds collision: one object on the piece layer with five box colliders for the walls,
        /// leaving the door gap open, and one with a convex mesh collider shaped like the roof
        /// pyramid. Box centres sit at half wall height, so each box spans 0..Eave.
        /// </summary>
        private static void Solid(GameObject tent)
        {
            int layer = LayerMask.NameToLayer("piece");
            GameObject walls = new GameObject("MP_CampWalls") { layer = layer };
            walls.transform.SetParent(tent.transform, false);

            float thick = 0.08f;
            Box(walls, new Vector3(0f, Eave * 0.5f, -HalfDeep), new Vector3(HalfWide * 2f, Eave, thick));
            Box(walls, new Vector3(-HalfWide, Eave * 0.5f, 0f), new Vector3(thick, Eave, HalfDeep * 2f));
            Box(walls, new Vector3(HalfWide, Eave * 0.5f, 0f), new Vector3(thick, Eave, HalfDeep * 2f));

            // Each front piece beside the door is 1.03 wide and centred at ±1.035, so it reaches
            // from the door edge to the corner.
            float side = HalfWide - DoorHalf;
            Box(walls, new Vector3(-(DoorHalf + side * 0.5f), Eave * 0.5f, HalfDeep), new Vector3(side, Eave, thick));
            Box(walls, new Vector3(DoorHalf + side * 0.5f, Eave * 0.5f, HalfDeep), new Vector3(side, Eave, thick));

            GameObject roof = new GameObject("MP_CampRoof");
            roof.layer = layer;
            roof.transform.SetParent(tent.transform, false);
            Mesh top = new Mesh { name = "MP_CampRoofHull" };
            float reach = HalfWide + Flare;
            float over = HalfDeep + Overhang;
            float eave = Eave - 0.06f;
            top.vertices = new Vector3[]
            {
                new Vector3(-reach, eave, over),
                new Vector3(reach, eave, over),
                new Vector3(reach, eave, -over),
                new Vector3(-reach, eave, -over),
                new Vector3(0f, Apex, 0f)
            };
            // Four sloped faces meet at the apex (index 4), and two triangles close the base.
            top.triangles = new int[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0, 0, 1, 2, 0, 2, 3 };
            top.RecalculateBounds();
            MeshCollider mc = roof.AddComponent<MeshCollider>();
            mc.sharedMesh = top;
            mc.convex = true;
        }

        /// <summary>
        /// Every box shares holder's transform; only centre and size differ.
        /// </summary>
        private static void Box(GameObject holder, Vector3 center, Vector3 size)
        {
            BoxCollider box = holder.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        /// <summary>
        /// Copies the visible mesh renderers of a prefab, or of its named child, into a new object
        /// called label under parent. The copies keep their layout relative to that source, but not
        /// the source's own transform. Only meshes, materials and shadow flags are copied, not
        /// colliders or other components. Returns null when the prefab or child is missing or no
        /// renderer passes the filters.
        /// </summary>
        internal static Transform Grab(Transform parent, string prefab, string child, string label)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefab);
            if (source == null)
            {
                Plugin.Log.LogDebug("The camp has no " + prefab + " to build with, that part is left out.");
                return null;
            }
            // A null child means the whole prefab; otherwise Find supplies the first match outside
            // spare branches.
            Transform from = child == null ? source.transform : Find(source.transform, child);
            if (from == null)
            {
                return null;
            }

            // Collects renderers that appear in a lower level of some LODGroup under the prefab
            // but not in that group's LOD0, so the copy keeps one detail level.
            HashSet<Renderer> minor = new HashSet<Renderer>();
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (r != null && Array.IndexOf(lods[0].renderers, r) < 0) minor.Add(r);
                    }
                }
            }

            GameObject home = new GameObject(label);
            home.layer = parent.gameObject.layer;
            home.transform.SetParent(parent, false);

            int kept = 0;
            // Skips, in order, renderers that are lower-LOD only, disabled or meshless, under an
            // inactive object below from, flagged by Backpack.Snowy, or inside a spare-named
            // branch.
            foreach (MeshRenderer r in from.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (minor.Contains(r))
                {
                    continue;
                }
                if (!r.enabled || filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                if (!Shown(r.transform, from))
                {
                    continue;
                }
                if (Backpack.Snowy(r.gameObject, r))
                {
                    continue;
                }
                if (Spare(r.transform, from))
                {
                    continue;
                }

                GameObject piece = new GameObject("part") { layer = home.layer };
                piece.transform.SetParent(home.transform, false);
                // Transform from the renderer into from's space, split into position, rotation and
                // scale for the copy.
                Matrix4x4 m = from.worldToLocalMatrix * r.transform.localToWorldMatrix;
                piece.transform.localPosition = m.GetColumn(3);
                piece.transform.localRotation = m.rotation;
                piece.transform.localScale = m.lossyScale;
                MeshFilter pf = piece.AddComponent<MeshFilter>();
                pf.sharedMesh = filter.sharedMesh;
                MeshRenderer pr = piece.AddComponent<MeshRenderer>();
                pr.sharedMaterials = r.sharedMaterials;
                pr.shadowCastingMode = r.shadowCastingMode;
                pr.receiveShadows = r.receiveShadows;
                kept++;
            }

            // Destroys the empty holder immediately, so callers get null and can try another
            // source without leaving a stray object.
            if (kept == 0)
            {
                Object.DestroyImmediate(home);
                return null;
            }
            return home.transform;
        }

        /// <summary>
        /// True when every object from at up to, but not including, root is itself active; root's
        /// own state and anything above it are not checked.
        /// </summary>
        private static bool Shown(Transform at, Transform root)
        {
            while (at != null && at != root)
            {
                if (!at.gameObject.activeSelf)
                {
                    return false;
                }
                at = at.parent;
            }
            return true;
        }

        /// <summary>
        /// True when at, or an ancestor below root, has a name containing Worn, Broken, estruction
        /// or lod1, or equal to low, ignoring case; root itself is not tested.
        /// </summary>
        private static bool Spare(Transform at, Transform root)
        {
            while (at != null && at != root)
            {
                string name = at.name;
                if (name.IndexOf("Worn", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Broken", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("estruction", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.Equals("low", StringComparison.OrdinalIgnoreCase)
                    || name.IndexOf("lod1", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                at = at.parent;
            }
            return false;
        }

        /// <summary>
        /// Searches root and every descendant, inactive ones included, and returns the first exact,
        /// case-sensitive name match that is not inside a spare branch, or null.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name && !Spare(t, root))
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Fit, Beam, Lie and Bundle multiply this bounds' centre and size by the scale they set,
        /// so they treat it as made's unscaled local bounds.
        /// </summary>
        internal static Bounds Measure(Transform made)
        {
            return PaintTable.Shown(made.gameObject, made);
        }

        /// <summary>
        /// Scales made so its bounds match size on each axis given a positive value, turns it by
        /// turn, and sets the bottom centre of its bounds on foot. Axes with size 0 keep scale 1.
        /// With keepRatio the smallest requested factor applies to all three axes; for example,
        /// bounds 1.7 wide fitted to 0.85 give 0.5 everywhere. A null input returns null, so
        /// callers can pass Grab's result straight in.
        /// </summary>
        internal static Transform Fit(Transform made, Vector3 size, Vector3 foot, Quaternion turn, bool keepRatio)
        {
            if (made == null)
            {
                return null;
            }
            Bounds b = Measure(made);
            Vector3 want = new Vector3(Scale(size.x, b.size.x), Scale(size.y, b.size.y), Scale(size.z, b.size.z));
            if (keepRatio)
            {
                float r = float.MaxValue;
                if (size.x > 0f) r = Mathf.Min(r, want.x);
                if (size.y > 0f) r = Mathf.Min(r, want.y);
                if (size.z > 0f) r = Mathf.Min(r, want.z);
                // When no axis was requested, the size is left alone.
                if (r == float.MaxValue) r = 1f;
                want = Vector3.one * r;
            }
            made.localScale = want;
            made.localRotation = turn;
            // Subtracts the rotated, scaled bottom centre so that point, not the object's origin,
            // lands on foot.
            made.localPosition = foot - turn * Vector3.Scale(new Vector3(b.center.x, b.min.y, b.center.z), want);
            return made;
        }

        /// <summary>
        /// Returns the factor that turns have into want, held within 0.005..50; for example, want
        /// 0.6 and have 1.2 give 0.5. It returns 1 for a non-positive target or a near-zero extent,
        /// which is how callers mark axes to leave alone.
        /// </summary>
        private static float Scale(float want, float have)
        {
            if (want <= 0f || have < 0.0001f)
            {
                return 1f;
            }
            return Mathf.Clamp(want / have, 0.005f, 50f);
        }

        /// <summary>
        /// Stretches a copy of source between from and to. Its longest bounds axis, with ties
        /// favouring x and then y, is scaled to the distance and the other two axes to thick; that
        /// axis is then turned onto the from-to direction and the bounds centre set on the
        /// midpoint. For example, a 0.2 x 4 x 0.2 pole spanning 2.03 gets a y scale of about 0.51
        /// and x, z 0.35 for thick 0.07, so thick is a full width.
        /// </summary>
        internal static Transform Beam(Transform parent, string source, Vector3 from, Vector3 to, float thick, string label)
        {
            Transform made = Grab(parent, source, null, label);
            if (made == null)
            {
                return null;
            }
            Bounds b = Measure(made);
            Vector3 axis = Vector3.right;
            float along = b.size.x;
            if (b.size.y > along)
            {
                axis = Vector3.up;
                along = b.size.y;
            }
            if (b.size.z > along)
            {
                axis = Vector3.forward;
                along = b.size.z;
            }
            float length = Vector3.Distance(from, to);
            Vector3 scale = new Vector3(
                axis == Vector3.right ? Scale(length, b.size.x) : Scale(thick, b.size.x),
                axis == Vector3.up ? Scale(length, b.size.y) : Scale(thick, b.size.y),
                axis == Vector3.forward ? Scale(length, b.size.z) : Scale(thick, b.size.z));
            Quaternion turn = Quaternion.FromToRotation(axis, (to - from).normalized);
            made.localScale = scale;
            made.localRotation = turn;
            made.localPosition = (from + to) * 0.5f - turn * Vector3.Scale(b.center, scale);
            return made;
        }

        /// <summary>
        /// Outlines the tent with beams: a rectangle at the roof edge, four hips to just above the
        /// apex, a hem 0.03 outside the walls at skirt height that breaks at the door, two door
        /// posts and a short finial.
        /// </summary>
        private static void Trims(Transform frame)
        {
            float top = Eave - 0.04f;
            float reach = HalfWide + Flare;
            float over = HalfDeep + Overhang;
            for (int i = 0; i < 4; i++)
            {
                // (i + 1) % 4 wraps, so i = 3 joins back to corner 0.
                Vector3 a = Corner(i, reach, over, top);
                Vector3 b = Corner((i + 1) % 4, reach, over, top);
                Beam(frame, BeamSource, a, b, 0.09f, "MP_CampEaveTrim");
                Beam(frame, BeamSource, a, new Vector3(0f, Apex + 0.02f, 0f), 0.07f, "MP_CampHipTrim");

                Vector3 c = Corner(i, HalfWide + 0.03f, HalfDeep + 0.03f, Skirt);
                Vector3 d = Corner((i + 1) % 4, HalfWide + 0.03f, HalfDeep + 0.03f, Skirt);
                if (i == 0)
                {
                    Beam(frame, BeamSource, c, new Vector3(-DoorHalf, Skirt, HalfDeep + 0.03f), 0.07f, "MP_CampHemTrim");
                    Beam(frame, BeamSource, new Vector3(DoorHalf, Skirt, HalfDeep + 0.03f), d, 0.07f, "MP_CampHemTrim");
                }
                else
                {
                    Beam(frame, BeamSource, c, d, 0.07f, "MP_CampHemTrim");
                }
            }
            Beam(frame, BeamSource, new Vector3(-DoorHalf, 0f, HalfDeep + 0.05f), new Vector3(-DoorHalf, Eave, HalfDeep + 0.05f), 0.08f, "MP_CampDoorPost");
            Beam(frame, BeamSource, new Vector3(DoorHalf, 0f, HalfDeep + 0.05f), new Vector3(DoorHalf, Eave, HalfDeep + 0.05f), 0.08f, "MP_CampDoorPost");
            Beam(frame, PoleSource, new Vector3(0f, Apex - 0.05f, 0f), new Vector3(0f, Apex + 0.32f, 0f), 0.09f, "MP_CampFinial");
        }

        /// <summary>
        /// Builds four upright corner poles from y -0.05 to 0.08 above the eave, 0.06 outside each
        /// corner. Tent calls this twice, with different sources and widths, at the same spots.
        /// </summary>
        private static void Poles(Transform parent, string source, float thick)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector3 foot = Corner(i, HalfWide + 0.06f, HalfDeep + 0.06f, -0.05f);
                Vector3 tip = Corner(i, HalfWide + 0.06f, HalfDeep + 0.06f, Eave + 0.08f);
                Beam(parent, source, foot, tip, thick, "MP_CampPole");
            }
        }

        /// <summary>
        /// Lays a door roll 1.3 long across x above the door, taken from the roll prefab's high
        /// child or else the whole prefab. Two short upright straps go at x ±0.39 in front of it.
        /// </summary>
        private static void Roll(Transform parent)
        {
            Transform bundle = Grab(parent, RollSource, "high", "MP_CampDoorRoll") ?? Grab(parent, RollSource, null, "MP_CampDoorRoll");
            if (bundle != null)
            {
                Lie(bundle, DoorHalf * 2f + 0.26f, new Vector3(0f, Eave - 0.18f, HalfDeep + 0.26f), true);
            }
            for (int i = -1; i <= 1; i += 2)
            {
                float x = i * DoorHalf * 0.75f;
                Beam(parent, BeamSource, new Vector3(x, Eave - 0.22f, HalfDeep + 0.45f), new Vector3(x, Eave + 0.2f, HalfDeep + 0.45f), 0.05f, "MP_CampStrap");
            }
        }

        /// <summary>
        /// Lays made flat with a uniform scale that makes its longer horizontal extent equal
        /// length, and puts its bottom centre on foot. It yaws 90 degrees when that extent is not
        /// on the wanted axis (x when acrossX, else z). For example, bounds 1 x 2.5 with acrossX
        /// false keep identity and scale by 0.8 for length 2.
        /// </summary>
        internal static void Lie(Transform made, float length, Vector3 foot, bool acrossX)
        {
            Bounds b = Measure(made);
            Quaternion turn = (b.size.x >= b.size.z) == acrossX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
            float sc = Scale(length, Mathf.Max(b.size.x, b.size.z));
            made.localScale = Vector3.one * sc;
            made.localRotation = turn;
            made.localPosition = foot - turn * Vector3.Scale(new Vector3(b.center.x, b.min.y, b.center.z), made.localScale);
        }

        /// <summary>
        /// At each corner, adds a guy rope from the roof-edge corner to a stake 1.05 beyond the
        /// walls, plus a peg stake 0.288 out. With a rope material the rope is a LineRenderer
        /// ending 0.18 above the stake point; without one, a thin pole beam is used instead.
        /// </summary>
        private static void Ropes(Transform parent)
        {
            FindRope();
            for (int i = 0; i < 4; i++)
            {
                Vector3 anchor = Corner(i, HalfWide + Flare, HalfDeep + Overhang, Eave - 0.08f);
                Vector3 pin = Corner(i, HalfWide + 1.05f, HalfDeep + 1.05f, 0.05f);
                Stake(parent, pin);

                if (_rope != null)
                {
                    GameObject line = new GameObject("MP_CampRope") { layer = parent.gameObject.layer };
                    line.transform.SetParent(parent, false);
                    LineRenderer l = line.AddComponent<LineRenderer>();
                    // Local space keeps the line's two points fixed relative to the tent when it
                    // moves or turns.
                    l.useWorldSpace = false;
                    l.positionCount = 2;
                    l.SetPosition(0, anchor);
                    l.SetPosition(1, pin + Vector3.up * 0.18f);
                    l.sharedMaterial = _rope;
                    l.widthMultiplier = _ropeWide;
                    l.textureMode = LineTextureMode.Tile;
                    l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    l.receiveShadows = true;
                }
                else
                {
                    Beam(parent, PoleSource, anchor, pin + Vector3.up * 0.18f, 0.025f, "MP_CampRope");
                }

                Vector3 peg = Corner(i, HalfWide + 0.288f, HalfDeep + 0.288f, 0.02f);
                Stake(parent, peg);
            }
        }

        /// <summary>
        /// Takes the first LineRenderer with a material anywhere under the rope prefab. Its width
        /// is the multiplier times the width curve at 0 (or 1 if the curve has no keys), clamped to
        /// 0.015..0.05. Once a material is found it is kept; while none is found, every call
        /// searches again.
        /// </summary>
        private static void FindRope()
        {
            if (_rope != null)
            {
                return;
            }
            GameObject karve = PrefabManager.Instance.GetPrefab(RopeSource);
            if (karve == null)
            {
                return;
            }
            foreach (LineRenderer l in karve.GetComponentsInChildren<LineRenderer>(true))
            {
                if (l != null && l.sharedMaterial != null)
                {
                    _rope = l.sharedMaterial;
                    _ropeWide = Mathf.Clamp(l.widthMultiplier * (l.widthCurve != null && l.widthCurve.length > 0 ? l.widthCurve.Evaluate(0f) : 1f), 0.015f, 0.050f);
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the stake prefab's child named Stake, sizes it to 0.07 x 0.55 x 0.07 and sinks
        /// its foot 0.22 below at. Adding 0.35 of the outward horizontal direction to up tilts the
        /// top about 19 degrees away from the tent centre.
        /// </summary>
        private static void Stake(Transform parent, Vector3 at)
        {
            Transform made = Grab(parent, StakeSource, "Stake", "MP_CampStake");
            if (made == null)
            {
                return;
            }
            // When at lies on the vertical axis, normalized gives zero and the stake stands
            // upright.
            Vector3 lean = new Vector3(at.x, 0f, at.z).normalized;
            Quaternion turn = Quaternion.FromToRotation(Vector3.up, (Vector3.up + lean * 0.35f).normalized);
            Fit(made, new Vector3(0.07f, 0.55f, 0.07f), at + Vector3.down * 0.22f, turn, false);
        }

        /// <summary>
        /// Tier 2 hides: a floor hide stretched to 2.17 x 2.4 just above the floor and shifted 0.1
        /// toward the back, plus two small hides stood against the side walls.
        /// </summary>
        private static void Hides(Transform parent)
        {
            Fit(Grab(parent, RugSource, null, "MP_CampFloorHide"), new Vector3(HalfWide * 1.4f, 0.04f, HalfDeep * 1.5f),
                new Vector3(0f, 0.01f, -0.10f), Quaternion.identity, false);

            for (int i = -1; i <= 1; i += 2)
            {
                Transform made = Grab(parent, PatchSource, null, "MP_CampWallHide");
                if (made == null)
                {
                    continue;
                }
                // Applies the 90 degree yaw first, then a ±90 degree roll about z, so the flat
                // hide stands on edge.
                Quaternion flat = Quaternion.Euler(0f, 0f, i * 90f) * Quaternion.Euler(0f, 90f, 0f);
                // Sizes the hide unrotated, with a uniform scale that makes the larger of its x
                // and z extents 0.9.
                Fit(made, new Vector3(0.9f, 0f, 0.9f), Vector3.zero, Quaternion.identity, true);
                made.localRotation = flat;
                Bounds b = Measure(made);
                Vector3 c = flat * Vector3.Scale(b.center, made.localScale);
                // Centres the rotated bounds at x ±1.6 and about 1.13 high, instead of using Fit's
                // bottom-centre rule.
                made.localPosition = new Vector3(i * (HalfWide + 0.05f), Eave * 0.58f, 0f) - c;
            }
        }

        /// <summary>
        /// Tier 3: a belt of beams at 55% of wall height (about 1.07), 0.07 outside the walls,
        /// broken at the door on the front.
        /// </summary>
        private static void Bands(Transform parent)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = Corner(i, HalfWide + 0.07f, HalfDeep + 0.07f, Eave * 0.55f);
                Vector3 b = Corner((i + 1) % 4, HalfWide + 0.07f, HalfDeep + 0.07f, Eave * 0.55f);
                if (i == 0)
                {
                    Beam(parent, BeamSource, a, new Vector3(-DoorHalf, Eave * 0.55f, HalfDeep + 0.07f), 0.06f, "MP_CampBand");
                    Beam(parent, BeamSource, new Vector3(DoorHalf, Eave * 0.55f, HalfDeep + 0.07f), b, 0.06f, "MP_CampBand");
                }
                else
                {
                    Beam(parent, BeamSource, a, b, 0.06f, "MP_CampBand");
                }
            }
        }

        /// <summary>
        /// Tier 4: two rune stones scaled to 0.6 tall, set at x ±0.97 and z 1.95 in front of the
        /// door wall, each turned 180 degrees ±12, then dimmed.
        /// </summary>
        private static void Runes(Transform parent)
        {
            for (int i = -1; i <= 1; i += 2)
            {
                Transform made = Grab(parent, RuneSource, null, "MP_CampRuneStone");
                if (made == null)
                {
                    continue;
                }
                Fit(made, new Vector3(0f, 0.6f, 0f), new Vector3(i * (DoorHalf + 0.45f), 0f, Eave), Quaternion.Euler(0f, 180f + i * 12f, 0f), true);
                Calm(made);
            }
        }

        /// <summary>
        /// Replaces every material on every renderer under t with its dimmed copy; materials
        /// without emission stay as they are.
        /// </summary>
        internal static void Calm(Transform t)
        {
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = Dim(mats[i]);
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Static cache from source material to its dimmed copy, so every tent reuses one copy per
        /// source.
        /// </summary>
        private static readonly Dictionary<Material, Material> Dimmed = new Dictionary<Material, Material>();

        /// <summary>
        /// Copies the material and scales its emission so the strongest channel is at most 0.25;
        /// for example, (2, 1, 0.5) becomes (0.25, 0.125, 0.0625), and alpha is scaled by the same
        /// factor. A weaker emission is copied unchanged but still cached.
        /// </summary>
        private static Material Dim(Material m)
        {
            if (m == null || !m.HasProperty("_EmissionColor"))
            {
                return m;
            }
            if (Dimmed.TryGetValue(m, out Material done))
            {
                return done;
            }
            Material copy = new Material(m) { name = m.name + "_MPCampCalm" };
            Color light = m.GetColor("_EmissionColor");
            float strongest = Mathf.Max(light.r, Mathf.Max(light.g, light.b));
            if (strongest > 0.25f)
            {
                copy.SetColor("_EmissionColor", light * (0.25f / strongest));
            }
            Dimmed[m] = copy;
            return copy;
        }

        /// <summary>
        /// Returns the material of the first MeshRenderer under the prefab, inactive ones included,
        /// that has one and is not flagged by Backpack.Snowy; null when the prefab is missing or
        /// nothing qualifies.
        /// </summary>
        internal static Material FirstMaterial(string prefab)
        {
            GameObject item = PrefabManager.Instance.GetPrefab(prefab);
            if (item == null)
            {
                return null;
            }
            foreach (MeshRenderer r in item.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r != null && r.sharedMaterial != null && !Backpack.Snowy(r.gameObject, r))
                {
                    return r.sharedMaterial;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the bedroll look: a roll laid 2 along z, taken from the canvas prefab's high
        /// child, the whole prefab, or rug_fur, in that order. A pillow from the roll prefab is
        /// laid across x toward -z.
        /// </summary>
        internal static void Bedroll(GameObject bed)
        {
            GameObject look = new GameObject("MP_CampBedrollLook");
            look.layer = bed.layer;
            look.transform.SetParent(bed.transform, false);

            Transform roll = Grab(look.transform, CanvasSource, "high", "MP_CampBedroll") ?? Grab(look.transform, CanvasSource, null, "MP_CampBedroll");
            if (roll == null)
            {
                roll = Grab(look.transform, "rug_fur", null, "MP_CampBedroll");
            }
            if (roll != null)
            {
                Lie(roll, 2.0f, new Vector3(0f, 0.01f, 0f), false);
                Bounds b = Measure(roll);
                // Width after scaling; above 1.1 the roll is laid again shorter so its width
                // becomes 1.1. For example, bounds 1.5 x 2.0 first scale by 1.0 (width 1.5), then
                // length 1.467 and scale 0.733.
                float across = Mathf.Min(b.size.x, b.size.z) * roll.localScale.x;
                if (across > 1.1f) Lie(roll, 2.0f * 1.1f / across, new Vector3(0f, 0.01f, 0f), false);
            }
            Transform pillow = Grab(look.transform, RollSource, "high", "MP_CampPillow") ?? Grab(look.transform, RollSource, null, "MP_CampPillow");
            if (pillow != null)
            {
                Lie(pillow, 0.8f, new Vector3(0f, 0.05f, -0.82f), true);
            }
        }

        /// <summary>
        /// Stacks an anvil on a chest: the chest is scaled uniformly to 0.85 wide on the ground,
        /// and the anvil is fitted within 0.42 in x and z, set at the chest's scaled height and
        /// yawed 25 degrees. Without a chest, chestTop stays 0 and the anvil sits on the ground.
        /// </summary>
        internal static void Mend(GameObject mend)
        {
            GameObject look = new GameObject("MP_CampMendLook");
            look.layer = mend.layer;
            look.transform.SetParent(mend.transform, false);

            Transform chest = Grab(look.transform, ChestSource, null, "MP_CampMendChest");
            float chestTop = 0f;
            if (chest != null)
            {
                Fit(chest, new Vector3(0.85f, 0f, 0f), Vector3.zero, Quaternion.identity, true);
                chestTop = Measure(chest).size.y * chest.localScale.y;
            }
            // Uses the anvil prefab's child named new when present; Fit passes a null result
            // through.
            Fit(Grab(look.transform, AnvilSource, "new", "MP_CampMendAnvil") ?? Grab(look.transform, AnvilSource, null, "MP_CampMendAnvil"),
                new Vector3(0.42f, 0f, 0.42f), new Vector3(0.05f, chestTop, 0f), Quaternion.Euler(0f, 25f, 0f), true);
        }

        /// <summary>
        /// Replaces an item's look: hides all its renderers, then builds a roll scaled so its
        /// largest extent is 0.62, centred on the item's origin, with two upright straps. If no
        /// roll can be built, every renderer under item is turned back on and the empty holder
        /// destroyed.
        /// </summary>
        internal static void Bundle(GameObject item)
        {
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            GameObject look = new GameObject("MP_CampBundleModel");
            look.layer = item.layer;
            look.transform.SetParent(item.transform, false);
            Transform bundle = Grab(look.transform, RollSource, "high", "MP_CampBundleRoll") ?? Grab(look.transform, RollSource, null, "MP_CampBundleRoll");
            if (bundle == null)
            {
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                Object.DestroyImmediate(look);
                return;
            }
            Bounds b = Measure(bundle);
            float size = Scale(0.62f, Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)));
            bundle.localScale = Vector3.one * size;
            bundle.localPosition = -Vector3.Scale(b.center, bundle.localScale);

            for (int i = -1; i <= 1; i += 2)
            {
                // Straps sit 0.16 either side along the longer horizontal axis of the unscaled
                // bounds and span 1.1 times the larger other extent. For example, bounds 1.2 x 0.4
                // x 0.4 give a size of 0.517 and straps about 0.23 tall.
                bool along = b.size.x >= b.size.z;
                Vector3 a = along ? new Vector3(i * 0.16f, 0f, 0f) : new Vector3(0f, 0f, i * 0.16f);
                float half = Mathf.Max(b.size.y, along ? b.size.z : b.size.x) * size * 0.55f;
                Beam(look.transform, BeamSource, a + Vector3.down * half, a + Vector3.up * half, 0.035f, "MP_CampBundleStrap");
            }
        }
    }
}
