/*
 * Eases a colour grade and vignette onto the camera's post-processing profile as blend or depth
 * rises, and puts the game's settings back when both fall to zero. The first active call records
 * the profile's grading and vignette settings and their enabled flags. Each later call builds from
 * that record rather than from the live profile, so repeated calls don't stack. Restore writes the
 * record back and clears the hold, so the next dive records afresh. Any exception turns the grade
 * off for the rest of the session.
 */
using UnityEngine;
using UnityEngine.PostProcessing;

namespace CysaRa.Content
{
    // A slight underwater colour grade over the landscape that is already rendered, applied
    // through the camera's own post-processing profile.
    internal static class UnderwaterGrade
    {
        // Mostly contrast, with a small vignette.
        internal const float Contrast = 1.12f;
        internal const float Saturation = 0.9f;
        internal const float Temperature = -6f;
        internal const float Exposure = 0f;
        internal const float Vignette = 0.3f;

        // Whatever the game had set, given back.
        private static bool _held;
        /// <summary>
        /// Set on the first failure and never cleared here, so from then on Apply returns at once.
        /// </summary>
        private static bool _broken;
        private static ColorGradingModel.Settings _grading;
        private static VignetteModel.Settings _vignette;
        private static bool _gradingOn;
        private static bool _vignetteOn;

        // What the sea adds on top of those at full depth.
        internal const float DepthTemperature = -10f;
        internal const float DepthExposure = -0.6f;
        internal const float DepthVignette = 0.25f;

        private static PostProcessingProfile Profile()
        {
            // With no camera effects or no behaviour the profile is null, and Apply skips that
            // call without touching any state.
            CameraEffects effects = CameraEffects.instance;
            if (effects == null)
            {
                return null;
            }

            PostProcessingBehaviour behaviour = effects.GetComponent<PostProcessingBehaviour>();
            return behaviour != null ? behaviour.profile : null;
        }

        internal static void Apply(float blend)
        {
            // Blend-only form: a depth of 0 adds no depth shift.
            Apply(blend, 0f);
        }

        internal static void Apply(float blend, float depth)
        {
            if (_broken)
            {
                return;
            }

            try
            {
                PostProcessingProfile profile = Profile();
                if (profile == null)
                {
                    return;
                }

                // Only depth is clamped; blend is used as given.
                depth = Mathf.Clamp01(depth);

                // The stronger of the two sets the overall strength, so blend 0 with depth 0.5
                // still grades at 0.5.
                float use = Mathf.Max(blend, depth);

                // At near-zero strength the game's settings are handed back instead of applying a
                // faint grade.
                if (use <= 0.001f)
                {
                    Restore(profile);
                    return;
                }

                // Recorded once per hold, so values written by earlier calls are never taken for
                // the game's own.
                if (!_held)
                {
                    _grading = profile.colorGrading.settings;
                    _gradingOn = profile.colorGrading.enabled;
                    _vignette = profile.vignette.settings;
                    _vignetteOn = profile.vignette.enabled;
                    _held = true;
                }

                ColorGradingModel.Settings g = _grading;
                g.basic.contrast = Mathf.Lerp(_grading.basic.contrast, _grading.basic.contrast * Contrast, use);
                // Depth alone also pulls saturation down toward 0.75 of itself; a base of 1 at
                // full blend and full depth gives 0.9 × 0.75 = 0.675.
                g.basic.saturation = Mathf.Lerp(_grading.basic.saturation, _grading.basic.saturation * Saturation, use) * Mathf.Lerp(1f, 0.75f, depth);
                // Blend and depth shifts add separately: at full strength of both, temperature
                // drops by 6 + 10 = 16 and exposure by 0.6.
                g.basic.temperature = _grading.basic.temperature + (Temperature * blend) + (DepthTemperature * depth);
                g.basic.postExposure = _grading.basic.postExposure + (Exposure * blend) + (DepthExposure * depth);
                profile.colorGrading.settings = g;
                profile.colorGrading.enabled = true;

                VignetteModel.Settings v = _vignette;
                v.color = Color.black;
                // Starts from the game's intensity only if its vignette was on, otherwise from 0,
                // and moves toward 0.3 plus up to 0.25 with depth.
                v.intensity = Mathf.Lerp(_vignetteOn ? _vignette.intensity : 0f, Vignette + DepthVignette * depth, use);
                v.smoothness = 0.45f;
                profile.vignette.settings = v;
                profile.vignette.enabled = true;
            }
            catch (System.Exception ex)
            {
                _broken = true;
                Plugin.Log.LogWarning("The underwater colour grade is off for this session: " + ex.Message);
            }
        }

        private static void Restore(PostProcessingProfile profile)
        {
            // Without a hold there is nothing to give back, so a shallow frame before any dive
            // leaves the profile alone.
            if (!_held)
            {
                return;
            }

            profile.colorGrading.settings = _grading;
            profile.colorGrading.enabled = _gradingOn;
            profile.vignette.settings = _vignette;
            profile.vignette.enabled = _vignetteOn;
            _held = false;
        }
    }
}
