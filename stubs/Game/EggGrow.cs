// The game's plain stand-in: EggGrow.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EggGrow : MonoBehaviour, Hoverable
{
    public bool CanGrow()
    {
        return default;
    }

    // Fields the plug-in reaches by name.
    public ZNetView m_nview;

    public string GetHoverText()
    {
        return "";
    }

    /// <summary>
    /// Empty, so the egg never hatches into m_grownPrefab as the game's does.
    /// </summary>
    public void GrowUpdate()
    {
    }

    public GameObject m_grownPrefab;
    public float m_growTime;
    public EffectList m_hatchEffect = new EffectList();
    public float m_requireCoverPercentige;
    public bool m_requireNearbyFire;
    public bool m_requireUnderRoof;
    public bool m_tamed;

    public string GetHoverName()
    {
        return "";
    }
}
