/*
 * Answers boss keys from each player's own record instead of the world's, records boss kills into
 * that record, and ticks and resets it alongside the network's update and shutdown. Both
 * GetGlobalKey overloads go through BossProgress.Answers and fall back to the game whenever it
 * declines a key. Boss fights are also scaled: damage a boss takes, damage a boss deals to a
 * player, and how much help its spawn ability calls, each driven by BossScaling.
 */
using BepInEx.Logging;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Per player boss progress: boss keys are answered from the player's own
    // record instead of the world's. Also scales boss fights by the crowd.
    [HarmonyPatch]
    internal static class BossProgressPatches
    {
        /// <summary>
        /// Set on the first tick failure so later failures are not logged again; nothing in this
        /// class clears it.
        /// </summary>
        private static bool _tickFailed;

        // Per character progress, bosses only, gated on the config.
        [HarmonyPrefix]
        [HarmonyPatch(
            typeof(ZoneSystem),
            nameof(ZoneSystem.GetGlobalKey),
            new[] { typeof(string), typeof(string) },
            new[] { ArgumentType.Normal, ArgumentType.Out }
        )]
        private static bool EachPlayerAnswersForThemselves(
            string __0,
            ref string __1,
            ref bool __result
        )
        {
            // When Answers declines the key, returning true lets the original method run and the
            // world's key is used.
            if (!BossProgress.Answers(__0, out var answer))
                return true;
            // The out value is blanked because the original, which would have filled it, is
            // skipped.
            __1 = "";
            __result = answer;
            // Returning false skips the original, so the caller sees only the per player answer.
            return false;
        }

        // The by-name overload needs its own patch.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new[] { typeof(GlobalKeys) })]
        private static bool EachPlayerAnswersForThemselvesByName(GlobalKeys __0, ref bool __result)
        {
            // Checks On first, then maps the enum to its key name; if either fails, the game's own
            // answer stands.
            if (!BossProgress.On || !BossProgress.Named(__0, out var name))
                return true;
            if (!BossProgress.Answers(name, out var answer))
                return true;
            __result = answer;
            return false;
        }

        // Records a boss kill for the player's progress.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void WhatYouBeatIsYours(Character __instance)
        {
            try { BossProgress.Took(__instance); }
            catch (System.Exception error)
            {
                // Logged on every failure; as a postfix it runs after the death itself has been
                // handled.
                Plugin.Log.LogError("Could not write a boss defeat onto this character, so it keeps whatever it already had. " + error);
            }
        }

        // Ticks boss progress after each network update, timed, and logs only
        // the first failure.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void ProgressTick()
        {
            // The finally adds the elapsed time even when the tick throws.
            long start = Timing.Begin();
            try { BossProgress.Tick(); }
            catch (System.Exception error)
            {
                if (!_tickFailed)
                {
                    _tickFailed = true;
                    Plugin.Log.LogError("Per player boss progress tripped up on its tick. The rest keep going. " + error);
                }
            }
            finally { Timing.Add(ProgressTickTiming, start); }
        }

        // Resets the progress state when the network shuts down.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void ForgetProgress()
        {
            // As a prefix this clears the record before the game's own shutdown runs.
            BossProgress.Reset();
        }

        // Scales the damage a boss takes.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static void ABossTakesWhatItsBandDeserves(Character __instance, HitData hit)
        {
            if (hit == null || !BossScaling.Counts(__instance)) return;
            var factor = BossScaling.TakenFactor(__instance);
            // A factor that is zero or negative, or within 0.001 of 1, leaves the hit alone; for
            // example 1.0005 is skipped, while 1.5 scales the hit by 1.5.
            if (factor > 0f && Mathf.Abs(factor - 1f) > 0.001f) hit.ApplyModifier(factor);
        }

        /// <summary>
        /// Scales damage that a counted boss deals to a player, passing the victim's position to
        /// DealtFactor; hits on non players or from attackers BossScaling does not count go through
        /// unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static void ABossHitsHarderWithACrowd(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || !__instance.IsPlayer()) return;
            var attacker = hit.GetAttacker();
            if (!BossScaling.Counts(attacker)) return;
            var factor = BossScaling.DealtFactor(attacker, __instance.transform.position);
            if (factor > 0f && Mathf.Abs(factor - 1f) > 0.001f) hit.ApplyModifier(factor);
        }

        // Lets a boss summon more help.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        private static void ABossCallsMoreHelp(SpawnAbility __instance, Character owner)
        {
            // If Raise throws, the ability keeps the summon settings it had before this call.
            try { BossScaling.Raise(__instance, owner); }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Could not change how many a boss summons, so it summons what the game gives it. " + error);
            }
        }

        /// <summary>
        /// Timing slot registered once under this label and passed to Timing.Add on each tick.
        /// </summary>
        private static readonly int ProgressTickTiming = Timing.Part("Boss progress after ZNet.Update");
    }
}
