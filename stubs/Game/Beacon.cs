// The game's plain stand-in: Beacon, a place a finder item points to; the live beacons are kept for the range search.
using System.Collections.Generic;
using UnityEngine;

public partial class Beacon : MonoBehaviour
{
    public static List<Beacon> m_instances = new List<Beacon>();

    public float m_range = 20f;

    public void Awake()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    // The closest beacon whose own range reaches the point, or null.
    public static Beacon FindClosestBeaconInRange(Vector3 point)
    {
        Beacon closest = null;
        float closestDistance = float.MaxValue;
        foreach (Beacon beacon in m_instances)
        {
            if (beacon == null)
            {
                continue;
            }
            float distance = Vector3.Distance(point, beacon.transform.position);
            if (distance < beacon.m_range && distance < closestDistance)
            {
                closest = beacon;
                closestDistance = distance;
            }
        }
        return closest;
    }
}
