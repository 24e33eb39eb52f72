/*
 * Runs a boss's staged fight: a phase is stored as an int on the boss's ZDO, the owner raises it
 * as health falls, and every client reads it back to apply the local cold effect and snowstorm.
 * Only the owner retunes the boss's weapons, runs the pounce state machine and calls the wolf
 * pack. Visible moments travel as one routed RPC carrying a kind, a position and a size, and Heard
 * plays them on each client within hearing range. Pounce marks live in a static list that Pulse
 * ages from any instance's Update. RegisterPack and RegisterCold must run first, because Calling
 * finds the wolves by prefab name and Chilling stays idle until the cold effect exists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class UlfarrPowers : MonoBehaviour
    {
        #region Reading this boss the same way everywhere
        /// <summary>
        /// Each toggle is false when Ulfarr.On is off or its setting is still unbound (null). Pack,
        /// breath, burst, cold and storm also require StagesOn, so turning stages off disables them
        /// all, while the pounce depends on Ulfarr.On alone.
        /// </summary>
        private static bool StagesOn { get { return Ulfarr.On && Stages != null && Stages.Value; } }
        private static bool PounceOn { get { return Ulfarr.On && Pounce != null && Pounce.Value; } }
        private static bool PackOn { get { return StagesOn && Pack != null && Pack.Value; } }
        private static bool BreathOn { get { return StagesOn && Breath != null && Breath.Value; } }
        private static bool BurstOn { get { return StagesOn && Burst != null && Burst.Value; } }
        private static bool ColdOn { get { return StagesOn && Cold != null && Cold.Value; } }
        private static bool StormOn { get { return StagesOn && Storm != null && Storm.Value; } }
        /// <summary>
        /// Health-percentage thresholds, clamped to 5..95, with defaults of 65 and 30 while
        /// unbound.
        /// </summary>
        internal static int SecondAt { get { return SecondPhase == null ? 65 : Mathf.Clamp(SecondPhase.Value, 5, 95); } }
        /// <summary>
        /// ThirdAt is capped at SecondAt, so stage three can never begin at higher health than
        /// stage two. For example, second 40 and third 60 gives ThirdAt 40, and both stages arrive
        /// together at 40%.
        /// </summary>
        internal static int ThirdAt { get { return Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95)); } }
        /// <summary>
        /// Per-stage damage multiplier, clamped to 1..3. At the default 1.2, stage three hits 1.2^2
        /// = 1.44 times the base.
        /// </summary>
        private static float Step { get { return DamageStep == null ? 1.2f : Mathf.Clamp(DamageStep.Value, 1f, 3f); } }
        private static float PounceWait { get { return PounceRest == null ? 14f : Mathf.Clamp(PounceRest.Value, 4f, 120f); } }
        private static int PackWave { get { return PackSize == null ? 3 : Mathf.Clamp(PackSize.Value, 1, 10); } }
        private static int PackCap { get { return PackLimit == null ? 6 : Mathf.Clamp(PackLimit.Value, 1, 20); } }
        private static float BurstWait { get { return BurstRest == null ? 18f : Mathf.Clamp(BurstRest.Value, 5f, 120f); } }
        /// <summary>
        /// Effect and sound prefab names played through Show, plus an animator trigger name for the
        /// howl.
        /// </summary>
        private const string Howl = "sfx_fenring_howl";
        private const string FrostBurst = "fx_fenring_icenova";
        private const string FrostCloud = "vfx_BombBlob_explode_frost";
        private const string SnowBurst = "vfx_spawn";
        private const string Slam = "vfx_troll_groundslam";
        private const string LeapSound = "sfx_fenring_jump_start";
        private const string HowlTrigger = "attack_taunt";
        /// <summary>
        /// Clients farther than HearReach from a call's position ignore it. MarkTime is the number
        /// of seconds between the mark and the leap.
        /// </summary>
        private const float HearReach = 110f;
        private const float MarkTime = 1.1f;
        private const float PounceRadius = 4.5f;
        private const float PounceNear = 8f;
        private const float PounceFar = 32f;
        private const float PackEvery = 35f;
        private const float ColdReach = 20f;
        private const float ColdEvery = 1f;
        private const float StormReach = 80f;
        private const float CleanReach = 140f;
        private const float MarkWipeReach = 13.5f;
        private const float PounceBite = 1.25f;
        /// <summary>
        /// The values of _leap, where 0 means no pounce is under way.
        /// </summary>
        private const int PounceCharging = 1;
        private const int PounceAir = 2;
        private const int PhaseTwo = 2;
        private const int PhaseThree = 3;
        /// <summary>
        /// Minimum phases at which the pack is called and the cold applied.
        /// </summary>
        private const int StagePack = 2;
        private const int StageCold = 3;
        #endregion
        /// <summary>
        /// Cached in Awake. Any of these may be null, and Update does nothing while _character or
        /// _view is missing.
        /// </summary>
        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        private UlfarrLife _life;
        /// <summary>
        /// Last phase handed to UlfarrLife.Chill, so Chill runs only on a change. Awake sets it to
        /// 1, so stage one never triggers it.
        /// </summary>
        private int _shown;
        /// <summary>
        /// Set by Own: the inventory items whose shared data was swapped, so Tune rewrites only
        /// these.
        /// </summary>
        private bool _took;
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Signature of the last tuning applied. int.MinValue makes sure the first pass always
        /// writes.
        /// </summary>
        private int _tuned = int.MinValue;
        /// <summary>
        /// _cleared makes the death cleanup run once. _wasOwner keeps the last known ownership for
        /// OnDestroy.
        /// </summary>
        private bool _cleared;
        private bool _wasOwner;
        private float _nextTune;

        /// <summary>
        /// Pounce state. _leapAt is when to jump while charging and when he jumped while airborne,
        /// _air is the saved air control (-1 when nothing is saved), and _landAt and _landSpot
        /// schedule the landing hit.
        /// </summary>
        private float _nextPounce;
        private int _leap;
        private float _leapAt;
        private Vector3 _leapTo;
        private float _air = -1f;
        private float _landAt;
        private Vector3 _landSpot;

        /// <summary>
        /// Characters this instance spawned. Dead or null entries are pruned before counting
        /// against PackCap.
        /// </summary>
        private float _nextPack;
        private readonly List<Character> _pack = new List<Character>();
        private float _nextCold;

        /// <summary>
        /// Timing section that accumulates the cost of every instance's Update together.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("UlfarrPowers.Update, every one of them");

        /// <summary>
        /// Both kinds must be registered before Calling can spawn them, since it looks them up by
        /// name in ZNetScene.
        /// </summary>
        internal static void RegisterPack()
        {
            Breed(WolfName, WolfSource, "ulfarr_wolf_name");
            Breed(UlvName, UlvSource, "ulfarr_ulv_name");
        }

        /// <summary>
        /// Returns early when the prefab already exists, so repeated calls never clone twice.
        /// </summary>
        private static void Breed(string name, string source, string token)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null) { return; }
            // A failed clone logs a warning and leaves just this kind out of the pack.
            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (copy == null) { Plugin.Log.LogWarning("Could not clone " + source + " for Ulfarr's " + name + ", so his pack is one kind short. Everything else is unaffected."); return; }
            Tameable tameable = copy.GetComponent<Tameable>();
            // The clone loses taming, breeding and drops. It takes the boss faction with an empty
            // group, and its AI is awake, eats nothing and never flees.
            if (tameable != null) { UnityEngine.Object.DestroyImmediate(tameable); }
            Procreation procreation = copy.GetComponent<Procreation>();
            if (procreation != null) { UnityEngine.Object.DestroyImmediate(procreation); }
            CharacterDrop drop = copy.GetComponent<CharacterDrop>();
            if (drop != null) { drop.m_drops = new List<CharacterDrop.Drop>(); }
            Character character = copy.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token(token);
                character.m_faction = Character.Faction.Boss;
                character.m_group = "";
            }
            MonsterAI ai = copy.GetComponent<MonsterAI>();
            if (ai != null) { ai.m_sleeping = false; ai.m_consumeItems = new List<ItemDrop>(); ai.m_fleeIfHurtWhenTargetCantBeReached = false; ai.m_fleeIfLowHealth = 0f; }
            CustomCreature obedient = new CustomCreature(copy, false, new CreatureConfig { Faction = Character.Faction.Boss });
            // A failed registration is logged but does not stop the other kind from being bred.
            if (!CreatureManager.Instance.AddCreature(obedient)) { Plugin.Log.LogWarning("Ulfarr's " + name + " could not be added as a creature, so his pack is one kind short. Everything else is unaffected."); }
        }

        private const string WolfSource = "Wolf";
        private const string UlvSource = "Ulv";

        /// <summary>
        /// Guarded by _coldEffect. The effect lasts 6 s, cuts health regen to a quarter and stamina
        /// regen to 60%, slows by 10%, and deals 1 freezing damage every 2 s.
        /// </summary>
        internal static void RegisterCold()
        {
            if (_coldEffect != null) { return; }
            SE_Stats cold = ScriptableObject.CreateInstance<SE_Stats>();
            cold.name = ColdName;
            cold.m_name = Loc.Token("ulfarr_cold_name");
            cold.m_tooltip = Loc.Token("ulfarr_cold_tooltip");
            cold.m_startMessage = Loc.Token("ulfarr_cold_start");
            cold.m_startMessageType = MessageHud.MessageType.TopLeft;
            cold.m_ttl = 6f;
            cold.m_healthRegenMultiplier = 0.25f;
            cold.m_staminaRegenMultiplier = 0.6f;
            cold.m_speedModifier = -0.1f;
            cold.m_tickInterval = 2f;
            cold.m_healthPerTick = -1f;
            cold.m_hitType = HitData.HitType.Freezing;
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cold, false))) { Plugin.Log.LogWarning("Ulfarr's cold could not be added to the game, so his last stage chills nobody. Everything else is unaffected."); return; }
            // The effect and hash are stored only after registration succeeds, so Chilling does
            // nothing if it failed.
            _coldEffect = cold;
            _coldHash = ColdName.GetStableHashCode();
        }

        private static SE_Stats _coldEffect;
        private static int _coldHash;
        /// <summary>
        /// Instance ID of the boss currently forcing the storm, or 0 when none; only one boss can
        /// hold it at a time. The two flags limit each warning to once per run.
        /// </summary>
        private static int _stormHolder;
        private static bool _saidNoPack;
        private static bool _saidNoStorm;

        /// <summary>
        /// First pounce no sooner than 8 s after spawn. The first pack check comes after 2 s, but
        /// Calling still waits for stage two.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();
            _life = GetComponent<UlfarrLife>();
            _shown = 1;
            _nextPounce = Time.time + 8f;
            _nextPack = Time.time + 2f;
        }

        /// <summary>
        /// Dismisses the pack using the last known ownership, releases the storm if held, and
        /// removes the mark at an unfinished pounce's target.
        /// </summary>
        private void OnDestroy()
        {
            Clear(_wasOwner);
            Calm();
            if (_leap != 0) { Wipe(_leapTo); }
        }

        private void Update()
        {
            long mark = Timing.Begin();
            try
            {
                // Pulse is static and depends only on Time.time, so marks keep ageing whichever
                // boss instance runs it.
                if (_character == null || _view == null || !_view.IsValid()) { return; }
                Pulse();
                if (_character.IsDead())
                {
                    // Runs once on death. Pack members owned elsewhere are claimed only when this
                    // client owns the boss.
                    if (!_cleared) { _cleared = true; Clear(_view.IsOwner()); Calm(); }
                    return;
                }
                ZDO zdo = _view.GetZDO();
                if (zdo == null) { return; }
                bool owner = _view.IsOwner();
                _wasOwner = owner;
                // Everyone faces the same stage, not just the owner, so the cold and the
                // darkening around him are there on every client.
                int phase = zdo.GetInt(PhaseKey, 0);
                // A missing key reads 0 and is treated as stage one.
                if (phase < 1) { phase = 1; }
                // Only the owner advances the stage, and only upward, so healing never returns him
                // to an earlier stage. At 50% health with the defaults, Wanted gives 2.
                if (owner && StagesOn)
                {
                    int wanted = Wanted();
                    if (wanted > phase)
                    {
                        phase = wanted;
                        zdo.Set(PhaseKey, phase);
                        Announce(phase);
                    }
                }
                // Non-owners pick up the change here through the ZDO.
                if (phase != _shown) { _shown = phase; if (_life != null) { _life.Chill(phase); } }
                Chilling(phase);
                Darkening(phase);
                // Tuning, pouncing and calling change the character, damage players and spawn
                // creatures, so only the owner runs them.
                if (!owner) { return; }
                Tune(phase);
                Pouncing(phase);
                Calling(phase);
            }
            finally { Timing.Add(UpdateTiming, mark); }
        }

        /// <summary>
        /// GetHealthPercentage is a fraction, scaled to 0..100. The third stage is checked first
        /// because ThirdAt never exceeds SecondAt, so 25% with the defaults gives 3.
        /// </summary>
        private int Wanted()
        {
            float health = _character.GetHealthPercentage() * 100f;
            if (health <= ThirdAt) { return 3; }
            if (health <= SecondAt) { return 2; }
            return 1;
        }

        // -----------------------------------------------------------------------------------------
        // Being heard.
        //
        // One RPC, seven meanings: sent to everyone including us, and handled in-process when
        // ZRoutedRpc is not there, so a lone host still hears it.

        internal static void Say(int kind, Vector3 at, float size)
        {
            // The write order of kind, position and size must match the read order in Heard.
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(at);
            pkg.Write(size);
            // With no routed RPC, the package is rewound to the start and handled directly
            // in-process.
            if (ZRoutedRpc.instance == null) { pkg.SetPos(0); Heard(0, pkg); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CallRpc, new object[] { pkg });
        }

        internal static void Heard(long sender, ZPackage pkg)
        {
            // The sender argument is not used. A truncated or malformed package is dropped
            // silently.
            if (pkg == null || BossFx.NoScreen()) { return; }
            int kind;
            Vector3 at;
            float size;
            try
            {
                kind = pkg.ReadInt();
                at = pkg.ReadVector3();
                size = pkg.ReadSingle();
            }
            catch (Exception) { return; }
            Player me = Player.m_localPlayer;
            if (me == null || !Ulfarr.On) { return; }
            // Nothing plays for a client with no local player, with the boss disabled, or more
            // than 110 m from the call.
            if (Vector3.Distance(me.transform.position, at) > HearReach) { return; }
            switch (kind)
            {
                case CallRise:
                    Show(Howl, at); Show(FrostBurst, at); Show(SnowBurst, at);
                    break;
                case CallStageTwo:
                    Show(Howl, at); Show(FrostBurst, at);
                    Tell(MessageHud.MessageType.Center, "ulfarr_stage_two");
                    break;
                case CallStageThree:
                    Show(Howl, at); Show(FrostBurst, at); Show(FrostCloud, at);
                    Tell(MessageHud.MessageType.Center, "ulfarr_stage_three");
                    if (ColdOn) { Tell(MessageHud.MessageType.TopLeft, "ulfarr_cold_warn"); }
                    break;
                case CallMark:
                {
                    // The round sonar many of our bosses throw on the ground, in his one. Lands
                    // on everybody's client, and the seconds between now and the pounce are the
                    // seconds there is to move.
                    Marks.Add(new Mark { Look = BossLooks.TakeMark(at, Mathf.Clamp(size, 1f, 12f), new Color(0.55f, 0.85f, 1f, 1f)), At = at, Born = Time.time, Lands = Time.time + MarkTime + 2.2f });
                    break;
                }
                case CallLeap:
                    // His own start sound again, so the dash is a noise on everybody's client and
                    // not one animation somebody on the ground nearly missed.
                    Show(LeapSound, at);
                    break;
                case CallLand:
                    Show(Slam, at); Show(FrostBurst, at);
                    // Removes every mark within MarkWipeReach of the landing point on this client.
                    Wipe(at);
                    break;
                case CallPack:
                    Show(Howl, at);
                    Tell(MessageHud.MessageType.Center, "ulfarr_pack_call");
                    break;
            }
        }

        private static void Show(string name, Vector3 at) { BossFx.Local(name, at, Quaternion.identity, 8f, 1f); }

        private static void Tell(MessageHud.MessageType where, string token)
        {
            if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(where, Loc.Token(token)); }
        }

        // His marks: carried in one static list and pulsed from one Update.

        private static readonly List<Mark> Marks = new List<Mark>();

        private sealed class Mark
        {
            public BossLooks.MarkLook Look;
            public Vector3 At;
            public float Born;
            public float Lands;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Distance is horizontal only, and each
        /// removed look is handed back through PutMark.
        /// </summary>
        private static void Wipe(Vector3 near)
        {
            if (Marks.Count == 0) { return; }
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                if (Utils.DistanceXZ(Marks[i].At, near) > MarkWipeReach) { continue; }
                BossLooks.PutMark(Marks[i].Look);
                Marks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Expired marks are handed back. The rest get a 0..1 progress over MarkTime + 1.2 = 2.3 s,
        /// so 1.15 s after creation a mark is at 0.5.
        /// </summary>
        private static void Pulse()
        {
            if (Marks.Count == 0) { return; }
            float now = Time.time;
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                Mark mark = Marks[i];
                if (now >= mark.Lands) { BossLooks.PutMark(mark.Look); Marks.RemoveAt(i); continue; }
                BossLooks.Pulse(mark.Look, Mathf.Clamp01((now - mark.Born) / (MarkTime + 1.2f)), now);
            }
        }

        // Stage two or three: we howl, and his pack is called soon after.
        private void Announce(int phase)
        {
            // The phase decides which call every client plays.
            Say(phase >= PhaseThree ? CallStageThree : CallStageTwo, transform.position, 0f);
            if (_anim != null) { _anim.SetTrigger(HowlTrigger); }
            // The pack comes about 2 s after entering stage two or three, rather than waiting out
            // the 35 s interval.
            if (phase >= StagePack) { _nextPack = Time.time + 2f; }
            Plugin.Log.LogInfo("Ulfarr steps into stage " + phase + (phase >= PhaseThree ? ", the Fires Go Out." : ", the Pack."));
        }

        #region His claws get harder with the stage, and he gives the cold back with the storm

        /// <summary>
        /// Swaps each item's shared data for what Ulfarr.Apart returns, skipping items where it
        /// returns null. If nothing was swapped, _took stays false and Tune retries every second.
        /// </summary>
        private void Own()
        {
            if (_took || _humanoid == null) { return; }
            Inventory inv = _humanoid.GetInventory();
            List<ItemDrop.ItemData> all = inv != null ? inv.GetAllItems() : null;
            if (all == null || all.Count == 0) { return; }
            foreach (ItemDrop.ItemData item in all)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) { continue; }
                ItemDrop.ItemData.SharedData mine = Ulfarr.Apart(item.m_shared);
                if (mine == null) { continue; }
                item.m_shared = mine;
                _mine.Add(item);
            }
            _took = _mine.Count > 0;
        }

        /// <summary>
        /// Runs at most once a second.
        /// </summary>
        private void Tune(int phase)
        {
            if (Time.time < _nextTune) { return; }
            _nextTune = Time.time + 1f;
            Own();
            if (!_took) { return; }
            // Off, the first stage sets every claw back.
            float boost = StagesOn ? Mathf.Pow(Step, phase - 1) : 1f;
            float hit = Ulfarr.Hit * boost;
            bool cold = StagesOn && phase >= PhaseTwo;
            bool breath = BreathOn && phase >= PhaseTwo;
            bool burst = BurstOn && phase >= PhaseThree;
            // Packs the tuning into one int. The rounded tenths of hit are multiplied by 8,
            // leaving the low three bits for the cold, breath and burst flags, and the burst wait
            // is added in units of 100000. For example, hit 60 with cold and breath and a wait of
            // 18 gives 4800 + 3 + 1800000 = 1804803. Nothing is rewritten until this changes.
            int sense = Mathf.RoundToInt(hit * 10f) * 8 + (cold ? 1 : 0) + (breath ? 2 : 0) + (burst ? 4 : 0) + Mathf.RoundToInt(BurstWait) * 100000;
            if (sense == _tuned) { return; }
            _tuned = sense;
            foreach (ItemDrop.ItemData item in _mine)
            {
                if (item == null || item.m_shared == null || item.m_dropPrefab == null) { continue; }
                string prefab = item.m_dropPrefab.name;
                // Only items with a nonzero share get their damages rebuilt.
                if (Ulfarr.ShareOf(prefab) > 0f) { item.m_shared.m_damages = Ulfarr.Bite(prefab, hit, cold); }
                // The breath and burst items get 1 when allowed at this stage and 0 when not. The
                // burst item also takes the configured wait as its AI attack interval.
                if (prefab == "MP_Ulfarr_Breath") { item.m_shared.m_aiMaxHealthPercentage = breath ? 1f : 0f; }
                else if (prefab == "MP_Ulfarr_Burst") { item.m_shared.m_aiMaxHealthPercentage = burst ? 1f : 0f; item.m_shared.m_aiAttackInterval = BurstWait; }
            }
            Plugin.Detail("Ulfarr's claws land " + Mathf.RoundToInt(hit) + " before armour at stage " + phase + (cold ? ", a third of it frost" : "") + (breath ? ", his breath is loose" : "") + (burst ? ", and the frost burst is loose" : "") + ".");
        }
        #endregion
        // Around eight to thirty-two metres off. Off anyone in melee range he has the claws
        // above, and too far off he closes rather than leaps.
        private Player Furthest()
        {
            // Picks the living, non-ghost player farthest away within 8..32 m horizontally. Ties
            // keep the first found, and the result is null when nobody qualifies.
            Player best = null;
            float bestDistance = 0f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || player.InGhostMode()) { continue; }
                float distance = Utils.DistanceXZ(player.transform.position, transform.position);
                if (distance < PounceNear || distance > PounceFar || distance <= bestDistance) { continue; }
                bestDistance = distance;
                best = player;
            }
            return best;
        }

        // The pounce: a mark first — the round sonar, on everybody's screen — and the dash a
        // second later. The dash is a forced jump at the mark, and our own hit around where it
        // lands.
        private void Pouncing(int phase)
        {
            // States are handled in order: pending landing, charging, airborne, idle. While a
            // landing is pending, nothing else runs.
            if (_landAt > 0f)
            {
                if (Time.time >= _landAt) { _landAt = 0f; Land(phase); }
                return;
            }
            if (_leap == PounceCharging)
            {
                if (Time.time < _leapAt) { return; }
                if (!_character.IsOnGround() || _character.IsStaggering() || _character.InAttack())
                {
                    // If he cannot leap within 1.5 s of the planned time, the pounce is dropped,
                    // retried in 4 s, and its mark wiped.
                    if (Time.time > _leapAt + 1.5f) { _leap = 0; _nextPounce = Time.time + 4f; Wipe(_leapTo); }
                    return;
                }
                Vector3 body = transform.position;
                Vector3 step = _leapTo - body;
                float rise = step.y;
                step.y = 0f;
                float run = step.magnitude;
                // Flight time is the horizontal run divided by 16, clamped to 0.9..1.7 s. A 24 m
                // run takes 1.5 s at 16 m/s.
                float time = Mathf.Clamp(run / 16f, 0.9f, 1.7f);
                float fall = Mathf.Abs(Physics.gravity.y);
                Vector3 impulse = step / time;
                // The vertical speed reaches the target height at that time. With no rise, gravity
                // 9.81 and 1.5 s, that is 0.5 * 9.81 * 1.5 = 7.36 m/s.
                impulse.y = (rise + 0.5f * fall * time * time) / time;
                if (run > 0.5f)
                {
                    transform.rotation = Quaternion.LookRotation(step.normalized);
                    _character.SetLookDir(step.normalized);
                }
                // Air control is saved and zeroed so the arc cannot be steered, then restored on
                // touching down.
                _air = _character.m_airControl;
                _character.m_airControl = 0f;
                _character.ForceJump(impulse, true);
                Say(CallLeap, body, 0f);
                _leap = PounceAir;
                _leapAt = Time.time;
                return;
            }
            if (_leap == PounceAir)
            {
                float since = Time.time - _leapAt;
                // He must be airborne for at least 0.35 s, and touching ground or 3.5 s in the air
                // ends the leap.
                if (since < 0.35f || (!_character.IsOnGround() && since < 3.5f)) { return; }
                _leap = 0;
                if (_air >= 0f) { _character.m_airControl = _air; _air = -1f; }
                // The cooldown shrinks by 1.15 per stage: the default 14 s becomes 14 / 1.3225 ≈
                // 10.6 s at stage three.
                float wait = PounceWait / (StagesOn ? Mathf.Pow(1.15f, phase - 1) : 1f);
                _nextPounce = Time.time + wait;
                // The hit lands 0.2 s later at the touchdown spot. The landing call, sent now,
                // carries PounceReach as its size.
                _landAt = Time.time + 0.2f;
                _landSpot = transform.position;
                Say(CallLand, _landSpot, PounceReach);
                return;
            }
            if (!PounceOn || Time.time < _nextPounce) { return; }
            // Pounces only with a target, on the ground, and not attacking, staggering or
            // swimming.
            if (_ai == null || _ai.GetTargetCreature() == null || !_character.IsOnGround() || _character.InAttack() || _character.IsStaggering() || _character.IsSwimming()) { return; }
            Player far = Furthest();
            // No player in range, so he checks again in 2 s.
            if (far == null) { _nextPounce = Time.time + 2f; return; }
            _leapTo = far.transform.position;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(_leapTo, out float ground, 1000))
            {
                // Aims at the ground under the player, but never more than 3 m below them.
                _leapTo.y = Mathf.Max(ground, _leapTo.y - 3f);
            }
            _leap = PounceCharging;
            // Leaps MarkTime after the mark goes out, which is the time players have to move.
            _leapAt = Time.time + MarkTime;
            Say(CallMark, _leapTo, PounceRadius);
        }

        /// <summary>
        /// 4.5 m, scaled by the boss's x scale over 1.5 and never below 4.5. A scale of 3 gives 9
        /// m.
        /// </summary>
        private float PounceReach { get { return PounceRadius * Mathf.Max(1f, transform.localScale.x / 1.5f); } }

        /// <summary>
        /// The hit is Hit x 1.25 x the stage boost, applied to players within 90% of PounceReach by
        /// full 3D distance.
        /// </summary>
        private void Land(int phase)
        {
            Vector3 here = _landSpot;
            float boost = StagesOn ? Mathf.Pow(Step, phase - 1) : 1f;
            float hit = Ulfarr.Hit * PounceBite * boost;
            bool cold = StagesOn && phase >= PhaseTwo;
            float reach = PounceReach;
            float body = reach * 0.9f;
            int hurt = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) { continue; }
                if (Vector3.Distance(player.transform.position, here) > body) { continue; }
                Vector3 away = player.transform.position - here;
                away.y = 0f;
                HitData damage = new HitData();
                // With cold, 65% of the hit is split 60/40 slash/blunt and 35% is frost. A hit of
                // 100 gives 39 slash, 26 blunt and 35 frost.
                float each = cold ? hit * 0.65f : hit;
                damage.m_damage.m_slash = each * 0.6f;
                damage.m_damage.m_blunt = each * 0.4f;
                damage.m_damage.m_frost = cold ? hit * 0.35f : 0f;
                damage.m_pushForce = 90f;
                damage.m_point = player.GetCenterPoint();
                // Pushes outward with a slight upward tilt, or straight up for a player standing
                // exactly on the spot.
                damage.m_dir = away.sqrMagnitude > 0.01f ? (away.normalized + Vector3.up * 0.3f).normalized : Vector3.up;
                damage.m_dodgeable = true;
                damage.m_blockable = true;
                damage.m_hitType = HitData.HitType.EnemyHit;
                damage.SetAttacker(_character);
                player.Damage(damage);
                hurt++;
            }
            Plugin.Detail("Ulfarr lands his pounce for " + Mathf.RoundToInt(hit) + " before armour within " + reach.ToString("0.0") + " m, and " + hurt + " player(s) stood in it.");
        }
        #region Running a wolf pack, and a snowstorm that isn't on screen forever
        private void Calling(int phase)
        {
            // Needs the pack toggle, stage two or later, and the timer.
            if (!PackOn || phase < StagePack || Time.time < _nextPack) { return; }
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            if (target == null) { return; }
            // The timer is reset before the remaining checks, so a full pack or a failed spawn
            // still waits the full 35 s.
            _nextPack = Time.time + PackEvery;
            _pack.RemoveAll(one => one == null || one.IsDead());
            int room = PackCap - _pack.Count;
            if (room <= 0) { return; }
            int wave = PackWave;
            // Boss scaling can change the wave but keeps at least one, and the room left under
            // PackCap caps it afterwards.
            if (BossScaling.Counts(_character)) { wave = Mathf.Max(1, Mathf.RoundToInt(wave * BossScaling.Summons(_character, transform.position))); }
            wave = Mathf.Min(wave, room);
            GameObject wolf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WolfName) : null;
            GameObject ulv = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(UlvName) : null;
            // Neither prefab found: a single warning per run, and nothing spawns.
            if (wolf == null && ulv == null) { if (!_saidNoPack) { _saidNoPack = true; Plugin.Log.LogWarning("Ulfarr howled for his pack but neither his wolves nor his Ulvs are in this world's prefab list, so nothing came. Everything else is unaffected."); } return; }
            int made = 0;
            // Allows up to four tries per member. Each try is a random spot 9..15 m away, skipped
            // when it has no ground or lies more than 8 m above or below him.
            for (int i = 0; i < wave * 4 && made < wave; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 spot = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(9f, 15f);
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000)) { continue; }
                if (Mathf.Abs(ground - transform.position.y) > 8f) { continue; }
                spot.y = ground;
                // Every third spawn is an Ulv when one exists, the rest wolves, or all Ulvs when
                // there is no wolf. A wave of 3 gives wolf, wolf, Ulv, each facing the target.
                GameObject made1 = UnityEngine.Object.Instantiate(made % 3 == 2 && ulv != null || wolf == null ? ulv : wolf, spot, Quaternion.LookRotation(GravejarlAltar.Flat(target.transform.position - spot)));
                if (made1 == null) { continue; }
                made++;
                ZNetView netView = made1.GetComponent<ZNetView>();
                // The ZDO flag lets Dismiss find pack members even after a restart.
                if (netView != null && netView.IsValid()) { netView.GetZDO().Set(PackKey, true); }
                Character character = made1.GetComponent<Character>();
                if (character != null) { _pack.Add(character); }
                MonsterAI ai = made1.GetComponent<MonsterAI>();
                if (ai != null) { ai.SetHuntPlayer(true); }
                BossFx.Everyone(SnowBurst, spot);
            }
            if (made <= 0) { return; }
            if (_anim != null && !_character.InAttack()) { _anim.SetTrigger(HowlTrigger); }
            // The size field carries the number spawned.
            Say(CallPack, transform.position, made);
            Plugin.Detail("Ulfarr howls and " + made + " of his pack come out of the snow, " + _pack.Count + " of " + PackCap + " standing.");
        }

        // The cold of his last stage, put on the local player near him once a second and
        // taken off again by a campfire or by burning.
        private void Chilling(int phase)
        {
            // Runs on every client, once a second, for its own local player only.
            if (Time.time < _nextCold) { return; }
            _nextCold = Time.time + ColdEvery;
            Player player = Player.m_localPlayer;
            if (player == null || _coldEffect == null || _coldHash == 0) { return; }
            if (!ColdOn || phase < StageCold || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > ColdReach) { return; }
            SEMan man = player.GetSEMan();
            if (man == null) { return; }
            // A campfire or burning removes the cold and skips reapplying it that second.
            if (man.HaveStatusEffect(SEMan.s_statusEffectCampFire) || man.HaveStatusEffect(SEMan.s_statusEffectBurning)) { man.RemoveStatusEffect(_coldHash, true); return; }
            // The icon is filled in lazily from the freezing effect, through IconVariants, falling
            // back to the freezing icon itself.
            if (_coldEffect.m_icon == null && ObjectDB.instance != null)
            {
                StatusEffect framed = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFreezing);
                if (framed != null) { _coldEffect.m_icon = IconVariants.For(_coldEffect.name, framed.m_icon) ?? framed.m_icon; }
            }
            // Re-added each second with its time reset, so it lingers up to 6 s after the player
            // leaves the 20 m range.
            man.AddStatusEffect(_coldHash, true);
        }

        // A snowstorm over the fight at his last stage, for a local player near him and
        // outdoors, taken from the first of the skies he knows that this build has. Ours alone,
        // and put back when he is dead or the player leaves it.
        private void Darkening(int phase)
        {
            // A failure of any condition releases the storm if this boss holds it.
            Player player = Player.m_localPlayer;
            bool ours = _stormHolder == GetInstanceID();
            if (!StormOn || phase < PhaseThree || player == null || player.InInterior() || EnvMan.instance == null || ForcedEnv == null || Vector3.Distance(player.transform.position, transform.position) > StormReach) { if (ours) { Calm(); } return; }
            // Another boss already holds the storm.
            if (_stormHolder != 0 && !ours) { return; }
            // Reads EnvMan's private forced-environment field through the field reference,
            // treating null as empty.
            string set = ForcedEnv != null ? ForcedEnv(EnvMan.instance) ?? "" : "";
            // While holding the storm, reapplies it if something cleared the forced sky.
            if (ours) { if (set.Length == 0) { EnvMan.instance.SetForceEnvironment(_ourStorm); } return; }
            // Never overrides a sky that something else has forced.
            if (set.Length > 0) { return; }
            string storm = null;
            // Takes the first name in Storms that this EnvMan defines.
            foreach (string candidate in Storms)
            {
                foreach (EnvSetup env in EnvMan.instance.m_environments)
                {
                    if (env != null && env.m_name == candidate) { storm = candidate; break; }
                }
                if (storm != null) { break; }
            }
            if (storm == null) { if (!_saidNoStorm) { _saidNoStorm = true; Plugin.Log.LogWarning("Ulfarr called a snowstorm but this build of Valheim has none of the skies he knows, so the weather stays as it is. Everything else is unaffected."); } return; }
            _ourStorm = storm;
            _stormHolder = GetInstanceID();
            EnvMan.instance.SetForceEnvironment(storm);
            Plugin.Detail("Ulfarr pulls a snowstorm over the fight: " + storm + ".");
        }

        private void Calm()
        {
            // Only the holder releases. The forced sky is cleared only if it is still this storm,
            // so a sky forced by something else stays.
            if (_stormHolder != GetInstanceID()) { return; }
            _stormHolder = 0;
            if (_ourStorm.Length > 0 && EnvMan.instance != null && ForcedEnv != null && (ForcedEnv(EnvMan.instance) ?? "") == _ourStorm) { EnvMan.instance.SetForceEnvironment(""); }
            _ourStorm = "";
        }

        private static readonly string[] Storms = new string[] { "Twilight_SnowStorm", "SnowStorm", "Twilight_Snow" };
        /// <summary>
        /// Null when the field cannot be reached, and every user checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, string> ForcedEnv = SafeAccess.FieldRef<EnvMan, string>("m_forceEnv");
        private static string _ourStorm = "";
        #endregion
        /// <summary>
        /// Clears static marks and storm ownership without handing marks back or resetting the sky.
        /// </summary>
        internal static void Forget()
        {
            Marks.Clear();
            _stormHolder = 0;
            _ourStorm = "";
        }

        // Every one of his pack near a spot, read from the key on their ZDOs, because his own
        // knowledge of what he called isn't something that comes back after a restart.
        internal static int Dismiss(Vector3 near, float reach, bool claim)
        {
            // Returns how many pack members were destroyed, or 0 without a ZNetScene.
            int done = 0;
            if (ZNetScene.instance == null) { return done; }
            // Walks a copy, so destroying characters does not change the list being iterated.
            foreach (Character one in new List<Character>(Character.GetAllCharacters()))
            {
                if (one == null) { continue; }
                ZNetView netView = one.GetComponent<ZNetView>();
                ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(PackKey, false) || Vector3.Distance(one.transform.position, near) > reach) { continue; }
                // Members owned by another client are skipped unless claim is set, in which case
                // ownership is claimed before destroying.
                if (!netView.IsOwner()) { if (!claim) { continue; } netView.ClaimOwnership(); }
                ZNetScene.instance.Destroy(one.gameObject);
                done++;
            }
            return done;
        }

        private void Clear(bool mine)
        {
            try
            {
                // Exceptions are caught and logged, so OnDestroy and the death path still go on to
                // Calm.
                int done = Dismiss(transform.position, CleanReach, mine);
                _pack.Clear();
                if (done > 0) { Plugin.Detail("Ulfarr is gone, and " + done + " of his pack went back into the snow with him."); }
            }
            catch (Exception exception) { Plugin.Detail("Ulfarr's pack could not all be sent away: " + exception.Message); }
        }

        #region The channel all of these share
        /// <summary>
        /// ZDO keys: an int for the stage and a bool marking pack members. CallRpc is the routed
        /// RPC name Say invokes.
        /// </summary>
        internal const string PhaseKey = "MP_UlfarrPhase";
        internal const string PackKey = "MP_UlfarrPack";
        internal const string CallRpc = "CysaRa_UlfarrCall";
        internal const string WolfName = "MP_Ulfarr_Wolf";
        internal const string UlvName = "MP_Ulfarr_Ulv";
        internal const string ColdName = "MP_UlfarrCold";
        // What was said — every one sent through the RPC and played on every client, because a
        // stage change is the whole fight seen by everybody at once.
        internal const int CallRise = 1;
        /// <summary>
        /// These values must match the cases in Heard. Say sends them with a position and a size.
        /// </summary>
        internal const int CallStageTwo = 2;
        internal const int CallStageThree = 3;
        internal const int CallMark = 4;
        internal const int CallLeap = 5;
        internal const int CallLand = 6;
        internal const int CallPack = 7;
        #endregion

        #region Settings
        /// <summary>
        /// Null until bound, and each reader above falls back to a default while unbound.
        /// </summary>
        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;
        internal static Synced<bool> Pounce;
        internal static Synced<float> PounceRest;
        internal static Synced<bool> Pack;
        internal static Synced<int> PackSize;
        internal static Synced<int> PackLimit;
        internal static Synced<bool> Breath;
        internal static Synced<bool> Burst;
        internal static Synced<float> BurstRest;
        internal static Synced<bool> Cold;
        internal static Synced<bool> Storm;
        #endregion
    }
}
