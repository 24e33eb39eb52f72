using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace CysaRa.Content;

/// <summary>
/// The two things Ulfarr leaves behind, each cloned from a prefab the game already has, restyled, and told apart by
/// a name of its own.
///
///   <c>MP_UlfarrTrophy</c>  is based on <c>TrophyFenring</c>, wearing his model.
///   <c>MP_CapeUlfarr</c>    is based on <c>CapeWolf</c>, wearing his fur.
/// </summary>
internal static class UlfarrPrize
{
    /// <summary>
    /// Names of the finished items; other code can look them up by these.
    /// </summary>
    internal const string TrophyName = "MP_UlfarrTrophy";
    internal const string CapeName = "MP_CapeUlfarr";

    private const string TrophyBase = "TrophyFenring";
    private const string CapeBase = "CapeWolf";
    private const string TrophyAsset = "MP_UlfarrTrophy";
    private const string PeltAsset = "MP_UlfarrPelt";
    private const string Worn = "attach_skin";

    /// <summary>
    /// Set before anything is built, so a second call returns at once even when the first left one
    /// of the items out.
    /// </summary>
    private static bool _made;

    /// <summary>Rime, the tint laid over the cape's fur.</summary>
    private static readonly Color Rime = new Color(0.82f, 0.88f, 0.96f, 1f);

    /// <summary>
    /// Keyed by the source material, so each shared material is copied once and every renderer
    /// using it gets the same copy. Entries are kept for as long as the process runs.
    /// </summary>
    private static readonly Dictionary<Material, Material> Furred = new Dictionary<Material, Material>();

