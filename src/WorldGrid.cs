using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Shortcuts = CysaRa.Shortcuts;

namespace CysaRa.Content
{
    /// <summary>
    /// Draws a square grid around the building ghost, and lets the ghost be set down on a grid
    /// point rather than where the ray lands, so pieces line up however terrain or walls are in the
    /// way.
    ///
    /// The grid normally lines up on world zero, which is what "World" does. "Nearest piece" lines it
    /// up on the closest piece, so a run of fence already started keeps being picked up.
    ///
    /// Snapping to an existing piece still wins while it is in range.
    /// </summary>
    internal static class WorldGrid
    {
        private static GameObject _root;
        private static Material _material;
        private static bool _on;

        /// <summary>
        /// Four grid steps either side of the centre, so nine lines each way and nine points along
        /// every line.
        /// </summary>
        private const int Reach = 4;
        private const int Points = Reach * 2 + 1;

        /// <summary>
        /// Needs both the toggle and the config entry, so switching the option off in config hides
        /// the grid even while toggled on.
        /// </summary>
        internal static bool On => _on && Plugin.WorldGridEnabled != null && Plugin.WorldGridEnabled.Value;

        internal static PlayerOption<string> GridMode;

        // The piece the nearest-piece mode lines up on is looked for again this often rather than every
        // frame, and kept while the ghost stays within two metres of where it was looked for.
        private static Vector2 _anchor = Vector2.zero;
        /// <summary>
        /// Below zero means there is no cached anchor, and the next call searches again.
        /// </summary>
        private static float _anchorAt = -1f;
        private static Vector3 _anchorFrom;
        private const float AnchorReach = 16f;
        private const float AnchorEvery = 0.2f;
        /// <summary>
        /// Compared against a squared distance, so four here is the two metres the comment above
        /// gives.
        /// </summary>
        private const float AnchorMoved = 4f;

        // Rows runs a grid along the crop row nearest what is being planted, and snaps the ghost to
        // it.
        private const string RowsName = "Crop rows";
        private static Vector3 _rowsAt;
        private static Vector3 _rowAxis;
        private static float _rowSpacing;
        private static int _cropMask;
        private static readonly Collider[] CropHits = new Collider[64];
        /// <summary>
        /// Far enough in the past that RowsAt turns down any request until the crop-row grid has
        /// been drawn.
        /// </summary>
        private static int _rowsFrame = -10;
        private static float _rowsLook = -1f;
        private static Vector3 _rowsLookFrom;
        private static bool _rowsFound;
        private static Vector3 _rowOrigin;
        private static Vector3 _rowLookAxis;
        private static float _rowLookSpacing;

        // The grid size key steps the grid through these sizes while the grid is up.
        private static readonly float[] Sizes = { 0.25f, 0.5f, 1f, 2f, 4f };
        private static readonly List<Piece> NearPieces = new List<Piece>();

        /// <summary>
        /// Called once a frame. The size key is checked before the toggle key and returns early, so
        /// one press never does both.
        /// </summary>
        internal static void Tick()
        {
            // Switching the option off in config hides the grid at once but leaves the toggle
            // state as it is.
            if (Plugin.WorldGridEnabled == null || !Plugin.WorldGridEnabled.Value) { Hide(); return; }

            Player player = Player.m_localPlayer;
            // The toggle and size keys do nothing while a menu is busy.
            if (player == null || Ui.Busy()) { return; }
            if (_on && Plugin.WorldGridSizeKey != null && Plugin.WorldGridSizeKey.Value.MainKey != KeyCode.None
                    && Shortcuts.Down(Plugin.WorldGridSizeKey.Value))
            {
                CycleSize(player);
                return;
            }
            if (Shortcuts.Down(Plugin.WorldGridKey.Value)) { Toggle(); }
        }

        internal static bool Allowed => Plugin.WorldGridEnabled != null && Plugin.WorldGridEnabled.Value;

