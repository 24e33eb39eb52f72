/*
 * Runs an in-game test suite for tame knockouts and pets; Register files it under its key, and
 * TestPilot drives it as a sequence of named steps. Each step pushes server settings through
 * PilotKit.ServerCfg and waits for the mod to read them back. It then spawns and tames boars ahead
 * of the player, hurts them with an oversized hit, and records values with Check.Put and
 * Check.Expect. Steps share static fields: spawned objects in Made, the knocked out boar in _down
 * and the greyling in _foe, so GoesDown, LeftAlone and GetsUp must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Tames get knocked out instead of dying (Quality of Life), and a player
    // can ask for a tame as a pet.
    //
    // With "Tames get knocked out" on All tames a tame that falls takes no
    // more damage, waits out the Quality of Life time and gets up again with
    // a quarter of its health. Enemies leave it alone and it can't be ridden.
    // With Pets only only a pet is spared. Pets per player holds how many a
    // player has, and asking again unmarks one. With Off a tame dies like in
    // the game.
    internal static class PilotTameCare1121
    {
        /// <summary>
        /// Key the suite is stored under in TestPilot.Suites, also passed to every Run as the suite
        /// name.
        /// </summary>
        private const string S = "tamecare1121";
        private const string Kind = "Boar";
        /// <summary>
        /// Every boar spawned through Spawn is kept here so Clear can remove it before the next
        /// step and at the end; the greyling is not added here.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// The boar GoesDown left knocked out; LeftAlone and GetsUp read it and stop early if it is
        /// null, dead or not down.
        /// </summary>
        private static Character _down;
        /// <summary>
        /// Greyling created in LeftAlone; GetsUp checks it against the awakened boar, and the suite
        /// removes it separately at the end.
        /// </summary>
        private static Character _foe;
        /// <summary>
        /// Butcher knife setting as it stood before the suite, written back at the end; false when
        /// the setting object is missing.
        /// </summary>
        private static bool _mercy;

        internal static void Register()
        {
            // Assigning by key replaces any suite already stored under the same key, so calling
            // Register twice leaves one entry.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // Read before any step changes the setting, since Settings forces it to false for
            // every later step.
            _mercy = TameMercy.OnlyTheButcher != null && TameMercy.OnlyTheButcher.Value;
            yield return t.Run(S, "open land first", c => PilotDev5.OnLand(c), 150f);
            yield return t.Run(S, "the rules: pets only spares pets, the " +
                               "butcher knife and console kills still kill, the time is capped",
                Rules);
            yield return t.Run(S, "with All tames a tame at 0 health goes down instead of dying",
                GoesDown, 90f);
            yield return t.Run(S, "a knocked out tame takes no more damage, enemies leave it " +
                               "alone and it can't be ridden", LeftAlone, 60f);
            yield return t.Run(S, "it gets up after the time with a quarter of its health",
                GetsUp, 60f);
            yield return t.Run(S, "pets only spares a pet and not the others", PetsOnly, 90f);
            yield return t.Run(S, "the pet limit holds and unmarking frees a place", Limit, 120f);
            yield return t.Run(S, "off means a tame dies like in the game, pet or not",
                OffDies, 90f);
            // Cleanup runs after all steps, whether they passed or not, so the world and the
            // settings are left as the suite found them apart from the fixed values below.
            Clear();
            // The greyling is not in Made, so Clear does not reach it and it is removed here.
            if (_foe != null) PilotKit.Remove(_foe.gameObject);
            _foe = null;
            _down = null;
            // Each call waits until the mod reports the new value, so the next setting is only
            // written once the previous one has been taken up.
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Tames get knocked out", "Off",
                () => !TameKnockout.On);
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Knocked out tames get up after",
                60f, () => Mathf.Approximately(TameKnockout.Seconds, 60f));
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Pets per player",
                3, () => TamePets.LimitNow == 3);
            yield return PilotKit.ServerCfg("1 - Quality of Life",
                "Knocked out tames wake in their pasture", false, () => !TameKnockout.HomeOn);
            // Writes back the value saved at the start; the wait accepts a missing setting object
            // so the suite cannot hang on it.
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Tames only die to the butcher knife",
                _mercy, () => TameMercy.OnlyTheButcher == null || TameMercy.OnlyTheButcher.Value == _mercy);
        }

        // ------- world -------

        private static void Clear()
        {
            // Entries destroyed by the game in the meantime read as null and are skipped.
            foreach (var o in Made) if (o != null) PilotKit.Remove(o);
            Made.Clear();
        }

        private static long Sec(double seconds)
        {
            // Converts seconds to DateTime ticks, ten million per second, so Sec(60.0) is
            // 600,000,000 ticks.
            return (long)(seconds * TimeSpan.TicksPerSecond);
        }

        // the rules by themselves: who is meant to die, and how long a down time runs
        private static void Rules(TestPilot.Check c)
        {
            // Mode numbers as the pure math class reads them; the ModeOf checks below tie each
            // number to its choice name.
            const int pets = 1;
            const int all = 2;
            const int off = 0;

            // The second argument is what separates the pet from the other tame in these two
            // records.
            c.Put("pets_only_other_dies", TameKnockoutMath.LetDie(pets, false, false, false));
            c.Put("pets_only_pet_spared", !TameKnockoutMath.LetDie(pets, true, false, false));
            c.Expect(TameKnockoutMath.LetDie(pets, false, false, false),
                "pets only spares a tame that is not a pet");
            c.Expect(!TameKnockoutMath.LetDie(pets, true, false, false),
                "pets only lets a pet die");
            c.Expect(!TameKnockoutMath.LetDie(pets, true, true, false),
                "the butcher knife kills a pet");
            c.Expect(!TameKnockoutMath.LetDie(all, false, false, false),
                "all tames lets a tame die to a plain blow");
            c.Expect(TameKnockoutMath.LetDie(all, false, true, false),
                "the butcher knife no longer kills a tame that is not a pet");
            c.Expect(TameKnockoutMath.LetDie(all, true, false, true),
                "a console kill does not kill");
            c.Expect(TameKnockoutMath.LetDie(off, true, false, false), "off spares a pet");
            // Any unknown choice name is expected to read as Off, so a mistyped setting turns the
            // feature off rather than on.
            c.Expect(TameKnockoutMath.ModeOf("Pets only") == pets &&
                TameKnockoutMath.ModeOf("All tames") == all &&
                TameKnockoutMath.ModeOf("Off") == off &&
                TameKnockoutMath.ModeOf("nonsense") == off, "the choice names do not read back");

            // a down time recorded far in the future must not hold forever once
            // the setting is shorter, and a long setting is capped at ten minutes
            long now = Sec(1e6);
            // now is 1e13 ticks and far lies another 1e13 ticks ahead, far more than any setting
            // allows.
            long far = now + Sec(1e6);
            // Records how many seconds are left once the far down time is held against a 60 s
            // setting, which should come out as 60.
            c.Put("held_far_s", PilotKit.F((float)TameKnockoutMath.Left(
                TameKnockoutMath.Held(far, now, 60f), now)));
            c.Expect(TameKnockoutMath.Held(far, now, 60f) == now + Sec(60.0),
                "a down time far in the future is not cut back to the setting");
            // A 9999 s setting is expected to hold for only 600 s, so Held returns now +
            // 6,000,000,000 ticks.
            c.Expect(TameKnockoutMath.Held(TameKnockoutMath.Until(now, 9999f), now, 9999f) ==
                now + Sec(600.0), "the down time goes past ten minutes");
            // A tame waking at 1 health with 400 max health is raised to a quarter, 100.
            c.Expect(Mathf.Approximately(TameKnockoutMath.WakeHealth(1f, 400f), 100f),
                "a tame does not get up with a quarter of its health");
            // A tame already above a quarter keeps its health: 300 of 400 stays 300.
            c.Expect(Mathf.Approximately(TameKnockoutMath.WakeHealth(300f, 400f), 300f),
                "getting up takes health away");
            // RoomFor passes only while the count is below the limit: 2 of 3 has room, 3 of 3 does
            // not, and a limit of 0 admits none.
            c.Expect(TameKnockoutMath.RoomFor(2, 3) && !TameKnockoutMath.RoomFor(3, 3) &&
                !TameKnockoutMath.RoomFor(0, 0), "the pet limit lets one too many through");
            // Limit clamps the setting into 0 to 20, so -4 reads as 0 and 99 as 20.
            c.Expect(TameKnockoutMath.Limit(-4) == 0 && TameKnockoutMath.Limit(99) == 20,
                "the pet limit is not kept between 0 and 20");
        }

        // one server setting at a time
        private static IEnumerator Settings(TestPilot.Check c, string mode, float seconds, int limit)
        {
            // The butcher knife and pasture options are forced off first, so only the three values
            // passed in can change what a step sees.
            yield return PilotKit.ServerCfg("1 - Quality of Life",
                "Tames only die to the butcher knife", false,
                () => TameMercy.OnlyTheButcher == null || !TameMercy.OnlyTheButcher.Value, c);
            yield return PilotKit.ServerCfg("1 - Quality of Life",
                "Knocked out tames wake in their pasture", false, () => !TameKnockout.HomeOn, c);
            // The wait compares against the value after the mod's own conversion, so a setting
            // outside the allowed range still matches what the mod reads back.
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Knocked out tames get up after",
                seconds, () => Mathf.Approximately(TameKnockout.Seconds,
                    TameKnockoutMath.Seconds(seconds)), c);
            // Likewise the limit is compared after clamping, so passing 99 waits for 20.
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Pets per player", limit,
                () => TamePets.LimitNow == TameKnockoutMath.Limit(limit), c);
            // The mode is written last, after the time, limit and other options it depends on are
            // already in place.
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Tames get knocked out", mode,
                () => TameKnockout.ModeNow == TameKnockoutMath.ModeOf(mode), c);
        }

        private static Character Spawn(float side)
        {
            // Places one boar five units ahead of the player, shifted sideways by side; null means
            // the spawn failed, and nothing is recorded then.
            var go = PilotKit.Spawn(Kind, PilotKit.Ahead(5f, side), 1);
            if (go == null) return null;
            // Kept in Made so it is removed by the next Clear.
            Made.Add(go);
            return go.GetComponent<Character>();
        }

        // spawn boars to the given sides, let them settle, tame them once
        private static IEnumerator Tames(TestPilot.Check c, List<Character> list, params float[] sides)
        {
            // Failed spawns are dropped, so list can end up shorter than sides; callers check
            // list.Count themselves.
            foreach (var side in sides)
            {
                var body = Spawn(side);
                if (body != null) list.Add(body);
            }
            // The first pause lets the boars land before taming, and the second lets the tame take
            // effect before it is counted.
            yield return new WaitForSeconds(1.5f);
            foreach (var body in list)
                if (body != null) Tameable.TameAllInArea(body.transform.position, 0.5f);
            yield return new WaitForSeconds(1.5f);
            var tamed = 0;
            foreach (var body in list) if (body != null && body.IsTamed()) tamed++;
            c.Put("tamed", tamed + " of " + sides.Length);
            // Compared against the number of sides asked for, so a boar that failed to spawn
            // counts as a boar that did not tame.
            c.Expect(tamed == sides.Length, "only " + tamed + " of " + sides.Length +
                " boars took the tame");
        }

        private static void Hurt(Character body)
        {
            if (body == null) return;
            var hit = new HitData();
            // Ten times max health plus 1000 is always lethal on its own; a boar with 400 max
            // health takes 5000.
            hit.m_damage.m_damage = body.GetMaxHealth() * 10f + 1000f;
            hit.m_point = body.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Undefined;
            body.Damage(hit);
        }

        private static bool Dead(Character body)
        {
            // A boar already removed from the world counts as dead, so checks do not throw on a
            // destroyed body.
            return body == null || body.IsDead();
        }

        // the mod's own word for a knocked out tame, taken from the hover text
        // it uses, so the suite follows a reworded line
        private static string DownWords()
        {
            // Formats the hover line with a marker in place of its argument and keeps only the
            // text before the marker; if the marker is missing or first, the whole line is used.
            const string token = "\u0001";
            var line = Loc.T("tamecare_down_hover", token);
            var at = line.IndexOf(token[0]);
            return PilotKit.Plain(at > 0 ? line.Substring(0, at) : line).Trim();
        }

        private static string Hover(Character body)
        {
            // Returns an empty string for a null body or one without a Tameable, so Contains
            // checks fail instead of throwing.
            var tame = body != null ? body.GetComponent<Tameable>() : null;
            return tame != null ? PilotKit.Plain(tame.GetHoverText()) : "";
        }

        private static IEnumerator GoesDown(TestPilot.Check c)
        {
            // All tames with a 10 s down time and a limit of 3; GetsUp relies on the same 10 s
            // setting.
            yield return Settings(c, "All tames", 10f, 3);
            Clear();
            var list = new List<Character>();
            yield return Tames(c, list, 0f);
            var boar = list.Count > 0 ? list[0] : null;
            if (!c.Expect(boar != null && boar.IsTamed(), "no tame boar")) yield break;
            c.Put("max_health", PilotKit.F(boar.GetMaxHealth()));
            Hurt(boar);
            yield return new WaitForSeconds(1f);
            c.Put("dead", Dead(boar));
            // If the boar died, _down stays as it was and the next two steps stop at their own
            // null or dead check.
            if (!c.Expect(!Dead(boar), "the tame died with All tames on")) yield break;
            _down = boar;
            c.Put("health", PilotKit.F(boar.GetHealth()));
            c.Put("down", TameKnockout.IsDown(boar));
            c.Put("left_s", PilotKit.F((float)TameKnockout.LeftOf(boar)));
            c.Put("hover", Hover(boar).Replace("\n", " | "));
            c.Put("move", boar.GetMoveDir().ToString("F2"));
            // A knocked out tame is expected to be held at exactly 1 health rather than 0.
            c.Expect(Mathf.Abs(boar.GetHealth() - 1f) < 0.01f,
                "the knocked out tame is not at 1 health");
            c.Expect(TameKnockout.IsDown(boar), "the tame is not marked as knocked out");
            // After the one second wait, about 9 s should remain of the 10 s setting; the check
            // allows anything above 5 and a small margin over 10.
            c.Expect(TameKnockout.LeftOf(boar) > 5.0 && TameKnockout.LeftOf(boar) <= 10.01,
                "the time left is not the 10 s setting");
            // Compares against the localized wording, so a reworded hover line does not break the
            // step.
            c.Expect(Hover(boar).Contains(DownWords()),
                "the hover does not say it is knocked out");
            c.Expect(boar.GetMoveDir().sqrMagnitude < 0.0001f, "the knocked out tame still moves");
        }

        private static IEnumerator LeftAlone(TestPilot.Check c)
        {
            var boar = _down;
            if (!c.Expect(boar != null && TameKnockout.IsDown(boar),
                "no knocked out tame from the step before")) yield break;
            // A second oversized blow should leave health at its floor of 1; 0.99 allows for float
            // error.
            Hurt(boar);
            yield return new WaitForSeconds(0.5f);
            c.Put("health_after_second_blow", PilotKit.F(Dead(boar) ? 0f : boar.GetHealth()));
            c.Expect(!Dead(boar) && boar.GetHealth() >= 0.99f,
                "a second blow hurt the knocked out tame");

            // The greyling is spawned only to ask BaseAI whether it would target the downed boar.
            _foe = PilotDev5.Foe("Greyling", 9f, 3f);
            // The greyling gets a second to be set up before BaseAI is asked about it.
            yield return new WaitForSeconds(1f);
            if (c.Expect(_foe != null, "no greyling to check against"))
            {
                var enemy = BaseAI.IsEnemy(_foe, boar);
                c.Put("enemy_while_down", enemy);
                c.Expect(!enemy, "an enemy still counts the knocked out tame as a target");
            }
            var tame = boar.GetComponent<Tameable>();
            var saddle = tame != null ? tame.m_saddle : null;
            if (saddle != null)
            {
                // Tries to mount as the local player; a true result means the ride was allowed.
                var rode = saddle.Interact(PilotKit.Me, false, false);
                c.Put("ride_while_down", rode);
                c.Expect(!rode, "the knocked out tame let a rider on");
            }
            else
            {
                // Boars have no saddle, so this part only runs for kinds that do.
                c.Put("ride_while_down", "no saddle on a boar, skipped");
            }
        }

        private static IEnumerator GetsUp(TestPilot.Check c)
        {
            var boar = _down;
            if (!c.Expect(boar != null && !Dead(boar),
                "no knocked out tame from the step before")) yield break;

            // the mod wakes it in its own time, so watch for that
            var waited = 0f;
            // Polls every half second for up to 20 s, twice the 10 s setting, and stops as soon as
            // the mod reports the boar awake.
            while (waited < 20f && TameKnockout.IsDown(boar))
            {
                yield return new WaitForSeconds(0.5f);
                waited += 0.5f;
            }
            // The extra second lets the wake-up finish before health and hover are read.
            yield return new WaitForSeconds(1f);
            c.Put("waited_s", PilotKit.F(waited));
            if (!c.Expect(!Dead(boar), "the tame died while it was down")) yield break;
            var full = boar.GetMaxHealth();
            c.Put("health", PilotKit.F(boar.GetHealth()));
            // Dividing by at least 1 keeps the share finite if max health reads as zero.
            c.Put("health_share", PilotKit.F(boar.GetHealth() / Mathf.Max(1f, full)));
            c.Put("hover", Hover(boar).Replace("\n", " | "));
            c.Expect(!TameKnockout.IsDown(boar),
                "the tame did not get up after 20 s with a 10 s setting");
            // waited stays 0 if the boar was already up at the first check, which would mean it
            // woke almost at once.
            c.Expect(waited >= 1f, "the tame got up far too soon");
            // The one point margin absorbs rounding: with 400 max health anything from 99 up
            // passes.
            c.Expect(boar.GetHealth() >= full * 0.25f - 1f,
                "the tame got up with less than a quarter of its health");
            c.Expect(!Hover(boar).Contains(DownWords()), "the hover still says it is knocked out");
            if (_foe != null)
            {
                var enemy = BaseAI.IsEnemy(_foe, boar);
                c.Put("enemy_after", enemy);
                // Once awake the boar should again count as a target, the reverse of the LeftAlone
                // check.
                c.Expect(enemy, "an enemy still leaves the tame alone after it got up");
            }
        }

        // ask for a pet and wait for the server's answer
        private static IEnumerator Ask(Character body, bool want)
        {
            // -1 marks that no answer has come yet; the loop below waits for the server to change
            // it.
            TamePets.LastCode = -1;
            TamePets.Ask(body, want);
            // Polls every quarter second for up to 15 s, then waits a little longer so the mark
            // reaches the boar before callers read IsPet. If no answer comes, LastCode stays -1
            // and the caller's checks fail.
            for (var waited = 0f; waited < 15f && TamePets.LastCode == -1; waited += 0.25f)
                yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(0.75f);
        }

        private static IEnumerator PetsOnly(TestPilot.Check c)
        {
            // Pets only with a limit of 20, so the limit cannot get in the way of marking one pet.
            yield return Settings(c, "Pets only", 10f, 20);
            Clear();
            var list = new List<Character>();
            // One boar on each side, three units apart, so the tame radius of one does not reach
            // the other.
            yield return Tames(c, list, -3f, 3f);
            if (!c.Expect(list.Count == 2, "two boars did not spawn")) yield break;
            var pet = list[0];
            var other = list[1];

            yield return Ask(pet, true);
            c.Put("answer", TamePets.LastText);
            c.Put("pet_marked", TamePets.IsPet(pet));
            if (!c.Expect(TamePets.IsPet(pet), "the boar did not become a pet: " +
                TamePets.LastText)) yield break;
            c.Expect(!TamePets.IsPet(other), "the other boar became a pet too");

            // Both boars take the same lethal blow at the same time, so only the pet mark can
            // explain any difference.
            Hurt(pet);
            Hurt(other);
            yield return new WaitForSeconds(1.5f);
            c.Put("pet_dead", Dead(pet));
            c.Put("pet_down", !Dead(pet) && TameKnockout.IsDown(pet));
            c.Put("other_dead", Dead(other));
            c.Expect(!Dead(pet) && TameKnockout.IsDown(pet),
                "the pet was not knocked out");
            c.Expect(Dead(other), "the tame that is not a pet did not die with Pets only");

            if (!Dead(pet))
            {
                var tame = pet.GetComponent<Tameable>();
                var hover = Hover(pet);
                c.Put("pet_hover", hover.Replace("\n", " | "));
                c.Expect(tame != null && hover.Contains(PilotKit.Plain(Loc.T("tamecare_pet_hover"))),
                    "the hover does not say it is a pet");

                // asking again takes the mark off; left on it would hold a
                // place for every later boar in the suite
                yield return Ask(pet, false);
                c.Put("unmark_answer", TamePets.LastText);
                c.Expect(!TamePets.IsPet(pet), "the pet mark did not come off");
            }
        }

        private static int Marked(List<Character> list)
        {
            var n = 0;
            foreach (var body in list) if (body != null && TamePets.IsPet(body)) n++;
            return n;
        }

        /// <summary>
        /// LastCode answers used here: 0 for a new mark, 1 for a mark taken off, and 2 for a mark
        /// refused at the limit.
        /// </summary>
        private static IEnumerator Limit(TestPilot.Check c)
        {
            yield return Settings(c, "Pets only", 10f, 20);
            Clear();
            var list = new List<Character>();
            // Waits a second after clearing before spawning the three boars.
            yield return new WaitForSeconds(1f);
            yield return Tames(c, list, -4f, 0f, 4f);
            if (!c.Expect(list.Count == 3, "three boars did not spawn")) yield break;
            var first = list[0];
            var second = list[1];
            var third = list[2];

            yield return Ask(first, true);
            // LastCount is how many pets the server counts for this player after the first mark,
            // which may include pets from outside this step.
            var counted = TamePets.LastCount;
            c.Put("first", TamePets.LastText);
            c.Put("pets_counted_after_first", counted);
            if (!c.Expect(TamePets.LastCode == 0 && TamePets.IsPet(first),
                "the first boar did not become a pet: " + TamePets.LastText)) yield break;

            // the limit leaves room for one more pet, then ask for the
            // other two boars
            var limit = counted + 1;
            yield return PilotKit.ServerCfg("1 - Quality of Life", "Pets per player", limit,
                () => TamePets.LimitNow == limit, c);
            c.Put("limit", limit);
            yield return Ask(second, true);
            c.Put("second", TamePets.LastText);
            c.Expect(TamePets.LastCode == 0 && TamePets.IsPet(second),
                "the second boar did not become a pet under the limit");
            yield return Ask(third, true);
            c.Put("third", TamePets.LastText);
            c.Put("third_code", TamePets.LastCode);
            c.Expect(TamePets.LastCode == 2,
                "the third pet was not refused at the limit");
            c.Expect(!TamePets.IsPet(third), "the third boar became a pet past the limit");
            c.Put("marked_of_three", Marked(list));
            c.Expect(Marked(list) == 2,
                "not exactly two of the three boars are pets");

            // Taking the first mark off should drop the count below the limit, so the third boar,
            // refused before, is expected to fit now.
            yield return Ask(first, false);
            c.Put("unmark", TamePets.LastText);
            c.Expect(TamePets.LastCode == 1 && !TamePets.IsPet(first),
                "the first pet did not come off");
            yield return Ask(third, true);
            c.Put("third_again", TamePets.LastText);
            c.Expect(TamePets.LastCode == 0 && TamePets.IsPet(third),
                "unmarking did not free a place");
            // Both remaining marks are taken off so no pet is left counted; the limit itself stays
            // at counted + 1 until the next step sets it again.
            yield return Ask(second, false);
            yield return Ask(third, false);
            c.Put("marked_at_end", Marked(list));
        }

        private static IEnumerator OffDies(TestPilot.Check c)
        {
            // The pet is marked under Pets only first, so the step can show that Off ignores the
            // mark.
            yield return Settings(c, "Pets only", 10f, 20);
            Clear();
            var list = new List<Character>();
            yield return Tames(c, list, -3f, 3f);
            if (!c.Expect(list.Count == 2, "two boars did not spawn")) yield break;
            yield return Ask(list[0], true);
            c.Put("pet_marked", TamePets.IsPet(list[0]));

            // Switching to Off after marking, with no unmarking, tests that a pet mark alone does
            // not spare a tame.
            yield return Settings(c, "Off", 10f, 20);
            c.Expect(!TameKnockout.On, "the setting did not turn off");
            Hurt(list[0]);
            Hurt(list[1]);
            yield return new WaitForSeconds(1.5f);
            c.Put("pet_dead", Dead(list[0]));
            c.Put("other_dead", Dead(list[1]));
            c.Expect(Dead(list[0]), "a pet still went down with the setting off");
            c.Expect(Dead(list[1]), "a tame still went down with the setting off");
        }
    }
}
