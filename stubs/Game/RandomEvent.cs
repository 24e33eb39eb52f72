// The game's plain stand-in: RandomEvent, a raid's settings (name, duration, spawns, keys, weather) and its running time.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_devDisabled;
    public bool m_random = true;
    public float m_duration = 60f;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public float m_eventRange = 96f;
    public float m_standaloneInterval;
    public float m_standaloneChance;
    public float m_spawnerDelay;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public string m_forceMusic = "";
    public string m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    [NonSerialized]
    public bool m_firstActivation = true;
    [NonSerialized]
    public bool m_active;
    [NonSerialized]
    public float m_time;
    [NonSerialized]
    public Vector3 m_pos = Vector3.zero;

    public RandomEvent Clone()
    {
        RandomEvent copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = new List<SpawnSystem.SpawnData>();
        foreach (SpawnSystem.SpawnData spawn in m_spawn)
        {
            copy.m_spawn.Add(spawn.Clone());
        }
        return copy;
    }

    public bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        if (m_pauseIfNoPlayerInArea && !playerInArea)
        {
            return false;
        }
        m_time += dt;
        return m_duration > 0f && m_time > m_duration;
    }

    public void OnActivate()
    {
        m_active = true;
        if (m_firstActivation)
        {
            m_firstActivation = false;
            if (!string.IsNullOrEmpty(m_startMessage) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_startMessage);
            }
        }
    }

    public void OnDeactivate(bool end)
    {
        m_active = false;
        if (end && !string.IsNullOrEmpty(m_endMessage) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_endMessage);
        }
    }

    public void OnStart()
    {
    }

    public void OnStop()
    {
    }

    public string GetHudText()
    {
        return m_startMessage;
    }

    public float GetTime()
    {
        return m_time;
    }
}
