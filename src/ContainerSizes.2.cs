/*
 * Resizes a container from a synced size setting chosen by its prefab name. Apply finds the name,
 * looks up the setting, parses it as columns by rows, and clamps the result to at most 8 columns
 * and 20 rows; ShipKit's extra rows are added after that.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace CysaRa.Content;

// Configured storage sizes for chests, barrels, carts and ships.
internal static class ContainerSizes
{
    private const int MaxColumns = 8;
    private const int MaxRows = 20;

    internal static Synced<string> EntryFor(string prefab)
    {
        switch (prefab)
        {
            case "piece_chest_wood": return Plugin.WoodChestSize;
            case "piece_chest_private": return Plugin.PersonalChestSize;
            case "piece_chest":
            case "MP_ChestReinforced": return Plugin.ReinforcedChestSize;
            case "piece_chest_blackmetal": return Plugin.BlackMetalChestSize;
            case "piece_chest_barrel":
            case "MP_FoodBarrel":
            case "MP_SeedBarrel":
            case "MP_MeatBarrel":
            case "MP_MeadBarrel":
            case "MP_MeadBaseBarrel": return Plugin.BarrelSize;
            case "Cart": return Plugin.CartSize;
            case "Karve": return Plugin.KarveSize;
            case "VikingShip": return Plugin.LongshipSize;
            case "VikingShip_Ashlands": return Plugin.DrakkarSize;
        }
        // Prefabs not listed get null, so Apply skips the configured size for them.
        return null;
    }

    internal static bool TryParse(string text, out int columns, out int rows)
    {
        columns = 0; rows = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The separator is a character class, so "5x3", "5 X 3", "5*3" and "5 by 3" all give
        // columns 5 and rows 3.
        var match = Regex.Match(text, @"^\s*(\d{1,2})\s*[xX*by ]+\s*(\d{1,2})\s*$");
        if (!match.Success) return false;
        columns = int.Parse(match.Groups[1].Value);
        rows = int.Parse(match.Groups[2].Value);
        // "0x4" matches the pattern but still returns false.
        return columns > 0 && rows > 0;
    }

    // The configured size never narrows the container; ship kit rows are
    // added on top.
    internal static void Apply(Container container)
    {
        if (container == null) return;
        // With a root override set, the name comes from that object.
        GameObject prefab = container.m_rootObjectOverride != null
            ? container.m_rootObjectOverride.gameObject : container.gameObject;
        var entry = EntryFor(Utils.GetPrefabName(prefab));
        if (entry != null && TryParse(entry.Value, out int columns, out int rows))
        {
            // If the container is 6 wide, a configured 4 keeps it at 6, and a configured 12
            // becomes 8.
            container.m_width = Mathf.Clamp(Mathf.Max(columns, container.m_width), 1, MaxColumns);
            container.m_height = Mathf.Clamp(rows, 1, MaxRows);
        }
        int extra = ShipKit.ExtraRows(prefab);
        if (extra > 0) container.m_height = Mathf.Clamp(container.m_height + extra, 1, MaxRows);
    }
}
