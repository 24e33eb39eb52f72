using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Item drawers: a container with an ItemDrawer on its front holds Stacks stacks of one item. It remembers that
    /// item in "MP_DrawerItem" even when emptied; an item that does not stack is kept in its bank ("MP_DrawerBank",
    /// a count), up to one a stack. Use takes a stack (or one banked item) out, use with the alt key puts every one
    /// of its item the user carries in, and using an item on it puts that stack in.
    /// </summary>
    internal static class ItemDrawers
    {
        internal const string ItemKey = "MP_DrawerItem";
        internal const string BankKey = "MP_DrawerBank";
        private const int Columns = 8;

        internal static Synced<bool> Enabled;
        internal static Synced<int> Capacity;
        internal static Synced<bool> HideEmpty;

        /// <summary>Every drawer's container by its inventory, so code holding the inventory finds the drawer.</summary>
        internal static readonly Dictionary<Inventory, Container> ByInventory = new Dictionary<Inventory, Container>();

        /// <summary>The inventory being loaded just now: its load is not held to the drawer's rules.</summary>
        internal static Inventory Loading;

        /// <summary>How many stacks a drawer holds.</summary>
        internal static int Stacks => Capacity != null ? Mathf.Clamp(Capacity.Value, 1, 64) : 4;

        /// <summary>The rows of eight its grid needs for them.</summary>
        internal static int Rows => (Stacks + Columns - 1) / Columns;

        internal static bool IsDrawer(Container container) => container != null && container.GetComponent<ItemDrawer>() != null;

        /// <summary>A drawer's inventory outside its own load, with its container.</summary>
        internal static bool Guarded(Inventory inventory, out Container drawer)
        {
            drawer = null;
            return inventory != null && inventory != Loading && ByInventory.TryGetValue(inventory, out drawer) && drawer != null;
        }

        private static ZDO ZdoOf(Container container)
        {
            ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        private static bool Owner(Container container)
        {
            ZNetView view = container != null ? container.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() && view.IsOwner();
        }

        private static string PrefabNameOf(ItemDrop.ItemData item) =>
            item != null && item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";

        internal static ItemDrop PrefabItem(string prefab)
        {
            GameObject made = !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return made != null ? made.GetComponent<ItemDrop>() : null;
        }

        private static string Remembered(Container container)
        {
            ZDO zdo = ZdoOf(container);
            return zdo != null ? zdo.GetString(ItemKey, "") : "";
        }

        /// <summary>The owner notes which item the drawer holds.</summary>
        internal static void Remember(Container container)
        {
            Inventory inventory = container != null ? container.GetInventory() : null;
            ZDO zdo = ZdoOf(container);
            if (inventory == null || zdo == null || !Owner(container))
            {
                return;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string prefab = PrefabNameOf(item);
                if (prefab.Length > 0)
                {
                    zdo.Set(ItemKey, prefab);
                    return;
                }
            }
        }

        /// <summary>An empty drawer still counts as holding the item it remembers.</summary>
        internal static bool Remembers(Inventory inventory, string name)
        {
            if (!Guarded(inventory, out Container drawer) || string.IsNullOrEmpty(name))
            {
                return false;
            }
            ItemDrop prefab = PrefabItem(Remembered(drawer));
            return prefab != null && prefab.m_itemData?.m_shared != null && prefab.m_itemData.m_shared.m_name == name;
        }

        internal static int Banked(Container container)
        {
            ZDO zdo = ZdoOf(container);
            return zdo != null ? Mathf.Max(0, zdo.GetInt(BankKey, 0)) : 0;
        }

        /// <summary>All it holds: its stacks and its bank.</summary>
        internal static int Total(Container container)
        {
            int count = Banked(container);
            Inventory inventory = container != null ? container.GetInventory() : null;
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    count += item != null ? item.m_stack : 0;
                }
            }
            return count;
        }

        /// <summary>Whether the drawer takes an item: the one it holds or remembers, or any while it has neither.</summary>
        internal static bool Accepts(Container drawer, ItemDrop.ItemData item)
        {
            if (drawer == null || item == null || item.m_shared == null)
            {
                return false;
            }
            Inventory inventory = drawer.GetInventory();
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                {
                    if (held != null && held.m_shared != null)
                    {
                        return held.m_shared.m_name == item.m_shared.m_name;
                    }
                }
            }
            string remembered = Remembered(drawer);
            if (remembered.Length == 0)
            {
                return true;
            }
            string prefab = PrefabNameOf(item);
            return prefab.Length > 0 ? prefab == remembered : PrefabItem(remembered)?.m_itemData?.m_shared?.m_name == item.m_shared.m_name;
        }

        internal static bool Refuses(Container container, ItemDrop.ItemData item) => IsDrawer(container) && !Accepts(container, item);

        /// <summary>How many more of the item fit.</summary>
        internal static int Room(Container drawer, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!Accepts(drawer, item))
            {
                return 0;
            }
            if (item.m_shared.m_maxStackSize <= 1)
            {
                return Mathf.Max(0, Stacks - Banked(drawer));
            }
            int held = 0;
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData other in inventory.GetAllItems())
                {
                    held += other != null ? other.m_stack : 0;
                }
            }
            return Mathf.Max(0, Stacks * item.m_shared.m_maxStackSize - held);
        }

        /// <summary>Keeps an item that does not stack in the bank; false when the bank is full.</summary>
        internal static bool Bank(Container drawer, ItemDrop.ItemData item)
        {
            ZDO zdo = ZdoOf(drawer);
            string prefab = PrefabNameOf(item);
            if (zdo == null || prefab.Length == 0 || Banked(drawer) + item.m_stack > Stacks)
            {
                return false;
            }
            zdo.Set(BankKey, Banked(drawer) + item.m_stack);
            zdo.Set(ItemKey, prefab);
            drawer.GetInventory()?.m_onChanged?.Invoke();
            return true;
        }

        /// <summary>A drawer taken down lets its banked items fall where it stood.</summary>
        internal static void DropBank(Container container)
        {
            int count = Banked(container);
            ItemDrop prefab = PrefabItem(Remembered(container));
            if (count <= 0 || prefab == null || !Owner(container))
            {
                return;
            }
            ZdoOf(container).Set(BankKey, 0);
            Vector3 at = container.transform.position + Vector3.up * 0.5f;
            for (int i = 0; i < count; i++)
            {
                Vector2 scatter = Random.insideUnitCircle * 0.5f;
                Object.Instantiate(prefab.gameObject, at + new Vector3(scatter.x, 0f, scatter.y), Quaternion.identity);
            }
        }

        /// <summary>A drawer refunds what a drawer costs now, not what it cost when it was built.</summary>
        internal static void CurrentCost(Piece piece)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) : null;
            Piece now = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (now != null && now != piece && now.m_resources != null)
            {
                piece.m_resources = now.m_resources;
            }
        }

        /// <summary>The colour of the count on a drawer's front.</summary>
        internal static Color Colour() => new Color(0.96f, 0.9f, 0.78f, 1f);

        /// <summary>Use takes a stack out (or one banked item); with alt every one of its item the user carries goes in.</summary>
        internal static bool Interact(Container container, Humanoid character, bool hold, bool alt)
        {
            if (hold || character == null || container == null || !PrivateArea.CheckAccess(container.transform.position))
            {
                return false;
            }
            Inventory drawer = container.GetInventory();
            Inventory carried = character.GetInventory();
            if (drawer == null || carried == null)
            {
                return false;
            }
            if (alt)
            {
                int moved = 0;
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(carried.GetAllItems()))
                {
                    if (item != null && !item.m_equipped && Accepts(container, item) && (drawer.GetAllItems().Count > 0 || Remembered(container).Length > 0))
                    {
                        moved += Put(container, carried, item);
                    }
                }
                character.Message(MessageHud.MessageType.Center, moved > 0 ? Loc.T("drawers_put", moved) : Loc.T("drawers_nothing_to_put"));
                return true;
            }
            return Give(container, character);
        }

        /// <summary>Hands the user a stack from the drawer, or one banked item (CoinWallet watches this for coins).</summary>
        private static bool Give(Container container, Humanoid character)
        {
            Inventory drawer = container.GetInventory();
            Inventory carried = character.GetInventory();
            foreach (ItemDrop.ItemData item in drawer.GetAllItems())
            {
                if (item == null)
                {
                    continue;
                }
                int amount = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
                if (!carried.CanAddItem(item, amount))
                {
                    character.Message(MessageHud.MessageType.Center, "$inventory_full");
                    return true;
                }
                ItemDrop.ItemData taken = item.Clone();
                taken.m_stack = amount;
                drawer.RemoveItem(item, amount);
                carried.AddItem(taken);
                return true;
            }
            int banked = Banked(container);
            ItemDrop prefab = PrefabItem(Remembered(container));
            if (banked > 0 && prefab != null && Owner(container))
            {
                if (!carried.HaveEmptySlot())
                {
                    character.Message(MessageHud.MessageType.Center, "$inventory_full");
                    return true;
                }
                carried.AddItem(prefab.gameObject.name, 1);
                ZdoOf(container).Set(BankKey, banked - 1);
                drawer.m_onChanged?.Invoke();
                return true;
            }
            character.Message(MessageHud.MessageType.Center, Loc.T("drawers_empty"));
            return true;
        }

        /// <summary>Using an item on the drawer puts as much of that stack in as fits.</summary>
        internal static bool UseItem(Container container, Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null || item == null || container == null || !PrivateArea.CheckAccess(container.transform.position))
            {
                return false;
            }
            if (!Accepts(container, item))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("drawers_refused"));
                return true;
            }
            int moved = Put(container, user.GetInventory(), item);
            if (moved <= 0)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("drawers_full"));
            }
            return true;
        }

        /// <summary>Moves as much of an item from one inventory into the drawer as fits; how many went.</summary>
        private static int Put(Container container, Inventory from, ItemDrop.ItemData item)
        {
            Inventory drawer = container.GetInventory();
            if (drawer == null || from == null || item == null)
            {
                return 0;
            }
            int room = Room(container, drawer, item);
            int amount = Mathf.Min(room, item.m_stack);
            if (amount <= 0)
            {
                return 0;
            }
            if (item.m_shared.m_maxStackSize <= 1)
            {
                if (!Bank(container, item))
                {
                    return 0;
                }
                from.RemoveItem(item);
                return 1;
            }
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            if (!drawer.AddItem(moved))
            {
                return 0;
            }
            from.RemoveItem(item, amount);
            return amount;
        }

        internal static string Hover(Container container)
        {
            string name = container.m_name;
            int total = Total(container);
            ItemDrop prefab = PrefabItem(Remembered(container));
            string holds = prefab != null && prefab.m_itemData?.m_shared != null ? prefab.m_itemData.m_shared.m_name : "";
            foreach (ItemDrop.ItemData item in container.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
            {
                if (item?.m_shared != null)
                {
                    holds = item.m_shared.m_name;
                    break;
                }
            }
            string text = name + (holds.Length > 0 ? "\n" + holds + " x" + total : "\n" + Loc.T("drawers_empty"));
            if (!PrivateArea.CheckAccess(container.transform.position, 0f, false))
            {
                return Localization.instance != null ? Localization.instance.Localize(text + "\n$piece_noaccess") : text;
            }
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("drawers_take") +
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T("drawers_put_all");
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
    }
}
