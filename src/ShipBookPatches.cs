/*
 * Postfix on the helm's hover text that appends ShipBook.HelmLine in a muted colour, containing
 * any exception so the hover still shows.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Adds the boat's card to the helm's hover text.
    /// </summary>
    [HarmonyPatch]
    internal static class ShipBookPatches
    {
        /// <summary>
        /// Set after the first failure, so the error is logged only once and later ones are
        /// swallowed without a log entry.
        /// </summary>
        private static bool _failed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
        private static void HelmCard(ShipControlls __instance, ref string __result)
        {
            // An empty result means no hover is shown, so nothing is appended to it.
            if (!Shipyard.On || __instance == null || __instance.m_ship == null || string.IsNullOrEmpty(__result)) return;

            try
            {
                string line = ShipBook.HelmLine(__instance.m_ship.GetComponent<ShipyardShip>());
                // A null or empty line from HelmLine leaves the original text unchanged.
                if (!string.IsNullOrEmpty(line)) __result += "\n<color=#c8bfa8>" + line + "</color>";
            }
            catch (Exception exception)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("The ship card at the helm tripped up. The game carries on, and this is only logged once. " + exception);
                }
            }
        }
    }
}
