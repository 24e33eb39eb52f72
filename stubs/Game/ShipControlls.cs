// The game's plain stand-in: ShipControlls, a ship's helm: the user steering it is held in the ship's ZDO.
using System;
using UnityEngine;

public partial class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = m_ship != null ? m_ship.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        }
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public string GetHoverText()
    {
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_hoverText);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null || !InUseDistance(character))
        {
            return false;
        }
        Player player = character as Player;
        if (player == null)
        {
            return false;
        }
        m_nview?.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public bool InUseDistance(Humanoid human)
    {
        Transform point = m_attachPoint != null ? m_attachPoint : transform;
        return Vector3.Distance(human.transform.position, point.position) < m_maxUseRange;
    }

    public long GetUser()
    {
        return Zdo != null ? Zdo.GetLong(ZDOVars.s_user, 0L) : 0L;
    }

    public bool HaveValidUser()
    {
        long user = GetUser();
        return user != 0L && m_ship != null && m_ship.IsPlayerInBoat(user);
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (Zdo == null || !m_nview.IsOwner())
        {
            return;
        }
        if (GetUser() == 0L || GetUser() == playerID || !HaveValidUser())
        {
            Zdo.Set(ZDOVars.s_user, playerID);
        }
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (Zdo != null && m_nview.IsOwner() && GetUser() == playerID)
        {
            Zdo.Set(ZDOVars.s_user, 0L);
        }
    }
}
