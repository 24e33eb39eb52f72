// Where a village may stand: dry ground above the water, flat enough, clear of lava and apart from the other villages.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The rules a village's spot is held to, on top of the game's own location rules: its middle
    /// and a ring round it dry above the sea, the ground across it no steeper than the location
    /// allows, no lava inside it, and no other village closer than <see cref="VillageFitMath.Shared" />.
    /// A village standing where the sea has since risen over it is sunk.
    /// </summary>
    internal static class VillageSite
    {
        /// <summary>How wide a site is for things worked out once for the whole site.</summary>
        private const float Cell = 64f;

        /// <summary>How far above the sea a village's ground has to stay.</summary>
        private const float Dry = 1f;

        /// <summary>The sea's height.</summary>
        internal static float Water => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>The site a point falls in, as a key shared by every point in it.</summary>
        internal static string KeyOf(Vector3 position)
        {
            return Mathf.FloorToInt(position.x / Cell) + "," + Mathf.FloorToInt(position.z / Cell);
        }

        internal static bool IsVillage(string location) => VillageLife.IsVillageLocation(location);

        /// <summary>Is another village within the spacing villages keep.</summary>
        internal static bool CloseToOther(Vector3 spot, IEnumerable<Vector3> others)
        {
            foreach (Vector3 other in others)
            {
                if (VillageFitMath.TooClose(Utils.DistanceXZ(spot, other)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Why a village may not stand at a spot: "water" for wet ground in its middle or ring,
        /// "lava" for lava inside it, "steep" for ground too uneven, "height" for a middle below
        /// its least altitude; null where it may, and for anything that is not a village. The
        /// strict test, for spots chosen by the world rather than by a player, looks at a wider ring.
        /// </summary>
        internal static string Verdict(string location, Vector3 spot, bool strict)
        {
            if (!IsVillage(location) || WorldGenerator.instance == null)
            {
                return null;
            }
            WorldGenerator world = WorldGenerator.instance;
            ZoneSystem.ZoneLocation zone = ZoneSystem.instance != null ? ZoneSystem.instance.GetLocation(location) : null;
            float radius = VillageTiers.RadiusOf(location);
            float sea = Water;
            float middle = world.GetHeight(spot.x, spot.z);
            if (middle < sea + Dry)
            {
                return "water";
            }
            if (zone != null && middle - sea < zone.m_minAltitude)
            {
                return "height";
            }
            float reach = strict ? radius + VillageTiers.SpreadOf(location) : radius;
            for (int bearing = 0; bearing < 16; bearing++)
            {
                Vector3 edge = spot + Quaternion.Euler(0f, bearing * 22.5f, 0f) * new Vector3(0f, 0f, reach);
                if (world.GetHeight(edge.x, edge.z) < sea + Dry)
                {
                    return "water";
                }
                if (ZoneSystem.IsLavaPreHeightmap(edge))
                {
                    return "lava";
                }
            }
            world.GetTerrainDelta(spot, radius, out float delta, out Vector3 _);
            float most = zone != null ? zone.m_maxTerrainDelta : 10f;
            return delta > most ? "steep" : null;
        }

        /// <summary>May a village stand at a spot, held to the strict test.</summary>
        internal static bool Fits(string location, Vector3 spot) => Verdict(location, spot, true) == null;

        /// <summary>Has the sea come over a village's middle.</summary>
        internal static bool Sunk(Vector3 centre)
        {
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(centre))
            {
                ground = ZoneSystem.instance.GetGroundHeight(centre);
            }
            else if (WorldGenerator.instance != null)
            {
                ground = WorldGenerator.instance.GetHeight(centre.x, centre.z);
            }
            else
            {
                return false;
            }
            return ground < Water - Dry;
        }
    }
}
