// The game's plain stand-in: StatusEffect.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_activationAnimation = "";
    public string m_stopMessage = "";
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_category = "";
    public string m_name = "";
    public Character m_attacker;
    public Character m_character;
    public float m_cooldown;
    public bool m_flashIcon;
    public bool m_hidden;
    public Sprite m_icon;
    public int m_nameHash;
    public MessageHud.MessageType m_startMessageType;
    public MessageHud.MessageType m_stopMessageType;
    public float m_time;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }

        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = UnityEngine.Object.Instantiate(this);
        copy.name = name;
        copy.m_nameHash = NameHash();
        return copy;
    }

    public virtual bool CanAdd(Character character)
    {
        return true;
    }

    /// <summary>
    /// This stub only stores the character and zeroes the time; the game's Setup also shows
    /// m_startMessage to the character and plays m_startEffects.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    /// <summary>
    /// Empty in this stub; the game's Stop removes the start effects, plays m_stopEffects and shows
    /// m_stopMessage.
    /// </summary>
    public virtual void Stop()
    {
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }

    public virtual float GetDuration()
    {
        return m_time;
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? GetTimeString(GetRemaningTime()) : "";
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public virtual void ModifyHealthRegen(ref float regenMultiplier)
    {
    }

    public virtual void ModifyEitrRegen(ref float eitrRegen)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
    }

    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f)
        {
            return "";
        }

        int minutes = Mathf.FloorToInt(time / 60f);
        int seconds = Mathf.FloorToInt(time % 60f);
        if (minutes > 0 || alwaysShowMinutes)
        {
            return minutes + ":" + seconds.ToString("00");
        }

        return seconds + (sufix ? "s" : "");
    }

    public enum StatusAttribute
    {
        None,
    }
}
