// The game's plain stand-in: Sadle.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Sadle : MonoBehaviour, IDoodadController
{
    public float GetMaxStamina()
    {
        return default;
    }
    public Vector3 GetPosition()
    {
        return default;
    }
    public bool UpdateRiding(float dt)
    {
        return default;
    }
    public Character GetCharacter()
    {
        return default;
    }
    public string GetHoverText()
    {
        return default;
    }
    public float GetStamina()
    {
        return default;
    }
    public bool HaveValidUser()
    {
        return default;
    }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return default;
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
    public void UpdateStamina()
    {
    }
    public void UseStamina(float v)
    {
    }
}
