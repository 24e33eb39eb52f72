/*
 * Harmony patches that let Blueprints take over the local player's building. A postfix on
 * Player.Update runs Blueprints.Tick for the local player. While Blueprints.Placing is set and the
 * player is in place mode, the game's own placement step is replaced and the hammer's ghost is
 * hidden. Any piece whose creator is set while Blueprints.Spawning is true is handed back through
 * Blueprints.Spawned.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class BlueprintPatches
    {
        /// <summary>
        /// Set by the first exception from Blueprints.Tick and never cleared, so every later frame
        /// skips the tick.
        /// </summary>
        private static bool _broken;

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly int BlueprintTickTiming = Timing.Part("Blueprints after Player.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void BlueprintTick(Player __instance)
        {
            long t0 = Timing.Begin();
            // The finally records the elapsed time on early returns and after a caught exception
            // as well.
            try
            {
                if (_broken || __instance == null || __instance != Player.m_localPlayer) return;
                try { Blueprints.Tick(__instance); }
                catch (System.Exception e)
                {
                    _broken = true;
                    Plugin.Log.LogError("Blueprints tripped up and are off until the game restarts. " + e);
                }
            }
            finally { Timing.Add(BlueprintTickTiming, t0); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static bool BlueprintTakesThePlacement(Player __instance, bool takeInput)
        {
            // Returning true lets the game's UpdatePlacement run as usual. Returning false skips
            // it, so the game never handles placement input while a blueprint is being placed.
            if (__instance != Player.m_localPlayer || !Blueprints.Placing || !__instance.InPlaceMode()) return true;
            if (takeInput) Blueprints.PlacementInput(__instance);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void HideTheHammerGhost(Player __instance)
        {
            // Ghost is null when the field lookup failed. As a postfix, this hides the ghost after
            // the game's own ghost update for the frame.
            if (__instance != Player.m_localPlayer || !Blueprints.Placing || Ghost == null) return;
            GameObject g = Ghost(__instance);
            if (g != null && g.activeSelf) g.SetActive(false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static void RememberBlueprintPiece(Piece __instance)
        {
            if (Blueprints.Spawning) Blueprints.Spawned = __instance;
        }
    }
}
