// A small working replacement of the modding library Jotunn: what a plug-in sets on a creature it adds.
using UnityEngine;

namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public Character.Faction? Faction { get; set; }

        internal void Apply(GameObject prefab)
        {
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null) return;
            if (Faction.HasValue) character.m_faction = Faction.Value;
        }
    }
}
