// The game's plain stand-in: ZSFX.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;

    public void Awake()
    {
    }

    public void SetPitchModifier(float value)
    {
    }

    public void SetVolumeModifier(float value)
    {
    }
}
