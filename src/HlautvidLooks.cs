using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// WHAT THE MASKS SAW.
    /// These are the sights the masks show. Nothing here does anything.
    /// Each is a shape drawn for a beat and then gone.
    ///
    /// The light is borrowed from prefabs already in the game.
    /// </summary>
    internal static class HlautvidLooks
    {
        // What to borrow the glow from, in order.
        private static readonly string[] Glows =
        {
            "fx_goblinking_nova",
            "fx_lightningstaff_charge",
            "fx_Fader_Roar",
            "fx_chainlightning_spread",
        };

        private static readonly string[] Tints = { "_Color", "_TintColor", "_EmissionColor" };

        private static Material _glow;

        /// <summary>
        /// The gradient across a long ribbon. Built once.
        /// </summary>
        private static Texture2D _soft;

        private static bool _looked;

        private static Texture2D Soft()
        {
            // The texture is made once and kept across scene loads, so every glow material shares
            // it.
            if (_soft != null) return _soft;
            _soft = new Texture2D(64, 4, TextureFormat.RGBA32, false);
            _soft.name = "MP_HlautSoft";
            _soft.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[64 * 4];
            for (var x = 0; x < 64; x++)
            {
                // Kept high all along so the whole length shines; only the tips
                // fall away.
                float u = Mathf.Pow(Mathf.Sin((x + 0.5f) / 64f * Mathf.PI), 1.6f);
                float core = Mathf.Pow(u, 6f);
                // The blend keeps a broad base from u and adds a sharp middle from u to the sixth;
                // at the centre a is 1, at x = 16 about 0.33.
                float a = Mathf.Clamp01(0.55f * u + 0.45f * core);
                for (var v = 0; v < 4; v++) px[v * 64 + x] = new Color(1f, 1f, 1f, a);
            }
            _soft.SetPixels(px);
            _soft.Apply(false, true);
            Object.DontDestroyOnLoad(_soft);
            return _soft;
        }

        /// <summary>
        /// The light, taken off the first particle renderer found on one of the
        /// game's own effects, with the soft gradient as its shape. Falls back
        /// to the kit's own energy material when none is found.
        /// </summary>
        internal static Material Energy(Color tone)
        {
            // The game's prefabs are searched only once, even when none gives a material, so a
            // miss here is not retried later.
            if (!_looked)
            {
                _looked = true;
                foreach (var name in Glows)
                {
                    var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                    if (prefab == null) continue;

                    foreach (var r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        if (r == null || r.sharedMaterial == null) continue;
                        _glow = r.sharedMaterial;
                        break;
                    }
                    if (_glow != null) break;
                }
            }

            // Each call returns a new material, so one can be tinted or faded without touching
            // another.
            var mat = _glow != null ? new Material(_glow) : LegendKit.Energy(tone);
            mat.name = "MP_HlautGlow";
            // The shape is forced: the material's own texture is whatever its
            // source pointed at.
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", Soft());
                mat.SetTextureScale("_MainTex", Vector2.one);
                mat.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // Additive only where the source wasn't.
            if (_glow == null && mat.HasProperty("_DstBlend"))
            {
                mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                mat.SetFloat("_ZWrite", 0f);
                mat.EnableKeyword("_ALPHABLEND_ON");
            }
            // 3100 draws after the default transparent queue at 3000, so the glow sits over other
            // transparent geometry.
            mat.renderQueue = 3100;
            Glow(mat, tone, 1f);
            return mat;
        }

        /// <summary>
        /// Paints every tint the material carries toward <paramref name="tone"/>,
        /// over whatever creature the source belonged to.
        /// </summary>
        internal static void Glow(Material mat, Color tone, float a)
        {
            if (mat == null) return;
            // a may go to 2: emission keeps brightening past 1, while the other tints and their
            // alpha stop at 1.
            a = Mathf.Clamp(a, 0f, 2f);
            foreach (var tint in Tints)
            {
                if (!mat.HasProperty(tint)) continue;

                if (tint == "_EmissionColor")
                    mat.SetColor(tint, tone * (2f * a));
                else
                    mat.SetColor(tint, new Color(
                        tone.r * Mathf.Min(1f, a) * 1.6f,
                        tone.g * Mathf.Min(1f, a) * 1.6f,
                        tone.b * Mathf.Min(1f, a) * 1.6f,
                        Mathf.Clamp01(a)));
            }
        }

        // A blade: two thin crossed faces, tapering to a point at the top, drawn
        // with side-on energy. Built once, because a mesh is not a thing to make
        // per frame.
        private static Mesh _blade;

        private static Mesh BladeShape()
        {
            if (_blade != null) return _blade;

            // Height and width of each ring along the blade.
            var h = new[] { 0.00f, 0.06f, 0.20f, 0.72f, 0.90f, 1.00f };
            // The last ring has width zero, so the two vertices meet in a point at the tip.
            var r = new[] { 0.28f, 0.50f, 0.46f, 0.40f, 0.24f, 0.00f };
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            // Two faces that cross at right angles keep the blade from going thin when it is seen
            // edge-on.
            for (var axis = 0; axis < 2; axis++)
            {
                var start = verts.Count;
                for (var i = 0; i < h.Length; i++)
                {
                    var rr = r[i] * 0.5f;
                    // Axis 0 lies along X, axis 1 along Y, so two planes cross.
                    var a = axis == 0 ? new Vector3(-rr, 0f, h[i]) : new Vector3(0f, -rr, h[i]);
                    var b = axis == 0 ? new Vector3(rr, 0f, h[i]) : new Vector3(0f, rr, h[i]);
                    verts.Add(a);
                    verts.Add(b);
                    uvs.Add(new Vector2(0f, 0.5f));
                    uvs.Add(new Vector2(1f, 0.5f));
                }
                // Strip of quads between the rings, both sides of each face fed.
                for (var i = 0; i < h.Length - 1; i++)
                {
                    var k = start + i * 2;
                    // Each quad is listed in both windings, so the face shows from either side
                    // even with back-face culling.
                    tris.AddRange(new[] { k, k + 2, k + 3, k, k + 3, k + 1,
                                          k, k + 3, k + 2, k, k + 1, k + 3 });
                }
            }

            _blade = new Mesh();
            _blade.name = "MP_HlautBlade";
            _blade.SetVertices(verts);
            _blade.SetUVs(0, uvs);
            _blade.SetTriangles(tris, 0);
            _blade.RecalculateNormals();
            _blade.RecalculateBounds();
            return _blade;
        }

        /// <summary>
        /// One blade: a glow and a paler core on the same mesh, a lamp, and a
        /// wake that carries the path of the edge.
        /// </summary>
        internal static HlautBlade Blade(Color tone)
        {
            var go = new GameObject("MP_HlautBlade");
            var blade = go.AddComponent<HlautBlade>();
            blade.Tone = tone;
            blade.GlowMat = Energy(tone);
            blade.CoreMat = Energy(Color.Lerp(tone, Color.white, 0.7f));

            blade.Glow = Part(go.transform, "glow", blade.GlowMat);
            blade.Core = Part(go.transform, "core", blade.CoreMat);

            // A real lamp, because a glow that isn't a light reads as a decal.
            // Calmed like every other lamp in this mod.
            var lamp = new GameObject("lamp");
            lamp.transform.SetParent(go.transform, false);
            blade.Lamp = FxCalm.Calm(lamp.AddComponent<Light>());
            blade.Lamp.type = LightType.Point;
            blade.Lamp.color = tone;
            blade.Lamp.shadows = LightShadows.None;

            // The wake carries the path of the edge.
            var wg = new GameObject("wake");
            wg.transform.SetParent(go.transform, false);
            blade.Wake = wg.AddComponent<TrailRenderer>();
            blade.Wake.time = 0.18f;
            blade.Wake.minVertexDistance = 0.05f;
            blade.Wake.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            blade.Wake.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            blade.Wake.receiveShadows = false;
            blade.Wake.sharedMaterial = blade.GlowMat;
            blade.Wake.startColor = tone;
            blade.Wake.endColor = new Color(tone.r, tone.g, tone.b, 0f);

            return blade;
        }

        private static Transform Part(Transform under, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(under, false);

            var f = go.AddComponent<MeshFilter>();
            f.sharedMesh = BladeShape();

            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// A sweeping swing: the blade goes from a wound-up angle, around and
        /// across, through the bite, ahead of the tool, and gone.
        /// </summary>
        internal static void Slash(Vector3 centre, Vector3 forward, float reach,
                                    float arc, float width, Color tone)
        {
            Swing(centre, forward, reach, arc, width, tone, false);
            // The crescent, where effects are allowed.
            if (LegendFx.Allow()) Crescent(centre, forward, reach, arc, tone);
        }

        /// <summary>
        /// A thrust lengthens in its line and does not turn.
        /// </summary>
        internal static void Thrust(Vector3 centre, Vector3 forward, float reach,
                                     float width, Color tone)
        {
            Swing(centre, forward, reach, 0f, width, tone, true);
        }

        private static void Swing(Vector3 centre, Vector3 forward, float reach, float arc,
                                   float width, Color tone, bool thrust)
        {
            // A swing is in a level plane; a thrust keeps its slope.
            forward.y = thrust ? forward.y : 0f;
            // Below a length of 0.1 the direction is too short to normalise cleanly.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            var go = new GameObject("MP_HlautSwing");
            var swing = go.AddComponent<HlautSwing>();
            swing.Blade = Blade(tone);
            swing.Centre = centre;
            swing.Forward = forward;
            swing.Reach = reach;
            swing.Arc = arc;
            swing.Width = width;
            swing.Thrust = thrust;
            swing.Born = Time.time;
            // A thrust is quicker than a swing.
            swing.Sweep = thrust ? 0.09f : 0.16f;
        }

        /// <summary>
        /// A wider wedge of light coming off the arc than the blade through it.
        /// One mesh, one draw.
        /// </summary>
        private static void Crescent(Vector3 centre, Vector3 forward, float reach,
                                     float arc, Color tone)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();

            // The inner edge stays at least 0.4 from the centre so short reaches keep a gap at the
            // middle.
            var inner = Mathf.Max(0.4f, reach * 0.35f);
            const int steps = 18;
            for (var i = 0; i <= steps; i++)
            {
                var t = i / (float)steps;
                // The sweep runs from plus half the arc to minus half, about world up, so the
                // wedge is centred on forward.
                var dir = Quaternion.AngleAxis(Mathf.Lerp(arc * 0.5f, -arc * 0.5f, t),
                                               Vector3.up) * forward;
                // Fattest under the tool, tapering to either point.
                var u = Mathf.Sin(t * Mathf.PI);
                // The outer edge is 35% of the way out at the tips and full reach at the middle,
                // where u is 1.
                var outer = Mathf.Lerp(inner, reach, 0.35f + 0.65f * u);
                v.Add(dir * inner);
                v.Add(dir * outer);
                uv.Add(new Vector2(0f, 0.5f));
                uv.Add(new Vector2(1f, 0.5f));
                if (i < steps)
                {
                    // One quad, wound in both windings so both sides show.
                    var k = i * 2;
                    tris.AddRange(new[] { k, k + 1, k + 3, k, k + 3, k + 2,
                                          k, k + 3, k + 1, k, k + 2, k + 3 });
                }
            }

            var mesh = new Mesh();
            mesh.name = "MP_HlautCrescent";
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            // Normals are never computed here; the glow material is assumed not to need them.
            mesh.RecalculateBounds();

            var go = new GameObject("MP_HlautCrescent") { transform = { position = centre } };

            var f = go.AddComponent<MeshFilter>();
            f.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            var mat = Energy(tone);
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var fade = go.AddComponent<HlautFade>();
            fade.Own(mat, tone);
            fade.Born = Time.time;
            fade.Life = 0.45f;
            fade.Out = 0.35f;

            // The crescent mesh is made per cast, so it is destroyed along with its object rather
            // than leaked.
            var owner = go.AddComponent<HlautMeshOwner>();
            owner.Shape = mesh;
        }

        /// <summary>
        /// CRACKS. Fissures of light laid over the ground around the place,
        /// forks off the main cracks, and a lamp glowing out of the cut.
        /// </summary>
        internal static void Cracks(Vector3 centre, float radius, Color tone, int many)
        {
            // A radius of 0.5 or less draws nothing, as does a place where effects are not
            // allowed.
            if (radius <= 0.5f || !LegendFx.Allow()) return;
            // Never many at once.
            many = Mathf.Clamp(LegendFx.Many(many, many + 4), 4, 20);

            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var far = new List<float>();
            var tris = new List<int>();
            // Seeded from the place: two casts in the one spot are the same ground
            // showing it twice.
            var rng = new System.Random(Mathf.RoundToInt(centre.x * 13f + centre.z * 7f));
            for (var c = 0; c < many; c++)
            {
                // Cracks are spread evenly round the circle, each nudged by up to 9 degrees either
                // way so the spacing does not look ruled.
                var angle = 360f * c / many + (float)(rng.NextDouble() * 18 - 9);
                float len = radius * (0.65f + 0.35f * (float)rng.NextDouble());
                Fissure(v, uv, far, tris, centre, angle,
                        from: 0.2f, length: len, width: 0.42f, rng, depth: 0);
            }
            // Into the mesh's own space, around the centre.
            var at = centre;
            // The points were built in world space to sample the ground; subtracting the centre
            // puts them in the object's local space, which only matches because the object is
            // placed at that same centre below.
            for (var i = 0; i < v.Count; i++) v[i] -= at;

            var mesh = new Mesh();
            mesh.name = "MP_HlautCracks";
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            // Every mark starts dark.
            var mcol = new Color[v.Count];
            mesh.colors = mcol;
            mesh.RecalculateBounds();

            var go = new GameObject("MP_HlautCracks");
            go.transform.position = at;   // the local points above sit at zero
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            var mat = Energy(tone);
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            var crack = go.AddComponent<HlautCracks>();
            crack.Shape = mesh;
            crack.Colours = mcol;
            crack.Far = far.ToArray();
            crack.Radius = radius;
            crack.Born = Time.time;
            crack.Mat = mat;
            crack.Tone = tone;

            // A lamp at the cut.
            var lamp = new GameObject("lamp");
            lamp.transform.SetParent(go.transform, false);
            lamp.transform.localPosition = Vector3.up * 0.6f;
            crack.Lamp = FxCalm.Calm(lamp.AddComponent<Light>());
            crack.Lamp.type = LightType.Point;
            crack.Lamp.color = tone;
            crack.Lamp.shadows = LightShadows.None;

            LegendFx.Dim(go);
        }

        /// <summary>
        /// One fissure and its forks, paired quads the way every other ribbon
        /// here is, hugging the ground with a small lift against the terrain.
        /// </summary>
        private static void Fissure(List<Vector3> spots, List<Vector2> maps, List<float> far,
            List<int> tris, Vector3 centre, float angle, float from, float length,
            float width, System.Random rng, int depth)
        {
            var fwd = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward;
            var side = Vector3.Cross(Vector3.up, fwd).normalized;
            const int steps = 9;
            // The wander is RUNNING, not per point: sideways each step, bounded.
            var drift = 0f;
            var start = spots.Count;
            for (var i = 0; i <= steps; i++)
            {
                var t = i / (float)steps;
                // Each step moves the drift by at most a quarter of one step's length, so a 5 m
                // crack with 9 steps wanders up to about 0.14 per step.
                drift += (float)(rng.NextDouble() - 0.5) * 0.5f * (length / steps);
                // The running drift is held within 12% of the length either way; for length 5 that
                // is ±0.6 sideways at most, however the steps add up.
                drift = Mathf.Clamp(drift, -length * 0.12f, length * 0.12f);
                var p = centre + fwd * (from + (length - from) * t) + side * drift;
                // The ground height is taken per point and lifted 5 cm so the ribbon does not sink
                // into or flicker with the terrain.
                p = LegendKit.Ground(p) + Vector3.up * 0.05f;
                // Width tapers from the full width at the root to 0.05 at the tip; the half goes
                // to each side of the centre line.
                var half = Mathf.Lerp(width, 0.05f, t) * 0.5f;
                var ring = spots.Count;
                spots.Add(p - side * half);
                spots.Add(p + side * half);
                maps.Add(new Vector2(0f, 0.5f));
                maps.Add(new Vector2(1f, 0.5f));
                var d = from + (length - from) * t;
                far.Add(d);
                far.Add(d);
                if (i > 0)
                {
                    var k = start;
                    // Both windings, so the mark shows from either side.
                    tris.AddRange(new[] { k, k + 1, ring + 1, k, ring + 1, ring,
                                          k, ring + 1, k + 1, k, ring, ring + 1 });
                }
                start = ring;

                // One fork off the middle of the trunk, sideways.
                if (depth == 0 && i == steps / 2 && rng.NextDouble() < 0.7)
                {
                    var sign = rng.NextDouble() < 0.5 ? -1f : 1f;
                    // The length it has so far is where the fork starts, so it
                    // runs out the way its parent runs out.
                    float branchFrom = d;
                    float sub = angle + sign * (25f + (float)rng.NextDouble() * 20f);
                    Vector3 junction = p;
                    // Fissure grounds each point itself, so the junction's height is put back to
                    // the centre's to keep the fork's points on the same footing as the trunk's.
                    junction.y = centre.y;   // the fork's local space is the trunk's
                    // Everything the fork adds sits after this index, including any deeper
                    // entries, so the shift below touches only the fork's own points.
                    int before = spots.Count;
                    Fissure(spots, maps, far, tris, junction, sub, 0f,
                            (length - branchFrom) * 0.6f, width * 0.55f, rng, depth + 1);
                    // A fork's distances are measured from its own root: bring
                    // them into the trunk's.
                    for (int a = before; a < far.Count; a++) far[a] += branchFrom;
                }
            }
        }

        /// <summary>
        /// A ring of blades turning in the place it was cast. At most sixteen.
        /// </summary>
        internal static void Ring(Vector3 centre, int count, float reach, Color tone)
        {
            if (!LegendFx.Allow()) return;

            var go = new GameObject("MP_HlautRing");
            var ring = go.AddComponent<HlautRing>();
            ring.Centre = centre;
            ring.Reach = reach;
            ring.Born = Time.time;
            // At least one blade is always made, and never more than sixteen, whatever count is
            // asked for.
            for (int i = 0; i < Mathf.Clamp(count, 1, 16); i++)
                ring.Blades.Add(Blade(tone));
        }

        /// <summary>
        /// The Triad's show: one hand orb per tone, held by the player, each with
        /// its lamp. Tones that give no orb are skipped.
        /// </summary>
        internal static HlautTriad Triad(Player player, Color[] tones)
        {
            var go = new GameObject("MP_HlautTriad");
            var triad = go.AddComponent<HlautTriad>();
            triad.Holder = player;
            foreach (var tone in tones)
            {
                var orb = MagicGloves.HandOrb(tone);
                // A tone with no orb adds neither an orb nor a lamp, so the two lists stay the
                // same length and in step.
                if (orb == null) continue;
                orb.SetActive(true);
                triad.Orbs.Add(orb);
                // A lamp may be null here when the orb has no Light; the entry is still added to
                // keep the indexes aligned.
                triad.Lamps.Add(orb.GetComponentInChildren<Light>());
            }
            return triad;
        }

        /// <summary>
        /// The glow orb a mask's hand uses, switched on; null when none could be
        /// made.
        /// </summary>
        internal static GameObject Orb(Color tone)
        {
            var orb = MagicGloves.HandOrb(tone);
            if (orb != null) orb.SetActive(true);
            return orb;
        }

        /// <summary>Places and sizes one. Caller owns the lifetime.</summary>
        internal static void Size(GameObject orb, Vector3 at, float size, float bright)
        {
            if (orb == null) return;
            orb.transform.position = at;
            // Size is held at 0.02 or more so the orb never scales down to nothing.
            orb.transform.localScale = Vector3.one * Mathf.Max(0.02f, size);
            var lamp = orb.GetComponentInChildren<Light>();
            if (lamp != null)
            {
                // bright 0 gives range 2 and intensity 0.8; bright 1 gives range 6 and intensity
                // 3.2.
                lamp.range = 2f + 4f * bright;
                lamp.intensity = 0.8f + 2.4f * bright;
            }
        }

        /// <summary>One shake, never a drum: these look rather than clatter.</summary>
        internal static void Shake(Vector3 at, float strength)
        {
            if (GameCamera.instance != null && strength > 0f)
                GameCamera.instance.AddShake(at, 30f, strength, false);
        }

        /// <summary>
        /// THE STANDING WORD UNDER THE TARGET FRAME. Screen space, and the text
        /// is set only when the word changes.
        /// </summary>
        private const float PanelWide = 190f;
        private const float PanelTall = 8f;
        private static GameObject _panel;
        private static UnityEngine.UI.Image _fill;
        private static UnityEngine.UI.Image _primed;
        private static UnityEngine.UI.Text _word;
        private static string _said;

        internal static void Panel(bool show, string text, float fill, float primed, Color tone)
        {
            // The panel hides when there is no HUD, when running headless, or when the user has
            // hidden the HUD.
            bool off = !show || Hud.instance == null || Hud.instance.m_rootObject == null
                || Jotunn.Managers.GUIManager.IsHeadless() || Hud.IsUserHidden();
            if (off)
            {
                if (_panel != null && _panel.activeSelf) _panel.SetActive(false);
                return;
            }
            if (_panel == null) Build();
            // Build can fail when Jotunn's GUI manager is absent; the panel then stays off for
            // this frame and is tried again next call.
            if (_panel == null) return;
            if (!_panel.activeSelf) _panel.SetActive(true);

            // Rewriting the text only on change avoids rebuilding the text layout every frame.
            if (_word != null && text != _said)
            {
                _said = text;
                _word.text = text;
            }
            // The fractions are clamped here, every frame, and the strips fit
            // inside the bar's margins.
            if (_fill != null)
            {
                var rt = _fill.rectTransform;
                // The 4 spared pixels are the two-pixel margins each side, so a full strip fills
                // the bar exactly.
                rt.sizeDelta = new Vector2((PanelWide - 4f) * Mathf.Clamp01(fill), rt.sizeDelta.y);
                // A full bar goes pale.
                _fill.color = fill >= 0.999f
                    ? Color.Lerp(tone, Color.white, 0.55f)
                    : new Color(tone.r, tone.g, tone.b, 0.95f);
            }
            if (_primed != null)
            {
                var rt = _primed.rectTransform;
                rt.sizeDelta = new Vector2((PanelWide - 4f) * Mathf.Clamp01(primed), rt.sizeDelta.y);
            }
        }

        private static void Build()
        {
            var gui = Jotunn.Managers.GUIManager.Instance;
            if (gui == null) return;
            // Clearing the last word makes the new text object get filled on the first call.
            _said = null;

            _panel = new GameObject("MP_HlautLot", typeof(RectTransform));
            _panel.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            var rt = _panel.GetComponent<RectTransform>();
            // Under the target frame, on the hud canvas.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 208f);
            rt.sizeDelta = new Vector2(PanelWide, PanelTall + 16f);

            // The bar is a rect of its own, with the word above it.
            var barGo = new GameObject("back", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            barGo.transform.SetParent(_panel.transform, false);
            var barRt = barGo.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(1f, 0f);
            barRt.pivot = new Vector2(0.5f, 0f);
            barRt.offsetMin = Vector2.zero;
            barRt.offsetMax = new Vector2(0f, PanelTall);
            barGo.GetComponent<UnityEngine.UI.Image>().color = new Color(0f, 0f, 0f, 0.5f);

            // The primed strip is added first so the fill is drawn over it.
            _primed = Strip(barGo.transform, "primed", new Color(1f, 1f, 1f, 0.28f));
            _fill = Strip(barGo.transform, "fill", new Color(1f, 0.8f, 0.4f, 0.95f));

            _word = gui.CreateText("", _panel.transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, PanelTall + 2f),
                gui.AveriaSerifBold, 13, gui.ValheimBeige, true, Color.black, 270f, 16f, false)
                .GetComponent<UnityEngine.UI.Text>();
            _word.supportRichText = true;
        }

        private static UnityEngine.UI.Image Strip(Transform under, string name, Color colour)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(under, false);
            var srt = go.GetComponent<RectTransform>();
            srt.anchorMin = new Vector2(0f, 0f);
            srt.anchorMax = new Vector2(0f, 1f);
            srt.pivot = new Vector2(0f, 0.5f);
            srt.offsetMin = new Vector2(2f, 1f);
            // Both horizontal offsets are 2 from the left anchor, so width comes only from
            // sizeDelta, which Panel sets.
            srt.offsetMax = new Vector2(2f, -1f);
            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.color = colour;
            return img;
        }

        /// <summary>Colour for the panel's text, over a dark rect.</summary>
        internal static string Hex(Color tone)
        {
            // A quarter of the way to white keeps dark tones readable over the dark rect.
            return UnityEngine.ColorUtility.ToHtmlStringRGB(Color.Lerp(tone, Color.white, 0.25f));
        }
    }

    /// <summary>
    /// The mesh a crescent was built on, destroyed with it.
    /// </summary>
    internal sealed class HlautMeshOwner : MonoBehaviour
    {
        internal Mesh Shape;
        private void OnDestroy()
        {
            if (Shape != null) Destroy(Shape);
        }
    }
}
