// The game's plain stand-in: HitData.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public ZDOID m_attacker;
    public float m_backstabBonus;
    public bool m_blockable;
    public HitData.DamageTypes m_damage;
    public Vector3 m_dir;
    public bool m_dodgeable;
    public Collider m_hitCollider;
    public HitData.HitType m_hitType;
    public bool m_ignorePVP;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public Vector3 m_point;
    public float m_pushForce;
    public float m_radius;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount;
    public float m_staggerMultiplier;
    public int m_statusEffectHash;
    public int m_toolTier;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalPhysicalDamage()
    {
        return m_damage.GetTotalPhysicalDamage();
    }

    public float GetTotalBlockableDamage()
    {
        return m_damage.GetTotalBlockableDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    /// <summary>
    /// This stub ignores the modifiers, leaves m_damage untouched and always reports Normal. The
    /// real class scales each damage type by its modifier and reports the most significant one.
    /// </summary>
    public HitData.DamageModifier ApplyResistance(HitData.DamageModifiers modifiers, out HitData.DamageModifier significantModifier)
    {
        significantModifier = HitData.DamageModifier.Normal;
        return significantModifier;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
        m_attackerCharacter = attacker;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null)
        {
            return m_attackerCharacter;
        }

        foreach (Character character in Character.GetAllCharacters())
        {
            if (!m_attacker.IsNone() && character.GetZDOID() == m_attacker)
            {
                return character;
            }
        }

        return null;
    }

    public bool HaveAttacker()
    {
        return GetAttacker() != null;
    }

    public Character m_attackerCharacter;

    /// <summary>
    /// There is no Chop member (8) here, though the real enum has one. So SetModifier and
    /// GetModifier can never reach m_chop, Physical leaves out chop, and GetModifier for 8 gives
    /// Normal.
    /// </summary>
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
        Damage = Blunt | Slash | Pierce | Pickaxe | Fire | Frost | Lightning | Poison | Spirit,
        Physical = Blunt | Slash | Pierce | Pickaxe,
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Impact,
        Tree,
        Self,
        Structural,
        Turret,
        AshlandsOcean,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    [Serializable]
    public partial struct DamageTypes
    {
        public float m_blunt;
        public float m_chop;
        public float m_damage;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_pickaxe;
        public float m_pierce;
        public float m_poison;
        public float m_slash;
        public float m_spirit;

        public HitData.DamageTypes Clone()
        {
            return (HitData.DamageTypes)MemberwiseClone();
        }

        public void Add(HitData.DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f)
            {
                return;
            }

            float total = GetTotalBlockableDamage();
            if (total <= 0f)
            {
                return;
            }

            float remaining = Math.Max(0f, total - ac);
            Modify(remaining / total);
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalBlockableDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public HitData.DamageModifier m_blunt;
        public HitData.DamageModifier m_chop;
        public HitData.DamageModifier m_fire;
        public HitData.DamageModifier m_frost;
        public HitData.DamageModifier m_lightning;
        public HitData.DamageModifier m_pickaxe;
        public HitData.DamageModifier m_pierce;
        public HitData.DamageModifier m_poison;
        public HitData.DamageModifier m_slash;
        public HitData.DamageModifier m_spirit;

        public HitData.DamageModifiers Clone()
        {
            return (HitData.DamageModifiers)MemberwiseClone();
        }

        public void Apply(List<HitData.DamageModPair> modifiers)
        {
            foreach (HitData.DamageModPair pair in modifiers)
            {
                SetModifier(pair.m_type, pair.m_modifier);
            }
        }

        public void SetModifier(HitData.DamageType type, HitData.DamageModifier modifier)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: m_blunt = modifier; break;
                case HitData.DamageType.Slash: m_slash = modifier; break;
                case HitData.DamageType.Pierce: m_pierce = modifier; break;
                case HitData.DamageType.Pickaxe: m_pickaxe = modifier; break;
                case HitData.DamageType.Fire: m_fire = modifier; break;
                case HitData.DamageType.Frost: m_frost = modifier; break;
                case HitData.DamageType.Lightning: m_lightning = modifier; break;
                case HitData.DamageType.Poison: m_poison = modifier; break;
                case HitData.DamageType.Spirit: m_spirit = modifier; break;
            }
        }

        public HitData.DamageModifier GetModifier(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: return m_blunt;
                case HitData.DamageType.Slash: return m_slash;
                case HitData.DamageType.Pierce: return m_pierce;
                case HitData.DamageType.Pickaxe: return m_pickaxe;
                case HitData.DamageType.Fire: return m_fire;
                case HitData.DamageType.Frost: return m_frost;
                case HitData.DamageType.Lightning: return m_lightning;
                case HitData.DamageType.Poison: return m_poison;
                case HitData.DamageType.Spirit: return m_spirit;
                default: return HitData.DamageModifier.Normal;
            }
        }
    }

    [Serializable]
    public partial struct DamageModPair
    {
        public HitData.DamageModifier m_modifier;
        public HitData.DamageType m_type;
    }
}
