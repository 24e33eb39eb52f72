using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Exploration skill. It is raised by uncovering new ground on the map. It gives a little extra walking
    /// speed, a wider map reveal radius and, when Sight is on, a reveal distance that follows the light, weather,
    /// height and trees around the player.
    /// </summary>
    [HarmonyPatch]
    internal static class ExplorationSkill
    {
        /// <summary>
        /// Whether the skill is on at all. It also needs the skills pack switch for Exploration, so
        /// both must be on before any experience or bonus is given.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Whether the map reveal distance also follows the light, weather, height and trees around the player.
        /// Separate from the switch that enables the skill itself.
        /// </summary>
        internal static Synced<bool> Sight;

        internal static bool On { get { return Enabled != null && Enabled.Value && SkillsPack.IsOn(SkillsPack.Exploration); } }
        private static bool SightOn { get { return Sight != null && Sight.Value; } }

        /// <summary>The extra reveal radius at full skill, as a fraction.</summary>
        private const float RadiusAt100 = 0.5f;

        /// <summary>The extra walking speed at full skill, as a fraction.</summary>
        private const float SpeedAt100 = 0.08f;

        /// <summary>Newly uncovered map pixels per point of skill experience.</summary>
        private const float PixelsPerXp = 150f;

        /// <summary>
        /// How deep inside Minimap.UpdateExplore the game is. Pixels are only counted while this is
        /// above zero, so uncovering done by any other caller earns nothing.
        /// </summary>
        private static int _counting;
        /// <summary>
        /// Newly uncovered pixels counted during the current UpdateExplore pass, turned into
        /// experience when the outermost pass ends.
        /// </summary>
        private static int _newPixels;

        internal static float RadiusBonus()
        {
            // With the skill off the radius is left exactly as the game has it.
            if (!On) { return 0f; }
            return RadiusAt100 * SkillTuning.Of(SkillTuning.Exploration, SkillTuning.ExplorationSight) * SkillsPack.Factor(SkillsPack.Exploration);
        }

        /// <summary>
        /// How far the map uncovers around the player, as a factor: shorter at night, in fog, in rain and among
        /// trees, further when standing high above the water. 1 when Sight is off.
        /// </summary>
        internal static float SightFactor(Player player)
        {
            if (!SightOn || player == null) { return 1f; }
            var factor = 1f;
            if (EnvMan.instance != null)
            {
                if (!EnvMan.IsDaylight()) { factor *= 0.7f; }
                var environment = EnvMan.instance.GetCurrentEnvironment();
                if (environment != null)
                {
                    // At night the thicker of the day and night fog counts. By day only the day
                    // fog does.
                    var fog = Mathf.Max(environment.m_fogDensityDay, EnvMan.IsDaylight() ? 0f : environment.m_fogDensityNight);
                    // Fog at or below 0.01 costs nothing, and each 0.01 above that takes off 15%,
                    // down to a floor of 0.6. For example, fog 0.03 gives 1 - 0.02 * 15 = 0.7.
                    factor *= Mathf.Clamp(1f - (fog - 0.01f) * 15f, 0.6f, 1f);
                    if (environment.m_isWet) { factor *= 0.85f; }
                }
            }
            // Height above the water. When there is no zone system, a water level of 30 is used
            // instead.
            var height = player.transform.position.y - (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            // Up to half again as far, reached at 300 m above the water. 150 m above gives 1.25.
            // Below the water the clamp keeps it at 1.
            factor *= 1f + Mathf.Clamp01(height / 300f) * 0.5f;
            // Trees only shorten the view on foot. Aboard a ship the forest test is skipped.
            if (player.GetControlledShip() == null && WorldGenerator.InForest(player.transform.position)) { factor *= 0.7f; }
            // Night, fog, rain and forest together could push the factor very low, so the result
            // is held between 0.4 and 2.
            factor = Mathf.Clamp(factor, 0.4f, 2f);
            // Logged only when the factor moves by more than 0.25 from the last logged value, so
            // it is not written every frame. The first call always logs, because the last value
            // starts at -1.
            if (Mathf.Abs(factor - _lastSight) > 0.25f)
            {
                _lastSight = factor;
                Plugin.Log.LogDebug("Exploration sight: the map now uncovers at " + factor.ToString("0.00") + " times the distance for the light, weather, height and trees around you.");
            }
            return factor;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        private static void CountIn()
        {
            _counting++;
        }

        /// <summary>
        /// A finalizer rather than a postfix, so the depth count is lowered even when UpdateExplore
        /// throws. Otherwise counting would stay on for good. The exception is returned unchanged,
        /// so it still propagates.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        private static Exception CountOut(Exception __exception)
        {
            // Kept from going below zero in case a finalizer runs without its matching prefix.
            _counting = Mathf.Max(0, _counting - 1);
            if (_counting == 0 && _newPixels > 0)
            {
                // At most 2 experience per pass, however much is uncovered at once. For example,
                // 450 pixels gives 3, which is capped to 2. The count is cleared even when the
                // skill is off, so pixels never pile up for later.
                var experience = Mathf.Min(2f, _newPixels / PixelsPerXp);
                _newPixels = 0;
                if (On) { SkillsPack.Raise(SkillsPack.Exploration, experience); }
            }
            return __exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) })]
        private static void NewGround(bool __result)
        {
            // Only a true result, meaning the pixel was not uncovered before, counts toward
            // experience.
            if (__result && _counting > 0) { _newPixels++; }
        }

        // Extra walking speed for the local player, on land, upright and not attacking.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static void Wanderlust(SEMan __instance, ref float speed)
        {
            // If the owner field could not be found, SemanOwner is null and the bonus is simply
            // not given.
            if (!On || SemanOwner == null || __instance == null) { return; }
            var h = SemanOwner(__instance);
            // Compared as Unity objects, so a destroyed player counts as not equal.
            if (h == null || (UnityEngine.Object)h != (UnityEngine.Object)Player.m_localPlayer || h.IsSwimming() || h.IsCrouching() || h.InAttack()) { return; }
            speed *= 1f + SpeedAt100 * SkillTuning.Of(SkillTuning.Exploration, SkillTuning.ExplorationSpeed) * SkillsPack.Factor(SkillsPack.Exploration);
        }

        /// <summary>
        /// Reads SEMan's private owner field. It is null if the field could not be found.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");
        private static float _lastSight = -1f;
    }
}
