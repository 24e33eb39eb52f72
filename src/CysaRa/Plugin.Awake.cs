/*
 * Awake runs the plugin's whole load in a fixed order. It sets up logging, then repairs
 * cysara.cfg: it fixes unreadable key binds, snapshots the file, binds every setting while saving
 * is paused, and puts back settings that had gone missing. Settings new to the file are then
 * started at vanilla where asked and passed through the settings lock, unless the file is a
 * launcher export. Next it patches the game one class at a time, so one broken class leaves the
 * rest working, and it runs each feature's Init. One-time migrations follow, each guarded by a
 * marker file in the config folder. Last, it listens for setting changes and starts watching the
 * config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa.Content;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the dev build text when the assembly carries one and the plain Version
        /// otherwise, so a dev build shows its own tag to the player.
        /// </summary>
        internal static string ShownVersion { get { return DevBuild.Length > 0 ? DevBuild : Version; } }
        /// <summary>
        /// Keeps the network Version first and adds the dev tag in brackets, so a report names
        /// both; with an empty DevBuild the result is just Version.
        /// </summary>
        internal static string VersionForReports { get { return DevBuild.Length > 0 ? Version + " (dev build " + DevBuild + ")" : Version; } }

        /// <summary>
        /// Finds the first AssemblyMetadataAttribute whose key is DevBuildKey and whose value is
        /// not empty, and returns that value trimmed. Any reflection error, or no such attribute,
        /// gives "", which ShownVersion and VersionForReports take to mean not a dev build.
        /// </summary>
        private static string ReadDevBuild()
        {
            try
            {
                Assembly owner = typeof(Plugin).Assembly;
                foreach (object item in owner.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    AssemblyMetadataAttribute found = item as AssemblyMetadataAttribute;
                    if (found != null && found.Key == DevBuildKey && !string.IsNullOrEmpty(found.Value))
                        return found.Value.Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// The caller attributes fill file and line with the calling source position. With Detailed
        /// log on, every call is logged. Otherwise each call site logs only its first message: a
        /// loop that calls Detail 50 times from one line writes once.
        /// </summary>
        internal static void Detail(string text, [System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            // Returns quietly before Awake has set Log, and on null text.
            if (Log == null || text == null) return;
            if (DetailedLog != null && DetailedLog.Value) { Log.LogInfo(text); return; }
            // DetailPlaces is shared by all call sites, so the check and the insert happen
            // together under its lock.
            lock (DetailPlaces)
            {
                HashSet<int> seen;
                // A null file path is stored under "", so all such callers share one set of lines.
                if (!DetailPlaces.TryGetValue(file ?? "", out seen)) { seen = new HashSet<int>(); DetailPlaces[file ?? ""] = seen; }
                // HashSet.Add returns false for a line already seen, which ends the call before
                // logging.
                if (!seen.Add(line)) return;
            }
            Log.LogInfo(text);
            // The hint is written once per session, right after the first message that will not
            // repeat.
            if (!_detailToldQuiet) { _detailToldQuiet = true; Log.LogInfo("Lines like the one above are written once each. Turn on Detailed log to see every one."); }
        }

        /// <summary>
        /// False until the entry is bound, so callers need no null check of their own.
        /// </summary>
        internal static bool PlainCraftingWindowOn { get { return PlainCraftingWindow != null && PlainCraftingWindow.Value; } }
        /// <summary>
        /// Only one pair counts as secret: the webhook key in the Discord section.
        /// </summary>
        internal static bool IsSecret(string section, string key) { return section == SecDiscord && key == WebhookKey; }

        /// <summary>
        /// Each Migrate method follows the same pattern. A marker file in the config folder means
        /// the check already ran. If the entry is unbound, the method returns without a marker, so
        /// the check runs again next launch. Only a value still at the old default is moved, and
        /// the marker is written whether or not anything changed.
        /// </summary>
        private void MigrateExcavationSize()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.excavation-size-100.txt");
            // Deleting the marker makes the check run once more on the next launch.
            if (File.Exists(note)) return;
            ConfigEntry<float> size = null;
            Config.TryGetEntry(new ConfigDefinition(SecBuild, "Excavation max size"), out size);
            if (size == null) return;
            try
            {
                // Approximately compares floats with a tolerance, so a stored 32 is matched. A
                // value the owner chose, such as 50, is left alone.
                if (Mathf.Approximately(size.Value, 32f))
                {
                    size.Value = 100f;
                    Log.LogInfo("Excavation max size was still the old 32 from 1.9.24, so it is 100 now.");
                }
                // The marker is written even when the value was not 32, so an owner who later sets
                // 32 on purpose keeps it.
                File.WriteAllText(note, "Excavation max size was checked once and moved from 32 to 100 if it was still 32. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not update Excavation max size: " + e.Message); }
        }

        private void MigrateTrinketSlot()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.trinket-slot-146.txt");
            if (File.Exists(note)) return;
            PlayerOption<bool> trinket = Content.EquipmentSlots.TrinketSlot;
            // If any of the four options is missing, the method returns before writing the marker
            // and tries again next launch.
            if (trinket == null || EquipmentAndQuickSlots == null || EquipmentAndQuickSlotsAllowed == null) return;
            try
            {
                bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                // The slot is switched on only when it is off and at least one of the two
                // equipment options is on; someone using neither keeps it off.
                if (!trinket.LocalValue && (EquipmentAndQuickSlots.LocalValue || EquipmentAndQuickSlotsAllowed.LocalValue))
                {
                    trinket.Value = true;
                    // The lock is rewritten after the change, so the lock record holds the new
                    // value rather than the old default.
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Trinket slot is on now. Equipment and quick slots was already on here, and the trinket slot only adds a slot beside the utility slot. A trinket worn from the utility slot moves into it by itself." + (settingsLock ? " The settings lock held it off only because off was the old default, so the lock says on now as well." : ""));
                }
                File.WriteAllText(note, "Trinket slot was turned on once for equipment slot users when version 1.46 made it on by default. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not turn on Trinket slot: " + e.Message); }
        }

        private void MigrateMosskinSize()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.mosskin-size-146.txt");
            if (File.Exists(note)) return;
            ConfigEntry<float> size = null;
            Config.TryGetEntry(new ConfigDefinition(SecWorld, "Mosskin size"), out size);
            if (size == null) return;
            try
            {
                // A tolerance of 0.001 matches a stored 2.5; 2.4 or 3 count as the owner's own
                // choice and stay.
                if (Math.Abs(size.Value - 2.5f) < 0.001f)
                {
                    size.Value = 1.4f;
                    bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Mosskin size was still the old 2.5, so it is 1.4 now, about half his old bulk." + (settingsLock ? " The settings lock held 2.5 only because that was the old default, so the lock says 1.4 now as well." : ""));
                }
                File.WriteAllText(note, "Mosskin size was checked once and moved from 2.5 to 1.4 if it was still 2.5, when version 1.46 made him half his old size. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not update Mosskin size: " + e.Message); }
        }

        /// <summary>
        /// BossBalanceKeys, BossBalanceWas and BossBalanceNow are parallel arrays read at the same
        /// index i. The loop runs over the keys, so the other two must be at least as long.
        /// </summary>
        private void MigrateBossBalance()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.boss-balance.txt");
            if (File.Exists(note)) return;
            try
            {
                int changed = 0;
                for (int i = 0; i < BossBalanceKeys.Length; i++)
                {
                    ConfigEntry<float> value = null;
                    Config.TryGetEntry(new ConfigDefinition(SecWorld, BossBalanceKeys[i]), out value);
                    // An unbound key is skipped and the rest are still checked.
                    if (value == null) continue;
                    // Only a value within 0.001 of its old default is moved. For example, if the
                    // old default were 1.0, a stored 1.5 stays as it is.
                    if (Math.Abs(value.Value - BossBalanceWas[i]) >= 0.001f) continue;
                    value.Value = BossBalanceNow[i];
                    changed++;
                    Log.LogInfo(BossBalanceKeys[i] + " was still the old " + BossBalanceWas[i].ToString(CultureInfo.InvariantCulture) + ", so it is " + BossBalanceNow[i].ToString(CultureInfo.InvariantCulture) + " now: the replay bosses are harder and pay more.");
                }
                bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                // The lock is rewritten once after the loop, and only when at least one value
                // moved.
                if (changed > 0 && settingsLock)
                {
                    SettingsLock.Write(Config);
                    Log.LogInfo("The settings lock held the old boss numbers only because they were the old defaults, so the lock says the new ones now as well.");
                }
                File.WriteAllText(note, "The boss health and damage settings were checked once and moved to the new defaults where they were still at the old ones, when Mosskin, Vordr, the Gravejarl and the Red One were made harder. Any other value was left as the owner set it. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not update the boss health and damage settings: " + e.Message); }
        }

        private void MigrateUpgradeTreeKey()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.upgrade-tree-key-1531.txt");
            // The marker check and the null check share one return, so an unbound key is checked
            // again next launch.
            if (File.Exists(note) || UpgradeTreeKey == null) return;
            try
            {
                KeyboardShortcut shortcut = UpgradeTreeKey.Value;
                // A MainKey of None is the empty shortcut. Only then is Left Alt and U written,
                // and any key the owner picked stays.
                if (shortcut.MainKey == KeyCode.None)
                {
                    UpgradeTreeKey.Value = new KeyboardShortcut(KeyCode.U, new KeyCode[] { KeyCode.LeftAlt });
                    // The lock is written here too, but no lock note is added to the log line.
                    if (LockSettings != null && LockSettings.LocalValue) SettingsLock.Write(Config);
                    Log.LogInfo("Upgrade tree key was still empty, the old default, so it is Left Alt and U now. Empty it again in the launcher if you want no key.");
                }
                File.WriteAllText(note, "Upgrade tree key was checked once and set to Left Alt and U if it was still empty, when the Upgrade tree first got a key of its own. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not set the Upgrade tree key: " + e.Message); }
        }

        private void MigrateRingCharge()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.ring-charge-1552.txt");
            if (File.Exists(note)) return;
            ConfigEntry<float> charge = null;
            Config.TryGetEntry(new ConfigDefinition(SecWorld, "Lantern Ring charge"), out charge);
            if (charge == null) return;
            try
            {
                // Only a charge still at 100 is doubled; any other value is kept.
                if (Math.Abs(charge.Value - 100f) < 0.001f)
                {
                    charge.Value = 200f;
                    bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Lantern Ring charge was still the old 100, so it is 200 now and rings hold twice the charge." + (settingsLock ? " The settings lock held 100 only because that was the old default, so the lock says 200 now as well." : ""));
                }
                File.WriteAllText(note, "Lantern Ring charge was checked once and moved from 100 to 200 if it was still 100, when rings started holding twice the charge. Any other value was left as the owner set it. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not update Lantern Ring charge: " + e.Message); }
        }

        private void MigrateRedHugin()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.red-hugin-1560.txt");
            if (File.Exists(note)) return;
            ConfigEntry<bool> red = null;
            Config.TryGetEntry(new ConfigDefinition(SecQoL, "Red Hugin for CysaRa messages"), out red);
            if (red == null) return;
            try
            {
                // Any off value is turned on once. Since the marker follows, turning it off later
                // sticks.
                if (!red.Value)
                {
                    red.Value = true;
                    bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Red Hugin for CysaRa messages was still off from an early 1.56 dev build, so it is on now, the way it ships." + (settingsLock ? " The settings lock held it off only because that was the old default, so the lock says on now as well." : ""));
                }
                File.WriteAllText(note, "Red Hugin for CysaRa messages was checked once and turned on if it was still off from an early 1.56 dev build, when it started on by default. Turn it off again any time and it stays off. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not update Red Hugin for CysaRa messages: " + e.Message); }
        }

        private void MigrateSpearsForward()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.spears-forward-1631.txt");
            if (File.Exists(note)) return;
            ConfigEntry<bool> aim = null;
            // Like the Red Hugin check, this one turns an off value on once; the marker then keeps
            // a later off from being undone.
            Config.TryGetEntry(new ConfigDefinition(SecCombat, "Spears thrust forward"), out aim);
            if (aim == null) return;
            try
            {
                if (!aim.Value)
                {
                    aim.Value = true;
                    bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Spears thrust forward was off because that was its old default, so it is on now. Turn it off again any time and it stays off." + (settingsLock ? " The settings lock held it off only because that was the old default, so the lock says on now as well." : ""));
                }
                File.WriteAllText(note, "Spears thrust forward was checked once and turned on if it was off, because it started off in older versions. Turn it off again any time and it stays off. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not turn on Spears thrust forward: " + e.Message); }
        }

        private void MigrateKeepItemsSafe()
        {
            string note = Path.Combine(Paths.ConfigPath, "cysara.keep-items-safe-1640.txt");
            if (File.Exists(note)) return;
            ConfigEntry<bool> keep = null;
            // The section name is written out here instead of taken from a constant, so it has to
            // match the section the entry was bound under, or the entry is not found and the check
            // repeats each launch.
            Config.TryGetEntry(new ConfigDefinition("9 - Crafting and inventory", "Keep items safe without CysaRa"), out keep);
            if (keep == null) return;
            try
            {
                if (!keep.Value)
                {
                    keep.Value = true;
                    bool settingsLock = LockSettings != null && LockSettings.LocalValue;
                    if (settingsLock) SettingsLock.Write(Config);
                    Log.LogInfo("Keep items safe without CysaRa was off because that was its default up to 1.63.1, so it is on now. Turn it off again any time and it stays off." + (settingsLock ? " The settings lock held it off only because that was the old default, so the lock says on now as well." : ""));
                }
                File.WriteAllText(note, "Keep items safe without CysaRa was checked once and turned on if it was off, because it started off up to 1.63.1. Turn it off again any time and it stays off. Delete this file to check again.");
            }
            catch (Exception e) { Log.LogWarning("Could not turn on Keep items safe without CysaRa: " + e.Message); }
        }

        /// <summary>
        /// Each OldSwitchOns entry holds a marker file name at index 0 and a setting name at index
        /// 1. This only creates the missing markers and changes no setting. A write failure is
        /// logged for that entry, and the loop goes on to the next.
        /// </summary>
        private void KeepOldSwitchOnsAway()
        {
            foreach (string[] entry in OldSwitchOns)
            {
                string note = Path.Combine(Paths.ConfigPath, entry[0]);
                if (File.Exists(note)) continue;
                try { File.WriteAllText(note, entry[1] + " stays the way you or the server set it. Updates never switch it on for you, and this file keeps older versions of CysaRa from doing it once. Leave it here."); }
                catch (Exception e) { Log.LogWarning("Could not write " + entry[0] + ": " + e.Message); }
            }
        }

        private void Awake()
        {
            // Log is set first because Detail, the migrations and the patch reports all write
            // through it, and Detail does nothing while it is null.
            Log = Logger;
            MemoryReport.Start();
            Copies.Prepare();
            // t0 times the whole Awake for the final log line. StartupClock separately times each
            // named step between its Mark calls.
            long t0 = Stopwatch.GetTimestamp();
            StartupClock.Reset();
            if (DevBuild.Length > 0)
                Log.LogWarning("CysaRa dev build " + DevBuild + " (network version " + Version + "). This came from the dev channel, not from Thunderstore. Say dev build " + DevBuild + " in any bug report.");
            // Uses an ordinal compare of BepInEx's recorded version with the Version constant; any
            // difference is reported as a stale cache.
            if (Info?.Metadata?.Version != null && !string.Equals(Info.Metadata.Version.ToString(), Version, StringComparison.Ordinal))
                Log.LogWarning("BepInEx thinks CysaRa is " + Info.Metadata.Version + ", but this is " + Version + ". Its cache is out of date, so friends and servers see the wrong version and you can't join them. Close Valheim, delete the BepInEx\\cache folder in the game folder and start again.");
            Diagnostics.Hook();
            StepAside.Prepare();
            StartupClock.Mark("diagnostics and step aside");
            Settings = Config;
            CysaRa.Content.Staff.Watch(Config);
            int fixedKeys; string fixedKeyList;
            // FixKeys rewrites key binds in the file itself, so Reload is needed afterwards for
            // the loaded entries to pick up the corrected text.
            fixedKeys = ConfigGuard.FixKeys(Config.ConfigFilePath, out fixedKeyList);
            StartupClock.Mark("fix keys");
            if (fixedKeys > 0)
            {
                Config.Reload();
                Log.LogInfo("cysara.cfg had " + fixedKeys + " key bind(s) typed as a symbol, which BepInEx cannot read, so they now use the key's name: " + fixedKeyList + ".");
            }
            // These four reads are taken before BindSettings, which adds every unbound setting
            // with its default. After binding, the file could no longer show which keys were
            // really on disk.
            HashSet<string> onDisk = ConfigGuard.KeysIn(Config.ConfigFilePath);
            bool exportFile = ConfigGuard.IsExport(Config.ConfigFilePath);
            Dictionary<string, Dictionary<string, string>> beforeBinding = ConfigGuard.ReadFile(Config.ConfigFilePath);
            Dictionary<string, Dictionary<string, string>> kept = ConfigGuard.KeptValues(Config.ConfigFilePath);
            StartupClock.Mark("read the cfg file");
            // Saving is turned off while binding so each Bind does not rewrite the file. The
            // finally restores the flag even if binding throws, and one Save follows when saving
            // was on.
            bool savedWhileBinding = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try { BindSettings(); } finally { Config.SaveOnConfigSet = savedWhileBinding; }
            if (savedWhileBinding) Config.Save();
            StartupClock.Mark("bind settings");
            // Settings the pre-binding snapshot or the kept values still had, but the file lost,
            // are put back with those values; the returned list is counted for the warning below.
            List<string[]> restored = ConfigGuard.RestoreMissing(Config, beforeBinding, kept);
            StartupClock.Mark("restore missing");
            int restoredLines = restored.Count;
            HashSet<string> newKeys = ConfigRestore.Names(restored, onDisk);
            ServerLogs.Start();
            ConfigScope.Apply(Config);
            StartupClock.Mark("server logs and scope");
            if (restoredLines > 0)
                Log.LogWarning("cysara.cfg had lost " + restoredLines + " setting(s) since CysaRa last saw it, most likely to another program rewriting it. They are back with the values you had.");
            // A launcher export lists exactly the settings in force, so new-key reports, vanilla
            // starts, the lock and the enchant key move are all skipped for it.
            if (!exportFile)
            {
                // The check is given the keys on disk and the ones just restored, so a restored key
                // is not reported again as never had. It returns quietly when that set is empty,
                // because a new or unread file would list every setting. It also stays quiet when
                // every key is missing, since that is not the after-update case the message describes.
                ReportKeysTheFileNeverHad(newKeys);
                StartNewSettingsAtVanilla(newKeys);
                SettingsLock.ApplyOnLoad(Config, newKeys);
                MoveEnchantKeysOffTransfer();
            }
            StartupClock.Mark("vanilla starts, settings lock, enchant keys");
            if (exportFile)
            {
                // The same flag is set by the setting change handler further down.
                _lockDirty = true;
                Log.LogInfo("cysara.cfg is a settings file exported from the launcher. Every setting it lists is in force, and anything it leaves out is at vanilla. CysaRa writes the full file back on its own.");
            }
            // SettingsRescue is given the plugin folder and the config, BepInEx and game folders,
            // and it routes its messages to warnings. A positive count marks the lock dirty as
            // well.
            int rescuedFromOldFiles = SettingsRescue.Run(Config, Paths.PluginPath, new string[] { Paths.ConfigPath, Paths.BepInExRootPath, Paths.GameRootPath }, delegate(string message) { Log.LogWarning(message); });
            if (rescuedFromOldFiles > 0)
            {
                _lockDirty = true;
            }
            ServerOnlyMode.Init(Config);
            StartupClock.Mark("settings rescue and server only");
            _harmony = new HarmonyLib.Harmony(Guid);
            // PatchLate uses _lateHarmony, so classes patched after Awake share this Harmony id
            // and show up in ReportPatches.
            _lateHarmony = _harmony;
            PatchEachClass();
            StartupClock.Mark("hooks");
            Loc.Init();
            Diagnostics.RegisterCommand();
            SkipIntro.Run();
            MidgardSkills.Register();
            LootingSkill.Register();
            HuntingSkill.Register();
            Blacksmithing.Register();
            SkillsPack.Register();
            TerrainTools.Init();
            Coastline.Init();
            StartupClock.Mark("loc, skills, terrain, coastline");
            CheckDependencies();
            Tuning.Init();
            NorseNames.Init();
            WorldPatches.Init();
            StationPatches.Init();
            OneFurnace.Init();
            StationCapacity.Init();
            DurabilityPatches.Init();
            VitalsPatches.Init();
            ClearSails.Init();
            StartupClock.Mark("tuning to clear sails");
            CustomContent.Init();
            StartupClock.Mark("custom content init");
            // The migrations run after BindSettings and the Init calls above, because each one
            // needs its entry or option to exist and otherwise returns without writing its marker.
            MigrateExcavationSize();
            MigrateTrinketSlot();
            MigrateMosskinSize();
            MigrateBossBalance();
            MigrateUpgradeTreeKey();
            MigrateRingCharge();
            MigrateRedHugin();
            MigrateSpearsForward();
            MigrateKeepItemsSafe();
            KeepOldSwitchOnsAway();
            MapIcons.MoveOffTheMapKey();
            StartupClock.Mark("migrations");
            Features.Init();
            StartupClock.Mark("features init");
            PackDoors.Init();
            PackWorld.Init();
            PackMap.Init();
            PackWards.Init();
            PackCollectors.Init();
            PackSkills.Init();
            PackHearth.Init();
            PieceDiscovery.Init();
            Content.Transmog.Init();
            ReplayAltars.Init();
            ArmourPaint.Init();
            BuildPaint.Init();
            StartupClock.Mark("packs, transmog, paint");
            // Any change marks settings and lock dirty and records the setting. Changes made while
            // _reloading is set are not added to _unsaved, and they do not lead to SawOwnSave.
            Config.SettingChanged += delegate (object sender, SettingChangedEventArgs args)
            {
                _settingsDirty = true;
                _lockDirty = true;
                if (args != null && args.ChangedSetting != null)
                {
                    _changedSettings.Add(args.ChangedSetting);
                    if (!_reloading)
                    {
                        _unsaved.Add(args.ChangedSetting);
                        _unsavedDirty = true;
                    }
                }
                if (!_reloading && Config.SaveOnConfigSet) SawOwnSave();
            };
            // A second handler counts how many changes arrive during a reload.
            Config.SettingChanged += delegate (object a, SettingChangedEventArgs b)
            {
                if (_reloading) _reloadChanges++;
            };
            WatchConfigFile();
            StartupClock.Mark("setting events and watch");
            Log.LogInfo(StartupClock.Line());
            // Converts raw ticks to ms. For example, 2,500,000 ticks at a Frequency of 10,000,000
            // gives 250 ms, written with invariant culture.
            Log.LogInfo("CysaRa v" + Version + " loaded in " + Math.Round((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency).ToString(CultureInfo.InvariantCulture) + " ms. " + ConfigSync.Count + " of its settings are decided by the server in multiplayer; the rest are yours alone.");
            ReportPatches();
            // Called after every startup write to cysara.cfg, including the migrations and saves
            // above.
            ConfigGuard.Remember(Config.ConfigFilePath);
            Content.TestPilot.Boot();
        }

        private void ReportKeysTheFileNeverHad(HashSet<string> onDisk)
        {
            try
            {
                // An empty set returns here; the existing note above the call gives the reason.
                if (onDisk == null || onDisk.Count == 0) return;
                List<string> missing = new List<string>();
                foreach (ConfigDefinition definition in Config.Keys)
                {
                    // Entries are matched by "Section/Key" text, but only the key is listed in the
                    // message.
                    if (!onDisk.Contains(definition.Section + "/" + definition.Key)) missing.Add(definition.Key);
                }
                // Stays quiet when nothing is missing, and also when every key is missing.
                if (missing.Count == 0 || missing.Count >= Config.Keys.Count) return;
                missing.Sort(StringComparer.Ordinal);
                // At most 10 names are shown. With 13 missing, the first 10 in ordinal order are
                // listed, followed by "and 3 more".
                int shown = Math.Min(missing.Count, 10);
                string list = string.Join(", ", missing.GetRange(0, shown).ToArray());
                if (missing.Count > shown) list = list + " and " + (missing.Count - shown) + " more";
                Log.LogWarning("cysara.cfg did not have " + missing.Count + " of the settings this version uses, so they were added: " + list + ". That is normal right after an update. If you had set any of them before, something rewrote the file without them and they are worth setting again.");
            }
            catch (Exception e) { Log.LogWarning("Could not check which settings cysara.cfg was missing: " + e.Message); }
        }

        private void StartNewSettingsAtVanilla(HashSet<string> newKeys)
        {
            // Does nothing without new keys or while the NewSettingsStartOff option is off.
            if (newKeys == null || newKeys.Count == 0 || NewSettingsStartOff == null || !NewSettingsStartOff.LocalValue) return;
            bool savedBefore = Config.SaveOnConfigSet;
            // Saving stays off while StartMissingAtVanilla sets values, so the file is written
            // once by the Save below rather than once per setting.
            Config.SaveOnConfigSet = false;
            try
            {
                List<string> started = ConfigSync.StartMissingAtVanilla(newKeys);
                Config.SaveOnConfigSet = savedBefore;
                Config.Save();
                if (started.Count > 0)
                    Log.LogWarning("Settings added by updates start off is on, so " + started.Count + " server setting(s) new to cysara.cfg were written at vanilla instead of their defaults: " + string.Join(", ", started.ToArray()) + ". Switch any of them on when you want it.");
            }
            catch (Exception e) { Log.LogWarning("Could not start the new settings at vanilla, so they keep their defaults: " + e.Message); }
            finally { Config.SaveOnConfigSet = savedBefore; }
        }

        /// <summary>
        /// Uses the PartPlainNames table when it has the type. Otherwise it drops a trailing
        /// "Patches" or "Patch" and splits the rest at capitals, lower-casing each split letter:
        /// "OneFurnacePatch" gives "One furnace (OneFurnacePatch)".
        /// </summary>
        internal static string PartPlainName(string typeName)
        {
            string plain;
            if (PartPlainNames.TryGetValue(typeName, out plain)) return plain + " (" + typeName + ")";
            string stem = typeName;
            // "Patches" is checked before "Patch", because a name ending in "Patches" also
            // contains "Patch" just before its last letter.
            if (stem.EndsWith("Patches", StringComparison.Ordinal)) stem = stem.Substring(0, stem.Length - "Patches".Length);
            else if (stem.EndsWith("Patch", StringComparison.Ordinal)) stem = stem.Substring(0, stem.Length - "Patch".Length);
            // A type named just "Patch" or "Patches" leaves an empty stem and is returned as it
            // stands.
            if (stem.Length == 0) return typeName;
            StringBuilder words = new StringBuilder();
            foreach (char letter in stem)
            {
                // Every capital after the first gets its own space, so runs of capitals split
                // letter by letter: "UIPatch" gives "U i".
                if (char.IsUpper(letter) && words.Length > 0)
                {
                    words.Append(' ');
                    words.Append(char.ToLowerInvariant(letter));
                }
                else words.Append(letter);
            }
            return words.ToString() + " (" + typeName + ")";
        }

        internal static string PartPlainNames_Join(IEnumerable<string> typeNames)
        {
            return string.Join(", ", typeNames.Select(PartPlainName).ToArray());
        }

        private void PatchEachClass()
        {
            // HookGate is opened before any class is patched and closed by Done once all classes
            // are through. The batch session gets PartBrokeWhenBuilt as its callback for failures
            // that surface later.
            HookGate.Begin(_harmony);
            using (HookBatch.Session session = HookBatch.Begin(_harmony.Id, PartBrokeWhenBuilt))
            {
                foreach (Type type in HarmonyLib.AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
                {
                    // ApiHooks is left out of this pass, as are classes that GameGuard or HookGate
                    // hold back at start.
                    if (type == typeof(Api.ApiHooks)) continue;
                    if (GameGuard.SkipAtStart(type)) continue;
                    if (HookGate.SkipAtStart(type)) continue;
                    long t0 = StartupClock.Now();
                    // Each class is patched inside its own try, so one exception logs that class
                    // as off and the loop moves on.
                    try
                    {
                        HookBatch.Class(type);
                        List<MethodInfo> applied = _harmony.CreateClassProcessor(type).Patch();
                        HookGate.Patched(type, applied);
                        // Patch may hand back null, which is counted as zero methods.
                        StartupClock.Hook(type, t0, applied?.Count ?? 0);
                    }
                    catch (Exception e)
                    {
                        PatchFailures.Add(type.Name);
                        HookGate.Failed(type);
                        Log.LogError(PartPlainName(type.Name) + " could not patch the game, so what it does is off this session. The rest of CysaRa loaded as normal. This usually means a Valheim update changed something CysaRa needs. " + e);
                    }
                }
                // The session is finished before the summary lines, so the batch line and the
                // failure list cover every class.
                session.Finish();
                Log.LogInfo(HookBatch.Line());
                HookGate.Done();
                StartupClock.SayHooks();
                if (PatchFailures.Count > 0) Log.LogError(PatchFailures.Count + " part(s) of CysaRa could not patch the game: " + PartPlainNames_Join(PatchFailures) + ". Everything else works.");
            }
        }

        /// <summary>Reports a part whose hooks failed only when the game method was built, and tells the gate.</summary>
        private static void PartBrokeWhenBuilt(Type type, Exception ex)
        {
            // Records the class the same way a failure inside PatchEachClass does, but tells
            // HookGate through FailedLater rather than Failed.
            PatchFailures.Add(type.Name);
            HookGate.FailedLater(type);
            Log.LogError(PartPlainName(type.Name) + " could not patch the game, so what it does is off this session. The rest of CysaRa loaded as normal. This usually means a Valheim update changed something CysaRa needs. " + ex);
        }

        /// <summary>Patches one class after Awake and reports a failure the way PatchEachClass does.</summary>
        internal static bool PatchLate(Type type)
        {
            // Returns false before Awake has created the Harmony instance. Unlike PatchEachClass,
            // it goes through neither HookGate nor StartupClock.
            if (_lateHarmony == null) return false;
            try { _lateHarmony.CreateClassProcessor(type).Patch(); return true; }
            catch (Exception e)
            {
                PatchFailures.Add(type.Name);
                Log.LogError(PartPlainName(type.Name) + " could not patch the game, so add-ons that build on CysaRa stay off this session. The rest of CysaRa works as normal. This usually means a Valheim update changed something CysaRa needs. " + e);
                return false;
            }
        }

        /// <summary>Names of the ticks whose patch broke.</summary>
        internal static string[] BrokenTickNames() { return BrokenTicks.Select(t => t?.Name ?? "?").ToArray(); }

        /* Lists every method this plugin patched, for reports. */
        private void ReportPatches()
        {
            // Goes through every patched method in the process and keeps those whose patch owners
            // include this plugin's Guid, then lists them sorted as Type.Method. Nothing is kept
            // while _harmony is null, and any error becomes a warning.
            try
            {
                var patched = (from m in HarmonyLib.Harmony.GetAllPatchedMethods() where _harmony != null && HarmonyLib.Harmony.GetPatchInfo(m)?.Owners?.Contains(Guid) == true select m.DeclaringType?.Name + "." + m.Name).OrderBy(n => n);
                var all = patched.ToArray();
                Log.LogInfo("Patched " + all.Length + " methods: " + string.Join(", ", all));
            }
            catch (Exception e) { Log.LogWarning("Could not list patches: " + e.Message); }
        }
    }
}
