/*
 * Registers five test suites in TestPilot.Suites and provides them as coroutines for TestPilot to
 * run, then has the other pilot classes register theirs. The suites cover legendary weapons,
 * bosses and their drops, altar offerings, the oven and the Lodge plugin. Each suite yields
 * t.Run(suite, name, body, timeout); the body records values with c.Put and passes or fails with
 * c.Expect, and can be a lambda or another coroutine. Most bodies read a config value with
 * PilotKit.CfgGet, change it with PilotKit.Cfg, and write it back at the end. The only field,
 * _altarShift, carries over from one altar run to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test pilot suites for the legendary weapons, the bosses and their drops, the altars, the oven and the Lodge plugin.
    /// </summary>
    internal static class PilotLegend
    {
        /// <summary>
        /// Grows by 400 at the start of each Altar run and is not reset anywhere in this class.
        /// Four altars in one suite are therefore tried 400, 800, 1200 and 1600 m east of home, and
        /// a second run of the suite carries on from 2000 m.
        /// </summary>
        private static float _altarShift;

        /// <summary>
        /// Stores this class's five suite coroutines under their keys, then calls Register on the
        /// other pilot classes so they can add theirs.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["legend"] = Legends;
            TestPilot.Suites["bosses"] = BossSuite;
            TestPilot.Suites["altars"] = AltarSuite;
            TestPilot.Suites["oven"] = Oven;
            TestPilot.Suites["megin"] = Megin;
            PilotVetr.Register();
            PilotVillage.Register();
            PilotArmour.Register();
            PilotHraevengr.Register();
            PilotHallowKing.Register();
            PilotVellerel.Register();
            PilotJack.Register();
            PilotJarlShots.Register();
            PilotLanteno.Register();
            PilotArmourShots.Register();
            PilotBossLoot.Register();
            PilotBossRewards.Register();
            PilotRedOne.Register();
            PilotFar.Register();
            PilotShots.Register();
            PilotSieges.Register();
            PilotAuditMisc.Register();
        }

        /// <summary>What a console command answered, for putting in a check.</summary>
        internal static string Ask(params string[] args)
        {
            // Diagnostics.Answer gives the console reply as lines. A null reply is treated as no
            // lines, so Ask then returns PilotKit.Plain of an empty string rather than throwing.
            List<string> lines = Diagnostics.Answer(args);
            return PilotKit.Plain(string.Join("\n", (lines ?? new List<string>()).ToArray()));
        }

        // "legend" - every legendary in some state, then each one's powers against a training dummy before it goes away.

        private static Legend LegendOf(ItemDrop.ItemData item) => SupporterLegendaries.Of(item);

        /// <summary>
        /// Collects every item LegendTest.Is accepts, first from the player's bag and then from
        /// each container within 12 m of the player. Containers whose inventory is null are
        /// skipped.
        /// </summary>
        private static List<ItemDrop.ItemData> TestCopies()
        {
            List<ItemDrop.ItemData> list = PilotKit.Bag.GetAllItems().Where(LegendTest.Is).ToList();
            foreach (Container box in PilotKit.Near<Container>(PilotKit.Me.transform.position, 12f))
                if (box.GetInventory() != null) list.AddRange(box.GetInventory().GetAllItems().Where(LegendTest.Is));
            return list;
        }

        private static IEnumerator Legends(TestPilot t)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // The command should hand out one test copy for each legendary that is neither Held
            // nor a prefab ending in "_Test". For example, 10 legendaries with 2 Held and 1
            // "_Test" prefab should give 7 copies.
            yield return t.Run("legend", "legend test all", c =>
            {
                string answer = Ask("legend", "test", "all");
                c.Put("answer", answer);
                List<ItemDrop.ItemData> copies = TestCopies();
                c.Put("copies", copies.Count);
                int offered = SupporterLegendaries.All.Count(l => !l.Held && !l.Prefab.EndsWith("_Test", StringComparison.Ordinal));
                c.Put("offered", offered);
                c.Expect(copies.Count == offered, copies.Count + " test copies for " + offered + " offered legendaries");
                // Every copy must be grown past 0.99 and at waking level 5; one copy short of
                // either fails the whole check.
                c.Expect(copies.All(i => LegendGrowth.Grown(i) > 0.99f && LegendWaking.Level(i) == 5),
                    "some test copies are not fully grown and awake");
            });

            // The copies are read again outside the check, because the list built inside the
            // lambda is not kept.
            List<ItemDrop.ItemData> all = TestCopies();
            List<Container> boxes = PilotKit.Near<Container>(p.transform.position, 12f);
            // Copies already in the bag stay there. Copies that ended up only in nearby boxes are
            // taken out of those inventories but stay in `all`, so Powers adds them to the bag
            // later. After that, the boxes themselves are removed.
            foreach (ItemDrop.ItemData item in all.ToList())
            {
                if (PilotKit.Bag.ContainsItem(item)) continue;
                foreach (Container box in boxes)
                    if (box.GetInventory().ContainsItem(item)) box.GetInventory().RemoveItem(item);
            }
            foreach (Container box in boxes) PilotKit.Remove(box.gameObject);

            // One Troll dummy is shared by every Powers run, and it gets five frames to settle
            // before the first hit.
            Character troll = PilotLoot.Dummy("Troll", 3.5f);
            yield return PilotKit.Frames(5);

            foreach (ItemDrop.ItemData item in all)
            {
                Legend legend = LegendOf(item);
                // The label for the check name falls back from the legend's prefab to the item's
                // drop prefab name, and then to its shared name.
                string label = legend != null ? legend.Prefab : (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
                // An earlier run may have killed the dummy, so a new one is spawned before this
                // item's run.
                if (troll == null || troll.IsDead())
                {
                    troll = PilotLoot.Dummy("Troll", 3.5f);
                    yield return PilotKit.Frames(5);
                }
                // The troll is passed by value. A replacement spawned inside Powers does not
                // change this local, which is why the dead-or-null test above is repeated for
                // every item.
                yield return t.Run("legend", "powers " + label, c => Powers(t, c, item, legend, troll), 60f);
                // Taking the copy off and out of the bag after each run means the next run starts
                // with only its own legendary. The unequip skips equip effects.
                if (PilotKit.Bag.ContainsItem(item))
                {
                    if (item.m_equipped) p.UnequipItem(item, triggerEquipEffects: false);
                    PilotKit.Bag.RemoveItem(item);
                }
            }

            yield return t.Run("legend", "Wayfinder shape switch", c => Wayfinder(c), 60f);
            yield return t.Run("legend", "dormant legendary wakes and grows", c => Dormant(c), 60f);

            // Removes the dummy, empties the bag, and clears item drops within 40 m that the casts
            // or kills left behind.
            if (troll != null) PilotKit.Remove(troll.gameObject);
            PilotKit.ClearBag();
            foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(p.transform.position, 40f)) PilotKit.Remove(drop.gameObject);
        }

        /// <summary>
        /// Needs a known legend and room in the bag. All gear is unequipped, and one frame passes
        /// before equipping, so the legendary is the only item held when its casts fire.
        /// </summary>
        private static IEnumerator Powers(TestPilot t, TestPilot.Check c, ItemDrop.ItemData item, Legend legend, Character troll)
        {
            Player p = PilotKit.Me;
            if (!c.Expect(legend != null, "not a known legendary")) yield break;
            if (!PilotKit.Bag.ContainsItem(item) && !PilotKit.Bag.AddItem(item)) { c.Fail("no room in the bag"); yield break; }
            p.UnequipAllItems();
            yield return null;
            c.Expect(p.EquipItem(item, triggerEquipEffects: true), "could not equip");
            yield return PilotKit.Frames(3);

            c.Put("grown", LegendGrowth.Grown(item));
            c.Put("level", LegendWaking.Level(item));
            c.Put("moves", PilotKit.Plain(LegendForms.Moves(item.m_shared)));
            // Only shaped legendaries listed in LegendStaffHold.Upright must stand upright and sit
            // in the right hand. The "upright" value combines both tests, and the two Expects
            // report each one separately.
            if (legend.Shaped && LegendStaffHold.Upright.Contains(legend.Prefab))
            {
                c.Put("upright", LegendStaffHold.Stands(legend, item.m_shared) && GameAccess.RightItem(p) == item);
                c.Put("cast", Anim(item));
                c.Expect(LegendStaffHold.Stands(legend, item.m_shared), "not held upright like the game's staves");
                c.Expect(GameAccess.RightItem(p) == item, "the staff is not in the right hand");
            }
            c.Put("tooltip_len", PilotKit.Tooltip(item).Length);

            if (troll == null || troll.IsDead())
            {
                troll = PilotLoot.Dummy("Troll", 3.5f);
                yield return PilotKit.Frames(5);
            }
            // Restoring full health first makes `before` the maximum, so troll_lost measures only
            // what this run did.
            troll.SetHealth(troll.GetMaxHealth());
            Vector3 point = troll.transform.position + Vector3.up;
            float before = troll.GetHealth();
            // Six hits built by PilotKit.Hit, 0.1 s apart. After them, each of the six trigger
            // kinds fires once, 0.15 s apart, so the whole sequence lasts about 1.5 s.
            for (int i = 0; i < 6; i++)
            {
                troll.Damage(PilotKit.Hit(p, 10f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.1f);
            }
            foreach (string kind in new[] { "swing", "secondary", "hit", "every_nth", "block", "parry" })
            {
                LegendCasts.Fire(p, item, legend, kind, troll, point);
                yield return new WaitForSeconds(0.15f);
            }

            // Fills the charge bar with a large amount, waits one frame, records whether it reads
            // as filled, and then fires the full-bar cast.
            LegendCharge.Fill(p, legend, 10000);
            yield return null;
            c.Put("bar_filled", LegendCharge.Filled);
            LegendCasts.Fire(p, item, legend, "full_bar", troll, point);
            // For bars released by holding a key, TurnKey is pressed virtually every frame until
            // 1.6 s of frame time has passed (about 96 frames at 60 fps). The bar is then read
            // again to see whether the hold spent it.
            if (legend.Bar != null && legend.Bar.Release == "hold_key")
            {
                for (float held = 0f; held < 1.6f; held += Time.deltaTime)
                {
                    CysaRa.Patches.VirtualKeys.Press(LegendForms.TurnKey.Value);
                    yield return null;
                }
                c.Put("bar_after_hold", LegendCharge.Filled);
            }

            // The 1.5 s pause gives earlier casts time to play out before the kill cast fires.
            yield return new WaitForSeconds(1.5f);
            LegendCasts.Fire(p, item, legend, "kill", troll, point);
            yield return new WaitForSeconds(0.5f);
            // A troll destroyed in the meantime compares equal to null under Unity's object
            // equality, so its whole starting health counts as lost.
            c.Put("troll_lost", before - (troll != null ? troll.GetHealth() : 0f));
            PilotKit.Heal(p);
            if (troll != null && !troll.IsDead()) troll.SetHealth(troll.GetMaxHealth());
            p.UnequipItem(item, triggerEquipEffects: true);
            if (LegendForms.Greater && legend.Form != null) c.Note("left in its great shape");
        }

        /// <summary>
        /// Returns "?" when the item has no attack or the attack has no animation name. This keeps
        /// the recorded shape strings from being null.
        /// </summary>
        private static string Anim(ItemDrop.ItemData item)
        {
            return item.m_shared.m_attack?.m_attackAnimation ?? "?";
        }

        /// <summary>Turning the Wayfinder swaps its shape, and the moves come from the shape it is in.</summary>
        private static IEnumerator Wayfinder(TestPilot.Check c)
        {
            // The item starts fully grown, so the form switch is tested without growth limits.
            // Each turn waits five frames before the shape is read.
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            ItemDrop.ItemData w = PilotKit.Give("MP_Legend_WeltetiaWayfinder", 1, 1);
            if (!c.Expect(w != null, "could not give MP_Legend_WeltetiaWayfinder")) yield break;
            LegendGrowth.Set(w, 1f);
            p.EquipItem(w, triggerEquipEffects: true);
            yield return PilotKit.Frames(5);
            string form0 = Anim(w) + "/" + w.m_shared.m_itemType;
            string moves0 = Ask("legend", "moves");

            bool t1 = LegendForms.Turn(p, w);
            yield return PilotKit.Frames(5);
            // Turning may leave a different item data as the current weapon, so the shape is read
            // from GetCurrentWeapon, falling back to the original item.
            ItemDrop.ItemData now = p.GetCurrentWeapon() ?? w;
            string form1 = Anim(now) + "/" + now.m_shared.m_itemType;
            string moves1 = Ask("legend", "moves");
            bool great1 = LegendForms.Greater;

            bool t2 = LegendForms.Turn(p, now);
            yield return PilotKit.Frames(5);
            now = p.GetCurrentWeapon() ?? w;
            string form2 = Anim(now) + "/" + now.m_shared.m_itemType;
            string moves2 = Ask("legend", "moves");
            // The form index stored on the player's ZDO after two turns is recorded alongside the
            // results, to show what is kept on the network object.
            int zd = p.GetComponent<ZNetView>().GetZDO().GetInt("MP_LegendForm", 0);

            c.Put("form0", form0); c.Put("form1", form1); c.Put("form2", form2);
            c.Put("moves0", moves0); c.Put("moves1", moves1); c.Put("moves2", moves2);
            c.Put("zdo_form_after_two_turns", zd);
            c.Expect(t1 && t2, "Turn returned " + t1 + " then " + t2);
            // The expected cycle is spear_poke, then atgeir with LegendForms.Greater set, then
            // spear_poke again. A Turn that returns false fails the first check, even if the
            // shapes look right.
            c.Expect(form0.StartsWith("spear_poke", StringComparison.Ordinal), "first shape is " + form0 + ", want spear_poke");
            c.Expect(form1.StartsWith("atgeir", StringComparison.Ordinal) && great1, "second shape is " + form1 + " (great " + great1 + "), want atgeir");
            c.Expect(form2.StartsWith("spear_poke", StringComparison.Ordinal), "third shape is " + form2 + ", want spear_poke");
        }

        /// <summary>With dormant on a new legendary starts asleep; awaken wakes it, and grow raises its kill share and stage.</summary>
        private static IEnumerator Dormant(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            // The dormant setting is saved before it is forced on, and written back only if it had
            // a value. A new Skofnung is then given and equipped.
            object was = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);
            ItemDrop.ItemData skof = PilotKit.Give("MP_Legend_Skofnung", 1, 1);
            if (!c.Expect(skof != null, "could not give MP_Legend_Skofnung")) yield break;
            p.EquipItem(skof, triggerEquipEffects: true);
            yield return null;

            // The legendary should start asleep. It should then wake with "legend awaken", reach
            // at least stage 3 at 50% growth, and reach above 0.99 growth at level 5 with "grow
            // max".
            bool asleep = !LegendWaking.Awake(skof);
            int level0 = LegendWaking.Level(skof);
            string awaken = Ask("legend", "awaken");
            bool awake = LegendWaking.Awake(skof);
            string grow = Ask("legend", "grow", "50%");
            float half = LegendGrowth.Grown(skof);
            int stage = LegendWaking.Level(skof);
            string grow2 = Ask("legend", "grow", "max");
            float full = LegendGrowth.Grown(skof);
            int stage2 = LegendWaking.Level(skof);

            c.Put("asleep_at_start", asleep); c.Put("level_at_start", level0);
            c.Put("awaken", awaken); c.Put("grow50", grow + " -> " + half + " level " + stage);
            c.Put("growmax", grow2 + " -> " + full + " level " + stage2);
            c.Expect(asleep, "a new legendary is awake with dormant on");
            c.Expect(awake, "legend awaken did not wake it");
            // grow 50% lands right on the threshold, and reaching a stage counts as crossing it, so the combo is
            // already switched on when the Core sits at exactly half.
            c.Expect(stage >= 3, "grow 50% gave kill share " + half + " and stage " + stage + ", want the combo stage (3) that opens at half");
            c.Expect(full > 0.99f && stage2 == 5, "grow max gave " + full + " level " + stage2);
            if (was != null) PilotKit.Cfg("6 - World", "Legendaries start dormant", was);
        }

        // "bosses" - every boss, its drops, its trophy and a chest, measured while it fights.

        /// <summary>The first living character of a prefab within range.</summary>
        internal static Character FindNear(string prefab, Vector3 at, float radius)
        {
            // Returns the first match in GetAllCharacters order, not the nearest one. Dead
            // characters and other prefabs are ignored, and the distance uses the full 3D
            // position.
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, at) <= radius) return c;
            return null;
        }

        /// <summary>
        /// Each row holds the boss prefab and the console verb that summons it. An empty verb, as
        /// for MP_RedOne, makes Boss raise it through BossOrigin.Raise instead.
        /// </summary>
        private static readonly string[][] Bosses = new[]
        {
            new[] { "MP_Mosskin", "mosskin" },
            new[] { "MP_Gravejarl", "gravejarl" },
            new[] { "MP_Vordr", "vordr" },
            new[] { "MP_RedOne", "" },
            new[] { "MP_Ulfarr", "ulfarr" },
            new[] { "MP_Hraevengr", "hraevengr" },
            new[] { "MP_Bokr", "bokr" },
            new[] { "MP_Thogn", "thogn" },
        };

        private static IEnumerator BossSuite(TestPilot t)
        {
            // With loot turned on and the boss chest off, drops land on the ground where the drop
            // loop can count them. A 60 s settle comes first.
            PilotLoot.LootOn();
            object chestWas = PilotKit.CfgGet("6 - World", "Boss loot in a chest");
            PilotKit.Cfg("6 - World", "Boss loot in a chest", false);    // the drops then stay on the ground, to be counted
            yield return PilotKit.Settle(60f);

            // Each boss gets a 150 s run. Afterwards, everything within 60 m is cleared and there
            // is a 2 s pause, so no leftover boss or drop is counted for the next one.
            foreach (string[] b in Bosses)
            {
                string prefab = b[0], verb = b[1];
                yield return t.Run("bosses", "summon fight kill " + prefab, c => Boss(t, c, prefab, verb, chestWas), 150f);
                yield return ClearArea(60f);
                yield return new WaitForSeconds(2f);
            }
            // The chest setting is restored to its earlier value, or to false if it had none.
            PilotKit.Cfg("6 - World", "Boss loot in a chest", chestWas ?? false);
        }

        /// <summary>
        /// The boxes near a point that were not there before, each with what it holds.
        /// </summary>
        internal static string BoxesBeside(Vector3 at, float radius, HashSet<int> before)
        {
            // Each new box is shown as "prefab[itemxN itemxM]", and boxes are joined with ", ". A
            // null `before` set lists every box in range, and an empty result means no new box
            // appeared.
            List<string> shown = new List<string>();
            foreach (Container box in PilotKit.Near<Container>(at, radius))
            {
                if (box == null || box.GetInventory() == null) continue;
                if (before != null && before.Contains(box.GetInstanceID())) continue;
                string contents = string.Join(" ", box.GetInventory().GetAllItems()
                    .Select(d => (d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name) + "x" + d.m_stack).ToArray());
                shown.Add(Utils.GetPrefabName(box.gameObject) + "[" + contents + "]");
            }
            return string.Join(", ", shown.ToArray());
        }

        /// <summary>Removes every creature but players within the radius of the player, and the drops lying there, then heals.</summary>
        internal static IEnumerator ClearArea(float radius)
        {
            Player p = PilotKit.Me;
            // The character list is copied with ToList, so removing objects cannot disturb the
            // enumeration. Players are always skipped. Other characters are removed only within
            // the radius of the local player.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c is Player) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) <= radius) PilotKit.Remove(c.gameObject);
            }
            foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(p.transform.position, radius)) PilotKit.Remove(drop.gameObject);
            // Three frames pass so the removals take effect before the player is healed.
            yield return PilotKit.Frames(3);
            PilotKit.Heal(p);
        }

        private static IEnumerator Boss(TestPilot t, TestPilot.Check c, string prefab, string verb, object chestWas)
        {
            Player p = PilotKit.Me;
            // Hraevengr is skipped, not failed, when its feature is off. The skip message says the
            // setting only takes hold when the world loads.
            if (prefab == "MP_Hraevengr" && !Hraevengr.On)
            {
                c.Skip("Hraevengr boss is off in this config, and it only takes hold when the world loads");
                yield break;
            }
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            Vector3 home = p.transform.position;
            c.Put("boss_chest_setting_before_suite", chestWas ?? "missing");
            c.Put("boss_chest_on", BossChest.On);

            // The boxes already here, so that only the ones that turn up with the kill are listed.
            HashSet<int> boxesBefore = new HashSet<int>((from b in PilotKit.Near<Container>(home, 80f) where b != null select b.GetInstanceID()));

            if (PilotKit.Prefab(prefab) == null) { c.Fail(prefab + " is not in ZNetScene (is its setting on before the world loaded?)"); yield break; }
            string summon;
            // A summon verb goes through the console. Otherwise the prefab is raised 12 m ahead of
            // the player through BossOrigin.Raise.
            if (verb.Length > 0) summon = Ask(verb);
            else { BossOrigin.Raise(PilotKit.Prefab(prefab), PilotKit.Ahead(12f, 0f), Quaternion.identity); summon = "raised through BossOrigin.Raise"; }
            c.Put("summon", summon);

            Character boss = null;
            // Polls every 0.5 s for up to 25 s, which is at most 50 polls, for a living boss
            // within 120 m of the player.
            for (float waited = 0f; waited < 25f && boss == null; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = FindNear(prefab, p.transform.position, 120f);
            }
            if (!c.Expect(boss != null, prefab + " never appeared within 25 s")) yield break;
            c.Put("boss_health", boss.GetMaxHealth());

            // Ten seconds of light hits while the cost is measured.
            t.StartMeasure();
            float fought = 0f;
            // Up to twenty hits at 0.5 s intervals inside the measurement window. If the boss dies
            // early, the loop stops and the window is shorter.
            while (fought < 10f && boss != null && !boss.IsDead())
            {
                boss.Damage(PilotKit.Hit(p, 30f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
                fought += 0.5f;
            }
            foreach (KeyValuePair<string, string> row in t.StopMeasure()) c.Put("fight_" + row.Key, row.Value);
            Vector3 died = boss != null ? boss.transform.position : home;

            // The count of living bosses of this prefab is taken just before the kill, to show
            // whether the summon produced more than one.
            int aliveBefore = Character.GetAllCharacters().Count(ch => ch != null && !ch.IsDead() && Utils.GetPrefabName(ch.gameObject) == prefab);
            c.Put("bosses_alive_before_kill", aliveBefore);

            // Kill hits come every 0.5 s for at most 60 s. `died` follows the boss each time, so
            // the drops are searched for where it last stood.
            float killing = 0f;
            while (boss != null && !boss.IsDead() && killing < 60f)
            {
                died = boss.transform.position;
                boss.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
                killing += 0.5f;
            }
            c.Put("kill_seconds", killing);
            bool down = boss == null || boss.IsDead();
            c.Expect(down, prefab + " still standing after " + killing + " s of 50000 hits (health "
                + (boss != null ? boss.GetHealth().ToString() : "?") + ")");
            // The trophy name is the prefab with "Trophy" added, for example MP_MosskinTrophy. It
            // is only required when ObjectDB knows that item.
            string trophy = prefab + "Trophy";
            bool wantTrophy = ObjectDB.instance.GetItemPrefab(trophy) != null;

            // The drops can take a while after the death, so look for up to 30 s until the trophy and an
            // Epic or Legendary piece are there.
            List<string> drops = new List<string>();
            float looked = 0f;
            // Each second, the drops within 40 m of the death spot and the bag contents are listed
            // as "namexstack", with " tN" for a loot tier above 0. The loop stops once at least 6
            // s have passed and both the trophy and a tier 3 or 4 piece are present. It gives up
            // after 30 s.
            while (looked < 30f)
            {
                yield return new WaitForSeconds(1f);
                List<ItemDrop.ItemData> now = PilotKit.Near<ItemDrop>(died, 40f).Where(d => d.m_itemData != null).Select(d => d.m_itemData).ToList();
                // Pieces that went straight into the bag count as drops too.
                c.Put("picked_up_into_bag", PilotKit.Bag.GetAllItems().Count);
                now.AddRange(PilotKit.Bag.GetAllItems());
                drops = now.Select(d => (d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name) + "x" + d.m_stack + (LootRarity.TierOf(d) > 0 ? " t" + LootRarity.TierOf(d) : "")).ToList();
                bool trophyDown = !wantTrophy || drops.Any(d => d.StartsWith(trophy, StringComparison.Ordinal));
                bool fancyDown = drops.Any(d => d.Contains(" t3") || d.Contains(" t4"));
                if (looked >= 6f && trophyDown && fancyDown) break;
                looked += 1f;
            }
            // Adding one accounts for the wait made before `looked` grew. A break after the
            // seventh wait reports 7.
            c.Put("drops_after_s", looked + 1f);
            c.Put("loot_rarity_on", LootRarity.On);

            c.Put("drops", string.Join(", ", drops.ToArray()));
            c.Put("drop_count", drops.Count);
            c.Put("new_boxes_near_death", BoxesBeside(died, 40f, boxesBefore));
            c.Expect(drops.Count > 0, "no drops near where " + prefab + " died");
            if (wantTrophy) c.Expect(drops.Any(d => d.StartsWith(trophy, StringComparison.Ordinal)), "no " + trophy + " in the drops");
            c.Expect(drops.Any(d => d.Contains(" t3") || d.Contains(" t4")), "no Epic or Legendary piece with Loot rarity on");
            c.Put("player_alive", !p.IsDead());
            // The player is put straight back at the start position, without teleporting, for the
            // next boss.
            p.transform.position = home;
        }

        // "altars" - using the offering at a spot with nothing near it, so that is what is being measured.

        private static readonly string[][] Altars = new[]
        {
            new[] { "MP_UlfarrAltar", "MP_UnfedPortion", "defeated_dragon", "MP_Ulfarr" },
            new[] { "MP_HraevengrAltar", "MP_UnpaidRing", "defeated_dragon", "MP_Hraevengr" },
            new[] { "MP_BokrAltar", "MP_TornLedger", "defeated_goblinking", "MP_Bokr" },
            new[] { "MP_ThognAltar", "MP_FourthHorn", "defeated_queen", "MP_Thogn" },
        };

        private static IEnumerator AltarSuite(TestPilot t)
        {
            // Turns on all four boss features and keeps their earlier values. Each altar gets a
            // 150 s run, followed by clearing 150 m around the player.
            PilotLoot.LootOn();
            string[] bosses = { "Ulfarr boss", "Hraevengr boss", "Bokr boss", "Thogn boss" };
            object[] was = bosses.Select(b => PilotKit.CfgGet("0 - Features", b)).ToArray();
            foreach (string b in bosses) PilotKit.Cfg("0 - Features", b, true);
            yield return new WaitForSeconds(1f);

            foreach (string[] alt in Altars)
            {
                yield return t.Run("altars", "offer at " + alt[0], c => Altar(c, alt[0], alt[1], alt[2], alt[3]), 150f);
                yield return ClearArea(150f);
            }

            // Each feature goes back to its saved value, or to false if it had none.
            for (int i = 0; i < bosses.Length; i++) PilotKit.Cfg("0 - Features", bosses[i], was[i] ?? false);
        }

        private static IEnumerator Altar(TestPilot.Check c, string location, string offering, string key, string boss)
        {
            Player p = PilotKit.Me;
            if (boss == "MP_Hraevengr" && !Hraevengr.On)
            {
                c.Skip("Hraevengr boss is off in this config, and it only takes hold when the world loads");
                yield break;
            }
            PilotKit.ClearBag();
            // Fails, and then stops, if the location is not registered. A missing offering item is
            // only reported.
            ZoneSystem.ZoneLocation found = ZoneSystem.instance.m_locations.FirstOrDefault(l => l != null && l.m_prefabName == location);
            c.Expect(found != null, location + " is not registered with ZoneSystem");
            c.Expect(ObjectDB.instance.GetItemPrefab(offering) != null, offering + " is not an item");
            if (found == null) yield break;

            Vector3 home = p.transform.position;

            // Well outside the last one's clear radius, so a boss or a drop left behind by the one before cannot
            // be what this one answers.
            _altarShift += 400f;
            Vector3 spot = home + new Vector3(_altarShift, 0f, 0f);
            p.TeleportTo(spot, p.transform.rotation, distantTeleport: true);
            float teleportWait = 0f;
            // Waits up to 40 s, in 0.5 s steps, for the teleport to finish and the zone to load,
            // then waits a further 2 s.
            while (teleportWait < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)))
            {
                yield return new WaitForSeconds(0.5f);
                teleportWait += 0.5f;
            }
            yield return new WaitForSeconds(2f);

            // Maps the key to the vanilla boss whose death sets it. Any key other than the dragon
            // and goblin king keys maps to SeekerQueen.
            string gate = key == "defeated_dragon" ? "Dragon" : key == "defeated_goblinking" ? "GoblinKing" : "SeekerQueen";
            c.Put("per_player_progression", BossProgress.On);
            c.Put("key_before", ZoneSystem.instance.GetGlobalKey(key));
            // The gate boss is spawned 10 m ahead and hit up to 20 times. The key is read before
            // and after, to see whether the kill alone sets it.
            GameObject gateBoss = PilotKit.Spawn(gate, PilotKit.Ahead(10f, 0f), 1);
            yield return PilotKit.Frames(10);
            if (gateBoss != null)
            {
                Character gc = gateBoss.GetComponent<Character>();
                for (int i = 0; i < 20 && gc != null && !gc.IsDead(); i++)
                {
                    gc.Damage(PilotKit.Hit(p, 200000f, 0f, HitData.HitType.PlayerHit));
                    yield return new WaitForSeconds(0.5f);
                }
            }
            yield return new WaitForSeconds(3f);
            c.Put("key_after_gate_kill", ZoneSystem.instance.GetGlobalKey(key));

            // The key is set directly as well, in case the kill did not set it, then through the console command.
            ZoneSystem.instance.SetGlobalKey(key);
            c.Put("setkey_cmd", PilotKit.Plain(PilotMore.Cmd("setkey " + key)));
            yield return new WaitForSeconds(1f);
            c.Put("global_key_seen", ZoneSystem.instance.GetGlobalKey(key));
            c.Put("biome", WorldGenerator.instance.GetBiome(p.transform.position).ToString());

            // Placed through the console location command.
            string where = PilotMore.Cmd("location " + location + " SAVE");
            c.Put("location_cmd", PilotKit.Plain(where));
            yield return new WaitForSeconds(3f);

            RuneStone stone = null;
            float best = 999f;
            // Of the rune stones within 40 m, only those belonging to this location count. A stone
            // belongs if its parent Location prefab name or its root object name starts with the
            // location name. The nearest of those is chosen.
            foreach (RuneStone rs in PilotKit.Near<RuneStone>(p.transform.position, 40f))
            {
                Location parent = rs.GetComponentInParent<Location>();
                string root = rs.transform.root.name;
                if (!(parent != null && Utils.GetPrefabName(parent.gameObject).StartsWith(location, StringComparison.Ordinal)) && !root.StartsWith(location, StringComparison.Ordinal)) continue;
                float dist = Vector3.Distance(rs.transform.position, p.transform.position);
                if (dist < best) { best = dist; stone = rs; }
            }
            if (!c.Expect(stone != null, "no rune stone within 40 m after spawning " + location)) yield break;
            c.Put("stone_distance", best);
            c.Put("stone_hover", PilotKit.Plain(stone.GetHoverText()));
            // The player stands 2 m in front of the stone and 1 m up before the offering is used.
            p.transform.position = stone.transform.position + stone.transform.forward * 2f + Vector3.up;
            yield return new WaitForSeconds(1f);

            ItemDrop.ItemData it = PilotKit.Give(offering, 1, 1);
            bool used = stone.UseItem(p, it);
            c.Put("use_item", used);
            c.Put("offering_left", PilotKit.CountOf(offering));

            Character found2 = null;
            // Polls once a second for up to 60 s for a living boss within 150 m.
            for (float waited = 0f; waited < 60f && found2 == null; waited += 1f)
            {
                yield return new WaitForSeconds(1f);
                found2 = FindNear(boss, p.transform.position, 150f);
            }
            c.Expect(found2 != null, boss + " did not come within 60 s of the offering");
            c.Put("distance_from_origin", new Vector2(p.transform.position.x, p.transform.position.z).magnitude);
            if (found2 != null)
            {
                c.Put("boss_distance", Vector3.Distance(found2.transform.position, p.transform.position));
                yield return new WaitForSeconds(3f);
                Vector3 at = found2.transform.position;
                float terrain = WorldGenerator.instance.GetHeight(at.x, at.z);
                bool solid = ZoneSystem.instance.GetSolidHeight(at, out float solidY, 1000);
                c.Put("boss_y", at.y); c.Put("terrain_y", terrain); c.Put("solid_y", solid ? solidY : -1f);
                // The boss must not stand more than 1.5 m below the generated terrain height. For
                // example, terrain at 30 and the boss at 28 is 2 m under, which fails.
                c.Expect(at.y > terrain - 1.5f, boss + " stands " + (terrain - at.y) + " m under the terrain");

                // A second offering while the boss lives should not add a boss. After 15 s, at
                // most one of that prefab may be alive.
                ItemDrop.ItemData extra = PilotKit.Give(offering, 1, 1);
                bool usedAgain = stone.UseItem(p, extra);
                yield return new WaitForSeconds(15f);
                int now = Character.GetAllCharacters().Count(ch => ch != null && !ch.IsDead() && Utils.GetPrefabName(ch.gameObject) == boss);
                c.Put("second_offering_used", usedAgain);
                c.Put("second_offering_left", PilotKit.CountOf(offering));
                c.Put("bosses_after_second_offering", now);
                c.Expect(now <= 1, now + " of " + boss + " after a second offering");

                PilotKit.ClearBag();
                // The bag is emptied, then up to 100 hits are made 0.5 s apart, which is about 50
                // s.
                for (int i = 0; i < 100 && found2 != null && !found2.IsDead(); i++)
                {
                    found2.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                    yield return new WaitForSeconds(0.5f);
                }
                c.Expect(found2 == null || found2.IsDead(), boss + " could not be killed");
                yield return new WaitForSeconds(3f);
            }

            // The global key is removed both directly and through the console, so the next altar
            // run starts without it.
            ZoneSystem.instance.RemoveGlobalKey(key);
            PilotMore.Cmd("removekey " + key);
            p.TeleportTo(home, p.transform.rotation, distantTeleport: true);
            teleportWait = 0f;
            // The same 40 s wait as on the way out. If the teleport has still not landed, the home
            // area state is recorded and a note is added.
            while (teleportWait < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)))
            {
                yield return new WaitForSeconds(0.5f);
                teleportWait += 0.5f;
            }
            if (p.IsTeleporting())
            {
                c.Put("home_area_ready", ZNetScene.instance.IsAreaReady(home));
                c.Put("home_not_loaded", PilotKit.Blocking(home));
                c.Note("the teleport home has not landed after 40 s");
            }
        }

        // "oven" - the cooking station with its timers on and off, and the fuel and food switches by hand.

        private static IEnumerator Oven(TestPilot t)
        {
            // Runs the oven twice, first with Production timers on and then off, with 90 s per
            // run.
            foreach (bool timers in new[] { true, false })
                yield return t.Run("oven", "piece_oven with Production timers " + (timers ? "on" : "off"), c => OvenOnce(c, timers), 90f);
        }

        private static IEnumerator OvenOnce(TestPilot.Check c, bool timers)
        {
            Player p = PilotKit.Me;
            // One frame passes after the setting changes. The StationTimers.On property is then
            // read through Traverse, to confirm the change took hold before the oven is spawned.
            PilotKit.Cfg("1 - Quality of Life", "Production timers", timers);
            yield return null;
            c.Put("timers_on", Traverse.Create(typeof(StationTimers)).Property("On").GetValue<bool>());

            // The oven is spawned 3 m ahead and given ten frames before its CookingStation is
            // looked up in its children.
            GameObject go = PilotKit.Spawn("piece_oven", PilotKit.Ahead(3f, 0f), 1);
            if (!c.Expect(go != null, "no piece_oven prefab")) yield break;
            yield return PilotKit.Frames(10);
            CookingStation station = go.GetComponentInChildren<CookingStation>();
            if (!c.Expect(station != null, "no CookingStation")) yield break;
            c.Put("require_fire", station.m_requireFire);
            c.Put("use_fuel", station.m_useFuel);
            c.Expect(station.m_addFuelSwitch != null && station.m_addFuelSwitch.m_onUse != null, "fuel switch has no use action");
            c.Expect(station.m_addFuelSwitch != null && station.m_addFuelSwitch.m_onHover != null, "fuel switch has no hover action");
            c.Expect(station.m_addFoodSwitch != null && station.m_addFoodSwitch.m_onUse != null, "food switch has no use action");
            // The fuel switch's hover text is fetched only when the switch and its hover callback
            // exist. Otherwise an empty string is recorded.
            c.Put("fuel_hover", PilotKit.Plain(station.m_addFuelSwitch != null && station.m_addFuelSwitch.m_onHover != null ? station.m_addFuelSwitch.m_onHover() ?? "" : ""));

            ZNetView nview = station.GetComponent<ZNetView>();
            // Adds fuel five times and puts in the input of the station's first conversion, both
            // through the station's own RPCs. This follows the same path as using the switches.
            for (int i = 0; i < 5; i++) nview.InvokeRPC("RPC_AddFuel");
            CookingStation.ItemConversion conv = station.m_conversion.FirstOrDefault();
            if (!c.Expect(conv != null && conv.m_from != null, "oven has no conversions")) yield break;
            nview.InvokeRPC("RPC_AddItem", conv.m_from.gameObject.name, false);
            yield return new WaitForSeconds(1.5f);

            // The ZDO keeps the first slot's cook time as a float and its item name as a string,
            // both under "slot0".
            ZDO zdo = nview.GetZDO();
            c.Put("fuel", zdo.GetFloat(ZDOVars.s_fuel, 0f));
            float cook0 = zdo.GetFloat("slot0", 0f);
            string slot0 = zdo.GetString("slot0", "");
            yield return new WaitForSeconds(6f);
            float cook1 = zdo.GetFloat("slot0", 0f);
            c.Put("item", slot0);
            c.Put("cook_time", cook0 + " -> " + cook1 + " of " + conv.m_cookTime);
            c.Put("food_hover", PilotKit.Plain(station.m_addFoodSwitch != null ? station.m_addFoodSwitch.m_hoverText ?? "" : ""));
            c.Put("station_hover", PilotKit.Plain(station.GetHoverText()));
            c.Expect(slot0 == conv.m_from.gameObject.name, "the dough did not go in (slot0 '" + slot0 + "')");
            // Over the 6 s wait, the cook time must grow by more than 3 s. This fails if the food
            // sits idle or cooks at less than half speed.
            c.Expect(cook1 > cook0 + 3f, "food did not cook over 6 s (" + cook0 + " to " + cook1 + ")");
            PilotKit.Remove(go);
            // Production timers are left off after each run, whatever the setting was before.
            PilotKit.Cfg("1 - Quality of Life", "Production timers", false);
        }

        // "megin" - the sub-plugin next door: that it loaded and settled, and that its own commands work.

        private static IEnumerator Megin(TestPilot t)
        {
            PluginInfo info = null;
            yield return t.Run("megin", "Lodge plugin loaded", c =>
            {
                // The Lodge plugin is looked up by its GUID in the Chainloader. `info` is kept for
                // the later runs, and those runs do not start when no instance is found.
                Chainloader.PluginInfos.TryGetValue("cysara.lodge", out info);
                c.Expect(info != null, "cysara.lodge is not loaded");
                if (info != null)
                {
                    c.Put("version", info.Metadata.Version.ToString());
                    c.Put("location", info.Location);
                    // The metadata version must equal a public static string field named Version
                    // on the plugin's type. If there is no such field, the null-conditional gives
                    // null and the check fails.
                    c.Expect(info.Instance != null && info.Metadata.Version.ToString() == info.Instance.GetType().GetField("Version", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as string, "Lodge version " + info.Metadata.Version);
                    c.Expect(info.Instance != null, "Lodge instance missing");
                }
            });
            if (info?.Instance == null) yield break;

            yield return t.Run("megin", "Lodge settings and commands", c =>
            {
                // Each of the four Lodge flags is recorded and then set to true. The earlier
                // values are only recorded here. A missing setting fails, but the loop goes on
                // with the rest.
                ConfigFile file = info.Instance.Config;
                c.Put("lodge_settings", file.Count);
                string[][] flags = { new[] { "Lodge", "The Lodge" }, new[] { "Lodge - Himinbjorg", "Himinbjorg" }, new[] { "Lodge - Quests", "Lodge quests" }, new[] { "Lodge - Paths", "Megin paths" } };
                foreach (string[] f in flags)
                {
                    ConfigDefinition def = new ConfigDefinition(f[0], f[1]);
                    if (!file.ContainsKey(def)) { c.Fail("no Lodge setting " + f[0] + "/" + f[1]); continue; }
                    c.Put("was_" + f[1], file[def].BoxedValue);
                    file[def].BoxedValue = true;
                }

                // Both console commands must print something. The placed location counts come only
                // from names starting with "MPL_".
                string sign = PilotMore.Cmd("mpl_lodge where");
                string arena = PilotMore.Cmd("mpl_arena where");
                c.Put("mpl_lodge_where", sign);
                c.Put("mpl_arena_where", arena);
                c.Expect(sign.Trim().Length > 0, "mpl_lodge where printed nothing");
                c.Expect(arena.Trim().Length > 0, "mpl_arena where printed nothing");

                Dictionary<string, int> got = PilotMore.PlacedCounts(out int total, out _, out _, n => n != null && n.StartsWith("MPL_", StringComparison.Ordinal));
                c.Put("mpl_location_types", total);
                foreach (KeyValuePair<string, int> row in got) c.Put("n_" + row.Key, row.Value);
            });

            yield return t.Run("megin", "Lodge prefabs", c =>
            {
                // Each of these Lodge prefabs must be in the scene's prefab list.
                string[] names = { "MPL_Eidbaugr", "MPL_Hlautteinn", "MPL_Hringvordr", "MPL_Mimisbrunnr", "MPL_Hringr" };
                List<string> missing = names.Where(n => PilotKit.Prefab(n) == null).ToList();
                c.Put("missing", string.Join(",", missing.ToArray()));
                c.Expect(missing.Count == 0, "missing Lodge prefabs: " + string.Join(",", missing.ToArray()));
            });
        }

        // The world-side checks: the places status, the altars, the villages, and a catch-up pass over a world
        // that already existed.
        internal static IEnumerator WorldExtras(TestPilot t)
        {
            yield return t.Run("world", "places status", c =>
            {
                // The console reply is shortened to 3000 characters for the record. The check only
                // requires a non-empty reply.
                string s = Ask("places", "status");
                c.Put("status", TestPilot.Short(s, 3000));
                c.Expect(s.Trim().Length > 0, "places status printed nothing");
            });

            yield return t.Run("world", "altars list", c =>
            {
                string s = Ask("altars");
                c.Put("altars", TestPilot.Short(s, 3000));
                c.Expect(s.Trim().Length > 0, "altars printed nothing");

                // For each altar prefab, the number of location instances in the world is
                // recorded, along with whether ZoneSystem has the location registered.
                string[] prefabs = { "MP_MosskinAltar", "MP_GravejarlAltar", "MP_VordrAltar", "MP_UlfarrAltar",
                                     "MP_HraevengrAltar", "MP_BokrAltar", "MP_ThognAltar", "MP_RedShrine" };
                foreach (string prefab in prefabs)
                {
                    int live = ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_location?.m_prefabName == prefab);
                    c.Put("n_" + prefab, live);
                    c.Put("registered_" + prefab, ZoneSystem.instance.m_locations.Any(l => l != null && l.m_prefabName == prefab));
                }
            });

            yield return t.Run("world", "villages near the player", c =>
            {
                int total = 0;
                // For each village kind, it counts all instances and how many are already placed.
                // At least one instance of any kind must exist.
                foreach (string prefab in new[] { "MP_VillageStart", "MP_Village", "MP_VillageHamlet", "MP_VillageTown", "MP_VillageStronghold" })
                {
                    int count = ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_location?.m_prefabName == prefab);
                    int placed = ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_location?.m_prefabName == prefab && l.m_placed);
                    c.Put(prefab, count + " (" + placed + " built)");
                    total += count;
                }
                c.Expect(total > 0, "no villages in the world with Village on");
            });

            // The catch-up pass gets 300 s.
            yield return t.Run("world", "catch up old world", c => CatchUp(c), 300f);
        }

        private static IEnumerator CatchUp(TestPilot.Check c)
        {
            // The counts are read from the console commands.
            string before = Ask("places", "status");
            // Status is read before and 20 s after "places catchup", for comparison. Only the
            // catchup reply itself is checked.
            string run = Ask("places", "catchup");
            c.Put("catchup", TestPilot.Short(run, 2000));
            yield return new WaitForSeconds(20f);
            string after = Ask("places", "status");
            c.Put("before", TestPilot.Short(before, 2000));
            c.Put("after", TestPilot.Short(after, 2000));
            c.Expect(run.Trim().Length > 0, "places catchup printed nothing");
        }

        // The test legendaries' casts fired at up to twenty of the spawned creatures while the cost is measured.
        internal static IEnumerator StressLegends(TestPilot t, List<GameObject> spawned)
        {
            // Runs the storm with a 240 s limit over the creatures the caller spawned.
            yield return t.Run("stress", "legendary effects firing", c => LegendStorm(t, c, spawned), 240f);
        }

        private static IEnumerator LegendStorm(TestPilot t, TestPilot.Check c, List<GameObject> spawned)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            Ask("legend", "test", "all");
            // Test copies are taken only from the bag. Copies the command put into nearby boxes
            // are not fired, and those boxes are removed at the end.
            List<ItemDrop.ItemData> legends = PilotKit.Bag.GetAllItems().Where(i => LegendTest.Is(i)).ToList();
            // Keeps at most twenty spawned objects that still have a living Character.
            List<Character> targets = spawned.Where(g => g != null && g.GetComponent<Character>() != null && !g.GetComponent<Character>().IsDead()).Select(g => g.GetComponent<Character>()).Take(20).ToList();
            c.Put("legends", legends.Count); c.Put("targets", targets.Count);

            t.StartMeasure();
            int fired = 0;
            // Each of up to 16 legendaries fires a swing and a hit at every living target, plus
            // one full-bar cast. For example, 16 legendaries and 20 targets give 16 × 41 = 656
            // casts.
            foreach (ItemDrop.ItemData item in legends.Take(16))
            {
                Legend legend = SupporterLegendaries.Of(item);
                if (legend == null) continue;
                p.UnequipAllItems();
                p.EquipItem(item, triggerEquipEffects: true);
                yield return null;
                LegendCharge.Fill(p, legend, 10000);
                foreach (Character target in targets)
                {
                    if (target == null || target.IsDead()) continue;
                    LegendCasts.Fire(p, item, legend, "swing", target, target.transform.position);
                    LegendCasts.Fire(p, item, legend, "hit", target, target.transform.position);
                    fired += 2;
                }
                // The full-bar cast aims 5 m ahead of the player. When there are no targets, its
                // target is null.
                LegendCasts.Fire(p, item, legend, "full_bar", targets.FirstOrDefault(), p.transform.position + p.transform.forward * 5f);
                fired++;
                yield return new WaitForSeconds(0.6f);
            }
            yield return new WaitForSeconds(3f);
            foreach (KeyValuePair<string, string> row in t.StopMeasure()) c.Put(row.Key, row.Value);
            c.Put("fired", fired);
            p.UnequipAllItems();
            PilotKit.Heal(p);

            // Removes the containers within the same 12 m that TestCopies searches.
            foreach (Container box in PilotKit.Near<Container>(p.transform.position, 12f)) PilotKit.Remove(box.gameObject);
        }
    }
}
