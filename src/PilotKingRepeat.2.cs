/*
 * Registers a suite under "kingrepeat" whose tests run in this order: setup, checks on the pure
 * rule functions, a fixed number of shrine falls, a check across all falls, a night King test, and
 * tidy-up. Static fields carry state between the tests: the spawned shrine, the two night config
 * values read in Setup and restored in Done, and Rolls, which receives the LastRoll string from
 * each fall that gets past its kill. Each fall uses a Lost Head on the shrine altar, waits for a
 * King marked as coming from the shrine, moves the player near him and damages him until he dies.
 * It then checks the logged loot, the roll, the ground drops and the empty-fall count, and removes
 * the drops. Sure relies on Rolls holding exactly Falls entries, and Done relies on the values
 * Setup saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    // The King is felled three times in a row. Each time he must come from the
    // shrine, the mod code must log his loot and roll for a weapon, and his
    // trophy must drop. After the first fall a sure weapon is owed, and it must
    // come. The night King rests only after a real kill, not after being sent off.
    internal static class PilotKingRepeat
    {
        private const string S = "kingrepeat";
        /// <summary>
        /// Sets the number of Fall tests, the count Sure expects, and the last fall, after which
        /// SetDry is not called.
        /// </summary>
        private const int Falls = 3;

        /// <summary>
        /// Set in Setup, read by Summon, and removed in Done. It is reset to null at suite start so
        /// a shrine from an earlier run is never reused.
        /// </summary>
        private static GameObject _shrine;
        /// <summary>
        /// Holds the config value from before the suite; Done writes it back and uses false when it
        /// is null.
        /// </summary>
        private static object _nightWas;
        private static object _alwaysWas;
        /// <summary>
        /// Static so it survives across tests, and cleared at suite start so earlier runs do not
        /// add to the count.
        /// </summary>
        private static readonly List<string> Rolls = new List<string>();

        internal static void Register() { TestPilot.Suites[S] = Suite; }

        private static IEnumerator Suite(TestPilot t)
        {
            HallowSeason.TestOpen = true;
            Rolls.Clear();
            _shrine = null;

            yield return t.Run(S, "Hallow Hunt on, a shrine in the forest and a clean weapon count",
                delegate(TestPilot.Check c) { return Setup(c); }, 90f);

            yield return t.Run(S, "the weapon rules on paper",
                delegate(TestPilot.Check c) { return Paper(c); }, 20f);

            for (int i = 1; i <= Falls; i++)
            {
                int fall = i;
                yield return t.Run(S, "fall " + fall + ": called by a Lost Head, killed, loot logged and a weapon rolled",
                    delegate(TestPilot.Check c) { return Fall(c, fall); }, 120f);
            }

            yield return t.Run(S, "three falls never leave you empty",
                delegate(TestPilot.Check c) { return Sure(c); }, 20f);

            yield return t.Run(S, "the night King rests only after a real kill",
                delegate(TestPilot.Check c) { return Night(c); }, 120f);

            yield return t.Run(S, "tidy up",
                delegate(TestPilot.Check c) { return Done(c); }, 60f);
        }

        /// <summary>
        /// With true, debug time is turned on at time 0; with false, it is turned off. Without an
        /// EnvMan instance this does nothing.
        /// </summary>
        private static void Clock(bool night)
        {
            if (EnvMan.instance == null) return;
            EnvMan.instance.m_debugTimeOfDay = night;
            EnvMan.instance.m_debugTime = 0f;
        }

        private static IEnumerator Setup(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(p);

            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
            // Read before the next lines change "Hallow night", so Done can put back the player's
            // own setting.
            _nightWas = PilotKit.CfgGet("0 - Features", "Hallow night");
            _alwaysWas = PilotKit.CfgGet("6 - World", "Hallow night always");
            c.Put("night_was", _nightWas);
            c.Put("always_was", _alwaysWas);

            // The shrine is tested away from the Hallow night.
            PilotKit.Cfg("0 - Features", "Hallow night", false);
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");

            HallowLoot.Apply();
            HallowShrine.Apply();
            HallowNight.Reset();
            // Kings near the player are sent off before the shrine spawns, and again after it has
            // stood for a second, so fall 1 starts with no King left over from setup.
            HallowKingSummon.Clear(p.transform.position);
            HallowLegends.Forget(p);
            PilotDev5.ClearAround(p.transform.position, 60f, p);
            Clock(true);
            yield return new WaitForSeconds(1f);

            _shrine = PilotKit.Spawn("MP_HallowShrine", PilotKit.Ahead(6f), 1);
            yield return new WaitForSeconds(1f);
            HallowKingSummon.Clear(p.transform.position);

            c.Put("hunt_on", HallowHunt.On);
            c.Put("night_on", HallowNight.On);
            c.Put("king_ready", HallowKing.Ready);
            c.Put("shrine", _shrine != null);
            // The starting empty-fall count, taken after Forget.
            c.Put("dry_start", HallowLegends.DryOf(p));

            c.Expect(HallowHunt.On, "Hallow Hunt did not come on");
            c.Expect(!HallowNight.On, "Hallow night stayed on, so a night King can walk into the shrine falls");
            c.Expect(HallowKing.Ready, "the Hallow King prefab is not ready");
            c.Expect(_shrine != null && _shrine.GetComponent<HallowShrine.Altar>() != null,
                "no Hallow Shrine to lay a head on");
            // Each weapon the roll can give must exist in ObjectDB, or a won weapon could never
            // drop.
            foreach (string weapon in HallowLegends.Prefabs)
                c.Expect(ObjectDB.instance.GetItemPrefab(weapon) != null, weapon + " is not in the game");
        }

        private static IEnumerator Paper(TestPilot.Check c)
        {
            HashSet<string> none = new HashSet<string>();
            HashSet<string> oneOwned = new HashSet<string>(new[] { "MP_Legend_ReapersHarvest" });
            HashSet<string> all = new HashSet<string>(HallowLegends.Prefabs);

            // The arguments are the weapon list, the set already owned, and a third value.
            // Expected results: with nothing owned and 1, Pick gives the scythe; with the scythe
            // owned and 0, it gives something else.
            c.Expect(HallowLegendMath.Pick(HallowLegends.Prefabs, none, 1) == "MP_Legend_ReapersHarvest",
                "the first weapon is not the King's scythe");
            c.Expect(HallowLegendMath.Pick(HallowLegends.Prefabs, oneOwned, 0) != "MP_Legend_ReapersHarvest",
                "a second scythe came before the other two");
            c.Expect(!HallowLegendMath.Won(0.99f, 0, false), "a high roll on the first fall gave a weapon");
            // A roll of 0.99 loses at an empty-fall count of 0 but wins at 2. This is why Fall
            // sets the count to 2 before every later fall, and why Sure expects a weapon from each
            // fall after the first.
            c.Expect(HallowLegendMath.Won(0.99f, 2, false), "the sure weapon did not come on fall " + Falls);
            c.Expect(!HallowLegendMath.Won(0.99f, 50, true), "with all three owned the sure weapon still fires");
            c.Expect(HallowLegendMath.OwnsAll(HallowLegends.Prefabs, all), "owning all three is not seen");

            // With a kill at 0 and 1800 as the last argument, 1000 must count as rested and 100
            // must not.
            c.Expect(HallowNightMath.Cooled(1000, 0, 1800), "half a day after a kill the night King is still resting");
            c.Expect(!HallowNightMath.Cooled(100, 0, 1800), "right after a kill the night King is not resting");

            // These values are recorded as written and are not read from the mod code.
            c.Put("chance", 0.34f);
            c.Put("pity_at", 3);
            yield return null;
        }

        /// <summary>
        /// Summon records whether a King already stood at the shrine and whether using the head
        /// worked, but fails nothing. Fall notices a failed summon when no King arrives.
        /// </summary>
        private static void Summon(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            HallowShrine.Altar altar = _shrine != null ? _shrine.GetComponent<HallowShrine.Altar>() : null;

            c.Put("king_standing_at_shrine", altar != null && HallowKingSummon.Standing(altar.transform.position));
            c.Put("night_on", HallowNight.On);

            PilotKit.Give("MP_HallowLostHead");
            ItemDrop.ItemData head = HallowLoot.FindHead(p);
            // The altar is used only when both the altar and the head were found.
            bool used = altar != null && head != null && altar.UseItem(p, head);
            c.Put("head_used", used);
        }

        private static IEnumerator Fall(TestPilot.Check c, int fall)
        {
            Player p = PilotKit.Me;
            PilotKit.Heal(p);
            Clock(true);

            // Sends off any King before the wait; the empty-fall count is read after the 11-second
            // wait, just before the summon.
            c.Put("kings_sent_off_first", HallowKingSummon.Clear(p.transform.position));

            yield return new WaitForSeconds(11f);
            int dryBefore = HallowLegends.DryOf(p);

            Summon(c);

            Character king = null;
            // Polls every half second for up to 40 seconds for a live shrine King within 120 m,
            // recording how many other Kings are in range.
            for (float w = 0f; w < 40f && king == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                int others;
                king = ShrineKing(p.transform.position, 120f, out others);
                c.Put("other_kings", others);
            }
            if (!c.Expect(king != null, "no King came from the shrine on fall " + fall)) yield break;

            ZNetView zn = king.GetComponent<ZNetView>();
            // Records the King's "MP_HallowKingFrom" value, or -1 when he has no valid network
            // view.
            c.Put("from", zn != null && zn.IsValid() ? zn.GetZDO().GetInt("MP_HallowKingFrom", 0) : -1);

            Vector3 died = king.transform.position;
            // MoveTowards steps from the King towards the player by at most 12 m. A player 30 m
            // away is placed 12 m from the King, 1 m up; a player already within 12 m lands on his
            // own spot.
            Vector3 near = Vector3.MoveTowards(died, p.transform.position, 12f);
            p.TeleportTo(near + Vector3.up, p.transform.rotation, false);
            yield return new WaitForSeconds(2f);

            // Cleared before the kill, so the polling below sees only this fall's values.
            HallowLegends.LastRoll = "";
            HallowLegends.LastLoot = "";

            died = king.transform.position;
            // Up to 120 hits half a second apart, about 60 seconds. `died` follows the King's last
            // position, and the Unity null check ends the loop if he is destroyed.
            for (int i = 0; i < 120 && king != null && !king.IsDead(); i++)
            {
                died = king.transform.position;
                king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("you_from_his_fall_m", PilotKit.F(Vector3.Distance(p.transform.position, died)));
            c.Expect(king == null || king.IsDead(), "he could not be killed on fall " + fall);

            yield return new WaitForSeconds(4f);
            // After 4 seconds, polls for up to 52 × 0.5 = 26 seconds for the loot log, then waits
            // one more second for the roll.
            for (int i = 0; i < 52 && string.IsNullOrEmpty(HallowLegends.LastLoot); i++)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);

            string rolled = HallowLegends.LastRoll;
            // Added even when empty, but a fall that ended early because no King came adds
            // nothing, so Sure then sees too few rolls.
            Rolls.Add(rolled);

            // Only drops within 25 m of the last place the King stood are counted.
            List<ItemDrop> lying = PilotKit.Near<ItemDrop>(died, 25f)
                .Where(d => d.m_itemData != null).ToList();
            List<string> names = lying.Select(d => Utils.GetPrefabName(d.gameObject)).ToList();

            c.Put("loot_logged", HallowLegends.LastLoot);
            c.Put("players_told", HallowLegends.LastTold);
            c.Put("roll", rolled);
            c.Put("dry_before", dryBefore);
            c.Put("dry_after", HallowLegends.DryOf(p));
            c.Put("lying", string.Join(", ", names.ToArray()));

            c.Expect(HallowLegends.LastLoot.Contains("MP_TrophyHallowKing"), "the fall did not log his trophy");
            c.Expect(HallowLegends.LastTold >= 1, "nobody was told to roll for a weapon");
            // An empty roll, "off" or "heard" is treated as the roll not having run.
            c.Expect(rolled.Length > 0 && rolled != "off" && rolled != "heard",
                "the weapon roll did not run: '" + rolled + "'");
            c.Expect(names.Contains("MP_TrophyHallowKing"), "no trophy on the ground on fall " + fall);
            // A rolled value that is a weapon prefab means a weapon was won: it must lie on the
            // ground and the empty-fall count must reset to 0. Any other value must raise the
            // count by exactly one.
            if (Array.IndexOf(HallowLegends.Prefabs, rolled) >= 0)
            {
                c.Expect(names.Contains(rolled), rolled + " was rolled but is not on the ground");
                c.Expect(HallowLegends.DryOf(p) == 0, "the empty fall count did not reset after a weapon");
            }
            else
                c.Expect(HallowLegends.DryOf(p) == dryBefore + 1, "the empty fall count did not go up");

            // Drops, the inventory and the player's weapon record are all cleared, so the next
            // fall starts fresh.
            foreach (ItemDrop d in lying)
                PilotKit.Remove(d.gameObject);
            PilotKit.ClearBag();
            HallowLegends.Forget(p);

            // The count is set to 2 before falls 2 and 3, which the checks in Paper say forces a
            // win. After the last fall it is left alone, so Done records what the last fall left.
            if (fall < Falls) HallowLegends.SetDry(p, 2);
        }

        /// <summary>
        /// Returns the first live "MP_HallowKing" within the radius whose "MP_HallowKingFrom" is 1.
        /// Every other King in range counts as another, including a second shrine King and any King
        /// without a valid view, which reads as 0.
        /// </summary>
        private static Character ShrineKing(Vector3 at, float radius, out int others)
        {
            others = 0;
            Character hit = null;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "MP_HallowKing") continue;
                if (Vector3.Distance(c.transform.position, at) > radius) continue;
                ZNetView zn = c.GetComponent<ZNetView>();
                int from = zn != null && zn.IsValid() ? zn.GetZDO().GetInt("MP_HallowKingFrom", 0) : 0;
                if (from == 1 && hit == null) hit = c;
                else others++;
            }
            return hit;
        }

        private static IEnumerator Sure(TestPilot.Check c)
        {
            c.Put("rolls", string.Join(" | ", Rolls.ToArray()));
            c.Expect(Rolls.Count == Falls, "only " + Rolls.Count + " falls happened");
            // Skip(1) leaves out fall 1, where no sure weapon is owed yet.
            int weapons = Rolls.Skip(1).Count(r => Array.IndexOf(HallowLegends.Prefabs, r) >= 0);
            c.Expect(weapons == Rolls.Count - 1, "with the sure weapon owed, " + (Rolls.Count - 1 - weapons) +
                " fall(s) still gave nothing");
            yield return null;
        }

        private static IEnumerator Night(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Both night settings are switched on here; Done puts back the values Setup saved.
            c.Put("night_cfg", PilotKit.Cfg("0 - Features", "Hallow night", true));
            c.Put("always_cfg", PilotKit.Cfg("6 - World", "Hallow night always", true));
            HallowNight.Reset();
            Clock(true);
            yield return new WaitForSeconds(3f);

            HallowNight.King(true, p.transform.position);
            yield return new WaitForSeconds(3f);
            c.Put("first_king", HallowNight.KingId.ToString());
            // After sending him off, the loop waits up to 10 seconds for KingId to clear.
            HallowKingSummon.Clear(p.transform.position);

            // Sending him off is no kill, so no rest is started.
            float w = 0f;
            while (w < 10f && !HallowNight.KingId.IsNone()) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
            c.Put("gone_after_walk", HallowNight.GoneAt.ToString("0"));
            // A GoneAt below 0 means no kill time was recorded, so sending him off must leave it
            // there.
            c.Expect(HallowNight.GoneAt < 0, "sending him off counted as a kill and started his rest");
            c.Put("standing_after_walk", HallowNight.Standing());

            string again = HallowNight.King(true, p.transform.position);
            w = 0f;
            // Asks again every half second for up to 10 seconds while the answer is "standing"; an
            // empty answer is recorded as "rose".
            while (w < 10f && again == "standing") { yield return new WaitForSeconds(0.5f); again = HallowNight.King(true, p.transform.position); w += 0.5f; }
            c.Put("second_call", again.Length > 0 ? again : "rose");

            // Killed at a distance: he dies where he was, and it counts.
            Character king = null;
            w = 0f;
            // Looks for the King within 200 m for up to 30 seconds.
            while (w < 30f && king == null) { yield return new WaitForSeconds(0.5f); king = PilotLegend.FindNear("MP_HallowKing", p.transform.position, 200f); w += 0.5f; }
            if (!c.Expect(king != null, "the night King did not come back after he was sent off")) yield break;

            Vector3 near = Vector3.MoveTowards(king.transform.position, p.transform.position, 12f);
            p.TeleportTo(near + Vector3.up, p.transform.rotation, false);
            yield return new WaitForSeconds(2f);
            for (int i = 0; i < 120 && king != null && !king.IsDead(); i++)
            {
                king.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }

            w = 0f;
            // Waits up to 10 seconds for a kill time to be set; the next call must then answer
            // "cooldown".
            while (w < 10f && HallowNight.GoneAt < 0) { yield return new WaitForSeconds(0.5f); w += 0.5f; }
            string rested = HallowNight.King(false, null);

            c.Put("gone_after_kill", HallowNight.GoneAt.ToString("0"));
            c.Put("next_try", rested);
            c.Expect(HallowNight.GoneAt >= 0, "his fall was not seen as a kill");
            c.Expect(rested == "cooldown", "right after the kill the answer was '" + rested + "', not the rest");

            // Removes item drops within 40 m, so the night King's loot does not remain.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(p.transform.position, 40f).ToList())
                PilotKit.Remove(d.gameObject);
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            HallowKingSummon.Clear(p.transform.position);
            HallowLegends.Forget(p);

            // Restores both night settings from the values saved in Setup, using false when
            // nothing was read.
            PilotKit.Cfg("6 - World", "Hallow night always", _alwaysWas ?? false);
            PilotKit.Cfg("0 - Features", "Hallow night", _nightWas ?? false);
            HallowNight.Reset();
            if (_shrine != null) PilotKit.Remove(_shrine);
            PilotKit.ClearBag();
            // Turns debug time off, leaving the time of day to the game again.
            Clock(false);

            yield return PilotLegend.ClearArea(120f);
            // Records the empty-fall count left after Forget.
            c.Put("dry_end", HallowLegends.DryOf(p));
        }
    }
}
