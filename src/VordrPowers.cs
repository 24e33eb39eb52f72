using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Vordr's second half. Past the first threshold his area slams leave a
    // poison pool where they land, he soaks players near him and he calls
    // creatures out of the water. Past the second every blow carries fire, fire
    // is resisted and frost hurts him more. On a rest he raises a ring of roots
    // around the fight.
    //
    // What he does, and how:
    //
    //   • owns his own copies of his attack items' shared data — the prefab's
    //     own are shared with every Vordr spawned in this session
    //   • leaves a clone of the game's `bonemass_aoe` where his slams land, with
    //     `m_useAttackSettings = false` so it reads its own damage and not the
    //     attack's, and `m_hitOwner = false` so it skips him
    //   • scales what he calls through `BossScaling`, with a cap per stage
    //   • calls `BossDirector.Mark` as a warning before the roots come up
    //   • clears the roots he raised the instant he dies
    internal sealed class VordrPowers : MonoBehaviour
    {
        // The phase he has reached, and his RPCs.
        private const string PhaseKey = "MP_VordrPhase";
        private const string StageCall = "MP_VordrStage";
        private const string CallCall = "MP_VordrCall";
        internal const string ReedKey = "MP_VordrReed";
        internal const string LeechName = "MP_Vordr_Leech";
        internal const string BlobName = "MP_Vordr_Blob";
        internal const string PoolName = "MP_VordrPool";

        private const string LeechSource = "Leech";
        private const string BlobSource = "Blob";
        private const string PoolSource = "bonemass_aoe";
        private const string RootSource = "TentaRoot";

        // Vanilla effects and sounds, fetched by name.
        private const string RiseCry = "sfx_Abomination_alerted";
        private const string WaterBurst = "fx_WaterImpact_Big";
        private const string MudBurst = "vfx_spawn";
        private const string RootBurst = "fx_gdking_rootspawn";
        private const string FireCatch = "vfx_HearthAddFuel";
        private const string FireSound = "sfx_FireAddFuel";

        // Which call a message announces.
        private const int WaterKind = 1;
        private const int ReedKind = 2;

        private const float SoakReach = 20f;
        private const float SoakEvery = 8f;
        private const float WaterEvery = 30f;
        private const int WaterWave = 3;                // before boss scaling
        private const float FireShare = 0.35f;          // share of each blow added as fire

        private const float PoolRadius = 5f;
        private const float PoolLife = 10f;
        private const float ChestHeight = 4f;
        private const float ReedReach = 30f;
        private const float CleanReach = 90f;
        private const float ReedWarn = 1.6f;

        // ===== config ==========================================================

        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<bool> Water;
        internal static Synced<int> WaterLimit;
        internal static Synced<bool> Soak;
        internal static Synced<bool> Pools;
        internal static Synced<float> PoolBite;
        internal static Synced<bool> Fire;
        internal static Synced<bool> Reeds;
        internal static Synced<float> ReedRest;
        internal static Synced<int> ReedCount;

        /// <summary>
        /// Each switch reads false when its config is unbound. Reeds do not depend on Stages, so
        /// the wall can run without the second half.
        /// </summary>
        private static bool StagesOn => Vordr.On && Stages != null && Stages.Value;
        private static bool WaterOn => StagesOn && Water != null && Water.Value;
        private static bool SoakOn => StagesOn && Soak != null && Soak.Value;
        private static bool PoolsOn => StagesOn && Pools != null && Pools.Value;
        private static bool FireOn => StagesOn && Fire != null && Fire.Value;
        private static bool ReedsOn => Vordr.On && Reeds != null && Reeds.Value;

        /// <summary>
        /// Each setting falls back to its default when unbound and is clamped to its range.
        /// Thresholds are percent of health.
        /// </summary>
        private static int SecondAt => SecondPhase == null ? 60 : Mathf.Clamp(SecondPhase.Value, 5, 95);
        /// <summary>
        /// The third threshold can never sit above the second. With 40 and 50 set, both are 40, so
        /// at 40% health he goes straight to stage three when fire is on.
        /// </summary>
        private static int ThirdAt => Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95));
        private static int WaterCap => WaterLimit == null ? 6 : Mathf.Clamp(WaterLimit.Value, 1, 30);
        private static float PoolHit => PoolBite == null ? 15f : Mathf.Clamp(PoolBite.Value, 1f, 200f);
        /// <summary>
        /// The rest is never shorter than a pool's life, 10 s, and never longer than 300 s.
        /// </summary>
        private static float ReedWait => ReedRest == null ? 40f : Mathf.Clamp(ReedRest.Value, PoolLife, 300f);
        private static int ReedLimit => ReedCount == null ? 12 : Mathf.Clamp(ReedCount.Value, 4, 24);

        // ===== the prefabs =====================================================

        internal static void RegisterKin()
        {
            Breed(LeechName, LeechSource);
            Breed(BlobName, BlobSource);
            Pool();
        }

        private static void Breed(string name, string source)
        {
            // Running this again leaves an existing clone alone.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (copy == null)
            {
                // The thing this calls is decoration. Say so and move on.
                Plugin.Log.LogWarning("Could not clone " + source + " for Vordr's " + name +
                                      ", so the water gives up one kind fewer. Everything else is unaffected.");
                return;
            }

            // Drops nothing.
            CharacterDrop drop = copy.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                drop.m_drops = new List<CharacterDrop.Drop>();
            }

            // Keeps the source's faction, or Undead if it has none.
            Character kin = copy.GetComponent<Character>();
            // A clone without a Character gets Undead.
            CreatureConfig config = new CreatureConfig { Faction = kin != null ? kin.m_faction : Character.Faction.Undead };

            CustomCreature fair = new CustomCreature(copy, false, config);
            if (!CreatureManager.Instance.AddCreature(fair))
            {
                Plugin.Log.LogWarning("Vordr's " + name + " could not be added as a creature, so the water gives up one kind fewer. Everything else is unaffected.");
            }
        }

        private static void Pool()
        {
            if (PrefabManager.Instance.GetPrefab(PoolName) != null)
            {
                return;
            }

            GameObject bone = PrefabManager.Instance.CreateClonedPrefab(PoolName, PoolSource);
            Aoe aoe = bone != null ? bone.GetComponent<Aoe>() : null;
            if (aoe == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's " + PoolSource +
                                      " for Vordr's poison pools, so his slams leave nothing behind. Everything else is unaffected.");
                return;
            }

            HitData.DamageTypes took = new HitData.DamageTypes { m_poison = PoolHit };

            // Its own damage, and nothing that hurts him or his side.
            aoe.m_useAttackSettings = false;
            aoe.m_damage = took;
            // Zeroed so a higher-level Vordr's pool bites no harder.
            aoe.m_damagePerLevel = default(HitData.DamageTypes);
            aoe.m_radius = PoolRadius;
            aoe.m_ttl = PoolLife;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitProps = false;

            if (bone.GetComponent<VordrPool>() == null)
            {
                bone.AddComponent<VordrPool>();
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(bone, false));

            Plugin.Detail("Vordr's poison pool is ready: the game's " + PoolSource + ", " +
                          Mathf.RoundToInt(PoolRadius) + " m across, " + Mathf.RoundToInt(PoolLife) + " s long, " +
                          Mathf.RoundToInt(PoolHit) + " poison each second.");
        }

        // ===== state ===========================================================

        private static bool _saidNoKin;
        private static bool _saidNoRoot;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private bool _hooked;
        private int _shown;
        private bool _took;
        private bool _cleared;
        private bool _wasOwner;

        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
        private readonly List<Attack> _mineAttack = new List<Attack>();

        private float _nextSoak;
        private float _nextWater;
        private readonly List<Character> _kin = new List<Character>();
        private float _nextReed;
        private float _reedAt;
        private Vector3 _reedCentre;
        private float _reedRadius;
        private float _reedStart;
        private readonly List<Character> _reeds = new List<Character>();
        private int _waterStage;
        private int _waterCalled;

        // One timing entry shared by every instance.
        private static readonly int UpdateTiming = Timing.Part("VordrPowers.Update, every one of them");

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();

            // Registers the RPCs once per instance.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int, int>(CallCall, Called);
            }

            // Stage one is his normal state, so Apply only runs once the shared phase first goes
            // above it. A peer that arrives late jumps straight to the shared stage in one Apply.
            _shown = 1;
            _nextReed = Time.time + 15f;
            _nextWater = Time.time + 4f;
        }

        private void OnDestroy()
        {
            // Uses the ownership seen on the last Update rather than asking the view now.
            Clear(_wasOwner);
        }

        // Runs once a frame for every instance, and is kept free of work when
        // Vordr's second half and his wall are both off.
        private void Update()
        {
            // Timing is added in the finally, so early returns are counted too.
            long begin = Timing.Begin();
            try
            {
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }

                if (_character.IsDead())
                {
                    // Once, when he dies.
                    if (!_cleared)
                    {
                        _cleared = true;
                        // On death, ownership is read now and decides whether reeds owned by other
                        // peers are claimed.
                        Clear(_view.IsOwner());
                    }
                    return;
                }

                // Comes after the death check, so his reeds are still cleared when both features
                // are off.
                if (!StagesOn && !ReedsOn)
                {
                    return;
                }

                ZDO zdo = _view.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                bool owner = _view.IsOwner();
                _wasOwner = owner;

                int shared = zdo.GetInt(PhaseKey, 0);
                // A ZDO that has no phase yet reads 0, which counts as stage one.
                int phase = shared < 1 ? 1 : shared;

                // Only the owner declares a phase change, and only upwards.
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

                // Every peer applies the shared phase once its ZDO has caught up,
                // so what each one fights is the same.
                if (phase != _shown)
                {
                    _shown = phase;
                    if (phase > 1)
                    {
                        Apply(phase);
                    }
                }

                if (!owner)
                {
                    return;
                }

                Wall();

                if (phase >= 2)
                {
                    Soaking();
                    Rising(phase);
                }
            }
            finally
            {
                Timing.Add(UpdateTiming, begin);
            }
        }

        private int Wanted()
        {
            float health = _character.GetHealthPercentage() * 100f;
            // Stage three needs fire on. Without it he stays at stage two however low his health
            // falls.
            if (health <= ThirdAt && FireOn)
            {
                return 3;
            }
            return health <= SecondAt ? 2 : 1;
        }

        /// <summary>
        /// Scales with his size: at scale 1.5 the chest is 6 m up.
        /// </summary>
        private Vector3 Chest => transform.position + Vector3.up * ChestHeight * transform.localScale.y;

        // ===== announcing, and everyone feeling it ============================

        private void Announce(int phase)
        {
            _view.InvokeRPC(ZNetView.Everybody, StageCall, phase);
            // Nothing is summoned in this RPC and nothing is spawned from it.

            if (phase >= 3)
            {
                BossFx.Everyone(FireCatch, Chest);
                BossFx.Everyone(FireSound, Chest);
            }
            else
            {
                BossFx.Everyone(WaterBurst, transform.position);
                BossFx.Everyone(RiseCry, transform.position);
            }
        }

        // Runs on every peer, the owner included.
        private void Told(long sender, int phase)
        {
            if (MessageHud.instance == null)
            {
                return;
            }

            if (phase >= 3)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token("vordr_stage_three"));
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.Token("vordr_weak_frost"));
            }
            else
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token("vordr_stage_two"));
            }
        }

        private void Called(long sender, int kind, int many)
        {
            // A call that raised nothing shows no message.
            if (MessageHud.instance == null || many <= 0)
            {
                return;
            }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Loc.Token(kind == ReedKind ? "vordr_reeds_call" : "vordr_water_call"));
        }

        // ===== what he is doing =================================================

        private void Apply(int phase)
        {
            Own();

            // The pool goes on his slams from stage two, when pools are on.
            GameObject bite = phase >= 2 && PoolsOn ? PrefabManager.Instance.GetPrefab(PoolName) : null;
            bool blaze = phase >= 3 && FireOn;

            int marked = 0;
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData item = _mine[i];
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                // Starts from the damage saved when the data was first copied, not from what the
                // item holds now. This keeps fire from compounding when a stage runs more than
                // once. For example, a 100-damage blow gains 35 fire and totals 135, and stays at
                // 135.
                HitData.DamageTypes blow = _mineDamage[i];

                // From stage three every blow carries a share of itself as fire.
                if (blaze)
                {
                    blow.m_fire += FireShare * blow.GetTotalDamage();
                }
                // DamageTypes is a struct, so this writes the value into his own copy only.
                item.m_shared.m_damages = blow;

                // Only his area slams leave a pool.
                Attack attack = _mineAttack[i];
                // Only area attacks leave a pool; his other attacks keep their own.
                if (bite != null && attack != null && attack.m_attackType == Attack.AttackType.Area)
                {
                    // Clone before setting the spawn. The shallow copy in CopyOf still points at
                    // the prefab's own Attack, so writing to it directly would put pools on every
                    // Vordr's slams. Cloning from the untouched one in _mineAttack also means a
                    // later stage starts clean.
                    Attack strike = attack.Clone();
                    strike.m_spawnOnTrigger = bite;
                    item.m_shared.m_attack = strike;
                    marked++;
                }
            }

            if (blaze)
            {
                Turn();

                VordrLife life = GetComponent<VordrLife>();
                if (life != null)
                {
                    life.Blaze();
                }
            }

            Plugin.Log.LogInfo("Vordr steps into stage " + phase + ": " + marked + " of his slams leave a poison pool" +
                               (blaze ? ", every blow carries fire, and fire no longer hurts him while frost does" : "") +
                               ", over " + _mine.Count + " of his own attacks.");
        }

        // Fire is resisted and frost hurts. `DamageModifiers` is a struct, so it
        // is copied, changed and written back.
        private void Turn()
        {
            HitData.DamageModifiers mods = _character.m_damageModifiers;
            mods.m_fire = HitData.DamageModifier.Resistant;
            mods.m_frost = HitData.DamageModifier.Weak;
            _character.m_damageModifiers = mods;
        }

        // Gives him his own copies of his items' shared data, once, so a phase
        // that changes them does not change every other Vordr's too.
        private void Own()
        {
            if (_took || _humanoid == null)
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
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                // The copy is shallow. Value fields such as m_damages are copied outright, but
                // reference fields such as m_attack and any arrays still point at the prefab's
                // objects.
                ItemDrop.ItemData.SharedData copy = CopyOf(item.m_shared);
                if (copy == null)
                {
                    continue;
                }

                item.m_shared = copy;
                _mine.Add(item);
                _mineDamage.Add(copy.m_damages);
                _mineAttack.Add(copy.m_attack);
            }

            // Only counts as done if something was copied. An empty inventory leaves this false,
            // so the next Apply tries again; once true, the lists are never filled twice.
            _took = _mine.Count > 0;
        }

        private static FieldInfo[] _sharedFields;

        // Copies every instance field the game's shared data has.
        private static ItemDrop.ItemData.SharedData CopyOf(ItemDrop.ItemData.SharedData from)
        {
            if (_sharedFields == null)
            {
                _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_sharedFields == null || _sharedFields.Length == 0)
            {
                return null;
            }

            ItemDrop.ItemData.SharedData to = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in _sharedFields)
            {
                if (field == null || field.IsStatic || field.IsLiteral)
                {
                    continue;
                }
                field.SetValue(to, field.GetValue(from));
            }
            return to;
        }

        // ===== the mud ==========================================================

        private void Soaking()
        {
            if (!SoakOn || Time.time < _nextSoak)
            {
                return;
            }
            // Set before the scan, so the 8 s rhythm holds even when nobody is close.
            _nextSoak = Time.time + SoakEvery;

            int soaked = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, transform.position) > SoakReach)
                {
                    continue;
                }

                SEMan se = player.GetSEMan();
                if (se == null)
                {
                    continue;
                }

                // resetTime restarts Wet on players who already have it.
                se.AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
                soaked++;
            }

            if (soaked > 0)
            {
                Plugin.Detail("Vordr soaks " + soaked + " player(s) within " + Mathf.RoundToInt(SoakReach) + " m.");
            }
        }

        // ===== calling out of the water ========================================

        private void Rising(int phase)
        {
            if (!WaterOn || Time.time < _nextWater)
            {
                return;
            }

            Character fight = _ai != null ? _ai.GetTargetCreature() : null;
            if (fight == null)
            {
                return;
            }
            // The wait only starts once he has a target, so the first wave comes as soon as he
            // fights someone. A full room still costs the whole 30 s.
            _nextWater = Time.time + WaterEvery;

            // A new phase starts the count over rather than inheriting the last
            // one's.
            if (phase != _waterStage)
            {
                _waterStage = phase;
                _waterCalled = 0;
            }

            // Forget the ones that are gone.
            _kin.RemoveAll(one => one == null || one.IsDead());

            // Room is the smaller of two limits: those still alive, and the total called this
            // stage. With a cap of 6, 2 alive and 5 called, room is min(4, 1) = 1.
            int room = Mathf.Min(WaterCap - _kin.Count, WaterCap - _waterCalled);
            if (room <= 0)
            {
                return;
            }

            // Boss scaling on the count, then capped by the room left.
            int wave = WaterWave;
            if (BossScaling.Counts(_character))
            {
                wave = Mathf.Max(1, Mathf.RoundToInt(wave * BossScaling.Summons(_character, transform.position)));
            }
            wave = Mathf.Min(wave, room);

            GameObject leech = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(LeechName) : null;
            GameObject blob = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BlobName) : null;
            if (leech == null && blob == null)
            {
                if (!_saidNoKin)
                {
                    _saidNoKin = true;
                    Plugin.Log.LogWarning("Vordr called the water but neither his leeches nor his blobs are in this world's prefab list, so nothing came. Everything else is unaffected.");
                }
                return;
            }

            // 30 is used when there is no zone system.
            float waterline = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            int risen = 0;

            // Four tries per creature, 12 for a wave of three. A spot whose kind is missing is
            // skipped, so one missing prefab still lets the other fill the wave.
            for (int tries = 0; tries < wave * 4 && risen < wave; tries++)
            {
                float around = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                // A random spot in a ring 4 to 11 m from him.
                Vector3 spot = transform.position + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * UnityEngine.Random.Range(4f, 11f);
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;

                // Leeches where the water is deep, blobs everywhere else.
                bool deep = ground < waterline - 0.4f;
                GameObject kind = deep ? leech : blob;
                if (kind == null)
                {
                    continue;
                }

                spot.y = deep ? waterline - 0.3f : ground;
                BossFx.Everyone(deep ? WaterBurst : MudBurst, spot);

                GameObject made = UnityEngine.Object.Instantiate(kind, spot, Quaternion.LookRotation(GravejarlAltar.Flat(fight.transform.position - spot)));
                if (made == null)
                {
                    continue;
                }

                risen++;
                // Counts every one called this stage, so one dying does not give back a place
                // under the stage cap.
                _waterCalled++;

                Character minion = made.GetComponent<Character>();
                if (minion != null)
                {
                    _kin.Add(minion);
                }

                MonsterAI ai = made.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                }
            }

            if (risen <= 0)
            {
                return;
            }

            // Only tells everyone the count for the message. Whatever rose has already been
            // spawned here.
            _view.InvokeRPC(ZNetView.Everybody, CallCall, WaterKind, risen);
            Plugin.Detail("Vordr calls " + risen + " out of the water, " + _waterCalled + " of " + WaterCap + " this stage.");
        }

        // ===== the wall ==========================================================

        private void Wall()
        {
            // While a raise is pending nothing new is planned, so only one wall is ever on its
            // way.
            if (_reedAt > 0f)
            {
                if (Time.time >= _reedAt)
                {
                    _reedAt = 0f;
                    RaiseReeds();
                }
                return;
            }

            if (!ReedsOn || Time.time < _nextReed)
            {
                return;
            }
            Character fight = _ai != null ? _ai.GetTargetCreature() : null;
            if (fight == null)
            {
                return;
            }

            // The rest starts over once he has someone to fight.
            _nextReed = Time.time + ReedWait;

            // Only when at least four more of his reeds fit under the limit.
            _reeds.RemoveAll(one => one == null || one.IsDead());
            // Needs at least four free places. With the default limit of 12, eight living reeds
            // still allow a wall and nine do not.
            if (ReedLimit - _reeds.Count < 4)
            {
                return;
            }

            Vector3 mine = transform.position;
            Vector3 theirs = fight.transform.position;
            float apart = Utils.DistanceXZ(mine, theirs);

            // Between the two when they are within thirty metres of each other;
            // on him beyond that.
            _reedCentre = apart <= ReedReach ? (mine + theirs) * 0.5f : mine;
            // Half the gap plus 7 m, kept within 9 to 16 m. A gap of 10 m gives 12, 2 m gives 9,
            // and 30 m gives 16.
            _reedRadius = Mathf.Clamp(apart * 0.5f + 7f, 9f, 16f);
            _reedStart = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            // Comes 0.2 s after the 1.6 s mark ends, 1.8 s in all.
            _reedAt = Time.time + ReedWarn + 0.2f;

            // The mark sits on solid ground.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(_reedCentre, out float surface, 2))
            {
                _reedCentre.y = surface;
            }

            BossDirector.Mark(_character, "MP_Vordr", _reedCentre, _reedRadius, ReedWarn);
            BossFx.Everyone(RootBurst, mine);
        }

        // Runs on the owner once the warning has gone.
        private void RaiseReeds()
        {
            // Checked again at the raise, since reeds may have come or gone during the warning.
            _reeds.RemoveAll(one => one == null || one.IsDead());

            // As many as still fit under his limit, and none at all if that
            // would be fewer than four.
            int all = ReedLimit - _reeds.Count;
            if (all < 4)
            {
                return;
            }

            GameObject stock = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RootSource) : null;
            if (stock == null)
            {
                if (!_saidNoRoot)
                {
                    _saidNoRoot = true;
                    Plugin.Log.LogWarning("Vordr raised his reed wall but the game has no TentaRoot in this world, so nothing came up. Everything else is unaffected.");
                }
                return;
            }

            Vector3 centre = _reedCentre;
            float radius = _reedRadius;
            float waterline = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float start = _reedStart;
            int risen = 0;

            for (int from = 0; from < all; from++)
            {
                // Spread evenly around the ring from a random start, with about ±4.6° of jitter.
                // Twelve reeds sit about 30° apart.
                float around = start + from * (2f * Mathf.PI / all) + UnityEngine.Random.Range(-0.08f, 0.08f);
                Vector3 spot = centre + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * radius;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;

                // Nothing comes up in deep water.
                if (ground < waterline - 1.2f)
                {
                    continue;
                }
                spot.y = ground;

                // A burst at every other reed.
                if (from % 2 == 0)
                {
                    BossFx.Everyone(RootBurst, spot);
                }

                // Each reed gets a random yaw.
                GameObject made = UnityEngine.Object.Instantiate(stock, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                if (made == null)
                {
                    continue;
                }

                // Marked as his, so they can be found and cleared when he dies.
                ZNetView view = made.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // This flag is what Clear looks for. It lives on the networked ZDO, so any
                    // peer can find the reed, not only the one that raised it.
                    view.GetZDO().Set(ReedKey, true);
                }

                Character one = made.GetComponent<Character>();
                if (one != null)
                {
                    _reeds.Add(one);
                }
                risen++;
            }

            if (risen <= 0)
            {
                return;
            }

            _view.InvokeRPC(ZNetView.Everybody, CallCall, ReedKind, risen);
            Plugin.Detail("Vordr raises a wall of " + risen + " reeds " + Mathf.RoundToInt(radius) + " m out around the fight.");
        }

        // ===== clearing up ======================================================

        // Destroying a networked reed removes it from every peer, so taking what
        // is ours down is taking it out of the fight for everyone.
        private void Clear(bool mine)
        {
            try
            {
                if (ZNetScene.instance == null)
                {
                    return;
                }

                Vector3 here = transform.position;
                int found = 0;
                // Walks a copy, so taking reeds down cannot change the list being walked.
                foreach (Character possible in new List<Character>(Character.GetAllCharacters()))
                {
                    if (possible == null)
                    {
                        continue;
                    }

                    ZNetView view = possible.GetComponent<ZNetView>();
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    if (zdo == null || !zdo.GetBool(ReedKey, false))
                    {
                        continue;
                    }
                    // Only reeds within 90 m of him count as his.
                    if (Vector3.Distance(possible.transform.position, here) > CleanReach)
                    {
                        // A reed another Vordr's fight raised stays where it is.
                        continue;
                    }
                    if (!view.IsOwner())
                    {
                        if (!mine)
                        {
                            // One we do not own is claimed only when Vordr was ours.
                            continue;
                        }
                        // Claimed first, so this peer owns the reed when it takes it down, as the
                        // clearing relies on.
                        view.ClaimOwnership();
                    }

                    ZNetScene.instance.Destroy(possible.gameObject);
                    found++;
                }

                _reeds.Clear();

                if (found > 0)
                {
                    Plugin.Detail("Vordr is gone, and " + found + " of his reeds went back under with him.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Detail("Vordr's reeds could not all be cleared: " + ex.Message);
            }
        }
    }

    // The Hearth Lantern and Vordr's trophy: two clones, of the game's Lantern
    // and of its Abomination trophy, each with its own name and description.
    internal static class VordrPrize
    {
        internal const string LanternName = "MP_HearthLantern";
        internal const string TrophyName = "MP_VordrTrophy";

        private const string LanternBase = "Lantern";
        private const string TrophyBase = "TrophyAbomination";

        private static bool _made;

        internal static void Register()
        {
            // Builds both at most once per session, even if only one came out.
            if (_made)
            {
                return;
            }
            _made = true;

            GameObject lantern = Make(LanternName, LanternBase, "vordr_lantern_name", "vordr_lantern_desc");
            if (lantern != null)
            {
                Warmer(lantern);
            }

            Make(TrophyName, TrophyBase, "vordr_trophy_name", "vordr_trophy_desc");
        }

        private static GameObject Make(string name, string source, string nameToken, string descToken)
        {
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                // An existing clone is returned, so the lantern still gets warmed when only the
                // trophy is missing.
                return PrefabManager.Instance.GetPrefab(name);
            }

            GameObject from = PrefabManager.Instance.GetPrefab(source);
            if (from == null)
            {
                Plugin.Log.LogWarning("The game has no " + source + " to shape " + name + " from, so Vordr leaves that one behind. Everything else is unaffected.");
                return null;
            }

            GameObject copy = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (copy == null)
            {
                Plugin.Log.LogWarning(name + " could not be cloned from " + source + ", so it is left out.");
                return null;
            }

            // What it is called when it lies on the ground or in a chest. The
            // clone keeps the base item's name tokens otherwise.
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                drop.m_itemData.m_shared.m_name = Loc.Token(nameToken);
                drop.m_itemData.m_shared.m_description = Loc.Token(descToken);
                // A dropped lantern or trophy comes back as this clone, not as the base item.
                drop.m_itemData.m_dropPrefab = copy;
            }

            bool added = ItemManager.Instance.AddItem(new CustomItem(copy, false));
            if (!added)
            {
                Plugin.Log.LogWarning(name + " could not be added to the game's item list, so it will not survive being dropped. Vordr still falls the same way.");
            }
            return copy;
        }

        // The lantern's lights burn warmer and brighter, and its materials are
        // darkened toward old iron.
        private static void Warmer(GameObject lantern)
        {
            int warmer = 0;
            foreach (Light candidate in lantern.GetComponentsInChildren<Light>(true))
            {
                if (candidate == null)
                {
                    continue;
                }
                candidate.color = Warm;
                // An intensity of 1 becomes 1.25, and a range of 10 m becomes 11.5 m.
                candidate.intensity *= 1.25f;
                candidate.range *= 1.15f;
                warmer++;
            }

            // The lantern's materials are shared with the game's own Lantern, so
            // each renderer gets its own copies to change.
            int darkened = 0;
            foreach (Renderer candidate in lantern.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials.
                if (candidate == null || candidate is ParticleSystemRenderer || candidate.sharedMaterials == null)
                {
                    continue;
                }

                Material[] mats = candidate.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    if (mats[m] == null || !mats[m].HasProperty("_Color"))
                    {
                        continue;
                    }

                    Material copy = new Material(mats[m]);
                    copy.name = mats[m].name + "_Hearth";
                    // Colours multiply per channel, and Iron's alpha of 1 keeps alpha as it was. A
                    // grey of 0.5 becomes (0.31, 0.25, 0.2).
                    copy.color = mats[m].color * Iron;
                    mats[m] = copy;
                    darkened++;
                }
                // The sharedMaterials getter gives back a copy of the array, so the changed array
                // has to be written back.
                candidate.sharedMaterials = mats;
            }

            Plugin.Log.LogInfo("The Hearth Lantern is ready: built on the game's Lantern, " + warmer + " light(s) burning warmer and " + darkened + " material(s) darkened to old iron.");
        }

        private static readonly Color Warm = new Color(1f, 0.55f, 0.2f, 1f);
        private static readonly Color Iron = new Color(0.62f, 0.5f, 0.4f, 1f);
    }
}
