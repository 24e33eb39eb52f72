// The game's plain stand-in: SmokeRenderer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeRenderer : MonoBehaviour
{

    public void LateUpdate()
    {
    }
    public float m_smokeBallSize;
}
