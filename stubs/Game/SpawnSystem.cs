// The game's plain stand-in: SpawnSystem, a zone's creature spawn tables (SpawnData) and the bookkeeping of spawned
// instances; no AI or placement rules: Spawn instantiates the prefab at the given point.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public static bool m_nospawn;

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public float m_levelupChance = 10f;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public List<GameObject> m_spawned = new List<GameObject>();

    [Serializable]
    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_inLava;
        public bool m_outsideLava = true;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
        public float m_overrideLevelupChance = -1f;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public string m_requiredPersistentEvent = "";
        public bool m_foldout;

        public SpawnData Clone()
        {
            SpawnData copy = (SpawnData)MemberwiseClone();
            copy.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return copy;
        }
    }


    public void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void UpdateSpawning()
    {
        if (m_nospawn || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        foreach (SpawnSystemList list in m_spawnLists)
        {
            UpdateSpawnList(list.m_spawners, false);
        }
        List<SpawnData> eventSpawners = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentSpawners() : null;
        if (eventSpawners != null)
        {
            UpdateSpawnList(eventSpawners, true);
        }
    }

    public void UpdateSpawnList(List<SpawnData> spawners, bool eventSpawners)
    {
        foreach (SpawnData critter in spawners)
        {
            if (!critter.m_enabled || critter.m_prefab == null || GetNrOfInstances(critter.m_prefab, transform.position, 64f) >= critter.m_maxSpawned)
            {
                continue;
            }
            Vector3 spawnPoint = transform.position;
            if (IsSpawnPointGood(critter, ref spawnPoint))
            {
                Spawn(critter, spawnPoint, eventSpawners);
            }
        }
    }

    /// <summary>
    /// Accepts every point and leaves spawnPoint at the system's own position, so no biome,
    /// altitude, tilt, forest or distance rule from SpawnData is applied, unlike the game.
    /// </summary>
    public bool IsSpawnPointGood(SpawnData critter, ref Vector3 spawnPoint)
    {
        return true;
    }

    /// <summary>
    /// Places one unrotated instance and ignores the group size, level range and event flag, all of
    /// which the game's Spawn applies.
    /// </summary>
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        if (critter.m_prefab == null)
        {
            return;
        }
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        m_spawned.Add(go);
    }

    public static float GetLevelUpChance(SpawnData creature)
    {
        return creature.m_overrideLevelupChance >= 0f ? creature.m_overrideLevelupChance : 10f;
    }

    public static float GetLevelUpChance(Vector3 position, float levelUpChance)
    {
        return levelUpChance;
    }

    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab.name;
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && Utils.GetPrefabName(character.gameObject) == name && (maxRange <= 0f || Vector3.Distance(center, character.transform.position) < maxRange))
            {
                count++;
            }
        }
        return count;
    }
}
