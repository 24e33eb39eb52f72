// The game's plain stand-in: MapTable, a cartography table: writing stores the local map data in its ZDO, reading merges
// it back into the player's map.
using System;
using UnityEngine;

public partial class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    public EffectList m_writeEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_readSwitch != null)
        {
            m_readSwitch.m_onUse = OnRead;
            m_readSwitch.m_onHover = GetReadHoverText;
        }
        if (m_writeSwitch != null)
        {
            m_writeSwitch.m_onUse = OnWrite;
            m_writeSwitch.m_onHover = GetWriteHoverText;
        }
    }

    public string GetReadHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_read");
    }

    public string GetWriteHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_write");
    }

    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return OnRead(caller, user, item, true);
    }

    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        if (item != null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        if (data == null)
        {
            return false;
        }
        bool changed = Minimap.instance != null && Minimap.instance.AddSharedMapData(data);
        if (showMessage)
        {
            user.Message(MessageHud.MessageType.Center, changed ? "$msg_mapsynced" : "$msg_alreadysynced");
        }
        return true;
    }

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        // This stub stores the player's map alone, in place of whatever the table held. The game
        // instead merges the player's map into the data already stored.
        byte[] data = Minimap.instance != null ? Minimap.instance.GetMapData() : new byte[0];
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_data, data);
        m_writeEffects.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
}
