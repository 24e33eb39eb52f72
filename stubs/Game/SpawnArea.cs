// The game's plain stand-in: SpawnArea.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnArea : MonoBehaviour
{
    public float m_farRadius;
    public float m_levelupChance;
    public int m_maxNear;
    public int m_maxTotal;
    public float m_nearRadius;
    public bool m_onGroundOnly;
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public bool m_setPatrolSpawnPoint;
    public EffectList m_spawnEffects = new EffectList();
    public float m_spawnIntervalSec;
    public float m_spawnRadius;
    public float m_triggerDistance;

    public void Awake()
    {
    }

    public float GetLevelUpChance()
    {
        return 0f;
    }

    public void SpawnOne()
    {
    }

    public void UpdateSpawn()
    {
    }

    [Serializable]
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }
}
