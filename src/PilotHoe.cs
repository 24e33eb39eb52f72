/*
 * Runs an in-game test suite that checks the hoe and cultivator sizing, grid, height lock, slope,
 * undo and stand-down behaviour against live terrain. Suite saves the settings in Touched and both
 * tools' size and shape, runs each case through t.Run in order, then writes those values back.
 * Most cases equip the hoe with the level piece through On and Hoe, check Ready, pick a spot with
 * Spot, and sample ground heights with Heights. They then strike by instantiating the level
 * terrain op and compare heights after the stroke and again after undo.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>In-game pilot for hoe and cultivator sizing.</summary>
  internal static class PilotHoe
  {
    /// <summary>
    /// Key under which Register stores the suite, also passed as the suite name to every t.Run.
    /// </summary>
    private const string S = "hoe1125";
    /// <summary>
    /// Prefab name of the level-ground piece; LevelPiece, Ready and Op all match against it.
    /// </summary>
    private const string Level = "mud_road_v2";
    /// <summary>
    /// Section and key pairs the cases change; Suite reads each one before the cases run and writes
    /// back every non-null value afterwards.
    /// </summary>
    private static readonly string[][] Touched =
    {
      new[] { "3 - Building", "Scroll to size the hoe and cultivator" },
      new[] { "3 - Building", "Biggest hoe and cultivator size" },
      new[] { "3 - Building", "Hoe and cultivator grid" },
      new[] { "3 - Building", "Hoe height lock and slope" },
      new[] { "3 - Building", "Hoe undo" },
      new[] { "3 - Building", "Hoe and cultivator work in squares" },
      new[] { "3 - Building", "Hoe radius multiplier" },
    };
    /// <summary>
    /// Per-vertex flags on the terrain compiler; BigLevel reads them to count which cells in the
    /// smoothing band were modified.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
        SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
    /// <summary>
    /// Grid width of the compiler; BigLevel indexes the flags as row * (Width + 1) + column, so
    /// each row holds Width + 1 vertices.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerrainComp, int> Width =
        SafeAccess.FieldRef<TerrainComp, int>("m_width");
    /// <summary>
    /// Placement ghost of the player; Grid takes an active ghost as the sign that the hoe is aimed
    /// at ground.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
        SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

    internal static void Register()
    {
      // Assigning by key replaces any suite already stored under the same name.
      TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
      // Snapshot keyed "section/key"; the restore loop splits at the first slash, so a section
      // name containing '/' would be split in the wrong place.
      var before = new System.Collections.Generic.Dictionary<string, object>();
      foreach (var entry in Touched)
      {
        before[entry[0] + "/" + entry[1]] = PilotKit.CfgGet(entry[0], entry[1]);
      }
      // Tool 0 is the hoe and tool 1 the cultivator; their size and shape are saved separately
      // because the cases change them through HoeSize, not through the settings in Touched.
      var size = HoeSize.SizeOf(0);
      var shape = HoeSize.ShapeOf(0);
      var cultivatorSize = HoeSize.SizeOf(1);
      var cultivatorShape = HoeSize.ShapeOf(1);
      // Both settings are pinned for all cases and, being in Touched, get the player's values back
      // in the restore loop.
      PilotKit.Cfg("3 - Building", "Hoe radius multiplier", 1f);
      PilotKit.Cfg("3 - Building", "Hoe and cultivator work in squares", false);
      // Each yield waits for its case to finish, so the cases run one at a time; the last argument
      // is a limit given per case.
      yield return t.Run(S, "a big round level stroke flattens its whole circle to the locked height and smooths its edge", c => BigLevel(c, false), 120f);
      yield return t.Run(S, "a big square level stroke flattens its whole square, corners too", c => BigLevel(c, true), 120f);
      yield return t.Run(S, "the slope tool levels a smooth ramp between its two points", Slope, 120f);
      yield return t.Run(S, "with our settings off the hoe keeps the game's size and the stroke goes the game's way", HandsOff, 120f);
      yield return t.Run(S, "another mod's radius on the wire and its hoe are left alone", OtherWire, 60f);
      yield return t.Run(S, "each tool keeps its size and shape after a restart", Remembers, 120f);
      yield return t.Run(S, "the grid draws the area while the hoe is out", Grid, 60f);
      yield return t.Run(S, "MyDirtyHoe makes the size, shape, grid, lock, slope and undo sit out", StepsAside, 60f);
      // Lock and slope state is cleared before the saved sizes and shapes are restored.
      HoeCraft.Clear();
      HoeSize.SetSize(0, size);
      HoeSize.SetShape(0, shape);
      HoeSize.SetSize(1, cultivatorSize);
      HoeSize.SetShape(1, cultivatorShape);
      foreach (var entry in before)
      {
        // A null snapshot is skipped, so nothing is written for an entry CfgGet gave no value for.
        if (entry.Value == null)
        {
          continue;
        }
        var slash = entry.Key.IndexOf('/');
        PilotKit.Cfg(entry.Key.Substring(0, slash), entry.Key.Substring(slash + 1), entry.Value);
      }
    }

    private static IEnumerator Hoe(Player p, TestPilot.Check c)
    {
      // Gives and equips a hoe, then waits three frames so place mode is active before a piece is
      // picked.
      var item = PilotKit.Give("Hoe", 1, 1);
      if (item != null)
      {
        p.EquipItem(item, true);
      }
      yield return PilotKit.Frames(3);
      var piece = LevelPiece();
      // If selection fails, the piece is added by name to the known recipes and the available list
      // is rebuilt through reflection; after one frame, selection is tried again.
      if (piece != null && !p.SetSelectedPiece(piece))
      {
        Traverse.Create(p).Field("m_knownRecipes").GetValue<System.Collections.Generic.HashSet<string>>()?.Add(piece.m_name);
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(p, null);
        yield return null;
        p.SetSelectedPiece(piece);
      }
      yield return PilotKit.Frames(3);
      // Records the tool index and the selected piece name for the report.
      c.Put("hoe_tool", HoeSize.Tool(p));
      c.Put("selected", p.GetSelectedPiece() != null ? p.GetSelectedPiece().name : "none");
    }

    private static bool Ready(Player p, TestPilot.Check c)
    {
      var piece = p.GetSelectedPiece();
      // The second Expect runs only if the first passes, because && short-circuits.
      return c.Expect(p.InPlaceMode() && HoeSize.Tool(p) == 0 && piece != null
          && piece.name == Level, "the hoe is not out with Level ground picked")
          && c.Expect(Op() != null, "the Level ground piece has no ground tool");
    }

    // A spot with ground that can take the tool, near the player.
    private static Vector3 Spot(Player p)
    {
      // Forward direction is flattened onto the ground plane; when the player looks almost
      // straight up or down, world forward is used instead.
      var dir = p.transform.forward;
      dir.y = 0f;
      if (dir.sqrMagnitude < 0.01f)
      {
        dir = Vector3.forward;
      }
      dir.Normalize();
      // Horizontal perpendicular to dir: for dir (0,0,1) this gives side (1,0,0).
      var side = new Vector3(dir.z, 0f, -dir.x);
      var fallback = Vector3.zero;
      // Candidates are tried in order: 20 and 32 ahead, 20 ahead and 16 to either side, then 44
      // ahead.
      var spots = new[] { dir * 20f, dir * 32f, dir * 20f + side * 16f, dir * 20f - side * 16f, dir * 44f };
      foreach (var offset in spots)
      {
        var at = p.transform.position + offset;
        // Rounding x and z puts Heights' whole-unit offsets on whole-unit world coordinates.
        at.x = Mathf.Round(at.x);
        at.z = Mathf.Round(at.z);
        at.y = Ground(at);
        // The first candidate becomes the fallback, returned when no candidate is workable; a zero
        // vector marks it as not yet set.
        if (fallback == Vector3.zero)
        {
          fallback = at;
        }
        if (Workable(at))
        {
          return at;
        }
      }
      return fallback;
    }

    // A spot the game can hoe: it has a heightmap, and its terrain compiler,
    // if there is one, is ready.
    private static bool Workable(Vector3 at)
    {
      // No heightmap means the spot cannot be hoed; having no compiler counts as workable, and an
      // existing one must report m_initialized true.
      if (Heightmap.FindHeightmap(at) == null)
      {
        return false;
      }
      var compiler = TerrainComp.FindTerrainCompiler(at);
      return compiler == null
          || Traverse.Create(compiler).Field("m_initialized").GetValue<bool>();
    }

    /// <summary>
    /// Uses the heightmap's world height when it has one at this point, then the zone system's
    /// ground height, and returns the given y when neither exists.
    /// </summary>
    private static float Ground(Vector3 at)
    {
      Heightmap m;
      float h;
      if ((m = Heightmap.FindHeightmap(at)) != null && m.GetWorldHeight(at, out h))
      {
        return h;
      }
      return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
    }

    private static float[] Heights(Vector3 centre, int span)
    {
      // Samples are row-major in a square of side 2 * span + 1 at index (dz + span) * side + (dx +
      // span). For span 3 that gives side 7 and 49 samples, with the centre at 3 * 7 + 3 = 24, the
      // span * side + span used by the cases.
      var side = span * 2 + 1;
      var data = new float[side * side];
      for (var dz = -span; dz <= span; dz++)
      {
        for (var dx = -span; dx <= span; dx++)
        {
          data[(dz + span) * side + (dx + span)] = Ground(
              new Vector3(centre.x + dx, centre.y, centre.z + dz));
        }
      }
      return data;
    }

    private static Piece LevelPiece()
    {
      // Looks in the hoe prefab's own piece table first and returns the first entry named Level.
      var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
      var drop = item != null ? item.GetComponent<ItemDrop>() : null;
      var table = drop != null ? drop.m_itemData?.m_shared?.m_buildPieces : null;
      if (table != null && table.m_pieces != null)
      {
        foreach (var candidate in table.m_pieces)
        {
          if (candidate != null && candidate.name == Level)
          {
            return candidate.GetComponent<Piece>();
          }
        }
      }
      // Not in the hoe's table: look it up as a terrain op, then as a prefab.
      if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(Level, out var op) && op != null)
      {
        return op.GetComponent<Piece>();
      }
      var prefab = PilotKit.Prefab(Level);
      return prefab != null ? prefab.GetComponent<Piece>() : null;
    }

    /// <summary>
    /// Reports "initialized/operations" for the compiler at the spot, or "none", for the check
    /// output only.
    /// </summary>
    private static string CompState(Vector3 at)
    {
      var comp = TerrainComp.FindTerrainCompiler(at);
      if (comp == null)
      {
        return "none";
      }
      var data = Traverse.Create(comp);
      return data.Field("m_initialized").GetValue<bool>() + "/" + data.Field("m_operations").GetValue<int>();
    }

    private static TerrainOp Op()
    {
      var piece = LevelPiece();
      var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
      if (op == null && ObjectDB.instance != null)
      {
        ObjectDB.instance.TryGetTerrainOp(Level, out op);
      }
      // Only an op with settings is returned, so callers that got a non-null op can read
      // m_settings directly.
      return op != null && op.m_settings != null ? op : null;
    }

    // Lands the Level ground piece at a spot, as if the player had struck.
    private static void Strike(Vector3 at)
    {
      var op = Op();
      if (op == null)
      {
        return;
      }
      // The op object is created at the spot with no rotation.
      Object.Instantiate(op.gameObject, at, Quaternion.identity);
    }

    private static void Size(float radius, bool square)
    {
      var op = Op();
      if (op == null)
      {
        return;
      }
      // The base radius is the op's current radius divided by the multiplier TerrainTools.Applied
      // reports, floored at 0.01 to avoid dividing by zero. With base 2 and a radius of 12, a
      // round stroke gets size 6 with shape 1. A square one gets shape 2 and size (12 - 0.01) / 2
      // = 5.995.
      var baseRadius = op.m_settings.GetRadius() / Mathf.Max(0.01f, TerrainTools.Applied(op.m_settings));
      HoeSize.SetShape(0, square ? 2 : 1);
      HoeSize.SetSize(0, square ? (Mathf.Ceil(radius) - 0.01f) / baseRadius : radius / baseRadius);
    }

    private static IEnumerator On(Player p, TestPilot.Check c)
    {
      // Turns on every hoe feature with a largest size of 20, then equips the hoe with the level
      // piece.
      PilotKit.Cfg("3 - Building", "Scroll to size the hoe and cultivator", true);
      PilotKit.Cfg("3 - Building", "Biggest hoe and cultivator size", 20f);
      PilotKit.Cfg("3 - Building", "Hoe and cultivator grid", true);
      PilotKit.Cfg("3 - Building", "Hoe height lock and slope", true);
      PilotKit.Cfg("3 - Building", "Hoe undo", true);
      yield return Hoe(p, c);
    }

    private static IEnumerator BigLevel(TestPilot.Check c, bool square)
    {
      var p = PilotKit.Me;
      yield return On(p, c);
      if (!Ready(p, c))
      {
        yield break;
      }
      var op = Op();
      // Asks for a 12-unit stroke, so levelReach must reach at least 6 for the case to pass.
      Size(12f, square);
      var ratio = HoeSize.Ratio(p.GetSelectedPiece());
      var levelReach = op.m_settings.m_levelRadius * ratio;
      // Without smoothing, the smoothing reach equals the level reach, so no band is tested.
      var smoothReach = op.m_settings.m_smooth ? op.m_settings.m_smoothRadius * ratio : levelReach;
      c.Put("level_reach", PilotKit.F(levelReach));
      c.Put("smooth_reach", PilotKit.F(smoothReach));
      c.Put("game_level_reach", PilotKit.F(op.m_settings.m_levelRadius));
      c.Expect(levelReach >= 6f, "the stroke did not get big");
      var cost = HoeSize.CostScale(p, p.GetSelectedPiece());
      c.Put("cost_scale", PilotKit.F(cost));
      // The cost scale must lie in (1, 5].
      c.Expect(cost > 1f && cost <= 5f, "a big stroke should cost more, at most five times");
      var spot = Spot(p);
      // Sampling reaches two units past the smoothing reach, so untouched ground around the stroke
      // is measured too.
      var span = Mathf.CeilToInt(smoothReach) + 2;
      var was = Heights(spot, span);
      // Locks the stroke to 0.7 above the ground at the spot, so flattening shows up as a change.
      var target = spot.y + 0.7f;
      HoeCraft.SetLock(target);
      // Counters are read before the strike, so their differences show that the stroke was sent,
      // received and recorded for undo.
      var sent = HoeSize.Sent;
      var taken = HoeSize.Taken;
      var strokes = HoeUndo.Count;
      c.Put("lock_on_comp_before", HoeCraft.On() + "/" + HoeCraft.Locked + "/" + CompState(spot));
      Strike(spot);
      // Waits for the terrain change to land before sampling.
      yield return new WaitForSeconds(1.5f);
      c.Put("comp_after", CompState(spot));
      c.Put("sent_taken", (HoeSize.Sent - sent) + "/" + (HoeSize.Taken - taken));
      c.Put("centre_was_now_target", PilotKit.F(was[span * (span * 2 + 1) + span]) + "/" + PilotKit.F(Ground(spot)) + "/" + PilotKit.F(target));
      c.Expect(HoeSize.Sent > sent && HoeSize.Taken > taken, "the sized stroke did not go through CysaRa");
      // A count of exactly 10 also passes, in case the count did not rise by one.
      c.Expect(HoeUndo.Count == strokes + 1 || HoeUndo.Count == 10, "the stroke was not kept for undo");
      var after = Heights(spot, span);
      var side = span * 2 + 1;
      var inside = 0;
      var flat = 0;
      var corners = 0;
      var flatCorners = 0;
      var left = 0;
      var untouched = 0;
      var farSpans = 0;
      var unchanged = 0;
      // Subtracting 0.001 stops a whole-number reach from adding a ring: 6.0 gives 6, while 6.2
      // gives 7.
      var ring = Mathf.CeilToInt(levelReach - 0.001f);
      var comp = TerrainComp.FindTerrainCompiler(spot);
      var hm = Heightmap.FindHeightmap(spot);
      var mod = comp != null && ModifiedHeight != null ? ModifiedHeight(comp) : null;
      for (var dz = -span; dz <= span; dz++)
      {
        for (var dx = -span; dx <= span; dx++)
        {
          var h = after[(dz + span) * side + (dx + span)];
          var dist = Mathf.Sqrt(dx * dx + dz * dz);
          // Cells fall into one of three groups. Inside is a square by the larger axis offset, up
          // to ring, or a circle within levelReach. Far cells are well past the smoothing reach.
          // The rest, for round smoothing strokes only, form the band checked against the modified
          // flags.
          if (square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) <= ring : dist <= levelReach - 0.01f)
          {
            inside++;
            if (Mathf.Abs(h - target) < 0.15f)
            {
              flat++;
            }
            // Corners are square cells more than levelReach + 0.5 from centre, which a round
            // stroke would not reach; with levelReach 6, cell (6,6) at 8.49 counts.
            if (square && dist > levelReach + 0.5f)
            {
              corners++;
              if (Mathf.Abs(h - target) < 0.15f)
              {
                flatCorners++;
              }
            }
          }
          else if (square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) > Mathf.CeilToInt(smoothReach) + 1
              : dist > smoothReach + 1.5f && Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) > ring + 2)
          {
            farSpans++;
            if (Mathf.Abs(h - was[(dz + span) * side + (dx + span)]) < 0.05f)
            {
              unchanged++;
            }
          }
          else if (!square && op.m_settings.m_smooth && dist > levelReach + 0.5f && dist < smoothReach - 0.5f
              && mod != null && hm != null
              && hm.IsPointInside(new Vector3(spot.x + dx, spot.y, spot.z + dz), 0f))
          {
            hm.WorldToVertex(new Vector3(spot.x + dx, spot.y, spot.z + dz), out var cx, out var cz);
            // The vertex index comes from the heightmap and is bounds-checked against the flag
            // array before use.
            var index = cz * (Width(comp) + 1) + cx;
            if (index >= 0 && index < mod.Length)
            {
              left++;
              if (mod[index])
              {
                untouched++;
              }
            }
          }
        }
      }
      c.Put("flat_inside", flat + "/" + inside);
      c.Put("unchanged_outside", unchanged + "/" + farSpans);
      // Needs more than 100 inside cells with at least 95% within 0.15 of the lock height, so a
      // tiny or patchy stroke fails.
      c.Expect(inside > 100 && flat >= inside * 0.95f, "the big stroke did not flatten its whole area to the locked height");
      c.Expect(farSpans == 0 || unchanged >= farSpans * 0.95f, "ground outside the stroke changed");
      if (square)
      {
        c.Put("flat_corners", flatCorners + "/" + corners);
        c.Expect(corners > 0 && flatCorners >= corners * 0.95f, "the square stroke left its corners round");
      }
      else if (op.m_settings.m_smooth)
      {
        c.Put("smoothed_ring", untouched + "/" + left);
        c.Expect(left == 0 || untouched >= left * 0.9f, "the smooth edge did not reach the whole ring");
      }
      // Undo must succeed and at least 97% of the samples must return within 0.05 of their heights
      // before the stroke.
      var undone = HoeUndo.Undo(p, false);
      yield return new WaitForSeconds(1.5f);
      var restored = Heights(spot, span);
      var back = 0;
      for (var i = 0; i < restored.Length; i++)
      {
        if (Mathf.Abs(restored[i] - was[i]) < 0.05f)
        {
          back++;
        }
      }
      c.Put("undo_back", back + "/" + restored.Length);
      c.Expect(undone && back >= restored.Length * 0.97f, "undo did not put the ground back");
      HoeCraft.Clear();
    }

    private static IEnumerator Slope(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return On(p, c);
      if (!Ready(p, c))
      {
        yield break;
      }
      var op = Op();
      // Square stroke of size 6; the ramp ends lie 20 apart along the player's facing, rising from
      // 0.4 to 3.4 above the spot.
      Size(6f, true);
      var levelReach = op.m_settings.m_levelRadius * HoeSize.Ratio(p.GetSelectedPiece());
      var spot = Spot(p);
      var dir = p.transform.forward;
      dir.y = 0f;
      dir.Normalize();
      var from = spot - dir * 10f;
      var to = spot + dir * 10f;
      from.y = spot.y + 0.4f;
      to.y = spot.y + 3.4f;
      HoeCraft.SetSlope(from, to);
      // Sampling spans the op's full scaled radius plus two, so the undo check also covers the
      // edge of the stroke.
      var span = Mathf.CeilToInt(op.m_settings.GetRadius() * HoeSize.Ratio(p.GetSelectedPiece())) + 2;
      var was = Heights(spot, span);
      Strike(spot);
      yield return new WaitForSeconds(1.5f);
      c.Put("centre_was_now_want", PilotKit.F(was[span * (span * 2 + 1) + span]) + "/" + PilotKit.F(Ground(spot)) + "/" + PilotKit.F(HoeCraft.SlopeHeight(from, to, spot)));
      var ring = Mathf.CeilToInt(levelReach - 0.001f);
      var on = 0;
      var total = 0;
      var worst = 0f;
      // Every cell of the square within ring counts; at least 90% must lie within 0.2 of
      // SlopeHeight.
      for (var dz = -ring; dz <= ring; dz++)
      {
        for (var dx = -ring; dx <= ring; dx++)
        {
          var cell = new Vector3(spot.x + dx, spot.y, spot.z + dz);
          var want = HoeCraft.SlopeHeight(from, to, cell);
          var got = Ground(cell);
          total++;
          worst = Mathf.Max(worst, Mathf.Abs(got - want));
          if (Mathf.Abs(got - want) < 0.2f)
          {
            on++;
          }
        }
      }
      c.Put("on_ramp", on + "/" + total);
      c.Put("worst_off", PilotKit.F(worst));
      // Heights ring units behind and ahead must differ by more than 1 for the ramp to count as
      // rising.
      var low = Ground(spot - dir * ring);
      var high = Ground(spot + dir * ring);
      c.Put("low_high", PilotKit.F(low) + "/" + PilotKit.F(high));
      c.Expect(total > 50 && on >= total * 0.9f, "the ground does not follow the slope");
      c.Expect(high - low > 1f, "the slope came out flat");
      // The undo result is not checked here; only the restored heights are compared.
      HoeUndo.Undo(p, false);
      yield return new WaitForSeconds(1.5f);
      var restored = Heights(spot, span);
      var back = 0;
      for (var i = 0; i < restored.Length; i++)
      {
        if (Mathf.Abs(restored[i] - was[i]) < 0.05f)
        {
          back++;
        }
      }
      c.Put("undo_back", back + "/" + restored.Length);
      c.Expect(back >= restored.Length * 0.97f, "undo did not take the slope away");
      HoeCraft.Clear();
    }

    // Sizing, lock and undo off: the hoe keeps the game's size, no stroke goes
    // through us and none is kept for undo.
    private static IEnumerator HandsOff(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return On(p, c);
      // A size of 12 is stored while sizing is on, so turning the setting off must make the hoe
      // ignore a size that exists.
      Size(12f, false);
      PilotKit.Cfg("3 - Building", "Scroll to size the hoe and cultivator", false);
      PilotKit.Cfg("3 - Building", "Hoe height lock and slope", false);
      PilotKit.Cfg("3 - Building", "Hoe undo", false);
      yield return PilotKit.Frames(3);
      if (!Ready(p, c))
      {
        yield break;
      }
      var op = Op();
      var piece = p.GetSelectedPiece();
      c.Put("ratio_cost", PilotKit.F(HoeSize.Ratio(piece)) + "/" + PilotKit.F(HoeSize.CostScale(p, piece)));
      // With sizing off, both ratio and cost scale must be exactly the game's 1.
      c.Expect(Mathf.Approximately(HoeSize.Ratio(piece), 1f)
          && Mathf.Approximately(HoeSize.CostScale(p, piece), 1f), "the size still changes with the setting off");
      var spot = Spot(p);
      var reach = op.m_settings.GetRadius();
      // Six units past the game radius, so cells beyond a stroke of normal size are sampled.
      var span = Mathf.CeilToInt(reach) + 6;
      var was = Heights(spot, span);
      var comp = TerrainComp.FindTerrainCompiler(spot);
      // With undo off, the case takes its own snapshot through Remember, and undoes at the end
      // only if Remember accepted it.
      var kept = comp != null && HoeUndo.Remember(comp, spot, op.m_settings);
      var strokes = HoeUndo.Count;
      var sent = HoeSize.Sent;
      c.Put("comp_before", CompState(spot));
      // Struck 0.5 above the ground, so an effect beyond the normal size would show as a change
      // there.
      Strike(spot + Vector3.up * 0.5f);
      yield return new WaitForSeconds(1.5f);
      c.Put("comp_after", CompState(spot));
      c.Put("centre_was_now", PilotKit.F(was[span * (span * 2 + 1) + span]) + "/" + PilotKit.F(Ground(spot)));
      c.Put("sent", HoeSize.Sent - sent);
      c.Expect(HoeSize.Sent == sent, "CysaRa took over a stroke with its settings off");
      c.Expect(HoeUndo.Count == strokes, "undo kept a stroke with its setting off");
      var now = Heights(spot, span);
      var side = span * 2 + 1;
      var far = 0;
      var still = 0;
      for (var dz = -span; dz <= span; dz++)
      {
        for (var dx = -span; dx <= span; dx++)
        {
          // Far cells must lie beyond reach + 2 as a circle and beyond ceil(reach) + 1 along the
          // larger axis, which keeps the stroke's own edge out of the count.
          if (Mathf.Sqrt(dx * dx + dz * dz) > reach + 2f
              && Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) > Mathf.CeilToInt(reach) + 1)
          {
            far++;
            if (Mathf.Abs(now[(dz + span) * side + (dx + span)] - was[(dz + span) * side + (dx + span)]) < 0.05f)
            {
              still++;
            }
          }
        }
      }
      c.Put("unchanged_beyond_game_size", still + "/" + far);
      c.Expect(far > 0 && still >= far * 0.95f, "the stroke reached past the game's own size with the setting off");
      if (kept)
      {
        HoeUndo.Undo(p, false);
        yield return new WaitForSeconds(1f);
      }
    }

    // A stroke carrying another mod's tag is handed back unread, and a strange
    // piece table does not count as the game's hoe.
    private static IEnumerator OtherWire(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return null;
      var op = Op();
      var comp = TerrainComp.FindTerrainCompiler(p.transform.position);
      if (!c.Expect(op != null && comp != null, "no ground or level tool to test with"))
      {
        yield break;
      }
      // Builds a terrain-op message: position, a flag and the op settings, followed by an extra
      // int tag and a float radius.
      var modded = new ZPackage();
      modded.Write(p.transform.position);
      modded.Write(false);
      op.m_settings.Serialize(modded, op.gameObject);
      modded.Write(1213154628);
      modded.Write(6f);
      modded.SetPos(0);
      var before = HoeSize.Taken;
      // Receive must return true, leave the read position at 0 and not raise Taken, meaning the
      // message was left for others to read.
      var left = HoeSize.Receive(comp, modded);
      c.Put("handed_pos", left + "/" + modded.GetPos());
      c.Expect(left && modded.GetPos() == 0 && HoeSize.Taken == before, "a stroke carrying another mod's radius was read by CysaRa");
      // An empty piece table on a throwaway object must not map to any tool, so ToolOfTable has to
      // return a negative value.
      var stranger = new GameObject("_DirtyHoePieceTable");
      var tool = HoeSize.ToolOfTable(stranger.AddComponent<PieceTable>());
      Object.Destroy(stranger);
      c.Put("other_hoe_tool", tool);
      c.Expect(tool < 0, "another mod's hoe counted as the game's hoe");
    }

    private static IEnumerator Remembers(TestPilot.Check c)
    {
      yield return null;
      HoeSize.SetSize(1, 2.5f);
      HoeSize.SetShape(1, 2);
      // Forget comes between setting and reading, and the cultivator's size 2.5 and shape 2 must
      // come back unchanged.
      HoeSize.Forget();
      var size = HoeSize.SizeOf(1);
      var shape = HoeSize.ShapeOf(1);
      c.Put("cultivator_after_restart", PilotKit.F(size) + "/" + shape);
      c.Expect(Mathf.Abs(size - 2.5f) < 0.001f && shape == 2, "the cultivator forgot its size or shape");
    }

    // Looking down puts the hoe ghost on the ground, so the grid has an area to draw.
    private static IEnumerator Grid(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return On(p, c);
      if (!Ready(p, c))
      {
        yield break;
      }
      Size(12f, false);
      // A 45-degree pitch set through reflection aims at the ground; it is set back to 0 at the
      // end.
      Traverse.Create(p).Field("m_lookPitch").SetValue(45f);
      yield return new WaitForSeconds(1f);
      var ghost = Ghost != null ? Ghost(p) : null;
      if (ghost == null || !ghost.activeInHierarchy)
      {
        c.Skip("the hoe ghost is not on the ground here, so the grid has nothing to draw");
        yield break;
      }
      c.Put("grid_points", HoeGrid.Drawn);
      c.Expect(HoeGrid.Drawn > 100, "the grid did not draw the big area");
      // Turning the grid off must drop the drawn count to zero within three frames.
      PilotKit.Cfg("3 - Building", "Hoe and cultivator grid", false);
      yield return PilotKit.Frames(3);
      c.Expect(HoeGrid.Drawn == 0, "the grid stayed with its setting off");
      Traverse.Create(p).Field("m_lookPitch").SetValue(0f);
    }

    private static IEnumerator StepsAside(TestPilot.Check c)
    {
      var p = PilotKit.Me;
      yield return On(p, c);
      // Squares are turned on first, so the case can check that the stand-down forces that setting
      // off.
      PilotKit.Cfg("3 - Building", "Hoe and cultivator work in squares", true);
      // The results are read while the other mod is pretended present, before that pretence is
      // lifted.
      StepAside.PretendFor("dirty_hoe", true);
      yield return PilotKit.Frames(3);
      var aside = StepAside.IsAside("3 - Building/Scroll to size the hoe and cultivator");
      var off = !HoeSize.On() && !HoeGrid.On() && !HoeCraft.On() && !HoeUndo.On();
      var squares = Plugin.SquareGroundTools.Value;
      StepAside.PretendFor("dirty_hoe", false);
      yield return PilotKit.Frames(3);
      c.Put("aside_off_squares", aside + "/" + off + "/" + squares);
      c.Expect(aside && off, "MyDirtyHoe did not make the hoe features sit out");
      c.Expect(!squares, "square hoe tools stayed on beside MyDirtyHoe");
      // After the pretence ends, all four features must report on again.
      c.Expect(HoeSize.On() && HoeGrid.On() && HoeCraft.On() && HoeUndo.On(), "the hoe features did not come back once MyDirtyHoe was gone");
      PilotKit.Cfg("3 - Building", "Hoe and cultivator work in squares", false);
    }
  }
}
