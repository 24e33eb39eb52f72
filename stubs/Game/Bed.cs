// The game's plain stand-in: Bed, a bed owned by a player (owner id and name in the ZDO); using one's own bed makes it the
// spawn point in the player's profile.
using System;
using UnityEngine;

public partial class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    [NonSerialized]
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
        }
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    public bool IsMine()
    {
        return Game.instance != null && Game.instance.GetPlayerProfile() != null && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    public bool IsCurrent()
    {
        return IsMine() && Game.instance.GetPlayerProfile().HaveCustomSpawnPoint()
            && Vector3.Distance(Game.instance.GetPlayerProfile().GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    /// <summary>
    /// Always true in this stub, as are the exposure and fire checks below, so none of them blocks
    /// sleep.
    /// </summary>
    public bool CheckEnemies(Player human)
    {
        return true;
    }

    public bool CheckExposure(Player human)
    {
        return true;
    }

    public bool CheckFire(Player human)
    {
        return true;
    }

    public bool CheckWet(Player human)
    {
        return !EnvMan.IsWet();
    }

    public Vector3 GetSpawnPoint()
    {
        return m_spawnPoint != null ? m_spawnPoint.position : transform.position;
    }

    public string GetHoverText()
    {
        string owner = GetOwnerName();
        return Localization.instance.Localize((owner == "" ? "$piece_bed_unclaimed" : owner) + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize("$piece_bed");
    }

    /// <summary>
    /// For a bed the player owns, this stub only shows a message: the spawn point is not set and no
    /// sleep starts, unlike the game.
    /// </summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat)
        {
            return false;
        }
        Player player = human as Player;
        if (player == null)
        {
            return false;
        }
        if (GetOwner() == 0L)
        {
            m_nview?.InvokeRPC("SetOwner", player.GetPlayerID(), player.GetPlayerName());
            return true;
        }
        if (!IsMine())
        {
            human.Message(MessageHud.MessageType.Center, "$msg_notyourbed");
            return false;
        }
        human.Message(MessageHud.MessageType.Center, EnvMan.CanSleep() ? "$msg_bedset" : "$msg_cantsleep");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_SetOwner(long sender, long uid, string name)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
        }
    }
}