        private static void CycleSize(Player player)
        {
            // The size being cycled follows what is in hand, crop or building.
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            bool crop = ghost != null && ghost.GetComponent<Plant>() != null;
            ConfigEntry<float> entry = crop ? Plugin.CropGridSize : Plugin.WorldGridSize;
            if (entry == null) { return; }

            // First size bigger than the current one, wrapping back round to the smallest.
            int next = Array.FindIndex(Sizes, s => s > entry.Value + 0.001f);
            float size = next < 0 ? Sizes[0] : Sizes[next];
            entry.Value = size;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(crop ? "feata_grid_crop" : "feata_grid_world", size.ToString("0.##")));
        }

        internal static void Toggle()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Allowed) { return; }

            _on = !_on;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(_on ? "feata_grid_on" : "feata_grid_off"));
            if (!_on) { Hide(); }
        }

        /// <summary>
        /// Runs once the game has placed the ghost, and can move the ghost onto a grid point. The
        /// grid is hidden whenever it is not the local player in place mode.
        /// </summary>
        internal static void AfterGhost(Player player)
        {
            if (!On || player != Player.m_localPlayer || !player.InPlaceMode()) { Hide(); return; }

            GameObject ghost = Ghost != null ? Ghost(player) : null;
            if (ghost == null || !ghost.activeSelf) { Hide(); return; }

            Piece piece = ghost.GetComponent<Piece>();
            bool crop = piece != null && ghost.GetComponent<Plant>() != null;
            bool terrain = ghost.GetComponent<TerrainOp>() != null;
            float size = SizeFor(crop);
            Vector3 position = ghost.transform.position;

            // "Crop rows" takes the pattern from whatever is already planted, rather than world
            // zero, and a harvested field still counts since a sapling is on the way.
            if (crop && RowsMode() && Rows(ghost, position, out Vector3 rowOrigin, out Vector3 rowAxis, out float rowSpacing))
            {
                // While either snap-point key is held the ghost stays where the game put it, and
                // only the grid is drawn.
                if (!SignSnapPoints.Held && !TargetSnapPoints.Held)
                {
                    Vector3 placed = Cell(position, rowOrigin, rowAxis, rowSpacing);
                    placed.y = Planting.Ground(placed, position.y);
                    // The ghost only moves when the grid point is somewhere it could be built. If
                    // not, it stays where the ray landed.
                    if (PrivateArea.CheckAccess(placed, 0f, false, false) && !Location.IsInsideNoBuildLocation(placed))
                    {
                        ghost.transform.position = placed;
                        position = placed;
                    }
                }

                // Saved with the frame number so RowsAt can tell Planting that this row is
                // current.
                _rowsAt = position;
                _rowAxis = rowAxis;
                _rowSpacing = rowSpacing;
                _rowsFrame = Time.frameCount;
                Draw(position, rowOrigin, rowAxis, Vector3.Cross(Vector3.up, rowAxis).normalized, rowSpacing, true);
                return;
            }

            // Stops RowsAt from handing out a crop row left over from an earlier frame.
            _rowsFrame = -10;
            Vector2 anchor = Anchor(ghost, position);
            if (!SignSnapPoints.Held && !TargetSnapPoints.Held && !SnappedToAPiece(player, ghost, position))
            {
                Vector3 placed = new Vector3(OnGrid(position.x, anchor.x, size), position.y, OnGrid(position.z, anchor.y, size));
                if (terrain)
                {
                    // Terrain tools are dropped onto the terrain at the new column while alternative
                    // placement is held, and otherwise keep the height the ray hit.
                    if (AltPlaceHeld(player) && ZoneSystem.instance != null)
                    {
                        placed.y = ZoneSystem.instance.GetGroundHeight(placed);
                    }
                }
                else if (crop)
                {
                    placed.y = Planting.Ground(placed, position.y);
                }
                else
                {
                    // A piece sitting flat on the ground – paving, say – has to land on the terrain
                    // at the new column. Keeping the height of where the ray hit leaves it floating
                    // over a dip or sunk into a rise. Anything else rests on whatever it sits on,
                    // and dropping it to the terrain would bury it in the ground.
                    if (piece != null && (piece.m_groundPiece || piece.m_groundOnly || piece.m_cultivatedGroundOnly))
                    {
                        if (ZoneSystem.instance != null) { placed.y = ZoneSystem.instance.GetGroundHeight(placed); }
                    }
                    else { placed.y = Resting(player, position, placed); }
                }

                if (PrivateArea.CheckAccess(placed, 0f, false, false) && !Location.IsInsideNoBuildLocation(placed))
                {
                    ghost.transform.position = placed;
                    position = placed;
                }
            }

            // Ground-bound kinds have their grid drawn on the terrain. Anything else is drawn at
            // the ghost's height unless the on-ground option is set.
            bool ground = crop || terrain || (piece != null && (piece.m_groundPiece || piece.m_groundOnly || piece.m_cultivatedGroundOnly));
            Draw(position, new Vector3(anchor.x, 0f, anchor.y), Vector3.right, Vector3.forward, size,
                ground || (Plugin.WorldGridOnGround != null && Plugin.WorldGridOnGround.Value));
        }

        private static bool RowsMode()
        {
            string mode = GridMode != null ? GridMode.Value : "World";
            return string.Equals(mode, RowsName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The crop-row grid, if the ghost is over the one it was snapping to. Planting calls
        /// this as it lays out, so whatever is being planted lands on the row being drawn rather than
        /// somewhere each row works out for itself.</summary>
        internal static bool RowsAt(Vector3 at, out Vector3 axis, out float spacing)
        {
            axis = _rowAxis;
            spacing = _rowSpacing;
            // Only holds for two frames after AfterGhost drew the row grid, and only while the
            // grid is on.
            if (!On || Time.frameCount - _rowsFrame > 2) { return false; }

            Vector2 a = new Vector2(at.x - _rowsAt.x, at.z - _rowsAt.z);
            // The position has to lie within 0.1 m of where the ghost was snapped, measured across
            // the ground only.
            return a.sqrMagnitude < 0.01f;
        }

        /// <summary>The grid point nearest a position along the row axis, and across it. Pieces fall
        /// on the line through the origin, steps of the spacing either side of it. Across is rounded
        /// as well, so a crop planted beside the row starts a neighbouring row.</summary>
        private static Vector3 Cell(Vector3 position, Vector3 origin, Vector3 axis, float spacing)
        {
            Vector3 across = Vector3.Cross(Vector3.up, axis).normalized;
            Vector3 from = position - origin;
            from.y = 0f;

            // Measured in grid steps. For example, 1.4 m along with a spacing of 0.5 is 2.8 steps,
            // which rounds to 3.
            float along = Vector3.Dot(from, axis) / spacing;
            float side = Vector3.Dot(from, across) / spacing;
            int steps = Mathf.RoundToInt(along);
            int rows = Mathf.RoundToInt(side);

            // The origin itself is taken by the crop standing there, so the ghost moves on to the
            // neighbouring point in whichever direction it is closer to.
            if (steps == 0 && rows == 0)
            {
                if (Mathf.Abs(along) >= Mathf.Abs(side)) { steps = along < 0f ? -1 : 1; }
                else { rows = side < 0f ? -1 : 1; }
            }

            // Height is ignored here and the ghost's own height is kept. Callers set the ground
            // height afterwards.
            Vector3 point = origin + axis * (steps * spacing) + across * (rows * spacing);
            point.y = position.y;
            return point;
        }

        /// <summary>The grid a new crop is part of, worked out from the crops already standing
        /// around it.</summary>
        /// <remarks>
        /// The origin is the nearest crop, and the spacing is the larger of the new crop's and that
        /// crop's. The direction is that from the nearest crop to the next crop near it.
        /// </remarks>
        private static bool Rows(GameObject ghost, Vector3 position, out Vector3 origin, out Vector3 axis, out float spacing)
        {
            // Searching for crops every frame is costly, so the last result is kept for a short
            // while as long as the ghost stays close to where it was searched from.
            if (_rowsLook >= 0f && Time.time - _rowsLook < AnchorEvery && (position - _rowsLookFrom).sqrMagnitude < 0.25f)
            {
                origin = _rowOrigin;
                axis = _rowLookAxis;
                spacing = _rowLookSpacing;
                return _rowsFound;
            }
            _rowsLook = Time.time;
            _rowsLookFrom = position;

            float step = Planting.Spacing(ghost.GetComponent<Plant>());
            // For example, a spacing of 1 searches 2.1 m out.
            float reach = step * 1.6f + 0.5f;  // a little past where the next crop would stand
            _rowsFound = NearestCrop(ghost, position, reach, null, 0f, out Component near, out float spacingAt);

            origin = Vector3.zero;
            axis = Vector3.right;
            spacing = step;
            if (_rowsFound)
            {
                origin = near.transform.position;
                // Taking the larger spacing keeps a crop that spreads wider than the new one from
                // being crowded.
                spacing = Mathf.Max(step, spacingAt);

                // The second crop has to lie at least 0.6 of a spacing from the first, so one
                // touching the first crop cannot set the direction.
                if (NearestCrop(ghost, origin, spacing * 1.6f, near, spacing * 0.6f, out Component far, out _))
                {
                    Vector3 dir = far.transform.position - origin;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.0001f) { axis = dir.normalized; }
                }

                // The axis is turned to point the same way whichever of the two crops is the nearer,
                // so it does not flip as the ghost moves.
                if (axis.x < -0.0001f || (Mathf.Abs(axis.x) <= 0.0001f && axis.z < 0f)) { axis = -axis; }
            }

            // Remembered whether or not there is a row, so standing in an open field does not search
            // on every frame either.
            _rowOrigin = origin;
            _rowLookAxis = axis;
            _rowLookSpacing = spacing;
            return _rowsFound;
        }

        /// <summary>The planted crop nearest a position, and its spacing. Grown crops count as the
        /// sapling they came from, since a crop planted beside them has to come out on the same
        /// row.</summary>
        private static bool NearestCrop(GameObject ghost, Vector3 from, float reach, Component skip, float least, out Component found, out float spacing)
        {
            found = null;
            spacing = 0f;

            // Worked out on first use and cached. Zero means it has not been set yet.
            if (_cropMask == 0)
            {
                _cropMask = LayerMask.GetMask("Default", "Default_small", "piece", "piece_nonsolid", "item");
            }
            // At most 64 colliders are looked at, and any beyond that are left out.
            int count = Physics.OverlapSphereNonAlloc(from, reach, CropHits, _cropMask);
            float least2 = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = CropHits[i];
                // The ghost's own colliders are never counted as a crop.
                if (collider == null || collider.transform.IsChildOf(ghost.transform)) { continue; }

                Plant plant = collider.GetComponentInParent<Plant>();
                Component mark = plant;
                if (mark == null)
                {
                    Pickable pickable = collider.GetComponentInParent<Pickable>();
                    GameObject sapling = pickable != null ? Planting.SaplingFor(pickable.gameObject) : null;
                    if (sapling == null) { continue; }
                    mark = pickable;
                    plant = sapling.GetComponent<Plant>();
                }
                // A pickable is counted by the pickable itself, with the spacing taken from the
                // sapling it came from.
                if (mark == skip || mark.gameObject == ghost) { continue; }

                ZNetView view = mark.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }

                Vector3 offset = mark.transform.position - from;
                offset.y = 0f;
                float distance = offset.magnitude;
                // Keeps the closest crop that is at least `least` away. With `least` at zero,
                // every distance counts.
                if (distance < least || distance >= least2) { continue; }

                least2 = distance;
                found = mark;
                spacing = Planting.Spacing(plant);
            }

            return found != null;
        }

        private static float OnGrid(float value, float anchor, float size)
        {
            // Rounds to the nearest multiple of size from the anchor. For example, a value of 3.7
            // with anchor 0.5 and size 1 gives 3.5.
            return anchor + Mathf.Round((value - anchor) / size) * size;
        }

        private static bool NearestMode()
        {
            string mode = GridMode != null ? GridMode.Value : "World";
            return string.Equals(mode, "Nearest piece", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where the grid lines up. World is always world zero. Nearest piece lines the grid up on
        /// the nearest piece within reach, and on world zero when there is none.
        /// </summary>
        private static Vector2 Anchor(GameObject ghost, Vector3 position)
        {
            // Leaving Nearest mode resets the cache, so switching back to it searches again
            // straight away.
            if (!NearestMode()) { _anchorAt = -1f; _anchor = Vector2.zero; return Vector2.zero; }

            if (_anchorAt >= 0f && Time.time - _anchorAt < AnchorEvery
                && (position - _anchorFrom).sqrMagnitude < AnchorMoved)
            {
                return _anchor;
            }
            _anchorAt = Time.time;
            _anchorFrom = position;

            Piece near = Nearest(ghost, position);

            Vector2 grid = near != null
                ? new Vector2(near.transform.position.x, near.transform.position.z)
                : Vector2.zero;
            // The anchor is stored even when it has not changed. The check only decides whether to
            // log.
            if ((grid - _anchor).sqrMagnitude > 0.0001f)
            {
                // Once per change rather than once per frame.
                Plugin.Detail("World grid is lined up on " + (near != null ? Utils.GetPrefabName(near.gameObject) : "the world")
                    + " at " + grid.x.ToString("0.##") + ", " + grid.y.ToString("0.##") + ".");
            }

            _anchor = grid;
            return grid;
        }

        private static Piece Nearest(GameObject ghost, Vector3 position)
        {
            NearPieces.Clear();
            Piece.GetAllPiecesInRadius(position, AnchorReach, NearPieces);

            Piece near = null;
            float least = float.MaxValue;
            foreach (Piece candidate in NearPieces)
            {
                if (candidate == null || candidate.gameObject == ghost) { continue; }

                Vector3 candidatePosition = candidate.transform.position;
                float distance = (candidatePosition - position).sqrMagnitude;
                // A candidate wins when it is nearer by more than 0.0001, or when it is within
                // that of the best so far and sorts earlier. This keeps near-ties stable.
                if (distance >= least - 0.0001f && (distance >= least + 0.0001f || near == null || !Earlier(candidatePosition, near.transform.position))) { continue; }
                ZNetView view = candidate.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) { continue; }

                near = candidate;
                // Min keeps the distance from creeping upwards when a tie within the margin is
                // settled in favour of a slightly farther piece.
                least = Mathf.Min(least, distance);
            }
            NearPieces.Clear();
            return near;
        }

        // The piece search hands pieces back in whatever order they were added, which is not stable
        // from one frame to the next, so two at the same distance – a wall laid as two pieces end to
        // end – would otherwise swap places between frames.
        private static bool Earlier(Vector3 a, Vector3 b)
        {
            if (Mathf.Abs(a.x - b.x) > 0.0001f) { return a.x < b.x; }
            if (Mathf.Abs(a.z - b.z) > 0.0001f) { return a.z < b.z; }
            return a.y < b.y;
        }

        /// <summary>The step for the kind of building, so either one can be a different size from
        /// the other.</summary>
        internal static float SizeFor(bool crop)
        {
            if (crop)
            {
                // Crops are clamped to 0.25–4 m and buildings to 0.25–8 m. Without a config entry
                // the size is 1 m.
                return Plugin.CropGridSize != null ? Mathf.Clamp(Plugin.CropGridSize.Value, 0.25f, 4f) : 1f;
            }
            return Plugin.WorldGridSize != null ? Mathf.Clamp(Plugin.WorldGridSize.Value, 0.25f, 8f) : 1f;
        }

        // Whether alternative placement is held, on a gamepad or on the keyboard.
        private static bool AltPlaceHeld(Player player)
        {
            if (player != null && ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            {
                return player.AlternativePlacementActive;
            }
            // The gamepad alt-place is not counted while the gamepad rotate button is also held.
            return Keys.Button("AltPlace") || (Keys.Button("JoyAltPlace") && !Keys.Button("JoyRotate"));
        }

        // Private members of Player, reached by reflection.
        private static readonly MethodInfo RayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        private static readonly MethodInfo SnapSearch = AccessTools.Method(typeof(Player), "FindClosestSnapPoints");

        // The placement ray's own mask, read rather than re-derived.
        private static readonly AccessTools.FieldRef<Player, int> PlaceMask = SafeAccess.FieldRef<Player, int>("m_placeRayMask");

        // The ray test's arguments are reused between calls so nothing is allocated each frame. The
        // snap search takes its own array.
        private static readonly object[] RayArgs = new object[6];
        private static readonly object NoVector = Vector3.zero;
        /// <summary>
        /// These are boxed once and reused, so filling the argument array every frame does not
        /// allocate.
        /// </summary>
        private static readonly object Wet = true;
        private static readonly object Dry = false;

        private static bool SnappedToAPiece(Player player, GameObject ghost, Vector3 position)
        {
            if (RayTest == null) { return false; }

            try
            {
                Piece ghostPiece = ghost.GetComponent<Piece>();
                bool water = ghostPiece != null && (ghostPiece.m_waterPiece || ghostPiece.m_noInWater);

                RayArgs[0] = NoVector;
                RayArgs[1] = NoVector;
                RayArgs[2] = null;
                RayArgs[3] = null;
                RayArgs[4] = null;
                // PieceRayTest writes the hit point into slot 0 through its out parameter. It is
                // read further down.
                RayArgs[5] = water ? Wet : Dry;

                // When the ray hits nothing, the ghost is treated as snapped and left alone.
                if (!(bool)RayTest.Invoke(player, RayArgs)) { return true; }

                // For a piece, the game's own snap search decides: the ghost counts as snapped when
                // one of its snap points sits on a snap point of a piece already there.
                if (SnapSearch != null && ghost.GetComponent<Piece>() != null)
                {
                    // This has to be a new array every call, because the out results in slots 2
                    // and 3 are read back from it.
                    object[] offers = { ghost.transform, 0.5f, null, null, new List<Piece>() };
                    if (!(bool)SnapSearch.Invoke(player, offers)) { return false; }

                    Transform mine = offers[2] as Transform;
                    Transform theirs = offers[3] as Transform;
                    // The two snap points count as joined within 2 cm (0.0004 is 0.02 squared).
                    return mine != null && theirs != null && (mine.position - theirs.position).sqrMagnitude < 0.0004f;
                }

                // Otherwise the ghost counts as snapped when it has been moved away from where the
                // placement ray hit.
                Vector3 hit = (Vector3)RayArgs[0];
                Vector2 offset = new Vector2(position.x - hit.x, position.z - hit.z);
                return offset.sqrMagnitude > 0.0004f;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("World grid could not read the placement ray: " + ex.Message);
                // If reflection fails, the ghost counts as snapped so the grid never moves it.
                return true;
            }
        }

        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();

        private static void Draw(Vector3 centre, Vector3 origin, Vector3 across, Vector3 along, float size, bool ground)
        {
            if (_root == null)
            {
                _root = new GameObject("CysaRa_WorldGrid");
                // Kept across scene loads and reused. The line pool is emptied along with it,
                // since its children go when the root is rebuilt.
                UnityEngine.Object.DontDestroyOnLoad(_root);
                Lines.Clear();

                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null) { _material = new Material(shader); }
            }
            // Without the shader nothing is drawn, but the ghost can still be snapped.
            if (_material == null) { return; }

            // Two lines for each step of the square, one each way.
            const int Needed = (Reach * 2 + 1) * 2;
            while (Lines.Count < Needed)
            {
                GameObject line = new GameObject("line");
                line.transform.SetParent(_root.transform, false);
                LineRenderer renderer = line.AddComponent<LineRenderer>();
                renderer.material = _material;
                renderer.startWidth = 0.02f;
                renderer.endWidth = 0.02f;
                renderer.positionCount = Points;
                renderer.useWorldSpace = true;
                renderer.startColor = new Color(0.88f, 0.72f, 0.3f, 0.55f);
                renderer.endColor = new Color(0.88f, 0.72f, 0.3f, 0.55f);
                Lines.Add(renderer);
            }

            _root.SetActive(true);

            // Centred on the nearest grid point along each axis rather than on the ghost, so the
            // lines stay on the grid as the ghost moves.
            float half = Reach * size;
            // For example, Reach 4 and size 1 give a half width of 4 and a step of 1, so the
            // points match the grid steps.
            float step = half * 2f / (Points - 1);
            Vector3 from = centre - origin;
            from.y = 0f;
            Vector3 focus = origin + across * (Mathf.Round(Vector3.Dot(from, across) / size) * size)
                + along * (Mathf.Round(Vector3.Dot(from, along) / size) * size);
            focus.y = centre.y;

            // Each point is lifted slightly above the ground under it so the grid does not blend
            // into it, and follows the terrain rather than coming out flat over a slope.
            int lines = 0;
            for (int i = -Reach; i <= Reach; i++)
            {
                float offset = i * size;

                LineRenderer along_ = Lines[lines++];
                LineRenderer across_ = Lines[lines++];
                along_.positionCount = Points;
                across_.positionCount = Points;
                for (int j = 0; j < Points; j++)
                {
                    float extent = -half + j * step;
                    along_.SetPosition(j, Lifted(focus + across * extent + along * offset, centre.y, ground));
                    across_.SetPosition(j, Lifted(focus + across * offset + along * extent, centre.y, ground));
                }
            }
        }

        /// <summary>The height a ghost placed a grid step away would sit at, assuming it rests where
        /// it was raycast – on whatever that hit.</summary>
        private static float Resting(Player player, Vector3 from, Vector3 to)
        {
            int mask = PlaceMask != null ? PlaceMask(player) : 0;
            // Without a placement mask the ghost keeps the height the ray hit.
            if (mask == 0) { return from.y; }

            // Both rays start 3 m above the ray-hit height and reach 3 m below it. If either
            // misses, the height is left unchanged.
            Vector3 start = new Vector3(from.x, from.y + 3f, from.z);
            if (!Physics.Raycast(start, Vector3.down, out RaycastHit below, 6f, mask)
                || !Physics.Raycast(new Vector3(to.x, from.y + 3f, to.z), Vector3.down, out RaycastHit beneath, 6f, mask))
            {
                return from.y;
            }
            // Moves the height by the difference in surface height between the old column and the
            // new one.
            return from.y + (beneath.point.y - below.point.y);
        }

        private static Vector3 Lifted(Vector3 point, float height, bool ground)
        {
            float at = height;
            if (ZoneSystem.instance != null)
            {
                float floor = ZoneSystem.instance.GetGroundHeight(point);
                // Ground grids lie on the terrain. Other grids stay at the ghost's height but
                // never go below the terrain.
                at = ground ? floor : Mathf.Max(height, floor);
            }
            point.y = at + 0.05f;
            return point;
        }

        private static void Hide()
        {
            // Clears the anchor cache so the next time the grid shows, it searches again.
            _anchorAt = -1f;
            if (_root != null && _root.activeSelf) { _root.SetActive(false); }
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

    }
}
