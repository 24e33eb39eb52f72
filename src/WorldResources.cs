/*
 * Before ZoneSystem.PlaceVegetation runs, the prefix finds a factor for each enabled vegetation
 * entry and rewrites its amounts through WorldResourceMath.Scale, or turns the entry off when the
 * factor is too small. Each touched entry's original min, max and enabled state is recorded in
 * Changed first. The finalizer, which runs even when the game's method throws, writes those values
 * back and empties the list. Restore also runs at the start of the prefix, so anything still
 * recorded is undone before new scaling begins. Factors are matched per prefab, by its name and by
 * the names a player sees.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// <para>How a vegetation entry's amount is grown or shrunk by a factor.</para>
/// </summary>
internal static class WorldResourceMath
{
    /// <summary>At or below this factor the entry is turned off.</summary>
    internal const float Off = 0.011f;

    internal static bool Scale(float min, float max, float by, out float newMin, out float newMax)
    {
        newMin = min;
        newMax = max;
        // A false result leaves both outputs at the inputs, and the caller turns the entry off
        // instead of rewriting it.
        if (by <= Off) return false;

        // Below 1 the amount is a chance.
        if (max < 1f)
        {
            newMax = Mathf.Clamp01(max * by);
            return true;
        }

        // The casts drop fractions, so min 1.5 and max 3.7 average as 1 and 3.
        float low = (int)min;
        float high = (int)max;
        float average = (low + high) * 0.5f * by;
        // Scaling would push the whole amount below one, so it becomes a chance. For example, min
        // 2, max 5, factor 0.1: max*by is 0.5, the average is (2+5)*0.5*0.1 = 0.35, giving min 0
        // and max 0.35.
        if (max * by < 1f)
        {
            newMin = 0f;
            newMax = Mathf.Clamp(average, 0f, 0.999f);
            return true;
        }

        // For example, min 1, max 3, factor 2 gives 2 and 6.
        newMin = min * by;
        newMax = max * by;
        return true;
    }
}

/// <summary>
/// <para>Scales how much of each resource the game scatters over the world while it places a zone's
/// vegetation, and puts the game's own amounts back afterwards.</para>
/// </summary>
[HarmonyPatch]
internal static class WorldResources
{
    internal const string SettingName = "World resource amounts";
    internal static Synced<string> Amounts;
    internal static int LastChanged;

    internal static float For(GameObject prefab)
    {
        // A result of 1 makes ScaleAmounts skip the entry, so an empty setting changes nothing.
        if (PerType.IsEmpty(Amounts) || prefab == null) return 1f;
        return PerType.Cached<object>(Amounts, SettingName, prefab, null, Aliases).Scale;
    }

    /// <summary>The names a player sees on the prefab, and on what it leaves behind when destroyed.</summary>
    internal static List<string> ShownTokens(GameObject prefab)
    {
        var tokens = new List<string>();
        Collect(prefab, tokens);
        // Names from what the prefab spawns when destroyed are added too, so the drop's names can
        // also identify the prefab.
        Destructible destructible = prefab != null ? prefab.GetComponent<Destructible>() : null;
        if (destructible != null && destructible.m_spawnWhenDestroyed != null)
            Collect(destructible.m_spawnWhenDestroyed, tokens);
        return tokens;
    }

    private static void Collect(GameObject prefab, List<string> tokens)
    {
        if (prefab == null) return;
        HoverText hover = prefab.GetComponent<HoverText>();
        MineRock5 rock5 = prefab.GetComponent<MineRock5>();
        MineRock rock = prefab.GetComponent<MineRock>();
        Pickable pickable = prefab.GetComponent<Pickable>();
        Add(tokens, hover != null ? hover.m_text : "");
        Add(tokens, rock5 != null ? rock5.m_name : "");
        Add(tokens, rock != null ? rock.m_name : "");
        if (pickable != null)
        {
            Add(tokens, pickable.m_overrideName);
            ItemDrop item = pickable.m_itemPrefab != null ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            Add(tokens, item != null ? item.m_itemData.m_shared.m_name : "");
        }
    }

    private static void Add(List<string> tokens, string token)
    {
        // Empty names and repeats are dropped, and first-seen order is kept.
        if (!string.IsNullOrEmpty(token) && !tokens.Contains(token)) tokens.Add(token);
    }

    private static string[] Aliases(GameObject prefab, object unused, string name)
    {
        // The prefab's own name comes first, then each shown token both as it is and localized.
        var aliases = new List<string> { name };
        foreach (string token in ShownTokens(prefab))
        {
            aliases.Add(token);
            aliases.Add(PerType.Localized(token));
        }
        return aliases.ToArray();
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    private static void ScaleAmounts(ZoneSystem __instance)
    {
        // Clears anything a previous call left recorded, so scaling always starts from the game's
        // own values.
        Restore();
        if (PerType.IsEmpty(Amounts) || __instance == null || __instance.m_vegetation == null) return;

        foreach (ZoneSystem.ZoneVegetation veg in __instance.m_vegetation)
        {
            if (veg == null || veg.m_prefab == null || !veg.m_enable) continue;
            float by = For(veg.m_prefab);
            // A factor of 1 records nothing, so Restore never touches the entry.
            if (Mathf.Approximately(by, 1f)) continue;

            // Recorded before the change, so Restore brings back the original amounts even for an
            // entry that ends up disabled.
            Changed.Add(new Kept { Veg = veg, Min = veg.m_min, Max = veg.m_max });
            float min, max;
            if (WorldResourceMath.Scale(veg.m_min, veg.m_max, by, out min, out max))
            {
                veg.m_min = min;
                veg.m_max = max;
            }
            else
            {
                veg.m_enable = false;
                // Marks the record just added, which is the last one in the list.
                Changed[Changed.Count - 1].Disabled = true;
            }
        }

        // Kept after Restore empties Changed, so it still tells how many entries the last call
        // touched.
        LastChanged = Changed.Count;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    private static void PutBack()
    {
        Restore();
    }

    private static void Restore()
    {
        foreach (Kept kept in Changed)
        {
            if (kept.Veg == null) continue;
            kept.Veg.m_min = kept.Min;
            kept.Veg.m_max = kept.Max;
            // Only entries turned off here are turned back on. Entries that were already disabled
            // were skipped in the prefix and never recorded.
            if (kept.Disabled) kept.Veg.m_enable = true;
        }
        Changed.Clear();
    }

    private static readonly List<Kept> Changed = new List<Kept>();

    private sealed class Kept
    {
        public ZoneSystem.ZoneVegetation Veg;
        public float Min;
        public float Max;
        public bool Disabled;
    }
}
