// The game's plain stand-in: SmokeSpawner.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
    public LayerMask m_testMask;
    public float m_testRadius;

    /// <summary>
    /// Always false in this stub, while the game's check tests a sphere of m_testRadius against
    /// m_testMask, so smoke is never blocked here.
    /// </summary>
    public bool IsBlocked()
    {
        return false;
    }

    public void Spawn()
    {
    }

    public bool TestBlocked()
    {
        return false;
    }
}
