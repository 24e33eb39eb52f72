/*
 * Loads the plugin and keeps its settings in step with the file on disk. Awake repairs and
 * snapshots the settings file, binds the settings, puts back values lost from the file, patches
 * each class with Harmony on its own and starts the content modules in a fixed order. It then runs
 * one-time value migrations, each guarded by a marker file in the config folder. Settings changes
 * raise shared flags (_settingsDirty, _lockDirty, _unsaved), and a FileSystemWatcher plus a
 * five-second write-time poll set _configDirty when the file changes. Update wraps TickAll in
 * optional timing, and RunTick keeps one throwing tick from stopping the others.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using CysaRa.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// The CysaRa BepInEx plugin: loading, settings migrations, patching, the settings file watch and the
    /// per-frame ticks.
    /// </summary>
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>The version shown to the player: the dev build's name where there is one.</summary>
        internal static string ShownVersion
        {
            get
            {
                // An empty DevBuild means a regular build, so the network Version is shown; a
                // build named D shows D instead.
                if (DevBuild.Length <= 0)
                {
                    return Version;
                }
                return DevBuild;
            }
        }

        /// <summary>The version for bug reports, with the dev build beside it where there is one.</summary>
        internal static string VersionForReports
        {
            get
            {
                if (DevBuild.Length <= 0)
                {
                    return Version;
                }
                // With Version V and DevBuild D this gives "V (dev build D)", so a report carries
                // both the network version and the build name.
                return Version + " (dev build " + DevBuild + ")";
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first assembly metadata attribute whose key is
        /// DevBuildKey and whose value is not empty. Returns an empty string, never null, when
        /// there is no match or reading the attributes throws, so callers can test Length directly.
        /// </summary>
        private static string ReadDevBuild()
        {
            try
            {
                foreach (object attribute in typeof(Plugin).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    AssemblyMetadataAttribute meta = attribute as AssemblyMetadataAttribute;
                    // A matching key with a null or empty value is passed over, so a later
                    // attribute with the same key can still supply the name.
                    if (meta != null && meta.Key == DevBuildKey && !string.IsNullOrEmpty(meta.Value))
                    {
                        return meta.Value.Trim();
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// One message to the BepInEx log. With Detailed log on, every call is written. Off it, each place in the
        /// code (file and line) writes its message the first time only and later calls from there are skipped.
        /// </summary>
        internal static void Detail(string text,
                                    [System.Runtime.CompilerServices.CallerFilePath] string file = "",
                                    [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Before Awake assigns Log, calls are dropped silently; a null text is dropped too.
            if (Log == null || text == null)
            {
                return;
            }
            // While DetailedLog is not yet bound it counts as off, so early calls take the
            // once-per-place path below.
            if (DetailedLog != null && DetailedLog.Value)
            {
                Log.LogInfo(text);
                return;
            }
            // The lock keeps the shared DetailPlaces map and its per-file line sets consistent if
            // Detail is reached from more than one thread.
            lock (DetailPlaces)
            {
                HashSet<int> lines;
                if (!DetailPlaces.TryGetValue(file ?? "", out lines))
                {
                    lines = new HashSet<int>();
                    DetailPlaces[file ?? ""] = lines;
                }
                // Add says yes only the first time, so this is the whole gate.
                if (!lines.Add(line))
                {
                    return;
                }
            }
            // Writing happens outside the lock, so a slow log call does not hold up other callers.
            Log.LogInfo(text);
            // A one-shot explanation follows the first once-only message; nothing here resets the
            // flag, so it appears at most once per session.
            if (!_detailToldQuiet)
            {
                _detailToldQuiet = true;
                Log.LogInfo("Lines like the one above are written once each. Turn on Detailed log to see every one.");
            }
        }

        /// <summary>True when the plain crafting window is on.</summary>
        internal static bool PlainCraftingWindowOn => PlainCraftingWindow != null && PlainCraftingWindow.Value;

        /// <summary>
        /// True for a setting that must never leave this machine: today only the Discord webhook.
        /// </summary>
        internal static bool IsSecret(string section, string key) { return section == SecDiscord && key == WebhookKey; }

        /// <summary>
        /// One time: Excavation max size goes up to 100 where it still reads as the old 32. A marker file in the
        /// config folder keeps this from running again.
        /// </summary>
        private void MigrateExcavationSize()
        {
            // Each migration below follows one pattern: an existing marker file stops it. A
            // missing setting returns without writing the marker, so the check is tried again on a
            // later start. The marker is written after the check whether or not the value moved.
            string marker = Path.Combine(Paths.ConfigPath, "cysara.excavation-size-100.txt");
            if (File.Exists(marker))
            {
                return;
            }
            ConfigEntry<float> size = null;
            Config.TryGetEntry(new ConfigDefinition(SecBuild, "Excavation max size"), out size);
            if (size == null)
            {
                return;
            }
            try
            {
                // Mathf.Approximately allows only a tiny float error, so 32 read back from the
                // file matches while 32.5 does not.
                if (Mathf.Approximately(size.Value, 32f))
                {
                    size.Value = 100f;
                    Log.LogInfo("Excavation max size was still the old 32 from 1.9.24, so it is 100 now.");
                }
                // Writing the marker even when nothing changed means a value the player sets to 32
                // later is left alone.
                File.WriteAllText(marker, "Excavation max size was checked once and moved from 32 to 100 if it was still 32. Delete this file to check again.");
            }
            catch (Exception ex)
            {
                // An exception before the marker write leaves no marker, so the migration runs
                // again next start.
                Log.LogWarning("Could not update Excavation max size: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: version 1.46 made Trinket slot on by default, so a player who already had Equipment and quick
        /// slots on gets it on as well. Only where the setting still reads off; the settings lock follows where it
        /// is on.
        /// </summary>
        private void MigrateTrinketSlot()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.trinket-slot-146.txt");
            if (File.Exists(marker))
            {
                return;
            }
            // This goes through PlayerOption's LocalValue rather than a plain ConfigEntry, so the
            // player's own value is tested, not one the server decides.
            PlayerOption<bool> trinketLine = Content.EquipmentSlots.TrinketSlot;
            // If any of the three options is not set up yet, it returns without a marker and tries
            // again on a later start.
            if (trinketLine == null || EquipmentAndQuickSlots == null || EquipmentAndQuickSlotsAllowed == null)
            {
                return;
            }
            try
            {
                // Read once so the lock write and the log text agree.
                bool lockBlocks = LockSettings != null && LockSettings.LocalValue;
                // Moves only when the trinket option is off and either equipment option is on.
                // Trinket off with both equipment options off leaves everything as it is, but the
                // marker is still written.
                if (!trinketLine.LocalValue
                    && (EquipmentAndQuickSlots.LocalValue || EquipmentAndQuickSlotsAllowed.LocalValue))
                {
                    trinketLine.Value = true;
                    if (lockBlocks)
                    {
                        // Rewrites the settings lock from the current config after the change, so
                        // the lock holds the new value instead of the old one.
                        SettingsLock.Write(Config);
                    }
                    Log.LogInfo("Trinket slot is on now. Equipment and quick slots was already on here, and the trinket "
                        + "slot only adds a slot beside the utility slot. A trinket worn from the utility slot moves "
                        + "into it by itself."
                        + (lockBlocks
                            ? " The settings lock held it off only because off was the old default, so the lock says on now as well."
                            : ""));
                }
                File.WriteAllText(marker, "Trinket slot was turned on once for equipment slot users when version "
                    + "1.46 made it on by default. Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not turn on Trinket slot: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: version 1.46 made Mosskin half his old size, so Mosskin size moves from the old 2.5 to 1.4,
        /// only where it still reads as 2.5. The settings lock follows where it is on.
        /// </summary>
        private void MigrateMosskinSize()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.mosskin-size-146.txt");
            if (File.Exists(marker))
            {
                return;
            }
            ConfigEntry<float> size = null;
            Config.TryGetEntry(new ConfigDefinition(SecWorld, "Mosskin size"), out size);
            if (size == null)
            {
                return;
            }
            try
            {
                // Matches within 0.001: 2.5004 moves to 1.4, while 2.6 or 1.4 stay as they are.
                if (Math.Abs(size.Value - 2.5f) < 0.001f)
                {
                    size.Value = 1.4f;
                    bool lockBlocks = LockSettings != null && LockSettings.LocalValue;
                    if (lockBlocks)
                    {
                        SettingsLock.Write(Config);
                    }
                    Log.LogInfo("Mosskin size was still the old 2.5, so it is 1.4 now, about half his old bulk."
                        + (lockBlocks
                            ? " The settings lock held 2.5 only because that was the old default, so the lock says 1.4 now as well."
                            : ""));
                }
                File.WriteAllText(marker, "Mosskin size was checked once and moved from 2.5 to 1.4 if it was still 2.5, when version "
                    + "1.46 made him half his old size. Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update Mosskin size: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: Mosskin, Vordr, the Gravejarl and the Red One are harder and pay more now. Each boss health and
        /// damage setting moves to its new default only where it still reads as the old one; any other value stays.
        /// The lock, where the player has one, follows.
        /// </summary>
        private void MigrateBossBalance()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.boss-balance.txt");
            if (File.Exists(marker))
            {
                return;
            }
            try
            {
                int moved = 0;
                // BossBalanceKeys, BossBalanceWas and BossBalanceNow are read by the same index,
                // so the last two need at least as many entries as the keys.
                for (int i = 0; i < BossBalanceKeys.Length; i++)
                {
                    ConfigEntry<float> setting = null;
                    Config.TryGetEntry(new ConfigDefinition(SecWorld, BossBalanceKeys[i]), out setting);
                    // An unbound key or a value more than 0.001 away from its old default is
                    // skipped, so any value the player set survives.
                    if (setting == null || Math.Abs(setting.Value - BossBalanceWas[i]) >= 0.001f)
                    {
                        continue;
                    }
                    setting.Value = BossBalanceNow[i];
                    moved++;
                    // InvariantCulture keeps a decimal point in the log whatever the machine's
                    // locale.
                    Log.LogInfo(BossBalanceKeys[i] + " was still the old " + BossBalanceWas[i].ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ", so it is " + BossBalanceNow[i].ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " now: the replay bosses are harder and pay more.");
                }
                // The lock is written once after the loop and only when at least one value moved,
                // rather than once per setting.
                bool lockBlocks = LockSettings != null && LockSettings.LocalValue;
                if (moved > 0 && lockBlocks)
                {
                    SettingsLock.Write(Config);
                    Log.LogInfo("The settings lock held the old boss numbers only because they were the old defaults, so the lock says the new ones now as well.");
                }
                File.WriteAllText(marker, "The boss health and damage settings were checked once and moved to the new "
                    + "defaults where they were still at the old ones, when Mosskin, Vordr, the Gravejarl and the Red "
                    + "One were made harder. Any other value was left as the owner set it. Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update the boss health and damage settings: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: the Upgrade tree key becomes Left Alt and U where it is still empty, the old default. The
        /// settings lock follows where it is on.
        /// </summary>
        private void MigrateUpgradeTreeKey()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.upgrade-tree-key-1531.txt");
            // With no bound key entry it returns without a marker, the same as an unbound setting
            // in the migrations above.
            if (File.Exists(marker) || UpgradeTreeKey == null)
            {
                return;
            }
            try
            {
                // A shortcut whose MainKey is None is the empty one; any key the player chose,
                // even with no modifier, is left alone.
                if (UpgradeTreeKey.Value.MainKey == KeyCode.None)
                {
                    // U is the main key and LeftAlt the modifier that must be held with it.
                    UpgradeTreeKey.Value = new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt);
                    if (LockSettings != null && LockSettings.LocalValue)
                    {
                        SettingsLock.Write(Config);
                    }
                    Log.LogInfo("Upgrade tree key was still empty, the old default, so it is Left Alt and U now. Empty it again in the launcher if you want no key.");
                }
                File.WriteAllText(marker, "Upgrade tree key was checked once and set to Left Alt and U if it was still empty, "
                    + "when the Upgrade tree first got a key of its own. Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not set the Upgrade tree key: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: Lantern Ring charge moves from the old 100 to 200, so rings hold twice the charge. Only where
        /// it still reads as 100: a player who set a different value keeps it.
        /// </summary>
        private void MigrateRingCharge()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.ring-charge-1552.txt");
            if (File.Exists(marker))
            {
                return;
            }
            ConfigEntry<float> charge = null;
            Config.TryGetEntry(new ConfigDefinition(SecWorld, "Lantern Ring charge"), out charge);
            if (charge == null)
            {
                return;
            }
            try
            {
                // Matches within 0.001 of 100: 100.0005 becomes 200, while 150 stays.
                if (Math.Abs(charge.Value - 100f) < 0.001f)
                {
                    charge.Value = 200f;
                    bool lockBlocks = LockSettings != null && LockSettings.LocalValue;
                    if (lockBlocks)
                    {
                        SettingsLock.Write(Config);
                    }
                    Log.LogInfo("Lantern Ring charge was still the old 100, so it is 200 now and rings hold twice the charge."
                        + (lockBlocks
                            ? " The settings lock held 100 only because that was the old default, so the lock says 200 now as well."
                            : ""));
                }
                File.WriteAllText(marker, "Lantern Ring charge was checked once and moved from 100 to 200 if it was still 100, "
                    + "when rings started holding twice the charge. Any other value was left as the owner set it. "
                    + "Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update Lantern Ring charge: " + ex.Message);
            }
        }

        /// <summary>
        /// One time: Red Hugin for CysaRa messages is turned on where it was left off by an early 1.56 dev
        /// build. A player who switches it off afterwards keeps it off.
        /// </summary>
        private void MigrateRedHugin()
        {
            string marker = Path.Combine(Paths.ConfigPath, "cysara.red-hugin-1560.txt");
            if (File.Exists(marker))
            {
                return;
            }
            ConfigEntry<bool> enabled = null;
            Config.TryGetEntry(new ConfigDefinition(SecQoL, "Red Hugin for CysaRa messages"), out enabled);
            if (enabled == null)
            {
                return;
            }
            try
            {
                // Any off value is turned on once; the marker written below keeps later runs from
                // turning it on again, so switching it off afterwards sticks.
                if (!enabled.Value)
                {
                    enabled.Value = true;
                    bool lockBlocks = LockSettings != null && LockSettings.LocalValue;
                    if (lockBlocks)
                    {
                        SettingsLock.Write(Config);
                    }
                    Log.LogInfo("Red Hugin for CysaRa messages was still off from an early 1.56 dev build, so it is on now, "
                        + "the way it ships."
                        + (lockBlocks
                            ? " The settings lock held it off only because that was the old default, so the lock says on now as well."
                            : ""));
                }
                File.WriteAllText(marker, "Red Hugin for CysaRa messages was checked once and turned on if it was still off "
                    + "from an early 1.56 dev build, when it started on by default. Turn it off again any time and it stays off. "
                    + "Delete this file to check again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not update Red Hugin for CysaRa messages: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one marker file per switch older versions turned on by themselves, so they never do it again.
        /// </summary>
        private void KeepOldSwitchOnsAway()
        {
            // Each entry is a pair: the marker file name, then the setting name used in the file's
            // text.
            foreach (string[] file in OldSwitchOns)
            {
                string marker = Path.Combine(Paths.ConfigPath, file[0]);
                // Existing markers are left untouched, so only missing ones are written.
                if (File.Exists(marker))
                {
                    continue;
                }
                try
                {
                        File.WriteAllText(marker, file[1] + " stays the way you or the server set it. Updates never "
                        + "switch it on for you, and this file keeps older versions of CysaRa from doing it "
                        + "once. Leave it here.");
                }
                catch (Exception ex)
                {
                    // A failed write is logged and the loop goes on to the next marker; it is
                    // tried again next start because the file is still missing.
                    Log.LogWarning("Could not write " + file[0] + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Startup order matters: Log first, file repairs and snapshots before binding, patching
        /// before content setup, migrations after content setup, and the change handlers and file
        /// watcher last.
        /// </summary>
        private void Awake()
        {
            // Set first because Detail and every method here log through Log, and Detail drops
            // messages while it is null.
            Log = Logger;
            // Start of the load timer reported in the "loaded in" line at the end.
            long started = Stopwatch.GetTimestamp();
            if (DevBuild.Length > 0)
            {
                Log.LogWarning("CysaRa dev build " + DevBuild + " (network version " + Version + "). This came from the dev "
                    + "channel, not from Thunderstore. Say dev build " + DevBuild + " in any bug report.");
            }
            // Compares BepInEx's cached plugin version with this build's Version using ordinal
            // string equality, so any difference in text triggers the warning.
            if (Info?.Metadata?.Version != null
                && !string.Equals(Info.Metadata.Version.ToString(), Version, StringComparison.Ordinal))
            {
                Log.LogWarning("BepInEx thinks CysaRa is " + Info.Metadata.Version + ", but this is " + Version
                    + ". Its cache is out of date, so friends and servers see the wrong version and you can't join them. "
                    + "Close Valheim, delete the BepInEx\\cache folder in the game folder and start again.");
            }
            Diagnostics.Hook();
            StepAside.Prepare();
            Settings = Config;
            Content.Staff.Watch(Config);
            string fixedNames;
            // Key binds written as symbols are rewritten before anything reads the file; Reload
            // makes the config pick up the repaired text when at least one was fixed.
            int fixedKeys = ConfigGuard.FixKeys(Config.ConfigFilePath, out fixedNames);
            if (fixedKeys > 0)
            {
                Config.Reload();
                Log.LogInfo("cysara.cfg had " + fixedKeys + " key bind(s) typed as a symbol, which BepInEx cannot "
                    + "read, so they now use the key's name: " + fixedNames + ".");
            }
            // These four reads of the file happen before BindSettings, so they describe the file
            // as the player left it rather than after binding adds entries.
            HashSet<string> onDisk = ConfigGuard.KeysIn(Config.ConfigFilePath);
            bool isExport = ConfigGuard.IsExport(Config.ConfigFilePath);
            Dictionary<string, Dictionary<string, string>> fileValues = ConfigGuard.ReadFile(Config.ConfigFilePath);
            Dictionary<string, Dictionary<string, string>> keptValues = ConfigGuard.KeptValues(Config.ConfigFilePath);
            BindSettings();
            // Puts back values the file lost, using what the file holds and what ConfigGuard kept
            // from the last run; the count drives the warning below.
            List<string[]> restored = ConfigGuard.RestoreMissing(Config, fileValues, keptValues);
            int restoredCount = restored.Count;
            // This set, built from the restored entries and the keys found on disk, is what the
            // next steps take as the keys the file already had.
            HashSet<string> names = ConfigRestore.Names(restored, onDisk);
            ServerLogs.Start();
            ConfigScope.Apply(Config);
            if (restoredCount > 0)
            {
                Log.LogWarning("cysara.cfg had lost " + restoredCount + " setting(s) since CysaRa last saw it, "
                    + "most likely to another program rewriting it. They are back with the values you had.");
            }
            // An exported settings file skips the missing-key report, the start-at-vanilla step,
            // the lock load and the enchant key move.
            if (!isExport)
            {
                ReportKeysTheFileNeverHad(onDisk);
                StartNewSettingsAtVanilla(names);
                SettingsLock.ApplyOnLoad(Config, names);
                MoveEnchantKeysOffTransfer();
            }
            if (isExport)
            {
                // Marks the lock for a later follow, since an export changes what is in force.
                _lockDirty = true;
                Log.LogInfo("cysara.cfg is a settings file exported from the launcher. Every setting it lists is in "
                    + "force, and anything it leaves out is at vanilla. CysaRa writes the full file back on its own.");
            }
            // Looks in the config, BepInEx root and game folders with warnings sent to the log; a
            // positive result marks the lock for a follow as well.
            if (SettingsRescue.Run(Config, Paths.PluginPath,
                    new[] { Paths.ConfigPath, Paths.BepInExRootPath, Paths.GameRootPath },
                    message => Log.LogWarning(message)) > 0)
            {
                _lockDirty = true;
            }
            ServerOnlyMode.Init(Config);
            // _lateHarmony is the same instance, so classes patched later by PatchLate share this
            // Guid and are removed by UnpatchSelf in OnDestroy.
            _harmony = new Harmony(Guid);
            _lateHarmony = _harmony;
            // Patching runs before the content modules are set up and before the migrations.
            PatchEachClass();
            Loc.Init();
            Diagnostics.RegisterCommand();
            Content.SkipIntro.Run();
            Content.MidgardSkills.Register();
            Content.LootingSkill.Register();
            Content.HuntingSkill.Register();
            Content.Blacksmithing.Register();
            Content.SkillsPack.Register();
            Content.TerrainTools.Init();
            Content.Coastline.Init();
            CheckDependencies();
            Tuning.Init();
            Content.NorseNames.Init();
            Patches.WorldPatches.Init();
            Patches.StationPatches.Init();
            Content.OneFurnace.Init();
            Content.StationCapacity.Init();
            Patches.DurabilityPatches.Init();
            Patches.VitalsPatches.Init();
            Content.ClearSails.Init();
            Content.CustomContent.Init();
            // Migrations run after binding and content setup; any one whose setting is not bound
            // yet returns without its marker and retries next start.
            MigrateExcavationSize();
            MigrateTrinketSlot();
            MigrateMosskinSize();
            MigrateBossBalance();
            MigrateUpgradeTreeKey();
            MigrateRingCharge();
            MigrateRedHugin();
            KeepOldSwitchOnsAway();
            Content.MapIcons.MoveOffTheMapKey();
            Content.Features.Init();
            Content.PackDoors.Init();
            Content.PackWorld.Init();
            Content.PackMap.Init();
            Content.PackWards.Init();
            Content.PackCollectors.Init();
            Content.PackSkills.Init();
            Content.PackHearth.Init();
            Content.PieceDiscovery.Init();
            Content.Transmog.Init();
            Content.ArmourPaint.Init();
            Content.BuildPaint.Init();
            // Every change marks settings and lock dirty and records the entry in
            // _changedSettings. Only changes outside a reload count as unsaved.
            Config.SettingChanged += (sender, args) =>
            {
                _settingsDirty = true;
                _lockDirty = true;
                if (args?.ChangedSetting != null)
                {
                    _changedSettings.Add(args.ChangedSetting);
                    // During a reload the values come from the file itself, so they are not added
                    // to _unsaved.
                    if (!_reloading)
                    {
                        _unsaved.Add(args.ChangedSetting);
                        _unsavedDirty = true;
                    }
                }
                // When BepInEx saves the file on each set, SawOwnSave is told about that write,
                // except during a reload.
                if (!_reloading && Config.SaveOnConfigSet)
                {
                    SawOwnSave();
                }
            };
            // A second handler only counts how many settings a reload changed.
            Config.SettingChanged += (sender, args) =>
            {
                if (_reloading)
                {
                    _reloadChanges++;
                }
            };
            // The watcher starts after both handlers are attached.
            WatchConfigFile();
            Log.LogInfo("CysaRa v" + Version + " loaded in "
                + Math.Round((Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency).ToString(CultureInfo.InvariantCulture)
                + " ms. " + ConfigSync.Count + " of its settings are decided by the server in multiplayer; the rest are yours alone.");
            ReportPatches();
            // Run last, after restores, migrations and rescues have settled the values.
            ConfigGuard.Remember(Config.ConfigFilePath);
            Content.TestPilot.Boot();
        }

        /// <summary>
        /// Warns about settings this version uses that the file on disk did not have, listing up to ten of them.
        /// </summary>
        private void ReportKeysTheFileNeverHad(HashSet<string> onDisk)
        {
            try
            {
                // A null or empty set, such as a brand-new file, means there is nothing to
                // compare, so no warning is given.
                if (onDisk == null || onDisk.Count == 0)
                {
                    return;
                }
                List<string> missing = new List<string>();
                foreach (ConfigDefinition definition in Config.Keys)
                {
                    // Keys on disk are compared in the form "Section/Key".
                    if (!onDisk.Contains(definition.Section + "/" + definition.Key))
                    {
                        missing.Add(definition.Key);
                    }
                }
                // No warning when nothing is missing, or when every bound key is missing, which is
                // a file with none of them. With 25 of 300 missing, ten names are listed in
                // ordinal order, followed by "and 15 more".
                if (missing.Count == 0 || missing.Count >= Config.Keys.Count)
                {
                    return;
                }
                missing.Sort(StringComparer.Ordinal);
                int shown = Math.Min(missing.Count, 10);
                string list = string.Join(", ", missing.GetRange(0, shown).ToArray());
                if (missing.Count > shown)
                {
                    list = list + " and " + (missing.Count - shown) + " more";
                }
                Log.LogWarning("cysara.cfg did not have " + missing.Count + " of the settings this version uses, so "
                    + "they were added: " + list + ". That is normal right after an update. If you had set any of them "
                    + "before, something rewrote the file without them and they are worth setting again.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not check which settings cysara.cfg was missing: " + ex.Message);
            }
        }

        /// <summary>
        /// With Settings added by updates start off on, server settings new to the file start at vanilla instead of
        /// their defaults.
        /// </summary>
        private void StartNewSettingsAtVanilla(HashSet<string> onDisk)
        {
            // Needs a non-empty key set and the NewSettingsStartOff option set on for this player;
            // otherwise new settings keep their defaults.
            if (onDisk == null || onDisk.Count == 0 || NewSettingsStartOff == null || !NewSettingsStartOff.LocalValue)
            {
                return;
            }
            // Save-on-set is turned off so each value ConfigSync changes does not write the file;
            // one Save follows instead.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                List<string> startedAtVanilla = ConfigSync.StartMissingAtVanilla(onDisk);
                // Restored before Save. The finally block restores it again in case ConfigSync or
                // Save throws.
                Config.SaveOnConfigSet = saveOnSet;
                Config.Save();
                if (startedAtVanilla.Count > 0)
                {
                    Log.LogWarning("Settings added by updates start off is on, so " + startedAtVanilla.Count
                        + " server setting(s) new to cysara.cfg were written at vanilla instead of their defaults: "
                        + string.Join(", ", startedAtVanilla.ToArray()) + ". Switch any of them on when you want it.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not start the new settings at vanilla, so they keep their defaults: " + ex.Message);
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnSet;
            }
        }

        /// <summary>
        /// A readable name for a patch class, with the class name beside it: the known plain name, or the class name
        /// without Patch or Patches split into lower-case words.
        /// </summary>
        internal static string PartPlainName(string typeName)
        {
            string plain;
            // A name in the PartPlainNames table wins over the generated one.
            if (PartPlainNames.TryGetValue(typeName, out plain))
            {
                return plain + " (" + typeName + ")";
            }
            string name = typeName;
            // Only one suffix is removed: DurabilityPatches gives Durability, and ClearSailsPatch
            // gives ClearSails.
            if (name.EndsWith("Patches", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "Patches".Length);
            }
            else if (name.EndsWith("Patch", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "Patch".Length);
            }
            // A class named just Patch or Patches leaves nothing, so the bare type name is
            // returned.
            if (name.Length == 0)
            {
                return typeName;
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (char letter in name)
            {
                // Each capital after the first letter starts a new lower-case word, so ClearSails
                // becomes "Clear sails" and UIPatch becomes "U i (UIPatch)".
                if (char.IsUpper(letter) && builder.Length > 0)
                {
                    builder.Append(' ');
                    builder.Append(char.ToLowerInvariant(letter));
                }
                else
                {
                    builder.Append(letter);
                }
            }
            return builder.ToString() + " (" + typeName + ")";
        }

        /// <summary>
        /// Comma-joins the readable name of each type name, for log lines that list several
        /// classes.
        /// </summary>
        internal static string PartPlainNames_Join(IEnumerable<string> typeNames)
        {
            return string.Join(", ", typeNames.Select(PartPlainName).ToArray());
        }

        /// <summary>
        /// Patches each class on its own, so one that fails leaves the rest of the mod working.
        /// </summary>
        private void PatchEachClass()
        {
            // Goes over every type in this assembly; a type with no Harmony patch attributes
            // patches nothing.
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Api.ApiHooks is left out of this pass.
                if (type == typeof(Api.ApiHooks))
                {
                    continue;
                }
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // Failed names go into PatchFailures for the summary below, and the same list
                    // also gathers PatchLate failures.
                    PatchFailures.Add(type.Name);
                    Log.LogError(PartPlainName(type.Name) + " could not patch the game, so what it does is off this "
                        + "session. The rest of CysaRa loaded as normal. This usually means a Valheim update "
                        + "changed something CysaRa needs. " + ex);
                }
            }
            if (PatchFailures.Count > 0)
            {
                Log.LogError(PatchFailures.Count + " part(s) of CysaRa could not patch the game: "
                    + PartPlainNames_Join(PatchFailures) + ". Everything else works.");
            }
        }

        /// <summary>Patches one class after loading; false when it could not.</summary>
        internal static bool PatchLate(Type type)
        {
            // Returns false before Awake has created the Harmony instance.
            if (_lateHarmony == null)
            {
                return false;
            }
            try
            {
                _lateHarmony.CreateClassProcessor(type).Patch();
                return true;
            }
            catch (Exception ex)
            {
                PatchFailures.Add(type.Name);
                Log.LogError(PartPlainName(type.Name) + " could not patch the game, so add-ons that build on CysaRa "
                    + "stay off this session. The rest of CysaRa works as normal. This usually means a Valheim "
                    + "update changed something CysaRa needs. " + ex);
                return false;
            }
        }

        internal static string[] BrokenTickNames()
        {
            // A null entry in BrokenTicks is shown as "?".
            return BrokenTicks.Select(t => t?.Name ?? "?").ToArray();
        }

        private void ReportPatches()
        {
            try
            {
                // GetAllPatchedMethods returns methods patched by any Harmony user, so the filter
                // keeps only those whose patch owners include this Guid.
                string[] patched = Harmony.GetAllPatchedMethods()
                    .Where(m =>
                    {
                        if (_harmony == null)
                        {
                            return false;
                        }
                        var info = Harmony.GetPatchInfo(m);
                        if (info == null)
                        {
                            return false;
                        }
                        return info.Owners?.Contains(Guid) ?? false;
                    })
                    .Select(m => m.DeclaringType?.Name + "." + m.Name)
                    .OrderBy(n => n)
                    .ToArray();
                // Names are DeclaringType.Method, sorted, in one log line.
                Log.LogInfo("Patched " + patched.Length + " methods: " + string.Join(", ", patched));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not list patches: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            // A pending or dirty lock is followed once more on shutdown, so the last change is not
            // lost.
            if (_lockDue > 0f || _lockDirty)
            {
                // Both are cleared before Follow runs, so a throw from Follow does not leave them
                // set.
                _lockDue = 0f;
                _lockDirty = false;
                try
                {
                    SettingsLock.Follow(Config);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Settings lock: could not follow the last change on the way out: " + ex.Message);
                }
            }
            _configWatcher?.Dispose();
            // Removes every patch under this Guid, including those PatchLate added.
            _harmony?.UnpatchSelf();
        }

        private void WatchConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                // The filter is the file's own name, so other files in the config folder raise no
                // events.
                _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                _configWatcher.IncludeSubdirectories = false;
                _configWatcher.Changed += OnConfigFileEvent;
                _configWatcher.Created += OnConfigFileEvent;
                _configWatcher.Renamed += OnConfigFileEvent;
                _configWatcher.EnableRaisingEvents = true;
                // Baseline write time that PollConfigFile compares against.
                _configSeenWrite = File.GetLastWriteTimeUtc(path);
                _watching = this;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not watch cysara.cfg, so edits will apply after a restart: " + ex.Message);
            }
        }

        /// <summary>
        /// Every five seconds, checks the settings file's write time on a worker thread in case the watcher missed
        /// an edit.
        /// </summary>
        private void PollConfigFile()
        {
            // A worker-thread error is passed through _pollTrouble and logged here on the calling
            // thread, then cleared.
            string trouble = _pollTrouble;
            if (trouble != null)
            {
                _pollTrouble = null;
                Log.LogDebug("Could not check cysara.cfg for changes: " + trouble);
            }
            // No check while a change is already flagged, or before five seconds have passed since
            // the last one.
            if (_configDirty || Time.realtimeSinceStartup < _nextConfigPoll)
            {
                return;
            }
            _nextConfigPoll = Time.realtimeSinceStartup + 5f;
            // Only one check at a time: the flag goes from 0 to 1 here and back to 0 when the
            // worker finishes or queueing fails.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
            {
                return;
            }
            string path = Config.ConfigFilePath;
            // Path and baseline are copied into locals before queueing, so the worker reads them
            // and not the fields.
            DateTime seen = _configSeenWrite;
            try
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(path) != seen)
                        {
                            // The change time is stamped 5,000,000 ticks, half a second, before
                            // now (one tick is 100 ns).
                            Interlocked.Exchange(ref _configChangedTicks, DateTime.UtcNow.Ticks - 5000000L);
                            _configDirty = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _pollTrouble = ex.Message;
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _polling, 0);
                    }
                });
            }
            catch (Exception ex)
            {
                // If queueing throws, the worker never runs, so the busy flag is released here.
                Interlocked.Exchange(ref _polling, 0);
                Log.LogDebug("Could not check cysara.cfg for changes: " + ex.Message);
            }
        }

        /// <summary>
        /// Called on the watcher's thread for change, create and rename events; it stamps the time
        /// and flags the file as changed.
        /// </summary>
        private void OnConfigFileEvent(object sender, FileSystemEventArgs e)
        {
            Interlocked.Exchange(ref _configChangedTicks, DateTime.UtcNow.Ticks);
            _configDirty = true;
        }

        private static string TickName(Action tick)
        {
            // Names a tick by the class declaring its method, e.g. "VitalsPatches on its tick".
            return (tick.Method.DeclaringType?.Name ?? "a tick") + " on its tick";
        }

        /// <summary>
        /// Runs one tick, timing it when timing is on. A tick that throws is logged once per class and the rest
        /// keep going.
        /// </summary>
        private static void RunTick(Action tick, string name)
        {
            // A start of 0 means untimed, which skips the timing block after the call.
            long started = _timed ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                tick();
                if (started != 0L)
                {
                    double ms = Timing.Since(started);
                    if (ms > _slowestMs)
                    {
                        _slowestMs = ms;
                        _slowestTick = name;
                    }
                    // Only ticks at or over Timing.TickSlowMs are noted; every timed tick still
                    // competes for slowest of the frame.
                    if (ms >= Timing.TickSlowMs)
                    {
                        Timing.Note(name ?? TickName(tick), ms);
                    }
                }
            }
            catch (Exception ex)
            {
                Type owner = tick.Method.DeclaringType;
                // HashSet.Add is true only the first time for an owner, so a tick that throws
                // every frame is logged once per class.
                if (BrokenTicks.Add(owner))
                {
                    Log.LogError((owner?.Name ?? "Something") + " tripped up on its tick. The rest keep going. " + ex);
                }
            }
        }

        private void Update()
        {
            Timing.Refresh();
            _timed = Timing.Active;
            long started = 0L;
            if (_timed)
            {
                Timing.Frame();
                Timing.EndFrame();
                // Tick names are built once, on the first timed frame, and reused after that.
                if (_tickNames == null)
                {
                    _tickNames = new string[Ticks.Length];
                    for (int i = 0; i < Ticks.Length; i++)
                    {
                        _tickNames[i] = TickName(Ticks[i]);
                    }
                }
                // The slowest-tick record is reset every timed frame.
                _slowestMs = 0d;
                _slowestTick = null;
                started = Stopwatch.GetTimestamp();
            }
            try
            {
                TickAll();
            }
            finally
            {
                if (started != 0L)
                {
                    double whole = Timing.Since(started);
                    // The whole frame is noted only when no single tick crossed the threshold.
                    // With a 5 ms threshold, two 3 ms ticks make a 6 ms frame that is noted,
                    // naming the slowest at 3 ms.
                    if (whole >= Timing.TickSlowMs && _slowestMs < Timing.TickSlowMs)
                    {
                        Timing.Note("CysaRa Update as a whole"
                            + (_slowestTick == null
                                ? ""
                                : ", the slowest part " + _slowestTick + " at "
                                  + Math.Round(_slowestMs, 1).ToString(CultureInfo.InvariantCulture) + " ms"),
                            whole);
                    }
                }
            }
        }
    }
}
