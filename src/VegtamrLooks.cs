/*
 * Supplies the line-based visuals behind Vegtamr's calls: a static helper that builds tinted
 * lines, lays them out as circles that can follow the ground, tints effects and finds a stone
 * mesh, plus four self-running components. VegtamrRing and VegtamrStreak are created by a static
 * call and destroy themselves once their life fraction reaches one. VegtamrMarker stays until
 * something else destroys it, and Place moves it. VegtamrCairn removes itself at its Until time.
 * Every component passes each line it got from Line to Drop in OnDestroy, so the material Line
 * assigned is destroyed with it.
 */
using System;
using System.Collections;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace CysaRa.Content
{
    // Shared look pieces for Vegtamr's calls: the two tones, line setup, circles that hug
    // the ground, particle tinting, and a borrowed stone mesh.
    internal static class VegtamrLooks
    {
        internal static readonly Color Storm = new Color(0.66f, 0.82f, 1f, 1f);
        internal static readonly Color HelGrey = new Color(0.52f, 0.58f, 0.7f, 1f);

        /// <summary>
        /// Creates a world-space line on the given object. positionCount is at least two, so asking
        /// for 0 or 1 points still gives a segment. Start and end colours both start as the tone,
        /// and the components below overwrite them every frame to fade.
        /// </summary>
        internal static LineRenderer Line(GameObject on, Color tone, float width, int points, bool loop = false)
        {
            LineRenderer line = on.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.positionCount = Mathf.Max(2, points);
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // This material is destroyed again by Drop, so every host that calls Line must call
            // Drop on that line when it dies.
            line.sharedMaterial = LegendKit.Energy(tone);
            line.startColor = line.endColor = tone;
            return line;
        }

        /// <summary>
        /// Only the material is destroyed here; the LineRenderer goes away with its GameObject. A
        /// null line or a null material is skipped.
        /// </summary>
        internal static void Drop(LineRenderer line)
        {
            if (line != null && line.sharedMaterial != null) UnityEngine.Object.Destroy(line.sharedMaterial);
        }

        // Walking height wherever the circle sits.
        internal static float Floor(Vector3 at, float fallback)
        {
            // Without a ZoneSystem the fallback height comes back unchanged.
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null) return fallback;
            // Both probes start three units above the fallback height, and the result never goes
            // below water level, so a circle over water lies on the surface. Solid height is tried
            // first, and ground height is used only when that probe fails.
            if (zone.GetSolidHeight(new Vector3(at.x, fallback + 3f, at.z), out float h, 2)) return Mathf.Max(h, zone.m_waterLevel);
            return Mathf.Max(zone.GetGroundHeight(new Vector3(at.x, fallback + 3f, at.z)), zone.m_waterLevel);
        }

        /// <summary>
        /// Rewrites every point of the line as a circle around at. turn shifts the start angle in
        /// radians. jag scales each point's radius by a random factor within 1 ± jag, so jag 0.1 on
        /// radius 5 gives radii from 4.5 to 5.5. With hug, each point is set to the floor under it
        /// plus 0.14, so the ring follows the terrain.
        /// </summary>
        internal static void Circle(LineRenderer line, Vector3 at, float radius, float jag, float turn, bool hug)
        {
            if (line == null) return;
            int n = line.positionCount;
            for (int i = 0; i < n; i++)
            {
                // The angle is in radians; with 40 points each step is 2π/40, about 0.157.
                float deg = turn + Mathf.PI * 2f * i / n;
                float r = radius * (1f + (jag > 0f ? UnityEngine.Random.Range(-jag, jag) : 0f));
                Vector3 p = at + new Vector3(Mathf.Cos(deg) * r, 0f, Mathf.Sin(deg) * r);
                if (hug) p.y = Floor(p, at.y) + 0.14f;
                line.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Recolours every particle system and light under the object, inactive ones included. A
        /// null object is ignored.
        /// </summary>
        internal static void Tone(GameObject made, Color tone)
        {
            if (made == null) return;
            foreach (ParticleSystem fx in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = fx.main;
                // The particles' original start alpha is kept, so transparency authored in the
                // effect survives the recolour.
                Color keep = main.startColor.color;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(tone.r, tone.g, tone.b, keep.a));
            }
            foreach (Light l in made.GetComponentsInChildren<Light>(true)) l.color = tone;
        }

        /// <summary>
        /// Cache for the borrowed stone. _looked makes the search run once, so a failed search is
        /// not retried and the cube fallback stays.
        /// </summary>
        private static Mesh _stone;
        private static Material[] _rock;
        private static bool _looked;

        /// <summary>
        /// Tries the names in order and takes the first prefab that has a child MeshFilter with a
        /// mesh and a renderer with at least one material.
        /// </summary>
        internal static void Stones(out Mesh mesh, out Material[] mats)
        {
            if (!_looked)
            {
                _looked = true;
                foreach (string name in new[] { "Stone", "stone", "Pickable_Stone" })
                {
                    GameObject src = LegendKit.Prefab(name);
                    MeshFilter filter = src != null ? src.GetComponentInChildren<MeshFilter>(true) : null;
                    MeshRenderer render = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                    if (filter != null && filter.sharedMesh != null && render != null && render.sharedMaterials.Length > 0)
                    {
                        _stone = filter.sharedMesh;
                        _rock = render.sharedMaterials;
                        break;
                    }
                }
                if (_stone == null)
                {
                    // No stone prefab found: keep a cube of our own so the cairn still stands.
                    GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    _stone = fallback.GetComponent<MeshFilter>().sharedMesh;
                    var cold = new Material(Shader.Find("Standard")) { color = new Color(0.36f, 0.37f, 0.38f) };
                    _rock = new[] { cold };
                    // Only the temporary cube object is destroyed; its mesh was already stored in
                    // _stone.
                    UnityEngine.Object.Destroy(fallback);
                }
            }
            mesh = _stone;
            mats = _rock;
        }
    }

    // A bright ring thrown outward and gone.
    internal sealed class VegtamrRing : MonoBehaviour
    {
        private LineRenderer _line;
        private Vector3 _at;
        private float _from, _to, _born, _life, _jag, _width;
        private Color _tone;

        /// <summary>
        /// Makes nothing when LegendFx.Allow refuses. The start radius is at least 0.1, the end
        /// radius is never below the start, and life is at least 0.1 seconds. Width is capped at
        /// 12% of the end radius, but that cap never goes below 0.05. A ring growing to 2 with
        /// width 0.5 is therefore drawn 0.24 wide.
        /// </summary>
        internal static void Burst(Vector3 at, float from, float to, float life, Color tone, float width, float jag)
        {
            if (!LegendFx.Allow()) return;
            GameObject host = new GameObject("MP_VegtamrRing");
            host.transform.position = at;
            VegtamrRing r = host.AddComponent<VegtamrRing>();
            r._at = at;
            r._from = Mathf.Max(0.1f, from);
            r._to = Mathf.Max(r._from, to);
            r._born = Time.time;
            r._life = Mathf.Max(0.1f, life);
            r._jag = jag;
            r._width = Mathf.Min(width, Mathf.Max(0.05f, r._to * 0.12f));
            r._tone = tone;
            // The line is built with the uncapped width, but the Draw call below sets the capped
            // _width before the first frame shows.
            r._line = VegtamrLooks.Line(host, tone, width, LegendFx.Many(40, 64), true);
            r.Draw(0f);
        }

        private void Draw(float t)
        {
            float ease = 1f - (1f - t) * (1f - t); // fast at first, then easing to the edge
            // t * 1.3 slowly turns the jag pattern. At t = 0.5 the ease is 0.75, so the ring is
            // three quarters of the way out while its alpha is 0.5 and its width is 70%.
            VegtamrLooks.Circle(_line, _at, Mathf.Lerp(_from, _to, ease), _jag, t * 1.3f, true);
            Color c = new Color(_tone.r, _tone.g, _tone.b, Mathf.Clamp01(1f - t));
            _line.startColor = _line.endColor = c;
            _line.widthMultiplier = _width * (1f - 0.6f * t);
        }

        private void Update()
        {
            float t = (Time.time - _born) / _life;
            // The ring ends when its life fraction reaches 1 or its line is gone; OnDestroy then
            // frees the material.
            if (t >= 1f || _line == null) { Destroy(gameObject); return; }
            Draw(t);
        }

        private void OnDestroy() { VegtamrLooks.Drop(_line); }
    }

    // One jagged line of Hel's blue from a point to a point or a follower, rerolled each frame as it fades.
    // The bright jag wanders around the middle; a second, wider straight line gives it glow.
    internal sealed class VegtamrStreak : MonoBehaviour
    {
        private const int Points = 24;
        private LineRenderer _line, _glow;
        private Vector3 _from, _to;
        private float _born, _life;
        private Transform _follow;

        /// <summary>
        /// Life is at least 0.2 seconds. The core line and the glow line sit on separate objects
        /// because one GameObject can hold only one LineRenderer. The component is returned so the
        /// caller can keep hold of it.
        /// </summary>
        internal static VegtamrStreak Lay(Vector3 from, Vector3 to, float life, Transform follow)
        {
            GameObject host = new GameObject("MP_VegtamrStreak");
            VegtamrStreak s = host.AddComponent<VegtamrStreak>();
            s._from = from;
            s._to = to;
            s._born = Time.time;
            s._life = Mathf.Max(0.2f, life);
            s._follow = follow;
            s._line = VegtamrLooks.Line(host, VegtamrLooks.Storm, 0.16f, Points, false);
            GameObject side = new GameObject("glow");
            side.transform.SetParent(host.transform, false);
            s._glow = VegtamrLooks.Line(side, VegtamrLooks.HelGrey, 0.55f, Points, false);
            s.Draw(0f);
            return s;
        }

        private void Draw(float t)
        {
            // For the first 35% of its life the far end tracks the follower, 0.9 above its pivot.
            // After that, or once the follower is gone, the far end goes back to the fixed _to.
            Vector3 to = _follow != null && t < 0.35f ? _follow.position + Vector3.up * 0.9f : _to;
            Vector3 d = to - _from;
            // across is horizontal and at right angles to the streak. For a near-vertical streak
            // the cross product almost vanishes, so world right is used instead.
            Vector3 across = Vector3.Cross(d.normalized, Vector3.up);
            if (across.sqrMagnitude < 0.01f) across = Vector3.right;
            across.Normalize();
            // The wander amplitude shrinks from 0.45 at birth to 0.225 at the end.
            float wander = 0.45f * (1f - t * 0.5f);
            for (int i = 0; i < Points; i++)
            {
                // k runs from 0 to 1 along the 24 points. pin = sin(πk) is 0 at both ends and 1 in
                // the middle, and the end points are never offset, so the streak always meets its
                // endpoints. Vertical offsets are 60% of horizontal ones.
                float k = i / (float)(Points - 1);
                Vector3 p = _from + d * k;
                float pin = Mathf.Sin(k * Mathf.PI); // pinned at both ends
                if (i > 0 && i < Points - 1)
                    p += across * (UnityEngine.Random.Range(-wander, wander) * pin) + Vector3.up * (UnityEngine.Random.Range(-wander, wander) * 0.6f * pin);
                _line.SetPosition(i, p);
                // The glow line stays straight from _from to the current end.
                _glow.SetPosition(i, Vector3.Lerp(_from, to, k));
            }
            // Both lines fade out together. The core runs from storm blue to white, and the glow
            // is fainter and narrows to 30% of its width.
            float f = Mathf.Clamp01(1f - t);
            _line.startColor = new Color(VegtamrLooks.Storm.r, VegtamrLooks.Storm.g, VegtamrLooks.Storm.b, f);
            _line.endColor = new Color(1f, 1f, 1f, f);
            _glow.startColor = new Color(VegtamrLooks.HelGrey.r, VegtamrLooks.HelGrey.g, VegtamrLooks.HelGrey.b, f * 0.35f);
            _glow.endColor = new Color(VegtamrLooks.Storm.r, VegtamrLooks.Storm.g, VegtamrLooks.Storm.b, f * 0.5f);
            _glow.widthMultiplier = 0.55f * (1f - 0.7f * t);
        }

        private void Update()
        {
            float t = (Time.time - _born) / _life;
            if (t >= 1f || _line == null || _glow == null) { Destroy(gameObject); return; }
            Draw(t);
        }

        private void OnDestroy()
        {
            VegtamrLooks.Drop(_line);
            VegtamrLooks.Drop(_glow);
        }
    }

    // A ring with a beam up it, pinned where a strike is aimed.
    internal sealed class VegtamrMarker : MonoBehaviour
    {
        private LineRenderer _ring, _pin;
        private Vector3 _at;
        private float _radius = 1.4f;

        /// <summary>
        /// Starts at the origin with radius 1.4 until Place is called. Update never destroys it, so
        /// it stays until destroyed from outside.
        /// </summary>
        internal static VegtamrMarker Make()
        {
            GameObject host = new GameObject("MP_VegtamrMarker");
            VegtamrMarker m = host.AddComponent<VegtamrMarker>();
            m._ring = VegtamrLooks.Line(host, VegtamrLooks.Storm, 0.07f, 36, true);
            GameObject pinGo = new GameObject("pin");
            pinGo.transform.SetParent(host.transform, false);
            m._pin = VegtamrLooks.Line(pinGo, VegtamrLooks.Storm, 0.05f, 2, false);
            return m;
        }

        /// <summary>
        /// Only stores the position and radius and sets the colours; Update redraws the shape every
        /// frame. good picks the storm tone, otherwise a reddish one. The pin fades from 0.9 alpha
        /// at the ground to clear at the top.
        /// </summary>
        internal void Place(Vector3 at, float radius, bool good)
        {
            _at = at;
            _radius = radius;
            Color c = good ? VegtamrLooks.Storm : new Color(0.9f, 0.4f, 0.35f, 1f);
            _ring.startColor = _ring.endColor = c;
            _pin.startColor = new Color(c.r, c.g, c.b, 0.9f);
            _pin.endColor = new Color(c.r, c.g, c.b, 0f);
        }

        private void Update()
        {
            if (_ring == null || _pin == null) return;
            // The radius pulses by ±12% at 9 radians per second, about 1.4 pulses per second, with
            // a slight jag and a slow turn.
            float swell = 1f + 0.12f * Mathf.Sin(Time.time * 9f);
            VegtamrLooks.Circle(_ring, _at, _radius * swell, 0.05f, Time.time * 0.8f, true);
            // The pin stands from 0.1 to 3.2 units above the aimed point.
            _pin.SetPosition(0, _at + Vector3.up * 0.1f);
            _pin.SetPosition(1, _at + Vector3.up * 3.2f);
        }

        private void OnDestroy()
        {
            VegtamrLooks.Drop(_ring);
            VegtamrLooks.Drop(_pin);
        }
    }

    // A stack of stones on its own spot, with a beam, a lamp and a ring around,
    // holding until its time is up.
    internal sealed class VegtamrCairn : MonoBehaviour
    {
        /// <summary>
        /// An absolute Time.time deadline, read by both Standing and Update.
        /// </summary>
        internal float Until;
        internal float Radius = 6f;
        /// <summary>
        /// Name of an effect shown now and then above the cairn; empty means no effect.
        /// </summary>
        internal string Spark = "";
        private LineRenderer _ring, _beacon;
        private Light _lamp;
        private float _sparkAt, _born;

        /// <summary>
        /// Gives the cairn a random yaw, so each stack faces a different way. The stones are
        /// stacked before the ring, beacon and lamp are added.
        /// </summary>
        internal static VegtamrCairn Raise(Vector3 at, float life, float radius, string spark)
        {
            GameObject host = new GameObject("MP_VegtamrCairn");
            host.transform.position = at;
            host.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            VegtamrCairn c = host.AddComponent<VegtamrCairn>();
            c.Until = Time.time + life;
            c.Radius = radius;
            c.Spark = spark;
            c._born = Time.time;
            c.Stack();
            c._ring = VegtamrLooks.Line(host, VegtamrLooks.Storm, 0.06f, 56, true);
            // The ring is laid once, with no jag, and Update only recolours it. It therefore keeps
            // the ground shape it had when the cairn was raised.
            VegtamrLooks.Circle(c._ring, at, radius, 0f, 0f, true);
            GameObject beam = new GameObject("beacon");
            beam.transform.SetParent(host.transform, false);
            c._beacon = VegtamrLooks.Line(beam, VegtamrLooks.Storm, 0.12f, 2, false);
            // The beacon runs from 0.75 to 5.5 units above the cairn in world space.
            c._beacon.SetPosition(0, at + Vector3.up * 0.75f);
            c._beacon.SetPosition(1, at + Vector3.up * 5.5f);
            c._beacon.startColor = new Color(0.85f, 0.93f, 1f, 0.85f);
            c._beacon.endColor = new Color(VegtamrLooks.Storm.r, VegtamrLooks.Storm.g, VegtamrLooks.Storm.b, 0f);
            GameObject lampGo = new GameObject("lamp");
            lampGo.transform.SetParent(host.transform, false);
            lampGo.transform.localPosition = Vector3.up * 1.1f;
            c._lamp = FxCalm.Calm(lampGo.AddComponent<Light>());
            c._lamp.type = LightType.Point;
            c._lamp.color = VegtamrLooks.Storm;
            c._lamp.range = 6f;
            // 1.6 is the base intensity that Update later multiplies by flicker and fade.
            c._lamp.intensity = 1.6f;
            c._lamp.shadows = LightShadows.None;
            return c;
        }

        /// <summary>
        /// Each stone's scale is k = size / natural × 1.6, where natural is the mesh's bounds
        /// diagonal. A mesh with diagonal 1 gives the bottom stone a scale of about 0.99. Stones
        /// get less flat going up, with flatten running from 0.55 to 0.95.
        /// </summary>
        private void Stack()
        {
            VegtamrLooks.Stones(out Mesh mesh, out Material[] mats);
            if (mesh == null) return;
            float natural = Mathf.Max(0.05f, mesh.bounds.size.magnitude);
            float[] size = { 0.62f, 0.50f, 0.40f, 0.30f, 0.20f };
            float rise = 0f;
            for (int i = 0; i < size.Length; i++)
            {
                GameObject stone = new GameObject("stone");
                stone.transform.SetParent(transform, false);
                float k = size[i] / natural * 1.6f;
                float flatten = 0.55f + 0.1f * i;
                stone.transform.localScale = new Vector3(k, k * flatten, k * (0.85f + 0.1f * UnityEngine.Random.value));
                stone.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-8f, 8f));
                stone.transform.localPosition = new Vector3(UnityEngine.Random.Range(-0.03f, 0.03f), rise + size[i] * flatten * 0.45f, UnityEngine.Random.Range(-0.03f, 0.03f));
                // Trace for the bottom stone: its centre sits at 0.62 × 0.55 × 0.45 ≈ 0.153, and
                // rise becomes 0.62 × 0.55 × 0.78 ≈ 0.266 for the next stone.
                rise += size[i] * flatten * 0.78f; // near-touching
                MeshFilter f = stone.AddComponent<MeshFilter>();
                f.sharedMesh = mesh;
                MeshRenderer r = stone.AddComponent<MeshRenderer>();
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        /// <summary>
        /// this != null uses Unity's overloaded comparison, so a destroyed cairn reads as not
        /// standing even while a reference to it is still held.
        /// </summary>
        internal bool Standing { get { return this != null && Time.time < Until; } }

        /// <summary>
        /// A point counts as near when its horizontal distance is within Radius and its height
        /// difference is under 6. With radius 6, a point 5 away and 4 below counts, but one 7 below
        /// does not.
        /// </summary>
        internal bool Near(Vector3 at)
        {
            Vector3 d = at - transform.position;
            d.y = 0f;
            return d.sqrMagnitude <= Radius * Radius && Mathf.Abs(at.y - transform.position.y) < 6f;
        }

        private void Update()
        {
            float now = Time.time;
            if (now >= Until) { Destroy(gameObject); return; }
            // Over the first 0.35 seconds the cairn's transform grows in height from 0.02 to full.
            // The world-space lines are not affected by this. Afterwards the scale is reset to one
            // a single time.
            float risen = Mathf.Clamp01((now - _born) / 0.35f);
            if (risen < 1f) transform.localScale = new Vector3(1f, Mathf.SmoothStep(0.02f, 1f, risen), 1f);
            else if (transform.localScale.y != 1f) transform.localScale = Vector3.one;
            // hold stays at 1 until the last two seconds, then falls to 0; with one second left it
            // is 0.5.
            float hold = Mathf.Clamp01((Until - now) / 2f); // thins out before it goes
            // flicker ranges from 0.75 to 1. The Perlin noise is seeded by the cairn's x position,
            // so nearby cairns flicker differently.
            float flicker = 0.75f + 0.25f * Mathf.PerlinNoise(now * 3.1f, transform.position.x);
            if (_lamp != null) _lamp.intensity = 1.6f * flicker * hold;
            if (_ring != null)
            {
                Color c = new Color(VegtamrLooks.Storm.r, VegtamrLooks.Storm.g, VegtamrLooks.Storm.b, 0.55f * hold * flicker);
                _ring.startColor = _ring.endColor = c;
            }
            if (_beacon != null) _beacon.startColor = new Color(0.85f, 0.93f, 1f, 0.85f * hold * flicker);
            // _sparkAt starts at 0, so the first spark fires on the first frame. Later sparks are
            // spaced by LegendFx.Slow(1.8, 1.1).
            if (now >= _sparkAt && !string.IsNullOrEmpty(Spark))
            {
                _sparkAt = now + LegendFx.Slow(1.8f, 1.1f);
                VegtamrLooks.Tone(LegendFx.Show(Spark, transform.position + Vector3.up * 0.9f, Quaternion.identity, 0.6f, 1.5f, FxNear.Ground), VegtamrLooks.Storm);
            }
        }

        private void OnDestroy()
        {
            VegtamrLooks.Drop(_ring);
            VegtamrLooks.Drop(_beacon);
        }
    }
}
