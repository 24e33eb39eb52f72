using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Sits on the boss prefabs and runs the fight: it announces the boss, steps him
/// up through his three stages, shoves those close to him when he steps up, throws
/// a set-piece volley when he crosses a line, and calls his great move. The blows
/// are decided where the boss is simulated.
/// </summary>
internal sealed class BossStage : MonoBehaviour
{
    /// <summary>
    /// Set by whoever adds this to the prefab; while null, Update does nothing at all.
    /// </summary>
    internal BossProfile Profile;

    /// <summary>
    /// How many bosses are guarding right now across the process. Guard and Unguard keep it paired,
    /// and Unguard never lets it go below zero.
    /// </summary>
    internal static int Guarded;

    private const float LookEvery = 0.25f;
    private const float GuardTime = 2f;
    private const int MostBlows = 64;
    private const float Close = 14f;
    private const float Patience = 6f;

    private static readonly List<Player> Near = new List<Player>();
    private static readonly HashSet<ZDOID> Announced = new HashSet<ZDOID>();

    // The shared spot buffer, filled once per set piece.
    private static readonly Vector3[] SpotAt = new Vector3[48] ;
    private static readonly float[] SpotWait = new float[48] ;
    private static readonly int[] SpotKind = new int[48] ;

    // Found once rather than per call.
    private static AccessTools.FieldRef<MonsterAI, Character> _target;
    private static AccessTools.FieldRef<BaseAI, bool> _hunt;
    private static bool _learned;

    private Character _character;
    private ZNetView _view;
    private MonsterAI _ai;
    private ZSyncAnimation _anim;
    private int _phaseHash;
    private ZDOID _id = ZDOID.None;
    private bool _introLooked;
    private int _phase;
    private bool _phaseKnown;
    private float _guardUntil;
    private bool _guarding;
    private float _superReady;
    /// <summary>
    /// Sized 4 so the phase (1..3) can index it directly; slot 0 is never used.
    /// </summary>
    private readonly bool[] _superDone = new bool[4];  // an index per phase, 1..3
    private float _nextLook;
    private float _nextLeash;
    private float _outside;
    private bool _huntOff;

    // The marked strikes that have not landed yet.
    private struct Blow { public Vector3 At; public float When; public int Strike; }
    /// <summary>
    /// Fixed at MostBlows; Queue drops any strike past that instead of growing the array.
    /// </summary>
    private readonly Blow[] _blows = new Blow[64];
    private int _blowCount;
    private bool _dead;
    private bool _dying;
    /// <summary>
    /// Starts true, so Quiet does nothing until Show has claimed the ring, aura or music at least
    /// once.
    /// </summary>
    private bool _quiet = true;
    private bool _ownMusic;
    private BossLooks.ArenaLook _arena;
    private GameObject _ambient;
    private float _nextArenaFx;

    /// <summary>
    /// Checks the clock as well as the flag, because Update only clears the flag on its next run.
    /// </summary>
    internal bool Invulnerable => _guarding && Time.time < _guardUntil;

    internal BossLooks.ArenaLook ArenaRing => _arena;

    /// <summary>
    /// The radius of the ring around the fight's center, in metres.
    /// </summary>
    internal float LeashReach => Profile.Ring;

    /// <summary>
    /// How close to the boss himself a player keeps the fight going.
    /// </summary>
    internal float LeashClose => Close * BossDirector.ArenaScale;

    /// <summary>
    /// Clears the shared statics, so a boss met again after this can be announced once more.
    /// </summary>
    internal static void Forget()
    {
        Announced.Clear();
        Guarded = 0;
    }

    private void Start()
    {
        _character = GetComponent<Character>();
        _view = GetComponent<ZNetView>();
        _ai = GetComponent<MonsterAI>();
        _anim = GetComponent<ZSyncAnimation>();
        if (_character != null && _view != null && _view.IsValid())
        {
            _id = _character.GetZDOID();
        }

        if (Profile != null && Profile.PhaseKey.Length > 0)
        {
            _phaseHash = Profile.PhaseKey.GetStableHashCode();
        }

        // Spread the lookups so the bosses do not all look on one frame.
        _nextLook = Time.time + Random.Range(0f, LookEvery);
    }

    private void OnDestroy()
    {
        Unguard();
        Quiet(true);
    }

