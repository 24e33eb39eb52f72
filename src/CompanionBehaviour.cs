using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A companion's own mind, on its body beside the game's MonsterAI. The owner of the body runs it: after the
    /// game's AI it fights through CompanionFight, works the job it is bound to through CompanionJobs, asks the job
    /// boards for duty when it is free, eats at a feeder when hungry, keeps a post on its leader's ship through
    /// CompanionCrew, and says why it is idle. A job is bound through the "MP_CompanionJob" RPC, so anyone may ask and
    /// the owner writes it; its view also takes the XP, level-up and assist calls that CompanionLevels and
    /// CompanionFight send it, and the orders of the barracks and the household (CompanionBarracks.OrderRpc).
    /// </summary>
    internal sealed class CompanionBehaviour : MonoBehaviour
    {
        internal const string HomeKey = "MP_CompanionHome";
        internal const string IdleKey = "MP_CompanionIdle";
        internal const string IdleArgKey = "MP_CompanionIdleArg";
        internal const string TaskKey = "MP_Task";

        /// <summary>How far from its home a gatherer or builder looks for work, unless a setting says otherwise.</summary>
        private const float WorkRange = 20f;

        /// <summary>A healer's heal unless the settings say otherwise: so much health, every so many seconds, within so many metres.</summary>
        private const float HealAmount = 10f;
        private const float HealSeconds = 5f;
        private const float HealRange = 10f;

        /// <summary>How far around its post a guard watches, and how far from it it chases, unless the settings say otherwise.</summary>
        private const float GuardRadius = 15f;
        private const float GuardLeash = 30f;

        /// <summary>How often its meals and its level give it health back: as the game pays a player's food, every 10 seconds.</summary>
        private const float RegenSeconds = 10f;

        /// <summary>Every companion body awake in this game.</summary>
        internal static readonly List<CompanionBehaviour> All = new List<CompanionBehaviour>();

        internal Character Body;
        internal ZNetView View;

        private Humanoid _humanoid;
        private MonsterAI _ai;
        private Container _bag;
        private readonly CompanionFight.State _fight = new CompanionFight.State();
        private readonly JobState _job = new JobState();
        private ICompanionDuty _duty;
        private CompanionCrew.Post _post;
        private float _nextAsk;
        private float _nextPrefs;
        private CompanionLabour.Job _gather;
        private CompanionBuild.Task _build;
        private CraftingStation _mender;
        private Container _chest;
        private HallErrand _errand;
        private float _nextErrand;
        private float _stockAgain;
        private float _labourSince;
        private float _nextLabour;
        private float _mendAgain;
        private readonly CompanionUnstuck _unstuck = new CompanionUnstuck();
        private float _nextApart;
        private bool _wornBack;
        private Container _feeder;
        private float _feederSince;
        private readonly Dictionary<int, float> _feederSkip = new Dictionary<int, float>();
        private Character _patient;
        private float _nextHeal;
        private readonly Dictionary<Character, float> _healingUntil = new Dictionary<Character, float>();
        private Character _watched;
        private float _nextRegen;

        internal ZDO Zdo => View != null && View.IsValid() ? View.GetZDO() : null;

        /// <summary>This game owns the body, so its mind runs here.</summary>
        internal bool InCharge => View != null && View.IsValid() && View.IsOwner();

        internal Role WorkRole => CompanionRole.Read(View);

        internal long OwnerId => CompanionSense.OwnerId(View);

        /// <summary>Where it belongs: its job's spot once bound, else where it first stood.</summary>
        internal Vector3 HomeSpot
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo != null ? zdo.GetVec3(HomeKey, transform.position) : transform.position;
            }
        }

        /// <summary>
        /// Badly hurt (under its owner's "Companion retreat at", else under "Companion retreat health", never at 0): it
        /// runs back to its leader and keeps out of fights.
        /// </summary>
        internal bool Fleeing => Body != null && !Body.IsDead() && Body.GetHealthPercentage() < Or(CompanionPrefs.Of(Zdo).Retreat, Or(Plugin.CompanionRetreatHealth, 0f));

        /// <summary>Night, and its owner's "Companions sleep at night" is on, while it follows nobody and has no job, duty or post.</summary>
        private bool Asleep => CompanionPrefs.Of(Zdo).Sleep && CompanionCart.Night() && !_job.Bound && _duty == null && _post == null && !Following;

        /// <summary>Sitting or standing at a post on its leader's ship.</summary>
        internal bool AtPost => _post != null;

        internal bool Following
        {
            get
            {
                ZDO zdo = Zdo;
                return (_ai != null && _ai.GetFollowTarget() != null) ||
                    (zdo != null && zdo.GetString(ZDOVars.s_follow, string.Empty).Length > 0);
            }
        }

        /// <summary>Free for a job board: alive, here, following nobody, bound to no job and on no duty or post.</summary>
        internal bool FreeForDuty =>
            InCharge && Body != null && !Body.IsDead() && !Following && !_job.Bound && _duty == null && _post == null &&
            (_ai == null || _ai.GetTargetCreature() == null);

        internal static CompanionBehaviour For(BaseAI ai)
        {
            CompanionBehaviour behaviour = ai != null ? ai.GetComponent<CompanionBehaviour>() : null;
            return behaviour != null && behaviour.enabled ? behaviour : null;
        }

        /// <summary>Why a companion stands idle, as its hover shows it; "" when it is not.</summary>
        internal static string IdleText(ZDO zdo)
        {
            string key = zdo != null ? zdo.GetString(IdleKey, string.Empty) : string.Empty;
            // The builder's reasons (CompanionBuild.LastWhy) are whole keys of their own.
            return key.Length == 0 ? string.Empty
                : Loc.T(key.StartsWith("cai_why_", System.StringComparison.Ordinal) ? key : "compb_idle_" + key, zdo.GetString(IdleArgKey, string.Empty));
        }

        private void Awake()
        {
            Body = GetComponent<Character>();
            View = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _bag = GetComponent<Container>();
            if (View != null && View.IsValid())
            {
                View.Register<int, Vector3>(CompanionJobs.BindRpc, OnBind);
                View.Register<float>(CompanionLevels.XpRpc, OnXp);
                View.Register<int>(CompanionLevels.LevelUpRpc, OnLevelUp);
                View.Register<ZDOID, string>(CompanionFight.AssistRpc, OnAssist);
                View.Register<string>(CompanionPrefs.Rpc, OnPrefs);
                View.Register<int, string, Vector3>(CompanionBarracks.OrderRpc, OnOrder);
                if (View.IsOwner() && View.GetZDO().GetVec3(HomeKey, Vector3.zero) == Vector3.zero)
                {
                    View.GetZDO().Set(HomeKey, transform.position);
                }
                CompanionLevels.Watch(Body, View);
            }
        }

        private void OnXp(long sender, float amount)
        {
            CompanionLevels.Receive(Body, View, amount);
        }

        /// <summary>Its owner's companion settings, packed in one line; the owner of the body keeps them.</summary>
        private void OnPrefs(long sender, string packed)
        {
            CompanionPrefs.Save(View, packed);
        }

        /// <summary>
        /// An order from the barracks or the household, sent to the owner of the loaded body: it is written on the body's
        /// data as on a body nobody holds, and then carried out: its job let go, the body put where it was sent, and the
        /// leader it now follows (or nobody) followed.
        /// </summary>
        private void OnOrder(long sender, int order, string arg, Vector3 at)
        {
            ZDO zdo = Zdo;
            if (!InCharge || _ai == null)
            {
                return;
            }
            bool bound = CompanionJobs.Read(zdo, out _) != JobKind.None;
            string leader = zdo.GetString(ZDOVars.s_follow, string.Empty);
            Vector3 was = zdo.GetPosition();
            CompanionBarracks.Write(zdo, order, arg, at);
            if (bound && CompanionJobs.Read(zdo, out _) == JobKind.None)
            {
                Bind(JobKind.None, Vector3.zero);
            }
            if (zdo.GetPosition() != was)
            {
                transform.position = zdo.GetPosition();
            }
            string follow = zdo.GetString(ZDOVars.s_follow, string.Empty);
            if (follow != leader)
            {
                Player player = Player.GetAllPlayers().Find(p => p.GetPlayerName() == follow);
                _ai.SetFollowTarget(follow.Length > 0 && player != null ? player.gameObject : null);
            }
        }

        private void OnLevelUp(long sender, int level)
        {
            CompanionLevels.Celebrate(Body, level);
        }

        /// <summary>Its leader struck something or was struck: it turns on the foe.</summary>
        private void OnAssist(long sender, ZDOID target, string why)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
            Character enemy = found != null ? found.GetComponent<Character>() : null;
            if (enemy != null)
            {
                CompanionFight.Assist(Body, _ai, enemy, why);
            }
        }

        private void OnEnable()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
            LeavePost();
        }

        private void OnDestroy()
        {
            All.Remove(this);
            LeavePost();
        }

        /// <summary>The crew part, which runs even while the AI is held at a post; before it, on every peer, the body is kept from shoving players.</summary>
        private void Update()
        {
            if (Time.time >= _nextApart)
            {
                _nextApart = Time.time + CompanionRoom.ApartEvery;
                CompanionRoom.KeepApart(Body);
            }
            // Its owner's game hands it the owner's companion settings when they changed.
            Player me = Player.m_localPlayer;
            if (Time.time >= _nextPrefs && me != null && OwnerId == me.GetPlayerID())
            {
                _nextPrefs = Time.time + 2f;
                string packed = CompanionPrefs.Pack();
                if (View.GetZDO().GetString(CompanionPrefs.Key, string.Empty) != packed)
                {
                    View.InvokeRPC(CompanionPrefs.Rpc, packed);
                }
            }
            if (!InCharge || Body == null || Body.IsDead())
            {
                LeavePost();
                return;
            }
            Player leader = _ai != null && _ai.GetFollowTarget() != null ? _ai.GetFollowTarget().GetComponent<Player>() : null;
            Ship ship = CompanionCrew.On ? CompanionCrew.ShipOf(leader) : null;
            if (ship == null || !CompanionCrew.Sailing(ship))
            {
                LeavePost();
                return;
            }
            if (_post == null)
            {
                _post = CompanionCrew.Claim(ship, this, transform.position);
            }
            if (_post == null)
            {
                return;
            }
            if (CompanionCrew.PlayerTookIt(_post) || !CompanionCrew.Where(_post, out Vector3 position, out Quaternion rotation))
            {
                LeavePost();
                return;
            }
            transform.SetPositionAndRotation(position, rotation);
        }

        private void LeavePost()
        {
            if (_post != null)
            {
                CompanionCrew.Release(_post, this);
                _post = null;
            }
        }

        /// <summary>The last word after the game's AI: fight, then work, then ask for duty.</summary>
        internal void AfterAI()
        {
            if (!InCharge || Body == null || Body.IsDead())
            {
                return;
            }
            // The gear it was given comes back once its bag has loaded, which is after the body starts.
            if (!_wornBack && CompanionGear.BagReady(_bag))
            {
                _wornBack = true;
                CompanionGear.RestoreWorn(View, _bag, _humanoid, transform.position);
            }
            // Once its bag has loaded it keeps its gear as its loadout and its level say, and its arrows topped up when it cares to.
            if (_wornBack)
            {
                CompanionCombat.StashNativeWeapons(_bag, _humanoid);
                CompanionCombat.RestoreNativeWeapons(_humanoid);
                CompanionCombat.KeepSidearm(_bag, _humanoid);
                CompanionCombat.EnsureUsable(Body, _humanoid, 1f);
                CompanionCombat.StockQuiver(_bag, _humanoid);
                CompanionLevels.Dress(Body, _humanoid, _bag, WorkRole);
                if (CompanionArmoury.Cares(Zdo, CompanionArmoury.RefillAmmo))
                {
                    CompanionArmoury.Refill(_bag, _humanoid, transform.position, CompanionJobs.ChestRange, OwnerId);
                }
            }
            CompanionFight.Tick(_fight, Body, _humanoid, _ai);
            CompanionFight.MindDoors(_fight, Body, _ai, _duty != null);

            JobKind kind = CompanionJobs.Read(Zdo, out Vector3 at);
            if (kind != _job.Kind || at != _job.At)
            {
                _job.Kind = kind;
                _job.At = at;
                _job.Anchor = null;
                _job.Step = JobStep.None;
                _job.Target = null;
                _job.Cart = Zdo.GetZDOID(CompanionCart.CartKey);
            }
            Watch();
            TakeOn();
            bool fighting = CompanionFight.InFight(_fight, _ai);
            if (_job.Bound && !fighting && CompanionJobs.KindOn(kind) && _bag != null)
            {
                CompanionJobs.Work(_job, Body, _humanoid, _bag, View);
            }

            if (_duty != null)
            {
                if (!_duty.Wanted)
                {
                    ICompanionDuty done = _duty;
                    _duty = null;
                    CompanionDuty.Report(this, done, default(DutyStatus));
                }
                else if (fighting)
                {
                    ICompanionDuty dropped = _duty;
                    _duty = null;
                    CompanionDuty.Report(this, dropped, default(DutyStatus));
                    GoIdle(CompanionDuty.WhyFight, string.Empty);
                }
            }
            else if (Time.time >= _nextAsk && FreeForDuty && CompanionDuty.SourceCount > 0)
            {
                _nextAsk = Time.time + CompanionDuty.AskSeconds;
                _duty = CompanionDuty.Ask(this);
                if (_duty != null)
                {
                    GoIdle(string.Empty, string.Empty);
                }
            }

            Heal();
            Feed(fighting);
            if (Time.time >= _nextRegen)
            {
                _nextRegen = Time.time + RegenSeconds;
                CompanionFeeder.Digest(Body, View);
                CompanionLevels.Regen(Body);
            }
            Labour(fighting);
            WriteTask();
        }

        /// <summary>A setting in metres, seconds or health, where 0 keeps the built-in value.</summary>
        private static float Or(Synced<float> setting, float builtIn)
        {
            return setting != null && setting.Value > 0f ? setting.Value : builtIn;
        }

        private static float Or(float value, float builtIn)
        {
            return value > 0f ? value : builtIn;
        }

        /// <summary>
        /// A guard at its post takes on the nearest foe within its radius of the post, and lets go of it once it has
        /// chased it past its leash from the post (or has lost it), so it goes back, taking on none until it is within its
        /// leash again.
        /// </summary>
        private void Watch()
        {
            if (!_job.Bound || _job.Kind != JobKind.Guard || Following || _ai == null)
            {
                _watched = null;
                return;
            }
            bool away = Utils.DistanceXZ(transform.position, _job.Post) > Or(Plugin.GuardLeash, GuardLeash);
            if (_watched != null && (_watched.IsDead() || _ai.GetTargetCreature() != _watched || away))
            {
                _watched = null;
                CompanionFight.Drop(_ai);
            }
            if (_watched == null && !away && _ai.GetTargetCreature() == null)
            {
                _watched = CompanionSense.NearestThreat(Body, _job.Post, CompanionPrefs.Capped(CompanionPrefs.Of(Zdo).Guard, Or(Plugin.GuardRadius, GuardRadius)), null, false);
                if (_watched != null && !CompanionFight.Engage(Body, _ai, _watched, "it came near the post"))
                {
                    _watched = null;
                }
            }
        }

        /// <summary>
        /// A following companion with no foe takes on what its owner's "Companion fighters take on" says: the nearest
        /// foe within its alert range of its leader that goes for it or its leader, or any foe that near.
        /// </summary>
        private void TakeOn()
        {
            GameObject leader = _ai != null ? _ai.GetFollowTarget() : null;
            if (leader == null || _ai.GetTargetCreature() != null)
            {
                return;
            }
            bool near = CompanionPrefs.Of(Zdo).Fight == CompanionPrefs.FightAnythingNear;
            Character threat = CompanionSense.NearestThreat(Body, leader.transform.position, _ai.m_alertRange, leader.GetComponent<Character>(), !near);
            if (threat != null)
            {
                CompanionFight.Engage(Body, _ai, threat, near ? "it came close to its leader" : "it goes for the group");
            }
        }

        /// <summary>
        /// A healer heals the most hurt of its leader and the others in its reach, one heal every so many seconds; told
        /// to heal to full, it keeps to one until they are. A heal with extra seconds gives its amount again over them.
        /// </summary>
        private void Heal()
        {
            if (WorkRole != Role.Healer)
            {
                return;
            }
            float amount = Or(Plugin.HealerHealAmount, HealAmount);
            float extra = Plugin.HealerHealExtraSeconds != null ? Plugin.HealerHealExtraSeconds.Value : 0f;
            foreach (KeyValuePair<Character, float> healing in new List<KeyValuePair<Character, float>>(_healingUntil))
            {
                if (healing.Key == null || Time.time >= healing.Value || extra <= 0f)
                {
                    _healingUntil.Remove(healing.Key);
                    continue;
                }
                healing.Key.Heal(amount * Time.deltaTime / extra, false);
            }
            if (Time.time < _nextHeal)
            {
                return;
            }
            float range = Or(Plugin.HealerHealRange, HealRange);
            if (Plugin.HealerHealsToFull == null || !Plugin.HealerHealsToFull.Value || !Hurt(_patient, range))
            {
                _patient = null;
                foreach (Character other in Character.GetAllCharacters())
                {
                    if (Hurt(other, range) && (_patient == null || other.GetHealthPercentage() < _patient.GetHealthPercentage()))
                    {
                        _patient = other;
                    }
                }
            }
            if (_patient == null)
            {
                return;
            }
            _nextHeal = Time.time + Or(Plugin.HealerHealSeconds, HealSeconds);
            _patient.Heal(amount, true);
            if (extra > 0f)
            {
                _healingUntil[_patient] = Time.time + extra;
            }
        }

        /// <summary>A living player or companion but itself, short of its full health, within the healer's reach.</summary>
        private bool Hurt(Character other, float range)
        {
            return other != null && other != Body && !other.IsDead() && (other.IsPlayer() || CompanionFight.IsCompanion(other)) &&
                other.GetHealth() < other.GetMaxHealth() && Vector3.Distance(transform.position, other.transform.position) <= range;
        }

        /// <summary>
        /// A hungry companion that is not fighting and on no duty or post goes to the nearest feeder with food in its
        /// owner's feeder reach and eats there; a follower stays with its leader and eats only from a feeder at hand.
        /// A feeder it ate from, or could not reach, waits out its eating cooldown.
        /// </summary>
        private void Feed(bool fighting)
        {
            ZDO zdo = Zdo;
            CompanionPrefSet prefs = CompanionPrefs.Of(zdo);
            if (fighting || _duty != null || _post != null || !CompanionFeeder.WantsFood(Body, zdo, prefs.Eat == CompanionPrefs.EatKeepFed))
            {
                _feeder = null;
                return;
            }
            if (_feeder == null)
            {
                float range = Following ? CompanionFeeder.EatReach : CompanionPrefs.Capped(prefs.Feeder, CompanionFeeder.Range());
                _feeder = CompanionFeeder.Find(transform.position, OwnerId, _feederSkip, range);
                _feederSince = Time.time;
                if (_feeder == null)
                {
                    return;
                }
            }
            if (Utils.DistanceXZ(transform.position, _feeder.transform.position) > CompanionFeeder.EatReach)
            {
                if (Time.time - _feederSince > CompanionDuty.WalkGiveUpSeconds)
                {
                    _feederSkip[_feeder.GetInstanceID()] = Time.time + CompanionFeeder.EatCooldown;
                    _feeder = null;
                }
                return;
            }
            CompanionFeeder.Eat(Body, View, _feeder, OwnerId);
            _feederSkip[_feeder.GetInstanceID()] = Time.time + CompanionFeeder.EatCooldown;
            _feeder = null;
        }

        /// <summary>The work the companion is walking to or doing for its role, when it has nothing else on.</summary>
        private Component LabourTarget =>
            _mender != null ? _mender : _chest != null ? _chest : _gather.Target != null ? _gather.Target : _build.Target;

        private float LabourReach => WorkRole == Role.Gatherer ? CompanionLabour.Reach : CompanionBuild.Reach;

        private float LabourDistance(Component target) =>
            _gather.Target != null && target == _gather.Target
                ? CompanionLabour.DistanceTo(_gather, transform.position)
                : CompanionBuild.DistanceTo(target, transform.position);

        /// <summary>
        /// A gatherer or builder that is bound to no job, on no duty or post and follows nobody works around its
        /// home: it looks for work, walks to it, gives up on what it cannot reach, and chops, mines, mends its tools,
        /// carries a full bag to a chest, repairs, fuels, fills and builds.
        /// </summary>
        private void Labour(bool fighting)
        {
            // A sleeper does no labour at night and says so; by day it is busy again.
            bool asleep = Asleep;
            if (asleep != (Zdo.GetString(IdleKey, string.Empty) == CompanionDuty.WhyNight))
            {
                GoIdle(asleep ? CompanionDuty.WhyNight : string.Empty, string.Empty);
            }
            if (Errand(fighting))
            {
                DropLabour();
                return;
            }
            Role role = WorkRole;
            if ((role != Role.Gatherer && role != Role.Builder) || _job.Bound || _duty != null || _post != null || Following || _feeder != null || _bag == null || asleep)
            {
                DropLabour();
                return;
            }
            if (fighting)
            {
                if (LabourTarget != null)
                {
                    DropLabour();
                    GoIdle(CompanionDuty.WhyFight, string.Empty);
                }
                return;
            }
            Component target = LabourTarget;
            if (target == null)
            {
                DropLabour();
                if (Time.time >= _nextLabour)
                {
                    _nextLabour = Time.time + CompanionDuty.AskSeconds;
                    if (role == Role.Gatherer)
                    {
                        LookForGathering();
                    }
                    else
                    {
                        LookForBuilding();
                    }
                }
                return;
            }
            if (LabourDistance(target) > LabourReach)
            {
                if (Time.time - _labourSince > CompanionDuty.WalkGiveUpSeconds)
                {
                    CompanionLabour.GiveUpOn(_gather.Target, 120f);
                    CompanionBuild.GiveUp(_build.Target, 120f);
                    if (_mender != null)
                    {
                        _mendAgain = Time.time + 120f;
                    }
                    if (_chest != null)
                    {
                        _stockAgain = Time.time + 120f;
                    }
                    DropLabour();
                }
                return;
            }
            if (Time.time < _nextLabour)
            {
                return;
            }
            if (role == Role.Builder)
            {
                CompanionBuild.Do(_build, Body, _bag);
                DropLabour();
                _nextLabour = Time.time + CompanionLevels.WorkSeconds(Body, CompanionDuty.AskSeconds);
                return;
            }
            if (_mender != null)
            {
                CompanionLabour.Mend(_bag, _humanoid, transform.position, out string shortOf, CompanionArmoury.Cares(Zdo, CompanionArmoury.MendGear));
                if (shortOf != null)
                {
                    Plugin.Log.LogInfo("Gatherer " + Body.m_name + " could not mend: " + shortOf + ".");
                }
                _mendAgain = Time.time + 120f;
                DropLabour();
                return;
            }
            if (_chest != null)
            {
                Container chest = _chest;
                CompanionWork.StockWhere(_bag, chest, OwnerId, item => Hauls(item, chest));
                DropLabour();
                return;
            }
            if (!CompanionLabour.Swing(Body, _humanoid, _bag, _gather, out ItemDrop.ItemData broken))
            {
                CompanionLabour.GiveUpOn(_gather.Target, 120f);
                DropLabour();
                return;
            }
            CompanionLevels.Earn(Body, 1f);
            CompanionWork.TryGather(Body, _bag, Plugin.GathererReach != null && Plugin.GathererReach.Value > 0f ? Plugin.GathererReach.Value : CompanionLabour.Reach);
            _nextLabour = Time.time + CompanionLevels.SwingSeconds(Body, CompanionLabour.SwingSeconds);
            if (broken != null)
            {
                DropLabour();
            }
        }

        /// <summary>A full bag to empty into a chest first, a worn tool to mend at a bench in reach next, else a tree, log, stump or rock to work.</summary>
        private void LookForGathering()
        {
            Vector3 home = HomeSpot;
            if (Time.time >= _stockAgain && !_bag.GetInventory().HaveEmptySlot())
            {
                _chest = FindChest(home);
                if (_chest != null)
                {
                    BeginLabour();
                    return;
                }
            }
            bool gear = CompanionArmoury.Cares(Zdo, CompanionArmoury.MendGear);
            if (Time.time >= _mendAgain && CompanionLabour.NeedsMending(_bag, _humanoid, gear))
            {
                _mender = CompanionLabour.FindMender(_bag, _humanoid, home, CompanionPrefs.Capped(CompanionPrefs.Of(Zdo).Reach, WorkRange), OwnerId, gear);
            }
            if (_mender == null)
            {
                _gather = CompanionLabour.Find(Body, _humanoid, _bag, home, CompanionPrefs.Capped(CompanionPrefs.Of(Zdo).Reach, WorkRange), OwnerId, null, null, out string refusal);
                if (_gather.Target == null)
                {
                    // Told to the owner: the nearest work it had no tool good enough for.
                    CompanionVoice.Remark(Body, refusal);
                    return;
                }
            }
            BeginLabour();
        }

        /// <summary>The nearest chest of its owner's within "Gatherer chest range" of its home (else the companions' chest range) that takes some of what it gathered.</summary>
        private Container FindChest(Vector3 home)
        {
            Container best = null;
            foreach (Container chest in Nearby.Containers(home, CompanionPrefs.Capped(CompanionPrefs.Of(Zdo).Chests, Or(Plugin.GathererChestRange, CompanionJobs.ChestRange))))
            {
                if (chest == null || chest.IsInUse() || !CompanionSense.OwnerCanUse(chest, OwnerId) || (best != null &&
                    Vector3.Distance(transform.position, chest.transform.position) >= Vector3.Distance(transform.position, best.transform.position)))
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in _bag.GetInventory().GetAllItems())
                {
                    if (!CompanionWork.IsKeepsake(item) && Hauls(item, chest))
                    {
                        best = chest;
                        break;
                    }
                }
            }
            return best;
        }

        /// <summary>What a gatherer hauls to a chest: the materials it has room for, with "Gatherer stacks onto matching chests" only those it already holds.</summary>
        private static bool Hauls(ItemDrop.ItemData item, Container chest)
        {
            Inventory into = chest.GetInventory();
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material && into.CanAddItem(item) &&
                (Plugin.GathererStacksOntoMatchingChests == null || !Plugin.GathererStacksOntoMatchingChests.Value || into.ContainsItemByName(item.m_shared.m_name));
        }

        private void LookForBuilding()
        {
            float range = CompanionPrefs.Capped(CompanionPrefs.Of(Zdo).Reach, Plugin.BuilderWorkRange != null && Plugin.BuilderWorkRange.Value > 0f ? Plugin.BuilderWorkRange.Value : WorkRange);
            _build = CompanionBuild.Find(Body, _bag, range, HomeSpot, OwnerId);
            if (_build.Target == null)
            {
                if (CompanionBuild.LastWhy.Length > 0)
                {
                    GoIdle(CompanionBuild.LastWhy, CompanionBuild.LastWhyArg);
                }
                return;
            }
            BeginLabour();
        }

        /// <summary>Work found: it is busy again, and sets to as soon as it is in reach.</summary>
        private void BeginLabour()
        {
            _labourSince = Time.time;
            _nextLabour = Time.time;
            GoIdle(string.Empty, string.Empty);
        }

        /// <summary>
        /// A gatherer, builder or healer on no other job, inside the area of a hall board its owner (or nobody) made whose plan
        /// has its companions on, takes the board's next errand for its trade's hands (as the board counts them) and works it
        /// as the Bryti does: it works each step at the errand's mark, gives up on what it cannot reach, and reports what it did.
        /// </summary>
        private bool Errand(bool fighting)
        {
            Role role = WorkRole;
            HallHands hands = role == Role.Gatherer ? HallHands.Lights | HallHands.Fuel | HallHands.Tames | HallHands.Haul
                : role == Role.Builder ? HallHands.Furnace | HallHands.Repairs : role == Role.Healer ? HallHands.Kitchen : HallHands.None;
            if (hands == HallHands.None || _job.Bound || _duty != null || _post != null || Following || _feeder != null || _bag == null || Asleep)
            {
                if (_errand != null)
                {
                    HallPlanner.Free(_errand.Target);
                    _errand = null;
                }
                return false;
            }
            if (_errand != null && (_errand.Phase == HallPhase.Done || _errand.Phase == HallPhase.Failed))
            {
                if (_errand.Phase == HallPhase.Failed && _errand.Target != null)
                {
                    HallPlanner.Skip(_errand.Target, 45f);
                }
                HallWork.Finish(_errand);
                _errand = null;
            }
            Inventory carry = _bag.GetInventory();
            if (_errand == null)
            {
                if (fighting || Time.time < _nextErrand)
                {
                    return false;
                }
                _nextErrand = Time.time + CompanionDuty.AskSeconds;
                HallBoardPost board = HallBoard.Covering(transform.position, OwnerId);
                _errand = board != null && board.Plan.Companions ? HallPlanner.Next(board, hands, transform.position, carry) : null;
                if (_errand == null)
                {
                    return false;
                }
                GoIdle(string.Empty, string.Empty);
            }
            Vector3 at = transform.position;
            if (fighting)
            {
                return true;
            }
            if (HallWork.Arrived(_errand, at))
            {
                HallWork.Step(_errand, Body, carry);
            }
            else if (HallWork.Stalled(_errand, at))
            {
                HallWork.Stuck(_errand, carry);
            }
            return true;
        }

        private void DropLabour()
        {
            _gather = default(CompanionLabour.Job);
            _build = default(CompanionBuild.Task);
            _mender = null;
            _chest = null;
        }

        /// <summary>What it is doing, in words, for its hover and the boards: following, its labour, or its job's step.</summary>
        private void WriteTask()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            string task = Following ? "Following"
                : (_gather.Target != null ? CompanionLabour.Describe(_gather)
                : _build.Target != null ? CompanionBuild.Describe(_build)
                : _errand != null ? Bryti.Describe(_errand)
                : CompanionJobs.Describe(_job)) ?? string.Empty;
            if (zdo.GetString(TaskKey, string.Empty) != task)
            {
                zdo.Set(TaskKey, task);
            }
        }

        /// <summary>Where it stands with nothing else to do: at the feeder it goes to eat at, at its job, or home; false leaves the game's own idling.</summary>
        internal bool Idle(float dt)
        {
            if (!InCharge || _ai == null || Body == null)
            {
                return false;
            }
            // A feeder it goes to eat at comes before its job and its labour.
            Component target = _feeder != null ? _feeder : LabourTarget;
            if (target != null)
            {
                if (_unstuck.Stepping)
                {
                    _unstuck.Steer(Body, _ai);
                    return true;
                }
                float reach = _feeder != null ? CompanionFeeder.EatReach : LabourReach;
                bool away = (_feeder != null ? Utils.DistanceXZ(transform.position, target.transform.position) : LabourDistance(target)) > reach;
                if (away)
                {
                    // It aims for 60% of the reach, so it stops well inside the distance at which it works.
                    CompanionFight.Walk(_ai, dt, target.transform.position, reach * 0.6f);
                }
                else
                {
                    _ai.StopMoving();
                    CompanionFight.Face(_ai, target.transform.position);
                }
                _unstuck.Tick(Body, target.transform.position, away, null, false);
                return true;
            }
            if (_errand != null)
            {
                if (HallWork.Arrived(_errand, transform.position))
                {
                    _ai.StopMoving();
                }
                else
                {
                    CompanionFight.Walk(_ai, dt, _errand.Point, _errand.Reach * 0.6f, Utils.DistanceXZ(transform.position, _errand.Point) > 8f);
                }
                return true;
            }
            if (_job.Bound)
            {
                return CompanionJobs.Steer(_job, _ai, Body, dt);
            }
            if (Following)
            {
                return false;
            }
            // A sleeper goes to the bed near its home at night.
            Vector3 home = Asleep ? CompanionCart.BedNear(HomeSpot, HomeSpot) : HomeSpot;
            float far = Utils.DistanceXZ(transform.position, home);
            if (far > 4f)
            {
                CompanionFight.Walk(_ai, dt, home, 2f, far > 12f);
                return true;
            }
            return false;
        }

        /// <summary>Keeps out of fights: a healer, a badly hurt body, a body at its post, or one at its work but a guard on a foe of its watch.</summary>
        internal bool HoldsBack()
        {
            return _post != null || Fleeing || WorkRole == Role.Healer || (_job.Bound && !Following && _watched == null);
        }

        internal bool WillFight(Character target)
        {
            return target != null && !target.IsDead() && !HoldsBack() && (!HouseholdControl.TamesOn || TameControl.Allows(_ai, Body, target));
        }

        /// <summary>Called over by its owner's horn: it lets go of its job, stands beside them and follows them, as the game's command to follow writes it.</summary>
        internal void CallOver(Player player)
        {
            if (!InCharge || Body == null || Body.IsDead() || _ai == null)
            {
                return;
            }
            if (CompanionJobs.Read(Zdo, out _) != JobKind.None)
            {
                Bind(JobKind.None, Vector3.zero);
            }
            if (Companion.SafeSpotBeside(player.transform, out Vector3 spot))
            {
                transform.position = spot;
            }
            _ai.SetFollowTarget(player.gameObject);
            Zdo.Set(ZDOVars.s_follow, player.GetPlayerName());
        }

        /// <summary>Binds it to a job at a spot, or with no job and a zero spot lets it go; the owner writes it.</summary>
        internal void AskForJob(Player player, JobKind kind, Vector3 spot)
        {
            if (View == null || !View.IsValid())
            {
                return;
            }
            if (InCharge)
            {
                Bind(kind, spot);
                return;
            }
            View.InvokeRPC(CompanionJobs.BindRpc, (int)kind, spot);
        }

        private void OnBind(long sender, int kind, Vector3 spot)
        {
            if (!InCharge)
            {
                return;
            }
            Bind(kind >= 1 && kind <= 5 ? (JobKind)kind : JobKind.None, spot);
        }

        private void Bind(JobKind kind, Vector3 spot)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            // A carter lets go of the cart he pulled, and is bound to the cart standing at the spot.
            Vagon cart = CompanionCart.Instance(zdo.GetZDOID(CompanionCart.CartKey));
            if (CompanionCart.Hitched(cart, Body))
            {
                CompanionCart.Unhitch(cart);
            }
            zdo.Set(CompanionCart.CartKey, kind == JobKind.Carter && spot != Vector3.zero
                ? CompanionCart.IdOf(CompanionCart.Near(spot, CompanionJobs.AnchorSnap)) : ZDOID.None);
            if (kind == JobKind.None || spot == Vector3.zero)
            {
                zdo.Set(CompanionJobs.JobKey, 0);
                zdo.Set(CompanionJobs.AtKey, Vector3.zero);
                GoIdle(CompanionDuty.WhyOrder, string.Empty);
                return;
            }
            int mode = CompanionJobs.NextMode(zdo, kind, spot);
            zdo.Set(CompanionJobs.JobKey, (int)kind);
            zdo.Set(CompanionJobs.AtKey, spot);
            zdo.Set(CompanionJobs.ModeKey, mode);
            zdo.Set(HomeKey, spot);
            // A companion bound to a job stays at it rather than following.
            zdo.Set(ZDOVars.s_follow, string.Empty);
            if (_ai != null)
            {
                _ai.SetFollowTarget(null);
            }
            GoIdle(string.Empty, string.Empty);
        }

        /// <summary>Says why it stopped (an empty key: it is busy again) and tells the job boards.</summary>
        private void GoIdle(string key, string arg)
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return;
            }
            zdo.Set(IdleKey, key ?? string.Empty);
            zdo.Set(IdleArgKey, arg ?? string.Empty);
            if (!string.IsNullOrEmpty(key))
            {
                CompanionDuty.Idle(this, key, arg);
            }
        }
    }
}
