// The game's plain stand-in: Floating.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;

    /// <summary>
    /// Ignores position, waves and liquid type, unlike the game.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : GetLiquidLevel(p);
    }

    public void TerrainCheck()
    {
    }
}
