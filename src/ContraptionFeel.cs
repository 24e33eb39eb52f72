/*
 * Gives contraptions their physical behaviour. RuneFeel holds two synced toggles, builds the
 * spring and stake part visuals, measures colliders as boxes in a chosen frame, and splits thrust
 * across all parts of one kind. ContraptionFeel sits on each networked contraption and acts on
 * those toggles. A hit, or the contraption starting to run, leads to the owner casting rays for
 * its springs, applying the launch, and broadcasting so every client plays the plate bounce, the
 * sound and the player launch. Each physics step on the owner also keeps a launch climbing, sets
 * or drops the ground stake joint, and, in lively mode, damps sideways slip and drives grounded
 * rolling parts from battery power.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Static helpers and settings shared by the contraption code; ContraptionFeel reads its
    /// toggles and kind numbers.
    /// </summary>
    internal static class RuneFeel
    {
        /// <summary>
        /// Either toggle may be null until assigned; On and PartsOn treat null as off and also
        /// require Contraptions.On.
        /// </summary>
        internal static Synced<bool> Lively;
        internal static Synced<bool> Parts;
        /// <summary>
        /// Dress gives the spring's plate child this name, and Popped finds it again by the same
        /// name to animate it, so both must use this constant.
        /// </summary>
        internal const string PlateName = "plate";
        /// <summary>
        /// These kind numbers are compared against ContraptionPart.Kind throughout ContraptionFeel.
        /// </summary>
        internal const int SpringKind = 28;
        internal const int StakeKind = 29;

        internal static bool On => Contraptions.On && Lively != null && Lively.Value;
        internal static bool PartsOn => Contraptions.On && Parts != null && Parts.Value;

        /// <summary>
        /// Builds the look for a spring or stake under holder and returns true; any other kind gets
        /// nothing and returns false, so the caller can dress it some other way.
        /// </summary>
        internal static bool Dress(int kind, Transform holder)
        {
            if (kind == SpringKind)
            {
                ContraptionLooks.Tint(
                    ContraptionLooks.Shape(holder, "dvergrprops_barrel", 0.3f, Quaternion.identity),
                    new Color(0.5f, 0.36f, 0.24f, 1f));
                // The latch is a plate raised off the wood.
                var plate = new GameObject(PlateName);
                plate.transform.SetParent(holder, false);
                // This height must match the rest position in Bounce, or the plate would jump when
                // its first bounce starts.
                plate.transform.localPosition = new Vector3(0f, 0.45f, 0f);
                ContraptionLooks.Shape(plate.transform, "wood_floor", 0.75f, Quaternion.identity);
                var coil = new GameObject("coil");
                coil.transform.SetParent(holder, false);
                // The coil sits at 0.225, halfway between the base and the plate at 0.45.
                coil.transform.localPosition = new Vector3(0f, 0.225f, 0f);
                ContraptionLooks.Tint(
                    ContraptionLooks.Shape(coil.transform, "dvergrprops_barrel", 0.3f, Quaternion.identity),
                    new Color(0.72f, 0.5f, 0.3f, 1f));
                return true;
            }

            if (kind == StakeKind)
            {
                ContraptionLooks.Look(holder, "Stikill", "Iron", 1.1f, Quaternion.identity, new Color(0.5f, 0.45f, 0.4f, 1f));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expresses turn relative to anchor as Euler angles (Unity returns each in 0 to 360),
        /// passes each axis through RuneFeelMath.Square, and rebuilds the rotation in the anchor's
        /// frame.
        /// </summary>
        internal static Quaternion Squared(Quaternion turn, Quaternion anchor)
        {
            var local = (Quaternion.Inverse(anchor) * turn).eulerAngles;
            return anchor * Quaternion.Euler(
                RuneFeelMath.Square(local.x), RuneFeelMath.Square(local.y), RuneFeelMath.Square(local.z));
        }

        /// <summary>
        /// Finds a per-axis offset with RuneFeelMath.CloseGap and keeps only the axis with the
        /// largest magnitude, so the move is along one axis. Ties go to x, then y. For example, dx
        /// 0.2, dy -0.5 and dz 0.1 return (0, -0.5, 0).
        /// </summary>
        internal static Vector3 Closing(Bounds mine, Bounds theirs)
        {
            var dx = RuneFeelMath.CloseGap(mine.min.x, mine.max.x, theirs.min.x, theirs.max.x);
            var dy = RuneFeelMath.CloseGap(mine.min.y, mine.max.y, theirs.min.y, theirs.max.y);
            var dz = RuneFeelMath.CloseGap(mine.min.z, mine.max.z, theirs.min.z, theirs.max.z);

            var ax = Mathf.Abs(dx);
            var ay = Mathf.Abs(dy);
            var az = Mathf.Abs(dz);
            if (ax >= ay && ax >= az)
            {
                return new Vector3(dx, 0f, 0f);
            }

            return ay >= az ? new Vector3(0f, dy, 0f) : new Vector3(0f, 0f, dz);
        }

        // The whole object, whatever shapes it is built of, in the given frame.
        internal static bool Box(GameObject go, Transform frame, out Bounds box)
        {
            // Returns false when go is null or when none of its colliders could be measured; box
            // is then left as default.
            box = default;
            var found = false;
            if (go == null)
            {
                return false;
            }

            foreach (var shape in go.GetComponentsInChildren<Collider>())
            {
                // Disabled and trigger colliders are left out, so the box covers only solid
                // shapes.
                if (shape == null || !shape.enabled || shape.isTrigger || !Box(shape, frame, out var one))
                {
                    continue;
                }

                // The first measured box seeds the union. This stops the default zero box at the
                // origin from being stretched into the result.
                if (!found)
                {
                    box = one;
                    found = true;
                }
                else
                {
                    box.Encapsulate(one);
                }
            }

            return found;
        }

        /// <summary>
        /// Takes the collider's box in its own local space and moves all eight corners into frame.
        /// The result is axis-aligned in frame, so a shape rotated against frame gets a box larger
        /// than the shape. Returns false only for a null collider or frame.
        /// </summary>
        internal static bool Box(Collider shape, Transform frame, out Bounds box)
        {
            box = default;
            if (shape == null || frame == null)
            {
                return false;
            }

            Bounds mesh;
            var from = shape.transform;
            if (shape is BoxCollider boxShape)
            {
                // BoxCollider center and size are already in the collider's local space.
                mesh = new Bounds(boxShape.center, boxShape.size);
            }
            else if (shape is SphereCollider ball)
            {
                // A sphere is boxed as a cube whose side is the diameter; for example, radius 0.5
                // gives size 1 on each axis.
                mesh = new Bounds(ball.center, Vector3.one * (ball.radius * 2f));
            }
            else if (shape is MeshCollider meshed && meshed.sharedMesh != null)
            {
                // A MeshCollider with no shared mesh drops to the fallback branch below.
                mesh = meshed.sharedMesh.bounds;
            }
            else
            {
                // Anything else falls back to the bounds Unity fitted, which are already a box in the world,
                // so its corners map straight into the frame.
                mesh = shape.bounds;
                from = null;
            }

            var min = mesh.min;
            var max = mesh.max;
            for (var i = 0; i < 8; i++)
            {
                // The three low bits of i choose min or max per axis. For example, i = 5 (binary
                // 101) gives max.x, min.y and max.z.
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                // Unmeshed colliders are already a box in the world, and every one of them is axis-aligned.
                var world = from != null ? from.TransformPoint(corner) : corner;
                var at = frame.InverseTransformPoint(world);
                if (i == 0)
                {
                    // The first corner starts a zero-size box, for the same reason the GameObject
                    // overload seeds its union.
                    box = new Bounds(at, Vector3.zero);
                }
                else
                {
                    box.Encapsulate(at);
                }
            }

            return true;
        }

        /// <summary>
        /// Counts the parts of the given kind and gives each an equal share of accel, scaled by
        /// mass into a force. That force pushes along each part's forward at the part's position,
        /// so parts off the centre of mass also turn the body.
        /// </summary>
        internal static void PushAt(Rigidbody rb, List<ContraptionPart> parts, int kind, float accel)
        {
            if (rb == null || accel <= 0f)
            {
                return;
            }

            var count = 0;
            foreach (var part in parts)
            {
                if (part != null && part.Kind == kind)
                {
                    count++;
                }
            }

            // ForceMode.Force spreads this over the physics step, so accel acts as an acceleration
            // and not an instant change of velocity.
            var crush = RuneFeelMath.Share(accel, count) * rb.mass;
            // Nothing is pushed when the share works out to zero or less.
            if (crush <= 0f)
            {
                return;
            }

            foreach (var part in parts)
            {
                if (part != null && part.Kind == kind)
                {
                    rb.AddForceAtPosition(part.transform.forward * crush, part.transform.position, ForceMode.Force);
                }
            }
        }
    }

    /// <summary>
    /// Implements IDestructible so the contraption receives hits through Damage.
    /// </summary>
    internal sealed class ContraptionFeel : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// RPC name. The payload int 1 asks the owner to pop its springs, and 2 tells every client
        /// the springs have popped.
        /// </summary>
        private const string Feel = "MP_CtFeel";
        /// <summary>
        /// Powered counts BladeKind parts as powered. In Wheels, a RunnerKind part sets the forward
        /// direction.
        /// </summary>
        private const int BladeKind = 20;
        private const int RunnerKind = 10;

        /// <summary>
        /// Zero means the mask is not built yet; Mask fills it on first use.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// Static, so one buffer serves Blocked and Ground on every instance. Each cast overwrites
        /// it, and a cast keeps at most eight hits.
        /// </summary>
        private static readonly RaycastHit[] Probe = new RaycastHit[8];

        private ZNetView _view;
        private Contraption _body;
        private Rigidbody _rb;
        private UltrahandGrip _grip;
        private ConfigurableJoint _joint;
        /// <summary>
        /// _into is the collider a stake struck, and _sunk holds the stake colliders told to ignore
        /// it; Rise undoes both.
        /// </summary>
        private Collider _into;
        private readonly List<Collider> _sunk = new List<Collider>();
        /// <summary>
        /// Times compared against Time.time: the next stake attempt, the end of the spring
        /// cooldown, the end of the launch assist, and the next accepted hit.
        /// </summary>
        private float _nextStake;
        private float _springRest;
        private float _flightUntil;
        private float _nextHit;
        /// <summary>
        /// _wasRunning holds the running state from the last owned step so a start can be detected.
        /// _owned drops to false whenever ownership is lost.
        /// </summary>
        private bool _wasRunning;
        private bool _owned;
        /// <summary>
        /// The body's Rev when the joint was made; -1 before any pin. A different Rev later makes
        /// Stake drop the joint.
        /// </summary>
        private int _jointRev = -1;

        /// <summary>
        /// Counters kept on this client: Pops counts each owner pop, Launched counts each local
        /// player launch, LastPushes counts the springs that found something to push on, and
        /// DroveFor adds up seconds of wheel drive.
        /// </summary>
        internal int Pops { get; private set; }
        internal int Launched { get; private set; }
        internal int LastPushes { get; private set; }
        internal float DroveFor { get; private set; }
        internal bool Staked => _joint != null;
        internal int StakeBreaks { get; private set; }

        private static int Mask()
        {
            if (_mask == 0)
            {
                _mask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }
            return _mask;
        }

        private void Awake()
        {
            // Without a view, a ZDO or a Contraption, the component disables itself so FixedUpdate
            // never runs, and the RPC is left unregistered.
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Contraption>();
            _rb = GetComponent<Rigidbody>();
            if (_view == null || _view.GetZDO() == null || _body == null)
            {
                enabled = false;
                return;
            }

            _view.Register<ZPackage>(Feel, OnFeel);
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        /// <summary>
        /// A hit passes through RuneFeelMath.HitStarts with a 0.8 second cooldown. Springs pop when
        /// the parts toggle is on. The body is asked to run when it has a powered part, or when no
        /// spring popped.
        /// </summary>
        public void Damage(HitData hit)
        {
            if (hit == null || _body == null || _view == null || !_view.IsValid())
            {
                return;
            }

            var player = Player.m_localPlayer;
            var mine = player != null && hit.GetAttacker() == player;
            if (!RuneFeelMath.HitStarts(RuneFeel.On, mine, Time.time, _nextHit))
            {
                return;
            }

            _nextHit = Time.time + 0.8f;
            var sprung = _body.Of(RuneFeel.SpringKind) > 0 && RuneFeel.PartsOn;
            if (sprung)
            {
                AskPop();
            }

            // A body with springs but no powered part only pops and is not asked to run; a body
            // with no springs always asks.
            if (Powered() || !sprung)
            {
                _body.AskRun();
            }

            // LastSaid is static, so it shows the last hit on any contraption.
            LastSaid = "hit";
        }

        /// <summary>
        /// Returns true at the first part that ContraptionMath calls powered, that is a blade, or,
        /// while lively mode is on, that rolls. &amp;&amp; binds tighter than ||, so the rolling
        /// test is one term.
        /// </summary>
        private bool Powered()
        {
            foreach (var part in _body.Holders)
            {
                if (part != null && (ContraptionMath.Powered(part.Kind) || part.Kind == BladeKind || RuneFeel.On && RuneMoveMath.Rolls(part.Kind)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends kind 1. OnFeel acts on it only where the view is owned, so the physics of the pop
        /// run in one place.
        /// </summary>
        internal void AskPop()
        {
            if (_view == null || !_view.IsValid())
            {
                return;
            }

            var pkg = new ZPackage();
            pkg.Write(1);
            _view.InvokeRPC(Feel, pkg);
        }

        private void OnFeel(long sender, ZPackage pkg)
        {
            // Any kind other than 1 or 2 is ignored.
            var kind = pkg.ReadInt();
            if (kind == 2)
            {
                Popped();
            }
            else if (kind == 1 && _view.IsOwner() && RuneFeel.PartsOn)
            {
                Pop();
            }
        }

        /// <summary>
        /// Runs on the owner. The 2 second cooldown starts only when the body has at least one
        /// spring. Each spring casts up to 0.9 past a point 0.1 above itself, and each blocked
        /// spring adds the opposite of its up to the launch direction. The broadcast goes out even
        /// when nothing was blocked, so plates still bounce.
        /// </summary>
        private void Pop()
        {
            if (!RuneFeelMath.Due(Time.time, _springRest) || _rb == null)
            {
                return;
            }

            var seeing = 0;
            var away = Vector3.zero;
            var holders = 0;
            foreach (var part in _body.Holders)
            {
                if (part == null || part.Kind != RuneFeel.SpringKind)
                {
                    continue;
                }

                holders++;
                var up = part.transform.up;
                // Cast from just over the part, so the ray does not start inside its own collider.
                if (Blocked(part.transform.position + up * 0.1f, up, 0.9f))
                {
                    // Two springs facing down onto the ground each have up (0, -1, 0), so away
                    // becomes (0, 2, 0) and the launch is straight up. Opposed springs cancel out
                    // and give no launch.
                    seeing++;
                    away -= up;
                }
            }

            if (holders == 0)
            {
                return;
            }

            _springRest = Time.time + 2f;
            Pops++;
            LastPushes = seeing;
            if (seeing > 0 && away.sqrMagnitude > 0.0001f)
            {
                // SpringSpeed gets the mass, the number of blocked springs and gravity;
                // VelocityChange applies the result at once, whatever the mass.
                var lift = RuneFeelMath.SpringSpeed(_rb.mass, seeing, Physics.gravity.y);
                _rb.AddForce(away.normalized * lift, ForceMode.VelocityChange);
                // For 1.2 seconds, FixedUpdate keeps the rise from being slowed by damping.
                _flightUntil = Time.time + 1.2f;
            }

            var pkg = new ZPackage();
            pkg.Write(2);
            _view.InvokeRPC(ZNetView.Everybody, Feel, pkg);
        }

        private bool Blocked(Vector3 from, Vector3 dir, float reach)
        {
            // Counts as blocked only a hit outside this contraption with no attached rigidbody, so
            // loose physics objects give the spring nothing to push on.
            var found = Physics.RaycastNonAlloc(from, dir, Probe, reach, Mask(), QueryTriggerInteraction.Ignore);
            for (var i = 0; i < found; i++)
            {
                var collider = Probe[i].collider;
                if (collider != null && !collider.transform.IsChildOf(transform)
                    && collider.attachedRigidbody == null)
                {
                    return true;
                }
            }

            return false;
        }

        private bool Ground(Vector3 from, Vector3 dir, float reach, out Vector3 point)
        {
            return Ground(from, dir, reach, out point, out _);
        }

        // the nearest piece of ground a point can see
        private bool Ground(Vector3 from, Vector3 dir, float reach, out Vector3 point, out Collider into)
        {
            // RaycastNonAlloc does not sort its hits, so the loop keeps the closest qualifying one
            // by distance. It returns false, with a zero point and a null collider, when none
            // qualifies.
            point = Vector3.zero;
            into = null;
            var near = float.MaxValue;
            var found = Physics.RaycastNonAlloc(from, dir, Probe, reach, Mask(), QueryTriggerInteraction.Ignore);
            for (var i = 0; i < found; i++)
            {
                var collider = Probe[i].collider;
                if (collider == null || collider.transform.IsChildOf(transform)
                    || collider.attachedRigidbody != null || Probe[i].distance >= near)
                {
                    continue;
                }

                near = Probe[i].distance;
                point = Probe[i].point;
                into = collider;
            }

            return near < float.MaxValue;
        }

        private void Popped()
        {
            // Runs on every client from the kind 2 broadcast, so each one animates the plate and
            // plays the sound itself, and launches only its own local player.
            var me = Player.m_localPlayer;
            foreach (var part in _body.Holders)
            {
                if (part == null || part.Kind != RuneFeel.SpringKind)
                {
                    continue;
                }

                var plate = part.transform.Find(RuneFeel.PlateName);
                // Headless instances skip the plate animation.
                if (plate != null && !GUIManagerHeadless())
                {
                    StartCoroutine(Bounce(plate));
                }

                var up = part.transform.up;
                var at = part.transform.position + up * 0.85f;
                RuneDevices.Spawn("sfx_bow_fire", at, Quaternion.identity, true, 1f);
                // A living, unattached local player within 1.4 of the point above a spring is
                // thrown 14 along that spring's up. Standing near two springs launches the player
                // once per spring.
                if (me != null && !me.IsDead() && !me.IsAttached()
                    && Vector3.Distance(me.transform.position, at) <= 1.4f)
                {
                    me.ForceJump(up * 14f, false);
                    Launched++;
                    StartCoroutine(Soften(me));
                }
            }
        }

        // Until the player lands, the highest point of the fall is kept close above them, so the launch
        // does not end in fall damage.
        private static System.Collections.IEnumerator Soften(Player me)
        {
            // Waits 0.2 seconds first, so the player has left the ground. It gives up after 5
            // seconds of airborne time. For example, at height 50 with a recorded peak of 60, the
            // peak is lowered to 53. If MaxAir is null, it only waits.
            var until = 0f;
            yield return new WaitForSeconds(0.2f);
            while (until < 5f && me != null && !me.IsOnGround())
            {
                until += Time.deltaTime;
                if (MaxAir != null)
                {
                    var floor = me.transform.position.y + 3f;
                    if (MaxAir.Invoke(me) > floor)
                    {
                        MaxAir.Invoke(me) = floor;
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// MaxAir can be null when the field cannot be reached; Soften checks this before each use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        private static bool GUIManagerHeadless()
        {
            return GUIManager.IsHeadless();
        }

        private static IEnumerator Bounce(Transform plate)
        {
            // The plate rises 0.4 in 0.08 seconds and sinks back over Duration. Each loop stops if
            // the plate is destroyed.
            const float Duration = 0.6f;

            var rest = new Vector3(0f, 0.45f, 0f);
            var up = rest + Vector3.up * 0.4f;
            float t = 0f;
            while (t < 0.08f && plate != null)
            {
                t += Time.deltaTime;
                plate.localPosition = Vector3.Lerp(rest, up, t / 0.08f);
                yield return null;
            }
            t = 0f;
            while (t < Duration && plate != null)
            {
                t += Time.deltaTime;
                plate.localPosition = Vector3.Lerp(up, rest, t / Duration);
                yield return null;
            }
            if (plate != null)
            {
                plate.localPosition = rest;
            }
        }

        private void FixedUpdate()
        {
            // Only the owner runs the physics below. Every other client clears _owned and drops
            // any stake it holds, so only the owner keeps a joint.
            if (_view == null || !_view.IsValid() || _rb == null || _body == null)
            {
                return;
            }

            if (!_view.IsOwner())
            {
                _owned = false;
                Unstake();
                return;
            }

            var running = _body.Running;
            if (!_owned)
            {
                // a new owner takes the current state as it is, rather than reading it as a start
                _owned = true;
                _wasRunning = running;
            }
            // A pop happens on the step where running turns from false to true, and only with the
            // parts toggle on and at least one spring.
            if (running && !_wasRunning && RuneFeel.PartsOn && _body.Of(RuneFeel.SpringKind) > 0)
            {
                Pop();
            }
            _wasRunning = running;

            // While the launch window lasts and the body is still rising, an upward acceleration
            // of vertical speed times linearDamping offsets the damping on that rise. For example,
            // speed 8 with damping 0.5 adds 4 upward.
            if (Time.time < _flightUntil && _rb.linearVelocity.y > 0f)
            {
                _rb.AddForce(Vector3.up * (_rb.linearVelocity.y * _rb.linearDamping), ForceMode.Acceleration);
            }

            // Staking runs before the lively check, so stakes work even with lively mode off.
            Stake();

            if (!RuneFeel.On)
            {
                return;
            }

            // Lively mode caps spin at 4 radians per second.
            _rb.maxAngularVelocity = 4f;
            Wheels(running, Time.fixedDeltaTime);
        }

        private void Wheels(bool running, float dt)
        {
            // Direction comes from the last RunnerKind part. If there is none, it comes from the
            // first grounded rolling part. Only grounded rolling parts count toward roll.
            var parts = _body.Holders;
            Transform forward = null;
            var roll = 0;
            foreach (var part in parts)
            {
                if (part == null)
                {
                    continue;
                }

                if (part.Kind == RunnerKind)
                {
                    forward = part.transform;
                }

                if (RuneMoveMath.Rolls(part.Kind) && part.Grounded)
                {
                    roll++;
                    if (forward == null)
                    {
                        forward = part.transform;
                    }
                }
            }

            if (roll == 0 || forward == null)
            {
                return;
            }

            // Forward is flattened onto the ground plane. A part pointing almost straight up or
            // down gives no usable direction, so the method stops.
            var lengthways = Vector3.ProjectOnPlane(forward.forward, Vector3.up);
            if (lengthways.sqrMagnitude < 0.0001f)
            {
                return;
            }
            lengthways.Normalize();
            var sideways = Vector3.Cross(Vector3.up, lengthways);

            // The slip fix is scaled by min(1, roll / 2): one grounded wheel gets half, two or
            // more get all of it.
            var fix = RuneFeelMath.SideFix(Vector3.Dot(_rb.linearVelocity, sideways), dt) * Mathf.Min(1f, roll / 2f);
            if (fix != 0f)
            {
                _rb.AddForce(sideways * fix, ForceMode.VelocityChange);
            }

            if (!running || !DeviceBattery.On)
            {
                return;
            }

            // Driving needs the body running, the battery toggle on, nonzero power and some units
            // left; slip damping above still applies without them.
            if (_body.Power == 0 || _body.Units <= 0f)
            {
                return;
            }

            var reach = RuneFeelMath.WheelPush(_rb.linearVelocity.magnitude, RuneDevices.Cap, roll);
            if (reach <= 0f)
            {
                return;
            }

            // The push from WheelPush is split evenly between the grounded wheels and scaled by
            // mass into a force.
            var each = RuneFeelMath.Share(reach, roll) * _rb.mass;
            var driven = 0;
            foreach (var part in parts)
            {
                if (part == null || !RuneMoveMath.Rolls(part.Kind) || !part.Grounded)
                {
                    continue;
                }

                var along = Vector3.ProjectOnPlane(part.transform.forward, Vector3.up);
                if (along.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                along.Normalize();
                // Each wheel pushes along its own flattened forward, with the sign DriveSign takes
                // from how it lines up with the body's direction. A zero sign leaves that wheel
                // out of the drive and out of the cost.
                var said = RuneFeelMath.DriveSign(Vector3.Dot(along, lengthways));
                if (said == 0f)
                {
                    continue;
                }

                var touch = part.GetComponent<Collider>();
                // The force goes in at the collider's bounds centre when there is one, otherwise
                // at the part's origin.
                var at = touch != null ? touch.bounds.center : part.transform.position;
                _rb.AddForceAtPosition(along * (said * each), at, ForceMode.Force);
                driven++;
            }

            if (driven <= 0)
            {
                return;
            }

            DroveFor += dt;
            // Energy is owed per wheel that actually pushed, for this step's length.
            _body.Owe(RuneFeelMath.WheelCostOf(driven) * dt);
        }

        private void Stake()
        {
            // With the parts toggle off or no stake parts, any joint is dropped at once.
            if (!RuneFeel.PartsOn || _body.Of(RuneFeel.StakeKind) == 0)
            {
                Unstake();
                return;
            }

            if (_grip == null)
            {
                _grip = GetComponent<UltrahandGrip>();
            }

            var held = _grip != null && _grip.Active;
            if (_joint != null)
            {
                // Being grabbed releases the stake and holds off a new one for 2 seconds. A
                // changed Rev releases it and allows a new try on the next step.
                if (held || _jointRev != _body.Rev)
                {
                    Unstake();
                    _nextStake = Time.time + (held ? 2f : 0f);
                }
                return;
            }

            if (held || !RuneFeelMath.Due(Time.time, _nextStake))
            {
                return;
            }

            // Tries at most every 0.5 seconds. Each stake casts down from 0.2 above itself with
            // reach 0.7, so it finds ground up to 0.5 below. Only the first stake that finds
            // ground pins, so there is never more than one joint.
            _nextStake = Time.time + 0.5f;
            foreach (var part in _body.Holders)
            {
                if (part == null || part.Kind != RuneFeel.StakeKind)
                {
                    continue;
                }

                var down = -part.transform.up;
                if (Ground(part.transform.position - down * 0.2f, down, 0.7f, out var point, out var into))
                {
                    Sink(part, into);
                    Pin(point, part.transform.up);
                    break;
                }
            }
        }

        private void Pin(Vector3 point, Vector3 axis)
        {
            // With no connectedBody, Unity ties the joint to the world, so the body is held at the
            // ground point.
            _joint = gameObject.AddComponent<ConfigurableJoint>();
            _joint.autoConfigureConnectedAnchor = true;
            _joint.anchor = transform.InverseTransformPoint(point);
            var local = transform.InverseTransformDirection(axis);
            _joint.axis = local;
            // The secondary axis must not lie along the main axis. When the stake's axis is nearly
            // along local forward, right is used instead.
            _joint.secondaryAxis = Mathf.Abs(Vector3.Dot(local, Vector3.forward)) > 0.9f
                ? Vector3.right : Vector3.forward;
            _joint.xMotion = ConfigurableJointMotion.Locked;
            _joint.yMotion = ConfigurableJointMotion.Locked;
            _joint.zMotion = ConfigurableJointMotion.Locked;
            // The body stays in place but can still turn about the stake's own axis.
            _joint.angularXMotion = ConfigurableJointMotion.Free;
            _joint.angularYMotion = ConfigurableJointMotion.Locked;
            _joint.angularZMotion = ConfigurableJointMotion.Locked;
            // light enough to hold on land, but not so stiff that it never gives way
            _joint.breakForce = _rb.mass * 250f;
            // Both limits scale with mass; for example, mass 100 gives 25000.
            _joint.breakTorque = _rb.mass * 250f;
            _jointRev = _body.Rev;
            RuneDevices.Spawn("sfx_wood_break", point, Quaternion.identity, true, 0.6f);
        }

        // The stake's colliders ignore only the collider it struck, and only while staked.
        private void Sink(ContraptionPart stake, Collider into)
        {
            // Rise first restores anything a previous stake ignored, so only one struck collider
            // is tracked at a time.
            Rise();
            _into = into;
            if (into == null)
            {
                return;
            }

            foreach (var shape in stake.GetComponentsInChildren<Collider>())
            {
                if (shape != null && !shape.isTrigger)
                {
                    Physics.IgnoreCollision(shape, into, true);
                    _sunk.Add(shape);
                }
            }
        }

        private void Rise()
        {
            // If the struck collider is gone, nothing needs restoring, but the list is still
            // cleared.
            if (_into != null)
            {
                foreach (var shape in _sunk)
                {
                    if (shape != null)
                    {
                        Physics.IgnoreCollision(shape, _into, false);
                    }
                }
            }
            _sunk.Clear();
            _into = null;
        }

        // The joint gave way; bite again after a breath.
        private void OnJointBreak(float force)
        {
            // Unity removes a broken joint itself, so the field is only cleared here.
            _joint = null;
            StakeBreaks++;
            Rise();
            _nextStake = Time.time + 2f;
        }

        private void Unstake()
        {
            if (_joint != null)
            {
                // Destroy takes effect at the end of the frame; clearing the field now makes
                // Staked read false straight away.
                Destroy(_joint);
                _joint = null;
            }
            Rise();
        }

        private void OnDestroy()
        {
            // Restores the collisions a stake had turned off, so the struck ground does not keep
            // ignoring colliders that remain.
            Unstake();
        }

        internal static string LastSaid = "";
    }
}
