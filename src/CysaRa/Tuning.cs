using CysaRa.Content;
using Object = UnityEngine.Object;

namespace CysaRa
{
    /// <summary>
    /// Applies the multipliers on top of the vanilla values captured at startup,
    /// so changing a multiplier scales the vanilla value instead of compounding.
    /// </summary>
    internal static class Tuning
    {
        /// <summary>
        /// The baseline is taken from the first player passed in and never taken again, so later
        /// calls scale it rather than compounding.
        /// </summary>
        private static bool _playerBaselineCaptured;
        private static float _baseAutoPickupRange;
        private static float _baseStaminaRegen;
        private static float _baseMaxPlaceDistance;

        internal static void Init()
        {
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
            if (!_playerBaselineCaptured)
            {
                _baseAutoPickupRange = player.m_autoPickupRange;
                _baseStaminaRegen = player.m_staminaRegen;
                _baseMaxPlaceDistance = player.m_maxPlaceDistance;
                _playerBaselineCaptured = true;
            }
            // The upgrade tree's bonus counts for the local player only.
            var gain = player == Player.m_localPlayer ? UpgradeTree.Gain : default(UpgradeTree.Bonus);
            // For example a vanilla range of 2 with multiplier 1.5 and a bonus of 0.2 gives 2 *
            // 1.5 * 1.2 = 3.6.
            player.m_autoPickupRange = _baseAutoPickupRange * Plugin.AutoPickupRangeMultiplier.Value * (1f + gain.PickupRange);
            player.m_staminaRegen = _baseStaminaRegen * Plugin.StaminaRegenMultiplier.Value * (1f + gain.StaminaRegen);
            player.m_maxPlaceDistance = _baseMaxPlaceDistance * Plugin.BuildRangeMultiplier.Value * (1f + gain.BuildRange);
        }
    }
}
