/*
 * Scales the player's pickup range, stamina regen and build distance by config multipliers and
 * upgrade bonuses, and reapplies that scaling plus item and recipe tuning whenever synced config
 * changes.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    internal static class Tuning
    {
        private static bool _playerBaselineCaptured;
        private static float _baseAutoPickupRange;
        private static float _baseStaminaRegen;
        private static float _baseMaxPlaceDistance;

        internal static void Init()
        {
            // Each call to Init adds another handler.
            ConfigSync.Changed += ApplyAll;
        }

        internal static void ApplyAll()
        {
            ApplyToPlayer(Player.m_localPlayer);
            ItemTuning.ApplyToLoadedItems();
            RecipeTuning.ApplyToLoadedRecipes();
        }

        internal static void ApplyToPlayer(Player player)
        {
            if (player == null) return;

            // The base values are captured once, from the first player seen, so every later apply
            // scales from them instead of compounding on already scaled fields.
            if (!_playerBaselineCaptured)
            {
                _baseAutoPickupRange = player.m_autoPickupRange;
                _baseStaminaRegen = player.m_staminaRegen;
                _baseMaxPlaceDistance = player.m_maxPlaceDistance;
                _playerBaselineCaptured = true;
            }

            // Upgrades apply to the local player only.
            var bonus = player == Player.m_localPlayer ? Content.UpgradeTree.Gain : default(Content.UpgradeTree.Bonus);

            // Example: base 2, multiplier 1.5, PickupRange bonus 0.2 gives 2 × 1.5 × 1.2 = 3.6.
            player.m_autoPickupRange = _baseAutoPickupRange * Plugin.AutoPickupRangeMultiplier.Value * (1f + bonus.PickupRange);
            player.m_staminaRegen = _baseStaminaRegen * Plugin.StaminaRegenMultiplier.Value * (1f + bonus.StaminaRegen);
            player.m_maxPlaceDistance = _baseMaxPlaceDistance * Plugin.BuildRangeMultiplier.Value * (1f + bonus.BuildRange);
        }
    }
}
