using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Horses: puts the bundle's horse rig on the deer-based horse prefab. The deer's own
/// components stay. Only its skin and skeleton are swapped:
///   * the rig's parts go into the deer's Visual,
///   * every reference the deer's components hold to its bones or skin is moved onto
///     the rig's equivalent,
///   * the deer's animator takes the rig's controller and avatar,
///   * the skin gets the horse coats, and the ragdoll death effect gets a horse corpse.
/// </summary>
internal static class HorseRig
{
    internal const string Bundle = "mp_horse.bundle";
    internal const string VisualName = "MP_HorseVisual";

    // Whether the last Dress put the horse rig on.
    internal static bool Worn;

    // The horse coats: one material per coat sheet in the bundle, each a clone of the
    // deer's skin material.
    internal static readonly List<Material> Coats = new List<Material>();

    // The deer's bone names mapped onto the horse skeleton's. A bone that is not listed
    // here, or whose horse bone is missing, goes to the hips.
    private static readonly Dictionary<string, string> BoneFor = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // The body.
        ["Pelvis"] = "Hips", ["Spine"] = "Spine", ["Spine1"] = "Spine", ["Spine2"] = "Chest",
        ["Neck"] = "Neck2", ["Neck1"] = "Neck3",

        // The head. The eyes go to the head bone.
        ["Head"] = "Head", ["Jaw"] = "Jaw", ["L Ear"] = "Ear.L", ["R Ear"] = "Ear.R",
        ["Eye L"] = "Head", ["Eye R"] = "Head",

        // The tail.
        ["Tail"] = "Tail1",

        // The forelegs: clavicle, upper arm, forearm, cannon, hoof.
        ["L Clavicle"] = "Chest", ["R Clavicle"] = "Chest",
        ["L UpperArm"] = "UpperArm.L", ["L Forearm"] = "Forearm.L",
        ["L Hand"] = "Cannon.F.L", ["L Finger0"] = "Hoof.F.L",
        ["R UpperArm"] = "UpperArm.R", ["R Forearm"] = "Forearm.R",
        ["R Hand"] = "Cannon.F.R", ["R Finger0"] = "Hoof.F.R",