    private void Update()
    {
        // The finally records the time on every return path, including the early ones.
        long u0 = Timing.Begin();
        try
        {
            if (Profile == null || _character == null)
            {
                return;
            }

            if (_guarding && Time.time >= _guardUntil)
            {
                Unguard();
            }

            // Off, this boss is a vanilla boss.
            if (!BossDirector.On || !Profile.Live())
            {
                // Gives back the ring, aura and music without the fade and undoes any leash, so
                // switching off mid-fight leaves a plain boss.
                Quiet(false);
                return;
            }

            if (_character.IsDead())
            {
                if (!_dead)
                {
                    _dead = true;
                    Quiet(true);
                }

                return;
            }

            // The fight is decided where the boss is simulated.
            bool server = _view != null && _view.IsValid() && _view.IsOwner();
            // Strikes are checked every frame rather than on the quarter-second look, so each
            // lands close to its marked time.
            if (server && _blowCount > 0)
            {
                Land();
            }

            if (Time.time < _nextLook)
            {
                return;
            }

            _nextLook = Time.time + LookEvery;

            Vector3 center = Center();
            int phase = Phase();

            if (server)
            {
                Own(center, phase);
            }
            else if (_huntOff)
            {
                // Ownership has moved elsewhere while this copy had hunting switched off; turn it
                // back on so the flag is not left stuck.
                Restore();
            }

            if (!BossFx.NoScreen())
            {
                Show(center, phase);
            }
        }
        finally
        {
            Timing.Add(UpdateTiming, u0);
        }
    }

    private static readonly int UpdateTiming = Timing.Part("BossStage.Update, every one of them");

    /// <summary>
    /// Where the fight is centered: the spot he ranges out from, so the ring and the
    /// strikes hold still while he chases somebody across the arena. The live position
    /// when the ZDO will not answer.
    /// </summary>
    private Vector3 Center()
    {
        Vector3 here = transform.position;
        ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        if (zdo == null)
        {
            return here;
        }

        return zdo.GetBool(ZDOVars.s_patrol) ? zdo.GetVec3(ZDOVars.s_patrolPoint, here)
            : zdo.GetVec3(ZDOVars.s_spawnPoint, here);
    }

    /// <summary>
    /// The stage this instance is at: the one his health gives, raised to the stage
    /// stored on his ZDO.
    /// </summary>
    private int Phase()
    {
        float percent = _character.GetHealthPercentage() * 100f;
        // The lower threshold is checked first, so at a health percent under both thresholds he is
        // in stage 3, not 2.
        int fromHealth = percent <= Profile.ThirdAt() ? 3 : percent <= Profile.SecondAt() ? 2 : 1;
        int keyed = 0;
        if (_phaseHash != 0)
        {
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (zdo != null)
            {
                // The stored stage can only raise the health stage (Max), never lower it.
                keyed = zdo.GetInt(_phaseHash);
            }
        }

        return Mathf.Clamp(Mathf.Max(fromHealth, keyed), 1, 3);
    }

    /// <summary>
    /// The server's part: announces the boss once, and sees his stages coming.
    /// </summary>
    private void Own(Vector3 center, int phase)
    {
        if (!_introLooked)
        {
            _introLooked = true;
            Introduce(center);
        }

        if (!_phaseKnown)
        {
            // The first look, which is not a stage he has stepped up through, so the
            // fanfare is skipped and his clock starts from then.
            _phase = phase;
            _phaseKnown = true;
            // With no stage step yet, the first great move waits at least 12 s.
            _superReady = Time.time + 12f;
        }
        else if (phase > _phase)
        {
            int from = _phase;
            _phase = phase;
            // A jump of several stages at once still plays each skipped stage, in order.
            for (int stage = from + 1; stage <= phase; stage++)
            {
                StageUp(stage, center);
            }
        }

        // Once per stage: each stage's slot in _superDone is set when it fires, so falling back is
        // impossible and each stage gets one at most.
        if (BossDirector.SupersOn && _phase >= 2 && !_superDone[_phase] && Time.time >= _superReady
                && !_character.InAttack() && Player.IsPlayerInRange(center, Profile.Ring + 5f))
        {
            Judgement(center);
        }

        if (BossDirector.ArenaOn)
        {
            if (Time.time >= _nextLeash)
            {
                // The leash counts in one-second ticks, so Patience = 6 means about six seconds
                // with nobody there.
                _nextLeash = Time.time + 1f;
                Leash(center);
            }
        }
        else if (_huntOff)
        {
            // Off again while he is awake: he knows about the players again.
            Restore();
        }
    }

