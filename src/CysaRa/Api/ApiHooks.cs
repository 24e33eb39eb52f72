/*
 * Harmony patches tie game events to the API: the local player's spawn raises ready, game start
 * starts saga listening, network shutdown raises left, a save raises saving, and every character
 * death goes to the saga check. The targeting postfixes can turn an allowed hit into a refused one
 * but never the reverse, and they do no work while ApiMark.Live is not positive. Area strikes
 * share the static _striking field. The Aoe.OnHit prefix sets it, the Character.Damage prefix
 * reads it during the hit, and the finalizer puts back the value saved in Harmony's __state.
 */
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Api
{
    // The API's project-wide hooks: the local player's lifecycle across world
    // entries, saga kills checked on every death, marked projectiles and areas
    // kept off those their caster may not hit, and a marked area's tag stamped
    // onto the hit before its damage.
    [HarmonyPatch]
    internal static class ApiHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            // OnSpawned fires for every player, so the check on m_localPlayer stops remote players
            // from raising ready.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                MidgardApi.RaiseReady(__instance);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        private static void Started()
        {
            SagaApi.Listen();
        }

        /// <summary>
        /// As a prefix, leave listeners run before ZNet tears the session down.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Leaving()
        {
            MidgardApi.RaiseLeft();
        }

        /// <summary>
        /// As a prefix, listeners get the player before Save writes anything.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Save")]
        private static void Saving(Player __instance)
        {
            PlayerDataApi.RaiseSaving(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Died(Character __instance)
        {
            SagaApi.Died(__instance);
        }

        // A marked projectile hits only the characters its caster may hit.
        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static void Spare(Projectile __instance, IDestructible destr, ref bool __result)
        {
            // A result the game already refused stays refused, and unmarked projectiles cost only
            // these checks.
            if (!__result || ApiMark.Live <= 0 || __instance == null)
            {
                return;
            }

            ApiMark mark = __instance.GetComponent<ApiMark>();
            if (mark == null)
            {
                return;
            }

            // A character target's result is replaced by the caster rule. Any other destructible
            // keeps the game's answer.
            Character character = destr as Character;
            if (character != null)
            {
                __result = PowerApi.CanHit(mark.Caster, character, mark.HitPlayers);
                return;
            }

            // A marked projectile without an area does no damage to building pieces.
            if (destr is WearNTear && __instance.m_aoe <= 0f)
            {
                // The piece stays a valid target, but every damage type on this projectile is
                // zeroed before it lands.
                __instance.m_damage = default(HitData.DamageTypes);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Aoe), "ShouldHit")]
        private static void SpareArea(Aoe __instance, Collider collider, ref bool __result)
        {
            if (!__result || ApiMark.Live <= 0 || __instance == null || collider == null)
            {
                return;
            }

            ApiMark mark = __instance.GetComponent<ApiMark>();
            if (mark == null)
            {
                return;
            }

            // The collider is first resolved to its hit object, because the collider itself may
            // not carry the Character.
            GameObject owner = Projectile.FindHitObject(collider);
            Character character = owner != null ? owner.GetComponent<Character>() : null;
            if (character != null)
            {
                __result = PowerApi.CanHit(mark.Caster, character, mark.HitPlayers);
            }
        }

        /// <summary>
        /// The mark of the Aoe whose OnHit is running now, or null. It is set and restored only by
        /// the OnHit prefix and finalizer.
        /// </summary>
        private static ApiMark _striking;

        [HarmonyPrefix, HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void AreaStrikes(Aoe __instance, out ApiMark __state)
        {
            // The outer value is saved so that a nested OnHit, or one that throws, hands back what
            // was there before.
            __state = _striking;
            if (ApiMark.Live > 0 && __instance != null)
            {
                _striking = __instance.GetComponent<ApiMark>();
            }
        }

        /// <summary>
        /// A finalizer runs even when OnHit throws, so _striking never outlives the hit that set
        /// it.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void AreaStruck(ApiMark __state)
        {
            _striking = __state;
        }

        // Writes only what the strike set, so unmarked Aoe hits are untouched.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage"), HarmonyPriority(800)]
        private static void Tag(HitData hit)
        {
            ApiMark mark = _striking;
            if (mark == null || hit == null)
            {
                return;
            }

            // Skill and stagger are always overwritten. The status hash is written only when the
            // mark has one, so a hit's own status survives a mark without one.
            hit.m_skill = mark.Skill;
            hit.m_staggerMultiplier = mark.Stagger;
            if (mark.Status != 0)
            {
                hit.m_statusEffectHash = mark.Status;
            }
        }
    }
}
