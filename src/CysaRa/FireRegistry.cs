/*
 * Keeps sets of fireplace and smelter components so callers can find them without a scene search.
 * A Harmony postfix on the smelter's Awake adds each new smelter. Fires and Smelters prune
 * destroyed entries, then return the live set itself rather than a copy.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace CysaRa
{
    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterRegistryPatch
    {
        private static void Postfix(Smelter __instance)
        {
            StationRegistry.Add(__instance);
        }
    }

    // Registry of fireplaces and smelting stations, so callers need not search
    // the scene. Destroyed entries are dropped whenever a set is enumerated.
    internal static class StationRegistry
    {
        private static readonly HashSet<Fireplace> FireSet = new HashSet<Fireplace>();
        private static readonly HashSet<Smelter> SmelterSet = new HashSet<Smelter>();

        internal static void Add(Fireplace fire)
        {
            if (fire != null)
                FireSet.Add(fire);
        }

        internal static void Add(Smelter station)
        {
            if (station != null)
                SmelterSet.Add(station);
        }

        internal static IEnumerable<Fireplace> Fires()
        {
            // Unity's overloaded == reports destroyed objects as null, so this drops stations
            // whose objects are gone. Adding a station while a caller is still enumerating the
            // returned set would throw.
            FireSet.RemoveWhere(f => f == null);
            return FireSet;
        }

        internal static IEnumerable<Smelter> Smelters()
        {
            SmelterSet.RemoveWhere(s => s == null);
            return SmelterSet;
        }
    }
}