    /// <summary>
    /// Announces the boss once to everybody near, when he is found still at full health.
    /// </summary>
    private void Introduce(Vector3 center)
    {
        if (!BossDirector.IntroOn || _id == ZDOID.None)
        {
            return;
        }

        // Introduced and the static Announced set both stop a repeat. Announced.Add also claims
        // the id even when the health check below then returns.
        if (BossDirector.Introduced.Contains(_id) || !Announced.Add(_id))
        {
            return;
        }

        // A boss found already hurt (under 97%) is mid-fight and is not announced. _introLooked
        // keeps this from being checked again.
        if (_character.GetHealthPercentage() < 0.97f)
        {
            return;
        }

        BossDirector.Send(BossDirector.Begin(1, _id, Profile, transform.position));
        Plugin.Detail("Boss fights: " + Profile.Id + " is introduced to everyone within "
            + Mathf.RoundToInt(Profile.Grown(60f)) + " m.");
    }

    /// <summary>
    /// Stepping up a stage: the roar, the guard while he is up, the shove, and the
    /// stage's volley.
    /// </summary>
    private void StageUp(int stage, Vector3 center)
    {
        // A great move shortly after the stage step is two loud things for nothing.
        _superReady = Mathf.Max(_superReady, Time.time + (BossDirector.SetPiecesOn ? 9f : 4f));

        // Off, he steps up like every mob: no roar, no shove and no guard.
        if (!BossDirector.SetPiecesOn)
        {
            return;
        }

        // He is invulnerable for GuardTime (2 s) while he roars and the volley starts.
        Guard(GuardTime);
        if (_anim != null && Profile.RoarTrigger.Length > 0)
        {
            _anim.SetTrigger(Profile.RoarTrigger);
        }

        Shove();
        ZPackage package = BossDirector.Begin(2, _id, Profile, transform.position);
        package.Write(stage);
        BossDirector.Send(package);

        // StageVolley is indexed by stage number, so slot 0 is never read and a short array means
        // no volley for later stages.
        if (stage < Profile.StageVolley.Length && Profile.StageVolley[stage] > 0 && Profile.Strikes.Length != 0)
        {
            Rain(center, stage, false, Profile.StageVolley[stage]);
        }

        Plugin.Detail("Boss fights: " + Profile.Id + " steps into stage " + stage + " with a set piece.");
    }

    private void Guard(float time)
    {
        if (!_guarding)
        {
            _guarding = true;
            Guarded++;
        }

        _guardUntil = Time.time + time;
    }

    private void Unguard()
    {
        if (_guarding)
        {
            _guarding = false;
            Guarded = Mathf.Max(0, Guarded - 1);
        }
    }

    /// <summary>
    /// A shove for everybody close to him.
    /// </summary>
    private void Shove()
    {
        Near.Clear();
        Player.GetPlayersInRange(transform.position, Profile.ShockRadius, Near);
        for (int i = 0; i < Near.Count; i++)
        {
            Player victim = Near[i];
            if (victim == null || victim.IsDead())
            {
                continue;
            }

            Vector3 away = victim.transform.position - transform.position;
            away.y = 0f;
            // When a player stands right on top of him there is no direction to push along, so the
            // push goes backwards from where the player faces.
            if (away.sqrMagnitude < 0.01f)
            {
                away = victim.transform.forward * -1f;
            }

            HitData hit = new HitData();
            hit.m_pushForce = Profile.ShockPush;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = (away.normalized + Vector3.up * 0.35f).normalized;
            hit.m_dodgeable = true;
            hit.m_blockable = false;
            hit.SetAttacker(_character);
            victim.Damage(hit);
        }
    }

    /// <summary>
    /// The great move, once per stage.
    /// </summary>
    private void Judgement(Vector3 center)
    {
        _superDone[_phase] = true;
        _superReady = Time.time + 20f;
        if (_anim != null && Profile.ChannelTrigger.Length > 0)
        {
            _anim.SetTrigger(Profile.ChannelTrigger);
        }

        Rain(center, _phase, true, 0);
    }

