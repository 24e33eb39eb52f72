// The game's plain stand-in: Projectile.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Projectile : MonoBehaviour, IProjectile
{
    public void Awake()
    {
    }

    public void DoAOE()
    {
    }

    /// <summary>
    /// The projectile never moves or hits anything in this stub; the game's Projectile moves by its
    /// velocity and gravity each step and tests for hits there.
    /// </summary>
    public void FixedUpdate()
    {
    }

    public bool IsValidTarget(IDestructible destr)
    {
        // Always false here.
        return default;
    }

    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
    }

    // Fields the plug-in reaches by name.
    public bool m_didHit;
    public int m_statusEffectHash;
    public Vector3 m_vel;
    public ItemDrop.ItemData m_weapon;

    public static GameObject FindHitObject(Collider collider)
    {
        return default;
    }

    public Vector3 GetVelocity()
    {
        // Always zero here, not m_vel as in the game.
        return default;
    }

    public float m_aoe;
    public bool m_aoeSkipWearNTear;
    public bool m_attachToClosestBone;
    public bool m_attachToRigidBody;
    public float m_attackForce;
    public float m_backstabBonus;
    public bool m_blockable;
    public bool m_bounce;
    public bool m_canChangeVisuals;
    public bool m_canHitWater;
    public HitData.DamageTypes m_damage;
    public bool m_divideDamageBetweenProjectiles;
    public bool m_dodgeable;
    public bool m_doOwnerRaytest;
    public float m_drag;
    public float m_gravity;
    public EffectList m_hitEffects = new EffectList();
    public bool m_hitFriendly;
    public bool m_hitMidFlight;
    public float m_hitNoise;
    public bool m_hitOwner;
    public EffectList m_hitWaterEffects = new EffectList();
    public bool m_noDamageFriendly;
    public OnProjectileHit m_onHit;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_onlyStopOnTerrain;
    public bool m_projectilesInheritHitData;
    public float m_raiseSkillAmount;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public float m_rayRadius;
    public bool m_respawnItemOnHit;
    public Skills.SkillType m_skill;
    public float m_spawnCount;
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance;
    public EffectList m_spawnOnHitEffects = new EffectList();
    public bool m_spawnOnTtl;
    public string m_statusEffect = "";
    public bool m_stayAfterHitDynamic;
    public bool m_stayAfterHitStatic;
    public float m_stayTTL;
    public float m_ttl;

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
    }

    public Character m_owner;
    public ItemDrop.ItemData m_ammo;

    /// <summary>
    /// Only stores owner, velocity, weapon, ammo and damage.
    /// </summary>
    public virtual void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }
}
