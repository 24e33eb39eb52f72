/*
 * Poses tentacle bones each frame from eased control points. Prepare runs once, on first use. It
 * groups the skinned mesh's bones into arms by name and records each arm's segment spacing, root
 * and flat heading. LateUpdate sets the body height and tilt from Rise and Flinch. Then, for each
 * arm, it takes the goal in Override or fills the shared idle goal, and eases the stored control
 * points toward it. Apply turns those points into a Catmull-Rom curve, lengthens it with a coil
 * when it is short, places bones along it and orients them. Slam, Wrap, Trap and Reach write
 * Override slots in rig-local space, and Release clears them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Drives a tentacle rig. Each arm follows a spline through six control points that ease
    // toward a goal every frame; the bones are laid along it at their authored spacing and
    // turned to face along the curve. Every behaviour is a change of control points: the idle,
    // a slam, a reach, or a grip on a ship.
    internal sealed class SeaRig : MonoBehaviour
    {
        /// <summary>
        /// Local-space water height. Goals add Vector3.up * (WaterY - y) to a point so that its
        /// height lands on the water.
        /// </summary>
        public float WaterY;
        /// <summary>
        /// Decays toward zero at 2.5 per second in LateUpdate, so a flinch of 1 clears in 0.4 s.
        /// Each unit lowers the body by 1.4 and tilts it back 7 degrees.
        /// </summary>
        internal float Flinch;

        public string ModelName = "";
        /// <summary>
        /// Multiplies the authored bone positions. It also scales the camera cull distance, with a
        /// floor of 0.2.
        /// </summary>
        public float Scale = 1f;
        public float OutFrac = 0.13f;
        public float HeightFrac = 0.2f;
        public float CoilFrac = 0.07f;
        /// <summary>
        /// Multiplies the idle rise, so 0 keeps the idle tips at about water height.
        /// </summary>
        public float Calm = 1f;
        /// <summary>
        /// Clamped to 0..1 and smoothstepped. At 1 the body sits at its Awake height; at 0 it sits
        /// Sink units lower.
        /// </summary>
        internal float Rise = 1f;
        public float Sink = 30f;
        /// <summary>
        /// One goal slot per arm index; a null slot means that arm idles.
        /// </summary>
        internal readonly Goal[] Override = new Goal[16];

        /// <summary>
        /// A target pose: six local control points, a tail-coil radius (Coil), the direction the
        /// coil curls toward, and an easing rate per second.
        /// </summary>
        internal sealed class Goal
        {
            internal float Coil;
            internal readonly Vector3[] Ctrl = new Vector3[6];
            internal Vector3 CoilDir = Vector3.down;
            internal float Speed = 2.5f;
        }

        private Transform[] _bones;
        /// <summary>
        /// Per arm, indices into _bones in model bone order; entry 0 is treated as the root.
        /// </summary>
        private int[][] _arms;
        /// <summary>
        /// Spacing from each bone to the next. The last entry is the tip's own length.
        /// </summary>
        private float[][] _seg;
        private float[] _length;
        private Vector3[] _root;
        private Vector3[] _dir;
        /// <summary>
        /// The current eased control points per arm. Null until the arm's first frame, when they
        /// snap to the goal.
        /// </summary>
        private Vector3[][] _ctrl;
        private float[] _coil;
        private Vector3[] _coilDir;
        private float _baseY;
        private bool _ready;
        private float _seed;

        /// <summary>
        /// Scratch buffers sized to the longest arm plus one, so that they can hold the point past
        /// the tip.
        /// </summary>
        private Vector3[] _pts, _tan, _up;

        private readonly List<Vector3> _path = new List<Vector3>(256);
        private readonly List<Vector3> _spline = new List<Vector3>(128);
        /// <summary>
        /// A single goal shared by every idle arm. It is refilled for each arm just before use.
        /// </summary>
        private readonly Goal _idle = new Goal();

        /// <summary>
        /// Calls Prepare, so callers can read the arm count before the first LateUpdate.
        /// </summary>
        internal int Arms => Prepare() && _arms != null ? _arms.Length : 0;

        private void Awake()
        {
            // Captured once so that LateUpdate can offset from it every frame without the offsets
            // accumulating.
            _baseY = transform.localPosition.y;
            // Random phase offset for the idle sines, so that separate rigs do not sway in step.
            _seed = UnityEngine.Random.value * 100f;
        }

        private bool Prepare()
        {
            // Later calls only report whether arms were built.
            if (_ready)
            {
                return _arms != null;
            }
            _ready = true;
            SeaModel tube = SeaModel.Load(ModelName);
            var smr = GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Bail out when the model or renderer is missing, or when their bone counts differ.
            if (tube == null || smr == null || smr.bones == null || smr.bones.Length != tube.Bones.Count)
            {
                // A missing model or renderer leaves _ready false, so the next call tries again. A
                // bone-count mismatch with both present is final.
                _ready = smr != null && tube != null;
                return false;
            }
            _bones = smr.bones;
            var arms = new Dictionary<int, List<int>>();
            for (int i = 0; i < tube.Bones.Count; i++)
            {
                var name = tube.Bones[i].Name;
                // Bones named like "T3_Base" belong to arm 3. Other names are skipped.
                if (name.Length < 4 || name[0] != 'T')
                {
                    continue;
                }
                int mark = name.IndexOf('_');
                // mark < 2 rejects "T_..." names with no number between T and the underscore.
                if (mark < 2 || !int.TryParse(name.Substring(1, mark - 1), out int r))
                {
                    continue;
                }
                if (!arms.TryGetValue(r, out var list))
                {
                    list = new List<int>();
                    arms[r] = list;
                }
                list.Add(i);
            }
            // R is the highest arm number plus one. A gap in the numbering leaves an empty arm,
            // which LateUpdate skips.
            int R = 0;
            foreach (int id in arms.Keys)
            {
                R = Mathf.Max(R, id + 1);
            }
            _arms = new int[R][];
            _seg = new float[R][];
            _length = new float[R];
            _root = new Vector3[R];
            _dir = new Vector3[R];
            _ctrl = new Vector3[R][];
            _coil = new float[R];
            _coilDir = new Vector3[R];
            int N = 0;
            for (int r = 0; r < R; r++)
            {
                if (!arms.TryGetValue(r, out var list))
                {
                    list = new List<int>();
                }
                _arms[r] = list.ToArray();
                N = Mathf.Max(N, list.Count);
                _seg[r] = new float[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    Vector3 a = tube.Bones[list[i]].Pos * Scale;
                    // For the last bone, the next point is projected along its forward axis at the
                    // previous spacing, or at 1 if the arm has a single bone. This gives the tip a
                    // length like its neighbour's.
                    Vector3 b = i + 1 < list.Count
                        ? tube.Bones[list[i + 1]].Pos * Scale
                        : a + tube.Bones[list[i]].Fwd * (i > 0 ? _seg[r][i - 1] : 1f);
                    // A floor of 0.01 keeps coincident bones from producing zero-length steps in
                    // Resample.
                    _seg[r][i] = Mathf.Max(0.01f, Vector3.Distance(a, b));
                    _length[r] += _seg[r][i];
                }
                if (list.Count > 0)
                {
                    _root[r] = tube.Bones[list[0]].Pos * Scale;
                    Vector3 f = tube.Bones[list[0]].Fwd;
                    // The heading is flattened onto the horizontal. A near-vertical bone falls
                    // back to local forward.
                    f.y = 0f;
                    _dir[r] = f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
                }
                _ctrl[r] = null;
            }
            // Frames works on bones + 1 points, so the buffers need one slot past the longest arm.
            _pts = new Vector3[N + 1];
            _tan = new Vector3[N + 1];
            _up = new Vector3[N + 1];
            return true;
        }

        /// <summary>
        /// Each accessor falls back to the rig transform, or to 0 for length, before Prepare or for
        /// an out-of-range arm. Results are in world space.
        /// </summary>
        internal Vector3 RootOf(int arm) => _root == null || arm < 0 || arm >= _root.Length ? transform.position : transform.TransformPoint(_root[arm]);
        internal float LengthOf(int arm) => _length == null || arm < 0 || arm >= _length.Length ? 0f : _length[arm];
        internal Vector3 DirOf(int arm) => _dir == null || arm < 0 || arm >= _dir.Length ? transform.forward : transform.TransformDirection(_dir[arm]);
        internal Vector3 Local(Vector3 world) => transform.InverseTransformPoint(world);
        internal Vector3 LocalDir(Vector3 world) => transform.InverseTransformDirection(world);

        // The idle: one arch out from its root with the tip raised above the water, height
        // varying between tentacles and some wandering side to side. Arms that point backwards
        // rise less.
        private void Idle(int k, float t, SeaRig.Goal goal)
        {
            float length = _length[k];
            Vector3 root = _root[k];
            Vector3 fwd = _dir[k];
            Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
            // A per-arm value in [0,1) that differs between neighbours: k = 0 gives 0.21, k = 1
            // gives 0.828, k = 2 gives 0.446.
            float v = Mathf.Repeat(k * 0.618f + 0.21f, 1f);
            // A heading whose dot with local forward is below -0.3 counts as pointing back.
            bool back = Vector3.Dot(fwd, Vector3.forward) < -0.3f;
            // How far out the arch peaks, plus 0.2 per unit that the root sits above the water.
            float out_ = length * (OutFrac + 0.05f * v) + Mathf.Max(0f, root.y - WaterY) * 0.2f;
            float rise = length * HeightFrac * (0.8f + 0.5f * v) * (back ? 0.45f : 1f) * Calm;
            rise += length * 0.02f * Mathf.Sin(t * 0.45f + k * 1.7f + _seed);
            // Even arms lean one way and odd arms the other by 0.045 of the length, with a slow
            // 0.03 sway on top.
            Vector3 drift = side * ((k & 1) == 0 ? -1f : 1f) * length * 0.045f
                + side * Mathf.Sin(t * 0.6f + k + _seed) * length * 0.03f;
            float wy = WaterY;
            goal.Ctrl[0] = root;
            // Points 1 and 2 sit just under the water, 3 is just above it, and 4 and 5 carry the
            // rise. Point 5 is pulled 0.015 of the length back toward the root.
            goal.Ctrl[1] = root + fwd * length * 0.07f + Vector3.up * (wy - length * 0.05f - root.y);
            goal.Ctrl[2] = root + fwd * out_ + Vector3.up * (wy - length * 0.035f - root.y);
            goal.Ctrl[3] = root + fwd * (out_ + length * 0.03f) + Vector3.up * (wy + length * 0.04f - root.y);
            goal.Ctrl[4] = root + fwd * (out_ + length * 0.02f) + drift * 0.6f + Vector3.up * (wy + rise * 0.7f - root.y);
            goal.Ctrl[5] = root + fwd * (out_ - length * 0.015f) + drift + Vector3.up * (wy + rise - root.y);
            goal.Coil = length * CoilFrac * (0.9f + 0.3f * v);
            goal.CoilDir = fwd - Vector3.up * 0.5f;
            goal.Speed = 1.6f;
        }

        // The last step that acts on the mesh, after the vanilla animator has written this
        // frame, so the posture does not fight the monster's own animation.
        private void LateUpdate()
        {
            if (!Prepare())
            {
                return;
            }
            // Smoothstep r*r*(3 - 2r): Rise 0.5 gives 0.5, which with Sink 30 puts the body 15
            // below its base.
            float r = Mathf.Clamp01(Rise);
            var p = transform.localPosition;
            Flinch = Mathf.MoveTowards(Flinch, 0f, Time.deltaTime * 2.5f);
            p.y = _baseY - (1f - r * r * (3f - 2f * r)) * Sink
                - Flinch * 1.4f;
            transform.localPosition = p;
            // A flinch tilts the body back as it sinks.
            transform.localRotation = Quaternion.Euler(-Flinch * 7f, 0f, 0f);
            // Far from the camera, the rig skips splines and bone writes. Placement above
            // still runs.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // With Scale 1 the cutoff is 260. Any Scale below 0.2 uses 52.
            if (cam != null && Vector3.Distance(cam.position, transform.position) > 260f * Mathf.Max(0.2f, Scale))
            {
                return;
            }
            float now = Time.time;
            // The step is capped at 0.1 s, so that a long frame hitch does not snap arms to their
            // goals.
            float h = Mathf.Min(Time.deltaTime, 0.1f);
            for (int k = 0; k < _arms.Length; k++)
            {
                if (_arms[k].Length == 0)
                {
                    continue;
                }
                var goal = Override[k];
                if (goal == null)
                {
                    Idle(k, now, _idle);
                    goal = _idle;
                }
                if (_ctrl[k] == null)
                {
                    // A copy, because easing writes into this array. Sharing it would overwrite
                    // the goal, and for idle arms the one shared _idle goal.
                    _ctrl[k] = (Vector3[])goal.Ctrl.Clone();
                    _coil[k] = goal.Coil;
                    _coilDir[k] = goal.CoilDir;
                }
                // Time based, so a 30 fps machine converges no slower than a 60 fps one.
                float t = 1f - Mathf.Exp(-goal.Speed * h);
                for (int i = 0; i < 6; i++)
                {
                    _ctrl[k][i] = Vector3.Lerp(_ctrl[k][i], goal.Ctrl[i], t);
                }
                // The first point is pinned to the root whatever the goal says.
                _ctrl[k][0] = _root[k];
                _coil[k] = Mathf.Lerp(_coil[k], goal.Coil, t);
                _coilDir[k] = Vector3.Slerp(_coilDir[k], goal.CoilDir, t);
                Apply(k);
            }
        }
        private void Apply(int k)
        {
            int[] bones = _arms[k];
            // The drawn centreline is the spline, not the anchors.
            Spline(_ctrl[k]);
            float path = 0f;
            for (int i = 0; i + 1 < _spline.Count; i++)
            {
                path += Vector3.Distance(_spline[i], _spline[i + 1]);
            }
            _path.Clear();
            _path.AddRange(_spline);
            // The path must run 0.5 past the arm length. A shorter curve gets a coil for the
            // difference.
            float need = _length[k] + 0.5f;
            if (path < need)
            {
                CoilTail(need - path, Mathf.Max(0.05f, _coil[k]), _coilDir[k]);
            }
            Resample(bones.Length, _seg[k]);
            // Frames uses bones + 1 points, so the tip's tangent looks toward the point beyond it.
            Frames(bones.Length + 1);
            Transform t = transform;
            Quaternion rot = t.rotation;
            for (int i = 0; i < bones.Length; i++)
            {
                Transform node = _bones[bones[i]];
                if (node == null)
                {
                    continue;
                }
                // Points and frames are rig-local and are turned into world space with the rig's
                // transform. Null bones are skipped.
                node.SetPositionAndRotation(t.TransformPoint(_pts[i]), rot * Quaternion.LookRotation(_tan[i], _up[i]));
            }
        }
        /// <summary>
        /// Uniform Catmull-Rom through the points. The missing outer neighbours are mirrored (2*c0
        /// - c1), so the curve passes through both end points. Eight samples per segment plus the
        /// final point gives 41 samples for six points.
        /// </summary>
        private void Spline(Vector3[] c)
        {
            _spline.Clear();
            int n = c.Length;
            for (int s = 0; s < n - 1; s++)
            {
                Vector3 p0 = s == 0 ? c[0] * 2f - c[1] : c[s - 1];
                Vector3 p1 = c[s];
                Vector3 p2 = c[s + 1];
                Vector3 p3 = s + 2 < n ? c[s + 2] : c[n - 1] * 2f - c[n - 2];
                for (int j = 0; j < 8; j++)
                {
                    float t = j / 8f;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    _spline.Add(0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                        + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            _spline.Add(c[n - 1]);
        }

        // Adds the length the spline is short of as a coil past its end. The loop curls
        // toward `turnDir` and narrows as it winds, until the extra length is used up.
        private void CoilTail(float extra, float radius, Vector3 turnDir)
        {
            // Needs at least two path points; Spline always supplies more.
            int n = _path.Count;
            Vector3 p0 = _path[n - 2];
            Vector3 p1 = _path[n - 1];
            Vector3 axis = (p1 - p0);
            Vector3 fwd = axis.normalized;
            // The pull direction with its along-axis part removed.
            Vector3 sideways = turnDir - fwd * Vector3.Dot(turnDir, fwd);
            if (sideways.sqrMagnitude < 1e-6f)
            {
                sideways = Vector3.Cross(fwd, Vector3.right);
            }
            sideways.Normalize();
            // The circle starts exactly at the path's end: at phase 0 the point is center -
            // sideways * r, which is p1. Its first motion is along the end direction.
            Vector3 center = p1 + sideways * radius;
            Vector3 from = -sideways;
            Vector3 forward = fwd;
            float length = 0f;
            float phase = 0f, r = radius;
            var prev = p1;
            int guard = 0;
            // Each step turns 7.5 degrees and shrinks the radius by 1.5%, down to 18% of the
            // start. It stops once the extra length is covered or after 400 steps, about 8.3
            // turns.
            while (length < extra && guard++ < 400)
            {
                float step = Mathf.PI * 2f / 48f;
                phase += step;
                r = Mathf.Max(radius * 0.18f, r * 0.985f);
                Vector3 pt = center + (from * Mathf.Cos(phase) + forward * Mathf.Sin(phase)) * r;
                length += Vector3.Distance(pt, prev);
                _path.Add(pt);
                prev = pt;
            }
        }

        /// <summary>
        /// Places point i at a distance seg[i-1] along the path from point i - 1. The distance is
        /// measured along the polyline, not in a straight line. Point 0 is the path start, the
        /// root.
        /// </summary>
        private void Resample(int bones, float[] seg)
        {
            int cell = 0;
            _pts[0] = _path[0];
            Vector3 pos = _path[0];
            for (int i = 1; i <= bones; i++)
            {
                float step = seg[i - 1];
                while (true)
                {
                    // Past the path's end, the remaining steps continue straight along the last
                    // segment's direction.
                    if (cell + 1 >= _path.Count)
                    {
                        Vector3 fwd = _path.Count > 1 ? (_path[_path.Count - 1] - _path[_path.Count - 2]).normalized : Vector3.forward;
                        pos += fwd * step;
                        break;
                    }
                    Vector3 next = _path[cell + 1];
                    float d = Vector3.Distance(pos, next);
                    if (d >= step)
                    {
                        pos = Vector3.Lerp(pos, next, step / Mathf.Max(d, 1e-5f));
                        break;
                    }
                    step -= d;
                    pos = next;
                    cell++;
                }
                _pts[i] = pos;
            }
        }
        private void Frames(int n)
        {
            // Central-difference tangents, one-sided at the two ends.
            for (int i = 0; i < n; i++)
            {
                Vector3 a = _pts[Mathf.Max(0, i - 1)];
                Vector3 b = _pts[Mathf.Min(n - 1, i + 1)];
                Vector3 t = b - a;
                _tan[i] = t.sqrMagnitude > 1e-8f ? t.normalized : Vector3.forward;
            }
            // The up vector starts at local up and is carried from point to point, so each frame
            // follows the previous one.
            Vector3 prev = Vector3.up;
            for (int i = 0; i < n; i++)
            {
                Vector3 fwd = _tan[i];
                Vector3 curve = _tan[Mathf.Min(n - 1, i + 1)] - _tan[Mathf.Max(0, i - 1)];
                float cm = curve.magnitude;
                // Where the tangent turns enough, up leans halfway toward the outside of the bend
                // (minus the tangent change).
                if (cm > 0.06f)
                {
                    prev = prev * 0.5f + (-curve / cm) * 0.5f;
                }
                // Keeps up perpendicular to the tangent. A vector that collapses to zero gets a
                // fallback.
                prev -= fwd * Vector3.Dot(prev, fwd);
                if (prev.sqrMagnitude < 1e-6f)
                {
                    prev = Vector3.Cross(fwd, Vector3.right);
                }
                prev.Normalize();
                _up[i] = prev;
            }
            // Two 1-2-1 smoothing passes over the interior ups, each re-made perpendicular to its
            // tangent. The end ups stay unsmoothed.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 1; i < n - 1; i++)
                {
                    Vector3 blend = _up[i - 1] + _up[i] * 2f + _up[i + 1];
                    blend -= _tan[i] * Vector3.Dot(blend, _tan[i]);
                    if (blend.sqrMagnitude > 1e-6f)
                    {
                        _up[i] = blend.normalized;
                    }
                }
            }
        }
        
        // A slam at a world point, anchored at the root. Below phase 1 the tip is held raised
        // over the target; from then on it comes down fast to the water just beyond it.
        internal Goal Slam(int arm, Vector3 world, float phase)
        {
            // Reuses an existing slot goal, so a caller holding it sees the update. This method
            // and the other goal methods below index arm data directly and need Prepare to have
            // succeeded.
            var g = Override[arm] ?? new Goal();
            float L = _length[arm];
            Vector3 root = _root[arm];
            Vector3 target = Local(world);
            Vector3 fwd = _dir[arm];
            Vector3 mid = Vector3.Lerp(root, target, 0.45f);
            g.Ctrl[0] = root;
            g.Ctrl[1] = root + fwd * L * 0.06f + Vector3.up * (WaterY - L * 0.04f - root.y);
            g.Ctrl[2] = mid + Vector3.up * (WaterY - root.y + L * 0.02f);
            // Raised: the tip hangs 0.32 to 0.36 of the length above the target, 0.04 short of it
            // toward the root. Speed 2.2 lets it wind up slowly.
            if (phase < 1f)
            {
                g.Ctrl[3] = Vector3.Lerp(mid, target, 0.6f) + Vector3.up * (L * 0.2f);
                g.Ctrl[4] = target + Vector3.up * (L * 0.32f);
                g.Ctrl[5] = target + Vector3.up * (L * 0.36f) - (target - root).normalized * L * 0.04f;
                g.Speed = 2.2f;
                g.Coil = L * 0.03f;
            }
            else
            {
                g.Ctrl[3] = Vector3.Lerp(mid, target, 0.7f) + Vector3.up * (L * 0.08f);
                g.Ctrl[4] = target + Vector3.up * (L * 0.03f);
                g.Ctrl[5] = target + (target - root).normalized * L * 0.05f + Vector3.up * (WaterY - target.y);
                g.Speed = 9f;
                g.Coil = L * 0.02f;
            }
            g.CoilDir = Vector3.down;
            Override[arm] = g;
            return g;
        }

        // Comes up out of the water on the ship's near side, arches over it and comes down on
        // the far side, coiling there. `offset` moves the grip along the hull.
        internal Goal Wrap(int arm, Transform ship, float offset)
        {
            var g = Override[arm] ?? new Goal();
            float L = _length[arm];
            Vector3 root = _root[arm];
            Vector3 ctr = Local(ship.position);
            Vector3 right = LocalDir(ship.right);
            Vector3 fwd = LocalDir(ship.forward);
            // away points from the ship's centre toward the side nearer the root, which is where
            // the arm comes up.
            Vector3 away = Vector3.Dot(right, ctr - root) > 0f ? -right : right;
            Vector3 at = ctr + fwd * offset;
            g.Ctrl[0] = root;
            g.Ctrl[1] = root + _dir[arm] * L * 0.05f + Vector3.up * (WaterY - L * 0.05f - root.y);
            // These offsets are fixed units, not fractions of the arm length. The arch is 6 out
            // and 3 under on the near side, 5.5 above the water over the centre, and 3.4 past it
            // on the far side.
            g.Ctrl[2] = at + away * 6f + Vector3.up * (WaterY - 3f - at.y);
            g.Ctrl[3] = at + away * 3.2f + Vector3.up * (WaterY + 3.5f - at.y);
            g.Ctrl[4] = at + Vector3.up * (WaterY + 5.5f - at.y);
            g.Ctrl[5] = at - away * 3.4f + Vector3.up * (WaterY + 0.5f - at.y);
            g.Coil = 2.2f;
            // The coil curls back toward the near side and down, under the hull's far edge.
            g.CoilDir = away + Vector3.down;
            g.Speed = 3f;
            Override[arm] = g;
            return g;
        }
        internal Vector3 TipOf(int arm)
        {
            if (!Prepare() || arm < 0 || arm >= _arms.Length || _arms[arm].Length == 0)
            {
                return transform.position;
            }
            // The bone's current transform, so this is where the last LateUpdate put it.
            return _bones[_arms[arm][_arms[arm].Length - 1]].position;
        }
        internal Transform BoneOf(int arm, int index)
        {
            if (!Prepare() || arm < 0 || arm >= _arms.Length || _arms[arm].Length == 0)
            {
                return null;
            }
            // An out-of-range index is clamped to the root or the tip.
            return _bones[_arms[arm][Mathf.Clamp(index, 0, _arms[arm].Length - 1)]];
        }
        internal int BonesIn(int arm)
        {
            if (!Prepare() || arm < 0 || arm >= _arms.Length)
            {
                return 0;
            }
            return _arms[arm].Length;
        }
        // Like Wrap, but laid across the deck: `deck` is the deck height above the ship's
        // origin and `half` its half width.
        internal Goal Trap(int arm, Transform ship, float offset, float deck, float half)
        {
            var g = Override[arm] ?? new Goal();
            float L = _length[arm];
            Vector3 root = _root[arm];
            Vector3 ctr = Local(ship.position);
            Vector3 right = LocalDir(ship.right);
            Vector3 fwd = LocalDir(ship.forward);
            Vector3 away = Vector3.Dot(right, ctr - root) > 0f ? -right : right;
            Vector3 at = ctr + fwd * offset;
            // Deck height in rig space, used for the three points that cross the deck.
            float height = ctr.y + deck;
            g.Ctrl[0] = root;
            g.Ctrl[1] = root + _dir[arm] * L * 0.05f + Vector3.up * (WaterY - L * 0.05f - root.y);
            // The arm rises 2.5 beyond the hull half width on the near side, crosses 0.7 above the
            // deck edge and 0.45 above the centre, and drops 0.6 below deck height past the far
            // edge.
            g.Ctrl[2] = at + away * (half + 2.5f) + Vector3.up * (WaterY - 2f - at.y);
            g.Ctrl[3] = at + away * (half + 0.3f) + Vector3.up * (height + 0.7f - at.y);
            g.Ctrl[4] = at + Vector3.up * (height + 0.45f - at.y);
            g.Ctrl[5] = at - away * (half + 0.4f) + Vector3.up * (height - 0.6f - at.y);
            g.Coil = 1.6f;
            // Unlike Wrap, this coil curls toward the far side.
            g.CoilDir = -away + Vector3.down;
            g.Speed = 3.5f;
            Override[arm] = g;
            return g;
        }
        internal void Reach(int arm, Vector3 world, float lift)
        {
            var g = Override[arm] ?? new Goal();
            float L = _length[arm];
            Vector3 root = _root[arm];
            Vector3 target = Local(world);
            Vector3 mid = Vector3.Lerp(root, target, 0.5f);
            g.Ctrl[0] = root;
            // The arm leaves the root under the water, surfaces midway and peaks at lift. The tip
            // rests 0.5 above the water at the target.
            g.Ctrl[1] = root + _dir[arm] * L * 0.06f + Vector3.up * (WaterY - L * 0.04f - root.y);
            g.Ctrl[2] = mid + Vector3.up * (WaterY - root.y);
            g.Ctrl[3] = Vector3.Lerp(mid, target, 0.6f) + Vector3.up * lift;
            g.Ctrl[4] = target + Vector3.up * (lift * 0.6f);
            g.Ctrl[5] = target + Vector3.up * (WaterY - target.y + 0.5f);
            g.Coil = L * 0.03f;
            g.CoilDir = Vector3.down;
            g.Speed = 4f;
            Override[arm] = g;
        }
        /// <summary>
        /// Slots are cleared, not the eased points, so the arm eases back into the idle from
        /// wherever it is.
        /// </summary>
        internal void Release(int arm)
        {
            if (arm >= 0 && arm < Override.Length)
            {
                Override[arm] = null;
            }
        }
        internal void ReleaseAll() => System.Array.Clear(Override, 0, Override.Length);
    }
}
