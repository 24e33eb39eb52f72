// The game's plain stand-in: ZSFX.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    [NonSerialized]
    public float m_pitchModifier = 1f;
    [NonSerialized]
    public float m_volumeModifier = 1f;

    /// <summary>
    /// Plays nothing here, unlike the game's ZSFX.
    /// </summary>
    public void Awake()
    {
    }

    public void SetPitchModifier(float value)
    {
        m_pitchModifier = value;
    }

    public void SetVolumeModifier(float value)
    {
        m_volumeModifier = value;
    }
}
