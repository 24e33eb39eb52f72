namespace CysaRa.Content;

using UnityEngine;

/// <summary>
/// A pool that settles on the ground, or just under the water's surface, where it spawns.
/// </summary>
internal sealed class VordrPool : MonoBehaviour
{
    private void Awake()
    {
        // Keep its X/Z and move it to the ground height there, never lower than the water line.
        if (ZoneSystem.instance == null) return;

        Vector3 p = transform.position;
        // Ground below the water would sink the pool, so it never goes lower than 0.2 under the
        // water level.
        p.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel - 0.2f);
        transform.position = p;
    }
}
