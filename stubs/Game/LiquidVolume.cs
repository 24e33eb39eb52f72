// The game's plain stand-in: LiquidVolume.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LiquidVolume : MonoBehaviour
{
    public LiquidType m_liquidType;
}
