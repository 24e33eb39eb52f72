using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Eating by hand: when you bite a second dish while one of your foods is still running down, the time your foods hold
    /// is shared evenly between them, so they run out at the same moment. The total is kept and it is split, a food may hold
    /// more than its own full length afterwards, and eating more, or more than one dish at once, evens what is left down
    /// again. Off until somebody means it.
    /// </summary>
    internal static class SharedMeal
    {
        internal static Synced<bool> Enabled;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Forget() => _seen.Clear();

        private static readonly Dictionary<Player.Food, float> _seen = new Dictionary<Player.Food, float>();

        /// <summary>
        /// Reports whether the foods, their count and every remaining time match the last look
        /// exactly; nulls are skipped on both sides, so a list that only gained or lost a null
        /// still counts as unchanged.
        /// </summary>
        private static bool Unchanged(List<Player.Food> eaten)
        {
            var live = 0;
            foreach (var one in eaten)
            {
                if (one == null) { continue; }
                live++;
                if (!_seen.TryGetValue(one, out var time) || time != one.m_time) { return false; }
            }
            // A food that ran out and left the list makes the counts differ even when every
            // remaining time matched.
            return live == _seen.Count;
        }

        internal static void AfterEating(Player who)
        {
            if (!On || who == null) { return; }
            var eaten = who.GetFoods();
            // Skipping an unchanged list keeps a food update that moved nothing from re-evening
            // the times.
            if (eaten == null || Unchanged(eaten)) { return; }
            var fresh = false;
            var lasting = 0;
            foreach (var one in eaten)
            {
                if (one == null || one.m_time <= 0f) { continue; }
                lasting++;
                var full = FullLength(one);
                // A food more than EatenNow seconds short of its full length cannot be the dish
                // just eaten, so it never starts the sharing.
                if (full <= 0f || one.m_time < full - EatenNow) { continue; }
                // A dish at almost the whole of its length may be one just eaten or one carried over, so it counts as
                // fresh only when it is new or stepped past the time it had last time round.
                if (!_seen.TryGetValue(one, out var before) || one.m_time > before + EatenStep) { fresh = true; }
            }
            // Sharing needs a fresh dish and at least one other running food; a lone meal is left
            // as it is.
            if (fresh && lasting >= 2) { Even(eaten); }
            // The list is rebuilt from scratch after any evening, so the next look compares
            // against the times as they now stand.
            _seen.Clear();
            foreach (var one in eaten)
            {
                if (one != null) { _seen[one] = one.m_time; }
            }
        }

        private static float FullLength(Player.Food one)
            => one == null || one.m_item?.m_shared == null ? 0f : one.m_item.m_shared.m_foodBurnTime;

        /// <summary>
        /// Splits the summed time evenly; for example 100s and 1500s left become 800s each, so a
        /// food can end up holding more than its own full length.
        /// </summary>
        private static void Even(List<Player.Food> eaten)
        {
            var share = 0f;
            var carried = 0;
            var before = string.Empty;
            foreach (var one in eaten)
            {
                if (one == null || one.m_time <= 0f) { continue; }
                share += one.m_time;
                carried++;
                before += " " + one.m_name + "=" + Mathf.RoundToInt(one.m_time) + "s of " + Mathf.RoundToInt(FullLength(one)) + "s";
            }
            // Fewer than two running foods leave nothing to share, and a zero total would divide
            // into nothing.
            if (carried < 2 || share <= 0f) { return; }
            var each = share / carried;
            var told = 0f;
            foreach (var one in eaten)
            {
                if (one == null || one.m_time <= 0f) { continue; }
                one.m_time = each;
                told += each;
            }
            // Up to this many noticed lines a session, so a stack of dishes does not put a wall of text in the log.
            if (_told >= MaxNotices) { return; }
            _told++;
            Plugin.Log.LogInfo(
                "Your food runs out together: you ate, so" + before + " (" + Mathf.RoundToInt(share)
                + "s in all) now have " + Mathf.RoundToInt(each) + "s each (" + Mathf.RoundToInt(told) + "s in all). "
                + "The total is kept and shared equally, so a food may hold more than its own full length.");
        }

        // A food within EatenNow seconds of its full length counts as just eaten when it also gained more than
        // EatenStep seconds since the last look.
        private const float EatenStep = 0.5f;
        private const float EatenNow = 3f;
        /// <summary>
        /// Never reset in the code shown, so the notice limit covers everything after load, not
        /// each spawn.
        /// </summary>
        private static int _told;
        private const int MaxNotices = 20;

    }

    /// <summary>Evens the local player's food after each food update and clears the seen list on spawn.</summary>
    [HarmonyPatch]
    internal static class SharedMealPatches
    {
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        [HarmonyPostfix]
        private static void EvenWhenSomethingNewIsEaten(Player __instance)
        {
            // Only the local player's food is tracked, since the seen list is shared by every
            // player.
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            SharedMeal.AfterEating(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void StartFresh(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            // A fresh spawn holds new food objects, so the old times would only stop the first
            // comparison from matching.
            SharedMeal.Forget();
        }
    }
}
