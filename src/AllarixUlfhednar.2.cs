/*
 * Dresses a legend's armour prefabs in a wolf-warrior look and runs that gear's powers for the
 * local player. Dress drops the piece's own set and resistance data, dyes copies of its materials,
 * seats pauldrons, a back piece, bone parts and a helm crest, and stores each crest template in
 * Crests under the prefab's name hash, which the VisEquipment patch then builds onto the shown
 * helmet. The powers keep static state: marked foes in Sights, the fury kill count and loaded
 * shots, counted allies and the mantle's low-health flag. Tick must keep being called to expire
 * and prune that state, while the Harmony patches read and reset it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
/// <summary>
/// Holds every patch and all shared state as statics, so one copy serves the whole session and
/// nothing here is per player except what the dictionaries key.
/// </summary>
[HarmonyPatch]
internal static class AllarixUlfhednar
{
    internal const string ArtPrefix = "MP_AllarixUlfhednar_";
    internal const string ModelPrefix = "MP_LegendModel_AllarixUlfhednar_";
    private const string Ours = "MP_Ulfhednar";
    private const int MostGhosted = 8;
    /// <summary>
    /// Remap halves a texture's width and height together until both are at most this, so 4096 by
    /// 2048 becomes 2048 by 1024 and then 1024 by 512.
    /// </summary>
    private const int MostTexture = 1024;
    private const float AlliesEvery = 0.5f;
    /// <summary>
    /// Seconds between Prune runs in Tick.
    /// </summary>
    private const float PruneEvery = 20f;
    /// <summary>
    /// Health margin above the mantle's threshold that re-arms it: with a threshold of 0.3 it fires
    /// under 0.3 and can fire again only after health has climbed back to 0.35.
    /// </summary>
    private const float MantleBack = 0.05f;
    /// <summary>
    /// Cached property id, passed to MaterialMan to light a marked foe's emission and to reset it
    /// again.
    /// </summary>
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Chest and legs slot properties of the body-paint material, walked in the same order by Paint
    /// and Skin; the bump and metal arrays pair with them.
    /// </summary>
    private static readonly string[] BodyTextures = { "_ChestTex", "_LegsTex" };
    private static readonly string[] BodyBumps = { "_ChestBumpMap", "_LegsBumpMap" };
    private static readonly string[] BodyMetals = { "_ChestMetal", "_LegsMetal" };
    /// <summary>
    /// Accessors into the private helmet fields of VisEquipment; Crown does nothing when either one
    /// is null.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
        SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
    /// <summary>
    /// Lets Stride find the character an SEMan belongs to, so only the local player's speed is
    /// changed.
    /// </summary>
    private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
        SafeAccess.FieldRef<SEMan, Character>("m_character");

    // The game's own textures the piece's artwork may replace, when the wear names none of its own.
    private static readonly HashSet<string> PaintedFrom = new HashSet<string>(StringComparer.Ordinal)
    {
        "FenringArmor_d", "SilverArmourChest_d", "WolfCape_d",
    };

    /// <summary>
    /// File names of the legendaries bundle's assets, without extension and compared
    /// case-insensitively, filled on the first Art call that reaches that bundle and reused
    /// afterwards.
    /// </summary>
    private static HashSet<string> _art;
    /// <summary>
    /// Set once Shader.Find fails, so later Ghost calls return null without searching again.
    /// </summary>
    private static bool _ghostMissing;
    /// <summary>
    /// Limits the crest failure warning to one log line.
    /// </summary>
    private static bool _warned;

    /// <summary>
    /// Every power scales by this: 0 for a null item, otherwise the item's growth clamped into
    /// 0..1.
    /// </summary>
    internal static float Growth(ItemDrop.ItemData item)
    {
        return item == null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));
    }

    // How ripe a piece is on what it was fed, in 0..1.
    internal static float Shown(ItemDrop.ItemData item, Legend legend)
    {
        return item != null && legend != null
            ? LegendGrowth.Ripe(legend, LegendGrowth.Fed(item)) / 100f
            : 0f;
    }

    // The current language's word for a damage type, taken from its own table.
    internal static string Element(HitData.DamageType kind)
    {
        // The key is built from the enum name, so Fire asks for "$inventory_fire"; without a
        // Localization instance the bare enum name is used, and either result is lowercased.
        var key = "$inventory_" + kind.ToString().ToLowerInvariant();
        return (Localization.instance != null ? Localization.instance.Localize(key) : kind.ToString())
            .ToLowerInvariant();
    }

    // A legend's rule under a key, when it is of the asked kind.
    private static T State<T>(Legend legend, string key) where T : class
    {
        return legend != null && legend.Classes.TryGetValue(key, out var value) ? value as T : null;
    }

    /// <summary>
    /// Returns the first worn item whose legend holds a rule of type T under key and whose waking
    /// opens the given role, with rule set from that item; the order of WornCached decides when
    /// several qualify, and null with a null rule means none does.
    /// </summary>
    private static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
    {
        rule = null;
        if (player == null) return null;
        foreach (var worn in LegendGrowth.WornCached(player))
        {
            var perk = State<T>(SupporterLegendaries.Of(worn), key);
            if (perk != null && LegendWaking.Opens(worn, role)) { rule = perk; return worn; }
        }
        return null;
    }

    /// <summary>
    /// A set power: the first worn piece that carries the key and opens the role fixes the set
    /// name, pieces of other sets are skipped, and the result is true only when the matching count
    /// reaches rule.Pieces.
    /// </summary>
    private static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
        where T : UlfhednarSetPower
    {
        rule = null;
        growth = 0f;
        if (player == null) return false;
        var pieces = 0;
        var total = 0f;
        foreach (var worn in LegendGrowth.WornCached(player))
        {
            var perk = State<T>(SupporterLegendaries.Of(worn), key);
            if (perk == null) continue;
            // Compared only once rule is set, so the first opened piece decides which set is
            // counted.
            if (rule != null && !string.Equals(perk.Set, rule.Set, StringComparison.Ordinal)) continue;
            if (!LegendWaking.Opens(worn, role)) continue;
            rule = rule ?? perk;
            pieces++;
            total += Growth(worn);
        }
        // When rule is non-null at least one piece was counted, so the division below never
        // divides by zero.
        if (rule == null || pieces < rule.Pieces) return false;
        // Growth is the mean over the counted pieces: three pieces at 0.2, 0.5 and 0.8 give 0.5.
        growth = total / pieces;
        return true;
    }

    /// <summary>
    /// Counts the local player's worn pieces carrying key with the given set name, without the
    /// waking check that Set applies; 0 with no local player.
    /// </summary>
    internal static int WornOf(string key, string set)
    {
        var player = Player.m_localPlayer;
        if (player == null) return 0;
        var n = 0;
        foreach (var worn in LegendGrowth.WornCached(player))
        {
            var perk = State<UlfhednarSetPower>(SupporterLegendaries.Of(worn), key);
            if (perk != null && string.Equals(perk.Set, set, StringComparison.Ordinal)) n++;
        }
        return n;
    }

    internal static void Uncrest(string prefab)
    {
        // Removing the template by the prefab name's hash makes Crown stop putting a crest on that
        // helmet from its next change on.
        if (!string.IsNullOrEmpty(prefab)) Crests.Remove(prefab.GetStableHashCode());
    }

    // Dresses a legend's armour piece up, returning what it did as text to add, or "" for nothing.
    internal static string Dress(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
        UlfhednarWear wear)
    {
        if (prefab == null || shared == null || wear == null) return "";
        // The piece's own resistances, set bonus and equip effect are cleared; its resistance is
        // given back through Hardened when the wear asks for it.
        shared.m_damageModifiers = new List<HitData.DamageModPair>();
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;
        // Crown looks crests up by the hash VisEquipment keeps for the shown helmet, so the key
        // here is the stable hash of the prefab name.
        var hash = prefab.name.GetStableHashCode();
        // Clearing the old crest and the seats of an earlier dressing first means dressing the
        // same prefab twice does not stack parts.
        Crests.Remove(hash);
        Unseat(prefab);
        // With effects turned off the stats are still cleared above, but no material or model is
        // touched.
        if (LegendFx.Blind) return ", worn armour of the " + wear.Part + " with its looks left to the players";
        try
        {
            var dyed = Paint(prefab, wear);
            var skinned = Skin(shared, wear);
            var did = ", worn armour of the " + wear.Part + " with " + dyed + " material(s) dyed black and red" +
                      (skinned ? " and its body paint dyed" : "");
            if (wear.Pauldrons) did += ", " + Pauldrons(prefab, wear) + " wolf pauldron(s) on the shoulders";
            if (wear.Back && BackPiece(prefab, wear) != null) did += ", and a piece tied at the back";
            if (wear.Parts.Count > 0)
                did += ", " + BoneParts(prefab, wear) + " of " + wear.Parts.Count + " piece(s) on their bones";
            if (wear.Crest)
            {
                var template = Crest(prefab, wear);
                if (template != null)
                {
                    Crests[hash] = template;
                    did += ", and a wolf crest on the helm";
                }
            }
            // A Shade below 1 tones down the prefab's renderers, the body-paint material and the
            // crest template; the returned counts are summed for the text.
            if (wear.Shade < 1f)
            {
                var calmed = ArmourShade.Calm(prefab, wear.Shade, wear.ShadeTop)
                           + ArmourShade.Calm(shared.m_armorMaterial, wear.Shade, wear.ShadeTop);
                if (Crests.TryGetValue(hash, out var sewn) && sewn != null)
                    calmed += ArmourShade.Calm(sewn, wear.Shade, wear.ShadeTop);
                did += ", " + calmed + " bright paint(s) toned down for daylight";
            }
            return did;
        }
        catch (Exception ex)
        {
            // On any failure the catch logs the prefab and its base and returns the plain wear
            // text instead of the dyed one.
            Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " could not be dyed, so it keeps " +
                                  "the look of " + legend.Base + ". " + ex.Message);
            return ", worn armour of the " + wear.Part + " in its own colours";
        }
    }

    private static void Unseat(GameObject prefab)
    {
        // Children are gathered first and destroyed afterwards, because destroying them while
        // walking the transform would change the set being walked.
        var leftover = new List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            if (child.name == "attach_LeftShoulder" || child.name == "attach_RightShoulder" ||
                child.name == "attach_Spine" || child.name.StartsWith(Ours, StringComparison.Ordinal) ||
                child.GetComponent<BoneSeat>() != null)
                leftover.Add(child.gameObject);
        }
        // DestroyImmediate gets rid of the old shoulder, spine and crest seats before Dress adds
        // new ones with the same names in the same call.
        foreach (var bit in leftover) UnityEngine.Object.DestroyImmediate(bit);
    }

    // The name a material has without Unity's " (Instance)" and our own suffixes.
    private static string Strip(string name)
    {
        // Suffixes are stripped repeatedly in order, so "Cape_Legend_Ulfhednar (Instance)" loses "
        // (Instance)", then "_Ulfhednar", then "_Legend", leaving "Cape".
        var clean = (name ?? "").Replace(" (Instance)", "");
        foreach (var suffix in new[] { "_Ulfhednar", "_Legend" })
            while (clean.EndsWith(suffix, StringComparison.Ordinal))
                clean = clean.Substring(0, clean.Length - suffix.Length);
        return clean;
    }

    // Swaps the piece's own artwork in, then paints whatever is left in black and red.
    private static int Paint(GameObject prefab, UlfhednarWear wear)
    {
        // Art names join the wear's art prefix, its part and a suffix; the metal map falls back to
        // one shared by the whole set.
        var albedo = Art<Texture2D>(wear, wear.Art + wear.Part + "_Albedo");
        var glow = Art<Texture2D>(wear, wear.Art + wear.Part + "_Emission");
        var metal = Art<Texture2D>(wear, wear.Art + wear.Part + "_Metal")
                    ?? Art<Texture2D>(wear, wear.Art + "Armor_Metal");
        var bump = Art<Texture2D>(wear, wear.Art + wear.Part + "_Normal");
        // Body paint art is only looked up when the wear asks for it on its parts.
        var skin = wear.SkinParts ? Art<Texture2D>(wear, wear.Art + wear.Part + "_Body") : null;
        var dyed = 0;
        // Inactive children are included, and particle, trail and line renderers are left alone.
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer || renderer is TrailRenderer ||
                renderer is LineRenderer || renderer.sharedMaterials == null) continue;
            // sharedMaterials hands back an array, so slots are edited in it and the whole array
            // is written back after the loop.
            var wearable = renderer.sharedMaterials;
            for (var i = 0; i < wearable.Length; i++)
            {
                if (wearable[i] == null) continue;
                // A copy made by an earlier dressing is traced back to the game's material it came from.
                if (Undyed.TryGetValue(wearable[i], out var first) && first != null) wearable[i] = first;
                // Cloth is picked by the base material name, so a copy from an earlier dressing
                // still matches.
                var cloth = wear.ClothMaterials.Contains(Strip(wearable[i].name));
                // Each slot gets a fresh copy, even when two slots share a material, and Undyed
                // remembers where every copy came from.
                var own = new Material(wearable[i]);
                own.name = Strip(wearable[i].name) + "_Ulfhednar";
                Undyed[own] = wearable[i];
                Dye(own, wear, cloth, albedo, glow);
                if (skin != null)
                    foreach (var property in BodyTextures)
                    {
                        var body = own.HasProperty(property) ? own.GetTexture(property) : null;
                        // The empty body texture the game uses when a piece paints nothing stays
                        // as it is.
                        if (body != null && body.name != "player_armor_none") own.SetTexture(property, skin);
                    }
                // The metal map is only used where the swapped-in albedo is in place and the
                // material is not cloth; the normal map below needs the albedo but allows cloth.
                if (metal != null && albedo != null && !cloth && own.HasProperty("_MetallicGlossMap") &&
                    own.HasProperty("_MainTex") && own.GetTexture("_MainTex") == albedo)
                    own.SetTexture("_MetallicGlossMap", metal);
                if (bump != null && albedo != null && own.HasProperty("_BumpMap") && own.HasProperty("_MainTex") &&
                    own.GetTexture("_MainTex") == albedo)
                    own.SetTexture("_BumpMap", bump);
                wearable[i] = own;
                dyed++;
            }
            renderer.sharedMaterials = wearable;
        }
        return dyed;
    }

    private static void Dye(Material own, UlfhednarWear wear, bool cloth, Texture2D albedo, Texture2D glow)
    {
        // Either swaps the wear's albedo in or remaps the material's own texture, then sets tint,
        // emission and gloss on the copy.
        var source = own.HasProperty("_MainTex") ? own.GetTexture("_MainTex") : null;
        Texture2D derived = null;
        // The wear's own list of paintable textures is used when it names any, otherwise the game
        // textures above.
        ICollection<string> trim = wear.PaintedFrom.Count > 0 ? wear.PaintedFrom : (ICollection<string>)PaintedFrom;
        // Artwork only replaces a main texture named in that list; anything else drops both albedo
        // and glow and is remapped instead.
        if (albedo != null && (source == null || !trim.Contains(source.name)))
        {
            albedo = null;
            glow = null;
        }
        if (albedo != null && own.HasProperty("_MainTex"))
            own.SetTexture("_MainTex", albedo);
        else if (source != null)
            own.SetTexture("_MainTex", Remap(source, wear, cloth, out derived));
        var lift = cloth ? wear.Cloth : wear.Dark;
        if (own.HasProperty("_Color"))
        {
            var set = own.GetColor("_Color");
            // With no texture of any kind the flat colour carries the palette; otherwise the
            // colour is white so the texture shows as painted, and the material's alpha is kept.
            var tone = source == null && albedo == null ? lift : Color.white;
            own.SetColor("_Color", new Color(tone.r, tone.g, tone.b, set.a));
        }
        if (own.HasProperty("_MetalColor")) own.SetColor("_MetalColor", Color.white);
        var veins = albedo != null ? glow : derived;
        // Cloth never glows: emission is lit only for non-cloth materials with a mask, and blacked
        // out everywhere else that has an emission colour.
        if (veins != null && !cloth && own.HasProperty("_EmissionMap") && own.HasProperty("_EmissionColor"))
        {
            own.SetTexture("_EmissionMap", veins);
            own.EnableKeyword("_EMISSION");
            own.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            own.SetColor("_EmissionColor", wear.Accent * wear.Glow);
        }
        else if (own.HasProperty("_EmissionColor"))
            own.SetColor("_EmissionColor", Color.black);
        // A negative Gloss leaves the material's smoothness as it was.
        if (wear.Gloss >= 0f && !cloth) Smooth(own, wear.Gloss);
        // NoBaseGlow runs last, so it turns off emission even where the block above lit it.
        if (wear.NoBaseGlow && !cloth)
        {
            if (own.HasProperty("_EmissionMap")) own.SetTexture("_EmissionMap", null);
            if (own.HasProperty("_EmissionColor")) own.SetColor("_EmissionColor", Color.black);
            own.DisableKeyword("_EMISSION");
            own.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }
    }

    // Dyes the body paint the piece draws on the player's chest and legs.
    private static bool Skin(ItemDrop.ItemData.SharedData shared, UlfhednarWear wear)
    {
        // The shared body-paint material is copied, never edited in place, and is only replaced
        // when at least one chest or legs texture was changed.
        var own = shared.m_armorMaterial;
        if (own == null) return false;
        var body = Art<Texture2D>(wear, wear.Art + wear.Part + "_Body");
        var skin = new Material(own);
        skin.name = Strip(own.name) + "_Ulfhednar";
        var dyed = false;
        foreach (var property in BodyTextures)
        {
            if (!skin.HasProperty(property)) continue;
            var current = skin.GetTexture(property);
            if (current == null) continue;
            Plugin.Detail("Supporter legendaries: the " + wear.Part + " paints the body with " + current.name +
                          " (" + property + "), " + current.width + " by " + current.height + ".");
            // The part's body art is used when present, otherwise the current texture is remapped
            // as non-cloth with its glow mask thrown away.
            skin.SetTexture(property, body != null ? body : Remap(current, wear, false, out _));
            dyed = true;
        }
        // Body normal and metal art are only looked up when body art exists, and they only fill
        // slots that already hold a texture.
        var bump = body != null ? Art<Texture2D>(wear, wear.Art + wear.Part + "_BodyNormal") : null;
        var metal = body != null ? Art<Texture2D>(wear, wear.Art + wear.Part + "_BodyMetal") : null;
        foreach (var property in BodyBumps)
            if (bump != null && skin.HasProperty(property) && skin.GetTexture(property) != null)
                skin.SetTexture(property, bump);
        foreach (var property in BodyMetals)
            if (metal != null && skin.HasProperty(property) && skin.GetTexture(property) != null)
                skin.SetTexture(property, metal);
        if (dyed && wear.Gloss >= 0f) Smooth(skin, wear.Gloss);
        if (dyed) shared.m_armorMaterial = skin;
        return dyed;
    }

    private static void Smooth(Material own, float gloss)
    {
        // Whichever of these gloss properties the shader has is set to the same value.
        foreach (var property in new[] { "_Glossiness", "_MetalGloss", "_GlossMapScale" })
            if (own.HasProperty(property)) own.SetFloat(property, gloss);
    }

    // Dyes a texture into the palette by its brightness: dark parts to the dark colour, bright ones to the
    // accent, which also make the glow mask. Cloth takes the cloth colour only and has no glow.
    private static Texture2D Remap(Texture source, UlfhednarWear wear, bool cloth, out Texture2D mask)
    {
        mask = null;
        // The cache key joins the source texture's instance id, the cloth flag and the three
        // palette colours, so the same texture dyed in another palette or as cloth is made anew.
        var key = source.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "|" + cloth + "|" + wear.Dark +
                  "|" + wear.Accent + "|" + wear.Cloth;
        if (Dyed.TryGetValue(key, out var hit) && hit != null)
        {
            // A cached hit brings back its mask from the glow key, and the mask stays null when
            // that texture had no glow.
            Dyed.TryGetValue(key + "|glow", out mask);
            return hit;
        }
        var w = source.width;
        var h = source.height;
        while (w > MostTexture || h > MostTexture) { w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2); }
        var saved = RenderTexture.active;
        // The source is drawn into a temporary sRGB render target and read back from there, so its
        // pixels can be read without the source needing to be readable.
        var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            var grab = new Texture2D(w, h, TextureFormat.RGBA32, false);
            grab.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
            var pixels = grab.GetPixels32();
            UnityEngine.Object.Destroy(grab);
            var lit = cloth ? null : new Color32[pixels.Length];
            var live = false;
            for (var i = 0; i < pixels.Length; i++)
            {
                var was = pixels[i];
                // Luminance weights of 0.3, 0.59 and 0.11 on 0..255 channels give lum in 0..1.
                var lum = (was.r * 0.3f + was.g * 0.59f + was.b * 0.11f) / 255f;
                Color tint;
                if (cloth)
                {
                    // Cloth runs from 0.3 of the cloth colour at black to 1.25 at white, clamped
                    // to 1 per channel when written.
                    tint = wear.Cloth * (0.3f + 0.95f * lum);
                }
                else
                {
                    // Heat is 0 up to lum 0.52 and 1 from 0.8 on, smoothed in between: at lum 0.66
                    // InverseLerp gives 0.5, SmoothStep keeps 0.5, and the glow byte is 128.
                    var hot = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.52f, 0.8f, lum));
                    // At that lum 0.66 the dark colour is scaled by 1.342 and the accent by 0.946,
                    // and the two are blended halfway.
                    tint = Color.Lerp(wear.Dark * (0.55f + 1.2f * lum), wear.Accent * (0.55f + 0.6f * lum), hot);
                    var glow = (byte)Mathf.RoundToInt(hot * 255f);
                    lit[i] = new Color32(glow, glow, glow, 255);
                    // A mask is kept only if some pixel's glow passes 8 of 255, about heat 0.033;
                    // otherwise the texture has no glow.
                    live |= glow > 8;
                }
                // Only colour is replaced; the original alpha of each pixel is kept.
                pixels[i] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(tint.r) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.g) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.b) * 255f), was.a);
            }
            hit = new Texture2D(w, h, TextureFormat.RGBA32, true);
            hit.name = source.name + "_Ulfhednar";
            hit.SetPixels32(pixels);
            // Mipmaps are built and the pixel copy on the CPU side is released, so these textures
            // cannot be read again later.
            hit.Apply(true, true);
            Dyed[key] = hit;
            if (live)
            {
                mask = new Texture2D(w, h, TextureFormat.RGBA32, true);
                mask.name = source.name + "_UlfhednarGlow";
                mask.SetPixels32(lit);
                mask.Apply(true, true);
                Dyed[key + "|glow"] = mask;
            }
            return hit;
        }
        finally
        {
            // The previously active render target is restored and the temporary one released even
            // when reading back fails.
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    // An artwork by name: a swapped-in model first, then the wear's vault bundle, or the legendaries bundle.
    private static T Art<T>(UlfhednarWear wear, string name) where T : UnityEngine.Object
    {
        // GameObject requests first look in the models swapped in by SupporterLegendaries.
        if (typeof(T) == typeof(GameObject) && SupporterLegendaries.Swapped.Count > 0 && name != null &&
            SupporterLegendaries.Swapped.TryGetValue(name, out var redone) && redone != null)
            return redone as T;
        // A wear from a vault bundle is served only from that bundle, without falling back to the
        // legendaries bundle.
        if (wear != null && VaultPack.IsVaultBundle(wear.Bundle))
            return VaultPack.Asset<T>(wear.Bundle, name);
        var bundle = Bundles.Open("cysara_legendaries.bundle");
        if (bundle == null) return null;
        if (_art == null)
        {
            _art = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in bundle.GetAllAssetNames())
                _art.Add(Path.GetFileNameWithoutExtension(asset));
        }
        // Names missing from the bundle return null without a load attempt; a load that throws is
        // logged in detail and also gives null.
        if (!_art.Contains(name)) return null;
        try { return bundle.LoadAsset<T>(name); }
        catch (Exception ex)
        {
            Plugin.Detail("Supporter legendaries: " + name + " is in the legendaries bundle but would not load (" +
                          ex.Message + ").");
            return null;
        }
    }

    private static int LayerOf(GameObject prefab)
    {
        // The layer the armour's skin draws on, or the prefab's own where it has none.
        var player = prefab.transform.Find("attach_skin");
        return player != null ? player.gameObject.layer : prefab.layer;
    }

    private static int Pauldrons(GameObject prefab, UlfhednarWear wear)
    {
        var made = 0;
        var layer = LayerOf(prefab);
        // Side runs -1 for the left shoulder and then 1 for the right.
        for (var side = -1; side <= 1; side += 2)
        {
            var bone = side < 0 ? "LeftShoulder" : "RightShoulder";
            var seat = new GameObject("attach_" + bone);
            // Seats are made inactive and stay so here; their UlfhednarSeat pose takes lift,
            // reach, forward offset, side and turn from the wear.
            seat.SetActive(false);
            seat.transform.SetParent(prefab.transform, false);
            seat.transform.localPosition = Vector3.zero;
            seat.transform.localRotation = Quaternion.identity;
            seat.transform.localScale = Vector3.one;
            var pose = seat.AddComponent<UlfhednarSeat>();
            pose.Lift = wear.Lift;
            pose.Out = wear.Out;
            pose.Ahead = wear.Ahead;
            pose.Side = side;
            pose.Turn = wear.Turn;
            var eevee = Model(wear, side < 0 ? "PauldronL" : "PauldronR", wear.Accent, wear.Size);
            // Without a model for the side the empty seat is destroyed at once, so no bare attach
            // point is left on the prefab.
            if (eevee == null) { UnityEngine.Object.DestroyImmediate(seat); continue; }
            eevee.transform.SetParent(seat.transform, false);
            Layer(seat, layer);
            made++;
        }
        return made;
    }

    // The wear's own parts, each seated on the bone it names.
    private static int BoneParts(GameObject prefab, UlfhednarWear wear)
    {
        // Each entry pairs a model name with the bone its seat is named after; the BoneSeat marker
        // lets Unseat find these seats again.
        var made = 0;
        var layer = LayerOf(prefab);
        foreach (var part in wear.Parts)
        {
            var model = Art<GameObject>(wear, wear.Models + part.Key);
            if (model == null)
            {
                // A missing model is warned about and skipped, so the returned count can be lower
                // than the number of parts.
                Plugin.Log.LogWarning("Supporter legendaries: " + wear.Models + part.Key + " is not in " + wear.Bundle +
                                      ", so it is left off.");
                continue;
            }
            var seat = new GameObject("attach_" + part.Value);
            seat.SetActive(false);
            seat.transform.SetParent(prefab.transform, false);
            seat.AddComponent<BoneSeat>();
            var eevee = UnityEngine.Object.Instantiate(model, seat.transform, false);
            eevee.name = wear.Models + part.Key;
            eevee.transform.localPosition = Vector3.zero;
            eevee.transform.localRotation = Quaternion.identity;
            eevee.SetActive(true);
            Layer(seat, layer);
            made++;
        }
        return made;
    }

    private static GameObject BackPiece(GameObject prefab, UlfhednarWear wear)
    {
        // The back seat poses with the head flag, no side or turn, and its model is tinted in the
        // dark colour.
        var seat = new GameObject("attach_Spine");
        seat.SetActive(false);
        seat.transform.SetParent(prefab.transform, false);
        var pose = seat.AddComponent<UlfhednarSeat>();
        pose.Lift = wear.BackLift;
        pose.Out = 0f;
        pose.Ahead = wear.BackAhead;
        pose.Side = 0f;
        pose.Turn = Vector3.zero;
        pose.Head = true;
        var model = Model(wear, wear.BackPart, wear.Dark, wear.Size);
        if (model == null) { UnityEngine.Object.DestroyImmediate(seat); return null; }
        model.transform.SetParent(seat.transform, false);
        Layer(seat, LayerOf(prefab));
        return seat;
    }

    /// <summary>
    /// Name that marks a helm-parts holder, so HelmParts can recognise and replace one it stored
    /// earlier.
    /// </summary>
    internal const string HelmPartsName = "MP_UlfhednarHelmParts";

    // Hangs a helm's own parts under its wolf crest, or keeps them as the helm's crest where it has none.
    internal static void HelmParts(GameObject prefab, GameObject holder)
    {
        // Dress clears this key when it starts, so a holder given before Dress is lost, while one
        // given after hangs under the new crest.
        if (prefab == null) return;
        var hash = prefab.name.GetStableHashCode();
        // A null entry or an earlier holder is dropped first, so calling this again replaces the
        // holder rather than nesting it.
        if (Crests.TryGetValue(hash, out var template) && (template == null || template.name == HelmPartsName))
            Crests.Remove(hash);
        if (holder == null) return;
        // With a wolf crest present the holder goes under it and shows with it; otherwise the
        // holder itself becomes the template Crown builds.
        if (Crests.TryGetValue(hash, out var sewn) && sewn != null)
        {
            holder.transform.SetParent(sewn.transform, false);
            holder.SetActive(true);
        }
        else
            Crests[hash] = holder;
    }

    private static GameObject Crest(GameObject prefab, UlfhednarWear wear)
    {
        // Starts with the class prefix, so crest copies made from this template are swept by
        // Uncrown.
        var seat = new GameObject("MP_UlfhednarCrest");
        seat.SetActive(false);
        seat.transform.SetParent(prefab.transform, false);
        GameObject model;
        if (wear.CrestOnBone)
        {
            seat.AddComponent<BoneSeat>();
            var crown = Art<GameObject>(wear, wear.Models + wear.CrestPart);
            if (crown == null) { UnityEngine.Object.DestroyImmediate(seat); return null; }
            model = UnityEngine.Object.Instantiate(crown, seat.transform, false);
            model.name = wear.Models + wear.CrestPart;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.SetActive(true);
            Layer(seat, LayerOf(prefab));
            return seat;
        }
        var pose = seat.AddComponent<UlfhednarSeat>();
        pose.Lift = wear.Lift;
        pose.Out = 0f;
        pose.Ahead = wear.Ahead;
        pose.Side = 0f;
        pose.Turn = wear.Turn;
        pose.Head = true;
        model = Model(wear, wear.CrestPart, wear.Dark, wear.Size);
        if (model == null) { UnityEngine.Object.DestroyImmediate(seat); return null; }
        model.transform.SetParent(seat.transform, false);
        Layer(seat, LayerOf(prefab));
        return seat;
    }

    private static void Layer(GameObject made, int layer)
    {
        // Every descendant, inactive ones included, is moved to the layer so the added parts draw
        // like the armour.
        foreach (var child in made.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer;
    }

    // A piece's own model from the bundle, or a scaled copy of the largest mesh of a game prefab, tinted.
    private static GameObject Model(UlfhednarWear wear, string part, Color tone, float size)
    {
        // A bundle model is returned unparented and active, and the caller parents it under its
        // seat.
        var carved = Art<GameObject>(wear, wear.Models + part);
        if (carved != null)
        {
            var copy = UnityEngine.Object.Instantiate(carved);
            copy.name = wear.Models + part;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            return copy;
        }
        var stand = PrefabManager.Instance.GetPrefab(wear.StandIn);
        MeshFilter mesh = null;
        var mass = 0f;
        if (stand != null)
            foreach (var filter in stand.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null ||
                    filter.GetComponent<MeshRenderer>() == null) continue;
                var size3 = filter.sharedMesh.bounds.size;
                var weight = size3.x * size3.y * size3.z;
                if (weight <= mass) continue;
                mass = weight;
                mesh = filter;
            }
        if (mesh == null)
        {
            Plugin.Log.LogWarning("Supporter legendaries: the game has no " + wear.StandIn + " to carve a stand in " +
                                  part + " from, so it is left off.");
            return null;
        }
        var own = new GameObject("MP_UlfhednarStandIn_" + part);
        var body = new GameObject("model");
        body.transform.SetParent(own.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
        var renderer = body.AddComponent<MeshRenderer>();
        var sources = mesh.GetComponent<MeshRenderer>().sharedMaterials;
        var made = new Material[sources.Length];
        for (var m = 0; m < sources.Length; m++)
        {
            // Null material slots stay null in the copy; the others are tinted in tone with
            // emission turned off.
            if (sources[m] == null) continue;
            made[m] = new Material(sources[m]);
            made[m].name = Strip(sources[m].name) + "_Ulfhednar";
            if (made[m].HasProperty("_Color")) made[m].SetColor("_Color", tone);
            if (made[m].HasProperty("_MetalColor")) made[m].SetColor("_MetalColor", tone);
            if (made[m].HasProperty("_EmissionColor")) made[m].SetColor("_EmissionColor", Color.black);
        }
        renderer.sharedMaterials = made;
        var bounds = mesh.sharedMesh.bounds;
        // The mesh is scaled so its longest side equals size and shifted so its centre sits on the
        // seat: bounds 2 by 0.5 by 1 centred at (0,1,0) with size 0.4 give scale 0.2 and position
        // (0,-0.2,0).
        var longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // A mesh of under 0.001 on its longest side keeps scale 1.
        var scale = longest > 0.001f ? size / longest : 1f;
        body.transform.localScale = Vector3.one * scale;
        body.transform.localPosition = -bounds.center * scale;
        return own;
    }

    // Hung on the helm under the enchanted prefab, and set to show or hide along with it.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    private static void Crown(VisEquipment __instance)
    {
        // Runs after each visual update, and returns at once unless the helmet, its hash or its
        // crest template changed since the last record for this VisEquipment.
        if (__instance == null || HelmetShown == null || HelmetHash == null) return;
        var helmet = HelmetShown(__instance);
        if (helmet == null) helmet = null; // A destroyed one becomes a real null
        // Without a helmet the hash is 0, so a bare head never finds a template.
        var hash = helmet != null ? HelmetHash(__instance) : 0;
        GameObject template = null;
        if (helmet != null && Crests.TryGetValue(hash, out var mine) && mine != null) template = mine;
        Seen.TryGetValue(__instance, out var crested);
        if (crested == null)
        {
            // A VisEquipment with no record and nothing to show is left untouched and no record is
            // made.
            if (template == null) return;
        }
        else if (ReferenceEquals(crested.Helmet, helmet) && crested.Hash == hash &&
                 ReferenceEquals(crested.Template, template)) return;
        try
        {
            Uncrown(__instance, crested); // our one by its reference, or any it left behind
            // The record is dropped when there is nothing to show or no helmet attach point.
            if (helmet == null || template == null || __instance.m_helmet == null) { Seen.Remove(__instance); return; }
            if (crested == null)
            {
                crested = new Crested();
                Seen[__instance] = crested;
            }
            crested.Helmet = helmet;
            crested.Hash = hash;
            crested.Template = template;
            // The crest is cleared before instantiating, so a throw leaves no stale reference for
            // the next Uncrown.
            crested.Crest = null;
            // The copy goes under the helmet attach point rather than the helmet item, and
            // remembers the helmet it belongs to through CrestTie.
            var own = UnityEngine.Object.Instantiate(template, __instance.m_helmet, false);
            crested.Crest = own;
            own.AddComponent<CrestTie>().Helm = helmet;
            own.name = template.name;
            own.transform.localPosition = Vector3.zero;
            own.transform.localRotation = Quaternion.identity;
            Layer(own, helmet.layer); // match the helm so it follows the same visibility
            own.SetActive(true);
        }
        catch (Exception ex)
        {
            // Later failures are silent; the helmet simply shows without a crest.
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("Supporter legendaries: the wolf crest could not be set on a helm, so that " +
                                  "helm shows without it. This is only logged once. " + ex.Message);
        }
    }

    private static void Uncrown(VisEquipment vis, Crested seen)
    {
        if (seen != null && seen.Crest != null)
        {
            // Hidden before Destroy, since Destroy only takes effect at the end of the frame and
            // the old crest would otherwise show for that frame.
            seen.Crest.SetActive(false);
            UnityEngine.Object.Destroy(seen.Crest);
        }
        if (seen != null) seen.Crest = null;
        var holder = vis != null ? vis.m_helmet : null;
        if (holder == null) return;
        // A list kept for reuse, filled and then destroyed from, since children cannot be
        // destroyed while the transform is walked.
        Leftover.Clear();
        foreach (Transform child in holder) // Anything of ours past a reload, or that lost its record
            if (child != null && child.name.StartsWith(Ours, StringComparison.Ordinal))
                Leftover.Add(child.gameObject);
        foreach (var left in Leftover) { left.SetActive(false); UnityEngine.Object.Destroy(left); }
        Leftover.Clear();
    }

    /// <summary>
    /// What Crown last built for one VisEquipment: the helmet instance and hash it saw, the
    /// template used and the crest copy made, compared to skip repeat work.
    /// </summary>
    private sealed class Crested
    {
        internal GameObject Helmet;
        internal int Hash;
        internal GameObject Template;
        internal GameObject Crest;
    }

    /// <summary>
    /// Crest templates by prefab name hash, filled by Dress and HelmParts and read by Crown.
    /// </summary>
    private static readonly Dictionary<int, GameObject> Crests = new Dictionary<int, GameObject>();
    /// <summary>
    /// Crown's records per VisEquipment; destroyed keys are removed by Prune.
    /// </summary>
    private static readonly Dictionary<VisEquipment, Crested> Seen =
        new Dictionary<VisEquipment, Crested>();
    /// <summary>
    /// Reused lists, so Prune and Uncrown do not allocate each time.
    /// </summary>
    private static readonly List<VisEquipment> Faded = new List<VisEquipment>(8);
    private static readonly List<GameObject> Leftover = new List<GameObject>(4);

    // Dyed textures by their source and palette, so each is made only once.
    private static readonly Dictionary<string, Texture2D> Dyed =
        new Dictionary<string, Texture2D>(StringComparer.Ordinal);

    // Each dyed material copy and the game's material it was copied from.
    private static readonly Dictionary<Material, Material> Undyed = new Dictionary<Material, Material>();

    // Wolf Sight's see-through-walls material, one per colour.
    private static readonly Dictionary<Color, Material> Ghosts = new Dictionary<Color, Material>();

    /// <summary>
    /// One marked foe: the time its mark runs out and the renderers that were given the ghost
    /// material, to take it off again.
    /// </summary>
    private sealed class Sight
    {
        internal float Until;
        internal readonly List<Renderer> Ghosted = new List<Renderer>(8);
    }

    /// <summary>
    /// Marked foes; Gone is a reused list for expiring them outside the dictionary loop.
    /// </summary>
    private static readonly Dictionary<Character, Sight> Sights = new Dictionary<Character, Sight>();
    private static readonly List<Character> Gone = new List<Character>(8);

    private static Material Ghost(Color tint)
    {
        // One material per exact colour, made on first request.
        if (Ghosts.TryGetValue(tint, out var made)) return made;
        if (_ghostMissing) return null;
        var shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            _ghostMissing = true;
            Plugin.Log.LogInfo("Supporter legendaries: Wolf Sight has no shader that draws through walls here, " +
                               "so marked foes only glow.");
            return null;
        }
        made = new Material(shader);
        made.name = "MP_UlfhednarSight";
        // Additive blending with culling off, no depth writes and a depth test that always passes,
        // so the tint draws through walls on top of everything.
        made.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        made.SetInt("_DstBlend", (int)BlendMode.One);
        made.SetInt("_Cull", (int)CullMode.Off);
        made.SetInt("_ZWrite", 0);
        made.SetInt("_ZTest", (int)CompareFunction.Always);
        made.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 0.35f));
        // Queue 3500 sits after the usual transparent range of 3000, so the ghost draws after most
        // scene geometry.
        made.renderQueue = 3500;
        Ghosts[tint] = made;
        return made;
    }

    internal static void Mark(Player player, Character who, WolfSight rule, ItemDrop.ItemData item)
    {
        var grown = Growth(item);
        // Foes beyond the grown range are not marked at all.
        if (Vector3.Distance(player.transform.position, who.transform.position) > rule.RangeOf(grown)) return;
        if (!Sights.TryGetValue(who, out var sight))
        {
            var cap = rule.MostOf(grown);
            // A new mark when the cap is reached evicts the mark that runs out soonest; with a cap
            // of 3 and three marks, a fourth foe replaces the one nearest expiry.
            if (Sights.Count >= cap) Oldest();
            sight = new Sight();
            Sights[who] = sight;
            Glow(who, sight, rule);
        }
        // Each hit, new or repeated, restarts the mark's full duration from now.
        sight.Until = Time.time + rule.LastsOf(grown);
        var fx = LegendFx.Steady(rule.Look, who.GetCenterPoint(), Quaternion.identity, 0.8f, 2f, FxNear.Push);
        if (fx != null) LegendKit.Drench(fx, rule.Tint, rule.Glow);
    }

    // The foe's own renderers, lit on their emission and overdrawn with the ghost material on top of
    // theirs, which holds the model's own textures intact.
    private static void Glow(Character who, Sight sight, WolfSight rule)
    {
        // With effects off the mark still counts and expires, but the foe is not tinted.
        if (LegendFx.Blind) return;
        if (MaterialMan.instance != null)
            MaterialMan.instance.SetValue(who.gameObject, EmissionId, rule.Tint * rule.Glow);
        var ghost = Ghost(rule.Tint);
        if (ghost == null) return;
        foreach (var renderer in who.GetComponentsInChildren<Renderer>())
        {
            // At most 8 renderers per foe get the extra material.
            if (sight.Ghosted.Count >= 8) break;
            if (renderer == null || !(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
            if (!renderer.enabled) continue;
            var kept = renderer.sharedMaterials;
            var layered = new Material[kept.Length + 1];
            Array.Copy(kept, layered, kept.Length);
            // An extra material beyond the mesh's submeshes makes Unity draw the last submesh
            // again with it, which lays the ghost over the foe.
            layered[kept.Length] = ghost;
            renderer.sharedMaterials = layered;
            sight.Ghosted.Add(renderer);
        }
    }

    private static void Fade(Character who, Sight sight)
    {
        // Every ghost material, of any colour, is stripped from each renderer, keeping null slots,
        // and the emission tint is reset when the foe still exists.
        foreach (var renderer in sight.Ghosted)
        {
            if (renderer == null) continue;
            var kept = renderer.sharedMaterials;
            var list = new List<Material>(kept.Length);
            foreach (var mat in kept)
                if (mat == null || !Ghosts.ContainsValue(mat)) list.Add(mat);
            renderer.sharedMaterials = list.ToArray();
        }
        sight.Ghosted.Clear();
        if (who != null && MaterialMan.instance != null) MaterialMan.instance.ResetValue(who.gameObject, EmissionId);
    }

    private static void Oldest()
    {
        // Picks the mark with the earliest end; with no marks nothing is removed.
        Character oldest = null;
        var soonest = float.MaxValue;
        foreach (var kvp in Sights)
            if (kvp.Value.Until < soonest) { soonest = kvp.Value.Until; oldest = kvp.Key; }
        if (soonest < float.MaxValue) { Fade(oldest, Sights[oldest]); Sights.Remove(oldest); }
    }

    // Every marked foe let go: the tint and the effect both.
    internal static void Forget()
    {
        // Marks are faded before the dictionary is cleared, so no foe keeps its tint or extra
        // material.
        foreach (var kvp in Sights) Fade(kvp.Key, kvp.Value);
        Sights.Clear();
    }

    // Died or left: the fury and its loaded shots are dropped at once.
    internal static void Calm()
    {
        _fury = 0;
        _shots = 0;
        Loaded.Clear();
        _furyHit = null;
        _pierceFrom = null;
    }

    /// <summary>
    /// Starts at -10 so the first Tick counts allies at once.
    /// </summary>
    private static float _alliesAt = -10f;
    private static float _prunedAt;
    /// <summary>
    /// True after the mantle has fired until health recovers past its threshold plus MantleBack.
    /// </summary>
    private static bool _wasLow;
    private static float _mantleReady;
    /// <summary>
    /// Kills counted toward the fury; _shots is how many loaded volleys remain, and _shotFrame the
    /// frame the last one was spent.
    /// </summary>
    private static int _fury;
    private static int _shots;
    private static int _shotFrame = -1;

    /// <summary>
    /// Arrows fired while the fury was loaded; _furyHit is the one currently inside OnHit.
    /// </summary>
    private static readonly HashSet<Projectile> Loaded = new HashSet<Projectile>();
    private static readonly List<Projectile> Spent = new List<Projectile>(8);
    private static Projectile _furyHit;
    /// <summary>
    /// Set while Pierce deals its own hit, so the damage patches ignore it.
    /// </summary>
    private static bool _piercing;

    internal static void Tick()
    {
        // Marks end when their foe is destroyed, dead or past its time; they are collected first
        // because the dictionary cannot change while it is enumerated.
        if (Sights.Count > 0)
        {
            Gone.Clear();
            foreach (var kvp in Sights)
                if (kvp.Key == null || kvp.Key.IsDead() || Time.time >= kvp.Value.Until) Gone.Add(kvp.Key);
            foreach (var who in Gone)
            {
                if (Sights.TryGetValue(who, out var left)) Fade(who, left);
                Sights.Remove(who);
            }
            Gone.Clear();
        }
        if (Time.time - _prunedAt > PruneEvery)
        {
            _prunedAt = Time.time;
            Prune();
        }
        var player = Player.m_localPlayer;
        // Without a living local player only the expiry and pruning above run, and the mantle flag
        // is cleared.
        if (player == null || player.IsDead()) { _wasLow = false; return; }
        // Allies are recounted at most twice a second, and Hidden uses the last count.
        if (Time.time - _alliesAt > 0.5f)
        {
            _alliesAt = Time.time;
            _allies = Allies(player);
        }
        Mantle(player);
        Bar();
    }

    // Drops destroyed helms with their crests, and arrows that are gone.
    private static void Prune()
    {
        // Keys that Unity reports as destroyed are removed, destroying their crest copy first.
        Faded.Clear();
        foreach (var kvp in Seen)
            if (kvp.Key == null) Faded.Add(kvp.Key);
        foreach (var vis in Faded)
        {
            if (Seen.TryGetValue(vis, out var seen) && seen.Crest != null) UnityEngine.Object.Destroy(seen.Crest);
            Seen.Remove(vis);
        }
        Faded.Clear();
        Spent.Clear();
        // Arrows that no longer exist leave the loaded set here.
        foreach (var shot in Loaded) if (shot == null) Spent.Add(shot);
        foreach (var shot in Spent) Loaded.Remove(shot);
        Spent.Clear();
    }

    private static int _allies;

    // Close enough, and in the pack one way or the other: tamed, or the same party or the same guild.
    private static int Allies(Player player)
    {
        // Counted only while a pack hide is worn and opened for role 1; otherwise the count is 0.
        var worn = Piece<PackHide>(player, "pack_hide", 1, out var rule);
        if (worn == null) return 0;
        var grown = Growth(worn);
        var at = rule.RadiusOf(grown);
        var mine = player.GetPlayerID();
        var here = player.transform.position;
        var n = 0;
        foreach (var who in Character.GetAllCharacters())
        {
            if (who == null || who == player || who.IsDead()) continue;
            // Distance is compared squared against the grown radius.
            if ((who.transform.position - here).sqrMagnitude > at * at) continue;
            // Any tamed creature in range counts; other players count only when they share a party
            // or guild with the wearer.
            if (who.IsTamed()) { n++; continue; }
            if (who is Player other)
            {
                var theirs = other.GetPlayerID();
                if (Parties.SameParty(mine, theirs) || Guilds.SameGuild(mine, theirs)) n++;
            }
        }
        // The count is capped by the grown maximum: four tamed wolves in range with a maximum of 3
        // count 3.
        return Mathf.Min(n, rule.MostOf(grown));
    }

    private static void Mantle(Player player)
    {
        // Health as a fraction, compared against the mantle's threshold.
        var low = player.GetHealthPercentage();
        var worn = Piece<RedMantle>(player, "red_mantle", 1, out var rule);
        // Without a mantle the flag tracks a 0.3 threshold, so putting one on while already under
        // 30% does not count as a fresh drop.
        if (worn == null) { _wasLow = low < 0.3f; return; }
        var now = low < rule.Below;
        // Fires only on the step from above to below the threshold, and only once the cooldown has
        // passed.
        if (now && !_wasLow && Time.time >= _mantleReady) Loose(player, worn, rule);
        // Between the threshold and threshold plus MantleBack the flag keeps its last value, so
        // hovering near the line cannot fire the mantle twice.
        if (now) _wasLow = true;
        else if (low >= rule.Below + MantleBack) _wasLow = false;
    }

    // The red mantle howling: wolf spirits around the wearer, and fire and a push on every foe near.
    private static void Loose(Player player, ItemDrop.ItemData item, RedMantle rule)
    {
        var grown = Growth(item);
        var radius = rule.RadiusOf(grown);
        // The cooldown is set before any effect, so it runs even when the howl throws.
        _mantleReady = Time.time + rule.CooldownOf(grown);
        var heard = player.GetCenterPoint();
        try
        {
            var howls = LegendFx.Many(rule.SpiritsOf(grown), rule.SpiritsOf(grown));
            for (var i = 0; i < howls; i++)
            {
                // Spirits are spaced evenly around the wearer's facing: four of them stand at 0,
                // 90, 180 and 270 degrees, 0.6 of the radius out.
                var angle = i * (360f / howls);
                var every = Quaternion.Euler(0f, angle, 0f) * player.transform.forward;
                var fx = LegendFx.Steady(rule.Look,
                    player.transform.position + every * (radius * 0.6f) + Vector3.up * 0.4f,
                    Quaternion.LookRotation(every), Mathf.Lerp(0.8f, 1.3f, grown), 3f, FxNear.Ground);
                if (fx != null) LegendKit.Drench(fx, rule.Tint, rule.Glow);
            }
            OdinsTwinBlades.Show(rule.Howl, heard);
            foreach (var who in Character.GetAllCharacters())
            {
                if (who == null || who == player || who.IsDead()) continue;
                if (Vector3.Distance(who.transform.position, player.transform.position) > radius) continue;
                var pvp = who.IsPlayer();
                // Players are hit only where a power may hit them, creatures only when the legends
                // count them as foes.
                if (pvp ? !CysaRa.Api.PowerApi.CanHit(player, who, true)
                        : !LegendPowers.Foe(player, who)) continue;
                var away = who.transform.position - player.transform.position;
                away.y = 0f;
                var hit = new HitData();
                // Fire and push are scaled by Pvp against players only.
                hit.m_damage.m_fire = rule.FireOf(grown) * (pvp ? rule.Pvp : 1f);
                hit.m_pushForce = rule.PushOf(grown) * (pvp ? rule.Pvp : 1f);
                // Creatures that are not bosses take a stagger multiplier of 100; players and
                // bosses keep 1.
                hit.m_staggerMultiplier = pvp || who.IsBoss() ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = who.GetCenterPoint();
                // The push points flat away from the wearer, or along the wearer's facing when the
                // foe stands on top of them.
                hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                hit.SetAttacker(player);
                who.Damage(hit);
            }
            LegendKit.Shout(player, "legend_allarix_ulfhednar_mantle_loosed");
        }
        catch (Exception ex) { LegendKit.Warn("the red mantle did not howl", ex); }
    }

    private static bool Fury(Player player, out UlfhedinnFury rule, out float growth)
    {
        // The fury is a set power, opened for role 3.
        return Set(player, "ulfhedinn_fury", 3, out rule, out growth);
    }

    internal static void Killed(Player player, Character victim)
    {
        // Kills made while shots are still loaded do not count toward the next fury.
        if (player == null || victim == null || _shots > 0 || !Fury(player, out var rule, out var grown)) return;
        _fury++;
        // With KillsOf at 5 the fifth kill resets the count and loads the grown number of shots.
        if (_fury < rule.KillsOf(grown)) return;
        _fury = 0;
        _shots = rule.ShotsOf(grown);
        LegendKit.Shout(player, "legend_allarix_ulfhednar_fury_full",
            _shots.ToString(CultureInfo.InvariantCulture));
        OdinsTwinBlades.Show(rule.Howl, player.GetCenterPoint());
        var fx = LegendFx.Steady(rule.Look, player.GetCenterPoint(), Quaternion.identity, 1.2f, 2f, FxNear.Ground);
        if (fx != null) LegendKit.Drench(fx, rule.Tint, 2.4f);
    }

    private const string BarId = "mp_ulfhedinn_fury";
    private static bool _barMade;

    private static void Bar()
    {
        // The bar is made once on the first call with a GUI; every call after that only ticks the
        // bars, and headless runs never make one.
        if (_barMade || GUIManager.IsHeadless()) { if (_barMade) ApiBars.Tick(); return; }
        _barMade = true;
        ApiBars.Add(new CysaRa.Api.BarSpec
        {
            Id = BarId,
            LabelToken = Loc.Token("legend_allarix_ulfhednar_fury_bar"),
            Fill = new Color(0.85f, 0.06f, 0.06f, 1f),
            Visible = () => Fury(Player.m_localPlayer, out _, out _),
            Value = () =>
            {
                Fury(Player.m_localPlayer, out var rule, out var grown);
                // While shots are loaded, or without a rule, the bar reads full; otherwise it
                // shows the kills so far.
                return _shots > 0 || rule == null ? rule?.KillsOf(grown) ?? 1 : _fury;
            },
            Max = () =>
            {
                Fury(Player.m_localPlayer, out var rule, out var grown);
                return rule != null ? rule.KillsOf(grown) : 1f;
            },
            Word = () =>
            {
                if (_shots > 0)
                    return Loc.T("legend_allarix_ulfhednar_fury_loaded", _shots.ToString(CultureInfo.InvariantCulture));
                Fury(Player.m_localPlayer, out var rule, out var grown);
                return Loc.T("legend_allarix_ulfhednar_fury_word", _fury.ToString(CultureInfo.InvariantCulture),
                    (rule == null ? 1 : rule.KillsOf(grown)).ToString(CultureInfo.InvariantCulture));
            },
        });
    }

    // Creatures by the legends' own rule, players only where a power may hit them.
    private static bool Foe(Player player, Character who)
    {
        return !who.IsPlayer() ? LegendPowers.Foe(player, who) : CysaRa.Api.PowerApi.CanHit(player, who, true);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Sighted(Character __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance == player) return;
        // Only ranged hits by the local player count, and never the pierce's own hit.
        if (!hit.m_ranged || !GameAccess.ByLocal(hit, player) || _piercing) return;
        try
        {
            if (_pierceFrom != null && _pierceFrom == __instance)
            {
                var from = _pierceFrom;
                // Cleared before Pierce runs, so one fury arrow pierces once.
                _pierceFrom = null;
                Pierce(player, from, _pierceHit, _pierceRule, _pierceGrowth);
            }
            // Other ranged skills still fire the pierce above but do not mark.
            if (hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows) return;
            var item = Piece<WolfSight>(player, "wolf_sight", 1, out var rule);
            if (item != null && Foe(player, __instance)) Mark(player, __instance, rule, item);
        }
        catch (Exception ex) { LegendKit.Warn("the wolf sight blinked", ex); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "Damage")]
    private static void Kindled(Character __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance == player || _piercing) return;
        if (!hit.m_ranged || hit.m_skill != Skills.SkillType.Bows || !GameAccess.ByLocal(hit, player)) return;
        try
        {
            var pvp = __instance.IsPlayer();
            // A fury arrow's hit is raised by its bonus: 40 damage with a bonus of 0.5 becomes 60.
            if (_furyHit != null && Fury(player, out var rule, out var grown))
            {
                hit.m_damage.Modify(1f + rule.BonusOf(grown) * (pvp ? rule.Pvp : 1f));
                _pierceFrom = __instance;
                // The clone is taken before the embers' fire is added, so the pierce carries the
                // fury damage but not that fire.
                _pierceHit = hit.Clone();
                _pierceRule = rule;
                _pierceGrowth = grown;
            }
            if (Set<PackEmbers>(player, "pack_embers", 2, out var embers, out var growth))
                hit.m_damage.m_fire += hit.m_damage.GetTotalDamage() * embers.ShareOf(growth) * (pvp ? embers.Pvp : 1f);
        }
        catch (Exception ex) { LegendKit.Warn("the pack embers went out", ex); }
    }

    private static Character _pierceFrom;
    private static HitData _pierceHit;
    private static UlfhedinnFury _pierceRule;
    private static float _pierceGrowth;
    /// <summary>
    /// How far sideways from the arrow's line a foe may stand and still be pierced.
    /// </summary>
    private const float PierceWidth = 1.6f;

    // A fury arrow carries on through whoever it struck to the nearest foe along its flight, with a share
    // of its damage.
    private static void Pierce(Player player, Character from, HitData was, UlfhedinnFury rule, float growth)
    {
        if (from == null || was == null || rule == null) return;
        var origin = from.GetCenterPoint();
        var along = was.m_dir;
        // A hit with no direction uses the line from the player to the struck foe instead.
        if (along.sqrMagnitude < 0.01f) along = origin - player.GetCenterPoint();
        along.Normalize();
        var reach = rule.ReachOf(growth);
        Character struck = null;
        var nearest = reach;
        foreach (var who in Character.GetAllCharacters())
        {
            if (who == null || who == from || who == player || who.IsDead() || !Foe(player, who)) continue;
            var off = who.GetCenterPoint() - origin;
            var ahead = Vector3.Dot(off, along);
            // Only foes at least 0.2 ahead and nearer than any found so far count, starting from
            // the grown reach.
            if (ahead <= 0.2f || ahead > nearest) continue;
            // With a reach of 8, a foe 5 ahead and 1 aside is taken, while one 3 ahead but 2 aside
            // is passed over.
            if ((off - along * ahead).magnitude > PierceWidth) continue;
            nearest = ahead;
            struck = who;
        }
        if (struck == null) return;
        var hit = new HitData();
        hit.m_damage = was.m_damage;
        // The carried damage is scaled by the grown pierce share, and by Pvp as well when the
        // target is a player.
        hit.m_damage.Modify(rule.PierceOf(growth) * (struck.IsPlayer() ? rule.Pvp : 1f));
        hit.m_pushForce = was.m_pushForce * 0.5f;
        hit.m_ranged = true;
        hit.m_skill = Skills.SkillType.Bows;
        // The second hit raises no skill.
        hit.m_skillRaiseAmount = 0f;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.m_point = struck.GetCenterPoint();
        hit.m_dir = along;
        hit.SetAttacker(player);
        // The flag stays set only for the duration of the call and is cleared even if Damage
        // throws, so the hit cannot start another pierce or take the bonus again.
        _piercing = true;
        try { struck.Damage(hit); }
        finally { _piercing = false; }
        LegendChain.Link(from, origin, struck, struck.GetCenterPoint(), 0.35f, rule.Tint, 0.07f);
        var fx = LegendFx.Steady(rule.Look, struck.GetCenterPoint(), Quaternion.identity, 0.9f, 2f,
            FxNear.Push);
        if (fx != null) LegendKit.Drench(fx, rule.Tint, 2.2f);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Projectile), "Setup")]
    private static void Nocked(Projectile __instance, Character owner, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        // Only the local player's bow arrows are loaded, and only while shots remain and the fury
        // set is still worn.
        if (_shots <= 0 || __instance == null || player == null || owner != player || item == null ||
            item.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Bows) return;
        if (!Fury(player, out var rule, out var grown)) return;
        // Every arrow of a volley is loaded, but the volley spends one shot only
        Loaded.Add(__instance);
        // Later arrows in the same frame are loaded without spending another shot.
        if (_shotFrame == Time.frameCount) return;
        _shotFrame = Time.frameCount;
        _shots--;
        OdinsTwinBlades.Show(rule.Howl, player.GetCenterPoint());
        if (_shots == 0) LegendKit.Say(player, "legend_allarix_ulfhednar_fury_spent");
    }

    // OnHit is what reads the tag for damage and death, so the pair is set around it and taken off again.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static void Howling(Projectile __instance) { _furyHit = Loaded.Count > 0 && __instance != null && Loaded.Contains(__instance) ? __instance : null; }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static void Howled() { _furyHit = null; _pierceFrom = null; }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static void Hidden(Character __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        if (__instance == null || hit == null || player == null || __instance != player || _allies <= 0) return;
        if (player.IsDead()) return;
        var by = hit.GetAttacker();
        if (by == player) return;
        var worn = Piece<PackHide>(player, "pack_hide", 1, out var rule);
        if (worn == null) return;
        // Three allies at 0.1 each make 0.3, so the hit is scaled by 0.7; at 1 or more it is
        // scaled to nothing.
        var worth = _allies * rule.PerOf(Growth(worn)) * ((by != null && by.IsPlayer()) ? rule.Pvp : 1f);
        hit.ApplyModifier(Mathf.Clamp01(1f - worth));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    private static void Hardened(Player __instance, ref HitData.DamageModifiers mods)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        foreach (var worn in LegendGrowth.WornCached(__instance))
        {
            var legend = SupporterLegendaries.Of(worn);
            var wear = State<UlfhednarWear>(legend, "ulfhednar_wear");
            if (wear == null || !wear.Resists) continue;
            mods.Apply(new List<HitData.DamageModPair>(1)
            {
                new HitData.DamageModPair { m_type = wear.Resist, m_modifier = wear.ModifierOf(worn, legend) },
            });
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    private static void Stride(SEMan __instance, ref float speed)
    {
        var player = Player.m_localPlayer;
        if (player == null || SemanOwner == null || __instance == null ||
            SemanOwner(__instance) != player || !player.IsDrawingBow()) return;
        var worn = Piece<HuntersStride>(player, "hunters_stride", 1, out var rule);
        if (worn != null) speed *= 1f + rule.SpeedOf(Growth(worn));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "AddNoise")]
    private static void Hush(Character __instance, ref float range)
    {
        var player = Player.m_localPlayer;
        if (player == null || __instance != player || !player.IsDrawingBow()) return;
        var worn = Piece<HuntersStride>(player, "hunters_stride", 1, out var rule);
        if (worn != null) range *= Mathf.Clamp01(1f - rule.QuietOf(Growth(worn)));
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    private static void Fallen(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Forget();
            Calm();
        }
    }

    // The local player going away takes the marks and the fury with it.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static void Leaving(Player __instance)
    {
        if (__instance != null && __instance == Player.m_localPlayer)
        {
            Forget();
            Calm();
            // Leaving also clears the mantle flag, which death leaves for Tick to handle.
            _wasLow = false;
        }
    }
}
}
