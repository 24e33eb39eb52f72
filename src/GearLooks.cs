using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
namespace CysaRa.Content;

// The looks of the underwater gear.  A look's meshes come from the baked bundle when it is there,
// and from the model built in code otherwise; with no model for a look the game's own piece stays
// as it is.
//
// Nothing that needs a graphics device is made on a headless server.
internal static class GearLooks
{
    internal const string BundleName = "mp_underwater_gear";
    private const string ModelFile = "uw_gear";
    private const string ProjectileName = "MP_UW_TridentProjectile";

    // The emission of a look's glowing parts.
    private static readonly Color Glow = new Color(0.1f, 0.13f, 0.12f, 1f);

    // The texture slots on a player body's armour material for its chest and legs.
    private static readonly string[] BodyTextures = { "_ChestTex", "_LegsTex" };

    // A dyed texture is halved until neither side is larger than this.
    private const int MostTexture = 512;

    internal static bool FromBundle
    {
        get
        {
            if (!_lookedForBundle)
            {
                _lookedForBundle = true;
                _bundle = Bundles.Present(BundleName);
            }
            return _bundle;
        }
    }

    private static bool _lookedForBundle;
    private static bool _bundle;

    // A dedicated server runs without a graphics device.
    private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    private static SeaModel Model
    {
        get
        {
            if (_model == null) _model = SeaModel.Load(ModelFile);
            return _model;
        }
    }

    private static SeaModel _model;

    // A look's material, made once per look, glow and template shader.
    private static readonly Dictionary<string, Material> Painted = new Dictionary<string, Material>(StringComparer.Ordinal);

    // A game texture dyed with a seed, kept per texture and seed.
    private static readonly Dictionary<string, Texture2D> Dyed = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

