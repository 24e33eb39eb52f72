using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Hearth Lantern and Vordr's trophy: Vordr's own prizes.
/// Two clones, each built by editing what the game already made.
///   Hearth Lantern: the game's Lantern, its light turned warmer and stronger and its casing darkened
///     to old iron.
///   Vordr's trophy: the game's Abomination trophy under his own name and description.
/// </summary>
internal static class VordrPrize
{
    internal const string LanternName = "MP_HearthLantern";
    internal const string TrophyName = "MP_VordrTrophy";
    private const string LanternBase = "Lantern";
    private const string TrophyBase = "TrophyAbomination";
    private static readonly Color Warm = new Color(1f, 0.55f, 0.2f, 1f);
    private static readonly Color Iron = new Color(0.62f, 0.5f, 0.4f, 1f);
    private static bool _made;

    internal static void Register()
    {
        // Registering twice does nothing, so the lantern is never warmed a second time.
        if (_made)
        {
            return;
        }
        _made = true;
        GameObject lantern = Make(LanternName, LanternBase, "vordr_lantern_name", "vordr_lantern_desc");
        if (lantern != null)
        {
            Warmer(lantern);
        }
        Make(TrophyName, TrophyBase, "vordr_trophy_name", "vordr_trophy_desc");
    }

    private static GameObject Make(string name, string source, string nameToken, string descToken)
    {
        // A clone already present is handed back as it is.
        GameObject existing = PrefabManager.Instance.GetPrefab(name);
        if (existing != null)
        {
            return existing;
        }
        GameObject baseItem = PrefabManager.Instance.GetPrefab(source);
        if (baseItem == null)
        {
            Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so Vordr leaves that one behind. Everything else is unaffected.");
            return null;
        }
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseItem);
        if (prefab == null)
        {
            Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
            return null;
        }
        // The name, the copy on the ground, and the copy that is dropped, all one thing.
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
        {
            drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
            drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
            // Points the drop at the clone, so a dropped prize comes back as itself and not as the
            // base item.
            drop.m_itemData.m_dropPrefab = prefab;
        }
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
        {
            // Failing here still returns the prefab, so the lantern is warmed anyway.
            Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not survive being dropped. Vordr still falls the same way.");
        }
        return prefab;
    }

    // The light of a hearth: the lantern's own light turned warmer and a little stronger, and its casing
    // darkened to old worn iron. The clone's own materials, so the base item is unchanged.
    private static void Warmer(GameObject lantern)
    {
        int lights = 0;
        foreach (Light light in lantern.GetComponentsInChildren<Light>(true))
        {
            if (light == null)
            {
                continue;
            }
            light.color = Warm;
            // Intensity and range are scaled from the base values, 25% and 15% up.
            light.intensity *= 1.25f;
            light.range *= 1.15f;
            lights++;
        }
        int painted = 0;
        foreach (Renderer renderer in lantern.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their look, so only the lantern's solid parts take the iron
            // tint.
            if (renderer == null || renderer is ParticleSystemRenderer || renderer.sharedMaterials == null)
            {
                continue;
            }
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // Only materials with a _Color property can be tinted.
                if (materials[i] == null || !materials[i].HasProperty("_Color"))
                {
                    continue;
                }
                // A new material for each slot keeps the base Lantern's shared materials
                // unchanged.
                Material copy = new Material(materials[i]);
                copy.name = materials[i].name + "_Hearth";
                // The tint multiplies the old colour. White becomes 0.62, 0.5, 0.4.
                copy.color = materials[i].color * Iron;
                materials[i] = copy;
                painted++;
            }
            // The array is assigned back, because editing the array returned by sharedMaterials
            // does not change the renderer.
            renderer.sharedMaterials = materials;
        }
        Plugin.Log.LogInfo("The Hearth Lantern is ready: built on the game's Lantern, " + lights + " light(s) burning warmer and " + painted + " material(s) darkened to old iron.");
    }
}
