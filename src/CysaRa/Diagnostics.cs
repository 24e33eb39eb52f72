/*
 * Collects CysaRa's own warnings, errors and game exceptions into a bounded list, and turns that
 * list, version details, session state, other mods and every setting that differs from vanilla
 * into one report text file. Hook attaches a BepInEx log listener and a Unity log handler that
 * both feed Add, and a shared lock guards the list and its counters. On a dedicated server Tick
 * first logs a short summary of the settings, then writes the report once the world has been
 * loaded 30 seconds, and again when new errors have arrived. The cysara console command dispatches
 * on its first word to many features, with report as its own word and unknown words getting a
 * usage line. Answer lets a panel run the same command and collect its printed lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Paths = BepInEx.Paths;
using Mathf = UnityEngine.Mathf;
using CysaRa.Content;

namespace CysaRa
{
    /// <summary>One file to attach when someone reports a problem, instead of making them go and find the right log.</summary>
    internal static class Diagnostics
    {
        /// <summary>
        /// Name of the report file, written in the BepInEx root folder by Write and named in the
        /// hint and log messages.
        /// </summary>
        internal const string FileName = "cysara-report.txt";

        /// <summary>
        /// Guards Recent, _lastLine, _repeats, _problems, _dropped and _hinted. Each read of these
        /// outside Add in this class also takes the lock before it copies them.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Timestamped entries, oldest first. A run of identical lines shares one entry, and the
        /// entry carries a repeat count.
        /// </summary>
        private static readonly List<string> Recent = new List<string>();
        /// <summary>How many of our warnings and errors we keep. New ones push the oldest ones out.</summary>
        private const int Keep = 150;

        /// <summary>
        /// The last line added, before its timestamp was put on. Add compares the next line with it
        /// to collapse repeats.
        /// </summary>
        private static string _lastLine;
        /// <summary>
        /// How many times the last line came again after its first time. It is 0 for a new line, so
        /// the entry shows _repeats + 1 as the total.
        /// </summary>
        private static int _repeats;
        /// <summary>
        /// Count of errors and exceptions, not warnings, with each repeat counted. Tick compares it
        /// with _problemsReported to decide whether anything new went wrong.
        /// </summary>
        private static int _problems;
        /// <summary>
        /// Entries pushed out of Recent by the Keep limit. The report heading shows this number.
        /// </summary>
        private static int _dropped;
        /// <summary>
        /// Set by the first Hook call, so the listener and the Unity handler are attached only
        /// once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Set by the first error, so the hint about the cysara report command is logged once per
        /// run.
        /// </summary>
        private static bool _hinted;
        /// <summary>
        /// Set by the first Tick that runs with a loaded world on a dedicated server, so Summary
        /// runs once.
        /// </summary>
        private static bool _summarised;
        /// <summary>
        /// In seconds of Time.realtimeSinceStartup. _reportAt is 30 seconds after the first ticked
        /// world, and _nextReport is 600 seconds after the last write.
        /// </summary>
        private static float _reportAt, _nextReport;
        /// <summary>
        /// Starts at -1 so that the first check in Tick differs from _problems even at 0. The first
        /// report is therefore written on a clean run too.
        /// </summary>
        private static int _problemsReported = -1;

        /// <summary>The switches that were on at the last start, in the config folder.</summary>
        private const string LastOnFile = "cysara-last-switches.txt";

        /// <summary>
        /// Commands whose first word is one of these are refused by ReportCommand.Run for players
        /// who are not admins. The words are matched without regard to case.
        /// </summary>
        private static bool IsBoss(string word) =>
            string.Equals(word, "mosskin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "vordr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "gravejarl", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "ulfarr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "bokr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "audulfr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "thogn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "hraevengr", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "hallow", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True with no network instance at all, as on the main menu, or when AdminPanel says the
        /// local player is an admin.
        /// </summary>
        private static bool MayCallBoss() => ZNet.instance == null || AdminPanel.LocalAdmin();

        /// <summary>Keeps our warnings and errors from the log, and any error a Unity script of ours throws.</summary>
        internal static void Hook()
        {
            // A second call would attach a second listener. Every entry would then arrive twice
            // and show as "2 times in a row".
            if (_hooked) return;
            _hooked = true;

            // Each hook is tried on its own, so one that fails still leaves the other working, and
            // the failure is only logged.
            try { BepInEx.Logging.Logger.Listeners.Add(new Listener()); }
            catch (Exception e) { Plugin.Log?.LogWarning("Could not listen to the CysaRa log for the report file: " + e.Message); }

            // Only CysaRa's own BepInEx log source reaches the list through this handler, because
            // Listener.LogEvent filters by source name.
            try { Application.logMessageReceived += OnUnityLog; }
            catch (Exception e) { Plugin.Log?.LogWarning("Could not listen for game errors for the report file: " + e.Message); }
        }

        internal static void RegisterCommand()
        {
            try { CommandManager.Instance.AddConsoleCommand(new ReportCommand()); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not add the cysara console command, so the report file can't be saved from the console this session: " + e.Message); }
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Warnings, asserts and plain logs from Unity are ignored. Only errors and exceptions
            // become entries.
            if (type != LogType.Exception && type != LogType.Error) return;

            // Null message or stack trace become empty strings, so the IndexOf checks below cannot
            // throw.
            var text = condition ?? "";
            var trace = stackTrace ?? "";
            // Only errors whose message or stack trace mentions CysaRa are kept. Errors from
            // the game or other mods never fill the list. The match is case-sensitive.
            if (text.IndexOf("CysaRa", StringComparison.Ordinal) < 0
                && trace.IndexOf("CysaRa", StringComparison.Ordinal) < 0) return;

            // Lines our own log already wrote come back through Unity too; the listener has them.
            if (text.StartsWith("[", StringComparison.Ordinal) && text.IndexOf(":CysaRa]", StringComparison.Ordinal) > 0) return;

            // An exception entry is its message followed by the trimmed stack trace on the next
            // lines. With an empty trace only the message is kept.
            Add(type == LogType.Exception ? "Exception" : "Game error", trace.Trim().Length > 0 ? text + "\n" + trace.Trim() : text);
        }

        private static void Add(string level, string text)
        {
            // Set inside the lock and acted on after it. The hint below is logged without Gate
            // held, while the log listeners run.
            bool first = false;
            lock (Gate)
            {
                // The level prefix is part of the compared line. The same text as "Warning" and as
                // "Error" therefore counts as two different lines.
                var line = level + ": " + (text ?? "").Trim();
                // Caps a single entry, trace included, at 4000 characters plus " ...". A huge
                // stack trace thus cannot swell the list or the file.
                if (line.Length > 4000) line = line.Substring(0, 4000) + " ...";

                // UTC time of day only, with no date. When a line repeats, its entry takes the
                // newest stamp.
                var stamp = DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

                // Only the very last entry can be a repeat. For A, A, B, A the list holds A (2
                // times in a row), B and A.
                if (Recent.Count > 0 && string.Equals(line, _lastLine, StringComparison.Ordinal))
                {
                    _repeats++;
                    // With the same line three times running, _repeats goes to 2 and the entry
                    // reads "HH:mm:ss line (3 times in a row)".
                    Recent[Recent.Count - 1] = stamp + " " + line + " (" + (_repeats + 1) + " times in a row)";
                }
                else
                {
                    // A new line resets the repeat run. It also becomes the line the next Add
                    // compares with.
                    _lastLine = line;
                    _repeats = 0;
                    Recent.Add(stamp + " " + line);
                    // Holds the list at Keep entries. The 151st distinct entry removes the oldest
                    // one and adds 1 to _dropped.
                    if (Recent.Count > Keep)
                    {
                        Recent.RemoveAt(0);
                        _dropped++;
                    }
                }

                // "Exception", "Game error" and "Error" all count as problems. A repeated error
                // counts again, so Tick sees it as new.
                if (level != "Warning")
                {
                    _problems++;
                    // Only the first problem of the run asks for the hint. Later problems leave
                    // first false.
                    if (!_hinted)
                    {
                        _hinted = true;
                        first = true;
                    }
                }
            }

            // Logged at Info level, so the Listener skips it and the hint does not become an entry
            // itself.
            if (first)
                Plugin.Log?.LogInfo("CysaRa ran into an error. Type cysara report in the F5 console to save " + FileName + " in the BepInEx folder, one file with everything needed to look into it. A dedicated server writes that file on its own.");
        }

        /// <summary>Run on the server each 30 seconds. Writes the file once the world has loaded, again after something new goes wrong, and at most every 10 minutes.</summary>
        internal static void Tick()
        {
            // Does nothing on a client, on a listen host, or before a world exists. Everything
            // below therefore runs only on a dedicated server with a loaded world.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZNet.World == null) return;
            ServerPulse.Tick();

            // Real time since start, not game time, so pausing or time scaling does not move the
            // report schedule.
            float now = Time.realtimeSinceStartup;
            // The summary is logged at the first tick that meets the checks above, and the
            // 30-second wait starts there. For example, a first tick at 100 s gives _reportAt 130.
            if (!_summarised)
            {
                _summarised = true;
                _reportAt = now + 30f;
                Summary();
            }

            // Both gates must pass. With _reportAt 130 and a write at 130, _nextReport becomes
            // 730, so no write happens before 730 even if errors pile up.
            if (now < _reportAt || now < _nextReport) return;

            int problems;
            // Copied under the lock because Add changes _problems from the log callbacks.
            lock (Gate) problems = _problems;
            // No new errors since the last write means no write, even after the 10 minutes have
            // passed.
            if (problems == _problemsReported) return;

            // Recorded before the write is tried. A failed write is therefore not retried until
            // _problems changes again.
            _problemsReported = problems;
            // The 10-minute spacing is counted from this write attempt, whether or not it
            // succeeds.
            _nextReport = now + 600f;
            // Write returns null on failure and leaves the exception message in problem.
            if (Write(out var problem) == null)
                Plugin.Log.LogWarning("Could not write " + FileName + ": " + problem);
            else
                Plugin.Log.LogInfo("Wrote " + FileName + " in the BepInEx folder. Attach it when you report a problem with CysaRa. It is written again, at most every 10 minutes, when something new goes wrong.");
        }

        /// <summary>The few lines a server opener reads in the console to see what is actually still on.</summary>
        private static void Summary()
        {
            // Rows come sorted by section and key from Differences, so the names are listed in
            // that order.
            var rows = Differences();
            // A "switch on" is a server setting that reads true where vanilla reads false. Flag
            // strips the quotes that Shown put around both values.
            var on = rows.Where(r => r.Server && Flag(r.Value) == true && Flag(r.Vanilla) == false)
                .Select(r => r.Name).ToList();
            // Counts every server setting that differs from vanilla, switches and values alike. It
            // can therefore be larger than on.Count.
            var switches = rows.Count(r => r.Server);
            // Lists at most 20 names. With 23 on, the text is the first 20 followed by " and 3
            // more", and with none on it is empty.
            string namesOn = on.Count == 0 ? "" : " (" + string.Join(", ", on.Take(20).ToArray()) + (on.Count > 20 ? " and " + (on.Count - 20) + " more" : "") + ")";

            // Joining needs the release without its last part.
            string release = "1.63.0";
            // For "1.63.0" the last dot is at index 4, so forPlayers is "1.63". A release with no
            // dot is used whole.
            int cut = release.LastIndexOf('.');
            string forPlayers = cut > 0 ? release.Substring(0, cut) : release;

            // One line with the version and what is on.
            Plugin.Log.LogInfo("CysaRa " + Plugin.VersionForReports
                + " on a dedicated server: " + on.Count + " switch(es) on" + namesOn + ", "
                + switches + " server setting(s) differ from vanilla, settings lock "
                + OnOff(Plugin.LockSettings?.LocalValue) + ", server controls player options "
                + OnOff(Plugin.ServerControlsPlayerOptions?.LocalValue)
                + ", settings added by updates start off " + OnOff(Plugin.NewSettingsStartOff?.LocalValue)
                + ". Players need CysaRa " + forPlayers + " to join, and "
                + release + " or newer to get everything this server has on."
                + " " + FileName + " in the BepInEx folder lists every setting 30 seconds after the world loads.");

            // Runs after the main line so the change list follows it in the log. It also rewrites
            // the saved list for the next start.
            SinceLastStart(on);

            // Each call warns only when width times length comes to more than 1 piece, spot or
            // crop per click.
            Squares("Build area width", Plugin.BuildAreaWidth, "Build area length", Plugin.BuildAreaLength, "pieces with one hammer click");
            Squares("Terrain area width", Plugin.TerrainAreaWidth, "Terrain area length", Plugin.TerrainAreaLength, "hoe or cultivator spots with one click");
            Squares("Planting row width", Plugin.PlantingRowWidth, "Planting row length", Plugin.PlantingRowLength, "crops with one click");

            // With no IDs, every admin on adminlist.txt may change the settings.
            if (Plugin.AdminPanelSteamIds != null && string.IsNullOrWhiteSpace(Plugin.AdminPanelSteamIds.LocalValue))
                Plugin.Log.LogInfo("Admin panel Steam IDs is empty, so everyone on adminlist.txt can change this server's CysaRa settings from the F9 panel. Fill it in to choose who can.");

            // Said straight out, so the server's owner knows staff count as admins here, and that it is a switch.
            if (Plugin.LetStaffHelp != null && Plugin.LetStaffHelp.LocalValue)
                Plugin.Log.LogInfo("Let CysaRa staff help here is on, so Hallvard Stone, Brironor and TorraRex count as admins on this server while they play here. Turn it off any time.");

            // A part that could not find the piece of the game it changes is off for the whole
            // run. Said in one line, so it does not have to be dug out of the file to be seen.
            if (Plugin.PatchFailures.Count > 0)
                Plugin.Log.LogWarning("Parts of CysaRa that could not patch the game this start: " + Plugin.PartPlainNames_Join(Plugin.PatchFailures) + ".");
        }

        /// <summary>Says which switches were turned on or off since the last start, then keeps the current ones for the next.</summary>
        private static void SinceLastStart(List<string> on)
        {
            // Any file error ends in the catch below and is logged only at debug level. A locked
            // or read-only config folder therefore does not stop the summary.
            try
            {
                // The list lives in the BepInEx config folder, one switch name per line.
                string path = Path.Combine(Paths.ConfigPath, LastOnFile);
                if (File.Exists(path))
                {
                    // Blank lines are dropped and each line is trimmed. A hand-edited file with
                    // extra spacing still compares name for name.
                    var before = new HashSet<string>(File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim()).Where(l => l.Length > 0), StringComparer.Ordinal);
                    var now = new HashSet<string>(on, StringComparer.Ordinal);
                    // Kept in the order of on, the section and key order from Differences.
                    // Turned-off names are sorted instead because they come from a set.
                    var turnedOn = on.Where(n => !before.Contains(n)).ToList();
                    var turnedOff = before.Where(n => !now.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
                    // With {A, B} on last time and {B, C} now, the log reads 2 on then, 2 on now,
                    // turned on C, turned off A.
                    if (turnedOn.Count == 0 && turnedOff.Count == 0)
                        Plugin.Log.LogInfo("Switches since the last start: none changed.");
                    else
                        Plugin.Log.LogInfo("Switches since the last start: " + before.Count + " on then, " + on.Count + " on now. Turned on: " + Names(turnedOn) + ". Turned off: " + Names(turnedOff) + ".");
                }

                // The new list is written beside the old one first. The old file stays whole until
                // the new one has been written out.
                string fresh = path + ".new";
                File.WriteAllLines(fresh, on.ToArray(), new UTF8Encoding(false));
                // File.Replace with no backup file swaps the new file in. On the first start there
                // is nothing to replace, so the new file is moved into place.
                if (File.Exists(path)) File.Replace(fresh, path, null);
                else File.Move(fresh, path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not compare the switches with the last start: " + e.Message);
            }
        }

        /// <summary>
        /// Shows "none" for an empty list, so the change line never has an empty gap.
        /// </summary>
        private static string Names(List<string> names) =>
            names.Count == 0 ? "none" : string.Join(", ", names.ToArray());

        /// <summary>
        /// Logs a warning when the two settings together let one click act on more than one item.
        /// It returns quietly when either setting is not there.
        /// </summary>
        private static void Squares(string widthName, Synced<int> width, string lengthName, Synced<int> length, string what)
        {
            if (width == null || length == null) return;
            // Zero or negative sizes count as 1. Width 3 and length 4 give 12, while 0 and 5 give
            // 5.
            int most = Math.Max(1, width.Value) * Math.Max(1, length.Value);
            // A 1 by 1 area gives most 1 and no warning. Any bigger product is logged with the
            // numbers as set.
            if (most > 1)
                Plugin.Log.LogWarning(widthName + " " + width.Value + " and " + lengthName + " " + length.Value
                    + " let each player place up to " + most + " " + what
                    + ", once they pick a bigger size with the area keys. Set both to 1 to switch this off.");
        }

        /// <summary>
        /// The null case covers the callers' ?. reads of settings that may not exist, and shows
        /// them as "unknown".
        /// </summary>
        private static string OnOff(bool? value)
        {
            if (!value.HasValue) return "unknown";
            return value.Value ? "on" : "off";
        }

        /// <summary>The short check the "cysara staff" command answers with, for staff only.</summary>
        internal static List<string> StaffCheck()
        {
            // Every answer line comes from Loc.T with a text key. Only the last error lines are
            // copied from the log entries as they are.
            var lines = new List<string>();
            // Anyone who is not staff gets one line and nothing about the setup.
            if (!Staff.LocalIs())
            {
                lines.Add(Loc.T("staff_check_not_staff"));
                return lines;
            }

            lines.Add(Loc.T("staff_check_head"));
            // Each version is read through Safe. A missing or failing part shows its error type
            // name instead of stopping the check, and a missing Jotunn shows "?".
            lines.Add(Loc.T("staff_check_versions", Plugin.VersionForReports,
                Safe(() => Version.GetVersionString(false)),
                Safe(() => typeof(Chainloader).Assembly.GetName().Version.ToString()),
                Safe(() => Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out var p) ? p.Metadata.Version.ToString() : "?")));
            lines.Add(Loc.T("staff_check_where", Safe(StaffRole),
                Safe(() => ZNet.World != null ? ZNet.World.m_name : Loc.T("staff_check_none"))));
            // The server's CysaRa version is shown only when this machine is a client of someone
            // else's server.
            if (ConfigSync.RemoteSession)
                lines.Add(Loc.T("staff_check_server", ConfigSync.ServerVersion ?? Loc.T("staff_check_none")));
            lines.Add(Loc.T("staff_check_help",
                Loc.T(Staff.HelpOnForUs ? "staff_on" : "staff_off"),
                Loc.T(AdminPanel.LocalAdmin() ? "staff_yes" : "staff_no")));

            // Unlike Summary, all differing settings are counted here, not only server ones.
            var rows = Differences();
            // Settings that read true where vanilla reads false are listed by name only.
            var switches = rows.Where(r => Flag(r.Value) == true && Flag(r.Vanilla) == false)
                .Select(r => r.Name).ToList();
            // Every other difference, a switch turned off included, is listed as name = shown
            // value, with the quotes from Shown.
            var values = rows.Where(r => !(Flag(r.Value) == true && Flag(r.Vanilla) == false))
                .Select(r => r.Name + " = " + r.Value).ToList();
            lines.Add(Loc.T("staff_check_switches", switches.Count, Joined(switches)));
            lines.Add(Loc.T("staff_check_values", values.Count, Joined(values)));

            // CysaRa itself and Jotunn are left out of the mod list because the versions line
            // already names them.
            var mods = Chainloader.PluginInfos.Values
                .Where(i => i?.Metadata != null && i.Metadata.GUID != "cysara" && i.Metadata.GUID != "com.jotunn.jotunn")
                .OrderBy(i => i.Metadata.Name)
                .Select(i => i.Metadata.Name + " " + i.Metadata.Version?.ToString())
                .ToList();
            lines.Add(Loc.T("staff_check_mods", mods.Count, Joined(mods)));

            // Lists each overlap StepAside found, as mod and feature.
            var overlaps = StepAside.Current.Select(h => h.Mod + ": " + h.Feature).ToList();
            if (overlaps.Count > 0)
                lines.Add(Loc.T("staff_check_overlaps", Joined(overlaps)));

            if (Plugin.PatchFailures.Count > 0)
                lines.Add(Loc.T("staff_check_broken", Plugin.PartPlainNames_Join(Plugin.PatchFailures)));

            List<string> latest;
            // Takes the last 10 entries at most. With 4 entries Skip(0) keeps all 4, and with 150
            // it skips 140.
            lock (Gate) latest = Recent.Skip(Math.Max(0, Recent.Count - 10)).ToList();
            lines.Add(latest.Count == 0 ? Loc.T("staff_check_no_errors") : Loc.T("staff_check_errors", latest.Count));
            foreach (var note in latest)
            {
                // Each entry shows only its first line after scrubbing, so a stack trace below the
                // message is left out.
                string first = Scrub(note).Split('\n')[0].Trim();
                // Caps each shown line at 300 characters plus " ...", after scrubbing.
                lines.Add("  " + (first.Length > 300 ? first.Substring(0, 300) + " ..." : first));
            }
            return lines;
        }

        private static string Joined(List<string> items) =>
            items.Count == 0 ? Loc.T("staff_check_none") : string.Join(", ", items.ToArray());

        /// <summary>
        /// Takes the same branches as Role, but returns text keys for Loc.T instead of the report's
        /// fixed English.
        /// </summary>
        private static string StaffRole()
        {
            if (ZNet.instance == null) return Loc.T("staff_role_menu");
            if (ZNet.instance.IsDedicated()) return Loc.T("staff_role_dedicated");
            if (ZNet.instance.IsServer()) return Loc.T(ZNet.IsSinglePlayer ? "staff_role_solo" : "staff_role_host");
            return Loc.T(ZNet.instance.IsCurrentServerDedicated() ? "staff_role_on_dedicated" : "staff_role_on_hosted");
        }

        /// <summary>Runs the "cysara" command and returns what it printed, for the panel.</summary>
        internal static List<string> Answer(string[] args)
        {
            // Print adds to _heard while it is set. This list therefore collects every line the
            // command prints during this call.
            var lines = new List<string>();
            _heard = lines;
            // A null args array becomes an empty one, which the command answers with its usage
            // line.
            try { new ReportCommand().Run(args ?? new string[0]); }
            finally { _heard = null; }
            return lines;
        }

        /// <summary>Where the command's answer is gathered while <see cref="Answer"/> runs it. Null the rest of the time.</summary>
        private static List<string> _heard;

        /// <summary>Answers the "cysara" command: to whoever asked through the panel, the console, and the log.</summary>
        private static void Print(string text)
        {
            // Only Answer sets _heard. A command typed in the console skips this line and still
            // prints to the console and the log.
            _heard?.Add(text);
            // A dedicated server may have no console instance, so the print is skipped there or
            // its failure is swallowed.
            try { if (Console.instance != null) Console.instance.Print(text); }
            catch (Exception) { /* On a dedicated server there is no console screen, and nothing to tell it. */ }
            // Each answer also goes to the log, so the Listener sees it. Being Info level, it
            // never becomes a list entry.
            Plugin.Log.LogInfo(text);
        }

        /// <summary>The BepInEx log file, or the newest LogOutput*.log when that name is not there. Null when none is found.</summary>
        internal static string LogPath()
        {
            try
            {
                // Both the current log file and the fallbacks are looked for in the BepInEx root.
                string folder = Paths.BepInExRootPath;
                string current = Path.Combine(folder, "LogOutput.log");
                if (File.Exists(current)) return current;

                // Otherwise the newest one.
                FileInfo newest = null;
                // When LogOutput.log is missing, the file with the latest write time among
                // LogOutput*.log wins.
                foreach (string file in Directory.GetFiles(folder, "LogOutput*.log"))
                {
                    var info = new FileInfo(file);
                    // A tie keeps the file found first, because only a strictly later time
                    // replaces it.
                    if (newest == null || info.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = info;
                }
                // A folder with no matching file gives null, and so does any exception while
                // reading it.
                return newest != null ? newest.FullName : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Opens a folder in Explorer. Does nothing in batch mode or off Windows.</summary>
        private static bool OpenFolder(string file)
        {
            // Opens a window only in a Windows player with graphics. It returns false without
            // trying otherwise, so the caller prints no "opened" line.
            if (Application.isBatchMode || Application.platform != RuntimePlatform.WindowsPlayer) return false;
            try
            {
                // With a file that exists, Explorer opens its folder with the file selected.
                // Without one, it opens the BepInEx root.
                string args = !string.IsNullOrEmpty(file) && File.Exists(file)
                    ? "/select,\"" + Path.GetFullPath(file) + "\""
                    : "\"" + Path.GetFullPath(Paths.BepInExRootPath) + "\"";
                // Returns true once the process has started. It does not check whether a window
                // appeared.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = args, UseShellExecute = true });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Could not open the BepInEx folder: " + e.Message);
                return false;
            }
        }

        /// <summary>Writes the file. Returns its path, or null with the reason left in <paramref name="problem"/> when it could not be written.</summary>
        internal static string Write(out string problem)
        {
            // Left null on success. It is set only in the catch below.
            problem = null;
            try
            {
                // The whole text is built before any file is touched. A failure while building
                // leaves the last report file as it was.
                string content = Build();
                string path = Path.Combine(Paths.BepInExRootPath, FileName);
                string temp = path + ".tmp";
                // Written without a byte order mark to a .tmp file beside the report, then moved
                // onto the report's name.
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                // Deleted first because File.Move fails when the target exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return path;
            }
            catch (Exception e)
            {
                problem = e.Message;
                return null;
            }
        }

        private static string Build()
        {
            // Everything is written with "\n" line ends. The last step of Build turns them into
            // the system's own.
            var sb = new StringBuilder();

            sb.Append("CysaRa report\n");
            sb.Append("Written ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC\n");
            // This warning line is part of every report.
            sb.Append("Player names, player and Steam IDs, addresses, user folders and webhook links are left out or hidden. Have a look before posting it anywhere public.\n");

            Heading(sb, "Versions");
            Line(sb, "CysaRa", Plugin.VersionForReports);
            Line(sb, "Valheim", Safe(() => Version.GetVersionString(false)));
            Line(sb, "BepInEx", Safe(() => typeof(Chainloader).Assembly.GetName().Version.ToString()));
            Line(sb, "Jotunn", Safe(() => Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out var p) ? p.Metadata.Version.ToString() : "not loaded"));
            Line(sb, "HarmonyX", Safe(() => typeof(HarmonyLib.Harmony).Assembly.GetName().Version.ToString()));
            Line(sb, "Unity", Safe(() => Application.unityVersion));
            Line(sb, "System", Safe(() => SystemInfo.operatingSystem));
            Line(sb, "Language", Safe(Loc.Current));
            Line(sb, "Headless", Safe(() => GUIManager.IsHeadless() ? "yes" : "no"));
            // One line per add-on that MidgardApi has registered, named by its index.
            for (int i = 0; i < Api.MidgardApi.Registered.Count; i++)
                Line(sb, "Add-on", Api.MidgardApi.NameOf(i));
            if (!string.IsNullOrEmpty(Plugin.DependencyWarning))
                Line(sb, "Dependency problem", Plugin.DependencyWarning);

            Heading(sb, "This session");
            Line(sb, "Role", Safe(Role));
            Line(sb, "World", Safe(() => ZNet.World != null ? ZNet.World.m_name : "none loaded"));
            // Only a server knows how many players are connected. A client writes a fixed phrase
            // instead.
            Line(sb, "Players connected", Safe(() => ZNet.instance != null && ZNet.instance.IsServer()
                ? ZNet.instance.GetNrOfPlayers().ToString(CultureInfo.InvariantCulture)
                : "only known on the host"));
            Line(sb, "Server CysaRa", !ConfigSync.RemoteSession ? "not on someone else's server" : (ConfigSync.ServerVersion ?? "no settings received yet"));
            Line(sb, "Server settings different from this machine's", ConfigSync.OverriddenCount.ToString(CultureInfo.InvariantCulture));
            Line(sb, "Settings the server's older version does not have", ConfigSync.UnconfirmedCount.ToString(CultureInfo.InvariantCulture));
            Line(sb, "Server settings this version does not know", ConfigSync.UnrecognisedCount.ToString(CultureInfo.InvariantCulture));
            Line(sb, "Player options follow the server now", ConfigSync.OptionsFollowServer ? "yes" : "no");
            Line(sb, "Server controls player options", OnOff(Plugin.ServerControlsPlayerOptions?.Value));
            // Adds whether the lock file exists to the setting's own on or off. Safe covers a
            // failing path lookup.
            Line(sb, "Lock settings between updates", OnOff(Plugin.LockSettings?.LocalValue)
                + Safe(() => File.Exists(SettingsLock.PathFor(Plugin.Settings)) ? ", lock file present" : ", no lock file"));
            Line(sb, "Settings added by updates start off", OnOff(Plugin.NewSettingsStartOff?.LocalValue));
            // Which parts could not patch the game this start, and which fell over on their own tick.
            Line(sb, "Parts that could not patch the game", Plugin.PatchFailures.Count > 0 ? Plugin.PartPlainNames_Join(Plugin.PatchFailures) : "none");
            // BrokenTickNames is read twice, once to test the length and once to join the names,
            // both inside one Safe call.
            Line(sb, "Parts that tripped up on their tick", Safe(() => Plugin.BrokenTickNames().Length > 0 ? string.Join(", ", Plugin.BrokenTickNames()) : "none"));

            Heading(sb, "Other mods doing the same job");
            // Prints "none found" only when the list is empty. The loop below then adds nothing.
            if (StepAside.Current.Count == 0) sb.Append("  none found\n");
            foreach (var hit in StepAside.Current)
                sb.Append("  ").Append(hit.Mod).Append(" also does ").Append(hit.Feature)
                    .Append(hit.Kept ? ": both kept on\n" : ": CysaRa steps aside\n");

            // Other mods whose work overlaps ours, and keys they share with us. Read at the moment
            // the file is written, so a mod loaded after the start shows up in the next report.
            Heading(sb, "Other mods that overlap");
            // The refresh runs through Safe so a failure there cannot stop the rest of the report.
            // The returned text is thrown away.
            Safe(() => { OtherMods.Refresh(); return ""; });
            if (OtherMods.All.Count == 0) sb.Append("  none found\n");
            foreach (var found in OtherMods.All)
            {
                // For each overlapping mod, it lists the IDs of our overlapping features that are
                // on, or says that none are.
                sb.Append("  ").Append(found.Mod).Append(": ")
                  .Append(found.Active.Count == 0 ? "nothing of ours that overlaps is on" : string.Join(", ", found.Active.ConvertAll(o => o.Id).ToArray()))
                  .Append('\n');
                // Each shared key gets its own line, indented deeper than its mod's line.
                foreach (var clash in found.KeyClashes) sb.Append("    same key: ").Append(clash).Append('\n');
            }

            // The same list as the summary and staff check, so all three agree on what differs
            // from vanilla.
            var rows = Differences();
            Heading(sb, "Settings that differ from vanilla (" + rows.Count + ")");
            foreach (var row in rows)
            {
                // Value and Vanilla already come quoted, hidden or counted from Shown, so nothing
                // more is masked here.
                sb.Append("  ").Append(row.Key).Append(" = ").Append(row.Value)
                    .Append("   vanilla ").Append(row.Vanilla)
                    .Append("   ").Append(row.Scope);
                // Added only when the value in use differs from this machine's file, as when a
                // server's value overrides it.
                if (row.Yours != null) sb.Append("   this machine's file says ").Append(row.Yours);
                sb.Append('\n');
            }

            // The heading counts all plugin entries, while the list below skips entries with no
            // metadata. The two numbers can therefore differ.
            Heading(sb, "Installed plugins (" + Chainloader.PluginInfos.Count + ")");
            // Sorted by GUID without regard to case, so the order stays the same from one report
            // to the next.
            foreach (var info in Chainloader.PluginInfos.Values.Where(i => i?.Metadata != null)
                                              .OrderBy(i => i.Metadata.GUID, StringComparer.OrdinalIgnoreCase))
                sb.Append("  ").Append(info.Metadata.Name).Append(' ').Append(info.Metadata.Version)
                  .Append("   ").Append(info.Metadata.GUID).Append('\n');

            List<string> notes;
            int dropped;
            // Copies the list and the dropped count together under the lock. A line added while
            // the file is built cannot make them disagree.
            lock (Gate)
            {
                notes = new List<string>(Recent);
                dropped = _dropped;
            }
            // The heading gives the kept count and, when some were pushed out, how many. For
            // example, "150, 12 older ones dropped".
            Heading(sb, "Recent CysaRa warnings and errors (" + notes.Count
                + (dropped > 0 ? ", " + dropped + " older ones dropped" : "") + ")");
            if (notes.Count == 0) sb.Append("  none since the game started\n");
            foreach (var note in notes)
                sb.Append("  ").Append(Scrub(note).Replace("\n", "\n    ")).Append('\n');

            // Player names are taken out of the whole file, and the line ends made the system's own.
            return HideNames(sb.ToString()).Replace("\n", Environment.NewLine);
        }

        /// <summary>Every setting whose value in use differs from vanilla. On someone else's server the synced
        /// settings show the server's values; the rest come from this machine's file.</summary>
        private static List<Row> Differences()
        {
            // Returns an empty list when the settings are not loaded yet. Every caller then shows
            // no differences.
            var rows = new List<Row>();
            var settings = Plugin.Settings;
            if (settings == null) return rows;

            // Sorted by section, then key, both ordinal. The ToList copies the keys before the
            // loop reads each entry.
            foreach (var def in settings.Keys.OrderBy(d => d.Section, StringComparer.Ordinal)
                                              .ThenBy(d => d.Key, StringComparer.Ordinal).ToList())
            {
                // Key as ConfigSync knows it, for example "General/Some key". The report also
                // shows it in this form.
                string full = def.Section + "/" + def.Key;
                try
                {
                    // Each setting is read inside its own try, so one bad entry drops just that
                    // row.
                    var entry = settings[def];
                    // The value as this machine's config file would hold it. It is compared with
                    // the value in use to fill Yours.
                    string file = entry.GetSerializedValue();
                    string value, vanilla;
                    var row = new Row { Name = def.Key, Key = full };
                    // There are three sources. Synced server settings use ConfigSync's effective
                    // and vanilla values, player options use its option values, and anything else
                    // compares the file with the entry's own default.
                    if (ConfigSync.IsSynced(full))
                    {
                        value = ConfigSync.EffectiveValue(full);
                        vanilla = ConfigSync.VanillaValue(full);
                        row.Server = true;
                        row.Scope = ConfigSync.RemoteSession ? "server setting, the server's value" : "server setting";
                    }
                    else if (ConfigSync.IsOption(full))
                    {
                        value = ConfigSync.OptionEffectiveValue(full);
                        vanilla = ConfigSync.OptionVanillaValue(full);
                        // Following the server beats the general state. The middle wording is used
                        // when options follow the server but this one does not.
                        row.Scope = ConfigSync.OptionFollowsServer(full) ? "player option, following the server"
                                  : ConfigSync.OptionsFollowServer ? "player option, the server lets each player choose"
                                  : "player option";
                    }
                    else
                    {
                        value = file;
                        // The default is serialized the same way as the file value, so the ordinal
                        // comparison below compares like with like.
                        vanilla = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                        row.Scope = "this machine only, compared with its default";
                    }

                    // Equal serialized text means no row. A value written differently but meaning
                    // the same would still show up.
                    if (string.Equals(value, vanilla, StringComparison.Ordinal)) continue;

                    // Shown quotes, hides or counts values. Rows therefore never carry a raw
                    // secret, address or ID list.
                    row.Value = Shown(def, value);
                    row.Vanilla = Shown(def, vanilla);
                    // Yours is null when the file already holds the value in use. For a synced
                    // server value "true" over a file's "false", Yours shows "false" in quotes.
                    row.Yours = string.Equals(file, value, StringComparison.Ordinal) ? null : Shown(def, file);
                    rows.Add(row);
                }
                catch (Exception) { /* A setting a mod left in a shape this code does not expect is left out. */ }
            }
            return rows;
        }

        /// <summary>
        /// Attached to BepInEx's listeners by Hook. It sees every log event from every source and
        /// keeps only CysaRa's warnings and errors.
        /// </summary>
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Only entries from the CysaRa log source are taken. Other mods' log lines
                // never reach the list.
                if (eventArgs?.Source == null || eventArgs.Source.SourceName != "CysaRa") return;
                // Info, message and debug entries are dropped. Fatal, Error and Warning pass.
                if ((eventArgs.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0) return;
                // A level with the Warning bit is stored as "Warning", which Add does not count as
                // a problem. Fatal and Error are stored as "Error".
                Add((eventArgs.Level & LogLevel.Warning) != 0 ? "Warning" : "Error", eventArgs.Data?.ToString());
            }

            public void Dispose() { }
        }

        /// <summary>
        /// One setting that differs from vanilla. Summary, StaffCheck and Build each read the
        /// fields they need.
        /// </summary>
        private sealed class Row
        {
            /// <summary>
            /// Name is the bare key, and Key is section/key. Value, Vanilla and Yours hold Shown
            /// text, Scope describes where the value comes from, and Yours is null when it matches
            /// the value in use.
            /// </summary>
            public string Name, Key, Value, Vanilla, Scope, Yours;
            public bool Server;
        }

        /// <summary>true or false for the settings that can only be one of those two words, for comparing one up against another.</summary>
        private static bool? Flag(string shown)
        {
            // Takes off the spaces and the quotes that Shown puts around values. For example,
            // "\"True\"" gives true and "\"1\"" gives null.
            string text = (shown ?? "").Trim().Trim('"').Trim();
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        /// <summary>
        /// Turns a setting's value into report text. Secret or address settings show only whether
        /// they are set, admin IDs show only their count, and everything else is scrubbed and
        /// quoted.
        /// </summary>
        private static string Shown(ConfigDefinition definition, string value)
        {
            // A missing value is shown as "?", for example when ConfigSync has no value for the
            // key.
            if (value == null) return "?";
            // A secret setting shows only whether it holds anything, so its contents never reach
            // the file.
            if (Plugin.IsSecret(definition.Section, definition.Key) || definition.Key == "Server list address"
                || HiddenValues.IsSecret(definition.Key, null, value))
                return string.IsNullOrWhiteSpace(value) ? "(empty)" : "(set, hidden)";

            if (definition.Key == "Admin panel Steam IDs")
            {
                // IDs belong to the people on it, so they don't go out in a file asked for on GitHub. How many there are is enough.
                int n = value.Split(',', ';').Count(s => s.Trim().Length > 0);
                return n == 0 ? "(empty)" : "(" + n + " ID(s), hidden)";
            }

            // Scrubbed and quoted. The quotes are what Flag strips again when comparing.
            return "\"" + Scrub(value) + "\"";
        }

        /// <summary>What is taken out of a text before it goes into the report.</summary>
        private static readonly Regex Webhook = new Regex(@"https?://\S*(webhook|discord)\S*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex PlatformId = new Regex(@"\b(Steam|Xbox|PlayFab|None)_[A-Za-z0-9]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Runs of 9 or more digits on word boundaries, replaced with "(id)" in Scrub.
        /// </summary>
        private static readonly Regex LongNumber = new Regex(@"\b\d{9,}\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// Dotted four-part numbers, with or without a port, replaced with "(address)".
        /// </summary>
        private static readonly Regex Address = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}(:\d{1,5})?\b", RegexOptions.CultureInvariant);
        /// <summary>
        /// Keeps the separators and the Users or home word and replaces only the next folder name.
        /// "C:\Users\someone\x" becomes "C:\Users\(user)\x".
        /// </summary>
        private static readonly Regex UserFolder = new Regex(@"([\\/])(Users|home)([\\/])[^\\/\r\n""]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Applied to each report entry, each shown setting value and each staff check error line.
        /// Player names are handled separately by HideNames over the whole report.
        /// </summary>
        private static string Scrub(string text)
        {
            // Null gives "" and an empty string is returned as it is. No regex runs on empty
            // input.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // HiddenValues.Mask runs first, then platform IDs, then addresses, then long numbers,
            // then user folders.
            text = HiddenValues.Mask(text);
            text = PlatformId.Replace(text, "(player id)");
            text = Address.Replace(text, "(address)");
            text = LongNumber.Replace(text, "(id)");
            return UserFolder.Replace(text, "$1$2$3(user)");
        }

        /// <summary>The text with the names of the players known here replaced by "(player)", longest names first.</summary>
        private static string HideNames(string text)
        {
            // Ordinal set, so names that differ only by case are each replaced on their own.
            var names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // A server's peer list adds the connected players' names. The loaded Player
                // objects and the local profile are added below.
                if (ZNet.instance != null)
                    foreach (var p in ZNet.instance.GetPlayerList()) names.Add(p.m_name);
                // Null names can be added here and by the profile lookup. The filter before the
                // replace loop skips them.
                foreach (var q in Player.GetAllPlayers()) names.Add(q?.GetPlayerName());
                // The name of this machine's own player.
                names.Add(Game.instance?.GetPlayerProfile()?.GetName());
            }
            catch (Exception) { /* No ZNet at all, on the main menu. */ }
            // Names shorter than 2 characters after trimming are skipped. Longest first means "Ab
            // Cd" is replaced whole before "Ab" could replace its first part.
            foreach (string name in names.Where(n => n != null && n.Trim().Length >= 2).OrderByDescending(n => n.Length))
                text = Regex.Replace(text, @"(?<![A-Za-z0-9_])" + Regex.Escape(name.Trim()) + @"(?![A-Za-z0-9_])", "(player)");
            return text;
        }

        /// <summary>
        /// Same branches as StaffRole, in fixed English for the report file.
        /// </summary>
        private static string Role()
        {
            if (ZNet.instance == null) return "main menu";
            if (ZNet.instance.IsDedicated()) return "dedicated server";
            if (ZNet.instance.IsServer()) return ZNet.IsSinglePlayer ? "single player" : "hosting a world for others";
            return ZNet.instance.IsCurrentServerDedicated() ? "player on a dedicated server" : "player on someone's hosted world";
        }

        /// <summary>
        /// Every heading is preceded by a blank line, because the text before it always ends in
        /// "\n".
        /// </summary>
        private static void Heading(StringBuilder sb, string title) => sb.Append('\n').Append(title).Append('\n');
        private static void Line(StringBuilder sb, string name, string value) => sb.Append("  ").Append(name).Append(": ").Append(value).Append('\n');

        /// <summary>
        /// Read failures become text instead of stopping the report. A null result shows "?", and
        /// an exception shows "could not read (" plus its type name ")".
        /// </summary>
        private static string Safe(Func<string> read)
        {
            try { return read() ?? "?"; }
            catch (Exception e) { return "could not read (" + e.GetType().Name + ")"; }
        }

        // The "cysara" console command in one place, so the F5 console and the panel's button
        // answer it in the same words.
        private sealed class ReportCommand : ConsoleCommand
        {
            /// <summary>
            /// First words are matched without regard to case. Branches that read a second word,
            /// such as clear, hitboxes or retry, also ignore its case.
            /// </summary>
            public override string Name => "cysara";
            public override string Help => Loc.T("rest_report_help");

            public override void Run(string[] args)
            {
                // Summoning and clearing bosses is for admins only.
                if (args != null && args.Length > 0 && IsBoss(args[0]) && !MayCallBoss())
                {
                    Print(Loc.T("rest_boss_admin"));
                    return;
                }

                // Both spellings print the lines Loc.WriteTemplate returns.
                if (args != null && args.Length > 0 && (string.Equals(args[0], "translation", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "translations", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var line in Loc.WriteTemplate()) Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "staff", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in StaffCheck()) Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "fishing", StringComparison.OrdinalIgnoreCase))
                {
                    Fishing.Command(args, Print);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "siege", StringComparison.OrdinalIgnoreCase))
                {
                    SiegeScale.Command(args, Print);
                    return;
                }

                if (args != null && args.Length > 0 && (string.Equals(args[0], "world", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "worldtools", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var line in WorldTools.Command(args))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "tameskills", StringComparison.OrdinalIgnoreCase))
                {
                    Print(TameSkills.Admin(Player.m_localPlayer, args));
                    return;
                }

                // The clear form needs a second word. Any other second word, or none, spawns.
                if (args != null && args.Length > 0 && string.Equals(args[0], "mosskin", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? MosskinTest.Clear() : MosskinTest.Spawn()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "vordr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? VordrTest.Clear() : VordrTest.Spawn()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "ulfarr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? UlfarrTest.Clear() : UlfarrTest.Spawn()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "hraevengr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? HraevengrTest.Clear() : HraevengrTest.Spawn()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "hallow", StringComparison.OrdinalIgnoreCase))
                {
                    HallowHunt.Command(args, Print);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "bokr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? Bokr.Clear() : Bokr.Summon()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "audulfr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? Audulfr.Clear() : Audulfr.Summon()))
                        Print(line);
                    return;
                }

                // Needs both words. "kraken" alone matches no branch and ends with the usage line.
                if (args != null && args.Length > 1 && string.Equals(args[0], "kraken", StringComparison.OrdinalIgnoreCase) && string.Equals(args[1], "hitboxes", StringComparison.OrdinalIgnoreCase))
                {
                    Print(KrakenBody.ToggleBoxes());
                    return;
                }

                // Not in IsBoss, so this branch does its own admin check with a fixed English
                // refusal.
                if (args != null && args.Length > 0 && string.Equals(args[0], "sea", StringComparison.OrdinalIgnoreCase))
                {
                    if (!MayCallBoss()) { Print("Only an admin can stir the sea."); return; }
                    foreach (var line in LivingWater.Command(args))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "thogn", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in (args.Length > 1 && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase)
                        ? Thogn.Clear() : Thogn.Summon()))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "gravejarl", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in Gravejarl.Summon())
                        Print(line);
                    return;
                }
                // Clears flowing water within the given metres, 50 when none or no number is given, kept between 1 and 500.
                if (args != null && args.Length > 1 && string.Equals(args[0], "water", StringComparison.OrdinalIgnoreCase) && string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase))
                {
                    // No third word, or one that does not parse as an invariant-culture number,
                    // leaves 50. "water clear abc" clears within 50 metres.
                    float metres = 50f;
                    // TryParse sets metres to 0 on failure, so the fallback to 50 has to be put
                    // back here.
                    if (args.Length > 2 && !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out metres)) metres = 50f;
                    FlowingWater.AskClear(metres);
                    // The reply shows the clamped, rounded value. Asking for 900 reports 500 and
                    // asking for 0.2 reports 1, while AskClear gets the unclamped number.
                    Print(Loc.T("rest_water_clearing", Mathf.RoundToInt(Mathf.Clamp(metres, 1f, 500f))));
                    return;
                }

                // Tries the flowing water again here, and a client asks the server to do the same.
                if (args != null && args.Length > 1 && string.Equals(args[0], "water", StringComparison.OrdinalIgnoreCase) && string.Equals(args[1], "retry", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in FlowingWater.Retry())
                        Print(line);
                    // Only a client connected to a server also asks the server. With no network
                    // instance, only the local result is printed.
                    if (ZNet.instance != null && !ZNet.instance.IsServer())
                    {
                        FlowingWater.AskRetry();
                        Print(Loc.T("rest_water_asked"));
                    }
                    return;
                }

                // Any other water command, second words included, reports the local state and, on
                // a client, asks the server too.
                if (args != null && args.Length > 0 && string.Equals(args[0], "water", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in FlowingWater.Tell())
                        Print(line);
                    if (ZNet.instance != null && !ZNet.instance.IsServer())
                    {
                        FlowingWater.AskServer();
                        Print(Loc.T("rest_water_asked"));
                    }
                    return;
                }

                if (args != null && args.Length > 0 && (string.Equals(args[0], "profession", StringComparison.OrdinalIgnoreCase) || string.Equals(args[0], "professions", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var line in SkillGrowth.Command(args))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "map", StringComparison.OrdinalIgnoreCase))
                {
                    var map = AdminTools.MapCommand(args);
                    foreach (var line in map) Print(line);
                    // Only a typed command with at least one line of answer is recorded, with the
                    // full command text and the first line. A panel call through Answer is not
                    // recorded.
                    if (_heard == null && map.Count > 0) AdminTools.Record("cysara " + string.Join(" ", args), map[0]);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "places", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in OldPlaces.Command(args))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "altars", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in ReplayAltars.Command(args))
                        Print(line);
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "vetr", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in Vetr.Command(args))
                        Print(line);
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "mark", StringComparison.OrdinalIgnoreCase))
                {
                    // Non-admins get only the refusal text, and the test itself never runs.
                    Print(MayCallBoss() ? LootRarity.TestMark(args) : Loc.T("rarity_testmark_admin"));
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "rarity", StringComparison.OrdinalIgnoreCase))
                {
                    // The admin state is passed in instead of checked here, so RarityShowcase
                    // decides what a non-admin may do.
                    foreach (var line in RarityShowcase.Command(args, MayCallBoss()))
                        Print(line);
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "vault", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in VaultPack.Command(args, MayCallBoss()))
                        Print(line);
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "regalia", StringComparison.OrdinalIgnoreCase))
                {
                    Print(MayCallBoss() ? AdminRegalia.Command() : Loc.T("admin_regalia_command_admin"));
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "legend", StringComparison.OrdinalIgnoreCase))
                {
                    Print(MayCallBoss() ? SupporterLegendaries.Command(args) : Loc.T("legend_command_admin"));
                    return;
                }
                if (args != null && args.Length > 0 && string.Equals(args[0], "pregen", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in WorldPregen.Command(args))
                        Print(line);
                    return;
                }

                if (args != null && args.Length > 0 && string.Equals(args[0], "recovery", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var line in WorldRecovery.Command(args))
                        Print(line);
                    return;
                }

                // Anything else gets the usage line.
                if (args == null || args.Length == 0 || !string.Equals(args[0], "report", StringComparison.OrdinalIgnoreCase))
                {
                    Print(Loc.T("rest_report_usage"));
                    return;
                }

                // Written even when the list of entries is empty. The reply names the saved path
                // or gives the failure message.
                string path = Write(out string problem);
                Print(path != null ? Loc.T("rest_report_saved", path) : Loc.T("rest_report_failed", problem));

                // Points at the full BepInEx log too, which has the whole run in it.
                string log = LogPath();
                // Falls back to naming the BepInEx folder when no log file could be found.
                Print(log != null
                    ? Loc.T("rest_report_log", log)
                    : Loc.T("rest_report_log_missing", Paths.BepInExRootPath));

                // The folder is only opened when the command was typed, not when the panel asked.
                if (_heard == null)
                    if (OpenFolder(log ?? path))
                        Print(Loc.T("rest_report_opened"));
            }
        }

    }
}
