using System;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Glue into vanilla: fits the Shipyard to every ship, lets a hull the Shipyard carries take
/// less damage, and keeps the menu and the bag out of the way while the Shipyard window is open.
///
/// A failure while fitting a ship or running the window logs once and the game carries on.
/// </summary>
[HarmonyPatch]
internal static class ShipyardPatches
{
    /// <summary>
    /// Each flag lets its failure be logged only once, so a fault that repeats on every ship or
    /// every frame does not flood the log.
    /// </summary>
    private static bool _rigBroke, _panelBroke;
    private static readonly int TickTiming = Timing.Part("The Shipyard window after Player.Update");

    [HarmonyPostfix, HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
    private static void FitShipyard(Ship __instance)
    {
        try
        {
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A ship without a network view or ZDO is not a live networked ship, so it is left as
            // the game made it.
            if (view == null || view.GetZDO() == null) return;
            // Awake can run on a ship that already carries the component, and this check keeps it
            // to one.
            if (__instance.GetComponent<ShipyardShip>() != null) return;
            __instance.gameObject.AddComponent<ShipyardShip>().Setup(__instance);
        }
        catch (Exception err)
        {
            if (_rigBroke) return;
            _rigBroke = true;
            Plugin.Log.LogError("The Shipyard could not fit itself to a ship, so that ship sails as the game made it. " + err);
        }
    }

    // --- a hull the Shipyard carries may take more knocks ----------------------------

    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static void HullTakesLess(WearNTear __instance, HitData hit)
    {
        // Ashlands ocean damage always passes through unchanged.
        if (hit == null || hit.m_hitType == HitData.HitType.AshlandsOcean) return;
        float guard = ShipyardShip.GuardOf(__instance);
        if (guard <= 0f) return;
        // The guard is clamped to at most 0.9, so a carried hull always takes at least a tenth of
        // a hit: a guard of 0.3 scales damage by 0.7.
        hit.m_damage.Modify(1f - Mathf.Clamp(guard, 0f, 0.9f));
    }

    // --- the Shipyard lets go before the menu --------------------------------------

    [HarmonyPrefix, HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
    private static bool EscapeClosesShipyard()
    {
        // With the window closed the menu runs as usual. With it open the menu's Update is
        // skipped, so Escape closes the window instead of opening the game menu.
        if (!ShipyardPanel.IsOpen) return true;
        // While a name is being typed, Cancel must not close the window.
        if (!ShipyardPanel.Naming && ArmourPaintPanel.CancelPressed()) ShipyardPanel.Close();
        return false;
    }

    /// <summary>
    /// The inventory's Update is skipped only while naming, so keys typed into the name do not
    /// reach the bag.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static bool HoldBagWhileNaming() => !ShipyardPanel.Naming;

    // --- the Shipyard keeps its own hours ------------------------------------------

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void TickPanel(Player __instance)
    {
        // Player.Update runs for every player in view, and only the local player drives the
        // window.
        if (!ShipyardPanel.IsOpen || __instance != Player.m_localPlayer) return;
        long begun = Timing.Begin();
        try { ShipyardPanel.Tick(); }
        catch (Exception err)
        {
            // A panel that fails would otherwise run its exception through Player.Update every frame.
            if (!_panelBroke) { _panelBroke = true; Plugin.Log.LogError("The Shipyard window tripped up and closed. The game carries on, and this is only logged once. " + err); }
            // Closing the window stops the failing Tick from running again on the next frame.
            ShipyardPanel.Close();
        }
        finally { Timing.Add(TickTiming, begun); }
    }
}
