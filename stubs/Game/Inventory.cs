// The game's plain stand-in: Inventory (a grid of item stacks with stacking, weights and a change callback).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Inventory
{
    public bool CheatedDamagingItemEquipped()
    {
        return default;
    }

    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name ?? "";
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName()
    {
        return m_name;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public void SetHeight(int height)
    {
        m_height = height;
        Changed();
    }

    public void Changed(bool cheatedStateChanged = false, bool refreshWeight = true)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                items.Add(item);
            }
        }
    }

    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        return m_inventory.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.Where(item => item.m_equipped).ToList();
    }

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                worn.Add(item);
            }
        }
    }

    public void GetValuableItems(List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_value > 0)
            {
                items.Add(item);
            }
        }
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_buildPieces != null && !tables.Contains(item.m_shared.m_buildPieces))
            {
                tables.Add(item.m_shared.m_buildPieces);
            }
        }
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int NrOfItemsIncludingStacks()
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            count += item.m_stack;
        }

        return count;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }

        return null;
    }

    public bool TopFirst(ItemDrop.ItemData item)
    {
        return item != null && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility);
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }

        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }

        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    /// <summary>
    /// worldLevel is ignored in this stub, so partial stacks of any world level count as free
    /// space, whereas the game counts only stacks of the given world level.
    /// </summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_stack < item.m_shared.m_maxStackSize)
            {
                free += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }

        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }

        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }

        return CanAddItem(drop.m_itemData, stack <= 0 ? drop.m_itemData.m_stack : stack);
    }

    // Stacks onto existing stacks of the same item first, then takes free slots; false when not all fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }

        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (item.m_stack <= 0)
                {
                    break;
                }

                // This stub merges stacks on name and quality alone; the game also requires the
                // stacks to share a world level.
                if (stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality && stack.m_stack < stack.m_shared.m_maxStackSize)
                {
                    int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                    stack.m_stack += moved;
                    item.m_stack -= moved;
                }
            }

            if (item.m_stack <= 0)
            {
                Changed();
                return true;
            }
        }

        Vector2i slot = FindEmptySlot(TopFirst(item));
        if (slot.x < 0)
        {
            Changed();
            return false;
        }

        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        return AddItem(item, amount, x, y, true);
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool mergeStacks)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height)
        {
            return false;
        }

        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!mergeStacks || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality)
            {
                return false;
            }

            int moved = Math.Min(there.m_shared.m_maxStackSize - there.m_stack, amount);
            if (moved <= 0)
            {
                return false;
            }

            there.m_stack += moved;
            Changed();
            return moved == amount;
        }

        ItemDrop.ItemData placed = item.Clone();
        placed.m_stack = amount;
        placed.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(placed);
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality = 1, int variant = 0, long crafterID = 0L, string crafterName = "", bool pickedUp = false, bool cheated = false, bool devDefence = false, bool craftUpgrade = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, cheated, devDefence, craftUpgrade);
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool cheated = false, bool devDefence = false, bool craftUpgrade = false)
    {
        return AddItem(prefab, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, cheated, devDefence, craftUpgrade);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool cheated = false, bool devDefence = false, bool craftUpgrade = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return AddItem(prefab, stack, quality, variant, crafterID, crafterName, position, pickedUp, cheated, devDefence, craftUpgrade);
    }

    // A new item made from the prefab; position (-1, -1) means the first place it fits, else that grid cell.
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool cheated = false, bool devDefence = false, bool craftUpgrade = false)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        // The new item's world level is left as cloned in this stub, and devDefence and
        // craftUpgrade are ignored, whereas the game stamps new items with the current world
        // level.
        item.m_durability = item.GetMaxDurability();
        bool added = position.x >= 0 && position.y >= 0 ? AddItem(item, item.m_stack, position.x, position.y) : AddItem(item);
        if (!added)
        {
            return null;
        }

        return GetItemAt(item.m_gridPos.x, item.m_gridPos.y) ?? item;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null)
        {
            return false;
        }

        fromInventory.m_inventory.Remove(item);
        if (AddItem(item))
        {
            fromInventory.Changed();
            return true;
        }

        if (item.m_stack > 0 && !fromInventory.m_inventory.Contains(item))
        {
            fromInventory.m_inventory.Add(item);
        }

        fromInventory.Changed();
        return false;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null)
        {
            return false;
        }

        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == this)
        {
            ItemDrop.ItemData there = GetItemAt(x, y);
            if (there == null && amount == item.m_stack)
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
        }

        int before = CountItems(item.m_shared.m_name);
        if (!AddItem(item, amount, x, y))
        {
            return false;
        }

        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            MoveItemToThis(fromInventory, item);
        }
    }

    public int StackAll(Inventory fromInventory, bool message)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (ContainsItemByName(item.m_shared.m_name) && MoveItemToThis(fromInventory, item))
            {
                moved++;
            }
        }

        return moved;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }

        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }

        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }

        Changed();
        return true;
    }

    public void RemoveItem(int index)
    {
        if (index >= 0 && index < m_inventory.Count)
        {
            m_inventory.RemoveAt(index);
            Changed();
        }
    }

    /// <summary>
    /// worldLevelBased is ignored in this stub, so stacks of any world level are used up, unlike
    /// the game, which can restrict removal to the current world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToList())
        {
            if (amount <= 0)
            {
                break;
            }

            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int taken = Math.Min(item.m_stack, amount);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }

        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool ContainsItemByName(string name)
    {
        return m_inventory.Any(item => item.m_shared.m_name == name);
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so stacks of every world level are counted, whereas
    /// the game by default counts only those matching the current world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so any stack with the name matches, unlike the
    /// game, which checks the world level by default.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        return ContainsItemByName(name);
    }

    public bool HaveItem(ItemDrop.ItemData.ItemType type, bool matchWorldLevel = true)
    {
        return m_inventory.Any(item => item.m_shared.m_itemType == type);
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }

        return null;
    }

    public ItemDrop.ItemData GetItem(int index)
    {
        return m_inventory[index];
    }

    public bool ItemCheated(string name, int quality, bool matchWorldLevel)
    {
        return false;
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in GetAllItemsInGridOrder())
        {
            bool isAmmo = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            if (isAmmo && item.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
            {
                return item;
            }
        }

        return null;
    }

    public bool IsTeleportable(bool allowAllItems = false)
    {
        return allowAllItems || m_inventory.All(item => item.m_shared.m_teleportable);
    }

    // The save format: the item format version (int), the count (ushort), then each item as ItemDrop.ItemData.Save writes it.
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            ItemDrop.ItemData.Save(pkg, item);
        }
    }

    public void Load(ZPackage pkg, bool keepCurrent)
    {
        List<ItemDrop.ItemData> kept = keepCurrent ? m_inventory.ToList() : null;
        Load(pkg);
        if (kept != null)
        {
            foreach (ItemDrop.ItemData item in kept)
            {
                AddItem(item);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        for (int index = 0; index < count; index++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, item, version);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }

            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }

        Changed();
    }
}
