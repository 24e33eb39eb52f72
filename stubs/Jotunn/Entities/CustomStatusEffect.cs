// A small working replacement of the modding library Jotunn: a status effect a plug-in adds to the object database.
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomStatusEffect : CustomEntity
    {
        internal StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        internal bool IsValid()
        {
            return StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);
        }

        public override string ToString()
        {
            return StatusEffect != null ? StatusEffect.name : base.ToString();
        }
    }
}
