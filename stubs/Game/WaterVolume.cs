// The game's plain stand-in: WaterVolume.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WaterVolume : MonoBehaviour
{
    public float m_forceDepth;
    public Heightmap m_heightmap;
    public float m_surfaceOffset;
    public bool m_useGlobalWind;
    public MeshRenderer m_waterSurface;

    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    /// <summary>
    /// Ignores point and waveFactor, so there are no waves here; the game's version adds the wave
    /// height at the point.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return level + m_surfaceOffset;
    }

    public void Start()
    {
    }

    public void OnEnable()
    {
        Instances.Add(this);
    }

    public void OnDisable()
    {
        Instances.Remove(this);
    }
}
