// The game's plain stand-in: LightLod.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class LightLod : MonoBehaviour
{
    public float m_lightDistance;
    public bool m_lightLod;
    public float m_shadowDistance;
    public bool m_shadowLod;
    [NonSerialized]
    public float m_baseRange;

    /// <summary>
    /// This stub only records the starting range. The game's component also dims or turns off the
    /// light and its shadows by distance to the camera.
    /// </summary>
    public void Awake()
    {
        Light light = GetComponent<Light>();
        m_baseRange = light != null ? light.range : 0f;
    }
}
