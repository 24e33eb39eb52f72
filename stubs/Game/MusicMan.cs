// The game's plain stand-in: MusicMan, the named music tracks and which one is asked to play (no sound is made).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MusicMan : MonoBehaviour
{
    [Serializable]
    public partial class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public float m_fadeInTime = 3f;
        public bool m_alwaysFadeout;
        public bool m_loop = true;
        public bool m_resume;
        public bool m_enabled = true;
        public bool m_ambientMusic;
    }

    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;

    public List<NamedMusic> m_music = new List<NamedMusic>();

    private NamedMusic m_currentMusic;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The enabled track of that name becomes the current one; an unknown name stops the music.
    public void TriggerMusic(string name)
    {
        m_currentMusic = m_music.Find(music => music != null && music.m_enabled && music.m_name == name);
    }

    public void Reset()
    {
        m_currentMusic = null;
    }
}
