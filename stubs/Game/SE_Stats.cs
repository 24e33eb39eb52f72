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
    public float m_damageModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_eitrRegenMultiplier;
    public float m_fallDamageModifier;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval;
    public float m_healthPerTick;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthRegenMultiplier;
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
    public float m_staminaRegenMultiplier;
    public float m_staminaUpFront;
    public float m_stealthModifier;
    public float m_swimSpeedModifier;
    public float m_swimStaminaUseModifier;
    public float m_tickInterval;
    public float m_timedBlockBonus;
}
