using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Six wild dragons, one for each biome from the Black Forest to the Ashlands, each
/// one unlocked by defeating that biome's boss. Each is a clone of Moder, scaled up,
/// given its own element, loot and spawn, and dressed in the look of its biome
/// (WildDragonSculpt when its sculpted body is on, WildDragonLook otherwise). They
/// spawn only while Wild dragons is on.
/// </summary>
[HarmonyPatch]
internal static class WildDragons
{
    internal const string CreaturePrefix = "MP_WildDragon";
    internal const string TrophyPrefix = "MP_DragonTrophy";
    internal const string ScalePrefix = "MP_DragonScale";
    internal const string EggPrefix = "MP_DragonEgg";

    internal const string BundleName = "mp_dragons.bundle";
    internal const string Host = "Dragon";

    // A dragon roams about every half hour and never too close to another.
    internal const float SpawnInterval = 1800f;
    internal const float SpawnChance = 0.5f;
    internal const float SpawnSpacing = 400f;
    internal const float GroundOffset = 20f;

    internal static Synced<bool> Enabled;
    private static SpawnSystemList _list;
    private static bool _made;

    // Prefab hashes of every wild dragon and its baby, built once.
    private static HashSet<int> _hashes;

    internal static readonly WildDragonKind[] Kinds =
    {
        new WildDragonKind("Forest", Heightmap.Biome.BlackForest, "defeated_eikthyr", "gd_king",
            DragonElement.Fire, false, 1200f, 45f, 40f, 40f, 10f, 6, 1.9f, 3, 15, 2f,
            new Color(0.3f, 0.42f, 0.16f), new Color(1f, 0.5f, 0.12f), "green"),
        new WildDragonKind("Swamp", Heightmap.Biome.Swamp, "defeated_gdking", "Bonemass",
            DragonElement.Poison, false, 2300f, 60f, 55f, 60f, 16f, 6, 2f, 3, 25, 1f,
            new Color(0.16f, 0.22f, 0.1f), new Color(0.45f, 0.9f, 0.2f), "swamp"),
        new WildDragonKind("Frost", Heightmap.Biome.Mountain, "defeated_bonemass", "Dragon",
            DragonElement.Frost, false, 3400f, 80f, 75f, 90f, 28f, 8, 2f, 4, 40, 60f,
            new Color(0.86f, 0.92f, 0.98f), new Color(0.55f, 0.82f, 1f), "white"),
        new WildDragonKind("Plains", Heightmap.Biome.Plains, "defeated_dragon", "GoblinKing",
            DragonElement.Wind, true, 4400f, 95f, 85f, 75f, 26f, 6, 1.9f, 4, 55, 2f,
            new Color(0.74f, 0.6f, 0.38f), new Color(0.95f, 0.75f, 0.4f), "sand"),
        new WildDragonKind("Dusk", Heightmap.Biome.Mistlands, "defeated_goblinking", "SeekerQueen",
            DragonElement.Lightning, false, 5200f, 105f, 95f, 90f, 28f, 8, 2.05f, 5, 70, 2f,
            new Color(0.1f, 0.1f, 0.14f), new Color(0.55f, 0.4f, 1f), "darkblue"),
        new WildDragonKind("Ash", Heightmap.Biome.AshLands, "defeated_queen", "Fader",
            DragonElement.Fire, false, 8000f, 130f, 120f, 110f, 36f, 8, 2.15f, 5, 90, 2f,
            new Color(0.1f, 0.08f, 0.07f), new Color(1f, 0.38f, 0.06f), "red")
    };

