using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
/// Trajan's Ulfhednar: the worn pieces are dyed black and red and carry wolf pauldrons, a piece
/// tied at the back and a wolf crest on the helm.
///
/// Wolf Sight marks a foe the wearer hits with a bow or crossbow: the red silhouette shows
/// through walls until the mark runs out. The other powers are the pack hide, the red mantle,
/// the hunter's stride, the pack embers and the fury's piercing shots.
/// </summary>
[HarmonyPatch]
internal static class AllarixUlfhednar
{
    internal const string ArtPrefix = "MP_AllarixUlfhednar_";
    internal const string ModelPrefix = "MP_LegendModel_AllarixUlfhednar_";

    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    const string Ours = "MP_Ulfhednar";

    const string BarId = "mp_ulfhedinn_fury";

    /// <summary>
    /// The body shader's character texture slots: the torso through _ChestTex, the legs through
    /// _LegsTex, with their normal and metal slots beside them.
    /// </summary>
    static readonly string[] BodyTextures = { "_ChestTex", "_LegsTex" };
    static readonly string[] BodyBumps = { "_ChestBumpMap", "_LegsBumpMap" };
    static readonly string[] BodyMetals = { "_ChestMetal", "_LegsMetal" };

    /// <summary>
    /// The most renderers of one marked foe that get the see-through overlay.
    /// </summary>
    const int MostGhosted = 8;

    /// <summary>
    /// The largest side a dyed remap is made at.
    /// </summary>
    const int MostTexture = 1024;

    const float AlliesEvery = 0.5f;
    const float PruneEvery = 20f;
    const float MantleBack = 0.05f;
    const float PierceWidth = 1.6f;
    internal static readonly string[] ArmourTemplates =
        { "ArmorTrollLeatherChest", "ArmorAshlandsMediumChest", "HelmetTrollLeather", "CapeLox" };
    static readonly Dictionary<string, Texture2D> Dyed = new(StringComparer.Ordinal);

    /// <summary>Remap keys whose glow mask came out empty, kept here so the map is not worked out twice.</summary>
    static readonly HashSet<string> Unlit = new(StringComparer.Ordinal);

    static readonly Dictionary<Character, Sight> Sights = new();
    static readonly List<Character> Gone = new(8);
    static readonly AccessTools.FieldRef<ItemStand, GameObject> StandShown = SafeAccess.FieldRef<ItemStand, GameObject>("m_visualItem");
    static readonly Dictionary<int, GameObject> Crests = new();
    static readonly Dictionary<GameObject, List<Renderer>> BaseHidden = new();

    internal const string HelmPartsName = "MP_UlfhednarHelmParts";

    /// <summary>
    /// The source textures the suit's own albedo art was drawn for. A material whose source is
    /// not among them is remapped instead of taking the art.
    /// </summary>
    static readonly HashSet<string> PaintedFrom = new(StringComparer.Ordinal)
        { "FenringArmor_d", "SilverArmourChest_d", "WolfCape_d" };
    static bool _hoodWarned;
    static HashSet<string> _art;
    static bool _ghostMissing;
    static int _allies;
    static float _alliesAt = -10f, _prunedAt;
    static bool _wasLow;
    static float _mantleReady;
    static readonly Dictionary<VisEquipment, Crested> Seen = new();
    static readonly List<VisEquipment> Faded = new(8);
    static readonly List<GameObject> Leftover = new(4);
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
    static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
    static readonly Dictionary<string, Material> CreatureTemplates = new(StringComparer.Ordinal);
    internal static readonly string[] WeaponTemplates = { "BowFineWood", "Bow", "BowDraugrFang" };
    static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");
    static readonly HashSet<Projectile> Loaded = new();
    static readonly List<Projectile> Spent = new(8);
    static readonly Dictionary<Color, Material> Ghosts = new();
    static int _fury;
    static int _shots;
    static int _shotFrame = -1;
    static Projectile _furyHit;
    static bool _piercing;
    static Character _pierceFrom;
    static HitData _pierceHit;
    static UlfhedinnFury _pierceRule;
    static float _pierceGrowth;
    static bool _barMade;
    static bool _warned;
    static bool _groundWarned;

    internal static float Growth(ItemDrop.ItemData item) =>
        item is null ? 0f : Mathf.Clamp01(LegendGrowth.Grown(item));

    internal static float Shown(ItemDrop.ItemData item, Legend legend) =>
        item is not null && legend is not null
            ? LegendGrowth.Ripe(legend, LegendGrowth.Fed(item)) / 100f
            : 0f;

    internal static string Element(HitData.DamageType kind)
    {
        string key = "$inventory_" + kind.ToString().ToLowerInvariant();
        // Without localization the raw enum name is used, lower-cased.
        return (Localization.instance is not null ? Localization.instance.Localize(key) : kind.ToString()).ToLowerInvariant();
    }

    static T State<T>(Legend legend, string key) where T : class =>
        legend is not null && legend.Classes.TryGetValue(key, out var rule) ? rule as T : null;

    /// <summary>
    /// The first worn piece whose legend carries the named power and whose power is open at the
    /// given role, or null.
    /// </summary>
    static ItemDrop.ItemData Piece<T>(Player player, string key, int role, out T rule) where T : class
    {
        rule = null;
        if (player == null) return null;
        foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            if (State<T>(SupporterLegendaries.Of(item), key) is { } found && LegendWaking.Opens(item, role))
            {
                rule = found;
                return item;
            }
        return null;
    }

    /// <summary>
    /// A rule every piece of one suit carries, met when as many of its worn pieces carry it as
    /// the rule asks. Reports how grown the suit is as the average of its pieces.
    /// </summary>
    static bool Set<T>(Player player, string key, int role, out T rule, out float growth)
        where T : UlfhednarSetPower
    {
        rule = null;
        growth = 0f;
        if (player == null) return false;
        int pieces = 0;
        float grown = 0f;
        foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            if (State<T>(SupporterLegendaries.Of(item), key) is { } found && (rule is null || found.Set == rule.Set) && LegendWaking.Opens(item, role))
            {
                rule ??= found;
                pieces++;
                grown += Growth(item);
            }
        // With Pieces at 3 and two pieces worn, the rule is not met. Growth is the average: pieces
        // grown 1.0, 0.5 and 0.6 give 0.7.
        if (rule is null || pieces < rule.Pieces) return false;
        growth = grown / pieces;
        return true;
    }

