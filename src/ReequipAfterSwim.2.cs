using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content {
    // Puts back the weapons that were in hand when the local player went swimming, once they are back on their feet.
    [HarmonyPatch]
    internal static class ReequipAfterSwim {
        // The last time the player was seen swimming off the ground.
        private static float _lastDeep;

        private const float Settle = 0.5f;

        // One per hand rather than one item, so drawing the other weapon while still wading does not leave a
        // stale item to be equipped over the top of the hand.
        private static ItemDrop.ItemData _right;
        private static ItemDrop.ItemData _left;
        internal static Synced<bool> Enabled;
        private static bool _restoreFailed;

        internal static bool On {
            get { return Enabled != null && Enabled.Value; }
        }

        private static void Forget() {
            _right = null;
            _left = null;
        }

        // Local player only. A failure is logged once rather than passed on to the game.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void WaterTakesThem(Character __instance) {
            try {
                if (__instance == null || __instance != Player.m_localPlayer) {
                    return;
                }
                Player player = __instance as Player;
                if (player == null || !player.IsSwimming() || player.IsOnGround()) {
                    return;
                }
                _lastDeep = Time.time;
                if (!On || player.IsDead()) {
                    return;
                }
                if (player.RightItem != null) {
                    _right = player.RightItem;
                }
                if (player.LeftItem != null) {
                    _left = player.LeftItem;
                }
            } catch (Exception ex) {
                if (!_rememberFailed) {
                    _rememberFailed = true;
                    Plugin.Log.LogError("Re-equip after swimming could not note what the water took. The game carries on, and this is only logged once. " + ex);
                }
            }
        }

        private static bool _rememberFailed;

        private static readonly int HandsBackTiming = Timing.Part("Re-equip after swimming after Player.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void HandsBackOnShore(Player __instance) {
            long watch = Timing.Begin();
            try {
                Restore(__instance);
            } catch (Exception ex) {
                if (!_restoreFailed) {
                    _restoreFailed = true;
                    Plugin.Log.LogError("Re-equip after swimming could not give your hands back. The game carries on, and this is only logged once. " + ex);
                }
            } finally {
                Timing.Add(HandsBackTiming, watch);
            }
        }

        private static void Restore(Player player) {
            if (player == null || player != Player.m_localPlayer) {
                return;
            }
            if (!On) {
                // Off mid-swim puts back nothing and says nothing.
                Forget();
                return;
            }
            if (_right == null && _left == null) {
                return;
            }
            if (player.IsDead() || player.IsTeleporting()) {
                Forget();
                return;
            }
            // A hand that still has something in it is never given away; only what was carried and is NOT there
            // is put back.
            if (player.RightItem != null) {
                _right = null;
            }
            if (player.LeftItem != null) {
                _left = null;
            }
            if (_right == null && _left == null) {
                return;
            }
            // Still swimming, or only just clear of the water: wait until the player is back on their feet.
            if (player.IsSwimming() && !player.IsOnGround()) {
                return;
            }
            if (Time.time - _lastDeep < Settle) {
                return;
            }
            if (player.InAttack() || player.InDodge() || player.IsAttached() || player.InBed() || player.InPlaceMode()) {
                return;
            }
            // A crafting station holds the hands for the duration, so nothing is equipped into them mid-work.
            if (player.GetCurrentCraftingStation() != null) {
                return;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null) {
                Forget();
                return;
            }
            _right = PutBack(player, inventory, _right);
            _left = PutBack(player, inventory, _left);
        }

        private static ItemDrop.ItemData PutBack(Player player, Inventory inventory, ItemDrop.ItemData item) {
            if (item == null || item.m_shared == null || !item.IsEquipable()) {
                return null;
            }
            // Out of the bag since, or already sitting in the hand it went to: either way this is no longer this
            // hand's to re-equip, and putting it on again would draw it over something else.
            if (!inventory.ContainsItem(item) || player.IsItemEquiped(item)) {
                return null;
            }
            // A weapon worn down to nothing is still in the bag; drawing it again is not a repair.
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) {
                return null;
            }
            if (player.EquipItem(item, true)) {
                return null;
            }
            return item;
        }
    }
}
