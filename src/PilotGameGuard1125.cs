/*
 * Registers a test pilot suite that checks the game-version guard on CysaRa's world hooks by
 * counting Harmony patches owned by "cysara" before and after the guard acts. Suite runs the
 * checks in a fixed order over shared static state: Tested records the baseline world hook count
 * in _before, and Untested fakes an untested build through GameGuard.TestedOverride and compares
 * counts and the top left messages captured by Heard. Allowed and Again then flip the config
 * switch on that faked build. A finally block puts back the override, the config and the guard
 * before Restored compares against _before.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    // The gameguard pilot pass. On a Valheim CysaRa was not tested on, the
    // guard holds the world hooks (among them HearthSave, StabilitySpawnerLinks and
    // NetworkPacing) and leaves the rest of the mod untouched.
    [HarmonyPatch]
    internal static class PilotGameGuard1125
    {
        /// <summary>
        /// Key of the suite in TestPilot.Suites and the first argument of every t.Run call.
        /// </summary>
        private const string S = "gameguard1125";
        private const string World = "6 - World";
        private const string FakeBuild = "0.0.1"; // a version CysaRa has never been tested on

        /// <summary>
        /// Filled by Heard only while _listen is true; Untested clears it and then starts
        /// listening.
        /// </summary>
        private static readonly List<string> TopLeft = new List<string>();
        private static bool _listen;
        /// <summary>
        /// Set only by Tested on a tested build, so it stays 0 on an untested one; later checks
        /// read 0 as no baseline and skip their exact count comparisons.
        /// </summary>
        private static int _before;

        internal static void Register()
        {
            // Assigning by key replaces any suite already under S, so a second Register leaves one
            // entry.
            TestPilot.Suites[S] = Suite;
        }

        // Top left messages shown to the local player, gathered while listening.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static void Heard(Player __instance, MessageHud.MessageType type, string msg)
        {
            // The prefix returns void, so Player.Message still runs; only top left messages to the
            // local player are kept.
            if (_listen && type == MessageHud.MessageType.TopLeft && __instance == Player.m_localPlayer && msg != null)
            {
                TopLeft.Add(msg);
            }
        }

        /// <summary>
        /// Every CysaRa patch of any kind whose method is declared in a world hook type. The
        /// patched method list is copied with ToList first, so the loop reads a fixed set.
        /// </summary>
        private static List<HarmonyLib.Patch> HookPatches()
        {
            var held = new List<HarmonyLib.Patch>();
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null)
                {
                    continue;
                }
                // All four patch kinds are counted together, so one hook type with a prefix and a
                // postfix on the same method adds two.
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    // "cysara" must match the Harmony id the mod patches with, or every count
                    // here is 0.
                    if (p.owner == "cysara" && p.PatchMethod != null && GameGuard.IsWorldHook(p.PatchMethod.DeclaringType))
                    {
                        held.Add(p);
                    }
                }
            }
            return held;
        }

        // The CysaRa patches on one target.
        private static int OursOn(System.Type type, string method)
        {
            // A method that cannot be found gives a null target and a count of 0, the same as an
            // unpatched one.
            var target = AccessTools.Method(type, method);
            var info = target == null ? null : Harmony.GetPatchInfo(target);
            if (info == null)
            {
                return 0;
            }
            // Counts every CysaRa patch on the target, not only world hooks, so 0 means no part of
            // the mod patches it.
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Count(p => p.owner == "cysara");
        }

        // Every CysaRa patch in the game's code, every part of CysaRa alike.
        private static int AllOurs()
        {
            int n = 0;
            // The same walk as HookPatches without the world hook filter; the drop between two
            // calls is how many patches came off.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info != null)
                {
                    n += info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                        .Count(p => p.owner == "cysara");
                }
            }
            return n;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Saved so the finally block can put the setting back; if it comes back null, the
            // setting keeps whatever value the last check gave it.
            var allowWas = PilotKit.CfgGet(World, "Run world hooks on untested game versions");
            try
            {
                // Order matters: Tested sets _before, and Allowed and Again depend on the faked
                // build that Untested leaves in TestedOverride.
                yield return t.Run(S, "on the Valheim this CysaRa was tested on, every world hook is on", Tested);
                yield return t.Run(S, "a faked untested build takes the world hooks off and leaves the rest of the mod alone", c => Untested(c), 30f);
                yield return t.Run(S, "Run world hooks on untested game versions on brings them back on the untested build", Allowed);
                yield return t.Run(S, "switched off again, the untested build holds them once more", Again);
            }
            finally
            {
                // In an iterator this block runs when the try finishes or when the enumerator is
                // disposed early, so a stopped suite still clears the override.
                _listen = false;
                GameGuard.TestedOverride = null;
                if (allowWas != null)
                {
                    PilotKit.Cfg(World, "Run world hooks on untested game versions", allowWas);
                }
                // Apply runs after the override and the config are back, so the guard is judged
                // again against the real running build.
                GameGuard.Apply();
                GameGuard.ResetForTest();
            }
            // Outside the try, so it sees the state the finally block restored.
            yield return t.Run(S, "put back: the tested build with every world hook on again", Restored);
        }

        // ---- the tested build: every world hook stays on, untouched ----

        private static void Tested(TestPilot.Check c)
        {
            // Clears any override left from an earlier run, so Apply judges the real build.
            GameGuard.TestedOverride = null;
            GameGuard.Apply();
            c.Put("running", GameGuard.Running);
            c.Put("tested", string.Join(",", GameGuard.Tested));
            c.Put("untested", GameGuard.Untested);
            // On a real untested build the guard already holds, so no baseline is taken and
            // _before stays 0.
            if (GameGuard.Untested)
            {
                c.Skip("this Valheim is " + GameGuard.Running + ", not the " +
                    string.Join(", ", GameGuard.Tested) + " CysaRa was tested on, so the guard holds from the start; the faked checks below still run");
                return;
            }
            _before = HookPatches().Count;
            c.Put("world_patches", _before);
            c.Put("save_world", OursOn(typeof(ZNet), "SaveWorld"));
            c.Expect(!GameGuard.Holding, "the guard holds world hooks on the tested build");
            // Needs at least one patch per world hook part: 3 parts carrying 5 patches passes, 3
            // parts carrying 2 fails.
            c.Expect(_before >= GameGuard.WorldHooks.Length, "fewer world hook patches than world hook parts: " + _before);
            c.Expect(OursOn(typeof(ZNet), "SaveWorld") > 0 && OursOn(typeof(ZDOMan), "Load") > 0,
                "ZNet.SaveWorld or ZDOMan.Load carries no CysaRa patch on the tested build");
        }

        // ---- the untested build: the guard takes them off, the rest stays ----

        private static IEnumerator Untested(TestPilot.Check c)
        {
            // Counted before the guard acts, while the config still has its earlier value.
            int everything = AllOurs();
            // The switch goes off before Apply, so the faked untested build makes the guard hold.
            PilotKit.Cfg(World, "Run world hooks on untested game versions", false);
            TopLeft.Clear();   // what is above this was on the tested build
            // Listening starts before Apply so a note shown during Apply is caught.
            _listen = true;
            GameGuard.ResetForTest();
            GameGuard.TestedOverride = FakeBuild;
            GameGuard.Apply();

            // Only messages that arrive within this half second land in TopLeft.
            yield return new WaitForSeconds(0.5f);
            _listen = false;

            int heldAfter = HookPatches().Count;
            // ours should equal everything minus _before: 40 patches in all with 6 world hook
            // patches must leave 34; with _before at 0 only ours > 0 is checked.
            int ours = AllOurs();
            // An ordinal sort keeps the held list in the same order from run to run.
            var heldNow = GameGuard.HeldTypes.Select(x => x.Name).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
            c.Put("tested_faked", FakeBuild);
            c.Put("held", string.Join(",", heldNow));
            c.Put("world_patches_left", heldAfter);
            c.Put("all_ours_before", everything);
            c.Put("all_ours_after", ours);
            // Read here and again after WorldPatches.Apply, so any change made by that call shows
            // between the two values.
            c.Put("save_interval", Game.m_saveInterval);
            c.Put("note", TopLeft.LastOrDefault() ?? "");

            c.Expect(GameGuard.Untested && GameGuard.Holding, "the faked build does not count as untested, or the guard does not hold");
            c.Expect(heldAfter == 0, heldAfter + " world hook patch(es) still on");
            c.Expect(OursOn(typeof(ZNet), "SaveWorld") == 0, "ZNet.SaveWorld still carries a CysaRa patch");
            c.Expect(OursOn(typeof(ZDOMan), "Load") == 0, "ZDOMan.Load still carries a CysaRa patch");
            c.Expect(OursOn(typeof(ZDOExtraData), "PrepareSave") == 0, "ZDOExtraData.PrepareSave still carries a CysaRa patch");
            c.Expect(heldNow.Contains("HearthSave") && heldNow.Contains("StabilitySpawnerLinks") && heldNow.Contains("NetworkPacing"),
                "HearthSave, StabilitySpawnerLinks or NetworkPacing is not held: " + string.Join(", ", heldNow));

            // The rest of the mod, untouched: every other part is still patched in,
            // Player.OnSpawned included.
            c.Expect(ours > 0 && (_before == 0 || ours == everything - _before),
                "the rest of the mod lost patches too: " + ours + " left of " + everything +
                " with " + _before + " world hooks");
            c.Expect(OursOn(typeof(Player), "OnSpawned") > 0, "Player.OnSpawned lost its CysaRa patches, so the rest of the mod is not untouched");

            WorldPatches.Apply();
            c.Put("save_interval_after", Game.m_saveInterval);

            if (PilotKit.Me != null)
            {
                // Exactly one message must have arrived and it must equal GameGuard.Note(); a
                // second message in the window fails this.
                c.Expect(TopLeft.Count == 1 && TopLeft[0] == GameGuard.Note(),
                    "the top left note did not show once: " + string.Join(" | ", TopLeft));
                // The Count check guards the TopLeft[0] index when nothing was heard.
                c.Expect(TopLeft.Count > 0 && GameGuard.Running.Length > 0 && TopLeft[0].Contains(GameGuard.Running),
                    "the note does not name this Valheim");
            }
            else
            {
                c.Skip("no local player to show the note to");
            }
        }

        // ---- the same, with the config switch on: the guard lets go ----

        private static void Allowed(TestPilot.Check c)
        {
            // TestedOverride still holds FakeBuild from Untested, so the build still counts as
            // untested; turning the setting on and applying again should release the hooks.
            PilotKit.Cfg(World, "Run world hooks on untested game versions", true);
            GameGuard.Apply();
            int now = HookPatches().Count;
            c.Put("world_patches", now);
            c.Expect(GameGuard.Untested, "the faked build stopped counting as untested");
            c.Expect(!GameGuard.Holding, "the guard still holds with the setting on");
            // With no baseline, any world hook patch back passes; with one, the count must match
            // it exactly.
            c.Expect(now > 0 && (_before == 0 || now == _before),
                "world hook patches back: " + now + " of " + _before);
            c.Expect(OursOn(typeof(ZNet), "SaveWorld") > 0, "ZNet.SaveWorld did not get its CysaRa patches back");
        }

        private static void Again(TestPilot.Check c)
        {
            // Same faked build with the setting off again, so Apply should take every world hook
            // off once more.
            PilotKit.Cfg(World, "Run world hooks on untested game versions", false);
            GameGuard.Apply();
            int now = HookPatches().Count;
            c.Put("world_patches_left", now);
            c.Expect(GameGuard.Holding && now == 0, "the guard did not hold again: " + now + " left");
        }

        // ---- the tested build once more: as it was before the suite ----

        private static void Restored(TestPilot.Check c)
        {
            // Runs after the finally block, with the override cleared and the config put back.
            int now = HookPatches().Count;
            c.Put("world_patches", now);
            c.Put("holding", GameGuard.Holding);
            // On a real untested build the guard is meant to hold, so there is nothing to compare.
            if (GameGuard.Untested)
            {
                c.Skip("this Valheim is untested, so the guard holds as it should");
                return;
            }
            c.Expect(!GameGuard.Holding, "the guard still holds after the suite");
            c.Expect(now == _before, "world hook patches after the suite: " + now + ", before: " + _before);
        }
    }
}
