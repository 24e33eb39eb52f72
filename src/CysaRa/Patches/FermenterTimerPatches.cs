/*
 * Works out elapsed seconds from the stored start ticks and server time, and takes the total from
 * ProductionPatches.FermenterDuration. It then appends lines built by Bar and Spell to the game's
 * hover text. Nothing is added when the setting is off, the hover is empty, the game runs
 * headless, the fermenter holds no content or start time, or the access check at its position
 * fails.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Patches
{
    // Adds a progress bar and a time-left line to the fermenter's hover box,
    // as the style setting asks.
    [HarmonyPatch]
    internal static class FermenterTimerPatches
    {
        /// <summary>
        /// Bar width in cells; Bar fills floor(fraction × 20) of them.
        /// </summary>
        private const int BarCells = 20;

        /// <summary>
        /// A missing setting counts as on.
        /// </summary>
        private static bool ShowTimer => Plugin.FermenterTimer == null || Plugin.FermenterTimer.Value;

        /// <summary>
        /// A missing setting counts as showing both the bar and the text.
        /// </summary>
        private static string Style => Plugin.FermenterTimerStyle?.Value ?? "Both";

        /// <summary>
        /// Uses plural-aware units and always drops seconds when hours are shown. For example, 3661
        /// s gives 1 h 1 min, 120 s gives 2 min, and 125 s gives 2 min 5 s.
        /// </summary>
        internal static string Spell(double seconds)
        {
            long total = (long)Math.Ceiling(Math.Max(0, seconds));
            long h = total / 3600;
            long m = total % 3600 / 60;
            long s = total % 60;
            if (h > 0)
            {
                return Loc.Plural("newest_time_h", h) + " " + Loc.Plural("newest_time_min", m);
            }

            if (m > 0)
            {
                return s > 0 ? Loc.Plural("newest_time_min", m) + " " + Loc.Plural("newest_time_s", s)
                    : Loc.Plural("newest_time_min", m);
            }

            return Loc.Plural("newest_time_s", s);
        }

        /// <summary>
        /// Clamps the fraction to 0..1. For example, 0.537 gives floor(10.74) = 10 gold cells, 10
        /// grey cells and "53%".
        /// </summary>
        internal static string Bar(double done)
        {
            double d = Math.Min(1, Math.Max(0, done));
            int full = (int)Math.Floor(d * BarCells);
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=#E8B04B>");
            sb.Append('|', full);
            sb.Append("</color><color=#6B6B6B>");
            sb.Append('|', BarCells - full);
            sb.Append("</color> ");
            sb.Append((int)Math.Floor(d * 100));
            sb.Append('%');
            return sb.ToString();
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText)), HarmonyPostfix]
        private static void FermenterTimer(Fermenter __instance, ref string __result)
        {
            if (!ShowTimer || __instance == null || string.IsNullOrEmpty(__result) ||
                ZNet.instance == null || GUIManager.IsHeadless())
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(ZDOVars.s_content, 0) == 0)
            {
                return;
            }

            long startTime = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // A start time of zero or less, or a failed access check at the fermenter, hides the
            // timer.
            if (startTime <= 0L ||
                !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
            {
                return;
            }

            double duration = CysaRa.Patches.ProductionPatches.FermenterDuration(__instance);
            double elapsed = (ZNet.instance.GetTime() - new System.DateTime(startTime)).TotalSeconds;
            double left = duration - elapsed;
            string style = Style ?? "Both";
            // Compared case-insensitively: "Bar" leaves out the text and "Text" leaves out the
            // bar. Any other value, "Both" included, shows both.
            bool words = !string.Equals(style, "Bar", System.StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(style, "Text", System.StringComparison.OrdinalIgnoreCase))
            {
                // A duration of zero or less counts as done and shows a full bar.
                __result += "\n" + Bar(duration > 0 ? elapsed / duration : 1);
            }

            if (words)
            {
                __result += "\n" + (left > 0 ? Loc.T("newest_fermenter_left", Spell(left))
                    : Loc.T("newest_fermenter_ready"));
            }
        }
    }
}
