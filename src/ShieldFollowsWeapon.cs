using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Remembers the last shield the local player equipped, and when a one-handed weapon is equipped while the off hand is
    /// empty, equips that shield again if it is still in the inventory, unbroken and not already worn.
    /// </summary>
    [HarmonyPatch]
    internal static class ShieldFollowsWeapon
    {
        private static ItemDrop.ItemData _lastShield;

        private static bool On => Plugin.ShieldFollowsWeapon != null && Plugin.ShieldFollowsWeapon.Value;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyPostfix]
        private static void Remember(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only an equip that went through counts, so a refused shield is not remembered.
            if (!__result || item?.m_shared == null
                || !(__instance is Player player) || player != Player.m_localPlayer) { return; }

            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                _lastShield = item;
                return;
            }

            // Only an empty off hand is refilled; a shield or torch already there is never
            // replaced.
            if (!On || player.LeftItem != null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) { return; }

            var shield = _lastShield;
            // The remembered item may since have been dropped, broken or worn again; any of these
            // stops the re-equip.
            if (shield == null || shield == item || shield.m_equipped || shield.m_durability <= 0f
                || !player.GetInventory().ContainsItem(shield)) { return; }

            // Calls back into this postfix with a shield, which only records it again, so there is
            // no loop.
            player.EquipItem(shield);
        }
    }
}
