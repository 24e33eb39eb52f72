// The game's plain stand-in: GameStandIn, the start-up driver (menu, world, vanilla placeholders, console lines, printed lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Valheim.UI;

public static class GameStandIn
{
    public const string DataFileName = "VanillaPrefabs.txt";

    public static readonly List<string> Printed = new List<string>();

    public static List<GameObject> VanillaPrefabs;

    public static List<StatusEffect> VanillaStatusEffects;

    public static List<ZoneSystem.ZoneLocation> VanillaLocations;

    public static bool MainMenuStarted;

    public static bool WorldStarted;

    public static GameObject MainMenuRoot;

    public static GameObject NetSceneRoot;

    public static GameObject GameMainRoot;

    public static GameObject GuiRoot;

    public static GameObject PlayerPrefab;

    public static event Action<string> LinePrinted;

    public static void Print(string line)
    {
        Printed.Add(line);
        LinePrinted?.Invoke(line);
    }

    // The main menu scene ("start"): the word store, then the menu itself.
    public static void StartMainMenu()
    {
        if (MainMenuStarted)
        {
            return;
        }
        MainMenuStarted = true;
        RaiseScene("start");
        Localization.Initialize();
        ZInput.Initialize();
        BuildVanillaPrefabs();
        if (EventSystem.current == null)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
        }
        AddSingleton<AudioMan>(null, "_AudioMan", null);
        AddSingleton<MusicMan>(null, "_MusicMan", null);
        AddSingleton<DLCMan>(null, "_DLCMan", null);
        MainMenuRoot = AddSingleton<FejdStartup>(null, "FejdStartup", menu => menu.m_objectDBPrefab = ObjectDBPrefab());
        EngineStandIn.RunFrame();
    }

    // The main scene ("main"): the network and world singletons, the object database, the GUI, then the local player.
    public static void StartWorld(string playerName = "Host")
    {
        StartMainMenu();
        if (WorldStarted)
        {
            return;
        }
        WorldStarted = true;
        if (string.IsNullOrEmpty(playerName))
        {
            playerName = "Host";
        }
        Splatform.PlatformManager.DistributionPlatform.LocalUser.DisplayName = playerName;
        if (FejdStartup.instance != null)
        {
            FejdStartup.instance.m_startingWorld = true;
        }
        // Loading the main scene unloads the menu scene: its objects go before the world's wake.
        if (MainMenuRoot != null)
        {
            UnityEngine.Object.DestroyImmediate(MainMenuRoot);
            MainMenuRoot = null;
        }
        RaiseScene("main");

        NetSceneRoot = new GameObject("_NetScene");
        ZNet.m_isServer = true;
        AddSingleton<ZNet>(NetSceneRoot, "ZNet", null);
        AddSingleton<ZNetScene>(NetSceneRoot, "ZNetScene", scene =>
        {
            foreach (GameObject prefab in VanillaPrefabs)
            {
                if (prefab.GetComponent<PieceTable>() != null || prefab.GetComponent<Location>() != null)
                {
                    continue;
                }
                if (prefab.GetComponent<ZNetView>() != null)
                {
                    scene.m_prefabs.Add(prefab);
                }
                else
                {
                    scene.m_nonNetViewPrefabs.Add(prefab);
                }
            }
        });

        GameMainRoot = new GameObject("_GameMain");
        AddSingleton<ObjectDB>(GameMainRoot, "ObjectDB", FillObjectDB);
        AddSingleton<ZoneSystem>(GameMainRoot, "ZoneSystem", zones => zones.m_locations.AddRange(VanillaLocations));
        AddSingleton<RandEventSystem>(GameMainRoot, "RandEventSystem", null);
        AddSingleton<EnvMan>(GameMainRoot, "EnvMan", null);
        AddSingleton<Achievements>(GameMainRoot, "Achievements", null);
        AddSingleton<Tutorial>(GameMainRoot, "Tutorial", null);
        AddSingleton<Game>(GameMainRoot, "Game", game =>
        {
            game.m_playerPrefab = PlayerPrefab;
            game.m_playerProfile = new PlayerProfile(playerName, FileHelpers.FileSource.Local);
            game.m_playerProfile.SetName(playerName);
        });

        GuiRoot = new GameObject("GUI", typeof(RectTransform));
        GuiRoot.transform.SetParent(GameMainRoot.transform, false);
        GuiRoot.AddComponent<Canvas>();
        AddSingleton<Chat>(GuiRoot, "Chat", null);
        AddSingleton<Console>(GuiRoot, "Console", null);
        AddSingleton<MessageHud>(GuiRoot, "MessageHud", null);
        AddSingleton<Hud>(GuiRoot, "Hud", hud =>
        {
            hud.m_rootObject = NewChild(hud.gameObject, "hudroot");
            hud.m_radialMenu = NewChild(hud.gameObject, "RadialMenu").AddComponent<RadialBase>();
            hud.m_config = ScriptableObject.CreateInstance<ValheimRadialConfig>();
        });
        AddSingleton<Minimap>(GuiRoot, "Minimap", null);
        AddSingleton<InventoryGui>(GuiRoot, "Inventory_screen", gui =>
        {
            gui.m_playerGrid = NewChild(gui.gameObject, "PlayerGrid").AddComponent<InventoryGrid>();
            gui.m_containerGrid = NewChild(gui.gameObject, "ContainerGrid").AddComponent<InventoryGrid>();
        });
        AddSingleton<StoreGui>(GuiRoot, "Store_Screen", null);
        AddSingleton<EnemyHud>(GuiRoot, "EnemyHud", null);
        AddSingleton<Menu>(GuiRoot, "Menu", null);
        AddSingleton<TextInput>(GuiRoot, "TextInput", null);
        AddSingleton<TextViewer>(GuiRoot, "TextViewer", null);
        AddSingleton<KeyHints>(GuiRoot, "KeyHints", null);
        AddSingleton<HotkeyBar>(GuiRoot, "HotkeyBar", null);
        AddSingleton<GameCamera>(GameMainRoot, "Main Camera", camera =>
        {
            camera.gameObject.tag = "MainCamera";
            camera.gameObject.AddComponent<Camera>();
            camera.gameObject.AddComponent<CameraEffects>();
        });

        SpawnLocalPlayer(playerName);
        EngineStandIn.RunFrames(3);
    }

    // Forgets everything the driver started (for tests, after EngineStandIn.Reset()): flags, prefabs, printed lines,
    // console commands, the word store, the local player.
    public static void Reset()
    {
        MainMenuStarted = false;
        WorldStarted = false;
        MainMenuRoot = null;
        NetSceneRoot = null;
        GameMainRoot = null;
        GuiRoot = null;
        PlayerPrefab = null;
        VanillaPrefabs = null;
        VanillaStatusEffects = null;
        VanillaLocations = null;
        Printed.Clear();
        Terminal.commands.Clear();
        Terminal.m_terminalInitialized = false;
        Terminal.m_cheat = false;
        Localization.m_instance = null;
        Localization.m_languageWords.Clear();
        Player.m_localPlayer = null;
    }

    // Runs a line as if typed into the console; the output lands in Printed.
    public static bool RunConsoleLine(string line)
    {
        if (Console.instance == null)
        {
            var consoleObject = new GameObject("Console");
            consoleObject.AddComponent<Console>();
        }
        string text = (line ?? "").Trim();
        if (text.Length == 0)
        {
            return false;
        }
        Console.instance.AddString("> " + text);
        bool found = Console.instance.TryRunCommand(text);
        EngineStandIn.RunFrame();
        return found;
    }

    public static void SpawnLocalPlayer(string playerName)
    {
        if (Player.m_localPlayer != null || PlayerPrefab == null)
        {
            return;
        }
        Player player = Game.instance != null ? Game.instance.SpawnPlayer(Vector3.zero, false) : null;
        if (player == null)
        {
            // No Game to spawn it: the player still takes an id and name from a profile of its own, as the game's does.
            player = UnityEngine.Object.Instantiate(PlayerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = player;
            var profile = new PlayerProfile(playerName, FileHelpers.FileSource.Local);
            profile.SetName(playerName);
            profile.LoadPlayerData(player);
        }
        player.gameObject.name = "Player";
        Player.m_localPlayer = player;
        player.m_name = playerName;
    }

    // ---- scenes

    private static void RaiseScene(string sceneName)
    {
        SceneManager.RaiseSceneLoaded(sceneName);
    }

    // ---- singletons

    // Makes an inactive object (under parent), adds the component and lets setUp fill its fields and add more, then
    // activates the object: Awake runs then, seeing the fields.
    private static GameObject AddSingleton<T>(GameObject parent, string name, Action<T> setUp) where T : Component
    {
        bool userInterface = GuiRoot != null && parent == GuiRoot;
        GameObject gameObject = userInterface ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        gameObject.SetActive(false);
        if (parent != null)
        {
            gameObject.transform.SetParent(parent.transform, false);
        }
        T component = gameObject.AddComponent<T>();
        setUp?.Invoke(component);
        gameObject.SetActive(true);
        return gameObject;
    }

    // The game's object database as a prefab (an asset: it does not wake), which the menu copies its own from.
    private static GameObject ObjectDBPrefab()
    {
        var prefab = new GameObject("ObjectDB");
        EngineStandIn.MarkAsAsset(prefab);
        FillObjectDB(prefab.AddComponent<ObjectDB>());
        return prefab;
    }

    /// <summary>
    /// The database gets items, status effects and terrain ops but no recipes, while the game's
    /// object database also lists its crafting recipes.
    /// </summary>
    private static void FillObjectDB(ObjectDB database)
    {
        foreach (GameObject prefab in VanillaPrefabs)
        {
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                database.m_items.Add(prefab);
            }
        }
        database.m_StatusEffects.AddRange(VanillaStatusEffects);
        foreach (GameObject prefab in VanillaPrefabs)
        {
            if (prefab.GetComponent<TerrainOp>() != null)
            {
                database.m_terrainOps.Add(prefab.GetComponent<TerrainOp>());
            }
        }
    }

    private static GameObject NewChild(GameObject parent, string name)
    {
        GameObject child = parent.GetComponent<RectTransform>() != null ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    // ---- vanilla placeholder prefabs

    public static string ReadDataFile()
    {
        Assembly assembly = typeof(GameStandIn).Assembly;
        using (Stream stream = assembly.GetManifestResourceStream(DataFileName))
        {
            if (stream != null)
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        var folders = new List<string>();
        if (!string.IsNullOrEmpty(assembly.Location))
        {
            folders.Add(Path.GetDirectoryName(assembly.Location));
        }
        folders.Add(AppContext.BaseDirectory);
        foreach (string folder in folders)
        {
            string path = Path.Combine(folder ?? "", DataFileName);
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
        }
        Debug.LogWarning("GameStandIn: " + DataFileName + " was found neither in the assembly nor beside it; no vanilla prefabs.");
        return "";
    }

    public static void BuildVanillaPrefabs()
    {
        if (VanillaPrefabs != null)
        {
            return;
        }
        VanillaPrefabs = new List<GameObject>();
        VanillaStatusEffects = new List<StatusEffect>();
        VanillaLocations = new List<ZoneSystem.ZoneLocation>();
        var tables = new Dictionary<string, PieceTable>();
        var items = new List<ItemDrop>();
        var pieces = new List<GameObject>();
        var terrainOpTables = new Dictionary<GameObject, string>();
        var optionsOf = new Dictionary<GameObject, string[]>();
        foreach (string rawLine in ReadDataFile().Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            string[] allWords = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string[] words = Array.FindAll(allWords, word => word.IndexOf('=') < 0);
            string[] options = Array.FindAll(allWords, word => word.IndexOf('=') > 0);
            string name = words[0];
            string kind = words.Length > 1 ? words[1] : "object";
            if (kind == "statuseffect")
            {
                VanillaStatusEffects.Add(MakeStatusEffect(name));
                continue;
            }
            GameObject prefab = MakePrefab(name, kind, words.Length > 2 ? words[2] : null);
            if (options.Length > 0)
            {
                optionsOf[prefab] = options;
            }
            if (kind == "location")
            {
                VanillaLocations.Add(MakeZoneLocation(prefab, words.Length > 3 ? words[3] : null));
            }
            if (words.Length > 3 && int.TryParse(words[3], out int maxStack) && prefab.GetComponent<ItemDrop>() != null)
            {
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = maxStack;
            }
            VanillaPrefabs.Add(prefab);
            if (prefab.GetComponent<PieceTable>() != null)
            {
                tables[name] = prefab.GetComponent<PieceTable>();
            }
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                items.Add(prefab.GetComponent<ItemDrop>());
            }
            if (prefab.GetComponent<Piece>() != null)
            {
                pieces.Add(prefab);
            }
            TerrainOp terrainOp = prefab.GetComponent<TerrainOp>();
            if (terrainOp != null)
            {
                terrainOpTables[prefab] = words.Length > 2 ? "_" + words[2] + "PieceTable" : "_HoePieceTable";
                if (words.Length > 3 && Enum.TryParse(words[3], out TerrainModifier.PaintType paint))
                {
                    terrainOp.m_settings.m_paintType = paint;
                }
            }
            if (kind == "player")
            {
                PlayerPrefab = prefab;
            }
        }
        foreach (KeyValuePair<GameObject, string[]> entry in optionsOf)
        {
            foreach (string option in entry.Value)
            {
                ApplyOption(entry.Key, option.Substring(0, option.IndexOf('=')), option.Substring(option.IndexOf('=') + 1));
            }
        }
        foreach (ItemDrop item in items)
        {
            if (tables.TryGetValue("_" + item.gameObject.name + "PieceTable", out PieceTable table))
            {
                item.m_itemData.m_shared.m_buildPieces = table;
            }
        }
        foreach (GameObject piece in pieces)
        {
            string tableName = piece.GetComponent<Plant>() != null ? "_CultivatorPieceTable" : "_HammerPieceTable";
            if (terrainOpTables.TryGetValue(piece, out string toolTable))
            {
                tableName = toolTable;
            }
            if (tables.TryGetValue(tableName, out PieceTable table))
            {
                table.m_pieces.Add(piece);
            }
        }
    }

    private static GameObject MakePrefab(string name, string kind, string itemType)
    {
        var prefab = new GameObject(name);
        EngineStandIn.MarkAsAsset(prefab);
        string words = DisplayName(name);
        string key = name.ToLowerInvariant();
        switch (kind)
        {
            case "item":
                prefab.AddComponent<ZNetView>();
                MakeItem(prefab, key, words, itemType);
                break;
            case "piecetable":
                prefab.AddComponent<PieceTable>();
                break;
            case "player":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Rigidbody>();
                prefab.AddComponent<ZSyncAnimation>();
                prefab.AddComponent<VisEquipment>();
                prefab.AddComponent<Skills>();
                Player player = prefab.AddComponent<Player>();
                player.m_name = "Human";
                player.m_health = 25f;
                break;
            case "creature":
                prefab.AddComponent<ZNetView>();
                Humanoid humanoid = prefab.AddComponent<Humanoid>();
                humanoid.m_name = Word("enemy_" + key, words);
                humanoid.m_health = 100f;
                prefab.AddComponent<MonsterAI>();
                break;
            case "animal":
                prefab.AddComponent<ZNetView>();
                Character character = prefab.AddComponent<Character>();
                character.m_name = Word("enemy_" + key, words);
                character.m_health = 100f;
                prefab.AddComponent<AnimalAI>();
                break;
            case "trader":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Trader>().m_name = Word("npc_" + key, words);
                break;
            case "tombstone":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Container>();
                prefab.AddComponent<TombStone>();
                break;
            case "pickable":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Pickable>();
                break;
            case "projectile":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Projectile>();
                break;
            case "aoe":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Aoe>();
                break;
            case "ragdoll":
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Ragdoll>();
                break;
            case "object":
                prefab.AddComponent<ZNetView>();
                break;
            case "location":
                prefab.AddComponent<Location>();
                if (itemType == "runestone")
                {
                    RuneStone stone = NewChild(prefab, "Runestone").AddComponent<RuneStone>();
                    stone.m_name = Word("location_" + key, words);
                }
                break;
            case "effect":
                break;
            default:
                prefab.AddComponent<ZNetView>();
                MakePiece(prefab, kind, key, words);
                break;
        }
        return prefab;
    }

    // A data file option (key=value after the positional words): projectile=<prefab> sets an item's attack projectile,
    // consume=<status effect> the effect eating it gives, child=<name> adds an empty child (an attach point),
    // model=<material> adds a child "model" with a blank box mesh and a blank material of that name,
    // wear=<WearNTear.MaterialType> makes a piece wear and carry load as that material; part=, skin=, animator=, lods=,
    // snap=, roof=, gable=, death= and add= give a placeholder the parts callers look up (see the data file's header).
    private static void ApplyOption(GameObject prefab, string key, string value)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        switch (key)
        {
            case "projectile":
                GameObject projectile = VanillaPrefabs.Find(candidate => candidate.name == value);
                if (drop != null && projectile != null)
                {
                    drop.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " names no item or no projectile " + value + " in " + DataFileName + ".");
                }
                break;
            case "consume":
                StatusEffect effect = VanillaStatusEffects.Find(candidate => candidate.name == value);
                if (drop != null && effect != null)
                {
                    drop.m_itemData.m_shared.m_consumeStatusEffect = effect;
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " names no item or no status effect " + value + " in " + DataFileName + ".");
                }
                break;
            case "child":
                NewChild(prefab, value);
                break;
            case "wear":
                if (Enum.TryParse(value, out WearNTear.MaterialType material))
                {
                    WearNTear wear = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
                    wear.m_materialType = material;
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " names no WearNTear.MaterialType " + value + " in " + DataFileName + ".");
                }
                break;
            case "model":
                GameObject model = GameObject.CreatePrimitive(PrimitiveType.Cube);
                model.name = "model";
                UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
                model.transform.SetParent(prefab.transform, false);
                model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = value };
                break;
            case "part":
                MakePart(prefab, value, false);
                break;
            case "skin":
                MakePart(prefab, value, true);
                break;
            case "animator":
                Transform animated = ChildAt(prefab, value);
                if (animated.GetComponent<Animator>() == null)
                {
                    animated.gameObject.AddComponent<Animator>();
                }
                break;
            case "lods":
                MakeLods(prefab, value);
                break;
            case "snap":
                foreach (string point in value.Split(';'))
                {
                    if (TryParseVector(point, ',', out Vector3 at))
                    {
                        AddSnapPoint(prefab, at);
                    }
                    else
                    {
                        Debug.LogWarning("GameStandIn: " + prefab.name + " has a snap point " + point + " that is no x,y,z in " + DataFileName + ".");
                    }
                }
                break;
            case "roof":
            case "gable":
                if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float degrees)
                    && degrees > 0f && degrees < 90f)
                {
                    AddSlopeSnapPoints(prefab, degrees, key == "gable");
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " has a slope " + value + " that is no angle in degrees in " + DataFileName + ".");
                }
                break;
            case "add":
                Type componentType = typeof(GameStandIn).Assembly.GetType(value) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + value);
                if (componentType != null && typeof(Component).IsAssignableFrom(componentType))
                {
                    if (prefab.GetComponent(componentType) == null)
                    {
                        prefab.AddComponent(componentType);
                    }
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " names no component " + value + " in " + DataFileName + ".");
                }
                break;
            case "death":
                GameObject body = VanillaPrefabs.Find(candidate => candidate.name == value);
                Character dying = prefab.GetComponent<Character>();
                if (dying != null && body != null)
                {
                    var effects = new List<EffectList.EffectData>(dying.m_deathEffects.m_effectPrefabs ?? new EffectList.EffectData[0]);
                    effects.Add(new EffectList.EffectData { m_prefab = body, m_enabled = true });
                    dying.m_deathEffects.m_effectPrefabs = effects.ToArray();
                }
                else
                {
                    Debug.LogWarning("GameStandIn: " + prefab.name + " names no creature or no death effect " + value + " in " + DataFileName + ".");
                }
                break;
            default:
                Debug.LogWarning("GameStandIn: " + prefab.name + " has an unknown option " + key + " in " + DataFileName + ".");
                break;
        }
    }

    // part=<path>:<mesh>:<material>[:<width>x<height>x<depth>] (skin= the same with a SkinnedMeshRenderer): a child at the
    // path (made with any missing parents) carrying a blank box mesh and a blank material of those names. A piece's
    // material wears the game's piece shader, a creature's its creature shader.
    private static void MakePart(GameObject prefab, string value, bool skinned)
    {
        string[] fields = value.Split(':');
        Vector3 size = Vector3.one;
        if (fields.Length < 3 || fields.Length > 4 || (fields.Length == 4 && !TryParseVector(fields[3], 'x', out size)))
        {
            Debug.LogWarning("GameStandIn: " + prefab.name + " has a part " + value + " that is no path:mesh:material[:size] in " + DataFileName + ".");
            return;
        }
        Transform holder = ChildAt(prefab, fields[0]);
        Mesh mesh = BlankMesh(fields[1], size);
        string shader = prefab.GetComponent<Piece>() != null ? "Custom/Piece" : prefab.GetComponent<Character>() != null ? "Custom/Creature" : "Standard";
        var material = new Material(Shader.Find(shader)) { name = fields[2] };
        if (skinned)
        {
            SkinnedMeshRenderer skin = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.sharedMaterial = material;
        }
        else
        {
            holder.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    // lods=<path>,<path>,...: an LODGroup on the prefab, level n drawing the renderers at the n-th path.
    private static void MakeLods(GameObject prefab, string value)
    {
        var levels = new List<LOD>();
        string[] paths = value.Split(',');
        for (int level = 0; level < paths.Length; level++)
        {
            Transform holder = prefab.transform.Find(paths[level]);
            if (holder == null)
            {
                Debug.LogWarning("GameStandIn: " + prefab.name + " has no part " + paths[level] + " for its LOD levels in " + DataFileName + ".");
                continue;
            }
            float height = 0.5f / (level + 1);
            levels.Add(new LOD(height, holder.GetComponentsInChildren<Renderer>(true)));
        }
        LODGroup group = prefab.GetComponent<LODGroup>() ?? prefab.AddComponent<LODGroup>();
        group.SetLODs(levels.ToArray());
    }

    // The snap points of a sloped piece 2 m wide, rising over a 2 m run at the given angle (26 is the game's one-in-two
    // slope). A roof's four corners lie on the slope; a gable is the upright right triangle under one slope: its two
    // foot corners and the apex above one of them.
    private static void AddSlopeSnapPoints(GameObject prefab, float degrees, bool gable)
    {
        float slope = Mathf.Approximately(degrees, 26f) ? 0.5f : Mathf.Tan(degrees * Mathf.Deg2Rad);
        float rise = 2f * slope;
        float half = rise / 2f;
        if (gable)
        {
            AddSnapPoint(prefab, new Vector3(-1f, -half, 0f));
            AddSnapPoint(prefab, new Vector3(1f, -half, 0f));
            AddSnapPoint(prefab, new Vector3(1f, half, 0f));
            return;
        }
        AddSnapPoint(prefab, new Vector3(-1f, -half, -1f));
        AddSnapPoint(prefab, new Vector3(1f, -half, -1f));
        AddSnapPoint(prefab, new Vector3(-1f, half, 1f));
        AddSnapPoint(prefab, new Vector3(1f, half, 1f));
    }

    private static void AddSnapPoint(GameObject prefab, Vector3 at)
    {
        GameObject point = NewChild(prefab, "_snappoint");
        point.tag = "snappoint";
        point.transform.localPosition = at;
        point.SetActive(false);
    }

    // The child at a slash-separated path, made (with its missing parents) when it is not there yet.
    private static Transform ChildAt(GameObject prefab, string path)
    {
        Transform current = prefab.transform;
        foreach (string name in path.Split('/'))
        {
            if (name.Length == 0)
            {
                continue;
            }
            Transform next = current.Find(name);
            current = next != null ? next : NewChild(current.gameObject, name).transform;
        }
        return current;
    }

    // A blank box mesh of the given name and size, centred on its pivot.
    private static Mesh BlankMesh(string name, Vector3 size)
    {
        GameObject primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Mesh cube = primitive.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(primitive);
        Vector3[] vertices = cube.vertices;
        for (int index = 0; index < vertices.Length; index++)
        {
            vertices[index] = Vector3.Scale(vertices[index], size);
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.normals = cube.normals;
        mesh.triangles = cube.triangles;
        mesh.RecalculateBounds();
        return mesh;
    }

    private static bool TryParseVector(string text, char separator, out Vector3 vector)
    {
        vector = Vector3.zero;
        string[] parts = text.Split(separator);
        if (parts.Length != 3)
        {
            return false;
        }
        var values = new float[3];
        for (int index = 0; index < 3; index++)
        {
            if (!float.TryParse(parts[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[index]))
            {
                return false;
            }
        }
        vector = new Vector3(values[0], values[1], values[2]);
        return true;
    }

    // The world generator's entry for a location placeholder (its biome from the data file, Meadows when none is given).
    private static ZoneSystem.ZoneLocation MakeZoneLocation(GameObject prefab, string biomeName)
    {
        var location = new ZoneSystem.ZoneLocation();
        location.m_prefabName = prefab.name;
        location.m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab);
        location.m_hash = prefab.name.GetStableHashCode();
        location.m_biome = !string.IsNullOrEmpty(biomeName) && Enum.TryParse(biomeName, out Heightmap.Biome biome) ? biome : Heightmap.Biome.Meadows;
        return location;
    }

    private static void MakeItem(GameObject prefab, string key, string words, string itemType)
    {
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Word("item_" + key, words);
        shared.m_description = Word("item_" + key + "_description", words);
        if (!string.IsNullOrEmpty(itemType) && Enum.TryParse(itemType, out ItemDrop.ItemData.ItemType type))
        {
            shared.m_itemType = type;
        }
        bool stacks = shared.m_itemType == ItemDrop.ItemData.ItemType.Material
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
            || shared.m_itemType == ItemDrop.ItemData.ItemType.Fish;
        shared.m_maxStackSize = stacks ? (shared.m_itemType == ItemDrop.ItemData.ItemType.Material ? 50 : 20) : 1;
        shared.m_maxQuality = stacks ? 1 : 4;
        shared.m_weight = stacks ? 0.5f : 2f;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero) };
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = 1;
    }

    private static void MakePiece(GameObject prefab, string kind, string key, string words)
    {
        string pieceKey = key.StartsWith("piece_") ? key.Substring("piece_".Length) : key;
        Piece piece = prefab.AddComponent<Piece>();
        piece.m_name = Word("piece_" + pieceKey, words);
        piece.m_description = Word("piece_" + pieceKey + "_description", words);
        piece.m_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        switch (kind)
        {
            case "station":
                CraftingStation station = prefab.AddComponent<CraftingStation>();
                station.m_name = piece.m_name;
                GameObject marker = NewChild(prefab, "AreaMarker");
                marker.AddComponent<CircleProjector>().m_radius = station.m_rangeBuild;
                marker.SetActive(false);
                station.m_areaMarker = marker;
                break;
            case "terrainop":
                prefab.AddComponent<TerrainOp>();
                break;
            case "extension":
                prefab.AddComponent<StationExtension>();
                break;
            case "smelter":
                prefab.AddComponent<Smelter>();
                break;
            case "fermenter":
                prefab.AddComponent<Fermenter>();
                break;
            case "container":
                prefab.AddComponent<Container>().m_name = piece.m_name;
                break;
            case "fireplace":
                prefab.AddComponent<Fireplace>();
                break;
            case "bed":
                prefab.AddComponent<Bed>();
                break;
            case "door":
                prefab.AddComponent<Door>();
                break;
            case "portal":
                prefab.AddComponent<TeleportWorld>();
                break;
            case "sign":
                prefab.AddComponent<Sign>();
                break;
            case "itemstand":
                ItemStand stand = prefab.AddComponent<ItemStand>();
                stand.m_attachOther = NewChild(prefab, "attach").transform;
                stand.m_dropSpawnPoint = NewChild(prefab, "dropspawn").transform;
                break;
            case "cookingstation":
                prefab.AddComponent<CookingStation>();
                break;
            case "beehive":
                prefab.AddComponent<Beehive>();
                break;
            case "ward":
                prefab.AddComponent<PrivateArea>();
                break;
            case "plant":
                prefab.AddComponent<Plant>().m_name = piece.m_name;
                break;
            case "ship":
                prefab.AddComponent<Rigidbody>();
                prefab.AddComponent<Ship>();
                break;
            case "cart":
                prefab.AddComponent<Rigidbody>();
                prefab.AddComponent<Vagon>().m_attachPoint = NewChild(prefab, "AttachPoint").transform;
                break;
        }
    }

    private static StatusEffect MakeStatusEffect(string name)
    {
        SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = name;
        effect.m_name = Word("se_" + name.ToLowerInvariant() + "_name", DisplayName(name));
        return effect;
    }

    // Adds the English word for a token (unless one was added already) and returns the token.
    private static string Word(string key, string text)
    {
        Localization localization = Localization.instance;
        if (!Localization.m_languageWords.TryGetValue(Localization.DefaultLanguage, out Dictionary<string, string> english)
            || !english.ContainsKey(key))
        {
            // Words here come only from the placeholder names, whereas the game's Localization
            // reads its words from its own translation data.
            localization.AddWord(Localization.DefaultLanguage, key, text);
        }
        return "$" + key;
    }

    // "SwordIron" -> "Sword iron", "piece_workbench" -> "Workbench", "Greydwarf_Elite" -> "Greydwarf elite".
    public static string DisplayName(string name)
    {
        string bare = name.StartsWith("piece_") ? name.Substring("piece_".Length) : name.TrimStart('_');
        var text = new StringBuilder();
        for (int index = 0; index < bare.Length; index++)
        {
            char character = bare[index];
            if (character == '_')
            {
                text.Append(' ');
                continue;
            }
            if (index > 0 && char.IsUpper(character) && char.IsLower(bare[index - 1]))
            {
                text.Append(' ');
            }
            text.Append(text.Length == 0 ? char.ToUpperInvariant(character) : char.ToLowerInvariant(character));
        }
        return text.ToString().Replace("  ", " ").Trim();
    }
}
