using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;


namespace CysaRa.Content
{
    /// <summary>
    /// Grab and glue. The rune hand picks up the piece it is aimed at and
    /// carries it as the build ghost. Attack sets it down where the ghost
    /// stands, the grab key or a cancel puts it back. The host answers each
    /// move by request id before anything is shown as moved.
    /// </summary>
    internal static class GrabCarry
    {
        // ---------------------------------------------------------------------
        //  State
        // ---------------------------------------------------------------------

        private sealed class Carry
        {
            /// <summary>The network id of the piece being carried.</summary>
            public ZDOID Id;

            public Piece Original;
            public Piece Prefab;
            public Vector3 From;
            public Quaternion FromTurn;

            /// <summary>The piece the player had selected before the carry.</summary>
            public Piece WasSelected;

            public int WasTurns;
            public float WasPitch;
            public float WasRoll;
            public float WasSize;

            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private sealed class Pending
        {
            public int Request;
            public ZDOID Id;
            public Vector3 From;
            public Quaternion FromTurn;
            public Vector3 To;
            public Quaternion ToTurn;
            public float Until;
            public bool Back;
            public bool Glue;
            public Piece Prefab;
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        private static Carry _carry;
        private static Pending _pending;
        private static int _request;

        internal static BepInEx.Configuration.ConfigEntry<KeyboardShortcut> Key;
        internal static bool PilotGrab;
        internal static bool PilotAttack;
        internal static bool PilotPlace;
        internal static bool PilotCancel;
        internal static bool PilotUndo;

        /// <summary>
        /// The piece the verifier points at. The next begin takes it instead
        /// of the piece the camera aims at.
        /// </summary>
        internal static Piece PilotTarget;

        internal static string LastSaid;
        private static bool _broken;

        internal static bool Carrying
        {
            get { return _carry != null; }
        }

        /// <summary>
        /// A move has been asked for and the host has not answered yet. It
        /// gives up after AnswerSeconds.
        /// </summary>
        internal static bool Waiting
        {
            get { return _pending != null; }
        }

        internal static Piece Carried
        {
            get { return _carry == null ? null : _carry.Original; }
        }


        // ---------------------------------------------------------------------
        //  Housekeeping
        // ---------------------------------------------------------------------

        /// <summary>Forget our side. The pieces are already where they are.</summary>
        internal static void Forget()
        {
            // Every hidden list is shown again before the state is dropped, or those pieces would
            // stay invisible.
            Unhide(_carry?.Hidden);
            Unhide(_pending?.Hidden);
            Unhide(Lingering);
            _carry = null;
            _pending = null;
            // A leftover swallow would eat the next real Remove press.
            _swallowRemove = false;
        }

        private static void Say(Player player, string text)
        {
            LastSaid = text;
            player.Message(MessageHud.MessageType.Center, text);
        }

        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

        private static readonly AccessTools.FieldRef<Player, float> LastToolUse =
            SafeAccess.FieldRef<Player, float>("m_lastToolUseTime");

        private static readonly AccessTools.FieldRef<Player, float> PlacePressed =
            SafeAccess.FieldRef<Player, float>("m_placePressedTime");

        private static readonly AccessTools.FieldRef<Player, float> RemovePressed =
            SafeAccess.FieldRef<Player, float>("m_removePressedTime");

        private static readonly AccessTools.FieldRef<Player, int> RayMask =
            SafeAccess.FieldRef<Player, int>("m_placeRayMask");

        /// <summary>Setting a piece down costs the stamina building it costs.</summary>
        private static readonly Func<Player, float> BuildStamina =
            SafeAccess.Call<Func<Player, float>>(typeof(Player), "GetBuildStamina");

        private static string Name(Piece piece)
        {
            return Localization.instance == null || piece == null
                ? (piece == null ? "" : piece.m_name)
                : Localization.instance.Localize(piece.m_name);
        }

        private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }

        /// <summary>
        /// A menu, the console, chat or the build menu has the input.
        /// </summary>
        private static bool Typing()
        {
            return Ui.Busy() || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || Hud.IsPieceSelectionVisible() || Hud.InRadial();
        }

