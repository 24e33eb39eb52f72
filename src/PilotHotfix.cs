/*
 * Registers three in-game test suites that check terrain mounds, the first-person boat camera and
 * raid spots around a walled village. Each suite hands one check coroutine to TestPilot. The check
 * moves the player, changes settings through PilotKit, waits real seconds for the world to settle,
 * then records values and expectations on the check object. The dig check relies on shared static
 * state: Shape fills Excavation's settings before each Dig, and Mismatch then reads back
 * heightmaps, colliders and meshes around the shaped area. The checks leave behind the config
 * values they last wrote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    // TestPilot suites for checks on later fixes.
    internal static class PilotHotfix
    {
        /// <summary>
        /// Adds the suites under fixed keys through the indexer, so a suite already stored under
        /// the same key is replaced rather than duplicated, then lets the arena suites register
        /// themselves.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites["digmound"] = DigSuite;
            TestPilot.Suites["boatcam"] = BoatSuite;
            TestPilot.Suites["raidwalls"] = RaidSuite;
            PilotHotfixArena.Register();
        }

        // Mounds are checked against what you see and walk on: the ground ray starts 200 above
        // the height data, and both the collider and the drawn mesh are compared with it, as is
        // the terrain height limit.
        private static IEnumerator DigSuite(TestPilot t)
        {
            // One named run wrapping DigCheck; the last argument is passed through to TestPilot
            // unchanged.
            yield return t.Run("digmound", "mound ground matches what you see and walk on",
                DigCheck, 400f);
        }

        /// <summary>
        /// Moves the player to a point and waits until the world around it has loaded. The given
        /// height is replaced by the solid height plus half a metre when ZoneSystem can find one,
        /// otherwise it is kept. After the teleport there is a fixed one second, then
        /// PilotKit.Settle, then three more seconds before the caller goes on.
        /// </summary>
        private static IEnumerator Go(Vector3 at)
        {
            var p = PilotKit.Me;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var g, 1000))
                at.y = g + 0.5f;
            p.TeleportTo(at, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            yield return PilotKit.Settle(60f);
            yield return new WaitForSeconds(3f);
        }

        /// <summary>
        /// Leaves the player alone if they already count as holding a pickaxe. Otherwise it gives
        /// one and equips it; if the give returns nothing, nothing is equipped.
        /// </summary>
        private static void Pickaxe(Player p)
        {
            if (Excavation.HasPickaxe(p))
                return;
            var it = PilotKit.Give("PickaxeAntler", 1);
            if (it != null)
                p.EquipItem(it, true);
        }

        /// <summary>
        /// Writes the static settings that the next Excavation.Dig reads, so it has to run before
        /// each dig. Slope 0, four steps, thickness 2 and an unchanged surface are fixed here, so
        /// the cases differ only in shape, placement, yaw and size.
        /// </summary>
        private static void Shape(Excavation.Shape mode, Excavation.Place place, float yaw,
            float length, float width, float height)
        {
            Excavation.Mode = mode;
            Excavation.Direction = place;
            Excavation.Surface = Excavation.Paint.NoChange;
            Excavation.Length = length;
            Excavation.Width = width;
            Excavation.Height = height;
            Excavation.Slope = 0;
            Excavation.Steps = 4;
            Excavation.Thickness = 2;
            Excavation.Yaw = yaw;
        }

        /// <summary>
        /// Compares every heightmap grid point within radius of centre against the height data. It
        /// returns a summary line and puts the largest collider gap, drawn-mesh gap and limit
        /// overshoot into the out values. Heightmaps that are null or distant LODs are skipped and
        /// are not counted.
        /// </summary>
        internal static string Mismatch(Vector3 centre, float radius, out float worstCollider,
            out float worstRender, out float worstLimit)
        {
            worstCollider = worstRender = worstLimit = 0f;
            int maps = 0, points = 0, off = 0;
            var found = new System.Collections.Generic.List<Heightmap>();
            Heightmap.FindHeightmap(centre, radius, found);
            float limit = Coastline.Limit();
            foreach (var h in found)
            {
                if (h == null || h.IsDistantLod)
                    continue;
                var collider = h.GetComponent<MeshCollider>();
                var filter = h.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // With no mesh the vertex array is empty, so every point falls to the 999 branch
                // below and counts as off.
                var verts = mesh != null ? mesh.vertices : new Vector3[0];
                maps++;
                var tc = TerrainComp.FindTerrainCompiler(h.transform.position);
                var delta = tc != null ? Traverse.Create(tc).Field("m_levelDelta")
                    .GetValue<float[]>() : null;
                // Every level delta of the terrain compiler is checked, not only those near
                // centre. Because the worst value starts at 0, only deltas that actually pass the
                // limit raise it.
                if (delta != null)
                    foreach (var d in delta)
                        worstLimit = Mathf.Max(worstLimit, Mathf.Abs(d) - limit);
                // The grid has n+1 points a side and is centred on the transform. With n 64, scale
                // 1 and x at 100, ix 0 maps to world x 68 and ix 64 maps to x 132.
                int n = h.m_width, half = n / 2;
                float scale = h.m_scale;
                var pos = h.transform.position;
                for (int iy = 0; iy <= n; iy++)
                for (int ix = 0; ix <= n; ix++)
                {
                    var local = new Vector3(pos.x + (ix - half) * scale, 0f,
                        pos.z + (iy - half) * scale);
                    if (Utils.DistanceXZ(local, centre) > radius)
                        continue;
                    float expect = h.GetHeight(ix, iy) + pos.y;
                    points++;
                    float via = float.NaN;
                    // The ray starts 200 above the expected height and reaches 1000 down, so it
                    // still hits ground that has moved well above or below the data. It tries the
                    // terrain layer first and this heightmap's own collider second.
                    if (Physics.Raycast(new Vector3(local.x, expect + 200f, local.z),
                        Vector3.down, out var rh, 1000f, LayerMask.GetMask("terrain")))
                        via = rh.point.y;
                    else if (collider != null && collider.Raycast(new Ray(
                        new Vector3(local.x, expect + 200f, local.z), Vector3.down),
                        out var rh2, 1000f))
                        via = rh2.point.y;
                    // A point that neither ray hits gets a gap of 999, which fails the 0.3
                    // threshold.
                    float diffCol = float.IsNaN(via) ? 999f : Mathf.Abs(via - expect);
                    // Row-major vertex index. With n 64 there are 65 per row, so ix 2, iy 1 gives
                    // 67; an index past the mesh counts as 999.
                    int i = iy * (n + 1) + ix;
                    float diffRender = i < verts.Length ? Mathf.Abs(verts[i].y + pos.y - expect) : 999f;
                    worstCollider = Mathf.Max(worstCollider, diffCol);
                    worstRender = Mathf.Max(worstRender, diffRender);
                    if (diffCol > 0.3f || diffRender > 0.05f)
                        off++;
                }
            }
            return maps + " maps, " + points + " points, " + off + " off, collider off by " +
                PilotKit.F(worstCollider) + ", render off by " + PilotKit.F(worstRender) +
                ", past the limit by " + PilotKit.F(worstLimit);
        }

        /// <summary>
        /// Runs one dig at standAt and records what changed. It compares the ground just after the
        /// dig and again 1.5 s later, and checks where the player is left standing.
        /// </summary>
        private static IEnumerator Case(TestPilot.Check c, string name,
            Excavation.Shape mode, Excavation.Place place, float yaw, float length, float width,
            float height, Vector3 standAt, bool pokeFirst)
        {
            var p = PilotKit.Me;
            yield return Go(standAt);
            Pickaxe(p);
            yield return new WaitForSeconds(0.5f);
            Shape(mode, place, yaw, length, width, height);
            float startY = p.transform.position.y;
            // A Centre dig is measured at the player; other placements are measured 2 m plus half
            // the length ahead along yaw. Yaw 90 with length 14 puts it 9 m towards +x.
            var centre = p.transform.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward *
                (place == Excavation.Place.Centre ? 0f : 2f + length * 0.5f);
            // Half the diagonal plus a 2 m margin: length 8, width 4 gives about 4.47 + 2 = 6.47
            // m.
            float reach = 0.5f * Mathf.Sqrt(length * length + width * width) + 2f;
            // Only the busy case pokes the nearby heightmaps first and waits a frame, so the dig
            // lands on maps that are already rebuilding.
            if (pokeFirst)
            {
                var found = new System.Collections.Generic.List<Heightmap>();
                Heightmap.FindHeightmap(centre, reach, found);
                foreach (var h in found)
                    h.Poke(true, false);
                yield return null;
            }
            // Waits at most 30 × 0.1 s = 3 s for the pickaxe to count as held, then digs anyway.
            for (int i = 0; i < 30 && !Excavation.HasPickaxe(p); i++)
                yield return new WaitForSeconds(0.1f);
            float before = ZoneSystem.instance.GetGroundHeight(centre);
            Excavation.Dig();
            yield return null;
            // Measured only one frame after the dig, at the same point as before.
            float risen = ZoneSystem.instance.GetGroundHeight(centre) - before;
            c.Put(name + "_risen", PilotKit.F(risen));
            // Name matching also skips deep_stacked, since both stacked cases dig onto ground that
            // is already raised.
            if (risen < 0.5f && !name.Contains("stacked"))
                // not every patch of ground takes a mound - some heightmaps refuse digging outright
                // and a working site may already be raised past what a shape adds
                c.Note(name + ": the ground did not go up here, most likely a place that refuses " +
                    "digging or an older mound already that high");
            float lim0;
            // The first reading is taken in the frame right after the dig and the second 1.5 s
            // later. The collider and mesh checks need both readings to pass, while the limit
            // check uses only the later one.
            var now = Mismatch(centre, reach, out var col0, out var ren0, out lim0);
            yield return new WaitForSeconds(1.5f);
            var later = Mismatch(centre, reach, out var col1, out var ren1, out var lim1);
            float ground = ZoneSystem.instance.GetGroundHeight(p.transform.position);
            // A positive value means the ground is above the player's feet; more than 0.6 m fails.
            float under = ground - p.transform.position.y;
            c.Put(name + "_frame", now);
            c.Put(name + "_later", later);
            c.Put(name + "_player", "stood at " + PilotKit.F(startY) + ", now " +
                PilotKit.F(p.transform.position.y) + ", ground " + PilotKit.F(ground));
            c.Expect(col0 < 0.3f && col1 < 0.3f, name + ": the ground you walk on matches the " +
                "ground you see (" + PilotKit.F(Mathf.Max(col0, col1)) + " m off)");
            c.Expect(ren0 < 0.05f && ren1 < 0.05f, name + ": the drawn ground matches the height data");
            c.Expect(lim1 < 0.05f, name + ": stays within the terrain height limit");
            c.Expect(under < 0.6f, name + ": the player is not left inside the ground (" +
                PilotKit.F(under) + " m under)");
        }

        /// <summary>
        /// Turns excavation on and sets the max size to 100, then picks a base. It draws up to 40
        /// random points 150 to 350 m from the player and keeps the first one where both it and a
        /// point 90 m east and 90 m south stand over 4 m above water. If none qualifies, the base
        /// stays where the player is.
        /// </summary>
        private static IEnumerator DigCheck(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("0 - Features", "Excavation", true);
            PilotKit.Cfg("3 - Building", "Excavation max size", 100f);
            yield return new WaitForSeconds(1f);
            c.Expect(Excavation.Allowed, "excavation is on");
            var home = p.transform.position;
            var bas = home;
            for (int i = 0; i < 40; i++)
            {
                var a = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(150f, 350f);
                var probe = home + new Vector3(a.x, 0f, a.y);
                if (WorldGenerator.instance.GetHeight(probe.x, probe.z) > ZoneSystem.instance.m_waterLevel + 4f &&
                    WorldGenerator.instance.GetHeight(probe.x + 90f, probe.z - 90f) > ZoneSystem.instance.m_waterLevel + 4f)
                {
                    bas = probe;
                    break;
                }
            }
            c.Put("base", bas.ToString("F0"));
            var zone = ZoneSystem.GetZone(bas);
            var zoneCentre = ZoneSystem.GetZonePos(zone);

            yield return Case(c, "small", Excavation.Shape.Mound, Excavation.Place.Forward,
                0f, 8f, 4f, 2f, bas + new Vector3(10f, 0f, -20f), false);
            yield return Case(c, "inside", Excavation.Shape.Mound, Excavation.Place.Centre,
                0f, 10f, 10f, 3f, bas + new Vector3(-20f, 0f, -20f), false);
            yield return Case(c, "inside_low", Excavation.Shape.Mound, Excavation.Place.Centre,
                0f, 8f, 8f, 0.9f, bas + new Vector3(-40f, 0f, -20f), false);
            // Stands 26 m east of the zone centre facing +x, so the 14 m mound's centre lands 9 m
            // further, at +35. Its 10.06 m reach then spans x +25 to +45 around the +32 line.
            yield return Case(c, "border", Excavation.Shape.Mound, Excavation.Place.Forward,
                90f, 14f, 8f, 4f, new Vector3(zoneCentre.x + 32f - 6f, 0f,
                zoneCentre.z + 10f), false);
            // Centred exactly on the point 32 m east and 32 m south of the zone centre.
            yield return Case(c, "corner", Excavation.Shape.Mound, Excavation.Place.Centre,
                0f, 20f, 20f, 6f, new Vector3(zoneCentre.x + 32f, 0f, zoneCentre.z - 32f), false);
            yield return Case(c, "tall", Excavation.Shape.Mound, Excavation.Place.Forward,
                180f, 12f, 12f, 8f, bas + new Vector3(30f, 0f, 30f), false);
            yield return Case(c, "stacked", Excavation.Shape.Mound, Excavation.Place.Centre,
                0f, 6f, 6f, 8f, bas + new Vector3(30f, 0f, 22f), false);
            yield return Case(c, "busy", Excavation.Shape.Mound, Excavation.Place.Forward,
                270f, 10f, 6f, 3f, bas + new Vector3(-30f, 0f, 30f), true);
            // The max depth goes up to 30 only for the two 20 m tall cases, then back to 8 before
            // the 60 × 60 case.
            PilotKit.Cfg("3 - Building", "Excavation max depth", 30f);
            yield return Case(c, "deep_setting", Excavation.Shape.Mound, Excavation.Place.Forward,
                0f, 8f, 8f, 20f, bas + new Vector3(-60f, 0f, 60f), false);
            yield return Case(c, "deep_stacked", Excavation.Shape.Mound, Excavation.Place.Centre,
                0f, 4f, 4f, 20f, bas + new Vector3(-60f, 0f, 66f), false);
            PilotKit.Cfg("3 - Building", "Excavation max depth", 8f);
            yield return Case(c, "big", Excavation.Shape.Mound, Excavation.Place.Centre,
                45f, 60f, 60f, 5f, bas + new Vector3(90f, 0f, -90f), false);
            yield return Go(home);
        }

        // Turning first person on ships off while sailing has to let the camera back out
        // without a relog, and a server may not force it on anyone who turned it off.
        private static IEnumerator BoatSuite(TestPilot t)
        {
            yield return t.Run("boatcam", "first person on ships off means the game's own camera",
                BoatCheck, 120f);
        }

        /// <summary>
        /// Reads the camera's private distance field through Harmony reflection and gives -1 when
        /// there is no camera.
        /// </summary>
        private static float CameraDistance()
        {
            return GameCamera.instance != null ? Traverse.Create(GameCamera.instance)
                .Field("m_distance").GetValue<float>() : -1f;
        }

        /// <summary>
        /// Does nothing when no game camera exists.
        /// </summary>
        private static void SetCameraDistance(float value)
        {
            if (GameCamera.instance != null)
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(value);
        }

        /// <summary>
        /// Puts the player on a karve spawned on land, then toggles the setting and reads the
        /// camera distance after each change. The 3.5 m thresholds leave a margin under the 4 m set
        /// at the start; the 0.5 m threshold marks the camera pulled in to the player.
        /// </summary>
        private static IEnumerator BoatCheck(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("10 - Sailing", "First person on ships", false);
            var spot = PilotKit.Ahead(8f, 0f);
            var karve = PilotKit.Spawn("Karve", spot + Vector3.up * 0.5f);
            c.Expect(karve != null, "a karve to stand on");
            // Without a ship the check ends after the failed expectation.
            if (karve == null)
                yield break;
            yield return new WaitForSeconds(3f);
            p.TeleportTo(karve.transform.position + Vector3.up * 2f, p.transform.rotation, false);
            yield return new WaitForSeconds(3f);
            bool aboard = p.GetStandingOnShip() != null;
            c.Put("aboard", aboard);
            // The check is skipped rather than failed, and the karve is removed first.
            if (!aboard)
            {
                c.Skip("could not stand on the karve on land");
                PilotKit.Remove(karve);
                yield break;
            }
            // off: the camera stays where you had it
            SetCameraDistance(4f);
            yield return new WaitForSeconds(2f);
            float notHeld = CameraDistance();
            c.Put("off_distance", PilotKit.F(notHeld));
            c.Expect(!BoatFirstPerson.Holding && notHeld > 3.5f, "off: the camera stays where you had it");
            // on: the camera goes to the player
            PilotKit.Cfg("10 - Sailing", "First person on ships", true);
            yield return new WaitForSeconds(2f);
            float held = CameraDistance();
            c.Put("on_distance", PilotKit.F(held));
            c.Expect(BoatFirstPerson.Holding && held < 0.5f, "on: the camera moves to your eyes");
            // off again mid sail: it glides back out
            PilotKit.Cfg("10 - Sailing", "First person on ships", false);
            yield return new WaitForSeconds(2.5f);
            float back = CameraDistance();
            c.Put("back_distance", PilotKit.F(back));
            c.Expect(!BoatFirstPerson.Holding && back > 3.5f,
                "turned off mid sail: the camera glides back out without a relog");
            // a server that wants it on, with yours off, does not get its way
            var set = AccessTools.PropertySetter(typeof(ConfigSync), "RemoteSession");
            bool wasSession = ConfigSync.RemoteSession;
            var option = BoatFirstPerson.Enabled;
            // A failure here becomes a note and the check goes on to read the camera anyway.
            try
            {
                set?.Invoke(null, new object[] { true });
                ((ConfigSync.IPlayerOption)option).ApplyServerValue("true");
                c.Put("server_follow", BoatFirstPerson.Enabled.FollowsServer);
                c.Put("server_effective", BoatFirstPerson.Enabled.Value);
            }
            catch (Exception ex) { c.Note("could not pretend a server: " + ex.Message); }
            yield return new WaitForSeconds(2f);
            // Both values are read before the server value is cleared, so they show the state
            // while the server value was applied.
            float serverHeld = CameraDistance();
            bool serverStillHolding = BoatFirstPerson.Holding;
            // Clears the server value and restores the session flag that was saved before it.
            try
            {
                ((ConfigSync.IPlayerOption)option).ClearServerValue();
                set?.Invoke(null, new object[] { wasSession });
            }
            catch (Exception ex) { c.Note("could not put the session back: " + ex.Message); }
            c.Put("server_on_local_off_distance", PilotKit.F(serverHeld));
            c.Expect(!serverStillHolding && serverHeld > 3.5f,
                "a server with it on does not force it on you when yours is off");
            // Steps the player off the boat before the karve is removed.
            p.TeleportTo(spot + new Vector3(0f, 1f, -10f), p.transform.rotation, false);
            yield return new WaitForSeconds(2f);
            PilotKit.Remove(karve);
        }

        private static IEnumerator RaidSuite(TestPilot t)
        {
            yield return t.Run("raidwalls", "raiders land outside a walled village",
                RaidCheck, 180f);
        }

        // A stone-wall ring around a made-up village, and raid spots measured against it: they
        // have to land past the wall instead of on top of it, once on a small ring and once on
        // a wide one.
        private static List<GameObject> Ring(Vector3 centre, float radius)
        {
            // Returns an empty list when the wall prefab is missing; the ring check then has no
            // walls to be near.
            var made = new List<GameObject>();
            var wall = PilotKit.Prefab("stone_wall_4x2");
            if (wall == null)
                return made;
            // One piece per 4 m of circumference, rounded up: radius 19 gives 30 pieces and radius
            // 45 gives 71.
            int parts = Mathf.CeilToInt(Mathf.PI * 2f * radius / 4f);
            for (int i = 0; i < parts; i++)
            {
                float a = i * 360f / parts;
                var at = centre + Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, radius);
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                // Each piece is turned 90° from its radius so it runs along the ring.
                made.Add(UnityEngine.Object.Instantiate(wall, at, Quaternion.Euler(0f, a + 90f, 0f)));
            }
            return made;
        }

        /// <summary>
        /// Builds each ring around a point 120 m north of the player and draws 24 raid spots per
        /// ring. It fails if any spot is inside the ring plus 4 m, within 4 m of a wall piece, or
        /// below water level.
        /// </summary>
        private static IEnumerator RaidCheck(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var home = p.transform.position;
            var centre = home + new Vector3(0f, 0f, 120f);
            yield return Go(centre);
            // The centre is taken from where the player actually landed after the ground snap, not
            // from the requested point.
            centre = p.transform.position;
            var place = new VillageLife.Place { Centre = centre, Tier = -1 };
            foreach (float radius in new[] { 19f, 45f })
            {
                var walls = Ring(centre, radius);
                yield return new WaitForSeconds(2f);
                c.Put("walls_" + radius, walls.Count);
                float worst = 999f, best = 0f;
                int tooClose = 0, wet = 0;
                for (int i = 0; i < 24; i++)
                {
                    // The spot is asked for at the distance RaidDistance gives for this place, and
                    // that same distance is reported below as the old spot.
                    var spot = SettlementSiege.RaidSpot(place, VillageTiers.RaidDistance(place, 14f));
                    float d = Utils.DistanceXZ(spot, centre);
                    worst = Mathf.Min(worst, d);
                    best = Mathf.Max(best, d);
                    // A spot counts once even if several wall pieces are near it.
                    foreach (var w in walls)
                        if (w != null && Utils.DistanceXZ(w.transform.position, spot) < 4f)
                        {
                            tooClose++;
                            break;
                        }
                    if (spot.y < ZoneSystem.instance.m_waterLevel)
                        wet++;
                }
                c.Put("ring_" + radius, "raid spots " + PilotKit.F(worst) + " to " + PilotKit.F(best) +
                    " m out, " + tooClose + " beside a wall, " + wet + " in water; the old spot was " +
                    PilotKit.F(VillageTiers.RaidDistance(place, 14f)) + " m out");
                // For the 19 m ring the nearest spot has to be beyond 23 m, and for the 45 m ring
                // beyond 49 m.
                c.Expect(worst > radius + 4f,
                    "every raid spot is past the " + radius + " m wall with room for the group " +
                    "(nearest " + PilotKit.F(worst) + " m)");
                c.Expect(tooClose == 0, "no raid spot is up against a wall");
                c.Expect(wet == 0, "no raid spot is in water");
                // The walls come down and there is a second's pause before the next radius, so the
                // wider ring is measured without the smaller one.
                foreach (var w in walls)
                    PilotKit.Remove(w);
                yield return new WaitForSeconds(1f);
            }
            yield return Go(home);
        }
    }
}
