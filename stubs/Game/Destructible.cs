// The game's plain stand-in: Destructible.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Destructible : MonoBehaviour, IDestructible, Hoverable
{
    public void Awake()
    {
    }

    // Fields the plug-in reaches by name.
    public ZNetView m_nview;

    /// <summary>
    /// Does nothing here, while the game's Destructible takes the damage off m_health and is
    /// destroyed when it runs out.
    /// </summary>
    public void Damage(HitData hit)
    {
    }

    public HitData.DamageModifiers m_damages;
    public DestructibleType m_destructibleType;
    public float m_health;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    public void RPC_Damage()
    {
    }

    public DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }

    public string GetHoverText()
    {
        return "";
    }

    public string GetHoverName()
    {
        return "";
    }

    public void Destroy(HitData hit = null)
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}
