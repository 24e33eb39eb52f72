// A small working replacement of the modding library Jotunn: vegetation a plug-in adds to the game's zone system.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomVegetation : CustomEntity
    {
        public GameObject Prefab { get; }

        public ZoneSystem.ZoneVegetation Vegetation { get; }

        public string Name { get; }

        public bool FixReference { get; set; }

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig vegetationConfig)
        {
            Prefab = prefab;
            Name = prefab != null ? prefab.name : null;
            FixReference = fixReference;
            Vegetation = (vegetationConfig ?? new VegetationConfig()).ToVegetation();
            Vegetation.m_prefab = prefab;
            Vegetation.m_name = Name;
        }

        public bool IsValid()
        {
            return Prefab != null;
        }

        public override string ToString()
        {
            return Name ?? base.ToString();
        }
    }
}
