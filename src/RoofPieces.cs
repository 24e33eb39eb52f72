using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// New pieces built out of the game's own roof models. <see cref="Flatten"/> lays
/// a sloped roof flat. <see cref="Trim"/> makes a trim for the edges and corners
/// of a flat roof out of one of the game's beams. <see cref="Shrink"/> and
/// <see cref="Steep"/> make half and quarter versions of the game's roofs, cut
/// or squashed from the big ones, at a share of their cost.
/// <see cref="Shingle"/> makes untarred versions of the darkwood roofs.
/// </summary>
internal static class RoofPieces
{
    /// <summary>Whether these pieces take building. A config switch that needs no restart.</summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// Off until the setting is bound, so pieces gated on it stay hidden before config loads.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;

    private const string Tag = "snappoint";

    /// <summary>The height of a flat roof's collider, in metres.</summary>
    private const float Slab = 0.16f;

    /// <summary>How far a trim's block sits below its pivot, in metres.</summary>
    private const float TrimDrop = -0.05f;

    private const float Pressed = 0.5f;

    internal const string PartsBundle = "mp_roofs.bundle";

    private const string Dark = "darkwood_roof";

    private const float Overlap = 0.51f;

    private const float Hang = 0.17f;

    /// <summary>The cut roof models from the bundle, keyed by the name of the object that holds each.</summary>
    private static Dictionary<string, Mesh> _parts;

    /// <summary>
    /// Roofs that were dressed with their own cut models rather than squashed.
    /// </summary>
    private static int _reshaped;

    private static readonly Vector3 EdgeSize = new Vector3(2f, 0.26f, 0.22f);
    private static readonly Vector3 CornerSize = new Vector3(0.26f, 0.28f, 0.26f);

    /// <summary>The colour an untarred roof is drawn; the mesh itself is darkwood's.</summary>
    private static readonly Color Untarred = new Color(1.55f, 1.32f, 1.05f, 1f);

    private static readonly Dictionary<Material, Material> Lightened = new Dictionary<Material, Material>();

    private static readonly string[,] Flat =
    {
        { "MP_FlatRoofStraw", "wood_roof", "roofs_flat_straw", "", "Wood" },
        { "MP_FlatRoofStrawSmall", "wood_roof", "roofs_flat_straw_small", "small", "Wood" },
        { "MP_FlatRoofWood", "darkwood_roof", "roofs_flat_wood", "untarred", "FineWood" },
        { "MP_FlatRoofWoodSmall", "darkwood_roof", "roofs_flat_wood_small", "untarred small", "FineWood" },
        { "MP_FlatRoofDark", "darkwood_roof", "roofs_flat_dark", "", "FineWood" },
        { "MP_FlatRoofDarkSmall", "darkwood_roof", "roofs_flat_dark_small", "small", "FineWood" },
        { "MP_FlatRoofMarble", "blackmarble_tile_floor_2x2", "roofs_flat_marble", "", "BlackMarble" },
        { "MP_FlatRoofMarbleSmall", "blackmarble_tile_floor_2x2", "roofs_flat_marble_small", "small", "BlackMarble" },
        { "MP_FlatRoofStone", "piece_grausten_roof_45", "roofs_flat_stone", "", "Grausten" },
        { "MP_FlatRoofStoneSmall", "piece_grausten_roof_45", "roofs_flat_stone_small", "small", "Grausten" },
    };

    /// <summary>Roof trims. Each trim names a beam in Valheim that already looks right.</summary>
    private static readonly string[,] Trims =
    {
        { "MP_RoofTrimWood", "wood", "roofs_trim_wood", "" },
        { "MP_RoofTrimWoodCorner", "wood", "roofs_trim_wood_corner", "corner" },
        { "MP_RoofTrimDark", "dark", "roofs_trim_dark", "" },
        { "MP_RoofTrimDarkCorner", "dark", "roofs_trim_dark_corner", "corner" },
        { "MP_RoofTrimMarble", "marble", "roofs_trim_marble", "" },
        { "MP_RoofTrimMarbleCorner", "marble", "roofs_trim_marble_corner", "corner" },
        { "MP_RoofTrimStone", "stone", "roofs_trim_stone", "" },
        { "MP_RoofTrimStoneCorner", "stone", "roofs_trim_stone_corner", "corner" },
    };

