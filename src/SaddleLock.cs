/*
 * Keeps a saddle's two parts, a visible one and a point one, fixed to a body bone every frame, and
 * seats the saddle on a mount's back by measuring the skinned body mesh. Init records the parts'
 * local home poses and calls Capture, which stores each part's offset and rotation relative to the
 * bone after taking the body's current ground-tilt lean back out. LateUpdate runs Settle, then
 * Apply. Settle can re-run Capture once, within twenty seconds of Init, after the body has stayed
 * still for three quarters of a second. Apply then writes the stored placement back through the
 * bone's current pose. The static SitOnBack overloads lift the parts onto the back, and the public
 * keyed one caches the measured lift by kind, prefab, scale and seat position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class SaddleLock : MonoBehaviour
    {
        /// <summary>
        /// The bone the saddle follows; when it is null, Init returns before capturing anything,
        /// and Apply and Settle do nothing.
        /// </summary>
        private Transform _bone;
        private Transform _look;
        private Transform _point;
        /// <summary>
        /// _lookAt/_pointAt are positions in the bone's local space and _lookTurn/_pointTurn are
        /// rotations relative to the bone's rotation, written by Capture and read by Apply.
        /// </summary>
        private Vector3 _lookAt;
        private Quaternion _lookTurn;
        private Vector3 _pointAt;
        private Quaternion _pointTurn;
        /// <summary>
        /// Local poses taken at Init, so a later Capture starts from the same parent-relative pose
        /// and not from where Apply last moved the part.
        /// </summary>
        private Vector3 _lookHome;
        private Quaternion _lookHomeTurn;
        private Vector3 _pointHome;
        private Quaternion _pointHomeTurn;
        /// <summary>
        /// The Character above the bone; without one, Init marks the lock settled at once.
        /// </summary>
        private Character _body;
        // While set, the saddle is neither settled nor moved.
        internal bool Pinned;
        /// <summary>
        /// Looked up on this same GameObject the first time Settle needs it.
        /// </summary>
        private Sadle _sadle;
        /// <summary>
        /// Time.time at Init, the start of the settle window.
        /// </summary>
        private float _since;
        // How long the body has been still.
        private float _calm;
        /// <summary>
        /// Settle gives up SettleWithin seconds after Init; CalmFor is how long stillness must last
        /// before the re-capture.
        /// </summary>
        private const float SettleWithin = 20f;
        private const float CalmFor = 0.75f;
        /// <summary>
        /// Starts true so Settle does nothing until Init clears it for a bone under a Character.
        /// </summary>
        private bool _settled = true;

        internal bool Ready => _bone != null;

        /// <summary>
        /// The home poses are read before Capture runs, because Capture builds on them; calling
        /// Init again resets the settle timer and stillness and captures anew.
        /// </summary>
        internal void Init(Transform bone, Transform look, Transform point)
        {
            _bone = bone;
            _look = look;
            _point = point;
            _settled = true;
            if (_bone == null)
            {
                return;
            }
            if (_look != null)
            {
                _lookHome = _look.localPosition;
                _lookHomeTurn = _look.localRotation;
            }
            if (_point != null)
            {
                _pointHome = _point.localPosition;
                _pointHomeTurn = _point.localRotation;
            }
            _body = _bone.GetComponentInParent<Character>();
            _since = Time.time;
            _calm = 0f;
            // Only a bone under a Character gets a settle window, since without one there is no
            // body to watch for stillness.
            _settled = _body == null;
            Capture();
        }

        // The saddle's home placement, taken back out of the body's lean, is kept relative to the bone.
        private void Capture()
        {
            // The inverse of the bone's world rotation turns a world rotation into one relative to
            // the bone; Apply multiplies by the bone's rotation to undo it.
            Quaternion home = Quaternion.Inverse(_bone.rotation);
            // With no lean this yields identity and the bone position, which leaves the home pose
            // unchanged.
            Lean(_bone, out Quaternion bodyLean, out Vector3 pivot);
            if (_look != null)
            {
                // The home world position is turned about the pivot by the lean, then stored in
                // bone space. Example: with no lean and an unrotated, unscaled bone at (0,1,0), a
                // home at (0,2,0) is stored as (0,1,0).
                _lookAt = _bone.InverseTransformPoint(pivot + bodyLean * (Home(_look, _lookHome) - pivot));
                _lookTurn = home * bodyLean * HomeTurn(_look, _lookHomeTurn);
            }
            if (_point != null)
            {
                _pointAt = _bone.InverseTransformPoint(pivot + bodyLean * (Home(_point, _pointHome) - pivot));
                _pointTurn = home * bodyLean * HomeTurn(_point, _pointHomeTurn);
            }
        }

        // The home position in world space, through the part's parent when it has one.
        private static Vector3 Home(Transform part, Vector3 local)
        {
            return part.parent != null ? part.parent.TransformPoint(local) : local;
        }

        /// <summary>
        /// Rotation counterpart of Home: a parentless part's local rotation is already its world
        /// rotation.
        /// </summary>
        private static Quaternion HomeTurn(Transform part, Quaternion local)
        {
            return part.parent != null ? part.parent.rotation * local : local;
        }

        // Measured fits, keyed by kind, prefab, scale and seat position, so each is measured once.
        private struct Fit
        {
            /// <summary>
            /// Moved is false when measuring left the saddle in place; Look and Point are the
            /// upward lifts given to each part, and Gap is the seat lift returned to the caller.
            /// </summary>
            internal bool Moved;
            internal float Look;
            internal float Point;
            internal float Gap;
        }
        /// <summary>
        /// Static, so every saddle lock shares one cache for as long as the type is loaded; ordinal
        /// comparison matches the built strings exactly.
        /// </summary>
        private static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>(StringComparer.Ordinal);

        // The back of a mount is measured and the saddle is seated on it, and the result is cached
        // by what it is set on while the mount stands upright.
        internal static float SitOnBack(Transform root, Transform look, Transform point, string kindKey)
        {
            // Without a root or visible part there is nothing to build a key from, so it goes
            // straight to the uncached measurement.
            if (root == null || look == null)
            {
                return SitOnBack(root, look, point);
            }
            // root.up.y above 0.9999 means a tilt under about 0.8 degrees; only then is the cache
            // read or written.
            bool upright = root.up.y > 0.9999f;
            Vector3 s = root.lossyScale;
            // Example: kind "horse", prefab "X", scale (1,1,1) and seat (0, 1.5, 0) give
            // "horse|X|1|1|1|(0.00000, 1.50000, 0.00000)" with commas between the scale parts. "R"
            // keeps full float precision, so scales that differ at all get separate entries.
            string key = kindKey + "|" + Utils.GetPrefabName(root.gameObject) + "|"
                + s.x.ToString("R") + "," + s.y.ToString("R") + "," + s.z.ToString("R") + "|"
                + look.localPosition.ToString("F5");
            // A cached fit is replayed by moving the parts by the stored lifts, skipping the mesh
            // walk; the seat position in the key is read before any move, so it matches the
            // measured case.
            if (upright && Fits.TryGetValue(key, out Fit known))
            {
                if (known.Moved)
                {
                    look.position += Vector3.up * known.Look;
                    if (point != null)
                    {
                        point.position += Vector3.up * known.Point;
                    }
                }
                return known.Gap;
            }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            float gap = SitOnBack(root, look, point, out bool moved, out float lookUp, out float pointUp);
            Plugin.Log.LogInfo("Saddles: measured the back of " + root.name + " in "
                + watch.Elapsed.TotalMilliseconds.ToString("0.0")
                + " ms, kept for every later one of its kind and size.");
            // A fit measured on a tilted mount is still applied to it but not stored.
            if (upright)
            {
                Fits[key] = new Fit { Moved = moved, Look = lookUp, Point = pointUp, Gap = gap };
            }
            return gap;
        }

        /// <summary>
        /// Uncached form that throws away the moved flag and the two lifts.
        /// </summary>
        internal static float SitOnBack(Transform root, Transform look, Transform point)
        {
            return SitOnBack(root, look, point, out _, out _, out _);
        }

        private static float SitOnBack(Transform root, Transform look, Transform point,
            out bool moved, out float lookGap, out float pointGap)
        {
            // Every out value is set first, so each early return reports no move and zero lifts.
            moved = false;
            lookGap = 0f;
            pointGap = 0f;
            // The largest readable body mesh outside the saddle gives the back.
            SkinnedMeshRenderer body = null;
            // Renderers under the saddle part are skipped so the saddle never counts as body. Of
            // the rest, the readable mesh with the most vertices wins, since its vertices and
            // weights are read back below.
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.transform.IsChildOf(look))
                {
                    continue;
                }
                if (renderer.sharedMesh != null && renderer.sharedMesh.isReadable
                    && (body == null || renderer.sharedMesh.vertexCount > body.sharedMesh.vertexCount))
                {
                    body = renderer;
                }
            }
            if (body == null || look == null)
            {
                Plugin.Log.LogInfo("Saddles: " + root.name + " has no readable body mesh, saddle left where it was.");
                return 0f;
            }
            // underneath becomes the lowest world y of any saddle bounds corner, and centre the
            // mean of all those corners.
            float underneath = float.MaxValue;
            Vector3 centre = Vector3.zero;
            int parts = 0;
            // Each saddle mesh's bounds, with the part that carries it.
            List<(Transform Part, Bounds Box)> shapes = new List<(Transform, Bounds)>();
            foreach (MeshFilter filter in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                {
                    shapes.Add((filter.transform, filter.sharedMesh.bounds));
                }
            }
            foreach (SkinnedMeshRenderer renderer in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh != null)
                {
                    shapes.Add((renderer.transform, renderer.sharedMesh.bounds));
                }
            }
            foreach (var shape in shapes)
            {
                Transform part = shape.Part;
                Bounds b = shape.Box;
                // The eight corners of the mesh-local bounds: bit 0 picks x, bit 1 y and bit 2 z
                // between min and max, so i = 5 gives (max.x, min.y, max.z). Transforming each
                // corner keeps the part's rotation and scale.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 w = part.TransformPoint(corner);
                    underneath = Mathf.Min(underneath, w.y);
                    centre += w;
                    parts++;
                }
            }
            // parts counts corners, eight per shape, so zero means the saddle carries no mesh.
            if (parts == 0)
            {
                Plugin.Log.LogInfo("Saddles: " + root.name + " saddle has no mesh to measure, left where it was.");
                return 0f;
            }
            centre /= parts;
            Mesh mesh = body.sharedMesh;
            Vector3[] verts = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] binds = mesh.bindposes;
            Transform[] bones = body.bones;
            // Skinning by hand needs one weight per vertex, plus the bones and bind poses.
            if (weights == null || weights.Length != verts.Length || bones == null || binds == null)
            {
                Plugin.Log.LogInfo("Saddles: " + root.name + " body has no weights to measure, saddle left where it was.");
                return 0f;
            }
            // Each skin matrix maps a bind-pose vertex to world space: the bone's current world
            // matrix times its bind pose. A missing bone gets a zero matrix, so its weighted share
            // adds nothing.
            Matrix4x4[] skins = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length && i < binds.Length; i++)
            {
                skins[i] = bones[i] != null ? bones[i].localToWorldMatrix * binds[i] : Matrix4x4.zero;
            }
            Vector3[] world = new Vector3[verts.Length];
            // Linear blend skinning of the mesh as it is posed now: up to four weighted bone
            // transforms are summed, and a weight naming a bone index past the array is dropped.
            for (int i = 0; i < verts.Length; i++)
            {
                BoneWeight w = weights[i];
                Vector3 local = verts[i];
                Vector3 p = Vector3.zero;
                if (w.weight0 > 0 && w.boneIndex0 < skins.Length) { p += skins[w.boneIndex0].MultiplyPoint3x4(local) * w.weight0; }
                if (w.weight1 > 0 && w.boneIndex1 < skins.Length) { p += skins[w.boneIndex1].MultiplyPoint3x4(local) * w.weight1; }
                if (w.weight2 > 0 && w.boneIndex2 < skins.Length) { p += skins[w.boneIndex2].MultiplyPoint3x4(local) * w.weight2; }
                if (w.weight3 > 0 && w.boneIndex3 < skins.Length) { p += skins[w.boneIndex3].MultiplyPoint3x4(local) * w.weight3; }
                world[i] = p;
            }
            // The body is read as it is, upright.
            Matrix4x4 toYUp = Matrix4x4.identity;
            // Only the body near the saddle's centre is sampled, so wings, neck and tail do not count.
            float reach = Mathf.Max(0.12f, underneath == float.MaxValue ? 0.2f : 0.18f * Mathf.Abs(root.lossyScale.y));
            List<float> skin = new List<float>();
            foreach (Vector3 v in world)
            {
                Vector3 u = toYUp.MultiplyPoint3x4(v);
                // Distance is measured in x and z only, so the whole column of body vertices above
                // and below the saddle centre is taken.
                if (new Vector2(u.x - centre.x, u.z - centre.z).magnitude < reach)
                {
                    skin.Add(u.y);
                }
            }
            if (skin.Count < 3)
            {
                // Too few vertices under the saddle to be a back.
                Plugin.Log.LogInfo("Saddles: " + root.name + " no back under the saddle, left where it was.");
                return 0f;
            }
            // Sorted ascending, so an index picks a height percentile.
            skin.Sort();
            // Near the top rather than the top, so one vertex does not make it.
            float back = skin[Mathf.Clamp((int)(skin.Count * 0.85f), 0, skin.Count - 1)];
            // Fewer than 150 points is not enough of a back to seat the saddle on.
            if (skin.Count < 150)
            {
                Plugin.Log.LogInfo("Saddles: " + root.name + " only " + skin.Count + " back points under the saddle, left where it was.");
                return 0f;
            }
            // Offsets grow with the mount's height scale. dy is the rise from the saddle's lowest
            // corner to the back, less 0.02 per unit of scale. lookGap puts the saddle centre 0.06
            // above the back, and the point part rises 0.07 less. At scale 1, a back at 1.50,
            // underneath 1.30 and centre 1.40 give dy 0.18, lookGap 0.16 and pointGap 0.09; a
            // negative gap moves the parts down.
            float scale = Mathf.Abs(root.lossyScale.y);
            float dy = back - underneath - 0.02f * scale;
            lookGap = (back - centre.y) + 0.06f * scale;
            pointGap = lookGap - 0.07f * scale;
            moved = true;
            look.position += Vector3.up * lookGap;
            if (point != null)
            {
                point.position += Vector3.up * pointGap;
            }
            Plugin.Log.LogInfo("Saddles: " + root.name + " seat moved " + dy.ToString("0.00")
                + " m, saddle " + lookGap.ToString("0.00") + " m, to sit on the back (" + skin.Count + " back points).");
            // The caller gets the seat rise dy, not the saddle's own lift.
            return dy;
        }

        // The lean of a creature's visual object. Characters with m_groundTilt rotate their visual
        // object alone, so a bone under it rides that lean; everything else has none.
        private static void Lean(Transform bone, out Quaternion lean, out Vector3 pivot)
        {
            // The defaults mean no lean, pivoting on the bone itself.
            lean = Quaternion.identity;
            pivot = bone.position;
            Character creature = bone.GetComponentInParent<Character>();
            // Creatures without ground tilt, or carrying a WhelpBody component, are treated as
            // having no lean.
            GameObject visual = creature != null && creature.m_groundTilt != Character.GroundTiltType.None
                && creature.GetComponent<WhelpBody>() == null ? creature.GetVisual() : null;
            Transform visualTransform = visual != null ? visual.transform : null;
            if (visualTransform == null || visualTransform.parent == null || !bone.IsChildOf(visualTransform))
            {
                return;
            }
            // The visual's world rotation with its parent's rotation taken off is the tilt given
            // to the visual alone, turning about the visual's position.
            lean = visualTransform.rotation * Quaternion.Inverse(visualTransform.parent.rotation);
            pivot = visualTransform.position;
        }

        internal void Apply()
        {
            if (_bone == null || Pinned)
            {
                return;
            }
            // Reverses Capture: the bone-local position goes back to world space, and the stored
            // relative rotation is laid on the bone's current rotation.
            Quaternion up = _bone.rotation;
            if (_look != null)
            {
                _look.SetPositionAndRotation(_bone.TransformPoint(_lookAt), up * _lookTurn);
            }
            if (_point != null)
            {
                _point.SetPositionAndRotation(_bone.TransformPoint(_pointAt), up * _pointTurn);
            }
        }

        // Within the first seconds, once the body has stood still on the ground long enough,
        // unridden and not attacking, the saddle's placement is captured again there.
        private void Settle()
        {
            if (_settled || _bone == null || Pinned)
            {
                return;
            }
            // Once the window has passed, or with no body, it settles without re-capturing, so the
            // capture from Init stands.
            if (_body == null || Time.time - _since > SettleWithin)
            {
                _settled = true;
                return;
            }
            if (_sadle == null)
            {
                _sadle = GetComponent<Sadle>();
            }
            // Still means on the ground, slower than 0.3, not attacking and without a valid rider;
            // an object with no Sadle counts as unridden.
            bool still = _body.IsOnGround() && _body.GetVelocity().magnitude < 0.3f
                && !_body.InAttack() && (_sadle == null || !_sadle.HaveValidUser());
            // Any frame that is not still resets the timer, so stillness must be unbroken: at 60
            // frames a second, 45 still frames in a row reach 0.75.
            _calm = still ? _calm + Time.deltaTime : 0f;
            if (_calm >= CalmFor)
            {
                Capture();
                _settled = true;
            }
        }

        private void LateUpdate()
        {
            // Settle runs before Apply so a fresh capture is used in the same frame; LateUpdate
            // comes after animation has posed the bone.
            Settle();
            Apply();
        }
    }
}
