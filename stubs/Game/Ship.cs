// The game's plain stand-in: Ship, a boat's settings, speed setting, rudder and the players on board (bookkeeping only:
// no water or wind physics; the sail force is the wind direction times the sail factor when the sail is up).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public static List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_disableLevel = -0.5f;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;

    [NonSerialized]
    public Rigidbody m_body;
    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Speed m_speed;
    [NonSerialized]
    public float m_rudder;
    [NonSerialized]
    public float m_rudderValue;
    [NonSerialized]
    public float m_sailSize;
    [NonSerialized]
    public List<Player> m_players = new List<Player>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Stop", RPC_Stop);
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
            m_nview.Register<float>("Rudder", RPC_Rudder);
        }
    }

    public void OnEnable()
    {
        Instances.Add(this);
        s_currentShips.Add(this);
    }

    public void OnDisable()
    {
        Instances.Remove(this);
        s_currentShips.Remove(this);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateSail(fixedDeltaTime);
        UpdateSailSize(fixedDeltaTime);
        UpdateWaterForce(fixedDeltaTime);
    }

    public void CustomUpdate(float deltaTime, float time)
    {
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void UpdateSail(float dt)
    {
        if (m_sailObject != null)
        {
            m_sailObject.SetActive(IsSailUp());
        }
    }

    public void UpdateSailSize(float dt)
    {
        float target = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        m_sailSize = Mathf.MoveTowards(m_sailSize, target, dt);
    }

    public void UpdateWaterForce(float dt)
    {
    }

    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f;
        bool backward = dir.z < -0.5f;
        if (forward)
        {
            Forward();
        }
        if (backward)
        {
            Backward();
        }
        m_rudder = Mathf.Clamp(m_rudder + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
        m_rudderValue = m_rudder;
    }

    public void Forward()
    {
        m_nview?.InvokeRPC("Forward");
    }

    public void Backward()
    {
        m_nview?.InvokeRPC("Backward");
    }

    public void Stop()
    {
        m_nview?.InvokeRPC("Stop");
    }

    public void RPC_Stop(long sender)
    {
        m_speed = Speed.Stop;
    }

    public void RPC_Forward(long sender)
    {
        switch (m_speed)
        {
            case Speed.Stop:
                m_speed = Speed.Slow;
                break;
            case Speed.Slow:
                m_speed = Speed.Half;
                break;
            case Speed.Half:
                m_speed = Speed.Full;
                break;
            case Speed.Back:
                m_speed = Speed.Stop;
                break;
        }
    }

    public void RPC_Backward(long sender)
    {
        switch (m_speed)
        {
            case Speed.Stop:
                m_speed = Speed.Back;
                break;
            case Speed.Slow:
                m_speed = Speed.Stop;
                break;
            case Speed.Half:
                m_speed = Speed.Slow;
                break;
            case Speed.Full:
                m_speed = Speed.Half;
                break;
        }
    }

    public void RPC_Rudder(long sender, float value)
    {
        m_rudderValue = value;
    }

    public Speed GetSpeedSetting()
    {
        return m_speed;
    }

    public float GetRudderValue()
    {
        return m_rudderValue;
    }

    public bool IsSailUp()
    {
        return m_speed == Speed.Half || m_speed == Speed.Full;
    }

    public float GetSpeed()
    {
        return m_body != null ? Vector3.Dot(m_body.velocity, transform.forward) : 0f;
    }

    public float GetWindAngle()
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        return Vector3.SignedAngle(transform.forward, wind, Vector3.up);
    }

    public float GetWindAngleFactor()
    {
        float angle = Mathf.Abs(GetWindAngle());
        return Mathf.Clamp01(1f - angle / 180f);
    }

    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.zero;
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        return wind * intensity * m_sailForceFactor * sailSize;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player);
    }

    public bool IsPlayerInBoat(long playerID)
    {
        return m_players.Exists(player => player != null && player.GetPlayerID() == playerID);
    }

    public bool IsPlayerInBoat(ZDOID zdoid)
    {
        return m_players.Exists(player => player != null && player.GetZDOID() == zdoid);
    }

    public bool HasPlayerOnboard()
    {
        return m_players.Count > 0;
    }

    public static Ship GetLocalShip()
    {
        Player local = Player.m_localPlayer;
        if (local == null)
        {
            return null;
        }
        foreach (Ship ship in s_currentShips)
        {
            if (ship != null && ship.IsPlayerInBoat(local))
            {
                return ship;
            }
        }
        return null;
    }
}
