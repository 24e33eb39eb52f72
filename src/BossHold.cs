/*
 * Hold writes a release time for each AI into a shared table, and a first-priority Harmony prefix
 * on MonsterAI.UpdateAI checks that table on every update, skipping the vanilla update while that
 * time lies ahead. Free drops an entry early, and Holding reports whether one is still live.
 * Entries also leave when they lapse or when the monster's Character is missing or dead.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// Holds a monster in place for up to eight seconds: while held, its UpdateAI is skipped and reports
    /// true, and its move direction is kept at zero.
    [HarmonyPatch]
    internal static class BossHold
    {
        private static readonly Dictionary<BaseAI, float> Held = new Dictionary<BaseAI, float>();
        private static readonly List<BaseAI> Done = new List<BaseAI>();

        internal static void Hold(MonsterAI ai, Character body, float seconds)
        {
            if (ai == null || body == null)
            {
                return;
            }
            float until = Time.time + Mathf.Clamp(seconds, 0f, 8f);
            float had;
            // A shorter hold never cuts a longer one already set: holding 5 seconds at time 100,
            // then 2 seconds at 101, keeps the release at 105.
            if (Held.TryGetValue(ai, out had) && had > until)
            {
                until = had;
            }
            Held[ai] = until;
            body.SetMoveDir(Vector3.zero);
            body.SetRun(false);
        }

        internal static void Free(MonsterAI ai)
        {
            if (ai != null)
            {
                Held.Remove(ai);
            }
        }

        internal static bool Holding(MonsterAI ai)
        {
            float until;
            return ai != null && Held.TryGetValue(ai, out until) && Time.time < until;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Still(MonsterAI __instance, ref bool __result)
        {
            if (Held.Count == 0 || __instance == null)
            {
                return true;
            }
            float until;
            if (!Held.TryGetValue(__instance, out until))
            {
                return true;
            }
            if (Time.time >= until)
            {
                Held.Remove(__instance);
                // Only an expiry triggers the sweep, so other lapsed entries are cleared at the
                // same moment.
                Tidy();
                return true;
            }
            Character body = __instance.GetComponent<Character>();
            if (body == null || body.IsDead())
            {
                Held.Remove(__instance);
                return true;
            }
            body.SetMoveDir(Vector3.zero);
            __result = true;
            return false;
        }

        private static void Tidy()
        {
            // Keys are gathered first because removing from Held inside the foreach would break
            // its enumerator.
            Done.Clear();
            foreach (KeyValuePair<BaseAI, float> entry in Held)
            {
                // Unity's overloaded equality makes a destroyed AI compare equal to null, so its
                // entry is swept too.
                if (entry.Key == null || Time.time >= entry.Value)
                {
                    Done.Add(entry.Key);
                }
            }
            for (int i = 0; i < Done.Count; i++)
            {
                Held.Remove(Done[i]);
            }
            Done.Clear();
        }
    }
}
