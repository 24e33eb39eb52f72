// The game's plain stand-in: ZSyncAnimation, which passes animation parameters to the character's Animator (kept there,
// nothing is animated). Hashes are the Animator's (Animator.StringToHash).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    // Fields the plug-in reaches by name.
    public Animator m_animator;

    public void Awake()
    {
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
    }

    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }

    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        if (m_animator == null)
        {
            return false;
        }

        int hash = GetHash(name);
        foreach (AnimatorControllerParameter parameter in m_animator.parameters)
        {
            if (parameter.nameHash == hash && parameter.type == type)
            {
                return true;
            }
        }

        return false;
    }

    public void SetBool(string name, bool value)
    {
        SetBool(GetHash(name), value);
    }

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(hash, value);
        }
    }

    public void SetTrigger(string name)
    {
        RPC_SetTrigger(name);
    }

    public void RPC_SetTrigger(string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }
}
