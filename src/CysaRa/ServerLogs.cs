/*
 * On a headless server with a positive keep count, a background thread first deletes old stamped
 * copies. It then appends every five seconds whatever the current BepInEx log and the Unity
 * -logFile log have gained since the last pass onto this run's stamped copies. Start must run
 * first: it picks the folder, stamp and Unity path on the calling thread and hooks Finish to
 * quitting. Run and Finish both go through Pass, which holds Gate so the two never append to one
 * copy at once. Each Copy remembers how far into its source it has read, so a pass copies only the
 * new tail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using UnityEngine;
using ThreadPriority = System.Threading.ThreadPriority;

namespace CysaRa
{
    // On a headless server, copies this run's BepInEx log and Unity log into
    // time-stamped files in BepInEx's logs folder and keeps only the newest.
    internal static class ServerLogs
    {
        /// <summary>
        /// The wait between passes, in milliseconds, so a copy trails its source by up to about
        /// five seconds.
        /// </summary>
        private const int IntervalMs = 5000;

        private static readonly object Gate = new object();
        private static readonly List<Copy> Copies = new List<Copy>();
        /// <summary>
        /// Matches only the names this class writes: one of the two prefixes, a dash, eight digits,
        /// a dash, six digits.
        /// </summary>
        private static readonly Regex Stamped = new Regex(@"^(LogOutput|Unity)-\d{8}-\d{6}\.log$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Volatile so the copying thread sees Finish's change without taking a lock.
        /// </summary>
        private static volatile bool _stopped;

        internal static void Start()
        {
            try
            {
                // Only a headless server copies its logs.
                if (!Application.isBatchMode && !Jotunn.Managers.GUIManager.IsHeadless()) { return; }
                // A missing setting counts as zero, which leaves copying off.
                int keep = Plugin.ServerLogsToKeep != null ? Plugin.ServerLogsToKeep.Value : 0;
                if (keep <= 0) { return; }

                string folder = Path.Combine(Paths.BepInExRootPath, "logs");
                // Fixed once per run, so every pass appends to the same two target files.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string unity = UnityLogPath();

                Thread ourThread = new Thread(() => Run(folder, stamp, keep, unity));
                ourThread.IsBackground = true;
                ourThread.Name = "CysaRa server logs";
                ourThread.Priority = ThreadPriority.BelowNormal;
                ourThread.Start();
                // Finish is hooked even before Run has filled Copies; Gate keeps its Pass from
                // reading the list while Run is adding to it.
                Application.quitting += Finish;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Server logs to keep could not start, so this run's log is not copied: " + ex.Message);
            }
        }

        private static void Run(string folder, string stamp, int keep, string unity)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // One fewer than keep, since this run's file is added afterwards: with keep 3, two
                // older copies survive beside the new one.
                Prune(folder, "LogOutput", keep - 1);
                Prune(folder, "Unity", keep - 1);

                lock (Gate)
                {
                    // Where no BepInEx log is found, only the Unity log is copied.
                    string live = CurrentLogOutput();
                    if (live != null)
                    {
                        Copies.Add(new Copy { Source = live, Target = Path.Combine(folder, "LogOutput-" + stamp + ".log") });
                    }
                    if (unity != null && File.Exists(unity))
                    {
                        Copies.Add(new Copy { Source = unity, Target = Path.Combine(folder, "Unity-" + stamp + ".log") });
                    }
                }
                Plugin.Log.LogInfo("Server logs to keep: copying this run's log to " + folder + " and keeping the newest " + keep + ".");

                // Ends only once Finish sets _stopped; Finish's own Pass does the last copy.
                while (!_stopped)
                {
                    Pass();
                    Thread.Sleep(IntervalMs);
                }
            }
            catch (Exception ex)
            {
                // Guarded by its own try so a failing log can't throw out of the thread.
                try { Plugin.Log.LogWarning("Server logs to keep stopped copying: " + ex.Message); } catch { }
            }
        }

        private static void Finish()
        {
            _stopped = true;
            Pass();
        }

        private static void Pass()
        {
            lock (Gate)
            {
                foreach (Copy copy in Copies)
                {
                    try { Append(copy); }
                    catch (Exception ex)
                    {
                        // A failing copy is still retried on each pass, but only warns the first
                        // time.
                        if (!copy.Warned)
                        {
                            copy.Warned = true;
                            Plugin.Log.LogWarning("Server logs to keep could not copy " + copy.Source + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        // Whatever was written since last time, copied one lump at a time
        // since the log can run to megabytes.
        private static void Append(Copy copy)
        {
            if (!File.Exists(copy.Source)) { return; }
            // The sharing flags let the file be opened while its writer still holds it open.
            using (FileStream input = new FileStream(copy.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long length = input.Length;
                // A source shorter than what was already read was cut or replaced, so reading
                // starts again from its beginning, appended after what the target holds.
                if (length < copy.Position) { copy.Position = 0L; }
                if (length == copy.Position) { return; }
                input.Seek(copy.Position, SeekOrigin.Begin);

                using (FileStream output = new FileStream(copy.Target, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    byte[] buffer = new byte[1 << 16];
                    long left = length - copy.Position;
                    while (left > 0)
                    {
                        // Capped at the length measured on opening; bytes written after that are
                        // left for the next pass.
                        int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (n <= 0) { break; }
                        output.Write(buffer, 0, n);
                        copy.Position += n;
                        left -= n;
                    }
                    // Passing true asks for the bytes to reach the disk, not just the OS buffers.
                    output.Flush(true);
                }
            }
        }

        // The log BepInEx is writing to now: the most recently written of
        // LogOutput.log and its numbered siblings.
        private static string CurrentLogOutput()
        {
            string found = null;
            DateTime newest = DateTime.MinValue;
            // Looks at LogOutput.log and LogOutput.log.1 through LogOutput.log.4.
            for (int i = 0; i < 5; i++)
            {
                string path = Path.Combine(Paths.BepInExRootPath, i == 0 ? "LogOutput.log" : "LogOutput.log." + i);
                try
                {
                    if (!File.Exists(path)) { continue; }
                    DateTime when = File.GetLastWriteTimeUtc(path);
                    if (found == null || when > newest) { found = path; newest = when; }
                }
                catch { }
            }
            return found;
        }

        // The log Unity itself writes through -logFile, only when the server
        // was told to put one there.
        private static string UnityLogPath()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end because the path follows the flag.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], "-logFile", StringComparison.OrdinalIgnoreCase)) { continue; }
                string path = args[i + 1];
                // A following value that starts with a dash is another flag, so no path was given.
                if (string.IsNullOrWhiteSpace(path) || path.StartsWith("-", StringComparison.Ordinal)) { return null; }
                return Path.GetFullPath(path);
            }
            return null;
        }

        // Deletes all but the newest of the files this class stamps, leaving
        // every other file in the folder alone.
        private static void Prune(string folder, string prefix, int keepOld)
        {
            List<string> stamped = new List<string>();
            foreach (string file in Directory.GetFiles(folder, prefix + "-*.log"))
            {
                if (Stamped.IsMatch(Path.GetFileName(file))) { stamped.Add(file); }
            }
            // The stamp sorts as itself, newest first.
            stamped.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(b), Path.GetFileName(a)));
            // With keepOld 0 every older stamped file goes; Math.Max treats a negative count the
            // same way.
            for (int i = Math.Max(keepOld, 0); i < stamped.Count; i++)
            {
                // A file that can't be deleted is left for a later start.
                try { File.Delete(stamped[i]); } catch { }
            }
        }

        /// <summary>
        /// One source and target pair. Position is the byte count already copied, read and changed
        /// only under Gate.
        /// </summary>
        private sealed class Copy
        {
            public string Source;
            public string Target;
            public long Position;
            public bool Warned;
        }
    }
}