        private static bool Ready(Player player, bool handOnly = true)
        {
            if (player == null || player.IsDead() || !player.InPlaceMode() || Typing()
                || Blueprints.Placing || DragBuild.Dragging || BuildModCompat.Editing())
            {
                return false;
            }

            // Grabbing needs the rune hand; otherwise any build tool will do.
            ItemDrop.ItemData right = GameAccess.RightItem(player);
            return handOnly
                ? RuneHand.Is(right)
                : right != null && right.m_shared != null
                    && right.m_shared.m_buildPieces != null;
        }


        // ---------------------------------------------------------------------
        //  F3 and the box
        // ---------------------------------------------------------------------

        internal static void Tick(Player player)
        {
            // After one exception the feature stays off until restart, so a failing frame cannot
            // throw every frame.
            if (_broken) { return; }

            try
            {
                Glue.Tick();

                // Pieces left hidden after a move show again once their time is up.
                if (Lingering.Count > 0 && Time.time > _afterUntil) { Unhide(Lingering); }

                // The pending request is dropped after its deadline; a late answer then fails the
                // request id check in Answer and is ignored.
                if (_pending != null && Time.time > _pending.Until)
                {
                    // Nobody answered. Show the piece again where it is.
                    Unhide(_pending.Hidden);
                    _pending = null;
                    Say(player, Loc.T("grab_no_answer"));
                }

                // A different tool, a death, or a build that refuses to
                // follow the hand: the piece goes back and nothing moved.
                if (_carry != null && (!Glue.On || !Ready(player)
                    || _carry.Original == null || player.GetSelectedPiece() != _carry.Prefab))
                {
                    Cancel(player, false);
                }

                // What we just put down comes back, whatever the hand holds.
                bool undo = PilotUndo || BuildUndo.Pressed();
                PilotUndo = false;
                // Undo only runs when nothing is held or awaited, since an undo is itself a move
                // request and only one may be pending.
                if (undo && _carry == null && _pending == null
                    && (Glue.On || DragBuild.On) && Ready(player, false))
                {
                    BuildUndo.Undo(player);
                }

                // The grab key picks a piece up, or puts the held one back.
                bool press = PilotGrab || Pressed(Key);
                PilotGrab = false;
                if (!press || !Glue.On) { return; }

                // With a piece held, the grab key puts it back instead of picking another.
                if (_carry != null) { Cancel(player, true); return; }
                if (_pending == null && Ready(player)) { Begin(player); }
            }
            catch (Exception ex)
            {
                Break(ex);
            }
        }

        private static void Break(Exception ex)
        {
            _broken = true;
            Plugin.Log.LogError("Grab and glue tripped up and is off until the game restarts. "
                + "Normal building works as always. " + ex);
            try { Forget(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Why a piece may not be picked up, as a text key, or null when it may.
        /// </summary>
        internal static string Refused(Player player, Piece piece, bool flash = true)
        {
            ZNetView view = piece != null ? piece.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) { return "grab_nothing"; }
            // Only prefabs the glue side allows to move may be grabbed; an unknown prefab counts
            // as not movable.
            if (!Glue.Movable(ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null))
            {
                return "grab_not_this";
            }
            // A piece being moved or a container somebody has open stays put.
            Container own = piece.GetComponentInChildren<Container>();
            if (Glue.Busy(zdo) || (own != null && own.IsInUse())) { return "grab_in_use"; }

            // The admin check can be turned off by the verifier so the non-admin rules can be
            // tested on an admin.
            bool admin = !Glue.PilotNotAdmin && AdminPanel.LocalAdmin();
            if (!admin)
            {
                string mode = Glue.Mode;
                if (mode == "Admins only") { return "grab_admins"; }
                // A creator of zero marks a piece no player built, which only admins may move.
                if (piece.GetCreator() == 0L) { return "grab_world"; }
                if (mode == "Your own pieces" && piece.GetCreator() != player.GetPlayerID())
                {
                    return "grab_not_yours";
                }
                // The ward check runs last among the ownership rules and may flash the ward when
                // flash is set.
                if (!PrivateArea.CheckAccess(piece.transform.position, 0f, flash, false))
                {
                    return "grab_ward";
                }
            }

            // Nothing that holds up another piece or a player comes off.
            return RestingOn(piece) ? "grab_resting" : StoodOn(piece) ? "grab_stood_on" : null;
        }

        /// <summary>
        /// One box round every enabled, solid collider the piece has.
        /// </summary>
        private static bool Box(Piece piece, out Bounds box)
        {
            box = default(Bounds);
            bool any = false;
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) { continue; }
                if (!any) { box = collider.bounds; any = true; }
                else { box.Encapsulate(collider.bounds); }
            }
            return any;
        }

