// The companions' shared hands: picking loose items up into a companion's bag, and putting bag items into chests.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CompanionWork
    {
        /// <summary>
        /// What a companion keeps on it and never unloads unless asked: what it wears, trophies and quest items.
        /// </summary>
        internal static bool IsKeepsake(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_equipped || item.m_shared.m_questItem
                || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// Moves one whole stack from an inventory into a chest, when the chest takes all of it and its write
        /// ownership can be had; false leaves both untouched.
        /// </summary>
        internal static bool Deposit(Inventory from, ItemDrop.ItemData item, Container box)
        {
            if (from == null || item == null || box == null) return false;
            Inventory into = box.GetInventory();
            if (into == null || !into.CanAddItem(item) || !Nearby.OwnForWrite(box)) return false;
            if (!into.AddItem(item.Clone())) return false;
            from.RemoveItem(item);
            return true;
        }

        /// <summary>
        /// Puts every bag item the test allows into one chest the owner may use, keepsakes aside; the count of
        /// stacks moved.
        /// </summary>
        internal static int StockWhere(Container bag, Container box, long ownerId, Func<ItemDrop.ItemData, bool> where)
        {
            Inventory load = bag != null ? bag.GetInventory() : null;
            if (load == null || box == null || !CompanionSense.OwnerCanUse(box, ownerId)) return 0;
            // Copied first: each deposit takes the item out of the list being walked.
            var held = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in load.GetAllItems())
                if (item != null && item.m_shared != null && !IsKeepsake(item) && (where == null || where(item)))
                    held.Add(item);
            int moved = 0;
            foreach (ItemDrop.ItemData item in held)
                if (Deposit(load, item, box)) moved++;
            return moved;
        }

        /// <summary>
        /// The nearest loose item within range worth walking to: one the gatherer does not ignore, that the test
        /// (if any) wants, that nobody else is already after (taken), and that fits the bag. Each item passed by
        /// is told to passed with its reason, when given.
        /// </summary>
        internal static ItemDrop FindFetchTarget(Character self, Container bag, float range,
            Func<ItemDrop.ItemData, bool> want, ICollection<ItemDrop> taken, Action<ItemDrop, string> passed)
        {
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (self == null || inventory == null) return null;
            Vector3 at = self.transform.position;
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || !drop.gameObject.activeInHierarchy) continue;
                float distance = Vector3.Distance(at, drop.transform.position);
                if (distance > range || distance >= bestDistance) continue;
                if (taken != null && taken.Contains(drop)) continue;
                string reason = GathererIgnore.Reason(drop);
                if (reason.Length == 0 && want != null && !want(drop.m_itemData)) reason = "it is not what this job gathers";
                if (reason.Length == 0 && (!drop.CanPickup(true) || !inventory.CanAddItem(drop.m_itemData))) reason = "it does not fit the bag";
                if (reason.Length != 0)
                {
                    passed?.Invoke(drop, reason);
                    continue;
                }
                best = drop;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>Picks up into the bag every loose item within range that FindFetchTarget would choose; the stacks taken.</summary>
        internal static int TryGather(Character self, Container bag, float range, Func<ItemDrop.ItemData, bool> want = null)
        {
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (self == null || inventory == null) return 0;
            int took = 0;
            var passed = new List<ItemDrop>();
            ItemDrop drop;
            while ((drop = FindFetchTarget(self, bag, range, want, passed, null)) != null)
            {
                passed.Add(drop);
                ZNetView view = drop.m_nview != null ? drop.m_nview : drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // Only the owner may remove the drop from the world; a drop owned elsewhere is asked for and left this time.
                if (!view.IsOwner())
                {
                    drop.RequestOwn();
                    continue;
                }
                if (!inventory.AddItem(drop.m_itemData.Clone())) continue;
                ZNetScene.instance.Destroy(drop.gameObject);
                took++;
            }
            return took;
        }
    }
}