    /// <summary>
    /// Rolls the spots of one set piece, tells everybody to draw them, and starts the
    /// server's watch over them. The roll happens once, here, so a client's view of
    /// where the fire lands can never be a different fire from the one that lands.
    /// </summary>
    private void Rain(Vector3 center, int stage, bool super, int volley)
    {
        int kinds = Profile.Strikes.Length;
        if (kinds == 0)
        {
            return;
        }

        Near.Clear();
        Player.GetPlayersInRange(center, Profile.Ring + 8f, Near);

        int total = 0;
        // More company makes a bigger great move: for example, Scatter 5 at a ×2 multiplier gives
        // 10 spots, never more than 14.
        float mult = BossScaling.On ? Mathf.Clamp(BossScaling.Summons(_character, center), 1f, 3f) : 1f;
        int waves = super ? Mathf.Max(1, Profile.Waves) : 1;
        int count = super ? Mathf.Clamp(Mathf.RoundToInt(Profile.Scatter * mult), 1, 14) : volley;
        float spread = Profile.Ring * 0.85f;
        int fixedKind = Mathf.Clamp(Profile.VolleyStrike, 0, kinds - 1);

        for (int w = 0; w < waves; w++)
        {
            float wait = w * Profile.WaveGap;
            int lit = 0;
            // 48 is the size of the shared spot buffer; the total is capped there across all
            // waves.
            for (int i = 0; i < Near.Count && total < 48; i++)
            {
                Player victim = Near[i];
                if (victim == null || victim.IsDead())
                {
                    continue;
                }

                // An ordinary volley puts its first marks on players, up to volley of them.
                // Whatever is left is scattered around the center.
                if (!super && lit >= volley)
                {
                    break;
                }

                Put(ref total, Ground(victim.transform.position), wait + Random.Range(0f, 0.2f),
                    super ? Random.Range(0, kinds) : fixedKind);
                lit++;
            }

            // Example: a volley of 4 with 1 player alive puts 1 mark on that player and 3 at
            // random.
            int extra = super ? count : Mathf.Max(0, volley - lit);
            for (int i = 0; i < extra && total < 48; i++)
            {
                Vector2 around = Random.insideUnitCircle * spread;
                Put(ref total, Ground(center + new Vector3(around.x, 0f, around.y)), wait + Random.Range(0f, 0.6f),
                    super ? Random.Range(0, kinds) : fixedKind);
            }
        }

        if (total == 0)
        {
            return;
        }

        ZPackage package = BossDirector.Begin(super ? 3 : 4, _id, Profile, center);
        package.Write(stage);
        package.Write(total);
        for (int i = 0; i < total; i++)
        {
            package.Write(SpotAt[i]);
            package.Write(SpotWait[i]);
            package.Write(SpotKind[i]);
            // The blow lands 1.7 s after its spot's wait, which gives time to see the mark and
            // leave it. Past 64 pending strikes, the rest are painted but never land.
            Queue(SpotAt[i], Time.time + SpotWait[i] + 1.5f + 0.2f, SpotKind[i]);
        }

        BossDirector.Send(package);
        Plugin.Detail("Boss fights: " + Profile.Id + (super ? " calls his great move with " : " throws a set piece volley of ")
            + total + " marked strike(s) over " + waves + " wave(s).");
    }

    private static void Put(ref int count, Vector3 at, float wait, int kind)
    {
        SpotAt[count] = at;
        SpotWait[count] = wait;
        SpotKind[count] = kind;
        count++;
    }

