// The game's plain stand-in: RandEventSystem, the table of random events, where one may start and the one running (set by name or directly);
// the running event's time advances in FixedUpdate and it ends after its duration.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem s_instance;

    public float m_eventIntervalMin = 1f;
    public float m_eventChance = 25f;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    [NonSerialized]
    public float m_eventTimer;
    [NonSerialized]
    public RandomEvent m_randomEvent;
    [NonSerialized]
    public RandomEvent m_forcedEvent;
    [NonSerialized]
    public RandomEvent m_activeEvent;

    public static RandEventSystem instance => s_instance;

    public void Awake()
    {
        s_instance = this;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<string, float, Vector3>("SetEvent", RPC_SetEvent);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateRandomEvent(dt);
        SetActiveEvent(m_forcedEvent ?? m_randomEvent);
    }

    /// <summary>
    /// Only advances an event already set; m_eventIntervalMin, m_eventChance and m_eventTimer are
    /// never read, while the game's class uses them to roll new random events.
    /// </summary>
    public void UpdateRandomEvent(float dt)
    {
        if (m_randomEvent == null)
        {
            return;
        }
        bool playerInArea = Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, m_randomEvent.m_pos) < m_randomEvent.m_eventRange;
        if (m_randomEvent.Update(true, m_randomEvent == m_activeEvent, playerInArea, dt))
        {
            SetRandomEvent(null, Vector3.zero);
        }
    }

    /// <summary>
    /// Takes the first enabled, random event whose keys match, uncloned, at the local player's
    /// position, rather than a random pick at a valid point.
    /// </summary>
    public void StartRandomEvent()
    {
        foreach (RandomEvent ev in m_events)
        {
            if (ev.m_enabled && ev.m_random && HaveGlobalKeys(ev))
            {
                SetRandomEvent(ev, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
                return;
            }
        }
    }

    // Where an event may start: at each character given (no biome or base rules).
    public List<Vector3> GetValidEventPoints(RandomEvent ev, List<ZDO> characters)
    {
        List<Vector3> points = new List<Vector3>();
        foreach (ZDO character in characters)
        {
            points.Add(character.GetPosition());
        }
        return points;
    }

    public bool HaveGlobalKeys(RandomEvent ev)
    {
        if (ZoneSystem.instance == null)
        {
            return ev.m_requiredGlobalKeys.Count == 0;
        }
        foreach (string key in ev.m_requiredGlobalKeys)
        {
            if (!ZoneSystem.instance.GetGlobalKey(key))
            {
                return false;
            }
        }
        foreach (string key in ev.m_notRequiredGlobalKeys)
        {
            if (ZoneSystem.instance.GetGlobalKey(key))
            {
                return false;
            }
        }
        return true;
    }

    public RandomEvent GetEvent(string name)
    {
        foreach (RandomEvent ev in m_events)
        {
            if (ev.m_name == name && ev.m_enabled)
            {
                return ev;
            }
        }
        return null;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null)
        {
            SetRandomEvent(ev.Clone(), pos);
        }
    }

    public void ResetRandomEvent()
    {
        SetRandomEvent(null, Vector3.zero);
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.OnStop();
        }
        m_randomEvent = ev;
        if (m_randomEvent != null)
        {
            m_randomEvent.m_pos = pos;
            m_randomEvent.OnStart();
        }
        SendCurrentRandomEvent();
    }

    /// <summary>
    /// Sends nothing in this stub; in the game the server broadcasts the current event to all
    /// clients from here.
    /// </summary>
    public void SendCurrentRandomEvent()
    {
    }

    public void RPC_SetEvent(long sender, string eventName, float time, Vector3 pos)
    {
        RandomEvent ev = string.IsNullOrEmpty(eventName) ? null : GetEvent(eventName);
        if (ev == null)
        {
            SetRandomEvent(null, Vector3.zero);
            return;
        }
        RandomEvent copy = ev.Clone();
        copy.m_time = time;
        SetRandomEvent(copy, pos);
    }

    public void SetActiveEvent(RandomEvent ev, bool end = false)
    {
        if (ev == m_activeEvent)
        {
            return;
        }
        if (m_activeEvent != null)
        {
            m_activeEvent.OnDeactivate(end);
        }
        m_activeEvent = ev;
        if (m_activeEvent != null)
        {
            m_activeEvent.OnActivate();
        }
    }

    public RandomEvent GetActiveEvent()
    {
        return m_activeEvent;
    }

    public RandomEvent GetCurrentRandomEvent()
    {
        return m_randomEvent;
    }

    public RandomEvent GetBossEvent()
    {
        // Always null here, so no boss event is ever reported.
        return null;
    }

    public string GetEnvOverride()
    {
        RandomEvent active = m_activeEvent;
        return active != null && !string.IsNullOrEmpty(active.m_forceEnvironment) ? active.m_forceEnvironment : null;
    }

    public List<SpawnSystem.SpawnData> GetCurrentSpawners()
    {
        if (m_activeEvent != null && m_activeEvent.m_time > m_activeEvent.m_spawnerDelay)
        {
            return m_activeEvent.m_spawn;
        }
        return null;
    }

    public bool HaveEvent(string name)
    {
        return GetEvent(name) != null;
    }

    public static bool HaveActiveEvent()
    {
        return s_instance != null && s_instance.m_activeEvent != null;
    }

    public static bool InEvent()
    {
        // Only checks that an event is active, not, as the game's class does, that the local
        // player is within its range.
        return HaveActiveEvent();
    }
}
