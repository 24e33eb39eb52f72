// The game's plain stand-in: Location, a placed location (village, dungeon entrance ...): its radii and no-build rule,
// with the bookkeeping of all placed locations to find the one around a point.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_clearArea = true;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_hasInterior;
    public DungeonGenerator m_generator;
    public bool m_applyRandomDamage;

    public void Awake()
    {
        s_allLocations.Add(this);
    }

    public void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public float GetMaxRadius()
    {
        return m_hasInterior ? Mathf.Max(m_exteriorRadius, m_interiorRadius) : m_exteriorRadius;
    }

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float reach = buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : GetMaxRadius();
        return Utils.DistanceXZ(transform.position, point) < reach + radius;
    }

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.IsInside(point, 0f))
            {
                return location;
            }
        }
        return null;
    }

    public static Location GetZoneLocation(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Location location in s_allLocations)
        {
            if (location != null && ZoneSystem.GetZone(location.transform.position) == zone)
            {
                return location;
            }
        }
        return null;
    }

    public static bool IsInsideLocation(Vector3 point, float distance)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.IsInside(point, distance))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.m_noBuild && location.IsInside(point, 0f, true))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsInsideActiveBossDungeon(Vector3 point)
    {
        // This stub always returns false, whatever the point. The game's version can report true
        // for a point inside such a dungeon.
        return false;
    }
}