    /// <summary>Small straw and darkwood roof pieces from the game's 26 and 45 degree roofs.</summary>
    private static readonly string[,] Small =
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
        { "MP_RoofDark26Half", "darkwood_roof", "roofs_dark26_half", "half" },
        { "MP_RoofDark26Quarter", "darkwood_roof", "roofs_dark26_quarter", "quarter" },
        { "MP_RoofDark26TopHalf", "darkwood_roof_top", "roofs_dark26_top_half", "half" },
        { "MP_RoofDark26TopQuarter", "darkwood_roof_top", "roofs_dark26_top_quarter", "quarter" },
        { "MP_RoofDark26OCorner", "darkwood_roof_ocorner", "roofs_dark26_ocorner", "quarter" },
        { "MP_RoofDark26ICorner", "darkwood_roof_icorner", "roofs_dark26_icorner", "quarter" },
        { "MP_RoofDark45Half", "darkwood_roof_45", "roofs_dark45_half", "half" },
        { "MP_RoofDark45Quarter", "darkwood_roof_45", "roofs_dark45_quarter", "quarter" },
        { "MP_RoofDark45TopHalf", "darkwood_roof_top_45", "roofs_dark45_top_half", "half" },
        { "MP_RoofDark45TopQuarter", "darkwood_roof_top_45", "roofs_dark45_top_quarter", "quarter" },
        { "MP_RoofDark45OCorner", "darkwood_roof_ocorner_45", "roofs_dark45_ocorner", "quarter" },
        { "MP_RoofDark45ICorner", "darkwood_roof_icorner_45", "roofs_dark45_icorner", "quarter" },
    };

    /// <summary>
    /// The game's darkwood roofs at 26, 45 and 67 degrees, each plain, top,
    /// icorner and ocorner, built again untarred.
    /// </summary>
    private static readonly string[,] Shingles =
        {
            { "MP_RoofWood26", "darkwood_roof" },
            { "MP_RoofWood45", "darkwood_roof_45" },
            { "MP_RoofWood67", "darkwood_roof_67" },
            { "MP_RoofWood26Top", "darkwood_roof_top" },
            { "MP_RoofWood45Top", "darkwood_roof_top_45" },
            { "MP_RoofWood67Top", "darkwood_roof_top_67" },
            { "MP_RoofWood26ICorner", "darkwood_roof_icorner" },
            { "MP_RoofWood45ICorner", "darkwood_roof_icorner_45" },
            { "MP_RoofWood67ICorner", "darkwood_roof_icorner_67" },
            { "MP_RoofWood26OCorner", "darkwood_roof_ocorner" },
            { "MP_RoofWood45OCorner", "darkwood_roof_ocorner_45" },
            { "MP_RoofWood67OCorner", "darkwood_roof_ocorner_67" },
        };

    /// <summary>Small untarred wood roof pieces from the game's darkwood roofs.</summary>
    private static readonly string[,] SmallWood =
    {
        { "MP_RoofWood26Half", "darkwood_roof", "roofs_wood26_half", "half" },
        { "MP_RoofWood26Quarter", "darkwood_roof", "roofs_wood26_quarter", "quarter" },
        { "MP_RoofWood26TopHalf", "darkwood_roof_top", "roofs_wood26_top_half", "half" },
        { "MP_RoofWood26TopQuarter", "darkwood_roof_top", "roofs_wood26_top_quarter", "quarter" },
        { "MP_RoofWood26OCornerSmall", "darkwood_roof_ocorner", "roofs_wood26_ocorner_small", "quarter" },
        { "MP_RoofWood26ICornerSmall", "darkwood_roof_icorner", "roofs_wood26_icorner_small", "quarter" },
        { "MP_RoofWood45Half", "darkwood_roof_45", "roofs_wood45_half", "half" },
        { "MP_RoofWood45Quarter", "darkwood_roof_45", "roofs_wood45_quarter", "quarter" },
        { "MP_RoofWood45TopHalf", "darkwood_roof_top_45", "roofs_wood45_top_half", "half" },
        { "MP_RoofWood45TopQuarter", "darkwood_roof_top_45", "roofs_wood45_top_quarter", "quarter" },
        { "MP_RoofWood45OCornerSmall", "darkwood_roof_ocorner_45", "roofs_wood45_ocorner_small", "quarter" },
        { "MP_RoofWood45ICornerSmall", "darkwood_roof_icorner_45", "roofs_wood45_icorner_small", "quarter" },
    };

    /// <summary>The 67 degree pieces. A base may name alternatives split by '|', and the first found is used.</summary>
    private static readonly string[,] Steep67 =
        {
            { "MP_RoofStraw67Half", "wood_roof_67", "roofs_straw67_half", "half", "" },
            { "MP_RoofStraw67Short", "wood_roof_67", "roofs_straw67_short", "short", "" },
            { "MP_RoofStraw67Quarter", "wood_roof_67", "roofs_straw67_quarter", "quarter", "" },
            { "MP_RoofStraw67TopHalf", "wood_roof_top_67", "roofs_straw67_top_half", "top_half", "" },
            { "MP_RoofStraw67TopQuarter", "wood_roof_top_67", "roofs_straw67_top_quarter", "top_quarter", "" },
            { "MP_RoofDark67Half", "darkwood_roof_67", "roofs_dark67_half", "half", "" },
            { "MP_RoofDark67Short", "darkwood_roof_67", "roofs_dark67_short", "short", "" },
            { "MP_RoofDark67Quarter", "darkwood_roof_67", "roofs_dark67_quarter", "quarter", "" },
            { "MP_RoofDark67TopHalf", "darkwood_roof_top_67", "roofs_dark67_top_half", "top_half", "" },
            { "MP_RoofDark67TopQuarter", "darkwood_roof_top_67", "roofs_dark67_top_quarter", "top_quarter", "" },
            { "MP_RoofWood67Half", "darkwood_roof_67", "roofs_wood67_half", "half", "untarred" },
            { "MP_RoofWood67Short", "darkwood_roof_67", "roofs_wood67_short", "short", "untarred" },
            { "MP_RoofWood67Quarter", "darkwood_roof_67", "roofs_wood67_quarter", "quarter", "untarred" },
            { "MP_RoofWood67TopHalf", "darkwood_roof_top_67", "roofs_wood67_top_half", "top_half", "untarred" },
            { "MP_RoofWood67TopQuarter", "darkwood_roof_top_67", "roofs_wood67_top_quarter", "top_quarter", "untarred" },
            { "MP_WoodWallRoof67Small", "wood_wall_roof_67_a|wood_wall_roof_67", "roofs_gable67_small", "gable", "" },
            { "MP_WoodWallRoof67SmallDown", "wood_wall_roof_67_upsidedown", "roofs_gable67_small_down", "gable_down", "" },
        };

    /// <summary>
    /// Makes every new roof. Clones only, so nothing the game made is changed.
    /// </summary>
    internal static void Register()
    {
        // Registration runs once. A second call would clone every prefab again under the same
        // names.
        if (_registered) { return; }

        _registered = true;
        int flats = 0;
        int trims = 0;
        int smalls = 0;

        for (int i = 0; i < Flat.GetLength(0); i++)
        {
            // Each piece is made on its own, so one that fails is logged and skipped without
            // stopping the rest.
            try { flats += Flatten(Flat[i, 0], Flat[i, 1], Flat[i, 2], Flat[i, 3], Flat[i, 4]); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {Flat[i, 0]} roof, so it is left out. {e.Message}"); }
        }

        for (int i = 0; i < Trims.GetLength(0); i++)
        {
            // Only the exact text "corner" makes a corner trim. Any other kind is an edge.
            try { trims += Trim(Trims[i, 0], Trims[i, 1], Trims[i, 2], Trims[i, 3] == "corner"); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {Trims[i, 0]} trim, so it is left out. {e.Message}"); }
        }

        for (int i = 0; i < Small.GetLength(0); i++)
        {
            try { smalls += Shrink(Small[i, 0], Small[i, 1], Small[i, 2], Small[i, 3] == "quarter", false); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {Small[i, 0]} roof, so it is left out. {e.Message}"); }
        }

        for (int i = 0; i < SmallWood.GetLength(0); i++)
        {
            try { smalls += Shrink(SmallWood[i, 0], SmallWood[i, 1], SmallWood[i, 2], SmallWood[i, 3] == "quarter", true); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {SmallWood[i, 0]} roof, so it is left out. {e.Message}"); }
        }

        for (int i = 0; i < Steep67.GetLength(0); i++)
        {
            // The fifth column must be exactly "untarred" to lighten the piece and drop its tar.
            try { smalls += Steep(Steep67[i, 0], Steep67[i, 1], Steep67[i, 2], Steep67[i, 3], Steep67[i, 4] == "untarred"); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {Steep67[i, 0]} roof, so it is left out. {e.Message}"); }
        }

        int shingles = 0;
        for (int i = 0; i < Shingles.GetLength(0); i++)
        {
            try { shingles += Shingle(Shingles[i, 0], Shingles[i, 1]); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not make the {Shingles[i, 0]} roof, so it is left out. {e.Message}"); }
        }

        Plugin.Log.LogInfo(
            $"Registered {flats} flat roofs, {trims} roof trims, {smalls} small roof pieces " +
            $"({_reshaped} with their own cut models) and {shingles} wood shingle roofs.");
    }

    private static bool _registered;

    private static int Flatten(string name, string baseName, string key, string kind, string fallbackItem)
    {
        var original = PrefabManager.Instance.GetPrefab(baseName);
        var model = original != null ? original.GetComponent<Piece>() : null;
        if (model == null)
        {
            Plugin.Log.LogWarning($"Could not find '{baseName}', so the {name} roof is left out.");
            return 0;
        }

        bool small = kind.Contains("small");
        bool untarred = kind.Contains("untarred");

        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        if (prefab == null) { return 0; }

        var root = prefab.transform;

        // The snap points give the slope's two ends. The snow look would lie
        // over a flat roof at the old slope, so it goes.
        var wearNTear = prefab.GetComponent<WearNTear>();
        // The snow look is found both through WearNTear and by name, so it is dropped even when
        // only one of the two points at it.
        var snowObject = wearNTear != null && wearNTear.m_snow != null
            ? wearNTear.m_snow.gameObject : null;

        var end0 = Vector3.zero;
        var end1 = Vector3.zero;
        int ends0 = 0;
        int ends1 = 0;
        float thickness = 0f;
        var sloped = new List<Transform>();
        var absorbed = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            string cname = child.name.ToLowerInvariant();

            // Snap point names that contain neither bottom nor top are still dropped with the
            // rest, but they take no part in measuring the slope.
            if (child.CompareTag(Tag))
            {
                if (cname.Contains("bottom")) { end0 += child.localPosition; ends0++; }
                else if (cname.Contains("top")) { end1 += child.localPosition; ends1++; }
                sloped.Add(child);
            }
            else if (snowObject != null && ReferenceEquals(child.gameObject, snowObject)
                     || cname.Contains("snow") || OnlyCollider(child))
            {
                sloped.Add(child);
            }
            else
            {
                absorbed.Add(child);
            }
        }

        // The root's own colliders go; a box's centre height is kept as the offset.
        foreach (var collider in prefab.GetComponents<Collider>())
        {
            // Only the last box collider's centre height is kept. It becomes the offset used when
            // no snap points give the slope.
            if (collider is BoxCollider box) { thickness = box.center.y; }
            UnityEngine.Object.DestroyImmediate(collider);
        }

        // The slope is measured only when both a bottom and a top snap point exist. Otherwise the
        // look is kept untilted at the box offset, with a depth of 2.
        bool trimmed = ends0 > 0 && ends1 > 0;
        var thickenBy = new Vector3(0f, thickness, 0f);

        // Turns the slope so it lies flat, about the middle between its ends.
        var tilt = Quaternion.identity;
        float depth = 2f;

        if (trimmed)
        {
            end0 /= ends0;
            end1 /= ends1;

            var along = end1 - end0;
            // Dropping x means the turn is only about the x axis, so the roof keeps its run along
            // the ridge.
            along.x = 0f;
            // Depth is the slope's length, with a floor of 0.5 so the z scale 2 / depth stays
            // finite. A slope of 2.83 m is pressed by 0.71 into 2 m.
            depth = Mathf.Max(0.5f, along.magnitude);
            // This turns the slope's direction to point straight back along -z, which makes it
            // flat.
            tilt = Quaternion.FromToRotation(along, Vector3.back);

            var ends = (end0 + end1) * 0.5f;
            ends.x = 0f;
            // The midpoint between the ends is turned and then taken away, so the middle of the
            // slope lands on the pivot. A bottom at (0, 0, -1) and a top at (0, 2, 1) centre on
            // (0, 1, 0).
            thickenBy = ends;
        }

        var yScale = small ? 0.5f : 1f;
        // The darkwood look is flattened to half height, and every other base keeps its own
        // height.
        var thick = baseName == Dark ? 0.5f : 1f;

        var holder = new GameObject("flat");
        holder.layer = prefab.layer;
        holder.transform.SetParent(root, false);
        // The x scale stays 1, so a full roof stays 2 m along the ridge.
        holder.transform.localScale = new Vector3(1f, thick, 2f / depth);

        var tiltHolder = new GameObject("tilt");
        tiltHolder.layer = prefab.layer;
        tiltHolder.transform.SetParent(holder.transform, false);
        tiltHolder.transform.localRotation = tilt;
        tiltHolder.transform.localPosition = -(tilt * thickenBy);

        foreach (var child in absorbed)
        {
            child.SetParent(tiltHolder.transform, false);
        }

        // The old snap points, snow and collider parts were placed for the
        // slope; new ones are built below.
        foreach (var leftover in sloped)
        {
            UnityEngine.Object.DestroyImmediate(leftover.gameObject);
        }

        // The snow looks are gone, so WearNTear no longer points at them.
        if (wearNTear != null)
        {
            wearNTear.m_snow = null;
            wearNTear.m_snowWorn = null;
            wearNTear.m_snowBroken = null;
        }

        // A small roof is cut down to its own size. Where that cannot be done,
        // the whole is shrunk and its texture tiled instead.
        if (small)
        {
            var meshes = new List<MeshFilter>(holder.GetComponentsInChildren<MeshFilter>(true));
            meshes.RemoveAll(f => (UnityEngine.Object)f == null || (UnityEngine.Object)f.sharedMesh == null);

            // A small flat roof is clipped to -0.5 to 0.5 on x and z, a 1 m square, in the piece's
            // space.
            if (meshes.Count == 0 || !ClipAll(root, meshes, -yScale, yScale, -yScale, yScale))
            {
                // When squashed instead, x and z shrink by half on top of the pressing, and the
                // texture tiles by half to match.
                holder.transform.localScale = new Vector3(yScale, thick, yScale * 2f / depth);
                Tile(holder, new Vector2(yScale, yScale));
                Plugin.Log.LogInfo($"Roof trim: {name} has a mesh the game keeps locked, so it is shrunk and its texture tiled instead.");
            }
        }

        if (untarred)
        {
            Lighten(prefab);
        }

        var collider2 = new GameObject("collider") { layer = prefab.layer };
        collider2.transform.SetParent(root, false);
        var box2 = collider2.AddComponent<BoxCollider>();
        box2.center = Vector3.zero;
        // The box covers the whole square, 2 m or 1 m, at 0.16 m high and centred on the pivot,
        // whatever collider the original had.
        box2.size = new Vector3(2f * yScale, Slab, 2f * yScale);

        // Corners only, so an edge still meets a wall or a gable end and nothing
        // that is not another roof can be placed flush against its long side.
        foreach (float x in new[] { -yScale, yScale })
        {
            foreach (float z in new[] { -yScale, yScale })
            {
                SnapPoint(prefab, new Vector3(x, 0f, z));
            }
        }

        var piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_allowRotatedOverlap = true;
        }

        // A small flat roof costs a quarter, matching its area of a quarter of the square.
        // Rounding keeps every item at 1 or more.
        var cost = Cost(model, small ? 0.25f : 1f, untarred ? "Tar" : null);
        // Empty only when the original charged nothing except tar, or nothing at all. The fallback
        // is 2, or 1 when small.
        if (cost.Count == 0)
        {
            // With nothing left to charge, the fallback item is the cost.
            cost.Add(new RequirementConfig { Item = fallbackItem, Amount = small ? 1 : 2, Recover = true });
        }

        Plugin.Detail("The " + name + " roof is the game's " + baseName + " laid flat" +
            (trimmed ? ", its " + depth.ToString("0.00") + " m slope pressed into 2 m" : string.Empty) +
            ", " + (2f * yScale).ToString("0") + " m square, with snap points on its four corners.");

        return Finish(prefab, model, key, small ? "roofs_flat_small_desc" : "roofs_flat_desc", cost);
    }


    private static bool OnlyCollider(Transform child)
    {
        return child.GetComponent<Collider>() != null && child.GetComponent<Renderer>() == null
               && child.GetComponentsInChildren<Renderer>(true).Length == 0;
    }

    /// <summary>
    /// How an untarred roof is shown: its materials copied and tinted pale.
    /// </summary>
    private static void Lighten(GameObject prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their own materials.
            if (renderer is ParticleSystemRenderer) { continue; }

            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                // Only materials with a _Color property are tinted. Others stay shared with the
                // game's roof.
                if (original == null || original.shader == null || !original.HasProperty("_Color")) { continue; }

                // The copies are cached by original material, so all the untarred pieces share one
                // tinted copy of each material.
                if (!Lightened.TryGetValue(original, out var copy))
                {
                    copy = new Material(original) { name = original.name + "_MPUntarred" };
                    var colour = copy.GetColor("_Color");
                    // The channels are multiplied, and factors above 1 lighten, so the tint is
                    // relative to the original colour. Alpha is unchanged.
                    copy.SetColor("_Color", new Color(colour.r * Untarred.r, colour.g * Untarred.g,
                                                      colour.b * Untarred.b, colour.a));
                    Lightened[original] = copy;
                }

                materials[i] = copy;
                changed = true;
            }

            // The array is written back only when something changed, so renderers with nothing to
            // tint keep their shared array.
            if (changed) { renderer.sharedMaterials = materials; }
        }
    }

    private static int Trim(string name, string kind, string key, bool corner)
    {
        string looksLike;
        string groundedLike;
        switch (kind)
        {
            case "dark":
                looksLike = "darkwood_beam";
                groundedLike = "darkwood_beam";
                break;
            case "marble":
                // The piece is the marble cube, while its look is taken from
                // the marble floor.
                looksLike = "blackmarble_1x1";
                // The marble look is taken from a separate floor prefab, so both prefabs must
                // exist.
                groundedLike = "blackmarble_tile_floor_2x2";
                break;
            case "stone":
                looksLike = "Piece_grausten_pillarbeam_small";
                groundedLike = "Piece_grausten_pillarbeam_small";
                break;
            default:
                looksLike = "wood_beam";
                groundedLike = "wood_beam";
                break;
        }

        var original = PrefabManager.Instance.GetPrefab(looksLike);
        var model = original != null ? original.GetComponent<Piece>() : null;

        var grounded = PrefabManager.Instance.GetPrefab(groundedLike);
        if (model == null || grounded == null)
        {
            Plugin.Log.LogWarning($"Could not find '{looksLike}', so the {name} trim is left out.");
            return 0;
        }

        // The largest drawn mesh is taken as the beam's main body, measured by the volume of its
        // bounds.
        var beam = Biggest(grounded);
        if (beam == null)
        {
            Plugin.Log.LogWarning($"Could not find a mesh on '{groundedLike}', so the {name} trim is left out.");
            return 0;
        }

        var mesh = beam.sharedMesh;
        var materials = beam.GetComponent<MeshRenderer>().sharedMaterials;

        // The mesh is turned so its longest side runs along x.
        var turn = Quaternion.identity;

        if (kind == "marble")
        {
            // Marble takes the wood beam's cube mesh, where there is one, with
            // the floor's first material.
            var cube = Cube();
            if (cube != null) { mesh = cube; }
            // The marble trim draws with only the floor's first material, whichever mesh it ends
            // up with.
            materials = new[] { materials[0] };
        }
        else
        {
            var bounds = mesh.bounds;
            var size = bounds.size;
            // The mesh is turned so its longest side lies along x, to run the length of the edge
            // trim. A tie between y and z goes to y.
            if (size.y > size.x && size.y >= size.z) { turn = Quaternion.Euler(0f, 0f, 90f); }
            else if (size.z > size.x) { turn = Quaternion.Euler(0f, 90f, 0f); }
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, looksLike);
        if (prefab == null) { return 0; }

        // Clear strips the clone's own look and colliders, so only the fitted block remains.
        Clear(prefab);

        var box = corner ? CornerSize : EdgeSize;
        var centre = new Vector3(0f, TrimDrop, 0f);

        var holder = new GameObject("New");
        holder.layer = prefab.layer;
        holder.transform.SetParent(prefab.transform, false);
        Fit(holder, mesh, materials, turn, centre, box);

        var collider = new GameObject("collider") { layer = prefab.layer };
        collider.transform.SetParent(prefab.transform, false);
        var box2 = collider.AddComponent<BoxCollider>();
        box2.center = centre;
        box2.size = box;

        if (corner)
        {
            // One point lets the roof turn around it, so the corner sits on any.
            SnapPoint(prefab, Vector3.zero);
        }
        else
        {
            // A point at each end and one in the middle.
            SnapPoint(prefab, new Vector3(-1f, 0f, 0f));
            SnapPoint(prefab, new Vector3(1f, 0f, 0f));
            // The middle point lets an edge trim snap onto a 1 m small roof as well as a 2 m one.
            SnapPoint(prefab, Vector3.zero);
        }

        // Every wear state shows the new look; the wet, fragment and snow
        // looks are dropped.
        var wear = prefab.GetComponent<WearNTear>();
        if (wear != null)
        {
            // New, worn and broken all point at the one holder. The look never changes with
            // damage, and the state switch always has a target.
            wear.m_new = holder;
            wear.m_worn = holder;
            wear.m_broken = holder;
            // The wet, fragment and snow looks belonged to the beam's old model, which Clear has
            // destroyed.
            wear.m_wet = null;
            wear.m_fragmentRoots = null;
            wear.m_snow = null;
            wear.m_snowWorn = null;
            wear.m_snowBroken = null;
        }

        var piece = prefab.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_allowRotatedOverlap = true;
        }

        // An edge trim costs half of the beam, a corner a quarter.
        var cost = Cost(model, corner ? 0.25f : 0.5f, null);

        Plugin.Detail("The " + name + " trim is a " + box.x.ToString("0.00") + " by " + box.y.ToString("0.00") + " by " + box.z.ToString("0.00") + " m block of the game's " + groundedLike + " look, for the edges and corners of flat roofs.");

        return Finish(prefab, model, key, corner ? "roofs_trim_corner_desc" : "roofs_trim_desc", cost);
    }

    private static MeshFilter Biggest(GameObject from)
    {
        MeshFilter best = null;
        float bestVolume = 0f;
        var filters = from.GetComponentsInChildren<MeshFilter>(true);
        foreach (var filter in filters)
        {
            if (filter.sharedMesh == null) { continue; }
            // Snow, destruction, broken and worn looks are skipped.
            if (filter.GetComponent<MeshRenderer>() == null) { continue; }
            var nameOnMesh = filter.name.ToLowerInvariant();
            if (nameOnMesh.Contains("snow") || nameOnMesh.Contains("destruction")
                || nameOnMesh.Contains("broken") || nameOnMesh.Contains("worn"))
            {
                continue;
            }
            var materialRenderer = filter.GetComponent<MeshRenderer>();
            var material = materialRenderer != null ? materialRenderer.sharedMaterial : null;
            if (material == null || material.name.ToLowerInvariant().Contains("worn")
                || material.name.ToLowerInvariant().Contains("snow")) { continue; }

            var size = filter.sharedMesh.bounds.size;
            float volume = size.x * size.y * size.z;
            // The comparison is strict, so a mesh with no volume is never picked. With no match,
            // null is returned and the trim is left out.
            if (volume > bestVolume)
            {
                bestVolume = volume;
                best = filter;
            }
        }
        return best;
    }

    private static Mesh Cube()
    {
        var wood = PrefabManager.Instance.GetPrefab("wood_beam");
        if (wood != null)
        {
            foreach (var filter in wood.GetComponentsInChildren<MeshFilter>(true))
            {
                // This matches the first mesh whose name starts with Cube. With none found, the
                // marble trim keeps the floor's mesh.
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("Cube"))
                {
                    return filter.sharedMesh;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Fits a mesh to a box by its corners, so it always stays inside regardless of
    /// how it is turned.
    /// </summary>
    private static void Fit(GameObject parent, Mesh mesh, Material[] materials, Quaternion turn, Vector3 centre, Vector3 box)
    {
        var bounds = mesh.bounds;
        var lo = Vector3.positiveInfinity;
        var hi = Vector3.negativeInfinity;
        // The three bits of the index choose minus or plus extents per axis, giving all eight
        // corners of the bounds.
        for (int corner = 0; corner < 8; corner++)
        {
            var corner3 = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
            // The corners are turned before measuring, so the fitted size is the turned box, not
            // the raw bounds.
            var turned = turn * corner3;
            lo = Vector3.Min(lo, turned);
            hi = Vector3.Max(hi, turned);
        }

        var size = hi - lo;
        // Each axis is scaled to fill the box, with a floor of 0.001 against flat meshes. A 4 by
        // 0.2 by 0.2 mesh fitted to 2 by 0.26 by 0.22 scales by 0.5, 1.3 and 1.1.
        var fit = new Vector3(box.x / Mathf.Max(0.001f, size.x), box.y / Mathf.Max(0.001f, size.y), box.z / Mathf.Max(0.001f, size.z));
        var middle = (lo + hi) * 0.5f;

        var shape = new GameObject("fit");
        shape.layer = parent.layer;
        shape.transform.SetParent(parent.transform, false);
        shape.transform.localScale = fit;
        // The middle of the turned mesh is scaled and taken away, so the mesh sits centred on the
        // box centre.
        shape.transform.localPosition = centre - Vector3.Scale(fit, middle);

        var part = new GameObject("trim") { layer = parent.layer };
        part.transform.SetParent(shape.transform, false);
        part.transform.localRotation = turn;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }


    /// <summary>
    /// Drops a clone's model and collider, so it can be rebuilt from another
    /// piece's parts. Its own scripts, which make it buildable, are kept.
    /// </summary>
    private static void Clear(GameObject prefab)
    {
        foreach (var lod in prefab.GetComponents<LODGroup>()) { UnityEngine.Object.DestroyImmediate(lod); }
        foreach (var collider in prefab.GetComponents<Collider>()) { UnityEngine.Object.DestroyImmediate(collider); }
        foreach (var renderer in prefab.GetComponents<MeshRenderer>()) { UnityEngine.Object.DestroyImmediate(renderer); }
        foreach (var filter in prefab.GetComponents<MeshFilter>()) { UnityEngine.Object.DestroyImmediate(filter); }
        var root = prefab.transform;
        // Children are destroyed from the last one down, so the indices still to come don't shift.
        for (int i = root.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
        }
    }


    /// <summary>
    /// Clones the game's darkwood roof with the same snap points, so it builds
    /// and joins to the rest, and lightens it. The requirements and category
    /// come from that original, without its tar.
    /// </summary>
    private static int Shingle(string name, string baseName)
    {
        var original = PrefabManager.Instance.GetPrefab(baseName);
        var model = original != null ? original.GetComponent<Piece>() : null;
        if (model == null)
        {
            Plugin.Log.LogWarning($"Could not find '{baseName}', so the {name} roof is left out.");
            return 0;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        if (prefab == null) { return 0; }

        Lighten(prefab);

        // Tar is left out of the cost, since these roofs are untarred. Everything else is kept at
        // full amount.
        var cost = Cost(model, 1f, "Tar");
        // Name and description come from the name: "MP_RoofWood45ICorner" gives
        // "roofs_wood45icorner". The name must start with MP_RoofWood.
        string descKey = "roofs_wood" + name.Substring("MP_RoofWood".Length).ToLowerInvariant();
        return Finish(prefab, model, descKey, "roofs_wood_desc", cost);
    }

    /// <summary>
    /// Small roof pieces, made from the game's gabled roof pieces rather than
    /// by hand. Half is one metre along the ridge; quarter is half size every
    /// way. The snap points move in with the mesh, so they still join each
    /// other and the roof around them.
    /// </summary>
    private static int Shrink(string name, string baseName, string key, bool quarter, bool untarred)
    {
        var original = PrefabManager.Instance.GetPrefab(baseName);
        var model = original != null ? original.GetComponent<Piece>() : null;
        if (model == null)
        {
            Plugin.Log.LogWarning($"Could not find '{baseName}', so the {name} roof is left out.");
            return 0;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
        if (prefab == null) { return 0; }

        // A half keeps full height and depth and halves x, so it is 1 m along the ridge. A quarter
        // halves every axis, so the 2 m roof becomes 1 by 1 m.
        var scale = quarter ? new Vector3(0.5f, 0.5f, 0.5f) : new Vector3(0.5f, 1f, 1f);
        var root = prefab.transform;
        var parts = new List<Transform>();
        var looks = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (child.CompareTag(Tag)) { parts.Add(child); }
            else { looks.Add(child); }
        }

        // A cut model from the bundle where there is one, a trimmed mesh
        // otherwise, and the whole squashed where neither works.
        bool reshaped = Reshape(prefab, baseName, quarter, scale, looks);

        // Corner pieces are never trimmed, because their outline isn't a box along the ridge. They
        // go straight to squashing when no cut model fits. The trim is tried only when Reshape has
        // failed.
        if (!reshaped && !(!baseName.Contains("corner") && Trim(root, looks, scale)))
        {
            var holder = new GameObject("small");
            holder.layer = prefab.layer;
            holder.transform.SetParent(root, false);
            holder.transform.localScale = scale;

            foreach (var child in looks) { child.SetParent(holder.transform, false); }

            // The texture is tiled to make up for the squashing.
            if (baseName.Contains("corner")) { Tile(holder, new Vector2(scale.x, scale.z)); }
            else { Tile(holder, quarter ? new Vector2(0.5f, 0.5f) : new Vector2(0.5f, 1f)); }
        }

        // The snap points and the piece's own box colliders move in with the rest.
        foreach (var part in parts)
        {
            // Snap points are scaled about the pivot. A point at (1, 0, -1) on a half roof moves
            // to (0.5, 0, -1), so the smaller piece still meets full-size roofs edge to edge.
            part.localPosition = Vector3.Scale(part.localPosition, scale);
        }

        foreach (var collider in prefab.GetComponents<BoxCollider>())
        {
            collider.center = Vector3.Scale(collider.center, scale);
            collider.size = Vector3.Scale(collider.size, scale);
        }

        if (untarred) { Lighten(prefab); }

        var cost = Cost(model, quarter ? 0.25f : 0.5f, untarred ? "Tar" : null);

        Plugin.Detail("The " + name + " roof is the game's " + baseName +
            (reshaped ? " cut to size from its own model" : string.Empty) + " at " +
            (quarter ? "half size every way, 1 by 1 m" : "half width, 1 m along the ridge") + ", with its snap points moved in to match.");

        bool topCut = baseName.Contains("_top");
        string desc = baseName.Contains("corner") ? "roofs_small_corner_desc"
                      : topCut ? (quarter ? "roofs_top_quarter_desc" : "roofs_top_half_desc")
                      : (quarter ? "roofs_quarter_desc" : "roofs_half_desc");
        return Finish(prefab, model, key, desc, cost);
    }

    /// <summary>
    /// How a steep piece is cut: the scale used when it is squashed instead,
    /// the box its looks are clipped to, the shift of the cut looks, its share
    /// of the full piece's cost, and its description.
    /// </summary>
    private sealed class Cut
    {
        public Vector3 Scale;
        public Vector3 Low;
        public Vector3 High;
        public Vector3 Shift;
        public float Share;
        public string Desc;
        public string Said;
    }

    private static Cut CutFor(string kind)
    {
        // An infinite bound leaves that side of the box uncut.
        float far = float.PositiveInfinity;

        switch (kind)
        {
            case "half":      return new Cut
            {
                Scale = new Vector3(0.5f, 1f, 1f),
                Low = new Vector3(-Overlap, -far, -far), High = new Vector3(Overlap, far, far),
                Shift = Vector3.zero, Share = 0.5f,
                Desc = "roofs_half_desc", Said = "half width, 1 m along the ridge"
            };
            case "short":     return new Cut
            {
                Scale = new Vector3(1f, 0.5f, 0.5f),
                Low = new Vector3(-far, -far, -Hang), High = new Vector3(far, far, far),
                Shift = new Vector3(0f, 0.5f, -0.5f), Share = 0.5f,
                Desc = "roofs_short_desc", Said = "its lower half, 2 m wide and 2 m tall"
            };
            case "quarter":   return new Cut
            {
                Scale = new Vector3(0.5f, 0.5f, 0.5f),
                Low = new Vector3(-Overlap, -far, -Hang), High = new Vector3(Overlap, far, far),
                Shift = new Vector3(0f, 0.5f, -0.5f), Share = 0.25f,
                Desc = "roofs_quarter_desc", Said = "its lower half at half width, 1 m wide and 2 m tall"
            };
            case "top_half":  return new Cut
            {
                Scale = new Vector3(0.5f, 1f, 1f),
                Low = new Vector3(-Overlap, -far, -far), High = new Vector3(Overlap, far, far),
                Shift = Vector3.zero, Share = 0.5f,
                Desc = "roofs_top_half_desc", Said = "half length, 1 m along the ridge"
            };
            case "top_quarter": return new Cut
            {
                Scale = new Vector3(0.5f, 0.5f, 0.5f),
                Low = new Vector3(-Overlap, -far, -0.65f), High = new Vector3(Overlap, far, 0.65f),
                Shift = new Vector3(0f, -1f, 0f), Share = 0.25f,
                Desc = "roofs_top_quarter_desc",
                Said = "its top half at half length, to cap the short and quarter roofs"
            };
            case "gable":     return new Cut
            {
                Scale = new Vector3(0.5f, 0.5f, 1f),
                Low = new Vector3(-far, 1.83f, -far), High = new Vector3(far, far, far),
                Shift = new Vector3(-0.5f, -2f, 0f), Share = 0.25f,
                Desc = "roofs_gable_small_desc", Said = "its top half, 1 m wide and 2 m tall"
            };
            case "gable_down": return new Cut
            {
                Scale = new Vector3(0.5f, 0.5f, 1f),
                Low = new Vector3(-far, -far, -far), High = new Vector3(far, -1.83f, far),
                Shift = new Vector3(-0.5f, 2f, 0f), Share = 0.25f,
                Desc = "roofs_gable_small_down_desc", Said = "its bottom half, 1 m wide and 2 m tall"
            };
        }
        return null;
    }

    /// <summary>
    /// A part that has colliders and no looks.
    /// </summary>
    private static bool Solid(Transform child)
    {
        return child.GetComponentsInChildren<Collider>(true).Length > 0
               && child.GetComponentsInChildren<Renderer>(true).Length == 0;
    }

    private static int Steep(string name, string bases, string key, string kind, bool untarred)
    {
        var cut = CutFor(kind);
        string partsFrom = null;
        Piece model = null;
        // Bases are tried in order, and the first one that is a registered piece is used for both
        // the clone and the cost. For the small gable, wood_wall_roof_67_a wins over
        // wood_wall_roof_67 when both exist.
        foreach (string candidate in bases.Split('|'))
        {
            var original = PrefabManager.Instance.GetPrefab(candidate);
            var piece = original != null ? original.GetComponent<Piece>() : null;
            if (piece == null) { continue; }
            partsFrom = candidate;
            model = piece;
            break;
        }

        // A kind that CutFor doesn't know gives null, and the piece is left out with the same
        // warning as a missing base.
        if (cut == null || model == null)
        {
            Plugin.Log.LogWarning($"Could not find '{bases.Replace("|", "' or '")}', so the {name} roof is left out.");
            return 0;
        }

        var prefab = PrefabManager.Instance.CreateClonedPrefab(name, partsFrom);
        if (prefab == null) { return 0; }
        var root = prefab.transform;

        var parts = new List<Transform>();
        var solid = new List<Transform>();
        var looks = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            // Children are sorted into snap points, parts that are colliders only, and looks.
            // Colliders only are resized below, not clipped or squashed.
            if (child.CompareTag(Tag)) { parts.Add(child); }
            else if (Solid(child)) { solid.Add(child); }
            else { looks.Add(child); }
        }

        // The looks are cut where their meshes can be read, and squashed otherwise.
        bool cutTrim = CutLooks(root, looks, cut);

        var holder = new GameObject(cutTrim ? "steep" : "small");
        holder.layer = prefab.layer;
        holder.transform.SetParent(root, false);

        // A cut look keeps its size and is only moved by Shift, to bring the kept part back under
        // the scaled snap points. A squashed look is scaled instead, so it never gets both.
        if (cutTrim)
        {
            holder.transform.localPosition = cut.Shift;
        }
        else
        {
            holder.transform.localScale = cut.Scale;
        }

        foreach (var child in looks) { child.SetParent(holder.transform, false); }

        // The snap points and the piece's own box colliders shrink with the rest.
        foreach (var part in parts)
        {
            // Snap points use Scale even when the looks were cut, so both paths end with the same
            // outline for snapping.
            part.localPosition = Vector3.Scale(part.localPosition, cut.Scale);
        }

        foreach (var collider in prefab.GetComponents<BoxCollider>())
        {
            collider.center = Vector3.Scale(collider.center, cut.Scale);
            collider.size = Vector3.Scale(collider.size, cut.Scale);
        }

        // The colliders of the parts with no looks are moved and sized in the
        // piece's own space, so they shrink along the piece's axes whichever
        // way they are turned.
        var toLocal = root.worldToLocalMatrix;
        foreach (var piece in solid)
        {
            foreach (var collider in piece.GetComponentsInChildren<BoxCollider>(true))
            {
                // The same trick as in Trim: the collider is scaled in the piece's space, then
                // carried back into its own frame.
                var toWorld = toLocal * collider.transform.localToWorldMatrix;
                var centre = toWorld.MultiplyPoint3x4(collider.center);
                collider.center = toWorld.inverse.MultiplyPoint3x4(Vector3.Scale(centre, cut.Scale));

                var size = collider.size;
                for (int axis = 0; axis < 3; axis++)
                {
                    var direction = toWorld.MultiplyVector(new Vector3(axis == 0 ? 1f : 0f,
                        axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f)).normalized;
                    size[axis] *= Vector3.Scale(direction, cut.Scale).magnitude;
                }
                collider.size = size;
            }
        }

        // The lod groups' bounds were measured at the old size.
        foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            // Without this, the lod groups would keep the bounds measured at full size. Those
            // bounds decide at what distance the piece is hidden.
            lod.RecalculateBounds();
        }

        if (untarred) { Lighten(prefab); }

        if (cutTrim) { _reshaped++; }

        var cost = Cost(model, cut.Share, untarred ? "Tar" : null);

        Plugin.Detail("The " + name + " roof is the game's " + partsFrom +
            (cutTrim ? " cut down to " : " shrunk to ") + cut.Said +
            ", with its snap points moved in to match.");

        return Finish(prefab, model, key, cut.Desc, cost);
    }

    /// <summary>
    /// Clips a piece's looks to a cut's box. Every mesh must open, or nothing
    /// is changed and the caller squashes the piece instead; the new meshes
    /// are only put in when at least one part kept something.
    /// </summary>
    private static bool CutLooks(Transform root, List<Transform> looks, Cut cut)
    {
        var filters = new List<MeshFilter>();
        foreach (var look in looks)
        {
            filters.AddRange(look.GetComponentsInChildren<MeshFilter>(true));
        }
        filters.RemoveAll(f => (UnityEngine.Object)f == null || (UnityEngine.Object)f.sharedMesh == null);
        if (filters.Count == 0) { return false; }

        var pairs = new List<KeyValuePair<MeshFilter, Mesh>>();
        foreach (var filter in filters)
        {
            // Opening is all or nothing. The first mesh that can't be opened stops the cut before
            // any clipping, and the piece is squashed instead.
            var mesh = RoofTrim.Open(filter.sharedMesh);
            if (mesh == null)
            {
                Plugin.Log.LogInfo($"Roof trim: {root.name} has a mesh the game keeps locked ({filter.sharedMesh.name}), so it is shrunk instead.");
                return false;
            }

            pairs.Add(new KeyValuePair<MeshFilter, Mesh>(filter, mesh));
        }

        var toLocal = root.worldToLocalMatrix;

        // A part that keeps nothing is given an empty mesh.
        int gone = 0;
        var results = new List<KeyValuePair<MeshFilter, Mesh>>();
        foreach (var pair in pairs)
        {
            var toPart = toLocal * pair.Key.transform.localToWorldMatrix;
            // The box is given in the piece's own space. Infinite bounds on an axis, as in CutFor,
            // leave that axis uncut.
            var cutMesh = RoofTrim.Clip(pair.Value, toPart, cut.Low, cut.High);

            if (cutMesh == null)
            {
                cutMesh = RoofTrim.Empty(pair.Key.sharedMesh);
            }
            else
            {
                gone++;
            }

            results.Add(new KeyValuePair<MeshFilter, Mesh>(pair.Key, cutMesh));
        }

        // No part has replaced its mesh until this point, so returning false here leaves the looks
        // as they were for the squash path.
        if (gone == 0) { return false; }

        foreach (var result in results)
        {
            result.Key.sharedMesh = result.Value;

            // A mesh collider takes the cut shape as well.
            var collider = result.Key.GetComponent<MeshCollider>();
            // The mesh collider gets the same cut shape, so the solid part matches what is drawn.
            if (collider != null) { collider.sharedMesh = result.Value; }
        }

        return true;
    }

    /// <summary>
    /// The tiled copies of materials, keyed by the material they replaced and
    /// the tiling factor, so that the same roof finds its copy rather than
    /// making another.
    /// </summary>
    private static readonly Dictionary<string, Material> Tiled = new Dictionary<string, Material>();

    /// <summary>
    /// The cut roof models in the bundle, keyed by the name of the object each
    /// mesh sits on.
    /// </summary>
    private static Dictionary<string, Mesh> Parts()
    {
        // The bundle is read only once. An empty dictionary is cached as well, so a missing bundle
        // is warned about only once and every later call falls back straight away.
        if (_parts != null) { return _parts; }

        _parts = new Dictionary<string, Mesh>(StringComparer.Ordinal);

        // A bundle that is absent or has no MP_RoofParts prefab leaves the dictionary empty rather
        // than throwing.
        var dress = Bundles.Present(PartsBundle)
            ? Bundles.Prefab(PartsBundle, "MP_RoofParts") : null;
        if (dress != null)
        {
            foreach (var filter in dress.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh != null)
                {
                    // Keyed by the object's name, not the mesh's name. If two objects share a
                    // name, the later one wins.
                    _parts[filter.gameObject.name] = filter.sharedMesh;
                }
            }
        }

        if (_parts.Count == 0)
        {
            Plugin.Log.LogWarning("The small darkwood roof models in mp_roofs.bundle could not be read, so those roofs are shrunk instead.");
        }

        return _parts;
    }

    /// <summary>The name a cut model is given, from the darkwood piece it was taken from.</summary>
    internal static string PartName(string baseName, bool quarter)
    {
        // The caller has already checked that baseName starts with darkwood_roof. A name that
        // doesn't would cut the wrong characters. For "darkwood_roof" the rest is empty, which
        // gives tier 26 and no part: "MPRoof_26_half".
        string rest = baseName.Substring(Dark.Length);
        // Any name without 45 counts as the 26 degree tier. Reshape turns away the 67 degree roofs
        // first.
        string tier = rest.Contains("45") ? "45" : "26";
        string part = rest.Contains("top") ? "top" : rest.Contains("ocorner") ? "ocorner"
                    : rest.Contains("icorner") ? "icorner" : string.Empty;
        return "MPRoof_" + tier + part + "_" + (quarter ? "quarter" : "half");
    }

    /// <summary>
    /// Dresses a small darkwood roof with a cut model from the bundle, where
    /// every one of its New, Worn and Broken meshes has one. The 67 degree
    /// pieces and all others are left to the caller.
    /// </summary>
    private static bool Reshape(GameObject prefab, string baseName, bool quarter, Vector3 scale,
                                List<Transform> rest)
    {
        // Only the 26 and 45 degree darkwood roofs have cut models in the bundle. Straw roofs and
        // 67 degree roofs go straight to trimming or squashing.
        if (!baseName.StartsWith(Dark, StringComparison.Ordinal) || baseName.Contains("67"))
        {
            return false;
        }

        var parts = Parts();
        if (parts.Count == 0) { return false; }

        string part = PartName(baseName, quarter);
        var roof = new List<Transform>();
        var tilt = new List<Transform>();
        foreach (var child in rest)
        {
            // New, Worn and Broken are the children that hold the wear-state looks. Every other
            // child is squashed with scale rather than swapped.
            if (child.name == "New" || child.name == "Worn" || child.name == "Broken")
            {
                roof.Add(child);
            }
            else
            {
                tilt.Add(child);
            }
        }
        // With no wear-state children there is nothing to dress, so the caller's trim or squash
        // path runs instead.
        if (roof.Count == 0) { return false; }

        var meshes = new List<KeyValuePair<MeshFilter, Mesh>>();
        foreach (var holder in roof)
        {
            foreach (var filter in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only filters named "default" (lod 0) or "lod1" have cut models. Any other name
                // makes the piece fall back to squashing.
                string lod = filter.name == "lod1" ? "1" : filter.name == "default" ? "0" : null;
                // The key is the part name, then "new" or "broken", then the lod digit. For
                // darkwood_roof_top_45 as a quarter, the default mesh under Broken looks for
                // "MPRoof_45top_quarter_broken0". Worn also uses the "new" models. If any one
                // filter has no match, the whole piece falls back, and no mesh has been swapped
                // yet.
                if (lod == null || !parts.TryGetValue(part + "_" +
                        (holder.name == "Broken" ? "broken" : "new") + lod, out var cut))
                {
                    Plugin.Log.LogInfo($"Roof models: {prefab.name} has a part ({holder.name}/{filter.name}) with no cut model, so it is shrunk instead.");
                    return false;
                }

                meshes.Add(new KeyValuePair<MeshFilter, Mesh>(filter, cut));
            }
        }

        // Meshes are swapped only after every filter has found its cut model, so a piece is never
        // left half dressed.
        foreach (var pair in meshes)
        {
            pair.Key.sharedMesh = pair.Value;
        }

        // The lod group is what hides a roof at a distance, and its bounds were
        // the whole piece.
        foreach (var holder in roof)
        {
            foreach (var lod in holder.GetComponentsInChildren<LODGroup>(true))
            {
                lod.RecalculateBounds();
            }
        }

        // The other children have no cut model, so they are squashed instead.
        var gable = new GameObject("small");
        gable.layer = prefab.layer;
        gable.transform.SetParent(prefab.transform, false);
        gable.transform.localScale = scale;

        foreach (var child in tilt) { child.SetParent(gable.transform, false); }

        // Counted here so the log line in Register can report how many pieces used their own cut
        // models.
        _reshaped++;
        return true;
    }

    /// <summary>
    /// Gives a holder's renderers copies of their materials with the texture
    /// tiling scaled by the factor.
    /// </summary>
    private static void Tile(GameObject holder, Vector2 factor)
    {
        foreach (var renderer in holder.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) { continue; }

            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var original = materials[i];
                if (original == null || !original.HasProperty("_MainTex")) { continue; }

                // The key is the instance id with both factors, so the same material tiled by 0.5
                // and by 1 gets separate copies.
                string key = original.GetInstanceID() + "|" + factor.x + "|" + factor.y;
                if (!Tiled.TryGetValue(key, out var copy))
                {
                    copy = new Material(original) { name = original.name + "_MPTiled" };
                    // The new tiling is the original's tiling times the factor, so a material that
                    // already tiles keeps its ratio.
                    copy.mainTextureScale = Vector2.Scale(original.mainTextureScale, factor);
                    Tiled[key] = copy;
                }

                materials[i] = copy;
                changed = true;
            }

            if (changed) { renderer.sharedMaterials = materials; }
        }
    }

    /// <summary>
    /// Cuts a piece's looks down to its scaled outline in the piece's own
    /// space. Where a mesh cannot be read or the cut keeps nothing, the caller
    /// falls back to shrinking it whole.
    /// </summary>
    private static bool Trim(Transform root, List<Transform> rest, Vector3 scale)
    {
        var filters = new List<MeshFilter>();
        foreach (var child in rest)
        {
            filters.AddRange(child.GetComponentsInChildren<MeshFilter>(true));
        }
        // Meshes on the root itself are trimmed too, not only meshes on children.
        filters.AddRange(root.GetComponents<MeshFilter>());

        if (filters.Count == 0)
        {
            Plugin.Log.LogInfo($"Roof trim: {root.name} has no mesh to trim, so it is shrunk instead.");
            return false;
        }

        var toLocal = root.worldToLocalMatrix;
        var bounds = new Bounds();
        bool set = false;

        // The null check uses Unity's object equality, so filters and meshes that have been
        // destroyed are dropped as well as real nulls.
        filters.RemoveAll(f => (UnityEngine.Object)f == null || (UnityEngine.Object)f.sharedMesh == null);
        if (filters.Count == 0) { return false; }

        foreach (var filter in filters)
        {
            var mesh = filter.sharedMesh;
            // Mesh data can only be read from a readable mesh. A single locked mesh sends the
            // whole piece to squashing, before anything has been changed.
            if ((UnityEngine.Object)mesh == null || !mesh.isReadable)
            {
                Plugin.Log.LogInfo($"Roof trim: {root.name} has a mesh the game keeps locked ({(mesh != null ? mesh.name : "none")}), so it is shrunk instead.");
                return false;
            }

            var toPart = toLocal * filter.transform.localToWorldMatrix;
            foreach (var vertex in mesh.vertices)
            {
                // Vertices are taken into the piece's own space, so the outline is measured the
                // same way whichever way a part is turned or nested.
                var inUsSpace = toPart.MultiplyPoint3x4(vertex);
                if (!set) { bounds = new Bounds(inUsSpace, Vector3.zero); set = true; }
                else { bounds.Encapsulate(inUsSpace); }
            }
        }
        // Readable meshes with no vertices leave the bounds unset, and there is no outline to cut
        // to.
        if (!set) { return false; }

        // The clip box is the mesh's own outline scaled about the pivot. Bounds running -1 to 1 in
        // x with scale 0.5 keep -0.5 to 0.5. Height isn't clipped, so y is left out.
        float x0 = bounds.min.x * scale.x;
        float x1 = bounds.max.x * scale.x;
        float z0 = bounds.min.z * scale.z;
        float z1 = bounds.max.z * scale.z;

        if (!ClipAll(root, filters, x0, x1, z0, z1))
        {
            Plugin.Log.LogInfo($"Roof trim: {root.name} came out empty when trimmed, so it is shrunk instead.");
            return false;
        }

        // The box colliders are moved and sized into the smaller space the same way.
        foreach (var piece in rest)
        {
            foreach (var collider in piece.GetComponentsInChildren<BoxCollider>(true))
            {
                // The collider's frame is carried into the piece's space, scaled there, and
                // carried back. This way the collider shrinks along the piece's axes, not its own.
                var toWorld = toLocal * collider.transform.localToWorldMatrix;
                var centre = toWorld.MultiplyPoint3x4(collider.center);
                collider.center = toWorld.inverse.MultiplyPoint3x4(Vector3.Scale(centre, scale));

                var size = collider.size;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Each local axis is scaled by the length of its direction after scaling. A
                    // box axis lying along the piece's x with scale 0.5 halves. An axis at 45
                    // degrees between x and z, with scale (0.5, 1, 1), shrinks to about 0.79.
                    var direction = toWorld.MultiplyVector(new Vector3(axis == 0 ? 1f : 0f,
                        axis == 1 ? 1f : 0f, axis == 2 ? 1f : 0f)).normalized;
                    size[axis] *= Vector3.Scale(direction, scale).magnitude;
                }
                collider.size = size;
            }
        }

        foreach (var piece in rest)
        {
            // Children that hold a mesh were clipped in place. Only children without a mesh are
            // moved, so clipped looks aren't shifted twice.
            if (piece.GetComponentInChildren<MeshFilter>(true) != null) { continue; }

            // Parts with no mesh are moved in to the same place within the smaller piece.
            var at = piece.localPosition;
            piece.localPosition = new Vector3(at.x * scale.x, at.y * scale.y, at.z * scale.z);
        }

        return true;
    }

    /// <summary>
    /// Clips every mesh to a box in the piece's space and applies all of them
    /// or none: nothing changes when a mesh cannot be read or every part comes
    /// out empty.
    /// </summary>
    private static bool ClipAll(Transform root, List<MeshFilter> filters, float x0, float x1,
                                float z0, float z1)
    {
        var toLocal = root.worldToLocalMatrix;
        foreach (var filter in filters)
        {
            // Every mesh is checked before any clipping starts, so a locked mesh leaves the piece
            // untouched.
            if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) { return false; }
        }

        var results = new List<KeyValuePair<MeshFilter, Mesh>>();
        int gone = 0;
        foreach (var filter in filters)
        {
            var part = filter.transform;
            var toPart = toLocal * part.localToWorldMatrix;

            var cut = RoofTrim.Clip(filter.sharedMesh, toPart, x0, x1, z0, z1);

            // A part wholly outside the box is given an empty mesh.
            if (cut == null)
            {
                cut = RoofTrim.Empty(filter.sharedMesh);
                gone++;
            }

            results.Add(new KeyValuePair<MeshFilter, Mesh>(filter, cut));
        }

        // If every part came out empty, nothing is applied and false is returned, so a small roof
        // never ends up invisible.
        if (gone == results.Count) { return false; }

        foreach (var result in results)
        {
            result.Key.sharedMesh = result.Value;

            // A mesh collider takes the cut shape as well.
            var collider = result.Key.GetComponent<MeshCollider>();
            if (collider != null) { collider.sharedMesh = result.Value; }
        }

        // Parts lost to the clip are reported only when at least one part survived, because the
        // all-empty case returned earlier.
        if (gone > 0)
        {
            Plugin.Detail(
                $"Roof trim: {root.name} left out {gone} part" +
                (gone == 1 ? string.Empty : "s") + " that sat wholly outside the smaller piece.");
        }

        return true;
    }

    private static List<RequirementConfig> Cost(Piece model, float times, string without)
    {
        var cost = new List<RequirementConfig>();
        foreach (var requirement in model.m_resources)
        {
            // Null entries, missing items and amounts of zero or less are skipped rather than
            // charged.
            if (requirement?.m_resItem == null || requirement.m_amount <= 0) { continue; }
            string item = requirement.m_resItem.name;
            if (without != null && item == without) { continue; }

            // The amount rounds with Mathf.RoundToInt, which rounds halves to the even number, and
            // is never below 1. Ten at a quarter is 2.5, so 2; three at a half is 1.5, so 2; one
            // at a quarter is 1.
            cost.Add(new RequirementConfig
            {
                Item = item,
                Amount = Mathf.Max(1, Mathf.RoundToInt(requirement.m_amount * times)),
                Recover = requirement.m_recover
            });
        }
        return cost;
    }

    private static int Finish(GameObject prefab, Piece model, string key, string descKey, List<RequirementConfig> cost)
    {
        var config = new PieceConfig
        {
            Name = Loc.Token(key),
            Description = Loc.Token(descKey),
            PieceTable = PieceTables.Hammer,
            Requirements = cost.ToArray()
        };

        if (model.m_craftingStation != null)
        {
            // The station is named by its prefab name, so the new piece needs the same station as
            // the original.
            config.CraftingStation = Utils.GetPrefabName(model.m_craftingStation.gameObject);
        }

        // The icon is rendered from the piece itself.
        var icon = Draw(prefab);
        if (icon != null) { config.Icon = icon; }

        var custom = new CustomPiece(prefab, false, config);

        // Filed under the same category as the original.
        if (custom.Piece != null)
        {
            // The category is copied after the CustomPiece is built, so the piece files beside the
            // roof it came from.
            custom.Piece.m_category = model.m_category;
        }

        // The pieces show only while the switch is on.
        Features.TrackGated(custom, () => On);

        // A piece the manager refuses counts as 0 in Register's totals.
        if (!PieceManager.Instance.AddPiece(custom)) { return 0; }

        if (custom.Piece != null)
        {
            // The initial state follows the switch at registration time.
            custom.Piece.m_enabled = On;
        }

        return 1;
    }

    /// <summary>
    /// What the game's own icon rendering gives back for a piece, or none
    /// when the game runs headless.
    /// </summary>
    private static Sprite Draw(GameObject prefab)
    {
        // With no graphics there is nothing to render. The piece is added without an icon.
        if (GUIManager.IsHeadless()) { return null; }

        try
        {
            return MissingIcons.Settle(RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
            {
                Rotation = RenderManager.IsometricRotation,
                Width = 64,
                Height = 64
            }));
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug($"Could not draw an icon for {prefab.name}: {e.Message}");
            return null;
        }
    }

    /// <summary>A point for one side of a roof to snap on, matching the ones the game's own roofs have.</summary>
    private static void SnapPoint(GameObject prefab, Vector3 at)
    {
        var point = new GameObject("_snappoint") { tag = Tag, layer = prefab.layer };
        point.transform.SetParent(prefab.transform, false);
        point.transform.localPosition = at;
        // Snap points are kept as inactive children tagged snappoint, like the game's own roofs.
        point.SetActive(false);
    }
}
