using System;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    /// <summary>
    /// The Forsaken power a trophy on an item stand hands out, and the line
    /// in the stand's hover text that names it.
    ///
    /// With both settings off, this class does nothing: the stands are left as
    /// the game has them.
    /// </summary>
    [HarmonyPatch]
    internal static class ForsakenStandPatches
    {
        /// <summary>
        /// Use a trophy on the stand and hand out its Forsaken power, for the
        /// local player only. Anything that is not handled here is left to the
        /// game's own Interact.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemStand), "Interact")]
        private static bool PowerFromTheTrophy(ItemStand __instance, Humanoid user, bool hold, bool alt,
                                               ref bool __result)
        {
            // A held or alternate use, or both settings off, goes straight to the game's own
            // Interact.
            if (hold | alt || !ForsakenStands.AnyOn) return true;

            Player player = user as Player;
            // Only the local player's use is handled here. Anyone else's use goes to the game's
            // own Interact.
            if (player == null || player != Player.m_localPlayer) return true;
            try
            {
                // A false from Use means the trophy was not handled, so the game's Interact still
                // runs.
                if (!ForsakenStands.Use(__instance, player)) return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not hand out a Forsaken power from a trophy on an item stand, so the stand " +
                                    "did what the game does. " + ex.Message);
                return true;
            }
            // Reporting success and skipping the original keeps the game's Interact from acting on
            // the same use a second time.
            __result = true;
            return false;
        }

        /// <summary>
        /// Say which power the trophy on the stand gives. A stand that already
        /// has a guardian power of its own is only learned from.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        private static void TellAboutTheTrophy(ItemStand __instance, ref string __result)
        {
            if (!ForsakenStands.AnyOn || string.IsNullOrEmpty(__result)) return;
            try
            {
                if (__instance.m_guardianPower != null)
                {
                    // A stand with a guardian power of its own gets no extra line; it is only
                    // recorded through Learn.
                    ForsakenStands.Learn(__instance);
                    return;
                }
                string line = ForsakenStands.HoverLine(__instance);
                // An empty line from HoverLine means the stand's text is left unchanged.
                if (line.Length > 0) __result = __result + "\n" + line;
            }
            catch (Exception ex)
            {
                // The hover text is asked for again and again, so the error is logged only the
                // first time.
                if (!_hoverFailed)
                {
                    _hoverFailed = true;
                    Plugin.Log.LogError("Could not say which Forsaken power a trophy on an item stand gives. " +
                                        ex.Message);
                }
            }
        }

        private static bool _hoverFailed;
    }
}
