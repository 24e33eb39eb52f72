/*
 * Keeps sets of Fireplace and Smelter components so other code can enumerate them without
 * searching the scene. Smelters register through the Awake postfix below. Both predicates rely on
 * Unity's `== null` being true for destroyed objects, so pruning drops stations that no longer
 * exist.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa
{
    internal static class StationRegistry
    {
        private static readonly HashSet<Fireplace> FireSet = new HashSet<Fireplace>();
        private static readonly HashSet<Smelter> SmelterSet = new HashSet<Smelter>();

        private static readonly Predicate<Fireplace> FireGone = f => f == null;
        private static readonly Predicate<Smelter> SmelterGone = s => s == null;

        private static int _firesPruneAt = 256;
        private static int _smeltersPruneAt = 256;

        internal static void Add(Fireplace fire)
        {
            if (fire != null) { FireSet.Add(fire); }
            // Pruning runs only when the count reaches the threshold, which then becomes twice the
            // survivors but never below 256; 300 survivors gives 600.
            if (FireSet.Count >= _firesPruneAt)
            {
                FireSet.RemoveWhere(FireGone);
                _firesPruneAt = Math.Max(256, FireSet.Count * 2);
            }
        }

        internal static void Add(Smelter station)
        {
            if (station != null) { SmelterSet.Add(station); }
            if (SmelterSet.Count >= _smeltersPruneAt)
            {
                SmelterSet.RemoveWhere(SmelterGone);
                _smeltersPruneAt = Math.Max(256, SmelterSet.Count * 2);
            }
        }

        /// <summary>
        /// Prunes on every call, then returns the set itself, so calling Add while enumerating the
        /// result would change the set mid-loop.
        /// </summary>
        internal static IEnumerable<Fireplace> Fires()
        {
            FireSet.RemoveWhere(FireGone);
            return FireSet;
        }

        internal static IEnumerable<Smelter> Smelters()
        {
            SmelterSet.RemoveWhere(SmelterGone);
            return SmelterSet;
        }
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterRegistryPatch
    {
        static void Postfix(Smelter __instance) => StationRegistry.Add(__instance);
    }
}
