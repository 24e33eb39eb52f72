/*
 * Shortens the wait before a defeated creature's ragdoll is removed and its loot drops. Handles to
 * Ragdoll's private fields and DestroyNow are looked up once, when the class loads. After each
 * Ragdoll.Start, if the InstantEnemyLoot setting is on and the ragdoll carries loot with a
 * countdown above 0.75 s, the countdown is cut and removal is rescheduled. Every outcome is logged
 * at most once per key.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// Cuts how long a defeated creature's ragdoll waits before its loot drops.
    /// </summary>
    [HarmonyPatch]
    internal static class LootSpeedPatches
    {
        private static readonly AccessTools.FieldRef<Ragdoll, float> Ttl =
            SafeAccess.FieldRef<Ragdoll, float>("m_ttl");
        private static readonly AccessTools.FieldRef<Ragdoll, bool> DropItems =
            SafeAccess.FieldRef<Ragdoll, bool>("m_dropItems");
        /// <summary>
        /// Used in Start only as a check that DestroyNow can be found; the removal itself is
        /// scheduled by name through Remover.
        /// </summary>
        private static readonly Action<Ragdoll> RemoverThere =
            SafeAccess.Call<Action<Ragdoll>>(typeof(Ragdoll), nameof(Ragdoll.DestroyNow));

        private const float Soon = 0.75f;
        private const string Remover = nameof(Ragdoll.DestroyNow);

        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Logs the first line for each key, once.</summary>
        private static void Tell(string key, string line)
        {
            // The set stops growing at 64 keys, so per-prefab keys from many creatures can fill
            // it, and later keys are then never logged.
            if (Told.Count < 64 && Told.Add(key))
                Plugin.Log.LogInfo("Instant enemy loot: " + line);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Start))]
        private static void Start(Ragdoll __instance)
        {
            if (__instance == null || Plugin.InstantEnemyLoot == null ||
                !Plugin.InstantEnemyLoot.Value)
                return;
            if (DropItems == null || Ttl == null || RemoverThere == null)
            {
                Tell("missing", "a ragdoll started but the game fields it needs are gone, so loot waits for the ragdoll as usual");
                return;
            }
            try
            {
                string prefab = __instance.gameObject.name;
                // Only ragdolls that drop items.
                if (!DropItems(__instance))
                {
                    Tell("nodrop:" + prefab, prefab + " does not carry loot, left alone");
                    return;
                }
                float before = Ttl(__instance);
                // For example, a countdown of 0.5 s is left alone, while one of 3 s becomes 0.75
                // s.
                if (before <= Soon)
                {
                    Tell("quick:" + prefab, prefab + " already lets loot go after " + before.ToString() + "s");
                    return;
                }
                // Shorten the countdown and reschedule the removal to match.
                Ttl(__instance) = Soon;
                // Cancelling first drops any DestroyNow already scheduled, so only the new one
                // remains: it first fires 0.75 s from now and then repeats every second.
                __instance.CancelInvoke(Remover);
                __instance.InvokeRepeating(Remover, Soon, 1f);
                Tell("moved:" + prefab, prefab + " loot moved from " + before.ToString() + "s to " + Soon.ToString() + "s");
            }
            catch (Exception ex)
            {
                // All exceptions share one key, so only the first exception's message is ever
                // logged.
                Tell("error", "was unavailable: " + ex.Message);
            }
        }
    }
}
