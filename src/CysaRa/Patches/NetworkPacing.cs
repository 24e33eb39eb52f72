using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// The game lets up to 10 KB of zone and object data wait for each connection before it holds
    /// back world updates, and sends world updates on a fixed interval. This replaces the queue
    /// limit with a configurable one of 10 to 80 KB, and can send world updates less often than the
    /// game does, down to half as often. Setting either back to the game's own value leaves that
    /// part as the game has it.
    ///
    /// When another mod also rewrites the same method, the expected instruction may no longer be
    /// there; that is logged once, naming the other mod.
    /// </summary>
    [HarmonyPatch]
    internal static class NetworkPacing
    {
        internal static ConfigEntry<int> QueueKilobytes;
        internal static ConfigEntry<int> UpdateRatePercent;

        private const int GameQueue = 10240;
        private const float GameInterval = 0.05f;
        private static int _toldQueue = -1;
        /// <summary>
        /// -1 matches no clamped value, so the first call that uses a custom setting always logs
        /// it; after that it logs only when the value changes.
        /// </summary>
        private static int _toldRate = -1;

        // Every warning already logged, so each distinct message is written once per session.
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>
        /// Bytes allowed to wait per connection. 0, a negative setting, an unbound config or the
        /// feature being set aside all give the game's 10240; otherwise 10 to 80 KB, e.g. 32 gives
        /// 32768.
        /// </summary>
        internal static int Queue()
        {
            int kb = QueueKilobytes != null ? QueueKilobytes.Value : 0;
            if (kb <= 0 || StepAside.IsAside("0 - Features/Network queue size"))
            {
                return GameQueue;
            }

            // A value of 1 to 9 is raised to 10, so a custom setting can never go below the game's
            // limit, and anything above 80 becomes 80.
            kb = Mathf.Clamp(kb, 10, 80);
            if (_toldQueue != kb)
            {
                _toldQueue = kb;
                Plugin.Log.LogInfo("Network queue size: this machine lets up to " + kb +
                    " KB wait for each connection before it holds back world updates, where the " +
                    "game uses 10 KB.");
            }

            return kb * 1024;
        }

        /// <summary>
        /// Seconds between world-update sends. 100 percent or more, 0, negatives and an unbound
        /// config all give the game's 0.05; e.g. 50 gives 0.05 * 100 / 50 = 0.1 s, half as often.
        /// </summary>
        internal static float Interval()
        {
            int percent = UpdateRatePercent != null ? UpdateRatePercent.Value : 100;
            if (percent <= 0 || percent >= 100 || StepAside.IsAside("0 - Features/Network update rate"))
            {
                return GameInterval;
            }

            // The earlier check already keeps percent between 1 and 99, so this clamp only lifts 1
            // to 49 up to 50; the divisor is never zero.
            percent = Mathf.Clamp(percent, 50, 100);
            if (_toldRate != percent)
            {
                _toldRate = percent;
                Plugin.Log.LogInfo("Network update rate: this machine sends world updates " + percent +
                    " percent as often as the game does.");
            }

            return GameInterval * 100f / percent;
        }

        /// <summary>
        /// Runs last, so any other transpiler has already changed the method and a mismatch can be
        /// blamed on it.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
        private static IEnumerable<CodeInstruction> BiggerQueue(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var getter = AccessTools.Method(typeof(NetworkPacing), nameof(Queue));
            int swapped = 0;
            // The queue limit appears twice in this method.
            foreach (var instruction in instructions)
            {
                // Each load of 10240 becomes a call to Queue(), so the limit is read again on
                // every send and a config change applies without a restart.
                if (instruction.LoadsConstant(GameQueue))
                {
                    swapped++;
                    // The labels and exception blocks move onto the replacement; without them,
                    // branches that jumped to the old constant would point nowhere.
                    yield return new CodeInstruction(OpCodes.Call, getter)
                        .WithLabels(instruction.labels)
                        .WithBlocks(instruction.blocks);
                    continue;
                }

                yield return instruction;
            }

            // Runs only after the caller has read the whole sequence, because this is an iterator;
            // the rewritten code is returned whatever the count.
            if (swapped != 2)
            {
                Missed("Network queue size", "the game's queue limit", swapped, 2, original);
            }
        }

        [HarmonyTranspiler]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOToPeers2))]
        private static IEnumerable<CodeInstruction> SlowerUpdates(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var getter = AccessTools.Method(typeof(NetworkPacing), nameof(Interval));
            int swapped = 0;
            foreach (var instruction in instructions)
            {
                // The game's send interval, expected once in this method.
                if (instruction.opcode == OpCodes.Ldc_R4 &&
                    instruction.operand is float seconds && Mathf.Approximately(seconds, GameInterval))
                {
                    swapped++;
                    yield return new CodeInstruction(OpCodes.Call, getter)
                        .WithLabels(instruction.labels)
                        .WithBlocks(instruction.blocks);
                    continue;
                }

                yield return instruction;
            }

            if (swapped != 1)
            {
                Missed("Network update rate", "the game's send interval", swapped, 1, original);
            }
        }

        /// <summary>
        /// Warns once per distinct message that a setting found its target a different number of
        /// times than expected, naming any other mod that also rewrites the method.
        /// </summary>
        private static void Missed(string setting, string what, int found, int expected, MethodBase original)
        {
            // Shows the declaring type and method, e.g. "ZDOMan.SendZDOs", or "the game" when
            // there is no method.
            string method = original != null ? original.DeclaringType?.Name + "." + original.Name : "the game";
            var owners = OtherRewriters(original);
            string message = owners.Count > 0
                ? setting + " found " + what + " " + found + " time(s) instead of " + expected +
                  " in " + method + ", because " + string.Join(", ", owners.ToArray()) +
                  " also rewrites that method and got there first. That mod sets it on this " +
                  "machine, so " + setting + " may not take effect while it is loaded."
                : setting + " found " + what + " " + found + " time(s) instead of " + expected +
                  " in " + method + ", and no other mod rewrites that method, so it may not take " +
                  "effect after this Valheim update.";
            // Keyed on the whole text, so the same setting with a different count or different
            // other mods is logged again.
            if (Told.Add(message))
            {
                Plugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Every other mod with a transpiler on this method, as name and version. Empty when there
        /// is none or the patch info could not be read.
        /// </summary>
        private static List<string> OtherRewriters(MethodBase original)
        {
            var owners = new List<string>();
            if (original == null)
            {
                return owners;
            }

            try
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info == null)
                {
                    return owners;
                }

                foreach (string owner in info.Transpilers.Select(patch => patch.owner).Distinct())
                {
                    // This mod's own owner id is skipped so it never names itself.
                    if (string.IsNullOrEmpty(owner) || owner == "cysara")
                    {
                        continue;
                    }

                    string label = owner;
                    // Mods Chainloader has not loaded keep their raw Harmony id as the label.
                    if (Chainloader.PluginInfos.TryGetValue(owner, out var info2) && info2?.Metadata != null)
                    {
                        label = info2.Metadata.Name + " " + info2.Metadata.Version;
                    }

                    if (!owners.Contains(label))
                    {
                        owners.Add(label);
                    }
                }
            }
            catch (Exception)
            {
                owners.Clear();
            }

            return owners;
        }
    }
}
