// The game's plain stand-in: Sadle.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sadle : MonoBehaviour, IDoodadController, Hoverable, Interactable
{
    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public Vector3 GetPosition()
    {
        return transform.position;
    }

    public bool UpdateRiding(float dt)
    {
        return default;
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public string GetHoverText()
    {
        return m_hoverText;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public bool HaveValidUser()
    {
        return m_user != null;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player))
        {
            return false;
        }

        m_user = player;
        player.m_doodadController = this;
        return true;
    }

    public string m_attachAnimation = "";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public EffectList m_drownEffects = new EffectList();
    public string m_hoverText = "";
    public float m_maxStamina;
    public float m_maxUseRange;
    public Sprite m_mountIcon;
    public float m_runStaminaDrain;
    public float m_staminaRegen;
    public float m_staminaRegenHungry;
    public float m_swimStaminaDrain;

    /// <summary>
    /// Does nothing here, so stamina neither refills nor drains, unlike the game, which refills it
    /// at the regen rates and drains it while running or swimming.
    /// </summary>
    public void UpdateStamina()
    {
    }

    public void UseStamina(float v)
    {
        m_stamina = Math.Max(0f, m_stamina - v);
    }

    public Character m_character;
    public float m_stamina;
    public Player m_user;

    public virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_stamina = m_maxStamina;
    }

    public string GetHoverName()
    {
        return m_hoverText;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
    public Vector3 m_controlDir;

}
