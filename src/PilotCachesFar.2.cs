/*
 * Runs a suite for legendary caches, but only when joined to a dedicated server. It turns caches
 * on through the server config, then takes every boss key away and checks that no new cache
 * appears for a legendary that waits for a boss. It then checks how growth scales damage, sets
 * only the first boss key and checks where the new caches lie. Last, it checks that world chest
 * rolls give no legendary. The steps share world state in the order Run lists them: Gated removes
 * the keys that Balance and Laid depend on. Cache and index fields are read by name through
 * PilotDev5 and Traverse, so renaming those fields breaks the suite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // The server lays every cache far from every joined player, and keeps the ones it made since. With the
    // boss keys taken away, no new cache is laid for a legendary that waits for a boss.
    internal static class PilotCachesFar
    {
        /// <summary>
        /// S is both the key in TestPilot.Suites and the suite name given to every t.Run call, so
        /// all steps report under one suite.
        /// </summary>
        private const string S = "cachesfar";

        internal static void Register()
        {
            // The indexer assignment means a second Register call replaces the entry instead of
            // adding a duplicate.
            TestPilot.Suites[S] = Run;
        }

        private static IEnumerator Run(TestPilot t)
        {
            // On a local world only one step is reported, as skipped, and no other step runs.
            if (!PilotKit.Remote)
            {
                yield return t.Run(S, "joined a dedicated server", c =>
                {
                    c.Put("server", "local");
                    c.Skip("not on a dedicated server, so the whole suite is left out: it checks that the server lays caches far from every joined player, and a single player world keeps caches laid in earlier runs in its save");
                });
                yield break;
            }

            // Repeats the first step's name so both branches report it; here PilotKit.Remote is
            // already true, so the check passes.
            yield return t.Run(S, "joined a dedicated server", c => { c.Expect(PilotKit.Remote, "this suite must join a dedicated server"); });
            yield return t.Run(S, "caches switched on at the server", c => SwitchOn(c), 60f);
            yield return t.Run(S, "no cache while the bosses stand", c => Gated(c), 90f);
            yield return t.Run(S, "progression grows to full strength with use", c => Balance(c), 60f);
            yield return t.Run(S, "caches laid far from every player once only Eikthyr fell", c => Laid(c), 240f);
            yield return t.Run(S, "world chest rolls left out with caches on", c => ChestRolls(c), 30f);
        }

        // The server's own copy has to turn on, and every joined player has to have the spot list.
        private static IEnumerator SwitchOn(TestPilot.Check c)
        {
            yield return PilotKit.ServerCfg("6 - World", "Supporter legendaries in loot", true, () => SupporterLegendaries.Loot, c);
            yield return PilotKit.ServerCfg("6 - World", "Legendary caches", true, () => LegendCaches.On, c);
            // Polls every half second, at most 60 times (about 30 s), until the server's spot list
            // has arrived; the expectation below reports it if it never does.
            for (float w = 0f; w < 30f && !LegendCaches.Known; w += 0.5f) { yield return new WaitForSeconds(0.5f); }
            c.Expect(SupporterLegendaries.Loot, "Supporter legendaries in loot is not on");
            c.Expect(LegendCaches.On, "Legendary caches is not on");
            c.Expect(LegendCaches.Known, "the server never sent the legend places");
        }

        /// <summary>
        /// Maps each untaken cache's key to its Stamp field, skipping non-string keys, null values
        /// and taken caches; a null dictionary gives an empty map. Gated compares two such maps:
        /// the same stamp means the cache was kept, and a new or changed stamp means it was laid
        /// again.
        /// </summary>
        private static Dictionary<string, long> Stamps(IDictionary caches)
        {
            Dictionary<string, long> m = new Dictionary<string, long>();
            if (caches == null) { return m; }
            foreach (DictionaryEntry en in caches)
            {
                string name = en.Key as string;
                if (name == null || en.Value == null) { continue; }
                if (Traverse.Create(en.Value).Field("Taken").GetValue<bool>()) { continue; }
                m[name] = Traverse.Create(en.Value).Field("Stamp").GetValue<long>();
            }
            return m;
        }

        private static IEnumerator Gated(TestPilot.Check c)
        {
            // Whatever survived from an earlier run stays: one that already stands is where a player will look.
            // What this holds back is a new one for somebody who has not beaten that boss yet.
            Dictionary<string, long> kept = Stamps(PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches"));
            // Removes every boss key, including ones never set, then waits 20 s so the server can
            // act on the change before the caches are read again.
            foreach (string key in Bosses) { ZoneSystem.instance.RemoveGlobalKey(key); }
            yield return new WaitForSeconds(20f);
            IDictionary caches = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches");
            Dictionary<string, long> after = Stamps(caches);

            int homes = 0, gated = 0, wait = 0, kept_because = 0, held_right = 0;
            foreach (Legend l in SupporterLegendaries.All)
            {
                // Counts only legendaries that are not held, whose rumour is decided and that have
                // a home; Laid uses the same filter, so both home counts match.
                if (l == null || l.Held || !LegendRumours.Decided(l) || LegendRumours.Home(l) == null) { continue; }
                homes++;
                // A tier above 1 is treated as waiting for a boss: tier 1 is open, tier 2 or more
                // is gated.
                bool needs = LegendRumours.TierOf(l) > 1;
                if (needs) { gated++; }
                // A legendary without an untaken cache adds to homes (and gated, if it needs a
                // boss) but to none of the other counters.
                if (!after.TryGetValue(l.Id, out long now)) { continue; }
                // Example: stamp 100 before and 100 after counts as kept; 100 before and 140
                // after, or no stamp before, counts as fresh.
                bool fresh = !kept.TryGetValue(l.Id, out long was) || was != now;
                // An open legendary with a cache counts here whether its cache is fresh or kept.
                if (!needs) { held_right++; }
                else if (fresh) { wait++; }
                else { kept_because++; }
            }
            c.Put("homes", homes);
            c.Put("gated", gated);
            // -1 marks that the cache dictionary could not be read at all.
            c.Put("caches", caches != null ? Count(caches) : -1);
            c.Put("caches_before_the_keys_went", kept.Count);
            c.Put("gated_laid_while_no_boss_down", wait);
            c.Put("gated_kept_from_before", kept_because);
            c.Put("open_with_a_cache", held_right);

            c.Expect(homes > 0, "no legendary has a home in this world");
            c.Expect(wait == 0, "with no boss down the server laid " + wait + " new caches for legendaries that wait for a boss");
            // Every open legendary must have a cache: with 8 homes and 5 gated, exactly 3 open
            // caches are expected.
            c.Expect(held_right == homes - gated, held_right + " of " + (homes - gated) + " legendaries that wait for no boss have a cache");
            if (kept_because > 0)
            {
                c.Note(kept_because + " caches were laid before the boss keys were taken away, in this session or an earlier one, and stay where they are, as they would after a boss fell for real");
            }
        }

        // The first boss is down, so every legendary with a home gets a cache somewhere the player never stood.
        private static IEnumerator Laid(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Only the first entry of Bosses is set; the other keys stay removed since Gated.
            ZoneSystem.instance.SetGlobalKey(Bosses[0]);
            int homes = 0;
            foreach (Legend l in SupporterLegendaries.All)
            {
                if (l == null || l.Held || !LegendRumours.Decided(l) || LegendRumours.Home(l) == null) { continue; }
                homes++;
            }

            IDictionary caches = null;
            int n = 0;
            // Polls every 2 s for up to 180 s. The early break needs w above 20, so it can first
            // happen at w = 22, the twelfth poll, about 24 s in, even if the count is reached
            // sooner.
            for (float w = 0f; w < 180f; w += 2f)
            {
                yield return new WaitForSeconds(2f);
                caches = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches");
                n = caches != null ? Count(caches) : 0;
                // With zero homes, n >= homes always holds, so the loop stops at the first poll
                // allowed to break.
                if (n >= homes && w > 20f) { break; }
            }
            c.Put("homes", homes);
            c.Put("caches", n);
            if (!c.Expect(caches != null && n > 0, "no cache was laid after every boss fell")) { yield break; }
            // Accepts 90 percent: 10 homes need at least 9 caches (90 >= 90), while 7 homes need
            // all 7 (60 < 63).
            c.Expect(n * 10 >= homes * 9, "only " + n + " of " + homes + " legendaries got a cache");

            // Distances below are measured on the horizontal plane from where the player stands
            // after the wait.
            Vector3 at = me.transform.position;
            float sea = ZoneSystem.instance.m_waterLevel;
            int far = 0, unloaded = 0, dry = 0, right = 0;
            float nearest = float.MaxValue;
            foreach (object v in caches.Values)
            {
                // Skips taken caches, the same rule Count uses, so each tally below can be
                // compared with n.
                if (v == null || Traverse.Create(v).Field("Taken").GetValue<bool>()) { continue; }
                string id = Traverse.Create(v).Field("Id").GetValue<string>();
                Vector3 spot = Traverse.Create(v).Field("Spot").GetValue<Vector3>();
                Legend leg = null;
                // A cache whose Id matches no legendary gets no home and so can never count as on
                // the right land.
                foreach (Legend l in SupporterLegendaries.All)
                {
                    if (l != null && l.Id == id) { leg = l; break; }
                }
                LegendHome h = leg != null ? LegendRumours.Home(leg) : null;
                float d = Utils.DistanceXZ(at, spot);
                nearest = Mathf.Min(nearest, d);
                // Far means more than 300 m from the player, horizontally.
                if (d > 300f) { far++; }
                if (!ZoneSystem.instance.IsZoneLoaded(spot)) { unloaded++; }
                // A spot counts as dry only if it lies at least 2 m above the world's water level.
                if (spot.y >= sea + 2f) { dry++; }
                // The spot's biome must share a bit with the home's land mask and lie within 260 m
                // of the home's point.
                if (h != null && (WorldGenerator.instance.GetBiome(spot) & h.Land) != 0 && Utils.DistanceXZ(spot, h.At) <= 260f) { right++; }
            }
            c.Put("nearest_m", Mathf.RoundToInt(nearest));
            c.Put("far", far);
            c.Put("unloaded", unloaded);
            c.Put("dry", dry);
            c.Put("right_land", right);
            c.Expect(far == n, (n - far) + " caches lie within 300 m of the player, so the test does not prove a far spot");
            c.Expect(unloaded == n, (n - unloaded) + " caches lie in a zone the player has loaded");
            c.Expect(dry == n, (n - dry) + " caches lie under water");
            c.Expect(right == n, (n - right) + " caches lie on the wrong land or too far from their home");
        }

        // Progression: the legend hits harder as it grows, and with no boss down its might sits at the first floor.
        private static IEnumerator Balance(TestPilot.Check c)
        {
            // Sets Legendary balance to Progression and waits until LegendGrowth reports it, then
            // waits 2.5 s more before weighing.
            yield return PilotKit.ServerCfg("6 - World", "Legendary balance", "Progression", () => LegendGrowth.Balance != null && LegendGrowth.Balance.Value == "Progression", c);
            yield return new WaitForSeconds(2.5f);

            Legend legend = null;
            foreach (Legend l in SupporterLegendaries.All)
            {
                // Picks the first legendary that grows, is not held and whose prefab exists in
                // ObjectDB.
                if (l == null || l.Grow == null || l.Held) { continue; }
                if (ObjectDB.instance.GetItemPrefab(l.Prefab) == null) { continue; }
                legend = l;
                break;
            }
            if (!c.Expect(legend != null, "no growing legendary to weigh")) { yield break; }
            ItemDrop.ItemData prefab = ObjectDB.instance.GetItemPrefab(legend.Prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            // A new custom data dictionary means the growth values set below start from an empty
            // store.
            prefab.m_customData = new Dictionary<string, string>();
            c.Put("legend", legend.Prefab);
            c.Put("beaten", LegendGrowth.Beaten());

            // Growth is set to 0, 0.5 and 1 in turn on the same item; total hit damage must rise
            // strictly at each step.
            LegendGrowth.Set(prefab, 0f);
            float atZero = LegendGrowth.Might(prefab);
            float damageZero = prefab.GetDamage().GetTotalDamage();
            LegendGrowth.Set(prefab, 0.5f);
            float damageHalf = prefab.GetDamage().GetTotalDamage();
            LegendGrowth.Set(prefab, 1f);
            float atOne = LegendGrowth.Might(prefab);
            float damageOne = prefab.GetDamage().GetTotalDamage();
            c.Put("hit_0", damageZero);
            c.Put("hit_50", damageHalf);
            c.Put("hit_100", damageOne);
            c.Expect(damageZero < damageHalf && damageHalf < damageOne, "hit damage does not climb with growth: " + damageZero + ", " + damageHalf + ", " + damageOne);
            c.Put("fresh", atZero);
            c.Put("grown", atOne);

            // Relies on Gated having removed every boss key; Laid, which sets one, runs only after
            // this step.
            c.Expect(LegendGrowth.Beaten() == 0, "a boss is down, so the floor is not the first one");
            // With no boss down, Might must read 0.25 at zero growth and 0.4 at full growth,
            // within 0.001.
            c.Expect(Mathf.Abs(atZero - 0.25f) < 1e-3f, "a fresh legendary is at " + atZero + " with no boss down, expected 0.25");
            c.Expect(Mathf.Abs(atOne - 0.4f) < 1e-3f, "a fully grown legendary is at " + atOne + " with no boss down, expected 0.4, one boss ahead");
        }

        // With caches on, a world chest that carries a legendary roll hands out no legendary.
        private static IEnumerator ChestRolls(TestPilot.Check c)
        {
            IDictionary index = PilotDev5.Get<IDictionary>(typeof(LegendFinds), "Index");
            string chest = null;
            if (index != null)
            {
                foreach (object k in index.Keys)
                {
                    // Index keys that begin with "c|" are taken as world chest sources; the first
                    // one found is used, without its two-character prefix.
                    if (k is string s && s.StartsWith("c|")) { chest = s.Substring(2); break; }
                }
            }
            c.Put("source", chest);
            if (chest == null) { c.Skip("no world chest carries a legendary roll"); yield break; }

            Vector3 at = PilotKit.Me.transform.position;
            HashSet<string> legends = new HashSet<string>();
            foreach (Legend l in SupporterLegendaries.All)
            {
                if (l != null && !string.IsNullOrEmpty(l.Prefab)) { legends.Add(l.Prefab); }
            }
            // Asks LegendFinds 40 times for that chest at the player's spot; the checks below look
            // only at what lies around the player afterwards.
            for (int i = 0; i < 40; i++)
            {
                PilotDev5.Call(typeof(LegendFinds), "Ask", new object[] { chest, true, 0, at, ZDOID.None });
            }
            yield return new WaitForSeconds(5f);
            int given = 0;
            // Counts items within 8 m of the player whose prefab name matches any legendary
            // prefab.
            foreach (Collider hit in Physics.OverlapSphere(at, 8f))
            {
                ItemDrop drop = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
                if (drop != null && legends.Contains(Utils.GetPrefabName(drop.gameObject))) { given++; }
            }
            c.Put("given", given);
            c.Expect(given == 0, given + " legendaries came from world chest rolls with caches on");
        }

        /// <summary>
        /// Counts untaken caches with the same skip rules as Stamps, except that keys are not
        /// checked.
        /// </summary>
        private static int Count(IDictionary caches)
        {
            int n = 0;
            foreach (object v in caches.Values)
            {
                if (v == null) { continue; }
                if (Traverse.Create(v).Field("Taken").GetValue<bool>()) { continue; }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Order matters: Laid sets only Bosses[0], while Gated removes them all.
        /// </summary>
        private static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
    }
}
