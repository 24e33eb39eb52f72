/*
 * Registers an "altarcaches" suite whose Run coroutine sets config options and then runs named
 * checks one after another, each with a time limit in seconds. The first part finds the lantern
 * altar. With the defeated_eikthyr global key removed, it checks that the altar raises no guards,
 * says it sleeps and refuses use and ring taking; with the key set, it checks that guards rise.
 * The second part turns legendary caches on and checks three things: ordinary creature kills never
 * ask LegendFinds for a legendary, a boss is still allowed one, and a direct cache grant drops the
 * item. Asleep writes the loaded altar's ZDO and position into PilotRings, and Awake reads them
 * back, so the two must run in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class PilotAltarCaches
    {
        /// <summary>
        /// Key under which Register stores Run in TestPilot.Suites, and the suite name passed to
        /// every t.Run so results group together.
        /// </summary>
        private const string S = "altarcaches";

        internal static void Register()
        {
            // Assigning by key means a second Register call replaces the entry rather than adding
            // another.
            TestPilot.Suites[S] = Run;
        }

        private static IEnumerator Run(TestPilot t)
        {
            PilotRings.On();
            PilotKit.Cfg("0 - Features", "Ring altar waits for Eikthyr", true);
            yield return t.Run(S, "altar placed", c => PilotRings.FindAltar(c), 90f);
            // The two altar checks run only when the placement check left PilotRings._altar set;
            // otherwise they are skipped and the cache checks still run.
            if (PilotRings._altar != null)
            {
                yield return t.Run(S, "altar sleeps until Eikthyr falls", c => Asleep(c), 120f);
                yield return t.Run(S, "altar wakes once Eikthyr fell", c => Awake(c), 90f);
            }
            PilotKit.Cfg("6 - World", "Supporter legendaries in loot", true);
            PilotKit.Cfg("6 - World", "Legendary caches", true);
            yield return t.Run(S, "creatures never drop a legendary with caches on", c => NoCreatureDrops(c), 120f);
            // A missing prefab fails its check in either case, because the null test
            // short-circuits the whole condition to false for both Fader and Boar.
            yield return t.Run(S, "bosses keep their legendary with caches on", (TestPilot.Check c) =>
            {
                GameObject fader = PilotKit.Prefab("Fader");
                Character faderCharacter = fader != null ? fader.GetComponent<Character>() : null;
                GameObject boar = PilotKit.Prefab("Boar");
                Character boarCharacter = boar != null ? boar.GetComponent<Character>() : null;
                c.Expect(LegendCaches.On, "caches are not on");
                c.Expect(faderCharacter != null && LegendFinds.CacheAllows(faderCharacter), "Fader is barred from its legendary");
                c.Expect(boarCharacter != null && !LegendFinds.CacheAllows(boarCharacter), "a boar may still drop a legendary");
            });
            yield return t.Run(S, "cache chest still gives a legendary", c => ChestGives(c), 30f);
        }

        /// <summary>
        /// Removes the Eikthyr key, walks the player to the altar and waits for it to load, then
        /// watches it for 15 s to see that no guards rise. It then tries to take a ring both
        /// through Interact and through the take RPC.
        /// </summary>
        private static IEnumerator Asleep(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            // The one-second pause lets the removed global key take effect before
            // LanternAltar.Asleep is read.
            yield return new WaitForSeconds(1f);
            c.Expect(LanternAltar.Asleep, "the altar is not asleep without defeated_eikthyr");
            PilotDev5.Day();
            yield return PilotDev5.TeleportNear(PilotRings._altarAt, c, 10f);
            float waited = 0f;
            // Polls every 0.5 s for up to 30 s, that is at most 60 polls, until the altar's spot
            // object is loaded near the player.
            while (PilotRings.AltarHere() == null && waited < 30f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            LanternAltarSpot spot = PilotRings.AltarHere();
            if (!c.Expect(spot != null, "the altar never loaded"))
                yield break;
            ZNetView view = spot.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            // Stores the live ZDO and position in PilotRings, replacing whatever FindAltar left,
            // so Awake works on this loaded instance.
            PilotRings._altar = zdo;
            PilotRings._altarAt = spot.transform.position;
            PilotRings.Fresh(p, spot, c);
            // Ownership is claimed before the guard list and wave value are blanked. The 15-second
            // wait then starts from an altar with no guards.
            view.ClaimOwnership();
            zdo.Set(LanternAltar.GuardsHash, "");
            zdo.Set(LanternAltar.WaveHash, 0f);
            yield return new WaitForSeconds(15f);
            c.Put("guards", zdo.GetString(LanternAltar.GuardsHash, ""));
            c.Expect(string.IsNullOrEmpty(zdo.GetString(LanternAltar.GuardsHash, "")), "guards rose before Eikthyr fell");
            string hover = spot.GetHoverText();
            c.Put("hover", hover);
            c.Expect(hover.Contains(Loc.T("lantern_altar_sleeps")), "hover does not say the altar sleeps");
            c.Expect(!spot.Interact(p, false, false), "the sleeping altar could be used");
            long id = p.GetPlayerID();
            // The player is added to the freed list without duplicates, so a refused take can only
            // come from the sleep state.
            List<long> freed = LanternAltar.Ids(zdo, LanternAltar.FreedHash);
            if (!freed.Contains(id))
                freed.Add(id);
            LanternAltar.SetIds(zdo, LanternAltar.FreedHash, freed);
            view.InvokeRPC("MP_LanternAltar_Take", id);
            yield return new WaitForSeconds(2f);
            c.Expect(!LanternAltar.Ids(zdo, LanternAltar.ClaimedHash).Contains(id), "a ring was taken from the sleeping altar");
            c.Expect(!LanternAltar.Marked(p), "the player got a ring from the sleeping altar");
            PilotRings.Fresh(p, spot, c);
        }

        /// <summary>
        /// Sets the Eikthyr key and polls the altar's guard string once a second for up to 40 s. It
        /// expects the string to fill and the sleep text to leave the hover.
        /// </summary>
        private static IEnumerator Awake(TestPilot.Check c)
        {
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            yield return new WaitForSeconds(1f);
            c.Expect(!LanternAltar.Asleep, "the altar still sleeps after Eikthyr fell");
            LanternAltarSpot spot = PilotRings.AltarHere();
            if (!c.Expect(spot != null, "the altar is not loaded"))
                yield break;
            // Reads the ZDO that Asleep stored, so this check depends on Asleep having run first.
            ZDO zdo = PilotRings._altar;
            float waited = 0f;
            while (string.IsNullOrEmpty(zdo.GetString(LanternAltar.GuardsHash, "")) && waited < 40f)
            {
                waited++;
                yield return new WaitForSeconds(1f);
            }
            c.Put("waited", waited);
            c.Expect(!string.IsNullOrEmpty(zdo.GetString(LanternAltar.GuardsHash, "")), "guards never rose after Eikthyr fell");
            string hover = spot.GetHoverText();
            c.Put("hover", hover);
            c.Expect(!hover.Contains(Loc.T("lantern_altar_sleeps")), "hover still says the altar sleeps");
        }

        /// <summary>
        /// Finds one ordinary creature that can carry a legendary, spawns 20 of it and rolls each
        /// one's drop list five times. No roll may reach LegendFinds' Asked set.
        /// </summary>
        private static IEnumerator NoCreatureDrops(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            // Reads LegendFinds' Index by name through PilotDev5.Get. Keys starting with "k|" hold
            // a creature prefab name after the two-character prefix.
            IDictionary index = PilotDev5.Get<IDictionary>(typeof(LegendFinds), "Index");
            string source = null;
            if (index != null)
            {
                foreach (object key in index.Keys)
                {
                    string name = key as string;
                    if (name != null && name.StartsWith("k|"))
                    {
                        GameObject prefab = PilotKit.Prefab(name.Substring(2));
                        Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                        // Bosses are skipped because the cache rule lets them keep their
                        // legendary. A CharacterDrop is needed so the creature can be rolled.
                        if (character != null && !character.IsBoss() && prefab.GetComponent<CharacterDrop>() != null)
                        {
                            source = name.Substring(2);
                            break;
                        }
                    }
                }
            }
            c.Put("source", source);
            if (!c.Expect(source != null, "no ordinary creature carries a legendary drop"))
                yield break;
            HashSet<ZDOID> asked = PilotDev5.Get<HashSet<ZDOID>>(typeof(LegendFinds), "Asked");
            List<GameObject> spawned = new List<GameObject>();
            for (int n = 0; n < 20; n++)
            {
                // Lays the creatures out on a 5 by 4 grid 1.5 m apart, starting 6 m ahead of the
                // player; for example n = 7 gives offsets x = 3, z = 1.5 by integer division. The
                // grid offsets are in world axes, not turned with the player.
                Vector3 position = player.transform.position + player.transform.forward * 6f + new Vector3(n % 5 * 1.5f, 0f, n / 5 * 1.5f);
                GameObject creature = PilotKit.Spawn(source, position, 1);
                if (creature != null)
                    spawned.Add(creature);
            }
            yield return new WaitForSeconds(1f);
            int rolls = 0;
            int reached = 0;
            foreach (GameObject creature in spawned)
            {
                CharacterDrop drop = creature != null ? creature.GetComponent<CharacterDrop>() : null;
                ZNetView view = creature != null ? creature.GetComponent<ZNetView>() : null;
                if (drop != null && view != null && view.IsValid())
                {
                    for (int roll = 0; roll < 5; roll++)
                    {
                        drop.GenerateDropList();
                        rolls++;
                    }
                    // Asked holds the ZDO ids of kills that asked for a legendary, so a creature
                    // counts as reached when its id appears there.
                    if (asked != null && asked.Contains(view.GetZDO().m_uid))
                        reached++;
                }
            }
            c.Put("rolls", rolls);
            c.Put("reached_a_roll", reached);
            // Twenty creatures rolled five times each make 100 rolls, so the limit of 50 tolerates
            // up to ten failed spawns.
            c.Expect(rolls >= 50, "too few rolls were made");
            c.Expect(reached == 0, reached.ToString() + " kills still asked for a legendary with caches on");
            // This is the control case: with caches off, one more roll on a surviving creature
            // must reach Asked, or the zero above would mean nothing. Caches are switched back on
            // afterwards.
            GameObject probe = spawned.Find(x => x != null);
            if (probe != null)
            {
                PilotKit.Cfg("6 - World", "Legendary caches", false);
                probe.GetComponent<CharacterDrop>().GenerateDropList();
                bool asks = asked != null && asked.Contains(probe.GetComponent<ZNetView>().GetZDO().m_uid);
                c.Put("caches_off_asks", asks);
                c.Expect(asks, "with caches off a kill did not ask for a legendary, so the test proves nothing");
                PilotKit.Cfg("6 - World", "Legendary caches", true);
            }
            foreach (GameObject leftover in spawned)
            {
                if (leftover != null)
                    ZNetScene.instance.Destroy(leftover);
            }
        }

        /// <summary>
        /// Picks the first supporter legendary that no one holds and whose prefab exists. It grants
        /// it 2 m in front of the player and then counts matching item drops within 6 m.
        /// </summary>
        private static IEnumerator ChestGives(TestPilot.Check c)
        {
            Player player = PilotKit.Me;
            Legend pick = null;
            foreach (Legend legend in SupporterLegendaries.All)
            {
                if (legend != null && !legend.Held && ZNetScene.instance.GetPrefab(legend.Prefab) != null)
                {
                    pick = legend;
                    break;
                }
            }
            if (!c.Expect(pick != null, "no legendary to give"))
                yield break;
            c.Put("legend", pick.Prefab);
            Vector3 at = player.transform.position + player.transform.forward * 2f;
            // ZDOID.None is passed as the source because no kill is behind this grant.
            LegendFinds.Grant(ZNet.GetUID(), pick, true, at, ZDOID.None);
            yield return new WaitForSeconds(2f);
            int found = 0;
            foreach (Collider hit in Physics.OverlapSphere(at, 6f))
            {
                ItemDrop item = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
                if (item != null && Utils.GetPrefabName(item.gameObject) == pick.Prefab)
                {
                    found++;
                    // Each matching drop is destroyed once it is counted, so the test leaves no
                    // legendary lying in the world.
                    ZNetScene.instance.Destroy(item.gameObject);
                }
            }
            c.Put("found", found);
            c.Expect(LegendCaches.On, "caches are not on");
            c.Expect(found > 0, "the cache grant gave no legendary");
        }
    }
}
