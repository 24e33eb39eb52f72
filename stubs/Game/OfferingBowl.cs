// The game's plain stand-in: OfferingBowl, an altar taking m_bossItems of m_bossItem to summon m_bossPrefab nearby.
using System;
using UnityEngine;

public partial class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ancient bowl";
    public string m_useItemText = "Burn item";
    public string m_wrongOfferText = "";
    public string m_incompleteOfferText = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public ItemDrop m_itemPrefab;
    public string m_setGlobalKey = "";
    public float m_spawnBossMinDistance;
    public float m_spawnYOffset = 1f;
    public bool m_useItemStands;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();

    [NonSerialized]
    public GameObject m_lastSpawned;

    public void Start()
    {
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] " + m_useItemText);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name)
        {
            user.Message(MessageHud.MessageType.Center, m_wrongOfferText);
            return true;
        }
        int count = user.GetInventory().CountItems(m_bossItem.m_itemData.m_shared.m_name);
        if (count < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, m_incompleteOfferText + ": " + m_bossItems);
            return true;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
        if (m_bossPrefab != null)
        {
            // The boss appears at once, straight ahead of the bowl. The game's bowl searches for a
            // free spawn point around it and spawns after a delay.
            Vector3 at = transform.position + transform.forward * Mathf.Max(1f, m_spawnBossMinDistance) + Vector3.up * m_spawnYOffset;
            m_spawnBossStartEffects.Create(at, Quaternion.identity);
            m_lastSpawned = Instantiate(m_bossPrefab, at, Quaternion.identity);
            m_spawnBossDoneffects.Create(at, Quaternion.identity);
        }
        if (!string.IsNullOrEmpty(m_setGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_setGlobalKey);
        }
        return true;
    }
}
