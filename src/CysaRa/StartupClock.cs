/*
 * Records how long each startup phase and each hooked type took, and reports both. Mark measures
 * from the previous Mark or Reset, so each entry is the length of one phase rather than a running
 * total, and Line joins those phases into one log sentence. Hook takes a start timestamp that the
 * caller read from Now before hooking a type, and stores the elapsed time with the method count.
 * SayHooks then sums those entries into a log line and a tab-separated file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using CysaRa.Content;

namespace CysaRa
{
    /// <summary>
    /// Where the time between process start and the title screen goes: named phases, and the time
    /// spent hooking each type, for the log.
    /// </summary>
    internal static class StartupClock
    {
        /// <summary>
        /// Set when the class is initialized, so a first Mark without a Reset measures from
        /// whenever this class was first touched.
        /// </summary>
        private static long _last = Stopwatch.GetTimestamp();
        private static readonly List<KeyValuePair<string, double>> Marks = new List<KeyValuePair<string, double>>();

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, 25,000,000
        /// ticks gives 2500 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        internal static void Reset()
        {
            _last = Stopwatch.GetTimestamp();
            Marks.Clear();
        }

        internal static void Mark(string name)
        {
            long now = Stopwatch.GetTimestamp();
            // Moving _last forward after storing keeps consecutive phases from overlapping.
            Marks.Add(new KeyValuePair<string, double>(name, Ms(now - _last)));
            _last = now;
        }

        /// <summary>
        /// Each phase is rounded to whole milliseconds in invariant culture, giving for example
        /// "load 12, patch 340".
        /// </summary>
        internal static string Line() => "CysaRa start phases in ms: " +
            string.Join(", ", Marks.Select(m =>
                m.Key + " " + Math.Round(m.Value).ToString(CultureInfo.InvariantCulture)).ToArray()) + ".";

        internal static long Now() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Per type, how long hooking it took and how many methods it hooked.
        /// </summary>
        private sealed class HookTime
        {
            internal Type Type;
            internal double Ms;
            internal int Methods;
        }
        private static readonly List<HookTime> Hooks = new List<HookTime>();

        /// <summary>
        /// A methods count of zero or less makes SayHooks count the type as looked at but not
        /// hooked.
        /// </summary>
        internal static void Hook(Type type, long started, int methods)
        {
            Hooks.Add(new HookTime
            {
                Type = type,
                Ms = Ms(Stopwatch.GetTimestamp() - started),
                Methods = methods
            });
        }

        /// <summary>Logs which hooked types cost what, and writes every type's time to a tab-separated file.</summary>
        internal static void SayHooks()
        {
            try
            {
                var hooked = Hooks.Where(h => h.Methods > 0).ToList();
                double hookedMs = hooked.Sum(h => h.Ms);
                double otherMs = Hooks.Where(h => h.Methods <= 0).Sum(h => h.Ms);
                // The slowest list holds at most 40 hooked types, each shown as ms/methods.
                Plugin.Log.LogInfo("CysaRa hook times: " + Hooks.Count + " type(s) looked at, "
                    + hooked.Count + " of them hooked " + hooked.Sum(h => h.Methods) + " method(s) in "
                    + Math.Round(hookedMs).ToString(CultureInfo.InvariantCulture) + " ms, the other types took "
                    + Math.Round(otherMs).ToString(CultureInfo.InvariantCulture) + " ms. Slowest: " + string.Join(", ",
                        hooked.OrderByDescending(h => h.Ms).Take(40).Select(h => h.Type.FullName + " "
                            + Math.Round(h.Ms).ToString(CultureInfo.InvariantCulture) + " ms/"
                            + h.Methods).ToArray()) + ".");
                var tsv = new System.Text.StringBuilder();
                tsv.AppendLine("type\tms\tmethods");
                // Unlike the log line, the file lists unhooked types too, slowest first, with two
                // decimals.
                foreach (var h in Hooks.OrderByDescending(x => x.Ms))
                {
                    tsv.AppendLine(h.Type.FullName + "\t" + h.Ms.ToString("0.00", CultureInfo.InvariantCulture)
                        + "\t" + h.Methods.ToString(CultureInfo.InvariantCulture));
                }
                // Overwrites any earlier file; a failure here or above is logged as a warning
                // instead of being thrown.
                File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "mp-hooktimes.tsv"), tsv.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("hook times: " + e.Message); }
        }
    }
}
