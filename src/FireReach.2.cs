using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Fire warmth reaches further: each heat area's radius is scaled out from its own
    /// centre (1x default, up to 5x). The local player is checked a few times a second
    /// and, when inside a grown area, counts as being near a fire.
    /// </summary>
    [HarmonyPatch]
    internal static class FireReach
    {
        internal static Synced<float> Multiplier;

        private const float Every = 0.2f;

        private static float _next;
        private static bool _warm;

        internal static float Reach =>
            Multiplier == null ? 1f : Mathf.Clamp(Multiplier.Value, 1f, 5f);

        /// <summary>
        /// Whether a position is inside an area grown out from its centre.
        /// </summary>
        internal static bool Near(Vector3 at, Vector3 centre, float radius, float reach)
        {
            // A reach of 1 or less grows nothing, leaving the game's own check to decide.
            if (radius <= 0f || reach <= 1f) return false;
            var grown = radius * reach;
            // Squared distances avoid a square root; radius 3 at reach 2 covers 6 units, compared
            // as 36.
            return (at - centre).sqrMagnitude <= grown * grown;
        }

        private static bool Scan(Vector3 at, float reach)
        {
            foreach (var entry in EffectArea.Instances)
            {
                if (!(entry is EffectArea area) || area == null) continue;
                if ((area.m_type & EffectArea.Type.Heat) == 0 || !area.isActiveAndEnabled) continue;
                var scale = area.transform.lossyScale;
                // Radius times the largest absolute world-scale axis, so scaled or mirrored areas
                // grow from their real size.
                var radius = area.GetRadius() * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                if (Near(at, area.transform.position, radius, reach)) return true;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static void WarmFromFurther(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            var reach = Reach;
            if (reach <= 1f)
            {
                _warm = false;
                return;
            }
            // Scans at most every 0.2 seconds; between scans the last result is reused.
            if (Time.time >= _next)
            {
                _next = Time.time + Every;
                _warm = Scan(__instance.transform.position, reach);
            }
            // Runs before the game's status check so the near-fire flag is already set when it
            // reads it.
            if (_warm) __instance.OnNearFire(__instance.transform.position);
        }
    }
}
