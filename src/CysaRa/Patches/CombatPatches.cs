using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Scales a creature's health when it is set. Players are left out, and so are
    // the mod's own companions, whose health is kept by KeepCompanionHealth below.
    [HarmonyPatch]
    internal static class CombatPatches
    {
        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
        [HarmonyPrefix]
        private static void ScaleCreatureHealth(Character __instance, ref float health)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            // Companions are left out here; otherwise their stored health would be multiplied
            // again each time it is set.
            if (__instance.m_group == "CysaRaCompanion") return;
            float multiplier = Plugin.EnemyHealthMultiplier.Value;
            // Approximately skips the multiply when the factor is 1, so the health value is not
            // touched needlessly.
            if (Mathf.Approximately(multiplier, 1f)) return;
            health = health * multiplier;
        }

        // Sets a companion's maximum health to its stored figure plus what its
        // food adds.
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPostfix]
        private static void KeepCompanionHealth(Character __instance)
        {
            if (__instance == null || __instance.m_group != "CysaRaCompanion") return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner of the ZDO writes health, so clients do not fight over it.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            float wanted = view.GetZDO().GetFloat("MP_MaxHealth", 0f);
            // 0 means no health is stored, and the game's own value stays.
            if (wanted <= 0f) return;
            wanted += Content.CompanionFeeder.Bonus(view.GetZDO());

            // Health is only filled when it was full before.
            bool atFull = __instance.GetHealth() >= __instance.GetMaxHealth();
            // Order matters: GetMaxHealth is read before the new maximum is set. For example, a
            // companion at 80 of 100 whose wanted figure is 150 stays at 80.
            __instance.SetMaxHealth(wanted);
            if (atFull) __instance.SetHealth(wanted);
        }

        // Scales damage from creatures to players and from players to creatures.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void ScaleDamage(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;

            bool targetIsPlayer = __instance.IsPlayer();
            Character attacker = hit.GetAttacker();
            bool attackerIsPlayer = attacker != null && attacker.IsPlayer();

            float multiplier;
            // Hits with no attacker, such as falls or the environment, are not scaled; neither are
            // player against player or creature against creature.
            if (targetIsPlayer && attacker != null && !attackerIsPlayer)
            {
                multiplier = Plugin.EnemyDamageMultiplier.Value;
            }
            else if (!targetIsPlayer && attackerIsPlayer)
            {
                multiplier = Plugin.PlayerDamageMultiplier.Value;
            }
            else
            {
                return;
            }

            if (Mathf.Approximately(multiplier, 1f)) return;
            // Applies the factor to the hit's damage before the game uses it, so a factor of 1.5
            // turns a 20 hit into 30.
            hit.ApplyModifier(multiplier);
        }
    }
}
