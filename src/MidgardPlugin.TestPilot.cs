/*
 * Reads test arguments from the command line and an optional flag file and, when -mptest names
 * suites, creates a persistent Unity object that drives an ingame test run. The Main coroutine
 * opens a JSON-lines result file and waits for the menu or a player. For a solo run it starts a
 * world through the startup menu's private members, then waits until the local player stands in a
 * loaded zone and prepares the tester. It runs each requested suite through Guard, with suites
 * ending in "write" moved last, and suites call Run once per check. Run steps nested enumerators
 * itself, applies a timeout, and fails a check when the log listener counted error lines during
 * it. Line is the single writer of results and tallies pass, fail and skip, while Update samples
 * frame times and performs the delayed quit that Finish schedules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Automated ingame test pilot. Runs only when the command line or the flag
    /// file carries -mptest "suite,suite...". Each suite logs one json line per
    /// check to &lt;out dir&gt;/&lt;tag&gt;-&lt;suites&gt;-&lt;time&gt;.jsonl.
    /// </summary>
    internal sealed class TestPilot : MonoBehaviour
    {
        // the save source the test character and the test world are kept under
        private const FileHelpers.FileSource TestSource = (FileHelpers.FileSource)2;

        /// <summary>
        /// Set only after argument parsing has succeeded; the log listener ignores every event
        /// while this is null, so nothing is counted before Boot is done.
        /// </summary>
        internal static TestPilot Instance;
        internal string OutDir;
        internal bool Joining;      // joining a server instead of starting a solo world
        internal bool KeepOpen;     // stay in the game after the run instead of quitting
        internal string Running;    // the suite, and the check within it, under way; null between suites
        /// <summary>
        /// Opened by Main and set back to null by Finish; after that, Line only writes to the log.
        /// </summary>
        private StreamWriter _out;
        private string _outPath;
        /// <summary>
        /// Set by StartMeasure and cleared by StopMeasure; while true, Update records each frame's
        /// time and heap growth.
        /// </summary>
        private bool _measuring;
        /// <summary>
        /// Counts every error line the listener accepted over the whole run; Run compares it before
        /// and after a check to find errors logged during that check.
        /// </summary>
        private int _errors;
        /// <summary>
        /// Platform prefs read at the start of Main and written back in Finish.
        /// </summary>
        private string _prevProfile;
        private string _prevWorld;
        private int _pass;
        private int _fail;
        private int _skip;
        private string _lastErrorText;
        /// <summary>
        /// Last heap reading; zero means there is no baseline yet, and Update then adds nothing to
        /// _allocated.
        /// </summary>
        private long _lastMem;
        private bool _suiteMeasuring;
        private int _suiteGc;
        /// <summary>
        /// Sum of positive heap growth between frames only; drops caused by a collection are not
        /// subtracted.
        /// </summary>
        private long _allocated;
        private int _gcAtStart;

        // Boot: read the flag file, make the object, share the instance,
        // register the suites.
        internal static void Boot()
        {
            // Any failure while booting is logged as a warning and leaves the pilot off, rather
            // than escaping from Boot.
            try
            {
                // Copied into a list so the flag file's tokens can be appended after the real
                // arguments.
                List<string> args = Environment.GetCommandLineArgs().ToList();
                // the flag file carries arguments for launches that cannot pass a
                // command line
                string flag = Path.Combine(BepInEx.Paths.ConfigPath, "cysara-testpilot.flag");
                if (File.Exists(flag))
                {
                    // Split on whitespace, so a value containing spaces becomes several tokens.
                    // Arg takes the first match, so when a name appears both on the command line
                    // and in the file, the command-line value wins.
                    args.AddRange(File.ReadAllText(flag).Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                }
                // The keepall1126mixed server helper runs with or without suites of its own.
                if (args.Contains(PilotKeepAll1126.ServeFlag))
                {
                    // Called before the -mptest check, so the server helper runs even when no
                    // suites are requested.
                    PilotKeepAll1126.Serve();
                }
                int i = args.IndexOf("-mptest");
                // A value must follow -mptest. If -mptest is the last argument or is absent, no
                // pilot object is created.
                if (i < 0 || i + 1 >= args.Count)
                {
                    return;
                }
                GameObject go = new GameObject("CysaRaTestPilot");
                // Kept alive across scene loads so the pilot survives the switch from the menu to
                // the world that StartSolo triggers.
                UnityEngine.Object.DontDestroyOnLoad(go);
                TestPilot pilot = go.AddComponent<TestPilot>();
                // For example, "loot,,perf" gives ["loot", "perf"], because empty pieces are
                // dropped.
                pilot.SuiteNames = args[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                pilot.WorldName = Arg(args, "-mptest-world", pilot.WorldName);
                // Lowercased before StartSolo uses it to find or create the profile.
                pilot.CharName = Arg(args, "-mptest-char", pilot.CharName).ToLowerInvariant();
                pilot.Seed = Arg(args, "-mptest-seed", pilot.Seed);
                pilot.Tag = Arg(args, "-mptest-tag", pilot.Tag);
                pilot.OutDir = Arg(args, "-mptest-out", Path.Combine(Paths.BepInExRootPath, "mptest-results"));
                pilot.Joining = args.Contains("-joinserverwithcharacter");
                pilot.KeepOpen = args.Contains("-mptest-keep");
                // When given, the directory is created and set as the save data path before
                // StartSolo looks up any profile or world.
                string savedir = Arg(args, "-mptest-savedir", "");
                if (savedir.Length > 0)
                {
                    Directory.CreateDirectory(savedir);
                    Utils.SetSaveDataPath(savedir);
                }
                // Set before the suites register and before the listener is added.
                Instance = pilot;
                // Main later looks suites up by name in Suites, ignoring case; a requested name
                // that is not found there is written as a SKIP line.
                PilotLoot.Register();
                PilotMore.Register();
                PilotDev5.Register();
                PilotPerf.Register();
                PilotRingJump.Register();
                PilotCoinWeight.Register();
                PilotPovSweep.Register();
                PilotHits.Register();
                PilotFix1207.Register();
                PilotHeavy1201.Register();
                PilotHookCost.Register();
                PilotRedOneRig1201.Register();
                // Added last, so error counting begins only once the pilot is fully set up.
                BepInEx.Logging.Logger.Listeners.Add(new Listener());
                Plugin.Log.LogWarning("[MPTEST] test pilot awake: suites " + string.Join(",", pilot.SuiteNames)
                    + ", world " + pilot.WorldName + ", character " + pilot.CharName
                    + (pilot.Joining ? ", joining a server" : "") + (savedir.Length > 0 ? ", saves in " + savedir : ""));
            }
            catch (Exception e)
            {
                // The plugin log may itself be missing here, hence the null-conditional call.
                Plugin.Log?.LogWarning("[MPTEST] test pilot could not start: " + e);
            }
        }

        /// <summary>
        /// Returns the token after the first occurrence of name, or fallback when the name is
        /// absent or is the last token.
        /// </summary>
        private static string Arg(List<string> args, string name, string fallback)
        {
            int i = args.IndexOf(name);
            return i >= 0 && i + 1 < args.Count ? args[i + 1] : fallback;
        }

        /// <summary>
        /// The "[MPTEST]" prefix marks pilot lines; the listener skips error lines that start with
        /// it.
        /// </summary>
        internal static void Log(string text) => Plugin.Log.LogInfo("[MPTEST] " + text);



        // Lines the platform writes that are not failures of a check; the log
        // listener does not count them as errors.
        private static readonly string[] PlatformNoise =
        {
            "Unmounting depot failed", "Failed to end batch! No batch in progress", "s_instance was null"
        };

        /// <summary>
        /// Ordinal, case-sensitive substring match against each entry of PlatformNoise.
        /// </summary>
        internal static bool Noise(string text)
        {
            foreach (string n in PlatformNoise)
            {
                if (text.IndexOf(n, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Groups errors by source plus the first line of text, cut to 300 characters. Only the
        /// first occurrence of a group stores its text (up to 2000 characters) in _errorLines,
        /// while every occurrence replaces _lastErrorText (up to 1500 characters). For example, the
        /// same exception logged five times gives one key with a count of 5 and one stored line.
        /// </summary>
        private void SawError(string source, string text)
        {
            _errors++;
            // Only the first line forms the key, so reports that differ further down their text
            // are still grouped together.
            string key = text.Split('\n')[0];
            if (key.Length > 300)
            {
                key = key.Substring(0, 300);
            }
            key = source + ": " + key;
            if (_errorCounts.TryGetValue(key, out int c))
            {
                _errorCounts[key] = c + 1;
            }
            else
            {
                _errorCounts[key] = 1;
                _errorLines.Add(source + ": " + (text.Length > 2000 ? text.Substring(0, 2000) : text));
            }
            _lastErrorText = source + ": " + (text.Length > 1500 ? text.Substring(0, 1500) : text);
        }



        // the runner

        private void Start() => StartCoroutine(Main());

        /// <summary>
        /// Samples frame time in milliseconds, so a frame of 0.0166 s is stored as 16.6. Update
        /// also fires the quit that Finish schedules.
        /// </summary>
        private void Update()
        {
            if (_measuring)
            {
                _frames.Add(Time.unscaledDeltaTime * 1000f);
                long mem = GC.GetTotalMemory(false);
                // Only growth is added; a frame where a collection shrank the heap contributes
                // nothing.
                if (_lastMem > 0 && mem > _lastMem)
                {
                    _allocated += mem - _lastMem;
                }
                _lastMem = mem;
            }
            if (_suiteMeasuring)
            {
                _suiteFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            // -1 means no quit is pending. It is reset before quitting so the quit fires once.
            if (_quitAt > 0 && Time.realtimeSinceStartup > _quitAt)
            {
                _quitAt = -1;
                Application.Quit();
            }
        }

        private IEnumerator Main()
        {
            // Read before anything starts the world, so Finish can write these values back.
            _prevProfile = PlatformPrefs.GetString("profile", "");
            _prevWorld = PlatformPrefs.GetString("world", "");
            Directory.CreateDirectory(OutDir);
            string when = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string suiteTag = string.Join("+", SuiteNames);
            // Counts the '+'-separated pieces that fall within the first 60 characters, a cut-off
            // piece included, and appends the suite count minus that number followed by "more".
            if (suiteTag.Length > 60)
            {
                suiteTag = suiteTag.Substring(0, 60) + "+" + (SuiteNames.Length - suiteTag.Substring(0, 60).Split('+').Length) + "more";
            }
            // The file name is built from tag, suites and time, for example
            // "solo-loot+perf-<time>.jsonl".
            _outPath = Path.Combine(OutDir, Tag + "-" + suiteTag + "-" + when + ".jsonl");
            // The UTF-8 encoding is created without a byte-order mark, so the first line parses as
            // plain JSON. AutoFlush writes each line out as soon as it is written.
            _out = new StreamWriter(_outPath, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            Line("run", "start", "INFO", "CysaRa " + Plugin.VersionForReports + ", world " + WorldName + ", character " + CharName + ", tag " + Tag, 0f, null);

            // Waits for either the main menu or a player; a run that joins a server may get a
            // player without driving the menu.
            while (FejdStartup.instance == null && Player.m_localPlayer == null)
            {
                yield return null;
            }
            if (!Joining && Player.m_localPlayer == null)
            {
                // Waits three seconds before driving the menu from code.
                yield return new WaitForSecondsRealtime(3);
                bool launched = false;
                try
                {
                    launched = StartSolo();
                }
                catch (Exception e)
                {
                    Line("run", "menu", "FAIL", "could not start the world: " + e, 0f, null);
                }
                // A launch fails either by throwing or by returning false. Finish still writes the
                // summary and schedules the quit.
                if (!launched)
                {
                    Finish();
                    yield break;
                }
            }
            float waited = 0;
            // The 600 s budget adds up unscaled frame time, so a changed time scale does not
            // stretch it.
            while (!InWorld() && waited < 600)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!InWorld())
            {
                Line("run", "enter world", "FAIL", "never reached the world in 600 s", waited, null);
                Finish();
                yield break;
            }
            Line("run", "enter world", "PASS", "in the world after " + waited.ToString("0.0", CultureInfo.InvariantCulture) + " s, server "
                + (ZNet.instance.IsServer() ? "local" : "remote"), waited, null);
            // Waits 8 s after arrival, then prepares the tester, then waits 2 s before the first
            // suite.
            yield return new WaitForSecondsRealtime(8);
            PrepareTester();
            yield return new WaitForSecondsRealtime(2);

            // Suites that write state for a later session run last, after
            // anything that can kill the tester.
            string[] order = WritesLast(SuiteNames);
            foreach (string suiteName in order)
            {
                Func<TestPilot, IEnumerator> suite;
                if (!Suites.TryGetValue(suiteName, out suite))
                {
                    Line(suiteName, "suite", "SKIP", "no such suite", 0f, null);
                    continue;
                }
                // Each suite begins with a live tester, waiting for a respawn when needed.
                yield return EnsureAlive(suiteName);
                Log("suite " + suiteName + " begins");
                float sStart = Time.realtimeSinceStartup;
                // Per-suite frame and collection counters are reset here, so SuiteFrames reports
                // only this suite's span.
                _suiteFrames.Clear();
                _suiteGc = GC.CollectionCount(0);
                _suiteMeasuring = true;
                Running = suiteName;
                // Guard confines an exception to this suite's FAIL line; the following suites
                // still run.
                yield return Guard(suiteName, "suite body", suite(this));
                Running = null;
                _suiteMeasuring = false;
                SuiteFrames(suiteName, Time.realtimeSinceStartup - sStart);
                Log("suite " + suiteName + " ends in " + (Time.realtimeSinceStartup - sStart).ToString("0.0", CultureInfo.InvariantCulture) + " s");
            }
            // Saving goes through Guard as well, so a throw there is written as a FAIL line and
            // Finish still runs.
            yield return Guard("run", "save", SaveAll());
            Finish();
        }

        // Moves the suites whose names end in "write" behind all others and
        // keeps the order otherwise.
        internal static string[] WritesLast(string[] names)
        {
            // Stable partition: ["awrite", "b", "cwrite", "d"] becomes ["b", "d", "awrite",
            // "cwrite"]. The match is ordinal and case-sensitive, so "AWRITE" stays where it is.
            string[] all = names.Where(n => !n.EndsWith("write", StringComparison.Ordinal))
                .Concat(names.Where(n => n.EndsWith("write", StringComparison.Ordinal))).ToArray();
            // Logs only when the reorder actually changed the order.
            if (!all.SequenceEqual(names))
            {
                Log("suites that write state for the next session run last, after anything that can kill the tester: " + string.Join(",", all));
            }
            return all;
        }

        // Runs the wrapped generator one MoveNext at a time so a suite that
        // throws fails its own line instead of killing the run.
        private IEnumerator Guard(string suite, string name, IEnumerator body)
        {
            // Current is yielded outside the try, because C# does not allow yield return inside a
            // try block that has a catch clause.
            while (true)
            {
                object current;
                try
                {
                    if (!body.MoveNext())
                    {
                        break;
                    }
                    current = body.Current;
                }
                catch (Exception e)
                {
                    // Checks run through Run catch their own exceptions, so an exception that
                    // reaches this point was thrown by suite code between checks.
                    Line(suite, name, "FAIL", "suite threw outside a check: " + e, 0f, null);
                    break;
                }
                yield return current;
            }
        }

        // Waits up to 120 s for a dead or missing tester to come back, then
        // prepares it again.
        internal IEnumerator EnsureAlive(string suite)
        {
            // Returns at once when the tester exists and is not dead.
            Player p = Player.m_localPlayer;
            if (p != null && !((Character)p).IsDead())
            {
                yield break;
            }
            Line(suite, "tester died before this point", "INFO", "waiting for the respawn", 0f, null);
            float waited = 0;
            // Keeps waiting while the player is missing, dead or not in the world, for up to 120
            // s. After that the pilot carries on regardless.
            while ((Player.m_localPlayer == null || ((Character)Player.m_localPlayer).IsDead() || !InWorld()) && waited < 120)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // After the wait, PrepareTester applies god mode, food and full health again to the
            // new body.
            yield return new WaitForSecondsRealtime(5);
            PrepareTester();
        }
        /// <summary>
        /// Drives one check to a single result line. The default timeout is 120 s of real time,
        /// counted from the start of the check.
        /// </summary>
        internal IEnumerator Run(string suite, string name, Func<Check, IEnumerator> body, float timeout = 120)
        {
            // A check never starts without a live tester.
            if (Player.m_localPlayer == null || ((Character)Player.m_localPlayer).IsDead())
            {
                yield return EnsureAlive(suite);
            }
            Check check = new Check(suite, name);
            // The previous Running value is saved and restored at the end, so a check run inside a
            // suite leaves the suite name in place afterwards.
            string runningBefore = Running;
            Running = suite + "/" + name;
            int errBefore = _errors;
            // Cleared so that last_error can only show an error logged during this check.
            _lastErrorText = null;
            float t0 = Time.realtimeSinceStartup;
            IEnumerator body_ = null;
            // If creating the enumerator throws, body_ stays null, the loop is skipped and the
            // check fails with the exception text.
            try
            {
                body_ = body(check);
            }
            catch (Exception e)
            {
                check.Fail("threw: " + e);
            }
            // Nested enumerators yielded by the body are stepped here instead of being handed to
            // Unity, so their exceptions are caught and the timeout covers them. Nesting is capped
            // at 16 levels; deeper ones are yielded to Unity as they are.
            Stack<IEnumerator> nested = new Stack<IEnumerator>();
            while (body_ != null)
            {
                object current;
                try
                {
                    IEnumerator top = nested.Count > 0 ? nested.Peek() : body_;
                    if (!top.MoveNext())
                    {
                        if (nested.Count == 0)
                        {
                            break;
                        }
                        // A finished sub-enumerator is popped, and its parent resumes on the next
                        // pass.
                        nested.Pop();
                        continue;
                    }
                    current = top.Current;
                    // Unity's custom yield instructions, such as WaitForSecondsRealtime, are
                    // IEnumerators too, so they are stepped here frame by frame and count against
                    // the timeout.
                    if (current is IEnumerator sub && nested.Count < 16)
                    {
                        nested.Push(sub);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    check.Fail("threw: " + e);
                    break;
                }
                yield return current;
                // The timeout is tested only after a step resumes, so a check can overrun by up to
                // one step's wait.
                if (Time.realtimeSinceStartup - t0 > timeout)
                {
                    check.Fail("timed out after " + timeout + " s");
                    break;
                }
            }
            // Any error line counted during the check fails it, whichever source logged it. For
            // example, two errors give "2 error line(s) logged during the check".
            int errDuring = _errors - errBefore;
            if (errDuring > 0)
            {
                check.Put("errors_logged", errDuring);
                check.Put("last_error", _lastErrorText);
                // An earlier failure reason is kept; the error count and last error are still
                // added to the data.
                if (check.Status != "FAIL")
                {
                    check.Fail(errDuring + " error line(s) logged during the check, last: " + Short(_lastErrorText, 400));
                }
            }
            // All notes are joined with " | " into the detail field.
            Line(suite, name, check.Status, string.Join(" | ", check.Notes.ToArray()), Time.realtimeSinceStartup - t0, check.Data);
            Running = runningBefore;
        }

        /// <summary>
        /// Synchronous overload: Once wraps the action as a single-step enumerator, with the
        /// default timeout of 120 s.
        /// </summary>
        internal IEnumerator Run(string suite, string name, Action<Check> body)
        {
            return Run(suite, name, c => Once(c, body), 120);
        }

        private static IEnumerator Once(Check c, Action<Check> body)
        {
            body(c);
            yield break;
        }

        /// <summary>
        /// Null gives "". With max 200, a 250-character text becomes its first 200 characters
        /// followed by "...".
        /// </summary>
        internal static string Short(string text, int max = 200)
        {
            if (text == null)
            {
                return "";
            }
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }

        /// <summary>
        /// Writes no line for fewer than 10 frames. The 1% low is the mean of the slowest 1% of
        /// frames, and never fewer than one frame: with 250 frames it is the mean of the two
        /// slowest.
        /// </summary>
        private void SuiteFrames(string suite, float seconds)
        {
            if (_suiteFrames.Count < 10)
            {
                return;
            }
            List<float> sorted = _suiteFrames.OrderBy(f => f).ToList();
            int slowest = Math.Max(1, sorted.Count / 100);
            float sum = 0;
            for (int i = sorted.Count - slowest; i < sorted.Count; i++)
            {
                sum += sorted[i];
            }
            var data = new Dictionary<string, string>
            {
                ["frames"] = sorted.Count.ToString(CultureInfo.InvariantCulture),
                ["avg_ms"] = _suiteFrames.Average().ToString("0.00", CultureInfo.InvariantCulture),
                ["low1_ms"] = (sum / slowest).ToString("0.00", CultureInfo.InvariantCulture),
                ["worst_ms"] = sorted[sorted.Count - 1].ToString("0.00", CultureInfo.InvariantCulture),
                ["hitches_over_100ms"] = _suiteFrames.Count(f => f > 100f).ToString(CultureInfo.InvariantCulture),
                ["gc_collections"] = (GC.CollectionCount(0) - _suiteGc).ToString(CultureInfo.InvariantCulture)
            };
            Line(suite, "suite frame time", "INFO", "avg " + data["avg_ms"] + " ms, 1% low " + data["low1_ms"] + " ms", seconds, data);
        }

        /// <summary>
        /// Sets the baseline for StopMeasure. It runs separately from per-suite sampling, so both
        /// can be active at once.
        /// </summary>
        internal void StartMeasure()
        {
            _frames.Clear();
            _lastMem = GC.GetTotalMemory(false);
            _allocated = 0;
            _gcAtStart = GC.CollectionCount(0);
            _measuring = true;
        }

        /// <summary>
        /// With no frames recorded, it returns only frames = 0.
        /// </summary>
        internal Dictionary<string, string> StopMeasure()
        {
            _measuring = false;
            var result = new Dictionary<string, string>();
            if (_frames.Count == 0)
            {
                result["frames"] = "0";
                return result;
            }
            List<float> sorted = _frames.OrderBy(f => f).ToList();
            float avg = _frames.Average();
            result["frames"] = _frames.Count.ToString(CultureInfo.InvariantCulture);
            result["avg_ms"] = avg.ToString("0.00", CultureInfo.InvariantCulture);
            // With 100 frames this picks index 95. The p99 index is clamped to the last element,
            // so it stays in range for any count.
            result["p95_ms"] = sorted[(int)(sorted.Count * 0.95f)].ToString("0.00", CultureInfo.InvariantCulture);
            result["p99_ms"] = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.99f))].ToString("0.00", CultureInfo.InvariantCulture);
            result["worst_ms"] = sorted[sorted.Count - 1].ToString("0.00", CultureInfo.InvariantCulture);
            int slowest = Math.Max(1, sorted.Count / 100);
            float sum = 0;
            for (int i = sorted.Count - slowest; i < sorted.Count; i++)
            {
                sum += sorted[i];
            }
            float low1 = sum / slowest;
            result["low1_ms"] = low1.ToString("0.00", CultureInfo.InvariantCulture);
            // The frame rate is derived from the mean frame time: an average of 20 ms gives 50.0
            // fps.
            result["avg_fps"] = (1000f / avg).ToString("0.0", CultureInfo.InvariantCulture);
            result["low1_fps"] = (1000f / low1).ToString("0.0", CultureInfo.InvariantCulture);
            result["hitches_over_50ms"] = _frames.Count(f => f > 50f).ToString(CultureInfo.InvariantCulture);
            result["gc_collections"] = (GC.CollectionCount(0) - _gcAtStart).ToString(CultureInfo.InvariantCulture);
            // Accumulated bytes converted to KB, divided by the number of frames sampled.
            result["alloc_kb_per_frame"] = (_allocated / 1024d / _frames.Count).ToString("0.00", CultureInfo.InvariantCulture);
            result["mono_mb"] = (GC.GetTotalMemory(false) / 1048576d).ToString("0.0", CultureInfo.InvariantCulture);
            result["unity_alloc_mb"] = (UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / 1048576d).ToString("0.0", CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// True only when every singleton exists, the player is not teleporting, in the intro, in a
        /// cutscene or attached to anything, and the zone under the player is loaded.
        /// </summary>
        private bool InWorld()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return false;
            }
            if (me.IsTeleporting() || me.InIntro() || me.InCutscene() || me.IsAttached())
            {
                return false;
            }
            return ZoneSystem.instance.IsZoneLoaded(me.transform.position);
        }

        private bool StartSolo()
        {
            FejdStartup menu = FejdStartup.instance;
            // The test character is created and saved only when no profile with this name exists.
            if (!PlayerProfile.HaveProfile(CharName))
            {
                PlayerProfile profile = new PlayerProfile(CharName, TestSource);
                profile.SetName("MPTestPilot");
                profile.Save();
                Log("made the test character " + CharName);
            }
            World world;
            // An existing world is loaded from the test save source. Otherwise a new one is made
            // with Seed, and its metadata file is written and the world cache invalidated.
            if (World.HaveWorld(WorldName))
            {
                world = World.GetCreateWorld(WorldName, TestSource);
                Log("loading the test world " + WorldName + " (" + world.m_fileSource + ", seed " + world.m_seedName + ")");
            }
            else
            {
                world = new World(WorldName, Seed);
                world.m_fileSource = TestSource;
                world.m_needsDB = false;
                SaveSystem.SetSaveNumber(0u);
                world.SaveWorldFWLData(DateTime.Now);
                SaveSystem.InvalidateCache(SaveDataType.World);
                Log("made the test world " + WorldName + " with seed " + Seed);
            }
            // A world that is missing or carries a data error ends the launch with a FAIL line.
            if (world == null || world.m_dataError != World.SaveDataError.None)
            {
                Line("run", "menu", "FAIL", "test world " + WorldName + " could not load: "
                    + (world != null ? world.m_dataError.ToString() : "null"), 0f, null);
                return false;
            }
            // The menu's members are reached by name through Harmony's Traverse. A throw from here
            // is caught by Main's try and written as a FAIL line.
            Traverse startup = Traverse.Create(menu);
            startup.Method("SelectCharacter", new[] { typeof(string), typeof(FileHelpers.FileSource) })
                .GetValue(CharName, TestSource);
            startup.Field("m_world").SetValue(world);
            Game.m_serverOptionsSummary = "";
            ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
            startup.Field("m_startingWorld").SetValue(true);
            // Hosts the chosen world in this process before the scene changes.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            // Starts the scene change; Main then waits in its InWorld loop.
            startup.Method("TransitionToMainScene").GetValue();
            Line("run", "menu", "PASS", "started " + world.m_name + " (" + world.m_fileSource + ") with " + CharName, 0f, null);
            return true;
        }

        private void PrepareTester()
        {
            try
            {
                Player me = Player.m_localPlayer;
                Terminal.m_cheat = true;
                me.SetGodMode(true);
                int eaten = 0;
                // Tries the foods in the listed order and counts only those eaten, stopping at
                // three. A food that cannot be made, or that the player refuses, is passed over.
                foreach (string food in new[] { "SerpentStew", "LoxPie", "FishAndBread", "BloodPudding" })
                {
                    ItemDrop.ItemData item = PilotKit.Make(food, 1);
                    if (item != null && eaten < 3 && me.EatFood(item))
                    {
                        eaten++;
                    }
                }
                // Health is filled after eating, since the food can raise the maximum.
                me.SetHealth(me.GetMaxHealth());
                // Turns on a private player field by name through Traverse.
                Traverse.Create(me).Field("m_noPlacementCost").SetValue(true);
                // Admin-related details are recorded alongside the PASS line.
                var data = new Dictionary<string, string>
                {
                    ["local_user"] = UserInfo.GetLocalUser().UserId.ToString(),
                    ["admin_list_seen"] = string.Join(",", (ZNet.instance.GetAdminList() ?? new List<string>()).ToArray()),
                    ["max_health"] = me.GetMaxHealth().ToString(CultureInfo.InvariantCulture),
                    ["admin_packets"] = string.Join(" ; ", PilotWatch.AdminPackets.ToArray())
                };
                Line("run", "prepare", "PASS", "devcommands and god mode on; admin " + (ZNet.instance.LocalPlayerIsAdminOrHost() ? "yes" : "no"), 0f, data);
            }
            catch (Exception e)
            {
                Line("run", "prepare", "FAIL", e.ToString(), 0f, null);
            }
        }

        /// <summary>
        /// Only the server saves the world; the profile is saved either way. The PASS line follows
        /// a fixed 3 s wait.
        /// </summary>
        private IEnumerator SaveAll()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                ZNet.instance.Save(true, false, false);
            }
            Game.instance.SavePlayerProfile(true, false);
            yield return new WaitForSecondsRealtime(3);
            Line("run", "save", "PASS", "world and character saved", 3f, null);
        }

        /// <summary>
        /// Restores the prefs, writes the error summary and the end line, closes the file, and
        /// schedules the quit unless KeepOpen is set.
        /// </summary>
        private void Finish()
        {
            try
            {
                if (_prevProfile != null)
                {
                    PlatformPrefs.SetString("profile", _prevProfile);
                }
                if (_prevWorld != null)
                {
                    PlatformPrefs.SetString("world", _prevWorld);
                }
                var summary = new System.Text.StringBuilder();
                // Listed by count, most frequent first, as "5x source: text || ...", and clipped
                // to 4000 characters by Short.
                foreach (var kv in _errorCounts.OrderByDescending(k => k.Value))
                {
                    summary.Append(kv.Value).Append("x ").Append(kv.Key).Append(" || ");
                }
                var data = new Dictionary<string, string>
                {
                    ["pass"] = _pass.ToString(CultureInfo.InvariantCulture),
                    ["fail"] = _fail.ToString(CultureInfo.InvariantCulture),
                    ["skip"] = _skip.ToString(CultureInfo.InvariantCulture),
                    ["errors_total"] = _errors.ToString(CultureInfo.InvariantCulture),
                    ["distinct_errors"] = _errorCounts.Count.ToString(CultureInfo.InvariantCulture)
                };
                // At most 25 distinct error texts are attached, in the order first seen.
                for (int i = 0; i < _errorLines.Count && i < 25; i++)
                {
                    data["error_" + i] = _errorLines[i];
                }
                // Logged errors mark this line INFO, not FAIL, so they do not add to the fail
                // count.
                Line("run", "errors", _errors == 0 ? "PASS" : "INFO", Short(summary.ToString(), 4000), 0f, data);
                // Built after the errors line has been written, so the pass count includes that
                // line when it passed.
                Line("run", "end", "INFO", "pass " + _pass + ", fail " + _fail + ", skip " + _skip, Time.realtimeSinceStartup, null);
                _out?.Flush();
                _out?.Close();
                _out = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[MPTEST] finish: " + e);
            }
            if (!KeepOpen)
            {
                Log("quitting the game");
                // The quit happens through Update about 4 s later, not immediately.
                _quitAt = Time.realtimeSinceStartup + 4f;
            }
        }

        /// <summary>
        /// Every result goes through here. PASS, FAIL and SKIP are tallied, while INFO and other
        /// statuses are not. All JSON values are strings except seconds.
        /// </summary>
        internal void Line(string suite, string name, string status, string detail, float seconds, Dictionary<string, string> data)
        {
            switch (status)
            {
                case "PASS": _pass++; break;
                case "FAIL": _fail++; break;
                case "SKIP": _skip++; break;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append('{');
            Field(sb, "t", DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)); sb.Append(',');
            Field(sb, "tag", Tag); sb.Append(',');
            Field(sb, "suite", suite); sb.Append(',');
            Field(sb, "check", name); sb.Append(',');
            Field(sb, "status", status); sb.Append(',');
            Field(sb, "detail", detail ?? ""); sb.Append(',');
            sb.Append("\"seconds\":").Append(seconds.ToString("0.000", CultureInfo.InvariantCulture));
            if (data != null && data.Count > 0)
            {
                sb.Append(",\"data\":{");
                bool first = true;
                foreach (var kv in data)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    Field(sb, kv.Key, kv.Value ?? "");
                }
                sb.Append('}');
            }
            sb.Append('}');
            try
            {
                // Write failures are ignored, and once Finish has set _out to null the line
                // reaches only the log.
                _out?.WriteLine(sb.ToString());
            }
            catch
            {
            }
            // The log copy clips the detail to 600 characters; the file keeps it whole.
            Plugin.Log.LogInfo("[MPTEST] " + status + " " + suite + " / " + name + (detail != null && detail.Length > 0 ? ": " + Short(detail, 600) : ""));
        }

        private static void Field(System.Text.StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(Esc(key)).Append("\":\"").Append(Esc(value)).Append('"');
        }
        internal static string Esc(string s)
        {
            if (s == null)
            {
                return "";
            }
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Status starts as PASS. Fail always sets FAIL, but Skip changes only a PASS, so a failed
        /// check that is later skipped stays FAIL. Every note is kept either way.
        /// </summary>
        internal sealed class Check
        {
            internal readonly string Suite;
            internal readonly string Name;
            internal string Status = "PASS";
            internal readonly List<string> Notes = new List<string>();
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal Check(string suite, string name)
            {
                Suite = suite;
                Name = name;
            }
            internal void Fail(string detail)
            {
                Status = "FAIL";
                Notes.Add("FAIL: " + detail);
            }
            internal void Skip(string detail)
            {
                if (Status == "PASS")
                {
                    Status = "SKIP";
                }
                Notes.Add("SKIP: " + detail);
            }
            internal void Note(string detail) => Notes.Add(detail);
            /// <summary>
            /// Returns ok so callers can branch on the result after recording a failure.
            /// </summary>
            internal bool Expect(bool ok, string what)
            {
                if (!ok)
                {
                    Fail(what);
                }
                return ok;
            }
            /// <summary>
            /// Stored with invariant culture, so 1.5 is written as "1.5" regardless of locale.
            /// </summary>
            internal void Put(string key, object value) => Data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Counts error and fatal log lines from any source, except the pilot's
        // own lines and platform noise.
        private sealed class Listener : BepInEx.Logging.ILogListener
        {
            /// <summary>
            /// Accepts only events whose level includes the Fatal or Error bit.
            /// </summary>
            public void LogEvent(object sender, BepInEx.Logging.LogEventArgs eventArgs)
            {
                if (Instance == null || eventArgs == null)
                {
                    return;
                }
                if ((eventArgs.Level & (BepInEx.Logging.LogLevel.Fatal | BepInEx.Logging.LogLevel.Error)) == 0)
                {
                    return;
                }
                string text = Convert.ToString(eventArgs.Data, CultureInfo.InvariantCulture) ?? "";
                if (text.StartsWith("[MPTEST]", StringComparison.Ordinal) || Noise(text))
                {
                    return;
                }
                // Uses "?" when the event has no source.
                Instance.SawError(eventArgs.Source?.SourceName ?? "?", text);
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Defaults here are overridden in Boot by matching arguments.
        /// </summary>
        internal string[] SuiteNames = new string[0];
        internal string WorldName = "MPPilotNew";
        internal string CharName = "mptestpilot";
        internal string Seed = "MPPilot01";
        internal string Tag = "solo";
        private readonly List<float> _frames = new List<float>();
        private readonly List<string> _errorLines = new List<string>();
        private readonly Dictionary<string, int> _errorCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means no quit is pending.
        /// </summary>
        private float _quitAt = -1;

        // Frame times of the section between a suite starting and ending, so every
        // run carries the frame rate of what it ran on instead of one number from
        // the whole session.
        private readonly List<float> _suiteFrames = new List<float>();

        /// <summary>
        /// Keys are compared ignoring case, so "-mptest Loot" and "loot" find the same suite.
        /// </summary>
        internal static readonly Dictionary<string, Func<TestPilot, IEnumerator>> Suites =
            new Dictionary<string, Func<TestPilot, IEnumerator>>(StringComparer.OrdinalIgnoreCase);
    }
}
