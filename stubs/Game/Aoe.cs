// The game's plain stand-in: Aoe.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Aoe : MonoBehaviour, IProjectile
{
    public void Awake()
    {
    }

    public void Initiate()
    {
    }

    /// <summary>
    /// Empty in this stub, so nothing within m_radius is hit or damaged, unlike the game.
    /// </summary>
    public void OnHit()
    {
    }

    /// <summary>
    /// Always false in this stub, whatever the collider or the hit flags.
    /// </summary>
    public bool ShouldHit(Collider collider)
    {
        return default;
    }

    // Fields the plug-in reaches by name.
    public float m_activationDelay;
    public float m_attackForce;
    public bool m_blockable;
    public bool m_canRaiseSkill;
    public float m_chainChancePerTarget;
    public GameObject m_chainObj;
    public float m_chainStartChance;
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public bool m_dodgeable;
    public bool m_hitCharacters;
    public EffectList m_hitEffects = new EffectList();
    public bool m_hitEnemy;
    public bool m_hitFriendly;
    public float m_hitInterval;
    public bool m_hitOwner;
    public bool m_hitParent;
    public bool m_hitProps;
    public bool m_hitSame;
    public bool m_hitTerrain;
    public bool m_ignorePVP;
    public EffectList m_initiateEffect = new EffectList();
    public bool m_launchCharacters;
    public string m_name = "";
    public float m_radius;
    public GameObject m_spawnOnHitTerrain;
    public string m_statusEffect = "";
    public string m_statusEffectIfBoss = "";
    public string m_statusEffectIfPlayer = "";
    public int m_toolTier;
    public float m_ttl;
    public float m_ttlMax;
    public bool m_useAttackSettings;
    public bool m_useTriggers;
    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public HitData m_hitData;

    public virtual void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        m_hitData = hitData;
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }
}
