// The game's plain stand-in: SEMan (the status effects a character carries, added by hash or object, ticked and removed).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class SEMan
{
    public static int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static int s_statusEffectCold = "Cold".GetStableHashCode();
    public static int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static int s_statusEffectRested = "Rested".GetStableHashCode();
    public static int s_statusEffectResting = "Resting".GetStableHashCode();
    public static int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static int s_statusEffectWet = "Wet".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public HashSet<int> m_statusEffectsHashSet = new HashSet<int>();
    public List<StatusEffect> m_removeList = new List<StatusEffect>();
    public StatusEffect.StatusAttribute m_statusEffectAttributes;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return m_statusEffectsHashSet.Contains(nameHash);
    }

    public bool HaveStatusEffect(string name)
    {
        return HaveStatusEffect(name.GetStableHashCode());
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == nameHash)
            {
                return effect;
            }
        }

        return null;
    }

    /// <summary>
    /// The effect is added locally even when this character's m_nview is not the owner, unlike the
    /// game, which sends such an add to the owner by RPC.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short source)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }

            return existing;
        }

        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (prefab == null)
        {
            return null;
        }

        return AddStatusEffect(prefab, false, itemLevel, skillLevel);
    }

    // Adds a copy of the given effect (or refreshes the one already carried) and sets it up on the character.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short source = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }

        int nameHash = statusEffect.NameHash();
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }

            return existing;
        }

        if (!statusEffect.CanAdd(m_character))
        {
            return null;
        }

        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        m_statusEffectsHashSet.Add(nameHash);
        added.Setup(m_character);
        added.SetLevel(itemLevel, skillLevel);
        UpdateAttributes();
        return added;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && RemoveStatusEffect(effect, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null)
        {
            return false;
        }

        StatusEffect carried = m_statusEffects.Contains(se) ? se : GetStatusEffect(se.NameHash());
        if (carried == null)
        {
            return false;
        }

        carried.Stop();
        m_statusEffects.Remove(carried);
        m_statusEffectsHashSet.Remove(carried.NameHash());
        UpdateAttributes();
        return true;
    }

    // Ticks every effect's time and removes those whose time is up.
    public void Update(float dt)
    {
        m_removeList.Clear();
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_removeList.Add(effect);
            }
        }

        foreach (StatusEffect effect in m_removeList)
        {
            RemoveStatusEffect(effect, true);
        }

        m_removeList.Clear();
    }

    private void UpdateAttributes()
    {
        m_statusEffectAttributes = StatusEffect.StatusAttribute.None;
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                m_statusEffectAttributes |= stats.m_attributes;
            }
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                jump += stats.m_jumpModifier;
            }
        }
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyDamageMods(ref mods);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyHealthRegen(ref regenMultiplier);
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyEitrRegen(ref eitrMultiplier);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyMaxCarryWeight(baseLimit, ref limit);
        }
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRunStaminaDrain(baseDrain, ref drain, dir, minZero);
        }

        if (minZero && drain < 0f)
        {
            drain = 0f;
        }
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats && (stats.m_raiseSkill == skill || stats.m_raiseSkill == Skills.SkillType.All))
            {
                multiplier += stats.m_raiseSkillModifier;
            }
        }
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                damage += baseDamage * stats.m_fallDamageModifier;
            }
        }

        if (damage < 0f)
        {
            damage = 0f;
        }
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                noise += baseNoise * stats.m_noiseModifier;
            }
        }
    }

    public void ModifyStealth(float baseStealth, ref float stealth)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                stealth += baseStealth * stats.m_stealthModifier;
            }
        }
    }

    public void ModifyStagger(float baseValue, ref float use)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                use += baseValue * stats.m_staggerModifier;
            }
        }
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_jumpStaminaUseModifier);
    }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_swimStaminaUseModifier);
    }

    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_sneakStaminaUseModifier);
    }

    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_dodgeStaminaUseModifier);
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_blockStaminaUseModifier);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => stats.m_attackStaminaUseModifier);
    }

    /// <summary>
    /// Each stats effect adds zero here, so only the minZero clamp can change the value, unlike the
    /// game, which reads a home-item stamina modifier from each stats effect.
    /// </summary>
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        ModifyStaminaUse(baseStaminaUse, ref staminaUse, minZero, stats => 0f);
    }

    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                timedBlockBonus += stats.m_timedBlockBonus;
            }
        }
    }

    /// <summary>
    /// The velocity is left unchanged here, unlike the game, which passes it to every carried
    /// effect to modify.
    /// </summary>
    public void ModifyWalkVelocity(ref Vector3 vel)
    {
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList())
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    private void ModifyStaminaUse(float baseStaminaUse, ref float staminaUse, bool minZero, Func<SE_Stats, float> modifier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect is SE_Stats stats)
            {
                staminaUse += baseStaminaUse * modifier(stats);
            }
        }

        if (minZero && staminaUse < 0f)
        {
            staminaUse = 0f;
        }
    }
}
