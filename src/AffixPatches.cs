/*
 * Harmony patches on Character apply creature traits: a postfix on Awake rolls them, a postfix on
 * SetupMaxHealth raises Hardy health, a prefix on Damage reshapes each hit before the game applies
 * it, and a postfix on GetHoverName adds trait and kind names. The roll and Hardy patches skip
 * players and do nothing while Affixes.On is false. In Damage the attacker's boosts come first,
 * then reflection, then the victim's reductions, so a reflection is taken from the boosted but
 * unreduced hit.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The first four creature traits at work (HookGate hooks this in with Creature traits): Shielded takes about
    /// a third less from every blow, Hardy has three fifths more health, Enraged hits half again as hard below half
    /// health, and Reflective sends a quarter of a player's blow back, never more than Affixes.ThornsCeiling. A new
    /// creature rolls its traits as it wakes, and a creature with traits is named by its first.
    /// </summary>
    [HarmonyPatch]
    internal static class AffixPatches
    {
        /// <summary>
        /// Each share is multiplied by Affixes.Scale; with Scale 1, Shielded multiplies a hit by
        /// 0.65, never below 0.05.
        /// </summary>
        internal const float ShieldedShare = 0.35f;
        internal const float HardyShare = 0.6f;
        internal const float EnragedShare = 0.5f;
        internal const float ReflectedShare = 0.25f;

        /// <summary>
        /// A failed roll is only logged, so the creature still finishes waking.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void RollOnWaking(Character __instance)
        {
            if (!Affixes.On || __instance == null || __instance.IsPlayer())
            {
                return;
            }
            try
            {
                Affixes.StarRoll(__instance, __instance.GetLevel());
            }
            catch (Exception e)
            {
                Plugin.Detail("Creature traits could not roll for a new creature: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        private static void Hardy(Character __instance)
        {
            if (!Affixes.On || __instance == null || __instance.IsPlayer() || !Affixes.Has(Affixes.Mask(__instance), Affix.Hardy))
            {
                return;
            }
            // With Scale 1, a body of 100 maximum health gets 160.
            __instance.SetMaxHealth(__instance.GetMaxHealth() * (1f + HardyShare * Affixes.Scale));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Blow(Character __instance, HitData hit)
        {
            if (!Affixes.On || __instance == null || hit == null)
            {
                return;
            }
            // A player counts as having no traits, so Reflective and Shielded never apply to a
            // player victim.
            int victim = __instance.IsPlayer() ? 0 : Affixes.Mask(__instance);
            Character attacker = hit.GetAttacker();
            int striker = attacker != null && !attacker.IsPlayer() ? Affixes.Mask(attacker) : 0;
            if (Affixes.Has(striker, Affix.Enraged) && attacker.GetHealthPercentage() < 0.5f)
            {
                hit.ApplyModifier(1f + EnragedShare * Affixes.Scale);
            }
            TraitPowers.Outgoing(attacker, hit, striker);
            BossAffixes.Outgoing(attacker, hit);
            if (Affixes.Has(victim, Affix.Reflective) && attacker != null && attacker.IsPlayer() && attacker != __instance)
            {
                // With Scale 1, a 100-damage blow sends back 25, cut to the ceiling for that
                // player.
                float back = Mathf.Min(hit.GetTotalDamage() * ReflectedShare * Affixes.Scale, Affixes.ThornsCeiling(attacker));
                // A reflection under half a point is not sent.
                if (back >= 0.5f)
                {
                    HitData reflected = new HitData();
                    reflected.m_damage.m_damage = back;
                    reflected.m_point = attacker.GetCenterPoint();
                    reflected.m_hitType = HitData.HitType.EnemyHit;
                    reflected.SetAttacker(__instance);
                    // The reflected hit comes back through this prefix with the player as victim,
                    // whose mask is 0, so it cannot reflect again.
                    attacker.Damage(reflected);
                }
            }
            if (Affixes.Has(victim, Affix.Shielded))
            {
                hit.ApplyModifier(Mathf.Max(0.05f, 1f - ShieldedShare * Affixes.Scale));
            }
            TraitPowers.Incoming(__instance, hit, victim);
            TraitPowers.Guarded(__instance, hit);
            BossAffixes.Incoming(__instance, hit);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static void Named(Character __instance, ref string __result)
        {
            Affix first = Affixes.Of(__instance);
            if (first != Affix.None)
            {
                __result = Affixes.NameOf(first) + " " + __result;
            }
            // The trait name is added first, so TraitKin.NameOf gets the name with the trait
            // already on it.
            __result = TraitKin.NameOf(TraitKin.KindOf(__instance), __result);
        }
    }
}
