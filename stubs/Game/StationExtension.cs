// The game's plain stand-in: StationExtension, a piece that raises the level of the closest station of its kind in range.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour, Hoverable
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public Vector3 m_connectionOffset = new Vector3(0f, 0f, 0f);
    public bool m_continousConnection;

    [NonSerialized]
    public Piece m_piece;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allExtensions.Add(this);
    }

    public void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_piece != null ? m_piece.m_name : name);
    }

    public string GetHoverName()
    {
        return m_piece != null ? Localization.instance.Localize(m_piece.m_name) : name;
    }

    public CraftingStation FindClosestStationInRange(Vector3 position)
    {
        return m_craftingStation != null ? CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, position, m_maxStationDistance) : null;
    }

    public bool OtherExtensionInRange(float radius)
    {
        foreach (StationExtension other in m_allExtensions)
        {
            if (other != null && other != this && Vector3.Distance(other.transform.position, transform.position) < radius)
            {
                return true;
            }
        }
        return false;
    }
}
