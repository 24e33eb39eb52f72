/*
 * Decides which of CysaRa's Harmony patch classes sit in the game, driven by bool settings, and
 * hooks them in or out while the game runs. Begin matches the static Table to patch types and
 * BepInEx settings once. While the game starts, SkipAtStart, Patched, Failed and FailedLater
 * record what happened to each type, and Done closes that phase. After Done, Tick runs every frame
 * and Settle can be called at any time. Each one has Look fill the Installs and Removals queues
 * from the current toggles, then has Work drain them. All the state is static and is shared
 * through the Gate objects kept in Gates and ByType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Leave switched off features unhooked: the parts of CysaRa whose feature is off wait
    /// outside the game and are hooked in when their feature is switched on, and parts whose feature
    /// has been off for a while are taken out again.
    /// </summary>
    internal static class HookGate
    {
        /// <summary>
        /// Names of the settings behind Setting and LeaveOut, as the log texts in Done refer to
        /// them.
        /// </summary>
        internal const string Section = "0 - Features";
        internal const string Key = "Load only what you use";
        internal const string LeaveOutKey = "Leave switched off features unhooked";

        /// <summary>
        /// A feature has to be switched off for this long before its part comes out of the game.
        /// </summary>
        internal const float Grace = 10f;
        /// <summary>
        /// Seconds between timed looks in Tick. They are measured on Time.realtimeSinceStartup,
        /// which keeps counting when Time.timeScale is zero.
        /// </summary>
        private const float LookEvery = 2f;
        /// <summary>
        /// Per-frame time budget for Work in Tick. The budget is checked only after each part, so
        /// one slow patch can push a frame past it.
        /// </summary>
        private const double BudgetMs = 6d;

        /// <summary>
        /// Part names the log lists before it only counts the rest.
        /// </summary>
        private const int MostNames = 12;

        internal static Synced<bool> Setting;
        internal static Synced<bool> LeaveOut;
        private static Harmony _harmony;
        /// <summary>
        /// Guards Begin against a second call in the same session.
        /// </summary>
        private static bool _begun;
        /// <summary>
        /// Set by Done. Tick, Settle and SettingMoved do nothing until it is true.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Snapshot of Unhooking taken in Begin, and cleared if the table cannot be loaded. It only
        /// decides SkipAtStart and the start log. Look reads Unhooking live.
        /// </summary>
        private static bool _gating;
        /// <summary>
        /// Set by ConfigSync.Changed and by any BepInEx setting change. It makes the next Tick look
        /// at once instead of waiting out LookEvery.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Null until LegendsLater is first read. After that it holds the same answer for the
        /// session.
        /// </summary>
        private static bool? _legendsLater;
        /// <summary>
        /// Realtime at which Tick next looks. Done sets it to zero so the first Tick after the
        /// start looks straight away.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Stopwatch timestamp from Begin. Done turns it into the start time in milliseconds.
        /// </summary>
        private static long _started;
        /// <summary>
        /// Counts every Patched call with a non-null list, for gated and ungated types alike.
        /// FailedLater takes one back.
        /// </summary>
        private static int _hooked;
        /// <summary>
        /// Counts the times SkipAtStart answered true. A type asked about twice would be counted
        /// twice.
        /// </summary>
        private static int _waiting;
        private static int _unknown;
        private static int _cameIn;
        /// <summary>
        /// HookedLater and TakenOutLater count every install and removal that succeeded after the
        /// start. They are never reset.
        /// </summary>
        private static int _wentOut;
        /// <summary>
        /// Milliseconds between Begin and Done, rounded only for the log.
        /// </summary>
        private static double _ms;

        internal static bool On
        {
            // False while Setting has not been assigned, so nothing counts as switched on before
            // then.
            get { return Setting != null && Setting.Value; }
        }

        /// <summary>
        /// True when both Load only what you use and Leave switched off features unhooked are on.
        /// </summary>
        internal static bool Unhooking
        {
            get { return On && LeaveOut != null && LeaveOut.Value; }
        }

        internal static bool GatedAtStart
        {
            get { return _gating; }
        }

        internal static int HookedAtStart
        {
            get { return _hooked; }
        }

        internal static int WaitingAtStart
        {
            get { return _waiting; }
        }

        internal static double PatchMs
        {
            get { return _ms; }
        }

        internal static int Count
        {
            get { return Gates.Count; }
        }

        internal static int Unknown
        {
            get { return _unknown; }
        }

        internal static int HookedLater
        {
            get { return _cameIn; }
        }

        internal static int TakenOutLater
        {
            get { return _wentOut; }
        }

        /// <summary>
        /// True while either queue still holds parts, for example between Ticks when the budget
        /// stopped Work early.
        /// </summary>
        internal static bool Busy
        {
            get { return Installs.Count > 0 || Removals.Count > 0; }
        }

        /// <summary>
        /// True while there is no local player, on a machine that is not a dedicated server.
        /// </summary>
        internal static bool Loading
        {
            get { return Player.m_localPlayer == null && (ZNet.instance == null || !ZNet.instance.IsDedicated()); }
        }

        internal static IEnumerable<Type> Types
        {
            get { return Gates.Select(g => g.Type); }
        }

        internal static int Waiting
        {
            // Counts the parts not installed right now. Parts that failed to hook in are counted,
            // and parts queued to go in but not yet done are counted too. A part that could not be
            // taken out stays Installed, so it is not counted.
            get
            {
                int n = 0;
                foreach (Gate gate in Gates)
                {
                    if (!gate.Installed) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Whether this client's own Load only what you use was on the first time this was asked,
        /// which is when the game started. The answer is kept for the rest of the session.
        /// </summary>
        internal static bool LegendsLater
        {
            get
            {
                // Begin reads this, which fixes the answer at that moment. If Setting is still
                // null then, the answer is false for the whole session.
                if (!_legendsLater.HasValue)
                    _legendsLater = Setting != null && Setting.LocalValue;
                return _legendsLater.Value;
            }
        }

        internal static void Begin(Harmony harmony)
        {
            if (_begun) return;
            _begun = true;
            _harmony = harmony;
            // Remembers the thread Begin ran on. SettingMoved patches straight away only when a
            // change arrives on this same thread. Changes from any other thread wait for the next
            // Tick.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _started = Stopwatch.GetTimestamp();
            // Fixed here for the start phase. Changing either switch later does not change what
            // SkipAtStart answers.
            _gating = Unhooking;
            // Read only so that LegendsLater is settled now, at the start, rather than on its
            // first later use.
            bool legends = LegendsLater;

            try
            {
                // Load may fail part way. Clearing Gates and ByType below makes the whole table
                // count as unmatched, so SkipAtStart says false for every type and Look has
                // nothing to do.
                Load();
            }
            catch (Exception ex)
            {
                Gates.Clear();
                ByType.Clear();
                _gating = false;
                Plugin.Log.LogWarning("Leave switched off features unhooked could not read its list, so every " +
                    "part of CysaRa hooks into the game at the start like before. " + ex.Message);
            }

            // Subscribed even when Load failed. With no gates, the events only set _dirty.
            ConfigSync.Changed += Dirty;
            if (Plugin.Settings != null)
                Plugin.Settings.SettingChanged += SettingMoved;
        }

        /// <summary>
        /// Matches the table's rows to the part types and to the settings BepInEx built. Rows that do
        /// not match are counted and named in the log, and their parts hook in at the start.
        /// </summary>
        private static void Load()
        {
            // Entries and FullKeys are keyed by the bare key, without its section. When two
            // sections use the same key, the one enumerated last wins.
            if (Plugin.Settings != null)
            {
                // ToList takes a copy of the keys before the loop reads the settings.
                foreach (ConfigDefinition d in Plugin.Settings.Keys.ToList())
                {
                    Entries[d.Key] = Plugin.Settings[d];
                    FullKeys[d.Key] = d.Section + "/" + d.Key;
                }
            }

            Assembly self = typeof(HookGate).Assembly;
            List<string> missing = new List<string>();
            foreach (string[] row in Table)
            {
                // A row with only a type name and no keys gets no type, so it ends up counted as
                // unmatched. Nested types are written with '+', as Assembly.GetType expects.
                Type type = row.Length > 1 ? self.GetType(row[0], throwOnError: false) : null;
                string[] keys = row.Skip(1).ToArray();

                // A row is unmatched if its type is not found or is already taken by an earlier
                // row, if GameGuard.IsWorldHook claims it, or if any one of its keys is not a bool
                // setting. For "BountyBoardPlacing", "Bounties" and "Saga Book" to match, both
                // keys must be bool settings. Unmatched types never reach ByType, so SkipAtStart
                // returns false for them and Wanted returns true.
                if (type == null || ByType.ContainsKey(type) || GameGuard.IsWorldHook(type) ||
                    keys.Any(k =>
                    {
                        ConfigEntryBase e;
                        return !Entries.TryGetValue(k, out e) || e == null || e.SettingType != typeof(bool);
                    }))
                {
                    missing.Add(row[0]);
                    continue;
                }

                // Sticky is looked up by the full name as written in the row, not by the Type
                // found.
                Gate gate = new Gate { Type = type, Keys = keys, Sticky = Sticky.Contains(row[0]) };
                Gates.Add(gate);
                ByType[type] = gate;
            }

            // Kept for the Unknown property. The warning below names every unmatched row, with no
            // MostNames cap.
            _unknown = missing.Count;
            if (missing.Count > 0)
                Plugin.Log.LogWarning("Leave switched off features unhooked could not match " + missing.Count +
                    " part(s) on its list to CysaRa, so they hook into the game at the start like before: " +
                    string.Join(", ", missing.ToArray()) + ".");
        }

        /// <summary>
        /// True when the part has to wait for its feature.
        /// </summary>
        internal static bool SkipAtStart(Type type)
        {
            Gate gate;
            // Returns false, and so lets the part hook in, when gating is off, the type is not on
            // the list, or any of its settings is on. Only the true path counts toward _waiting.
            if (!_gating || type == null || !ByType.TryGetValue(type, out gate) || Wants(gate))
                return false;

            _waiting++;
            return true;
        }

        /// <summary>
        /// Only parts Harmony says it hooked count as hooked.
        /// </summary>
        internal static void Patched(Type type, List<MethodInfo> made)
        {
            // A null list means Harmony reported nothing, so the part is counted neither as hooked
            // nor as Installed.
            if (made == null) return;

            _hooked++;
            Gate gate;
            if (type != null && ByType.TryGetValue(type, out gate)) gate.Installed = true;
        }

        /// <summary>
        /// A part that could not hook in stays out of the game for the rest of the session.
        /// </summary>
        internal static void Failed(Type type)
        {
            Gate gate;
            if (type != null && ByType.TryGetValue(type, out gate))
                gate.Broken = true;
        }

        /// <summary>
        /// A part that was counted as hooked and turned out to have failed after all. It no longer
        /// counts as hooked and stays out of the game for the rest of the session.
        /// </summary>
        internal static void FailedLater(Type type)
        {
            // Kept from going below zero when FailedLater is called more times than Patched.
            if (_hooked > 0) _hooked--;
            Gate gate;
            if (type != null && ByType.TryGetValue(type, out gate))
            {
                gate.Installed = false;
                gate.Broken = true;
            }
        }

        internal static void Done()
        {
            if (_done) return;
            _done = true;
            // Covers everything between Begin and Done, not only the patching itself.
            _ms = Since(_started);
            _nextLook = 0f;

            // Rounded and formatted with the invariant culture, so the log shows the same digits
            // whatever the machine's locale.
            string ms = Math.Round(_ms).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_gating)
                Plugin.Log.LogInfo("Leave switched off features unhooked: CysaRa hooked " + _hooked +
                    " of its parts into the game and left " + _waiting + " waiting until their feature is switched " +
                    "on, in " + ms + " ms. Switching a feature on hooks its parts in straight away." +
                    (LegendsLater ? " Legendary looks load the first time one is needed."
                                  : " Legendary looks all go on at the start this time, because Load only " +
                                    "what you use was off when the game started."));
            else
                Plugin.Log.LogInfo((On ? "Leave switched off features unhooked is off"
                                       : "Load only what you use is off") +
                    ", so CysaRa hooked all " + _hooked +
                    " of its parts into the game at the start, like before, in " + ms +
                    " ms." + (LegendsLater ? " Legendary looks load the first time one is needed (Load only what you use)."
                                           : " Legendary looks all go on at the start too."));

            // Called only once, because of the _done guard above.
            MemoryReport.Patching(_hooked, _waiting, _ms, _gating);
        }

        /// <summary>
        /// Looks at the toggles every two seconds, or sooner when something changed, then works
        /// through the queues within the frame budget.
        /// </summary>
        internal static void Tick()
        {
            if (!_done) return;

            float now = Time.realtimeSinceStartup;
            // Looks either on a change or every LookEvery seconds. The next timed look is counted
            // from now in both cases.
            if (_dirty || now >= _nextLook)
            {
                _dirty = false;
                _nextLook = now + LookEvery;
                Look(now, at: false);
            }

            // Loading is passed as hookInAtOnce. While there is no local player on a non-dedicated
            // machine, every queued install runs this frame and only removals keep to the budget.
            // With the player in the world and three installs of 4 ms each, Work does two (the
            // check at 4 ms passes, the one at 8 ms stops it) and leaves the third for the next
            // frame.
            if (Installs.Count > 0 || Removals.Count > 0)
                Work(BudgetMs, Loading);
        }

        /// <summary>
        /// Looks at the toggles straight away and works through both queues in full. Does nothing
        /// before the start has finished.
        /// </summary>
        internal static void Settle(bool now)
        {
            if (!_done) return;
            _dirty = false;
            // Passing now as true makes Look queue every installed part whose feature is off, with
            // no Grace wait and no holding back for the server's values.
            Look(Time.realtimeSinceStartup, now);
            // A budget of double.MaxValue never stops the loop, so both queues are empty when this
            // returns.
            Work(double.MaxValue, hookInAtOnce: true);
        }

        private static void Dirty()
        {
            // Only marks a change. Tick does the work on its next frame.
            _dirty = true;
        }

        /// <summary>
        /// A feature switched on from the main thread is hooked in at once instead of on the next look.
        /// </summary>
        private static void SettingMoved(object sender, SettingChangedEventArgs args)
        {
            // Marked first, so even changes that are not handled here lead to a look on the next
            // Tick.
            _dirty = true;
            ConfigEntryBase entry = args?.ChangedSetting;
            // Acts only after Done, and only for a bool setting that turned true, on the main
            // thread. Any bool setting passes this check, and HookInNow finds no gate when no row
            // lists the key.
            if (!_done || entry?.Definition == null || !(entry.BoxedValue is bool on) || !on ||
                Thread.CurrentThread.ManagedThreadId != _mainThread) return;

            try
            {
                HookInNow(entry.Definition.Key);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Leave switched off features unhooked could not hook in " +
                    entry.Definition.Key + " straight away, so it hooks in on the next frame. " + ex.Message);
            }
        }

        private static void HookInNow(string key)
        {
            bool cameIn = false;
            foreach (Gate gate in Gates)
            {
                // Picks every waiting, unbroken part whose row lists this exact key. Array.IndexOf
                // compares strings by value and case. One key can bring in several parts, such as
                // "Mounts" for MountGuard and MountReach.
                if (gate.Installed || gate.Broken || Array.IndexOf(gate.Keys, key) < 0) continue;
                // Taken off the queue so that Work does not try it again. Install would return
                // early anyway once the part is Installed.
                Installs.Remove(gate);
                gate.OffSince = -1f;
                Install(gate);
                cameIn = true;
            }

            // Logs here only when nothing else is queued. Otherwise Work's next pass logs these
            // names together with its own.
            if (cameIn && Installs.Count == 0 && Removals.Count == 0) Say();
        }

        /// <summary>
        /// Decides what needs doing and nothing else.
        /// </summary>
        private static void Look(float now, bool at)
        {
            bool unhook = Unhooking;
            // While ConfigSync reports a remote session with no ServerVersion yet, and this is not
            // a Settle with now set, no installed part is queued for removal. The values in force
            // may still change.
            bool wait = !at && ConfigSync.RemoteSession && ConfigSync.ServerVersion == null;

            foreach (Gate gate in Gates)
            {
                if (gate.Broken) continue;

                // With unhooking off, every unbroken part is wanted. Switching Leave switched off
                // features unhooked off therefore queues every waiting part for install.
                if (!unhook || Wants(gate))
                {
                    gate.OffSince = -1f;
                    // A part wanted again drops out of the removal queue and its grace clock
                    // stops. Look thereby keeps a gate from sitting in both queues at once.
                    Removals.Remove(gate);
                    if (!gate.Installed && !Installs.Contains(gate))
                    {
                        Installs.Add(gate);
                    }
                    continue;
                }

                Installs.Remove(gate);
                // A part not installed has nothing to remove. Sticky parts, and all parts while
                // waiting for the server, keep their clock reset, so the full Grace starts over
                // once they can go.
                if (!gate.Installed || (gate.Sticky || wait))
                {
                    gate.OffSince = -1f;
                    continue;
                }

                // The clock starts at the first look that sees the feature off. Seen off at 100.0
                // with looks every 2 seconds, the part is queued at the look at 110.0 or later. It
                // only leaves the game when Work reaches it.
                if (gate.OffSince < 0f) gate.OffSince = now;
                if (at || now - gate.OffSince >= Grace)
                {
                    if (!Removals.Contains(gate)) Removals.Add(gate);
                }
            }
        }

        /// <summary>
        /// Installs go first. One part at a time, the budget is checked after each.
        /// </summary>
        private static void Work(double budgetMs, bool hookInAtOnce)
        {
            long start = Stopwatch.GetTimestamp();
            int done = 0;

            while (Installs.Count > 0 || Removals.Count > 0)
            {
                // The budget is checked only after at least one part, so every call makes
                // progress. With hookInAtOnce, installs run past the budget, and removals still
                // stop at it.
                if (done > 0 && Since(start) >= budgetMs && !(hookInAtOnce && Installs.Count > 0)) break;

                // Installs are always drained before any removal, so newly wanted features come in
                // first. Each queue runs in table order, because Look walks Gates in that order.
                if (Installs.Count > 0)
                {
                    Gate gate = Installs[0];
                    Installs.RemoveAt(0);
                    Install(gate);
                }
                else
                {
                    Gate gate = Removals[0];
                    Removals.RemoveAt(0);
                    Remove(gate);
                }

                done++;
            }

            // Logs only when both queues are empty, so parts handled over several frames appear in
            // one message.
            if (Installs.Count == 0 && Removals.Count == 0) Say();
        }

        private static Harmony Hooks()
        {
            // Falls back to a new Harmony with the id "cysara" when Begin was given null or was
            // never called.
            if (_harmony == null) _harmony = new Harmony("cysara");
            return _harmony;
        }

        private static void Install(Gate gate)
        {
            if (gate.Installed || gate.Broken) return;

            try
            {
                // Harmony's class processor applies every patch declared on this type in one step.
                Hooks().CreateClassProcessor(gate.Type).Patch();
                gate.Installed = true;
                _cameIn++;
                CameIn.Add(gate.Type.Name);
            }
            catch (Exception ex)
            {
                // The part is marked Broken before cleanup, so Look, Install and Remove skip it
                // from now on.
                gate.Broken = true;
                Plugin.PatchFailures.Add(gate.Type.Name);
                // Takes off any patches the failed attempt did put on. A failure during this
                // cleanup is swallowed, so the error below is still logged.
                try { Unhook(gate.Type); }
                catch (Exception) { }

                Plugin.Log.LogError(Plugin.PartPlainName(gate.Type.Name) +
                    " could not hook into the game when its feature was switched on, so it stays off this session. " +
                    "The rest of CysaRa works as normal. This usually means a Valheim update changed " +
                    "something CysaRa needs. " + ex);
            }
        }

        private static void Remove(Gate gate)
        {
            // Sticky parts are also skipped here, even though Look never queues them.
            if (!gate.Installed || gate.Sticky || gate.Broken) return;

            try
            {
                // Installed is cleared and the part counted only when Unhook did not throw.
                Unhook(gate.Type);
                gate.Installed = false;
                gate.OffSince = -1f;
                _wentOut++;
                WentOut.Add(gate.Type.Name);
            }
            catch (Exception ex)
            {
                // Left in and never asked about again.
                gate.Broken = true;
                Plugin.Log.LogWarning("Leave switched off features unhooked could not take " +
                    Plugin.PartPlainName(gate.Type.Name) +
                    " out of the game, so it stays hooked in this session. Its feature is still off, so nothing " +
                    "changes in play. " + ex.Message);
            }
        }

        /// <summary>
        /// Takes off every patch this part added, whether it is a prefix, a postfix, a transpiler or a
        /// finalizer, and leaves the patches of other parts on the same methods alone.
        /// </summary>
        private static int Unhook(Type type)
        {
            Harmony harmony = Hooks();
            int count = 0;

            // Takes a copy, because unpatching changes the set of patched methods while the loop
            // runs.
            foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;

                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
                {
                    // Only patches owned by this Harmony id and declared directly on the part's
                    // type are removed. Patches declared on a nested type are left on, which is
                    // why nested types have their own rows, such as AttackWalls+AreaHits.
                    if (patch.owner != harmony.Id || patch.PatchMethod == null ||
                        patch.PatchMethod.DeclaringType != type) continue;

                    // Removes just this one patch method from the original, so patches from other
                    // parts and other mods on the same method stay.
                    harmony.Unpatch(original, patch.PatchMethod);
                    count++;
                }
            }

            // Number of patches taken off. The callers shown here do not use it.
            return count;
        }

        private static void Say()
        {
            // Nothing was hooked in or taken out since the last message, so no log line is
            // written.
            if (CameIn.Count == 0 && WentOut.Count == 0) return;

            List<string> said = new List<string>();
            if (CameIn.Count > 0)
                said.Add("hooked in " + CameIn.Count + " part(s) whose feature is on now (" + Names(CameIn) + ")" +
                    (Loading ? " before this player was in the world" : ""));
            if (WentOut.Count > 0)
                said.Add("took out " + WentOut.Count + " part(s) whose feature has been off for " +
                    Math.Round(Grace).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " seconds (" + Names(WentOut) + ")");

            // Cleared once logged, so each part is named in only one message.
            CameIn.Clear();
            WentOut.Clear();
            Plugin.Log.LogInfo("Leave switched off features unhooked " + string.Join(", and ", said.ToArray()) +
                ". " + Waiting + " part(s) wait for their feature now.");
        }

        private static string Names(List<string> names)
        {
            // Lists at most MostNames names. With 15 names, the first 12 are joined and " and 3
            // more" is added.
            return names.Count <= MostNames ? string.Join(", ", names.ToArray())
                : string.Join(", ", names.GetRange(0, MostNames).ToArray()) + " and " +
                  (names.Count - MostNames) + " more";
        }

        private static bool Wants(Gate gate)
        {
            // A part is wanted if any one of its keys is on.
            foreach (string key in gate.Keys)
                if (IsOn(key)) return true;
            return false;
        }

        /// <summary>
        /// True when this client's own value or the value in force is on. A key that is not a known
        /// switch counts as on.
        /// </summary>
        internal static bool IsOn(string key)
        {
            ConfigEntryBase entry;
            // A missing key, an unknown key or a non-bool setting counts as on, so that part stays
            // hooked in.
            if (key == null || !Entries.TryGetValue(key, out entry) || entry == null ||
                entry.SettingType != typeof(bool)) return true;

            object boxed = entry.BoxedValue;
            // This client's own value being on is enough.
            if (boxed is bool own && own) return true;
            string fullKey;
            // Otherwise the value ConfigSync holds in force for the "Section/Key" name decides.
            // With this client's value off and the value in force on, the answer is true.
            if (FullKeys.TryGetValue(key, out fullKey) &&
                ConfigSync.InForce(fullKey) is bool remote && remote) return true;

            return false;
        }

        internal static bool IsGated(Type type)
        {
            return type != null && ByType.ContainsKey(type);
        }

        internal static bool IsSticky(Type type)
        {
            Gate gate;
            return type != null && ByType.TryGetValue(type, out gate) && gate.Sticky;
        }

        internal static bool IsInstalled(Type type)
        {
            Gate gate;
            return type != null && ByType.TryGetValue(type, out gate) && gate.Installed;
        }

        internal static bool IsBroken(Type type)
        {
            Gate gate;
            return type != null && ByType.TryGetValue(type, out gate) && gate.Broken;
        }

        /// <summary>
        /// True unless the part is on the list, switched off features are unhooked and none of its
        /// settings is on.
        /// </summary>
        internal static bool Wanted(Type type)
        {
            Gate gate;
            // Types not on the list, and every type while unhooking is off, count as wanted.
            return type == null || !ByType.TryGetValue(type, out gate) || !Unhooking || Wants(gate);
        }

        internal static string[] KeysOf(Type type)
        {
            Gate gate;
            // A copy is returned, so callers cannot change the gate's keys. An unknown type gets
            // an empty array.
            return type != null && ByType.TryGetValue(type, out gate) ? (string[])gate.Keys.Clone() : new string[0];
        }

        /// <summary>
        /// How many patches a part currently holds in the game.
        /// </summary>
        internal static int HooksOf(Type type)
        {
            // Counts over all Harmony instances, matching owner "cysara" and the exact declaring
            // type, the same way Unhook picks what to remove.
            if (type == null) return 0;

            int count = 0;
            foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;

                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                    if (patch.owner == "cysara" && patch.PatchMethod != null &&
                        patch.PatchMethod.DeclaringType == type)
                        count++;
            }
            return count;
        }

        private static double Since(long start)
        {
            // Converts Stopwatch ticks to milliseconds through Stopwatch.Frequency, which varies
            // by machine.
            return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Every part by its full name and the settings that ask for it. Any one of them being on is
        /// what hooks its patches in.
        /// </summary>
        private static readonly string[][] Table =
        {
            new[] { "CysaRa.Content.AchievementGoals", "Achievement goals" },
            new[] { "CysaRa.Content.AdminBuildZones", "Only admins build near spawn and boss altars" },
            new[] { "CysaRa.Content.CompanionBarracksUiPatches", "Companions" },
            new[] { "CysaRa.Content.TamerStewardUiPatches", "Tamer steward" },
            new[] { "CysaRa.Content.AffixPatches", "Creature traits" },
            new[] { "CysaRa.Content.ArmourPaintPatches", "Armour painting" },
            new[] { "CysaRa.Content.AttackWalls", "Attacks stop at walls" },
            new[] { "CysaRa.Content.AttackWalls+AreaHits", "Attacks stop at walls" },
            new[] { "CysaRa.Content.BedRest", "Sleep without setting spawn" },
            new[] { "CysaRa.Content.BoatFirstPersonPatches", "First person on ships" },
            new[] { "CysaRa.Content.BoneMeal", "Bone meal fertilizer" },
            new[] { "CysaRa.Content.BountyBoardPlacing", "Bounties", "Saga Book" },
            new[] { "CysaRa.Content.BowStrength", "Bow strength" },
            new[] { "CysaRa.Content.BuildCamera", "Build camera" },
            new[] { "CysaRa.Content.BuildPaintPatches", "Building painting" },
            new[] { "CysaRa.Content.BuildSupportReadout", "Support numbers while building" },
            new[] { "CysaRa.Content.CarriedMapRoads", "Paint roads on carried maps" },
            new[] { "CysaRa.Content.CartoTravel", "Cartography travel" },
            new[] { "CysaRa.Content.ChairGuard", "Chairs are no shelter" },
            new[] { "CysaRa.Content.ChatBehind", "Move HUD pieces" },
            new[] { "CysaRa.Content.ChatWindow", "Better chat window" },
            new[] { "CysaRa.Content.ChestCycle", "Scroll through nearby chests" },
            new[] { "CysaRa.Content.ChestLock", "Locked chests" },
            new[] { "CysaRa.Content.ChestNames", "Chest names", "Chest name colours" },
            new[] { "CysaRa.Content.Collateral", "Trolls and bosses smash the area" },
            new[] { "CysaRa.Content.CompanionArmour", "Companion armour protects" },
            new[] { "CysaRa.Content.CompanionBedRest", "Companions rest in beds" },
            new[] { "CysaRa.Content.CompanionBowSkill", "Companion bows follow skill" },
            new[] { "CysaRa.Content.CompanionBowPatches", "Companions fight smarter" },
            new[] { "CysaRa.Content.CompanionJobPatches", "Companion jobs" },
            new[] { "CysaRa.Content.CompanionSmoke", "Companions shrug off smoke" },
            new[] { "CysaRa.Content.CompanionUnarm", "Companions can be unarmed" },
            new[] { "CysaRa.Content.Compass", "Compass" },
            new[] { "CysaRa.Content.ConsoleTame", "Tame any creature" },
            new[] { "CysaRa.Content.RuneRest", "Contraptions" },
            new[] { "CysaRa.Content.CraftPreview", "Crafting item preview" },
            new[] { "CysaRa.Content.CraftSort", "Craft sort button" },
            new[] { "CysaRa.Content.CrouchBody", "Smaller body when crouching" },
            new[] { "CysaRa.Content.DragBuildPatches", "Drag to build" },
            new[] { "CysaRa.Content.DragonMightPatches", "Dragons grow stronger" },
            new[] { "CysaRa.Content.DragonNest", "Dragon nest" },
            new[] { "CysaRa.Content.DragonRaise", "Dragon raising" },
            new[] { "CysaRa.Content.EarlyBiomes", "Early biomes stay early" },
            new[] { "CysaRa.Content.Enchanting", "Enchanting" },
            new[] { "CysaRa.Content.ExplorationSkill", "Exploration skill" },
            new[] { "CysaRa.Content.FishingFight", "Fishing minigame" },
            new[] { "CysaRa.Content.FishingRod", "Fishing minigame" },
            new[] { "CysaRa.Content.FlametalStays", "Flametal ore never sinks" },
            new[] { "CysaRa.Content.FlowingWater+SourceLimit", "Flowing water" },
            new[] { "CysaRa.Content.ForgeStations", "Part crafting" },
            new[] { "CysaRa.Content.ForgivingHits", "Forgiving hits" },
            new[] { "CysaRa.Content.KeepAchievements", "Keep achievements" },
            new[] { "CysaRa.Content.KilnWood", "Kilns burn only wood" },
            new[] { "CysaRa.Content.HammerCopy", "Copy piece with the hammer" },
            new[] { "CysaRa.Content.HearthStands", "Swap gear with stands" },
            new[] { "CysaRa.Content.Herbalism", "Herbalist skill" },
            new[] { "CysaRa.Content.HomeStack", "Quick-stack at home" },
            new[] { "CysaRa.Content.HonestLoot", "Honest loot" },
            new[] { "CysaRa.Content.HouseholdControl", "Companion and tame commands" },
            new[] { "CysaRa.Content.HoverSkill", "Forage info by Herbalist skill", "Herbalist skill" },
            new[] { "CysaRa.Content.HuntingSkill", "Hunting skill" },
            new[] { "CysaRa.Content.MapAtTable", "Map only at cartography tables" },
            new[] { "CysaRa.Content.MapIconPatches", "Extra map icons" },
            new[] { "CysaRa.Content.MarkNotes", "Mark explanations" },
            new[] { "CysaRa.Content.MeginBounties", "Haldor Megin bounties", "Bounties", "Saga Book" },
            new[] { "CysaRa.Content.MinimapWheel", "Minimap mouse wheel zoom" },
            new[] { "CysaRa.Content.MountBarding", "Mount barding" },
            new[] { "CysaRa.Content.MountDismount", "Safe dismount" },
            new[] { "CysaRa.Content.MountGuard", "Mounts" },
            new[] { "CysaRa.Content.MountReach", "Mounts" },
            new[] { "CysaRa.Content.LabelStation", "Label station" },
            new[] { "CysaRa.Content.LanternAbout", "Lantern Ring", "Lantern Ring powers" },
            new[] { "CysaRa.Content.LanternAltar", "Lantern Ring" },
            new[] { "CysaRa.Content.LeapStonePatches", "Leap stones" },
            new[] { "CysaRa.Content.Leapshield", "Dvergr rune devices" },
            new[] { "CysaRa.Content.LegendWaking", "Legendaries start dormant" },
            new[] { "CysaRa.Content.LootMarksWards", "Protection marks" },
            new[] { "CysaRa.Content.LootRarity", "Loot rarity" },
            new[] { "CysaRa.Content.LootRunes", "Rune sockets", "Loot rarity" },
            new[] { "CysaRa.Content.LootRunesPowers", "Rune sockets", "Loot rarity" },
            new[] { "CysaRa.Content.LootSetsPowers", "Loot sets" },
            new[] { "CysaRa.Content.LootTonic", "Hunting tonic", "Herbalist skill" },
            new[] { "CysaRa.Content.LumberjackSkill", "Lumberjacking" },
            new[] { "CysaRa.Content.OdinArrival", "Odin at the spawn stones" },
            new[] { "CysaRa.Content.OdinStones", "Odin at the spawn stones" },
            new[] { "CysaRa.Content.OreSupport", "No floating ore" },
            new[] { "CysaRa.Content.PieceNudge", "Raise and lower pieces" },
            new[] { "CysaRa.Content.PinnedRecipes", "Pinned recipes" },
            new[] { "CysaRa.Content.PortalFrames", "Tiered portal frames" },
            new[] { "CysaRa.Content.PortalMapPick", "Pick a portal on the map" },
            new[] { "CysaRa.Content.QueuedWeaponChanges", "Queue weapon changes" },
            new[] { "CysaRa.Content.Quiver", "Ammo quiver bar" },
            new[] { "CysaRa.Content.RadialMenu", "Radial menu page" },
            new[] { "CysaRa.Content.RanchingSkill", "Ranching skill" },
            new[] { "CysaRa.Content.ReequipAfterSwim", "Re-equip after swimming" },
            new[] { "CysaRa.Content.RuneFan", "Dvergr rune devices", "Rune bellows" },
            new[] { "CysaRa.Content.RuneStakes", "Rune stakes", "Dvergr rune devices" },
            new[] { "CysaRa.Content.SeaTopo", "Sea topo map" },
            new[] { "CysaRa.Content.SeasonIce", "Lakes freeze in winter" },
            new[] { "CysaRa.Content.SharedMealPatches", "Your food runs out together" },
            new[] { "CysaRa.Content.ShieldBash", "Tower shield bash" },
            new[] { "CysaRa.Content.ShieldFollowsWeapon", "Shield follows weapon" },
            new[] { "CysaRa.Content.ShipAimHint", "Viking ship weapons" },
            new[] { "CysaRa.Content.ShipBookPatches", "Shipyard" },
            new[] { "CysaRa.Content.ShipCombat", "Sea combat" },
            new[] { "CysaRa.Content.ShipHandling", "Ship handling" },
            new[] { "CysaRa.Content.SiegeEdge", "Upgraded sieges" },
            new[] { "CysaRa.Content.SiegeGate", "Upgraded sieges" },
            new[] { "CysaRa.Content.SneakDamage", "Sneak hit readout" },
            new[] { "CysaRa.Content.SpawnHint", "Show where creatures spawn" },
            new[] { "CysaRa.Content.Spearfishing", "Spearfishing" },
            new[] { "CysaRa.Content.SpellMarks", "Spell marks" },
            new[] { "CysaRa.Content.StandView", "Item stands take any item" },
            new[] { "CysaRa.Content.StationAutomation", "Stations fuel themselves" },
            new[] { "CysaRa.Content.StationPause", "Stations fuel themselves" },
            new[] { "CysaRa.Content.StationQueue", "Stations fuel themselves" },
            new[] { "CysaRa.Content.StationTimers", "Production timers" },
            new[] { "CysaRa.Content.SteepBeams", "Sturdy steep beams" },
            new[] { "CysaRa.Content.StonePickaxeLimit", "Stone and antler pickaxes" },
            new[] { "CysaRa.Content.StorageButtons", "Storage buttons" },
            new[] { "CysaRa.Content.SwimHop", "Hop out of water" },
            new[] { "CysaRa.Content.TameDung", "Tame dung" },
            new[] { "CysaRa.Content.TameFeast", "Tame feast" },
            new[] { "CysaRa.Content.TameMercy", "Tames only die to the butcher knife" },
            new[] { "CysaRa.Content.TamePens", "Tame pen pieces" },
            new[] { "CysaRa.Content.TamesAway", "Tames live on while you are away" },
            new[] { "CysaRa.Content.TamingRope", "Taming rope tiers" },
            new[] { "CysaRa.Content.TankardToast", "Tankard toasts" },
            new[] { "CysaRa.Content.TeammateBeacons", "Teammate beacons" },
            new[] { "CysaRa.Content.TitleScreenOnMenu", "Themed title screen", "Yule title screen" },
            new[] { "CysaRa.Content.TorchModes", "Timed torches per light" },
            new[] { "CysaRa.Content.TraitLooks", "Creature traits" },
            new[] { "CysaRa.Content.Transmog", "Transmog" },
            new[] { "CysaRa.Content.TrophyBait", "Trophy bait at a fire" },
            new[] { "CysaRa.Content.TwoHandsAsOne", "Two handed weapons in one hand" },
            new[] { "CysaRa.Content.UnderwaterHoard", "Underwater world" },
            new[] { "CysaRa.Content.UnderwaterLight", "Underwater diving" },
            new[] { "CysaRa.Content.UnlockLog", "Unlocks in the Saga Book" },
            new[] { "CysaRa.Content.VeinMining", "Vein mining" },
            new[] { "CysaRa.Patches.WhoAddedThisPatches", "Say which mod added a thing" },
            new[] { "CysaRa.Content.WorkAreaPatches", "Work area markers" },
            new[] { "CysaRa.Content.YulePieces+WallHang", "Yule decorations" },
            new[] { "CysaRa.Patches.AxeComboPatches", "Axe combos on trees" },
            new[] { "CysaRa.Patches.BuildCameraPlacementPatches", "Build camera" },
            new[] { "CysaRa.Patches.BuildDustPatches", "Hide dust clouds" },
            new[] { "CysaRa.Patches.CharacterPreviewPatches", "Character preview" },
            new[] { "CysaRa.Patches.DonorFeaturePatches+SkipIntroCinematicPatch", "Skip intro" },
            new[] { "CysaRa.Patches.DonorFeaturePatches+SkipLogosPatch", "Skip intro" },
            new[] { "CysaRa.Patches.FermenterTimerPatches", "Fermenter timer" },
            new[] { "CysaRa.Patches.HoverStatsPatches", "Hover stats" },
            new[] { "CysaRa.Patches.LadderPatches", "Comfortable ladders" },
            new[] { "CysaRa.Patches.LootChestPatches", "Loot chests per player" },
            new[] { "CysaRa.Patches.LootSpeedPatches", "Instant enemy loot" },
            new[] { "CysaRa.Patches.SeasonPatches", "Seasons" },
            new[] { "CysaRa.Patches.SkillsDialogPatches", "Show every skill from the start" },
            new[] { "CysaRa.Patches.SkyTreePatches", "Hide the sky tree" },
            new[] { "CysaRa.Patches.SwimmingPatches", "Swimming skill rewards" },
            new[] { "CysaRa.Patches.TreeReplantPatches", "Felled trees replant themselves" },
            new[] { "CysaRa.Patches.UpgradeTreePatches+TreeStaminaCheckPatch", "Upgrade tree" },
            new[] { "CysaRa.Patches.VoiceArrival", "Proximity voice" },
        };

        /// <summary>
        /// Parts that are hooked in when their feature goes on but never taken out again when it
        /// goes off.
        /// </summary>
        private static readonly HashSet<string> Sticky = new HashSet<string>(StringComparer.Ordinal)
        {
            "CysaRa.Content.AchievementGoals",
            "CysaRa.Content.CompanionBarracksUiPatches",
            "CysaRa.Content.TamerStewardUiPatches",
            "CysaRa.Content.ArmourPaintPatches",
            "CysaRa.Content.BoatFirstPersonPatches",
            "CysaRa.Content.BuildCamera",
            "CysaRa.Content.BuildPaintPatches",
            "CysaRa.Content.CarriedMapRoads",
            "CysaRa.Content.ChatBehind",
            "CysaRa.Content.ChatWindow",
            "CysaRa.Content.Compass",
            "CysaRa.Content.CraftPreview",
            "CysaRa.Content.CraftSort",
            "CysaRa.Content.CrouchBody",
            "CysaRa.Content.DragBuildPatches",
            "CysaRa.Content.LanternAltar",
            "CysaRa.Content.OdinArrival",
            "CysaRa.Content.OdinStones",
            "CysaRa.Content.SeaTopo",
            "CysaRa.Content.SeasonIce",
            "CysaRa.Content.ShipAimHint",
            "CysaRa.Content.SpawnHint",
            "CysaRa.Content.StationQueue",
            "CysaRa.Content.StorageButtons",
            "CysaRa.Content.TankardToast",
            "CysaRa.Content.TeammateBeacons",
            "CysaRa.Content.TitleScreenOnMenu",
            "CysaRa.Content.UnderwaterLight",
            "CysaRa.Patches.BuildCameraPlacementPatches",
            "CysaRa.Patches.CharacterPreviewPatches",
            "CysaRa.Patches.LootChestPatches",
            "CysaRa.Patches.SeasonPatches",
            "CysaRa.Patches.SkyTreePatches",
        };

        /// <summary>
        /// One entry per matched row, in table order. Look walks this list, so it sets the order of
        /// both queues.
        /// </summary>
        private static readonly List<Gate> Gates = new List<Gate>();
        private static readonly Dictionary<Type, Gate> ByType = new Dictionary<Type, Gate>();
        /// <summary>
        /// Bare setting key to its BepInEx entry, filled in Load.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntryBase> Entries = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal);
        /// <summary>
        /// Bare setting key to "Section/Key", the name used with ConfigSync.InForce.
        /// </summary>
        private static readonly Dictionary<string, string> FullKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Queues worked from the front. Contains checks in Look keep each gate in a queue at most
        /// once.
        /// </summary>
        private static readonly List<Gate> Installs = new List<Gate>();
        private static readonly List<Gate> Removals = new List<Gate>();
        /// <summary>
        /// Names of parts hooked in or taken out since the last Say.
        /// </summary>
        private static readonly List<string> CameIn = new List<string>();
        private static readonly List<string> WentOut = new List<string>();
        /// <summary>
        /// Stays -1 until Begin records the main thread. No thread has that id.
        /// </summary>
        private static int _mainThread = -1;

        /// <summary>
        /// State for one matched row. It is reached through both Gates and ByType.
        /// </summary>
        private sealed class Gate
        {
            internal Type Type;
            internal string[] Keys;
            internal bool Sticky;
            /// <summary>
            /// Set by Patched and Install, and cleared by Remove and FailedLater.
            /// </summary>
            internal bool Installed;
            /// <summary>
            /// Once set, it is never cleared. Look, Install and Remove all skip the part from then
            /// on.
            /// </summary>
            internal bool Broken;
            /// <summary>
            /// Realtime when the feature was first seen off. A value of -1 means no clock is
            /// running.
            /// </summary>
            internal float OffSince = -1f;
        }
    }
}
