// A small working replacement of the modding library Jotunn: where and how often the zone system places a location.
using UnityEngine;

namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }

        public int Quantity { get; set; }

        public bool Priotized { get; set; }

        public bool CenterFirst { get; set; }

        public string Group { get; set; } = string.Empty;

        public float MinDistanceFromSimilar { get; set; }

        public float ExteriorRadius { get; set; }

        public bool SlopeRotation { get; set; }

        public bool RandomRotation { get; set; } = true;

        public bool ClearArea { get; set; }

        public bool IconAlways { get; set; }

        public bool IconPlaced { get; set; }

        public bool InForest { get; set; }

        public float MinAltitude { get; set; } = -1000f;

        public float MaxAltitude { get; set; } = 1000f;

        public float MinDistance { get; set; }

        public float MaxDistance { get; set; }

        public float MinTerrainDelta { get; set; }

        public float MaxTerrainDelta { get; set; } = 2f;

        internal ZoneSystem.ZoneLocation GetZoneLocation()
        {
            ZoneSystem.ZoneLocation location = new ZoneSystem.ZoneLocation();
            location.m_enable = true;
            location.m_biome = Biome;
            location.m_quantity = Quantity;
            location.m_prioritized = Priotized;
            location.m_centerFirst = CenterFirst;
            location.m_group = Group;
            location.m_minDistanceFromSimilar = MinDistanceFromSimilar;
            location.m_exteriorRadius = ExteriorRadius;
            location.m_randomRotation = RandomRotation;
            location.m_slopeRotation = SlopeRotation;
            location.m_clearArea = ClearArea;
            location.m_iconAlways = IconAlways;
            location.m_iconPlaced = IconPlaced;
            location.m_inForest = InForest;
            location.m_minAltitude = MinAltitude;
            location.m_maxAltitude = MaxAltitude;
            location.m_minDistance = MinDistance;
            location.m_maxDistance = MaxDistance;
            location.m_minTerrainDelta = MinTerrainDelta;
            location.m_maxTerrainDelta = MaxTerrainDelta;
            return location;
        }

        internal void Apply(Location location)
        {
            if (location == null) return;
            if (ExteriorRadius > 0f) location.m_exteriorRadius = ExteriorRadius;
        }
    }
}
