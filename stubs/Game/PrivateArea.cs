// The game's plain stand-in: PrivateArea, a ward: enabled state, creator and permitted players in its ZDO; CheckAccess
// answers whether a point is inside an enabled ward the local player is not permitted in.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public Character.Faction m_ownerFaction;
    public CircleProjector m_areaMarker;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public EffectList m_addPermittedEffect = new EffectList();
    public EffectList m_removedPermittedEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_areaMarker != null)
        {
            m_areaMarker.m_radius = m_radius;
        }
        m_allAreas.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long, string>("ToggleEnabled", RPC_ToggleEnabled);
            m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
            m_nview.Register("FlashShield", RPC_FlashShield);
            if (m_enabledByDefault && m_nview.IsOwner() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false) == false)
            {
                m_nview.GetZDO().Set(ZDOVars.s_enabled, true);
            }
        }
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public bool IsEnabled()
    {
        return Zdo != null && Zdo.GetBool(ZDOVars.s_enabled, false);
    }

    public void SetEnabled(bool enabled)
    {
        if (Zdo == null)
        {
            return;
        }
        Zdo.Set(ZDOVars.s_enabled, enabled);
        (enabled ? m_activateEffect : m_deactivateEffect).Create(transform.position, transform.rotation);
    }

    public long GetCreator()
    {
        return m_piece != null ? m_piece.GetCreator() : 0L;
    }

    public List<KeyValuePair<long, string>> GetPermittedPlayers()
    {
        List<KeyValuePair<long, string>> players = new List<KeyValuePair<long, string>>();
        if (Zdo == null)
        {
            return players;
        }
        int count = Zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
        {
            long id = Zdo.GetLong("pu_id" + i, 0L);
            string name = Zdo.GetString("pu_name" + i, "");
            if (id != 0L)
            {
                players.Add(new KeyValuePair<long, string>(id, name));
            }
        }
        return players;
    }

    public void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
    {
        Zdo.Set(ZDOVars.s_permitted, users.Count);
        for (int i = 0; i < users.Count; i++)
        {
            Zdo.Set("pu_id" + i, users[i].Key);
            Zdo.Set("pu_name" + i, users[i].Value);
        }
    }

    public void AddPermitted(long playerID, string playerName)
    {
        List<KeyValuePair<long, string>> players = GetPermittedPlayers();
        if (!players.Exists(pair => pair.Key == playerID))
        {
            players.Add(new KeyValuePair<long, string>(playerID, playerName));
            SetPermittedPlayers(players);
            m_addPermittedEffect.Create(transform.position, transform.rotation);
        }
    }

    public void RemovePermitted(long playerID)
    {
        List<KeyValuePair<long, string>> players = GetPermittedPlayers();
        if (players.RemoveAll(pair => pair.Key == playerID) > 0)
        {
            SetPermittedPlayers(players);
            m_removedPermittedEffect.Create(transform.position, transform.rotation);
        }
    }

    public bool IsPermitted(long playerID)
    {
        return GetPermittedPlayers().Exists(pair => pair.Key == playerID);
    }

    public bool HaveLocalAccess()
    {
        long local = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        return local == GetCreator() || IsPermitted(local);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    /// <summary>
    /// The wardCheck argument is ignored in this stub.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius))
            {
                continue;
            }
            if (!area.HaveLocalAccess())
            {
                if (flash)
                {
                    area.FlashShield(false);
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The flashConnected argument is ignored here, so only this ward flashes; in the game's
    /// PrivateArea a true value also flashes the wards connected to this one.
    /// </summary>
    public void FlashShield(bool flashConnected)
    {
        m_nview?.InvokeRPC(ZNetView.Everybody, "FlashShield");
    }

    public void RPC_FlashShield(long uid)
    {
        m_flashEffect.Create(transform.position, Quaternion.identity);
    }

    public string GetHoverText()
    {
        string state = IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive";
        return Localization.instance.Localize(m_name + " ( " + state + " )\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsEnabled() ? "$piece_guardstone_deactivate" : "$piece_guardstone_activate"));
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Player player = human as Player;
        if (player == null)
        {
            return false;
        }
        if (GetCreator() == player.GetPlayerID() || GetCreator() == 0L)
        {
            m_nview?.InvokeRPC("ToggleEnabled", player.GetPlayerID(), player.GetPlayerName());
        }
        else
        {
            m_nview?.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_ToggleEnabled(long uid, long playerID, string name)
    {
        if (m_nview.IsOwner() && (GetCreator() == playerID || GetCreator() == 0L))
        {
            SetEnabled(!IsEnabled());
        }
    }

    public void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (!m_nview.IsOwner() || IsEnabled())
        {
            return;
        }
        if (IsPermitted(playerID))
        {
            RemovePermitted(playerID);
        }
        else
        {
            AddPermitted(playerID, name);
        }
    }
}
