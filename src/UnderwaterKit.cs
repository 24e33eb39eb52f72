/*
 * Builds underwater decoration models once by pulling renderers out of game prefabs and merging
 * them into new objects. Build walks every recipe and calls Make. Make looks up each part's
 * prefab, picks its close and far renderers with Sets, and measures them with Box and Foot. Gather
 * and Paint then turn those renderers into placed, tinted submesh pieces. Level merges the pieces
 * into renderers for each LOD level, and Make adds an LODGroup and one box collider per solid
 * part. Finished models sit under one inactive holder in Models and Reports, which Has, Replaces
 * and Model read afterwards, so those lookups find nothing before Build runs.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Underwater models built out of the game's own prefabs.
///
/// Each recipe lists game pieces (stone pillars, walls, stairs, ship boards, mushrooms,
/// wild crops, bushes) with a place, turn, tilt, scale and tint. The pieces are set on
/// their foot at their place, recoloured, and merged per material into three LOD levels
/// under a `MP_UW_Model_*` holder, with one box collider per solid piece.
///
/// Set MP_UW_OLDKIT=1 to put the older models back.
/// </summary>
internal static class UnderwaterKit
{
    /// <summary>
    /// True unless the variable is exactly "1". It is read once, when the class is first used.
    /// Build does not check it, so models are still built while it is false; only Replaces refuses
    /// them.
    /// </summary>
    internal static bool InWorld = Environment.GetEnvironmentVariable("MP_UW_OLDKIT") != "1";

    /// <summary>
    /// One prefab placement in a recipe. P fills it from positional arguments, and Make reads every
    /// field of it.
    /// </summary>
    internal sealed class Part
    {
        internal string Prefab;
        internal Vector3 At;          // where the piece's foot goes
        internal Vector3 Turn;        // rotation applied after the piece is set on its foot
        internal Vector3 Pre;         // tilt applied before the foot is found
        /// <summary>
        /// Applied together with Pre about the prefab origin before the foot is measured, so both
        /// the foot and the collider come from the scaled box.
        /// </summary>
        internal Vector3 Size = Vector3.one;
        internal int Tint;            // index into Tints
        /// <summary>
        /// The far set of each part stays out of LOD2 unless no part of the recipe is Major; then
        /// LOD2 reuses the middle list, which holds every part's far set.
        /// </summary>
        internal bool Major = true;   // false for trim that uses its far set at middle distance
        /// <summary>
        /// Each solid part adds one axis-aligned box collider, so a recipe with no solid part gets
        /// no collider at all.
        /// </summary>
        internal bool Solid = true;   // false for pieces that get no collider
    }

    /// <summary>
    /// Every built model is parented here, so all of them stay inactive in the hierarchy.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// Set before any model is made, so a later Build call returns at once even if the first one
    /// threw partway.
    /// </summary>
    private static bool _built;

    /// The game pieces each model is made of, by model name.
    internal static readonly Dictionary<string, Part[]> Recipes = new(StringComparer.Ordinal)
    {
        ["Arch"] = new[]
        {
            P("stone_pillar", -1.45f, 0, 0), P("stone_pillar", -1.45f, 2, 0, 0, 90),
            P("stone_pillar", 1.45f, 0, 0), P("stone_pillar", 1.45f, 2, 0, 0, 90, 0, 1, 1, 1, 1),
            P("stone_arch", 0, 4, 0, 0, 0, 0, 1.6f, 1.3f, 1.1f),
            P("stone_wall_1x1_ruin", 2.6f, 0, 1.2f, 0, 35, 80, 1, 1, 1, 1, false),
        },
        ["Column"] = new[]
        {
            P("stone_floor_2x2", 0, 0, 0, 0, 0, 0, 0.8f, 0.5f, 0.8f, 1),
            P("stone_pillar", 0, 0.5f, 0),
            P("stone_pillar", 0, 2.5f, 0, 0, 45),
            P("stone_wall_1x1_ruin", 0, 4.5f, 0, 0, 20, 0, 1, 1, 1, 1, false),
        },
        ["ColumnTall"] = new[]
        {
            P("blackmarble_column_3", 0, 0, 0, 0, 0, 4),
            P("stone_wall_1x1_ruin", 1.8f, 0, 0.6f, 0, 60, 90, 1, 1, 1, 1, false),
        },
        ["Wall"] = new[]
        {
            P("stone_wall_4x2", 0, 0, 0),
            P("stone_wall_2x1_ruin", -1, 2.2f, 0, 0, 0, 0, 1, 1, 1, 1),
            P("stone_wall_1x1_ruin", 0.6f, 2.2f, 0, 0, 0, 6, 1, 1, 1, 0, false),
        },
        ["WallBroken"] = new[]
        {
            P("stone_wall_2x1_ruin", -1.1f, 0, 0),
            P("stone_wall_2x1_ruin", -1.1f, 1.2f, 0, 0, 0, 4, 1, 1, 1, 1),
            P("stone_wall_1x1_ruin", 0.8f, 0, 0),
            P("stone_wall_1x1_ruin", 1.9f, 0, 0.9f, 0, 30, 85, 1, 1, 1, 1, false),
            P("stone_wall_1x1_ruin", 2.4f, 0, -0.5f, 80, 10, 0, 1, 1, 1, 0, false),
        },
        ["Stairs"] = new[]
        {
            P("stone_stair", -1.2f, 0, 0), P("stone_stair", 1.2f, 0, 0, 0, 0, 0, 1, 1, 1, 1),
            P("stone_stair", -1.2f, 1.5f, 2.2f), P("stone_stair", 1.2f, 1.5f, 2.2f, 0, 0, 0, 1, 1, 1, 1),
            P("stone_floor_2x2", 0, 2.6f, 4.4f, 0, 0, 0, 2.1f, 0.4f, 1, 0, false),
        },
        ["Plinth"] = new[] // a small raised pad
        {
            P("stone_floor_2x2", 0, 0, 0, 0, 0, 0, 1.3f, 0.6f, 1.3f, 1),
            P("stone_floor_2x2", 0, 0.6f, 0, 0, 45, 0, 0.8f, 0.6f, 0.8f),
            P("stone_wall_1x1_ruin", 0, 1.2f, 0, 0, 15, 0, 0.8f, 0.5f, 0.8f, 1, false),
        },
        ["GiantShell"] = new[]
        {
            P("ShieldSerpentscale", 0, 0, 0, 90, 0, 0, 1.8f, 1.8f, 1.2f, 7),
            P("ShieldSerpentscale", 0, 0.15f, -0.55f, 55, 0, 0, 1.8f, 1.8f, 1.2f, 7),
            P("AmberPearl", 0, 0.12f, 0.05f, 0, 0, 0, 2.5f, 2.5f, 2.5f, 7, false, false),
        },
        ["Anchor"] = new[]
        {
            P("woodiron_pole", 0, 0.25f, 0, 0, 0, 0, 1.2f, 1.6f, 1.2f, 3),
            P("woodiron_beam_45", -0.75f, 0, 0, 0, 0, 0, 0.7f, 0.7f, 1, 3),
            P("woodiron_beam_45", 0.75f, 0, 0, 0, 180, 0, 0.7f, 0.7f, 1, 3),
            P("woodiron_beam", 0, 3.1f, 0, 0, 90, 0, 0.8f, 1, 1, 3),
            P("Chain", 0, 3.4f, 0, 0, 0, 0, 1, 1, 1, 3, false, false),
        },
        ["ShipRibs"] = new[] // a wrecked karve's bottom with beams for ribs
        {
            P("shipwreck_karve_bottomboards", 0, 0, 0, 0, 0, 0, 1, 1, 1, 2),
            P("shipwreck_karve_sternpost", 0, 0, -4.6f, -15, 0, 0, 1, 1, 1, 2),
            P("wood_beam_45", -0.95f, 0.05f, -2.6f, 0, 90, 0, 1, 1, 1, 2),
            P("wood_beam_45", 0.95f, 0.05f, -2.6f, 0, 270, 0, 1, 1, 1, 2),
            P("wood_beam_45", -1.0f, 0.05f, -0.6f, 0, 90, 0, 1, 1, 1, 2),
            P("wood_beam_45", 1.0f, 0.05f, -0.6f, 0, 270, 0, 1, 1, 1, 2),
            P("wood_beam_45", -1.0f, 0.05f, 1.4f, 0, 90, 0, 1, 1, 1, 2),
            P("wood_beam_45", 1.0f, 0.05f, 1.4f, 0, 270, 0, 1, 1, 1, 2, false),
            P("wood_beam_45", -0.9f, 0.05f, 3.3f, 0, 90, 0, 1, 1, 1, 2, false),
        },
        ["CoralTeal"] = new[]
        {
            P("YggaShoot_small1", 0, 0, 0, 0, 0, 0, 0.8f, 0.55f, 0.8f, 5, true, false),
            P("Pickable_Mushroom_Magecap", 0.8f, 0, 0.4f, 0, 120, 0, 1.2f, 0.8f, 1.2f, 5, false, false),
        },
        ["CoralPink"] = new[]
        {
            P("Pickable_Mushroom_JotunPuffs", 0, 0, 0, 0, 0, 0, 2.2f, 1.6f, 2.2f, 4, true, false),
            P("Pickable_Mushroom_JotunPuffs", 0.7f, 0, -0.4f, 0, 140, 0, 1.6f, 1.2f, 1.6f, 4, false, false),
            P("Pickable_Mushroom_JotunPuffs", -0.6f, 0, 0.3f, 0, 250, 0, 1.4f, 1.0f, 1.4f, 4, false, false),
        },
        ["CoralBlue"] = new[]
        {
            P("Pickable_Mushroom_Magecap", 0, 0, 0, 0, 0, 0, 1.6f, 1.1f, 1.6f, 5, true, false),
            P("Rock_3", 0, 0, 0, 0, 0, 0, 0.6f, 0.25f, 0.6f, 1, false, true),
        },
        ["Kelp"] = new[]
        {
            P("Pickable_Barley_Wild", 0, 0, 0, 0, 0, 0, 1.4f, 3.5f, 1.4f, 6, true, false),
            P("Pickable_Barley_Wild", 0.5f, 0, 0.3f, 0, 120, 0, 1.2f, 2.8f, 1.2f, 6, false, false),
        },
        ["KelpTall"] = new[]
        {
            P("Pickable_Flax_Wild", 0, 0, 0, 0, 0, 0, 1.4f, 5.0f, 1.4f, 6, true, false),
            P("Pickable_Flax_Wild", 0.6f, 0, 0.2f, 0, 90, 0, 1.2f, 4.0f, 1.2f, 6, false, false),
        },
        ["KelpBroad"] = new[]
        {
            P("Bush02_en", 0, 0, 0, 0, 0, 0, 0.4f, 0.25f, 0.4f, 6, true, false),
            P("Bush02_en", 0.7f, 0, 0.3f, 0, 70, 0, 0.3f, 0.2f, 0.3f, 6, false, false),
        },
    };

    /// Recolourings of one piece, so one recipe serves many bricks.
    internal static readonly Color[] Tints =
    {
        new(1.05f, 1.12f, 1.08f), new(0.9f, 1.05f, 0.95f), new(0.9f, 0.8f, 0.68f),
        new(0.62f, 0.58f, 0.54f), new(1.4f, 0.8f, 0.9f), new(0.6f, 1.3f, 1.2f),
        new(0.7f, 1f, 0.5f), new(1.3f, 1.22f, 1.15f),
    };

    /// <summary>
    /// Holds only the recipes for which Make returned a model.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Models = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by source material instance id and tint, so each pair is copied once and the copy is
    /// shared across all models.
    /// </summary>
    private static readonly Dictionary<string, Material> Painted = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled for every recipe whose Make call returned, including recipes whose model was rejected
    /// as too incomplete.
    /// </summary>
    internal static readonly Dictionary<string, Report> Reports = new(StringComparer.Ordinal);

    /// Screen heights below which LOD0 and LOD1 give way.
    internal const float Lod1At = 0.25f;
    /// <summary>
    /// LOD0 shows above 0.25 of screen height and LOD1 from 0.25 down to 0.10. LOD2 shows from 0.10
    /// down to the 0.01 cull height set in Make.
    /// </summary>
    internal const float Lod2At = 0.10f;

    /// <summary>
    /// Recipe shorthand: foot position, then Euler turn in degrees, then scale, tint, Major and
    /// Solid. Pre stays zero here, so recipe tilts go through Turn. For example P("stone_pillar",
    /// -1.45f, 2, 0, 0, 90) stands a pillar's foot at (-1.45, 2, 0), turned 90 degrees about Y.
    /// </summary>
    private static Part P(string prefab, float x, float y, float z,
        float rx = 0, float ry = 0, float rz = 0,
        float sx = 1, float sy = 1, float sz = 1, int tint = 0, bool major = true,
        bool solid = true) =>
        new Part { Prefab = prefab, At = new Vector3(x, y, z),
                   Turn = new Vector3(rx, ry, rz), Size = new Vector3(sx, sy, sz),
                   Tint = tint, Major = major, Solid = solid };

    /// A solid post, leaning and turned, with its thickness and length.
    private static Part L(string prefab, float x, float y, float z,
        float lean, float yaw, float thick, float length, int tint, bool major = true) =>
        new Part { Prefab = prefab, At = new Vector3(x, y, z),
                   Turn = new Vector3(0, yaw, lean), Size = new Vector3(thick, length, thick),
                   Tint = tint, Major = major, Solid = true };

    // Palette indices into Tints.
    internal const int Stone = 0, Mossy = 1, Wood = 2, Iron = 3, Pink = 4, Teal = 5, Weed = 6, Pearl = 7;

    /// <summary>
    /// True once Build has made a model under this name, whether or not Replaces would let it be
    /// used.
    /// </summary>
    internal static bool Has(string shortName) => Models.ContainsKey(shortName);

    /// <summary>
    /// True when the kit is on, a model was built under this name, and the name
    /// is not one of the <see cref="Held"/> ones.
    /// </summary>
    internal static bool Replaces(string shortName) =>
        InWorld && Models.ContainsKey(shortName) && !Held.Contains(shortName);

    /// <summary>
    /// Names whose built models do not take the place of the older ones.
    /// </summary>
    internal static readonly HashSet<string> Held = new(StringComparer.Ordinal)
    {
        "CoralPink", "KelpBroad", "GiantShell", "Anchor",
    };

    /// <summary>
    /// Null for names that were never built, and for every name before Build runs.
    /// </summary>
    internal static GameObject Model(string shortName) =>
        Models.TryGetValue(shortName, out var prefab) ? prefab : null;

    /// <summary>How many models the kit built.</summary>
    internal static int Built => Models.Count;

    /// <summary>
    /// A recipe that throws or is rejected is logged and left out of Models, and the remaining
    /// recipes are still built.
    /// </summary>
    internal static void Build()
    {
        if (_built) return;
        _built = true;

        // The holder is made inactive before any model is parented to it, so no model becomes
        // active in the hierarchy here. DontDestroyOnLoad keeps the holder and its children
        // through scene changes.
        _holder = new GameObject("MPUW_KitModels");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);

        // Names of the recipes that produced no model, used only for the summary log.
        var missing = new List<string>();
        foreach (var kvp in Recipes)
        {
            try
            {
                // Make returns null when too many parts are missing; its report is stored either
                // way.
                var model = Make(kvp.Key, kvp.Value, out var report);
                Reports[kvp.Key] = report;
                if (model != null) Models[kvp.Key] = model;
                else missing.Add(kvp.Key);
            }
            catch (Exception e)
            {
                // An exception skips only this recipe. No Report is stored for it, because Make
                // never returned one.
                missing.Add(kvp.Key);
                Plugin.Log.LogWarning($"Underwater kit could not build {kvp.Key} from the game's own parts, so the older model stays. {e.Message}");
            }
        }
        Plugin.Log.LogInfo($"Underwater kit: built {Models.Count} pieces from the game's own parts{(missing.Count > 0 ? ", the older models stay for " + string.Join(", ", missing) : "")}.");
    }

    // ------------------------------------------------------------------

    /// Renderers that take part in a model: mesh renderers with a mesh, no snow
    /// shader, and no inactive object between them and the prefab's root.
    private static bool Eligible(Renderer r)
    {
        // Only a MeshRenderer can be rebuilt from a MeshFilter, so skinned and other renderer
        // types are skipped.
        if (r is not MeshRenderer) return false;
        var filter = r.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null) return false;
        // One material whose shader name contains "Snow", in any case, is enough to drop the whole
        // renderer.
        foreach (var m in r.sharedMaterials)
        {
            if (m != null && m.shader != null && m.shader.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }
        // Walks from the renderer up toward the root. The parent check skips the root itself, so
        // an inactive prefab root does not exclude everything.
        for (var t = r.transform; t != null; t = t.parent)
            if (!t.gameObject.activeSelf && t.parent != null) return false;
        return true;
    }

    /// The renderers a prefab shows close up and far away.
    ///
    /// With a LODGroup, the first level gives the close set and the last level the far
    /// set. Without one, or when the first level has nothing usable, every eligible
    /// renderer is the close set. An empty far set falls back to the close one.
    internal static void Sets(GameObject prefab, out List<Renderer> high, out List<Renderer> low)
    {
        high = new List<Renderer>();
        low = new List<Renderer>();

        // Searches inactive children too, and uses only the first LODGroup found.
        var group = prefab.GetComponentInChildren<LODGroup>(true);
        if (group != null)
        {
            var levels = group.GetLODs();
            if (levels.Length > 0)
            {
                // A group with a single level yields the same renderers in both sets.
                foreach (var r in levels[0].renderers)
                    if (r != null && Eligible(r)) high.Add(r);
                foreach (var r in levels[levels.Length - 1].renderers)
                    if (r != null && Eligible(r)) low.Add(r);
            }
        }
        // This fallback takes every eligible renderer under the prefab, so the renderers of other
        // LOD levels can end up mixed into the close set.
        if (high.Count == 0)
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                if (Eligible(r)) high.Add(r);
        // Copying high into an empty low lets callers gather low without checks. High may still be
        // empty, and Make counts that part as missing.
        if (low.Count == 0) low.AddRange(high);
    }

    /// Local bounds of a combined box, prefab local space.
    private static Bounds Box(GameObject prefab, List<Renderer> set)
    {
        // Measures in the prefab root's own space, so wherever the prefab sits in the world has no
        // effect.
        var toLocal = prefab.transform.worldToLocalMatrix;
        var any = false;
        var box = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var r in set)
        {
            var mesh = r.GetComponent<MeshFilter>().sharedMesh;
            // Maps mesh space to prefab space: the renderer's world matrix, then the inverse of
            // the root's.
            var m = toLocal * r.transform.localToWorldMatrix;
            var b = mesh.bounds;
            // All 8 corners of each mesh's local bounds are transformed, so a rotated child is
            // fully contained, though the box may be looser than the mesh.
            for (var i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var world = m.MultiplyPoint3x4(corner);
                // The first corner seeds the box, so the origin is not pulled in by the zero-size
                // starting box. An empty set returns a zero box at the origin.
                if (!any) { box = new Bounds(world, Vector3.zero); any = true; }
                else box.Encapsulate(world);
            }
        }
        return box;
    }

    /// The bottom centre of a box once it is transformed.
    internal static Vector3 Foot(Bounds b, Matrix4x4 pre)
    {
        // Extreme starting values let the first corner set both the minimum and the maximum.
        var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side; for example i = 5
        // (binary 101) gives the corner (+x, -y, +z).
        for (var i = 0; i < 8; i++)
        {
            var corner = b.center + Vector3.Scale(b.extents,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            var world = pre.MultiplyPoint3x4(corner);
            lo = Vector3.Min(lo, world);
            hi = Vector3.Max(hi, world);
        }
        // Uses the centre in X and Z but the lowest Y. Subtracting this puts the piece's lowest
        // point at height zero over the origin. Example: a box centred at (1, 2, 0) with extents
        // 0.5 and identity pre spans x 0.5..1.5 and y 1.5..2.5, so its foot is (1, 1.5, 0).
        return new Vector3((lo.x + hi.x) * 0.5f, lo.y, (lo.z + hi.z) * 0.5f);
    }

    /// A once-coloured copy of a material.
    internal static Material Paint(Material source, int tint)
    {
        if (source == null) return null;
        // The key uses the instance id, so two different materials with the same name get separate
        // copies.
        var key = source.GetInstanceID() + "_" + tint;
        if (Painted.TryGetValue(key, out var made)) return made;

        var copy = new Material(source) { name = "MPUW_Kit_" + source.name + "_" + tint };
        // An out-of-range tint is clamped: -3 uses Tints[0] and 20 uses the last entry. The moss
        // check below still sees the raw number.
        var t = Tints[Mathf.Clamp(tint, 0, Tints.Length - 1)];
        // The multiplication works per channel, and the three-value Color has alpha 1, so alpha is
        // kept. For example, tint 5 turns a white _Color into (0.6, 1.3, 1.2).
        if (copy.HasProperty("_Color")) copy.SetColor("_Color", copy.GetColor("_Color") * t);
        // Stone and moss tints keep a moss blend; the others drop it.
        if (copy.HasProperty("_MossAlpha"))
            copy.SetFloat("_MossAlpha", tint == Mossy || tint == Stone ? 0.6f : 0f);
        // Caps smoothness at 0.3 but never raises a lower value.
        if (copy.HasProperty("_Glossiness")) copy.SetFloat("_Glossiness", Mathf.Min(copy.GetFloat("_Glossiness"), 0.3f));

        Painted[key] = copy;
        return copy;
    }

    /// <summary>
    /// Adds one Piece per submesh of each renderer, with a matrix that ends in model space.
    /// </summary>
    private static void Gather(GameObject prefab, List<Renderer> set, Matrix4x4 place, int tint, List<Piece> into)
    {
        var toLocal = prefab.transform.worldToLocalMatrix;
        foreach (var r in set)
        {
            var mesh = r.GetComponent<MeshFilter>().sharedMesh;
            // Matrices apply right to left: mesh to world, world to the prefab root, then the
            // part's placement.
            var m = place * toLocal * r.transform.localToWorldMatrix;
            var materials = r.sharedMaterials;
            for (var s = 0; s < mesh.subMeshCount; s++)
            {
                // A submesh beyond the material count reuses the last material. A renderer with no
                // materials, or a null slot, adds nothing for that submesh.
                var source = materials.Length > 0 ? materials[Mathf.Min(s, materials.Length - 1)] : null;
                if (source == null) continue;
                into.Add(new Piece { Mesh = mesh, Sub = s, Mat = Paint(source, tint), Where = m });
            }
        }
    }

    /// <summary>
    /// Assumes a triangle-list submesh: index count divided by 3.
    /// </summary>
    internal static int Tris(Mesh mesh, int sub) => mesh == null ? 0 : (int)(mesh.GetIndexCount(sub) / 3);

    /// <summary>
    /// Makes a child object for the level. Readable pieces merge into one multi-material mesh on
    /// that object, and unreadable ones get child renderers of their own. The triangle count
    /// includes both kinds.
    /// </summary>
    private static Renderer[] Level(GameObject root, string name, List<Piece> pieces, out int tris)
    {
        tris = 0;
        var level = new GameObject(name);
        level.transform.SetParent(root.transform, false);

        var made = new List<Renderer>();
        // Pieces with the same material and readable geometry join into one mesh.
        var groups = new Dictionary<Material, List<CombineInstance>>();
        // Keeps first-seen material order, which fixes the submesh order of the combined mesh and
        // must match the sharedMaterials array built from it.
        var order = new List<Material>();
        var orphan = 0;
        MeshRenderer lastOrphan = null;
        Piece lastPiece = null;

        foreach (var p in pieces)
        {
            // Counted before the readability check, so unreadable pieces are counted too.
            tris += Tris(p.Mesh, p.Sub);
            if (!p.Mesh.isReadable)
            {
                // Further submeshes of the same placed mesh share the renderer made for it.
                if (lastPiece != null && lastPiece.Mesh == p.Mesh && lastPiece.Where == p.Where)
                {
                    // Gather adds one mesh's submeshes one after another with the same matrix. So
                    // a previous piece with the same mesh and matrix means this is another submesh
                    // of the object just made, and only its slot is replaced.
                    var shared = lastOrphan.sharedMaterials;
                    shared[p.Sub] = p.Mat;
                    lastOrphan.sharedMaterials = shared;
                    lastPiece = p;
                    continue;
                }
                // A mesh that cannot be read cannot be combined, so it gets a renderer of its own.
                var child = new GameObject("part" + orphan++);
                child.transform.SetParent(level.transform, false);
                // The new level object sits at its parent's origin, so the piece matrix is
                // decomposed directly into local position, rotation and scale.
                child.transform.localPosition = p.Where.GetColumn(3);
                child.transform.localRotation = p.Where.rotation;
                child.transform.localScale = p.Where.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var mr = child.AddComponent<MeshRenderer>();
                var mats = new Material[p.Mesh.subMeshCount];
                // Every slot starts with this piece's material. Later submeshes replace their own
                // slot above, and a submesh Gather skipped keeps this one.
                for (var i = 0; i < mats.Length; i++) mats[i] = p.Mat;
                mr.sharedMaterials = mats;
                made.Add(mr);
                lastOrphan = mr;
                lastPiece = p;
                continue;
            }
            // Groups by the painted copy, so pieces with the same source material and tint share
            // one submesh.
            if (!groups.TryGetValue(p.Mat, out var list)) { list = new List<CombineInstance>(); groups[p.Mat] = list; order.Add(p.Mat); }
            list.Add(new CombineInstance { mesh = p.Mesh, subMeshIndex = p.Sub, transform = p.Where });
        }

        if (order.Count > 0)
        {
            var pieceMeshes = new CombineInstance[order.Count];
            var temps = new List<Mesh>();
            for (var i = 0; i < order.Count; i++)
            {
                // UInt32 indices let a single group exceed 65535 vertices.
                var one = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Flattens each material's group into one submesh, applying each piece's matrix.
                one.CombineMeshes(groups[order[i]].ToArray(), true);
                temps.Add(one);
                pieceMeshes[i] = new CombineInstance { mesh = one, subMeshIndex = 0, transform = Matrix4x4.identity };
            }

            var combined = new Mesh();
            combined.name = root.name + "_" + name;
            combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Keeps one submesh per material in order. Matrices are ignored because the
            // temporaries are already in level space.
            combined.CombineMeshes(pieceMeshes, false, false);
            combined.RecalculateBounds();
            // Passing false keeps the CPU copy, so the combined mesh stays readable.
            combined.UploadMeshData(false);
            // The temporaries are only needed until their data is copied into the combined mesh.
            foreach (var m in temps) UnityEngine.Object.Destroy(m);

            level.AddComponent<MeshFilter>().sharedMesh = combined;
            var renderer = level.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = order.ToArray();
            made.Add(renderer);
        }

        foreach (var r in made)
        {
            // Shadows and both probe kinds are turned off for every renderer made here, merged or
            // separate.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        // Empty when there were no pieces to show.
        return made.ToArray();
    }

    /// <summary>
    /// Returns null, with the report still filled in, when no part resolved or more than half the
    /// parts were missing.
    /// </summary>
    private static GameObject Make(string shortName, Part[] parts, out Report report)
    {
        report = new Report();
        var detail = new List<Piece>();
        var middle = new List<Piece>();
        var far = new List<Piece>();
        var solids = new List<Bounds>();

        foreach (var part in parts)
        {
            // A prefab that isn't found, or one with no usable close renderer, counts as missing
            // and adds nothing.
            var prefab = PrefabManager.Instance.GetPrefab(part.Prefab);
            if (prefab == null) { report.Missing++; continue; }
            Sets(prefab, out var high, out var low);
            if (high.Count == 0) { report.Missing++; continue; }
            report.Parts++;

            var box = Box(prefab, high);
            // Tilt and scale about the prefab origin, measured before the foot is taken.
            var pre = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(part.Pre), part.Size);
            var foot = Foot(box, pre);

            // Tilt and scale the piece, set its foot on the origin, then turn it and
            // move it to its place.
            var place = Matrix4x4.TRS(part.At, Quaternion.Euler(part.Turn), Vector3.one)
                      * Matrix4x4.Translate(-foot) * pre;

            // LOD0 always uses the close renderers. LOD1 uses them for Major parts and the far
            // renderers for trim. LOD2 gets only the far renderers of Major parts.
            Gather(prefab, high, place, part.Tint, detail);
            Gather(prefab, part.Major ? high : low, place, part.Tint, middle);
            if (part.Major) Gather(prefab, low, place, part.Tint, far);

            if (part.Solid)
            {
                // Moved by the full placement, so the collider follows the foot offset and the
                // final position.
                var centre = place.MultiplyPoint3x4(box.center);
                // The collider keeps the axis-aligned extent of the turned and tilted box, not a
                // rotated box.
                var rot = Matrix4x4.Rotate(Quaternion.Euler(part.Turn) * Quaternion.Euler(part.Pre));
                // Each output axis sums the absolute rotation terms times the scaled size.
                // Example: a 2x1x1 box turned 90 degrees about Y gives x = 0*2 + 0*1 + 1*1 = 1, y
                // = 1, z = 1*2 = 2, so 1x1x2.
                var scaled = Vector3.Scale(box.size, part.Size);
                var size = new Vector3(
                    Mathf.Abs(rot.m00) * scaled.x + Mathf.Abs(rot.m01) * scaled.y + Mathf.Abs(rot.m02) * scaled.z,
                    Mathf.Abs(rot.m10) * scaled.x + Mathf.Abs(rot.m11) * scaled.y + Mathf.Abs(rot.m12) * scaled.z,
                    Mathf.Abs(rot.m20) * scaled.x + Mathf.Abs(rot.m21) * scaled.y + Mathf.Abs(rot.m22) * scaled.z);
                solids.Add(new Bounds(centre, size));
            }
        }

        // Example: a 5-part recipe with 3 missing gives 6 > 5 and is rejected. With 2 missing, 4 >
        // 5 is false and the model is built from 3 parts.
        if (report.Parts == 0 || report.Missing * 2 > parts.Length) return null;

        var holder = new GameObject("MP_UW_Model_" + shortName);
        holder.transform.SetParent(_holder.transform, false);

        var topLevel = Level(holder, "LOD0", detail, out report.Lod0);
        var midLevel = Level(holder, "LOD1", middle, out report.Lod1);
        // The far list is empty only when no part is Major.
        var farLevel = Level(holder, "LOD2", far.Count > 0 ? far : middle, out report.Lod2);
        report.Renderers = topLevel.Length + midLevel.Length + farLevel.Length;

        // Levels must go in decreasing height order, as the two constants and 0.01 are.
        var group = holder.AddComponent<LODGroup>();
        group.SetLODs(new[]
        {
            new LOD(Lod1At, topLevel),
            new LOD(Lod2At, midLevel),
            new LOD(0.01f, farLevel),
        });
        group.RecalculateBounds();
        report.Size = new Vector3(group.size, group.size, group.size);

        // The size of the detailed level in the holder's space.
        var combined = new Bounds(Vector3.zero, Vector3.zero);
        // Mesh bounds are moved by each LOD0 renderer's local transform. For the merged renderer
        // that transform is identity, so its mesh bounds are used as they are.
        var any = false;
        foreach (var r in topLevel)
        {
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            var b = filter.sharedMesh.bounds;
            var here = new Bounds(r.transform.localPosition
                + r.transform.localRotation * Vector3.Scale(b.center, r.transform.localScale),
                Vector3.Scale(b.size, r.transform.localScale));
            if (!any) { combined = here; any = true; }
            else combined.Encapsulate(here);
        }
        // Ends as the LOD0 extent, or zero when LOD0 has no renderer with a mesh.
        report.Size = combined.size;

        // One collider per solid piece rather than one box for everything.
        var n = 0;
        foreach (var b in solids)
        {
            // Colliders are children of the holder, and their centres are in holder space, as
            // computed in the part loop.
            var col = new GameObject("COL_" + n++);
            col.transform.SetParent(holder.transform, false);
            var box = col.AddComponent<BoxCollider>();
            box.center = b.center;
            var s = b.size;
            // Each side is at least 0.2, so a thin slab such as a floor scaled to 0.4 high still
            // keeps some thickness.
            box.size = new Vector3(Mathf.Max(0.2f, Mathf.Abs(s.x)), Mathf.Max(0.2f, Mathf.Abs(s.y)), Mathf.Max(0.2f, Mathf.Abs(s.z)));
        }

        return holder;
    }

    /// <summary>
    /// Counts for one recipe: triangles per LOD level, parts found and missing, renderers made, and
    /// the LOD0 size.
    /// </summary>
    internal sealed class Report
    {
        internal int Lod0, Lod1, Lod2, Parts, Missing, Renderers;
        internal Vector3 Size;
    }

    /// <summary>
    /// One submesh of a source mesh, with its painted material and its matrix into model space.
    /// </summary>
    private sealed class Piece
    {
        internal Mesh Mesh;
        internal int Sub;
        internal Material Mat;
        internal Matrix4x4 Where;
    }
}
