using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content;

/// The growing whelp, end to end, the way a player raises one.
///
/// The wild-dragon egg goes in the incubator, the fire lights, the egg warms,
/// and it hatches into a tame whelp. It grows only while fed, stage by stage,
/// into the adult.
///
/// The growth stage is set through its save key rather than by waiting on the
/// real clock.
internal static class PilotGrowth
{
    private const string S = "growth";

    private static GameObject _station;
    private static DragonIncubatorSpot _spot;
    private static WildDragonKind _kind;
    private static GameObject _whelp;

    internal static void Register()
    {
        TestPilot.Suites[S] = All;
    }

    private static IEnumerator All(TestPilot t)
    {
        // Daylight is set first so every screenshot in the suite is lit alike.
        PilotDev5.Day();

        yield return t.Run(S, "settings on and the Forest egg", Ready, 60f);
        yield return t.Run(S, "incubator placed on land", Place, 150f);
        yield return t.Run(S, "egg laid, fuel in, egg warm", Warm, 60f);
        yield return t.Run(S, "the whelp hatches", Hatch, 60f);
        yield return t.Run(S, "a hungry whelp does not grow, a fed one does", Feeding, 60f);
        yield return t.Run(S, "each growth stage is bigger", Stages, 120f);
        yield return t.Run(S, "the grown dragon", Grown, 60f);

        // The whelp and incubator are removed after all steps and the shared fields cleared, so a
        // later run starts without them.
        if (_whelp != null) PilotKit.Remove(_whelp);
        PilotKit.Remove(_station);
        _whelp = null;
        _station = null;
        _spot = null;
    }

    // --- Reading state back -----------------------------------------------

    private static ZDO Zdo =>
        _spot != null && _spot.View != null && _spot.View.IsValid()
            ? _spot.View.GetZDO()
            : null;

    private static ZDO WhelpZdo =>
        _whelp != null && _whelp.GetComponent<ZNetView>() is { } v && v.IsValid()
            ? v.GetZDO()
            : null;

    // ---- Settings --------------------------------------------------------

    private static IEnumerator Ready(TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
        yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
        // Dragon raising is the quick old growth, and it would win the race
        // against this one.
        yield return PilotKit.ServerCfg("0 - Features", "Dragon raising", false, () => !DragonRaise.On, c);
        c.Expect(!DragonRaise.On, "Dragon raising is still on, so the old quick growth is not what runs");
        yield return PilotKit.ServerCfg("0 - Features", "Dragon egg incubator", true, () => DragonIncubator.On, c);
        // Growing is checked as a whole after both incubator and Baby dragons are set, since
        // either one alone being off stops it.
        c.Expect(DragonIncubator.Growing, "the incubator or Baby dragons did not turn on");

        _kind = WildDragons.Kinds[0];
        var grow = DragonIncubator.GrowOf(_kind.Egg);
        c.Put("egg", _kind.Egg);
        c.Put("whelp_prefab", grow != null && grow.m_grownPrefab != null ? grow.m_grownPrefab.name : "none");
        c.Put("egg_grow_time_s", grow != null ? grow.m_growTime : 0f);
        c.Put("fuel_seconds_each", DragonIncubator.PerFuel);
        c.Put("stage_time_s", 1800f);
        c.Put("grow_time_s", WildDragonBabies.GrowTime);
        c.Put("stage_scales", string.Join(", ", Scales()));
        c.Put("eats", string.Join(", ", WildDragonBabies.FoodOf(_kind.Key)));

        c.Expect(grow != null && grow.m_grownPrefab != null, "the Forest egg has no whelp to hatch into");
        c.Expect(grow == null || grow.m_grownPrefab == null || grow.m_grownPrefab.GetComponent<WhelpGrowth>() != null,
            "the whelp prefab has no growth");
    }

