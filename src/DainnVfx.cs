/*
 * Five self-contained effect components, each of which builds its own renderers, animates from
 * Time.time every frame and destroys its own game object when its character is gone or its time
 * runs out. DainnTally draws a camera-facing mesh of tally strokes over a character. DainnOath
 * draws a sagging line from a player's hand to a character. DainnField draws ground rings, a spear
 * fence and a lamp. DainnShade rises, lunges and sinks, invoking its Struck callback once.
 * DainnRing draws a widening circle. Every OnDestroy destroys the meshes and materials that
 * component holds, so removing the game object is enough to clean up.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // ---- the tally marker ----------------------------------------------
    // A row of strokes held above the head of each thing Dáinn is
    // counting, always turned to face the camera.  When sealed, it turns
    // dark and is barred across.

    internal sealed class DainnTally : MonoBehaviour
    {
        /// <summary>
        /// The game object is destroyed in LateUpdate once this is null or dead.
        /// </summary>
        internal Character Who;
        /// <summary>
        /// Strokes drawn; Build clamps this to between 0 and Cap, with Cap treated as at least 1.
        /// </summary>
        internal int       Count;
        internal int       Cap    = 10;
        internal Color     Tone   = Color.red;
        /// <summary>
        /// Sealed alone shows nothing: the dark, barred look appears only while Time.time is below
        /// SealedUntil.
        /// </summary>
        internal bool      Sealed;
        internal float     SealedUntil;

        MeshFilter   _filter;
        MeshRenderer _shown;
        Mesh         _mesh;
        /// <summary>
        /// -1 matches no Count, so the first LateUpdate that survives its checks always builds the
        /// mesh.
        /// </summary>
        int          _drawn = -1;
        bool         _drawnSealed;
        /// <summary>
        /// Time of the last Pulse; LateUpdate turns it into a 0.35 s pop in size and brightness.
        /// </summary>
        float        _pulse;

        /// <summary>
        /// The mesh created here is owned by this component and destroyed in OnDestroy.
        /// </summary>
        void Awake()
        {
            _filter = gameObject.AddComponent<MeshFilter>();
            _shown  = gameObject.AddComponent<MeshRenderer>();
            _shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _shown.receiveShadows    = false;
            _mesh = new Mesh { name = "MP_DainnTally" };
            _filter.sharedMesh = _mesh;
        }

        internal void Pulse() { _pulse = Time.time; }

        /// <summary>
        /// Stroke width, stroke height and the gap between bundles, in local units before the scale
        /// k is applied.
        /// </summary>
        const float Stroke = 0.022f;
        const float Tall   = 0.15f;
        const float Gap    = 0.05f;

        void LateUpdate()
        {
            if (Who == null || Who.IsDead()) { Object.Destroy(gameObject); return; }

            // The sealed look is kept on its own clock.
            bool black = Sealed && Time.time < SealedUntil;
            // With no count left, the tally still stays while the sealed look is running, then
            // goes.
            if (Count <= 0 && !black) { Object.Destroy(gameObject); return; }
            // Rebuilds only when the count or sealed look changed; otherwise the existing mesh is
            // reused.
            if (Count != _drawn || black != _drawnSealed) Build(black);

            // Scale follows character size, e.g. radius 1 gives 1.6, radius 0.3 clamps up to 0.8
            // and radius 3 clamps down to 3.2.
            float k = Mathf.Clamp(Who.GetRadius() * 1.6f, 0.8f, 3.2f);
            transform.position = Who.GetTopPoint() + Vector3.up * (0.22f * k);
            var cam = Utils.GetMainCamera();
            // Copying the camera's rotation keeps the mesh plane parallel to the view.
            if (cam != null) transform.rotation = cam.transform.rotation;
            // pop is 1 at a pulse, 0.5 after 0.175 s and 0 from 0.35 s on; the scale then peaks at
            // 1.35 k.
            float pop = Mathf.Clamp01(1f - (Time.time - _pulse) / 0.35f);
            transform.localScale = Vector3.one * k * (1f + 0.35f * pop);

            // No tint is applied until a material has been assigned to the renderer.
            if (_shown.sharedMaterial == null) return;
            Color c = black
                ? new Color(0.3f, 0.01f, 0.03f, 1f)
                : Tone;
            // Ranges 0.7 to 1.0; the instance ID shifts the phase so tallies do not flicker in
            // step.
            float flicker = 0.85f + Tall * Mathf.Sin(Time.time * 7.3f + GetInstanceID());
            // The colour factor reaches up to 2.0 right after a pulse.
            LegendKit.Tint(_shown.sharedMaterial, c * (flicker + pop), 2.2f);
        }

        void Build(bool black)
        {
            // Four strokes in a bundle, crossed by a fifth.  More than one
            // bundle keeps growing the same way, to the right.
            _drawn       = Count;
            _drawnSealed = black;

            var verts = new System.Collections.Generic.List<Vector3>(96);
            var tris  = new System.Collections.Generic.List<int>(144);

            // E.g. Count 13 with Cap 10 draws 10 strokes; Cap 0 still allows one.
            int drawn = Mathf.Clamp(Count, 0, Mathf.Max(1, Cap));
            // Rounds up: 7 strokes make 2 bundles.
            int bundles = (drawn + 4) / 5;
            // Four stroke pitches of 0.0484 plus the gap, 0.2436 per bundle.
            float advance = (Stroke * 2.2f) * 4 + Gap;
            // Two bundles give 0.4372 wide; at least one bundle's width is used even with no
            // strokes, so the sealed bars still have a span. Halving it centres the row on the
            // origin.
            float width   = Mathf.Max(1, bundles) * advance - Gap;
            float left    = -width * 0.5f;

            for (int i = 0; i < drawn; i++)
            {
                // E.g. stroke 7 falls in bundle 1 at position 2.
                int   b   = i / 5;
                int   inB = i % 5;
                float x0  = left + b * advance;
                // Positions 0 to 3 are upright strokes; position 4 is a diagonal from just left of
                // the first stroke, low, to just right of the fourth, high.
                if (inB < 4)
                {
                    float x = x0 + inB * (Stroke * 2.2f);
                    Quad(verts, tris, new Vector3(x, -Tall * 0.5f, 0f), new Vector3(x, Tall * 0.5f, 0f), Stroke);
                }
                else
                {
                    // The fifth stroke, across the four.
                    Quad(verts, tris, new Vector3(x0 - Stroke, -Tall * 0.36f, 0f),
                        new Vector3(x0 + 3 * (Stroke * 2.2f) + Stroke, Tall * 0.36f, 0f), Stroke * 0.9f);
                }
            }

            // The bar half-length is half of max(width, 0.2) plus 0.044, e.g. one bundle gives
            // 0.144; the middle bar is thicker and two thinner bars sit at 0.62 of the stroke
            // height above and below.
            if (black)
            {
                // ...and three bars across the lot of them.
                float debt = Mathf.Max(width, 0.2f) * 0.5f + 0.044f;
                Quad(verts, tris, new Vector3(-debt, 0f, 0f), new Vector3(debt, 0f, 0f), Stroke * 1.3f);
                Quad(verts, tris, new Vector3(-debt, Tall * 0.62f, 0f), new Vector3(debt, Tall * 0.62f, 0f), Stroke * 0.7f);
                Quad(verts, tris, new Vector3(-debt, -Tall * 0.62f, 0f), new Vector3(debt, -Tall * 0.62f, 0f), Stroke * 0.7f);
            }

            // Clearing first drops the old triangles, which could otherwise index past a shorter
            // new vertex list; vertices must be set before the triangles that refer to them.
            _mesh.Clear();
            _mesh.SetVertices(verts);
            _mesh.SetTriangles(tris, 0);
            // New bounds keep culling in step with the changed width.
            _mesh.RecalculateBounds();
        }

        /// <summary>
        /// Appends a rectangle of the given width along a to b in the XY plane, with vertices at
        /// both ends offset perpendicular to the segment. A zero-length segment gives a zero offset
        /// and a degenerate quad.
        /// </summary>
        static void Quad(System.Collections.Generic.List<Vector3> verts,
            System.Collections.Generic.List<int> tris, Vector3 a, Vector3 b, float width)
        {
            Vector3 along = b - a;
            Vector3 across = new Vector3(-along.y, along.x, 0f).normalized * (width * 0.5f);
            // Index of the first new vertex, so the triangles refer to this quad only.
            int at = verts.Count;
            verts.Add(a - across); verts.Add(a + across);
            verts.Add(b + across); verts.Add(b - across);
            tris.Add(at); tris.Add(at + 1); tris.Add(at + 2); tris.Add(at); tris.Add(at + 2); tris.Add(at + 3);
            // The same two triangles in reverse winding, so the quad shows from behind as well.
            tris.Add(at + 2); tris.Add(at + 1); tris.Add(at); tris.Add(at + 3); tris.Add(at + 2); tris.Add(at);
        }

        /// <summary>
        /// Runs on every destroy path, including the self-destruct in LateUpdate, so Dropped is
        /// always told.
        /// </summary>
        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_shown != null && _shown.sharedMaterial != null) Destroy(_shown.sharedMaterial);
            DainsleifLooks.Dropped(Who, this);
        }
    }

    // ---- the oath line -----------------------------------------------------
    // One red line from Dáinn's hand to the one he has sworn by.

    internal sealed class DainnOath : MonoBehaviour
    {
        const int Points = 16;

        /// <summary>
        /// Holder gives the start point, Sworn gives the end point, and Until is the time the line
        /// expires.
        /// </summary>
        internal Player    Holder;
        internal Character Sworn;
        internal float     Until;
        internal Color     Tone = Color.red;

        LineRenderer _line;
        /// <summary>
        /// Reused every frame to avoid allocating a new array.
        /// </summary>
        readonly Vector3[] _points = new Vector3[Points];
        float _pulse;

        void Awake()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.numCapVertices = 2;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
        }

        /// <summary>
        /// For 0.3 s after a pulse, the line pulls taut, widens, brightens and jitters more.
        /// </summary>
        internal void Pulse() { _pulse = Time.time; }

        internal void Cut()
        {
            // Only shortens the remaining life, to at most 0.25 s; an earlier Until is kept.
            Until = Mathf.Min(Until, Time.time + 0.25f);
        }

        void LateUpdate()
        {
            if (Holder == null || Sworn == null || Sworn.IsDead() || Time.time > Until)
            { Object.Destroy(gameObject); return; }

            // Both ends are read every frame, so the line follows moving hands and targets.
            Vector3 a = DainsleifLooks.Hand(Holder);
            Vector3 b = Sworn.GetCenterPoint();
            float length = (b - a).magnitude;

            // A rope, not a laser: it sags in the middle, and tightens
            // on a pulse.
            float pop = Mathf.Clamp01(1f - (Time.time - _pulse) / 0.3f);
            // E.g. a 5 m line sags 0.07 and a 10 m or longer line sags 0.12; right after a pulse
            // it sags only 0.02.
            float sag = 0.02f + 0.1f * Mathf.Clamp01(length / 10f) * (1f - pop);
            for (int i = 0; i < Points; i++)
            {
                // k runs from 0 to 1 inclusive, so the ends land exactly on a and b and the sine
                // sag peaks at the midpoint.
                float k = (float)i / (Points - 1);
                Vector3 p = Vector3.Lerp(a, b, k);
                p.y -= Mathf.Sin(k * Mathf.PI) * sag;
                // The ends are left unjittered so the line stays attached.
                if (i > 0 && i < Points - 1) p += UnityEngine.Random.insideUnitSphere * (0.006f + 0.020f * pop);
                _points[i] = p;
            }
            _line.SetPositions(_points);

            // Stays 1 until the last 0.5 s, e.g. 0.25 s left gives 0.5, so width is scaled by 0.7
            // and alpha is 0.5.
            float left = Mathf.Clamp01((Until - Time.time) / 0.5f);
            _line.widthMultiplier = (0.014f + 0.030f * pop) * (0.4f + 0.6f * left);
            Color tint = Tone * (1f + 1.5f * pop);
            tint.a = left;
            _line.startColor = tint;
            _line.endColor = tint;
        }

        void OnDestroy()
        {
            // Destroys whatever material the line carries at the end.
            if (_line != null && _line.sharedMaterial != null) Destroy(_line.sharedMaterial);
        }
    }

    // ---- the field: two rings on the ground, a fence of spears round
    //      them, and a lamp in the middle.
    internal sealed class DainnField : MonoBehaviour
    {
        /// <summary>
        /// Build reads these once for ground heights and spear placement, so they must be set
        /// before Build is called.
        /// </summary>
        internal Vector3 Centre;
        internal float   Radius = 12f;
        internal Color   Tone   = Color.red;

        const int RingPoints = 72;
        const int Spears     = 18;

        LineRenderer _ring, _inner;
        readonly System.Collections.Generic.List<LineRenderer> _spears =
            new System.Collections.Generic.List<LineRenderer>(Spears);
        float    _born;
        /// <summary>
        /// Negative means not closing; otherwise this is the time Close was first called.
        /// </summary>
        float    _closing = -1f;
        /// <summary>
        /// Ground height per ring point, sampled once and lifted 0.08.
        /// </summary>
        float[]  _ground;
        Light    _lamp;

        // ---- construction ------------------------------------------------

        internal void Build()
        {
            _born   = Time.time;
            _ground = new float[RingPoints];
            for (int i = 0; i < RingPoints; i++)
            {
                float t = Mathf.PI * 2f * i / RingPoints;
                Vector3 p = Centre + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * Radius;
                _ground[i] = LegendKit.Ground(p).y + 0.08f;
            }

            _ring  = Line("ring", RingPoints, true);
            _inner = Line("inner", RingPoints, true);

            for (int i = 0; i < Spears; i++)
            {
                // Spears stand just inside the ring, leaning in and out
                // by turns.
                float t = Mathf.PI * 2f * (i + 0.5f) / Spears;
                Vector3 foot = Centre + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * (Radius * 0.97f);
                // Spear i maps to ring index 4i + 2, e.g. spear 0 to index 2; the foot sits 0.05
                // below that stored height.
                foot.y = _ground[Mathf.Clamp(Mathf.RoundToInt((i + 0.5f) * RingPoints / Spears) % RingPoints, 0, RingPoints - 1)] - 0.05f;

                var e = Line("spear", 2, false);
                // Tips lean 0.16 outward and inward on alternate spears.
                float lean = (i % 2 == 0 ? 1f : -1f) * 0.16f;
                Vector3 outward = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                e.SetPosition(0, foot);
                // Heights are picked once, between 1.4 and 2.0.
                e.SetPosition(1, foot + Vector3.up * Random.Range(1.4f, 2.0f) + outward * lean);
                _spears.Add(e);
            }

            var lampGo = new GameObject("lamp");
            lampGo.transform.SetParent(transform, false);
            lampGo.transform.position = Centre + Vector3.up * 1.5f;
            _lamp = FxCalm.Calm(lampGo.AddComponent<Light>());
            _lamp.type = LightType.Point;
            _lamp.color = Tone;
            _lamp.range = Radius * 1.1f;
            // Starts dark; LateUpdate drives the intensity.
            _lamp.intensity = 0f;
            _lamp.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates a child line in world space; its material from LegendKit.Energy is destroyed in
        /// OnDestroy.
        /// </summary>
        LineRenderer Line(string name, int points, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = points;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.sharedMaterial = LegendKit.Energy(Tone);
            return lr;
        }

        /// <summary>
        /// Only the first call counts, so repeated calls do not restart the 0.8 s fade.
        /// </summary>
        internal void Close() { if (_closing < 0f) _closing = Time.time; }
        /// <summary>
        /// Sets rise back to 0.3/0.45, so growth drops to about 0.91 and regrows.
        /// </summary>
        internal void Fed()   { _born = Time.time - 0.3f; } // a brief re-bloom

        // ---- animation ---------------------------------------------------

        void LateUpdate()
        {
            if (_ring == null) return;
            // 0 to 1 over 0.45 s.
            float rise = Mathf.Clamp01((Time.time - _born) / 0.45f);
            // 1 while open; after Close it falls to 0 over 0.8 s, and then the field destroys
            // itself.
            float fade = _closing < 0f ? 1f : 1f - Mathf.Clamp01((Time.time - _closing) / 0.8f);
            if (fade <= 0f) { Object.Destroy(gameObject); return; }
            // Ease-out from 0.2 to 1 of the radius, e.g. rise 0.5 gives 0.8.
            float growth = Mathf.Lerp(0.2f, 1f, 1f - (1f - rise) * (1f - rise));
            // Shared pulse between 0.5 and 1 for the outer ring and the lamp.
            float flick  = 0.75f + 0.25f * Mathf.Sin(Time.time * 2.4f);
            float spin   = Time.time * 0.12f;

            for (int i = 0; i < RingPoints; i++)
            {
                float t = Mathf.PI * 2f * i / RingPoints;
                Vector3 d = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
                Vector3 line = Centre + d * (Radius * growth);
                line.y = _ground[i];
                _ring.SetPosition(i, line);

                // The inner ring turns 0.12 rad per second and its radius waves between 0.87 and
                // 0.93 of the outer ring's, in nine lobes.
                float t2 = t + spin;
                Vector3 d2 = new Vector3(Mathf.Cos(t2), 0f, Mathf.Sin(t2));
                float wob = 0.9f + 0.03f * Mathf.Sin(t * 9f + Time.time * 3f);
                Vector3 line2 = Centre + d2 * (Radius * growth * wob);
                line2.y = _ground[i] + 0.02f;
                _inner.SetPosition(i, line2);
            }

            Color c = Tone * (1.2f + 0.6f * flick);
            c.a = fade * rise;
            _ring.startColor = _ring.endColor = c;
            _ring.widthMultiplier = 0.09f;
            Color c2 = Tone * 0.8f;
            c2.a = 0.55f * fade * rise;
            _inner.startColor = _inner.endColor = c2;
            _inner.widthMultiplier = 0.035f;

            // Each spear flickers at its own pace.
            for (int i = 0; i < _spears.Count; i++)
            {
                var e = _spears[i];
                if (e == null) continue;
                // Each spear has its own speed (3.1 + 0.37 i) and phase offset i.
                float phase = 0.5f + 0.5f * Mathf.Sin(Time.time * (3.1f + i * 0.37f) + i);
                Color sc = Tone * (0.8f + 0.8f * phase);
                sc.a = fade * rise * (0.35f + 0.45f * phase);
                e.startColor = sc;
                // Alpha falls to zero at the tip.
                e.endColor = new Color(sc.r, sc.g, sc.b, 0f);
                e.widthMultiplier = 0.035f;
            }
            if (_lamp != null)
                _lamp.intensity = 1.6f * fade * rise * flick;
        }

        void OnDestroy()
        {
            // Includes inactive children, so every ring and spear material is destroyed.
            foreach (var lr in GetComponentsInChildren<LineRenderer>(true))
                if (lr != null && lr.sharedMaterial != null) Destroy(lr.sharedMaterial);
        }
    }

    // ------------------------------------------------------------------
    // A shade: rises out of the ground in translucent red, lunges toward
    // its prey and stops short, calls Struck once, holds, then sinks and
    // fades.  It deals no damage itself.
    // ------------------------------------------------------------------

    internal sealed class DainnShade : MonoBehaviour
    {
        /// <summary>
        /// The lunge starts here and ends here if the prey is gone; Stop is how far short of the
        /// prey it halts.
        /// </summary>
        internal Vector3 From;
        internal Character Prey;   // where it charges to
        internal float Rise = 0.4f;
        internal float Lunge = 0.28f;
        internal float Hold = 0.25f;
        internal float Fall = 0.6f;
        internal float Stop = 1.1f;
        internal Color Tone = Color.red;
        internal System.Action<DainnShade> Struck;   // called once, at the end of the charge

        readonly System.Collections.Generic.List<Material> _mats =
            new System.Collections.Generic.List<Material>(6);
        readonly System.Collections.Generic.List<Mesh> _meshes =
            new System.Collections.Generic.List<Mesh>(6);
        float _born;
        /// <summary>
        /// Ensures Struck fires only once.
        /// </summary>
        bool _hit;
        /// <summary>
        /// Last position reached in the lunge; the hold and fall happen there.
        /// </summary>
        Vector3 _stood;
        /// <summary>
        /// Starts as the spawn rotation and becomes the rotation at the strike, so the fall tilts
        /// from the lunge heading.
        /// </summary>
        Quaternion _facing;

        // Take ownership of meshes and materials that must be destroyed
        // along with the shade.
        internal void Own(Mesh mesh, Material mat)
        {
            if (mesh != null) _meshes.Add(mesh);
            if (mat != null) _mats.Add(mat);
        }

        void Start()
        {
            _born = Time.time;
            _facing = transform.rotation;
            // Where it will stand once it has arrived, so the fall below can
            // happen at its spot rather than back at the start.
            _stood = From;
            // Placing at age 0 at once keeps the first frame sunk 0.9 below From and laid back 70
            // degrees.
            Place(0f);
        }

        void Update()
        {
            float age = Time.time - _born;
            // With the defaults, 0.4 + 0.28 + 0.25 + 0.6 = 1.53 s.
            float total = Rise + Lunge + Hold + Fall;
            // Struck is invoked only from Place, so it fires only if some frame lands after the
            // lunge and before this total.
            if (age >= total)
            {
                Destroy(gameObject);
                return;
            }
            Place(age);
        }

        void Place(float t)
        {
            if (t < Rise)
            {
                // Surfacing: comes up out of the ground laid back,
                // turning upright over the rise.
                float k = t / Mathf.Max(0.01f, Rise);
                // Ease-out: fast at first, settling upright.
                float ease = 1f - (1f - k) * (1f - k);
                transform.position = From + Vector3.down * (0.9f * (1f - ease));
                transform.rotation = _facing * Quaternion.Euler(-70f * (1f - ease), 0f, 0f);
                return;
            }
            if (t < Rise + Lunge)
            {
                // The lunge: ease toward the prey and stop short of it,
                // hopping as it goes.
                float k = (t - Rise) / Mathf.Max(0.01f, Lunge);
                Vector3 dest = From;
                if (Prey != null && !Prey.IsDead())
                {
                    // A flat direction; a prey within 0.05 m horizontally leaves it at From.
                    Vector3 to = Prey.transform.position - From;
                    to.y = 0f;
                    float d = to.magnitude;
                    if (d > 0.05f)
                    {
                        Vector3 dir = to / d;
                        // E.g. prey 5 m away with Stop 1.1 ends 3.9 m out; prey closer than Stop
                        // means no advance.
                        dest = From + dir * Mathf.Max(0f, d - Stop);
                        // Height goes 80% of the way to the prey's.
                        dest.y = Mathf.Lerp(From.y, Prey.transform.position.y, 0.8f);
                        Quaternion tilt = Quaternion.LookRotation(dir, Vector3.up);
                        // Finishes turning within the first third of the lunge.
                        transform.rotation = Quaternion.Slerp(_facing, tilt, Mathf.Clamp01(k * 3f));
                    }
                }
                // k squared speeds up toward the end; the sine hop peaks 0.25 up at mid-lunge.
                _stood = Vector3.Lerp(From, dest, k * k);
                transform.position = _stood + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 0.25f);
                Fade(1f);
                return;
            }
            if (!_hit)
            {
                _hit = true;
                _facing = transform.rotation;
                try { Struck?.Invoke(this); }
                catch (System.Exception e)
                {
                    // A failing callback must not stop the shade from
                    // finishing and dying.
                    LegendKit.Warn("a shade lost its blow", e);
                }
            }
            if (t < Rise + Lunge + Hold)
            {
                transform.position = _stood;
                Fade(1f);
                return;
            }
            // f runs from 0 to 1 over the fall; sinking (0.6) and tilting (85 degrees) both grow
            // with f squared.
            float f = (t - Rise - Lunge - Hold) / Mathf.Max(0.01f, Fall);
            transform.position = _stood + Vector3.down * (0.6f * f * f);
            transform.rotation = _facing * Quaternion.Euler(85f * f * f, 0f, 0f);
            Fade(1f - f);
        }

        // Brightens and dims the translucent red by the given strength.
        void Fade(float strength)
        {
            // Strength 1 gives Tone times 2.15 at alpha 0.8; strength 0 gives Tone times 0.35,
            // fully clear. Both common colour properties are set where the shader has them.
            Color c = Tone * (0.35f + 1.8f * strength);
            c.a = Mathf.Clamp01(strength) * 0.8f;
            foreach (var m in _mats)
            {
                if (m == null) continue;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
        }

        void LateUpdate()
        {
            float t = Time.time - _born;
            // Place does not fade during the rise, so this ramps alpha in over it.
            if (t < Rise) Fade(Mathf.Clamp01(t / Mathf.Max(0.01f, Rise)));
        }

        void OnDestroy()
        {
            // Destroys everything handed over through Own.
            foreach (var m in _mats) if (m != null) Destroy(m);
            foreach (var me in _meshes) if (me != null) Destroy(me);
            _mats.Clear();
            _meshes.Clear();
        }
    }

    // ------------------------------------------------------------------
    // A thin red circle that widens, rises a little and fades.
    // ------------------------------------------------------------------

    internal sealed class DainnRing : MonoBehaviour
    {
        internal Vector3 Centre;
        internal float Radius = 20f;
        /// <summary>
        /// Lifetime in seconds, treated as at least 0.05.
        /// </summary>
        internal float Time0 = 0.55f;
        internal Color Tone = Color.red;

        const int Points = 64;
        LineRenderer _line;
        float _born;

        void Start()
        {
            _born = Time.time;
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.loop = true;
            _line.positionCount = Points;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.sharedMaterial = LegendKit.Energy(Tone);
        }

        void Update()
        {
            // Normalised age from 0 to 1.
            float age = (Time.time - _born) / Mathf.Max(0.05f, Time0);
            if (age >= 1f || _line == null) { Destroy(gameObject); return; }
            // Cubic ease-out: age 0.5 gives 0.875 of the radius.
            float e = 1f - (1f - age) * (1f - age) * (1f - age);
            float r = Radius * e;
            for (int i = 0; i < Points; i++)
            {
                float t = Mathf.PI * 2f * i / Points;
                // Rises from 0.3 to 0.7 above Centre as it ages.
                _line.SetPosition(i, Centre + new Vector3(Mathf.Cos(t) * r, 0.3f + 0.4f * age, Mathf.Sin(t) * r));
            }
            Color c = Tone * 2f;
            c.a = 1f - age;
            _line.startColor = c;
            _line.endColor = c;
            _line.widthMultiplier = Mathf.Lerp(0.35f, 0.05f, age);
        }

        void OnDestroy()
        {
            // The material came from LegendKit.Energy and belongs to this ring.
            if (_line != null && _line.sharedMaterial != null) Destroy(_line.sharedMaterial);
        }
    }
}
