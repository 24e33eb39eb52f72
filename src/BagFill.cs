using HarmonyLib;
using BepInEx.Configuration;
namespace CysaRa.Content;
/// <summary>Where picked-up items go first in the local player's own inventory. Vanilla keeps the game's own order; Top fills from the top row,
/// and when that turns the game's order around, the hotbar row is only taken once every row below it, up to the reserved equipment rows, is
/// full; Bottom fills from the bottom. Other inventories are left alone.</summary>
[HarmonyPatch]
static class BagFill
{
    internal static PlayerOption<string> From;

    static string Mode => From == null ? "Vanilla" : From.Value;

    static bool Mine(Inventory inventory)
    {
        Player player = Player.m_localPlayer;
        return inventory != null && player != null && player.GetInventory() == inventory;
    }

    static bool _hotbarLast;

    // The flag lasts one pickup: it is cleared on every call and set only when Top turned the
    // game's order around.
    [HarmonyPostfix] [HarmonyPatch(typeof(Inventory), "TopFirst")]
    static void Order(Inventory __instance, ref bool __result)
    {
        _hotbarLast = false;
        string mode = Mode;
        // Only the local player's own inventory is affected; the flag stays cleared for every
        // other call.
        if (mode == "Vanilla" || !Mine(__instance)) return;
        // Records whether the game would have filled from the bottom, since only then can the
        // hotbar row end up as the first slot.
        if (mode == "Top") { _hotbarLast = !__result; __result = true; }
        else if (mode == "Bottom") __result = false;
    }

    // When Top turned the order around and the search landed on the hotbar row, the first free
    // slot in the rows below it, up to the reserved equipment rows, is taken instead.
    [HarmonyPostfix] [HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    static void SkipHotbar(Inventory __instance, ref Vector2i __result)
    {
        bool redo = _hotbarLast;
        // Cleared before any return so a later search that was not preceded by TopFirst never
        // reuses it.
        _hotbarLast = false;
        if (!redo || __result.y != 0 || !Mine(__instance)) return;
        int floor = EquipmentSlots.ReservedFrom(__instance);
        // Without reserved rows the whole inventory height is searched. Row 0 is the hotbar; if
        // rows 1 up to the limit are full, the hotbar slot is kept.
        int first = floor >= 0 ? floor : __instance.GetHeight();
        int wide = __instance.GetWidth();
        for (int y = 1; y < first; y++)
            for (int x = 0; x < wide; x++)
                if (__instance.GetItemAt(x, y) == null)
                { __result = new Vector2i(x, y); return; }
    }
}