    /// <summary>
    /// Where a spot on the ground actually is, so the paint and the blow agree.
    /// </summary>
    private static Vector3 Ground(Vector3 at)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 2))
        {
            at.y = height;
        }

        return at;
    }

    private void Queue(Vector3 at, float when, int kind)
    {
        if (_blowCount >= MostBlows)
        {
            return;
        }

        _blows[_blowCount].At = at;
        _blows[_blowCount].When = when;
        _blows[_blowCount].Strike = kind;
        _blowCount++;
    }

    /// <summary>
    /// Lets every strike whose time has come go off, at the spot everybody saw.
    /// </summary>
    private void Land()
    {
        float now = Time.time;
        // Walks backwards because a landed entry is swapped out for the last one. A forward walk
        // would skip the entry swapped into place.
        for (int i = _blowCount - 1; i >= 0; i--)
        {
            if (now < _blows[i].When)
            {
                continue;
            }

            Strike(_blows[i].At, _blows[i].Strike);
            _blowCount--;
            _blows[i] = _blows[_blowCount];
        }
    }

    /// <summary>
    /// One strike going off, at the spot everybody saw, for everybody standing inside
    /// its radius, dealt through the boss as the attacker.
    /// </summary>
    private void Strike(Vector3 at, int kind)
    {
        if (kind < 0 || kind >= Profile.Strikes.Length)
        {
            return;
        }

        BossStrike strike = Profile.Strikes[kind];
        float hit = Profile.SuperHit * BossDirector.SuperScale;

        Near.Clear();
        // A radius 10% smaller than the drawn one, so standing right on the painted edge is not
        // hit.
        Player.GetPlayersInRange(at, strike.Radius * 0.9f, Near);
        for (int i = 0; i < Near.Count; i++)
        {
            Player victim = Near[i];
            if (victim == null || victim.IsDead())
            {
                continue;
            }

            Vector3 away = victim.transform.position - at;
            away.y = 0f;

            HitData blast = new HitData();
            blast.m_damage.m_blunt = hit * strike.Blunt;
            blast.m_damage.m_pierce = hit * strike.Pierce;
            blast.m_damage.m_fire = hit * strike.Fire;
            blast.m_damage.m_frost = hit * strike.Frost;
            blast.m_damage.m_lightning = hit * strike.Lightning;
            blast.m_damage.m_poison = hit * strike.Poison;
            blast.m_damage.m_spirit = hit * strike.Spirit;
            blast.m_pushForce = strike.Push;
            blast.m_point = victim.GetCenterPoint();
            // Straight up when the player stands on the spot itself, where there is no direction
            // to push along.
            blast.m_dir = away.sqrMagnitude > 0.01f ? (away.normalized + Vector3.up * 0.4f).normalized : Vector3.up;
            blast.m_dodgeable = true;
            blast.m_blockable = false;
            blast.SetAttacker(_character);
            victim.Damage(blast);
        }
    }

    /// <summary>
    /// Finds the AI fields the leash needs, once.
    /// </summary>
    private static void Learn()
    {
        // Looked up only once; a field that could not be found stays null and the leash then skips
        // that part.
        if (_learned)
        {
            return;
        }

        _learned = true;
        _target = SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        _hunt = SafeAccess.FieldRef<BaseAI, bool>("m_huntPlayer");
    }

    private static bool Alive(List<Player> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null && !list[i].IsDead())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The leash: a player inside the ring or close to him resets the clock; nobody
    /// there for long enough and the boss mends a little and stops hunting.
    /// </summary>
    private void Leash(Vector3 center)
    {
        Near.Clear();
        Player.GetPlayersInRange(center, LeashReach, Near);
        bool inside = Alive(Near);

        // Off his spot, a player close to him still keeps the fight.
        bool standing = false;
        if (!inside)
        {
            Near.Clear();
            Player.GetPlayersInRange(transform.position, LeashClose, Near);
            standing = Alive(Near);
        }

        // Nobody anywhere near (ring + 70 m) also resets the clock, so a boss that has been left
        // alone does not heal.
        bool over = Player.IsPlayerInRange(center, Profile.Ring + 70f);
        if (inside || standing || !over)
        {
            _outside = 0f;
            if (_huntOff)
            {
                Restore();
            }

            return;
        }

        _outside++;
        if (_outside < Patience)
        {
            return;
        }

        float full = _character.GetMaxHealth();
        float had = _character.GetHealth();
        float share = BossDirector.HealShare;
        if (had < full && share > 0f)
        {
            // A share of his health, never more than he is missing.
            _character.Heal(Mathf.Min(full - had, full * share), false);
        }

        // _outside keeps counting after Patience, so the heal runs every tick and the log line
        // only on the first one.
        Forget(first: _outside <= Patience);
    }

    /// <summary>
    /// The patience is spent: he drops his target and stops hunting until somebody
    /// is back inside the ring.
    /// </summary>
    private void Forget(bool first)
    {
        Learn();
        if (_ai == null)
        {
            return;
        }

        if (_target != null)
        {
            // FieldRef returns a reference, so assigning to the call writes the AI's field.
            _target.Invoke(_ai) = null;
        }

        if (_hunt != null && _hunt.Invoke(_ai))
        {
            // _huntOff is only set if this code switched hunting off, so Restore never switches on
            // hunting the boss did not have.
            _hunt.Invoke(_ai) = false;
            _huntOff = true;
        }

        if (first)
        {
            Plugin.Detail("Boss fights: nobody stands inside " + Profile.Id + "'s ring, so he mends and loses interest until somebody steps back in.");
        }
    }

    /// <summary>
    /// Somebody is back in his ring: he weighs players again.
    /// </summary>
    private void Restore()
    {
        if (_huntOff && _ai != null && _hunt != null)
        {
            _hunt.Invoke(_ai) = true;
        }

        _huntOff = false;
    }

    /// <summary>
    /// This client's side: the arena paint, the aura and the music.
    /// </summary>
    private void Show(Vector3 center, int phase)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Quiet(false);
            return;
        }

        _quiet = false;

        Vector3 from = player.transform.position;
        float toCenter = Vector3.Distance(from, center);
        float toBoss = Vector3.Distance(from, transform.position);

        if (BossDirector.ArenaOn && toCenter < Profile.Grown(160f))
        {
            // The ring is rebuilt when its center shifts by more than 2 m (a squared distance of
            // 4) or its radius differs from the profile's.
            if (_arena == null || (_arena.Center - center).sqrMagnitude > 4f
                || Mathf.Abs(_arena.Radius - Profile.Ring) > 0.1f)
            {
                BossLooks.Drop(_arena, false);
                _arena = BossLooks.Arena(Profile, center);
            }

            if (_arena != null && toCenter < Profile.Grown(90f) && Time.time >= _nextArenaFx
                && Profile.ArenaFx.Length != 0)
            {
                _nextArenaFx = Time.time + Random.Range(1.8f, 3.2f);
                BossLooks.Once(Profile.ArenaFx[Random.Range(0, Profile.ArenaFx.Length)], _arena.Pillar(Random.Range(0, _arena.Count)));
            }
        }
        else if (_arena != null)
        {
            BossLooks.Drop(_arena, true);
            _arena = null;
        }

        bool ambient = BossDirector.AmbientOn && phase >= Profile.AmbientStage && toBoss < 100f;
        if (ambient && _ambient == null)
        {
            _ambient = BossLooks.Ambient(Profile, transform);
        }
        else if (!ambient && _ambient != null)
        {
            BossLooks.Fade(_ambient);
            _ambient = null;
        }

        // The fight's music while close to him, given back once well away.
        BossCinema cinema = BossCinema.Instance;
        if (cinema == null)
        {
            return;
        }

        if (BossDirector.MusicOn && Profile.Music.Length > 0)
        {
            // The music starts within 60 m of him, or inside the ring while within 100 m. It is
            // only given back past 100 m, and between those the current state holds.
            if (toBoss < Profile.Grown(60f) || toCenter < Profile.Ring && toBoss < Profile.Grown(100f))
            {
                if (!Profile.OwnMusic())
                {
                    cinema.Music(this, Profile.Music);
                }
                else
                {
                    cinema.MusicLeave(this);
                    OwnMusic(true);
                }
            }
            else if (toBoss > Profile.Grown(100f))
            {
                cinema.MusicLeave(this);
                OwnMusic(false);
            }
        }
        else
        {
            cinema.MusicLeave(this);
            OwnMusic(false);
        }
    }

    /// <summary>
    /// A profile with its own music has it started once on the way in, so a later turn's music is
    /// not undone, and given back on the way out.
    /// </summary>
    private void OwnMusic(bool on)
    {
        if (on == _ownMusic)
        {
            return;
        }
        _ownMusic = on;
        if (on)
        {
            MosskinMusic.Fight();
        }
        else
        {
            MosskinMusic.Quiet();
        }
    }

    /// <summary>
    /// None of this one's side is wanted any more: the ring and the aura go, and
    /// the music is given back.
    /// </summary>
    private void Quiet(bool fade)
    {
        // Runs before the _quiet check so the hunting flag is always restored, even when there is
        // nothing to show.
        if (_huntOff)
        {
            Restore();
        }

        if (_quiet)
        {
            return;
        }
        _quiet = true;
        OwnMusic(false);

        BossLooks.Drop(_arena, fade);
        _arena = null;
        if (_ambient != null)
        {
            BossLooks.Fade(_ambient);
            _ambient = null;
        }

        // Existing, not Instance, so tearing down never creates a cinema.
        BossCinema cinema = BossCinema.Existing;
        if (cinema != null)
        {
            cinema.MusicLeave(this);
        }
    }

    /// <summary>
    /// This one died: pending strikes are dropped, and everybody around is told
    /// to watch him go.
    /// </summary>
    internal void Died()
    {
        if (_dying || Profile == null)
        {
            return;
        }

        _dying = true;
        // Strikes not yet landed are dropped so a dead boss hits nobody.
        _blowCount = 0;
        if (_huntOff)
        {
            Restore();
        }

        // Off, the death needs no work from the mod at all.
        if (!BossDirector.DeathsOn || !Profile.Live())
        {
            return;
        }

        BossDirector.Send(BossDirector.Begin(5, _id, Profile, transform.position));

        BossCinema cinema = BossCinema.Instance;
        if (cinema != null)
        {
            cinema.Fling(transform.position);
        }
    }
}
