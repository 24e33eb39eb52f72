/*
 * Runs Thogn's staged fight and the creatures he calls. On whichever peer owns him, Update reads
 * his health each frame, raises the stage written on his ZDO, and sends it to every peer by RPC.
 * Every peer then follows the replicated stage and ward time for what it shows. Only the owner
 * rescales his attacks, calls and heals from his Dverger at stage two, sends them off and calls
 * seekers at stage three, and raises the timed shell. RegisterKin makes the three cloned kinds,
 * which the calls look up by name, while Fell, SendAway and his death all end in Clear, which
 * destroys what he called. Other code can ask Silenced and WardFactor, which read the static list
 * of living instances.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What holds Thogn up when he is more than one man, and what they cost him.
    ///
    /// His stages follow his health. At the second the towers answer him; at the third his Dverger
    /// leave him, the seekers come instead, and players near him are silenced.
    ///
    /// The kinds are three prefabs of the game's own, Dverger, DvergerMageSupport and Seeker, cloned as
    /// CysaRa prefabs rather than stood in for.
    /// </summary>
    internal sealed class ThognPowers : MonoBehaviour
    {
        /// <summary>The stage he is in, written on his ZDO. 1, 2, 3.</summary>
        internal const string PhaseKey = "MP_ThognPhase";
        /// <summary>
        /// The two RPC names registered in Awake: the first carries a stage number, the second a
        /// call kind with a position, and both are sent to everybody, the sender included.
        /// </summary>
        private const string StageCall = "MP_ThognStage";
        private const string CallCall = "MP_ThognCall";
        /// <summary>Set on everything Thogn has called.</summary>
        internal const string KinKey = "MP_ThognKin";
        /// <summary>The shell is up until this, in server milliseconds. One number, so it replicates.</summary>
        private const string WardKey = "MP_ThognWard";
        /// <summary>What has been answered already, so a stage is not answered twice.</summary>
        private const string CalledKey = "MP_ThognCalled";

        /// <summary>The names of the kinds' prefabs.</summary>
        internal const string GuardName = "MP_Thogn_Guard";
        internal const string MenderName = "MP_Thogn_Mender";
        internal const string SeekerName = "MP_Thogn_Seeker";
        /// <summary>What each one is cloned from.</summary>
        private const string GuardSource = "Dverger";
        private const string MenderSource = "DvergerMageSupport";
        private const string SeekerSource = "Seeker";

        /// <summary>What arriving looks like, and leaving, and a stage being told; all of the game's own.</summary>
        private const string ArriveFx = "fx_DvergerMage_MistileSpawn";
        private const string LeaveFx = "fx_DvergerMage_Mistile_die";
        private const string SeekerFx = "fx_seeker_spawn";
        private const string WardFx = "fx_DvergerMage_Support_start";
        private const string WardBody = "vfx_StaffShield";
        private const string WardSound = "sfx_dverger_heal_start";
        private const string HushFx = "fx_DvergerMage_Nova_ring";
        private const string Cry = "sfx_dverger_vo_alerted";
        private const string MendFx = "vfx_HealthUpgrade";

        /// <summary>What kind each call is, told with the effect so one RPC carries both.</summary>
        private const int KinAllies = 1;
        /// <summary>
        /// Leave and Mend are only ever told with a real position, so Called shows them as effects
        /// alone; the other three also get a screen line when told at Vector3.zero.
        /// </summary>
        private const int KinSeekers = 2;
        private const int KinWard = 3;
        private const int KinLeave = 4;
        private const int KinMend = 5;

        /// <summary>How long the shell lasts once it is raised.</summary>
        private const float WardTime = 8f;
        /// <summary>How often seekers are called while he has a target.</summary>
        private const float SeekerEvery = 30f;
        /// <summary>How many go out at once, before the cap.</summary>
        private const int SeekerWave = 3;
        /// <summary>How close a mender has to be to heal him.</summary>
        private const float MendReach = 25f;
        /// <summary>
        /// The gap between heals in seconds and also the multiplier on each heal, so the mending
        /// setting reads as percent of max health per second.
        /// </summary>
        private const float MendEvery = 1f;
        /// <summary>How close one of his kin has to be to count as his.</summary>
        private const float CleanReach = 120f;

        // ---------------------------------------------------------------------
        // The settings.

        internal static Synced<bool> Stages;
        /// <summary>
        /// Any setting may still be null when read; each getter below then falls back to a built-in
        /// default instead of throwing.
        /// </summary>
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;
        internal static Synced<bool> Towers;
        internal static Synced<int> TowerCount;
        internal static Synced<float> Mending;
        internal static Synced<bool> Ward;
        internal static Synced<float> WardRest;
        internal static Synced<int> WardShare;
        internal static Synced<bool> Seekers;
        internal static Synced<int> SeekerLimit;
        internal static Synced<bool> Late;
        internal static Synced<bool> Silence;
        internal static Synced<float> SilenceReach;

        /// <summary>
        /// Every toggle needs Thogn.On and the stages switch as well, so turning Stages off stops
        /// towers, ward, seekers, late attacks and silence together.
        /// </summary>
        private static bool StagesOn => Thogn.On && Stages != null && Stages.Value;
        private static bool TowersOn => StagesOn && Towers != null && Towers.Value;
        private static bool WardOn => StagesOn && Ward != null && Ward.Value;
        private static bool SeekersOn => StagesOn && Seekers != null && Seekers.Value;
        private static bool LateOn => StagesOn && Late != null && Late.Value;
        private static bool SilenceOn => StagesOn && Silence != null && Silence.Value;

        /// <summary>
        /// Where he changes stage, in percent of his health. The third never comes before the second.
        /// </summary>
        internal static int SecondAt => SecondPhase == null ? 65 : Mathf.Clamp(SecondPhase.Value, 5, 95);
        /// <summary>
        /// Clamped to 5..95 and then capped by SecondAt: with the second stage at 40 and the third
        /// set to 50, ThirdAt is 40, so Wanted goes straight to 3 and stage two is skipped.
        /// </summary>
        internal static int ThirdAt => Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95));
        /// <summary>
        /// The multiplier on his hit for each stage past the first, kept in 1..3; at 1.2 he hits
        /// 1.2 times as hard in stage two and 1.44 times in stage three.
        /// </summary>
        private static float Step => DamageStep == null ? 1.2f : Mathf.Clamp(DamageStep.Value, 1f, 3f);
        private static int Allies => TowerCount == null ? 3 : Mathf.Clamp(TowerCount.Value, 1, 8);
        /// <summary>
        /// Percent of max health per second turned into a fraction: the default 0.3 becomes 0.003,
        /// so with 5000 max health the menders give back 15 health each second.
        /// </summary>
        private static float MendShare => (Mending == null ? 0.3f : Mathf.Clamp(Mending.Value, 0f, 5f)) / 100f;
        private static float WardWait => WardRest == null ? 45f : Mathf.Clamp(WardRest.Value, 15f, 300f);
        /// <summary>
        /// The setting is the share the shell absorbs; this is the share that lands: 70 gives 0.3,
        /// so a 100 point blow lands as 30, and at 100 nothing lands.
        /// </summary>
        private static float WardKeeps => 1f - (WardShare == null ? 70 : Mathf.Clamp(WardShare.Value, 10, 100)) / 100f;
        private static int SeekerCap => SeekerLimit == null ? 6 : Mathf.Clamp(SeekerLimit.Value, 1, 30);
        /// <summary>
        /// With no setting this falls back to SeekerEvery, 30; otherwise the reach is kept in
        /// 5..100 metres.
        /// </summary>
        private static float HushReach => SilenceReach == null ? SeekerEvery : Mathf.Clamp(SilenceReach.Value, 5f, 100f);

        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy, so the static Silenced can
        /// check each of them without searching the scene.
        /// </summary>
        private static readonly List<ThognPowers> Living = new List<ThognPowers>();
        private static readonly int UpdateTiming = Timing.Part("ThognPowers.Update, every one of them");

        // ---------------------------------------------------------------------
        // The kinds, made once per world.

        private static bool _saidNoKin;
        /// <summary>
        /// Static, so each missing-prefab warning is logged once for the life of the process rather
        /// than once per Thogn or per frame.
        /// </summary>
        private static bool _saidNoSeeker;

        /// <summary>
        /// Answer and Swarm find these clones by name in ZNetScene, so nothing answers him unless
        /// this has run and the clones were registered.
        /// </summary>
        internal static void RegisterKin()
        {
            // The seeker gets no token, so it keeps the name of the creature it is cloned from.
            Breed(GuardName, GuardSource, "thogn_guard_name");
            Breed(MenderName, MenderSource, "thogn_mender_name");
            Breed(SeekerName, SeekerSource, null);
        }

        private static void Breed(string name, string source, string token)
        {
            // A prefab already under this name means the clone was made before, so a second call
            // returns here and nothing is cloned twice.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null)
            {
                Plugin.Log.LogWarning($"Could not clone {source} for Thogn's {name}, so one kind fewer answers him. Everything else is unaffected.");
                return;
            }

            // The clones drop nothing.
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops = new List<CharacterDrop.Drop>();
            }

            // They are one faction with him, and named as his where a token is given.
            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_faction = Character.Faction.Boss;
                if (token != null)
                {
                    character.m_name = Loc.Token(token);
                }
            }

            // Thogn's Dverger do not talk.
            NpcTalk talk = made.GetComponent<NpcTalk>();
            if (talk != null)
            {
                Object.DestroyImmediate(talk);
            }

            // The clones neither flee nor can be aggravated.
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_aggravatable = false;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                // A flee threshold of zero means his health never falls low enough for it.
                ai.m_fleeIfLowHealth = 0f;
            }

            // CreateClonedPrefab does not register what it clones.
            CustomCreature creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning($"Thogn's {name} could not be added as a creature, so one kind fewer answers him. Everything else is unaffected.");
            }
        }

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private bool _hooked;
        /// <summary>
        /// The stage this peer last acted on. Update compares it with the replicated stage so the
        /// hush at stage three runs once per change on every peer.
        /// </summary>
        private int _shown;
        /// <summary>
        /// Set once his kin are cleared, by Fell, SendAway or his death in Update, so clearing
        /// never runs twice for the same Thogn.
        /// </summary>
        private bool _cleared;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            // Any of these may be null; the methods below check before use.
            _view = GetComponent<ZNetView>();

            // Registered once, so a call is not answered twice.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int, Vector3>(CallCall, Called);
            }

            // Starts at stage 1, the floor of Phase, so a Thogn whose ZDO already says 2 or 3 is
            // caught up on his first Update.
            _shown = 1;
            // The first shell no sooner than 12 s after he wakes and the first seekers 4 s after,
            // by local time on the peer that owns him.
            _nextWard = Time.time + 12f;
            _nextSeekers = Time.time + 4f;
            Living.Add(this);
        }

        private void OnDestroy()
        {
            Living.Remove(this);
            Unbubble();
        }

        /// <summary>
        /// Called when Thogn falls, so what he called is sent away with him.
        /// </summary>
        internal void Fell()
        {
            // Only the owner of a valid view clears, and only once; on other peers this does
            // nothing.
            if (_cleared || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _cleared = true;
            Clear(mine: true, tell: true);
        }

        private int Phase()
        {
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            // A missing ZDO, a missing value and anything below 1 all read as stage 1.
            int written = zdo != null ? zdo.GetInt(PhaseKey, 0) : 0;
            return written >= 1 ? written : 1;
        }

        /// <summary>
        /// Whether a player is within reach of a living Thogn in his third stage while silence is on.
        /// </summary>
        internal static bool Silenced(Player player)
        {
            if (player == null || !SilenceOn)
            {
                return false;
            }
            float reach = HushReach;
            foreach (ThognPowers one in Living)
            {
                // Dead ones and any below stage three are skipped; one Thogn in reach is enough to
                // silence the player.
                if (one == null || one._character == null || one._character.IsDead() || one.Phase() < 3)
                {
                    continue;
                }
                if (Vector3.Distance(one.transform.position, player.transform.position) <= reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// What is left of a blow on Thogn while his shell is up. 1 where it is not, where what has
        /// been hit is not him, or where the ward is off.
        /// </summary>
        internal static float WardFactor(Character who)
        {
            if (who == null || !WardOn || !Thogn.Is(who))
            {
                return 1f;
            }
            ThognPowers one = who.GetComponent<ThognPowers>();
            if (one == null || !one.Warded())
            {
                return 1f;
            }
            return WardKeeps;
        }

        private bool Warded()
        {
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (zdo == null || ZNet.instance == null)
            {
                return false;
            }
            // The stored end is in server milliseconds and 0 means never raised. Raised at server
            // time 100 s, it holds 108000, and the shell lasts until that clock passes 108 s on
            // every peer.
            long until = zdo.GetLong(WardKey, 0L);
            return until > 0L && (long)(ZNet.instance.GetTimeSeconds() * 1000.0) < until;
        }

        private void Update()
        {
            // Begin here and Add in the finally bracket every path, early returns included, into
            // the one timing slot shared by all instances.
            long profiled = Timing.Begin();
            try
            {
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }

                if (_character.IsDead())
                {
                    // On death every peer drops its shell, but Clear returns at once when mine is
                    // false, so only the owner's peer destroys his kin.
                    Unbubble();
                    // What he called goes with him.
                    if (!_cleared)
                    {
                        _cleared = true;
                        Clear(mine: _view.IsOwner(), tell: true);
                    }
                    return;
                }

                ZDO zdo = _view.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // The owner moves him on to the stage his health calls for, and tells everyone.
                bool mine = _view.IsOwner();
                // Starts from the replicated stage, so peers that do not own him follow what the
                // owner wrote.
                int wanted = Phase();
                if (mine && StagesOn)
                {
                    int now = Wanted();
                    // The stage only ever goes up, and healing back above a threshold never lowers
                    // it. Health falling from 70 to 20 percent in one frame goes from 1 straight
                    // to 3 and announces only stage three.
                    if (now > wanted)
                    {
                        wanted = now;
                        zdo.Set(PhaseKey, wanted);
                        Announce(wanted);
                    }
                }

                // Runs on every peer when the replicated stage differs from what it last acted on,
                // so the hush is done locally everywhere, once.
                if (wanted != _shown)
                {
                    _shown = wanted;
                    if (wanted >= 3)
                    {
                        ThognLife life = GetComponent<ThognLife>();
                        if (life != null)
                        {
                            life.Hush();
                        }
                    }
                }

                // Each peer shows or hides the shell from the ward time on his ZDO before the
                // owner-only part below.
                Bubble();

                // Raising the shell, the mending and the calling are run by the peer who owns him.
                if (!mine)
                {
                    return;
                }

                // Rearm runs ahead of the stage check, so switching stages off puts his attacks
                // back to the stage-one hit.
                Rearm(wanted);

                if (!StagesOn || wanted < 2)
                {
                    return;
                }

                // The menders near him are counted every two seconds.
                Tally();

                // Stage two answers once and heals; stage three sends the Dverger off once and
                // calls seekers. The shell can rise in either.
                if (wanted == 2)
                {
                    Answer(zdo);
                    Mend();
                }
                else
                {
                    Leave(zdo);
                    Swarm(wanted);
                }

                Raise(zdo);
            }
            finally
            {
                Timing.Add(UpdateTiming, profiled);
            }
        }

        /// <summary>
        /// Where he ought to be, going by the health he has.
        /// </summary>
        private int Wanted()
        {
            // The health percentage is 0..1, so it is scaled to compare with the percent
            // thresholds. With the defaults, 50 percent gives 2 and exactly 30 percent gives 3.
            float percent = _character.GetHealthPercentage() * 100f;
            if (percent <= ThirdAt)
            {
                return 3;
            }
            if (percent <= SecondAt)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// A point 1.1 units above his feet, scaled with his height: at a y scale of 2 it is 2.2
        /// up.
        /// </summary>
        private Vector3 Chest => transform.position + Vector3.up * 1.1f * transform.localScale.y;

        private void Announce(int phase)
        {
            // Everybody includes this peer, so the owner shows its own announcement through Told
            // like every other peer.
            _view.InvokeRPC(ZNetView.Everybody, StageCall, phase);
            Plugin.Log.LogInfo("Thogn steps into stage " + phase + (phase >= 3 ? ", Silence: the Dverger leave him and the mist answers instead." : ", the Towers Answer Him."));
        }

        private void Told(long sender, int phase)
        {
            // Sound and effects are skipped where BossFx.NoScreen holds; the screen lines below
            // are still tried.
            if (!BossFx.NoScreen())
            {
                BossFx.Local(Cry, transform.position, Quaternion.identity, 8f);
                if (phase >= 3)
                {
                    BossFx.Local(HushFx, transform.position, Quaternion.identity, 8f);
                }
            }

            if (MessageHud.instance == null)
            {
                return;
            }
            // Any stage below three gets the stage-two line.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(phase >= 3 ? "thogn_stage_three" : "thogn_stage_two"));
            if (phase >= 3 && SilenceOn)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.Token("thogn_silence_falls"));
            }
        }

        private void Tell(int kind, Vector3 at)
        {
            _view.InvokeRPC(ZNetView.Everybody, CallCall, kind, at);
        }

        /// <summary>
        /// Runs on every peer, sender included. A zero position carries the line told on screen;
        /// any other carries the effect shown there.
        /// </summary>
        private void Called(long sender, int kind, Vector3 at)
        {
            if (at == Vector3.zero)
            {
                // Mend and Leave have no line, so a zero position with either shows nothing.
                string token = kind == KinWard ? "thogn_ward_call" : kind == KinSeekers ? "thogn_seekers_call" : kind == KinAllies ? "thogn_towers_call" : null;
                if (token != null && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(token));
                }
                return;
            }

            if (BossFx.NoScreen())
            {
                return;
            }
            switch (kind)
            {
                case KinAllies:
                    BossFx.Local(ArriveFx, at, Quaternion.identity, 8f);
                    break;
                case KinSeekers:
                    BossFx.Local(SeekerFx, at, Quaternion.identity, 8f);
                    break;
                case KinWard:
                    BossFx.Local(WardFx, at, Quaternion.identity, 8f);
                    BossFx.Local(WardSound, at, Quaternion.identity, 8f);
                    break;
                case KinLeave:
                    BossFx.Local(LeaveFx, at, Quaternion.identity, 8f);
                    break;
                case KinMend:
                    BossFx.Local(MendFx, at, Quaternion.identity, 3f);
                    break;
            }
        }

        // ---------------------------------------------------------------------
        // What he is holding, and what he costs.

        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Three lists kept in step, one index to an attack: the item, its index into Thogn.Shares
        /// and its damage as first taken.
        /// </summary>
        private readonly List<int> _mineKind = new List<int>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();

        /// <summary>
        /// The stage, hit and late setting the attacks were last set for; -1 forces the first pass,
        /// and Rearm rewrites only when one of the three changes.
        /// </summary>
        private int _armedFor = -1;
        private float _armedHit = -1f;
        private bool _armedLate;
        /// <summary>
        /// True once Own has found at least one attack. Until then Own tries again on every owner
        /// Update, so an inventory that starts empty is picked up later.
        /// </summary>
        private bool _took;

        private void Rearm(int phase)
        {
            if (_humanoid == null)
            {
                return;
            }
            Own();
            if (!_took)
            {
                return;
            }

            // Stage one, or stages switched off, gives an exponent of 0, so the hit equals
            // Thogn.Hit.
            int step = StagesOn ? Mathf.Max(0, phase - 1) : 0;
            float hit = Thogn.Hit * Mathf.Pow(Step, step);
            bool late = LateOn;
            if (_armedFor == phase && Mathf.Approximately(_armedHit, hit) && _armedLate == late)
            {
                return;
            }
            _armedFor = phase;
            _armedHit = hit;
            _armedLate = late;

            // The two late attacks are only used under this share of his health.
            float under = late ? ThirdAt / 100f : 0.0001f;
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData item = _mine[i];
                int kind = _mineKind[i];
                HitData.DamageTypes damage = _mineDamage[i];
                float was = damage.GetTotalDamage();
                if (was > 0f)
                {
                    // The factor brings the total to hit times this attack's share: a total of
                    // 200, a hit of 100 and a share of 1.5 give 0.75 and a total of 150. Because
                    // the total is set rather than multiplied, repeated stage changes never
                    // compound. An attack with no damage is left as it is.
                    damage.Modify(hit * Thogn.Shares[kind] / was);
                    item.m_shared.m_damages = damage;
                }
                // Kinds 3 and 4 are the two late attacks the comment above speaks of.
                if (kind == 3 || kind == 4)
                {
                    item.m_shared.m_aiMaxHealthPercentage = under;
                }
            }
            Plugin.Detail("Thogn's " + _mine.Count + " attacks are set for stage " + phase + ": his hardest cast lands " + Mathf.RoundToInt(hit) + (late ? ", and the fire shower and the ice ring come in at " + ThirdAt + " percent health." : ", and the fire shower and the ice ring stay put away."));
        }

        /// <summary>
        /// His attacks, given shared data of their own so changing them changes nothing else.
        /// </summary>
        private void Own()
        {
            if (_took)
            {
                return;
            }
            Inventory inventory = _humanoid.GetInventory();
            List<ItemDrop.ItemData> all = inventory != null ? inventory.GetAllItems() : null;
            if (all == null || all.Count == 0)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in all)
            {
                // Items with no drop prefab cannot be matched by name, and names Thogn.ArmIndex
                // does not know give -1; both are left untouched.
                if (item == null || item.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                int kind = Thogn.ArmIndex(item.m_dropPrefab.name);
                if (kind < 0)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData own = Thogn.Apart(item.m_shared);
                // A null from Thogn.Apart leaves that item on its old shared data and off the
                // lists, so Rearm never changes it.
                if (own == null)
                {
                    continue;
                }
                item.m_shared = own;
                _mine.Add(item);
                _mineKind.Add(kind);
                _mineDamage.Add(own.m_damages);
            }
            _took = _mine.Count > 0;
        }

        // ---------------------------------------------------------------------
        // What he has called and what is left of it.

        private readonly List<Character> _seekers = new List<Character>();

        /// <summary>
        /// With seekers true only seekers are returned, and with false only guards and menders.
        /// Each must be alive, carry the kin flag on its ZDO and stand within CleanReach of him, so
        /// clones made by anything else are never counted or sent away.
        /// </summary>
        private List<Character> Kin(bool seekers)
        {
            List<Character> made = new List<Character>();
            Vector3 at = transform.position;
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || one.IsDead() || one == _character)
                {
                    continue;
                }
                string name = Utils.GetPrefabName(one.gameObject);
                bool seeker = name == SeekerName;
                if (seeker != seekers)
                {
                    continue;
                }
                if (!seeker && name != GuardName && name != MenderName)
                {
                    continue;
                }
                ZNetView view = one.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(KinKey, false))
                {
                    continue;
                }
                // Not his kin if it is far from him.
                if (Vector3.Distance(one.transform.position, at) > CleanReach)
                {
                    continue;
                }
                made.Add(one);
            }
            return made;
        }

        /// <summary>
        /// The last count from Tally, which Mend reads between counts; Leave zeroes it at once.
        /// </summary>
        private int _menders;
        private float _nextKin;

        private void Tally()
        {
            if (Time.time < _nextKin)
            {
                return;
            }
            _nextKin = Time.time + 2f;
            _menders = 0;
            Vector3 at = transform.position;
            foreach (Character one in Kin(false))
            {
                // Kin already lie within 120; this narrows the count to menders within 25.
                if (Utils.GetPrefabName(one.gameObject) == MenderName && Vector3.Distance(one.transform.position, at) <= MendReach)
                {
                    _menders++;
                }
            }
        }

        private void Answer(ZDO zdo)
        {
            // Bit 1 of the value on his ZDO marks the towers as answered, so a new owner after a
            // handover does not answer them again.
            if (!TowersOn || (zdo.GetInt(CalledKey, 0) & 1) != 0)
            {
                return;
            }
            // Marked before anything spawns, so a call where nothing arrives still counts as
            // answered.
            zdo.Set(CalledKey, zdo.GetInt(CalledKey, 0) | 1);

            GameObject guard = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(GuardName) : null;
            GameObject mender = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(MenderName) : null;
            if (guard == null && mender == null)
            {
                if (!_saidNoKin)
                {
                    _saidNoKin = true;
                    Plugin.Log.LogWarning("Thogn called the towers but none of his Dverger are in this world's prefab list, so nobody came. Everything else is unaffected.");
                }
                return;
            }

            int count = Allies;
            if (BossScaling.Counts(_character))
            {
                // Three allies with a summons factor of 2 become 6; the result is kept in 1..12.
                count = Mathf.Clamp(Mathf.RoundToInt(count * BossScaling.Summons(_character, transform.position)), 1, 12);
            }
            // The arrivals face his target, or face him where he has none.
            Character fired = _ai != null ? _ai.GetTargetCreature() : null;
            int arrived = 0;
            for (int i = 0; i < count; i++)
            {
                // Every third one, starting with the first, is a mender when that prefab exists: 3
                // gives one mender and two guards, 8 gives menders at 0, 3 and 6. With one prefab
                // missing, all are the other kind.
                GameObject with = (i % 3 == 0 && mender != null) ? mender : (guard != null ? guard : mender);
                Vector3 spot = Around(i, count, 4f, 7f);
                Quaternion facing = Quaternion.LookRotation(GravejarlAltar.Flat((fired != null ? fired.transform.position : transform.position) - spot));
                if (Spawn(with, spot, facing, KinAllies) != null)
                {
                    arrived++;
                }
            }
            // The screen line goes out only if at least one arrived.
            if (arrived > 0)
            {
                Tell(KinAllies, Vector3.zero);
                Plugin.Detail("Thogn is answered by " + arrived + " Dverger out of the towers.");
            }
        }

        /// <summary>
        /// Where one of a batch goes: spread on a ring around him, on the ground where it is near
        /// his own height.
        /// </summary>
        private Vector3 Around(int i, int many, float near, float far)
        {
            // Even spacing plus up to 0.3 radians of jitter: three arrivals sit near 0, 120 and
            // 240 degrees, each a random distance between near and far.
            float angle = i * (Mathf.PI * 2f / Mathf.Max(1, many)) + UnityEngine.Random.Range(-0.3f, 0.3f);
            Vector3 wanted = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(near, far);
            float height;
            // Ground more than 6 units above or below him is not used; the spot goes just above
            // his own height instead.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(wanted, out height, 1000) && Mathf.Abs(height - transform.position.y) < 6f)
            {
                wanted.y = height;
            }
            else
            {
                wanted.y = transform.position.y + 0.3f;
            }
            return wanted;
        }

        /// <summary>
        /// One arrival, shown to everyone and marked as his kin.
        /// </summary>
        private Character Spawn(GameObject prefab, Vector3 spot, Quaternion facing, int kind)
        {
            if (prefab == null)
            {
                return null;
            }
            // The effect is told before the instance is made, so it shows even if nothing comes of
            // it.
            Tell(kind, spot);
            GameObject made = Object.Instantiate(prefab, spot, facing);
            if (made == null)
            {
                return null;
            }
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The flag Kin and Clear look for; an arrival whose view is not valid here goes
                // unmarked and is never sent away.
                view.GetZDO().Set(KinKey, true);
            }
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
            }
            return made.GetComponent<Character>();
        }

        private float _nextMend;

        private void Mend()
        {
            if (!TowersOn || Time.time < _nextMend)
            {
                return;
            }
            _nextMend = Time.time + MendEvery;
            float share = MendShare;
            // One mender in reach heals as much as several do. None, a zero share or full health
            // skips both the heal and its effect.
            if (_menders <= 0 || share <= 0f || _character.GetHealth() >= _character.GetMaxHealth())
            {
                return;
            }
            // With 5000 max health, a share of 0.003 and one second, this heals 15.
            _character.Heal(_character.GetMaxHealth() * share * MendEvery, true);
            Tell(KinMend, Chest);
        }

        private void Leave(ZDO zdo)
        {
            // Bit 2 of the same value marks the Dverger as sent away, once, even after a handover.
            if ((zdo.GetInt(CalledKey, 0) & 2) != 0)
            {
                return;
            }
            zdo.Set(CalledKey, zdo.GetInt(CalledKey, 0) | 2);
            int gone = Dismiss(Kin(false));
            // Zeroed now rather than at the next Tally, so Mend cannot use a stale count.
            _menders = 0;
            if (gone > 0)
            {
                Plugin.Detail("Thogn's " + gone + " Dverger leave him at the third stage.");
            }
        }

        /// <summary>
        /// Ownership of each is claimed before it is destroyed. Returns how many were sent away.
        /// </summary>
        private int Dismiss(List<Character> who)
        {
            int gone = 0;
            if (ZNetScene.instance == null)
            {
                return gone;
            }
            foreach (Character one in who)
            {
                ZNetView view = one != null ? one.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                if (!view.IsOwner())
                {
                    // Ownership is taken first, so the destroy below is made by the owner of its
                    // ZDO.
                    view.ClaimOwnership();
                }
                if (_view != null && _view.IsValid())
                {
                    Tell(KinLeave, one.transform.position);
                }
                ZNetScene.instance.Destroy(one.gameObject);
                gone++;
            }
            return gone;
        }

        private float _nextSeekers;
        private int _seekerStage;
        private int _seekersCalled;

        private void Swarm(int phase)
        {
            if (!SeekersOn || Time.time < _nextSeekers)
            {
                return;
            }
            Character threat = _ai != null ? _ai.GetTargetCreature() : null;
            // With no target, the timer is not restarted, so a wave comes as soon as he has one.
            if (threat == null)
            {
                return;
            }
            _nextSeekers = Time.time + SeekerEvery;
            // The counts reset when the stage changes, which happens only on entering stage three,
            // because stages only go up.
            if (phase != _seekerStage)
            {
                _seekerStage = phase;
                _seekersCalled = 0;
            }
            // The dead and the destroyed drop out, so the count of living seekers is current.
            _seekers.RemoveAll((one) => one == null || one.IsDead());

            int cap = SeekerCap;
            int wave = SeekerWave;
            if (BossScaling.Counts(_character))
            {
                float count = BossScaling.Summons(_character, transform.position);
                wave = Mathf.Max(1, Mathf.RoundToInt(wave * count));
                // Scaling never lowers the cap: a factor of 2 gives a wave of 6 and a cap of 12,
                // while 0.5 gives a wave of 2 and leaves the cap at 6.
                cap = Mathf.Max(cap, Mathf.RoundToInt(cap * count));
            }
            // Both the living and the total called this stage stay under the cap. With a cap of 6
            // and waves of 3, two waves call six, and none more come in that stage even after all
            // six die.
            int left = Mathf.Min(cap - _seekers.Count, cap - _seekersCalled);
            if (left <= 0)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(SeekerName) : null;
            if (prefab == null)
            {
                if (!_saidNoSeeker)
                {
                    _saidNoSeeker = true;
                    Plugin.Log.LogWarning("Thogn's silence was answered but his seekers are not in this world's prefab list, so nothing came. Everything else is unaffected.");
                }
                return;
            }
            // A wave of 3 with only 1 left under the cap calls 1.
            int many = Mathf.Min(wave, left);
            int arrived = 0;
            for (int i = 0; i < many; i++)
            {
                Vector3 spot = Around(i, many, 8f, 13f);
                Character called = Spawn(prefab, spot, Quaternion.LookRotation(GravejarlAltar.Flat(threat.transform.position - spot)), KinSeekers);
                if (called == null)
                {
                    continue;
                }
                _seekers.Add(called);
                _seekersCalled++;
                arrived++;
            }
            if (arrived > 0)
            {
                Tell(KinSeekers, Vector3.zero);
                Plugin.Detail("Thogn's silence is answered by " + arrived + " seekers, " + _seekersCalled + " of " + cap + " this stage.");
            }
        }

        private float _nextWard;

        private void Raise(ZDO zdo)
        {
            if (!WardOn || Time.time < _nextWard || ZNet.instance == null)
            {
                return;
            }
            // Not while he has no target.
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }
            // The timer restarts only when a shell goes up; with a 45 s rest and an 8 s shell, 37
            // s pass unshielded between them.
            _nextWard = Time.time + WardWait;
            // The end time goes on his ZDO, so Warded, WardFactor and Bubble give the same answer
            // on every peer.
            zdo.Set(WardKey, (long)((ZNet.instance.GetTimeSeconds() + WardTime) * 1000.0));
            // The first call shows the effect at his chest; the second, at a zero position,
            // carries the screen line.
            Tell(KinWard, Chest);
            Tell(KinWard, Vector3.zero);
            Plugin.Detail("Thogn raises his ward for " + Mathf.RoundToInt(WardTime) + " s, keeping " + Mathf.RoundToInt(WardKeeps * 100f) + " percent of each blow.");
        }

        // ---------------------------------------------------------------------
        // What is seen of the shell, on every peer.

        private GameObject _bubble;

        private void Bubble()
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            if (!WardOn || !Warded())
            {
                Unbubble();
                return;
            }
            // Only one shell is shown at a time; it stays until Warded turns false.
            if (_bubble != null)
            {
                return;
            }
            // Its size follows his x scale at 1.4 times.
            GameObject local = BossFx.Local(WardBody, Chest, transform.rotation, 0f, 1.4f * transform.localScale.x);
            if (local == null)
            {
                // When the effect cannot be made, a plain point light stands in, so the shell is
                // still seen.
                local = new GameObject("MP_ThognWardLight");
                local.transform.position = Chest;
                Light light = FxCalm.Calm(local.AddComponent<Light>());
                light.type = LightType.Point;
                light.color = new Color(0.55f, 0.85f, 1f, 1f);
                light.range = 9f;
                light.intensity = 3f;
                light.shadows = LightShadows.None;
            }
            // Parented to him so it follows him.
            local.AddComponent<ThognWard>();
            // World position is kept while parenting, and Unbubble or his own destruction removes
            // it.
            local.transform.SetParent(transform, true);
            _bubble = local;
        }

        private void Unbubble()
        {
            if (_bubble != null)
            {
                Destroy(_bubble);
                _bubble = null;
            }
        }

        /// <summary>Sends away what he called, without telling anyone.</summary>
        internal void SendAway()
        {
            // Marked as cleared, so his later death does not clear a second time.
            _cleared = true;
            Clear(mine: true, tell: false);
        }

        /// <summary>
        /// When Thogn goes, what answered him goes with him.
        ///
        /// The list is a fresh one of what is found now, so nothing is taken out of a list while it
        /// is being walked.
        /// </summary>
        private void Clear(bool mine, bool tell)
        {
            try
            {
                // Only the owner's call does anything; other peers return here and destroy
                // nothing.
                if (!mine || ZNetScene.instance == null)
                {
                    return;
                }
                List<Character> called = Kin(false);
                called.AddRange(Kin(true));
                // Effects are skipped when telling is off, as from SendAway, or when his own view
                // is gone.
                bool speak = tell && _view != null && _view.IsValid();
                int sent = 0;
                foreach (Character one in called)
                {
                    ZNetView view = one != null ? one.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }
                    if (!view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    if (speak)
                    {
                        Tell(KinLeave, one.transform.position);
                    }
                    ZNetScene.instance.Destroy(one.gameObject);
                    sent++;
                }
                // Emptied even when nothing was found, so the cap count starts afresh.
                _seekers.Clear();
                if (sent > 0)
                {
                    Plugin.Detail("Thogn is gone, and the " + sent + " who answered him went with him.");
                }
            }
            catch (System.Exception thrown)
            {
                // Any failure part way is logged here instead of escaping into Update or the
                // caller; whatever was destroyed before it stays destroyed.
                Plugin.Detail("Those who answered Thogn could not all be sent away: " + thrown.Message);
            }
        }
    }
}
