/*
 * Clones the game's Deer prefab into a larger horse with its own coat materials and drops, and
 * gives it a Meadows spawn entry kept in a separate SpawnSystemList. Two Harmony patches join that
 * list to every SpawnSystem and switch the entry on or off from the synced setting before each
 * spawning update. On each spawned horse, HorseCoat reads the coat index and shade from its ZDO
 * and picks the coat material through CoatFor. When neither HorseRig nor HorseBody is worn, it
 * also reshapes the deer's bones to a profile, adds hair borrowed from the game's hair and beard
 * items, and bends the neck and head after animation. Register must run before horses spawn,
 * because it fills the coat copies and the spawn list. FindHair searches ObjectDB only once, and
 * only after ObjectDB exists.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks the class so Harmony picks up the Join postfix and the Gate prefix declared inside it.
    /// </summary>
    [HarmonyPatch]
    internal static class Horses
    {
        /// <summary>
        /// Used as the cloned prefab's name, the spawn entry's name and the mount's Creature.
        /// </summary>
        internal const string PrefabName = "MP_Horse";
        internal const string SaddleName = "MP_SaddleHorse";
        /// <summary>
        /// Register applies this uniform scale to the clone's root, and Start passes the instance's
        /// lossyScale.x to Hair, so hair grows with it: the first mane piece is 0.34 × 1.45 ≈ 0.49
        /// long.
        /// </summary>
        private const float Size = 1.45f;  // the deer it is built on, but somewhat larger

        /// <summary>
        /// Stays null until assigned elsewhere; On reads null as false.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Read by Gate before every spawning update and by the mount's Gate lambda, so a change
        /// takes effect without re-registering.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        /// <summary>
        /// Null until Register succeeds, which makes Join do nothing before then.
        /// </summary>
        private static SpawnSystemList _list;
        /// <summary>
        /// The single spawn entry; Gate rewrites its m_enabled before each spawning update.
        /// </summary>
        private static SpawnSystem.SpawnData _spawn;

        /// <summary>
        /// Start uses index ForceProfile when it is set, else index 0, clamped to this array. Shape
        /// multiplies the vectors onto bone local scales, and LateUpdate applies the bends in
        /// degrees.
        /// </summary>
        internal static readonly Profile[] Profiles =
        {
            new Profile { NeckBend = -14f, HeadBend = 10f, Legs = new Vector3(1f, 1.8f, 1.8f), Neck = new Vector3(1.2f, 1.5f, 1.5f),
                Head = new Vector3(1f, 1.5f, 1.05f), Body = new Vector3(1.05f, 1.35f, 1.3f), Ears = 0.45f,
                ManeAt = new Vector3(0f, 0.2f, 0f), ManeSize = new Vector3(0.42f, 0.2f, 0.06f), TailLength = 0.9f },
            new Profile { Legs = new Vector3(1f, 1.55f, 1.55f), Neck = new Vector3(1.1f, 1.3f, 1.3f),
                Head = new Vector3(1.1f, 1.25f, 0.95f), Body = new Vector3(1f, 1.18f, 1.18f), Ears = 0.45f,
                TailLength = 0.85f, NeckBend = 14f, HeadBend = -10f },       // hangs its head low, like the drafts
            new Profile { NeckBend = 0f, HeadBend = 0f, Legs = new Vector3(1f, 1.35f, 1.35f), Neck = new Vector3(1.1f, 1.3f, 1.3f),
                Head = new Vector3(1.1f, 1.25f, 0.95f), Body = new Vector3(1f, 1.15f, 1.15f), Ears = 0.6f,
                ManeAt = new Vector3(0.12f, 0f, 0f), ManeSize = new Vector3(0.38f, 0.05f, 0.16f), TailLength = 0.7f },
        };

        /// <summary>
        /// Fields an initializer leaves out keep these defaults; for example, the second profile
        /// keeps ManeAt (0, 0.16, 0).
        /// </summary>
        internal sealed class Profile
        {
            /// <summary>
            /// Degrees about the bone's local Z, applied in LateUpdate; when both are zero, no
            /// bending is done.
            /// </summary>
            public float NeckBend, HeadBend;
            /// <summary>
            /// Multiplied component-wise onto the current local scale: Legs onto all eight leg
            /// bones, Body onto Spine1.
            /// </summary>
            public Vector3 Legs = new Vector3(1f, 1.55f, 1.55f), Neck = new Vector3(1.15f, 1.4f, 1.4f),
                Head = new Vector3(1f, 1.35f, 1f), Body = new Vector3(1.05f, 1.25f, 1.25f);
            /// <summary>
            /// Uniform factor for both ears.
            /// </summary>
            public float Ears = 0.5f;
            public Vector3 ManeAt = new Vector3(0f, 0.16f, 0f),
                ManeSize = new Vector3(0.38f, 0.16f, 0.05f);
            public float TailLength = 0.75f;
        }

        /// <summary>
        /// Chosen by FindHair as the tallest matching meshes; they stay null if no item matches.
        /// </summary>
        private static Mesh _maneMesh, _tailMesh;
        /// <summary>
        /// The one material every Piece renders with; while it is null, Hair builds nothing.
        /// </summary>
        private static Material _hairMat;
        /// <summary>
        /// Set only once ObjectDB exists, so a call made before that returns early and a later call
        /// still searches.
        /// </summary>
        private static bool _looked;
        /// <summary>
        /// Built lazily by HairMaterial and shared as the base of every ManeFor material.
        /// </summary>
        private static Material _hair;

        /// <summary>
        /// Negative means profile 0; any other value is clamped into Profiles.
        /// </summary>
        internal static int ForceProfile = -1;

        // What it borrows from the game's own hair: the tallest hair mesh for
        // the mane and the tallest beard mesh for the tail. Read once, once
        // they are registered.
        private static void FindHair()
        {
            if (_looked || ObjectDB.instance == null) { return; }
            _looked = true;
            // Running tallest heights; starting at zero means meshes with no height are never
            // picked.
            float maneUp = 0f, tail = 0f;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                // Only items whose names begin with Hair or Beard are considered.
                if (item == null || (!item.name.StartsWith("Hair") && !item.name.StartsWith("Beard"))) { continue; }
                // Passing true also finds renderers on inactive children.
                SkinnedMeshRenderer r = item.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Mesh mesh = r != null ? r.sharedMesh : null;
                if (mesh == null) { continue; }
                float height = mesh.bounds.size.y;
                // A beard sets the material only while none is set, while a taller Hair mesh
                // always replaces it, so a hair item's material wins whenever one with height
                // exists.
                if (item.name.StartsWith("Beard") && height > tail) { tail = height; _tailMesh = mesh; _hairMat = _hairMat ?? r.sharedMaterial; }
                if (item.name.StartsWith("Hair") && height > maneUp) { maneUp = height; _maneMesh = mesh; _hairMat = r.sharedMaterial; }
            }
            Plugin.Log.LogInfo("Horses: mane from " + (_maneMesh != null ? _maneMesh.name : "none")
                + ", tail from " + (_tailMesh != null ? _tailMesh.name : "none") + ".");
        }

        // Light hair: the crest is laid down over the neck and shoulders,
        // following the neck bone, and the tail bent away from the rump. None
        // is built when no hair material has been found.
        internal static void Hair(Transform root, Color colour, float size)
        {
            // Searches on the first call only; later calls return at once.
            FindHair();
            if (_hairMat == null) { return; }
            // Bones are found by name; Find returns the first match in hierarchy order, including
            // inactive ones.
            Transform spine = Find(root, "Spine2"), neck = Find(root, "Neck"), neck1 = Find(root, "Neck1"),
                head = Find(root, "Head"), pelvis = Find(root, "Pelvis");
            // The mane is built only when the mesh and all four bones are present; otherwise the
            // tail alone may still be built.
            if (_maneMesh != null && spine != null && neck != null && neck1 != null && head != null)
            {
                // The crest starts 0.2 × size above Spine2 and ends 0.08 × size above the head,
                // moved 0.18 × size against root.forward.
                Vector3 crestTop = spine.position + root.up * 0.2f * size;
                Vector3 nose = head.position + root.up * 0.08f * size - root.forward * 0.18f * size;
                // Six pieces at t = 0, 0.2, 0.4, 0.6, 0.8 and 1, evenly spaced along the
                // crest-to-nose line.
                for (int i = 0; i < 6; i++)
                {
                    float t = i / 5f;
                    Vector3 top = Vector3.Lerp(crestTop, nose, t);
                    // t of 0 and 0.2 go on Neck, 0.4 to 0.8 on Neck1, and 1 on Head, so each piece
                    // follows the bone under it.
                    Transform onto = t < 0.35f ? neck : (t < 0.85f ? neck1 : head);
                    // The same direction for every piece: mostly downward, tilted toward
                    // root.right and a little backward, so the mane falls to one side.
                    Vector3 hang = -root.up * 0.55f + root.right * 0.75f - root.forward * 0.15f;
                    // Length runs from 0.34 to 0.24 times size; at t = 0.4 it is 0.30 × size.
                    Piece(onto, _maneMesh, top, hang, root.forward, Mathf.Lerp(0.34f, 0.24f, t) * size, colour);
                }
            }
            // The first skinned renderer; its bounds reflect the current pose in world space.
            SkinnedMeshRenderer body = root.GetComponentInChildren<SkinnedMeshRenderer>();
            if (_tailMesh != null && pelvis != null && body != null)
            {
                Bounds posed = body.bounds;
                // The bounds' half-extent along the forward axis; with forward (0, 0, 1) this is
                // simply extents.z.
                float ahead = Vector3.Dot(posed.extents, new Vector3(Mathf.Abs(root.forward.x), Mathf.Abs(root.forward.y), Mathf.Abs(root.forward.z)));
                // Placed 92% of the way from the centre to the back face of the bounds.
                Vector3 rump = posed.center - root.forward * ahead * 0.92f;
                // The height is then reset to just above the pelvis, whatever the bounds said.
                rump.y = pelvis.position.y + 0.05f * size;
                // The tail hangs down and somewhat backward from the rump, with a length of 0.8 ×
                // size, parented to the pelvis.
                Piece(pelvis, _tailMesh, rump, -root.up - root.forward * 0.35f, -root.forward, 0.8f * size, colour);
            }
        }

        /// <summary>
        /// Stretches a mesh between two world points: local X is width, Y is thickness, and Z is
        /// the distance between the points.
        /// </summary>
        private static void Strand(Transform parent, Mesh mesh, Material material, Vector3 from, Vector3 to,
            float width, float thick, Vector3 side)
        {
            GameObject h = new GameObject("MP_HorseHair");
            Vector3 along = to - from;
            h.transform.position = (from + to) * 0.5f;
            // The up vector is taken perpendicular to both the strand and side.
            h.transform.rotation = Quaternion.LookRotation(along.normalized, Vector3.Cross(along, side).normalized);
            // Passing true keeps the world position and rotation just set.
            h.transform.SetParent(parent, true);
            Vector3 par = parent.lossyScale;
            // Divides by the parent's absolute world scale, floored at 0.0001, so the world size
            // comes out as given: width 0.2 under a 1.45 scale becomes about 0.138 locally.
            h.transform.localScale = new Vector3(width / Mathf.Max(0.0001f, Mathf.Abs(par.x)),
                thick / Mathf.Max(0.0001f, Mathf.Abs(par.y)), along.magnitude / Mathf.Max(0.0001f, Mathf.Abs(par.z)));
            h.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = h.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        // The mane's colour, one per coat.
        internal static Color ManeColour(int coat)
        {
            // Out-of-range coats take the nearest end: -1 gives 0, and 12 gives 7.
            return Manes[Mathf.Clamp(coat, 0, Manes.Length - 1)];
        }

        // The mane's material for a coat, made from the hair material once and kept.
        internal static Material ManeFor(int coat, Transform root)
        {
            // Clamped the same way, so the cache key and the colour agree.
            coat = Mathf.Clamp(coat, 0, Manes.Length - 1);
            Material mane;
            // Also rebuilds when the cached material has been destroyed, since Unity then compares
            // it equal to null.
            if (!ManeMaterials.TryGetValue(coat, out mane) || mane == null)
            {
                // HairMaterial is made once and shared, so root only matters on the very first
                // call.
                mane = new Material(HairMaterial(root)) { name = "MP_HorseMane" + coat };
                // The colour is set only if the shader has _Color.
                if (mane.HasProperty("_Color")) { mane.SetColor("_Color", Manes[coat]); }
                ManeMaterials[coat] = mane;
            }
            return mane;
        }

        /// <summary>
        /// Scales the mesh uniformly so its height equals length, turns it to hang along down, and
        /// puts its root end at top.
        /// </summary>
        private static void Piece(Transform parent, Mesh mesh, Vector3 top, Vector3 down, Vector3 facing,
            float length, Color colour)
        {
            // For example, a mesh 0.5 tall with a length of 0.49 gives a scale of 0.98; the floor
            // guards against a flat mesh.
            float scale = length / Mathf.Max(0.0001f, mesh.bounds.size.y);
            GameObject h = new GameObject("MP_HorseHair");
            // Local Z points along facing and local Y against down, so the mesh's +Y end, the
            // roots, points away from the hang.
            Quaternion rot = Quaternion.LookRotation(facing.normalized, -down.normalized);
            // The mane's hair roots (the Y = maximum end of the mesh, where it
            // meets the wearer) are made the reference point: the mesh's own
            // bound is not centred on the origin, and runs within the area of
            // its roots otherwise, so the positioning below would place
            // whatever fraction of the length lies in there across the head
            // rather than at its mark.
            Bounds b = mesh.bounds;
            // The roots' point in mesh space, scaled to the size used.
            Vector3 roots = new Vector3(b.center.x, b.max.y, b.center.z) * scale;
            // Subtracting the rotated offset puts the roots exactly at top.
            h.transform.position = top - rot * roots;
            h.transform.rotation = rot;
            h.transform.localScale = Vector3.one * scale;
            h.transform.SetParent(parent, true); // the world placement above must survive being parented
            h.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = h.AddComponent<MeshRenderer>();
            // Every piece shares one material; the colour goes through _SkinColor in a property
            // block, so no material copy is made per colour.
            r.sharedMaterial = _hairMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor("_SkinColor", colour);
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Copies the first skinned material under root, falling back to the Diffuse shader, and
        /// tints it dark brown.
        /// </summary>
        private static Material HairMaterial(Transform root)
        {
            if (_hair != null) { return _hair; }
            SkinnedMeshRenderer r = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _hair = r != null && r.sharedMaterial != null ? new Material(r.sharedMaterial)
                : new Material(Shader.Find("Diffuse"));
            _hair.name = "MP_HorseHair";
            if (_hair.HasProperty("_Color")) { _hair.SetColor("_Color", new Color(0.09f, 0.06f, 0.05f, 1f)); }
            return _hair;
        }

        /// <summary>
        /// A linear walk over all descendants on every call; Shape alone calls it thirteen times.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) { return t; }
            }
            return null;
        }

        private static void Scale(Transform root, string bone, Vector3 by)
        {
            Transform t = Find(root, bone);
            // Multiplies rather than replaces, so shaping the same bone twice compounds: 1.55
            // becomes 2.4025.
            if (t != null) { t.localScale = Vector3.Scale(t.localScale, by); }
        }

        // Stretches the deer's legs, body, neck and head and sizes its ears
        // to the profile.
        internal static void Shape(Transform root, Profile shape)
        {
            // All eight leg bones get the same Legs vector.
            foreach (string leg in new[] { "L Thigh", "R Thigh", "L Calf", "R Calf", "L UpperArm", "R UpperArm", "L Forearm", "R Forearm" })
            {
                Scale(root, leg, shape.Legs);
            }
            Scale(root, "Spine1", shape.Body);
            Scale(root, "Neck", shape.Neck);
            Scale(root, "Head", shape.Head);
            Scale(root, "L Ear", Vector3.one * shape.Ears);
            Scale(root, "R Ear", Vector3.one * shape.Ears);
        }

        // A piece of the horse, placed and stretched between two points and
        // parented to the bone it rests against so it swings with it. Scaled
        // against the bone's own scale so that the size given comes out.
        private static void Strip(Transform parent, string name, Mesh mesh, Material material,
            Vector3 from, Vector3 to, Vector3 up, float width, float height)
        {
            // Divides the size by the parent's lossyScale, each axis floored at 0.0001.
            GameObject h = new GameObject(name);
            Vector3 along = to - from;
            h.transform.position = (from + to) * 0.5f;
            h.transform.rotation = Quaternion.LookRotation(along.normalized, up);
            h.transform.SetParent(parent, true);
            Vector3 local = new Vector3(width, height, along.magnitude);
            Vector3 par = parent.lossyScale;
            h.transform.localScale = new Vector3(local.x / Mathf.Max(0.0001f, par.x),
                local.y / Mathf.Max(0.0001f, par.y), local.z / Mathf.Max(0.0001f, par.z));
            h.AddComponent<MeshFilter>().sharedMesh = mesh;
            h.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // One strand alone, parented to its bone rather than set down in the
        // world so that it swings with the head and neck.
        private static void Part(Transform parent, string name, Mesh mesh, Material material, Vector3 at, Vector3 size)
        {
            GameObject h = new GameObject(name);
            // Passing false means at and size are in the parent's local units, not in world units.
            h.transform.SetParent(parent, false);
            h.transform.localPosition = at;
            h.transform.localRotation = Quaternion.identity;
            h.transform.localScale = size;
            h.AddComponent<MeshFilter>().sharedMesh = mesh;
            h.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Eight coat colours, index-paired with Manes; the index comes from the horse's
        /// MP_horse_coat value.
        /// </summary>
        private static readonly Color[] Coats =
        {
            new Color(0.52f, 0.30f, 0.17f, 1f),
            new Color(0.30f, 0.18f, 0.11f, 1f),
            new Color(0.74f, 0.37f, 0.16f, 1f),
            new Color(0.13f, 0.12f, 0.12f, 1f),
            new Color(0.62f, 0.62f, 0.63f, 1f),
            new Color(0.93f, 0.91f, 0.87f, 1f),
            new Color(0.93f, 0.73f, 0.40f, 1f),
            new Color(0.70f, 0.58f, 0.40f, 1f),
        };

        /// <summary>
        /// One mane colour per coat, in the same order as Coats.
        /// </summary>
        private static readonly Color[] Manes =
        {
            new Color(0.08f, 0.06f, 0.05f, 1f),
            new Color(0.06f, 0.05f, 0.04f, 1f),
            new Color(0.85f, 0.62f, 0.35f, 1f),
            new Color(0.05f, 0.05f, 0.05f, 1f),
            new Color(0.85f, 0.85f, 0.86f, 1f),
            new Color(0.97f, 0.96f, 0.93f, 1f),
            new Color(0.98f, 0.92f, 0.78f, 1f),
            new Color(0.10f, 0.08f, 0.06f, 1f),
        };

        // A mane material per coat, made once and kept.
        private static readonly Dictionary<int, Material> ManeMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Filled by Coat, and cleared and rebuilt on each Register.
        /// </summary>
        private static readonly List<Material> CoatMaterials = new List<Material>();

        // The coat for an index, from the rig or the body where either is
        // worn, else from the copies of the deer's own material.
        internal static Material CoatFor(int index)
        {
            // Prefers the rig's coats, then the body's, then these copies; each index is clamped,
            // and the result is null when all are empty.
            if (HorseRig.Worn && HorseRig.Coats.Count > 0) { return HorseRig.Coats[Mathf.Clamp(index, 0, HorseRig.Coats.Count - 1)]; }
            if (HorseBody.Worn && HorseBody.Coats.Count > 0) { return HorseBody.Coats[Mathf.Clamp(index, 0, HorseBody.Coats.Count - 1)]; }
            return CoatMaterials.Count > 0 ? CoatMaterials[Mathf.Clamp(index, 0, CoatMaterials.Count - 1)] : null;
        }

        // A copy of the deer's material for each coat; the first of them is
        // worn until a horse picks its own.
        private static void Coat(GameObject horse)
        {
            SkinnedMeshRenderer r = horse.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Without a renderer or material, CoatMaterials is left as it was.
            if (r == null || r.sharedMaterial == null) { return; }
            // Cleared first so that repeated registration does not grow the list.
            CoatMaterials.Clear();
            foreach (Color colour in Coats)
            {
                Material m = new Material(r.sharedMaterial) { name = "MP_HorseCoat" };
                if (m.HasProperty("_Color")) { m.SetColor("_Color", colour); }
                CoatMaterials.Add(m);
            }
            // The prefab wears the first coat; Start then sets each spawned horse's own.
            r.sharedMaterial = CoatMaterials[0];
        }

        // The horse is the deer it is built on with its antlers left off, a
        // coat of its own worn over the deer's, and grown larger.
        internal static void Register()
        {
            // Nothing is registered without a Deer, so _list stays null and Join does nothing.
            if (PrefabManager.Instance.GetPrefab("Deer") == null)
            {
                Plugin.Log.LogWarning("Horses: the game has no Deer to build the horse from, so horses are left out.");
                return;
            }
            GameObject horse = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Deer");
            if (horse == null) { return; }
            horse.transform.localScale = Vector3.one * Size;
            foreach (Transform t in horse.GetComponentsInChildren<Transform>(true))
            {
                // Ordinal prefix match; DestroyImmediate removes the antlers from the prefab at
                // once.
                if (t.name.StartsWith("Antlers", StringComparison.Ordinal)) { Object.DestroyImmediate(t.gameObject); }
            }
            Character c = horse.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Loc.Token("horse_name");
                c.m_health = 160f;
                c.m_walkSpeed = 4.5f;
                c.m_runSpeed = 11f;
            }
            CharacterDrop d = horse.GetComponent<CharacterDrop>();
            if (d != null)
            {
                // Replaces the deer's drops entirely.
                d.m_drops = new List<CharacterDrop.Drop>();
                // AddDrop leaves out any item the game does not have.
                AddDrop(d.m_drops, "LeatherScraps", 3, 6);
                AddDrop(d.m_drops, "DeerHide", 2, 3);
                AddDrop(d.m_drops, "RawMeat", 2, 4);
            }
            // Coat works on the deer's renderer before the rig or body dress is tried.
            Coat(horse);
            // The equine rig where it is installed; the longer-legged frame
            // over the deer when it is not.
            if (!HorseRig.Dress(horse)) { HorseBody.Dress(horse); }
            // Added to the prefab, so every spawned horse runs HorseCoat.Start.
            horse.AddComponent<HorseCoat>();
            PrefabManager.Instance.AddPrefab(horse);

            // Starts disabled; Gate sets m_enabled before each spawning update. Daytime Meadows
            // spawns outside forests, at most 3 at a time, in groups of 1 to 3, at levels 1 to 2.
            _spawn = new SpawnSystem.SpawnData
            {
                m_name = PrefabName,
                m_enabled = false,
                m_prefab = horse,
                m_biome = Heightmap.Biome.Meadows,
                m_biomeArea = Heightmap.BiomeArea.Everything,
                m_maxSpawned = 3,
                m_spawnInterval = 600f,
                m_spawnChance = 20f,
                m_spawnDistance = 60f,
                m_spawnRadiusMin = 50f,
                m_spawnRadiusMax = 90f,
                m_groupSizeMin = 1,
                m_groupSizeMax = 3,
                m_groupRadius = 6f,
                m_spawnAtDay = true,
                m_spawnAtNight = false,
                m_minAltitude = 1f,
                m_maxAltitude = 1000f,
                m_maxTilt = 25f,
                m_inForest = false,
                m_outsideForest = true,
                m_huntPlayer = false,
                m_minLevel = 1,
                m_maxLevel = 2
            };
            // Kept inactive and across scene loads; it only carries the list that Join hands to
            // each SpawnSystem.
            GameObject holder = new GameObject("MP_HorseSpawns");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _list = holder.AddComponent<SpawnSystemList>();
            _list.m_spawners = new List<SpawnSystem.SpawnData> { _spawn };
            Plugin.Log.LogInfo("Registered the horse, built on the deer at " + Size + " times its size.");
        }

        private static void AddDrop(List<CharacterDrop.Drop> list, string name, int least, int most)
        {
            GameObject item = PrefabManager.Instance.GetPrefab(name);
            // A chance of 1 means the drop always happens, between least and most items, not
            // raised by level.
            if (item != null) { list.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = least, m_amountMax = most, m_chance = 1f, m_levelMultiplier = false }); }
        }

        internal static MountKind Kind()
        {
            // The Gate lambda reads On each time it is called. The recipe entries give an item,
            // its amount, an amount per upgrade level, and whether the item is recovered.
            return new MountKind
            {
                Creature = PrefabName,
                Saddle = SaddleName,
                Grafted = true,
                NameKey = "horse_saddle",
                DescKey = "horse_saddle_desc",
                Station = CraftingStations.Workbench,
                StationLevel = 3,
                Recipe = new[]
                {
                    new RequirementConfig("DeerHide", 6, 2, true),
                    new RequirementConfig("LeatherScraps", 10, 2, true),
                    new RequirementConfig("BronzeNails", 20, 4, true),
                    new RequirementConfig("Resin", 6, 0, true)
                },
                MaxTier = 4,
                SeatBone = "Spine1",
                Animation = "attach_moose",
                Scale = 0.55f,
                Base = -0.19f,
                Seat = 0.09f,
                Forward = -0.08f,
                UseRange = 5f,
                Tint = new Color(0.45f, 0.30f, 0.20f, 1f),
                Walk = 5f,
                Run = 13f,
                Turn = 150f,
                RunTurn = 190f,
                Stamina = 160f,
                RunDrain = 2.6f,
                SwimDrain = 9f,
                Regen = 1.6f,
                RegenHungry = 0.3f,
                Jump = 10f,
                JumpCost = 12f,
                Carry = 50f,
                Size = 1.01f,
                Grown = 1.12f,
                Tallest = 2.6f,
                Gate = () => On
            };
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SpawnSystem), "Awake")]
        private static void Join(SpawnSystem __instance)
        {
            // The Contains check keeps the list from being added twice to the same SpawnSystem.
            if (_list != null && __instance != null && __instance.m_spawnLists != null && !__instance.m_spawnLists.Contains(_list))
            {
                __instance.m_spawnLists.Add(_list);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        private static void Gate()
        {
            // Runs before every UpdateSpawning, so turning the setting off stops new horses from
            // spawning.
            if (_spawn != null) { _spawn.m_enabled = On; }
        }
    }

    // Gives each horse its shape, hair and coat once it has spawned, and
    // tells the rig's animator whether it is ridden.
    internal sealed class HorseCoat : MonoBehaviour
    {
        /// <summary>
        /// When zero or more, the owner writes it into the ZDO before the coat is read.
        /// </summary>
        internal static int ForceCoat = -1;
        private Transform _neck, _head;
        private Horses.Profile _shape;
        private Animator _anim;
        private Tameable _tame;
        /// <summary>
        /// The game time at which the animator is next updated.
        /// </summary>
        private float _nextRidden;
        /// <summary>
        /// The parameter hash is computed once.
        /// </summary>
        private static readonly int Ridden = Animator.StringToHash("ridden");

        private void Update()
        {
            // While the rig is worn, its animator is told four times a second
            // whether someone sits in the saddle.
            if (!HorseRig.Worn || Time.time < _nextRidden) { return; }
            _nextRidden = Time.time + 0.25f;
            // Looked up lazily and kept once found.
            _anim = _anim ?? GetComponentInChildren<Animator>();
            _tame = _tame ?? GetComponent<Tameable>();
            // Ridden is true only when a saddle exists and has a valid user.
            if (_anim != null) { _anim.SetBool(Ridden, _tame != null && _tame.m_saddle != null && _tame.m_saddle.HaveValidUser()); }
        }

        private void LateUpdate()
        {
            // The neck and head are bent after the animation has been
            // evaluated, so that the profile's carriage shows on the deer.
            if (_shape == null || HorseBody.Worn || HorseRig.Worn || (_shape.NeckBend == 0f && _shape.HeadBend == 0f)) { return; }
            if (_neck != null) { _neck.localRotation *= Quaternion.Euler(0f, 0f, _shape.NeckBend); }
            if (_head != null) { _head.localRotation *= Quaternion.Euler(0f, 0f, _shape.HeadBend); }
        }

        private void Start()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Without a valid network view there is no ZDO to read, so the horse keeps the
            // prefab's look.
            if (nview == null || !nview.IsValid()) { return; }
            // Runs before the coat is read, with the view and the character.
            HorseBloodline.Roll(nview, GetComponent<Character>());
            if (HorseCoat.ForceCoat >= 0 && nview.IsOwner()) { nview.GetZDO().Set("MP_horse_coat", HorseCoat.ForceCoat); }
            int shape = Horses.ForceProfile >= 0 ? Horses.ForceProfile : 0;
            _shape = Horses.Profiles[Mathf.Clamp(shape, 0, Horses.Profiles.Length - 1)];
            // Bones are reshaped only on the plain deer, matching the LateUpdate check.
            if (!HorseBody.Worn && !HorseRig.Worn) { Horses.Shape(transform, _shape); }
            // If several bones share a name, the last one found is kept.
            foreach (Transform t in GetComponentsInChildren<Transform>())
            {
                if (t.name == "Neck") { _neck = t; }
                else if (t.name == "Head") { _head = t; }
            }
            // With nothing stored, coat 0 and shade 1 apply, so no tint is added.
            int coat = nview.GetZDO().GetInt("MP_horse_coat", 0);
            float shade = nview.GetZDO().GetFloat("MP_horse_shade", 1f);
            // Hair is sized by the instance's world scale.
            if (!HorseBody.Worn && !HorseRig.Worn) { Horses.Hair(transform, Horses.ManeColour(coat), Mathf.Abs(transform.lossyScale.x)); }
            Material m = Horses.CoatFor(coat);
            SkinnedMeshRenderer r = GetComponentInChildren<SkinnedMeshRenderer>();
            if (m != null && r != null)
            {
                r.sharedMaterial = m;
                // Shades within 0.01 of 1 are skipped. Shade 0.8 on coat (0.52, 0.30, 0.17) gives
                // (0.416, 0.24, 0.136).
                if (Mathf.Abs(shade - 1f) > 0.01f && m.HasProperty("_Color"))
                {
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    // Reading the existing block first keeps other properties already set on it.
                    r.GetPropertyBlock(block);
                    Color tone = m.GetColor("_Color");
                    block.SetColor("_Color", new Color(Mathf.Clamp01(tone.r * shade), Mathf.Clamp01(tone.g * shade), Mathf.Clamp01(tone.b * shade), tone.a));
                    r.SetPropertyBlock(block);
                }
            }
        }
    }
}
