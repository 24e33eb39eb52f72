using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A pressure plate: something with feet has to stand on it to open nearby doors and call
    /// nearby lifts.
    /// </summary>
    internal sealed class PlatePiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// These keys name values stored on the plate's ZDO and shared by every client; renaming
        /// one loses what saved plates were set to.
        /// </summary>
        internal const string OnKey = "MP_plate_on";
        internal const string RadiusKey = "MP_plate_r";
        internal const string DoorsKey = "MP_plate_d";
        internal const string HoldKey = "MP_plate_h";
        internal const string DelayKey = "MP_plate_w";
        internal const string FlagsKey = "MP_plate_f";

        /// <summary>
        /// Bit flags held together under FlagsKey; RPC_Set keeps only the low six bits, which are
        /// exactly these.
        /// </summary>
        internal const int Toggle = 1;
        internal const int Invert = 2;
        internal const int Players = 4;
        internal const int Companions = 8;
        internal const int Tames = 16;
        internal const int Strangers = 32;
        internal const int DefaultFlags = Players;

        /// <summary>
        /// The radius, door, hold and delay settings are stored as indices into the tables below,
        /// not as metres or seconds.
        /// </summary>
        internal const int DefaultRadius = 1;
        internal const int DefaultDoors = 2;
        internal const int DefaultHold = 2;

        /// <summary>Nothing by default, so a plate works at once.</summary>
        internal const int DefaultDelay = 0;

        // Five times a second, which is plenty for a plate, and sparse enough that every plate
        // in the world is not a scan of every body in it each frame.
        private const float Beat = 0.2f;

        // How long the doors are re-asserted after a change.
        private const float Reassert = 4f;

        // How far the face sinks when it goes on, so the plate reads as pressed.
        private const float Press = 0.03f;

        /// <summary>
        /// Get clamps each stored index to its table, so shortening a table moves stored settings
        /// onto its last entry rather than outside it.
        /// </summary>
        internal static readonly float[] Radii = { 0.5f, 1.0f, 1.5f, 2.0f, 3.0f };
        internal static readonly float[] DoorRadii = { 2.0f, 3.0f, 4.0f, 6.0f, 8.0f };
        internal static readonly float[] Holds = { 1.0f, 2.0f, 3.0f, 5.0f, 10.0f, 20.0f };
        internal static readonly float[] Delays = { 0.0f, 0.5f, 1.0f, 2.0f, 5.0f };

        /// <summary>
        /// Every plate that woke with a ZDO; a plate is added only in Awake and removed in
        /// OnDestroy.
        /// </summary>
        internal static readonly List<PlatePiece> All = new List<PlatePiece>();

        private ZNetView _nview;
        private Piece _piece;
        private readonly List<Transform> _looks = new List<Transform>();
        private readonly List<Vector3> _rest = new List<Vector3>();
        private bool _shownOn;
        private float _next;
        /// <summary>
        /// Negative means nobody was on the plate at the last beat.
        /// </summary>
        private float _since = -1f;
        private bool _wasPressed;
        private float _lastPressed;
        private float _assertUntil;

        // Who stands here now, and who stood here at the last press.
        private readonly List<long> _ids = new List<long>(8);
        private readonly List<long> _pressIds = new List<long>(8);

        // Everybody alive, measured once per frame for all plates.
        private static readonly List<Character> Standing = new List<Character>(64);
        private static readonly List<Vector3> StandingAt = new List<Vector3>(64);
        /// <summary>
        /// The frame these lists were last filled on, so every plate in one frame shares one pass
        /// over all characters.
        /// </summary>
        private static int _standingFrame = -1;

        internal bool Live
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        internal ZNetView View
        {
            get { return _nview; }
        }

        internal Piece Piece
        {
            get { return _piece; }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }
            // Registered on every client, and only the owner acts on a call, in RPC_Set.
            _nview.Register<int, int>("MP_PlateSet", RPC_Set);
            // The visible faces, remembered where they rest so they can be pressed down.
            foreach (string name in new[] { "New", "Worn", "Broken" })
            {
                Transform face = transform.Find(name);
                if (face != null)
                {
                    _looks.Add(face);
                    _rest.Add(face.localPosition);
                }
            }
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        // One setting: what it is set to, clamped.
        internal int Get(string key, int fallback, int count)
        {
            if (!Live)
            {
                return fallback;
            }
            // A stored value past either end of the table, from an older build or a bad message,
            // is pulled back to the nearest real entry.
            return Mathf.Clamp(_nview.GetZDO().GetInt(key, fallback), 0, count - 1);
        }

        internal int Flags
        {
            get { return Live ? _nview.GetZDO().GetInt(FlagsKey, DefaultFlags) : DefaultFlags; }
        }

        internal float Radius
        {
            get { return Radii[Get(RadiusKey, DefaultRadius, Radii.Length)]; }
        }

        internal float DoorRadius
        {
            get { return DoorRadii[Get(DoorsKey, DefaultDoors, DoorRadii.Length)]; }
        }

        internal float HoldSeconds
        {
            get { return Holds[Get(HoldKey, DefaultHold, Holds.Length)]; }
        }

        internal float DelaySeconds
        {
            get { return Delays[Get(DelayKey, DefaultDelay, Delays.Length)]; }
        }

        private void Update()
        {
            if (!Live)
            {
                return;
            }
            // The face on every client, held-down or popped back up.
            bool pressed = _nview.GetZDO().GetBool(OnKey, false);
            // Only moves the faces when the stored state changes, not each frame.
            if (pressed != _shownOn)
            {
                _shownOn = pressed;
                for (int i = 0; i < _looks.Count; i++)
                {
                    if (_looks[i] != null)
                    {
                        _looks[i].localPosition = _rest[i] - (pressed ? Vector3.up * Press : Vector3.zero);
                    }
                }
            }
            // Only the ZDO's owner decides the state, so only one client writes it; the others
            // just show it.
            if (!_nview.IsOwner() || !PackDoors.PlatesOn || Time.time < _next)
            {
                return;
            }
            _next = Time.time + Beat;
            try
            {
                Think();
            }
            catch (Exception ex)
            {
                // One bad beat is not allowed to stop the plate from ever being looked at again.
                _next = Time.time + 5f;
                Plugin.Log.LogWarning("A pressure plate skipped a beat. " + ex.Message);
            }
        }

        private void Think()
        {
            ZDO zdo = _nview.GetZDO();
            int mask = Flags;
            Vector3 pos = transform.position;
            // Scan also refills _ids, which the press handling below copies.
            bool on = Scan(pos, Radius, mask);
            float now = Time.time;

            if (on)
            {
                if (_since < 0f)
                {
                    _since = now;
                }
            }
            else
            {
                _since = -1f;
            }
            // With a delay of 2 seconds, a body has to stay on for four beats in a row before this
            // turns true; stepping off starts the count again.
            bool pressed = on && now - _since >= DelaySeconds;
            bool was = zdo.GetBool(OnKey, false);
            bool output = was;
            if ((mask & Toggle) != 0)
            {
                // Once per press, so a body standing on it does not switch it back and forth.
                if (pressed && !_wasPressed)
                {
                    output = !output;
                }
            }
            else
            {
                if (pressed)
                {
                    output = true;
                    // Restamped on every beat while pressed, so the hold time counts from when the
                    // last body stepped off.
                    _lastPressed = now;
                }
                else if (output && now - _lastPressed >= HoldSeconds)
                {
                    output = false;
                }
            }
            // A new press is the change from not pressed to pressed, so lifts are called once per
            // press however long someone stands there.
            if (pressed && !_wasPressed)
            {
                // The bodies on this press, kept for the doors, then the lifts called.
                _pressIds.Clear();
                _pressIds.AddRange(_ids);
                CallLifts(pos);
            }
            _wasPressed = pressed;
            if (output != was)
            {
                zdo.Set(OnKey, output);
                // The doors are set for the next four seconds of beats, not just once.
                _assertUntil = now + Reassert;
            }
            // And held for a moment afterwards, so the doors keep the state the plate is in.
            if (now < _assertUntil)
            {
                bool open = (mask & Invert) != 0;
                // Invert swaps which state shuts the doors: normally output on opens them, with
                // Invert it shuts them.
                bool shut = output != open;
                bool strangers = (mask & Strangers) != 0 && PackDoors.StrangersOn;
                var creator = _piece != null ? _piece.GetCreator() : 0L;
                // Unless strangers are let through, a door set by a press must also allow one of
                // those who pressed it.
                bool needVisitor = shut && !open && !strangers;
                DoorAssist.SetDoors(pos, DoorRadius, shut,
                    door => DoorAllowed(door, creator, needVisitor));
            }
        }

        /// <summary>
        /// Whether a door may be worked by this plate, for its builder and, when needed, for one
        /// of those who pressed it.
        /// </summary>
        private bool DoorAllowed(Door door, long creator, bool needVisitor)
        {
            if (door == null)
            {
                // A null door is let through here and left to SetDoors.
                return true;
            }
            if (PieceAccess.On && !AccessAllows(door, creator, needVisitor))
            {
                return false;
            }
            if (!door.m_checkGuardStone)
            {
                return true;
            }
            Vector3 at = door.transform.position;
            if (!DoorPieces.WardAllows(at, creator))
            {
                return false;
            }
            // The builder alone decides only when doors are shut or strangers are let in.
            if (!needVisitor)
            {
                return true;
            }
            // One of those who pressed the plate has to be allowed by the ward too.
            foreach (long id in _pressIds)
            {
                if (DoorPieces.WardAllows(at, id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The per-piece access answer for the door, given for the plate's builder and, when
        /// needed, for any of those who pressed it.
        /// </summary>
        private bool AccessAllows(Door door, long creator, bool needVisitor)
        {
            if (!PieceAccess.MayUse(door, creator))
            {
                return false;
            }
            if (!needVisitor)
            {
                return true;
            }
            ZNetView view = PieceAccess.ViewOf(door);
            foreach (long id in _pressIds)
            {
                if (PieceAccess.Verdict(view, id) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls the lifts near the plate to its height, where someone who pressed it is allowed
        /// by the lift's ward, or strangers are let through.
        /// </summary>
        private void CallLifts(Vector3 pos)
        {
            if (!PackDoors.LiftsOn || LiftPiece.All.Count == 0)
            {
                return;
            }
            bool strangers = (Flags & Strangers) != 0 && PackDoors.StrangersOn;
            // Lifts are looked for a metre and a half past the door reach, and within 40 metres up
            // or down.
            float near = DoorRadius + 1.5f;
            foreach (LiftPiece lift in LiftPiece.All)
            {
                if (lift == null || !lift.Live)
                {
                    continue;
                }
                Vector3 lpos = lift.transform.position;
                if (Utils.DistanceXZ(lpos, pos) > near || Mathf.Abs(lpos.y - pos.y) > 40f)
                {
                    continue;
                }
                // One allowed presser is all a lift needs to be called.
                bool mine = strangers;
                // With strangers let through, the loop ends at once and the lift is called for
                // anyone.
                foreach (long id in _pressIds)
                {
                    if (mine)
                    {
                        break;
                    }
                    mine = DoorPieces.WardAllows(lpos, id);
                }
                if (!mine)
                {
                    continue;
                }
                // The plate's own ZDO ID is passed with its height.
                lift.CallFrom(_nview.GetZDO().m_uid, pos.y);
            }
        }

        // Looked at once per frame however many plates there are.
        private static void Look()
        {
            int frame = Time.frameCount;
            if (frame == _standingFrame)
            {
                return;
            }
            _standingFrame = frame;
            Standing.Clear();
            StandingAt.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Dead characters never enter the shared list, so no plate counts one as standing.
                if (c == null || c.IsDead())
                {
                    continue;
                }
                Standing.Add(c);
                StandingAt.Add(c.transform.position);
            }
        }

        // Whether anybody the flags count is standing on the plate, collecting who they stand for.
        private bool Scan(Vector3 pos, float radius, int flags)
        {
            _ids.Clear();
            bool any = false;
            var creator = _piece != null ? _piece.GetCreator() : 0L;
            Look();
            for (int i = 0; i < Standing.Count; i++)
            {
                Character c = Standing[i];
                if (c == null || c.IsDead())
                {
                    continue;
                }
                Vector3 at = StandingAt[i];
                float height = at.y - pos.y;
                // A body clear of the plate is not pressing it by being near it.
                if (height < -0.6f || height > 1.2f || Utils.DistanceXZ(at, pos) > radius)
                {
                    continue;
                }
                if (c.IsPlayer())
                {
                    if ((flags & Players) != 0)
                    {
                        Player p = c as Player;
                        // A player with no ID does not press the plate at all.
                        long id = p != null ? p.GetPlayerID() : 0L;
                        if (id != 0L)
                        {
                            _ids.Add(id);
                            any = true;
                        }
                    }
                }
                else if (CompanionFight.IsCompanion(c))
                {
                    if ((flags & Companions) != 0)
                    {
                        // A companion stands for its owner, so the door and ward checks are made
                        // for the owner.
                        _ids.Add(CompanionSense.OwnerId(c.GetComponent<ZNetView>()));
                        any = true;
                    }
                }
                else if (c.IsTamed() && (flags & Tames) != 0)
                {
                    // A tame counts as the plate builder's.
                    _ids.Add(creator);
                    any = true;
                }
            }
            return any;
        }

        private void RPC_Set(long sender, int key, int value)
        {
            if (!Live || !_nview.IsOwner())
            {
                return;
            }
            long player = DoorPieces.PlayerOf(sender);
            // Settings only change for a sender allowed to edit this piece.
            if (!DoorPieces.MayEdit(_piece, player))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            switch (key)
            {
                case 0:
                    zdo.Set(RadiusKey, Mathf.Clamp(value, 0, Radii.Length - 1));
                    break;
                case 1:
                    zdo.Set(DoorsKey, Mathf.Clamp(value, 0, DoorRadii.Length - 1));
                    break;
                case 2:
                    zdo.Set(HoldKey, Mathf.Clamp(value, 0, Holds.Length - 1));
                    break;
                case 3:
                    zdo.Set(DelayKey, Mathf.Clamp(value, 0, Delays.Length - 1));
                    break;
                case 4:
                    int old = zdo.GetInt(FlagsKey, DefaultFlags);
                    int flags = value & 63;
                    // Only the builder may change whether strangers are let through.
                    if (_piece == null || (_piece.GetCreator() != player && _piece.GetCreator() != 0L))
                    {
                        flags = (flags & ~Strangers) | (old & Strangers);
                    }
                    zdo.Set(FlagsKey, flags);
                    // Leaving toggle mode clears the output, so a plate left on by a toggle does
                    // not stay on.
                    if ((flags & Toggle) == 0 && (old & Toggle) != 0)
                    {
                        zdo.Set(OnKey, false);
                    }
                    // The doors are re-set after any change of flags so they follow a new Invert
                    // at once.
                    _assertUntil = Time.time + Reassert;
                    break;
            }
        }

        /// <summary>
        /// Goes to the owner, which checks the sender before storing anything.
        /// </summary>
        internal void Send(int key, int value)
        {
            if (Live)
            {
                _nview.InvokeRPC("MP_PlateSet", key, value);
            }
        }

        // Interactable

        public string GetHoverText()
        {
            if (!Live)
            {
                return "";
            }
            string text = Loc.T("doors_plate_name");
            if (!PackDoors.PlatesOn)
            {
                return text + "\n" + Loc.T("doors_plates_off");
            }
            text += "\n" + Loc.T(_nview.GetZDO().GetBool(OnKey, false) ? "doors_plate_pressed" : "doors_plate_waiting");
            if (Player.m_localPlayer != null && DoorPieces.MayEdit(_piece, Player.m_localPlayer.GetPlayerID()))
            {
                text += "\n" + Localization.instance.Localize(DoorPieces.Key(false)) + Loc.T("doors_settings");
            }
            return text;
        }

        public string GetHoverName()
        {
            return Loc.T("doors_plate_name");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player working it with a single press opens the panel; a hold does
            // nothing.
            if (hold || !Live || user != Player.m_localPlayer)
            {
                return false;
            }
            if (!PackDoors.PlatesOn)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("doors_plates_off"));
                return true;
            }
            if (!DoorPieces.MayEdit(_piece, Player.m_localPlayer.GetPlayerID()))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("doors_no_edit"));
                return true;
            }
            DoorsPanel.OpenPlate(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
