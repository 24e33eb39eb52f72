/*
 * Replaces the game's search for an unpaired portal with a lookup in a per-tag index, and times
 * each Game.ConnectPortals pass. PassStarts drops the index and starts a stopwatch. PickFromIndex
 * builds the index from the list it is given on first use in a frame, gathers the free portals of
 * the wanted tag and picks one at random. PassEnds drops the index again, records the timings and
 * counts the portals. Report logs the average and longest pass and resets those totals; an
 * exception while picking hands that call back to the game's own search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix slow portal pairing finds a portal's partner among the portals of its tag only,
    /// instead of searching every portal, and measures what Game.ConnectPortals costs.
    /// </summary>
    [HarmonyPatch]
    internal static class StabilityPortalPairing
    {
        /// <summary>
        /// Stays -1 until the first pass has ended.
        /// </summary>
        internal static double LastPassMs = -1.0;
        internal static int Passes;
        internal static double LongestPassMs;
        internal static double TotalPassMs;
        internal static int Picks;
        internal static int LastPortals;

        internal static bool Applies
        {
            get
            {
                return StabilityFixes.On(StabilityFixes.PortalPairing) && StabilityFixes.Server &&
                    Connecting != null;
            }
        }

        // Whether the game is still trying to pair this portal.
        private static readonly Func<Game, ZDO, bool> Connecting =
            SafeAccess.Call<Func<Game, ZDO, bool>>(typeof(Game), "IsCurrentlyConnectingPortal");

        /// <summary>
        /// Tag to the portals carrying it; an untagged portal sits under the empty string.
        /// </summary>
        private static readonly Dictionary<string, List<ZDO>> ByTag =
            new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffer of candidates, cleared before and after each pick so no portal is held
        /// between calls.
        /// </summary>
        private static readonly List<ZDO> Free = new List<ZDO>();
        private static readonly Stopwatch Pass = new Stopwatch();
        /// <summary>
        /// The index only answers for this same list object in the frame it was built.
        /// </summary>
        private static List<ZDO> _indexed;
        private static int _indexedFrame = -1;

        /// <summary>
        /// Groups a list's portals by their tag, in the list's own order.
        /// </summary>
        internal static void Index(List<ZDO> portals)
        {
            ByTag.Clear();
            foreach (ZDO check in portals)
            {
                if (check == null) continue;
                // A missing tag reads as "", the same key a null tag becomes in PickFromIndex.
                string tag = check.GetString(ZDOVars.s_tag, "");
                List<ZDO> group;
                if (!ByTag.TryGetValue(tag, out group))
                {
                    group = new List<ZDO>();
                    ByTag[tag] = group;
                }
                group.Add(check);
            }
            _indexed = portals;
            _indexedFrame = Time.frameCount;
        }

        // In place of the game's search: a random free portal with the same tag.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "FindRandomUnconnectedPortal")]
        [HarmonyPriority(Priority.Low)]
        private static bool PickFromIndex(Game __instance, List<ZDO> portals, ZDO skip, string tag,
            ref ZDO __result)
        {
            if (portals == null || !Applies) return true;
            try
            {
                // Rebuilt for a different list or a later frame, so fifty picks from one list in
                // one frame build the index once.
                if (!ReferenceEquals(portals, _indexed) || _indexedFrame != Time.frameCount) Index(portals);
                string kept = tag ?? "";
                Free.Clear();
                List<ZDO> group;
                if (ByTag.TryGetValue(kept, out group))
                {
                    foreach (ZDO check in group)
                    {
                        if (ReferenceEquals(check, skip)) continue;
                        // The tag is read again, so a portal whose tag changed after indexing is
                        // not picked.
                        if (check.GetString(ZDOVars.s_tag, "") != kept) continue;
                        // Portals already linked, or still being paired by the game, are not free.
                        if (check.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) continue;
                        if (Connecting(__instance, check)) continue;
                        Free.Add(check);
                    }
                }
                // Range excludes its upper bound, so three free portals give an index of 0 to 2;
                // none free gives null.
                __result = Free.Count == 0 ? null : Free[UnityEngine.Random.Range(0, Free.Count)];
                Free.Clear();
                Picks++;
                // False skips the game's own search, since __result already holds the answer.
                return false;
            }
            catch (Exception error)
            {
                Free.Clear();
                // Forces the next pick to rebuild the index.
                _indexed = null;
                StabilityFixes.WarnOnce("portal_pairing", "Fix slow portal pairing could not sort " +
                    "the portals by name, so the game looks through all of them this time: " + error.Message);
                return true;
            }
        }

        // The index is dropped at the start and end of every pass, so it never outlives one.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        private static void PassStarts()
        {
            _indexed = null;
            Pass.Reset();
            Pass.Start();
        }
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        private static void PassEnds()
        {
            Pass.Stop();
            _indexed = null;
            ByTag.Clear();
            double ms = Pass.Elapsed.TotalMilliseconds;
            LastPassMs = ms;
            Passes++;
            TotalPassMs += ms;
            if (ms > LongestPassMs) LongestPassMs = ms;
            if (ZDOMan.instance != null)
            {
                int count = 0;
                // Sums the lists of every entry, counting a null list as zero.
                foreach (List<ZDO> list in ZDOMan.instance.GetPortals().Values)
                    count += list != null ? list.Count : 0;
                LastPortals = count;
            }
        }

        internal static void Report()
        {
            // Nothing is logged without passes, which also keeps the average from dividing by
            // zero; four passes totaling 10 ms report 2.50 ms.
            if (Passes == 0 || !StabilityFixes.On(StabilityFixes.PortalPairing)) return;
            Plugin.Detail("Portal pairing: " + Passes + " check(s) in the last minute took " +
                (TotalPassMs / Passes).ToString("0.00") + " ms on average and " +
                LongestPassMs.ToString("0.00") + " ms at most.");
            Passes = 0;
            TotalPassMs = 0;
            LongestPassMs = 0;
        }
    }
}
