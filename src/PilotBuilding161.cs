/*
 * Runs a test suite for the flat and small roof pieces. All sets the "Flat and small roof pieces"
 * entry to true and calls Features.Apply, then runs six checks through TestPilot.Run, then sets
 * the entry back to false and applies again. The Pairs table drives two of the checks: Models
 * spawns each new piece beside its reference and compares them, and Untarred reads the wood
 * shingle prefabs. RoofOnBeam builds two stacks with ClearSpot and Stack and reads support values
 * through reflection. PieceList writes a file, Toggle exercises the left-out checklist, and Lineup
 * spawns a row of roofs and takes screenshots.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content {
  // Test suite for the flat and small roof pieces.
  internal static class PilotBuilding161 {
    /// <summary>
    /// Suite key, used both when registering and as the first argument of every Run call, so
    /// results of all six checks file under one name.
    /// </summary>
    private const string S = "building161";

    // Each new piece next to the piece it is measured against.
    private static readonly string[,] Pairs = {
      {"MP_RoofDark26Half", "darkwood_roof"},
      {"MP_RoofDark26Quarter", "darkwood_roof"},
      {"MP_RoofDark26TopHalf", "darkwood_roof_top"},
      {"MP_RoofDark26TopQuarter", "darkwood_roof_top"},
      {"MP_RoofDark26OCorner", "darkwood_roof_ocorner"},
      {"MP_RoofDark26ICorner", "darkwood_roof_icorner"},
      {"MP_RoofDark45Half", "darkwood_roof_45"},
      {"MP_RoofDark45Quarter", "darkwood_roof_45"},
      {"MP_RoofDark45TopHalf", "darkwood_roof_top_45"},
      {"MP_RoofDark45TopQuarter", "darkwood_roof_top_45"},
      {"MP_RoofDark45OCorner", "darkwood_roof_ocorner_45"},
      {"MP_RoofDark45ICorner", "darkwood_roof_icorner_45"},
      {"MP_RoofWood26Half", "MP_RoofWood26"},
      {"MP_RoofWood26Quarter", "MP_RoofWood26"},
      {"MP_RoofWood26TopHalf", "MP_RoofWood26Top"},
      {"MP_RoofWood26TopQuarter", "MP_RoofWood26Top"},
      {"MP_RoofWood26OCornerSmall", "MP_RoofWood26OCorner"},
      {"MP_RoofWood26ICornerSmall", "MP_RoofWood26ICorner"},
      {"MP_RoofWood45Half", "MP_RoofWood45"},
      {"MP_RoofWood45Quarter", "MP_RoofWood45"},
      {"MP_RoofWood45TopHalf", "MP_RoofWood45Top"},
      {"MP_RoofWood45TopQuarter", "MP_RoofWood45Top"},
      {"MP_RoofWood45OCornerSmall", "MP_RoofWood45OCorner"},
      {"MP_RoofWood45ICornerSmall", "MP_RoofWood45ICorner"}};

    /// <summary>
    /// Stores All under S; assigning by key replaces any suite already registered under the same
    /// name.
    /// </summary>
    internal static void Register() {
      TestPilot.Suites[S] = All;
    }

    private static IEnumerator All(TestPilot t) {
      PilotKit.Cfg("3 - Building", "Flat and small roof pieces", true);
      // Waits one frame after setting the entry before Features.Apply runs.
      yield return null;
      Features.Apply();

      yield return t.Run(S, "small darkwood and wood shingle roofs use their own cut models",
          Models, 120f);
      yield return t.Run(S, "untarred small roofs cost no tar and look untarred", Untarred);
      yield return t.Run(S, "a roof on a 67 degree beam is held like on a 1 m pole", RoofOnBeam, 200f);
      // PieceList needs the TestPilot for its output folder, so it is wrapped in a lambda that
      // captures t.
      yield return t.Run(S, "the piece list for the pickers is written", c => PieceList(t, c));
      yield return t.Run(S, "the pieces left out checklist toggles one piece", Toggle);
      yield return t.Run(S, "new roofs next to vanilla ones", Lineup, 120f);

      // Sets the entry back to false and applies it, so the pieces are not left switched on after
      // the suite.
      PilotKit.Cfg("3 - Building", "Flat and small roof pieces", false);
      Features.Apply();
    }

    // ------------------------------------------------------------------------

    private static GameObject Steady(GameObject go) {
      // Wraps Spawn calls and returns the same object, so it can be used inline. A null object or
      // one without WearNTear passes through unchanged.
      WearNTear w = go != null ? go.GetComponent<WearNTear>() : null;
      if (w != null) w.m_noSupportWear = false;
      return go;
    }

    /// <summary>
    /// Spawns every prefab named in Pairs once, then checks each new piece row by row: own mesh, no
    /// tiled material, unscaled look and texture density close to its reference.
    /// </summary>
    private static IEnumerator Models(TestPilot.Check c) {
      yield return PilotDev5.OnLand(c);
      Player me = PilotKit.Me;
      if (!c.Expect(me != null, "no player")) yield break;
      c.Put("bundle", Bundles.Present("mp_roofs.bundle"));

      // Forward is flattened and renormalised so the row stays level even when the player looks up
      // or down; right is at a right angle to it.
      Vector3 fwd = me.transform.forward; fwd.y = 0f;
      fwd.Normalize();
      Vector3 right = Vector3.Cross(Vector3.up, fwd);
      Vector3 at = me.transform.position + fwd * 40f + Vector3.up * 30f;

      // Reference prefabs repeat across rows, so the dictionary spawns each name once. With 24 new
      // and 16 distinct reference names that is 40 spawns, 4 m apart along a row up to 156 m long.
      Dictionary<string, GameObject> spawned = new Dictionary<string, GameObject>();
      int n = 0;
      for (int i = 0; i < Pairs.GetLength(0); i++)
        for (int j = 0; j < 2; j++) {
          string prefab = Pairs[i, j];
          if (spawned.ContainsKey(prefab)) continue;
          GameObject go = Steady(PilotKit.Spawn(prefab, at + right * (n * 4f), 1));
          n++;
          // A failed spawn is stored as null so the lookups below never miss a key; the second
          // loop skips rows where either side is null.
          spawned[prefab] = go;
          c.Expect(go != null, prefab + " is missing");
        }
      yield return new WaitForSeconds(1f);

      int match = 0;
      for (int i = 0; i < Pairs.GetLength(0); i++) {
        GameObject own = spawned[Pairs[i, 0]];
        GameObject donor = spawned[Pairs[i, 1]];
        if (own == null || donor == null) continue;

        // Inactive children are included. A piece counts as using its own model when any mesh name
        // starts with "MPRoof_".
        bool cut = own.GetComponentsInChildren<MeshFilter>(true).Any(
            f => f.sharedMesh != null && f.sharedMesh.name.StartsWith("MPRoof_"));
        bool tiled = own.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Any(m => m != null && m.name.Contains("_MPTiled"));

        // Scale of the "New" look relative to the piece root.
        Transform newGo = own.transform.Find("New");
        // World scale of the "New" child divided by the root's, so a scaled root does not matter.
        // With no such child the value is 0, which fails the scale check below.
        float lookScale = newGo != null ? newGo.lossyScale.x / own.transform.lossyScale.x : 0f;

        // Both pieces are measured the same way.
        int sizedA, offA, sizedB, offB;
        float texA = PilotIdeas1601.Density(own, out sizedA, out offA);
        float texB = PilotIdeas1601.Density(donor, out sizedB, out offB);
        // The ratio is 0 when the reference could not be measured. For example, 1.1 against 1.0
        // gives 1.1, inside the 0.85 to 1.18 window.
        float ratio = texB > 0f ? texA / texB : 0f;

        c.Put(Pairs[i, 0],
            "own " + cut + " tiled " + tiled + " look scale " + PilotKit.F(lookScale) +
            " texture ratio " + PilotKit.F(ratio) + " parts " + sizedA + "/" + sizedB +
            ((offA + offB) > 0 ? " snow layers left out " + offA + "/" + offB : ""));

        // good collects every check of the row with &=, so match counts only rows that passed all
        // of them.
        bool good = c.Expect(cut, Pairs[i, 0] + " does not use its own cut model");
        good &= c.Expect(!tiled, Pairs[i, 0] + " still has a tiled texture");
        good &= c.Expect(Mathf.Abs(lookScale - 1f) < 0.01f,
            Pairs[i, 0] + " model is still scaled " + PilotKit.F(lookScale));
        good &= c.Expect(texA > 0f, Pairs[i, 0] + " could not be measured");
        // The matching piece is compared on texture density, not on size.
        if (texB > 0f)
          good &= c.Expect(ratio > 0.85f && ratio < 1.18f, Pairs[i, 0] + " texture is " +
              PilotKit.F(ratio) + " times the size it has on " + Pairs[i, 1]);
        if (good) match++;
      }
      c.Put("matching", match + " of " + Pairs.GetLength(0));
      c.Put("snow", PilotIdeas1601.SnowState());

      // Removes the new pieces and the reference pieces alike.
      foreach (GameObject go in spawned.Values) PilotKit.Remove(go);
    }

    /// <summary>
    /// Reads prefabs, not spawned copies. Starting at row 12 covers only the wood shingle half of
    /// Pairs; the darkwood rows come first.
    /// </summary>
    private static void Untarred(TestPilot.Check c) {
      int found = 0;
      for (int i = 12; i < Pairs.GetLength(0); i++) {
        string prefab = Pairs[i, 0];
        GameObject go = PilotKit.Prefab(prefab);
        Piece piece = go != null ? go.GetComponent<Piece>() : null;
        if (!c.Expect(piece != null, prefab + " is missing")) continue;
        found++;

        // A cost counts as tar when any resource item is named exactly "Tar".
        bool tar = piece.m_resources.Any(r => r.m_resItem != null && r.m_resItem.name == "Tar");
        bool untarred = go.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Any(m => m != null && m.name.EndsWith("_MPUntarred"));
        string name = Localization.instance.Localize(piece.m_name);

        c.Expect(!tar, prefab + " costs tar");
        c.Expect(untarred, prefab + " has no untarred look");
        // A name that still starts with "$" or "[" after Localize is treated as having no
        // translation.
        c.Expect(!name.StartsWith("$") && !name.StartsWith("["), prefab + " has no name: " + name);
        c.Expect(piece.m_enabled, prefab + " is not in the hammer with roofs on");
      }
      c.Put("found", found);
    }

    // ------------------------------------------------------------------------

    // Bounds of all colliders of a piece.
    private static Bounds Box(GameObject go) {
      // All colliders must exist, since all[0] seeds the bounds. Seeding from a real collider
      // keeps the world origin out of the box. Inactive children are not included.
      Collider[] all = go.GetComponentsInChildren<Collider>();
      Bounds b = all[0].bounds;
      foreach (Collider c in all) b.Encapsulate(c.bounds);
      return b;
    }

    // World-space corners of every box collider in a piece.
    private static List<Vector3> Corners(GameObject go) {
      List<Vector3> o = new List<Vector3>();
      foreach (BoxCollider c in go.GetComponentsInChildren<BoxCollider>()) {
        // The three low bits of i choose the sign on each axis. For example, i = 5 (binary 101)
        // gives the corner (+x, -y, +z). The local corner is then taken to world space by the
        // collider's own transform.
        for (int i = 0; i < 8; i++) {
          Vector3 corner = c.center + Vector3.Scale(c.size * 0.5f, new Vector3(
              (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
          o.Add(c.transform.TransformPoint(corner));
        }
      }
      return o;
    }

    // Average of the highest corners of a piece when top is set, of its lowest otherwise.
    internal static Vector3 Edge(GameObject go, bool top) {
      List<Vector3> all = Corners(go);
      float most = top ? all.Max(v => v.y) : all.Min(v => v.y);
      // Corners within 6 cm of the extreme height count as the edge. The extreme corner itself
      // always qualifies, so the count is never zero when there are box colliders.
      List<Vector3> edge = all.Where(v => Mathf.Abs(v.y - most) < 0.06f).ToList();
      Vector3 sum = Vector3.zero;
      foreach (Vector3 v in edge) sum += v;
      return sum / edge.Count;
    }

    // A pole on the ground, the above piece on top of it and a roof on that piece,
    // measured first from probes placed high in the air.
    internal static IEnumerator Stack(string below, string above, Vector3 at, float ground, GameObject[] made) {
      // Probes are spawned 40, 60 and 80 m up, clear of the ground and each other. Only their
      // offsets are kept, then they are removed before the real stack is built into made as pole,
      // supported piece, roof.
      GameObject probe = PilotKit.Spawn("wood_pole2", at + Vector3.up * 40f, 1);
      GameObject probeTop = PilotKit.Spawn(above, at + Vector3.up * 60f, 1);
      GameObject probeRoof = PilotKit.Spawn("wood_roof", at + Vector3.up * 80f, 1);
      yield return null;
      Bounds b = Box(probe);
      // The gap between the pole's pivot and the bottom of its bounds is added to the ground
      // height, sunk 5 cm. A pivot 1 m above the bottom on ground at 30 puts the pivot at 30.95.
      Vector3 poleAt = new Vector3(at.x, ground + (probe.transform.position.y - b.min.y) - 0.05f, at.z);
      // The pole's height comes from its collider bounds.
      float poleTop = b.max.y - b.min.y;
      Vector3 topLow = Edge(probeTop, false) - probeTop.transform.position;
      Vector3 topHigh = Edge(probeTop, true) - probeTop.transform.position;
      Vector3 roofLow = Edge(probeRoof, false) - probeRoof.transform.position;
      PilotKit.Remove(probe);
      PilotKit.Remove(probeTop);
      PilotKit.Remove(probeRoof);
      yield return new WaitForSeconds(0.5f);

      made[0] = PilotKit.Spawn("wood_pole2", poleAt, 1);
      // The lowest edge of the supporting piece is placed at the sunk pole top, 3 cm lower still
      // so they overlap. Its x and z are shifted so that edge sits over the pole's axis.
      Vector3 topAt = new Vector3(at.x, ground - 0.05f + poleTop, at.z) - new Vector3(0f, topLow.y, 0f) -
          Vector3.up * 0.03f;
      topAt.x -= topLow.x;
      topAt.z -= topLow.z;
      made[1] = PilotKit.Spawn(above, topAt, 1);

      // The roof's lowest edge goes where the supporting piece's highest edge is.
      Vector3 roofAt = topAt + topHigh - roofLow - Vector3.up * 0.03f;
      made[2] = PilotKit.Spawn("wood_roof", roofAt, 1);
    }

    private static string Named(Collider k) {
      WearNTear piece = k.GetComponentInParent<WearNTear>();
      // Prefers the owning WearNTear object, then whatever Projectile.FindHitObject returns, then
      // the collider's own object. The label adds the layer, a piece flag and the position.
      GameObject o = piece != null ? piece.gameObject : Projectile.FindHitObject(k);
      if (o == null) o = k.gameObject;
      return Utils.GetPrefabName(o) + " (" + LayerMask.LayerToName(k.gameObject.layer) +
          (piece != null ? ", piece" : "") + ") at " + o.transform.position.ToString("F1");
    }

    // Layers counted as solid when looking for a free building spot.
    private static readonly string[] SolidLayers = {"piece", "Default", "static_solid",
                                                    "Default_small", "terrain"};

    /// <summary>
    /// The box is centred 3.9 m above ground with half sizes 3.2, 2.7 and 3.2. It spans from 1.2 m
    /// to 6.6 m above ground over a 6.4 m square. Triggers and colliders on rigidbodies are
    /// skipped.
    /// </summary>
    private static List<string> InTheWay(Vector3 at, float ground) {
      List<string> o = new List<string>();
      foreach (Collider c in Physics.OverlapBox(
          new Vector3(at.x, ground + 3.9f, at.z), new Vector3(3.2f, 2.7f, 3.2f),
          Quaternion.identity, LayerMask.GetMask(SolidLayers))) {
        if (c == null || c.isTrigger || c.attachedRigidbody != null) continue;
        o.Add(Named(c));
      }
      return o;
    }

    // What a placed piece is in contact with, for naming what a failed stack sits on.
    private static string Touching(GameObject go) {
      // Each own solid collider's bounds is grown by 5 cm and searched for other solid colliders.
      // Names are kept once each and at most 12 are listed.
      if (go == null) return "gone";
      Collider[] own = go.GetComponentsInChildren<Collider>();
      List<string> o = new List<string>();
      foreach (Collider c in own) {
        if (c == null || c.isTrigger) continue;
        Bounds bb = c.bounds;
        foreach (Collider k in Physics.OverlapBox(bb.center, bb.extents + Vector3.one * 0.05f,
            Quaternion.identity, LayerMask.GetMask(SolidLayers))) {
          if (k == null || own.Contains(k) || k.isTrigger || k.attachedRigidbody != null) continue;
          string named = Named(k);
          if (!o.Contains(named)) o.Add(named);
        }
      }
      return o.Count > 0 ? string.Join(", ", o.Take(12).ToArray()) : "nothing";
    }

    // Tries up to six spots ahead of the player, clearing growth around each spot and
    // the one beside it, and keeps the first pair where nothing solid is in the way.
    private static IEnumerator ClearSpot(TestPilot.Check c, Vector3[] spot) {
      // The two arrays pair by index, giving tries at (8, 0), (14, 0), (8, -14), (14, -14), (20,
      // 0) and (20, -14). Each beside spot is 6 m further across.
      float[] ahead = {8f, 14f, 8f, 14f, 20f, 20f};
      float[] across = {0f, 0f, -14f, -14f, 0f, -14f};
      string first = null;
      int felled = 0;
      for (int i = 0; i < ahead.Length; i++) {
        Vector3 at = PilotKit.Ahead(ahead[i], across[i]);
        Vector3 wide = PilotKit.Ahead(ahead[i], across[i] + 6f);
        int n = PilotDev5.ClearGrowth(at, 7f) + PilotDev5.ClearGrowth(wide, 7f);
        // Waits only when something was cleared, so empty spots cost no time.
        if (n > 0) { felled += n; yield return new WaitForSeconds(0.5f); }
        float gy, gdy;
        ZoneSystem.instance.GetSolidHeight(at, out gy, 1000);
        ZoneSystem.instance.GetSolidHeight(wide, out gdy, 1000);
        at.y = gy;
        wide.y = gdy;
        List<string> obstacles = InTheWay(at, gy);
        obstacles.AddRange(InTheWay(wide, gdy));
        // The first try is stored as a fallback, so spot is filled even when no try is free of
        // obstacles.
        if (i == 0) { spot[0] = at; spot[1] = wide; }
        if (obstacles.Count == 0) { spot[0] = at; spot[1] = wide; c.Put("spot", "try " + (i + 1) +
            " at " + at.ToString("F0") + ", " + felled + " tree(s), rock(s) or bush(es) cleared"); if (first != null) c.Put("in_the_way_before", first); yield break; }
        // Only the obstacles of the first failed try are kept, deduplicated and cut to ten, and
        // reported only if a later try succeeds or all fail.
        if (first == null) first = string.Join(", ", obstacles.Distinct().Take(10).ToArray());
      }
      c.Put("spot", "no clear spot in " + ahead.Length + " tries, built at " + spot[0].ToString("F0") +
          ", " + felled + " tree(s), rock(s) or bush(es) cleared");
      c.Put("in_the_way", first);
    }

    // A roof on a 67 degree beam is compared with a roof on a 1 m pole, with the
    // steep beam setting off and then on.
    private static IEnumerator RoofOnBeam(TestPilot.Check c) {
      yield return PilotDev5.OnLand(c);
      Vector3[] spot = new Vector3[2];
      yield return ClearSpot(c, spot);
      Vector3 at = spot[0];
      float ground = at.y;
      Vector3 side = spot[1];
      float groundSide = side.y;

      GameObject[] beam = new GameObject[3];
      GameObject[] pole = new GameObject[3];
      // The beam stack goes on the main spot and the pole stack on the spot beside it, so both are
      // built under the same conditions.
      yield return Stack("wood_pole2", "wood_beam_67", at, ground, beam);
      yield return Stack("wood_pole2", "wood_pole", side, groundSide, pole);
      if (!c.Expect(beam.All(g => g != null) && pole.All(g => g != null),
          "could not place the pieces"))
        yield break;

      // m_support, m_supportWearNTear and ClearCachedSupport are looked up by name through
      // Harmony's AccessTools.
      FieldInfo supField = AccessTools.Field(typeof(WearNTear), "m_support");
      FieldInfo attachField = AccessTools.Field(typeof(WearNTear), "m_supportWearNTear");
      MethodInfo clear = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
      WearNTear beamWear = beam[1].GetComponent<WearNTear>();
      WearNTear roofWear = beam[2].GetComponent<WearNTear>();
      WearNTear poleWear = pole[1].GetComponent<WearNTear>();
      WearNTear poleRoofWear = pole[2].GetComponent<WearNTear>();

      // The finally block sets the steep beam entry back to false and removes all six pieces when
      // the coroutine ends or its enumerator is disposed.
      try {
        PilotKit.Cfg("3 - Building", "Sturdy steep beams", false);
        yield return new WaitForSeconds(34f);
        // The beam, its roof and the reference roof have their cached support cleared before
        // reading. The pole under the reference roof is read as it stands.
        clear.Invoke(beamWear, null);
        clear.Invoke(roofWear, null);
        clear.Invoke(poleRoofWear, null);
        yield return new WaitForSeconds(5f);
        float beamOff = (float)supField.GetValue(beamWear);
        float roofOff = (float)supField.GetValue(roofWear);
        float poleHeld = (float)supField.GetValue(poleWear);
        float poleRoof = (float)supField.GetValue(poleRoofWear);

        PilotKit.Cfg("3 - Building", "Sturdy steep beams", true);
        clear.Invoke(beamWear, null);
        clear.Invoke(roofWear, null);
        yield return new WaitForSeconds(5f);
        // The roof is cleared again after the beam has had 5 s to update, so its value is read
        // afterwards.
        clear.Invoke(roofWear, null);
        yield return new WaitForSeconds(5f);
        float beamOn = (float)supField.GetValue(beamWear);
        float roofOn = (float)supField.GetValue(roofWear);

        // Share of support each roof keeps from the piece under it. For example, pole 100 with
        // reference roof 80 gives 0.8, and beam 90 with roof 70 gives 0.78. That passes, since
        // 0.78 is at least 0.8 minus 0.03.
        float keptBeam = poleHeld > 0f ? poleRoof / poleHeld : 0f;
        float keptRoof = beamOn > 0f ? roofOn / beamOn : 0f;
        c.Put("beam", PilotKit.F(beamOff) + " off, " + PilotKit.F(beamOn) + " on");
        c.Put("roof_on_beam", PilotKit.F(roofOff) + " off, " + PilotKit.F(roofOn) + " on");
        c.Put("roof_on_pole", PilotKit.F(poleRoof) + " on a pole held at " + PilotKit.F(poleHeld));
        c.Put("share", "beam " + PilotKit.F(keptRoof) + " pole " + PilotKit.F(keptBeam));
        // A null list reads as empty, and destroyed entries are dropped before naming.
        c.Put("roof_rests_on", string.Join(", ", (
            (attachField.GetValue(roofWear) as List<WearNTear>) ?? new List<WearNTear>())
            .Where(w => w != null).Select(w => Utils.GetPrefabName(w.gameObject)).ToArray()));
        c.Put("roof_touches", Touching(beam[2]));
        c.Put("reference_roof_touches", Touching(pole[2]));

        // Each roof must have some support, less than what holds it up, which shows it rests on
        // that piece alone.
        c.Expect(roofOff > 0f && roofOff < beamOff, "the roof was not resting on the beam only");
        c.Expect(poleRoof > 0f && poleRoof < poleHeld, "the reference roof was not resting on the pole only");
        // With the setting on, the roof must hold better and keep at least the share
        // of its support that a roof on a pole keeps.
        c.Expect(roofOn > roofOff + 1f, "the roof on the beam held no better with the setting on");
        c.Expect(keptRoof >= keptBeam - 0.03f,
            "the roof keeps less of the beam's support (" + PilotKit.F(keptRoof) +
            ") than a roof on a 1 m pole keeps of the pole's (" + PilotKit.F(keptBeam) + ")");
      } finally {
        PilotKit.Cfg("3 - Building", "Sturdy steep beams", false);
        foreach (GameObject go in beam.Concat(pole)) PilotKit.Remove(go);
      }
    }

    // Writes every selectable piece, prefab name and name key, one per line to a file.
    private static void PieceList(TestPilot t, TestPilot.Check c) {
      List<Piece> all = PieceChoice.Choices();
      System.Text.StringBuilder b = new System.Text.StringBuilder();
      foreach (Piece p in all)
        b.Append(Utils.GetPrefabName(p.gameObject)).Append('\t').Append(p.m_name).Append('\n');
      string path = Path.Combine(t.OutDir, "mp-pieces.tsv");
      File.WriteAllText(path, b.ToString(), new System.Text.UTF8Encoding(false));

      c.Put("pieces", all.Count);
      c.Put("file", path);
      // Expects more than 50 pieces and at least one of the new roofs among them.
      c.Expect(all.Count > 50, "only " + all.Count + " CysaRa pieces were found");
      c.Expect(all.Any(p => Utils.GetPrefabName(p.gameObject) == "MP_RoofWood26Half"),
          "the new roofs are not in the list");
    }

    /// <summary>
    /// Starts from the value Shown gives for the half piece, ticks the quarter, applies it, then
    /// unticks the half. Only the half should come back to the hammer. The finally block resets the
    /// entry to empty and applies it again.
    /// </summary>
    private static void Toggle(TestPilot.Check c) {
      Piece quarter = PilotKit.Prefab("MP_RoofDark26Quarter")?.GetComponent<Piece>();
      Piece half = PilotKit.Prefab("MP_RoofDark26Half")?.GetComponent<Piece>();
      if (!c.Expect(quarter != null && half != null, "roof pieces missing")) return;
      try {
        string ticked = PieceChoice.Toggle(PieceChoice.Shown(half), quarter, true);
        c.Put("value", ticked);
        c.Expect(PieceChoice.Has(ticked, half) && PieceChoice.Has(ticked, quarter),
            "the checklist lost a piece");
        PilotKit.Cfg("3 - Building", "Building pieces left out", ticked);
        Features.Apply();
        c.Expect(!quarter.m_enabled && !half.m_enabled, "ticked pieces are still in the hammer");

        ticked = PieceChoice.Toggle(ticked, half, false);
        c.Put("after", ticked);
        PilotKit.Cfg("3 - Building", "Building pieces left out", ticked);
        Features.Apply();
        c.Expect(half.m_enabled && !quarter.m_enabled,
            "unticking one piece did not bring only that one back");
        c.Put("summary", PieceChoice.Summary(ticked));
      } finally {
        PilotKit.Cfg("3 - Building", "Building pieces left out", "");
        Features.Apply();
      }
    }

    /// <summary>
    /// Spawns a row of vanilla and new roofs facing the player in daylight and takes three
    /// screenshots with the game camera disabled.
    /// </summary>
    private static IEnumerator Lineup(TestPilot.Check c) {
      yield return PilotDev5.OnLand(c);
      PilotDev5.Day();
      Player me = PilotKit.Me;
      if (!c.Expect(me != null, "no player")) yield break;

      Vector3 fwd = me.transform.forward; fwd.y = 0f;
      fwd.Normalize();
      Vector3 right = Vector3.Cross(Vector3.up, fwd);

      string[] row = {
        "darkwood_roof", "MP_RoofDark26Half", "MP_RoofDark26Quarter", "MP_RoofDark26OCorner",
        "darkwood_roof_ocorner", "darkwood_roof_45", "MP_RoofDark45Half", "MP_RoofWood26",
        "MP_RoofWood26Half", "MP_RoofWood26Quarter"
      };
      List<GameObject> made = new List<GameObject>();
      Vector3 at = me.transform.position + fwd * 8f;
      float ground;
      ZoneSystem.instance.GetSolidHeight(at, out ground, 1000);
      for (int i = 0; i < row.Length; i++) {
        // The row is centred on at with 2.6 m spacing. With ten pieces the centre index is 4.5, so
        // i = 0 sits 11.7 m left and i = 9 sits 11.7 m right.
        Vector3 p = at + right * ((i - (row.Length - 1) / 2f) * 2.6f);
        p.y = ground + 2f;
        GameObject go = Steady(PilotKit.Spawn(row[i], p, 1));
        if (go == null) continue;
        // Turned to face back toward the player.
        go.transform.rotation = Quaternion.LookRotation(-fwd);
        made.Add(go);
      }

      GameCamera cam = GameCamera.instance;
      Camera eye = cam != null ? cam.GetComponent<Camera>() : Camera.main;
      // The HUD's state is saved so it is shown again only if it was showing before.
      bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
      if (cam != null && eye != null) {
        // GameCamera is disabled while the camera is placed by hand and turned back on after the
        // three shots.
        cam.enabled = false; Hud.instance?.gameObject.SetActive(false);
        Vector3 look = at + Vector3.up * 2.9f;
        // one wide view of the row, then a close view of each side
        float[] side = {0f, -6.5f, 7f};
        float[] back = {14f, 6f, 6f};
        string[] shots = {"building161_roofs", "building161_roofs_dark_close",
                          "building161_roofs_wood_close"};
        // Pass 0 is wide, 14 m back and 5.5 m up. Passes 1 and 2 are 6 m back and 2.5 m up,
        // shifted to the darkwood side and the wood side of the row.
        for (int pass = 0; pass < 3; pass++) {
          Vector3 target = look + right * side[pass];
          eye.transform.position = target - fwd * back[pass] + Vector3.up * (pass == 0 ? 5.5f : 2.5f);
          eye.transform.LookAt(target);
          // Waits 2.5 s after each camera move before its shot.
          yield return new WaitForSeconds(2.5f);
          yield return PilotDev5.Shot(shots[pass], c);
        }
        cam.enabled = true;
        if (hud) Hud.instance.gameObject.SetActive(true);
      } else {
        // Without a game camera or Camera component, a single shot is taken from wherever the view
        // already is.
        yield return PilotDev5.Shot("building161_roofs", c);
      }
      c.Put("row", string.Join(", ", row));
      foreach (GameObject go in made) PilotKit.Remove(go);
    }
  }
}
