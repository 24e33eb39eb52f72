using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

using MpUi = CysaRa.Ui;

namespace CysaRa.Content;

/// <summary>
/// Ground shaping with the hoe and the cultivator. This covers three things:
/// - a Reset ground piece on the hoe;
/// - an optional square mode for both tools' operations, with the marker's
///   outline drawn as a square;
/// - a height nudge for the stroke.
///
/// The square mode sets the flag on the operation (TerrainOp.Settings.m_square).
/// It does this for the hoe's and the cultivator's own operations while the
/// option is on. Each operation's shipped flag is kept, so turning the option
/// off puts the tools back as the game gives them.
/// </summary>
internal static class GroundTools
{
    // The piece we register of our own: a copy of the hoe's mud road operation
    // that neither levels nor raises, only smooths.
    internal const string ResetPiece = "MP_ResetGround";
    // Stored as the reset operation's smooth power, marking it as a reset.
    internal const float ResetMarker = -777f;

    // What the reset piece is cloned from.
    private const string BaseTool = "mud_road_v2";

    // The height the stroke is nudged by, in metres. Positive raises.
    internal static float Offset;

    /// <summary>
    /// Register Reset ground on the hoe. If the vanilla piece is ever missing, the
    /// operation is left out rather than failing the mod's start.
    /// </summary>
    internal static void Register()
    {
        // Returns null when the base piece is missing; the check below then leaves the piece out.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(ResetPiece, BaseTool);
        TerrainOp op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
        if (op == null || op.m_settings == null)
        {
            Plugin.Log.LogWarning("Could not copy the hoe's mud_road_v2, so Reset ground is left out.");
            return;
        }

        TerrainOp.Settings s = op.m_settings;
        s.m_level = false;
        s.m_raise = false;
        s.m_paintCleared = false;
        s.m_smooth = true;
        s.m_smoothRadius = 2f;
        // This value marks the operation as a reset; the smoothing radius and power that follow
        // are what it carries.
        s.m_smoothPower = ResetMarker;
        s.m_levelOffset = 0f;
        // Drops whatever the cloned road operation spawned when placed.
        op.m_spawnOnPlaced = null;

        CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
        {
            Name = Loc.Token("feata_reset_ground"),
            Description = Loc.Token("feata_reset_ground_desc"),
            PieceTable = Jotunn.Configs.PieceTables.Hoe,
            Requirements = Array.Empty<RequirementConfig>()
        });
        Features.TrackResetGround(piece);