    /// <summary>
    /// How many pieces of one suit the local player wears.
    /// </summary>
    internal static int WornOf(string key, string set)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return 0;
        int worn = 0;
        foreach (var item in LegendGrowth.WornCached(player))
            if (State<UlfhednarSetPower>(SupporterLegendaries.Of(item), key) is { } found && found.Set == set) worn++;
        return worn;
    }

    /// <summary>
    /// Drops a prefab's crest entry, so a re-dressed piece never shows the old crest.
    /// </summary>
    internal static void Uncrest(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return;
        Crests.Remove(prefab.GetStableHashCode());
    }

    /// <summary>
    /// Strips the piece's resistances, set bonus and equip effect, drops its crest and the parts
    /// seated earlier, and shows its base model again.
    /// </summary>
    internal static string Dress(
        GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, UlfhednarWear wear)
    {
        // Only the stats are stripped here, and an empty string is returned.
        if (prefab == null || shared is null || wear is null) return "";
        shared.m_damageModifiers = new List<HitData.DamageModPair>();
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;

        int crested = prefab.name.GetStableHashCode();
        Crests.Remove(crested);
        Unseat(prefab);
        ShowBase(prefab);
        return "";
    }

    /// <summary>
    /// Hides a piece's own model, returning the count that went dark. Idempotent: whatever an
    /// earlier pass hid is shown first.
    /// </summary>
    internal static int HideBase(GameObject prefab)
    {
        if (prefab == null) return 0;
        // Shown first so hiding twice does not lose track of the renderers hidden earlier.
        ShowBase(prefab);
        List<Renderer> gone = new();
        // Only the plain attach sockets go dark; parts seated on bones stay visible.
        foreach (Transform child in prefab.transform)
        {
            // Only the plain attach sockets go dark; parts on bone seats stay visible.
            if (child == null || (child.name != "attach" && child.name != "attach_skin")
                || child.GetComponent<BoneSeat>() != null) continue;
            foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
                if (renderer != null && (renderer is MeshRenderer or SkinnedMeshRenderer)
                    && renderer.GetComponentInParent<BoneSeat>() == null)
                {
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                    gone.Add(renderer);
                }
        }
        // With nothing hidden there is no entry, so BaseIsHidden stays false and the ground
        // patches leave the piece alone.
        if (gone.Count > 0) BaseHidden[prefab] = gone;
        return gone.Count;
    }

    /// <summary>Puts back whatever a dressing hid, so an undress never leaves the base invisible.</summary>
    internal static void ShowBase(GameObject prefab)
    {
        if (prefab == null || !BaseHidden.TryGetValue(prefab, out var gone)) return;
        BaseHidden.Remove(prefab);
        foreach (Renderer renderer in gone)
            if (renderer != null)
            {
                renderer.forceRenderingOff = false;
                renderer.enabled = true;
            }
    }

    internal static void ShowBase(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return;
        List<GameObject> keys = new();
        foreach (var pair in BaseHidden)
            if (pair.Key == null || pair.Key.name == prefab) keys.Add(pair.Key);
        foreach (GameObject key in keys)
            if (key == null) BaseHidden.Remove(key);
            else ShowBase(key);
    }

    internal static bool BaseIsHidden(GameObject prefab) => prefab != null && BaseHidden.ContainsKey(prefab);

    /// <summary>
    /// The piece on the ground or on a stand: a piece that hides its base model shows a copy of
    /// its crest there instead, scaled back to full size; where no copy can be shown the base
    /// model stays.
    /// </summary>
    internal static GameObject GroundStand(GameObject prefab, Transform attach)
    {
        if (prefab == null || attach == null || !BaseIsHidden(prefab)) return null;
        GroundStandIn seen = attach.GetComponentInChildren<GroundStandIn>(true);
        // A copy already placed is reused, so repeated calls do not stack crests.
        if (seen != null) return seen.gameObject;
        GameObject look = null;
        int had = 0;
        if (Crests.TryGetValue(prefab.name.GetStableHashCode(), out GameObject template) && template != null)
        {
            look = UnityEngine.Object.Instantiate(template, attach, false);
            look.name = template.name;
            foreach (UlfhednarHood hood in look.GetComponentsInChildren<UlfhednarHood>(true))
            {
                if (hood.Hood != null) hood.Hood.SetActive(false);
                if (hood.Helm != null) hood.Helm.SetActive(true);
                // DestroyImmediate, so the copy is clean before it is counted and activated in the
                // same call.
                UnityEngine.Object.DestroyImmediate(hood);
            }
            foreach (BoneSeat seat in look.GetComponentsInChildren<BoneSeat>(true))
                UnityEngine.Object.DestroyImmediate(seat);
            foreach (UlfhednarSeat seat in look.GetComponentsInChildren<UlfhednarSeat>(true))
                UnityEngine.Object.DestroyImmediate(seat);
            foreach (Collider collider in look.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            // Skinned parts have no body to ride on the ground.
            foreach (SkinnedMeshRenderer rendered in look.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                rendered.enabled = false;
            // The copy sits under the attach transform, so its scale is undone.
            Transform attachOwn = prefab.transform.Find("attach");
            Vector3 size = attachOwn != null ? attachOwn.localScale : Vector3.one;
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            // With an attach scale of 0.5 the copy gets a scale of 2, so it shows at full size.
            look.transform.localScale = new Vector3(GroundScale(size.x), GroundScale(size.y), GroundScale(size.z));
            look.AddComponent<GroundStandIn>();
            Layer(look, attach.gameObject.layer);
            look.SetActive(true);
            // A copy left without a visible piece goes, and the base model stays.
            foreach (MeshRenderer rendered in look.GetComponentsInChildren<MeshRenderer>(false))
                if (rendered.enabled) had++;
            if (had == 0) { UnityEngine.Object.DestroyImmediate(look); look = null; }
        }
        bool crown = look != null;
        foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
            if (renderer != null && (renderer is MeshRenderer or SkinnedMeshRenderer)
                && renderer.GetComponentInParent<GroundStandIn>() == null)
            {
                // Where the copy survives, the base renderers go dark; where it does not, they are
                // shown.
                renderer.enabled = !crown;
                renderer.forceRenderingOff = crown;
            }
        return look;
    }

    /// <summary>The counter-scale for one axis of the attach transform.</summary>
    internal static float GroundScale(float size) =>
        Mathf.Abs(size) > 0.0001f ? 1f / size : 1f;

    [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop), "Awake")]
    static void Grounded(ItemDrop __instance)
    {
        // Nothing is hidden yet, so no piece needs its ground look changed.
        if (BaseHidden.Count == 0 || __instance == null || __instance.m_itemData == null) return;
        try
        {
            GroundStand(__instance.m_itemData.m_dropPrefab, __instance.transform.Find("attach"));
        }
        catch (Exception ex) { GroundWarn(ex); }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(ItemStand), "SetVisualItem")]
    static void Stood(ItemStand __instance, int itemHash)
    {
        if (BaseHidden.Count == 0 || __instance == null || StandShown is null || ObjectDB.instance == null || itemHash == 0) return;
        try
        {
            GameObject shown = StandShown(__instance);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            // A stand item with an attachobj child is left as the game shows it.
            if (shown != null && attach != null && attach.Find("attachobj") == null)
                GroundStand(prefab, shown.transform);
        }
        catch (Exception ex) { GroundWarn(ex); }
    }

    static void GroundWarn(Exception ex)
    {
        if (_groundWarned) return;
        _groundWarned = true;
        Plugin.Log.LogWarning("Supporter legendaries: a piece that hides its base model could not put its own parts on the ground or on a stand, so it shows there as it is. This is only logged once. " + ex.Message);
    }

    internal static string Look(
        GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, UlfhednarWear wear)
    {
        if (prefab == null || shared is null || wear is null) return "";
        int crested = prefab.name.GetStableHashCode();
        ShowBase(prefab);
        // With visuals off the prefab is left undyed.
        if (LegendFx.Blind)
            return ", worn armour of the " + wear.Part + " with its looks left to the players";
        string look;
        try
        {
            // Memory probe: named lines so the plugin's periodic report can blame this method.
            MemoryReport.Snap probeA = MemoryReport.Take();
            int inked = Paint(prefab, wear);
            int hid = wear.HideBase ? HideBase(prefab) : 0;
            MemoryReport.Inside("ulfhednar paint", probeA);
            probeA = MemoryReport.Take();
            bool dyed = Skin(shared, wear);
            MemoryReport.Inside("ulfhednar skin", probeA);
            probeA = MemoryReport.Take();
            look = ", worn armour of the " + wear.Part + " with " + inked + " material(s) dyed black and red"
                + (dyed ? " and its body paint dyed" : "")
                + (hid > 0 ? ", " + hid + " base model(s) hidden" : "");
            if (wear.Pauldrons)
                look += ", " + Pauldrons(prefab, wear) + " wolf pauldron(s) on the shoulders";
            if (wear.Back && BackPiece(prefab, wear) != null)
                look += ", and a piece tied at the back";
            if (wear.Parts.Count > 0)
                look += ", " + BoneParts(prefab, wear) + " of " + wear.Parts.Count + " piece(s) on their bones";
            if (wear.Crest)
            {
                GameObject crest = Crest(prefab, wear);
                if (crest != null)
                {
                    // The crest is recorded under the prefab name's stable hash, the same value
                    // the helm hash is matched against in Crown.
                    Crests[crested] = crest;
                    look += ", and a wolf crest on the helm";
                }
            }
            if (wear.HurtGlow > 0f)
            {
                int lit = RuneGlow.ArmParts(prefab, wear.HurtGlow, wear.HurtLasts, wear.HurtRest, "_Ulfhednar", wear.NightRest);
                look += ", runes that light for " + wear.HurtLasts.ToString("0.#", CultureInfo.InvariantCulture)
                    + " s after a hit on " + lit + " part material(s)";
            }
            MemoryReport.Inside("ulfhednar parts", probeA);
            probeA = MemoryReport.Take();
            if (wear.Shade < 1f)
            {
                int calmed = ArmourShade.Calm(prefab, wear.Shade, wear.ShadeTop)
                    + ArmourShade.Calm(shared.m_armorMaterial, wear.Shade, wear.ShadeTop);
                if (Crests.TryGetValue(crested, out GameObject crest) && crest != null)
                    calmed += ArmourShade.Calm(crest, wear.Shade, wear.ShadeTop);
                look += ", " + calmed + " bright paint(s) toned down for daylight";
            }
            if (wear.Part == "Cape")
            {
                int matted = ArmourShade.Cloth(prefab);
                if (matted > 0) look += ", " + matted + " cape cloth(s) made matte";
            }
            MemoryReport.Inside("ulfhednar shade", probeA);
        }
        catch (Exception ex)
        {
            // A throw part way leaves whatever was dyed before it; the text then reports the piece
            // as undyed.
            look = ", worn armour of the " + wear.Part + " in its own colours";
            Plugin.Log.LogWarning($"Supporter legendaries: {legend.Prefab} could not be dyed, so it keeps the look of {legend.Base}. {ex.Message}");
        }
        return look;
    }

    /// <summary>
    /// Strips the parts an earlier dressing seated on the prefab: the shoulders, the spine, our
    /// own named parts and anything on a bone seat.
    /// </summary>
    static void Unseat(GameObject prefab)
    {
        List<GameObject> ours = new();
        foreach (Transform child in prefab.transform)
            if (child.name == "attach_LeftShoulder" || child.name == "attach_RightShoulder" || child.name == "attach_Spine"
                || child.name.StartsWith(Ours, StringComparison.Ordinal) || child.GetComponent<BoneSeat>() != null)
                ours.Add(child.gameObject);
        foreach (GameObject child in ours) UnityEngine.Object.DestroyImmediate(child);
    }

    static string Strip(string name)
    {
        string root = (name ?? "").Replace(" (Instance)", "");
        foreach (string more in new[] { "_Ulfhednar", "_Legend" })
            while (root.EndsWith(more, StringComparison.Ordinal))
                root = root.Substring(0, root.Length - more.Length);
        return root;
    }

    /// <summary>Paints every material of the worn piece, giving each its own copy so no other piece is recolored.</summary>
    static int Paint(GameObject prefab, UlfhednarWear wear)
    {
        Texture2D runes = Art<Texture2D>(wear, wear.Art + wear.Part + "_Albedo");
        Texture2D lit = Art<Texture2D>(wear, wear.Art + wear.Part + "_Emission");
        // A part may carry its own metal map; one without keeps the suit's.
        Texture2D silver = Art<Texture2D>(wear, wear.Art + wear.Part + "_Metal")
            ?? Art<Texture2D>(wear, wear.Art + "Armor_Metal");
        Texture2D normals = Art<Texture2D>(wear, wear.Art + wear.Part + "_Normal");
        // The part's own body paint, laid on the body slots when the suit asks for it.
        Texture2D body = wear.SkinParts ? Art<Texture2D>(wear, wear.Art + wear.Part + "_Body") : null;
        int count = 0;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue;
            if (renderer.sharedMaterials is not { } sources) continue;
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] == null) continue;
                string part = Strip(sources[i].name);
                bool cloth = wear.ClothMaterials.Contains(part);
                Material own = new(sources[i]);
                // Strip removes earlier suffixes first, so dressing the same piece again does not
                // add "_Ulfhednar" twice.
                own.name = part + "_Ulfhednar";
                Dye(own, wear, cloth, runes, lit);
                if (body != null)
                    foreach (string slot in BodyTextures)
                    {
                        Texture source = own.HasProperty(slot) ? own.GetTexture(slot) : null;
                        // A body slot holding the empty armour texture is left as it is.
                        if (source != null && source.name != "player_armor_none")
                            own.SetTexture(slot, body);
                    }
                // The metal and normal maps follow the art's albedo; cloth keeps its own metal.
                if (silver != null && runes != null && !cloth
                    && own.HasProperty("_MetallicGlossMap") && own.HasProperty("_MainTex")
                    && own.GetTexture("_MainTex") == runes)
                    own.SetTexture("_MetallicGlossMap", silver);
                if (normals != null && runes != null
                    && own.HasProperty("_BumpMap") && own.HasProperty("_MainTex")
                    && own.GetTexture("_MainTex") == runes)
                    own.SetTexture("_BumpMap", normals);
                sources[i] = own;
                count++;
            }
            // The array is written back because sharedMaterials returns a copy.
            renderer.sharedMaterials = sources;
        }
        return count;
    }

    /// <summary>
    /// Lays the suit's tones on one material: the art's albedo where it was drawn for the source,
    /// else a remap of the source, with the runes glowing in the accent colour.
    /// </summary>
    static void Dye(Material own, UlfhednarWear wear, bool cloth, Texture2D albedo, Texture2D emission)
    {
        // The art only replaces the source textures it was drawn for.
        Texture source = own.HasProperty("_MainTex") ? own.GetTexture("_MainTex") : null;
        Texture2D rune = null;
        ICollection<string> painted = wear.PaintedFrom.Count > 0 ? wear.PaintedFrom : PaintedFrom;
        // Art drawn for other sources is dropped, emission with it, and the material is remapped
        // instead.
        if (albedo != null && (source == null || !painted.Contains(source.name)))
        { albedo = null; emission = null; }

        if (albedo != null && own.HasProperty("_MainTex"))
            own.SetTexture("_MainTex", albedo);
        else if (source != null)
        {
            // The remap's rune mask drives the _EmissionMap slot.
            bool driven = !cloth && !wear.NoBaseGlow && own.HasProperty("_EmissionMap") && own.HasProperty("_EmissionColor");
            own.SetTexture("_MainTex", Remap(source, wear, cloth, driven, out rune));
        }

        Color tone = cloth ? wear.Cloth : wear.Dark;
        if (own.HasProperty("_Color"))
        {
            Color keep = own.GetColor("_Color");
            // A white tint lets the art or the remap show its own colours; only a material with no
            // texture at all takes the tone.
            Color hold = source == null && albedo == null ? tone : Color.white;
            own.SetColor("_Color", new Color(hold.r, hold.g, hold.b, keep.a));
        }
        if (own.HasProperty("_MetalColor")) own.SetColor("_MetalColor", Color.white);

        Texture2D driver = albedo != null ? emission : rune;
        // The hurt glow needs the part's own art and emission map; a remapped material does not
        // take it.
        bool glow = wear.HurtGlow > 0f && albedo != null && emission != null && !cloth;
        if (driver != null && !cloth && own.HasProperty("_EmissionMap") && own.HasProperty("_EmissionColor"))
        {
            own.SetTexture("_EmissionMap", driver);
            own.EnableKeyword("_EMISSION");
            own.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            own.SetColor("_EmissionColor", wear.Accent * wear.Glow);
            if (glow) glow = RuneGlow.Arm(own, wear.HurtGlow, wear.HurtLasts, wear.HurtRest);
        }
        else
        {
            glow = false;
            if (own.HasProperty("_EmissionColor")) own.SetColor("_EmissionColor", Color.black);
        }
        if (wear.Gloss >= 0f && !cloth) Smooth(own, wear.Gloss);
        // Without a hurt glow, a piece that must not glow by itself has its emission cleared.
        if (wear.NoBaseGlow && !cloth && !glow)
        {
            if (own.HasProperty("_EmissionMap")) own.SetTexture("_EmissionMap", null);
            if (own.HasProperty("_EmissionColor")) own.SetColor("_EmissionColor", Color.black);
            own.DisableKeyword("_EMISSION");
            own.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        }
    }

    /// <summary>
    /// Paints the body the suit dresses: the armour material's body slots take the part's own
    /// body art when it carries one, else a remap of what was there, with the part's body normal
    /// and metal maps beside the art.
    /// </summary>
    static bool Skin(ItemDrop.ItemData.SharedData shared, UlfhednarWear wear)
    {
        Material source = shared.m_armorMaterial;
        if (source == null) return false;
        Texture2D art = Art<Texture2D>(wear, wear.Art + wear.Part + "_Body");
        Material own = new(source);
        own.name = Strip(source.name) + "_Ulfhednar";
        bool dyed = false;
        foreach (string texture in BodyTextures)
        {
            if (!own.HasProperty(texture)) continue;
            Texture old = own.GetTexture(texture);
            if (old == null) continue;
            Plugin.Detail($"Supporter legendaries: the {wear.Part} paints the body with {old.name} ({texture}), {old.width} by {old.height}.");
            // The discarded mask is never made, because glow is false in the remap.
            own.SetTexture(texture, art != null ? art : Remap(old, wear, false, false, out Texture2D never));
            dyed = true;
        }
        Texture2D bumps = art != null ? Art<Texture2D>(wear, wear.Art + wear.Part + "_BodyNormal") : null;
        Texture2D metals = art != null ? Art<Texture2D>(wear, wear.Art + wear.Part + "_BodyMetal") : null;
        foreach (string slot in BodyBumps)
            if (bumps != null && own.HasProperty(slot) && own.GetTexture(slot) != null)
                own.SetTexture(slot, bumps);
        foreach (string slot in BodyMetals)
            if (metals != null && own.HasProperty(slot) && own.GetTexture(slot) != null)
                own.SetTexture(slot, metals);
        if (dyed && wear.Gloss >= 0f) Smooth(own, wear.Gloss);
        // The armour material changes only when a body slot was painted; otherwise the shared data
        // keeps its own.
        if (dyed) shared.m_armorMaterial = own;
        return dyed;
    }

    /// <summary>Sets the shader's gloss knobs to the suit's gloss.</summary>
    static void Smooth(Material own, float gloss)
    {
        foreach (string property in new[] { "_Glossiness", "_MetalGloss", "_GlossMapScale" })
            if (own.HasProperty(property)) own.SetFloat(property, gloss);
    }

    /// <summary>
    /// Returns the dyed copy of a full-colour map, cached per source and tones. Cloth shades
    /// brightness through the cloth tone; armour blends from dark to accent between 0.52 and 0.80
    /// brightness, and on request returns that blend as a rune mask.
    /// </summary>
    static Texture2D Remap(Texture source, UlfhednarWear wear, bool cloth, bool glow, out Texture2D mask)
    {
        mask = null;
        // The cache key is the source instance with the cloth flag and all three tones, so a
        // change to any tone makes a new map.
        string key = source.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "|" + cloth + "|" + wear.Dark + "|" + wear.Accent + "|" + wear.Cloth;
        bool have = Dyed.TryGetValue(key, out Texture2D got) && got != null;
        bool driven = glow && !cloth && !Unlit.Contains(key);
        // A cached dye is used only when no glow mask is needed, or the mask is cached too;
        // otherwise the map is read again to build the mask while the cached dye is kept.
        if (have && (!driven || Dyed.TryGetValue(key + "|glow", out mask) && mask != null))
        {
            if (!driven) mask = null;
            return got;
        }
        // Halved until no side passes the cap.
        int w = source.width, h = source.height;
        // Each side is halved on its own: 4096 by 2048 becomes 1024 by 512.
        while (w > MostTexture || h > MostTexture) { w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2); }
        // The active render texture is kept and put back in finally, so the readback does not
        // leave the game drawing into the temporary texture.
        RenderTexture held = RenderTexture.active;
        RenderTexture small = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            // Resampled to the cap before it is read back: a full 4096 map costs 64 MB uncompressed,
            // a 1024 map 4 MB.
            Graphics.Blit(source, small);
            RenderTexture.active = small;
            Texture2D read = new(w, h, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            Color32[] px = read.GetPixels32();
            UnityEngine.Object.DestroyImmediate(read);
            // The mask marks where the accent takes over, so only the runes glow.
            Color32[] masked = driven ? new Color32[px.Length] : null;
            bool carved = false;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 p = px[i];
                // Brightness from weights 0.3, 0.59 and 0.11. A pixel of (200, 150, 100) gives
                // 0.59.
                float light = (p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) / 255f;
                Color tone;
                if (cloth)
                    tone = wear.Cloth * (0.3f + 0.95f * light);
                else
                {
                    const float read52 = 0.52f;
                    const float read80 = 0.80f;
                    // Brightness at or below 0.52 keeps the dark tone and at or above 0.80 takes
                    // the accent fully; 0.66 gives a blend of about 0.5.
                    float gold = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(read52, read80, light));
                    tone = Color.Lerp(wear.Dark * (0.55f + 1.2f * light), wear.Accent * (0.55f + 0.6f * light), gold);
                    if (driven)
                    {
                        byte cut = (byte)Mathf.RoundToInt(gold * 255f);
                        masked[i] = new Color32(cut, cut, cut, 255);
                        // A mask with no pixel above 8 of 255 counts as empty and is kept in
                        // Unlit, so it is not read again.
                        carved |= cut > 8;
                    }
                }
                px[i] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(tone.r) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(tone.g) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(tone.b) * 255f),
                    p.a);
            }
            // A dye already cached is kept, and only the mask is new.
            if (!have)
            {
                got = new Texture2D(w, h, TextureFormat.RGBA32, true);
                got.name = source.name + "_Ulfhednar";
                got.SetPixels32(px);
                // Apply with makeNoLongerReadable frees the CPU copy; the dyed map cannot be read
                // back later.
                got.Apply(true, true);
                Dyed[key] = got;
            }
            if (driven && carved)
            {
                mask = new Texture2D(w, h, TextureFormat.RGBA32, true);
                mask.name = source.name + "_UlfhednarGlow";
                mask.SetPixels32(masked);
                mask.Apply(true, true);
                Dyed[key + "|glow"] = mask;
            }
            else if (driven) Unlit.Add(key);
            return got;
        }
        finally
        {
            RenderTexture.active = held;
            RenderTexture.ReleaseTemporary(small);
        }
    }

    static T Art<T>(UlfhednarWear wear, string name) where T : UnityEngine.Object
    {
        // A swapped-in custom model answers the art request under its name.
        if (typeof(T) == typeof(GameObject)
            && SupporterLegendaries.Swapped.Count > 0 && name is not null
            && SupporterLegendaries.Swapped.TryGetValue(name, out GameObject swapped) && swapped != null)
            return swapped as T;
        // The Vault pack carries the same asset names in its own bundle.
        if (wear is not null && VaultPack.IsVaultBundle(wear.Bundle))
            return VaultPack.Asset<T>(wear.Bundle, name);
        AssetBundle bundle = Bundles.Open("cysara_legendaries.bundle");
        if (bundle == null) return null;
        _art ??= new HashSet<string>(
            bundle.GetAllAssetNames().Select(Path.GetFileNameWithoutExtension),
            StringComparer.OrdinalIgnoreCase);
        if (!_art.Contains(name)) return null;
        try { return bundle.LoadAsset<T>(name); }
        catch (Exception ex)
        {
            Plugin.Detail("Supporter legendaries: " + name + " is in the legendaries bundle but would not load (" + ex.Message + ").");
            return null;
        }
    }

    /// <summary>The layer of the piece's skinned body, or of the prefab where it has none.</summary>
    static int LayerOf(GameObject prefab)
    {
        Transform body = prefab.transform.Find("attach_skin");
        return body != null ? body.gameObject.layer : prefab.layer;
    }

    /// <summary>
    /// One wolf pauldron per shoulder, each on its own seat with the suit's lift and out offsets.
    /// Returns the number made.
    /// </summary>
    static int Pauldrons(GameObject prefab, UlfhednarWear wear)
    {
        int made = 0;
        int layer = LayerOf(prefab);
        for (int side = -1; side <= 1; side += 2)
        {
            string component = side < 0 ? "LeftShoulder" : "RightShoulder";
            GameObject seat = new GameObject("attach_" + component);
            seat.SetActive(false);
            seat.transform.SetParent(prefab.transform, false);
            seat.transform.localPosition = Vector3.zero;
            seat.transform.localRotation = Quaternion.identity;
            seat.transform.localScale = Vector3.one;
            UlfhednarSeat pauldron = seat.AddComponent<UlfhednarSeat>();
            pauldron.Lift = wear.Lift;
            pauldron.Out = wear.Out;
            pauldron.Ahead = wear.Ahead;
            pauldron.Side = side;
            pauldron.Turn = wear.Turn;

            GameObject model = Model(wear, side < 0 ? "PauldronL" : "PauldronR", wear.Accent, wear.Size);
            if (model == null) { UnityEngine.Object.DestroyImmediate(seat); continue; }
            model.transform.SetParent(seat.transform, false);
            Layer(seat, layer);
            made++;
        }
        return made;
    }

    /// <summary>
    /// One bone seat per part the suit lists, each carrying its bundled model, optionally moved
    /// onto the game's creature shader and made two-sided. A part missing from the bundle is left
    /// off with a warning.
    /// </summary>
    static int BoneParts(GameObject prefab, UlfhednarWear wear)
    {
        int made = 0;
        int layer = LayerOf(prefab);
        foreach (var entry in wear.Parts)
        {
            GameObject art = Art<GameObject>(wear, wear.Models + entry.Key);
            if (art == null)
            {
                Plugin.Log.LogWarning($"Supporter legendaries: " + wear.Models + entry.Key + " is not in " + wear.Bundle + ", so it is left off.");
                continue;
            }
            GameObject seat = new GameObject("attach_" + entry.Value);
            seat.SetActive(false);
            seat.transform.SetParent(prefab.transform, false);
            seat.AddComponent<BoneSeat>();
            GameObject model = UnityEngine.Object.Instantiate(art, seat.transform, false);
            model.name = wear.Models + entry.Key;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.SetActive(true);
            if (wear.GameShader)
                GameShade(model, wear.Gloss >= 0f ? Mathf.Clamp01(wear.Gloss) : 0.1f, ArmourTemplates);
            if (wear.TwoSided) TwoSide(model);
            Layer(seat, layer);
            made++;
        }
        return made;
    }

    static GameObject BackPiece(GameObject prefab, UlfhednarWear wear)
    {
        GameObject seat = new GameObject("attach_Spine");
        seat.SetActive(false);
        seat.transform.SetParent(prefab.transform, false);
        UlfhednarSeat back = seat.AddComponent<UlfhednarSeat>();
        back.Lift = wear.BackLift;
        back.Out = 0f;
        back.Ahead = wear.BackAhead;
        back.Side = 0f;
        back.Turn = Vector3.zero;
        back.Head = true;

        GameObject model = Model(wear, wear.BackPart, wear.Dark, wear.Size);
        if (model == null) { UnityEngine.Object.DestroyImmediate(seat); return null; }
        model.transform.SetParent(seat.transform, false);
        Layer(seat, LayerOf(prefab));
        return seat;
    }

    /// <summary>
    /// Hands a prefab's helm parts holder to the crest table: a stale or earlier holder entry is
    /// dropped, and where a crest is already held the holder is parented under it instead.
    /// </summary>
    internal static void HelmParts(GameObject prefab, GameObject holder)
    {
        if (prefab == null) return;
        int key = prefab.name.GetStableHashCode();
        // A stale entry or the holder from an earlier call is dropped; a real crest is kept.
        if (Crests.TryGetValue(key, out GameObject held) && (held == null || held.name == HelmPartsName))
            Crests.Remove(key);
        if (holder == null) return;
        if (Crests.TryGetValue(key, out GameObject crest) && crest != null)
        { holder.transform.SetParent(crest.transform, false); holder.SetActive(true); }
        else Crests[key] = holder;
    }

    /// <summary>
    /// The helm's crest template: on a bone seat with its bundled model and an optional hood kept
    /// off, or on an offset seat with a model. Returns null where the model is missing.
    /// </summary>
    static GameObject Crest(GameObject prefab, UlfhednarWear wear)
    {
        GameObject grip = new GameObject("MP_UlfhednarCrest");
        grip.SetActive(false);
        grip.transform.SetParent(prefab.transform, false);
        if (wear.CrestOnBone)
        {
            grip.AddComponent<BoneSeat>();
            GameObject art = Art<GameObject>(wear, wear.Models + wear.CrestPart);
            // A missing model leaves no seat behind.
            if (art == null) { UnityEngine.Object.DestroyImmediate(grip); return null; }
            GameObject head = UnityEngine.Object.Instantiate(art, grip.transform, false);
            head.name = wear.Models + wear.CrestPart;
            head.transform.localPosition = Vector3.zero;
            head.transform.localRotation = Quaternion.identity;
            head.SetActive(true);
            if (wear.TwoSided)
            {
                GameShade(head, wear.Gloss >= 0f ? Mathf.Clamp01(wear.Gloss) : 0.1f, ArmourTemplates);
                TwoSide(head);
            }
            GameObject headArt = string.IsNullOrEmpty(wear.HoodPart) ? null : Art<GameObject>(wear, wear.Models + wear.HoodPart);
            if (headArt != null)
            {
                GameObject hood = UnityEngine.Object.Instantiate(headArt, grip.transform, false);
                hood.name = wear.Models + wear.HoodPart;
                hood.transform.localPosition = Vector3.zero;
                hood.transform.localRotation = Quaternion.identity;
                // The hood starts off; the UlfhednarHood component holds which of the two shows.
                hood.SetActive(false);
                UlfhednarHood carry = grip.AddComponent<UlfhednarHood>();
                carry.Helm = head;
                carry.Hood = hood;
            }
            Layer(grip, LayerOf(prefab));
            return grip;
        }
        UlfhednarSeat seat = grip.AddComponent<UlfhednarSeat>();
        seat.Lift = wear.Lift;
        seat.Out = 0f;
        seat.Ahead = wear.Ahead;
        seat.Side = 0f;
        seat.Turn = wear.Turn;
        seat.Head = true;
        GameObject model = Model(wear, wear.CrestPart, wear.Dark, wear.Size);
        if (model == null) { UnityEngine.Object.DestroyImmediate(grip); return null; }
        model.transform.SetParent(grip.transform, false);
        Layer(grip, LayerOf(prefab));
        return grip;
    }

    /// <summary>
    /// Turns culling off on every material of the model, with two-sided normals where the shader
    /// has them, so a part shows from both sides. Returns the material count.
    /// </summary>
    internal static int TwoSide(GameObject model)
    {
        int done = 0;
        if (model == null) return done;
        foreach (Renderer rendered in model.GetComponentsInChildren<Renderer>(true))
        {
            if (rendered == null || rendered is ParticleSystemRenderer) continue;
            foreach (Material material in rendered.sharedMaterials)
            {
                if (material == null || !material.HasProperty("_Cull")) continue;
                material.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                if (material.HasProperty("_TwoSidedNormals")) material.SetFloat("_TwoSidedNormals", 1f);
                done++;
            }
        }
        return done;
    }


    static void Layer(GameObject made, int layer)
    {
        foreach (Transform child in made.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = layer;
    }

    /// <summary>
    /// The bundled model, or — where the bundle lacks it — the largest mesh of a stock prefab,
    /// tinted and scaled to the given size. Where neither exists the piece is left off with a
    /// warning.
    /// </summary>
    static GameObject Model(UlfhednarWear wear, string part, Color tone, float size)
    {
        GameObject art = Art<GameObject>(wear, wear.Models + part);
        if (art != null)
        {
            GameObject made = UnityEngine.Object.Instantiate(art);
            made.name = wear.Models + part;
            made.transform.localPosition = Vector3.zero;
            made.transform.localRotation = Quaternion.identity;
            made.SetActive(true);
            return made;
        }
        GameObject stock = PrefabManager.Instance.GetPrefab(wear.StandIn);
        MeshFilter carry = null;
        float best = 0f;
        if (stock != null)
            foreach (MeshFilter found in stock.GetComponentsInChildren<MeshFilter>(true))
            {
                if (found == null || found.sharedMesh == null || found.GetComponent<MeshRenderer>() == null) continue;
                Vector3 s = found.sharedMesh.bounds.size;
                float volume = s.x * s.y * s.z;
                // The stock mesh with the largest bounding volume is taken.
                if (volume <= best) continue;
                best = volume;
                carry = found;
            }
        if (carry == null)
        {
            Plugin.Log.LogWarning($"Supporter legendaries: the game has no " + wear.StandIn + " to carve a stand in " + part + " from, so it is left off.");
            return null;
        }
        GameObject root = new GameObject("MP_UlfhednarStandIn_" + part);
        GameObject model = new GameObject("model");
        model.transform.SetParent(root.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = carry.sharedMesh;
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        Material[] mats = ((Renderer)carry.GetComponent<MeshRenderer>()).sharedMaterials;
        Material[] painted = new Material[mats.Length];
        for (int i = 0; i < mats.Length; i++)
        {
            if (mats[i] == null) continue;
            painted[i] = new Material(mats[i]);
            painted[i].name = Strip(mats[i].name) + "_Ulfhednar";
            if (painted[i].HasProperty("_Color")) painted[i].SetColor("_Color", tone);
            if (painted[i].HasProperty("_MetalColor")) painted[i].SetColor("_MetalColor", tone);
            if (painted[i].HasProperty("_EmissionColor")) painted[i].SetColor("_EmissionColor", Color.black);
        }
        renderer.sharedMaterials = painted;
        Bounds bounds = carry.sharedMesh.bounds;
        float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // Scaled so the longest side matches the given size: a longest side of 2 with size 0.5
        // gives a factor of 0.25.
        float factor = largest > 0.001f ? size / largest : 1f;
        model.transform.localScale = Vector3.one * factor;
        // The mesh is centred on the seat: its bounds centre is moved to the origin after scaling.
        model.transform.localPosition = -bounds.center * factor;
        return root;
    }

    /// <summary>Hangs the crest on the worn helm, rebuilt only when the helm, its hash or the crest template changes.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    static void Crown(VisEquipment __instance)
    {
        if (__instance == null || HelmetShown is null || HelmetHash is null) return;
        GameObject shown = HelmetShown(__instance);
        // A destroyed helm instance compares equal to null but is not a true null; setting it to a
        // true null keeps the later reference checks right.
        if (shown == null) shown = null;
        int had = shown != null ? HelmetHash(__instance) : 0;
        GameObject crest = null;
        if (shown != null && Crests.TryGetValue(had, out GameObject template) && template != null)
            crest = template;
        Crested seen = Seen.TryGetValue(__instance, out var recorded) ? recorded : null;
        if (seen is null)
        {
            // A helm never crested with nothing to crest now needs no record.
            if (crest == null) return;
        }
        else if ((object)seen.Helmet == shown && seen.Hash == had && (object)seen.Template == crest) return;
        try
        {
            // The old crest and any leftover crest children on the helm go before the new one is
            // made, so a helm never wears two.
            Uncrown(__instance, seen);
            // Without a helm, a template or a helm slot the record is dropped, so the next call
            // starts fresh.
            if (shown == null || crest == null || __instance.m_helmet == null) { Seen.Remove(__instance); return; }
            seen ??= new Crested();
            Seen[__instance] = seen;
            seen.Helmet = shown;
            seen.Hash = had;
            seen.Template = crest;
            GameObject copy = UnityEngine.Object.Instantiate(crest, __instance.m_helmet, false);
            seen.Crest = copy;
            copy.AddComponent<CrestTie>().Helm = shown;
            copy.name = crest.name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            Layer(copy, shown.layer);
            copy.SetActive(true);
        }
        catch (Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Supporter legendaries: the wolf crest could not be set on a helm, so that helm shows without it. This is only logged once. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Puts the helm piece's bone-seated skin parts on the wearer: each is cloned beside the body
    /// mesh and skinned to the body's own bones, so it follows the body.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    static void Hood(VisEquipment __instance)
    {
        if (__instance == null || HelmetShown is null || HelmetHash is null) return;
        GameObject copied = HelmetShown(__instance);
        // The marker rides the helm instance, so each instance is dressed once.
        if (copied == null || copied.TryGetComponent(out HoodDone _)) return;
        copied.AddComponent<HoodDone>();
        try
        {
            GameObject piece = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(HelmetHash(__instance)) : null;
            SkinnedMeshRenderer body = __instance.m_bodyModel;
            if (piece == null || body == null || body.transform.parent == null) return;
            // The first attach socket is the piece's own; later attach_skin sockets on a bone
            // seat are cloned onto the body's bones.
            bool skin = false;
            foreach (Transform socket in piece.transform)
            {
                if (socket == null) continue;
                // The first attach or attach_skin socket belongs to the piece itself and is
                // skipped; only the later attach_skin sockets that carry a bone seat are cloned.
                bool root = !skin && (socket.name == "attach" || socket.name == "attach_skin");
                skin |= root;
                if (root || socket.name != "attach_skin" || socket.GetComponent<BoneSeat>() == null) continue;
                GameObject tie = UnityEngine.Object.Instantiate(socket.gameObject, body.transform.parent, false);
                tie.transform.localPosition = Vector3.zero;
                tie.transform.localRotation = Quaternion.identity;
                foreach (SkinnedMeshRenderer rendered in tie.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                { rendered.rootBone = body.rootBone; rendered.bones = body.bones; }
                foreach (Collider collider in tie.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(collider);
                // The tie points at the helm instance that was dressed, not at the helm slot.
                tie.AddComponent<CrestTie>().Helm = copied;
                Layer(tie, copied.layer);
                tie.SetActive(true);
            }
        }
        catch (Exception ex)
        {
            if (!_hoodWarned)
            {
                _hoodWarned = true;
                Plugin.Log.LogWarning("Supporter legendaries: a hood skinned to the body could not be put on with its helm, so that helm shows without it. This is only logged once. " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The first material running the game's creature shader on the first of the named items the
    /// game has, cached by the first name; where none is found, the parts keep their own shader.
    /// </summary>
    static Material CreatureTemplate(string[] names)
    {
        string key = names[0];
        if (CreatureTemplates.TryGetValue(key, out Material held)) return held;
        if (ObjectDB.instance == null) return null;
        foreach (string name in names)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            foreach (Renderer rendered in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in rendered.sharedMaterials)
                    if (material != null && material.shader != null && material.shader.name == "Custom/Creature")
                    {
                        CreatureTemplates[key] = material;
                        return material;
                    }
        }
        // A miss is cached as null, so the search and the message happen only once per first name.
        CreatureTemplates[key] = null;
        Plugin.Log.LogInfo($"Supporter legendaries: no " + key + " material with the game's creature shader was found, so those parts keep their own shader.");
        return null;
    }

    /// <summary>
    /// The game's creature shader copies of the model's Standard materials, built once per source
    /// material.
    /// </summary>
    static readonly Dictionary<Material, Material> GameMade = new();

    internal static int GameShade(GameObject model, float gloss, string[] templates)
    {
        Material template = CreatureTemplate(templates);
        if (template == null || model == null) return 0;
        int done = 0;
        foreach (Renderer rendered in model.GetComponentsInChildren<Renderer>(true))
        {
            if (rendered == null || rendered is ParticleSystemRenderer or TrailRenderer or LineRenderer) continue;
            if (LegendLit.Skipped(rendered)) continue;
            Material[] sources = rendered.sharedMaterials;
            bool any = false;
            for (int i = 0; i < sources.Length; i++)
            {
                Material source = sources[i];
                // Only Standard materials are moved onto the creature shader.
                if (source == null || source.shader == null || source.shader.name != "Standard") continue;
                // One copy per source material, shared by every model using it.
                if (!GameMade.TryGetValue(source, out Material own) || own == null)
                {
                    own = Creature(template, source, gloss);
                    GameMade[source] = own;
                }
                sources[i] = own;
                any = true;
                done++;
            }
            if (any) rendered.sharedMaterials = sources;
        }
        return done;
    }

    static Material Creature(Material template, Material ours, float gloss)
    {
        Material own = new(template);
        own.name = ours.name + "_Game";
        foreach (string slot in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            if (own.HasProperty(slot)) own.SetTexture(slot, ours.HasProperty(slot) ? ours.GetTexture(slot) : null);
        if (own.HasProperty("_Color")) own.SetColor("_Color", Color.white);
        if (own.HasProperty("_MetalColor")) own.SetColor("_MetalColor", Color.white);
        if (own.HasProperty("_EmissionColor")) own.SetColor("_EmissionColor", ours.HasProperty("_EmissionColor") ? ours.GetColor("_EmissionColor") : Color.black);
        if (own.HasProperty("_BumpScale") && ours.HasProperty("_BumpScale")) own.SetFloat("_BumpScale", ours.GetFloat("_BumpScale"));
        if (own.HasProperty("_Cutoff") && ours.HasProperty("_Cutoff")) own.SetFloat("_Cutoff", ours.GetFloat("_Cutoff"));
        foreach (string slot in new[] { "_Glossiness", "_MetalGloss" })
            if (own.HasProperty(slot)) own.SetFloat(slot, gloss);
        // Metallic is zeroed; the metal look comes from the metal map and colour slots.
        if (own.HasProperty("_Metallic")) own.SetFloat("_Metallic", 0f);
        foreach (string keyword in new[] { "_ALPHATEST_ON", "_NORMALMAP", "_EMISSION", "_METALLICGLOSSMAP" })
            if (ours.IsKeywordEnabled(keyword)) own.EnableKeyword(keyword);
            else own.DisableKeyword(keyword);
        own.SetOverrideTag("RenderType", ours.GetTag("RenderType", false, "Opaque"));
        own.renderQueue = ours.renderQueue;
        own.globalIlluminationFlags = ours.globalIlluminationFlags;
        return own;
    }

    static void Uncrown(VisEquipment vis, Crested seen)
    {
        if (seen is not null && seen.Crest != null)
        {
            seen.Crest.SetActive(false);
            UnityEngine.Object.Destroy(seen.Crest);
        }
        if (seen is not null) seen.Crest = null;
        Transform helm = vis != null ? vis.m_helmet : null;
        if (helm == null) return;
        Leftover.Clear();
        foreach (Transform child in helm)
            if (child != null && child.name.StartsWith(Ours, StringComparison.Ordinal))
                Leftover.Add(child.gameObject);
        // Disabled before Destroy, because Destroy takes effect only at the end of the frame and
        // the part would show until then.
        foreach (GameObject gone in Leftover) { gone.SetActive(false); UnityEngine.Object.Destroy(gone); }
        Leftover.Clear();
    }

    /// <summary>An additive overlay on render queue 3500 that draws over occluded geometry.</summary>
    static Material Ghost(Color tint)
    {
        // One material per tint, shared by every marked foe with that tint.
        if (Ghosts.TryGetValue(tint, out Material held)) return held;
        // Once the shader is found missing it is not searched for again; marked foes then only
        // glow.
        if (_ghostMissing) return null;
        Shader shader = Shader.Find("Hidden/Internal-Colored");
        if (shader == null)
        {
            _ghostMissing = true;
            Plugin.Log.LogInfo($"Supporter legendaries: Wolf Sight has no shader that draws through walls here, so marked foes only glow.");
            return null;
        }
        Material ghost = new(shader);
        ghost.name = "MP_UlfhednarSight";
        // Additive blending with ZTest Always and no depth write: the tint is added on top of
        // whatever lies in front, which is what lets the foe show through walls.
        ghost.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        ghost.SetInt("_DstBlend", (int)BlendMode.One);
        ghost.SetInt("_Cull", (int)CullMode.Off);
        ghost.SetInt("_ZWrite", 0);
        ghost.SetInt("_ZTest", (int)CompareFunction.Always);
        ghost.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 0.35f));
        ghost.renderQueue = 3500;
        Ghosts[tint] = ghost;
        return ghost;
    }

    /// <summary>
    /// Puts one foe in range under the sight: its emission glows in the tint and its renderers
    /// get the see-through overlay. An already-marked foe's window restarts; past the cap the
    /// oldest mark makes way.
    /// </summary>
    internal static void Mark(Player player, Character who, WolfSight rule, ItemDrop.ItemData item)
    {
        float growth = Growth(item);
        if (Vector3.Distance(player.transform.position, who.transform.position) > rule.RangeOf(growth)) return;
        if (!Sights.TryGetValue(who, out Sight sight))
        {
            // Only a new mark may cost another foe theirs: restarting a mark already held must
            // not make way for a full count.
            int held = rule.MostOf(growth);
            // The cap is checked only for a new foe; a foe that already has a mark keeps it, and
            // only its end time moves.
            if (Sights.Count >= held) Oldest();
            sight = new Sight();
            Sights[who] = sight;
            Glow(who, sight, rule);
        }
        sight.Until = Time.time + rule.LastsOf(growth);
        GameObject look = LegendFx.Steady(
            rule.Look, who.GetCenterPoint(), Quaternion.identity, 0.8f, 2f, FxNear.Push);
        if (look != null) LegendKit.Drench(look, rule.Tint, rule.Glow, false);
    }

    static void Glow(Character who, Sight sight, WolfSight rule)
    {
        if (LegendFx.Blind) return;
        if (MaterialMan.instance != null)
            MaterialMan.instance.SetValue(who.gameObject, EmissionId, rule.Tint * rule.Glow, false);
        Material ghost = Ghost(rule.Tint);
        if (ghost == null) return;
        foreach (Renderer rendered in who.GetComponentsInChildren<Renderer>())
        {
            // No more than MostGhosted renderers per foe get the overlay, however many the foe
            // has.
            if (sight.Ghosted.Count >= MostGhosted) break;
            if (rendered == null || rendered is not (SkinnedMeshRenderer or MeshRenderer) || !rendered.enabled) continue;
            Material[] sources = rendered.sharedMaterials;
            // The overlay is added as an extra material slot after the foe's own, so the renderer
            // draws its mesh once more with the ghost material.
            Material[] array = new Material[sources.Length + 1];
            Array.Copy(sources, array, sources.Length);
            array[sources.Length] = ghost;
            rendered.sharedMaterials = array;
            sight.Ghosted.Add(rendered);
        }
    }

    static void Fade(Character who, Sight sight)
    {
        foreach (Renderer rendered in sight.Ghosted)
        {
            // A destroyed renderer compares equal to null in Unity, so it is skipped.
            if (rendered == null) continue; // a renderer destroyed with its foe takes the ghost along
            Material[] current = rendered.sharedMaterials;
            List<Material> live = new(current.Length);
            foreach (Material material in current)
                if (material == null || !Ghosts.ContainsValue(material)) live.Add(material);
            rendered.sharedMaterials = live.ToArray();
        }
        sight.Ghosted.Clear();
        if (who != null && MaterialMan.instance != null)
            MaterialMan.instance.ResetValue(who.gameObject, EmissionId);
    }

    static void Oldest()
    {
        Character oldest = null;
        float soonest = float.MaxValue;
        foreach (var mark in Sights)
            if (mark.Value.Until < soonest) { soonest = mark.Value.Until; oldest = mark.Key; }
        // With no marks held, soonest stays at MaxValue and nothing is dropped.
        if (soonest < float.MaxValue) { Fade(oldest, Sights[oldest]); Sights.Remove(oldest); }
    }

    internal static void Forget()
    {
        foreach (var mark in Sights)
            Fade(mark.Key, mark.Value);
        Sights.Clear();
    }

    internal static void Calm()
    {
        _fury = 0;
        _shots = 0;
        Loaded.Clear();
        _furyHit = null;
        _pierceFrom = null;
    }

    internal static void Tick()
    {
        if (Sights.Count > 0)
        {
            Gone.Clear();
            foreach (var mark in Sights)
                if (mark.Key == null || mark.Key.IsDead() || Time.time >= mark.Value.Until)
                    Gone.Add(mark.Key);
            foreach (Character who in Gone)
            {
                // A foe can be in the list twice when it was destroyed, because destroyed foes all
                // compare equal to null; the lookup makes a second pass harmless.
                if (Sights.TryGetValue(who, out Sight sight)) Fade(who, sight);
                Sights.Remove(who);
            }
            Gone.Clear();
        }
        // Pruning runs every PruneEvery seconds and the allies count every AlliesEvery seconds,
        // not every frame. The start value of -10 lets the allies count run on the first tick.
        if (Time.time - _prunedAt > PruneEvery) { _prunedAt = Time.time; Prune(); }
        Player player = Player.m_localPlayer;
        // A dead or missing player also clears the low-health flag, so the mantle is armed again
        // after respawn.
        if (player == null || player.IsDead()) { _wasLow = false; return; }
        if (Time.time - _alliesAt > AlliesEvery) { _alliesAt = Time.time; _allies = Allies(player); }
        Mantle(player);
        Bar();
    }

    /// <summary>
    /// Drops the crest records whose VisEquipment is gone, with their crest clones, and the
    /// loaded projectiles that no longer exist, so neither piles up across a session.
    /// </summary>
    static void Prune()
    {
        Faded.Clear();
        foreach (var pair in Seen)
            if (pair.Key == null) Faded.Add(pair.Key);
        foreach (VisEquipment spent in Faded)
        {
            if (Seen.TryGetValue(spent, out Crested seen) && seen.Crest != null) UnityEngine.Object.Destroy(seen.Crest);
            Seen.Remove(spent);
        }
        Faded.Clear();
        Spent.Clear();
        foreach (Projectile loaded in Loaded) if (loaded == null) Spent.Add(loaded);
        foreach (Projectile spent in Spent) Loaded.Remove(spent);
        Spent.Clear();
    }

    /// <summary>
    /// The pack hide's allies count: tamed creatures and party or guild members within the
    /// rule's radius, held at the rule's most.
    /// </summary>
    static int Allies(Player player)
    {
        ItemDrop.ItemData item = Piece<PackHide>(player, "pack_hide", 1, out PackHide rule);
        if (item is null) return 0;
        float strength = Growth(item);
        float range = rule.RadiusOf(strength);
        long own = player.GetPlayerID();
        Vector3 at = player.transform.position;
        int near = 0;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == player || other.IsDead()) continue;
            // Squared distances avoid a square root; with a radius of 10 the limit is 100.
            if ((other.transform.position - at).sqrMagnitude > range * range) continue;
            if (other.IsTamed()) { near++; continue; }
            if (other is Player them)
            {
                long theirs = them.GetPlayerID();
                if (Parties.SameParty(own, theirs) || Guilds.SameGuild(own, theirs)) near++;
            }
        }
        // With 5 allies near and MostOf giving 3, the count is 3.
        return Mathf.Min(near, rule.MostOf(strength));
    }

    /// <summary>The red mantle looses once when health falls under its mark, off cooldown, and rearms once health is back a little above it.</summary>
    static void Mantle(Player player)
    {
        float health = player.GetHealthPercentage();
        ItemDrop.ItemData item = Piece<RedMantle>(player, "red_mantle", 1, out RedMantle rule);
        // With no piece worn the flag still follows health, so putting a piece on while already
        // low does not fire at once.
        if (item is null) { _wasLow = health < 0.3f; return; }
        bool low = health < rule.Below;
        // Fires only on the step from not-low to low, and only once the cooldown has run out.
        if (low && !_wasLow && Time.time >= _mantleReady) Loose(player, item, rule);
        if (low) _wasLow = true;
        else if (health >= rule.Below + MantleBack) _wasLow = false;
    }

    /// <summary>The red mantle: a ring of spirits around the player, and every foe in the ring takes fire damage and a push, scaled down against players.</summary>
    static void Loose(Player player, ItemDrop.ItemData item, RedMantle rule)
    {
        float grown = Growth(item);
        float range = rule.RadiusOf(grown);
        _mantleReady = Time.time + rule.CooldownOf(grown);
        Vector3 high = player.GetCenterPoint();
        try
        {
            int cinders = LegendFx.Many(rule.SpiritsOf(grown), rule.SpiritsOf(grown));
            for (int i = 0; i < cinders; i++)
            {
                // The spirits are spread evenly: with 6 spirits they sit 60 degrees apart on a
                // ring at 0.6 of the radius.
                float angle = i * (360f / cinders);
                Vector3 heading = Quaternion.Euler(0f, angle, 0f) * player.transform.forward;
                GameObject spirit = LegendFx.Steady(
                    rule.Look, player.transform.position + heading * (range * 0.6f) + Vector3.up * 0.4f,
                    Quaternion.LookRotation(heading), Mathf.Lerp(0.8f, 1.3f, grown), 3f, FxNear.Ground);
                if (spirit != null) LegendKit.Drench(spirit, rule.Tint, rule.Glow, false);
            }
            OdinsTwinBlades.Show(rule.Howl, high);
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == player || other.IsDead()) continue;
                if (Vector3.Distance(other.transform.position, player.transform.position) > range) continue;
                bool pvp = other.IsPlayer();
                if (pvp ? !CysaRa.Api.PowerApi.CanHit(player, other, true) : !LegendPowers.Foe(player, other)) continue;
                Vector3 from = other.transform.position - player.transform.position;
                from.y = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_fire = rule.FireOf(grown) * (pvp ? rule.Pvp : 1f);
                hit.m_pushForce = rule.PushOf(grown) * (pvp ? rule.Pvp : 1f);
                // 100 makes every hit on a creature stagger; players and bosses take only the
                // normal stagger.
                hit.m_staggerMultiplier = pvp || other.IsBoss() ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_point = other.GetCenterPoint();
                // A foe standing on the player has no flat direction to push along, so the
                // player's facing is used.
                hit.m_dir = from.sqrMagnitude < 0.01f ? player.transform.forward : from.normalized;
                hit.SetAttacker(player);
                other.Damage(hit);
            }
            LegendKit.Shout(player, "legend_allarix_ulfhednar_mantle_loosed");
        }
        catch (Exception ex) { LegendKit.Warn("the red mantle did not howl", ex); }
    }

    /// <summary>The fury rule, met when enough worn pieces of the suit carry it.</summary>
    static bool Fury(Player player, out UlfhedinnFury rule, out float growth) =>
        Set(player, "ulfhedinn_fury", 3, out rule, out growth);

    /// <summary>Counts a kill towards the fury while no fury shots are loaded; enough kills load the shots.</summary>
    internal static void Killed(Player player, Character victim)
    {
        // While shots are loaded, kills do not count, so the bar never fills again until the last
        // shot is spent.
        if (player == null || victim == null || _shots > 0
            || !Fury(player, out var rule, out float growth)) return;
        _fury++;
        // With KillsOf giving 5, the fifth kill resets the count to 0 and loads ShotsOf shots.
        if (_fury < rule.KillsOf(growth)) return;
        _fury = 0;
        _shots = rule.ShotsOf(growth);
        LegendKit.Shout(player, "legend_allarix_ulfhednar_fury_full", _shots.ToString(CultureInfo.InvariantCulture));
        OdinsTwinBlades.Show(rule.Howl, player.GetCenterPoint());
        GameObject held = LegendFx.Steady(
            rule.Look, player.GetCenterPoint(), Quaternion.identity, 1.2f, 2f, FxNear.Ground);
        if (held != null) LegendKit.Drench(held, rule.Tint, 1.2f * 2f, false);
    }

    /// <summary>The fury bar: built once when a HUD is showing, polled after; its label names the kills counted, or the shots still loaded.</summary>
    static void Bar()
    {
        if (_barMade || GUIManager.IsHeadless())
        {
            if (_barMade) ApiBars.Tick();
            return;
        }
        _barMade = true;
        ApiBars.Add(new CysaRa.Api.BarSpec
        {
            Id = BarId,
            LabelToken = Loc.Token("legend_allarix_ulfhednar_fury_bar"),
            Fill = new Color(0.85f, 0.06f, 0.06f, 1f),
            Visible = () => Fury(Player.m_localPlayer, out _, out _),
            Value = () =>
            {
                Fury(Player.m_localPlayer, out var rule, out float growth);
                // While shots are loaded, or without a rule, the bar shows full (the kill target,
                // or 1 when there is no rule); otherwise it shows the kills counted so far.
                return _shots > 0 || rule is null ? rule?.KillsOf(growth) ?? 1 : _fury;
            },
            Max = () =>
            {
                Fury(Player.m_localPlayer, out var rule, out float growth);
                return rule is null ? 1f : rule.KillsOf(growth);
            },
            Word = () =>
            {
                if (_shots > 0)
                    return Loc.T("legend_allarix_ulfhednar_fury_loaded", _shots.ToString(CultureInfo.InvariantCulture));
                Fury(Player.m_localPlayer, out var rule, out float growth);
                return Loc.T("legend_allarix_ulfhednar_fury_word", _fury.ToString(CultureInfo.InvariantCulture), (rule is null ? 1 : rule.KillsOf(growth)).ToString(CultureInfo.InvariantCulture));
            },
        });
    }

    static bool Foe(Player player, Character who)
    {
        if (!who.IsPlayer()) return LegendPowers.Foe(player, who);
        return CysaRa.Api.PowerApi.CanHit(player, who, true);
    }

    /// <summary>
    /// After the local player's ranged hit: a fury hit recorded by the prefix pierces on, and a
    /// bow or crossbow hit on a foe puts the foe under Wolf Sight.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static void Sighted(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (__instance == null || hit is null || player == null || __instance == player) return;
        if (!hit.m_ranged || !GameAccess.ByLocal(hit, player)) return;
        // A pierce hit lands inside this postfix through Character.Damage; the flag stops that
        // nested hit from marking a foe or starting another pierce, so one fury arrow pierces
        // once.
        if (_piercing) return; // the pierce's own hit must not mark or pierce again
        try
        {
            // The prefix recorded the struck body; the pierce is taken only when this postfix runs
            // for that same body, and the record is cleared before Pierce runs so a nested Damage
            // cannot reuse it.
            if (_pierceFrom != null && _pierceFrom == __instance)
            {
                Character from = _pierceFrom;
                _pierceFrom = null;
                Pierce(player, from, _pierceHit, _pierceRule, _pierceGrowth);
            }
            if (hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows) return;
            ItemDrop.ItemData item = Piece<WolfSight>(player, "wolf_sight", 1, out WolfSight rule);
            if (item is not null && Foe(player, __instance)) Mark(player, __instance, rule, item);
        }
        catch (Exception ex) { LegendKit.Warn("the wolf sight blinked", ex); }
    }

    /// <summary>
    /// Before the local player's bow hit: a fury arrow bites harder and is recorded for the
    /// pierce, and the pack embers add a share of the hit as fire.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static void Kindled(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        if (__instance == null || hit is null || player == null || __instance == player
            || _piercing || !hit.m_ranged || hit.m_skill != Skills.SkillType.Bows) return;
        if (!GameAccess.ByLocal(hit, player)) return;
        try
        {
            bool pvp = __instance.IsPlayer();
            if (_furyHit != null && Fury(player, out var fury, out float grown))
            {
                // With BonusOf giving 0.5 against a creature the damage is scaled by 1.5; against
                // a player the bonus is first scaled by Pvp.
                hit.m_damage.Modify(1f + fury.BonusOf(grown) * (pvp ? fury.Pvp : 1f));
                // The pierce is taken from this hit once it has landed.
                _pierceFrom = __instance;
                // A clone, because the hit itself is changed further below by the pack embers and
                // later by the game's own damage handling.
                _pierceHit = hit.Clone();
                _pierceRule = fury;
                _pierceGrowth = grown;
            }
            if (!Set(player, "pack_embers", 2, out PackEmbers embers, out float kept)) return;
            // The fire is a share of the damage total after any fury bonus: a 100 damage hit with
            // a 0.2 share gains 20 fire.
            hit.m_damage.m_fire += hit.m_damage.GetTotalDamage() * embers.ShareOf(kept) * (pvp ? embers.Pvp : 1f);
        }
        catch (Exception ex) { LegendKit.Warn("the pack embers went out", ex); }
    }

    /// <summary>
    /// The fury arrow flies on past the struck body along its course and hits the nearest foe
    /// within the rule's reach and the pierce width of that line.
    /// </summary>
    static void Pierce(Player player, Character from, HitData was, UlfhedinnFury rule, float growth)
    {
        if (from == null || was is null || rule is null) return;
        Vector3 at = from.GetCenterPoint();
        Vector3 heading = was.m_dir;
        // A hit with no direction falls back to the line from the player's centre to the struck
        // body.
        if (heading.sqrMagnitude < 0.01f) heading = at - player.GetCenterPoint();
        heading.Normalize();
        float reach = rule.ReachOf(growth);
        Character next = null;
        float nextAt = reach;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == from || other == player || other.IsDead()) continue;
            if (!Foe(player, other)) continue;
            Vector3 to = other.GetCenterPoint() - at;
            // Only foes at least 0.2 ahead of the struck body, along the arrow's course and within
            // the reach, are counted; nextAt shrinks with every foe found, so the nearest one
            // wins.
            float ahead = Vector3.Dot(to, heading);
            if (ahead <= 0.2f || ahead > nextAt) continue;
            // The nearest body within the arrow's width along the line is the one hit.
            if ((to - heading * ahead).magnitude > PierceWidth) continue;
            nextAt = ahead;
            next = other;
        }
        if (next == null) return;
        HitData barb = new HitData();
        barb.m_damage = was.m_damage;
        barb.m_damage.Modify(rule.PierceOf(growth) * (next.IsPlayer() ? rule.Pvp : 1f));
        barb.m_pushForce = was.m_pushForce * 0.5f;
        barb.m_ranged = true;
        barb.m_skill = Skills.SkillType.Bows;
        // The pierce raises no skill, so one arrow trains the bow once.
        barb.m_skillRaiseAmount = 0f;
        barb.m_hitType = HitData.HitType.EnemyHit;
        barb.m_point = next.GetCenterPoint();
        barb.m_dir = heading;
        barb.SetAttacker(player);
        // The flag is cleared in finally, so a throw inside Damage cannot leave every later ranged
        // hit ignored.
        _piercing = true;
        try { next.Damage(barb); }
        finally { _piercing = false; }
        LegendChain.Link(from, at, next, next.GetCenterPoint(), 0.35f, rule.Tint, 0.07f);
        GameObject impact = LegendFx.Steady(
            rule.Look, next.GetCenterPoint(), Quaternion.identity, 0.9f, 2f, FxNear.Push);
        if (impact != null) LegendKit.Drench(impact, rule.Tint, 1.1f * 2f, false);
    }

    /// <summary>
    /// An arrow the local player fires from a bow while fury shots are loaded carries the fury.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static void Nocked(Projectile __instance, Character owner, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (_shots <= 0 || __instance == null || player == null || owner != player
            || item is null || item.m_shared is null || item.m_shared.m_skillType != Skills.SkillType.Bows) return;
        if (!Fury(player, out var rule, out float growth)) return;
        // Every arrow of one release carries the fury, but a release spends one shot and howls
        // once per frame.
        Loaded.Add(__instance);
        // A release that spawns several projectiles in one frame calls Setup once per arrow; every
        // arrow is loaded, but only the first one in the frame spends a shot. With 3 shots loaded
        // and a 3-arrow release, all three arrows carry the fury and 2 shots remain.
        if (_shotFrame == Time.frameCount) return;
        _shotFrame = Time.frameCount;
        _shots--;
        OdinsTwinBlades.Show(rule.Howl, player.GetCenterPoint());
        if (_shots == 0) LegendKit.Say(player, "legend_allarix_ulfhednar_fury_spent");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Projectile), "OnHit")]
    static void Howling(Projectile __instance)
    {
        // Set before OnHit so the Damage prefix can tell a fury arrow from a plain one; null for
        // every arrow not loaded by Nocked.
        _furyHit = Loaded.Count > 0 && __instance != null && Loaded.Contains(__instance) ? __instance : null;
    }

    /// <summary>
    /// Clears the fury hit and any pending pierce once the arrow's hit is done, so neither
    /// carries over to a later hit.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Projectile), "OnHit")]
    static void Howled() { _furyHit = null; _pierceFrom = null; }

    /// <summary>
    /// The Hunter's Stride: the local player moves faster while drawing a bow.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    static void Stride(SEMan __instance, ref float speed)
    {
        Player player = Player.m_localPlayer;
        // ApplyStatusEffectSpeedMods runs for every SEMan; only the local player's counts.
        if (player == null || SemanOwner is null || __instance is null || SemanOwner(__instance) != player || !player.IsDrawingBow()) return;
        ItemDrop.ItemData item = Piece<HuntersStride>(player, "hunters_stride", 1, out HuntersStride rule);
        if (item is not null) speed *= 1f + rule.SpeedOf(Growth(item));
    }

    /// <summary>The Hunter's Stride also quiets the noise the local player makes while drawing a bow.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.AddNoise))]
    static void Hush(Character __instance, ref float range)
    {
        Player player = Player.m_localPlayer;
        if (player == null || __instance != player || !player.IsDrawingBow()) return;
        ItemDrop.ItemData item = Piece<HuntersStride>(player, "hunters_stride", 1, out HuntersStride rule);
        // The clamp stops a quiet share above 1 from making the range negative.
        if (item is not null) range *= Mathf.Clamp01(1f - rule.QuietOf(Growth(item)));
    }

    /// <summary>
    /// The pack hide: a hit on the local player from anyone else is cut by a share for every
    /// ally counted nearby, scaled against players.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
    static void Hidden(Character __instance, HitData hit)
    {
        Player player = Player.m_localPlayer;
        // _allies is the count Tick took last, up to AlliesEvery seconds old.
        if (__instance == null || hit is null || player == null || __instance != player || _allies <= 0 || player.IsDead()) return;
        Character attacker = hit.GetAttacker();
        // The player's own hits are not cut.
        if (attacker == player) return;
        ItemDrop.ItemData item = Piece<PackHide>(player, "pack_hide", 1, out PackHide rule);
        if (item is null) return;
        // With 3 allies, PerOf giving 0.05 and an attacker that is not a player, the cut is 0.15
        // and the hit is scaled by 0.85. The clamp keeps the factor between 0 and 1 when the cut
        // goes past 1.
        float cut = _allies * rule.PerOf(Growth(item)) * (attacker != null && attacker.IsPlayer() ? rule.Pvp : 1f);
        hit.ApplyModifier(Mathf.Clamp01(1f - cut));
    }

    /// <summary>
    /// Adds the resistance each worn suit piece grants to the local player's armour modifiers.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    static void Hardened(Player __instance, ref HitData.DamageModifiers mods)
    {
        if (__instance == null || __instance != Player.m_localPlayer) return;
        foreach (ItemDrop.ItemData piece in LegendGrowth.WornCached(__instance))
        {
            Legend legend = SupporterLegendaries.Of(piece);
            // Each worn piece adds its own resistance, so two pieces with the same resist apply it
            // twice.
            if (State<UlfhednarWear>(legend, "ulfhednar_wear") is { Resists: true } wear)
                mods.Apply(new List<HitData.DamageModPair>(1)
                {
                    new() { m_type = wear.Resist, m_modifier = wear.ModifierOf(piece, legend) },
                });
        }
    }

    /// <summary>
    /// Drops the marks and the fury when the local player dies or leaves.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    static void Fallen(Player __instance)
    {
        // The marks and the fury are dropped on death, so nothing carries past a respawn.
        if (__instance != null && __instance == Player.m_localPlayer) { Forget(); Calm(); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
    static void Leaving(Player __instance)
    {
        // Leaving also resets the low-health flag, which death leaves to Tick.
        if (__instance != null && __instance == Player.m_localPlayer) { Forget(); Calm(); _wasLow = false; }
    }

    sealed class Sight
    {
        internal float Until;
        internal readonly List<Renderer> Ghosted = new(8);
    }

    sealed class Crested
    {
        internal GameObject Helmet;
        internal int Hash;
        internal GameObject Template;
        internal GameObject Crest;
    }
}
