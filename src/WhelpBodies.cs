/*
 * Chooses and sizes the bodies that wild dragons wear as they grow, and seats a saddle on an adult
 * body. Growth read from a ZDO maps to the Small, Juvenile or Adult body. Young bodies are scaled
 * so the model's height matches a target height band, and adult bodies come from a pool indexed by
 * a hash of the ZDO id. For saddles, PinSaddle hangs the saddle from Spine1 and sets the body's
 * FitAt time; FitSaddle, which needs the saddle already parented to the spine, centres it with
 * Offside or Lateral, lowers it by BackGap and can store the pose in SaddleFits so later PinSaddle
 * calls reuse it. The mesh measurements skin the largest readable skinned mesh on the CPU from
 * bind poses and bone transforms, and return NaN rather than throwing when data is missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The bodies worn by wild dragons as they grow, and the fitting of saddles
    /// to the adult bodies.
    /// </summary>
    internal static class WhelpBodies
    {
        /// <summary>
        /// Adult asset names are built as this prefix, then a pool type, an underscore and the
        /// dragon kind's key.
        /// </summary>
        internal const string PoolPrefix = "MP_PackDragonBody_";
        /// <summary>
        /// The order here sets the order of the adult roster, so an index into a roster depends on
        /// it and on which assets the bundle holds.
        /// </summary>
        internal static readonly string[] PoolTypes = { "Usurper", "TerrorBringer" };
        /// <summary>
        /// When zero or more, PickOf returns this value modulo the pool size for every animal
        /// instead of hashing its id; -1 leaves picking to the hash.
        /// </summary>
        internal static int ForcePool = -1;
        /// <summary>Bodies left out of the adult pool.</summary>
        internal static readonly HashSet<string> SaddleUnfit = new HashSet<string>(StringComparer.Ordinal) { "Moder" };
        /// <summary>
        /// Saddle poses measured for each body, reused for every animal of that
        /// body whatever its size.
        /// </summary>
        internal static readonly Dictionary<string, SaddlePose> SaddleFits = new Dictionary<string, SaddlePose>(StringComparer.Ordinal);
        /// <summary>
        /// A saddle placement for one body: Position, Rotation and Scale are local to the spine
        /// bone, Look and Point are the local positions of the "look" and "attachpoint" children,
        /// and Gap is the lowering applied when the pose was measured.
        /// </summary>
        internal sealed class SaddlePose
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal Vector3 Look;
            internal Vector3 Point;
            internal float Gap;
            /// <summary>
            /// When set, PinSaddle still applies the pose but schedules another fit FitWait seconds
            /// later.
            /// </summary>
            internal bool Rough;
        }
        /// <summary>
        /// Space left between the seat and the back at scale 1, in metres; BackGap multiplies it by
        /// the animal's vertical scale.
        /// </summary>
        internal const float SeatPad = 0.06f;
        /// <summary>
        /// Seconds after pinning at which PinSaddle sets the body's FitAt time.
        /// </summary>
        internal const float FitWait = 1.5f;
        internal const float FitGiveUp = 8f;
        internal const float FitSpan = 2f;
        /// <summary>The adult bodies available for a kind of dragon.</summary>
        internal static List<AdultBody> Pool(string key)
        {
            // Entries are added in PoolTypes order with the Moder body last, so the roster's order
            // stays fixed for the same assets.
            List<AdultBody> roster = new List<AdultBody>();
            foreach (string type in PoolTypes)
            {
                string name = PoolPrefix + type + "_" + key;
                // Listed types are skipped before any bundle lookup.
                if (SaddleUnfit.Contains(type))
                    continue;
                // A missing bundle or asset drops only that type; the roster can come back empty.
                if (!WildDragonPack.HasBundle || !Bundles.Holds("mp_packdragons.bundle", name))
                    continue;
                GameObject found = Bundles.Prefab("mp_packdragons.bundle", name);
                if (found == null)
                    continue;
                roster.Add(new AdultBody { Name = type, Model = found, Type = TypeFrom(found, type) });
            }
            // The host kind may be missing, or the scene not yet loaded, in which case KeptVisual
            // is given null.
            WildDragonKind host = Array.Find(WildDragons.Kinds, k => k.Key == key);
            GameObject kept = WildDragonPack.KeptVisual(host != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(host.Prefab) : null);
            // The kept visual joins only while Moder is not in SaddleUnfit and only if it has an
            // Animator somewhere below it, inactive children included.
            if (!SaddleUnfit.Contains("Moder") && kept != null && kept.GetComponentInChildren<Animator>(true) != null)
            {
                roster.Add(new AdultBody
                {
                    Name = "Moder",
                    Model = kept,
                    Type = new PackDragonType("Moder", "Spine1", "Jaw", "Neck", "Hips.001"),
                    Moder = true,
                });
            }
            return roster;
        }
        /// <summary>The named bones of a body's own skeleton, for the spikes and the riding.</summary>
        internal static PackDragonType TypeFrom(GameObject model, string name)
        {
            // Returns the first candidate bone found under the model, or the last candidate even
            // when that bone is absent, so each slot always gets a name.
            string First(string[] names)
            {
                foreach (string bone in names)
                    if (WildDragonPack.Find(model.transform, bone) != null)
                        return bone;
                return names[names.Length - 1];
            }

            // The tail slot, for example, tries Tail1, Tail01 and Spine02 and falls back to
            // "Tail".
            return new PackDragonType(
                name,
                First(new string[] { "Spine1", "Spine01", "Spine_01", "Spine" }),
                First(new string[] { "Jaw3", "Jaw02", "Jaw2", "Jaw01", "Jaw" }),
                First(new string[] { "Neck1", "Neck01", "Neck" }),
                First(new string[] { "Tail1", "Tail01", "Spine02", "Tail" }));
        }
        /// <summary>
        /// How far the skinned back lies above the spine bone, measured in the
        /// creature's own space.
        /// </summary>
        internal static float SkinnedLift(Transform creature, GameObject made)
        {
            // Any exception is logged at debug level and turned into NaN, so callers must test the
            // result with float.IsNaN.
            try
            {
                Transform spine = WildDragonPack.Find(made.transform, "Spine1");
                SkinnedMeshRenderer main = null;
                // The readable skinned mesh with the most vertices is taken as the body; meshes
                // without CPU-readable data cannot be skinned here and are skipped.
                foreach (SkinnedMeshRenderer smr in made.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMesh == null || !smr.sharedMesh.isReadable)
                        continue;
                    if (main == null || smr.sharedMesh.vertexCount > main.sharedMesh.vertexCount)
                        main = smr;
                }
                // Without a Spine1 bone or a usable mesh there is nothing to measure.
                if (spine == null || main == null)
                    return float.NaN;

                Mesh mesh = main.sharedMesh;
                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] binds = mesh.bindposes;
                Transform[] bones = main.bones;
                // Each vertex needs its own bone weights, and the bone and bind-pose arrays must
                // exist.
                if (weights == null || weights.Length != vertices.Length || bones == null || binds == null)
                    return float.NaN;

                Matrix4x4 toCreature = creature.worldToLocalMatrix;
                Matrix4x4[] byBone = new Matrix4x4[bones.Length];
                bool[] onBack = new bool[bones.Length];
                // The loop stops at the shorter of the bone and bind-pose arrays, so bones past
                // that keep no matrix and never count as back bones.
                for (int b = 0; b < bones.Length && b < binds.Length; b++)
                {
                    // Bone-to-world times the bind pose is the skinning matrix; the creature's
                    // world-to-local matrix in front puts skinned vertices in the creature's own
                    // space.
                    byBone[b] = bones[b] != null
                        ? toCreature * bones[b].localToWorldMatrix * binds[b]
                        : Matrix4x4.zero;
                    string bone = bones[b] != null ? bones[b].name.ToLowerInvariant() : "";
                    // A bone counts as part of the back when its lower-case name contains spine,
                    // back, chest, pelvis or hip, or is exactly root.
                    onBack[b] = bone.Contains("spine") || bone.Contains("back") || bone.Contains("chest")
                             || bone.Contains("pelvis") || bone.Contains("hip") || bone == "root";
                }

                // The spine is brought into the same creature space as the skinned vertices so
                // heights and offsets compare directly.
                Vector3 at = creature.InverseTransformPoint(spine.position);

                List<Vector3> along = new List<Vector3>();
                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    // Only vertices whose first bone is a back bone are kept.
                    if (w.boneIndex0 >= byBone.Length || !onBack[w.boneIndex0])
                        continue;
                    Vector3 p = vertices[v];
                    // Linear blend skinning: the first weight always applies, the other three only
                    // when positive and their bone index is in range.
                    Vector3 moved = byBone[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                    if (w.weight1 > 0f && w.boneIndex1 < byBone.Length)
                        moved += byBone[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                    if (w.weight2 > 0f && w.boneIndex2 < byBone.Length)
                        moved += byBone[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                    if (w.weight3 > 0f && w.boneIndex3 < byBone.Length)
                        moved += byBone[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                    along.Add(moved);
                }

                // Fewer than 20 back vertices is treated as too little to measure.
                if (along.Count < 20)
                    return float.NaN;
                // The search box around the spine grows with the body's widest reach.
                float body = 0f;
                foreach (Vector3 at2 in along)
                    body = Mathf.Max(body, Mathf.Abs(at2.x));
                // For a body whose widest vertex lies 3 units off centre the box half width is
                // 0.36; at 1 unit it would be 0.12, so the 0.25 floor applies.
                float half = Mathf.Max(0.25f, body * 0.12f);
                List<float> heights = new List<float>();
                foreach (Vector3 at2 in along)
                {
                    // The box is square in x and z around the spine, with no limit on height.
                    if (Mathf.Abs(at2.x - at.x) < half && Mathf.Abs(at2.z - at.z) < half)
                        heights.Add(at2.y);
                }
                if (heights.Count == 0)
                    return float.NaN;
                heights.Sort();
                // Three quarters up the heights found around the spine is taken as the back.
                return heights[Mathf.Clamp((int)(heights.Count * 0.75f), 0, heights.Count - 1)] - at.y;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Whelp back: " + e.Message);
                return float.NaN;
            }
        }
        /// <summary>
        /// Pins the saddle of an adult body to its spine. A body with a measured
        /// pose takes it at once; otherwise the saddle hangs from the spine where
        /// it stands and a fit is scheduled shortly after.
        /// </summary>
        internal static bool PinSaddle(Tameable tame)
        {
            // A missing Tameable gives a null body and saddle, and the checks below return false.
            WhelpBody worn = tame != null ? tame.GetComponent<WhelpBody>() : null;
            Sadle saddle = tame != null ? tame.m_saddle : null;
            // Only an active adult body whose pose is ready gets a pinned saddle.
            if (worn == null || !worn.Active || !worn.PoseReady || worn.Current != WhelpBodies.Adult)
                return false;
            // Saddles of any other name are left to the game.
            if (saddle == null || saddle.gameObject.name != "MP_Saddle")
                return false;
            Transform spine = WildDragonPack.Find(tame.transform, "Spine1");
            if (spine == null)
                return false;

            Transform seat = saddle.transform;
            Transform look = seat.Find("look");
            Transform point = seat.Find("attachpoint");
            WhelpBodies.SaddlePose fit;
            // Poses are stored per SaddleKey, so every animal sharing that body reuses one
            // measured pose.
            if (WhelpBodies.SaddleFits.TryGetValue(worn.SaddleKey, out fit))
            {
                // Parenting without keeping world placement lets the stored local values be read
                // as spine-relative.
                seat.SetParent(spine, false);
                seat.localPosition = fit.Position;
                seat.localRotation = fit.Rotation;
                seat.localScale = fit.Scale;
                if (look != null)
                    look.localPosition = fit.Look;
                if (point != null)
                    point.localPosition = fit.Point;
                // -1 means no fit is scheduled; a rough pose asks for another fit after FitWait
                // seconds.
                worn.FitAt = fit.Rough ? Time.time + WhelpBodies.FitWait : -1f;
            }
            else
            {
                // With no stored pose, the saddle is first reset to the root's own placement.
                Transform out_ = tame.transform;
                if (seat.parent != out_)
                    seat.SetParent(out_, false);
                seat.localPosition = Vector3.zero;
                seat.localRotation = Quaternion.identity;
                seat.localScale = Vector3.one;
                // Reparenting while keeping world placement leaves the saddle where the root put
                // it but makes it follow the spine from now on, which FitSaddle requires.
                seat.SetParent(spine, true);
                worn.FitAt = Time.time + WhelpBodies.FitWait;
            }
            // Pinned is set on the saddle's SaddleLock when it has one.
            SaddleLock pin = seat.GetComponent<SaddleLock>();
            if (pin != null)
                pin.Pinned = true;
            return true;
        }
        /// <summary>
        /// How far the back lies to one side of the saddle, read from the back's
        /// vertices in a strip along the saddle.
        /// </summary>
        internal static float Offside(Transform creature, Transform look)
        {
            try
            {
                // The strip is centred on the middle of the saddle's mesh bounds.
                if (!SaddleBox(look, out Vector3 anchor, out float unused))
                    return float.NaN;

                SkinnedMeshRenderer main = null;
                // Only active renderers count here, unlike SkinnedLift which includes inactive
                // ones.
                foreach (SkinnedMeshRenderer smr in creature.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    // The saddle's own meshes are not part of the body.
                    if (smr.transform.IsChildOf(look))
                        continue;
                    if (smr.sharedMesh == null || !smr.sharedMesh.isReadable)
                        continue;
                    if (main == null || smr.sharedMesh.vertexCount > main.sharedMesh.vertexCount)
                        main = smr;
                }
                if (main == null)
                    return float.NaN;

                Mesh mesh = main.sharedMesh;
                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] binds = mesh.bindposes;
                Transform[] bones = main.bones;
                if (weights == null || weights.Length != vertices.Length || bones == null || binds == null)
                    return float.NaN;

                Matrix4x4[] byBone = new Matrix4x4[bones.Length];
                bool[] onBack = new bool[bones.Length];
                for (int b = 0; b < bones.Length && b < binds.Length; b++)
                {
                    // No creature matrix is folded in, so skinned vertices come out in world space
                    // to match the saddle's centre.
                    byBone[b] = bones[b] != null
                        ? bones[b].localToWorldMatrix * binds[b]
                        : Matrix4x4.zero;
                    string bone = bones[b] != null ? bones[b].name.ToLowerInvariant() : "";
                    onBack[b] = bone.Contains("spine") || bone.Contains("back") || bone.Contains("chest")
                             || bone.Contains("pelvis") || bone.Contains("hip") || bone == "root";
                }

                Vector3 across = look.right;
                Vector3 along = look.forward;
                // The strip's half length grows with the animal's scale.
                float length = Mathf.Max(0.25f, 0.4f * Mathf.Abs(creature.lossyScale.y));
                List<float> widths = new List<float>();
                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    if (w.boneIndex0 >= byBone.Length || !onBack[w.boneIndex0])
                        continue;

                    Vector3 p = vertices[v];
                    Vector3 moved = byBone[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                    if (w.weight1 > 0f && w.boneIndex1 < byBone.Length)
                        moved += byBone[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                    if (w.weight2 > 0f && w.boneIndex2 < byBone.Length)
                        moved += byBone[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                    if (w.weight3 > 0f && w.boneIndex3 < byBone.Length)
                        moved += byBone[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;

                    Vector3 from = moved - anchor;
                    // Vertices are kept by distance along the saddle only; any distance across or
                    // in height passes.
                    if (Mathf.Abs(Vector3.Dot(from, along)) < length)
                        widths.Add(Vector3.Dot(from, across));
                }

                // Fewer than 12 vertices in the strip is treated as too little to measure.
                if (widths.Count < 12)
                    return float.NaN;
                widths.Sort();
                // The middle of the spread across the strip is where the body runs.
                float a = widths[Mathf.Clamp((int)(widths.Count * 0.03f), 0, widths.Count - 1)];
                float b2 = widths[Mathf.Clamp((int)(widths.Count * 0.97f), 0, widths.Count - 1)];
                // With sides at -0.5 and 0.3 the body's middle lies 0.1 to the saddle's left and
                // 0.1 is returned; FitSaddle subtracts that along the saddle's right, moving the
                // saddle 0.1 left onto the middle.
                return -(a + b2) * 0.5f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Saddle side: " + e.Message);
                return float.NaN;
            }
        }
        /// <summary>How far a point lies to the side of the seat, along the body's right.</summary>
        internal static float Lateral(Transform root, Transform seat, Vector3 at)
        {
            // Positive when the point lies on the root's right of the seat; FitSaddle passes the
            // spine as seat and the saddle's centre as point.
            return Vector3.Dot(at - seat.position, root.right);
        }
        /// <summary>
        /// Fits the saddle onto the back of a body. A body with a stored pose takes
        /// it; otherwise the saddle is centred on the back and set down onto it,
        /// and with keep set the result is stored for the body.
        /// </summary>
        internal static bool FitSaddle(Tameable tame, WhelpBody worn, bool keep, bool mean, Vector3 meanAt, Quaternion meanTurn)
        {
            // The saddle must already hang from Spine1, as PinSaddle leaves it; otherwise nothing
            // is done and false is returned.
            Sadle saddle = tame != null ? tame.m_saddle : null;
            Transform spine = tame != null ? WildDragonPack.Find(tame.transform, "Spine1") : null;
            if (worn == null || saddle == null || spine == null || saddle.transform.parent != spine)
                return false;

            string key = worn.SaddleKey;
            Transform root = tame.transform;
            Transform seat = saddle.transform;
            Transform look = seat.Find("look");
            Transform point = seat.Find("attachpoint");
            WhelpBodies.SaddlePose fixedFit;
            // A stored pose is applied as it stands, without measuring and without touching FitAt.
            if (WhelpBodies.SaddleFits.TryGetValue(key, out fixedFit))
            {
                seat.localPosition = fixedFit.Position;
                seat.localRotation = fixedFit.Rotation;
                seat.localScale = fixedFit.Scale;
                if (look != null)
                    look.localPosition = fixedFit.Look;
                if (point != null)
                    point.localPosition = fixedFit.Point;
                return true;
            }
            // With mean set, the spine is held in the mean pose while measuring
            // and put back afterwards.
            Vector3 was = spine.localPosition;
            Quaternion wasTurn = spine.localRotation;
            Quaternion lean = worn.BodyLean;
            // The spine is placed in world space from the mean position and turn, both turned by
            // the body's lean relative to the root.
            if (mean)
                spine.SetPositionAndRotation(root.TransformPoint(lean * meanAt), root.rotation * lean * meanTurn);

            // The seat starts at the root, turned by the body's lean, and then
            // hangs from the spine.
            seat.SetParent(root, false);
            seat.localPosition = Vector3.zero;
            seat.localRotation = lean;
            seat.localScale = Vector3.one;
            seat.SetParent(spine, true);

            float side = 0f;
            // Centring needs the saddle's mesh bounds; without a look child or any meshes, side
            // stays 0.
            if (look != null && SaddleBox(look, out Vector3 allowance, out float unused))
            {
                side = Offside(root, look);
                if (float.IsNaN(side))
                    side = Lateral(root, spine, allowance);
                // Off the middle of the back, the saddle is moved back to it, and
                // the attachpoint with it.
                look.position -= look.right * side;
                if (point != null)
                    point.position -= look.right * Vector3.Dot(point.position - (allowance - look.right * side), look.right);
            }

            // The seat is set down until it rests on the back.
            float gap = look != null ? BackGap(root, look) : float.NaN;
            // Changes of 5 mm or less are ignored; a negative gap raises the saddle instead of
            // lowering it.
            if (!float.IsNaN(gap) && Mathf.Abs(gap) > 0.005f)
            {
                look.position -= Vector3.up * gap;
                if (point != null)
                    point.position -= Vector3.up * gap;
            }

            // The pose is taken before the spine is put back, but the values are local to the
            // spine, so restoring it does not change them.
            WhelpBodies.SaddlePose pose = new WhelpBodies.SaddlePose
            {
                Position = seat.localPosition,
                Rotation = seat.localRotation,
                Scale = seat.localScale,
                Look = look != null ? look.localPosition : Vector3.zero,
                Point = point != null ? point.localPosition : Vector3.zero,
                Gap = gap,
            };
            // A second measurement after lowering is only used for the log line below.
            float after = look != null ? BackGap(root, look) : float.NaN;
            if (mean)
            {
                // The spine goes back to its own local pose so the animator's pose is not left
                // overwritten.
                spine.localPosition = was;
                spine.localRotation = wasTurn;
            }
            // Without keep the saddle still keeps its new placement, but nothing is stored for the
            // body.
            if (keep)
            {
                WhelpBodies.SaddleFits[key] = pose;
                Plugin.Log.LogInfo("Dragon saddles: the " + key + " body holds its saddle on "
                    + spine.name + " at " + pose.Position.ToString("F3")
                    + ", turned " + pose.Rotation.eulerAngles.ToString("F1")
                    + ", look " + pose.Look.ToString("F3") + ", centred by " + side.ToString("0.000")
                    + " m, moved " + (float.IsNaN(gap) ? "none, the back could not be measured"
                        : gap.ToString("0.000") + " m onto the back") + ", "
                    + (float.IsNaN(after) ? "none" : after.ToString("0.000")) + " m left.");
            }
            return true;
        }
        /// <summary>Hands the saddle back to its body when the rider dismounts.</summary>
        internal static void Unpin(Tameable tame)
        {
            Sadle saddle = tame != null ? tame.m_saddle : null;
            // Reparenting keeps world placement, so the saddle stays where the spine last held it.
            if (saddle != null && saddle.transform.parent != tame.transform)
                saddle.transform.SetParent(tame.transform, true);
        }
        /// <summary>
        /// The centre and lowest point of the saddle's mesh bounds, in world space.
        /// </summary>
        internal static bool SaddleBox(Transform look, out Vector3 centre, out float bottom)
        {
            centre = Vector3.zero;
            // When false is returned, centre stays zero and bottom stays at float.MaxValue.
            bottom = float.MaxValue;
            int count = 0;
            if (look == null)
                return false;

            List<(Transform, Bounds)> boxes = new List<(Transform, Bounds)>();
            // Inactive children are included, and both plain and skinned meshes count.
            foreach (MeshFilter filter in look.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                    boxes.Add((filter.transform, filter.sharedMesh.bounds));
            }
            foreach (SkinnedMeshRenderer smr in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh != null)
                    boxes.Add((smr.transform, smr.sharedMesh.bounds));
            }

            foreach ((Transform box, Bounds bounds) in boxes)
            {
                // Bits 0, 1 and 2 of the corner number choose min or max on x, y and z, covering
                // all eight corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = box.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z));
                    bottom = Mathf.Min(bottom, point.y);
                    // The centre is the mean of all corners, so each mesh weighs the same whatever
                    // its size.
                    centre += point;
                    count++;
                }
            }
            if (count == 0)
                return false;
            centre /= count;
            return true;
        }
        /// <summary>
        /// How far the saddle must be lowered so it rests on the back of the body.
        /// </summary>
        internal static float BackGap(Transform creature, Transform look)
        {
            float unused;
            // Callers that need only the gap go through here and drop the back height.
            return BackGap(creature, look, out unused);
        }

        /// <summary>
        /// The same measurement, also reporting the height of the back under the
        /// saddle.
        /// </summary>
        internal static float BackGap(Transform creature, Transform look, out float back)
        {
            back = float.NaN;
            try
            {
                // The saddle centre's height is what gets compared with the back; the lowest point
                // is not used.
                if (!SaddleBox(look, out Vector3 anchor, out float forgotten))
                    return float.NaN;

                SkinnedMeshRenderer main = null;
                foreach (SkinnedMeshRenderer smr in creature.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    // The saddle's own meshes are not part of the body.
                    if (smr.transform.IsChildOf(look))
                        continue;
                    if (smr.sharedMesh == null || !smr.sharedMesh.isReadable)
                        continue;
                    if (main == null || smr.sharedMesh.vertexCount > main.sharedMesh.vertexCount)
                        main = smr;
                }
                if (main == null)
                    return float.NaN;

                Mesh mesh = main.sharedMesh;
                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] binds = mesh.bindposes;
                Transform[] bones = main.bones;
                if (weights == null || weights.Length != vertices.Length || bones == null || binds == null)
                    return float.NaN;

                Matrix4x4[] byBone = new Matrix4x4[bones.Length];
                bool[] onBack = new bool[bones.Length];
                for (int b = 0; b < bones.Length && b < binds.Length; b++)
                {
                    byBone[b] = bones[b] != null
                        ? bones[b].localToWorldMatrix * binds[b]
                        : Matrix4x4.zero;
                    string bone = bones[b] != null ? bones[b].name.ToLowerInvariant() : "";
                    onBack[b] = bone.Contains("spine") || bone.Contains("back") || bone.Contains("chest")
                             || bone.Contains("pelvis") || bone.Contains("hip") || bone == "root";
                }

                // Unlike the other measurements, every vertex is skinned here, back or not, so
                // other bones can stand in when too few back vertices are near.
                Vector3[] moved = new Vector3[vertices.Length];
                int[] boneOf = new int[vertices.Length];
                for (int v = 0; v < vertices.Length; v++)
                {
                    BoneWeight w = weights[v];
                    // -1 marks a vertex whose first bone index is out of range; it is skipped in
                    // every pass.
                    boneOf[v] = -1;
                    if (w.boneIndex0 >= byBone.Length)
                        continue;
                    Vector3 p = vertices[v];
                    Vector3 m = byBone[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                    if (w.weight1 > 0f && w.boneIndex1 < byBone.Length)
                        m += byBone[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                    if (w.weight2 > 0f && w.boneIndex2 < byBone.Length)
                        m += byBone[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                    if (w.weight3 > 0f && w.boneIndex3 < byBone.Length)
                        m += byBone[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                    moved[v] = m;
                    boneOf[v] = w.boneIndex0;
                }

                // The search radius grows with the animal and widens until enough
                // of the back is found.
                float grown = Mathf.Abs(creature.lossyScale.y);
                // At a vertical scale of 1 the passes search within 0.18, 0.27, 0.405, 0.6075 and
                // about 0.911 of the saddle centre, measured flat in x and z.
                float radius = Mathf.Max(0.12f, 0.18f * grown);
                List<float> heights = new List<float>();
                List<float> any = new List<float>();
                for (int pass = 0; pass < 5; pass++)
                {
                    float near = radius * Mathf.Pow(1.5f, pass);
                    heights.Clear();
                    any.Clear();
                    for (int v = 0; v < moved.Length; v++)
                    {
                        int bone = boneOf[v];
                        if (bone < 0)
                            continue;
                        Vector3 at = moved[v];
                        Vector2 across = new Vector2(at.x - anchor.x, at.z - anchor.z);
                        if (across.magnitude >= near)
                            continue;
                        any.Add(at.y);
                        if (onBack[bone])
                            heights.Add(at.y);
                    }
                    // The search stops widening once 30 back vertices are found; after five passes
                    // the last, widest result is used.
                    if (heights.Count >= 30)
                        break;
                }

                // With too few back vertices, the heights of all nearby vertices from the last
                // pass are used instead.
                List<float> pick = heights.Count >= 30 ? heights : any;
                // Fewer than 12 heights either way counts as no measurement, leaving back as NaN.
                if (pick.Count < 12)
                    return float.NaN;
                pick.Sort();
                // High among the heights found, so the seat rests on top of the back.
                back = pick[Mathf.Clamp((int)(pick.Count * 0.85f), 0, pick.Count - 1)];
                // With the saddle centre at 2.0, scale 1 and the back at 1.8, the gap is 2.0 -
                // 0.06 - 1.8 = 0.14, which FitSaddle lowers the saddle by.
                return anchor.y - SeatPad * grown - back;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Saddle back: " + e.Message);
                return float.NaN;
            }
        }

        /// <summary>
        /// Gives an index in [0, count) for an animal; zero or negative counts and a missing ZDO
        /// both give 0.
        /// </summary>
        internal static int PickOf(ZDO zdo, int count)
        {
            if (count <= 0)
                return 0;
            // A forced value overrides the hash for every animal.
            if (ForcePool >= 0)
                return ForcePool % count;
            if (zdo == null)
                return 0;
            var id = zdo.m_uid;
            // Both parts of the ZDO id are multiplied by large constants and combined, then the
            // high bits are folded down twice, so the same id always yields the same index.
            long mixed = id.UserID * -7046029254386353131L ^ id.ID * -4417276706812531889L;
            long final = (mixed ^ (long)((ulong)mixed >> 33)) * -49064778989728563L;
            // The hash is taken as unsigned before the modulo, so the result is never negative.
            return (int)(((ulong)(final ^ (long)((ulong)final >> 33))) % (ulong)count);
        }
        internal static string AssetOf(int body, string key)
        {
            // Only Juvenile selects the juvenile prefix; every other body number, Adult included,
            // gets the whelp prefix.
            return (body == Juvenile ? JuvenilePrefix : WhelpPrefix) + key;
        }
        internal static GameObject Model(int body, string key)
        {
            string name = AssetOf(body, key);
            // Null when the pack bundle is absent or lacks this asset.
            if (!WildDragonPack.HasBundle || !Bundles.Holds("mp_packdragons.bundle", name))
                return null;
            return Bundles.Prefab("mp_packdragons.bundle", name);
        }
        internal static bool Ready(string key)
        {
            // Young growth is possible only when both the whelp and the juvenile model exist for
            // the key.
            return Model(Small, key) != null && Model(Juvenile, key) != null;
        }

        /// <summary>
        /// Measured sizes are cached per model object and are never removed here.
        /// </summary>
        private static readonly Dictionary<GameObject, Vector2> Sizes = new Dictionary<GameObject, Vector2>();
        /// <summary>x is the length, y the height above the animal's own base.</summary>
        private static Vector2 Size(GameObject model)
        {
            if (model == null)
                return Vector2.zero;
            if (Sizes.TryGetValue(model, out Vector2 known))
                return known;

            bool any = false;
            Bounds box = default;
            Matrix4x4 toModel = model.transform.worldToLocalMatrix;
            foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null)
                    continue;
                // Each mesh's bounds are brought from its renderer's space into the model root's
                // space.
                Matrix4x4 onModel = toModel * smr.transform.localToWorldMatrix;
                Bounds bounds = smr.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                                    (corner & 4) == 0 ? -1 : 1));
                    Vector3 inModel = onModel.MultiplyPoint3x4(point);
                    if (!any)
                    {
                        box = new Bounds(inModel, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(inModel);
                    }
                }
            }
            // Length is the box's extent along z, and height is its top above the model's origin;
            // a model with no meshes gets (1, 1).
            Vector2 size = any ? new Vector2(box.size.z, box.max.y) : Vector2.one;
            Sizes[model] = size;
            return size;
        }
        internal static float ModelLength(GameObject model)
        {
            return Size(model).x;
        }
        internal static float ModelHeight(GameObject model)
        {
            // The 0.1 floor keeps FitFor's division finite for flat or empty models.
            return Mathf.Max(0.1f, Size(model).y);
        }
        /// <summary>Heights in metres at the start and end of each stage.</summary>
        internal static readonly float[] HatchlingHeight = { 0.75f, 1f };
        internal static readonly float[] WhelpHeight = { 1f, 1.4f };
        internal static readonly float[] JuvenileHeight = { 1.7f, 2.3f };
        /// <summary>The target height of a body at a point in its stage.</summary>
        internal static float HeightOf(int body, int phase, float frac)
        {
            // Juvenile always uses its own band; any other body uses the hatchling band in phase 0
            // and the whelp band otherwise.
            float[] band = body == Juvenile ? JuvenileHeight
                : (phase == 0 ? HatchlingHeight : WhelpHeight);
            // A body in phase 1 halfway through, frac 0.5, gets Lerp(1, 1.4, 0.5) = 1.2 m.
            return Mathf.Lerp(band[0], band[1], Mathf.Clamp01(frac));
        }
        internal static float FitFor(int body, string key, float creatureScale, float frac, int phase = 0)
        {
            GameObject model = Model(body, key);
            // The scale to apply is target height over the model's height at the current creature
            // scale: 1.2 m wanted, scale 1.5 and a model 0.8 tall give 1.2 / 1.2 = 1.
            return HeightOf(body, phase, frac)
                 / (Mathf.Max(0.01f, creatureScale) * ModelHeight(model));
        }
        internal static readonly PackDragonType Type = new PackDragonType("Usurper", "Spine01", "Jaw02", "Neck01", "Spine02");
        internal const string Puff = "vfx_corpse_destruction_small";
        internal const float WaitForCalm = 30f;
        internal const float Settle = 1.5f;

        /// <summary>
        /// Body numbers used by AssetOf, HeightOf, BodyOf and NameOf.
        /// </summary>
        internal const int Small = 0;
        internal const int Juvenile = 1;
        internal const int Adult = 2;

        /// <summary>Which body a young animal wears, from its growth.</summary>
        internal static int BodyOf(ZDO zdo, out int phase, out float frac)
        {
            // A missing ZDO yields the Small body with phase and frac at zero.
            phase = 0;
            frac = 0f;
            if (zdo == null)
                return Small;
            if (DragonRaise.On)
            {
                float progress = DragonRaise.Progress(zdo);
                float day = DragonRaise.DayLength;
                int stage = DragonRaiseMath.StageOf(progress, day);
                // frac is the share of the current stage already done, taking stage time as at
                // least 1 so the division stays finite.
                frac = Mathf.Clamp01((progress - DragonRaiseMath.StageStart(stage, day))
                    / Mathf.Max(1f, DragonRaiseMath.StageTime(day)));
                phase = stage;
                return BodyAtRaised(stage);
            }
            // Without raised mode, growth is read from the GrownHash float on the ZDO.
            float grown = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            int at = WildDragonBabies.StageOf(grown);
            // With 2700 grown and stage 1, frac is 2700 / 1800 - 1 = 0.5, clamped to [0, 1].
            frac = Mathf.Clamp01(grown / 1800f - at);
            phase = at;
            return BodyAtQuick(at);
        }
        /// <summary>The body worn at each stage in raised mode.</summary>
        internal static int BodyAtRaised(int stage)
        {
            // Stages 0 and 1 wear the small body, stage 2 the juvenile, stage 3 and beyond the
            // adult.
            return stage >= 3 ? Adult : (stage >= 2 ? Juvenile : Small);
        }

        /// <summary>The same split in quick growth, counted from its last stage.</summary>
        internal static int BodyAtQuick(int stage)
        {
            int whelp = WildDragonBabies.StageScales.Length - 1;
            // With four stage scales the last stage is 3: stage 3 and beyond is adult, stage 2
            // juvenile, and anything earlier small.
            return stage >= whelp ? Adult : (stage >= whelp - 1 ? Juvenile : Small);
        }
        internal static string NameOf(int body)
        {
            // Any number other than Adult or Juvenile, Small included, is named "whelp".
            return body == Adult ? "adult" : (body == Juvenile ? "juvenile" : "whelp");
        }
        internal const string WhelpPrefix = "MP_DragonWhelp_";
        internal const string JuvenilePrefix = "MP_DragonJuvenile_";
    }
}
