/*
 * Registers a "bossloot" test suite that switches off loot rarity and boss loot in a chest, then
 * summons and kills three bosses in turn and checks what they drop. Suite runs One as a separate
 * check for each boss and clears the area between bosses. One tallies the items near the death
 * spot together with the bag contents, giving stack counts per name and a total weight.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Each boss is summoned once and killed, and the drop pile counted.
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

            // The old value is read before it is overwritten so the end of Suite can write it
            // back; a null read is restored as false.
            object chestWas = PilotKit.CfgGet("6 - World", "Boss loot in a chest");
            PilotKit.Cfg("6 - World", "Boss loot in a chest", false);
            // Waits one frame after the config writes, before the first boss is summoned.
            yield return null;

            // Each row is a prefab name and a summon verb; an empty verb means the prefab is
            // raised directly at 12 units ahead instead.
            object[][] bosses = new[]
            {
                new object[] { "MP_Mosskin", "mosskin" },
                new object[] { "MP_Vordr", "vordr" },
                new object[] { "MP_RedOne", "" },
            };

            foreach (object[] boss in bosses)
            {
                string prefab = (string)boss[0];
                string verb = (string)boss[1];
                yield return t.Run("bossloot", "drop weight " + prefab, c => One(c, prefab, verb), 120f);
                yield return PilotLegend.ClearArea(60f);
            }

            // Put the user's setting back.
            PilotKit.Cfg("6 - World", "Boss loot in a chest", chestWas ?? false);
        }

        private static IEnumerator One(TestPilot.Check c, string prefab, string verb)
        {
            Player me = PilotKit.Me;

            PilotKit.ClearBag();
            c.Put("loot_rarity_on", LootRarity.On);

            if (verb.Length > 0) c.Put("summon", PilotLegend.Ask(verb));
            else BossOrigin.Raise(PilotKit.Prefab(prefab), PilotKit.Ahead(12f, 0f), Quaternion.identity);

            Character boss = null;
            // Polls every 0.5 seconds for at most 25 seconds, about 50 tries, looking within 120
            // units of the player.
            for (float w = 0; w < 25 && boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear(prefab, me.transform.position, 120f);
            }

            // If the boss never shows up, the failure is recorded and nothing is hit or counted.
            if (!c.Expect(boss != null, prefab + " never appeared")) yield break;

            Vector3 died = boss.transform.position;

            // Hit it every half second until it dies.
            for (int i = 0; i < 120 && boss != null && !boss.IsDead(); i++)
            {
                // The position is refreshed before each hit, so the drop search centres on where
                // the boss last stood.
                died = boss.transform.position;
                boss.Damage(PilotKit.Hit(me, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }

            // Give the loot time to land.
            yield return new WaitForSeconds(8f);

            // Count what lies near the body plus what went into the bag.
            var names = new Dictionary<string, int>();
            float weight = 0f;

            foreach (ItemDrop.ItemData it in PilotKit.Near<ItemDrop>(died, 40f)
                                                     .Where(d => d.m_itemData != null)
                                                     .Select(d => d.m_itemData)
                                                     .Concat(PilotKit.Bag.GetAllItems()))
            {
                // Stacks under the same key add up, so stacks of 3 and 2 become x5.
                string n = it.m_dropPrefab?.name ?? it.m_shared.m_name;
                names.TryGetValue(n, out int has);
                names[n] = has + it.m_stack;
                // Unit weight times stack size, so 5 items of weight 2 add 10.
                weight += it.m_shared.m_weight * it.m_stack;
            }

            c.Put("drops", string.Join(", ", names.OrderBy(kv => kv.Key).Select(kv => kv.Key + " x" + kv.Value).ToArray()));
            c.Put("total_weight", weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));

            c.Expect(names.Keys.Any(n => n.StartsWith("Trophy", System.StringComparison.Ordinal) || n.Contains("Trophy")), "no trophy");
            // Both bounds are inclusive.
            c.Expect(weight >= 50f && weight <= 130f, "pile weighs " + weight + ", want about 64 to 116");

            // Drops within 40 units and the bag are emptied so the next boss is counted from zero.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f)) PilotKit.Remove(d.gameObject);
            PilotKit.ClearBag();
        }
    }
}
