using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class ItemSafePatches
{
    /// <summary>
    /// Runs before the game writes the player, so the store can set items aside first; paired with
    /// the finalizer on the same method.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.Save), new Type[] { typeof(ZPackage) })]
    private static void SaveStarts(Player __instance)
    {
        ItemSafe.Saving(__instance);
    }

    // Last on the way out, so our save wins whatever the sleeping ones wrote on top.
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), nameof(Player.Save), new Type[] { typeof(ZPackage) })]
    private static Exception SaveEnds(Player __instance, Exception __exception)
    {
        // A finalizer runs even when the save throws, so whatever was set aside is always handed
        // back.
        ItemSafe.Saved(__instance);
        // Passing the exception on unchanged keeps the game's own failure handling as it was.
        return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Save), new Type[] { typeof(ZPackage) })]
    private static void InventorySaveStarts(Inventory __instance)
    {
        // Last among prefixes, so items are stripped only after every other mod has finished
        // changing the inventory.
        ItemSafe.Strip(__instance);
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Save), new Type[] { typeof(ZPackage) })]
    private static Exception InventorySaveEnds(Inventory __instance, Exception __exception)
    {
        // First among finalizers so the items are back before others look; the flag tells the
        // store whether the write went through.
        ItemSafe.Unstrip(__instance, __exception == null);
        return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    private static void BringBack(Player __instance)
    {
        // A failure here must not stop the game equipping the inventory on load.
        try
        {
            ItemSafe.Restore(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("The item-safe store could not put items back this time; they stay in the store for the next load: " + exception.Message);
        }
    }
}

// The grave and the console.
[HarmonyPatch]
internal static class ItemSafeExtras
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(TombStone), "GiveBoost")]
    private static bool NoCorpseRun(TombStone __instance)
    {
        // Returning false skips the game's boost, so only a store chest loses it; ordinary graves
        // keep their bonus.
        return !ItemSafe.IsChest(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), "Start")]
    private static void RegisterRpcs()
    {
        try
        {
            // The null check covers a start with no routed RPC instance; then the messages are
            // never registered.
            ZRoutedRpc.instance?.Register<ZPackage>("CysaRa_ItemSafeAsk", ItemSafe.OnAsk);
            ZRoutedRpc.instance?.Register<ZPackage>("CysaRa_ItemSafeGo", ItemSafe.OnGo);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("The item-safe messages could not be set up, so mp_itemsafe all only works for the host this session: " + exception.Message);
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static void AddCommand()
    {
        try
        {
            // The options list feeds console tab completion with the two known arguments.
            new Terminal.ConsoleCommand("mp_itemsafe", Loc.T("itemsafe1121_help"), ItemSafe.Run, optionsFetcher: () => { return new List<string>() { "chest", "all" }; });
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("The mp_itemsafe command could not be added: " + exception.Message);
        }
    }
}

// The rules of the store on their own, game-free.
internal static class ItemSafeMath
{
    // The vanilla grid, and the vanilla depth when a save is too broken to say otherwise.
    internal const int GameRows = 9;

    /// <summary>
    /// Columns of the game grid; the save is believed only inside this width.
    /// </summary>
    internal const int GameWidth = 8;

    /// <summary>
    /// Used when the save recorded no sizes, so only four rows count as the game's.
    /// </summary>
    internal const int FreshRows = 4;

    /// <summary>
    /// Hard ceiling on rows; cells at or past it are never handed out.
    /// </summary>
    internal const int FarRow = 32;

    /// <summary>
    /// Cell packs y into the high part, so distinct cells stay distinct only while x stays below
    /// 1024.
    /// </summary>
    private const int Stride = 1024;

    // 4 rows when the save had no sizes yet, and the saved depth otherwise, capped at the game grid.
    internal static int VanillaRows(bool saved, int rows)
    {
        if (!saved)
        {
            return FreshRows;
        }
        // Clamps into 0..9, so a corrupt negative or huge depth cannot widen the trusted area.
        return Math.Max(0, Math.Min(GameRows, rows));
    }

    // The cells the save is trusted about.
    internal static bool GameHolds(int x, int y, int vanillaRows)
    {
        return x >= 0 && x < GameWidth && y >= 0 && y < vanillaRows;
    }

    // Rows the game can draw and the console can reach.
    internal static bool Usable(int x, int y, int width)
    {
        return x >= 0 && x < width && y >= 0 && y < FarRow;
    }

    // One number per cell for the taken-cell set.
    internal static int Cell(int x, int y)
    {
        // Example: x 3, y 2 gives 2051.
        return y * Stride + x;
    }

    // The cell an item gets: its old cell when it may stay (usable, free and below the keep limit), else the first free cell of the plain rows. False when none is free.
    internal static bool Spot(HashSet<int> taken, int x, int y, int width, int plainRows, int keepRows, out int px, out int py)
    {
        px = -1;
        py = -1;
        if (taken == null || width < 1)
        {
            return false;
        }
        // An item keeps its cell only if the cell is usable, under keepRows and not already taken;
        // duplicates fall through to a search.
        if (Usable(x, y, width) && y < keepRows && !taken.Contains(Cell(x, y)))
        {
            px = x;
            py = y;
            return true;
        }
        // The search never reaches past FarRow whatever plainRows says; a negative plainRows
        // searches nothing.
        int last = Math.Min(Math.Max(0, plainRows), FarRow);
        // Row by row, left to right, so fill order matches reading order.
        for (int row = 0; row < last; row++)
        {
            for (int column = 0; column < width; column++)
            {
                if (!taken.Contains(Cell(column, row)))
                {
                    px = column;
                    py = row;
                    return true;
                }
            }
        }
        return false;
    }

    // The rows above the panel, or all rows when there is no panel; at least one.
    internal static int PlainRows(int panelBase, int rows)
    {
        // Zero or negative panelBase means no panel; a panel past the last row is cut to rows.
        int stop = panelBase > 0 ? Math.Min(panelBase, rows) : rows;
        // Never below 1, so there is always a row to search.
        return Math.Max(1, stop);
    }

    // Reading order.
    internal static void Packed(int index, int width, out int x, out int y)
    {
        // Width below 1 acts as 1 and a negative index as 0, so there is no division by zero.
        int take = Math.Max(1, width);
        int given = Math.Max(0, index);
        x = given % take;
        y = given / take;
    }

    // The rows the fresh pouch has to be as tall as.
    internal static int RowsFor(int count, int width)
    {
        int take = Math.Max(1, width);
        if (count > 0)
        {
            // Rounds up: 17 items at width 8 need 3 rows.
            return (count + take - 1) / take;
        }
        return 0;
    }

    // The panel the game reserves room to draw.
    internal static bool PastLimit(int y, int most)
    {
        // The limit is never below 9, however small most is.
        return y >= Math.Max(GameRows, most);
    }

    internal static bool Waited(float since, float now, float wait)
    {
        // A negative start means not started and never counts as waited.
        return since >= 0f && now - since >= wait;
    }

    // "format:item,item,..." in one piece.
    internal static string Join(IEnumerable<string> entries, string format)
    {
        List<string> list = new List<string>();
        if (entries != null)
        {
            foreach (string entry in entries)
            {
                if (!string.IsNullOrEmpty(entry))
                {
                    list.Add(entry);
                }
            }
        }
        if (list.Count == 0)
        {
            // Null rather than "format:" when nothing is left, so an empty store writes nothing.
            return null;
        }
        // Example: format "v1" and entries a, b give "v1:a,b".
        return format + ":" + string.Join(",", list.ToArray());
    }

    internal static List<string> Split(string raw, string format)
    {
        List<string> result = new List<string>();
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(format))
        {
            return result;
        }
        string prefix = format + ":";
        // Ordinal match; a different format gives an empty list instead of wrong entries.
        if (!raw.StartsWith(prefix, StringComparison.Ordinal))
        {
            return result;
        }
        foreach (string entry in raw.Substring(prefix.Length).Split(new char[] { ',' }))
        {
            // Empty pieces from doubled or trailing commas are dropped, mirroring Join.
            if (entry.Length > 0)
            {
                result.Add(entry);
            }
        }
        return result;
    }
}
