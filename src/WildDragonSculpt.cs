/*
 * Swaps a wild dragon prefab's Moder body for a carved mesh from one asset bundle, or takes that
 * mesh off again. Follow compares the On switch with the last state it applied and calls Dress or
 * Undress on each kind's adult and baby prefab. Dress resets Moder's sized bones, loads the
 * carving, asks WildDragonBind for a shape, builds materials, has WildDragonBind wear it, then
 * records measurements in Fits and tags the prefab with a WildDragonSkin. Undress removes that
 * tag, lets WildDragonBind restore Moder's renderers and reapplies WildDragonLook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Record of one Dress attempt, stored in Fits under its label; Why holds the failure reason, or
/// after success the description WildDragonBind.Shape gave.
/// </summary>
internal sealed class WildDragonFit
{
    internal string Key;
    internal string Asset;
    internal int Parts;
    internal int Extras;
    internal int Levels;
    internal float ModerLength;
    internal float OwnLength;
    internal float ModerSpan;
    internal float OwnSpan;
    internal string Why;
}

/// <summary>
/// Sculpted bodies for the wild dragons: a carved mesh from the sculpted bundle,
/// worn on Moder's own skeleton in place of her body, with materials made from
/// Moder's skin and the carving's textures. A dragon without one keeps the Moder
/// look.
/// </summary>
internal static class WildDragonSculpt
{
    internal const string BundleName = "mp_dragons_sculpted.bundle";
    internal const string BabyPrefix = "MP_WildDragonBaby";

    // Glow strength of the glowing parts, for adults and babies.
    internal const float AdultGlow = 0.8f;
    internal const float BabyGlow = 0.45f;

    internal const string WornTag = "MP_DragonSculpted";

    internal static Synced<bool> Enabled;

    // The sculpted bodies are kept off.
    internal static bool On => false;

    internal static bool HasBundle => Bundles.Present(BundleName);

    // The name of the carving a kind wears, adult or baby.
    internal static string AssetOf(string key, bool baby)
    {
        // For key Forest this gives MP_WildDragonForestBody for an adult and
        // MP_WildDragonBabyForestBody for a baby.
        return (baby ? BabyPrefix : WildDragons.CreaturePrefix) + key + "Body";
    }

    // One bundle holds every carving.
    internal static string BundleFor(string asset)
    {
        return BundleName;
    }

    /// <summary>
    /// True only when the bundle is present and lists the asset; a null or empty name is false
    /// without asking the bundle.
    /// </summary>
    internal static bool Has(string asset)
    {
        if (string.IsNullOrEmpty(asset))
        {
            return false;
        }

        string bundle = BundleFor(asset);
        return Bundles.Present(bundle) && Bundles.Holds(bundle, asset);
    }

    internal static GameObject Model(string asset)
    {
        // A missing carving yields null rather than a failed load, which Dress turns into its
        // no-asset reason.
        return Has(asset) ? Bundles.Prefab(BundleFor(asset), asset) : null;
    }

    /// <summary>
    /// The WildDragonSkin that Dress adds is the only marker of a worn carving, so Follow and
    /// Undress depend on it.
    /// </summary>
    internal static bool Worn(GameObject creature)
    {
        return creature != null && creature.GetComponent<WildDragonSkin>() != null;
    }

    // What Dress measured for a kind: parts, detail levels, and length and
    // wingspan against Moder's, or why the carving did not go on.
    internal static WildDragonFit FitOf(string key, bool baby)
    {
        // The key matches the label Dress and Undress use, Baby plus the kind key; an unmeasured
        // kind yields null.
        Fits.TryGetValue((baby ? "Baby" : "") + key, out WildDragonFit fit);
        return fit;
    }

    /// <summary>
    /// Written at the start of every Dress, even one that fails, and removed by Undress.
    /// </summary>
    internal static readonly Dictionary<string, WildDragonFit> Fits =
        new Dictionary<string, WildDragonFit>(StringComparer.Ordinal);

    // Bones whose scale Undo puts back to one before a carving goes on.
    private static readonly string[] Sized =
    {
        "Neck", "Head", "Hips.001", "LeftUpLeg", "RightUpLeg", "LeftShoulder", "RightShoulder"
    };

    /// <summary>
    /// Starts at -1 so the first Follow always walks the prefabs; after that it walks them again
    /// only when On differs from the stored state.
    /// </summary>
    private static int _followed = -1;

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int TintId = Shader.PropertyToID("_Color");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
    private static readonly int MetalMap = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int Metallic = Shader.PropertyToID("_Metallic");
    private static readonly int Gloss = Shader.PropertyToID("_Glossiness");

    /// <summary>
    /// Material sets per label, filled by Materials and never removed in this class.
    /// </summary>
    private static readonly Dictionary<string, Material[][]> Dressed =
        new Dictionary<string, Material[][]>(StringComparer.Ordinal);

    /// <summary>
    /// Holds label plus message text so Say logs each distinct message once.
    /// </summary>
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    // Dresses or undresses every dragon and baby prefab once the option changes.
    internal static void Follow()
    {
        // Prefabs come from the scene, so without one _followed stays unchanged and a later call
        // tries again.
        if (ZNetScene.instance == null)
        {
            return;
        }

        int state = On ? 1 : 0;
        if (_followed == state)
        {
            return;
        }

        _followed = state;
        foreach (WildDragonKind kind in WildDragons.Kinds)
        {
            foreach (bool baby in new[] { false, true })
            {
                GameObject creature = ZNetScene.instance.GetPrefab(
                    baby ? WildDragonBabies.PrefabOf(kind) : kind.Prefab);
                if (creature == null)
                {
                    continue;
                }

                // The Worn checks keep a dressed prefab from being dressed twice and a bare one
                // from being undressed.
                if (state == 1 && !Worn(creature))
                {
                    Dress(creature, kind.Key, baby);
                }
                else if (state == 0 && Worn(creature))
                {
                    Undress(creature, kind.Key, baby);
                }
            }
        }
    }

    internal static bool Undress(GameObject prefab, string key, bool baby)
    {
        if (prefab == null || !Worn(prefab))
        {
            return false;
        }

        string label = (baby ? "Baby" : "") + key;
        try
        {
            // The shape is taken with no model before the WildDragonSkin marker is destroyed, then
            // handed to WildDragonBind.Undress, which returns how many renderers came back.
            WildDragonShape shape = WildDragonBind.Shape(label, prefab, null,
                out string _);

            WildDragonSkin gone = prefab.GetComponent<WildDragonSkin>();
            if (gone != null)
            {
                UnityEngine.Object.DestroyImmediate(gone);
            }

            int back = WildDragonBind.Undress(prefab, shape);

            // A failed Apply still counts as undressed; it only changes the log line.
            Fits.Remove(label);
            bool resync = WildDragonLook.Apply(prefab, key);

            Say(label, "takes its sculpted body off again: " + back + " of Moder's renderers back on and "
                + (resync ? "the Moder look put back" : "the Moder look could not be put back"));
            return true;
        }
        catch (Exception ex)
        {
            Say(label, "could not take its sculpted body off (" + ex.Message + ")");
            return false;
        }
    }

    // Puts the sized bones of Moder's skeleton back to their own scale.
    private static void Undo(GameObject prefab)
    {
        // Only host bones named in Sized are reset; a prefab without a skinned host is left alone.
        SkinnedMeshRenderer host = WildDragonBind.Host(prefab);
        if (host == null || host.bones == null)
        {
            return;
        }

        foreach (Transform bone in host.bones)
        {
            if (bone != null && Array.IndexOf(Sized, bone.name) >= 0)
            {
                bone.localScale = Vector3.one;
            }
        }
    }

    internal static bool Dress(GameObject prefab, string key, bool baby)
    {
        // Nothing on the prefab is touched when LegendFx.Blind or a false On stops dressing, and
        // Build then falls back to WildDragonLook.
        if (prefab == null || string.IsNullOrEmpty(key) || LegendFx.Blind || !On)
        {
            return false;
        }

        // Bone scales are reset before any check, so even a failed attempt leaves the sized bones
        // at scale one.
        Undo(prefab);

        string asset = AssetOf(key, baby);
        string label = (baby ? "Baby" : "") + key;
        // The fit is stored before trying so every return below leaves a reason in Why.
        WildDragonFit fit = new WildDragonFit { Key = key, Asset = asset };
        Fits[label] = fit;
        try
        {
            GameObject model = Model(asset);
            if (model == null)
            {
                fit.Why = "no " + asset + " in " + BundleFor(asset);
                return false;
            }

            SkinnedMeshRenderer host = WildDragonBind.Host(prefab);
            if (host == null || host.sharedMesh == null)
            {
                fit.Why = "Moder has no body to borrow bones from";
                return false;
            }

            // Shape fills how with a success description or the failure reason; a null shape keeps
            // the Moder look.
            WildDragonShape shape = WildDragonBind.Shape(label, prefab, model,
                out string how);
            if (shape == null)
            {
                fit.Why = how;
                Say(label, "keeps the Moder look, its sculpted body could not go on (" + how + ")");
                return false;
            }

            // Babies get the dimmer BabyGlow, 0.45 against 0.8 for adults.
            Material[][] skins = Materials(label, shape, host, baby ? BabyGlow : AdultGlow);
            // Null means Moder's skeleton did not match; the materials built above stay cached in
            // Dressed even then.
            Transform[] bound = WildDragonBind.Wear(prefab, shape, skins);
            if (bound == null)
            {
                fit.Why = "Moder's skeleton did not match";
                Say(label, "keeps the Moder look, Moder's skeleton did not match");
                return false;
            }

            // Measuring runs only after a successful wear, so failed fits keep zero lengths.
            Measure(fit, host, shape);
            fit.Parts = shape.Meshes.Count;
            fit.Extras = shape.Extras.Count;
            fit.Levels = Levels(shape);
            fit.Why = how;
            (prefab.GetComponent<WildDragonSkin>()
                ?? prefab.AddComponent<WildDragonSkin>()).Key = label;
            int extras = DropParts(prefab);
            Say(label, "wears its sculpted body: " + how + ", "
                + extras + " vanilla parts taken off, "
                + fit.Levels + " detail levels, "
                + Inches(fit.OwnLength) + " m long against Moder's "
                + Inches(fit.ModerLength) + " m, wings "
                + Inches(fit.OwnSpan) + " m against " + Inches(fit.ModerSpan) + " m");
            return true;
        }
        catch (Exception ex)
        {
            // An exception after the fit is stored leaves its message as Why.
            fit.Why = ex.Message;
            Say(label, "keeps the Moder look after a slip (" + ex.Message + ")");
            return false;
        }
    }

    // Takes off every MP_DragonPart child the sculpted body replaces.
    private static int DropParts(GameObject prefab)
    {
        // Matches, inactive ones included, are gathered first and destroyed in a second pass; a
        // part nested under another match is already gone when reached and the null check skips it
        // uncounted.
        List<GameObject> held = new List<GameObject>();
        foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
        {
            if (child != null && child != prefab.transform
                && child.name.StartsWith("MP_DragonPart", StringComparison.Ordinal))
            {
                held.Add(child.gameObject);
            }
        }

        int dropped = 0;
        foreach (GameObject part in held)
        {
            if (part != null)
            {
                UnityEngine.Object.DestroyImmediate(part);
                dropped++;
            }
        }

        return dropped;
    }

    /// <summary>
    /// Formats with one decimal and a dot in any locale, so 7.26 becomes 7.3.
    /// </summary>
    private static string Inches(float metres)
    {
        return metres.ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The highest level WildDragonBind.Level finds among part names, plus one: parts at levels 0,
    /// 1 and 2 give 3, and no parts give 1.
    /// </summary>
    private static int Levels(WildDragonShape shape)
    {
        int highest = 0;
        foreach (string level in shape.Parts)
        {
            highest = Mathf.Max(highest, WildDragonBind.Level(level));
        }

        return highest + 1;
    }

    // Moder's mesh against the carving's level-zero meshes, at the current scale.
    private static void Measure(WildDragonFit fit, SkinnedMeshRenderer host, WildDragonShape shape)
    {
        // Length is the longer of the z and y extents times scale z, so a mesh 4 deep and 6 tall
        // on a host scaled 2 measures 12; span uses x extent and scale x.
        Vector3 scale = host.transform.lossyScale;
        Bounds moder = host.sharedMesh.bounds;
        fit.ModerLength = Mathf.Max(moder.size.z, moder.size.y) * Mathf.Abs(scale.z);
        fit.ModerSpan = moder.size.x * Mathf.Abs(scale.x);

        // Only level-zero parts are merged; starting from the first box rather than an empty
        // Bounds keeps the origin out of the result.
        bool any = false;
        Bounds carved = new Bounds();
        for (int i = 0; i < shape.Meshes.Count; i++)
        {
            if (WildDragonBind.Level(shape.Parts[i]) != 0)
            {
                continue;
            }

            Bounds b = shape.Meshes[i].bounds;
            if (!any)
            {
                carved = b;
                any = true;
            }
            else
            {
                carved.Encapsulate(b);
            }
        }

        // With no level-zero part the carving's length and span stay zero.
        if (any)
        {
            fit.OwnLength = Mathf.Max(carved.size.z, carved.size.y) * Mathf.Abs(scale.z);
            fit.OwnSpan = carved.size.x * Mathf.Abs(scale.x);
        }
    }

    private static void Say(string key, string what)
    {
        if (Told.Add(key + what))
        {
            Plugin.Log.LogInfo("The " + key + " dragon " + what + ".");
        }
    }

    // One material array per slot, made the first time a kind is dressed and shared
    // after. A part named Glow keeps its glow.
    private static Material[][] Materials(string key, WildDragonShape shape,
        SkinnedMeshRenderer host, float glowStrength)
    {
        // Keyed by label only, so a later call with another shape or glow strength for the same
        // label gets the first set back.
        if (Dressed.TryGetValue(key, out Material[][] cached))
        {
            return cached;
        }

        // Without a host there is no skin, and Game then returns each carving material unchanged.
        Material skin = host != null ? host.sharedMaterial : null;
        Material[][] set = new Material[shape.Materials.Count][];
        // Per call: a material used on several slots is converted once and shared, so the first
        // part that uses it decides whether it glows.
        Dictionary<Material, Material> made = new Dictionary<Material, Material>();
        for (int i = 0; i < set.Length; i++)
        {
            Material[] row = shape.Materials[i];
            // A part glows when its name contains Glow in any letter case.
            bool glow = shape.Parts[i].IndexOf("Glow",
                StringComparison.OrdinalIgnoreCase) >= 0;

            set[i] = new Material[row.Length];
            for (int s = 0; s < row.Length; s++)
            {
                Material ours = row[s];
                if (ours == null)
                {
                    // Empty slots stay null in the output row.
                    continue;
                }

                if (!made.TryGetValue(ours, out Material dressed))
                {
                    dressed = Game(key, skin, ours, glow, glowStrength);
                    made[ours] = dressed;
                }

                set[i][s] = dressed;
            }
        }

        Dressed[key] = set;
        return set;
    }

    // A copy of the game's skin material wearing the carving's own textures; a
    // material without a main texture is kept as it is.
    internal static Material Game(string key, Material skin, Material ours, bool glow,
        float glowStrength)
    {
        if (skin == null || ours == null)
        {
            return ours;
        }

        Texture texture = ours.HasProperty(MainTex) ? ours.GetTexture(MainTex) : null;
        if (texture == null)
        {
            return ours;
        }

        Texture normal = ours.HasProperty(BumpMap) ? ours.GetTexture(BumpMap) : null;
        Texture emission = ours.HasProperty(EmissionMap) ? ours.GetTexture(EmissionMap) : null;
        Texture gloss = ours.HasProperty(MetalMap) ? ours.GetTexture(MetalMap) : null;

        // Copies the skin's shader and settings; for key Forest with glow the name is
        // MP_WildDragonForestGlow_Sculpted.
        Material fused = new Material(skin)
        {
            name = WildDragons.CreaturePrefix + key
                + (glow ? "Glow" : "") + "_Sculpted"
        };

        // Every texture slot of the skin shader is overwritten: the carving's main texture, its
        // normal map or a flat normal, emission only for glowing parts with the main texture as
        // fallback, the carving's metallic map, and every other slot cleared so none of Moder's
        // textures remain.
        foreach (string property in fused.GetTexturePropertyNames())
        {
            int id = Shader.PropertyToID(property);
            if (id == MainTex)
            {
                fused.SetTexture(id, texture);
            }
            else if (id == BumpMap)
            {
                fused.SetTexture(id, normal != null ? normal : Texture2D.normalTexture);
            }
            else if (id == EmissionMap)
            {
                fused.SetTexture(id, glow
                    ? (emission != null ? emission : texture)
                    : Texture2D.blackTexture);
            }
            else if (id == MetalMap)
            {
                fused.SetTexture(id, gloss);
            }
            else
            {
                fused.SetTexture(id, null);
            }
        }

        // White tint leaves the carving's colours unshifted.
        if (fused.HasProperty(TintId))
        {
            fused.SetColor(TintId, Color.white);
        }

        // With a metallic map, metallic and smoothness both go to 1; without one the surface is
        // non-metallic with smoothness 0.25.
        if (fused.HasProperty(Metallic))
        {
            fused.SetFloat(Metallic, gloss != null ? 1f : 0f);
        }

        if (fused.HasProperty(Gloss))
        {
            fused.SetFloat(Gloss, gloss != null ? 1f : 0.25f);
        }

        // Emission is set only when the shader has that property: glowing parts enable _EMISSION
        // and get white scaled by FxCalm.Glow, others get black.
        if (fused.HasProperty(LegendLit.Emission))
        {
            if (glow)
            {
                fused.EnableKeyword("_EMISSION");
                fused.SetColor(LegendLit.Emission, Color.white * FxCalm.Glow(glowStrength));
            }
            else
            {
                fused.SetColor(LegendLit.Emission, Color.black);
            }
        }

        return fused;
    }
}
