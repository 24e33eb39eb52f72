/*
 * Logs a warning with the trader's and player's state whenever the store window is hidden within a
 * second of being shown. The Show postfix stamps the time and the Hide prefix measures against it,
 * resetting the stamp so one opening gives at most one warning. After five warnings nothing more
 * is logged, and a failure while building the report is logged only once.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Says why the trader window shut again a split second after it opened, since the
    /// game gives no reason.
    /// </summary>
    [HarmonyPatch]
    internal static class StoreWatchPatches
    {
        /// <summary>
        /// Open time in seconds at or under which a close counts as sudden, and the most warnings
        /// ever written.
        /// </summary>
        private const float Quick = 1f;
        private const int MostLines = 5;

        /// <summary>
        /// Starts far in the past so a Hide with no Show before it is never inside the window;
        /// shown at 12.0 and hidden at 12.4 gives 0.4, which is reported.
        /// </summary>
        private static float _shownAt = -100f;
        private static int _told;
        private static bool _broke;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static void Shown() => _shownAt = Time.time;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StoreGui), "Hide")]
        private static void Hiding(StoreGui __instance)
        {
            float open = Time.time - _shownAt;
            if (open > Quick || _told >= MostLines)
                return;
            // Said once per opening, since Hide can be reached along more than one path.
            _shownAt = -100f;
            _told++;

            try
            {
                Plugin.Log.LogWarning("The trader window closed " +
                    open.ToString("0.00", CultureInfo.InvariantCulture) + " s after it opened. " +
                    Why(__instance));
            }
            catch (Exception e)
            {
                // Only the first failure is reported.
                if (!_broke)
                {
                    // Set before logging so any later failure stays silent.
                    _broke = true;
                    Plugin.Log.LogWarning("The trader window closed right after it opened, " +
                        "and the reason could not be read: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns early when the store has no trader or there is no local player; otherwise it
        /// compares the player's transform with its network position and reports the distance
        /// against the window's hide distance, which reads 0 when the gui is null.
        /// </summary>
        private static string Why(StoreGui gui)
        {
            var me = Player.m_localPlayer;
            var trader = Content.VillageStore.Open(gui);
            if (trader == null)
                return "The trader it was showing is gone.";

            string name = Utils.GetPrefabName(trader.gameObject);
            if (me == null)
                return $"Trader {name}, and there is no local player.";

            Vector3 at = trader.transform.position;
            Vector3 here = me.transform.position;
            var view = me.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            string net = zdo != null ? zdo.GetPosition().ToString("F1") : "none";
            float cutoff = gui != null ? gui.m_hideDistance : 0f;

            return "Trader " + name + " at " + at.ToString("F1") + ", player at " +
                   here.ToString("F1") + " (network position " + net + "), " +
                   Vector3.Distance(at, here).ToString("0.0",
                       CultureInfo.InvariantCulture) + " m apart, the window closes past " +
                   cutoff.ToString("0.0", CultureInfo.InvariantCulture) + " m. " +
                   "Dead " + me.IsDead() + ", in a cutscene " + me.InCutscene() +
                   ", teleporting " + me.IsTeleporting() + ", inventory open " +
                   InventoryGui.IsVisible() + ", map open " + Minimap.IsOpen() +
                   ", use pressed " + (Keys.ButtonDown("Use") || Keys.ButtonDown("JoyUse")) +
                   ".";
        }
    }
}
