// The game's plain stand-in: ZSyncAnimation.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public void RPC_SetTrigger(string name)
    {
    }

    // Fields the plug-in reaches by name.
    public Animator m_animator;

    public static int GetHash(string name)
    {
        return name.GetStableHashCode();
    }

    public bool HasParameter(string name, AnimatorControllerParameterType trigger)
    {
        return default;
    }

    public void SetBool(string sleeping, bool once)
    {
    }

    public void SetTrigger(string roarTrigger)
    {
    }
}
