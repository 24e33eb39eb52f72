/*
 * Links four skills from SkillsPack (Tenacity, Endurance, Vitality, Eitr) to the local player's
 * body. Each bonus is a constant times a SkillTuning.Of multiplier times that skill's
 * SkillsPack.Factor. The bonuses lower damage and stagger taken, add health, stamina and eitr to
 * the food totals, and speed up regeneration. Other patches raise the skills through use: damage
 * taken, stamina and eitr spent, healing received, and a small grant each minute. Every patch
 * returns early unless the character is Player.m_localPlayer.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class BodySkills
    {
        internal static Synced<bool> TenacityEnabled;
        internal static Synced<bool> EnduranceEnabled;
        internal static Synced<bool> VitalityEnabled;
        internal static Synced<bool> EitrEnabled;
        /// <summary>
        /// Reads SEMan's m_character to find whose status effects these are. It is null when the
        /// field was not found, and Local then reports false.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner = SafeAccess.FieldRef<SEMan, Character>("m_character");

        /// <summary>
        /// These values are bonuses at a Factor of 1 and a tuning of 1. They scale linearly with
        /// both.
        /// </summary>
        private const float ToughAt100 = 0.15f;
        private const float StaggerAt100 = 0.25f;
        private const float StaminaAt100 = 50f;
        private const float StaminaRegenAt100 = 0.25f;
        private const float HealthAt100 = 50f;
        private const float HealthRegenAt100 = 0.2f;
        /// <summary>
        /// Amounts spent or healed that make up one point of skill raise.
        /// </summary>
        private const float StaminaPerXp = 80f;
        private const float EitrAt100 = 40f;
        private const float EitrRegenAt100 = 0.25f;
        private const float EitrPerXp = 30f;
        private const float HealPerXp = 100f;
        private const float AliveEvery = 60f;
        private const float AliveXp = 0.1f;

        private static bool Local(SEMan seman)
        {
            return seman != null && SemanOwner != null && SemanOwner(seman) != null && SemanOwner(seman) == Player.m_localPlayer;
        }

        private static float Tough { get { return SkillsPack.Factor(SkillsPack.Tenacity); } }
        private static float Enduring { get { return SkillsPack.Factor(SkillsPack.Endurance); } }
        private static float Hale { get { return SkillsPack.Factor(SkillsPack.Vitality); } }
        private static float Wise { get { return SkillsPack.Factor(SkillsPack.Eitr); } }
        /// <summary>
        /// Time.time after which StillStanding may grant its next Vitality raise. It starts at 0,
        /// so the first eligible frame grants one.
        /// </summary>
        private static float _nextAlive;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void TakeItOnTheChin(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
            float skill = Tough;
            // Example: Factor 0.5 and tuning 1 give 0.15 × 0.5 = 0.075, so damage is multiplied by
            // 0.925. The reduction is capped at 0.5, so at most half the damage is removed.
            if (skill > 0f) hit.ApplyModifier(1f - Mathf.Min(0.5f, ToughAt100 * SkillTuning.Of(SkillTuning.Tenacity, SkillTuning.TenacityDamage) * skill));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void HardenedByHurt(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance != Player.m_localPlayer || !SkillsPack.IsOn(SkillsPack.Tenacity)) return;
            float total = hit.GetTotalDamage();
            // A 30-point hit raises Tenacity by 1.5. Hits of 40 or more are capped at 2, and
            // totals of 0.5 or less give nothing.
            if (total > 0.5f) SkillsPack.Raise(SkillsPack.Tenacity, Mathf.Min(2f, total / 20f));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyStagger")]
        private static void HarderToRock(SEMan __instance, ref float use)
        {
            if (!Local(__instance)) return;
            float skill = Tough;
            // Like damage, stagger is cut by at most half. Factor 1 and tuning 1 give use × 0.75.
            if (skill > 0f) use = use * (1f - Mathf.Min(0.5f, StaggerAt100 * SkillTuning.Of(SkillTuning.Tenacity, SkillTuning.TenacityStagger) * skill));
        }

        internal static void RescuedBlock()
        {
            // A flat raise of 1 per call, with no IsOn check.
            SkillsPack.Raise(SkillsPack.Tenacity, 1f);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static void DeeperReserves(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // The bonuses are added to the food totals with no IsOn check. Example: Factor 1 and
            // tuning 1 add 50 health, 50 stamina and 40 eitr.
            hp += HealthAt100 * SkillTuning.Of(SkillTuning.Vitality, SkillTuning.VitalityHealth) * Hale;
            stamina += StaminaAt100 * SkillTuning.Of(SkillTuning.Endurance, SkillTuning.EnduranceStamina) * Enduring;
            eitr += EitrAt100 * SkillTuning.Of(SkillTuning.Eitr, SkillTuning.EitrPool) * Wise;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        private static void SecondWind(SEMan __instance, ref float staminaMultiplier)
        {
            // Multiplies the existing multiplier. Factor 1 and tuning 1 give ×1.25, on top of any
            // other effects already applied.
            if (Local(__instance)) staminaMultiplier = staminaMultiplier * (1f + StaminaRegenAt100 * SkillTuning.Of(SkillTuning.Endurance, SkillTuning.EnduranceRegen) * Enduring);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
        private static void MendsFaster(SEMan __instance, ref float regenMultiplier)
        {
            if (Local(__instance)) regenMultiplier = regenMultiplier * (1f + HealthRegenAt100 * SkillTuning.Of(SkillTuning.Vitality, SkillTuning.VitalityRegen) * Hale);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
        private static void EitrFlowsBack(SEMan __instance, ref float eitrMultiplier)
        {
            if (Local(__instance)) eitrMultiplier = eitrMultiplier * (1f + EitrRegenAt100 * SkillTuning.Of(SkillTuning.Eitr, SkillTuning.EitrRegen) * Wise);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UseEitr")]
        private static void SpentEitr(Player __instance, float v)
        {
            // Spending 30 eitr raises Eitr by 1, so 15 spent gives 0.5.
            if (v > 0f && __instance != null && __instance == Player.m_localPlayer && SkillsPack.IsOn(SkillsPack.Eitr))
                SkillsPack.Raise(SkillsPack.Eitr, v / EitrPerXp);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static void SpentStamina(Player __instance, float v)
        {
            // Spending 80 stamina raises Endurance by 1.
            if (v > 0f && __instance != null && __instance == Player.m_localPlayer && SkillsPack.IsOn(SkillsPack.Endurance))
                SkillsPack.Raise(SkillsPack.Endurance, v / StaminaPerXp);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "RPC_Heal")]
        private static void Healed(Character __instance, float hp)
        {
            // Healing 50 gives 0.5. Any single heal of 100 or more is capped at 1.
            if (hp > 0f && __instance != null && __instance == Player.m_localPlayer && SkillsPack.IsOn(SkillsPack.Vitality))
                SkillsPack.Raise(SkillsPack.Vitality, Mathf.Min(1f, hp / HealPerXp));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void StillStanding(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Time.time < _nextAlive || !SkillsPack.IsOn(SkillsPack.Vitality)) return;
            // The next time is set before the dead or cutscene check, so a minute spent dead or in
            // a cutscene is skipped, not retried.
            _nextAlive = Time.time + AliveEvery;
            if (!__instance.IsDead() && !__instance.InCutscene()) SkillsPack.Raise(SkillsPack.Vitality, AliveXp);
        }
    }
}
