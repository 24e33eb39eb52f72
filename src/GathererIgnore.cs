using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content;

// Items a companion gatherer walks past: anything named in the ignore list,
// feasts set out on a serving tray, and (optionally) food that a tamed animal
// nearby eats.
internal static class GathererIgnore
{
    const float EaterRange = 12f;

    /// <summary>
    /// Null rather than empty so the first Refresh() always parses, even when the list setting is
    /// empty.
    /// </summary>
    static string _source = null;
    static readonly List<string> Patterns = new List<string>();
    static readonly char[] Separators = { ',', ';', '\n', '\r' };

    internal static int PatternCount => Patterns.Count;

    static void Refresh()
    {
        string source = Plugin.GathererIgnoreList?.Value ?? "";
        // The list is re-parsed only when the setting text changes; Reason() calls this for every
        // item.
        if (source == _source) return;
        _source = source;

        Patterns.Clear();
        foreach (string entry in source.Split(Separators))
        {
            // Quotes are stripped so "Wood" and Wood mean the same; patterns are lower-cased once
            // here since Matches() compares ordinally.
            string pattern = entry.Trim().Trim('"').ToLowerInvariant();
            // Blank entries and ones made only of asterisks are dropped; a bare "*" would
            // otherwise match every item.
            if (pattern.Length == 0 || pattern.Trim('*').Length == 0) continue;
            Patterns.Add(pattern);
        }
        if (Plugin.Log != null)
            Plugin.Log.LogInfo(Patterns.Count != 0
                ? "Gatherers are ignoring " + Patterns.Count + " name(s): " + string.Join(", ", Patterns.ToArray()) + "."
                : "Gatherers are not ignoring anything by name.");
    }

    // A leading * matches a suffix, a trailing * a prefix, both a substring;
    // without one the name has to match exactly. Names arrive lower-cased and
    // whitespace-trimmed.
    static bool Matches(string name, string pattern)
    {
        // An empty name never matches, so an item with no display name is judged on its other
        // names.
        if (string.IsNullOrEmpty(name)) return false;
        bool any = pattern.StartsWith("*", StringComparison.Ordinal);
        bool all = pattern.EndsWith("*", StringComparison.Ordinal);
        string body = pattern.Trim('*');
        if (any && all) return name.IndexOf(body, StringComparison.Ordinal) >= 0;
        if (any) return name.EndsWith(body, StringComparison.Ordinal);
        if (all) return name.StartsWith(body, StringComparison.Ordinal);
        return name == body;
    }

    static bool NamedInList(ItemDrop drop)
    {
        if (Patterns.Count == 0) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        if (item?.m_shared == null) return false;

        string prefab = drop.gameObject.name;
        // "Troll(Clone)" becomes "troll"; a clone marker at index 0 leaves the name as it is.
        int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone > 0) prefab = prefab.Substring(0, clone);
        prefab = prefab.Trim().ToLowerInvariant();
        string shared = (item.m_shared.m_name ?? "").Trim().ToLowerInvariant();
        string shown = "";
        // Localizing can throw while the game is still loading; the display name is then treated
        // as empty and never matches.
        try { shown = (Localization.instance?.Localize(item.m_shared.m_name) ?? "").Trim().ToLowerInvariant(); }
        catch (Exception) { shown = ""; }

        foreach (string pattern in Patterns)
            if (Matches(prefab, pattern) || Matches(shared, pattern) || Matches(shown, pattern))
                return true;
        return false;
    }

    // A tamed animal nearby that lists this exact item among its consume items
    // will eat it sooner or later, so it is food and not loot.
    static bool SomebodyIsEating(ItemDrop drop)
    {
        ItemDrop.ItemData item = drop.m_itemData;
        if (item?.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name)) return false;

        Vector3 at = drop.transform.position;
        List<Character> all = Character.GetAllCharacters();
        if (all == null) return false;
        foreach (Character character in all)
        {
            if (character == null || character.IsDead() || !character.IsTamed()) continue;
            // Companions are not the animals this is about.
            if (character.m_group == "CysaRaCompanion") continue;
            // Only animals within 12 units count, so food far away from any tame animal is still
            // gathered.
            if (Vector3.Distance(character.transform.position, at) > EaterRange) continue;

            // Items are compared by shared name, so any stack of the same item counts, not only
            // that dropped instance.
            if (!(character.GetBaseAI() is MonsterAI ai) || ai.m_consumeItems == null) continue;
            foreach (ItemDrop edible in ai.m_consumeItems)
                if (edible?.m_itemData?.m_shared != null &&
                    edible.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return true;
        }
        return false;
    }

    // Empty when the item is fair game; otherwise a short clause for the log line
    // saying why a gatherer walked past it, so it does not look like a bug.
    internal static string Reason(ItemDrop drop)
    {
        // An empty reason means the item may be gathered; a drop with no item data is never
        // skipped.
        if (drop == null || drop.m_itemData?.m_shared == null) return "";
        Refresh();
        if (NamedInList(drop)) return "it is on the Gatherer ignore list";
        if (OnServingTray(drop)) return "it is a feast set out with a serving tray and Companions leave serving trays alone is on";
        if (Plugin.GathererLeavesAnimalFood?.Value == true && SomebodyIsEating(drop)) return "a tamed animal nearby eats it and Gatherer leaves animal food alone is on";
        return "";
    }

    // A feast that is set out, when companions are told to leave serving trays alone.
    internal static bool OnServingTray(ItemDrop drop)
    {
        if (drop == null) return false;
        if (Plugin.CompanionsLeaveTrays?.Value != true) return false;
        // The dish may be the feast component itself, or lie on one.
        return drop.GetComponent<Feast>() != null || drop.GetComponentInParent<Feast>() != null;
    }

    internal static bool Skip(ItemDrop drop) => Reason(drop).Length != 0;
}
