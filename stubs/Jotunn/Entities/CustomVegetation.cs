// A small working replacement of the modding library Jotunn: vegetation a plug-in adds to the game's zone system.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomVegetation : CustomEntity
    {
        internal GameObject Prefab { get; }

        public ZoneSystem.ZoneVegetation Vegetation { get; }

        internal string Name { get; }

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig vegetationConfig)
        {
            Prefab = prefab;
            Name = prefab != null ? prefab.name : null;
            Vegetation = (vegetationConfig ?? new VegetationConfig()).ToVegetation();
            Vegetation.m_prefab = prefab;
            Vegetation.m_name = Name;
        }

        internal bool IsValid()
        {
            return Prefab != null;
        }

        public override string ToString()
        {
            return Name ?? base.ToString();
        }
    }
}
