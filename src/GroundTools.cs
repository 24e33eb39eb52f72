using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class GroundTools
    {
        internal const string ResetPiece = "MP_ResetGround";

        // SmoothPower is what the hoe applies when you hold Shift - smooth it to minus 777
        // and the terrain returns what you changed
        internal const float ResetMarker = -777f;
        private const string BaseTool = "mud_road_v2";

        // how much the next Pelnovik strip is raised (+) or dropped (-) over the hoe's own height
        internal static float Offset;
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

        // the hoe's and the cultivator's terrain pieces, by prefab name
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.Ordinal);

        private static readonly Dictionary<TerrainOp.Settings, bool> SquareBaseline =
            new Dictionary<TerrainOp.Settings, bool>();
        private static readonly string[] Tools =
        {
            "Hoe",
            "Cultivator"
        };

        // the point where the game really puts a clone's prefab name into the ObjectDB list -
        // CreateClonedPrefab alone doesn't, which is why the piece sat on the hoe without it
        private static readonly Action<ObjectDB> UpdateRegisters = SafeAccess.Call<Action<ObjectDB>>(
            typeof(ObjectDB), "UpdateRegisters");

        // what each hoe shape drives like before Pelnovik changed it, so that turning the twist
        // off again puts it back the way the game has it
        private static readonly Dictionary<string, bool> VanillaSquare =
            new Dictionary<string, bool>();
        private static bool _saidSquare;

        internal static bool SquareStroke;

        // makes Squared answer square whatever the setting says
        internal static bool ForcedSquare;
        // the piece you hold, and whether it is a terrain op, looked up again only when it changes
        private static Piece _opPiece;
        private static bool _opIsTerrain;

        private static readonly AccessTools.FieldRef<CircleProjector, List<GameObject>> Segments =
            SafeAccess.FieldRef<CircleProjector, List<GameObject>>("m_segments");
        internal static void Register()
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ResetPiece, BaseTool);
            TerrainOp tool = clone != null ? clone.GetComponent<TerrainOp>() : null;
            // without a copy, or without settings on it, there is no reset piece at all.
            if (tool == null || tool.m_settings == null)
            {
                Plugin.Log.LogWarning("Could not copy the hoe's mud_road_v2, so Reset ground is left out.");
                return;
            }

            TerrainOp.Settings s = tool.m_settings;
            // only smoothing is left on, so the reset neither levels, raises nor paints.
            s.m_level = false;
            s.m_raise = false;
            s.m_paintCleared = false;
            s.m_smooth = true;
            s.m_smoothRadius = 2f;
            s.m_smoothPower = ResetMarker;
            s.m_levelOffset = 0f;

            // no road piece behind it - undo should put the ground back and nothing else
            tool.m_spawnOnPlaced = null;

            // under the hoe, next to the other ground tools
            var piece = new CustomPiece(clone, false, new PieceConfig
            {
                Name = Loc.Token("pelnovik_reset_ground"),
                Description = Loc.Token("pelnovik_reset_ground_desc"),
                PieceTable = PieceTables.Hoe,
                Requirements = new RequirementConfig[0]
            });
            // tracked before it is added, so it is tracked even if the add fails.
            Features.TrackResetGround(piece);
            if (PieceManager.Instance.AddPiece(piece))
                Plugin.Log.LogInfo("Registered Reset ground on the hoe; it shows up there while the setting is on.");
        }
        internal static void AddToObjectDB(ObjectDB db)
        {
            if (db == null || UpdateRegisters == null || db.m_terrainOps == null
                || PrefabManager.Instance == null)
                return;
            GameObject clone = PrefabManager.Instance.GetPrefab(ResetPiece);
            TerrainOp op = clone != null ? clone.GetComponent<TerrainOp>() : null;
            // calls can repeat, and Contains keeps the op from going in twice.
            if (op == null || db.m_terrainOps.Contains(op))
                return;
            db.m_terrainOps.Add(op);
            // the list has to be re-registered after the add, or the clone's name isn't known to
            // ObjectDB.
            UpdateRegisters(db);
        }


        internal static void ApplySquare()
        {
            if (ObjectDB.instance == null)
                return;
            bool square = Plugin.SquareGroundTools != null && Plugin.SquareGroundTools.Value;
            int n = 0;
            foreach (string toolName in Tools)
            {
                GameObject tool = ObjectDB.instance.GetItemPrefab(toolName);
                PieceTable pieces = tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (pieces == null || pieces.m_pieces == null)
                    continue;
                foreach (GameObject piece in pieces.m_pieces)
                {
                    TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                    if (op == null || op.m_settings == null)
                        continue;
                    ToolNames.Add(piece.name);
                    // the shape is recorded only the first time a piece is seen, so a later call
                    // never takes the value this method already forced.
                    if (!VanillaSquare.TryGetValue(piece.name, out bool vanilla))
                    {
                        vanilla = op.m_settings.m_square;
                        VanillaSquare[piece.name] = vanilla;
                    }

                    // off gives back the recorded shape, and pieces that were square to begin with
                    // stay square.
                    op.m_settings.m_square = square || vanilla;
                    n++;
                }
            }

            // logs only on a change, and only once some tool was found to change.
            if (n > 0 && _saidSquare != square)
            {
                _saidSquare = square;
                int rounds = 0;
                foreach (var rule in VanillaSquare)
                    if (!rule.Value)
                        rounds++;
                Plugin.Log.LogInfo(square
                    ? "Hoe and cultivator tools work in squares (" + n + " tools)."
                    : "Hoe and cultivator tools are back to the shape the game gives them (" + n + " tools, "
                      + rounds + " of them round)."
                );
            }
        }


        // CircleProjector only knows circles, and a tool's dished circle is never level - this
        // puts every one of its segments on the sides of the same square, at each
        // one's own terrain, so what lies under the marker is what the hoe will actually touch
        internal static void SquareTheMarker(CircleProjector projector)
        {
            // && binds before ||, so this returns only when the setting is off and HoeSize is off
            // as well.
            if (projector == null || Segments == null
                || (Plugin.SquareGroundTools == null || !Plugin.SquareGroundTools.Value) && !HoeSize.On())
                return;
            TerrainOp op = projector.GetComponentInParent<TerrainOp>();
            if (op == null || op.m_settings == null || projector.m_radius <= 0f
                || !HoeSize.MarkerSquare(op))
                return;
            List<GameObject> segments = Segments(projector);
            if (segments == null)
                return;
            // the smaller of the two counts, so neither the segment count nor the list runs past
            // the other.
            int n = Mathf.Min(projector.m_nrOfSegments, segments.Count);
            // with fewer than four segments one step is longer than a side, so some sides would
            // get none.
            if (n < 4)
                return;

            float half = projector.m_radius;
            Vector3 centre = projector.transform.position;
            // the square's perimeter is 8 × half, shared evenly - half 2 with 16 segments puts one
            // every 1 m, four to a side.
            float step = half * 8f / n;
            for (int i = 0; i < n; i++)
            {
                GameObject segment = segments[i];
                if (segment == null)
                    continue;
                Vector3 at = OnTheSquare(centre, half, i * step, out Vector3 along);
                // casts from 500 m above down through 500 m below; on a miss the segment keeps the
                // centre's height.
                if (Physics.Raycast(at + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f,
                    projector.m_mask.value))
                    at.y = hit.point.y;
                segment.transform.position = at;
                // each segment faces along its own side, so the dashes follow the square's edges.
                segment.transform.rotation = Quaternion.LookRotation(along, Vector3.up);
            }
        }

        // the point `run` meters round the square's edge, and the direction of the side
        // it lies on - the four sides in order
        private static Vector3 OnTheSquare(Vector3 centre, float half, float run, out Vector3 along)
        {
            float side = half * 2f;
            // wraps run into one lap of the perimeter, negatives included - with half 1 the side
            // is 2 and the lap 8, so run 9 lands at 1 and run -1 at 7, both on a side.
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

        internal static bool Squared(bool square)
        {
            // only narrows - a tool that isn't square never comes out square.
            return square && (ForcedSquare || Plugin.SquareGroundTools != null
                                           && Plugin.SquareGroundTools.Value);
        }

        // how far two points are on a pass - straight across on a round pass, the longer of
        // the two steps on a square one, which is the square's own edge distance
        internal static float StrokeDistance(Vector2 from, Vector2 to)
        {
            // (0,0) to (3,4) is 5 on a round pass and 4 on a square one.
            if (!SquareStroke)
                return Vector2.Distance(from, to);
            return Mathf.Max(Mathf.Abs(from.x - to.x), Mathf.Abs(from.y - to.y));
        }
        internal static void Tick()
        {
            HoeSize.Tick();
            HoeHeight.Tick();
            HoeCraft.Tick();
            HoeUndo.Tick();
            HoeGrid.Tick();

            // nothing to do unless a living player is placing with no menu open
            Player player = Player.m_localPlayer;
            // the key checks below need a living player in place mode with no menu open.
            if (player == null || player.IsDead() || !player.InPlaceMode() || Ui.Busy())
                return;
            Piece selected = player.GetSelectedPiece();
            // the TerrainOp lookup runs again only when a different piece is picked.
            if (selected != _opPiece)
            {
                _opPiece = selected;
                _opIsTerrain = selected != null && selected.GetComponent<TerrainOp>() != null;
            }
            // terrain ops only, and the reset piece keeps its height
            if (selected == null || !_opIsTerrain || selected.name == ResetPiece)
                return;

            // if both keys are down the same frame, higher wins.
            int direction = 0;
            if (Plugin.GroundHigherKey != null && Shortcuts.Down(Plugin.GroundHigherKey.Value))
                direction = 1;
            else if (Plugin.GroundLowerKey != null && Shortcuts.Down(Plugin.GroundLowerKey.Value))
                direction = -1;
            if (direction == 0)
                return;

            Nudge(player, direction);
        }

        // whether the piece in hand is a terrain op other than the reset piece
        internal static bool HoeOpSelected(Player player)
        {
            Piece selected = player != null ? player.GetSelectedPiece() : null;
            return selected != null && selected.name != ResetPiece
                                    && selected.GetComponent<TerrainOp>() != null;
        }

        // nudge the next hoe strip by a little, with a message so you can see where it's
        // sitting - the hoe itself only ever drew as high as the cursor
        internal static void Nudge(Player player, int direction)
        {
            // step stays between 0.01 and 2 m, and is 0.25 when the setting doesn't exist.
            float step = Plugin.GroundHeightStep != null
                ? Mathf.Clamp(Plugin.GroundHeightStep.Value, 0.01f, 2f) : 0.25f;
            // rounding to hundredths stops float drift piling up - three steps of 0.1 give 0.3,
            // not 0.30000001; the limit is ±4, so 3.9 + 0.25 stops at 4.
            Offset = Mathf.Clamp(Mathf.Round((Offset + direction * step) * 100f) / 100f,
                -4f, 4f);
            // Approximately, so stepping back to nothing shows the zero message.
            string text = Mathf.Approximately(Offset, 0f)
                ? Loc.T("pelnovik_hoe_offset_zero")
                : Loc.T(Offset > 0f ? "pelnovik_hoe_offset_higher" : "pelnovik_hoe_offset_lower",
                    Mathf.Abs(Offset).ToString("0.##"));
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        // runs before a hoe or cultivator strip is made - joins it to the one before and
        // lifts it by Offset. A drive already under way keeps its own height (its origin is
        // pinned to where it began)
        internal static void BeforeOperation(TerrainOp op)
        {
            if (op == null || Player.m_localPlayer == null)
                return;
            // the prefab's own name - placed GameObjects come out suffixed
            string prefab = Utils.GetPrefabName(op.gameObject.name);
            // ToolNames is filled by ApplySquare, so until that has run no strip is touched here.
            if (prefab == ResetPiece || !ToolNames.Contains(prefab))
                return;

            // square means square - an orientation the tool was given earlier has to go,
            // or the shape keeps the angle of the strip that made it
            if (op.m_settings != null && op.m_settings.m_square
                && !Mathf.Approximately(op.transform.eulerAngles.y, 0f))
                op.transform.rotation = Quaternion.identity;

            // following the stroke comes first
            if (HoeCraft.Steer(op))
                return;

            // then lift it by the offset
            if (!Mathf.Approximately(Offset, 0f))
                op.transform.position += Vector3.up * Offset;
        }

        // the game's own reset (Terrain.Reset) clears only what one stroke touched, inside the
        // ops' span, which is why the no-height area stops where the stroke did - this puts
        // everything like a freshly loaded world, with the same circle the ops use (half a
        // step beyond the inclusive span test) so it matches what they'd have cleared
        internal static void Reset(TerrainComp comp, Vector3 position, float radius, bool square)
        {
            Heightmap hmap = Map != null ? Map(comp) : null;
            bool[] heights = ModifiedHeight != null ? ModifiedHeight(comp) : null;
            float[] level = LevelDelta != null ? LevelDelta(comp) : null;
            float[] smooth = SmoothDelta != null ? SmoothDelta(comp) : null;
            bool[] paint = ModifiedPaint != null ? ModifiedPaint(comp) : null;
            if (hmap == null || heights == null || level == null || smooth == null
                || paint == null || Width == null)
                return;

            // a row holds one more vertex than it has cells, and the index is row × pitch +
            // column.
            int pitch = Width(comp) + 1;
            // radius in vertices - radius 2.5 at scale 1 is reach 2.5, span 3, so the loop covers
            // 7 × 7 and the circle test trims it.
            float reach = radius / hmap.m_scale;
            int span = Mathf.CeilToInt(reach);

            hmap.WorldToVertex(position, out int ox, out int oy);
            Clear(ox, oy, span, reach, square, pitch, index =>
            {
                // a vertex past the arrays' end is skipped rather than thrown on.
                if (index >= heights.Length)
                    return;
                heights[index] = false;
                level[index] = 0f;
                smooth[index] = 0f;
            });

            // paint has its own vertex mapping, so its centre is worked out apart from the height
            // one.
            hmap.WorldToVertexMask(position, out int mx, out int my);
            Clear(mx, my, span, reach, square, pitch, index =>
            {
                if (index < paint.Length)
                    paint[index] = false;
            });
        }

        // clears every vertex within span of (x, y) on a pitch-wide grid - the whole square,
        // or only those within reach when it isn't square
        private static void Clear(int x, int y, int span, float reach, bool square, int pitch,
            Action<int> clear)
        {
            Vector2 centre = new Vector2(x, y);
            for (int by = y - span; by <= y + span; by++)
            {
                for (int bx = x - span; bx <= x + span; bx++)
                {
                    // a column outside 0..pitch-1 would wrap onto the next row, so it is dropped
                    // instead.
                    if (bx < 0 || by < 0 || bx >= pitch || by >= pitch)
                        continue;
                    // strictly greater, so a vertex exactly at reach is still cleared.
                    if (!square && Vector2.Distance(centre, new Vector2(bx, by)) > reach)
                        continue;
                    clear(by * pitch + bx);
                }
            }
        }
    }
}
