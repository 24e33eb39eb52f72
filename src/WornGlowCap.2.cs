/*
 * Lowers the glow of legendary armour in two ways. When the game attaches armour or an item, the
 * new objects are capped straight away if the item hash belongs to gear. After each
 * UpdateEquipmentVisuals, and at most every 0.5 s per wearer, the worn pieces and then every
 * renderer and light under the wearer are capped again, skipping anything under the hand or back
 * item instances. Emission is scaled so its brightest channel is Peak. A rarity shell tint is
 * scaled to ShellPeak with its alpha held to ShellAlpha, and lights are held to LampMost.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// <para>Softens the glow of legendary armour while it is worn: emission, rarity shells and lights on
/// the wearer are capped, while what is held in the hands or on the back keeps its own.</para>
/// </summary>
[HarmonyPatch]
internal static class WornGlowCap
{
    internal const float Peak = 0.35f;
    internal const float LampMost = 0.6f;
    internal const float ShellPeak = 0.5f;
    internal const float ShellAlpha = 0.25f;
    private static bool _warned;

    /// <summary>Looks at one wearer at most this often, in seconds.</summary>
    private const float Every = 0.5f;
    /// <summary>
    /// Counts every material whose colour was lowered. Comparing it before and after a call shows
    /// whether that call changed anything.
    /// </summary>
    internal static int Capped;

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    private static void Keep(VisEquipment __instance)
    {
        // The field accessors are found by name. If any one of them is missing, nothing is done
        // here.
        if (__instance == null || HelmShown == null || ChestShown == null || LegsShown == null || CapeShown == null) return;

        float now = Time.time;
        float due;
        if (Due.TryGetValue(__instance, out due) && now < due) return;
        // Once more than 256 wearers are tracked the whole map is emptied, so entries for wearers
        // that are gone cannot pile up. Every wearer is then due again at once.
        if (Due.Count > 256) Due.Clear();
        Due[__instance] = now + Every;

        // When no slot holds gear, the body sweep is skipped and other players' gear keeps its own
        // look.
        if (!(Wears(HelmHash, __instance) | Wears(ChestHash, __instance) | Wears(LegsHash, __instance) | Wears(CapeHash, __instance))) return;

        Late(HelmShown(__instance));
        Late(ChestHash, ChestShown, __instance);
        Late(LegsHash, LegsShown, __instance);
        Late(CapeHash, CapeShown, __instance);
        Body(__instance);
    }

    private static bool Wears(AccessTools.FieldRef<VisEquipment, int> hash, VisEquipment vis)
    {
        return hash != null && hash(vis) != 0 && Gear(hash(vis));
    }

    private static void Body(VisEquipment vis)
    {
        // The held-item accessors are resolved on first use, and missing fields are left out. If
        // none resolve, the lookup is tried again on the next call.
        if (HeldShown.Count == 0)
        {
            foreach (string field in Held)
            {
                AccessTools.FieldRef<VisEquipment, GameObject> held = SafeAccess.FieldRef<VisEquipment, GameObject>(field);
                if (held != null) HeldShown.Add(held);
            }
        }

        // Reused on each call to hold this wearer's hand and back items, so HeldBy can exclude
        // everything beneath them.
        Kept.Clear();
        foreach (AccessTools.FieldRef<VisEquipment, GameObject> held in HeldShown)
        {
            GameObject item = held(vis);
            if (item != null) Kept.Add(item.transform);
        }

        Transform root = vis.transform;
        foreach (Renderer shown in root.GetComponentsInChildren<Renderer>(true))
        {
            if (HeldBy(shown.transform)) continue;
            int before = Capped;
            if (Shell(shown)) CapShell(shown);
            else if (!LegendLit.Skipped(shown)) CapOne(shown);
            // Records which renderer was last lowered, for LastLate.
            if (Capped != before)
                LastLate = shown.name + " under " + (shown.transform.parent != null ? shown.transform.parent.name : "");
        }

        // Unlike Cap, inactive lights are not collected here. Only lights brighter than LampMost
        // are changed.
        foreach (Light lamp in root.GetComponentsInChildren<Light>())
        {
            if (lamp.intensity > LampMost && !HeldBy(lamp.transform))
            {
                lamp.intensity = LampMost;
                LastLamp = lamp.name;
            }
        }
    }

    private static bool HeldBy(Transform part)
    {
        for (int i = 0; i < Kept.Count; i++)
            if (part.IsChildOf(Kept[i])) return true;
        return false;
    }

    private static void Late(AccessTools.FieldRef<VisEquipment, int> hash, AccessTools.FieldRef<VisEquipment, List<GameObject>> shown, VisEquipment vis)
    {
        // Each slot is capped only when its own current item hash is gear.
        if (hash == null || hash(vis) == 0 || !Gear(hash(vis))) return;
        List<GameObject> made = shown(vis);
        if (made == null) return;
        for (int i = 0; i < made.Count; i++) Late(made[i]);
    }

    private static void Late(GameObject made)
    {
        int before = Capped;
        Cap(made);
        if (Capped != before && made != null) LastLate = made.name;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    private static void Armour(object[] __args, List<GameObject> __result)
    {
        if (__result == null || __args == null || __args.Length == 0) return;
        // The first argument is the item hash. Any other type, or a hash that is not gear, leaves
        // the result alone.
        if (!(__args[0] is int hash) || !Gear(hash)) return;
        foreach (GameObject made in __result) Cap(made);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    private static void Item(object[] __args, GameObject __result)
    {
        if (__result == null || __args == null || __args.Length == 0) return;
        if (!(__args[0] is int hash) || !Gear(hash)) return;
        Cap(__result);
    }

    /// <summary>Whether the item is one of CysaRa' own legendary helmets, chests, legs or capes.</summary>
    internal static bool Gear(int hash)
    {
        bool ours;
        // Both true and false answers are cached per hash. Without ObjectDB nothing is cached, so
        // the hash is checked again later.
        if (Ours.TryGetValue(hash, out ours)) return ours;
        if (ObjectDB.instance == null) return false;

        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        bool gear = false;
        if (item != null)
        {
            string name = prefab.name;
            ItemDrop.ItemData.ItemType type = item.m_itemData.m_shared.m_itemType;
            gear = (type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                    || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
                && (name.StartsWith("MP_Legend_", StringComparison.Ordinal)
                    || name.StartsWith("MP_Vault_", StringComparison.Ordinal)
                    || name.StartsWith("MP_Legend_AdminRegalia", StringComparison.Ordinal));
        }

        Ours[hash] = gear;
        return gear;
    }

    internal static void Cap(GameObject made)
    {
        if (made == null) return;
        // A failure is logged once and then stays silent, so the game's own visual update still
        // completes.
        try
        {
            foreach (Renderer shown in made.GetComponentsInChildren<Renderer>(true))
            {
                if (Shell(shown)) CapShell(shown);
                else if (!LegendLit.Skipped(shown)) CapOne(shown);
            }
            foreach (Light lamp in made.GetComponentsInChildren<Light>(true))
                lamp.intensity = Mathf.Min(lamp.intensity, LampMost);
        }
        catch (Exception ex)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Worn legendary glow could not be softened. This is only logged once. " + ex.Message);
            }
        }
    }

    private static bool Shell(Renderer shown)
    {
        return shown != null && shown.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal);
    }

    private static bool HotShell(Material mat)
    {
        if (mat == null || !mat.HasProperty(ShellTint)) return false;
        Color tint = mat.GetColor(ShellTint);
        // The thresholds sit just above ShellPeak and ShellAlpha, so a tint already capped to 0.5
        // and 0.25 is not hot again. Repeated passes leave it alone and do not raise Capped.
        return Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b)) > 0.501f || tint.a > 0.251f;
    }

    private static void CapShell(Renderer shown)
    {
        // Checks the shared materials first, because reading Renderer.materials makes per-renderer
        // copies. Renderers with nothing to cap are never copied.
        Material[] shared = shown.sharedMaterials;
        bool hot = false;
        for (int i = 0; i < shared.Length && !hot; i++) hot = HotShell(shared[i]);
        if (!hot) return;

        Material[] mats = shown.materials;
        for (int i = 0; i < mats.Length; i++)
        {
            if (!HotShell(mats[i])) continue;
            Color tint = mats[i].GetColor(ShellTint);
            float brightest = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // For example, tint (1, 0.5, 0.2, 0.8) is scaled by 0.5 to (0.5, 0.25, 0.1). The next
            // line then sets alpha to min(0.8, 0.25) = 0.25, from the original alpha.
            Color capped = brightest > ShellPeak ? tint * (ShellPeak / brightest) : tint;
            capped.a = Mathf.Min(tint.a, ShellAlpha);
            mats[i].SetColor(ShellTint, capped);
            Capped++;
        }
    }

    private static void CapOne(Renderer shown)
    {
        Material[] shared = shown.sharedMaterials;
        bool over = false;
        for (int i = 0; i < shared.Length && !over; i++) over = Over(shared[i]);
        if (!over) return;

        Material[] mats = shown.materials;
        for (int i = 0; i < mats.Length; i++)
        {
            if (!Over(mats[i])) continue;
            Color glow = mats[i].GetColor(LegendLit.Emission);
            float brightest = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
            // Over guarantees brightest exceeds Peak, so there is no division by zero. For
            // example, glow (2, 1, 0) times 0.175 becomes (0.35, 0.175, 0).
            mats[i].SetColor(LegendLit.Emission, glow * (Peak / brightest));
            Capped++;
        }
    }

    private static bool Over(Material mat)
    {
        if (mat == null || !mat.HasProperty(LegendLit.Emission)) return false;
        Color glow = mat.GetColor(LegendLit.Emission);
        return Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b)) > Peak;
    }

    private static readonly int ShellTint = Shader.PropertyToID("_Color");
    /// <summary>
    /// Per item hash, whether it is gear; the cache is never cleared.
    /// </summary>
    private static readonly Dictionary<int, bool> Ours = new Dictionary<int, bool>();
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmShown = SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown = SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
    private static readonly AccessTools.FieldRef<VisEquipment, int> HelmHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");
    /// <summary>
    /// When each wearer is next looked at, in Time.time seconds.
    /// </summary>
    private static readonly Dictionary<VisEquipment, float> Due = new Dictionary<VisEquipment, float>();
    /// <summary>
    /// Names of the last renderer and the last light lowered; they are only recorded here.
    /// </summary>
    internal static string LastLate = "";
    internal static string LastLamp = "";
    private static readonly string[] Held = new string[] { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" };
    private static readonly List<AccessTools.FieldRef<VisEquipment, GameObject>> HeldShown = new List<AccessTools.FieldRef<VisEquipment, GameObject>>();
    private static readonly List<Transform> Kept = new List<Transform>(4);
}
