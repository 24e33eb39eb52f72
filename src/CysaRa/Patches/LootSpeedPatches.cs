using System;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Content;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa.Patches
{
    // Shortens how long an enemy's ragdoll waits before it drops its loot, nothing else.
    //
    // Ragdoll is vanilla's corpse object and stays vanilla: only its time to live and
    // the invoke that removes it are changed, after its own Start has run.
    [HarmonyPatch]
    internal static class LootSpeedPatches
    {
        // How long a corpse is left before it drops its loot, while the toggle is on.
        private const float Soon = 0.75f;

        /// <summary>
        /// Each of these is null when the field or method is not found, and Start checks for that
        /// before using them.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ragdoll, float> Ttl =
            SafeAccess.FieldRef<Ragdoll, float>("m_ttl");

        private static readonly AccessTools.FieldRef<Ragdoll, bool> DropItems =
            SafeAccess.FieldRef<Ragdoll, bool>("m_dropItems");

        private static readonly Action<Ragdoll> RemoverThere =
            SafeAccess.Call<Action<Ragdoll>>(typeof(Ragdoll), "DestroyNow");

        /// <summary>
        /// This must name the same method that the game's own invoke calls, or CancelInvoke will
        /// not stop it.
        /// </summary>
        private const string Remover = "DestroyNow";

        // Keys already logged, so each thing is told once.
        private static readonly HashSet<string> Told =
            new HashSet<string>(StringComparer.Ordinal);

        // Logs a line once per key, and no more than 64 keys in all.
        private static void Tell(string key, string line)
        {
            // After 64 distinct keys nothing more is logged, even for keys never seen before.
            if (Told.Count < 64 && Told.Add(key))
            {
                Plugin.Log.LogInfo("Instant enemy loot: " + line);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Start")]
        private static void Start(Ragdoll __instance)
        {
            // Nothing changes unless the InstantEnemyLoot setting is on.
            if (__instance == null || Plugin.InstantEnemyLoot == null || !Plugin.InstantEnemyLoot.Value)
            {
                return;
            }

            // Nothing shortened if the fields this reads are gone, and the corpse stays
            // the way it was.
            if (DropItems == null || Ttl == null || RemoverThere == null)
            {
                Tell("missing",
                    "a ragdoll started but the game fields it needs are gone, so loot waits for the ragdoll as usual");
                return;
            }

            try
            {
                string creature = __instance.gameObject.name;

                // A ragdoll that drops nothing is left alone.
                if (!DropItems(__instance))
                {
                    Tell("nodrop:" + creature, creature + " does not carry loot, left alone");
                    return;
                }

                float before = Ttl(__instance);

                // Already as quick as this would make it. Left alone.
                if (before <= Soon)
                {
                    Tell("quick:" + creature, creature + " already lets loot go after " + before + "s");
                    return;
                }

                Ttl(__instance) = Soon;

                // The game's invoke has already been armed by the time Start's postfix
                // runs, so it is cancelled by name and armed again with the shorter time.
                __instance.CancelInvoke(Remover);
                // The shorter time only changes the first call; after that it repeats every
                // second, in case the first call does not remove the corpse.
                __instance.InvokeRepeating(Remover, Soon, 1f);
                Tell("moved:" + creature,
                    creature + " loot moved from " + before + "s to " + Soon + "s");
            }
            catch (Exception ex)
            {
                // Every error shares one key, so only the first error's message is logged.
                Tell("error", "was unavailable: " + ex.Message);
            }
        }
    }
}
