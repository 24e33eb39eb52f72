// The game's plain stand-in: Plant.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Plant : MonoBehaviour, Hoverable
{
    public void Awake()
    {
    }

    public float GetGrowTime()
    {
        return m_growTime;
    }

    public GameObject Grow()
    {
        // Null here, and nothing spawns. The game's Grow replaces the plant with one of
        // m_grownPrefabs.
        return default;
    }

    public void SUpdate()
    {
    }

    public void UpdateHealth()
    {
    }

    // Fields the plug-in reaches by name.
    public ZNetView m_nview;
    public Plant.Status m_status;

    public string GetHoverText()
    {
        return m_name;
    }

    public Plant.Status GetStatus()
    {
        return m_status;
    }

    public float m_attachDistance;
    public Heightmap.Biome m_biome;
    public bool m_destroyIfCantGrow;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius;
    public float m_growRadiusVines;
    public float m_growTime;
    public float m_growTimeMax;
    public float m_maxScale;
    public float m_minScale;
    public string m_name = "";
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;

    public string GetHoverName()
    {
        return m_name;
    }

    public enum Status
    {
        Healthy,
        NoSpace,
        TooCold,
        NotEnoughSpace,
        NoAttachPiece,
    }
}
