using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Generated shield visuals shared by every player; the meshes are built once and cached.
    /// </summary>
    internal static class BiflindiLooks
    {
        internal const string DomeName = "MP_BiflindiDome";
        internal const string QuartersName = "MP_BiflindiQuarters";

        internal const float Half = 0.455f;   // half the widest part
        internal const float Top = 0.735f;    // the shoulder, where the sides turn
        internal const float Shoulder = 0.28f; // where the turn takes the main curve
        internal const float Tip = -0.93f;    // the point, front
        internal const float BossZ = 0.02f;   // the boss sits a fist's width off the hilt
        internal const float Flange = 0.16f;
        internal const float Deep = 0.0075f;
        // The face the pattern is drawn on: the boss padded clear of the edges.
        internal const float FaceU0 = -0.47f, FaceU1 = 0.47f;
        internal const float FaceV0 = -0.95f, FaceV1 = 0.755f;
        internal const float FaceRegion = 0.62f;

        /// <summary>How wide the board is at a given height, 0 once it has left.</summary>
        internal static float Hw(float z)
        {
            // Outside the board from the shoulder up or the tip down; both ends give 0.
            if (z >= Top || z <= Tip) return 0f;
            if (z < Shoulder)
            {
                // Down the front it runs to a point, rounded.
                float u = (z - Tip) / (Shoulder - Tip);
                // u runs 0 at the tip to 1 at the shoulder; the 1.6 power rounds the point, giving
                // Half at the shoulder.
                return Half * (1f - Mathf.Pow(1f - u, 1.6f));
            }
            // Above the shoulder the outline is a half circle of radius Half, so it closes at
            // Shoulder + Half, near Top.
            float b = (z - Shoulder) / Half;
            return Half * Mathf.Sqrt(Mathf.Max(0f, 1f - b * b));
        }

        /// <summary>
        /// Depth at a point of the face. The middle of the face sits a touch deeper
        /// than its edge, which is the curve of the whole board.
        /// </summary>
        internal static float Face(float x, float z)
        {
            // Both terms are 0 at the edges of their ranges and deepest in the middle: -0.036 at x
            // 0, z -0.1.
            float u = x / Half;
            float v = (z + 0.1f) / 0.84f;
            return -0.03f * (1f - u * u) - 0.006f * (1f - v * v);
        }

        /// <summary>
        /// The pattern's own coordinates. x runs across, y 0 to 1 up the board.
        /// </summary>
        internal static UnityEngine.Vector2 FaceUv(float x, float z)
        {
            // x is squeezed into 0 to FaceRegion rather than 0 to 1.
            return new UnityEngine.Vector2(FaceRegion * (x - FaceU0) / (FaceU1 - FaceU0), (z - FaceV0) / (FaceV1 - FaceV0));
        }

        private static UnityEngine.Mesh _face;

        /// <summary>
        /// The face itself, as a triangle fan around the boss, generated from the
        /// board's outline and drawn from both sides.
        /// </summary>
        internal static UnityEngine.Mesh FaceMesh()
        {
            // Built once and shared by every ghost board and chip.
            if (_face != null) return _face;
            const int Arc = 24;
            List<Vector3> ring = new List<Vector3>(Arc * 4);
            for (int i = 0; i <= Arc; i++)
            {
                // The outline starts 0.02 above the tip, where Hw would give 0 and the fan would
                // fold to a point.
                float v = Mathf.Lerp(Tip + 0.02f, Shoulder, i / (float)Arc);
                ring.Add(new Vector3(Hw(v), v, 0f));
            }
            // Ends are left out because the straight runs already hold the points at angle 0 and
            // pi.
            for (int i = 1; i < Arc; i++)
            {
                float angle = Mathf.PI * i / Arc;
                ring.Add(new Vector3(Half * Mathf.Cos(angle), Shoulder + Half * Mathf.Sin(angle), 0f));
            }
            // The left side runs back down so the ring goes once round without a repeat.
            for (int i = Arc; i >= 0; i--)
            {
                float v = Mathf.Lerp(Tip + 0.02f, Shoulder, i / (float)Arc);
                ring.Add(new Vector3(-Hw(v), v, 0f));
            }

            List<Vector3> vertices = new List<Vector3>(ring.Count + 1);
            List<UnityEngine.Vector2> uv = new List<UnityEngine.Vector2>(ring.Count + 1);
            List<int> tris = new List<int>(ring.Count * 6);
            vertices.Add(new Vector3(0f, BossZ, 0f));
            uv.Add(FaceUv(0f, BossZ));
            for (int i = 0; i < ring.Count; i++)
            {
                float x = ring[i].x;
                float z = ring[i].y;
                vertices.Add(new Vector3(x, z, Face(x, z)));
                uv.Add(FaceUv(x, z));
            }
            int n = ring.Count;
            // Each triangle goes in both windings so the face shows from both sides without a
            // two-sided shader.
            for (int i = 0; i < n; i++)
            {
                int current = 1 + i;
                int next = 1 + ((i + 1) % n);
                tris.Add(0);
                tris.Add(current);
                tris.Add(next);
                tris.Add(0);
                tris.Add(next);
                tris.Add(current);
            }

            UnityEngine.Mesh face = new UnityEngine.Mesh { name = "MP_BiflindiFace" };
            face.SetVertices(vertices);
            face.SetUVs(0, uv);
            face.SetTriangles(tris, 0);
            face.RecalculateNormals();
            face.RecalculateBounds();
            _face = face;
            return face;
        }

        /// <summary>
        /// The grooves, as ridges on top of the face: a long thin sliver standing
        /// proud by a few millimetres.
        /// </summary>
        internal static readonly float[] Grooves = new[] { -0.325f, -0.195f, -0.065f, 0.065f, 0.195f, 0.325f };

        /// <summary>
        /// One quarter of the ridge structure, as a single mesh. Each ridge segment
        /// lands in exactly one quarter, so the four together give the whole again.
        /// </summary>
        private static UnityEngine.Mesh QuarterMesh(int quarter)
        {
            // Cached per quarter; quarter must be 0 to 3.
            if (QuarterMeshes[quarter] != null) return QuarterMeshes[quarter];

            bool right = quarter == 1 || quarter == 3; // the two quarters past the vertical seam
            bool upper = quarter == 0 || quarter == 1; // the two quarters up the board

            UnityEngine.Mesh m = new UnityEngine.Mesh { name = "MP_BiflindiQuarter" + quarter };
            List<UnityEngine.Vector3> v = new List<UnityEngine.Vector3>(96 * 4);
            List<int> t = new List<int>(96 * 6);
            for (int g = 0; g < Grooves.Length; g++)
            {
                float x = Grooves[g];
                // No groove sits at 0, so each groove falls in exactly one of left and right.
                if ((x > 0f) != right) continue;
                const int steps = 60;
                for (int i = 0; i < steps; i++)
                {
                    float z = Mathf.Lerp(Tip + 0.02f, Top - 0.02f, i / (float)steps);
                    float zn = Mathf.Lerp(Tip + 0.02f, Top - 0.02f, (i + 1) / (float)steps);
                    // A segment crossing the boss height is dropped so no segment lands in two
                    // quarters.
                    if ((z >= BossZ) != upper || (zn >= BossZ) != upper) continue;
                    // Kept 0.03 inside the outline at both ends of the segment.
                    if (Mathf.Abs(x) > Hw(z) - 0.03f || Mathf.Abs(x) > Hw(zn) - 0.03f) continue;
                    // And clear of a 0.17 circle round the boss.
                    if (new UnityEngine.Vector2(x, z - BossZ).magnitude < 0.17f) continue;
                    if (new UnityEngine.Vector2(x, zn - BossZ).magnitude < 0.17f) continue;
                    // Raised 0.003 above the face so the ridge does not fight the face in depth.
                    float d0 = Face(x, z) + 0.003f, d1 = Face(x, zn) + 0.003f;
                    // Ridge half-width, shadowing the board's Half inside this loop.
                    const float Half = 0.0028f;
                    int b = v.Count;
                    v.Add(new UnityEngine.Vector3(x - Half, z, d0));
                    v.Add(new UnityEngine.Vector3(x + Half, z, d0));
                    v.Add(new UnityEngine.Vector3(x + Half, zn, d1));
                    v.Add(new UnityEngine.Vector3(x - Half, zn, d1));
                    // Both windings again, so ridges are seen from either side.
                    t.Add(b); t.Add(b + 2); t.Add(b + 1);
                    t.Add(b); t.Add(b + 3); t.Add(b + 2);
                    t.Add(b); t.Add(b + 1); t.Add(b + 2);
                    t.Add(b); t.Add(b + 2); t.Add(b + 3);
                }
            }
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            QuarterMeshes[quarter] = m;
            return m;
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> LeftShown =
            SafeAccess.FieldRef<VisEquipment, UnityEngine.GameObject>("m_leftItemInstance");
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>The shaders worth trying, the board's own texture behind the first one found.</summary>
        private static readonly string[] Painters =
        {
            "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit"
        };

        private static readonly UnityEngine.Mesh[] QuarterMeshes = new UnityEngine.Mesh[4];

        /// <summary>What is being made of, so the change can be noticed rather than repeated.</summary>
        private static GameObject _litOn;
        private static UnityEngine.Renderer _board;
        private static readonly UnityEngine.Renderer[] Quarters = new UnityEngine.Renderer[4];
        private static UnityEngine.MaterialPropertyBlock _block;
        private static Light _quarterLamp;
        /// <summary>
        /// Base colours per material, so fading always scales from the original and never
        /// compounds.
        /// </summary>
        private static readonly Dictionary<Material, Color> Bases = new Dictionary<Material, Color>();

        /// <summary>
        /// A skin for painted textures. An unlit shader draws the texture as it is
        /// and takes the colour as a tint.
        /// </summary>
        internal static Material Painted(Texture tex, Color tint)
        {
            Shader unlit = null;
            // The first shader that exists wins.
            for (int i = 0; i < Painters.Length && unlit == null; i++) unlit = Shader.Find(Painters[i]);
            if (unlit == null || tex == null)
            {
                Material flat = LegendKit.Energy(tint);
                flat.name = "MP_BiflindiGhost";
                return flat;
            }
            Material mat = new Material(unlit) { name = "MP_BiflindiGhost" };
            mat.mainTexture = tex;
            // Recorded before Apply, so later fades keep this tint as their base.
            Bases[mat] = tint;
            Apply(mat, tint, 1f);
            mat.renderQueue = 3050;
            return mat;
        }

        /// <summary>A material faded to the given strength of its base colour.</summary>
        internal static void Fade(Material mat, float strength)
        {
            if (mat == null) return;
            Color basis;
            if (!Bases.TryGetValue(mat, out basis))
            {
                if (mat.HasProperty("_Color")) basis = mat.GetColor("_Color");
                else if (mat.HasProperty("_TintColor")) basis = mat.GetColor("_TintColor") * 2f;
                else basis = Color.white;
                Bases[mat] = basis;
            }
            Apply(mat, basis, strength);
        }

        internal static void Drop(Material mat) { if (mat != null) Bases.Remove(mat); }

        /// <summary>A material, and its glow the same way, on whatever it has.</summary>
        private static void Apply(Material mat, Color basis, float strength)
        {
            Color c = new Color(basis.r, basis.g, basis.b, Mathf.Clamp01(basis.a * strength));
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
            // Halved again here to match the doubling above.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f));
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", new Color(c.r, c.g, c.b, 1f) * (1.5f * strength));
        }

        internal static MeshFilter Board(GameObject root)
        {
            if (root == null) return null;
            MeshFilter biggest = null;
            int most = -1;
            MeshFilter[] all = root.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < all.Length; i++)
            {
                MeshFilter f = all[i];
                // A mesh named as ours wins at once; otherwise the mesh with most vertices is
                // taken.
                if (f == null || f.sharedMesh == null || f.gameObject.name == "sash") continue;
                if ((f.sharedMesh.name ?? "").StartsWith("MP_LegendModel_Biflindi", StringComparison.Ordinal)) return f;
                if (f.sharedMesh.vertexCount > most) { most = f.sharedMesh.vertexCount; biggest = f; }
            }
            return biggest;
        }

        /// <summary>Ours already, under a name of its own.</summary>
        internal static bool Ours(MeshFilter filter)
        {
            return filter != null && filter.sharedMesh != null
                && (filter.sharedMesh.name ?? "").StartsWith("MP_LegendModel_Biflindi", StringComparison.Ordinal);
        }

        /// <summary>The painted board's texture, or null when there is no painted board.</summary>
        internal static Texture Paint(MeshFilter filter)
        {
            if (!Ours(filter)) return null;
            MeshRenderer r = filter.GetComponent<MeshRenderer>();
            return r != null && r.sharedMaterial != null ? r.sharedMaterial.mainTexture : null;
        }

        private static void Fit(GameObject worn, Color lit)
        {
            // Everything cached is cleared first, so a board that is not ours leaves nothing lit.
            _board = null;
            for (int q = 0; q < 4; q++) Quarters[q] = null;
            _quarterLamp = null;
            MeshFilter filter = Board(worn);
            if (!Ours(filter)) return;
            _board = filter.GetComponent<MeshRenderer>();
            // A layer already on this board is replaced rather than gaining a twin.
            Transform stale = filter.transform.Find(QuartersName);
            if (stale != null) UnityEngine.Object.Destroy(stale.gameObject);
            GameObject root = new GameObject(QuartersName);
            root.transform.SetParent(filter.transform, false);
            root.layer = filter.gameObject.layer;
            if (_quarterSkin == null) { _quarterSkin = LegendKit.Energy(lit); _quarterSkin.name = "MP_BiflindiQuarterGlow"; }
            for (int q = 0; q < 4; q++)
            {
                GameObject seg = new GameObject("quarter" + q);
                seg.transform.SetParent(root.transform, false);
                seg.layer = root.layer;
                seg.AddComponent<MeshFilter>().sharedMesh = QuarterMesh(q);
                MeshRenderer r = seg.AddComponent<MeshRenderer>();
                r.sharedMaterial = _quarterSkin;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Quarters start hidden and are shown by Show according to the mask.
                r.enabled = false;
                Quarters[q] = r;
            }
            GameObject lampHost = new GameObject("lamp");
            lampHost.transform.SetParent(root.transform, false);
            lampHost.transform.localPosition = new Vector3(0, BossZ, -0.25f);
            // Starts dark; Show sets its intensity.
            _quarterLamp = FxCalm.Calm(lampHost.AddComponent<Light>());
            _quarterLamp.type = LightType.Point;
            _quarterLamp.color = lit;
            _quarterLamp.range = 2.5f;
            _quarterLamp.intensity = 0f;
            _quarterLamp.shadows = LightShadows.None;
        }

        private static UnityEngine.Material _chipSkin;

        /// <summary>
        /// A small spinning fragment of the board, hung under the given transform.
        /// </summary>
        internal static GameObject Chip(Transform under, Texture paint, Color tint, float scale)
        {
            if (under == null || !LegendFx.Allow()) return null;
            if (_chipSkin == null)
            {
                _chipSkin = Painted(paint, new Color(Mathf.Min(1f, tint.r * 1.2f), Mathf.Min(1f, tint.g * 1.2f), Mathf.Min(1f, tint.b * 1.2f), 0.95f));
                _chipSkin.name = "MP_BiflindiChipSkin";
            }
            GameObject chip = Ghost(under, _chipSkin, Vector3.back * 0.1f, Quaternion.identity, scale);
            chip.name = "MP_BiflindiChip";
            BiflindiSpin spin = chip.AddComponent<BiflindiSpin>();
            spin.Axis = new Vector3(0.3f, 1f, 0.2f).normalized;
            spin.Speed = 900f;
            return chip;
        }

        /// <summary>
        /// A substitute board, placed, turned and scaled under the given transform.
        /// </summary>
        internal static GameObject Ghost(Transform under, Material skin, Vector3 at, Quaternion turn, float scale)
        {
            GameObject ghost = new GameObject("MP_BiflindiGhostBoard");
            ghost.transform.SetParent(under, false);
            ghost.transform.localPosition = at;
            ghost.transform.localRotation = turn;
            ghost.transform.localScale = Vector3.one * scale;
            ghost.layer = under.gameObject.layer;
            ghost.AddComponent<MeshFilter>().sharedMesh = FaceMesh();
            MeshRenderer r = ghost.AddComponent<MeshRenderer>();
            r.sharedMaterial = skin;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ghost;
        }

        /// <summary>
        /// Lumps of earth on the board.
        /// </summary>
        internal static void Dirt(Transform under, float width, Material soil)
        {
            // Rows are x across, z, width and depth; x and width scale with the board width.
            float[,] marks =
            {
                { 0f, -0.30f, FaceRegion, 0.30f },
                { 0f, 0.34f, 0.52f, 0.24f },
                { -0.40f, -0.05f, 0.30f, 0.30f },
                { 0.40f, BossZ, Shoulder, Shoulder },
            };
            for (int i = 0; i < marks.GetLength(0); i++)
            {
                GameObject lump = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Collider held = lump.GetComponent<UnityEngine.Collider>();
                // Removed at once, so the lump never collides in the frame it is made.
                if (held != null) UnityEngine.Object.DestroyImmediate(held);
                lump.name = "MP_BiflindiDirt";
                lump.layer = under.gameObject.layer;
                lump.transform.SetParent(under, false);
                lump.transform.localPosition = new Vector3(marks[i, 0] * width, BossZ, marks[i, 1]);
                lump.transform.localScale = new Vector3(marks[i, 2] * width, 0.22f, marks[i, 3] * 2f);
                lump.transform.localRotation = Quaternion.Euler(0f, 7f * i, 0f);
                MeshRenderer r = lump.GetComponent<MeshRenderer>();
                if (r != null) r.sharedMaterial = soil;
            }
        }

        /// <summary>Plain earth, but it has to be a lit one.</summary>
        internal static Material Soil()
        {
            Shader lit = Shader.Find("Standard");
            Material soil = lit != null ? new Material(lit) : LegendKit.Energy(new UnityEngine.Color(Flange, 0.11f, 0.07f, 1f));
            soil.name = "MP_BiflindiSoil";
            if (soil.HasProperty("_Color")) soil.SetColor("_Color", new Color(0.17f, 0.12f, 0.08f, 1f));
            if (soil.HasProperty("_Glossiness")) soil.SetFloat("_Glossiness", 0.05f);
            return soil;
        }

        internal static void Show(Player player, Color lit, float grown, int quarters, float glow)
        {
            // Rebuilds only when the shown shield object changes; otherwise it only updates
            // colours.
            if (player == null || LeftShown == null) return;
            VisEquipment vis = player.GetVisEquipment();
            GameObject shown = vis != null ? LeftShown(vis) : null;
            if (shown == null) { _litOn = null; return; }
            if (shown != _litOn) { _litOn = shown; Fit(shown, lit); }
            if (_block == null) _block = new UnityEngine.MaterialPropertyBlock();
            if (_board != null)
            {
                // Grown is clamped, so the board glows from 0.3 to 3 times the light colour.
                float glowing = 0.3f + 2.7f * Mathf.Clamp01(grown);
                _board.GetPropertyBlock(_block);
                _block.SetColor(Emission, lit * glowing);
                _board.SetPropertyBlock(_block);
            }

            // Which quarters are lit, how hot the skin is across them, and the lamp.
            int gone = 0;
            float flicker = 0.8f + 0.2f * Mathf.Sin(Time.time * 4.1f);
            for (int i = 0; i < 4; i++)
            {
                // A set bit means a lost quarter, and a lost quarter is the one shown.
                bool lost = (quarters & (1 << i)) != 0;
                if (lost) gone++;
                if (Quarters[i] != null && Quarters[i].enabled != lost) Quarters[i].enabled = lost;
            }
            if (_quarterSkin != null) LegendKit.Tint(_quarterSkin, lit, Mathf.Max(0.5f, glow) * flicker);
            // The lamp grows with the quarters shown: 0.45 each, times the flicker.
            if (_quarterLamp != null) _quarterLamp.intensity = gone == 0 ? 0f : 0.45f * gone * flicker;
        }

        private static UnityEngine.Material _quarterSkin;

        /// <summary>
        /// Losing the touch, whatever the reason: what has been made of, the board
        /// and the quarters are all forgotten.
        /// </summary>
        internal static void Forget()
        {
            _litOn = null;
            _board = null;
            for (int i = 0; i < 4; i++) { if (Quarters[i] != null) Quarters[i].enabled = false; Quarters[i] = null; }
            if (_quarterLamp != null) _quarterLamp.intensity = 0f;
            _quarterLamp = null;
        }
    }
}
