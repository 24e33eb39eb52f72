/*
 * Replaces the deer's skinned mesh with a horse mesh read from a binary resource in the assembly,
 * and builds coat materials for it. Dress checks the renderer and lets Read build the mesh against
 * the live bone count. It then scales the Neck and Head bones by the factors Read stored, swaps
 * the mesh in and fills Coats from the optional asset bundle. Last, MeasureBack records the saddle
 * height in WildDragonPack.BackLift. Worn, NeckScale, HeadScale and Coats are static, so the
 * latest Dress call sets them for every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // The horse body: a mesh read from the embedded resource onto the deer's bones,
    // and eight coat materials made from the body's own material.
    internal static class HorseBody
    {
        internal const string Bundle = "mp_horse.bundle";

        private const string Resource = "CysaRa.Models.MP_HorseBody.bytes";

        // Set by Dress.
        internal static bool Worn;

        // Read from the body file; applied to the Neck and Head bones.
        internal static float NeckScale = 1f;
        internal static float HeadScale = 1f;

        /// <summary>
        /// Indexed by the coat number stored on each horse; Dress clears it first, so repeated
        /// calls leave exactly eight entries.
        /// </summary>
        internal static readonly List<Material> Coats = new List<Material>();

        // Returns true when the horse now answers to this body; false leaves the
        // deer exactly as the game made it.
        internal static bool Dress(GameObject horse)
        {
            // Reset first, so any early return of false leaves Worn false.
            Worn = false;
            SkinnedMeshRenderer smr = horse.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The bone count here is the live proof the resource still belongs to this body.
            if (smr == null || smr.bones == null || smr.bones.Length == 0)
                return false;
            // Read must run before the bone loop below, because it is what sets NeckScale and
            // HeadScale.
            Mesh mesh = Read(smr.bones.Length);
            if (mesh == null)
                return false;
            // A missing bundle does not stop the dressing; the coats are then plain copies of the
            // body's material.
            AssetBundle bundle = Bundles.Present(Bundle) ? Bundles.Open(Bundle) : null;

            foreach (Transform bone in smr.bones) {
                if (bone == null) continue;
                if (bone.name == "Neck") bone.localScale = bone.localScale * NeckScale;
                else if (bone.name == "Head") bone.localScale = bone.localScale * HeadScale;
            }

            smr.sharedMesh = mesh;
            Bounds box = mesh.bounds;
            // Bounds.Expand grows the size on each axis by the given amount, so a box with a
            // diagonal of 2 gains 1.2 per axis. This keeps the renderer from being culled as
            // readily when posed bones carry the mesh past its rest box.
            box.Expand(box.size.magnitude * 0.6f);
            smr.localBounds = box;

            // Each coat is the body's material with its own texture and a plain, matte finish.
            Coats.Clear();
            Material basis = smr.sharedMaterial;
            for (int n = 0; n < 8; n++) {
                Texture2D loaded = bundle != null ? bundle.LoadAsset<Texture2D>("MP_HorseCoat" + n) : null;
                Material coat = new Material(basis) { name = "MP_HorseCoat" + n };
                if (loaded != null)
                    coat.SetTexture("_MainTex", loaded);
                foreach (string prop in new[] { "_Glossiness", "_Metallic", "_MetalGloss" })
                    if (coat.HasProperty(prop)) coat.SetFloat(prop, 0f);
                if (coat.HasProperty("_Color"))
                    coat.SetColor("_Color", Color.white);
                foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                    if (coat.HasProperty(map)) coat.SetTexture(map, null);
                if (coat.HasProperty("_EmissionColor"))
                    coat.SetColor("_EmissionColor", Color.black);
                Coats.Add(coat);
            }
            // Every dressed horse starts out in coat 0.
            smr.sharedMaterial = Coats[0];
            Worn = true;
            MeasureBack(horse, smr, mesh);
            Plugin.Log.LogInfo("Horses: the Blender-fitted body is on the deer bones, " +
                mesh.vertexCount + " verts, neck x" + NeckScale.ToString("0.00") +
                ", head x" + HeadScale.ToString("0.00") +
                ", coats from " + (bundle != null ? Bundle : "nowhere") + ".");
            return true;
        }

        private static Mesh Read(int boneCount)
        {
            // The layout, read little-endian, is: four magic chars, then the version, vertex,
            // triangle and bone counts. After these come positions per vertex, normals for v2,
            // UVs, three indices per triangle, four bone indices and four weights per vertex, a
            // 4x4 bind pose per bone, and last the neck and head scales.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)) {
                if (stream == null) {
                    Plugin.Log.LogWarning("Horses: " + Resource + " is missing, the horse keeps the deer body.");
                    return null;
                }
                using (BinaryReader r = new BinaryReader(stream)) {
                    // v2 adds stored normals, v1 recalculates them; a magic word that
                    // does not match reads as version 0.
                    int version = new string(r.ReadChars(4)) == "MPHB" ? r.ReadInt32() : 0;
                    if (version < 1 || version > 2) {
                        Plugin.Log.LogWarning("Horses: the horse body file is not the kind this build reads.");
                        return null;
                    }
                    int nv = r.ReadInt32();
                    int nt = r.ReadInt32();
                    int nb = r.ReadInt32();
                    // A mismatch would leave the weights pointing at the wrong bones, so the deer
                    // body is kept.
                    if (nb != boneCount) {
                        Plugin.Log.LogWarning("Horses: the horse body was made for " + nb +
                            " bones but the deer has " + boneCount + "; the horse keeps the deer body.");
                        return null;
                    }
                    Vector3[] vertices = new Vector3[nv];
                    for (int i = 0; i < nv; i++)
                        vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3[] normals = null;
                    if (version >= 2) {
                        normals = new Vector3[nv];
                        for (int i = 0; i < nv; i++)
                            normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                    Vector2[] uvs = new Vector2[nv];
                    for (int i = 0; i < nv; i++)
                        uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // Arrays are sized from the header counts, so a stream that ends early raises
                    // an end-of-stream exception instead of giving a short mesh.
                    int[] triangles = new int[nt * 3];
                    for (int i = 0; i < triangles.Length; i++) triangles[i] = r.ReadInt32();
                    int[] idx = new int[nv * 4];
                    for (int i = 0; i < idx.Length; i++) idx[i] = r.ReadInt32();
                    float[] wts = new float[nv * 4];
                    for (int i = 0; i < wts.Length; i++) wts[i] = r.ReadSingle();
                    Matrix4x4[] bindposes = new Matrix4x4[nb];
                    for (int b = 0; b < nb; b++) {
                        Matrix4x4 m = new Matrix4x4();
                        for (int row = 0; row < 4; row++)
                            for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle();
                        bindposes[b] = m;
                    }
                    NeckScale = r.ReadSingle();
                    HeadScale = r.ReadSingle();
                    BoneWeight[] weights = new BoneWeight[nv];
                    for (int i = 0; i < nv; i++) {
                        // Vertex i uses slots 4i to 4i+3 of both arrays; for example, vertex 2
                        // uses slots 8 to 11.
                        int off = i * 4;
                        weights[i] = new BoneWeight {
                            boneIndex0 = idx[off], weight0 = wts[off],
                            boneIndex1 = idx[off + 1], weight1 = wts[off + 1],
                            boneIndex2 = idx[off + 2], weight2 = wts[off + 2],
                            boneIndex3 = idx[off + 3], weight3 = wts[off + 3]
                        };
                    }
                    Mesh mesh = new Mesh { name = "MP_HorseBody" };
                    // The default 16-bit index format cannot address this many vertices.
                    if (nv > 65000) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = vertices;
                    mesh.uv = uvs;
                    mesh.triangles = triangles;
                    mesh.boneWeights = weights;
                    mesh.bindposes = bindposes;
                    // Stored normals are kept as they are; only v1 data recalculates them.
                    if (normals != null) mesh.normals = normals;
                    else mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    // Tangents are computed last because they depend on the normals and UVs set
                    // above.
                    mesh.RecalculateTangents();
                    return mesh;
                }
            }
        }

        // The saddle's height is measured from the bind-posed mesh: the highest vertex
        // inside a slab around the vertical line through the Spine1 bone, in the horse's
        // own frame.
        private static void MeasureBack(GameObject horse, SkinnedMeshRenderer smr, Mesh mesh)
        {
            Transform spine = null;
            foreach (Transform bone in smr.bones)
                if (bone != null && bone.name == "Spine1") spine = bone;
            if (spine == null) return;
            Transform root = horse.transform;
            // Maps mesh-space vertices into the horse root's local frame by way of world space, so
            // the seat bone and the vertices are compared in one frame.
            Matrix4x4 toWorld = root.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            Vector3 seat = root.InverseTransformPoint(spine.position);
            float top = float.MinValue;
            foreach (Vector3 raw in mesh.vertices) {
                Vector3 p = toWorld.MultiplyPoint3x4(raw);
                // The slab is 0.24 long along the body and 0.2 wide across the centre line, and
                // the vertices come from the bind pose, not the current animated pose.
                if (Mathf.Abs(p.z - seat.z) < 0.12f && Mathf.Abs(p.x) < 0.1f)
                    top = Mathf.Max(top, p.y);
            }
            if (top > float.MinValue) {
                // Example: a top of 1.45 with the seat bone at 1.2 stores 0.25 under MP_Horse. If
                // no vertex fell inside the slab, nothing is stored.
                WildDragonPack.BackLift["MP_Horse"] = top - seat.y;
                Plugin.Log.LogInfo("Horses: the back is " + (top - seat.y).ToString("0.00") +
                    " above the seat bone.");
            }
        }
    }
}