        // The hind legs: thigh, gaskin, cannon, hoof. The foot and toe both go to the hoof.
        ["L Thigh"] = "Thigh.L", ["L Calf"] = "Gaskin.L",
        ["L HorseLink"] = "Cannon.H.L", ["L Foot"] = "Hoof.H.L", ["L Toe0"] = "Hoof.H.L",
        ["R Thigh"] = "Thigh.R", ["R Calf"] = "Gaskin.R",
        ["R HorseLink"] = "Cannon.H.R", ["R Foot"] = "Hoof.H.R", ["R Toe0"] = "Hoof.H.R",
    };

    /// <summary>
    /// Puts the horse rig on. Returns false, leaving the horse as it was, when the rig,
    /// the deer's Visual, its animator or its skin is missing.
    /// </summary>
    internal static bool Dress(GameObject horse)
    {
        // Worn is reset first, so any early return leaves it false.
        Worn = false;
        // The bundle is only opened when it is present, so a missing file skips straight to the
        // warning below.
        var pack = Bundles.Present(Bundle) ? Bundles.Open(Bundle) : null;
        var rig = pack != null ? pack.LoadAsset<GameObject>(VisualName) : null;

        var visual = horse.transform.Find("Visual");
        var animator = visual != null ? visual.GetComponent<Animator>() : null;
        var deerSkin = horse.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (rig == null || visual == null || animator == null || deerSkin == null)
        {
            Plugin.Log.LogWarning("Horses: the horse rig is missing (" +
                (rig == null ? "no MP_HorseVisual in mp_horse.bundle" : "the deer has no Visual") +
                "), horses are left as they were.");
            return false;
        }
        var wornController = rig.GetComponent<Animator>();
        var deerMaterial = deerSkin.sharedMaterial;

        // Instantiating keeps the bind poses, the bone weights and the animator's
        // controller and avatar.
        var body = UnityEngine.Object.Instantiate(rig);
        // The copy is only an emptied shell. Its children are moved out below and the shell is
        // destroyed, so it is kept inactive for that short time.
        body.SetActive(false);
        var bodyRoot = deerSkin.rootBone;
        while (bodyRoot != null && bodyRoot.parent != visual) bodyRoot = bodyRoot.parent;
        var bodyParts = new List<Transform> { deerSkin.transform };
        if (bodyRoot != null) bodyParts.Add(bodyRoot);

        // Move the rig's parts into the deer's Visual.
        var parts = new List<Transform>();
        // Collect the children first, because reparenting them while enumerating the transform
        // would change the enumeration.
        foreach (Transform part in body.transform) parts.Add(part);
        foreach (Transform part in parts) part.SetParent(visual, false);
        UnityEngine.Object.DestroyImmediate(body);

        // Map the rig's bones by name.
        var bonesByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
        SkinnedMeshRenderer skin = null;
        foreach (var part in parts)
        {
            // Names are assumed unique. If a name appears twice, the transform found last wins.
            foreach (var t in part.GetComponentsInChildren<Transform>(true)) bonesByName[t.name] = t;
            // Only the first skinned mesh found becomes the horse skin.
            skin = skin ?? part.GetComponentInChildren<SkinnedMeshRenderer>(true);
        }
        if (skin == null) return false;

        // Where the deer's skin and each of its bones, and their game objects, now stand.
        var remap = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
        remap[deerSkin] = skin;
        foreach (var part in bodyParts)
        {
            foreach (var old in part.GetComponentsInChildren<Transform>(true))
            {
                // An unmapped deer bone, or one whose horse bone is missing, goes to Hips. If the
                // rig has no Hips, it goes to Visual itself.
                var equivalent = BoneFor.TryGetValue(old.name, out var name) && bonesByName.TryGetValue(name, out var found) ? found
                               : bonesByName.TryGetValue("Hips", out var hips) ? hips : visual;
                remap[old] = equivalent;
                // The game object is mapped too, so fields typed as GameObject move along with
                // fields typed as Transform.
                remap[old.gameObject] = equivalent.gameObject;
            }
        }

        // Point every component's references to the deer's skin and skeleton at the rig's.
        int remapped = 0;
        // Transforms are skipped in the loop because they are the things being remapped, not
        // holders of references.
        var components = horse.GetComponentsInChildren<Component>(true);
        foreach (var component in components)
        {
            // A component whose script is missing comes back as null here.
            if (component == null || component is Transform) continue;
            // This runs before the deer's skin and bones are destroyed, so every old reference can
            // still be matched as a key.
            remapped += Remap(component, remap);
        }

        // A single LOD that draws the rig's skin.
        var lod = visual.GetComponent<LODGroup>();
        if (lod != null)
        {
            // At 0.02 screen-relative height, the horse is culled once it covers less than 2% of
            // the screen height.
            lod.SetLODs(new[] { new LOD(0.02f, new Renderer[] { skin }) });
            lod.RecalculateBounds();
        }

        // The deer's own skin and skeleton are done with.
        foreach (var part in bodyParts) UnityEngine.Object.DestroyImmediate(part.gameObject);

        // The deer's animator plays the rig's controller on the rig's avatar.
        animator.runtimeAnimatorController = wornController.runtimeAnimatorController;
        animator.avatar = wornController.avatar;
        // The animation must not move the horse's transform. The deer's own components keep
        // control of movement.
        animator.applyRootMotion = false;
        // Rebind is needed after the avatar changes, so the animator binds to the rig's bones
        // instead of the destroyed ones.
        animator.Rebind();

        // The rig's parts sit directly under Visual and expect it at the horse's origin.
        visual.localPosition = Vector3.zero;

        // The horse's eight coats: one material per sheet in the bundle, each a clone of
        // the deer's skin with that sheet and with its gloss, metal, normals and glow cleared.
        Coats.Clear();
        // If a sheet is missing from the bundle, that coat keeps the deer's texture but still
        // loses its gloss, metal, normals and glow.
        for (int i = 0; i < 8; i++)
        {
            var tex = pack.LoadAsset<Texture2D>("MP_HorseCoat" + i);
            var mat = new Material(deerMaterial) { name = "MP_HorseCoat" + i };
            if (tex != null) mat.SetTexture("_MainTex", tex);
            foreach (var prop in new[] { "_Glossiness", "_Metallic", "_MetalGloss" })
                if (mat.HasProperty(prop)) mat.SetFloat(prop, 0f);
            foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                if (mat.HasProperty(prop)) mat.SetTexture(prop, null);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            Coats.Add(mat);
        }
        // Coat 0 is the default look until another coat is chosen.
        skin.sharedMaterial = Coats[0];
        skin.updateWhenOffscreen = false;

        Worn = true;
        Transform spineBone = null;

        // Give the rig's Spine bone a Spine1 child.
        if (bonesByName.TryGetValue("Spine", out spineBone))
        {
            var grafted = new GameObject("Spine1");
            grafted.transform.SetParent(spineBone, false);
        }

        // The ragdoll death effect falls as the horse.
        Corpse(horse, visual);

        // Measure how high the back stands above the spine, for the rider.
        MeasureBack(horse, skin, spineBone);

        Plugin.Log.LogInfo($"Horses: our own horse rig is on, {bonesByName.Count} bones, {skin.sharedMesh.vertexCount} verts, " +
                           $"{remapped} bone references moved, controller {(animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "none")}.");
        return true;
    }

    /// <summary>
    /// Point a component's references - single fields, arrays and lists of Unity objects -
    /// at their equivalents in the remap, where the field's type can hold them. Returns how
    /// many were moved.
    /// </summary>
    private static int Remap(Component component, Dictionary<UnityEngine.Object, UnityEngine.Object> remap)
    {
        int count = 0;
        // The walk stops at MonoBehaviour and Component, so only fields declared by the game's own
        // classes are touched.
        for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
        {
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                try
                {
                    var value = field.GetValue(component);
                    if (value is UnityEngine.Object one)
                    {
                        // The type check stops a mismatched equivalent from being written. For
                        // example, a Transform field never receives a GameObject, and a
                        // SkinnedMeshRenderer field receives the rig's skin.
                        if (one != null && remap.TryGetValue(one, out var moved) && field.FieldType.IsInstanceOfType(moved))
                        { field.SetValue(component, moved); count++; }
                        continue;
                    }
                    // Arrays are changed in place, so the field itself is never reassigned.
                    if (value is Array array && typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        for (int i = 0; i < array.Length; i++)
                            if (array.GetValue(i) is UnityEngine.Object element && element != null && remap.TryGetValue(element, out var moved) && field.FieldType.GetElementType().IsInstanceOfType(moved))
                            { array.SetValue(moved, i); count++; }
                        continue;
                    }
                    // A generic list of Unity objects.
                    if (value is System.Collections.IList list && field.FieldType.IsGenericType && typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetGenericArguments()[0]))
                    {
                        var elementType = field.FieldType.GetGenericArguments()[0];
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is UnityEngine.Object element && element != null && remap.TryGetValue(element, out var moved) && elementType.IsInstanceOfType(moved))
                            { list[i] = moved; count++; }
                    }
                }
                catch { /* a field that cannot be read or written is left as it is */ }
            }
        }
        return count;
    }

    /// <summary>
    /// Give the horse its own dead body: a copy of its Visual, stripped of its scripts,
    /// kept inactive under a holder that survives scene loads, and put in place of every
    /// death effect that carries a ragdoll.
    /// </summary>
    private static void Corpse(GameObject horse, Transform visual)
    {
        var character = horse.GetComponent<Character>();
        if (character == null || character.m_deathEffects == null || character.m_deathEffects.m_effectPrefabs == null) return;

        var holder = new GameObject("MP_HorseCorpseHolder");
        // The holder stays inactive, so the corpse inside it behaves as an inactive prefab.
        // HorseCorpse only starts in the copies the death effect spawns.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var fallen = UnityEngine.Object.Instantiate(visual.gameObject, holder.transform);
        fallen.name = "MP_HorseCorpse";
        // The copy itself stays active, so each spawned corpse comes out active.
        fallen.SetActive(true);
        // Strip the copy's scripts; its animator stays.
        foreach (var left in fallen.GetComponents<MonoBehaviour>())
            UnityEngine.Object.DestroyImmediate(left);
        fallen.AddComponent<HorseCorpse>();

        // Only the effects that carry a ragdoll are swapped.
        foreach (var effect in character.m_deathEffects.m_effectPrefabs)
        {
            if (effect == null || effect.m_prefab == null || effect.m_prefab.GetComponent<Ragdoll>() == null) continue;
            effect.m_prefab = fallen;
            // The corpse takes the dying horse's rotation and scale, so it falls the way the horse
            // stood.
            effect.m_inheritParentRotation = true;
            effect.m_inheritParentScale = true;
        }
    }

    /// <summary>
    /// How high the horse's back stands above the seat bone, read from its own mesh: the
    /// highest skinned vertex in a narrow band around the seat bone, in the horse's space.
    /// </summary>
    private static void MeasureBack(GameObject horse, SkinnedMeshRenderer skin, Transform seat)
    {
        if (seat == null) return;
        var origin = horse.transform;
        var mesh = skin.sharedMesh;
        var bindTransforms = skin.bones;
        var bindPoses = mesh.bindposes;
        var weights = mesh.boneWeights;
        var vertices = mesh.vertices;

        // The seat bone in the horse's space; the band is measured along Z around it and
        // along X around the middle.
        var seatLocal = origin.InverseTransformPoint(seat.position);

        float back = float.MinValue;
        for (int i = 0; i < vertices.Length; i++)
        {
            // Only each vertex's strongest bone is used. This is close enough to find the top of
            // the back.
            int bone = weights[i].boneIndex0;
            if (bone < 0 || bone >= bindTransforms.Length || bindTransforms[bone] == null) continue;
            var world = bindTransforms[bone].localToWorldMatrix.MultiplyPoint3x4(bindPoses[bone].MultiplyPoint3x4(vertices[i]));
            var local = origin.InverseTransformPoint(world);
            // The band is 0.24 units long around the seat and 0.2 units wide around the middle
            // line.
            if (Mathf.Abs(local.z - seatLocal.z) >= 0.12f || Mathf.Abs(local.x) >= 0.1f) continue;
            back = Mathf.Max(back, local.y);
        }
        // If no vertex falls in the band, the horse's BackLift entry is left unchanged.
        if (back > float.MinValue)
        {
            // For example, a back top at 1.45 with the seat at 1.20 gives a lift of 0.25.
            WildDragonPack.BackLift["MP_Horse"] = back - seatLocal.y;
            Plugin.Log.LogInfo($"Horses: the back is {(back - seatLocal.y):0.00} above the seat bone.");
        }
    }
}

/// <summary>
/// A fallen horse lies where it fell, then sinks into the ground and goes.
/// </summary>
internal sealed class HorseCorpse : MonoBehaviour
{
    private float _born;

    private void Start()
    {
        // The corpse's age is counted from its first frame, not from the prefab's creation.
        _born = Time.time;
        // Put the animator in its dead pose.
        var animator = GetComponent<Animator>();
        // This assumes the controller has a "dead" bool. If the parameter is missing, the animator
        // only logs a warning.
        if (animator != null) animator.SetBool("dead", true);
    }

    private void Update()
    {
        // The corpse sinks into the ground as it goes, rather than blinking out.
        float age = Time.time - _born;
        // The corpse lies still for 12 seconds. It then sinks 0.4 units per second, about 1.6
        // units by the time it goes.
        if (age > 12f) transform.position += Vector3.down * Time.deltaTime * 0.4f;
        if (age > 16f) Destroy(gameObject);
    }
}
