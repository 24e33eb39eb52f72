using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What the Red One does on his own once he is fought. He steps up into a second and a
    /// third stage as his health drops. From the second stage he calls two Wolf pups, up to
    /// four calls per stage. At the third stage he brings spears down out of the sky with
    /// lightning, over the places the players are standing. His own weapons hit harder with
    /// every stage. Each power has its own toggle.
    /// </summary>
    internal sealed class RedOnePowers : MonoBehaviour
    {
        /// <summary>How far in the spears can fall.</summary>
        private const float SkyReach = 44f;
        /// <summary>How long the spot is marked before the spear is thrown down.</summary>
        private const float MarkTime = 1.5f;
        /// <summary>How long the spear takes to fall to the ground.</summary>
        private const float DropTime = 0.4f;
        /// <summary>How high over the spot the spear is thrown from.</summary>
        private const float DropHeight = 25f;
        /// <summary>The radius of the ring marking where the spear strikes.</summary>
        private const float StrikeRadius = 3.0f;

        /// <summary>
        /// The size of the sky spear and the height of its tip over its pivot, used to stand
        /// it on the ground where it lands.
        /// </summary>
        private const float SpearScale = 2.2f;
        /// <summary>
        /// Height of the spear's tip over its pivot at scale one; times SpearScale it sets where
        /// the pivot stands, so 1.52 × 2.2 puts the tip about 3.34 over the pivot.
        /// </summary>
        private const float SpearTip = 1.52f;

        /// <summary>How far into the ground the spear is pushed there, so it stands planted.</summary>
        private const float SpearBury = 0.7f;

        /// <summary>How long it stands before it is taken back down into the ground.</summary>
        private const float SpearStay = 3.5f;
        /// <summary>
        /// How long the spear takes to sink out of sight after it has stood its time.
        /// </summary>
        private const float SpearSink = 1.5f;

        /// <summary>How many struck spots, and so spears, can be standing at once.</summary>
        private const int MostStrikes = 24;

        /// <summary>The effect that rises on him when he steps up a stage.</summary>
        private const string RiseFx = "fx_DvergerMage_Support_start";

        /// <summary>The vanilla creature he calls to himself; the Wolf stands in for both pups.</summary>
        private const string Hound = "Wolf";

        /// <summary>
        /// The stage he has reached, kept on his ZDO so it survives a change of owner and every
        /// client reads the same value. It is only ever raised, never lowered.
        /// </summary>
        private const string PhaseKey = "MP_RedOnePhase";
        /// <summary>
        /// RPC names; each is registered once in Awake and must match on every client.
        /// </summary>
        private const string StageCall = "MP_RedOneStage";
        private const string HuntCall = "MP_RedOneHunt";
        private const string SkyCall = "MP_RedOneSky";
        private const string RaiseFx = "vfx_spawn";
        private const string BoltFx = "fx_JotunWitch_LightningBolt_Explosion";
        private const string ThunderFx = "sfx_thunder";
        private const string ThunderSpare = "sfx_staffthunderblood_thunder";

        /// <summary>Two crows the Red One keeps, circling him in a fixed wheel.</summary>
        private const string CrowPrefab = "Crow";
        private const string CrowModel = "crow_anim";
        private const string FeatherFx = "vfx_raven_feathers";

        /// <summary>How far out, how fast and how large the ravens wheel above him.</summary>
        private const float RavenRadius = 2.4f;
        private const float RavenTurn = 70f;
        private const float RavenSize = 1.7f;

        private const string MarkFx = "fx_Lightning_red";
        private const string ChargeFx = "fx_JotunWitch_LightningBolt_Charge";
        private const string ChargeSpare = "fx_lightningstaff_charge";
        private const string ChargeSfx = "sfx_StaffLightning_charge";
        private const string ChargeSfxSpare = "sfx_staff_lightning_charge";
        private const string StrikeFx = "fx_redlightning_burst";

        /// <summary>
        /// How long he waits after one of his pups has fallen before he calls another, so
        /// that killing the pups is a rhythm and not an endless stream.
        /// </summary>
        private const float HoundRest = 30f;

        /// <summary>How many pups the Red One can call at one stage of the fight.</summary>
        private const int HoundsPerStage = 4;

        /// <summary>
        /// Server-synced settings. Any of them may still be null when this runs, so every read
        /// below falls back to a default.
        /// </summary>
        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<float> DamageStep;
        internal static Synced<bool> Ravens;
        internal static Synced<bool> Aura;
        internal static Synced<bool> Wolves;
        internal static Synced<float> WolfHealth;
        internal static Synced<bool> SkyFall;
        internal static Synced<float> SkyFallRest;
        internal static Synced<float> SkyFallDamage;
        internal const string GeriName = "MP_RedOne_Geri";
        internal const string FrekiName = "MP_RedOne_Freki";

        /// <summary>
        /// Wolves and the sky fall hang off the stage toggle: with stages off he never leaves stage
        /// one, so neither can start.
        /// </summary>
        private static bool StagesOn => RedOne.On && Stages != null && Stages.Value;
        private static bool RavensOn => RedOne.On && Ravens != null && Ravens.Value;
        private static bool AuraOn => RedOne.On && Aura != null && Aura.Value;
        private static bool WolvesOn => StagesOn && Wolves != null && Wolves.Value;
        private static bool SkyFallOn => StagesOn && SkyFall != null && SkyFall.Value;
        /// <summary>
        /// Health percents where the stages begin. The third is held at or below the second, so
        /// with 65 and 80 set both begin at 65 and he goes straight to stage three.
        /// </summary>
        private static int SecondAt => SecondPhase == null ? 65 : Mathf.Clamp(SecondPhase.Value, 5, 95);
        private static int ThirdAt => Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95));
        /// <summary>
        /// Damage multiplier per stage, kept between 1 and 3 so a stage never weakens him.
        /// </summary>
        private static float HitStep => DamageStep == null ? 1f : Mathf.Clamp(DamageStep.Value, 1f, 3f);
        private static float HoundHealth => WolfHealth == null ? 900f : Mathf.Clamp(WolfHealth.Value, 10f, 20000f);
        private static float FallWait => SkyFallRest == null ? 12f : Mathf.Clamp(SkyFallRest.Value, 3f, 120f);
        private static float FallHit => SkyFallDamage == null ? 105f : Mathf.Clamp(SkyFallDamage.Value, 1f, 1000f);

        /// <summary>How often he looks over his pack.</summary>
        private const float HoundLook = 1f;
        /// <summary>
        /// Only pups within this many metres of him count toward his pack.
        /// </summary>
        private const float HoundReach = 60f;

        /// <summary>
        /// Time spent in Update summed over every instance under one timing entry.
        /// </summary>
        private static readonly int UpdateTiming = Timing.Part("RedOnePowers.Update, every one of them");

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private bool _hooked;
        /// <summary>
        /// The stage this client last applied to his weapons. It starts at 1, so stage one never
        /// rescales them.
        /// </summary>
        private int _shown;
        private float _nextFall;
        private GameObject _birds;
        private GameObject _drift;
        private float _nextLook;
        private float _nextHound;
        private int _houndStage;
        private int _houndsCalled;
        private int _packLast;
        /// <summary>
        /// His weapons and their damage as first recorded, index for index; every stage scales from
        /// these copies.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
        private bool _took;
        private readonly List<GameObject> _sky = new List<GameObject>();
        private readonly List<Animator> _wings = new List<Animator>();
        private bool _cleared;
        /// <summary>
        /// Each warning is written once per session, not once per Red One.
        /// </summary>
        private static bool _saidNoSpear;
        private static bool _saidNoCrow;
        private static bool _saidNoRing;
        private static Material _ringLook;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            // Registering the same RPC name twice on one view would clash, so it is done only
            // once.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int>(HuntCall, Marked);
                _view.Register<ZPackage>(SkyCall, Sky);
            }

            _shown = 1;
            // The first sky fall comes no sooner than 15 seconds after he appears.
            _nextFall = Time.time + 15f;
        }

        private void Start()
        {
            // Runs on every client once his components are in place.
            RedOneLightning.Arm(_humanoid);
            Circle();
            Drift();
        }

        /// <summary>Dark feathers dropping behind him while he walks.</summary>
        private void Drift()
        {
            if (!AuraOn || _drift != null)
            {
                return;
            }

            // Nothing to draw without a screen, so no feathers are made there.
            if (BossFx.NoScreen())
            {
                return;
            }

            // Made on this client only; every client makes its own feathers.
            _drift = BossFx.Local(FeatherFx, transform.position + Vector3.up * 1.9f,
                Quaternion.identity);
            if (_drift == null)
            {
                return;
            }

            _drift.transform.SetParent(transform, worldPositionStays: true);
            _drift.name = "RedOneFeathers";

            // Loop them instead of letting them stop: the effect is a short burst that ends.
            foreach (ParticleSystem one in _drift.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = one.main;
                main.loop = true;
                // The loop lasts at least four seconds, so a burst that ran shorter doesn't
                // restart too fast.
                main.duration = Mathf.Max(main.duration, 4f);
                if (!one.isPlaying)
                {
                    one.Play();
                }
            }

            // The burst's own lifetime objects would still clean it up; this one is a loop.
            foreach (TimedDestruction timed in _drift.GetComponentsInChildren<TimedDestruction>(true))
            {
                Destroy(timed);
            }

            Plugin.Detail("Raven feathers drift off the Red One now.");
        }

        /// <summary>
        /// The Red One's own ravens: clones of the vanilla Crow's model, kept above him in an
        /// empty that is turned on its own, so they wheel around him. No crow in the build,
        /// no birds: the fight is the same and the log names what is missing.
        /// </summary>
        private void Circle()
        {
            // Made on each client, like the feathers; nothing about them is networked.
            if (!RavensOn || _birds != null || BossFx.NoScreen())
            {
                return;
            }

            GameObject prefab = BossFx.Find(CrowPrefab);
            // Only the model child is cloned, not the Crow prefab itself, so no live creature with
            // its own AI or network view is made.
            Transform model = prefab != null ? prefab.transform.Find(CrowModel) : null;
            if (model == null)
            {
                if (!_saidNoCrow)
                {
                    _saidNoCrow = true;
                    Plugin.Log.LogWarning("The Red One's ravens are made from the game's own Crow and it is not in this world, so he walks without them. " +
                                          "Everything else is unaffected.");
                }

                return;
            }

            // Above his head, clear of the aura and of where the weapons cross in front of him.
            _birds = new GameObject("RedOneRavens");
            _birds.transform.SetParent(transform, worldPositionStays: false);
            _birds.transform.localPosition = Vector3.up * 3.2f;

            // Two, opposite each other, so they are in sight together as they turn.
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? 1f : -1f;
                GameObject bird = Object.Instantiate(model.gameObject, _birds.transform);
                bird.name = "RedOneRaven";
                // The second bird sits half a metre higher, so the two don't cross at one height.
                bird.transform.localPosition = new Vector3(side * RavenRadius, i * 0.5f, 0f);

                // Each faces along the circle it travels.
                bird.transform.localRotation = Quaternion.LookRotation(Vector3.back * side);
                bird.transform.localScale = model.localScale * RavenSize;
                Animator wings = bird.GetComponentInChildren<Animator>();
                if (wings != null)
                {
                    _wings.Add(wings);
                }
            }

            Plugin.Detail("Two ravens came down to circle the Red One.");
        }

        /// <summary>Flaps the wings and turns the ring around him; reads nothing of the fight.</summary>
        private void Wheel()
        {
            if (_birds == null)
            {
                return;
            }

            // A full turn every few seconds, carrying the birds round with it.
            _birds.transform.rotation = Quaternion.Euler(0f, Time.time * RavenTurn, 0f);

            for (int i = 0; i < _wings.Count; i++)
            {
                if (_wings[i] != null && _wings[i].isActiveAndEnabled)
                {
                    // Set every frame, since the clone's animator may drop back to its idle state.
                    _wings[i].SetBool("flying", true);
                }
            }
        }

        private void OnDestroy()
        {
            Clear();
        }

        private void Clear()
        {
            // Stops any spear still waiting to strike or show before the objects are destroyed.
            StopAllCoroutines();
            // The spears and effects belong to this fight: whatever is still up when it ends
            // comes down with it.
            for (int i = 0; i < _sky.Count; i++)
            {
                if (_sky[i] != null)
                {
                    Object.Destroy(_sky[i]);
                }
            }

            _sky.Clear();
        }

        /// <summary>Keeps an object he put up in the field, so it is taken down when the fight ends.</summary>
        private GameObject Keep(GameObject one)
        {
            if (one != null)
            {
                // Entries already destroyed are dropped on each add, so the list doesn't grow over
                // a long fight.
                _sky.RemoveAll(gone => gone == null);
                _sky.Add(one);
            }

            return one;
        }

        private void Update()
        {
            long began = Timing.Begin();
            try
            {
            Wheel();
            // Cleared once at death, but the ravens keep turning until the object itself is gone.
            if (_character != null && _character.IsDead())
            {
                if (!_cleared)
                {
                    _cleared = true;
                    Clear();
                }

                return;
            }

            if (_character == null || _view == null || !_view.IsValid())
            {
                return;
            }

            ZDO zdo = _view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            bool owner = _view.IsOwner();
            // A missing or zero value means stage one.
            int recorded = zdo.GetInt(PhaseKey, 0);
            int phase = recorded < 1 ? 1 : recorded;

            // Only the owner decides the stage; the rest read it from the ZDO, so two clients
            // can't each announce a step.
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

            // Runs on every client, owner or not, so each one scales its own copy of his weapons
            // when the stage changes.
            if (phase != _shown)
            {
                _shown = phase;
                if (phase > 1)
                {
                    Apply(phase);
                }
            }

            // Wolves and spears come from the owner alone; other clients only draw what the RPCs
            // send them.
            if (!owner)
            {
                return;
            }

            if (phase >= 2)
            {
                Pack(phase);
            }

            if (phase >= 3)
            {
                Fall();
            }
            }
            finally
            {
                Timing.Add(UpdateTiming, began);
            }
        }

        /// <summary>The stage he should be on for how worn down he is now.</summary>
        private int Wanted()
        {
            // Health as a percent, 0 to 100, to match the configured stage thresholds.
            float now = _character.GetHealthPercentage() * 100f;
            if (now <= ThirdAt)
            {
                return 3;
            }

            if (now <= SecondAt)
            {
                return 2;
            }

            return 1;
        }

        private void Announce(int phase)
        {
            // Everyone: two players watching the same fight must see the same stage.
            _view.InvokeRPC(ZNetView.Everybody, StageCall, phase);
            BossFx.Everyone(BossFx.Pick(ThunderFx, ThunderSpare), transform.position);
            if (AuraOn)
            {
                BossFx.Everyone(RiseFx, transform.position + Vector3.up * 1.2f);
            }
        }

        private void Told(long sender, int phase)
        {
            if (MessageHud.instance == null)
            {
                return;
            }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Loc.Token(phase >= 3 ? "redone_stage_three" : "redone_stage_two"));
        }

        /// <summary>
        /// The HUD message comes only when at least one player is targeted.
        /// </summary>
        private void Marked(long sender, int many)
        {
            if (MessageHud.instance == null || many <= 0)
            {
                return;
            }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Loc.Token("redone_skyfall"));
        }

        /// <summary>Takes stock of his own weapons once, before the first stage ever steps on them.</summary>
        private void Own()
        {
            // Run once only: records made after a stage had scaled the weapons would already hold
            // the scaled damage.
            if (_took || _humanoid == null)
            {
                return;
            }

            Inventory inventory = _humanoid.GetInventory();
            if (inventory == null)
            {
                return;
            }

            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            if (all == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in all)
            {
                if (item != null && item.m_shared != null)
                {
                    // His own copy of the item data, so scaling it never touches other Red Ones.
                    item.m_shared = Unshare(item.m_shared);
                    _mine.Add(item);
                    // The damage is copied here, before any stage changes it.
                    _mineDamage.Add(item.m_shared.m_damages);
                }
            }

            _took = true;
        }

        /// <summary>A shallow copy of an item's data, kept by this Red One alone.</summary>
        private static ItemDrop.ItemData.SharedData Unshare(ItemDrop.ItemData.SharedData shared)
        {
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            return (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null);
        }

        /// <summary>
        /// Every stage hits harder from here on. Each of his own weapons is set from the damage
        /// recorded before the first stage, scaled once for the stage he is on, so the steps
        /// never compound on one another.
        /// </summary>
        private void Apply(int phase)
        {
            Own();
            // Stage 2 gives one step and stage 3 two: with a step of 1.5, stage 3 multiplies the
            // recorded damage by 2.25.
            int steps = Mathf.Max(0, phase - 1);
            float scale = Mathf.Pow(HitStep, steps);

            float best = 0f;
            for (int i = 0; i < _mine.Count; i++)
            {
                ItemDrop.ItemData item = _mine[i];
                if (item != null && item.m_shared != null)
                {
                    // DamageTypes is a struct, so this is a copy; scaling it leaves the recorded
                    // value untouched.
                    HitData.DamageTypes damage = _mineDamage[i];
                    damage.Modify(scale);
                    item.m_shared.m_damages = damage;
                }
            }

            for (int i = 0; i < _mine.Count; i++)
            {
                if (_mine[i] != null && _mine[i].m_shared != null)
                {
                    float hardest = _mine[i].m_shared.m_damages.GetTotalDamage();
                    if (hardest > best)
                    {
                        best = hardest;
                    }
                }
            }

            Plugin.Log.LogInfo("The Red One steps into stage " + phase + ": blows up " +
                               Mathf.RoundToInt((scale - 1f) * 100f) + " percent over " + _mine.Count + " of his own weapons. " +
                               "His hardest blow now lands " + Mathf.RoundToInt(best) + " before armour.");
        }

        /// <summary>Registers his two pups once, each as its own clone of one game creature.</summary>
        internal static void RegisterHounds()
        {
            Breed(GeriName, "redone_geri");
            Breed(FrekiName, "redone_freki");
        }

        private static void Breed(string name, string token)
        {
            // Already registered, for example on a second call: the first clone stays.
            if (PrefabManager.Instance.GetPrefab(name) != null)
            {
                return;
            }

            // The faction is written on the clone's own Character as well as through the
            // creature config.
            GameObject hound = PrefabManager.Instance.CreateClonedPrefab(name, Hound);
            if (hound == null)
            {
                Plugin.Log.LogWarning("Could not clone Wolf for the Red One's " + name + ", so he fights without that wolf. " +
                                      "Everything else is unaffected.");
                return;
            }

            Character character = hound.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token(token);
                character.m_faction = Character.Faction.Boss;
                // Health on the prefab; Call sets it again on each pup, since it is only read here
                // at registration.
                character.m_health = HoundHealth;
            }

            // The pups drop nothing.
            CharacterDrop drop = hound.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // Given an empty list rather than null, so the drop code finds nothing to give.
                drop.m_drops = new List<CharacterDrop.Drop>();
            }

            var config = new CreatureConfig { Faction = Character.Faction.Boss };
            var custom = new CustomCreature(hound, fixReference: false, config);
            if (!CreatureManager.Instance.AddCreature(custom))
            {
                Plugin.Log.LogWarning("The Red One's " + name + " could not be added as a creature, so he fights without that wolf. " +
                                      "Everything else is unaffected.");
            }
        }

        /// <summary>
        /// Tops his own pack up while he stands: fewer than two pups near him and no rest
        /// pending, he calls whichever of the two is missing, up to four calls per stage.
        /// The count starts over at every new stage. A called pup hunts the player.
        /// </summary>
        private void Pack(int phase)
        {
            if (!WolvesOn || Time.time < _nextLook)
            {
                return;
            }

            _nextLook = Time.time + HoundLook;
            // A new stage gives him a fresh four calls.
            if (phase != _houndStage)
            {
                _houndStage = phase;
                _houndsCalled = 0;
            }

            bool gerisOut = false;
            bool freksOut = false;
            int count = 0;
            foreach (Character mob in Character.GetAllCharacters())
            {
                if (mob == null || mob.IsDead())
                {
                    continue;
                }

                string name = mob.gameObject.name;
                // Spawned clones carry "(Clone)" after the prefab name, so names are matched by
                // their start.
                bool geri = name.StartsWith(GeriName, System.StringComparison.Ordinal);
                bool freki = name.StartsWith(FrekiName, System.StringComparison.Ordinal);
                if (!geri && !freki || Vector3.Distance(mob.transform.position, transform.position) > HoundReach)
                {
                    continue;
                }

                count++;
                gerisOut |= geri;
                freksOut |= freki;
            }

            // A pup fell or wandered out of reach since the last look: the rest starts again from
            // now.
            if (count < _packLast)
            {
                _nextHound = Time.time + HoundRest;
            }

            _packLast = count;
            // One pup out is enough to call its partner, but only when no rest is pending.
            if (count >= 2 || Time.time < _nextHound)
            {
                return;
            }

            // He calls only a pup that is not already out.
            if (!gerisOut && Call(GeriName, 0))
            {
                // Counted at once so the next look doesn't read the new pup as a loss before it is
                // found.
                _packLast++;
            }

            if (!freksOut && Call(FrekiName, 1))
            {
                _packLast++;
            }
        }

        private bool Call(string name, int side)
        {
            if (_houndsCalled >= HoundsPerStage)
            {
                return false;
            }

            GameObject hound = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (hound == null)
            {
                return false;
            }

            // Side 0 gives π and side 1 gives 2π, so the two pups appear on opposite sides of him,
            // each turned up to 0.4 radians off, 2.5 to 4 m out.
            float a = (side + 1) * Mathf.PI + Random.Range(-0.4f, 0.4f);
            Vector3 at = transform.position +
                         new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(2.5f, 4f);
            if (ZoneSystem.instance != null)
            {
                // Raised to the ground so the pup doesn't appear under the terrain.
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            }

            // The effect plays first, so the wolf comes out of it.
            BossFx.Everyone(RaiseFx, at);
            GameObject born = Object.Instantiate(hound, at, Quaternion.identity);
            if (born == null)
            {
                return false;
            }

            // Counted only once a pup has actually been made, so a failed call doesn't use up one
            // of the four.
            _houndsCalled++;
            Character c = born.GetComponent<Character>();
            if (c != null)
            {
                c.SetMaxHealth(HoundHealth);
                c.SetHealth(HoundHealth);
            }

            MonsterAI ai = born.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
            }

            Plugin.Detail("The Red One called " + name + ", " + _houndsCalled + " of " + HoundsPerStage + " this stage.");
            return true;
        }

        private void Fall()
        {
            if (!SkyFallOn || Time.time < _nextFall)
            {
                return;
            }

            // The next fall is timed from now even when no player is near, so an empty look still
            // waits out the rest.
            _nextFall = Time.time + FallWait;

            // One spear per player within reach, and one or two more on the ground around
            // him, each marked and struck on its own.
            List<Player> close = new List<Player>();
            Player.GetPlayersInRange(transform.position, SkyReach, close);
            List<Vector3> dropped = new List<Vector3>();
            List<float> later = new List<float>();
            for (int i = 0; i < close.Count && dropped.Count < MostStrikes; i++)
            {
                Player one = close[i];
                if (one == null || one.IsDead())
                {
                    continue;
                }

                dropped.Add(Ground(one.transform.position));
                later.Add(0f);
            }

            int hunted = dropped.Count;
            if (hunted == 0)
            {
                return;
            }

            // Random.Range with ints leaves out the top, so this is 1 or 2.
            int second = Random.Range(1, 3);
            for (int i = 0; i < second && dropped.Count < MostStrikes; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                Vector3 at = transform.position +
                             new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(5f, 13f);
                dropped.Add(Ground(at));
                later.Add(Random.Range(0.15f, 0.5f));
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(dropped.Count);
            for (int i = 0; i < dropped.Count; i++)
            {
                pkg.Write(dropped[i]);
                pkg.Write(later[i]);
                // Damage runs here on the owner; the RPC below sends the same points and delays so
                // every client, the owner too, draws them.
                StartCoroutine(Land(dropped[i], later[i]));
            }

            _view.InvokeRPC(ZNetView.Everybody, SkyCall, pkg);
            _view.InvokeRPC(ZNetView.Everybody, HuntCall, hunted);
            Plugin.Detail("The Red One calls " + dropped.Count + " spear(s) out of the sky: " + hunted +
                          " on the player(s) within " + Mathf.RoundToInt(SkyReach) + " m and " +
                          (dropped.Count - hunted) + " around him.");
            if (RedOne.SpearModel() == null && !_saidNoSpear)
            {
                _saidNoSpear = true;
                Plugin.Log.LogWarning("The Red One's spear model is not in this build, so only the lightning shows where his sky spear lands. " +
                                      "It still marks the ground and hits the same way.");
            }
        }

        /// <summary>Where the spear lands on the ground rather than floating at the player's breast.</summary>
        private static Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 2))
            {
                at.y = height;
            }

            return at;
        }

        /// <summary>Strikes the players standing close to the struck spot once the spear has landed.</summary>
        private IEnumerator Land(Vector3 at, float wait)
        {
            // Damage lands after the delay, the marking, the drop and 0.2 s more, so the hit comes
            // just after the spear strikes on screen; with no delay that is 2.1 s.
            yield return new WaitForSeconds(wait + MarkTime + DropTime + 0.2f);

            // Stops if he died or ownership moved while it waited, so no hit comes from a Red One
            // that no longer owns the fight.
            if (_character == null || _character.IsDead() || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                yield break;
            }

            // A little inside the drawn ring, so standing on its edge is a miss.
            const float Reach = StrikeRadius * 0.9f;
            List<Player> close = new List<Player>();
            Player.GetPlayersInRange(at, Reach, close);
            for (int i = 0; i < close.Count; i++)
            {
                Player who = close[i];
                if (who == null || who.IsDead())
                {
                    continue;
                }

                Vector3 away = who.transform.position - at;
                away.y = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_lightning = FallHit;
                // The pierce share is FallHit × DropTime: at the default 105 that is 42 pierce on
                // top of 105 lightning.
                hit.m_damage.m_pierce = FallHit * DropTime;
                hit.m_point = who.GetCenterPoint();
                // Pushes outward and down from the spot; a player right at the centre is pushed
                // straight down.
                hit.m_dir = away.sqrMagnitude > 0.01f ? (away.normalized + Vector3.down).normalized : Vector3.down;
                hit.m_dodgeable = true;
                // Can be dodged but not blocked.
                hit.m_blockable = false;
                hit.SetAttacker(_character);
                who.Damage(hit);
            }
        }

        /// <summary>Stands the spear, and marks where it strikes, where it lands.</summary>
        private void Sky(long sender, ZPackage pkg)
        {
            if (pkg == null || BossFx.NoScreen() || _character == null || _character.IsDead())
            {
                return;
            }

            try
            {
                int count = pkg.ReadInt();
                // A count out of this range is skipped outright; it is never read as a list.
                if (count <= 0 || count > MostStrikes)
                {
                    return;
                }

                for (int i = 0; i < count; i++)
                {
                    Vector3 at = pkg.ReadVector3();
                    // Held to 0 to 2 s, whatever the sender wrote.
                    float wait = Mathf.Clamp(pkg.ReadSingle(), 0f, 2f);
                    // Points far from him are left out, so a stray packet can't put effects across
                    // the map.
                    if (Vector3.Distance(at, transform.position) > SkyReach * 2f)
                    {
                        continue;
                    }

                    StartCoroutine(Show(at, wait));
                }
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("The Red One's sky spear could not be shown: " + error.Message);
            }
        }

        private IEnumerator Show(Vector3 at, float wait)
        {
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }

            GameObject mark = Keep(Mark(at));
            Light glow = mark != null ? mark.GetComponent<Light>() : null;
            LineRenderer ring = mark != null ? mark.GetComponent<LineRenderer>() : null;

            // The charge on the spot first, the red lightning mark, and then the spear from
            // the sky, hanging high over the mark.
            Keep(BossFx.Local(BossFx.First(ChargeFx, ChargeSpare), at + Vector3.up * 0.2f,
                Quaternion.identity, 2.1f));
            Keep(BossFx.Local(MarkFx, at + Vector3.up * 0.3f, Quaternion.identity, 1.9f));
            Keep(BossFx.Local(BossFx.First(ChargeSfx, ChargeSfxSpare), at, Quaternion.identity, 2.5f));
            GameObject look = RedOne.SpearModel();
            GameObject spear = null;
            // The pivot is raised by the spear's scaled tip height, less the bury depth, so the
            // tip ends 0.7 below ground: 1.52 × 2.2 − 0.7 ≈ 2.64 over the spot.
            Vector3 stuck = at + Vector3.up * (SpearTip * SpearScale - SpearBury);
            Vector3 high = stuck + Vector3.up * DropHeight;

            float start = Time.time;
            // The spear falls at MarkTime and has 0.4 s to land, the same as DropTime, so it
            // reaches the ground as the loop ends.
            float strike = MarkTime + 0.4f;
            while (Time.time - start < strike)
            {
                float now = Time.time - start;

                // The ground glows and the ring pulses while the spear is still coming.
                if (glow != null)
                {
                    glow.intensity = Mathf.Lerp(0.6f, 5f, now / strike) * (0.85f + 0.15f * Mathf.Sin(now * 30f));
                }

                if (ring != null)
                {
                    float pulse = 0.1f + 0.08f * Mathf.Abs(Mathf.Sin(now * 8f));
                    ring.startWidth = pulse;
                    ring.endWidth = pulse;
                }

                // Only ever made once, at the moment marking ends.
                if (now >= MarkTime && spear == null && look != null)
                {
                    spear = Keep(Throw(look, high));
                }

                if (spear != null)
                {
                    float fall = Mathf.Clamp01((now - MarkTime) / DropTime);
                    // The squared fall speeds the spear up as it comes down, as if under gravity.
                    spear.transform.position = Vector3.Lerp(high, stuck, fall * fall);
                }

                yield return null;
            }

            // A frame slow enough to jump past the whole drop still puts the spear straight into
            // the ground.
            if (spear == null && look != null)
            {
                spear = Keep(Throw(look, stuck));
            }

            if (spear != null)
            {
                spear.transform.position = stuck;
            }

            Keep(BossFx.Local(BossFx.First(StrikeFx, BoltFx), at + Vector3.up * 0.2f,
                Quaternion.identity, 6f));
            Keep(BossFx.Local(MarkFx, at + Vector3.up * 0.3f, Quaternion.identity, 0.8f));
            Keep(BossFx.Local(BossFx.First(ThunderFx, ThunderSpare), at, Quaternion.identity, 8f));
            if (GameCamera.instance != null)
            {
                GameCamera.instance.AddShake(at, DropHeight, 1.5f, false);
            }

            if (ring != null)
            {
                ring.enabled = false;
            }

            float flash = Time.time;
            while (Time.time - flash < 0.6f)
            {
                if (glow != null)
                {
                    glow.intensity = Mathf.Lerp(9f, 0f, (Time.time - flash) / 0.6f);
                }

                yield return null;
            }

            if (mark != null)
            {
                Destroy(mark);
            }

            // The spear is left standing where it struck, then sinks into the ground
            // instead of blinking out.
            if (spear == null)
            {
                yield break;
            }

            yield return new WaitForSeconds(SpearStay);
            float gone = Time.time;
            while (spear != null && Time.time - gone < SpearSink)
            {
                float u = (Time.time - gone) / SpearSink;
                // It sinks 1.1 times its tip height, so it ends fully below ground; the squared
                // time starts it slowly.
                spear.transform.position = stuck + Vector3.down * (SpearTip * SpearScale * 1.1f * u * u);
                yield return null;
            }

            if (spear != null)
            {
                Destroy(spear);
            }
        }

        /// <summary>The spear model, pointing straight down from where it hangs.</summary>
        private static GameObject Throw(GameObject look, Vector3 at)
        {
            // Its forward points down, with world forward as up, so the spear hangs point first.
            GameObject spear = Object.Instantiate(look, at, Quaternion.LookRotation(Vector3.down, Vector3.forward));
            if (spear == null)
            {
                return null;
            }

            spear.name = "RedOneSkySpear";
            spear.transform.localScale = Vector3.one * SpearScale;

            // Cosmetic only: the model must not carry its own collider, or it could be the
            // thing the player is struck by instead of the ground strike that damages him.
            foreach (Collider one in spear.GetComponentsInChildren<Collider>(true))
            {
                Destroy(one);
            }

            return spear;
        }

        /// <summary>A red ring and glow on the ground where the spear will strike.</summary>
        private static GameObject Mark(Vector3 at)
        {
            GameObject holder = new GameObject("RedOneMark");
            // The light is raised by DropTime, 0.4 m, above the spot.
            holder.transform.position = at + Vector3.up * DropTime;

            // Calmed before it is switched on, like the other effect lights.
            Light light = FxCalm.Calm(holder.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = new Color(1f, 0.12f, 0.05f);
            light.range = StrikeRadius * 2.5f;
            light.intensity = 0.6f;
            light.shadows = LightShadows.None;

            Material look = RingLook();
            if (look == null)
            {
                return holder;
            }

            LineRenderer ring = holder.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            ring.sharedMaterial = look;
            ring.startColor = new Color(1f, 0.1f, 0.05f, 0.9f);
            ring.endColor = ring.startColor;
            ring.startWidth = 0.12f;
            ring.endWidth = 0.12f;

            // A ground decal, not a beam the player is struck by.
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;

            int points = 48;
            ring.positionCount = points;
            for (int i = 0; i < points; i++)
            {
                float a = i * Mathf.PI * 2f / points;
                Vector3 edge = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * StrikeRadius;
                // Each point on the ring is set to the ground, so the ring follows a slope instead
                // of cutting into it.
                Vector3 grounded = Ground(edge);
                ring.SetPosition(i, grounded + Vector3.up * 0.12f);
            }

            return holder;
        }

        /// <summary>A flat unlit Sprites/Default material for the ring, made once.</summary>
        private static Material RingLook()
        {
            // Shared by every ring and made only once.
            if (_ringLook != null)
            {
                return _ringLook;
            }

            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Hidden/Internal-Colored");
            }

            if (shader == null)
            {
                if (!_saidNoRing)
                {
                    _saidNoRing = true;
                    Plugin.Log.LogWarning("The Red One's strike ring has no shader to draw with, so only the glow and the lightning mark where his spear will land.");
                }

                return null;
            }

            _ringLook = new Material(shader);
            _ringLook.name = "RedOneRing";
            return _ringLook;
        }
    }
}
