// The game's plain stand-in: EffectArea, a sphere giving an effect to what is inside it (heat, fire, player base ...);
// found by the point and type of the areas registered.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EffectArea : MonoBehaviour, IMonoUpdater
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
        Everything = 255
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public Type m_type = Type.None;
    /// <summary>
    /// Nothing in this stub gives m_statusEffect to characters inside the area, while the game's
    /// area applies it to them.
    /// </summary>
    public string m_statusEffect = "";
    public float m_radius = 5f;

    public void Awake()
    {
        Instances.Add(this);
    }

    public void OnDestroy()
    {
        Instances.Remove(this);
    }

    public float GetRadius()
    {
        return m_radius * transform.lossyScale.x;
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in GetAllAreas())
        {
            if (area != null && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.GetRadius() + radius)
            {
                return area;
            }
        }
        return null;
    }

    public static int GetBaseValue(Vector3 p, float radius)
    {
        int count = 0;
        foreach (EffectArea area in GetAllAreas())
        {
            if (area != null && (area.m_type & Type.PlayerBase) != 0 && Vector3.Distance(area.transform.position, p) < area.GetRadius() + radius)
            {
                count++;
            }
        }
        return count;
    }

    public static List<EffectArea> GetAllAreas()
    {
        List<EffectArea> areas = new List<EffectArea>();
        foreach (IMonoUpdater updater in Instances)
        {
            if (updater is EffectArea area)
            {
                areas.Add(area);
            }
        }
        return areas;
    }
}
