// A small working replacement of the modding library Jotunn: a creature a plug-in adds, with its faction, drops and spawns.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomCreature : CustomEntity
    {
        public GameObject Prefab { get; private set; }

        internal CreatureConfig Config { get; private set; }

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            Prefab = creaturePrefab;
            Config = creatureConfig ?? new CreatureConfig();
            if (Prefab != null) Config.Apply(Prefab);
        }

        internal bool IsValid()
        {
            return Prefab != null && Prefab.GetComponent<Character>() != null;
        }

        public override string ToString()
        {
            return Prefab != null ? Prefab.name : base.ToString();
        }
    }
}
