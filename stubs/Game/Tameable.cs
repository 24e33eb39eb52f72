// The game's plain stand-in: Tameable.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Hoverable, Interactable
{
    public void RPC_Command(ZDOID characterID)
    {
    }

    // Fields the plug-in reaches by name.
    public float m_lastPetTime;
    public ZNetView m_nview;

    public void Awake()
    {
    }

    public void Command(Humanoid user, bool message = true)
    {
    }

    /// <summary>
    /// Always false in this stub; in the game a tamed creature counts as hungry once m_fedDuration
    /// has passed since it was last fed.
    /// </summary>
    public void DecreaseRemainingTime(float time)
    {
    }

    public string GetHoverName()
    {
        Character character = GetComponent<Character>();
        return character != null ? character.GetHoverName() : "";
    }

    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetStatusString()
    {
        return "";
    }

    public string GetText()
    {
        return "";
    }

    public bool HaveRider()
    {
        return m_saddle != null && m_saddle.HaveValidUser();
    }

    /// <summary>
    /// Does nothing and returns false in this stub, while the game's Interact pets a tamed creature
    /// or gives it a command.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool IsHungry()
    {
        return default;
    }

    public bool IsTamed()
    {
        Character character = GetComponent<Character>();
        return character != null && character.IsTamed();
    }

    public bool m_commandable;
    public float m_dropItemVel;
    public Vector3 m_dropSaddleOffset;
    public float m_fedDuration;
    public float m_levelUpFactor;
    public Skills.SkillType m_levelUpOwnerSkill;
    public EffectList m_petEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public EffectList m_sootheEffect = new EffectList();
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();
    public float m_tamingBoostMultiplier;
    public float m_tamingSpeedMultiplierRange;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    public void OnConsumedItem()
    {
    }

    public void SetText(string text)
    {
    }

    public void SpawnSaddle(Vector3 flyDirection)
    {
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
    }

    public void TamingUpdate()
    {
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public float GetRemainingTime()
    {
        return m_tamingTime;
    }

    public float m_tamingTime;

    public bool HaveSaddle()
    {
        return m_saddle != null && m_saddle.gameObject.activeSelf;
    }

    public void SetName()
    {
    }

    public void Tame()
    {
        Character character = GetComponent<Character>();
        if (character != null && !character.IsTamed())
        {
            character.SetTamed(true);
        }
    }
    public void ResetFeedingTimer()
    {
        m_lastFeedingTime = DateTime.Now;
    }

    public DateTime m_lastFeedingTime = DateTime.Now;

}
