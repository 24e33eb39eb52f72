// The game's plain stand-in: WeakSpot.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class WeakSpot : MonoBehaviour
{
    public Collider m_collider;
    public HitData.DamageModifiers m_damageModifiers;
}
