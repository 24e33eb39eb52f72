// The game's plain stand-in: FishingFloat.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class FishingFloat : MonoBehaviour
{
    // Fields the plug-in reaches by name.
    public bool m_baitConsumed;
    public Rigidbody m_body;
    public float m_lineLength;
    public float m_nibbleTime;
    public Fish m_nibbler;
    public ZNetView m_nview;

    /// <summary>
    /// Empty here; the game's float moves, reels in, hooks fish and breaks the line in this step.
    /// </summary>
    public void FixedUpdate()
    {
    }

    public string GetBait()
    {
        return "";
    }

    /// <summary>
    /// Gives null here, unlike the game, which looks up the hooked fish.
    /// </summary>
    public Fish GetCatch()
    {
        return default;
    }

    public bool IsInWater()
    {
        return default;
    }

    public float m_breakDistance;
    public EffectList m_lineBreakEffect = new EffectList();
    public float m_maxDistance;
    public float m_maxLineSlack;
    public float m_moveForce;
    public float m_pullLineSpeed;
    public float m_pullLineSpeedMaxSkill;
    public float m_pullStaminaUse;
    public float m_pullStaminaUseMaxSkillMultiplier;
    public LineConnect m_rodLine;
    public static List<FishingFloat> s_allInstances = new List<FishingFloat>();

    public static List<FishingFloat> GetAllInstances()
    {
        s_allInstances.RemoveAll(instance => instance == null);
        return s_allInstances;
    }

    public virtual void Awake()
    {
        if (!s_allInstances.Contains(this))
        {
            s_allInstances.Add(this);
        }

        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public virtual void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public Character m_owner;
    public Fish m_catch;

    public Character GetOwner()
    {
        return m_owner;
    }

    public Transform GetRodTop(Character owner)
    {
        return owner != null ? owner.transform : null;
    }

    public void SetCatch(Fish fish)
    {
        m_catch = fish;
    }

    public void ReturnBait()
    {
        m_baitConsumed = false;
    }
}
