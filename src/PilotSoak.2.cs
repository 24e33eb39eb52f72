/*
 * Registers five coroutine suites with the test pilot under the keys soak, basestress, showcase,
 * cinema and cinema2, and each suite entry sets day, waits two seconds and hands one or more named
 * checks to TestPilot.Run with a time limit in seconds. The soak and base suites time frames the
 * same way: they collect unscaled frame times over a fixed window, sort them, report average, 99th
 * percentile, worst and generation-0 collections, and expect the percentile under 33.4 ms. The
 * screening suites move the player, set the time of day through Golden and pass camera placements
 * to Vista, which takes over the camera, saves a PNG and restores the camera and HUD. LandNear and
 * SeaNear choose spots by stepping outward along a bearing and sampling the world generator's
 * height.
 */
using System.Collections;
using System.Collections.Generic;
using CysaRa.Contract;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Soak, base-stress and screening suites for the test pilot. The soak times frames at
    /// stops across the land, the base suite grows a wooden base and times frames after set
    /// layers, and the screening suites capture shots of a longship, legendary gear, a
    /// village, lantern rings in flight and a shallow reef.
    /// </summary>
    internal static class PilotSoak
    {
        /// <summary>
        /// Key under which All is registered; every soak check is run under it.
        /// </summary>
        private const string S = "soak";
        /// <summary>
        /// LandNear turns a stop index into a bearing of index times 45 degrees, so eight stops go
        /// once round the circle.
        /// </summary>
        private const int Stops = 8;
        /// <summary>
        /// Seconds each soak stop records frames; it is also passed as a camera turn in degrees to
        /// some Vista calls and as the last TeleportNear argument in VillageDrone.
        /// </summary>
        private const float Dwell = 20f;
        /// <summary>
        /// Deepest water, in metres below sea level, that ShallowReef accepts at each of the eight
        /// probe points around a candidate.
        /// </summary>
        private const float WaterLine = 32f;

        internal static void Register()
        {
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            for (int i = 0; i < Stops; i++)
            {
                int stop = i;
                // Example: stop 2 gives a bearing of 90 degrees, so the search walks out along
                // positive z.
                Vector3 at = LandNear(stop);
                // The check name carries the rounded x and z, and each stop gets 150 seconds to
                // teleport and record its frames.
                yield return t.Run(S, "stop " + (stop + 1) + " at " + Mathf.RoundToInt(at.x) + ", " + Mathf.RoundToInt(at.z), c => Stop(c, at), 150f);
            }
        }

        // A 30 by 30 floor every two metres, walled at the rim and with poles between,
        // measured after the layers listed in MeasureAfterLayers.
        private const string B = "basestress";
        /// <summary>
        /// Floor cells per side, placed 2 metres apart.
        /// </summary>
        private const int Side = 30;
        /// <summary>
        /// The last entry also sets how many layers Grow builds, so it must be the largest; layers
        /// listed here are the ones measured.
        /// </summary>
        private static readonly int[] MeasureAfterLayers = { 1, 3, 6 };

        internal static void RegisterBase()
        {
            TestPilot.Suites[B] = BaseAll;
        }

        private static IEnumerator BaseAll(TestPilot t)
        {
            PilotDev5.Day();
            yield return new WaitForSeconds(2f);
            // Stop 0 has bearing 0, so the base is built out along positive x from the origin.
            Vector3 at = LandNear(0);
            // Shared by both checks: Grow adds every object it creates and Clear destroys them, so
            // Clear has to run after Grow.
            var placed = new List<GameObject>();
            yield return t.Run(B, "build a massive base and measure frames as it grows", c => Grow(c, at, placed), 900f);
            yield return t.Run(B, "tear the base down again", c => Clear(c, placed), 300f);
        }

        private static IEnumerator Grow(TestPilot.Check c, Vector3 at, List<GameObject> placed)
        {
            yield return PilotDev5.TeleportNear(at, c, 0f);
            GameObject floor = PilotKit.Prefab("wood_floor"), wall = PilotKit.Prefab("wood_wall_log"), pole = PilotKit.Prefab("wood_pole");
            // If any of the three prefabs is missing the check records a failure and the build
            // stops.
            c.Expect(floor != null && wall != null && pole != null, "wood_floor, wood_wall_log and wood_pole prefabs exist");
            if (floor == null || wall == null || pole == null) yield break;
            // Floors start one metre above the sampled land height.
            float ground = at.y + 1f;
            // Yields one frame every 150 cells; made counts cells, not objects, since a cell can
            // add up to three.
            int perFrame = 150, made = 0;
            int layers = MeasureAfterLayers[MeasureAfterLayers.Length - 1];
            for (int layer = 1; layer <= layers; layer++)
            {
                // Each layer sits 4 metres above the one below: layer 3 at ground + 8, layer 6 at
                // ground + 20.
                float y = ground + (layer - 1) * 4f;
                for (int ix = 0; ix < Side; ix++)
                    for (int iz = 0; iz < Side; iz++)
                    {
                        // Subtracting Side / 2 (15) centres the grid on at.x, so ix 0 maps to −30
                        // m and ix 29 to +28 m; the whole grid is shifted 12 m along +z.
                        Vector3 cell = new Vector3(at.x + (ix - Side / 2) * 2f, y, at.z + (iz - Side / 2) * 2f + 12f);
                        Add(floor, cell, placed);
                        // Rim cells get a log wall one metre above the floor; 116 of the 900 cells
                        // lie on the rim.
                        if (ix == 0 || iz == 0 || ix == Side - 1 || iz == Side - 1) Add(wall, cell + new Vector3(0f, 1f, 0f), placed);
                        // Poles go where ix + iz is a multiple of five, 180 cells a layer, which
                        // gives 1196 objects per layer with floors and walls.
                        if ((ix + iz) % 5 == 0) Add(pole, cell + new Vector3(0f, 2f, 0f), placed);
                        if (++made % perFrame == 0) yield return null;
                    }
                // Furniture is added once, after the first floor grid is complete.
                if (layer == 1) Furnish(at, ground, placed);
                // With {1, 3, 6}, measurements are taken after the first, third and sixth layers.
                if (System.Array.IndexOf(MeasureAfterLayers, layer) >= 0)
                {
                    // Three seconds pass after the last placement before the count and the
                    // 15-second frame window.
                    yield return new WaitForSeconds(3f);
                    Measure(c, "layers_" + layer, placed.Count);
                    yield return Dwelling(c, "layers_" + layer, placed.Count);
                    if (layer == layers)
                    {
                        // The finished base is shot once in clear noon light and once at golden hour.
                        Vector3 focus = new Vector3(at.x, ground + 8f, at.z + 12f);
                        // Forcing the Clear environment keeps the weather fixed for both
                        // finished-base shots.
                        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
                        yield return new WaitForSeconds(6f);
                        // Camera 80 m out at a 20-degree turn and 34 m up; the golden shot below
                        // uses a 200-degree turn and 26 m up.
                        yield return Vista("base_noon", focus, Dwell, 80f, 34f, c);
                        Golden();
                        yield return Vista("base_golden", focus, 200f, 80f, 26f, c);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the piece unrotated, clears the WearNTear support and roof wear flags when that
        /// component exists, and records the object for Clear.
        /// </summary>
        private static void Add(GameObject prefab, Vector3 at, List<GameObject> placed)
        { GameObject p = Object.Instantiate(prefab, at, Quaternion.identity); var w = p.GetComponent<WearNTear>(); if (w != null) { w.m_noSupportWear = w.m_noRoofWear = false; } placed.Add(p); }

        private static void Furnish(Vector3 at, float ground, List<GameObject> placed)
        {
            // Six names are cycled over 240 slots, 40 of each; names that do not resolve to a
            // prefab are skipped.
            string[] things = { "piece_chest_wood", "piece_workbench", "fire_pit", "piece_groundtorch_wood", "piece_chest", "piece_cauldron" };
            for (int i = 0; i < 240; i++)
            {
                GameObject thing = PilotKit.Prefab(things[i % things.Length]);
                if (thing == null) continue;
                // i % 20 gives 20 columns and i / 20 gives 12 rows, 2.2 m apart; for i = 45,
                // column 5 gives x offset −11 m and row 2 gives z offset −8.8 + 12 = 3.2 m.
                Vector3 cell = new Vector3(at.x + (i % 20 - 10) * 2.2f, ground + 0.6f, at.z + (i / 20 - 6) * 2.2f + 12f);
                Add(thing, cell, placed);
            }
        }

        private static void Measure(TestPilot.Check c, string key, int pieces)
        {
            // The count includes furniture, so it covers every object placed so far.
            c.Put(key + "_pieces", pieces);
        }

        /// <summary>Fifteen seconds of frames with the base standing, checked against the 33 ms gate.</summary>
        private static IEnumerator Dwelling(TestPilot.Check c, string key, int pieces)
        {
            var frames = new List<float>(1024);
            // The generation-0 count before the window is subtracted afterwards to report
            // collections during it.
            int collections = System.GC.CollectionCount(0);
            float until = Time.unscaledTime + 15f;
            // The loop body runs at least once, so the list is not empty below; each sample is the
            // frame that just finished, in milliseconds.
            while (Time.unscaledTime < until) { yield return null; frames.Add(Time.unscaledDeltaTime * 1000f); }
            int over = 0; float total = 0f;
            foreach (float f in frames) { total += f; if (f > 33f) over++; }
            frames.Sort();
            // Nearest-rank percentile: 900 frames give ceil(891) − 1 = index 890 of the sorted
            // list, and Min keeps the index in range.
            float p99 = frames[Mathf.Min(frames.Count - 1, Mathf.CeilToInt(frames.Count * 0.99f) - 1)];
            c.Put(key + "_avg_ms", (total / frames.Count).ToString("0.00"));
            c.Put(key + "_p99_ms", p99.ToString("0.00"));
            c.Put(key + "_worst_ms", frames[frames.Count - 1].ToString("0.00"));
            c.Put(key + "_over_33_ms", over);
            c.Put(key + "_gcs", System.GC.CollectionCount(0) - collections);
            // The gate is 33.4 ms, slightly above the 33 ms threshold used for the over count.
            c.Expect(p99 < 33.4f, key + ": the 99th percentile frame is " + p99.ToString("0.0") + " ms with " + pieces + " pieces");
        }

        private static IEnumerator Clear(TestPilot.Check c, List<GameObject> placed)
        {
            int gone = 0;
            foreach (GameObject p in placed)
            {
                // Entries already destroyed compare equal to null under Unity's object comparison
                // and are skipped without being counted.
                if (p == null) continue;
                var z = p.GetComponent<ZNetView>();
                // Networked pieces are claimed by this client and destroyed through ZNetScene;
                // others are destroyed as plain objects.
                if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(p); }
                else Object.Destroy(p);
                // Yields a frame after every 200 removals.
                if (++gone % 200 == 0) yield return null;
            }
            placed.Clear();
            c.Put("removed", gone);
        }

        internal static void RegisterShowcase()
        {
            TestPilot.Suites[V] = ShowAll;
        }

        internal static void Golden()
        {
            // Switches the environment to debug time at day fraction 0.58 when PilotShowcase.On is
            // set, otherwise 0.68.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = PilotShowcase.On ? 0.58f : 0.68f; }
        }

        private const string V = "showcase";

        private static IEnumerator ShowAll(TestPilot t)
        {
            PilotDev5.Day();
            yield return new UnityEngine.WaitForSeconds(2f);
            yield return t.Run(V, "a longship at sea at golden hour", c => ShipScene(c), 240f);
        }

        private static Vector3 SeaNear(float angle)
        {
            // Steps out from 350 m to 3.2 km every 100 m and returns the first point with height
            // below 12, at y 30; with no hit, or no world generator, it falls back to 900 m out.
            for (float r = 350f; r <= 3200f; r += 100f)
            {
                float x = Mathf.Cos(angle) * r, z = Mathf.Sin(angle) * r;
                if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(x, z) < 12f) return new Vector3(x, 30f, z);
            }
            return new Vector3(Mathf.Cos(angle) * 900f, 30f, Mathf.Sin(angle) * 900f);
        }

        private static IEnumerator ShipScene(TestPilot.Check c)

        {
            // The angle is in radians, so 0.5 is about 29 degrees from positive x.
            Vector3 sea = SeaNear(0.5f);
            yield return PilotDev5.TeleportNear(sea, c, 0f);
            GameObject dak = PilotKit.Prefab("VikingShip");
            c.Expect(dak != null, "the VikingShip prefab exists");
            if (dak == null) yield break;
            // Spawns the ship 30 m along +x from the sea point, turned 100 degrees.
            GameObject ship = Object.Instantiate(dak, sea + new Vector3(30f, 0f, 0f), Quaternion.Euler(0f, 100f, 0f));
            yield return new WaitForSeconds(4f);
            {
                Golden();
                yield return new WaitForSeconds(2f);
                // Focus is read after the waits, 3 m above wherever the ship now is.
                Vector3 at = ship.transform.position + Vector3.up * 3f;
                // Three shots: 55 m out and 9 m up, 26 m and 5 m, then 34 m out only 1.5 m up.
                yield return Vista("ship_golden_wide", at, 70f, 55f, 9f, c);
                yield return Vista("ship_golden_close", at, 30f, 26f, 5f, c);
                yield return Vista("ship_golden_low", at, 120f, 34f, 1.5f, c);
            }
            ZNetScene.instance.Destroy(ship);
        }

        internal static void RegisterCinema()
        {
            TestPilot.Suites[K] = CinemaAll;
        }

        private const string K = "cinema";

        private static IEnumerator CinemaAll(TestPilot t)
        {
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            yield return new UnityEngine.WaitForSeconds(2f);
            yield return t.Run(K, "legendary weapons at golden hour", c => Legends(c), 420f);
            yield return t.Run(K, "a village from the air", c => VillageDrone(c), 240f);
        }

        private static ItemDrop.ItemData Don(Player p, string name, TestPilot.Check c)
        {
            ItemDrop.ItemData item = PilotKit.Give(name, 1, 1);
            // A missing item is noted on the check and null is returned so callers skip it.
            if (item == null) { c.Note("no item " + name); return null; }
            p.EquipItem(item);
            return item;
        }

        /// <summary>The full regalia at growth 1, then each legendary weapon in turn, shot from two sides at golden hour.</summary>
        private static IEnumerator Legends(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 at = LandNear(2);
            yield return PilotDev5.TeleportNear(at, c, 0f);
            Golden();
            // Clearing the bag first leaves only the pieces given below.
            PilotKit.ClearBag();
            var worn = new List<ItemDrop.ItemData>();
            foreach (string armour in new[] { "MP_Legend_AdminRegaliaChest", "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape" })
            { var a = Don(p, armour, c); if (a != null) worn.Add(a); }
            yield return new WaitForSeconds(1f);
            // Growth is set while each piece is off, then it is equipped again.
            foreach (var a in worn)
            {
                p.UnequipItem(a);
                LegendGrowth.Set(a, 1f);
                p.EquipItem(a);
            }
            c.Put("worn_pieces", worn.Count);
            string[] weapons = { "MP_Legend_Dainsleif", "MP_Legend_OdinsGungnir", "MP_Legend_Laevateinn", "MP_Legend_Mistilteinn", "MP_Legend_Angurvadall", "MP_Legend_Hornbearer" };
            ItemDrop.ItemData held = null;
            foreach (string weapon in weapons)
            {
                // The previous weapon is taken off before the next is given.
                if (held != null) p.UnequipItem(held);
                held = Don(p, weapon, c);
                // Same sequence as the armour: set growth, unequip, equip.
                if (held != null) { LegendGrowth.Set(held, 1f); p.UnequipItem(held); p.EquipItem(held); }
                PilotKit.Aim(Vector3.forward);
                yield return new WaitForSeconds(2f);
                // For example MP_Legend_OdinsGungnir becomes odinsgungnir in the shot names.
                string id = weapon.Replace("MP_Legend_", "").ToLowerInvariant();
                // With a follow transform the zero focus is replaced by the player position 1.25 m
                // up; the turn is added to the player's yaw, 20 degrees at 3.2 m here and −30 at
                // 4.2 m next.
                yield return Vista("legend_" + id + "_a", Vector3.zero, Dwell, 3.2f, 0.25f, c, p.transform, 1.25f);
                yield return Vista("legend_" + id + "_b", Vector3.zero, -30f, 4.2f, -0.15f, c, p.transform, 1.2f);
            }
        }

        private static IEnumerator VillageDrone(TestPilot.Check c)
        {
            VillageLife.Place best = null;
            // Only the first place enumerated from VillageLife.All is used.
            foreach (VillageLife.Place place in VillageLife.All) { best = place; break; }
            if (best == null) { c.Skip("this world has no living village yet"); yield break; }
            yield return PilotDev5.TeleportNear(best.Centre, c, Dwell);
            Golden();
            yield return new WaitForSeconds(3f);
            Vector3 focus = best.Centre + Vector3.up * 4f;
            for (int i = 0; i < 4; i++)
                yield return Vista("village_drone_" + i, focus, 30f + i * 85f, 46f - i * 5f, 18f - i * 3f, c);
        }

        internal static void RegisterCinema2()
        {
            TestPilot.Suites[K2] = Cinema2All;
        }

        private const string K2 = "cinema2";

        private static IEnumerator Cinema2All(TestPilot t)
        {
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            yield return new UnityEngine.WaitForSeconds(2f);
            yield return t.Run(K2, "lantern rings in flight at golden hour", c => RingFlights(c), 360f);
            yield return t.Run(K2, "a shallow reef under bright water", c => Reef(c), 360f);
        }

        /// <summary>
        /// The full regalia at growth 1, then each flying ring in turn against golden hour, shot from
        /// behind, in front and below while the character stands still.
        /// </summary>
        private static IEnumerator RingFlights(TestPilot.Check c)

        {
            Player p = PilotKit.Me;
            Vector3 at = LandNear(5);
            yield return PilotDev5.TeleportNear(at, c, 0f);
            Golden();
            PilotKit.ClearBag();
            var worn = new List<ItemDrop.ItemData>();
            foreach (string armour in new[] { "MP_Legend_AdminRegaliaChest", "MP_Legend_AdminRegaliaHelm", "MP_Legend_AdminRegaliaLegs", "MP_Legend_AdminRegaliaCape" })
            { var a = Don(p, armour, c); if (a != null) worn.Add(a); }
            yield return new WaitForSeconds(1f);
            foreach (var a in worn)
            {
                p.UnequipItem(a);
                LegendGrowth.Set(a, 1f);
                p.EquipItem(a);
            }
            foreach (int colour in new[] { 3, 5, 0, 2 })
            {
                // EnsureRing is reached by name through PilotDev5.Call; anything that is not an
                // ItemData becomes null and is noted.
                var ring = PilotDev5.Call(typeof(PilotRings), "EnsureRing", p, colour) as ItemDrop.ItemData;
                yield return new WaitForSeconds(1f);
                if (ring == null) { c.Note("no ring for colour " + colour); continue; }
                LanternCharge.Fill(ring, 10000f);
                PilotKit.Aim(Vector3.forward);
                // _toggle is set true before the shots and again after them; Flying is recorded in
                // between.
                PilotDev5.Set(typeof(LanternRing), "_toggle", true);
                yield return new WaitForSeconds(2.2f);
                c.Put("flying_" + colour, LanternRing.Flying);
                yield return Vista("ring_" + colour + "_behind", Vector3.zero, 150f, 4.6f, 0.6f, c, p.transform, 1.2f);
                yield return Vista("ring_" + colour + "_front", Vector3.zero, 15f, 4.4f, 1.2f, c, p.transform, 1.2f);
                yield return Vista("ring_" + colour + "_below", Vector3.zero, 70f, 5f, -1.8f, c, p.transform, 1.2f);
                PilotDev5.Set(typeof(LanternRing), "_toggle", true);
                yield return new WaitForSeconds(3f);
            }
        }

        /// <summary>An ocean point 13 to 26 metres below sea level whose surroundings 34 metres out are all open water of 11 metres or more.</summary>
        private static bool ShallowReef(out Vector3 spot)
        {
            float sea = ZoneSystem.instance.m_waterLevel;
            WorldGenerator g = WorldGenerator.instance;
            // Twelve bearings 30 degrees apart on rings from 250 m to 2.4 km every 120 m,
            // innermost ring first.
            for (float r = 250f; r <= 2400f; r += 120f)
                for (int k = 0; k < 12; k++)
                {
                    float a = k * Mathf.PI / 6f;
                    Vector3 at = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    float depth = sea - g.GetHeight(at.x, at.z);
                    // Depth is water level minus generated height; only ocean biome points 13 to
                    // 26 m deep go on to the probe test.
                    if (depth < 13f || depth > 26f || g.GetBiome(at.x, at.z) != Heightmap.Biome.Ocean) continue;
                    bool open = true;
                    // Eight probes 45 degrees apart, 34 m out; the first probe outside 11 m to
                    // WaterLine deep rejects the candidate.
                    for (int j = 0; j < 8 && open; j++)
                    {
                        float b = j * Mathf.PI / 4f;
                        float d = sea - g.GetHeight(at.x + Mathf.Cos(b) * 34f, at.z + Mathf.Sin(b) * 34f);
                        open = d >= 11f && d <= WaterLine;
                    }
                    // The returned spot has y 0; Reef sets its height.
                    if (open) { spot = at; return true; }
                }
            spot = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Reef sets the hold point and this flag before starting ReefPin and clears the flag after
        /// the last shot, which ends the pin loop on its next frame.
        /// </summary>
        private static bool _reefHolding;
        private static Vector3 _reefHold;

        private static IEnumerator ReefPin()
        {
            // The loop also ends if the player object is gone.
            while (_reefHolding && PilotKit.Me != null)
            {
                // Position is reset and velocity zeroed each frame, so the player stays at the
                // hold point during the shots.
                PilotKit.Me.transform.position = _reefHold;
                Rigidbody r = PilotKit.Me.GetComponent<Rigidbody>();
                if (r != null) r.linearVelocity = Vector3.zero;
                yield return null;
            }
        }

        private static IEnumerator Reef(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            if (!ShallowReef(out Vector3 spot)) { c.Skip("no shallow open reef within 2.4 km"); yield break; }
            // Everything is unequipped and the bag cleared before the diving gear is given.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            foreach (string diving in new[] { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_Trident" })
            { var d = PilotKit.Give(diving, 1, 1); if (d != null) p.EquipItem(d); }
            var lung = PilotKit.Give("MP_UW_SeaLung", 1, 1);
            if (lung != null) p.EquipItem(lung);
            // Teleport target is 2.2 m above the generator's height at the spot.
            spot.y = WorldGenerator.instance.GetHeight(spot.x, spot.z) + 2.2f;
            p.TeleportTo(spot, Quaternion.identity, true);
            // Polls every half second while teleporting or the zone is unloaded, giving up after
            // 90 seconds and carrying on.
            for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(3f);
            // The hold height is taken from the loaded ground, 2.2 m above it.
            float measuredGround = ZoneSystem.instance.GetGroundHeight(spot);
            _reefHold = new Vector3(spot.x, measuredGround + 2.2f, spot.z);
            _reefHolding = true;
            // Started on the player, so the pin runs alongside this coroutine until the flag is
            // cleared.
            p.StartCoroutine(ReefPin());
            PilotDev5.Day();
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1f);
            // A null refusal lets the scene be built; a null is stored as an empty string.
            string refusal = UnderwaterScene.Refusal(p);
            c.Put("refusal", refusal ?? "");
            if (refusal == null)
            {
                int placed = UnderwaterScene.Build(p, out int missing);
                c.Put("placed", placed);
                c.Put("missing", missing);
            }
            yield return new WaitForSeconds(6f);
            for (int i = 0; i < 6; i++)
                yield return Vista("reef_orbit_" + i, Vector3.zero, i * 60f + Dwell, 11f - i, 1.5f + i % 3, c, p.transform, 1f);
            _reefHolding = false;
        }

        /// <summary>Places the camera around a point (or a followed transform), hides the HUD and saves a 1920 by 1080 shot.</summary>
        internal static IEnumerator Vista(string name, Vector3 focus, float turn, float far, float up, TestPilot.Check c, Transform follow = null, float lift = 1.25f, string file = null)
        {
            // Falls back to Camera.main without a GameCamera and exits with no shot if there is no
            // camera or pilot instance.
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null || TestPilot.Instance == null) yield break;
            // The camera controller and HUD states are saved here and restored after the capture.
            bool was = GameCamera.instance != null && GameCamera.instance.enabled;
            if (GameCamera.instance != null) GameCamera.instance.enabled = false;
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            // Motion blur is turned off by calling SetMotionBlur by name through Harmony's
            // Traverse.
            if (CameraEffects.instance != null)
                HarmonyLib.Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) }).GetValue(false);
            // Placed over six frames; with a follow target, focus and yaw are re-read each frame.
            // With turn 0 and no follow, the camera sits far metres along +z from focus and up
            // metres above.
            for (int f = 0; f < 6; f++)
            {
                if (follow != null) focus = follow.position + Vector3.up * lift;
                Vector3 dir = Quaternion.Euler(0f, turn + (follow != null ? follow.eulerAngles.y : 0f), 0f) * Vector3.forward;
                cam.transform.position = focus + dir * far + Vector3.up * up;
                cam.transform.LookAt(focus);
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            // The default name is the shot name plus the pilot tag in ShotDir; a file argument
            // overrides it.
            string path = file ?? System.IO.Path.Combine(PilotDev5.ShotDir(), name + "_" + TestPilot.Instance.Tag + ".png");
            try
            {
                // One render into a temporary 1920 by 1080 target with a 24-bit depth buffer; the
                // camera's own target is restored straight after.
                RenderTexture rt = RenderTexture.GetTemporary(1920, 1080, 24);
                RenderTexture old = cam.targetTexture;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = old;
                RenderTexture.active = rt;
                var shot = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
                // ReadPixels reads from the active render texture, so rt must be active here.
                shot.ReadPixels(new Rect(0f, 0f, 1920f, 1080f), 0, 0);
                shot.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);
                System.IO.File.WriteAllBytes(path, shot.EncodeToPNG());
                Object.Destroy(shot);
                c.Put("shot_" + name, path);
                c.Put("dist_" + name, Vector3.Distance(cam.transform.position, focus));
            }
            catch (System.Exception e)
            {
                c.Note("vista " + name + " failed: " + e.Message);
            }
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(hud);
            if (GameCamera.instance != null) GameCamera.instance.enabled = was;
            // Waits in real time, so a paused or scaled clock does not lengthen it.
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>A point of land above 34 metres on a bearing set by the stop, searched outward from 400 metres to 3.2 km.</summary>
        internal static Vector3 LandNear(int stop)
		{
			// Bearing is stop times 45 degrees; stop 1 at 400 m gives about (283, 283).
			float angle = stop * Mathf.PI / 4f;
			// Steps from 400 m to 3.2 km every 200 m and returns the first point with height above
			// 34, keeping that height as y; otherwise it falls back to 400 m out at y 35.
			for (float r = 400f; r <= 3200f; r += 200f)
			{
				float x = Mathf.Cos(angle) * r, z = Mathf.Sin(angle) * r;
				if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(x, z) > 34f) return new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
			}
			return new Vector3(Mathf.Cos(angle) * 400f, 35f, Mathf.Sin(angle) * 400f);
		}

        private static IEnumerator Stop(TestPilot.Check c, Vector3 at)
        {
            // Unlike the base and screening checks, the soak passes 8 as the last TeleportNear
            // argument.
            yield return PilotDev5.TeleportNear(at, c, 8f);
            var frames = new List<float>(2048);
            int collections = System.GC.CollectionCount(0);
            float until = Time.unscaledTime + Dwell;
            while (Time.unscaledTime < until)
            {
                yield return null;
                frames.Add(Time.unscaledDeltaTime * 1000f);
            }
            int gcs = System.GC.CollectionCount(0) - collections;
            int over33 = 0, over50 = 0; float total = 0f;
            // Frames over 33 ms and over 50 ms are counted separately.
            foreach (float f in frames) { total += f; if (f > 33f) over33++; if (f > 50f) over50++; }
            frames.Sort();
            float worst = frames[frames.Count - 1];
            float p99 = frames[Mathf.Min(frames.Count - 1, Mathf.CeilToInt(frames.Count * 0.99f) - 1)];
            c.Put("frames", frames.Count);
            c.Put("avg_ms", (total / frames.Count).ToString("0.00"));
            c.Put("p99_ms", p99.ToString("0.00"));
            c.Put("worst_ms", worst.ToString("0.00"));
            c.Put("over_33_ms", over33);
            c.Put("over_50_ms", over50);
            c.Put("garbage_collections", gcs);
            // Managed memory is read without forcing a collection and rounded to whole megabytes.
            c.Put("managed_mb", Mathf.RoundToInt(System.GC.GetTotalMemory(false) / (1024f * 1024f)));
            c.Expect(p99 < 33.4f, "the 99th percentile frame is " + p99.ToString("0.0") + " ms, over the 33 ms gate");
            // A single frame of 250 ms or more fails the stop even if the percentile passes.
            c.Expect(worst < 250f, "the worst frame is " + worst.ToString("0") + " ms, the game stood still");
        }
    }
}