        /// <summary>
        /// Another piece with wear sitting on top of this one, which would be
        /// left hanging in the air.
        /// </summary>
        internal static bool RestingOn(Piece piece)
        {
            Bounds box;
            if (!Box(piece, out box)) { return false; }

            // The box is widened a little sideways and upward so a piece resting right on the top
            // face touches it.
            Collider[] over = Physics.OverlapBox(box.center,
                box.extents + new Vector3(0.1f, 0.15f, 0.1f), Quaternion.identity,
                LayerMask.GetMask("piece", "piece_nonsolid"));
            HashSet<Piece> seen = new HashSet<Piece>();
            foreach (Collider hit in over)
            {
                Piece other = hit != null ? hit.GetComponentInParent<Piece>() : null;
                // A piece with several colliders is checked once, and only pieces with wear, which
                // can fall, count.
                if (other == null || other == piece || !seen.Add(other)
                    || other.GetComponent<WearNTear>() == null) { continue; }

                Bounds top;
                if (!Box(other, out top)) { continue; }

                // Above it and settling on it, not beside it or hanging off
                // the edge below.
                if (top.center.y > box.center.y + 0.2f && top.min.y > box.min.y + 0.2f)
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly List<Character> Near = new List<Character>();

        /// <summary>
        /// Another player standing on it. Lifting the floor they stand on
        /// would not put them back where they were.
        /// </summary>
        private static bool StoodOn(Piece piece)
        {
            Bounds box;
            if (!Box(piece, out box)) { return false; }

            // The test box starts half a unit higher and is one unit taller, so a player standing
            // on the top face falls inside it.
            Bounds sitting = new Bounds(box.center + Vector3.up * 0.5f,
                box.size + new Vector3(0.2f, 1f, 0.2f));
            Near.Clear();
            // The search radius covers the box's half diagonal plus three units, so large pieces
            // still find players standing near their edges.
            Character.GetCharactersInRange(box.center, 3f + box.extents.magnitude, Near);
            bool found = false;
            foreach (Character character in Near)
            {
                // The local player is skipped; only other players standing on the piece block the
                // grab.
                if (character == null || !character.IsPlayer() || character == Player.m_localPlayer)
                {
                    continue;
                }
                if (sitting.Contains(character.transform.position)) { found = true; break; }
            }
            Near.Clear();
            return found;
        }

        /// <summary>
        /// The piece the box is pointed at. The verifier posts its target
        /// because a camera cannot be put in the right spot by a test
        /// harness; people aim with the camera.
        /// </summary>
        private static Piece Target(Player player)
        {
            // A posted target is used once and then cleared, so later grabs go back to the camera
            // aim.
            if (PilotTarget != null)
            {
                Piece chosen = PilotTarget;
                PilotTarget = null;
                return chosen;
            }
            return HammerCopy.Aimed(player);
        }

        private static void Begin(Player player)
        {
            Piece piece = Target(player);
            if (piece == null)
            {
                // With nothing aimed at, the key may instead unglue a contraption.
                if (Contraptions.TryUnglue(player)) { return; }
                Say(player, Loc.T("grab_nothing"));
                return;
            }

            string text = Name(piece);
            string refused = Refused(player, piece);
            if (refused != null) { Say(player, Loc.T(refused, text)); return; }

            Carry carry = new Carry
            {
                Id = piece.GetComponent<ZNetView>().GetZDO().m_uid,
                Original = piece,
                From = piece.transform.position,
                FromTurn = piece.transform.rotation,
                WasSelected = player.GetSelectedPiece(),
                WasTurns = HammerCopy.TurnsOf(player),
                WasPitch = PieceTilt.Pitch,
                WasRoll = PieceTilt.Roll,
                WasSize = PieceScale.Size
            };

            Piece prefab;
            string failed = HammerCopy.SelectLike(player, piece, out prefab);
            // Selecting failed, so any partial selection is released and no carry is kept.
            if (failed != null)
            {
                // The piece cannot be selected for building: back it goes.
                HammerCopy.Release(player);
                Say(player, Loc.T(failed, text));
                return;
            }

            carry.Prefab = prefab;
            // The piece stays in the world but is drawn hidden; only renderers already on are
            // hidden, so Unhide turns back on only what was turned off.
            Hide(piece, carry.Hidden);
            _carry = carry;
            // The tool use time is set so the grab press does not also swing the tool.
            Hold(player);
            player.Message(MessageHud.MessageType.TopLeft,
                Loc.T("grab_hint", text, RuneHand.AttackName(), RuneHand.BackName()));
            Plugin.Detail("Grab and glue picked up " + Utils.GetPrefabName(piece.gameObject)
                + " " + carry.Id + ".");
        }

        private static void Hide(Piece piece, List<Renderer> into)
        {
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>())
            {
                // Renderers that were already off are left out so showing the piece again keeps
                // them off.
                if (renderer == null || !renderer.enabled) { continue; }
                renderer.enabled = false;
                into.Add(renderer);
            }
        }

        private static void Unhide(List<Renderer> hidden)
        {
            if (hidden == null) { return; }
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null) { renderer.enabled = true; }
            }
            hidden.Clear();
        }

