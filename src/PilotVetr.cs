/*
 * Runs an in-game test suite, registered under the key "vetr", for a seasonal feature. Suite turns
 * the feature setting on, then runs its steps in a fixed order through t.Run; each step gets a
 * check object that records values with Put and assertions with Expect. Steps share the player's
 * inventory: "give all" fills it with keepsakes and soul candles, the wear and buy steps read
 * items from it, and the last step clears it. Running a later step alone would find the inventory
 * empty and fail.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test pilot suite "vetr": forces the season on, gives all keepsakes, places the pieces,
    /// wears the mask and wisp jar, buys from Haldor, checks the drops, then forces off and auto.
    /// </summary>
    internal static class PilotVetr
    {
        /// <summary>
        /// Assigning by key means a repeated call replaces the entry instead of adding a second
        /// suite.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["vetr"] = Suite;
        }

        /// <summary>
        /// Adds up m_stack over every inventory item whose drop prefab name matches exactly,
        /// skipping items with no drop prefab, so two stacks of 30 and 15 give 45 and no match
        /// gives 0.
        /// </summary>
        private static int Count(string prefab)
        {
            int have = 0;
            foreach (ItemDrop.ItemData it in PilotKit.Bag.GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab)
                    have += it.m_stack;
            return have;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotKit.Cfg("0 - Features", "Vetrnætr", true);
            // Waits one frame so the changed setting is in effect before the first check.
            yield return null;

            yield return t.Run("vetr", "force on and status", c =>
            {
                c.Expect(Vetr.On, "Vetr.On is false with the setting on");
                c.Put("force_on", PilotLegend.Ask("vetr", "force", "on"));
            });

            // The two-second wait gives the forced state time to apply before SeasonOn is read.
            yield return new WaitForSeconds(2);
            yield return t.Run("vetr", "season is on", c =>
            {
                c.Put("status", PilotLegend.Ask("vetr", "status"));
                c.Expect(Vetr.SeasonOn, "SeasonOn is false after force on");
            });

            yield return t.Run("vetr", "give all", c =>
            {
                // Clearing first makes the counts below reflect only what "give all" added.
                PilotKit.ClearBag();
                c.Put("give", PilotLegend.Ask("vetr", "give", "all"));
                // Each entry is the prefab name, an "x", then the stack size.
                List<string> items = PilotKit.Bag.GetAllItems()
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("MP_Vetr_", StringComparison.Ordinal))
                    .Select(i => i.m_dropPrefab.name + "x" + i.m_stack).ToList();
                c.Put("items", string.Join(",", items.ToArray()));
                // Each keepsake in Vetr.All must be present at least once, and candles need a
                // total of at least 40 across all stacks.
                foreach (Vetr.Keepsake k in Vetr.All)
                    c.Expect(Count(k.Item) >= 1, "missing " + k.Item);
                c.Expect(Count("MP_Vetr_SoulCandle") >= 40, "soul candles " + Count("MP_Vetr_SoulCandle"));
                // Builds a tooltip for every item to exercise that code; the result is not
                // checked.
                foreach (ItemDrop.ItemData it in PilotKit.Bag.GetAllItems())
                    PilotKit.Tooltip(it);
            });

            yield return t.Run("vetr", "place the 8 pieces", c => Place(c), 60);

            yield return t.Run("vetr", "wear mask and wisp jar", c => Wear(c), 30);

            yield return t.Run("vetr", "buy from Haldor with soul candles", c => Buy(c), 60);

            yield return t.Run("vetr", "undead and boss drops", c => Drops(c), 120);

            yield return t.Run("vetr", "force off then auto", c => Off(c), 30);
        }

        // base pieces still drawn: every renderer that is enabled and not
        // parented under our own model children
        private static int BaseStillDrawn(GameObject placed)
        {
            // Walks from each renderer up toward the placed root; a renderer counts as ours when
            // it or any ancestor below the root has a model prefix or is named "Head". Inactive
            // children are excluded by the false argument, and particle, disabled or force-hidden
            // renderers are skipped, so the result is the count of visible base-piece parts.
            int n = 0;
            foreach (Renderer r in placed.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r is ParticleSystemRenderer || !r.enabled || r.forceRenderingOff) continue;
                bool ours = false;
                for (Transform p = r.transform; p != null && p != placed.transform; p = p.parent)
                    if (p.name.StartsWith("MP_VetrModel_", StringComparison.Ordinal) || p.name.StartsWith("vetr_", StringComparison.Ordinal)
                        || p.name == "Head") { ours = true; break; }
                if (!ours) n++;
            }
            return n;
        }

        // place each piece near, check it is still standing
        // and that the original piece is not drawn underneath it
        private static IEnumerator Place(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            List<GameObject> made = new List<GameObject>();
            int n = 0;
            foreach (Vetr.Keepsake k in Vetr.All.Where(x => x.Placed))
            {
                string prefab = "MP_Vetr_" + k.Short;
                GameObject src = PilotKit.Prefab(prefab);
                // Expect returns its condition, so a missing prefab records a failure and is
                // skipped without advancing n, which keeps the remaining pieces evenly spaced.
                if (!c.Expect(src != null && src.GetComponent<Piece>() != null, "no piece prefab " + prefab)) continue;
                // Pieces sit 45 degrees apart on a 6 m circle around the player, so eight of them
                // fill the circle; n = 2 gives 90 degrees and an offset of (0, 0, 6).
                float a = n++ * 45f * Mathf.Deg2Rad;
                Vector3 at = me.transform.position + new Vector3(Mathf.Cos(a) * 6f, 0f, Mathf.Sin(a) * 6f);
                // Snaps the piece to the ground height when one is found; otherwise it keeps the
                // player's height.
                if (ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
                made.Add(GameObject.Instantiate(src, at, Quaternion.identity));
            }
            c.Put("placed", made.Count);
            // Exactly eight keepsakes in Vetr.All must be marked as placed.
            c.Expect(made.Count == 8, "placed " + made.Count + " of 8");

            yield return new WaitForSeconds(3);
            // Destroyed objects compare equal to null in Unity, so this counts pieces that
            // survived the three seconds.
            int standing = made.Count(g => g != null);
            c.Put("still_standing", standing);
            c.Expect(standing == made.Count, "some pieces vanished");

            // our models must REPLACE the model of the base piece, not add a second one on top
            foreach (GameObject g in made)
            {
                if (g == null) continue;
                int drawn = BaseStillDrawn(g);
                c.Put("base_drawn_" + Utils.GetPrefabName(g), drawn);
                // Only enforced when Vetr.BundleThere is true; otherwise the count is recorded but
                // cannot fail.
                c.Expect(!Vetr.BundleThere || drawn == 0, Utils.GetPrefabName(g) + " still draws " + drawn + " parts of its base piece");
            }
            foreach (GameObject g in made)
                if (g != null)
                    c.Put("hover_" + Utils.GetPrefabName(g), PilotKit.Plain(g.GetComponent<Hoverable>()?.GetHoverText() ?? ""));
            foreach (GameObject g in made) PilotKit.Remove(g);
        }

        // wear and then verify
        private static IEnumerator Wear(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Both items come from the inventory filled by the "give all" step.
            ItemDrop.ItemData mask = PilotKit.Bag.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab?.name == "MP_Vetr_Mask");
            ItemDrop.ItemData jar = PilotKit.Bag.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab?.name == "MP_Vetr_WispJar");
            // Short-circuit evaluation means EquipItem is never called with a missing item.
            c.Expect(mask != null && p.EquipItem(mask), "could not wear MP_Vetr_Mask");
            c.Expect(jar != null && p.EquipItem(jar), "could not wear MP_Vetr_WispJar");
            yield return new WaitForSeconds(3);
            c.Put("mask_on", mask != null && p.IsItemEquiped(mask));
            c.Put("jar_on", jar != null && p.IsItemEquiped(jar));
            // Re-checked after the wait so an item that gets unequipped soon after equipping still
            // fails.
            c.Expect(mask != null && p.IsItemEquiped(mask) && jar != null && p.IsItemEquiped(jar), "mask or jar not equipped after 3 s");
            // Leaves the player unequipped for the later steps.
            p.UnequipAllItems();
        }

        // Haldor sells keepsakes for soul candles; buy the cheapest one like a player would
        private static IEnumerator Buy(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Spawns the trader 4 m ahead; when spawning fails, yield break ends this step early.
            GameObject go = PilotKit.Spawn("Haldor", PilotKit.Ahead(4f), 1);
            if (!c.Expect(go != null, "no Haldor")) yield break;
            yield return PilotKit.Frames(10);
            Trader tr = go.GetComponentInChildren<Trader>();
            List<Trader.TradeItem> items = tr.GetAvailableItems();
            // filter by our own prefab name
            List<Trader.TradeItem> mine = items
                .Where(i => i.m_prefab != null && i.m_prefab.gameObject.name.StartsWith("MP_Vetr_", StringComparison.Ordinal)).ToList();
            c.Put("stall", string.Join(",", mine.Select(i => i.m_prefab.gameObject.name + "@" + i.m_price).ToArray()));
            c.Put("bundle_listed", items.Any(i => i.m_prefab != null && i.m_prefab.gameObject.name == "MP_SealedBundle"));
            if (!c.Expect(mine.Count > 0, "Haldor sells nothing for soul candles")) { PilotKit.Remove(go); yield break; }

            // Picks the cheapest item with a positive price and falls back to the first item only
            // if none has one, so prices 0, 12 and 5 select the one at 5.
            Trader.TradeItem pick = mine.Where(i => i.m_price > 0).OrderBy(i => i.m_price).FirstOrDefault() ?? mine[0];
            StoreGui gui = StoreGui.instance;
            // The store is opened first, then its private selection field is set and its private
            // buy method is invoked through Harmony's Traverse, which mirrors a player selecting
            // and clicking.
            gui.Show(tr);
            yield return PilotKit.Frames(5);
            int candles0 = Count("MP_Vetr_SoulCandle");
            int have0 = Count(pick.m_prefab.gameObject.name);
            Traverse gt = Traverse.Create(gui);
            gt.Field("m_selectedItem").SetValue(pick);
            gt.Method("BuySelectedItem").GetValue();
            yield return PilotKit.Frames(5);
            int candles1 = Count("MP_Vetr_SoulCandle");
            int have1 = Count(pick.m_prefab.gameObject.name);
            gui.Hide();
            c.Put("bought", pick.m_prefab.gameObject.name + " for " + pick.m_price);
            c.Put("candles", candles0 + " -> " + candles1);
            c.Put("count", have0 + " -> " + have1);
            c.Expect(have1 == have0 + 1, "the bought keepsake did not arrive");
            // Candles must drop by exactly the price, so 40 candles and a price of 5 must leave
            // 35.
            c.Expect(candles0 - candles1 == pick.m_price, "paid " + (candles0 - candles1) + " candles, price " + pick.m_price);
            PilotKit.Remove(go);
        }

        // soul candles lying on the ground within r of a point
        private static int CandlesOnGround(Vector3 at, float r)
        {
            int n = 0;
            // Matches either the item's drop prefab name or the dropped object's prefab name, and
            // adds whole stacks.
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(at, r))
                if (d.m_itemData?.m_dropPrefab?.name == "MP_Vetr_SoulCandle" || Utils.GetPrefabName(d.gameObject) == "MP_Vetr_SoulCandle")
                    n += d.m_itemData.m_stack;
            return n;
        }

        // kill undead and a boss, then count the soul candles they left
        private static IEnumerator Drops(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            Vector3 home = me.transform.position;
            int undead = 0;
            for (int i = 0; i < 16; ++i)
            {
                // Even indices spawn a Skeleton and odd ones a Draugr; the second argument cycles
                // through 4, 5, 6, 7.
                Character d = PilotLoot.Dummy(i % 2 == 0 ? "Skeleton" : "Draugr", 4 + i % 4);
                yield return PilotKit.Frames(3);
                // Only dummies that actually spawned are hit and counted.
                if (d != null) { d.Damage(PilotKit.Hit(me, 5000f, 0f, HitData.HitType.PlayerHit)); ++undead; }
                yield return new WaitForSeconds(0.3f);
            }
            // The wait lets drops land before candles within 20 m of the starting point are
            // counted.
            yield return new WaitForSeconds(2);
            int fromUndead = CandlesOnGround(home, 20f);
            c.Put("undead_killed", undead);
            c.Put("candles_from_undead", fromUndead);
            c.Put("night", EnvMan.IsNight());

            // clear the area so the boss candles are unambiguous
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(home, 25f)) PilotKit.Remove(d.gameObject);

            // a boss kill in the month drops Soul candle items
            GameObject boss = PilotKit.Spawn("Eikthyr", PilotKit.Ahead(8f), 1);
            yield return PilotKit.Frames(10);
            // The position is read before the kill, so the later counts are centred on where the
            // boss stood.
            Vector3 at = boss.transform.position;
            boss.GetComponent<Character>().Damage(PilotKit.Hit(me, 100000f, 0f, HitData.HitType.PlayerHit));
            yield return new WaitForSeconds(3);
            int fromBoss = CandlesOnGround(at, 10f);
            List<string> drops = PilotKit.Near<ItemDrop>(at, 10f)
                .Where(d => Utils.GetPrefabName(d.gameObject).StartsWith("MP_Vetr_", StringComparison.Ordinal))
                .Select(d => Utils.GetPrefabName(d.gameObject)).ToList();
            c.Put("candles_from_boss", fromBoss);
            c.Put("boss_drops", string.Join(",", drops.ToArray()));
            // Boss candles are required, while the undead result below only adds a note.
            c.Expect(fromBoss > 0, "Eikthyr left no soul candles during Vetrnaetr");

            // undead candle rate is a chance per kill, a lucky night with no
            // candles among 16 rolls is plausible, so this is a note, not a failure
            if (fromUndead == 0)
                c.Note("16 undead left no candles (chance based)");

            // Removes everything within 40 m so the next step starts in a clear area.
            yield return PilotLegend.ClearArea(40f);
        }

        // force off then auto, the season must follow
        private static IEnumerator Off(TestPilot.Check c)
        {
            c.Put("force_off", PilotLegend.Ask("vetr", "force", "off"));
            yield return new WaitForSeconds(2);
            // The off state is sampled before switching to auto and asserted later, after the auto
            // values are recorded.
            bool offNow = !Vetr.SeasonOn;
            c.Put("status_off", PilotLegend.Ask("vetr", "status"));
            c.Put("force_auto", PilotLegend.Ask("vetr", "force", "auto"));
            yield return new WaitForSeconds(2);
            c.Put("status_auto", PilotLegend.Ask("vetr", "status"));
            c.Put("season_on_auto", Vetr.SeasonOn);
            c.Expect(offNow, "season still on after force off");
            // In auto mode the season must be on exactly when the local month is October, so any
            // other month expects it off.
            c.Expect(Vetr.SeasonOn == (DateTime.Now.Month == 10), "auto mode season " + Vetr.SeasonOn + " in month " + DateTime.Now.Month);
            // Empties the inventory that the earlier steps filled.
            PilotKit.ClearBag();
        }
    }
}
