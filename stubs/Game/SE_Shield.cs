// The game's plain stand-in: SE_Shield.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SE_Shield : StatusEffect
{
    // Fields the plug-in reaches by name.
    public float m_totalAbsorbDamage;
    public float m_absorbDamage;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public Skills.SkillType m_levelUpSkillOnBreak;
    public int m_ttlPerItemLevel;
}
