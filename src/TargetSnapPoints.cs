/*
 * Lets the build key pick which snap point of the aimed piece the held ghost snaps to, after the
 * game has placed the ghost. AfterGhost checks the preconditions and hands each update to Run. Run
 * uses the game's piece ray test to track the aimed piece, and on a key press Cycle builds a list
 * of that piece's snap points. Run then shifts the ghost so one of its own snap points, chosen by
 * Own, lands on the chosen point, and Recheck redoes the placement checks at the new spot. All
 * state is static and shared between calls, and Forget and Reset clear it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// Lets the builder pick which snap point of the aimed piece the held piece snaps to.
    /// The key cycles the aimed piece's snap points, nearest to the aim point first, marks the chosen one with a small sphere and moves the ghost so its own snap point sits on it. After the last one the game's own choice comes back.
    /// </summary>
    internal static class TargetSnapPoints
    {
        /// <summary>
        /// Seconds the aim may leave the target before the selection is dropped: lost at 10.0, it
        /// survives until the first frame after 10.35.
        /// </summary>
        private const float Grace = 0.35f;
        /// <summary>
        /// Base marker scale; Show pulses it by up to 0.03 either way, so between 0.09 and 0.15.
        /// </summary>
        private const float Size = 0.12f;

        /// <summary>
        /// AfterGhost treats a null here, or a null RayTest, as the feature being off and resets.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost = SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, int> ManualSnap = SafeAccess.FieldRef<Player, int>("m_manualSnapPoint");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly MethodInfo SetValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        private static readonly MethodInfo RayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        private static readonly MethodInfo BlockedByPlayers = AccessTools.Method(typeof(Player), "CheckPlacementGhostVSPlayers");
        private static readonly MethodInfo Clipping = AccessTools.Method(typeof(Player), "TestGhostClipping");
        /// <summary>
        /// Argument list for SetPlacementGhostValid, always false.
        /// </summary>
        private static readonly object[] Invalid = { false };
        /// <summary>
        /// Shared argument buffers; Run and Recheck refill them before every invoke.
        /// </summary>
        private static readonly object[] RayArgs = new object[6];
        private static readonly object[] ClipArgs = new object[2];
        /// <summary>
        /// Boxed once so RayArgs can hold them without boxing again each call.
        /// </summary>
        private static readonly object NoVector = Vector3.zero;
        private static readonly object Wet = true;
        private static readonly object Dry = false;

        /// <summary>
        /// Order holds the aimed piece's snap points, nearest to the first aim point first, and
        /// Reading holds a label at the same index; Local and Mine are scratch lists emptied after
        /// use.
        /// </summary>
        private static readonly List<Transform> Order = new List<Transform>();
        private static readonly List<string> Reading = new List<string>();
        private static readonly List<Vector3> Local = new List<Vector3>();
        private static readonly List<Transform> Mine = new List<Transform>();

        private static Piece _target;
        /// <summary>
        /// -1 means nothing is chosen and the game snaps on its own; _lostAt -1 means the target is
        /// still aimed at.
        /// </summary>
        private static int _index = -1;
        private static float _lostAt = -1f;
        /// <summary>
        /// Last frame a key press was read, so a press is handled once per frame.
        /// </summary>
        private static int _frame = -1;

        // Set while the ghost has been moved onto the chosen snap point this frame.
        internal static bool Held { get; private set; }

        internal static void AfterGhost(Player player)
        {
            // Only the local player's ghost is handled.
            if (player == null || player != Player.m_localPlayer) return;
            Held = false;
            // Turned off, missing a private member, or not in build mode: drop the selection and
            // the marker.
            if (Plugin.TargetSnapPointsEnabled == null || !Plugin.TargetSnapPointsEnabled.Value
                || RayTest == null || Ghost == null || ManualSnap == null || Status == null || !player.InPlaceMode())
            {
                Reset();
                return;
            }
            GameObject ghost = Ghost(player);
            Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
            if (ghost == null || piece == null) { Reset(); return; }
            if (ghost != _ghost) { Reset(); _ghost = ghost; }     // a new build piece is a new ghost
            if (!ghost.activeSelf) { Hide(); return; }            // The ghost is off while out of reach, and its position is stale

            // A failed reflective call is logged at debug level and hides the marker, while the
            // selection is kept.
            try { Run(player, ghost, piece); }
            catch (Exception ex) { Plugin.Log.LogDebug("Target snap point selection could not read the placement: " + ex.Message); Hide(); }
        }

        private static void Run(Player player, GameObject ghost, Piece piece)
        {
            RayArgs[0] = NoVector;
            RayArgs[1] = NoVector;
            RayArgs[2] = null;
            RayArgs[3] = null;
            RayArgs[4] = null;
            RayArgs[5] = piece.m_waterPiece || piece.m_noInWater ? Wet : Dry;
            // The game's own piece ray test, so the aimed piece is the one the game itself would snap to.
            bool hit = (bool)RayTest.Invoke(player, RayArgs);
            // Reflection writes the out values back into RayArgs, slot 0 the hit point and slot 2
            // the piece.
            Piece aimed = hit ? RayArgs[2] as Piece : null;
            Vector3 point = hit ? (Vector3)RayArgs[0] : Vector3.zero;
            // A hit on the ghost itself counts as aiming at nothing.
            if (aimed != null && aimed.gameObject == ghost) aimed = null;

            if (aimed == null)
            {
                if (_target != null || _index >= 0)
                {
                    // The loss timer starts on the first frame without a target and is cleared
                    // once aim returns.
                    if (_lostAt < 0f) _lostAt = Time.time;
                    else if (Time.time - _lostAt > Grace) Forget();
                }
            }
            else
            {
                _lostAt = -1f;
                // A different piece drops the old list, so a new press is needed for it.
                if (aimed != _target) { Forget(); _target = aimed; }
            }
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                if (Pressed()) Cycle(player, aimed, point);
            }
            if (_index < 0) { Hide(); return; }
            // A snap point destroyed since the list was built ends the selection.
            if (_target == null || _index >= Order.Count || Order[_index] == null) { Forget(); Hide(); return; }
            Vector3 goal = Order[_index].position;
            Show(goal);
            // The marker still shows while alt is held.
            if (SignSnapPoints.AltHeld(player)) return;            // with alt held the game's own snapping is left alone

            Transform own = Own(player, piece, goal);
            if (own == null) return;                                // the held piece has no snap point to line up
            // Move the ghost so its own snap point lands on the chosen one, without changing its rotation.
            Transform t = ghost.transform;
            // Example: ghost at (0,0,0), its snap point at (1,0,0), goal at (3,2,0) gives (2,2,0).
            Vector3 wanted = t.position + (goal - own.position);
            Transform hover = _target.transform;
            // When the ghost would land within 5 cm of the target's origin, at a near rotation or
            // where rotated overlap is not allowed, and the names show the same piece, the ghost
            // stays where the game put it and Held stays false.
            if (Vector3.Distance(wanted, hover.position) < 0.05f)   // it would sit exactly where the aimed piece is
            {
                if (!piece.m_allowRotatedOverlap || Quaternion.Angle(hover.rotation, t.rotation) <= 10f)
                    if (_target.gameObject.name.StartsWith(ghost.name, StringComparison.Ordinal)) return;  // the same piece on top of itself
            }
            t.position = wanted;
            Held = true;
            // Only needed after a move, since the game's own test covered the old spot.
            Recheck(player, ghost, piece);
        }

        private static Transform Own(Player player, Piece piece, Vector3 goal)
        {
            Mine.Clear();
            piece.GetSnapPoints(Mine);
            Transform own = null;
            int manual = ManualSnap(player);
            if (manual >= 0 && manual < Mine.Count) own = Mine[manual];      // A corner you stepped to by hand stays the one that is measured
            else
            {
                // Without a manual choice, the ghost's snap point nearest the goal is used; null
                // entries are skipped, and with none, null is returned.
                float best = float.MaxValue;
                foreach (Transform t in Mine)
                {
                    if (t == null) continue;
                    float d = (t.position - goal).sqrMagnitude;
                    if (d < best) { best = d; own = t; }
                }
            }
            Mine.Clear();
            return own;
        }

        // The ghost moved after the game's placement test, so redo the parts of it that depend on where it now stands.
        private static void Recheck(Player player, GameObject ghost, Piece piece)
        {
            // Checks run in order and the first failure wins; the status can only change to a
            // failure, never to valid.
            Vector3 at = ghost.transform.position;
            Player.PlacementStatus before = Status(player);
            Player.PlacementStatus status = before;
            PrivateArea area = piece.GetComponent<PrivateArea>();
            if (Location.IsInsideNoBuildLocation(at)) status = Player.PlacementStatus.NoBuildZone;
            else if (!PrivateArea.CheckAccess(at, area != null ? area.m_radius : 0f, false, area != null)) status = Player.PlacementStatus.PrivateZone;
            else if (piece.m_onlyInBiome != 0 && (Heightmap.FindBiome(at) & piece.m_onlyInBiome) == 0) status = Player.PlacementStatus.WrongBiome;
            else if (BlockedByPlayers != null && (bool)BlockedByPlayers.Invoke(player, null)) status = Player.PlacementStatus.BlockedbyPlayer;
            else if (piece.m_noClipping && Clipping != null) { ClipArgs[0] = ghost; ClipArgs[1] = 0.2f; if ((bool)Clipping.Invoke(player, ClipArgs)) status = Player.PlacementStatus.Invalid; }
            // Written back only when changed, and the ghost is then marked invalid.
            if (status != before) { Status(player) = status; SetValid?.Invoke(player, Invalid); }
        }

        private static bool Pressed()
        {
            if (Plugin.TargetSnapPointKey == null) return false;
            KeyboardShortcut shortcut = Plugin.TargetSnapPointKey.Value;
            // An unset key never counts as pressed.
            if (shortcut.MainKey == KeyCode.None || !Shortcuts.Down(shortcut)) return false;
            // Not when another window owns the keyboard.
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Hud.IsPieceSelectionVisible()) return false;
            return Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large;
        }

        private static void Cycle(Player player, Piece aimed, Vector3 point)
        {
            // A press counts only while the target is aimed at; otherwise the player is told to
            // aim.
            if (aimed == null || aimed != _target)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("newest_target_point_aim"), 0, null);
                return;
            }
            // The first press builds the list and picks its nearest entry.
            if (_index < 0)
            {
                Order.Clear();
                aimed.GetSnapPoints(Order);
                Order.RemoveAll(delegate (Transform t) { return t == null; });
                if (Order.Count == 0) { player.Message(MessageHud.MessageType.Center, Loc.T("newest_target_point_none"), 0, null); return; }
                Order.Sort(delegate (Transform a, Transform b) { return (a.position - point).sqrMagnitude.CompareTo((b.position - point).sqrMagnitude); });
                // The names are worked out once per selection, not on every press.
                Local.Clear();
                // Positions are passed in the aimed piece's local space; if fewer names come back,
                // the missing ones are empty.
                foreach (Transform t in Order) Local.Add(aimed.transform.InverseTransformPoint(t.position));
                string[] positions = SnapPointNames.Positions(Local);
                Local.Clear();
                Reading.Clear();
                for (int i = 0; i < Order.Count; i++) Reading.Add(SnapPointNames.Read(Order[i].name, i < positions.Length ? positions[i] : ""));
                _index = 0;
            }
            else if (++_index >= Order.Count) { _index = -1; Order.Clear(); Reading.Clear(); player.Message(MessageHud.MessageType.Center, Loc.T("newest_target_point_auto"), 0, null); return; }
            // Shown one-based, as in 2 of 3.
            player.Message(MessageHud.MessageType.Center, Loc.T("newest_target_point", _index + 1, Order.Count, _index < Reading.Count ? Reading[_index] : SnapPointNames.Read(Order[_index].name, "")), 0, null);
        }

        /// <summary>
        /// Forget keeps the ghost and marker; Reset also drops the ghost reference and hides the
        /// marker.
        /// </summary>
        private static void Forget() { _target = null; _index = -1; _lostAt = -1f; Order.Clear(); Reading.Clear(); }

        private static void Reset()
        {
            Forget();
            _ghost = null;
            Held = false;
            Hide();
        }

        private static GameObject _ghost;
        private static GameObject _marker;
        private static Material _material;

        private static void Show(Vector3 at)
        {
            if (_marker == null)
            {
                // Built once on first use; its collider is removed so raycasts cannot hit it.
                _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _marker.name = "CysaRa_TargetSnapPoint";
                Collider col = _marker.GetComponent<Collider>();
                if (col != null) Object.DestroyImmediate(col);
                if (_material == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    // If the shader is missing, the sphere keeps its default material.
                    if (shader != null) { _material = new Material(shader); _material.color = new Color(0.2f, 1f, 0.85f, 0.9f); }
                }
                MeshRenderer mesh = _marker.GetComponent<MeshRenderer>();
                if (mesh != null)
                {
                    if (_material != null) mesh.sharedMaterial = _material;
                    mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mesh.receiveShadows = false;
                }
            }
            _marker.transform.position = at;
            // Pulses eight radians per second.
            _marker.transform.localScale = Vector3.one * (Size + 0.03f * Mathf.Sin(Time.time * 8f));
            if (!_marker.activeSelf) _marker.SetActive(true);
        }

        private static void Hide()
        {
            if (_marker != null && _marker.activeSelf) _marker.SetActive(false);
        }
    }
}
