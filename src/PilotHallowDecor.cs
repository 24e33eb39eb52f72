/*
 * Registers a test suite with TestPilot whose steps run in a fixed order. It first gets the player
 * onto dry land, then turns the Hallow Hunt feature on with Eikthyr's key set and checks the
 * shipped pieces in the hammer. It then spawns each decoration four metres ahead, checks its
 * lights, how it meets the ground and its height, and saves screenshots. Every spawned object goes
 * into the shared Made list, which later steps move aside, average for the group shot and finally
 * remove. A static counter of saved shots is checked at the end, after the feature has been
 * switched off and back on.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace CysaRa.Content
{
    // Put the two lanterns, the pumpkin pile and the scarecrow in the game four
    // metres out and look at them: lights, footing and size are checked, a shot
    // of each is saved to disk, and the pieces leave the hammer with the hunt off.
    internal static class PilotHallowDecor
    {
        /// <summary>
        /// Suite key in TestPilot.Suites, the group name passed to every Run, and the name of the
        /// screenshot subfolder.
        /// </summary>
        const string S = "hallowdecor";
        /// <summary>
        /// Default camera distance, height and turn for Shot; the two lantern shots and the group
        /// shot pass their own distance and height, and the close blue-lantern shot also its own
        /// turn.
        /// </summary>
        const float ShotFar = 4f, ShotUp = 1.5f, ShotTurn = 200f;
        /// <summary>
        /// Counts only shots whose file exists once Vista returns. The suite takes two lantern
        /// shots, one each of the pile, scarecrow and group, so a clean run reaches the five that
        /// Done requires.
        /// </summary>
        static int _shots;
        /// <summary>
        /// Every piece Put spawned, kept across steps so later steps can move, frame and finally
        /// remove earlier ones; cleared at suite start and in Done.
        /// </summary>
        static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// FootSlack is the tolerance, in metres, of every footing check and also the margin above
        /// the neck height in NeckGap; NeckGapLimit bounds the median head gap on LOD0 and LOD1.
        /// </summary>
        const float FootSlack = 0.05f, NeckGapLimit = 0.05f;
        /// <summary>
        /// With 16 spokes, Neck needs at least (16 + 1) / 2 = 8 spokes that found a gap before it
        /// judges a LOD.
        /// </summary>
        const int NeckSpokes = 16;
        /// <summary>
        /// Spokes sit at this fraction of the head's half-width from its centre.
        /// </summary>
        const float NeckRing = 0.75f;
        /// <summary>
        /// The second surface on a spoke counts only if it lies no more than this far below the top
        /// one; otherwise the spoke is counted as open.
        /// </summary>
        const float NeckReach = 0.30f;

        internal static void Register()
        {
            // Assigning by key replaces any suite already registered under the same name.
            TestPilot.Suites[S] = All;
        }

        static IEnumerator All(TestPilot t)
        {
            // Reset so a rerun of the suite starts from zero shots and no tracked pieces.
            _shots = 0;
            Made.Clear();
            yield return t.Run(S, "dry land first", c => PilotDev5.OnLand(c), 120f);
            PilotSoak.Golden();
            yield return t.Run(S, "Hallow Hunt on, Eikthyr down, four pieces in the hammer", c => Hammer(c));
            yield return t.Run(S, "a jack-o'-lantern and a blue one four metres ahead", c => Lanterns(c), 90f);
            yield return t.Run(S, "a pumpkin pile four metres ahead", c => Pile(c), 60f);
            yield return t.Run(S, "a pumpkin scarecrow four metres ahead", c => Scarecrow(c), 60f);
            yield return t.Run(S, "all together", c => Together(c), 60f);
            yield return t.Run(S, "nothing in the hammer with the switch off", c => Off(c));
            yield return t.Run(S, "tidy up and count the shots", c => Done(c), 30f);
        }

        static string ShotFile(string name)
        {
            // The ".." puts the shots folder beside OutDir rather than inside it; GetFullPath
            // resolves it, and CreateDirectory does nothing when the folder exists.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "hallowdecor_" + name + ".png");
        }

        static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn,
                                float far, float up)
        {
            string file = ShotFile(name);
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, null, 0.6f, file);
            // A capture that wrote no file is not counted, so it shows up as a shortfall in Done.
            if (File.Exists(file)) _shots++;
        }

        static GameObject Put(string prefab, Vector3 at)
        {
            Player me = PilotKit.Me;
            GameObject made = PilotKit.Spawn(prefab, at, 1);
            if (made != null)
            {
                // Points the piece's forward axis back at the player, so its face is toward the
                // camera position behind it.
                made.transform.rotation = Quaternion.LookRotation(-me.transform.forward);
                // Only successfully spawned objects are tracked; on null the caller's Expect
                // reports the missing prefab.
                Made.Add(made);
            }
            return made;
        }

        // The footprint the model draws into, particles kept out of it.
        static bool Span(GameObject made, out Bounds span)
        {
            span = new Bounds();
            bool seen = false;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers forced off are skipped as well, since they draw nothing.
                if (r is ParticleSystemRenderer || r.forceRenderingOff) continue;
                // The first renderer's bounds seed the box; encapsulating into a default Bounds
                // would stretch it to the world origin.
                if (!seen) { span = r.bounds; seen = true; }
                else span.Encapsulate(r.bounds);
            }
            return seen;
        }

        // The middle of the thing to look at: its bounds when it has any,
        // half a metre over its origin when it has not.
        static Vector3 Focus(GameObject made)
        {
            Bounds span;
            return !Span(made, out span)
                ? made.transform.position + Vector3.up * 0.5f
                : span.center;
        }

        static void Size(TestPilot.Check c, GameObject made, string tag,
                         float height, float slack)
        {
            bool model = Bundles.Present("mp_hallow_props.bundle");
            c.Put(tag + "_own_model", model);
            Bounds span;
            // Without bounds the size cannot be measured, so the check fails and nothing is
            // recorded.
            if (!Span(made, out span)) { c.Expect(false, tag + " has no bounds"); return; }
            c.Put(tag + "_height", span.size.y.ToString("0.00"));
            // Width is the larger of the two horizontal extents; for the lantern a height of 0.55
            // ± 0.15 means anything from 0.40 to 0.70 m passes.
            c.Put(tag + "_width", Mathf.Max(span.size.x, span.size.z).ToString("0.00"));
            // size is only judged on the own model, not on the placeholder
            if (model)
                c.Expect(Mathf.Abs(span.size.y - height) <= slack,
                    tag + " stands " + span.size.y.ToString("0.00")
                    + " m tall, wanted about " + height.ToString());
        }

        // Where the model stands once placed: how far its lowest point is from
        // the piece origin, how far above the ground the hammer would set it,
        // and how far above the ground it ends up once set down.
        static void Footing(TestPilot.Check c, GameObject made, string tag,
                            bool fromOrigin)
        {
            // Reuses Span so the visible model's lowest point, not the collider's, is what gets
            // compared.
            if (made == null || !Span(made, out Bounds span))
            { c.Expect(false, tag + " has no renderers to stand on the ground"); return; }
            // the hammer sets the piece down on its solid colliders; triggers
            // and concave mesh colliders do not count
            float floor = float.MaxValue;
            foreach (Collider col in made.GetComponentsInChildren<Collider>(true))
            {
                MeshCollider mesh = col as MeshCollider;
                if (col.isTrigger || !col.enabled) continue;
                // Floor is the lowest world y of any enabled, non-trigger collider that is not a
                // concave mesh.
                if (mesh == null || mesh.convex) floor = Mathf.Min(floor, col.bounds.min.y);
            }
            // With no such collider, floor stays at MaxValue and the later checks would be
            // meaningless, so the method stops here.
            if (!c.Expect(floor < float.MaxValue,
                tag + " has no solid collider for the hammer to set on the ground")) return;
            float pivot = made.transform.position.y;
            c.Put(tag + "_foot_origin", (span.min.y - pivot).ToString("0.000"));
            c.Put(tag + "_foot_hammer", (span.min.y - floor).ToString("0.000"));
            // When fromOrigin is false the origin check passes automatically; the scarecrow uses
            // this when its own model bundle is absent.
            c.Expect(!fromOrigin || Mathf.Abs(span.min.y - pivot) <= FootSlack,
                tag + " lowest point is " + (span.min.y - pivot).ToString("0.000") + " m from the piece origin");
            c.Expect(Mathf.Abs(span.min.y - floor) <= FootSlack,
                tag + " would stand " + (span.min.y - floor).ToString("0.000") + " m off the ground when placed with the hammer");
            // the hammer test: drop it where the ground is, then ask again
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(made.transform.position, out float ground, 1000))
            {
                // Moves the piece so its collider floor meets the ground, e.g. ground 30.0 and
                // floor 30.2 lower it by 0.2 m; the move stays, so later shots see the piece in
                // its set-down place.
                made.transform.position += Vector3.up * (ground - floor);
                // Bounds are read again because the move changed the renderers' world boxes.
                Span(made, out span);
                c.Put(tag + "_foot_ground", (span.min.y - ground).ToString("0.000"));
                c.Expect(Mathf.Abs(span.min.y - ground) <= FootSlack,
                    tag + " stands " + (span.min.y - ground).ToString("0.000")
                    + " m off the ground once set down like the hammer does");
            }
        }

        static void Lamps(TestPilot.Check c, GameObject made, string tag)
        {
            if (made == null) return;
            // The true argument includes inactive children, so a disabled light still counts.
            Light[] lights = made.GetComponentsInChildren<Light>(true);
            c.Put(tag + "_lights", lights.Length);
            foreach (Light l in lights)
            {
                c.Put(tag + "_range", l.range);
                c.Put(tag + "_intensity", l.intensity);
                c.Put(tag + "_shadows", l.shadows.ToString());
                c.Put(tag + "_colour", l.color.ToString("F2"));
                // Each light must reach no further than 5.01 m, shine between 0.8 and 1.1 and cast
                // no shadows.
                c.Expect(l.range <= 5.01f, tag + " light reaches " + l.range);
                c.Expect(l.intensity >= 0.8f && l.intensity <= 1.1f,
                    tag + " light is " + l.intensity + " bright");
                c.Expect(l.shadows == LightShadows.None, tag + " light casts shadows");
            }
            int meshes = 0;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
                if (!r.forceRenderingOff && !(r is ParticleSystemRenderer)) meshes++;
            c.Put(tag + "_meshes", meshes);
            c.Expect(meshes > 0, tag + " has nothing to see");
        }

        static string Needs(Piece piece)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Builds text like "2 X, 1 Y" from amount and item name, skipping requirements with no
            // item.
            foreach (Piece.Requirement r in piece.m_resources)
                if (r.m_resItem != null)
                    b.Append(b.Length > 0 ? ", " : "").Append(r.m_amount).Append(' ')
                        .Append(r.m_resItem.name);
            return b.ToString();
        }

        static void Hammer(TestPilot.Check c)
        {
            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
            // The feature switch and this global key are set before Apply so it sees both when
            // deciding which pieces are enabled.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            HallowPieces.Apply();
            c.Put("ship_extras", true);
            c.Put("hunt_on", HallowHunt.On);
            c.Put("unlocked", HallowHunt.Unlocked);
            foreach (string name in HallowPieces.Shipped)
            {
                GameObject prefab = PilotKit.Prefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                c.Put(name + "_prefab", prefab != null);
                // A missing prefab or one without a Piece fails once and skips the remaining
                // checks for that name.
                if (!c.Expect(piece != null, name + " is not a piece")) continue;
                c.Put(name + "_enabled", piece.m_enabled);
                c.Put(name + "_icon", piece.m_icon != null);
                c.Put(name + "_needs", Needs(piece));
                c.Put(name + "_name", PilotKit.Plain(Localization.instance.Localize(piece.m_name)));
                c.Expect(piece.m_enabled, name + " is not in the hammer with the hunt on");
                c.Expect(piece.m_icon != null, name + " has no icon");
            }
        }

        static IEnumerator Lanterns(TestPilot.Check c)
        {
            GameObject warm = Put("MP_HallowLantern", PilotKit.Ahead(4f, -0.6f));
            GameObject blue = Put("MP_HallowLanternBlue", PilotKit.Ahead(4f, 0.6f));
            // Both lanterns must exist; with either missing the whole step stops before any
            // measuring.
            if (!c.Expect(warm != null && blue != null,
                "a lantern prefab is missing")) yield break;
            // Measuring happens after a two-second wait.
            yield return new WaitForSeconds(2f);
            Lamps(c, warm, "warm");
            Lamps(c, blue, "blue");
            Footing(c, warm, "warm", true);
            Footing(c, blue, "blue", true);
            Size(c, warm, "warm", 0.55f, 0.15f);
            Size(c, blue, "blue", 0.55f, 0.15f);
            c.Expect(warm.GetComponentsInChildren<Light>(true).Length > 0,
                "the warm lantern has no light");
            c.Expect(blue.GetComponentsInChildren<Light>(true).Length > 0,
                "the blue lantern has no light");
            // The blue flame is reported present only when the HallowFlame child itself has
            // children.
            Transform flame = blue.transform.Find("HallowFlame");
            c.Put("blue_flame", flame != null && flame.childCount > 0);
            c.Put("blue_flame_own", HallowKing.Fire != null);
            // The first shot frames the midpoint between the two lanterns' centres.
            yield return Shot(c, "lanterns", (Focus(warm) + Focus(blue)) * 0.5f,
                              ShotTurn, far: 4f, up: ShotUp);
            yield return Shot(c, "lantern_blue", Focus(blue), turn: 160f, far: 1.6f, up: 0.8f);
        }

        static IEnumerator Pile(TestPilot.Check c)
        {
            // what was made before gets out of the way
            foreach (GameObject m in Made)
                if (m != null) m.transform.position += PilotKit.Me.transform.right * -3f;
            GameObject pile = Put("MP_HallowPumpkinPile", PilotKit.Ahead(4f, 0f));
            if (!c.Expect(pile != null, "the pumpkin pile prefab is missing")) yield break;
            yield return new WaitForSeconds(2f);
            Lamps(c, pile, "pile");
            Footing(c, pile, "pile", true);
            c.Expect(pile.GetComponentsInChildren<Light>(true).Length == 0, "the pile has a light");
            yield return Shot(c, "pile", Focus(pile), ShotTurn, ShotFar, ShotUp);
        }

        static IEnumerator Scarecrow(TestPilot.Check c)
        {
            // Only the pile is moved, 2 m to the player's right, so the scarecrow can stand at the
            // freed centre spot.
            foreach (GameObject m in Made)
                if (m != null && Utils.GetPrefabName(m) == "MP_HallowPumpkinPile")
                    m.transform.position += PilotKit.Me.transform.right * 2f;
            GameObject crow = Put("MP_HallowScarecrow", PilotKit.Ahead(4f, 0f));
            if (!c.Expect(crow != null, "the scarecrow prefab is missing")) yield break;
            yield return new WaitForSeconds(2f);
            Lamps(c, crow, "scarecrow");
            bool measured = Bundles.Present("mp_hallow_props.bundle");
            // The footing-from-origin check is enforced only when the scarecrow uses its own
            // model.
            Footing(c, crow, "scarecrow", measured);
            Size(c, crow, "scarecrow", 2.2f, 0.30f);
            // A head light is required only with the own model bundle present; with the
            // placeholder this passes.
            c.Expect(crow.GetComponentsInChildren<Light>(true).Length > 0
                || !Bundles.Present("mp_hallow_props.bundle"), "the scarecrow head has no light");
            c.Put("scarecrow_head", crow.transform.Find("Head") != null
                || crow.transform.Find("MP_HallowScarecrow") != null);
            Neck(c, crow);
            yield return Shot(c, "scarecrow", Focus(crow), ShotTurn, ShotFar, ShotUp);
        }

        // The gap between the pumpkin head and the collar under it, measured on
        // every LOD mesh of the scarecrow; LOD0 and LOD1 are judged.
        static void Neck(TestPilot.Check c, GameObject crow)
        {
            if (!Bundles.Present("mp_hallow_props.bundle"))
            { c.Put("scarecrow_neck", "no carved model"); return; }
            int patches = 0;
            foreach (MeshFilter f in crow.GetComponentsInChildren<MeshFilter>(true))
            {
                string go = f.gameObject.name;
                // The LOD suffix is found by the last "_LOD"; mesh objects without one are
                // skipped. For "Scarecrow_LOD1" the tag becomes scarecrow_neck_lod1 and the
                // character after "_LOD" is '1', so it is judged.
                int at = go.LastIndexOf("_LOD", StringComparison.Ordinal);
                if (at < 0 || f.sharedMesh == null) continue;
                string tag = "scarecrow_neck_" + go.Substring(at + 1).ToLowerInvariant();
                // Vertex data cannot be read from an unreadable mesh, so it fails here and does
                // not count toward patches.
                if (!c.Expect(f.sharedMesh.isReadable,
                    go + " mesh is not readable, the neck gap cannot be measured")) continue;
                float gap = NeckGap(crow.transform, f, out int spokes, out int open,
                                    out float worst);
                patches++;
                c.Put(tag + "_gap", gap.ToString("0.000"));
                c.Put(tag + "_worst", worst.ToString("0.000"));
                c.Put(tag + "_spokes", spokes);
                c.Put(tag + "_open", open);
                // Other LODs are only reported; LOD0 and LOD1 also need at least 8 spokes with a
                // gap and a median below the limit.
                if (at + 4 < go.Length && (go[at + 4] == '0' || go[at + 4] == '1'))
                    c.Expect(spokes >= (NeckSpokes + 1) / 2 && gap < NeckGapLimit,
                        go + ": the pumpkin sits " + gap.ToString("0.000")
                        + " m above the collar (median of " + spokes + " spokes), wanted under "
                        + NeckGapLimit + " m");
            }
            c.Expect(patches > 0, "no scarecrow LOD mesh to measure the neck on");
        }

        // Along sixteen spokes round the head's axis, the drop from the highest
        // surface under the cut-off height to the next one down, and the median
        // of those drops over the spokes that have one.
        static float NeckGap(Transform frame, MeshFilter filter,
                              out int spokes, out int open, out float worst)
        {
            spokes = 0; open = 0; worst = 0f;
            Mesh mesh = filter.sharedMesh;
            Vector3[] raw = mesh.vertices;
            int[] triangles = mesh.triangles;
            var p = new Vector3[raw.Length];
            for (int i = 0; i < raw.Length; i++)
                p[i] = frame.InverseTransformPoint(filter.transform.TransformPoint(raw[i]));
            // the points above the neck within 0.35 m of the axis
            const float stileSq = 0.122499995f;
            float neck = 1.6800001f,
                  cx0 = float.MaxValue, cx1 = float.MinValue,
                  cz0 = float.MaxValue, cz1 = float.MinValue;
            foreach (Vector3 v in p)
                if (v.y > neck + FootSlack && v.x * v.x + v.z * v.z < stileSq)
                {
                    cx0 = Mathf.Min(cx0, v.x); cx1 = Mathf.Max(cx1, v.x);
                    cz0 = Mathf.Min(cz0, v.z); cz1 = Mathf.Max(cz1, v.z);
                }
            // With no point above the neck the bounds stay inverted; MaxValue then fails the gap
            // check.
            if (cx1 < cx0) return float.MaxValue;
            // The centre is the middle of the points' xz box and relmax half its larger side.
            float cx = (cx0 + cx1) * 0.5f, cz = (cz0 + cz1) * 0.5f,
                  relmax = Mathf.Max(cx1 - cx0, cz1 - cz0) * 0.5f,
                  top = neck;
            // the highest of them outside the inner ring
            foreach (Vector3 v in p)
            {
                float dx = v.x - cx, dz = v.z - cz;
                // Points within 35% of relmax of the centre are left out, and top never drops
                // below the neck height.
                if (v.y > neck + FootSlack && dx * dx + dz * dz > relmax * relmax * 0.35f * 0.35f
                        && dx * dx + dz * dz < stileSq)
                    top = Mathf.Max(top, v.y);
            }
            // Only surfaces below halfway between neck and top are sampled, so spokes read the
            // lower part of the head and what is under it.
            float need = (neck + top) * 0.5f;
            var gaps = new List<float>();
            var spoke = new List<float>();
            for (int i = 0; i < NeckSpokes; i++)
            {
                float a = 2 * Mathf.PI * i / NeckSpokes,
                      x = cx + Mathf.Cos(a) * relmax * NeckRing,
                      z = cz + Mathf.Sin(a) * relmax * NeckRing;
                spoke.Clear();
                // Every triangle is tested against the vertical line at (x, z); hits at or above
                // the cut-off are dropped.
                for (int tri = 0; tri + 2 < triangles.Length; tri += 3)
                    if (Down(p[triangles[tri]], p[triangles[tri + 1]], p[triangles[tri + 2]],
                             x, z, out float h) && h < need)
                        spoke.Add(h);
                // a spoke with nothing under the cut-off says nothing
                if (spoke.Count == 0) continue;
                // Descending order makes spoke[0] the highest hit under the cut-off.
                spoke.Sort(); spoke.Reverse();
                float view = spoke[0], next = float.NaN;
                for (int i2 = 1; i2 < spoke.Count; i2++)
                    if (spoke[i2] >= view - NeckReach) { next = spoke[i2]; break; }
                if (float.IsNaN(next)) { open++; continue; }
                gaps.Add(view - next);
                worst = Mathf.Max(worst, view - next);
            }
            spokes = gaps.Count;
            if (gaps.Count == 0) return float.MaxValue;
            gaps.Sort();
            // Median of the gaps: with 9 the fifth, with 8 the mean of the fourth and fifth.
            return (gaps.Count & 1) == 1
                ? gaps[gaps.Count >> 1]
                : (gaps[gaps.Count / 2 - 1] + gaps[gaps.Count / 2]) / 2;
        }

        // through the triangle in xz, either winding, and the height on it;
        // a degenerate triangle is never hit
        static bool Down(Vector3 a, Vector3 b, Vector3 c, float x, float z, out float y)
        {
            y = 0f;
            // Twice the signed xz area of the triangle; dividing by it below makes the weights
            // independent of winding.
            float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float f = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det,
                  g = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det,
                  h = 1f - f - g;
            // A point on an edge has a zero weight and still counts as a hit.
            if (f < 0f || g < 0f || h < 0f) return false;
            y = f * a.y + g * b.y + h * c.y;
            return true;
        }

        // one shot of all of it, from further back
        static IEnumerator Together(TestPilot.Check c)
        {
            yield return new WaitForSeconds(1f);
            Vector3 focus = Vector3.zero;
            int n = 0;
            foreach (GameObject m in Made)
                if (m != null) { focus += Focus(m); n++; }
            // With nothing left to frame, the shot looks at a point four metres ahead and 0.6 m
            // up.
            focus = n > 0 ? focus / n
                : PilotKit.Ahead(4f, 0f) + Vector3.up * 0.6f;
            yield return Shot(c, "all", focus, ShotTurn, far: 6f, up: 2f);
            // Counts every tracked entry, including any that have since become null.
            c.Put("placed", Made.Count);
        }

        static void Off(TestPilot.Check c)
        {
            c.Put("hunt_cfg", PilotKit.Cfg("0 - Features", "Hallow Hunt", false));
            HallowPieces.Apply();
            foreach (string name in HallowPieces.Shipped)
            {
                GameObject prefab = PilotKit.Prefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                c.Put(name + "_enabled_off", piece.m_enabled);
                // Apply is expected to disable every shipped piece once the switch is off; prefabs
                // without a Piece are skipped here.
                c.Expect(!piece.m_enabled, name + " stays in the hammer with the hunt off");
            }
            // The feature is switched back on and applied again so the game is left as the suite
            // found it.
            c.Put("hunt_cfg_back", PilotKit.Cfg("0 - Features", "Hallow Hunt", true));
            HallowPieces.Apply();
        }

        static IEnumerator Done(TestPilot.Check c)
        {
            yield return new WaitForSeconds(1f);
            int n = 0;
            foreach (GameObject m in Made)
                if (m != null) { PilotKit.Remove(m); n++; }
            Made.Clear();
            // The environment manager's debug time-of-day flag is cleared when an environment
            // manager exists.
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            c.Put("removed", n);
            c.Put("shots", _shots);
            c.Expect(_shots >= 5, "only " + _shots + " shots were saved");
        }
    }
}
