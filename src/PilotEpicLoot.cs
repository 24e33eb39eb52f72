/*
 * A test suite registered as "epicloot" checks how CysaRa's world loot runs next to Epic Loot.
 * Suite turns the loot settings on and resets three static counters. It then runs State, a Kill
 * for each boss in a fixed list with the area cleared in between, Chest and Totals. Last, it turns
 * "Boss sets with Epic Loot" off and runs State again to expect the old step-aside. Kill adds to
 * the counters and Totals reads them, so Totals only means something after the kills. If Epic Loot
 * is not loaded, a single skipped check is recorded instead.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Drives the 6 - World "Epic Loot" settings: with "Boss sets with Epic Loot"
    /// on, Loot rarity and Loot sets keep running next to Epic Loot while
    /// Enchanting still steps aside. Kills a few bosses and checks that no item
    /// carries both our marks and an Epic Loot magic, and that a found chest is
    /// left to Epic Loot. Needs a copy that has Epic Loot installed.
    /// </summary>
    internal static class PilotEpicLoot
    {
        /// <summary>
        /// Tallies across every Kill of one suite run, reset at the start of Suite: set pieces,
        /// items with a tier but no set, and Epic Loot magic items.
        /// </summary>
        private static int _sets;
        private static int _spoils;
        private static int _magic;

        internal static void Register()
        {
            TestPilot.Suites["epicloot"] = Suite;
        }

        private static System.Collections.IEnumerator Suite(TestPilot t)
        {
            PilotKit.Cfg("6 - World", "Loot rarity", true);
            PilotKit.Cfg("6 - World", "Loot rarity chance", 100);
            PilotKit.Cfg("6 - World", "Loot sets", true);
            PilotKit.Cfg("6 - World", "Boss sets with Epic Loot", true);
            // Kept off because Kill only gathers ItemDrop objects lying within 40 m of where the
            // boss died, so the loot has to land on the ground.
            PilotKit.Cfg("6 - World", "Boss loot in a chest", false);
            _sets = 0;
            _spoils = 0;
            _magic = 0;
            // Gives the config changes time to apply before State reads them.
            yield return new WaitForSeconds(8f);

            if (!EpicLootTogether.Loaded)
            {
                yield return t.Run("epicloot", "state", c =>
                {
                    c.Put("epic_loot_loaded", false);
                    c.Skip("Epic Loot is not installed in this copy, so there is nothing to meet; run epicloot on a lane with Epic Loot");
                });
                // The setting is turned back off before leaving, so later suites do not run with
                // it on.
                PilotKit.Cfg("6 - World", "Boss sets with Epic Loot", false);
                yield break;
            }

            yield return t.Run("epicloot", "state", c => State(c, true), 30f);

            // Each row is a prefab and a verb. An empty verb makes Kill spawn the boss ahead of
            // the player, while any other verb goes to PilotLegend.Ask to summon it. Eikthyr is
            // fought three times under three different verbs.
            foreach (string[] kill in new[]
            {
                new[] { "MP_Mosskin", "" },
                new[] { "Eikthyr", PilotLegend.EikthyrLove },
                new[] { "Eikthyr", PilotLegend.EikthyrTease },
                new[] { "gd_king", PilotLegend.ElderRrruff },
                new[] { "Eikthyr", PilotLegend.EikthyrAll },
            })
            {
                string prefab = kill[0];
                string verb = kill[1];
                yield return t.Run("epicloot", "kill " + prefab, c => Kill(c, prefab, verb), 150f);
                // Clearing between kills keeps leftover drops from one boss out of the next boss's
                // 40 m scan.
                yield return PilotLegend.ClearArea(60f);
            }

            yield return t.Run("epicloot", "chest stays with Epic Loot", c => Chest(c), 60f);
            yield return t.Run("epicloot", "totals", c => Totals(c), 10f);

            PilotKit.Cfg("6 - World", "Boss sets with Epic Loot", false);
            yield return new WaitForSeconds(8f);
            yield return t.Run("epicloot", "off steps aside the old way", c => State(c, false), 30f);
        }

        /// <summary>
        /// Records the live state first and then checks it. Enchanting must step aside in both
        /// modes. With wanted true, Loot rarity must not step aside, rarity and sets must both run,
        /// and BossOnly must be on. With wanted false, rarity must step aside and be off, and
        /// BossOnly must be off.
        /// </summary>
        private static System.Collections.IEnumerator State(TestPilot.Check c, bool wanted)
        {
            // Yields once so the method runs as a coroutine before anything is read.
            yield return null;
            c.Put("epic_loot_loaded", EpicLootTogether.Loaded);
            c.Put("wanted", EpicLootTogether.Wanted);
            c.Put("boss_only", EpicLootTogether.BossOnly);
            c.Put("loot_rarity_on", LootRarity.On);
            c.Put("loot_sets_on", LootSets.On);
            c.Put("rarity_aside", StepAside.IsAside("6 - World/Loot rarity"));
            c.Put("enchanting_aside", StepAside.IsAside("6 - World/Enchanting"));
            c.Put("summary", StepAside.Summary() ?? "");
            // If Epic Loot is missing, every later expectation would be meaningless, so the check
            // stops here.
            if (!c.Expect(EpicLootTogether.Loaded, "Epic Loot is not loaded in this copy")) yield break;
            c.Expect(StepAside.IsAside("6 - World/Enchanting"), "Enchanting should still step aside for Epic Loot");
            if (wanted)
            {
                c.Expect(!StepAside.IsAside("6 - World/Loot rarity"), "Loot rarity still steps aside with the setting on");
                c.Expect(LootRarity.On && LootSets.On, "Loot rarity or Loot sets is off");
                c.Expect(EpicLootTogether.BossOnly, "boss only mode is off");
                yield break;
            }
            c.Expect(StepAside.IsAside("6 - World/Loot rarity"), "Loot rarity does not step aside with the setting off");
            c.Expect(!LootRarity.On, "Loot rarity still runs with the setting off");
            c.Expect(!EpicLootTogether.BossOnly, "boss only mode is on with the setting off");
        }

        // Kill one boss, gathering everything it drops; a verb summons it,
        // otherwise it is just spawned ahead.
        private static System.Collections.IEnumerator Kill(TestPilot.Check c, string prefab, string verb)
        {
            Player p = PilotKit.Me;
            PilotKit.ClearBag();
            if (verb.Length > 0)
            {
                c.Put("summon", PilotLegend.Ask(verb));
            }
            else
            {
                BossOrigin.Raise(PilotKit.Prefab(prefab), PilotKit.Ahead(12f, 0f), Quaternion.identity);
            }
            Character boss = null;
            // Polls every 0.5 s for up to 25 s, which is at most 50 looks, for the prefab within
            // 120 m of the player.
            for (float w = 0; w < 25f && boss == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss = PilotLegend.FindNear(prefab, p.transform.position, 120f);
            }
            if (!c.Expect(boss != null, prefab + " never appeared")) yield break;

            // The position is refreshed before each hit, so it holds the boss's last spot while it
            // was alive. The drop scan is centred there.
            Vector3 died = boss.transform.position;
            // At most 120 hits of 50000 damage, 0.5 s apart, so about 60 s. The loop also stops
            // once the boss is dead or its object is gone.
            for (int i = 0; i < 120 && boss != null && !boss.IsDead(); i++)
            {
                died = boss.transform.position;
                boss.Damage(PilotKit.Hit(p, 50000f, 0f, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            // Waits for the boss's drops to spawn before scanning.
            yield return new WaitForSeconds(8f);
            List<string> marked = new List<string>();
            List<string> magic = new List<string>();
            List<string> both = new List<string>();
            List<string> plain = new List<string>();
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f))
            {
                ItemDrop.ItemData it = d.m_itemData;
                if (it == null) continue;
                // Uses the drop prefab's name when it is set, otherwise the spawned object's
                // prefab name.
                string name = it.m_dropPrefab != null ? it.m_dropPrefab.name : Utils.GetPrefabName(d.gameObject);
                bool tiered = it.m_customData != null && it.m_customData.ContainsKey("MP_Rarity");
                bool set = it.m_customData != null && it.m_customData.ContainsKey("MP_Set");
                // An item counts as magic only if it has Epic Loot's component key and
                // IsMagicValue accepts the stored value.
                bool magicItem = it.m_customData != null && it.m_customData.TryGetValue("randyknapp.mods.epicloot#EpicLoot.MagicItemComponent", out string magic_) && EpicLootTogether.IsMagicValue(magic_);
                // The overlap case is tested first, so an item with both marks lands only in
                // "both" and adds to none of the totals.
                if ((tiered || set) && magicItem) both.Add(name);
                else if (magicItem)
                {
                    magic.Add(name);
                    _magic++;
                    // And the guard: Give will not mark it, and the tier finds nothing on it.
                    c.Expect(!LootRarity.Give(it, 2), "Give marked an Epic Loot magic " + name);
                    c.Expect(LootRarity.TierOf(it) == 0, "an Epic Loot magic " + name + " reads a CysaRa tier");
                }
                else if (tiered || set)
                {
                    marked.Add(name + " tier " + LootRarity.TierOf(it) + (set ? " set " + LootSets.SetOf(it) : ""));
                    // An item with an MP_Set key counts as a set piece even if it also has a tier.
                    // Only tier-only items count as spoils.
                    if (set) _sets++; else _spoils++;
                }
                else if (LootRarity.CanCarry(it)) plain.Add(name);
            }
            c.Put("cysara_marked", string.Join(", ", marked.ToArray()));
            c.Put("epic_loot_magic", string.Join(", ", magic.ToArray()));
            c.Put("both", string.Join(", ", both.ToArray()));
            c.Put("plain_gear", string.Join(", ", plain.ToArray()));
            c.Expect(both.Count == 0, "items carry both marks: " + string.Join(", ", both.ToArray()));
            // Only Mosskin must leave marked spoils. The other bosses are checked only for items
            // carrying both marks.
            if (prefab == "MP_Mosskin") c.Expect(marked.Count > 0, "Mosskin left no marked spoils");
            // Removes the scanned drops and empties the bag so the next kill starts from nothing.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(died, 40f)) PilotKit.Remove(d.gameObject);
            PilotKit.ClearBag();
        }

        // A found chest gets no CysaRa marks while Epic Loot handles chests.
        private static System.Collections.IEnumerator Chest(TestPilot.Check c)
        {
            // Spawns a meadows treasure chest 4 m ahead, then waits 3 s for its contents to
            // appear.
            GameObject made = Object.Instantiate(PilotKit.Prefab("TreasureChest_meadows"), PilotKit.Ahead(4f, 0f), Quaternion.identity);
            yield return new WaitForSeconds(3f);
            Container chest = made.GetComponent<Container>();
            if (!c.Expect(chest != null && chest.GetInventory() != null, "no chest")) yield break;
            // Only the MP_Rarity key is counted here, not MP_Set.
            int cysaRa = chest.GetInventory().GetAllItems().Count(it => it.m_customData != null && it.m_customData.ContainsKey("MP_Rarity"));
            // The Epic Loot count is reported but not expected, so a chest with no magic items
            // still passes.
            int epic = chest.GetInventory().GetAllItems().Count(EpicLootTogether.Magic);
            c.Put("items", string.Join(", ", chest.GetInventory().GetAllItems().Select(it => it.m_dropPrefab?.name ?? it.m_shared.m_name).ToArray()));
            c.Put("cysara_marked", cysaRa);
            c.Put("epic_loot_magic", epic);
            c.Expect(cysaRa == 0, "a found chest got CysaRa marks while Epic Loot handles chests");
            PilotKit.Remove(made);
        }

        private static System.Collections.IEnumerator Totals(TestPilot.Check c)
        {
            yield return null;
            c.Put("set_pieces", _sets);
            c.Put("spoils", _spoils);
            c.Put("epic_loot_magic", _magic);
            // Both need at least one hit across all the kills together, not one per boss.
            c.Expect(_sets + _spoils > 0, "no CysaRa boss gear dropped at all");
            c.Expect(_magic > 0, "Epic Loot left no magic items, so the two never met");
        }
    }
}