        if (PieceManager.Instance.AddPiece(piece))
        {
            Plugin.Log.LogInfo("Registered Reset ground on the hoe; it shows up there while the setting is on.");
        }
    }

    /* --------------------------------------------------------------- catalogue */

    /// <summary>
    /// Add Reset ground to the catalogue's terrain operations if it is not there
    /// yet, then have the catalogue rebuild its lookups.
    /// </summary>
    internal static void AddToObjectDB(ObjectDB db)
    {
        // UpdateRegisters is reached by reflection and may be null. Without it the catalogue would
        // hold the operation but not rebuild its lookups, so nothing is added.
        if (db == null || UpdateRegisters == null || db.m_terrainOps == null || PrefabManager.Instance == null)
        {
            return;
        }
        GameObject prefab = PrefabManager.Instance.GetPrefab(ResetPiece);
        TerrainOp op = prefab != null ? prefab.GetComponent<TerrainOp>() : null;
        // Skips the add when the operation is already listed, so running this more than once
        // leaves no duplicates.
        if (op == null || db.m_terrainOps.Contains(op))
        {
            return;
        }
        db.m_terrainOps.Add(op);
        UpdateRegisters(db);
    }

    /* ------------------------------------------------------------------ squares */

    // The names of the hoe's and the cultivator's own operations.
    private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// SquareBaseline is never read or written in the shown code.
    /// </summary>
    private static readonly Dictionary<TerrainOp.Settings, bool> SquareBaseline = new Dictionary<TerrainOp.Settings, bool>();

    private static readonly string[] Tools = { "Hoe", "Cultivator" };
    private static readonly Action<ObjectDB> UpdateRegisters = SafeAccess.Call<Action<ObjectDB>>(typeof(ObjectDB), "UpdateRegisters");

    // Each operation keeps the flag it was shipped with, so that turning the
    // setting off puts the tools back exactly as they were rather than making
    // every ground operation square.
    private static readonly Dictionary<string, bool> VanillaSquare = new Dictionary<string, bool>();

    private static bool _saidSquare;

    /// <summary>
    /// Set the hoe's and the cultivator's square mode from the setting. The first
    /// flag seen for each operation is kept as its baseline, so this can run again
    /// later without losing it. The change is logged only when the setting flips.
    /// </summary>
    internal static void ApplySquare()
    {
        if (ObjectDB.instance == null)
        {
            return;
        }
        bool on = Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
        int touched = 0;
        foreach (string tool in Tools)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(tool);
            PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null || table.m_pieces == null)
            {
                continue;
            }
            foreach (GameObject pieceObject in table.m_pieces)
            {
                TerrainOp op = pieceObject != null ? pieceObject.GetComponent<TerrainOp>() : null;
                if (op == null || op.m_settings == null)
                {
                    continue;
                }
                // Records which names are the tools' own, so BeforeOperation leaves operations
                // from elsewhere alone. The set is only filled while ObjectDB exists and this
                // runs.
                ToolNames.Add(pieceObject.name);
                // Only the first flag seen is kept as the baseline. Later runs would otherwise
                // record the flag this method set and lose the shipped one.
                if (!VanillaSquare.TryGetValue(pieceObject.name, out bool baseline))
                {
                    baseline = op.m_settings.m_square;
                    VanillaSquare[pieceObject.name] = baseline;
                }
                // The option can only add the square flag. An operation shipped square stays
                // square when the option is off.
                op.m_settings.m_square = on || baseline;
                touched++;
            }
        }
        // Logs only when the setting differs from what was last reported, so repeated calls stay
        // quiet.
        if (touched > 0 && _saidSquare != on)
        {
            _saidSquare = on;
            int vanillaRound = 0;
            // Counts the operations that were shipped round, from the kept baselines rather than
            // from the flags now set.
            foreach (KeyValuePair<string, bool> entry in VanillaSquare)
            {
                if (!entry.Value)
                {
                    vanillaRound++;
                }
            }
            Plugin.Log.LogInfo(on
                ? "Hoe and cultivator tools work in squares (" + touched + " tools)."
                : "Hoe and cultivator tools are back to the shape the game gives them (" + touched + " tools, " + vanillaRound + " of them round).");
        }
    }

    /* ------------------------------------------------------------ the marker */

    /// <summary>
    /// The arc segments that a CircleProjector lays around a radius marker.
    /// </summary>
    private static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> Segments =
        SafeAccess.FieldRef<CircleProjector, List<GameObject>>("m_segments");

    /// <summary>
    /// Turn the marker's ring of arc segments into a square of straight runs, while
    /// square ground tools is on and the operation is square.
    /// </summary>
    internal static void SquareTheMarker(CircleProjector projector)
    {
        if (projector == null || Segments == null || Plugin.SquareGroundTools == null || !Plugin.SquareGroundTools.Value)
        {
            return;
        }
        TerrainOp op = projector.GetComponentInParent<TerrainOp>();
        if (op == null || op.m_settings == null || !op.m_settings.m_square || projector.m_radius <= 0f)
        {
            return;
        }
        List<GameObject> segments = Segments(projector);
        if (segments == null)
        {
            return;
        }
        // Uses no more segments than both the projector's count and the list hold, so the index
        // never runs past the list.
        int count = Mathf.Min(projector.m_nrOfSegments, segments.Count);
        // Fewer than four segments cannot mark all four sides, so the ring is left as it is.
        if (count < 4)
        {
            return;
        }

        float half = projector.m_radius;
        Vector3 centre = projector.transform.position;
        // The square's side is twice the radius, so its border is 8 * radius. With radius 3 and 32
        // segments, that is 24 metres and a step of 0.75 between segments.
        float perimeter = half * 8f;
        float step = perimeter / count;

        for (int i = 0; i < count; i++)
        {
            GameObject segment = segments[i];
            if (segment == null)
            {
                continue;
            }
            Vector3 point = OnTheSquare(centre, half, i * step, out Vector3 along);
            // Casts down from 500 above the segment over 1000 metres, so ground up to 500 above or
            // below the centre is found. On a miss the segment keeps the centre's height.
            if (Physics.Raycast(point + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, projector.m_mask.value))
            {
                point.y = hit.point.y;
            }
            segment.transform.position = point;
            segment.transform.rotation = Quaternion.LookRotation(along, Vector3.up);
        }
    }

    /// <summary>
    /// The point on the square's border at a given distance round it, walking the
    /// four sides, and the direction the border runs at that point. The y is left at
    /// the centre; SquareTheMarker settles each segment on the ground with a ray.
    /// </summary>
    private static Vector3 OnTheSquare(Vector3 centre, float half, float run, out Vector3 along)
    {
        float side = half * 2f;
        // Wraps the run into one lap of the border, 8 * half long; Floor keeps it in range for
        // negative runs too. With half 2 the lap is 16, so a run of 18 lands at 2 on the first
        // side.
        float at = run - Mathf.Floor(run / (side * 4f)) * (side * 4f);
        if (at < side)
        {
            along = Vector3.right;
            return new Vector3(centre.x - half + at, centre.y, centre.z - half);
        }
        at -= side;
        if (at < side)
        {
            along = Vector3.forward;
            return new Vector3(centre.x + half, centre.y, centre.z - half + at);
        }
        at -= side;
        if (at < side)
        {
            along = Vector3.left;
            return new Vector3(centre.x + half - at, centre.y, centre.z + half);
        }
        at -= side;
        along = Vector3.back;
        return new Vector3(centre.x - half, centre.y, centre.z + half - at);
    }

    /// <summary>
    /// Whether an operation with the given square flag comes out square: only while
    /// square ground tools is on.
    /// </summary>
    internal static bool Squared(bool square)
    {
        return square && Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
    }

    /* ------------------------------------------------------------- square hoe */

    /// <summary>
    /// The distance a stroke is judged by. For round strokes this is a straight line.
    /// For square strokes it is the larger of the two gaps, which is the size of a
    /// square that reaches from one stroke to the other.
    /// </summary>
    internal static float StrokeDistance(Vector2 a, Vector2 b)
    {
        if (!SquareStroke)
        {
            return Vector2.Distance(a, b);
        }
        // Chebyshev distance: for a gap of (3, 1) this gives 3, where the straight line gives
        // about 3.16.
        return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y));
    }

    // Whether the stroke being read will be squared.
    internal static bool SquareStroke;

    // The selected piece as last seen, and whether it is a terrain operation, so
    // the check only runs again when the selection changes.
    private static Piece _opPiece;
    private static bool _opIsTerrain;

    /// <summary>
    /// Let the size and height helpers tick, then nudge the stroke up or down by hand.
    /// The two keys only work while a terrain operation other than Reset ground is
    /// being placed.
    /// </summary>
    internal static void Tick()
    {
        HoeSize.Tick();
        HoeHeight.Tick();

        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !player.InPlaceMode() || MpUi.Busy())
        {
            return;
        }
        Piece selected = player.GetSelectedPiece();
        // Checks for a TerrainOp only when the selection changes, not on every tick.
        if (selected != _opPiece)
        {
            _opPiece = selected;
            _opIsTerrain = selected != null && selected.GetComponent<TerrainOp>() != null;
        }
        // Reset ground has nothing to nudge, so its keys are ignored.
        if (selected == null || !_opIsTerrain || selected.name == ResetPiece)
        {
            return;
        }
        ConfigEntry<KeyboardShortcut> raise = Plugin.GroundHigherKey;
        ConfigEntry<KeyboardShortcut> lower = Plugin.GroundLowerKey;
        int direction = 0;
        // When both keys are down in one tick, raise wins.
        if (raise != null && Shortcuts.Down(raise.Value))
        {
            direction = 1;
        }
        else if (lower != null && Shortcuts.Down(lower.Value))
        {
            direction = -1;
        }
        if (direction == 0)
        {
            return;
        }

        Nudge(player, direction);
    }

    /// <summary>
    /// Whether the player is placing a terrain operation other than Reset ground.
    /// </summary>
    internal static bool HoeOpSelected(Player player)
    {
        Piece piece = player != null ? player.GetSelectedPiece() : null;
        return piece != null && piece.name != ResetPiece && piece.GetComponent<TerrainOp>() != null;
    }

    /// <summary>
    /// Step the stroke up or down by one notch, within four metres either way.
    /// The result is rounded to the centimetre, so the message shows the value you
    /// asked for.
    /// </summary>
    internal static void Nudge(Player player, int direction)
    {
        // The step is kept between 1 cm and 2 m, and is 0.25 when the setting is absent.
        float step = Plugin.GroundHeightStep != null ? Mathf.Clamp(Plugin.GroundHeightStep.Value, 0.01f, 2f) : 0.25f;
        // Rounds after each step, so repeated steps of 0.1 add up to exact hundredths without
        // drift. The result is held within ±4 m.
        Offset = Mathf.Clamp(Mathf.Round((Offset + direction * step) * 100f) / 100f, -4f, 4f);

        // Approximately is used because a rounded sum can sit a tiny bit off zero.
        string text = Mathf.Approximately(Offset, 0f)
            ? Loc.T("feata_hoe_offset_zero")
            : Loc.T(Offset > 0f ? "feata_hoe_offset_higher" : "feata_hoe_offset_lower", Mathf.Abs(Offset).ToString("0.##"));
        player.Message(MessageHud.MessageType.TopLeft, text);
    }

    /// <summary>
    /// Runs before one of the hoe's or the cultivator's own operations lands:
    /// - a square operation is turned back upright;
    /// - every operation is raised or lowered by the nudged offset.
    /// Reset ground and operations from elsewhere are left alone.
    /// </summary>
    internal static void BeforeOperation(TerrainOp op)
    {
        if (op == null || Player.m_localPlayer == null)
        {
            return;
        }
        string name = Utils.GetPrefabName(op.gameObject.name);
        // Reset ground and unknown operations are filtered out by the prefab name, with any clone
        // suffix stripped.
        if (name == ResetPiece || !ToolNames.Contains(name))
        {
            return;
        }

        GameObject marker = op.gameObject;
        // A square is laid out on the world axes, so a turned square marker is set back upright
        // before it lands.
        if (op.m_settings != null && op.m_settings.m_square && !Mathf.Approximately(marker.transform.eulerAngles.y, 0f))
        {
            marker.transform.rotation = Quaternion.identity;
        }
        if (!Mathf.Approximately(Offset, 0f))
        {
            // The nudge moves the marker itself, so the operation lands that far higher or lower.
            marker.transform.position += Vector3.up * Offset;
        }
    }

    // TerrainComp's private heightmap, width and modification arrays.
    private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Map =
        SafeAccess.FieldRef<TerrainComp, Heightmap>("m_hmap");
    private static readonly AccessTools.FieldRef<TerrainComp, int> Width =
        SafeAccess.FieldRef<TerrainComp, int>("m_width");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedHeight =
        SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedHeight");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
        SafeAccess.FieldRef<TerrainComp, float[]>("m_levelDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
        SafeAccess.FieldRef<TerrainComp, float[]>("m_smoothDelta");
    private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModifiedPaint =
        SafeAccess.FieldRef<TerrainComp, bool[]>("m_modifiedPaint");

    /// <summary>
    /// Clear the height deltas and the paint flags of the vertices under a stroke
    /// at this position. The cleared area is a circle, or a square for a square
    /// stroke.
    /// </summary>
    internal static void Reset(TerrainComp comp, Vector3 position, float radius, bool square)
    {
        Heightmap map = Map != null ? Map(comp) : null;
        bool[] heights = ModifiedHeight != null ? ModifiedHeight(comp) : null;
        float[] level = LevelDelta != null ? LevelDelta(comp) : null;
        float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
        bool[] paint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
        // If any private field cannot be read, nothing is cleared at all, rather than clearing
        // only part of the area.
        if (map == null || heights == null || level == null || smooth == null || paint == null || Width == null)
        {
            return;
        }
        // The arrays hold (width + 1) squared vertices, laid out row by row with this pitch.
        int pitch = Width(comp) + 1;
        // The radius is turned from metres into vertices. A 3 m radius at a scale of 1 reaches 3
        // vertices, and span rounds that up so the loop covers it.
        float reach = radius / map.m_scale;
        int span = Mathf.CeilToInt(reach);

        // Heights and paint are indexed on separate grids, so each gets its own centre from its
        // own lookup.
        map.WorldToVertex(position, out int x, out int y);
        Clear(x, y, span, reach, square, pitch, index =>
        {
            // The length checks guard against indexes past the end, which the pitch bound alone
            // does not rule out.
            if (index < heights.Length) { heights[index] = false; level[index] = 0f; smooth[index] = 0f; }
        });

        map.WorldToVertexMask(position, out int maskX, out int maskY);
        Clear(maskX, maskY, span, reach, square, pitch, index =>
        {
            if (index < paint.Length) { paint[index] = false; }
        });
    }

    // One loop for both, so a square stroke clears the same footprint in the
    // deltas and the paint.
    private static void Clear(int x, int y, int span, float reach, bool square, int pitch, Action<int> clear)
    {
        Vector2 centre = new Vector2(x, y);
        for (int dy = y - span; dy <= y + span; dy++)
        {
            for (int dx = x - span; dx <= x + span; dx++)
            {
                // Vertices off the grid are skipped, so a stroke near the edge clears only the
                // part that lies on it.
                if (dx < 0 || dy < 0 || dx >= pitch || dy >= pitch)
                {
                    continue;
                }
                // A square stroke clears the whole box of 2 * span + 1 vertices a side. A round
                // one keeps only the vertices within reach.
                if (!square && Vector2.Distance(centre, new Vector2(dx, dy)) > reach)
                {
                    continue;
                }
                clear(dy * pitch + dx);
            }
        }
    }
}
