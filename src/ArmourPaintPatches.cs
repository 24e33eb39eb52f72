using HarmonyLib;

namespace CysaRa.Content;

/// <summary>
/// Opens the painter's table from any inventory. Right-clicking an item there opens the table with that
/// item preset. While a name is being typed the inventory stays still, and while the table is open Escape
/// closes the table rather than the main menu.
/// </summary>
[HarmonyPatch]
internal static class ArmourPaintPatches
{
    // A failure in the table window is logged only once.
    private static bool _failed;

    /// <summary>
    /// Runs before other prefixes. Returning false skips the game's own right-click handling, but
    /// only when the table actually opened for this item.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool PaintFromBag(InventoryGrid grid, ItemDrop.ItemData item)
    {
        return !ArmourPaintPanel.TryOpen(grid, item);
    }

    // While the player types a name at the table, the inventory does not handle its own input.
    [HarmonyPatch(typeof(InventoryGui), "Update"), HarmonyPrefix]
    private static bool HoldBagWhileNaming()
    {
        // Returning false skips the whole inventory update for that frame, so keys typed into the
        // name field do not also act on the bag.
        return !ArmourPaintPanel.Naming;
    }

    // With the table up, the menu toggle is skipped; a cancel press closes the table instead.
    [HarmonyPatch(typeof(Menu), "Update"), HarmonyPrefix]
    private static bool EscapeClosesTable()
    {
        // With the table closed, the menu keeps its normal behaviour.
        if (!ArmourPaintPanel.IsOpen) { return true; }
        // While a name is typed, Escape is left to the text field. Either way the menu's own
        // update is skipped while the table is open, so the main menu never toggles on top of it.
        if (!ArmourPaintPanel.Naming && ArmourPaintPanel.CancelPressed()) { ArmourPaintPanel.Close(); }
        return false;
    }

    [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
    private static void CloseWhenDone(Player __instance)
    {
        // Only the local player's update drives the table, so it ticks once per frame whatever the
        // number of players.
        if (!ArmourPaintPanel.IsOpen || __instance != Player.m_localPlayer) { return; }
        long at = CysaRa.Core.Timing.Begin();
        try { ArmourPaintPanel.Tick(); }
        catch (System.Exception ex)
        {
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("The painter's table window tripped up and closed. The game carries on, and this is only logged once. " + ex);
            }
            // The table is closed after any failure, so a broken window does not throw again every
            // frame.
            ArmourPaintPanel.Close();
        }
        finally { CysaRa.Core.Timing.Add(TickTiming, at); }
    }

    private static readonly int TickTiming = CysaRa.Core.Timing.Part("The painter's table window after Player.Update");
}
