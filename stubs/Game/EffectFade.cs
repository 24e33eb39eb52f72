// The game's plain stand-in: EffectFade, a visual effect (portal swirl, light) faded in and out by SetActive.
using System;
using UnityEngine;

public partial class EffectFade : MonoBehaviour
{

    [NonSerialized]
    public bool m_active = true;
    [NonSerialized]
    public float m_intensity = 1f;

    public void SetActive(bool active)
    {
        m_active = active;
        m_intensity = active ? 1f : 0f;
    }
}
