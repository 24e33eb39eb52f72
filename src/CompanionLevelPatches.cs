/*
 * Harmony patches that register the two companion RPC handlers when the game starts, scale damage
 * dealt by companions, and turn their hits into level progress. The Damage prefix changes the hit
 * before it lands. The ApplyDamage prefix and postfix work as a pair: the prefix records the
 * target's health in __state, and the postfix hands it to CompanionLevels.FoughtWith. Both paths
 * count only hits from a "CysaRaCompanion" attacker on another character that CompanionFight.Fair
 * accepts.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Companion damage scaling and progress learned from fights.</summary>
    [HarmonyPatch]
    internal static class CompanionLevelPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterProgress()
        {
            ZRoutedRpc.instance?.Register<ZPackage>("MP_CompanionProgress", CompanionLevels.OnProgress);
            ZRoutedRpc.instance?.Register<ZPackage>("MP_CompanionGear", CompanionLevels.OnGear);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void HitHarder(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance || attacker.m_group != "CysaRaCompanion") return;
            if (!CompanionFight.Fair(__instance)) return;

            ZNetView view = attacker.GetComponent<ZNetView>();
            // Only the attacker's owner rescales the hit, so the factor is applied in one place.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // With the bow skill on, ranged hits keep their damage unchanged.
            if (CompanionBowSkill.On && CompanionBowSkill.Ranged(hit.m_skill)) return;
            float factor = CompanionLevels.DamageFactor(attacker);
            // A factor at or near 1 is skipped; 0.001 absorbs float noise.
            if (Mathf.Abs(factor - 1f) > 0.001f) hit.ApplyModifier(factor);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void HealthBefore(Character __instance, out float __state)
        {
            // -1 marks a missing or already dead target, so the postfix skips it.
            __state = __instance != null && !__instance.IsDead() ? __instance.GetHealth() : -1f;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void LearnFromHit(Character __instance, HitData hit, float __state)
        {
            // The <= 0 test also skips targets that were at zero health before the hit.
            if (__state <= 0f || hit == null || __instance == null || !CompanionLevels.On) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance || attacker.m_group != "CysaRaCompanion") return;
            if (!CompanionFight.Fair(__instance)) return;
            CompanionLevels.FoughtWith(attacker, __instance, __state);
        }
    }
}
