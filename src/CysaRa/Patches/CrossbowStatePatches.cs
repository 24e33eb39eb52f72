using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // A crossbow that is wound and ready stays loaded while it is put away and taken out again.
    //
    // The loaded state is kept in the item's own data: it is set when the crossbow is loaded,
    // dropped when it is reset outside an unequip (a shot), and put back when the weapon is
    // being loaded again.
    [HarmonyPatch]
    internal static class CrossbowStatePatches
    {
        // What a loaded crossbow is remembered as, in its own state. The vanilla state has no
        // place for it: it vanishes when the weapon goes away.
        internal const string LoadedMark = "CysaRa.CrossbowLoaded";

        /// <summary>
        /// The loaded weapon lives in a private field and the setter is private, so both are looked
        /// up by name and may be null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> LoadedOf =
            SafeAccess.FieldRef<Player, ItemDrop.ItemData>("m_weaponLoaded");
        private static readonly System.Action<Player, ItemDrop.ItemData> SetLoaded =
            SafeAccess.Call<System.Action<Player, ItemDrop.ItemData>>(typeof(Player), "SetWeaponLoaded");

        /// <summary>
        /// With the option off, marks are still cleared on a shot but never set or read.
        /// </summary>
        private static bool On => Plugin.KeepCrossbowsLoaded != null && Plugin.KeepCrossbowsLoaded.Value;

        /// <summary>
        /// Only weapons that need reloading and carry a custom data map; other items are ignored.
        /// </summary>
        private static bool Reloads(ItemDrop.ItemData item) =>
            item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_requiresReload && item.m_customData != null;

        // ===== putting away and taking out =====

        // While a player unequips, a reset of the loaded state belongs to the weapon being put
        // away, not to a shot, so the mark is kept.
        private static int _unequipping;

        /// <summary>
        /// Counts rather than flags, so a nested unequip does not end the guard early.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static void UnequipStart(Humanoid __instance)
        {
            if (__instance is Player) _unequipping++;
        }

        // A finalizer, so the count goes back down even when UnequipItem throws.
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static void UnequipEnd(Humanoid __instance)
        {
            // Never goes below zero, even if a prefix was skipped.
            if (__instance is Player && _unequipping > 0) _unequipping--;
        }

        // ===== the loaded state outliving the weapon =====

        // A crossbow that was shot has to be wound up again.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ResetLoadedWeapon")]
        private static void ForgetOnShot(Player __instance)
        {
            // The unequip guard has to come first, or putting a crossbow away would clear its
            // mark.
            if (_unequipping > 0) return; // an unequip resets the state too, and that one is kept
            if (__instance == null || LoadedOf == null) return;
            ItemDrop.ItemData loaded = LoadedOf(__instance);
            // Reads the weapon before the game resets it, as after the reset it is no longer
            // known.
            if (Reloads(loaded)) loaded.m_customData.Remove(LoadedMark);
        }

        // A crossbow of the local player is marked once it is loaded.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "SetWeaponLoaded")]
        private static void RememberLoaded(Player __instance, ItemDrop.ItemData weapon)
        {
            if (!On || LoadedOf == null) return;
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Only when the game really made this weapon the loaded one.
            if (!Reloads(weapon) || LoadedOf(__instance) != weapon) return;
            weapon.m_customData[LoadedMark] = "1";
        }

        // ===== restoring =====

        // Before the vanilla update, a marked crossbow that is not loaded now is loaded again
        // at once.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
        private static void RestoreLoaded(Player __instance, ItemDrop.ItemData weapon)
        {
            // Restoring needs the setter; without it, a marked crossbow loads by hand as usual.
            if (!On || LoadedOf == null || SetLoaded == null) return;
            if (__instance == null || __instance != Player.m_localPlayer || !Reloads(weapon)) return;
            // Already loaded, or not marked.
            if (LoadedOf(__instance) == weapon || !weapon.m_customData.ContainsKey(LoadedMark)) return;
            // Done before UpdateWeaponLoading, so the game sees the crossbow loaded and does not
            // start winding.
            SetLoaded(__instance, weapon);
        }
    }
}
