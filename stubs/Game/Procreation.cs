// The game's plain stand-in: Procreation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    public void IsDue()
    {
    }

    // Fields the plug-in reaches by name.
    public ZNetView m_nview;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();
    public int m_maxCreatures;
    public GameObject m_noPartnerOffspring;
    public GameObject m_offspring;
    public float m_partnerCheckRange;
    public float m_pregnancyChance;
    public float m_pregnancyDuration;
    public int m_requiredLovePoints;
    public GameObject m_seperatePartner;
    public float m_spawnOffset;
    public float m_spawnOffsetMax;
    public bool m_spawnRandomDirection;
    public float m_totalCheckRange;
    public float m_updateInterval;

    public void Procreate()
    {
    }

    public bool ReadyForProcreation()
    {
        Character character = GetComponent<Character>();
        return character != null && !character.IsDead() && character.IsTamed();
    }
}
