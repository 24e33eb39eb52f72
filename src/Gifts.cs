using System;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Small item handovers given as rewards.
    /// </summary>
    internal static class Gifts
    {
        /// <summary>The prefab, only if this world actually HAS it – which is what keeps every line honest on
        /// a save where something is missing.</summary>
        internal static GameObject Prefab(string name)
        {
            // Null when the name is empty, the item database isn't up yet, or the prefab has no
            // ItemDrop, so every caller can treat "not in this world" and "not ready" the same
            // way.
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            GameObject item = ObjectDB.instance.GetItemPrefab(name);
            return item != null && item.GetComponent<ItemDrop>() != null ? item : null;
        }

        internal static bool Exists(string name)
        {
            return Prefab(name) != null;
        }

        /// <summary>The line as it reads: "3 Copper", "Mead". The count is on the line, not in the thing
        /// given.</summary>
        internal static string Label(string name, int amount)
        {
            GameObject prefab = Prefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string item = drop != null ? SagaRecord.Localize(drop.m_itemData.m_shared.m_name) : name;
            return amount > 1 ? amount + " " + item : item;
        }

        /// <summary>What a full inventory can't take is dropped in front of the player instead of lost – the
        /// reward always lands.</summary>
        internal static void Give(Player player, string name, int amount)
        {
            GameObject prefab = Prefab(name);
            if (player == null || prefab == null || amount <= 0) return;
            try
            {
                Inventory inv = player.GetInventory();
                // A stack size of zero or less is read as one, so the loop below always takes at
                // least one per pass and ends.
                int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                int left = amount;
                while (left > 0)
                {
                    // Handed over one full stack at a time; 250 with a stack of 100 goes as 100,
                    // 100, 50.
                    int take = Mathf.Min(left, stack);
                    left -= take;
                    // Each stack is tried on its own, so a part that won't fit is dropped while
                    // the rest still goes in the bag.
                    if (inv != null && inv.CanAddItem(prefab, take) && inv.AddItem(prefab, take)) continue;
                    Drop(player, prefab, take);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not hand over " + amount + " " + name + " as a reward: " + ex.Message); }
        }

        /// <summary>Puts an item the game already made back in hand, keeping its quality and durability.</summary>
        internal static void GiveItem(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return;
            Inventory inv = player.GetInventory();
            // The same item object is either added or dropped, never both, so quality and
            // durability stay as they were.
            if (inv != null && inv.CanAddItem(item) && inv.AddItem(item)) return;
            ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// The spawned copy's stack is set to the count, so one drop carries the whole remainder.
        /// </summary>
        private static void Drop(Player player, GameObject prefab, int stack)
        {
            GameObject dropped = UnityEngine.Object.Instantiate(prefab,
                player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            ItemDrop drop = dropped.GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(stack);
        }
    }
}
