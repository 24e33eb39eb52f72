// A small working replacement of the modding library Jotunn: where and how thickly the zone system places vegetation.
namespace Jotunn.Configs
{
    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }

        public float Min { get; set; }

        public float Max { get; set; } = 10f;

        public bool BlockCheck { get; set; } = true;

        public bool InForest { get; set; }

        public float ForestThresholdMin { get; set; }

        public float ForestThresholdMax { get; set; } = 1f;

        public float GroupRadius { get; set; }

        public int GroupSizeMin { get; set; } = 1;

        public int GroupSizeMax { get; set; } = 1;

        public float MaxTilt { get; set; } = 90f;

        public float MinAltitude { get; set; } = -1000f;

        internal ZoneSystem.ZoneVegetation ToVegetation()
        {
            ZoneSystem.ZoneVegetation vegetation = new ZoneSystem.ZoneVegetation();
            vegetation.m_enable = true;
            vegetation.m_biome = Biome;
            vegetation.m_min = Min;
            vegetation.m_max = Max;
            vegetation.m_blockCheck = BlockCheck;
            vegetation.m_inForest = InForest;
            vegetation.m_forestTresholdMin = ForestThresholdMin;
            vegetation.m_forestTresholdMax = ForestThresholdMax;
            vegetation.m_groupRadius = GroupRadius;
            vegetation.m_groupSizeMin = GroupSizeMin;
            vegetation.m_groupSizeMax = GroupSizeMax;
            vegetation.m_maxTilt = MaxTilt;
            vegetation.m_minAltitude = MinAltitude;
            return vegetation;
        }
    }
}
