// A small working replacement of the modding library Jotunn: a status effect a plug-in adds to the object database.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomStatusEffect : CustomEntity
    {
        public StatusEffect StatusEffect { get; }

        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public bool IsValid()
        {
            return StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
        }

        public override string ToString()
        {
            return StatusEffect != null ? StatusEffect.name : base.ToString();
        }
    }
}
