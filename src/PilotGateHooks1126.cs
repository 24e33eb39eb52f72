/*
 * Tests that each feature's hooks come out when its switch is off and go back in when it is on.
 * The test suite runs six checks in a fixed order. Each check flips the two gate switches or the
 * fishing, kiln and compass switches, then calls HookGate.Settle(true), then reads both the gate's
 * own bookkeeping and the Harmony patch info on the patched methods. The checks share the spawned
 * charcoal kiln and the config values recorded before the first run. Each check builds on the
 * switch state left by the one before it, so reordering the runs changes what each one sees. After
 * the runs the old values are written back and a last check confirms the put-back state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Whole-suite tests for the gate on the hooks, added for 1.126. The suite
    // reads the hooks off the patched methods themselves (GetPatchInfo) and checks
    // each feature's effect where it has one: the fishing rod's reel line in its
    // tooltip, the fishing fight's controls hook, and the charcoal kiln's fuel rule.
    //
    // It switches the shared config, so it puts everything back afterwards, and
    // skips over a server (where the settings belong to the server). Gate: 1126.
    internal static class PilotGateHooks1126
    {
        /// <summary>
        /// Key under which the suite is registered, and the first argument of every run, so all
        /// results group under it.
        /// </summary>
        const string S = "gatehooks1126";

        const string LoadKey = "Load only what you use";
        const string LeaveKey = "Leave switched off features unhooked";
        const string FishingKey = "Fishing minigame";
        const string KilnKey = "Kilns burn only wood";
        const string CompassKey = "Compass";
        const string OtherWood = "FineWood";
        /// <summary>
        /// Only these five keys are recorded before the runs and written back afterwards, so any
        /// other key a check flips must be added here.
        /// </summary>
        static readonly string[] Touched = { LoadKey, LeaveKey, FishingKey, KilnKey, CompassKey };

        static GameObject _kiln;
        /// <summary>
        /// Values recorded before the runs. Restored reads them after the finally block has already
        /// put the config back.
        /// </summary>
        static Dictionary<string, object> _was;

        internal static void Register()
        {
            // Assigning by key means a second Register call replaces the suite rather than adding
            // a duplicate.
            TestPilot.Suites[S] = Suite;
        }

        static ConfigDefinition Def(string key)
        {
            // Matches on the key name alone, across every section, and returns the first hit. A
            // name used in two sections would resolve to whichever the settings enumerate first.
            if (Plugin.Settings == null) return null;
            foreach (ConfigDefinition d in Plugin.Settings.Keys)
                if (d.Key == key) return d;
            return null;
        }

        static void Set(string key, bool on)
        {
            ConfigDefinition d = Def(key);
            // An unknown key is skipped silently, so a renamed setting makes a check test the
            // unchanged state rather than fail here.
            if (d != null) PilotKit.Cfg(d.Section, d.Key, on);
        }

        static object Get(string key)
        {
            ConfigDefinition d = Def(key);
            // Null stands for a key that is not in the settings. The put-back loop and Restored
            // both treat null as nothing to compare.
            return d == null ? null : PilotKit.CfgGet(d.Section, d.Key);
        }

        // How many of our patches declared in that type are on that method.
        static int OursOn(System.Reflection.MethodBase original, Type owner)
        {
            HarmonyLib.Patches pi = original == null ? null : Harmony.GetPatchInfo(original);
            if (pi == null) return 0;
            // Counts every patch kind and keeps only those under the "cysara" owner whose
            // patch method is declared in owner; a null method or missing patch info gives 0.
            return pi.Prefixes.Concat(pi.Postfixes).Concat(pi.Transpilers).Concat(pi.Finalizers)
                     .Count(p => p.owner == "cysara" && p.PatchMethod != null && p.PatchMethod.DeclaringType == owner);
        }

        /// <summary>
        /// Picks the six-parameter overload of GetTooltip by its parameter types. If no overload
        /// matches, this is null and OursOn reports 0 for it.
        /// </summary>
        static System.Reflection.MethodBase Tooltip =>
            AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });

        static System.Reflection.MethodBase Controls =>
            AccessTools.Method(typeof(Player), "SetControls");

        static System.Reflection.MethodBase Allowed =>
            AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) });

        // The reel line the rod's tooltip carries while its hook is in.
        static string ReelLine()
        {
            // Builds the expected line from the rod's line value at level 1, rounded to a whole
            // number, so it matches whatever the tooltip hook formats for a level 1 rod.
            return Loc.T("fish_rod_tip", 1, Mathf.RoundToInt(FishingRod.LineAt(1)));
        }

        static string RodTip()
        {
            // A fresh level 1 rod, the same level ReelLine assumes. Null when no item can be made,
            // and the tooltip checks then skip.
            ItemDrop.ItemData data = PilotKit.Make("FishingRod", 1);
            return data == null ? null : PilotKit.Tooltip(data);
        }

        // The charcoal kiln's Smelter, once Spawn has waited out the few frames the
        // prefab takes to come up.
        static Smelter Kiln()
        {
            // Null when Spawn gave nothing. Every caller copes with a null kiln.
            return _kiln == null ? null : _kiln.GetComponentInChildren<Smelter>();
        }

        // Whether the kiln takes fine wood at all; if it does not, there is nothing
        // of the wood switch in the game to test.
        static bool TakesFineWood(Smelter kiln)
        {
            // Casting m_from to UnityEngine.Object makes the null test use Unity's overloaded
            // comparison, so a destroyed item also counts as missing. The match is on the prefab's
            // game object name.
            return kiln != null && kiln.m_conversion != null
                && kiln.m_conversion.Any(v => v != null && (UnityEngine.Object)v.m_from != null
                       && v.m_from.gameObject.name == OtherWood);
        }

        static bool KilnAllows(Smelter kiln, string wood)
        {
            System.Reflection.MethodBase m = Allowed;
            // Calls IsItemAllowed through reflection, so the answer comes from the method together
            // with whatever patches are on it at that moment. A missing kiln or method gives
            // false.
            return kiln != null && m != null && (bool)m.Invoke(kiln, new object[] { wood });
        }

        static IEnumerator Suite(TestPilot t)
        {
            // On a client the settings here are the server's, so changing them would not take
            // effect locally.
            if (PilotKit.Remote)
            {
                yield return t.Run(S, "this suite switches server settings, so it runs in a local world", c => c.Skip("connected to a server, so the settings here are the server's"));
                yield break;
            }

            Dictionary<string, object> was = new Dictionary<string, object>();
            // Get returns null for a missing key, and that null is stored too. The finally block
            // then skips it instead of writing a value back.
            foreach (string key in Touched) was[key] = Get(key);
            _was = was;
            // Set down four units ahead of the player before the runs, so all checks share one
            // kiln.
            _kiln = PilotKit.Spawn("charcoal_kiln", PilotKit.Ahead(4f, 0f), 1);
            // Without these frames Kiln or TakesFineWood could read a component whose conversion
            // list is not filled in yet.
            yield return PilotKit.Frames(3); // a fresh prefab waits out Awake before some fields are in

            // The finally restores the kiln and config when the runs complete, and also if the
            // iterator is disposed partway through.
            try
            {
                // The runs depend on each other's switch settings: Off turns both gate switches
                // on, MasterOff relies on fishing staying off, and MasterOn relies on that too.
                yield return t.Run(S, "the list names real parts and switches, and the start was measured", List);
                yield return t.Run(S, "a feature switched off has none of its hooks in the game", Off);
                yield return t.Run(S, "switched on again, its hooks come back and it works", On);
                yield return t.Run(S, "with Leave switched off features unhooked off every part is hooked in, and a feature that is off still does nothing", MasterOff);
                yield return t.Run(S, "back on, parts of switched off features come out again and the kept ones stay", MasterOn);
                yield return t.Run(S, "with Load only what you use off nothing is left unhooked, whatever the second switch says", ParentOff);
            }
            finally
            {
                PilotKit.Remove(_kiln);
                _kiln = null;
                // Only boolean values are written back, and every key this suite touches is a
                // switch.
                foreach (KeyValuePair<string, object> kv in was)
                    if (kv.Value is bool) Set(kv.Key, (bool)kv.Value);
                // Settles once after every key is back, so the hooks match the restored settings
                // before Restored reads them.
                HookGate.Settle(true);
            }

            // Runs outside the try block so it sees the state after the put-back rather than the
            // last check's state.
            yield return t.Run(S, "put back: every part whose feature is on is hooked in", Restored);
        }

        static void List(TestPilot.Check c)
        {
            // Settles before reading the counters so the numbers reported below are not from a
            // half-finished pass.
            HookGate.Settle(false);
            c.Put("gated", HookGate.Count);
            c.Put("unknown", HookGate.Unknown);
            c.Put("gating_at_start", HookGate.GatedAtStart);
            c.Put("unhooking_now", HookGate.Unhooking);
            c.Put("hooked_at_start", HookGate.HookedAtStart);
            c.Put("waiting_at_start", HookGate.WaitingAtStart);
            // 1126: how long patching took
            c.Put("patch_ms", Math.Round(HookGate.PatchMs));
            c.Put("waiting_now", HookGate.Waiting);
            c.Put("legend_art_at_once", LegendArt.AtOnce);
            c.Put("memory_line", MemoryReport.Hooks);
            c.Put("loading", HookGate.Loading);
            // While a player is in the world, the gate must have left its loading phase.
            c.Expect(Player.m_localPlayer == null || !HookGate.Loading, "a player is in the world but Load only what you use still hooks in without its frame budget");
            c.Expect(HookGate.Count >= 150, "fewer than 150 parts on the list: " + HookGate.Count);
            c.Expect(HookGate.Unknown == 0, HookGate.Unknown + " part(s) on the list do not match CysaRa");
            // both switches are server settings
            c.Expect(ConfigSync.IsSynced("0 - Features/" + LoadKey), LoadKey + " is not a server setting");
            c.Expect(ConfigSync.IsSynced("0 - Features/" + LeaveKey), LeaveKey + " is not a server setting");
            // Parts may only have been waiting at the start if gating was active at the start.
            // Otherwise WaitingAtStart must be 0.
            c.Expect(HookGate.GatedAtStart || HookGate.WaitingAtStart == 0,
                     "parts waited at the start although " + LeaveKey + " was off");
            // the memory report must say how long hooking took
            c.Expect(MemoryReport.Hooks.Length > 0, "the memory report does not say how long hooking took");
            c.Expect(HookGate.HookedAtStart > 400, "fewer than 400 parts hooked in at the start: " + HookGate.HookedAtStart);
            // bodies collects faults in the list itself, meaning world hooks and keys that are not
            // boolean settings. nothing collects parts that should be in but are not.
            List<string> bodies = new List<string>(), nothing = new List<string>();
            foreach (Type t in HookGate.Types)
            {
                // world hooks do not belong on the list
                if (GameGuard.IsWorldHook(t)) bodies.Add(t.Name + " is a world hook");
                foreach (string key in HookGate.KeysOf(t))
                {
                    ConfigDefinition d = Def(key);
                    // A key that no setting matches counts as a fault in the same way as one whose
                    // setting is not a bool.
                    if (d == null || Plugin.Settings[d].SettingType != typeof(bool)) bodies.Add(t.Name + " names " + key);
                }
                // a part whose feature is on must be hooked in unless it broke
                if (HookGate.Wanted(t) && !HookGate.IsInstalled(t) && !HookGate.IsBroken(t)) nothing.Add(t.Name);
            }
            // 1126: which parts are still unhooked though their feature is on, by name
            c.Put("not_hooked_though_on", string.Join(", ", nothing.ToArray()));
            c.Expect(bodies.Count == 0, string.Join("; ", bodies.ToArray()));
            c.Expect(nothing.Count == 0, "parts whose feature is on are not hooked in: " + string.Join(", ", nothing.ToArray()));
        }

        static void Off(TestPilot.Check c)
        {
            // Both gate switches on means switched-off features should be left unhooked, which is
            // the state the rest of this check tests.
            Set(LoadKey, true);
            Set(LeaveKey, true);
            Set(FishingKey, false);
            Set(KilnKey, false);
            HookGate.Settle(true);
            Smelter kiln = Kiln();
            string tip = RodTip();
            c.Put("unhooking", HookGate.Unhooking);
            c.Put("fishing_fight_hooks", HookGate.HooksOf(typeof(FishingFight)));
            c.Put("fishing_rod_hooks", HookGate.HooksOf(typeof(FishingRod)));
            c.Put("kiln_hooks", HookGate.HooksOf(typeof(KilnWood)));
            c.Put("waiting", HookGate.Waiting);
            // Unhooking reports that the gate is actively leaving parts out. It should hold once
            // both switches are on.
            c.Expect(HookGate.Unhooking, LoadKey + " and " + LeaveKey + " are both on but nothing is left unhooked");
            // with its switch off, none of a feature's hooks may be in the game
            c.Expect(!HookGate.IsInstalled(typeof(FishingFight)) && HookGate.HooksOf(typeof(FishingFight)) == 0, FishingKey + " is off but its fight hooks are in");
            c.Expect(!HookGate.IsInstalled(typeof(FishingRod)) && HookGate.HooksOf(typeof(FishingRod)) == 0, FishingKey + " is off but its rod hook is in");
            c.Expect(!HookGate.IsInstalled(typeof(KilnWood)) && HookGate.HooksOf(typeof(KilnWood)) == 0, KilnKey + " is off but its hooks are in");
            // Reads Harmony's own record of the patched methods, so a part the gate believes is
            // out but that still has patches there is caught.
            c.Expect(OursOn(Tooltip, typeof(FishingRod)) == 0, "the item tooltip still carries the fishing rod hook");
            c.Expect(OursOn(Controls, typeof(FishingFight)) == 0, "Player.SetControls still carries the fishing fight hook");
            c.Expect(OursOn(Allowed, typeof(KilnWood)) == 0, "Smelter.IsItemAllowed still carries the kiln hook");
            if (tip != null) c.Expect(!tip.Contains(ReelLine()), "the rod tooltip shows the reel line with fishing off");
            else c.Skip("no fishing rod item to read");
            // When the kiln's conversion list has no fine wood, the base game never accepts it, so
            // allowing it proves nothing about the hook.
            if (TakesFineWood(kiln))
            {
                // with the hook out, the kiln's own rule takes fine wood again
                c.Expect(KilnAllows(kiln, OtherWood), "the kiln refuses fine wood with the switch off");
            }
            else c.Skip(kiln == null
                ? "no charcoal kiln could be set down to try"
                : "the charcoal kiln takes no fine wood in this game version");
        }

        static void On(TestPilot.Check c)
        {
            // LoadKey and LeaveKey stay on from Off, so only the feature switches decide whether
            // these parts go back in.
            Set(FishingKey, true);
            Set(KilnKey, true);
            HookGate.Settle(true);
            Smelter kiln = Kiln();
            string tip = RodTip();
            c.Put("fishing_fight_hooks", HookGate.HooksOf(typeof(FishingFight)));
            c.Put("fishing_rod_hooks", HookGate.HooksOf(typeof(FishingRod)));
            c.Put("kiln_hooks", HookGate.HooksOf(typeof(KilnWood)));
            c.Expect(HookGate.IsInstalled(typeof(FishingFight)) && HookGate.HooksOf(typeof(FishingFight)) > 0, FishingKey + " is on but its fight hooks are missing");
            c.Expect(HookGate.IsInstalled(typeof(FishingRod)) && OursOn(Tooltip, typeof(FishingRod)) > 0, FishingKey + " is on but the tooltip has no rod hook");
            c.Expect(OursOn(Controls, typeof(FishingFight)) > 0, "Player.SetControls has no fishing fight hook with fishing on");
            c.Expect(HookGate.IsInstalled(typeof(KilnWood)) && OursOn(Allowed, typeof(KilnWood)) > 0, KilnKey + " is on but Smelter.IsItemAllowed has no kiln hook");
            if (tip != null) c.Expect(tip.Contains(ReelLine()), "the rod tooltip has no reel line with fishing back on");
            else c.Skip("no fishing rod item to read");
            // Plain wood must still pass with the hook in. No skip is recorded when the kiln is
            // missing.
            if (kiln != null) c.Expect(KilnAllows(kiln, "Wood"), "the kiln refuses plain wood with the switch on");
            // With the hook in, the fine wood that Off saw accepted must now be refused.
            if (TakesFineWood(kiln)) c.Expect(!KilnAllows(kiln, OtherWood), "the kiln still takes fine wood with the switch back on");
        }

        static void MasterOff(TestPilot.Check c)
        {
            Set(FishingKey, false);
            // Fishing is off while everything gets hooked, which tests that a feature that is
            // hooked in but switched off still changes nothing.
            Set(LeaveKey, false);
            HookGate.Settle(true);
            // Broken parts are left out of the list because they cannot go in whatever the
            // switches say.
            List<string> out1 = HookGate.Types.Where(x => !HookGate.IsInstalled(x) && !HookGate.IsBroken(x)).Select(x => x.Name).ToList();
            string tip = RodTip();
            c.Put("waiting", HookGate.Waiting);
            c.Put("broken", HookGate.Types.Count(HookGate.IsBroken));
            c.Put("hooked_later", HookGate.HookedLater);
            c.Put("unhooking", HookGate.Unhooking);
            c.Expect(HookGate.On && !HookGate.Unhooking, LeaveKey + " is off but parts are still left unhooked");
            c.Expect(out1.Count == 0, "parts still out with " + LeaveKey + " off: " + string.Join(", ", out1.ToArray()));
            c.Expect(HookGate.IsInstalled(typeof(FishingRod)) && OursOn(Tooltip, typeof(FishingRod)) > 0, "the rod hook is not in although every part should be");
            // Unlike On, the reel line must be absent here even though the rod hook is in. No skip
            // is recorded when there is no tooltip.
            if (tip != null) c.Expect(!tip.Contains(ReelLine()), "the rod tooltip shows the reel line while fishing is off");
        }

        static void MasterOn(TestPilot.Check c)
        {
            // The compass switch goes off just before unhooking resumes, so the compass's sticky
            // behaviour is tested in the same pass.
            Set(CompassKey, false);
            Set(LeaveKey, true);
            HookGate.Settle(true);
            // need holds sticky parts that were taken out. stray holds non-sticky parts whose
            // feature is off but that are still in. Both must stay empty.
            List<string> need = HookGate.Types.Where(x => HookGate.IsSticky(x) && !HookGate.IsInstalled(x) && !HookGate.IsBroken(x)).Select(x => x.Name).ToList();
            List<string> stray = HookGate.Types.Where(x => !HookGate.IsSticky(x) && !HookGate.Wanted(x) && HookGate.IsInstalled(x)).Select(x => x.Name).ToList();
            c.Put("waiting", HookGate.Waiting);
            c.Put("taken_out_later", HookGate.TakenOutLater);
            // with fishing off the rod and fight hooks come out again
            c.Expect(!HookGate.IsInstalled(typeof(FishingRod)) && HookGate.HooksOf(typeof(FishingRod)) == 0, "the rod hook stayed in with fishing off");
            // Fishing is still off from MasterOff, so unhooking must take these hooks back out.
            c.Expect(!HookGate.IsInstalled(typeof(FishingFight)) && OursOn(Controls, typeof(FishingFight)) == 0, "the fishing fight hooks stayed in with fishing off");
            // 1126: sticky - once hooked it stays, so the compass can put its bar away
            c.Expect(HookGate.IsSticky(typeof(Compass)) && HookGate.IsInstalled(typeof(Compass)) && HookGate.HooksOf(typeof(Compass)) > 0,
                     "the compass is kept once hooked in, so it can put its bar away, but it was taken out");
            c.Expect(need.Count == 0, "kept parts were taken out: " + string.Join(", ", need.ToArray()));
            c.Expect(stray.Count == 0, "parts of switched off features stayed in: " + string.Join(", ", stray.ToArray()));
        }

        static void ParentOff(TestPilot.Check c)
        {
            // LeaveKey goes on before LoadKey goes off, so this shows that LoadKey alone decides,
            // whatever LeaveKey says.
            Set(LeaveKey, true);
            Set(LoadKey, false);
            HookGate.Settle(true);
            // The same condition as in MasterOff: every part that is not broken must be in.
            List<string> out1 = HookGate.Types.Where(x => !HookGate.IsInstalled(x) && !HookGate.IsBroken(x)).Select(x => x.Name).ToList();
            c.Put("unhooking", HookGate.Unhooking);
            c.Put("waiting", HookGate.Waiting);
            c.Expect(!HookGate.Unhooking, LoadKey + " is off but parts are still left unhooked");
            c.Expect(out1.Count == 0, "parts still out with " + LoadKey + " off: " + string.Join(", ", out1.ToArray()));
            c.Expect(HookGate.IsInstalled(typeof(FishingRod)) && OursOn(Tooltip, typeof(FishingRod)) > 0, "the rod hook is not in although every part should be");
        }

        static void Restored(TestPilot.Check c)
        {
            foreach (string key in new[] { LoadKey, LeaveKey })
            {
                object was, now;
                // now serves first as the out target of the lookup and is then reassigned. was
                // stays null when nothing was recorded, and the comparison below then passes.
                was = _was != null && _was.TryGetValue(key, out now) ? now : null;
                now = Get(key);
                // The recorded key becomes lowercase with underscores, so "Load only what you use"
                // is stored as "load_only_what_you_use".
                c.Put(key.Replace(' ', '_').ToLowerInvariant(), now);
                c.Expect(was == null || Equals(was, now), key + " is not back as it was before the suite: " + now + " instead of " + was);
            }
            // every part whose own feature is on is back in the game
            List<string> out1 = HookGate.Types.Where(x => HookGate.Wanted(x) && !HookGate.IsInstalled(x) && !HookGate.IsBroken(x))
                                          .Select(x => x.Name).ToList();
            c.Put("master", HookGate.On);
            c.Put("unhooking", HookGate.Unhooking);
            c.Put("fishing", Fishing.On);
            c.Put("kiln", KilnWood.On);
            c.Put("waiting", HookGate.Waiting);
            c.Expect(out1.Count == 0, "parts whose feature is on are not hooked in after the suite: " + string.Join(", ", out1.ToArray()));
            // Each line holds only when its feature switch is on.
            c.Expect(!Fishing.On || HookGate.IsInstalled(typeof(FishingRod)), "fishing is on but its rod hook is out");
            c.Expect(!KilnWood.On || HookGate.IsInstalled(typeof(KilnWood)), "the kiln switch is on but its hooks are out");
        }
    }
}
