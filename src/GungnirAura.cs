/*
 * Dresses a spear's mesh with animated light. GungnirAura measures the largest mesh under it once
 * per shared mesh to find a blade tip and a seat point. It hangs runes, two eye dots, an arc line,
 * a trail, motes and a lamp off those points, then drives them each frame from a shine value
 * between 0 and 1. Shine is refreshed four times a second from the flight, from the local player's
 * held weapon, or from a value read for remote players. OdinsGungnirLook.Forge copies the look's
 * colours and counts into the aura's static settings and adds the component to the held, loose and
 * thrown models, and its Damage postfix adds sparks and a kill halo to the local player's hits.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Allfather's light around the spear's own head. It sits with the mesh, so it goes with the
    /// spear when it is thrown and stays when it is left in a chest.
    /// </summary>
    internal sealed class GungnirAura : MonoBehaviour
    {
        /// <summary>
        /// Measured points keyed by shared mesh, so every copy of the same mesh is measured once;
        /// the marker transforms built from them are still made per instance.
        /// </summary>
        private static readonly Dictionary<Mesh, Shape> Shapes = new Dictionary<Mesh, Shape>();
        /// <summary>
        /// Key under which a remote player's shine is read in Shine; a negative read falls back to
        /// 0.3 there.
        /// </summary>
        private static readonly int GlowKey = "MP_LegendGlowR".GetStableHashCode();

        /// <summary>
        /// Gold, Eye, RuneCount, MoteCount and FeatherLook are overwritten by
        /// OdinsGungnirLook.Forge and read in Build and Update, so one set of values is shared by
        /// every aura at once.
        /// </summary>
        internal static Color Gold = new Color(1f, 0.78f, 0.32f, 1f);
        internal static Color Eye = new Color(1f, 0.1f, 0.06f, 1f);
        internal static int RuneCount = 5;
        internal static int MoteCount = 24;
        internal static string FeatherLook = "vfx_crow_death";

        /// <summary>
        /// Points along each crawling arc; the first and last stay pinned to the seat and the tip.
        /// </summary>
        private const int ArcPoints = 9;
        /// <summary>
        /// Seconds between shine refreshes in Update; the same value is also used as the pulse
        /// amplitude and as a scale argument for the feather effect.
        /// </summary>
        private const float Every = 0.25f;

        /// <summary>
        /// Shared materials made lazily; _moteTried records that the spark prefab lookup in Mote
        /// has run, so it runs at most once even if it found nothing.
        /// </summary>
        private static Material _energy;
        private static Material _eye;
        private static Material _white;
        private static Material _mote;
        private static bool _moteTried;

        /// <summary>
        /// An aura works only under a Player or a ReturningThrow; with neither it disables itself
        /// in Start.
        /// </summary>
        private Player _owner;
        private ReturningThrow _flight;

        private Transform _tip;
        private Transform _socket;
        private Transform _orbit;
        private readonly List<Transform> _runes = new List<Transform>(8);
        private readonly List<Transform> _eyes = new List<Transform>(2);
        private LineRenderer _crawl;
        private LineRenderer _seek;
        private TrailRenderer _trail;
        private ParticleSystem _motes;
        private Light _lamp;
        /// <summary>
        /// Current brightness from 0 to 1, refreshed by Shine every Every seconds and reused by all
        /// per-frame effects in between.
        /// </summary>
        private float _shine;

        /// <summary>
        /// _lastTip gives the tip speed per frame; _checkAt, _arcAt and _featherAt are Time.time
        /// deadlines; _built stays false until Build completes, which keeps Update idle after a
        /// failure.
        /// </summary>
        private Vector3 _lastTip;
        private readonly Vector3[] _arc = new Vector3[ArcPoints];
        private float _checkAt;
        private float _arcAt;
        private float _featherAt;
        private bool _built;

        private void Start()
        {
            // Start runs the whole build once; an exception inside Build is logged and the
            // component disables itself instead of breaking the object it sits on.
            _owner = GetComponentInParent<Player>();
            _flight = GetComponentInParent<ReturningThrow>();
            // && binds tighter than ||, so this reads: no owner and no flight, or LegendFx.Blind
            // set.
            if (_owner == null && _flight == null || LegendFx.Blind)
            {
                enabled = false;
                return;
            }

            try
            {
                Build();
            }
            catch (System.Exception exception)
            {
                LegendKit.Warn("Gungnir's light could not be dressed", exception);
                enabled = false;
            }
        }

        /// <summary>Finds the point of the blade and where the haft seats, once per mesh.</summary>
        private Shape Measure()
        {
            // The head is the mesh filter whose bounds have the largest single extent, inactive
            // children included; ties keep the first found, and zero-size meshes never win because
            // most starts at 0.
            MeshFilter head = null;
            float most = 0f;
            foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }

                Vector3 size = mf.sharedMesh.bounds.size;
                float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (biggest > most)
                {
                    most = biggest;
                    head = mf;
                }
            }

            if (head == null)
            {
                return null;
            }

            Mesh mesh = head.sharedMesh;
            // On first sight of a mesh the longest bounds axis is taken as the shaft, e.g. size
            // (0.1, 2, 0.1) gives along = 1.
            if (!Shapes.TryGetValue(mesh, out Shape shape))
            {
                shape = new Shape();
                Bounds box = mesh.bounds;
                int along = box.size.x >= box.size.y && box.size.x >= box.size.z ? 0
                    : box.size.y >= box.size.z ? 1 : 2;
                float centre = box.center[along];
                // Without readable vertices centre stays at the bounds middle; otherwise it
                // becomes the along-axis coordinate of the vertex farthest from the shaft line,
                // the widest point.
                float reach = -1f;
                if (mesh.isReadable)
                {
                    foreach (Vector3 point in mesh.vertices)
                    {
                        float across = 0f;
                        for (int axis = 0; axis < 3; axis++)
                        {
                            if (axis != along)
                            {
                                across = Mathf.Max(across, Mathf.Abs(point[axis] - box.center[axis]));
                            }
                        }

                        if (across > reach)
                        {
                            reach = across;
                            centre = point[along];
                        }
                    }
                }

                // The tip goes to the bounds end on the same side as the widest point; when centre
                // equals the middle it goes to the max end.
                bool upper = centre >= box.center[along];
                Vector3 tip = box.center;
                tip[along] = upper ? box.max[along] : box.min[along];
                Vector3 socket = box.center;
                socket[along] = centre;
                // Side is a unit vector on the next axis after the shaft, e.g. shaft y gives z,
                // and spaces the two eye dots.
                Vector3 side = Vector3.zero;
                int flat = (along + 1) % 3;
                side[flat] = 1f;

                shape.Tip = tip;
                shape.Socket = socket;
                shape.Side = side;
                Shapes[mesh] = shape;
            }

            // Tip and seat markers are parented to the head's own transform at local positions, so
            // they follow the mesh wherever it moves.
            Transform carrier = head.transform;
            _tip = new GameObject("MP_GungnirTip").transform;
            _tip.SetParent(carrier, false);
            _tip.localPosition = shape.Tip;

            _socket = new GameObject("MP_GungnirSocket").transform;
            _socket.SetParent(carrier, false);
            _socket.localPosition = shape.Socket;
            return shape;
        }

        private void Build()
        {
            // A null shape means no child mesh filter with a mesh was found; the aura then stays
            // off.
            Shape shape = Measure();
            if (shape == null)
            {
                enabled = false;
                return;
            }

            // At the Light effect level the build keeps at most three runes and skips the arc line
            // and the motes.
            bool calm = LegendFx.Level == FxLevel.Light;
            int layer = gameObject.layer;

            // The orbit sits 45 percent of the way from seat to tip, with its local up turned
            // along the shaft so the runes circle the shaft.
            _orbit = new GameObject("MP_GungnirOrbit").transform;
            _orbit.SetParent(_tip.parent, false);
            _orbit.localPosition = Vector3.Lerp(shape.Socket, shape.Tip, 0.45f);
            _orbit.localRotation = Quaternion.FromToRotation(Vector3.up, shape.Tip - shape.Socket);

            int letters = calm ? Mathf.Min(3, RuneCount) : RuneCount;
            string alphabet = FireLetters.Runes("ODIN");
            // Rune ring radius is 42 percent of the seat-to-tip length, at least 0.12: a length of
            // 1 gives 0.42, a length of 0.2 gives 0.12.
            float orbit = Mathf.Max(0.12f, (shape.Tip - shape.Socket).magnitude * 0.42f);
            // Runes take the alphabet's letters in turn, wrapping if there are more runes than
            // letters, and are spaced evenly: five runes sit at 0, 72, 144, 216 and 288 degrees,
            // each turned by its own angle.
            for (int i = 0; i < letters; i++)
            {
                Transform rune = Glyph(alphabet[i % alphabet.Length].ToString(), 0.09f).transform;
                rune.SetParent(_orbit, false);
                float angle = 360f * i / letters;
                rune.localPosition = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * orbit;
                rune.localRotation = Quaternion.Euler(0f, angle, 0f);
                _runes.Add(rune);
            }

            // side takes -1 then 1, placing one eye dot on each side of the seat, 0.075 along
            // Side; the collider is removed so the dots carry no physics.
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                dot.name = "MP_GungnirEye";
                Destroy(dot.GetComponent<Collider>());
                dot.transform.SetParent(_socket, false);
                dot.transform.localPosition = shape.Side * (0.075f * side);
                dot.transform.localScale = Vector3.one * 0.02f;
                MeshRenderer eye = dot.GetComponent<MeshRenderer>();
                // The eye material is made once and shared by every aura's dots.
                if (_eye == null)
                {
                    _eye = LegendKit.Energy(Eye);
                    _eye.name = "MP_GungnirEyeLight";
                }

                eye.sharedMaterial = _eye;
                eye.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _eyes.Add(dot.transform);
            }

            if (!calm)
            {
                // The arc line works in world space and starts hidden; Arcs switches it on and
                // off.
                _crawl = new GameObject("MP_GungnirArc").AddComponent<LineRenderer>();
                _crawl.transform.SetParent(transform, false);
                _crawl.useWorldSpace = true;
                _crawl.positionCount = ArcPoints;
                _crawl.widthMultiplier = 0.012f;
                _crawl.sharedMaterial = Energy(Gold);
                _crawl.startColor = Gold;
                _crawl.endColor = Color.white;
                _crawl.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _crawl.enabled = false;
            }

            // The trail rides the tip marker; in flight it is longer and wider and emits from the
            // start, while on a held spear Update turns emission on only for fast swings.
            _trail = _tip.gameObject.AddComponent<TrailRenderer>();
            _trail.time = _flight != null ? 0.45f : 0.18f;
            _trail.widthMultiplier = _flight != null ? 0.22f : 0.12f;
            _trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            _trail.minVertexDistance = 0.05f;
            _trail.sharedMaterial = White();
            _trail.startColor = new Color(1f, 0.95f, 0.8f, 0.9f);
            _trail.endColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trail.emitting = _flight != null;

            if (_flight != null)
            {
                // Only a spear in flight gets the seek line, which Hunt draws from the tip to the
                // flight's target.
                _seek = new GameObject("MP_GungnirSeek").AddComponent<LineRenderer>();
                _seek.transform.SetParent(transform, false);
                _seek.useWorldSpace = true;
                _seek.positionCount = 2;
                _seek.widthMultiplier = 0.04f;
                _seek.sharedMaterial = Energy(Gold);
                _seek.startColor = Gold;
                _seek.endColor = Eye;
                _seek.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _seek.enabled = false;
            }

            if (!calm && MoteCount > 0)
            {
                // Motes are halved in flight but never fewer than four: MoteCount 24 gives 12
                // thrown and 24 held, and MoteCount 6 gives 4 thrown.
                _motes = Motes(_orbit, Mathf.Max(4, _flight != null ? MoteCount / 2 : MoteCount), orbit);
            }

            // The lamp exists only when the owner found is the local player; intensity starts at 0
            // until Update sets it.
            if (_owner != null && _owner == Player.m_localPlayer)
            {
                _lamp = FxCalm.Calm(_socket.gameObject.AddComponent<Light>());
                _lamp.type = LightType.Point;
                _lamp.color = Gold;
                _lamp.range = 3.5f;
                _lamp.intensity = 0f;
                _lamp.shadows = LightShadows.None;
            }

            // Every generated object carries the MP_Gungnir name prefix, which is how they are
            // found here and given the spear's layer.
            foreach (Transform part in GetComponentsInChildren<Transform>(true))
            {
                if (part.name.StartsWith("MP_Gungnir", System.StringComparison.Ordinal))
                {
                    part.gameObject.layer = layer;
                }
            }

            // Seeds the speed sample, the first feather after 6 to 12 seconds, and a starting
            // shine that lasts until the first refresh.
            _lastTip = _tip.position;
            _featherAt = Time.time + Random.Range(6f, 12f);
            _shine = _flight != null ? 1f : 0.3f;
            _built = true;
        }

        private ParticleSystem Motes(Transform at, int most, float reach)
        {
            // No mote material means no motes.
            Material look = Mote();
            if (look == null)
            {
                return null;
            }

            GameObject holder = new GameObject("MP_GungnirMotes");
            holder.transform.SetParent(at, false);
            ParticleSystem system = FxCalm.Calm(holder.AddComponent<ParticleSystem>());
            // AddComponent starts the system playing, and Unity refuses to change duration on a
            // playing system, so it is stopped and cleared first and played again at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.duration = 2f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.04f);
            main.startColor = new ParticleSystem.MinMaxGradient(Gold, Color.white);
            // The particle cap is most and emission starts at most/2 per second, which Update
            // later scales with shine; world simulation leaves motes behind as the spear moves,
            // and the negative gravity lets them drift upward.
            main.maxParticles = most;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.02f);
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(most / 2f);
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = reach;
            ParticleSystemRenderer shown = holder.GetComponent<ParticleSystemRenderer>();
            shown.sharedMaterial = look;
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            system.Play();
            return system;
        }

        private static Material Mote()
        {
            // The result, found or fallback, is cached after the first call.
            if (_moteTried)
            {
                return _mote;
            }

            _moteTried = true;
            GameObject spark = PrefabManager.Instance.GetPrefab("vfx_HitSparks");
            ParticleSystemRenderer found = spark != null ? spark.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
            // Borrows the sparks prefab's particle material when present, else uses the gold
            // energy material.
            _mote = found != null && found.sharedMaterial != null ? found.sharedMaterial : Energy(Gold);
            return _mote;
        }

        private static Material Energy(Color tone)
        {
            // Only a material in the current Gold is cached; any other tone gets a new material on
            // each call. Because the cached one is shared, a change to it, such as the cull
            // setting in Glyph, reaches every user of the gold material.
            if (tone == Gold && _energy != null)
            {
                return _energy;
            }

            Material made = LegendKit.Energy(tone);
            made.name = "MP_GungnirLight";
            if (tone == Gold)
            {
                _energy = made;
            }

            return made;
        }

        private static Material White()
        {
            if (_white == null)
            {
                _white = LegendKit.Energy(new Color(1f, 0.92f, 0.72f, 1f));
                _white.name = "MP_GungnirTrail";
            }

            return _white;
        }

        private static GameObject Glyph(string text, float tall)
        {
            GameObject holder = new GameObject("MP_GungnirRune");
            // Outlines of the text's letters; an empty result leaves a holder with no mesh.
            List<Vector2[]> glyphs = FireLetters.Shapes(text, 0f, 30);
            if (glyphs.Count == 0)
            {
                return holder;
            }

            // Points are shifted by half the text's width and height to centre them on the origin,
            // then scaled so the text's height equals tall, e.g. 0.09 for the runes.
            float scale = tall / FireLetters.Height;
            Vector2 midpoint = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;
            List<Vector3> points = new List<Vector3>(glyphs.Count * 8);
            List<int> corners = new List<int>(glyphs.Count * 12);
            foreach (Vector2[] outline in glyphs)
            {
                int start = points.Count;
                foreach (Vector2 point in outline)
                {
                    Vector2 placed = (point - midpoint) * scale;
                    points.Add(new Vector3(placed.x, placed.y, 0f));
                }

                // Each outline is filled as a fan from its first point: an outline of four points
                // gives triangles (0,1,2) and (0,2,3), offset by start.
                for (int i = 1; i < outline.Length - 1; i++)
                {
                    corners.Add(start);
                    corners.Add(start + i);
                    corners.Add(start + i + 1);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "MP_GungnirRuneMesh";
            mesh.SetVertices(points);
            mesh.SetTriangles(corners, 0);
            mesh.RecalculateBounds();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            Material style = Energy(Gold);
            // Culling is turned off when the shader offers it, so the flat letters show from both
            // sides as they circle.
            if (style.HasProperty("_Cull"))
            {
                style.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }

            renderer.sharedMaterial = style;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return holder;
        }

        private void Update()
        {
            // Nothing runs before a complete build or after the tip marker is destroyed.
            if (!_built || _tip == null)
            {
                return;
            }

            float now = Time.time;
            // Shine is sampled at most every 0.25 seconds; frames in between reuse the stored
            // value.
            if (now >= _checkAt)
            {
                _checkAt = now + Every;
                _shine = Shine();
            }

            float shine = _shine;
            // The spin rate is 30 + 60 × shine degrees per second, 90 at full shine; pulse swings
            // between 0.5 and 1.
            _orbit.Rotate(Vector3.up, (30f + 60f * shine) * Time.deltaTime, Space.Self);
            float pulse = 0.75f + Every * Mathf.Sin(now * 3.1f);

            for (int i = 0; i < _runes.Count; i++)
            {
                // The number of visible runes follows shine, never below one: five runes at shine
                // 0.6 show RoundToInt(3) = 3, and at shine 0 one still shows.
                bool shown = i < Mathf.Max(1, Mathf.RoundToInt(_runes.Count * shine));
                if (_runes[i].gameObject.activeSelf != shown)
                {
                    _runes[i].gameObject.SetActive(shown);
                }

                _runes[i].localScale = Vector3.one * (0.6f + 0.4f * shine)
                    * (0.9f + 0.1f * Mathf.Sin(now * 2f + i));
            }

            // At shine 1 and pulse 1, eyeSize is 1.7, so the dot scale is 0.012 + 0.0204 = 0.0324;
            // these values replace the 0.02 set in Build.
            float eyeSize = (0.5f + 1.2f * shine) * pulse;
            for (int i = 0; i < _eyes.Count; i++)
            {
                _eyes[i].localScale = Vector3.one * (0.012f + 0.012f * eyeSize);
            }

            if (_lamp != null)
            {
                // Lamp brightness runs from 0.15 at shine 0 to 1.3 at full shine, times the pulse.
                _lamp.intensity = Mathf.Lerp(0.15f, 1.3f, shine) * pulse;
            }

            if (_motes != null)
            {
                ParticleSystem.EmissionModule emission = _motes.emission;
                // The emission multiplier runs from 1 to MoteCount/2 with shine, e.g. 12 at full
                // shine with MoteCount 24.
                emission.rateOverTimeMultiplier = Mathf.Lerp(1f, MoteCount / 2f, shine);
            }

            Vector3 tip = _tip.position;
            // Tip speed in units per second, from the world movement since the last frame; the
            // 0.001 floor avoids dividing by a zero delta time.
            float tipSpeed = (tip - _lastTip).magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            _lastTip = tip;

            if (_flight == null)
            {
                // A held spear leaves a trail only while its tip moves faster than 5 units per
                // second and shine is above 0.2.
                _trail.emitting = tipSpeed > 5f && shine > 0.2f;
            }

            Arcs(now, shine);
            Hunt();

            // Feathers appear only when a Player owns the spear and shine is above 0.6, spaced 9
            // to 16 seconds apart, and not at effect level Off.
            if (_owner != null && shine > 0.6f && now >= _featherAt && LegendFx.Level != FxLevel.Off)
            {
                _featherAt = now + Random.Range(9f, 16f);
                LegendFx.Show(FeatherLook, _socket.position, Quaternion.identity, Every, 2f, FxNear.Hand);
            }
        }

        private void Arcs(float now, float shine)
        {
            if (_crawl == null)
            {
                return;
            }

            if (now < _arcAt)
            {
                return;
            }

            // The arc alternates. A shown arc is always hidden at the next tick, and a hidden one
            // sparks with chance 0.15 + 0.6 × shine, which is 0.75 at full shine. A spark lasts
            // 0.06 to 0.14 s and a gap 0.12 to 0.5 s.
            bool spark = !_crawl.enabled && Random.value < 0.15f + 0.6f * shine;
            _arcAt = now + (spark ? Random.Range(0.06f, 0.14f) : Random.Range(0.12f, 0.5f));
            _crawl.enabled = spark;
            if (!spark)
            {
                return;
            }

            // Points run evenly from seat to tip, with the inner seven jittered inside a sphere of
            // radius 0.035 × (0.5 + shine), 0.0525 at full shine.
            Vector3 from = _socket.position;
            Vector3 to = _tip.position;
            float wiggle = 0.035f * (0.5f + shine);
            for (int i = 0; i < ArcPoints; i++)
            {
                float along = i / (float)(ArcPoints - 1);
                _arc[i] = Vector3.Lerp(from, to, along)
                    + (i == 0 || i == ArcPoints - 1 ? Vector3.zero : Random.insideUnitSphere * wiggle);
            }

            _crawl.SetPositions(_arc);
            _crawl.widthMultiplier = 0.008f + 0.012f * shine;
        }

        private void Hunt()
        {
            if (_seek == null || _flight == null)
            {
                return;
            }

            // With no target the line is hidden; otherwise it is redrawn each frame from the tip
            // to the target's centre.
            Character hunted = _flight.Hunted;
            if (hunted == null)
            {
                if (_seek.enabled)
                {
                    _seek.enabled = false;
                }

                return;
            }

            _seek.enabled = true;
            _seek.SetPosition(0, _tip.position);
            _seek.SetPosition(1, hunted.GetCenterPoint());
        }

        private float Shine()
        {
            // A spear in flight always shines fully; one with no owner is dark.
            if (_flight != null)
            {
                return 1f;
            }

            if (_owner == null)
            {
                return 0f;
            }

            if (_owner == Player.m_localPlayer)
            {
                // For the local player the held weapon's glow state decides the shine; if
                // LegendGlow.Grows returns false the spear shines fully.
                if (LegendGlow.Grows(_owner.GetCurrentWeapon(), out Legend legend, out bool holder, out float held))
                {
                    return LegendGlow.Shine(holder, held);
                }

                return 1f;
            }

            // Other players' spears read the shared value; the -1 default comes back when nothing
            // is read and shows as 0.3.
            float read = LegendLit.Read(_owner, GlowKey, -1f);
            return read < 0f ? 0.3f : read;
        }

        /// <summary>
        /// Local-space points in the head mesh: Tip at one end of the long axis, Socket at the
        /// widest point along it, Side a unit axis across the shaft.
        /// </summary>
        private sealed class Shape
        {
            internal Vector3 Tip;
            internal Vector3 Socket;
            internal Vector3 Side;
        }
    }

    /// <summary>
    /// Dresses the Spear of Destiny and its own flight with the Allfather's light. The look rides the
    /// spear, so it is there whether the spear is held, thrown, or sitting in a chest somewhere.
    /// </summary>
    [HarmonyPatch]
    internal static class OdinsGungnirLook
    {
        /// <summary>
        /// Minimum seconds between kill halos, counted across all kills.
        /// </summary>
        private const float HaloEvery = 6f;

        /// <summary>
        /// The look saved by Forge; Struck does nothing while it is null.
        /// </summary>
        private static AllfatherLook _look;
        private static float _haloAt;

        internal static string Forge(GameObject prefab, Legend legend, AllfatherLook look)
        {
            // The settings go into GungnirAura's statics before any aura is added, because each
            // aura reads them when it builds.
            _look = look;
            GungnirAura.Gold = look.Gold;
            GungnirAura.Eye = look.Eye;
            GungnirAura.RuneCount = look.Runes;
            GungnirAura.MoteCount = look.Motes;
            GungnirAura.FeatherLook = look.Feather;

            int dressed = 0;
            // Parts named after the model inside the item prefab get the aura; parts that already
            // carry one are skipped, so a second Forge adds no duplicates.
            if (prefab != null && !string.IsNullOrEmpty(legend.Model))
            {
                foreach (Transform part in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (part.name == legend.Model && part.GetComponent<GungnirAura>() == null)
                    {
                        part.gameObject.AddComponent<GungnirAura>();
                        dressed++;
                    }
                }
            }

            // The loose model from the bundle is dressed too, when a model name is set.
            GameObject loose = string.IsNullOrEmpty(legend.Model)
                ? null
                : SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            if (loose != null && loose.GetComponent<GungnirAura>() == null)
            {
                loose.AddComponent<GungnirAura>();
                dressed++;
            }

            // The thrown copy is looked up as the prefab name plus _Throw, and its MP_ThrowLook
            // parts are dressed.
            GameObject thrown = PrefabManager.Instance.GetPrefab(legend.Prefab + "_Throw");
            if (thrown != null)
            {
                foreach (Transform part in thrown.GetComponentsInChildren<Transform>(true))
                {
                    if (part.name == "MP_ThrowLook" && part.GetComponent<GungnirAura>() == null)
                    {
                        part.gameObject.AddComponent<GungnirAura>();
                        dressed++;
                    }
                }
            }

            // The count becomes a phrase for the caller's report, e.g. three dressed parts give ",
            // and the Allfather's light on 3 look(s)".
            return ", and the Allfather's light on " + dressed + " look(s)";
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Struck(Character __instance, HitData hit)
        {
            // Runs after every Character.Damage call. It goes on only when Forge has run, effects
            // are not blind, the target is not the local player, and GameAccess.ByLocal accepts
            // the hit for the local player.
            Player local = Player.m_localPlayer;
            if (_look == null || __instance == null || hit == null || local == null || __instance == local
                || LegendFx.Blind || !GameAccess.ByLocal(hit, local))
            {
                return;
            }

            // The legend comes from the held weapon, or else from the item ReturningThrow.Flying
            // reports; without an allfather_look state on it, no effects play.
            ItemDrop.ItemData held = local.GetCurrentWeapon();
            ItemDrop.ItemData thrown = ReturningThrow.Flying(local);
            Legend armed = SupporterLegendaries.Of(held) ?? (thrown != null ? SupporterLegendaries.Of(thrown) : null);
            if (LegendLibrary.StateOf<AllfatherLook>(armed, "allfather_look") == null)
            {
                return;
            }

            try
            {
                // A hit point within 0.1 of the world origin is treated as unset, and the target's
                // centre is used instead.
                Vector3 wound = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : __instance.GetCenterPoint();
                // The spark always plays, while the second burst is skipped at effect level Off;
                // both are tinted with the look's gold.
                GameObject burst = LegendFx.Show(_look.Spark, wound, Quaternion.identity, 1f, 1f, FxNear.Push);
                if (burst != null)
                {
                    LegendKit.Drench(burst, _look.Gold, 2.6f);
                }

                if (LegendFx.Level != FxLevel.Off)
                {
                    GameObject star = LegendFx.Show(_look.Hit, wound, Quaternion.identity, 0.7f, 1f, FxNear.Push);
                    if (star != null)
                    {
                        LegendKit.Drench(star, _look.Gold, 2.4f);
                    }
                }

                // On the target's death a halo and a cry play, at most every six seconds, and only
                // if the weapon held at hit time passes LegendGlow.Grows with holding true and
                // heldFor at least 0.999.
                LegendSlain.When(__instance, "gungnir", (slain, at) =>
                {
                    if (Time.time >= _haloAt && held != null && local != null
                        && LegendGlow.Grows(held, out Legend legend, out bool holding, out float heldFor)
                        && holding && heldFor >= 0.999f)
                    {
                        _haloAt = Time.time + HaloEvery;
                        GameObject ring = LegendFx.Show(_look.Halo, OdinsTwinBlades.HandOf(local, false),
                            Quaternion.identity, 0.8f, 1.5f, FxNear.Hand);
                        if (ring != null)
                        {
                            LegendKit.Drench(ring, _look.Gold, 3f);
                        }

                        OdinsTwinBlades.Show(_look.Cry, local.GetCenterPoint());
                    }
                });
            }
            catch (System.Exception exception)
            {
                // Effect failures are logged here and do not propagate out of the postfix.
                LegendKit.Warn("Gungnir's sparks went out", exception);
            }
        }
    }
}
