/*
 * Measures how much a sunken-town site costs to render in a running world, as a suite of steps
 * that TestPilot keeps under the key "uwaudit". All runs the steps in a fixed order. Count and
 * Parts write a CSV of underwater sites and a text dump of prefab meshes. Find picks the nearest
 * kind-0 site and an open-ocean spot of matching depth, and sets _ready; Measure, Breakdown and
 * Shots skip when it is unset. Go teleports the diver and starts Pin, which holds the diver still
 * while _holding is true, and Take and Draws sample the profiler counters while calling
 * RenderByHand each frame. Breakdown then hides our own renderers and lights, and gates the
 * difference in draw calls and frame time against GateDraws and GateMs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Pass 5, check 1: find out how big one of these sunken towns really is, and put a number on what it costs to stand next to one.
    ///
    /// No setpieces yet, so the score can be computed on what the world already has.  This pilot is the measurement.
    /// </summary>
    internal static class PilotUwAudit
    {
        /// <summary>
        /// Suite key: the name All is stored under in TestPilot.Suites, the first argument of every
        /// t.Run call, and the subfolder under shots that OutFile writes into.
        /// </summary>
        private const string S = "uwaudit";

        /// <summary>Metres above the seabed to hold the diver while a frame is measured.  The diver is pinned in place for each measurement.</summary>
        private const float Hover = 2.2f;

        /// <summary>
        /// Seconds Go waits after first facing the site, before it faces it again and hands over to
        /// the measurement.
        /// </summary>
        private const float Settle = 8f;
        /// <summary>
        /// Seconds of real time that Take samples. The deadline is read from realtimeSinceStartup,
        /// so a changed time scale does not stretch or shrink it.
        /// </summary>
        private const float Window = 15f;

        /// <summary>Gates 1 and 2, both against open ocean at the same depth.</summary>
        internal const float GateMs = 2f;
        /// <summary>
        /// Breakdown compares the added draw calls against GateDraws and the added average
        /// milliseconds against GateMs using &lt;=, so a value exactly on a gate passes.
        /// </summary>
        internal const float GateDraws = 150f;

        internal static void Register()
        {
            // Assigning by key replaces any suite already stored under S, so calling this twice
            // leaves one entry.
            TestPilot.Suites[S] = All;
        }

        /// <summary>Survey the parts before building anything from them, so the shape of each cliché is known and nothing is invented.</summary>
        private static readonly string[] Survey = new[]
        {
            "stone_arch", "stone_pillar", "stone_pillar_high", "stone_stair", "stone_wall_1x1", "stone_wall_2x1",
            "stone_wall_4x2", "stone_wall_1x1_ruin", "stone_wall_2x1_ruin", "stone_floor_2x2",
            "blackmarble_arch", "blackmarble_column_1", "blackmarble_column_2", "blackmarble_column_3",
            "blackmarble_base_1", "blackmarble_base_2", "blackmarble_stair", "blackmarble_tip", "blackmarble_out_1",
            "blackmarble_floor",
            "Piece_grausten_pillar_arch", "Piece_grausten_pillarbase_medium", "Piece_grausten_wall_arch",
            "Piece_grausten_wall_2x2", "piece_grausten_stonestair",
            "shipwreck_karve_bottomboards", "shipwreck_karve_bow", "shipwreck_karve_stern", "shipwreck_karve_sternpost",
            "shipwreck_karve_dragonhead", "shipwreck_vikingship_front", "shipwreck_vikingship_rear",
            "shipwreck_vikingship_mast1", "giant_ribs", "giant_skull", "lox_ribs", "Charred_Ribcage",
            "Seaweed", "Rock_3", "rock4_coast", "rock3_silver", "Pickable_Mushroom_Magecap",
            "YggaShoot_small1", "Bush02_en", "shrub_2", "vines", "wood_pole_log", "wood_pole_log_4", "woodiron_beam",
            "iron_wall_1x1", "piece_chest_treasure", "MountainKit_brazier", "piece_brazierfloor01", "dvergrprops_crate",
        };

        /// <summary>Anything at all whose name or mesh says it is seaweed, shells or an anchor, found by scanning rather than assumed.</summary>
        private static readonly string[] Hunt = new[] { "anchor", "shell", "seaweed", "kelp", "coral", "rib", "chain" };

        /// <summary>
        /// The order matters: Find fills _town, _ocean and _ready, and the three checks after it
        /// read them. Go leaves the diver pinned until Done clears the hold.
        /// </summary>
        private static IEnumerator All(TestPilot t)
        {
            PilotDev5.Day();
            PilotKit.Cfg("0 - Features", "Underwater world", true);
            PilotKit.Cfg("2 - Player", "Underwater diving", true);

            // Cleared first so that a town and ocean pair left over from an earlier run is not
            // measured when Find fails this time.
            _ready = false;
            yield return new WaitForSeconds(1f);

            yield return t.Run(S, "count every underwater site in this world with its depth and distance from the coast and spawn", Count, 240f);
            yield return t.Run(S, "survey the vanilla parts the ruin kit can be built from", Parts, 120f);
            yield return t.Run(S, "find a sunken town and a stretch of open ocean at the same depth", Find, 240f);
            yield return t.Run(S, "for information: frame time and draw calls over the town against open ocean", Measure, 300f);
            yield return t.Run(S, "G5: our own content at the town, shown against hidden, and what the draw calls are made of", Breakdown, 300f);
            yield return t.Run(S, "shots of the sunken town", Shots, 180f);
            yield return t.Run(S, "tidy up", Done, 30f);
        }

        /// <summary>
        /// A clean folder of this suite's own shots.
        ///
        /// The pilot copies <c>shots/*.png</c> loose at the end of every run, so anything written there mixes in with every other suite's output.
        /// These go underneath <c>shots/{suite}/</c>.
        /// </summary>
        internal static string OutFile(string name)
        {
            // The path goes up one level from OutDir and then into shots/uwaudit. GetFullPath
            // resolves the "..", so the result is absolute. CreateDirectory does not fail when the
            // folder already exists, so every call may create it.
            var folder = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <returns>The spawn position, or the world origin if it is somehow not there.</returns>
        private static Vector3 Spawn()
        {
            var zs = ZoneSystem.instance;
            if (zs != null && zs.m_locationInstances != null)
            {
                // Returns the first StartTemple found in the dictionary's enumeration order. A
                // missing zone system or location list falls through to the origin.
                foreach (var li in zs.m_locationInstances.Values)
                {
                    if (li.m_location != null && li.m_location.m_prefabName == "StartTemple")
                    {
                        return li.m_position;
                    }
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// How far it is to ground that is no longer under water, searched on 16 bearings out to 2 km.
        /// </summary>
        internal static float Coast(Vector3 at, float water)
        {
            // Tests rings every 10 m from 10 m to 2000 m, with 16 bearings 22.5° apart on each
            // ring. It returns the radius of the first ring that has any sample above water, so
            // the result is a multiple of 10 between 10 and 2000, and 2000 also stands for
            // "nothing found". For example, land first sampled 37 m out is reported as 40. A point
            // already on land still reports 10, because radius 0 is never tested. The worst case
            // is 200 rings × 16 = 3200 height lookups.
            var wg = WorldGenerator.instance;
            const float Step = 10f;
            const float Reach = 2000f;
            for (var r = Step; r <= Reach; r += Step)
            {
                for (var i = 0; i < 16; i++)
                {
                    // i from 0 to 15 times π/8 covers one full turn.
                    var a = i * Mathf.PI / 8f;
                    var x = at.x + (Mathf.Cos(a) * r);
                    var z = at.z + (Mathf.Sin(a) * r);
                    if (wg.GetHeight(x, z) > water)
                    {
                        return r;
                    }
                }
            }

            return Reach;
        }

        /// <summary>
        /// Returns min / median / max joined by slashes. The list is sorted in place, so the
        /// caller's list is reordered. For an even count the median is the upper middle: [3,1,2,5]
        /// sorts to [1,2,3,5], and index 4/2 = 2 gives 3. An empty list gives "none".
        /// </summary>
        private static string Spread(List<float> values)
        {
            if (values.Count == 0)
            {
                return "none";
            }

            values.Sort();
            return PilotKit.F(values[0]) + " / " + PilotKit.F(values[values.Count / 2]) + " / " + PilotKit.F(values[values.Count - 1]);
        }

        /// <summary>
        /// Pass 5 check 1: every underwater site in this world, counted and placed, with where it sits relative to the spawn and to the same world's own land lines.
        /// </summary>
        private static IEnumerator Count(TestPilot.Check c)
        {
            var zs = ZoneSystem.instance;
            // Expect's result gates the rest of the step. A remote world, or a missing zone
            // system, location list or world generator, ends it here.
            if (!c.Expect(!PilotKit.Remote && zs != null && zs.m_locationInstances != null && WorldGenerator.instance != null, "the world's location list is not readable here"))
            {
                yield break;
            }

            // Depth is measured down from this water level, so a positive depth means the ground
            // is below the sea.
            var water = zs.m_waterLevel;
            var spawn = Spawn();
            c.Put("spawn", spawn.ToString("F0"));
            c.Put("world_sites_total", zs.m_locationInstances.Count);

            // One slot per entry in UnderwaterGearMath.Spots. KindOf's result is used directly as
            // an index, so only values from 0 below Spots.Length can be counted, and negative
            // results are filtered out below.
            var kinds = UnderwaterGearMath.Spots.Length;
            var count = new int[kinds];
            var placed = new int[kinds];
            var fromSpawn = new List<float>[kinds];
            var fromCoast = new List<float>[kinds];
            var depth = new List<float>[kinds];
            for (var i = 0; i < kinds; i++)
            {
                fromSpawn[i] = new List<float>();
                fromCoast[i] = new List<float>();
                depth[i] = new List<float>();
            }

            var csv = new StringBuilder("kind,x,z,depth_m,from_spawn_m,from_coast_m,placed\n");
            // The matching instances are copied into a list first. The loop below yields between
            // frames, and a change to the live dictionary during an open enumeration would make
            // the enumerator throw.
            var placedOnly = new List<ZoneSystem.LocationInstance>();
            foreach (var li in zs.m_locationInstances.Values)
            {
                if (li.m_location != null && UnderwaterGearMath.KindOf(li.m_location.m_prefabName) >= 0)
                {
                    placedOnly.Add(li);
                }
            }

            var done = 0;
            foreach (var li in placedOnly)
            {
                var k = UnderwaterGearMath.KindOf(li.m_location.m_prefabName);
                var at = li.m_position;
                // Depth and coast distance come from the world generator's heights rather than
                // loaded ground, so sites far from the player are measured too.
                var d = water - WorldGenerator.instance.GetHeight(at.x, at.z);
                var fs = Utils.DistanceXZ(at, spawn);
                var fc = Coast(at, water);
                count[k]++;
                // Every matching instance adds to count. Only those flagged m_placed add to
                // placed, so the two figures can differ.
                if (li.m_placed)
                {
                    placed[k]++;
                }

                fromSpawn[k].Add(fs);
                fromCoast[k].Add(fc);
                depth[k].Add(d);
                // Each CSV row is formatted in the invariant culture, so decimals always use a
                // point and the comma stays the only field separator on any machine locale.
                csv.Append(UnderwaterGearMath.Spots[k].Name).Append(',').Append(at.x.ToString("0", CultureInfo.InvariantCulture))
                    .Append(',').Append(at.z.ToString("0", CultureInfo.InvariantCulture)).Append(',').Append(d.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(',').Append(fs.ToString("0", CultureInfo.InvariantCulture)).Append(',').Append(fc.ToString("0", CultureInfo.InvariantCulture))
                    .Append(',').Append(li.m_placed ? "1" : "0").Append('\n');
                // Each Coast call can take thousands of height lookups, so the step gives up the
                // frame after every 10th site.
                if (++done % 10 == 0)
                {
                    yield return null;
                }
            }

            var total = 0;
            for (var k = 0; k < kinds; k++)
            {
                // Keys are prefixed with UnderwaterPlaces.Id of the kind's name. Planned quantity,
                // actual count and placed count are reported side by side for each kind.
                var cats = UnderwaterPlaces.Id(UnderwaterGearMath.Spots[k].Name);
                total += count[k];
                c.Put(cats + "_count", count[k]);
                c.Put(cats + "_planned", UnderwaterGearMath.Spots[k].Quantity);
                c.Put(cats + "_placed", placed[k]);
                c.Put(cats + "_spawn_min_med_max", Spread(fromSpawn[k]));
                c.Put(cats + "_coast_min_med_max", Spread(fromCoast[k]));
                c.Put(cats + "_depth_min_med_max", Spread(depth[k]));
            }

            c.Put("underwater_total", total);
            c.Put("underwater_planned", UnderwaterGearMath.Total());
            var csvOut = OutFile("uwaudit_sites.csv");
            File.WriteAllText(csvOut, csv.ToString());
            c.Put("csv", csvOut);

            // A world made before the Underwater world was on has none of these.
            c.Expect(total > 0, "this world has no underwater sites at all, so it was made before the Underwater world was on");
        }

        // -- what a vanilla part actually is ----------------------------------

        private static int Tris(Mesh mesh)
        {
            // Sums index count divided by 3 over every submesh, with integer division dropping any
            // remainder. Submeshes of 36 and 12 indices give 12 + 4 = 16. A null mesh gives 0.
            if (mesh == null)
            {
                return 0;
            }

            var faces = 0;
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                faces += (int)(mesh.GetIndexCount(s) / 3u);
            }

            return faces;
        }

        /// <summary>
        /// Builds one text line for a prefab. It gives LOD levels with triangles and transition
        /// heights, then the totals over every MeshRenderer in its children, inactive ones
        /// included: renderer count, triangles, whether every mesh is readable, the combined size,
        /// and up to six mesh and six material names.
        /// </summary>
        internal static string Describe(GameObject prefab)
        {
            var sb = new StringBuilder();
            // Only the first LODGroup found among the children is reported.
            var lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null)
            {
                var lods = lod.GetLODs();
                sb.Append("lods ").Append(lods.Length).Append(" [");
                for (var l = 0; l < lods.Length; l++)
                {
                    var tris = 0;
                    foreach (var r in lods[l].renderers)
                    {
                        var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                        tris += Tris(mf != null ? mf.sharedMesh : null);
                    }

                    sb.Append(l > 0 ? " " : "").Append(tris).Append('@')
                        .Append(lods[l].screenRelativeTransitionHeight.ToString("0.###", CultureInfo.InvariantCulture));
                }

                sb.Append("] ");
            }
            else
            {
                sb.Append("lods 0 ");
            }

            var renderers = 0;
            var tris3 = 0;
            var readable = true;
            // Ordinal sets drop repeated names. The count is checked before each add, so neither
            // list grows past six entries.
            var materials = new HashSet<string>(StringComparer.Ordinal);
            var meshes = new HashSet<string>(StringComparer.Ordinal);
            // This start box is a placeholder: grown makes the first renderer replace it, so the
            // prefab origin is not folded into the size. With no renderer at all, the size prints
            // as zero.
            var bounds = new Bounds(prefab.transform.position, Vector3.zero);
            var grown = false;
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null)
                {
                    continue;
                }

                renderers++;
                tris3 += Tris(f.sharedMesh);
                // Starts true and stays true only if every counted mesh is readable, so a prefab
                // with no meshes reports True.
                readable &= f.sharedMesh.isReadable;
                if (meshes.Count < 6)
                {
                    meshes.Add(r.gameObject.name + ":" + f.sharedMesh.name);
                }

                foreach (var m in r.sharedMaterials)
                {
                    if (m != null && materials.Count < 6)
                    {
                        materials.Add(m.name + "(" + (m.shader != null ? m.shader.name : "?") + ")");
                    }
                }

                var fb = f.sharedMesh.bounds;
                var world = r.transform.TransformPoint(fb.center);
                // The size is scaled per axis by the renderer's lossy scale, and the child's
                // rotation is not applied to it.
                var size = Vector3.Scale(fb.size, r.transform.lossyScale);
                if (!grown)
                {
                    bounds = new Bounds(world, size);
                    grown = true;
                }
                else
                {
                    bounds.Encapsulate(new Bounds(world, size));
                }
            }

            sb.Append("renderers ").Append(renderers).Append(" tris ").Append(tris3).Append(" readable ").Append(readable)
              .Append(" size ").Append(bounds.size.ToString("F1"));
            sb.Append(" meshes ").Append(string.Join(",", new List<string>(meshes).ToArray()));
            sb.Append(" mats ").Append(string.Join(",", new List<string>(materials).ToArray()));
            return sb.ToString();
        }

        private static IEnumerator Parts(TestPilot.Check c)
        {
            var dump = new StringBuilder();
            var found = 0;
            foreach (var name in Survey)
            {
                // A name that PilotKit.Prefab does not resolve is written as "missing" and left
                // out of parts_found.
                var prefab = PilotKit.Prefab(name);
                if (prefab == null)
                {
                    dump.Append(name).Append(": missing\n");
                    continue;
                }

                found++;
                dump.Append(name).Append(": ").Append(Describe(prefab)).Append('\n');
            }

            yield return null;

            // And the ones a hunt by substring finds, so a name I did not think of is not missed.
            var hits = 0;
            // Scans every prefab registered in ZNetScene. For each MeshFilter it lowercases the
            // object name plus the mesh name and tests it against each Hunt substring in order.
            // The first hit writes one line and stops testing that filter.
            if (ZNetScene.instance != null)
            {
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    // The cap is checked only when a new prefab starts. A prefab that starts at
                    // 120 hits can still add several more, so the total can end above 121.
                    if (prefab == null || hits > 120)
                    {
                        continue;
                    }

                    var renderers = prefab.GetComponentsInChildren<MeshFilter>(true);
                    foreach (var rf in renderers)
                    {
                        var id = (rf.gameObject.name + " " + (rf.sharedMesh != null ? rf.sharedMesh.name : "")).ToLowerInvariant();
                        foreach (var h in Hunt)
                        {
                            if (id.Contains(h))
                            {
                                dump.Append("hunt ").Append(h).Append(": ").Append(prefab.name).Append(" / ").Append(rf.gameObject.name).Append(" mesh ")
                                    .Append(rf.sharedMesh != null ? rf.sharedMesh.name : "none").Append(" tris ").Append(Tris(rf.sharedMesh)).Append('\n');
                                hits++;
                                break;
                            }
                        }
                    }
                }
            }

            var file = OutFile("uwaudit_parts.txt");
            File.WriteAllText(file, dump.ToString());
            c.Put("parts_found", found);
            c.Put("parts_asked", Survey.Length);
            c.Put("hunt_hits", hits);
            c.Put("parts_file", file);
        }

        // -- a sunken town, and the same depth out at sea ---------------------

        private static bool _ready;
        /// <summary>
        /// The point Pin writes into the player's position every frame.
        /// </summary>
        private static Vector3 _hold;
        /// <summary>
        /// Pin's loop condition. Clearing it ends Pin on its next frame.
        /// </summary>
        private static bool _holding;
        /// <summary>
        /// Set by Find to the nearest kind-0 site, and used by Go, Breakdown and Shots.
        /// </summary>
        private static Vector3 _town;
        /// <summary>
        /// Set by Find through OpenOcean. It is left at zero when no spot was found.
        /// </summary>
        private static Vector3 _ocean;
        /// <summary>
        /// Set by Probe. While it is false, RenderByHand returns at once.
        /// </summary>
        private static bool _manual;
        /// <summary>
        /// Created on the first manual render and reused by every later one, because it is static.
        /// </summary>
        private static RenderTexture _target;

        private static bool NearSite(Vector3 at, float reach)
        {
            // Scans every location instance on each call, and counts only those whose prefab name
            // KindOf recognises.
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location != null && UnderwaterGearMath.KindOf(li.m_location.m_prefabName) >= 0 && Utils.DistanceXZ(li.m_position, at) < reach)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Open sea at roughly this depth, within a few kilometres, away from any site.</summary>
        private static bool OpenOcean(Vector3 town, float depth, out Vector3 spot)
        {
            // Tests rings from 300 m to 2500 m in 100 m steps (23 rings), with 16 bearings on
            // each: 368 candidates at most. A spot is accepted when its depth is within 5 m of the
            // town's, its biome is Ocean, and no site lies within 250 m. Nearer rings are tested
            // first, so the closest match wins; within a ring, the lowest bearing index wins. With
            // a town at 40 m, spots from 35 m to 45 m deep qualify.
            var water = ZoneSystem.instance.m_waterLevel;
            var wg = WorldGenerator.instance;
            for (var r = 300f; r <= 2500f; r += 100f)
            {
                for (var i = 0; i < 16; i++)
                {
                    var a = i * Mathf.PI / 8f;
                    var at = town + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                    if (Mathf.Abs(water - wg.GetHeight(at.x, at.z) - depth) > 5f)
                    {
                        continue;
                    }

                    if (wg.GetBiome(at.x, at.z, 0.02f, false) != Heightmap.Biome.Ocean)
                    {
                        continue;
                    }

                    if (NearSite(at, 250f))
                    {
                        continue;
                    }

                    spot = at;
                    return true;
                }
            }

            spot = Vector3.zero;
            return false;
        }

        private static IEnumerator Pin()
        {
            // Overwrites the position with _hold and zeroes the rigidbody velocity every frame, so
            // the diver neither drifts nor sinks during a measurement. It also stops when there is
            // no local player, and when the player's object is destroyed, since it runs on that
            // object.
            while (_holding && PilotKit.Me != null)
            {
                var me = PilotKit.Me;
                me.transform.position = _hold;
                var body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                }

                yield return null;
            }
        }

        private static IEnumerator Find(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // Stops the step unless there is a local player, the world is not remote, and
            // Underwater.On is true.
            if (!c.Expect(p != null && !PilotKit.Remote && Underwater.On, "no local player, a remote world or Underwater world is off"))
            {
                yield break;
            }

            yield return PilotDev5.OnLand(c);
            // The inventory is emptied first, so the diving set given below is the only gear worn.
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return PilotKit.Frames(2);

            // An item that Give returns as null is skipped without failing the step.
            foreach (var n in new[] { "MP_UW_DivingHelmet", "MP_UW_DivingChest", "MP_UW_DivingLegs", "MP_UW_SeaLung" })
            {
                var g = PilotKit.Give(n, 1, 1);
                if (g != null)
                {
                    p.EquipItem(g, true);
                }
            }

            var here = p.transform.position;
            var best = float.MaxValue;
            // Picks the kind-0 site nearest the player by horizontal distance. best stays at
            // MaxValue when none exists, which is what the check below tests.
            foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location != null && UnderwaterGearMath.KindOf(li.m_location.m_prefabName) == 0)
                {
                    var d = Utils.DistanceXZ(li.m_position, here);
                    if (d < best)
                    {
                        best = d;
                        _town = li.m_position;
                    }
                }
            }

            c.Put("town_found", best < float.MaxValue);
            if (!c.Expect(best < float.MaxValue, "no sunken town in this world"))
            {
                yield break;
            }

            var water = ZoneSystem.instance.m_waterLevel;
            var ground = WorldGenerator.instance.GetHeight(_town.x, _town.z);
            // Depth at the town centre, from generator height. OpenOcean matches against this
            // value within 5 m.
            var depth = water - ground;
            c.Put("town_at", _town.ToString("F0"));
            c.Put("town_distance", PilotKit.F(best));
            c.Put("town_depth", PilotKit.F(depth));

            // On failure _ocean is set to zero and the step stops before _ready is set.
            var found = OpenOcean(_town, depth, out _ocean);
            c.Put("ocean_found", found);
            if (!c.Expect(found, "no open ocean at the town's depth within 2.5 km"))
            {
                yield break;
            }

            c.Put("ocean_at", _ocean.ToString("F0"));
            c.Put("ocean_depth", PilotKit.F(water - WorldGenerator.instance.GetHeight(_ocean.x, _ocean.z)));
            c.Put("ocean_from_town", PilotKit.F(Utils.DistanceXZ(_ocean, _town)));
            // _ready is set only once both a town and an ocean spot are known.
            _ready = true;
        }

        /// <summary>Put the diver at this spot on the seabed and hold them there while the scene settles and the stats run.</summary>
        private static IEnumerator Go(Vector3 site, float back)
        {
            var p = PilotKit.Me;
            // The hold is dropped and one frame passes, so a Pin loop from an earlier Go exits
            // before the teleport. Otherwise it would keep pulling the diver back to the old
            // _hold.
            _holding = false;
            yield return null;

            // The diver stands back metres toward negative x from the site, Hover above generator
            // height.
            var spot = new Vector3(site.x - back, WorldGenerator.instance.GetHeight(site.x - back, site.z) + Hover, site.z);
            p.TeleportTo(spot, Quaternion.identity, true);
            // Polls every 0.5 s while the teleport is running or the zone is not yet loaded. After
            // about 90 s (180 polls) it carries on regardless.
            for (float w = 0f; w < 90f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)); w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(2f);
            // Once the zone is loaded, the height is read from the real ground, which can differ
            // from the generator height used for the teleport, and the hold point is set Hover
            // above it.
            var floor = ZoneSystem.instance.GetGroundHeight(spot);
            _hold = new Vector3(spot.x, floor + Hover, spot.z);
            _holding = true;
            // Pin runs on the player alongside this and later coroutines, and keeps running until
            // the next Go or Done clears _holding.
            p.StartCoroutine(Pin());

            // Faces the diver toward the site at floor height.
            PilotDev5.Face(p, new Vector3(site.x, floor, site.z));
            yield return new WaitForSeconds(Settle);

            // Settling on the spot, and again once more so the stats below are measuring the frame this is looking at and not the one it walked through.
            PilotDev5.Face(p, new Vector3(site.x, floor, site.z));
            yield return PilotKit.Frames(2);
        }

        /// <summary>
        /// Render the main camera into a target nobody displays, once per frame.
        ///
        /// When no one is looking at the game there is nothing for the stats to measure: the window has no surface for Unity to draw into, so the built-in counter stays at zero and the frame time is the idle loop, which is not a measurement of anything.
        /// </summary>
        internal static void RenderByHand()
        {
            if (!_manual)
            {
                return;
            }

            // Uses the GameCamera's Camera when there is one, and Camera.main otherwise.
            var camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (camera == null)
            {
                return;
            }

            if (_target == null)
            {
                // 1920×1080 with a 24-bit depth buffer.
                _target = new RenderTexture(1920, 1080, 24);
            }

            // The camera's own target is restored after the single render, so the game's normal
            // drawing is left as it was.
            var saved = camera.targetTexture;
            camera.targetTexture = _target;
            camera.Render();
            camera.targetTexture = saved;
        }

        /// <summary>Whether this window is drawing the game at all.</summary>
        private static IEnumerator Probe(TestPilot.Check c)
        {
            // Keeps the highest draw-call reading over 30 frames. A peak under 20 switches manual
            // rendering on: a peak of 0 sets _manual, and 350 leaves it off.
            var draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            long most = 0;
            for (var i = 0; i < 30; i++)
            {
                yield return null;
                if (draws.Valid && draws.LastValue > most)
                {
                    most = draws.LastValue;
                }
            }

            draws.Dispose();
            _manual = most < 20;
            c.Put("screen_draws_probe", most);
            c.Put("manual_render", _manual);
            if (_manual)
            {
                c.Note("the game window draws nothing (the desktop session is locked or disconnected), so each measured frame renders the game camera by hand into a 1920x1080 target; ocean and town are measured the same way");
            }
        }

        /// <summary>One sample: frame times and the render counters averaged over the measuring window.</summary>
        internal sealed class Sample
        {
            /// <summary>
            /// Mean frame time in milliseconds over the window.
            /// </summary>
            internal float Avg;
            /// <summary>
            /// The 99th-percentile frame time, taken from the sorted frame list.
            /// </summary>
            internal float P99;
            /// <summary>
            /// Draws, Batches, SetPass and Tris are averaged only over frames whose draw count was
            /// above zero.
            /// </summary>
            internal float Draws;
            internal float Batches;
            internal float SetPass;
            internal float Tris;
            /// <summary>
            /// Whether any frame had a positive draw count. When it is false, the four counters
            /// above keep whatever they held before.
            /// </summary>
            internal bool Counted;
            internal int Frames;
            /// <summary>
            /// Generation-0 collections that happened during the window.
            /// </summary>
            internal int Gc;
            /// <summary>
            /// Visible and Under are read once at the end of the window and are not averaged.
            /// </summary>
            internal int Visible;
            internal bool Under;
        }

        private static IEnumerator Take(Sample into)
        {
            var draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            var batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count", 1, ProfilerRecorderOptions.Default);
            var setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
            var tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            var frames = new List<float>(2048);
            double sumD = 0;
            double sumB = 0;
            double sumS = 0;
            double sumT = 0;
            var counted = 0;
            // The generation-0 collection count is read before the window; the difference
            // afterwards is stored in Gc.
            var gc = GC.CollectionCount(0);
            var end = Time.realtimeSinceStartup + Window;
            // One frame passes before the window starts, so the recorders have a frame behind them
            // before their first read.
            yield return null;
            while (Time.realtimeSinceStartup < end)
            {
                RenderByHand();
                frames.Add(Time.unscaledDeltaTime * 1000f);
                // Frames where the draw counter reports zero are left out of the counter sums, so
                // a frame with no reading does not drag the averages toward zero. Frame times are
                // still recorded for every frame.
                if (draws.Valid && draws.LastValue > 0)
                {
                    sumD += draws.LastValue;
                    sumB += batches.Valid ? batches.LastValue : 0;
                    sumS += setPass.Valid ? setPass.LastValue : 0;
                    sumT += tris.Valid ? tris.LastValue : 0;
                    counted++;
                }

                yield return null;
            }

            into.Gc = GC.CollectionCount(0) - gc;
            into.Counted = counted > 0;
            if (counted > 0)
            {
                into.Draws = (float)(sumD / counted);
                into.Batches = (float)(sumB / counted);
                into.SetPass = (float)(sumS / counted);
                into.Tris = (float)(sumT / counted);
            }

            draws.Dispose();
            batches.Dispose();
            setPass.Dispose();
            tris.Dispose();
            frames.Sort();
            var sum = 0f;
            foreach (var f in frames)
            {
                sum += f;
            }

            into.Frames = frames.Count;
            into.Avg = frames.Count > 0 ? sum / frames.Count : 0f;
            // The index is the floor of Count × 0.99, clamped to the last element. 900 frames give
            // index 891; 50 frames give index 49, which is the maximum.
            into.P99 = frames.Count > 0 ? frames[Mathf.Min(frames.Count - 1, (int)(frames.Count * 0.99f))] : 0f;
            into.Visible = Visible();
            into.Under = Diving.CameraUnder;
        }

        private static int Visible()
        {
            var n = 0;
            // Counts every loaded Renderer whose isVisible is true, meaning rendered by some
            // camera.
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r != null && r.isVisible)
                {
                    n++;
                }
            }

            return n;
        }

        private static string Line(Sample s)
        {
            // One human-readable line per sample, formatted in the invariant culture.
            return "avg " + s.Avg.ToString("0.00", CultureInfo.InvariantCulture) + " ms, p99 " + s.P99.ToString("0.00", CultureInfo.InvariantCulture) +
                " ms, draws " + s.Draws.ToString("0", CultureInfo.InvariantCulture) + ", batches " + s.Batches.ToString("0", CultureInfo.InvariantCulture) +
                ", setpass " + s.SetPass.ToString("0", CultureInfo.InvariantCulture) + ", tris " + s.Tris.ToString("0", CultureInfo.InvariantCulture) +
                ", visible renderers " + s.Visible + ", frames " + s.Frames + ", gc " + s.Gc + ", camera under " + s.Under;
        }

        internal static IEnumerator Measure(TestPilot.Check c)
        {
            // Needs _ready from Find. Without it this step and the two after it skip.
            if (!_ready)
            {
                c.Skip("no town and ocean pair to compare");
                yield break;
            }

            // VSync off and the rate uncapped, because a capped frame time says 16.7 ms on every machine and proves nothing about content.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // Probe runs once, and the _manual it sets applies to every sample taken here and to
            // Breakdown.
            yield return Probe(c);

            // Each place twice, so a number that moves is recognisable from one that is just this machine.
            var ocean = new[] { new Sample(), new Sample() };
            var town = new[] { new Sample(), new Sample() };
            // Ocean and town alternate within each round, so a slow drift over the run lands on
            // both places alike. Both are viewed from 12 m back.
            for (var round = 0; round < 2; round++)
            {
                yield return Go(_ocean, 12f);
                yield return Take(ocean[round]);
                c.Put("ocean_" + round, Line(ocean[round]));

                yield return Go(_town, 12f);
                yield return Take(town[round]);
                c.Put("town_" + round, Line(town[round]));
            }

            // Each figure is the mean of the two rounds for that place.
            var aMs = (ocean[0].Avg + ocean[1].Avg) * 0.5f;
            var tMs = (town[0].Avg + town[1].Avg) * 0.5f;
            var aDraws = (ocean[0].Draws + ocean[1].Draws) * 0.5f;
            var tDraws = (town[0].Draws + town[1].Draws) * 0.5f;
            var aBatch = (ocean[0].Batches + ocean[1].Batches) * 0.5f;
            var tBatch = (town[0].Batches + town[1].Batches) * 0.5f;
            var addMs = tMs - aMs;
            var addDraws = tDraws - aDraws;
            // Only round 0 of each place decides whether the counter is reported as working.
            var counts = ocean[0].Counted && town[0].Counted;
            c.Put("draw_counter_works", counts);
            c.Put("g5_ocean_avg_ms", aMs.ToString("0.00", CultureInfo.InvariantCulture));
            c.Put("g5_town_avg_ms", tMs.ToString("0.00", CultureInfo.InvariantCulture));
            c.Put("g5_added_ms", addMs.ToString("0.00", CultureInfo.InvariantCulture));
            c.Put("g5_ocean_draws", aDraws.ToString("0", CultureInfo.InvariantCulture));
            c.Put("g5_town_draws", tDraws.ToString("0", CultureInfo.InvariantCulture));
            c.Put("g5_added_draws", addDraws.ToString("0", CultureInfo.InvariantCulture));
            c.Put("g5_added_batches", (tBatch - aBatch).ToString("0", CultureInfo.InvariantCulture));
            // The visible-renderer difference is summed over both rounds and then divided by 2 in
            // integers, truncating. Town 301 + 300 and ocean 120 + 120 give 361 / 2 = 180.
            c.Put("g5_added_visible", ((town[0].Visible + town[1].Visible - ocean[0].Visible - ocean[1].Visible) / 2).ToString(CultureInfo.InvariantCulture));

            // Not asserted.  Breakdown below is what judges our own content.
            c.Note("the town spot against open ocean adds " + addMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms and " +
                   addDraws.ToString("0", CultureInfo.InvariantCulture) + " draw calls; G5 itself is judged on our own content in the next check");
            if (!counts)
            {
                c.Note("the game's draw call counter gave nothing in this build, so the draw call half of G5 is not judged");
            }
        }

        /// <summary>
        /// What a renderer is for, so the places added here can be counted against the place they were added to.
        ///
        /// Particles are split out by the prefab that owns them, the glow halo and the fish get classes of their own, and everything else is named by its networked prefab or, failing that, its root object.
        /// </summary>
        private static string ClassOf(Renderer r)
        {
            // Particle renderers are tested before the fish rule, so particles under a fish school
            // are still classed by their halo or prefab.
            if (r is ParticleSystemRenderer)
            {
                if (r.GetComponentInParent<UnderwaterHalo>() != null)
                {
                    return "halo";
                }

                var manager = r.GetComponentInParent<ZNetView>();
                return "particles:" + (manager != null ? Utils.GetPrefabName(manager.gameObject) : r.transform.root.name);
            }

            // && binds tighter than ||, so the third test applies only when there is a parent and
            // that parent's name starts with "fish".
            if (r.GetComponentInParent<UnderwaterFishSchool>() != null || r.gameObject.name == "fish" ||
                r.transform.parent != null && r.transform.parent.name.StartsWith("fish", StringComparison.Ordinal))
            {
                return "fish";
            }

            var netview = r.GetComponentInParent<ZNetView>();
            // Renderers outside any networked prefab are grouped by their root object's name,
            // prefixed "other:".
            return netview != null ? Utils.GetPrefabName(netview.gameObject) : "other:" + r.transform.root.name;
        }

        /// <summary>The average draw call count over the given number of seconds, written to the first slot of <paramref name="into"/>.</summary>
        private static IEnumerator Draws(float seconds, float[] into)
        {
            // Like Take but for draw calls only. It waits two frames, then averages positive
            // readings until the deadline, and writes 0 when none came. An array carries the
            // result because an iterator cannot have out parameters.
            var draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            double sum = 0;
            var n = 0;
            var end = Time.realtimeSinceStartup + seconds;
            yield return null;
            yield return null;
            while (Time.realtimeSinceStartup < end)
            {
                RenderByHand();
                if (draws.Valid && draws.LastValue > 0)
                {
                    sum += draws.LastValue;
                    n++;
                }

                yield return null;
            }

            draws.Dispose();
            into[0] = n > 0 ? (float)(sum / n) : 0f;
        }

        /// <summary>
        /// What the draw calls at the town are made of, and what each part of it costs.
        ///
        /// G5 is about our content and nothing else, so what this measures is the town with our renderers and lights in it and then with them out: the difference is what the content adds.
        /// The biggest groups of renderers are switched off one class at a time after that, which is what is counted in the log.
        /// </summary>
        private static IEnumerator Breakdown(TestPilot.Check c)
        {
            if (!_ready)
            {
                c.Skip("no town to break down");
                yield break;
            }

            // Every measurement below is taken from the same pinned spot 12 m from the town.
            yield return Go(_town, 12f);
            var site = _town;
            var groups = new Dictionary<string, List<Renderer>>(StringComparer.Ordinal);
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Only enabled renderers on active objects within 80 m horizontally of the town
                // centre are grouped, keyed by ClassOf.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || Utils.DistanceXZ(r.transform.position, site) > 80f)
                {
                    continue;
                }

                var name = ClassOf(r);
                if (!groups.TryGetValue(name, out var list))
                {
                    list = new List<Renderer>();
                    groups[name] = list;
                }

                list.Add(r);
            }

            var lights = new List<Light>();
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l == null || !l.enabled || l.type == LightType.Directional)
                {
                    continue;
                }

                // Lights use full 3D distance, unlike the horizontal test used for renderers, and
                // any light under a Player is left out.
                if (Vector3.Distance(l.transform.position, site) < 80f && l.GetComponentInParent<Player>() == null)
                {
                    lights.Add(l);
                }
            }

            var got = new float[1];
            // The baseline, with everything on over 3 s, is what every group's saving below is
            // subtracted from.
            yield return Draws(3f, got);
            var all = got[0];
            c.Put("draws_all", all.ToString("0", CultureInfo.InvariantCulture));
            c.Put("lights_near", lights.Count);

            foreach (var l in lights)
            {
                l.enabled = false;
            }

            // All nearby non-player lights are off for this reading. Re-enabling skips any light
            // destroyed in the meantime.
            yield return Draws(3f, got);
            c.Put("draws_without_lights", got[0].ToString("0", CultureInfo.InvariantCulture));
            foreach (var l in lights)
            {
                if (l != null)
                {
                    l.enabled = true;
                }
            }

            // Ours: every "MP_UW_" prefab and its particles, the fish and the halo.
            var ours = new List<Renderer>();
            // Our content is any group keyed by an MP_UW_ prefab, its particles, fish or halo.
            foreach (var kv in groups)
            {
                if (kv.Key.StartsWith("MP_UW_", StringComparison.Ordinal) || kv.Key == "fish" || kv.Key == "halo" || kv.Key.StartsWith("particles:MP_UW_", StringComparison.Ordinal))
                {
                    ours.AddRange(kv.Value);
                }
            }

            var ourLights = new List<Light>();
            foreach (var l in lights)
            {
                var nv = l.GetComponentInParent<ZNetView>();
                // Only lights under a networked prefab whose name starts with MP_UW_ count as
                // ours.
                if (nv != null && Utils.GetPrefabName(nv.gameObject).StartsWith("MP_UW_", StringComparison.Ordinal))
                {
                    ourLights.Add(l);
                }
            }

            var shown = new Sample();
            // Both shown and hidden are full Take windows, so their frame times are comparable.
            yield return Take(shown);
            foreach (var r in ours)
            {
                if (r != null)
                {
                    r.enabled = false;
                }
            }

            foreach (var l in ourLights)
            {
                l.enabled = false;
            }

            var hidden = new Sample();
            yield return Take(hidden);
            foreach (var r in ours)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }

            foreach (var l in ourLights)
            {
                l.enabled = true;
            }

            // For example, 420 draws shown and 300 hidden give 120, which passes the 150 gate. 2.4
            // ms shown against hidden fails the 2 ms gate.
            var deltaDraws = shown.Draws - hidden.Draws;
            var deltaMs = shown.Avg - hidden.Avg;
            c.Put("ours_renderers", ours.Count);
            c.Put("ours_lights", ourLights.Count);
            c.Put("town_shown", Line(shown));
            c.Put("town_ours_hidden", Line(hidden));
            c.Put("g5_own_draws", deltaDraws.ToString("0", CultureInfo.InvariantCulture));
            c.Put("g5_own_ms", deltaMs.ToString("0.00", CultureInfo.InvariantCulture));
            c.Expect(deltaDraws <= GateDraws, "our underwater content at the town costs " + deltaDraws.ToString("0", CultureInfo.InvariantCulture) + " draw calls, over the " + GateDraws.ToString("0", CultureInfo.InvariantCulture) + " gate");
            c.Expect(deltaMs <= GateMs, "our underwater content at the town costs " + deltaMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms, over the " + GateMs.ToString("0", CultureInfo.InvariantCulture) + " ms gate");

            // And the rest of the town, so the count above is not the only thing measured. Biggest groups first, each one switched out on its own.
            var names = new List<string>(groups.Keys);
            // Sorted by renderer count, largest first. List.Sort is not stable, so groups of equal
            // size come in no set order.
            names.Sort((a, b) => groups[b].Count.CompareTo(groups[a].Count));
            var done = 0;
            var sb = new StringBuilder();
            foreach (var group in names)
            {
                // At most 14 groups are measured.
                if (done++ >= 14)
                {
                    break;
                }

                var list = groups[group];
                foreach (var r in list)
                {
                    if (r != null)
                    {
                        r.enabled = false;
                    }
                }

                // Each group is off for a 2 s reading and then restored. Its saving is the 3 s
                // baseline minus that reading, so noise can make it negative.
                yield return Draws(2f, got);
                foreach (var r in list)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }

                sb.Append(group).Append(" renderers ").Append(list.Count).Append(" saves ")
                    .Append((all - got[0]).ToString("0", CultureInfo.InvariantCulture)).Append("; ");
            }

            c.Put("groups", groups.Count);
            c.Put("breakdown", sb.ToString());
            // Fog, LOD bias and rendering path are recorded next to the counts, since they affect
            // how many draws reach the screen.
            c.Put("fog_mode", RenderSettings.fogMode.ToString());
            c.Put("fog_density", RenderSettings.fogDensity.ToString("0.000", CultureInfo.InvariantCulture));
            c.Put("lod_bias", QualitySettings.lodBias.ToString("0.00", CultureInfo.InvariantCulture));
            c.Put("rendering_path", Utils.GetMainCamera() != null ? Utils.GetMainCamera().actualRenderingPath.ToString() : "none");
            c.Put("kit_built", UnderwaterKit.Built);
            c.Put("halos_shown", UnderwaterTicker.HalosShown);
            c.Put("sways_moving", UnderwaterTicker.SwaysMoved);
        }

        /// <summary>The town from where a diver sees it, so the appearance of it gets a shot and not only a pair of frame times.</summary>
        private static IEnumerator Shots(TestPilot.Check c)
        {
            if (!_ready)
            {
                c.Skip("no town to shoot");
                yield break;
            }

            var p = PilotKit.Me;
            // Shots are taken from 10 m back rather than the 12 m used for the measurements.
            yield return Go(_town, 10f);
            PilotSoak.Golden();
            yield return new WaitForSeconds(2f);
            // The ground at the site, once, to look at.  Every shot below uses this height.
            var land = ZoneSystem.instance.GetGroundHeight(_town);
            var focus = new Vector3(_town.x, land + 2f, _town.z);
            var shots = 0;
            // Each row holds a shot name and three numbers. The numbers are parsed in the
            // invariant culture and passed straight to Vista.
            foreach (var v in new[]
                     {
                         new[] { "town_wide", "20", "30", "9" },
                         new[] { "town_low", "110", "16", "1" },
                         new[] { "town_high", "200", "24", "14" },
                         new[] { "town_far", "300", "45", "6" },
                     })
            {
                var file = OutFile("uwaudit_" + v[0] + ".png");
                yield return PilotSoak.Vista(v[0], focus, float.Parse(v[1], CultureInfo.InvariantCulture), float.Parse(v[2], CultureInfo.InvariantCulture),
                    float.Parse(v[3], CultureInfo.InvariantCulture), c, null, 1.25f, file);
                // A shot counts only if its file exists once Vista returns.
                if (File.Exists(file))
                {
                    shots++;
                }
            }

            // And from where the diver is, which is the one that matters and is the one nobody has seen.
            var diver = OutFile("uwaudit_town_diver.png");
            // This view passes the player's transform and a zero focus point instead of the town
            // focus.
            yield return PilotSoak.Vista("town_diver", Vector3.zero, 180f, 5f, 1.4f, c, p.transform, 1.1f, diver);
            if (File.Exists(diver))
            {
                shots++;
            }

            c.Put("shots", shots);
            PilotDev5.Day();
        }

        private static IEnumerator Done(TestPilot.Check c)
        {
            // Ends the Pin loop. The yield gives it a frame to see the flag and exit.
            _holding = false;
            yield return null;
            // OutFile is called only for its folder, which this call also creates. The file named
            // "x" is never written.
            c.Put("shot_folder", Path.GetDirectoryName(OutFile("x")));
        }
    }
}
