// The game's plain stand-in: SpawnAbility.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnAbility : MonoBehaviour, IProjectile
{
    public void SetupAoe(Character owner)
    {
    }

    public bool m_alertSpawnedCreature;
    public List<SpawnAbility.LevelUpSettings> m_levelUpSettings = new List<SpawnAbility.LevelUpSettings>();
    public int m_maxSpawned;
    public float m_maxTargetRange;
    public int m_maxToSpawn;
    public int m_minToSpawn;
    public bool m_passiveAggressive;
    public float m_projectileAccuracy;
    public float m_projectileVelocity;
    public bool m_snapToTerrain;
    public bool m_spawnAtTarget;
    public float m_spawnDelay;
    public EffectList m_spawnEffects = new EffectList();
    public float m_spawnGroundOffset;
    public bool m_spawnOnAwake;
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius;
    public SpawnAbility.TargetType m_targetType;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;

    /// <summary>
    /// Only records owner and weapon here; the game's Setup also begins spawning the configured
    /// prefabs.
    /// </summary>
    public virtual void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }

    public enum TargetType
    {
        RandomEnemy,
        Caster,
    }

    [Serializable]
    public partial class LevelUpSettings
    {
    }
}
