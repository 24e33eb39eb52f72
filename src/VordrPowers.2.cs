/*
 * Gives Vordr his health-driven stages and his reed wall, and registers the creatures and poison
 * pool those powers spawn. RegisterKin builds the cloned leech, blob and pool prefabs, and Update
 * then runs per instance. The owner alone raises the stage stored in the ZDO, while every client
 * reads that stage and reshapes its own copy of his weapons through Apply. The owner also runs the
 * timed soaking, water calls and two-step reed wall. RPCs carry the stage and call messages to all
 * players, and reeds carry a ZDO flag so Clear can find and remove them when he dies or is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Vordr's stages as his health falls.
///   Stage two, at 60%, lays a pool of poison wherever his area slams land, soaks anyone lingering near him,
///     and calls his leeches and blobs out of the water and the mud.
///   Stage three, at 30%, is the fire stage: his attacks carry fire on top of everything, fire hurts him
///     less and frost hurts him more.
///   The reed wall rises on its own, first some fifteen seconds in and then again after each rest, whatever
///     the stage.
/// </summary>
internal sealed class VordrPowers : MonoBehaviour
{
    /// <summary>
    /// Config values read through the clamped properties below; a null value falls back to the
    /// default in each property.
    /// </summary>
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
    /// Every stage power needs both the boss switch and the stages switch, but the reed wall only
    /// needs the boss switch, so reeds still rise with stages off.
    /// </summary>
    private static bool StagesOn => Vordr.On && Stages?.Value == true;
    private static bool WaterOn => StagesOn && Water?.Value == true;
    private static bool SoakOn => StagesOn && Soak?.Value == true;
    private static bool PoolsOn => StagesOn && Pools?.Value == true;
    private static bool FireOn => StagesOn && Fire?.Value == true;
    private static bool ReedsOn => Vordr.On && Reeds?.Value == true;
    private static int SecondAt => SecondPhase != null ? Mathf.Clamp(SecondPhase.Value, 5, 95) : 60;
    /// <summary>
    /// The third threshold can never sit above the second; with second at 40 and third at 50,
    /// ThirdAt comes out as 40.
    /// </summary>
    private static int ThirdAt => Mathf.Min(SecondAt, ThirdPhase != null ? Mathf.Clamp(ThirdPhase.Value, 5, 95) : 30);
    private static int WaterCap => WaterLimit != null ? Mathf.Clamp(WaterLimit.Value, 1, 30) : 6;
    private static float PoolHit => PoolBite != null ? Mathf.Clamp(PoolBite.Value, 1f, 200f) : 15f;
    /// <summary>
    /// The lower bound is the pool lifetime, so the reed rest is at least 10 s; the default is 40
    /// s.
    /// </summary>
    private static float ReedWait => ReedRest != null ? Mathf.Clamp(ReedRest.Value, PoolLife, 300f) : 40f;
    private static int ReedLimit => ReedCount != null ? Mathf.Clamp(ReedCount.Value, 4, 24) : 12;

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
    private const string RiseCry = "sfx_Abomination_alerted";
    private const string WaterBurst = "fx_WaterImpact_Big";
    private const string MudBurst = "vfx_spawn";
    private const string RootBurst = "fx_gdking_rootspawn";
    private const string FireCatch = "vfx_HearthAddFuel";
    private const string FireSound = "sfx_FireAddFuel";
    private const int WaterKind = 1;
    private const int ReedKind = 2;
    private const float SoakReach = 20f;
    private const float SoakEvery = 8f;
    private const float WaterEvery = 30f;
    private const int WaterWave = 3;
    private const float FireShare = 0.35f;
    private const float PoolRadius = 5f;
    private const float PoolLife = 10f;
    private const float ChestHeight = 4f;
    private const float ReedReach = 30f;
    private const float CleanReach = 90f;
    private const float ReedWarn = 1.6f;

    /// <summary>
    /// Field list for SharedData, filled on first use by CopyOf and reused for every later copy.
    /// </summary>
    private static FieldInfo[] _sharedFields;
    private static bool _saidNoKin;
    private static bool _saidNoRoot;

    /// <summary>
    /// Three lists kept in step by index: the item, its damage as recorded when taken, and its
    /// attack as recorded when taken.
    /// </summary>
    private readonly List<ItemDrop.ItemData> _mine = new List<ItemDrop.ItemData>();
    private readonly List<HitData.DamageTypes> _mineDamage = new List<HitData.DamageTypes>();
    private readonly List<Attack> _mineAttack = new List<Attack>();
    private readonly List<Character> _kin = new List<Character>();
    private readonly List<Character> _reeds = new List<Character>();
    private Character _character;
    private Humanoid _humanoid;
    private MonsterAI _ai;
    private ZNetView _view;
    private bool _hooked;
    /// <summary>
    /// The stage this client has applied; it starts at 1 so stage one never runs Apply.
    /// </summary>
    private int _shown;
    private bool _took;
    private bool _cleared;
    private bool _wasOwner;
    private float _nextSoak;
    private float _nextWater;
    private float _nextReed;
    /// <summary>
    /// Non-zero while a reed wall is marked but not yet raised; it holds the time it rises.
    /// </summary>
    private float _reedAt;
    private Vector3 _reedCentre;
    private float _reedRadius;
    private float _reedStart;
    private int _waterStage;
    private int _waterCalled;
    /// <summary>
    /// Each Update is timed under this one shared entry.
    /// </summary>
    private static readonly int UpdateTiming = Timing.Part("VordrPowers.Update, every one of them");

    /// <summary>
    /// Registers the three prefabs Vordr spawns; each builder returns early if its prefab already
    /// exists, so repeated calls add nothing twice.
    /// </summary>
    internal static void RegisterKin()
    {
        Breed(LeechName, LeechSource);
        Breed(BlobName, BlobSource);
        Pool();
    }

    // Clones of the creatures he calls out of the water and the mud, keeping their own side.
    private static void Breed(string name, string source)
    {
        // Already registered, so a second registration is skipped.
        if (PrefabManager.Instance.GetPrefab(name) != null)
        {
            return;
        }
        GameObject source_ = PrefabManager.Instance.CreateClonedPrefab(name, source);
        if (source_ == null)
        {
            Plugin.Log.LogWarning("Could not clone " + source + " for Vordr's " + name + ", so the water gives up one kind fewer. Everything else is unaffected.");
            return;
        }
        // Nothing he calls up should fall at anyone's feet.
        CharacterDrop drops = source_.GetComponent<CharacterDrop>();
        if (drops != null)
        {
            // An empty list rather than null, so the drop component still runs but yields nothing.
            drops.m_drops = new List<CharacterDrop.Drop>();
        }
        Character character = source_.GetComponent<Character>();
        // Keeps the source creature's faction, falling back to Undead if the clone has no
        // Character.
        CustomCreature creature = new CustomCreature(source_, false, new CreatureConfig
        {
            Faction = character != null ? character.m_faction : Character.Faction.Undead
        });
        if (!CreatureManager.Instance.AddCreature(creature))
        {
            Plugin.Log.LogWarning("Vordr's " + name + " could not be added as a creature, so the water gives up one kind fewer. Everything else is unaffected.");
        }
    }

    // His poison pool: a clone of the game's bonemass area of effect with his own poison and lifetime,
    // hitting neither its owner, its own kind, its friends nor props.
    private static void Pool()
    {
        if (PrefabManager.Instance.GetPrefab(PoolName) != null)
        {
            return;
        }
        GameObject source_ = PrefabManager.Instance.CreateClonedPrefab(PoolName, PoolSource);
        Aoe aoe = source_ != null ? source_.GetComponent<Aoe>() : null;
        if (aoe == null)
        {
            Plugin.Log.LogWarning("Could not clone the game's " + PoolSource + " for Vordr's poison pools, so his slams leave nothing behind. Everything else is unaffected.");
            return;
        }
        // Poison is read from the config once here, so later changes to the pool damage only reach
        // a pool prefab built after them.
        HitData.DamageTypes poison = new HitData.DamageTypes { m_poison = PoolHit };
        aoe.m_useAttackSettings = false;
        aoe.m_damage = poison;
        aoe.m_damagePerLevel = new HitData.DamageTypes();
        aoe.m_radius = PoolRadius;
        aoe.m_ttl = PoolLife;
        // These flags keep the pool off Vordr himself, off his own kind and friends, and off
        // props.
        aoe.m_hitOwner = false;
        aoe.m_hitSame = false;
        aoe.m_hitFriendly = false;
        aoe.m_hitProps = false;
        // VordrPool is added once, even if the clone somehow already carries it.
        if (source_.GetComponent<VordrPool>() == null)
        {
            source_.AddComponent<VordrPool>();
        }
        PrefabManager.Instance.AddPrefab(new CustomPrefab(source_, false));
        Plugin.Detail("Vordr's poison pool is ready: the game's " + PoolSource + ", " + Mathf.RoundToInt(PoolRadius) + " m across, " + Mathf.RoundToInt(PoolLife) + " s long, " + Mathf.RoundToInt(PoolHit) + " poison each second.");
    }

    private void Awake()
    {
        _character = GetComponent<Character>();
        _humanoid = GetComponent<Humanoid>();
        _ai = GetComponent<MonsterAI>();
        _view = GetComponent<ZNetView>();
        // The RPCs are registered once per instance; they must be registered before any stage or
        // call message can reach this client.
        if (_view != null && !_hooked)
        {
            _hooked = true;
            _view.Register<int>(StageCall, Told);
            _view.Register<int, int>(CallCall, Called);
        }
        // The first reed wall is due 15 s after spawning and the first water call 4 s after,
        // though each waits for a target.
        _shown = 1;
        _nextReed = Time.time + 15f;
        _nextWater = Time.time + 4f;
    }

    // His reeds go when he does; reeds owned elsewhere are only claimed if he was last owned here.
    private void OnDestroy()
    {
        Clear(_wasOwner);
    }

    private void Update()
    {
        long timed = Timing.Begin();
        try
        {
            // Nothing runs without a valid network view, since the stage lives in the ZDO.
            if (_character == null || _view == null || !_view.IsValid())
            {
                return;
            }
            if (_character.IsDead())
            {
                // Reed cleanup runs once on death, claiming other owners' reeds only if this
                // client owns Vordr.
                if (!_cleared)
                {
                    _cleared = true;
                    Clear(_view.IsOwner());
                }
                return;
            }
            // With both switches off Vordr acts as plain, even if a stage is already stored.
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
            // A missing or zero stored stage reads as stage one.
            int stored = zdo.GetInt(PhaseKey, 0);
            int phase = stored < 1 ? 1 : stored;
            // Only the owner moves the stage, and only upward, so healing never lowers it. Health
            // at 25% with fire on jumps straight from 1 to 3.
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
            // Every client, owner or not, applies the stage it sees once, so each client's copy of
            // his weapons matches the stored stage.
            if (phase != _shown)
            {
                _shown = phase;
                if (phase > 1)
                {
                    Apply(phase);
                }
            }
            // The timed powers below spawn and alter things, so they run on the owner only.
            if (!owner)
            {
                return;
            }
            // The wall runs in every stage, its own switch checked inside Wall.
            Wall();
            // Soaking and the water call start at stage two and keep running through stage three.
            if (phase >= 2)
            {
                Soaking();
                Rising(phase);
            }
        }
        finally
        {
            Timing.Add(UpdateTiming, timed);
        }
    }

    private int Wanted()
    {
        // Health as a percentage. At 25% with fire on, 25 ≤ 30 gives stage 3; with fire off the
        // stage-three test fails and 25 ≤ 60 gives stage 2.
        float percent = _character.GetHealthPercentage() * 100f;
        if (percent <= ThirdAt && FireOn)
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
    /// A point about 4 m up, scaled with his height, where the fire effects are shown.
    /// </summary>
    private Vector3 Chest => transform.position + Vector3.up * ChestHeight * transform.localScale.y;

    private void Announce(int phase)
    {
        // The RPC reaches every client, the sender included, where Told shows the banner.
        _view.InvokeRPC(ZNetView.Everybody, StageCall, phase);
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

    /// <summary>
    /// Shows the stage banner on the receiving client; stage three adds a second line about frost.
    /// </summary>
    private void Told(long sender, int phase)
    {
        if (MessageHud.instance == null)
        {
            return;
        }
        if (phase >= 3)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token("vordr_stage_three"), 0, null, false, true);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.Token("vordr_weak_frost"), 0, null, false, true);
        }
        else
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token("vordr_stage_two"), 0, null, false, true);
        }
    }

    /// <summary>
    /// Receives a call notice and shows the reeds message for ReedKind or the water message for any
    /// other kind; a count of zero shows nothing.
    /// </summary>
    private void Called(long sender, int kind, int many)
    {
        if (MessageHud.instance == null || many <= 0)
        {
            return;
        }
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.Token(kind == ReedKind ? "vordr_reeds_call" : "vordr_water_call"), 0, null, false, true);
    }

    private void Apply(int phase)
    {
        // His items are copied before any change, so edits stay on this Vordr and not on the
        // shared item data.
        Own();
        GameObject pool = phase >= 2 && PoolsOn ? PrefabManager.Instance.GetPrefab(PoolName) : null;
        bool burning = phase >= 3 && FireOn;
        int laid = 0;
        for (int i = 0; i < _mine.Count; i++)
        {
            ItemDrop.ItemData item = _mine[i];
            if (item == null || item.m_shared == null)
            {
                continue;
            }
            // Fire is worked out from the damage Own recorded, not from whatever the item holds
            // now.
            HitData.DamageTypes damage = _mineDamage[i];
            if (burning)
            {
                // A third of the total is added on top: an attack totalling 100 gains 35 fire, for
                // 135 in all.
                damage.m_fire += FireShare * damage.GetTotalDamage();
            }
            item.m_shared.m_damages = damage;
            Attack attack = _mineAttack[i];
            // Only area attacks lay a pool; the attack is cloned because the copied SharedData
            // still points at the original Attack object.
            if (pool != null && attack != null && attack.m_attackType == Attack.AttackType.Area)
            {
                Attack changed = attack.Clone();
                changed.m_spawnOnTrigger = pool;
                item.m_shared.m_attack = changed;
                laid++;
            }
        }
        // Stage three also changes his resistances and tells VordrLife, if present, to blaze.
        if (burning)
        {
            Turn();
            VordrLife life = GetComponent<VordrLife>();
            if (life != null)
            {
                life.Blaze();
            }
        }
        Plugin.Log.LogInfo("Vordr steps into stage " + phase + ": " + laid + " of his slams leave a poison pool" +
            (burning ? ", every blow carries fire, and fire no longer hurts him while frost does" : "") +
            ", over " + _mine.Count + " of his own attacks.");
    }

    // Fire hurts him less once it is all he has, and frost hurts him more now his warmth is gone.
    private void Turn()
    {
        // The modifiers are copied, changed and written back onto the character.
        HitData.DamageModifiers modifiers = _character.m_damageModifiers;
        modifiers.m_fire = HitData.DamageModifier.Resistant;
        modifiers.m_frost = HitData.DamageModifier.Weak;
        _character.m_damageModifiers = modifiers;
    }

    private void Own()
    {
        // Items are taken once; with no humanoid or an empty inventory nothing is taken and a
        // later Apply tries again.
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
            ItemDrop.ItemData.SharedData copy = CopyOf(item.m_shared);
            if (copy == null)
            {
                continue;
            }
            // The item now points at its own copy, so edits made in Apply change only this item.
            item.m_shared = copy;
            _mine.Add(item);
            _mineDamage.Add(copy.m_damages);
            _mineAttack.Add(copy.m_attack);
        }
        // Only set when at least one item was copied, so a failed attempt is repeated.
        _took = _mine.Count > 0;
    }

    private static ItemDrop.ItemData.SharedData CopyOf(ItemDrop.ItemData.SharedData from)
    {
        // Includes non-public fields so the copy carries every instance value.
        if (_sharedFields == null)
        {
            _sharedFields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        if (_sharedFields == null || _sharedFields.Length == 0)
        {
            return null;
        }
        ItemDrop.ItemData.SharedData copy = new ItemDrop.ItemData.SharedData();
        foreach (FieldInfo field in _sharedFields)
        {
            if (field == null || field.IsStatic || field.IsLiteral)
            {
                continue;
            }
            // A shallow copy: reference fields such as the attack are shared with the source,
            // which is why Apply clones the attack before editing.
            field.SetValue(copy, field.GetValue(from));
        }
        return copy;
    }

    private void Soaking()
    {
        if (!SoakOn || Time.time < _nextSoak)
        {
            return;
        }
        // Soaking repeats every 8 s while Vordr is in stage two or three.
        _nextSoak = Time.time + SoakEvery;
        float reach = SoakReach;
        int soaked = 0;
        // Only players are soaked, and only those alive and within 20 m of him.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead())
            {
                continue;
            }
            if (Vector3.Distance(player.transform.position, transform.position) > reach)
            {
                continue;
            }
            SEMan seman = player.GetSEMan();
            if (seman == null)
            {
                continue;
            }
            // Gives the game's Wet status effect to each player in reach.
            seman.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            soaked++;
        }
        if (soaked > 0)
        {
            Plugin.Detail("Vordr soaks " + soaked + " player(s) within " + Mathf.RoundToInt(reach) + " m.");
        }
    }

    private void Rising(int phase)
    {
        if (!WaterOn || Time.time < _nextWater)
        {
            return;
        }
        Character target = _ai != null ? _ai.GetTargetCreature() : null;
        if (target == null)
        {
            return;
        }
        // The timer is only set once a target exists, so with no target the call is retried each
        // frame.
        _nextWater = Time.time + WaterEvery;
        // The per-stage count restarts when the stage changes, so stage three can call a fresh
        // set.
        if (phase != _waterStage)
        {
            _waterStage = phase;
            _waterCalled = 0;
        }
        _kin.RemoveAll(one => one == null || one.IsDead());
        // Room is limited both by living kin and by calls this stage. With cap 6, 2 alive and 5
        // called, room is min(4, 1) = 1.
        int room = Mathf.Min(WaterCap - _kin.Count, WaterCap - _waterCalled);
        if (room <= 0)
        {
            return;
        }
        int wanted = WaterWave;
        // Boss scaling may scale the wave of three, never below one, and it is then capped by
        // room.
        if (BossScaling.Counts(_character))
        {
            wanted = Mathf.Max(1, Mathf.RoundToInt(wanted * BossScaling.Summons(_character, transform.position)));
        }
        wanted = Mathf.Min(wanted, room);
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
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        int up = 0;
        // Up to four tries per wanted creature, since a spot can be skipped when its kind is
        // missing.
        for (int tries = 0; tries < wanted * 4 && up < wanted; tries++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // A random spot 4 to 11 m from him on the flat.
            Vector3 spot = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * UnityEngine.Random.Range(4f, 11f);
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
            // Ground more than 0.4 m below the water line counts as deep: a leech rises just below
            // the surface; otherwise a blob comes out of the ground.
            bool deep = ground < water - 0.4f;
            GameObject kind = deep ? leech : blob;
            if (kind == null)
            {
                continue;
            }
            spot.y = deep ? water - 0.3f : ground;
            BossFx.Everyone(deep ? WaterBurst : MudBurst, spot);
            // Each one faces the target on the flat plane.
            GameObject made = UnityEngine.Object.Instantiate(kind, spot, Quaternion.LookRotation(GravejarlAltar.Flat(target.transform.position - spot)));
            if (made == null)
            {
                continue;
            }
            // Counted as they are made.
            up++;
            _waterCalled++;
            Character one = made.GetComponent<Character>();
            if (one != null)
            {
                _kin.Add(one);
            }
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
            }
        }
        if (up <= 0)
        {
            return;
        }
        // The total goes to every client once, not one message per creature.
        _view.InvokeRPC(ZNetView.Everybody, CallCall, WaterKind, up);
        Plugin.Detail("Vordr calls " + up + " out of the water, " + _waterCalled + " of " + WaterCap + " this stage.");
    }

    private void Wall()
    {
        // Second step: a wall already marked rises once its warning has run, and no new wall is
        // planned meanwhile.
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
        Character target = _ai != null ? _ai.GetTargetCreature() : null;
        if (target == null)
        {
            return;
        }
        // The rest is counted from when the wall is marked, not from when it rises.
        _nextReed = Time.time + ReedWait;
        _reeds.RemoveAll(one => one == null || one.IsDead());
        int wanted = ReedLimit;
        // A wall needs room for at least four new reeds; with the default 12 and 9 still standing,
        // none is planned.
        if (wanted - _reeds.Count < 4)
        {
            return;
        }
        // Drawn before anyone is up, so a fighter has a moment to get out of the ground they are
        // about to stand on.
        Vector3 vordr = transform.position;
        Vector3 mark = target.transform.position;
        float between = Utils.DistanceXZ(vordr, mark);
        // Within 30 m the ring centres between Vordr and his target; farther out it centres on
        // Vordr.
        _reedCentre = between <= 30f ? (vordr + mark) * 0.5f : vordr;
        // Radius is half the gap plus 7, held to 9..16 m: a 10 m gap gives 12, a 2 m gap gives 9,
        // a 30 m gap gives 16.
        _reedRadius = Mathf.Clamp(between * 0.5f + 7f, 9f, 16f);
        _reedStart = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The reeds rise 0.2 s after the 1.6 s warning ends.
        _reedAt = Time.time + ReedWarn + 0.2f;
        // The centre drops onto solid ground when a height is found, so the mark sits on the
        // surface.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(_reedCentre, out float grounded, 2))
        {
            _reedCentre.y = grounded;
        }
        // The warning mark shows the ring's centre and radius before anything rises.
        BossDirector.Mark(_character, "MP_Vordr", _reedCentre, _reedRadius, ReedWarn);
        BossFx.Everyone(RootBurst, vordr);
    }

    private void RaiseReeds()
    {
        _reeds.RemoveAll(one => one == null || one.IsDead());
        int wanted = ReedLimit;
        // Room is recounted at raise time, as reeds may have died or risen since the mark.
        int room = wanted - _reeds.Count;
        if (room < 4)
        {
            return;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(RootSource) : null;
        if (prefab == null)
        {
            if (!_saidNoRoot)
            {
                _saidNoRoot = true;
                Plugin.Log.LogWarning("Vordr raised his reed wall but the game has no " + RootSource + " in this world, so nothing came up. Everything else is unaffected.");
            }
            return;
        }
        Vector3 between = _reedCentre;
        float radius = _reedRadius;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        float offset = _reedStart;
        int up = 0;
        for (int i = 0; i < room; i++)
        {
            // Slots are spaced evenly from a random start with a small jitter; with room 12 they
            // sit about 30° apart.
            float angle = offset + i * (Mathf.PI * 2f / room) + UnityEngine.Random.Range(-0.08f, 0.08f);
            Vector3 spot = between + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spot) : spot.y;
            // Spots more than 1.2 m under the water line are skipped, and each skipped slot is not
            // tried again.
            if (ground < water - 1.2f)
            {
                continue;
            }
            spot.y = ground;
            // Only every other reed gets a burst effect.
            if (i % 2 == 0)
            {
                BossFx.Everyone(RootBurst, spot);
            }
            GameObject made = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (made == null)
            {
                continue;
            }
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // The ZDO flag lets Clear find the reeds later on any client.
                view.GetZDO().Set(ReedKey, true);
            }
            Character one = made.GetComponent<Character>();
            if (one != null)
            {
                _reeds.Add(one);
            }
            up++;
        }
        if (up <= 0)
        {
            return;
        }
        _view.InvokeRPC(ZNetView.Everybody, CallCall, ReedKind, up);
        Plugin.Detail("Vordr raises a wall of " + up + " reeds " + Mathf.RoundToInt(radius) + " m out around the fight.");
    }

    private void Clear(bool mine)
    {
        try
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            Vector3 centre = transform.position;
            int removed = 0;
            // A copy of the character list is walked, since destroying reeds during the loop could
            // change the original.
            foreach (Character one in new List<Character>(Character.GetAllCharacters()))
            {
                if (one == null)
                {
                    continue;
                }
                ZNetView view = one.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Any flagged reed within 90 m of him is removed, whichever Vordr raised it.
                if (zdo == null || !zdo.GetBool(ReedKey, false))
                {
                    continue;
                }
                if (Vector3.Distance(one.transform.position, centre) > CleanReach)
                {
                    continue;
                }
                // Reeds owned by another client are claimed before destroying only when this
                // client counts as owner.
                if (!view.IsOwner())
                {
                    if (!mine)
                    {
                        continue;
                    }
                    view.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(one.gameObject);
                removed++;
            }
            // Local tracking is emptied even if some reeds were skipped for ownership.
            _reeds.Clear();
            if (removed > 0)
            {
                Plugin.Detail("Vordr is gone, and " + removed + " of his reeds went back under with him.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Detail("Vordr's reeds could not all be cleared: " + ex.Message);
        }
    }
}
