/*
 * Times this mod's own Harmony patch methods, its behaviours' Update-style methods and its Plugin
 * tick handlers, one measurement window at a time, and writes the results as tab-separated
 * reports. The "hookcost" suite must run first: Install finds the methods and wraps each one with
 * Pre and Fin, and it hooks Begin and End onto the pilot's StartMeasure and StopMeasure. Between
 * those two calls Pre and Fin add into Live, and End copies Live into a Window. The "hookcostdump"
 * suite then turns every stored Window into report rows. Pre, Fin, Begin and End share the static
 * depth stack and the _on flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // What our own patch methods cost per frame.
    //
    // A prefix notes the time when a wrapped method starts. A finaliser notes
    // it again when the method ends. On the main thread we keep a running
    // total of time spent in nested wrapped calls, so each method is charged
    // only for its own body ("self"). The full time including nested calls is
    // kept as "incl". Work done on other threads is not counted.
    internal static class PilotHookCost
    {
        /// <summary>
        /// Suite name for the arming run; Dump reports under the same name.
        /// </summary>
        private const string S = "hookcost";

        private sealed class Stat
        {
            /// <summary>
            /// Calls counts finished calls; Incl, Self and Max are Stopwatch ticks, and Max is the
            /// largest self time of any single call.
            /// </summary>
            public long Calls, Incl, Self, Max;
        }

        // The totals, keyed by the wrapped method, and what each one patches.
        private static readonly Dictionary<MethodBase, Stat> Live = new Dictionary<MethodBase, Stat>();
        /// <summary>
        /// Maps each wrapped method to labels for what it hooks: "Type.Method" of each patched
        /// original, "unity Update" and the like, or "Plugin tick".
        /// </summary>
        private static readonly Dictionary<MethodBase, HashSet<string>> Targets = new Dictionary<MethodBase, HashSet<string>>();
        /// <summary>
        /// One snapshot per closed window, only ever added to here, so a dump reports every window
        /// since arming.
        /// </summary>
        private static readonly List<Window> Windows = new List<Window>();
        private static Harmony _h;
        private static bool _on;
        private static int _depth;
        /// <summary>
        /// Child[d] holds the ticks spent in finished wrapped calls nested directly under the open
        /// call at depth d; slot 0 is the top level.
        /// </summary>
        private static readonly long[] Child = new long[512];
        private static int _frame0;
        private static float _t0;
        /// <summary>
        /// Stays -1 until Install runs, so Pre records nothing before then.
        /// </summary>
        private static int _main = -1;
        private static string _name = "";

        private sealed class Window
        {
            public string Name;
            public int Frames;
            public double Seconds;
            public Dictionary<MethodBase, Stat> Stats;
        }

        internal static void Register()
        {
            // Arming and dumping are separate suites, so the wrappers can stay in place across
            // several measured runs before the report is written.
            TestPilot.Suites[S] = Arm;
            TestPilot.Suites["hookcostdump"] = Dump;
        }

        // -----------------------------------------------------------------
        // The recorder. Pre and Fin wrap every measured method; Begin and End
        // open and close a window around the pilot's own measurement.
        // -----------------------------------------------------------------
        private static void Pre(out long __state)
        {
            // A zero state tells Fin that this call was not timed.
            __state = 0L;
            if (!_on || Thread.CurrentThread.ManagedThreadId != _main)
            {
                return;
            }
            // At the 511th nesting level depth stops growing, so deeper calls share the last slot
            // rather than overrunning the array.
            if (_depth < Child.Length - 1)
            {
                _depth++;
                // The new level starts with no child time.
                Child[_depth] = 0L;
            }
            __state = Stopwatch.GetTimestamp();
        }

        private static void Fin(long __state, MethodBase __originalMethod)
        {
            // Untimed calls leave the depth stack untouched, which keeps Pre and Fin balanced.
            if (__state == 0L)
            {
                return;
            }
            long incl = Stopwatch.GetTimestamp() - __state;
            // Read the children's time before popping, since this slot is reused by the next call
            // at the same depth.
            long kids = Child[_depth];
            if (_depth > 0)
            {
                _depth--;
            }
            // Charge the whole call to the parent's child total. Example: an outer call takes 100
            // ticks and a nested wrapped call takes 30; the inner Fin adds 30 to the outer slot,
            // so the outer self is 100 − 30 = 70.
            Child[_depth] += incl;
            // The stack bookkeeping is already done, so a missing original only skips the stats.
            if (__originalMethod == null)
            {
                return;
            }
            Stat s;
            if (!Live.TryGetValue(__originalMethod, out s))
            {
                s = new Stat();
                Live[__originalMethod] = s;
            }
            s.Calls++;
            s.Incl += incl;
            s.Self += incl - kids;
            if (incl - kids > s.Max)
            {
                s.Max = incl - kids;
            }
        }

        private static void Begin(TestPilot __instance)
        {
            // Each window starts from empty totals; End has already copied the previous window's
            // totals out.
            Live.Clear();
            _depth = 0;
            Child[0] = 0L;
            _frame0 = Time.frameCount;
            _t0 = Time.realtimeSinceStartup;
            _name = __instance?.Running ?? "";
            // Set last, after every reset, so no wrapped call records against stale state.
            _on = true;
        }

        private static void End()
        {
            if (!_on)
            {
                return;
            }
            // Clearing the flag first stops any further Fin calls from adding to Live while it is
            // copied.
            _on = false;
            Windows.Add(new Window
            {
                Name = _name,
                Frames = Math.Max(1, Time.frameCount - _frame0),
                Seconds = Time.realtimeSinceStartup - _t0,
                Stats = Live.ToDictionary(kv => kv.Key, kv => new Stat
                {
                    Calls = kv.Value.Calls,
                    Incl = kv.Value.Incl,
                    Self = kv.Value.Self,
                    Max = kv.Value.Max
                })
            });
        }

        private static string Name(MethodBase m)
        {
            // "CysaRa." is removed last, so the longer prefixes match first. Example:
            // "CysaRa.Patches.Foo" with method Bar gives "Foo.Bar".
            return (m.DeclaringType?.FullName ?? "?")
                .Replace("CysaRa.Content.", "")
                .Replace("CysaRa.Patches.", "")
                .Replace("CysaRa.", "")
                + "." + m.Name;
        }

        // -----------------------------------------------------------------
        // The wrappers are installed from the suite body, not at registration.
        // -----------------------------------------------------------------
        private static System.Collections.IEnumerator Arm(TestPilot t)
        {
            // 600 is passed as the last argument to Run; Install does the work over several
            // frames.
            yield return t.Run(
                S,
                "timing wrappers on every CysaRa patch method",
                c => Install(t, c),
                600f);
        }

        private static System.Collections.IEnumerator Install(TestPilot t, TestPilot.Check c)
        {
            // Only calls on this thread are timed from now on.
            _main = Thread.CurrentThread.ManagedThreadId;
            _h = new Harmony("mpmeasure1130");

            var patchMethods = new HashSet<MethodInfo>();
            var shape = new System.Text.StringBuilder();
            shape.AppendLine("original\tmp_patch_methods\tmp_transpilers\tmp_classes\tother_owners");
            int originals = 0, plugins = 0;
            // ToList takes a snapshot before this method adds patches of its own.
            foreach (var orig in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(orig);
                if (info == null)
                {
                    continue;
                }
                // Only patch methods owned by "cysara" are timed; patches by other owners are
                // listed by owner name only.
                var mine = info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)
                    .Where(p => p.owner == "cysara" && p.PatchMethod != null).ToList();
                // Transpilers are counted for the shape file only.
                var tr = info.Transpilers.Where(p => p.owner == "cysara" && p.PatchMethod != null).ToList();
                if (mine.Count + tr.Count == 0)
                {
                    continue;
                }
                originals++;
                // Distinct classes per original; the same class patching two originals is counted
                // once for each.
                int classes = mine.Concat(tr).Select(p => p.PatchMethod.DeclaringType).Distinct().Count();
                plugins += classes;
                string others = string.Join(" ", info.Owners.Where(w => w != "cysara").ToArray());
                shape.AppendLine(orig.DeclaringType?.Name + "." + orig.Name + "\t" + mine.Count + "\t"
                    + tr.Count + "\t" + classes + "\t" + others);
                foreach (var p in mine)
                {
                    patchMethods.Add(p.PatchMethod);
                    HashSet<string> w;
                    if (!Targets.TryGetValue(p.PatchMethod, out w))
                    {
                        w = new HashSet<string>();
                        Targets[p.PatchMethod] = w;
                    }
                    // One patch method can hook several originals, so its labels are gathered into
                    // a set.
                    w.Add(orig.DeclaringType?.Name + "." + orig.Name);
                }
            }
            // Transpilers are only counted; they are not wrapped.
            try
            {
                // One row per original touched by a "cysara" patch; a failed write becomes a note
                // instead of failing the check.
                File.WriteAllText(Path.Combine(t.OutDir, "hookshape-" + t.Tag + ".tsv"), shape.ToString());
            }
            catch (Exception ex)
            {
                c.Note("shape file: " + ex.Message);
            }
            c.Put("originals", originals);
            c.Put("class_rebuilds_at_start", plugins);

            // MonoBehaviour Update/LateUpdate/FixedUpdate/OnGUI of our own
            // behaviours are not Harmony patches. Time them too.
            int behaviours = 0;
            foreach (var plugin in AccessTools.GetTypesFromAssembly(typeof(CysaRa.Plugin).Assembly))
            {
                // Skips generic types, non-MonoBehaviours and the pilot's own types, so the
                // measuring code is not timed.
                if (plugin == null || plugin.ContainsGenericParameters
                    || !typeof(MonoBehaviour).IsAssignableFrom(plugin) || plugin == typeof(TestPilot)
                    || plugin.Name.StartsWith("Pilot", StringComparison.Ordinal))
                {
                    continue;
                }
                foreach (var name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    // Only a parameterless method declared on the type itself is taken, not an
                    // inherited one.
                    var m = plugin.GetMethod(name, BindingFlags.Public | BindingFlags.Instance
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // Add returns false for a method that is already listed, so no method gets two
                    // wrappers and its earlier labels are kept.
                    if (m != null && patchMethods.Add(m))
                    {
                        Targets[m] = new HashSet<string> { "unity " + name };
                        behaviours++;
                    }
                }
            }
            // The handlers of our own Plugin tick loop.
            int ticks = 0;
            // Reads Plugin's static Ticks array of delegates; a null array is treated as empty.
            foreach (var f in Traverse.Create(typeof(CysaRa.Plugin)).Field("Ticks").GetValue<System.Action[]>() ?? new System.Action[0])
            {
                var m = f?.Method;
                if ((object)m != null && patchMethods.Add(m))
                {
                    Targets[m] = new HashSet<string> { "Plugin tick" };
                    ticks++;
                }
            }
            c.Put("behaviour_updates", behaviours);
            c.Put("plugin_ticks", ticks);
            // Gives up a frame between finding the methods and patching them.
            yield return null;

            var pre = new HarmonyMethod(AccessTools.Method(typeof(PilotHookCost), nameof(Pre)));
            var fin = new HarmonyMethod(AccessTools.Method(typeof(PilotHookCost), nameof(Fin)));
            int ok = 0, bad = 0, skipped = 0, done = 0;
            // Count how long the wrapping itself takes.
            var sw = Stopwatch.StartNew();
            foreach (var m in patchMethods.ToList())
            {
                // Generic or abstract methods and this class's own methods are skipped; wrapping
                // Pre or Fin would time the timer.
                if (m.IsGenericMethodDefinition || m.ContainsGenericParameters
                    || m.DeclaringType == null || m.DeclaringType.ContainsGenericParameters
                    || m.DeclaringType == typeof(PilotHookCost) || m.IsAbstract)
                {
                    skipped++;
                    continue;
                }
                try
                {
                    _h.Patch(m, prefix: pre, postfix: null, transpiler: null, finalizer: fin, ilmanipulator: null);
                    ok++;
                }
                catch (Exception ex)
                {
                    bad++;
                    // Every failure is counted, but only the first eight are written out as notes.
                    if (bad <= 8)
                    {
                        c.Note(Name(m) + ": " + ex.GetType().Name + " " + ex.Message);
                    }
                }
                // Patching yields a frame after every 40 methods, so wrap_ms also includes the
                // time of those frames.
                if (++done % 40 == 0)
                {
                    yield return null;
                }
            }
            // Open a window when the pilot starts measuring.
            _h.Patch(AccessTools.Method(typeof(TestPilot), "StartMeasure"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(PilotHookCost), nameof(Begin))));
            // Close it before the pilot stops measuring.
            _h.Patch(AccessTools.Method(typeof(TestPilot), "StopMeasure"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(PilotHookCost), nameof(End))));
            c.Put("patch_methods", patchMethods.Count);
            c.Put("wrapped", ok);
            c.Put("failed", bad);
            c.Put("skipped", skipped);
            c.Put("wrap_ms", sw.ElapsedMilliseconds);
        }

        private static System.Collections.IEnumerator Dump(TestPilot t)
        {
            yield return t.Run(S, "what the CysaRa patch methods cost per frame", c => Write(t, c));
        }

        // The time, in microseconds per frame. Self is what the method body
        // cost; incl is the method body plus the wrapped calls it made.
        private static string Us(double ticks, int frames)
        {
            // Example: at 10,000,000 ticks per second, 1,200,000 ticks over 120 frames gives
            // 1,200,000 × 1e6 / 1e7 / 120 = "1000.0".
            return (ticks * 1e6 / Stopwatch.Frequency / frames).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static void Write(TestPilot t, TestPilot.Check c)
        {
            var tsv = new System.Text.StringBuilder();
            tsv.AppendLine("window\tkind\trank\tname\ttargets\tcalls_per_frame\tself_us_per_frame"
                + "\tincl_us_per_frame\tself_us_per_call\tmax_ms");
            int wi = 0;
            foreach (var win in Windows)
            {
                wi++;
                string p = "w" + wi;
                // Example: 2 seconds over 120 frames gives 16.67 ms per frame.
                double frameMs = win.Seconds * 1000.0 / win.Frames;
                // Self times are summed rather than incl times, so nested calls are not counted
                // twice.
                double all = win.Stats.Values.Sum(s => s.Self);
                c.Put(p + "_name", win.Name);
                c.Put(p + "_frames", win.Frames);
                c.Put(p + "_frame_ms", frameMs.ToString("0.00", CultureInfo.InvariantCulture));
                c.Put(p + "_mp_patch_us_per_frame", Us(all, win.Frames));
                c.Put(p + "_mp_calls_per_frame", (win.Stats.Values.Sum(s => s.Calls) / (double)win.Frames)
                    .ToString("0", CultureInfo.InvariantCulture));

                var bySelf = win.Stats.OrderByDescending(kv => kv.Value.Self).ToList();
                // Cost and spikes together: the worst single call matters as
                // much as the per-frame average.
                c.Put(p + "_top", string.Join(", ", bySelf.Take(12)
                    .Select(kv => Name(kv.Key) + " " + Us(kv.Value.Self, win.Frames) + "us").ToArray()));
                // Max is in ticks and is turned into milliseconds for a single call.
                c.Put(p + "_spikes", string.Join(", ", win.Stats.OrderByDescending(kv => kv.Value.Max).Take(10)
                    .Select(kv => Name(kv.Key) + " " + (kv.Value.Max * 1000.0 / Stopwatch.Frequency)
                        .ToString("0.0", CultureInfo.InvariantCulture) + "ms").ToArray()));

                int rank = 0;
                // Rows are the top 150 by self time, then the top 30 by worst call; Distinct keeps
                // only the first entry for a method in both lists, so rank follows the order of
                // the joined list.
                foreach (var kv in bySelf.Take(150).Concat(win.Stats.OrderByDescending(kv2 => kv2.Value.Max).Take(30)).Distinct())
                {
                    rank++;
                    string who;
                    HashSet<string> w;
                    who = Targets.TryGetValue(kv.Key, out w) ? string.Join(" ", w.ToArray()) : "";
                    tsv.AppendLine(win.Name + "\tmethod\t" + rank + "\t" + Name(kv.Key) + "\t" + who + "\t"
                        + (kv.Value.Calls / (double)win.Frames).ToString("0.0", CultureInfo.InvariantCulture) + "\t"
                        + Us(kv.Value.Self, win.Frames) + "\t" + Us(kv.Value.Incl, win.Frames) + "\t"
                        + (kv.Value.Calls > 0 ? (kv.Value.Self * 1e6 / Stopwatch.Frequency / kv.Value.Calls)
                            .ToString("0.00", CultureInfo.InvariantCulture) : "0") + "\t"
                        + (kv.Value.Max * 1000.0 / Stopwatch.Frequency).ToString("0.00", CultureInfo.InvariantCulture));
                }

                // Sums the self time and calls of every method on the same declaring type.
                var byClass = win.Stats.GroupBy(kv => kv.Key.DeclaringType?.FullName ?? "?")
                    .Select(g => new { Name = g.Key, Self = g.Sum(kv => (double)kv.Value.Self), Calls = g.Sum(kv => kv.Value.Calls) })
                    .OrderByDescending(x => x.Self).ToList();
                c.Put(p + "_top_classes", string.Join(", ", byClass.Take(12)
                    .Select(x => x.Name.Replace("CysaRa.Content.", "").Replace("CysaRa.Patches.", "")
                        + " " + Us(x.Self, win.Frames) + "us").ToArray()));
                rank = 0;
                foreach (var x in byClass.Take(80))
                {
                    rank++;
                    tsv.AppendLine(win.Name + "\tclass\t" + rank + "\t" + x.Name + "\t" + "\t"
                        + (x.Calls / (double)win.Frames).ToString("0.0", CultureInfo.InvariantCulture) + "\t"
                        + Us(x.Self, win.Frames) + "\t" + "\t");
                }
            }
            try
            {
                // Written after all windows are done; a failed write becomes a note, like the
                // shape file.
                File.WriteAllText(Path.Combine(t.OutDir, "hookcost-" + t.Tag + ".tsv"), tsv.ToString());
            }
            catch (Exception ex)
            {
                c.Note("cost file: " + ex.Message);
            }
            c.Put("windows", Windows.Count);
        }
    }
}
