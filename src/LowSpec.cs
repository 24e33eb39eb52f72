/*
 * Polls the lighter-graphics settings twice a second. While any of them asks for less, it lowers
 * Unity's quality settings and the game's grass clutter, starting from values captured just before
 * the first change. Wanted turns the preset and four per-area settings into one step per area.
 * Follow captures the base values once, folds the steps into a key and reapplies only when the key
 * changes, and Release puts every captured value back once all steps return to Keep. Two Harmony
 * postfixes drop the captured state whenever the game applies its own quality or clutter settings,
 * so the next tick captures those values afresh.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Lowers the game's shadow, detail, effect and grass qualities while the lighter
    // graphics preset, or any of its single settings, asks for it. The game's own values
    // are captured first and put back once nothing asks for less any more.
    [HarmonyPatch]
    internal static class LowSpec
    {
        /// <summary>
        /// These are the setting texts that are recognised, compared ignoring case; any other
        /// per-area text counts as the middle step.
        /// </summary>
        private const string Preset = "Preset";
        private const string Keep = "Keep";
        private const string Least = "Least";
        private const string Balanced = "Balanced";
        private const string LowEnd = "Low end";

        /// <summary>
        /// Unscaled time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// True while the QualitySettings base values are captured and may be overridden. It is
        /// cleared by Release and by the game applying its own quality.
        /// </summary>
        private static bool _held;
        private static float _baseShadowDistance;
        private static ShadowQuality _baseShadows;
        private static int _baseCascades;
        private static float _baseLodBias;
        private static int _baseMaxLod;
        private static int _baseParticleBudget;
        private static bool _baseSoftParticles;
        private static int _basePixelLights;

        /// <summary>
        /// The clutter instance the captured grass values came from; a different instance triggers
        /// a fresh capture.
        /// </summary>
        private static ClutterSystem _grassOwner;
        /// <summary>
        /// True while the grass has been lowered and so needs restoring.
        /// </summary>
        private static bool _grassBusy;
        private static float _baseGrassDistance;
        private static float _baseGrassAmount;

        /// <summary>
        /// Ordered steps; Most is the lowest picture the code sets.
        /// </summary>
        private enum Step
        {
            Keep = 0,
            Some = 1,
            Most = 2,
        }

        /// <summary>
        /// Only reads the settings and changes nothing.
        /// </summary>
        internal static bool Lighter
        {
            get
            {
                Step shadows, grass, detail, effects;
                return Wanted(out shadows, out grass, out detail, out effects);
            }
        }

        internal static void Tick()
        {
            // Unscaled time keeps the half-second polling going when the game's time scale is
            // paused or slowed.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            try { Follow(); }
            catch (Exception ex)
            {
                // A failure pauses polling for 30 seconds instead of logging every half second,
                // and values already changed stay as they are.
                _next = Time.unscaledTime + 30.0f;
                Plugin.Log.LogWarning(
                    "Lighter graphics could not be applied, so the game keeps its own picture: "
                    + ex.Message);
            }
        }

        private static void Follow()
        {
            Step shadows, grass, detail, effects;
            bool wanted = Wanted(out shadows, out grass, out detail, out effects);
            // The grass system is only used while a ZNetScene exists; otherwise grass counts as
            // not loaded.
            ClutterSystem clutter =
                ZNetScene.instance != null ? ClutterSystem.instance : null;

            if (!wanted)
            {
                // Release runs only when something was captured or lowered, so the game's values
                // are not rewritten for nothing.
                if (_held || _grassBusy) Release(clutter);
                return;
            }

            if (!_held)
            {
                // Capture must come before any Apply, since every step, Keep included, is computed
                // from the base values.
                Capture();
                _held = true;
                _appliedKey = int.MinValue;
            }

            // A new or vanished clutter instance gets its own grass values read and forces a
            // reapply.
            if (clutter != _grassOwner)
            {
                _grassOwner = clutter;
                if (clutter != null)
                {
                    _baseGrassDistance = clutter.m_distance;
                    _baseGrassAmount = clutter.m_amountScale;
                }
                _appliedKey = int.MinValue;
            }

            // Each step is 0 to 2, so packing them as base-5 digits keeps combinations distinct,
            // and the last digit records whether grass is loaded. For example, shadows Some, grass
            // Most, detail Keep and effects Some with grass loaded gives ((1*5+2)*5+0)*5+1 = 176,
            // then 176*5 + 1 = 881. int.MinValue never matches a real key, which forces the next
            // apply.
            int key = (((((int)shadows * 5 + (int)grass) * 5 + (int)detail) * 5 + (int)effects) * 5)
                + (clutter != null ? 1 : 0);
            if (key == _appliedKey) return;
            _appliedKey = key;

            // All four areas are applied together, Keep areas included, so an area that was
            // lowered and is now Keep goes back to its base value.
            ApplyShadows(shadows);
            ApplyDetail(detail);
            ApplyEffects(effects);
            ApplyGrass(clutter, grass);
            Told(shadows, grass, detail, effects, clutter);
        }

        private static void Capture()
        {
            _baseShadowDistance = QualitySettings.shadowDistance;
            _baseShadows = QualitySettings.shadows;
            _baseCascades = QualitySettings.shadowCascades;
            _baseLodBias = QualitySettings.lodBias;
            _baseMaxLod = QualitySettings.maximumLODLevel;
            _baseParticleBudget = QualitySettings.particleRaycastBudget;
            _baseSoftParticles = QualitySettings.softParticles;
            _basePixelLights = QualitySettings.pixelLightCount;
        }

        /// <summary>
        /// Grass is restored only on the same clutter instance it was captured from, and only when
        /// the rebuild flag can be set; otherwise it is left as the game has it.
        /// </summary>
        private static void Release(ClutterSystem clutter)
        {
            _held = false;
            _appliedKey = int.MinValue;
            QualitySettings.shadowDistance = _baseShadowDistance;
            QualitySettings.shadows = _baseShadows;
            QualitySettings.shadowCascades = _baseCascades;
            QualitySettings.lodBias = _baseLodBias;
            QualitySettings.maximumLODLevel = _baseMaxLod;
            QualitySettings.particleRaycastBudget = _baseParticleBudget;
            QualitySettings.softParticles = _baseSoftParticles;
            QualitySettings.pixelLightCount = _basePixelLights;
            if (clutter != null && clutter == _grassOwner && ForceRebuild != null)
            {
                clutter.m_distance = _baseGrassDistance;
                clutter.m_amountScale = _baseGrassAmount;
                Rebuild(clutter);
            }
            // Grass state is cleared in every case, so the next wanted tick reads the grass values
            // again.
            _grassBusy = false;
            _grassOwner = null;
        }

        private static void Told(
            Step shadows, Step grass, Step detail, Step effects, ClutterSystem clutter)
        {
            // Logged once per applied combination, with the values now in effect next to the
            // captured ones.
            Plugin.Log.LogInfo(
                "Lighter graphics: shadows " + Named(shadows)
                + ", grass " + Named(grass)
                + ", detail " + Named(detail)
                + ", effects " + Named(effects)
                + ". The game is now drawing with shadows "
                + QualitySettings.shadows
                + " out to "
                + Mathf.RoundToInt(QualitySettings.shadowDistance)
                + " m over "
                + QualitySettings.shadowCascades + " cascade(s), lod bias "
                + QualitySettings.lodBias.ToString("0.00")
                + ", lowest lod " + QualitySettings.maximumLODLevel
                + ", " + QualitySettings.pixelLightCount + " per pixel light(s)"
                + ", particle budget " + QualitySettings.particleRaycastBudget
                + ", soft particles " + QualitySettings.softParticles
                + ", grass " + (clutter != null
                    ? Mathf.RoundToInt(clutter.m_distance) + " m at "
                      + clutter.m_amountScale.ToString("0.00")
                    : "not loaded")
                + ". The game's own values were shadows " + _baseShadows
                + " out to " + Mathf.RoundToInt(_baseShadowDistance) + " m"
                + ", lod bias " + _baseLodBias.ToString("0.00")
                + ", lowest lod " + _baseMaxLod
                + ", " + _basePixelLights + " per pixel light(s).");
        }

        private static string Named(Step step)
        {
            switch (step)
            {
                case Step.Keep: return "left alone";
                case Step.Some: return "eased";
                default: return "least";
            }
        }

        private static void ApplyShadows(Step step)
        {
            switch (step)
            {
                case Step.Keep:
                    QualitySettings.shadowDistance = _baseShadowDistance;
                    QualitySettings.shadows = _baseShadows;
                    QualitySettings.shadowCascades = _baseCascades;
                    break;
                case Step.Some:
                    QualitySettings.shadows = _baseShadows;
                    // The eased step keeps the shadow type but caps distance at 60 m and cascades
                    // at 2, so a base of 150 m over 4 cascades becomes 60 m over 2. A base already
                    // lower stays as it is.
                    QualitySettings.shadowDistance = Mathf.Min(_baseShadowDistance, 60.0f);
                    QualitySettings.shadowCascades =
                        Mathf.Min(_baseCascades, 2);
                    break;
                default:
                    // The least step turns shadows off and caps the distance at 20 m with one
                    // cascade.
                    QualitySettings.shadows = ShadowQuality.Disable;
                    QualitySettings.shadowDistance = Mathf.Min(_baseShadowDistance, 20.0f);
                    QualitySettings.shadowCascades = Mathf.Min(_baseCascades, 1);
                    break;
            }
        }

        private static void ApplyDetail(Step step)
        {
            if (step == Step.Keep)
            {
                QualitySettings.lodBias = _baseLodBias;
                QualitySettings.maximumLODLevel = _baseMaxLod;
                return;
            }
            // Lod bias is scaled by 0.65 or 0.40 with a floor of 0.15. A base of 2.0 gives 1.3 or
            // 0.8, while a base of 0.3 at the least step gives 0.12, raised to 0.15.
            float scale = step == Step.Some ? 0.65f : 0.40f;
            QualitySettings.lodBias = Mathf.Max(0.15f, _baseLodBias * scale);
            // The least step raises maximumLODLevel to at least 1, so level 0 meshes are no longer
            // used; a higher base value is kept.
            QualitySettings.maximumLODLevel =
                Mathf.Max(_baseMaxLod, step == Step.Some ? 0 : 1);
        }

        // Capped downwards, never above what the player set themselves.
        private static void ApplyEffects(Step step)
        {
            if (step == Step.Keep)
            {
                QualitySettings.particleRaycastBudget = _baseParticleBudget;
                QualitySettings.softParticles = _baseSoftParticles;
                QualitySettings.pixelLightCount = _basePixelLights;
                return;
            }
            // Soft particles are off at both lowered steps.
            QualitySettings.softParticles = false;
            if (step == Step.Some)
            {
                // With a base budget of 256 and 4 pixel lights, the eased step gives 64 and 2 and
                // the least step gives 16 and 1. Pixel lights are held at 1 or more.
                QualitySettings.particleRaycastBudget =
                    Mathf.Min(_baseParticleBudget, 64);
                QualitySettings.pixelLightCount = Mathf.Max(1,
                    Mathf.Min(_basePixelLights, 2));
            }
            else
            {
                QualitySettings.particleRaycastBudget =
                    Mathf.Min(_baseParticleBudget, 16);
                QualitySettings.pixelLightCount = Mathf.Max(1,
                    Mathf.Min(_basePixelLights, 1));
            }
        }

        // The grass is only touched when the clutter can be told to rebuild itself.
        private static void ApplyGrass(ClutterSystem clutter, Step step)
        {
            // Both a loaded clutter and the rebuild reference are needed; without either, the
            // grass is not touched and _grassBusy is unchanged.
            if (clutter == null || ForceRebuild == null) return;
            switch (step)
            {
                case Step.Keep:
                    clutter.m_distance = _baseGrassDistance;
                    clutter.m_amountScale = _baseGrassAmount;
                    break;
                case Step.Some:
                    // The eased step halves the amount and caps distance at 40 m; the least step
                    // sets the amount to zero within 12 m.
                    clutter.m_distance = Mathf.Min(_baseGrassDistance, 40.0f);
                    clutter.m_amountScale = _baseGrassAmount * 0.5f;
                    break;
                default:
                    clutter.m_distance = Mathf.Min(_baseGrassDistance, 12.0f);
                    clutter.m_amountScale = 0.0f;
                    break;
            }
            Rebuild(clutter);
            // Records whether anything other than the base grass values is now in place, which
            // decides whether Follow calls Release later.
            _grassBusy = step != Step.Keep;
        }

        private static void Rebuild(ClutterSystem clutter)
        {
            // Sets the private flag through the field reference, and does nothing when the
            // reference is null.
            if (ForceRebuild != null) ForceRebuild(clutter) = true;
        }

        private static bool Wanted(
            out Step shadows, out Step grass, out Step detail, out Step effects)
        {
            // Effects follow the preset only at Low end, so Balanced leaves effects at Keep unless
            // their own setting asks otherwise.
            Step preset = PresetStep();
            shadows = Pick(Plugin.LighterShadows, preset);
            grass = Pick(Plugin.LighterGrass, preset);
            detail = Pick(Plugin.LighterDetail, preset);
            effects = Pick(
                Plugin.LighterEffects, preset == Step.Most ? Step.Most : Step.Keep);
            return shadows != Step.Keep || grass != Step.Keep || detail != Step.Keep
                || effects != Step.Keep;
        }

        private static Step PresetStep()
        {
            // A missing config entry, and any text other than Balanced or Low end, mean Keep.
            string preset = Plugin.LighterGraphics != null ? Plugin.LighterGraphics.Value : null;
            if (string.Equals(preset, Balanced, StringComparison.OrdinalIgnoreCase))
                return Step.Some;
            if (string.Equals(preset, LowEnd, StringComparison.OrdinalIgnoreCase))
                return Step.Most;
            return Step.Keep;
        }

        private static Step Pick(ConfigEntry<string> setting, Step preset)
        {
            // A missing entry, an empty value or Preset all defer to the preset's step. Keep and
            // Least map directly, and any other text, Balanced included, gives the middle step.
            string value = setting != null ? setting.Value : Preset;
            if (string.IsNullOrEmpty(value)
                || string.Equals(value, Preset, StringComparison.OrdinalIgnoreCase))
                return preset;
            if (string.Equals(value, Keep, StringComparison.OrdinalIgnoreCase))
                return Step.Keep;
            if (string.Equals(value, Least, StringComparison.OrdinalIgnoreCase))
                return Step.Most;
            return Step.Some;
        }

        // The game writes the quality settings again whenever the player applies them, so
        // its values are captured afresh on the next tick.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
        private static void AfterGameQuality()
        {
            // Clearing _held without calling Release leaves the game's freshly applied values in
            // place to be captured on the next tick, and setting _next to 0 makes that tick
            // immediate.
            _held = false;
            _appliedKey = int.MinValue;
            _next = 0.0f;
        }

        // ClutterSystem.ApplySettings writes the grass values again, so they are captured
        // afresh on the next tick.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ClutterSystem), "ApplySettings")]
        private static void AfterGameClutter()
        {
            // Forgetting the owner makes Follow read the rewritten grass values as the new base.
            _grassOwner = null;
            _grassBusy = false;
            _appliedKey = int.MinValue;
            _next = 0.0f;
        }

        /// <summary>
        /// When this reference is null, grass is neither lowered nor restored.
        /// </summary>
        private static readonly AccessTools.FieldRef<ClutterSystem, bool> ForceRebuild =
            SafeAccess.FieldRef<ClutterSystem, bool>("m_forceRebuild");

        // The last combination applied, so the work is done once a change.
        private static int _appliedKey = int.MinValue;
    }
}
