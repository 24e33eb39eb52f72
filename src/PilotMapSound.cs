/*
 * Checks that opening the large world map plays no menu sound, and logs which sources and code
 * produced any sound it hears. Register adds the suite to TestPilot, whose Check first installs
 * Harmony hooks on every public AudioSource Play overload and on ZSFX.Awake. Those hooks append to
 * the shared Calls list only while _watching is true. Meanwhile Watch polls all AudioSources each
 * frame to find ones that started. Check runs one window with the map closed, then three
 * open-and-close cycles, comparing each against the expectations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Watch what happens while the world map is open.
    /// Every place that produces GUI or map audio reports who asked for it,
    /// so the sound that has been heard names the code.
    /// </summary>
    internal static class PilotMapSound
    {
        private const string S = "mapsound";
        private static readonly List<string> Calls = new List<string>();

        internal static void Register()
        {
            // The same key S names the suite here and the test group passed to Run.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "opening the large map starts no sound", Check, 60f);
        }

        private static bool _watching;
        private static Harmony _harmony;

        private static void Hook()
        {
            // Hooks are installed at most once, so repeated Check runs never stack duplicate
            // prefixes. Because _harmony is set before patching, a patch that failed is not
            // retried later.
            if (_harmony != null) return;
            _harmony = new Harmony("cysara.pilot.mapsound");
            var prefix = new HarmonyMethod(typeof(PilotMapSound), nameof(Seen));
            // Each overload is patched on its own, so one failure only logs a warning and the rest
            // stay hooked.
            foreach (MethodInfo m in typeof(AudioSource).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "Play" || m.Name == "PlayOneShot" || m.Name == "PlayDelayed" || m.Name == "PlayScheduled"))
            {
                try { _harmony.Patch(m, prefix: prefix); }
                catch (Exception e) { Plugin.Log.LogWarning("[MPTEST] mapsound could not watch " + m + ": " + e.Message); }
            }
            try
            {
                MethodInfo ctor = AccessTools.Method(typeof(ZSFX), "Awake");
                _harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(PilotMapSound), nameof(Made)));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[MPTEST] mapsound could not watch ZSFX: " + e.Message); }
        }

        private static string Stack()
        {
            // Skipping two frames drops Stack itself and its caller, Seen or Made. At most 14
            // frames are kept, then this class's frames are removed, and the rest are joined
            // innermost first with " < ".
            StackFrame[] frames = new StackTrace(2).GetFrames() ?? new StackFrame[0];
            return string.Join(" < ", frames.Take(14).Select(f => f.GetMethod()).Where(m => m != null && m.DeclaringType != typeof(PilotMapSound)).Select(m => m.DeclaringType?.Name + "." + m.Name));
        }

        private static void Seen(AudioSource __instance, MethodBase __originalMethod)
        {
            // A Harmony prefix runs before the original call, so the clip recorded is the one set
            // at call time.
            if (_watching && __instance != null)
            {
                Calls.Add(__originalMethod.Name + " clip=" + (__instance.clip != null ? __instance.clip.name : "none") + " on " + Path(__instance.transform) + " from " + Stack());
            }
        }

        private static void Made(ZSFX __instance)
        {
            if (_watching && __instance != null)
            {
                // A null clip array counts as empty, and null clips are dropped from the list.
                Calls.Add("ZSFX " + __instance.name + " clips=" + string.Join("/", (__instance.m_audioClips ?? new AudioClip[0]).Where(a => a != null).Select(a => a.name)) + " from " + Stack());
            }
        }

        private static string Path(Transform t)
        {
            var parts = new List<string>();
            // The walk collects names leaf first, and the reverse makes them root first, for
            // example "Canvas/Map/Button".
            while (t != null) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static string Says(AudioSource a)
        {
            // Lists the types of the source's other components, excluding Transform and
            // AudioSource, to help identify what owns it.
            string parts = string.Join(",", a.GetComponents<Component>().Where(x => x != null && !(x is Transform) && !(x is AudioSource)).Select(x => x.GetType().Name));
            return "clip=" + (a.clip != null ? a.clip.name : "none") + " path=" + Path(a.transform) + " parts=" + parts + " loop=" + a.loop + " vol=" + a.volume.ToString("0.00");
        }

        private static IEnumerator Watch(float seconds, List<string> found)
        {
            var before = new Dictionary<AudioSource, float>();
            foreach (AudioSource a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                // -1 marks a source that was silent at the snapshot. Any later play of it counts
                // as a start.
                before[a] = a.isPlaying ? a.time : -1f;
            }
            var told = new HashSet<AudioSource>();
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                foreach (AudioSource a in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                {
                    if (a == null || !a.isPlaying || told.Contains(a)) continue;
                    float past;
                    // A source counts as started if it was not in the snapshot, was silent then,
                    // or restarted. Restarting means its time has fallen more than 0.05 behind the
                    // snapshot. For example, with past 2.0 and time 0.3, 0.35 < 2.0, so it is
                    // reported. Each source is reported once per window.
                    if (before.TryGetValue(a, out past) && past >= 0f && a.time + 0.05f >= past) continue;
                    told.Add(a);
                    found.Add(Says(a));
                }
                // The scan runs once per frame until the real-time deadline passes, so game time
                // scaling does not change the window length.
                yield return null;
            }
        }

        private static IEnumerator Check(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            if (!c.Expect(map != null, "no minimap")) yield break;
            Hook();
            // Starting from the small map with a 4 s pause lets earlier sounds settle before any
            // window.
            map.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSecondsRealtime(4f);

            // One window with the map closed first tells what was already
            // playing nearby, so the opening is read against that rather than
            // against nothing at all.
            var quiet = new List<string>();
            Calls.Clear();
            _watching = true;
            yield return Watch(3f, quiet);
            _watching = false;
            var quietCalls = new List<string>(Calls);

            for (int i = 0; i < 3; i++)
            {
                var found = new List<string>();
                Calls.Clear();
                _watching = true;
                // The window takes its baseline before the map opens, so sources started by the
                // mode switch itself count as started.
                IEnumerator window = Watch(3f, found);
                // MoveNext runs the snapshot and the first scan before the switch. Yielding the
                // same enumerator then resumes it rather than starting it over.
                window.MoveNext();
                map.SetMapMode(Minimap.MapMode.Large);
                yield return window;
                _watching = false;
                // The toggle is read while the large map is still open, before switching back.
                bool ticked = map.m_publicPosition != null && map.m_publicPosition.isOn;
                map.SetMapMode(Minimap.MapMode.Small);
                c.Put("open_" + i + "_visible_ticked", ticked);
                if (Parties.ForceMap) c.Expect(ticked, "Visible on map is not shown ticked while the server forces it");
                c.Put("open_" + i + "_sources", found.Count);
                c.Put("open_" + i + "_calls", Calls.Count);
                foreach (string f in found.Take(12)) Plugin.Log.LogWarning("[MPTEST] mapsound open " + i + " started: " + f);
                foreach (string f in Calls.Take(12)) Plugin.Log.LogWarning("[MPTEST] mapsound open " + i + " call: " + f);
                // Started sources count only by a Ui_Click clip name. Hook calls also count by the
                // text Minimap or ButtonSfx anywhere in their clip, path or stack.
                var ui = found.Where(f => f.Contains("Ui_Click"))
                    .Concat(Calls.Where(f => f.Contains("Minimap") || f.Contains("ButtonSfx") || f.Contains("Ui_Click")))
                    .ToList();
                c.Put("open_" + i + "_ui_sounds", ui.Count);
                c.Expect(ui.Count == 0, "a menu sound played while the large map was open: " + string.Join(" | ", ui.Take(4)));
                // The pause keeps the next window's snapshot from catching this cycle's sounds
                // mid-play.
                yield return new WaitForSecondsRealtime(4f);
            }

            // The closed-map results are only recorded and logged, never checked by an
            // expectation.
            c.Put("quiet_sources", quiet.Count);
            c.Put("quiet_calls", quietCalls.Count);
            foreach (string f in quiet.Concat(quietCalls)) Plugin.Log.LogWarning("[MPTEST] mapsound quiet window: " + f);
        }
    }
}
