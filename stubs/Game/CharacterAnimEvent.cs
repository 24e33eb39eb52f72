// The game's plain stand-in: CharacterAnimEvent.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    public void CustomFixedUpdate()
    {
    }

    // Fields the plug-in reaches by name.
    public Animator m_animator;
    public Character m_character;
    public float m_pauseTimer;
    public Transform m_lookAt;

    public void Speed(float speedScale)
    {
    }
}
