/*
 * Stops the local player's auto pickup from pulling in items the inventory cannot really hold. A
 * prefix and a finalizer on Player.AutoPickup mark the local player as pulling for the length of
 * that call. While the mark is set, a last-priority postfix on Inventory.CanAddItem changes a true
 * answer to false for that player's own inventory when no partial stack or empty cell would take
 * the item.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class PickupRoom
    {
        /// <summary>
        /// Only while the player's own magnet is hauling things in.
        /// </summary>
        private static Player _pulling;

        /// <summary>
        /// Set after the first refusal so the log line is written only once.
        /// </summary>
        private static bool _told;

        /// <summary>
        /// While the local player's auto pickup runs, an item only counts as fitting if a stack or an empty cell will really take it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        private static void SameAsAdd(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            Player player = _pulling;
            // Only narrows a true answer; any missing piece, including either reflected method,
            // leaves it unchanged.
            if (!__result || player == null || item?.m_shared == null || __instance == null || player.GetInventory() != __instance || TopFirst == null || FindEmptySlot == null)
                return;
            // A stack of 0 or less means the item's own stack count.
            if (Fits(__instance, item, stack <= 0 ? item.m_stack : stack)) return;
            __result = false;
            if (_told) return;
            _told = true;
            Plugin.Log.LogInfo($"Your bag looked like it had room for {item.m_shared.m_name} but no cell or stack would really take it, so it is left on the ground instead of floating along with you.");
        }

        private static bool Fits(Inventory inventory, ItemDrop.ItemData item, int stack)
        {
            if (item.m_shared.m_maxStackSize > 1)
            {
                int space = 0;
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                {
                    // Only stacks with the same name, quality and world level that are not yet
                    // full count.
                    if (held?.m_shared == null || held.m_shared.m_name != item.m_shared.m_name || held.m_quality != item.m_quality || held.m_worldLevel != item.m_worldLevel || held.m_stack >= held.m_shared.m_maxStackSize) continue;
                    // Stacks of 47 and 50 with a maximum of 50 give 3 free, enough for 3 items but
                    // not 4.
                    space += held.m_shared.m_maxStackSize - held.m_stack;
                }
                if (space >= stack) return true;
            }
            // Items that do not fit in stacks, and any unstackable item, need an empty cell, which
            // is found when x is 0 or more; if the call throws, the true answer stands.
            try { return FindEmptySlot(inventory, TopFirst(inventory, item)).x >= 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Both delegates are checked for null in SameAsAdd before use.
        /// </summary>
        private static readonly Func<Inventory, ItemDrop.ItemData, bool> TopFirst = SafeAccess.Call<Func<Inventory, ItemDrop.ItemData, bool>>(typeof(Inventory), "TopFirst", typeof(ItemDrop.ItemData));

        private static readonly Func<Inventory, bool, Vector2i> FindEmptySlot = SafeAccess.Call<Func<Inventory, bool, Vector2i>>(typeof(Inventory), "FindEmptySlot", typeof(bool));

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static void PullStarts(Player __instance) => _pulling = __instance != null && __instance == Player.m_localPlayer ? __instance : null;

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "AutoPickup")]
        private static Exception PullEnds(Exception __exception) { _pulling = null; return __exception; }
    }
}
