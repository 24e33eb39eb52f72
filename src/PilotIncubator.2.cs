/*
 * Runs an in-game test suite for the incubator feature, as a chain of checks whose order matters.
 * All runs the checks one after another through the test runner. The checks share three static
 * fields: the spawned station, its incubator spot and the chosen dragon kind. Later checks read
 * the incubator's networked state (egg name, warmth, fuel) through Zdo and stop with "nothing to
 * test" when an earlier step left those fields empty. After the last check the station is removed
 * and the station and spot fields are cleared, but the chosen kind is kept.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Checks the dragon egg incubator, the rune craft stations and the wild whelps that hatch from the eggs.
    internal static class PilotIncubator
    {
        /// <summary>
        /// Key the suite is stored under, and the suite tag passed to every Run call.
        /// </summary>
        private const string S = "incubator";

        /// <summary>
        /// Incubator object spawned by Place and removed at the end of All.
        /// </summary>
        private static GameObject _station;
        /// <summary>
        /// The station's DragonIncubatorSpot, read in Place two seconds after the spawn; the later
        /// checks need it to be non-null.
        /// </summary>
        private static DragonIncubatorSpot _spot;
        /// <summary>
        /// First wild dragon kind whose egg grows into a prefab, chosen in Ready; All does not
        /// clear it.
        /// </summary>
        private static WildDragonKind _kind;

        internal static void Register()
        {
            // Stores All in the runner's suite table under S.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // Done once, before any check runs.
            PilotDev5.Day();

            // The order is load-bearing. Place needs the features on, LayCold needs the spot and
            // the kind, Pause needs the warmth gained in Warm, and Hatch needs the egg that
            // TakeBack laid again.
            yield return t.Run(S, "settings on", c => Ready(c), 60f);
            yield return t.Run(S, "place the incubator", c => Place(c), 120f);
            yield return t.Run(S, "lay an egg in a cold fire, it waits", c => LayCold(c), 30f);
            yield return t.Run(S, "fuel lights it and the egg warms", c => Warm(c), 40f);
            yield return t.Run(S, "fire out pauses and keeps the warmth", c => Pause(c), 30f);
            yield return t.Run(S, "an egg taken out keeps its warmth", c => TakeBack(c), 40f);
            yield return t.Run(S, "the whelp hatches at the station", c => Hatch(c), 60f);
            yield return t.Run(S, "chart table and rune bench", c => Stations(c), 40f);

            // Cleanup runs only after the last check; the whelp and the extra stations are removed
            // inside their own checks.
            PilotKit.Remove(_station);
            _station = null;
            _spot = null;
        }

        /// <summary>
        /// Null unless the spot, its view and that view's ZDO are all present and valid. Pause,
        /// TakeBack and Hatch test for null; LayCold and Warm use it directly.
        /// </summary>
        private static ZDO Zdo
        {
            get
            {
                return _spot != null && _spot.View != null && _spot.View.IsValid() ? _spot.View.GetZDO() : null;
            }
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            // Each call gets the section, the setting name, the wanted value, a getter for the
            // matching runtime flag, and the check.
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon egg incubator", true, () => DragonIncubator.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dvergr rune devices", true, () => RuneDevices.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Rune bench", true, () => CraftStations.BenchOn, c);
            yield return PilotKit.ServerCfg("0 - Features", "Chart table", true, () => CraftStations.ChartOn, c);

            c.Expect(DragonIncubator.Growing, "the incubator or Baby dragons did not turn on");

            // pick a wild dragon egg that has a whelp to hatch into
            foreach (WildDragonKind kind in WildDragons.Kinds)
            {
                // GrowOf may return null. Kinds whose egg has no EggGrow or no grown prefab are
                // skipped, and the first kind that qualifies wins.
                EggGrow grow = DragonIncubator.GrowOf(kind.Egg);
                if (grow != null && grow.m_grownPrefab != null)
                {
                    _kind = kind;
                    break;
                }
            }
            // Recorded as "none" when no kind qualifies, so the report shows why later checks
            // stop.
            c.Put("egg", _kind != null ? _kind.Egg : "none");
            c.Expect(_kind != null, "no wild dragon egg here has a whelp to hatch into");
        }

        private static IEnumerator Place(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            // Empties the bag so egg counts, FirstFuel and FirstEgg only see items this suite
            // gives.
            PilotKit.ClearBag();

            Vector3 at = PilotKit.Ahead(3f);
            // Spawned three units ahead of the player.
            _station = PilotKit.Spawn("MP_DragonIncubator", at);
            if (!c.Expect(_station != null, "no MP_DragonIncubator prefab")) yield break;

            // Waits before reading the components of the new object.
            yield return new WaitForSeconds(2f);
            _spot = _station.GetComponent<DragonIncubatorSpot>();
            c.Put("spot", _spot != null);
            c.Put("fire", _station.GetComponent<Fireplace>() != null);
            c.Put("nest", _station.transform.Find("MP_IncubatorNest") != null);
            c.Put("figure_spot", _station.transform.Find("MP_IncubatorFigureSpot") != null);
            // Any BoxCollider on the station or its children counts as the pillar.
            c.Put("pillar", _station.GetComponentInChildren<BoxCollider>() != null);

            c.Expect(_spot != null && _station.GetComponent<Fireplace>() != null, "the incubator is missing its fire or its own part");
            c.Expect(_station.transform.Find("MP_IncubatorNest") != null, "the incubator has no egg nest to look at");

            // Turns the player toward the station, so the screenshots taken later show it.
            PilotKit.Aim(_station.transform.position - p.transform.position);
        }

        // no fire at all: the egg goes in, the warmth stays put
        private static IEnumerator LayCold(TestPilot.Check c)
        {
            if (!c.Expect(_spot != null && _kind != null, "nothing to test")) yield break;
            Player p = PilotKit.Me;

            ItemDrop.ItemData egg = PilotKit.Give(_kind.Egg, 1);
            c.Expect(egg != null, "could not give " + _kind.Egg);

            // Lay receives both the player and the bag item.
            _spot.Lay(p, egg);
            yield return new WaitForSeconds(2f);

            ZDO z = Zdo;
            // The laid egg's prefab name is kept on the ZDO under EggHash.
            c.Put("laid", z.GetString(DragonIncubator.EggHash));
            c.Put("eggs_left_in_bag", PilotKit.CountOf(_kind.Egg));
            c.Expect(z.GetString(DragonIncubator.EggHash) == _kind.Egg, "the egg did not go into the incubator");
            // A count of zero shows the item left the bag instead of being copied.
            c.Expect(PilotKit.CountOf(_kind.Egg) == 0, "the egg stayed in the bag as well");

            // nothing warms it while the fire is out
            yield return new WaitForSeconds(3f);
            string line = PilotKit.Plain(DragonIncubator.Status(_spot, true));
            c.Put("hover", line);
            c.Put("warm", PilotKit.F(z.GetFloat(DragonIncubator.WarmHash, 0f)));
            // The 0.01 margin allows for float noise, because nothing should have added warmth
            // after the three-second wait.
            c.Expect(z.GetFloat(DragonIncubator.WarmHash, 0f) <= 0.01f, "the egg warmed up with no fire");

            yield return PilotDev5.Shot("incubator_cold", c);
        }

        // wood in the fire, the egg warms towards the hatch
        private static IEnumerator Warm(TestPilot.Check c)
        {
            if (!c.Expect(_spot != null, "nothing to test")) yield break;
            Player p = PilotKit.Me;

            // Five pieces are given but only three are fed, so two stay in the bag.
            PilotKit.Give("Wood", 5);

            // feed a few pieces in
            for (int i = 0; i < 3; i++)
            {
                // Picks the fuel from the bag again on every pass, since each feed takes a piece
                // away.
                ItemDrop.ItemData wood = DragonIncubator.FirstFuel(PilotKit.Bag);
                DragonIncubator.Feed(_spot, p, wood);
                yield return new WaitForSeconds(0.5f);
            }

            // give the fire a moment to settle on its own before deciding to light it by hand
            yield return new WaitForSeconds(2f);

            // light it if it has not started
            if (!_spot.Fire.IsBurning())
            {
                // Lights the fire by interacting with it, but only if feeding did not start it.
                _spot.Fire.Interact(p, false, false);
                yield return new WaitForSeconds(2f);
            }

            ZDO z = Zdo;
            // The baseline is taken after the fire is lit, so the six-second window only measures
            // warming while it burns.
            float warmBefore = z.GetFloat(DragonIncubator.WarmHash, 0f);

            yield return new WaitForSeconds(6f);

            float fuel = z.GetFloat(ZDOVars.s_fuel);
            float warm = z.GetFloat(DragonIncubator.WarmHash);

            c.Put("fuel", PilotKit.F(fuel));
            c.Put("burning", _spot.Fire.IsBurning());
            c.Put("warm_before", PilotKit.F(warmBefore));
            c.Put("warm_after", PilotKit.F(warm));
            c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot, false)));

            // With three pieces fed, fuel must be above 2 and below 3. For example, 2.9 passes
            // both checks, while 3.0 means nothing burned during the wait.
            c.Expect(fuel > 2f, "the wood did not go into the fire");
            // Warmth must rise by more than 3 across the six-second wait.
            c.Expect(warm > warmBefore + 3f, "the egg did not warm while the fire burned");
            c.Expect(fuel < 3f, "the fire burned no fuel");

            yield return PilotDev5.Shot("incubator_warm", c);
        }

        private static IEnumerator Pause(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null, "nothing to test")) yield break;

            // put the fire out: let the fuel run dry and hold the egg
            z.Set(ZDOVars.s_fuel, 0f);

            // Gives the fire time to go out before the five-second measuring window starts.
            yield return new WaitForSeconds(3f);

            float before = z.GetFloat(DragonIncubator.WarmHash, 0f);
            yield return new WaitForSeconds(5f);
            float after = z.GetFloat(DragonIncubator.WarmHash, 0f);

            c.Put("warm_before", PilotKit.F(before));
            c.Put("warm_after", PilotKit.F(after));
            c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot, true)));

            // Only passes if Warm left some warmth on the egg.
            c.Expect(before > 0f, "the egg lost its warmth when the fire went out");
            c.Expect(Mathf.Abs(after - before) < 0.01f, "the egg kept changing with the fire out");
        }

        /// <summary>
        /// Returns the first ItemDrop within 4 units of near whose drop prefab name equals prefab,
        /// or null if none matches.
        /// </summary>
        private static ItemDrop Dropped(string prefab, Vector3 near)
        {
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(near, 4f))
            {
                if (d != null && d.m_itemData != null && d.m_itemData.m_dropPrefab != null
                    && d.m_itemData.m_dropPrefab.name == prefab) return d;
            }
            return null;
        }

        // take the egg back out: it comes out warm and can be laid again
        private static IEnumerator TakeBack(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null && _kind != null, "nothing to test")) yield break;
            Player p = PilotKit.Me;

            float warmBefore = z.GetFloat(DragonIncubator.WarmHash);
            _spot.Take(p);
            yield return new WaitForSeconds(2f);

            ItemDrop back = Dropped(_kind.Egg, _station.transform.position);
            // Uses -1 when no egg dropped, so the value in the report stands out.
            float warmOnItem = back != null ? DragonIncubator.WarmOf(back.m_itemData) : -1f;
            c.Put("warm_before", PilotKit.F(warmBefore));
            c.Put("egg_on_ground", back != null);
            c.Put("warm_on_item", PilotKit.F(warmOnItem));
            c.Put("incubator_empty", string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash)));

            if (!c.Expect(back != null, "the egg did not come back out")) yield break;
            // Allows the egg to lose up to one unit of warmth when taken out.
            c.Expect(warmOnItem >= warmBefore - 1f, "the egg lost its warmth when taken out");

            // put it back in the bag and lay it again
            ItemDrop.ItemData stack = back.m_itemData.Clone();
            // Sets the drop prefab on the copy before the ground item is removed.
            stack.m_dropPrefab = back.m_itemData.m_dropPrefab;
            PilotKit.Remove(back.gameObject);
            PilotKit.Carry(stack);
            yield return new WaitForSeconds(1f);

            // FirstEgg takes the egg from the bag, where only the carried copy and the leftover
            // wood remain.
            _spot.Lay(p, DragonIncubator.FirstEgg(PilotKit.Bag));
            yield return new WaitForSeconds(2f);

            float warmAfter = z.GetFloat(DragonIncubator.WarmHash);
            c.Put("warm_laid_again", PilotKit.F(warmAfter));
            // Uses the same one-unit margin. A value near zero would mean laying the egg again
            // reset it.
            c.Expect(warmAfter >= warmBefore - 1f, "laying the egg again started it over");
        }

        // force the egg ready and let the incubator hatch it next to itself
        private static IEnumerator Hatch(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null && _kind != null, "nothing to test")) yield break;

            EggGrow grow = DragonIncubator.GrowOf(_kind.Egg);
            // Safe to read because Ready only picks kinds whose egg has a grown prefab.
            string whelpName = grow.m_grownPrefab.name;

            // refuel the fire and make sure it burns
            z.Set(ZDOVars.s_fuel, 5f);
            yield return new WaitForSeconds(2f);
            if (!_spot.Fire.IsBurning())
            {
                _spot.Fire.Interact(PilotKit.Me, false, false);
                yield return new WaitForSeconds(2f);
            }

            // Sets warmth to 80% of the grow time for the glow screenshot, for example 600 gives
            // 480. Max keeps the value from going negative.
            z.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime * 0.8f));
            yield return new WaitForSeconds(2f);
            yield return PilotDev5.Shot("incubator_glow", c);

            // Sets warmth three units short of hatching, for example 600 gives 597, so the fire
            // finishes the hatch within seconds.
            z.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime - 3f));

            // Polls every half second for up to 20 seconds until the egg slot is empty, then waits
            // 1.5 seconds more for the whelp to appear.
            for (float w = 0f; w < 20f; w += 0.5f)
            {
                if (string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash))) break;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1.5f);

            // find the whelp near the incubator
            Character whelp = null;
            // Any character with the whelp's prefab name within 5 units counts; if there are
            // several, the last one found is kept.
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null) continue;
                if (Utils.GetPrefabName(ch.gameObject) == whelpName
                    && Vector3.Distance(ch.transform.position, _station.transform.position) < 5f) whelp = ch;
            }

            c.Put("whelp", whelpName);
            c.Put("hatched", whelp != null);
            c.Put("tamed", whelp != null && whelp.IsTamed());
            c.Put("incubator_empty", string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash)));

            c.Expect(string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash)), "the egg never hatched");
            c.Expect(whelp != null, "no whelp next to the incubator");
            // Compares tameness with the egg's m_tamed setting. It passes when whelp is null,
            // because the line above already reports that case.
            c.Expect(whelp == null || whelp.IsTamed() == grow.m_tamed, "the whelp did not come out tame");

            yield return PilotDev5.Shot("incubator_hatched", c);

            // Removes the whelp so it does not stay in the world after the suite.
            if (whelp != null) PilotKit.Remove(whelp.gameObject);
        }

        private static IEnumerator Stations(TestPilot.Check c)
        {
            // Looks up the registered prefabs without spawning them, then checks for the recipes
            // by name.
            GameObject chart = PilotKit.Prefab("MP_ChartTable");
            GameObject bench = PilotKit.Prefab("MP_RuneBench");

            c.Put("chart_table", chart != null && chart.GetComponent<CraftingStation>() != null);
            c.Put("rune_bench", bench != null && bench.GetComponent<CraftingStation>() != null);
            c.Put("bench_leapshield", CraftStations.Has("Recipe_MP_RuneLeapShield_RuneBench"));
            c.Put("bench_eldflaug", CraftStations.Has("Recipe_MP_Rune_Eldflaug_RuneBench"));
            c.Put("chart_recipe", CraftStations.Has("Recipe_MP_SeaChart_ChartTable"));
            c.Put("sea_charts_on", CraftStations.SeaChartsOn());

            c.Expect(chart != null && chart.GetComponent<CraftingStation>() != null, "no Chart Table");
            c.Expect(bench != null && bench.GetComponent<CraftingStation>() != null, "no Rune Bench");
            c.Expect(CraftStations.Has("Recipe_MP_RuneLeapShield_RuneBench")
                && CraftStations.Has("Recipe_MP_Rune_Eldflaug_RuneBench"),
                "the Rune Bench has no rune device recipes");

            // Both stations are spawned ahead of the player at different offsets, so they appear
            // side by side in the screenshot.
            GameObject a = PilotKit.Spawn("MP_ChartTable", PilotKit.Ahead(3f, -2f));
            GameObject b = PilotKit.Spawn("MP_RuneBench", PilotKit.Ahead(3f, 2f));
            yield return new WaitForSeconds(3f);
            yield return PilotDev5.Shot("incubator_stations", c);

            // The stations are removed right after the screenshot.
            PilotKit.Remove(a);
            PilotKit.Remove(b);
        }
    }
}
