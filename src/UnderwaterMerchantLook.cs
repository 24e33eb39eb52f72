using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Puts the Sjø-folk Merchant in his own body.
    ///
    /// It takes the readable skinned meshes under his body, carries their vertices into the space
    /// of Haldor's largest skinned renderer, and points every bone weight at the bone of the same
    /// name in Haldor's skeleton, the one the animator already drives. The rebuilt meshes take
    /// Haldor's bindposes and are drawn by new renderers beside his.
    /// </summary>
    internal sealed class UnderwaterMerchantLook : MonoBehaviour
    {
        /// <summary>
        /// Set by Bind to the largest number of the host's bones any one part matched, and zero
        /// until it succeeds.
        /// </summary>
        internal int BoundBones;
        internal int BoundParts;
        /// <summary>Why it did what it did, for the log.</summary>
        internal string Why = "";
        /// <summary>
        /// Guards against a second attempt, so a Start that runs again never adds a second set of
        /// bound renderers.
        /// </summary>
        private bool _tried;

        private void Start()
        {
            // Trader.Awake has already run by now, so the stock is set here.
            Trader trader = GetComponent<Trader>();
            if (trader != null) trader.m_items = UnderwaterMerchant.Stock();
            // A headless server draws nothing, so only the stock is set there and the body is left
            // alone.
            if (Jotunn.Managers.GUIManager.IsHeadless() || _tried) return;
            _tried = true;
            // Any throw inside Bind is caught here, so the merchant keeps his stock and his
            // trading even when the body cannot be rebuilt.
            try { Bind(); }
            catch (System.Exception e)
            {
                Why = e.GetType().Name + " " + e.Message;
                Plugin.Log.LogWarning("The Sjø-folk Merchant could not wear his body because it threw: " + Why + ". He trades the same. Nothing else is affected.");
            }
        }

        private void Bind()
        {
            Transform body = transform.Find("MPUW_Body");
            Animator animator = GetComponentInChildren<Animator>();
            if (body == null || animator == null) { Why = "no body or no animator"; return; }

            // The host is Haldor's renderer with the most bones, leaving out parts already bound.
            SkinnedMeshRenderer host = null;
            foreach (SkinnedMeshRenderer r in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers named MPUW_Bound_ are the ones this class adds, and skipping them
                // keeps a rebuilt part from being taken as the host.
                if (r == null || r.bones == null || r.sharedMesh == null || r.name.StartsWith("MPUW_Bound_", System.StringComparison.Ordinal)) continue;
                // When two renderers have the same bone count, the first one found stays the host.
                if (host == null || r.bones.Length > host.bones.Length) host = r;
            }
            if (host == null) { Why = "Haldor's body was not found"; return; }

            Transform[] hostBones = host.bones;
            Dictionary<string, int> lookup = new Dictionary<string, int>(System.StringComparer.Ordinal);
            for (int b = 0; b < hostBones.Length; b++)
            {
                // Only the first bone of a given name is kept, so a duplicated name maps to its
                // lowest index.
                if (hostBones[b] != null && !lookup.ContainsKey(hostBones[b].name)) lookup[hostBones[b].name] = b;
            }
            // Unmatched bones fall back to Spine1, or to index 0 if the host has no bone of that
            // name.
            int fallback = lookup.TryGetValue("Spine1", out int spine) ? spine : 0;

            Matrix4x4[] hostBinds = host.sharedMesh.bindposes;

            // Only readable skinned meshes under the body can be rebuilt.
            int boneCount = 0;
            foreach (SkinnedMeshRenderer part in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (part == null || part.sharedMesh == null) continue;
                // Rebuild needs the CPU copy of the vertices and weights, which an unreadable mesh
                // does not keep.
                if (!part.sharedMesh.isReadable) continue;

                int[] map = MerchantBind.Map(Names(part.bones), lookup, fallback, out int matched);
                // Holds the best match count of any single part, not a total across parts.
                boneCount = Mathf.Max(boneCount, matched);

                // From the part's own space into the host renderer's.
                Matrix4x4 into = host.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                Mesh mesh = MerchantBind.Rebuild(part.sharedMesh, into, map, fallback);
                if (mesh == null) continue;
                // The remapped indices point into the host bone list, so the host's bindposes must
                // go with them, one per bone.
                mesh.bindposes = hostBinds;

                GameObject child = new GameObject("MPUW_Bound_" + part.name);
                child.layer = host.gameObject.layer;
                // The child copies the host's parent and local pose, so its local space equals the
                // host's, the space the vertices were baked into.
                child.transform.SetParent(host.transform.parent, false);
                child.transform.localPosition = host.transform.localPosition;
                child.transform.localRotation = host.transform.localRotation;
                child.transform.localScale = host.transform.localScale;

                SkinnedMeshRenderer r = child.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                r.bones = hostBones;
                r.rootBone = host.rootBone;
                r.sharedMaterials = part.sharedMaterials;
                // The renderer keeps skinning even when its bounds leave the camera's view, so a
                // part is not culled while still on screen.
                r.updateWhenOffscreen = true;
                r.quality = SkinQuality.Bone4;
                BoundParts++;
            }
            BoundBones = boneCount;
            Why = BoundParts + " parts on " + boneCount + " of Haldor's bones";
            Plugin.Log.LogInfo("The Sjø-folk Merchant wears his own body now: " + Why + ".");
        }

        private static string[] Names(Transform[] bones)
        {
            string[] names = new string[bones == null ? 0 : bones.Length];
            // A missing bone gets the empty name, which Map looks up like any other name and which
            // goes to the fallback if nothing matches it.
            for (int i = 0; i < names.Length; i++) names[i] = bones[i] == null ? "" : bones[i].name;
            return names;
        }
    }

    /// <summary>
    /// The arithmetic of putting one mesh onto another skeleton, kept free of Haldor.
    ///
    /// The vertices, normals and tangents are carried into the host's space, and every bone
    /// index is replaced by the host's index for the bone with that name.
    /// </summary>
    internal static class MerchantBind
    {
        /// <summary>
        /// Each mesh bone name looked up in the host's skeleton. A bone the host has no twin for
        /// is given the fallback; the matched ones are counted.
        /// </summary>
        internal static int[] Map(string[] ours, Dictionary<string, int> host, int fallback, out int matched)
        {
            // Each slot is indexed by the mesh's own bone index, so map.Length equals the number
            // of the part's bones.
            matched = 0;
            int[] map = new int[ours.Length];
            for (int i = 0; i < ours.Length; i++)
            {
                // A null name is looked up as the empty string, so a missing bone can still land
                // on the fallback.
                if (host.TryGetValue(ours[i] ?? "", out int at))
                {
                    map[i] = at;
                    matched++;
                }
                else map[i] = fallback;
            }
            return map;
        }

        /// <summary>
        /// A copy of <paramref name="source"/> whose vertices, normals and tangents are moved by
        /// <paramref name="into"/> and whose bone weights point at the host's bone list.
        /// <paramref name="map"/> is indexed by the mesh's own bone index. Returns null if the
        /// mesh has no usable bone weights.
        /// </summary>
        internal static Mesh Rebuild(Mesh source, Matrix4x4 into, int[] map, int fallback)
        {
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Vector4[] tangents = source.tangents;
            BoneWeight[] weights = Weights(source);
            // Without one weight per vertex the mesh cannot be skinned, so the part is dropped.
            if (weights == null || weights.Length != vertices.Length) return null;

            // A mirroring matrix would turn the faces inside out, so the winding is flipped then.
            bool flips = into.determinant < 0f;

            // Uses 3x4 because into is affine, so the projective row is not needed.
            for (int v = 0; v < vertices.Length; v++) vertices[v] = into.MultiplyPoint3x4(vertices[v]);
            if (normals != null && normals.Length == vertices.Length)
            {
                // Normals are renormalised because a scaled into would leave them off unit length.
                for (int v = 0; v < normals.Length; v++) normals[v] = into.MultiplyVector(normals[v]).normalized;
            }
            if (tangents != null && tangents.Length == vertices.Length)
            {
                for (int v = 0; v < tangents.Length; v++)
                {
                    Vector3 t = into.MultiplyVector(new Vector3(tangents[v].x, tangents[v].y, tangents[v].z)).normalized;
                    // The w sign sets the bitangent's handedness, so it is negated when the matrix
                    // mirrors.
                    tangents[v] = new Vector4(t.x, t.y, t.z, flips ? -tangents[v].w : tangents[v].w);
                }
            }
            for (int w = 0; w < weights.Length; w++) weights[w] = Move(weights[w], map, fallback);

            // A copy keeps the shared source mesh unchanged for the merchant's own renderers.
            Mesh mesh = Object.Instantiate(source);
            mesh.name = source.name + "_OnHaldor";
            mesh.vertices = vertices;
            if (normals != null && normals.Length == vertices.Length) mesh.normals = normals;
            if (tangents != null && tangents.Length == vertices.Length) mesh.tangents = tangents;
            mesh.boneWeights = weights;

            if (flips)
            {
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    int[] t = mesh.GetTriangles(s);
                    // Swapping the second and third index reverses the winding; a trailing partial
                    // triple is left as it is.
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int keep = t[i + 1];
                        t[i + 1] = t[i + 2];
                        t[i + 2] = keep;
                    }
                    mesh.SetTriangles(t, s);
                }
            }

            // The bounds are recomputed because the vertices now sit in the host's space.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The four influences per vertex. Where the mesh has no four-long array, the per-vertex
        /// form is read and laid out to four.
        /// </summary>
        private static BoneWeight[] Weights(Mesh source)
        {
            BoneWeight[] full = source.boneWeights;
            // The four-long array is used only when it has exactly one entry per vertex.
            if (full != null && full.Length == source.vertexCount) return full;

            Unity.Collections.NativeArray<byte> counts = source.GetBonesPerVertex();
            Unity.Collections.NativeArray<BoneWeight1> all = source.GetAllBoneWeights();
            // Fewer or more counts than vertices would make the flat weight list unreadable, so
            // null is returned.
            if (counts.Length != source.vertexCount) return null;

            full = new BoneWeight[counts.Length];
            int at = 0;
            for (int v = 0; v < counts.Length; v++)
            {
                int n = counts[v];
                BoneWeight w = default;
                float total = 0f;
                for (int i = 0; i < n; i++)
                {
                    BoneWeight1 one = all[at + i];
                    if (i == 0) { w.boneIndex0 = one.boneIndex; w.weight0 = one.weight; }
                    else if (i == 1) { w.boneIndex1 = one.boneIndex; w.weight1 = one.weight; }
                    else if (i == 2) { w.boneIndex2 = one.boneIndex; w.weight2 = one.weight; }
                    else if (i == 3) { w.boneIndex3 = one.boneIndex; w.weight3 = one.weight; }
                    // Influences past the fourth are skipped but still stepped over through at.
                    if (i < 4) total += one.weight;
                }
                // A BoneWeight holds only four, so the weights are normalised over those four.
                if (total > 0f)
                {
                    // With weights 0.4, 0.3, 0.2, 0.1, 0.1 only the first four total 1.0, and they
                    // are divided by that 1.0.
                    w.weight0 /= total;
                    w.weight1 /= total;
                    w.weight2 /= total;
                    w.weight3 /= total;
                }
                full[v] = w;
                at += n;
            }
            return full;
        }

        /// <summary>
        /// One vertex's influences with their bone indices moved onto the host's bones.
        /// </summary>
        internal static BoneWeight Move(BoneWeight w, int[] map, int fallback)
        {
            return new BoneWeight
            {
                boneIndex0 = Pick(w.boneIndex0, map, fallback), weight0 = w.weight0,
                boneIndex1 = Pick(w.boneIndex1, map, fallback), weight1 = w.weight1,
                boneIndex2 = Pick(w.boneIndex2, map, fallback), weight2 = w.weight2,
                boneIndex3 = Pick(w.boneIndex3, map, fallback), weight3 = w.weight3,
            };
        }

        private static int Pick(int index, int[] map, int fallback)
        {
            // An index outside the part's bone list goes to the fallback rather than throwing.
            if (index < 0 || index >= map.Length) return fallback;
            return map[index];
        }
    }
}
