using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // a thing that moves into another sector has to be removed from the place it left and put in
    // the place it went, or the players near where it left keep its last picture. this watches the
    // one spot a position is changed at and, when a sector boundary is crossed, asks the game to
    // recheck that thing's sector. portals are left alone. Fix teleport ghosts
    [HarmonyPatch]
    internal static class StabilityTeleportGhosts
    {
        // a change across more than this many zones counts as a long trip, which gets a line of its own.
        internal const int LongTripZones = 3;

        internal static int Rechecked;
        internal static int LongTrips;

        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.TeleportGhosts) && StabilityFixes.Server; }
        }

        // whether a position change crosses into another sector.
        internal static bool SectorChanges(Vector3 from, Vector3 to)
        {
            return ZoneSystem.GetSectorIndex(from) != ZoneSystem.GetSectorIndex(to);
        }

        internal static bool LongTrip(Vector3 from, Vector3 to)
        {
            Vector2s a = ZoneSystem.GetZone(from);
            Vector2s b = ZoneSystem.GetZone(to);
            // Zones are compared per axis. For example, a move from zone (0,0) to zone (4,1)
            // differs by 4 on x, which is more than 3, so it counts as a long trip.
            return Math.Abs(a.x - b.x) > LongTripZones || Math.Abs(a.y - b.y) > LongTripZones;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        private static void Before(ZDO __instance, Vector3 pos, out Vector3 __state)
        {
            // the position is still the old one here, which is what the recheck has to be told about.
            __state = pos;
            // When the fix is off, __state equals pos, and After returns at once without reading
            // the position.
            if (__instance != null && Applies) __state = __instance.GetPosition();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), "InternalSetPosition")]
        private static void After(ZDO __instance, Vector3 pos, Vector3 __state)
        {
            // Setting a position to the value it already has is ignored before any sector lookup
            // is done.
            if (__instance == null || __state == pos || !Applies) return;
            try
            {
                // a shake inside one sector is a constant stream of these from movement that changes
                // nothing about where anything belongs, so only a crossing of a sector boundary is
                // rechecked.
                if (!SectorChanges(__state, pos)) return;
                Game game = Game.instance;
                ZDOMan world = ZDOMan.instance;
                // Objects whose prefab is in the portal list are skipped even when they cross a
                // sector boundary.
                if (world == null || game == null || game.PortalPrefabHash.Contains(__instance.GetPrefab())) return;
                world.ZDOSectorInvalidated(__instance);
                Rechecked += 1;
                if (LongTrip(__state, pos))
                {
                    LongTrips += 1;
                    StabilityFixes.TellOnce("ghosts", "Something travelled far on this server, and Fix teleport ghosts checked again where it landed, so players near where it left drop the old picture. This line shows once.");
                }
            }
            catch (Exception ex)
            {
                StabilityFixes.WarnOnce("ghosts_fail", "Fix teleport ghosts could not check where something landed, so players near where it left may still see it there: " + ex.Message);
            }
        }
    }
}