    private static string[] Scales()
    {
        var s = new string[WildDragonBabies.StageScales.Length];
        for (var i = 0; i < s.Length; i++)
            s[i] = PilotKit.F(WildDragonBabies.StageScales[i]);
        return s;
    }

    // ---- A level spot off the path ---------------------------------------

    private static IEnumerator Place(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var me = PilotKit.Me;
        PilotKit.ClearBag();
        // The incubator claims its own footprint, so its spot has to hold all
        // the way round it.
        PilotDev5.ClearAround(me.transform.position, 30f, me);

        var where = PilotKit.Ahead(4f);
        _station = PilotKit.Spawn("MP_DragonIncubator", where);
        if (!c.Expect(_station != null, "no MP_DragonIncubator prefab"))
            yield break;
        // The incubator is turned to face the player, who is then aimed back at it for the steps
        // that use it.
        _station.transform.rotation = Quaternion.LookRotation(me.transform.position - where);
        yield return new WaitForSeconds(2);

        _spot = _station.GetComponent<DragonIncubatorSpot>();
        c.Put("spot", _spot != null);
        c.Expect(_spot != null && _station.GetComponent<Fireplace>() != null,
            "the incubator is missing its fire or its own part");
        PilotKit.Aim(_station.transform.position - me.transform.position);
    }

    // ---- The egg goes in, warms up, hatches -----------------------------

