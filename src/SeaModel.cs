using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // A model baked into a file inside the mod: a skeleton of bones and skinned
    // parts, each with the material it uses and whether it is the far version.
    // The file is read once; the model is built anew for each creature that shows
    // it, at that creature's scale and offset.
    internal sealed class SeaModel
    {
        private const string Prefix = "CysaRa.Models.";

        // A model that turned out to be missing or unreadable is remembered as such,
        // so a mob that uses it goes plain instead of trying all over again.
        private static readonly Dictionary<string, SeaModel> Cache
            = new Dictionary<string, SeaModel>();

        // A picture laid on a part is read once, and that one picture is then laid
        // on every other part and every other mob that uses it.
        private static readonly Dictionary<string, Texture2D> Textures
            = new Dictionary<string, Texture2D>();

        // reading a picture out of its file bytes, found once and kept
        private static System.Func<Texture2D, byte[], bool> _decode;

        internal string Name = "";
        internal readonly List<BoneData> Bones = new List<BoneData>();
        internal readonly List<PartData> Parts = new List<PartData>();

        /// <summary>
        /// Gives the cached model, or null for one that is absent or unreadable; a name is read at
        /// most once, failed or not.
        /// </summary>
        internal static SeaModel Load(string name)
        {
            SeaModel hit;
            if (Cache.TryGetValue(name, out hit)) return hit;

            SeaModel model = null;
            try
            {
                // The resource name is the prefix, the model name and ".mpm", so "Shark" looks for
                // "CysaRa.Models.Shark.mpm".
                byte[] bytes = Bytes(name + ".mpm");
                if (bytes != null) model = Read(bytes, name);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Living Water could not read the " + name
                    + " model: " + e.Message);
                model = null;
            }
            // A null is stored on purpose, so a missing or broken model costs one warning and is
            // not read again.
            Cache[name] = model;
            return model;
        }

        // One file that came out of the mod itself.
        private static byte[] Bytes(string file)
        {
            // A resource that is not in the mod gives a null stream, which comes back as null
            // bytes rather than an error.
            using (Stream stream = typeof(SeaModel).Assembly
                       .GetManifestResourceStream(Prefix + file))
            {
                if (stream == null) return null;
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// A string is stored as a byte count followed by that many UTF-8 bytes.
        /// </summary>
        private static string Text(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            return Encoding.UTF8.GetString(reader.ReadBytes(n));
        }

        private static Vector3 Vec(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle());
        }

        private static SeaModel Read(byte[] bytes, string name)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // The first four bytes must spell MPM2; anything else throws, and Load then caches
                // the name as null so the file is never tried again.
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "MPM2")
                    throw new InvalidDataException("not a model file");

                SeaModel model = new SeaModel();
                model.Name = name;

                // The file order is fixed: bones, then parts; each part holds positions, normals
                // and UVs in whole blocks, then all bone slots, then all weights, then the
                // triangle indices. Reading any of these out of order misreads the rest.
                int bones = reader.ReadInt32();
                for (int i = 0; i < bones; i++)
                {
                    BoneData bone = new BoneData();
                    bone.Name = Text(reader);
                    bone.Parent = reader.ReadInt32();
                    bone.Pos = Vec(reader);
                    bone.Fwd = Vec(reader);
                    bone.Up = Vec(reader);
                    model.Bones.Add(bone);
                }

                int parts = reader.ReadInt32();
                for (int i = 0; i < parts; i++)
                {
                    PartData part = new PartData();
                    part.Name = Text(reader);
                    part.Material = reader.ReadInt32();
                    part.Lod = reader.ReadInt32();

                    int points = reader.ReadInt32();
                    Vector3[] corners = new Vector3[points];
                    Vector3[] outer = new Vector3[points];
                    Vector2[] cloth = new Vector2[points];
                    BoneWeight[] skin = new BoneWeight[points];

                    for (int p = 0; p < points; p++) corners[p] = Vec(reader);
                    for (int p = 0; p < points; p++) outer[p] = Vec(reader);
                    for (int p = 0; p < points; p++)
                        cloth[p] = new Vector2(reader.ReadSingle(), reader.ReadSingle());

                    // Every point has four bone slots, all slots come before any weights, so a
                    // part of 10 points reads 40 ints and then 40 floats.
                    int[] slots = new int[points * 4];
                    for (int s = 0; s < slots.Length; s++) slots[s] = reader.ReadInt32();
                    for (int p = 0; p < points; p++)
                    {
                        float a = reader.ReadSingle();
                        float b = reader.ReadSingle();
                        float c = reader.ReadSingle();
                        float d = reader.ReadSingle();
                        skin[p] = new BoneWeight
                        {
                            boneIndex0 = slots[p * 4],     boneIndex1 = slots[p * 4 + 1],
                            boneIndex2 = slots[p * 4 + 2], boneIndex3 = slots[p * 4 + 3],
                            weight0 = a, weight1 = b, weight2 = c, weight3 = d
                        };
                    }

                    int carries = reader.ReadInt32();
                    int[] faces = new int[carries];
                    for (int t = 0; t < carries; t++) faces[t] = reader.ReadInt32();

                    Mesh mesh = new Mesh();
                    mesh.name = "MP_" + name + "_" + part.Name + "_" + part.Lod;
                    // Past 65000 points the 16-bit index format cannot reach every vertex, so
                    // 32-bit indices are switched on before any vertices are set.
                    if (points > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = corners;
                    mesh.normals = outer;
                    mesh.uv = cloth;
                    mesh.boneWeights = skin;
                    // Triangles are set last, after the vertices they index, because Unity checks
                    // each index against the vertex count.
                    mesh.triangles = faces;
                    mesh.RecalculateBounds();
                    part.Mesh = mesh;
                    model.Parts.Add(part);
                }
                return model;
            }
        }

        // A picture that was baked into the mod, read as it stands; one that will
        // not read gives nothing, and the part is left without one.
        internal static Texture2D Texture(string file)
        {
            Texture2D hit;
            if (Textures.TryGetValue(file, out hit)) return hit;

            Texture2D texture = null;
            byte[] bytes = Bytes(file);
            if (bytes != null)
            {
                // The decoder is looked up once and kept; if it cannot be found, every picture
                // after that fails and the parts show plain.
                if (_decode == null)
                    _decode = SafeAccess.Call<System.Func<Texture2D, byte[], bool>>(
                        typeof(ImageConversion), "LoadImage",
                        new System.Type[] { typeof(Texture2D), typeof(byte[]) });
                // The 2 by 2 size is only a start, since a successful decode resizes the texture
                // to the picture.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                texture.name = "MP_" + file;
                if (_decode == null || !_decode.Invoke(texture, bytes))
                {
                    Object.Destroy(texture);
                    texture = null;
                }
                else
                {
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Trilinear;
                    texture.anisoLevel = 4;
                    // Mipmaps are built and the texture is made no longer readable, so its pixels
                    // cannot be changed from here on.
                    texture.Apply(true, true);
                }
            }
            if (texture == null)
                Plugin.Log.LogWarning("Living Water could not read the " + file
                    + " picture, so that part shows plain.");
            // A failed picture is stored as null too, so it is warned about once and then simply
            // left off.
            Textures[file] = texture;
            return texture;
        }

        // A copy of the template, or of a plain shader, carrying the picture, the
        // tint and any glow.
        internal static Material Paint(Material template, string file,
            Color tint, Color glow)
        {
            // Without a graphics device there is nothing to paint.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;

            Material material = null;
            try
            {
                // The template is copied, never edited, so the material that other objects share
                // keeps its look.
                if (template != null && template.shader != null) material = new Material(template);
                else
                {
                    Shader shader = Fallback();
                    // When no fallback shader exists either, no material is given and the caller
                    // has to do without one.
                    if (shader == null) return null;
                    material = new Material(shader);
                }
            }
            catch (System.Exception)
            {
                return null;
            }
            material.name = "MP_" + file;

            Texture2D picture = Texture(file);
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", picture);
                material.SetTextureScale("_MainTex", Vector2.one);
                material.SetTextureOffset("_MainTex", Vector2.zero);
            }
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);

            // A picture laid in is taken as it is: a map the mob brought with it
            // would carry its own drawing of something else underneath, so they are
            // left out rather than applying something made for a different model.
            foreach (string map in new string[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_StyleTex" })
                if (material.HasProperty(map)) material.SetTexture(map, null);
            // The keyword goes off along with the normal map, or the shader would still sample a
            // bump map that is no longer there.
            material.DisableKeyword("_NORMALMAP");

            // Glow is only used when it has some colour; a black glow clears the emission so the
            // template's own glow does not show.
            if (glow.maxColorComponent > 0f && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetTexture("_EmissionMap", picture);
                material.SetColor("_EmissionColor", glow);
            }
            else if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }
            return material;
        }

        /// <summary>
        /// The shaders are tried in this order and the first one found is used.
        /// </summary>
        private static Shader Fallback()
        {
            foreach (string name in new string[]
                     { "Standard", "Custom/Creature", "Sprites/Default" })
            {
                Shader shader = Shader.Find(name);
                if (shader != null) return shader;
            }
            return null;
        }

        // Makes the thing out of what was read in. Everything from here changes with
        // the scale and where it is put, so it is done again each time a mob of this
        // kind is made; the meshes themselves are only scaled, never read again.
        internal SeaRig Build(Transform parent, Material[] materials, float scale, Vector3 offset)
        {
            // Each call makes a fresh object tree; only the mesh data is shared with the cached
            // model.
            GameObject root = new GameObject("MP_SeaModel");

            Transform[] transforms = new Transform[Bones.Count];
            Matrix4x4[] poses = new Matrix4x4[Bones.Count];
            for (int i = 0; i < Bones.Count; i++)
            {
                BoneData bone = Bones[i];
                GameObject node = new GameObject(bone.Name);
                node.transform.SetPositionAndRotation(bone.Pos * scale,
                    Quaternion.LookRotation(bone.Fwd, bone.Up));
                transforms[i] = node.transform;
            }
            for (int i = 0; i < Bones.Count; i++)
            {
                // A bone can only hang under one listed before it; any other parent index, such as
                // -1, puts it under the root, so a bad index can never form a loop.
                Transform under = Bones[i].Parent >= 0 && Bones[i].Parent < i
                    ? transforms[Bones[i].Parent] : root.transform;
                transforms[i].SetParent(under, true);
            }
            for (int i = 0; i < Bones.Count; i++)
                poses[i] = transforms[i].worldToLocalMatrix * root.transform.localToWorldMatrix;

            List<Renderer> near = new List<Renderer>();
            List<Renderer> far = new List<Renderer>();
            foreach (PartData part in Parts)
            {
                Mesh mesh = part.Mesh;
                // At a scale other than one the mesh is copied before its points are scaled, so
                // the cached mesh stays at its read size.
                if (!Mathf.Approximately(scale, 1f))
                {
                    mesh = Object.Instantiate(part.Mesh);
                    Vector3[] corners = mesh.vertices;
                    for (int i = 0; i < corners.Length; i++) corners[i] *= scale;
                    mesh.vertices = corners;
                    mesh.RecalculateBounds();
                }
                // The bind poses are written onto the shared mesh itself when the scale is one, so
                // they always follow the latest build.
                mesh.bindposes = poses;

                GameObject shown = new GameObject(part.Name + (part.Lod > 0 ? "_LOD1" : ""));
                shown.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer drawn = shown.AddComponent<SkinnedMeshRenderer>();
                drawn.sharedMesh = mesh;
                drawn.bones = transforms;
                // The first bone is taken as the root, so a model is expected to have at least one
                // bone.
                drawn.rootBone = transforms[0];
                // A material index outside the array falls back to the first material; an empty
                // array would throw here.
                drawn.sharedMaterial = part.Material >= 0 && part.Material < materials.Length
                    ? materials[part.Material] : materials[0];
                drawn.updateWhenOffscreen = false;
                // The bounds are fixed at 140 units a side times the scale, so with offscreen
                // updates off the skin is not culled while it moves.
                drawn.localBounds = new Bounds(Vector3.zero, Vector3.one * (140f * scale));
                drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                drawn.quality = SkinQuality.Bone4;
                (part.Lod > 0 ? far : near).Add(drawn);
            }

            // Only a model with a far version gets a group that switches to it.
            if (far.Count > 0)
            {
                LODGroup group = root.AddComponent<LODGroup>();
                // The near parts are shown down to 18% of the screen height and the far ones down
                // to 0.2%; below that the model is culled.
                group.SetLODs(new LOD[]
                {
                    new LOD(0.18f, near.ToArray()),
                    new LOD(0.002f, far.ToArray())
                });
            }

            // The root is attached only after the bones and poses are set, so the parent's
            // position and scale play no part in them.
            root.transform.SetParent(parent, false);
            root.transform.localPosition = offset;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            SeaRig rig = root.AddComponent<SeaRig>();
            rig.ModelName = Name;
            rig.Scale = scale;
            return rig;
        }

        internal sealed class BoneData
        {
            internal string Name;
            internal int Parent;
            internal Vector3 Pos;
            internal Vector3 Fwd;
            internal Vector3 Up;
        }

        internal sealed class PartData
        {
            internal string Name;
            internal int Material;
            internal int Lod;
            internal Mesh Mesh;
        }
    }
}
