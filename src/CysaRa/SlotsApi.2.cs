/*
 * Exposes equipment slot state to other code as plain strings, items and ints, mapping each
 * EquipmentSlots.Cell to a text id and back. Most queries first check IsActive, which needs a
 * local player whose inventory gives a non-negative EquipmentSlots.ReservedFrom. When inactive
 * they return null, false, zero or an empty collection. Lookups by id scan EquipmentSlots.Cells in
 * order and compare against IdOf, so both directions share one naming rule.
 */
using System;
using System.Collections.Generic;
using CysaRa.Content;

namespace CysaRa
{
    // Stable read-only surface over the equipment slots for head-up displays. Keep it flat,
    // import-free, and version-guarded - wrappers are compiled against these signatures.
    // Slot ids are the lowercase slot kind, numbered from 1 for kinds with several slots.
    public static class SlotsApi
    {
        public const int Version = 1;

        public static bool IsActive()
        {
            Player player = Player.m_localPlayer;
            return player != null && EquipmentSlots.ReservedFrom(player.GetInventory()) >= 0;
        }

        public static int GetBagRows()
        {
            Player player = Player.m_localPlayer;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null)
                return 0;
            int reserved = EquipmentSlots.ReservedFrom(inv);
            // The ReservedFrom value itself is the row count; when it is -1 the full height is
            // reported instead, so a 4-row inventory gives 4.
            return reserved >= 0 ? reserved : inv.GetHeight();
        }

        public static string[] GetSlotIds()
        {
            var ids = new List<string>();
            foreach (EquipmentSlots.Cell cell in EquipmentSlots.Cells)
            {
                // IsActive is checked for each cell, so an inactive state yields an empty array,
                // and only enabled cells contribute ids.
                if (IsActive() && EquipmentSlots.Enabled(cell))
                    ids.Add(IdOf(cell));
            }
            return ids.ToArray();
        }

        public static bool IsInSlot(ItemDrop.ItemData item)
        {
            return GetSlotId(item) != null;
        }

        public static string GetSlotId(ItemDrop.ItemData item)
        {
            if (item == null || !IsActive())
                return null;
            foreach (EquipmentSlots.Cell cell in EquipmentSlots.Cells)
            {
                // Matching is by reference, so an equal but distinct item instance is not found.
                if (ReferenceEquals(EquipmentSlots.ItemIn(cell), item))
                    return IdOf(cell);
            }
            return null;
        }

        public static ItemDrop.ItemData GetItem(string slotId)
        {
            EquipmentSlots.Cell cell = CellOf(slotId);
            return cell != null && IsActive() ? EquipmentSlots.ItemIn(cell) : null;
        }

        public static bool IsOpen(string slotId)
        {
            EquipmentSlots.Cell cell = CellOf(slotId);
            return cell != null && IsActive() && EquipmentSlots.Enabled(cell);
        }

        public static bool IsLocked(string slotId)
        {
            EquipmentSlots.Cell cell = CellOf(slotId);
            return cell != null && IsActive() && EquipmentSlots.Locked(cell);
        }

        public static List<ItemDrop.ItemData> GetQuickItems()
        {
            return Items(EquipmentSlots.Kind.Quick);
        }

        public static List<ItemDrop.ItemData> GetFoodItems()
        {
            return Items(EquipmentSlots.Kind.Food);
        }

        public static List<ItemDrop.ItemData> GetAmmoItems()
        {
            return Items(EquipmentSlots.Kind.Ammo);
        }

        public static List<ItemDrop.ItemData> GetMiscItems()
        {
            return Items(EquipmentSlots.Kind.Misc);
        }

        public static ItemDrop.ItemData GetSecondUtility()
        {
            // The second utility item comes from SideUtility.Worn rather than from a cell, and is
            // hidden while inactive.
            return IsActive() ? SideUtility.Worn : null;
        }

        public static bool UseQuickSlot(int index)
        {
            // The index goes to EquipmentSlots.Use unchanged, with no shift from the 1-based
            // suffix used in slot ids.
            Player player = Player.m_localPlayer;
            return player != null && IsActive() &&
                EquipmentSlots.Use(player, EquipmentSlots.Kind.Quick, index);
        }

        public static int EatFromFoodSlots()
        {
            Player player = Player.m_localPlayer;
            return player != null && IsActive() ? EquipmentSlots.EatFoodSlots(player) : 0;
        }

        private static List<ItemDrop.ItemData> Items(EquipmentSlots.Kind kind)
        {
            var items = new List<ItemDrop.ItemData>();
            if (!IsActive())
                return items;
            foreach (EquipmentSlots.Cell cell in EquipmentSlots.Cells)
            {
                // Each enabled cell of the kind adds one entry in Cells order, so list positions
                // follow slot order among enabled cells.
                if (cell.Kind == kind && EquipmentSlots.Enabled(cell))
                    items.Add(EquipmentSlots.ItemIn(cell));
            }
            return items;
        }

        internal static string IdOf(EquipmentSlots.Cell cell)
        {
            string id = cell.Kind.ToString().ToLowerInvariant();
            // Kinds not listed here keep the bare lowercase name; listed kinds get a 1-based
            // suffix, so Quick at Index 0 becomes quick1 and Misc at Index 2 becomes misc3.
            if (cell.Kind == EquipmentSlots.Kind.Utility || cell.Kind == EquipmentSlots.Kind.Food ||
                cell.Kind == EquipmentSlots.Kind.Quick || cell.Kind == EquipmentSlots.Kind.Ammo ||
                cell.Kind == EquipmentSlots.Kind.Trophy || cell.Kind == EquipmentSlots.Kind.Misc)
                id += (cell.Index + 1).ToString();
            return id;
        }

        private static EquipmentSlots.Cell CellOf(string slotId)
        {
            if (string.IsNullOrEmpty(slotId))
                return null;
            // Trimming and lowercasing let " Quick1 " resolve like quick1; ids are rebuilt through
            // IdOf for each cell on every call until one matches.
            string key = slotId.Trim().ToLowerInvariant();
            foreach (EquipmentSlots.Cell cell in EquipmentSlots.Cells)
            {
                if (string.Equals(IdOf(cell), key, StringComparison.Ordinal))
                    return cell;
            }
            return null;
        }
    }
}
