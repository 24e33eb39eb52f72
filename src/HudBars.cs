using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The player's health, stamina and eitr bars stop growing at a length the player can set, instead of growing for as
    /// long as the number behind them keeps going up.
    /// </summary>
    [HarmonyPatch]
    internal static class HudBars
    {
        // Used when no length is configured.
        private const float Fallback = 400f;

        private static float Longest
        {
            get
            {
                // Configured lengths are clamped to 128..2000, so 50 becomes 128 and 5000 becomes
                // 2000.
                return Plugin.HudBarLongest == null ? Fallback : Mathf.Clamp(Plugin.HudBarLongest.Value, 128f, 2000f);
            }
        }

        private static float Fit(float size)
        {
            float longest = Longest;
            // Only shortens: a bar shorter than the cap keeps its own size.
            return size > longest ? longest : size;
        }

        /// <summary>The health bar stops growing at the configured length.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "SetHealthBarSize")]
        private static void HealthBarStops(ref float size)
        {
            size = Fit(size);
        }

        /// <summary>The stamina bar stops growing at the configured length.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "SetStaminaBarSize")]
        private static void StaminaBarStops(ref float size)
        {
            size = Fit(size);
        }

        /// <summary>The eitr bar stops growing at the configured length.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "SetEitrBarSize")]
        private static void EitrBarStops(ref float size)
        {
            size = Fit(size);
        }

        /// <summary>
        /// The food bar follows the health bar's length, so it is shrunk by the same factor the health bar is shortened
        /// by, to stay underneath it at the configured length.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        private static void FoodBarFollowsHealthBar(Hud __instance, Player player)
        {
            if (__instance == null || player == null)
            {
                return;
            }

            // Same scale as the health bar length: 32 units per 25 health, rounded up. 150 health
            // gives 192.
            float uncapped = Mathf.Ceil(player.GetMaxHealth() / 25f * 32f);
            float longest = Longest;
            // Returns when the health bar is not capped, leaving the food bar as the game set it;
            // the zero check also keeps the division below away from zero.
            if (uncapped <= longest || uncapped <= 0f)
            {
                return;
            }

            // E.g. 500 health gives 640 uncapped; with a 400 cap the ratio is 0.625 and 100 base
            // food HP becomes 128 × 0.625 = 80.
            float ratio = longest / uncapped;
            Shrink(__instance.m_foodBarRoot, longest);
            Shrink(__instance.m_foodBaseBar, player.GetBaseFoodHP() / 25f * 32f * ratio);
        }

        private static void Shrink(RectTransform bar, float size)
        {
            if (bar != null)
            {
                bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            }
        }
    }
}
