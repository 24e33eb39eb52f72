// The game's plain stand-in: TriggerSpawner, a spawner triggered by others in range; Spawn instantiates one of its prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class TriggerSpawner : MonoBehaviour
{
    public static List<TriggerSpawner> m_allSpawners = new List<TriggerSpawner>();

    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_maxLevel = 1;
    public int m_minLevel = 1;
    public float m_levelupChance = 10f;
    public float m_spawnChance = 100f;
    public int m_maxSpawned = 10;
    public bool m_setPatrolSpawnPoint;
    public bool m_useSpawnerRotation;
    public EffectList m_spawnEffects = new EffectList();

    public void Awake()
    {
        m_allSpawners.Add(this);
    }

    public void OnDestroy()
    {
        m_allSpawners.Remove(this);
    }

    public void Trigger()
    {
        if (UnityEngine.Random.Range(0f, 100f) <= m_spawnChance)
        {
            Spawn();
        }
    }

    public void Spawn()
    {
        if (m_creaturePrefabs.Length == 0)
        {
            return;
        }
        GameObject prefab = m_creaturePrefabs[UnityEngine.Random.Range(0, m_creaturePrefabs.Length)];
        if (prefab == null)
        {
            return;
        }
        Quaternion rotation = m_useSpawnerRotation ? transform.rotation : Quaternion.identity;
        // This stub never reads m_maxSpawned, the level fields or m_setPatrolSpawnPoint; the game
        // caps nearby spawns and sets each creature's level.
        GameObject go = Instantiate(prefab, transform.position, rotation);
        m_spawnEffects.Create(go.transform.position, rotation);
    }
}
