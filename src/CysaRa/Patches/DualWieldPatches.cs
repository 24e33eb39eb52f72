using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    /// <summary>
    /// Dual wielding: a second weapon taken into the off hand, swings that alternate hands, and
    /// the off hand kept through loads and hidden hands.
    /// </summary>
    [HarmonyPatch]
    internal static class DualWieldPatches
    {
        /// <summary>The player's toggle of an item, where a held off-hand key is noted.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
        private static void Toggle(Player __instance, ItemDrop.ItemData item)
        {
            DualWield.NoteToggle(__instance, item);
        }

        /// <summary>The queued equips run from the queue, so the toggle noted for them decides.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
        private static void QueueStart()
        {
            DualWield.FromQueue = true;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
        private static void QueueEnd()
        {
            DualWield.FromQueue = false;
        }

        /// <summary>Returning false skips the game's equip when the item went in the off hand.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static bool Equip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            var player = __instance as Player;
            if (player == null) return true;

            if (DualWield.WantsOffHand(player, item) && DualWield.EquipOffHand(player, item, triggerEquipEffects))
            {
                __result = true;
                return false;
            }
            DualWield.TellWhyNot(player, item);
            return true;
        }

        /// <summary>Returning false keeps the game from setting the stance of a single weapon.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
        private static bool Stance(Humanoid __instance)
        {
            return !DualWield.Stance(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void BeforeAttack(Humanoid __instance, bool secondaryAttack)
        {
            DualWield.BeforeAttack(__instance, secondaryAttack);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void AfterAttack(bool __result)
        {
            DualWield.AfterAttack(__result);
        }

        /// <summary>The hand chosen for the swing is the weapon the game reads while the swing starts.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon))]
        private static bool CurrentWeapon(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            if (DualWield.ForcedWeapon == null || DualWield.ForcedFor != __instance) return true;
            __result = DualWield.ForcedWeapon;
            return false;
        }

        /// <summary>
        /// Off-hand weapons are held back while the game puts the saved equipment on again, then
        /// go back in the off hand.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        private static void RestoreStart(Player __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = DualWield.HoldBackOffHands(__instance);
            DualWield.Loading = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        private static void RestoreEnd(Player __instance, List<ItemDrop.ItemData> __state)
        {
            DualWield.Loading = false;
            DualWield.EquipHeldBack(__instance, __state);
        }

        /// <summary>Returning false skips the game's own show when both weapons went back in hand.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        private static bool ShowBoth(Humanoid __instance, bool onlyRightHand, bool animation)
        {
            return !DualWield.ShowBoth(__instance, onlyRightHand, animation);
        }
    }
}
