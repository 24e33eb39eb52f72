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

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public List<GameObject> m_spawned = new List<GameObject>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetLevelUpChance()
    {
        return m_levelupChance;
    }

    public SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData data in m_prefabs)
        {
            total += data.m_weight;
        }
        float pick = UnityEngine.Random.Range(0f, total);
        float sum = 0f;
        foreach (SpawnData data in m_prefabs)
        {
            sum += data.m_weight;
            if (pick <= sum)
            {
                return data;
            }
        }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }

    public bool SpawnOne()
    {
        m_spawned.RemoveAll(spawned => spawned == null);
        if (m_maxTotal > 0 && m_spawned.Count >= m_maxTotal)
        {
            return false;
        }
        SpawnData data = SelectWeightedPrefab();
        if (data == null || data.m_prefab == null)
        {
            return false;
        }
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 at = transform.position + new Vector3(offset.x, 0f, offset.y);
        GameObject go = Instantiate(data.m_prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        m_spawned.Add(go);
        m_spawnEffects.Create(at, Quaternion.identity);
        return true;
    }

    /// <summary>
    /// Spawns on every call made by the owner; the game paces spawns by m_spawnIntervalSec and only
    /// spawns with a player within m_triggerDistance.
    /// </summary>
    public void UpdateSpawn()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            SpawnOne();
        }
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
