// The game's plain stand-in: Procreation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    // Whether the pregnancy stored on the object (its start time in ticks) has lasted m_pregnancyDuration seconds.
    public bool IsDue()
    {
        ZNetView view = m_nview != null ? m_nview : GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        long pregnant = zdo != null ? zdo.GetLong(ZDOVars.s_pregnant, 0L) : 0L;
        if (pregnant == 0L)
        {
            return false;
        }
        DateTime now = ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now;
        return (now - new DateTime(pregnant)).TotalSeconds > m_pregnancyDuration;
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

    /// <summary>
    /// Does nothing in this stub, whereas the game's Procreation checks partners and love points
    /// there and spawns offspring.
    /// </summary>
    public void Procreate()
    {
    }

    public bool ReadyForProcreation()
    {
        Character character = GetComponent<Character>();
        return character != null && !character.IsDead() && character.IsTamed();
    }
}
