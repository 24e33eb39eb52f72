/*
 * Runs a scripted in-game check of the King through TestPilot: Register files Suite under the
 * "kingrepeat" key, and Suite runs its steps in a fixed order, each with its own time limit in
 * seconds. Setup turns the hunt on and Hallow night off, keeps the night settings it overwrote in
 * static fields, and spawns the shrine held in _shrine. Each Fall lays a head on that shrine,
 * kills the King that comes and adds its weapon roll to Rolls, which Sure then reads. Night turns
 * both night settings on to test the night King, and Done puts the kept settings back and removes
 * the shrine, so it has to come last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
///     The King repeats, end to end: three falls at the shrine, each checked for its trophy, the logged loot
///     and the weapon roll, with the third fall sure to give a King's weapon. Then the night King, who rests
///     only after a real kill, not after being sent off.
/// </summary>
internal static class PilotKingRepeat
{
    /// <summary>
    /// Both the key in TestPilot.Suites and the suite name passed to every t.Run.
    /// </summary>
    private const string S = "kingrepeat";
    /// <summary>
    /// Number of shrine falls; also the size Sure expects Rolls to reach, and Falls - 1 is the
    /// empty-fall count at which Paper expects the sure weapon.
    /// </summary>
    private const int Falls = 3;

    /// <summary>
    /// One entry per Fall that got as far as the roll, in fall order; a Fall that ends early adds
    /// nothing, and Sure catches that through the count.
    /// </summary>
    private static readonly List<string> Rolls = new();

    /// <summary>
    /// Set in Setup, read by Summon, removed in Done.
    /// </summary>
    private static GameObject? _shrine;
    /// <summary>
    /// Night settings read before Setup overwrites them; Done writes them back, falling back to
    /// false if a read gave null.
    /// </summary>
    private static object? _nightWas, _alwaysWas;

    internal static void Register() => TestPilot.Suites[S] = Suite;

    private static IEnumerator Suite(TestPilot t)
    {
        HallowSeason.TestOpen = true;
        // Static state outlives a run, so a second run of the suite would otherwise see the last
        // run's rolls and its removed shrine.
        Rolls.Clear();
        _shrine = null;
        yield return t.Run(S, "Hallow Hunt on, a shrine in the forest and a clean weapon count", c => Setup(c), 90);
        yield return t.Run(S, "the weapon rules on paper", c => Paper(c), 20);
        for (var i = 1; i <= Falls; i++)
        {
            // Copied so each lambda keeps its own fall number rather than sharing the loop
            // variable.
            var fall = i;
            yield return t.Run(S, "fall " + fall + ": called by a Lost Head, killed, loot logged and a weapon rolled", c => Fall(c, fall), 120);
        }

        yield return t.Run(S, "three falls never leave you empty", c => Sure(c), 20);
        yield return t.Run(S, "the night King rests only after a real kill", c => Night(c), 120);
        yield return t.Run(S, "tidy up", c => Done(c), 60);
    }

    /// <summary>
    /// Does nothing when there is no EnvMan; otherwise turns the debug time-of-day override on or
    /// off and pins the debug time to 0.
    /// </summary>
    private static void Clock(bool night)
    {
        if (!EnvMan.instance) return;
        EnvMan.instance.m_debugTimeOfDay = night;
        EnvMan.instance.m_debugTime = 0f;
    }

    private static IEnumerator Setup(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        PilotKit.ClearBag();
        PilotKit.Heal(p);
        c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
        _nightWas = PilotKit.CfgGet("0 - Features", "Hallow night");
        _alwaysWas = PilotKit.CfgGet("6 - World", "Hallow night always");
        c.Put("night_was", _nightWas);
        c.Put("always_was", _alwaysWas);
        PilotKit.Cfg("0 - Features", "Hallow night", false);
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        HallowLoot.Apply();
        HallowShrine.Apply();
        HallowNight.Reset();
        // Sent off before the shrine is spawned and again a second after it, so no leftover King
        // is standing when the first fall begins.
        HallowKingSummon.Clear(p.transform.position);
        HallowLegends.Forget(p);
        PilotDev5.ClearAround(p.transform.position, 60f, p);
        Clock(true);
        yield return new WaitForSeconds(1f);
        _shrine = PilotKit.Spawn("MP_HallowShrine", PilotKit.Ahead(6f, 0f), 1);
        yield return new WaitForSeconds(1f);
        HallowKingSummon.Clear(p.transform.position);
        c.Put("hunt_on", HallowHunt.On);
        c.Put("night_on", HallowNight.On);
        c.Put("king_ready", HallowKing.Ready);
        c.Put("shrine", _shrine != null);
        c.Put("dry_start", HallowLegends.DryOf(p));
        c.Expect(HallowHunt.On, "Hallow Hunt did not come on");
        c.Expect(!HallowNight.On, "Hallow night stayed on, so a night King can walk into the shrine falls");
        c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
        c.Expect(_shrine != null && _shrine.GetComponent<HallowShrine.Altar>() != null, "no Hallow Shrine to lay a head on");
        // Every weapon prefab the rolls can name must be registered in ObjectDB, or the ground
        // check in Fall could never find it.
        foreach (var prefab in HallowLegends.Prefabs)
            c.Expect(ObjectDB.instance.GetItemPrefab(prefab) != null, prefab + " is not in the game");
    }

    /// <summary>
    /// Checks the pick and roll rules as plain function calls, with nothing spawned: the same 0.99
    /// roll loses on an empty-fall count of 0, wins at Falls - 1 = 2, and loses even at 50 once all
    /// three are owned.
    /// </summary>
    private static IEnumerator Paper(TestPilot.Check c)
    {
        var have = new HashSet<string>();
        var sure = new HashSet<string> { "MP_Legend_ReapersHarvest" };
        var all = new HashSet<string>(HallowLegends.Prefabs);
        c.Expect(HallowLegendMath.Pick(HallowLegends.Prefabs, have, 1) == "MP_Legend_ReapersHarvest", "the first weapon is not the King's scythe");
        c.Expect(HallowLegendMath.Pick(HallowLegends.Prefabs, sure, 0) != "MP_Legend_ReapersHarvest", "a second scythe came before the other two");
        c.Expect(!HallowLegendMath.Won(0.99f, 0, false), "a high roll on the first fall gave a weapon");
        c.Expect(HallowLegendMath.Won(0.99f, Falls - 1, false), "the sure weapon did not come on fall " + Falls);
        c.Expect(!HallowLegendMath.Won(0.99f, 50, true), "with all three owned the sure weapon still fires");
        c.Expect(HallowLegendMath.OwnsAll(HallowLegends.Prefabs, all), "owning all three is not seen");
        c.Expect(HallowNightMath.Cooled(1000, 0, 1800), "half a day after a kill the night King is still resting");
        c.Expect(!HallowNightMath.Cooled(100, 0, 1800), "right after a kill the night King is not resting");
        // Only recorded for the report; no check in this suite reads them.
        c.Put("chance", 0.34f);
        c.Put("pity_at", Falls);
        yield return null;
    }

    /// A Lost Head laid on the shrine.
    private static void Summon(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        // A missing shrine or altar leaves altar null, so put ends up false instead of throwing.
        var altar = _shrine != null ? _shrine.GetComponent<HallowShrine.Altar>() : null;
        c.Put("king_standing_at_shrine", altar != null && HallowKingSummon.Standing(altar.transform.position));
        c.Put("night_on", HallowNight.On);
        // The head is given first and then looked up, because UseItem needs the item instance from
        // the inventory.
        PilotKit.Give("MP_HallowLostHead", 1, 1);
        var itemHead = HallowLoot.FindHead(p);
        var put = altar != null && itemHead != null && altar.UseItem(p, itemHead);
        c.Put("head_used", put);
    }

    /// <summary>
    ///     A King called at the shrine, the kill, the loot and the weapon roll checked, then the fall's loot cleared.
    /// </summary>
    private static IEnumerator Fall(TestPilot.Check c, int fall)
    {
        var p = PilotKit.Me;
        PilotKit.Heal(p);
        Clock(true);
        c.Put("kings_sent_off_first", HallowKingSummon.Clear(p.transform.position));
        yield return new WaitForSeconds(11f);
        var dryBefore = HallowLegends.DryOf(p);
        Summon(c);

        Character? king = null;
        // Polls every 0.5 s for up to 40 s; others is overwritten on each poll, so only the last
        // count is recorded.
        for (float w = 0; w < 40 && king == null; w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            king = ShrineKing(p.transform.position, 120f, out var others);
            c.Put("other_kings", others);
        }

        // Expect returns whether the check passed; ending here skips the Rolls entry, which Sure
        // then reports as a missing fall.
        if (!c.Expect(king != null, "no King came from the shrine on fall " + fall + "")) yield break;
        var zn = king.GetComponent<ZNetView>();
        // Records -1 when the net view is missing or invalid, which tells it apart from a real
        // stored 0.
        c.Put("from", zn != null && zn.IsValid() ? zn.GetZDO().GetInt("MP_HallowKingFrom") : -1);

        // A point 12 m from the King toward the player: with the King 30 m off the player lands 12
        // m from him, and with the King under 12 m away the player stays where he is.
        var at = Vector3.MoveTowards(king.transform.position, p.transform.position, 12f);
        p.TeleportTo(at + Vector3.up, p.transform.rotation, false);
        yield return new WaitForSeconds(2f);
        // Cleared so the wait below sees only this fall's values; an empty LastLoot means nothing
        // has been logged yet.
        HallowLegends.LastRoll = "";
        HallowLegends.LastLoot = "";

        var died = king.transform.position;
        // Up to 120 hits, one every 0.5 s; died is taken before each hit, so it holds his last
        // position before he falls or his object goes away.
        for (var i = 0; i < 120 && king != null && !king.IsDead(); i++)
        {
            died = king.transform.position;
            king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.5f);
        }

        c.Put("you_from_his_fall_m", PilotKit.F(Vector3.Distance(p.transform.position, died)));
        c.Expect(king == null || king.IsDead(), "he could not be killed on fall " + fall + "");

        yield return new WaitForSeconds(4f);
        // After the fixed 4 s, waits up to 52 × 0.5 = 26 s more for the loot to be logged.
        for (var i = 0; i < 52 && string.IsNullOrEmpty(HallowLegends.LastLoot); i++)
            yield return new WaitForSeconds(0.5f);
        yield return new WaitForSeconds(1f);

        var roll = HallowLegends.LastRoll;
        Rolls.Add(roll);
        // Only drops within 25 m of where he fell, and only those carrying item data, count as his
        // loot.
        var lying = PilotKit.Near<ItemDrop>(died, 25f).Where(d => d.m_itemData != null).ToList();
        var onGround = lying.Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
        c.Put("loot_logged", HallowLegends.LastLoot);
        c.Put("players_told", HallowLegends.LastTold);
        c.Put("roll", roll);
        c.Put("dry_before", dryBefore);
        c.Put("dry_after", HallowLegends.DryOf(p));
        c.Put("lying", string.Join(", ", onGround.ToArray()));
        c.Expect(HallowLegends.LastLoot.Contains("MP_TrophyHallowKing"), "the fall did not log his trophy");
        c.Expect(HallowLegends.LastTold >= 1, "nobody was told to roll for a weapon");
        c.Expect(roll.Length > 0 && roll != "off" && roll != "heard", "the weapon roll did not run: '" + roll + "'");
        c.Expect(onGround.Contains("MP_TrophyHallowKing"), "no trophy on the ground on fall " + fall + "");
        // A roll equal to a weapon prefab name means a weapon was given, which must reset the
        // empty-fall count; any other roll must raise it by one.
        if (Array.IndexOf(HallowLegends.Prefabs, roll) >= 0)
        {
            c.Expect(onGround.Contains(roll), roll + " was rolled but is not on the ground");
            c.Expect(HallowLegends.DryOf(p) == 0, "the empty fall count did not reset after a weapon");
        }
        else
        {
            c.Expect(HallowLegends.DryOf(p) == dryBefore + 1, "the empty fall count did not go up");
        }

        // Put the fall's loot and head back, so the next one stands alone.
        foreach (var d in lying) PilotKit.Remove(d.gameObject);
        PilotKit.ClearBag();
        HallowLegends.Forget(p);
        // After falls 1 and 2 the count is set to Falls - 1 = 2, so falls 2 and 3 are each owed
        // the sure weapon; fall 1's roll is left to chance.
        if (fall < Falls) HallowLegends.SetDry(p, Falls - 1);
    }

    /// The shrine King among all the King fights in range, and how many others there are.
    private static Character? ShrineKing(Vector3 at, float radius, out int others)
    {
        others = 0;
        Character? king = null;
        foreach (var c in Character.GetAllCharacters())
        {
            // Skips destroyed and dead characters and every prefab other than the King.
            if (!c || c.IsDead() || Utils.GetPrefabName(c.gameObject) != "MP_HallowKing") continue;
            if (Vector3.Distance(c.transform.position, at) > radius) continue;
            var zn = c.GetComponent<ZNetView>();
            // The first King whose stored MP_HallowKingFrom is 1 is the shrine King; any further
            // ones, and Kings without that value (read as 0), are counted in others.
            if ((zn != null && zn.IsValid() ? zn.GetZDO().GetInt("MP_HallowKingFrom") : 0) == 1 && king == null)
                king = c;
            else
                others++;
        }

        return king;
    }

    private static IEnumerator Sure(TestPilot.Check c)
    {
        c.Put("rolls", string.Join(" | ", Rolls.ToArray()));
        c.Expect(Rolls.Count == Falls, "only " + Rolls.Count + " falls happened");
        // The first roll is skipped since fall 1 had no owed weapon; each of the rest must name a
        // weapon prefab, and the message counts those that did not.
        c.Expect(Rolls.Skip(1).Count(r => Array.IndexOf(HallowLegends.Prefabs, r) >= 0) == Rolls.Count - 1,
            "with the sure weapon owed, " + (Rolls.Count - 1 - Rolls.Skip(1).Count(r => Array.IndexOf(HallowLegends.Prefabs, r) >= 0)) +
            " fall(s) still gave nothing");
        yield return null;
    }

    /// <summary>
    /// Raises a night King and sends him off, which must leave GoneAt below 0; then calls again
    /// until the answer is no longer "standing", kills the King that comes, and expects GoneAt to
    /// be set and the next call to answer "cooldown".
    /// </summary>
    private static IEnumerator Night(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        c.Put("night_cfg", PilotKit.Cfg("0 - Features", "Hallow night", true));
        c.Put("always_cfg", PilotKit.Cfg("6 - World", "Hallow night always", true));
        HallowNight.Reset();
        Clock(true);
        yield return new WaitForSeconds(3f);
        HallowNight.King(true, p.transform.position);
        yield return new WaitForSeconds(3f);
        c.Put("first_king", HallowNight.KingId.ToString());
        HallowKingSummon.Clear(p.transform.position);
        // Waits up to 10 s for KingId to clear after the send-off before GoneAt is read.
        for (float w = 0; w < 10 && !HallowNight.KingId.IsNone(); w += 0.5f) yield return new WaitForSeconds(0.5f);
        c.Put("gone_after_walk", HallowNight.GoneAt.ToString("0"));
        c.Expect(HallowNight.GoneAt < 0, "sending him off counted as a kill and started his rest");
        c.Put("standing_after_walk", HallowNight.Standing());
        var second = HallowNight.King(true, p.transform.position);
        // Keeps asking every 0.5 s for up to 10 s while the last King is still counted as
        // standing.
        for (float w = 0; w < 10 && second == "standing"; w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            second = HallowNight.King(true, p.transform.position);
        }

        // An empty answer is recorded as "rose".
        c.Put("second_call", second.Length > 0 ? second : "rose");
        Character? king = null;
        for (float w = 0; w < 30 && king == null; w += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f);
        }

        if (!c.Expect(king != null, "the night King did not come back after he was sent off")) yield break;
        var at = Vector3.MoveTowards(king.transform.position, p.transform.position, 12f);
        p.TeleportTo(at + Vector3.up, p.transform.rotation, false);
        yield return new WaitForSeconds(2f);
        for (var i = 0; i < 120 && king != null && !king.IsDead(); i++)
        {
            king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(0.5f);
        }

        // GoneAt is set after the kill, not during it, so this polls up to 10 s before the checks
        // read it.
        for (float w = 0; w < 10 && HallowNight.GoneAt < 0; w += 0.5f) yield return new WaitForSeconds(0.5f);
        var third = HallowNight.King(false, null);
        c.Put("gone_after_kill", HallowNight.GoneAt.ToString("0"));
        c.Put("next_try", third);
        c.Expect(HallowNight.GoneAt >= 0, "his fall was not seen as a kill");
        c.Expect(third == "cooldown", "right after the kill the answer was '" + third + "', not the rest");

        // Put his fall back, for whatever else runs after this.
        foreach (var d in PilotKit.Near<ItemDrop>(p.transform.position, 40f).ToList())
            PilotKit.Remove(d.gameObject);
    }

    private static IEnumerator Done(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        HallowKingSummon.Clear(p.transform.position);
        HallowLegends.Forget(p);
        // Restores the night settings kept in Setup, with false when nothing was kept.
        PilotKit.Cfg("6 - World", "Hallow night always", _alwaysWas ?? false);
        PilotKit.Cfg("0 - Features", "Hallow night", _nightWas ?? false);
        HallowNight.Reset();
        if (_shrine != null) PilotKit.Remove(_shrine);
        PilotKit.ClearBag();
        // Hands the time of day back from the fixed debug time the steps pinned.
        Clock(false);
        yield return PilotLegend.ClearArea(120f);
        // Records the empty-fall count left behind after Forget, for the report only.
        c.Put("dry_end", HallowLegends.DryOf(p));
    }
}
