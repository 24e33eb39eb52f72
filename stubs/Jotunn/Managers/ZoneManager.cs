// A small working replacement of the modding library Jotunn: adds plug-ins' locations and vegetation to the game's zone system when it wakes.
using System;
using System.Collections.Generic;
using Jotunn.Consts;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        private static ZoneManager _instance;

        public static ZoneManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ZoneManager();
                    GameHooks.Apply();
                }
                return _instance;
            }
        }

        public static event Action OnVanillaLocationsAvailable;

        public static event Action OnVanillaVegetationAvailable;

        internal readonly Dictionary<string, CustomLocation> Locations = new Dictionary<string, CustomLocation>(StringComparer.Ordinal);

        internal readonly Dictionary<string, CustomVegetation> Vegetations = new Dictionary<string, CustomVegetation>(StringComparer.Ordinal);

        private GameObject _locationContainer;

        public static Heightmap.Biome AnyBiomeOf(params Heightmap.Biome[] biomes)
        {
            Heightmap.Biome result = Heightmap.Biome.None;
            if (biomes == null) return result;
            foreach (Heightmap.Biome biome in biomes) result |= biome;
            return result;
        }

        // An empty location prefab, kept out of the scene, for a plug-in to build into.
        public GameObject CreateLocationContainer(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_locationContainer == null)
            {
                _locationContainer = new GameObject(Tokens.LocationContainer);
                _locationContainer.SetActive(false);
                Object.DontDestroyOnLoad(_locationContainer);
            }
            GameObject container = new GameObject(name);
            container.transform.SetParent(_locationContainer.transform, false);
            return container;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || !customLocation.IsValid())
            {
                Jotunn.Logger.LogWarning("A location without a prefab was not added.");
                return false;
            }
            if (Locations.ContainsKey(customLocation.Name))
            {
                Jotunn.Logger.LogWarning("A location named " + customLocation.Name + " is already added.");
                return false;
            }
            Locations.Add(customLocation.Name, customLocation);
            PrefabManager.Cache.Add(customLocation.Prefab);
            if (ZoneSystem.instance != null && GameHooks.ZonesRegistered) RegisterLocation(ZoneSystem.instance, customLocation);
            return true;
        }

        public CustomLocation GetCustomLocation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Locations.TryGetValue(name, out CustomLocation location) ? location : null;
        }

        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones != null && zones.m_locations != null)
            {
                ZoneSystem.ZoneLocation found = zones.m_locations.Find(l => l != null && l.m_prefabName == name);
                if (found != null) return found;
            }
            CustomLocation custom = GetCustomLocation(name);
            return custom != null ? custom.ZoneLocation : null;
        }

        public bool AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation == null || !customVegetation.IsValid())
            {
                Jotunn.Logger.LogWarning("Vegetation without a prefab was not added.");
                return false;
            }
            if (Vegetations.ContainsKey(customVegetation.Name))
            {
                Jotunn.Logger.LogWarning("Vegetation named " + customVegetation.Name + " is already added.");
                return false;
            }
            Vegetations.Add(customVegetation.Name, customVegetation);
            PrefabManager.Cache.Add(customVegetation.Prefab);
            if (ZoneSystem.instance != null && GameHooks.ZonesRegistered) RegisterVegetation(ZoneSystem.instance, customVegetation);
            return true;
        }

        // Called when ZoneSystem wakes: the game's places are known, then the added ones join them.
        internal void RegisterAll(ZoneSystem zones)
        {
            GameHooks.Fire(OnVanillaLocationsAvailable, "ZoneManager.OnVanillaLocationsAvailable");
            foreach (CustomLocation location in Locations.Values) RegisterLocation(zones, location);
            GameHooks.Fire(OnVanillaVegetationAvailable, "ZoneManager.OnVanillaVegetationAvailable");
            foreach (CustomVegetation vegetation in Vegetations.Values) RegisterVegetation(zones, vegetation);
        }

        private static void RegisterLocation(ZoneSystem zones, CustomLocation location)
        {
            if (zones.m_locations == null) zones.m_locations = new List<ZoneSystem.ZoneLocation>();
            if (!zones.m_locations.Exists(l => l != null && l.m_prefabName == location.Name)) zones.m_locations.Add(location.ZoneLocation);
        }

        private static void RegisterVegetation(ZoneSystem zones, CustomVegetation vegetation)
        {
            if (zones.m_vegetation == null) zones.m_vegetation = new List<ZoneSystem.ZoneVegetation>();
            if (!zones.m_vegetation.Contains(vegetation.Vegetation)) zones.m_vegetation.Add(vegetation.Vegetation);
            PrefabManager.Instance.RegisterToZNetScene(vegetation.Prefab);
        }

        // The game's reference to a location prefab, holding the prefab made here.
        internal static SoftReferenceableAssets.SoftReference<GameObject> ReferenceTo(GameObject prefab)
        {
            return new SoftReferenceableAssets.SoftReference<GameObject>(prefab);
        }
    }
}
