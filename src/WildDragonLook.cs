/*
 * Reshapes a creature prefab into an element-styled wild dragon, driven by a style key looked up
 * in Styles. Apply finds the body renderer through Host and swaps in a thicker mesh from Thicken.
 * It then repaints the materials through Paint, hangs extra parts on the bones through Dress and
 * Wear (Spray for particle effects), and last resizes bones through Build. Thickened meshes and
 * painted materials are cached in static dictionaries by key, so later calls with the same key
 * share them, and Told keeps each log message to one line per key. Dress runs after the mesh swap,
 * so parts seat on the thickened surface, and before Build, whose bone scales then carry the parts
 * parented to those bones.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
namespace CysaRa.Content
{
    /// <summary>
    /// Gives wild dragons their own look on the Wurm's body: a thicker copy of her mesh, colours
    /// per element, resized bones and a few vanilla parts laid on her bones.
    /// </summary>
    internal static class WildDragonLook
    {
        /// <summary>
        /// Every object Wear and Spray add is named with this prefix followed by an underscore.
        /// Dress treats any child already starting with it as a sign that the prefab is dressed.
        /// </summary>
        internal const string PartTag = "MP_DragonPart";

        /// <summary>
        /// Each source is read by Find: a prefab name, optionally a colon and a child object name,
        /// and '|' between alternatives tried in order.
        /// </summary>
        private const string Antlers = "Deer:Antlers 01";
        private const string Stake = "piece_sharpstakes:Stake";
        private const string Crystal = "Crystal:Cube";
        private const string DrakeHorns = "Hatchling:Horns";
        private const string Plates = "Moose:Horns";
        private const string Stubs = "Moose:HornsSmall|JotunWarrior:Horn2";

        /// <summary>
        /// Shader property ids are looked up once and reused for every material Paint and PartPaint
        /// touch.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int TintId = Shader.PropertyToID("_Color");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int Gloss = Shader.PropertyToID("_Glossiness");

        /// <summary>
        /// One thickened mesh per style key. Thicken fills it and returns the stored mesh on later
        /// calls, so prefabs sharing a key share one mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Thick = new Dictionary<string, Mesh>(StringComparer.Ordinal);
        /// <summary>
        /// Painted body materials per style key, filled by Paint. A later call with the same key
        /// returns the same array, whatever materials the renderer then holds.
        /// </summary>
        private static readonly Dictionary<string, Material[]> Skins = new Dictionary<string, Material[]>(StringComparer.Ordinal);
        /// <summary>
        /// Painted part materials, keyed by source prefab name, renderer name and part tag, filled
        /// by PartPaint.
        /// </summary>
        private static readonly Dictionary<string, Material[]> PartSkins = new Dictionary<string, Material[]>(StringComparer.Ordinal);

        // How far each body part is pushed out when she thickens, in units of her size. The spine
        // and the haunch go furthest, the head, the feet and the hands least.
        private static readonly Dictionary<string, float> Push = new Dictionary<string, float>(StringComparer.Ordinal)
        {
            { "Hips", 0.075f }, { "Spine", 0.085f }, { "Spine1", 0.095f }, { "Spine2", 0.09f },
            { "Neck", 0.065f }, { "Neck2", 0.05f }, { "Neck3", 0.04f }, { "Head", 0.018f },
            { "Jaw", 0.012f }, { "Hips.001", 0.065f }, { "Hips.002", 0.05f }, { "Hips.003", 0.032f },
            { "Hips.004", 0.016f }, { "Hips.005", 0.006f }, { "LeftUpLeg", 0.075f }, { "RightUpLeg", 0.075f },
            { "LeftLeg", 0.04f }, { "RightLeg", 0.04f }, { "LeftFoot", 0.01f }, { "RightFoot", 0.01f },
            { "LeftShoulder", 0.055f }, { "RightShoulder", 0.055f }, { "LeftArm", 0.028f },
            { "RightArm", 0.028f }, { "LeftForeArm", 0.01f }, { "RightForeArm", 0.01f },
            { "LeftHand", 0.004f }, { "RightHand", 0.004f },
        };

        /// <summary>
        /// A part's Side is -1, 0 or 1, and in Wear it shifts the part's seat and direction across
        /// her, so a -1 and a 1 mirror each other. Fx parts name a particle source and are copied
        /// by Spray rather than drawn as a mesh.
        /// </summary>
        private static readonly Dictionary<string, DragonStyle> Styles = new Dictionary<string, DragonStyle>(StringComparer.Ordinal)
        {
            // Per element: her hide and glow colours, gloss, glow strength, embers, bulk, her frame
            // and the vanilla parts she wears.
            { "Forest", new DragonStyle(new Color(0.44f, 0.34f, 0.2f), new Color(1f, 0.55f, 0.15f), 0.03f, 0.25f, false, 1f,
                new DragonFrame(1.15f, 1f, 0.95f, 1.06f, 1f, 0.8f, 1f, 0.9f, 0.9f), new[] {
                new DragonPart(Antlers, DragonPartFit.Crown, "Head", 0.5f, 0, new Color(0.46f, 0.36f, 0.22f), 0f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine2", 0.2f, 0, new Color(0.3f, 0.42f, 0.15f), 0f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine1", 0.22f, 0, new Color(0.3f, 0.42f, 0.15f), 0f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine", 0.2f, 0, new Color(0.3f, 0.42f, 0.15f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.001", 0.12f, 0, new Color(0.3f, 0.42f, 0.15f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.002", 0.1f, 0, new Color(0.3f, 0.42f, 0.15f), 0f) }) },
            { "Swamp", new DragonStyle(new Color(0.13f, 0.18f, 0.1f), new Color(0.35f, 0.85f, 0.2f), 0.06f, 0.85f, false, 1.05f,
                new DragonFrame(0.85f, 1.1f, 1.04f, 0.94f, 0.97f, 1.2f, 1.15f, 1.3f, 1.3f), new[] {
                new DragonPart(Stubs, DragonPartFit.Crown, "Head", 0.14f, 0, new Color(0.18f, 0.2f, 0.12f), 0f),
                new DragonPart(Stake, DragonPartFit.Beard, "Jaw", 0.17f, 0, new Color(0.14f, 0.17f, 0.1f), 0f),
                new DragonPart(Stake, DragonPartFit.Beard, "Jaw", 0.14f, -1, new Color(0.14f, 0.17f, 0.1f), 0f),
                new DragonPart(Stake, DragonPartFit.Beard, "Jaw", 0.14f, 1, new Color(0.14f, 0.17f, 0.1f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Spine2", 0.11f, -1, new Color(0.1f, 0.13f, 0.08f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Spine1", 0.13f, 1, new Color(0.1f, 0.13f, 0.08f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Spine", 0.12f, -1, new Color(0.1f, 0.13f, 0.08f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.001", 0.1f, 1, new Color(0.1f, 0.13f, 0.08f), 0f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.002", 0.08f, -1, new Color(0.1f, 0.13f, 0.08f), 0f),
                new DragonPart("vfx_Wet:vfx_BloodHit 1", DragonPartFit.Fx, "Spine1", 0f, 0, new Color(0.25f, 0.4f, 0.15f, 0.8f), 0f),
                new DragonPart("vfx_Wet:vfx_BloodHit 1", DragonPartFit.Fx, "Neck2", 0f, 0, new Color(0.25f, 0.4f, 0.15f, 0.8f), 0f) }) },
            { "Frost", new DragonStyle(new Color(0.78f, 0.88f, 1f), new Color(0.5f, 0.78f, 1f), 0.05f, 0.6f, false, 1f,
                new DragonFrame(1.3f, 0.92f, 1f, 1f, 1.04f, 0.75f, 0.95f, 0.9f, 0.75f), new[] {
                new DragonPart(Crystal, DragonPartFit.Crown, "Head", 0.28f, -1, new Color(0.7f, 0.88f, 1f), 0.2f),
                new DragonPart(Crystal, DragonPartFit.Crown, "Head", 0.28f, 1, new Color(0.7f, 0.88f, 1f), 0.2f),
                new DragonPart(Crystal, DragonPartFit.Beard, "Jaw", 0.06f, 0, new Color(0.7f, 0.88f, 1f), 0.2f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Neck2", 0.12f, 0, new Color(0.6f, 0.82f, 1f), 0.25f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine2", 0.18f, 0, new Color(0.6f, 0.82f, 1f), 0.25f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine1", 0.2f, 0, new Color(0.6f, 0.82f, 1f), 0.25f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine", 0.17f, 0, new Color(0.6f, 0.82f, 1f), 0.25f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Hips.001", 0.12f, 0, new Color(0.6f, 0.82f, 1f), 0.25f) }) },
            { "Plains", new DragonStyle(new Color(0.86f, 0.68f, 0.36f), new Color(0.95f, 0.75f, 0.4f), 0.02f, 0.35f, false, 0.9f,
                new DragonFrame(0.9f, 1.18f, 0.94f, 1.06f, 0.96f, 1.3f, 1.25f, 1.15f, 1.1f), new[] {
                new DragonPart("BogWitch:horns|JotunWarrior:Horn1", DragonPartFit.Crown, "Head", 0.3f, 0, new Color(0.8f, 0.62f, 0.32f), 0f),
                new DragonPart(Plates, DragonPartFit.Crown, "Neck3", 0.3f, 0, new Color(0.72f, 0.52f, 0.28f), 0f) }) },
            { "Dusk", new DragonStyle(new Color(0.42f, 0.36f, 0.5f), new Color(0.3f, 0.55f, 1f), 0.06f, 0.5f, false, 1f,
                new DragonFrame(1.25f, 0.9f, 1.02f, 0.92f, 1.03f, 0.85f, 0.85f, 0.85f, 0.8f), new[] {
                new DragonPart(DrakeHorns, DragonPartFit.Crown, "Head", 0.6f, 0, new Color(0.3f, 0.26f, 0.36f), 0f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine2", 0.22f, 0, new Color(0.45f, 0.38f, 0.7f), 0.3f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine1", 0.26f, 0, new Color(0.45f, 0.38f, 0.7f), 0.3f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Spine", 0.22f, 0, new Color(0.45f, 0.38f, 0.7f), 0.3f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Hips.001", 0.16f, 0, new Color(0.45f, 0.38f, 0.7f), 0.3f),
                new DragonPart(Crystal, DragonPartFit.Spike, "Hips.002", 0.12f, 0, new Color(0.45f, 0.38f, 0.7f), 0.3f) }) },
            { "Ash", new DragonStyle(new Color(0.09f, 0.08f, 0.08f), new Color(1f, 0.36f, 0.06f), 0.12f, 0.3f, true, 1.1f,
                new DragonFrame(1f, 1.22f, 0.9f, 1f, 1f, 1.15f, 1.3f, 1.1f, 1f), new[] {
                new DragonPart("JotunWarrior:Horn2|BogWitch:horns|Hatchling:Horns", DragonPartFit.Crown, "Head", 0.34f, 0, new Color(0.16f, 0.08f, 0.05f), 0.25f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine2", 0.2f, -1, new Color(0.12f, 0.07f, 0.05f), 0.2f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine2", 0.2f, 1, new Color(0.12f, 0.07f, 0.05f), 0.2f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine1", 0.22f, -1, new Color(0.12f, 0.07f, 0.05f), 0.2f),
                new DragonPart(Plates, DragonPartFit.Spike, "Spine1", 0.22f, 1, new Color(0.12f, 0.07f, 0.05f), 0.2f),
                new DragonPart(Stake, DragonPartFit.Spike, "Spine", 0.18f, 0, new Color(0.06f, 0.05f, 0.05f), 0.15f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.001", 0.14f, 0, new Color(0.06f, 0.05f, 0.05f), 0.15f),
                new DragonPart(Stake, DragonPartFit.Spike, "Hips.002", 0.1f, 0, new Color(0.06f, 0.05f, 0.05f), 0.15f),
                new DragonPart("Torch:Embers", DragonPartFit.Fx, "Spine1", 0f, 0, new Color(1f, 0.45f, 0.1f, 0.7f), 0f) }) },
        };

        /// <summary>
        /// Holds each key-plus-message string already logged, so Say writes a given message only
        /// once per key.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        internal static DragonStyle StyleOf(string key)
        {
            // A null or empty key has no style. An unknown key also gives null, since TryGetValue
            // leaves the out value at its default.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            DragonStyle style;
            Styles.TryGetValue(key, out style);
            return style;
        }

        /// <summary>
        /// Thickens the Wurm's body on the prefab, paints it, lays the style's vanilla parts on her
        /// bones and resizes her frame. The thicker body is a new mesh asset, so the Wurm's own
        /// mesh is only ever read.
        /// </summary>
        internal static bool Apply(GameObject prefab, string key)
        {
            DragonStyle style = StyleOf(key);
            // Nothing is changed and false is returned when the prefab or style is missing or
            // LegendFx.Blind is set.
            if (prefab == null || style == null || LegendFx.Blind)
            {
                return false;
            }
            SkinnedMeshRenderer skin = Host(prefab);
            if (skin == null || skin.sharedMesh == null)
            {
                Say(key, "found no body on Moder to reshape, so it keeps her shape");
                return false;
            }
            // Thicken returns null when the mesh cannot be read or its arrays disagree. The body
            // then keeps its own mesh but still gets colours, parts and frame below.
            Mesh made = Thicken(skin, key, style);
            if (made != null)
            {
                // The renderer's bounds are kept from the old mesh, with extents grown by a fifth
                // on each axis around the same centre. For example, extents (1, 2, 1) become (1.2,
                // 2.4, 1.2), so the pushed-out skin still lies inside the box used for culling.
                Bounds widened = skin.localBounds;
                widened.extents *= 1.2f;
                skin.sharedMesh = made;
                skin.localBounds = widened;
            }
            skin.sharedMaterials = Paint(skin.sharedMaterials, key, style);
            // Dress places parts from bind poses rather than from current bone transforms. Build
            // runs afterwards, so parts hung on bones it resizes grow or shrink with them.
            int worn = Dress(prefab, skin, key, style);
            int sized = Build(skin, style.Frame);
            Say(key, "is Moder reshaped: " + (made != null ? "a heavier body" : "her own body")
                + ", " + sized + " bones resized, its own colours and " + worn + " vanilla parts on the bones");
            return true;
        }

        /// <summary>
        /// Scales her neck, head, tail, legs and wings by her frame. The head is divided by the
        /// neck since it already grows with it.
        /// </summary>
        private static int Build(SkinnedMeshRenderer skin, DragonFrame frame)
        {
            // Without a frame no bone is resized and zero is reported.
            if (frame == null)
            {
                return 0;
            }
            Dictionary<string, int> index = BoneIndex(skin);
            int done = 0;
            done += Size(skin, index, "Neck", frame.Neck);
            // Head 1.2 with neck 1.5 sets the Head bone to 0.8, which gives 1.2 overall when Head
            // sits under the scaled Neck. The 0.01 floor stops a zero neck from dividing by zero.
            // Size clamps after dividing, so head 1 with neck 0.4 gives 2.5, held to 2.
            done += Size(skin, index, "Head", frame.Head / Mathf.Max(frame.Neck, 0.01f));
            // Only the first tail bone, the upper legs and the shoulders are scaled here; any
            // bones under them take on that scale through the transform hierarchy.
            done += Size(skin, index, "Hips.001", frame.Tail);
            done += Size(skin, index, "LeftUpLeg", frame.Leg);
            done += Size(skin, index, "RightUpLeg", frame.Leg);
            done += Size(skin, index, "LeftShoulder", frame.Wing);
            done += Size(skin, index, "RightShoulder", frame.Wing);
            return done;
        }

        private static int Size(SkinnedMeshRenderer skin, Dictionary<string, int> index, string bone, float by)
        {
            int i;
            // A bone the renderer lacks, or a null slot, is not counted.
            if (!index.TryGetValue(bone, out i) || skin.bones[i] == null)
            {
                return 0;
            }
            // This sets an absolute uniform scale rather than multiplying the current one, so
            // applying twice gives the same result. Factors are held to 0.5 to 2, so 2.4 becomes
            // 2.
            skin.bones[i].localScale = Vector3.one * Mathf.Clamp(by, 0.5f, 2f);
            return 1;
        }

        /// <summary>
        /// The renderer the prefab draws her with: among its skinned renderers with a mesh, the
        /// one carrying the most bones is the body rather than a piece hung off it.
        /// </summary>
        internal static SkinnedMeshRenderer Host(GameObject prefab)
        {
            // Inactive children are included. Renderers without a mesh or bone array are skipped,
            // and on equal bone counts the first one found stays picked; null is returned when
            // none qualify.
            SkinnedMeshRenderer picked = null;
            foreach (SkinnedMeshRenderer candidate in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (candidate == null || candidate.sharedMesh == null || candidate.bones == null)
                {
                    continue;
                }
                if (picked == null || candidate.bones.Length > picked.bones.Length)
                {
                    picked = candidate;
                }
            }
            return picked;
        }

        private static void Say(string key, string what)
        {
            // HashSet.Add returns false for a string it already holds, so repeating the same key
            // and text writes nothing.
            if (Told.Add(key + what))
            {
                Plugin.Log.LogInfo("The " + key + " dragon " + what + ".");
            }
        }

        private static Dictionary<string, int> BoneIndex(SkinnedMeshRenderer skin)
        {
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            Transform[] bones = skin.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                // Indices match skin.bones, which the mesh's bind poses and bone weights also
                // index. When two bones share a name the first keeps the entry, and null slots are
                // left out.
                if (bones[i] != null && !index.ContainsKey(bones[i].name))
                {
                    index[bones[i].name] = i;
                }
            }
            return index;
        }

        private static Vector3 BindAt(Matrix4x4[] binds, Dictionary<string, int> index, string bone, Vector3 fallback)
        {
            int i;
            if (index.TryGetValue(bone, out i) && i < binds.Length)
            {
                // A bind pose maps mesh space into the bone's space, so its inverse carries the
                // bone's origin back into mesh space, giving the bone's rest position. A missing
                // bone, or one beyond the bind pose array, gives the fallback.
                return binds[i].inverse.MultiplyPoint3x4(Vector3.zero);
            }
            return fallback;
        }

        /// <summary>
        /// Her size: the distance from her hips to her head in bind pose, or a quarter of her
        /// mesh's extent where those bones give none.
        /// </summary>
        private static float Unit(Mesh mesh, Matrix4x4[] binds, Dictionary<string, int> index)
        {
            Vector3 hips = BindAt(binds, index, "Hips", Vector3.zero);
            Vector3 head = BindAt(binds, index, "Head", Vector3.zero);
            float unit = Vector3.Distance(hips, head);
            // Both lookups fall back to the origin when Hips or Head is absent, giving distance
            // zero, so the mesh bounds are used instead. Bounds of size (4, 3, 12) have a diagonal
            // of 13 and give a size of 3.25.
            if (unit < 0.01f)
            {
                unit = mesh.bounds.size.magnitude * 0.25f;
            }
            return unit;
        }

        /// <summary>
        /// Her body as new mesh data: the same triangles and bind poses, with every vertex pushed
        /// out along the normal shared by all vertices at the same spot, so seams stay closed.
        /// </summary>
        private static Mesh Thicken(SkinnedMeshRenderer skin, string key, DragonStyle style)
        {
            Mesh have;
            // A mesh stored for the key is returned as is, whatever mesh the renderer now holds.
            if (Thick.TryGetValue(key, out have) && have != null)
            {
                return have;
            }
            Mesh source = skin.sharedMesh;
            // Reading vertices needs a CPU-readable mesh; an unreadable one leaves her build
            // unchanged and logs once.
            if (!source.isReadable)
            {
                Say(key, "could not read Moder's body, so it keeps her build");
                return null;
            }
            Vector3[] points = source.vertices;
            Vector3[] normals = source.normals;
            BoneWeight[] weights = source.boneWeights;
            Matrix4x4[] binds = source.bindposes;
            // An empty mesh, or one without a normal and a bone weight per vertex, is left
            // unchanged without a log line.
            if (points.Length == 0 || normals.Length != points.Length || weights.Length != points.Length)
            {
                return null;
            }

            Dictionary<string, int> index = BoneIndex(skin);
            // There is one push per bone slot, zero for any bone not named in Push, so vertices
            // bound only to such bones do not move.
            float[] push = new float[skin.bones.Length];
            foreach (KeyValuePair<string, int> entry in index)
            {
                float by;
                if (Push.TryGetValue(entry.Key, out by))
                {
                    // The base push for a named bone is scaled by the frame's girth for that bone,
                    // or left as is when the style has no frame.
                    push[entry.Value] = by * (style.Frame != null ? style.Frame.Girth(entry.Key) : 1f);
                }
            }
            // The push unit is her size times the style's bulk; a hips-to-head distance of 5 with
            // bulk 1.1 gives 5.5.
            float unit = Unit(source, binds, index) * style.Bulk;
            // Vertices are welded on a grid one five-hundredth of that unit wide, floored at
            // 0.0001. With unit 5 the cell is 0.01, so copies at the same spot round to the same
            // cell.
            float cell = Mathf.Max(unit * 0.002f, 0.0001f);

            // Every split triangle carries its own copy of a vertex, welded here back into one
            // point, so the copies all move together instead of tearing the skin open.
            Dictionary<Vector3Int, Vector3> sum = new Dictionary<Vector3Int, Vector3>();
            Vector3Int[] cells = new Vector3Int[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Positions are divided by the cell size and rounded to whole cell coordinates,
                // and the normals of all vertices in a cell are summed under that key.
                Vector3 raw = points[i] / cell;
                cells[i] = new Vector3Int(Mathf.RoundToInt(raw.x), Mathf.RoundToInt(raw.y), Mathf.RoundToInt(raw.z));
                Vector3 had;
                sum.TryGetValue(cells[i], out had);
                sum[cells[i]] = had + normals[i];
            }

            Vector3[] pushed = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                BoneWeight w = weights[i];
                float along = Weigh(push, w.boneIndex0, w.weight0) + Weigh(push, w.boneIndex1, w.weight1)
                    + Weigh(push, w.boneIndex2, w.weight2) + Weigh(push, w.boneIndex3, w.weight3);
                Vector3 shared = sum[cells[i]];
                // Normals that cancel out in a cell, summing to near zero, fall back to the
                // vertex's own normal.
                Vector3 from = shared.sqrMagnitude > 0.00000001f ? shared.normalized : normals[i];
                // The distance out is the bone-weighted push times the unit. A vertex weighted 0.6
                // to Spine1 (0.095) and 0.4 to Spine2 (0.09) with girth 1 gets 0.057 + 0.036 =
                // 0.093, which with unit 5 moves it about 0.47 along the welded normal.
                pushed[i] = points[i] + from * (along * unit);
            }

            // Instantiate gives a separate mesh with the source's triangles, bind poses and
            // weights. Only its vertices are replaced, so the source mesh is left as it was.
            Mesh copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name + "_MPThick" + key;
            copy.vertices = pushed;
            copy.RecalculateBounds();
            // Passing false keeps the CPU copy readable, which Dress needs because it reads this
            // mesh's vertices next.
            copy.UploadMeshData(false);
            Thick[key] = copy;
            return copy;
        }

        private static float Weigh(float[] push, int bone, float weight)
        {
            // Bone slots outside the push array contribute nothing.
            if (bone < 0 || bone >= push.Length)
            {
                return 0f;
            }
            return push[bone] * weight;
        }

        private static Material[] Paint(Material[] had, string key, DragonStyle style)
        {
            Material[] got;
            // The cache is keyed by style key only, so every prefab styled with the same key
            // shares one material array.
            if (Skins.TryGetValue(key, out got) && got != null)
            {
                return got;
            }
            Material[] more = new Material[had.Length];
            for (int i = 0; i < had.Length; i++)
            {
                // Empty slots stay null in the new array, so material positions still line up with
                // submeshes.
                if (had[i] == null)
                {
                    continue;
                }
                Material copy = new Material(had[i]);
                copy.name = had[i].name + "_MP" + key;
                if (copy.HasProperty(TintId))
                {
                    copy.SetColor(TintId, style.Hide);
                }
                if (copy.HasProperty(Gloss))
                {
                    copy.SetFloat(Gloss, style.Gloss);
                }
                if (copy.HasProperty(LegendLit.Emission))
                {
                    float lit = style.Lit;
                    // With embers, the emission map becomes the hide texture, so the glow follows
                    // its pattern. Without a main texture to use, the glow strength drops to 0.06.
                    if (style.Embers)
                    {
                        if (copy.HasProperty(EmissionMap)
                            && copy.HasProperty(MainTex)
                            && copy.GetTexture(MainTex) != null)
                        {
                            copy.SetTexture(EmissionMap, copy.GetTexture(MainTex));
                        }
                        else
                        {
                            lit = 0.06f;
                        }
                    }
                    // The emission keyword is switched on before the colour is set. The colour is
                    // the style's glow scaled by FxCalm.Glow of the strength.
                    copy.EnableKeyword("_EMISSION");
                    copy.SetColor(LegendLit.Emission, style.Glow * FxCalm.Glow(lit));
                }
                more[i] = copy;
            }
            Skins[key] = more;
            return more;
        }

        /// <summary>
        /// The first renderer among an object's sources, separated by '|', each a prefab name and
        /// optionally ':' and the name of the child that draws it. A source the game does not
        /// carry is skipped.
        /// </summary>
        private static Renderer Find(string source, out GameObject root)
        {
            root = null;
            // Sources are tried left to right, and the first one the prefab manager holds with a
            // matching renderer wins. For 'Moose:HornsSmall|JotunWarrior:Horn2', the second prefab
            // is reached only when the first is absent or has no renderer on a child named
            // HornsSmall.
            foreach (string one in source.Split('|'))
            {
                // Only the first colon splits, so everything after it is the child name, spaces
                // included, as in 'Antlers 01'.
                int colon = one.IndexOf(':');
                string name = colon < 0 ? one : one.Substring(0, colon);
                string child = colon < 0 ? null : one.Substring(colon + 1);
                GameObject piece = PrefabManager.Instance.GetPrefab(name);
                if (piece == null)
                {
                    continue;
                }
                foreach (Renderer shown in piece.GetComponentsInChildren<Renderer>(true))
                {
                    if (shown == null)
                    {
                        continue;
                    }
                    // With no child name, the first renderer found, inactive ones included, is
                    // taken; otherwise the renderer's own object name must match exactly. root
                    // stays null when nothing matches.
                    if (child == null || shown.gameObject.name == child)
                    {
                        root = piece;
                        return shown;
                    }
                }
            }
            return null;
        }

        private static Mesh MeshOf(Renderer shown)
        {
            SkinnedMeshRenderer skinned = shown as SkinnedMeshRenderer;
            if (skinned != null)
            {
                // A skinned renderer carries its mesh itself. Other renderers need a MeshFilter on
                // the same object, and those without one, such as particle renderers, give null.
                return skinned.sharedMesh;
            }
            MeshFilter filter = shown.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>
        /// Lays her chosen parts on her own bones. Nothing is placed on a prefab that already
        /// wears them, and a part that fails is left out without stopping the others.
        /// </summary>
        private static int Dress(GameObject prefab, SkinnedMeshRenderer skin, string key, DragonStyle style)
        {
            // Any child already named with the part prefix means this prefab was dressed before,
            // so a second Apply adds no duplicates.
            foreach (Transform have in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (have != null && have.name.StartsWith(PartTag, StringComparison.Ordinal))
                {
                    return 0;
                }
            }
            Mesh body = skin.sharedMesh;
            // Vertex positions are read to find where each part sits, so an unreadable body gets
            // no parts.
            if (body == null || !body.isReadable)
            {
                return 0;
            }
            Vector3[] points = body.vertices;
            Vector3[] normals = body.normals;
            BoneWeight[] weights = body.boneWeights;
            Matrix4x4[] binds = body.bindposes;
            Dictionary<string, int> index = BoneIndex(skin);
            // Head and Hips are needed to orient her. Without them, or with arrays that do not
            // match per vertex, nothing is placed.
            if (!index.ContainsKey("Head") || !index.ContainsKey("Hips")
                || weights.Length != points.Length || normals.Length != points.Length)
            {
                return 0;
            }
            float unit = Unit(body, binds, index);
            Vector3 hips = BindAt(binds, index, "Hips", Vector3.zero);
            // Missing Neck and Head bones are guessed one unit above the bone below them, so
            // along, the hips-to-neck direction, stays defined.
            Vector3 neck = BindAt(binds, index, "Neck", hips + Vector3.up);
            Vector3 head = BindAt(binds, index, "Head", neck + Vector3.up);
            Vector3 along = (neck - hips).normalized;
            // The jaw vertex farthest from the head shows which way her skull points.
            int forehead = index["Head"];
            // Without a Jaw bone the Head bone stands in, and the search below then looks among
            // head vertices.
            int chin = index.TryGetValue("Jaw", out chin) ? chin : forehead;
            Vector3 under = head;
            float low = -1f;
            // Among vertices mostly bound to the chin bone, the one farthest from the head's bind
            // position is kept. If none is found, the search starts and ends at the head itself.
            for (int i = 0; i < points.Length; i++)
            {
                if (Top(weights[i]) != chin) continue;
                float drop = (points[i] - head).sqrMagnitude;
                if (drop > low) { low = drop; under = points[i]; }
            }
            // Removing the part along her spine leaves the direction her snout points; if nothing
            // remains, world forward is used. side is then perpendicular to both the spine
            // direction and the snout.
            Vector3 nose = Vector3.ProjectOnPlane(under - head, along);
            nose = nose.sqrMagnitude > 0.000001f ? nose.normalized : Vector3.forward;
            Vector3 back = -nose;
            Vector3 side = Vector3.Cross(along, nose).normalized;
            // up is the raw head-to-jaw-tip direction, not flattened against the spine, and it is
            // what Wear receives as its nose parameter.
            Vector3 up = under - head;
            // The skull length is that head-to-jaw-tip distance, but never under a tenth of her
            // size. This keeps the reach limits in Wear from collapsing when the jaw tip is the
            // head position itself.
            float skull = Mathf.Max(up.magnitude, unit * 0.1f);
            up = up.sqrMagnitude > 0.000001f ? up.normalized : nose;
            int worn = 0;
            int tried = 0;
            foreach (DragonPart part in style.Parts)
            {
                tried++;
                try
                {
                    // Each part's tag is the key followed by its 1-based position, such as Frost3.
                    // The tag names the part's object and keys its materials and log lines.
                    if (Wear(skin, index, binds, points, normals, weights, part, key + tried, unit, along, back, side, up, head, skull))
                    {
                        worn++;
                    }
                }
                catch (Exception error)
                {
                    // A failing part is logged once per key and message, and the loop goes on with
                    // the next part.
                    Say(key, "left out its " + part.Source + " (" + error.Message + ")");
                }
            }
            return worn;
        }

        private static int Top(BoneWeight w)
        {
            // Picks the bone with the greatest weight among the four slots. Ties keep the earlier
            // slot, so weights 0.5 and 0.5 give boneIndex0.
            int bone = w.boneIndex0;
            float weight = w.weight0;
            if (w.weight1 > weight) { bone = w.boneIndex1; weight = w.weight1; }
            if (w.weight2 > weight) { bone = w.boneIndex2; weight = w.weight2; }
            if (w.weight3 > weight) { bone = w.boneIndex3; }
            return bone;
        }

        private static bool OnHead(string bone)
        {
            // Neck bones count as head bones here, so parts on them use the head's tighter seat
            // search and reach.
            return bone == "Head" || bone == "Jaw" || bone == "Neck3" || bone == "Neck2" || bone == "Neck";
        }

        private static bool Wear(SkinnedMeshRenderer skin, Dictionary<string, int> index, Matrix4x4[] binds,
            Vector3[] points, Vector3[] normals, BoneWeight[] weights, DragonPart part, string tag, float unit,
            Vector3 along, Vector3 back, Vector3 side, Vector3 nose, Vector3 head, float skull)
        {
            int bone;
            // The part's bone must exist and have both a bind pose and a live transform, or the
            // part is skipped without a log line.
            if (!index.TryGetValue(part.Bone, out bone) || bone >= binds.Length || skin.bones[bone] == null)
            {
                return false;
            }
            GameObject from;
            Renderer shown = Find(part.Source, out from);
            if (shown == null)
            {
                // Logged under the part's tag, so each missing source is reported once per part.
                Say(tag, "found none of " + part.Source + " in the game");
                return false;
            }
            bool crown = part.Fit == DragonPartFit.Crown;
            bool beard = part.Fit == DragonPartFit.Beard;
            bool knob = part.Fit == DragonPartFit.Knob;
            // A lone crown is laid as a pair: its mirrored mesh is turned so its halves run sideways.
            bool pair = crown && part.Side == 0;
            // lay is the backward direction with its share along the nose parameter removed,
            // falling back to back when the two line up.
            Vector3 lay = Vector3.ProjectOnPlane(back, nose);
            lay = lay.sqrMagnitude > 0.000001f ? lay.normalized : back;
            // Placed from the bone's bind position, never its current one.
            Vector3 anchor = BindAt(binds, index, part.Bone, head);
            // The way to look for the spot on her skin this part grows from.
            Vector3 look;
            if (crown)
            {
                // For a crown with Side -1, the search direction is lay × 0.7 - nose × 0.4 - side
                // × 0.45 before normalising. Side 1 mirrors it across her, and Side 0 keeps it
                // centred.
                look = lay * 0.7f - nose * 0.4f + side * (part.Side * 0.45f);
            }
            else if (beard)
            {
                look = nose * 0.25f - lay * 0.8f + side * (part.Side * 0.4f);
            }
            else
            {
                look = back + side * (part.Side * 0.35f);
            }
            look = look.normalized;
            // On the head only vertices close to the bone count, so a part never seats on the far
            // end of her muzzle.
            bool onHead = OnHead(part.Bone);
            // Head-bound seats must lie within 0.6 skull lengths of the bone and within 0.35 skull
            // lengths to either side; with a skull of 1 those limits are 0.6 and 0.35.
            float steps = skull * 0.6f;
            float width = skull * 0.35f;
            Vector3 seat = anchor;
            Vector3 above = anchor;
            float deepest = float.MinValue;
            float highest = float.MinValue;
            // Two maxima are kept over vertices mostly bound to the bone. above is the farthest
            // along the look direction with no limit, and seat is the same but within the head
            // limits.
            for (int i = 0; i < points.Length; i++)
            {
                if (Top(weights[i]) != bone) continue;
                Vector3 rel = points[i] - anchor;
                float rise = Vector3.Dot(rel, look);
                if (rise > highest) { highest = rise; above = points[i]; }
                if (onHead && (rel.magnitude > steps || Mathf.Abs(Vector3.Dot(rel, side)) > width)) continue;
                if (rise > deepest) { deepest = rise; seat = points[i]; }
            }
            // When the head limits reject every vertex, the unlimited pick is used. With no vertex
            // on the bone at all, both stay at the bone's bind position.
            if (deepest == float.MinValue) seat = above;
            Vector3 from2;
            if (crown)
            {
                // outward is the direction the part will point from its seat, built per fit from
                // the same axes with its own weights and side offset.
                from2 = lay * 0.55f - nose * 0.75f + side * (part.Side * 0.35f);
            }
            else if (beard)
            {
                from2 = -lay * 0.85f - nose * 0.35f + side * (part.Side * 0.25f);
            }
            else
            {
                from2 = back - along * 0.35f + side * (part.Side * 0.25f);
            }
            Vector3 outward = from2.normalized;
            // Effects are placed at the seat without a mesh; the rest of this method sizes and
            // turns a mesh.
            if (part.Fit == DragonPartFit.Fx)
            {
                return Spray(skin.bones[bone], binds[bone], seat, part, tag, shown, unit);
            }
            Mesh mesh = MeshOf(shown);
            if (mesh == null)
            {
                return false;
            }
            Bounds box = mesh.bounds;
            Vector3 size = box.size;
            // Ties between axes favour x, then y, so a cube-like box gives x for both longest and
            // shortest.
            int longest = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
            int shortest = size.x <= size.y && size.x <= size.z ? 0 : (size.y <= size.z ? 1 : 2);
            // A mesh points along its longest axis, a knob along its shortest, and a pair along the
            // longer of the two axes besides the one it mirrors across.
            int seam = Mirror(box);
            int pointing = pair ? Longer(size, seam) : (knob ? shortest : longest);
            Vector3 made = Axis(pointing);
            Vector3 middle = box.center;
            // The pointing axis is signed towards where the box centre lies, so a mesh whose pivot
            // is at its base points away from that base. A box centred at y 0.4 with height 0.8
            // points along +y.
            Vector3 pointOut = made * (middle[pointing] >= 0f ? 1f : -1f);
            Quaternion alignment;
            if (pair)
            {
                Vector3 saying = Axis(seam);
                // Longer never returns the mirror axis, and the axes are 0, 1 and 2, so 3 - seam -
                // pointing is always the remaining third axis.
                int other = 3 - seam - pointing;
                Vector3 cross = Axis(other);
                Vector3 left = box.center;
                Vector3 across = cross * (left[other] >= 0f ? 1f : -1f);
                // laid first turns the pointing direction onto outward. The second rotation then
                // swings the mirror axis onto side, flattened against outward. If the third axis
                // ends up leaning toward the nose parameter, the pair is spun half a turn about
                // outward.
                Quaternion laid = Quaternion.FromToRotation(pointOut, outward);
                alignment = Quaternion.FromToRotation(laid * saying, Vector3.ProjectOnPlane(side, outward).normalized) * laid;
                if (Vector3.Dot(alignment * across, nose) > 0f) alignment = Quaternion.AngleAxis(180f, outward) * alignment;
            }
            else
            {
                alignment = Quaternion.FromToRotation(pointOut, outward);
            }
            // span is the part's length along its pointing axis; for a pair it is at least half
            // the mirror width. It is floored at 0.001 so the division below stays finite.
            float span = Mathf.Max(pair ? Mathf.Max(size[pointing], size[seam] * 0.5f) : size[pointing], 0.001f);
            // cut is the scale that makes that span equal the part's length in her units. Length
            // 0.2 with unit 5 wants 1, so a span of 2 gives 0.5.
            float cut = part.Length * unit / span;
            bool lift = part.Source.StartsWith("Crystal", StringComparison.Ordinal);
            // No part reaches further than a share of her skull.
            float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Crystal sources are capped at a quarter of the skull on head bones and 0.4
            // elsewhere; other sources get a full skull on the head and 0.6 elsewhere. If the
            // scaled largest side exceeds that, cut shrinks to fit: with skull 1 off the head,
            // largest side 2 and cut 0.5, reach 0.6 lowers cut to 0.3.
            float reach = skull * (lift ? (onHead ? 0.25f : 0.4f) : (onHead ? 1f : 0.6f));
            if (biggest * cut > reach)
            {
                cut = reach / biggest;
            }
            Vector3 scale = Vector3.one * cut;
            // Crystals are stretched into shards, at full scale along the pointing axis and 0.35
            // of it on the other two.
            if (lift)
            {
                scale = Vector3.one * (cut * 0.35f);
                scale[pointing] = cut;
            }
            // length is the part's length held to the reach, and is used only to set how deep the
            // part sinks.
            float length = Mathf.Min(part.Length * unit, reach);
            // center is the middle of the box face opposite the pointing direction, which is the
            // part's base in its own mesh space.
            Vector3 center = box.center - pointOut * (size[pointing] * 0.5f);
            // The base is sunk into her along outward by a share of that length: a fifth for
            // crowns and spikes, a quarter for beards and 0.35 for knobs.
            Vector3 standout = outward * (length * (crown ? 0.2f : (beard ? 0.25f : (knob ? 0.35f : 0.2f))));
            // seated is where the mesh origin must go in her mesh space, so that the scaled,
            // rotated base lands at the sunk seat.
            Vector3 seated = seat - standout - alignment * Vector3.Scale(center, scale);
            // Multiplying by the bone's bind pose turns that mesh-space placement into the bone's
            // local space. The result is then split into the position, rotation and scale of the
            // new object.
            Matrix4x4 bind = binds[bone] * Matrix4x4.TRS(seated, alignment, scale);

            // The object takes the body's layer and a name starting with the part prefix that
            // Dress looks for.
            GameObject hat = new GameObject("MP_DragonPart_" + tag) { layer = skin.gameObject.layer };
            Transform well = hat.transform;
            // worldPositionStays false keeps the local values set below relative to the bone.
            well.SetParent(skin.bones[bone], false);
            well.localPosition = bind.GetColumn(3);
            well.localRotation = bind.rotation;
            well.localScale = bind.lossyScale;
            hat.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer drawn = hat.AddComponent<MeshRenderer>();
            // The source mesh is shared as is; only its materials are copied and tinted, cached
            // under the source prefab, renderer and tag names.
            drawn.sharedMaterials = PartPaint(shown.sharedMaterials, from.name + shown.name + tag, part);
            drawn.shadowCastingMode = ShadowCastingMode.On;
            return true;
        }

        /// <summary>Axis 0, 1 or 2 as a direction in her own space.</summary>
        private static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
        }

        /// <summary>
        /// The axis an object mirrors across: the one whose box middle lies closest to zero
        /// against the box's width along it.
        /// </summary>
        private static int Mirror(Bounds box)
        {
            int best = 0;
            float got = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                // Ties keep the earliest axis. For centre (0, 0.3, 0.1) and size (1, 0.6, 0.4) the
                // ratios are 0, 0.5 and 0.25, so x is the mirror axis.
                float off = Mathf.Abs(box.center[i]) / Mathf.Max(box.size[i], 0.0001f);
                if (off < got)
                {
                    got = off;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>The longer of the two axes other than the one given.</summary>
        private static int Longer(Vector3 size, int skip)
        {
            // a and b are the two remaining axes: skipping 0 gives 1 and 2, skipping 1 gives 0 and
            // 2, and skipping 2 gives 0 and 1. Ties go to a.
            int a = skip == 0 ? 1 : 0;
            int b = skip == 2 ? 1 : 2;
            return size[a] >= size[b] ? a : b;
        }

        /// <summary>
        /// Copies a particle effect onto one of her bones, looping, tinted and held to a few
        /// particles. Its network views are dropped, and an effect that carries a light is not
        /// placed.
        /// </summary>
        private static bool Spray(Transform bone, Matrix4x4 bind, Vector3 anchor, DragonPart part, string tag, Renderer shown, float unit)
        {
            // Only particle renderers are copied, so an Fx part whose source is a mesh renderer
            // places nothing.
            if (!(shown is ParticleSystemRenderer))
            {
                return false;
            }
            // The renderer's own object and its children are cloned, not the source prefab root.
            GameObject copy = UnityEngine.Object.Instantiate(shown.gameObject);
            copy.name = "MP_DragonPart_" + tag;
            // Network view components are removed at once from the clone, before it is parented to
            // her.
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(view);
            }
            // A clone holding any light is destroyed and counts as not placed.
            if (copy.GetComponentsInChildren<Light>(true).Length > 0)
            {
                UnityEngine.Object.DestroyImmediate(copy);
                return false;
            }
            Transform well = copy.transform;
            well.SetParent(bone, false);
            // The seat is in her mesh space, and the bind pose turns it into the bone's local
            // space.
            well.localPosition = bind.MultiplyPoint3x4(anchor);
            well.localRotation = Quaternion.identity;
            // The local scale cancels the bone's current world scale and sets about three times
            // the root's, using only the x components. With root 1 and a bone at 0.5, the local
            // scale is 6, for 3 in the world; a later Build resize of this bone or one above it
            // changes that.
            well.localScale = Vector3.one * (bone.root.lossyScale.x * 3f / Mathf.Max(bone.lossyScale.x, 0.0001f));
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.loop = true;
                main.playOnAwake = true;
                main.startColor = new ParticleSystem.MinMaxGradient(part.Tint);
                // Hierarchy scaling makes the particles follow the transform scale set above. Each
                // system loops from wake and takes the part's tint as its start colour. It is
                // capped at 24 particles and a rate of 6 per second, never raised above what it
                // had.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.maxParticles = Mathf.Min(main.maxParticles, 24);
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTimeMultiplier = Mathf.Min(emission.rateOverTimeMultiplier, 6f);
            }
            return true;
        }

        private static Material[] PartPaint(Material[] had, string key, DragonPart part)
        {
            Material[] got;
            if (PartSkins.TryGetValue(key, out got) && got != null)
            {
                return got;
            }
            Material[] more = new Material[had.Length];
            for (int i = 0; i < had.Length; i++)
            {
                if (had[i] == null)
                {
                    continue;
                }
                Material copy = new Material(had[i]);
                copy.name = had[i].name + "_MPDragonPart";
                if (copy.HasProperty(TintId))
                {
                    copy.SetColor(TintId, part.Tint);
                }
                if (copy.HasProperty(LegendLit.Emission))
                {
                    // A part with no glow has its emission colour set to black, which removes any
                    // glow the copied source material carried.
                    if (part.Lit > 0f)
                    {
                        copy.EnableKeyword("_EMISSION");
                        copy.SetColor(LegendLit.Emission, part.Tint * FxCalm.Glow(part.Lit));
                    }
                    else
                    {
                        copy.SetColor(LegendLit.Emission, Color.black);
                    }
                }
                more[i] = copy;
            }
            PartSkins[key] = more;
            return more;
        }
    }
}
