// The game's plain stand-in: ShieldGenerator, a dome protecting what is inside its radius while it has fuel.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ShieldGenerator : MonoBehaviour
{
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public string m_name = "";
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 30f;
    public int m_maxFuel = 10;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public float GetRadius()
    {
        return Mathf.Lerp(m_minShieldRadius, m_maxShieldRadius, m_maxFuel > 0 ? GetFuel() / m_maxFuel : 0f);
    }

    public bool IsEnabled()
    {
        return GetFuel() > 0f;
    }

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (ShieldGenerator shield in m_instances)
        {
            if (shield != null && shield.IsEnabled() && Vector3.Distance(shield.transform.position, point) < shield.GetRadius())
            {
                return true;
            }
        }
        return false;
    }
}
