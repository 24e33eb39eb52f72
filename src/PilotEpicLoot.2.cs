/*
 * Runs an in-game test suite, registered as "epicloot", that checks CysaRa loot marks and Epic
 * Loot magic items live side by side without ever landing on the same item. Suite turns the CysaRa
 * world settings on and zeroes three static counters. It then checks the setting state, kills a
 * fixed list of bosses, inspects a spawned chest and checks the totals, in that order. Finally it
 * turns boss sets off and checks the state again. Each Kill run adds to the counters that Totals
 * reads, so Totals only means something after the kills of the same Suite pass.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Epic Loot and CysaRa meeting in one world.
    /// </summary>
    internal static class PilotEpicLoot
    {
        /// <summary>
        /// Running counts over every Kill in one Suite pass: set pieces, other CysaRa-marked drops,
        /// and Epic Loot magic items.
        /// </summary>
        private static int _sets;
        private static int _spoils;
        private static int _magic;

        /// <summary>
        /// Stores the suite under "epicloot", replacing any suite already held under that key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["epicloot"] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotKit.Cfg("6 - World", "Loot rarity", true);
            PilotKit.Cfg("6 - World", "Loot rarity chance", 100);
            PilotKit.Cfg("6 - World", "Loot sets", true);
            PilotKit.Cfg("6 - World", "Boss sets with Epic Loot", true);
            // The fields are static and keep their values between passes, so they are zeroed here
            // before any Kill adds to them.
            _sets = 0;
            _spoils = 0;
            _magic = 0;

            // The settings above are written first; this pause comes before State reads what they
            // switched on.
            yield return new WaitForSeconds(8f);
            yield return t.Run("epicloot", "state", c => State(c, wanted: true), 30f);

            // Each entry is a prefab and a verb; with an empty verb Kill spawns the prefab itself.
            // Eikthyr is listed three times, so its drops count toward the totals three times.
            foreach (string[] d in new[]
            {
                new[] { "MP_Mosskin", "" },
                new[] { "Eikthyr", "" },
                new[] { "Eikthyr", "" },
                new[] { "gd_king", "" },
                new[] { "Eikthyr", "" },
            })
            {
                string prefab = d[0], verb = d[1];
                // Kill can wait up to 25 s for the spawn, 60 s of hits and 8 s for drops, 93 s in
                // all, which stays under this 150 s limit.
                yield return t.Run("epicloot", "kill " + prefab, c => Kill(c, prefab, verb), 150f);
                yield return PilotLegend.ClearArea(60f);
            }

            yield return t.Run("epicloot", "chest stays with Epic Loot", c => Chest(c), 60f);
            yield return t.Run("epicloot", "totals", c => Totals(c), 10f);

            // With boss sets off, the second State run expects Loot rarity to step aside and boss
            // only mode to be off.
            PilotKit.Cfg("6 - World", "Boss sets with Epic Loot", false);
            yield return new WaitForSeconds(8f);
            yield return t.Run("epicloot", "off steps aside the old way", c => State(c, wanted: false), 30f);
        }

        /// <summary>
        /// Records a snapshot of every flag first, so the values are logged even when an
        /// expectation fails.
        /// </summary>
        private static IEnumerator State(TestPilot.Check c, bool wanted)
        {
            yield return null;

            c.Put("epic_loot_loaded", EpicLootTogether.Loaded);
            c.Put("wanted", EpicLootTogether.Wanted);
            c.Put("boss_only", EpicLootTogether.BossOnly);
            c.Put("loot_rarity_on", LootRarity.On);
            c.Put("loot_sets_on", LootSets.On);
            c.Put("rarity_aside", StepAside.IsAside("6 - World/Loot rarity"));
            c.Put("enchanting_aside", StepAside.IsAside("6 - World/Enchanting"));
            c.Put("summary", StepAside.Summary() ?? "");

            // Without Epic Loot the remaining expectations have nothing to compare against, so the
            // check stops after this one failure.
            if (!c.Expect(EpicLootTogether.Loaded,
                    "Epic Loot is not loaded in this copy"))
            {
                yield break;
            }

            // Enchanting steps aside either way.
            c.Expect(StepAside.IsAside("6 - World/Enchanting"),
                "Enchanting should still step aside for Epic Loot");

            if (wanted)
            {
                c.Expect(!StepAside.IsAside("6 - World/Loot rarity"),
                    "Loot rarity still steps aside with the setting on");
                c.Expect(LootRarity.On && LootSets.On,
                    "Loot rarity or Loot sets is off");
                c.Expect(EpicLootTogether.BossOnly, "boss only mode is off");
            }
            else
            {
                c.Expect(StepAside.IsAside("6 - World/Loot rarity"),
                    "Loot rarity does not step aside with the setting off");
                c.Expect(!LootRarity.On, "Loot rarity still runs with the setting off");
                c.Expect(!EpicLootTogether.BossOnly, "boss only mode is on with the setting off");
            }
        }

        /// <summary>
        /// Spawns one boss, kills it, then sorts every item dropped within 40 units of where it
        /// died by the marks it carries, and adds to the suite counters.
        /// </summary>
        private static IEnumerator Kill(TestPilot.Check c, string prefab, string verb)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();

            if (verb.Length > 0)
            {
                c.Put("summon", PilotLegend.Ask(new[] { verb }));
            }
            else
            {
                BossOrigin.Raise(PilotKit.Prefab(prefab), PilotKit.Ahead(12f, 0f), Quaternion.identity);
            }

            Character boss = null;
            // Polls every 0.5 s for up to 25 s, 50 tries, within 120 units of the player.
            for (float w = 0f; w < 25f && boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear(prefab, me.transform.position, 120f);
            }
            if (!c.Expect(boss != null, prefab + " never appeared")) yield break;

            // The position is refreshed before each hit, so after the loop it holds the last place
            // the boss was seen, even once the boss is gone.
            Vector3 died = boss.transform.position;
            // At most 120 hits at 0.5 s apart, about 60 s, stopping early once the boss is dead or
            // gone.
            for (int i = 0; i < 120 && boss != null && !boss.IsDead(); i++)
            {
                died = boss.transform.position;
                boss.Damage(PilotKit.Hit(me, 50000f, 0f));
                yield return new WaitForSeconds(0.5f);
            }
            // Gives the drops time to appear before the scan.
            yield return new WaitForSeconds(8f);

            List<string> marked = new List<string>();
            List<string> magic = new List<string>();
            List<string> both = new List<string>();
            List<string> plain = new List<string>();
            foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(died, 40f))
            {
                ItemDrop.ItemData it = drop.m_itemData;
                if (it == null) continue;
                string name = it.m_dropPrefab != null
                    ? it.m_dropPrefab.name : Utils.GetPrefabName(drop.gameObject);

                bool hasMp = it.m_customData != null && it.m_customData.ContainsKey("MP_Rarity");
                bool hasSet = it.m_customData != null && it.m_customData.ContainsKey("MP_Set");
                // An item counts as magic only when the Epic Loot key is present and IsMagicValue
                // accepts its stored value.
                bool hasMagic = it.m_customData != null
                    && it.m_customData.TryGetValue("randyknapp.mods.epicloot#EpicLoot.MagicItemComponent", out string m)
                    && EpicLootTogether.IsMagicValue(m);

                // Either CysaRa mark (rarity or set) together with Epic Loot magic lands in
                // "both", which must stay empty. This branch is checked first, so such items never
                // reach the magic or marked counts.
                if ((hasMp || hasSet) && hasMagic)
                {
                    both.Add(name);
                }
                else if (hasMagic)
                {
                    magic.Add(name);
                    _magic++;

                    // A magic item must refuse a CysaRa tier 2 mark from Give and must read tier
                    // 0.
                    c.Expect(!LootRarity.Give(it, 2),
                        "Give marked an Epic Loot magic " + name);
                    c.Expect(LootRarity.TierOf(it) == 0,
                        "an Epic Loot magic " + name + " reads a CysaRa tier");
                }
                else if (hasMp || hasSet)
                {
                    // Recorded as name plus " tier " and its tier, with " set " and the set name
                    // added for set pieces; set pieces go to _sets, all others to _spoils.
                    marked.Add(name + " tier " + LootRarity.TierOf(it)
                               + (hasSet ? " set " + LootSets.SetOf(it) : ""));
                    if (hasSet) _sets++; else _spoils++;
                }
                else if (LootRarity.CanCarry(it))
                {
                    plain.Add(name);
                }
            }

            c.Put("cysara_marked", string.Join(", ", marked.ToArray()));
            c.Put("epic_loot_magic", string.Join(", ", magic.ToArray()));
            c.Put("both", string.Join(", ", both.ToArray()));
            c.Put("plain_gear", string.Join(", ", plain.ToArray()));

            c.Expect(both.Count == 0, "items carry both marks: " + string.Join(", ", both.ToArray()));
            // Only Mosskin must leave marked spoils; the other bosses may leave none here, and
            // Totals checks the combined count.
            if (prefab == "MP_Mosskin")
            {
                c.Expect(marked.Count > 0, "Mosskin left no marked spoils");
            }

            // Removes the scanned drops and empties the bag so the next kill starts from nothing.
            foreach (ItemDrop drop in PilotKit.Near<ItemDrop>(died, 40f))
            {
                PilotKit.Remove(drop.gameObject);
            }
            PilotKit.ClearBag();
        }

        /// <summary>
        /// Spawns a meadows treasure chest 4 units ahead and gives it 3 s to fill its inventory.
        /// </summary>
        private static IEnumerator Chest(TestPilot.Check c)
        {
            GameObject made = Object.Instantiate(PilotKit.Prefab("TreasureChest_meadows"),
                PilotKit.Ahead(4f, 0f), Quaternion.identity);
            yield return new WaitForSeconds(3f);

            Container box = made.GetComponent<Container>();
            if (!c.Expect(box != null && box.GetInventory() != null, "no chest"))
            {
                yield break;
            }

            List<ItemDrop.ItemData> items = box.GetInventory().GetAllItems();
            // Counts only the rarity mark here; Epic Loot magic is counted through
            // EpicLootTogether.Magic.
            int midgard = items.Count(it => it.m_customData != null
                                            && it.m_customData.ContainsKey("MP_Rarity"));
            int epic = items.Count(EpicLootTogether.Magic);

            c.Put("items", string.Join(", ", items.Select(
                it => it.m_dropPrefab?.name ?? it.m_shared.m_name).ToArray()));
            c.Put("cysara_marked", midgard);
            c.Put("epic_loot_magic", epic);

            // Only the CysaRa count must be zero; the Epic Loot count is logged but not required.
            c.Expect(midgard == 0,
                "a found chest got CysaRa marks while Epic Loot handles chests");
            PilotKit.Remove(made);
        }

        /// <summary>
        /// Reads the counters the Kill runs filled; if no kill ran in this pass both expectations
        /// fail.
        /// </summary>
        private static IEnumerator Totals(TestPilot.Check c)
        {
            yield return null;
            c.Put("set_pieces", _sets);
            c.Put("spoils", _spoils);
            c.Put("epic_loot_magic", _magic);

            c.Expect(_sets + _spoils > 0,
                "no CysaRa boss gear dropped at all");
            c.Expect(_magic > 0,
                "Epic Loot left no magic items, so the two never met");
        }
    }
}
