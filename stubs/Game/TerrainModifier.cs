// The game's plain stand-in: TerrainModifier, a placed object's settings for levelling, smoothing and painting the ground.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }

    public static List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public float m_levelOffset;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_wasEnabled;

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_wasEnabled = enabled;
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>
    /// This stub spawns one copy and never reads m_maxSpawned; the game's version gives the spawned
    /// item a random stack size up to m_maxSpawned.
    /// </summary>
    public void OnPlaced()
    {
        if (m_spawnOnPlaced != null && UnityEngine.Random.value <= m_chanceToSpawn)
        {
            Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        }
    }

    public float GetRadius()
    {
        float radius = 0f;
        if (m_level && m_levelRadius > radius)
        {
            radius = m_levelRadius;
        }
        if (m_smooth && m_smoothRadius > radius)
        {
            radius = m_smoothRadius;
        }
        if (m_paintCleared && m_paintRadius > radius)
        {
            radius = m_paintRadius;
        }
        return radius;
    }
}
