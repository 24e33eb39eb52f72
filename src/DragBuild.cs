// Drag to build: hold the drag key, press attack on a valid ghost and drag; letting go lays a line or a grid of the piece, paid for one by one.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps at most one drag, in _drag. Each frame Before runs Step on the key, attack and aim,
    /// whether real or set by the pilot fields. After then redraws the preview copies and the count
    /// label. Finish or Cancel ends the drag. Every field is static, so the whole process shares
    /// this one drag and its preview.
    /// </summary>
    internal static class DragBuild
    {
        /// <summary>
        /// On reads this together with _broken. While it is off, Step cancels any drag under way.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Only read through Side. There it is clamped to 1..DragBuildMath.Farthest, and
        /// DefaultSide stands in while it is null.
        /// </summary>
        internal static Synced<int> Most;
        /// <summary>
        /// KeyHeld counts a shortcut whose MainKey is KeyCode.None as never held, so such a setting
        /// turns dragging and drag-undo off.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        // The pilot's hands: null leaves the real key, attack and aim to drive it.
        internal static bool? PilotKey;
        /// <summary>
        /// A piloted press is found as a change from false to true against _pilotAttackWas, because
        /// ZInput.GetButtonDown does not see the pilot.
        /// </summary>
        internal static bool? PilotAttack;
        /// <summary>
        /// When set, Aim takes this point as the drag's end and skips the camera ray.
        /// </summary>
        internal static Vector3? PilotAim;
        /// <summary>
        /// One press only: Step sets it back to false when it turns into an undo. While it stays
        /// true, _swallowRemove keeps Step returning early.
        /// </summary>
        internal static bool PilotRemove;

        /// <summary>
        /// The most pieces each way when Most has not been bound yet.
        /// </summary>
        private const int DefaultSide = 20;
        /// <summary>
        /// The farthest distance along the camera ray at which DragBuildMath.Meet may find the
        /// build plane.
        /// </summary>
        private const float AimReach = 50f;
        /// <summary>
        /// The name of the scene object that parents every preview copy.
        /// </summary>
        private const string RootName = "CysaRa_DragBuild";

        /// <summary>
        /// Reads the player's private placement ghost. Most callers check the accessor for null
        /// first; Begin does not, because it is reached only once Ready has checked it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Reads the player's private placement status. Ready asks for Valid before a drag may
        /// start.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

        // One drag under way: where it began, the piece's two steps, how far it reaches each way, and every spot with why it is refused
        // (null for a spot that takes the piece).
        private sealed class Drag
        {
            /// <summary>
            /// The piece selected at Begin. Step cancels the drag once the selection differs from
            /// it.
            /// </summary>
            public Piece Prefab;
            /// <summary>
            /// The ghost's position at Begin. Every spot is this point plus whole steps of StepA
            /// and StepB.
            /// </summary>
            public Vector3 Start;
            /// <summary>
            /// The ghost's rotation at Begin. Every preview copy and every laid piece uses it.
            /// </summary>
            public Quaternion Turn;
            /// <summary>
            /// Turn's right axis scaled by the piece's width. It is zero when the width is thinner
            /// than DragBuildMath.Thin, and Lay then counts no steps that way.
            /// </summary>
            public Vector3 StepA;
            /// <summary>
            /// Turn's forward axis scaled by the piece's depth. Like StepA, it is zero for a thin
            /// side.
            /// </summary>
            public Vector3 StepB;
            /// <summary>
            /// Steps along StepA after DragBuildMath.Cap; B below is the same along StepB.
            /// </summary>
            public int A;
            public int B;
            /// <summary>
            /// The order DragBuildMath.Offset walks the grid in, which is also the order Finish
            /// pays and lays in.
            /// </summary>
            public bool AFirst;
            /// <summary>
            /// The last aim point. Aim compares a new one against it to skip needless re-lays.
            /// </summary>
            public Vector3 End;
            /// <summary>
            /// Spots and Reasons run in step: Reasons[i] belongs to Spots[i], and Lay rebuilds both
            /// together.
            /// </summary>
            public readonly List<Vector3> Spots = new List<Vector3>();
            public readonly List<string> Reasons = new List<string>();
            // The piece the game itself put down at the start, caught through SetCreator.
            public readonly List<Piece> Caught = new List<Piece>();
        }

        /// <summary>
        /// Null means no drag is under way; Dragging reports exactly this.
        /// </summary>
        private static Drag _drag;
        /// <summary>
        /// The parent of the preview copies. Show creates it on first need, and only Forget
        /// destroys it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The ghost the copies were cloned from. When the game swaps its ghost, Show throws away
        /// the copies and clones anew.
        /// </summary>
        private static GameObject _copyOf;
        /// <summary>
        /// A pool reused from frame to frame: copy i shows spot i, and copies beyond the spot count
        /// are deactivated rather than destroyed.
        /// </summary>
        private static readonly List<GameObject> Copies = new List<GameObject>();
        private static GameObject _label;
        private static Text _text;
        /// <summary>
        /// Ids of the hints shown so far. Forget clears it, so the hints show again after a reset.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        // Set on the remove press that undid a drag, until remove is let go.
        private static bool _swallowRemove;
        // Set when the drag threw: it stays off for the session instead of throwing every frame.
        private static bool _broken;
        /// <summary>
        /// Last frame's piloted attack value. It is false whenever no pilot drives attack.
        /// </summary>
        private static bool _pilotAttackWas;
        /// <summary>
        /// True only from Begin on a real press until After in the same frame. Step resets it at
        /// the top of every frame.
        /// </summary>
        private static bool _capturing;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && !_broken; }
        }

        internal static bool Dragging
        {
            get { return _drag != null; }
        }

        internal static bool Capturing
        {
            get { return _capturing; }
        }

        // The most pieces a drag lays along either way.
        internal static int Side()
        {
            // For example, a Most of 0 gives 1, and a Most above DragBuildMath.Farthest gives
            // Farthest.
            return Most != null ? Mathf.Clamp(Most.Value, 1, DragBuildMath.Farthest) : DefaultSide;
        }

        // The pieces a drag leaves to the game: tools, ground work, crops (the planting row has its own) and vehicles.
        internal static bool Refused(Piece piece)
        {
            // A null piece counts as refused, so Ready fails when nothing is selected.
            return piece == null || piece.m_repairPiece || piece.m_removePiece
                || piece.GetComponent<TerrainOp>() != null || piece.GetComponent<Plant>() != null
                || piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null;
        }

        // Building for free also frees the piece from its station, as the game's own no cost mode does.
        internal static bool Waived(Player player, Piece prefab)
        {
            // True only while the player has the no-cost cheat on.
            return player != null && player.NoCostCheat();
        }

        /// <summary>
        /// Each piece is kept once. With no drag under way the call does nothing, so only pieces
        /// made while a drag exists are collected.
        /// </summary>
        internal static void Caught(Piece piece)
        {
            if (_drag != null && piece != null && !_drag.Caught.Contains(piece))
            {
                _drag.Caught.Add(piece);
            }
        }

        /// <summary>
        /// A full reset, unlike Cancel: it also destroys the preview root and the label, clears the
        /// hint memory and drops the press flags.
        /// </summary>
        internal static void Forget()
        {
            _drag = null;
            _capturing = false;
            _swallowRemove = false;
            _pilotAttackWas = false;
            Told.Clear();
            ClearCopies();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
            _root = null;
            if (_label != null)
            {
                UnityEngine.Object.Destroy(_label);
            }
            _label = null;
            _text = null;
        }

        /// <summary>
        /// A pilot value wins even when it is false; only a null pilot lets the real shortcut
        /// decide.
        /// </summary>
        private static bool KeyHeld()
        {
            if (PilotKey.HasValue)
            {
                return PilotKey.Value;
            }
            return Key != null && Key.Value.MainKey != KeyCode.None && Shortcuts.Held(Key.Value);
        }

        private static bool AttackHeld()
        {
            return PilotAttack.HasValue ? PilotAttack.Value : ZInput.GetButton("Attack");
        }

        /// <summary>
        /// A drag may start only in place mode, with no window, text box, blueprint, piece menu or
        /// radial up. The selected piece must be one this class takes, and the game's own ghost
        /// must be showing and valid.
        /// </summary>
        private static bool Ready(Player player)
        {
            if (player == null || player.IsDead() || !player.InPlaceMode() || Ui.Busy() || Blueprints.Placing
                || Hud.IsPieceSelectionVisible() || Hud.InRadial())
            {
                return false;
            }
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            return !Refused(player.GetSelectedPiece()) && ghost != null && ghost.activeSelf
                && Status != null && Status(player) == Player.PlacementStatus.Valid;
        }

        /// <summary>
        /// Any exception in Step sets _broken, which turns On false for the rest of the session.
        /// Forget then drops the drag and its preview.
        /// </summary>
        internal static void Before(Player player, bool takeInput)
        {
            try
            {
                Step(player, takeInput);
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Log.LogWarning("Drag to build stopped for this session: " + e.Message);
                Forget();
            }
        }

        private static void Step(Player player, bool takeInput)
        {
            // Cleared first, so a capture cannot carry over from an earlier frame.
            _capturing = false;
            bool held = AttackHeld();
            // A piloted press is the frame its value becomes true after being false. A real press
            // is ZInput's button-down.
            bool pressed = held && (PilotAttack.HasValue ? !_pilotAttackWas : ZInput.GetButtonDown("Attack"));
            // Recorded only after pressed is worked out, so the comparison above sees last frame's
            // value.
            _pilotAttackWas = PilotAttack.HasValue && PilotAttack.Value;
            // Turning the feature off, or losing the player, cancels a drag in progress.
            if (!On || player == null)
            {
                if (_drag != null) Cancel();
                return;
            }

            if (_swallowRemove)
            {
                // Nothing more happens on the press that undid a drag, until remove is let go.
                if (PilotRemove || ZInput.GetButton("Remove"))
                {
                    return;
                }
                _swallowRemove = false;
            }
            // A real remove counts only while the game takes input; a piloted remove counts
            // regardless.
            bool remove = PilotRemove || (takeInput && ZInput.GetButtonDown("Remove"));
            // Drag-undo applies only when no drag is under way.
            if (_drag == null && remove && KeyHeld() && player.InPlaceMode())
            {
                // Remove with the drag key held takes the last drag back instead of one piece.
                PilotRemove = false;
                _swallowRemove = true;
                BuildUndo.Undo(player);
                return;
            }

            if (_drag == null)
            {
                // A piloted start passes realPress as false, so _capturing stays off and no game
                // piece is expected at the start.
                if (pressed && (takeInput || PilotAttack.HasValue) && KeyHeld() && Ready(player))
                {
                    Begin(player, !PilotAttack.HasValue);
                }
                else if (KeyHeld() && Ready(player))
                {
                    // Without a press, holding the key over a valid ghost shows the start hint
                    // once.
                    Tell(player, "start", Loc.T("dragbuild_hint_start"));
                }
                return;
            }

            // Changing piece, leaving place mode or dying ends the drag without laying anything.
            if (player.GetSelectedPiece() != _drag.Prefab || !player.InPlaceMode() || player.IsDead())
            {
                Cancel();
                return;
            }
            // Aim runs before the release check, so the frame attack is let go still lays the
            // pieces at the final aim.
            Aim(player);
            if (!held)
            {
                Finish(player);
            }
        }

        internal static void After(Player player)
        {
            // The game's own placement of the first piece, if it made one, has run by now.
            _capturing = false;
            if (_drag == null)
            {
                return;
            }
            // Redraws the preview, including the frame Begin ran.
            Show(player);
        }

        internal static void HideGhost(Player player)
        {
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            // Only an active ghost is switched off.
            if (ghost != null && ghost.activeSelf)
            {
                ghost.SetActive(false);
            }
        }

        // A real press lets the game put its own piece down at the start this frame; that piece is caught and counted as the drag's first.
        private static void Begin(Player player, bool realPress)
        {
            GameObject ghost = Ghost(player);
            Piece piece = player.GetSelectedPiece();
            Drag drag = new Drag
            {
                Prefab = piece,
                Start = ghost.transform.position,
                Turn = ghost.transform.rotation,
                End = ghost.transform.position
            };
            float right, ahead;
            // For example, snap points 2 m apart across and none apart in depth give right 2 and
            // ahead 0. StepA is then two metres along the ghost's right, and StepB is zero.
            Extents(piece, out right, out ahead);
            drag.StepA = drag.Turn * Vector3.right * right;
            drag.StepB = drag.Turn * Vector3.forward * ahead;
            _drag = drag;
            _capturing = realPress;
            // Laying at once fills Spots, so Aim's early return can apply from the next frame on.
            Lay(player);
        }

        private static void Aim(Player player)
        {
            Vector3 end = _drag.End;
            if (PilotAim.HasValue)
            {
                end = PilotAim.Value;
            }
            else
            {
                Camera eye = Utils.GetMainCamera();
                float distance;
                if (eye != null)
                {
                    Vector3 origin = eye.transform.position;
                    Vector3 ray = eye.transform.forward;
                    Vector3 start = _drag.Start;
                    // The camera ray is met with the level plane through Start, whose normal is
                    // straight up, within AimReach. With no meeting point, End keeps its last
                    // value.
                    if (DragBuildMath.Meet(origin.x, origin.y, origin.z, ray.x, ray.y, ray.z, start.x, start.y, start.z,
                            0f, 1f, 0f, AimReach, out distance))
                    {
                        end = origin + ray * distance;
                    }
                }
            }
            // A move under 1 cm (0.0001 is 0.01 squared) keeps the spots already worked out.
            if ((end - _drag.End).sqrMagnitude < 0.0001f && _drag.Spots.Count > 0)
            {
                return;
            }
            _drag.End = end;
            Lay(player);
        }

        // Works the spots out again from the start to where the drag is aimed, each held within Side.
        private static void Lay(Player player)
        {
            Drag drag = _drag;
            Vector3 offset = drag.End - drag.Start;
            // A zero step would divide nothing out, so that way counts 0 steps.
            int a = drag.StepA.sqrMagnitude > 0f
                ? DragBuildMath.Steps(offset.x, offset.y, offset.z, drag.StepA.x, drag.StepA.y, drag.StepA.z) : 0;
            int b = drag.StepB.sqrMagnitude > 0f
                ? DragBuildMath.Steps(offset.x, offset.y, offset.z, drag.StepB.x, drag.StepB.y, drag.StepB.z) : 0;
            int side = Side();
            // Both counts are held to Side, the same limit each way.
            DragBuildMath.Cap(ref a, ref b, side, side);
            drag.A = a;
            drag.B = b;
            // The order is chosen from how steep each step is and from the two counts.
            drag.AFirst = DragBuildMath.AFirst(drag.StepA.normalized.y, drag.StepB.normalized.y, a, b);
            drag.Spots.Clear();
            drag.Reasons.Clear();
            // Example: StepA (2,0,0), with Offset giving i 3 and j 0, puts the spot at Start plus
            // (6,0,0).
            int total = DragBuildMath.Total(a, b);
            for (int index = 0; index < total; index++)
            {
                int i, j;
                DragBuildMath.Offset(index, a, b, drag.AFirst, out i, out j);
                Vector3 spot = drag.Start + drag.StepA * i + drag.StepB * j;
                drag.Spots.Add(spot);
                // Every spot is checked now, so Show can tint it and Finish can skip it without
                // checking again.
                drag.Reasons.Add(WhyNot(player, drag.Prefab, spot));
            }
        }

        private static string WhyNot(Player player, Piece piece, Vector3 spot)
        {
            // The checks run in order and the first that fails names the reason: ward, then
            // no-build location, then station.
            if (!PrivateArea.CheckAccess(spot, 0f, false, false))
            {
                return "ward";
            }
            if (Location.IsInsideNoBuildLocation(spot))
            {
                return "no build";
            }
            // The station check is skipped when the piece needs no station, when the cheat waives
            // it, when a station is in range, or when the world's NoWorkbench key is set.
            if (piece.m_craftingStation != null && !Waived(player, piece)
                && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, spot)
                && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
            {
                return "station";
            }
            return null;
        }

        // How many more the bag pays for; no limit when building is free.
        private static int Affordable(Player player, Piece piece)
        {
            // Building is free under the cheat or when the world holds the piece's free-build key.
            if (player.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
            {
                return int.MaxValue;
            }
            // A null resource list counts as empty. An entry with no item keeps need and have at
            // 0.
            Piece.Requirement[] needs = piece.m_resources ?? new Piece.Requirement[0];
            int[] have = new int[needs.Length];
            int[] need = new int[needs.Length];
            Inventory bag = player.GetInventory();
            for (int i = 0; i < needs.Length; i++)
            {
                if (needs[i] == null || needs[i].m_resItem == null)
                {
                    continue;
                }
                need[i] = needs[i].m_amount;
                have[i] = bag != null ? bag.CountItems(needs[i].m_resItem.m_itemData.m_shared.m_name) : 0;
            }
            // DragBuildMath.Afford works the count out from the paired have and need arrays.
            return DragBuildMath.Afford(have, need);
        }

        // Lays every free spot in order while the bag pays; the whole drag is one undo.
        private static void Finish(Player player)
        {
            Drag drag = _drag;
            // _drag is null from here on. Caught therefore ignores the SetCreator calls below, and
            // a later frame sees no drag.
            _drag = null;
            ClearCopies();
            if (_label != null)
            {
                _label.SetActive(false);
            }
            // Each piece the game put down at the start marks index 0, the start spot, as filled,
            // so no second piece is laid there.
            HashSet<int> filled = new HashSet<int>();
            List<BuildUndo.Placed> placed = new List<BuildUndo.Placed>();
            foreach (Piece caught in drag.Caught)
            {
                if (caught == null)
                {
                    continue;
                }
                ZNetView view = caught.GetComponent<ZNetView>();
                // The game charged for its own piece, so Paid is true unless the cheat was on.
                placed.Add(new BuildUndo.Placed
                {
                    Id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None,
                    Prefab = drag.Prefab,
                    Paid = !player.NoCostCheat(),
                    Plan = Plans.IsPlan(caught),
                    Cheated = player.NoCostCheat()
                });
                filled.Add(0);
            }

            bool free = player.NoCostCheat();
            for (int index = 0; index < drag.Spots.Count; index++)
            {
                // A refused spot is skipped for good; nothing retries it.
                if (filled.Contains(index) || drag.Reasons[index] != null)
                {
                    continue;
                }
                // Counted again for each piece, because ConsumeResources empties the bag as the
                // loop runs. At the first spot the bag cannot pay, the rest stay unlaid.
                if (Affordable(player, drag.Prefab) <= 0)
                {
                    break;
                }
                GameObject made = UnityEngine.Object.Instantiate(drag.Prefab.gameObject, drag.Spots[index], drag.Turn);
                Piece piece = made != null ? made.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }
                // Gives each piece the player as its creator, as the game does for its own
                // placements.
                piece.SetCreator(player.GetPlayerID());
                bool paid = false;
                // A piece is paid for unless the cheat is on or the world holds the piece's
                // free-build key. Paid records this, so BuildUndo knows what was charged.
                if (!free && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(drag.Prefab.FreeBuildKey())))
                {
                    player.ConsumeResources(drag.Prefab.m_resources, 0, -1, 1);
                    paid = true;
                }
                ZNetView view = made.GetComponent<ZNetView>();
                placed.Add(new BuildUndo.Placed
                {
                    Id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None,
                    Prefab = drag.Prefab,
                    Paid = paid,
                    Plan = Plans.IsPlan(piece),
                    Cheated = free
                });
                // Lets a piece that has an IPlaced component react, as it would to the game's own
                // placement.
                piece.GetComponent<IPlaced>()?.OnPlaced();
            }
            if (placed.Count > 0)
            {
                drag.Prefab.m_placeEffect?.Create(drag.Start, drag.Turn);
                // Every piece of the drag, the caught one included, goes into one undo entry. The
                // place effect plays once, at the start.
                BuildUndo.Remember(player, placed);
                Tell(player, "undo", Loc.T("dragbuild_hint_undo"));
            }
        }

        /// <summary>
        /// Unlike Forget, this keeps the root, the label object and the hint memory for the next
        /// drag; only the copies go.
        /// </summary>
        private static void Cancel()
        {
            _drag = null;
            ClearCopies();
            if (_label != null)
            {
                _label.SetActive(false);
            }
        }

        // A pale copy of the ghost on every spot, red where the spot refuses the piece, and a label with the count.
        private static void Show(Player player)
        {
            Drag drag = _drag;
            if (_root == null)
            {
                _root = new GameObject(RootName);
            }
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            // A new ghost means the pool holds copies of the old one, so it is emptied and
            // refilled from the new ghost.
            if (ghost != null && ghost != _copyOf)
            {
                ClearCopies();
                _copyOf = ghost;
            }
            int fits = 0;
            for (int index = 0; index < drag.Spots.Count; index++)
            {
                if (index >= Copies.Count)
                {
                    // With no ghost to clone, the pool stops growing, and the later spots show no
                    // copy this frame.
                    if (_copyOf == null)
                    {
                        break;
                    }
                    GameObject copy = UnityEngine.Object.Instantiate(_copyOf, _root.transform);
                    copy.name = "Spot";
                    Copies.Add(copy);
                }
                GameObject shown = Copies[index];
                shown.transform.SetPositionAndRotation(drag.Spots[index], drag.Turn);
                if (!shown.activeSelf)
                {
                    shown.SetActive(true);
                }
                bool ok = drag.Reasons[index] == null;
                if (ok)
                {
                    fits++;
                }
                // The search includes inactive children. Reading Renderer.material gives each copy
                // its own material, so tinting one copy leaves the real ghost as it was.
                foreach (Renderer renderer in shown.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.material != null)
                    {
                        renderer.material.color = ok ? new Color(1f, 1f, 1f, 0.45f) : new Color(1f, 0.25f, 0.2f, 0.45f);
                    }
                }
            }
            // Copies beyond the spot count are hidden and kept for later frames.
            for (int spare = drag.Spots.Count; spare < Copies.Count; spare++)
            {
                if (Copies[spare] != null && Copies[spare].activeSelf)
                {
                    Copies[spare].SetActive(false);
                }
            }

            // For example, 8 spots that fit with a bag that pays for 5 gives 5, and the short
            // label reads 5 of all the spots.
            int paid = Mathf.Min(fits, Affordable(player, drag.Prefab));
            // With no label to be had, such as headless or with no HUD yet, the copies still show
            // but no count does.
            if (_text == null && !MakeLabel())
            {
                return;
            }
            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }
            _text.text = paid < fits
                ? Loc.T("dragbuild_label_short", paid, drag.Spots.Count)
                : Loc.T("dragbuild_label", fits, drag.Spots.Count);
        }

        private static bool MakeLabel()
        {
            GUIManager gui = GUIManager.Instance;
            // A label needs Jotunn's GUI manager, a HUD root and a screen that is not headless.
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null || GUIManager.IsHeadless())
            {
                return false;
            }
            Vector2 middle = new Vector2(0.5f, 0.5f);
            // A 400 by 30 text, centred on the screen and 60 px below its middle.
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, middle, middle, new Vector2(0f, -60f),
                gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 400f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.MiddleCenter;
            }
            return _text != null;
        }

        private static void ClearCopies()
        {
            foreach (GameObject copy in Copies)
            {
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
            }
            Copies.Clear();
            // Cleared together with the pool, so the next Show clones the current ghost again.
            _copyOf = null;
        }

        // The piece's width across and depth ahead, from its snap points (the corners the game snaps by); a side thinner than a rib does
        // not step, so a wall runs along one way only. With no snap points, a 1 m step each way.
        private static void Extents(Piece piece, out float right, out float ahead)
        {
            right = 0f;
            ahead = 0f;
            bool any = false;
            float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f;
            // Inactive children are searched too, and the piece's own transform is skipped.
            foreach (Transform child in piece.GetComponentsInChildren<Transform>(true))
            {
                if (child == piece.transform || child.tag != "snappoint")
                {
                    continue;
                }
                // Points are taken in the piece's own space, so width and depth follow the piece,
                // not the world.
                Vector3 at = piece.transform.InverseTransformPoint(child.position);
                if (!any)
                {
                    minX = maxX = at.x;
                    minZ = maxZ = at.z;
                    any = true;
                    continue;
                }
                minX = Mathf.Min(minX, at.x);
                maxX = Mathf.Max(maxX, at.x);
                minZ = Mathf.Min(minZ, at.z);
                maxZ = Mathf.Max(maxZ, at.z);
            }
            if (!any)
            {
                right = 1f;
                ahead = 1f;
                return;
            }
            // Example: snap points at x -1 and 1, all at z 0, give right 2 and ahead 0, provided
            // DragBuildMath.Thin is above 0.
            right = maxX - minX >= DragBuildMath.Thin ? maxX - minX : 0f;
            ahead = maxZ - minZ >= DragBuildMath.Thin ? maxZ - minZ : 0f;
        }

        // Each hint once a session.
        private static void Tell(Player player, string id, string text)
        {
            // HashSet.Add is false for an id already there, so each hint shows once until Forget.
            if (Told.Add(id))
            {
                player.Message(MessageHud.MessageType.TopLeft, text);
            }
        }
    }
}
