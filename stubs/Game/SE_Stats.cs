// The game's plain stand-in: SE_Stats.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Stats : StatusEffect
{
    public void StartupEffects()
    {
    }

    public float m_addArmor;
    public float m_addMaxCarryWeight;
    public float m_armorMultiplier;
    public float m_attackStaminaUseModifier;
    public StatusEffect.StatusAttribute m_attributes;
    public float m_blockStaminaUseModifier;
    public float m_damageModifier = 1f;
    public float m_dodgeStaminaUseModifier;
    public float m_eitrRegenMultiplier = 1f;
    public float m_fallDamageModifier;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval;
    public float m_healthPerTick;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthRegenMultiplier = 1f;
    public float m_healthUpFront;
    public HitData.HitType m_hitType;
    public Vector3 m_jumpModifier;
    public float m_jumpStaminaUseModifier;
    public float m_maxMaxFallSpeed;
    public Skills.SkillType m_modifyAttackSkill;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_noiseModifier;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public string m_repeatMessage = "";
    public float m_runStaminaDrainModifier;
    public Skills.SkillType m_skillLevel;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier;
    public float m_skillLevelModifier2;
    public float m_sneakStaminaUseModifier;
    public float m_speedModifier;
    public float m_staggerModifier;
    public float m_staminaOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_staminaUpFront;
    public float m_stealthModifier;
    public float m_swimSpeedModifier;
    public float m_swimStaminaUseModifier;
    public float m_tickInterval;
    public float m_timedBlockBonus;
    public float m_tickTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f)
        {
            character.Heal(m_healthUpFront, true);
        }
        if (m_staminaUpFront > 0f && character is Player player)
        {
            player.AddStamina(m_staminaUpFront);
        }
    }

    // Health over time is given in ticks of m_healthOverTimeInterval, spread over m_healthOverTimeDuration.
    public override void UpdateStatusEffect(float dt)
    {
        // Only health over time is applied here and m_staminaOverTime is never used, unlike the
        // game, which also gives stamina over time.
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime == 0f || m_healthOverTimeInterval <= 0f || m_character == null)
        {
            return;
        }
        m_tickTimer += dt;
        while (m_tickTimer >= m_healthOverTimeInterval && (m_healthOverTimeDuration <= 0f || m_time <= m_healthOverTimeDuration + dt))
        {
            m_tickTimer -= m_healthOverTimeInterval;
            float ticks = m_healthOverTimeDuration > 0f ? m_healthOverTimeDuration / m_healthOverTimeInterval : 1f;
            float amount = m_healthOverTime / Math.Max(1f, ticks);
            if (amount > 0f)
            {
                m_character.Heal(amount, true);
            }
            else
            {
                m_character.SetHealth(m_character.GetHealth() + amount);
            }
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen += m_staminaRegenMultiplier - 1f;
    }

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier += m_healthRegenMultiplier - 1f;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        eitrRegen += m_eitrRegenMultiplier - 1f;
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        drain += baseDrain * m_runStaminaDrainModifier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == skill || m_modifyAttackSkill == Skills.SkillType.All)
        {
            hitData.m_damage.Modify(m_damageModifier);
        }
    }

}
