// The game's plain stand-in: Fermenter, a barrel holding one input (its prefab name hash in the ZDO's content) from a start
// time; it is ready after the fermentation duration of net time and tapped into the conversion's products.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public bool m_exposed;
    [NonSerialized]
    public bool m_hasRoof = true;
    [NonSerialized]
    public int m_delayedTapItem;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_Tap", RPC_Tap);
        }
        InvokeRepeating("SlowUpdate", 2f, 2f);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public int GetContent()
    {
        return Zdo != null ? Zdo.GetInt(ZDOVars.s_content, 0) : 0;
    }

    public double GetFermentationTime()
    {
        long start = Zdo != null ? Zdo.GetLong(ZDOVars.s_startTime, 0L) : 0L;
        if (start == 0L || ZNet.instance == null)
        {
            return -1.0;
        }
        return (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (GetContent() == 0)
        {
            return Status.Empty;
        }
        if (m_exposed)
        {
            return Status.Exposed;
        }
        return GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public ItemConversion GetItemConversion(int contentHash)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == contentHash)
            {
                return conversion;
            }
        }
        return null;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        return GetItemConversion(itemName.GetStableHashCode());
    }

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && GetItemConversion(item.m_dropPrefab.name) != null;
    }

    public string GetHoverText()
    {
        switch (GetStatus())
        {
            case Status.Empty:
                return Localization.instance.Localize(m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add");
            case Status.Ready:
                return Localization.instance.Localize(m_name + " ( $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap");
            case Status.Exposed:
                return Localization.instance.Localize(m_name + " ( $piece_fermenter_exposed )");
            default:
                return Localization.instance.Localize(m_name + " ( $piece_fermenter_fermenting )");
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    /// <summary>
    /// No private area access check is made here, unlike the game, which refuses use inside a ward
    /// the user may not open.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (GetStatus() == Status.Ready)
        {
            m_delayedTapItem = GetContent();
            m_nview?.InvokeRPC("RPC_Tap");
            return true;
        }
        if (GetStatus() == Status.Empty)
        {
            foreach (ItemConversion conversion in m_conversion)
            {
                ItemDrop.ItemData item = conversion.m_from != null ? user.GetInventory().GetItem(conversion.m_from.m_itemData.m_shared.m_name) : null;
                if (item != null)
                {
                    return UseItem(user, item);
                }
            }
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty)
        {
            return false;
        }
        if (!IsItemAllowed(item))
        {
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview?.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name);
        return true;
    }

    public void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(name) == null)
        {
            return;
        }
        Zdo.Set(ZDOVars.s_content, name.GetStableHashCode());
        Zdo.Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
        m_addedEffects.Create(transform.position, transform.rotation);
    }

    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready)
        {
            return;
        }
        m_delayedTapItem = GetContent();
        Zdo.Set(ZDOVars.s_content, 0);
        Zdo.Set(ZDOVars.s_startTime, 0L);
        m_tapEffects.Create(transform.position, transform.rotation);
        // Spawns the products at once here, while the game waits for a tap delay before doing so.
        DelayedTap();
    }

    public void DelayedTap()
    {
        ItemConversion conversion = GetItemConversion(m_delayedTapItem);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++)
        {
            Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
        }
        m_spawnEffects.Create(at, Quaternion.identity);
        m_delayedTapItem = 0;
    }

    /// <summary>
    /// Always leaves the barrel roofed and unexposed, so the Exposed status never comes up in this
    /// stub, unlike the game, which checks cover at the roof check point and marks the barrel
    /// exposed when it is not under a roof.
    /// </summary>
    public void UpdateCover(float dt)
    {
        m_hasRoof = true;
        m_exposed = false;
    }

    public void SlowUpdate()
    {
        UpdateCover(2f);
        Status status = GetStatus();
        if (m_fermentingObject != null)
        {
            m_fermentingObject.SetActive(status == Status.Fermenting);
        }
        if (m_readyObject != null)
        {
            m_readyObject.SetActive(status == Status.Ready);
        }
    }
}
