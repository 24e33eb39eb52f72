/*
 * Fits a separately sculpted skinned model onto a creature's existing skeleton and shows it in
 * place of the creature's own renderers. Shape finds the host renderer and maps each bone of the
 * model to a host bone by name, creating extra bones with their own bind poses where no name
 * matches. It bakes each model mesh into the host renderer's local space and caches the result by
 * key, together with mirror and folded-arm rotations. Wear builds the extra bone transforms, puts
 * the baked meshes on new renderers that share one bone array, adds optional LOD grouping and
 * calls Hide. Undress restores the hidden renderers from the record Hide left in WasOff and
 * destroys what Wear added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class WildDragonBind
    {
        /// <summary>
        /// Name prefix of each piece Wear creates. Host skips renderers whose object carries it and
        /// Ours recognizes them by it. Undress destroys objects whose names start with it, and the
        /// Group name starts with it too.
        /// </summary>
        internal const string Tag = "MP_DragonOn_";

        // On the bones of whichever body hosts the shared rig: the skinned mesh with the most bones,
        // skipping the pieces we put on ourselves.
        internal static SkinnedMeshRenderer Host(GameObject creature)
        {
            SkinnedMeshRenderer host = null;
            int bones = 0;
            // Inactive children are included, so a disabled body still counts as a candidate.
            foreach (SkinnedMeshRenderer smr in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null || smr.bones == null) continue;
                if (smr.gameObject.name.StartsWith(Tag, StringComparison.Ordinal)) continue;
                // The strict greater-than keeps the first renderer found when two tie on bone
                // count.
                if (smr.bones.Length > bones) { bones = smr.bones.Length; host = smr; }
            }
            // Null when nothing qualifies, for example when the creature's only skinned meshes are
            // our tagged pieces.
            return host;
        }
        // What a front bone of our model is called on the host's side.
        internal static string Mirror(string bone)
        {
            // Linear scan of the pairs table: "FrontFoot.R" yields "LeftFoot", and a name missing
            // from the first column yields null.
            for (int i = 0; i < FrontFollows.GetLength(0); i++)
                if (FrontFollows[i, 0] == bone) return FrontFollows[i, 1];
            return null;
        }
        /// <summary>
        /// Returns the cached or newly built shape for key. On failure it returns null, sets why to
        /// a reason and caches nothing, so a later call with the same key tries again. On success
        /// why holds a count summary.
        /// </summary>
        internal static WildDragonShape Shape(string key, GameObject creature, GameObject model,
            out string why)
        {
            why = "";
            // A cached shape comes back as is, without looking at creature or model, and why stays
            // empty.
            if (Shapes.TryGetValue(key, out WildDragonShape shape)) return shape;

            SkinnedMeshRenderer mine = Host(creature);
            if (mine == null || mine.bones == null || mine.sharedMesh == null)
            {
                why = "Moder's body has no skinned mesh to borrow bones from";
                return null;
            }
            Transform[] bones = mine.bones;
            Matrix4x4[] binds = mine.sharedMesh.bindposes;
            // Each bind pose pairs with the bone at the same index, and the merge below copies
            // binds into the first bones.Length slots, so the counts must match.
            if (binds == null || binds.Length != bones.Length)
            {
                why = "Moder's bones and bind poses do not line up";
                return null;
            }
            // For a duplicated name the first bone wins; null bones are left out of the map.
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int b = 0; b < bones.Length; b++)
                if (bones[b] != null && !index.ContainsKey(bones[b].name)) index[bones[b].name] = b;
            // Both names are required; Hips is also the slot Slot falls back to.
            if (!index.ContainsKey("Hips") || !index.ContainsKey("Spine2"))
            {
                why = "Moder's skeleton is not the one this was made for";
                return null;
            }
            if (model == null)
            {
                why = "no sculpted model to put on";
                return null;
            }

            // HostBones marks where extra slots start: extra j gets slot HostBones + j, and Wear
            // refuses a host with a different count.
            shape = new WildDragonShape { HostBones = bones.Length };
            List<Matrix4x4> extraBinds = new List<Matrix4x4>();
            // The copy is posed under the creature with an identity local transform, so the bone
            // world matrices read in Slot and Rebuild place it where the creature stands; it is
            // then hidden while it exists.
            GameObject copy = UnityEngine.Object.Instantiate(model, creature.transform, false);
            copy.SetActive(false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            try
            {
                // Takes world-space points into the host renderer's local space, the space of the
                // host's bind poses and so of the rebuilt meshes.
                Matrix4x4 fromModel = mine.transform.worldToLocalMatrix;
                foreach (SkinnedMeshRenderer smr in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Mesh mesh = smr.sharedMesh;
                    Transform[] bs = smr.bones;
                    if (mesh == null || bs == null || bs.Length == 0) continue;
                    Matrix4x4[] sub = mesh.bindposes;
                    // map[b] is the slot in the combined bone array for this renderer's bone b;
                    // Rebuild uses it to rewrite vertex bone indices.
                    int[] map = new int[bs.Length];
                    // Extras grows during this loop, so a bone shared by several model meshes is
                    // added once and found by name on later meshes.
                    for (int b = 0; b < bs.Length; b++)
                        map[b] = Slot(bs[b], smr, bs, sub, index, binds, fromModel, shape,
                            extraBinds);
                    shape.Meshes.Add(Rebuild(mesh, smr, bs, sub, map, fromModel));
                    shape.Materials.Add(smr.sharedMaterials);
                    shape.Parts.Add(smr.gameObject.name);
                }
            }
            finally
            {
                // The copy is destroyed even if a rebuild throws; the baked meshes are new Mesh
                // objects and outlive it.
                UnityEngine.Object.DestroyImmediate(copy);
            }
            // Happens when every skinned mesh of the model lacks a mesh or bones; nothing is
            // cached.
            if (shape.Meshes.Count == 0)
            {
                why = "our model carries no skinned mesh";
                return null;
            }
            // Every mesh of a set shares one bone array, so every mesh has to carry the same inverse
            // bind poses: the host's for its own bones, then those of the bones we added.
            Matrix4x4[] all = new Matrix4x4[bones.Length + extraBinds.Count];
            // Example: a host with 60 bones and 3 extras gives 63 entries, with the extras' bind
            // poses at 60, 61 and 62 in the order they were added.
            Array.Copy(binds, all, binds.Length);
            for (int j = 0; j < extraBinds.Count; j++) all[bones.Length + j] = extraBinds[j];
            foreach (Mesh mesh in shape.Meshes)
            {
                mesh.bindposes = all;
                // Bounds are recalculated because the vertices now sit in host space.
                mesh.RecalculateBounds();
            }
            // Mirrors[j] is the host bone that extra j mirrors, or null. MirrorRest[j] is that
            // host bone's rest turn, or identity when there is no mirror or the host lacks the
            // bone.
            for (int j = 0; j < shape.Extras.Count; j++)
            {
                string mirrorName = Mirror(shape.Extras[j]);
                shape.Mirrors.Add(mirrorName);
                shape.MirrorRest.Add(
                    mirrorName != null && index.TryGetValue(mirrorName, out int at)
                        ? Rest(bones, binds, index, at) : Quaternion.identity);
            }
            // Arm folds are worked out only when at least one extra bone was added.
            if (shape.Extras.Count > 0)
                Fold(shape, bones, binds, index, creature.transform, mine.transform);
            // Reached only on success, so failed attempts are never cached.
            Shapes[key] = shape;
            why = shape.Meshes.Count + " parts on " + bones.Length + " of Moder's bones and "
                + shape.Extras.Count + " of our own";
            return shape;
        }
        // The host's slot for a bone of our model: the host's bone of the same name, a bone we
        // already added, or a new one added under the slot of its parent.
        private static int Slot(Transform bone, SkinnedMeshRenderer mine, Transform[] bones,
            Matrix4x4[] binds, Dictionary<string, int> index, Matrix4x4[] hostBinds,
            Matrix4x4 fromModel, WildDragonShape shape, List<Matrix4x4> extraBinds, int depth = 0)
        {
            // A null bone, reached by walking past the model's root, or a chain deeper than 16
            // falls back to Hips; the depth cap bounds the recursion.
            if (bone == null || depth > 16) return index["Hips"];
            // A host bone with the same name lends its slot and bind pose, so nothing is added.
            if (index.TryGetValue(bone.name, out int same)) return same;
            int ours = shape.Extras.IndexOf(bone.name);
            if (ours >= 0) return shape.HostBones + ours;

            // The parent is resolved first and may be added to Extras before this bone, so each
            // extra's parent comes earlier in the list; Wear relies on that order.
            int parent = Slot(bone.parent, mine, bones, binds, index, hostBinds, fromModel,
                shape, extraBinds, depth + 1);
            // The inverse of a bind pose is the bone's matrix in host renderer space at bind time;
            // for an extra parent it is the matrix built further down.
            Matrix4x4 parentInHost = parent < shape.HostBones
                ? hostBinds[parent].inverse : extraBinds[parent - shape.HostBones].inverse;
            int slot = Array.IndexOf(bones, bone);
            // A bone listed on this renderer is placed from its bind pose at the renderer's
            // current transform; any other bone uses its current world matrix.
            Matrix4x4 onModel = slot >= 0 && slot < binds.Length
                ? mine.transform.localToWorldMatrix * binds[slot].inverse
                : bone.localToWorldMatrix;
            // The bone's origin, taken to world space and then to host renderer space.
            Vector3 at = fromModel.MultiplyPoint3x4(onModel.MultiplyPoint3x4(Vector3.zero));
            // A front bone takes the turn of the host bone it mirrors, where the host has one.
            string twin = Mirror(bone.name);
            // Without a mirrored host bone the bone keeps the model's orientation, expressed in
            // host space.
            Quaternion turn = twin != null && index.TryGetValue(twin, out int there)
                ? hostBinds[there].inverse.rotation
                : (fromModel * onModel).rotation;
            // Position and turn relative to the parent; these are the local pose Wear assigns to
            // the new transform.
            Vector3 localAt = parentInHost.inverse.MultiplyPoint3x4(at);
            Quaternion localTurn = Quaternion.Inverse(parentInHost.rotation) * turn;
            // The new bone's host-space matrix at scale one. Its inverse becomes the bind pose, so
            // a vertex weighted to it sits unchanged while the bone holds this pose.
            Matrix4x4 instance = parentInHost * Matrix4x4.TRS(localAt, localTurn, Vector3.one);
            shape.Extras.Add(bone.name);
            // A host parent is recorded by name through NameOf, and an extra parent by its name in
            // Extras.
            shape.ExtraParents.Add(parent < shape.HostBones ? NameOf(index, parent)
                : shape.Extras[parent - shape.HostBones]);
            shape.ExtraAt.Add(localAt);
            shape.ExtraTurn.Add(localTurn);
            extraBinds.Add(instance.inverse);
            // The slot just added: with HostBones 60, the third extra gets 62.
            return shape.HostBones + shape.Extras.Count - 1;
        }
        /// <summary>
        /// Reverse lookup of index by slot with a linear scan; returns "Hips" when no entry holds
        /// that slot.
        /// </summary>
        private static string NameOf(Dictionary<string, int> index, int slot)
        {
            foreach (KeyValuePair<string, int> kv in index)
                if (kv.Value == slot) return kv.Key;
            return "Hips";
        }
        /// <summary>
        /// Bakes one model mesh into host renderer space as the model's bones currently stand,
        /// rewriting bone indices through map.
        /// </summary>
        private static Mesh Rebuild(Mesh mesh, SkinnedMeshRenderer mine, Transform[] bones,
            Matrix4x4[] binds, int[] map, Matrix4x4 fromModel)
        {
            // Where every bone of the set sits, in our model's own space.
            Matrix4x4[] skin = new Matrix4x4[bones.Length];
            // skin[i], the bone's current world matrix times its bind pose, takes a mesh-space
            // vertex to world space. A missing bone or bind pose falls back to the renderer's own
            // transform, which leaves the vertex unskinned.
            for (int i = 0; i < bones.Length; i++)
                skin[i] = bones[i] != null && i < binds.Length
                    ? bones[i].localToWorldMatrix * binds[i]
                    : mine.transform.localToWorldMatrix;

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            BoneWeight[] weights = mesh.boneWeights;
            Vector3[] outVertices = new Vector3[vertices.Length];
            Vector3[] outNormals = new Vector3[vertices.Length];
            BoneWeight[] outWeights = new BoneWeight[vertices.Length];
            // Weights and normals are used only when there is one per vertex; otherwise Vector3.up
            // stands in for the normal.
            bool weighted = weights != null && weights.Length == vertices.Length;
            bool smoothed = normals != null && normals.Length == vertices.Length;

            // Each vertex is blended in world space and then mapped into host space by fromModel.
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 point = Vector3.zero, up = Vector3.zero;
                if (weighted)
                {
                    BoneWeight w = weights[i];
                    Add(ref point, ref up, skin, w.boneIndex0, w.weight0, vertices[i],
                        smoothed ? normals[i] : Vector3.up);
                    Add(ref point, ref up, skin, w.boneIndex1, w.weight1, vertices[i],
                        smoothed ? normals[i] : Vector3.up);
                    Add(ref point, ref up, skin, w.boneIndex2, w.weight2, vertices[i],
                        smoothed ? normals[i] : Vector3.up);
                    Add(ref point, ref up, skin, w.boneIndex3, w.weight3, vertices[i],
                        smoothed ? normals[i] : Vector3.up);
                    // Weights carry over unchanged and only the indices are remapped, so the same
                    // blend applies against the host's combined bone array.
                    outWeights[i] = new BoneWeight
                    {
                        boneIndex0 = Moved(map, w.boneIndex0), weight0 = w.weight0,
                        boneIndex1 = Moved(map, w.boneIndex1), weight1 = w.weight1,
                        boneIndex2 = Moved(map, w.boneIndex2), weight2 = w.weight2,
                        boneIndex3 = Moved(map, w.boneIndex3), weight3 = w.weight3,
                    };
                }
                else
                {
                    // Without per-vertex weights the mesh is rigid: it is placed by the renderer
                    // transform and fully weighted to the slot of the renderer's first bone.
                    point = mine.transform.TransformPoint(vertices[i]);
                    up = mine.transform.TransformDirection(smoothed ? normals[i] : Vector3.up);
                    outWeights[i] = new BoneWeight { boneIndex0 = Moved(map, 0), weight0 = 1f };
                }
                outVertices[i] = fromModel.MultiplyPoint3x4(point);
                // Normalized after the mapping, because blending and scale change the length.
                outNormals[i] = fromModel.MultiplyVector(up).normalized;
            }

            Mesh rebuilt = new Mesh { name = mesh.name + "_OnModer" };
            // Large meshes do not fit in 16-bit triangle indices.
            if (vertices.Length > 65000) rebuilt.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            rebuilt.vertices = outVertices;
            rebuilt.normals = outNormals;
            // Bind poses are not set here; Shape assigns the combined array to all baked meshes
            // afterwards.
            rebuilt.uv = mesh.uv;
            rebuilt.subMeshCount = mesh.subMeshCount;
            // Submesh order is kept, so each submesh still lines up with the same index in the
            // materials saved from sharedMaterials.
            for (int s = 0; s < mesh.subMeshCount; s++)
                rebuilt.SetTriangles(mesh.GetTriangles(s), s);
            rebuilt.boneWeights = outWeights;
            return rebuilt;
        }
        // Linear blend skinning done by hand.
        private static void Add(ref Vector3 p, ref Vector3 n, Matrix4x4[] skin, int bone,
            float weight, Vector3 vert, Vector3 norm)
        {
            // A zero or negative weight, or an index outside skin, adds nothing. A weight of 0.25
            // on bone 3 adds a quarter of skin[3] applied to the vertex.
            if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(vert) * weight;
            n += skin[bone].MultiplyVector(norm) * weight;
        }
        private static int Moved(int[] map, int bone)
        {
            // An out-of-range index falls back to map[0]; map is never empty because Shape skips
            // renderers with no bones.
            return bone >= 0 && bone < map.Length ? map[bone] : map[0];
        }
        // How a bone stands relative to its own parent in the bind pose.
        private static Quaternion Rest(Transform[] bones, Matrix4x4[] binds,
            Dictionary<string, int> index, int at)
        {
            // The parent comes from the live host hierarchy.
            Transform parent = bones[at].parent;
            if (parent == null || !index.TryGetValue(parent.name, out int there))
                return bones[at].localRotation;
            // binds[parent] times the inverse of binds[at] is the bone's matrix in its parent's
            // space at bind time; its rotation is the local rest turn. A parent missing from index
            // leaves the current localRotation instead.
            return (binds[there] * binds[at].inverse).rotation;
        }
        // Each arm bone runs along its own +Y, so each is turned onto its aim direction, then kept
        // as a turn relative to its parent.
        private static void Fold(WildDragonShape shape, Transform[] bones, Matrix4x4[] binds,
            Dictionary<string, int> index, Transform root, Transform host)
        {
            // Turns directions from the creature root's space into host renderer space, so FoldAim
            // is read in the creature's own frame.
            Matrix4x4 fromOursToHosts = host.worldToLocalMatrix * root.localToWorldMatrix;
            foreach (string side in new[] { "Left", "Right" })
            {
                // x mirrors each aim across the creature's X axis for the right side.
                float x = side == "Left" ? 1f : -1f;
                Dictionary<string, Quaternion> wornWorld =
                    new Dictionary<string, Quaternion>(StringComparer.Ordinal);
                bool line = true;
                for (int i = 0; i < FoldOrder.Length; i++)
                {
                    string bone = side + FoldOrder[i];
                    // If any chain bone of a side is missing, that whole side gets no folds.
                    if (!index.TryGetValue(bone, out int at)) { line = false; break; }
                    // The bone's bind rotation in host space; its local +Y is the direction the
                    // bone points.
                    Quaternion own = binds[at].inverse.rotation;
                    Vector3 aim = own * Vector3.up;
                    Vector3 stand = FoldAim[i];
                    // Example: LeftArm aims along (-0.3, -0.25, -0.92) and RightArm along (0.3,
                    // -0.25, -0.92) before mapping and normalizing.
                    Vector3 target = fromOursToHosts.MultiplyVector(
                        new Vector3(stand.x * x, stand.y, stand.z)).normalized;
                    // The shortest turn bringing the bone's +Y onto the target, applied on top of
                    // its bind rotation.
                    wornWorld[bone] = Quaternion.FromToRotation(aim, target) * own;
                }
                if (!line || !index.TryGetValue(side + "Shoulder", out int shoulder)) continue;
                // The shoulder keeps its bind rotation and anchors the chain.
                wornWorld[side + "Shoulder"] = binds[shoulder].inverse.rotation;
                for (int i = 0; i < FoldOrder.Length; i++)
                {
                    string bone = side + FoldOrder[i];
                    Transform step = bones[index[bone]];
                    string parent = step != null && step.parent != null
                        ? step.parent.name : null;
                    // A bone whose parent is neither this side's Shoulder nor a chain bone gets no
                    // fold.
                    if (parent == null || !wornWorld.TryGetValue(parent, out Quaternion up))
                        continue;
                    shape.Folds.Add(bone);
                    // Local turn equals the inverse of the parent's worn rotation times the
                    // bone's; with an identity parent it is the bone's worn rotation itself.
                    shape.FoldTurns.Add(Quaternion.Inverse(up) * wornWorld[bone]);
                }
            }
        }
        // The borrowed meshes are bound to the host's bones and the host's own renderers go away.
        internal static Transform[] Wear(GameObject creature, WildDragonShape shape,
            Material[][] materials)
        {
            SkinnedMeshRenderer mine = Host(creature);
            if (mine == null) return null;
            Transform[] bones = mine.bones;
            // The host must have the same bone count the shape was built against, because the bind
            // poses are laid out by index.
            if (bones.Length != shape.HostBones) return null;

            Dictionary<string, Transform> byName = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform bone in bones)
                if (bone != null && !byName.ContainsKey(bone.name)) byName[bone.name] = bone;
            // Made in order, so each bone's parent exists before it is looked up.
            Transform[] extraBones = new Transform[shape.Extras.Count];
            for (int i = 0; i < extraBones.Length; i++)
            {
                // The parent is looked up as a host bone first, then as an extra already made;
                // bones[0] is the last resort.
                if (!byName.TryGetValue(shape.ExtraParents[i], out Transform parent))
                {
                    int made = shape.Extras.IndexOf(shape.ExtraParents[i]);
                    parent = made >= 0 && made < i ? extraBones[made] : bones[0];
                }
                GameObject bone = new GameObject(shape.Extras[i]);
                bone.transform.SetParent(parent, false);
                bone.transform.localPosition = shape.ExtraAt[i];
                // ExtraAt and ExtraTurn are relative to the parent's bind-time pose, so the new
                // bone starts at its bind position when its parent is in bind pose.
                bone.transform.localRotation = shape.ExtraTurn[i];
                bone.transform.localScale = Vector3.one;
                extraBones[i] = bone.transform;
            }
            // Host bones followed by extras, the same order as the bind poses Shape assigned.
            Transform[] wielded = new Transform[bones.Length + extraBones.Length];
            Array.Copy(bones, wielded, bones.Length);
            Array.Copy(extraBones, 0, wielded, bones.Length, extraBones.Length);
            // One list per LOD level 0, 1 and 2, chosen by Level.
            List<Renderer>[] groups =
            {
                new List<Renderer>(), new List<Renderer>(), new List<Renderer>(),
            };

            // The group copies the host renderer's parent and local transform, so pieces at
            // identity under it share the space the meshes were baked in.
            GameObject group = new GameObject(Group);
            group.layer = mine.gameObject.layer;
            group.transform.SetParent(mine.transform.parent, false);
            group.transform.localPosition = mine.transform.localPosition;
            group.transform.localRotation = mine.transform.localRotation;
            group.transform.localScale = mine.transform.localScale;
            for (int i = 0; i < shape.Meshes.Count; i++)
            {
                GameObject piece = new GameObject(Tag + shape.Parts[i])
                {
                    layer = mine.gameObject.layer,
                };
                piece.transform.SetParent(group.transform, false);
                piece.transform.localPosition = Vector3.zero;
                piece.transform.localRotation = Quaternion.identity;
                piece.transform.localScale = Vector3.one;
                SkinnedMeshRenderer smr = piece.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = shape.Meshes[i];
                // All pieces share one bone array, matching the one set of bind poses each baked
                // mesh carries.
                smr.bones = wielded;
                smr.rootBone = mine.rootBone;
                smr.sharedMaterials = materials[i];
                // Bounds are recomputed from the animated bones even while offscreen.
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = mine.shadowCastingMode;
                // The level is read off the piece's name.
                groups[Level(shape.Parts[i])].Add(smr);
            }
            // A LODGroup is added only when some piece is named as LOD1 or LOD2.
            if (groups[1].Count > 0 || groups[2].Count > 0)
            {
                LODGroup lods = group.AddComponent<LODGroup>();
                List<UnityEngine.LOD> levels = new List<UnityEngine.LOD>();
                // Screen-relative transition heights per level. Empty levels are skipped, so the
                // rest move up: LOD0 and LOD2 pieces give two levels at 0.30 and 0.005.
                float[] cut = { 0.30f, 0.10f, 0.005f };
                for (int g = 0; g < 3; g++)
                    if (groups[g].Count > 0)
                        levels.Add(new UnityEngine.LOD(cut[g], groups[g].ToArray()));
                lods.SetLODs(levels.ToArray());
                // Bounds are mesh-local, which equals group space because the pieces sit at
                // identity; size is the largest extent, so 2×1×4 gives 4.
                Bounds span = Span(shape);
                lods.localReferencePoint = span.center;
                lods.size = Mathf.Max(span.size.x, Mathf.Max(span.size.y, span.size.z));
            }
            // Hide runs after the pieces exist; Others leaves them alone through Ours.
            Hide(creature);
            // The created extra bones, in the order of shape.Extras.
            return extraBones;
        }
        // The bounds of every LOD 0 mesh of the shape together.
        internal static Bounds Span(WildDragonShape shape)
        {
            // With no LOD0 mesh the default Bounds, with zero center and size, comes back.
            Bounds span = default(Bounds);
            bool any = false;
            for (int i = 0; i < shape.Meshes.Count; i++)
            {
                if (shape.Meshes[i] == null || Level(shape.Parts[i]) != 0) continue;
                if (!any) { span = shape.Meshes[i].bounds; any = true; }
                else span.Encapsulate(shape.Meshes[i].bounds);
            }
            return span;
        }
        // The group the borrowed meshes are worn on.
        private const string Group = "MP_DragonOn_Group";

        /// <summary>
        /// A renderer counts as ours by its name prefix or as a direct child of an object named
        /// Group; null does not count.
        /// </summary>
        internal static bool Ours(Renderer shown)
        {
            if (shown == null) return false;
            if (shown.gameObject.name.StartsWith(Tag, StringComparison.Ordinal)) return true;
            return shown.transform.parent != null
                && shown.transform.parent.name == Group;
        }
        // Every mesh renderer of the creature that is not one of ours.
        internal static Renderer[] Others(GameObject creature)
        {
            List<Renderer> others = new List<Renderer>();
            foreach (Renderer r in creature.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Particle, trail and line renderers are left out; only skinned and plain mesh
                // renderers are collected.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (Ours(r)) continue;
                if (r is SkinnedMeshRenderer || r is MeshRenderer) others.Add(r);
            }
            return others.ToArray();
        }
        /// <summary>
        /// Disables and forces off each non-ours mesh renderer of the creature and returns how many
        /// it changed.
        /// </summary>
        internal static int Hide(GameObject creature)
        {
            int hid = 0;
            // What was already off before this costume, so coming off can leave it off.
            HashSet<string> wasOff = new HashSet<string>(StringComparer.Ordinal);
            foreach (Renderer r in Others(creature))
            {
                // Recorded by object name, so renderers sharing a name share that status when
                // Undress restores them.
                if (!r.enabled) wasOff.Add(r.gameObject.name);
                // A renderer already disabled and forced off is skipped, so hid counts only
                // changes.
                if (r.enabled || !r.forceRenderingOff)
                {
                    r.enabled = false;
                    r.forceRenderingOff = true;
                    hid++;
                }
            }
            // Replaces any earlier record for the same creature instance.
            WasOff[creature.GetInstanceID()] = wasOff;
            return hid;
        }
        /// <summary>
        /// Returns the number of renderers it went through, each of which gets its forced-off flag
        /// cleared.
        /// </summary>
        internal static int Undress(GameObject creature, WildDragonShape shape)
        {
            int shown = 0;
            // Only what we had switched off comes back on; anything off before stays off.
            WasOff.TryGetValue(creature.GetInstanceID(), out HashSet<string> wasOff);
            foreach (Renderer r in Others(creature))
            {
                r.forceRenderingOff = false;
                r.enabled = wasOff == null
                    || !wasOff.Contains(r.gameObject.name);
                shown++;
            }
            WasOff.Remove(creature.GetInstanceID());
            // Objects are collected first and destroyed afterwards.
            List<GameObject> strays = new List<GameObject>();
            foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
            {
                if (t == null || t == creature.transform) continue;
                // The Group name also starts with Tag; extra bones are matched by their names in
                // the shape.
                if (t.name == Group || t.name.StartsWith(Tag, StringComparison.Ordinal)
                    || (shape != null && shape.Extras.Contains(t.name)))
                    strays.Add(t.gameObject);
            }
            // Destroying a parent also destroys its children, so a later entry may already compare
            // equal to null.
            foreach (GameObject s in strays)
                if (s != null) UnityEngine.Object.DestroyImmediate(s);
            return shown;
        }
        /// <summary>
        /// Case-insensitive suffix test: "Body_lod1" gives 1 and "Body_LOD2" gives 2; any other
        /// name, null or empty gives 0.
        /// </summary>
        internal static int Level(string part)
        {
            if (string.IsNullOrEmpty(part)) return 0;
            if (part.EndsWith("LOD2", StringComparison.OrdinalIgnoreCase)) return 2;
            if (part.EndsWith("LOD1", StringComparison.OrdinalIgnoreCase)) return 1;
            return 0;
        }
        // The bones we added to the creature, found again by name.
        internal static Transform[] Extras(GameObject creature, WildDragonShape shape)
        {
            // For a repeated name the first transform found wins; names not found leave null
            // entries.
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform t in creature.GetComponentsInChildren<Transform>(true))
                if (t != null && !byName.ContainsKey(t.name)) byName[t.name] = t;
            Transform[] extras = new Transform[shape.Extras.Count];
            for (int i = 0; i < extras.Length; i++)
                byName.TryGetValue(shape.Extras[i], out extras[i]);
            return extras;
        }
        /// <summary>
        /// The first column names front bones of our model; the second names the host bone whose
        /// turn and rest they take through Mirror.
        /// </summary>
        internal static readonly string[,] FrontFollows =
        {
            { "FrontUpLeg.L", "RightUpLeg" }, { "FrontLeg.L", "RightLeg" },
            { "FrontFoot.L", "RightFoot" }, { "FrontToe.L", "RightToeBase" },
            { "FrontUpLeg.R", "LeftUpLeg" }, { "FrontLeg.R", "LeftLeg" },
            { "FrontFoot.R", "LeftFoot" }, { "FrontToe.R", "LeftToeBase" },
        };

        /// <summary>
        /// Suffixes after "Left" or "Right", matched index by index with FoldAim; each must exist
        /// on the host for that side to fold.
        /// </summary>
        internal static readonly string[] FoldOrder =
        {
            "Arm", "ForeArm", "Hand", "ForeArm.001", "ForeArm.002", "ForeArm.003", "Arm.001",
        };
        // Each in the frame of the left side; the right side negates X.
        internal static readonly Vector3[] FoldAim =
        {
            new Vector3(-0.3f, -0.25f, -0.92f),
            new Vector3(-0.15f, -0.95f, 0.25f),
            new Vector3(-0.10f, -0.90f, 0.42f),
            new Vector3(-0.20f, -0.75f, 0.62f),
            new Vector3(-0.18f, -0.90f, 0.40f),
            new Vector3(-0.12f, -0.97f, 0.20f),
            new Vector3(0.25f, -0.75f, 0.60f),
        };

        /// <summary>
        /// Shapes cached by the caller's key with ordinal comparison; only successful builds are
        /// stored.
        /// </summary>
        private static readonly Dictionary<string, WildDragonShape> Shapes =
            new Dictionary<string, WildDragonShape>(StringComparer.Ordinal);
        // Per creature instance: what was already off before its costume went on.
        private static readonly Dictionary<int, HashSet<string>> WasOff =
            new Dictionary<int, HashSet<string>>();
    }
}
