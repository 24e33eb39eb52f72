using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // Patch 1.20.1. Two heavy things, checked.
    //
    // CysaRa hooks its game methods in a batch at the start. HookBatch
    // gathers every class build. The answer must not change: each method must
    // end up hooked the way the old way left it, and a part that fails is left
    // out the same way.
    //
    // Because every legendary is always known, their homes are worked out as
    // the world loads rather than on first use. Homes is spread over several
    // frames. A frame is the thing that matters, not the total.
    //
    // Each heavy host tick is asked for its next turn, so whatever still needs
    // doing waits its turn and a tick that comes back early waits a frame
    // rather than lengthening that frame.
    internal static class PilotHeavy1201
    {
        /// <summary>
        /// Suite key, also passed as the first argument to every t.Run so each check is filed under
        /// this suite.
        /// </summary>
        const string S = "heavy1201";

        internal static void Register()
        {
            TestPilot.Suites[S] = Run;
        }

        static IEnumerator Run(TestPilot t)
        {
            // The block body keeps Hooks as a plain statement; it returns nothing to wait on, so
            // this check finishes in the same frame.
            yield return t.Run(S, "hooks are built once per game method", c => {
                Hooks(c);
            });
            // The last argument is taken here as the most seconds the check may run before it is
            // given up; Homes may wait up to 20 s itself, so 60 leaves room.
            yield return t.Run(S, "legendary homes are worked out as the world loads", c => Homes(c), 60f);
            yield return t.Run(S, "heavy host ticks take turns", c => Turns(t, c), 90f);
            yield return t.Run(S, "hand ticks rest while no legendary is in hand", c => Hands(c), 60f);
            yield return t.Run(S, "frames standing still", c => Standing(t, c), 60f);
        }

        static void Hooks(TestPilot.Check c)
        {
            c.Put("batched", HookBatch.Used);
            c.Put("why_not", HookBatch.Why);
            c.Put("class_builds_gathered", HookBatch.Deferred);
            c.Put("methods_built_once", HookBatch.Methods);
            c.Put("builds", HookBatch.Built);
            c.Put("built_again", HookBatch.Again);
            c.Put("parts_left_out", HookBatch.Broken);
            c.Put("read_ms", Math.Round(HookBatch.GatherMs));
            c.Put("build_ms", Math.Round(HookBatch.BuildMs));
            c.Put("hook_ms", Math.Round(HookGate.PatchMs));
            c.Put("start_phases", StartupClock.Line());

            // mine counts methods patched under the plugin's own owner id; old counts any left
            // under the batch's id, which must be zero once the batch has handed over.
            int mine = 0;
            int old = 0;
            // ToList takes a snapshot so the patch set is read from a fixed list while each
            // method's info is looked up.
            foreach (MethodBase o in Harmony.GetAllPatchedMethods().ToList()) {
                HarmonyLib.Patches p = Harmony.GetPatchInfo(o);
                // A method can show as patched yet have no info; it is skipped rather than
                // counted.
                if (p == null) continue;
                if (p.Owners.Contains("cysara")) mine++;
                if (p.Owners.Contains("cysara.hookbatch")) old++;
            }
            c.Put("methods_patched_now", mine);
            c.Put("patch_failures", Plugin.PatchFailures.Count);

            c.Expect(HookBatch.Used, "CysaRa hooked each game method once at the start");
            c.Expect(HookBatch.Broken == 0, "no part was left out while building");
            c.Expect(Plugin.PatchFailures.Count == 0, "no part failed to hook");
            c.Expect(old == 0, "nothing stays hooked into Harmony itself");
            // Gathered class builds must outnumber the methods built, e.g. 40 builds folding into
            // 25 methods; equal counts would mean nothing was shared.
            c.Expect(HookBatch.Deferred > HookBatch.Methods,
                "fewer builds than the one by one way");
            // At least, not equal: other parts of the plugin may patch methods outside the batch.
            c.Expect(mine >= HookBatch.Methods,
                "every built method is still patched");
        }

        // Always known, so one walk, not one for the whole career.
        static IEnumerator Homes(TestPilot.Check c)
        {
            if (!SupporterLegendaries.Loot) { c.Skip("supporter legendaries are not in the loot"); yield break; }
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { c.Skip("only the host works out homes"); yield break; }

            // Homes are worked out a little at a time now, so the test has to
            // wait for them rather than read them after a fixed wait.
            float until = Time.time + 20f;
            while (!LegendRumours.AllDecided && Time.time < until) yield return null;

            int total = 0;
            int decided = 0;
            foreach (Legend l in SupporterLegendaries.All) {
                // Entries with no id are not counted toward total, so they cannot fail the
                // every-home check.
                if (l == null || string.IsNullOrEmpty(l.Id)) continue;
                total++;
                if (LegendRumours.Decided(l)) decided++;
            }
            c.Put("legendaries", total);
            c.Put("decided", decided);
            c.Expect(LegendRumours.AllDecided, "homes were worked out in one go");
            c.Expect(decided == total, "every legendary has its home decided");

            Stopwatch sw = Stopwatch.StartNew();
            // Clearing the private due time forces Tick to do its work now; otherwise it could
            // return at once and the timing would mean nothing.
            Traverse.Create(typeof(LegendRumours)).Field("_next").SetValue(0f);
            LegendRumours.Tick();
            sw.Stop();
            // Stopwatch ticks to milliseconds: 30000 ticks at a frequency of 10,000,000 is 3.00
            // ms.
            double ms = sw.ElapsedTicks * 1000d / Stopwatch.Frequency;
            c.Put("rumour_tick_ms", ms.ToString("0.00", CultureInfo.InvariantCulture));
            c.Expect(ms < 3, "a rumour tick stays under 3 ms once homes are known");

            Player p = Player.m_localPlayer;
            // Settled means the player has stood still for at least 12 s since the recorded start.
            c.Put("standing_settled", (p != null && Time.time >= Traverse.Create(typeof(LegendRumours)).Field("_standingSince").GetValue<float>() + 12f).ToString());

            // Both due times are cleared so the server and client halves both run inside the timed
            // call.
            c.Put("caches_tick_ms", Timed(() => { Traverse.Create(typeof(LegendCaches)).Field("_nextServer").SetValue(0f); Traverse.Create(typeof(LegendCaches)).Field("_nextClient").SetValue(0f); LegendCaches.Tick(); }));

            var refresh = AccessTools.Method(typeof(LegendRumours), "Refresh");
            // Refresh is private and looked up by name; if it is not found the null-conditional
            // call does nothing and the time is near zero.
            c.Put("refresh_ms", Timed(() => refresh?.Invoke(null, null)));
            c.Put("rumour_tick_again_ms", Timed(() => { Traverse.Create(typeof(LegendRumours)).Field("_next").SetValue(0f); LegendRumours.Tick(); }));
        }

        static string Timed(Action work)
        {
            Stopwatch sw = Stopwatch.StartNew();
            work();
            sw.Stop();
            return (sw.ElapsedTicks * 1000d / Stopwatch.Frequency).ToString("0.00", CultureInfo.InvariantCulture);
        }

        static IEnumerator Turns(TestPilot t, TestPilot.Check c)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) {
                c.Skip("host ticks only run on the host");
                yield break;
            }
            // The wait lets start-up turns finish so the counters below measure only the ticks
            // forced next.
            yield return new WaitForSeconds(6f);
            int given0 = HeavyTurn.Given;
            int waited0 = HeavyTurn.Waited;

            // The guild, the table and the trees are asked now with the due
            // times cleared rather than waiting for their own turn.
            t.StartMeasure();
            // Every due time is cleared in the same frame so the ticks fall due together and must
            // queue for turns.
            Traverse.Create(typeof(Guilds)).Field("_sendAt").SetValue(0f);
            Traverse.Create(typeof(Leaderboard)).Field("_nextTick").SetValue(0f);
            Traverse.Create(typeof(UpgradeTree)).Field("_askAt").SetValue(0f);
            Traverse.Create(typeof(GreatTree)).Field("_askAt").SetValue(0f);

            // The repair pass is asked now too, with its due time cleared.
            Traverse.Create(typeof(WorldRecovery)).Field("_nextVisit").SetValue(0f);

            // 15 s lets the queued ticks take their turns one frame after another before the
            // counters are read.
            yield return new WaitForSeconds(15f);
            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            int given1 = HeavyTurn.Given;
            int waited1 = HeavyTurn.Waited;

            c.Put("turns_given", given1 - given0);
            c.Put("turns_waited", waited1 - waited0);
            // Counts are deltas from the readings before the forcing, so earlier turns do not
            // count.
            c.Expect(given1 - given0 >= 2, "heavy ticks still ran");
            // At least one wait proves ticks due in the same frame were spread out rather than all
            // run in one frame.
            c.Expect(waited1 - waited0 >= 1, "ticks that fell due together waited a frame");
        }

        // A legendary in the hand is where lag is felt, so its tick runs every
        // frame. With nothing in hand the tick rests rather than spending a
        // frame every frame on a loop that ends at once.
        static IEnumerator Hands(TestPilot.Check c)
        {
            Player me = Player.m_localPlayer;
            ItemDrop.ItemData cw = me != null ? me.GetCurrentWeapon() : null;
            // The hand is read once at the start; swapping weapons during the 120 frames would
            // break the expectation.
            bool legendary = cw != null && SupporterLegendaries.Of(cw) != null;
            c.Put("legendary_in_hand", legendary);

            long before = LegendCharge.IdleFrames;
            int frames = 0;
            while (frames < 120) {
                frames++;
                yield return null;
            }
            long idle = LegendCharge.IdleFrames - before;

            c.Put("frames", frames);
            c.Put("frames_rested", idle);
            if (legendary) c.Expect(idle == 0, "hand ticks run every frame while a legendary is in hand");
            else c.Expect(idle >= frames - 2, "hand ticks rest while no legendary is in hand");
        }

        static IEnumerator Standing(TestPilot t, TestPilot.Check c)
        {
            t.StartMeasure();
            // No due times are touched here, so this records frame cost and turn totals of the
            // game left running on its own.
            yield return new WaitForSeconds(15f);
            foreach (var kv in t.StopMeasure()) c.Put(kv.Key, kv.Value);
            // These are running totals since start, unlike the deltas in Turns.
            c.Put("turns_given", HeavyTurn.Given);
            c.Put("turns_waited", HeavyTurn.Waited);
        }
    }
}
