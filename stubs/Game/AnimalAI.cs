// The game's plain stand-in: AnimalAI.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class AnimalAI : BaseAI
{
    public float m_timeToSafe;

    public override bool UpdateAI(float dt)
    {
        return base.UpdateAI(dt);
    }
}
