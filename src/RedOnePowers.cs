using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The part of the Red One fight that turns on as he tires.
    //
    // HIS STAGES. Below 65% and again below 30% he calls it over, and every weapon he wears hits harder for it.
    //
    // HIS RAVENS. Two birds built from the game's own Crow circle him for his whole fight.
    //
    // SKY SPEARS. In the deepest stage spears come down on the players near him and at random around him.
    internal sealed class RedOnePowers : MonoBehaviour
    {
        // The ZDO key that says which stage the fight is at.
        private const string PhaseKey = "MP_RedOnePhase";

        // Broadcast when the stage turns over.
        private const string StageCall = "MP_RedOneStage";

        // Tells everyone the sky is about to fall.
        private const string HuntCall = "MP_RedOneHunt";

        // Sent to everyone with one package holding every strike.
        private const string SkyCall = "MP_RedOneSky";

        private const string RaiseFx = "vfx_spawn";

        private const string BoltFx = "fx_JotunWitch_LightningBolt_Explosion";

        // A clap of thunder.
        private const string ThunderFx = "sfx_thunder";
        private const string ThunderSpare = "sfx_staffthunderblood_thunder";

        // The crow the raven is built from.
        private const string CrowPrefab = "Crow";

        internal const string RavensName = "RedOneRavens";

        // A handful of grey feathers that drift off him.
        private const string FeatherFx = "vfx_raven_feathers";

        // The red bolt over a marked spot.
        private const string MarkFx = "fx_Lightning_red";

        // The charge shown while a strike is being marked.
        private const string ChargeFx = "fx_JotunWitch_LightningBolt_Charge";
        private const string ChargeSpare = "fx_lightningstaff_charge";
        private const string ChargeSfx = "sfx_StaffLightning_charge";
        private const string ChargeSfxSpare = "sfx_staff_lightning_charge";

        // What lands his spear.
        private const string StrikeFx = "fx_redlightning_burst";

        // How far he reaches for players, and how many strikes can be out at one time.
        private const float SkyReach = 44f;
        /// <summary>
        /// Also the most a received package may hold.
        /// </summary>
        private const int MostStrikes = 24;

        // Held on a spot before the spear is thrown.
        private const float MarkTime = 1.5f;

        // How the spear comes down.
        private const float DropTime = 0.4f;
        private const float DropHeight = 25f;

        /// <summary>
        /// Radius of the drawn ring. Damage reaches 90 percent of it.
        /// </summary>
        private const float StrikeRadius = 3f;

        private const float SpearScale = 2.2f;

        // The ring under a strike: a circle drawn on the ground.
        private static Material _ringLook;

        // How high the spear's own tip reaches and how far it is set into the ground.
        private const float SpearTip = 1.52f;
        private const float SpearBury = 0.7f;

        private const float SpearStay = 3.5f;
        private const float SpearSink = 1.5f;

        // Two of them, on opposite sides.
        private const float RavenRadius = 2.4f;
        private const float RavenTurn = 70f;

        private const float RavenSize = 1f;

        // Burst where he turns over to a new stage.
        private const string RiseFx = "fx_DvergerMage_Support_start";

        // His two wolves, and the game's own creature they are cloned from.
        private const string Hound = "Wolf";
        internal const string GeriName = "MP_RedOne_Geri";
        internal const string FrekiName = "MP_RedOne_Freki";

        // How long after a wolf falls before another is called.
        private const float HoundRest = 30f;

        private const int HoundsPerStage = 4;

        private const float HoundLook = 1f;

        // How close his two have to be to count as near him at all.
        private const float HoundReach = 60f;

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

        /// <summary>
        /// Wolves and sky spears also need the stages turned on.
        /// </summary>
        private static bool StagesOn { get { return RedOne.On && Stages != null && Stages.Value; } }
        private static bool RavensOn { get { return RedOne.On && Ravens != null && Ravens.Value; } }
        private static bool AuraOn { get { return RedOne.On && Aura != null && Aura.Value; } }
        private static bool WolvesOn { get { return StagesOn && Wolves != null && Wolves.Value; } }
        private static bool SkyFallOn { get { return StagesOn && SkyFall != null && SkyFall.Value; } }

        // The third stage is never set above the second.
        private static int SecondAt { get { return SecondPhase != null ? Mathf.Clamp(SecondPhase.Value, 5, 95) : 65; } }
        private static int ThirdAt { get { return Mathf.Min(SecondAt, ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95)); } }

        // A weapon starts at one whole step.
        private static float HitStep { get { return DamageStep != null ? Mathf.Clamp(DamageStep.Value, 1f, 3f) : 1f; } }
        private static float HoundHealth { get { return WolfHealth != null ? Mathf.Clamp(WolfHealth.Value, 10f, 20000f) : 900f; } }
        private static float FallWait { get { return SkyFallRest != null ? Mathf.Clamp(SkyFallRest.Value, 3f, 120f) : 12f; } }
        private static float FallHit { get { return SkyFallDamage != null ? Mathf.Clamp(SkyFallDamage.Value, 1f, 1000f) : 105f; } }

        private static readonly int UpdateTiming = Timing.Part("RedOnePowers.Update, every one of them");

        /// <summary>
        /// Kept in step: the damage at an index belongs to the item at the same index.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
        private readonly List<GameObject> _sky = new List<GameObject>();
        private readonly List<Animator> _wings = new List<Animator>();

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        private bool _hooked;
        private int _shown;
        private float _nextFall;

        // The two birds, kept together.
        private GameObject _birds;

        // The grey feathers drifting off him.
        private GameObject _drift;

        private float _nextLook;

        private float _nextHound;
        private int _houndStage;
        private int _houndsCalled;
        private int _packLast;
        private bool _took;
        private bool _cleared;

        private static bool _saidNoSpear;
        private static bool _saidNoCrow;
        private static bool _saidNoRing;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();

            // Guards against registering the RPCs twice on the same view.
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<int>(HuntCall, Marked);
                _view.Register<ZPackage>(SkyCall, Sky);
            }
            _shown = 1;
            // No sky fall for the first 15 s.
            _nextFall = Time.time + 15f;
        }

        private void Start()
        {
            RedOneLightning.Arm(_humanoid);
            Circle();
            Drift();
        }

        // The game's own grey feathers, kept looping round him for the whole fight.
        private void Drift()
        {
            if (!AuraOn || _drift != null) return;
            if (BossFx.NoScreen()) return;
            _drift = BossFx.Local(FeatherFx, transform.position + Vector3.up * 1.9f, Quaternion.identity, 0f, 1f);
            if (_drift == null) return;
            _drift.transform.SetParent(transform, true);
            _drift.name = "RedOneFeathers";
            foreach (ParticleSystem particles in _drift.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.loop = true;
                // Looping for at least 4 s and with TimedDestruction removed, the feathers last as
                // long as he does.
                main.duration = Mathf.Max(main.duration, 4f);
                if (!particles.isPlaying) particles.Play();
            }
            foreach (TimedDestruction dies in _drift.GetComponentsInChildren<TimedDestruction>(true))
                Destroy(dies);
            Plugin.Detail("Raven feathers drift off the Red One now.");
        }

        // Two birds circling over his head, turned to face away from each other.
        private void Circle()
        {
            if (!RavensOn || _birds != null || BossFx.NoScreen()) return;
            if (RavenWings.Model() == null)
            {
                // No crow in this build: he walks without them.
                if (!_saidNoCrow)
                {
                    _saidNoCrow = true;
                    Plugin.Log.LogWarning("The Red One's ravens are made from the game's own Crow and it is not in this world, so he walks without them. Everything else is unaffected.");
                }
                return;
            }
            _birds = new GameObject(RavensName);
            _birds.transform.SetParent(transform, false);
            _birds.transform.localPosition = Vector3.up * 3.2f;
            for (int bird = 0; bird < 2; bird++)
            {
                float side = bird == 0 ? 1f : -1f;
                GameObject level = new GameObject("RedOneRaven");
                level.transform.SetParent(_birds.transform, false);
                // 2.4 m out on either side, with the second bird 0.5 m higher.
                level.transform.localPosition = new Vector3(side * RavenRadius, bird * 0.5f, 0f);
                level.transform.localRotation = Quaternion.LookRotation(Vector3.back * side);
                GameObject body = RavenWings.Body(level.transform, RavenSize);
                if (body == null)
                {
                    // A raven that could not be built leaves no empty holder behind.
                    Destroy(level);
                }
                else
                {
                    Animator wings = body.GetComponentInChildren<Animator>();
                    if (wings != null) _wings.Add(wings);
                }
            }
            Plugin.Detail("Two ravens came down to circle the Red One.");
        }

        private void Wheel()
        {
            if (_birds == null) return;
            // The rotation is set outright from the clock, not stepped. At 70°/s a turn takes
            // about 5.1 s, and the ravens keep turning while he turns.
            _birds.transform.rotation = Quaternion.Euler(0f, Time.time * RavenTurn, 0f);
            for (int wing = 0; wing < _wings.Count; wing++)
                RavenWings.Flap(_wings[wing]);
        }

        private void OnDestroy()
        {
            Clear();
            // The weapons' shared data goes back to the damage recorded by Own.
            for (int index = 0; index < _mine.Count; index++)
                if (_mine[index] != null && _mine[index].m_shared != null) _mine[index].m_shared.m_damages = _mineDamage[index];
        }

        private void Clear()
        {
            // This also stops pending Land coroutines, so no spear hits after his death.
            StopAllCoroutines();
            for (int index = 0; index < _sky.Count; index++)
                if (_sky[index] != null) Destroy(_sky[index]);
            _sky.Clear();
        }

        private GameObject Keep(GameObject one)
        {
            if (one != null)
            {
                // Entries already destroyed are dropped first, so the list does not grow through a
                // long fight.
                _sky.RemoveAll(delegate(GameObject gone) { return gone == null; });
                _sky.Add(one);
            }
            return one;
        }

        // --- The stages, and the ledger they are counted from ---

        private void Update()
        {
            long stamp = Timing.Begin();
            try
            {
            Wheel();
            if (_character != null && _character.IsDead())
            {
                // Cleared once on death, not on every frame after.
                if (!_cleared)
                {
                    _cleared = true;
                    Clear();
                }
                return;
            }
            if (_character == null || _view == null || !_view.IsValid()) return;
            ZDO zdo = _view.GetZDO();
            if (zdo == null) return;
            bool mine = _view.IsOwner();
            int stored = zdo.GetInt(PhaseKey, 0);
            // A ZDO with no stage written reads 0, which counts as stage one.
            int wanted = stored < 1 ? 1 : stored;

            // The stage he is at only ever goes up.
            if (mine && StagesOn)
            {
                int was = Wanted();
                if (was > wanted)
                {
                    wanted = was;
                    zdo.Set(PhaseKey, wanted);
                    Announce(wanted);
                }
            }

            // Every machine applies the stage here from the ZDO value, so weapons match on all of
            // them. _shown starts at 1, so stage one never calls Apply.
            if (wanted != _shown)
            {
                _shown = wanted;
                if (wanted > 1) Apply(wanted);
            }

            // Wolves and sky spears are run only by the owner. The other machines see them through
            // sync and the RPCs.
            if (!mine) return;

            // Stage one has no wolves; stages two and three do.
            if (wanted >= 2) Pack(wanted);

            // The sky comes in at the deepest stage only.
            if (wanted >= 3) Fall();
            }
            finally { Timing.Add(UpdateTiming, stamp); }
        }

        // The deepest stage his health says he has reached.
        private int Wanted()
        {
            float percent = _character.GetHealthPercentage() * 100f;
            // The third threshold is checked first. With both at 40, health at 40 percent goes
            // straight to stage three.
            return percent <= ThirdAt ? 3 : percent <= SecondAt ? 2 : 1;
        }

        // The awakening: the thunder, and his line told to everyone.
        private void Announce(int phase)
        {
            _view.InvokeRPC(ZNetView.Everybody, StageCall, new object[] { phase });
            BossFx.Everyone(BossFx.Pick(ThunderFx, ThunderSpare), transform.position);
            if (AuraOn)
                BossFx.Everyone(RiseFx, transform.position + Vector3.up * 1.2f);
        }

        private void Told(long sender, int phase)
        {
            if (MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Loc.Token(phase >= 3 ? "redone_stage_three" : "redone_stage_two"), 0, null, false, true);
        }

        private void Marked(long sender, int many)
        {
            // No message when no player was marked.
            if (MessageHud.instance == null || many <= 0) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token("redone_skyfall"), 0, null, false, true);
        }

        // --- The stages: what turns up over his own weapon as he falls ---

        // What he has does not change; the numbers on it do, every stage.
        private void Own()
        {
            // Runs once. The damages read here are the base every later stage is counted from, so
            // they must be taken before any stage is applied.
            if (_took || _humanoid == null) return;
            Inventory inventory = _humanoid.GetInventory();
            List<ItemDrop.ItemData> all = inventory == null ? null : inventory.GetAllItems();
            if (all == null) return;
            foreach (ItemDrop.ItemData item in all)
            {
                if (item == null || item.m_shared == null) continue;
                _mine.Add(item);
                _mineDamage.Add(item.m_shared.m_damages);
            }
            _took = true;
        }

        private void Apply(int phase)
        {
            Own();
            // Each stage is scaled from the damage recorded by Own, not from what the weapon holds
            // now. With a step of 1.5, stage two gives 1.5 times and stage three 1.5 × 1.5 = 2.25
            // times, logged as 125 percent.
            int steps = Mathf.Max(0, phase - 1);
            float multiplier = Mathf.Pow(HitStep, steps);
            for (int index = 0; index < _mine.Count; index++)
            {
                ItemDrop.ItemData item = _mine[index];
                if (item == null || item.m_shared == null) continue;
                HitData.DamageTypes damage = _mineDamage[index];
                damage.Modify(multiplier);
                item.m_shared.m_damages = damage;
            }
            float strongest = 0f;
            for (int index = 0; index < _mine.Count; index++)
                if (_mine[index] != null && _mine[index].m_shared != null && _mine[index].m_shared.m_damages.GetTotalDamage() > strongest)
                    strongest = _mine[index].m_shared.m_damages.GetTotalDamage();
            Plugin.Log.LogInfo("The Red One steps into stage " + phase + ": blows up " + Mathf.RoundToInt((multiplier - 1f) * 100f) +
                               " percent over " + _mine.Count + " of his own weapons. His hardest blow now lands " + Mathf.RoundToInt(strongest) + " before armour.");
        }

        // --- The wolves he calls ---

        // Cloned off the game's own Wolf, under his own name and his own life.
        internal static void RegisterHounds()
        {
            Breed(GeriName, "redone_geri");
            Breed(FrekiName, "redone_freki");
        }

        private static void Breed(string name, string token)
        {
            // Already registered: calling this twice adds nothing.
            if (PrefabManager.Instance.GetPrefab(name) != null) return;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, Hound);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone Wolf for the Red One's " + name + ", so he fights without that wolf. Everything else is unaffected.");
                return;
            }
            Character character = prefab.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token(token);
                character.m_faction = Character.Faction.Boss;
                character.m_health = HoundHealth;
            }

            // His hounds leave no drops.
            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
            CustomCreature creature = new CustomCreature(prefab, false, new CreatureConfig { Faction = Character.Faction.Boss });
            if (!CreatureManager.Instance.AddCreature(creature))
                Plugin.Log.LogWarning("The Red One's " + name + " could not be added as a creature, so he fights without that wolf. Everything else is unaffected.");
        }

        // Once a second: counts his two wolves near him and calls back a missing one after a rest.
        private void Pack(int phase)
        {
            if (!WolvesOn || Time.time < _nextLook) return;
            _nextLook = Time.time + 1f;
            // The four-call limit restarts with each new stage.
            if (phase != _houndStage)
            {
                _houndStage = phase;
                _houndsCalled = 0;
            }

            bool geri = false;
            bool freki = false;
            int alive = 0;
            foreach (Character nearby in Character.GetAllCharacters())
            {
                if (nearby == null || nearby.IsDead()) continue;
                string name = nearby.gameObject.name;
                // StartsWith matches the spawned copies, which Unity names with a "(Clone)"
                // suffix.
                bool isGeri = name.StartsWith(GeriName, System.StringComparison.Ordinal);
                bool isFreki = name.StartsWith(FrekiName, System.StringComparison.Ordinal);
                if (!isGeri && !isFreki) continue;
                if (Vector3.Distance(nearby.transform.position, transform.position) > HoundReach) continue;
                alive++;
                geri |= isGeri;
                freki |= isFreki;
            }
            // A drop in the count since the last look means a wolf fell or strayed beyond 60 m.
            // That starts the 30 s rest. _nextHound starts at 0, so the first call is immediate.
            if (alive < _packLast)
                _nextHound = Time.time + HoundRest;
            _packLast = alive;
            // Any two matching wolves within reach stop the call, even if both carry the same
            // name.
            if (alive >= 2 || Time.time < _nextHound) return;
            // A called wolf counts at once, so a later look that does not find it starts the rest.
            if (!geri && Call(GeriName, 0)) _packLast = _packLast + 1;
            if (!freki && Call(FrekiName, 1)) _packLast = _packLast + 1;
        }

        // Owner only: the other machines see the wolf through ordinary object sync.
        private bool Call(string name, int side)
        {
            if (_houndsCalled >= HoundsPerStage) return false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null) return false;
            // Geri goes at π, on the −x side, and Freki at 2π, on the +x side. Each gets ±0.4 rad
            // of spread and lands 2.5 to 4 m from him.
            float angle = (side + 1) * Mathf.PI + UnityEngine.Random.Range(-0.4f, 0.4f);
            Vector3 at = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(2.5f, 4f);
            if (ZoneSystem.instance != null)
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
            BossFx.Everyone(RaiseFx, at);
            GameObject hound = Instantiate(prefab, at, Quaternion.identity);
            if (hound == null) return false;
            _houndsCalled++;
            Character character = hound.GetComponent<Character>();
            if (character != null)
            {
                // The prefab health is set at registration. It is set again here so each wolf
                // spawns at full HoundHealth.
                character.SetMaxHealth(HoundHealth);
                character.SetHealth(HoundHealth);
            }
            MonsterAI brain = hound.GetComponent<MonsterAI>();
            if (brain != null) brain.SetHuntPlayer(true);
            Plugin.Detail("The Red One called " + name + ", " + _houndsCalled + " of " + HoundsPerStage + " this stage.");
            return true;
        }

        // --- Sky spears: targets the players, then one or two more at random ---

        private void Fall()
        {
            if (!SkyFallOn || Time.time < _nextFall) return;
            // The next fall is scheduled before the player check, so with nobody in range he waits
            // a full rest again.
            _nextFall = Time.time + FallWait;
            List<Player> near = new List<Player>();
            Player.GetPlayersInRange(transform.position, SkyReach, near);
            List<Vector3> strikes = new List<Vector3>();
            List<float> wait = new List<float>();

            // One marked on each player in range.
            for (int index = 0; index < near.Count && strikes.Count < MostStrikes; index++)
            {
                Player player = near[index];
                if (player == null || player.IsDead()) continue;
                strikes.Add(Ground(((Component)player).transform.position));
                wait.Add(0f);
            }
            int marked = strikes.Count;
            // With no living player in range nothing falls, not even the random strikes.
            if (marked == 0) return;

            // And then one or two more at random around him, a little later.
            int at = UnityEngine.Random.Range(1, 3);
            for (int shot = 0; shot < at && strikes.Count < MostStrikes; shot++)
            {
                float ring = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 random = transform.position + new Vector3(Mathf.Cos(ring), 0f, Mathf.Sin(ring)) *
                                 UnityEngine.Random.Range(5f, 13f);
                strikes.Add(Ground(random));
                wait.Add(UnityEngine.Random.Range(0.15f, 0.5f));
            }

            // One package sent to everyone; the hits are dealt here by the owner.
            ZPackage pkg = new ZPackage();
            pkg.Write(strikes.Count);
            for (int one = 0; one < strikes.Count; one++)
            {
                pkg.Write(strikes[one]);
                pkg.Write(wait[one]);
                // The owner deals the damage from its own coroutine. The visuals come to every
                // machine, the owner too, through the package.
                StartCoroutine(Land(strikes[one], wait[one]));
            }
            _view.InvokeRPC(ZNetView.Everybody, SkyCall, new object[] { pkg });

            // The line, told to everyone.
            _view.InvokeRPC(ZNetView.Everybody, HuntCall, new object[] { marked });
            Plugin.Detail("The Red One calls " + strikes.Count + " spear(s) out of the sky: " + marked + " on the player(s) within " +
                          Mathf.RoundToInt(SkyReach) + " m and " + (strikes.Count - marked) + " around him.");
            if (RedOne.SpearModel() == null && !_saidNoSpear)
            {
                _saidNoSpear = true;
                Plugin.Log.LogWarning("The Red One's spear model is not in this build, so only the lightning shows where his sky spear lands. It still marks the ground and hits the same way.");
            }
        }

        private static Vector3 Ground(Vector3 at)
        {
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out height, 2))
                at.y = height;
            return at;
        }

        // The hit lands once the mark and the fall are over.
        private IEnumerator Land(Vector3 at, float wait)
        {
            // The wait is wait + 1.5 + 0.4 + 0.2 = wait + 2.1 s. Show lands the spear at wait +
            // 1.9 s, so the hit comes 0.2 s after the visible strike.
            yield return new WaitForSeconds(wait + MarkTime + DropTime + 0.2f);
            // The hit is dealt by whoever owns him.
            if (_character == null || _character.IsDead() || _view == null || !_view.IsValid() || !_view.IsOwner()) yield break;
            List<Player> hit = new List<Player>();
            // The hit radius is 3 × 0.9 = 2.7 m, inside the 3 m ring drawn by Mark.
            Player.GetPlayersInRange(at, StrikeRadius * 0.9f, hit);
            for (int index = 0; index < hit.Count; index++)
            {
                Player player = hit[index];
                if (player == null || player.IsDead()) continue;
                Vector3 away = ((Component)player).transform.position - at;
                away.y = 0f;
                HitData hit2 = new HitData();
                hit2.m_damage.m_lightning = FallHit;
                hit2.m_damage.m_pierce = FallHit * 0.4f;
                hit2.m_point = player.GetCenterPoint();
                // Pushes outward from the spot and down. A player standing on the exact spot is
                // pushed straight down.
                hit2.m_dir = away.sqrMagnitude > 0.01f ? (away.normalized + Vector3.down).normalized : Vector3.down;
                hit2.m_dodgeable = true;
                hit2.m_blockable = false;
                hit2.SetAttacker(_character);
                player.Damage(hit2);
            }
        }

        private void Sky(long sender, ZPackage pkg)
        {
            if (pkg == null || BossFx.NoScreen() || _character == null || _character.IsDead()) return;
            try
            {
                int many = pkg.ReadInt();
                // Counts outside 1..MostStrikes are refused before any position is read.
                if (many <= 0 || many > MostStrikes) return;
                for (int index = 0; index < many; index++)
                {
                    Vector3 at = pkg.ReadVector3();
                    // The wait is clamped to 0..2 s, and spots more than 88 m from him are
                    // skipped.
                    float wait = Mathf.Clamp(pkg.ReadSingle(), 0f, 2f);
                    // Spots beyond SkyReach + 44 m from him are not shown.
                    if (Vector3.Distance(at, transform.position) > SkyReach + 44f) continue;
                    StartCoroutine(Show(at, wait));
                }
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning("The Red One's sky spear could not be shown: " + error.Message);
            }
        }

        // THE MARK AND THE CHARGE. A held light and a ring on the ground, up before the spear
        // is thrown so a player can see where it is going.
        private IEnumerator Show(Vector3 at, float wait)
        {
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // Everything shown goes through Keep, so Clear can remove it when he dies or is
            // destroyed.
            GameObject mark = Keep(Mark(at));
            Light glow = mark != null ? mark.GetComponent<Light>() : null;
            LineRenderer ring = mark != null ? mark.GetComponent<LineRenderer>() : null;
            Keep(BossFx.Local(BossFx.First(ChargeFx, ChargeSpare), at + Vector3.up * 0.2f, Quaternion.identity, 2.1f, 1f));
            Keep(BossFx.Local(MarkFx, at + Vector3.up * 0.3f, Quaternion.identity, 1.9f, 1f));
            Keep(BossFx.Local(BossFx.First(ChargeSfx, ChargeSfxSpare), at, Quaternion.identity, 2.5f, 1f));

            // The spear itself; with no model only the lightning shows.
            GameObject look = RedOne.SpearModel();
            GameObject spear = null;
            // 2.2 × 1.52 − 0.7 ≈ 2.64 m above the spot, so the scaled spear stands partly buried.
            // It drops from 25 m higher.
            Vector3 stuck = at + Vector3.up * (SpearScale * SpearTip - SpearBury);
            Vector3 high = stuck + Vector3.up * DropHeight;
            float start = Time.time;
            // 1.9 s, the mark time plus the drop. The spear appears at 1.5 s, and squaring the
            // fall makes it speed up as it comes down.
            float strike = MarkTime + 0.4f;
            while (Time.time - start < strike)
            {
                float passed = Time.time - start;
                if (glow != null)
                    glow.intensity = Mathf.Lerp(0.6f, 5f, passed / strike) * (0.85f + 0.15f * Mathf.Sin(passed * 30f));
                if (ring != null)
                {
                    float line = 0.1f + 0.08f * Mathf.Abs(Mathf.Sin(passed * 8f));
                    ring.startWidth = line;
                    ring.endWidth = line;
                }
                if (passed >= MarkTime && spear == null && look != null)
                    spear = Keep(Throw(look, high));
                if (spear != null)
                {
                    float fall = Mathf.Clamp01((passed - MarkTime) / DropTime);
                    spear.transform.position = Vector3.Lerp(high, stuck, fall * fall);
                }
                yield return null;
            }
            // Covers a frame that ran past the end of the loop before the spear was thrown. The
            // spear is then set straight into the ground.
            if (spear == null && look != null) spear = Keep(Throw(look, stuck));
            if (spear != null) spear.transform.position = stuck;

            // The strike: a lightning burst and thunder at the spot.
            Keep(BossFx.Local(BossFx.First(StrikeFx, BoltFx), at + Vector3.up * 0.2f, Quaternion.identity, 6f, 1f));
            Keep(BossFx.Local(MarkFx, at + Vector3.up * 0.3f, Quaternion.identity, 0.8f, 1f));
            Keep(BossFx.Local(BossFx.First(ThunderFx, ThunderSpare), at, Quaternion.identity, 8f, 1f));
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(at, DropHeight, 1.5f, false);
            if (ring != null) ring.enabled = false;
            float flash = Time.time;
            while (Time.time - flash < 0.6f)
            {
                if (glow != null) glow.intensity = Mathf.Lerp(9f, 0f, (Time.time - flash) / 0.6f);
                yield return null;
            }
            if (mark != null) Destroy(mark);
            if (spear == null) yield break;

            // His spear stays where it fell a while, then sinks into the ground.
            yield return new WaitForSeconds(SpearStay);
            float sink = Time.time;
            while (spear != null && Time.time - sink < SpearSink)
            {
                float passed = (Time.time - sink) / SpearSink;
                // Sinks 2.2 × 1.52 × 1.1 ≈ 3.68 m over 1.5 s, more than its scaled height.
                spear.transform.position = stuck + Vector3.down * (SpearScale * SpearTip * 1.1f * passed * passed);
                yield return null;
            }
            if (spear != null) Destroy(spear);
        }

        // His spear, thrown point-first, raised to size, its colliders removed.
        private static GameObject Throw(GameObject look, Vector3 at)
        {
            // The forward axis points down, with world forward as up.
            GameObject spear = Instantiate(look, at, Quaternion.LookRotation(Vector3.down, Vector3.forward));
            if (spear == null) return null;
            spear.name = "RedOneSkySpear";
            spear.transform.localScale = Vector3.one * SpearScale;
            // Colliders are removed so the spear neither blocks nor is hit.
            foreach (Collider piece in spear.GetComponentsInChildren<Collider>(true)) Destroy(piece);
            return spear;
        }

        // Where the strike will fall before it is coming: a red light and a circle the spear lands inside.
        private static GameObject Mark(Vector3 at)
        {
            GameObject mark = new GameObject("RedOneMark");
            mark.transform.position = at + Vector3.up * 0.4f;
            Light glow = FxCalm.Calm(mark.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.12f, 0.05f);
            glow.range = 7.5f;
            glow.intensity = 0.6f;
            glow.shadows = LightShadows.None;

            Material look = RingLook();
            if (look == null) return mark;
            LineRenderer ring = mark.AddComponent<LineRenderer>();
            ring.useWorldSpace = true;
            ring.loop = true;
            ring.sharedMaterial = look;
            ring.startColor = new Color(1f, 0.1f, 0.05f, 0.9f);
            ring.endColor = ring.startColor;
            ring.startWidth = 0.12f;
            ring.endWidth = 0.12f;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
            int mast = 48;
            ring.positionCount = mast;
            for (int point = 0; point < mast; point++)
            {
                float angle = point * Mathf.PI * 2f / mast;
                // Each of the 48 points is set to the ground height, so the ring follows the
                // slope.
                Vector3 around = Ground(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * StrikeRadius);
                ring.SetPosition(point, around + Vector3.up * 0.12f);
            }
            return mark;
        }

        // A lit line of his own colour.
        private static Material RingLook()
        {
            // One material is shared by every ring.
            if (_ringLook != null) return _ringLook;
            Shader shine = Shader.Find("Sprites/Default");
            if (shine == null) shine = Shader.Find("Hidden/Internal-Colored");
            if (shine == null)
            {
                if (!_saidNoRing)
                {
                    _saidNoRing = true;
                    Plugin.Log.LogWarning("The Red One's strike ring has no shader to draw with, so only the glow and the lightning mark where his spear will land.");
                }
                return null;
            }
            _ringLook = new Material(shine);
            _ringLook.name = "RedOneRing";
            return _ringLook;
        }
    }
}
