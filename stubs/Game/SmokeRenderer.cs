// The game's plain stand-in: SmokeRenderer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeRenderer : MonoBehaviour
{
    public float m_smokeBallSize;

    public void LateUpdate()
    {
    }
}