    private static IEnumerator Warm(TestPilot.Check c)
    {
        if (!c.Expect(_spot != null && _kind != null, "nothing to test"))
            yield break;
        var me = PilotKit.Me;

        var egg = PilotKit.Give(_kind.Egg);
        c.Expect(egg != null, $"could not give {_kind.Egg}");
        _spot.Lay(me, egg);
        yield return new WaitForSeconds(2);

        var zdo = Zdo;
        c.Put("laid", zdo.GetString(DragonIncubator.EggHash));
        c.Expect(zdo.GetString(DragonIncubator.EggHash) == _kind.Egg, "the egg did not go into the incubator");

        // Fire is fed a stick a time and the egg only holds while it burns, so
        // give it enough to stay lit across the whole warm-up.
        PilotKit.Give("Wood", 5);
        // Four feeds of one stick each, half a second apart, out of the five sticks given.
        for (var i = 0; i < 4; i++)
        {
            DragonIncubator.Feed(_spot, me, DragonIncubator.FirstFuel(PilotKit.Bag));
            yield return new WaitForSeconds(0.5f);
        }
        yield return new WaitForSeconds(2);
        // If feeding alone did not light it, the fire is lit by hand so the warm-up reading still
        // runs against a burning fire.
        if (!_spot.Fire.IsBurning())
        {
            _spot.Fire.Interact(me, false, false);
            yield return new WaitForSeconds(2);
        }

        // Read the warmth while the fire is still burning.
        var before = zdo.GetFloat(DragonIncubator.WarmHash);
        yield return new WaitForSeconds(6);
        var after = zdo.GetFloat(DragonIncubator.WarmHash);

        c.Put("fuel", PilotKit.F(zdo.GetFloat(ZDOVars.s_fuel)));
        c.Put("burning", _spot.Fire.IsBurning());
        c.Put("warm_before", PilotKit.F(before));
        c.Put("warm_after", PilotKit.F(after));
        c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot)));
        c.Expect(_spot.Fire.IsBurning(), "the fire did not light");
        // Over the 6 s of burning, warmth must rise by more than 3, about half the elapsed time. A
        // fire that only flickered would fail this.
        c.Expect(after > before + 3, "the egg did not warm while the fire burned");

        var looking = _station.transform.Find("MP_IncubatorEggSpot");
        var inHand = looking != null ? looking.position : _station.transform.position + Vector3.up;
        yield return PilotSoak.Vista("growth_egg_warm", inHand, Away(inHand), 4.5f, 1.2f, c);
    }

    private static float Away(Vector3 focus)
    {
        var from = focus - PilotKit.Me.transform.position;
        from.y = 0;
        // With the focus almost under the player there is no horizontal direction, so the heading
        // falls back to 0.
        return from.sqrMagnitude > 0.01f ? Quaternion.LookRotation(from.normalized).eulerAngles.y : 0;
    }

    /// The whole of a creature's body, not just its root transform: the root
    /// sits in the middle of the mesh, so framing it makes the camera look
    /// at the middle of the animal and put its head on the edge of the shot.
    /// Visual renderers only, so particle effects do not count.
    private static Bounds Box(GameObject go)
    {
        // The fallback box is a half-metre cube just above the root, used when no visible renderer
        // is found.
        var box = new Bounds(go.transform.position + Vector3.up * 0.3f, Vector3.one * 0.5f);
        var seen = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled || r is ParticleSystemRenderer) continue;
            // The first renderer replaces the fallback box rather than being merged with it, so
            // the fallback never stretches the real bounds.
            if (!seen)
            {
                box = r.bounds;
                seen = true;
            }
            else
                box.Encapsulate(r.bounds);
        }
        return box;
    }

    /// Sitting next to the incubator, then a side view of the mesh that is
    /// actually there at that size.
    private static IEnumerator Frame(string name, TestPilot.Check c)
    {
        if (_whelp == null) yield break;

        // Stood beside the incubator rather than in the middle of the clear spot.
        var turn = Away(_whelp.transform.position);
        if (_station != null)
        {
            var around = _whelp.transform.position - _station.transform.position;
            around.y = 0;
            // When the whelp stands right on the incubator there is no direction to push it, so
            // the player's facing is used.
            if (around.sqrMagnitude < 0.01f) around = PilotKit.Me.transform.forward;
            around.Normalize();

            // The whelp is moved 9 m out from the incubator on the side it already stands, facing
            // sideways, so the shot is a profile.
            var spot = _station.transform.position + around * 9f;
            if (ZoneSystem.instance.GetSolidHeight(spot, out var at))
                spot.y = at + 0.2f;
            var facing = Quaternion.LookRotation(Vector3.Cross(Vector3.up, around));
            _whelp.transform.position = spot;
            _whelp.transform.rotation = facing;
            // The rigidbody is moved as well, with its speed cleared. If only the transform moved,
            // physics could carry the body back or let it keep falling.
            if (_whelp.GetComponent<Rigidbody>() is { } rb)
            {
                rb.position = spot;
                rb.rotation = facing;
                rb.linearVelocity = Vector3.zero;
            }

            // Seated on the ground itself, so that it cannot fall out of the
            // zone between two shots.
            turn = Quaternion.LookRotation(around).eulerAngles.y;
            yield return new WaitForSeconds(1.5f);
        }

        var box = Box(_whelp);
        var span = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
        // Camera distance grows with the largest side of the body and stays between 4 and 8 m. A 2
        // m span gives 2.5 + 3.2 = 5.7 m.
        var back = Mathf.Clamp(2.5f + span * 1.6f, 4f, 8f);
        c.Put("size_" + name, $"{PilotKit.F(box.size.x)} x {PilotKit.F(box.size.y)} x {PilotKit.F(box.size.z)}");
        c.Put("shot_" + name, $"side view {PilotKit.F(back)} m away, {PilotKit.F(1.5f)} m up");

        yield return PilotSoak.Vista("growth_" + name, box.center, turn, back, 1.5f, c);
    }

    private static IEnumerator Hatch(TestPilot.Check c)
    {
        var zdo = Zdo;
        if (!c.Expect(zdo != null && _kind != null, "nothing to test"))
            yield break;

        // Let it cook fast, so this is about the hatch rather than the clock.
        var grow = DragonIncubator.GrowOf(_kind.Egg);
        var whelp = grow.m_grownPrefab.name;
        zdo.Set(ZDOVars.s_fuel, 5f);
        // Warmth is set 3 s short of the egg's grow time, so with the 5 fuel units written above,
        // the burning fire alone carries the egg over the line. Max keeps a grow time under 3 s
        // from turning into negative warmth.
        zdo.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime - 3f));

        // The incubator blanks the egg once it hatches.
        for (float t = 0; t < 20f && !string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash)); t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(2);

        // Only a whelp of the hatch prefab within 6 m of the incubator counts. If several match,
        // the last one found is kept.
        foreach (var ch in Character.GetAllCharacters())
            if (ch != null && Utils.GetPrefabName(ch.gameObject) == whelp &&
                Vector3.Distance(ch.transform.position, _station.transform.position) < 6f)
                _whelp = ch.gameObject;

        c.Put("whelp", whelp);
        c.Put("hatched", _whelp != null);
        c.Put("incubator_empty", string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash)));
        c.Expect(string.IsNullOrEmpty(zdo.GetString(DragonIncubator.EggHash)), "the egg never hatched");
        if (!c.Expect(_whelp != null, "no whelp next to the incubator"))
            yield break;

        var animal = _whelp.GetComponent<Character>();
        var tame = _whelp.GetComponent<Tameable>();
        c.Put("tamed", animal.IsTamed());
        c.Put("scale_hatched", PilotKit.F(_whelp.transform.localScale.x));
        c.Put("grown_s", PilotKit.F(WhelpZdo.GetFloat(WildDragonBabies.GrownHash)));
        c.Put("hover", tame != null ? PilotKit.Plain(tame.GetHoverText()) : "");

        c.Expect(animal.IsTamed(), "the whelp did not come out tame");
        c.Expect(Mathf.Abs(_whelp.transform.localScale.x - WildDragonBabies.StageScales[0]) < 0.01f,
            "the hatchling is not at the first size");
        // A player has to be able to see the whelp is not finished rather than
        // wonder why it never gets bigger.
        var whelps = Loc.T("wilddragons_whelp_grows").Split(new[] { "{0}" }, System.StringSplitOptions.None)[0].Trim();
        c.Expect(tame != null && whelps.Length > 0 && PilotKit.Plain(tame.GetHoverText()).Contains(whelps),
            "the whelp hover does not say when it grows up");

        yield return Frame("hatched", c);
    }

    // ---- The two halves --------------------------------------------------

    private static IEnumerator Feeding(TestPilot.Check c)
    {
        var zdo = WhelpZdo;
        var tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
        if (!c.Expect(zdo != null && tame != null, "no whelp"))
            yield break;

        // Hungry: the last feeding is wiped, so the clock should stand still.
        zdo.Set(ZDOVars.s_tameLastFeeding, 0L);
        yield return new WaitForSeconds(1.5f);
        var before = zdo.GetFloat(WildDragonBabies.GrownHash);
        yield return new WaitForSeconds(4);
        var starved = zdo.GetFloat(WildDragonBabies.GrownHash);

        c.Put("hungry", tame.IsHungry());
        c.Put("hover_hungry", PilotKit.Plain(tame.GetHoverText()));
        c.Put("grown_hungry_before", PilotKit.F(before));
        c.Put("grown_hungry_after", PilotKit.F(starved));
        c.Expect(tame.IsHungry(), "the whelp did not get hungry");
        c.Expect(Mathf.Abs(starved - before) < 0.01f, "a hungry whelp kept growing");
        // This line is what tells the player to feed it, so it has to carry
        // what they eat as well as that they need feeding.
        c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_hungry"))),
            "the hungry hover does not say it stops growing");
        // The eat list is matched by its heading alone, formatted with an empty list and trimmed,
        // so the foods themselves do not have to match.
        c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_eats", "")).Trim()),
            "the hungry hover has no eat list");

        // The feeding timer is reset through its own method rather than by writing a time, so the
        // fed state comes from the game's own path.
        Traverse.Create(tame).Method("ResetFeedingTimer").GetValue();
        yield return new WaitForSeconds(5);
        var fed = zdo.GetFloat(WildDragonBabies.GrownHash);

        c.Put("fed", !tame.IsHungry());
        c.Put("grown_fed_after", PilotKit.F(fed));
        c.Put("hover_fed", PilotKit.Plain(tame.GetHoverText()));
        // Over 5 s of being fed, the grown clock must gain more than 2 s. This leaves room for the
        // update that first notices it is fed.
        c.Expect(fed > starved + 2, "a fed whelp did not grow");
    }

    // ---- Every size it grows through -------------------------------------

    // Each stage is set through its save key and then waited on, so the scale
    // is whatever the running code did with it.
    private static IEnumerator Stages(TestPilot.Check c)
    {
        var zdo = WhelpZdo;
        if (!c.Expect(zdo != null, "no whelp"))
            yield break;

        var seen = new List<string>();
        var last = _whelp.transform.localScale.x;
        // Stages run from 1 up to one short of the last scale. Stage 0 is the hatchling, already
        // checked in Hatch, and the last index is the adult, which Grown reaches through GrowTime
        // instead.
        for (var stage = 1; stage < WildDragonBabies.StageScales.Length - 1; stage++)
        {
            // The clock for stage n is n times the 1800 s stage time written to the incubator
            // results, so stage 2 is set to 3600 s of growth.
            var clock = 1800f * stage;
            // Writing the grown clock straight to the whelp's save key skips the real wait. The
            // 2.5 s pause gives the running growth code time to read it back and rescale the body
            // before it is measured.
            zdo.Set(WildDragonBabies.GrownHash, clock);
            yield return new WaitForSeconds(2.5f);

            var scale = _whelp.transform.localScale.x;
            seen.Add($"stage {stage} at {PilotKit.F(clock)} s scale {PilotKit.F(scale)}");
            c.Put("scale_stage" + stage, PilotKit.F(scale));
            c.Put("clock_stage" + stage + "_s", PilotKit.F(clock));
            c.Expect(Mathf.Abs(scale - WildDragonBabies.ScaleOf(stage)) < 0.01f, $"stage {stage} is not at its size");
            // Growth has to be strictly upward by a visible margin. Matching ScaleOf alone would
            // pass even if two stages shared one size.
            c.Expect(scale > last + 0.05f, $"stage {stage} is not bigger than the one before");
            last = scale;

            yield return Frame("stage" + stage, c);
        }
        c.Put("stages", string.Join(" | ", seen));
    }

    private static IEnumerator Grown(TestPilot.Check c)
    {
        var zdo = WhelpZdo;
        var tame = _whelp != null ? _whelp.GetComponent<Tameable>() : null;
        if (!c.Expect(zdo != null && tame != null, "no whelp"))
            yield break;

        // Setting the clock to the full GrowTime should put the body at the last stage scale, the
        // adult size.
        zdo.Set(WildDragonBabies.GrownHash, WildDragonBabies.GrowTime);
        yield return new WaitForSeconds(2.5f);

        var scale = _whelp.transform.localScale.x;
        var last = WildDragonBabies.StageScales.Length - 1;

        c.Put("scale_grown", PilotKit.F(scale));
        c.Put("clock_grown_s", PilotKit.F(WildDragonBabies.GrowTime));
        c.Put("hover_grown", PilotKit.Plain(tame.GetHoverText()));
        c.Put("still_tamed", _whelp.GetComponent<Character>().IsTamed());
        c.Put("still_eats", string.Join(", ", WildDragonBabies.FoodOf(_kind.Key)));

        c.Expect(Mathf.Abs(scale - WildDragonBabies.ScaleOf(last)) < 0.01f, "the grown dragon is not at its full size");
        c.Expect(PilotKit.Plain(tame.GetHoverText()).Contains(PilotKit.Plain(Loc.T("wilddragons_whelp_grown"))),
            "the grown hover does not say it is grown");
        yield return Frame("grown", c);
    }
}
