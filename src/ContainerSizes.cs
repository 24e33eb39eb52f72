/*
 * Resizes a Container from a synced "columns x rows" setting picked by its prefab name, then adds
 * any extra rows ShipKit reports for that object.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace CysaRa.Content;

internal static class ContainerSizes
{
    private const int MaxColumns = 8;
    private const int MaxRows = 20;

    /// <summary>
    /// An unknown name gives null, and Apply then applies only ShipKit's extra rows.
    /// </summary>
    internal static Synced<string> EntryFor(string prefab)
    {
        return prefab switch
        {
            "piece_chest_wood" => Plugin.WoodChestSize,
            "piece_chest_private" => Plugin.PersonalChestSize,
            "piece_chest" or "MP_ChestReinforced" => Plugin.ReinforcedChestSize,
            "piece_chest_blackmetal" => Plugin.BlackMetalChestSize,
            "piece_chest_barrel" or "MP_FoodBarrel" or "MP_SeedBarrel" or "MP_MeatBarrel" or "MP_MeadBarrel" or "MP_MeadBaseBarrel" => Plugin.BarrelSize,
            "Cart" => Plugin.CartSize,
            "Karve" => Plugin.KarveSize,
            "VikingShip" => Plugin.LongshipSize,
            "VikingShip_Ashlands" => Plugin.DrakkarSize,
            _ => null
        };
    }

    internal static bool TryParse(string text, out int columns, out int rows)
    {
        columns = 0;
        rows = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Accepts one or two digits on each side with x, X, *, "by" or spaces between, so " 6 by 4
        // " gives 6 and 4; "0x3" matches but returns false.
        Match match = Regex.Match(text, @"^\s*(\d{1,2})\s*[xX*by ]+\s*(\d{1,2})\s*$");
        if (!match.Success) return false;
        columns = int.Parse(match.Groups[1].Value);
        rows = int.Parse(match.Groups[2].Value);
        return columns > 0 && rows > 0;
    }

    internal static void Apply(Container container)
    {
        if (container == null) return;

        // Uses the root override when set, so a construct hold is sized by its contraption's
        // prefab name.
        GameObject root = container.m_rootObjectOverride != null ? container.m_rootObjectOverride.gameObject : container.gameObject;

        Synced<string> entry = EntryFor(Utils.GetPrefabName(root));
        if (entry != null && TryParse(entry.Value, out int columns, out int rows))
        {
            // Width never shrinks: 4x3 on a 5-wide container keeps 5. Width is capped at 8 columns
            // and height at 20 rows.
            container.m_width = Mathf.Clamp(Mathf.Max(columns, container.m_width), 1, MaxColumns);
            container.m_height = Mathf.Clamp(rows, 1, MaxRows);
        }

        // Extra rows apply even without a matching entry and are still capped at 20.
        int extra = ShipKit.ExtraRows(root);
        if (extra > 0)
        {
            container.m_height = Mathf.Clamp(container.m_height + extra, 1, MaxRows);
        }
    }
}
