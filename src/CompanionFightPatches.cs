using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// How our own companions move and fight, hooked into the game's own AI.
    ///
    /// MonsterAI.UpdateAI picks a target each frame. Afterwards, CompanionBehaviour gets the
    /// last word on what the companion does.
    ///
    /// BaseAI.IdleMovement decides where an idle creature stands. For a companion,
    /// CompanionBehaviour decides that instead.
    /// </summary>
    [HarmonyPatch]
    internal static class CompanionFightPatches
    {
        /// <summary>
        /// A companion never walks while its AI runs, so it keeps up with its owner and its fights.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static void StopWalkingEachFrame(MonsterAI __instance)
        {
            // CharacterOf may be unset, so a missing hook or a missing AI counts as not a
            // companion and the prefix leaves the game's AI alone.
            Character self = __instance == null || CompanionFight.CharacterOf == null
                ? null
                : CompanionFight.CharacterOf(__instance);
            // Only creatures in the mod's own group are touched; every other MonsterAI runs
            // unchanged.
            if (self == null || self.m_group != "CysaRaCompanion")
            {
                return;
            }
            self.SetWalk(false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static void SteerAfterAI(MonsterAI __instance, bool __result)
        {
            // When the game's UpdateAI returned false it did not run its own update this frame, so
            // the companion is not steered either.
            if (!__result)
            {
                return;
            }
            // For returns null for anything that is not one of our companions, which then keeps
            // the game's result.
            CompanionBehaviour behaviour = CompanionBehaviour.For(__instance);
            if (behaviour == null)
            {
                return;
            }
            // A companion that keeps to a work area looks for its work and chests inside that area only.
            WorkMarker area = WorkAreas.On ? WorkAreas.Find(WorkAreas.MemberOf(behaviour.Zdo)) : null;
            if (area != null)
            {
                WorkAreas.Begin(area.Info.At, area.Info.Radius);
            }
            try
            {
                // Last word on the target and the movement once the game's AI has had its turn.
                behaviour.AfterAI();
            }
            finally
            {
                WorkAreas.End();
            }
        }

        /// <summary>
        /// Following is handed to CompanionFight, which decides whether the game's own Follow runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static bool EasyPace(BaseAI __instance, GameObject go, float dt)
        {
            // Returning false skips the game's Follow for this call; returning true lets it run as
            // usual.
            return CompanionFight.Follow(__instance, go, dt);
        }

        /// <summary>
        /// Where the companion stands when it has nothing else to do. When the companion handles
        /// its own idle movement, the game's idle movement is skipped.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        private static bool HoldPost(BaseAI __instance, float dt)
        {
            CompanionBehaviour behaviour = CompanionBehaviour.For(__instance);
            // A prefix returning false skips the game's IdleMovement, so it is skipped only when
            // the companion reports that it handled idling itself.
            return behaviour == null || !behaviour.Idle(dt);
        }

        /// <summary>
        /// Records each attack a companion starts.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void NoteSwing(Humanoid __instance, bool __result)
        {
            // A failed StartAttack is not counted, so only swings that actually began are
            // recorded.
            if (!__result || __instance == null || __instance.m_group != "CysaRaCompanion")
            {
                return;
            }
            CompanionFight.Swung(__instance);
        }

        /// <summary>
        /// Each hit a companion lands is logged with its damage. A hit the local player lands on
        /// something that is not a player is shown to them.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void WatchHits(Character __instance, HitData hit)
        {
            // This runs as a prefix, before the game applies the hit, so the logged damage is the
            // hit as dealt and not what armour or resistances leave of it.
            if (__instance == null || hit == null)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            // Hits with no known attacker, and self-inflicted ones, are neither logged nor shown.
            if (attacker == null || attacker == __instance)
            {
                return;
            }
            if (attacker.m_group == "CysaRaCompanion")
            {
                // The damage is rounded to a whole number for the log, so 12.6 is shown as 13.
                CompanionFight.Log(CompanionFight.Named(attacker) + " hit " + CompanionFight.Named(__instance)
                    + " for " + hit.GetTotalDamage().ToString("0") + ".");
                // A companion's hit is only logged, never also shown as the player's own blow.
                return;
            }
            // The player's own blow, on something that is not a player.
            if (attacker == Player.m_localPlayer && !__instance.IsPlayer())
            {
                CompanionFight.Notify(Player.m_localPlayer, __instance, "you struck it");
            }
        }

        /// <summary>
        /// When a creature hurts the local player, the player is told what hit them.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static void OwnerHurt(Character __instance, HitData hit)
        {
            // This runs after ApplyDamage, and only on the local player's own character.
            if (hit == null || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            // Damage from other players, from no attacker or from the player itself is not
            // reported.
            if (attacker == null || attacker == __instance || attacker.IsPlayer())
            {
                return;
            }
            CompanionFight.Notify(Player.m_localPlayer, attacker, "it hurt you");
        }
    }
}
