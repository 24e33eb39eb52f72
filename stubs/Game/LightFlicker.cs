// The game's plain stand-in: LightFlicker.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity;
    public float m_flickerSpeed;
    public float m_movement;
    [NonSerialized]
    public float m_baseIntensity;

    /// <summary>
    /// This stub only records the starting intensity. The game's component also varies the light's
    /// intensity and position every frame.
    /// </summary>
    public void Awake()
    {
        Light light = GetComponent<Light>();
        m_baseIntensity = light != null ? light.intensity : 1f;
    }
}
