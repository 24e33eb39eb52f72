// The game's plain stand-in: CookingStation, a cooking surface with slots; each slot's item, cooking time and status are
// held in its ZDO ("slot"+i, "slotstatus"+i), cooking advances with the net time, fuel is held when the station uses it.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public string m_addItemTooltip = "$piece_cstand_cook";
    public Transform m_spawnPoint;
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public string m_name = "";
    public bool m_requireFire = true;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_canOvercookItems = true;
    public string m_noCookableItemsMessage = "$msg_nocookitems";
    public Skills.SkillType m_skill = Skills.SkillType.Cooking;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public double m_lastUpdateTime = -1.0;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFoodSwitch != null)
        {
            m_addFoodSwitch.m_onUse = OnAddFoodSwitch;
            m_addFoodSwitch.m_hoverText = HoverText();
        }
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
            m_addFuelSwitch.m_onHover = OnHoverFuelSwitch;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<Vector3>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
            m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
        InvokeRepeating("UpdateCooking", 2.5f, 1f);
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

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        itemName = Zdo != null ? Zdo.GetString("slot" + slot, "") : "";
        cookedTime = Zdo != null ? Zdo.GetFloat("slot" + slot, 0f) : 0f;
        status = Zdo != null ? (Status)Zdo.GetInt("slotstatus" + slot, 0) : Status.NotDone;
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        if (Zdo == null)
        {
            return;
        }
        Zdo.Set("slot" + slot, itemName);
        Zdo.Set("slot" + slot, cookedTime);
        Zdo.Set("slotstatus" + slot, (int)status);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _);
            if (item == "")
            {
                return i;
            }
        }
        return -1;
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

    public bool IsItemDone(string itemName)
    {
        if (m_overCookedItem != null && itemName == m_overCookedItem.name)
        {
            return true;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_to != null && conversion.m_to.gameObject.name == itemName)
            {
                return true;
            }
        }
        return false;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _);
            if (item != "" && IsItemDone(item))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsFireLit()
    {
        if (!m_requireFire)
        {
            return true;
        }
        if (m_useFuel)
        {
            return GetFuel() > 0f;
        }
        // The game tests for burning effect areas at the station's fire check points; this stub
        // instead accepts any burning Fireplace whose position is less than 2 units away.
        foreach (Fireplace fire in FindObjectsOfType<Fireplace>())
        {
            if (fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) < 2f)
            {
                return true;
            }
        }
        return false;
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

    public string HoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addItemTooltip);
    }

    public string GetHoverText()
    {
        return HoverText();
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string OnHoverFuelSwitch()
    {
        string fuel = m_fuelItem != null ? m_fuelItem.m_itemData.m_shared.m_name : "";
        return Localization.instance.Localize(m_name + " (" + fuel + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuel);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (HaveDoneItem())
        {
            m_nview?.InvokeRPC("RPC_RemoveDoneItem", user.transform.position);
            return true;
        }
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, m_noCookableItemsMessage);
            return false;
        }
        return UseItem(user, item);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        if (!IsItemAllowed(item))
        {
            return false;
        }
        if (GetFreeSlot() == -1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        string name = item.m_dropPrefab.name;
        user.GetInventory().RemoveOneItem(item);
        m_nview?.InvokeRPC("RPC_AddItem", name);
        return true;
    }

    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return OnUseItem(caller, user, item);
    }

    public bool OnInteract(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return Interact(user, false, false);
    }

    public bool OnUseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        return item != null ? UseItem(user, item) : Interact(user, false, false);
    }

    public bool OnAddFuelSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null)
        {
            return false;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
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

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName))
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot < 0)
        {
            return;
        }
        SetSlot(slot, itemName, 0f, Status.NotDone);
        m_addEffect.Create(transform.position, Quaternion.identity);
    }

    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _);
            if (item != "" && IsItemDone(item))
            {
                SpawnItem(item, i, userPoint);
                SetSlot(i, "", 0f, Status.NotDone);
                return;
            }
        }
    }

    /// <summary>
    /// The slot and userPoint arguments are ignored here, so the item only appears at the spawn
    /// point; the game's version throws the item toward the user.
    /// </summary>
    private void SpawnItem(string name, int slot, Vector3 userPoint)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null)
        {
            return;
        }
        Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        Instantiate(prefab, at, Quaternion.identity);
    }

    public void UpdateCooking()
    {
        if (Zdo == null || !m_nview.IsOwner())
        {
            return;
        }
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        float elapsed = m_lastUpdateTime < 0.0 ? 0f : (float)(now - m_lastUpdateTime);
        m_lastUpdateTime = now;
        if (!IsFireLit())
        {
            return;
        }
        if (m_useFuel && m_secPerFuel > 0)
        {
            SetFuel(Mathf.Max(0f, GetFuel() - elapsed / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cooked, out Status status);
            if (item == "" || (m_overCookedItem != null && item == m_overCookedItem.name))
            {
                continue;
            }
            ItemConversion conversion = GetItemConversion(item);
            cooked += elapsed;
            if (conversion != null && cooked > conversion.m_cookTime)
            {
                SetSlot(i, conversion.m_to.gameObject.name, cooked, Status.Done);
                m_doneEffect.Create(transform.position, Quaternion.identity);
            }
            else if (conversion == null && m_canOvercookItems && m_overCookedItem != null && IsItemDone(item) && cooked > 30f)
            {
                SetSlot(i, m_overCookedItem.name, cooked, Status.Burnt);
                m_overcookedEffect.Create(transform.position, Quaternion.identity);
            }
            else
            {
                SetSlot(i, item, cooked, status);
            }
        }
    }

    public void DropAllItems()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float _, out Status _);
            if (item != "")
            {
                SpawnItem(item, i, transform.position);
                SetSlot(i, "", 0f, Status.NotDone);
            }
        }
    }
}
