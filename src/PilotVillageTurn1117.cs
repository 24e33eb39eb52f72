/*
 * Runs an in-game test suite that grows each village kind at several facings and checks that the
 * grown pieces keep the village's own layout. Register adds All to TestPilot.Suites, and All must
 * run Site first: Site fills _site and the Before snapshot, and every later check skips while
 * _site is still zero. Each build goes through Raise, which clears the yard, puts the location
 * down, grows it through the game's own methods and checks the frame it reports. Record turns
 * every piece back into the village's frame, and Compare matches those pieces against the yaw 0
 * build piece by piece. Clear uses Before to remove only what the tests added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Find a dry, flat meadows site and put each village kind down there at
    // several facings. Record every added, dressing, wall and base piece on
    // the village yard against the village axis, and compare each build with
    // the one at yaw 0. Then check a village whose recorded centre is off,
    // and a village grown turned that has to be put up square again.
    internal static class PilotVillageTurn1117
    {
        /// <summary>
        /// Suite key, also passed to every t.Run as the prefix of its check names.
        /// </summary>
        private const string S = "villageturn1117";
        /// <summary>
        /// Grow takes the first build as the reference, so 0 has to stay first for the other yaws
        /// to be compared against an unturned village.
        /// </summary>
        private static readonly float[] Yaws = { 0f, 33f, 90f, 200f };
        private static readonly string[] Kinds = { "MP_Village", "MP_Village_Fort", "MP_Village_Highland" };
        /// <summary>
        /// Horizontal radius, in metres, of the yard that Around, Record and Clear look at. Stand
        /// puts the player 54 m off, outside this radius.
        /// </summary>
        private const float Reach = 46f;

        /// <summary>
        /// Looked up by its exact parameter list, so this is null when no overload matches. Grow
        /// skips in that case.
        /// </summary>
        private static readonly MethodInfo SpawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation",
            new[] { typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3), typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool) });
        /// <summary>
        /// Invoked as a static method with (place, level, true).
        /// </summary>
        private static readonly MethodInfo Look = AccessTools.Method(typeof(VillageLife), "Look");
        /// <summary>
        /// Invoked as a static method with (level, position, yaw, place, true). Only Mend uses it,
        /// to grow a village at a facing of its own.
        /// </summary>
        private static readonly MethodInfo Build = AccessTools.Method(typeof(VillageLife), "Build");
        /// <summary>
        /// Ids of the objects already near the site before any test build. Clear and Record pass
        /// over them, so the world's own objects are neither removed nor counted.
        /// </summary>
        private static readonly HashSet<ZDOID> Before = new HashSet<ZDOID>();

        /// <summary>
        /// Zero means no site was found. After Stand, its y is the ground height, and every
        /// recorded offset is taken from this point.
        /// </summary>
        private static Vector3 _site;

        /// <summary>
        /// One recorded piece with its position and rotation undone by the village yaw. Used marks
        /// a piece already matched during one Compare pass.
        /// </summary>
        private sealed class Part { public string Prefab; public string Group; public Vector3 Local; public Quaternion Turn; public bool Used; }

        internal static void Register()
        {
            TestPilot.Suites[S] = t => All(t);
        }

        /// <summary>
        /// Order matters: the three later checks depend on the site and the snapshot that the first
        /// check leaves behind.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            yield return t.Run(S, "a dry, flat site is found and the player stands beside it",
                c => Site(c), 120f);
            foreach (var kind in Kinds)
            {
                var name = kind;
                yield return t.Run(S, name + ": grown pieces keep their place and turn at village yaws 0, 33, 90 and 200",
                    c => Grow(c, name), 600f);
            }
            yield return t.Run(S, "a village whose recorded centre is off still builds square to its layout",
                c => Offset(c), 300f);
            yield return t.Run(S, "a village grown turned in an older version comes down and goes up square, villagers kept",
                c => Mend(c), 300f);
        }

        /// <summary>
        /// Searches rings from 150 m to 1500 m in 150 m steps, at 24 bearings 15 degrees apart. For
        /// example, at reach 150 and bearing 6 the angle is 90, so the probe lies 150 m east of the
        /// player. Each probe is snapped to its zone centre. The zone must be meadows, all 16
        /// points on a 45 m circle must stand more than 2 m above water, and the centre must stand
        /// more than 3 m above it. The flattest zone with a delta under 4 wins.
        /// </summary>
        private static IEnumerator Site(TestPilot.Check c)
        {
            var me = PilotKit.Me;
            var world = WorldGenerator.instance;
            // 30 is used as the water level when there is no ZoneSystem.
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var from = me.transform.position;
            var top = Vector3.zero;
            var topness = float.MaxValue;
            // The ring loop stops after the first ring that gave any site, so a nearer fair site
            // wins over a flatter one farther away.
            for (var reach = 150f; reach <= 1500f && top == Vector3.zero; reach += 150f)
            {
                for (var bearing = 0; bearing < 24; bearing++)
                {
                    var angle = bearing * 360f / 24;
                    var origin = from + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, reach);
                    // Only x and z are moved to the zone centre. y keeps the player's height and
                    // is not used by the height checks.
                    var centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(origin));
                    origin.x = centre.x;
                    origin.z = centre.z;
                    if (world == null || (world.GetBiome(origin) & Heightmap.Biome.Meadows) == 0) continue;
                    var flat = true;
                    // The circle test stops at the first point that is too low. flat then means
                    // every point was dry.
                    for (var ring = 0; ring < 16 && flat; ring++)
                    {
                        var step = origin + Quaternion.Euler(0f, ring * 22.5f, 0f) * new Vector3(0f, 0f, 45f);
                        flat = world.GetHeight(step.x, step.z) > water + 2f;
                    }
                    if (!flat || world.GetHeight(origin.x, origin.z) < water + 3f) continue;
                    world.GetTerrainDelta(origin, 24f, out var delta, out _);
                    // A smaller delta is taken as flatter terrain. Zones with a delta of 4 or more
                    // are never chosen.
                    if (delta < topness && delta < 4f) { topness = delta; top = origin; }
                }
            }
            c.Expect(top != Vector3.zero, "no dry, flat meadows zone was found within 1500 m");
            if (top == Vector3.zero) yield break;
            _site = top;
            c.Put("site", Mathf.RoundToInt(top.x) + "," + Mathf.RoundToInt(top.z));
            c.Put("flatness", PilotKit.F(topness));
            yield return Stand();
            // The ground height is read only after Stand, once the player has been near the site
            // and the waits are over.
            _site.y = ZoneSystem.instance.GetGroundHeight(_site);
            // The snapshot is taken once per suite run. Every later Clear removes only objects
            // that are not in it.
            Before.Clear();
            foreach (var zdo in Around(_site)) Before.Add(zdo.m_uid);
            c.Put("objects_before", Before.Count);
        }

        private static IEnumerator Stand()
        {
            var me = PilotKit.Me;
            // 54 m south of the site, beyond Reach, so the player never falls within the recorded
            // yard. When no solid height is found, the site's own y is kept.
            var spot = _site + new Vector3(0f, 0f, -54f);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out var ground, 1000))
                spot.y = ground + 0.5f;
            me.TeleportTo(spot, Quaternion.identity, true);
            yield return new WaitForSeconds(1f);
            // Fixed waits before and after the settle step give the area time to load around the
            // player.
            yield return PilotKit.Settle(60f);
            yield return new WaitForSeconds(3f);
        }

        /// <summary>
        /// Gathers objects from the sectors that FindSectorObjects returns for the site's zone,
        /// then keeps only valid ones within Reach horizontally. Height is ignored.
        /// </summary>
        private static List<ZDO> Around(Vector3 centre)
        {
            var found = new List<ZDO>();
            var near = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, false), found, null);
            foreach (var zdo in found)
                if (zdo != null && zdo.IsValid() && Utils.DistanceXZ(zdo.GetPosition(), centre) <= Reach)
                    near.Add(zdo);
            return near;
        }

        /// <summary>
        /// Takes down everything in the yard that was not in Before, except players. A loaded
        /// object is destroyed through the scene; an unloaded ZDO is destroyed directly. In both
        /// branches this client takes ownership first.
        /// </summary>
        private static void Clear()
        {
            var session = ZDOMan.GetSessionID();
            foreach (var zdo in Around(_site))
            {
                if (Before.Contains(zdo.m_uid)) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponent<Player>() != null) continue;
                var view = ZNetScene.instance.FindInstance(zdo);
                if (view != null)
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    zdo.SetOwner(session);
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
        }

        private static ZoneSystem.ZoneLocation Location(string name)
        {
            var zone = ZoneSystem.instance;
            var locations = zone == null ? null : zone.m_locations;
            // Returns the first location with this prefab name and a valid prefab reference.
            // Returns null when ZoneSystem or its list is missing, or when nothing matches.
            return locations == null ? null : locations.FirstOrDefault(l => l != null && l.m_prefabName == name && l.m_prefab.IsValid);
        }

        private static VillageLife.Place PlaceOf(string name, Vector3 centre)
        {
            // A fresh record on every call, so no build carries village state over from an earlier
            // build.
            return new VillageLife.Place
            {
                Centre = centre,
                Tier = VillageTiers.TierOfLocation(name),
                Kind = VillageBiomeMath.KindOf(name),
                Culture = VillageStyleMath.CultureOf(name),
                Points = 999f,
                LastDay = VillageLife.Today()
            };
        }

        /// <summary>
        /// The centre argument reaches the build only through place. The location itself always
        /// goes down at _site, at ground height.
        /// </summary>
        private static IEnumerator Raise(string name, float yaw, Vector3 centre, VillageLife.Place place, TestPilot.Check c, string tag)
        {
            // Removes the previous build and waits before spawning, so two layouts never overlap.
            Clear();
            yield return new WaitForSeconds(1.5f);
            var location = Location(name);
            var spawned = new List<GameObject>();
            var spot = _site;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            // Every call passes the same 12345, so the builds are put down the same way apart from
            // yaw.
            SpawnLocation.Invoke(ZoneSystem.instance, new object[] { location, 12345, spot, Quaternion.Euler(0f, yaw, 0f), ZoneSystem.SpawnMode.Full, spawned, false });
            yield return new WaitForSeconds(3f);
            // Grows levels 1 to 5 in order, placing the results after each level and yielding one
            // frame between levels.
            for (var level = 1; level <= 5; level++)
            {
                Look.Invoke(null, new object[] { place, level, true });
                VillageLife.PlaceAll();
                yield return null;
            }
            yield return new WaitForSeconds(2f);
            var framed = VillageLife.Frame(place, out var origin, out var heading);
            c.Put(tag + "_frame_yaw", framed ? PilotKit.F(heading) : "none");
            c.Put(tag + "_frame_origin_off", framed ? PilotKit.F(Utils.DistanceXZ(origin, _site)) : "none");
            // DeltaAngle handles wrap-around. A heading of -160 against a yaw of 200 gives 0 and
            // passes.
            c.Expect(framed && Mathf.Abs(Mathf.DeltaAngle(heading, yaw)) < 1f,
                tag + ": the village was framed at yaw " + (framed ? PilotKit.F(heading) : "none") + " instead of " + yaw);
        }

        /// <summary>
        /// Puts each piece into the village's frame. With yaw 90, a piece 5 m east of the site has
        /// offset (5,0,0), and the inverse turn maps it to (0,0,5). That is the same local spot as
        /// a piece 5 m north at yaw 0. Rotations are undone the same way, so a square piece records
        /// the same Turn at every yaw.
        /// </summary>
        private static List<Part> Record(float yaw)
        {
            var parts = new List<Part>();
            var undo = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
            var effect = StringExtensionMethods.GetStableHashCode("LocationProxy");
            foreach (var zdo in Around(_site))
            {
                // Location proxies are skipped by their stable name hash.
                if (Before.Contains(zdo.m_uid) || zdo.GetPrefab() == effect) continue;
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // Only building pieces are kept. Characters and dropped items are left out even
                // when they also carry a Piece.
                if (prefab == null || prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null
                    || prefab.GetComponent<Piece>() == null) continue;
                // The checks run in this order, so a piece marked both added and wall is counted
                // as added.
                var group = zdo.GetInt("MP_VillageAdd", 0) > 0 ? "added"
                    : zdo.GetInt("MP_VillageDress", 0) != 0 ? "dress"
                    : zdo.GetInt("MP_VillageWall", 0) != 0 ? "wall" : "base";
                var offset = zdo.GetPosition() - _site;
                parts.Add(new Part
                {
                    Prefab = prefab.name,
                    Group = group,
                    Local = undo * offset,
                    Turn = undo * zdo.GetRotation()
                });
            }
            return parts;
        }

        /// <summary>
        /// For each reference piece, takes the nearest unused piece of the same prefab within 0.6 m
        /// across and 1.5 m in height. Each group's tally holds total, square, turned by more than
        /// 2 degrees, and missing or moved. For example, a reference at (3,4) and a candidate at
        /// (3.3,4.4) are 0.5 m apart, so they match. If their turns differ by 90 degrees, the piece
        /// counts as turned. Groups come only from the reference, and extra pieces in now are not
        /// counted.
        /// </summary>
        private static Dictionary<string, int[]> Compare(List<Part> reference, List<Part> now, List<string> wrong)
        {
            var index = new Dictionary<string, int[]>();
            // Clears the marks, so a list already used in an earlier pass starts unmatched.
            foreach (var part in now) part.Used = false;
            foreach (var part in reference)
            {
                if (!index.TryGetValue(part.Group, out var tally)) index[part.Group] = tally = new int[4];
                tally[0]++;
                Part match = null;
                var reach = 0.6f;
                foreach (var other in now)
                {
                    if (other.Used || other.Prefab != part.Prefab) continue;
                    if (Mathf.Abs(other.Local.y - part.Local.y) > 1.5f) continue;
                    var flat = new Vector2(other.Local.x - part.Local.x, other.Local.z - part.Local.z).magnitude;
                    if (flat < reach) { reach = flat; match = other; }
                }
                // At most 12 messages are kept, so a badly broken build still gives a short
                // report.
                if (match == null) { tally[3]++; if (wrong.Count < 12) wrong.Add(part.Group + " " + part.Prefab + " at " + PilotKit.F(part.Local.x) + "," + PilotKit.F(part.Local.z) + " is missing or moved"); continue; }
                match.Used = true;
                var turned = Quaternion.Angle(part.Turn, match.Turn);
                if (turned > 2f) { tally[2]++; if (wrong.Count < 12) wrong.Add(part.Group + " " + part.Prefab + " at " + PilotKit.F(part.Local.x) + "," + PilotKit.F(part.Local.z) + " turned " + PilotKit.F(turned) + " deg"); }
                else tally[1]++;
            }
            return index;
        }

        private static IEnumerator Grow(TestPilot.Check c, string name)
        {
            // Skips when no site was found, or when the location, SpawnLocation or Look is
            // missing.
            if (_site == Vector3.zero) { c.Skip("no site"); yield break; }
            if (Location(name) == null || SpawnLocation == null || Look == null)
            { c.Skip("the location " + name + " or a game method is missing"); yield break; }
            List<Part> reference = null;
            foreach (var yaw in Yaws)
            {
                var tag = "yaw" + Mathf.RoundToInt(yaw).ToString(CultureInfo.InvariantCulture);
                // A new Place for each yaw, so growth at one facing cannot affect the next.
                var place = PlaceOf(name, _site);
                yield return Raise(name, yaw, _site, place, c, tag);
                var parts = Record(yaw);
                c.Put(tag + "_pieces", string.Join(" ", parts.GroupBy(x => x.Group).Select(g => g.Key + "=" + g.Count()).ToArray()));
                // The shot name is the kind without MP_, lower-cased, plus the tag, for example
                // village_fort_yaw33.
                yield return Overhead(name.Replace("MP_", "").ToLowerInvariant() + "_" + tag, c);
                if (reference == null)
                {
                    reference = parts;
                    // The yaw 0 build becomes the reference, and it must contain grown pieces for
                    // the comparisons to mean anything.
                    c.Expect(parts.Any(x => x.Group == "added"), "no grown pieces were built at yaw 0");
                    continue;
                }
                var wrong = new List<string>();
                foreach (var kind in Compare(reference, parts, wrong))
                {
                    c.Put(tag + "_" + kind.Key, "of " + kind.Value[0] + ": " + kind.Value[1] + " square, " + kind.Value[2] + " turned, " + kind.Value[3] + " missing or moved");
                    c.Expect(kind.Value[2] == 0, tag + ": " + kind.Value[2] + " " + kind.Key + " piece(s) turned against the layout");
                    // A few missing pieces are allowed: at most max(2, total/20). 100 pieces allow
                    // 5; 30 pieces allow 2.
                    c.Expect(kind.Value[3] <= Mathf.Max(2, kind.Value[0] / 20), tag + ": " + kind.Value[3] + " " + kind.Key + " piece(s) missing or out of place");
                }
    if (wrong.Count > 0) c.Put(tag + "_wrong", string.Join("; ", wrong.ToArray()));
            }
            // Leaves the yard empty for the next village kind.
            Clear();
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Builds MP_Village at yaw 0 with the true centre, then at yaw 112.5 with the recorded
        /// centre moved by (2.6, -1.9), about 3.2 m. The location still goes down at _site. Only
        /// added pieces are compared, and only turned pieces fail the check. Mathf.RoundToInt gives
        /// 112 for 112.5, so the tag is yaw112.
        /// </summary>
        private static IEnumerator Offset(TestPilot.Check c)
        {
            if (_site == Vector3.zero || Location("MP_Village") == null) { c.Skip("no site or no village location"); yield break; }
            List<Part> reference = null;
            foreach (var yaw in new[] { 0f, 112.5f })
            {
                var tag = "yaw" + Mathf.RoundToInt(yaw).ToString(CultureInfo.InvariantCulture);
                var centre = yaw == 0f ? _site : _site + new Vector3(2.6f, 0f, -1.9f);
                var place = PlaceOf("MP_Village", centre);
                yield return Raise("MP_Village", yaw, centre, place, c, tag);
                var parts = Record(yaw);
                yield return Overhead("offset_" + tag, c);
                if (reference == null) { reference = parts; continue; }
                var wrong = new List<string>();
                var square = Compare(
                    reference.Where(x => x.Group == "added").ToList(),
                    parts.Where(x => x.Group == "added").ToList(), wrong);
                foreach (var kind in square) { c.Put(tag + "_" + kind.Key, "of " + kind.Value[0] + ": " + kind.Value[1] + " square, " + kind.Value[2] + " turned, " + kind.Value[3] + " missing or moved"); c.Expect(kind.Value[2] == 0, "with the recorded centre off by 3.2 m, " + kind.Value[2] + " grown piece(s) were turned"); }
                if (wrong.Count > 0) c.Put(tag + "_wrong", string.Join("; ", wrong.ToArray()));
            }
            Clear();
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Counts characters in the yard whose MP_VillageAdd equals the given level. Summing levels
        /// 1 to 5 counts the villagers grown at those levels.
        /// </summary>
        private static int Folk(int level)
        {
            var folk = 0;
            foreach (var zdo in Around(_site))
            {
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponent<Character>() != null && zdo.GetInt("MP_VillageAdd", 0) == level) folk++;
            }
            return folk;
        }

        /// <summary>
        /// Builds a clean village at yaw 90 as the reference. It then puts the same location down
        /// again and grows it through Build at yaw 123, 33 degrees off the layout. The before_fix
        /// line only records how far off that build is. After Look runs with the place's own
        /// facing, the checks need the villager count unchanged, the place yaw back within 1 degree
        /// of 90, the added pieces square with at most 2 missing, and at most 2 more added pieces
        /// than in the clean build.
        /// </summary>
        private static IEnumerator Mend(TestPilot.Check c)
        {
            if (_site == Vector3.zero || Location("MP_Village") == null || Build == null) { c.Skip("no site, no village location or no build method"); yield break; }
            var place = PlaceOf("MP_Village", _site);
            yield return Raise("MP_Village", 90f, _site, place, c, "clean");
            var reference = Record(90f).Where(x => x.Group == "added").ToList();
            Clear();
            yield return new WaitForSeconds(1.5f);
            var spawned = new List<GameObject>();
            var spot = _site;
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            SpawnLocation.Invoke(ZoneSystem.instance, new object[] { Location("MP_Village"), 12345, spot, Quaternion.Euler(0f, 90f, 0f), ZoneSystem.SpawnMode.Full, spawned, false });
            yield return new WaitForSeconds(3f);
            var place2 = PlaceOf("MP_Village", _site);
            // The same place2 is passed for every level. Its position is the spawn spot at ground
            // height.
            for (var level = 1; level <= 5; level++) Build.Invoke(null, new object[] { level, spot, 123f, place2, true });
            VillageLife.PlaceAll();
            yield return new WaitForSeconds(1f);
            var folkBefore = 0;
            for (var level = 1; level <= 5; level++) folkBefore += Folk(level);
            var wrongBefore = new List<string>();
            var squareBefore = Compare(reference, Record(90f).Where(x => x.Group == "added").ToList(), wrongBefore);
            c.Put("before_fix", squareBefore.TryGetValue("added", out var beforeTally) ? beforeTally[1] + " square, " + beforeTally[2] + " turned, " + beforeTally[3] + " missing or moved" : "none");
            // Give the village a recorded facing of its own and put it up
            // again in place.
            place2.Faced = true;
            place2.Yaw = 123f;
            // Only level 5 is passed here, with the place now recorded as faced at 123.
            Look.Invoke(null, new object[] { place2, 5, true });
            VillageLife.PlaceAll();
            yield return new WaitForSeconds(2f);
            var folkAfter = 0;
            for (var level = 1; level <= 5; level++) folkAfter += Folk(level);
            c.Put("folk_before", folkBefore);
            c.Put("folk_after", folkAfter);
            c.Put("place_yaw_after", PilotKit.F(place2.Yaw));
            c.Expect(folkAfter == folkBefore, "the village folk went from " + folkBefore + " to " + folkAfter + " when the pieces were put up again");
            c.Expect(Mathf.Abs(Mathf.DeltaAngle(place2.Yaw, 90f)) < 1f, "the village kept the old facing " + place2.Yaw);
            var wrongAfter = new List<string>();
            var squareAfter = Compare(reference, Record(90f).Where(x => x.Group == "added").ToList(), wrongAfter);
            foreach (var kind in squareAfter)
            {
                c.Put("after_" + kind.Key, "of " + kind.Value[0] + ": " + kind.Value[1] + " square, " + kind.Value[2] + " turned, " + kind.Value[3] + " missing or moved");
                c.Expect(kind.Value[2] == 0 && kind.Value[3] <= 2, "after the fix " + kind.Value[2] + " grown piece(s) are still turned and " + kind.Value[3] + " missing or moved");
            }
            if (wrongAfter.Count > 0) c.Put("after_wrong", string.Join("; ", wrongAfter.ToArray()));
            // This can be negative when fewer grown pieces stand than in the clean build, and that
            // still passes.
            var added = Record(90f).Where(x => x.Group == "added").Count() - reference.Count;
            c.Put("added_extra", added);
            c.Expect(added <= 2, added + " more grown pieces stand than in a clean village, so the turned ones were not all taken down");
            yield return Overhead("mended_yaw90", c);
            Clear();
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Overhead(string shot, TestPilot.Check c)
        {
            // The camera is turned down over the village from straight above
            // so a block of straight pieces shows which way its sides run.
            var camera = GameCamera.instance;
            var eye = camera != null ? camera.GetComponent<Camera>() : Camera.main;
            // Without a GameCamera or camera the shot is skipped.
            if (camera == null || eye == null) yield break;
            // Remembers whether the HUD was shown, so it is turned back on only if it was on
            // before.
            var shell = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            // The game camera is stopped so it does not move the eye while the shot is taken.
            camera.enabled = false;
            if (Hud.instance) Hud.instance.gameObject.SetActive(false);
            eye.transform.position = _site + Vector3.up * 62f;
            // A pitch of 90 looks straight down with +z at the top of the image, so north is up in
            // every shot.
            eye.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            yield return new WaitForSeconds(2.5f);
            yield return PilotDev5.Shot("villageturn_" + shot, c);
            // The camera and HUD are given back only after the shot has been taken.
            camera.enabled = true;
            if (shell && Hud.instance) Hud.instance.gameObject.SetActive(true);
        }
    }
}
