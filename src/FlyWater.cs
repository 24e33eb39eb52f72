using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps the view clear under water while the local player is
    /// flying in debug mode.
    /// </summary>
    internal static class FlyWater
    {
        /// <summary>The player's own switch for it.</summary>
        internal static PlayerOption<bool> Setting;

        /// <summary>The densest fog allowed under water while flying.</summary>
        private const float ClearFog = 0.002f;

        /// <summary>
        /// True only for a living local player in debug fly mode with the option on; a missing
        /// setting counts as off.
        /// </summary>
        internal static bool Active()
        {
            Player p = Player.m_localPlayer;
            return Setting != null && Setting.Value
                && p != null && !p.IsDead() && p.InDebugFlyMode();
        }

        /// <summary>
        /// Thins the fog once the camera is below the water surface.
        /// </summary>
        internal static void ApplyFog()
        {
            if (!Active()) return;

            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            Vector3 cameraAt = cam.transform.position;
            // The 0.05 margin keeps the fog normal when the camera sits right at the surface; only
            // a camera clearly below it counts as under water.
            if (cameraAt.y
                >= Floating.GetLiquidLevel(cameraAt, 1f, LiquidType.Water) - 0.05f)
                return;

            // Min only ever thins the fog, so fog already lighter than ClearFog stays as it is.
            RenderSettings.fogDensity
                = Mathf.Min(RenderSettings.fogDensity, ClearFog);
        }
    }
}
