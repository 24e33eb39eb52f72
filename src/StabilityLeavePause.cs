using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Fix pause when a player leaves keeps the server playing while a Steam connection closes.
    ///
    /// When a Steam connection closes, the game sleeps on the main thread before it finishes the
    /// close, and the whole world stands still while it does. With the fix on, that wait is
    /// skipped, and the connection is closed with linger on so Steam still sends the last
    /// messages to the leaving player.
    /// </summary>
    [HarmonyPatch]
    internal static class StabilityLeavePause
    {
        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.LeavePause); }
        }

        internal static int Found;        // waits changed when a Steam connection closes
        internal static bool LingerFound; // call to linger put in
        internal static int Skipped;      // waits skipped while the fix is on
        internal static int Closes;       // Steam connections closed

        /// <summary>
        /// This is the exact int overload, so Sleep(TimeSpan) calls are left untouched.
        /// </summary>
        private static readonly MethodInfo GameSleep =
            AccessTools.Method(typeof(Thread), "Sleep", new[] { typeof(int) });
        private static readonly MethodInfo OurWait =
            AccessTools.Method(typeof(StabilityLeavePause), "Wait");
        private static readonly MethodInfo OurLinger =
            AccessTools.Method(typeof(StabilityLeavePause), "Linger");

        // How long the last Steam close took, for the log.
        internal static double LastCloseMs = -1;

        private static readonly Stopwatch Timer = new Stopwatch();

        // Called in place of the game's wait on a Steam close. With the fix on it does not wait.
        internal static void Wait(int milliseconds)
        {
            // The switch is read on every call, so turning the fix off at runtime brings the wait
            // back without re-patching.
            if (Applies)
            {
                Skipped++;
                StabilityFixes.TellOnce("leave_pause",
                    "A Steam connection closed and the server did not stand still for the game's " +
                    milliseconds + " ms wait. Steam still sends the last messages. This line shows once.");
                return;
            }
            Thread.Sleep(milliseconds);
        }

        // The game closes the Steam connection with linger off. With the fix on, linger is turned
        // on, so Steam still delivers what it has left to send.
        internal static bool Linger(bool game)
        {
            // The game's own value is kept whenever the fix is off. A true from the game stays
            // true either way.
            return Applies || game;
        }

        // Every call to Thread.Sleep in the close is replaced with this mod's wait, and the linger
        // argument of the Steam CloseConnection call is passed through Linger.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ZSteamSocket), "Close")]
        private static IEnumerable<CodeInstruction> NoPause(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // The counters are reset because a repatch runs the transpiler again.
            Found = 0;
            LingerFound = false;
            if (GameSleep == null || OurWait == null || OurLinger == null)
            {
                StabilityFixes.WarnOnce("leave_pause_missing", "Fix pause when a player leaves could not " +
                    "find what it needs in the game, so leaving works the game's way.");
                // Returning the list unchanged leaves the game's code as it was.
                return list;
            }
            for (int i = 0; i < list.Count; i++)
            {
                // Only plain call is matched, because Thread.Sleep is static.
                if (list[i].opcode != OpCodes.Call) continue;
                MethodInfo called = list[i].operand as MethodInfo;
                if (called == null || called != GameSleep) continue;
                list[i].operand = OurWait;
                Found++;
            }
            // The CloseConnection call whose last parameter is the linger flag, loaded as a
            // constant false right before the call.
            for (int i = 1; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Call && list[i].opcode != OpCodes.Callvirt) continue;
                MethodInfo target = list[i].operand as MethodInfo;
                if (target == null || target.Name != "CloseConnection") continue;
                // The name check keeps other CloseConnection methods from being changed.
                if (target.DeclaringType == null || !target.DeclaringType.Name.Contains("NetworkingSockets")) continue;
                ParameterInfo[] args = target.GetParameters();
                if (args.Length == 0 || args[args.Length - 1].ParameterType != typeof(bool)) continue;
                // Only a constant false gets wrapped. A flag the game computes is left alone.
                if (!IsFalse(list[i - 1])) continue;
                // Linger is inserted after the false is loaded, so it takes that value off the
                // stack and pushes its own result for the call.
                list.Insert(i, new CodeInstruction(OpCodes.Call, OurLinger));
                LingerFound = true;
                // Only the first matching call is changed.
                break;
            }
            // The count is only warned about. Any Sleep calls it found have still been replaced.
            if (Found != 1)
            {
                StabilityFixes.WarnOnce("leave_pause_shape", "Fix pause when a player leaves expected " +
                    "one wait when a Steam connection closes and found " + Found + ". A game update may " +
                    "have changed it, so leaving works the game's way.");
            }
            return list;
        }

        // Whether the instruction loads a constant zero, in any of its forms.
        private static bool IsFalse(CodeInstruction instruction)
        {
            // A constant false can be written in any of these three encodings.
            if (instruction.opcode == OpCodes.Ldc_I4_0) return true;
            if (instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int)
            {
                return (int)instruction.operand == 0;
            }
            if (instruction.opcode == OpCodes.Ldc_I4_S && instruction.operand is sbyte)
            {
                return (sbyte)instruction.operand == 0;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZSteamSocket), "Close")]
        private static void CloseStarts()
        {
            // A single stopwatch is shared, so nested or overlapping closes would spoil the
            // measurement.
            Timer.Reset();
            Timer.Start();
        }

        // The last thing Close does, so what is measured is the whole close.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZSteamSocket), "Close")]
        private static void CloseEnds()
        {
            Timer.Stop();
            Closes++;
            LastCloseMs = Timer.Elapsed.TotalMilliseconds;
            // The duration is logged only while the fix is on, but it is measured either way.
            if (StabilityFixes.On(StabilityFixes.LeavePause))
            {
                Plugin.Detail("Closing a Steam connection held the game for " +
                    LastCloseMs.ToString("0.0") + " ms.");
            }
        }
    }
}
