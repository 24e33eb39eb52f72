/*
 * Eases the fog, ambient light and sun towards teal through a late postfix on EnvMan.SetEnv, so it
 * edits the render settings the game has just set. Each call turns the camera's distance from the
 * nearest underwater mark into a target strength with Target, then moves the shared _blend towards
 * it at a capped rate. The same blend drives UnderwaterAmbience and UnderwaterGrade, and both are
 * zeroed as soon as the camera leaves the water.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The underwater light: while the camera is below the surface and near the underwater area, the fog, the
    // ambient light and the sun are eased towards a clear teal.
    [HarmonyPatch]
    internal static class UnderwaterLight
    {
        internal const float ClearDensity = 0.034f;

        internal const float SunUnder = 0.75f;

        // Full strength up to this distance from the nearest underwater mark, none at all from the fade distance.
        internal const float Full = 45f;

        internal const float Fade = 90f;

        internal const float EaseRate = 0.6f;

        internal static readonly Color Teal = new Color(0.06f, 0.25f, 0.27f, 1f);

        internal static readonly Color AmbientTeal = new Color(0.11f, 0.27f, 0.26f, 1f);

        private static readonly int AmbientColour = Shader.PropertyToID("_AmbientColor");

        private static float _blend;

        private static float _last;

        internal static float Blend
        {
            get
            {
                return _blend;
            }
        }

        internal static float Target(float distance)
        {
            if (distance <= Full)
            {
                return 1f;
            }
            if (distance >= Fade)
            {
                return 0f;
            }
            // Linear between the two distances; the divisor Full equals Fade minus Full here, so
            // 67.5 gives 1 - 22.5 / 45 = 0.5.
            return 1f - (distance - Full) / Full;
        }

        // Halfway between the game's ambient light and the teal, at the given strength.
        internal static Color Lift(Color ambient, float blend)
        {
            // At full strength an ambient red of 0.31 becomes 0.31 * 0.5 + 0.11 * 0.5 = 0.21;
            // alpha stays the game's.
            Color half = new Color(ambient.r * 0.5f + AmbientTeal.r * 0.5f, ambient.g * 0.5f + AmbientTeal.g * 0.5f, ambient.b * 0.5f + AmbientTeal.b * 0.5f, ambient.a);
            return Color.Lerp(ambient, half, Mathf.Clamp01(blend));
        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.LowerThanNormal)]
        private static void CalmTeal()
        {
            Player player = Player.m_localPlayer;
            bool under = Diving.CameraUnder && player != null && !player.IsDead();
            bool on = under && Underwater.On;
            float target = 0f;
            if (on)
            {
                Camera camera = Utils.GetMainCamera();
                target = Target(UnderwaterMark.Nearest(camera != null ? camera.transform.position : player.transform.position));
            }
            float now = Time.unscaledTime;
            // Capped at a quarter second so a hitch or pause cannot jump the blend; at 0.6 per
            // second a full rise from 0 to 1 takes about 1.7 seconds.
            float step = Mathf.Clamp(now - _last, 0f, 0.25f);
            // Stored before the early return so the next call measures only the time since this
            // one.
            _last = now;
            if (!under)
            {
                // Leaving the water drops the blend at once rather than easing it out.
                _blend = 0f;
                UnderwaterAmbience.Tick(0f, null);
                UnderwaterGrade.Apply(0f, 0f);
                return;
            }
            _blend = Mathf.MoveTowards(_blend, target, step * EaseRate);
            UnderwaterAmbience.Tick(_blend, Utils.GetMainCamera());
            UnderwaterGrade.Apply(_blend, Diving.Depth01);
            // Below this the changes would not show, so the game's settings are left untouched.
            if (_blend <= 0.001f)
            {
                return;
            }
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, Teal, _blend);
            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, ClearDensity, _blend);
            RenderSettings.ambientLight = Lift(RenderSettings.ambientLight, _blend);
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun != null)
            {
                sun.intensity *= Mathf.Lerp(1f, SunUnder, _blend);
                sun.color = Color.Lerp(sun.color, new Color(0.55f, 0.85f, 0.88f, 1f), _blend);
            }
            // Shaders that read _AmbientColor would otherwise keep the game's ambient rather than
            // the lifted one.
            Shader.SetGlobalColor(AmbientColour, RenderSettings.ambientLight);
        }
    }
}
