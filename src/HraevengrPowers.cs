/*
 * Runs a boss's special attacks as a Unity component, with one owning client that decides and a
 * broadcast that every client shows. Each frame, Update reads the stage and the rage flag from the
 * network object's shared data and lets the owner raise them from health. It then passes any
 * change to HraevengrLife and refreshes the local player's chill. After that, on the owner only,
 * it runs the timed attacks. Each attack is queued as a Pending with a landing time and announced
 * through Say so clients draw a warning circle; Strike damages players when the time comes.
 * Warning circles live in one static Marks list that Pulse fades and the landing calls remove.
 * RegisterHost and RegisterCold are expected to run first; without them Raise finds no summon
 * prefabs and the chill hashes stay zero.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Hraevengr's powers: three stages set by his health, blows that grow with
    /// each stage, a frost nova, rimefall on every player in reach, his summoned
    /// oathsworn, a chilling aura, a last rage, and a hall that falls on all but
    /// the lit places to stand in.
    ///
    /// The owner decides the stage and the rage from his health and shares both;
    /// every client shows the warnings and feels the aura.
    /// </summary>
    internal sealed class HraevengrPowers : MonoBehaviour
    {
        /// <summary>
        /// Shared-data key holding the stage, 1 to 3, so every client shows the stage the owner
        /// decided.
        /// </summary>
        internal const string PhaseKey = "MP_HraevengrPhase";
        /// <summary>
        /// Shared-data flag set on each summoned creature, so Dismiss and Standing can find them
        /// later, owner or not.
        /// </summary>
        internal const string HostKey = "MP_HraevengrHost";
        /// <summary>
        /// Name of the routed call that Say sends to everybody; Heard reads its package.
        /// </summary>
        internal const string CallRpc = "CysaRa_HraevengrCall";

        /// <summary>
        /// Prefab names that Breed registers for the two kinds of summons.
        /// </summary>
        internal const string OathName = "MP_Hraevengr_Oathbound";
        internal const string RookName = "MP_Hraevengr_Rook";
        /// <summary>
        /// Names of the two chill effects; their stable hashes are kept in _coldHash and _deepHash.
        /// </summary>
        internal const string ColdName = "MP_HraevengrCold";
        internal const string DeepColdName = "MP_HraevengrDeepCold";

        /// <summary>
        /// Message kinds, written first in each Say package and switched on in Heard. The rime,
        /// nova and hall warnings each have a matching landing kind that clears their circles.
        /// </summary>
        internal const int CallRise = 1;
        internal const int CallStageTwo = 2;
        internal const int CallStageThree = 3;
        internal const int CallRime = 4;
        internal const int CallRimeLand = 5;
        internal const int CallNova = 6;
        internal const int CallNovaLand = 7;
        internal const int CallHall = 8;
        internal const int CallHallSafe = 9;
        internal const int CallHallLand = 10;
        internal const int CallOath = 11;
        internal const int CallOathCome = 12;
        internal const int CallSpent = 13;
        internal const int CallRage = 14;

        /// <summary>
        /// Shared-data flag for the rage; nothing in this class ever sets it back to false.
        /// </summary>
        internal const string RageKey = "MP_HraevengrRage";
        /// <summary>
        /// SpentFor is the seconds he stands still after the hall lands. RageAt is a health
        /// percent, and Spread and Fold also use it as a reach of twice its value, 30 m. RageHit
        /// multiplies blows in rage and is also the per-stage base of the nova's shortening
        /// interval. RageRun scales walk and run speed, RagePace divides the nova and rime
        /// intervals, and RageRest scales the wait between halls.
        /// </summary>
        internal const float SpentFor = 6f;
        internal const float SpentTaken = 1.5f;
        internal const int RageAt = 15;
        internal const float RageHit = 1.15f;
        internal const float RageRun = 1.3f;
        internal const float RagePace = 1.5f;
        internal const float RageRest = 0.6f;

        /// <summary>
        /// Circle groups, so a landing or a new hall removes only the circles of its own attack.
        /// </summary>
        private const int GroupRime = 1;
        private const int GroupNova = 2;
        private const int GroupHall = 3;

        /// <summary>
        /// Game prefabs that Breed clones into the two summon kinds.
        /// </summary>
        private const string OathSource = "Wraith";
        private const string RookSource = "Bat";

        /// <summary>
        /// Sound and effect names. Entries joined by '|' are handed to BossLooks as they stand.
        /// </summary>
        private const string Caw = "sfx_raven_kaw";
        private const string Flap = "sfx_valkyrie_flapwing|sfx_fallenvalkyrie_wingflap|sfx_raven_flap";
        private const string Wail = "sfx_wraith_alerted";
        private const string FrostBurst = "fx_fenring_icenova";
        private const string FrostCloud = "vfx_BombBlob_explode_frost";
        private const string Shard = "fx_iceshard_hit";
        private const string Spark = "vfx_frostarrow_hit";
        private const string Crack = "fx_Fader_Fissure_Prespawn";
        private const string Rubble = "vfx_RockDestroyed_large";
        private const string Ghost = "vfx_ghost_spawn|fx_summon_spirit_spawn|vfx_spawn";

        /// <summary>
        /// Animator triggers sent through ZSyncAnimation so every client plays them.
        /// </summary>
        private const string RoarTrigger = "taunt";
        private const string CastTrigger = "attack_fireaoe";
        private const string RaiseTrigger = "attack_bolt";

        /// <summary>
        /// Seconds and metres. Every radius except HearReach is multiplied by Size where it is
        /// used. HearReach is how far away a client still reacts to a call, and it is also the
        /// nova's push force. RimeRadius doubles as the 3.5 s delay before the first hall of stage
        /// three. OathEvery doubles as the default hall wait, the camera-shake range and the top
        /// clamp of hall circles. CleanReach is how far the death sweep looks for summons.
        /// </summary>
        private const float HearReach = 120f;
        private const float RimeWarn = 2.35f;
        private const float RimeRadius = 3.5f;
        private const float RimeEvery = 15f;
        private const float RimeReach = 35f;
        private const int RimeMost = 6;
        private const float NovaWarn = 2f;
        private const float HallCast = 2f;
        private const float NovaEvery = 12f;
        private const float HallWarn = 4.5f;
        private const float HallRadius = 22f;
        private const float SafeRadius = 3.2f;
        private const int SafeCount = 3;
        private const float OathEvery = 40f;
        private const float ColdEvery = 1f;
        private const float CleanReach = 150f;

        /// <summary>
        /// Configuration entries; they stay null until bound, and the properties below fall back to
        /// fixed defaults in that case.
        /// </summary>
        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;
        internal static Synced<bool> Aura;
        internal static Synced<float> AuraReach;
        internal static Synced<bool> Nova;
        internal static Synced<bool> Rimefall;
        internal static Synced<bool> Oathsworn;
        internal static Synced<int> OathSize;
        internal static Synced<int> OathLimit;
        internal static Synced<bool> Hallfall;
        internal static Synced<float> HallRest;
        /// <summary>
        /// The chill effects, registered once per process and shared by every instance. A hash of 0
        /// means that effect failed to register.
        /// </summary>
        private static SE_Stats _cold;
        private static SE_Stats _deepCold;
        private static int _coldHash;
        private static int _deepHash;
        /// <summary>
        /// Warning circles shown on this client, shared by every instance, so one boss's cleanup
        /// can remove another's circles of the same group.
        /// </summary>
        private static readonly List<Mark> Marks = new List<Mark>();
        /// <summary>
        /// Keeps the missing-prefab warning to one log line per process.
        /// </summary>
        private static bool _saidNoHost;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        private HraevengrLife _life;

        /// <summary>
        /// _shown is the stage last applied locally. _took records that his weapons were given
        /// their own data. _cleared makes death cleanup run once. _wasOwner is the ownership seen
        /// last frame, which OnDestroy uses because the view may be gone by then.
        /// </summary>
        private int _shown;
        private bool _took;
        private bool _cleared;
        private bool _wasOwner;

        /// <summary>
        /// Times on the Time.time clock before which each attack may not start again.
        /// </summary>
        private float _nextTune;
        private float _nextNova;
        private float _nextRime;
        private float _nextOath;
        private float _nextHall;
        private float _nextCold;
        private float _spentUntil;
        private bool _rage;
        private bool _rageShown;
        /// <summary>
        /// Key of the last damage tuning; int.MinValue matches no real key, so Tune recomputes on
        /// its next pass.
        /// </summary>
        private int _tuned = int.MinValue;
        /// <summary>
        /// Queued attacks that will land. Rimes can be several at once, but there is at most one
        /// nova and one hall.
        /// </summary>
        private readonly List<Pending> _rimes = new List<Pending>();
        private Pending _nova;
        private Pending _hall;
        private bool _hallCast;
        /// <summary>
        /// Lit spots of the current hall where players are spared; other code reads them through
        /// Safe.
        /// </summary>
        private readonly List<Vector3> _safe = new List<Vector3>();
        /// <summary>
        /// Movement speeds saved by Freeze; -1 means he is not frozen.
        /// </summary>
        private float _walk = -1f;
        private float _run = -1f;
        /// <summary>
        /// Items whose shared data Own replaced, and which Tune writes damage into.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Summons raised by this instance; dead or destroyed ones are pruned before each count.
        /// </summary>
        private readonly List<Character> _host = new List<Character>();
        /// <summary>
        /// Running counts of landed attacks, raised summons, players struck and times spent,
        /// readable from outside.
        /// </summary>
        internal int Novas;
        internal int Rimes;
        internal int Halls;
        internal int Raised;
        internal int Struck;
        internal int Spents;

        /// <summary>
        /// Master switches. The rime, the oathsworn and the hall also need the stages to be on, so
        /// turning stages off turns off all three.
        /// </summary>
        private static bool StagesOn
        {
            get { return Hraevengr.On && Stages != null && Stages.Value; }
        }

        private static bool AuraOn
        {
            get { return Hraevengr.On && Aura != null && Aura.Value; }
        }

        private static bool NovaOn
        {
            get { return Hraevengr.On && Nova != null && Nova.Value; }
        }

        private static bool RimeOn
        {
            get { return StagesOn && Rimefall != null && Rimefall.Value; }
        }

        private static bool OathOn
        {
            get { return StagesOn && Oathsworn != null && Oathsworn.Value; }
        }

        private static bool HallOn
        {
            get { return StagesOn && Hallfall != null && Hallfall.Value; }
        }

        internal static int SecondAt
        {
            // Clamped to 5–95 and 65 when unbound.
            get { return SecondPhase == null ? 65 : Mathf.Clamp(SecondPhase.Value, 5, 95); }
        }

        internal static int ThirdAt
        {
            // Never above SecondAt. For example, settings of 70 and 80 give 70 for both, so health
            // at or below 70 percent jumps straight to stage three.
            get { return Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95)); }
        }

        private static float Step
        {
            // Per-stage damage multiplier, clamped to 1–3 and 1.2 when unbound.
            get { return DamageStep == null ? 1.2f : Mathf.Clamp(DamageStep.Value, 1f, 3f); }
        }

        private static float Reach
        {
            // Aura reach, clamped to 3–60 m, and 12 when unbound.
            get { return AuraReach == null ? NovaEvery : Mathf.Clamp(AuraReach.Value, 3f, 60f); }
        }

        private static int OathWave
        {
            // Summons per call, clamped to 1–10 and 2 when unbound. OathCap below is the number
            // allowed alive, 1–20 and 5 when unbound.
            get { return OathSize == null ? 2 : Mathf.Clamp(OathSize.Value, 1, HraevengrPowers.CallHallLand); }
        }

        private static int OathCap
        {
            get { return OathLimit == null ? 5 : Mathf.Clamp(OathLimit.Value, 1, 20); }
        }

        private static float HallWait
        {
            // Seconds between halls, clamped to 15–300 and 40 when unbound.
            get { return HallRest == null ? HraevengrPowers.OathEvery : Mathf.Clamp(HallRest.Value, HraevengrPowers.RimeEvery, 300f); }
        }

        /// <summary>Set once his health falls to RageAt percent in the last stage, and kept from then on.</summary>
        internal bool Raging
        {
            get { return _rage; }
        }

        internal bool IsSpent
        {
            // True while the spent window started by Spend is running; _spentUntil is 0 when he is
            // not spent.
            get { return _spentUntil > Time.time; }
        }

        internal int Phase
        {
            // The locally applied stage, not a fresh read of the shared data.
            get { return _shown; }
        }

        internal bool Winding
        {
            // True from StartHall until the hall lands in Halling.
            get { return _hall != null; }
        }

        internal static void RegisterHost()
        {
            // Both kinds are registered on their own, so one failing leaves the other usable.
            Breed(OathName, OathSource, "hraevengr_oath_name");
            Breed(RookName, RookSource, "hraevengr_rook_name");
        }

        private static void Breed(string name, string source, string token)
        {
            // A second call finds the prefab already made and does nothing.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }

            // Clones a game creature and strips it into a summon: it cannot be tamed or breed and
            // drops nothing.
            GameObject breed = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (breed == null)
            {
                Plugin.Log.LogWarning("Could not clone " + source + " for Hraevengr's " + name + ", so his oathsworn are one kind short. Everything else is unaffected.");
                return;
            }

            Tameable tame = breed.GetComponent<Tameable>();
            if (tame != null)
            {
                // DestroyImmediate removes the component from the clone at once, before any copy
                // of it is spawned.
                UnityEngine.Object.DestroyImmediate(tame);
            }

            Procreation whelp = breed.GetComponent<Procreation>();
            if (whelp != null)
            {
                UnityEngine.Object.DestroyImmediate(whelp);
            }

            CharacterDrop loot = breed.GetComponent<CharacterDrop>();
            if (loot != null)
            {
                loot.m_drops = new List<CharacterDrop.Drop>();
            }

            Character character = breed.GetComponent<Character>();
            if (character != null)
            {
                // Renamed from a localisation token, put in the Boss faction and left with an
                // empty group.
                character.m_name = Loc.Token(token);
                character.m_faction = Character.Faction.Boss;
                character.m_group = "";
            }

            MonsterAI ai = breed.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // The AI is kept awake, eats nothing, and never flees when hurt or low on health.
                ai.m_sleeping = false;
                ai.m_consumeItems = new List<ItemDrop>();
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfLowHealth = 0f;
            }

            CustomCreature creature = new CustomCreature(breed, false, new CreatureConfig
            {
                Faction = Character.Faction.Boss
            });
            // A failure here only logs; Raise later copes with either kind being absent.
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Hraevengr's " + name + " could not be added as a creature, so his oathsworn are one kind short. Everything else is unaffected.");
            }
        }

        /// <summary>The aura's chill, and the deeper one of the third stage.</summary>
        internal static void RegisterCold()
        {
            // Only a successful light chill stops later calls, so a failed registration is tried
            // again next time.
            if (_cold != null)
            {
                return;
            }

            _cold = Chill(ColdName, "hraevengr_cold_name", "hraevengr_cold_tooltip", "hraevengr_cold_start", 0f);
            _deepCold = Chill(DeepColdName, "hraevengr_deep_name", "hraevengr_deep_tooltip", "hraevengr_deep_start", -1f);
            // A hash is stored only for an effect that registered; 0 marks a missing one for
            // Chilling and Chilled.
            _coldHash = _cold != null ? ColdName.GetStableHashCode() : 0;
            _deepHash = _deepCold != null ? DeepColdName.GetStableHashCode() : 0;
        }

        private static SE_Stats Chill(string name, string title, string tip, string start, float tick)
        {
            // A negative tick makes the deep chill: it has health regen 0.25 instead of 0.5, speed
            // −10 percent instead of −5, and loses health every 2 s. Both chills keep 0.6 stamina
            // regen and a 4 s lifetime, which Chilling's refresh about once a second keeps up.
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = name;
            effect.m_name = Loc.Token(title);
            effect.m_tooltip = Loc.Token(tip);
            effect.m_startMessage = Loc.Token(start);
            effect.m_startMessageType = MessageHud.MessageType.TopLeft;
            effect.m_ttl = 4f;
            effect.m_staminaRegenMultiplier = 0.6f;
            effect.m_healthRegenMultiplier = tick < 0f ? 0.25f : 0.5f;
            effect.m_speedModifier = tick < 0f ? -0.10f : -0.05f;
            if (tick < 0f)
            {
                // The deeper one costs health itself while it lasts.
                effect.m_tickInterval = 2f;
                effect.m_healthPerTick = tick;
                effect.m_hitType = HitData.HitType.Freezing;
            }

            // Returns null on failure, and RegisterCold then leaves that hash at 0.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            {
                Plugin.Log.LogWarning("Hraevengr's " + name + " could not be added to the game, so his aura chills nobody. Everything else is unaffected.");
                return null;
            }
            return effect;
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();
            _life = GetComponent<HraevengrLife>();
            // Starts at stage 1 until the shared data is read. The first attacks wait at least 2 s
            // for oathsworn, 4 s for rime and hall and 6 s for the nova, on top of their own stage
            // rules.
            _shown = 1;
            _nextNova = Time.time + 6f;
            _nextRime = Time.time + 4f;
            _nextOath = Time.time + 2f;
            _nextHall = Time.time + 4f;
        }

        private void OnDestroy()
        {
            // Uses the last seen ownership, so only an owner claims and destroys summons it does
            // not hold. The hall and nova circles go too, but those are shared across instances,
            // so another boss's circles of these groups are removed as well.
            Clear(_wasOwner);
            Unfreeze();
            Wipe(GroupHall);
            Wipe(GroupNova);
        }

        private void Update()
        {
            long timing = Timing.Begin();
            try
            {
                // Nothing runs, not even circle fading, until the network view is valid.
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }
                // The circles are drawn on every client and fade here, owner or not.
                Pulse();

                // On death, summons are dismissed and speeds restored once; afterwards each frame
                // just returns.
                if (_character.IsDead())
                {
                    if (!_cleared)
                    {
                        _cleared = true;
                        Clear(_view.IsOwner());
                        Unfreeze();
                    }
                    return;
                }

                ZDO zdo = _view.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // Ownership can move between frames, so it is read fresh each time.
                bool owned = _view.IsOwner();
                _wasOwner = owned;

                // A missing or invalid stored stage counts as stage 1.
                int phase = zdo.GetInt(PhaseKey, 1);
                if (phase < 1)
                {
                    phase = 1;
                }

                // Only the owner advances the stage, and only upward; healing never brings back an
                // earlier stage. A jump from 1 to 3 announces stage three alone.
                if (owned && StagesOn)
                {
                    int wanted = Wanted();
                    if (wanted > phase)
                    {
                        phase = wanted;
                        zdo.Set(PhaseKey, phase);
                        Announce(phase);
                    }
                }

                // Every client applies the stage to HraevengrLife when it sees a change, owner or
                // not.
                if (phase != _shown)
                {
                    _shown = phase;
                    if (_life != null)
                    {
                        _life.Stage(phase);
                        _life.Spread(3f);
                    }
                }

                bool rage = zdo.GetBool(RageKey, false);
                // The owner turns rage on once the stage is at least 3 and health is at or below
                // 15 percent, then stores it so the other clients follow.
                if (owned && StagesOn && !rage && phase >= 3 && _character.GetHealthPercentage() * 100f <= RageAt)
                {
                    rage = true;
                    zdo.Set(RageKey, true);
                    Enrage();
                }
                _rage = rage;
                // Each client speeds up its own copy once, the first frame it sees rage.
                if (rage && !_rageShown)
                {
                    _rageShown = true;
                    Quicken();
                    if (_life != null)
                    {
                        _life.Rage();
                    }
                }

                // Runs on every client, because the aura chills whoever is the local player.
                Chilling(phase);

                // Everything below changes the boss or deals damage, so only the owner runs it.
                if (!owned)
                {
                    return;
                }

                // Resting goes first so an ended spent window no longer counts as Busy for the
                // attacks below. Pending attacks land in the same pass, in this order.
                Resting();
                Tune(phase);
                Novaing(phase);
                Riming(phase);
                Calling(phase);
                Halling(phase);
            }
            finally
            {
                Timing.Add(UpdateTiming, timing);
            }
        }

        /// <summary>
        /// Registered once per type, so every instance adds its time to the same counter.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("HraevengrPowers.Update, every one of them");

        internal static int MarksShown
        {
            get { return Marks.Count; }
        }

        internal static void Forget()
        {
            // Drops every circle record at once, without handing their looks back through
            // BossLooks.PutMark.
            Marks.Clear();
        }

        /// <summary>
        /// Example with defaults: 50 percent health is above 30 but at or below 65, so stage 2.
        /// </summary>
        private int Wanted()
        {
            float percent = _character.GetHealthPercentage() * 100f;
            if (percent <= ThirdAt)
            {
                return 3;
            }
            return percent <= SecondAt ? 2 : 1;
        }

        private float Factor(int phase)
        {
            // Step raised to stage minus one, times RageHit in rage. With the default 1.2, stage 3
            // in rage gives 1.44 × 1.15 ≈ 1.66. With stages off it is 1.
            return StagesOn ? Mathf.Pow(Step, phase - 1) * (_rage ? RageHit : 1f) : 1f;
        }

        private float Pace
        {
            // Divides the nova and rime intervals, so in rage they come about 1.5 times as often.
            get { return _rage ? RagePace : 1f; }
        }

        /// <summary>Run and walk together, so the rage is felt and not sensed.</summary>
        private void Quicken()
        {
            // While frozen, his live speeds are 0, so the saved speeds are scaled instead and
            // Unfreeze restores the quickened values.
            if (_walk >= 0f)
            {
                _walk *= RageRun;
                _run *= RageRun;
                return;
            }
            _character.m_walkSpeed *= RageRun;
            _character.m_runSpeed *= RageRun;
        }

        private void Enrage()
        {
            _rage = true;
            // Pulls each next attack forward but never pushes one later. The hall waits only 0.6
            // of its usual rest.
            _nextNova = Mathf.Min(_nextNova, Time.time + 3f);
            _nextRime = Mathf.Min(_nextRime, Time.time + 4f);
            _nextHall = Mathf.Min(_nextHall, Time.time + HallWait * RageRest);
            // Forces Tune to rewrite his weapon damage with the rage multiplier on its next pass.
            _tuned = int.MinValue;
            if (_anim != null)
            {
                _anim.SetTrigger(RoarTrigger);
            }
            Say(CallRage, transform.position, 0f);
            Plugin.Log.LogInfo("Hraevengr is enraged at " + RageAt + " percent health: blows " + (int)Math.Round((RageHit - 1f) * 100f) + " percent harder, " + (int)Math.Round((RageRun - 1f) * 100f) + " percent faster on his feet, frost half again as often.");
        }

        private void Resting()
        {
            // Returns when he is not spent (0) or the window has not ended yet.
            if (_spentUntil <= 0f || Time.time < _spentUntil)
            {
                return;
            }
            _spentUntil = 0f;
            Unfreeze();
        }

        private void Spend()
        {
            // Stands him still for 6 s and staggers him backward; the Spent call lets clients show
            // the slump for the same time.
            _spentUntil = Time.time + SpentFor;
            Spents++;
            Freeze();
            _character.Stagger(-transform.forward);
            Say(CallSpent, transform.position, SpentFor);
            Plugin.Detail("Hraevengr is spent for " + SpentFor + " s after the hall fell and takes half again as much from every blow.");
        }

        /// <summary>
        /// True for the boss while he is spent or winding up a hall, which is when he holds still.
        /// </summary>
        internal static bool Still(Character who)
        {
            if (who == null || !Hraevengr.Is(who))
            {
                return false;
            }
            HraevengrPowers powers = who.GetComponent<HraevengrPowers>();
            return powers != null && (powers.IsSpent || powers.Winding);
        }

        /// <summary>
        /// Unlike Still, this ignores the hall wind-up.
        /// </summary>
        internal static bool Spent(Character who)
        {
            if (who == null || !Hraevengr.Is(who))
            {
                return false;
            }
            HraevengrPowers powers = who.GetComponent<HraevengrPowers>();
            return powers != null && powers.IsSpent;
        }

        private float Size
        {
            // Scale relative to 1.5, never below 1; a scale of 2.25 gives 1.5 and makes every
            // radius half again as large.
            get { return Mathf.Max(1f, transform.localScale.x / 1.5f); }
        }

        internal static void Say(int kind, Vector3 at, float size)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(at);
            pkg.Write(size);

            // With no routed RPC system, the package is rewound and handled on this machine as if
            // it had arrived.
            if (ZRoutedRpc.instance == null)
            {
                pkg.SetPos(0);
                Heard(0L, pkg);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CallRpc, pkg);
            }
        }

        internal static void Heard(long sender, ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }

            int kind;
            Vector3 at;
            float size;
            // A short or malformed package is dropped instead of throwing.
            try
            {
                kind = pkg.ReadInt();
                at = pkg.ReadVector3();
                size = pkg.ReadSingle();
            }
            catch (Exception)
            {
                return;
            }

            if (BossFx.NoScreen())
            {
                return;
            }

            // Calls are heard only by a local player within 120 m of the point while the boss
            // feature is on.
            Player me = Player.m_localPlayer;
            if (me == null || !Hraevengr.On || Vector3.Distance(me.transform.position, at) > HearReach)
            {
                return;
            }

            switch (kind)
            {
                case CallRise:
                    Show(Caw, at);
                    Show(Flap, at);
                    Show(FrostBurst, at);
                    Show(Ghost, at);
                    break;
                case CallStageTwo:
                    Show(Wail, at);
                    Show(Caw, at);
                    Show(FrostBurst, at);
                    Spread(at, 3f);
                    Tell(MessageHud.MessageType.Center, "hraevengr_stage_two");
                    break;
                case CallStageThree:
                    Show(Wail, at);
                    Show(Flap, at);
                    Show(FrostBurst, at);
                    Show(FrostCloud, at);
                    Spread(at, 4f);
                    Tell(MessageHud.MessageType.Center, "hraevengr_stage_three");
                    Shake(at, 1.2f);
                    break;
                case CallRime:
                    // The size carries the rime radius, clamped to 1–8 m for the circle.
                    Take(at, Mathf.Clamp(size, 1f, 8f), new Color(0.45f, 0.7f, 1f, 1f), RimeWarn, GroupRime);
                    break;
                case CallRimeLand:
                    Show(Shard, at);
                    Show(Spark, at);
                    Show(FrostCloud, at);
                    // Clears only the rime circles within the landed radius, at least 2 m, of that
                    // point, so other rimes still waiting keep theirs.
                    Wipe(at, GroupRime, Mathf.Max(2f, size));
                    break;
                case CallNova:
                    // The size carries the nova radius, clamped to 2–16 m.
                    Take(at, Mathf.Clamp(size, 2f, 16f), new Color(0.35f, 0.55f, 1f, 1f), NovaWarn, GroupNova);
                    Show(Flap, at);
                    break;
                case CallNovaLand:
                    Show(FrostBurst, at);
                    Show(FrostCloud, at);
                    Wipe(GroupNova);
                    Shake(at, 0.6f);
                    break;
                case CallHall:
                    // Clears any earlier hall circles first, then draws an outer ring at the hall
                    // radius, clamped to 6–40 m, and an inner one at 0.62 of it.
                    Wipe(GroupHall);
                    Take(at, Mathf.Clamp(size, 6f, HraevengrPowers.OathEvery), new Color(0.25f, 0.4f, 1f, 1f), HallWarn, GroupHall);
                    Take(at, Mathf.Clamp(size, 6f, HraevengrPowers.OathEvery) * 0.62f, new Color(0.2f, 0.3f, 0.85f, 1f), HallWarn, GroupHall);
                    Show(Wail, at);
                    Show(Flap, at);
                    Spread(at, 6f);
                    Cracks(at, Mathf.Clamp(size, 6f, HraevengrPowers.OathEvery));
                    Tell(MessageHud.MessageType.Center, "hraevengr_hall_warn");
                    break;
                case CallHallSafe:
                    // Each lit spot arrives as its own call and gets a warm circle in the hall
                    // group, so the landing clears it with the rest.
                    Take(at, Mathf.Clamp(size, 1f, 8f), new Color(1f, 0.72f, 0.3f, 1f), HallWarn, GroupHall);
                    BossFx.Local("vfx_HearthAddFuel", at, Quaternion.identity, 8f, 1f);
                    break;
                case CallHallLand:
                    // The landing clears the hall circles and lit spots, then bursts across the
                    // hall's radius.
                    Wipe(GroupHall);
                    Burst(at, Mathf.Clamp(size, 6f, HraevengrPowers.OathEvery));
                    Shake(at, 2f);
                    break;
                case CallOath:
                    Show(HraevengrPowers.Ghost, at);
                    break;
                case CallOathCome:
                    Show(Wail, at);
                    Show(Caw, at);
                    Tell(MessageHud.MessageType.Center, "hraevengr_oath_call");
                    break;
                case CallSpent:
                    Show(Rubble, at);
                    Show(Caw, at);
                    // The size carries the spent seconds, clamped to 1–15, for how long
                    // HraevengrLife droops.
                    Fold(at, Mathf.Clamp(size, 1f, RimeEvery));
                    Tell(MessageHud.MessageType.Center, "hraevengr_spent");
                    break;
                case CallRage:
                    Show(Wail, at);
                    Show(Flap, at);
                    Show(FrostBurst, at);
                    Show(FrostCloud, at);
                    Spread(at, 3f);
                    Shake(at, 1.5f);
                    Tell(MessageHud.MessageType.Center, "hraevengr_rage");
                    break;
            }
        }

        private static void Show(string names, Vector3 at)
        {
            BossLooks.Once(names, at);
        }

        private static void Tell(MessageHud.MessageType where, string token)
        {
            if (MessageHud.instance != null)
            {
                // Shown through the HUD only when it exists, with the text taken from the
                // localisation token.
                MessageHud.instance.ShowMessage(where, Loc.Token(token), 0, null, false, true);
            }
        }

        private static void Shake(Vector3 at, float strength)
        {
            if (GameCamera.instance != null)
            {
                // Shakes the camera of anyone within 40 m of the point.
                GameCamera.instance.AddShake(at, HraevengrPowers.OathEvery, strength, false);
            }
        }

        private static void Spread(Vector3 at, float seconds)
        {
            // Tells the HraevengrLife of every boss within 30 m horizontally to spread for the
            // given seconds.
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || !Hraevengr.Is(one) || Utils.DistanceXZ(one.transform.position, at) > HraevengrPowers.RageAt * 2f)
                {
                    continue;
                }
                HraevengrLife life = one.GetComponent<HraevengrLife>();
                if (life != null)
                {
                    life.Spread(seconds);
                }
            }
        }

        private static void Fold(Vector3 at, float seconds)
        {
            // Like Spread, but asks each nearby boss's HraevengrLife to droop.
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || !Hraevengr.Is(one) || Utils.DistanceXZ(one.transform.position, at) > HraevengrPowers.RageAt * 2f)
                {
                    continue;
                }
                HraevengrLife life = one.GetComponent<HraevengrLife>();
                if (life != null)
                {
                    life.Droop(seconds);
                }
            }
        }

        /// <summary>
        /// Places 10 cracks 36 degrees apart, starting 0.3 radians round, alternating between 0.45
        /// and 0.85 of the radius. Each is set on the ground and turned from radians into degrees
        /// to face outward.
        /// </summary>
        private static void Cracks(Vector3 at, float radius)
        {
            GameObject crack = BossLooks.Find(Crack);
            if (crack == null)
            {
                return;
            }
            for (int i = 0; i < HraevengrPowers.CallHallLand; i++)
            {
                float direction = i * Mathf.PI * 2f / 10f + 0.3f;
                float reach = radius * (i % 2 == 0 ? 0.45f : 0.85f);
                Vector3 point = BossLooks.Ground(at + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * reach);
                BossFx.Local(crack, point, Quaternion.Euler(0f, direction * 57.29578f, 0f), 5.5f, 1f);
            }
        }

        /// <summary>
        /// Puts one large frost burst at the centre, then rings 1 to 3 of 7, 10 and 13 effects at
        /// radius × ring / 3.2. Ring 3 reaches about 0.94 of the radius. Each ring is offset half a
        /// step, and the effects cycle through the pool.
        /// </summary>
        private static void Burst(Vector3 at, float radius)
        {
            GameObject[] pool = new GameObject[] { BossLooks.Find(FrostBurst), BossLooks.Find(Shard), BossLooks.Find(FrostCloud), BossLooks.Find(Rubble) };
            BossFx.Local(pool[0], at, Quaternion.identity, 8f, 1.4f);
            int used = 0;
            for (int ring = 1; ring <= HraevengrPowers.GroupHall; ring++)
            {
                int count = 4 + ring * 3;
                float reach = radius * ring / HraevengrPowers.SafeRadius;
                for (int i = 0; i < count; i++)
                {
                    float direction = (i + 0.5f * ring) * Mathf.PI * 2f / count;
                    Vector3 point = BossLooks.Ground(at + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * reach);
                    GameObject pick = pool[used++ % pool.Length];
                    if (pick != null)
                    {
                        BossFx.Local(pick, point, Quaternion.identity, 6f, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// The circle lives 1.5 s beyond its warning, so the matching landing call normally removes
        /// it first. Pulse removes it by time if that call never comes.
        /// </summary>
        private static void Take(Vector3 at, float radius, Color tint, float warn, int group)
        {
            Marks.Add(new Mark
            {
                Look = BossLooks.TakeMark(at, radius, tint),
                At = at,
                Born = Time.time,
                Lands = Time.time + warn + 1.5f,
                Group = group
            });
        }

        private static void Wipe(int group)
        {
            // Walks backward so RemoveAt does not skip entries. Each look is handed back to
            // BossLooks before it is forgotten.
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                if (Marks[i].Group == group)
                {
                    BossLooks.PutMark(Marks[i].Look);
                    Marks.RemoveAt(i);
                }
            }
        }

        private static void Wipe(Vector3 near, int group, float reach)
        {
            // Like the group wipe, but only for circles within the given horizontal reach of a
            // point.
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                if (Marks[i].Group != group || Utils.DistanceXZ(Marks[i].At, near) > reach)
                {
                    continue;
                }
                BossLooks.PutMark(Marks[i].Look);
                Marks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Expired circles are removed. The rest get a fill fraction from birth over the warning
        /// time, at least 0.5 s. A rime circle with a 2.35 s warning is half full at about 1.18 s
        /// and full at 2.35 s.
        /// </summary>
        private static void Pulse()
        {
            if (Marks.Count == 0)
            {
                return;
            }
            float now = Time.time;
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                Mark mark = Marks[i];
                if (now >= mark.Lands)
                {
                    BossLooks.PutMark(mark.Look);
                    Marks.RemoveAt(i);
                    continue;
                }
                BossLooks.Pulse(mark.Look, Mathf.Clamp01((now - mark.Born) / Mathf.Max(0.5f, mark.Lands - mark.Born - 1.5f)), now);
            }
        }

        private void Announce(int phase)
        {
            // Stage 2 brings the oathsworn 2.5 s later and rime within 6 s. Stage 3 does the same
            // and starts the hall clock at 3.5 s.
            Say(phase >= 3 ? CallStageThree : CallStageTwo, transform.position, 0f);
            if (_anim != null)
            {
                _anim.SetTrigger(RoarTrigger);
            }
            if (phase >= 2)
            {
                _nextOath = Time.time + 2.5f;
                _nextRime = Mathf.Min(_nextRime, Time.time + 6f);
            }
            if (phase >= 3)
            {
                _nextHall = Time.time + RimeRadius;
            }
            Plugin.Log.LogInfo("Hraevengr steps into stage " + phase + (phase >= 3 ? ", the Hall Falls." : ", the Rooks Come Home."));
        }

        /// <summary>Gives his weapons shared data of their own before they are tuned.</summary>
        private void Own()
        {
            // Replaces each held item's shared data with what Ulfarr.Apart returns, skipping items
            // it gives null for. Runs until at least one item was taken, being retried from Tune
            // about once a second.
            if (_took || _humanoid == null)
            {
                return;
            }
            Inventory inventory = _humanoid.GetInventory();
            List<ItemDrop.ItemData> held = inventory == null ? null : inventory.GetAllItems();
            if (held == null || held.Count == 0)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in held)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData private_ = Ulfarr.Apart(item.m_shared);
                if (private_ == null)
                {
                    continue;
                }
                item.m_shared = private_;
                _mine.Add(item);
            }
            _took = _mine.Count > 0;
        }

        private void Tune(int phase)
        {
            // Checked at most once a second.
            if (Time.time < _nextTune)
            {
                return;
            }
            _nextTune = Time.time + 1f;
            Own();
            if (!_took)
            {
                return;
            }

            float hit = Hraevengr.Hit * Factor(phase);
            bool frost = StagesOn && phase >= 2;
            // Change key. Damage in tenths is doubled and the frost flag is added in the lowest
            // bit. If hit were 43.2 with frost, the key is 432 × 2 + 1 = 865. An unchanged key
            // skips rewriting the items.
            int seen = Mathf.RoundToInt(hit * 10f) * 2 + (frost ? 1 : 0);
            if (seen == _tuned)
            {
                return;
            }
            _tuned = seen;

            foreach (ItemDrop.ItemData item in _mine)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                string name = item.m_dropPrefab.name;
                // Items with no share of his damage are left untouched.
                if (Hraevengr.ShareOf(name) <= 0f)
                {
                    continue;
                }
                item.m_shared.m_damages = Hraevengr.Bite(name, hit, frost);
            }
            Plugin.Detail("Hraevengr's glaive lands " + Mathf.RoundToInt(hit) + " before armour at stage " + phase + (frost ? ", a third of it frost." : "."));
        }

        private bool Busy()
        {
            // No new attack starts while a nova or hall is pending, while he is spent, off the
            // ground, attacking, staggered or swimming.
            return _hall != null || _nova != null || IsSpent || !_character.IsOnGround() || _character.InAttack() || _character.IsStaggering() || _character.IsSwimming();
        }

        /// <summary>The damage the nova, the rime and the hall ask for, through their own tuning rather than his glaive.</summary>
        internal int Strike(Vector3 at, float radius, float hit, float frost, float spirit, float push, bool flat, List<Vector3> spared, float spareRadius)
        {
            // Hits each living player inside the area and returns how many were hit; the total is
            // also added to Struck.
            int done = 0;
            foreach (Player one in Player.GetAllPlayers())
            {
                if (one == null || one.IsDead())
                {
                    continue;
                }
                Vector3 position = one.transform.position;
                float distance = flat ? Utils.DistanceXZ(position, at) : Vector3.Distance(position, at);
                // The area is trimmed to 0.9 of the radius. The height band is 0.6 of the radius
                // plus 4 m; for a 22 m hall that is 19.8 m across the ground and 17.2 m up or
                // down.
                if (distance > radius * 0.9f || Mathf.Abs(position.y - at.y) > radius * 0.6f + 4f)
                {
                    continue;
                }
                // A player within a lit spot's radius plus 0.35 m is spared entirely.
                if (spared != null)
                {
                    bool safe = false;
                    foreach (Vector3 light in spared)
                    {
                        if (Utils.DistanceXZ(position, light) <= spareRadius + 0.35f)
                        {
                            safe = true;
                            break;
                        }
                    }
                    if (safe)
                    {
                        continue;
                    }
                }

                Vector3 away = position - at;
                away.y = 0f;
                HitData hit_ = new HitData();
                // Whatever frost and spirit leave over is blunt. Every caller here gives fractions
                // that add to 1, so none of their damage is blunt.
                float rest = Mathf.Max(0f, 1f - frost - spirit);
                hit_.m_damage.m_blunt = hit * rest;
                hit_.m_damage.m_frost = hit * frost;
                hit_.m_damage.m_spirit = hit * spirit;
                hit_.m_pushForce = push;
                hit_.m_point = one.GetCenterPoint();
                // Pushes away from the centre and a little upward, or straight up when the player
                // stands on the centre.
                hit_.m_dir = away.sqrMagnitude > 0.01f ? (away.normalized + Vector3.up * 0.3f).normalized : Vector3.up;
                hit_.m_dodgeable = true;
                hit_.m_blockable = true;
                hit_.m_hitType = HitData.HitType.EnemyHit;
                hit_.SetAttacker(_character);
                one.Damage(hit_);
                done++;
            }
            Struck += done;
            return done;
        }

        /// <summary>
        /// Returns the closest living, non-ghost player within the given horizontal distance, or
        /// null.
        /// </summary>
        private Player Nearest(float within)
        {
            Player closest = null;
            float best = within;
            foreach (Player one in Player.GetAllPlayers())
            {
                if (one == null || one.IsDead() || one.InGhostMode())
                {
                    continue;
                }
                float distance = Utils.DistanceXZ(one.transform.position, transform.position);
                if (distance <= best)
                {
                    best = distance;
                    closest = one;
                }
            }
            return closest;
        }

        internal void ForceNova()
        {
            // Drops any pending nova and starts a new one at once, ignoring Busy and the nova
            // switch.
            _nextNova = 0f;
            _nova = null;
            StartNova(Mathf.Max(1, _shown));
        }

        internal void ForceRime()
        {
            // Starts a rime on players at once, even in stage 1 and with no target.
            _nextRime = 0f;
            StartRime(Mathf.Max(1, _shown));
        }

        internal void ForceOath()
        {
            _nextOath = 0f;
            // Raises summons as at stage 2 or higher, even when there is no room left under the
            // cap.
            Raise(Mathf.Max(2, _shown), true);
        }

        internal void ForceRage()
        {
            // Only the owner can start the rage, and only once.
            if (_rage || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _view.GetZDO().Set(RageKey, true);
            Enrage();
        }

        internal void ForceHall()
        {
            _nextHall = 0f;
            // Starts a hall unless one is already winding up, whatever the stage.
            if (_hall == null)
            {
                StartHall(Mathf.Max(1, _shown));
            }
        }

        private float NovaRadius
        {
            // 7 m at Size 1.
            get { return 7f * Size; }
        }

        private void Novaing(int phase)
        {
            // A pending nova lands on his spot when its time comes, even if he has moved since.
            if (_nova != null)
            {
                if (Time.time < _nova.Lands)
                {
                    return;
                }
                Vector3 burst = _nova.At;
                float reach = _nova.Radius;
                // Cleared before striking, so Busy stops counting it from here.
                _nova = null;
                Strike(burst, reach, Hraevengr.Hit * 0.9f * Factor(phase), 0.8f, 0.2f, HearReach, true, null, 0f);
                Say(CallNovaLand, burst, reach);
                Novas++;
                return;
            }
            // Three gates in order: the switch and timer, his readiness, then a living player
            // within 0.8 of the nova radius, 5.6 m at Size 1.
            if (!NovaOn || Time.time < _nextNova || Busy())
            {
                return;
            }
            if (Nearest(NovaRadius * 0.8f) == null)
            {
                return;
            }
            StartNova(phase);
        }

        private void StartNova(int phase)
        {
            Vector3 burst = transform.position;
            // Lands 2.2 s after the cast. Its circle lasts 3.5 s, so the landing call clears it.
            _nova = new Pending { At = burst, Radius = NovaRadius, Lands = Time.time + HraevengrPowers.NovaWarn + 0.2f };
            // 12 s divided by 1.15 per stage above the first and by the pace. Stage 3 in rage
            // gives 12 / 1.3225 / 1.5 ≈ 6.05 s.
            _nextNova = Time.time + NovaEvery / (StagesOn ? Mathf.Pow(RageHit, phase - 1) : 1f) / Pace;
            if (_anim != null)
            {
                _anim.SetTrigger(CastTrigger);
            }
            Say(CallNova, burst, NovaRadius);
        }

        private void Riming(int phase)
        {
            // Rimes already cast land even once he has stopped casting new ones.
            for (int i = _rimes.Count - 1; i >= 0; i--)
            {
                Pending rime = _rimes[i];
                if (Time.time < rime.Lands)
                {
                    continue;
                }
                _rimes.RemoveAt(i);
                // Damage uses the current stage's factor at landing, not the factor at casting.
                Strike(rime.At, rime.Radius, Hraevengr.Hit * 0.8f * Factor(phase), 0.75f, 0.25f, 60f, true, null, 0f);
                Say(CallRimeLand, rime.At, rime.Radius);
                Rimes++;
            }

            // New rimes need stage 2, the rime switch, readiness and a target for his AI.
            if (!RimeOn || phase < 2 || Time.time < _nextRime || Busy())
            {
                return;
            }
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }
            StartRime(phase);
        }

        private void StartRime(int phase)
        {
            // 15 s shortened by 1.12 per stage above the first and by the pace; stage 2 out of
            // rage gives about 13.4 s.
            _nextRime = Time.time + RimeEvery / (StagesOn ? Mathf.Pow(1.12f, phase - 1) : 1f) / Pace;
            int aimed = 0;
            float radius = RimeRadius * Size;
            foreach (Player one in Player.GetAllPlayers())
            {
                // Aims at no more than 6 living players within 35 m horizontally, in the order the
                // game lists them.
                if (one == null || one.IsDead() || aimed >= RimeMost || Utils.DistanceXZ(one.transform.position, transform.position) > RimeReach)
                {
                    continue;
                }
                Vector3 at = one.transform.position;
                float ground;
                // The point sits at most 3 m below the player but never under solid ground. A
                // player jumping 10 m up has it 3 m beneath them.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out ground, 1000))
                {
                    at.y = Mathf.Max(ground, at.y - 3f);
                }
                _rimes.Add(new Pending { At = at, Radius = radius, Lands = Time.time + HraevengrPowers.RimeWarn + 0.2f });
                Say(CallRime, at, radius);
                aimed++;
            }
            // The cast animation plays only when at least one rime was aimed.
            if (aimed > 0 && _anim != null)
            {
                _anim.SetTrigger(RaiseTrigger);
            }
        }

        private void Calling(int phase)
        {
            // Needs the oathsworn switch, stage 2 or higher, the timer and a target. The timer is
            // reset inside Raise even when nothing comes.
            if (!OathOn || phase < 2 || Time.time < _nextOath)
            {
                return;
            }
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }
            Raise(phase, false);
        }

        private void Raise(int phase, bool force)
        {
            _nextOath = Time.time + HraevengrPowers.OathEvery;
            _host.RemoveAll(one => one == null || one.IsDead());
            // Stage 3 allows 3 more alive. With defaults, stage 3 and 3 alive, room is 5 + 3 − 3 =
            // 5.
            int room = HraevengrPowers.OathCap + (phase >= GroupHall ? GroupHall : 0) - _host.Count;
            if (room <= 0 && !force)
            {
                return;
            }
            // Stage 3 adds 2 per wave, so with defaults 4 come; that count may then be scaled by
            // BossScaling and is at least 1.
            int count = HraevengrPowers.OathWave + (phase >= GroupHall ? 2 : 0);
            if (BossScaling.Counts(_character))
            {
                count = Mathf.Max(1, Mathf.RoundToInt(count * BossScaling.Summons(_character, transform.position)));
            }
            // Outside a forced call, the wave never exceeds the room left.
            count = Mathf.Max(1, force ? count : Mathf.Min(count, room));

            GameObject wraith = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(OathName);
            GameObject bat = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(RookName);
            // With neither summon prefab present, nothing comes and the warning is logged once.
            if (wraith == null && bat == null)
            {
                if (!_saidNoHost)
                {
                    _saidNoHost = true;
                    Plugin.Log.LogWarning("Hraevengr called his oathsworn but neither kind is in this world's prefab list, so nothing came. Everything else is unaffected.");
                }
                return;
            }

            Character target = _ai == null ? null : _ai.GetTargetCreature();
            int raised = 0;
            // Up to four tries per summon, since random spots on steep or missing ground are
            // skipped.
            int tries = count * 4;
            for (int attempt = 0; attempt < tries && raised < count; attempt++)
            {
                float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 spot = transform.position + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * UnityEngine.Random.Range(7f, 13f);
                float ground;
                // A spot 7–13 m away at a random heading is used only if its ground is within 8 m
                // of his height.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000) || Mathf.Abs(ground - transform.position.y) > 8f)
                {
                    continue;
                }
                spot.y = ground;
                // In stage 3, every second summon is a bat if bats exist. With no wraith prefab,
                // all are bats; without a bat, all are wraiths. Bats appear 3 m above the ground.
                bool airborne = phase >= GroupHall && bat != null && (raised % 2 == 1 || wraith == null);
                GameObject breed = airborne ? bat : (wraith == null ? bat : wraith);
                Vector3 land = airborne ? spot + Vector3.up * 3f : spot;
                Vector3 facing = target == null ? transform.forward : GravejarlAltar.Flat(target.transform.position - spot);
                GameObject made = UnityEngine.Object.Instantiate(breed, land, Quaternion.LookRotation(facing.sqrMagnitude > 0.01f ? facing : Vector3.forward));
                if (made == null)
                {
                    continue;
                }
                raised++;
                ZNetView view = made.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Marked as his so Dismiss and Standing can find it on any client.
                    view.GetZDO().Set(HostKey, true);
                }
                Character body = made.GetComponent<Character>();
                if (body != null)
                {
                    _host.Add(body);
                }
                MonsterAI ai = made.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Set to hunt players once spawned.
                    ai.SetHuntPlayer(true);
                }
                Say(CallOath, spot, 0f);
            }

            if (raised <= 0)
            {
                return;
            }
            Raised += raised;
            // He roars only when not mid-attack, so the roar does not cut an attack short.
            if (_anim != null && !_character.InAttack())
            {
                _anim.SetTrigger(RoarTrigger);
            }
            Say(CallOathCome, transform.position, raised);
            Plugin.Detail("Hraevengr calls and " + raised + " of his oathsworn come back out of the cold, " + _host.Count + " standing.");
        }

        private void Halling(int phase)
        {
            if (_hall != null)
            {
                // Held still every frame while the hall is pending.
                Freeze();
                // The cast animation fires once, 2 s before landing plus the 0.2 s slack. A hall
                // started at time t lands at t + 4.7 and casts at t + 2.5.
                if (!_hallCast && Time.time >= _hall.Lands - 0.2f - HraevengrPowers.HallCast)
                {
                    _hallCast = true;
                    if (_anim != null && !_character.IsStaggering())
                    {
                        _anim.SetTrigger(CastTrigger);
                    }
                }
                if (Time.time < _hall.Lands)
                {
                    return;
                }

                Vector3 burst = _hall.At;
                float reach = _hall.Radius;
                _hall = null;
                // Twice his base blow, times the stage factor, as frost and spirit, with 140 push.
                // Players within a lit spot's radius are spared.
                int caught = Strike(burst, reach, Hraevengr.Hit * 2f * Factor(phase), 0.6f, 0.4f, 140f, true, _safe, SafeRadius * Size);
                Say(CallHallLand, burst, reach);
                Halls++;
                // He is spent after every hall, whether or not anyone was caught.
                Spend();
                Plugin.Detail("Hraevengr's hall falls across " + reach.ToString("0") + " m, and " + caught + " player(s) were caught outside the light.");
                return;
            }
            // Halls need stage 3, the hall switch, the timer, readiness and a target.
            if (!HallOn || phase < GroupHall || Time.time < _nextHall || Busy())
            {
                return;
            }
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }
            StartHall(phase);
        }

        private void StartHall(int phase)
        {
            Vector3 burst = transform.position;
            // 22 m at Size 1, centred where he stands when it starts.
            float radius = HallRadius * Size;
            _hall = new Pending { At = burst, Radius = radius, Lands = Time.time + HallWarn + 0.2f };
            _hallCast = false;
            // The next hall is counted from this start, not from the landing; in rage the wait is
            // 0.6 as long.
            _nextHall = Time.time + HallWait * (_rage ? RageRest : 1f);

            _safe.Clear();
            // Three lit spots are spread about 120 degrees apart from a random heading, each
            // jittered by up to 0.3 radians. Each lies 0.4–0.7 of the radius out, and only on
            // ground within 6 m of his height. Each spot gets up to 6 tries.
            float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < HraevengrPowers.SafeCount; i++)
            {
                Vector3 picked = burst;
                for (int attempt = 0; attempt < HraevengrPowers.CallNova * GroupRime; attempt++)
                {
                    float direction = heading + i * Mathf.PI * 2f / HraevengrPowers.SafeCount + UnityEngine.Random.Range(-0.3f, 0.3f);
                    Vector3 spot = burst + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * UnityEngine.Random.Range(radius * 0.4f, radius * 0.7f);
                    float ground;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000) && Mathf.Abs(ground - burst.y) < 6f)
                    {
                        spot.y = ground;
                        picked = spot;
                        break;
                    }
                }
                // A spot with no usable ground is dropped rather than placed at the centre, so
                // there can be fewer than three.
                if (picked != burst)
                {
                    _safe.Add(picked);
                }
            }

            if (_anim != null)
            {
                _anim.SetTrigger(RoarTrigger);
            }
            // The hall call goes first, so clients clear old hall circles before the lit spots are
            // drawn.
            Say(CallHall, burst, radius);
            foreach (Vector3 spot in _safe)
            {
                Say(CallHallSafe, spot, HraevengrPowers.SafeRadius * Size);
            }
            if (_life != null)
            {
                _life.Spread(HallWarn + 1.5f);
            }
            Freeze();
            Plugin.Detail("Hraevengr spreads his wings: the hall falls in " + HallWarn + " s across " + radius.ToString("0") + " m, with " + _safe.Count + " lit place(s) to stand in.");
        }

        internal IEnumerable<Vector3> Safe
        {
            get { return _safe; }
        }

        private void Freeze()
        {
            // Saves the speeds only on the first freeze, so repeated calls while frozen keep the
            // real values.
            if (_walk < 0f)
            {
                _walk = _character.m_walkSpeed;
                _run = _character.m_runSpeed;
            }
            _character.m_walkSpeed = 0f;
            _character.m_runSpeed = 0f;
            if (_ai != null)
            {
                _ai.StopMoving();
            }
        }

        private void Unfreeze()
        {
            // Does nothing unless Freeze saved speeds.
            if (_walk < 0f || _character == null)
            {
                return;
            }
            _character.m_walkSpeed = _walk;
            _character.m_runSpeed = _run;
            _walk = -1f;
            _run = -1f;
        }

        private void Chilling(int phase)
        {
            if (Time.time < _nextCold)
            {
                return;
            }
            // Checked about once a second on each client.
            _nextCold = Time.time + 1f;

            Player me = Player.m_localPlayer;
            if (me == null || !AuraOn || me.IsDead())
            {
                return;
            }
            // The reach grows 25 percent per stage above the first. With the default 12 m at Size
            // 1, stage 3 reaches 18 m.
            float reach = Reach * (1f + 0.25f * (phase - 1)) * Size;
            if (Vector3.Distance(me.transform.position, transform.position) > reach)
            {
                return;
            }

            SEMan seman = me.GetSEMan();
            if (seman == null)
            {
                return;
            }
            // Stage 3 uses the deep chill when it registered and the light one otherwise.
            bool deep = phase >= GroupHall && _deepCold != null;
            SE_Stats effect = deep ? _deepCold : _cold;
            int hash = deep ? _deepHash : _coldHash;
            if (effect == null || hash == 0)
            {
                return;
            }
            // Icons are filled in lazily from the game's freezing effect, through IconVariants.For
            // when that yields one.
            if (effect.m_icon == null && ObjectDB.instance != null)
            {
                StatusEffect ice = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFreezing);
                if (ice != null)
                {
                    effect.m_icon = IconVariants.For(effect.name, ice.m_icon) ?? ice.m_icon;
                }
            }
            // Removes the light chill so the two never stack.
            if (deep && _coldHash != 0)
            {
                seman.RemoveStatusEffect(_coldHash, true);
            }
            seman.AddStatusEffect(hash, true, 0, 0f, -1);
        }

        internal static bool Chilled(Player player)
        {
            SEMan seman = player == null ? null : player.GetSEMan();
            // True when the player has either chill; a zero hash is never looked up.
            return seman != null && ((_coldHash != 0 && seman.HaveStatusEffect(_coldHash)) || (_deepHash != 0 && seman.HaveStatusEffect(_deepHash)));
        }

        /// <summary>Destroys every boss-raised rook and wraith-thing near a point; shared so admin tools reuse the same sweep.</summary>
        internal static int Dismiss(Vector3 near, float reach, bool claim)
        {
            int removed = 0;
            if (ZNetScene.instance == null)
            {
                return removed;
            }
            // Iterates a copy, because destroying characters changes the game's own list.
            foreach (Character one in new List<Character>(Character.GetAllCharacters()))
            {
                if (one == null)
                {
                    continue;
                }
                ZNetView view = one.GetComponent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                if (zdo == null || !zdo.GetBool(HostKey, false) || Vector3.Distance(one.transform.position, near) > reach)
                {
                    continue;
                }
                // A summon owned elsewhere is skipped unless the caller claims it; once claimed,
                // it is destroyed from here.
                if (!view.IsOwner())
                {
                    if (!claim)
                    {
                        continue;
                    }
                    view.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(one.gameObject);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Counts living summons marked as his within the reach, owned here or not.
        /// </summary>
        internal static int Standing(Vector3 near, float reach)
        {
            int count = 0;
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || one.IsDead())
                {
                    continue;
                }
                ZNetView view = one.GetComponent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                if (zdo != null && zdo.GetBool(HostKey, false) && Vector3.Distance(one.transform.position, near) <= reach)
                {
                    count++;
                }
            }
            return count;
        }

        private void Clear(bool mine)
        {
            // Only an owner claims foreign summons. The local list is emptied either way, and any
            // failure is logged rather than thrown out of Update or OnDestroy.
            try
            {
                int removed = Dismiss(transform.position, CleanReach, mine);
                _host.Clear();
                if (removed > 0)
                {
                    Plugin.Detail("Hraevengr is gone, and " + removed + " of his oathsworn went back into the cold with him.");
                }
            }
            catch (Exception error)
            {
                Plugin.Detail("Hraevengr's oathsworn could not all be sent away: " + error.Message);
            }
        }

        /// <summary>
        /// A queued attack: where it lands, how wide it is, and when, on the Time.time clock.
        /// </summary>
        private sealed class Pending
        {
            public Vector3 At;
            public float Radius;
            public float Lands;
        }

        /// <summary>
        /// One warning circle: its look from BossLooks, where it sits, when it appeared, when it
        /// expires, and which attack group owns it.
        /// </summary>
        private sealed class Mark
        {
            public BossLooks.MarkLook Look;
            public Vector3 At;
            public float Born;
            public float Lands;
            public int Group;
        }
    }
}
