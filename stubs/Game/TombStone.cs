// The game's plain stand-in: TombStone, a dead player's grave holding their items in a Container; owner in the ZDO.
using System;
using UnityEngine;

public partial class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public StatusEffect m_lootStatusEffect;
    public EffectList m_removeEffect = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Container m_container;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
        m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetOwnerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";
    }

    public bool IsOwner()
    {
        return Game.instance != null && Game.instance.GetPlayerProfile() != null && GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName()
    {
        return Localization.instance.Localize(m_text + " " + GetOwnerName());
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null)
        {
            return false;
        }
        // Here anyone who uses the grave takes all its items; in the game only its owner takes
        // everything at once, and others open it like any container.
        bool took = m_container.TakeAll(character);
        if (took && IsOwner())
        {
            GiveBoost();
        }
        if (m_container.GetInventory().NrOfItems() == 0 && ZNetScene.instance != null)
        {
            m_removeEffect.Create(transform.position, transform.rotation);
            ZNetScene.instance.Destroy(gameObject);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void GiveBoost()
    {
        if (m_lootStatusEffect != null && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.GetSEMan().AddStatusEffect(m_lootStatusEffect.NameHash(), true);
        }
    }
}
