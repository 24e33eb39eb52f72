/*
 * Adds timers and notes to plant hover text and swaps in a per-animal breeding cap around each
 * breeding attempt. The crop timer takes the plant time from the network object and the grow time
 * from the game. It divides the time left by one plus a boost from CropBoostPatches, which is
 * cached in static fields for one plant at a time. The regrow timer works out the time left from
 * the picked time and a multiplier from GrowthPatches. The breeding prefix changes m_maxCreatures
 * for the call and hands the old value to the postfix through Harmony's state, so the two patches
 * work only as a pair.
 */
using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class FarmPatches
    {
        /// <summary>
        /// Reflected accessors. Each patch that uses one returns early, leaving the hover as it is,
        /// when that accessor is null.
        /// </summary>
        private static readonly Func<Plant, float> GrowTime = SafeAccess.Call<Func<Plant, float>>(typeof(Plant), "GetGrowTime");
        private static readonly AccessTools.FieldRef<Pickable, bool> Picked =
            SafeAccess.FieldRef<Pickable, bool>("m_picked");
        private static readonly AccessTools.FieldRef<Pickable, int> PickableEnabled =
            SafeAccess.FieldRef<Pickable, int>("m_enabled");

        // The boost is read once and kept for a second per crop.
        private static Plant _boostPlant;
        /// <summary>
        /// Unscaled-time deadline for the cached boost. The boost, _boostWet and _boostBees are
        /// only valid together and only for _boostPlant; hovering another plant or passing this
        /// time refreshes all three.
        /// </summary>
        private static float _boostUntil;
        private static float _boost;
        private static bool _boostWet;
        private static bool _boostBees;

        /// <summary>
        /// A missing setting counts as on, but the gate can still hide the timers.
        /// </summary>
        private static bool ShowTimers => (Plugin.ShowGrowTimers == null || Plugin.ShowGrowTimers.Value)
                                          && GrowTimerGate.Allowed();

        /// <summary>
        /// Rounds up to whole seconds, with negatives treated as 0, and picks the largest unit. For
        /// example, 3725.2 s becomes 3726, so h=1 and m=2, and the hours-minutes string gets "02"
        /// with the seconds dropped. 59.1 s becomes 60, so m=1 and s=0, and the minutes-seconds
        /// string is used.
        /// </summary>
        internal static string Spell(double seconds)
        {
            int total = (int)Math.Ceiling(Math.Max(0, seconds));
            int h = total / 3600;
            int m = (total % 3600) / 60;
            int s = total % 60;
            if (h > 0)
            {
                return Loc.T("rest_time_hm", h, m.ToString("00"));
            }

            return m > 0 ? Loc.T("rest_time_ms", m, s.ToString("00")) : Loc.T("rest_time_s", s);
        }

        // Crop hover: time to ready, how far grown, and what speeds it up.
        [HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText)), HarmonyPostfix]
        private static void CropTimer(Plant __instance, ref string __result)
        {
            if (!ShowTimers || __instance == null || GrowTime == null || string.IsNullOrEmpty(__result) ||
                ZNet.instance == null || Localization.instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            // Only a hover that exactly equals the localized healthy text gets a timer. Plants
            // showing any other state keep the game's text as it is.
            if (__result != Localization.instance.Localize(__instance.m_name + " ( $piece_plant_healthy )"))
            {
                return;
            }

            // A missing plant time defaults to now, so elapsed is zero and the full grow time is
            // shown.
            DateTime planted = new DateTime(view.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks));
            double grow = GrowTime(__instance);
            double elapsed = (ZNet.instance.GetTime() - planted).TotalSeconds;
            double left = grow - elapsed;

            if (left <= 0)
            {
                __result += "\n" + Loc.T("rest_farm_ready_soon");
                return;
            }

            if (__instance != _boostPlant || Time.unscaledTime >= _boostUntil)
            {
                _boostPlant = __instance;
                _boostUntil = Time.unscaledTime + 1f;
                _boost = CropBoostPatches.BoostAt(__instance, out _boostWet, out _boostBees);
            }

            float f = _boost;
            bool wet = _boostWet, beeShy = _boostBees;

            // The boost is a fraction added to normal speed. With 600 s left and f = 0.5, the
            // shown time is 600 / 1.5 = 400 s.
            __result += "\n" + Loc.T("rest_farm_ready_in", Spell(left / (1 + f)));
            // Uses unboosted elapsed time and is capped at 99, since time is still left at this
            // point. A grow time of zero shows 0.
            int percent = grow > 0 ? Mathf.Clamp((int)(elapsed / grow * 100.0), 0, 99) : 0;
            // Rain and bees can both apply; with neither, the percentage stands alone.
            string faster = wet && beeShy ? Loc.T("rest_farm_faster_both")
                              : beeShy ? Loc.T("rest_farm_faster_bees")
                              : wet ? Loc.T("rest_farm_faster_rain") : "";
            __result += "\n" + Loc.T("rest_farm_grown", percent) + (faster.Length > 0 ? ", " + faster : "");
        }

        // While the harvest pause is set, the hover says so.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText)), HarmonyPostfix]
        private static void ReplantPausedNote(Pickable __instance, ref string __result)
        {
            // Only adds to a hover the game has already filled; an empty hover stays empty.
            if (string.IsNullOrEmpty(__result) || !CysaRa.Content.Harvest.PausedHere(__instance))
            {
                return;
            }

            __result += "\n<color=orange>" + Loc.T("plant_replant_hover_paused") + "</color>";
        }

        // Picked plant hover: the game shows nothing, so the name and the
        // regrow time stand in.
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText)), HarmonyPostfix]
        private static void RegrowTimer(Pickable __instance, ref string __result)
        {
            // Acts only when the game wrote an empty hover, and replaces it with the name and the
            // regrow time.
            if (!ShowTimers || __instance == null || Picked == null || PickableEnabled == null ||
                !string.IsNullOrEmpty(__result))
            {
                return;
            }

            // Needs a pickable that respawns and is both picked and enabled.
            if (__instance.m_respawnTimeMinutes <= 0 || !Picked(__instance) || PickableEnabled(__instance) == 0)
            {
                return;
            }

            if (ZNet.instance == null || Localization.instance == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }

            long pickedTime = view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
            // A picked time of 0 or 1 counts as no recorded pick, so nothing is shown.
            if (pickedTime <= 1L)
            {
                return;
            }

            // Regrow seconds are respawn minutes × multiplier × 60, less the time since the pick.
            // For example, 30 min × 0.5 gives 900 s; picked 300 s ago, that leaves 600 s.
            float mult = GrowthPatches.RegrowMultiplier(__instance);
            double regrow = __instance.m_respawnTimeMinutes * mult * 60.0 -
                            (ZNet.instance.GetTime() - new DateTime(pickedTime)).TotalSeconds;

            string name;
            // If localizing the name throws, the hover still shows the timer line with an empty
            // name.
            try
            {
                name = Localization.instance.Localize(__instance.GetHoverName());
            }
            catch (Exception)
            {
                name = "";
            }

            __result = name + "\n" + (regrow > 0 ? Loc.T("rest_farm_regrow_in", Spell(regrow))
                : Loc.T("rest_farm_regrow_soon"));
        }

        // A breeding attempt can only run against the game's own cap, so a
        // higher cap is only reachable by borrowing the number for the moment
        // the attempt checks it, asked fresh each time.
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate)), HarmonyPrefix]
        private static void RaiseBreedingLimit(Procreation __instance, out int __state)
        {
            // -1 tells the postfix that nothing was swapped; a real cap is never negative here.
            __state = -1;
            if (__instance == null)
            {
                return;
            }

            int limit = AnimalLabels.BreedingLimit(__instance);
            if (limit != __instance.m_maxCreatures)
            {
                // The game's own cap is kept in __state so RestoreBreedingLimit can put it back
                // once the attempt is done.
                __state = __instance.m_maxCreatures;
                __instance.m_maxCreatures = limit;
            }
        }

        /// <summary>
        /// Restores the cap only when the prefix swapped it. Any stored value of 0 or above, 0
        /// included, is written back.
        /// </summary>
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate)), HarmonyPostfix]
        private static void RestoreBreedingLimit(Procreation __instance, int __state)
        {
            if (__state >= 0 && __instance != null)
            {
                __instance.m_maxCreatures = __state;
            }
        }
    }
}
