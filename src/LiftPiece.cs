using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The lift has two parts. The pillar is the piece you place: it holds the settings. The
    // platform you stand on is a copy of it that we make at run time and move with a rigidbody,
    // so you rise with it instead of being dragged through the ledge as the floor comes up
    // under you.
    internal sealed class LiftPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Holds 0 or 1 only. Go writes it through the owner, and every client reads the target
        /// from it, so down is 0, also for a lift whose ZDO has never been set.
        /// </summary>
        internal const string StopKey = "MP_lift_stop";      // 1 once it is asked to go up
        internal const string FromKey = "MP_lift_from";      // where the ZDO says it started
        internal const string StartKey = "MP_lift_t0";       // when it set off, ms
        internal const string HeightKey = "MP_lift_h";
        internal const string SpeedKey = "MP_lift_s";

        /// <summary>
        /// Indices and not metres are kept in the ZDO, so a value that falls out of range is
        /// clamped to the table's ends by Get rather than becoming an odd height.
        /// </summary>
        internal const int DefaultHeight = 3;                // index into Heights: 4 m
        internal const int DefaultSpeed = 2;                 // index into Speeds: 1.5 m a second

        private const float PlateReach = 12f;                // how far off a plate may be and still call this lift

        internal static readonly float[] Heights = { 1f, 2f, 3f, 4f, 5f, 6f, 8f, 10f, 12f, 14f, 16f, 20f, 24f };
        internal static readonly float[] Speeds = { 0.5f, 1f, 1.5f, 2f, 3f };

        internal static readonly List<LiftPiece> All = new List<LiftPiece>();

        internal bool Live { get { return _nview != null && _nview.IsValid(); } }
        internal ZNetView View { get { return _nview; } }
        internal Piece Piece { get { return _piece; } }

        private ZNetView _nview;
        private Piece _piece;
        private GameObject _car;
        private Rigidbody _body;
        private BoxCollider _box;
        private Bounds _local;        // the intact pillar's own box, in the pillar's local frame
        private float _thick = 0.15f; // the platform's own height
        private float _shown;         // how far the platform has climbed, metres above the base
        private bool _placed;         // the platform has been put at a position at least once
        private bool _toldCarry;

        // What the platform can bump into. Reading the character list 50 times a second for
        // the sake of whoever may be standing on top is a poor trade, so this is refreshed now
        // and then only, and the list is searched instead of grown.
        private readonly List<Character> _near = new List<Character>();
        /// <summary>
        /// -1 makes the first Blocked call refresh the list straight away.
        /// </summary>
        private float _nearAt = -1f;
        private const float NearEvery = 0.1f;   // a tenth of a second: a step is 16 cm, so nobody quick enough to trust would be missed
        private const float NearMargin = 4f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_nview == null || _nview.GetZDO() == null) return;
            _nview.Register<int>("MP_LiftGo", RPC_Go);
            _nview.Register<int, int>("MP_LiftSet", RPC_Set);
            _nview.Register<ZDOID, int>("MP_LiftCall", RPC_Call);   // PackDoors sends a plate's ID; the lift finds the plate itself
            All.Add(this);
        }

        private void Start()
        {
            if (!Live) return;
            try { BuildCar(); }
            // If the platform cannot be made, the lift stays still rather than floating off
            // somewhere by itself. Without a collider the character still steps onto the
            // pillar's own block, which keeps its own collider.
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("A lift could not set up its platform, so it stays still. " + e.Message);
                if (_car != null) UnityEngine.Object.Destroy(_car);
                _car = null;
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_car != null) { UnityEngine.Object.Destroy(_car); _car = null; }
        }

        // ---- settings in the ZDO ----

        internal int Get(string key, int fallback, int count)
        {
            if (!Live) return fallback;
            // A stored index outside the table, from another client or from a changed table, is
            // clamped here. Heights[13] would otherwise throw, so this works as a bound on reads.
            int v = _nview.GetZDO().GetInt(key, fallback);
            // count must be at least 1; an empty table would clamp to -1 and the index would then
            // throw.
            return Mathf.Clamp(v, 0, count - 1);
        }

        internal float Height { get { return Heights[Get(HeightKey, DefaultHeight, Heights.Length)]; } }
        internal float Speed { get { return Speeds[Get(SpeedKey, DefaultSpeed, Speeds.Length)]; } }

        // How far above its resting place the platform climbs: the set height less the
        // platform's own thickness.
        internal float Travel { get { return Mathf.Max(0f, Height - _thick); } }

        internal bool Up { get { return Live && _nview.GetZDO().GetInt(StopKey, 0) != 0; } }

        private float Target { get { return Up ? Travel : 0f; } }

        // ---- the platform ----

        // A copy of the pillar, as it is being drawn: the same meshes at the same place and
        // size. WearNTear's own copy is apart from the pillar, as it is for every piece that
        // is knocked down, so it cannot be reused.
        private void BuildCar()
        {
            _local = LocalBounds();
            // The clamp keeps a tall or hollow collider from making the platform sit a metre up or
            // rest as a sliver. Travel reads _thick, so this must run before Estimate.
            _thick = Mathf.Clamp(_local.size.y, 0.05f, 1f);
            _car = new GameObject("MP_LiftCar");
            _car.layer = LayerMask.NameToLayer("vehicle");
            // The car is placed once at rest before the looks are copied. CopyLooks reads child
            // positions relative to the pillar, not the car, so the order only affects where the
            // car starts.
            _car.transform.SetPositionAndRotation(CarPos(0f), transform.rotation);
            CopyLooks();
            _box = _car.AddComponent<BoxCollider>();
            _box.center = _local.center;
            _box.size = _local.size;
            _body = _car.AddComponent<Rigidbody>();
            // Kinematic, so gravity and impacts never move it. Only MovePosition in FixedUpdate
            // does, and interpolation smooths it between those steps.
            _body.isKinematic = true;
            _body.useGravity = false;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _car.AddComponent<LiftCar>().Lift = this;
            // A lift that loads mid-move, or on a late joiner, starts where the shared start time
            // says it should be rather than at the bottom.
            _shown = Estimate();
            _placed = true;
            _car.transform.position = CarPos(_shown);
            _body.position = _car.transform.position;
        }

        // The box around all of the pillar's solid box colliders, in the pillar's own frame.
        // Without any, a flat 2 by 2 slab is assumed.
        private Bounds LocalBounds()
        {
            Bounds b = new Bounds();
            bool any = false;
            foreach (BoxCollider c in GetComponentsInChildren<BoxCollider>(false))
            {
                if (c == null || c.isTrigger) continue;
                Vector3 half = c.size * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0, 1 and 2 of i choose the minus or plus half on x, y and z, which walks
                    // all eight corners of the box.
                    Vector3 corner = c.center + new Vector3((i & 1) == 0 ? -half.x : half.x,
                                                            (i & 2) == 0 ? -half.y : half.y,
                                                            (i & 4) == 0 ? -half.z : half.z);
                    // The corners go through world space so that child rotations and scales are
                    // folded in. A rotated child collider still gets an axis-aligned local box
                    // around it.
                    Vector3 p = transform.InverseTransformPoint(c.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // The fallback is 0.15 m thick and sits just under the pivot, the same as the default
            // _thick.
            if (!any) b = new Bounds(new Vector3(0f, -0.07f, 0f), new Vector3(2f, 0.15f, 2f));
            return b;
        }

        // Is the renderer drawn by the pillar as it stands now?
        //
        // - The lift's own LODGroup draws cheaper rings for cameras that are far off. Only the
        //   nearest ring is copied; the renderers of the others are left out.
        //
        // - Renderers switched off below the intact model are not copied either.
        private void CopyLooks()
        {
            HashSet<Renderer> farRing = new HashSet<Renderer>();
            LODGroup lod = GetComponent<LODGroup>();
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                // The loop starts at 1, so LOD 0, the nearest ring, is kept and the others are
                // left out.
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null && System.Array.IndexOf(lods[0].renderers, r) < 0) farRing.Add(r);
            }

            WearNTear wnt = GetComponent<WearNTear>();
            Transform top = wnt != null && wnt.m_new != null ? wnt.m_new.transform : transform;
            foreach (MeshRenderer mr in top.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || farRing.Contains(mr)) continue;
                if (!Shown(mr.transform, top)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                GameObject look = new GameObject("look") { layer = _car.layer };
                look.transform.SetParent(_car.transform, false);
                // These positions are relative to the pillar, not the car. The car shares the
                // pillar's rotation, so the same local frame lines up, and only the vertical
                // offset differs.
                look.transform.localPosition = transform.InverseTransformPoint(mr.transform.position);
                look.transform.localRotation = Quaternion.Inverse(transform.rotation) * mr.transform.rotation;
                // lossyScale keeps the child's world size. Under a skewed or non-uniformly rotated
                // parent it can only approximate the shape.
                look.transform.localScale = mr.transform.lossyScale;
                look.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer m = look.AddComponent<MeshRenderer>();
                m.sharedMaterials = mr.sharedMaterials;
                m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                m.receiveShadows = true;
            }
        }

        private static bool Shown(Transform item, Transform top)
        {
            // activeSelf is walked only up to top, so the pillar's own active state does not hide
            // everything while it is being set up.
            for (Transform t = item; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // Where the platform stands for a given climb: straight above the pillar, a platform's
        // thickness up plus the climb.
        private Vector3 CarPos(float travel)
        {
            return transform.position + Vector3.up * (_thick + travel);
        }

        // Where the platform is in its move. The ZDO only says that it should be somewhere, so
        // this is worked out from when it set off rather than stored every frame.
        private float Estimate()
        {
            if (!Live) return 0f;
            ZDO z = _nview.GetZDO();
            float goal = Target;
            long t0 = z.GetLong(StartKey, 0L);
            // With no start time or no network clock the lift is taken to have already arrived.
            if (t0 == 0L || ZNet.instance == null) return goal;
            float from = Mathf.Clamp(z.GetFloat(FromKey, goal), 0f, Travel);
            // t0 is stored in milliseconds, so it is divided by 1000 to compare with network
            // seconds.
            double t = ZNet.instance.GetTimeSeconds() - (t0 / 1000.0);
            // A start time in the future, from clock skew between peers, holds the platform where
            // it set off.
            if (t <= 0.0) return from;
            // Example: from 0 to a goal of 3.85 at 1.5 m/s, 2 s in gives 3.0. From 2.6 s on it is
            // clamped at 3.85.
            return Mathf.MoveTowards(from, goal, (float)(t * Speed));
        }

        private void FixedUpdate()
        {
            if (_car == null || _body == null || !Live) return;
            if (!_placed) return;
            float goal = Target;
            // The half-millimetre snap ends the move on the exact goal, so the body stops being
            // moved every step once it arrives.
            if (Mathf.Abs(_shown - goal) < 0.0005f)
            {
                if (_shown != goal) { _shown = goal; _body.MovePosition(CarPos(_shown)); }
                return;
            }
            float next = Mathf.MoveTowards(_shown, goal, Speed * Time.fixedDeltaTime);
            float delta = next - _shown;

            // A platform only stops for a character it would trap. The rigidbody stops at a body
            // it would push inside of, but the matching counter-force that keeps the box off such
            // a body is part of the physics step rather than this callback, so a descending box
            // could still be driven through a character by one move.
            if (delta < 0f && Blocked(next)) return;

            Carry(delta);
            _shown = next;
            _body.MovePosition(CarPos(_shown));
        }

        // Whether the platform at the height `next` would move into someone. Only the one
        // square of ground underneath the platform's own box is looked at.
        private bool Blocked(float next)
        {
            Bounds b = _box.bounds;
            // The box's current underside, before this step's move.
            float top = b.min.y;
            float botWanted = CarPos(next).y + _local.min.y;
            float reach = transform.position.y - 0.5f;   // feet a little below ground still standing there

            // The character list is walked 50 times a second from more than one place already, so
            // most of what sits under a platform should be cut out before looking at individuals.
            float now = Time.time;
            // The second test refreshes the list early if Time.time has jumped backwards, for
            // example after a scene reload, so the list cannot stay stale.
            if (now >= _nearAt || _nearAt - now > NearEvery)
            {
                _nearAt = now + NearEvery;
                _near.Clear();
                foreach (Character c in Character.GetAllCharacters())
                    if (c != null && !c.IsDead())
                    {
                        Vector3 p = c.transform.position;
                        if (p.x < b.min.x - NearMargin || p.x > b.max.x + NearMargin
                            || p.z < b.min.z - NearMargin || p.z > b.max.z + NearMargin) continue;
                        _near.Add(c);
                    }
            }
            foreach (Character c in _near)
            {
                if (c == null || c.IsDead()) continue;
                Vector3 p = c.transform.position;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                // Someone standing on the platform is above its underside and is skipped here.
                // Carry handles them.
                if (p.y >= top - 0.05f || p.y <= reach) continue;            // only feet between the ground and the platform's underside count
                // At least 1 m of height is assumed, so a short or unreported height still blocks.
                if (p.y + Mathf.Max(c.GetHeight(), 1f) <= botWanted) continue;  // their head stays below the platform underside
                return true;
            }
            return false;
        }

        // Moves them up with it instead, so the climbing is what makes them loaded.
        //
        // This cannot leave it to the rigidbody to collide with them: a player holds their
        // ground against a kinematic mover, so a raised player would be left standing where
        // they were while the platform rose under them. Their own motion plays out as usual,
        // so none is added here.
        private void Carry(float delta)
        {
            Bounds b = _box.bounds;
            float level = b.max.y;
            // Every character is scanned, not only those in _near, because riders must be found
            // each step, not every tenth of a second.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                // Only the owner moves a character, so each rider is shifted once, by the peer
                // that simulates it, not by every client running the lift.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                Vector3 p = c.transform.position;
                if (p.x < b.min.x - 0.05f || p.x > b.max.x + 0.05f || p.z < b.min.z - 0.05f || p.z > b.max.z + 0.05f) continue;
                float off = p.y - level;
                // Feet may be 0.35 m into the deck, from a step's lag, or 0.6 m above it, mid-hop,
                // and still count as riding.
                if (off < -0.35f || off > 0.6f) continue;   // not on this platform
                Rigidbody rb = c.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic) continue; // no rigidbody, or being moved by something else this frame
                rb.position += Vector3.up * delta;          // .position and not MovePosition: see above
                if (!_toldCarry && c == Player.m_localPlayer) { _toldCarry = true; Plugin.Detail("A lift carried you: it moves you with the platform each physics step, so you ride without sliding or falling through."); }
            }
        }

        // A plate asks the nearest lift to come to it. The search is PackDoors' business.
        //
        // Up or down is worked out here: a plate below the middle of the lift's travel wants it
        // down, one above that wants it up.
        internal void CallFrom(ZDOID plate, float plateY)
        {
            if (!Live) return;
            // Example: a pillar base at y=10 with a 0.15 m slab and 3.85 m of travel puts halfway
            // at about 12.08. A plate at 13 sends it up.
            float halfway = transform.position.y + _thick + Travel * 0.5f;
            _nview.InvokeRPC("MP_LiftCall", plate, plateY > halfway ? 1 : 0);
        }

        internal void Send(int key, int value)
        {
            if (Live) _nview.InvokeRPC("MP_LiftSet", key, value);
        }

        // stop: 1 up, 0 down, -1 toggle. Only the owner writes the ZDO. Reading first writes
        // nothing when nothing would change.
        private void Go(int stop)
        {
            ZDO z = _nview.GetZDO();
            int cur = z.GetInt(StopKey, 0);
            // Any nonzero stop other than negative values means up, so callers may pass larger
            // values.
            int next = stop < 0 ? (cur == 0 ? 1 : 0) : (stop != 0 ? 1 : 0);
            if (next == cur) return;
            // The move starts from where the platform is shown now, so reversing mid-ride does not
            // jump it to an end.
            float shownAt = _placed ? _shown : Estimate();
            z.Set(FromKey, shownAt);
            // A missing clock writes 0, which Estimate reads as already arrived.
            z.Set(StartKey, ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L);
            z.Set(StopKey, next);
        }

        private void RPC_Go(long sender, int stop)
        {
            if (!Live || !_nview.IsOwner() || !PackDoors.LiftsOn) return;
            if (!DoorPieces.WardAllows(transform.position, DoorPieces.PlayerOf(sender))) return;
            Go(stop);
        }

        private void RPC_Call(long sender, ZDOID plate, int stop)
        {
            if (!Live || !_nview.IsOwner() || !PackDoors.LiftsOn || !PackDoors.PlatesOn || ZDOMan.instance == null) return;
            ZDO z = ZDOMan.instance.GetZDO(plate);
            // The ward is checked against the plate's builder, not the sender, so a plate only
            // calls lifts its builder could use.
            if (z == null || Utils.DistanceXZ(z.GetPosition(), transform.position) > PlateReach) return;   // whoever sent this asked for a plate that is near this lift, not just in the world
            if (!DoorPieces.WardAllows(transform.position, z.GetLong(ZDOVars.s_creator, 0L))) return;
            Go(stop);
        }

        private void RPC_Set(long sender, int key, int value)
        {
            if (!Live || !_nview.IsOwner()) return;
            if (!DoorPieces.MayEdit(_piece, DoorPieces.PlayerOf(sender))) return;
            ZDO z = _nview.GetZDO();
            // The position is taken before the height changes, since Travel and the estimate
            // depend on it.
            float at = _placed ? _shown : Estimate();
            if (key == 0) z.Set(HeightKey, Mathf.Clamp(value, 0, Heights.Length - 1));
            else if (key == 1) z.Set(SpeedKey, Mathf.Clamp(value, 0, Speeds.Length - 1));
            else return;
            // The position is clamped to the new travel, so a lowered height brings a raised
            // platform down from within range instead of from above its new top.
            z.Set(FromKey, Mathf.Min(at, Travel));
            z.Set(StartKey, ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L);
        }

        public string GetHoverText()
        {
            if (!Live) return "";
            string s = Loc.T("doors_lift_name");
            if (!PackDoors.LiftsOn) return s + "\n" + Loc.T("doors_lifts_off");
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Localization.instance.Localize(s + "\n$piece_noaccess");
            s += "\n" + Localization.instance.Localize(DoorPieces.Key(false)) + Loc.T(Up ? "doors_lift_down" : "doors_lift_up");
            if (Player.m_localPlayer != null && DoorPieces.MayEdit(_piece, Player.m_localPlayer.GetPlayerID()))
                s += "\n" + Localization.instance.Localize(DoorPieces.Key(true)) + Loc.T("doors_settings");
            return s;
        }

        public string GetHoverName()
        {
            return Loc.T("doors_lift_name");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player acts. A held press does nothing, so holding the key cannot
            // toggle the lift back and forth.
            if (hold || !Live || user != (Humanoid)Player.m_localPlayer) return false;
            if (!PackDoors.LiftsOn) { user.Message(MessageHud.MessageType.Center, Loc.T("doors_lifts_off")); return true; }
            if (!PrivateArea.CheckAccess(transform.position, 0f)) return true;
            if (alt)
            {
                if (!DoorPieces.MayEdit(_piece, Player.m_localPlayer.GetPlayerID()))
                {
                    user.Message(MessageHud.MessageType.Center, Loc.T("doors_no_edit"));
                    return true;
                }
                DoorsPanel.OpenLift(this);
                return true;
            }
            // -1 toggles, and the owner decides the direction from its own ZDO, so two quick
            // presses from different peers apply in order.
            _nview.InvokeRPC("MP_LiftGo", -1);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public float GetHoverOffset() { return 0f; }
    }

    // What you stand on and walk across. The car has no logic of its own.
    //
    // Its hover text is the lift's: the label and the settings live on the pillar and this only
    // makes the platform answer to the look and the press.
    internal sealed class LiftCar : MonoBehaviour, Hoverable, Interactable
    {
        internal LiftPiece Lift;

        public string GetHoverText() { return Lift == null ? "" : Lift.GetHoverText(); }
        public string GetHoverName() { return Lift == null ? "" : Lift.GetHoverName(); }
        public bool Interact(Humanoid user, bool hold, bool alt) { return Lift != null && Lift.Interact(user, hold, alt); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public float GetHoverOffset() { return 0f; }
    }
}
