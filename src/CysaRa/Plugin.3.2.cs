using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa;

public partial class Plugin : BaseUnityPlugin
{
    private void TickAll()
    {
        RunTick(StepAsideCheck, StepAsideName);
        RunTick(DiagnosticsCheck, DiagnosticsName);
        RunTick(UiWatch, UiWatchName);

        // Settings changed since the last tick are announced together.
        if (_settingsDirty)
        {
            _settingsDirty = false;
            // The pending list is copied into a reused buffer and emptied before the announcement,
            // so changes made during it go into the next batch.
            _changedNow.Clear();
            _changedNow.AddRange(_changedSettings);
            _changedSettings.Clear();
            ConfigSync.RaiseLocalChange(_changedNow);
            _changedNow.Clear();
        }

        RunTick(SettingsPump, SettingsPumpName);

        if (_unsavedDirty)
        {
            _unsavedDirty = false;
            // Each new change pushes the due time a second further out, so a burst of changes
            // gives one check.
            _unsavedDue = Time.realtimeSinceStartup + 1f;
        }
        // A pending outside change to the file blocks this save, so that change is read first
        // instead of being written over.
        if (_unsavedDue > 0f && Time.realtimeSinceStartup >= _unsavedDue && !_configDirty)
        {
            _unsavedDue = 0f;
            SaveIfFileBehind();
        }
        if (_lockDirty)
        {
            _lockDirty = false;
            // This is the same one-second delay as for unsaved settings, restarted by every
            // change.
            _lockDue = Time.realtimeSinceStartup + 1f;
        }
        if (_lockDue > 0f && Time.realtimeSinceStartup >= _lockDue)
        {
            _lockDue = 0f;
            // A timestamp of 0 means timing is off, and the check after the call is skipped.
            long lockAt = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
            SettingsLock.Follow(Config);
            if (lockAt != 0) Timing.Check(lockAt, "the settings lock after a settings change");
        }

        var names = _tickNames;
        for (int i = 0; i < Ticks.Length; i++)
            RunTick(Ticks[i], names != null ? names[i] : null);

        RunTick(AddonPump, AddonName);

        long releaseFrom = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        PollConfigFile();
        if (releaseFrom != 0) Timing.Check(releaseFrom, "the cysara.cfg check");

        if (!_configDirty) return;

        // The latest write is given a moment to finish before the file is read.
        long changed = System.Threading.Interlocked.Read(ref _configChangedTicks);
        // DateTime ticks are 100 ns, so 5,000,000 is half a second since the last recorded change.
        // Returning here leaves _configDirty set, so the check runs again next tick until the file
        // has been quiet that long.
        if (DateTime.UtcNow.Ticks - changed < 5_000_000L) return;
        _configDirty = false;
        // A write time that matches the one last seen is our own save, so the file is remembered instead of read back.
        if (!ConfigWriteChanged())
        {
            if (_rememberOwnSave) { _rememberOwnSave = false; ConfigGuard.Remember(Config.ConfigFilePath); }
            return;
        }
        long reloadFrom = _timed ? System.Diagnostics.Stopwatch.GetTimestamp() : 0;
        ReloadConfig();
        if (reloadFrom != 0) Timing.Check(reloadFrom, "reading cysara.cfg again after it changed on disk");
    }

    /// <summary>
    ///     A settings manager that holds its saves does not tell ours, so what was changed in game while it had it can
    ///     be missing from the file. Once the file has stopped changing, any such settings are saved into it here.
    /// </summary>
    private void SaveIfFileBehind()
    {
        // When there is nothing pending, the file is not read.
        if (_unsaved.Count == 0) return;
        // The set is copied and emptied before the try, so entries are dropped even when the check
        // throws.
        var changed = new List<BepInEx.Configuration.ConfigEntryBase>(_unsaved);
        _unsaved.Clear();
        try
        {
            string path = Config.ConfigFilePath;
            // A write time that differs from the last one seen means something else wrote the
            // file. Saving now would overwrite that, so the reload path handles it. The entries
            // were already cleared above, so they are not checked again.
            if (!System.IO.File.Exists(path) || ConfigWriteChanged()) return;
            var held = ConfigGuard.ReadFile(path);
            var behind = new List<string>();
            foreach (var entry in changed)
            {
                if (entry?.Definition == null || entry.ConfigFile != Config) continue;
                string want = (entry.GetSerializedValue() ?? "").Trim();
                if (held.TryGetValue(entry.Definition.Section, out var section)
                    && section.TryGetValue(entry.Definition.Key, out var got)
                    && string.Equals(got, want, StringComparison.Ordinal)) continue;
                behind.Add(entry.Definition.Key);
            }
            if (behind.Count == 0) return;

            Config.Save();
            // This has to come right after Save, so the new write time is taken as our own and the
            // next tick does not reload it.
            SawOwnSave();
            ConfigGuard.Remember(path);
            _lockDirty = true;
            if (!_toldUnsaved)
            {
                _toldUnsaved = true;
                Log.LogInfo("Saved " + behind.Count + " setting(s) into cysara.cfg that were"
                    + " changed in game but had not reached the file yet, most likely from a"
                    + " configuration manager that holds its saves: "
                    + string.Join(", ", behind.Take(10)) + (behind.Count > 10 ? " and " + (behind.Count - 10) + " more" : "") + ".");
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not check that cysara.cfg has the settings changed in game: " + e.Message);
        }
    }

    /// <summary>Notes a save of the settings file made by this mod.</summary>
    internal static void SavedSettings() => _watching?.SawOwnSave();

    /// <summary>
    ///     Notes which write time is this game's own, so the file it writes is not read back as though a tool had
    ///     left it there.
    /// </summary>
    private void SawOwnSave()
    {
        try { _configSeenWrite = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath); _rememberOwnSave = true; }
        catch { }
    }