        /// <summary>
        /// Marks the tool as just used, so the game does not swing it while
        /// the carry owns the input.
        /// </summary>
        private static void Hold(Player player)
        {
            if (LastToolUse != null) { LastToolUse(player) = Time.time; }
        }

        /// <summary>
        /// Back to the piece, the turn, the tilt and the size the player had
        /// before the carry.
        /// </summary>
        private static void Restore(Player player, Carry carry)
        {
            // The old selection is put back only if the player still has the carry prefab
            // selected, so a piece the player chose since is left alone.
            if (carry.WasSelected != null && carry.WasSelected != carry.Prefab
                && player.InPlaceMode() && player.GetSelectedPiece() == carry.Prefab)
            {
                player.SetSelectedPiece(carry.WasSelected);
            }
            HammerCopy.SetTurns(player, carry.WasTurns);
            PieceTilt.Adopt(Quaternion.Euler(carry.WasPitch, 0f, carry.WasRoll));
            PieceScale.Adopt(carry.WasSize);
            HammerCopy.Release(player);
        }

        private static void Cancel(Player player, bool said)
        {
            // The carry is cleared before anything else, so a second Cancel, or a Tick during
            // Restore, finds nothing and returns.
            Carry carry = _carry;
            _carry = null;
            if (carry == null) { return; }

            Unhide(carry.Hidden);
            Restore(player, carry);
            if (said)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("grab_cancel", Name(carry.Prefab)));
            }
        }

        // ---------------------------------------------------------------------
        //  While the box is out
        // ---------------------------------------------------------------------

        private static bool _eatPlace;
        private static bool _eatRemove;
        private static bool _confirm;
        private static bool _swallowRemove;
        private static bool _pick;

        /// <summary>
        /// Runs before the game reads placement input and decides from this
        /// frame's keys what the carry takes.
        /// </summary>
        internal static void Before(Player player, bool takeInput)
        {
            _eatPlace = false;
            _eatRemove = false;
            _confirm = false;
            _pick = false;
            if (_broken) { return; }

            try
            {
                bool cancel = PilotCancel || Keys.ButtonDown("Remove")
                    || Keys.ButtonDown("Block") || Keys.ButtonDown("SecondaryAttack");
                PilotCancel = false;

                bool attack = PilotAttack || Keys.ButtonDown("Attack");
                PilotAttack = false;
                // Attack with nothing held starts a grab, but Begin waits for After so it runs
                // once the game has finished this frame's placement.
                if (_carry == null && _pending == null && takeInput && attack && Glue.On
                    && Ready(player) && !Ultrahand.TakesAttack(player))
                {
                    _pick = true;
                    _eatPlace = true;
                    Hold(player);
                }

                // The Remove press that cancelled is eaten until the key is up.
                if (_swallowRemove && takeInput && (Keys.ButtonUp("Remove") || !Keys.Button("Remove")))
                {
                    _swallowRemove = false;
                    Hold(player);
                    _eatRemove = true;
                }

                // Place and remove are eaten every frame of a carry, so the game never builds or
                // removes with the carry ghost.
                if (_carry == null || !takeInput) { return; }

                Hold(player);
                _eatPlace = true;
                _eatRemove = true;

                // Setting _swallowRemove here keeps the same Remove press from deleting something
                // on the frames after the cancel.
                if (cancel)
                {
                    _swallowRemove = true;
                    Cancel(player, true);
                    return;
                }

                if (PilotPlace || Keys.ButtonDown("Attack"))
                {
                    PilotPlace = false;
                    _confirm = true;
                }
            }
            catch (Exception ex)
            {
                Break(ex);
            }
        }

        /// <summary>
        /// The confirm runs here, after the game has seen the press. A
        /// prefix that builds the piece first would leave it standing with
        /// the ghost still open on top of it.
        /// </summary>
        internal static void After(Player player)
        {
            if (_broken) { return; }

            try
            {
                if (_pick)
                {
                    _pick = false;
                    Begin(player);
                    Hold(player);
                }

                // The game compares these press times against the current time to decide whether a
                // place or remove happened, so pushing them far into the past makes this frame's
                // press count as never made.
                if (_eatPlace && PlacePressed != null) { PlacePressed(player) = -9999f; }
                if (_eatRemove && RemovePressed != null) { RemovePressed(player) = -9999f; }
                if (_confirm) { _confirm = false; Confirm(player); }
            }
            catch (Exception ex)
            {
                Break(ex);
            }
        }

        private static void Confirm(Player player)
        {
            Carry carry = _carry;
            GameObject ghost = Ghost != null ? Ghost(player) : null;
            // Only a visible ghost the game rates as valid may be used; nothing else is checked
            // before it.
            if (carry == null || ghost == null || !ghost.activeSelf || Status == null
                || Status(player) != Player.PlacementStatus.Valid)
            {
                Say(player, Loc.T("grab_cant_here", Name(carry != null ? carry.Prefab : null)));
                return;
            }

            // The piece still needs its crafting station in range, as when
            // building it.
            Piece prefab = carry.Prefab;
            // The station rule is skipped when the piece needs none, when it is waived, or when
            // the world has the no-workbench key.
            if (prefab.m_craftingStation != null && !DragBuild.Waived(player, prefab)
                && !CraftingStation.HaveBuildStationInRange(prefab.m_craftingStation.m_name, ghost.transform.position)
                && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)))
            {
                Say(player, Loc.T("grab_station", Localization.instance.Localize(prefab.m_craftingStation.m_name)));
                return;
            }

            // Without the stamina of the tool's swing nothing moves.
            ItemDrop.ItemData holding = GameAccess.RightItem(player);
            // A missing tool, shared data or attack counts as zero stamina.
            float lift = holding?.m_shared?.m_attack?.m_attackStamina ?? 0f;
            if (!FreeStaminaPatches.ToolCanGo(player, lift))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return;
            }

            // The ghost holds where and how the piece goes.
            Vector3 to = ghost.transform.position;
            Quaternion toTurn = ghost.transform.rotation;
            // A non-empty anchor means the spot is on a contraption, so the move goes as a glue
            // request.
            ZDOID anchor = Contraptions.Anchor(carry.Original, carry.From, carry.FromTurn, to, toTurn);
            // The carry is cleared before the request goes out so Tick does not cancel it and
            // unhide the piece while the move is in flight; the hidden renderers move over to the
            // pending request instead.
            _carry = null;

            Pending pending = new Pending
            {
                Request = ++_request,
                Id = carry.Id,
                From = carry.From,
                FromTurn = carry.FromTurn,
                To = to,
                ToTurn = toTurn,
                Until = Time.time + 5f,
                Glue = anchor != ZDOID.None,
                Prefab = carry.Prefab
            };
            // Ownership of the hidden renderers passes to the pending request, and the carry's
            // list is emptied so Restore and any later Unhide of the carry cannot show the piece
            // at its old spot early.
            pending.Hidden.AddRange(carry.Hidden);
            carry.Hidden.Clear();

            // The player's selection, turn, tilt and size come back as soon as the move is asked
            // for, not when it is answered.
            Restore(player, carry);
            _pending = pending;
            // Stamina is spent on asking, before the host answers, and is not given back on
            // refusal.
            if (BuildStamina != null) { player.UseStamina(BuildStamina(player)); }

            if (pending.Glue)
            {
                Contraptions.AskGlue(pending.Request, pending.Id,
                    pending.From, pending.FromTurn, pending.To, pending.ToTurn, anchor);
            }
            else
            {
                Glue.Send(pending.Request, pending.Id,
                    pending.From, pending.FromTurn, pending.To, pending.ToTurn);
            }

        }

        /// <summary>
        /// Asks to move a piece back to where it was before a move. Only
        /// when nothing is held and no answer is awaited.
        /// </summary>
        internal static void SendBack(Player player, ZDOID id, Vector3 now, Quaternion nowTurn,
            Vector3 back, Quaternion backTurn)
        {
            // Only one request may be awaited at a time, and a held piece must not be moved from
            // under the carry.
            if (!Glue.On || _carry != null || _pending != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("drag_undo_nothing"));
                return;
            }

            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Piece prefab = instance != null ? instance.GetComponent<Piece>() : null;
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("drag_undo_none"));
                return;
            }

            // An undo is sent as a plain move, never as glue, and is marked Back so the answer
            // does not record it as a new undo step.
            _pending = new Pending
            {
                Request = ++_request,
                Id = id,
                From = now,
                FromTurn = nowTurn,
                To = back,
                ToTurn = backTurn,
                Until = Time.time + 5f,
                Back = true,
                Prefab = prefab
            };
            Glue.Send(_pending.Request, id, now, nowTurn, back, backTurn);
        }

        // ---------------------------------------------------------------------
        //  Answers
        // ---------------------------------------------------------------------

        /// <summary>
        /// The host's answer to a move. A refusal shows the piece again where
        /// it was; a yes keeps the old spot hidden a little longer while the
        /// moved piece arrives.
        /// </summary>
        internal static void Answer(int request, string why, ZDOID id, Vector3 to, Quaternion toTurn)
        {
            // Ultrahand requests share this answer channel and are handled first.
            if (Ultrahand.Answer(request, why, id)) { return; }

            Pending pending = _pending;
            Player player = Player.m_localPlayer;
            // An answer to another request, or one arriving after the wait has expired, is
            // ignored.
            if (pending == null || pending.Request != request || player == null) { return; }

            _pending = null;
            string text = Name(pending.Prefab);
            // A non-null reason is a text key for the refusal; the piece is shown again where it
            // stood.
            if (why != null)
            {
                Unhide(pending.Hidden);
                Say(player, Loc.T(why, text));
                Plugin.Log.LogInfo("Grab and glue move of " + id + " was refused: " + why + ".");
                return;
            }

            // Anything still lingering from an earlier move is shown first, because the list holds
            // one move at a time and one shared deadline.
            Unhide(Lingering);
            Lingering.AddRange(pending.Hidden);
            pending.Hidden.Clear();
            // The old spot stays hidden for nine seconds after the yes, for example an answer at
            // 100 s keeps it hidden until 109 s, while the moved piece arrives over the network.
            _afterUntil = Time.time + 8f + 1f;

            if (pending.Back)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("grab_undone", text));
            }
            else if (pending.Glue)
            {
                Say(player, Loc.T("ct_glued", text));
                ZeldaTutorial.Mark(2);
            }
            else
            {
                // Only plain moves are remembered for undo, with the spot the host reported.
                BuildUndo.RememberMove(player, id, pending.From, pending.FromTurn, to, toTurn);
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("grab_moved", text));
            }

            pending.Prefab?.m_placeEffect?.Create(to, toTurn, null, 1f, -1);
        }

        internal const float AnswerSeconds = 5f;

        private static float _afterUntil;

        /// <summary>
        /// The placement ray hit the carried piece itself. Look again past it
        /// for the first thing it can be set on, within placing reach and not
        /// on a loose moving body.
        /// </summary>
        internal static void SkipCarried(Player player, ref bool result, ref Vector3 point,
            ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
        {
            Piece carried = Carried;
            if (!result || carried == null || piece != carried || GameCamera.instance == null
                || RayMask == null)
            {
                return;
            }

            Transform view = GameCamera.instance.transform;
            RaycastHit[] hits = Physics.RaycastAll(view.position, view.forward, 50f, RayMask(player));
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // first usable one is chosen.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            // From here the original hit is thrown away; if no later hit qualifies, the ray
            // reports nothing at all rather than the carried piece.
            result = false;
            point = Vector3.zero;
            normal = Vector3.zero;
            piece = null;
            heightmap = null;
            waterSurface = null;
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (collider == null || collider.GetComponentInParent<Piece>() == carried) { continue; }

                // A rigidbody counts as moving unless contraptions are on and it belongs to one,
                // so a glued build can still take a piece.
                bool moving = collider.attachedRigidbody != null
                    && (!Contraptions.On || collider.GetComponentInParent<Contraption>() == null);
                bool far = Vector3.Distance(player.GetEyePoint(), hit.point)
                    >= player.m_maxPlaceDistance + carried.m_extraPlacementDistance;
                // The first hit past the carried piece decides: a loose physics body or a point
                // out of reach ends the search with no hit, and farther hits are never tried.
                if (moving || far) { return; }

                result = true;
                point = hit.point;
                normal = hit.normal;
                piece = collider.GetComponentInParent<Piece>();
                heightmap = collider.GetComponent<Heightmap>();
                return;
            }
        }

        // Renderers of moved pieces, kept hidden at the old spot until
        // _afterUntil.
        private static readonly List<Renderer> Lingering = new List<Renderer>();
    }

    [HarmonyPatch]
    internal static class GrabCarryPatches
    {
        private static readonly int TickTiming = Timing.Part("Grab and glue after Player.Update");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void GrabTick(Player __instance)
        {
            // Only the local player drives the carry; other players' updates run through here as
            // well.
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            long started = Timing.Begin();
            try { GrabCarry.Tick(__instance); }
            finally { Timing.Add(TickTiming, started); }
        }

        /// <summary>
        /// High priority lets the carry read and clear this frame's keys before other prefixes see
        /// them.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void BeforePlacement(Player __instance, bool takeInput)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                GrabCarry.Before(__instance, takeInput);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static void AfterPlacement(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                GrabCarry.After(__instance);
            }
        }

        /// <summary>
        /// The carried piece is still in the world, so the placement ray finds
        /// it and the ghost would be set down where it already is. Skip it
        /// while it is carried.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static void SkipTheCarriedPiece(Player __instance,
            ref bool __result, ref Vector3 point, ref Vector3 normal,
            ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
        {
            if (__instance != null && __instance == Player.m_localPlayer && GrabCarry.Carrying)
            {
                GrabCarry.SkipCarried(__instance, ref __result, ref point, ref normal, ref piece,
                    ref heightmap, ref waterSurface);
            }
        }

        /// <summary>
        /// Nothing is removed while a piece is held or a move awaits its answer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static bool NeverRemoveWhileCarrying(Player __instance, ref bool __result)
        {
            // Returning false skips the game's removal and reports that nothing was removed.
            if (__instance == Player.m_localPlayer && (GrabCarry.Carrying || GrabCarry.Waiting))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
