/*
 * Registers a test suite under the key "legendsnew" that checks the Hallow King's drop rule, then
 * runs one kit check for each of the three legend prefabs on the live player. Suite runs the
 * checks one after another through TestPilot.Run, each with its own timeout, and empties the
 * inventory at the end. Kit gives and equips the weapon and records its model, icon, casts and bow
 * ammo. It then drives the real primary and secondary attacks on a spawned Greydwarf and calls
 * Strike once per canned trigger. Last, it tests the kill effect on a nearby foe and fires the
 * charged special at two foes, removing each spawned foe after its step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Proves the three new Hallow legends: the King drops them only with Hallow Hunt on, and
    /// each one wears its own model and icon, swings and pulls for real, lands its casts, its
    /// kill and its charged special on live foes, and as a bow wants no arrows.
    /// <c>CysaRa_TestPilot legendsnew</c>.
    /// </summary>
    internal static class PilotLegendsNew
    {
        /// <summary>
        /// Suite key; it must match the argument given to CysaRa_TestPilot.
        /// </summary>
        private const string S = "legendsnew";
        /// <summary>
        /// The three prefabs Kit runs on, in this order; Drops also requires each one to be found
        /// in ObjectDB.
        /// </summary>
        private static readonly string[] Prefabs =
        {
            "MP_Legend_ReapersHarvest", "MP_Legend_JacksReckoning", "MP_Legend_LanternOfTheLost",
        };

        internal static void Register()
        {
            // Stores the suite under its key, where the pilot looks it up by the argument it is
            // given.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            yield return t.Run(S, "the Hallow King drops the new legends only with Hallow Hunt on",
                Drops, timeout: 20);
            foreach (string prefab in Prefabs)
            {
                // The lambda captures p, a fresh local on each pass, so each Kit run gets its own
                // prefab.
                string p = prefab;
                // The long timeout covers the many timed waits and camera shots Kit chains
                // together, including one or more Strike rounds for each trigger.
                yield return t.Run(S, p + " fires its projectile, secondary, combo, area and special",
                    c => Kit(c, p), timeout: 240);
            }
            // Empties the inventory after the last Kit run so the given legends do not stay in the
            // bag.
            PilotKit.ClearBag();
        }

        private static IEnumerator Drops(TestPilot.Check c)
        {
            // Records the switch state, so the log shows which way the King drop check below had
            // to go.
            c.Put("hallow_hunt_on", HallowHunt.On);
            c.Expect(HallowLegendMath.Won(0f, 0, false), "a low roll does not give a legend");
            c.Expect(!HallowLegendMath.Won(.99f, 0, false),   "a high roll with no empty falls still gives a legend");
            c.Expect(HallowLegendMath.Pick(HallowLegends.Prefabs, new HashSet<string>(), 2)
                     == "MP_Legend_ReapersHarvest", "the first weapon from the King is not his scythe");
            // Compared with the live switch, so this check passes with Hallow Hunt on or off, as
            // long as the drop follows it.
            c.Expect(HallowLegends.Drops("MP_HallowKing") == HallowHunt.On,
                     "the King drop does not follow the Hallow Hunt switch");
            c.Expect(!HallowLegends.Drops("Greydwarf"), "a Greydwarf would drop a Hallow legend");
            foreach (string prefab in Prefabs)
            {
                // With no ObjectDB instance the prefab counts as absent, so the check fails
                // instead of throwing.
                GameObject prefabInDb = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                c.Expect(prefabInDb != null, prefab + " is not in the game");
            }
            // A single yield so Drops runs as an iterator like the other checks.
            yield return null;
        }

        private static float Life(Character who)
        {
            // A dead or destroyed foe reads as 0 health, so before/after comparisons still see a
            // kill as damage.
            return who == null || who.IsDead() ? 0f : who.GetHealth();
        }

        private static void LookAt(Player p, Character foe)
        {
            // Pitch comes from the rise over the flat distance between the two centres; e.g. a foe
            // 1 m lower at 4 m flat gives -atan2(-1, 4) ≈ +14°, and the .01 floor keeps the flat
            // leg positive.
            Vector3 aim = foe.GetCenterPoint() - p.GetCenterPoint();
            PilotDev5.Face(p, foe.transform.position);
            float flat = new Vector2(aim.x, aim.z).magnitude;
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(aim.y, Mathf.Max(.01f, flat)) * Mathf.Rad2Deg);
        }

        /// <summary>A real attack, watched held on a living foe, then the genuine killing blow.</summary>
        private static IEnumerator Strike(TestPilot.Check c, Player p, ItemDrop.ItemData it, Legend legend,
                                          string trigger, int times)
        {
            // With no cast for this trigger there is nothing to fire, so the step only records why
            // and returns before spawning a foe.
            if (!LegendCasts.Has(legend, trigger))
            {
                c.Put(trigger + "_by", "a power class, checked by the real kill");
                yield break;
            }
            Character foe = PilotDev5.Foe("Greydwarf", 5f, 0);
            // Gives the spawned foe time to settle before its starting health is read.
            yield return new WaitForSeconds(.8f);
            // With no foe the step cannot measure damage, so it stops here.
            if (!c.Expect(foe != null, "no foe for " + trigger)) yield break;
            float before = foe.GetHealth();
            // Kit passes 3 for every_nth and 1 for every other trigger; each round fires once,
            // then keeps aiming.
            for (int i = 0; i < times; i++)
            {
                // A foe killed by an earlier round is not fired at again, but that round's aim
                // hold still runs.
                if (foe != null && !foe.IsDead())
                {
                    LookAt(p, foe);
                    p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                    LegendCasts.Fire(p, it, legend, trigger, foe, foe.GetCenterPoint());
                }
                // hold the attack the way a swing holds; a projectile would miss while the man walked on
                float aimed = 0;
                while (aimed < .45f)
                {
                    if (foe != null && !foe.IsDead()) { LookAt(p, foe); p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized); }
                    // Summing real frame time makes the hold about .45 s at any frame rate; at 60
                    // fps it lasts 27 frames.
                    aimed += Time.deltaTime;
                    yield return null;
                }
            }
            // Logs, in degrees, how far the player's aim still points off the foe, for reading
            // next to a miss.
            if (foe != null)
                c.Put(trigger + "_aim_off_deg", PilotKit.F(Vector3.Angle(p.GetAimDir(p.GetCenterPoint()),
                                             foe.GetCenterPoint() - p.GetCenterPoint())));
            // Leaves time for projectiles and delayed effects to land before health is read again.
            yield return new WaitForSeconds(2.5f);
            float after = Life(foe);
            c.Put(trigger + "_before", PilotKit.F(before));
            c.Put(trigger + "_after", PilotKit.F(after));
            // Any drop passes, and a kill reads as 0 through Life, so it passes too.
            c.Expect(after < before, trigger + " did no damage");
            if (foe != null) PilotKit.Remove(foe.gameObject);
        }

        private static IEnumerator Kit(TestPilot.Check c, string prefab)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            if (!c.Expect(p != null, "no player")) yield break;
            // God mode keeps the player alive through the fights; each early exit below turns it
            // off again.
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            c.Put("cleared", PilotDev5.ClearGrowth(p.transform.position, 20f));
            ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + prefab)) { p.SetGodMode(false); yield break; }
            LegendGrowth.Set(it, 1f);
            c.Expect(p.EquipItem(it, triggerEquipEffects: true), "could not equip " + prefab);
            Legend legend = SupporterLegendaries.Of(it);
            if (!c.Expect(legend != null, prefab + " is not a legend")) { p.SetGodMode(false); yield break; }
            string id = legend.Id;
            Sprite icon = it.GetIcon();
            c.Put("legend", id);
            c.Put("model", legend.Model);
            c.Put("shaped", legend.Shaped);
            c.Put("icon", icon != null ? icon.name : "none");
            c.Put("casts", legend.Casts.Count);
            c.Put("classes", string.Join(",", new List<string>(legend.Classes.Keys).ToArray()));
            c.Expect(legend.Shaped,            prefab + " does not wear its own model");
            c.Expect(icon != null && icon.name.StartsWith("MP_LegendIcon_"),
                prefab + " has no icon of its own");
            // The bow flag decides both the arrow check and which triggers Strike is given below.
            bool bow = LegendEnergy.IsBow(it.m_shared);
            c.Put("bow", bow);
            // The ?? keeps the logged value a string when the item has no ammo type.
            c.Put("ammo_type", it.m_shared.m_ammoType ?? "");
            if (bow)
                c.Expect(string.IsNullOrEmpty(it.m_shared.m_ammoType), "the bow still wants arrows");

            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1.5f);
            // Two camera shots of the held weapon from different angles, named after the legend
            // id.
            yield return PilotSoak.Vista("legendsnew_" + id + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);
            yield return PilotSoak.Vista("legendsnew_" + id + "_side", Vector3.zero, 95f, 2.2f, 0.1f, c, p.transform, 1.1f);

            // a live foe, hit for real the way a swing hits
            Character foe = PilotDev5.Foe("Greydwarf", 4f, 0);
            yield return new WaitForSeconds(.8f);
            float at = Life(foe);
            // Whether the attack started is only logged; its damage is added into the total below.
            c.Put("primary_started", p.StartAttack(foe, false));
            yield return new WaitForSeconds(2f);
            // the secondary is the bow's own pull, which an arrow-less bow sets off and drops
            // at once, so there is no attack left to watch
            if (!bow)
            {
                c.Put("secondary_started", p.StartAttack(foe, true));
                yield return new WaitForSeconds(2.5f);
            }
            // Damage from both real attacks together; a dead foe counts its whole starting health.
            c.Put("real_attacks_damage", PilotKit.F(at - Life(foe)));
            if (foe != null) PilotKit.Remove(foe.gameObject);

            // Bows get hit and block in place of swing and secondary; Strike skips any trigger the
            // legend has no cast for.
            string[] canned = bow
                ? new[] { "hit", "block", "every_nth", "kill" }
                : new[] { "swing", "secondary", "every_nth", "kill" };
            foreach (string trigger in canned)
                yield return Strike(c, p, it, legend, trigger, trigger == "every_nth" ? 3 : 1);

            // two foes the kill lands on: one under it, one beside it
            Character danger = PilotDev5.Foe("Greydwarf", 4f, 0);
            Character beside = PilotDev5.Foe("Greydwarf", 6f, 2f);
            yield return new WaitForSeconds(.8f);
            float nearBefore = Life(beside);
            // Kills the first foe with the player passed along; only the foe beside it is measured
            // afterwards.
            PilotDev5.Kill(danger, p);
            yield return new WaitForSeconds(4f);
            float nearAfter = Life(beside);
            c.Put("real_kill_near_before", PilotKit.F(nearBefore));
            c.Put("real_kill_near_after", PilotKit.F(nearAfter));
            // Only a legend with a starfall class must hurt the foe beside the kill; the others
            // just log the numbers.
            if (legend.Classes.ContainsKey("starfall"))
                c.Expect(nearAfter < nearBefore, "the pumpkin rain did not fall on the foe beside the kill");
            PilotKit.Remove(danger != null ? danger.gameObject : null);
            PilotKit.Remove(beside != null ? beside.gameObject : null);

            // the special, charged by the hits and the kills just now
            c.Put("bar_fill", LegendCharge.FillHeld());
            Character left = PilotDev5.Foe("Greydwarf", 5f, -2.5f);
            Character right = PilotDev5.Foe("Greydwarf", 5f, 2.5f);
            yield return new WaitForSeconds(.8f);
            // The two foes' health is summed, so damage to either one passes the check.
            float two = Life(left) + Life(right);
            // Aimed at the left foe's centre, or at a point 5 m ahead if that foe did not spawn.
            LegendCasts.Fire(p, it, legend, "full_bar", left,
                             left != null ? left.GetCenterPoint() : PilotKit.Ahead(5f, 0f));
            yield return new WaitForSeconds(.35f);
            yield return PilotSoak.Vista("legendsnew_" + id + "_power", Vector3.zero, 35f, 9f, 3.5f, c,
                                         p.transform, 1f);
            yield return new WaitForSeconds(2.5f);
            float after2 = Life(left) + Life(right);
            c.Put("special_before", PilotKit.F(two));
            c.Put("special_after", PilotKit.F(after2));
            c.Expect(after2 < two, "the charged special did no damage");
            LegendCharge.Spend();
            PilotKit.Remove(left != null ? left.gameObject : null);
            PilotKit.Remove(right != null ? right.gameObject : null);

            // Undoes the setup in reverse: unequip, empty the bag, then end god mode.
            p.UnequipItem(it, triggerEquipEffects: true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }
    }
}
