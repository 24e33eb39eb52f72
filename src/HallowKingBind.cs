/*
 * Moves the skinned mesh parts under one object onto the skeleton of another, so that they deform
 * with that skeleton's bones. Dress uses Host to pick the host renderer and copies each part's
 * mesh, in its current posed shape, into the creature root's space. It remaps each part's bone
 * indices by name through Joints, or else by nearest position, and builds bind poses from the host
 * bones as they stand at that moment. Each copy goes on a new child of the creature whose name
 * starts with holderPrefix, and the source object is then hidden. Free finds those holders by the
 * same prefix and destroys their copied meshes, so both calls need the same prefix.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal static class HallowKingBind
    {
        /// <summary>
        /// Each row pairs a bone name on the dressed part (column 0) with the host bone name it
        /// should follow (column 1). Every row here maps a name to itself, so a name match only
        /// works when both skeletons use these exact names.
        /// </summary>
        internal static readonly string[,] Joints = new string[,]
        {
            { "root", "root" }, { "spine1", "spine1" }, { "spine2", "spine2" }, { "spine3", "spine3" },
            { "head", "head" },
            { "l_shoulder", "l_shoulder" }, { "l_arm1", "l_arm1" }, { "l_arm2", "l_arm2" }, { "l_hand", "l_hand" },
            { "l_thumb1", "l_thumb1" }, { "l_thumb2", "l_thumb2" }, { "l_thumb3", "l_thumb3" },
            { "l_index1", "l_index1" }, { "l_index2", "l_index2" }, { "l_index3", "l_index3" },
            { "l_middle1", "l_middle1" }, { "l_middle2", "l_middle2" }, { "l_middle3", "l_middle3" },
            { "l_pinky1", "l_pinky1" }, { "l_pinky2", "l_pinky2" }, { "l_pinky3", "l_pinky3" },
            { "l_ring1", "l_ring1" }, { "l_ring2", "l_ring2" }, { "l_ring3", "l_ring3" },
            { "r_shoulder", "r_shoulder" }, { "r_arm1", "r_arm1" }, { "r_arm2", "r_arm2" }, { "r_hand", "r_hand" },
            { "r_thumb1", "r_thumb1" }, { "r_thumb2", "r_thumb2" }, { "r_thumb3", "r_thumb3" },
            { "r_index1", "r_index1" }, { "r_index2", "r_index2" }, { "r_index3", "r_index3" },
            { "r_middle1", "r_middle1" }, { "r_middle2", "r_middle2" }, { "r_middle3", "r_middle3" },
            { "r_pinky1", "r_pinky1" }, { "r_pinky2", "r_pinky2" }, { "r_pinky3", "r_pinky3" },
            { "r_ring1", "r_ring1" }, { "r_ring2", "r_ring2" }, { "r_ring3", "r_ring3" },
            { "l_hip", "l_hip" }, { "l_leg1", "l_leg1" }, { "l_leg2", "l_leg2" }, { "l_foot", "l_foot" },
            { "r_hip", "r_hip" }, { "r_leg1", "r_leg1" }, { "r_leg2", "r_leg2" }, { "r_foot", "r_foot" }
        };

        /// <summary>
        /// Host bone whose index takes any weight that can't be remapped; if the host has no bone
        /// by this name, index 0 is used instead.
        /// </summary>
        internal const string Fallback = "spine2";

        /// <summary>
        /// Picks the renderer under creature with the most bones, skipping any under ours so the
        /// parts being moved never become their own host. Because the count must strictly grow,
        /// ties keep the first one found, and a renderer with zero bones is never chosen; null
        /// comes back when nothing qualifies.
        /// </summary>
        internal static SkinnedMeshRenderer Host(GameObject creature, GameObject ours)
        {
            SkinnedMeshRenderer host = null;
            int sized = 0;
            foreach (SkinnedMeshRenderer one in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (one == null || one.sharedMesh == null || one.bones == null)
                {
                    continue;
                }
                if (ours != null && one.transform.IsChildOf(ours.transform))
                {
                    continue;
                }
                if (one.bones.Length > sized)
                {
                    sized = one.bones.Length;
                    host = one;
                }
            }
            return host;
        }

        /// <summary>
        /// Linear scan of column 0; null when the name is absent, which sends the caller to
        /// position matching.
        /// </summary>
        private static string Want(string ours)
        {
            for (int i = 0; i < Joints.GetLength(0); i++)
            {
                if (Joints[i, 0] == ours)
                {
                    return Joints[i, 1];
                }
            }
            return null;
        }

        /// <summary>
        /// The point at is already in root's local space, so each bone position is carried into
        /// that space before comparing; squared distances are enough to rank them. Null bones are
        /// skipped, and -1 comes back when the array is empty or holds only nulls.
        /// </summary>
        private static int Nearest(Vector3 at, Transform[] bones, Transform root)
        {
            int best = -1;
            float reach = float.MaxValue;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                float gap = Vector3.SqrMagnitude(root.InverseTransformPoint(bones[i].position) - at);
                if (gap < reach)
                {
                    reach = gap;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// With map = {5, -1, 12}: index 2 gives 12, while index 1 (unmapped) and index 3 (past the
        /// end) both give fallback.
        /// </summary>
        private static int Moved(int index, int[] map, int fallback)
        {
            if (index < 0 || index >= map.Length || map[index] < 0)
            {
                return fallback;
            }
            return map[index];
        }

        /// <summary>
        /// Only renderers whose object name starts with holderPrefix, compared ordinally and
        /// case-sensitively, are touched; the holder objects themselves stay in place, and a null
        /// creature does nothing.
        /// </summary>
        internal static void Free(GameObject creature, string holderPrefix)
        {
            if (creature == null)
            {
                return;
            }
            foreach (SkinnedMeshRenderer one in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (one == null || one.sharedMesh == null || !one.gameObject.name.StartsWith(holderPrefix, System.StringComparison.Ordinal))
                {
                    continue;
                }
                Mesh bent = one.sharedMesh;
                // The renderer is detached first so it no longer refers to the mesh once the
                // deferred Destroy takes effect.
                one.sharedMesh = null;
                Object.Destroy(bent);
            }
        }

        /// <summary>
        /// Bounds.Expand grows the size, not each side: a box of size (2, 4, 2) becomes (2.61,
        /// 5.21, 2.61) with the same centre.
        /// </summary>
        private static Bounds Roomy(Bounds box)
        {
            box.Expand(box.size * 0.3f + Vector3.one * 0.01f);
            return box;
        }

        /// <summary>
        /// Returns true only when at least one part was laid; why holds either the failure reason
        /// or a summary of the counts.
        /// </summary>
        internal static bool Dress(GameObject creature, GameObject ours, string holderPrefix, out string why)
        {
            why = "";
            if (creature == null || ours == null)
            {
                why = "nothing to work with";
                return false;
            }
            SkinnedMeshRenderer host = Host(creature, ours);
            if (host == null || host.bones == null || host.bones.Length == 0)
            {
                why = "the Elder underneath has no skinned body";
                return false;
            }
            Transform root = creature.transform;
            Transform[] theirBones = host.bones;
            // The first index seen for a name wins; later bones with the same name are ignored.
            System.Collections.Generic.Dictionary<string, int> named = new System.Collections.Generic.Dictionary<string, int>();
            for (int i = 0; i < theirBones.Length; i++)
            {
                if (theirBones[i] != null && !named.ContainsKey(theirBones[i].name))
                {
                    named[theirBones[i].name] = i;
                }
            }
            int fall = named.TryGetValue(Fallback, out int chest) ? chest : 0;
            // Each pose is the bone's world-to-local times root's local-to-world, so at bind time
            // bone.localToWorld times pose equals root's local-to-world. A vertex stored in root
            // space is therefore drawn exactly where the part stood, and afterwards it follows the
            // host bones; null bones get identity.
            Matrix4x4[] poses = new Matrix4x4[theirBones.Length];
            for (int i = 0; i < theirBones.Length; i++)
            {
                poses[i] = theirBones[i] == null
                    ? Matrix4x4.identity
                    : theirBones[i].worldToLocalMatrix * root.localToWorldMatrix;
            }
            int laid = 0, byName = 0, byShape = 0;
            SkinnedMeshRenderer[] parts = ours.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int p = 0; p < parts.Length; p++)
            {
                SkinnedMeshRenderer one = parts[p];
                if (one == null || one.sharedMesh == null)
                {
                    continue;
                }
                // The copy keeps the original mesh untouched, while the bake captures the part's
                // current deformed shape.
                Mesh draft = Object.Instantiate(one.sharedMesh);
                draft.name = one.sharedMesh.name + "_OnElder";
                Mesh baked = new Mesh();
                one.BakeMesh(baked, false);
                // The baked pose is used only when its vertex count matches the copy; otherwise
                // the copy's rest vertices are used. Baked tangents also need a matching length.
                bool bendable = baked.vertexCount == draft.vertexCount;
                Vector3[] at = bendable ? baked.vertices : draft.vertices;
                Vector3[] normals = bendable ? baked.normals : draft.normals;
                Vector4[] posed = baked.tangents;
                Vector4[] tangents0 = bendable && posed.Length == draft.vertexCount ? posed : draft.tangents;
                Object.Destroy(baked);
                for (int i = 0; i < at.Length; i++)
                {
                    // Positions go from the part's own space into root's space, which matches the
                    // bind poses above.
                    at[i] = root.InverseTransformPoint(one.transform.TransformPoint(at[i]));
                }
                if (normals != null && normals.Length == at.Length)
                {
                    for (int i = 0; i < normals.Length; i++)
                    {
                        normals[i] = root.InverseTransformDirection(one.transform.TransformDirection(normals[i])).normalized;
                    }
                }
                if (tangents0 != null && tangents0.Length == at.Length)
                {
                    for (int i = 0; i < tangents0.Length; i++)
                    {
                        Vector3 along = root.InverseTransformDirection(one.transform.TransformDirection(
                            new Vector3(tangents0[i].x, tangents0[i].y, tangents0[i].z))).normalized;
                        // The w component is kept as it is, since it carries the tangent's
                        // handedness sign rather than a direction.
                        tangents0[i] = new Vector4(along.x, along.y, along.z, tangents0[i].w);
                    }
                }
                // A part with no bone array gets an empty map, which sends its weights to the
                // rigid branch below.
                Transform[] mine = one.bones ?? new Transform[0];
                int[] map = new int[mine.Length];
                // Unmapped entries stay -1, and both counters add up across all parts.
                for (int i = 0; i < mine.Length; i++)
                {
                    map[i] = -1;
                    if (mine[i] == null)
                    {
                        continue;
                    }
                    string kin = Want(mine[i].name);
                    if (kin != null && named.TryGetValue(kin, out int found))
                    {
                        map[i] = found;
                        byName++;
                        continue;
                    }
                    // If every host bone is null, Nearest gives -1, and Moved later turns that
                    // into fall.
                    map[i] = Nearest(root.InverseTransformPoint(mine[i].position), theirBones, root);
                    byShape++;
                }
                BoneWeight[] weights = draft.boneWeights;
                // Weights are remapped only when there is one per vertex and the part has bones to
                // map from.
                if (weights != null && weights.Length == at.Length && map.Length > 0)
                {
                    for (int i = 0; i < weights.Length; i++)
                    {
                        BoneWeight w = weights[i];
                        w.boneIndex0 = Moved(w.boneIndex0, map, fall);
                        w.boneIndex1 = Moved(w.boneIndex1, map, fall);
                        w.boneIndex2 = Moved(w.boneIndex2, map, fall);
                        w.boneIndex3 = Moved(w.boneIndex3, map, fall);
                        weights[i] = w;
                    }
                }
                else
                {
                    weights = new BoneWeight[at.Length];
                    // Every vertex is bound fully to the host bone named like the part's root
                    // bone, or to fall when no such bone exists.
                    int whole = one.rootBone != null && named.TryGetValue(one.rootBone.name, out int own) ? own : fall;
                    for (int i = 0; i < weights.Length; i++)
                    {
                        weights[i] = new BoneWeight { boneIndex0 = whole, weight0 = 1f };
                    }
                }
                draft.vertices = at;
                if (normals != null && normals.Length == at.Length) draft.normals = normals;
                if (tangents0 != null && tangents0.Length == at.Length) draft.tangents = tangents0;
                draft.boneWeights = weights;
                draft.bindposes = poses;
                draft.RecalculateBounds();
                GameObject holder = new GameObject(holderPrefix + one.gameObject.name);
                // The holder sits at root with an identity transform, so its frame matches the
                // space the vertices were written in.
                holder.transform.SetParent(root, false);
                holder.transform.localPosition = Vector3.zero;
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                SkinnedMeshRenderer bent = holder.AddComponent<SkinnedMeshRenderer>();
                bent.sharedMesh = draft;
                // Sharing the host's bone array makes the copy follow the host's animation.
                bent.bones = theirBones;
                bent.rootBone = host.rootBone;
                bent.sharedMaterials = one.sharedMaterials;
                // Since offscreen updating is off, culling relies on these bounds, which are taken
                // from the host and widened by Roomy.
                bent.localBounds = Roomy(host.localBounds);
                bent.updateWhenOffscreen = false;
                laid++;
            }
            // The source is hidden even when no part was laid.
            ours.SetActive(false);
            why = $"{laid} part(s) laid on {theirBones.Length} of the Elder's own bones, {byName} bone(s) matched by name and {byShape} by where they sit";
            return laid > 0;
        }
    }
}
