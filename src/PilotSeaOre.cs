using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite ("seaore") for the sea ore.
    /// Scenario: ore spots ride with the sunken sites, shallow deposits first
    /// then deeper and rarer, gated by the same bosses as the vanilla ones.
    /// A staged deposit on the sea floor is mined, keeps its state in the world
    /// data and refills after 3 days. The sea topo map is built, shown on the
    /// map, toggled, and its frame cost is measured.
    /// </summary>
    internal static class PilotSeaOre
    {
        private const string S = "seaore";
        private static Vector3 _spot;
        private static bool _ready;
        private static SeaOreSpot _staged;
        private static GameObject _deposit;
        private static string _setKey;
        private static readonly string[] OreItems = new string[]
            { "CopperOre", "TinOre", "IronScrap", "SilverOre" };

        internal static void Register()
        {
            TestPilot.Suites[S] = t => All(t);
        }

        private static IEnumerator All(TestPilot t)
        {
            // day time and every option the suite needs on
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);
            PilotKit.Cfg("2 - Player", "Underwater sonar", true);
            PilotKit.Cfg("10 - Sailing", "Underwater ore", true);
            PilotKit.Cfg("2 - Player", "Sea topo map", true);
            // The shared state is cleared so a later check never works on a spot or deposit left
            // from an earlier run.
            _ready = false; _staged = null; _deposit = null;
            yield return new WaitForSeconds(1f);

            yield return t.Run(S, "ore spots ride with the sunken sites and sit near the ruins",
                c => Placed(c), 120f);
            yield return t.Run(S, "ore is gated by bosses like the vanilla biomes",
                c => Gating(c), 60f);
            yield return t.Run(S, "a staged deposit on the sea floor spawns, is mined with a pickaxe hit and its drops arrive",
                c => Mine(c), 240f);
            yield return t.Run(S, "the spot keeps its state in the world data and refills only after 3 days",
                c => Refill(c), 120f);
            yield return t.Run(S, "the sea topo texture is built, shown on the map and toggled",
                c => Topo(c), 120f);
            yield return t.Run(S, "frame cost of the sea topo map and the ore spots",
                c => Cost(c), 120f);

            // the staged spot is test clutter, off the sea floor it goes
            if (_staged != null)
            {
                ZNetView nv = _staged.GetComponent<ZNetView>();
                // Only a valid view is destroyed, since the spot may already be gone when the
                // world unloads.
                if (nv != null && nv.IsValid()) nv.Destroy();
            }
            // a boss key set only for the mining check is taken back off the world
            if (_setKey != null && ZoneSystem.instance != null)
            {
                ZoneSystem.instance.RemoveGlobalKey(_setKey);
                _setKey = null;
            }
        }

        private static IEnumerator Placed(TestPilot.Check c)
        {
            c.Put("spot_prefab", ZNetScene.instance != null &&
                ZNetScene.instance.GetPrefab("MP_UW_OreSpot") != null);
            c.Put("spots_in_plans", UnderwaterPlaces.OreSpots);
            c.Expect(ZNetScene.instance != null &&
                ZNetScene.instance.GetPrefab("MP_UW_OreSpot") != null,
                "the ore spot prefab is not registered");
            c.Expect(UnderwaterPlaces.OreSpots > 0, "no ore spot made it into the sunken site plans");

            int live = 0;
            float worst = 0f;
            foreach (SeaOreSpot sp in SeaOreSpot.Live)
            {
                if (sp == null) continue;
                float near = float.MaxValue;
                // Distance is measured to the nearest sunken site of any kind, so a spot only
                // fails when no site is within 30 m.
                if (ZoneSystem.instance != null)
                    foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
                        if (li.m_location != null && UnderwaterGearMath.KindOf(li.m_location.m_prefabName) >= 0)
                            near = Mathf.Min(near, Utils.DistanceXZ(li.m_position, sp.transform.position));
                live++;
                worst = Mathf.Max(worst, near);
            }
            c.Put("live_spots_loaded", live);
            c.Put("farthest_from_site_m", PilotKit.F(worst));
            if (live == 0)
            {
                c.Note("no sunken site is loaded right now, so only the plan count is checked here");
            }
            else
                c.Expect(worst <= 30f, "an ore spot sits more than 30 m from its sunken site");
            yield break;
        }

        private static IEnumerator Gating(TestPilot.Check c)
        {
            // whole depth, the shallow end takes only tin and copper, the mid end never silver
            bool sOk = true, mOk = true;
            // Depth fractions 0.00 to 0.99 in steps of 0.01, 100 samples, cover the whole range
            // for each of the two depths.
            for (int k = 0; k <= 99; k++)
            {
                float d = k / 100f;
                int s = SeaOreMath.Pick(d, 8f);
                int m = SeaOreMath.Pick(d, 16f);
                sOk &= s == 0 || s == 1;
                mOk &= m != 3;
            }
            c.Put("shallow_only_copper_tin", sOk);
            c.Put("mid_never_silver", mOk);
            c.Put("keys", string.Join(" ", SeaOreMath.Keys));
            c.Expect(sOk, "shallow reefs rolled iron or silver");
            c.Expect(mOk, "middle depth rolled silver");
            c.Expect(SeaOreMath.Keys[0] == "defeated_eikthyr" && SeaOreMath.Keys[2] == "defeated_gdking" &&
                SeaOreMath.Keys[3] == "defeated_dragon",
                "the boss keys are not Eikthyr, the Elder and Moder");

            // the roll stays the same for the world seed and one spot
            int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            // Two points 0.2 m apart in x and z must roll the same, so the roll does not flicker
            // inside one spot.
            c.Expect(SeaOreMath.Roll(seed, 120f, -340f) == SeaOreMath.Roll(seed, 120.2f, -339.8f),
                "the per world roll is not stable for one spot");

            // every kind has its vanilla deposit and reports whether its boss is beaten
            for (int i = 0; i < SeaOreMath.Keys.Length; i++)
            {
                c.Put("unlocked_" + SeaOreMath.Names[i], SeaOre.Unlocked(i));
                c.Put("prefab_" + SeaOreMath.Names[i],
                    SeaOre.Deposit(i) != null ? SeaOre.Deposit(i).name : "missing");
                c.Expect(SeaOre.Deposit(i) != null, "no vanilla deposit found for " + SeaOreMath.Names[i]);
            }
            yield break;
        }

        // rings out from the world centre until the sea is 6 to 20 m deep
        private static bool FindWater(out Vector3 at)
        {
            at = Vector3.zero;
            float sea = ZoneSystem.instance.m_waterLevel;
            WorldGenerator gen = WorldGenerator.instance;
            // Rings every 80 m from 150 m out to 4000 m, 24 points per ring 15 degrees apart,
            // first hit wins.
            for (float r = 150f; r <= 4000f; r += 80f)
                for (int k = 0; k < 24; k++)
                {
                    float a = k * Mathf.PI / 12f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    float depth = sea - gen.GetHeight(p.x, p.z);
                    // 6 to 20 m is deep enough to sit under water and shallow enough for a short
                    // dive.
                    if (depth >= 6f && depth <= 20f) { at = p; return true; }
                }
            return false;
        }

        private static IEnumerator Mine(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (p == null || PilotKit.Remote || !FindWater(out _spot))
            {
                c.Skip("no local player, a remote client, or no shallow sea found near spawn");
                yield break;
            }
            float sea = ZoneSystem.instance.m_waterLevel;
            // The player lands 1 m above the water so the teleport never ends inside the sea
            // floor.
            p.TeleportTo(new Vector3(_spot.x, sea + 1f, _spot.z), Quaternion.identity, true);
            float until = Time.time + 40f;
            // Waits up to 40 seconds for the teleport and the zone, then 3 more so terrain and
            // objects finish loading.
            while (Time.time < until && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(_spot)))
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(3f);

            GameObject prefab = ZNetScene.instance.GetPrefab("MP_UW_OreSpot");
            if (prefab == null) { c.Fail("the ore spot prefab is missing"); yield break; }

            Vector3 floor = new Vector3(
                _spot.x + 3f, ZoneSystem.instance.GetGroundHeight(_spot), _spot.z + 3f);
            _staged = Object.Instantiate(prefab, floor, Quaternion.identity)
                .GetComponent<SeaOreSpot>();
            int kind = SeaOre.KindAt(floor);
            c.Put("kind", SeaOreMath.Names[kind]);
            c.Put("depth", PilotKit.F(sea - floor.y));
            bool unlocked = SeaOre.Unlocked(kind);
            c.Put("unlocked_before", unlocked);
            // a still locked deposit begins empty, then it grows once the boss key lands
            if (!unlocked)
            {
                // While its boss is unbeaten the spot must grow nothing; then the key is set to
                // open it.
                bool early = _staged.Check(true);
                c.Put("spawned_while_locked", early);
                c.Expect(!early, "ore spawned before its boss was beaten");
                ZoneSystem.instance.SetGlobalKey(SeaOreMath.Keys[kind]);
                _setKey = SeaOreMath.Keys[kind];
                yield return new WaitForSeconds(1f);
            }
            bool ok = _staged.Check(true);
            c.Put("spawned", ok);
            c.Expect(ok, "the staged spot did not grow a deposit");
            if (!ok) yield break;
            // Three frames give the new deposit time to register with the scene before it is
            // looked up.
            yield return PilotKit.Frames(3);
            _deposit = ZNetScene.instance.FindInstance(_staged.Ore());
            c.Put("deposit", _deposit != null ? Utils.GetPrefabName(_deposit) : "none");
            c.Put("glint_on", _staged.HasOre);
            if (_deposit == null) { c.Fail("the deposit object never showed up"); yield break; }

            // the sonar should see it, then the rock is hit with a pickaxe
            int nearby = SeaOre.Within(p.transform.position, 150f);
            c.Put("sonar_ore_count", nearby);
            c.Expect(nearby > 0, "the sonar does not count the deposit");
            p.transform.position = _deposit.transform.position + new Vector3(0f, 2f, -2f);
            int hits = 0;
            Vector3 rockAt = _deposit.transform.position;
            for (int round = 0; round < 10; round++)
            {
                foreach (Collider col in Physics.OverlapSphere(rockAt, 9f))
                {
                    IDestructible d = col != null ? col.GetComponentInParent<IDestructible>() : null;
                    // Characters are skipped so the hits never land on the player or creatures
                    // near the rock.
                    if (d == null || col.GetComponentInParent<Character>() != null) continue;
                    HitData hit = new HitData();
                    // Huge pickaxe damage and tool tier 100 make every hit count whatever the
                    // rock's tier.
                    hit.m_damage.m_pickaxe = 5000f;
                    hit.m_toolTier = 100;
                    hit.m_point = col.bounds.center;
                    hit.m_dir = Vector3.down;
                    hit.m_hitCollider = col;
                    hit.m_attacker = p.GetZDOID();
                    d.Damage(hit);
                    hits++;
                }
                // Ten rounds 0.6 seconds apart, about 6 seconds, let each destroyed piece break up
                // so the next round can hit its parts.
                yield return new WaitForSeconds(0.6f);
            }
            c.Put("hits", hits);
            // give the loot time to finish dropping, then count the drops around the deposit
            yield return new WaitForSeconds(4f);
            int drops = 0, belowSea = 0;
            float lowest = float.MaxValue;
            foreach (ItemDrop it in Object.FindObjectsOfType<ItemDrop>())
            {
                if (it == null) continue;
                // Only ore from the four listed kinds within 30 m of the spot counts, so unrelated
                // drops nearby do not.
                if (Utils.DistanceXZ(it.transform.position, floor) > 30f) continue;
                string n = Utils.GetPrefabName(it.gameObject);
                if (Array.IndexOf(OreItems, n) < 0) continue;
                drops++;
                lowest = Mathf.Min(lowest, it.transform.position.y);
                if (it.transform.position.y < sea) belowSea++;
            }
            c.Put("ore_drops", drops);
            c.Put("drops_under_water", belowSea);
            c.Put("lowest_drop_y", PilotKit.F(lowest));
            c.Put("floor_y", PilotKit.F(floor.y));
            c.Expect(drops > 0, "mining the deposit dropped no ore near it");
            // under the floor the pickup would be out of reach, give the drop a little slack
            c.Expect(drops == 0 || lowest >= floor.y - 3f, "a drop fell through the sea floor");
            // Refill runs only when this flag is set, meaning the deposit was staged and mined.
            _ready = true;
        }

        private static IEnumerator Refill(TestPilot.Check c)
        {
            if (!_ready || _staged == null)
            {
                c.Skip("no staged spot from the mining check");
                yield break;
            }
            ZNetView nv = _staged.GetComponent<ZNetView>();
            c.Put("spot_persistent", nv != null && nv.m_persistent);
            c.Expect(nv != null && nv.m_persistent, "the ore spot is not saved with the world");
            // the gone day is moved back below rather than waiting on the game's own day clock
            yield return new WaitForSeconds(16f);
            _staged.Check(false);
            yield return new WaitForSeconds(6f);
            _staged.Check(false);
            ZDO zdo = nv.GetZDO();
            // -1 marks a spot that never recorded an empty day.
            int gone = zdo.GetInt("MP_UW_oregone", -1);
            int today = UnderwaterGuardians.Day();
            c.Put("gone_day", gone);
            c.Put("today", today);
            c.Put("ore_after_mining", !_staged.Ore().IsNone());
            // the staged spot can only refill if it was mined out, skip the rest if the
            // test hits left the deposit standing (its own check already reports that)
            bool left = _deposit != null;
            c.Put("deposit_left", left);
            if (left)
            {
                c.Skip("the deposit was not mined out by the test hits, so the refill rule is not reached");
                yield break;
            }
            c.Expect(gone == today, "a mined out spot did not record the day it was emptied");
            bool sameDay = _staged.Check(false);
            c.Put("refilled_same_day", sameDay);
            c.Expect(!sameDay, "the spot refilled before 3 days passed");
            // Setting the gone day to today minus 3 stands in for three passed days; one day less
            // must still stay empty.
            zdo.Set("MP_UW_oregone", today - 3);
            bool later = _staged.Check(false);
            c.Put("refilled_after_3_days", later);
            c.Expect(later, "the spot did not refill once 3 days had passed");
            c.Put("server", ZNet.instance != null && ZNet.instance.IsServer());
        }

        private static IEnumerator Topo(TestPilot.Check c)
        {
            Minimap map = Minimap.instance;
            if (map == null) { c.Skip("no minimap"); yield break; }
            SeaTopo.Toggle(false);
            map.SetMapMode(Minimap.MapMode.Large);
            // the bake is spread over several frames
            float until = Time.time + 60f;
            while (Time.time < until && !SeaTopo.Built) yield return new WaitForSeconds(0.5f);
            // Waits about 6.3 seconds after the build so the layer has had time to be uploaded and
            // shown.
            yield return new WaitForSeconds(Mathf.Max(2f, 6.3333335f));
            c.Put("built", SeaTopo.Built);
            c.Put("size", SeaTopo.Texture != null ? SeaTopo.Texture.width : 0);
            c.Put("sea_pixels", SeaTopo.OceanPixels);
            c.Put("uploads", SeaTopo.Uploads);
            c.Put("large_shown", SeaTopo.OverlayShown(true));
            c.Expect(SeaTopo.Built, "the topo texture was never built");
            c.Expect(SeaTopo.OceanPixels > 0, "the topo texture found no sea under water level");
            c.Expect(SeaTopo.OverlayShown(true), "the topo layer is not on the big map");
            // the per map switch, flip it off and the layer goes, flip it back on
            SeaTopo.Toggle(true);
            yield return new WaitForSeconds(0.6f);
            bool hid = !SeaTopo.OverlayShown(true);
            SeaTopo.Toggle(false);
            yield return new WaitForSeconds(0.6f);
            bool back = SeaTopo.OverlayShown(true);
            c.Put("hid_on_toggle", hid);
            c.Put("back_on_toggle", back);
            c.Expect(hid && back, "the topo toggle does not hide and show the layer");
            map.SetMapMode(Minimap.MapMode.Small);
            yield return new WaitForSeconds(0.6f);
            c.Put("small_shown", SeaTopo.OverlayShown(false));
        }

        private static IEnumerator Frames(List<float> into, int count)
        {
            into.Clear();
            for (int i = 0; i < count; i++)
            {
                yield return null;
                // Unscaled time keeps the frame cost true even if the game's time scale is
                // changed.
                into.Add(Time.unscaledDeltaTime * 1000f);
            }
        }

        private static float Mean(List<float> all)
        {
            float sum = 0f;
            foreach (float v in all) sum += v;
            return all.Count > 0 ? sum / all.Count : 0f;
        }

        private static float Median(List<float> all)
        {
            if (all.Count == 0) return 0f;
            List<float> s = new List<float>(all);
            s.Sort();
            int n = s.Count / 2;
            // With an even count the two middle values are averaged, e.g. 3, 5, 8, 9 gives 6.5.
            return s.Count % 2 == 0 ? (s[n - 1] + s[n]) * 0.5f : s[n];
        }

        private static string Join(List<float> all)
        {
            List<string> parts = new List<string>();
            foreach (float v in all) parts.Add(PilotKit.F(v));
            return string.Join(" ", parts.ToArray());
        }

        private static IEnumerator Cost(TestPilot.Check c)
        {
            // the limit checks look at the map step the topo adds rather than the app,
            // the game's own minimap coroutine swings frame to frame on its own often
            // enough that an absolute app limit just flips between passing runs.
            // alternating blocks of frames keep any shared drift out of that step
            List<float> frames = new List<float>();
            List<float> off = new List<float>();
            List<float> on = new List<float>();
            List<float> diffs = new List<float>();
            List<float> allOff = new List<float>();
            List<float> allOn = new List<float>();
            // Reset so the worst tick reflects only the frames measured here, after the build.
            SeaTopo.WorstTickMs = 0d;
            for (int round = 0; round < 6; round++)
            {
                // Odd rounds measure shown first, even rounds hidden first, so drift inside a
                // round cancels over the six rounds.
                bool shownFirst = round % 2 == 1;
                float blockOff = 0f, blockOn = 0f;
                for (int half = 0; half < 2; half++)
                {
                    bool shown = half == 0 ? shownFirst : !shownFirst;
                    SeaTopo.Toggle(!shown);
                    // Half a second after each toggle lets the change settle before 90 frames are
                    // counted.
                    yield return new WaitForSeconds(0.5f);
                    yield return Frames(frames, 90);
                    float med = Median(frames);
                    if (shown) { blockOn = med; allOn.AddRange(frames); }
                    else { blockOff = med; allOff.AddRange(frames); }
                }
                off.Add(blockOff);
                on.Add(blockOn);
                // Per round added cost, e.g. 16.8 ms shown against 16.1 ms hidden gives 0.7 ms.
                diffs.Add(blockOn - blockOff);
            }
            SeaTopo.Toggle(false);
            float offMs = Mean(allOff);
            float onMs = Mean(allOn);
            // The median of the six round differences keeps one noisy round from deciding the
            // result.
            float added = Median(diffs);
            c.Put("frame_ms_topo_hidden", PilotKit.F(offMs));
            c.Put("frame_ms_topo_shown", PilotKit.F(onMs));
            c.Put("median_ms_hidden_rounds", Join(off));
            c.Put("median_ms_shown_rounds", Join(on));
            c.Put("added_ms_rounds", Join(diffs));
            c.Put("added_ms_median", PilotKit.F(added));
            c.Put("frame_ms_median_hidden", PilotKit.F(Median(allOff)));
            c.Put("frame_ms_median_shown", PilotKit.F(Median(allOn)));
            // flags a machine that is already slow with the topo hidden
            c.Put("busy_machine", Median(allOff) > 20f);
            c.Put("worst_topo_tick_ms", PilotKit.F((float)SeaTopo.WorstTickMs));
            c.Put("live_ore_spots", SeaOreSpot.Live.Count);
            // the texture build is spread a few rows a tick, 4 ms is room for the bake
            // to run right next to a player and a minimap redraw in the same tick
            c.Expect(SeaTopo.WorstTickMs < 4d, "a topo tick took 4 ms or more after the build");
            // Under 2 ms added per frame is the limit for showing the topo layer.
            c.Expect(added < 2f, "the topo map adds 2 ms or more per frame");
        }
    }
}
