/*
 * Runs a sea boss in two halves. On the owning peer, Update steers it each frame, and every
 * quarter second Think starts at most one attack, chosen by a fixed priority, as a coroutine that
 * holds _busy until it ends. Every visible effect travels as one MP_KrakenFx message carrying an
 * encoded code, a point and a target. OnFx replays that message on every peer, driving the arm
 * rig, sounds and shared state such as _sinking, _diving, _stage and the trap's wraps. Clients
 * answer through Ask, which reaches only the owner, to cut wraps and pin arms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The serpent's head and voice. Server side it picks one thing every quarter second:
    /// a slap, a slam, ink, more beasts, a dive, a beam swept across the water, or from
    /// the second stage on a trap that wraps a ship in four arms the crew has to cut.
    /// Every picture it makes goes to everyone in range as a message.
    ///
    /// The beam is a wind-up with the jaw lit, then fire in a line that sweeps sideways;
    /// in the last stage there is a second sweep back the other way. Ship hulls on the
    /// line take their share through the same dents-and-shields arithmetic a swing uses.
    /// The line keeps its width as it goes (7 m out at the body, 20 m far out).
    ///
    /// It sinks away when it is stranded with nobody fighting it, when nobody comes near,
    /// or when it came up by itself and the feature is off. On death its spoils come up
    /// in crates.
    /// </summary>
    internal sealed class KrakenBrain : MonoBehaviour
    {
        // server picture codes; the arm rides in the hundreds.
        internal const int FxRise = 1;
        internal const int FxRoar = 2;
        internal const int FxSlamUp = 3;
        internal const int FxSlamDown = 4;
        internal const int FxInk = 7;
        internal const int FxSlap = 8;
        internal const int FxSink = 9;
        internal const int FxStage = 10;
        internal const int FxBeamFrom = 11;           // where the line starts
        internal const int FxBeamWind = 12;           // end of the line, arm is the stage
        internal const int FxBeamFire = 13;           // end of the line, arm is how long the burst is for, in tenths
        internal const int FxDive = 14;
        internal const int FxSurface = 15;            // back up where the dive hid it
        internal const int FxTrap = 16;               // a ship taken, target is the ship
        internal const int FxCut = 17;                // one wrap cut, arm is which
        internal const int FxFree = 18;               // every wrap was cut in time
        internal const int FxCrush = 19;              // the wraps held to the end
        internal const int FxCutHit = 20;             // a blow that lands on a wrap
        internal const int FxHurt = 21;               // it was hit
        internal const int FxPin = 22;                // one arm is being made to be still
        internal const int FxSlapHit = 23;            // where a slap landed
        internal const int FxPinAsk = 24;             // a client asks the owner to pin an arm
        internal const int FxTrapWarn = 25;           // a trap is coming
        internal const int FxTrapMiss = 26;           // it was not coming

        // encoded values are code + 100*(arm+1); pictures that need no arm pass -1.
        internal const float TrapWind = 3f;
        internal const float SlamWindHandled = 1.6f;
        internal const float SlamWindPlain = 2f;
        internal const float TrapRing = 9f;             // how far the ship may move during the trap's warning
        /// <summary>
        /// Filled in OnHurt. Once it reaches 4% of max health in stage 1 or later, the next dive is
        /// pulled forward.
        /// </summary>
        private float _hurtSum;             // server, damage taken inside the current six-second window
        /// <summary>
        /// ZDO bool. When it is set, Living Water is off and no player is within 260 m, Think sends
        /// the Kraken away.
        /// </summary>
        internal const string WildKey = "MP_lw_wild";   // a Kraken that came up by itself
        private const float StrandedGrace = 60f;        // seconds stranded before it gives up
        private const float FightMemory = 30f;          // how long a blow keeps it there

        /// <summary>
        /// Grows by 2 at each two-second shore check while stranded and returns to 0 once in open
        /// sea. Thirty stranded checks in a row reach StrandedGrace.
        /// </summary>
        private float _strandedFor;
        /// <summary>
        /// Unit direction toward deeper ocean from Deeper, or zero. Steer swims along it while
        /// stranded.
        /// </summary>
        private Vector3 _escape;
        /// <summary>
        /// Makes Leave log its reason once, however often it is called.
        /// </summary>
        private bool _told;

        private float _hurtFrom; // server, when the current six-second window began

        // ---- the body ----
        internal const float BeamWind = 2.6f;
        internal const float BeamSweep = 2.2f;
        internal const float TrapTime = 24f;        // how long the wraps hold
        internal const float StunTime = 7f;
        private const int Wraps = 4;

        private ZNetView _view;
        private Character _me;
        private SeaRig _rig;
        private KrakenBody _body;
        private float _next;
        /// <summary>
        /// Times (Time.time) when each attack may next start. _alone instead counts seconds with
        /// nobody near, and _born is the Awake time behind the start-up delays.
        /// </summary>
        private float _slap, _slam, _ink, _adds, _beam, _dive, _trap, _alone, _born;

        private float _leashAt;
        /// <summary>
        /// Each attack coroutine holds _busy from start to end, which stops Think starting another
        /// and Steer moving. _stranded is refreshed every two seconds.
        /// </summary>
        private bool _stranded, _diving, _busy;
        /// <summary>
        /// 0, 1 or 2. Set from health on the owner in CheckStage and from FxStage messages on every
        /// peer.
        /// </summary>
        private int _stage;
        private bool _sinking;
        private float _sinkStart;
        private float _stunUntil;     // stunned after its wraps were cut
        private float _pinnedUntil;   // an arm was pinned; it moves slower till then
        private float _hurtAt;
        // the trap: four wraps on one ship, each cut on its own
        private bool _trapping;
        private float _trapEnds;
        /// <summary>
        /// Per-arm time until which that arm stays pinned. Arms numbered 16 or more are never
        /// pinned.
        /// </summary>
        private readonly float[] _pinnedArm = new float[16];

        /// <summary>
        /// Wrap health, kept only by the owner and lowered by FxCutHit. _wrapsLeft counts wraps
        /// still above 0.
        /// </summary>
        private readonly float[] _wrapHp = new float[Wraps];
        private int _wrapsLeft;
        private readonly KrakenWrap[] _wraps = new KrakenWrap[Wraps];
        /// <summary>
        /// Rig arm holding each wrap, or -1 for none. Taken reads this so attacks avoid a wrapping
        /// arm.
        /// </summary>
        private readonly int[] _trapArms = { -1, -1, -1, -1 };
        private readonly float[] _trapOffsets = new float[Wraps];
        private Vector3 _beamFrom;
        private Ship _trapShip;
        /// <summary>
        /// Set by ShipShape when the trap starts and reused every frame by TrapTick.
        /// </summary>
        private float _trapDeck, _trapHalf;
        private float _hintAt;
        private KrakenArena _arena;
        private const float TurnSpeed = 28f;   // degrees a second, so there is a side to be off
        private const float BeamTurn = 45f;    // degrees a second while it aims the beam
        private const float HoldFar = 44f;     // the gap it keeps

        /// <summary>
        /// Time of the last blow landed or taken. Starting at -999 makes Fighting false until a
        /// real blow.
        /// </summary>
        private float _lastFight = -999f;
        /// <summary>
        /// Starting at -100 keeps Update's rise branch idle until FxRise arrives.
        /// </summary>
        private float _riseStart = -100f;
        private float _riseLength = 7f;
        private float _diveStart = -100f;
        private MonsterAI _ai;
        private Rigidbody _rb;
        /// <summary>
        /// _aim is the ship of the nearest player within 160 m, or that player when not aboard.
        /// </summary>
        private Vector3 _aim;          // refreshed every half second
        private float _aimAt;
        private bool _haveAim;
        /// <summary>
        /// Shove still to be applied from Crowd, spent in Steer at up to 7 m a second.
        /// </summary>
        private Vector3 _push;

        /// <summary>
        /// Static set of the MonsterAI of every live Kraken, added in Awake and removed in
        /// OnDestroy.
        /// </summary>
        internal static readonly HashSet<MonsterAI> Steered = new HashSet<MonsterAI>();

        // the colliders found around a point, shared so a search allocates nothing
        private static readonly Collider[] Near_ = new Collider[256];

        // how far its body reaches from its middle; taken off a hull's distance before the gap is kept.
        internal const float BodyReach = 15f;
        // how close its body is allowed to lie against a hull.
        internal const float HullGap = 8f;
        /// <summary>
        /// The beam is only chosen when the target is within this many metres.
        /// </summary>
        internal const float JetReach = 110f;
        /// <summary>
        /// Share of Hit a player takes per beam tick.
        /// </summary>
        internal const float JetShare = 0.45f;
        /// <summary>
        /// Smallest gap in seconds between two beam hits on the same player.
        /// </summary>
        internal const float JetTick = 0.5f;
        /// <summary>
        /// Metres the beam line runs past the swept point.
        /// </summary>
        internal const float JetOvershoot = 12f;
        /// <summary>
        /// Least fraction of a hull blow that Hull lets through the hull's cover.
        /// </summary>
        internal const float HullFloor = 0.5f;
        /// <summary>
        /// Multiplied with ShipHull.Size when a hull blow is paced.
        /// </summary>
        internal const float HullPace = 0.19f;
        /// <summary>
        /// Share of Hit per second of crushing. When the wraps hold, also the share of current hull
        /// health taken.
        /// </summary>
        internal const float CrushShare = 0.2f;
        internal const string DefeatKey = "defeated_kraken";

        /// <summary>
        /// Wind-up of a slam in seconds: 1.6 when ShipHandling.On, else 2. Each peer reads its own
        /// value, so the owner's Slam and every peer's SlamAnim and warning rings each use the
        /// local reading.
        /// </summary>
        internal static float SlamWind
        {
            get { return ShipHandling.On ? SlamWindHandled : SlamWindPlain; }
        }

        /// <summary>
        /// Runs on every peer. Caches siblings, registers the effect message, hooks death and
        /// damage, and staggers the first attacks to 9, 13, 18, 24, 30 and 45 s after Awake. The
        /// trap stays off at float.MaxValue until stage 1. MP_lw_kind marks the ZDO, so only an
        /// owner that finds it still at 0 sends FxRise. A later load or owner change skips the
        /// rise.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _me = GetComponent<Character>();
            _rig = GetComponentInChildren<SeaRig>();
            _body = GetComponent<KrakenBody>();
            _ai = GetComponent<MonsterAI>();
            _arena = GetComponent<KrakenArena>();
            _rb = GetComponent<Rigidbody>();
            if (_ai != null) Steered.Add(_ai);
            _born = Time.time;
            // With no valid view, nothing is registered, so this instance neither sends nor hears
            // effects.
            if (_view == null || !_view.IsValid()) return;
            _view.Register<int, Vector3, ZDOID>("MP_KrakenFx", OnFx);
            if (_me != null)
            {
                _me.m_onDeath += OnDeath;
                _me.m_onDamaged += OnHurt;
            }
            _slap = Time.time + 9f;
            _slam = Time.time + 13f;
            _beam = Time.time + 18f;
            _ink = Time.time + 24f;
            _adds = Time.time + 30f;
            _dive = Time.time + 45f;
            _trap = float.MaxValue;
            if (_view.IsOwner() && _view.GetZDO().GetInt("MP_lw_kind", 0) == 0)
            {
                _view.GetZDO().Set("MP_lw_kind", 1);
                StartCoroutine(RiseSoon());
            }
        }

        private IEnumerator RiseSoon()
        {
            yield return null;
            Send(FxRise, transform.position, ZDOID.None);
        }

        /// <summary>
        /// Broadcasts one int, kind + 100 × (arm + 1). Arm -1 leaves the bare kind. Arm 2 with
        /// FxSlamUp (3) gives 303, which OnFx splits into 303 % 100 = 3 and 303 / 100 - 1 = 2.
        /// Kinds must stay below 100 and arms at -1 or above.
        /// </summary>
        private void Send(int kind, Vector3 at, ZDOID target, int arm = -1)
        {
            if (_view != null && _view.IsValid())
                _view.InvokeRPC(ZNetView.Everybody, "MP_KrakenFx", kind + 100 * (arm + 1), at, target);
        }

        /// <summary>
        /// Same encoding as Send, but it reaches only the ZDO's current owner, who alone keeps wrap
        /// health and grants pins.
        /// </summary>
        private void Ask(int kind, Vector3 at, int arm)
        {
            if (_view != null && _view.IsValid())
                _view.InvokeRPC(_view.GetZDO().GetOwner(), "MP_KrakenFx", kind + 100 * (arm + 1), at, ZDOID.None);
        }
        /// <summary>
        /// The amount rides in the point's x because the message has no float field. The owner
        /// clamps it to 0–2000.
        /// </summary>
        internal void AskCut(int index, float amount)
        {
            Ask(FxCutHit, new Vector3(amount, 0f, 0f), index);
        }
        /// <summary>
        /// Client side: skips while a pin is known to run, asks the owner, and shows the local
        /// player the pinned message at once, before the owner has granted anything.
        /// </summary>
        internal void AskPin(int arm, Vector3 at)
        {
            if (Time.time < _pinnedUntil) return;   // one person ask; everyone hears the same pin
            Ask(FxPinAsk, at, arm);
            var me = Player.m_localPlayer;
            if (me != null)
                me.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_pinned"));
        }

        internal int Stage { get { return _stage; } }
        internal bool Leaving { get { return _sinking; } }

        /// <summary>
        /// Base blow from LivingWater.KrakenHit, 15% more per stage, so stage 2 gives 1.3 times.
        /// Each attack takes a share of it.
        /// </summary>
        private float Hit
        {
            get { return LivingWater.KrakenHit * (1f + 0.15f * _stage); }
        }

        // how long its cooldowns last: shorter with every stage, longer while an arm is pinned
        private float Pace
        {
            // Stage 2 with a pinned arm gives 0.65 × 1.3 = 0.845, so the 22 s beam cooldown
            // becomes about 18.6 s.
            get { return (_stage >= 2 ? 0.65f : _stage == 1 ? 0.85f : 1f) * (Time.time < _pinnedUntil ? 1.3f : 1f); }
        }

        /// <summary>
        /// Runs on every peer. It eases the rig's Rise and keeps stun calm and the trap arms in
        /// place. Only the living owner that is not sinking steers each frame and thinks at most
        /// every 0.25 s.
        /// </summary>
        private void Update()
        {
            if (_rig != null)
            {
                // Sinking wins over diving, and diving over rising. Sinking lowers Rise over 5 s,
                // diving over 2.5 s, and rising lifts it over _riseLength. The rise branch stops
                // one second after Rise reached 1.
                if (_sinking)
                    _rig.Rise = Mathf.Clamp01(1f - (Time.time - _sinkStart) / 5f);
                else if (_diving)
                    _rig.Rise = Mathf.Clamp01(1f - (Time.time - _diveStart) / 2.5f);
                else if (Time.time - _riseStart < _riseLength + 1f)
                    _rig.Rise = Mathf.Clamp01((Time.time - _riseStart) / _riseLength);
                // Re-applied each frame of the stun, so other writes to Calm are overwritten until
                // it ends.
                if (Time.time < _stunUntil) _rig.Calm = 0.35f;
            }
            // Comes before the owner check because every peer draws the wraps on the ship.
            TrapTick();
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _me == null || _me.IsDead() || _sinking) return;
            Steer();
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            Think();
        }

        /// <summary>
        /// Runs the leaving checks first, then starts at most one attack, trying trap, beam, dive,
        /// slam, ink, more beasts and slap in that order. The first one ready wins, and its
        /// cooldown, scaled by Pace, is set before its coroutine starts.
        /// </summary>
        private void Think()
        {
            Vector3 here = transform.position;
            // The shore check runs every 2 s and skips the first 10 s after Awake.
            if (Time.time - _born > 10f && Time.time >= _leashAt)
            {
                _leashAt = Time.time + 2f;
                _stranded = !LivingWater.OpenSea(here, 6f, 20f, false);
                if (_stranded)
                {
                    _strandedFor += 2f;
                    _escape = Deeper(here);
                }
                else
                {
                    _strandedFor = 0f;
                    _escape = Vector3.zero;
                }
            }
            // Only a Kraken with the wild flag leaves this way, and only with no player within 260
            // m.
            if (!LivingWater.On && Wild && !LivingWater.AnyPlayerNear(here, 260f))
            {
                Leave("Living Water is off and this Kraken came up on its own");
                return;
            }
            // Needs 30 stranded checks in a row. A blow in the last 30 s, or lost health with a
            // player within 95 m, keeps it there.
            if (_stranded && _strandedFor >= StrandedGrace && !Fighting(here))
            {
                Leave("it was stranded in shallow water or near land for " + Mathf.RoundToInt(_strandedFor).ToString() + " s with nobody fighting it");
                return;
            }
            Player target = LivingWater.NearestPlayer(here, 95f);
            if (LivingWater.LeftBehind(_view, here, 260f, 120f))
            {
                Leave("nobody came within 260 m for 120 s of world time, it was left behind");
                return;
            }
            if (!LivingWater.AnyPlayerNear(here, 260f))
            {
                // Each call adds 0.25, so 120 takes 480 calls in a row with nobody near. Calls are
                // at least a quarter second apart, so this takes no less than 120 s.
                _alone += 0.25f;
                if (_alone > 120f) Leave("nobody came within 260 m for 120 s");
                return;
            }
            _alone = 0f;
            CheckStage();
            // FxStage messages set _stage without touching _trap. An owner whose stage came only
            // from those messages still gets its first trap 6 s later.
            if (_stage >= 1 && _trap == float.MaxValue) _trap = Time.time + 6f;
            // No attack with no player within 95 m, while busy or stunned, or in the first 8 s.
            if (target == null || _busy || Time.time - _born < 8f || Time.time < _stunUntil) return;

            float pace = Pace;
            Ship ship = LivingWater.ShipOf(target);
            float distance = Vector3.Distance(here, target.transform.position);
            // The trap needs the target aboard a ship whose middle is within 60 m.
            if (_stage >= 1 && ship != null && Time.time >= _trap && Vector3.Distance(here, ship.transform.position) < 60f)
            {
                _trap = Time.time + 55f * pace;
                StartCoroutine(Trap(ship));
                return;
            }
            if (Time.time >= _beam && distance < JetReach)
            {
                _beam = Time.time + 22f * pace;
                StartCoroutine(Beam(target));
                return;
            }
            // A pinned arm holds off the dive until _pinnedUntil passes.
            if (_stage >= 1 && Time.time >= _dive && Time.time >= _pinnedUntil)
            {
                _dive = Time.time + 40f * pace;
                StartCoroutine(Dive(target));
                return;
            }
            if (Time.time >= _slam)
            {
                _slam = Time.time + 13f * pace;
                StartCoroutine(Slam(target.transform.position, _stage >= 2));
                return;
            }
            if (Time.time >= _ink)
            {
                _ink = Time.time + 24f * pace;
                Vector3 inkAt = ship != null ? ship.transform.position : target.transform.position;
                Send(FxInk, inkAt, ZDOID.None);
                return;
            }
            if (_stage >= 1 && Time.time >= _adds)
            {
                _adds = Time.time + 32f * pace;
                // Two beasts in stage 1, three in stage 2, 14 m in front of it.
                int count = 1 + _stage;
                SeaKraken.Spawns(here + transform.forward * 14f, LivingWater.Tier(here), count);
                LivingWater.Sound("sfx_serpent_alerted", here, 1f);
                return;
            }
            // The slap, last in line, needs the target within 60 m.
            if (Time.time >= _slap && distance < 60f)
            {
                _slap = Time.time + 4.5f * pace;
                StartCoroutine(Slap(target));
            }
        }

        /// <summary>
        /// Health above 66% is stage 0, down to 33% stage 1, and below that stage 2, so 50% gives
        /// 1. The stage only rises. A drop straight from 0 to 2 sends one FxStage with arm 2.
        /// Leaving stage 0 arms the trap for 6 s later.
        /// </summary>
        private void CheckStage()
        {
            float health = _me.GetHealthPercentage();
            int stage = health <= 0.33f ? 2 : health <= 0.66f ? 1 : 0;
            if (stage > _stage)
            {
                if (_stage == 0) _trap = Time.time + 6f;
                Send(FxStage, transform.position, ZDOID.None, stage);
                Send(FxRoar, transform.position, ZDOID.None);
                _stage = stage;
            }
        }

        private static bool Near(Vector3 tip, Vector3 at, float within)
        {
            // Height is ignored, so an arm tip raised above the water still counts as over the
            // spot.
            tip.y = 0f;
            at.y = 0f;
            return Vector3.Distance(tip, at) <= within;
        }

        // waits until the arm's tip is over the spot, or the longest wait is up
        private IEnumerator Land(int arm, Vector3 at, float within, float longest)
        {
            // Ends early if the rig is gone. The caller strikes either way, so a slow arm delays a
            // blow by at most longest.
            float until = Time.time + longest;
            while (Time.time < until && _rig != null && !Near(_rig.TipOf(arm), at, within))
                yield return null;
        }

        /// <summary>
        /// Warns with FxSlap, waits 0.7 s plus up to 0.8 s for the arm, then hits within 4.5 m of
        /// where the target stood at the start. Moving away in time avoids it. Players take 0.6 of
        /// Hit, and ships 1.5 of Hit before pacing.
        /// </summary>
        private IEnumerator Slap(Player target)
        {
            _busy = true;
            Vector3 at = target.transform.position;
            int arm = PickArm(at, -1);
            Send(FxSlap, at, ZDOID.None, arm);
            yield return new WaitForSeconds(0.7f);
            yield return Land(arm, at, 3.5f, 0.8f);
            Strike(at, 4.5f, 0.6f, 1.5f);
            Send(FxSlapHit, at, ZDOID.None, arm);
            yield return new WaitForSeconds(0.5f);
            _busy = false;
        }

        /// <summary>
        /// Stage 2 adds a second impact 7 m to a random side, across the line from the body to the
        /// spot, made by a different arm. It lands right after the first, waiting at most 0.3 s for
        /// its arm.
        /// </summary>
        private IEnumerator Slam(Vector3 at, bool twin)
        {
            _busy = true;
            at.y = LivingWater.Water(at);
            int arm = PickArm(at, -1);
            Send(FxSlamUp, at, ZDOID.None, arm);
            Vector3 second = at;
            int other = -1;
            if (twin)
            {
                Vector3 side = Vector3.Cross(Vector3.up, (at - transform.position).normalized);
                second = at + side * (UnityEngine.Random.value < 0.5f ? 7f : -7f);
                other = PickArm(second, arm);
                Send(FxSlamUp, second, ZDOID.None, other);
            }
            // Both warning marks went out before this wait, so both show for the whole wind-up.
            yield return new WaitForSeconds(SlamWind);
            yield return Land(arm, at, 4f, 0.6f);
            Send(FxSlamDown, at, ZDOID.None, arm);
            LivingWater.Spawn("fx_WaterImpact_Big", at, Quaternion.identity);
            Strike(at, 7f, 1f, 2f);
            if (twin)
            {
                yield return Land(other, second, 4f, 0.3f);
                Send(FxSlamDown, second, ZDOID.None, other);
                LivingWater.Spawn("fx_WaterImpact_Big", second, Quaternion.identity);
                Strike(second, 7f, 1f, 2f);
            }
            yield return new WaitForSeconds(1f);
            _busy = false;
        }

        /// <summary>
        /// Hits each living player within radius, measured in 3D, with blunt Hit × share pushed
        /// away from its body; the hit is blockable and dodgeable. Each player hit refreshes
        /// _lastFight. Every ship with a collider in the sphere then takes Hit × hullShare through
        /// Hull.
        /// </summary>
        private void Strike(Vector3 at, float radius, float share, float hullShare)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsPlayer() || Vector3.Distance(c.transform.position, at) > radius) continue;
                var hit = new HitData();
                hit.m_damage.m_blunt = Hit * share;
                hit.m_point = c.transform.position;
                hit.m_dir = (c.transform.position - transform.position).normalized;
                hit.m_pushForce = 60f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                hit.SetAttacker(_me);
                c.Damage(hit);
                _lastFight = Time.time;
            }
            foreach (Ship ship in Ships(at, radius))
                Hull(ship, Hit * hullShare, true);
        }

        private void Hull(Ship ship, float amount, bool paced = true)
        {
            var wear = ship != null ? ship.GetComponent<WearNTear>() : null;
            if (wear == null || amount <= 0f) return;
            // Pacing scales by the ship's size: a Size of 2 leaves 0.19 × 2 = 0.38 of the amount.
            if (paced) amount *= HullPace * ShipHull.Size(ship);
            var hit = new HitData();
            hit.m_damage.m_blunt = amount;
            hit.m_point = ship.transform.position;
            hit.m_dir = Vector3.down;
            hit.SetAttacker(_me);
            // at least half of the blow gets past the hull's own cover
            float kept = Kept(wear, hit);
            // If the cover lets through a fraction kept under 0.5, the blow is raised so kept
            // times it equals half the amount. Kept 0.2 and amount 100 give 250, and 250 × 0.2 =
            // 50.
            if (kept < HullFloor) hit.m_damage.m_blunt = amount * HullFloor / kept;
            wear.Damage(hit);
        }

        // every ship with a collider inside the sphere, each once
        internal static List<Ship> Ships(Vector3 at, float within)
        {
            var ships = new List<Ship>();
            // The shared buffer holds 256 colliders, and OverlapSphereNonAlloc drops any beyond
            // that. A ship shows up once however many of its colliders were found.
            int count = Physics.OverlapSphereNonAlloc(at, within, Near_);
            for (int i = 0; i < count; i++)
            {
                Collider col = Near_[i];
                Ship ship = col != null ? col.GetComponentInParent<Ship>() : null;
                if (ship != null && !ships.Contains(ship)) ships.Add(ship);
            }
            return ships;
        }

        private Vector3 Maw()
        {
            if (_body != null && _body.Maw != null) return _body.Maw.position;
            // Without a maw transform, the beam starts 10 m ahead and 3 m up from its middle.
            return transform.position + transform.forward * 10f + Vector3.up * 3f;
        }

        /// <summary>
        /// The line is centred where the target stood at the start and runs across the line from
        /// the body to that point: 13 m, or 18 m in stage 2, with a random end first. FxBeamFrom is
        /// sent first because peers store it in _beamFrom for the FxBeamWind and FxBeamFire that
        /// follow.
        /// </summary>
        private IEnumerator Beam(Player target)
        {
            _busy = true;
            Vector3 here = transform.position;
            Vector3 aim = target.transform.position;
            aim.y = LivingWater.Water(aim);
            Vector3 toAim = aim - here;
            toAim.y = 0f;
            Vector3 forward = toAim.sqrMagnitude > 0.01f ? toAim.normalized : transform.forward;
            Vector3 across = Vector3.Cross(Vector3.up, forward);
            float length = _stage >= 2 ? 18f : 13f;
            if (UnityEngine.Random.value < 0.5f) across = -across;
            Vector3 from = aim - across * length * 0.5f;
            Vector3 to = aim + across * length * 0.5f;
            Send(FxBeamFrom, from, ZDOID.None);
            Send(FxBeamWind, to, ZDOID.None, _stage);
            float windEnd = Time.time + BeamWind;
            // Through the 2.6 s wind-up it keeps turning toward the aim at 45° a second. The line
            // itself stays where it was set.
            while (Time.time < windEnd)
            {
                Face(aim);
                yield return null;
            }
            yield return Sweep(from, to, BeamSweep);
            if (_stage >= 2 && _me != null && !_me.IsDead())
            {
                // a second sweep back the other way
                Send(FxBeamFrom, to, ZDOID.None);
                // The return pass takes 0.75 of the time, 1.65 s, and starts from the far end, so
                // the start point is sent again.
                yield return Sweep(to, from, BeamSweep * 0.75f);
            }
            yield return new WaitForSeconds(0.8f);
            _busy = false;
        }

        private void Face(Vector3 at)
        {
            Turn(at, BeamTurn);
        }

        // flat distance from a point to the ship's hull, or to its middle less 10 m when it has no float collider
        internal static float HullDistance(Ship ship, Vector3 at)
        {
            if (ship == null) return float.MaxValue;
            Vector3 closest = ship.transform.position;
            float slack = 10f;
            BoxCollider box = ship.m_floatCollider;
            if (box != null && box.enabled && box.gameObject.activeInHierarchy)
            {
                // Taken at the box's centre height so the closest point lies on its sides, then
                // flattened.
                closest = box.ClosestPoint(new Vector3(at.x, box.bounds.center.y, at.z));
                slack = 0f;
            }
            closest.y = 0f;
            at.y = 0f;
            return Mathf.Max(0f, Vector3.Distance(closest, at) - slack);
        }

        /// <summary>
        /// True when no hull lies within gap, measured flat, of the point. Ships are gathered
        /// within gap + 40 m, and a ship without an enabled float collider counts as 10 m closer
        /// than its middle.
        /// </summary>
        internal static bool ClearOfShips(Vector3 at, float gap)
        {
            foreach (Ship ship in Ships(at, gap + 40f))
                if (HullDistance(ship, at) < gap) return false;
            return true;
        }

        // gathers the push that keeps its body HullGap off every hull
        private void Crowd(Vector3 here)
        {
            _push = Vector3.zero;
            foreach (Ship ship in Ships(here, 53f))
            {
                // A hull 18 m from its middle leaves a 3 m gap after BodyReach, so it is shoved 5
                // m straight away from that ship's middle. Shoves from several ships add up.
                float gap = HullDistance(ship, here) - BodyReach;
                if (gap >= HullGap) continue;
                Vector3 away = here - ship.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                _push += away.normalized * (HullGap - gap);
            }
        }

        /// <summary>
        /// Sets the rotation directly on both the Rigidbody and the transform, zeroing angular
        /// velocity so physics adds no spin of its own. At 28° a second a half turn takes about 6.4
        /// s. Targets under 1 m away, measured flat, are ignored.
        /// </summary>
        private void Turn(Vector3 at, float speed)
        {
            Vector3 dir = at - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1f) return;
            Quaternion want = Quaternion.LookRotation(dir);
            Quaternion next = Quaternion.RotateTowards(transform.rotation, want, speed * Time.deltaTime);
            if (_rb != null)
            {
                _rb.angularVelocity = Vector3.zero;
                _rb.rotation = next;
            }
            transform.rotation = next;
            if (_me != null) _me.SetLookDir(dir, 0f);
        }

        /// <summary>
        /// Owner only, each frame. Every 0.5 s it refreshes the shove and the aim. A stranded
        /// Kraken swims toward deeper water; otherwise the shove is spent, and it turns toward the
        /// aim, closing in only when far, facing it and heading into deep water.
        /// </summary>
        private void Steer()
        {
            if (Time.time >= _aimAt)
            {
                _aimAt = Time.time + 0.5f;
                Crowd(transform.position);
                Player player = LivingWater.NearestPlayer(transform.position, 160f);
                Ship ship = LivingWater.ShipOf(player);
                _haveAim = player != null;
                if (_haveAim)
                    _aim = ship != null ? ship.transform.position : player.transform.position;
            }
            Vector3 here = transform.position;
            if (_stranded && _escape.sqrMagnitude > 0.01f && !_busy && !_diving && _push.sqrMagnitude < 0.01f)
            {
                Turn(here + _escape * 30f, 42f);
                // Moves only once facing within about 60° of the escape direction (dot above 0.5),
                // so it turns in place first.
                _me.SetMoveDir(Vector3.Dot(transform.forward, _escape) > 0.5f ? transform.forward : Vector3.zero);
                return;
            }
            if (_push.sqrMagnitude > 0.01f && !_diving)
            {
                // Moves the body directly, at up to 7 m a second, and uses the shove up. Crowd
                // refills it every half second.
                Vector3 step = _push.normalized * Mathf.Min(_push.magnitude, 7f * Time.deltaTime);
                if (_rb != null) _rb.position += step;
                transform.position += step;
                _push -= step;
            }
            if (!_haveAim || _diving)
            {
                _me.SetMoveDir(Vector3.zero);
                return;
            }
            Vector3 toAim = _aim - here;
            toAim.y = 0f;
            float distance = toAim.magnitude;
            if (distance < 0.5f)
            {
                _me.SetMoveDir(Vector3.zero);
                return;
            }
            Vector3 dir = toAim / distance;
            // During an attack it stands still. During the trap (_trapShip set) it still turns
            // toward the aim, but move stays zero because moving needs !_busy.
            if (_busy && _trapShip == null)
            {
                _me.SetMoveDir(Vector3.zero);
                return;
            }
            Turn(_aim, TurnSpeed);
            float facing = Vector3.Dot(transform.forward, dir);
            Vector3 move = Vector3.zero;
            // Needs to be beyond HoldFar, facing within about 45° (dot 0.7), unshoved, with deep
            // water 24 m ahead and, with an arena, inside it 6 m ahead. At 50 m the speed is (50 −
            // 44) / 20 + 0.3 = 0.6; it is full from 58 m.
            if (!_busy && distance > HoldFar && facing > 0.7f && _push.sqrMagnitude < 0.01f && LivingWater.Deep(here + dir * 24f, 6f))
            {
                if (_arena == null || _arena.Inside(here + dir * 6f, 0.6f))
                    move = transform.forward * Mathf.Clamp01((distance - HoldFar) / 20f + 0.3f);
            }
            _me.SetMoveDir(move);
        }

        /// <summary>
        /// Owner-side damage for one pass. Every 0.1 s the point slides along from–to, 1 m above
        /// water, and the beam runs from the maw through it and 12 m on. A chest within half of
        /// JetWidth, taken at its distance from the maw, takes Hit × 0.45 at most once per 0.5 s.
        /// Each ship near the point is pulled 60 m along the beam and hit once per pass.
        /// </summary>
        private IEnumerator Sweep(Vector3 from, Vector3 to, float seconds)
        {
            // The pass length goes in tenths as the arm: 2.2 s becomes 22, which peers read back
            // as 2.2.
            Send(FxBeamFire, to, ZDOID.None, Mathf.RoundToInt(seconds * 10f));
            var last = new Dictionary<Player, float>();
            var pushed = new List<Ship>();
            float start = Time.time;
            while (Time.time - start < seconds && _me != null && !_me.IsDead())
            {
                Vector3 spot = Vector3.Lerp(from, to, (Time.time - start) / seconds);
                spot.y = LivingWater.Water(spot) + 1f;
                Vector3 maw = Maw();
                Vector3 dir = spot - maw;
                dir.y = 0f;
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                Vector3 end = spot + dir * JetOvershoot;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    Vector3 chest = player.transform.position + Vector3.up;
                    float along = Vector3.Distance(maw, chest);
                    if (Segment(chest, maw, end) > JetWidth(along) * 0.5f) continue;
                    float lastHit;
                    if (last.TryGetValue(player, out lastHit) && Time.time - lastHit < JetTick) continue;
                    last[player] = Time.time;
                    var hit = new HitData();
                    hit.m_damage.m_blunt = Hit * JetShare;
                    hit.m_point = chest;
                    hit.m_dir = dir;
                    hit.m_pushForce = 190f;
                    hit.m_staggerMultiplier = 1.5f;
                    hit.m_blockable = true;
                    hit.m_dodgeable = true;
                    hit.SetAttacker(_me);
                    player.Damage(hit);
                }
                foreach (Ship ship in Ships(spot, JetWidth(Vector3.Distance(maw, spot)) * 0.5f + 1.5f))
                {
                    if (pushed.Contains(ship)) continue;
                    pushed.Add(ship);
                    ShipyardShip.AskPull(ship, ZDOID.None, ship.transform.position + dir * 60f, BeamSweep, 0f, 5f);
                    Hull(ship, Hit * 1.2f, true);
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// 7 m at the maw, growing 0.15 m per metre out: 13 m at 40 m, capped at 20 m from about 87
        /// m.
        /// </summary>
        internal static float JetWidth(float along)
        {
            return Mathf.Clamp(7f + along * 0.15f, 7f, 20f);
        }

        /// <summary>
        /// Fraction of a blow that gets through the hull's damage factor, shield and guard, with
        /// the guard capped at 0.9. The result is clamped to 0.01–1, so Hull never divides by zero.
        /// </summary>
        private static float Kept(WearNTear wear, HitData hit)
        {
            float shield;
            return Mathf.Clamp(SeaArms.DamageFactor(wear, hit) * ShipKit.ShieldFactor(wear, hit, out shield) * (1f - Mathf.Clamp(ShipyardShip.GuardOf(wear), 0f, 0.9f)), 0.01f, 1f);
        }

        // distance from p to the segment a-b
        private static float Segment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // t is where p projects onto a–b, clamped to the segment. The 0.0001 floor keeps a
            // zero-length segment from dividing by zero and gives the distance to a.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Goes under with FxDive, waits 3.5 s, moves to a new spot near the target's ship (or the
        /// target) and surfaces 2.5 s later. It tries up to 32 spots: 12 ahead of the ship, 45–60 m
        /// forward and up to 25 m aside, then on a 40–52 m ring. A spot must lie inside any arena,
        /// with no hull within 23 m, in open sea. If none passes, it comes up where it went down.
        /// </summary>
        private IEnumerator Dive(Player target)
        {
            _busy = true;
            Send(FxDive, transform.position, ZDOID.None);
            yield return new WaitForSeconds(3.5f);
            Vector3 centre = target != null ? target.transform.position : transform.position;
            Ship ship = LivingWater.ShipOf(target);
            if (ship != null) centre = ship.transform.position;
            Vector3 spot = transform.position;
            Vector3 ahead = ship != null ? ship.transform.forward : target != null ? target.transform.forward : transform.forward;
            ahead.y = 0f;
            ahead = ahead.sqrMagnitude > 0.01f ? ahead.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            for (int tries = 0; tries < 32; tries++)
            {
                Vector3 pick;
                if (tries < 12)
                {
                    pick = centre + ahead * UnityEngine.Random.Range(45f, 60f) + side * UnityEngine.Random.Range(-25f, 25f);
                }
                else
                {
                    Vector2 around = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(40f, 52f);
                    pick = centre + new Vector3(around.x, 0f, around.y);
                }
                if (_arena != null && !_arena.Inside(pick, 0.8f)) continue;
                if (ClearOfShips(pick, 23f) && LivingWater.OpenSea(pick, 10f, 40f, true))
                {
                    spot = pick;
                    break;
                }
            }
            // Placed 2 m under the water, facing the centre.
            spot.y = LivingWater.Water(spot) - 2f;
            Vector3 look = centre - spot;
            look.y = 0f;
            Rigidbody body = GetComponent<Rigidbody>();
            transform.SetPositionAndRotation(spot, Quaternion.LookRotation(look.sqrMagnitude > 0.01f ? look : Vector3.forward));
            if (body != null)
            {
                body.position = spot;
                body.linearVelocity = Vector3.zero;
            }
            yield return new WaitForSeconds(2.5f);
            Send(FxSurface, spot, ZDOID.None);
            yield return new WaitForSeconds(3.5f);
            _busy = false;
        }

        /// <summary>
        /// Rings the ship and checks, after TrapWind, whether it moved more than TrapRing flat. If
        /// it stayed, four equal wraps hold it up to TrapTime with a crush blow every second.
        /// Cutting them all frees the ship and stuns the Kraken; otherwise the ship takes a final
        /// unpaced blow of 20% of its current health.
        /// </summary>
        private IEnumerator Trap(Ship ship)
        {
            _busy = true;
            ZNetView shipView = ship.GetComponent<ZNetView>();
            ZDOID id = shipView != null && shipView.IsValid() ? shipView.GetZDO().m_uid : ZDOID.None;
            if (id.IsNone())
            {
                _busy = false;
                yield break;
            }
            Vector3 ring = ship.transform.position;
            ring.y = LivingWater.Water(ring);
            Send(FxTrapWarn, ring, ZDOID.None);
            yield return new WaitForSeconds(TrapWind);
            if (ship == null || _me == null || _me.IsDead() || shipView == null || !shipView.IsValid() || Utils.DistanceXZ(ship.transform.position, ring) > TrapRing)
            {
                Send(FxTrapMiss, ring, ZDOID.None);
                LivingWater.Spawn("fx_WaterImpact_Big", ring, Quaternion.identity);
                yield return new WaitForSeconds(1.5f);
                _busy = false;
                yield break;
            }
            int aboard = 0;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && LivingWater.ShipOf(player) == ship) aboard++;
            // 240 for one player aboard and 110 more per extra one, so three aboard gives 460 per
            // wrap. Counted once, as the trap closes.
            float wrapHp = 240f + 110f * Mathf.Max(0, aboard - 1);
            for (int i = 0; i < Wraps; i++) _wrapHp[i] = wrapHp;
            _wrapsLeft = Wraps;
            // FxCutHit lowers wrap health only while this is set.
            _trapping = true;
            Send(FxTrap, ship.transform.position, id);
            float end = Time.time + TrapTime;
            bool free = false;
            while (Time.time < end)
            {
                yield return new WaitForSeconds(1f);
                if (ship == null || _me == null || _me.IsDead()) break;
                // Checked after each one-second wait, so freedom is noticed within a second of the
                // last cut.
                if (_wrapsLeft <= 0)
                {
                    free = true;
                    break;
                }
                Hull(ship, Hit * CrushShare, true);
            }
            _trapping = false;
            if (ship == null || _me == null || _me.IsDead())
            {
                _busy = false;
                yield break;
            }
            if (free)
            {
                _stunUntil = Time.time + StunTime;
                Send(FxFree, ship.transform.position, id);
            }
            else
            {
                WearNTear wear = ship.GetComponent<WearNTear>();
                if (wear != null && shipView != null && shipView.IsValid())
                    Hull(ship, wear.m_health * CrushShare, false);
                Send(FxCrush, ship.transform.position, id);
            }
            yield return new WaitForSeconds(1.5f);
            _busy = false;
        }

        private bool Wild
        {
            get { return _view != null && _view.IsValid() && _view.GetZDO().GetBool(WildKey, false); }
        }

        private bool Fighting(Vector3 here)
        {
            if (Time.time - _lastFight < FightMemory) return true;
            // Counts as fighting after a blow in the last 30 s, or while below full health with a
            // player within 95 m.
            return _me != null && _me.GetHealthPercentage() < 0.999f && LivingWater.NearestPlayer(here, 95f) != null;
        }

        // the direction of the deepest ocean 40 m out, of twelve looked at; zero when none is deeper
        private Vector3 Deeper(Vector3 here)
        {
            Vector3 best = Vector3.zero;
            float deepest = LivingWater.Depth(here);
            for (int i = 0; i < 12; i++)
            {
                // Twelve directions 30° apart. A probe off the ocean scores -1 so it never wins,
                // and only depths beyond the current one replace best.
                float angle = i * Mathf.PI / 6f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 probe = here + dir * 40f;
                float depth = LivingWater.Ocean(probe) ? LivingWater.Depth(probe) : -1f;
                if (depth > deepest)
                {
                    deepest = depth;
                    best = dir;
                }
            }
            return best;
        }

        private void Leave(string why)
        {
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo("The Kraken sank away: " + why + ".");
            }
            // Also starts the sink on a repeat call; SinkAway itself decides whether it is already
            // sinking.
            SinkAway();
        }

        private void SinkAway()
        {
            // _sinking is set by the FxSink handler, so once that message has arrived further
            // calls do nothing.
            if (_sinking) return;
            Send(FxSink, transform.position, ZDOID.None);
            StartCoroutine(Gone());
        }

        /// <summary>
        /// Waits past the 5 s sink shown in Update, then the owner takes it off the boss count and
        /// removes it for everyone.
        /// </summary>
        private IEnumerator Gone()
        {
            yield return new WaitForSeconds(5.5f);
            if (_view != null && _view.IsValid() && _view.IsOwner() && ZNetScene.instance != null)
            {
                DropBossCount(_me);
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        // a boss that leaves alive takes itself off the world's count of active bosses
        internal static void DropBossCount(Character who)
        {
            ZNetView view = who != null ? who.GetComponent<ZNetView>() : null;
            // Only a living boss whose ZDO says it was counted lowers the world key, floored at 0.
            // Clearing the flag afterwards makes a second call do nothing.
            if (view == null || !view.IsValid() || !who.IsBoss() || who.IsDead() || ZoneSystem.instance == null) return;
            ZDO zdo = view.GetZDO();
            if (!zdo.GetBool(ZDOVars.s_bossCount, false)) return;
            float count;
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out count);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0f, count - 1f));
            zdo.Set(ZDOVars.s_bossCount, false);
        }

        private void OnHurt(float damage, Character attacker)
        {
            // Only the owner reacts, at most once per 1.2 s, and ignores blows under 0.4% of max
            // health.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _me == null || Time.time - _hurtAt < 1.2f) return;
            if (damage < _me.GetMaxHealth() * 0.004f) return;
            _hurtAt = Time.time;
            _lastFight = Time.time;
            // Arm 1 marks a blow of 2% of max health or more, which peers show as a bigger flinch.
            Send(FxHurt, transform.position, ZDOID.None, damage >= _me.GetMaxHealth() * 0.02f ? 1 : 0);
            if (Time.time - _hurtFrom > 6f)
            {
                _hurtFrom = Time.time;
                _hurtSum = 0f;
            }
            _hurtSum += damage;
            // With 10 000 max health, 400 within six seconds pulls the dive to now if its cooldown
            // is under 25 s away. Think may start it next call, unless the trap or beam comes
            // first or an arm is pinned.
            if (_stage >= 1 && !_busy && _hurtSum >= _me.GetMaxHealth() * 0.04f && Time.time > _dive - 25f)
            {
                _hurtSum = 0f;
                _dive = Time.time;
                Send(FxRoar, transform.position, ZDOID.None);
            }
        }

        private void OnDeath()
        {
            // Only the owner splashes and packs loot; every peer hears the death message within
            // 200 m.
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                LivingWater.Spawn("fx_WaterImpact_Big", transform.position, Quaternion.identity);
                Reward();
            }
            LivingWater.Tell(transform.position, 200f, "lw_kraken_dead");
        }

        private void Reward()
        {
            try
            {
                Vector3 at = transform.position;
                at.y = LivingWater.Water(at) + 0.6f;
                CharacterDrop drop = GetComponent<CharacterDrop>();
                List<KeyValuePair<GameObject, int>> loot = drop != null ? drop.GenerateDropList() : new List<KeyValuePair<GameObject, int>>();
                // The game's own drops are switched off so the loot is not given twice. The catch
                // turns them back on.
                if (drop != null) drop.SetDropsEnabled(false);
                Sure(loot, "MP_KrakenPlate", 4, 6);
                Sure(loot, "MP_KrakenSinew", 2, 4);
                Sure(loot, "MP_KrakenInk", 4, 8);
                Sure(loot, "MP_KrakenTrophy", 1, 1);
                KrakenSpoils spoils = new GameObject("MP_KrakenSpoils").AddComponent<KrakenSpoils>();
                spoils.Loot = loot;
                spoils.At = at;
                spoils.Side = transform.right;
                // Seeded from the Kraken's ZDO id.
                spoils.Seed = _view.GetZDO().m_uid.GetHashCode();
                if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(DefeatKey);
                Plugin.Log.LogInfo("The Kraken fell; its spoils come up in two floating crates once the body has sunk.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Kraken's spoils could not be packed into crates, so it drops them the game's own way. " + e.Message);
                CharacterDrop drop = GetComponent<CharacterDrop>();
                if (drop != null) drop.SetDropsEnabled(true);
            }
        }

        // adds the item to the loot unless it is already in it
        private static void Sure(List<KeyValuePair<GameObject, int>> loot, string name, int least, int most)
        {
            foreach (var entry in loot)
                if (entry.Key != null && entry.Key.name == name) return;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab != null)
                loot.Add(new KeyValuePair<GameObject, int>(prefab, UnityEngine.Random.Range(least, most + 1)));
        }

        private void OnDestroy()
        {
            if (_ai != null) Steered.Remove(_ai);
            // Lets any held ship go and releases the wrapping arms when the Kraken is removed.
            ClearTrap();
        }

        /// <summary>
        /// Runs on every peer, the owner included, for every effect. It fetches the rig and body
        /// again if missing, splits the code into kind and arm, and plays the visuals. FxCutHit and
        /// FxPinAsk are requests that only the owner acts on.
        /// </summary>
        private void OnFx(long sender, int code, Vector3 at, ZDOID target)
        {
            if (_rig == null) _rig = GetComponentInChildren<SeaRig>();
            if (_body == null) _body = GetComponent<KrakenBody>();
            int kind = code % 100;
            int arm = code / 100 - 1;
            switch (kind)
            {
                case FxRise:
                    _riseStart = Time.time;
                    _riseLength = 7f;
                    // Rise starts at 0 and Update lifts it over 7 s. The banner and roar follow at
                    // 6.5 s.
                    if (_rig != null) _rig.Rise = 0f;
                    SeaFx.Bulge(at, 26f, 7f);
                    LivingWater.Sound("sfx_prespawn_fader", at, 1f);
                    LivingWater.Tell(at, 160f, "lw_kraken_rises");
                    if (_arena == null) _arena = GetComponent<KrakenArena>();
                    StartCoroutine(Later(6.5f, () =>
                    {
                        if (_arena != null) _arena.Banner(0);
                    }));
                    StartCoroutine(Later(6.5f, () => Roar(at, 1f)));
                    return;
                case FxRoar:
                    Roar(at, 1f);
                    return;
                case FxStage:
                    // The arm carries the new stage, clamped to 0–2.
                    _stage = Mathf.Clamp(arm, 0, 2);
                    LivingWater.Tell(at, 160f, _stage >= 2 ? "lw_kraken_stage3" : "lw_kraken_stage2");
                    if (_rig != null)
                    {
                        _rig.Calm = 1f + 0.2f * _stage;
                        _rig.Flinch = 1f;
                    }
                    return;
                case FxSlap:
                    if (_rig != null)
                    {
                        int use = arm >= 0 ? arm : PickArm(at, -1);
                        _rig.Reach(use, at, 6f);
                        // The reach is let go after 1.6 s whatever the local SlamWind is, covering
                        // the slap's 0.7 s wind and landing.
                        StartCoroutine(Later(SlamWindHandled, () =>
                        {
                            if (_rig != null) _rig.Release(use);
                        }));
                    }
                    LivingWater.Sound("sfx_tentaroot_attack", at, 0.9f);
                    return;
                case FxSlapHit:
                    SeaFx.Ring(at, 3f, 0.8f);
                    LivingWater.Sound("sfx_blob_hit", at, 0.9f);
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 20f, 0.25f, false);
                    return;
                case FxSlamUp:
                    {
                        SeaFx.Shadow(at, 7f, SlamWind + 0.4f);
                        SeaFx.Ring(at, 7f, SlamWind + 0.3f);
                        int use = arm >= 0 ? arm : PickArm(at, -1);
                        StartCoroutine(SlamAnim(use, at));
                        LivingWater.Sound("sfx_gdking_scream", transform.position, 0.5f);
                        return;
                    }
                case FxSlamDown:
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 30f, 0.45f, false);
                    LivingWater.Sound("sfx_gameltroll_stomp_attack_impact", at, 1f);
                    return;
                case FxInk:
                    SeaFx.Ink(at, 18f, 20f);
                    LivingWater.Sound("sfx_blob_hit", at, 0.8f);
                    return;
                case FxSink:
                    // Once set, Update stops thinking, on the owner too, and lowers Rise over 5 s.
                    _sinking = true;
                    _sinkStart = Time.time;
                    SeaFx.Bulge(transform.position, 22f, 5f);
                    LivingWater.Tell(at, 160f, "lw_kraken_sinks");
                    return;
                case FxBeamFrom:
                    _beamFrom = at;
                    return;
                case FxBeamWind:
                    KrakenBeamFx.Warn(_beamFrom, at, 3f);
                    if (_body != null)
                    {
                        // The maw stays open through the wind, the pass and, in stage 2, the
                        // 0.75-length return: 2.6 + 2.2 × 1.75 + 0.5 = 6.95 s, or 5.3 s otherwise.
                        _body.Expose(BeamWind + BeamSweep * (arm >= 2 ? 1.75f : 1f) + 0.5f);
                        if (_body.Maw != null) KrakenBeamFx.Charge(_body.Maw, BeamWind);
                    }
                    SeaFx.Ring(Maw(), 6f, BeamWind);
                    SeaFx.Bulge(Maw(), 9f, BeamWind);
                    LivingWater.Sound("sfx_prespawn_fader", Maw(), 1f);
                    LivingWater.Sound("sfx_tree_fall", Maw(), 0.6f);
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(Maw(), 70f, 0.2f, false);
                    LivingWater.Tell(at, 90f, "lw_kraken_beam");
                    if (_rig != null) _rig.Calm = 0.6f;
                    return;
                case FxBeamFire:
                    // The arm holds the pass in tenths; anything under 0.5 s is shown as 0.5 s.
                    StartCoroutine(JetAnim(_beamFrom, at, Mathf.Max(0.5f, arm / 10f)));
                    return;
                case FxDive:
                    _diving = true;
                    _diveStart = Time.time;
                    SeaFx.Bulge(transform.position, 20f, 3f);
                    LivingWater.Tell(at, 120f, "lw_kraken_dives");
                    // The body goes under after 1.2 s, only if the dive is still on by then.
                    StartCoroutine(Later(1.2f, () =>
                    {
                        if (_body != null && _diving) _body.Under = true;
                    }));
                    return;
                case FxSurface:
                    _diving = false;
                    _riseStart = Time.time;
                    // The rise after a dive takes 3 s instead of 7.
                    _riseLength = 3f;
                    if (_rig != null) _rig.Rise = 0f;
                    if (_body != null) _body.Under = false;
                    SeaFx.Bulge(at, 22f, 3.5f);
                    LivingWater.Sound("sfx_prespawn_fader", at, 0.8f);
                    StartCoroutine(Later(BeamWind, () => Roar(at, 0.6f)));
                    return;
                case FxTrap:
                    StartTrap(target);
                    return;
                case FxCut:
                    CutWrap(arm);
                    return;
                case FxFree:
                    ClearTrap();
                    // Every peer counts the stun, and the owner's Think stays idle until it ends.
                    _stunUntil = Time.time + StunTime;
                    if (_body != null) _body.Expose(StunTime);
                    if (_rig != null) _rig.Flinch = 1f;
                    LivingWater.Sound("sfx_gdking_scream", transform.position, 0.6f);
                    LivingWater.Tell(at, 120f, "lw_kraken_let_go");
                    return;
                case FxCrush:
                    ClearTrap();
                    LivingWater.Sound("sfx_tree_fall", at, 1f);
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 30f, 0.6f, false);
                    LivingWater.Tell(at, 120f, "lw_kraken_crush");
                    return;
                case FxHurt:
                    if (_rig != null) _rig.Flinch = Mathf.Max(_rig.Flinch, arm >= 1 ? 1f : 0.45f);
                    return;
                case FxPin:
                    // Every peer counts a 9 s pin, which slows Pace and blocks dives. The arm
                    // itself is held still for 6 s unless it is already pinned or wrapping.
                    _pinnedUntil = Time.time + 9f;
                    if (arm >= 0 && arm < _pinnedArm.Length && _rig != null && !Taken(arm))
                    {
                        _pinnedArm[arm] = Time.time + 6f;
                        int use = arm;
                        _rig.Reach(use, at, 0f);
                        StartCoroutine(Later(6f, () =>
                        {
                            if (_rig != null && !Taken(use)) _rig.Release(use);
                        }));
                    }
                    LivingWater.Sound("sfx_tentaroot_attack", at, 0.6f);
                    return;
                case FxCutHit:
                    // Owner only, while trapping, for a valid arm whose wrap still has health.
                    if (!_view.IsOwner() || !_trapping || arm < 0 || arm >= Wraps || _wrapHp[arm] <= 0f) return;
                    _wrapHp[arm] -= Mathf.Clamp(at.x, 0f, 2000f);
                    if (_wrapHp[arm] > 0f) return;
                    // The wrap is now at or under 0, so later hits on it return above and each
                    // wrap is counted off once.
                    _wrapsLeft--;
                    Send(FxCut, transform.position, ZDOID.None, arm);
                    return;
                case FxTrapWarn:
                    SeaFx.Shadow(at, 13f, 3.4f);
                    SeaFx.Ring(at, TrapRing, 3.4f);
                    SeaFx.Bulge(at, 9f, 3f);
                    LivingWater.Sound("sfx_tentaroot_attack", at, 0.8f);
                    LivingWater.Tell(at, 120f, "lw_kraken_trap_warn");
                    return;
                case FxTrapMiss:
                    SeaFx.Ring(at, TrapRing * 0.7f, 1.2f);
                    LivingWater.Sound("sfx_gameltroll_stomp_attack_impact", at, 0.8f);
                    LivingWater.Tell(at, 120f, "lw_kraken_trap_missed");
                    return;
                case FxPinAsk:
                    // The owner grants a pin only when none is running, then tells everyone.
                    if (_view.IsOwner() && Time.time >= _pinnedUntil && _me != null && !_me.IsDead())
                        Send(FxPin, at, ZDOID.None, arm);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Visual only. It aims the jet from the maw through the sliding point and 12 m on, as
        /// Sweep does, and every 0.25 s rings and bulges the water scaled to the beam's width
        /// there.
        /// </summary>
        private IEnumerator JetAnim(Vector3 from, Vector3 to, float seconds)
        {
            Transform maw = _body != null ? _body.Maw : null;
            if (maw == null) yield break;
            KrakenBeamFx jet = KrakenBeamFx.Jet(maw, seconds + 0.2f);
            LivingWater.Sound("sfx_gdking_scream", maw.position, 0.4f);
            float start = Time.time;
            float splash = 0f;
            while (Time.time - start < seconds)
            {
                Vector3 spot = Vector3.Lerp(from, to, (Time.time - start) / seconds);
                spot.y = LivingWater.Water(spot);
                Vector3 out_ = spot - maw.position;
                out_.y = 0f;
                Vector3 end = out_.sqrMagnitude > 0.01f ? spot + out_.normalized * JetOvershoot : spot;
                if (jet != null) jet.Aim(end);
                if (Time.time >= splash)
                {
                    splash = Time.time + 0.25f;
                    float width = JetWidth(out_.magnitude);
                    SeaFx.Ring(spot, width * 0.8f, 0.9f);
                    SeaFx.Bulge(spot, width * 0.6f, 0.7f);
                    LivingWater.Sound("sfx_blob_hit", spot, 0.5f);
                }
                yield return null;
            }
            LivingWater.Spawn("fx_WaterImpact_Big", to, Quaternion.identity);
            if (_rig != null) _rig.Calm = 1f + 0.2f * _stage;
        }

        // how wide the ship is, where its deck lies and where along it the four wraps go
        private static void ShipShape(Ship ship, out float half, out float deck, out float[] offsets)
        {
            string name = ship.name;
            if (name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                half = 3f;
                offsets = new[] { -8f, -3f, 2f, 7f };
            }
            else if (name.IndexOf("VikingShip", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Longship", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                half = 2.3f;
                offsets = new[] { -6f, -2f, 2f, 5.5f };
            }
            else
            {
                half = 1.5f;
                offsets = new[] { -3.4f, -1.1f, 1.1f, 3.2f };
            }
            deck = 1.2f;
            float highest = float.MinValue;
            // A ray from 12 m above the ship's origin, 24 m down, finds the highest hit on the
            // ship's own solid colliders, wraps excluded, below 4 m in ship space. Above -2 that
            // height becomes the deck; otherwise 1.2 stays.
            foreach (RaycastHit hit in Physics.RaycastAll(ship.transform.TransformPoint(new Vector3(0f, 12f, 0f)), Vector3.down, 24f))
            {
                if (hit.collider == null || hit.collider.isTrigger) continue;
                if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
                if (hit.collider.GetComponent<KrakenWrap>() != null) continue;
                float y = ship.transform.InverseTransformPoint(hit.point).y;
                if (y > highest && y < 4f) highest = y;
            }
            if (highest > -2f && highest < 4f) deck = highest;
        }

        /// <summary>
        /// Runs on every peer. It finds the ship from the message and frees it 3 s after TrapTime
        /// unless a closing message comes first. Each wrap gets the nearest unused arm, measured
        /// from arm roots to the wrap's point on the ship's middle line; with fewer than four arms
        /// some wraps get -1.
        /// </summary>
        private void StartTrap(ZDOID target)
        {
            ClearTrap();
            GameObject found = ZNetScene.instance != null && !target.IsNone() ? ZNetScene.instance.FindInstance(target) : null;
            Ship ship = found != null ? found.GetComponent<Ship>() : null;
            if (ship == null) return;
            _trapShip = ship;
            _trapEnds = Time.time + TrapTime + 3f;
            float[] offsets;
            ShipShape(ship, out _trapHalf, out _trapDeck, out offsets);
            var used = new List<int>();
            for (int w = 0; w < Wraps; w++)
            {
                _trapOffsets[w] = offsets[w];
                Vector3 point = ship.transform.TransformPoint(new Vector3(0f, 0f, offsets[w]));
                int best = -1;
                float bestDistance = float.MaxValue;
                for (int i = 0; _rig != null && i < _rig.Arms; i++)
                {
                    if (used.Contains(i)) continue;
                    float distance = Vector3.Distance(_rig.RootOf(i), point);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = i;
                    }
                }
                if (best >= 0) used.Add(best);
                _trapArms[w] = best;
                _wraps[w] = KrakenWrap.Make(this, ship, w, offsets[w], _trapDeck, _trapHalf);
            }
            (ship.GetComponent<ShipGrip>() ?? ship.gameObject.AddComponent<ShipGrip>()).Hold(25f, transform.position, true);
            LivingWater.Sound("sfx_tentaroot_attack", ship.transform.position, 1f);
            LivingWater.Sound("sfx_tree_fall", ship.transform.position, 0.6f);
            _hintAt = 0f;
        }

        /// <summary>
        /// Every frame on every peer, it bends the wrapping arms onto the moving ship and reminds
        /// the local player aboard every 5 s.
        /// </summary>
        private void TrapTick()
        {
            if (_trapShip == null) return;
            if (Time.time >= _trapEnds)
            {
                ClearTrap();
                return;
            }
            for (int w = 0; w < Wraps; w++)
            {
                if (_wraps[w] != null && _trapArms[w] >= 0 && _rig != null)
                    _rig.Trap(_trapArms[w], _trapShip.transform, _trapOffsets[w], _trapDeck, _trapHalf);
            }
            if (Time.time >= _hintAt)
            {
                _hintAt = Time.time + 5f;
                Player me = Player.m_localPlayer;
                if (me != null && LivingWater.ShipOf(me) == _trapShip)
                    me.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_grabs"));
            }
        }

        /// <summary>
        /// Removes one wrap on this peer, tells the local player aboard how many remain, and lets
        /// its arm go with a flinch.
        /// </summary>
        private void CutWrap(int index)
        {
            if (index < 0 || index >= Wraps) return;
            if (_wraps[index] != null)
            {
                Vector3 at = _wraps[index].transform.position;
                UnityEngine.Object.Destroy(_wraps[index].gameObject);
                _wraps[index] = null;
                SeaFx.Ring(at, 3f, 1.2f);
                LivingWater.Sound("sfx_tentaroot_attack", at, 0.8f);
                int left = 0;
                foreach (KrakenWrap wrap in _wraps)
                    if (wrap != null) left++;
                Player me = Player.m_localPlayer;
                if (left > 0 && me != null && LivingWater.ShipOf(me) == _trapShip)
                {
                    me.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_wraps_left", left));
                    // Holds off the next grab reminder for 3 s so the count stays on screen.
                    _hintAt = Time.time + 3f;
                }
            }
            if (_trapArms[index] >= 0 && _rig != null)
            {
                _rig.Release(_trapArms[index]);
                _rig.Flinch = Mathf.Max(_rig.Flinch, 0.5f);
            }
            _trapArms[index] = -1;
        }

        /// <summary>
        /// Removes every wrap, releases the wrapping arms and lets the ship's grip go. Safe to call
        /// with no trap running.
        /// </summary>
        private void ClearTrap()
        {
            for (int w = 0; w < Wraps; w++)
            {
                if (_wraps[w] != null)
                {
                    UnityEngine.Object.Destroy(_wraps[w].gameObject);
                    _wraps[w] = null;
                }
                if (_trapArms[w] >= 0 && _rig != null) _rig.Release(_trapArms[w]);
                _trapArms[w] = -1;
            }
            if (_trapShip != null)
            {
                ShipGrip grip = _trapShip.GetComponent<ShipGrip>();
                if (grip != null) grip.Let();
            }
            _trapShip = null;
        }

        /// <summary>
        /// Holds the arm over the spot for the wind-up, drives it down for 1.4 s, then lets it go.
        /// </summary>
        private IEnumerator SlamAnim(int arm, Vector3 at)
        {
            float start = Time.time;
            float wind = SlamWind;
            while (_rig != null && Time.time - start < wind + 1.4f)
            {
                float down = Time.time - start < wind ? 0f : 1f;
                _rig.Slam(arm, at, down);
                yield return null;
            }
            if (_rig != null) _rig.Release(arm);
        }

        // an arm that is pinned or holding a wrap
        private bool Taken(int arm)
        {
            if (arm >= 0 && arm < _pinnedArm.Length && Time.time < _pinnedArm[arm]) return true;
            for (int w = 0; w < Wraps; w++)
                if (_trapArms[w] == arm) return true;
            return false;
        }

        // the arm closest to the spot, a free one if there is any
        private int PickArm(Vector3 at, int skip)
        {
            if (_rig == null || _rig.Arms == 0) return 0;
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int pass = 0; pass < 2 && best < 0; pass++)
            {
                for (int i = 0; i < _rig.Arms; i++)
                {
                    if (i == skip) continue;
                    if (pass == 0 && (_rig.Override[i] != null || Taken(i))) continue;
                    // Distance is taken from a point 10 m out along the arm from its root. The
                    // first pass skips overridden or Taken arms; the second runs only if none was
                    // free and takes any arm but skip. A missing rig gives 0, and Max turns a
                    // failed search, such as a one-arm rig with that arm skipped, into 0.
                    float distance = Vector3.Distance(_rig.RootOf(i) + _rig.DirOf(i) * 10f, at);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = i;
                    }
                }
            }
            return Mathf.Max(0, best);
        }

        /// <summary>
        /// Local roar: two sounds, a camera shake scaled by volume, and a flinch of at least 0.6.
        /// </summary>
        private void Roar(Vector3 at, float volume)
        {
            LivingWater.Sound("sfx_trollfire_roar", at, volume);
            LivingWater.Sound("sfx_dragon_scream", at, 0.5f * volume);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 90f, 0.55f * volume, false);
            if (_rig != null) _rig.Flinch = Mathf.Max(_rig.Flinch, 0.6f);
        }

        /// <summary>
        /// Runs then after the given seconds, unless this component's coroutines stop first.
        /// </summary>
        private IEnumerator Later(float seconds, Action then)
        {
            yield return new WaitForSeconds(seconds);
            then?.Invoke();
        }
    }
}
