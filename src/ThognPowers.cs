/*
 * Runs a staged boss fight on a Thogn character. The owner of his network object reads his health
 * each frame and raises a stage number kept in his ZDO. From that stage it rescales his attacks,
 * calls cloned Dverger and seekers, heals him while menders stand near, and raises a timed ward.
 * Other clients only read that ZDO and answer the two RPCs, showing messages, effects and the ward
 * bubble. Each spawned creature gets a bool on its ZDO, and Kin uses that mark and the clone names
 * to find them again and dismiss them at stage three or when the fight ends.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Thogn's stages, and the Dverger he calls. As his health falls he hits harder, is answered
    /// by Dverger out of the towers, raises a ward, and at the last stage is left by his Dverger
    /// while seekers swarm in and the players near him fall silent. Everything here is opt-in.
    ///
    /// Those he calls are cloned from Dverger, DvergerMageSupport and Seeker. Each one placed in
    /// the world carries a mark, so that when the fight ends his own allies are taken away with him.
    /// </summary>
    internal sealed class ThognPowers : MonoBehaviour
    {
        // --- the keys and calls ---------------------------------------------------------------
        internal const string PhaseKey = "MP_ThognPhase";
        /// <summary>
        /// Names of the two RPCs registered in Awake: one carries the new stage, the other a kind
        /// code and a spot.
        /// </summary>
        private const string StageCall = "MP_ThognStage";
        private const string CallCall = "MP_ThognCall";
        /// <summary>
        /// Bool set on each spawned creature's ZDO; Kin treats a creature as his only when this is
        /// set, so unmarked creatures of the same prefab are left alone.
        /// </summary>
        internal const string KinKey = "MP_ThognKin";
        /// <summary>
        /// Long on his ZDO holding the network time, in milliseconds, when the current ward ends;
        /// zero or a past time means no ward.
        /// </summary>
        private const string WardKey = "MP_ThognWard";
        /// <summary>
        /// Bit flags on his ZDO that make each one-off step happen once per fight, even if another
        /// client becomes owner: bit 1 for the towers' answer, bit 2 for the Dverger leaving.
        /// </summary>
        private const string CalledKey = "MP_ThognCalled";

        /// <summary>
        /// Prefab names of the clones; Kin tells his called ones from other creatures by these
        /// names.
        /// </summary>
        internal const string GuardName = "MP_Thogn_Guard";
        internal const string MenderName = "MP_Thogn_Mender";
        internal const string SeekerName = "MP_Thogn_Seeker";
        /// <summary>
        /// Stock prefabs that Breed copies.
        /// </summary>
        private const string GuardSource = "Dverger";
        private const string MenderSource = "DvergerMageSupport";
        private const string SeekerSource = "Seeker";

        /// <summary>
        /// Effect and sound prefab names played through BossFx.Local on each client; Called picks
        /// among them by kind.
        /// </summary>
        private const string ArriveFx = "fx_DvergerMage_MistileSpawn";
        private const string LeaveFx = "fx_DvergerMage_Mistile_die";
        private const string SeekerFx = "fx_seeker_spawn";
        private const string WardFx = "fx_DvergerMage_Support_start";
        private const string WardBody = "vfx_StaffShield";
        private const string WardSound = "sfx_dverger_heal_start";
        private const string HushFx = "fx_DvergerMage_Nova_ring";
        private const string Cry = "sfx_dverger_vo_alerted";
        private const string MendFx = "vfx_HealthUpgrade";

        /// <summary>
        /// Kind codes sent with the call RPC; KinAllies also serves as the CalledKey bit that marks
        /// the towers' answer.
        /// </summary>
        private const int KinAllies = 1;
        private const int KinSeekers = 2;
        private const int KinWard = 3;
        private const int KinLeave = 4;
        private const int KinMend = 5;

        /// <summary>
        /// Ward length in seconds, seconds between seeker waves, seekers per wave before scaling,
        /// the reach within which menders heal him, the heal interval in seconds, and how far Kin
        /// looks for his called ones.
        /// </summary>
        private const float WardTime = 8f;
        private const float SeekerEvery = 30f;
        private const int SeekerWave = 3;
        private const float MendReach = 25f;
        private const float MendEvery = 1f;
        private const float CleanReach = 120f;

        // --- the switches and their settings --------------------------------------------------
        internal static Synced<bool> Stages;
        /// <summary>
        /// Synced settings, any of which may be null; each getter below uses a default when its
        /// setting is null.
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
        /// Each sub-feature also needs Thogn.On and the Stages switch, so turning Stages off stops
        /// all of them at once.
        /// </summary>
        private static bool StagesOn { get { return Thogn.On && Stages != null && Stages.Value; } }
        private static bool TowersOn { get { return StagesOn && Towers != null && Towers.Value; } }
        private static bool WardOn { get { return StagesOn && Ward != null && Ward.Value; } }
        private static bool SeekersOn { get { return StagesOn && Seekers != null && Seekers.Value; } }
        private static bool LateOn { get { return StagesOn && Late != null && Late.Value; } }
        private static bool SilenceOn { get { return StagesOn && Silence != null && Silence.Value; } }

        /// <summary>
        /// Stage two begins at this health percent: default 65, kept within 5 to 95.
        /// </summary>
        internal static int SecondAt { get { return Mathf.Clamp(SecondPhase == null ? 65 : SecondPhase.Value, 5, 95); } }

        /// <summary>
        /// Never above SecondAt. With SecondPhase 40 and ThirdPhase 50 this gives 40, and because
        /// Wanted checks the third stage first, he jumps straight from stage one to three.
        /// </summary>
        internal static int ThirdAt { get { return Mathf.Min(SecondAt, Mathf.Clamp(ThirdPhase == null ? 30 : ThirdPhase.Value, 5, 95)); } }

        /// <summary>
        /// Damage multiplier for each stage passed, 1 to 3, default 1.2.
        /// </summary>
        private static float Step { get { return Mathf.Clamp(DamageStep == null ? 1.2f : DamageStep.Value, 1f, 3f); } }

        /// <summary>
        /// Dverger called at stage two before scaling, 1 to 8, default 3.
        /// </summary>
        private static int Allies { get { return Mathf.Clamp(TowerCount == null ? 3 : TowerCount.Value, 1, 8); } }

        /// <summary>
        /// Heal per second as a fraction of max health; the setting is a percent clamped to 0 to 5,
        /// so the default 0.3 gives 0.003.
        /// </summary>
        private static float MendShare { get { return (Mending == null ? 0.3f : Mathf.Clamp(Mending.Value, 0f, 5f)) / 100f; } }

        /// <summary>
        /// Seconds between wards, 15 to 300, default 45.
        /// </summary>
        private static float WardWait { get { return Mathf.Clamp(WardRest == null ? 45f : WardRest.Value, 15f, 300f); } }

        /// <summary>
        /// Fraction of a blow that still lands under the ward. WardShare is the percent blocked, 10
        /// to 100, so the default 70 gives 0.3 and 100 gives 0.
        /// </summary>
        private static float WardKeeps { get { return 1f - (Mathf.Clamp(WardShare == null ? 70 : WardShare.Value, 10, 100) / 100f); } }

        /// <summary>
        /// Most seekers per stage before scaling, 1 to 30, default 6.
        /// </summary>
        private static int SeekerCap { get { return Mathf.Clamp(SeekerLimit == null ? 6 : SeekerLimit.Value, 1, 30); } }

        /// <summary>
        /// Silence radius; with no setting it uses SeekerEvery's 30, and it is clamped to 5 to 100.
        /// </summary>
        private static float HushReach { get { return Mathf.Clamp(SilenceReach == null ? SeekerEvery : SilenceReach.Value, 5f, 100f); } }

        /// <summary>Every Thogn that is loaded, read when asking whether a player is silenced.</summary>
        private static readonly List<ThognPowers> Living = new List<ThognPowers>();

        /// <summary>
        /// One timing bucket shared by all instances, so the cost of every Update is summed
        /// together.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("ThognPowers.Update, every one of them");

        /// <summary>
        /// Static, so a missing prefab is warned about once while the game runs rather than once
        /// per Thogn.
        /// </summary>
        private static bool _saidNoKin;
        private static bool _saidNoSeeker;

        /// <summary>
        /// Components found in Awake; Update does nothing while the Character or ZNetView is
        /// missing.
        /// </summary>
        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        /// <summary>
        /// Stops the RPCs from being registered twice on one view.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// The last stage this client reacted to, so the third-stage hush runs once on each client.
        /// </summary>
        private int _shown;
        private bool _armedLate;
        /// <summary>
        /// _took is set once his attacks have been taken over; _cleared is set once his called ones
        /// have been sent away, so that happens at most once.
        /// </summary>
        private bool _took;
        private bool _cleared;
        /// <summary>
        /// Time.time stamps for the next ward, seeker wave, heal and kin count. They are kept per
        /// instance, so a client that becomes owner starts its own timers.
        /// </summary>
        private float _nextWard;
        private float _nextSeekers;
        private float _nextMend;
        private float _nextKin;
        /// <summary>
        /// The stage the seeker count belongs to, seekers called during that stage, and menders
        /// counted near him by Tally.
        /// </summary>
        private int _seekerStage;
        private int _seekersCalled;
        private int _menders;

        // --- those he called -------------------------------------------------------------------
        internal static void RegisterKin()
        {
            // Only the guard and mender get a localized name; the seeker keeps its source's name.
            Breed(GuardName, GuardSource, "thogn_guard_name");
            Breed(MenderName, MenderSource, "thogn_mender_name");
            Breed(SeekerName, SeekerSource, null);
        }

        private static void Breed(string name, string source, string token)
        {
            // If a prefab with that name already exists, nothing is changed, so a repeated
            // RegisterKin does nothing.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null)
            {
                Plugin.Log.LogWarning(
                    "Could not clone " + source + " for Thogn's " + name + ", so one kind " +
                    "fewer answers him. Everything else is unaffected.");
                return;
            }
            // The clone's drop list is emptied, so his called ones leave no loot.
            CharacterDrop drop = made.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops = new List<CharacterDrop.Drop>();
            }
            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                // All three clones get the same faction, here and again in the CreatureConfig
                // below.
                character.m_faction = Character.Faction.ForestMonsters;
                if (token != null)
                {
                    character.m_name = Loc.Token(token);
                }
            }
            NpcTalk talk = made.GetComponent<NpcTalk>();
            if (talk != null)
            {
                // The talk component is removed from the clone itself, so instances spawned from
                // it have none.
                DestroyImmediate(talk);
            }
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Not angered by hits and never fleeing, so they keep fighting until killed or
                // dismissed.
                ai.m_aggravatable = false;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfLowHealth = 0f;
            }
            CustomCreature custom = new CustomCreature(
                made,
                false,
                new CreatureConfig { Faction = Character.Faction.ForestMonsters });
            // A false result is only logged.
            if (!CreatureManager.Instance.AddCreature(custom))
            {
                Plugin.Log.LogWarning(
                    "Thogn's " + name + " could not be added as a creature, so one kind fewer " +
                    "answers him. Everything else is unaffected.");
            }
        }

        // --- the stages ------------------------------------------------------------------------
        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            // Registered once per view, so both RPCs reach this component on every client.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int, Vector3>(CallCall, Called);
            }
            // Starts at stage one to match Phase's default, so nothing is shown until the stage
            // rises.
            _shown = 1;
            // The first ward comes no sooner than 12 seconds and the first seeker wave no sooner
            // than 4 seconds after he loads.
            _nextWard = Time.time + 12f;
            _nextSeekers = Time.time + 4f;
            Living.Add(this);
        }

        private void OnDestroy()
        {
            // Leaving the list keeps Silenced from reading a destroyed Thogn, and the bubble is
            // removed with him.
            Living.Remove(this);
            Unbubble();
        }

        internal void Fell()
        {
            // Only the owner removes his called ones, once, and shows them leave.
            if (_cleared || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _cleared = true;
            Clear(true, true);
        }

        private int Phase()
        {
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            // A missing ZDO and a stored value below 1 both read as stage one.
            int saved = zdo == null ? 0 : zdo.GetInt(PhaseKey, (int)0);
            return saved < 1 ? 1 : saved;
        }

        /// <summary>
        /// True when a Thogn that is still standing has reached the third stage and the player is
        /// within the hush reach of him.
        /// </summary>
        internal static bool Silenced(Player player)
        {
            // Every live Thogn is checked, so being near any one of them at its third stage is
            // enough.
            if (player == null || !SilenceOn)
            {
                return false;
            }
            float reach = HushReach;
            foreach (ThognPowers one in Living)
            {
                if (one == null || one._character == null || one._character.IsDead())
                {
                    continue;
                }
                if (one.Phase() >= 3 && Vector3.Distance(one.transform.position, player.transform.position) <= reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The fraction of each blow that still lands while he keeps his stance.</summary>
        internal static float WardFactor(Character who)
        {
            // Returns 1 for any character that is not Thogn, or when the ward is off or down, so
            // multiplying by it leaves those blows unchanged.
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
            long until = zdo.GetLong(WardKey, 0L);
            // Uses ZNet's shared time, not Time.time, so every client agrees on when a ward set by
            // the owner ends. For example, a ward raised at 100 s stores 108000 and holds until
            // network time passes 108 s.
            return until > 0L && (long)(ZNet.instance.GetTimeSeconds() * 1000.0) < until;
        }

        private void Update()
        {
            // Timing.Add runs in finally, so every early return is still measured.
            long started = Timing.Begin();
            try
            {
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }
                // On death each client drops its bubble; only the owner removes the called ones,
                // and the others just mark themselves cleared.
                if (_character.IsDead())
                {
                    Unbubble();
                    if (!_cleared)
                    {
                        _cleared = true;
                        Clear(_view.IsOwner(), true);
                    }
                    return;
                }
                ZDO zdo = _view.GetZDO();
                if (zdo == null)
                {
                    return;
                }
                // Only the owner decides the stage and runs the fight; other clients follow the
                // ZDO.
                bool mine = _view.IsOwner();
                int phase = Phase();
                if (mine && StagesOn)
                {
                    int wanted = Wanted();
                    // The stage only rises; healing back above a threshold never lowers it.
                    if (wanted > phase)
                    {
                        phase = wanted;
                        // Written to the ZDO before the announcement, so clients reading it after
                        // the RPC see the new stage.
                        zdo.Set(PhaseKey, phase);
                        Announce(phase);
                    }
                }
                // Runs on every client when the stage it last saw changes, whether this client
                // raised the stage or read it from the ZDO.
                if (phase != _shown)
                {
                    _shown = phase;
                    if (phase >= 3)
                    {
                        // At stage three, ThognLife.Hush is called if that component is present.
                        ThognLife life = GetComponent<ThognLife>();
                        if (life != null)
                        {
                            life.Hush();
                        }
                    }
                }
                // The bubble is drawn or removed on every client, before the owner-only steps.
                Bubble();
                if (!mine)
                {
                    return;
                }
                // Rearm also runs at stage one and with stages off, so his attacks are taken over
                // and set from the start.
                Rearm(phase);
                if (!StagesOn || phase < 2)
                {
                    return;
                }
                // At stage two: count menders, call the towers once, then heal. At stage three:
                // send the Dverger away once, then call seekers. The ward can rise at either
                // stage.
                Tally();
                if (phase == 2)
                {
                    Answer(zdo);
                    Mend();
                }
                else
                {
                    Leave(zdo);
                    Swarm(phase);
                }
                Raise(zdo);
            }
            finally
            {
                Timing.Add(UpdateTiming, started);
            }
        }

        private int Wanted()
        {
            // Scaled to a percent to compare with the settings. At 60 of 100 health with the
            // defaults 65 and 30, this returns 2.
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

        private Vector3 Chest
        {
            // A point about 1.1 units up, scaled by his height, where the ward and heal effects
            // are placed.
            get { return transform.position + (Vector3.up * 1.1f * transform.localScale.y); }
        }

        private void Announce(int phase)
        {
            _view.InvokeRPC(ZNetView.Everybody, StageCall, phase);
            Plugin.Log.LogInfo(
                "Thogn steps into stage " + phase +
                (phase >= 3 ? ", Silence: the Dverger leave him and the mist answers instead."
                            : ", the Towers Answer Him."));
        }

        private void Told(long sender, int phase)
        {
            // The cry and ring effects are skipped when BossFx.NoScreen is true, but the messages
            // below still show if a MessageHud exists.
            if (!BossFx.NoScreen())
            {
                BossFx.Local(Cry, transform.position, Quaternion.identity, 8f, 1f);
                if (phase >= 3)
                {
                    BossFx.Local(HushFx, transform.position, Quaternion.identity, 8f, 1f);
                }
            }
            if (MessageHud.instance == null)
            {
                return;
            }
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                Loc.Token(phase >= 3 ? "thogn_stage_three" : "thogn_stage_two"));
            // The silence line shows only when silence is on.
            if (phase >= 3 && SilenceOn)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.Token("thogn_silence_falls"));
            }
        }

        private void Tell(int kind, Vector3 at)
        {
            _view.InvokeRPC(ZNetView.Everybody, CallCall, kind, at);
        }

        private void Called(long sender, int kind, Vector3 at)
        {
            // A zero spot means show a center message instead of an effect. One call per event
            // carries the text while each spawn carries its own effect; the leave and mend kinds
            // have no text.
            if (at == Vector3.zero)
            {
                string word = kind == KinWard
                    ? "thogn_ward_call"
                    : (kind == KinSeekers ? "thogn_seekers_call" : (kind == KinAllies ? "thogn_towers_call" : null));
                if (word != null && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(word));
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
                    BossFx.Local(ArriveFx, at, Quaternion.identity, 8f, 1f);
                    break;
                case KinSeekers:
                    BossFx.Local(SeekerFx, at, Quaternion.identity, 8f, 1f);
                    break;
                case KinWard:
                    BossFx.Local(WardFx, at, Quaternion.identity, 8f, 1f);
                    BossFx.Local(WardSound, at, Quaternion.identity, 8f, 1f);
                    break;
                case KinLeave:
                    BossFx.Local(LeaveFx, at, Quaternion.identity, 8f, 1f);
                    break;
                case KinMend:
                    BossFx.Local(MendFx, at, Quaternion.identity, 3f, 1f);
                    break;
            }
        }

        // --- his own blows, set for how few friends he has left -------------------------------
        private int _armedFor = -1;
        /// <summary>
        /// _armedFor starts at -1, so the first Rearm always applies.
        /// </summary>
        private float _armedHit = -1f;

        private void Rearm(int phase)
        {
            if (_humanoid == null)
            {
                return;
            }
            // Own succeeds only once his inventory holds matching attacks; until then Rearm
            // returns and tries again next frame.
            Own();
            if (!_took)
            {
                return;
            }
            // Stages passed: stage 1 gives 0, 2 gives 1, 3 gives 2. If Thogn.Hit were 100 with
            // Step 1.2, stage three would set 144.
            int fell = StagesOn ? Mathf.Max(0, phase - 1) : 0;
            float hit = Thogn.Hit * Mathf.Pow(Step, fell);
            bool late = LateOn;
            // Work is done only when the stage, the damage or the late switch has changed.
            if (_armedFor == phase && Mathf.Approximately(_armedHit, hit) && _armedLate == late)
            {
                return;
            }
            _armedFor = phase;
            _armedHit = hit;
            _armedLate = late;
            // With the late attacks on, the fire shower and the ice ring come in once his health is
            // down to the third stage's share; with them off they are all but never used.
            float produce = late ? ThirdAt / 100f : 0.0001f;
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData attack = _mine[i];
                int kind = _mineKind[i];
                HitData.DamageTypes damage = _mineDamage[i];
                float total = damage.GetTotalDamage();
                if (total > 0f)
                {
                    // Scales the damages recorded in Own so that their total becomes hit times
                    // this attack's share; an attack with no damage keeps its values.
                    damage.Modify(hit * Thogn.Shares[kind] / total);
                    attack.m_shared.m_damages = damage;
                }
                // Kinds 3 and 4 get produce as the AI's health ceiling; with ThirdAt 30 it is 0.3.
                if (kind == 3 || kind == 4)
                {
                    attack.m_shared.m_aiMaxHealthPercentage = produce;
                }
            }
            Plugin.Detail(
                "Thogn's " + _mine.Count + " attacks are set for stage " + phase + ": his hardest " +
                "cast lands " + Mathf.RoundToInt(hit) + (late
                    ? ", and the fire shower and the ice ring come in at " + ThirdAt + " percent health."
                    : ", and the fire shower and the ice ring stay put away."));
        }

        /// <summary>
        /// Parallel lists indexed together: the item, its kind from Thogn.ArmIndex, and its damages
        /// as first taken.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<int> _mineKind = new List<int>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();

        private void Own()
        {
            if (_took)
            {
                return;
            }
            Inventory backpack = _humanoid.GetInventory();
            List<ItemDrop.ItemData> items = backpack == null ? null : backpack.GetAllItems();
            if (items == null || items.Count == 0)
            {
                return;
            }
            foreach (ItemDrop.ItemData item in items)
            {
                // Items missing shared data or a drop prefab are skipped.
                if (item == null || item.m_shared == null || item.m_dropPrefab == null)
                {
                    continue;
                }
                // Only items that Thogn.ArmIndex matches by drop prefab name are taken.
                int kind = Thogn.ArmIndex(item.m_dropPrefab.name);
                if (kind < 0)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData apart = Thogn.Apart(item.m_shared);
                if (apart == null)
                {
                    continue;
                }
                // The item is given the SharedData returned by Thogn.Apart, and that object is
                // what Rearm changes afterwards.
                item.m_shared = apart;
                _mine.Add(item);
                _mineKind.Add(kind);
                _mineDamage.Add(apart.m_damages);
            }
            // Stays false when nothing matched, so the next Rearm scans again.
            _took = _mine.Count > 0;
        }

        // --- the Dverger he calls --------------------------------------------------------------
        /// <summary>
        /// The living ones carrying his mark near him: the seekers when seekers is true, otherwise
        /// the guards and menders.
        /// </summary>
        private List<Character> Kin(bool seekers)
        {
            List<Character> found = new List<Character>();
            Vector3 here = transform.position;
            foreach (Character who in Character.GetAllCharacters())
            {
                // Skips the dead and Thogn himself.
                if (who == null || who.IsDead() || who == _character)
                {
                    continue;
                }
                string name = Utils.GetPrefabName(who.gameObject);
                bool seeker = name == SeekerName;
                // Seekers are returned only when asked for; guards and menders only when seekers
                // is false.
                if (seeker != seekers)
                {
                    continue;
                }
                if (!seeker && name != GuardName && name != MenderName)
                {
                    continue;
                }
                ZNetView view = who.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Without the mark, a creature with a matching name is not his.
                if (zdo == null || !zdo.GetBool(KinKey, false))
                {
                    continue;
                }
                // Only those within 120 units count.
                if (Vector3.Distance(who.transform.position, here) > CleanReach)
                {
                    continue;
                }
                found.Add(who);
            }
            return found;
        }

        private void Tally()
        {
            // Counts at most every 2 seconds, since Kin walks every character.
            if (Time.time < _nextKin)
            {
                return;
            }
            _nextKin = Time.time + 2f;
            _menders = 0;
            Vector3 here = transform.position;
            foreach (Character who in Kin(false))
            {
                // Only menders within MendReach, 25 units, count toward his healing.
                if (Utils.GetPrefabName(who.gameObject) == MenderName
                    && Vector3.Distance(who.transform.position, here) <= MendReach)
                {
                    _menders++;
                }
            }
        }

        private void Answer(ZDO zdo)
        {
            // Once per fight: the bit is set before spawning, so a call that fails is not
            // repeated.
            if (!TowersOn || (zdo.GetInt(CalledKey, (int)0) & KinAllies) != 0)
            {
                return;
            }
            zdo.Set(CalledKey, zdo.GetInt(CalledKey, (int)0) | KinAllies);
            GameObject guard = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(GuardName);
            GameObject mender = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(MenderName);
            if (guard == null && mender == null)
            {
                if (!_saidNoKin)
                {
                    _saidNoKin = true;
                    Plugin.Log.LogWarning(
                        "Thogn called the towers but none of his Dverger are in this world's prefab " +
                        "list, so nobody came. Everything else is unaffected.");
                }
                return;
            }
            int count = Allies;
            // When BossScaling applies, the count is multiplied by its summons factor and kept
            // within 1 to 12; for example, 3 times 2 gives 6.
            if (BossScaling.Counts(_character))
            {
                count = Mathf.Clamp(Mathf.RoundToInt(count * BossScaling.Summons(_character, transform.position)), 1, 12);
            }
            // They face his current target, or him when he has none.
            Character aim = _ai == null ? null : _ai.GetTargetCreature();
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Every third one, starting with the first, is a mender when that prefab exists;
                // the rest are guards, or menders if there is no guard. With a count of 3: mender,
                // guard, guard.
                GameObject prefab = (i % 3) == 0 && mender != null ? mender : (guard != null ? guard : mender);
                // Placed around him, 4 to 7 units out.
                Vector3 spot = Around(i, count, 4f, 7f);
                Quaternion facing = Quaternion.LookRotation(
                    GravejarlAltar.Flat((aim == null ? transform.position : aim.transform.position) - spot));
                Character kin = Spawn(prefab, spot, facing, KinAllies);
                if (kin != null)
                {
                    made++;
                }
            }
            if (made > 0)
            {
                // The arrival is carried to every client once, not once per Dverger.
                Tell(KinAllies, Vector3.zero);
                Plugin.Detail("Thogn is answered by " + made + " Dverger out of the towers.");
            }
        }

        private Vector3 Around(int i, int many, float near, float far)
        {
            // Spreads the i-th of many evenly around a circle with up to 0.3 radians of jitter;
            // for example, i 1 of 4 sits near a quarter turn.
            float ring = (i * (2f * Mathf.PI / Mathf.Max(1, many))) + UnityEngine.Random.Range(-0.3f, 0.3f);
            Vector3 spot = transform.position
                + (new Vector3(Mathf.Cos(ring), 0f, Mathf.Sin(ring)) * UnityEngine.Random.Range(near, far));
            float ground;
            // Ground height is used only when it lies within 6 units of his own height; otherwise
            // the spot sits 0.3 above his level.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out ground, 1000)
                && Mathf.Abs(ground - transform.position.y) < 6f)
            {
                spot.y = ground;
            }
            else
            {
                spot.y = transform.position.y + 0.3f;
            }
            return spot;
        }

        private Character Spawn(GameObject prefab, Vector3 spot, Quaternion facing, int kind)
        {
            if (prefab == null)
            {
                return null;
            }
            // Every client shows the arrival at this spot.
            Tell(kind, spot);
            // Instantiated by the owner, and the mark is written to its ZDO right away so that Kin
            // can find it later.
            GameObject made = Instantiate(prefab, spot, facing);
            if (made == null)
            {
                return null;
            }
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(KinKey, true);
            }
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Set to hunt players as soon as it arrives.
                ai.SetHuntPlayer(true);
            }
            return made.GetComponent<Character>();
        }

        private void Mend()
        {
            if (!TowersOn || Time.time < _nextMend)
            {
                return;
            }
            // Heals once per second while at least one mender is near; more menders do not heal
            // more. With the default 0.3 and 10000 max health, each tick gives 30.
            _nextMend = Time.time + 1f;
            float share = MendShare;
            if (_menders <= 0 || share <= 0f || _character.GetHealth() >= _character.GetMaxHealth())
            {
                return;
            }
            _character.Heal(_character.GetMaxHealth() * share * MendEvery, true);
            Tell(KinMend, Chest);
        }

        private void Leave(ZDO zdo)
        {
            // Bit 2 on CalledKey is set before dismissing, so the Dverger leave once per fight.
            if ((zdo.GetInt(CalledKey, (int)0) & 2) != 0)
            {
                return;
            }
            zdo.Set(CalledKey, zdo.GetInt(CalledKey, (int)0) | 2);
            // Only guards and menders go; seekers stay.
            int gone = Dismiss(Kin(false));
            // Reset so that Tally's last count no longer reads as menders near him.
            _menders = 0;
            if (gone > 0)
            {
                Plugin.Detail("Thogn's " + gone + " Dverger leave him at the third stage.");
            }
        }

        private int Dismiss(List<Character> who)
        {
            int left = 0;
            if (ZNetScene.instance == null)
            {
                return left;
            }
            foreach (Character kin in who)
            {
                ZNetView view = kin == null ? null : kin.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // Takes ownership of each one it does not already own before destroying it through
                // ZNetScene.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }
                // Every client shows the departure where the Dverger stood.
                if (_view != null && _view.IsValid())
                {
                    Tell(KinLeave, kin.transform.position);
                }
                ZNetScene.instance.Destroy(kin.gameObject);
                left++;
            }
            return left;
        }

        /// <summary>
        /// Seekers this owner spawned; the dead are pruned before each wave to cap how many are
        /// alive at once.
        /// </summary>
        private readonly List<Character> _seekers = new List<Character>();

        private void Swarm(int phase)
        {
            if (!SeekersOn || Time.time < _nextSeekers)
            {
                return;
            }
            Character aim = _ai == null ? null : _ai.GetTargetCreature();
            // No wave without a target, and the timer is not reset, so the wave comes as soon as a
            // target appears.
            if (aim == null)
            {
                return;
            }
            // The timer restarts before the cap is checked, so a full stage still waits 30 seconds
            // before trying again.
            _nextSeekers = Time.time + SeekerEvery;
            if (phase != _seekerStage)
            {
                _seekerStage = phase;
                _seekersCalled = 0;
            }
            _seekers.RemoveAll(delegate(Character one) { return one == null || one.IsDead(); });
            int limit = SeekerCap;
            int wave = SeekerWave;
            if (BossScaling.Counts(_character))
            {
                float times = BossScaling.Summons(_character, transform.position);
                wave = Mathf.Max(1, Mathf.RoundToInt(wave * times));
                // Scaling can raise the limit but never lowers it below SeekerCap.
                limit = Mathf.Max(limit, Mathf.RoundToInt(limit * times));
            }
            // Room is bounded by the living seekers and by those already called this stage. With
            // limit 6 and wave 3, two waves fill the stage and no more come even after all have
            // died.
            int room = Mathf.Min(limit - _seekers.Count, limit - _seekersCalled);
            if (room <= 0)
            {
                return;
            }
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(SeekerName);
            if (prefab == null)
            {
                if (!_saidNoSeeker)
                {
                    _saidNoSeeker = true;
                    Plugin.Log.LogWarning(
                        "Thogn's silence was answered but his seekers are not in this world's prefab " +
                        "list, so nothing came. Everything else is unaffected.");
                }
                return;
            }
            int count = Mathf.Min(wave, room);
            int made = 0;
            for (int i = 0; i < count; i++)
            {
                // Placed 8 to 13 units around him and turned toward his target.
                Vector3 spot = Around(i, count, 8f, 13f);
                Character kin = Spawn(prefab, spot, Quaternion.LookRotation(
                    GravejarlAltar.Flat(aim.transform.position - spot)), KinSeekers);
                if (kin == null)
                {
                    continue;
                }
                _seekers.Add(kin);
                _seekersCalled++;
                made++;
            }
            if (made > 0)
            {
                Tell(KinSeekers, Vector3.zero);
                Plugin.Detail(
                    "Thogn's silence is answered by " + made + " seekers, " + _seekersCalled + " of "
                    + limit + " this stage.");
            }
        }

        private void Raise(ZDO zdo)
        {
            if (!WardOn || Time.time < _nextWard || ZNet.instance == null)
            {
                return;
            }
            // Needs a target; waiting without one does not push the timer on.
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }
            _nextWard = Time.time + WardWait;
            // Stores the end time in network milliseconds, which Warded compares against on every
            // client.
            zdo.Set(WardKey, (long)((ZNet.instance.GetTimeSeconds() + WardTime) * 1000.0));
            // Two calls: the chest spot plays the effect and sound, and the zero spot shows the
            // message.
            Tell(KinWard, Chest);
            Tell(KinWard, Vector3.zero);
            Plugin.Detail(
                "Thogn raises his ward for " + Mathf.RoundToInt(WardTime) + " s, keeping " +
                Mathf.RoundToInt(WardKeeps * 100f) + " percent of each blow.");
        }

        /// <summary>
        /// The ward is drawn over him for as long as it is up and taken down when it is not, so a
        /// fight without the ward raises no shield at all.
        /// </summary>
        private GameObject _bubble;

        private void Bubble()
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            // Removed as soon as the ward is off or has run out, on this client.
            if (!(WardOn && Warded()))
            {
                Unbubble();
                return;
            }
            // Made once per ward; while it stands, nothing more is done.
            if (_bubble != null)
            {
                return;
            }
            GameObject shield = BossFx.Local(WardBody, Chest, transform.rotation, 0f, 1.4f * transform.localScale.x);
            if (shield == null)
            {
                // Where the shield effect cannot be made, a plain light marks the ward instead.
                shield = new GameObject("MP_ThognWardLight");
                shield.transform.position = Chest;
                Light glow = FxCalm.Calm(shield.AddComponent<Light>());
                glow.type = LightType.Point;
                glow.color = new Color(0.55f, 0.85f, 1f, 1f);
                glow.range = 9f;
                glow.intensity = 3f;
                glow.shadows = LightShadows.None;
            }
            // ThognWard is added to either object, and parenting keeps it on him as he moves.
            shield.AddComponent<ThognWard>();
            shield.transform.SetParent(transform, true);
            _bubble = shield;
        }

        private void Unbubble()
        {
            if (_bubble != null)
            {
                UnityEngine.Object.Destroy(_bubble);
                _bubble = null;
            }
        }

        /// <summary>
        /// Sends away everyone Thogn called, without showing them leave.
        /// </summary>
        internal void SendAway()
        {
            // Marking cleared first keeps Update from clearing again when he dies.
            _cleared = true;
            // Passes true for mine whether or not this client owns his view.
            Clear(true, false);
        }

        private void Clear(bool mine, bool tell)
        {
            try
            {
                // When mine is false, nothing is removed.
                if (!mine || ZNetScene.instance == null)
                {
                    return;
                }
                // Guards, menders and seekers alike.
                List<Character> all = Kin(false);
                all.AddRange(Kin(true));
                bool say = tell && _view != null && _view.IsValid();
                int gone = 0;
                foreach (Character kin in all)
                {
                    ZNetView view = kin == null ? null : kin.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }
                    if (!view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    if (say)
                    {
                        Tell(KinLeave, kin.transform.position);
                    }
                    ZNetScene.instance.Destroy(kin.gameObject);
                    gone++;
                }
                // Forgets the tracked seekers; the count called this stage is kept.
                _seekers.Clear();
                if (gone > 0)
                {
                    Plugin.Detail("Thogn is gone, and the " + gone + " who answered him went with him.");
                }
            }
            catch (Exception exception)
            {
                // An exception during removal is logged and not rethrown, so the caller carries
                // on.
                Plugin.Detail("Those who answered Thogn could not all be sent away: " + exception.Message);
            }
        }
    }
}
