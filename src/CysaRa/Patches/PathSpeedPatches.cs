using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Steps up the running and jogging speed on paved paths.
    //
    // Postfixes on the two speed factor getters multiply the factor the game reads.
    [HarmonyPatch]
    internal static class PathSpeedPatches
    {
        /// <summary>
        /// The cached answer is shared by both speed getters, which are called every frame.
        /// </summary>
        private static bool _onPath;
        private static float _nextCheck;
        private static Vector3 _lastPos;

        private static bool OnPath(Player player)
        {
            if (player == null)
            {
                return false;
            }

            var here = player.transform.position;
            // sqrMagnitude under 1 means less than one metre moved.
            if (Time.time < _nextCheck && (here - _lastPos).sqrMagnitude < 1f)
            {
                return _onPath;
            }

            // Checked at most every 0.2 seconds, unless the player has moved a metre since.
            _nextCheck = Time.time + 0.2f;
            _lastPos = here;

            var ground = player.GetLastGroundCollider();
            var heightmap = ground != null ? ground.GetComponent<Heightmap>() : null;
            if (heightmap == null)
            {
                _onPath = false;
                return false;
            }

            // A blue channel in the paint mask above 0.5 is counted as paved.
            _onPath = heightmap.GetPaintMask(here).b > 0.5f;
            return _onPath;
        }

        private static float PathBonus()
        {
            var path = Plugin.PathSpeedMultiplier.Value;
            // A multiplier of 1 or less turns the bonus off, so the path check is skipped.
            if (path <= 1f)
            {
                return 1f;
            }

            var player = Player.m_localPlayer;
            return player != null && OnPath(player) ? path : 1f;
        }

        // The path bonus wins; off the path the ground effects decide.
        private static float Bonus()
        {
            var path = PathBonus();
            // The two bonuses never stack: on a path at 1.5 the factor is 1.5 whatever the ground
            // effects give.
            return path > 1f ? path : GroundEffects.SpeedFactor();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static void FasterJogOnPath(ref float __result)
        {
            __result *= Bonus();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        private static void FasterRunOnPath(ref float __result)
        {
            __result *= Bonus();
        }
    }
}
