/*
 * Runs a server test suite against one tamed whelp, faking time away and checking how the whelp
 * catches up on growth. Suite saves four feature settings and runs the steps in order. Ready
 * spawns, tames and feeds the whelp, and every later step reads it through the shared _whelp field
 * and the Zdo, Tame, Body and Growth accessors, so those steps stop early if it is gone. Gone and
 * Fasted fake an absence by writing the last-seen and last-feeding stamps back in world-clock
 * ticks; the step then waits for the growth code to catch up and reads the grown value back. At
 * the end Suite writes back the saved settings and turns the away growth setting off.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Server test for whelps growing while you are away.
    /// It fakes the world clock back and then plays the whole catch up. The
    /// setting off changes nothing, the catch up counts the fed gap and not
    /// the wall gap, and a long gap moves at most one stage, also with Dragon
    /// raising on. Tames live on while you are away is not needed, and the
    /// settings are restored afterwards.
    /// </summary>
    internal static class PilotWhelpAway1121
    {
        /// <summary>
        /// Key under which the suite is registered in TestPilot.Suites, also passed as the group
        /// name to every Run.
        /// </summary>
        private const string S = "whelpaway1121";
        /// <summary>
        /// Faked absence in seconds for OffNothing and FedOnly; both skip unless Room leaves at
        /// least Gap + 100 seconds.
        /// </summary>
        private const float Gap = 1200f;
        /// <summary>
        /// The last meal starts this many seconds before the gap opens, so a meal longer than 100 s
        /// covers only part of the gap.
        /// </summary>
        private const float MealBefore = 100f;
        /// <summary>
        /// Stable hash of the stamp key read in Clean; a nonzero value on the whelp would mean that
        /// key was written to it.
        /// </summary>
        private static readonly int TamesAwaySeen = "MP_TameSeen".GetStableHashCode();
        private static GameObject _whelp;
        /// <summary>
        /// A value of -1 means not captured yet; Restore writes back only values above zero.
        /// </summary>
        private static float _fedDuration = -1f;
        /// <summary>
        /// Settings as they were before the suite, written back by Suite at the end.
        /// </summary>
        private static bool _wild, _babies, _raise, _tamesAway;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            _wild = WildDragons.On;
            _babies = WildDragonBabies.On;
            // A null Enabled entry counts as off.
            _raise = DragonRaise.Enabled != null && DragonRaise.Enabled.Value;
            _tamesAway = TamesAway.Enabled != null && TamesAway.Enabled.Value;
            yield return t.Run(S, "open land first", c => PilotDev5.OnLand(c), 150f);
            yield return t.Run(S, "the rules: fed time only, one stage at most", c => Rules(c));
            // Ready has to run before the steps below, because each of them works on the whelp it
            // leaves in _whelp.
            yield return t.Run(S, "a tame whelp with Tames live on while you are away off", c => Ready(c), 90f);
            yield return t.Run(S, "with the setting off an unloaded gap changes nothing", c => OffNothing(c), 60f);
            yield return t.Run(S, "a gap catches up only for the time its last meal lasted", c => FedOnly(c), 60f);
            yield return t.Run(S, "a long gap never skips more than one stage", c => OneStage(c), 60f);
            yield return t.Run(S, "with Dragon raising on a long gap still moves one stage at most", c => RaiseOneStage(c), 90f);
            yield return t.Run(S, "it needs no Tames live on and never tames or breeds", c => Clean(c));
            // Restore runs before the whelp is removed, because it reaches the Tameable through
            // _whelp.
            Restore();
            if (_whelp != null) PilotKit.Remove(_whelp);
            _whelp = null;
            // Unlike the others, this setting is not saved and is always set off here; each lambda
            // compares the live value with the wanted one.
            yield return PilotKit.ServerCfg("6 - World", "Whelps grow while you are away", false, () => !WhelpsAway.On);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", _raise, () =>
                DragonRaise.Enabled == null || DragonRaise.Enabled.Value == _raise);
            yield return PilotKit.ServerCfg("6 - World", "Tames live on while you are away", _tamesAway, () =>
                TamesAway.Enabled == null || TamesAway.Enabled.Value == _tamesAway);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", _babies, () => WildDragonBabies.On == _babies);
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", _wild, () => WildDragons.On == _wild);
        }

        /// <summary>
        /// Converts seconds to ticks at 10,000,000 per second, so Sec(1200) is 12,000,000,000; the
        /// cast truncates any fraction of a tick.
        /// </summary>
        private static long Sec(double seconds) { return (long)(seconds * TimeSpan.TicksPerSecond); }

        private static ZDO Zdo
        {
            get
            {
                var zn = _whelp != null ? _whelp.GetComponent<ZNetView>() : null;
                // Null when there is no whelp or its net view is not valid, which is why every
                // step checks Zdo before using it.
                return zn != null && zn.IsValid() ? zn.GetZDO() : null;
            }
        }
        private static Tameable Tame { get { return _whelp != null ? _whelp.GetComponent<Tameable>() : null; } }
        private static Character Body { get { return _whelp != null ? _whelp.GetComponent<Character>() : null; } }
        private static WhelpGrowth Growth { get { return _whelp != null ? _whelp.GetComponent<WhelpGrowth>() : null; } }

        // put the whelp's meal time back
        private static void Restore()
        {
            var tame = Tame;
            if (tame != null && _fedDuration > 0f) tame.m_fedDuration = _fedDuration;
        }

        // The rules in plain numbers, no world.
        private static void Rules(TestPilot.Check c)
        {
            // A large clock value keeps every subtraction below positive.
            long now = Sec(5000000);
            // Gap opens 1200 s back, the 600 s meal began 1300 s back and ended 700 s back, so it
            // covers the first 500 s of the gap.
            double fed = WhelpsAwayMath.Fed(now - Sec(1200), now, now - Sec(1300), 600f);
            c.Put("fed_s", PilotKit.F((float)fed));
            c.Expect(Mathf.Abs((float)fed - 500f) < 0.01f, "the fed time is not the part of the gap the last meal covered");
            // Meal began 5000 s back and ended 4400 s back, before the gap opened 1200 s back, so
            // 0 fed seconds are expected.
            c.Expect(WhelpsAwayMath.Fed(now - Sec(1200), now, now - Sec(5000), 600f) == 0d, "a meal that ran out before the gap still counts");
            // A last-seen value of 0 stands for never seen, and must give 0 fed seconds.
            c.Expect(WhelpsAwayMath.Fed(0, now, now, 600f) == 0d, "a whelp never seen before catches up");
            // 30 s must not count as away and 61 s must, which places the threshold between the
            // two.
            c.Expect(!WhelpsAwayMath.Away(now - Sec(30), now) && WhelpsAwayMath.Away(now - Sec(61), now), "the away time is not a minute");
            float stage = 1800f;
            float next = stage * 3f;
            // Stage 1800 s and final total 5400 s: from stage 0 the cap is expected to be 3599,
            // one second short of the end of the following stage.
            c.Expect(Mathf.Approximately(WhelpsAwayMath.Cap(0, stage, next), stage * 2f - 1f), "a hatchling may pass more than one stage");
            c.Expect(Mathf.Approximately(WhelpsAwayMath.Cap(2, stage, next), next), "the last stage cannot finish growing");
            // From 1620 s with 100000 fed seconds at pace 1, the result must land in 1800 up to
            // but not including 3600.
            float quick = WhelpsAwayMath.Quick(stage * 0.9f, 100000d, 1f, stage, 0, next);
            c.Put("quick_from_0_9_stage", PilotKit.F(quick));
            c.Expect(quick < stage * 2f && quick >= stage, "a long gap does not stop inside the next stage");
            c.Expect(WhelpsAwayMath.Quick(stage * 0.5f, 0d, 1f, stage, 0, next) == stage * 0.5f, "no fed time still grows");
        }

        private static void Fed()
        {
            var tame = Tame;
            // Calls the Tameable's ResetFeedingTimer through Harmony's Traverse, so the game's own
            // feeding code stamps the meal.
            if (tame != null) Traverse.Create(tame).Method("ResetFeedingTimer").GetValue();
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Wild dragons and babies on so a whelp prefab exists, and the away growth setting off
            // so no catch up runs during setup.
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            // raising multiplies the speed: held off so the walk is plain growth
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
            yield return PilotKit.ServerCfg("6 - World", "Tames live on while you are away", false, () =>
                TamesAway.Enabled == null || !TamesAway.Enabled.Value, c);
            yield return PilotKit.ServerCfg("6 - World", "Whelps grow while you are away", false, () => !WhelpsAway.On, c);
            if (!c.Expect(WildDragons.Kinds.Length > 0, "no dragon kinds")) yield break;
            Player me = PilotKit.Me;
            PilotDev5.ClearAround(me.transform.position, 30f, me);
            // Always uses the first dragon kind and places the whelp 5 units ahead of the player.
            _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(WildDragons.Kinds[0]), PilotKit.Ahead(5f, 0f), 1);
            if (!c.Expect(_whelp != null, "the whelp did not spawn")) yield break;
            yield return new WaitForSeconds(2.5f);
            // tamed, then fed with a real meal that resets the feeding clock
            Tameable.TameAllInArea(_whelp.transform.position, 1f);
            yield return new WaitForSeconds(1.5f);
            Fed();
            yield return new WaitForSeconds(1.5f);
            // Sitting still: the whelp must not go walking after the player.
            var ai = _whelp.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            // Captured after the meal so Restore can put this length back after Fasted overwrites
            // it.
            _fedDuration = Tame != null ? Tame.m_fedDuration : -1f;
            c.Put("tamed", Body != null && Body.IsTamed());
            c.Put("fed_duration_s", PilotKit.F(_fedDuration));
            c.Put("pace", PilotKit.F(Growth != null ? Growth.Pace() : 0f));
            // A nonzero last-seen stamp shows the growth code already tracks this whelp, which the
            // faked gaps depend on.
            c.Put("seen_stamped", Zdo != null && Zdo.GetLong(WhelpsAway.SeenHash, 0) != 0);
            c.Expect(Body != null && Body.IsTamed(), "the whelp did not take the tame");
            c.Expect(Growth != null, "the whelp has no growth");
            c.Expect(_fedDuration > 0f, "the whelp has no meal time");
            c.Expect(Zdo != null && Zdo.GetLong(WhelpsAway.SeenHash, 0) != 0, "the whelp did not stamp when it was last seen");
        }

        // Fake a gap: the last-seen stamp parked 'gap' seconds back and the
        // feeding clock parked as if its meal began 'mealBefore' earlier.
        private static void Gone(ZDO zdo, double gap, double mealBefore)
        {
            // World time in ticks, the same unit both stamps are stored in.
            long now = ZNet.instance.GetTime().Ticks;
            // Feeding stamp goes back gap + mealBefore seconds, last-seen stamp only gap seconds.
            zdo.Set(ZDOVars.s_tameLastFeeding, now - Sec(gap + mealBefore));
            zdo.Set(WhelpsAway.SeenHash, now - Sec(gap));
        }

        private static IEnumerator OffNothing(TestPilot.Check c)
        {
            var zdo = Zdo;
            if (!c.Expect(zdo != null && Growth != null, "no whelp from the step before")) yield break;
            yield return PilotKit.ServerCfg("6 - World", "Whelps grow while you are away", false, () => !WhelpsAway.On, c);
            // Room is world time minus 120 s, so this step needs at least 1420 s of world time to
            // fake a 1200 s gap.
            if (Room() < Gap + 100) { c.Skip("the world clock is younger than the faked gap"); yield break; }
            float before = 180f;
            zdo.Set(WildDragonBabies.GrownHash, before);
            Gone(zdo, Gap, MealBefore);
            // Read after Gone, so this is the faked stamp; a later, larger value shows the stamp
            // moved on.
            long seen = zdo.GetLong(WhelpsAway.SeenHash, 0);
            yield return new WaitForSeconds(2.5f);
            float now = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            long seen2 = zdo.GetLong(WhelpsAway.SeenHash, 0);
            c.Put("before_s", PilotKit.F(before));
            c.Put("after_s", PilotKit.F(now));
            c.Put("hungry", Tame.IsHungry());
            c.Put("stamp_moved_on", seen2 > seen);
            c.Expect(Mathf.Abs(now - before) < 0.5f, "the whelp grew from the gap with the setting off");
            // the stamp moving on is what keeps turning the setting on later from counting this gap
            c.Expect(seen2 > seen, "the last seen stamp did not move on, so turning the setting on later would count this gap");
        }

        private static IEnumerator FedOnly(TestPilot.Check c)
        {
            var zdo = Zdo;
            var growth = Growth;
            if (!c.Expect(zdo != null && growth != null, "no whelp from the step before")) yield break;
            yield return PilotKit.ServerCfg("6 - World", "Whelps grow while you are away", true, () => WhelpsAway.On, c);
            if (Room() < Gap + 100) { c.Skip("the world clock is younger than the faked gap"); yield break; }
            float before = 180f;
            zdo.Set(WildDragonBabies.GrownHash, before);
            long now = ZNet.instance.GetTime().Ticks;
            // Same layout Gone writes below: a 1200 s gap and a meal begun 1300 s back; a 600 s
            // meal would give 500 fed seconds.
            double fed = WhelpsAwayMath.Fed(now - Sec(1200), now, now - Sec(1300), Tame.m_fedDuration);
            // Grown time gained is fed seconds divided by Pace, so 500 fed seconds at pace 2 adds
            // 250.
            float step = (float)(fed / growth.Pace());
            float want = before + step;
            Gone(zdo, 1200, MealBefore);
            yield return new WaitForSeconds(2.5f);
            float after = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            c.Put("gap_s", PilotKit.F(Gap));
            c.Put("fed_s", PilotKit.F((float)fed));
            c.Put("caught_up_fed_s", PilotKit.F((float)WhelpsAway.LastFed));
            c.Put("before_s", PilotKit.F(before));
            c.Put("after_s", PilotKit.F(after));
            c.Put("want_s", PilotKit.F(want));
            // Fed time must lie strictly between 0 and the gap, or the step could not tell fed
            // time from wall time; a meal of 100 s or less, or of 1300 s or more, fails this.
            c.Expect(fed > 0 && fed < 1200d, "the test gap is not part fed");
            c.Expect(Mathf.Abs(after - want) < 3f, "the whelp did not catch up exactly its fed time");
            // exactly the fed time, not the wall gap
            c.Expect(after - before < Gap / growth.Pace() - 1f, "the whelp caught up the whole gap, not only its fed time");
            c.Expect(WildDragonBabies.StageOf(after) == WildDragonBabies.StageOf(before), "a short fed gap moved a stage");
        }

        private static double Room()
        {
            // Seconds of world time beyond a 120 s margin, floored at 0 and 0 without ZNet; 5000 s
            // of world time gives 4880.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            return Mathf.Max(0f, (float)(now - 120d));
        }

        private static void Fasted(ZDO zdo, Tameable tame, double gap)
        {
            // a meal that lasted the whole gap, so no food cap cuts the fed time
            tame.m_fedDuration = (float)gap;
            Gone(zdo, gap, 10d);
        }

        private static IEnumerator OneStage(TestPilot.Check c)
        {
            var zdo = Zdo;
            var tame = Tame;
            var growth = Growth;
            if (!c.Expect(zdo != null && tame != null && growth != null, "no whelp from the step before")) yield break;
            float stage = 1800f;
            // With a stage taken as 1800 s here, the whelp starts at 1620 s, 180 s short of the
            // next stage.
            float before = stage * 0.9f;
            double gap = Math.Min(30000d, Room());
            // the gap has to pass more than a stage for the cap to show
            c.Put("world_clock_room_s", PilotKit.F((float)Room()));
            // At pace 1 and 30000 s of room the gap gives 30000 grown seconds, well above the 2340
            // needed; 2000 s of room skips the step.
            if (gap * 1d / growth.Pace() < stage * 1.3f)
            {
                c.Skip("the world clock is too young to fake a gap long enough to pass two stages");
                yield break;
            }
            zdo.Set(WildDragonBabies.GrownHash, before);
            Fasted(zdo, tame, gap);
            yield return new WaitForSeconds(2.5f);
            float after = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
            // Puts the original meal length back straight away so the gap-long meal does not stay
            // on the whelp.
            Restore();
            c.Put("gap_s", PilotKit.F((float)gap));
            c.Put("before_s", PilotKit.F(before));
            c.Put("after_s", PilotKit.F(after));
            c.Put("caught_up_fed_s", PilotKit.F((float)WhelpsAway.LastFed));
            c.Put("stage_before", WildDragonBabies.StageOf(before));
            c.Put("stage_after", WildDragonBabies.StageOf(after));
            // LastFed holds the fed seconds the catch up last used, so this confirms the catch up
            // really had enough to pass two stages.
            c.Expect(WhelpsAway.LastFed / growth.Pace() > stage * 1.2f, "the fed gap was not long enough to pass two stages");
            c.Expect(WildDragonBabies.StageOf(after) == WildDragonBabies.StageOf(before) + 1, "the whelp did not move exactly one stage");
            c.Expect(after < stage * 2f, "the whelp went past the next stage");
            // and it asks for that stage's size right away
            yield return new WaitForSeconds(1.5f);
            c.Put("scale_wanted", PilotKit.F(growth.Want));
            c.Expect(Mathf.Approximately(growth.Want, WildDragonBabies.ScaleOf(WildDragonBabies.StageOf(after))),
                "the whelp does not want the size of its new stage");
        }

        // Dragon raising turns up the speed and, for a long gap, stops at the
        // next stage: the move is what the rule says, and no further.
        private static IEnumerator RaiseOneStage(TestPilot.Check c)
        {
            var zdo = Zdo;
            var tame = Tame;
            var growth = Growth;
            if (!c.Expect(zdo != null && tame != null && growth != null, "no whelp from the step before")) yield break;
            // Raising is on for this step only; it is turned off again both at the end and in the
            // skip branch.
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true, () => DragonRaise.On, c);
            if (!c.Expect(DragonRaise.On, "Dragon raising did not turn on")) yield break;
            float day = DragonRaise.DayLength;
            float stage = DragonRaiseMath.StageTime(day);
            // 30 seconds before the next stage's start
            float before = DragonRaiseMath.StageStart(2, day) - 30f;
            // Rate comes from the speed setting, whether comfort reads zero, and the whelp's pace;
            // the gap times this rate is the raised progress on offer.
            float rate = DragonRaiseMath.Rate(DragonRaise.SpeedSetting, growth.ComfortNow() == 0, false, growth.Pace());
            double gap = Math.Min(86400d, Room());
            c.Put("world_clock_room_s", PilotKit.F((float)Room()));
            c.Put("rate", PilotKit.F(rate));
            // the gap must pass more than a stage at the raised rate, or the stop shows nothing
            if (gap * rate < stage * 1.3f)
            {
                c.Skip("the world clock is too young to fake a gap long enough to pass two raised stages");
                yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
                yield break;
            }
            // Raised progress is kept under RaiseHash instead of GrownHash, so this step writes
            // and reads that value.
            zdo.Set(DragonRaise.RaiseHash, before);
            zdo.Set(DragonRaise.BondHash, 60f);
            // a meal that lasted the gap, so no food cap cuts the fed time
            Fasted(zdo, tame, gap);
            yield return new WaitForSeconds(2.5f);
            float after = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            Restore();
            int sBefore = DragonRaiseMath.StageOf(before, day);
            int sAfter = DragonRaiseMath.StageOf(after, day);
            c.Put("gap_s", PilotKit.F((float)gap));
            c.Put("before_s", PilotKit.F(before));
            c.Put("after_s", PilotKit.F(after));
            c.Put("caught_up_fed_s", PilotKit.F((float)WhelpsAway.LastFed));
            c.Put("stage_before", sBefore);
            c.Put("stage_after", sAfter);
            c.Expect(after > before, "the raised whelp did not catch up at all");
            // At most one stage forward, and the next check demands exactly one.
            c.Expect(sAfter <= sBefore + 1, "the raised whelp skipped more than one stage");
            c.Expect(sAfter == sBefore + 1, "a long fed gap did not reach the next stage");
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        }

        private static void Clean(TestPilot.Check c)
        {
            var zdo = Zdo;
            if (!c.Expect(zdo != null, "no whelp")) return;
            // The stored values are recorded for the report before the checks run.
            c.Put("tames_away_on", TamesAway.Enabled != null && TamesAway.Enabled.Value);
            c.Put("tames_away_stamp", zdo.GetLong(TamesAwaySeen, 0));
            c.Put("love", zdo.GetInt(ZDOVars.s_lovePoints, 0));
            c.Put("pregnant", zdo.GetLong(ZDOVars.s_pregnant, 0));
            // the catch up must have worked without Tames live on while you are away
            c.Expect(TamesAway.Enabled == null || !TamesAway.Enabled.Value,
                "Tames live on while you are away was on, so the catch up was not shown to work without it");
            // A zero stamp means the catch up did not write the Tames live on key on the whelp.
            c.Expect(zdo.GetLong(TamesAwaySeen, 0) == 0, "the whelp carries a Tames live on stamp");
            // Both love points and pregnancy must still be zero after all the faked gaps.
            c.Expect(zdo.GetInt(ZDOVars.s_lovePoints, 0) == 0 && zdo.GetLong(ZDOVars.s_pregnant, 0) == 0,
                "the catch up touched love or pregnancy");
            c.Expect(Body != null && Body.IsTamed(), "the whelp is no longer tame");
        }
    }
}
