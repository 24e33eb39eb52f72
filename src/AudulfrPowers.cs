/*
 * Runs a boss's staged powers. On the peer that owns him, each frame reads his health, raises a
 * stage number kept in his ZDO, rescales his sceptre and sword for that stage, and starts a coin
 * hail, a spirit-wolf pack and a leaping charge on their own timers. Damage and spawning happen
 * only on the owner. Every peer gets the stage, hail, charge and pack RPCs and draws only the
 * matching effects. State shared between peers lives in ZDO keys. A static list of living
 * instances lets a vanishing wolf find a boss to announce it through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // What Auðúlfr does beyond his plain blows once his health passes his stage thresholds.
    //
    //   Hail    A ring is marked on the ground, then a gold coin falls onto it; players inside
    //           the mark when it lands are hit.
    //   Pack    Spirit wolves are called once in stage two and once in stage three, and are
    //           sent away when he dies.
    //   Charge  A mark along the road, a beat, then he leaps along it and tramples who is there.
    internal sealed class AudulfrPowers : MonoBehaviour
    {
        /// <summary>
        /// ZDO int holding the current stage. Phase() reads a missing or zero value as 1, and
        /// Update only ever writes a higher value.
        /// </summary>
        internal const string PhaseKey = "MP_AudulfrPhase";
        /// <summary>
        /// ZDO vector read by Home. When the key is absent, or there is no valid view, Home falls
        /// back to his current position.
        /// </summary>
        internal const string HomeKey = "MP_AudulfrHome";
        /// <summary>
        /// ZDO vector read by Road as a flat direction. A zero vector means no road, and Aim then
        /// treats every charge as off-road.
        /// </summary>
        internal const string RoadKey = "MP_AudulfrRoad";
        internal const string TollKey = "MP_AudulfrToll";
        /// <summary>
        /// Bool set on each wolf's own ZDO at spawn. Kin counts only wolves that carry it.
        /// </summary>
        internal const string KinKey = "MP_AudulfrKin";
        /// <summary>
        /// Long on each wolf's ZDO: the world time in milliseconds at which its life ends, written
        /// once by CallPack.
        /// </summary>
        internal const string UntilKey = "MP_AudulfrWolfUntil";
        /// <summary>
        /// Bit mask on the boss's ZDO. Bit 1 marks the stage-two pack as called and bit 2 the
        /// stage-three pack, so each is called at most once even if ownership moves.
        /// </summary>
        private const string CalledKey = "MP_AudulfrCalled";

        /// <summary>
        /// RPC names. Awake registers a handler for each one on every peer's copy of the view, and
        /// the owner invokes them for everybody, itself included.
        /// </summary>
        private const string StageCall = "MP_AudulfrStage";
        private const string HailCall = "MP_AudulfrHail";
        private const string ChargeCall = "MP_AudulfrCharge";
        private const string PackCall = "MP_AudulfrPack";

        // The pack is the game's own Wolf under one more name.
        internal const string WolfName = "MP_Audulfr_SpiritWolf";
        /// <summary>
        /// Prefab name RegisterWolves clones to make WolfName.
        /// </summary>
        private const string WolfSource = "Wolf";

        internal const string CoinsItem = "Coins";
        private const string CoinBurst = "vfx_coin_pile_destroyed";
        private const string CoinSpark = "vfx_coin_stack_destroyed";
        private const string CoinSound = "sfx_coins_pile_placed";
        /// <summary>
        /// Howl and HowlSpare are always passed together to BossFx.First.
        /// </summary>
        private const string Howl = "sfx_wolf_haul";
        private const string HowlSpare = "sfx_fenring_howl";
        private const string Rise = "vfx_ghost_spawn";
        private const string Fade = "vfx_ghost_death";
        private const string Dust = "vfx_troll_groundslam";

        /// <summary>
        /// Passed to AudulfrMath.Hit together with the stage. The result is the per-stage hit
        /// points that the sceptre, the coins and the trample all scale from.
        /// </summary>
        internal const float Step = 1.15f;
        /// <summary>
        /// Fraction of the stage hit each coin deals. With 100 hit points a coin carries 55, and
        /// Land splits that into 33 blunt (×WolfBite) and 22 pierce (×0.4).
        /// </summary>
        internal const float HailShare = 0.55f;
        /// <summary>
        /// Trample multiplier. 100 hit points give 130, dealt by Trample as 65 blunt and 65 pierce.
        /// </summary>
        internal const float ChargeShare = 1.3f;
        /// <summary>
        /// Used by Land as the blunt share of a coin's hit, with the remaining 0.4 going to pierce.
        /// </summary>
        internal const float WolfBite = 0.6f;
        /// <summary>
        /// Radius of the ring drawn by Mark. The damage check in Land uses 2.34 m, which is 0.9 of
        /// this, so a player at the ring's edge is missed.
        /// </summary>
        internal const float HailRadius = 2.6f;
        /// <summary>
        /// Players within this distance of him get a mark beside them. Heard also ignores marks
        /// more than twice this (52 m) from the boss.
        /// </summary>
        internal const float HailReach = 26f;
        /// <summary>
        /// Ring time and fall time for each coin. Land waits for both plus 0.2 s, so on the owner
        /// the damage comes just after the coin is shown landing.
        /// </summary>
        internal const float MarkTime = 1.2f;
        internal const float DropTime = 0.45f;
        /// <summary>
        /// Seconds between Aim drawing the line and Go starting the leap.
        /// </summary>
        internal const float ChargeMark = 1.1f;
        /// <summary>
        /// A charge starts only at a target between 6 m and 40 m away horizontally. Outside that
        /// band Charging retries after 1.5 s.
        /// </summary>
        internal const float ChargeNear = 6f;
        internal const float ChargeFar = 40f;
        /// <summary>
        /// Longest run Aim allows, and the speed Go uses to turn the run length into a flight time.
        /// </summary>
        internal const float ChargeMost = 22f;
        internal const float ChargeSpeed = 22f;
        /// <summary>
        /// Half-width of the trample strip at scale 1.5 or below. Trample widens it in proportion
        /// above that.
        /// </summary>
        internal const float ChargeWidth = 2.2f;
        /// <summary>
        /// Seconds each spirit wolf is given, stored as an end time in UntilKey.
        /// </summary>
        internal const float WolfLife = 45f;
        private const float CoinHeight = 9f;
        private const float CoinScale = 2.4f;

        // Kinds of the charge call.
        private const int KindMark = 1;
        private const int KindGo = 2;
        private const int KindLand = 3;
        // Kinds of the pack call.
        private const int KindRise = 1;
        private const int KindFade = 2;
        private const int KindCall = 3;

        /// <summary>
        /// Kin counts only wolves within this many metres of him, and Faded uses it to choose a
        /// boss to speak through.
        /// </summary>
        private const float CleanReach = 120f;

        /// <summary>
        /// Synced settings. Each can be null before configuration is bound, and the properties
        /// below then fall back to built-in defaults.
        /// </summary>
        internal static Synced<bool> Stages;
        internal static Synced<int> SecondPhase;
        internal static Synced<int> ThirdPhase;
        internal static Synced<bool> Hail;
        internal static Synced<bool> Pack;
        internal static Synced<int> PackSize;
        internal static Synced<bool> Charge;
        private static readonly int UpdateTiming = Timing.Part("AudulfrPowers.Update, every one of them");
        internal static readonly Color CoinGold = new Color(0.98f, 0.74f, 0.3f, 1f);
        /// <summary>
        /// One line material shared by every ring and charge line, created on first use by
        /// LineLook.
        /// </summary>
        private static Material _lineLook;
        /// <summary>
        /// Maps each original coin material to its gold copy, so each material is copied once for
        /// the life of the process.
        /// </summary>
        private static readonly Dictionary<Material, Material> Gilt = new Dictionary<Material, Material>();
        // Every living one, so that a wolf that goes can find the boss it belongs to.
        internal static readonly List<AudulfrPowers> Living = new List<AudulfrPowers>();
        /// <summary>
        /// Static, so the missing-wolf warning is logged once across all bosses.
        /// </summary>
        private static bool _saidNoWolf;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _view;
        /// <summary>
        /// Last stage shown locally. It starts at 1 and Phase() never returns less, so Brighten
        /// first runs when stage two arrives.
        /// </summary>
        private int _shown = 1;
        /// <summary>
        /// Stage the weapons were last scaled for. The value -1 forces Rearm to scale again on its
        /// next call.
        /// </summary>
        private int _armedFor = -1;
        private bool _hooked;
        /// <summary>
        /// Set once Own has copied at least one sceptre. Until then Rearm does nothing and Own
        /// retries each frame.
        /// </summary>
        private bool _took;
        /// <summary>
        /// Parallel lists. Each sceptre sits at the same index as the damage it had right after its
        /// copy was made, and Rearm always scales from these stored values rather than the item's
        /// current ones.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
        private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
        /// <summary>
        /// Ensures the death cleanup runs once, whether it comes from Update, Fell or SendAway.
        /// </summary>
        private bool _cleared;

        /// <summary>
        /// Time.time at which a hail or a charge may next be tried.
        /// </summary>
        private float _nextHail;
        private float _nextCharge;
        /// <summary>
        /// Charge state: 0 idle, 1 marked and waiting to leap, 2 in the air.
        /// </summary>
        private int _charge;
        /// <summary>
        /// In state 1 this is when the leap may begin; in state 2 it is when the leap began.
        /// </summary>
        private float _chargeAt;
        private Vector3 _chargeTo;
        /// <summary>
        /// Players already hit by the current charge. It is cleared by Aim so each player is
        /// trampled at most once per charge.
        /// </summary>
        private readonly HashSet<Player> _trampled = new HashSet<Player>();
        /// <summary>
        /// Reused buffer for player lookups, cleared before and after each use.
        /// </summary>
        private readonly List<Player> _near = new List<Player>();
        private ItemDrop.ItemData _blade;
        /// <summary>
        /// Set when no sword could be found or made, so Draw stops trying.
        /// </summary>
        private bool _bladeless;
        /// <summary>
        /// His own air control, saved while a leap has it zeroed, and -1 when nothing is saved.
        /// Each restore puts the value back and resets this.
        /// </summary>
        private float _air = -1f;

        /// <summary>
        /// Master switch for every power. It needs the boss feature on and the stages setting true.
        /// </summary>
        internal static bool StagesOn
        {
            get { return Audulfr.On && Stages != null && Stages.Value; }
        }

        internal static bool HailOn
        {
            get { return StagesOn && Hail != null && Hail.Value; }
        }

        internal static bool PackOn
        {
            get { return StagesOn && Pack != null && Pack.Value; }
        }

        internal static bool ChargeOn
        {
            get { return StagesOn && Charge != null && Charge.Value; }
        }

        internal static int SecondAt
        {
            // Stage-two threshold in health percent, clamped to 5–95, 65 by default.
            get { return SecondPhase != null ? Mathf.Clamp(SecondPhase.Value, 5, 95) : 65; }
        }

        internal static int ThirdAt
        {
            get
            {
                // Clamped the same way with a default of 30, then never above SecondAt. For
                // example, second 40 and third 60 give 40, so both stages arrive at once.
                int at = ThirdPhase == null ? 30 : Mathf.Clamp(ThirdPhase.Value, 5, 95);
                return Mathf.Min(SecondAt, at);
            }
        }

        internal static int Wolves
        {
            // Pack size clamped to 1–8, 3 by default, before any BossScaling in CallPack.
            get { return PackSize != null ? Mathf.Clamp(PackSize.Value, 1, 8) : 3; }
        }

        /// <summary>
        /// Counters raised only by the owner's code paths: Hails per hail call, Charges per aim,
        /// Trampled and Struck per player hit by a charge or a coin, Called per wolf spawned.
        /// </summary>
        internal int Hails { get; private set; }
        internal int Charges { get; private set; }
        internal int Trampled { get; private set; }
        internal int Called { get; private set; }
        internal int Struck { get; private set; }

        internal static bool IsWolf(Character who)
        {
            // Matches by prefab name, so any instance of the cloned wolf prefab counts, whichever
            // boss called it.
            return who != null && Utils.GetPrefabName(who.gameObject) == WolfName;
        }

        /// <summary>
        /// True from Aim until the landing, or until the charge is abandoned or cleared.
        /// </summary>
        internal bool InCharge { get { return _charge != 0; } }
        /// <summary>
        /// Set by Aim: whether the last chosen direction lay within 1° of the road, in either
        /// direction.
        /// </summary>
        internal bool LastAlongRoad { get; private set; }
        internal Vector3 Home
        {
            get
            {
                ZDO z = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                return z != null ? z.GetVec3(HomeKey, transform.position) : transform.position;
            }
        }
        internal Vector3 Road
        {
            // Height is dropped so the road is a horizontal direction. With no ZDO or no key it is
            // zero.
            get { ZDO z = _view != null && _view.IsValid() ? _view.GetZDO() : null; Vector3 r = z != null ? z.GetVec3(RoadKey, Vector3.zero) : Vector3.zero; r.y = 0f; return r; }
        }

        internal static void RegisterWolves()
        {
            // Does nothing when the prefab already exists, so the clone is made once however often
            // this is called.
            if (PrefabManager.Instance.GetPrefab(WolfName) != null)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(WolfName, WolfSource);
            if (clone == null)
            {
                Plugin.Log.LogWarning("Could not clone the game's Wolf for Auðúlfr's spirit wolves, so no pack answers him. Everything else is unaffected.");
                return;
            }
            // Not tameable and not breeding: a Wolf that is Tameable follows its tamer, and a
            // Procreation on it would let them breed.
            foreach (Tameable tame in clone.GetComponentsInChildren<Tameable>(true))
            {
                // The second argument lets DestroyImmediate remove components from a prefab asset
                // rather than from a scene object.
                UnityEngine.Object.DestroyImmediate(tame, true);
            }
            foreach (Procreation breed in clone.GetComponentsInChildren<Procreation>(true))
            {
                UnityEngine.Object.DestroyImmediate(breed, true);
            }
            CharacterDrop loot = clone.GetComponent<CharacterDrop>();
            if (loot != null)
            {
                // An empty drop list, so the wolves leave no loot.
                loot.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
            }
            Character who = clone.GetComponent<Character>();
            if (who != null)
            {
                who.m_faction = Character.Faction.Boss;
                who.m_name = Loc.Token("audulfr_wolf_name");
            }
            MonsterAI roam = clone.GetComponent<MonsterAI>();
            if (roam != null)
            {
                // Turns off fleeing and attacks on player-built objects, so the wolves keep
                // pressing players.
                roam.m_aggravatable = false;
                roam.m_fleeIfHurtWhenTargetCantBeReached = false;
                roam.m_fleeIfLowHealth = 0f;
                roam.m_attackPlayerObjects = false;
            }
            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null)
            {
                // Not persistent, so spawned wolves are not kept in the world save.
                view.m_persistent = false;
            }
            if (clone.GetComponent<AudulfrWolf>() == null)
            {
                clone.AddComponent<AudulfrWolf>();
            }
            // The game's wolf, tinted with the spirit look.
            AudulfrLook.Tint(clone, AudulfrLook.Spirit);
            // They run with the boss on the boss faction.
            CustomCreature creature = new CustomCreature(clone, false, new CreatureConfig { Faction = Character.Faction.Boss });
            // On failure only a warning is logged. CallPack later warns again if the prefab is
            // missing from the scene's list.
            if (!CreatureManager.Instance.AddCreature(creature))
            {
                Plugin.Log.LogWarning("Auðúlfr's spirit wolves could not be added as a creature, so no pack answers him. Everything else is unaffected.");
            }
        }

        /// <summary>
        /// Caches his components and hooks the four RPCs once. The first hail comes no sooner than
        /// 8 s after spawn and the first charge no sooner than 6 s.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            if (_view != null && !_hooked)
            {
                _hooked = true;
                _view.Register<int>(StageCall, Told);
                _view.Register<ZPackage>(HailCall, Heard);
                _view.Register<ZPackage>(ChargeCall, Seen);
                _view.Register<ZPackage>(PackCall, Howled);
            }
            _nextHail = Time.time + 8f;
            _nextCharge = Time.time + 6f;
            Living.Add(this);
        }

        /// <summary>
        /// Restores air control if he is destroyed mid-leap.
        /// </summary>
        private void OnDestroy()
        {
            Living.Remove(this);
            if (_air >= 0f && _character != null)
            {
                _character.m_airControl = _air;
            }
        }

        /// <summary>
        /// Stage from the ZDO, read as 1 when missing, zero, or when the view is not valid.
        /// </summary>
        internal int Phase()
        {
            ZDO z = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            int p = z != null ? z.GetInt(PhaseKey, 0) : 0;
            return p < 1 ? 1 : p;
        }

        /// <summary>
        /// Every peer shows stage changes, but only the owner raises the stage, arms his weapons
        /// and runs the powers. Time spent is added to the Timing entry.
        /// </summary>
        private void Update()
        {
            long t0 = Timing.Begin();
            try
            {
            if (_character == null || _view == null || !_view.IsValid())
            {
                return;
            }

            // Once dead, the owner clears the pack while other peers only reset their local charge
            // state. Nothing else runs.
            if (_character.IsDead())
            {
                if (!_cleared)
                {
                    _cleared = true;
                    // Only the owner sends the pack away.
                    Clear(_view.IsOwner(), true);
                }
                return;
            }

            ZDO zdo = _view.GetZDO();
            if (zdo == null)
            {
                return;
            }
            bool mine = _view.IsOwner();
            int phase = Phase();
            // The new stage is written only when it is higher, so healing never lowers it. The RPC
            // then tells every peer.
            if (mine && StagesOn)
            {
                int now = AudulfrMath.Stage(_character.GetHealthPercentage() * 100f, SecondAt, ThirdAt);
                if (now > phase)
                {
                    phase = now;
                    zdo.Set(PhaseKey, phase);
                    Announce(phase);
                }
            }

            // Runs on every peer, so non-owners brighten when the ZDO stage they read changes.
            if (phase != _shown)
            {
                _shown = phase;
                AudulfrLife life = GetComponent<AudulfrLife>();
                if (life != null)
                {
                    life.Brighten(phase);
                }
            }

            if (!mine)
            {
                return;
            }

            // Runs even with the stages off, so the sceptre still gets stage-one numbers.
            Rearm(phase);
            // A charge under way is finished even if the stages are switched off meanwhile.
            if (_charge != 0)
            {
                Charging(phase);
            }
            else
            {
                if (!StagesOn)
                {
                    return;
                }
                // Order: pack first, then hail. Charging here can only start a new charge, because
                // _charge is 0.
                Calling(zdo, phase);
                Hailing(phase);
                Charging(phase);
            }
            }
            finally
            {
                Timing.Add(UpdateTiming, t0);
            }
        }

        private Vector3 Chest
        {
            // A point 1.2 m above his feet, scaled by his height.
            get { return transform.position + Vector3.up * 1.2f * transform.localScale.y; }
        }

        private void Announce(int phase)
        {
            // Sent to everybody, the owner included, so the owner's Told also plays the howl and
            // the message.
            _view.InvokeRPC(ZNetView.Everybody, StageCall, new object[] { phase });
            Plugin.Log.LogInfo("Auðúlfr steps into stage " + phase + (phase >= 3 ? ", every coin comes due." : ", the pack runs the road."));
        }

        /// <summary>
        /// Local effects and the centre message for a new stage. Effects are skipped when
        /// BossFx.NoScreen is true, but the message still shows.
        /// </summary>
        private void Told(long sender, int phase)
        {
            if (!BossFx.NoScreen())
            {
                BossFx.Local(BossFx.First(new string[] { Howl, HowlSpare }), transform.position, Quaternion.identity, 8f, 1f);
                BossFx.Local(CoinBurst, Chest, Quaternion.identity, 8f, 1f);
            }
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(phase >= 3 ? "audulfr_stage_three" : "audulfr_stage_two"));
            }
        }

        /// <summary>
        /// Scales the sceptres so each one's total damage equals the stage's hit points. For
        /// example, a stored total of 40 with points 80 gives Modify(2). The sword is also set for
        /// that stage, and the work is redone only when the stage or the blade changes.
        /// </summary>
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
            // With the flourishes off he keeps the single-phase sceptre even though his health
            // still thresholds into three.
            int us = StagesOn ? phase : 1;
            // Draw returns true only for a newly found or made sword, and clearing _armedFor
            // forces the scaling below to include it.
            if (us >= 2 && Draw())
            {
                _armedFor = -1;
            }
            if (_armedFor == us)
            {
                return;
            }
            _armedFor = us;
            float points = AudulfrMath.Hit(Audulfr.Hit, Step, us);
            for (int i = 0; i < _mine.Count; i++)
            {
                HitData.DamageTypes now = _mineDamage[i];
                float total = now.GetTotalDamage();
                if (total > 0f)
                {
                    // The sceptre's stored damage is scaled and written back. A sceptre whose
                    // stored total is zero keeps its damage.
                    now.Modify(points / total);
                    _mine[i].m_shared.m_damages = now;
                }
                // The sceptre's minimum AI range becomes AudulfrMath.Keep of the sword's reach, so
                // the AI uses the sceptre beyond the sword's range. It is 0 when there is no
                // sword.
                _mine[i].m_shared.m_aiAttackRangeMin = _blade != null ? AudulfrMath.Keep(_blade.m_shared.m_aiAttackRange) : 0f;
            }
            if (_blade != null)
            {
                _blade.m_shared.m_damages = AudulfrMath.Blade(points);
            }
            Plugin.Detail("Auðúlfr's sceptre is set for stage " + us + ": a thrust lands " + Mathf.RoundToInt(points) + " before armour" + (_blade != null ? ", and Úlfbrandr swings for " + Mathf.RoundToInt(_blade.m_shared.m_damages.GetTotalDamage()) + " within " + _blade.m_shared.m_aiAttackRange.ToString("0.0") + " m while the sceptre keeps past " + AudulfrMath.Keep(_blade.m_shared.m_aiAttackRange).ToString("0.0") + " m." : "."));
        }

        // Úlfbrandr, from his own inventory, or picked up from its prefab when he has none.
        private bool Draw()
        {
            // Returns false while the current sword is still in his inventory, or once he has been
            // marked swordless.
            Inventory bag = _humanoid.GetInventory();
            if (bag == null || _bladeless || (_blade != null && bag.ContainsItem(_blade)))
            {
                return false;
            }
            _blade = null;
            // If several match, the last one found is kept.
            foreach (ItemDrop.ItemData one in bag.GetAllItems())
            {
                if (one != null && one.m_dropPrefab != null && one.m_dropPrefab.name == "MP_Audulfr_Ulfbrandr")
                {
                    _blade = one;
                }
            }
            if (_blade == null)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MP_Audulfr_Ulfbrandr") : null;
                // With none in his inventory, a new one is made from the item prefab through
                // PickupPrefab.
                _blade = prefab != null ? _humanoid.PickupPrefab(prefab, 0) : null;
                if (_blade == null)
                {
                    // No sword to draw: he keeps to his sceptre and does not try again.
                    _bladeless = true;
                    Plugin.Detail("Auðúlfr reached his second stage with no sword to draw, so he keeps to his sceptre.");
                    return false;
                }
            }
            // When RedOne.Apart returns a copy, the copy is fitted to his scale by Audulfr.Close
            // and used in place of the sword's shared data. Otherwise the data is left as is.
            ItemDrop.ItemData.SharedData makeMine = RedOne.Apart(_blade.m_shared);
            if (makeMine != null)
            {
                Audulfr.Close(makeMine, transform.localScale.x);
                _blade.m_shared = makeMine;
            }
            Plugin.Log.LogInfo("Auðúlfr draws Úlfbrandr for the pack's road.");
            return true;
        }

        // His own sceptres, each given its own copy of the shared data once.
        private void Own()
        {
            if (_took)
            {
                return;
            }
            // An empty inventory returns without setting _took, so the search repeats on later
            // frames.
            Inventory bag = _humanoid.GetInventory();
            List<ItemDrop.ItemData> all = bag != null ? bag.GetAllItems() : null;
            if (all == null || all.Count == 0)
            {
                return;
            }
            foreach (ItemDrop.ItemData one in all)
            {
                if (one == null || one.m_shared == null || one.m_dropPrefab == null || one.m_dropPrefab.name != "MP_Audulfr_Sceptre")
                {
                    continue;
                }
                // Each sceptre's data copy is fitted to his scale by Audulfr.Fit. Its damage is
                // recorded as the baseline Rearm scales from.
                ItemDrop.ItemData.SharedData copy = RedOne.Apart(one.m_shared);
                if (copy != null)
                {
                    Audulfr.Fit(copy, transform.localScale.x);
                    one.m_shared = copy;
                    _mine.Add(one);
                    _mineDamage.Add(copy.m_damages);
                }
            }
            _took = _mine.Count > 0;
        }

        /// <summary>
        /// Seconds between hails: 16 in stage one, 13 in stage two, 10 from stage three.
        /// </summary>
        private float HailWait(int phase)
        {
            return phase >= 3 ? 10f : (phase == 2 ? 13f : 16f);
        }

        private float ChargeWait(int phase)
        {
            // Seconds between charges: 20, or 14 from stage three. Charging never starts one below
            // stage two.
            return phase >= 3 ? 14f : 20f;
        }

        private void Hailing(int phase)
        {
            if (!HailOn || Time.time < _nextHail)
            {
                return;
            }
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            if (target == null)
            {
                // With no target, the hail waits 2 s and tries again instead of waiting the full
                // interval.
                _nextHail = Time.time + 2f;
                return;
            }
            _nextHail = Time.time + HailWait(phase);
            CallHail(phase);
        }

        // One mark beside each player in reach, 0.15 s apart, and the rest scattered in a ring
        // around him with a 0.2 to 0.9 s beat.
        internal int CallHail(int phase)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return 0;
            }
            // AudulfrMath.Coins gives the count for the stage. Players take marks first, each up
            // to 0.8 m from where they stand, with beats of 0.15, 0.30 and so on.
            int many = AudulfrMath.Coins(phase);
            List<Vector3> at = new List<Vector3>(many);
            List<float> wait = new List<float>(many);
            _near.Clear();
            Player.GetPlayersInRange(transform.position, HailReach, _near);
            foreach (Player p in _near)
            {
                if (p == null || p.IsDead() || at.Count >= many)
                {
                    continue;
                }
                Vector2 beside = UnityEngine.Random.insideUnitCircle * 0.8f;
                at.Add(Ground(p.transform.position + new Vector3(beside.x, 0f, beside.y)));
                wait.Add(at.Count * 0.15f);
            }
            _near.Clear();
            // Remaining coins fall 4–12 m from him in random directions. For example, 5 coins and
            // 2 players give beats 0.15 and 0.3, then three random beats in 0.2–0.9 s.
            for (int i = at.Count; i < many; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 p = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(4f, 12f);
                at.Add(Ground(p));
                wait.Add(UnityEngine.Random.Range(0.2f, 0.9f));
            }
            float points = AudulfrMath.Hit(Audulfr.Hit, Step, phase) * HailShare;
            ZPackage pkg = new ZPackage();
            pkg.Write(at.Count);
            for (int i = 0; i < at.Count; i++)
            {
                pkg.Write(at[i]);
                pkg.Write(wait[i]);
                // The owner starts a damage coroutine per coin. The RPC below, sent to everybody,
                // draws the rings and coins on each peer, the owner included.
                StartCoroutine(Land(at[i], wait[i], points));
            }
            _view.InvokeRPC(ZNetView.Everybody, HailCall, new object[] { pkg });
            Hails++;
            Plugin.Detail("Auðúlfr calls a hail of " + at.Count + " gold coin(s), " + Mathf.RoundToInt(points) + " each before armour.");
            return at.Count;
        }

        private static Vector3 Ground(Vector3 at)
        {
            float y;
            // Snaps to the solid ground height when one is found within the call's limit.
            // Otherwise the height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out y, 2))
            {
                at.y = y;
            }
            return at;
        }

        /// <summary>
        /// Applies one coin's damage on the owner after its ring and fall. It skips if he died or
        /// the view changed owner during the wait.
        /// </summary>
        private IEnumerator Land(Vector3 at, float wait, float hit)
        {
            yield return new WaitForSeconds(wait + MarkTime + DropTime + 0.2f);
            if (_character == null || _character.IsDead() || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                yield break;
            }
            List<Player> caught = new List<Player>();
            Player.GetPlayersInRange(at, 2.34f, caught);
            foreach (Player one in caught)
            {
                if (one == null || one.IsDead())
                {
                    continue;
                }
                Vector3 sideways = one.transform.position - at;
                sideways.y = 0f;
                HitData hit2 = new HitData();
                hit2.m_damage.m_blunt = hit * WolfBite;
                hit2.m_damage.m_pierce = hit * 0.4f;
                hit2.m_pushForce = 30f;
                hit2.m_point = one.GetCenterPoint();
                // Pushes outward from the ring's centre and downward. A player standing on the
                // centre is pushed straight down.
                hit2.m_dir = (sideways.sqrMagnitude > 0.01f ? sideways.normalized + Vector3.down : Vector3.down).normalized;
                hit2.m_dodgeable = true;
                hit2.m_blockable = true;
                hit2.m_hitType = HitData.HitType.EnemyHit;
                hit2.SetAttacker(_character);
                one.Damage(hit2);
                Struck++;
            }
        }

        // Every client shows the marks and the coins the owner sent.
        private void Heard(long sender, ZPackage pkg)
        {
            // Also skipped once he is dead, so marks sent just before death are not drawn.
            if (pkg == null || BossFx.NoScreen() || _character == null || _character.IsDead())
            {
                return;
            }
            try
            {
                int n = pkg.ReadInt();
                // Accepts 1 to 16 marks. Any other count shows nothing.
                if (n <= 0 || n > 16)
                {
                    return;
                }
                for (int i = 0; i < n; i++)
                {
                    Vector3 at = pkg.ReadVector3();
                    // Beats are clamped to 0–2 s, and marks far from his position on this peer are
                    // not drawn.
                    float wait = Mathf.Clamp(pkg.ReadSingle(), 0f, 2f);
                    if (Vector3.Distance(at, transform.position) <= HailReach * 2f)
                    {
                        StartCoroutine(Show(at, wait));
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Auðúlfr's gold hail could not be shown: " + e.Message);
            }
        }

        /// <summary>
        /// Per mark: optional beat, ring and spark, then after MarkTime a gilded coin drops from 9
        /// m, easing in by the square of elapsed time and spinning 540° a second. At DropTime both
        /// are removed and the burst and sound play.
        /// </summary>
        private IEnumerator Show(Vector3 at, float wait)
        {
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
            GameObject mark = Mark(at, HailRadius);
            BossFx.Local(CoinSpark, at + Vector3.up * 0.1f, Quaternion.identity, 1.7f, 1f);
            yield return new WaitForSeconds(MarkTime);
            GameObject coin = Pile(at + Vector3.up * CoinHeight);
            float started = Time.time;
            while (Time.time - started < DropTime)
            {
                // Pile returns null when no coin prefab exists or NoScreen is set. The ring is
                // then shown without a coin.
                if (coin != null)
                {
                    float fall = (Time.time - started) / DropTime;
                    coin.transform.position = Vector3.Lerp(at + Vector3.up * CoinHeight, at, fall * fall);
                    coin.transform.Rotate(0f, 540f * Time.deltaTime, 0f);
                }
                yield return null;
            }
            if (coin != null)
            {
                Destroy(coin);
            }
            if (mark != null)
            {
                Destroy(mark);
            }
            BossFx.Local(CoinBurst, at + Vector3.up * 0.2f, Quaternion.identity, 4f, 1f);
            BossFx.Local(CoinSound, at, Quaternion.identity, 4f, 1f);
        }

        // One marker: a point of light and a ring drawn along the ground.
        private static GameObject Mark(Vector3 at, float radius)
        {
            // Light plus a 32-point ground-following ring raised 0.1 m. When no line material
            // exists, only the light is returned.
            GameObject mark = new GameObject("MP_AudulfrMark");
            mark.AddComponent<AudulfrSpark>();
            mark.transform.position = at + Vector3.up * 0.3f;
            Light glow = FxCalm.Calm(mark.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = AudulfrLook.Lamp;
            glow.range = radius * 2f;
            glow.intensity = 0.5f;
            glow.shadows = LightShadows.None;
            Material using_ = LineLook();
            if (using_ == null)
            {
                return mark;
            }
            LineRenderer line = mark.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.sharedMaterial = using_;
            line.startColor = new Color(AudulfrLook.Lamp.r, AudulfrLook.Lamp.g, AudulfrLook.Lamp.b, 0.6f);
            line.endColor = line.startColor;
            line.startWidth = 0.08f;
            line.endWidth = 0.08f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            int points = 32;
            line.positionCount = points;
            for (int i = 0; i < points; i++)
            {
                float around = i * Mathf.PI * 2f / points;
                Vector3 edge = Ground(at + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * radius);
                line.SetPosition(i, edge + Vector3.up * 0.1f);
            }
            return mark;
        }

        private static Material LineLook()
        {
            if (_lineLook != null)
            {
                return _lineLook;
            }
            // Tries a second built-in shader if the first is missing. The material is cached after
            // the first success, and null is returned when neither shader is found.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Hidden/Internal-Colored");
            }
            if (shader == null)
            {
                return null;
            }
            _lineLook = new Material(shader);
            _lineLook.name = "AudulfrLine";
            return _lineLook;
        }

        // The game's own coins, copied out mesh by mesh rather than as the object itself
        // because the drop carries components that do things of their own.
        internal static GameObject Pile(Vector3 at)
        {
            GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsItem) : null;
            if (drop == null || BossFx.NoScreen())
            {
                return null;
            }
            GameObject pile = new GameObject("MP_AudulfrCoin");
            pile.AddComponent<AudulfrSpark>();
            pile.transform.position = at;
            // Combining the prefab root's world-to-local matrix with each part's local-to-world
            // matrix gives that part's pose relative to the root. Position, rotation and scale are
            // copied from it.
            Matrix4x4 align = drop.transform.worldToLocalMatrix;
            int parts = 0;
            foreach (MeshFilter part in drop.GetComponentsInChildren<MeshFilter>(false))
            {
                MeshRenderer shown = part != null ? part.GetComponent<MeshRenderer>() : null;
                // Only enabled mesh renderers with materials are copied. With none, the empty pile
                // is destroyed and null returned.
                if (part == null || part.sharedMesh == null || shown == null || !shown.enabled || shown.sharedMaterials == null)
                {
                    continue;
                }
                Matrix4x4 placed = align * part.transform.localToWorldMatrix;
                GameObject shape = new GameObject("Coin");
                shape.transform.SetParent(pile.transform, false);
                shape.transform.localPosition = (Vector3)placed.GetColumn(3);
                shape.transform.localRotation = placed.rotation;
                shape.transform.localScale = placed.lossyScale;
                shape.AddComponent<MeshFilter>().sharedMesh = part.sharedMesh;
                MeshRenderer copy = shape.AddComponent<MeshRenderer>();
                copy.sharedMaterials = Gild(shown.sharedMaterials);
                copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                parts++;
            }
            if (parts == 0)
            {
                Destroy(pile);
                return null;
            }
            pile.transform.localScale = Vector3.one * CoinScale;
            // It is destroyed after 4 s, so a coin is removed even if Show stops early.
            Destroy(pile, 4f);
            return pile;
        }

        // The coin's materials, each replaced by its own gold-coloured copy, made once and kept.
        internal static Material[] Gild(Material[] from)
        {
            Material[] gold = new Material[from.Length];
            for (int i = 0; i < from.Length; i++)
            {
                Material one = from[i];
                if (one == null)
                {
                    continue;
                }
                Material wear;
                // A cached copy is made again if it was destroyed. Null entries in the input stay
                // null in the result.
                if (!Gilt.TryGetValue(one, out wear) || wear == null)
                {
                    wear = new Material(one);
                    wear.name = one.name + "_AudulfrGold";
                    if (wear.HasProperty("_Color"))
                    {
                        wear.SetColor("_Color", CoinGold);
                    }
                    if (wear.HasProperty("_Metallic"))
                    {
                        wear.SetFloat("_Metallic", 0.6f);
                    }
                    if (wear.HasProperty("_Glossiness"))
                    {
                        wear.SetFloat("_Glossiness", 0.6f);
                    }
                    Gilt[one] = wear;
                }
                gold[i] = wear;
            }
            return gold;
        }

        private void Calling(ZDO zdo, int phase)
        {
            if (!PackOn || phase < 2)
            {
                return;
            }
            // Stage two needs bit 1 and stage three needs bit 2. A boss that jumps from stage one
            // straight to three calls only the stage-three pack.
            int due = phase >= 3 ? 2 : 1;
            int done = zdo.GetInt(CalledKey, 0);
            if ((done & due) != 0)
            {
                return;
            }
            zdo.Set(CalledKey, done | due);
            CallPack();
        }

        // Spirit wolves around him, set to hunt, each with a clock of its own; never more than
        // twelve of his at once.
        internal int CallPack()
        {
            // Only the owner spawns. The return value is the number of wolves actually made.
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return 0;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(WolfName) : null;
            if (prefab == null)
            {
                if (!_saidNoWolf)
                {
                    _saidNoWolf = true;
                    Plugin.Log.LogWarning("Auðúlfr called his pack but the spirit wolves are not in this world's prefab list, so nothing came. Everything else is unaffected.");
                }
                return 0;
            }
            int many = Wolves;
            if (BossScaling.Counts(_character))
            {
                // When BossScaling counts for him, the size is multiplied by its summon factor and
                // clamped to 1–12.
                many = Mathf.Clamp(Mathf.RoundToInt(many * BossScaling.Summons(_character, transform.position)), 1, 12);
            }
            int alive = Kin().Count;
            // Limits his wolves to twelve at once. For example, 10 already up and 3 wanted gives
            // 2.
            int room = Mathf.Max(0, 12 - alive);
            many = Mathf.Min(many, room);
            Character target = _ai != null ? _ai.GetTargetCreature() : null;
            // World seconds plus WolfLife, later stored in milliseconds. At 1000 s the stored
            // value is 1045000.
            double untilMs = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d) + WolfLife;
            int made = 0;
            for (int i = 0; i < many; i++)
            {
                Vector3 at = Around(i, many, 3f, 6f);
                Vector3 toward = (target != null ? target.transform.position : transform.position + transform.forward) - at;
                // The rise effect is sent before the wolf appears at that point.
                Tell(PackCall, 1, at, Vector3.zero);
                // Each wolf faces the target, or his forward direction when there is none,
                // flattened by GravejarlAltar.Flat.
                GameObject spawned = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(GravejarlAltar.Flat(toward)));
                if (spawned == null)
                {
                    continue;
                }
                ZNetView view = spawned.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Only a wolf with a valid view gets the mark and the end time, so one without
                    // them is never counted by Kin or cleared.
                    view.GetZDO().Set(KinKey, true);
                    view.GetZDO().Set(UntilKey, (long)(untilMs * 1000d));
                }
                MonsterAI ai = spawned.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetHuntPlayer(true);
                }
                made++;
            }
            if (made > 0)
            {
                Tell(PackCall, 3, transform.position, Vector3.zero);
                Called += made;
                Plugin.Detail("Auðúlfr howls and " + made + " spirit wolf(s) run the road with him for " + Mathf.RoundToInt(WolfLife) + " s.");
            }
            return made;
        }

        /// <summary>
        /// Spreads points evenly around him with ±0.3 rad of jitter, 3–6 m out. For example, 3
        /// wolves sit near 0, 2.09 and 4.19 rad.
        /// </summary>
        private Vector3 Around(int i, int many, float near, float far)
        {
            float at = i * (Mathf.PI * 2f / Mathf.Max(1, many)) + UnityEngine.Random.Range(-0.3f, 0.3f);
            Vector3 p = transform.position + new Vector3(Mathf.Cos(at), 0f, Mathf.Sin(at)) * UnityEngine.Random.Range(near, far);
            float g;
            // Ground more than 6 m above or below him is rejected in favour of his own height plus
            // 0.3 m.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out g) && Mathf.Abs(g - transform.position.y) < 6f)
            {
                p.y = g;
            }
            else
            {
                p.y = transform.position.y + 0.3f;
            }
            return p;
        }

        // The boss's wolves that are still up and within reach of him.
        internal List<Character> Kin()
        {
            // Scans every character, keeping living instances of the wolf prefab whose ZDO carries
            // KinKey and that stand within CleanReach. Any boss's marked wolves qualify.
            List<Character> kin = new List<Character>();
            Vector3 here = transform.position;
            foreach (Character one in Character.GetAllCharacters())
            {
                if (one == null || one.IsDead() || !IsWolf(one))
                {
                    continue;
                }
                ZNetView view = one.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(KinKey, false) || Vector3.Distance(one.transform.position, here) > CleanReach)
                {
                    continue;
                }
                kin.Add(one);
            }
            return kin;
        }

        private void Tell(string call, int kind, Vector3 a, Vector3 b)
        {
            // Packet layout: kind, then two vectors. Howled and Seen read them in the same order.
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(a);
            pkg.Write(b);
            _view.InvokeRPC(ZNetView.Everybody, call, new object[] { pkg });
        }

        private void Howled(long sender, ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }
            try
            {
                // Kind 3 shows the message and the howl. Kind 2 shows the fade, and any other kind
                // shows the rise.
                int kind = pkg.ReadInt();
                Vector3 at = pkg.ReadVector3();
                pkg.ReadVector3();
                if (kind == 3)
                {
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.Token("audulfr_pack_call"));
                    }
                    BossFx.Local(BossFx.First(new string[] { Howl, HowlSpare }), at, Quaternion.identity, 8f, 1f);
                    return;
                }
                BossFx.Local(kind == 2 ? Fade : Rise, at, Quaternion.identity, 4f, 1f);
            }
            catch (Exception e)
            {
                // Local only, and nothing the fight depends on.
                Plugin.Detail("Auðúlfr's pack could not be shown: " + e.Message);
            }
        }

        // A wolf has just gone: the nearest living boss tells everyone, or the fade is shown
        // locally when there is none.
        internal static void Faded(Vector3 at)
        {
            // Takes the first living boss in list order whose view is valid and who stands within
            // CleanReach.
            foreach (AudulfrPowers one in Living)
            {
                if (one != null && one._view != null && one._view.IsValid() && Vector3.Distance(one.transform.position, at) <= CleanReach)
                {
                    one.Tell(PackCall, 2, at, Vector3.zero);
                    return;
                }
            }
            BossFx.Local(Fade, at, Quaternion.identity, 4f, 1f);
        }

        /// <summary>
        /// Three-state charge. Idle checks the cooldown, the target and his footing, then aims.
        /// Marked waits out ChargeMark and then leaps. Airborne tramples each frame until landing.
        /// </summary>
        private void Charging(int phase)
        {
            if (_charge == 0)
            {
                if (!ChargeOn || phase < 2 || Time.time < _nextCharge)
                {
                    return;
                }
                Character target = _ai != null ? _ai.GetTargetCreature() : null;
                if (target == null || !_character.IsOnGround() || _character.InAttack() || _character.IsStaggering() || _character.IsSwimming())
                {
                    return;
                }
                float distance = Utils.DistanceXZ(target.transform.position, transform.position);
                if (distance < ChargeNear || distance > ChargeFar)
                {
                    _nextCharge = Time.time + 1.5f;
                    return;
                }
                Aim(target.transform.position);
                return;
            }
            if (_charge == 1)
            {
                if (Time.time < _chargeAt)
                {
                    return;
                }
                // If he cannot leap when the mark expires, he has up to 1.5 s more. After that the
                // charge is dropped and retried no sooner than 4 s later.
                if (!_character.IsOnGround() || _character.IsStaggering() || _character.InAttack())
                {
                    if (Time.time > _chargeAt + 1.5f)
                    {
                        _charge = 0;
                        _nextCharge = Time.time + 4f;
                    }
                    return;
                }
                Go();
                return;
            }
            Trample(phase);
            float run = Time.time - _chargeAt;
            // Ends once at least 0.3 s has passed and he is grounded, or after 2.5 s regardless of
            // footing.
            if (run < 0.3f || (!_character.IsOnGround() && run < 2.5f))
            {
                return;
            }
            _charge = 0;
            if (_air >= 0f)
            {
                _character.m_airControl = _air;
                _air = -1f;
            }
            _nextCharge = Time.time + ChargeWait(phase);
            Tell(ChargeCall, 3, transform.position, Vector3.zero);
        }

        // Only the owner starts a charge, and only when none is under way.
        internal bool Aim(Vector3 toward)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _charge != 0)
            {
                return false;
            }
            Vector3 mine = transform.position;
            // AudulfrMath.Along chooses the direction from the road, his position and the target.
            Vector3 onto = AudulfrMath.Along(Road, mine, toward);
            // Run length is the horizontal distance plus 4 m, clamped to 8–22. A target 10 m away
            // gives 14 m, one 30 m away gives 22.
            float run = Mathf.Clamp(Utils.DistanceXZ(toward, mine) + 4f, 8f, ChargeMost);
            _chargeTo = Ground(mine + onto * run);
            _charge = 1;
            _chargeAt = Time.time + ChargeMark;
            _trampled.Clear();
            Tell(ChargeCall, 1, mine, _chargeTo);
            Vector3 r = Road;
            // Within 1° of the road, either way, counts as along it. A zero road never does.
            bool along = r.sqrMagnitude > 0.01f && (Vector3.Angle(onto, r) < 1f || Vector3.Angle(onto, -r) < 1f);
            LastAlongRoad = along;
            Charges++;
            Plugin.Detail("Auðúlfr points down the " + (along ? "road" : "field") + " and will charge " + Mathf.RoundToInt(run) + " m.");
            return true;
        }

        private void Go()
        {
            Vector3 at = transform.position;
            Vector3 to = _chargeTo - at;
            to.y = 0f;
            // Flight time is run over ChargeSpeed, clamped to 0.45–1 s. Upward speed is half of
            // gravity times that time, so he lands at launch height after it. For example, a 14 m
            // run takes 0.64 s at 22 m/s, with about 3.1 m/s up at 9.81 gravity.
            float run = Mathf.Max(6f, to.magnitude);
            Vector3 dir = to.sqrMagnitude > 0.01f ? to.normalized : transform.forward;
            float time = Mathf.Clamp(run / ChargeSpeed, 0.45f, 1f);
            float fall = Mathf.Abs(Physics.gravity.y);
            Vector3 velocity = dir * (run / time);
            velocity.y = 0.5f * fall * time;
            transform.rotation = Quaternion.LookRotation(dir);
            _character.SetLookDir(dir);
            // Air control is zeroed for the leap so the arc stays as launched. It is restored on
            // landing, in Clear and in OnDestroy.
            _air = _character.m_airControl;
            _character.m_airControl = 0f;
            _character.ForceJump(velocity, false);
            _charge = 2;
            _chargeAt = Time.time;
            Tell(ChargeCall, 2, at, _chargeTo);
        }

        private void Trample(int phase)
        {
            // Width grows with scale above 1.5. At scale 3 it is 4.4 m.
            float width = ChargeWidth * Mathf.Max(1f, transform.localScale.x / 1.5f);
            float hit = AudulfrMath.Hit(Audulfr.Hit, Step, phase) * ChargeShare;
            Vector3 forward = transform.forward;
            forward.y = 0f;
            _near.Clear();
            // The search radius is one metre wider than the horizontal check that follows, so
            // height differences don't drop a player inside the strip.
            Player.GetPlayersInRange(transform.position, width + 1f, _near);
            foreach (Player one in _near)
            {
                if (one == null || one.IsDead() || _trampled.Contains(one) || Utils.DistanceXZ(one.transform.position, transform.position) > width)
                {
                    continue;
                }
                _trampled.Add(one);
                HitData hit2 = new HitData();
                hit2.m_damage.m_blunt = hit * 0.5f;
                hit2.m_damage.m_pierce = hit * 0.5f;
                hit2.m_pushForce = 120f;
                hit2.m_staggerMultiplier = 1.5f;
                hit2.m_point = one.GetCenterPoint();
                // Pushes along his facing and slightly up, or straight up when he has no
                // horizontal facing.
                hit2.m_dir = (forward.sqrMagnitude > 0.01f ? forward.normalized + Vector3.up * 0.2f : Vector3.up).normalized;
                hit2.m_dodgeable = true;
                hit2.m_blockable = true;
                hit2.m_hitType = HitData.HitType.EnemyHit;
                hit2.SetAttacker(_character);
                one.Damage(hit2);
                Trampled++;
            }
            _near.Clear();
        }

        private void Seen(long sender, ZPackage pkg)
        {
            if (pkg == null || BossFx.NoScreen())
            {
                return;
            }
            try
            {
                // Kind 1 draws the line with a howl and a spark. Kind 2 raises dust at take-off.
                // Kind 3 raises dust and a coin burst where he lands.
                int kind = pkg.ReadInt();
                Vector3 from = pkg.ReadVector3();
                Vector3 to = pkg.ReadVector3();
                if (kind == 1)
                {
                    StartCoroutine(Line(from, to));
                    BossFx.Local(BossFx.First(new string[] { Howl, HowlSpare }), from, Quaternion.identity, 8f, 1f);
                    BossFx.Local(CoinSpark, from + Vector3.up * 0.2f, Quaternion.identity, 3f, 1f);
                }
                else if (kind == 2)
                {
                    BossFx.Local(Dust, from, Quaternion.identity, 3f, 0.5f);
                }
                else if (kind == 3)
                {
                    BossFx.Local(Dust, from, Quaternion.identity, 3f, 0.6f);
                    BossFx.Local(CoinBurst, from + Vector3.up * 0.2f, Quaternion.identity, 4f, 1f);
                }
            }
            catch (Exception e)
            {
                // Local only.
                Plugin.Detail("Auðúlfr's charge could not be shown: " + e.Message);
            }
        }

        // The charge mark: a line along the ground from where he stands to where he will land.
        private IEnumerator Line(Vector3 from, Vector3 to)
        {
            // Twelve ground-snapped points, fading from 0.55 to 0.15 alpha and narrowing from 1.2
            // to 0.6. The line is removed after 2.1 s, slightly past the mark time.
            Material look = LineLook();
            if (look == null)
            {
                yield break;
            }
            GameObject lineObject = new GameObject("MP_AudulfrRoadMark");
            lineObject.AddComponent<AudulfrSpark>();
            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = look;
            Color road = new Color(AudulfrLook.Lamp.r, AudulfrLook.Lamp.g, AudulfrLook.Lamp.b, 0.55f);
            line.startColor = road;
            line.endColor = new Color(road.r, road.g, road.b, 0.15f);
            line.startWidth = 1.2f;
            line.endWidth = 0.6f;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            int count = 12;
            line.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                Vector3 point = Ground(Vector3.Lerp(from, to, (float)i / (count - 1)));
                line.SetPosition(i, point + Vector3.up * 0.12f);
            }
            Destroy(lineObject, 2.1f);
        }

        // Dying does not destroy the object, so the wolves are cleared from here.
        internal void Fell()
        {
            // Owner only, and once. Each wolf's fade is announced before it is removed.
            if (_cleared || _view == null || !_view.IsValid() || !_view.IsOwner())
            {
                return;
            }
            _cleared = true;
            Clear(true, true);
        }

        internal void SendAway()
        {
            // Removes his wolves without announcing fades, and skips the owner check that Fell
            // makes.
            _cleared = true;
            Clear(true, false);
        }

        // Undoes the charge, and on the owner's side takes every wolf of his that is still up.
        private void Clear(bool mine, bool tell)
        {
            // Always resets the charge and restores air control. Wolves are removed only when mine
            // is true.
            if (_air >= 0f && _character != null)
            {
                _character.m_airControl = _air;
                _air = -1f;
            }
            _charge = 0;
            try
            {
                if (!mine || ZNetScene.instance == null)
                {
                    return;
                }
                // Fades are announced only when asked and when his own view can still send them.
                bool spend = tell && _view != null && _view.IsValid();
                int gone = 0;
                foreach (Character kin in Kin())
                {
                    ZNetView view = kin != null ? kin.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }
                    // This peer claims each wolf first so it owns every wolf it then destroys
                    // through ZNetScene.
                    if (!view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    if (spend)
                    {
                        Tell(PackCall, 2, kin.transform.position, Vector3.zero);
                    }
                    ZNetScene.instance.Destroy(kin.gameObject);
                    gone++;
                }
                if (gone > 0)
                {
                    Plugin.Detail("Auðúlfr is gone, and the " + gone + " spirit wolf(s) went with him.");
                }
            }
            catch (Exception e)
            {
                // A failure part-way only logs. Wolves not yet reached stay up.
                Plugin.Detail("Auðúlfr's wolves could not all be sent away: " + e.Message);
            }
        }
    }
}
