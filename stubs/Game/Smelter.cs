// The game's plain stand-in: Smelter, a station turning queued ore into products with fuel over time; its fuel, ore queue,
// bake timer and produced stack are held in its ZDO, and products spawn at the output point.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public GameObject m_enabledObject;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public double m_lastUpdateTime = -1.0;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch != null)
        {
            m_addOreSwitch.m_onUse = OnAddOre;
            m_addOreSwitch.m_onHover = OnHoverAddOre;
        }
        if (m_addWoodSwitch != null)
        {
            m_addWoodSwitch.m_onUse = OnAddFuel;
            m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        }
        if (m_emptyOreSwitch != null)
        {
            m_emptyOreSwitch.m_onUse = OnEmpty;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        }
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetFuel()
    {
        return Zdo != null ? Zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    }

    public void SetFuel(float fuel)
    {
        Zdo?.Set(ZDOVars.s_fuel, fuel);
    }

    public float GetBakeTimer()
    {
        return Zdo != null ? Zdo.GetFloat(ZDOVars.s_bakeTimer, 0f) : 0f;
    }

    public void SetBakeTimer(float time)
    {
        Zdo?.Set(ZDOVars.s_bakeTimer, time);
    }

    public int GetQueueSize()
    {
        return Zdo != null ? Zdo.GetInt(ZDOVars.s_queued, 0) : 0;
    }

    public string GetQueuedOre()
    {
        return GetQueueSize() > 0 ? Zdo.GetString("item0", "") : "";
    }

    public void QueueOre(string name, bool cheated = false)
    {
        if (Zdo == null)
        {
            return;
        }
        int size = GetQueueSize();
        Zdo.Set("item" + size, name);
        Zdo.Set(ZDOVars.s_queued, size + 1);
    }

    public void RemoveOneOre()
    {
        int size = GetQueueSize();
        if (size == 0)
        {
            return;
        }
        for (int i = 0; i < size - 1; i++)
        {
            Zdo.Set("item" + i, Zdo.GetString("item" + (i + 1), ""));
        }
        Zdo.Set("item" + (size - 1), "");
        Zdo.Set(ZDOVars.s_queued, size - 1);
    }

    public int GetProcessedQueueSize()
    {
        return Zdo != null ? Zdo.GetInt(ZDOVars.s_spawnAmount, 0) : 0;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null && IsItemAllowed(item.m_dropPrefab.name);
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData item = conversion.m_from != null ? inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name) : null;
            if (item != null)
            {
                return item;
            }
        }
        return null;
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        if (!IsItemAllowed(item))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview?.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    public void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name))
        {
            QueueOre(name);
            m_oreAddedEffects.Create(transform.position, transform.rotation);
        }
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null)
        {
            return false;
        }
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuelName);
            return false;
        }
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview?.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
        {
            SetFuel(GetFuel() + 1f);
            m_fuelAddedEffects.Create(transform.position, transform.rotation);
        }
    }

    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetProcessedQueueSize() <= 0)
        {
            return false;
        }
        m_nview?.InvokeRPC("RPC_EmptyProcessed");
        return true;
    }

    public void RPC_EmptyProcessed(long sender)
    {
        if (m_nview.IsOwner())
        {
            string ore = Zdo.GetString(ZDOVars.s_spawnOre, "");
            int stack = Zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            if (stack > 0)
            {
                Spawn(ore, stack);
            }
            Zdo.Set(ZDOVars.s_spawnOre, "");
            Zdo.Set(ZDOVars.s_spawnAmount, 0);
        }
    }

    public string OnHoverAddOre()
    {
        return Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addOreTooltip);
    }

    public string OnHoverAddFuel()
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuel + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuel);
    }

    public bool IsActive()
    {
        return (m_maxFuel == 0 || GetFuel() > 0f) && GetQueueSize() > 0 && (m_windmill == null || m_windmill.GetPowerOutput() > 0.1f);
    }

    public void UpdateSmelter()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        double elapsed = m_lastUpdateTime < 0.0 ? 0.0 : now - m_lastUpdateTime;
        m_lastUpdateTime = now;
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        float time = GetBakeTimer() + (float)elapsed * power;
        while (IsActive() && time >= m_secPerProduct)
        {
            time -= m_secPerProduct;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0)
            {
                // Each product takes 1/m_fuelPerProduct fuel in this stub (4 gives 0.25), unlike
                // the game, where each product uses m_fuelPerProduct units of fuel.
                SetFuel(Mathf.Max(0f, GetFuel() - 1f / Mathf.Max(1, m_fuelPerProduct)));
            }
            QueueProcessed(ore);
        }
        SetBakeTimer(IsActive() ? time : 0f);
    }

    private void QueueProcessed(string ore)
    {
        if (!m_spawnStack)
        {
            Spawn(ore, 1);
            return;
        }
        string queued = Zdo.GetString(ZDOVars.s_spawnOre, "");
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        if (amount > 0 && queued != ore)
        {
            Spawn(queued, amount);
            amount = 0;
        }
        Zdo.Set(ZDOVars.s_spawnOre, ore);
        Zdo.Set(ZDOVars.s_spawnAmount, amount + 1);
    }

    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null || conversion.m_to == null)
        {
            return;
        }
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
        GameObject go = Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_stack = stack;
        }
        m_produceEffects.Create(at, Quaternion.identity);
    }
}
