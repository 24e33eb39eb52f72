/*
 * Flies a ridden dragon. On the machine that owns its network object, Update reads the raising
 * state from the ZDO once a second, turns the local rider's Jump and Crouch keys into Climb and
 * Dive, and measures height above solid ground. It then scales flight speed, handles take-off and
 * landing, and charges saddle stamina every half second. Steer, which other code calls, writes the
 * move direction, whose vertical part comes from Wanted or Raised and is eased near the ground.
 * LateUpdate banks the Visual child and sets the wing animation speed, then puts a dismounting
 * rider down beside the dragon and watches them for four seconds. Ridden flight time builds up in
 * _flown and is added to the ZDO every five seconds and on landing.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class DragonRide : MonoBehaviour
    {
        internal static bool TestClimb = false;            // headless smoke test: stand in for the Jump key
        internal static float TestFlightPace = 1f;         // headless smoke test: stand in for flying the time away

        /// <summary>
        /// Seconds of ridden flight, scaled by TestFlightPace, that build up before Flush adds them
        /// to the stored hours.
        /// </summary>
        private const float FlushEvery = 5f;
        /// <summary>
        /// Shared by every instance as the result buffer of ClearOfMe's capsule query, so one query
        /// holds at most 64 colliders.
        /// </summary>
        private static readonly Collider[] Near = new Collider[64];

        /// <summary>
        /// Set each owner Update from the local rider's keys and read by Wanted, Raised, Pace and
        /// the stamina charge; PutDown and unridden flight clear Climb.
        /// </summary>
        internal bool Climb;
        internal bool Dive;

        private Character _body;
        private Tameable _tame;
        private ZNetView _view;
        /// <summary>
        /// True during ridden flight with almost no horizontal input (set in Steer); Hovering then
        /// holds altitude without checking velocity.
        /// </summary>
        private bool _held;
        private bool _ridden;
        private bool _mine;
        private bool _hinted;
        private float _nextCost;
        /// <summary>
        /// Metres above the solid surface, refreshed each Update by Above; it is 0 when no height
        /// can be read.
        /// </summary>
        private float _ground;
        /// <summary>
        /// Unscaled speeds captured in Awake, so Pace scales from them instead of compounding its
        /// own changes.
        /// </summary>
        private float _baseSlow;
        private float _baseFast;
        private float _baseAccel;
        /// <summary>
        /// Eases toward 1.45 in a ridden dive, 0.8 in a climb and 1 otherwise, at 0.35 per second.
        /// </summary>
        private float _surge = 1f;

        // Raising. Read from the dragon every second.
        private int _stage = 4;
        /// <summary>
        /// These defaults match what Read sets when raising is off: a full-grown stage 4 with bond
        /// 100 and no hours.
        /// </summary>
        private float _bond = 100f;
        private float _hours = 0f;
        private float _readAt = 0f;
        /// <summary>
        /// Unflushed seconds of ridden flight, counted only while raising is on.
        /// </summary>
        private float _flown = 0f;
        private const float WarnEvery = 3f;
        /// <summary>
        /// Starts far in the past so the first warning shows at once.
        /// </summary>
        private float _warnAt = -1000f;

        // The rider who stepped off, watched for a few seconds.
        private Player _offRider;
        /// <summary>
        /// PutDown watches the set-down rider for 4 seconds and re-places them at most 3 times.
        /// </summary>
        private float _watchUntil;
        private int _reputs;
        /// <summary>
        /// The local player last seen on this saddle; for 1 second after they leave it, Released
        /// may still set them down.
        /// </summary>
        private Player _seated;
        private float _seatedUntil;

        // Banking and wing beat.
        private Transform _tiltVisual;
        /// <summary>
        /// The Visual's rotation without any bank, restored once the tilt has eased out.
        /// </summary>
        private Quaternion _tiltBase = Quaternion.identity;
        private bool _tilted;
        private float _roll;
        private float _pitch;
        private float _lastYaw;
        private float _turnRate;
        private Vector3 _stepRate;
        private Vector3 _lastAt;
        private Animator _wings;
        private bool _wingsSped;

        internal Character Body { get { return _body; } }
        internal bool Held { get { return _held; } }
        /// <summary>
        /// Tired means no saddle, or too little stamina for the 1.2 cost of level flight.
        /// </summary>
        internal bool Tired { get { return Winded(1.2f); } }
        internal bool Airborne { get { return _body != null && _body.IsFlying(); } }
        internal float Height { get { return _ground; } }
        internal int Stage { get { return _stage; } }
        internal float Bond { get { return _bond; } }
        internal float Hours { get { return _hours; } }
        internal float Roll { get { return _roll; } }
        internal float Pitch { get { return _pitch; } }

        private static bool Raising { get { return DragonRaise.On; } }

        private void Awake()
        {
            _body = GetComponent<Character>();
            _tame = GetComponent<Tameable>();
            _view = GetComponent<ZNetView>();
            if (_body != null)
            {
                _baseSlow = _body.m_flySlowSpeed;
                _baseFast = _body.m_flyFastSpeed;
                _baseAccel = _body.m_acceleration;
            }
        }

        /// <summary>
        /// Keeps WildDragonRide.Live equal to the number of enabled instances.
        /// </summary>
        private void OnEnable() { WildDragonRide.Live++; }
        private void OnDisable() { WildDragonRide.Live--; }
        /// <summary>
        /// Puts the wing animator back to speed 1 if Wings changed it.
        /// </summary>
        private void OnDestroy() { Wings(false, 0f); }

        private Sadle Saddle
        {
            get { return _tame != null ? _tame.m_saddle : (Sadle)null; }
        }
        private Rideable Ride
        {
            get { return Mounts.Find(_tame); }
        }
        /// <summary>
        /// True with no saddle, or when saddle stamina is below cost; this file uses 1.2 for level
        /// flight and gliding and 4 for climbing and take-off.
        /// </summary>
        private bool Winded(float cost)
        {
            Sadle s = Saddle;
            return s == null || s.GetStamina() < cost;
        }

        /// <summary>
        /// The height above ground up to which a climb is allowed: a fixed 60 m without raising,
        /// otherwise a value derived from flight hours.
        /// </summary>
        private float CeilingNow
        {
            get { return Raising ? DragonRaiseMath.Ceiling(_hours) : 60f; }
        }
        private bool ClimbOk
        {
            get { return !Raising || DragonRaiseMath.MayClimb(_stage, _bond); }
        }

        private void Read()
        {
            // Limits ZDO reads to once per second; with raising off the fields reset to full-grown
            // values.
            if (Time.time < _readAt) return;
            _readAt = Time.time + 1f;
            ZDO zdo = _view.GetZDO();
            if (!Raising) { _stage = 4; _bond = 100f; _hours = 0f; return; }
            _stage = DragonRaise.StageOf(zdo);
            _bond = DragonRaise.BondOf(zdo);
            _hours = DragonRaise.HoursOf(zdo);
        }
        private void Update()
        {
            // Flight logic runs only on the instance that owns the dragon's network object.
            if (_body == null || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
            Read();

            Sadle sadle = Saddle;
            _ridden = sadle != null && sadle.HaveValidUser();
            if (!_ridden || !_body.IsFlying()) _held = false;

            Player me = Player.m_localPlayer;
            // Input is read only when the local player's doodad controller is this saddle.
            _mine = _ridden && me != null && (me.GetDoodadController() as Sadle) == sadle;

            // ask is the raw climb request and Climb adds the growth gate; Lift gets ask, so a
            // refused climb can still show a warning.
            bool ask = _mine && WildDragonRide.On && !_body.IsDead() && (TestClimb || Keys.Button("Jump") || Keys.Button("JoyJump"));
            Climb = ask && ClimbOk;
            Dive = _mine && (Keys.Button("Crouch") || Keys.Button("JoyCrouch"));
            _ground = Above();

            // The hints show once per component, the first time the local player rides.
            if (_mine && !_hinted)
            {
                _hinted = true;
                string hint = Raising && _stage < 4 ? "dragonraise_glide_hint" : "dragonride_hint";
                me.Message(MessageHud.MessageType.TopLeft, Loc.T(hint, Localization.instance.Localize("$KEY_Jump"), Localization.instance.Localize("$KEY_Crouch"), Localization.instance.Localize("$KEY_Use")), 0, null, false);
                if (WildDragonRide.On) me.Message(MessageHud.MessageType.TopLeft, Loc.T("dragonbreath_hint", Localization.instance.Localize("$KEY_Attack"), Localization.instance.Localize("$KEY_SecondaryAttack")), 0, null, false);
            }

            // Pace also runs on the ground, so surge and acceleration ease back after landing.
            Pace();

            if (!_body.IsFlying())
            {
                // Pending flight time is stored on touchdown. With raising on, Lift decides
                // take-off; otherwise Climb lifts off from dry ground outside an attack if 4
                // stamina is left.
                Flush();
                if (Raising) { Lift(me, ask); return; }
                if (Climb && _body.IsOnGround() && !_body.IsSwimming() && !_body.InAttack() && !Winded(4f)) _body.TakeOff();
                return;
            }

            // An unridden dragon, or one with riding switched off, drops the climb and lands below
            // 2.5 m.
            if (!_ridden || !WildDragonRide.On) { Climb = false; if (_ground < 2.5f) _body.Land(); return; }

            // Lands on its own below 2.5 m unless climbing or moving upward.
            if (!Climb && _ground < 2.5f && _body.GetMoveDir().y <= 0f) { _body.Land(); return; }
            // Time counts at least at real rate: with TestFlightPace 1, Flush runs after 5
            // seconds.
            if (Raising && _mine) { _flown += Time.deltaTime * Mathf.Max(1f, TestFlightPace); if (_flown >= FlushEvery) Flush(); }
            // Every 0.5 s the ride pays half its per-second cost: 4 climbing below the ceiling, 0
            // diving, 1.2 otherwise, so a climb charges 2 twice a second.
            if (Time.time >= _nextCost)
            {
                _nextCost = Time.time + 0.5f;
                Rideable r = Ride;
                if (r != null)
                {
                    float cost = Climb && _ground < CeilingNow ? 4f : (Dive ? 0f : 1.2f);
                    if (cost > 0f) Mounts.Tire(r, cost * 0.5f);
                }
            }
        }
        /// <summary>
        /// Below stage 3 there is no take-off. Stage 3 may only glide, starting in the air at least
        /// 3 m up, for example off a ledge. Stage 4 takes off from the ground. Refusals for bond or
        /// rider weight raise a throttled warning; low stamina refuses silently.
        /// </summary>
        private void Lift(Player me, bool jump)
        {
            if (!jump || me == null || _body.IsSwimming() || _body.InAttack() || _stage < 3) return;
            bool bonded = _stage >= 4;
            if (bonded ? !_body.IsOnGround() : (_body.IsOnGround() || _ground < 3f)) return;
            if (bonded ? !DragonRaiseMath.MayClimb(_stage, _bond) : !DragonRaiseMath.MayGlide(_stage, _bond))
            {
                Warn(me, Loc.T("dragonraise_fly_bond_now", _tame.GetHoverName(), Mathf.FloorToInt(75f)));
                return;
            }
            Inventory inv = me.GetInventory();
            if (!DragonRaiseMath.Light(inv != null ? inv.GetTotalWeight() : 0f, _stage, _hours))
            {
                Warn(me, Loc.T("dragonraise_heavy", _tame.GetHoverName(), Mathf.FloorToInt(DragonRaiseMath.RiderLimit(_stage, _hours))));
                return;
            }
            if (Winded(bonded ? 4f : 1.2f)) return;
            _body.TakeOff();
        }
        /// <summary>
        /// Shows at most one centre message every WarnEvery seconds.
        /// </summary>
        private void Warn(Player me, string line)
        {
            if (Time.time < _warnAt) return;
            _warnAt = Time.time + WarnEvery;
            me.Message(MessageHud.MessageType.Center, line, 0, null, false);
        }

        /// <summary>
        /// Adds the flown seconds as hours to the value read from the ZDO, not to the cached
        /// _hours; 5 s adds 5/3600, about 0.0014 h. Without ownership the pending time is dropped.
        /// </summary>
        private void Flush()
        {
            if (_flown <= 0f || !_view.IsValid() || !_view.IsOwner()) { _flown = 0f; return; }
            ZDO zdo = _view.GetZDO();
            _hours = DragonRaise.HoursOf(zdo) + _flown / 3600f;
            zdo.Set(DragonRaise.FlightHash, _hours);
            _flown = 0f;
        }

        // Flight speed follows growth; a ridden dive surges and a climb slows, eased in.
        private void Pace()
        {
            // A zero base speed means Awake found no body or speed, so nothing is scaled.
            if (_baseFast <= 0f) return;
            bool flying = _body.IsFlying();
            float want = 1f;
            if (flying && _ridden) want = Dive ? 1.45f : (Climb ? 0.8f : 1f);
            _surge = Mathf.MoveTowards(_surge, want, Time.deltaTime * 0.35f);
            float factor = (Raising ? DragonRaiseMath.SpeedFactor(_hours) : 1f) * _surge;
            float slow = _baseSlow * factor;
            // Writes only on a change above 0.01, and the fast speed follows the slow one with the
            // same factor.
            if (Mathf.Abs(_body.m_flySlowSpeed - slow) > 0.01f)
            {
                _body.m_flySlowSpeed = slow;
                _body.m_flyFastSpeed = _baseFast * factor;
            }
            // During ridden flight acceleration is capped at 0.035; otherwise the base value is
            // restored.
            float accel = flying && _ridden && WildDragonRide.On ? Mathf.Min(_baseAccel, 0.035f) : _baseAccel;
            if (_baseAccel > 0f && _body.m_acceleration != accel) _body.m_acceleration = accel;
        }

        /// <summary>
        /// Returns 0 when there is no zone system or no solid height, which reads as being on the
        /// ground.
        /// </summary>
        private float Above()
        {
            Vector3 at = transform.position;
            float h;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) return at.y - h;
            return 0f;
        }

        internal float Vertical() { return Soft(Wanted()); }

        // A descent eases off over the last metres above ground.
        private float Soft(float y)
        {
            // Only descents faster than -0.3 are eased. From 7 m down to 2.5 m the speed blends
            // toward 0.3. For y = -1 at 5 m: t = 2.5/4.5 ≈ 0.56, giving -(0.3 + 0.7·0.56) ≈ -0.69.
            if (y < -0.3f && _ground < 7f) return -Mathf.Lerp(0.3f, -y, Mathf.Clamp01((_ground - 2.5f) / 4.5f));
            return y;
        }

        /// <summary>
        /// True when ridden without climbing or diving and either held or slower than 1.5 m/s
        /// horizontally; Wanted then holds altitude instead of sinking at 0.12.
        /// </summary>
        private bool Hovering
        {
            get
            {
                if (Climb || Dive || !_ridden || _body == null) return false;
                if (_held) return true;
                Vector3 v = _body.GetVelocity();
                return new Vector2(v.x, v.z).magnitude < 1.5f;
            }
        }

        private float Wanted()
        {
            // Without a rider, or when the rider is dead, the dragon sinks at 1, or 0.3 within 1.5
            // m of the ground.
            if (!_ridden || !WildDragonRide.On || _body.IsDead()) return _ground < 1.5f ? -0.3f : -1f;
            if (Raising) return Raised();
            // Without raising, a climb stops at 60 m or when 4 stamina is no longer left.
            if (Climb && _ground < 60f && !Winded(4f)) return 1f;
            if (Dive || Winded(1.2f)) return _ground < 1.5f ? -0.3f : -1f;
            return Hovering ? 0f : -0.12f;
        }

        /// <summary>
        /// Like Wanted, but the ceiling comes from flight hours, and when ClimbOk fails the dragon
        /// sinks at 0.25 instead of hovering, so a glide always comes down.
        /// </summary>
        private float Raised()
        {
            if (Climb && _ground < DragonRaiseMath.Ceiling(_hours) && !Winded(4f)) return 1f;
            if (Dive || Winded(1.2f)) return _ground < 1.5f ? -0.3f : -1f;
            if (!ClimbOk) return -0.25f;
            return Hovering ? 0f : -0.12f;
        }

        /// <summary>
        /// Horizontal input below 0.05 marks the ride held. Outside the bound tested by
        /// WildDragonRide.Beyond, the heading is replaced by the inward direction at the input's
        /// pace, but at least 0.5.
        /// </summary>
        internal void Steer()
        {
            if (_body == null || !_body.IsFlying()) return;
            Vector3 dir = _body.GetMoveDir();
            _held = _ridden && !Dive && new Vector2(dir.x, dir.z).magnitude < 0.05f;
            Vector3 at = transform.position;
            float inX, inZ;
            if (WildDragonRide.Beyond(at) && DragonRaiseMath.Inward(at.x, at.z, out inX, out inZ))
            {
                float pace = Mathf.Max(0.5f, new Vector2(dir.x, dir.z).magnitude);
                dir.x = inX * pace;
                dir.z = inZ * pace;
            }
            dir.y = Vertical();
            _body.SetMoveDir(dir);
        }

        // Bank into turns, pitch with climb and dive, and beat the wings with speed.
        private void Feel()
        {
            if (_body == null) return;
            float dt = Time.deltaTime;
            Transform visual = transform.Find("Visual");
            if (visual != _tiltVisual)
            {
                Wings(false, 0f);
                _tiltVisual = visual;
                _tiltBase = visual != null ? visual.localRotation : Quaternion.identity;
                _tilted = false;
                _roll = 0f;
                _pitch = 0f;
                _wings = visual != null ? visual.GetComponentInChildren<Animator>() : null;
                _lastYaw = transform.eulerAngles.y;
                _lastAt = transform.position;
                return;
            }
            if (visual == null || dt <= 0f) return;

            Vector3 at = transform.position;
            float yaw = transform.eulerAngles.y;
            float turn = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
            Vector3 step = (at - _lastAt) / dt;
            _lastYaw = yaw;
            _lastAt = at;
            bool flying = _body.IsFlying() && WildDragonRide.On && !_body.IsDead();
            // a jump in place (teleport) is no movement
            if (new Vector2(step.x, step.z).magnitude > 200f)
            {
                step = Vector3.zero;
                turn = 0f;
                _turnRate = 0f;
                _stepRate = Vector3.zero;
            }
            // Frame-rate independent smoothing: rates settle with a time constant of about 1/6 s,
            // the lean about 1/3 s.
            float ease = 1f - Mathf.Exp(-dt * 6f);
            _turnRate = Mathf.Lerp(_turnRate, turn, ease);
            _stepRate = Vector3.Lerp(_stepRate, step, ease);
            float flat = new Vector2(_stepRate.x, _stepRate.z).magnitude;
            // Roll is 0.8 of the turn rate, so 20°/s gives -16°, capped at ±28°. Pitch is 0.6 of
            // the flight-path angle once above 0.5 m/s: a 45° climb gives -27, clamped to -18.
            float roll = flying ? Mathf.Clamp(-_turnRate * 0.8f, -28f, 28f) : 0f;
            float pitch = flying && flat > 0.5f ? Mathf.Clamp(-Mathf.Atan2(_stepRate.y, flat) * Mathf.Rad2Deg * 0.6f, -18f, 18f) : 0f;
            float lean = 1f - Mathf.Exp(-dt * 3f);
            _roll = Mathf.Lerp(_roll, roll, lean);
            _pitch = Mathf.Lerp(_pitch, pitch, lean);
            // Once level on the ground, the base rotation is restored once; while untilted it is
            // captured again, so the next tilt starts from the Visual's current pose.
            if (!flying && Mathf.Abs(_roll) < 0.1f && Mathf.Abs(_pitch) < 0.1f)
            {
                if (_tilted) { visual.localRotation = _tiltBase; _tilted = false; }
                else _tiltBase = visual.localRotation;
                _roll = 0f;
                _pitch = 0f;
                Wings(false, 0f);
                return;
            }
            visual.localRotation = Quaternion.Euler(_pitch, 0f, _roll) * _tiltBase;
            _tilted = true;
            Wings(flying, flat);
        }

        private void Wings(bool flying, float flat)
        {
            if (_wings == null) return;
            if (!flying)
            {
                if (_wingsSped) { _wings.speed = 1f; _wingsSped = false; }
                return;
            }
            // Beat speed runs from 0.85 at a hover to 1.3 at top speed, so half of top speed gives
            // 1.075; it moves toward that at 1 per second.
            float top = Mathf.Max(1f, _baseFast > 0f ? _baseFast : _body.m_flyFastSpeed);
            float beat = Mathf.Clamp(0.85f + (1.3f - 0.85f) * (flat / top), 0.85f, 1.3f);
            _wings.speed = Mathf.MoveTowards(_wings.speed, beat, Time.deltaTime);
            _wingsSped = true;
        }

        // A rider who just left the saddle is set down beside the dragon, not on it.
        private void Released()
        {
            Player me = Player.m_localPlayer;
            Sadle sadle = Saddle;
            if (me != null && sadle != null && sadle.m_attachPoint != null && me.IsAttached() && me.GetAttachPoint() == sadle.m_attachPoint)
            {
                _seated = me;
                _seatedUntil = Time.time + 1f;
                _held = _held && _body != null && _body.IsFlying();
                return;
            }
            Player was = _seated;
            if (was == null) return;
            _seated = null;
            _held = false;
            if (Time.time > _seatedUntil || was.IsAttached() || was.IsDead() || _offRider == was || !WildDragonRide.LeftHanging(was)) return;
            PutDown(was);
        }

        /// <summary>
        /// If the set-down rider stands on a collider belonging to this dragon within 4 s, they are
        /// re-placed at most 3 times.
        /// </summary>
        private void LateUpdate()
        {
            Feel();
            Released();
            if (_offRider == null) return;
            if (Time.time > _watchUntil || _offRider.IsAttached() || _offRider.IsDead())
            {
                _offRider = null;
                _reputs = 0;
                return;
            }
            Collider under = _offRider.GetLastGroundCollider();
            if (_offRider.IsOnGround() && under != null && under.transform.IsChildOf(transform) && _reputs < 3)
            {
                _reputs++;
                Player rider = _offRider;
                PutDown(rider, true);
            }
        }

        internal void PutDown(Player player) { PutDown(player, false); }

        /// <summary>
        /// Searches on the rider's side along the dragon's flattened right axis, or world right if
        /// that is degenerate. It starts at radius + 1 and steps 0.75 m up to 24 m further, trying
        /// that side first and then the opposite one. With radius 3 that is 4, 4.75 … 28 m; with no
        /// clear spot it falls back to radius + 2 on the rider's side.
        /// </summary>
        private void PutDown(Player player, bool keepCount)
        {
            if (!keepCount) _reputs = 0;
            _offRider = player;
            _watchUntil = Time.time + 4f;
            Vector3 at = transform.position;
            Vector3 side = transform.right;
            side.y = 0f;
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
            Vector3 off = player.transform.position - at;
            off.y = 0f;
            Vector3 way = Vector3.Dot(off, side) < 0f ? -side : side;
            float reach = (_body != null ? _body.GetRadius() : 0f) + 1f;
            Vector3 spot = at + way * (reach + 1f);
            for (float d = reach; d <= reach + 24f; d += 0.75f)
            {
                Vector3 here = at + way * d;
                if (ClearOfMe(here)) { spot = here; break; }
                Vector3 there = at - way * d;
                if (ClearOfMe(there)) { spot = there; break; }
            }
            WildDragonRide.Ground(player, spot);
            // Drops the climb until the next Update reads the keys again.
            Climb = false;
        }

        /// <summary>
        /// A 0.5 m capsule from just above the ground to at least 12 m above the dragon, on all
        /// layers and without triggers; the spot is clear unless a collider of this dragon is
        /// inside.
        /// </summary>
        private bool ClearOfMe(Vector3 spot)
        {
            float floor = spot.y;
            float h;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out h, 1000)) floor = h;
            float top = Mathf.Max(floor + 2f, transform.position.y + 12f);
            Vector3 low = new Vector3(spot.x, floor + 0.5f, spot.z);
            Vector3 high = new Vector3(spot.x, top, spot.z);
            int count = Physics.OverlapCapsuleNonAlloc(low, high, 0.5f, Near, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (Near[i] != null && Near[i].transform.IsChildOf(transform)) return false;
            }
            return true;
        }
    }
}
