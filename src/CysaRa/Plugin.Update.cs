using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        // On the way out, follows a lock change that was still waiting, then stops watching the file and
        // takes the patches off.
        private void OnDestroy()
        {
            if (_lockDue > 0f || _lockDirty)
            {
                // Cleared first, so a Follow that throws on the way out is not tried again.
                _lockDue = 0f;
                _lockDirty = false;
                try
                {
                    SettingsLock.Follow(Config);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Settings lock: could not follow the last change on the way out: " + e.Message);
                }
            }
            // Watching stops before the patches come off.
            _configWatcher?.Dispose();
            _harmony?.UnpatchSelf();
        }

        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _configWatcher.IncludeSubdirectories = false;
                _configWatcher.Changed += OnConfigFileEvent;
                _configWatcher.Created += OnConfigFileEvent;
                // A save that replaces the file by renaming another onto it shows up only as
                // Renamed.
                _configWatcher.Renamed += OnConfigFileEvent;
                _configWatcher.EnableRaisingEvents = true;
                // Taken after events are on, so a write in between is still reported by an event.
                _configSeenWrite = File.GetLastWriteTimeUtc(path);
                // Set only once watching has started, so SavedSettings does nothing if it failed.
                // Polling runs either way.
                _watching = this;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not watch cysara.cfg, so edits will apply after a restart: " + e.Message);
            }
        }

        // File system change notifications can be missed; a plain timestamp poll cannot.
        private void PollConfigFile()
        {
            // A failure from the pool thread is logged here, on the game thread.
            string trouble = _pollTrouble;
            if (trouble != null)
            {
                _pollTrouble = null;
                Log.LogDebug("Could not check cysara.cfg for changes: " + trouble);
            }
            if (_configDirty || Time.realtimeSinceStartup < _nextConfigPoll)
            {
                return;
            }

            // Scheduled before the look, so a look that fails is retried in five seconds, not
            // every frame.
            _nextConfigPoll = Time.realtimeSinceStartup + 5f;

            // One look at a time, and never on the game thread. Reading the stamp is a call into the file
            // system, and this runs every Update for the whole session, so the game thread does nothing but
            // decide it is time and hand the read to a thread from the pool. The look then reports back
            // through fields the game thread reads.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
            {
                return;
            }
            string path = Config.ConfigFilePath;
            // Taken on the game thread when the look is queued, so the worker compares against the
            // stamp known at that moment.
            DateTime seen = _configSeenWrite;
            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // Any difference counts, a stamp that went backwards as well as forwards.
                        if (File.GetLastWriteTimeUtc(path) == seen)
                        {
                            return;
                        }
                        // Reported as if it had happened half a second ago, so the ordinary debounce takes it
                        // on the next tick, as for a change Windows reported.
                        Interlocked.Exchange(ref _configChangedTicks, DateTime.UtcNow.Ticks - TimeSpan.TicksPerSecond / 2);
                        // Set after the stamp, so a tick that sees the flag compares against the
                        // new stamp.
                        _configDirty = true;
                    }
                    catch (Exception e)
                    {
                        _pollTrouble = e.Message;
                    }
                    finally
                    {
                        // Released in finally, so an unchanged stamp, an early return or a failed
                        // read still lets the next interval look.
                        Interlocked.Exchange(ref _polling, 0);
                    }
                });
            }
            catch (Exception e)
            {
                // Queueing failed, so the work item will never release the slot itself.
                Interlocked.Exchange(ref _polling, 0);
                Log.LogDebug("Could not check cysara.cfg for changes: " + e.Message);
            }
        }

        // This runs on whatever thread Windows reports the change from, so it only raises a flag.
        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            // Each event moves the stamp forward, so a burst of events keeps the reload waiting
            // until it has gone quiet.
            Interlocked.Exchange(ref _configChangedTicks, DateTime.UtcNow.Ticks);
            _configDirty = true;
        }

        // The name a tick's measurements go under.
        private static string TickName(Action tick)
        {
            return (tick.Method.DeclaringType?.Name ?? "a tick") + " on its tick";
        }

        private static void RunTick(Action tick, string name)
        {
            // Zero means untimed, and the heap is only read when timing is on.
            long started = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            long stored = started != 0 ? Timing.Heap() : 0;
            try
            {
                tick();
                // Every tick on its own clock, with the memory it allocated, while timing is on.
                if (started != 0)
                {
                    double ms = Timing.Since(started);
                    Timing.Made(name, stored);
                    if (ms > _slowestMs)
                    {
                        _slowestMs = ms;
                        _slowestTick = name;
                    }
                    if (ms >= Timing.TickSlowMs)
                    {
                        // The name is null when names were never built, so it is only worked out
                        // for a slow tick.
                        Timing.Note(name ?? TickName(tick), ms);
                    }
                }
            }
            catch (Exception e)
            {
                Type which = tick.Method.DeclaringType;
                // Add is false for a type already recorded, so each declaring type logs once. Its
                // tick still runs every frame, and ticks declared in the same type share the
                // entry.
                if (BrokenTicks.Add(which))
                {
                    Log.LogError((which?.Name ?? "Something") + " tripped up on its tick. The rest keep going. " + e);
                }
            }
        }

        private void Update()
        {
            // Refreshed before Active is read, so this frame follows the current timing setting.
            Timing.Refresh();
            _timed = Timing.Active;
            Copies.Tick();
            if (_timed)
            {
                Timing.Frame();
                Timing.EndFrame();
                // Names built once rather than concatenated and handed to the timer every frame.
                if (_tickNames == null)
                {
                    // Built the first time timing is on, and Ticks must keep this length
                    // afterwards.
                    _tickNames = new string[Ticks.Length];
                    for (int i = 0; i < Ticks.Length; i++)
                    {
                        _tickNames[i] = TickName(Ticks[i]);
                    }
                }
                // Reset every timed frame, so the whole-frame note names this frame's slowest
                // tick.
                _slowestMs = 0;
                _slowestTick = null;
            }
            // The whole of it, the disk check included, on the clock too, so a slow frame that no single
            // tick explains is still written down.
            long whole = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            // In finally, so the frame is still timed when a step outside RunTick throws and the
            // exception leaves Update.
            try
            {
                TickAll();
            }
            finally
            {
                if (whole != 0)
                {
                    double ms = Timing.Since(whole);
                    // Noted only when no single tick reached the threshold, since such a tick was
                    // already noted on its own. For example, with a 5 ms threshold, ticks of 3 ms
                    // and 4 ms are not noted alone, and the 7 ms whole is noted here, naming the 4
                    // ms one.
                    if (ms >= Timing.TickSlowMs && _slowestMs < Timing.TickSlowMs)
                    {
                        Timing.Note("CysaRa Update as a whole" + (_slowestTick == null
                            ? ""
                            : ", the slowest part " + _slowestTick + " at " + Math.Round(_slowestMs, 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms"), ms);
                    }
                }
            }
        }

        private void TickAll()
        {
            RunTick(StepAsideCheck, StepAsideName);
            RunTick(DiagnosticsCheck, DiagnosticsName);
            RunTick(UiWatch, UiWatchName);
            if (_settingsDirty)
            {
                // The batch is copied out and cleared before it is raised, so settings changed
                // while listeners run go into the next batch and the list being handed on is not
                // changed under them.
                _settingsDirty = false;
                _changedNow.Clear();
                _changedNow.AddRange(_changedSettings);
                _changedSettings.Clear();

                ConfigSync.RaiseLocalChange(_changedNow);
                _changedNow.Clear();
            }

            RunTick(SettingsPump, SettingsPumpName);
            RunTick(HookGateTick, HookGateName);

            // A change Save looked away from is written down once the game has been left a beat: enough for the
            // configuration manager behind it to have gone through. The beat is a wait, not a frame count, so
            // a paused menu changes nothing and the game thread is never stopped.
            if (_unsavedDirty)
            {
                _unsavedDirty = false;
                // Every new mark pushes the save a second further out, so it comes one second
                // after the last mark.
                _unsavedDue = Time.realtimeSinceStartup + 1f;
            }
            // Held back while an outside write is waiting, so the file's own content is reloaded
            // first instead of being overwritten.
            if (_unsavedDue > 0f && Time.realtimeSinceStartup >= _unsavedDue && !_configDirty)
            {
                _unsavedDue = 0f;
                SaveIfFileBehind();
            }

            // The same shape for the lock, so one read-modify-write at a time instead of one for every
            // entry in a busy frame.
            if (_lockDirty)
            {
                _lockDirty = false;
                _lockDue = Time.realtimeSinceStartup + 1f;
            }
            if (_lockDue > 0f && Time.realtimeSinceStartup >= _lockDue)
            {
                // Cleared before Follow, so a Follow that throws is not retried every frame, only
                // after the next change.
                _lockDue = 0f;
                long watched = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
                SettingsLock.Follow(Config);
                if (watched != 0)
                {
                    Timing.Check(watched, "the settings lock after a settings change");
                }
            }

            string[] names = _tickNames;
            for (int i = 0; i < Ticks.Length; i++)
            {
                // Names are null until timing has been on; RunTick uses a name only while timed.
                RunTick(Ticks[i], names != null ? names[i] : null);
            }
            RunTick(AddonPump, AddonName);

            // Run even when this client saved itself, because it had not seen the latest write yet,
            // or when the stamp went backwards, which is what a manager restoring old settings does.
            long polling = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            PollConfigFile();
            if (polling != 0)
            {
                Timing.Check(polling, "the cysara.cfg check");
            }

            if (!_configDirty)
            {
                return;
            }

            // Managers like Configuration Manager save in more than one step, and run on the game
            // thread between frames. Waiting a heartbeat means we read the finished file, not a half
            // written one, and nothing re-runs once per write.
            long stamped = Interlocked.Read(ref _configChangedTicks);
            // A change counts only once no notification or poll has moved the stamp for half a
            // second. Each event pushes the stamp forward, so a save in several steps is read
            // once, half a second after its last write. A poll report is stamped half a second
            // back and passes on the next tick.
            if (DateTime.UtcNow.Ticks - stamped < TimeSpan.TicksPerSecond / 2)
            {
                return;
            }

            // Cleared before the check and reload, so an event arriving meanwhile raises it again
            // and is not lost.
            _configDirty = false;
            if (!ConfigWriteChanged())
            {
                // Notifications can arrive after we have already reloaded this content, or for a write
                // made after one, while the file's stamp is still the one we were told about. Taking
                // such a write as our own is what stops the same change being read over and over.
                if (_rememberOwnSave)
                {
                    // Remembered once per own save, then cleared.
                    _rememberOwnSave = false;
                    ConfigGuard.Remember(Config.ConfigFilePath);
                }
                return;
            }
            // Reading the file again, timed on its own.
            long reloaded = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            ReloadConfig();
            if (reloaded != 0)
            {
                Timing.Check(reloaded, "reading cysara.cfg again after it changed on disk");
            }
        }

        // This client may reload in the middle of writing what it was told about, and some
        // managers save after a reload as well, or instead of one. When that happens, the file
        // may disagree with the game about one of those settings with nothing left to save.
        // Running once per heartbeat, and only while something was looked away from.
        private void SaveIfFileBehind()
        {
            if (_unsaved.Count == 0)
            {
                return;
            }

            // Taken and cleared first, so each change is looked at once.
            List<ConfigEntryBase> candidates = new List<ConfigEntryBase>(_unsaved);
            _unsaved.Clear();

            try
            {
                string path = Config.ConfigFilePath;
                // A missing file or an outside write is left to the reload, so nothing here
                // overwrites it.
                if (!File.Exists(path) || ConfigWriteChanged())
                {
                    return;
                }

                Dictionary<string, Dictionary<string, string>> onDisk = ConfigGuard.ReadFile(path);
                List<string> ours = new List<string>();
                foreach (ConfigEntryBase entry in candidates)
                {
                    if (entry?.Definition == null || entry.ConfigFile != Config)
                    {
                        continue;
                    }
                    // Compared trimmed, so spaces at either end alone do not count as a difference.
                    string expected = (entry.GetSerializedValue() ?? "").Trim();
                    if (!onDisk.TryGetValue(entry.Definition.Section, out Dictionary<string, string> section) ||
                        !section.TryGetValue(entry.Definition.Key, out string now) ||
                        !string.Equals(now, expected, StringComparison.Ordinal))
                    {
                        ours.Add(entry.Definition.Key);
                    }
                }
                if (ours.Count == 0)
                {
                    return;
                }

                // Save writes every entry, not only the ones listed.
                Config.Save();
                // Restamped at once, so neither the poll nor the watcher takes this save as an
                // outside change.
                SawOwnSave();
                ConfigGuard.Remember(path);
                // Into the lock, so the other machines pick this up too instead of being overwritten.
                _lockDirty = true;

                // Once, not every time it happens.
                if (!_toldUnsaved)
                {
                    _toldUnsaved = true;
                    // At most ten names: with 13, the first ten are listed, then "and 3 more".
                    Log.LogInfo("Saved " + ours.Count +
                        " setting(s) into cysara.cfg that were changed in game but had not reached the file" +
                        " yet, most likely from a configuration manager that holds its saves: " +
                        string.Join(", ", ours.Take(10)) + (ours.Count > 10 ? " and " + (ours.Count - 10) + " more" : "") + ".");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not check that cysara.cfg has the settings changed in game: " + e.Message);
            }
        }

        // Lets other code mark a write to disk as our own, so it is not read back as an outside change.
        internal static void SavedSettings()
        {
            // Does nothing until the file is being watched.
            _watching?.SawOwnSave();
        }

        private void SawOwnSave()
        {
            try
            {
                // If the stamp cannot be read, the save is not marked as our own.
                _configSeenWrite = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                _rememberOwnSave = true;
            }
            catch { }
        }

        // Compares against the time of our own last touch of the file instead of storing the result,
        // so it is always right and never out of date.
        private bool ConfigWriteChanged()
        {
            try
            {
                // Not equal rather than newer, so a stamp moved backwards also counts as a change.
                return File.GetLastWriteTimeUtc(Config.ConfigFilePath) != _configSeenWrite;
            }
            catch
            {
                // If we cannot tell, look. The worst case is one more parse.
                return true;
            }
        }

        private void ReloadConfig()
        {
            // Reset before Reload and counted by entry value, so a change is only reported when one was
            // really there: rewriting the same line must not spam the log or resend everything.
            _reloadChanges = 0;
            string[] lines = ConfigGuard.Lines(Config.ConfigFilePath);
            Dictionary<string, Dictionary<string, string>> onDisk = ConfigGuard.Parse(lines);
            bool exported = ConfigGuard.IsExport(lines);
            HashSet<string> anywhere = ConfigGuard.KeysIn(onDisk);

            // Settings the file left out, counted before the reload, so they can be written back.
            int missing = ConfigGuard.Missing(onDisk, Config.Keys.Select(d => d.Section + "/" + d.Key));

            _reloading = true;

            // Saving on every set is off for the reload, and only there: an in game change still goes
            // through it to reach the file.
            Config.SaveOnConfigSet = false;
            try
            {
                try
                {
                    Config.Reload();
                }
                catch (Exception e)
                {
                    // Another process may be writing the file at this moment. Leave what we already had
                    // and try again on the next change.
                    Log.LogWarning("cysara.cfg changed on disk but could not be read: " + e.Message);
                }

                // An exported file lists only some settings, and Reload leaves every unlisted entry at
                // whatever it already was. Here those go back to their defaults.
                if (missing > 0 && exported)
                {
                    // Copied before values are set. With SaveOnConfigSet off, resetting an entry
                    // writes nothing until the single save below.
                    foreach (ConfigDefinition definition in Config.Keys.ToList())
                    {
                        // Keys go as "Section/Key", the same form used for the missing count.
                        if (!anywhere.Contains(definition.Section + "/" + definition.Key))
                        {
                            ConfigEntryBase entry = Config[definition];
                            entry.BoxedValue = entry.DefaultValue;
                        }
                    }
                }
            }
            finally
            {
                _reloading = false;
                // Restored in finally, so a failing reset does not leave in-game changes unsaved.
                Config.SaveOnConfigSet = true;
            }

            // One save covers both the settings written back and the values the reload changed.
            if (missing > 0 || _reloadChanges > 0)
            {
                Config.Save();
            }

            if (missing > 0 && exported)
            {
                Log.LogInfo("Loaded a settings file exported from the launcher. The " + missing +
                    " setting(s) it doesn't list are at vanilla now.");
            }
            else if (missing > 0)
            {
                Log.LogWarning("Another program rewrote cysara.cfg and left out " + missing +
                    " setting(s). They are back with the values you had.");
            }

            // Remembered and restamped after that save, so the save is not read back as an outside
            // change.
            ConfigGuard.Remember(Config.ConfigFilePath);
            try
            {
                _configSeenWrite = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            }
            catch { }

            if (_reloadChanges > 0)
            {
                Log.LogInfo("Reloaded cysara.cfg from disk: " + _reloadChanges + " setting(s) changed.");

                // Everyone else may have changed too, and without this their own next save puts yours back.
                ConfigSync.PushToEveryone();
            }
        }

        // A Jotunn older than the one this was built against leaves characters half loaded, so say so at start.
        private void CheckDependencies()
        {
            string found;
            try
            {
                // No registered Jotunn, no version, or a failure reading it means no warning.
                if (!Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out BepInEx.PluginInfo info) ||
                    info?.Metadata?.Version == null)
                {
                    return;
                }
                found = info.Metadata.Version.ToString();
            }
            catch (Exception)
            {
                return;
            }

            if (IsOlderThan(found, MinimumJotunn))
            {
                DependencyFound = found;
                DependencyWarning = "CysaRa needs Jotunn 2.30.0 or newer. You have " + found +
                    ". Update Jotunn, or characters will not finish loading.";
                Log.LogError(DependencyWarning);
                Log.LogError("Get it from https://thunderstore.io/c/valheim/p/ValheimModding/Jotunn/");
            }
        }

        private static bool IsOlderThan(string found, string minimum)
        {
            // Compared part by part as numbers, with a missing part as 0: "2.30" equals "2.30.0",
            // and "2.9.1" is older than "2.30.0" because 9 is less than 30.
            string[] a = found.Split('.');
            string[] b = minimum.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = 0, y = 0;
                // A part of the found version that is not a number means no warning.
                if (i < a.Length && !int.TryParse(a[i], out x)) { return false; }
                if (i < b.Length) { int.TryParse(b[i], out y); }
                if (x != y) { return x < y; }
            }
            return false;
        }
    }
}