    /// <summary>
    ///     True when the file's write time differs from the one last seen, or when it cannot be read.
    /// </summary>
    private bool ConfigWriteChanged()
    {
        try { return System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath) != _configSeenWrite; }
        catch { return true; }
    }

    /// <summary>
    ///     Reads cysara.cfg into what the game uses, for when something else has written it, and puts back what it
    ///     left out of a setting that is still there.
    /// </summary>
    /// <remarks>
    ///     Another tool can rewrite the file and leave settings out, which BepInEx then fills with defaults. Those
    ///     are written back. An export from the launcher lists every setting, so the ones it does not list are set
    ///     to their defaults.
    /// </remarks>
    private void ReloadConfig()
    {
        _reloadChanges = 0;
        string path = Config.ConfigFilePath;
        var lines = ConfigGuard.Lines(path);
        var wrote = ConfigGuard.Parse(lines);
        bool export = ConfigGuard.IsExport(lines);
        var kept = ConfigGuard.KeysIn(wrote);
        int missing = ConfigGuard.Missing(wrote, Config.Keys.Select(d => d.Section + "/" + d.Key));
        // The pair is reset in the finally block even when Reload throws, so later in-game changes
        // still save.
        _reloading = true;
        // Nothing is saved while the file is being read.
        Config.SaveOnConfigSet = false;
        try
        {
            try { Config.Reload(); }
            catch (Exception e) { Log.LogWarning("cysara.cfg changed on disk but could not be read: " + e.Message); }

            // Both sides are plain bools, so & gives the same result as &&.
            if (missing > 0 & export)
            {
                // A settings file has every setting, so one that is not in it is at vanilla now.
                foreach (var def in Config.Keys.ToList())
                    if (!kept.Contains(def.Section + "/" + def.Key))
                    {
                        var setting = Config[def];
                        // SaveOnConfigSet is off here, so each default is only written by the
                        // single Save after the finally block.
                        setting.BoxedValue = setting.DefaultValue;
                    }
            }
        }
        finally
        {
            _reloading = false;
            Config.SaveOnConfigSet = true;
        }
        // Settings that were missing or changed by the read are written back to the file.
        if (missing > 0 || _reloadChanges > 0) Config.Save();
        if (missing > 0 & export)
            Log.LogInfo("Loaded a settings file exported from the launcher. The " + missing + " setting(s) it doesn't list are at vanilla now.");
        else if (missing > 0)
            Log.LogWarning("Another program rewrote cysara.cfg and left out " + missing + " setting(s). They are back with the values you had.");

        // The file on disk is what was read, so it is not another change.
        ConfigGuard.Remember(Config.ConfigFilePath);
        // Config.Save above changed the write time, so it is recorded again here. Otherwise the
        // next tick would see its own save as an outside edit.
        try { _configSeenWrite = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath); } catch { }
        if (_reloadChanges > 0)
        {
            Log.LogInfo("Reloaded cysara.cfg from disk: " + _reloadChanges + " setting(s) changed.");
            // Out to whoever is on the server, same as a change made in game.
            ConfigSync.PushToEveryone();
        }
    }

    /// <summary>
    ///     Checks the Jotunn that loaded against the lowest version this needs, using the version BepInEx loaded it
    ///     with. When the version cannot be read, nothing is reported.
    /// </summary>
    private void CheckDependencies()
    {
        string? found;
        try
        {
            // If Jotunn, its metadata or its version is missing, nothing is reported.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Jotunn.Main.ModGuid, out var j) || j == null
                || j!.Metadata == null || j.Metadata.Version == null) return;
            found = j.Metadata.Version.ToString();
        }
        catch (Exception) { return; }
        if (IsOlderThan(found, MinimumJotunn))
        {
            DependencyFound = found;
            DependencyWarning = "CysaRa needs Jotunn " + MinimumJotunn + " or newer. You have " + found + ". Update Jotunn, or characters will not finish loading.";
            Log.LogError(DependencyWarning);
            Log.LogError("Get it from https://thunderstore.io/c/valheim/p/ValheimModding/Jotunn/");
        }
    }

    /// <summary>
    ///     True when the version found is a version before the one needed, comparing each part of the two numbers on
    ///     its own, since a later one of the parts can still make a version newer.
    /// </summary>
    private static bool IsOlderThan(string found, string minimum)
    {
        var a = found.Split('.');
        var b = minimum.Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = 0, y = 0;
            // Any part of the found version that is not a number returns false, so an unreadable
            // version never warns. A part that is missing counts as 0. For example, "5.20" against
            // "5.20.1" compares 0 with 1 and is older. "5.9" against "5.10" compares 9 with 10 and
            // is older, where a text comparison would say newer.
            if (i < a.Length && !int.TryParse(a[i], out x)) return false;
            if (i < b.Length) int.TryParse(b[i], out y);
            if (x != y) return x < y;
        }
        return false;
    }
}
