// The game's plain stand-in: SE_Finder.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Finder : StatusEffect
{
    public float m_closeFrequency;
    public float m_distantFrequency;
    public EffectList m_pingEffectFar = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectNear = new EffectList();
    /// <summary>
    /// No ping effects here, unlike the game.
    /// </summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }

}
