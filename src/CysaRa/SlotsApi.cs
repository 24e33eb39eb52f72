using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Which item is in which slot, and using those slots, for a mod that wants to work with them.
    /// Check IsActive: the slots only exist while the player's inventory has its reserved rows.
    /// Slot ids are the slot kind in lower case, numbered from 1 for the numbered kinds (quick1, quick2, ...).
    /// </summary>
    public static class SlotsApi
    {
        /// <summary>
        /// Lets a calling mod check which form of this API it is talking to.
        /// </summary>
        public const int Version = 1;

        public static bool IsActive()
        {
            var player = Player.m_localPlayer;
            // A negative ReservedFrom means the inventory has no reserved rows, so there are no
            // slots.
            return player != null && EquipmentSlots.ReservedFrom(player.GetInventory()) >= 0;
        }

        /// <summary>
        /// Where the player's bag ends and the slots begin, in rows
        /// (without reserved rows, the whole bag's height).
        /// </summary>
        public static int GetBagRows()
        {
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) { return 0; }
            int from = EquipmentSlots.ReservedFrom(inventory);
            // An example: with reserved rows from row 4 of a 6-row inventory, this returns 4.
            return from < 0 ? inventory.GetHeight() : from;
        }

        /// <summary>The ids of every open slot.</summary>
        public static string[] GetSlotIds()
        {
            var ids = new List<string>();
            foreach (var cell in EquipmentSlots.Cells)
            {
                // IsActive is checked for each cell, so with no player or no reserved rows the
                // result is empty.
                if (IsActive() && EquipmentSlots.Enabled(cell)) { ids.Add(IdOf(cell)); }
            }
            return ids.ToArray();
        }

        public static bool IsInSlot(ItemDrop.ItemData item) => GetSlotId(item) != null;

        public static string GetSlotId(ItemDrop.ItemData item)
        {
            if (item == null || !IsActive()) { return null; }
            foreach (var cell in EquipmentSlots.Cells)
            {
                // This matches on reference, so only this exact item instance is found, not an
                // equal copy elsewhere.
                if (ReferenceEquals(EquipmentSlots.ItemIn(cell), item)) { return IdOf(cell); }
            }
            return null;
        }

        public static ItemDrop.ItemData GetItem(string slotId)
        {
            var cell = CellOf(slotId);
            // The cell is looked up before IsActive, so an unknown id gives null whether or not
            // the slots exist.
            if (cell == null || !IsActive()) { return null; }
            return EquipmentSlots.ItemIn(cell);
        }

        public static bool IsOpen(string slotId)
        {
            var cell = CellOf(slotId);
            return cell != null && IsActive() && EquipmentSlots.Enabled(cell);
        }

        public static bool IsLocked(string slotId)
        {
            var cell = CellOf(slotId);
            return cell != null && IsActive() && EquipmentSlots.Locked(cell);
        }

        /// <summary>The open quick slots, in order (filled or not).</summary>
        public static List<ItemDrop.ItemData> GetQuickItems() => Items(EquipmentSlots.Kind.Quick);

        public static List<ItemDrop.ItemData> GetFoodItems() => Items(EquipmentSlots.Kind.Food);

        public static List<ItemDrop.ItemData> GetAmmoItems() => Items(EquipmentSlots.Kind.Ammo);

        public static List<ItemDrop.ItemData> GetMiscItems() => Items(EquipmentSlots.Kind.Misc);

        public static ItemDrop.ItemData GetSecondUtility()
        {
            if (!IsActive()) { return null; }
            // This is only reported while the reserved rows exist, like every other getter here.
            return SideUtility.Worn;
        }

        /// <summary>Uses the quick slot at the given zero-based index.</summary>
        public static bool UseQuickSlot(int index)
        {
            var player = Player.m_localPlayer;
            // The index is zero-based, so index 0 is the slot whose id is quick1.
            return player != null && IsActive()
                && EquipmentSlots.Use(player, EquipmentSlots.Kind.Quick, index);
        }

        public static int EatFromFoodSlots()
        {
            var player = Player.m_localPlayer;
            // Returns 0 when there is no player or no slots, without calling EatFoodSlots.
            return player != null && IsActive() ? EquipmentSlots.EatFoodSlots(player) : 0;
        }

        private static List<ItemDrop.ItemData> Items(EquipmentSlots.Kind kind)
        {
            var items = new List<ItemDrop.ItemData>();
            if (!IsActive()) { return items; }
            foreach (var cell in EquipmentSlots.Cells)
            {
                if (cell.Kind == kind && EquipmentSlots.Enabled(cell))
                {
                    // Every open cell of the kind is added, so positions in the list follow the
                    // order of Cells.
                    items.Add(EquipmentSlots.ItemIn(cell));
                }
            }
            return items;
        }

        internal static string IdOf(EquipmentSlots.Cell cell)
        {
            string kind = cell.Kind.ToString().ToLowerInvariant();
            switch (cell.Kind)
            {
                case EquipmentSlots.Kind.Utility:
                case EquipmentSlots.Kind.Food:
                case EquipmentSlots.Kind.Ammo:
                case EquipmentSlots.Kind.Misc:
                // Numbered kinds get a 1-based suffix, so Index 0 of Quick becomes quick1. Other
                // kinds use the bare name.
                case EquipmentSlots.Kind.Quick: return kind + (cell.Index + 1);
                default: return kind;
            }
        }

        private static EquipmentSlots.Cell CellOf(string slotId)
        {
            if (string.IsNullOrEmpty(slotId)) { return null; }
            foreach (var cell in EquipmentSlots.Cells)
            {
                // The id is trimmed and lower-cased before comparing, so " Quick2 " finds quick2.
                // An empty or null id returns before the loop.
                if (string.Equals(IdOf(cell), slotId.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    return cell;
                }
            }
            return null;
        }
    }
}
