using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A companion's own mind, on its body beside the game's MonsterAI. The owner of the body runs it: after the
    /// game's AI it fights through CompanionFight, works the job it is bound to through CompanionJobs, asks the job
    /// boards for duty when it is free, keeps a post on its leader's ship through CompanionCrew, and says why it is
    /// idle. A job is bound through the "MP_CompanionJob" RPC, so anyone may ask and the owner writes it; its view
    /// also takes the XP, level-up and assist calls that CompanionLevels and CompanionFight send it.
    /// </summary>
    internal sealed class CompanionBehaviour : MonoBehaviour
    {
        internal const string HomeKey = "MP_CompanionHome";
        internal const string IdleKey = "MP_CompanionIdle";
        internal const string IdleArgKey = "MP_CompanionIdleArg";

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

        /// <summary>Badly hurt (under a quarter of its health): it runs back to its leader and keeps out of fights.</summary>
        internal bool Fleeing => Body != null && !Body.IsDead() && Body.GetHealthPercentage() < 0.25f;

        /// <summary>Sitting or standing at a post on its leader's ship.</summary>
        internal bool AtPost => _post != null;

        private bool Following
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
            return key.Length == 0 ? string.Empty : Loc.T("compb_idle_" + key, zdo.GetString(IdleArgKey, string.Empty));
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

        /// <summary>The crew part, which runs even while the AI is held at a post.</summary>
        private void Update()
        {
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
            CompanionFight.Tick(_fight, Body, _humanoid, _ai);
            bool fighting = CompanionFight.InFight(_fight, _ai);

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
        }

        /// <summary>Where it stands with nothing else to do: at its job, or home; false leaves the game's own idling.</summary>
        internal bool Idle(float dt)
        {
            if (!InCharge || _ai == null || Body == null)
            {
                return false;
            }
            if (_job.Bound)
            {
                return CompanionJobs.Steer(_job, _ai, Body, dt);
            }
            if (Following)
            {
                return false;
            }
            Vector3 home = HomeSpot;
            float far = Utils.DistanceXZ(transform.position, home);
            if (far > 4f)
            {
                CompanionFight.Walk(_ai, dt, home, 2f, far > 12f);
                return true;
            }
            return false;
        }

        /// <summary>Keeps out of fights: a healer, a badly hurt body, a body at its post, or one at its work.</summary>
        internal bool HoldsBack()
        {
            return _post != null || Fleeing || WorkRole == Role.Healer || (_job.Bound && !Following);
        }

        internal bool WillFight(Character target)
        {
            return target != null && !target.IsDead() && !HoldsBack();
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
