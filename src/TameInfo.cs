using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
// Hover lines for a tameable animal: what it eats and what saddle it takes.
internal static class TameInfo
{
    // At most this many foods are named; the rest are counted.
    private const int MostFoods = 8;

    private static string _language;
    private static readonly Dictionary<long, string> Said = new Dictionary<long, string>();

    internal static bool On => Plugin.ShowTameInfo != null && Plugin.ShowTameInfo.Value
        && HoverSkill.Info();

    internal static string Lines(Tameable tame, Character character)
    {
        if (!On || tame == null || character == null || character.IsPlayer()
            || TameAny.Excluded(tame)) return null;
        // The game hovers every frame, so the lines are kept per prefab and tamed
        // state, and dropped when the language changes.
        var zdo = AnimalLabels.Zdo(character);
        if (zdo == null || Localization.instance == null) return Build(tame, character);
        var language = Localization.instance.GetSelectedLanguage();
        if (!string.Equals(language, _language)) { Said.Clear(); _language = language; }
        // The prefab hash shifted left with the tamed flag in the lowest bit, so a tame and wild
        // animal of one kind get separate lines.
        long key = ((long)zdo.GetPrefab() << 1) | (character.IsTamed() ? 1L : 0L);
        string cached;
        if (Said.TryGetValue(key, out cached)) return cached;
        string line = Build(tame, character);
        Said[key] = line;
        return line;
    }

    private static string Build(Tameable tame, Character character)
    {
        var said = new List<string>();
        var food = Food(character.GetComponent<MonsterAI>());
        if (food != null) said.Add(Loc.T("tameinfo_eats", food));
        // Shown until the animal is tamed.
        if (!character.IsTamed()) said.Add(Ride(tame, character));
        return said.Count == 0 ? null : string.Join("\n", said);
    }

    private static string Food(MonsterAI ai)
    {
        var items = ai?.m_consumeItems;
        if (items == null || items.Count == 0) return null;
        var named = new List<string>();
        foreach (var item in items)
        {
            var shared = item?.m_itemData?.m_shared;
            var name = shared != null ? Localization.instance.Localize(shared.m_name) : null;
            if (!string.IsNullOrEmpty(name) && !named.Contains(name)) named.Add(name);
        }
        if (named.Count == 0) return null;
        // With 11 foods, eight are named and the remaining 3 are given as a count.
        if (named.Count <= MostFoods) return string.Join(", ", named);
        return Loc.T("tameinfo_more", string.Join(", ", named.GetRange(0, MostFoods)),
            named.Count - MostFoods);
    }

    // The saddle's own recipe names the station it is made at.
    private static string Ride(Tameable tame, Character character)
    {
        // Flying animals are described as fliers before any saddle is looked at.
        if (character.m_flying) return Loc.T("tameinfo_flies");
        var saddle = tame.m_saddleItem;
        if (tame.m_saddle == null || saddle?.m_itemData?.m_shared == null)
            return Loc.T("tameinfo_ride_none");
        string name = Localization.instance.Localize(saddle.m_itemData.m_shared.m_name);
        // The station level is said only where it is above one.
        var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(saddle.m_itemData) : null;
        var station = recipe != null ? recipe.m_craftingStation : null;
        if (station == null) return Loc.T("tameinfo_ride", name);
        string at = Localization.instance.Localize(station.m_name);
        int level = Mathf.Max(1, recipe.m_minStationLevel);
        return level > 1
            ? Loc.T("tameinfo_ride_level", name, at, level)
            : Loc.T("tameinfo_ride_at", name, at);
    }
}
}
