/*
 * Runs the powered parts of a contraption: rockets that push its rigidbody in timed bursts,
 * cannons that fire rocks, and heads that steer it toward its creator or strike nearby foes, all
 * paid for from a battery reserve kept in the ZDO. Any client can ask through AskBurst or
 * AskShoot, which send an "MP_CtRest" RPC to the view's owner. OnAsk on the owner checks switches,
 * cooldowns and power, spends units, and answers the asker with op 3 (fire) or op 4 (a message
 * key). Physics runs only on the owner in FixedUpdate, which publishes the remaining burn as
 * "MP_ct_burst" so Update on every client can light and puff the rocket mouths. Gather keeps the
 * part lists current and runs before every read of them.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The rockets and cannons are the body's contraption parts,
    // so ALL controls live here.
    // ZNetView always has an owner. She is the owner,
    // and as such She has control over the entire thing.
    //     a) runs on whoever's near
    //     b) asks her
    internal sealed class ContraptionRest : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; every other method checks it before touching the network, since a missing
        /// view disables the component.
        /// </summary>
        internal ZNetView View;
        private Contraption _body;
        private Rigidbody _rb;

        // The parts.
        private readonly List<ContraptionPart> _rockets = new List<ContraptionPart>();
        /// <summary>
        /// Order matters: a cannon is named by its index in this list, both in requests and in the
        /// _rest cooldowns.
        /// </summary>
        private readonly List<ContraptionPart> _cannons = new List<ContraptionPart>();
        private readonly List<ContraptionPart> _heads = new List<ContraptionPart>();
        // A light where each rocket's mouth is: where the gas comes out.
        private readonly List<Light> _glows = new List<Light>();
        /// <summary>
        /// Cannon index to the Time.time at which it may fire again; kept only in the owner's
        /// memory and emptied by each rebuild in Gather.
        /// </summary>
        private readonly Dictionary<int, float> _rest = new Dictionary<int, float>();
        /// <summary>
        /// Starts at -1 so the first Gather always rebuilds, whatever Rev the body reports.
        /// </summary>
        private int _seenRev = -1;

        // Her timing as in her "it's my turn" decision.
        private bool _owned;
        /// <summary>
        /// The switch state seen last physics step, used to catch the off-to-on edge.
        /// </summary>
        private bool _wasRunning;
        /// <summary>
        /// Seconds of rocket burn left on the owner.
        /// </summary>
        private float _burst;
        /// <summary>
        /// Time.time before which a new burst is refused.
        /// </summary>
        private float _restUntil;
        /// <summary>
        /// Next Time.time at which Thrust may write the burn time to the ZDO.
        /// </summary>
        private float _nextWrite;
        /// <summary>
        /// Head drain built up locally and not yet taken from the stored units.
        /// </summary>
        private float _owed;
        /// <summary>
        /// One buffer shared by all instances for the range query in Nearest.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Time of the last foe search, for LookDue.
        /// </summary>
        private float _lastLook;
        /// <summary>
        /// Time of the last head strike, for RuneRestMath.Strikes.
        /// </summary>
        private float _lastHit;

        // The last thing this said, as seen locally.
        // Local to her and whoever asked. Not to anyone else.
        internal static string LastSaid = "";

        /// <summary>
        /// Only Burst and the owner's FixedUpdate change _burst, so on a client that never owned
        /// the view this stays 0; Burning reads the shared value instead.
        /// </summary>
        internal float BurstLeft
        {
            get { return _burst; }
        }

        // How long She's held a rocket on the ground, and followed.
        internal float PushedFor { get; private set; }

        /// <summary>
        /// Seconds of owner physics steps in which Follow wanted more than 0.1 speed, as PushedFor
        /// sums steps where Thrust actually pushed.
        /// </summary>
        internal float FollowedFor { get; private set; }

        /// <summary>
        /// Counts head strikes dealt while this client owned the view.
        /// </summary>
        internal int Strikes { get; private set; }

        /// <summary>
        /// Counts rocks spawned on this client, which is the client that asked to shoot.
        /// </summary>
        internal int Shots { get; private set; }

        /// <summary>
        /// The light state last applied by Update, so lights are toggled only on a change.
        /// </summary>
        private bool _burning;
        private float _nextPuff;

        internal bool Burning
        {
            // True on any client while the owner's last written burn is above zero; the owner
            // writes 0 the step the burn ends, so this goes false promptly.
            get { return View != null && View.IsValid() && View.GetZDO().GetFloat("MP_ct_burst", 0f) > 0f; }
        }

        private Character _foe;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            _body = GetComponent<Contraption>();
            _rb = GetComponent<Rigidbody>();
            // Without a view, a ZDO or the body there is nothing to run, so the component turns
            // itself off and the RPC is never registered.
            if (View == null || View.GetZDO() == null || _body == null)
            {
                enabled = false;
                return;
            }
            // One RPC name carries all four ops; the first int of the package picks which.
            View.Register<ZPackage>("MP_CtRest", OnAsk);
        }

        // The list can hold a null once a part has gone. One null anywhere
        // is reason to walk the body again.
        private static bool Stale(List<ContraptionPart> parts)
        {
            // Unity objects that were destroyed compare equal to null, so a removed part is caught
            // here even when Rev did not change.
            foreach (ContraptionPart member in parts)
            {
                if (member == null)
                {
                    return true;
                }
            }
            return false;
        }

        // Whoever asks runs this too, so a thing assembled with the peep
        // open is known anyway. Revision first: unchanged parts are free.
        private void Gather()
        {
            int rev = _body.Rev;
            // With Rev unchanged and no destroyed parts this returns at once, which is why Update
            // and FixedUpdate can call it every frame.
            if (rev == _seenRev && !Stale(_rockets) && !Stale(_cannons) && !Stale(_heads))
            {
                return;
            }
            _seenRev = rev;
            _rockets.Clear();
            _cannons.Clear();
            _heads.Clear();
            // Old mouth lights are destroyed first, since Glow makes a fresh one per rocket and
            // _glows[i] must stay paired with _rockets[i].
            foreach (Light glow in _glows)
            {
                if (glow != null)
                {
                    Destroy(glow.gameObject);
                }
            }
            _glows.Clear();
            // Cooldowns are keyed by cannon index and indexes can shift in the rebuild, so they
            // are dropped.
            _rest.Clear();
            foreach (ContraptionPart member in GetComponentsInChildren<ContraptionPart>())
            {
                if (member == null)
                {
                    continue;
                }
                if (member.Kind == ContraptionKind.Rocket)
                {
                    _rockets.Add(member);
                    _glows.Add(Glow(member.transform));
                }
                else if (member.Kind == ContraptionKind.Cannon)
                {
                    _cannons.Add(member);
                }
                else if (member.Kind == ContraptionKind.Head)
                {
                    _heads.Add(member);
                }
            }
            // New lights start disabled, so resetting the cached state lets Update's next
            // comparison turn them on if a burn is under way.
            _burning = false;
        }

        // A rocket's mouth gets lit. A small point light just behind the
        // barrel, off until she fires.
        private static Light Glow(Transform holder)
        {
            GameObject go = new GameObject("mouth");
            go.transform.SetParent(holder, false);
            // The offset is in the rocket's own frame: 0.3 up and 0.6 back along its forward axis.
            go.transform.localPosition = new Vector3(0f, 0.3f, -0.6f);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.62f, 0.3f);
            light.intensity = 1.1f;
            light.range = 5f;
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }

        /// <summary>
        /// value defaults to 0 for burst requests, which carry no data.
        /// </summary>
        private void Send(int op, int number, float value = 0f)
        {
            if (View == null || !View.IsValid())
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(number);
            pkg.Write(value);
            // Target unset: the owner of this view gets it.
            View.InvokeRPC("MP_CtRest", pkg);
        }

        // There is ALWAYS an owner. As such she can say no because she's
        // the one with the battery.
        internal void AskBurst(Player player)
        {
            // The rocket check here only spares a round trip; the owner repeats it in Burst
            // against its own list.
            Gather();
            if (_rockets.Count == 0)
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("ct_burst_none"), 0, null);
                }
                return;
            }
            Send(1, 0);
        }

        internal void AskShoot(Player player, float lookYaw)
        {
            Gather();
            if (_cannons.Count == 0)
            {
                LastSaid = "ct_shot_none";
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("ct_shot_none"), 0, null);
                }
                return;
            }
            // A negative result from Aimed, given a tolerance of 30, means no cannon faces the
            // look yaw.
            int index = RuneRestMath.Aimed(Yaws(), lookYaw, 30f);
            if (index < 0)
            {
                LastSaid = "rune_cannon_aim";
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("rune_cannon_aim"), 0, null);
                }
                return;
            }
            LastSaid = "asked";
            // The owner repeats the choice from lookYaw against its own list and does not read
            // this index, so the yaw decides which cannon fires.
            Send(2, index, lookYaw);
        }

        internal float[] CannonYaws
        {
            // Gather: the peep stands where you're looking, and the body
            // may well not.
            get { Gather(); return Yaws(); }
        }

        /// <summary>
        /// Entries line up with _cannons; a destroyed cannon gets yaw 0 instead of being skipped,
        /// keeping later indexes stable until the next Gather.
        /// </summary>
        private float[] Yaws()
        {
            float[] yaws = new float[_cannons.Count];
            for (int i = 0; i < _cannons.Count; i++)
            {
                yaws[i] = _cannons[i] != null ? RuneArms.Yaw(_cannons[i].transform.forward) : 0f;
            }
            return yaws;
        }

        private void OnAsk(long sender, ZPackage pkg)
        {
            int op = pkg.ReadInt();
            int number = pkg.ReadInt();
            float value = pkg.ReadSingle();
            // Op 3 comes from the owner back to the asker and is handled before the ownership
            // check, since the asker need not be the owner.
            if (op == 3)
            {
                LastSaid = "fired";
                Shoot(number);
                return;
            }

            // Op 4 carries a key string after the three common fields; Say always writes 0 as
            // number, so the message shows whenever there is a local player.
            if (op == 4)
            {
                Player player = Player.m_localPlayer;
                string key = pkg.ReadString();
                LastSaid = key;
                if (player != null && number >= 0)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T(key, DeviceBatteryMath.Shown(value)), 0, null);
                }
                return;
            }

            // Ops 1 and 2 change the reserve and the cooldowns, so only the owner acts on them;
            // anyone else drops the request.
            if (View == null || !View.IsValid() || !View.IsOwner())
            {
                return;
            }
            Gather();
            ZDO zdo = View.GetZDO();
            if (!Contraptions.On)
            {
                Say(sender, "ct_off", 0f);
                return;
            }
            // Stored units are clamped to the battery size for the given kind, so a stored value
            // above that size is spent as if the battery were full.
            int power = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
            float have = DeviceBatteryMath.Clamp(zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(power));
            if (op == 1)
            {
                Burst(sender, zdo, power, have, true);
            }
            else if (op == 2)
            {
                // The peep's arms turns everything off
                if (!RuneArms.CannonOn)
                {
                    Say(sender, "rune_arm_off", 0f);
                    return;
                }
                int index = RuneRestMath.Aimed(Yaws(), value, 30f);
                if (index < 0 || index >= _cannons.Count)
                {
                    Say(sender, "ct_shot_none", 0f);
                    return;
                }
                float rest;
                // TryGetValue leaves rest at 0 for a cannon with no entry yet.
                _rest.TryGetValue(index, out rest);
                if (!RuneRestMath.Rested(Time.time, rest))
                {
                    Say(sender, "rune_cannon_rest", 0f);
                    return;
                }
                if (power == 0)
                {
                    Say(sender, "rune_power_none", 0f);
                    return;
                }
                float left;
                // A shot costs 8 units; on failure the ZDO is left untouched.
                if (!DeviceBatteryMath.Spend(have, 8f, out left))
                {
                    Say(sender, "rune_arm_empty", 0f);
                    return;
                }
                zdo.Set("MP_rd_units", left);
                // Two seconds of rest for this cannon alone; a new owner starts with no cooldowns.
                _rest[index] = Time.time + 2f;
                ZPackage shoot = new ZPackage();
                shoot.Write(3);
                shoot.Write(index);
                shoot.Write(left);
                // Targeted at the asking peer only, which then spawns the rock itself; op 3
                // handling does not read the units sent with it.
                View.InvokeRPC(sender, "MP_CtRest", shoot);
            }
        }

        // Needs something to burst.
        // Needs power and to be on.
        // Rest is checked on top.
        // Lastly charges up
        private bool Burst(long sender, ZDO zdo, int power, float have, bool loud)
        {
            // When both checks fail, the missing rockets are reported rather than the power
            // switch.
            if (_rockets.Count == 0 || !DeviceBattery.On)
            {
                if (loud)
                {
                    Say(sender, _rockets.Count == 0 ? "ct_burst_none" : "rune_power_off", 0f);
                }
                return false;
            }
            // CanBurst gets the current burn too; _restUntil is set below to 7 seconds after a
            // start, 3 of burn plus 4 of rest.
            if (!RuneRestMath.CanBurst(Time.time, _restUntil, _burst))
            {
                if (loud)
                {
                    Say(sender, "ct_burst_rest", 0f);
                }
                return false;
            }
            if (power == 0)
            {
                if (loud)
                {
                    Say(sender, "rune_power_none", 0f);
                }
                return false;
            }
            float left;
            // The whole 3-second burn is paid up front, with the price scaled by rocket count
            // through BurstTotal.
            if (!DeviceBatteryMath.Spend(have, RuneRestMath.BurstTotal(_rockets.Count), out left))
            {
                if (loud)
                {
                    Say(sender, "rune_power_empty", 0f);
                }
                return false;
            }
            zdo.Set("MP_rd_units", left);
            _burst = 3f;
            _restUntil = Time.time + 3f + 4f;
            // Written at once so clients see the burn start without waiting for Thrust's throttle,
            // which then waits half a second.
            zdo.Set("MP_ct_burst", _burst);
            _nextWrite = Time.time + 0.5f;
            // A little flame out of each mouth so she can see its working.
            foreach (ContraptionPart rocket in _rockets)
            {
                if (rocket != null)
                {
                    RuneDevices.Fx(2, rocket.transform.position, rocket.transform.rotation);
                }
            }
            // loud is false for the switch-on burst from FixedUpdate, whose sender 0L is no peer
            // to answer.
            if (loud)
            {
                Say(sender, "ct_burst", left);
            }
            return true;
        }

        private void Say(long sender, string key, float units)
        {
            // Layout matches what OnAsk reads for op 4: op, number, float, then the key string.
            ZPackage pkg = new ZPackage();
            pkg.Write(4);
            pkg.Write(0);
            pkg.Write(units);
            pkg.Write(key);
            View.InvokeRPC(sender, "MP_CtRest", pkg);
        }

        // This plays on whoever's client fires the shot!
        private void Shoot(int index)
        {
            Player player = Player.m_localPlayer;
            Gather();
            // The index was picked against the owner's list; here it is looked up in this client's
            // own gathered cannons.
            if (player == null || index < 0 || index >= _cannons.Count || _cannons[index] == null)
            {
                return;
            }
            GameObject rock = RuneArms.RockPrefab();
            if (rock == null)
            {
                return;
            }
            // The peep mounts it blocks over, and may face elsewhere.
            Transform cannon = _cannons[index].transform;
            Vector3 forward = cannon.forward;
            forward.y = 0f;
            // A cannon pointing straight up or down has no horizontal heading, so the body's
            // forward is used instead.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = transform.forward;
            }
            forward.Normalize();
            // A flat heading (1,0,0) becomes (1,0.09,0) normalized, about 5 degrees above level.
            Vector3 dir = (forward + Vector3.up * 0.09f).normalized;
            // Spawn point is 1.2 ahead along the flat heading and 0.5 above the cannon.
            Vector3 at = cannon.position + forward * 1.2f + Vector3.up * 0.5f;
            GameObject shot = Instantiate(rock, at, Quaternion.LookRotation(dir));
            shot.AddComponent<RuneShot>();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 45f;
            hit.m_pushForce = 40f;
            hit.m_staggerMultiplier = 1f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.None;
            hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
            hit.m_hitType = HitData.HitType.Turret;
            // The body's velocity is added, so a rock fired forward from a body moving at 5 along
            // dir leaves at 50 rather than 45.
            Vector3 carry = _rb != null ? _rb.linearVelocity : Vector3.zero;
            shot.GetComponent<IProjectile>()?.Setup(player, dir * 45f + carry, 10f, hit, null, null);
            RuneArms.Shots++;
            Shots++;
            RuneDevices.Spawn("sfx_bomb_throw", at, Quaternion.LookRotation(dir), true, 1f);
        }

        private void FixedUpdate()
        {
            if (View == null || !View.IsValid() || _rb == null || _body == null)
            {
                return;
            }
            if (!View.IsOwner())
            {
                // Clearing this means that regaining ownership later reloads state from the ZDO.
                _owned = false;
                return;
            }
            ZDO zdo = View.GetZDO();
            if (!_owned)
            {
                // On taking over, the burn is read back, unpaid drain is dropped, and _wasRunning
                // takes the current switch so an already-on switch does not fire a second burst.
                _owned = true;
                _burst = zdo.GetFloat("MP_ct_burst", 0f);
                _owed = 0f;
                _wasRunning = zdo.GetBool("MP_rd_on", false);
            }
            Gather();
            if (!Contraptions.On)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            int power = DeviceBatteryMath.ValidKind(zdo.GetInt("MP_rd_power", 0));
            float units = DeviceBatteryMath.Clamp(zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(power));
            bool running = zdo.GetBool("MP_rd_on", false);
            // A burst when it is switched on.
            if (running && !_wasRunning && _rockets.Count > 0)
            {
                Burst(0L, zdo, power, units, false);
                // Burst may have spent units in the ZDO, so they are read again before Follow
                // decides whether heads may run.
                units = DeviceBatteryMath.Clamp(zdo.GetFloat("MP_rd_units", 0f), DeviceBatteryMath.Size(power));
            }
            _wasRunning = running;
            Thrust(zdo, dt);
            Follow(zdo, power, units, running, dt);
        }

        private void Thrust(ZDO zdo, float dt)
        {
            if (_burst <= 0f)
            {
                return;
            }
            // BurstLeft shortens the remaining burn by this step.
            _burst = RuneRestMath.BurstLeft(_burst, dt);
            if (_burst <= 0f)
            {
                // The end is written at once, not throttled, so every client's Burning and glows
                // turn off on its next frame.
                zdo.Set("MP_ct_burst", 0f);
                return;
            }
            // Enough to be seen. Not every frame.
            if (Time.time >= _nextWrite)
            {
                _nextWrite = Time.time + 0.5f;
                zdo.Set("MP_ct_burst", _burst);
            }
            Vector3 masks = Vector3.zero;
            foreach (ContraptionPart rocket in _rockets)
            {
                if (rocket != null)
                {
                    masks += rocket.transform.forward;
                }
            }
            // Rockets facing opposite ways cancel: one facing +x and one facing -x sum to zero and
            // nothing is pushed.
            if (masks.sqrMagnitude < 0.0001f)
            {
                return;
            }
            masks.Normalize();
            // Push comes from current speed, RuneDevices.Cap, rocket count and strength; a result
            // of 0 or below skips the push and is not counted in PushedFor.
            float push = RuneRestMath.BurstPush(_rb.linearVelocity.magnitude, RuneDevices.Cap, _rockets.Count, RuneDevices.Strength);
            if (push <= 0f)
            {
                return;
            }
            PushedFor += dt;
            if (RuneFeel.On)
            {
                // RuneFeel pushes at each rocket; otherwise one summed force goes along the
                // averaged direction.
                RuneFeel.PushAt(_rb, _rockets, ContraptionKind.Rocket, push);
            }
            else
            {
                _rb.AddForce(masks * push, ForceMode.Acceleration);
            }
        }

        private void Follow(ZDO zdo, int power, float units, bool running, float dt)
        {
            // Only while she can spare it.
            if (_heads.Count == 0 || !RuneRest.HeadsOn || !RuneRestMath.HeadRuns(running, power, units, _owed))
            {
                // When heads stop, drain not yet written is flushed so the stored units stay
                // correct.
                if (_owed > 0f)
                {
                    Flush(zdo);
                }
                _foe = null;
                return;
            }
            // Without a living creator the step is skipped but _foe and _owed are kept as they
            // are.
            Player owner = Player.GetPlayer(_body.Creator);
            if (owner == null || owner.IsDead())
            {
                return;
            }
            _owed = RuneRestMath.HeadOwed(_owed, dt, _heads.Count);
            // Drain is written to the ZDO only once 0.5 units have built up, not every step.
            if (_owed >= 0.5f)
            {
                Flush(zdo);
            }
            Vector3 center = _rb.worldCenterOfMass;
            // LookDue throttles the foe search; between looks the last foe is kept.
            if (RuneRestMath.LookDue(Time.time, _lastLook))
            {
                _lastLook = Time.time;
                _foe = Nearest(owner);
            }
            bool hunting = _foe != null && !_foe.IsDead();
            // Where it goes.
            Vector3 target = (hunting ? _foe.transform.position : owner.transform.position) - center;
            // The heading is flattened, so heads never push up or down.
            target.y = 0f;
            float gap = target.magnitude;
            // Strikes are checked before the 60 limit below, so their reach depends on Strikes
            // alone.
            if (hunting && RuneRestMath.Strikes(gap, Time.time, _lastHit))
            {
                _lastHit = Time.time;
                Strike(owner, _foe, center);
            }
            // Beyond 60 horizontal units from the target the body is not steered.
            if (gap > 60f)
            {
                return;
            }
            Vector3 dir = gap > 0.01f ? target / gap : Vector3.zero;
            float speed = RuneRestMath.WantSpeed(gap, RuneRestMath.StopAt(hunting));
            // The ground's speed, and the error between it and wanted.
            Vector3 before = _rb.linearVelocity;
            // Each horizontal axis gets its own servo force from wanted against current velocity;
            // vertical velocity is not touched.
            float fx = RuneRestMath.Servo(dir.x * speed, before.x, dt);
            float fz = RuneRestMath.Servo(dir.z * speed, before.z, dt);
            if (speed > 0.1f)
            {
                FollowedFor += dt;
            }
            if (fx != 0f || fz != 0f)
            {
                _rb.AddForce(new Vector3(fx, 0f, fz), ForceMode.Acceleration);
            }
        }

        private Character Nearest(Player owner)
        {
            Near.Clear();
            // The search is centred on the owner, not the body, with a radius of 12.
            Character.GetCharactersInRange(owner.transform.position, 12f, Near);
            Character best = null;
            float bestSq = float.MaxValue;
            foreach (Character c in Near)
            {
                if (c == null || c.IsDead() || !LegendPowers.Foe(owner, c))
                {
                    continue;
                }
                float sq = (c.transform.position - owner.transform.position).sqrMagnitude;
                // Among candidates that Guards accepts at their distance from the owner, the
                // closest wins; the root is taken only for those closer than the best so far.
                if (sq < bestSq && RuneRestMath.Guards(Mathf.Sqrt(sq)))
                {
                    best = c;
                    bestSq = sq;
                }
            }
            // Cleared again so the shared static list keeps no references between calls.
            Near.Clear();
            return best;
        }

        private void Strike(Player owner, Character foe, Vector3 from)
        {
            // Players and tamed creatures are never hit.
            if (foe.IsPlayer() || foe.IsTamed())
            {
                return;
            }
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 15f;
            hit.m_pushForce = 20f;
            // The body, not ground zero.
            hit.m_point = foe.GetCenterPoint();
            // The direction runs from the body's centre of mass to the foe's centre.
            hit.m_dir = (foe.GetCenterPoint() - from).normalized;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // The creator is set as attacker, so the hit counts as theirs.
            hit.SetAttacker(owner);
            foe.Damage(hit);
            Strikes++;
            RuneDevices.Spawn("vfx_HitSparks", foe.GetCenterPoint(), Quaternion.identity, true, 0.6f);
        }

        // Onto the shared reserve, so the peep's read is true.
        private void Flush(ZDO zdo)
        {
            if (_owed <= 0f)
            {
                return;
            }
            // Reads the raw ZDO value, not the clamped copy FixedUpdate used, and takes the whole
            // owed amount at once.
            zdo.Set("MP_rd_units", RuneW1Math.Drain(zdo.GetFloat("MP_rd_units", 0f), _owed));
            _owed = 0f;
        }

        // Every client, where it is. The fire and the glow are not
        // accurate. Fine.
        private void Update()
        {
            // Headless instances skip lights and effects.
            if (View == null || !View.IsValid() || GUIManager.IsHeadless())
            {
                return;
            }
            Gather();
            if (_rockets.Count == 0)
            {
                return;
            }
            bool burning = Contraptions.On && View.GetZDO().GetFloat("MP_ct_burst", 0f) > 0f;
            if (burning != _burning)
            {
                _burning = burning;
                foreach (Light glow in _glows)
                {
                    if (glow != null)
                    {
                        glow.enabled = burning;
                    }
                }
            }
            if (!burning)
            {
                return;
            }
            // A patient flicker, all together.
            float level = 1.1f * (0.85f + 0.15f * Mathf.Sin(Time.time * Mathf.PI * 0.8f));
            foreach (Light glow in _glows)
            {
                if (glow != null)
                {
                    glow.intensity = level;
                }
            }
            if (Time.time < _nextPuff)
            {
                return;
            }
            // While burning, puffs repeat every 0.8 seconds.
            _nextPuff = Time.time + 0.8f;
            // A loose puff off each mouth, its point back.
            foreach (ContraptionPart rocket in _rockets)
            {
                if (rocket != null)
                {
                    // Each puff sits 0.6 behind and 0.3 above its rocket and faces back along
                    // -forward.
                    RuneDevices.Spawn("fx_DvergerMage_Fire_hit", rocket.transform.position - rocket.transform.forward * 0.6f + Vector3.up * 0.3f, Quaternion.LookRotation(-rocket.transform.forward), View.IsOwner(), 0.3f);
                }
            }
        }
    }
}
