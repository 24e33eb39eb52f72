using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The game methods this mod patches for a ship's health, in one place.
    /// </summary>
    [HarmonyPatch]
    internal static class ShipHullPatches
    {
        private static bool _failed;

        /// <summary>
        /// A ship lasts longer: a hit on a ship's hull is divided by the hull's toughness on the way in,
        /// and one kind of ownerless hit is cut further while the ship is not hostile.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void Toughness(WearNTear __instance, HitData hit)
        {
            if (hit == null || __instance == null || !__instance.TryGetComponent(out Ship ship))
            {
                return;
            }

            // Every hit on a ship is scaled by this. A toughness of 2 halves every kind of damage.
            float times = 1f / ShipHull.Tough;

            // The cut applies only when all four hold: ownerless, of turret type, with the
            // crossbow skill, and against a ship that is not hostile. It stacks with the
            // toughness, so with a toughness of 2 such a hit lands at 0.15 of its size.
            if (LivingWater.On && hit.m_hitType == HitData.HitType.Turret
                && hit.m_attacker.IsNone() && hit.m_skill == Skills.SkillType.Crossbows
                && !SeaRaider.IsHostile(ship))
            {
                times *= 0.3f;
            }

            // Skips the scaling when nothing would change, for example when the toughness is 1 and
            // the extra cut does not apply.
            if (!Mathf.Approximately(times, 1f))
            {
                hit.m_damage.Modify(times);
            }
        }

        /// <summary>
        /// Fits the hull's damage looks to a ship when it wakes, once per ship, and not on a headless
        /// server.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ship), "Awake")]
        private static void FitLooks(Ship __instance)
        {
            try
            {
                // The check for an existing component keeps a second Awake from adding the looks
                // twice. A headless server has nothing to draw them on.
                if (__instance == null || GUIManager.IsHeadless()
                    || __instance.GetComponent<ShipHullLooks>() != null)
                {
                    return;
                }

                __instance.gameObject.AddComponent<ShipHullLooks>().Setup(__instance);
            }
            catch (System.Exception ex)
            {
                Tell(ex);
            }
        }

        /// <summary>
        /// The ship's health bar ticks on the HUD's own Update.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void Bar(Hud __instance)
        {
            ShipHullBar.Tick(__instance);
        }

        private static void Tell(System.Exception ex)
        {
            // Only the first failure is logged, so a fault that affects every ship does not fill
            // the log.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("Ship damage looks could not fit themselves to a ship, so that ship looks "
                    + "as the game made it. " + ex);
            }
        }
    }
}
