/*
 * Puts the weapons that the local player held back in their hands after swimming. A prefix on
 * Character.UpdateSwimming records the time of every frame spent in deep water, and while the
 * feature is on it records the right and left hand items. A postfix on Player.Update, wrapped in a
 * timing probe, calls Restore. Restore waits until the player has been out of deep water for a
 * short while and is free to act, then equips each remembered item again through PutBack. State is
 * static and applies to the local player only. Each of the two patches logs its first exception
 * and then stays silent.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class ReequipAfterSwim
    {
        /// <summary>
        /// Seconds that must pass after the last deep-water frame before anything is equipped
        /// again.
        /// </summary>
        private const float Settle = 0.5f;

        internal static Synced<bool> Enabled;

        private static ItemDrop.ItemData _right;
        private static ItemDrop.ItemData _left;
        /// <summary>
        /// Updated even while the feature is off, so turning it on in the water still waits the
        /// full settle time.
        /// </summary>
        private static float _lastDeep;
        private static bool _rememberFailed;
        private static bool _restoreFailed;

        private static readonly int HandsBackTiming = Timing.Part("Re-equip after swimming after Player.Update");

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        private static void Forget()
        {
            _right = null;
            _left = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void WaterTakesThem(Character __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                Player player = __instance as Player;
                if (player == null || !player.IsSwimming() || player.IsOnGround()) return;
                _lastDeep = Time.time;
                if (!On || player.IsDead()) return;
                // Only held items overwrite the memory, so the first frames in the water, before
                // the game empties the hands, are remembered through the later empty-handed
                // frames.
                if (player.RightItem != null) _right = player.RightItem;
                if (player.LeftItem != null) _left = player.LeftItem;
            }
            catch (Exception e)
            {
                if (_rememberFailed) return;
                _rememberFailed = true;
                Plugin.Log.LogError("Re-equip after swimming could not note what the water took. "
                    + "The game carries on, and this is only logged once. " + e);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void HandsBackOnShore(Player __instance)
        {
            long started = Timing.Begin();
            try
            {
                Restore(__instance);
            }
            catch (Exception e)
            {
                if (!_restoreFailed)
                {
                    _restoreFailed = true;
                    Plugin.Log.LogError("Re-equip after swimming could not give your hands back. "
                        + "The game carries on, and this is only logged once. " + e);
                }
            }
            finally
            {
                Timing.Add(HandsBackTiming, started);
            }
        }

        private static void Restore(Player player)
        {
            if (player == null || player != Player.m_localPlayer) return;
            if (!On)
            {
                Forget();
                return;
            }
            if (_right == null && _left == null) return;
            if (player.IsDead() || player.IsTeleporting())
            {
                Forget();
                return;
            }
            // Any hand that now holds something is dropped from memory, so an item the player
            // picks up on shore is never swapped out.
            if (player.RightItem != null) _right = null;
            if (player.LeftItem != null) _left = null;
            if (_right == null && _left == null) return;
            if (player.IsSwimming() && !player.IsOnGround()) return;
            if (Time.time - _lastDeep < Settle) return;
            // Equipping again waits while the player attacks, dodges, is attached, lies in bed, is
            // placing pieces or uses a crafting station; the items stay remembered.
            if (player.InAttack() || player.InDodge() || player.IsAttached() || player.InBed()
                || player.InPlaceMode()) return;
            if (player.GetCurrentCraftingStation() != null) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                Forget();
                return;
            }
            _right = PutBack(player, inventory, _right);
            _left = PutBack(player, inventory, _left);
        }

        /// <summary>
        /// Returns null when this slot is finished: the item was equipped again, is gone from the
        /// inventory, is already equipped, cannot be equipped, or is broken. It returns the item
        /// when equipping failed, so Restore tries again on a later frame.
        /// </summary>
        private static ItemDrop.ItemData PutBack(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !item.IsEquipable()) return null;
            if (!inventory.ContainsItem(item) || player.IsItemEquiped(item)) return null;
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return null;
            if (player.EquipItem(item, true)) return null;
            return item;
        }
    }
}
