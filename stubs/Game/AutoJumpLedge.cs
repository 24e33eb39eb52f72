// The game's plain stand-in: AutoJumpLedge.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class AutoJumpLedge : MonoBehaviour
{
    public float m_forwardVel;
    public float m_upVel;

    [NonSerialized]
    public bool m_forwardOnly;

    /// <summary>
    /// Empty here; no character is pushed.
    /// </summary>
    public void OnTriggerStay(Collider collider)
    {
    }
}