    // The material a game mesh is made of, to carry the baked look's paint over to.
    private static Material Template(GameObject root)
    {
        if (root == null) return null;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null && !(renderer is ParticleSystemRenderer) && renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial;
            }
        }
        return null;
    }

    private static Material Paint(Material template, string look, bool glow, Texture texture)
    {
        // The key holds the template's shader name, so one look on two shaders gets two materials;
        // a null template shares the "none" entry.
        string key = look + "|" + glow + "|" + (template != null ? template.shader.name : "none");
        // A cached material that Unity has since destroyed compares equal to null and is made
        // again.
        if (Painted.TryGetValue(key, out Material found) && found != null) return found;

        Material paint = SeaModel.Paint(template, "uw_" + look.ToLowerInvariant() + ".jpg",
            Color.white, glow ? Glow : Color.black);

        // A bundled look's own texture takes the place of the painted one.
        if (paint != null && texture != null && paint.HasProperty("_MainTex")) paint.SetTexture("_MainTex", texture);

        if (paint != null)
        {
            paint.name = "MP_UWG_" + look + (glow ? "_Glow" : "");

            if (paint.HasProperty("_Glossiness")) paint.SetFloat("_Glossiness", 0.1f);
            if (paint.HasProperty("_Metallic")) paint.SetFloat("_Metallic", 0f);
        }

        // A null paint is cached too, and since the lookup skips null entries it is tried again
        // next time.
        Painted[key] = paint;
        return paint;
    }

    // The meshes a look is made of, each marked whether it is a glowing part.  From the bundle
    // where it has them, together with the texture of the first bundled material; otherwise from
    // the built-in model.
    private static List<KeyValuePair<Mesh, bool>> Meshes(string look, out Texture texture)
    {
        texture = null;
        var meshes = new List<KeyValuePair<Mesh, bool>>();
        if (FromBundle)
        {
            GameObject loaded = Bundles.Prefab(BundleName, "MP_UWG_" + look);
            if (loaded != null)
            {
                foreach (MeshFilter filter in loaded.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (texture == null && renderer != null && renderer.sharedMaterial != null)
                    {
                        texture = renderer.sharedMaterial.mainTexture;
                    }
                    // A mesh whose object name ends in "Glow" is a glowing part.
                    meshes.Add(new KeyValuePair<Mesh, bool>(filter.sharedMesh, filter.name.EndsWith("Glow", StringComparison.Ordinal)));
                }
                // A bundle prefab with no meshes falls through to the built-in model.
                if (meshes.Count > 0) return meshes;
            }
        }

        SeaModel model = Model;
        if (model == null) return meshes;
        foreach (SeaModel.PartData part in model.Parts)
        {
            // Built-in parts are matched by exact name: "<look>" is plain and "<look>Glow" glows.
            if (part.Name == look) meshes.Add(new KeyValuePair<Mesh, bool>(part.Mesh, false));
            else if (part.Name == look + "Glow") meshes.Add(new KeyValuePair<Mesh, bool>(part.Mesh, true));
        }
        return meshes;
    }

    // One look, as renderers under `parent`, one child per mesh.  Null when the look has no
    // meshes at all.
    internal static GameObject Build(string look, Transform parent, Material template, int layer)
    {
        List<KeyValuePair<Mesh, bool>> meshes = Meshes(look, out Texture texture);
        if (meshes.Count == 0)
        {
            Plugin.Log.LogWarning("Underwater gear has no model called " + look + ", so that part keeps the game's own look.");
            return null;
        }

        var holder = new GameObject("MP_UWG_" + look);
        holder.layer = layer;
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = Vector3.zero;
        holder.transform.localRotation = Quaternion.identity;
        holder.transform.localScale = Vector3.one;

        int part = 0;
        foreach (KeyValuePair<Mesh, bool> entry in meshes)
        {
            string suffix = entry.Value ? "Glow" : "";
            // The running number keeps the children's names unique when a look has several meshes.
            var child = new GameObject(look + suffix + part++) { layer = layer };
            child.transform.SetParent(holder.transform, false);

            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = entry.Key;

            var renderer = child.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.On;

            // Headless the parts are placed and left without a material.
            Material material = Headless ? null : Paint(template, look, entry.Value, texture);
            if (material != null) renderer.sharedMaterial = material;
        }
        return holder;
    }

    // The bounds a hierarchy's meshes take up, measured in the given space.  Every corner of each
    // mesh's own bounds is carried through its transform, so rotation and scale are accounted for.
    private static Bounds Measure(GameObject holder, Transform space)
    {
        // An empty hierarchy measures as a zero box at the origin.
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            Bounds mesh = filter.sharedMesh.bounds;
            // The eight corners come from the three low bits of i, each bit choosing the minus or
            // plus side on one axis.
            for (int i = 0; i < 8; i++)
            {
                var plus = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                Vector3 point = space.InverseTransformPoint(filter.transform.TransformPoint(mesh.center + Vector3.Scale(mesh.extents, plus)));
                if (!any)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }
        return bounds;
    }

    // Replaces the game meshes of a prefab with the look's own, optionally scaled so its largest
    // side is `size`, and optionally swaps the sphere and capsule colliders for a box fitted to the
    // new meshes.  Null when there is no mesh to put in their place.
    internal static GameObject Replace(GameObject root, string look, bool fitCollider, float size = 0f, Transform space = null)
    {
        if (root == null) return null;

        Material template = Template(root);

        // With no model for the look the game's own meshes stay; Build reports it and gives null.
        if (Meshes(look, out Texture _).Count == 0) return Build(look, root.transform, template, root.layer);

        // The old renderers, their mesh filters and any LOD group over them are destroyed.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer) continue;
            LODGroup group = renderer.GetComponentInParent<LODGroup>();
            // The LOD group is only destroyed when it lies under the root, so a group on an outer
            // object is left alone; destroying it before the renderers keeps it from pointing at
            // removed ones.
            if (group != null && group.transform.IsChildOf(root.transform)) UnityEngine.Object.DestroyImmediate(group);
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            // The renderer goes before its mesh filter, since Unity will not remove a mesh filter
            // a renderer still depends on.
            UnityEngine.Object.DestroyImmediate(renderer);
            if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
        }

        GameObject holder = Build(look, root.transform, template, root.layer);
        if (holder != null && size > 0f)
        {
            // Scaled so the largest side is the size asked for, then centred on the root.
            Bounds bounds = Measure(holder, space != null ? space : root.transform);
            float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // A holder with next to no extent is left unscaled rather than divided by almost zero.
            if (largest > 0.0001f)
            {
                // For example a 2-unit model asked to be 0.5 is scaled by 0.25.
                holder.transform.localScale = Vector3.one * (size / largest);
                // The first measure may be taken in another space, so the scaled holder is
                // measured again in the root's own space to find the offset that centres it.
                holder.transform.localPosition -= Measure(holder, root.transform).center;
            }
        }

        // Without a holder the old colliders are kept, since there is nothing to fit a box to.
        if (holder == null || !fitCollider) return holder;

        Bounds fitted = Measure(holder, root.transform);
        foreach (SphereCollider collider in root.GetComponents<SphereCollider>()) UnityEngine.Object.DestroyImmediate(collider);
        foreach (CapsuleCollider collider in root.GetComponents<CapsuleCollider>()) UnityEngine.Object.DestroyImmediate(collider);
        // An existing box collider is reused and refitted rather than a second one added.
        BoxCollider box = root.GetComponent<BoxCollider>() ?? root.AddComponent<BoxCollider>();
        box.center = fitted.center;
        // Each side of the box is at least 0.05, so a flat mesh still gets a box with some depth.
        box.size = Vector3.Max(fitted.size, Vector3.one * 0.05f);
        return holder;
    }

    // Adds a look beside a prefab's own meshes, leaving those in place.
    internal static GameObject Extra(GameObject root, string look)
    {
        if (root == null) return null;
        return Build(look, root.transform, Template(root), root.layer);
    }

    // Adds a look as an inactive "attach_<bone>" child of the prefab, to be worn on that bone.
    // Nothing is added when the look has no meshes.
    internal static void OnBone(GameObject prefab, string bone, string look)
    {
        // The new child takes its layer and template material from "attach_skin" where the prefab
        // has one.
        Transform anchor = prefab.transform.Find("attach_skin");
        int layer = anchor != null ? anchor.gameObject.layer : prefab.layer;
        Material template = Template(anchor != null ? anchor.gameObject : prefab);

        var empty = new GameObject("attach_" + bone);
        // The child starts inactive; nothing here turns it on.
        empty.SetActive(false);
        empty.layer = layer;
        empty.transform.SetParent(prefab.transform, false);
        empty.transform.localPosition = Vector3.zero;
        empty.transform.localRotation = Quaternion.identity;
        empty.transform.localScale = Vector3.one;

        // An empty bone child is removed again when the look has no meshes.
        if (Build(look, empty.transform, template, layer) == null) UnityEngine.Object.DestroyImmediate(empty);
    }

    // A texture dyed with a seed, cached per texture and seed so every piece that uses it shares
    // one recolour.
    internal static Texture2D Dye(Texture source, int seed)
    {
        // The key is the texture's instance id and the seed, so the same texture dyed with two
        // seeds gives two textures.
        string key = source.GetInstanceID() + "|" + seed;
        if (Dyed.TryGetValue(key, out Texture2D found) && found != null) return found;

        // Halved until it fits, then read back through a render texture, which also works for a
        // texture that is not readable.
        int width = source.width, height = source.height;
        // Both sides are halved together so the aspect ratio holds; a 2048x1024 texture becomes
        // 512x256 after two halvings. A side never drops below 1.
        while (width > MostTexture || height > MostTexture) { width = Mathf.Max(1, width / 2); height = Mathf.Max(1, height / 2); }

        RenderTexture prior = RenderTexture.active;
        RenderTexture small = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(source, small);
            RenderTexture.active = small;

            var grab = new Texture2D(width, height, TextureFormat.RGBA32, false);
            grab.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            Color32[] pixels = grab.GetPixels32();
            // The readback texture is only needed for its pixels and is freed straight away.
            UnityEngine.Object.Destroy(grab);

            // Each pixel is recoloured by its colour and its place in the picture.
            for (int y = 0; y < height; y++)
            {
                // Pixel centres are sampled, so coordinates run from half a pixel inside 0 to half
                // a pixel inside 1.
                float v = (y + 0.5f) / height;
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    Color32 pixel = pixels[i];
                    float r = pixel.r / 255f, g = pixel.g / 255f, b = pixel.b / 255f;
                    UnderwaterGearMath.Dye(ref r, ref g, ref b, (x + 0.5f) / width, v, seed);
                    pixels[i] = new Color32(
                        (byte)Mathf.RoundToInt(r * 255f), (byte)Mathf.RoundToInt(g * 255f),
                        (byte)Mathf.RoundToInt(b * 255f), pixel.a);
                }
            }

            var made = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                name = source.name + "_UW"
            };
            made.SetPixels32(pixels);
            // Mipmaps are built, then the CPU copy is released, so the dyed texture cannot be read
            // back later.
            made.Apply(true, true);

            Dyed[key] = made;
            return made;
        }
        finally
        {
            // The active render texture is put back and the temporary one released even when
            // reading or dyeing throws.
            RenderTexture.active = prior;
            RenderTexture.ReleaseTemporary(small);
        }
    }

    // Shows a prefab lying on the ground as a game item: the prefab's own renderers are switched
    // off and copies of the game item's parts, without their colliders, are put beside them.
    // Returns how many renderers were hidden.
    internal static int Dropped(GameObject prefab, string source)
    {
        if (Headless || prefab == null) return 0;
        GameObject game = PrefabManager.Instance.GetPrefab(source);
        if (game == null) return 0;

        // Attachment points are neither copied nor hidden.
        var kept = new List<Transform>();
        foreach (Transform child in game.transform)
        {
            if (!child.name.StartsWith("attach", StringComparison.Ordinal)) kept.Add(child);
        }
        // When the game item has only attachment points, nothing is hidden, since there would be
        // nothing to show in place.
        if (kept.Count == 0) return 0;
        int hidden = 0;
        foreach (Transform child in prefab.transform)
        {
            if (child.name.StartsWith("attach", StringComparison.Ordinal)) continue;
            foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
                hidden++;
            }
        }
        // Renderers on the prefab root itself are not reached by the child loop and are hidden
        // here.
        foreach (Renderer renderer in prefab.GetComponents<Renderer>())
        {
            renderer.enabled = false;
            hidden++;
        }
        foreach (Transform part in kept)
        {
            GameObject copy = UnityEngine.Object.Instantiate(part.gameObject, prefab.transform, false);
            copy.name = part.name;
            // The copied parts lose their colliders so only the prefab's own colliders take part
            // in physics.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
        }
        Plugin.Detail("Underwater gear: " + prefab.name + " lies on the ground as " + source + " (" + hidden + " part(s) hidden).");
        return hidden;
    }

    /// <summary>
    /// Recolours a prefab's game textures and its body armour textures with a seed, putting dyed
    /// copies in place so the shared game materials stay unchanged.
    /// </summary>
    internal static void Rust(GameObject prefab, ItemDrop.ItemData.SharedData shared, int seed)
    {
        if (Headless) return;

        int made = 0;
        // Game meshes only: the gear's own looks are left as they are.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null
                || renderer.name.StartsWith("MP_UWG_", StringComparison.Ordinal)) continue;
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null || !materials[i].HasProperty("_MainTex") || materials[i].GetTexture("_MainTex") == null) continue;
                Material copy = new Material(materials[i])
                {
                    // An instanced material's " (Instance)" suffix is dropped from the new name.
                    name = materials[i].name.Replace(" (Instance)", "") + "_UW"
                };
                copy.SetTexture("_MainTex", Dye(materials[i].GetTexture("_MainTex"), seed));
                Dull(copy);
                materials[i] = copy;
                made++;
            }
            // The array is assigned back, since changing the returned copy alone does not change
            // the renderer.
            renderer.sharedMaterials = materials;
        }

        if (shared.m_armorMaterial != null)
        {
            // The armour material is what the player body wears, so it is copied and dyed as well.
            Material copy = new Material(shared.m_armorMaterial) { name = shared.m_armorMaterial.name + "_UW" };
            foreach (string slot in BodyTextures)
            {
                if (!copy.HasProperty(slot) || copy.GetTexture(slot) == null) continue;
                copy.SetTexture(slot, Dye(copy.GetTexture(slot), seed));
                made++;
            }
            // The shared data is pointed at the copy, so the game's own armour material keeps its
            // look.
            shared.m_armorMaterial = copy;
        }

        Plugin.Detail("Underwater gear rusted " + made + " textures of " + prefab.name + ".");
    }

    // Takes the shine off a dyed material: a dull metal colour and gloss of at most 0.2.
    private static void Dull(Material own)
    {
        if (own.HasProperty("_MetalColor"))
        {
            own.SetColor("_MetalColor", new Color(0.35f, 0.3f, 0.27f, 1f));
        }
        if (own.HasProperty("_Glossiness"))
        {
            own.SetFloat("_Glossiness", Mathf.Min(own.GetFloat("_Glossiness"), 0.2f));
        }
    }

    // Gives the thrown attack's projectile the trident look in flight, on a clone registered once
    // under its own name.  The game's projectile is kept when there is no model for the look.
    internal static void Thrown(GameObject prefab, ItemDrop.ItemData.SharedData shared)
    {
        GameObject projectile = shared.m_secondaryAttack != null ? shared.m_secondaryAttack.m_attackProjectile : null;
        if (projectile == null) return;

        // An already registered clone is reused, so each call does not make another projectile.
        GameObject own = PrefabManager.Instance.GetPrefab(ProjectileName) ?? PrefabManager.Instance.CreateClonedPrefab(ProjectileName, projectile);
        if (own == null) return;

        Material template = Template(own);
        var shown = new List<Renderer>();
        foreach (Renderer renderer in own.GetComponentsInChildren<Renderer>(true))
        {
            // Particle and trail renderers stay on, so effects keep showing in flight.
            if (renderer != null && !(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer)) shown.Add(renderer);
        }
        if (shown.Count == 0) return;
        foreach (Renderer renderer in shown) renderer.enabled = false;

        var flight = new GameObject("MP_UWG_TridentFlight");
        flight.layer = shown[0].gameObject.layer;
        flight.transform.SetParent(own.transform, false);
        // The model is turned half a turn about the vertical axis to face the way the projectile
        // flies.
        flight.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        if (Build("Trident", flight.transform, template, flight.layer) == null)
        {
            UnityEngine.Object.DestroyImmediate(flight);
            // When no model exists the hidden renderers are shown again and the game's projectile
            // stays in use.
            foreach (Renderer renderer in shown) renderer.enabled = true;
            return;
        }

        // The clone is registered before the attack is pointed at it.
        PrefabManager.Instance.AddPrefab(new CustomPrefab(own, false));
        shared.m_secondaryAttack.m_attackProjectile = own;
    }
}
