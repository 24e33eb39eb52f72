/*
 * Draws three effects, each a MonoBehaviour made by a static factory and then run from its own
 * LateUpdate until it destroys itself. NaudChain stretches a mesh of interlocking links and a
 * glowing core line between two characters, fixed points or a followed transform, rebuilding the
 * vertices every frame. NaudPlumb swings a crystal on a string above a host for as long as
 * Naudfjotrar.Weak reports its id. NaudSealRing turns two bands round a host for as long as
 * Naudfjotrar.Sealed does. The link layout and the crystal mesh are static and shared, and each
 * effect destroys the glow materials it made in OnDestroy.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
namespace CysaRa.Content
{

    // -- the chain ---------------------------------------------------------
    //
    // One object for the whole thread: a mesh of links along the span, plus a
    // bright core centreline on a LineRenderer. It keeps its own vertex
    // buffers, which are only reallocated when the link count changes.
    internal sealed class NaudChain : MonoBehaviour
    {
        /// <summary>
        /// The near end: a living player is tracked at a hand from OdinsTwinBlades.HandOf, and any
        /// other living character at its centre point.
        /// </summary>
        internal Character From;
        /// <summary>
        /// When set and To is the same character as From, the far end comes from HandOf(player,
        /// true) rather than the centre, while the near end uses HandOf(player, false).
        /// </summary>
        internal bool Wrist;
        /// <summary>
        /// Fallback ends for when a character is gone; Draw overwrites both every frame with the
        /// live ends, so they keep the last drawn positions.
        /// </summary>
        internal Vector3 FromAt;
        internal Character To;
        internal Vector3 ToAt;
        /// <summary>
        /// Takes priority over To; once it has been used, its loss ends the chain.
        /// </summary>
        internal Transform Follow;
        internal float Born;
        internal float Until;
        /// <summary>
        /// Droop at mid-span, reached in full only at spans of 6 or more.
        /// </summary>
        internal float Sag = 0.1f;
        internal float Thick = 1f;
        internal float Reach = 0.14f;

        private bool _followed;
        private Mesh _mesh;
        private LineRenderer _core;
        private Material _glow;
        /// <summary>
        /// Cap on links per chain; at 32 vertices a link, a chain peaks at 2048 vertices.
        /// </summary>
        internal const int Most = 64;

        internal static NaudChain Make(Character from, Vector3 fromAt, Character to, Vector3 toAt, float life, Color tone, Material metal, float thick, float sag)
        {
            // On lighter settings a chain lives at most 4 seconds.
            if (LowSpec.Lighter) { life = Mathf.Min(life, 4f); }
            var go = new GameObject("MP_NaudChain");
            var chain = go.AddComponent<NaudChain>();
            chain.From = from; chain.FromAt = fromAt; chain.To = to; chain.ToAt = toAt;
            // Life is floored at Long, so the closing fade always has its full 0.2 seconds.
            chain.Born = Time.time; chain.Until = Time.time + Mathf.Max(Long, life);
            chain.Thick = thick; chain.Sag = sag;
            chain.Build(tone, metal);
            // Drawing once here gives the new chain geometry before its first LateUpdate.
            chain.Draw();
            return chain;
        }

        // One link, built once and shared by every chain: an oval loop of
        // Steps segments around a four-sided wire.
        private static int[] _knit;
        private static Vector3[] _shape;
        private static Vector3[] _bend;
        private static Vector2[] _paint;
        internal static readonly Rect LinkUv = new Rect(0.754f, 0.004f, 0.242f, 0.242f);
        private const float Pitch = 0.15f;
        private const float Long = 0.2f;
        private const float Wide = 0.12f;
        private const float Wire = 0.022f;
        private const int Steps = 8;
        private const int Sides = 4;
        private const int Per = Steps * Sides;
        private const int Glow = 12;
        /// <summary>
        /// Built on first use and kept; later calls return at once. i walks round an oval that is
        /// longest along z (half-widths 0.078 and 0.038), and j walks round the wire's square
        /// cross-section. That square is offset by half a side so its faces, not its corners, point
        /// up and sideways.
        /// </summary>
        private static void Shape()
        {
            if (_shape != null) { return; }
            _shape = new Vector3[Per];
            _bend = new Vector3[Per];
            _paint = new Vector2[Per];
            _knit = new int[Steps * Sides * 6];
            float rx = Wide * 0.65f, ry = 0.038f;
            for (int i = 0; i < Steps; i++)
            {
                float around = Mathf.PI * 2f * i / Steps + Mathf.PI * 0.125f;
                var outward = new Vector3(Mathf.Sin(around) * ry, 0f, Mathf.Cos(around) * rx);
                var side = new Vector3(Mathf.Sin(around) * rx, 0f, Mathf.Cos(around) * ry).normalized;
                for (int j = 0; j < Sides; j++)
                {
                    float turn = Mathf.PI * 2f * j / Sides + Mathf.PI / Sides;
                    Vector3 fold = side * Mathf.Cos(turn) + Vector3.up * Mathf.Sin(turn);
                    int slot = i * Sides + j;
                    _shape[slot] = outward + fold * Wire;
                    _bend[slot] = fold;
                    // Texture coordinates spread the link over the LinkUv sub-rectangle, one
                    // column per step and one row per side.
                    _paint[slot] = new Vector2(LinkUv.x + LinkUv.width * i / Steps, LinkUv.y + LinkUv.height * j / Sides);
                }
            }
            int at = 0;
            for (int i = 0; i < Steps; i++)
            {
                // The modulo joins the last step and side back to the first; each quad becomes two
                // triangles, six indices, 192 in all.
                int nextI = (i + 1) % Steps;
                for (int j = 0; j < Sides; j++)
                {
                    int nextJ = (j + 1) % Sides;
                    int a = i * Sides + j, b = i * Sides + nextJ;
                    int c = nextI * Sides + nextJ, d = nextI * Sides + j;
                    _knit[at++] = a; _knit[at++] = c; _knit[at++] = b;
                    _knit[at++] = a; _knit[at++] = d; _knit[at++] = c;
                }
            }
        }

        private void Build(Color tone, Material metal)
        {
            Shape();
            _mesh = new Mesh();
            _mesh.name = "MP_NaudChainLinks";
            _mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            // A supplied metal material is used as given; otherwise a tinted energy material is
            // made.
            renderer.sharedMaterial = metal != null ? metal : NaudLooks.Energy(tone);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            var lineGo = new GameObject("core");
            lineGo.transform.SetParent(transform, false);
            _core = lineGo.AddComponent<LineRenderer>();
            _core.useWorldSpace = true;
            _core.positionCount = Glow;
            _core.widthMultiplier = 0.045f * Thick;
            _core.numCapVertices = 2;
            _core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _core.receiveShadows = false;
            _glow = LegendKit.Energy(tone);
            _core.sharedMaterial = _glow;
            _core.startColor = tone;
            _core.endColor = tone;
        }

        private Vector3 Head()
        {
            if (From != null && !From.IsDead())
            {
                var player = From as Player;
                if (player != null) { return OdinsTwinBlades.HandOf(player, false); }
                return From.GetCenterPoint();
            }
            return FromAt;
        }

        private Vector3 Tail()
        {
            // Setting _followed here is what lets LateUpdate tell a destroyed Follow apart from
            // one that was never set.
            if (Follow != null) { _followed = true; return Follow.position; }
            if (To != null && !To.IsDead())
            {
                if (Wrist && To == From)
                {
                    var player = To as Player;
                    if (player != null) { return OdinsTwinBlades.HandOf(player, true); }
                }
                return To.GetCenterPoint();
            }
            return ToAt;
        }

        private void LateUpdate()
        {
            if ((From != null && From.IsDead()) || (To != null && To.IsDead()) || (_followed && Follow == null) || Time.time > Until)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Draw();
        }

        private void Draw()
        {
            Vector3 head = Head(), tail = Tail();
            FromAt = head; ToAt = tail;

            // The thread reaches out over Reach seconds after it is made and
            // draws back in over the last Long seconds of its life.
            float grow = Mathf.Clamp01((Time.time - Born) / Mathf.Max(0.02f, Reach));
            float fade = Mathf.Clamp01((Until - Time.time) / Long);
            // With Reach 0.14, 0.07 s after birth grow is 0.5 and fade is 1, so the links reach
            // halfway from head to tail.
            float fraction = grow * fade;
            Vector3 shown = Vector3.Lerp(head, tail, fraction);
            float span = (shown - head).magnitude;

            // Links are spaced about Pitch times Thick apart: a 3 m span at Thick 1 gives
            // round(3/0.15) = 20 links, and beyond 9.6 m the 64-link cap takes over and the
            // spacing widens.
            int target = Mathf.Clamp(Mathf.RoundToInt(span / (Pitch * Thick)), 2, Most);
            if (target != _count) { Resize(target); }

            float seg = span / target;
            // Stretches links along their long axis so capped chains still close their gaps: 20 m
            // over 64 links gives seg 0.3125 and along about 2.03, while at normal spacing the
            // floor of 1 leaves links unstretched.
            float along = Mathf.Max(1f, seg * 1.3f / (Long * Thick));
            var scale = new Vector3(Thick, Thick, Thick * along);

            Vector3 forward = span > 0.001f ? (shown - head) / span : Vector3.forward;
            // Up is swapped for right when the chain runs nearly vertical, since LookRotation
            // needs an up vector that is not parallel to forward.
            Vector3 keep = Mathf.Abs(forward.y) < 0.95f ? Vector3.up : Vector3.right;
            // Sag grows with span up to 6 m: Sag 0.1 over 3 m dips 0.05.
            float dip = Sag * Mathf.Min(1f, span / 6f);

            for (int i = 0; i < target; i++)
            {
                // Each link sits at the centre of its slot on the curve and faces along a tangent
                // from a small central difference, clamped at the curve's ends.
                float u = (i + 0.5f) / target;
                Vector3 at = Point(head, shown, u, dip);
                Vector3 before = Point(head, shown, Mathf.Min(1f, u + 0.02f), dip) - Point(head, shown, Mathf.Max(0f, u - 0.02f), dip);
                Quaternion turn = Quaternion.LookRotation(before.sqrMagnitude > 1e-8f ? before.normalized : forward, keep);
                if (i % 2 == 1) { turn *= Quaternion.Euler(0f, 0f, 90f); } // every other link turns a quarter, as links in a chain do
                int at0 = i * Per;
                // Normals are rotated but not scaled, so they stay unit length.
                for (int s = 0; s < Per; s++) { _verts[at0 + s] = at + turn * Vector3.Scale(_shape[s], scale); _norms[at0 + s] = turn * _bend[s]; }
            }
            _mesh.vertices = _verts;
            _mesh.normals = _norms;
            // Bounds are recalculated because the vertices move every frame, and stale bounds
            // could cull a chain that is on screen.
            _mesh.RecalculateBounds();

            // The core follows the same sagging curve in 12 evenly spaced points, from the head to
            // the shown end.
            for (int p = 0; p < Glow; p++) { _line[p] = Point(head, shown, p / (float)(Glow - 1), dip); }
            if (_core != null) { _core.SetPositions(_line); }
        }

        private static Vector3 Point(Vector3 a, Vector3 b, float s, float droop)
        {
            Vector3 at = Vector3.Lerp(a, b, s);
            // The sine droop is zero at both ends and full at the midpoint, so the ends stay where
            // they are placed.
            at.y -= Mathf.Sin(s * Mathf.PI) * droop;
            return at;
        }

        /// <summary>
        /// Runs only when the link count changes. Clear comes first so old triangles never index
        /// past a shorter vertex array, and vertices are set before the triangles that use them.
        /// Each copy's indices are offset by i times Per, and normals are left to the Draw that
        /// follows.
        /// </summary>
        private void Resize(int count)
        {
            _count = count;
            _verts = new Vector3[count * Per];
            _norms = new Vector3[count * Per];
            var paint = new Vector2[count * Per];
            var knit = new int[count * _knit.Length];
            for (int i = 0; i < count; i++)
            {
                Array.Copy(_paint, 0, paint, i * Per, Per);
                for (int f = 0; f < _knit.Length; f++) { knit[i * _knit.Length + f] = _knit[f] + i * Per; }
            }
            _mesh.Clear();
            _mesh.vertices = _verts;
            _mesh.uv = paint;
            _mesh.triangles = knit;
        }

        private void OnDestroy()
        {
            if (_glow != null) { UnityEngine.Object.Destroy(_glow); }
            if (_mesh != null) { UnityEngine.Object.Destroy(_mesh); }
        }

        /// <summary>
        /// Starts at -1 so the first Draw always builds the buffers.
        /// </summary>
        private int _count = -1;
        private Vector3[] _verts = new Vector3[0];
        private Vector3[] _norms = new Vector3[0];
        private readonly Vector3[] _line = new Vector3[Glow];
    }

    // -- the plumb-line ----------------------------------------------------
    //
    // A glowing stone on a fine string that swings over the host while it is
    // weakened: a quiet glow with a light, no ground circle, no ring.
    internal sealed class NaudPlumb : MonoBehaviour
    {
        internal Character Who;
        internal ZDOID Id;
        internal float Until;
        private LineRenderer _string;
        private Transform _bob;
        private Light _lamp;
        private Material _glow;
        private Material _stone;
        private float _born;
        private readonly Vector3[] _line = new Vector3[2];
        private const float Drop = 0.85f;

        internal static void Hang(Character who, ZDOID id, float life, Color tone)
        {
            if (who == null) { return; }
            // One plumb at a time: a re-press restarts this one rather than
            // stacking one on itself.
            foreach (var old in who.GetComponentsInChildren<NaudPlumb>(true)) { UnityEngine.Object.Destroy(old.gameObject); }
            var go = new GameObject("MP_NaudPlumb");
            go.transform.SetParent(who.transform, false);
            var plumb = go.AddComponent<NaudPlumb>();
            plumb.Who = who; plumb.Id = id;
            // Parented to the host so it moves with it; life is floored at half a second.
            plumb.Until = Time.time + Mathf.Max(0.5f, life);
            plumb.Build(tone);
        }

        private void Build(Color tone)
        {
            _born = Time.time;
            _string = gameObject.AddComponent<LineRenderer>();
            _string.useWorldSpace = true;
            _string.positionCount = 2;
            _string.widthMultiplier = 0.025f;
            _string.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _string.receiveShadows = false;
            _glow = LegendKit.Energy(tone);
            _string.sharedMaterial = _glow;
            _string.startColor = tone;
            _string.endColor = tone;

            var bobGo = new GameObject("bob");
            bobGo.transform.SetParent(transform, false);
            bobGo.AddComponent<MeshFilter>().sharedMesh = Crystal();
            var renderer = bobGo.AddComponent<MeshRenderer>();
            // The stone's tint raises each channel by 30%, capped at 1: 0.5 becomes 0.65 and 0.9
            // becomes 1.
            _stone = LegendKit.Energy(new Color(Mathf.Min(1f, tone.r * 1.3f), Mathf.Min(1f, tone.g * 1.3f), Mathf.Min(1f, tone.b * 1.3f), 1f));
            renderer.sharedMaterial = _stone;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _bob = bobGo.transform;
            _lamp = FxCalm.Calm(bobGo.AddComponent<Light>());
            _lamp.type = LightType.Point;
            _lamp.color = tone;
            _lamp.range = 3.5f;
            _lamp.intensity = 2.2f;
            _lamp.shadows = LightShadows.None;
        }

        // A faceted shard: one mesh, built once and shared.
        private static Mesh _crystal;
        /// <summary>
        /// An eight-faced double pyramid with a short top point at 0.09 and a long bottom point at
        /// -0.22 round a square girdle; normals come from its faces. Every plumb shares this mesh,
        /// so no plumb destroys it.
        /// </summary>
        private static Mesh Crystal()
        {
            if (_crystal != null) { return _crystal; }
            var vertices = new Vector3[]
            {
                new Vector3(0f, 0.09f, 0f), new Vector3(0f, -0.22f, 0f),
                new Vector3(0.075f, 0f, 0f), new Vector3(0f, 0f, 0.075f),
                new Vector3(-0.075f, 0f, 0f), new Vector3(0f, 0f, -0.075f),
                new Vector3(0.0375f, -0.02f, 0.065f), new Vector3(-0.0375f, -0.02f, -0.065f),
            };
            var triangles = new int[]
            {
                0, 3, 2, 0, 4, 3, 0, 5, 4, 0, 2, 5,
                1, 2, 3, 1, 3, 4, 1, 4, 5, 1, 5, 2,
            };
            var mesh = new Mesh { name = "MP_NaudPlumbCrystal", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _crystal = mesh;
            return mesh;
        }

        // Swings off Time.time from a point just above the host's head, the
        // stone hanging Drop below it; the arc starts wide and settles over
        // the first couple of seconds.
        private void LateUpdate()
        {
            if (Who == null || Who.IsDead() || Time.time > Until || !Naudfjotrar.Weak(Id))
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float life = Time.time - _born;
            // The amplitude eases from 34 to 8 degrees over 2.2 s with a 1.25 s period; at 1.1 s
            // it is 34 − 26·0.5 = 21 degrees.
            float angle = (Mathf.Lerp(34f, 8f, Mathf.Clamp01(life / 2.2f)) * Mathf.Sin(life * Mathf.PI * 2f / 1.25f));
            Vector3 anchor = Who.transform.position + Vector3.up * (Who.GetHeight() + 0.95f);
            // Rotating about the host's right axis swings the stone forward and back relative to
            // the way the host faces.
            Vector3 along = Quaternion.AngleAxis(angle, Who.transform.right) * Vector3.down;
            Vector3 bob = anchor + along * Drop;
            _line[0] = anchor; _line[1] = bob;
            _string.SetPositions(_line);
            _bob.position = bob;
            // The long bottom point follows the string's direction while the stone spins a quarter
            // turn a second about it.
            _bob.rotation = Quaternion.FromToRotation(Vector3.down, along) * Quaternion.Euler(0f, life * 90f, 0f);
            // The light pulses between 1.2 and 2.4, about once a second.
            _lamp.intensity = 1.8f + 0.6f * Mathf.Sin(life * 6f);
        }

        private void OnDestroy()
        {
            if (_glow != null) { UnityEngine.Object.Destroy(_glow); }
            if (_stone != null) { UnityEngine.Object.Destroy(_stone); }
        }
    }

    // -- the seal ring -----------------------------------------------------
    //
    // Two bands at different heights, turning against each other around the
    // sealed host in one colour -- no ground polygon.
    internal sealed class NaudSealRing : MonoBehaviour
    {
        internal Character Who;
        internal ZDOID Id;
        internal float Until;
        private LineRenderer _one;
        private LineRenderer _two;
        private Material _glow;
        private float _born;
        private const int Points = 40;
        private readonly Vector3[] _spots = new Vector3[Points];

        internal static void Close(Character who, ZDOID id, float life, Color tone)
        {
            if (who == null) { return; }
            // As with the plumb, an earlier seal on the host is removed, so seals never stack.
            foreach (var old in who.GetComponentsInChildren<NaudSealRing>(true)) { UnityEngine.Object.Destroy(old.gameObject); }
            var go = new GameObject("MP_NaudSeal");
            go.transform.SetParent(who.transform, false);
            var ring = go.AddComponent<NaudSealRing>();
            ring.Who = who; ring.Id = id;
            ring.Until = Time.time + Mathf.Max(0.5f, life);
            ring._born = Time.time;
            // The material must exist before Line runs, since both bands take it as their shared
            // material.
            ring._glow = LegendKit.Energy(tone);
            ring._one = ring.Line("one", 0.05f, tone);
            ring._two = ring.Line("two", 0.03f, tone);
        }

        private LineRenderer Line(string name, float width, Color tone)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Points;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = _glow;
            line.startColor = tone;
            line.endColor = tone;
            return line;
        }

        // The bands widen to full size in under a third of a second, then
        // keep turning at their own rates.
        private void LateUpdate()
        {
            if (Who == null || Who.IsDead() || Time.time > Until || !Naudfjotrar.Sealed(Id))
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float life = Time.time - _born;
            // Band radius is 1.6 times the host's radius, at least 0.7; it starts at 30% and is
            // full at 0.28 s, so a host radius of 0.5 gives 0.8.
            float wide = Mathf.Max(0.7f, Who.GetRadius() * 1.6f) * Mathf.Clamp01(0.3f + life * 2.5f);
            Vector3 centre = Who.GetCenterPoint();
            Ring(_one, centre, wide, life * 1.4f, 0.12f, 0f);
            // The second band sits 0.25 higher at 80% of the width, turns the other way at 2.1
            // against 1.4 radians a second, and rises and falls more.
            Ring(_two, centre + Vector3.up * 0.25f, wide * 0.8f, -life * 2.1f, 0.2f, 1.3f);
        }

        private void Ring(LineRenderer line, Vector3 centre, float wide, float turn, float tilt, float phase)
        {
            if (line == null) { return; }
            for (int i = 0; i < Points; i++)
            {
                float around = Mathf.PI * 2f * i / Points + turn;
                // Doubling the angle lifts and lowers each band twice per lap, by up to tilt, and
                // phase keeps the two bands out of step.
                float bob = Mathf.Sin(around * 2f + phase) * tilt;
                _spots[i] = centre + new Vector3(Mathf.Cos(around) * wide, bob, Mathf.Sin(around) * wide);
            }
            // Reusing _spots for both bands works because SetPositions copies the points into the
            // renderer.
            line.SetPositions(_spots);
        }

        private void OnDestroy()
        {
            if (_glow != null) { UnityEngine.Object.Destroy(_glow); }
        }
    }
}
