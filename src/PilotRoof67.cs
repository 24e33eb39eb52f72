/*
 * Registers a test suite that switches on the small roof pieces and then checks the 67 degree
 * pieces three ways. The first check reads prefab data against the full size vanilla siblings. The
 * second places every piece in the air and compares texture density triangle by triangle. The
 * third builds houses on a post and beam frame and casts rays across their joints. Pairs feeds the
 * first two checks; Put, Frame, House67, House45, Narrow and Hold lay pieces by their lowest snap
 * point; Build turns the placed meshes into colliders on their own layer for Seams to raycast
 * against. Houses changes weather, time, season, camera and HUD, and puts them back in finally
 * blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks the 67 degree roofing. Every new piece has to be in the hammer like its full
    /// size sibling, cost no more, and hold and wear the same; every new one has to keep the
    /// texture size of the full sibling; and houses built on a vanilla frame out of 67 degree
    /// pieces have to close without seams. Named suite roof67.
    /// </summary>
    internal static class PilotRoof67
    {
        /// <summary>
        /// Key the suite is stored under in TestPilot.Suites; it is also the name passed to each
        /// t.Run.
        /// </summary>
        private const string S = "roof67";
        /// <summary>
        /// The three roof kinds; Full, Top and Corner map anything that is not "Straw" or "Dark" to
        /// the Wood names.
        /// </summary>
        private static readonly string[] Kinds = { "Straw", "Dark", "Wood" };
        /// <summary>
        /// Spacing in metres between sample points along a seam in Seam; 0.010 gives one sample per
        /// centimetre.
        /// </summary>
        private const float Step = 0.010f;
        /// <summary>
        /// Rays cast on each side of the seam line at every sample, 1 mm apart, so each sample
        /// spans 31 rays from -15 mm to +15 mm.
        /// </summary>
        private const int Scan = 15;
        /// <summary>
        /// Pass limit for the widest gap of a 67 degree house, in metres (10 mm).
        /// </summary>
        private const float Near = 0.010f;
        /// <summary>
        /// Distance along world x between the four house spots, so the houses stand at 0, 13, 26
        /// and 39 m from the site centre.
        /// </summary>
        private const float Apart = 13f;
        /// <summary>
        /// Distance along world x between the narrow rows.
        /// </summary>
        private const float RowApart = 24f;
        /// <summary>
        /// How far the narrow rows sit behind the houses, along negative z.
        /// </summary>
        private const float RowBack = 20f;

        /// <summary>The central pass registers this suite.</summary>
        internal static void Register()
        {
            // Stores the enumerator factory under the suite key, replacing any earlier entry with
            // the same key.
            TestPilot.Suites[S] = All;
        }

        /// <summary>All runs.</summary>
        private static IEnumerator All(TestPilot t)
        {
            // Turns the small roof option on before the checks, so the new pieces are expected to
            // be enabled in the hammer.
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", true);
            // One frame passes before Features.Apply, so the changed setting has a frame to take
            // effect before the pieces are rebuilt from it.
            yield return null;
            Features.Apply();

            // Runs the checks one after another; each yield waits for the previous run to finish
            // before the next one places anything.
            yield return t.Run(S, "every new 67 degree piece is in the hammer like its full size sibling", Pieces);
            // The later runs also pass 120 and 400 to t.Run; they place and photograph pieces, so
            // they take much longer than the data check.
            yield return t.Run(S, "new 67 degree pieces keep the texture size and look of their siblings", Looks, 120f);
            yield return t.Run(S, "67 degree houses on a vanilla frame close without gaps", Houses, 400f);

            // The option is switched back off and applied again after the last run.
            PilotKit.Cfg("3 - Building", "Flat and small roof pieces", false);
            Features.Apply();
        }

        /// <summary>The full size sibling of a kind.</summary>
        private static string Full(string kind)
        {
            // Any kind other than "Straw" or "Dark" falls through to the Wood name.
            return kind == "Straw" ? "wood_roof_67" : kind == "Dark" ? "darkwood_roof_67" : "MP_RoofWood67";
        }

        /// <summary>The full size top piece of a kind.</summary>
        private static string Top(string kind)
        {
            // Same three-way choice as Full, giving the ridge piece instead of the slope.
            return kind == "Straw" ? "wood_roof_top_67" : kind == "Dark" ? "darkwood_roof_top_67" : "MP_RoofWood67Top";
        }

        /// <summary>The full size corner of a kind and a style.</summary>
        private static string Corner(string kind, string which)
        {
            // Wood corners append the style as given; the other kinds lower-case it and put it
            // between the prefix and "_67", so Corner("Straw", "Icorner") gives
            // "wood_roof_icorner_67".
            return kind == "Wood" ? "MP_RoofWood67" + which
                : (kind == "Straw" ? "wood_roof_" : "darkwood_roof_") + which.ToLowerInvariant() + "_67";
        }

        /// <summary>The 67 degree gable the roofs step down onto.</summary>
        private static string Gable()
        {
            // The first name that resolves to a prefab with a Piece wins; the order sets which
            // gable is preferred.
            foreach (string name in new[] { "wood_wall_roof_67_a", "wood_wall_roof_67" })
            {
                GameObject prefab = PilotKit.Prefab(name);
                if (prefab != null && prefab.GetComponent<Piece>() != null)
                {
                    return name;
                }
            }
            // When neither name has a Piece, the second name is still returned, so the callers
            // report it as missing instead of getting null.
            return "wood_wall_roof_67";
        }

        /// <summary>Every new piece paired with the vanilla piece its texture size is read off.</summary>
        private static List<string[]> Pairs()
        {
            // Each entry holds the new prefab name, the vanilla prefab it is judged against, and
            // the child transform name Pieces looks for ("steep").
            List<string[]> list = new List<string[]>();
            foreach (string kind in Kinds)
            {
                string prefix = "MP_Roof" + kind + "67";
                // Half, Short and Quarter slopes are all compared with the same full slope, so one
                // sibling appears in three pairs.
                list.Add(new[] { prefix + "Half", Full(kind), "steep" });
                list.Add(new[] { prefix + "Short", Full(kind), "steep" });
                list.Add(new[] { prefix + "Quarter", Full(kind), "steep" });
                list.Add(new[] { prefix + "TopHalf", Top(kind), "steep" });
                list.Add(new[] { prefix + "TopQuarter", Top(kind), "steep" });
            }
            // The two small gables close the list: 3 kinds times 5 pieces plus 2 gables gives 17
            // pairs.
            list.Add(new[] { "MP_WoodWallRoof67Small", Gable(), "steep" });
            list.Add(new[] { "MP_WoodWallRoof67SmallDown", "wood_wall_roof_67_upsidedown", "steep" });
            return list;
        }

        /// <summary>The total of a piece's resources, tar left out.</summary>
        private static int Total(Piece piece)
        {
            // Null resource entries and entries with no item are skipped; tar is left out of the
            // sum. A piece costing 4 wood and 2 tar totals 4.
            return piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_resItem.name != "Tar").Sum(r => r.m_amount);
        }

        /// <summary>The triangles of a prefab's LOD0, -1 if that cannot be read.</summary>
        private static int Triangles(GameObject go)
        {
            int total = 0;
            // Only the first descendant named "New", inactive ones included, is searched; a prefab
            // without it gives -1.
            Transform model = go.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(k => k.name == "New");
            if (model == null)
            {
                return -1;
            }
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // If any mesh under the model cannot be opened, the count as a whole is -1, not a
                // partial sum.
                Mesh readable = RoofTrim.Open(mf.sharedMesh);
                if (readable == null)
                {
                    return -1;
                }
                // Only a filter named exactly "lod1" is left out; every other filter, whatever its
                // name, adds its index count divided by 3.
                if (mf.name != "lod1")
                {
                    total += readable.triangles.Length / 3;
                }
            }
            return total;
        }

        /// <summary>Every new piece is in the hammer, named, costed, worn and holds like its sibling.</summary>
        private static void Pieces(TestPilot.Check c)
        {
            int matching = 0;
            List<string[]> pairs = Pairs();
            // Records which gable name Gable chose, so the report shows the sibling the small
            // gable was measured against.
            c.Put("gable_sibling", Gable());

            foreach (string[] pair in pairs)
            {
                GameObject made = PilotKit.Prefab(pair[0]);
                GameObject full = PilotKit.Prefab(pair[1]);
                Piece piece = made != null ? made.GetComponent<Piece>() : null;
                Piece sibling = full != null ? full.GetComponent<Piece>() : null;
                // The second Expect runs only when the first passes, so a missing new piece
                // reports just itself and the pair is skipped.
                if (!c.Expect(piece != null, pair[0] + " is missing") || !c.Expect(sibling != null, pair[1] + " is missing"))
                {
                    continue;
                }

                WearNTear wear = made.GetComponent<WearNTear>();
                WearNTear siblingWear = full.GetComponent<WearNTear>();
                string name = Localization.instance.Localize(piece.m_name);
                string text = Localization.instance.Localize(piece.m_description);
                // pair[2] is a child name; its presence on the new prefab is the "made the
                // expected way" test.
                bool pitch = made.transform.Find(pair[2]) != null;

                // Unlike Total, this does not skip null entries in m_resources; it only checks
                // m_resItem for null.
                bool tarred = piece.m_resources.Any(r => r.m_resItem != null && r.m_resItem.name == "Tar");
                int weight = Total(piece);
                int siblingWeight = Total(sibling);
                // Cost as a fraction of the sibling's, for the report only; 0 when the sibling
                // costs nothing but tar. Example: 3 against 6 gives 0.5.
                float ratio = siblingWeight > 0 ? (float)weight / siblingWeight : 0f;
                // Either count can be -1 when the mesh could not be read; the triangle check below
                // skips the comparison only when the sibling's count is -1.
                int tris = Triangles(made);
                int siblingTris = Triangles(full);
                string station = piece.m_craftingStation != null ? piece.m_craftingStation.name : "none";
                string siblingStation = sibling.m_craftingStation != null ? sibling.m_craftingStation.name : "none";

                c.Put(pair[0], "'" + name + "' " + (pitch ? pair[2] : "NOT " + pair[2]) + ", cost " + weight + " of " + siblingWeight + " (" + PilotKit.F(ratio) + "), health " + PilotKit.F(wear.m_health) + "/" + PilotKit.F(siblingWear.m_health) + ", " + wear.m_materialType + "/" + siblingWear.m_materialType + ", triangles " + tris + "/" + siblingTris + ", station " + station);

                // The checks are joined with a single & so that every one of them runs and records
                // its own message, even after one has failed; && would stop at the first failure.
                // A name counts as proper when it is localized (not starting with "$" or "[") and
                // contains "67". Cost must be at least 1 and no more than the sibling's. Wood roof
                // pieces must not use tar. The triangle count may exceed the sibling's by at most
                // 8.
                bool one = c.Expect(!name.StartsWith("$") && !name.StartsWith("[") && name.Contains("67"), pair[0] + " has no proper name: " + name)
                    & c.Expect(!text.StartsWith("$") && !text.StartsWith("[") && text.Length > 10, pair[0] + " has no description: " + text)
                    & c.Expect(piece.m_enabled, pair[0] + " is not in the hammer with roofs on")
                    & c.Expect(piece.m_category == sibling.m_category, pair[0] + " sits in another hammer tab than " + pair[1])
                    & c.Expect(station == siblingStation, pair[0] + " needs " + station + " but " + pair[1] + " needs " + siblingStation)
                    & c.Expect(pitch, pair[0] + " was not made the expected way (" + pair[2] + ")")
                    & c.Expect(Mathf.Approximately(wear.m_health, siblingWear.m_health) && wear.m_materialType == siblingWear.m_materialType
                                && wear.m_noRoofWear == siblingWear.m_noRoofWear && wear.m_noSupportWear == siblingWear.m_noSupportWear
                                && wear.m_supports == siblingWear.m_supports, pair[0] + " does not wear or hold like " + pair[1])
                    & c.Expect(weight >= 1 && weight <= siblingWeight, pair[0] + " costs " + weight + " against " + siblingWeight + " for the full piece")
                    & c.Expect(!pair[0].StartsWith("MP_RoofWood") || !tarred, pair[0] + " costs tar")
                    & c.Expect(siblingTris < 0 || tris <= siblingTris + 8, pair[0] + " has more triangles (" + tris + ") than " + pair[1] + " (" + siblingTris + ")");
                if (one)
                {
                    matching++;
                }
            }

            // Count of pairs where every check above passed, against the 17 pairs.
            c.Put("matching", matching + " of " + pairs.Count);
        }

        /// <summary>A placed piece kept from wearing for lack of support.</summary>
        private static GameObject Steady(GameObject go)
        {
            WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
            if (wear != null)
            {
                // Setting m_noSupportWear keeps a piece hanging in the air or on an unfinished
                // frame from taking support damage and breaking before it is measured.
                wear.m_noSupportWear = true;
            }
            return go;
        }

        /// <summary>Every drawn triangle as a size on the UV map and an area in the world.</summary>
        private static List<Vector2> Densities(GameObject go)
        {
            List<Vector2> list = new List<Vector2>();
            // Same model lookup as Triangles; without a "New" child the list stays empty, and
            // Matching then returns 0.
            Transform model = go.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(k => k.name == "New");
            if (model == null)
            {
                return list;
            }

            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer rend = mf.GetComponent<MeshRenderer>();
                Mesh readable = RoofTrim.Open(mf.sharedMesh);
                // Filters without a renderer or a readable mesh are skipped, as are any whose name
                // contains "lod" in any case or "[low]", so only the detailed mesh is measured.
                if (rend == null || readable == null || mf.name.ToLowerInvariant().Contains("lod") || mf.name.Contains("[low]"))
                {
                    continue;
                }

                Vector3[] corners = readable.vertices;
                Vector2[] maps = readable.uv;
                // A mesh whose UV count differs from its vertex count cannot be indexed per
                // vertex, so it is left out.
                if (maps.Length != corners.Length)
                {
                    continue;
                }

                // Submesh i is drawn with material i; submeshes beyond the material list have no
                // material and are not measured.
                for (int sub = 0; sub < readable.subMeshCount && sub < rend.sharedMaterials.Length; sub++)
                {
                    Material mat = rend.sharedMaterials[sub];
                    // The material's main texture tiling scales the UVs, because a tiling of 2
                    // fits twice as many texture repeats onto the same triangle.
                    Vector2 tiling = mat != null && mat.HasProperty("_MainTex") ? mat.mainTextureScale : Vector2.one;
                    int[] faces = readable.GetTriangles(sub);
                    for (int t = 0; t + 2 < faces.Length; t += 3)
                    {
                        Vector3 a = mf.transform.TransformPoint(corners[faces[t]]);
                        Vector3 b = mf.transform.TransformPoint(corners[faces[t + 1]]);
                        Vector3 cpos = mf.transform.TransformPoint(corners[faces[t + 2]]);
                        // Half the cross product's length is the triangle's area after the
                        // transform, so scale on the mesh object is included.
                        float world = Vector3.Cross(b - a, cpos - a).magnitude * 0.5f;
                        Vector2 ta = Vector2.Scale(maps[faces[t]], tiling);
                        Vector2 tb = Vector2.Scale(maps[faces[t + 1]], tiling) - ta;
                        Vector2 tc = Vector2.Scale(maps[faces[t + 2]], tiling) - ta;
                        // Half the absolute 2D cross product is the triangle's area in tiled UV
                        // space.
                        float uv = Mathf.Abs(tb.x * tc.y - tb.y * tc.x) * 0.5f;
                        // Degenerate triangles, in the world or on the UV map, are dropped so the
                        // ratio below cannot divide by zero or read as 0.
                        if (world > 0.0001f && uv > 0.00000001f)
                        {
                            // x is the square root of UV area over world area, a linear texture
                            // scale; y is the world area used as weight. Example: UV area 0.005 on
                            // 0.5 square metres gives sqrt(0.01) = 0.1.
                            list.Add(new Vector2(Mathf.Sqrt(uv / world), world));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>How much of one piece's surface sits inside 3 percent of some density of the other.</summary>
        private static float Matching(List<Vector2> small, List<Vector2> full, out float middle)
        {
            middle = 0f;
            if (small.Count == 0 || full.Count == 0)
            {
                return 0f;
            }
            // Sorted so each density of the first list can be matched to its nearest densities in
            // the second list by binary search.
            float[] sizes = full.Select(k => k.x).OrderBy(k => k).ToArray();
            float inside = 0f;
            float surface = 0f;
            foreach (Vector2 k in small)
            {
                // BinarySearch returns the index on an exact hit, otherwise the bitwise complement
                // of the insertion point, which ~at turns back into an index from 0 to
                // sizes.Length.
                int at = Array.BinarySearch(sizes, k.x);
                if (at < 0)
                {
                    at = ~at;
                }
                float nearest = float.MaxValue;
                // Only the neighbours on both sides of the insertion point can be nearest; the
                // loop bounds clamp them to the array, so an insertion point past the end checks
                // only the last entry.
                for (int i = Mathf.Max(0, at - 1); i <= Mathf.Min(sizes.Length - 1, at); i++)
                {
                    // The distance is relative: a density of 0.1 against 0.099 gives 0.01, well
                    // inside the 3 percent limit.
                    nearest = Mathf.Min(nearest, Mathf.Abs(sizes[i] / k.x - 1f));
                }
                surface += k.y;
                if (nearest < 0.03f)
                {
                    inside += k.y;
                }
            }
            // The middle ratio compares the upper medians (index Count / 2) of the two lists.
            List<float> meds = small.Select(k => k.x).OrderBy(k => k).ToList();
            // Example: densities 0.1 and 0.2 (one square metre each) against 0.099 and 0.3. 0.1
            // matches within 1 percent; 0.2 is about 50 percent off both neighbours. That gives a
            // share of 0.5 and a middle ratio of 0.2 / 0.3, about 0.67.
            middle = meds[meds.Count / 2] / sizes[sizes.Length / 2];
            // The share is weighted by world area, so a few large mismatched triangles count more
            // than many small matched ones.
            return surface > 0f ? inside / surface : 0f;
        }

        /// <summary>Each new piece placed by day next to the vanilla one it copies and their texture sizes compared.</summary>
        private static IEnumerator Looks(TestPilot.Check c)
        {
            // Waits until the player is on land, then sets daytime, before anything is placed.
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            Player player = PilotKit.Me;
            if (!c.Expect(player != null, "no player"))
            {
                yield break;
            }

            Vector3 fwd = player.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Pieces are placed 30 m ahead and 25 m above the player, turned to face back toward
            // the player.
            Vector3 on = player.transform.position + fwd * 30f + Vector3.up * 25f;
            List<string[]> pairs = Pairs();
            Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
            int shelf = 0;
            foreach (string[] pair in pairs)
            {
                for (int part = 0; part < 2; part++)
                {
                    // Each prefab is placed only once, even when it is the sibling of several
                    // pairs. Every new placement moves 3.5 m further along the row to the player's
                    // right.
                    if (!made.ContainsKey(pair[part]))
                    {
                        made[pair[part]] = Steady(Make(pair[part], on + side * (shelf * 3.5f), Quaternion.LookRotation(-fwd)));
                        shelf++;
                    }
                }
            }
            // One second gives the placed objects time to settle before their meshes are read.
            yield return new WaitForSeconds(1f);

            int matching = 0;
            foreach (string[] pair in pairs)
            {
                // Here the variable named full holds the new piece (pair[0]) and small holds its
                // vanilla sibling (pair[1]).
                GameObject full = made[pair[0]];
                GameObject small = made[pair[1]];
                if (!c.Expect(full != null && small != null, pair[0] + " or " + pair[1] + " could not be placed"))
                {
                    continue;
                }
                // sizeSmall gets the new piece's densities and sizeFull the sibling's, so the
                // share below is the part of the new piece's surface whose texture scale also
                // occurs on the sibling.
                List<Vector2> sizeSmall = Densities(full);
                List<Vector2> sizeFull = Densities(small);
                float middleF;
                float share = Matching(sizeSmall, sizeFull, out middleF);
                c.Put(pair[0], PilotKit.F(share * 100f) + "% of its surface has a texture size found on " + pair[1] + ", middle ratio " + PilotKit.F(middleF) + ", triangles " + sizeSmall.Count + "/" + sizeFull.Count);

                // A pair passes when over 95 percent of the new piece's surface matches and the
                // middle ratio lies between 0.85 and 1.18.
                if (c.Expect(share > 0.95f && middleF > 0.85f && middleF < 1.18f, pair[0] + " texture size differs from " + pair[1] + ": " + PilotKit.F(share * 100f) + "% matching, middle ratio " + PilotKit.F(middleF)))
                {
                    matching++;
                }
            }
            c.Put("matching", matching + " of " + pairs.Count);

            // Removal happens only when the run gets this far; an earlier yield break leaves
            // nothing placed, since the player check comes before any placement.
            foreach (GameObject go in made.Values)
            {
                PilotKit.Remove(go);
            }
        }

        /// <summary>A named prefab turned and placed, null if it is not there.</summary>
        private static GameObject Make(string name, Vector3 at, Quaternion turn)
        {
            GameObject prefab = PilotKit.Prefab(name);
            // The clone takes the prefab's own scale; null is returned only when the prefab is not
            // found.
            return prefab == null ? null : UnityEngine.Object.Instantiate(prefab, at, turn);
        }

        /// <summary>The snap points a prefab is made up with.</summary>
        private static List<Vector3> LocalSnaps(GameObject prefab)
        {
            List<Vector3> list = new List<Vector3>();
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                Transform child = prefab.transform.GetChild(i);
                // Only direct children are looked at, and only those tagged "snappoint"; deeper
                // children are ignored.
                if (child.CompareTag("snappoint"))
                {
                    list.Add(child.localPosition);
                }
            }
            return list;
        }

        /// <summary>The snap points of one placed piece in the world.</summary>
        private static List<Vector3> WorldSnaps(GameObject go)
        {
            List<Vector3> list = new List<Vector3>();
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Transform child = go.transform.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    list.Add(child.position);
                }
            }
            return list;
        }

        /// <summary>Lowest, then left, so the eave joint is taken before the one where the runs meet.</summary>
        private static float LowLeft(Vector3 v)
        {
            // Height dominates (weight 100), then x (weight 10), then larger z. Example: (-1, 0,
            // 0) scores -10 and (0, 0, 0) scores 0, so the left point wins at equal height; a
            // point 1 m higher scores at least 100 more, so it loses unless it lies more than 10 m
            // to the left.
            return v.y * 100f + v.x * 10f - v.z;
        }

        /// <summary>One piece turned and placed, shifted so its eave joint lands on the given point.</summary>
        private static GameObject Put(List<GameObject> into, string name, float turn, Vector3 target, TestPilot.Check c)
        {
            GameObject prefab = PilotKit.Prefab(name);
            if (prefab == null)
            {
                c.Expect(false, name + " is missing");
                return null;
            }
            Quaternion rot = Quaternion.Euler(0f, turn, 0f);
            List<Vector3> locals = LocalSnaps(prefab);
            Vector3 at = target;
            if (locals.Count > 0)
            {
                // OrderBy with First picks the lowest score; equal scores keep the snap points in
                // child order.
                Vector3 eave = locals.OrderBy(LowLeft).First();
                // The local snap offset is turned with the piece and subtracted, so that snap
                // lands on target. Example: eave at local (-1, 0, 0), turn 180 and target (0, 2,
                // 0) give rot * eave = (1, 0, 0), so the piece is placed at (-1, 2, 0).
                at = target - rot * eave;
            }
            GameObject go = Steady(UnityEngine.Object.Instantiate(prefab, at, rot));
            into.Add(go);
            return go;
        }

        /// <summary>A wood pole stood with the foot of its colliders on the given point.</summary>
        private static IEnumerator Post(List<GameObject> into, Vector3 foot)
        {
            // The pole is first placed 1 m above the foot, then moved so its colliders stand on
            // the foot.
            GameObject pole = Steady(Make("wood_pole2", foot + Vector3.up * 1.0f, Quaternion.identity));
            if (pole == null)
            {
                yield break;
            }
            into.Add(pole);
            // One frame passes so the collider bounds reflect the new transform before they are
            // read.
            yield return null;
            Collider[] colliders = pole.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
            {
                yield break;
            }
            Bounds bounds = colliders[0].bounds;
            foreach (Collider col in colliders)
            {
                bounds.Encapsulate(col.bounds);
            }
            // Moves the combined collider bounds so their bottom lies at foot.y and their centre
            // at foot.x and foot.z; the pole's own origin does not matter.
            pole.transform.position += new Vector3(foot.x - bounds.center.x, foot.y - bounds.min.y, foot.z - bounds.center.z);
        }

        /// <summary>The posts and beams of a 3 by 4 house.</summary>
        private static IEnumerator Frame(List<GameObject> into, Vector3 o, TestPilot.Check c)
        {
            // Four corner posts, 3 m apart along x and 4 m apart along z.
            foreach (float x in new[] { -1.5f, 1.5f })
            {
                foreach (float z in new[] { -2f, 2f })
                {
                    yield return Post(into, o + new Vector3(x, 0f, z));
                }
            }

            // Along each long side a beam starts at x = -1.5 and another at x = 0.5, each placed
            // by its own lowest-left snap point.
            foreach (float z in new[] { -2f, 2f })
            {
                Put(into, "wood_beam", 0f, o + new Vector3(-1.5f, 2f, z), c);
                Put(into, PilotKit.Prefab("wood_beam_1") != null ? "wood_beam_1" : "wood_beam", 0f, o + new Vector3(0.5f, 2f, z), c);
            }
            // The end beams are turned 90 degrees and start at z = 2 and z = 0, so the two
            // together run from the front to the back post.
            foreach (float x in new[] { -1.5f, 1.5f })
            {
                Put(into, "wood_beam", 90f, o + new Vector3(x, 2f, 2f), c);
                Put(into, "wood_beam", 90f, o + new Vector3(x, 2f, 0f), c);
            }
        }

        /// <summary>A 67 degree house of one kind over a vanilla frame, its new pieces also kept in mine.</summary>
        private static IEnumerator House67(List<GameObject> into, List<GameObject> mine, string kind, Vector3 o, TestPilot.Check c)
        {
            yield return Frame(into, o, c);
            string roofs = "MP_Roof" + kind + "67";

            // round is 1 for the front slope (z = 2, no turn) and -1 for the back (z = -2, turned
            // 180 degrees).
            foreach (float round in new[] { 1f, -1f })
            {
                float turn = round > 0 ? 0f : 180f;
                // Turning 180 degrees mirrors the lowest-left snap point, so the back pieces start
                // 2 m further along x than the front ones and still cover the same span.
                mine.Add(Put(into, roofs + "Short", turn, o + new Vector3(round > 0 ? -1.5f : 0.5f, 2f, 2f * round), c));
                mine.Add(Put(into, roofs + "Quarter", turn, o + new Vector3(round > 0 ? 0.5f : 1.5f, 2f, 2f * round), c));
            }
            // The vanilla ridge piece goes at the left end of the ridge line and the new
            // half-length ridge follows at x = 0.5.
            Put(into, Top(kind), 0f, o + new Vector3(-1.5f, 4f, 1f), c);
            mine.Add(Put(into, roofs + "TopHalf", 0f, o + new Vector3(0.5f, 4f, 1f), c));

            // At each gable end the vanilla wall fills the middle and four small 67 degree gables
            // go around it, two at each height, turned toward the front or the back.
            foreach (float x in new[] { -1.5f, 1.5f })
            {
                Put(into, "woodwall", 90f, o + new Vector3(x, 2f, 1f), c);
                mine.Add(Put(into, "MP_WoodWallRoof67Small", 90f, o + new Vector3(x, 2f, 2f), c));
                mine.Add(Put(into, "MP_WoodWallRoof67Small", -90f, o + new Vector3(x, 2f, -2f), c));
                mine.Add(Put(into, "MP_WoodWallRoof67Small", 90f, o + new Vector3(x, 4f, 1f), c));
                mine.Add(Put(into, "MP_WoodWallRoof67Small", -90f, o + new Vector3(x, 4f, -1f), c));
            }
            yield return null;
        }

        /// <summary>One narrow row of a kind: the pitches, the full sibling beside its half and two gables for the shots.</summary>
        private static IEnumerator Narrow(List<GameObject> into, List<GameObject> mine, List<GameObject> show, string kind, Vector3 o, float yaw, Vector3 sun, TestPilot.Check c)
        {
            // Every offset in the row is turned by the same yaw about the row origin, so the row
            // keeps its layout whatever way it faces.
            Quaternion a = Quaternion.Euler(0f, yaw, 0f);
            string roofs = "MP_Roof" + kind + "67";

            // The two quarter slopes face each other across 3 m, with the ridge quarter 2 m
            // higher.
            mine.Add(Put(into, roofs + "Quarter", yaw, o + a * new Vector3(-0.5f, 2f, 1.5f), c));
            mine.Add(Put(into, roofs + "Quarter", 180f + yaw, o + a * new Vector3(0.5f, 2f, -1.5f), c));
            mine.Add(Put(into, roofs + "TopQuarter", yaw, o + a * new Vector3(-0.5f, 4f, 0.5f), c));
            // the full sibling beside the half
            Put(into, Full(kind), yaw, o + a * new Vector3(2f, 2f, 1f), c);
            mine.Add(Put(into, roofs + "Half", yaw, o + a * new Vector3(4f, 2f, 1f), c));

            // The upside-down small gable starts from the same point as the first quarter slope.
            mine.Add(Put(into, "MP_WoodWallRoof67SmallDown", -90f + yaw, o + a * new Vector3(-0.5f, 2f, 1.5f), c));

            // These two gables stand apart from the rest and are only collected in show, for the
            // close-up shots.
            GameObject east = Put(into, "MP_WoodWallRoof67Small", yaw, o + a * new Vector3(6.5f, 2f, 0f), c);
            GameObject west = Put(into, "MP_WoodWallRoof67SmallDown", yaw, o + a * new Vector3(9f, 2f, 0f), c);
            show.Add(east);
            show.Add(west);

            // Holds up the row with posts and beams under its snap points at the row's floor
            // level, 2 m above the row origin.
            Hold(into, o.y + 2f, c);
            yield return null;
        }

        /// <summary>The way a piece catches the sun, up-facing triangles only.</summary>
        private static Vector3 FaceWay(GameObject go)
        {
            Vector3 away = Vector3.zero;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
            {
                Renderer rend = mf.GetComponent<Renderer>();
                if (rend == null || !rend.enabled || mf.sharedMesh == null)
                {
                    continue;
                }
                Mesh readable = RoofTrim.Open(mf.sharedMesh);
                if (readable == null || !readable.isReadable)
                {
                    continue;
                }
                Vector3[] corners = readable.vertices;
                int[] faces = readable.triangles;
                for (int t = 0; t + 2 < faces.Length; t += 3)
                {
                    Vector3 a = mf.transform.TransformPoint(corners[faces[t]]);
                    Vector3 normal = Vector3.Cross(mf.transform.TransformPoint(corners[faces[t + 1]]) - a, mf.transform.TransformPoint(corners[faces[t + 2]]) - a);
                    // Only triangles whose unit normal points more than a little upward count (y
                    // above 0.2), so roof faces count and walls and undersides do not.
                    if (normal.sqrMagnitude > 0.0000000001f && normal.normalized.y > 0.2f)
                    {
                        // The cross product is not normalized, so each face's horizontal direction
                        // is weighted by twice its area; the winding order sets which way it
                        // points.
                        away += new Vector3(normal.x, 0f, normal.z);
                    }
                }
            }
            // When the upward faces cancel out or there are none, the zero vector tells callers no
            // direction was found.
            return away.sqrMagnitude < 0.00000001f ? Vector3.zero : away.normalized;
        }

        /// <summary>The bounds of every visible renderer of a piece.</summary>
        private static Bounds Box(GameObject go)
        {
            Renderer[] rends = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            if (rends.Length == 0)
            {
                // With no visible renderer, a 1 m box at the piece's position stands in, so
                // callers still get a centre.
                return new Bounds(go.transform.position, Vector3.one);
            }
            Bounds b = rends[0].bounds;
            foreach (Renderer rend in rends)
            {
                b.Encapsulate(rend.bounds);
            }
            return b;
        }

        /// <summary>Turns a piece about its middle so its face catches the sun.</summary>
        private static void Turn(GameObject go, Vector3 sun, string label, TestPilot.Check c)
        {
            if (go == null)
            {
                return;
            }
            Vector3 away = FaceWay(go);
            if (away == Vector3.zero)
            {
                c.Put(label + "_face", "no face found");
                return;
            }
            // Signed angle about world up from the face direction to the sun, positive when the
            // sun lies clockwise seen from above.
            float turn = Vector3.SignedAngle(away, sun, Vector3.up);
            // Turning about the visual centre instead of the pivot keeps the piece over the same
            // spot.
            go.transform.RotateAround(Box(go).center, Vector3.up, turn);
            c.Put(label + "_face", "turned " + PilotKit.F(turn) + " degrees to face the sun");
        }

        /// <summary>Aims the camera at one piece from a given way, distance and height.</summary>
        private static IEnumerator Close(Dictionary<GameObject, Vector3> standing, GameObject go, Vector3 way, float far, float up, string shot, TestPilot.Check c)
        {
            // Every shot first checks that no narrow-row piece has moved or gone since its
            // position was recorded.
            string moved = Moved(standing);
            c.Expect(moved.Length == 0, "narrow rows before " + shot + ": " + moved);
            if (go == null)
            {
                c.Expect(false, shot + " has no piece");
                yield break;
            }
            Vector3 middle = Box(go).center;
            yield return Look(middle + way * far + Vector3.up * up, middle, shot, c);
        }

        /// <summary>A post under every snap point at floor level, and a beam along every 1 metre run between posts and every 2 metre run with no post halfway.</summary>
        private static void Hold(List<GameObject> into, float floor, TestPilot.Check c)
        {
            List<Vector3> posts = new List<Vector3>();
            // The list is copied first because the posts and beams placed below are added to the
            // same list.
            foreach (GameObject go in into.ToArray())
            {
                if (go == null)
                {
                    continue;
                }
                foreach (Vector3 point in WorldSnaps(go))
                {
                    // Only snap points within 10 cm of the floor height count, and one within 15
                    // cm in x and z of an existing post adds nothing, so pieces sharing a corner
                    // get a single post.
                    if (Mathf.Abs(point.y - floor) < 0.1f && !posts.Any(f => Mathf.Abs(f.x - point.x) < 0.15f && Mathf.Abs(f.z - point.z) < 0.15f))
                    {
                        posts.Add(new Vector3(point.x, floor, point.z));
                    }
                }
            }

            foreach (Vector3 at in posts)
            {
                // The pole is put 1.9 m below the point by its lowest-left snap point.
                Put(into, "wood_pole2", 0f, at + new Vector3(0f, -1.9f, 0f), c);
            }

            int beams = 0;
            for (int i = 0; i < posts.Count; i++)
            {
                for (int j = 0; j < posts.Count; j++)
                {
                    Vector3 near = posts[i];
                    Vector3 far = posts[j];
                    Vector3 mid = (near + far) * 0.5f;
                    // A post within 10 cm of the midpoint of the two posts; a 2 m span with such a
                    // post is already covered by two 1 m beams.
                    bool middle = posts.Any(f => (f - mid).sqrMagnitude < 0.01f);
                    // Runs along x are taken only from left to right and runs along z only from
                    // larger to smaller z, so each pair of posts is beamed once.
                    if (Mathf.Abs(near.z - far.z) < 0.05f && far.x > near.x)
                    {
                        float gap = far.x - near.x;
                        // Example: posts at x = 0, 1 and 2 on one line give 1 m beams from 0 and
                        // from 1; the 2 m pair is skipped because x = 1 holds a post.
                        if (Mathf.Abs(gap - 1f) < 0.05f || (Mathf.Abs(gap - 2f) < 0.05f && !middle))
                        {
                            // The short beam is used for 1 m spans when it exists; otherwise the
                            // long beam is used for both spans.
                            Put(into, gap < 1.5f && PilotKit.Prefab("wood_beam_1") != null ? "wood_beam_1" : "wood_beam", 0f, near, c);
                            beams++;
                        }
                    }
                    else if (Mathf.Abs(near.x - far.x) < 0.05f && near.z > far.z)
                    {
                        // Along z the gap is measured from the larger z, and the beam is turned 90
                        // degrees and put at that end.
                        float gap = near.z - far.z;
                        if (Mathf.Abs(gap - 1f) < 0.05f || (Mathf.Abs(gap - 2f) < 0.05f && !middle))
                        {
                            Put(into, gap < 1.5f && PilotKit.Prefab("wood_beam_1") != null ? "wood_beam_1" : "wood_beam", 90f, near, c);
                            beams++;
                        }
                    }
                }
            }
            // The report key carries the first post's x, so rows at different places get different
            // keys.
            c.Put("row_frame_" + PilotKit.F(posts.Count > 0 ? posts[0].x : 0), posts.Count + " posts, " + beams + " beams");
        }

        /// <summary>How far any piece has moved off where it stood, "" while every one is still in its place.</summary>
        private static string Moved(Dictionary<GameObject, Vector3> was)
        {
            int gone = 0;
            int moved = 0;
            float most = 0f;
            foreach (KeyValuePair<GameObject, Vector3> k in was)
            {
                // Destroyed or inactive objects count as gone; they are not measured.
                if (k.Key == null || !k.Key.activeInHierarchy)
                {
                    gone++;
                    continue;
                }
                float now = Vector3.Distance(k.Key.transform.position, k.Value);
                most = Mathf.Max(most, now);
                if (now > 0.01f)
                {
                    moved++;
                }
            }
            // Anything more than 1 cm from its recorded position counts as moved; the largest
            // distance is reported in centimetres.
            return gone + moved == 0 ? "" : gone + " gone, " + moved + " moved, most " + PilotKit.F(most * 100f) + " cm";
        }

        /// <summary>The lowest ground over a row's footprint.</summary>
        private static float Lowest(Vector3 o)
        {
            float low = float.MaxValue;
            // Samples an 11 by 5 grid: x from -7 to 5.5 in 1.25 m steps and z from -2 to 2 in 1 m
            // steps, 55 points.
            for (float dx = -7f; dx <= 5.6f; dx += 1.25f)
            {
                for (float dz = -2f; dz <= 2.1f; dz += 1f)
                {
                    if (ZoneSystem.instance.GetSolidHeight(o + new Vector3(dx, 0f, dz), out float h, 1000))
                    {
                        low = Mathf.Min(low, h);
                    }
                }
            }
            // If no sample finds ground, the row keeps its own height.
            return low < float.MaxValue ? low : o.y;
        }

        /// <summary>A 45 degree house on the same frame, for comparison.</summary>
        private static IEnumerator House45(List<GameObject> into, Vector3 o, TestPilot.Check c)
        {
            yield return Frame(into, o, c);
            foreach (float round in new[] { 1f, -1f })
            {
                float turn = round > 0 ? 0f : 180f;
                Put(into, "wood_roof_45", turn, o + new Vector3(round > 0 ? -1.5f : 0.5f, 2f, 2f * round), c);
                Put(into, "MP_RoofStraw45Half", turn, o + new Vector3(round > 0 ? 0.5f : 1.5f, 2f, 2f * round), c);
            }
            foreach (float x in new[] { -1.5f, 1.5f })
            {
                Put(into, "wood_wall_roof_45", 90f, o + new Vector3(x, 2f, 2f), c);
                Put(into, "wood_wall_roof_45", -90f, o + new Vector3(x, 2f, -2f), c);
            }
            yield return null;
        }

        /// <summary>How many snap points one piece lands on exactly where another stands.</summary>
        private static int Matched(GameObject go, List<GameObject> all, out int total)
        {
            // The piece's world snap points are compared against the snap points of the other
            // pieces in the same house list.
            List<Vector3> points = WorldSnaps(go);
            total = points.Count;
            int matched = 0;
            foreach (Vector3 at in points)
            {
                bool found = false;
                foreach (GameObject other in all)
                {
                    if (other == null || other == go)
                    {
                        continue;
                    }
                    // A match is a snap point of another piece within 1 cm; the piece's own points
                    // are skipped.
                    if (WorldSnaps(other).Any(v => (v - at).magnitude < 0.01f))
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    matched++;
                }
            }
            return matched;
        }

        /// <summary>The colliders the seams are tested against, on a layer of their own.</summary>
        private sealed class Probe
        {
            /// <summary>
            /// Parent of every probe collider; destroying it in Drop removes them all.
            /// </summary>
            public GameObject Root;
            public int Layer;
            public bool Backfaces;
        }

        /// <summary>Every LOD0 mesh of the pieces as its own mesh collider, with queries hitting back faces.</summary>
        private static Probe Build(List<GameObject> pieces)
        {
            Probe probe = new Probe();
            probe.Root = new GameObject("MP_Roof67Probe");
            // The probe colliders go on the "UI" layer, or layer 31 if that name is not defined,
            // and the raycasts in Seam use a mask of that one layer.
            probe.Layer = LayerMask.NameToLayer("UI");
            if (probe.Layer < 0)
            {
                probe.Layer = 31;
            }
            // The current global setting is saved so Drop can put it back.
            probe.Backfaces = Physics.queriesHitBackfaces;
            foreach (GameObject go in pieces)
            {
                if (go == null)
                {
                    continue;
                }
                HashSet<Renderer> outside = new HashSet<Renderer>();
                // Renderers that appear only in LOD1 or lower levels, and not in LOD0, are marked
                // so they are left out below.
                foreach (LODGroup group in go.GetComponentsInChildren<LODGroup>())
                {
                    LOD[] lods = group.GetLODs();
                    for (int i = 1; i < lods.Length; i++)
                    {
                        foreach (Renderer rend in lods[i].renderers)
                        {
                            if (rend != null && !lods[0].renderers.Contains(rend))
                            {
                                outside.Add(rend);
                            }
                        }
                    }
                }
                foreach (MeshRenderer rend in go.GetComponentsInChildren<MeshRenderer>())
                {
                    MeshFilter mf = rend.GetComponent<MeshFilter>();
                    // Also skipped: disabled renderers, those without a mesh, and any whose name
                    // contains "lod".
                    if (!rend.enabled || outside.Contains(rend) || mf == null || mf.sharedMesh == null || rend.name.ToLowerInvariant().Contains("lod"))
                    {
                        continue;
                    }
                    Mesh readable = RoofTrim.Open(mf.sharedMesh);
                    if (readable == null)
                    {
                        continue;
                    }
                    // Each collider gets its own object with the renderer's world position,
                    // rotation and scale, so the collider shape matches the drawn mesh.
                    GameObject k = new GameObject("k");
                    k.layer = probe.Layer;
                    k.transform.SetParent(probe.Root.transform, false);
                    k.transform.SetPositionAndRotation(rend.transform.position, rend.transform.rotation);
                    // lossyScale works as a local scale here because the probe root is made at the
                    // origin with no rotation or scale.
                    k.transform.localScale = rend.transform.lossyScale;
                    k.AddComponent<MeshCollider>().sharedMesh = readable;
                }
            }
            // Single-sided faces would otherwise let rays pass from behind; the flag stays on
            // until Drop restores it.
            Physics.queriesHitBackfaces = true;
            // Pushes the new transforms into physics at once, so raycasts in the same frame see
            // the colliders.
            Physics.SyncTransforms();
            return probe;
        }

        /// <summary>Puts the query flag back and takes the probe apart.</summary>
        private static void Drop(Probe probe)
        {
            Physics.queriesHitBackfaces = probe.Backfaces;
            UnityEngine.Object.Destroy(probe.Root);
        }

        /// <summary>The widest run of rays across one seam that hit nothing, in 1 mm steps; 0 when every ray hits.</summary>
        private static float Seam(Probe probe, Vector3 a, Vector3 b, Vector3 normal, out int leaks)
        {
            leaks = 0;
            normal.Normalize();
            // The across direction lies in the seam's surface at right angles to the seam, so the
            // rays fan out over both sides of the joint.
            Vector3 across = Vector3.Cross((b - a).normalized, normal).normalized;
            float length = (b - a).magnitude;
            // At least 2 cuts; with the 1 cm step a 2 m seam gets 200 cuts and so 201 sample
            // points, both ends included.
            int cuts = Mathf.Max(2, Mathf.CeilToInt(length / Step));
            int widest = 0;
            for (int i = 0; i <= cuts; i++)
            {
                Vector3 at = Vector3.Lerp(a, b, (float)i / cuts);
                int run = 0;
                int joint = 0;
                for (int k = -Scan; k <= Scan; k++)
                {
                    // Each ray starts 1.2 m out along the normal and is cast 2 m back, so it
                    // covers from 1.2 m in front of the surface to 0.8 m behind it.
                    Vector3 start = at + across * (k * 0.001f) + normal * 1.2f;
                    // Only the probe layer is tested, so terrain and the live pieces' own
                    // colliders cannot close a gap.
                    bool met = Physics.Raycast(start, -normal, 2f, 1 << probe.Layer, QueryTriggerInteraction.Ignore);
                    if (met)
                    {
                        // A hit ends the current run of misses.
                        run = 0;
                        continue;
                    }
                    run++;
                    joint = Mathf.Max(joint, run);
                }
                // A sample with any miss counts as one leak, whatever the gap's width.
                if (joint > 0)
                {
                    leaks++;
                }
                widest = Mathf.Max(widest, joint);
            }
            // The widest run of misses at any sample, converted to metres: 3 rays missing in a row
            // give 0.003 m, and the most is 31 rays, 0.031 m.
            return widest * 0.001f;
        }

        /// <summary>Both ends of a seam pulled together by the given distance.</summary>
        private static Vector3 Inset(Vector3 a, Vector3 b, float by, out Vector3 end)
        {
            Vector3 along = (b - a).normalized;
            // Both ends move inward by the same distance, so a 2 m seam inset by 0.03 becomes 1.94
            // m long.
            end = b - along * by;
            return a + along * by;
        }

        /// <summary>Every joint of one house, each reported and the widest gap returned.</summary>
        private static float Seams(Probe probe, Vector3 o, bool steep, string label, TestPilot.Check c)
        {
            // rise is the outward normal of the front slope: (0, 1, 2) for the steep roof and (0,
            // 1, 1) for 45 degrees; rise2 mirrors it along z for the back.
            Vector3 rise = steep ? new Vector3(0f, 1f, 2f) : new Vector3(0f, 1f, 1f);
            Vector3 rise2 = new Vector3(0f, rise.y, -rise.z);
            // For the steep house the joints between slope and ridge lie at z = ±1; for the 45
            // degree house they meet at z = 0.
            float top = steep ? 1f : 0f;

            List<KeyValuePair<string, Vector3[]>> joints = new List<KeyValuePair<string, Vector3[]>>();
            foreach (float round in new[] { 1f, -1f })
            {
                Vector3 outer = round > 0 ? rise : rise2;
                string side = round > 0 ? "front" : "back";
                // Each entry holds the seam's start, its end and the normal the rays are cast
                // along, all relative to the house origin.
                joints.Add(new KeyValuePair<string, Vector3[]>(side + " roof to ridge", new Vector3[] { new Vector3(-1.5f, 4f, top * round), new Vector3(1.5f, 4f, top * round), outer }));
                joints.Add(new KeyValuePair<string, Vector3[]>(side + " full to half", new Vector3[] { new Vector3(0.5f, 2f, 2f * round), new Vector3(0.5f, 4f, top * round), outer }));
                if (steep)
                {
                    joints.Add(new KeyValuePair<string, Vector3[]>(side + " ridge full to half", new Vector3[] { new Vector3(0.5f, 4f, round), new Vector3(0.5f, 6f, 0f), outer }));
                }
            }
            foreach (float x in new[] { -1.5f, 1.5f })
            {
                Vector3 pointsAt = new Vector3(Mathf.Sign(x), 0f, 0f);
                string end = x > 0 ? "east gable" : "west gable";
                if (steep)
                {
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " front joint", new Vector3[] { new Vector3(x, 2f, 1f), new Vector3(x, 4f, 1f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " back joint", new Vector3[] { new Vector3(x, 2f, -1f), new Vector3(x, 4f, -1f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " wall top", new Vector3[] { new Vector3(x, 4f, -1f), new Vector3(x, 4f, 1f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " peak joint", new Vector3[] { new Vector3(x, 4f, 0f), new Vector3(x, 6f, 0f), pointsAt }));
                    // The rooflines start at y = 1.95 instead of 2, and the gable joints use a
                    // normal along ±x, pointing out of that end of the house.
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " front roofline", new Vector3[] { new Vector3(x, 1.95f, 2f), new Vector3(x, 5.95f, 0f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " back roofline", new Vector3[] { new Vector3(x, 1.95f, -2f), new Vector3(x, 5.95f, 0f), pointsAt }));
                }
                else
                {
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " peak joint", new Vector3[] { new Vector3(x, 2f, 0f), new Vector3(x, 4f, 0f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " front roofline", new Vector3[] { new Vector3(x, 1.95f, 2f), new Vector3(x, 3.95f, 0f), pointsAt }));
                    joints.Add(new KeyValuePair<string, Vector3[]>(end + " back roofline", new Vector3[] { new Vector3(x, 1.95f, -2f), new Vector3(x, 3.95f, 0f), pointsAt }));
                }
            }

            float worst = 0f;
            List<string> report = new List<string>();
            foreach (KeyValuePair<string, Vector3[]> joint in joints)
            {
                Vector3 a, b;
                // The 3 cm inset keeps the samples off the seam ends.
                a = Inset(o + joint.Value[0], o + joint.Value[1], 0.03f, out b);
                float open = Seam(probe, a, b, joint.Value[2], out int light);
                worst = Mathf.Max(worst, open);
                report.Add(joint.Key + " " + PilotKit.F(open * 1000f) + " mm" + (light > 0 ? " (light at " + light + " spots)" : ""));
            }

            c.Put(label + "_seams", string.Join(", ", report.ToArray()));
            c.Put(label + "_widest_gap_mm", PilotKit.F(worst * 1000f));
            return worst;
        }

        /// <summary>The highest ground around a point, used to lay a house onto the site.</summary>
        private static float Ground(Vector3 o)
        {
            // Takes the highest of nine samples, on a grid of ±2 m in x and ±2.5 m in z, so the
            // house floor sits on the highest ground of its footprint.
            float g = float.MinValue;
            foreach (float dx in new[] { -2f, 0f, 2f })
            {
                foreach (float dz in new[] { -2.5f, 0f, 2.5f })
                {
                    if (ZoneSystem.instance.GetSolidHeight(o + new Vector3(dx, 0f, dz), out float h, 1000))
                    {
                        g = Mathf.Max(g, h);
                    }
                }
            }
            // With no ground found, the point's own height is used.
            return g > float.MinValue ? g : o.y;
        }

        /// <summary>The main camera moved to one point and aimed at another, the shot taken after it settles.</summary>
        private static IEnumerator Look(Vector3 from, Vector3 at, string shot, TestPilot.Check c)
        {
            GameCamera cam = GameCamera.instance;
            // The camera on the game camera object is used; Camera.main is tried only when there
            // is no game camera.
            Camera camera = cam != null ? cam.GetComponent<Camera>() : Camera.main;
            if (camera == null)
            {
                yield return PilotDev5.Shot(shot, c);
                yield break;
            }
            camera.transform.position = from;
            camera.transform.LookAt(at);
            // The 2.5 s wait lets the view settle before the shot.
            yield return new WaitForSeconds(2.5f);
            yield return PilotDev5.Shot(shot, c);
        }

        /// <summary>
        /// Three 3 by 4 houses on a vanilla frame, one for each kind of 67 degree pieces, and a
        /// 45 degree house beside them, every joint measured by ray hits; then a narrow row of
        /// each kind with its pitches and gables, shot from the sun side. Whatever was changed
        /// is put back the way it was.
        /// </summary>
        private static IEnumerator Houses(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            Player player = PilotKit.Me;
            if (!c.Expect(player != null, "no player"))
            {
                yield break;
            }

            EnvMan env = EnvMan.instance;
            // Weather, time and the season offset key are read before anything changes, so the
            // outer finally can restore them.
            string envWas = env != null ? env.m_debugEnv ?? "" : "";
            bool timeWas = env != null && env.m_debugTimeOfDay;
            float atWas = env != null ? env.m_debugTime : 0f;
            string offsetWas = null;
            // hadOffset records whether the key existed; the finally sets it back or removes it to
            // match.
            bool hadOffset = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("mpseasonoffset", out offsetWas);
            bool turned = false;

            List<GameObject> all = new List<GameObject>();
            List<GameObject> mine = new List<GameObject>();
            Dictionary<string, List<GameObject>> houses = new Dictionary<string, List<GameObject>>();
            Vector3[] spots = new Vector3[4];
            Vector3[] rows = new Vector3[Kinds.Length];
            try
            {
                // winter snow hides what these checks look at, so summer is held while they
                // run and the season is put back afterwards
                if (Seasons.Active && Seasons.Current == Seasons.Season.Winter)
                {
                    // turned is set before the season changes, so the finally restores the season
                    // even if a later step fails.
                    turned = true;
                    Seasons.Force(Seasons.Season.Summer);
                    // Waits up to 8 s, checking every half second, for the winter look to go away
                    // after summer is forced.
                    for (float wait = 0f; wait < 8f && WhiteWinter.Active; wait += 0.5f)
                    {
                        yield return new WaitForSeconds(0.5f);
                        Seasons.Reread();
                    }
                }
                c.Put("snow_state", PilotIdeas1601.SnowState());

                // Site searches for level Meadows ground; the player is then teleported to a point
                // offset 18 m along x and 10 m along z from the site centre.
                Vector3 center = Site(c);
                yield return PilotDev5.TeleportNear(center + new Vector3(18f, 0f, 10f), c, 0f);
                yield return new WaitForSeconds(3f);

                // clear weather at midday
                if (env != null)
                {
                    // m_debugTime 0.5 is taken as midday, matching the comment above.
                    env.m_debugEnv = "Clear";
                    env.SetForceEnvironment("Clear");
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0.5f;
                }

                for (int i = 0; i < spots.Length; i++)
                {
                    // Four house spots in a line along x: three 67 degree kinds and the 45 degree
                    // house at index 3.
                    spots[i] = center + new Vector3(i * Apart, 0f, 0f);
                }
                for (int i = 0; i < rows.Length; i++)
                {
                    // The rows share the site's height for now; each row's height is set from
                    // Lowest just before it is built.
                    rows[i] = center + new Vector3(i * RowApart, 0f, -RowBack);
                }

                int felled = 0;
                // Growth is cleared within 16 m of every house spot and row.
                foreach (Vector3 at in spots.Concat(rows))
                {
                    felled += PilotDev5.ClearGrowth(at, 16f);
                }
                yield return new WaitForSeconds(1f);

                int picked = 0;
                foreach (Vector3 at in spots.Concat(rows))
                {
                    // Loose items dropped within 18 m, for example by cleared trees and rocks, are
                    // removed as well.
                    foreach (Collider col in Physics.OverlapSphere(at, 18f))
                    {
                        ItemDrop drop = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                        if (drop != null)
                        {
                            PilotKit.Remove(drop.gameObject);
                            picked++;
                        }
                    }
                }
                c.Put("cleared", felled + " trees and rocks, " + picked + " loose items");
                for (int i = 0; i < spots.Length; i++)
                {
                    // 2 cm above the highest ground sample, so no post starts below the terrain.
                    spots[i].y = Ground(spots[i]) + 0.02f;
                }
                yield return new WaitForSeconds(2f);

                c.Put("site", center.ToString("F0") + " " + (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(center).ToString() : "?"));

                for (int i = 0; i < Kinds.Length; i++)
                {
                    List<GameObject> one = new List<GameObject>();
                    yield return House67(one, mine, Kinds[i], spots[i], c);
                    houses[Kinds[i]] = one;
                    all.AddRange(one);
                }
                List<GameObject> vanilla = new List<GameObject>();
                yield return House45(vanilla, spots[Kinds.Length], c);
                houses["Vanilla45"] = vanilla;
                all.AddRange(vanilla);

                // one shared yaw toward the sun for every narrow row
                List<GameObject> narrow = new List<GameObject>();
                Vector3 toSun = ToSun();
                // The sun direction is rounded to the nearest quarter turn. Example: toSun (0.8,
                // 0, 0.6) gives atan2 about 53 degrees, 0.59 quarter turns, rounded to 1, so the
                // yaw is 90.
                float yaw = Mathf.Round(Mathf.Atan2(toSun.x, toSun.z) * Mathf.Rad2Deg / 90f) * 90f;
                c.Put("row_yaw", PilotKit.F(yaw));
                List<GameObject>[] shown = new List<GameObject>[Kinds.Length];
                for (int i = 0; i < Kinds.Length; i++)
                {
                    List<GameObject> one = new List<GameObject>();
                    shown[i] = new List<GameObject>();
                    // Each row is set 0.15 m below the lowest ground over its footprint before its
                    // pieces are placed.
                    rows[i].y = Lowest(rows[i]) - 0.15f;
                    yield return Narrow(one, mine, shown[i], Kinds[i], rows[i], yaw, toSun, c);
                    houses["Narrow" + Kinds[i]] = one;
                    narrow.AddRange(one);
                }
                all.AddRange(narrow);

                // Positions are recorded after all rows are built; Moved later compares against
                // them.
                Dictionary<GameObject, Vector3> standing = new Dictionary<GameObject, Vector3>();
                foreach (GameObject go in narrow.Where(g => g != null))
                {
                    standing[go] = go.transform.position;
                }
                c.Put("narrow_pieces", standing.Count);
                // Put returns null for a missing prefab and the null is still added to the lists,
                // so a null anywhere means something failed to place.
                c.Expect(all.All(g => g != null) && mine.All(g => g != null), "some pieces could not be placed");
                yield return new WaitForSeconds(2f);

                int snapped = 0;
                int checkd = 0;
                foreach (KeyValuePair<string, List<GameObject>> house in houses)
                {
                    foreach (GameObject go in house.Value)
                    {
                        // Only new pieces are checked; the vanilla frame, walls and ridge pieces
                        // are neighbours only.
                        if (go == null || !mine.Contains(go))
                        {
                            continue;
                        }
                        checkd++;
                        int matched = Matched(go, house.Value, out int total);
                        string name = Utils.GetPrefabName(go);
                        // Each new piece must meet its neighbours at two or more snap points; all
                        // snap points of the same house count as neighbours.
                        if (c.Expect(matched >= 2, house.Key + " " + name + " meets its neighbours at " + matched + " of " + total + " snap points"))
                        {
                            snapped++;
                        }
                    }
                }
                c.Put("snap_fit", snapped + " of " + checkd + " new pieces meet their neighbours at two or more snap points within 1 cm");

                // The probe is built from every placed piece, the narrow rows included, so a joint
                // is closed by whichever piece's mesh lies there.
                Probe probe = Build(all);
                try
                {
                    for (int i = 0; i < Kinds.Length; i++)
                    {
                        float open = Seams(probe, spots[i], true, Kinds[i].ToLowerInvariant() + "67", c);
                        // Each 67 degree house must stay under the Near limit of 10 mm; the 45
                        // degree house is only noted for comparison.
                        c.Expect(open < Near, Kinds[i] + " 67 house has a gap of " + PilotKit.F(open * 1000f) + " mm");
                    }
                    float reference = Seams(probe, spots[Kinds.Length], false, "vanilla45", c);
                    c.Note("vanilla 45 house widest gap " + PilotKit.F(reference * 1000f) + " mm, for comparison");
                }
                finally
                {
                    // Runs even when a seam check throws, so the back-face flag never stays on.
                    Drop(probe);
                }

                int lit = 0;
                foreach (GameObject go in all.Where(g => g != null))
                {
                    WearNTear wear = go.GetComponent<WearNTear>();
                    foreach (Renderer rend in go.GetComponentsInChildren<Renderer>())
                    {
                        // A renderer counts as snow when it is enabled and active and
                        // PilotIdeas1601.IsSnow says so for that renderer and the piece's wear
                        // component.
                        if (rend.enabled && rend.gameObject.activeInHierarchy && PilotIdeas1601.IsSnow(rend, wear))
                        {
                            lit++;
                        }
                    }
                }
                c.Put("snow_before_shots", lit + " snow renderers showing, " + PilotIdeas1601.SnowState());
                // The shots are still taken after this check fails; the failure is only recorded.
                c.Expect(lit == 0 && !WhiteWinter.Active, "snow shows on the pieces before the shots");
                // the game camera and the HUD are switched off while the shots are taken
                GameCamera cam = GameCamera.instance;
                // The HUD's active state is saved so the finally turns it back on only if it was
                // showing.
                bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
                if (cam != null)
                {
                    ((Behaviour)cam).enabled = false;
                }
                Hud.instance?.gameObject.SetActive(false);
                try
                {
                    // sunward and outward pick the camera's side along x and z so the shots are
                    // taken from the lit side.
                    Vector3 sun = ToSun();
                    float sunward = sun.x >= 0f ? 1f : -1f;
                    float outward = sun.z >= 0f ? 1f : -1f;
                    c.Put("sun_way", sun.ToString("F2"));

                    string[] names = { "straw", "dark", "wood", "vanilla45" };
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 at = spots[i];
                        yield return Look(at + new Vector3(7f * sunward, 5.5f, 7.5f * outward), at + new Vector3(0f, 3.2f, 0f), "roof67_" + names[i] + "_front", c);
                        // The seam shots aim at (0.5, 5, 0.5) on the 67 degree houses and at (0.5,
                        // 3, 1) on the 45 degree house, each flipped along z toward the sun side.
                        Vector3 eff = i < 3 ? new Vector3(0.5f, 5f, 0.5f * outward) : new Vector3(0.5f, 3f, 1f * outward);
                        // The camera stands 1.2 m to the sun side, 1.1 m higher and 2.2 m out
                        // along z from the aim point.
                        yield return Look(at + eff + new Vector3(1.2f * sunward, 1.1f, 2.2f * outward), at + eff, "roof67_" + names[i] + "_seam", c);
                        yield return Look(at + new Vector3(-1.1f, 2.4f, 0.6f), at + new Vector3(1.5f, 4.2f, -0.2f), "roof67_" + names[i] + "_inside", c);
                    }

                    // each narrow row from the sun side, then its two gables up close
                    string[] rowNames = { "straw", "dark", "wood" };
                    // across is the rows' local x axis after the shared yaw; the row shot aims 1 m
                    // along it from the row origin.
                    Vector3 across = Quaternion.Euler(0f, yaw, 0f) * new Vector3(1f, 0f, 0f);
                    Vector3 toward = new Vector3(sun.x, 0f, sun.z).normalized;
                    for (int i = 0; i < rows.Length; i++)
                    {
                        string moved = Moved(standing);
                        c.Expect(moved.Length == 0, "narrow rows before the " + rowNames[i] + " row shot: " + moved);
                        // The camera stands 12.5 m toward the sun from that point and 5 m up, and
                        // aims 2.6 m above it.
                        Vector3 middle = rows[i] + across;
                        yield return Look(middle + toward * 12.5f + Vector3.up * 5f, middle + Vector3.up * 2.6f, "roof67_narrow_" + rowNames[i] + "_row", c);
                        GameObject east = shown[i][0];
                        GameObject west = shown[i][1];
                        // Put can return null, so a missing gable fails the check without a shot.
                        if (east != null && west != null)
                        {
                            Vector3 join = (Box(east).center + Box(west).center) * 0.5f;
                            string moved2 = Moved(standing);
                            c.Expect(moved2.Length == 0, "narrow rows before roof67_narrow_" + rowNames[i] + "_gables: " + moved2);
                            yield return Look(join + toward * 5.5f + Vector3.up * 0.4f, join, "roof67_narrow_" + rowNames[i] + "_gables", c);
                        }
                        else
                        {
                            c.Expect(false, rowNames[i] + " gable pair missing");
                        }
                    }
                    string moved3 = Moved(standing);
                    // A final Moved check after the last shot tells whether taking the shots
                    // disturbed any narrow-row piece.
                    c.Put("narrow_after_shots", moved3.Length == 0 ? "every piece in place within 1 cm" : moved3);
                    c.Expect(moved3.Length == 0, "narrow rows after the shots: " + moved3);
                }
                finally
                {
                    if (cam != null)
                    {
                        ((Behaviour)cam).enabled = true;
                    }
                    if (hud)
                    {
                        Hud.instance.gameObject.SetActive(true);
                    }
                }
            }
            finally
            {
                // Every placed piece, new or vanilla, is in all, so this removes everything the
                // run built, even when a step failed.
                foreach (GameObject go in all)
                {
                    PilotKit.Remove(go);
                }
                if (env != null)
                {
                    env.m_debugEnv = envWas;
                    env.SetForceEnvironment(envWas);
                    env.m_debugTimeOfDay = timeWas;
                    env.m_debugTime = atWas;
                }
                // The season offset key is touched only if this run forced summer: the saved value
                // goes back, or the key is removed when there was none.
                if (turned && ZoneSystem.instance != null)
                {
                    // The value is written back as one string, key and value separated by a space.
                    if (hadOffset && offsetWas != null)
                    {
                        ZoneSystem.instance.SetGlobalKey("mpseasonoffset " + offsetWas);
                    }
                    else
                    {
                        ZoneSystem.instance.RemoveGlobalKey("mpseasonoffset");
                    }
                    Seasons.Reread();
                }
            }
        }

        /// <summary>The level unit vector toward the sun.</summary>
        private static Vector3 ToSun()
        {
            Light dir = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            // The sun direction is the reverse of the light's forward; with no light, world
            // forward is used.
            Vector3 lit = dir != null ? -dir.transform.forward : Vector3.forward;
            lit.y = 0f;
            // A sun straight overhead or below leaves no level direction, so world forward is
            // returned.
            return lit.sqrMagnitude < 0.0001f ? Vector3.forward : lit.normalized;
        }

        /// <summary>True when every footprint of the houses and rows is level Meadows ground well above the water.</summary>
        private static bool Fits(Vector3 b, float most, float water)
        {
            WorldGenerator gen = WorldGenerator.instance;
            // Seven points are checked: the first, middle and last house spots, the three row
            // origins and one point between houses and rows.
            foreach (Vector3 o in new[] { b, b + new Vector3(1.5f * Apart, 0f, 0f), b + new Vector3(3f * Apart, 0f, 0f), b + new Vector3(0f, 0f, -RowBack), b + new Vector3(RowApart, 0f, -RowBack), b + new Vector3(2f * RowApart, 0f, -RowBack), b + new Vector3(1.5f * Apart, 0f, -10f) })
            {
                if (gen.GetBiome(o) != Heightmap.Biome.Meadows)
                {
                    return false;
                }
                // A point fails when PilotDev5.Spread reports at least the allowed unevenness, or
                // when its height is less than 3 m above the water level.
                if (PilotDev5.Spread(o, out float h) >= most || h < water + 3f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The nearest site on rings around the world centre where every footprint fits, the allowed unevenness growing each pass.</summary>
        private static Vector3 Site(TestPilot.Check c)
        {
            WorldGenerator gen = WorldGenerator.instance;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The allowed unevenness grows only after every ring has failed at the stricter limit.
            foreach (float most in new[] { 1.2f, 2f, 3.5f })
            {
                for (int ring = 3; ring <= 40; ring++)
                {
                    // Ring r has 8r points, so ring 3 holds 24 points 15 degrees apart at 180 m,
                    // and ring 40 lies 2400 m out.
                    int count = ring * 8;
                    for (int step = 0; step < count; step++)
                    {
                        // Points are taken around the world origin on the horizontal plane; their
                        // height comes from the world generator once a site fits.
                        Vector3 o = Quaternion.Euler(0f, 360f * step / count, 0f) * Vector3.forward * (ring * 60f);
                        if (Fits(o, most, water))
                        {
                            c.Put("site_spread_under", PilotKit.F(most));
                            return new Vector3(o.x, gen.GetHeight(o.x, o.z), o.z);
                        }
                    }
                }
            }
            c.Put("site_spread_under", "none found, used the player");
            // When no site fits at any limit, the player's position is used, as the report above
            // says.
            return PilotKit.Me.transform.position;
        }
    }
}
