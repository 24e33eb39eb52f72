/*
 * Adds generated finds to the world through Jotunn: per-biome caches whose stones point on to the
 * next cache, abandoned camps, saga stones, one shrine, and a coin-hoard vegetation. Init hooks
 * two Jotunn events, and when they fire, RegisterLocations and RegisterVegetation each run once.
 * They build location containers from the game's prefabs with Instantiate, Chest, Stone and
 * CopyStone, then hand them to ZoneManager. Any prefab or location name the game lacks is gathered
 * in Missing and reported once, after the locations are built. Harmony prefixes on
 * ZoneSystem.PlaceLocations and PlaceVegetation hold the finds back while their toggles are off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The class-level attribute marks it for Harmony, and each prefix below names its own target
/// method.
/// </summary>
[HarmonyPatch]
internal static class WorldFinds
{
    // What each biome's caches keep, and the cache the map found there points to next.
    private sealed class Cache
    {
        public Heightmap.Biome Biome;
        public int Quantity;
        /// <summary>
        /// The location name this cache's stone points its map at. It is matched against the other
        /// caches' Name values, and the Mistlands one points on to "MP_RedShrine".
        /// </summary>
        public string Next;
        /// <summary>
        /// Localization key for the text on this cache's stone.
        /// </summary>
        public string Map;
        /// <summary>
        /// Built from the enum, as in "MP_Cache_Meadows". The Meadows entry's Next,
        /// "MP_Cache_BlackForest", is exactly the Black Forest entry's Name, and that is how one
        /// cache leads to the next.
        /// </summary>
        public string Name => "MP_Cache_" + Biome;
        public Loot[] Loot;
    }

    /// <summary>
    /// One item by prefab name, with the stack range handed to the chest's drop table.
    /// </summary>
    private sealed class Loot
    {
        public readonly string Item;
        public readonly int Min;
        public readonly int Max;

        public Loot(string item, int min, int max)
        {
            Item = item;
            Min = min;
            Max = max;
        }
    }

    /// <summary>
    /// Set only after the hoard vegetation is added. While it is null, the PlaceVegetation prefix
    /// has nothing to switch.
    /// </summary>
    private static ZoneSystem.ZoneVegetation _hoards;
    internal const string HoardPrefab = "MP_CoinHoard";

    private const string HoardBaseName = "Pickable_DolmenTreasure";
    private const string HoardBasePath = "Assets/GameElements/Items/pickables/Pickable_DolmenTreasure.prefab";
    private const string CoinName = "Coins";
    private const string CoinPath = "Assets/GameElements/Items/valuables/Coins.prefab";

    /// <summary>
    /// Set on the first call of RegisterLocations and RegisterVegetation, so a second raise of
    /// either event builds nothing twice.
    /// </summary>
    private static bool _locations;
    private static bool _vegetation;
    /// <summary>
    /// Ordinal sorted set, so each missing name is listed once and in a fixed order, however many
    /// finds asked for it.
    /// </summary>
    private static readonly SortedSet<string> Missing = new SortedSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Registered and logged in this order. Quantity is how many of each the location config asks
    /// the world to hold.
    /// </summary>
    private static readonly Cache[] Caches =
    {
        new Cache
        {
            Biome = Heightmap.Biome.Meadows,
            Quantity = 40,
            Next = "MP_Cache_BlackForest",
            Map = "rest_find_map_meadows",
            Loot = new[]
            {
                new Loot(CoinName, 10, 25), new Loot("Flint", 5, 10), new Loot("Resin", 5, 10),
                new Loot("Feathers", 3, 6), new Loot("Honey", 2, 4), new Loot("MeadHealthMinor", 1, 1)
            }
        },
        new Cache
        {
            Biome = Heightmap.Biome.BlackForest,
            Quantity = 40,
            Next = "MP_Cache_Swamp",
            Map = "rest_find_map_blackforest",
            Loot = new[]
            {
                new Loot(CoinName, 20, 40), new Loot("Bronze", 2, 4), new Loot("Amber", 1, 2),
                new Loot("TrollHide", 1, 3), new Loot("MeadHealthMinor", 1, 2), new Loot("MeadStaminaMinor", 1, 2)
            }
        },
        new Cache
        {
            Biome = Heightmap.Biome.Swamp,
            Quantity = 35,
            Next = "MP_Cache_Mountain",
            Map = "rest_find_map_swamp",
            Loot = new[]
            {
                new Loot(CoinName, 30, 60), new Loot("Iron", 2, 4), new Loot("Amber", 1, 3),
                new Loot("AmberPearl", 1, 2), new Loot("Guck", 2, 4), new Loot("MeadPoisonResist", 1, 2)
            }
        },
        new Cache
        {
            Biome = Heightmap.Biome.Mountain,
            Quantity = 35,
            Next = "MP_Cache_Plains",
            Map = "rest_find_map_mountain",
            Loot = new[]
            {
                new Loot(CoinName, 40, 80), new Loot("Silver", 2, 4), new Loot("Ruby", 1, 2),
                new Loot("WolfPelt", 2, 4), new Loot("Obsidian", 3, 6), new Loot("MeadFrostResist", 1, 2)
            }
        },
        new Cache
        {
            Biome = Heightmap.Biome.Plains,
            Quantity = 35,
            Next = "MP_Cache_Mistlands",
            Map = "rest_find_map_plains",
            Loot = new[]
            {
                new Loot(CoinName, 60, 120), new Loot("BlackMetal", 2, 4), new Loot("Ruby", 1, 3),
                new Loot("SilverNecklace", 1, 1), new Loot("LoxPelt", 1, 2), new Loot("MeadHealthMedium", 1, 2)
            }
        },
        new Cache
        {
            Biome = Heightmap.Biome.Mistlands,
            Quantity = 30,
            Next = "MP_RedShrine",
            Map = "rest_find_map_mistlands",
            Loot = new[]
            {
                new Loot(CoinName, 80, 150), new Loot("Eitr", 2, 4), new Loot("Sap", 3, 6),
                new Loot("Softtissue", 3, 6), new Loot("Carapace", 2, 4)
            }
        }
    };

    // They turn up as somebody's camp: a pit, a strip of flag, a chest and a note.
    private static readonly Heightmap.Biome[] CampBiomes =
    {
        Heightmap.Biome.Meadows,
        Heightmap.Biome.BlackForest,
        Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains
    };

    /// <summary>
    /// One table shared by the camps of all four biomes.
    /// </summary>
    private static readonly Loot[] CampLoot =
    {
        new Loot(CoinName, 5, 20), new Loot("ArrowWood", 10, 20), new Loot("ArrowFlint", 5, 15),
        new Loot("CookedMeat", 2, 4), new Loot("QueensJam", 1, 3), new Loot("LeatherScraps", 3, 6),
        new Loot("MeadStaminaMinor", 1, 1)
    };

    /// <summary>
    /// Every camp stone carries all six notes as random texts.
    /// </summary>
    private static readonly string[] CampNotes =
    {
        "rest_find_note_0", "rest_find_note_1", "rest_find_note_2",
        "rest_find_note_3", "rest_find_note_4", "rest_find_note_5"
    };

    /// <summary>
    /// Returning false skips the original PlaceLocations for this zone. That happens only while
    /// finds are off and the zone holds an unplaced cache or camp. A zone with no instance, one
    /// already placed, or no location passes straight through.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
    private static bool NoFindsWhenOff(ZoneSystem __instance, Vector2s zoneID)
    {
        if (On) return true;
        if (!__instance.m_locationInstances.TryGetValue(zoneID, out var instance) || instance.m_placed ||
            instance.m_location == null) return true;
        // A null prefab name is treated as empty, so it matches neither prefix and the zone is
        // placed.
        var name = instance.m_location.m_prefabName ?? "";
        return !name.StartsWith("MP_Cache_", StringComparison.Ordinal) &&
               !name.StartsWith("MP_Camp_", StringComparison.Ordinal);
    }

    // The saga stones and the Red One's Rest are set down only while "Saga stones enabled" is on.
    [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
    private static bool NoSagaStonesWhenOff(ZoneSystem __instance, Vector2s zoneID)
    {
        // Here a missing config entry counts as off, while On counts it as on.
        if (Plugin.SagaStonesEnabled != null && Plugin.SagaStonesEnabled.Value) return true;
        if (!__instance.m_locationInstances.TryGetValue(zoneID, out var instance) || instance.m_placed ||
            instance.m_location == null) return true;
        var name = instance.m_location.m_prefabName ?? "";
        // Harmony runs both prefixes on PlaceLocations, and a false from either one is enough to
        // skip the original.
        return !name.StartsWith("MP_SagaStone_", StringComparison.Ordinal) && name != Saga.ShrinePrefab;
    }

    /// <summary>
    /// Only hooks the handlers. The building happens whenever Jotunn raises each event.
    /// </summary>
    internal static void Init()
    {
        ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
        ZoneManager.OnVanillaVegetationAvailable += RegisterVegetation;
    }

    /// <summary>
    /// A missing config entry counts as on.
    /// </summary>
    private static bool On => Plugin.WorldFindsEnabled == null || Plugin.WorldFindsEnabled.Value;

    // With the toggle off, the hoard vegetation is switched off and cache and camp locations
    // are not placed. What has been built, stays.
    [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceVegetation))]
    private static void NoHoardsWhenOff()
    {
        // Runs before every PlaceVegetation call, so a change to the toggle reaches the next zone
        // that is placed.
        if (_hoards != null) _hoards.m_enable = On;
    }

    private static void RegisterLocations()
    {
        if (_locations) return; // Reloading does not build the map a second time.
        _locations = true;

        // Counts only the finds that ZoneManager accepted, not the ones attempted.
        var caches = 0;
        foreach (var cache in Caches)
        {
            if (RegisterCache(cache)) caches++;
        }

        var camps = 0;
        foreach (var biome in CampBiomes)
        {
            if (RegisterCamp(biome)) camps++;
        }

        Plugin.Log.LogInfo($"Registered {caches} forgotten cache location(s) and {camps} abandoned camp location(s).");

        // The stones come after the caches and camps. The shrine is registered inside the log
        // message below, so it is built right after them.
        var stones = 0;
        foreach (var stone in Saga.Stones)
        {
            if (RegisterSagaStone(stone)) stones++;
        }

        Plugin.Log.LogInfo($"Registered {stones} saga stone location(s) and " +
                           (RegisterShrine() ? "the Red One's Rest." : "no Red One's Rest."));
        // Names noted by RegisterVegetation are not in this list, because it never adds to
        // Missing.
        if (Missing.Count > 0)
            Plugin.Log.LogWarning("Left out of the world finds because the game has nothing by that name: " +
                                  string.Join(", ", Missing));
    }

    private static bool RegisterCache(Cache cache)
    {
        // A null container gives up quietly. Only a missing chest is logged.
        var made = ZoneManager.Instance.CreateLocationContainer(cache.Name);
        if (made == null) return false;

        var pieces = 0;
        // The floor and pillars are counted only for the log. A cache whose floor or pillars are
        // missing still stands with fewer pieces.
        if (Place(made, "stone_floor_2x2", Vector3.zero, Quaternion.identity)) pieces++;
        // Two pillars only. The cache is what is in it, not a ruined hall.
        if (Place(made, "stone_pillar", new Vector3(-1.4f, 0f, 1.2f), Quaternion.identity)) pieces++;
        if (Place(made, "stone_pillar", new Vector3(1.4f, 0f, 1.2f), Quaternion.identity)) pieces++;

        // Asks for two to four different items from the cache's table, capped by how many of them
        // the game actually has.
        var hasChest = Chest(made, new Vector3(0f, 0f, 0.4f), "rest_find_cache", cache.Loot, 2, 4);
        // The stone's location name is the next cache, which makes it a map pointer with the pin
        // label "rest_find_cache". The stone itself is optional.
        var hasStone = Stone(made, new Vector3(0f, 0f, -1.4f), "rest_find_map_name",
            "rest_find_map_topic", new[] { cache.Map }, cache.Next, "rest_find_cache");

        if (!hasChest)
        {
            Plugin.Log.LogWarning($"The {cache.Biome} cache has no chest, so it is left out.");
            // The half-built container is destroyed, so nothing of it is left behind.
            UnityEngine.Object.Destroy(made);
            return false;
        }

        // Sets the cache's biome and count, its distance range, how close caches may sit, clearing
        // and rotation on placement, and the allowed terrain slope and altitude.
        var config = new LocationConfig
        {
            Biome = cache.Biome,
            Quantity = cache.Quantity,
            MinDistance = 100f,
            MaxDistance = 10500f,
            // How close any two caches can sit.
            MinDistanceFromSimilar = 400f,
            Group = "MP_Cache",
            ExteriorRadius = 5f,
            ClearArea = true,
            RandomRotation = true,
            SlopeRotation = false,
            MinTerrainDelta = 0f,
            MaxTerrainDelta = 2f,
            MinAltitude = 1f,
            IconAlways = false,
            IconPlaced = false
        };

        var location = new CustomLocation(made, false, config);
        // The location's random damage is turned off so the built pieces come through as they were
        // set.
        if (location.Location != null) location.Location.m_applyRandomDamage = false;

        var added = ZoneManager.Instance.AddCustomLocation(location);
        // With the floor, both pillars, the chest and the stone all made, the count is 3 + 1 + 1 =
        // 5.
        if (added) Plugin.Log.LogInfo($"Built the {cache.Biome} cache from {pieces + 1 + (hasStone ? 1 : 0)} pieces.");
        return added;
    }

    private static bool RegisterCamp(Heightmap.Biome biome)
    {
        var name = "MP_Camp_" + biome;
        var made = ZoneManager.Instance.CreateLocationContainer(name);
        if (made == null) return false;

        var pieces = 0;

        // Uses Instantiate rather than Place because the pit's Fireplace component has to be
        // reached.
        var pit = Instantiate(made, "fire_pit", new Vector3(0f, 0f, 1.8f), Quaternion.identity);
        if (pit != null)
        {
            pieces++;
            var fireplace = pit.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                // Whoever was here is gone. Cold, not inextinguishable.
                fireplace.m_startFuel = 0f;
                fireplace.m_infiniteFuel = false;
            }
        }

        if (Place(made, "piece_banner03", new Vector3(-1.8f, 0f, 0.6f), Quaternion.identity)) pieces++;

        var hasChest = Chest(made, new Vector3(1.2f, 0f, -0.6f), "rest_find_camp_chest", CampLoot, 2, 4);
        // Gets no location name and no pin name, so the note shows no map and its pin label falls
        // back to "Pin".
        var hasNote = Stone(made, new Vector3(-0.6f, 0f, -1.4f), "rest_find_note_name",
            "rest_find_note_topic", CampNotes, null, null);

        if (!hasChest)
        {
            Plugin.Log.LogWarning($"The {biome} camp has no chest, so it is left out.");
            UnityEngine.Object.Destroy(made);
            return false;
        }

        // Twenty-five camps in each camp biome, at least 350 apart within the group.
        var location = new CustomLocation(made, false, new LocationConfig
        {
            Biome = biome,
            Quantity = 25,
            MinDistance = 100f,
            MaxDistance = 10500f,
            Group = "MP_Camp",
            MinDistanceFromSimilar = 350f,
            ExteriorRadius = 5f,
            ClearArea = true,
            RandomRotation = true,
            SlopeRotation = false,
            MinTerrainDelta = 0f,
            MaxTerrainDelta = 2f,
            MinAltitude = 1f,
            IconAlways = false,
            IconPlaced = false
        });
        if (location.Location != null) location.Location.m_applyRandomDamage = false;

        var added = ZoneManager.Instance.AddCustomLocation(location);
        // Pit, banner, chest and note give 2 + 1 + 1 = 5.
        if (added) Plugin.Log.LogInfo($"Built the {biome} camp from {pieces + 1 + (hasNote ? 1 : 0)} pieces.");
        return added;
    }

    // A saga stone: the game's own stone of its kind, telling the saga's texts under their labels.
    private static bool RegisterSagaStone(Saga.Stone kind)
    {
        // kind.Prefab serves both as the container's name and as part of every label below.
        var made = ZoneManager.Instance.CreateLocationContainer(kind.Prefab);
        if (made == null) return false;

        // Copied from the kind's own base location rather than the meadows stone the caches use.
        var rune = CopyStone(made, kind.BaseLocation, Vector3.zero);
        if (rune == null)
        {
            Plugin.Log.LogWarning($"The {kind.Biome} saga stone has no stone of {kind.BaseLocation}, so it is left out.");
            UnityEngine.Object.Destroy(made);
            return false;
        }

        // Topics and Texts are read in parallel. Texts needs at least one entry, and Topics needs
        // at least as many entries as Texts.
        rune.m_topic = Loc.Token(kind.Topics[0]);
        rune.m_label = "";
        rune.m_text = Loc.Token(kind.Texts[0]);
        rune.m_locationName = "";
        rune.m_randomTexts = new List<RuneStone.RandomRuneText>();
        for (var i = 0; i < kind.Texts.Length; i++)
        {
            // Each text gets its own label, "MP_Saga_" + Prefab + "_" + index, so entry 0 ends in
            // "_0".
            rune.m_randomTexts.Add(new RuneStone.RandomRuneText
            {
                m_topic = Loc.Token(kind.Topics[i]),
                m_label = "MP_Saga_" + kind.Prefab + "_" + i,
                m_text = Loc.Token(kind.Texts[i])
            });
        }

        return AddPlace(made, kind.Biome, kind.Quantity);
    }

    // The Red One's Rest: two fires, one stone, one chest, and in it the colour he wore.
    private static bool RegisterShrine()
    {
        var made = ZoneManager.Instance.CreateLocationContainer(Saga.ShrinePrefab);
        if (made == null) return false;

        // The fire pits are not checked. A missing one is only noted in Missing.
        Place(made, "fire_pit", new Vector3(-1.8f, 0f, 0.6f), Quaternion.identity);
        Place(made, "fire_pit", new Vector3(1.8f, 0f, 0.6f), Quaternion.identity);
        var rune = CopyStone(made, "Runestone_Meadows", new Vector3(0f, 0f, 1.4f));
        // One item with min and max of 1 means the chest holds exactly the cloak, or nothing if
        // the game has no prefab by that name.
        var hasChest = Chest(made, new Vector3(0f, 0f, -0.6f), "rest_find_shrine_chest",
            new[] { new Loot(Saga.CloakPrefab, 1, 1) }, 1, 1);
        if (rune == null || !hasChest)
        {
            Plugin.Log.LogWarning("The Red One's Rest has no " + (rune == null ? "stone" : "chest") + ", so it is left out.");
            UnityEngine.Object.Destroy(made);
            return false;
        }

        rune.m_name = Saga.ShrineName;
        rune.m_topic = Saga.ShrineTopic;
        rune.m_label = RedOneShrine.ShrineLabel;
        rune.m_text = Saga.ShrineText;
        rune.m_locationName = "";
        // Any random texts the copied stone carried are replaced by an empty list.
        rune.m_randomTexts = new List<RuneStone.RandomRuneText>();

        // Past the Mistlands, where the last cache's map points on to it.
        return AddPlace(made, Heightmap.Biome.AshLands, 1);
    }

    // A saga place in its biome, set down as a cache is.
    private static bool AddPlace(GameObject made, Heightmap.Biome biome, int quantity)
    {
        // Uses the same placement rules as a cache, but with no group and no minimum distance from
        // similar places.
        var location = new CustomLocation(made, false, new LocationConfig
        {
            Biome = biome,
            Quantity = quantity,
            MinDistance = 100f,
            MaxDistance = 10500f,
            ExteriorRadius = 5f,
            ClearArea = true,
            RandomRotation = true,
            SlopeRotation = false,
            MinTerrainDelta = 0f,
            MaxTerrainDelta = 2f,
            MinAltitude = 1f,
            IconAlways = false,
            IconPlaced = false
        });
        if (location.Location != null) location.Location.m_applyRandomDamage = false;
        return ZoneManager.Instance.AddCustomLocation(location);
    }

    // The distinct component types a made object carries, for the log.
    private static string Parts(GameObject made)
    {
        // Only feeds the log line in RegisterVegetation.
        if (made == null) return "nothing";
        var names = new System.Collections.Generic.List<string>();
        // Passing true takes in inactive children too.
        foreach (var part in made.GetComponentsInChildren<Component>(true))
        {
            // Type names are compared by short name and kept in the order they were first met, as
            // in "Transform, ZNetView, PickableItem".
            if (part != null && !names.Contains(part.GetType().Name)) names.Add(part.GetType().Name);
        }

        return string.Join(", ", names.ToArray());
    }

    // The game's own prefab for a name: from PrefabManager, then ObjectDB, then the game's bundles.
    private static GameObject GamePrefab(string name, string path)
    {
        // PrefabManager comes first, then ObjectDB, which is only asked once it exists.
        var prefab = PrefabManager.Instance.GetPrefab(name);
        if (prefab != null) return prefab;
        if (ObjectDB.instance != null)
        {
            prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab != null) return prefab;
        }

        // By the name, then the prefab's path.
        foreach (var key in new[] { name, path })
        {
            // The bare name is tried first, then the full path. The first one that loads wins.
            var loaded = FromBundle(key);
            if (loaded != null) return loaded;
        }

        return null;
    }

    // The game's own bundles, through Jotunn's asset manager.
    private static GameObject FromBundle(string key)
    {
        try
        {
            // Every failure here is logged at info level and returns null, so GamePrefab moves on
            // to the next key.
            if (AssetManager.Instance == null)
            {
                Plugin.Log.LogInfo("Coin hoards: Jotunn has no asset manager to ask.");
                return null;
            }

            if (!AssetManager.Instance.IsReady())
            {
                Plugin.Log.LogInfo("Coin hoards: the game's bundle list is not ready yet.");
                return null;
            }

            var reference = AssetManager.Instance.GetSoftReference<GameObject>(key);
            if (!reference.IsValid)
            {
                Plugin.Log.LogInfo($"Coin hoards: the game's bundle list has nothing under {key}.");
                return null;
            }

            // The load is blocked on until it finishes, so the asset can be used straight away.
            reference.Load();
            reference.WaitForLoadToComplete();
            var loaded = reference.Asset;
            if (loaded == null)
            {
                Plugin.Log.LogInfo($"Coin hoards: {key} is in the bundle list but came back empty.");
                return null;
            }

            // Kept referenced so the asset stays loaded.
            reference.HoldReference();
            Plugin.Log.LogInfo($"Coin hoards: loaded {key} from the game's own bundles.");
            return loaded;
        }
        catch (Exception e)
        {
            Plugin.Log.LogInfo($"Coin hoards: {key} would not load. {e.Message}");
            return null;
        }
    }

    private static void RegisterVegetation()
    {
        // Runs once for the same reason as RegisterLocations.
        if (_vegetation) return;
        _vegetation = true;

        // The coins, looked up ahead of the copy, so a copy is never made just to find out
        // there was nothing to put in it.
        var coin = GamePrefab(CoinName, CoinPath);
        if (coin == null)
        {
            Plugin.Log.LogInfo("No coin hoards this time: the game would not hand over Coins to fill them with.");
            return;
        }

        var vanillaHoard = GamePrefab(HoardBaseName, HoardBasePath);
        if (vanillaHoard == null)
        {
            Plugin.Log.LogInfo(
                "No coin hoards this time: the game has no Pickable_DolmenTreasure to build them from.");
            return;
        }

        // The pickable needs the coin's ItemDrop, not just its GameObject.
        var coinDrop = coin.GetComponent<ItemDrop>();
        if (coinDrop == null)
        {
            Plugin.Log.LogInfo("No coin hoards this time: Coins is not an item the game can drop.");
            return;
        }

        // The clone is named MP_CoinHoard. It is registered to ZNetScene here only if a scene
        // already exists.
        var treasure = PrefabManager.Instance.CreateClonedPrefab(HoardPrefab, vanillaHoard);
        if (treasure != null && ZNetScene.instance != null) PrefabManager.Instance.RegisterToZNetScene(treasure);

        // The PickableItem is searched for in the children too, including inactive ones.
        var pickable = treasure != null ? treasure.GetComponentInChildren<PickableItem>(true) : null;
        if (pickable == null)
        {
            Plugin.Log.LogInfo(
                $"No coin hoards this time: the copy of Pickable_DolmenTreasure came out with nothing to pick. It carries {Parts(treasure)}.");
            return;
        }

        pickable.m_itemPrefab = coinDrop;
        // Each hoard gives a single pick of 12 coins.
        pickable.m_stack = 12;
        // The dolmen's own random loot is not kept.
        pickable.m_randomItemPrefabs = new PickableItem.RandomItem[0];

        // The game reads a Max below one as a chance rather than a count, so a qualifying zone
        // gets a hoard now and then.
        var config = new VegetationConfig
        {
            Biome = ZoneManager.AnyBiomeOf(Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp),
            Min = 0f,
            Max = 0.35f,
            // Rare. A hoard that spawns in twos is two hoards and a shrug.
            GroupSizeMin = 1,
            GroupSizeMax = 1,
            BlockCheck = true,
            MinAltitude = 1f,
            MaxTilt = 25f
        };

        var hoard = new CustomVegetation(treasure, false, config);
        if (ZoneManager.Instance.AddCustomVegetation(hoard))
        {
            // The entry is kept so NoHoardsWhenOff can switch it.
            _hoards = hoard.Vegetation;
            Plugin.Log.LogInfo("Old coin hoards will turn up in the Black Forest and the Swamp.");
        }
    }

    private static GameObject Instantiate(GameObject parent, string prefabName, Vector3 localPosition,
        Quaternion localRotation)
    {
        // Looks only in PrefabManager, without GamePrefab's fallbacks. A miss is recorded in
        // Missing.
        var prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Missing.Add(prefabName);
            return null;
        }

        // The piece is parented to the container, so the position and rotation below are relative
        // to it.
        var piece = UnityEngine.Object.Instantiate(prefab, parent.transform);
        piece.name = prefabName; // No "(Clone)", which a save or a search sees.
        piece.transform.localPosition = localPosition;
        piece.transform.localRotation = localRotation;
        return piece;
    }

    private static bool Place(GameObject parent, string prefabName, Vector3 localPosition,
        Quaternion localRotation)
    {
        var piece = Instantiate(parent, prefabName, localPosition, localRotation);
        return piece != null;
    }

    private static bool Chest(GameObject parent, Vector3 localPosition, string name, Loot[] loot,
        int min, int max)
    {
        // The chest is turned 180 degrees about the vertical axis.
        var made = Instantiate(parent, "piece_chest_wood", localPosition,
            Quaternion.Euler(0f, 180f, 0f));
        var chest = made != null ? made.GetComponent<Container>() : null;
        // Without a Container the caller drops the whole find.
        if (chest == null) return false;

        chest.m_name = Loc.Token(name);

        // Every entry has weight 1, so each item is equally likely, and stacks are not scaled.
        var drops = new List<DropTable.DropData>();
        foreach (var item in loot)
        {
            var prefab = PrefabManager.Instance.GetPrefab(item.Item);
            // A prefab without an ItemDrop is noted as missing, just like an absent one.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                Missing.Add(item.Item);
                continue;
            }

            drops.Add(new DropTable.DropData
            {
                m_item = prefab,
                m_stackMin = item.Min,
                m_stackMax = item.Max,
                m_weight = 1f,
                m_dontScale = true
            });
        }

        // With six items and a range of 2 to 4, the chest holds two to four different items. If
        // only one item is found, both bounds become 1, and if none are found, both become 0.
        chest.m_defaultItems = new DropTable
        {
            m_dropMin = Mathf.Min(min, drops.Count),
            m_dropMax = Mathf.Min(max, drops.Count),
            m_dropChance = 1f,
            m_oneOfEach = true,
            m_drops = drops
        };
        // Returns true even when the drop list is empty, so such a find is still placed.
        return true;
    }

    // The game's own Runestone_Meadows, set to say what we want it to say.
    private static bool Stone(GameObject parent, Vector3 localPosition, string name, string topic,
        string[] texts, string locationName, string pinName)
    {
        var rune = CopyStone(parent, "Runestone_Meadows", localPosition);
        if (rune == null) return false;

        rune.m_name = Loc.Token(name);
        rune.m_topic = Loc.Token(topic);
        rune.m_label = "";
        // texts[0] is read without a check, so texts needs at least one entry.
        rune.m_text = Loc.Token(texts[0]);
        rune.m_locationName = locationName ?? "";
        rune.m_pinName = pinName != null ? Loc.Token(pinName) : "Pin";
        // Every stone made here uses the Icon3 pin type.
        rune.m_pinType = Minimap.PinType.Icon3;
        // The map shows only when a location name was given.
        rune.m_showMap = !string.IsNullOrEmpty(locationName);

        rune.m_randomTexts = new List<RuneStone.RandomRuneText>();
        // With a single text the list stays empty and only m_text is set. With six notes there are
        // six entries, all under one topic.
        if (texts.Length > 1)
        {
            foreach (var text in texts)
            {
                rune.m_randomTexts.Add(new RuneStone.RandomRuneText
                {
                    m_topic = Loc.Token(topic),
                    m_label = "",
                    m_text = Loc.Token(text)
                });
            }
        }

        return true;
    }

    // A copy of the RuneStone of the game's location by that name, set down in the parent.
    private static RuneStone CopyStone(GameObject parent, string baseLocation, Vector3 localPosition)
    {
        // A location the game does not have is recorded in Missing.
        var location = ZoneManager.Instance.GetZoneLocation(baseLocation);
        if (location == null)
        {
            Missing.Add(baseLocation);
            return null;
        }

        try
        {
            // Loads the location's soft reference and then reads its asset. If the asset or its
            // RuneStone is absent, the method returns null without noting anything.
            location.m_prefab.Load();
            var runestonePrefab = location.m_prefab.Asset;
            var original = runestonePrefab != null
                ? runestonePrefab.GetComponentInChildren<RuneStone>(true)
                : null;
            if (original == null) return null;

            // Only the RuneStone's own object is copied, not the rest of the location.
            var stone = UnityEngine.Object.Instantiate(original.gameObject, parent.transform);
            // The copy keeps the source's name, without the "(Clone)" suffix.
            stone.name = original.gameObject.name;
            stone.transform.localPosition = localPosition;
            stone.transform.localRotation = Quaternion.identity;
            return stone.GetComponent<RuneStone>();
        }
        catch (Exception e)
        {
            // The failure is logged as a warning and the caller gets null, which it handles like a
            // missing stone.
            Plugin.Log.LogWarning($"Could not make the stone for {parent.name}: " + e.Message);
            return null;
        }
    }
}
