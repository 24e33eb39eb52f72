using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // A flashbang's hit deals nothing and spawns nothing; once it has really
    // landed, the flash goes off where it hit.
    [HarmonyPatch]
    internal static class FlashbangPatches
    {
        private static readonly AccessTools.FieldRef<Projectile, bool> DidHit =
            SafeAccess.FieldRef<Projectile, bool>("m_didHit");
        private static readonly AccessTools.FieldRef<Projectile, int> StatusEffectHash =
            SafeAccess.FieldRef<Projectile, int>("m_statusEffectHash");

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit)), HarmonyPrefix]
        private static void BeforeHit(Projectile __instance, out bool __state)
        {
            __state = false;
            if (DidHit == null || StatusEffectHash == null || !Flashbang.IsFlashbang(__instance))
            {
                return;
            }

            // True only when this call finds the projectile not yet hit, so the flash fires once
            // per projectile.
            __state = !DidHit(__instance);

            // No damage, no area, no push, nothing spawned, no status effect.
            __instance.m_damage = default;
            __instance.m_aoe = 0f;
            __instance.m_attackForce = 0f;
            __instance.m_spawnOnHit = null;
            __instance.m_spawnItem = null;
            StatusEffectHash(__instance) = 0;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit)), HarmonyPostfix]
        private static void AfterHit(Projectile __instance, Vector3 hitPoint, bool __state)
        {
            // Fires only if the game's OnHit marked the projectile as hit during this call.
            if (__state && DidHit != null && DidHit(__instance))
            {
                Flashbang.Landed(hitPoint);
            }
        }
    }
}
