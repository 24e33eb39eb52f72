/*
 * Lets the local player use items in deep water, following the settings. When eating and drinking
 * are turned off there, the consume check is answered false and the original check is skipped. The
 * two pairs around EquipItem and UpdateEquipment work the same way: each prefix saves the player's
 * swim timer in Harmony's state and raises it to DryTimer, and the matching postfix puts the saved
 * value back. A state of -1 means the prefix changed nothing, so the postfix leaves the timer
 * alone.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches;

/// <summary>
/// NEW-15: using items while swimming.
///
/// Eating and drinking can be refused in deep water, and hand items can be kept
/// equipped there by holding the game's swim timer high while equipment is checked,
/// then putting it back.
/// </summary>
[HarmonyPatch]
internal static class WaterItemsPatches
{
    /// <summary>
    /// Each use checks this for null first and then skips the change, so the game's own swimming
    /// rules apply.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, float> SwimTimer = SafeAccess.FieldRef<Character, float>("m_swimTimer");

    /// <summary>Long enough that the game never treats the player as swimming while it is set.</summary>
    private const float DryTimer = 999f;

    /// <summary>
    /// Either the setting or Diving.KeepHands on its own is enough to keep hand items.
    /// </summary>
    private static bool WeaponsAllowed
    {
        get
        {
            return (Plugin.WeaponsInWater != null && Plugin.WeaponsInWater.Value)
                || Diving.KeepHands;
        }
    }

    private static bool InDeepWater(Character character)
    {
        if (character == null || character != Player.m_localPlayer) return false;
        // Deep water means swimming with no ground underfoot, and only for the local player, so no
        // other character is ever affected.
        return character.IsSwimming() && !character.IsOnGround();
    }

    /// <summary>
    /// The hand items kept while swimming: weapons, bows, shields and torches.
    /// </summary>
    private static bool HandItem(ItemDrop.ItemData item)
    {
        // An item with no shared data is never treated as a hand item.
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Torch:
                return true;
            default:
                return false;
        }
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    private static bool NoDrinkingInWater(Player __instance, ref bool __result)
    {
        // A missing setting, or one that is on, leaves the decision to the game.
        if (Plugin.UseItemsInWater == null || Plugin.UseItemsInWater.Value) return true;
        if (!InDeepWater(__instance)) return true;

        __instance.Message(MessageHud.MessageType.Center, Loc.T("newest_no_eating_swimming"));
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static void EquipWhileSwimming(Humanoid __instance, ItemDrop.ItemData item, out float __state)
    {
        // -1 tells the postfix there is nothing to restore.
        __state = -1f;
        if (!WeaponsAllowed || SwimTimer == null) return;
        if (!HandItem(item) || __instance.IsDead()) return;
        if (!InDeepWater(__instance)) return;

        // The timer is saved before it is raised, so the postfix can put back exactly this value.
        __state = SwimTimer(__instance);
        SwimTimer(__instance) = DryTimer;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static void EquipWhileSwimmingDone(Humanoid __instance, float __state)
    {
        if (__state >= 0f && SwimTimer != null) SwimTimer(__instance) = __state;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    private static void KeepWeaponsOut(Humanoid __instance, out float __state)
    {
        __state = -1f;
        if (__instance != Player.m_localPlayer) return;
        if (__instance == null || !WeaponsAllowed || SwimTimer == null) return;
        if (!InDeepWater(__instance)) return;

        __state = SwimTimer(__instance);
        SwimTimer(__instance) = DryTimer;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
    private static void KeepWeaponsOutDone(Humanoid __instance, float __state)
    {
        if (__state >= 0f && SwimTimer != null) SwimTimer(__instance) = __state;
    }
}
