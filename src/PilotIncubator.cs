/*
 * Runs the incubator checks as one suite registered under the key in S, with All calling each step
 * through t.Run in a fixed order. The steps share state through the static fields: Ready picks the
 * dragon kind and Place builds the station, and every later step reads both. Warmth, the laid egg
 * and the fire's fuel are read from and sometimes written straight into the station's ZDO, so
 * steps can force a state rather than wait for it. Each step records values with c.Put and states
 * its pass conditions with c.Expect.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CysaRa.Content
{
    // Pilot suite for the dragon egg incubator, the Chart Table and the Rune
    // Bench: build the incubator, lay an egg in it, feed the fire, watch it
    // warm, let it hatch into a tame whelp, then build the two crafting
    // stations.
    internal static class PilotIncubator
    {
        /// <summary>
        /// The same key names the suite in TestPilot.Suites and labels every step passed to t.Run.
        /// </summary>
        private const string S = "incubator";

        /// <summary>
        /// Spawned in Place and removed at the end of All; the checks after Place and before
        /// Stations all work on this one object.
        /// </summary>
        private static GameObject _station;
        /// <summary>
        /// The DragonIncubatorSpot on _station; Zdo reads through its View, so clearing it makes
        /// Zdo return null.
        /// </summary>
        private static DragonIncubatorSpot _spot;
        /// <summary>
        /// Chosen in Ready and used by every later egg step; it stays null if no kind qualifies,
        /// which the later steps test before going on.
        /// </summary>
        private static WildDragonKind _kind;

        internal static void Register()
        {
            // Assigning by key replaces any suite already stored under "incubator" instead of
            // adding a second one.
            TestPilot.Suites[S] = All;
        }

        private static System.Collections.IEnumerator All(TestPilot t)
        {
            // Called once before any step runs, so all screenshots are taken under the same
            // setting.
            PilotDev5.Day();
            yield return t.Run(S, "settings on", Ready, 60f);
            yield return t.Run(S, "place the incubator", Place, 120f);
            yield return t.Run(S, "lay an egg in a cold fire, it waits", LayCold, 30f);
            yield return t.Run(S, "fuel lights it and the egg warms", Warm, 40f);
            yield return t.Run(S, "fire out pauses and keeps the warmth", Pause, 30f);
            yield return t.Run(S, "an egg taken out keeps its warmth", TakeBack, 40f);
            yield return t.Run(S, "the whelp hatches at the station", Hatch, 60f);
            yield return t.Run(S, "chart table and rune bench", Stations, 40f);
            // Cleanup runs after the last step whatever the earlier ones reported; clearing _spot
            // makes Zdo null from here on.
            PilotKit.Remove(_station);
            _station = null;
            _spot = null;
        }

        private static ZDO Zdo
        {
            // Null when there is no spot, no view or an invalid view; most egg steps test for this
            // before using the result.
            get { return _spot != null && _spot.View != null && _spot.View.IsValid() ? _spot.View.GetZDO() : null; }
        }

        private static System.Collections.IEnumerator Ready(TestPilot.Check c)
        {
            // Each call turns one server feature on and passes the lambda, so the flag can be read
            // back after the change.
            yield return PilotKit.ServerCfg("0 - Features", "Wild dragons", true, () => WildDragons.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Baby dragons", true, () => WildDragonBabies.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dragon egg incubator", true, () => DragonIncubator.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Dvergr rune devices", true, () => RuneDevices.On, c);
            yield return PilotKit.ServerCfg("0 - Features", "Rune bench", true, () => CraftStations.BenchOn, c);
            yield return PilotKit.ServerCfg("0 - Features", "Chart table", true, () => CraftStations.ChartOn, c);
            // Growing is checked separately from the six flags because it is expected only once
            // the incubator and baby dragons are both on.
            c.Expect(DragonIncubator.Growing, "the incubator or Baby dragons did not turn on");

            // Pick the first dragon whose egg hatches into a whelp.
            foreach (WildDragonKind k in WildDragons.Kinds)
            {
                // A kind qualifies only if its egg has an EggGrow with a grown prefab; the loop
                // keeps the first match in WildDragons.Kinds order.
                EggGrow g = DragonIncubator.GrowOf(k.Egg);
                if (g != null && g.m_grownPrefab != null) { _kind = k; break; }
            }
            c.Put("egg", _kind != null ? _kind.Egg : "none");
            c.Expect(_kind != null, "no wild dragon egg here has a whelp to hatch into");
        }

        private static System.Collections.IEnumerator Place(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            Vector3 pos = PilotKit.Ahead(3f, 0f);
            // The station is spawned directly three units ahead instead of being built from a
            // recipe, so no materials are needed.
            _station = PilotKit.Spawn("MP_DragonIncubator", pos, 1);
            if (!c.Expect(_station != null, "no MP_DragonIncubator prefab")) yield break;
            // The two-second wait comes before any component lookup on the new station.
            yield return new WaitForSeconds(2f);

            _spot = _station.GetComponent<DragonIncubatorSpot>();
            c.Put("spot", _spot != null);
            c.Put("fire", _station.GetComponent<Fireplace>() != null);
            c.Put("nest", _station.transform.Find("MP_IncubatorNest") != null);
            c.Put("figure_spot", _station.transform.Find("MP_IncubatorFigureSpot") != null);
            // Only recorded: the pillar's collider is reported but not made a pass condition.
            c.Put("pillar", _station.GetComponentInChildren<BoxCollider>() != null);
            c.Expect(_spot != null && _station.GetComponent<Fireplace>() != null, "the incubator is missing its fire or its own part");
            c.Expect(_station.transform.Find("MP_IncubatorNest") != null, "the incubator has no egg nest to look at");
            // Turns the player toward the station so the later screenshots show it.
            PilotKit.Aim(_station.transform.position - me.transform.position);
        }

        private static System.Collections.IEnumerator LayCold(TestPilot.Check c)
        {
            if (!c.Expect(_spot != null && _kind != null, "nothing to test")) yield break;
            Player me = PilotKit.Me;
            // Emptying the bag in Place means this egg is the only one, so a bag count of 0 after
            // Lay shows it left the bag.
            ItemDrop.ItemData egg = PilotKit.Give(_kind.Egg, 1, 1);
            c.Expect(egg != null, "could not give " + _kind.Egg);
            _spot.Lay(me, egg);
            yield return new WaitForSeconds(2f);

            ZDO z = Zdo;
            // Laying writes the egg's prefab name into the ZDO under EggHash; the check compares
            // that string to _kind.Egg.
            c.Put("laid", z.GetString(DragonIncubator.EggHash, ""));
            c.Put("eggs_left_in_bag", PilotKit.CountOf(_kind.Egg));
            c.Expect(z.GetString(DragonIncubator.EggHash, "") == _kind.Egg, "the egg did not go into the incubator");
            c.Expect(PilotKit.CountOf(_kind.Egg) == 0, "the egg stayed in the bag as well");

            // Cold, no fire: the warmth must not move.
            yield return new WaitForSeconds(3f);
            string hover = PilotKit.Plain(DragonIncubator.Status(_spot, true));
            c.Put("hover", hover);
            c.Put("warm", PilotKit.F(z.GetFloat(DragonIncubator.WarmHash, 0f)));
            // Nothing has lit the fire yet, so after three more seconds the warmth must still be
            // at most 0.01.
            c.Expect(z.GetFloat(DragonIncubator.WarmHash, 0f) <= 0.01f, "the egg warmed up with no fire");
            yield return PilotDev5.Shot("incubator_cold", c);
        }

        private static System.Collections.IEnumerator Warm(TestPilot.Check c)
        {
            if (!c.Expect(_spot != null, "nothing to test")) yield break;
            Player me = PilotKit.Me;
            // Five logs are given but only three are fed, one every half second, each picked again
            // by FirstFuel from the bag.
            PilotKit.Give("Wood", 5, 1);
            for (int i = 0; i < 3; i++)
            {
                ItemDrop.ItemData fuel = DragonIncubator.FirstFuel(PilotKit.Bag);
                DragonIncubator.Feed(_spot, me, fuel);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);
            // Feeding alone may leave the fire unlit, so one Interact tries to light it before
            // warmth is measured.
            if (!_spot.Fire.IsBurning())
            {
                _spot.Fire.Interact(me, false, false);
                yield return new WaitForSeconds(2f);
            }
            ZDO z = Zdo;
            float before = z.GetFloat(DragonIncubator.WarmHash, 0f);
            yield return new WaitForSeconds(6f);
            float mid = z.GetFloat(DragonIncubator.WarmHash, 0f);
            c.Put("fuel", PilotKit.F(z.GetFloat(ZDOVars.s_fuel, 0f)));
            c.Put("burning", _spot.Fire.IsBurning());
            c.Put("warm_before", PilotKit.F(before));
            c.Put("warm_after", PilotKit.F(mid));
            c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot, false)));
            // With three logs fed, fuel above 2 shows the wood went in and fuel below 3 shows some
            // already burned.
            c.Expect(z.GetFloat(ZDOVars.s_fuel, 0f) > 2f, "the wood did not go into the fire");
            // Over the six seconds between samples the warmth must rise by more than 3; a rise of
            // exactly 3 fails.
            c.Expect(mid > before + 3f, "the egg did not warm while the fire burned");
            c.Expect(z.GetFloat(ZDOVars.s_fuel, 0f) < 3f, "the fire burned no fuel");
            yield return PilotDev5.Shot("incubator_warm", c);
        }

        private static System.Collections.IEnumerator Pause(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null, "nothing to test")) yield break;
            // Setting fuel to zero on the ZDO puts the fire out without waiting for the logs to
            // burn down.
            z.Set(ZDOVars.s_fuel, 0f);
            // The three seconds let the out fire take effect before the first warmth sample.
            yield return new WaitForSeconds(3f);
            float before = z.GetFloat(DragonIncubator.WarmHash, 0f);
            yield return new WaitForSeconds(5f);
            float after = z.GetFloat(DragonIncubator.WarmHash, 0f);
            c.Put("warm_before", PilotKit.F(before));
            c.Put("warm_after", PilotKit.F(after));
            c.Put("hover", PilotKit.Plain(DragonIncubator.Status(_spot, true)));
            c.Expect(before > 0f, "the egg lost its warmth when the fire went out");
            // The two samples, five seconds apart, must match within 0.01: warmth is kept but
            // neither grows nor fades without fire.
            c.Expect(Mathf.Abs(after - before) < 0.01f, "the egg kept changing with the fire out");
        }

        private static int EggsInBag()
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in PilotKit.Bag.GetAllItems())
            {
                // Stacks are summed, so one stack of 2 eggs counts as 2; items with no drop prefab
                // are skipped.
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == _kind.Egg) n += it.m_stack;
            }
            return n;
        }

        private static ItemDrop Dropped(string prefab, Vector3 near)
        {
            foreach (ItemDrop d in PilotKit.Near<ItemDrop>(near, 4f))
            {
                // Returns the first matching drop within 4 units, or null when none is found.
                if (d != null && d.m_itemData != null && d.m_itemData.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == prefab) return d;
            }
            return null;
        }

        private static System.Collections.IEnumerator TakeBack(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null && _kind != null, "nothing to test")) yield break;
            Player me = PilotKit.Me;
            float before = z.GetFloat(DragonIncubator.WarmHash, 0f);
            // Counted before Take so that a rise afterwards shows the egg went into the bag, not
            // an egg already there.
            int inBag = EggsInBag();

            _spot.Take(me);
            yield return new WaitForSeconds(2f);
            // The egg may land on the ground or go back into the bag: look at both.
            ItemDrop drop = Dropped(_kind.Egg, _station.transform.position);
            // The bag is searched only when no egg was found on the ground and the bag count went
            // up.
            ItemDrop.ItemData picked = drop == null && EggsInBag() > inBag ? PilotKit.Bag.GetAllItems().FirstOrDefault((ItemDrop.ItemData i) => i != null && i.m_dropPrefab != null && i.m_dropPrefab.name == _kind.Egg) : null;
            // Warmth travels on the item data; -1 marks that no egg was found, and that case stops
            // the step at the next check.
            float offGround = drop != null ? DragonIncubator.WarmOf(drop.m_itemData) : (picked != null ? DragonIncubator.WarmOf(picked) : -1f);

            c.Put("warm_before", PilotKit.F(before));
            c.Put("egg_on_ground", drop != null);
            c.Put("egg_picked_up", picked != null);
            c.Put("warm_on_item", PilotKit.F(offGround));
            c.Put("incubator_empty", string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash, "")));
            c.Put("player_from_station", PilotKit.F(Vector3.Distance(me.transform.position, _station.transform.position)));
            if (!c.Expect(drop != null || picked != null, "the egg did not come back out")) yield break;
            // One unit of loss is allowed, so with 12 before, 11 still passes and 10.9 fails.
            c.Expect(offGround >= before - 1f, "the egg lost its warmth when taken out");

            // Lay it back in the incubator, with the warmth it carries.
            if (drop != null)
            {
                // The cloned data gets the drop prefab set again before the ground object is
                // removed and the clone carried into the bag.
                ItemDrop.ItemData held = drop.m_itemData.Clone();
                held.m_dropPrefab = drop.m_itemData.m_dropPrefab;
                PilotKit.Remove(drop.gameObject);
                PilotKit.Carry(held);
            }
            yield return new WaitForSeconds(1f);
            // FirstEgg takes the egg from the bag whichever way it came back.
            _spot.Lay(me, DragonIncubator.FirstEgg(PilotKit.Bag));
            yield return new WaitForSeconds(2f);
            float again = z.GetFloat(DragonIncubator.WarmHash, 0f);
            c.Put("warm_laid_again", PilotKit.F(again));
            // Passing within one unit of the earlier value shows Lay took the warmth from the item
            // instead of starting again at zero.
            c.Expect(again >= before - 1f, "laying the egg again started it over");
        }

        private static System.Collections.IEnumerator Hatch(TestPilot.Check c)
        {
            ZDO z = Zdo;
            if (!c.Expect(z != null && _kind != null, "nothing to test")) yield break;
            EggGrow grow = DragonIncubator.GrowOf(_kind.Egg);
            // Used later to find the hatched whelp by prefab name.
            string whelpName = grow.m_grownPrefab.name;

            // Keep it lit and push the warmth up to the grow time.
            z.Set(ZDOVars.s_fuel, 5f);
            yield return new WaitForSeconds(2f);
            if (!_spot.Fire.IsBurning()) { _spot.Fire.Interact(PilotKit.Me, false, false); yield return new WaitForSeconds(2f); }
            // With a grow time of 100 this sets warmth to 80, near hatching, for the glow
            // screenshot; Max keeps it from going negative.
            z.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime * 0.8f));
            yield return new WaitForSeconds(2f);
            yield return PilotDev5.Shot("incubator_glow", c);

            // With a grow time of 100 this sets 97, three short of hatching, so the burning fire
            // finishes it within the wait below.
            z.Set(DragonIncubator.WarmHash, Mathf.Max(0f, grow.m_growTime - 3f));
            // Polls every half second for up to 20 seconds, stopping as soon as EggHash is empty,
            // which marks the egg as hatched.
            for (float waited = 0f; waited < 20f && !string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash, "")); waited += 0.5f) yield return new WaitForSeconds(0.5f);
            // The extra second and a half comes after the egg slot empties and before the search
            // for the whelp.
            yield return new WaitForSeconds(1.5f);

            Character whelp = null;
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Only characters of the whelp's prefab within 5 units count; if several match,
                // the last one found is kept.
                if (ch != null && Utils.GetPrefabName(ch.gameObject) == whelpName && Vector3.Distance(ch.transform.position, _station.transform.position) < 5f) whelp = ch;
            }
            c.Put("whelp", whelpName);
            c.Put("hatched", whelp != null);
            c.Put("tamed", whelp != null && whelp.IsTamed());
            c.Put("incubator_empty", string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash, "")));
            c.Expect(string.IsNullOrEmpty(z.GetString(DragonIncubator.EggHash, "")), "the egg never hatched");
            c.Expect(whelp != null, "no whelp next to the incubator");
            // Tameness is compared to m_tamed on the EggGrow, so an egg set not to tame passes
            // with a wild whelp.
            c.Expect(whelp == null || whelp.IsTamed() == grow.m_tamed, "the whelp did not come out tame");
            yield return PilotDev5.Shot("incubator_hatched", c);
            // The whelp is removed so it does not stay near the place where the stations are
            // spawned next.
            if (whelp != null) PilotKit.Remove(whelp.gameObject);
        }

        private static System.Collections.IEnumerator Stations(TestPilot.Check c)
        {
            GameObject chart = PilotKit.Prefab("MP_ChartTable");
            GameObject rune = PilotKit.Prefab("MP_RuneBench");
            // Both stations are checked from their prefabs, so these checks do not rely on the
            // objects spawned below.
            c.Put("chart_table", chart != null && chart.GetComponent<CraftingStation>() != null);
            c.Put("rune_bench", rune != null && rune.GetComponent<CraftingStation>() != null);
            c.Put("bench_leapshield", CraftStations.Has("Recipe_MP_RuneLeapShield_RuneBench"));
            c.Put("bench_eldflaug", CraftStations.Has("Recipe_MP_Rune_Eldflaug_RuneBench"));
            c.Put("chart_recipe", CraftStations.Has("Recipe_MP_SeaChart_ChartTable"));
            // Sea charts are only recorded; unlike the rune recipes, the chart recipe and
            // SeaChartsOn are not pass conditions.
            c.Put("sea_charts_on", CraftStations.SeaChartsOn());
            c.Expect(chart != null && chart.GetComponent<CraftingStation>() != null, "no Chart Table");
            c.Expect(rune != null && rune.GetComponent<CraftingStation>() != null, "no Rune Bench");
            c.Expect(CraftStations.Has("Recipe_MP_RuneLeapShield_RuneBench") && CraftStations.Has("Recipe_MP_Rune_Eldflaug_RuneBench"), "the Rune Bench has no rune device recipes");

            // Place one of each for the screenshot.
            GameObject chartObj = PilotKit.Spawn("MP_ChartTable", PilotKit.Ahead(3f, -2f), 1);
            // The two spawns differ only in the second argument to Ahead, -2 and 2, so the tables
            // stand apart for the shot.
            GameObject runeObj = PilotKit.Spawn("MP_RuneBench", PilotKit.Ahead(3f, 2f), 1);
            yield return new WaitForSeconds(3f);
            yield return PilotDev5.Shot("incubator_stations", c);
            // These spawns are removed here; the incubator itself is left for the cleanup in All.
            PilotKit.Remove(chartObj);
            PilotKit.Remove(runeObj);
        }
    }
}
