/*
 * Builds a fixed table of boss fight profiles the first time Count, Get or ForPrefab is called,
 * and serves lookups from it afterwards. Make fills a list in call order and two ordinal-keyed
 * dictionaries through Add, so each profile can be found by its id, by its prefab name, or by its
 * Index in the list. Four profiles are assembled here from object initializers, and the other six
 * come from the Profile methods of other types. Phase thresholds are stored as lambdas over synced
 * settings, so a changed setting shows on the next read without rebuilding the table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content;

// The table of custom boss fights, built once on first use and looked up by id or by prefab name.
internal static class BossProfiles
{
    /// <summary>
    /// Set once by Make and never cleared, so the table is built at most once per process.
    /// </summary>
    private static bool _made;

    /// <summary>
    /// Profiles in insertion order. A profile's Index is its position here, and Count reports the
    /// length of this list.
    /// </summary>
    private static readonly List<BossProfile> All = new List<BossProfile>();
    /// <summary>
    /// Ordinal comparison makes lookup case-sensitive, so Get("RedOne") finds nothing while
    /// Get("redone") finds the first profile.
    /// </summary>
    private static readonly Dictionary<string, BossProfile> ById = new Dictionary<string, BossProfile>(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the exact prefab name, such as MP_Vordr, and read by ForPrefab.
    /// </summary>
    private static readonly Dictionary<string, BossProfile> ByPrefab = new Dictionary<string, BossProfile>(StringComparer.Ordinal);

    internal static int Count
    {
        get
        {
            // Builds the table before counting. Make adds ten profiles, so this reads 10 once the
            // build has finished.
            Make();
            return All.Count;
        }
    }

    internal static BossProfile Get(string id)
    {
        Make();
        // Null is answered before the lookup because Dictionary.TryGetValue throws
        // ArgumentNullException on a null key. Make still runs first, so the table is built even
        // then.
        if (id == null) return null;
        // An unknown id gives null rather than throwing, so callers have to check the result.
        return ById.TryGetValue(id, out var profile) ? profile : null;
    }

    internal static BossProfile ForPrefab(string prefab)
    {
        Make();
        // Same null guard as in Get. An unknown prefab name, or one that differs only in case,
        // also gives null.
        if (prefab == null) return null;
        return ByPrefab.TryGetValue(prefab, out var profile) ? profile : null;
    }

    // A phase threshold in percent from its synced setting, held between 5 and 95.
    private static int Pct(Synced<int> setting, int fallback) =>
        setting != null ? Mathf.Clamp(setting.Value, 5, 95) : fallback;

    private static void Add(BossProfile profile)
    {
        // Index is taken before the list grows, so the first profile gets 0 and the second gets 1.
        // Index therefore always matches the profile's position in All.
        profile.Index = All.Count;
        All.Add(profile);
        // The indexer overwrites. A later profile with an id or prefab already present replaces
        // the earlier one in lookups, while both stay in All. A null Id or Prefab makes the
        // indexer throw.
        ById[profile.Id] = profile;
        ByPrefab[profile.Prefab] = profile;
    }

    private static void Make()
    {
        // The flag is set before any profile is built. A nested call to Count, Get or ForPrefab
        // during building therefore returns at once instead of adding everything twice, and sees
        // only the profiles added so far.
        if (_made) return;
        _made = true;

        // The order of these calls fixes each profile's Index, so moving a line renumbers every
        // profile after it.
        Add(RedOneProfile());
        Add(MosskinProfile());
        Add(GravejarlProfile());
        Add(VordrProfile());
        Add(Ulfarr.Profile());
        Add(BokrCinema.Profile());
        Add(ThognShow.Profile());
        Add(Hraevengr.Profile());
        Add(HallowKingShow.Profile());
        Add(Audulfr.Profile());
    }

    /// <summary>
    /// Red One's fight. Its second phase starts at the synced percentage, or at 65 when that
    /// setting is null. ThirdAt takes the lower of both thresholds, so the third phase never starts
    /// above the second. Settings of 40 and 50 give 40 and 40, while 2 and 30 clamp to 5 and 5.
    /// </summary>
    private static BossProfile RedOneProfile() => new BossProfile
    {
        Id = "redone",
        Prefab = "MP_RedOne",
        Live = () => RedOne.On,
        PhaseKey = "MP_RedOnePhase",
        SecondAt = () => Pct(RedOnePowers.SecondPhase, 65),
        ThirdAt = () => Mathf.Min(Pct(RedOnePowers.SecondPhase, 65), Pct(RedOnePowers.ThirdPhase, 30)),
        NameKey = "redone_name",
        EpithetKey = "director_redone_epithet",
        StageTwoKey = "director_redone_stage_two",
        StageThreeKey = "director_redone_stage_three",
        SuperKey = "director_redone_super",
        LastKey = "director_redone_last",
        Music = "boss_fader",
        Tint = new Color(1f, 0.12f, 0.06f, 1f),
        Flash = new Color(1f, 0.35f, 0.3f, 1f),
        Arena = 35f,
        ArenaFx = new[] { "fx_Lightning_red" },
        IntroFx = new[] { "fx_JotunWitch_LightningBolt_Explosion", "fx_redlightning_burst", "sfx_thunder|sfx_staffthunderblood_thunder" },
        LookHeight = 3.2f,
        ShotDistance = 9f,
        RoarTrigger = "taunt",
        RoarFx = new[] { "fx_Fader_Roar", "sfx_thunder|sfx_staffthunderblood_thunder" },
        ShockFx = new[] { "fx_eikthyr_stomp", "fx_redlightning_burst" },
        ShockRadius = 11f,
        ShockPush = 120f,
        ChannelTrigger = "taunt",
        ChannelFx = new[] { "fx_DvergerMage_Support_start", "fx_lightningstaff_charge", "sfx_StaffLightning_charge" },
        SkyEnv = "Eikthyr",
        SuperRingFx = new[] { "fx_Lightning_red" },
        Strikes = new[]
        {
            new BossStrike
            {
                // Red One has two strikes. This one splits its damage into 0.3 blunt, 0.4 fire and
                // 0.3 lightning, and the second into 0.7 lightning and 0.3 pierce, so each set
                // sums to 1.
                Body = "projectile_meteor",
                BodyScale = 1.6f,
                Pose = 0,
                Tinted = true,
                Fall = 0.55f,
                Drift = 14f,
                Hit = new[] { "fx_goblinking_meteor_hit", "fx_redlightning_burst" },
                Radius = 3.5f,
                Blunt = 0.3f,
                Fire = 0.4f,
                Lightning = 0.3f,
                Push = 60f,
                Shake = 1.4f,
            },
            new BossStrike
            {
                Body = "",
                Fall = 0.2f,
                Hit = new[] { "fx_Lightning_red", "fx_redlightning_burst", "sfx_thunder|sfx_staffthunderblood_thunder" },
                Radius = 3f,
                Lightning = 0.7f,
                Pierce = 0.3f,
                Push = 30f,
                Shake = 1f,
            },
        },
        Waves = 4,
        WaveGap = 1.1f,
        Scatter = 5,
        SuperHit = 70f,
        AmbientFrom = "vfx_HearthAddFuel|vfx_FireAddFuel",
        AmbientA = new Color(1f, 0.2f, 0.05f, 1f),
        AmbientB = new Color(1f, 0.55f, 0.15f, 1f),
        AmbientStage = 2,
        AmbientRadius = 2.6f,
        AmbientHeight = 1.8f,
        DeathFx = new[] { "fx_redlightning_burst", "fx_JotunWitch_LightningBolt_Explosion", "vfx_raven_feathers" },
    };

    /// <summary>
    /// Mosskin's fight, with default thresholds of 50 and 30. It is the only profile built in this
    /// file that sets OwnMusic, and it gives StageVolley four entries with VolleyStrike 0.
    /// </summary>
    private static BossProfile MosskinProfile() => new BossProfile
    {
        Id = "mosskin",
        Prefab = "MP_Mosskin",
        Live = () => Mosskin.On,
        PhaseKey = "MP_MosskinPhase",
        SecondAt = () => Pct(MosskinPowers.SecondPhase, 50),
        ThirdAt = () => Mathf.Min(Pct(MosskinPowers.SecondPhase, 50), Pct(MosskinPowers.ThirdPhase, 30)),
        NameKey = "mosskin_name",
        EpithetKey = "director_mosskin_epithet",
        StageTwoKey = "director_mosskin_stage_two",
        StageThreeKey = "director_mosskin_stage_three",
        SuperKey = "director_mosskin_super",
        LastKey = "director_mosskin_last",
        Music = "boss_gdking",
        OwnMusic = () => MosskinMusic.On,
        Tint = new Color(0.55f, 0.85f, 0.2f, 1f),
        Flash = new Color(0.75f, 0.9f, 0.45f, 1f),
        Arena = 30f,
        ArenaFx = new[] { "fx_gdking_rootspawn" },
        IntroFx = new[] { "vfx_troll_groundslam", "fx_gdking_rootspawn", "vfx_RockDestroyed_large", "sfx_gdking_scream" },
        LookHeight = 3.5f,
        ShotDistance = 11f,
        RoarTrigger = "",
        RoarFx = new[] { "sfx_gdking_scream", "fx_gdking_rootspawn" },
        ShockFx = new[] { "vfx_troll_groundslam", "sfx_troll_attack_hit" },
        ShockRadius = 10f,
        ShockPush = 100f,
        StageVolley = new[] { 0, 0, 6, 4 },
        VolleyStrike = 0,
        ChannelTrigger = "",
        ChannelFx = new[] { "fx_gdking_rootspawn", "sfx_gdking_scream", "vfx_greydwarf_root_destroyed" },
        SkyEnv = "GDKing",
        SuperRingFx = new[] { "fx_gdking_rootspawn" },
        Strikes = new[]
        {
            new BossStrike
            {
                // Mosskin has three strikes, against two in each of the other profiles built here.
                // The log and rock strikes deal only blunt damage. The third strike deals only
                // poison and sets Push to 0.
                Body = "beech_log|Oak_log",
                BodyScale = 0.5f,
                Pose = 1,
                Fall = 0.6f,
                Stay = 2.5f,
                Drift = 2f,
                Hit = new[] { "vfx_tree_fall_hit|vfx_troll_log_hitground", "sfx_tree_fall_hit" },
                Radius = 3.5f,
                Blunt = 1f,
                Push = 80f,
                Shake = 1.2f,
            },
            new BossStrike
            {
                Body = "troll_throw_projectile",
                BodyScale = 1.6f,
                Pose = 0,
                Fall = 0.5f,
                Drift = 10f,
                Hit = new[] { "vfx_RockDestroyed_large", "sfx_troll_rock_destroyed|sfx_rock_destroyed" },
                Radius = 3f,
                Blunt = 1f,
                Push = 60f,
                Shake = 1.2f,
            },
            new BossStrike
            {
                Body = "",
                Fall = 0.2f,
                Hit = new[] { "vfx_BombBlob_explode_poison", "vfx_Poison" },
                Radius = 3.5f,
                Poison = 1f,
                Push = 0f,
                Shake = 0.3f,
            },
        },
        Waves = 3,
        WaveGap = 1.3f,
        Scatter = 4,
        SuperHit = 20f,
        AmbientFrom = "vfx_bush_leaf_puff",
        AmbientA = new Color(0.55f, 0.8f, 0.2f, 1f),
        AmbientB = new Color(0.95f, 0.85f, 0.3f, 1f),
        AmbientStage = 2,
        AmbientRadius = 3.2f,
        AmbientHeight = 2.4f,
        DeathFx = new[] { "vfx_troll_death", "fx_gdking_rootspawn", "vfx_greydwarf_root_destroyed" },
    };

    /// <summary>
    /// Gravejarl's fight, with default thresholds of 60 and 25. RoarTrigger and ChannelTrigger are
    /// empty strings, as in Mosskin and Vordr, while Red One uses taunt for both.
    /// </summary>
    private static BossProfile GravejarlProfile() => new BossProfile
    {
        Id = "gravejarl",
        Prefab = "MP_Gravejarl",
        Live = () => Gravejarl.On,
        PhaseKey = "MP_GravejarlPhase",
        SecondAt = () => Pct(GravejarlPowers.SecondPhase, 60),
        ThirdAt = () => Mathf.Min(Pct(GravejarlPowers.SecondPhase, 60), Pct(GravejarlPowers.ThirdPhase, 25)),
        NameKey = "gravejarl_name",
        EpithetKey = "director_gravejarl_epithet",
        StageTwoKey = "director_gravejarl_stage_two",
        StageThreeKey = "director_gravejarl_stage_three",
        SuperKey = "director_gravejarl_super",
        LastKey = "director_gravejarl_last",
        Music = "boss_moder",
        Tint = new Color(0.3f, 0.6f, 1f, 1f),
        Flash = new Color(0.55f, 0.75f, 1f, 1f),
        Arena = 28f,
        ArenaFx = new[] { "vfx_ghost_spawn" },
        IntroFx = new[] { "vfx_DraugrSpawn", "sfx_DraugrSpawn", "sfx_draugr_alerted", "fx_summon_spirit_spawn" },
        LookHeight = 2.2f,
        ShotDistance = 7f,
        RoarTrigger = "",
        RoarFx = new[] { "sfx_draugr_alerted", "sfx_ghost_alert" },
        ShockFx = new[] { "vfx_seekerbrute_groundslam", "fx_summon_spirit_spawn" },
        ShockRadius = 9f,
        ShockPush = 100f,
        ChannelTrigger = "",
        ChannelFx = new[] { "fx_summon_spirit_spawn", "sfx_ghost_alert" },
        SkyEnv = "Ghosts",
        SuperRingFx = new[] { "vfx_DraugrSpawn", "sfx_DraugrSpawn" },
        Strikes = new[]
        {
            new BossStrike
            {
                // The sword body is scaled to 2.6, with Drift 0 and Stay 1.5. Both Gravejarl
                // strikes split their damage among pierce, frost and spirit, and each set sums to
                // 1.
                Body = "draugr_sword",
                BodyScale = 2.6f,
                Pose = 2,
                Tinted = true,
                Fall = 0.4f,
                Stay = 1.5f,
                Drift = 0f,
                Hit = new[] { "vfx_ghost_death", "vfx_frostarrow_hit", "sfx_ghost_attack_hit|sfx_ghost_death" },
                Radius = 3f,
                Pierce = 0.5f,
                Frost = 0.3f,
                Spirit = 0.2f,
                Push = 30f,
                Shake = 0.9f,
            },
            new BossStrike
            {
                Body = "",
                Fall = 0.2f,
                Hit = new[] { "fx_frostcloud", "vfx_ghost_death" },
                Radius = 3.5f,
                Frost = 0.6f,
                Spirit = 0.4f,
                Push = 20f,
                Shake = 0.6f,
            },
        },
        Waves = 4,
        WaveGap = 1f,
        Scatter = 5,
        SuperHit = 45f,
        AmbientFrom = "vfx_ghost_death|vfx_ghost_spawn",
        AmbientA = new Color(0.35f, 0.65f, 1f, 1f),
        AmbientB = new Color(0.7f, 0.9f, 1f, 1f),
        AmbientStage = 2,
        AmbientRadius = 2f,
        AmbientHeight = 1.4f,
        DeathFx = new[] { "vfx_draugr_death", "vfx_ghost_death", "fx_summon_spirit_spawn" },
    };

    /// <summary>
    /// Vordr's fight, with default thresholds of 60 and 30. Its StageVolley is zero in every entry
    /// but the last of four, and it sets VolleyStrike to 1.
    /// </summary>
    private static BossProfile VordrProfile() => new BossProfile
    {
        Id = "vordr",
        Prefab = "MP_Vordr",
        Live = () => Vordr.On,
        PhaseKey = "MP_VordrPhase",
        SecondAt = () => Pct(VordrPowers.SecondPhase, 60),
        ThirdAt = () => Mathf.Min(Pct(VordrPowers.SecondPhase, 60), Pct(VordrPowers.ThirdPhase, 30)),
        NameKey = "vordr_name",
        EpithetKey = "director_vordr_epithet",
        StageTwoKey = "director_vordr_stage_two",
        StageThreeKey = "director_vordr_stage_three",
        SuperKey = "director_vordr_super",
        LastKey = "director_vordr_last",
        Music = "boss_bonemass",
        Tint = new Color(0.25f, 0.75f, 0.7f, 1f),
        Flash = new Color(1f, 0.6f, 0.3f, 1f),
        Arena = 32f,
        ArenaFx = new[] { "vfx_swamp_mist", "fx_WaterImpact_Big" },
        IntroFx = new[] { "fx_Abomination_arise", "fx_WaterImpact_Big", "vfx_swamp_mist", "sfx_Abomination_alerted" },
        LookHeight = 5f,
        ShotDistance = 15f,
        RoarTrigger = "",
        RoarFx = new[] { "sfx_Abomination_alerted", "fx_WaterImpact_Big" },
        ShockFx = new[] { "fx_WaterImpact_Big", "vfx_troll_groundslam" },
        ShockRadius = 12f,
        ShockPush = 110f,
        StageVolley = new[] { 0, 0, 0, 6 },
        VolleyStrike = 1,
        ChannelTrigger = "",
        ChannelFx = new[] { "fx_WaterImpact_Big", "vfx_HearthAddFuel", "sfx_FireAddFuel" },
        SkyEnv = "SwampRain",
        SuperRingFx = new[] { "fx_WaterImpact_Big" },
        Strikes = new[]
        {
            new BossStrike
            {
                // Neither Vordr strike has a body, since both Body values are empty. The first
                // mixes 0.6 fire with 0.4 blunt and pushes harder at 90, while the second is all
                // fire with a push of 40.
                Body = "",
                Fall = 0.2f,
                Hit = new[] { "fx_WaterImpact_Big", "fx_lavasplash_large", "fx_FoodSteam" },
                Radius = 3.5f,
                Fire = 0.6f,
                Blunt = 0.4f,
                Push = 90f,
                Shake = 1.1f,
            },
            new BossStrike
            {
                Body = "",
                Fall = 0.2f,
                Hit = new[] { "fx_lavasplash_large", "vfx_HearthAddFuel", "fx_FoodSteam" },
                Radius = 3f,
                Fire = 1f,
                Push = 40f,
                Shake = 0.9f,
            },
        },
        Waves = 4,
        WaveGap = 1.1f,
        Scatter = 5,
        SuperHit = 30f,
        AmbientFrom = "vfx_HearthAddFuel|vfx_FireAddFuel",
        AmbientA = new Color(1f, 0.45f, 0.1f, 1f),
        AmbientB = new Color(0.85f, 0.9f, 0.9f, 1f),
        AmbientStage = 2,
        AmbientRadius = 3.5f,
        AmbientHeight = 3.5f,
        DeathFx = new[] { "fx_WaterImpact_Big", "vfx_Smoked", "vfx_HearthAddFuel" },
    };
}
