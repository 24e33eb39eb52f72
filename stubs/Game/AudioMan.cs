// The game's plain stand-in: AudioMan, the sound mixers (holding their exposed volumes) and the active listener.
using System;
using UnityEngine;
using UnityEngine.Audio;

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer;

    public void Awake()
    {
        instance = this;
        if (m_masterMixer == null)
        {
            m_masterMixer = new AudioMixer { name = "Master" };
            m_masterMixer.SetFloat("SfxVol", 0f);
        }
        if (m_ambientMixer == null)
        {
            m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The sound effects volume as a power (1 = full), from the master mixer's "SfxVol" decibels.
    public static float GetSFXVolume()
    {
        if (instance == null || instance.m_masterMixer == null || !instance.m_masterMixer.GetFloat("SfxVol", out float decibels))
        {
            return 1f;
        }
        return decibels > -80f ? Mathf.Pow(10f, decibels / 10f) : 0f;
    }

    // The first enabled listener in the scene (the camera's, in the game).
    public AudioListener GetActiveAudioListener()
    {
        foreach (AudioListener listener in FindObjectsOfType<AudioListener>())
        {
            if (listener.isActiveAndEnabled)
            {
                return listener;
            }
        }
        return null;
    }
}
