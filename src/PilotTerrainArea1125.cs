/*
 * Registers a test suite that moves the player to open meadow land, clears and resets the ground
 * there, equips a hoe with placement cost turned off and then places raise, level and paint only
 * pieces with a set area size, checking the area job that TerrainAreaPatches starts from the
 * centre stroke. Ready must run first: it fills _site, _reach and _hoe, and the shaping cases run
 * only when it left a hoe. Each Shape call picks a piece, resets and bumps the ground, finds a
 * pitch where the ghost is valid, and snapshots heights. It then places the stroke, reads the
 * job's fields by reflection to rebuild the area's spots, waits for the job to clear and compares
 * heights. The last case puts the ground, the two area settings, the cost cheat and the equipment
 * back as Suite found them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// The terrain area tools under test: raise, level and paint only strokes over areas
    /// of several sizes on bumpy meadow ground. Every spot of the area has to be worked or
    /// counted as skipped, and the ground outside the area must not move.
    /// </summary>
    internal static class PilotTerrainArea1125
    {
        /// <summary>
        /// Key of this suite in TestPilot.Suites and the first argument of every t.Run here.
        /// </summary>
        private const string S = "terrainarea1125";

        /// <summary>The size of the bumps laid on the test ground before a stroke.</summary>
        private const float Bumps = 0.8f;

        /// <summary>The spots of the area under the stroke being tested.</summary>
        private static readonly List<Vector3> Spots = new List<Vector3>();

        /// <summary>
        /// The player's position right after Ready's teleport; every ground reset, bump, snapshot
        /// and teleport in Shape centres on it.
        /// </summary>
        private static Vector3 _site;
        /// <summary>
        /// Set to 40 m by Ready; clearing reaches 45 m, ground resets 65 m, bumps 36 m and the
        /// outside snapshot grid 34 m.
        /// </summary>
        private static float _reach;
        /// <summary>
        /// Null until Ready gives a hoe, and Suite skips every shaping case while it is null; Pick
        /// falls back to it when no tool is passed.
        /// </summary>
        private static ItemDrop.ItemData _hoe;
        /// <summary>
        /// The item Keep repairs; Shape switches it to the cultivator when the paint case has to
        /// use that tool.
        /// </summary>
        private static ItemDrop.ItemData _tool;

        internal static void Register()
        {
            // Register has to run for the suite to be reachable under S.
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // The two area settings and the cost cheat are read before Ready changes them, so the
            // last case can restore them.
            Player p = PilotKit.Me;
            object width = Setting("Terrain area width");
            object length = Setting("Terrain area length");
            bool noCost = p.NoCostCheat();

            // Ready sets _hoe to null at its start, so if it stops before the hoe is given, the
            // block below is skipped.
            yield return t.Run(S, "open land with room for the biggest area", Ready, 120f);
            if (_hoe != null)
            {
                yield return t.Run(S, "3 by 3 raise on bumpy ground", c => Shape(c, "raise", 3, 3));
                yield return t.Run(S, "3 by 3 level on bumpy ground", c => Shape(c, "level", 3, 3));
                // 20 by 20 is the same size Ready writes into the config, the largest tested here.
                yield return t.Run(S, "biggest raise on bumpy ground", c => Shape(c, "raise", 20, 20),
                    180f);
                yield return t.Run(S, "biggest level on bumpy ground", c => Shape(c, "level", 20, 20),
                    180f);
                yield return t.Run(S, "3 by 3 paint only stroke goes down in one go",
                    c => Shape(c, "paint", 3, 3));
            }
            // Runs whether or not the shaping cases ran, so the site and the tester's settings are
            // reset on every pass.
            yield return t.Run(S, "ground put back", c =>
            {
                c.Put("ground_reset", PilotKit.ResetGround(_site, _reach + 25f));
                // Writes 1 by 1 back into the area arrays before the saved config values are
                // restored.
                Size(1, 1);
                // A null saved value means this build had no such setting, so nothing is written
                // back.
                if (width != null) PilotKit.Cfg("3 - Building", "Terrain area width", width);
                if (length != null) PilotKit.Cfg("3 - Building", "Terrain area length", length);
                // Toggles only when the current cheat state differs from the one saved at the
                // start.
                if (p.NoCostCheat() != noCost) p.ToggleNoPlacementCost();
                p.UnequipAllItems();
            });
        }

        /// <summary>A Midgard config value as the game holds it, null when this build has none.</summary>
        private static object Setting(string key)
        {
            // Returns null when there is no settings table or it lacks the key, otherwise the
            // value boxed as an object.
            ConfigDefinition def = new ConfigDefinition("3 - Building", key);
            return Plugin.Settings == null || !Plugin.Settings.ContainsKey(def)
                ? null : Plugin.Settings[def].BoxedValue;
        }

        /// <summary>Sets the hoe's area and shows it, the way the player's own config edit does.</summary>
        private static void Size(int width, int length)
        {
            // The value AreaSize.Width returns is not used here.
            AreaSize.Width(AreaSize.Kind.Terrain);
            // Writes straight into element 1 of AreaSize's private Wide and Long arrays through
            // Traverse rather than through the config.
            Traverse.Create(typeof(AreaSize)).Field("Wide").GetValue<int[]>()[1] = width;
            Traverse.Create(typeof(AreaSize)).Field("Long").GetValue<int[]>()[1] = length;
        }

        /// <summary>
        /// A meadows spot away from any location, at least four metres above the water, with
        /// the ground around it within 2.5 m of its height and above the water too.
        /// </summary>
        private static Vector3 OpenLand(Vector3 near)
        {
            // Samples random points 100 to 400 m from near, up to 4000 times, and returns near
            // unchanged, with its own height, when none passes.
            WorldGenerator world = WorldGenerator.instance;
            // Falls back to a water level of 30 when there is no ZoneSystem.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (int i = 0; i < 4000; i++)
            {
                Vector3 at = near + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)
                    * Vector3.forward * Random.Range(100f, 400f);
                // Rejects points outside the meadows and points within 100 m of any generated
                // location.
                if (world.GetBiome(at) != Heightmap.Biome.Meadows || NearPlace(at, 100f))
                    continue;
                float height = world.GetHeight(at.x, at.z);
                if (height < sea + 4f) continue;
                bool flat = true;
                // Sixteen probes at 22.5 degree steps cover a full circle; their distance 12 + 12
                // * (j % 3) cycles 12, 24, 36 m, so j = 4 probes 24 m out at 90 degrees, and the
                // loop ends at the first probe that fails.
                for (int j = 0; j < 16 && flat; j++)
                {
                    Vector3 beyond = at + Quaternion.Euler(0f, j * 22.5f, 0f)
                        * Vector3.forward * (12f + 12f * (j % 3));
                    flat = Mathf.Abs(world.GetHeight(beyond.x, beyond.z) - height) < 2.5f
                        && world.GetHeight(beyond.x, beyond.z) > sea + 2f;
                }
                if (!flat) continue;
                // The returned point takes the generator's height, not a physics ground height.
                at.y = height;
                return at;
            }
            return near;
        }

        /// <summary>True when a generated location lies within a radius.</summary>
        private static bool NearPlace(Vector3 at, float radius)
        {
            // With no ZoneSystem there are no locations to test, so nothing counts as near.
            if (ZoneSystem.instance == null) return false;
            foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.m_locationInstances.Values)
                if (Utils.DistanceXZ(loc.m_position, at) < radius) return true;
            return false;
        }

        /// <summary>
        /// Takes down whatever stands within a radius, trees, logs, stone, ore, pickables,
        /// pieces, creatures and dropped items, so the ground the area is laid on is bare.
        /// </summary>
        private static int Clear(Vector3 at, float radius)
        {
            int taken = 0;
            // Queries every layer and ignores trigger colliders.
            foreach (Collider col in Physics.OverlapSphere(at, radius, -1, QueryTriggerInteraction.Ignore))
            {
                if (col == null) continue;
                ZNetView net = col.GetComponentInParent<ZNetView>();
                // Colliders with no valid ZNetView above them and the player are left alone.
                if (net == null || !net.IsValid() || net.GetComponent<Player>() != null)
                    continue;
                // Only objects carrying one of these components are removed; anything else in
                // range stays.
                if (net.GetComponent<TreeBase>() == null && net.GetComponent<TreeLog>() == null
                    && net.GetComponent<Destructible>() == null && net.GetComponent<MineRock>() == null
                    && net.GetComponent<MineRock5>() == null && net.GetComponent<Pickable>() == null
                    && net.GetComponent<Piece>() == null && net.GetComponent<Character>() == null
                    && net.GetComponent<ItemDrop>() == null)
                    continue;
                PilotKit.Remove(net.gameObject);
                // Counts per collider that led to a removal, and the count is only recorded in the
                // check.
                taken++;
            }
            return taken;
        }

        private static IEnumerator Ready(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Cleared first so a run that stops early leaves Suite with no hoe.
            _hoe = null;
            // Made day before the site is picked and the shots are taken.
            PilotDev5.Day();
            Vector3 land = OpenLand(p.transform.position);
            c.Put("land", land.ToString("F0"));
            yield return PilotDev5.TeleportNear(land, c);
            // The site is where the teleport really put the player, which can differ from land.
            _site = p.transform.position;
            _reach = 40f;
            c.Put("cleared", Clear(_site, _reach + 5f));
            // The ground is reset over a wider radius than was cleared, and the rebuild is awaited
            // before the height is read again.
            c.Put("ground_reset", PilotKit.ResetGround(_site, _reach + 25f));
            yield return PilotKit.GroundRebuilt();
            // Set down 0.3 m above the rebuilt ground so the player does not start inside it.
            p.TeleportTo(new Vector3(_site.x, ZoneSystem.instance.GetGroundHeight(_site) + 0.3f, _site.z),
                p.transform.rotation, false);
            yield return new WaitForSeconds(1.5f);

            // Empties the inventory except for items LanternRing.IsRing accepts.
            PilotKit.ClearBagBut(i => LanternRing.IsRing(i));
            _hoe = PilotKit.Give("Hoe", 1, 1);
            // When the hoe could not be given, _hoe stays null and the shaping cases are skipped.
            if (!c.Expect(_hoe != null, "no hoe to work the ground with"))
                yield break;
            p.EquipItem(_hoe);
            _tool = _hoe;
            // Toggles only when the cheat is off, so it always ends on.
            if (!p.NoCostCheat()) p.ToggleNoPlacementCost();
            // Sets the area to 20 by 20 through the config here, while Shape sets each case's size
            // with Size.
            PilotKit.Cfg("3 - Building", "Terrain area width", 20);
            PilotKit.Cfg("3 - Building", "Terrain area length", 20);
            yield return new WaitForSeconds(1f);

            // Records every terrain piece the hoe offers with its settings, so a failed Pick can
            // be read from the check.
            c.Put("pieces", string.Join(", ",
                Pieces(_hoe).Select(one => one.name + " " + Describe(one.GetComponent<TerrainOp>())).ToArray()));
            c.Expect(p.InPlaceMode(), "the hoe did not put the tester in place mode");
            c.Expect(Pick("raise") != null, "the hoe has no piece that raises the ground");
            c.Expect(Pick("level") != null, "the hoe has no piece that levels the ground");
        }

        private static string Describe(TerrainOp op)
        {
            // A missing op or missing settings give a fixed text instead of a throw.
            if (op == null || op.m_settings == null) return "no terrain op";
            TerrainOp.Settings s = op.m_settings;
            return "(level " + s.m_level + " " + PilotKit.F(s.m_levelRadius)
                + ", raise " + s.m_raise + " " + PilotKit.F(s.m_raiseRadius) + " by " + PilotKit.F(s.m_raiseDelta)
                + ", smooth " + s.m_smooth + " " + PilotKit.F(s.m_smoothRadius)
                + ", paint " + s.m_paintCleared + " " + s.m_paintType + ")";
        }

        private static List<Piece> Pieces(ItemDrop.ItemData tool)
        {
            List<Piece> found = new List<Piece>();
            // An empty list comes back when the tool, its shared data, its build table or the
            // table's piece list is missing.
            PieceTable table = tool != null ? tool.m_shared?.m_buildPieces : null;
            if (table == null || table.m_pieces == null) return found;
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                TerrainOp op = go != null ? go.GetComponent<TerrainOp>() : null;
                // Keeps only prefabs that carry a Piece and a TerrainOp with settings, and leaves
                // out MP_ResetGround.
                if (piece != null && op != null && op.m_settings != null
                    && Utils.GetPrefabName(go) != "MP_ResetGround")
                    found.Add(piece);
            }
            return found;
        }

        /// <summary>
        /// The tool's piece for a kind of stroke: the best ranked of the pieces whose
        /// terrain settings fit it.
        /// </summary>
        private static Piece Pick(string kind, ItemDrop.ItemData tool = null)
        {
            // With no tool given, the pieces come from _hoe.
            IEnumerable<Piece> pieces = Pieces(tool ?? _hoe);
            Func<TerrainOp.Settings, bool> fits;
            Func<TerrainOp.Settings, int> rank;
            switch (kind)
            {
                case "raise":
                    // Raise pieces must raise by a positive delta and must not also level.
                    fits = s => s.m_raise && s.m_raiseDelta > 0f && !s.m_level;
                    // A raise that does not smooth first.
                    rank = s => s.m_smooth ? 1 : 0;
                    break;
                case "level":
                    // Level pieces are those TerrainAreaPatches.Levels accepts, minus any that
                    // also raise.
                    fits = s => TerrainAreaPatches.Levels(s) && !s.m_raise;
                    // A piece that levels outright first, then one that does not smooth, then one that paints.
                    rank = s => (s.m_level ? 0 : 4) + (s.m_smooth ? 1 : 0) + (s.m_paintCleared ? 0 : 2);
                    break;
                default:
                    // A piece that only paints.
                    fits = s => s.m_paintCleared && !s.m_level && !s.m_raise && !s.m_smooth;
                    rank = s => 0;
                    break;
            }
            // OrderBy keeps ties in table order, and the result is null when no piece fits.
            return pieces.Where(one => fits(one.GetComponent<TerrainOp>().m_settings))
                .OrderBy(one => rank(one.GetComponent<TerrainOp>().m_settings)).FirstOrDefault();
        }

        private static void Learn(Player p, Piece piece)
        {
            // Adds the piece's m_name to the player's private known recipes and rebuilds the
            // available pieces, so SetSelectedPiece can pick it; the add is skipped when the set
            // is null.
            Traverse.Create(p).Field("m_knownRecipes").GetValue<HashSet<string>>()?.Add(piece.m_name);
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
        }

        private static string Status(Player p)
        {
            // The placement status as text, which GhostValid compares with "Valid".
            return Convert.ToString(Traverse.Create(p).Field("m_placementStatus").GetValue());
        }

        private static bool GhostValid(Player p)
        {
            // Needs both a ghost object and a Valid status.
            return Traverse.Create(p).Field("m_placementGhost").GetValue<GameObject>() != null
                && Status(p) == "Valid";
        }

        /// <summary>Keeps the stroke able to finish and the hoe standing, while the area works.</summary>
        private static void Keep(Player p)
        {
            // Stamina is set far above any stroke cost and durability to the tool's maximum; Shape
            // calls this before the stroke and on every frame while the job runs.
            Traverse.Create(p).Field("m_stamina").SetValue(100000f);
            if (_tool != null) _tool.m_durability = _tool.GetMaxDurability();
        }

        private static object Job()
        {
            // Reads TerrainAreaPatches' private static _job; Shape treats null as no area job
            // running.
            return Traverse.Create(typeof(TerrainAreaPatches)).Field("_job").GetValue();
        }

        /// <summary>The world's own ground height at a point, what the game's level target reads.</summary>
        private static float Ground(Vector3 at)
        {
            // Used for every before and after height, so the comparisons all read the same source.
            return ZoneSystem.instance.GetGroundHeight(at);
        }

        private static IEnumerator Shape(TestPilot.Check c, string kind, int wide, int deep)
        {
            Player p = PilotKit.Me;
            Piece piece = Pick(kind);
            // Only the paint case looks for a second tool.
            if (piece == null && kind == "paint")
            {
                // With no paint only piece on the hoe, the cultivator's is used.
                ItemDrop.ItemData other = PilotKit.Give("Cultivator", 1, 1);
                piece = other != null ? Pick(kind, other) : null;
                if (piece != null)
                {
                    p.EquipItem(other);
                    _tool = other;
                    yield return new WaitForSeconds(0.5f);
                }
                c.Put("tool", piece != null ? "Cultivator" : "none");
            }
            // A missing piece marks the case skipped rather than failed.
            if (piece == null)
            {
                c.Skip("the hoe has no " + kind + " piece on this game build");
                yield break;
            }
            TerrainOp op = piece.GetComponent<TerrainOp>();
            c.Put("piece", piece.name + " " + Describe(op));
            // Learning the piece first lets SetSelectedPiece choose it.
            Learn(p, piece);

            PilotTerrainArea1125.Size(wide, deep);
            // Records what AreaSize reports after Size, which can differ from the size asked for.
            c.Put("asked", wide + " by " + deep + ", game gives " + AreaSize.Width(AreaSize.Kind.Terrain)
                + " by " + AreaSize.Length(AreaSize.Kind.Terrain));
            // Each case starts from reset ground so the earlier strokes do not carry over.
            c.Put("ground_reset", PilotKit.ResetGround(_site, _reach + 25f));
            yield return PilotKit.GroundRebuilt();
            p.TeleportTo(new Vector3(_site.x, Ground(_site) + 0.3f, _site.z), p.transform.rotation, false);
            yield return new WaitForSeconds(1f);

            // A level piece that does not level outright levels by smoothing, on lower bumps.
            bool levels = kind == "level" && !op.m_settings.m_level;
            c.Put("levels_by", kind != "level" ? "n/a" : levels ? "smoothing, the new game's Level ground" : "levelling");

            // Bumps of 0.4 m for the smoothing level, 0.8 m otherwise, over 36 m around the site,
            // and the rebuild is awaited before measuring.
            c.Put("bumps", PilotKit.BumpGround(_site, _reach - 4f, levels ? 0.4f : Bumps));
            yield return PilotKit.GroundRebuilt();
            c.Put("bump_most_delta", PilotKit.F(PilotKit.MostLevelDelta(_site, _reach - 4f)));
            // Lifted back onto the bumped ground, 0.5 m up.
            p.TeleportTo(new Vector3(_site.x, Ground(_site) + 0.5f, _site.z), p.transform.rotation, false);
            yield return new WaitForSeconds(1.5f);

            if (!c.Expect(p.SetSelectedPiece(piece), "the " + piece.name + " could not be picked on the hoe"))
                yield break;
            // Looks ahead at one pitch after another until the ghost is valid.
            float[] tries = { 30f, 35f, 25f, 40f, 20f, 45f, 15f, 50f };
            List<string> wasTried = new List<string>();
            foreach (float tryPitch in tries)
            {
                // The aim is reset before each pitch so only the pitch changes between tries.
                PilotKit.Aim(Vector3.forward);
                Traverse.Create(p).Field("m_lookPitch").SetValue(tryPitch);
                for (int i = 0; i < 20 && !GhostValid(p); i++)
                    yield return null;
                wasTried.Add(tryPitch + ":" + Status(p));
                if (GhostValid(p)) break;
            }
            c.Put("tried", string.Join(" ", wasTried.ToArray()));
            if (!c.Expect(GhostValid(p), "the " + piece.name + " ghost never went valid"))
                yield break;
            yield return PilotDev5.Shot("terrainarea_" + kind + "_" + wide + "_before", c);

            Keep(p);
            // The ground around the site before the stroke, to tell later what moved outside the area.
            Dictionary<Vector3, float> outside = new Dictionary<Vector3, float>();
            // A 35 by 35 grid at 2 m spacing, from -34 to 34 m, keyed by position with its height
            // before the stroke.
            for (float x = -_reach + 6f; x <= _reach - 6f; x += 2f)
            {
                for (float z = -_reach + 6f; z <= _reach - 6f; z += 2f)
                {
                    Vector3 at = _site + new Vector3(x, 0f, z);
                    outside[at] = Ground(at);
                }
            }
            int frameStarted = Time.frameCount;
            // The area job is read in the same frame the centre stroke starts it.
            bool centrePlaced = p.TryPlacePiece(piece);
            // Reading the job in this frame keeps a reference to the object even after _job is
            // cleared.
            object startedJob = Job();
            c.Put("centre_placed", centrePlaced);
            // Both the placement and a started job are needed to go on.
            if (!c.Expect(centrePlaced && startedJob != null, "the centre stroke did not start an area job"))
                yield break;

            Traverse job = Traverse.Create(startedJob);
            // The job's layout is read once; the later Worked, Stopped and Skipped reads use the
            // same object after it finished.
            Vector3 origin = job.Field("Origin").GetValue<Vector3>();
            Vector3 along = job.Field("Along").GetValue<Vector3>();
            Vector3 across = job.Field("Across").GetValue<Vector3>();
            int length = job.Field("Length").GetValue<int>();
            int width = job.Field("Width").GetValue<int>();
            int total = job.Field("Total").GetValue<int>();
            c.Put("area", width + " by " + length + " spots, " + total
                + " in all, step " + PilotKit.F(along.magnitude) + " m");
            c.Put("origin", origin.ToString("F2"));
            Spots.Clear();
            // Spot i lies (i % length - midA) steps along and (i / length - midC) steps across
            // from the origin; with length 3, i = 4 gives 1 - midA along and 1 - midC across.
            int midA = AreaSize.Centre(length), midC = AreaSize.Centre(width);
            for (int i = 0; i < total; i++)
                Spots.Add(origin + along * (i % length - midA) + across * (i / length - midC));
            // Spots in a no build location or another's ward are left out of the checks.
            int fenced = Spots.RemoveAll(spot => Location.IsInsideNoBuildLocation(spot)
                || !PrivateArea.CheckAccess(spot, 0f, false, false));
            c.Put("spots_in_no_build_or_ward", fenced);
            // Heights are taken in Spots order so before[i] and after[i] match the same spot.
            List<float> before = Spots.Select(PilotTerrainArea1125.Ground).ToList();

            float t = 0f;
            int framesToFinish = 0;
            // Polls once a frame until the job clears or 60 s of frame time have passed, keeping
            // stamina and durability up each frame.
            while (Job() != null && t < 60f)
            {
                Keep(p);
                t += Time.deltaTime;
                framesToFinish++;
                yield return null;
            }
            c.Put("frames_to_finish", framesToFinish);
            // Final counters of the finished job, read through the reference kept at the start.
            int worked = job.Field("Worked").GetValue<int>();
            string stopped = job.Field("Stopped").GetValue<string>();
            Dictionary<string, int> skipped = job.Field("Skipped").GetValue<Dictionary<string, int>>();
            c.Put("worked", worked + " of " + total);
            c.Put("stopped", stopped ?? "no");
            c.Put("skipped", skipped != null && skipped.Count > 0
                ? string.Join(", ", skipped.Select(e => e.Value + " " + e.Key).ToArray()) : "none");
            // Every spot is either worked or counted as skipped.
            int skippedTotal = skipped != null ? skipped.Values.Sum() : 0;
            // Passes only when nothing stopped the job, worked plus skipped equals total, and
            // worked is at least total minus fenced; with total 9, fenced 0, worked 8 and one
            // skip, the sum matches but it still fails.
            c.Expect(stopped == null && worked + skippedTotal == total && !(worked < total - fenced),
                "the area worked " + worked + " of " + total + " spots with " + fenced + " fenced off"
                + (stopped != null ? ", stopped because " + stopped : ""));
            c.Expect(Spots.Count > 0, "every spot of the area was fenced off");
            c.Put("seconds_to_finish", PilotKit.F(t));
            c.Expect(Job() == null, "the area job was still working after 60 s");
            yield return PilotKit.GroundRebuilt();
            yield return new WaitForSeconds(1f);

            // How far the area's strokes reach from its origin.
            float radius = op.m_settings.GetRadius() * HoeSize.Ratio(piece);
            // The farthest spot offset along plus the farthest across plus the radius, a sum
            // rather than a diagonal, so it is never less than the true reach; it is only
            // recorded.
            float areaReach = Mathf.Max(Mathf.Abs(midA), Mathf.Abs(length - 1 - midA)) * along.magnitude
                + Mathf.Max(Mathf.Abs(midC), Mathf.Abs(width - 1 - midC)) * across.magnitude + radius;
            c.Put("area_reach_m", PilotKit.F(areaReach));
            List<float> after = Spots.Select(PilotTerrainArea1125.Ground).ToList();

            // Measured over 38 m around the site, a little wider than the bumps.
            float mostDelta = PilotKit.MostLevelDelta(_site, _reach - 2f);
            c.Put("most_delta_after", PilotKit.F(mostDelta));
            c.Expect(mostDelta < 7.5f, "a ground point sits " + PilotKit.F(mostDelta) + " m from the world's own ground, at the game's 8 m limit");

            // Ground well beyond the strokes' reach must not have moved.
            float outsideChange = 0f;
            int outsidePoints = 0;
            foreach (KeyValuePair<Vector3, float> point in outside)
            {
                // Only points more than 1.5 radii plus 1 m from the footprint count; with a 2 m
                // radius that is beyond 4 m.
                if (DistanceToArea(point.Key, origin, along, across, midA, midC, length, width) > radius * 1.5f + 1f)
                {
                    outsidePoints++;
                    // Keeps the largest absolute height change among those points.
                    outsideChange = Mathf.Max(outsideChange, Mathf.Abs(Ground(point.Key) - point.Value));
                }
            }
            c.Put("outside_points", outsidePoints);
            c.Put("outside_change", PilotKit.F(outsideChange));
            c.Expect(outsideChange < 0.05f, "ground outside the area changed by up to " + PilotKit.F(outsideChange) + " m");

            if (kind == "level")
            {
                // How far each spot ended from the first click's height, and how flat the area came out.
                float worstOff = 0f;
                for (int i = 0; i < Spots.Count; i++)
                    worstOff = Mathf.Max(worstOff, Mathf.Abs(after[i] - origin.y));
                float spreadBefore = before.Max() - before.Min();
                float spreadAfter = after.Max() - after.Min();
                // Smoothing gets 0.4 m of tolerance and outright levelling 0.3 m.
                float held = levels ? 0.4f : 0.3f;
                c.Put("level_target", PilotKit.F(origin.y));
                c.Put("level_worst_off", PilotKit.F(worstOff));
                c.Put("level_spread_before", PilotKit.F(spreadBefore));
                c.Put("level_spread_after", PilotKit.F(spreadAfter));
                c.Put("level_spots", string.Join(" ", after.Select(h => PilotKit.F(h - origin.y)).ToArray()));
                if (levels)
                {
                    // Levelling by smoothing: no spot may end further off than before, and each
                    // spot off the target must have moved at least a smoothing stroke's worth.
                    int capped = 0, worse = 0, notEased = 0;
                    for (int i = 0; i < Spots.Count; i++)
                    {
                        float beforeOff = Mathf.Abs(before[i] - origin.y);
                        float afterOff = Mathf.Abs(after[i] - origin.y);
                        // capped is only recorded, not checked.
                        if (afterOff >= held) capped++;
                        // A spot may end up to 0.05 m further off than before without counting as
                        // worse.
                        if (afterOff > beforeOff + 0.05f) worse++;
                        // A spot must end within the larger of held and its old offset minus 0.6
                        // m: 1.5 m off before must end within 0.9 m, and 0.7 m off before within
                        // 0.4 m.
                        if (afterOff > Mathf.Max(held, beforeOff - 0.6f)) notEased++;
                    }
                    c.Put("level_spots_before", string.Join(" ", before.Select(h => PilotKit.F(h - origin.y)).ToArray()));
                    c.Put("level_spots_held_by_the_game_smoothing_cap", capped);
                    c.Expect(worse == 0, worse + " spot(s) ended further from the first click's height than before");
                    c.Expect(notEased == 0, notEased + " spot(s) off the first click's height moved less than the "
                        + "game's smoothing stroke can move them");
                }
                else
                {
                    c.Expect(worstOff < held, "a levelled spot ended " + PilotKit.F(worstOff) + " m off the height of the first click");
                }
                // Smoothing needs the spread to drop by 1.6 m or fall under 0.4 m; outright
                // levelling needs it under half its old value or 0.3 m, so a 3 m spread must fall
                // below 1.5 m.
                c.Expect(spreadAfter < Mathf.Max(levels ? spreadBefore - 1.6f : 0.5f * spreadBefore, held),
                    "the area did not come out flatter, spots spread " + PilotKit.F(spreadBefore) + " m before and " + PilotKit.F(spreadAfter) + " m after");
            }
            else if (kind == "raise")
            {
                // Every spot risen, by no more than a few strokes and about evenly.
                List<float> risen = new List<float>();
                // Each spot's rise is its own after height minus its own before height.
                for (int i = 0; i < Spots.Count; i++) risen.Add(after[i] - before[i]);
                float delta = op.m_settings.m_raiseDelta;
                c.Put("raise_delta", PilotKit.F(delta));
                c.Put("rise_least", PilotKit.F(risen.Min()));
                c.Put("rise_most", PilotKit.F(risen.Max()));
                c.Put("rise_spots", string.Join(" ", risen.Select(r => PilotKit.F(r)).ToArray()));
                // With a 1 m raise delta each spot must rise more than 0.3 m.
                c.Expect(risen.Min() > 0.3f * delta, "a spot rose only " + PilotKit.F(risen.Min()) + " m for a stroke of " + PilotKit.F(delta) + " m");
                // With a 1 m delta no spot may rise 3.3 m or more.
                c.Expect(risen.Max() < 3f * delta + 0.3f, "a spot rose " + PilotKit.F(risen.Max()) + " m for a stroke of " + PilotKit.F(delta) + " m, the strokes piled up");
                // With a 1 m delta the highest and lowest rises must differ by less than 2.3 m.
                c.Expect(risen.Max() - risen.Min() < 2f * delta + 0.3f, "the rise is uneven across the area, from " + PilotKit.F(risen.Min()) + " to " + PilotKit.F(risen.Max()) + " m");
            }
            else
            {
                // A paint only stroke changes no height and does it all in one frame.
                float changed = 0f;
                for (int i = 0; i < Spots.Count; i++)
                    changed = Mathf.Max(changed, Mathf.Abs(after[i] - before[i]));
                c.Put("paint_height_change", PilotKit.F(changed));
                // Up to three frames count as one go.
                c.Expect(framesToFinish <= 3, "the paint only stroke took " + framesToFinish + " frames, not one go");
                c.Expect(changed < 0.05f, "the paint only stroke moved the ground by " + PilotKit.F(changed) + " m");
            }
            if (kind != "paint")
                c.Expect(framesToFinish >= worked - 1, "the shaping area finished in " + framesToFinish + " frames for " + worked + " spots, so spots shared a frame");
            // A lower pitch for the after shot.
            Traverse.Create(p).Field("m_lookPitch").SetValue(15f);
            yield return new WaitForSeconds(1f);
            yield return PilotDev5.Shot("terrainarea_" + kind + "_" + wide + "_after", c);
            c.Put("frame_started", frameStarted);
        }

        /// <summary>
        /// Distance from a point to the nearest end of the area, measured in the area's
        /// own steps: zero inside the footprint, growing as the spot leaves it.
        /// </summary>
        private static float DistanceToArea(Vector3 at, Vector3 origin, Vector3 along, Vector3 across,
            int midAlong, int midAcross, int length, int width)
        {
            // Works in the horizontal plane only and does not add the stroke radius; the caller
            // adds its own margin.
            Vector3 rel = at - origin;
            rel.y = 0f;
            Vector3 a = along; a.y = 0f;
            Vector3 c = across; c.y = 0f;
            // Steps are floored at 0.01 m so the bounds below never collapse to zero from a tiny
            // step.
            float alongStep = Mathf.Max(0.01f, a.magnitude);
            float acrossStep = Mathf.Max(0.01f, c.magnitude);
            // Projects the point onto the area's unit along and across directions.
            float ga = Vector3.Dot(rel, a.normalized);
            float gc = Vector3.Dot(rel, c.normalized);
            // Bounds run between the first and last spot centres: length 3, midAlong 1 and a 2 m
            // step give -2 to 2 m.
            float loAlong = -midAlong * alongStep;
            float hiAlong = (length - 1 - midAlong) * alongStep;
            float loAcross = -midAcross * acrossStep;
            float hiAcross = (width - 1 - midAcross) * acrossStep;
            // Distance past a bound, zero inside; a projection of 5 m against that 2 m upper bound
            // gives 3 m.
            float beyondAlong = Mathf.Max(0f, Mathf.Max(loAlong - ga, ga - hiAlong));
            float beyondAcross = Mathf.Max(0f, Mathf.Max(loAcross - gc, gc - hiAcross));
            // The two overshoots combine as a straight line distance from the footprint's edge or
            // corner.
            return Mathf.Sqrt(beyondAlong * beyondAlong + beyondAcross * beyondAcross);
        }
    }
}
