// The game's plain stand-in: ZoneSystem, the world's 64 m zones, its locations and vegetation tables, and the global keys.
// No world generation: the ground is the 0 plane (or a Heightmap's held height), and locations are only what is registered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    [Serializable]
    public partial class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minVegetation;
        public float m_maxVegetation;
        public bool m_surroundCheckVegetation;
        public float m_surroundCheckDistance = 20f;
        public int m_surroundCheckLayers = 2;
        public float m_surroundBetterThanAverage;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_maxTerrainDelta = 2f;
        public float m_minTerrainDelta;
        public bool m_snapToWater;
        public float m_groundOffset;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public bool m_foldout;

        public ZoneVegetation Clone()
        {
            return (ZoneVegetation)MemberwiseClone();
        }
    }

    [Serializable]
    public partial class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_centerFirst;
        public string m_group = "";
        public string m_groupMax = "";
        public float m_minDistanceFromSimilar;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_snapToWater;
        public float m_interiorRadius;
        public float m_exteriorRadius;
        public bool m_clearArea;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public bool m_surroundCheckVegetation;
        public float m_surroundCheckDistance = 20f;
        public int m_surroundCheckLayers = 2;
        public float m_surroundBetterThanAverage;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public bool m_foldout;
        [NonSerialized]
        public int m_hash;
        [NonSerialized]
        public Location m_location;

        public ZoneLocation Clone()
        {
            return (ZoneLocation)MemberwiseClone();
        }
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public partial class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int x;
        public int y;

        public SectorIndex(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(SectorIndex other) => x == other.x && y == other.y;

        public override bool Equals(object other) => other is SectorIndex index && Equals(index);

        public override int GetHashCode() => x * 7919 + y;

        public static bool operator ==(SectorIndex a, SectorIndex b) => a.Equals(b);

        public static bool operator !=(SectorIndex a, SectorIndex b) => !a.Equals(b);
    }

    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public int x;
        public int y;

        public ChunkIndex(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(ChunkIndex other) => x == other.x && y == other.y;

        public override bool Equals(object other) => other is ChunkIndex index && Equals(index);

        public override int GetHashCode() => x * 7919 + y;
    }

    public const float c_ZoneSize = 64f;
    public const float c_ZoneHalfSize = 32f;
    public const int c_ZonesPerChunk = 8;

    public static ZoneSystem s_instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public float m_waterLevel = 30f;
    public int m_activeArea = 1;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;

    [NonSerialized]
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    [NonSerialized]
    public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    [NonSerialized]
    public HashSet<string> m_globalKeys = new HashSet<string>();
    [NonSerialized]
    public HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    [NonSerialized]
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    [NonSerialized]
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    [NonSerialized]
    public List<ClearArea> m_tempClearAreas = new List<ClearArea>();
    [NonSerialized]
    public bool m_locationsGenerated;
    [NonSerialized]
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    [NonSerialized]
    public float m_timeSlicedGenerationTimeBudget = 0.1f;

    public event Action GenerateLocationsCompleted;

    public static ZoneSystem instance => s_instance;

    public bool LocationsGenerated => m_locationsGenerated;

    /// <summary>
    /// Unlike the game, Awake here initializes WorldGenerator itself, from ZNet.World or a new
    /// World, when no instance exists.
    /// </summary>
    public void Awake()
    {
        s_instance = this;
        if (WorldGenerator.instance == null)
        {
            WorldGenerator.Initialize(ZNet.World ?? new World("StandInWorld", "StandIn"));
        }
        foreach (ZoneLocation location in m_locations)
        {
            if (location != null)
            {
                location.m_hash = location.m_prefabName.GetStableHashCode();
                m_locationsByHash[location.m_hash] = location;
            }
        }
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<List<string>>("GlobalKeys", RPC_GlobalKeys);
        }
    }

    public void Start()
    {
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneHalfSize) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneHalfSize) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    public static Vector3 GetZonePos(Vector2i id)
    {
        return new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    }

    public static SectorIndex GetSectorIndex(Vector3 point)
    {
        Vector2s zone = GetZone(point);
        return new SectorIndex(zone.x, zone.y);
    }

    public static ChunkIndex GetZonesChunk(SectorIndex sector)
    {
        return new ChunkIndex(Mathf.FloorToInt(sector.x / (float)c_ZonesPerChunk), Mathf.FloorToInt(sector.y / (float)c_ZonesPerChunk));
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    /// <summary>
    /// Every zone counts as loaded in this stub, where the game reports only the zones it has
    /// loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector2s zoneID)
    {
        return true;
    }

    public bool IsZoneGenerated(Vector2s zoneID)
    {
        return m_generatedZones.Contains(zoneID);
    }

    /// <summary>
    /// Always true here; the game checks the zones around the active area.
    /// </summary>
    public bool IsActiveAreaLoaded()
    {
        return true;
    }

    /// <summary>
    /// Builds no zone object: root stays null and the zone is only marked generated, where the game
    /// instantiates the zone and its contents.
    /// </summary>
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        m_generatedZones.Add(zoneID);
        return true;
    }

    public void GenerateLocationsIfNeeded()
    {
        if (!m_locationsGenerated)
        {
            GenerateLocations();
        }
    }

    /// <summary>
    /// No locations are generated: the flag is set and the event raised at once, where the game
    /// first places the locations over the world.
    /// </summary>
    public void GenerateLocations()
    {
        m_locationsGenerated = true;
        GenerateLocationsCompleted?.Invoke();
    }

    public System.Collections.IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, System.Diagnostics.Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        yield break;
    }

    /// <summary>
    /// Only marks an already registered instance as placed; unlike the game, nothing is spawned.
    /// </summary>
    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (m_locationInstances.TryGetValue(zoneID, out LocationInstance instance) && !instance.m_placed)
        {
            instance.m_placed = true;
            m_locationInstances[zoneID] = instance;
        }
    }

    /// <summary>
    /// Empty here, while the game spawns the zone's vegetation.
    /// </summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
    }

    /// <summary>
    /// Instantiates the prefab with seed, mode and forceLoad ignored, and adds it to
    /// spawnedGhostObjects whenever that list is given; the game fills that list only when spawning
    /// ghosts.
    /// </summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool forceLoad = false)
    {
        GameObject prefab = location?.m_prefab != null ? location.m_prefab.Asset : null;
        if (prefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(prefab, pos, rot);
        spawnedGhostObjects?.Add(go);
        return go;
    }

    /// <summary>
    /// Keyed by zone, so a second location in the same 64 m zone replaces the first here; the game
    /// keeps the first and logs a warning.
    /// </summary>
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        LocationInstance instance = new LocationInstance();
        instance.m_location = location;
        instance.m_position = pos;
        instance.m_placed = generated;
        m_locationInstances[GetZone(pos)] = instance;
    }

    public bool HaveLocationInRange(string prefabName, string group, Vector3 p, float radius, bool maxGroup)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            ZoneLocation location = instance.m_location;
            bool same = location.m_prefabName == prefabName || (!string.IsNullOrEmpty(group) && (maxGroup ? location.m_groupMax : location.m_group) == group);
            if (same && Vector3.Distance(instance.m_position, p) < radius)
            {
                return true;
            }
        }
        return false;
    }

    public ZoneLocation GetLocation(int hash)
    {
        return m_locationsByHash.TryGetValue(hash, out ZoneLocation location) ? location : null;
    }

    public ZoneLocation GetLocation(string name)
    {
        return m_locations.Find(location => location != null && location.m_prefabName == name);
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        float best = float.MaxValue;
        bool found = false;
        closest = default;
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            float distance = Vector3.Distance(instance.m_position, point);
            if (instance.m_location.m_prefabName == name && distance < best)
            {
                best = distance;
                closest = instance;
                found = true;
            }
        }
        return found;
    }

    public bool FindLocations(string name, ref List<LocationInstance> locations)
    {
        locations.Clear();
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            if (instance.m_location.m_prefabName == name)
            {
                locations.Add(instance);
            }
        }
        return locations.Count > 0;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            if (instance.m_location.m_prefabName == name && (instance.m_location.m_iconAlways || instance.m_placed || name == "StartTemple"))
            {
                pos = instance.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            if (instance.m_location.m_iconAlways || (instance.m_location.m_iconPlaced && instance.m_placed))
            {
                icons[instance.m_position] = instance.m_location.m_prefabName;
            }
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    /// <summary>
    /// Always returns true, falling back to WorldGenerator's base height, or 0, when no Heightmap
    /// gives a height at p; the game raycasts the terrain and returns false on a miss.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        if (heightmap != null && heightmap.GetWorldHeight(p, out height))
        {
            return true;
        }
        height = WorldGenerator.instance != null ? WorldGenerator.instance.m_baseHeight : 0f;
        return true;
    }

    public float GetSolidHeight(Vector3 p)
    {
        GetSolidHeight(p, out float height);
        return height;
    }

    /// <summary>
    /// These solid-height overloads read the ground only: the normal is always up, go is null, and
    /// radius, ignore and heightMargin are unused, unlike the game, whose solid height also counts
    /// buildings and other solid objects.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        return GetGroundHeight(p, out height);
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal)
    {
        normal = Vector3.up;
        return GetGroundHeight(p, out height);
    }

    public bool GetSolidHeight(Vector3 p, float radius, out float height, Transform ignore)
    {
        return GetGroundHeight(p, out height);
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        normal = Vector3.up;
        go = null;
        return GetGroundHeight(p, out height);
    }

    /// <summary>
    /// Normal is fixed up and biomeArea is always Median here, where the game reads both from the
    /// terrain.
    /// </summary>
    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        p.y = GetGroundHeight(p);
        normal = Vector3.up;
        biome = hmap != null ? hmap.GetBiome(p) : (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows);
        biomeArea = Heightmap.BiomeArea.Median;
    }

    /// <summary>
    /// Nothing is ever blocked and no point is lava in this stub.
    /// </summary>
    public bool IsBlocked(Vector3 p)
    {
        return false;
    }

    public bool IsLava(Vector3 position, bool defaultTrue = false)
    {
        return false;
    }

    public bool IsLava(ref Vector3 position, bool defaultTrue = false)
    {
        return false;
    }

    public static bool IsLavaPreHeightmap(Vector3 position, float lavaValue = 0.6f)
    {
        return false;
    }

    public bool GetGlobalKey(string name)
    {
        return GetGlobalKey(name, out string _);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        string key = name.ToLowerInvariant();
        if (m_globalKeysValues.TryGetValue(key, out value))
        {
            return true;
        }
        value = "";
        return m_globalKeys.Contains(key);
    }


    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeysEnums.Contains(key) || GetGlobalKey(key.ToString());
    }

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        bool found = GetGlobalKey(key.ToString(), out string text);
        value = found && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) ? parsed : 0f;
        return found;
    }

    /// <summary>
    /// Keys change only locally here; a game client sends them to the server by RPC instead.
    /// </summary>
    public void SetGlobalKey(string name)
    {
        GlobalKeyAdd(name);
    }

    public void SetGlobalKey(GlobalKeys key)
    {
        GlobalKeyAdd(key.ToString());
    }

    public void SetGlobalKey(GlobalKeys key, float value)
    {
        GlobalKeyAdd(key + " " + value.ToString(CultureInfo.InvariantCulture));
    }

    public void SetGlobalKey(string name, float value)
    {
        GlobalKeyAdd(name + " " + value.ToString(CultureInfo.InvariantCulture));
    }

    public void RemoveGlobalKey(string name)
    {
        GlobalKeyRemove(name);
    }

    public void RemoveGlobalKey(GlobalKeys key)
    {
        GlobalKeyRemove(key.ToString());
    }

    public void ResetGlobalKeys()
    {
        m_globalKeys.Clear();
        m_globalKeysEnums.Clear();
        m_globalKeysValues.Clear();
    }

    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        string key = keyStr.ToLowerInvariant().Trim();
        string value = "";
        int space = key.IndexOf(' ');
        if (space > 0)
        {
            value = key.Substring(space + 1).Trim();
            key = key.Substring(0, space);
        }
        GlobalKeyRemove(key);
        m_globalKeys.Add(key);
        if (value.Length > 0)
        {
            m_globalKeysValues[key] = value;
        }
        foreach (GlobalKeys known in Enum.GetValues(typeof(GlobalKeys)))
        {
            if (known.ToString().ToLowerInvariant() == key)
            {
                m_globalKeysEnums.Add(known);
            }
        }
    }

    public void GlobalKeyRemove(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        string key = keyStr.ToLowerInvariant().Trim();
        int space = key.IndexOf(' ');
        if (space > 0)
        {
            key = key.Substring(0, space);
        }
        m_globalKeys.Remove(key);
        m_globalKeysValues.Remove(key);
        foreach (GlobalKeys known in Enum.GetValues(typeof(GlobalKeys)))
        {
            if (known.ToString().ToLowerInvariant() == key)
            {
                m_globalKeysEnums.Remove(known);
            }
        }
    }

    public void RPC_GlobalKeys(long sender, List<string> keys)
    {
        ResetGlobalKeys();
        foreach (string key in keys)
        {
            GlobalKeyAdd(key);
        }
    }

    public void SaveGlobalKeys(BinaryWriter writer)
    {
        writer.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys)
        {
            writer.Write(m_globalKeysValues.TryGetValue(key, out string value) ? key + " " + value : key);
        }
    }

    public void LoadGlobalKeys(BinaryReader reader)
    {
        ResetGlobalKeys();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            GlobalKeyAdd(reader.ReadString());
        }
    }
}
