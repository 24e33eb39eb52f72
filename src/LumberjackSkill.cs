/*
 * Applies woodcutting-skill bonuses for the local player through Harmony patches. They cover chop
 * damage on trees and logs, a yield multiplier during tree and log damage handling, less harm from
 * falling trees and more speed in forests, plus helpers for saplings and the wood reserve. Each
 * bonus scales with Factor, the skill factor clamped to 0–1, times a SkillTuning value, and all
 * are off when Enabled is null or false. The yield multiplier is set in a prefix and cleared in a
 * finalizer around the game method, so YieldMultiplier reads 1 outside those calls.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The woodcutting skill, scaled by the local player's skill level: harder chops,
    // more wood from felled trees and logs, less harm from falling trees, a little more
    // speed in forests, faster growing saplings and a smaller reserve.
    [HarmonyPatch]
    internal static class LumberjackSkill
    {
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Bonuses at full skill, before the SkillTuning scale; each is a fraction added to or
        /// taken from 1.
        /// </summary>
        private const float DamageAt100 = 0.50f;
        private const float YieldAt100 = 0.50f;
        private const float FallingTreeAt100 = 0.50f;
        private const float ForestSpeedAt100 = 0.10f;
        private const float ReserveAt100 = 0.50f;

        /// <summary>
        /// Kept per thread, so a value set in one prefix is not seen by other threads; 0 means no
        /// multiplier is active.
        /// </summary>
        [System.ThreadStatic] private static float _yield;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        internal static float YieldMultiplier
        {
            // Zero, the state outside a damage call, reads as 1.
            get { return _yield > 0.0f ? _yield : 1.0f; }
        }

        internal static float Factor()
        {
            Player player = Player.m_localPlayer;
            if (!On || player == null) return 0.0f;
            // Returns 0 when the skill is off or there is no local player, which turns every bonus
            // off.
            return Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.WoodCutting));
        }

        private static bool Mine(HitData hit)
        {
            // Only hits that GameAccess.ByLocal attributes to the local player get bonuses.
            return On && hit != null && Player.m_localPlayer != null
                && GameAccess.ByLocal(hit, Player.m_localPlayer);
        }

        // The player chopping a tree or log takes ownership of it.
        private static void Claim(ZNetView view)
        {
            // Only a valid view the player does not already own is claimed.
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        }

        private static void Harder(HitData hit)
        {
            float factor = Factor();
            // Only hits that already carry chop damage are raised. Factor 0.5 with tuning 1 gives
            // 1 + 0.5*0.5 = 1.25, so chop 40 becomes 50.
            if (factor > 0.0f && hit.m_damage.m_chop > 0.0f)
                hit.m_damage.m_chop *= 1.0f
                    + DamageAt100 * SkillTuning.Of(
                          SkillTuning.Lumberjacking, SkillTuning.LumberjackingChop) * factor;
        }

        private static readonly AccessTools.FieldRef<TreeBase, ZNetView> TreeView =
            SafeAccess.FieldRef<TreeBase, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TreeLog, ZNetView> LogView =
            SafeAccess.FieldRef<TreeLog, ZNetView>("m_nview");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        private static void ChopTree(TreeBase __instance, HitData hit)
        {
            // As a prefix, this raises the chop damage before the game's Damage method uses the
            // hit.
            if (!Mine(hit) || __instance == null) return;
            Harder(hit);
            if (TreeView != null) Claim(TreeView(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        private static void ChopLog(TreeLog __instance, HitData hit)
        {
            if (!Mine(hit) || __instance == null) return;
            Harder(hit);
            if (LogView != null) Claim(LogView(__instance));
        }

        private static float YieldFor(HitData hit)
        {
            // Returning 0 for other players' hits leaves YieldMultiplier at 1; at factor 1 and
            // tuning 1 the multiplier is 1.5.
            if (!Mine(hit)) return 0.0f;
            return 1.0f + YieldAt100
                * SkillTuning.Of(SkillTuning.Lumberjacking, SkillTuning.LumberjackingYield) * Factor();
        }

        // The yield multiplier holds only while the game handles the hit.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static void TreeYieldIn(HitData hit)
        {
            _yield = YieldFor(hit);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static Exception TreeYieldOut(Exception __exception)
        {
            // A finalizer runs even when the method throws, so the multiplier never outlives the
            // call, and the exception is passed on unchanged.
            _yield = 0.0f;
            return __exception;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TreeLog), "Destroy", typeof(HitData), typeof(bool))]
        private static void LogYieldIn(HitData hitData)
        {
            _yield = YieldFor(hitData);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TreeLog), "Destroy", typeof(HitData), typeof(bool))]
        private static Exception LogYieldOut(Exception __exception)
        {
            _yield = 0.0f;
            return __exception;
        }

        // A falling tree hurts the local player less, never by more than 90%.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void DuckTheTrunk(Character __instance, HitData hit)
        {
            // Only tree hits on the local player's own character are reduced.
            if (!On || hit == null || hit.m_hitType != HitData.HitType.Tree
                || __instance == null || __instance != Player.m_localPlayer) return;
            float factor = Factor();
            if (factor <= 0.0f) return;
            // The reduction is capped at 0.9. Factor 1 with tuning 1 scales the hit by 0.5; tuning
            // 2 would give a reduction of 1.0, which is held to 0.9, scaling the hit by 0.1.
            hit.ApplyModifier(1.0f - Mathf.Min(0.9f, FallingTreeAt100 *
                SkillTuning.Of(SkillTuning.Lumberjacking, SkillTuning.LumberjackingFalling) * factor));
        }

        // The local player moves a little faster in forests, except while swimming.
        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static void AtHomeInTheWoods(SEMan __instance, ref float speed)
        {
            if (!On || SemanOwner == null || __instance == null) return;
            Character owner = SemanOwner(__instance);
            // Swimming, or being outside a forest according to WorldGenerator.InForest, cancels
            // the bonus.
            if (owner == null || owner != Player.m_localPlayer || owner.IsSwimming()
                || !WorldGenerator.InForest(owner.transform.position)) return;
            float factor = Factor();
            // Full skill with tuning 1 multiplies speed by 1.1, so 5 becomes 5.5.
            if (factor > 0.0f) speed = speed * (1.0f + ForestSpeedAt100
                * SkillTuning.Of(SkillTuning.Lumberjacking, SkillTuning.LumberjackingSpeed) * factor);
        }

        // A sapling the local player planted gets the growth mark (FarmingSkill.MarkGrowth).
        internal static void MarkSapling(GameObject planted, long playerId)
        {
            Player player = Player.m_localPlayer;
            // The sapling is marked only when the planter's ID is the local player's.
            if (!On || planted == null || player == null || player.GetPlayerID() != playerId) return;
            FarmingSkill.MarkGrowth(planted, Factor());
        }

        // Shrinks the reserve by the skill's share, never by more than 90%.
        internal static int WoodReserve(int reserve)
        {
            float factor = Factor();
            if (factor <= 0.0f) return reserve;
            // A reserve of 100 at factor 1 and tuning 1 gives 50. A share above 0.9 is held there,
            // leaving 10, and the result is rounded and never below 0.
            return Mathf.Max(0, Mathf.RoundToInt(reserve * (1.0f - Mathf.Min(0.9f,
                       ReserveAt100 * SkillTuning.Of(SkillTuning.Lumberjacking) * factor))));
        }
    }
}
