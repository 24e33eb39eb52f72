/*
 * Builds extra roof pieces from the game's own roof, beam and floor prefabs and registers them
 * with the hammer through Jotunn, driven by five name tables that Register reads in one pass. Each
 * table row goes to one builder: Flatten lays a sloped roof flat, Trim fits a beam or tile mesh
 * into a thin edge or corner block, Shrink makes half or quarter roofs, and Shingle tints a
 * darkwood roof. Shrink first tries cut meshes from a bundle (Reshape), then cuts the game's
 * meshes to a smaller window (the mesh-cutting Trim with ClipAll), and otherwise scales the model
 * and adjusts its texture with Tile. Every builder that succeeds ends in Cost and Finish, and
 * static caches share copied materials and loaded meshes across all pieces.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Roof pieces the game does not have.
    /// </summary>
    internal static class RoofPieces
    {
        /// <summary>
        /// Setting read through On; until it is assigned, On is false, so pieces registered before
        /// then start disabled.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// False when Enabled is null as well as when its value is false. Finish reads it for the
        /// enabled flag at registration and in the gate delegate it hands to Features.TrackGated.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>
        /// Builds every piece in the five tables once; later calls return at once. Each row runs in
        /// its own try block, so a row that throws is logged and skipped while the rest still
        /// register.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            // Set before any building starts, so a repeated call skips straight out.
            _registered = true;

            // Each builder returns 1 for a registered piece and 0 for one left out, so these
            // counters tally only pieces that Finish added.
            int created = 0;
            int trims = 0;
            int smaller = 0;
            int shingles = 0;

            // Flat rows hold the name, source prefab, name key, kind words ("small", "untarred")
            // and the fallback cost item.
            for (int i = 0; i < Flat.GetLength(0); i++)
            {
                try
                {
                    created += Flatten(Flat[i, 0], Flat[i, 1], Flat[i, 2], Flat[i, 3], Flat[i, 4]);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + Flat[i, 0] + " roof, so it is left out. " + ex.Message);
                }
            }

            for (int i = 0; i < Trims.GetLength(0); i++)
            {
                try
                {
                    // The fourth column is compared with "corner"; any other value, including an
                    // empty one, makes an edge trim.
                    trims += Trim(Trims[i, 0], Trims[i, 1], Trims[i, 2], Trims[i, 3] == "corner");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + Trims[i, 0] + " trim, so it is left out. " + ex.Message);
                }
            }

            for (int i = 0; i < Small.GetLength(0); i++)
            {
                try
                {
                    // A fourth column of "quarter" gives half size every way; anything else gives
                    // half width. The final false keeps the source's colour and its tar cost.
                    smaller += Shrink(Small[i, 0], Small[i, 1], Small[i, 2], Small[i, 3] == "quarter", false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + Small[i, 0] + " roof, so it is left out. " + ex.Message);
                }
            }

            for (int i = 0; i < SmallWood.GetLength(0); i++)
            {
                try
                {
                    // Same row layout as Small, but true tints the darkwood source lighter and
                    // drops Tar from the cost.
                    smaller += Shrink(SmallWood[i, 0], SmallWood[i, 1], SmallWood[i, 2], SmallWood[i, 3] == "quarter", true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + SmallWood[i, 0] + " roof, so it is left out. " + ex.Message);
                }
            }

            for (int i = 0; i < Shingles.GetLength(0); i++)
            {
                try
                {
                    // Shingle rows hold only the new name and the darkwood prefab to copy; Shingle
                    // builds the name key from the name.
                    shingles += Shingle(Shingles[i, 0], Shingles[i, 1]);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not make the " + Shingles[i, 0] + " roof, so it is left out. " + ex.Message);
                }
            }

            // _reshaped is counted inside Reshape, so it is the share of the small count that got
            // cut models from the bundle.
            Plugin.Log.LogInfo("Registered " + created + " flat roofs, " + trims + " roof trims, " + smaller + " small roof pieces (" + _reshaped + " with their own cut models) and " + shingles + " wood shingle roofs.");
        }

        /// <summary>
        /// Lays one of the game's sloped roofs flat, as a 2 m square panel or a 1 m one,
        /// with a snap point on each corner.
        /// </summary>
        private static int Flatten(string name, string baseName, string key, string kind, string fallbackItem)
        {
            // The source prefab supplies the clone and, through its Piece, the cost and crafting
            // station used later; a source without a Piece skips the roof.
            GameObject source = PrefabManager.Instance.GetPrefab(baseName);
            Piece model = source != null ? source.GetComponent<Piece>() : null;
            if (model == null)
            {
                Plugin.Log.LogWarning("Could not find '" + baseName + "', so the " + name + " roof is left out.");
                return 0;
            }

            // Kind is matched by substring, so "untarred small" sets both flags and an empty kind
            // sets neither.
            bool small = kind.Contains("small");
            bool untarred = kind.Contains("untarred");
            // CreateClonedPrefab can return null; the row then counts as not made, with no warning
            // of its own here.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null)
            {
                return 0;
            }
            Transform root = prefab.transform;

            WearNTear wear = prefab.GetComponent<WearNTear>();
            // Kept so the snow child can be recognised by reference in the loop below, as well as
            // by its name.
            GameObject snow = wear != null && wear.m_snow != null ? wear.m_snow.gameObject : null;

            // The pitch line runs from the bottom snap points to the top ones.
            Vector3 bottom = Vector3.zero;
            Vector3 top = Vector3.zero;
            // Counts of bottom and top snap points; both must be above zero for the roof to be
            // treated as sloped, and they turn the summed positions into averages.
            int gotBottom = 0;
            int gotTop = 0;
            float slabY = 0f;
            List<Transform> detail = new List<Transform>();
            List<Transform> parts = new List<Transform>();
            // Sorts the root's direct children into detail, which is destroyed, and parts, the
            // visible model that moves under the flattening objects. Every old snap point is
            // dropped, as new ones are placed on the flat corners later.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                string name2 = child.name.ToLowerInvariant();
                if (child.CompareTag(Tag))
                {
                    if (name2.Contains("bottom"))
                    {
                        bottom += child.localPosition;
                        gotBottom++;
                    }
                    else if (name2.Contains("top"))
                    {
                        top += child.localPosition;
                        gotTop++;
                    }
                    detail.Add(child);
                }
                else if (snow != null && child.gameObject == snow || name2.Contains("snow") || OnlyCollider(child))
                {
                    // Snow, and children carrying only a collider with nothing drawn on or under
                    // them, are removed too; the flat piece gets a single box collider of its own.
                    detail.Add(child);
                }
                else
                {
                    // Everything else keeps its local pose and is carried under the tilt object.
                    parts.Add(child);
                }
            }
            // Only colliders on the root object itself are read here. The last BoxCollider's
            // centre height becomes slabY, which places an unsloped piece; all root colliders are
            // then removed.
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                if (c is BoxCollider wedge)
                {
                    slabY = wedge.center.y;
                }
                UnityEngine.Object.DestroyImmediate(c);
            }

            // A roof with no bottom or no top snap points is not tilted: its span stays 2 and it
            // is only lowered by slabY, so the old box centre lands on the origin.
            bool sloped = gotBottom > 0 && gotTop > 0;
            Vector3 eaveCentre = new Vector3(0f, slabY, 0f);
            Quaternion tilt = Quaternion.identity;
            float span = 2f;
            if (sloped)
            {
                // Averaging turns the sums into the mid points of the lower and upper edges.
                bottom /= gotBottom;
                top /= gotTop;
                Vector3 pitch = top - bottom;
                pitch.x = 0f; // kept in the Z plane, whatever the widths of the ends are
                // Slope length in the Y-Z plane, floored at 0.5 m. Example: bottom (0, 0, 1) and
                // top (0, 1, -1) give pitch (0, 1, -2) and a span of about 2.236.
                span = Mathf.Max(0.5f, pitch.magnitude);
                // Rotation that lays the slope down along Z, with the upper edge toward -Z and the
                // eave toward +Z.
                tilt = Quaternion.FromToRotation(pitch, Vector3.back);
                // Midpoint of the slope on the centre line; the tilt object is offset below so
                // that this point ends at the origin.
                eaveCentre = (bottom + top) * 0.5f;
                eaveCentre.x = 0f;
            }

            // Half the side of the finished square: 1 for a 2 m panel, 0.5 for a 1 m one. It sets
            // the clip window, the collider and the corner snap points.
            float run = small ? 0.5f : 1f;
            // Only a source named exactly darkwood_roof has its height halved; every other source
            // keeps its height.
            float pitching = baseName == Dark ? 0.5f : 1f;

            GameObject flat = new GameObject("flat");
            flat.layer = prefab.layer;
            flat.transform.SetParent(root, false);
            // Z is pressed so the slope becomes 2 m long; in the example a span of 2.236 gives a Z
            // scale of about 0.894. The scale sits on the parent, so it acts along the already
            // flattened axes.
            flat.transform.localScale = new Vector3(1f, pitching, 2f / span);

            GameObject tilted = new GameObject("tilt");
            tilted.layer = prefab.layer;
            tilted.transform.SetParent(flat.transform, false);
            tilted.transform.localRotation = tilt;
            // For a child point p the tilt object gives tilt * p minus tilt * eaveCentre, so
            // eaveCentre itself maps to the origin of flat.
            tilted.transform.localPosition = -(tilt * eaveCentre);

            // SetParent with false keeps each child's local values, so it is now posed relative to
            // the tilt object instead of the root.
            foreach (Transform child in parts)
            {
                child.SetParent(tilted.transform, false);
            }
            // DestroyImmediate removes these from the clone at once, including every old snap
            // point.
            foreach (Transform child in detail)
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // The snow objects were destroyed above, so the wear component is cleared of them.
            if (wear != null)
            {
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            // A 1 m panel is first made by cutting the pressed meshes to a window of ±0.5 m in
            // root space; ClipAll writes nothing when any mesh is unreadable or when every mesh
            // would come out empty.
            if (small)
            {
                List<MeshFilter> found = new List<MeshFilter>(flat.GetComponentsInChildren<MeshFilter>(true));
                found.RemoveAll(delegate (MeshFilter f) { return f == null || f.sharedMesh == null; });
                if (found.Count == 0 || !ClipAll(root, found, -run, run, -run, run))
                {
                    // A mesh the game keeps locked has to be shrunk by resizing, and the
                    // texture is tiled over the smaller piece to match.
                    flat.transform.localScale = new Vector3(run, pitching, run * 2f / span);
                    // Texture scale is halved both ways, so the half-size panel shows half the
                    // texture rather than the whole of it squeezed.
                    Tile(flat, new Vector2(run, run));
                    Plugin.Log.LogInfo("Roof trim: " + name + " has a mesh the game keeps locked, so it is shrunk and its texture tiled instead.");
                }
            }

            // Applied after the small handling, so tiled copies made by Tile are the materials
            // that get tinted.
            if (untarred)
            {
                Lighten(prefab);
            }

            // The flat piece's only collider, on a child object: a 2 m or 1 m square, Slab thick,
            // centred on the origin.
            GameObject box = new GameObject("collider") { layer = prefab.layer };
            box.transform.SetParent(root, false);
            BoxCollider col = box.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = new Vector3(2f * run, Slab, 2f * run);

            // The four corners of the flat top.
            foreach (float xx in new float[] { -run, run })
            {
                // Corner snap points at (±run, 0, ±run): (±1, 0, ±1) for the large panel, (±0.5,
                // 0, ±0.5) for the small one.
                foreach (float zz in new float[] { -run, run })
                {
                    SnapPoint(prefab, new Vector3(xx, 0f, zz));
                }
            }

            // The Piece comes with the clone; m_allowRotatedOverlap is set on it only when it is
            // present.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_allowRotatedOverlap = true;
            }

            // A small panel costs a quarter of the source, matching its quarter area; untarred
            // panels leave Tar out.
            List<RequirementConfig> cost = Cost(model, small ? 0.25f : 1f, untarred ? "Tar" : null);
            // When every source requirement was skipped, the table's fallback item is charged
            // instead: 2 for a large panel, 1 for a small one, with Recover set.
            if (cost.Count == 0)
            {
                cost.Add(new RequirementConfig { Item = fallbackItem, Amount = small ? 1 : 2, Recover = true });
            }

            // The span figure is only logged for a sloped source.
            Plugin.Detail("The " + name + " roof is the game's " + baseName + " laid flat" + (sloped ? ", its " + span.ToString("0.00") + " m slope pressed into 2 m" : string.Empty) + ", " + (2f * run).ToString("0") + " m square, with snap points on its four corners.");
            // Returns Finish's 1 or 0, which Register adds to its flat count.
            return Finish(prefab, model, key, small ? "roofs_flat_small_desc" : "roofs_flat_desc", cost);
        }

        private static bool OnlyCollider(Transform child)
        {
            // A child drawn by its own Renderer, or one without a collider, is never
            // collider-only.
            if (child.GetComponent<Collider>() == null || child.GetComponent<Renderer>() != null)
            {
                return false;
            }
            // Descendants are checked too, inactive ones included, so a collider child with any
            // renderer below it counts as visible.
            return child.GetComponentsInChildren<Renderer>(true).Length == 0;
        }

        /// <summary>
        /// Brightens the materials of an untarred roof by <see cref="Untarred"/>. Each
        /// piece gets copies, so nothing else in the game is tinted.
        /// </summary>
        private static void Lighten(GameObject prefab)
        {
            // Includes inactive renderers, so parts hidden at this moment are tinted as well.
            Renderer[] found = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in found)
            {
                // Particle renderers are left alone.
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                // sharedMaterials hands back an array; edits go into it and are written back in
                // one assignment at the end.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // Only materials with a _Color property can be tinted; others stay shared with
                    // the source.
                    if (src == null || src.shader == null || !src.HasProperty("_Color"))
                    {
                        continue;
                    }
                    Material copy;
                    // Lightened is keyed by the source material, so every untarred piece using
                    // that material shares one tinted copy.
                    if (!Lightened.TryGetValue(src, out copy))
                    {
                        copy = new Material(src);
                        copy.name = src.name + "_MPUntarred";
                        Color c = copy.GetColor("_Color");
                        // RGB is multiplied by Untarred with alpha kept; a channel value of 0.4
                        // becomes 0.62 red, 0.528 green and 0.42 blue.
                        copy.SetColor("_Color", new Color(c.r * Untarred.r, c.g * Untarred.g, c.b * Untarred.b, c.a));
                        Lightened[src] = copy;
                    }
                    // Every material that passed the check is replaced, whether its copy was just
                    // made or came from the cache.
                    mats[i] = copy;
                    changed = true;
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// A roof trim: one thin block laid along an edge of the flat roof, or one block
        /// for a corner, drawn with the mesh and materials of one of the game's pieces.
        /// </summary>
        private static int Trim(string name, string kind, string key, bool corner)
        {
            // source gives the clone, cost and crafting station; look gives the mesh and
            // materials. Only marble uses two different prefabs, and any unknown kind, "wood"
            // included, uses the wood beam.
            string source;
            string look;
            switch (kind)
            {
                case "dark":
                    source = "darkwood_beam";
                    look = "darkwood_beam";
                    break;
                case "marble":
                    source = "blackmarble_1x1";
                    look = "blackmarble_tile_floor_2x2";
                    break;
                case "stone":
                    source = "Piece_grausten_pillarbeam_small";
                    look = "Piece_grausten_pillarbeam_small";
                    break;
                default:
                    source = "wood_beam";
                    look = "wood_beam";
                    break;
            }

            GameObject from = PrefabManager.Instance.GetPrefab(source);
            Piece model = from != null ? from.GetComponent<Piece>() : null;
            GameObject lookFrom = PrefabManager.Instance.GetPrefab(look);
            // Both prefabs must exist, or the trim is skipped.
            if (model == null || lookFrom == null)
            {
                Plugin.Log.LogWarning("Could not find '" + source + "', so the " + name + " trim is left out.");
                return 0;
            }

            // A mesh that is taller or deeper than it is long is turned so that its
            // longest side lies along X before it is fitted.
            MeshFilter part = Biggest(lookFrom);
            // Biggest returns null when no mesh qualifies.
            if (part == null)
            {
                Plugin.Log.LogWarning("Could not find a mesh on '" + look + "', so the " + name + " trim is left out.");
                return 0;
            }
            Mesh mesh = part.sharedMesh;
            // The renderer's shared materials are reused as they are, not copied.
            Material[] mats = part.GetComponent<MeshRenderer>().sharedMaterials;
            Quaternion turn = Quaternion.identity;
            // Marble trims use the wood beam's cube mesh when it is found, with only the marble's
            // first material, so the block is a plain cube in the marble look; the cube is never
            // turned.
            if (kind == "marble")
            {
                Mesh cube = Cube();
                if (cube != null)
                {
                    mesh = cube;
                }
                mats = new Material[] { mats[0] };
            }
            else
            {
                Vector3 found = mesh.bounds.size;
                // When Y is longest, a 90° turn about Z lays it along X; when Z is longest, a 90°
                // turn about Y does. A tie with X keeps the mesh as it is.
                if (found.y > found.x && found.y >= found.z)
                {
                    turn = Quaternion.Euler(0f, 0f, 90f);
                }
                else if (found.z > found.x)
                {
                    turn = Quaternion.Euler(0f, 90f, 0f);
                }
            }

            // Cloned from source, not look, so the trim keeps the source's other components, such
            // as WearNTear and Piece, while Clear removes its model.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (prefab == null)
            {
                return 0;
            }
            Clear(prefab);

            // Edge blocks are 2 m long along X; corner blocks are nearly cubes.
            Vector3 box = corner ? CornerSize : EdgeSize;
            // The block and its collider sit 0.05 m below the pivot.
            Vector3 drop = new Vector3(0f, TrimDrop, 0f);
            GameObject holder = new GameObject("New");
            holder.layer = prefab.layer;
            holder.transform.SetParent(prefab.transform, false);
            // Fit places the turned mesh inside the box at the drop point, under holder.
            Fit(holder, mesh, mats, turn, drop, box);

            // One box around the fitted block.
            GameObject box2 = new GameObject("collider") { layer = prefab.layer };
            box2.transform.SetParent(prefab.transform, false);
            BoxCollider col = box2.AddComponent<BoxCollider>();
            col.center = drop;
            col.size = box;

            // A corner has one snap point at its centre; an edge has one at each end, (±1, 0, 0),
            // matching its 2 m length, and one in the middle.
            if (corner)
            {
                SnapPoint(prefab, Vector3.zero);
            }
            else
            {
                SnapPoint(prefab, new Vector3(-1f, 0f, 0f));
                SnapPoint(prefab, new Vector3(1f, 0f, 0f));
                SnapPoint(prefab, Vector3.zero);
            }

            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states show the same holder, because Clear destroyed the clone's
                // own state objects; the wet, fragment and snow links are cleared because the
                // children they could refer to are gone.
                wear.m_new = holder;
                wear.m_worn = holder;
                wear.m_broken = holder;
                wear.m_wet = null;
                wear.m_fragmentRoots = null;
                wear.m_snow = null;
                wear.m_snowWorn = null;
                wear.m_snowBroken = null;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_allowRotatedOverlap = true;
            }

            // An edge costs half the source beam and a corner a quarter, each at least 1 per item
            // (see Cost).
            List<RequirementConfig> cost = Cost(model, corner ? 0.25f : 0.5f, null);
            Plugin.Detail("The " + name + " trim is a " + box.x.ToString("0.00") + " by " + box.y.ToString("0.00") + " by " + box.z.ToString("0.00") + " m block of the game's " + look + " look, for the edges and corners of flat roofs.");
            return Finish(prefab, model, key, corner ? "roofs_trim_corner_desc" : "roofs_trim_desc", cost);
        }

        /// <summary>
        /// The largest mesh under the given object, leaving out snow, worn and broken parts.
        /// </summary>
        private static MeshFilter Biggest(GameObject from)
        {
            // Stays null until a mesh with a volume above zero is found, so a perfectly flat mesh
            // is never picked.
            MeshFilter found = null;
            float most = 0f;
            foreach (MeshFilter f in from.GetComponentsInChildren<MeshFilter>(true))
            {
                // A renderer on the same object is needed, as its materials are taken later.
                if (f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null)
                {
                    continue;
                }
                string fn = f.name.ToLowerInvariant();
                // Names are compared in lower case, so any casing of these words is skipped.
                if (fn.Contains("snow") || fn.Contains("destruction") || fn.Contains("broken") || fn.Contains("worn"))
                {
                    continue;
                }
                Material mat = f.GetComponent<MeshRenderer>().sharedMaterial;
                // Only the first material's name is checked; a missing material also skips the
                // mesh.
                if (mat == null || mat.name.ToLowerInvariant().Contains("worn") || mat.name.ToLowerInvariant().Contains("snow"))
                {
                    continue;
                }
                Vector3 size = f.sharedMesh.bounds.size;
                // Volume of the mesh's own bounds, ignoring the object's transform scale.
                float volume = size.x * size.y * size.z;
                if (volume > most)
                {
                    most = volume;
                    found = f;
                }
            }
            // The first of equal volumes wins, since only a strictly greater one replaces it.
            return found;
        }

        /// <summary>
        /// The cube mesh of the game's own wood beam.
        /// </summary>
        private static Mesh Cube()
        {
            // Returns null when the beam prefab or a matching mesh is missing, and the marble trim
            // then keeps the mesh it already has.
            GameObject cube = PrefabManager.Instance.GetPrefab("wood_beam");
            if (cube == null)
            {
                return null;
            }
            foreach (MeshFilter f in cube.GetComponentsInChildren<MeshFilter>(true))
            {
                // The first mesh in child order whose name begins with "Cube" is used.
                if (f.sharedMesh != null && f.sharedMesh.name.StartsWith("Cube"))
                {
                    return f.sharedMesh;
                }
            }
            return null;
        }

        /// <summary>
        /// Puts a mesh into a box of the given size, centred on the given point.
        ///
        /// The turn is applied first and the scale after it, because a rotated mesh
        /// has a different extent along each axis: scaling is what makes the trim
        /// thin.
        /// </summary>
        private static void Fit(GameObject parent, Mesh mesh, Material[] materials, Quaternion turn, Vector3 centre, Vector3 box)
        {
            Bounds b = mesh.bounds;
            Vector3 lo = Vector3.positiveInfinity;
            Vector3 hi = Vector3.negativeInfinity;
            // Walks the eight corners of the bounding box; the bits of p choose the sign on each
            // axis, so p = 5 gives (+x, −y, +z).
            for (int p = 0; p < 8; p++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((p & 1) == 0 ? -1f : 1f, (p & 2) == 0 ? -1f : 1f, (p & 4) == 0 ? -1f : 1f));
                // The turned corners give the axis-aligned size of the turned mesh, which is what
                // the box must hold.
                Vector3 r = turn * corner;
                lo = Vector3.Min(lo, r);
                hi = Vector3.Max(hi, r);
            }
            Vector3 size = hi - lo;
            Vector3 mid = (lo + hi) * 0.5f;
            // Per-axis scale from turned size to box; the 0.001 floor keeps a flat axis from
            // dividing by zero. Example: a 2 × 0.2 × 0.2 m beam with no turn, fitted to the 2 ×
            // 0.26 × 0.22 edge box, gives (1, 1.3, 1.1).
            Vector3 scale = new Vector3(box.x / Mathf.Max(0.001f, size.x), box.y / Mathf.Max(0.001f, size.y), box.z / Mathf.Max(0.001f, size.z));

            GameObject fitted = new GameObject("fit");
            fitted.layer = parent.layer;
            fitted.transform.SetParent(parent.transform, false);
            fitted.transform.localScale = scale;
            // The scale also applies to the turned mesh's offset, so subtracting scale × mid puts
            // the centre of the turned bounds on centre. With mid (0, 0.1, 0) and a Y scale of
            // 1.3, the fit object goes to −0.05 − 0.13 = −0.18 in Y.
            fitted.transform.localPosition = centre - Vector3.Scale(scale, mid);

            GameObject trim = new GameObject("trim") { layer = parent.layer };
            trim.transform.SetParent(fitted.transform, false);
            // The turn sits on the child and the scale on its parent, so scaling happens along the
            // box axes after turning.
            trim.transform.localRotation = turn;
            trim.AddComponent<MeshFilter>().sharedMesh = mesh;
            trim.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// <summary>
        /// Strips a clone down to an empty pivot, so that a fitted mesh can be parented under it.
        /// </summary>
        private static void Clear(GameObject prefab)
        {
            // Only components on the root object are removed here; child objects are destroyed
            // whole below.
            foreach (LODGroup l in prefab.GetComponents<LODGroup>())
            {
                UnityEngine.Object.DestroyImmediate(l);
            }
            foreach (Collider c in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (MeshRenderer r in prefab.GetComponents<MeshRenderer>())
            {
                UnityEngine.Object.DestroyImmediate(r);
            }
            foreach (MeshFilter f in prefab.GetComponents<MeshFilter>())
            {
                UnityEngine.Object.DestroyImmediate(f);
            }
            Transform t = prefab.transform;
            // Walks backward because each DestroyImmediate removes its child at once and shifts
            // the later indices.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(t.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// A wood shingle roof: the game's darkwood roof, lightened, with no tar in its cost.
        /// </summary>
        private static int Shingle(string name, string baseName)
        {
            // No size change and no new model: the shingle roof is the darkwood prefab with its
            // materials tinted.
            GameObject source = PrefabManager.Instance.GetPrefab(baseName);
            Piece model = source != null ? source.GetComponent<Piece>() : null;
            if (model == null)
            {
                Plugin.Log.LogWarning("Could not find '" + baseName + "', so the " + name + " roof is left out.");
                return 0;
            }
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null)
            {
                return 0;
            }

            // Tints through copied materials, leaving the source darkwood roof unchanged.
            Lighten(prefab);
            // The full source cost, without Tar.
            List<RequirementConfig> cost = Cost(model, 1f, "Tar");
            // The part after "MP_RoofWood" becomes the key suffix: "MP_RoofWood45ICorner" gives
            // "roofs_wood45icorner". A shorter name makes Substring throw, and Register then logs
            // and skips the row.
            string key = "roofs_wood" + name.Substring("MP_RoofWood".Length).ToLowerInvariant();
            return Finish(prefab, model, key, "roofs_wood_desc", cost);
        }

        /// <summary>
        /// A roof the game has, in a size it does not: half width, or half size every way.
        ///
        /// The roof takes its own cut model where one ships, is otherwise trimmed down to
        /// the smaller size, and where neither works is scaled with its texture tiled.
        /// </summary>
        private static int Shrink(string name, string baseName, string key, bool quarter, bool untarred)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(baseName);
            Piece model = source != null ? source.GetComponent<Piece>() : null;
            if (model == null)
            {
                Plugin.Log.LogWarning("Could not find '" + baseName + "', so the " + name + " roof is left out.");
                return 0;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (prefab == null)
            {
                return 0;
            }

            // Half keeps height and depth and halves X; quarter halves every axis.
            Vector3 scale = quarter ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.5f, 1f, 1f);

            Transform root = prefab.transform;
            List<Transform> snaps = new List<Transform>();
            List<Transform> others = new List<Transform>();
            // Direct children tagged as snap points are kept apart, so they are only moved,
            // whichever path the model takes.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.CompareTag(Tag))
                {
                    snaps.Add(child);
                }
                else
                {
                    others.Add(child);
                }
            }

            // First choice is cut models from the bundle; Reshape only succeeds for darkwood 26
            // and 45 degree roofs.
            bool cut = Reshape(prefab, baseName, quarter, scale, others);
            // Without cut models, corners go straight to scaling; other roofs are first cut to the
            // smaller window by the mesh-cutting Trim, and are only scaled when that returns
            // false.
            if (!cut && (baseName.Contains("corner") || !Trim(root, others, scale)))
            {
                // The fallback holder carries every non-snap child and scales them as one.
                GameObject holder = new GameObject("small");
                holder.layer = prefab.layer;
                holder.transform.SetParent(root, false);
                holder.transform.localScale = scale;
                foreach (Transform child in others)
                {
                    child.SetParent(holder.transform, false);
                }
                // The tile factors follow the scale, so texture density stays the same: half
                // pieces show half the texture across X, quarter pieces half each way.
                if (baseName.Contains("corner"))
                {
                    Tile(holder, new Vector2(scale.x, scale.z));
                }
                else
                {
                    Tile(holder, quarter ? new Vector2(0.5f, 0.5f) : new Vector2(0.5f, 1f));
                }
            }

            // Snap points are scaled about the root origin on every path: one at (1, 0, 1) moves
            // to (0.5, 0, 0.5) in a quarter piece and to (0.5, 0, 1) in a half one.
            foreach (Transform snap in snaps)
            {
                snap.localPosition = Vector3.Scale(snap.localPosition, scale);
            }
            // Only box colliders on the root object itself are scaled here, centre and size alike:
            // a 2 × 0.2 × 2 box becomes 1 × 0.1 × 1 in a quarter piece.
            foreach (BoxCollider box in prefab.GetComponents<BoxCollider>())
            {
                box.center = Vector3.Scale(box.center, scale);
                box.size = Vector3.Scale(box.size, scale);
            }

            // Done after any tiling, so where tiled copies exist they are the materials that get
            // tinted.
            if (untarred)
            {
                Lighten(prefab);
            }

            // Quarter pieces cost a quarter and half pieces half; untarred ones drop Tar.
            List<RequirementConfig> cost = Cost(model, quarter ? 0.25f : 0.5f, untarred ? "Tar" : null);
            Plugin.Detail("The " + name + " roof is the game's " + baseName + (cut ? " cut to size from its own model" : string.Empty) + " at " + (quarter ? "half size every way, 1 by 1 m" : "half width, 1 m along the ridge") + ", with its snap points moved in to match.");

            // The description key is chosen by shape: names containing "corner" first, then
            // "_top", then plain roofs, each split into half and quarter except corners.
            bool topper = baseName.Contains("_top");
            string keyed = baseName.Contains("corner")
                ? "roofs_small_corner_desc"
                : topper
                    ? (quarter ? "roofs_top_quarter_desc" : "roofs_top_half_desc")
                    : (quarter ? "roofs_quarter_desc" : "roofs_half_desc");
            return Finish(prefab, model, key, keyed, cost);
        }

        /// <summary>
        /// The cut darkwood roof models from the mod's bundle, by object name, read once.
        /// </summary>
        private static Dictionary<string, Mesh> Parts()
        {
            // Cached after the first call even when empty, so a missing bundle is warned about
            // once and not read again.
            if (_parts != null)
            {
                return _parts;
            }
            _parts = new Dictionary<string, Mesh>(StringComparer.Ordinal);

            // The prefab is only requested when Bundles reports the bundle present; otherwise the
            // table stays empty.
            GameObject asset = Bundles.Present(PartsBundle)
                ? Bundles.Prefab(PartsBundle, "MP_RoofParts")
                : null;
            if (asset != null)
            {
                foreach (MeshFilter f in asset.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (f.sharedMesh != null)
                    {
                        // Keyed by the owning object's name; where two objects share a name, the
                        // one found last wins.
                        _parts[f.gameObject.name] = f.sharedMesh;
                    }
                }
            }
            // An empty table makes Reshape fail for every roof, so those roofs fall back to
            // cutting or scaling.
            if (_parts.Count == 0)
            {
                Plugin.Log.LogWarning("The small darkwood roof models in " + PartsBundle + " could not be read, so those roofs are shrunk instead.");
            }
            return _parts;
        }

        /// <summary>
        /// The name of the cut model for a darkwood roof: its pitch (26 or 45), its shape
        /// (top, outer or inner corner, or plain) and its size.
        /// </summary>
        internal static string PartName(string baseName, bool quarter)
        {
            // The part of the name after "darkwood_roof", such as "_top_45"; the plain roof gives
            // an empty string.
            string pitch = baseName.Substring(Dark.Length);
            // Anything without "45" counts as 26, the plain roof included; Reshape turns away 67
            // degree roofs before this is called.
            string degrees = pitch.Contains("45") ? "45" : "26";
            // top is tested before the corners; a roof that is neither gives an empty shape.
            string shape = pitch.Contains("top") ? "top" : pitch.Contains("ocorner") ? "ocorner" : pitch.Contains("icorner") ? "icorner" : string.Empty;
            // Examples: darkwood_roof_icorner_45 at quarter size gives "MPRoof_45icorner_quarter",
            // and darkwood_roof at half size gives "MPRoof_26_half". Reshape appends the state and
            // variant to this.
            return "MPRoof_" + degrees + shape + "_" + (quarter ? "quarter" : "half");
        }

        /// <summary>
        /// Swaps a cloned roof's own meshes under its New, Worn and Broken objects for the
        /// cut ones, and scales everything else.
        ///
        /// Returns false when a part wants a model that does not exist, so the whole roof
        /// is shrunk instead of mixing kinds.
        /// </summary>
        private static bool Reshape(GameObject prefab, string baseName, bool quarter, Vector3 scale, List<Transform> rest)
        {
            // Ordinal prefix test on the darkwood name, with any name containing 67 refused as
            // well.
            if (!baseName.StartsWith(Dark, StringComparison.Ordinal) || baseName.Contains("67"))
            {
                // Only the 26 and 45 degree darkwood roofs have cut models.
                return false;
            }
            // Loads the bundle table on first use.
            Dictionary<string, Mesh> parts = Parts();
            if (parts.Count == 0)
            {
                return false;
            }
            string part = PartName(baseName, quarter);

            List<Transform> shells = new List<Transform>();
            List<Transform> others = new List<Transform>();
            // Only direct children named exactly New, Worn or Broken get new meshes; all other
            // children are scaled below.
            foreach (Transform child in rest)
            {
                if (child.name == "New" || child.name == "Worn" || child.name == "Broken")
                {
                    shells.Add(child);
                }
                else
                {
                    others.Add(child);
                }
            }
            // A roof without these shells has nothing to swap, so the other shrinking paths take
            // it.
            if (shells.Count == 0)
            {
                return false;
            }

            // Found in full before anything is touched, so that a part with no model of
            // its own leaves the prefab exactly as the game had it.
            List<KeyValuePair<MeshFilter, Mesh>> swaps = new List<KeyValuePair<MeshFilter, Mesh>>();
            foreach (Transform shell in shells)
            {
                foreach (MeshFilter f in shell.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Only mesh objects named "default" and "lod1" map to a cut model, with suffix
                    // 0 and 1; any other name stops the whole swap.
                    string variant = f.name == "lod1" ? "1" : f.name == "default" ? "0" : null;
                    Mesh mesh;
                    // Worn takes the same "new" meshes as New; only Broken has its own. Example
                    // key: "MPRoof_45icorner_quarter_broken1".
                    if (variant == null || !parts.TryGetValue(part + "_" + (shell.name == "Broken" ? "broken" : "new") + variant, out mesh))
                    {
                        Plugin.Log.LogInfo("Roof models: " + prefab.name + " has a part (" + shell.name + "/" + f.name + ") with no cut model, so it is shrunk instead.");
                        return false;
                    }
                    swaps.Add(new KeyValuePair<MeshFilter, Mesh>(f, mesh));
                }
            }

            // Meshes are written only now, once every one of them has been found.
            foreach (KeyValuePair<MeshFilter, Mesh> swap in swaps)
            {
                swap.Key.sharedMesh = swap.Value;
            }
            // LOD groups keep bounds from the old meshes until these are recalculated.
            foreach (Transform shell in shells)
            {
                foreach (LODGroup group in shell.GetComponentsInChildren<LODGroup>(true))
                {
                    group.RecalculateBounds();
                }
            }

            // The shells stay unscaled with their cut meshes in place; everything else rides under
            // this scaled holder.
            GameObject holder = new GameObject("small");
            holder.layer = prefab.layer;
            holder.transform.SetParent(prefab.transform, false);
            holder.transform.localScale = scale;
            foreach (Transform child in others)
            {
                child.SetParent(holder.transform, false);
            }

            // Counted for the summary line in Register.
            _reshaped++;
            return true;
        }

        /// <summary>
        /// Copies the materials under the holder and scales their texture to match the part.
        /// </summary>
        private static void Tile(GameObject holder, Vector2 factor)
        {
            // Like Lighten, includes inactive renderers and skips particle ones.
            Renderer[] found = holder.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in found)
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // Only materials with _MainTex can be tiled; others are left shared.
                    if (src == null || !src.HasProperty("_MainTex"))
                    {
                        continue;
                    }
                    // The key pairs the source material's instance id with the factor, so one
                    // material used at two sizes gets two copies.
                    string key = src.GetInstanceID().ToString() + "|" + factor.x + "|" + factor.y;
                    Material copy;
                    if (!Tiled.TryGetValue(key, out copy))
                    {
                        copy = new Material(src);
                        copy.name = src.name + "_MPTiled";
                        // Example: a source scale of (1, 1) with factor (0.5, 1) becomes (0.5, 1),
                        // so a half-width piece shows half the texture across X at the same texel
                        // size.
                        copy.mainTextureScale = Vector2.Scale(src.mainTextureScale, factor);
                        Tiled[key] = copy;
                    }
                    // Cached or fresh, the copy replaces the source material in its slot.
                    mats[i] = copy;
                    changed = true;
                }
                if (changed)
                {
                    r.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Cuts the roof's meshes down to the scaled bounds of the whole roof, then moves
        /// its box colliders and empty markers in to match.
        ///
        /// Returns false when a mesh is locked or nothing is left, so the roof is shrunk
        /// instead.
        /// </summary>
        private static bool Trim(Transform root, List<Transform> rest, Vector3 scale)
        {
            // Meshes under every non-snap child, plus any on the root itself, are cut together.
            List<MeshFilter> filters = new List<MeshFilter>();
            foreach (Transform child in rest)
            {
                filters.AddRange(child.GetComponentsInChildren<MeshFilter>(true));
            }
            // The root's own filters are added after the children's.
            filters.AddRange(root.GetComponents<MeshFilter>());
            if (filters.Count == 0)
            {
                Plugin.Log.LogInfo("Roof trim: " + root.name + " has no mesh to trim, so it is shrunk instead.");
                return false;
            }

            // Taken once; all bounds and windows below are in the root's local space.
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            Bounds all = new Bounds();
            bool any = false;
            // Null entries are removed before the readability check, which needs vertices.
            filters.RemoveAll(delegate (MeshFilter f) { return f == null || f.sharedMesh == null; });
            if (filters.Count == 0)
            {
                return false;
            }
            foreach (MeshFilter f in filters)
            {
                Mesh mesh = f.sharedMesh;
                // Reading vertices needs a readable mesh; a single locked mesh fails the whole
                // roof before anything is changed.
                if (mesh == null || !mesh.isReadable)
                {
                    Plugin.Log.LogInfo("Roof trim: " + root.name + " has a mesh the game keeps locked (" + (mesh != null ? mesh.name : "none") + "), so it is shrunk instead.");
                    return false;
                }
                // Maps the mesh's own space into root space through world space.
                Matrix4x4 m = toRoot * f.transform.localToWorldMatrix;
                foreach (Vector3 v in mesh.vertices)
                {
                    Vector3 p = m.MultiplyPoint3x4(v);
                    if (!any)
                    {
                        // The first vertex seeds the bounds; starting from a default Bounds would
                        // also take in the origin.
                        all = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        all.Encapsulate(p);
                    }
                }
            }
            if (!any)
            {
                return false;
            }

            // The window is the roof's extent scaled about the root origin, not about its own
            // centre. Example: a roof spanning X −1 to 1 and Z −1 to 1 at half scale keeps X −0.5
            // to 0.5 and the full Z −1 to 1.
            float x0 = all.min.x * scale.x;
            float x1 = all.max.x * scale.x;
            float z0 = all.min.z * scale.z;
            float z1 = all.max.z * scale.z;
            // ClipAll writes nothing unless at least one mesh keeps some geometry.
            if (!ClipAll(root, filters, x0, x1, z0, z1))
            {
                Plugin.Log.LogInfo("Roof trim: " + root.name + " came out empty when trimmed, so it is shrunk instead.");
                return false;
            }

            // The box colliders move and shrink with the cut.
            foreach (Transform child in rest)
            {
                // Includes boxes on deeper descendants, each handled in its own space.
                foreach (BoxCollider box in child.GetComponentsInChildren<BoxCollider>(true))
                {
                    Matrix4x4 f = toRoot * box.transform.localToWorldMatrix;
                    Vector3 at = f.MultiplyPoint3x4(box.center);
                    // The centre is taken to root space, scaled there and brought back, so a box
                    // at root X 0.8 moves to 0.4 at half scale.
                    box.center = f.inverse.MultiplyPoint3x4(Vector3.Scale(at, scale));
                    Vector3 size = box.size;
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // Each box axis is expressed in root space; the length of its unit
                        // direction after scaling is how much that side shrinks.
                        Vector3 unit = f.MultiplyVector(new Vector3(axis == 0 ? 1f : 0f, axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f));
                        Vector3 along = unit.normalized;
                        // An axis along root X at half scale shrinks by 0.5, one along Z stays as
                        // it is, and one at 45° between X and Z shrinks to about 0.79.
                        size[axis] *= Vector3.Scale(along, scale).magnitude;
                    }
                    box.size = size;
                }
            }

            // Children with no mesh at all are only moved in.
            foreach (Transform child in rest)
            {
                // These are direct children of the root, so their local position is scaled per
                // axis in root space; a marker at (1, 0, 1) at quarter scale ends at (0.5, 0,
                // 0.5).
                if (child.GetComponentInChildren<MeshFilter>(true) == null)
                {
                    Vector3 at = child.localPosition;
                    child.localPosition = new Vector3(at.x * scale.x, at.y * scale.y, at.z * scale.z);
                }
            }
            return true;
        }

        /// <summary>
        /// Cuts every one of the meshes to the same window in the root's space.
        /// </summary>
        private static bool ClipAll(Transform root, List<MeshFilter> filters, float x0, float x1, float z0, float z1)
        {
            // The window bounds are in this root's local space, as are the matrices built for each
            // mesh.
            Matrix4x4 toRoot = root.worldToLocalMatrix;

            // All of them checked before the first is changed, so that a cut that
            // cannot be done at all is known before anything has been written.
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                {
                    return false;
                }
            }

            // Results are gathered first and assigned only after the all-empty check below.
            var produced = new List<KeyValuePair<MeshFilter, Mesh>>();
            int emptied = 0;
            foreach (MeshFilter filter in filters)
            {
                Matrix4x4 f = toRoot * filter.transform.localToWorldMatrix;
                Mesh mesh = RoofTrim.Clip(filter.sharedMesh, f, x0, x1, z0, z1);
                // A null result counts as a mesh with nothing inside the window and is replaced by
                // the mesh RoofTrim.Empty returns.
                if (mesh == null)
                {
                    mesh = RoofTrim.Empty(filter.sharedMesh);
                    emptied++;
                }
                produced.Add(new KeyValuePair<MeshFilter, Mesh>(filter, mesh));
            }
            // When every mesh came back empty, nothing is written and the caller falls back to
            // scaling.
            if (emptied == produced.Count)
            {
                return false;
            }

            foreach (KeyValuePair<MeshFilter, Mesh> p in produced)
            {
                // A MeshCollider on the same object takes the cut mesh too, so collision shrinks
                // with the visible part.
                p.Key.sharedMesh = p.Value;
                MeshCollider collider = p.Key.GetComponent<MeshCollider>();
                if (collider != null)
                {
                    collider.sharedMesh = p.Value;
                }
            }
            // Parts emptied in a cut that kept something are only logged.
            if (emptied > 0)
            {
                Plugin.Detail("Roof trim: " + root.name + " left out " + emptied + " part" + (emptied == 1 ? string.Empty : "s") + " that sat wholly outside the smaller piece.");
            }
            return true;
        }

        /// <summary>
        /// How much material a build takes, scaled to the size of the piece.
        /// </summary>
        private static List<RequirementConfig> Cost(Piece model, float times, string without)
        {
            // Built from the model's own requirement list, so each piece costs the same items as
            // its source.
            List<RequirementConfig> cost = new List<RequirementConfig>();
            foreach (Piece.Requirement r in model.m_resources)
            {
                // Requirements with no item or no amount are left out.
                if (r == null || r.m_resItem == null || r.m_amount <= 0)
                {
                    continue;
                }
                string item = r.m_resItem.name;
                // Removes the named item entirely, as with Tar on untarred roofs.
                if (without != null && item == without)
                {
                    continue;
                }
                // Amounts round with Mathf.RoundToInt, which rounds halves to even, and never fall
                // below 1: 5 at 0.5 gives 2, 3 at 0.5 gives 2, 6 at 0.25 gives 2 and 1 at 0.25
                // gives 1. Recover is copied from the source.
                cost.Add(new RequirementConfig
                {
                    Item = item,
                    Amount = Mathf.Max(1, Mathf.RoundToInt(r.m_amount * times)),
                    Recover = r.m_recover
                });
            }
            return cost;
        }

        /// <summary>
        /// Finishes a piece the way the other modules here do, with the roof-only parts.
        /// </summary>
        private static int Finish(GameObject prefab, Piece model, string key, string descKey, List<RequirementConfig> cost)
        {
            PieceConfig config = new PieceConfig();
            // Name and description are localisation tokens built from the given keys.
            config.Name = Loc.Token(key);
            config.Description = Loc.Token(descKey);
            // Every piece goes on the hammer.
            config.PieceTable = PieceTables.Hammer;
            config.Requirements = cost.ToArray();
            // Uses the source's crafting station, by prefab name, when it has one; otherwise none
            // is set.
            if (model.m_craftingStation != null)
            {
                config.CraftingStation = Utils.GetPrefabName(model.m_craftingStation.gameObject);
            }
            // The icon is rendered from the finished prefab; a null icon leaves the config without
            // one.
            Sprite icon = Draw(prefab);
            if (icon != null)
            {
                config.Icon = icon;
            }

            // false is passed as Jotunn's fixReference argument, so no mock references are
            // resolved on this prefab.
            CustomPiece piece = new CustomPiece(prefab, false, config);
            if (piece.Piece != null)
            {
                // The category is copied from the source, so the piece is listed beside it.
                piece.Piece.m_category = model.m_category;
            }
            // The gate gets a delegate rather than the current value, so it reads On each time it
            // checks.
            Features.TrackGated(piece, delegate() { return On; });

            // A rejected piece counts as 0 in Register.
            if (!PieceManager.Instance.AddPiece(piece))
            {
                return 0;
            }
            if (piece.Piece != null)
            {
                // The enabled flag takes the setting as it stands at registration.
                piece.Piece.m_enabled = On;
            }
            return 1;
        }

        private static Sprite Draw(GameObject prefab)
        {
            // No icon is rendered when the game runs headless.
            if (GUIManager.IsHeadless())
            {
                return null;
            }
            try
            {
                // A 64 × 64 isometric render of the prefab.
                return RenderManager.Instance.Render((new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 64,
                    Height = 64
                }));
            }
            catch (Exception e)
            {
                // A failed render is only logged at debug level; the piece still registers,
                // without a drawn icon.
                Plugin.Log.LogDebug("Could not draw an icon for " + prefab.name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a marker child carrying Tag, the same tag Flatten and Shrink use to tell snap
        /// points from other children, at a position local to the prefab.
        /// </summary>
        private static void SnapPoint(GameObject prefab, Vector3 at)
        {
            GameObject point = new GameObject("_snappoint");
            point.tag = Tag;
            point.layer = prefab.layer;
            point.transform.SetParent(prefab.transform, false);
            point.transform.localPosition = at;
            point.SetActive(false);
        }

        /// <summary>
        /// Edge trim box: 2 m along X to match the edge snap points at ±1, and thin in Y and Z.
        /// </summary>
        private static readonly Vector3 EdgeSize = new Vector3(2f, 0.26f, 0.22f);
        /// <summary>
        /// Corner box: 0.26 m square in plan and 0.02 m taller than an edge block.
        /// </summary>
        private static readonly Vector3 CornerSize = new Vector3(0.26f, 0.28f, 0.26f);

        /// <summary>
        /// Name of the bundle that Parts reads the cut darkwood models from.
        /// </summary>
        internal const string PartsBundle = "mp_roofs.bundle";
        /// <summary>
        /// Marks snap points, both when cloned roofs are sorted and when new points are added.
        /// </summary>
        private const string Tag = "snappoint";
        private const float Slab = 0.16f;       // the flat roof collider's thickness
        private const float TrimDrop = -0.05f;   // how far the trim block is dropped

        /// <summary>
        /// Per-channel multipliers that Lighten applies to _Color; its alpha is not used.
        /// </summary>
        private static readonly Color Untarred = new Color(1.55f, 1.32f, 1.05f, 1f);
        /// <summary>
        /// Maps each source material to its tinted copy; static, so every untarred piece built from
        /// the same material shares one copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> Lightened = new Dictionary<Material, Material>();

        private const float Pressed = 0.5f;
        /// <summary>
        /// Name of the base darkwood roof and the prefix its variants share; PartName cuts it off
        /// and Reshape tests for it.
        /// </summary>
        private const string Dark = "darkwood_roof";

        /// <summary>
        /// Columns: new piece name, darkwood prefab to tint. All three pitches are listed, 67
        /// included, since Shingle needs no cut model.
        /// </summary>
        static readonly string[,] Shingles = new string[,]
        {
            { "MP_RoofWood26", Dark },
            { "MP_RoofWood45", Dark + "_45" },
            { "MP_RoofWood67", Dark + "_67" },
            { "MP_RoofWood26Top", Dark + "_top" },
            { "MP_RoofWood45Top", Dark + "_top_45" },
            { "MP_RoofWood67Top", Dark + "_top_67" },
            { "MP_RoofWood26ICorner", Dark + "_icorner" },
            { "MP_RoofWood45ICorner", Dark + "_icorner_45" },
            { "MP_RoofWood67ICorner", Dark + "_icorner_67" },
            { "MP_RoofWood26OCorner", Dark + "_ocorner" },
            { "MP_RoofWood45OCorner", Dark + "_ocorner_45" },
            { "MP_RoofWood67OCorner", Dark + "_ocorner_67" },
        };

        /// <summary>
        /// Columns: name, source prefab, name key, kind words, fallback cost item. Each source
        /// appears in a large row and a small row.
        /// </summary>
        static readonly string[,] Flat = new string[,]
        {
            { "MP_FlatRoofStraw", "wood_roof", "roofs_flat_straw", "", "Wood" },
            { "MP_FlatRoofStrawSmall", "wood_roof", "roofs_flat_straw_small", "small", "Wood" },
            { "MP_FlatRoofWood", Dark, "roofs_flat_wood", "untarred", "FineWood" },
            { "MP_FlatRoofWoodSmall", Dark, "roofs_flat_wood_small", "untarred small", "FineWood" },
            { "MP_FlatRoofDark", Dark, "roofs_flat_dark", "", "FineWood" },
            { "MP_FlatRoofDarkSmall", Dark, "roofs_flat_dark_small", "small", "FineWood" },
            { "MP_FlatRoofMarble", "blackmarble_tile_floor_2x2", "roofs_flat_marble", "", "BlackMarble" },
            { "MP_FlatRoofMarbleSmall", "blackmarble_tile_floor_2x2", "roofs_flat_marble_small", "small", "BlackMarble" },
            { "MP_FlatRoofStone", "piece_grausten_roof_45", "roofs_flat_stone", "", "Grausten" },
            { "MP_FlatRoofStoneSmall", "piece_grausten_roof_45", "roofs_flat_stone_small", "small", "Grausten" }
        };

        /// <summary>
        /// Columns: name, material kind for Trim's switch, name key, and "corner" or empty.
        /// </summary>
        static readonly string[,] Trims = new string[,]
        {
            { "MP_RoofTrimWood", "wood", "roofs_trim_wood", "" },
            { "MP_RoofTrimWoodCorner", "wood", "roofs_trim_wood_corner", "corner" },
            { "MP_RoofTrimDark", "dark", "roofs_trim_dark", "" },
            { "MP_RoofTrimDarkCorner", "dark", "roofs_trim_dark_corner", "corner" },
            { "MP_RoofTrimMarble", "marble", "roofs_trim_marble", "" },
            { "MP_RoofTrimMarbleCorner", "marble", "roofs_trim_marble_corner", "corner" },
            { "MP_RoofTrimStone", "stone", "roofs_trim_stone", "" },
            { "MP_RoofTrimStoneCorner", "stone", "roofs_trim_stone_corner", "corner" }
        };

        /// <summary>
        /// Columns: name, source prefab, name key, and "half" or "quarter". Every corner row is
        /// quarter.
        /// </summary>
        static readonly string[,] Small = new string[,]
        {
            { "MP_RoofStraw26Half", "wood_roof", "roofs_straw26_half", "half" },
            { "MP_RoofStraw26Quarter", "wood_roof", "roofs_straw26_quarter", "quarter" },
            { "MP_RoofStraw26TopHalf", "wood_roof_top", "roofs_straw26_top_half", "half" },
            { "MP_RoofStraw26TopQuarter", "wood_roof_top", "roofs_straw26_top_quarter", "quarter" },
            { "MP_RoofStraw26OCorner", "wood_roof_ocorner", "roofs_straw26_ocorner", "quarter" },
            { "MP_RoofStraw26ICorner", "wood_roof_icorner", "roofs_straw26_icorner", "quarter" },
            { "MP_RoofStraw45Half", "wood_roof_45", "roofs_straw45_half", "half" },
            { "MP_RoofStraw45Quarter", "wood_roof_45", "roofs_straw45_quarter", "quarter" },
            { "MP_RoofStraw45TopHalf", "wood_roof_top_45", "roofs_straw45_top_half", "half" },
            { "MP_RoofStraw45TopQuarter", "wood_roof_top_45", "roofs_straw45_top_quarter", "quarter" },
            { "MP_RoofStraw45OCorner", "wood_roof_ocorner_45", "roofs_straw45_ocorner", "quarter" },
            { "MP_RoofStraw45ICorner", "wood_roof_icorner_45", "roofs_straw45_icorner", "quarter" },
            { "MP_RoofDark26Half", Dark, "roofs_dark26_half", "half" },
            { "MP_RoofDark26Quarter", Dark, "roofs_dark26_quarter", "quarter" },
            { "MP_RoofDark26TopHalf", Dark + "_top", "roofs_dark26_top_half", "half" },
            { "MP_RoofDark26TopQuarter", Dark + "_top", "roofs_dark26_top_quarter", "quarter" },
            { "MP_RoofDark26OCorner", Dark + "_ocorner", "roofs_dark26_ocorner", "quarter" },
            { "MP_RoofDark26ICorner", Dark + "_icorner", "roofs_dark26_icorner", "quarter" },
            { "MP_RoofDark45Half", Dark + "_45", "roofs_dark45_half", "half" },
            { "MP_RoofDark45Quarter", Dark + "_45", "roofs_dark45_quarter", "quarter" },
            { "MP_RoofDark45TopHalf", Dark + "_top_45", "roofs_dark45_top_half", "half" },
            { "MP_RoofDark45TopQuarter", Dark + "_top_45", "roofs_dark45_top_quarter", "quarter" },
            { "MP_RoofDark45OCorner", Dark + "_ocorner_45", "roofs_dark45_ocorner", "quarter" },
            { "MP_RoofDark45ICorner", Dark + "_icorner_45", "roofs_dark45_icorner", "quarter" }
        };

        /// <summary>
        /// The darkwood rows of Small again, built with lighter materials and no Tar; "Small" in
        /// the corner names keeps them apart from the full-size shingle corners.
        /// </summary>
        static readonly string[,] SmallWood = new string[,]
        {
            { "MP_RoofWood26Half", Dark, "roofs_wood26_half", "half" },
            { "MP_RoofWood26Quarter", Dark, "roofs_wood26_quarter", "quarter" },
            { "MP_RoofWood26TopHalf", Dark + "_top", "roofs_wood26_top_half", "half" },
            { "MP_RoofWood26TopQuarter", Dark + "_top", "roofs_wood26_top_quarter", "quarter" },
            { "MP_RoofWood26OCornerSmall", Dark + "_ocorner", "roofs_wood26_ocorner_small", "quarter" },
            { "MP_RoofWood26ICornerSmall", Dark + "_icorner", "roofs_wood26_icorner_small", "quarter" },
            { "MP_RoofWood45Half", Dark + "_45", "roofs_wood45_half", "half" },
            { "MP_RoofWood45Quarter", Dark + "_45", "roofs_wood45_quarter", "quarter" },
            { "MP_RoofWood45TopHalf", Dark + "_top_45", "roofs_wood45_top_half", "half" },
            { "MP_RoofWood45TopQuarter", Dark + "_top_45", "roofs_wood45_top_quarter", "quarter" },
            { "MP_RoofWood45OCornerSmall", Dark + "_ocorner_45", "roofs_wood45_ocorner_small", "quarter" },
            { "MP_RoofWood45ICornerSmall", Dark + "_icorner_45", "roofs_wood45_icorner_small", "quarter" }
        };

        // Tiled textures are cached per source texture and scale so that N roofs of
        // the same size share one tiled copy instead of making N.
        private static readonly Dictionary<string, Material> Tiled = new Dictionary<string, Material>();

        /// <summary>
        /// Null until Parts first runs.
        /// </summary>
        private static Dictionary<string, Mesh> _parts;
        /// <summary>
        /// Number of roofs that Reshape fitted with cut models.
        /// </summary>
        private static int _reshaped;
        /// <summary>
        /// Guards Register against a second run.
        /// </summary>
        private static bool _registered;
    }
}
