// The game's plain stand-in: ItemStand, a rack holding one attached item (its prefab name, variant and quality in the
// ZDO), shown as a visual copy; trophies on it can grant a guardian power.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_netViewOverride;
    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public Orientation m_orientationType = Orientation.Wall;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
    public float m_powerActivationDelay = 2f;
    public StatusEffect m_guardianPower;
    public EffectList m_activatePowerEffects = new EffectList();
    public EffectList m_activatePowerEffectsPlayer = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public ItemDrop.ItemData m_queuedItem;
    [NonSerialized]
    public GameObject m_visualItem;
    [NonSerialized]
    public string m_visualName = "";
    [NonSerialized]
    public int m_visualVariant;

    [Flags]
    public enum Orientation
    {
        Horizontal = 1,
        Vertical = 2,
        Wall = 4,
        Floor = 8,
        Ceiling = 16,
        Cocoon = 32,
        WallFloorOrCeiling = Wall | Floor | Ceiling
    }

    [Serializable]
    public partial class OrientationSettings
    {
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
        public Orientation m_orientations;
    }

    public void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("DropItem", RPC_DropItem);
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            m_nview.Register("DestroyAttachment", RPC_DestroyAttachment);
            m_nview.Register<string, int, int>("SetVisualItem", RPC_SetVisualItem);
        }
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public string GetHoverText()
    {
        if (!HaveAttachment())
        {
            return Localization.instance.Localize(m_name + " ( $piece_itemstand_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_attach");
        }
        return Localization.instance.Localize(m_name + " ( " + GetAttachedItemName() + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take");
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>
    /// This stub only removes the attached item. In the game, a stand with a guardian power set
    /// grants that power to the user instead. None of the power fields are read here.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (HaveAttachment())
        {
            if (!m_canBeRemoved)
            {
                return false;
            }
            DropItem();
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment())
        {
            return false;
        }
        if (!CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        m_queuedItem = item;
        UpdateAttach();
        user.GetInventory().RemoveOneItem(item);
        return true;
    }

    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null || GetAttachPrefab(item.m_dropPrefab) == null || IsUnsupported(item))
        {
            return false;
        }
        foreach (ItemDrop supported in m_supportedItems)
        {
            if (supported != null && supported.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    public bool IsUnsupported(ItemDrop.ItemData item)
    {
        foreach (ItemDrop unsupported in m_unsupportedItems)
        {
            if (unsupported != null && unsupported.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }

    public void UpdateAttach()
    {
        if (m_queuedItem == null || Zdo == null)
        {
            return;
        }
        ItemDrop.ItemData item = m_queuedItem;
        m_queuedItem = null;
        Zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name);
        ItemDrop.SaveToZDO(item, Zdo);
        SendVisualItem(item.m_dropPrefab.name, item.m_variant, item.m_quality);
        m_effects.Create(transform.position, transform.rotation);
    }

    public void DropItem()
    {
        m_nview?.InvokeRPC("DropItem");
    }

    public void RPC_DropItem(long sender)
    {
        if (Zdo == null || !m_nview.IsOwner() || !HaveAttachment() || !m_canBeRemoved)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(GetAttachedItemName()) : null;
        if (prefab != null)
        {
            Vector3 at = m_dropSpawnPoint != null ? m_dropSpawnPoint.position : transform.position + Vector3.up * 0.5f;
            GameObject drop = Instantiate(prefab, at, Quaternion.identity);
            ItemDrop itemDrop = drop.GetComponent<ItemDrop>();
            if (itemDrop != null)
            {
                ItemDrop.LoadFromZDO(itemDrop.m_itemData, Zdo);
            }
        }
        Zdo.Set(ZDOVars.s_item, "");
        SendVisualItem("", 0, 0);
        m_effects.Create(transform.position, transform.rotation);
    }

    public void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().SetOwner(sender);
        }
    }

    public void RPC_DestroyAttachment(long sender)
    {
        if (Zdo != null && m_nview.IsOwner() && HaveAttachment())
        {
            Zdo.Set(ZDOVars.s_item, "");
            SendVisualItem("", 0, 0);
            m_destroyEffects.Create(transform.position, transform.rotation);
        }
    }

    public void DestroyAttachment()
    {
        m_nview?.InvokeRPC("DestroyAttachment");
    }

    public void SendVisualItem(string itemName, int variant, int quality)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "SetVisualItem", itemName, variant, quality);
        }
    }

    public void RPC_SetVisualItem(long sender, string itemName, int variant, int quality)
    {
        SetVisualItem(itemName.GetStableHashCode());
        m_visualName = itemName;
        m_visualVariant = variant;
    }

    public void SetVisualItem(int itemHash)
    {
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        if (itemHash == "".GetStableHashCode() || ObjectDB.instance == null)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        GameObject attach = prefab != null ? GetAttachPrefab(prefab) : null;
        if (attach != null)
        {
            Transform parent = m_attachOther != null ? m_attachOther : transform;
            m_visualItem = Instantiate(attach, parent.position, parent.rotation, parent);
        }
    }

    public void UpdateVisual()
    {
        string item = GetAttachedItemName();
        if (item != m_visualName)
        {
            SetVisualItem(item.GetStableHashCode());
            m_visualName = item;
        }
    }

    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item != null ? item.transform.Find("attach") : null;
        // With no child named attach, this stub falls back to the whole item. The game returns
        // null in that case, so CanAttach refuses such items there but accepts them here.
        return attach != null ? attach.gameObject : item;
    }

    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        return GetAttachPrefab(prefab);
    }

    public bool HaveAttachment()
    {
        return GetAttachedItemName() != "";
    }

    public string GetAttachedItemName()
    {
        return Zdo != null ? Zdo.GetString(ZDOVars.s_item, "") : "";
    }

    public int GetAttachedItem()
    {
        string item = GetAttachedItemName();
        return item == "" ? 0 : item.GetStableHashCode();
    }
}