    // Kinds whose spawn stays out of the spawn list.
    internal static readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);

    private static readonly List<SpawnSystem.SpawnData> Spawns =
        new List<SpawnSystem.SpawnData>();

    internal static bool On => Enabled != null && Enabled.Value;

    // True when mp_dragons.bundle is present.
    internal static bool HasBundle => Bundles.Present(BundleName);

    // A wild dragon by its prefab name, or nothing.
    internal static WildDragonKind KindOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)
            || !prefab.StartsWith(CreaturePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        foreach (WildDragonKind kind in Kinds)
        {
            if (string.Equals(kind.Prefab, prefab, StringComparison.Ordinal))
            {
                return kind;
            }
        }

        return null;
    }

    // A prefab from the dragon bundle, or nothing while the bundle is missing.
    internal static GameObject Asset(string name)
    {
        return HasBundle
            ? Bundles.Prefab(BundleName, name)
            : null;
    }

    // Like Asset, but nothing as well when the bundle does not hold the prefab.
    internal static GameObject OptionalAsset(string name)
    {
        if (!HasBundle || !Bundles.Holds(BundleName, name))
        {
            return null;
        }

        return Bundles.Prefab(BundleName, name);
    }

    internal static void Register()
    {
        // Register runs at most once, and not before the shared Wild dragons setting exists; a
        // second call does nothing.
        if (_made || Enabled == null)
        {
            return;
        }

        _made = true;

        var built = 0;
        foreach (WildDragonKind kind in Kinds)
        {
            // A kind that throws while building is left without a spawn, and the other kinds still
            // build.
            try
            {
                if (Build(kind))
                {
                    built++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The " + kind.Key + " dragon could not be built, so it stays "
                    + "out of the world. Everything else is unaffected. " + ex.Message);
            }
        }

        // The spawn list is made after every kind has been tried, so it only holds kinds whose
        // Build set a spawn.
        MakeSpawnList();
        WildDragonBabies.Register();

        Plugin.Log.LogInfo("Wild dragons are ready: " + built + " of " + Kinds.Length
            + " built on Moder, each one Moder reshaped, twice her size, heavier and in "
            + "the look of its own biome. They spawn only with Wild dragons on.");
    }

    private static bool Build(WildDragonKind kind)
    {
        // Each kind is a clone of the Dragon prefab under its own name; a failed clone leaves the
        // kind out.
        GameObject made = PrefabManager.Instance
            .CreateClonedPrefab(kind.Prefab, Host);
        if (made == null)
        {
            Plugin.Log.LogWarning("Could not clone Dragon for the " + kind.Key
                + " dragon, so it stays out of the world.");
            return false;
        }

        // Size scales the whole prefab, so a Size of 2 doubles every dimension of Moder.
        made.transform.localScale = Vector3.one * kind.Size;

        // The sculpted body first; without it the dragon wears its biome look.
        bool sculpted = WildDragonSculpt.Dress(made, kind.Key, baby: false);
        if (!sculpted)
        {
            WildDragonLook.Apply(made, kind.Key);
        }

        Humanoid humanoid = made.GetComponent<Humanoid>();
        if (humanoid == null)
        {
            return false;
        }

        humanoid.m_name = Loc.Token(kind.NameToken);
        humanoid.m_health = kind.Health;
        // A boss, but with no boss event, defeat key or cinematic of its own.
        humanoid.m_boss = true;
        // Emptied so killing a wild dragon sets no global key and starts no boss event or dream.
        humanoid.m_bossEvent = "";
        humanoid.m_defeatSetGlobalKey = "";
        humanoid.m_dreamCinematic = "";
        humanoid.m_faction = Character.Faction.Boss;
        humanoid.m_damageModifiers = Guard(kind.Element);

        // The second argument is the kind's place in Kinds counting from one, so Forest is 1 and
        // Ash is 6.
        BossScaling.Follow(humanoid, kind.Tier, Array.IndexOf(Kinds, kind) + 1);

        humanoid.m_defaultItems = WildDragonArms.Make(kind, humanoid.m_defaultItems);
        // Empty arrays stop the clone picking Moder's random weapons or item sets over the arms
        // just given.
        humanoid.m_randomWeapon = new GameObject[0];
        humanoid.m_randomSets = new Humanoid.ItemSet[0];

        Mind(made, kind.Size);
        WildDragonPrizes.Make(kind);
        Loot(made, kind);

        if (made.GetComponent<WildDragonBody>() == null)
        {
            made.AddComponent<WildDragonBody>();
        }

        // fixReference is false because the clone already holds live references to the game's own
        // assets.
        CustomCreature creature = new CustomCreature(made, fixReference: false,
            new Jotunn.Configs.CreatureConfig
            {
                Faction = Character.Faction.Boss
            });

        if (!CreatureManager.Instance.AddCreature(creature))
        {
            Plugin.Log.LogWarning("The " + kind.Key
                + " dragon could not be added as a creature, so it stays out of the world.");
            return false;
        }

        // The spawn is only set once the creature is added, so a kind that failed anywhere above
        // never enters the spawn list.
        kind.Spawn = SpawnFor(kind, made);
        return true;
    }

    /// <summary>
    /// Every damage type not set here keeps the default modifier.
    /// </summary>
    internal static HitData.DamageModifiers Guard(DragonElement element)
    {
        HitData.DamageModifiers guard;

        // Chop and pickaxe do nothing and spirit cannot hurt it; each element then
        // brings one damage it shrugs off and one it is weak to.
        guard = default;
        guard.m_chop = HitData.DamageModifier.Ignore;
        guard.m_pickaxe = HitData.DamageModifier.Ignore;
        guard.m_spirit = HitData.DamageModifier.Immune;

        switch (element)
        {
            case DragonElement.Fire:
                guard.m_fire = HitData.DamageModifier.Resistant;
                guard.m_frost = HitData.DamageModifier.Weak;
                break;

            case DragonElement.Poison:
                guard.m_poison = HitData.DamageModifier.Immune;
                guard.m_fire = HitData.DamageModifier.Weak;
                break;

            case DragonElement.Frost:
                guard.m_frost = HitData.DamageModifier.Immune;
                guard.m_fire = HitData.DamageModifier.Weak;
                break;

            // Wind takes poison as its resistance, not a wind damage, since there is none.
            case DragonElement.Wind:
                guard.m_poison = HitData.DamageModifier.Resistant;
                guard.m_frost = HitData.DamageModifier.Weak;
                break;

            case DragonElement.Lightning:
                guard.m_lightning = HitData.DamageModifier.Immune;
                guard.m_frost = HitData.DamageModifier.Weak;
                break;
        }

        return guard;
    }

    /// <summary>
    /// Moder's combat and messages are switched off so a wild dragon roams rather than hunts.
    /// </summary>
    private static void Mind(GameObject made, float size)
    {
        // A wild dragon leaves player buildings alone, does not hunt or chase
        // players, and says none of Moder's messages.
        MonsterAI ai = made.GetComponent<MonsterAI>();
        if (ai == null)
        {
            return;
        }

        ai.m_spawnMessage = "";
        ai.m_deathMessage = "";
        ai.m_alertedMessage = "";
        ai.m_attackPlayerObjects = false;
        ai.m_enableHuntPlayer = false;
        // A chase distance of zero keeps it from following a target away.
        ai.m_maxChaseDistance = 0f;

        // Ranges and flight heights grow with its size.
        ai.m_alertRange = GroundOffset * size;
        // At Size 2 this gives a view range of 60, flight between 20 and 36, and landing below 16.
        ai.m_viewRange = 30f * size;
        ai.m_flyAltitudeMin = 10f * size;
        ai.m_flyAltitudeMax = 18f * size;
        ai.m_maxLandAltitude = 8f * size;

        ai.m_groundDuration = 45f;
        ai.m_airDuration = 25f;
    }

    private static void Loot(GameObject made, WildDragonKind kind)
    {
        // Any drops inherited from Moder are replaced wholesale by the list built here.
        CharacterDrop drops = made.GetComponent<CharacterDrop>()
            ?? made.AddComponent<CharacterDrop>();

        List<CharacterDrop.Drop> list = new List<CharacterDrop.Drop>();

        Add(list, kind.Trophy, 1, 1);
        // Scales drop between kind.Scales and two more, so a kind with 3 drops 3 to 5.
        Add(list, kind.Scale, kind.Scales, kind.Scales + 2);
        Add(list, kind.Egg, 1, 1);

        drops.m_drops = list;
    }

    private static void Add(List<CharacterDrop.Drop> list, string name, int least, int most)
    {
        // An item whose prefab is not registered is skipped, so the drop list can be shorter than
        // three.
        GameObject item = PrefabManager.Instance.GetPrefab(name);
        if (item == null)
        {
            return;
        }

        list.Add(new CharacterDrop.Drop
        {
            m_prefab = item,
            m_amountMin = least,
            m_amountMax = most,
            m_chance = 1f,
            m_onePerPlayer = false,
            m_levelMultiplier = false,
            m_dontScale = true
        });
    }

    private static SpawnSystem.SpawnData SpawnFor(WildDragonKind kind, GameObject made)
    {
        // Off until Follow turns it on, and only once the kind's gate key is set.
        return new SpawnSystem.SpawnData
        {
            m_name = kind.Prefab,
            m_enabled = false,
            m_prefab = made,
            m_biome = kind.Biome,
            m_biomeArea = Heightmap.BiomeArea.Median,
            m_maxSpawned = 1,
            m_spawnInterval = SpawnInterval,
            m_spawnChance = SpawnChance,
            m_spawnDistance = SpawnSpacing,
            m_spawnRadiusMin = 60f,
            m_spawnRadiusMax = 100f,
            m_requiredGlobalKey = kind.Gate,
            m_groupSizeMin = 1,
            m_groupSizeMax = 1,
            m_spawnAtDay = true,
            m_spawnAtNight = true,
            m_minAltitude = kind.LowestGround,
            m_maxAltitude = 1000f,
            m_maxTilt = 35f,
            m_inForest = true,
            m_outsideForest = true,
            m_inLava = false,
            m_outsideLava = true,
            m_canSpawnCloseToPlayer = false,
            m_insidePlayerBase = false,
            m_huntPlayer = false,
            m_groundOffset = GroundOffset,
            m_minLevel = 1,
            m_maxLevel = 1
        };
    }

    // The built kinds' spawns, bar the held ones, in a list of their own on an
    // inactive object that survives scene loads.
    private static void MakeSpawnList()
    {
        // Cleared first so the list never holds a kind twice.
        Spawns.Clear();
        foreach (WildDragonKind kind in Kinds)
        {
            if (kind.Spawn != null && !Held.Contains(kind.Key))
            {
                Spawns.Add(kind.Spawn);
            }
        }

        // The holder stays inactive and survives scene loads so the SpawnSystemList lives across
        // worlds without running as a live object.
        GameObject holder = new GameObject("MP_WildDragonSpawns");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        _list = holder.AddComponent<SpawnSystemList>();
        // The shared Spawns list is handed over by reference, so later changes to it show up in
        // every spawn system that joined.
        _list.m_spawners = Spawns;
    }

    // Keeps the dragons' look and their spawns in step with the options.
    internal static void Follow()
    {
        // The pack and sculpt steps run before the spawn flags so prefabs are in their current
        // look before anything spawns.
        WildDragonPack.Before();
        WildDragonSculpt.Follow();
        WildDragonPack.Follow();

        bool on = On;
        foreach (WildDragonKind kind in Kinds)
        {
            if (kind.Spawn != null)
            {
                // Setting every spawn to the same flag keeps all kinds on or off together with the
                // shared setting.
                kind.Spawn.m_enabled = on;
            }
        }
    }

    // Every spawn system runs the dragons' list as well.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    private static void Join(SpawnSystem __instance)
    {
        // The Contains check stops the list being added twice if Awake runs again on the same
        // system.
        if (_list == null || __instance == null || __instance.m_spawnLists == null
            || __instance.m_spawnLists.Contains(_list))
        {
            return;
        }

        __instance.m_spawnLists.Add(_list);
    }

    // A wild dragon or its baby, by the prefab hash ZDOs store.
    private static bool IsDragon(int hash)
    {
        // Built lazily on first use; Kinds never changes, so the set never needs rebuilding.
        if (_hashes == null)
        {
            _hashes = new HashSet<int>();
            foreach (WildDragonKind kind in Kinds)
            {
                // ZDOs store prefab names as stable hashes, so the names are hashed the same way
                // to match.
                _hashes.Add(kind.Prefab.GetStableHashCode());
                _hashes.Add(WildDragonBabies.PrefabOf(kind).GetStableHashCode());
            }
        }
        return _hashes.Contains(hash);
    }

    // Before a dragon object is created, so it comes up in the current look.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    private static void DressFirst(ZDO zdo)
    {
        // Follow runs before the object is made so it is created from a prefab already dressed or
        // undressed.
        if (_list != null && zdo != null && IsDragon(zdo.GetPrefab()))
        {
            Follow();
        }
    }

    // Before every spawn pass.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    private static void Gate()
    {
        if (_list != null)
        {
            Follow();
        }
    }

    // No wild dragon spawns while Wild dragons is off.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    private static bool OnlyWhenOn(SpawnSystem.SpawnData critter)
    {
        // A null spawn or a null prefab passes through to the game untouched.
        if (critter == null || critter.m_prefab == null || On)
        {
            return true;
        }

        // With the setting off, only wild dragon spawns are refused; every other spawn goes ahead.
        return KindOf(critter.m_prefab.name) == null;
    }
}
