/*
 * Gives one boss staged powers that grow as his health falls, and registers the cloned goblins,
 * nova, meteor, caller dummy and shield status that those powers use. Each frame Update reads his
 * stage from his ZDO, and only his owner may raise it. Every client that sees the stage change
 * raises the damage of its own copies of his attack items. From stage two the owner also runs wave
 * calling, the shamans' shield and healing from his tribe, and from stage three the nova and
 * meteors, each on its own timer fields. Effects and messages reach every client through three
 * RPCs registered in Awake, and the called goblins near him are removed when he dies or this
 * component is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Bokr's later stages. Below set shares of his health he steps into a
    // second and a third stage: his own attacks hit harder, he calls goblins
    // of his own (cloned, without drops), his shamans shield him, he heals
    // from the tribe standing near him, and in the third stage he adds a fire
    // nova and a rain of meteors. Every stage and power has its own toggle.
    //
    // The goblins he called are cleared when he dies or is unloaded.
    internal sealed class BokrPowers : MonoBehaviour
    {
        // The stage he is in, kept on his ZDO by whoever owns him; it only
        // ever goes up.
        internal const string PhaseKey = "MP_BokrPhase";
        /// <summary>
        /// StageCall tells every client the new stage, CallCall carries a kind and a count for an
        /// on-screen message, and FxCall carries an index into Fx and a position; Awake registers
        /// all three.
        /// </summary>
        private const string StageCall = "MP_BokrStage";
        private const string CallCall = "MP_BokrCall";
        private const string FxCall = "MP_BokrFx";

        /// <summary>
        /// IsTribe matches exactly these three names, so Count, Clear and IsOurs only ever pick up
        /// goblins made by Breed, not the game's own.
        /// </summary>
        internal const string FulingName = "MP_Bokr_Goblin";
        internal const string ArcherName = "MP_Bokr_GoblinArcher";
        internal const string ShamanName = "MP_Bokr_GoblinShaman";
        /// <summary>
        /// The nova and meteor are looked up again by these names through ZNetScene each time they
        /// are used, and the shield status by the stable hash of ShieldName.
        /// </summary>
        internal const string NovaName = "MP_BokrNova";
        internal const string MeteorName = "MP_BokrMeteor";
        internal const string CallerName = "MP_BokrCaller";
        internal const string ShieldName = "MP_BokrShield";
        // What the shield, the nova and the meteor are cloned from.
        private const string ShieldSource = "GoblinShaman_shield";
        private const string NovaSource = "aoe_nova";
        private const string MeteorSource = "projectile_meteor";

        // -- indexes into Fx, and the kinds of call announced to players.
        private const int FxShout = 0;
        /// <summary>
        /// Each index must match a position in the Fx array; Shown drops any index outside 0 to
        /// Fx.Length minus one.
        /// </summary>
        private const int FxSlam = 1;
        private const int FxRise = 2;
        private const int FxNova = 3;
        private const int FxDebt = 4;
        private const int FxBreak = 5;
        private const int FxEat = 6;

        /// <summary>
        /// Sent with CallCall; Called turns each of these into a message key and ignores any other
        /// value.
        /// </summary>
        private const int KindTribe = 1;
        private const int KindShield = 2;
        private const int KindShieldDown = 3;
        private const int KindEat = 4;
        private const int KindNova = 5;
        private const int KindMeteors = 6;

        /// <summary>
        /// Metres around him within which Count counts his tribe for waves, the shield and healing;
        /// several tunables below also fall back to this 45 when unset.
        /// </summary>
        private const float TribeReach = 45f;
        /// <summary>
        /// Seconds between Warding's checks; between checks Warding returns at once.
        /// </summary>
        private const float ShieldCheck = 2f;
        // After his shield falls he waits before another is up, so it breaking
        // reads as something won rather than something undone at once.
        private const float ShieldRest = 25f;
        /// <summary>
        /// Seconds between healing attempts; the timer restarts even when no heal happens.
        /// </summary>
        private const float EatEvery = 14f;
        /// <summary>
        /// Metres the target must be within for a nova to begin, multiplied by his x scale, so at
        /// scale 1.5 it is 13.5.
        /// </summary>
        private const float NovaReach = 9f;
        // How far into the hold the smash plays.
        private const float NovaRoar = 0.9f;
        private const float NovaSmash = 1.25f;
        // The animator trigger played as the nova's tell.
        private const string SmashTrigger = "attack1";
        /// <summary>
        /// The nova's Aoe radius, also the radius passed to BossDirector.Mark, and with 4 added the
        /// spawn radius for archers.
        /// </summary>
        private const float NovaRadius = 7f;
        private const float NovaLife = 5f;
        /// <summary>
        /// How close a target must be for meteors, and the m_maxTargetRange given to every Call,
        /// tribe calls included.
        /// </summary>
        private const float MeteorReach = 40f;
        /// <summary>
        /// Clear removes tribe members within this many metres of him; MeteorHit also falls back to
        /// this 90 when unset.
        /// </summary>
        private const float CleanReach = 90f;

        // -- the tunables.

        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;

        internal static Synced<bool> Tribe;
        internal static Synced<int> TribeSize;
        internal static Synced<int> TribeLimit;
        internal static Synced<float> TribeRest;

        internal static Synced<bool> Shield;
        internal static Synced<float> ShieldStrength;

        internal static Synced<bool> Eats;
        internal static Synced<float> PageHeal;

        internal static Synced<bool> Nova;
        internal static Synced<float> NovaDamage;
        internal static Synced<float> NovaRest;

        internal static Synced<bool> Meteors;
        internal static Synced<int> MeteorCount;
        internal static Synced<float> MeteorDamage;
        internal static Synced<float> MeteorRest;

        /// <summary>
        /// Filled on the first CopyOf and shared by every Bokr after that.
        /// </summary>
        private static FieldInfo[] _sharedFields;
        /// <summary>
        /// Static, so each warning is logged once in all for every Bokr rather than once per call.
        /// </summary>
        private static bool _saidNoKin;
        private static bool _saidNoCaller;
        /// <summary>
        /// Built once by MakeCaller and MakeShield and shared by every Bokr.
        /// </summary>
        private static GameObject _caller;
        private static SE_Shield _shield;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        /// <summary>
        /// Keeps the RPCs from being registered twice on the same view.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// The last stage this client applied; Awake starts it at 1 so stage one never triggers
        /// Apply.
        /// </summary>
        private int _shown;
        /// <summary>
        /// Set once Own has copied at least one item, so the copies are made only once.
        /// </summary>
        private bool _took;
        /// <summary>
        /// Makes Clear run once, whether from his death in Update or from OnDestroy.
        /// </summary>
        private bool _cleared;
        /// <summary>
        /// Ownership as seen at the last Update; OnDestroy passes this to Clear instead of asking
        /// the view.
        /// </summary>
        private bool _wasOwner;
        /// <summary>
        /// True while a shield this component added has not yet been seen gone, so Warding can
        /// start the rest clock when damage breaks it.
        /// </summary>
        private bool _shielded;
        /// <summary>
        /// All these hold Time.time values; _novaAt and _smashAt are zero whenever no nova is wound
        /// up.
        /// </summary>
        private float _nextTribe;
        private float _nextShieldCheck;
        private float _nextShield;
        private float _nextEat;
        private float _nextNova;
        private float _novaAt;
        private float _smashAt;
        private float _nextMeteors;

        /// <summary>
        /// Parallel lists: _mineDamage at index i holds the damage of _mine at index i as recorded
        /// when Own copied it, the base every stage's multiplier is taken over.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();

        /// <summary>
        /// Played locally through BossFx; the order must match the Fx index constants above.
        /// </summary>
        private static readonly string[] Fx = new string[]
        {
            "sfx_goblinbrute_shout",
            "fx_goblinbrute_groundslam",
            "vfx_spawn",
            "fx_goblinking_nova",
            "sfx_goblinking_taunt",
            "fx_GoblinShieldBreak",
            "vfx_FireAddFuel"
        };

        private static bool StagesOn
        {
            // Every power needs Bokr.On and the Stages toggle before its own.
            get { return Bokr.On && Stages != null && Stages.Value; }
        }

        private static bool TribeOn
        {
            // Shield and healing both sit under this, so turning the tribe off stops them too even
            // while their own toggles are on.
            get { return StagesOn && Tribe != null && Tribe.Value; }
        }

        private static bool ShieldOn
        {
            get { return TribeOn && Shield != null && Shield.Value; }
        }

        private static bool EatsOn
        {
            get { return TribeOn && Eats != null && Eats.Value; }
        }

        private static bool NovaOn
        {
            get { return StagesOn && Nova != null && Nova.Value; }
        }

        private static bool MeteorsOn
        {
            get { return StagesOn && Meteors != null && Meteors.Value; }
        }

        private static int SecondAt
        {
            // Percent of max health at or below which stage two opens; default 60, clamped to 5 to
            // 95.
            get { return Mathf.Clamp(SecondPhase == null ? 60 : SecondPhase.Value, 5, 95); }
        }

        private static int ThirdAt
        {
            get
            {
                // For example, with stage two at 60 and stage three set to 70, this gives 70 and
                // the Min returns 60, so both open together and Wanted goes straight to 3.
                int after = Mathf.Clamp(ThirdPhase == null ? 30 : ThirdPhase.Value, 5, 95);
                // A third stage that opens above the second one never stands up.
                return Mathf.Min(SecondAt, after);
            }
        }

        private static float HitStep
        {
            // Multiplier per stage, 1 to 3, default 1.15; Apply raises it to the power of the
            // stage minus one.
            get { return Mathf.Clamp(DamageStep == null ? 1.15f : DamageStep.Value, 1f, 3f); }
        }

        private static int WaveSize
        {
            // Most goblins per wave, 1 to 12, default 4; WaveLimit caps how many may stand near
            // him at once, 1 to 30, default 8.
            get { return Mathf.Clamp(TribeSize == null ? 4 : TribeSize.Value, 1, 12); }
        }

        private static int WaveLimit
        {
            get { return Mathf.Clamp(TribeLimit == null ? 8 : TribeLimit.Value, 1, 30); }
        }

        private static float WaveWait
        {
            // Seconds between waves, 10 to 300; when unset it falls back to 45.
            get { return Mathf.Clamp(TribeRest == null ? TribeReach : TribeRest.Value, 10f, 300f); }
        }

        private static float ShieldHolds
        {
            // Damage the shield absorbs, 50 to 50000, default 1500; Warding passes it as the skill
            // level when adding the shield.
            get { return Mathf.Clamp(ShieldStrength == null ? 1500f : ShieldStrength.Value, 50f, 50000f); }
        }

        // Of his own, so it scales with what the world is throwing at him.
        private static float HealShare
        {
            // The setting is a percent per tribe member, so the default 0.5 becomes 0.005 of his
            // max health for each one near him.
            get { return (PageHeal == null ? 0.5f : Mathf.Clamp(PageHeal.Value, 0.05f, 5f)) / 100f; }
        }

        private static float NovaHit
        {
            // Fire damage of one nova, 1 to 1000, falling back to 45 when unset; MakeNova writes
            // it into the prefab and Burning writes it again on each blast, so a changed setting
            // still reaches later blasts.
            get { return Mathf.Clamp(NovaDamage == null ? TribeReach : NovaDamage.Value, 1f, 1000f); }
        }

        private static float NovaWait
        {
            // Seconds between novas, 5 to 300, default 20, counted from when one is begun.
            get { return Mathf.Clamp(NovaRest == null ? 20f : NovaRest.Value, 5f, 300f); }
        }

        private static int MeteorMany
        {
            // Meteors per call, 1 to 20, default 4.
            get { return Mathf.Clamp(MeteorCount == null ? 4 : MeteorCount.Value, 1, 20); }
        }

        private static float MeteorHit
        {
            // Fire damage per meteor, 1 to 1000, falling back to 90 when unset; MakeMeteor adds 35
            // percent of it as blunt.
            get { return Mathf.Clamp(MeteorDamage == null ? CleanReach : MeteorDamage.Value, 1f, 1000f); }
        }

        private static float MeteorWait
        {
            // Seconds between meteor calls, 5 to 300, default 25.
            get { return Mathf.Clamp(MeteorRest == null ? 25f : MeteorRest.Value, 5f, 300f); }
        }

        // Bokr himself and the three kinds his calls produce; the game's own
        // goblins are never his.
        internal static bool IsOurs(Character one)
        {
            // A null character is never counted as his.
            if (one == null)
            {
                return false;
            }

            string name = Utils.GetPrefabName(one.gameObject);
            return name == "MP_Bokr" || IsTribe(name);
        }

        private static bool IsTribe(string name)
        {
            return name == FulingName || name == ArcherName || name == ShamanName;
        }

        // -- his kin.

        internal static void RegisterKin()
        {
            // Each maker returns early when its prefab or status already exists, so calling this
            // again registers nothing twice; MakeShield still re-adds its status to the ObjectDB
            // when that copy lacks it.
            Breed(FulingName, "Goblin");
            Breed(ArcherName, "GoblinArcher");
            Breed(ShamanName, "GoblinShaman");
            MakeNova();
            MakeMeteor();
            MakeCaller();
            MakeShield();
        }

        private static void Breed(string name, string source)
        {
            // Already registered under this name, so nothing is cloned again.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }

            GameObject kin = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (kin == null)
            {
                Plugin.Log.LogWarning("Could not clone " + source + " for Bokr's " + name +
                    ", so his tribe is one kind short. Everything else is unaffected.");
                return;
            }

            // Yours when you call for them, not somewhere to farm.
            CharacterDrop drops = kin.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // An empty drop list, so killing one of his goblins yields nothing.
                drops.m_drops = new List<CharacterDrop.Drop>();
            }

            // With the cloned creature's own faction.
            Character clone = kin.GetComponent<Character>();
            CreatureConfig config = new CreatureConfig();
            // PlainsMonsters is used only when the clone has no Character component.
            config.Faction = clone != null ? clone.m_faction : Character.Faction.PlainsMonsters;

            if (!CreatureManager.Instance.AddCreature(new CustomCreature(kin, false, config)))
            {
                Plugin.Log.LogWarning("Bokr's " + name + " could not be added as a creature, so his tribe is one kind short. " +
                    "Everything else is unaffected.");
            }
        }

        // His fire: a cloned aoe_nova doing fire damage only, gone again after
        // five seconds.
        private static void MakeNova()
        {
            if (PrefabManager.Instance.GetPrefab(NovaName) != null)
            {
                return;
            }

            GameObject novaObject = PrefabManager.Instance.CreateClonedPrefab(NovaName, NovaSource);
            Aoe nova = novaObject != null ? novaObject.GetComponent<Aoe>() : null;
            if (nova == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's aoe_nova for Bokr's fire, so his third stage has no nova. " +
                    "Everything else is unaffected.");
                return;
            }

            // Damage from NovaHit as it stands at registration time.
            HitData.DamageTypes hit = new HitData.DamageTypes
            {
                m_fire = NovaHit
            };

            nova.m_useAttackSettings = false;
            nova.m_damage = hit;
            // Per-level damage cleared so his level adds nothing to the fire.
            nova.m_damagePerLevel = new HitData.DamageTypes();
            nova.m_radius = NovaRadius;
            nova.m_ttl = NovaLife;
            // Once, the moment it lands, and never again while it is still up.
            nova.m_hitInterval = 0f;
            nova.m_hitOwner = false;
            nova.m_hitSame = false;
            nova.m_hitFriendly = false;
            nova.m_hitProps = false;
            novaObject.transform.localScale = Vector3.one * 0.7f;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(novaObject, false));
        }

        // The game's own meteor, with its fire and blunt damage set to his own.
        private static void MakeMeteor()
        {
            if (PrefabManager.Instance.GetPrefab(MeteorName) != null)
            {
                return;
            }

            GameObject meteorObject = PrefabManager.Instance.CreateClonedPrefab(MeteorName, MeteorSource);
            Projectile meteor = meteorObject != null ? meteorObject.GetComponent<Projectile>() : null;
            if (meteor == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's projectile_meteor for Bokr's meteors, so his third stage has none. " +
                    "Everything else is unaffected.");
                return;
            }

            // Fire, with a shade of blunt for whatever it hits on the way down.
            HitData.DamageTypes damage = meteor.m_damage;
            // MeteorHit is read once here; at 90 fire the blunt part is 31.5, and the source's
            // other damage types are kept as they were.
            damage.m_fire = MeteorHit;
            damage.m_blunt = MeteorHit * 0.35f;
            meteor.m_damage = damage;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(meteorObject, false));
        }

        // The thing that calls his tribe and his meteors: an invisible dummy
        // with the game's own SpawnAbility on it, set up anew for each call.
        private static void MakeCaller()
        {
            // The static template is built once and reused by every Call.
            if (_caller != null)
            {
                return;
            }

            // Returns quietly when the prefab cannot be made, and Call then logs its own warning.
            GameObject caller = PrefabManager.Instance.CreateEmptyPrefab(CallerName, false);
            if (caller == null)
            {
                return;
            }

            // The empty prefab carries a capsule and its material with it.
            foreach (Renderer renderer in caller.GetComponentsInChildren<Renderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }

            foreach (Collider collider in caller.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (MeshFilter mesh in caller.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(mesh);
            }

            // The template spawns nothing by itself; Call fills in the prefab and counts on each
            // copy it makes.
            SpawnAbility spawn = caller.AddComponent<SpawnAbility>();
            spawn.m_spawnPrefab = new GameObject[0];
            spawn.m_spawnOnAwake = false;
            spawn.m_levelUpSettings = new List<SpawnAbility.LevelUpSettings>();
            spawn.m_maxSpawned = 0;

            _caller = caller;
        }

        // The shield his shamans keep on him, copied from GoblinShaman_shield
        // (or made fresh when that is missing). It absorbs as much as the
        // skill level it is added with, which is ShieldHolds.
        private static void MakeShield()
        {
            // Runs from RegisterKin and again on every Warding check, and does nothing while there
            // is no ObjectDB or status list.
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null)
            {
                return;
            }

            if (_shield == null)
            {
                // Looked up by the stable hash of the source's name; when that fails a fresh
                // SE_Shield is made instead.
                SE_Shield source = db.GetStatusEffect(ShieldSource.GetStableHashCode()) as SE_Shield;
                SE_Shield shield = source != null ? UnityEngine.Object.Instantiate(source) : ScriptableObject.CreateInstance<SE_Shield>();

                shield.name = ShieldName;
                shield.m_name = Loc.Token("bokr_shield_name");
                // No time limit: it stands until it breaks or is taken off.
                shield.m_ttl = 0f;

                // Only the per-skill-level absorb is non-zero, at 1 per level, so the absorbed
                // damage equals the skill level given to AddStatusEffect: ShieldHolds of 1500
                // absorbs 1500.
                shield.m_absorbDamage = 0f;
                shield.m_absorbDamageWorldLevel = 0f;
                shield.m_absorbDamagePerSkillLevel = 1f;
                shield.m_ttlPerItemLevel = 0;
                shield.m_levelUpSkillOnBreak = Skills.SkillType.None;
                shield.m_activationAnimation = "";

                _shield = shield;
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(shield, false)))
                {
                    Plugin.Log.LogWarning("Bokr's shaman shield could not be added, so his shamans cast nothing over him. " +
                        "Everything else is unaffected.");
                }
            }

            // Make sure the loaded ObjectDB has it, so it can be looked up by name.
            if (!db.m_StatusEffects.Contains(_shield))
            {
                db.m_StatusEffects.Add(_shield);
            }
        }

        // -- the stages.

        private void Awake()
        {
            // Any of these may be null; each method checks the ones it uses.
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();

            // Registered once per view, so the three RPCs can arrive on every client.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int, int>(CallCall, Called);
                _view.Register<int, Vector3>(FxCall, Shown);
            }

            // The first timers are staggered: tribe after 3 seconds, nova after 4, meteors after 8
            // and healing after 14; _nextShield starts at zero, so a shield may go up at the first
            // check.
            _shown = 1;
            _nextTribe = Time.time + 3f;
            _nextEat = Time.time + EatEvery;
            _nextNova = Time.time + 4f;
            _nextMeteors = Time.time + 8f;
        }

        private void OnDestroy()
        {
            // Update may already have cleared his tribe when he died; in that case there is
            // nothing more to do.
            if (_cleared)
            {
                return;
            }

            _cleared = true;
            Clear(_wasOwner);
        }

        private void Update()
        {
            // Timed inside try and finally, so every early return is still recorded under
            // UpdateTiming.
            long mark = Timing.Begin();
            try
            {
                if (_character == null || _view == null || !_view.IsValid())
                {
                    return;
                }

                // The fight is over: his tribe goes with him.
                if (_character.IsDead())
                {
                    // Cleared once, with the current ownership deciding whether goblins owned
                    // elsewhere are claimed.
                    if (!_cleared)
                    {
                        _cleared = true;
                        Clear(_view.IsOwner());
                    }

                    return;
                }

                if (!StagesOn)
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

                // An unset key reads 0 and is treated as stage 1.
                int phase = zdo.GetInt(PhaseKey, 0);
                int seen = phase < 1 ? 1 : phase;

                // Only his owner decides the stage, and it only ever goes up.
                if (owner)
                {
                    int wanted = Wanted();
                    // Wanted can fall back as he heals, but the stored stage is only ever raised,
                    // so healing never undoes a stage.
                    if (wanted > seen)
                    {
                        seen = wanted;
                        zdo.Set(PhaseKey, seen);
                        Announce(seen);
                    }
                }

                // Runs on every client, owner or not, so each raises its own copies of his attack
                // damage once per new stage. A jump from 1 to 3 applies stage three's multiplier
                // directly.
                if (seen != _shown)
                {
                    _shown = seen;

                    if (seen > 1)
                    {
                        Apply(seen);
                    }
                }

                // Only his owner calls, shields, heals or burns anything.
                if (!owner || seen < 2)
                {
                    return;
                }

                // Muster, Warding and Eating each keep their own clock and return early until it
                // is due.
                Muster();
                Warding();
                Eating();

                if (seen >= 3)
                {
                    Burning();
                    Raining();
                }
            }
            finally
            {
                Timing.Add(UpdateTiming, mark);
            }
        }

        private int Wanted()
        {
            // The health percentage is a fraction, so 0.55 becomes 55: above ThirdAt 30 but at or
            // below SecondAt 60, giving stage 2. Exactly on a threshold counts as the later stage.
            float at = _character.GetHealthPercentage() * 100f;
            if (at <= ThirdAt)
            {
                return 3;
            }

            if (at <= SecondAt)
            {
                return 2;
            }

            return 1;
        }

        // -- showing things, and a word for everyone.

        private void Show(int fx, Vector3 at)
        {
            // Sent to everybody, the owner included, so the owner plays the effect through Shown
            // like any other client.
            _view.InvokeRPC(ZNetView.Everybody, FxCall, new object[] { fx, at });
        }

        // Played locally on each client.
        private void Shown(long sender, int fx, Vector3 at)
        {
            // The index comes over the network, so anything outside the Fx array is dropped.
            if (fx < 0 || fx >= Fx.Length)
            {
                return;
            }

            BossFx.Local(Fx[fx], at, Quaternion.identity, 8f, 1f);
        }

        private void Announce(int phase)
        {
            // The stage message goes out first, then a shout and a slam or, from stage three, the
            // taunt sound, all at his position.
            _view.InvokeRPC(ZNetView.Everybody, StageCall, new object[] { phase });
            Show(FxShout, transform.position);
            Show(phase >= 3 ? FxDebt : FxSlam, transform.position);

            if (_anim != null)
            {
                _anim.SetTrigger("taunt");
            }
        }

        private void Told(long sender, int phase)
        {
            if (MessageHud.instance == null)
            {
                return;
            }

            // Any stage of 3 or more shows the stage-three text; everything below shows stage two.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(phase >= 3 ? "bokr_stage_three" : "bokr_stage_two"), 0, null, false, true);
        }

        private void Called(long sender, int kind, int many)
        {
            if (MessageHud.instance == null)
            {
                return;
            }

            // Any kind not listed maps to null and shows nothing.
            string key = kind == KindTribe ? "bokr_tribe_call"
                       : kind == KindShield ? "bokr_shield_call"
                       : kind == KindShieldDown ? "bokr_shield_down"
                       : kind == KindEat ? "bokr_eat_call"
                       : kind == KindNova ? "bokr_nova_call"
                       : kind == KindMeteors ? "bokr_meteor_call"
                       : null;

            if (key == null)
            {
                return;
            }

            // Healing and the shield falling are shown in the corner; the other calls go to the
            // centre of the screen.
            MessageHud.instance.ShowMessage(kind == KindEat || kind == KindShieldDown
                ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                Loc.Token(key), 0, null, false, true);
        }

        private void Apply(int phase)
        {
            BokrLife life = GetComponent<BokrLife>();
            if (life != null)
            {
                life.Blaze(phase);
            }

            // Own must run first, so his items have their own data and their base damage is
            // recorded before any multiplier.
            Own();

            // Compounding per stage over what his attacks came out with.
            float step = Mathf.Pow(HitStep, Mathf.Max(0, phase - 1));
            float hardest = 0f;
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData weapon = _mine[i];
                if (weapon == null || weapon.m_shared == null)
                {
                    continue;
                }

                // Starting from the recorded base keeps the stages from piling up on each other.
                HitData.DamageTypes was = _mineDamage[i];
                HitData.DamageTypes now = was;
                now.Modify(step);
                weapon.m_shared.m_damages = now;

                hardest = Mathf.Max(hardest, now.GetTotalBlockableDamage());
            }

            Plugin.Log.LogInfo("Bokr steps into stage " + phase + ": blows up " + Mathf.RoundToInt((step - 1f) * 100f) +
                " percent over " + _mine.Count + " of his own attacks, the hardest now " + Mathf.RoundToInt(hardest) +
                " before armour.");
        }

        // His own attacks, given copies of their shared data so only his change.
        private void Own()
        {
            if (_took || _humanoid == null)
            {
                return;
            }

            Inventory inventory = _humanoid.GetInventory();
            List<ItemDrop.ItemData> items = inventory != null ? inventory.GetAllItems() : null;
            // With no items, _took stays false and the next Apply tries again.
            if (items == null || items.Count == 0)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData copy = CopyOf(item.m_shared);
                if (copy == null)
                {
                    continue;
                }

                // Every item with shared data is swapped for its copy, weapon or not; only
                // m_damages is changed afterwards.
                item.m_shared = copy;
                _mine.Add(item);
                _mineDamage.Add(copy.m_damages);
            }

            // True only when at least one item was copied.
            _took = _mine.Count > 0;
        }

        private static ItemDrop.ItemData.SharedData CopyOf(ItemDrop.ItemData.SharedData from)
        {
            if (_sharedFields == null)
            {
                // Every instance field, public or not, found once and cached for all later copies.
                _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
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

                // Each value is set as it stands, so fields holding references still point at the
                // same objects as the original; only field-by-field values are separate.
                field.SetValue(to, field.GetValue(from));
            }

            return to;
        }

        // Who is standing here of his, and how many of them are shamans.
        private void Count(out int all, out int shamans)
        {
            all = 0;
            shamans = 0;

            // Scans every loaded character each time; Muster, Warding and Eating each call it on
            // their own timers.
            Vector3 home = transform.position;
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || one.IsDead())
                {
                    continue;
                }

                string name = Utils.GetPrefabName(one.gameObject);
                // Dead ones are skipped above; living ones count only within 45 metres of him.
                if (!IsTribe(name) || Vector3.Distance(one.transform.position, home) > TribeReach)
                {
                    continue;
                }

                all++;
                if (name == ShamanName)
                {
                    shamans++;
                }
            }
        }

        // Sets up a copy of the caller for one prefab and lets it go. Returns
        // false when there is nothing to call with or nothing to call.
        private bool Call(string prefabName, int many, SpawnAbility.TargetType aim, float radius,
            float lift, float speed, float gap, bool rise)
        {
            // Both the static template and the prefab registered in ZNetScene are needed; a
            // missing one logs once and calls nothing.
            GameObject caller = _caller;
            GameObject wanted = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;

            if (caller == null || wanted == null)
            {
                if (caller == null && !_saidNoCaller)
                {
                    _saidNoCaller = true;
                    Plugin.Log.LogWarning("Bokr has nothing to call his tribe or his meteors with in this build, so neither comes. " +
                        "Everything else is unaffected.");
                }

                if (wanted == null && !_saidNoKin)
                {
                    _saidNoKin = true;
                    Plugin.Log.LogWarning("Bokr called for " + prefabName + " and it is not in this world's prefab list, so nothing came. " +
                        "Everything else is unaffected.");
                }

                return false;
            }

            // A fresh copy at his position for each call, so the template's settings are never
            // changed.
            GameObject dummy = UnityEngine.Object.Instantiate(caller, transform.position, Quaternion.identity);
            SpawnAbility summon = dummy != null ? dummy.GetComponent<SpawnAbility>() : null;
            if (summon == null)
            {
                if (dummy != null)
                {
                    UnityEngine.Object.Destroy(dummy);
                }

                return false;
            }

            // The minimum and maximum are set to the same number, so exactly that many are
            // spawned.
            summon.m_spawnPrefab = new[] { wanted };
            summon.m_minToSpawn = many;
            summon.m_maxToSpawn = many;
            summon.m_maxSpawned = 0;

            // Tribe calls aim at the caster and snap to the terrain; meteors aim at a random
            // enemy, start 50 up and fly at 30.
            summon.m_targetType = aim;
            summon.m_spawnAtTarget = false;
            summon.m_spawnRadius = radius;
            summon.m_snapToTerrain = rise;
            summon.m_spawnGroundOffset = lift;
            summon.m_maxTargetRange = MeteorReach;
            summon.m_projectileVelocity = speed;
            summon.m_projectileAccuracy = 3f;
            summon.m_spawnDelay = gap;
            summon.m_alertSpawnedCreature = true;
            summon.m_passiveAggressive = false;

            // Nothing he calls is levelled up.
            summon.m_levelUpSettings = new List<SpawnAbility.LevelUpSettings>();

            // The game's own spawn effect where the risen thing appears.
            if (rise)
            {
                GameObject rising = BossFx.Find(Fx[FxRise]);
                if (rising != null)
                {
                    summon.m_spawnEffects = new EffectList
                    {
                        m_effectPrefabs = new[]
                        {
                            new EffectList.EffectData { m_prefab = rising, m_enabled = true }
                        }
                    };
                }
            }

            dummy.SetActive(true);
            // Setup hands him over as the owner, and from here the game's SpawnAbility does the
            // spawning.
            summon.Setup(_character, Vector3.zero, -1f, null, null, null);

            return true;
        }

        // While he has someone to fight, a wave of goblins comes every so
        // often, up to a limit standing. When no shaman is standing, one comes
        // if a shield is asked for or the wave is four or more; a third of the
        // rest carry bows.
        private void Muster()
        {
            if (!TribeOn || Time.time < _nextTribe)
            {
                return;
            }

            // Without a target no wave comes, and since _nextTribe is not moved the next frame
            // tries again.
            if (_ai == null || _ai.GetTargetCreature() == null)
            {
                return;
            }

            // Advanced before counting, so a wave held back by the limit still waits the full
            // rest.
            _nextTribe = Time.time + WaveWait;

            int have;
            int shamans;
            Count(out have, out shamans);

            // For example, with a wave of 4, a limit of 8 and 6 standing, only 2 may come.
            int many = Mathf.Min(WaveSize, WaveLimit - have);
            if (many <= 0)
            {
                return;
            }

            // With 4 to call and no shaman standing: 1 shaman, archers (4 minus 1) divided by 3 is
            // 1, blades 2. With 2 to call and the shield on: 1 shaman, 0 archers, 1 blade.
            int shamansThisWave = (ShieldOn || many >= 4) && shamans == 0 ? 1 : 0;
            int archers = Mathf.Max(0, (many - shamansThisWave) / 3);
            int blades = Mathf.Max(0, many - shamansThisWave - archers);

            int done = 0;

            // Each kind counts toward done only when its Call started.
            if (shamansThisWave > 0 && Call(ShamanName, shamansThisWave, SpawnAbility.TargetType.Caster, 9f, 0f, 0f, 0.3f, true))
            {
                done += shamansThisWave;
            }

            if (blades > 0 && Call(FulingName, blades, SpawnAbility.TargetType.Caster, 8f, 0f, 0f, 0.3f, true))
            {
                done += blades;
            }

            if (archers > 0 && Call(ArcherName, archers, SpawnAbility.TargetType.Caster, NovaRadius + 4f, 0f, 0f, 0.3f, true))
            {
                done += archers;
            }

            // When every call failed there is no shout and no message.
            if (done <= 0)
            {
                return;
            }

            Show(FxShout, transform.position);
            _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindTribe, done });

            Plugin.Detail("Bokr calls " + done + " of his tribe: " + blades + " with blades, " + archers + " with bows and " +
                shamansThisWave + " shaman(s), with " + have + " already standing.");
        }

        // His shield: up while a shaman of his stands near him, taken off
        // when none does, and after it comes down it rests before another.
        private void Warding()
        {
            if (Time.time < _nextShieldCheck)
            {
                return;
            }
            // The check clock is moved first, so whatever happens below it runs at most every two
            // seconds.
            _nextShieldCheck = Time.time + ShieldCheck;

            SEMan statuses = _character.GetSEMan();
            if (statuses == null)
            {
                return;
            }

            // Makes sure the shield is in the ObjectDB before it is looked up by hash.
            MakeShield();
            int shield = ShieldName.GetStableHashCode();
            bool holding = statuses.HaveStatusEffect(shield);

            // The rest clock runs from the moment it comes down, however it goes.
            if (_shielded && !holding)
            {
                _shielded = false;
                _nextShield = Time.time + ShieldRest;
            }

            int all;
            int shamans;
            Count(out all, out shamans);

            // With the shield toggled off, or no shaman of his near him, a standing shield is
            // taken off and the rest clock starts.
            if (!ShieldOn || shamans == 0)
            {
                if (holding)
                {
                    statuses.RemoveStatusEffect(shield, true);
                    _shielded = false;
                    _nextShield = Time.time + ShieldRest;
                    Show(FxBreak, _character.GetCenterPoint());
                    _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindShieldDown, 0 });
                }

                return;
            }

            // Nothing is added while one stands or while the rest from the last one runs.
            if (holding || Time.time < _nextShield)
            {
                return;
            }

            // A failed add waits out a full rest before trying again.
            if (statuses.AddStatusEffect(shield, true, 1, ShieldHolds, -1) == null)
            {
                _nextShield = Time.time + ShieldRest;
                return;
            }

            _shielded = true;
            _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindShield, shamans });

            Plugin.Detail("Bokr's shaman casts a shield over him that holds " + Mathf.RoundToInt(ShieldHolds) +
                " damage, with " + shamans + " shaman(s) standing.");
        }

        // While he is hurt, he heals a share of his health for each of his
        // tribe standing near him.
        private void Eating()
        {
            if (!EatsOn || Time.time < _nextEat)
            {
                return;
            }
            // The clock starts over whether or not he eats.
            _nextEat = Time.time + EatEvery;

            // 99.5 percent or more counts as full health, and he does not heal.
            if (_character.GetHealthPercentage() >= 0.995f)
            {
                return;
            }

            int all;
            int shamans;
            Count(out all, out shamans);
            if (all <= 0)
            {
                return;
            }

            // For example, with 20000 max health, the default share 0.005 and 3 goblins near him,
            // he heals 300.
            float took = _character.GetMaxHealth() * HealShare * all;
            _character.Heal(took, true);

            Show(FxEat, _character.GetCenterPoint());
            _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindEat, all });

            Plugin.Detail("Bokr eats a page for each of " + all + " of his tribe still standing and takes back " +
                Mathf.RoundToInt(took) + " health.");
        }

        // His fire: with his target close, he is held still with a taunt, a
        // smash plays part way through, and the nova goes off under him.
        private void Burning()
        {
            // With the nova off, even one already wound up never goes off.
            if (!NovaOn)
            {
                return;
            }

            // A nova already wound up goes off before another is begun.
            if (_novaAt > 0f)
            {
                // The smash plays part way through the hold.
                if (_smashAt > 0f && Time.time >= _smashAt)
                {
                    _smashAt = 0f;
                    if (_anim != null && !_character.IsStaggering())
                    {
                        _anim.SetTrigger(SmashTrigger);
                    }
                }

                if (Time.time < _novaAt)
                {
                    return;
                }
                // Cleared before the checks below, so a blast that cannot go off is not tried
                // again.
                _novaAt = 0f;

                // If he died inside the hold there is no blast.
                if (_character.IsDead())
                {
                    return;
                }

                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(NovaName) : null;
                if (prefab == null)
                {
                    return;
                }

                GameObject area = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
                Aoe nova = area != null ? area.GetComponent<Aoe>() : null;
                if (nova != null)
                {
                    // Damage set from NovaHit as it stands now, not as it stood at registration.
                    nova.m_damage = new HitData.DamageTypes { m_fire = NovaHit };
                    nova.Setup(_character, Vector3.zero, -1f, null, null, null);
                }

                Show(FxNova, transform.position);
                return;
            }

            if (Time.time < _nextNova)
            {
                return;
            }

            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            // Target distance is compared with the nova's reach scaled by his size.
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > NovaReach * transform.localScale.x)
            {
                return;
            }

            // Never begun mid-swing, staggered, or off the ground.
            if (_character.InAttack() || _character.IsStaggering() || !_character.IsOnGround())
            {
                return;
            }

            // The hold lasts 2.35 seconds: the smash trigger plays 0.9 seconds in and the blast
            // goes off at the end of it.
            _nextNova = Time.time + NovaWait;
            float wind = 2.15f;
            _smashAt = Time.time + NovaRoar;
            _novaAt = Time.time + wind + 0.2f;

            BossHold.Hold(_ai, _character, wind + 0.2f);
            if (_anim != null)
            {
                _anim.SetTrigger("taunt");
            }

            // BossDirector is given him, his position, the nova radius and the wind-up time.
            BossDirector.Mark(_character, "MP_Bokr", transform.position, NovaRadius, wind);
            Show(FxDebt, transform.position);
            _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindNova, 1 });
        }

        // His rain: meteors called down on his enemies while one is in reach.
        private void Raining()
        {
            if (!MeteorsOn || Time.time < _nextMeteors)
            {
                return;
            }

            // Only while there is a target in reach.
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            if (target == null || Vector3.Distance(target.transform.position, transform.position) > MeteorReach)
            {
                return;
            }

            // Advanced before calling, so a failed call still waits the full rest.
            _nextMeteors = Time.time + MeteorWait;

            // Meteors aim at random enemies within 15 metres of the spawn point, drop from 50
            // metres at a speed of 30, and come half a second apart.
            if (!Call(MeteorName, MeteorMany, SpawnAbility.TargetType.RandomEnemy, 15f, 50f, 30f, 0.5f, false))
            {
                return;
            }

            _view.InvokeRPC(ZNetView.Everybody, CallCall, new object[] { KindMeteors, MeteorMany });

            // The count logged is MeteorMany as read here.
            Plugin.Detail("Bokr calls " + MeteorMany + " of Yagluth's meteors down, before boss scaling.");
        }

        // His tribe goes when he does. Each is removed where it is owned, or
        // claimed first when he was the owner.
        private void Clear(bool mine)
        {
            try
            {
                // Without a ZNetScene nothing can be destroyed, so nothing is cleared.
                if (ZNetScene.instance == null)
                {
                    return;
                }

                Vector3 place = transform.position;
                int gone = 0;
                // Iterates a copy of the list, since destroying characters while walking it could
                // change it.
                foreach (Character one in new List<Character>(Character.GetAllCharacters()))
                {
                    if (one == null || one.IsDead() || !IsTribe(Utils.GetPrefabName(one.gameObject)) ||
                        Vector3.Distance(one.transform.position, place) > CleanReach)
                    {
                        continue;
                    }

                    ZNetView view = one.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    // A goblin owned elsewhere is left to its owner unless he was the owner, in
                    // which case it is claimed first and then destroyed.
                    if (!view.IsOwner())
                    {
                        if (!mine)
                        {
                            continue;
                        }

                        view.ClaimOwnership();
                    }

                    // The spawn effect plays only on this client, where each goblin disappears.
                    BossFx.Local(Fx[FxRise], one.transform.position, Quaternion.identity, 8f, 1f);
                    ZNetScene.instance.Destroy(one.gameObject);
                    gone++;
                }

                if (gone > 0)
                {
                    Plugin.Detail("Bokr is gone, and " + gone + " of his tribe ran with the debt unpaid.");
                }
            }
            catch (Exception caught)
            {
                Plugin.Detail("Bokr's tribe could not all be cleared: " + caught.Message);
            }
        }
        /// <summary>
        /// Registered once with Timing, and Update adds its elapsed time under this entry for every
        /// instance on each frame.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("BokrPowers.Update, every one of them");
    }
}
