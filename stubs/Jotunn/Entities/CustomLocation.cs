// A small working replacement of the modding library Jotunn: a location a plug-in adds to the game's zone system.
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation : CustomEntity
    {
        public GameObject Prefab { get; }

        public Location Location { get; }

        internal ZoneSystem.ZoneLocation ZoneLocation { get; }

        internal string Name { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab != null ? exteriorPrefab.name : null;
            if (exteriorPrefab != null)
            {
                Location = exteriorPrefab.GetOrAddComponent<Location>();
            }
            ZoneLocation = (locationConfig ?? new LocationConfig()).GetZoneLocation();
            ZoneLocation.m_prefabName = Name;
            ZoneLocation.m_prefab = ZoneManager.ReferenceTo(exteriorPrefab);
            if (Location != null) (locationConfig ?? new LocationConfig()).Apply(Location);
        }

        internal bool IsValid()
        {
            return Prefab != null && Location != null;
        }

        public override string ToString()
        {
            return Name ?? base.ToString();
        }
    }
}