    /// <summary>
    /// Whether a part sits under a transform with the given name, looking no higher than the root.
    /// </summary>
    private static bool Under(Transform part, Transform root, string name)
    {
        // The walk stops at root without testing root's own name, so a match on the copy itself
        // never counts. A null parent ends it when the part lies outside root.
        for (Transform at = part; at != null && at != root; at = at.parent)
        {
            if (at.name == name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Put a copy of Ulfarr's rig on it in place of what it was carrying.
    ///
    /// The prefab's own renderers are switched off rather than built around, except those under the worn skin when
    /// that is to be kept.
    /// </summary>
    internal static void Dress(GameObject copy, GameObject look, string name, float scale, bool keepWorn)
    {
        if (copy == null || look == null)
        {
            return;
        }

        int hid = 0;

        foreach (Renderer part in copy.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers at or beneath a particle system are left on, so the borrowed prefab's
            // effects still show.
            if (part == null || part.GetComponentInParent<ParticleSystem>() != null)
            {
                continue;
            }

            if (keepWorn && Under(part.transform, copy.transform, Worn))
            {
                continue;
            }

            // forceRenderingOff only stops drawing. The objects and their components stay in
            // place.
            part.forceRenderingOff = true;
            hid++;
        }

        Transform holder = copy.transform.Find("attach") ?? copy.transform;
        GameObject rig = Object.Instantiate(look, holder);
        rig.name = name;
        rig.transform.localPosition = Vector3.zero;
        rig.transform.localRotation = Quaternion.identity;
        rig.transform.localScale = Vector3.one * scale;

        // Every part of the rig takes the copy's layer, so it is drawn and culled like the prefab
        // it sits on.
        int layer = copy.layer;

        foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }

        Plugin.Detail(
            $"Ulfarr's {copy.name} wears {name} now, with {hid} of the borrowed prefab's own part(s) put away.");
    }

    private static GameObject Make(string name, string source, string nameToken, string descToken)
    {
        // Built already?
        GameObject already = PrefabManager.Instance.GetPrefab(name);

        if (already != null)
        {
            return already;
        }

        GameObject basis = PrefabManager.Instance.GetPrefab(source);

        if (basis == null)
        {
            Plugin.Log.LogWarning(
                $"The game has no {source} to shape {name} from, so Ulfarr leaves that one behind. Everything else is unaffected.");

            return null;
        }

        GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, basis);

        if (copy == null)
        {
            Plugin.Log.LogWarning($"{name} could not be cloned from {source}, so it is left out.");

            return null;
        }

        ItemDrop drop = copy.GetComponent<ItemDrop>();

        if (drop != null && drop.m_itemData?.m_shared != null)
        {
            // The name is what is meant to stop it being taken for the item it is a clone of.
            drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
            drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
            // The drop prefab points at the clone, so dropping the item spawns the clone and not
            // the item it was based on.
            drop.m_itemData.m_dropPrefab = copy;

            Sprite[] icons = Art.Icons(name);

            // With no icons of its own, the item keeps the base item's icons.
            if (icons != null)
            {
                drop.m_itemData.m_shared.m_icons = icons;
            }
        }

        return copy;
    }

    private static void Keep(GameObject copy, string name)
    {
        if (copy == null)
        {
            return;
        }

        // A failure here is only logged. The clone is still returned and used.
        if (!ItemManager.Instance.AddItem(new CustomItem(copy, false)))
        {
            Plugin.Log.LogWarning(
                $"{name} could not be added to the game's item list, so it will not survive being dropped. Ulfarr still falls the same way.");
        }
    }

    /// <summary>
    /// Swap the cape's materials for copies wearing Ulfarr's pelt in a rime tint, one copy per source material.
    /// Returns how many material slots were swapped.
    /// </summary>
    private static int Fur(GameObject cape)
    {
        Texture2D pelt = Ulfarr.Pelt();
        int tinted = 0;

        foreach (Renderer part in cape.GetComponentsInChildren<Renderer>(true))
        {
            if (part == null || part is ParticleSystemRenderer || part.sharedMaterials == null)
            {
                continue;
            }

            // Unity hands back a new array from sharedMaterials, so edits take effect only when
            // the array is assigned back below.
            Material[] materials = part.sharedMaterials;
            bool any = false;

            for (int i = 0; i < materials.Length; i++)
            {
                Material from = materials[i];

                if (from == null || !from.HasProperty("_MainTex"))
                {
                    continue;
                }

                // A cached copy that has since been destroyed compares as null and is built again.
                if (!Furred.TryGetValue(from, out Material unfed) || unfed == null)
                {
                    unfed = new Material(from);
                    unfed.name = from.name + "_Unfed";

                    if (pelt != null)
                    {
                        unfed.SetTexture("_MainTex", pelt);
                    }

                    if (unfed.HasProperty("_Color"))
                    {
                        unfed.SetColor("_Color", Rime);
                    }

                    Furred[from] = unfed;
                }

                materials[i] = unfed;
                any = true;
                // Counts slots, not materials: one material used by two renderers counts twice.
                tinted++;
            }

            if (any)
            {
                part.sharedMaterials = materials;
            }
        }

        return tinted;
    }

    internal static void Register()
    {
        if (_made)
        {
            return;
        }

        _made = true;

        GameObject trophy = Make(TrophyName, TrophyBase, "ulfarr_trophy_name", "ulfarr_trophy_desc");

        if (trophy != null)
        {
            Dress(trophy, Ulfarr.Asset(TrophyAsset), TrophyAsset, 0.6f, keepWorn: false);
            Keep(trophy, TrophyName);
        }

        GameObject cape = Make(CapeName, CapeBase, "ulfarr_cape_name", "ulfarr_cape_desc");

        if (cape != null)
        {
            // Fur runs before Dress, so the rig added afterwards keeps its own materials.
            int tinted = Fur(cape);

            Dress(cape, Ulfarr.Asset(PeltAsset), PeltAsset, 1f, keepWorn: true);

            // The pelt's stats are the one edit to the clone.
            ItemDrop drop = cape.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null ? null : drop.m_itemData.m_shared;

            if (shared != null)
            {
                // Max only raises the stats, never lowers them: an armour of 1 becomes 2, and an
                // armour of 3 stays 3.
                shared.m_armor = Mathf.Max(shared.m_armor, 2f);
                shared.m_maxQuality = Mathf.Max(shared.m_maxQuality, 4);
            }

            Keep(cape, CapeName);

            Plugin.Log.LogInfo(
                $"The Unfed's Pelt is ready: built on the game's {CapeBase}, {tinted} material(s) wearing Ulfarr's own rimed fur, and his pelt lying on the ground where it drops.");
        }
    }
}
