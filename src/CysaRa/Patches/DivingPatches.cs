using HarmonyLib;
using CysaRa.Content;

namespace CysaRa.Patches
{
    /// <summary>
    /// Swimming under the surface: the dive's own swim, the swing that strikes under water, the
    /// camera that may follow the diver down and the fog it sees there.
    /// </summary>
    [HarmonyPatch]
    internal static class DivingPatches
    {
        /// <summary>
        /// Far below any water, so the camera is never lifted to the surface while it follows a diver.
        /// </summary>
        private const float NoWaterFloor = -10000f;

        /// <summary>
        /// The upward speed before the game's swim update, which the dive eases from afterwards.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void BeforeSwim(Character __instance, out float __state)
        {
            __state = Diving.BeforeSwim(__instance);
        }

        /// <summary>
        /// Runs before the swimming rules are lowered again, so the dive swims at the raised speed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        private static void AfterSwim(Character __instance, float __state, float dt)
        {
            Diving.AfterSwim(__instance, __state, dt);
        }

        /// <summary>Returning false keeps a bow from being drawn while the diver's head is under.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool BowUnder(Humanoid __instance)
        {
            return !Diving.BowBlocked(__instance);
        }

        /// <summary>Only an attack that really started thrusts or schedules a strike.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void AfterAttackStart(Humanoid __instance, bool __result)
        {
            if (__result)
            {
                Diving.AfterAttackStart(__instance);
            }
        }

        /// <summary>
        /// Returning false skips a second trigger of a swing whose strike has already landed.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static bool Trigger(Attack __instance)
        {
            Diving.Triggered(__instance);
            return Diving.LetTrigger(__instance);
        }

        /// <summary>Before the swing stops, while the game still counts it as in the attack.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
        private static void SwingStopping(Attack __instance)
        {
            Diving.SwingStopping(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static void CameraUnder(GameCamera __instance, out float __state)
        {
            __state = __instance.m_minWaterDistance;
            if (Diving.KeepCameraUnder())
            {
                __instance.m_minWaterDistance = NoWaterFloor;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static void CameraBack(GameCamera __instance, float __state)
        {
            // Put back after each update, so the camera keeps above the water once the dive ends.
            __instance.m_minWaterDistance = __state;
        }

        /// <summary>
        /// After the game has set this frame's environment, at normal priority, so the underwater
        /// light eases from the fog left here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
        private static void Fog()
        {
            Diving.ApplyFog();
            FlyWater.ApplyFog();
        }
    }
}
