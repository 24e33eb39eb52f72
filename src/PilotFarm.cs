/*
 * Runs three in-game test suites: planting square grids of crops on tilled ground, crops
 * replanting themselves after harvest, and the damage a companion's finewood bow does next to a
 * player's. Register files each suite coroutine with TestPilot; each suite then runs named checks
 * through t.Run. The farming suites share one path: Find picks a flat field, Prepare teleports
 * there, clears it and tills it, and then each planting or picking run clears what the last run
 * left. The bow suite patches Projectile.Setup once so that Fired records damage for the companion
 * held in _shooter. Config values are set through PilotKit.Cfg, and the planting and bow suites
 * put most of them back when they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Production.
    //
    // farmgrid      Tills a plains and a meadows field with the cultivator's own terrain op and plants 3x3
    //               and 5x5 squares of flax, barley and carrot with the restriction on, and flax with it
    //               off. Every spot of the square is checked before the centre plant goes in the way a
    //               click does, and every planted one has to be able to grow.
    //
    // farmreplant   Replanting after harvest on. A picked flax, barley or carrot comes back by itself with
    //               its seed in the bag, flax and barley also with nothing in the bag, and never a carrot
    //               without its seed.
    //
    // compbows      A player's finewood bow roll at Bows 10, 50 and 100 against what a level 1, 5 and 10
    //               companion shoots, with Companion bows follow skill off and on, and once more with the
    //               companion scaled to the owner's skill at Bows 10.
    internal static class PilotFarm
    {
        /// <summary>
        /// Suite key under which Register files Grid; it is also the suite name passed to every
        /// t.Run of the grid checks.
        /// </summary>
        private const string S = "farmgrid";
        private const string R = "farmreplant";
        private const string B = "compbows";

        /// <summary>
        /// Files each suite coroutine in TestPilot.Suites under its key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Grid;
            TestPilot.Suites[R] = Replant;
            TestPilot.Suites[B] = Bows;
        }

        /// <summary>
        /// Formats with at most three decimals in invariant culture, so the log always uses a dot:
        /// 2.5f gives "2.5", 1.23456f gives "1.235", 3f gives "3".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // ---------- ground ----------

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Field refs reach Player's private fields by name. Ghost and Status let Aim and PlantOnce
        /// test the placement ghost, Table is the piece table of the wielded tool, and LookPitch is
        /// assigned to tilt the view.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, PieceTable> Table = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
        private static readonly AccessTools.FieldRef<Player, float> LookPitch = AccessTools.FieldRefAccess<Player, float>("m_lookPitch");

        private static readonly List<GameObject> Made = new List<GameObject>();

        /// <summary>
        /// Searches rings around the world origin, radius 150 up to under 6000 in steps of 75, for
        /// the first point that is in the biome, is 33 or higher, and has eight neighbours 12 m
        /// away within 1.2 of its height and in the same biome. Returns false with at left at zero
        /// when WorldGenerator is missing or nothing matches, and callers test for that zero.
        /// </summary>
        private static bool Find(Heightmap.Biome biome, out Vector3 at)
        {
            at = Vector3.zero;
            var wg = WorldGenerator.instance;
            if (wg == null) return false;
            for (float r = 150f; r < 6000f; r += 75f)
            {
                // The direction count grows with the radius: at r 150, FloorToInt(3.75) is 3, so
                // the minimum of 8 is used; at r 600 it is 15.
                int dirs = Mathf.Max(8, Mathf.FloorToInt(r / 40f));
                for (int d = 0; d < dirs; d++)
                {
                    float a = d * Mathf.PI * 2f / dirs;
                    float wx = Mathf.Cos(a) * r, wz = Mathf.Sin(a) * r;
                    if (wg.GetBiome(wx, wz) != biome) continue;
                    float y = wg.GetHeight(wx, wz);
                    if (y < 33f) continue;
                    // A field wants flat ground all round, inside the same biome.
                    bool flat = true, inside = true;
                    // Samples at 45 degree steps and stops at the first neighbour that is too
                    // high, too low or in another biome.
                    for (int k = 0; k < 8 && flat && inside; k++)
                    {
                        float b = k * Mathf.PI / 4f;
                        float fx = wx + Mathf.Cos(b) * 12f, fz = wz + Mathf.Sin(b) * 12f;
                        flat = Mathf.Abs(wg.GetHeight(fx, fz) - y) < 1.2f;
                        inside = wg.GetBiome(fx, fz) == biome;
                    }
                    if (!flat || !inside) continue;
                    at = new Vector3(wx, y, wz);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Teleports the local player one metre above the point and waits for the teleport to end
        /// and the zone to load, for at most 90 s of frame time. After a pause it logs the wait and
        /// clears 60 m around wherever the player ended up.
        /// </summary>
        private static IEnumerator GoTo(Vector3 at, TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var to = at + Vector3.up * 1f;
            p.TeleportTo(to, Quaternion.identity, true);
            // The teleport and the zone have to land before anything is built where the ground is.
            yield return new WaitForSeconds(1f);
            float waited = 0f;
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(to)) && waited < 90f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(4f);
            // The one and four second pauses are not included; a value near 90 means the loop gave
            // up rather than the zone loading.
            c.Put("teleport_wait", F(waited));
            PilotDev5.ClearAround(p.transform.position, 60f, p);
        }

        // Everything loose or placed near the field, players and other characters left out.
        private static void Clear(Vector3 centre, float radius)
        {
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "item");
            // Only networked objects go. A collider with no valid ZNetView above it stays, and so
            // does one whose view object carries a Player or Character component.
            foreach (var h in Physics.OverlapSphere(centre, radius, mask))
            {
                if (h == null) continue;
                var zn = h.GetComponentInParent<ZNetView>();
                if (zn != null && zn.IsValid() && zn.GetComponent<Player>() == null && zn.GetComponent<Character>() == null)
                    PilotKit.Remove(zn.gameObject);
            }
        }


        // The cultivator's op: from the ObjectDB first, then the Cultivator's own piece table, then the
        // prefab in the ZNetScene.
        private static TerrainOp CultivateOp(out string from)
        {
            // from names the source that answered. It stays "none" when all three fail and null is
            // returned, and Till logs it as till_op.
            from = "none";
            if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp("cultivate_v2", out var inObjectDB) && inObjectDB != null
                && inObjectDB.m_settings != null)
            { from = "objectdb"; return inObjectDB; }
            var tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            var docked = tool != null && tool.GetComponent<ItemDrop>() is ItemDrop it
                         ? it.m_itemData?.m_shared?.m_buildPieces : null;
            // Only an op that paints Cultivate and does not raise ground is taken, so other
            // terrain pieces on the same table are passed over.
            if (docked != null && docked.m_pieces != null)
                foreach (var go in docked.m_pieces)
                {
                    var op = go != null ? go.GetComponent<TerrainOp>() : null;
                    if (op != null && op.m_settings != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate
                        && !op.m_settings.m_raise)
                    { from = "cultivator table " + go.name; return op; }
                }
            var prefab = PilotKit.Prefab("cultivate_v2");
            var znop = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
            if (znop != null && znop.m_settings != null) { from = "znetscene"; return znop; }
            return null;
        }

        // The centre and every corner of the grid need a loaded zone and a heightmap before any op is
        // given the patch.
        private static bool GroundLoaded(Vector3 centre, float half)
        {
            // half is the offset from the centre to the corners on both axes, so Prepare's half of
            // 9 covers an 18 m square. The first point with no loaded zone or no heightmap returns
            // false.
            foreach (var c in new[] { centre, centre + new Vector3(half, 0f, half), centre + new Vector3(-half, 0f, half),
                centre + new Vector3(half, 0f, -half), centre + new Vector3(-half, 0f, -half) })
                if (!ZoneSystem.instance.IsZoneLoaded(c) || Heightmap.FindHeightmap(c) == null) return false;
            return true;
        }

        /// <summary>
        /// Walks a grid of one metre steps from -half to half, so half 9 gives 19 by 19, 361 spots.
        /// Each spot is set on the ground and every heightmap within the op's radius gets its
        /// terrain compiler. Owned compilers get DoOperation at once, and till_direct counts one
        /// per compiler, so a spot on a seam between heightmaps adds more than one. If DoOperation
        /// was not found, every compiler takes the prefab path.
        /// </summary>
        private static void Till(TestPilot.Check c, Vector3 centre, float half)
        {
            // The cultivator's own operation on every spot of the grid. DoOperation is not public, so it
            // is reached by name.
            var op = CultivateOp(out var opFrom);
            c.Put("till_op", opFrom);
            // With no op the till is skipped and only a reason is logged; Prepare's later check
            // then reports an untilled field.
            if (op == null) { c.Put("till_why", "no cultivate terrain op in ObjectDB, the cultivator table or ZNetScene"); return; }
            var prefab = op.gameObject;
            int done = 0, remote = 0, bad = 0;
            // A set, so a compiler shared by many spots counts once in till_terrain_comps.
            var comps = new HashSet<TerrainComp>();
            var maps = new List<Heightmap>();
            // The spots run one metre apart.
            for (float x = -half; x <= half; x += 1f)
                for (float z = -half; z <= half; z += 1f)
                {
                    var at = centre + new Vector3(x, 0f, z);
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    // Emptied for each spot, so heightmaps found for the previous spot are not
                    // worked on again here.
                    maps.Clear();
                    Heightmap.FindHeightmap(at, op.GetRadius(), maps);
                    if (maps.Count == 0) { bad++; continue; }
                    // apply turns true when any compiler at the spot is not owned. The prefab is
                    // then placed once for the spot, even where other compilers were already done
                    // directly.
                    var apply = false;
                    foreach (var hm in maps)
                    {
                        var cmp = hm != null ? hm.GetAndCreateTerrainCompiler() : null;
                        if (cmp == null) continue;
                        comps.Add(cmp);
                        // Applied directly where this machine owns the compiler.
                        if (cmp.IsOwner() && DoOperation != null) { DoOperation(cmp, at, Vector3.zero, op.m_settings); done++; }
                        else apply = true;
                    }
                    // Elsewhere the op prefab is placed, so it reaches whoever owns the cell.
                    if (apply) { UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity); remote++; }
                }
            c.Put("till_direct", done); c.Put("till_remote", remote); c.Put("till_no_heightmap", bad);
            c.Put("till_terrain_comps", comps.Count);
            c.Put("till_ops_disabled", TerrainOp.m_forceDisableTerrainOps);
        }

        // The cultivated spots of the square, with the number of spots in it as well.
        private static int Tilled(Vector3 centre, float half, out int total)
        {
            // Uses the same grid as Till: half 3 gives 7 by 7, a total of 49. A spot with no
            // heightmap counts toward total but never as cultivated, so the result then falls
            // short of total.
            total = 0;
            int cult = 0;
            for (float x = -half; x <= half; x += 1f)
                for (float z = -half; z <= half; z += 1f)
                {
                    var at = centre + new Vector3(x, 0f, z);
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    var hm = Heightmap.FindHeightmap(at);
                    total++;
                    if (hm != null && hm.IsCultivated(at)) cult++;
                }
            return cult;
        }

        /// <summary>
        /// Gives and equips a cultivator, selects the sapling in its piece table and builds the
        /// ghost. On any missing piece it fails the check and returns false, and PlantOnce ends its
        /// run on that.
        /// </summary>
        private static bool Select(Player p, string sapling, TestPilot.Check c)
        {
            var cult = PilotKit.Give("Cultivator", 1, 1);
            if (cult == null) { c.Fail("no cultivator"); return false; }
            p.EquipItem(cult);
            var table = Table(p);
            var piece = PilotKit.Prefab(sapling) is GameObject go ? go.GetComponent<Piece>() : null;
            if (table == null || piece == null) { c.Fail("no cultivator table or no " + sapling); return false; }
            // The table's pieces are brought up to date once, the way the game does when the tool is wielded.
            Traverse.Create(p).Method("UpdateAvailablePiecesList").GetValue();
            if (!table.GetPieceIndex(piece, out var index, out var cat)) { c.Fail(sapling + " is not in the cultivator table"); return false; }
            // The category is set before the index from GetPieceIndex is selected, so the
            // selection is made within the sapling's own category.
            table.SetCategory((int)cat);
            p.SetSelectedPiece(index);
            // The ghost is built here rather than on a later update, so Aim has one to test.
            Traverse.Create(p).Method("SetupPlacementGhost").GetValue();
            return true;
        }

        // The planting area is set for each square rather than left to the menu.
        private static void Area(int length, int width)
        {
            // Touches the planting kind, then overwrites slot 2 of AreaSize's private Wide and
            // Long arrays by reflection. Grid puts 1 by 1 back when it ends.
            AreaSize.Width(AreaSize.Kind.Planting);
            Traverse.Create(typeof(AreaSize)).Field("Wide").GetValue<int[]>()[2] = width;
            Traverse.Create(typeof(AreaSize)).Field("Long").GetValue<int[]>()[2] = length;
        }

        /// <summary>
        /// Counts distinct networked plants of the named prefab within the radius, on every layer
        /// and triggers included. Seen stops a plant with several colliders from counting twice,
        /// and it is emptied before returning so the next caller starts with an empty set.
        /// </summary>
        private static int Count(Vector3 at, float radius, string prefab)
        {
            int n = 0;
            foreach (var h in Physics.OverlapSphere(at, radius, -1, QueryTriggerInteraction.Collide))
            {
                var plant = h != null ? h.GetComponentInParent<Plant>() : null;
                if (plant != null && plant.GetComponent<ZNetView>() != null
                    && Utils.GetPrefabName(plant.gameObject) == prefab && !Seen.Contains(plant))
                { Seen.Add(plant); n++; }
            }
            Seen.Clear();
            return n;
        }

        /// <summary>
        /// Removes every plant and every networked pickable within the radius, so each planting or
        /// picking run starts on bare ground. Plants go through a local set so each one is removed
        /// once.
        /// </summary>
        private static void Uproot(Vector3 at, float radius)
        {
            var seen = new HashSet<Plant>();
            foreach (var h in Physics.OverlapSphere(at, radius, -1, QueryTriggerInteraction.Collide))
            {
                var plant = h != null ? h.GetComponentInParent<Plant>() : null;
                if (plant != null && seen.Add(plant)) PilotKit.Remove(plant.gameObject);
                var pick = h != null ? h.GetComponentInParent<Pickable>() : null;
                if (pick != null && pick.GetComponent<ZNetView>() != null) PilotKit.Remove(pick.gameObject);
            }
        }

        // The prefab values the spacing is read from, put in the log.
        private static void Describe(TestPilot.Check c, string sapling)
        {
            // Logs the grow radii, the biome fields, Planting.Spacing's result and every collider
            // of the sapling prefab, inactive children included. It needs the prefab to exist with
            // Plant and Piece on its root.
            var p = PilotKit.Prefab(sapling);
            var plant = p.GetComponent<Plant>();
            var piece = p.GetComponent<Piece>();
            c.Put(sapling + "_grow_radius", F(plant.m_growRadius));
            c.Put(sapling + "_vines", F(plant.m_growRadiusVines));
            c.Put(sapling + "_biome", plant.m_biome);
            c.Put(sapling + "_only_in", piece.m_onlyInBiome);
            c.Put(sapling + "_spacing", F(Planting.Spacing(plant)));
            var cols = p.GetComponentsInChildren<Collider>(true);
            var parts = new List<string>();
            foreach (var co in cols)
            {
                // Sizes are local: a sphere's diameter on every axis; a capsule's diameter, height
                // and diameter; zero for any other collider type. The lossy scale is logged beside
                // them to relate them to world size.
                var size = co is BoxCollider b ? b.size
                    : co is SphereCollider s ? Vector3.one * s.radius * 2f
                    : co is CapsuleCollider k ? new Vector3(k.radius * 2f, k.height, k.radius * 2f)
                    : Vector3.zero;
                parts.Add(co.GetType().Name + " on " + co.gameObject.name + " layer " + LayerMask.LayerToName(
                    co.gameObject.layer) + " trigger " + co.isTrigger + " enabled " + co.enabled
                    + " size " + size.ToString("F2") + " scale " + co.transform.lossyScale.ToString("F2")
                    + " plant here " + (co.GetComponent<Plant>() != null));
            }
            c.Put(sapling + "_colliders", string.Join(" ; ", parts.ToArray()));
        }

        // Lowers the look five degrees at a time until the ghost is valid.
        private static IEnumerator Aim(Player p, TestPilot.Check c)
        {
            // Tries pitch 35, 40 and so on up to 70, eight tries with six frames each so the ghost
            // is updated at the new angle. On success the pitch is logged; otherwise the last
            // status is logged and the caller goes on anyway.
            for (float pitch = 35f; pitch <= 70f; pitch += 5f)
            {
                LookPitch(p) = pitch;
                for (int i = 0; i < 6; i++) yield return null;
                var g = Ghost(p);
                if (g != null && g.activeSelf && Status(p) == Player.PlacementStatus.Valid) { c.Put("pitch", pitch); yield break; }
            }
            c.Put("aim_status", Status(p));
        }

        private static IEnumerator PlantArea(TestPilot t, string sapling, int size, bool restrict, Vector3 field, string tag)
        {
            // Wraps PlantOnce as one named check with a 60 s limit. The name carries sapling,
            // size, restriction and tag, for example "sapling_flax 3x3 restriction on plains".
            yield return t.Run(S, sapling + " " + size + "x" + size + " restriction "
                + (restrict ? "on" : "off") + " " + tag, delegate (TestPilot.Check c)
                { return PlantOnce(c, sapling, size, restrict, field, tag); }, 60f);
        }

        private static IEnumerator PlantOnce(TestPilot.Check c, string sapling, int size, bool restrict, Vector3 field, string tag)
        {
            var p = PilotKit.Me;
            // Restriction and guide are set for each run, so the unrestricted flax run after the
            // restricted ones is in effect.
            PlantingGuide.Restrict.Value = restrict;
            PlantingGuide.Show.Value = true;
            Area(size, size);
            // Removes what the previous run planted within 14 m of the field.
            Uproot(field, 14f);

            yield return new WaitForSeconds(0.5f);
            // Three metres south of the square, looking north at it, empty ground under the feet.
            var facing = field - Vector3.forward * 3f;
            facing.y = ZoneSystem.instance.GetGroundHeight(facing) + 0.1f;
            p.transform.position = facing;
            PilotKit.Aim(Vector3.forward);
            if (!Select(p, sapling, c)) yield break;
            yield return Aim(p, c);
            var ghost = Ghost(p);
            // Expect returns its condition, so a missing or hidden ghost records the failure and
            // ends the run.
            if (!c.Expect(ghost != null && ghost.activeSelf, "no placement ghost")) yield break;
            var gp = ghost.GetComponent<Plant>();
            c.Put("ghost_biome", gp.m_biome);
            c.Put("spacing_for", F(PlantingGuide.SpacingFor(ghost, gp)));
            // The layout gives the spot positions and the spacing Planting uses for a size by size
            // square.
            var lay = Planting.LayoutFor(p, ghost, gp, size, size);
            c.Put("layout_spacing", F(lay.Spacing));

            // Every spot over its own ground, checked with the real plant before one of them is built.
            var fit = PilotKit.Prefab(sapling).GetComponent<Piece>();
            var fitPlant = fit.GetComponent<Plant>();
            int empty = 0;
            var reasons = new List<string>();
            // WhyNot takes pos by ref. A null result counts the spot as accepted; any other result
            // is a reason, and the reasons are logged without repeats. These spots are only
            // logged, not expected.
            for (int spot = 0; spot < lay.Total; spot++)
            {
                var pos = lay.Spot(spot);
                pos.y = Planting.Ground(pos, pos.y);
                var why = Planting.WhyNot(fit, fitPlant, ref pos);
                if (why == null) empty++; else reasons.Add(why);
            }
            c.Put("empty_field_spots_ok", empty + "/" + lay.Total);
            c.Put("empty_field_refusals", string.Join(", ", reasons.Distinct().ToArray()));

            var centre = ghost.transform.position;
            c.Put("centre", centre.ToString("F1"));
            c.Put("biome_here", WorldGenerator.instance.GetBiome(centre));
            // Stamina is filled so that the placement cost does not stop the centre plant; the
            // before and after values show what the square cost.
            p.AddStamina(p.GetMaxStamina());
            c.Put("stamina_before", F(p.GetStamina()) + " of " + F(p.GetMaxStamina()));

            // One placement of the sapling, from wherever the ghost stands. The rest of the square
            // has to follow from it, and Count checks that it did.
            bool placed = p.TryPlacePiece(PilotKit.Prefab(sapling).GetComponent<Piece>());
            c.Put("centre_placed", placed);
            c.Put("stamina_after", F(p.GetStamina()));
            for (int i = 0; i < 5; i++) yield return null;
            yield return new WaitForSeconds(0.5f);

            // The radius is spacing times size. For a 3x3 square centred at the ghost with spacing
            // 1, that is 3 m, past the corner spots at about 1.41 m. n must equal size squared, 9
            // or 25.
            int n = Count(centre, lay.Spacing * size, sapling);
            c.Put("planted", n + "/" + (size * size));
            c.Expect(placed, "the centre plant did not go in");
            c.Expect(n == size * size, "only " + n + " of " + (size * size) + " went in");
            yield return new WaitForSeconds(3f);

            int healthy = 0, bad = 0;
            // Every plant near the centre, whatever its prefab, has its health updated once by
            // reflection with time 0 and must come out Healthy. Any other status is noted with its
            // position.
            foreach (var h in Physics.OverlapSphere(centre, lay.Spacing * size, -1, QueryTriggerInteraction.Collide))
            {
                var plant = h != null ? h.GetComponentInParent<Plant>() : null;
                if (plant == null || Seen.Contains(plant)) continue;
                Seen.Add(plant);
                Traverse.Create(plant).Method("UpdateHealth", new[] { typeof(double) }).GetValue(0.0);
                if (plant.GetStatus() == Plant.Status.Healthy) healthy++;
                else { bad++; c.Note(sapling + " at " + plant.transform.position.ToString("F1") + " is " + plant.GetStatus()); }
            }
            Seen.Clear();
            c.Put("healthy", healthy);
            c.Put("not_healthy", bad);
            c.Expect(bad == 0, bad + " of the planted ones would not grow");
            // The shot name carries the same parts as the check name, for example
            // farm_sapling_flax_3x3_restrict_plains.
            yield return PilotDev5.Shot("farm_" + sapling + "_" + size + "x" + size + "_" + (restrict ? "restrict" : "free") + "_" + tag, c);
        }

        private static IEnumerator Grid(TestPilot t)
        {
            var p = PilotKit.Me;
            // Row width and length are 10 and the room rule is on for the whole suite; Area then
            // sets each square's own size.
            PilotKit.Cfg("5 - Production", "Planting row width", 10);
            PilotKit.Cfg("5 - Production", "Planting row length", 10);
            PilotKit.Cfg("5 - Production", "Crops need room to be planted", true);
            PilotDev5.Day();
            var plains = Vector3.zero;
            var meadows = Vector3.zero;
            // The delegate fills plains and meadows, which it captures from the coroutine, so the
            // code below sees both once this run returns.
            yield return t.Run(S, "find a flat plains and meadows field", delegate (TestPilot.Check c)
            {
                c.Expect(Find(Heightmap.Biome.Plains, out plains), "no flat plains");
                c.Expect(Find(Heightmap.Biome.Meadows, out meadows), "no flat meadows");
                c.Put("plains", plains.ToString("F0"));
                c.Put("meadows", meadows.ToString("F0"));
                Describe(c, "sapling_flax");
                Describe(c, "sapling_barley");
                Describe(c, "sapling_carrot");
                Describe(c, "sapling_turnip");
            });
            // A zero point means Find failed, and without plains none of the later runs happen.
            if (plains == Vector3.zero) yield break;

            yield return t.Run(S, "go to the plains and till", delegate (TestPilot.Check c) { return Prepare(c, plains); }, 120f);
            // The field is 2 m north of the found point, the same offset Prepare tills around.
            var field = plains + Vector3.forward * 2f;
            field.y = ZoneSystem.instance.GetGroundHeight(field);

            // A restricted 3x3 and 5x5 for each of the three crops, then flax once unrestricted:
            // seven runs in the plains.
            foreach (var sapling in new[] { "sapling_flax", "sapling_barley", "sapling_carrot" })
            {
                yield return PlantArea(t, sapling, 3, true, field, "plains");
                yield return PlantArea(t, sapling, 5, true, field, "plains");
            }
            yield return PlantArea(t, "sapling_flax", 3, false, field, "plains");

            if (meadows == Vector3.zero) yield break;
            // Meadows is set as an extra crop biome before the three meadow runs: flax and barley
            // 3x3, then flax 5x5.
            PilotKit.Cfg("5 - Production", "Extra crop biomes", "Meadows");
            yield return t.Run(S, "go to the meadows and till", delegate (TestPilot.Check c) { return Prepare(c, meadows); }, 120f);
            field = meadows + Vector3.forward * 2f;
            field.y = ZoneSystem.instance.GetGroundHeight(field);
            foreach (var sapling in new[] { "sapling_flax", "sapling_barley" })
                yield return PlantArea(t, sapling, 3, true, field, "meadows-extra");
            yield return PlantArea(t, "sapling_flax", 5, true, field, "meadows-extra");
            // Put back, so no later suite plants in an extra biome.
            PilotKit.Cfg("5 - Production", "Extra crop biomes", "");
            Uproot(field, 14f);
            PlantingGuide.Restrict.Value = false;
            Area(1, 1);
            p.UnequipAllItems();
        }

        // Goes to the field, clears it and tills it, up to three times until the inner square is all
        // cultivated.
        private static IEnumerator Prepare(TestPilot.Check c, Vector3 at)
        {
            // Prepare both teleports and tills, so each suite calls it once before any planting or
            // picking.
            yield return GoTo(at, c);
            var field = at + Vector3.forward * 2f;
            Clear(field, 14f);
            yield return new WaitForSeconds(1f);
            // The ground under the whole grid has to be loaded before it is tilled.
            float loading = 0f;
            // Waits up to 30 s of frame time for the 18 m square. A timeout shows as ground_loaded
            // false but does not stop the till.
            while (!GroundLoaded(field, 9f) && loading < 30f)
            {
                loading += Time.deltaTime;
                yield return null;
            }
            c.Put("ground_wait", F(loading));
            c.Put("ground_loaded", GroundLoaded(field, 9f));

            int cult = 0, total = 0;
            int tries = 0;
            // The inner square decides; the wide one is only counted.
            while (tries < 3)
            {
                tries++;
                Till(c, field, 9f);
                yield return new WaitForSeconds(2f);
                // Each try tills the full 19 by 19 but checks only the 7 by 7 inner square. If all
                // three tries fail, cult and total keep the last count.
                cult = Tilled(field, 3f, out total);
                if (cult == total) break;
            }
            c.Put("till_tries", tries);
            c.Put("tilled_inner", cult + "/" + total);
            c.Put("tilled_wide", Tilled(field, 9f, out var widetotal) + "/" + widetotal);
            field.y = ZoneSystem.instance.GetGroundHeight(field);
            var centreMap = Heightmap.FindHeightmap(field);
            c.Put("centre_heightmap", centreMap != null);
            // Passes only if the field centre itself is cultivated and the inner square was fully
            // tilled on the last try.
            c.Expect(centreMap != null && centreMap.IsCultivated(field) && cult == total,
                "the field did not get tilled");
            c.Put("biome", WorldGenerator.instance.GetBiome(field));
        }

        // Replanting is turned on for the suite.
        private static IEnumerator Replant(TestPilot t)
        {
            var p = PilotKit.Me;
            PilotKit.Cfg("5 - Production", "Replant after harvest", true);
            PilotDev5.Day();
            var plains = Vector3.zero;
            yield return t.Run(R, "find plains", delegate (TestPilot.Check c) { c.Expect(Find(Heightmap.Biome.Plains, out plains), "no flat plains"); });
            // Zero means Find failed, and then no picking runs happen.
            if (plains == Vector3.zero) yield break;
            yield return t.Run(R, "go to the plains and till", delegate (TestPilot.Check c) { return Prepare(c, plains); }, 120f);
            var field = plains + Vector3.forward * 2f;
            field.y = ZoneSystem.instance.GetGroundHeight(field);
            p.UnequipAllItems();

            // The grown crop, its sapling and the item it is replanted with.
            foreach (var crop in new[] { new[] { "Pickable_Flax", "sapling_flax", "Flax" },
                                         new[] { "Pickable_Barley", "sapling_barley", "Barley" },
                                         new[] { "Pickable_Carrot", "sapling_carrot", "CarrotSeeds" } })
            {
                yield return t.Run(R, crop[0] + " replants with an empty bag", delegate (TestPilot.Check c)
                { return PickOnce(c, crop, field, false); }, 40f);
                yield return t.Run(R, crop[0] + " replants with its seed in the bag", delegate (TestPilot.Check c)
                { return PickOnce(c, crop, field, true); }, 40f);
            }
            // PickOnce switches NoCost off for each run; here it is switched back on after all
            // six.
            PilotKit.NoCost(true);
            Uproot(field, 6f);
        }

        private static IEnumerator PickOnce(TestPilot.Check c, string[] crop, Vector3 field, bool give)
        {
            var p = PilotKit.Me;
            Uproot(field, 6f);
            // The predicate matches no item.
            PilotKit.ClearBagBut(_ => false);
            PilotKit.NoCost(false);
            // Stands 1.2 m south of the crop, facing north at it.
            var stand = field - Vector3.forward * 1.2f;
            stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.1f;
            p.transform.position = stand;
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(0.5f);

            // Five of the replant item go in only in the seed run. Counting uses the item's shared
            // name, taken from its prefab.
            if (give) PilotKit.Give(crop[2], 5, 1);
            var seedName = ObjectDB.instance.GetItemPrefab(crop[2]).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int before = PilotKit.Bag.CountItems(seedName, -1, true);

            // Spawns the grown crop where the sapling is later looked for.
            var grown = PilotKit.Spawn(crop[0], field, 1);
            yield return new WaitForSeconds(1f);
            var pick = grown != null ? grown.GetComponent<Pickable>() : null;
            if (!c.Expect(pick != null, "no " + crop[0])) yield break;
            c.Put("seeds_before", before);
            // The crop is picked with the player as the one interacting; the replant under test
            // has to follow from that.
            pick.Interact(p, false, false);

            float waited = 0f;
            int saplings = 0;
            // Polls every 0.5 s for up to 6 s and counts only saplings within 0.6 m of where the
            // crop stood. The first one found ends the wait.
            while (waited < 6f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);
                saplings = Count(field, 0.6f, crop[1]);
                if (saplings > 0) break;
            }
            c.Put("replanted_after_s", F(waited));
            c.Put("saplings", saplings);
            c.Put("seeds_after", PilotKit.Bag.CountItems(seedName, -1, true));

            // The seed count once more, two seconds later.
            yield return new WaitForSeconds(2f);
            // Logged only; seeds_after and seeds_after_pickup show the bag two seconds apart.
            c.Put("seeds_after_pickup", PilotKit.Bag.CountItems(seedName, -1, true));
            // carrotSeed is true for every replant item except CarrotSeeds. So flax and barley
            // must give one sapling in both runs, while carrot must give one only when seeds were
            // given and none when the bag was empty.
            bool carrotSeed = crop[2] != "CarrotSeeds";
            if (give || carrotSeed) c.Expect(saplings == 1, crop[0] + " was not planted again");
            else c.Expect(saplings == 0, "a carrot came back with no carrot seeds");
        }

        /// <summary>
        /// Shared by Count and PlantOnce's health loop. Each one empties it when done, so it holds
        /// nothing between calls.
        /// </summary>
        private static readonly HashSet<Plant> Seen = new HashSet<Plant>();

        // ---------- long range companion bows ----------


        private static readonly List<float> Shots = new List<float>();
        /// <summary>
        /// Shots holds the damage of each shot recorded in one Shoot run, and ShotLines keeps the
        /// first 30 of them formatted for the log. Both are cleared before each shooting window.
        /// </summary>
        private static readonly List<string> ShotLines = new List<string>();

        /// <summary>
        /// Harmony prefix on Projectile.Setup; Harmony fills its parameters by name from Setup's
        /// own. Only shots whose owner is the companion in _shooter are recorded, so nothing counts
        /// while _shooter is null. It returns void, so Setup always runs.
        /// </summary>
        private static void Fired(Character owner, HitData hitData, ItemDrop.ItemData ammo)
        {
            if (owner == null || owner != _shooter || hitData == null) return;
            Shots.Add(hitData.m_damage.GetTotalDamage());
            if (ShotLines.Count < 30) ShotLines.Add(F(hitData.m_damage.GetTotalDamage()));
        }

        /// <summary>
        /// Set just before a shooting window and reset right after it.
        /// </summary>
        private static Character _shooter;
        /// <summary>
        /// Non-null once the patch is applied, so running Bows again does not patch a second time.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Looked up by name on TerrainComp through SafeAccess. When it is null, Till places the op
        /// prefab instead.
        /// </summary>
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> DoOperation
            = SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp), "DoOperation");

        private static IEnumerator Bows(TestPilot t)
        {
            var p = PilotKit.Me;
            if (_harmony == null)
            {
                _harmony = new Harmony("cysara.pilot.farm");
                // The patch stays in place after the suite; Fired alone decides what is counted.
                _harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
                    prefix: new HarmonyMethod(typeof(PilotFarm), "Fired"));
            }
            // Companions on, levels up to 10, room for ten of them, combat log on and no barracks
            // needed, for the whole suite.
            PilotKit.Cfg("0 - Features", "Companions", true);
            PilotKit.Cfg("7 - Companions", "Companion levels", true);
            PilotKit.Cfg("7 - Companions", "Companion max level", 10);
            PilotKit.Cfg("7 - Companions", "Companions per player", 10);
            PilotKit.Cfg("7 - Companions", "Companion combat log", true);
            PilotKit.Cfg("7 - Companions", "Companions need a barracks", false);
            PilotDev5.Day();

            var means = new Dictionary<string, float>();

            // Each level's mean is the average of 400 rolls of the player's Bows skill factor
            // times the bow plus arrow damage. The skill level is set directly and restored
            // afterwards. The means are kept as "player10", "player50" and "player100", the keys
            // Shoot reads.
            yield return t.Run(B, "player finewood bow roll at Bows 10 and 100", delegate (TestPilot.Check c)
            {
                float expect = Hit("BowFineWood", "ArrowWood");
                c.Put("bow_plus_arrow_damage", F(expect));
                var sk = Traverse.Create(p.GetSkills()).Method("GetSkill", new[] { typeof(Skills.SkillType) })
                    .GetValue<Skills.Skill>(Skills.SkillType.Bows);
                float keep = sk.m_level;
                foreach (float lvl in new[] { 10f, 50f, 100f })
                {
                    sk.m_level = lvl;
                    float sum = 0f, min = float.MaxValue, max = 0f;
                    for (int i = 0; i < 400; i++)
                    {
                        float d = p.GetRandomSkillFactor(Skills.SkillType.Bows) * expect;
                        sum += d; min = Mathf.Min(min, d); max = Mathf.Max(max, d);
                    }
                    means["player" + lvl] = sum / 400f;
                    c.Put("player_bows_" + lvl, "mean " + F(sum / 400f) + " min " + F(min) + " max " + F(max));
                }
                sk.m_level = keep;
            });

            // Off, then on, the same three levels under each.
            foreach (var mode in new[] { "off", "on" })
            {
                PilotKit.Cfg("7 - Companions", "Companion bows follow skill", mode == "on");
                // foreach gives each iteration its own lvl and mode, so each delegate shoots at
                // the level and mode it was made with.
                foreach (int lvl in new[] { 1, 5, 10 })
                    yield return t.Run(B, "companion level " + lvl + " finewood bow, follow skill " + mode, delegate (TestPilot.Check c)
                    { return Shoot(c, lvl, means, mode); }, 90f);
            }

            // The level 10 companion again with the slider on and the owner at Bows 10.
            PilotKit.Cfg("7 - Companions", "Scale companion to player skill", true);
            // Owner runs the level 10 companion with its owner held at Bows 10.
            yield return t.Run(B, "companion level 10 with Scale companion to player skill at owner Bows 10, follow skill on", delegate (TestPilot.Check c)
            { return Owner(c, means); }, 90f);
            // Both companion switches are put back off after the last run.
            PilotKit.Cfg("7 - Companions", "Scale companion to player skill", false);
            PilotKit.Cfg("7 - Companions", "Companion bows follow skill", false);
        }

        // The owner at Bows 10 while the companion shoots, put back afterwards.
        private static IEnumerator Owner(TestPilot.Check c, Dictionary<string, float> means)
        {
            // Sets the owner's Bows to 10 around one Shoot in mode on-owner, so that run's mean is
            // held to the player's mean at Bows 10. The old level is restored once Shoot returns.
            var p = PilotKit.Me;
            var sk = Traverse.Create(p.GetSkills()).Method("GetSkill", new[] { typeof(Skills.SkillType) })
                .GetValue<Skills.Skill>(Skills.SkillType.Bows);
            float keep = sk.m_level;
            sk.m_level = 10f;
            yield return Shoot(c, 10, means, "on-owner");
            sk.m_level = keep;
        }

        // The bow's and the arrow's damage summed.
        private static float Hit(string bow, string arrow)
        {
            // Makes one bow and one arrow and adds their total damages; the bow suite multiplies
            // this by the player's skill factor for each roll.
            var b = PilotKit.Make(bow, 1);
            var a = PilotKit.Make(arrow, 1);
            return b.GetDamage().GetTotalDamage() + a.GetDamage().GetTotalDamage();
        }

        private static IEnumerator Shoot(TestPilot.Check c, int level, Dictionary<string, float> means, string mode)
        {
            var p = PilotKit.Me;
            PilotDev5.ClearAround(p.transform.position, 60f, p);
            yield return new WaitForSeconds(0.5f);
            // Summons a warrior companion and stops the run if that fails.
            if (!c.Expect(Companion.TrySummon(p, Role.Warrior), "no companion came")) yield break;
            yield return new WaitForSeconds(2f);
            Character mate = null;
            // Takes the companion-group character nearest the player, so an older companion
            // further away is not the one measured.
            foreach (var ch in Character.GetAllCharacters())
                if (ch != null && ch.m_group == "CysaRaCompanion" && (mate == null
                    || Vector3.Distance(ch.transform.position, p.transform.position)
                    < Vector3.Distance(mate.transform.position, p.transform.position)))
                    mate = ch;
            if (!c.Expect(mate != null, "cannot find the companion")) yield break;

            // The level goes on after the spawn, under the key CompanionLevels.Level reads back.
            mate.GetComponent<ZNetView>().GetZDO().Set("MP_CompanionLevel", level);
            // Logs the level as CompanionLevels reads it back, beside the character's own star
            // level.
            c.Put("level", CompanionLevels.Level(mate));
            c.Put("stars", mate.GetLevel());

            // Whatever came with it goes, and a finewood bow and ordinary wood arrows go in instead.
            var box = mate.GetComponent<Container>();
            var body = mate as Humanoid;
            // Melee weapons and shields are unequipped and dropped from the body's inventory. Any
            // weapon or shield in the companion's container goes too, and 100 wood arrows and a
            // finewood bow are added there. With no container nothing is added, and the wait below
            // runs out.
            foreach (var it in body.GetInventory().GetAllItems().ToList())
                if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                { body.UnequipItem(it, false); body.GetInventory().RemoveItem(it); }
            if (box != null)
            {
                foreach (var it in box.GetInventory().GetAllItems().ToList())
                    if (CompanionCombat.IsWeapon(it.m_shared.m_itemType) || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        box.GetInventory().RemoveItem(it);
                var arrows = PilotKit.Make("ArrowWood", 1);
                arrows.m_stack = 100;
                box.GetInventory().AddItem(arrows);
                box.GetInventory().AddItem(PilotKit.Make("BowFineWood", 1));
            }

            // Waits until the bow is in hand.
            float waited = 0f;
            // Checks every 0.5 s for up to 15 s. Without a bow in hand, the companion is removed
            // and the run fails.
            while (waited < 15f && (body.GetCurrentWeapon() == null
                || body.GetCurrentWeapon().m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow))
            { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            c.Put("weapon", body.GetCurrentWeapon() != null ? body.GetCurrentWeapon().m_shared.m_name : "none");
            if (!c.Expect(body.GetCurrentWeapon() != null && body.GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow,
                "the companion never took up the bow")) { PilotKit.Remove(mate.gameObject); yield break; }

            // Fourteen metres ahead of the companion, in the direction the player faces.
            var foe = mate.transform.position + p.transform.forward * 14f;
            foe.y = ZoneSystem.instance.GetGroundHeight(foe);
            var foeGo = PilotKit.Spawn("Troll", foe, 1);
            var dummy = foeGo != null ? foeGo.GetComponent<Character>() : null;
            if (!c.Expect(dummy != null, "no troll")) { PilotKit.Remove(mate.gameObject); yield break; }
            // Held in place, with enough health to outlast the shots.
            dummy.m_walkSpeed = 0f; dummy.m_runSpeed = 0f; dummy.m_speed = 0f; dummy.m_turnSpeed = 0f;
            dummy.SetMaxHealth(1000000f); dummy.SetHealth(1000000f);

            // Counting starts only once _shooter is set. The loop ends at ten shots, at 60 s, or
            // when the troll dies.
            Shots.Clear(); ShotLines.Clear();
            _shooter = mate;
            waited = 0f;
            while (waited < 60f && Shots.Count < 10)
            {
                waited += 0.5f;
                if (dummy.IsDead()) break;
                yield return new WaitForSeconds(0.5f);
            }
            _shooter = null;

            c.Put("shots", Shots.Count);
            c.Put("per_shot", string.Join(" ", ShotLines.ToArray()));
            if (Shots.Count > 0)
            {
                float avg = Shots.Average();
                c.Put("mean", F(avg));
                c.Put("min", F(Shots.Min()));
                c.Put("max", F(Shots.Max()));
                // A missing key leaves p10 or p100 at 0, and the ratio is then logged as 0.
                means.TryGetValue("player10", out var p10); means.TryGetValue("player100", out var p100);
                c.Put("vs_player_bows10", F(p10 > 0 ? avg / p10 : 0f));
                c.Put("vs_player_bows100", F(p100 > 0 ? avg / p100 : 0f));
                if (mode == "on" || mode == "on-owner")
                {
                    // On-owner with the owner at Bows 10; otherwise the scaled number, 100 * level / 10.
                    float want = mode == "on-owner" ? 10f : 100f * level / 10f;
                    if (means.TryGetValue("player" + want, out float pm) && pm > 0f)
                    {
                        c.Put("expect_mean_like_player_at", want);
                        // The mean must be within 25% of the player's: with pm 40, any avg
                        // strictly between 30 and 50 passes.
                        c.Expect(Mathf.Abs(avg / pm - 1f) < 0.25f, "mean " + F(avg) + " is not near a player's " + F(pm)
                            + " at the same skill");
                    }
                    // Allows 5% above the Bows 100 mean: with p100 at 40, any mean up to 42
                    // passes.
                    c.Expect(avg <= p100 * 1.05f, "a companion out shoots a master archer");
                }
            }
            else c.Fail("the companion never shot");

            // The troll is removed as well, so the next level starts its shooting window without
            // it.
            PilotKit.Remove(foeGo);
            // The companion goes straight away, so the next level is not holding this one's damage.
            PilotKit.Remove(mate.gameObject);
            yield return new WaitForSeconds(1f);
        }
    }
}
