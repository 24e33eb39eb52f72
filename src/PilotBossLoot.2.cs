/*
 * Runs the boss loot test suite. Register adds the suite under "bossloot" and also registers the
 * epic loot suite. The suite turns off loot rarity and boss chests. For each of three bosses it
 * summons or raises the boss, kills it with repeated heavy hits, and tallies every item near the
 * death spot plus everything in the bag. It checks that the tally holds a trophy and weighs 50 to
 * 130, clears the area between bosses, and restores the chest setting at the end.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The pilot's boss loot checks: that a killed boss's pile carries a trophy and weighs
    /// about what it should.
    /// </summary>
    internal static class PilotBossLoot
    {
        internal static void Register()
        {
            TestPilot.Suites["bossloot"] = Suite;
            PilotEpicLoot.Register();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotKit.Cfg("6 - World", "Loot rarity", false);
            // The current chest setting is saved here so it can be put back once all bosses are
            // done.
            var chestWas = PilotKit.CfgGet("6 - World", "Boss loot in a chest");
            PilotKit.Cfg("6 - World", "Boss loot in a chest", false);
            yield return null;

            // Each row is a prefab name and a talk verb; an empty verb makes One raise the boss
            // directly instead of asking for it.
            var bosses = new[] { new[] { "MP_Mosskin", "mosskin" }, new[] { "MP_Vordr", "vordr" }, new[] { "MP_RedOne", "" } };
            foreach (string[] row in bosses)
            {
                string prefab = row[0], verb = row[1];
                yield return t.Run("bossloot", "drop weight " + prefab, delegate (TestPilot.Check c)
                {
                    return One(c, prefab, verb);
                }, 120f);
                // Clearing a radius of 60 after each boss keeps its leftovers out of the next
                // boss's pile.
                yield return PilotLegend.ClearArea(60f);
            }

            PilotKit.Cfg("6 - World", "Boss loot in a chest", chestWas ?? (object)false);
        }

        private static IEnumerator One(TestPilot.Check c, string prefab, string verb)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            c.Put("loot_rarity_on", LootRarity.On);
            if (verb.Length > 0) { c.Put("summon", PilotLegend.Ask(verb)); }
            else
            {
                // An encounter boss has no talk choice: drop it where the pilot is standing.
                BossOrigin.Raise(PilotKit.Prefab(prefab), PilotKit.Ahead(12f, 0f), Quaternion.identity);
            }

            Character boss = null;
            // Polls every half second, up to 50 times (25 seconds), for the boss within 120 of the
            // player.
            for (float w = 0f; w < 25f && boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear(prefab, me.transform.position, 120f);
            }
            if (!c.Expect(boss != null, prefab + " never appeared")) { yield break; }

            Vector3 died = boss.transform.position;
            // Up to 120 hits, half a second apart; died is refreshed before each hit, so it keeps
            // the last known position even after the boss object is gone.
            for (int i = 0; i < 120 && boss != null && !boss.IsDead(); i++)
            {
                died = boss.transform.position;
                boss.Damage(PilotKit.Hit(me, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(8f);

            // What dropped near the body, and what is in the bag.
            var got = new Dictionary<string, int>();
            float weight = 0f;
            // Counts both the drops within 40 of the death spot and the bag, since loot may end up
            // in either.
            var all = new List<ItemDrop.ItemData>(PilotKit.Near<ItemDrop>(died, 40f).Where(delegate (ItemDrop d) { return d.m_itemData != null; }).Select(delegate (ItemDrop d) { return d.m_itemData; }));
            all.AddRange(PilotKit.Bag.GetAllItems());
            foreach (ItemDrop.ItemData d in all)
            {
                // Items are keyed by drop prefab name, or by shared name if there is none; stacks
                // of 3 and 2 under one name show as "x5".
                string name = d.m_dropPrefab != null ? d.m_dropPrefab.name : d.m_shared.m_name;
                int had; got.TryGetValue(name, out had);
                got[name] = had + d.m_stack;
                weight += d.m_shared.m_weight * d.m_stack;
            }
            c.Put("drops", string.Join(", ", got.OrderBy(delegate (KeyValuePair<string, int> kv) { return kv.Key; }).Select(delegate (KeyValuePair<string, int> kv) { return kv.Key + " x" + kv.Value; }).ToArray()));
            c.Put("total_weight", weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            // A boss drops a trophy.
            c.Expect(got.Keys.Any(delegate (string n) { return n.StartsWith("Trophy", StringComparison.Ordinal) || n.Contains("Trophy"); }), "no trophy");
            // The accepted range of 50 to 130 is wider than the 64 to 116 in the message.
            c.Expect(weight >= 50f && weight <= 130f, "pile weighs " + weight + ", want about 64 to 116");
            // Loose drops are removed and the bag emptied so the next boss starts from nothing.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f)) { PilotKit.Remove(d.gameObject); }
            PilotKit.ClearBag();
        }
    }
}
