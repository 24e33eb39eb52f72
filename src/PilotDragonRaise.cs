using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

#nullable disable
namespace CysaRa.Content;

/// <summary>
/// The wild dragon raising story through the pilot. Spawns a wild dragon whelp, tames it, and walks it up
/// all four stages to the grown dragon, photographing the dragon at each size, then checks the slower
/// growth, the bond, the hunger, the saddle and the flight.
/// </summary>
internal static class PilotDragonRaise {
	private const string S = "dragonraise";

	/// <summary>The kind the story uses.</summary>
	private static WildDragonKind _kind;

	/// <summary>The whelp the story is raising.</summary>
	private static GameObject _whelp;

	/// <summary>Registers the suite with the trampoline.</summary>
	internal static void Register() {
		TestPilot.Suites[S] = All;
	}

	private static IEnumerator All(TestPilot t) {
		yield return t.Run(S, "open land first", c => PilotDev5.OnLand(c), 150);
		yield return t.Run(S, "settings on and the stage clock", c => Ready(c), 90);
		yield return t.Run(S, "a whelp hatches small", c => Hatch(c), 60);
		yield return t.Run(S, "each stage takes three days and is bigger", c => Stages(c), 180);
		yield return t.Run(S, "a fed whelp grows, the bond holds it before the juvenile stage", c => BondGate(c), 90);
		yield return t.Run(S, "a meal and a pet raise the bond, one pet a day", c => Pet(c), 90);
		yield return t.Run(S, "a day of hunger costs growth but never a stage", c => Hunger(c), 90);
		yield return t.Run(S, "the young dragon takes the saddle only at bond 50 and cannot climb", c => Saddle(c), 120);
		yield return t.Run(S, "the grown dragon flies only at bond 75 and the flight hours rise", c => Fly(c), 180);
		// The steps below always run, even after a failed check, and undo the test hooks and
		// settings the story changed. The rider is taken off the saddle before the whelp is
		// removed.
		DragonRide.TestClimb = false;
		DragonRide.TestFlightPace = 1f;
		DragonRaise.TestDayShift = 0;
		if (PilotKit.Me is {} me && me.IsAttached()) { me.StopDoodadControl(); }
		if (_whelp) { PilotKit.Remove(_whelp); }
		_whelp = null;
		PilotKit.ClearBag();
		yield return PilotKit.ServerCfg("6 - World", "Dragon growth speed", 1f, () => DragonRaise.SpeedSetting == 1f);
		yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On);
	}

	// The whelp's network data, and the tameable on it, fresh each call.

	/// <summary>The ZDO of the whelp, or null once it is gone.</summary>
	private static ZDO Zdo => _whelp && _whelp.GetComponent<ZNetView>() is {} nv && nv.IsValid() ? nv.GetZDO() : null;

	/// <summary>The whelp's tameable.</summary>
	private static Tameable Tame => _whelp ? _whelp.GetComponent<Tameable>() : null;

	/// <summary>The whelp's character.</summary>
	private static Character Body => _whelp ? _whelp.GetComponent<Character>() : null;

	/// <summary>
	/// Turns the feature on with the stage time, records the story's days and the stage spans.
	/// </summary>
	private static IEnumerator Ready(TestPilot.Check c) {
		yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
		yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
		yield return PilotKit.ServerCfg("0 - Features", "Mounts", true, () => Mounts.Enabled, c);
		yield return PilotKit.ServerCfg("0 - Features", "Dragon riding", true, () => WildDragonRide.On, c);
		yield return PilotKit.ServerCfg("6 - World", "Dragon growth speed", 1f, () => DragonRaise.SpeedSetting == 1f, c);
		yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", true, () => DragonRaise.On, c);
		c.Expect(DragonRaise.On, "Dragon raising did not turn on");
		_kind = WildDragons.Kinds[0];
		float day = DragonRaise.DayLength;
		c.Put("day_length_s", PilotKit.F(day));
		c.Put("stage_time_s", PilotKit.F(DragonRaise.StageTime));
		c.Put("grow_time_s", PilotKit.F(DragonRaise.GrowTime));
		c.Put("old_grow_time_s", PilotKit.F(WildDragonBabies.GrowTime));
		c.Put("stage_scales", string.Join(", ", Scales()));
		// A stage must be three days to within 0.5 s, and the whole growth twelve days, four
		// stages, to within 1 s.
		c.Expect(Mathf.Abs(DragonRaise.StageTime - 3f * day) < 0.5f, "a stage is not three in-game days");
		c.Expect(Mathf.Abs(DragonRaise.GrowTime - 12f * day) < 1f, "growing up does not take four stages of three days");
		// Raising must take more than three times as long as the old whelp growth.
		c.Expect(DragonRaise.GrowTime > WildDragonBabies.GrowTime * 3f, "raising is not slower than the old growth");
		c.Expect(DragonRaiseMath.Scales.Length == 5, "there are not five stages");
	}

	/// <summary>The stage sizes as short strings.</summary>
	private static string[] Scales() {
		var s = new string[DragonRaiseMath.Scales.Length];
		for (int i = 0; i < s.Length; i++) { s[i] = PilotKit.F(DragonRaiseMath.Scales[i]); }
		return s;
	}

	/// <summary>A whelp spawns small, hatches, and the hover names the stage.</summary>
	private static IEnumerator Hatch(TestPilot.Check c) {
		var me = PilotKit.Me;
		PilotKit.ClearBag();
		// The area within 30 m is cleared, so the 5 m tame below reaches only the whelp.
		PilotDev5.ClearAround(me.transform.position, 30f, me);
		_whelp = PilotKit.Spawn(WildDragonBabies.PrefabOf(_kind), PilotKit.Ahead(5f), 1);
		if (!c.Expect(_whelp != null, "the whelp did not spawn")) { yield break; }
		yield return new WaitForSeconds(2.5f);
		Tameable.TameAllInArea(_whelp.transform.position, 5f);
		yield return new WaitForSeconds(1.5f);
		// The whelp is fed so the hover and growth checks do not see a hungry whelp.
		Fed();
		yield return new WaitForSeconds(1.5f);
		var zdo = Zdo;
		c.Put("tamed", Body.IsTamed());
		c.Put("scale", PilotKit.F(_whelp.transform.localScale.x));
		c.Put("progress_s", PilotKit.F(DragonRaise.Progress(zdo)));
		c.Put("bond", PilotKit.F(DragonRaise.BondOf(zdo)));
		c.Put("hover", PilotKit.Plain(Tame.GetHoverText()));
		c.Expect(Body.IsTamed(), "the whelp did not take the tame");
		c.Expect(DragonRaise.StageOf(zdo) == 0, "a new whelp is not a hatchling");
		c.Expect(Mathf.Abs(_whelp.transform.localScale.x - DragonRaiseMath.ScaleOf(0)) < 0.01f, "the hatchling is not at the first size");
		c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T(DragonRaiseMath.StageKey(0)))), "the hover does not name the stage");
		c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("dragonraise_bond", "0"))), "the hover does not show the bond");
		yield return Frame("hatchling", c);
	}

	/// <summary>Resets the feeding timer, so the whelp counts as fed.</summary>
	private static void Fed() {
		var tame = Tame;
		if (tame) { Traverse.Create(tame).Method("ResetFeedingTimer").GetValue(); }
	}

	/// <summary>A bearing to look back at the whelp.</summary>
	private static float Away(Vector3 focus) {
		var dir = focus - PilotKit.Me.transform.position;
		dir.y = 0f;
		// When the whelp is within 0.1 m horizontally the bearing falls back to 0, because
		// LookRotation cannot take a zero vector.
		return dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized).eulerAngles.y : 0f;
	}

	/// <summary>The bounds of a spawned prefab's enabled renderers, particles left out.</summary>
	private static Bounds Box(GameObject go) {
		// If no renderer qualifies, this half-metre box just above the root is what gets returned.
		var box = new Bounds(go.transform.position + Vector3.up * 0.3f, Vector3.one * 0.5f);
		bool any = false;
		foreach (var rn in go.GetComponentsInChildren<Renderer>()) {
			// Particle renderers are skipped so effects do not inflate the box.
			if (rn == null || !rn.enabled || rn is ParticleSystemRenderer) { continue; }
			if (!any) { box = rn.bounds; any = true; } else { box.Encapsulate(rn.bounds); }
		}
		return box;
	}

	/// <summary>One photograph of the whelp, the size noted with it.</summary>
	private static IEnumerator Frame(string name, TestPilot.Check c, bool follow = false) {
		if (_whelp == null) { yield break; }
		var box = Box(_whelp);
		float widest = Mathf.Max(box.size.x, box.size.y, box.size.z);
		// The camera distance grows with the widest side and is clamped between 4 m and the larger
		// of 8 m and 1.2 times that side. A 2 m dragon is shot from 5.7 m. A 10 m dragon would be
		// at 18.5 m but is clamped to 12 m.
		float dist = Mathf.Clamp(2.5f + widest * 1.6f, 4f, Mathf.Max(8f, widest * 1.2f));
		// Adding 90 degrees to the bearing from the player gives a side-on shot of the dragon.
		float dir = Away(box.center) + 90f;
		c.Put("size_" + name, PilotKit.F(box.size.x) + " x " + PilotKit.F(box.size.y) + " x " + PilotKit.F(box.size.z));
		c.Put("shot_" + name, PilotKit.F(dist) + " m away");
		if (follow) {
			// When following, the bearing is taken relative to the dragon's own yaw, and the
			// height is taken from its pivot, so the shot stays on a moving dragon.
			yield return PilotSoak.Vista("dragonraise_" + name, box.center, dir - _whelp.transform.eulerAngles.y, dist,
				1.5f, c, _whelp.transform, box.center.y - _whelp.transform.position.y);
		} else {
			yield return PilotSoak.Vista("dragonraise_" + name, box.center, dir, dist, 1.5f, c, null, 1.25f);
		}
	}

	/// <summary>
	/// Walks the whelp up to the grown dragon: the growth clock is set just short of each stage and then
	/// past it, and each stage is checked at its size, named in the hover, and photographed.
	/// </summary>
	private static IEnumerator Stages(TestPilot.Check c) {
		var zdo = Zdo;
		if (!c.Expect(zdo != null, "no whelp")) { yield break; }
		float stage = DragonRaise.StageTime;
		// A full bond, so the bond gate at the juvenile stage never holds the clock while the
		// stages are walked.
		zdo.Set(DragonRaise.BondHash, 100f);
		var seen = new List<string>();
		float last = _whelp.transform.localScale.x;
		for (int k = 1; k < DragonRaiseMath.Scales.Length; k++) {
			// Fed again, so no shot is of a hungry dragon.
			Fed();
			// Stage k begins at StageTime * k. The clock is set 30 s short of that, then 1 s past
			// it. For example, with a 1800 s day a stage is 5400 s, so stage 2 is checked at 10770
			// s and again at 10801 s.
			zdo.Set(DragonRaise.RaiseHash, stage * k - 30f);
			yield return new WaitForSeconds(1.5f);
			int before = DragonRaise.StageOf(zdo);
			zdo.Set(DragonRaise.RaiseHash, stage * k + 1f);
			yield return new WaitForSeconds(2f);
			int after = DragonRaise.StageOf(zdo);
			float sc = _whelp.transform.localScale.x;
			seen.Add("stage " + k + " from " + PilotKit.F(stage * k) + " s, scale " + PilotKit.F(sc));
			c.Put("stage" + k + "_before", before);
			c.Put("stage" + k + "_after", after);
			c.Put("scale_stage" + k, PilotKit.F(sc));
			c.Expect(before == k - 1, "half a minute before " + PilotKit.F(stage * k) + " s it is not still stage " + (k - 1));
			c.Expect(after == k, "at " + PilotKit.F(stage * k) + " s it is not stage " + k);
			var grow = _whelp.GetComponent<WhelpGrowth>();
			// The adult size comes from the whelp's growth component when present, otherwise from
			// the last stage scale.
			float adult = grow != null ? grow.AdultSize : DragonRaiseMath.ScaleOf(4);
			float want = DragonRaiseMath.RaisedScale(k, adult);
			c.Put("want_stage" + k, PilotKit.F(want));
			c.Expect(Mathf.Abs(sc - want) < 0.01f, "stage " + k + " is not at its size " + PilotKit.F(want));
			// Each stage must be at least 0.05 larger than the one before.
			c.Expect(sc > last + 0.05f, "stage " + k + " is not bigger than the one before");
			c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T(DragonRaiseMath.StageKey(k)))), "the hover does not name stage " + k);
			last = sc;
			yield return Frame("stage" + k, c);
		}
		c.Put("stages", string.Join(" | ", seen.ToArray()));
		c.Put("old_clock_after_grown", PilotKit.F(zdo.GetFloat(WildDragonBabies.GrownHash)));
	}

	/// <summary>
	/// A whelp with a low bond does not grow into a juvenile: it is held at the whelp stage until the
	/// bond is there, the hover saying what it needs. Feeding it grows it.
	/// </summary>
	private static IEnumerator BondGate(TestPilot.Check c) {
		var zdo = Zdo;
		if (!c.Expect(zdo != null, "no whelp")) { yield break; }
		float gate = DragonRaiseMath.StageStart(2, DragonRaise.DayLength);
		// Fed, and the clock against the gate.
		Fed();
		zdo.Set(DragonRaise.BondHash, 20f);
		// The clock starts 600 s before the juvenile gate, so growth can be measured without
		// crossing it.
		zdo.Set(DragonRaise.RaiseHash, gate - 600f);
		yield return new WaitForSeconds(1.5f);
		float start = zdo.GetFloat(DragonRaise.RaiseHash);
		yield return new WaitForSeconds(4f);
		float grew = zdo.GetFloat(DragonRaise.RaiseHash);
		c.Put("fed_grew_s", PilotKit.F(grew - start));
		c.Put("comfort", PilotKit.Plain(Loc.T(DragonRaiseMath.ComfortKey(_whelp.GetComponent<WhelpGrowth>().Comfort))));
		// The whelp must gain more than 1.5 s of growth during the 4 s wait.
		c.Expect(grew > start + 1.5f, "a fed whelp did not grow");
		// Right at the gate, with the bond low: it is held.
		zdo.Set(DragonRaise.RaiseHash, gate - 3f);
		yield return new WaitForSeconds(6f);
		float held = zdo.GetFloat(DragonRaise.RaiseHash);
		c.Put("held_at_s", PilotKit.F(held));
		c.Put("gate_s", PilotKit.F(gate));
		c.Put("hover_held", PilotKit.Plain(Tame.GetHoverText()));
		c.Expect(held < gate, "a whelp with bond 20 grew into a juvenile");
		c.Expect(DragonRaise.StageOf(zdo) == 1, "the held whelp is not a whelp");
		c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("dragonraise_needs_bond", "50"))),
			"the hover does not say it needs a bond of 50");
		// With the bond there, it grows through.
		zdo.Set(DragonRaise.BondHash, 60f);
		Fed();
		yield return new WaitForSeconds(8f);
		c.Put("after_bond_60_s", PilotKit.F(zdo.GetFloat(DragonRaise.RaiseHash)));
		c.Expect(DragonRaise.StageOf(zdo) == 2, "with bond 60 it did not grow into a juvenile");
	}

	/// <summary>A meal and each pet raise the bond, and a second pet the same day does not count.</summary>
	private static IEnumerator Pet(TestPilot.Check c) {
		var zdo = Zdo;
		var p = PilotKit.Me;
		if (!c.Expect(zdo != null, "no whelp")) { yield break; }
		// The day shift is cleared in case an earlier run left it set.
		DragonRaise.TestDayShift = 0;
		// A clean pet day, far from the bond gate, fed.
		zdo.Set(DragonRaise.PetHash, 0);
		zdo.Set(DragonRaise.BondHash, 30f);
		Fed();
		yield return new WaitForSeconds(1f);
		// A meal: the consumed item, as the tameable calls it.
		Traverse.Create(Tame).Method("OnConsumedItem", new[] { typeof(ItemDrop) }, new object[1]).GetValue();
		yield return new WaitForSeconds(0.5f);
		float meal = DragonRaise.BondOf(zdo);
		c.Put("bond_after_meal", PilotKit.F(meal));
		c.Expect(Mathf.Abs(meal - 32f) < 0.2f, "a meal did not raise the bond by " + PilotKit.F(2f));
		// The hover asks, and the pet counts once.
		string asking = PilotKit.Plain(Loc.T("dragonraise_pet_due", "")).Trim();
		c.Put("hover_before_pet", PilotKit.Plain(Tame.GetHoverText()));
		c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(asking.Substring(0, Mathf.Min(asking.Length, 5))), "the hover does not ask for a pet");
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
		c.Put("pet_mark", zdo.GetInt(DragonRaise.PetHash));
		c.Put("today", DragonRaise.Today);
		c.Expect(first, "the first pet of the day did not take");
		c.Expect(Mathf.Abs(petted - (meal + 5f)) < 0.2f, "the pet did not raise the bond by " + PilotKit.F(5f));
		c.Expect(!second && Mathf.Abs(again - petted) < 0.05f, "a second pet on the same day counted");
		c.Expect(DragonRaiseMath.PetToday(zdo.GetInt(DragonRaise.PetHash), DragonRaise.Today), "the pet day was not kept");
		yield return Frame("petted", c);
		// The day is shifted forward by one, so the same pet mark counts as yesterday's.
		DragonRaise.TestDayShift = 1;
		bool tomorrow = DragonRaise.TryPet(Tame, p);
		yield return new WaitForSeconds(1.5f);
		c.Put("pet_next_day", tomorrow);
		c.Put("bond_next_day", PilotKit.F(DragonRaise.BondOf(zdo)));
		c.Expect(tomorrow && DragonRaise.BondOf(zdo) > again + 4f, "the next day the pet did not count again");
		// A hungry whelp does not purr: with the hunger set in, the pet does not take.
		DragonRaise.TestDayShift = 0;
		// A last feeding of 0 makes the whelp hungry.
		zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
		zdo.Set(DragonRaise.PetHash, 0);
		yield return new WaitForSeconds(1f);
		bool hungry = DragonRaise.TryPet(Tame, p);
		c.Put("pet_hungry", hungry);
		c.Expect(!hungry, "a hungry whelp took a pet");
		Fed();
	}

	/// <summary>A day of hunger costs a tenth of the stage and wears the bond down, never the stage.</summary>
	private static IEnumerator Hunger(TestPilot.Check c) {
		var zdo = Zdo;
		if (!c.Expect(zdo != null, "no whelp")) { yield break; }
		float day = DragonRaise.DayLength;
		float stage = DragonRaise.StageTime;
		// A young dragon, halfway through its stage, with the hunger set a day back.
		float young = DragonRaiseMath.StageStart(3, day);
		float mid = young + stage * 0.5f;
		zdo.Set(DragonRaise.BondHash, 80f);
		zdo.Set(DragonRaise.RaiseHash, mid);
		// The starve clock is set 2 s short of a full day, so a day of hunger comes due within the
		// 5 s wait.
		zdo.Set(DragonRaise.StarveHash, day - 2f);
		zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
		yield return new WaitForSeconds(5f);
		float after = zdo.GetFloat(DragonRaise.RaiseHash);
		float bond = DragonRaise.BondOf(zdo);
		c.Put("hungry", Tame.IsHungry());
		c.Put("progress_before_s", PilotKit.F(mid));
		c.Put("progress_after_s", PilotKit.F(after));
		c.Put("bond_after_hunger", PilotKit.F(bond));
		c.Put("hover_hungry", PilotKit.Plain(Tame.GetHoverText()));
		c.Expect(Tame.IsHungry(), "the whelp did not get hungry");
		// The cost is a tenth of a stage. For example, a 5400 s stage loses 540 s.
		c.Expect(Mathf.Abs(after - (mid - stage * 0.1f)) < 1f, "a day of hunger did not cost a tenth of a stage");
		c.Expect(bond < 80f, "hunger did not wear the bond down");
		c.Expect(PilotKit.Plain(Tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("dragonraise_hungry"))), "the hover does not say it is hungry");
		// A dragon that starves back across the stage start is held at its stage, not dropped back.
		zdo.Set(DragonRaise.RaiseHash, young + stage * 0.04f);
		zdo.Set(DragonRaise.StarveHash, day - 2f);
		yield return new WaitForSeconds(5f);
		float held = zdo.GetFloat(DragonRaise.RaiseHash);
		c.Put("progress_near_start_after_s", PilotKit.F(held));
		c.Put("stage_after_hunger", DragonRaise.StageOf(zdo));
		c.Expect(DragonRaise.StageOf(zdo) == 3 && held >= young - 0.5f, "hunger dropped it back a stage");
		Fed();
		// The starve clock is cleared so later checks do not lose growth to hunger.
		zdo.Set(DragonRaise.StarveHash, 0f);
	}

	/// <summary>
	/// The young dragon, standing awake at bond 40, takes no saddle and cannot climb; at bond 55 it takes
	/// the saddle and carries its owner.
	/// </summary>
	private static IEnumerator Saddle(TestPilot.Check c) {
		var zdo = Zdo;
		var p = PilotKit.Me;
		var tame = Tame;
		var body = Body;
		if (!c.Expect(zdo != null && tame != null, "no whelp")) { yield break; }
		Fed();
		// The clock is set just inside stage 3, with a bond of 40, below the 50 the saddle needs.
		zdo.Set(DragonRaise.RaiseHash, DragonRaiseMath.StageStart(3, DragonRaise.DayLength) + 10f);
		zdo.Set(DragonRaise.BondHash, 40f);
		// The saddle flag is cleared so the first check starts from an unsaddled dragon.
		zdo.Set(ZDOVars.s_haveSaddleHash, false);
		yield return new WaitForSeconds(1.5f);
		p.SetGhostMode(false);
		// The player stands on solid ground 3 m to the whelp's side, 0.3 m above it, facing the
		// whelp.
		var spot = _whelp.transform.position + _whelp.transform.right * 3f;
		if (ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000)) { spot.y = gy + 0.3f; }
		p.TeleportTo(spot, Quaternion.LookRotation(_whelp.transform.position - spot), false);
		yield return new WaitForSeconds(1.5f);
		PilotKit.ClearBag();
		var saddle = PilotKit.Give("MP_SaddleDragon");
		if (!c.Expect(saddle != null, "could not give the dragon saddle")) { yield break; }
		c.Put("stage", DragonRaise.StageOf(zdo));
		c.Put("young_at_bond_40", WildDragonRide.Young(tame));
		c.Put("refusal", PilotKit.Plain(WildDragonRide.YoungLine(tame)));
		tame.UseItem(p, saddle);
		yield return new WaitForSeconds(2f);
		bool saddled = zdo.GetBool(ZDOVars.s_haveSaddleHash);
		c.Put("saddled_at_bond_40", saddled);
		c.Expect(WildDragonRide.Young(tame) && !saddled, "the young dragon took the saddle at bond 40");
		// Bond up: the saddle goes on.
		zdo.Set(DragonRaise.BondHash, 55f);
		yield return new WaitForSeconds(1f);
		saddle = PilotKit.Give("MP_SaddleDragon");
		tame.UseItem(p, saddle);
		yield return new WaitForSeconds(2f);
		bool ok = zdo.GetBool(ZDOVars.s_haveSaddleHash);
		c.Put("saddled_at_bond_55", ok);
		if (!c.Expect(ok && !WildDragonRide.Young(tame), "the young dragon did not take the saddle at bond 55")) { yield break; }
		// It carries its owner.
		string why;
		bool rode = Mounts.TryRide(p, tame, out why);
		yield return new WaitForSeconds(2.5f);
		c.Put("ride_said", why ?? "");
		c.Put("seated", p.IsAttached());
		if (!c.Expect(rode && p.IsAttached(), "the player did not get into the saddle")) { yield break; }
		yield return Frame("young_saddled", c);
		// It cannot climb: jump held on flat ground, it stays down.
		DragonRide.TestClimb = true;
		yield return new WaitForSeconds(4f);
		var ride = _whelp.GetComponent<DragonRide>();
		c.Put("young_flying", body.IsFlying());
		c.Put("young_height", PilotKit.F(ride != null ? ride.Height : 0f));
		c.Put("state", WildDragonRide.State(body, tame));
		c.Expect(!body.IsFlying(), "the young dragon climbed off flat ground");
		DragonRide.TestClimb = false;
		yield return new WaitForSeconds(1f);
	}

	/// <summary>
	/// The grown dragon at bond 75 climbs to its ceiling and flies, the flight hours rise, and getting off
	/// lands the rider standing on the ground.
	/// </summary>
	private static IEnumerator Fly(TestPilot.Check c) {
		var zdo = Zdo;
		var p = PilotKit.Me;
		var tame = Tame;
		var body = Body;
		var ride = _whelp != null ? _whelp.GetComponent<DragonRide>() : null;
		if (!c.Expect(zdo != null && ride != null && p.IsAttached(), "no saddled dragon with a rider")) { yield break; }
		Fed();
		// The clock is set to the full growth time, which makes the dragon grown. A bond of 60 is
		// below the 75 needed to fly.
		zdo.Set(DragonRaise.RaiseHash, DragonRaise.GrowTime);
		zdo.Set(DragonRaise.BondHash, 60f);
		zdo.Set(DragonRaise.FlightHash, 0f);
		yield return new WaitForSeconds(2.5f);
		c.Put("stage", DragonRaise.StageOf(zdo));
		c.Put("scale_grown", PilotKit.F(_whelp.transform.localScale.x));
		var grow = _whelp.GetComponent<WhelpGrowth>();
		float want = DragonRaiseMath.RaisedScale(4, grow != null ? grow.AdultSize : DragonRaiseMath.ScaleOf(4));
		c.Put("want_grown", PilotKit.F(want));
		c.Expect(Mathf.Abs(_whelp.transform.localScale.x - want) < 0.01f, "the grown dragon is not at its full size " + PilotKit.F(want));
		// Bond 60, not yet ready: jump does nothing.
		DragonRide.TestClimb = true;
		yield return new WaitForSeconds(4f);
		c.Put("flying_at_bond_60", body.IsFlying());
		c.Expect(!body.IsFlying(), "the grown dragon flew at bond 60");
		DragonRide.TestClimb = false;
		// Bond up, loaded heavy: it takes off only under its weight limit.
		zdo.Set(DragonRaise.BondHash, 80f);
		// This loads 150 stone. The check passes if the load is within RiderLimit(4, 0) or the
		// dragon stays down.
		PilotKit.Give("Stone", 50);
		PilotKit.Give("Stone", 50);
		PilotKit.Give("Stone", 50);
		float load = p.GetInventory().GetTotalWeight();
		yield return new WaitForSeconds(1.5f);
		DragonRide.TestClimb = true;
		yield return new WaitForSeconds(4f);
		c.Put("load", PilotKit.F(load));
		c.Put("rider_limit", PilotKit.F(DragonRaiseMath.RiderLimit(4, 0f)));
		c.Put("flying_heavy", body.IsFlying());
		c.Expect(load <= DragonRaiseMath.RiderLimit(4, 0f) || !body.IsFlying(), "the dragon took off with a rider over its weight limit");
		DragonRide.TestClimb = false;
		// The stone is dropped so the next climb is under the limit.
		PilotKit.ClearBag();
		yield return new WaitForSeconds(1.5f);
		// The flight pace is sped up so the 10 s in the air add more than the 0.1 flight hours
		// checked below.
		DragonRide.TestFlightPace = 720f;
		float hoursBefore = DragonRaise.HoursOf(zdo);
		DragonRide.TestClimb = true;
		bool flew = false;
		float height = 0f;
		// This polls every 0.5 s for up to 12 s. A takeoff counts only once the dragon is flying
		// more than 3 m up.
		for (float w = 0f; w < 12f && !flew; w += 0.5f) {
			yield return new WaitForSeconds(0.5f);
			height = ride.Height;
			flew = body.IsFlying() && height > 3f;
		}
		c.Put("flew", flew);
		c.Put("air_height", PilotKit.F(height));
		c.Expect(flew, "the grown dragon never took off at bond 80 with jump held");
		yield return new WaitForSeconds(10f);
		float hoursAfter = DragonRaise.HoursOf(zdo);
		float climbHeight = ride.Height;
		c.Put("hours_before", PilotKit.F(hoursBefore));
		c.Put("hours_after", PilotKit.F(hoursAfter));
		c.Put("ceiling_m", PilotKit.F(DragonRaiseMath.Ceiling(hoursAfter)));
		c.Put("height_after_climb", PilotKit.F(climbHeight));
		c.Put("fly_speed", PilotKit.F(body.m_flyFastSpeed));
		c.Put("state_air", WildDragonRide.State(body, tame));
		c.Expect(hoursAfter > hoursBefore + 0.1f, "the flight hours did not rise");
		// The height may exceed the ceiling for the hours flown by up to 4 m.
		c.Expect(climbHeight <= DragonRaiseMath.Ceiling(hoursAfter) + 4f, "the dragon climbed past its ceiling");
		c.Expect(p.IsAttached(), "the rider fell off in the air");
		yield return Frame("grown_flying", c, true);
		// Get off: the rider lands standing on the ground, not left hanging in the air.
		DragonRide.TestClimb = false;
		// Both hooks are back to normal before the rider gets off.
		DragonRide.TestFlightPace = 1f;
		yield return new WaitForSeconds(2f);
		p.StopDoodadControl();
		yield return new WaitForSeconds(2f);
		ZoneSystem.instance.GetSolidHeight(p.transform.position, out float ground, 1000);
		c.Put("rider_above_ground", PilotKit.F(p.transform.position.y - ground));
		c.Put("rider_alive", !p.IsDead());
		c.Expect(!p.IsAttached(), "the rider is still in the saddle");
		// The rider counts as standing if within 2.5 m of the solid ground below.
		c.Expect(p.transform.position.y - ground < 2.5f, "the rider was left hanging in the air");
		c.Expect(!p.IsDead(), "the rider died getting off");
		// The world edge guard's geometry.
		c.Put("edge_guard", WildDragonRide.Beyond(new Vector3(9950f, 0f, 0f)) && !WildDragonRide.Beyond(new Vector3(9000f, 0f, 0f)));
		c.Expect(WildDragonRide.Beyond(new Vector3(9950f, 0f, 0f)), "the world edge guard does not see the edge");
		PilotDev5.Day();
	}
}
