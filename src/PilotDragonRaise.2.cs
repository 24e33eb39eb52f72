/*
 * Drives one tamed dragon whelp through the raising feature in game: the settings, hatching,
 * growth through the stages, the bond gate, petting, hunger, saddling and flight. Register adds
 * All to TestPilot under the suite key, and All yields each check in a fixed order. Every check
 * works on the same whelp held in a static field, so each later check relies on the earlier ones
 * having spawned, tamed, saddled or mounted it. Most checks write raising values straight to the
 * whelp's ZDO, wait a few seconds for the live components to react, then read the ZDO, scale and
 * hover text back through Put and Expect. After the last check, All puts the test hooks back to
 * neutral, dismounts, removes the whelp, resets growth speed and switches Dragon raising off.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite for dragon raising. A tamed whelp grows through five stages, from a hatchling
    /// to a full dragon, each about three in-game days. The bond holds it back from the
    /// juvenile stage, the saddle and flight until it is high enough.
    /// </summary>
    internal static class PilotDragonRaise
    {
        /// <summary>
        /// Suite key, used both to register the suite and as the suite name in every Run call.
        /// </summary>
        private const string S = "dragonraise";
        /// <summary>
        /// Picked in Ready; Hatch spawns this kind's baby prefab, so Ready must run before Hatch.
        /// </summary>
        private static WildDragonKind _kind;
        /// <summary>
        /// The single whelp that every check after Hatch uses; it is null until Hatch spawns it and
        /// is set to null again by the cleanup in All.
        /// </summary>
        private static GameObject _whelp;

        internal static void Register()
        {
            // This assigns through the indexer, so registering a second time replaces the entry
            // and does not throw.
            TestPilot.Suites[S] = All;
        }

        /// <summary>
        /// The order matters because the whelp's state carries over from one check to the next; for
        /// example, Stages, BondGate, Pet and Hunger all need the whelp that Hatch spawned.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            yield return t.Run(S, "open land first", c => PilotDev5.OnLand(c), 150);
            yield return t.Run(S, "settings on and the stage clock", c => Ready(c), 90);
            yield return t.Run(S, "a whelp hatches small", c => Hatch(c), 60);
            yield return t.Run(S, "each stage takes three days and is bigger", c => Stages(c), 180);
            yield return t.Run(S, "a fed whelp grows, the bond holds it before the juvenile stage", c => BondGate(c), 90);
            yield return t.Run(S, "a meal and a pet raise the bond, one pet a day", c => Pet(c), 90);
            yield return t.Run(S, "a day of hunger costs growth but never a stage", c => Hunger(c), 90);
            yield return t.Run(S, "the young dragon takes the saddle only at bond 50 and cannot climb", c => Saddle(c), 120);
            yield return t.Run(S, "the grown dragon flies only at bond 75 and the flight hours rise", c => Fly(c), 180);

            // Cleanup after the checks: no forced climb, normal flight pace and no day shift, so
            // these static hooks do not stay set.
            DragonRide.TestClimb = false;
            DragonRide.TestFlightPace = 1f;
            DragonRaise.TestDayShift = 0;
            Player me = PilotKit.Me;
            // Dismount before removing the whelp, in case the rider is still seated from Fly.
            if (me != null && me.IsAttached()) me.StopDoodadControl();
            if (_whelp != null) PilotKit.Remove(_whelp);
            _whelp = null;
            PilotKit.ClearBag();
            // Growth speed goes back to 1 before raising is switched off; null is passed where the
            // checks pass their Check, so there is no check to report to here.
            yield return PilotKit.ServerCfg("6 - World", "Dragon growth speed", 1f,
                () => DragonRaise.SpeedSetting == 1f, null);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false,
                () => !DragonRaise.On, null);
        }

        /// <summary>
        /// This is null when there is no whelp or its net view is not valid, so each check tests it
        /// before going on.
        /// </summary>
        private static ZDO Zdo
        {
            get
            {
                ZNetView view = _whelp != null ? _whelp.GetComponent<ZNetView>() : null;
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        /// <summary>
        /// Both return null once the whelp is gone.
        /// </summary>
        private static Tameable Tame => _whelp != null ? _whelp.GetComponent<Tameable>() : null;
        private static Character Body => _whelp != null ? _whelp.GetComponent<Character>() : null;

        /// <summary>
        /// Each feature is set through ServerCfg along with the condition that confirms it took,
        /// then the timing values are recorded and their ratios checked.
        /// </summary>
        private static IEnumerator Ready(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true,
                () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true,
                () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true,
                () => WildDragonRide.On, c);
            yield return PilotKit.ServerCfg("6 - World", "Dragon growth speed", 1f,
                () => DragonRaise.SpeedSetting == 1f, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true,
                () => DragonRaise.On, c);
            c.Expect(DragonRaise.On, "Dragon raising did not turn on");
            // The first kind in the list is used for the rest of the suite.
            _kind = WildDragons.Kinds[0];
            float day = DragonRaise.DayLength;
            c.Put("day_length_s", PilotKit.F(day));
            c.Put("stage_time_s", PilotKit.F(DragonRaise.StageTime));
            c.Put("grow_time_s", PilotKit.F(DragonRaise.GrowTime));
            c.Put("old_grow_time_s", PilotKit.F(WildDragonBabies.GrowTime));
            c.Put("stage_scales", string.Join(", ", Scales()));
            // With a day of 1800 s, StageTime must be within 0.5 s of 5400 and GrowTime within 1 s
            // of 21600, which is four stage steps of three days each; the fifth scale is the adult
            // size, with no stage after it.
            c.Expect(Mathf.Abs(DragonRaise.StageTime - 3f * day) < 0.5f,
                "a stage is not three in-game days");
            c.Expect(Mathf.Abs(DragonRaise.GrowTime - 12f * day) < 1f,
                "growing up does not take four stages of three days");
            // Ratio check: raising must take more than three times as long as the old baby growth
            // time.
            c.Expect(DragonRaise.GrowTime > WildDragonBabies.GrowTime * 3f,
                "raising is not slower than the old growth");
            c.Expect(DragonRaiseMath.Scales.Length == 5, "there are not five stages");
        }

        /// <summary>
        /// Formats each stage scale for the report, one entry per stage.
        /// </summary>
        private static string[] Scales()
        {
            string[] parts = new string[DragonRaiseMath.Scales.Length];
            for (int i = 0; i < parts.Length; i++) parts[i] = PilotKit.F(DragonRaiseMath.Scales[i]);
            return parts;
        }

        private static IEnumerator Hatch(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            PilotDev5.ClearAround(me.transform.position, 30f, me);
            _whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(_kind), PilotKit.Ahead(5f, 0f), 1);
            if (!c.Expect(_whelp != null, "the whelp did not spawn")) yield break;
            // The waits give the spawned object time to set up its components and ZDO before it is
            // tamed, and give the tame time to take before the feeding.
            yield return new WaitForSeconds(2.5f);
            // Tames everything within 5 m of the whelp's position.
            Tameable.TameAllInArea(_whelp.transform.position, 5f);
            yield return new WaitForSeconds(1.5f);
            // Feeding right away keeps hunger out of the first readings.
            Fed();
            yield return new WaitForSeconds(1.5f);

            ZDO zdo = Zdo;
            c.Put("tamed", Body.IsTamed());
            c.Put("scale", PilotKit.F(_whelp.transform.localScale.x));
            c.Put("progress_s", PilotKit.F(DragonRaise.Progress(zdo)));
            c.Put("bond", PilotKit.F(DragonRaise.BondOf(zdo)));
            c.Put("hover", PilotKit.Plain(Tame.GetHoverText()));
            c.Expect(Body.IsTamed(), "the whelp did not take the tame");
            c.Expect(DragonRaise.StageOf(zdo) == 0, "a new whelp is not a hatchling");
            // The hatchling's scale must equal ScaleOf(0) to within 0.01.
            c.Expect(Mathf.Abs(_whelp.transform.localScale.x - DragonRaiseMath.ScaleOf(0)) < 0.01f,
                "the hatchling is not at the first size");
            // Both sides go through Plain, so markup in either one does not affect the Contains
            // match.
            c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(
                    PilotKit.Plain(Loc.T(DragonRaiseMath.StageKey(0)))),
                "the hover does not name the stage");
            // The bond of a new whelp is expected to show as 0.
            c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("dragonraise_bond", "0"))),
                "the hover does not show the bond");
            yield return Frame("hatchling", c);
        }

        /// <summary>Resets the whelp's feeding timer, as if it had just eaten.</summary>
        private static void Fed()
        {
            // Does nothing when there is no whelp; the private ResetFeedingTimer is reached by
            // reflection through Harmony's Traverse.
            Tameable tame = Tame;
            if (tame != null) Traverse.Create(tame).Method("ResetFeedingTimer").GetValue();
        }

        /// <summary>
        /// Returns the yaw in degrees of the flat direction from the player to focus, or 0 when
        /// focus is within 0.1 m horizontally, where LookRotation would have no direction.
        /// </summary>
        private static float Away(Vector3 focus)
        {
            Vector3 dir = focus - PilotKit.Me.transform.position;
            dir.y = 0f;
            return dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized).eulerAngles.y : 0f;
        }

        /// <summary>
        /// Returns the union of the bounds of every enabled renderer that is not a particle
        /// renderer; with none of those, it returns a 0.5 m box 0.3 m above the pivot.
        /// </summary>
        private static Bounds Box(GameObject go)
        {
            Bounds bounds = new Bounds(go.transform.position + Vector3.up * 0.3f, Vector3.one * 0.5f);
            // The first renderer replaces the fallback box instead of growing it, so the fallback
            // never pads the result.
            bool first = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
                if (!first) { bounds = r.bounds; first = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Sizes a camera shot from the whelp's visible bounds, records the size and distance, and
        /// yields PilotSoak.Vista.
        /// </summary>
        private static IEnumerator Frame(string name, TestPilot.Check c, bool follow = false)
        {
            if (_whelp == null) yield break;
            Bounds bounds = Box(_whelp);
            float span = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The distance is 2.5 + 1.6 × span, held between 4 m and the larger of 8 m and 1.2 ×
            // span. A 1 m whelp gives 4.1 m, a 0.5 m one is raised to 4 m, and a 10 m dragon's
            // 18.5 is capped at 12 m.
            float distance = Mathf.Clamp(2.5f + span * 1.6f, 4f, Mathf.Max(8f, span * 1.2f));
            // A quarter turn from the player's line to the whelp, so the shot is side on to that
            // line.
            float bearing = Away(bounds.center) + 90f;
            c.Put("size_" + name, PilotKit.F(bounds.size.x) + " x " + PilotKit.F(bounds.size.y)
                + " x " + PilotKit.F(bounds.size.z));
            c.Put("shot_" + name, PilotKit.F(distance) + " m away");
            // When following, the bearing is given relative to the whelp's own yaw, and the view
            // is tied to its transform with a lift from the pivot to the box centre.
            if (follow) yield return PilotSoak.Vista("dragonraise_" + name, bounds.center,
                bearing - _whelp.transform.eulerAngles.y, distance, 1.5f, c,
                follow: _whelp.transform, lift: bounds.center.y - _whelp.transform.position.y);
            else yield return PilotSoak.Vista("dragonraise_" + name, bounds.center, bearing, distance, 1.5f, c);
        }

        /// <summary>
        /// Walks the whelp up the ladder by moving its clock past each stage, half a minute short
        /// of the start and a second past it, and reads the whole dragon at every step.
        /// </summary>
        private static IEnumerator Stages(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            if (!c.Expect(zdo != null, "no whelp")) yield break;
            float stage = DragonRaise.StageTime;
            // A bond of 100 keeps the bond gate from holding back any stage on the way up.
            zdo.Set(DragonRaise.BondHash, 100f);
            var seen = new List<string>();
            float last = _whelp.transform.localScale.x;
            for (int k = 1; k < DragonRaiseMath.Scales.Length; k++)
            {
                // Fed at each step so that hunger does not pull progress back between the two
                // readings.
                Fed();
                // For k = 2 with a 5400 s stage, progress is set to 10770 s and must read stage 1,
                // then to 10801 s and must read stage 2.
                zdo.Set(DragonRaise.RaiseHash, stage * k - 30f);
                yield return new WaitForSeconds(1.5f);
                int before = DragonRaise.StageOf(zdo);
                zdo.Set(DragonRaise.RaiseHash, stage * k + 1f);
                yield return new WaitForSeconds(2f);
                int after = DragonRaise.StageOf(zdo);
                float now = _whelp.transform.localScale.x;
                seen.Add("stage " + k + " from " + PilotKit.F(stage * k) + " s,"
                         + " scale " + PilotKit.F(now));
                c.Put("stage" + k + "_before", before);
                c.Put("stage" + k + "_after", after);
                c.Put("scale_stage" + k, PilotKit.F(now));
                c.Expect(before == k - 1, "half a minute before " + PilotKit.F(stage * k)
                         + " s it is not still stage " + (k - 1));
                c.Expect(after == k, "at " + PilotKit.F(stage * k) + " s it is not stage " + k);
                // The expected size comes from RaisedScale with the whelp's AdultSize, or with the
                // last stage scale when it has no WhelpGrowth.
                WhelpGrowth growth = _whelp.GetComponent<WhelpGrowth>();
                float want = DragonRaiseMath.RaisedScale(k, growth != null
                    ? growth.AdultSize : DragonRaiseMath.ScaleOf(4));
                c.Put("want_stage" + k, PilotKit.F(want));
                c.Expect(Mathf.Abs(now - want) < 0.01f, "stage " + k + " is not at its size "
                         + PilotKit.F(want));
                // Each stage must also be more than 0.05 larger than the one before it.
                c.Expect(now > last + 0.05f, "stage " + k + " is not bigger than the one before");
                c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(
                        PilotKit.Plain(Loc.T(DragonRaiseMath.StageKey(k)))),
                    "the hover does not name stage " + k);
                last = now;
                yield return Frame("stage" + k, c);
            }
            c.Put("stages", string.Join(" | ", seen.ToArray()));
            // The old baby growth clock is recorded for comparison only; nothing is expected of
            // it.
            c.Put("old_clock_after_grown", PilotKit.F(zdo.GetFloat(WildDragonBabies.GrownHash, 0f)));
        }

        /// <summary>
        /// A fed whelp grows, but with a bond of 20 it is held short of the juvenile stage, which
        /// wants a bond of 50. At 60 it grows into a juvenile.
        /// </summary>
        private static IEnumerator BondGate(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            if (!c.Expect(zdo != null, "no whelp")) yield break;
            // The juvenile stage is stage 2, and its start time is derived from the day length.
            float gate = DragonRaiseMath.StageStart(2,
                DragonRaise.DayLength);
            Fed();
            zdo.Set(DragonRaise.BondHash, 20f);
            // Ten minutes short of the gate, so the gate does not limit the growth measured over
            // the next 4 s.
            zdo.Set(DragonRaise.RaiseHash, gate - 600f);
            yield return new WaitForSeconds(1.5f);
            // The baseline is read after the first wait, so it is taken once the live component is
            // running on the new value.
            float start = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            yield return new WaitForSeconds(4f);
            float fed = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            c.Put("fed_grew_s", PilotKit.F(fed - start));
            c.Put("comfort", PilotKit.Plain(Loc.T(
                DragonRaiseMath.ComfortKey(_whelp.GetComponent<WhelpGrowth>().Comfort))));
            // More than 1.5 s of progress in 4 s of real time at growth speed 1.
            c.Expect(fed > start + 1.5f, "a fed whelp did not grow");

            // Three seconds short of the gate; six fed seconds would carry it past the gate unless
            // it is held.
            zdo.Set(DragonRaise.RaiseHash, gate - 3f);
            yield return new WaitForSeconds(6f);
            float held = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            c.Put("held_at_s", PilotKit.F(held));
            c.Put("gate_s", PilotKit.F(gate));
            c.Put("hover_held", PilotKit.Plain(Tame.GetHoverText()));
            c.Expect(held < gate, "a whelp with bond 20 grew into a juvenile");
            c.Expect(DragonRaise.StageOf(zdo) == 1, "the held whelp is not a whelp");
            c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(
                    PilotKit.Plain(Loc.T("dragonraise_needs_bond", "50"))),
                "the hover does not say it needs a bond of 50");
            // A bond above 50 releases the hold, and the 8 s wait covers the 3 s still left to the
            // gate.
            zdo.Set(DragonRaise.BondHash, 60f);
            Fed();
            yield return new WaitForSeconds(8f);
            c.Put("after_bond_60_s", PilotKit.F(zdo.GetFloat(DragonRaise.RaiseHash, 0f)));
            c.Expect(DragonRaise.StageOf(zdo) == 2,
                "with bond 60 it did not grow into a juvenile");
        }

        /// <summary>
        /// A meal and a pet both raise the bond, the pet a flat five and only once a day, and a
        /// hungry whelp takes no pet.
        /// </summary>
        private static IEnumerator Pet(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            Player p = PilotKit.Me;
            if (!c.Expect(zdo != null, "no whelp")) yield break;
            DragonRaise.TestDayShift = 0;
            // Clears the stored pet day so that the first pet counts.
            zdo.Set(DragonRaise.PetHash, 0, false);
            zdo.Set(DragonRaise.BondHash, 30f);
            Fed();
            yield return new WaitForSeconds(1f);

            // Calls the private OnConsumedItem with a null item, which counts as a meal without
            // any food in the bag.
            Traverse.Create(Tame).Method("OnConsumedItem",
                new System.Type[] { typeof(ItemDrop) }, new object[] { null }).GetValue();
            yield return new WaitForSeconds(0.5f);
            float meal = DragonRaise.BondOf(zdo);
            c.Put("bond_after_meal", PilotKit.F(meal));
            // From 30, a 2 point meal gives 32, allowed to be off by 0.2.
            c.Expect(Mathf.Abs(meal - 32f) < 0.2f, "a meal did not raise the bond by "
                                                   + PilotKit.F(2f));
            // The prompt is built with an empty argument and trimmed, and only its first five
            // characters are matched, so the value put into the real hover does not break the
            // match.
            string ask = PilotKit.Plain(Loc.T("dragonraise_pet_due", "")).Trim();
            c.Put("hover_before_pet", PilotKit.Plain(Tame.GetHoverText()));
            c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(ask.Substring(0, Mathf.Min(ask.Length, 5))),
                "the hover does not ask for a pet");

            // Two pets on the same day: the first must count and the second must be refused,
            // leaving the bond unchanged.
            bool first = DragonRaise.TryPet(Tame, p);
            yield return new WaitForSeconds(1.5f);
            float petted = DragonRaise.BondOf(zdo);
            bool second = DragonRaise.TryPet(Tame, p);
            yield return new WaitForSeconds(1.5f);
            float again = DragonRaise.BondOf(zdo);
            c.Put("pet_first", first);
            c.Put("pet_second_same_day", second);
            c.Put("bond_after_pet", PilotKit.F(petted));
            c.Put("bond_after_second", PilotKit.F(again));
            c.Put("pet_mark", zdo.GetInt(DragonRaise.PetHash, 0));
            c.Put("today", DragonRaise.Today);
            c.Expect(first, "the first pet of the day did not take");
            c.Expect(Mathf.Abs(petted - (meal + 5f)) < 0.2f,
                "the pet did not raise the bond by " + PilotKit.F(5f));
            c.Expect(!second && Mathf.Abs(again - petted) < 0.05f, "a second pet on the same day counted");
            // The stored pet mark must match today according to PetToday.
            c.Expect(DragonRaiseMath.PetToday(zdo.GetInt(DragonRaise.PetHash, 0), DragonRaise.Today),
                "the pet day was not kept");
            yield return Frame("petted", c);

            // A one day shift makes Today differ from the stored pet day, so a pet counts again;
            // it is set back to 0 afterwards so the later checks see the real day.
            DragonRaise.TestDayShift = 1;
            bool tomorrow = DragonRaise.TryPet(Tame, p);
            yield return new WaitForSeconds(1.5f);
            c.Put("pet_next_day", tomorrow);
            c.Put("bond_next_day", PilotKit.F(DragonRaise.BondOf(zdo)));
            // The new bond must be more than 4 above the last reading, allowing for rounding on
            // the 5 point pet.
            c.Expect(tomorrow && DragonRaise.BondOf(zdo) > again + 4f,
                "the next day the pet did not count again");
            DragonRaise.TestDayShift = 0;

            // A whelp that is waiting for food will not be patted either.
            zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
            // The pet day is cleared as well, so a refusal here can only come from hunger.
            zdo.Set(DragonRaise.PetHash, 0, false);
            yield return new WaitForSeconds(1f);
            bool hungry = DragonRaise.TryPet(Tame, p);
            c.Put("pet_hungry", hungry);
            c.Expect(!hungry, "a hungry whelp took a pet");
            Fed();
        }

        /// <summary>
        /// An unfed whelp still costs growth, a tenth of a stage a day, and it never drops back
        /// a stage.
        /// </summary>
        private static IEnumerator Hunger(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            if (!c.Expect(zdo != null, "no whelp")) yield break;
            float day = DragonRaise.DayLength;
            float stage = DragonRaise.StageTime;
            // The start of stage 3 and the midpoint of that stage.
            float young = DragonRaiseMath.StageStart(3, day);
            float mid = young + stage * 0.5f;

            // Halfway through the stage, so the day of hunger is the visible part.
            zdo.Set(DragonRaise.BondHash, 80f);
            zdo.Set(DragonRaise.RaiseHash, mid);
            // The starve clock is set 2 s short of a day, so the 5 s wait passes one full day of
            // hunger.
            zdo.Set(DragonRaise.StarveHash, day - 2f);
            // A last feeding time of zero makes the whelp hungry at once.
            zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
            yield return new WaitForSeconds(5f);
            float after = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            float bond = DragonRaise.BondOf(zdo);
            c.Put("hungry", Tame.IsHungry());
            c.Put("progress_before_s", PilotKit.F(mid));
            c.Put("progress_after_s", PilotKit.F(after));
            c.Put("bond_after_hunger", PilotKit.F(bond));
            c.Put("hover_hungry", PilotKit.Plain(Tame.GetHoverText()));
            c.Expect(Tame.IsHungry(), "the whelp did not get hungry");
            // With a 5400 s stage, mid is young + 2700, and one day of hunger should leave it near
            // young + 2160, to within 1 s.
            c.Expect(Mathf.Abs(after - (mid - stage * 0.1f)) < 1f,
                "a day of hunger did not cost a tenth of a stage");
            c.Expect(bond < 80f, "hunger did not wear the bond down");
            c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(
                    PilotKit.Plain(Loc.T("dragonraise_hungry"))),
                "the hover does not say it is hungry");

            // The same day near the bottom of its stage must not drop it a stage.
            zdo.Set(DragonRaise.RaiseHash, young + stage * 0.04f);
            // Starting 4% into the stage, a tenth of a stage would take it below the stage start,
            // so it must stay at stage 3 and no lower than young - 0.5.
            zdo.Set(DragonRaise.StarveHash, day - 2f);
            yield return new WaitForSeconds(5f);
            float near = zdo.GetFloat(DragonRaise.RaiseHash, 0f);
            c.Put("progress_near_start_after_s", PilotKit.F(near));
            c.Put("stage_after_hunger", DragonRaise.StageOf(zdo));
            c.Expect(DragonRaise.StageOf(zdo) == 3 && near >= young - 0.5f,
                "hunger dropped it back a stage");
            Fed();
            // The starve clock is cleared so hunger does not carry into Saddle.
            zdo.Set(DragonRaise.StarveHash, 0f);
        }

        /// <summary>
        /// The young dragon refuses the saddle at bond 40, takes it at 55, and still cannot
        /// climb with a rider on it.
        /// </summary>
        private static IEnumerator Saddle(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            Player p = PilotKit.Me;
            Tameable tame = Tame;
            Character body = Body;
            if (!c.Expect(zdo != null && tame != null, "no whelp")) yield break;
            Fed();
            // Ten seconds into stage 3, the young dragon stage.
            zdo.Set(DragonRaise.RaiseHash, DragonRaiseMath.StageStart(3, DragonRaise.DayLength) + 10f);
            zdo.Set(DragonRaise.BondHash, 40f);
            // No saddle at the start, so the first use is a real attempt.
            zdo.Set(ZDOVars.s_haveSaddleHash, false);
            yield return new WaitForSeconds(1.5f);
            // Ghost mode is turned off so the player acts as a normal grounded rider.
            p.SetGhostMode(false);

            // The player stands on the ground beside the whelp, close enough to use the items on it.
            Vector3 side = _whelp.transform.position + _whelp.transform.right * 3f;
            // When the ground is found, the player stands 0.3 m above it; otherwise the point 3 m
            // to the whelp's right keeps its height.
            if (ZoneSystem.instance.GetSolidHeight(side, out float ground, 1000))
                side.y = ground + 0.3f;
            p.TeleportTo(side, Quaternion.LookRotation(_whelp.transform.position - side), false);
            yield return new WaitForSeconds(1.5f);

            PilotKit.ClearBag();
            ItemDrop.ItemData saddle = PilotKit.Give("MP_SaddleDragon", 1, 1);
            if (!c.Expect(saddle != null, "could not give the dragon saddle")) yield break;
            c.Put("stage", DragonRaise.StageOf(zdo));
            // Records whether the dragon counts as young at bond 40, and the line it gives when it
            // refuses.
            c.Put("young_at_bond_40", WildDragonRide.Young(tame));
            c.Put("refusal", PilotKit.Plain(WildDragonRide.YoungLine(tame)));
            tame.UseItem(p, saddle);
            yield return new WaitForSeconds(2f);
            bool armed = zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled_at_bond_40", armed);
            c.Expect(WildDragonRide.Young(tame) && !armed, "the young dragon took the saddle at bond 40");

            zdo.Set(DragonRaise.BondHash, 55f);
            yield return new WaitForSeconds(1f);
            // A fresh saddle is given for the second try.
            saddle = PilotKit.Give("MP_SaddleDragon", 1, 1);
            tame.UseItem(p, saddle);
            yield return new WaitForSeconds(2f);
            armed = zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
            c.Put("saddled_at_bond_55", armed);
            // At bond 55 the saddle flag must be set and Young must read false.
            if (!c.Expect(armed && !WildDragonRide.Young(tame),
                "the young dragon did not take the saddle at bond 55")) yield break;

            // Sitting in it. The player is grounded, close to it, and asks to ride.
            string why;
            // TryRide returns whether the ride started, and its reason goes into why.
            bool rode = Mounts.TryRide(p, tame, out why);
            yield return new WaitForSeconds(2.5f);
            c.Put("ride_said", why ?? "");
            c.Put("seated", p.IsAttached());
            if (!c.Expect(rode && p.IsAttached(), "the player did not get into the saddle")) yield break;
            yield return Frame("young_saddled", c);

            // The climb test stands in for holding the up control, to show it stays down.
            DragonRide.TestClimb = true;
            yield return new WaitForSeconds(4f);
            DragonRide ride = _whelp.GetComponent<DragonRide>();
            c.Put("young_flying", body.IsFlying());
            c.Put("young_height", PilotKit.F(ride != null ? ride.Height : 0f));
            c.Put("state", WildDragonRide.State(body, tame));
            // Flat ground and the climb held for 4 s, yet the young dragon must not be flying.
            c.Expect(!body.IsFlying(), "the young dragon climbed off flat ground");
            DragonRide.TestClimb = false;
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// The grown dragon flies. The hours ride up while it climbs, and the ceiling it is held
        /// to is the one those hours allow.
        /// </summary>
        private static IEnumerator Fly(TestPilot.Check c)
        {
            ZDO zdo = Zdo;
            Player p = PilotKit.Me;
            Tameable tame = Tame;
            Character body = Body;
            DragonRide ride = _whelp != null ? _whelp.GetComponent<DragonRide>() : null;
            if (!c.Expect(zdo != null && ride != null && p.IsAttached(), "no saddled dragon with a rider")) yield break;
            Fed();
            // Fully grown at bond 60, with the rider still in the saddle from the last suite.
            zdo.Set(DragonRaise.RaiseHash, DragonRaise.GrowTime);
            zdo.Set(DragonRaise.BondHash, 60f);
            // Flight hours are set to 0 so the rise measured later starts from zero.
            zdo.Set(DragonRaise.FlightHash, 0f);
            yield return new WaitForSeconds(2.5f);
            c.Put("stage", DragonRaise.StageOf(zdo));
            c.Put("scale_grown", PilotKit.F(_whelp.transform.localScale.x));
            WhelpGrowth growth = _whelp.GetComponent<WhelpGrowth>();
            // The full grown size comes from RaisedScale at stage 4, with AdultSize or the last
            // stage scale as the adult size.
            float ceilScale = DragonRaiseMath.RaisedScale(4,
                growth != null ? growth.AdultSize : DragonRaiseMath.ScaleOf(4));
            c.Put("want_grown", PilotKit.F(ceilScale));
            c.Expect(Mathf.Abs(_whelp.transform.localScale.x - ceilScale) < 0.01f,
                "the grown dragon is not at its full size " + PilotKit.F(ceilScale));

            // Bond 60 will not fly it. The climb test shows it stays down.
            DragonRide.TestClimb = true;
            yield return new WaitForSeconds(4f);
            c.Put("flying_at_bond_60", body.IsFlying());
            c.Expect(!body.IsFlying(), "the grown dragon flew at bond 60");
            DragonRide.TestClimb = false;

            // Back to bond 80.
            zdo.Set(DragonRaise.BondHash, 80f);

            // Three stacks of stone on the rider. Over its weight limit the dragon must not take off.
            PilotKit.Give("Stone", 50, 1);
            PilotKit.Give("Stone", 50, 1);
            PilotKit.Give("Stone", 50, 1);
            // The total weight is taken right after the stone is given, before the wait.
            float load = p.GetInventory().GetTotalWeight();
            yield return new WaitForSeconds(1.5f);
            DragonRide.TestClimb = true;
            yield return new WaitForSeconds(4f);
            c.Put("load", PilotKit.F(load));
            c.Put("rider_limit", PilotKit.F(DragonRaiseMath.RiderLimit(4, 0f)));
            c.Put("flying_heavy", body.IsFlying());
            // This passes if the load is within the stage 4 limit or the dragon stays on the
            // ground.
            c.Expect(load <= DragonRaiseMath.RiderLimit(4, 0f) || !body.IsFlying(),
                "the dragon took off with a rider over its weight limit");
            DragonRide.TestClimb = false;
            // The stone is cleared before the real flight.
            PilotKit.ClearBag();
            yield return new WaitForSeconds(1.5f);

            // Fly it. Bond 80 with the climb held lifts it, and the hours ride up all the while.
            DragonRide.TestFlightPace = 720f;
            float hoursBefore = DragonRaise.HoursOf(zdo);
            DragonRide.TestClimb = true;
            bool flew = false;
            float rose = 0f;
            // Polls every 0.5 s for up to 12 s and stops once the dragon is flying more than 3 m
            // up.
            for (float w = 0f; w < 12f && !flew; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                rose = ride.Height;
                flew = body.IsFlying() && rose > 3f;
            }
            c.Put("flew", flew);
            c.Put("air_height", PilotKit.F(rose));
            c.Expect(flew, "the grown dragon never took off at bond 80 with jump held");
            // Ten more seconds of climbing, for the hours to grow and the height to reach the
            // ceiling.
            yield return new WaitForSeconds(10f);
            float hoursAfter = DragonRaise.HoursOf(zdo);
            rose = ride.Height;
            c.Put("hours_before", PilotKit.F(hoursBefore));
            c.Put("hours_after", PilotKit.F(hoursAfter));
            c.Put("ceiling_m", PilotKit.F(DragonRaiseMath.Ceiling(hoursAfter)));
            c.Put("height_after_climb", PilotKit.F(rose));
            c.Put("fly_speed", PilotKit.F(body.m_flyFastSpeed));
            c.Put("state_air", WildDragonRide.State(body, tame));
            c.Expect(hoursAfter > hoursBefore + 0.1f, "the flight hours did not rise");
            // The height may go past the ceiling by up to 4 m.
            c.Expect(rose <= DragonRaiseMath.Ceiling(hoursAfter) + 4f,
                "the dragon climbed past its ceiling");
            c.Expect(p.IsAttached(), "the rider fell off in the air");
            yield return Frame("grown_flying", c, true);
            DragonRide.TestClimb = false;
            DragonRide.TestFlightPace = 1f;

            // Getting off in the air must leave the rider on the ground and alive.
            yield return new WaitForSeconds(2f);
            // Dismounting in the air; the two waits let the rider fall and land before the checks.
            p.StopDoodadControl();
            yield return new WaitForSeconds(2f);
            ZoneSystem.instance.GetSolidHeight(p.transform.position, out float groundY, 1000);
            c.Put("rider_above_ground", PilotKit.F(p.transform.position.y - groundY));
            c.Put("rider_alive", !p.IsDead());
            c.Expect(!p.IsAttached(), "the rider is still in the saddle");
            // The rider must end less than 2.5 m above the solid ground below.
            c.Expect(p.transform.position.y - groundY < 2.5f, "the rider was left hanging in the air");
            c.Expect(!p.IsDead(), "the rider died getting off");

            // The world edge guard is checked on its own.
            c.Put("edge_guard", WildDragonRide.Beyond(new Vector3(9950f, 0f, 0f))
                                && !WildDragonRide.Beyond(new Vector3(9000f, 0f, 0f)));
            c.Expect(WildDragonRide.Beyond(new Vector3(9950f, 0f, 0f)),
                "the world edge guard does not see the edge");
            PilotDev5.Day();
        }
    }
}
