using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps the mod's boss altars apart while worldgen places them.
    ///
    /// The game's own spacing test, <c>ZoneSystem.HaveLocationInRange</c>, only counts other copies of the same
    /// location, so an altar could otherwise stand right next to a different one. This adds the other altars to
    /// that test and refuses to register an altar spot that is still too close to one.
    /// </summary>
    [HarmonyPatch]
    internal static class BossAltarSpacing
    {
        private static readonly HashSet<string> Altars = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar", "MP_UlfarrAltar",
            "MP_HraevengrAltar", "MP_BokrAltar", "MP_ThognAltar", "MP_RedShrine",
        };

        // The spacing named in the log line; the test itself is AltarSpacingMath.TooClose.
        private const float BossAltarRangeMeters = 1000f;

        // The game's cache of placed locations by group, read to find the other altars.
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<string, List<ZoneSystem.LocationInstance>>> GroupCache =
            SafeAccess.FieldRef<ZoneSystem, Dictionary<string, List<ZoneSystem.LocationInstance>>>("m_locationGroupCache");

        internal const string RedOneRest = "MP_RedShrine";

        internal static bool IsAltar(string name) { return name != null && Altars.Contains(name); }

        /// <summary>
        /// Whether an altar <paramref name="name"/> at <paramref name="pos"/> would stand too close to an altar
        /// already placed, as judged by <c>AltarSpacingMath.TooClose</c>. Reads the game's group cache when it is
        /// there, and every placed location otherwise. <paramref name="near"/> names the one it is too close to.
        /// </summary>
        internal static bool Crowded(ZoneSystem zones, string name, Vector3 pos, out string near)
        {
            near = null;
            if (zones == null || !IsAltar(name)) { return false; }

            // When the group cache field cannot be found, the accessor is null and the check falls
            // back to every placed location.
            Dictionary<string, List<ZoneSystem.LocationInstance>> cache = GroupCache != null ? GroupCache(zones) : null;
            if (cache != null)
            {
                foreach (string other in Altars)
                {
                    if (other == name) { continue; }
                    List<ZoneSystem.LocationInstance> spawned;
                    if (!cache.TryGetValue(other, out spawned) || spawned == null) { continue; }
                    foreach (ZoneSystem.LocationInstance instance in spawned)
                    {
                        string added = instance.m_location != null ? (instance.m_location.m_prefabName ?? "") : "";
                        // The two flags say whether the placed location is an altar at all and
                        // whether it is the same altar as the one being placed.
                        if (AltarSpacingMath.TooClose(true, IsAltar(added), added == name, Utils.DistanceXZ(instance.m_position, pos)))
                        {
                            near = added; return true;
                        }
                    }
                }
                return false;
            }

            // No group cache: fall back to everything placed so far.
            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
            {
                string added = instance.m_location != null ? (instance.m_location.m_prefabName ?? "") : "";
                if (AltarSpacingMath.TooClose(true, IsAltar(added), added == name, Utils.DistanceXZ(instance.m_position, pos)))
                {
                    near = added; return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lets the game's range test also count the other altars. Only answers while the game's own test says
        /// no, so a spot the game has already refused stays refused.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
        [HarmonyPostfix]
        private static void OtherAltarsCount(ZoneSystem __instance, string group, Vector3 p, bool maxGroup, ref bool __result)
        {
            // The check runs only while the game's own test has found nothing; maxGroup queries
            // are left alone.
            if (__result || maxGroup || !IsAltar(group)) { return; }
            // If the check throws, the game's own answer stands and the spot is not refused.
            try { string near; __result = Crowded(__instance, group, p, out near); }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Boss altar spacing could not be checked for a spot of " + group + ". " + e.Message);
            }
        }

        /// <summary>
        /// A second check when a new altar is registered, which stops a spot that slipped past the range test.
        /// Locations loaded from a saved world are left alone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool KeepAltarsApart(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Locations loaded from a saved world are never refused, so altars already standing
            // stay in place.
            if (generated || location == null || !IsAltar(location.m_prefabName)) { return true; }
            string near;
            if (Crowded(__instance, location.m_prefabName, pos, out near))
            {
                Plugin.Detail("A place for " + location.m_prefabName + " at " + pos.ToString("F0") + " was passed over because "
                    + near + " stands within " + Mathf.RoundToInt(BossAltarRangeMeters) + " m of it. Altars already standing in the world stay where they are.");
                return false; // The game never registers this spot.
            }
            return true;
        }
    }
}
