using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// OpenKeep's sort, quick stack and trash stopped where they would pass through
/// CysaRa's equipment slots.
/// </summary>
/// <remarks>
/// OpenKeep treats every slot from zero up to a row count as part of the bag, while
/// CysaRa puts its own slots below the player's bag. Postfixing the row count
/// moves only the boundary where the bag ends: a result that already stops before the
/// extra slots is left alone.
/// </remarks>
[HarmonyPatch]
internal static class OpenKeepRows
{
    private const string Guid = "milkyteam.openkeep";
    private const string GridType = "OpenKeep.Store.MainGrid";

    private static bool _tried;
    private static bool _told;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    private static void Hook()
    {
        if (_tried) return;
        // Checked once at the title screen; later loads of that screen do nothing.
        _tried = true;

        // Only when it is really there: no reference on our side, and nothing
        // touched when it was never installed.
        BepInEx.PluginInfo info;
        // Looked up by the plugin's GUID and only patched when its instance has loaded.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info == null || info.Instance == null) return;

        try
        {
            // The running DLL's own type rather than the game's Assembly-CSharp,
            // because MainGrid.Rows is not part of it.
            Type grid = info.Instance.GetType().Assembly.GetType(GridType);
            MethodInfo rows = grid != null
                ? AccessTools.Method(grid, "Rows", new[] { typeof(Player), typeof(Inventory) })
                : null;
            if (rows == null)
            {
                Plugin.Log.LogWarning(
                    "OpenKeep is loaded but its bag rows could not be found, so its sort may " +
                    "still reach the CysaRa equipment, food and ammo slots. Keep Equipment " +
                    "and quick slots allowed off while you use OpenKeep's sort.");
                return;
            }

            // A separate Harmony id, so this patch can be told apart from the mod's main patches.
            new Harmony("cysara.openkeep").Patch(rows,
                postfix: new HarmonyMethod(typeof(OpenKeepRows), nameof(KeepSlots)));
            Plugin.Log.LogInfo(
                "OpenKeep " + info.Metadata.Version + " is loaded. CysaRa leaves sort, quick " +
                "stack and trash to it, and its sort and store now stop at the end of your bag, so " +
                "the CysaRa equipment, food and ammo slots stay where they are.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(
                "Could not keep OpenKeep's sort out of the CysaRa equipment slots: " + ex.Message);
        }
    }

    private static void KeepSlots(Player player, Inventory inventory, ref int __result)
    {
        if (player == null || inventory == null) return;

        // The player's own grid only, so a chest is left alone.
        if (!ReferenceEquals(player.GetInventory(), inventory)) return;

        int limit = EquipmentSlots.SlotRowsFrom(inventory);
        // Lowers the count only: a zero limit or one at or above OpenKeep's own result leaves it
        // as is. For example, a count of 5 with slots starting at row 4 becomes 4.
        if (limit <= 0 || limit >= __result) return;

        __result = limit;

        if (!_told)
        {
            _told = true;
            Plugin.Log.LogInfo(
                "OpenKeep sorted your bag and stopped at row " + limit + ", where the CysaRa " +
                "equipment, food and ammo slots begin, so nothing in them was moved.");
        }
    }
}
