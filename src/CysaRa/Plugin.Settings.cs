// The plug-in's own settings declared in Plugin.cs, bound into cysara.cfg with the helpers of Plugin.Bind.cs.
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds every setting field that Plugin.cs declares, one method for each section. Keys
        /// that other parts name by text (the admin panel, step aside rules, the server only
        /// list) are those texts; the rest are the words of the field's name.
        /// </summary>
        private void BindPluginSettings()
        {
            BindSettingsQualityOfLife();
            BindSettingsPlayer();
            BindSettingsWorld();
            BindSettingsBuilding();
            BindSettingsProduction();
            BindSettingsCombat();
            BindSettingsCompanions();
            BindSettingsContainers();
            BindSettingsSailing();
            BindSettingsCraftingAndInventory();
            BindSettingsFeatures();
            BindSettingsDiscord();
        }

        private void BindSettingsQualityOfLife()
        {
            StackSizeMultiplier = Bind(SecQoL, "Stack size multiplier", 1f,
                "Multiplies stack size. 1 is the game's own. This is a server setting.");
            HornCallsThemOver = Bind(SecQoL, "Horn calls them over", false,
                "Turns on horn calls them over. Off is the game's own way. This is a server setting.");
            HornLeavesStayers = Bind(SecQoL, "Horn leaves stayers", false,
                "Turns on horn leaves stayers. Off is the game's own way. This is a server setting.");
            QuickFillKey = Config.Bind(SecQoL, "Quick fill key", KeyboardShortcut.Empty,
                "The key for quick fill. Empty turns the key off.");
            ShowOreSupport = Own(Config.Bind(SecQoL, "Show ore support", false,
                "Turns on show ore support. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            PaintRoadKey = Config.Bind(SecQoL, "Paint road key", KeyboardShortcut.Empty,
                "The key for paint road. Empty turns the key off.");
            PlacedPickablesNotFarmable = Bind(SecQoL, "Placed pickables not farmable", false,
                "Turns on placed pickables not farmable. Off is the game's own way. This is a server setting.");
            TieredPortalGlow = Own(Config.Bind(SecQoL, "Tiered portal glow", 1f, new ConfigDescription(
                "Sets tiered portal glow (1 is the default). On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0.25f, 5f))), 1f);
            NightBrightness = Own(Config.Bind(SecQoL, "Night brightness", 1f, new ConfigDescription(
                "Sets night brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 3f))), 1f);
            FogDensity = Own(Config.Bind(SecQoL, "Fog density", 1f,
                "Sets fog density (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            MeadowsBrightness = Own(Config.Bind(SecQoL, "Meadows brightness", 1f,
                "Sets meadows brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            BlackForestBrightness = Own(Config.Bind(SecQoL, "Black Forest brightness", 1f,
                "Sets black Forest brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            SwampBrightness = Own(Config.Bind(SecQoL, "Swamp brightness", 1f,
                "Sets swamp brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            MountainBrightness = Own(Config.Bind(SecQoL, "Mountain brightness", 1f,
                "Sets mountain brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            PlainsBrightness = Own(Config.Bind(SecQoL, "Plains brightness", 1f,
                "Sets plains brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            MistlandsBrightness = Own(Config.Bind(SecQoL, "Mistlands brightness", 1f,
                "Sets mistlands brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            AshlandsBrightness = Own(Config.Bind(SecQoL, "Ashlands brightness", 1f,
                "Sets ashlands brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            DeepNorthBrightness = Own(Config.Bind(SecQoL, "Deep North brightness", 1f,
                "Sets deep North brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            OceanBrightness = Own(Config.Bind(SecQoL, "Ocean brightness", 1f,
                "Sets ocean brightness (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            GlowOnGamePortals = Own(Config.Bind(SecQoL, "Glow on game portals", false,
                "Turns on glow on game portals. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            PortalDestinationPicker = Bind(SecQoL, "Portal destination picker", false,
                "Turns on portal destination picker. Off is the game's own way. This is a server setting.");
            RarityGlow = Own(Config.Bind(SecQoL, "Rarity glow", false,
                "Turns on rarity glow. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HuntingGlow = Own(Config.Bind(SecQoL, "Hunting glow", false,
                "Turns on hunting glow. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HuntingGlowStrength = Own(Config.Bind(SecQoL, "Hunting glow strength", 1f,
                "Sets hunting glow strength (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            BreedingLimitMultiplier = Bind(SecQoL, "Breeding limit multiplier", 1f,
                "Multiplies breeding limit. 1 is the game's own. This is a server setting.");
            CartHitchEnabled = Bind(SecQoL, "Cart hitch enabled", false,
                "Turns on cart hitch enabled. Off is the game's own way. This is a server setting.");
            CartHitchRange = Range(SecQoL, "Cart hitch range", 5f, 2f, 10f,
                "Sets cart hitch range (5 is the default). This is a server setting.");
            CartHitchKey = Config.Bind(SecQoL, "Cart hitch key", KeyboardShortcut.Empty,
                "The key for cart hitch. Empty turns the key off.");
            SaddleSeatHeight = Own(Config.Bind(SecQoL, "Saddle seat height", 0f,
                "Sets saddle seat height (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0f);
            SkipIntroEnabled = Config.Bind(SecQoL, "Skip intro enabled", false,
                "Turns on skip intro enabled. Off is the game's own way.");
            ThemedTitleScreen = Config.Bind(SecQoL, "Themed title screen", false,
                "Turns on themed title screen. Off is the game's own way.");
            YuleTitleScreen = Config.Bind(SecQoL, "Yule title screen", false,
                "Turns on yule title screen. Off is the game's own way.");
            KeepAchievements = Config.Bind(SecQoL, "Keep achievements", false,
                "Turns on keep achievements. Off is the game's own way.");
            DetailedLog = Config.Bind(SecQoL, "Detailed log", false,
                "Turns on detailed log. Off is the game's own way.");
            DeathCounterEnabled = Own(Config.Bind(SecQoL, "Death counter enabled", false,
                "Turns on death counter enabled. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ClockHudEnabled = Own(Config.Bind(SecQoL, "Clock HUD enabled", false,
                "Turns on clock HUD enabled. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            LighterGraphics = Config.Bind(SecQoL, "Lighter graphics", "",
                "Sets lighter graphics (empty is the game's own).");
            LighterShadows = Config.Bind(SecQoL, "Lighter shadows", "",
                "Sets lighter shadows (empty is the game's own).");
            LighterGrass = Config.Bind(SecQoL, "Lighter grass", "",
                "Sets lighter grass (empty is the game's own).");
            LighterDetail = Config.Bind(SecQoL, "Lighter detail", "",
                "Sets lighter detail (empty is the game's own).");
            LighterEffects = Config.Bind(SecQoL, "Lighter effects", "",
                "Sets lighter effects (empty is the game's own).");
            ShowMeadLine = Own(Config.Bind(SecQoL, "Show mead line", false,
                "Turns on show mead line. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowGuideHint = Own(Config.Bind(SecQoL, "Show guide hint", false,
                "Turns on show guide hint. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowFeatureHints = Own(Config.Bind(SecQoL, "Show feature hints", false,
                "Turns on show feature hints. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            NorseMeanings = Own(Config.Bind(SecQoL, "Norse meanings", false,
                "Turns on norse meanings. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowGrowTimers = Own(Config.Bind(SecQoL, "Show grow timers", false,
                "Turns on show grow timers. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowTamingProgress = Own(Config.Bind(SecQoL, "Show taming progress", false,
                "Turns on show taming progress. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowBreedingStatus = Own(Config.Bind(SecQoL, "Show breeding status", false,
                "Turns on show breeding status. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowTameInfo = Own(Config.Bind(SecQoL, "Show tame info", false,
                "Turns on show tame info. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            TameLabelsFromAfar = Own(Config.Bind(SecQoL, "Tame labels from afar", false,
                "Turns on tame labels from afar. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HideDustClouds = Own(Config.Bind(SecQoL, "Hide dust clouds", false,
                "Turns on hide dust clouds. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HolsterOffsetOneHanded = Own(Config.Bind(SecQoL, "Holster offset one-handed", "",
                "Sets holster offset one-handed (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetTwoHanded = Own(Config.Bind(SecQoL, "Holster offset two-handed", "",
                "Sets holster offset two-handed (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetBow = Own(Config.Bind(SecQoL, "Holster offset bow", "",
                "Sets holster offset bow (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetShield = Own(Config.Bind(SecQoL, "Holster offset shield", "",
                "Sets holster offset shield (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetTool = Own(Config.Bind(SecQoL, "Holster offset tool", "",
                "Sets holster offset tool (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetAtgeir = Own(Config.Bind(SecQoL, "Holster offset atgeir", "",
                "Sets holster offset atgeir (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            CraftingSearch = Own(Config.Bind(SecQoL, "Crafting search", false,
                "Turns on crafting search. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            CraftSortButton = Own(Config.Bind(SecQoL, "Craft sort button", false,
                "Turns on craft sort button. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            CraftCategoryTabs = Own(Config.Bind(SecQoL, "Craft category tabs", false,
                "Turns on craft category tabs. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FermenterTimer = Own(Config.Bind(SecQoL, "Fermenter timer", false,
                "Turns on fermenter timer. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FermenterTimerStyle = Own(Config.Bind(SecQoL, "Fermenter timer style", "Both",
                "Sets fermenter timer style. On a server that controls player options, the server's value is used while you are connected."), "Both");
            HoverStats = Own(Config.Bind(SecQoL, "Hover stats", false,
                "Turns on hover stats. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsItems = Own(Config.Bind(SecQoL, "Hover stats items", false,
                "Turns on hover stats items. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsPickables = Own(Config.Bind(SecQoL, "Hover stats pickables", false,
                "Turns on hover stats pickables. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsContainers = Own(Config.Bind(SecQoL, "Hover stats containers", false,
                "Turns on hover stats containers. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsTopItems = Own(Config.Bind(SecQoL, "Hover stats top items", 3, new ConfigDescription(
                "Sets hover stats top items (3 is the default). On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 5))), 3);
            HoverStatsStations = Own(Config.Bind(SecQoL, "Hover stats stations", false,
                "Turns on hover stats stations. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsCreatures = Own(Config.Bind(SecQoL, "Hover stats creatures", false,
                "Turns on hover stats creatures. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowBugSmashers = Bind(SecQoL, "Show bug smashers", false,
                "Turns on show bug smashers. Off is the game's own way. This is a server setting.");
            AdminConsoleCommands = Bind(SecQoL, "Admin console commands", false,
                "Turns on admin console commands. Off is the game's own way. This is a server setting.");
            MapCursorCoordinates = Own(Config.Bind(SecQoL, "Map cursor coordinates", false,
                "Turns on map cursor coordinates. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            MapCoordinatesForPlayers = Bind(SecQoL, "Map coordinates for players", false,
                "Turns on map coordinates for players. Off is the game's own way. This is a server setting.");
            CommandPaletteKey = Config.Bind(SecQoL, "Command palette key", KeyboardShortcut.Empty,
                "The key for command palette. Empty turns the key off.");
            GodModeExtras = Own(Config.Bind(SecQoL, "God mode extras", false,
                "Turns on god mode extras. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            CompanionMapIcons = Own(Config.Bind(SecQoL, "Companion map icons", false,
                "Turns on companion map icons. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HudLayoutEnabled = Config.Bind(SecQoL, "HUD layout enabled", false,
                "Turns on hUD layout enabled. Off is the game's own way.");
            HudLayoutKey = Config.Bind(SecQoL, "HUD layout key", KeyboardShortcut.Empty,
                "The key for hUD layout. Empty turns the key off.");
            RadialMenuPage = Own(Config.Bind(SecQoL, "Radial menu page", false,
                "Turns on radial menu page. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            PanelScaleSetting = Config.Bind(SecQoL, "Panel scale setting", 0f,
                "Sets panel scale setting (0 is the default).");
            HudBarLongest = Config.Bind(SecQoL, "HUD bar longest", 0f,
                "Sets hUD bar longest (0 is the default).");
            RadialMenuExtras = Config.Bind(SecQoL, "Radial menu extras", "",
                "Sets radial menu extras (empty is the game's own).");
            RadialMenuAllowedMethods = Bind(SecQoL, "Radial menu allowed methods", "",
                "Sets radial menu allowed methods (empty is the game's own). This is a server setting.");
        }

        private void BindSettingsPlayer()
        {
            ItemWeightMultiplier = Bind(SecPlayer, "Item weight multiplier", 1f,
                "Multiplies item weight. 1 is the game's own. This is a server setting.");
            AutoPickupRangeMultiplier = Bind(SecPlayer, "Auto pickup range multiplier", 1f,
                "Multiplies auto pickup range. 1 is the game's own. This is a server setting.");
            SkillLossOnDeathMultiplier = Bind(SecPlayer, "Skill loss on death multiplier", 1f,
                "Multiplies skill loss on death. 1 is the game's own. This is a server setting.");
            CarryWeightBonus = Bind(SecPlayer, "Carry weight bonus", 0f,
                "Adds this much carry weight. 0 is the game's own. This is a server setting.");
            CarryWeightScale = Bind(SecPlayer, "Carry weight scale", 1f,
                "Sets carry weight scale (1 is the default). This is a server setting.");
            CarryWeightScaleBaseOnly = Bind(SecPlayer, "Carry weight scale base only", false,
                "Turns on carry weight scale base only. Off is the game's own way. This is a server setting.");
            StaminaRegenMultiplier = Bind(SecPlayer, "Stamina regen multiplier", 1f,
                "Multiplies stamina regen. 1 is the game's own. This is a server setting.");
            HealthRegenMultiplier = Bind(SecPlayer, "Health regen multiplier", 1f,
                "Multiplies health regen. 1 is the game's own. This is a server setting.");
            SmoothHealthRegen = Bind(SecPlayer, "Smooth health regen", false,
                "Turns on smooth health regen. Off is the game's own way. This is a server setting.");
            EitrRegenMultiplier = Bind(SecPlayer, "Eitr regen multiplier", 1f,
                "Multiplies eitr regen. 1 is the game's own. This is a server setting.");
            BaseHealthBonus = Bind(SecPlayer, "Base health bonus", 0f,
                "Adds this much base health. 0 is the game's own. This is a server setting.");
            BaseStaminaBonus = Bind(SecPlayer, "Base stamina bonus", 0f,
                "Adds this much base stamina. 0 is the game's own. This is a server setting.");
            BaseEitrBonus = Bind(SecPlayer, "Base eitr bonus", 0f,
                "Adds this much base eitr. 0 is the game's own. This is a server setting.");
            ComfortRangeMultiplier = Range(SecPlayer, "Comfort range multiplier", 1f, 0.5f, 10f,
                "Multiplies comfort range. 1 is the game's own. This is a server setting.");
            ComfortLevelBonus = Range(SecPlayer, "Comfort level bonus", 0, 0, 20,
                "Adds this much comfort level. 0 is the game's own. This is a server setting.");
            RestedDurationMultiplier = Range(SecPlayer, "Rested duration multiplier", 1f, 0.1f, 10f,
                "Multiplies rested duration. 1 is the game's own. This is a server setting.");
            WakeFullyRestored = Bind(SecPlayer, "Wake fully restored", false,
                "Turns on wake fully restored. Off is the game's own way. This is a server setting.");
            WakeRestores = Bind(SecPlayer, "Wake restores", "Everything",
                "Sets wake restores. This is a server setting.");
            DoubleTapDodge = Bind(SecPlayer, "Double tap dodge", false,
                "Turns on double tap dodge. Off is the game's own way. This is a server setting.");
            UnderwaterDiving = Bind(SecPlayer, "Underwater diving", false,
                "Turns on underwater diving. Off is the game's own way. This is a server setting.");
            DivingBreathSeconds = Bind(SecPlayer, "Diving breath seconds", 45f,
                "Sets diving breath seconds (45 is the default). This is a server setting.");
            DiveKey = Config.Bind(SecPlayer, "Dive key", KeyboardShortcut.Empty,
                "The key for dive. Empty turns the key off.");
            DodgeKey = Config.Bind(SecPlayer, "Dodge key", KeyboardShortcut.Empty,
                "The key for dodge. Empty turns the key off.");
            NoDoubleTapDodgeForMe = Config.Bind(SecPlayer, "No double tap dodge for me", false,
                "Turns on no double tap dodge for me. Off is the game's own way.");
            UseItemsInWater = Bind(SecPlayer, "Use items in water", false,
                "Turns on use items in water. Off is the game's own way. This is a server setting.");
            StaminaCostMultiplier = Bind(SecPlayer, "Stamina cost multiplier", 1f,
                "Multiplies stamina cost. 1 is the game's own. This is a server setting.");
            RunSpeedMultiplier = Bind(SecPlayer, "Run speed multiplier", 1f,
                "Multiplies run speed. 1 is the game's own. This is a server setting.");
            PathSpeedMultiplier = Bind(SecPlayer, "Path speed multiplier", 1f,
                "Multiplies path speed. 1 is the game's own. This is a server setting.");
            WetEffect = Bind(SecPlayer, "Wet effect", "",
                "Sets wet effect (empty is the game's own). This is a server setting.");
            ArmourNeverSlowsYou = Bind(SecPlayer, "Armour never slows you", false,
                "Turns on armour never slows you. Off is the game's own way. This is a server setting.");
            FlowingWaterEnabled = Bind(SecPlayer, "Flowing water enabled", false,
                "Turns on flowing water enabled. Off is the game's own way. This is a server setting.");
            SkillXpMultiplier = Bind(SecPlayer, "Skill XP multiplier", 1f,
                "Multiplies skill XP. 1 is the game's own. This is a server setting.");
            NewSkillsEnabled = Bind(SecPlayer, "New skills enabled", false,
                "Turns on new skills enabled. Off is the game's own way. This is a server setting.");
            NewSkillStrength = Range(SecPlayer, "New skill strength", 1f, 0.25f, 3f,
                "Sets new skill strength (1 is the default). This is a server setting.");
            MountsEnabled = Bind(SecPlayer, "Mounts enabled", false,
                "Turns on mounts enabled. Off is the game's own way. This is a server setting.");
            MountWhistleKey = Config.Bind(SecPlayer, "Mount whistle key", KeyboardShortcut.Empty,
                "The key for mount whistle. Empty turns the key off.");
            CrouchHeight = Bind(SecPlayer, "Crouch height", 0f,
                "Sets crouch height (0 is the default). This is a server setting.");
            WaterWorkedOutBy = Bind(SecPlayer, "Water worked out by", "",
                "Sets water worked out by (empty is the game's own). This is a server setting.");
            FoodDurationMultiplier = Bind(SecPlayer, "Food duration multiplier", 1f,
                "Multiplies food duration. 1 is the game's own. This is a server setting.");
            FoodStatsMultiplier = Range(SecPlayer, "Food stats multiplier", 1f, 0.1f, 3f,
                "Multiplies food stats. 1 is the game's own. This is a server setting.");
            BagRowsBeyondNine = Bind(SecPlayer, "Bag rows beyond nine", 0,
                "Sets bag rows beyond nine (0 is the default). This is a server setting.");
            ShowEverySkill = Own(Config.Bind(SecPlayer, "Show every skill", false,
                "Turns on show every skill. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickSlotsAnyItem = Own(Config.Bind(SecPlayer, "Quick slots any item", false,
                "Turns on quick slots any item. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickFood1Key = Config.Bind(SecPlayer, "Quick food 1 key", KeyboardShortcut.Empty,
                "The key for quick food 1. Empty turns the key off.");
            QuickFood2Key = Config.Bind(SecPlayer, "Quick food 2 key", KeyboardShortcut.Empty,
                "The key for quick food 2. Empty turns the key off.");
            QuickFood3Key = Config.Bind(SecPlayer, "Quick food 3 key", KeyboardShortcut.Empty,
                "The key for quick food 3. Empty turns the key off.");
        }

        private void BindSettingsWorld()
        {
            PortalsCarryEverything = Bind(SecWorld, "Portals carry everything", false,
                "Turns on portals carry everything. Off is the game's own way. This is a server setting.");
            DayLengthSeconds = Bind(SecWorld, "Day length seconds", 0,
                "Sets day length seconds (0 is the default). This is a server setting.");
            WorldSaveIntervalMinutes = Bind(SecWorld, "World save interval minutes", 0,
                "Sets world save interval minutes (0 is the default). This is a server setting.");
            NoFloatingOre = Bind(SecWorld, "No floating ore", false,
                "Turns on no floating ore. Off is the game's own way. This is a server setting.");
            FlametalNeverSinks = Bind(SecWorld, "Flametal never sinks", false,
                "Turns on flametal never sinks. Off is the game's own way. This is a server setting.");
            ServerLogsToKeep = Bind(SecWorld, "Server logs to keep", 0,
                "Sets server logs to keep (0 is the default). This is a server setting.");
            MistlandsMist = Bind(SecWorld, "Mistlands mist", 1f,
                "Sets mistlands mist (1 is the default). This is a server setting.");
            MapShipsAndPortals = Bind(SecWorld, "Map ships and portals", false,
                "Turns on map ships and portals. Off is the game's own way. This is a server setting.");
            MapOnlyAtTables = Bind(SecWorld, "Map only at tables", false,
                "Turns on map only at tables. Off is the game's own way. This is a server setting.");
            CarriedMaps = Bind(SecWorld, "Carried maps", false,
                "Turns on carried maps. Off is the game's own way. This is a server setting.");
            CarriedMapRoads = Bind(SecWorld, "Carried map roads", false,
                "Turns on carried map roads. Off is the game's own way. This is a server setting.");
            HideOwnMapMarker = Bind(SecWorld, "Hide own map marker", false,
                "Turns on hide own map marker. Off is the game's own way. This is a server setting.");
            HammerRemovesShipsAndCarts = Bind(SecWorld, "Hammer removes ships and carts", false,
                "Turns on hammer removes ships and carts. Off is the game's own way. This is a server setting.");
            VehiclesComeApartWithCargo = Bind(SecWorld, "Vehicles come apart with cargo", false,
                "Turns on vehicles come apart with cargo. Off is the game's own way. This is a server setting.");
            EverythingFloats = Bind(SecWorld, "Everything floats", false,
                "Turns on everything floats. Off is the game's own way. This is a server setting.");
            KarveSize = Bind(SecWorld, "Karve size", "",
                "Sets karve size (empty is the game's own). This is a server setting.");
            LongshipSize = Bind(SecWorld, "Longship size", "",
                "Sets longship size (empty is the game's own). This is a server setting.");
            DrakkarSize = Bind(SecWorld, "Drakkar size", "",
                "Sets drakkar size (empty is the game's own). This is a server setting.");
            TailwindWhenSailing = Bind(SecWorld, "Tailwind when sailing", "",
                "Sets tailwind when sailing (empty is the game's own). This is a server setting.");
            ShipSpeedMultiplier = Bind(SecWorld, "Ship speed multiplier", 1f,
                "Multiplies ship speed. 1 is the game's own. This is a server setting.");
            RaftSpeedMultiplier = Bind(SecWorld, "Raft speed multiplier", 1f,
                "Multiplies raft speed. 1 is the game's own. This is a server setting.");
            RaftTurningMultiplier = Bind(SecWorld, "Raft turning multiplier", 1f,
                "Multiplies raft turning. 1 is the game's own. This is a server setting.");
            KarveSpeedMultiplier = Bind(SecWorld, "Karve speed multiplier", 1f,
                "Multiplies karve speed. 1 is the game's own. This is a server setting.");
            KarveTurningMultiplier = Bind(SecWorld, "Karve turning multiplier", 1f,
                "Multiplies karve turning. 1 is the game's own. This is a server setting.");
            LongshipSpeedMultiplier = Bind(SecWorld, "Longship speed multiplier", 1f,
                "Multiplies longship speed. 1 is the game's own. This is a server setting.");
            LongshipTurningMultiplier = Bind(SecWorld, "Longship turning multiplier", 1f,
                "Multiplies longship turning. 1 is the game's own. This is a server setting.");
            DrakkarSpeedMultiplier = Bind(SecWorld, "Drakkar speed multiplier", 1f,
                "Multiplies drakkar speed. 1 is the game's own. This is a server setting.");
            DrakkarTurningMultiplier = Bind(SecWorld, "Drakkar turning multiplier", 1f,
                "Multiplies drakkar turning. 1 is the game's own. This is a server setting.");
            SkiffSpeedMultiplier = Bind(SecWorld, "Skiff speed multiplier", 1f,
                "Multiplies skiff speed. 1 is the game's own. This is a server setting.");
            SkiffTurningMultiplier = Bind(SecWorld, "Skiff turning multiplier", 1f,
                "Multiplies skiff turning. 1 is the game's own. This is a server setting.");
            SeaSerpentAlertAllowed = Bind(SecWorld, "Sea serpent alert allowed", false,
                "Turns on sea serpent alert allowed. Off is the game's own way. This is a server setting.");
            SeaSerpentAlertRange = Bind(SecWorld, "Sea serpent alert range", 80f,
                "Sets sea serpent alert range (80 is the default). This is a server setting.");
            SailingSkillEnabled = Bind(SecWorld, "Sailing skill enabled", false,
                "Turns on sailing skill enabled. Off is the game's own way. This is a server setting.");
            ExploreRadiusSea = Bind(SecWorld, "Explore radius sea", 1f,
                "Sets explore radius sea (1 is the default). This is a server setting.");
            ExploreRadiusLand = Bind(SecWorld, "Explore radius land", 1f,
                "Sets explore radius land (1 is the default). This is a server setting.");
            WishboneFindTargets = Bind(SecWorld, "Wishbone find targets", "",
                "Sets wishbone find targets (empty is the game's own). This is a server setting.");
            WishboneReach = Bind(SecWorld, "Wishbone reach", 0f,
                "Sets wishbone reach (0 is the default). This is a server setting.");
            WishboneTargetKey = Config.Bind(SecWorld, "Wishbone target key", KeyboardShortcut.Empty,
                "The key for wishbone target. Empty turns the key off.");
            TieredPortalsEnabled = Bind(SecWorld, "Tiered portals enabled", false,
                "Turns on tiered portals enabled. Off is the game's own way. This is a server setting.");
            SilverPortalFollowsItsTier = Bind(SecWorld, "Silver portal follows its tier", false,
                "Turns on silver portal follows its tier. Off is the game's own way. This is a server setting.");
            WaterFlowSeconds = Bind(SecWorld, "Water flow seconds", 0f,
                "Sets water flow seconds (0 is the default). This is a server setting.");
            WaterCellsPerSource = Bind(SecWorld, "Water cells per source", 200,
                "Sets water cells per source (200 is the default). This is a server setting.");
            WaterSpreadDistance = Bind(SecWorld, "Water spread distance", 0,
                "Sets water spread distance (0 is the default). This is a server setting.");
            WaterCellsInWorld = Bind(SecWorld, "Water cells in world", 5000,
                "Sets water cells in world (5000 is the default). This is a server setting.");
            WaterSourcesPerPlayer = Bind(SecWorld, "Water sources per player", 10,
                "Sets water sources per player (10 is the default). This is a server setting.");
            WaterfallsEnabled = Bind(SecWorld, "Waterfalls enabled", false,
                "Turns on waterfalls enabled. Off is the game's own way. This is a server setting.");
            WaterfallMaxDrop = Range(SecWorld, "Waterfall max drop", 40f, 5f, 100f,
                "Sets waterfall max drop (40 is the default). This is a server setting.");
            TamesFollowThroughPortals = Bind(SecWorld, "Tames follow through portals", false,
                "Turns on tames follow through portals. Off is the game's own way. This is a server setting.");
            TamesThroughPortals = Bind(SecWorld, "Tames through portals", "Following",
                "Sets tames through portals. This is a server setting.");
            PortalTravelRadius = Range(SecWorld, "Portal travel radius", 15f, 5f, 50f,
                "Sets portal travel radius (15 is the default). This is a server setting.");
            PortalCreatureLimit = Bind(SecWorld, "Portal creature limit", 0,
                "Sets portal creature limit (0 is the default). This is a server setting.");
            PortalsTakeWolves = Bind(SecWorld, "Portals take wolves", false,
                "Turns on portals take wolves. Off is the game's own way. This is a server setting.");
            PortalsTakeBoars = Bind(SecWorld, "Portals take boars", false,
                "Turns on portals take boars. Off is the game's own way. This is a server setting.");
            PortalsTakeLox = Bind(SecWorld, "Portals take lox", false,
                "Turns on portals take lox. Off is the game's own way. This is a server setting.");
            CreaturesLeftAtPortals = Bind(SecWorld, "Creatures left at portals", "",
                "Sets creatures left at portals (empty is the game's own). This is a server setting.");
            PortalToll = Range(SecWorld, "Portal toll", 0, 0, 90,
                "Sets portal toll (0 is the default). This is a server setting.");
            PortalTollFreeItems = Bind(SecWorld, "Portal toll free items", "",
                "Sets portal toll free items (empty is the game's own). This is a server setting.");
            ItemsPortalsNeverCarry = Bind(SecWorld, "Items portals never carry", "",
                "Sets items portals never carry (empty is the game's own). This is a server setting.");
            CartsThroughPortals = Bind(SecWorld, "Carts through portals", false,
                "Turns on carts through portals. Off is the game's own way. This is a server setting.");
            EnemiesAtPortals = Bind(SecWorld, "Enemies at portals", "",
                "Sets enemies at portals (empty is the game's own). This is a server setting.");
            PortalPerksFollowTiers = Bind(SecWorld, "Portal perks follow tiers", false,
                "Turns on portal perks follow tiers. Off is the game's own way. This is a server setting.");
            FasterPortalTravel = Bind(SecWorld, "Faster portal travel", "Off",
                "Sets faster portal travel. This is a server setting.");
            PortalStations = Bind(SecWorld, "Portal stations", "Off",
                "Sets portal stations. This is a server setting.");
            TravelStoneCooldown = Range(SecWorld, "Travel stone cooldown", 15, 1, 240,
                "Sets travel stone cooldown (15 is the default). This is a server setting.");
            ServerListEnabled = Config.Bind(SecWorld, "Server list enabled", false,
                "Turns on server list enabled. Off is the game's own way.");
            ServerListName = Config.Bind(SecWorld, "Server list name", "",
                "Sets server list name (empty is the game's own).");
            ServerListAddress = Config.Bind(SecWorld, "Server list address", "",
                "Sets server list address (empty is the game's own).");
            ServerListDescription = Config.Bind(SecWorld, "Server list description", "",
                "Sets server list description (empty is the game's own).");
            SagaStonesEnabled = Bind(SecWorld, "Saga stones enabled", false,
                "Turns on saga stones enabled. Off is the game's own way. This is a server setting.");
            WorldFindsEnabled = Bind(SecWorld, "World finds enabled", false,
                "Turns on world finds enabled. Off is the game's own way. This is a server setting.");
            ServerControlsPlayerOptions = Bind(SecWorld, "Server controls player options", false,
                "Turns on server controls player options. Off is the game's own way. This is a server setting.");
            PlayersChooseTheirOwn = Bind(SecWorld, "Players choose their own", "",
                "Sets players choose their own (empty is the game's own). This is a server setting.");
            LockSettings = Bind(SecWorld, "Lock settings", false,
                "Turns on lock settings. Off is the game's own way. This is a server setting.");
            AnimalGrowUpTimes = Bind(SecWorld, "Animal grow up times", "",
                "Sets animal grow up times (empty is the game's own). This is a server setting.");
            TamingTimes = Bind(SecWorld, "Taming times", "",
                "Sets taming times (empty is the game's own). This is a server setting.");
            BreedingTimes = Bind(SecWorld, "Breeding times", "",
                "Sets breeding times (empty is the game's own). This is a server setting.");
            AdminPanelKey = Config.Bind(SecWorld, "Admin panel key", KeyboardShortcut.Empty,
                "The key for admin panel. Empty turns the key off.");
            AdminPanelSteamIds = Bind(SecWorld, "Admin panel Steam IDs", "",
                "Sets admin panel Steam IDs (empty is the game's own). This is a server setting.");
            AdminPanelRemoteMods = Bind(SecWorld, "Admin panel remote mods", "",
                "Sets admin panel remote mods (empty is the game's own). This is a server setting.");
            AdminChangeLog = Bind(SecWorld, "Admin change log", false,
                "Turns on admin change log. Off is the game's own way. This is a server setting.");
            AdminDevcommands = Bind(SecWorld, "Admin devcommands", false,
                "Turns on admin devcommands. Off is the game's own way. This is a server setting.");
            LetStaffHelp = Bind(SecWorld, "Let staff help", false,
                "Turns on let staff help. Off is the game's own way. This is a server setting.");
            AdminCommandsOff = Bind(SecWorld, "Admin commands off", "",
                "Sets admin commands off (empty is the game's own). This is a server setting.");
            AdminCommandsOnJoin = Config.Bind(SecWorld, "Admin commands on join", "",
                "Sets admin commands on join (empty is the game's own).");
            MapTeleportKey = Config.Bind(SecWorld, "Map teleport key", KeyboardShortcut.Empty,
                "The key for map teleport. Empty turns the key off.");
            PortalPickerOnUse = Own(Config.Bind(SecWorld, "Portal picker on use", false,
                "Turns on portal picker on use. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            CopyMapTableMarkers = Bind(SecWorld, "Copy map table markers", false,
                "Turns on copy map table markers. Off is the game's own way. This is a server setting.");
            TakeOthersMapTableMarkers = Own(Config.Bind(SecWorld, "Take others map table markers", false,
                "Turns on take others map table markers. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ServerLeaderboard = Bind(SecWorld, "Server leaderboard", false,
                "Turns on server leaderboard. Off is the game's own way. This is a server setting.");
            LeaderboardKey = Config.Bind(SecWorld, "Leaderboard key", KeyboardShortcut.Empty,
                "The key for leaderboard. Empty turns the key off.");
            DiplomacyKey = Config.Bind(SecWorld, "Diplomacy key", KeyboardShortcut.Empty,
                "The key for diplomacy. Empty turns the key off.");
        }

        private void BindSettingsBuilding()
        {
            WorkbenchExtensionRangeMultiplier = Range(SecBuild, "Workbench extension range multiplier", 1f, 1f, 10f,
                "Multiplies workbench extension range. 1 is the game's own. This is a server setting.");
            NoDoubleTapDodgeWhileBuilding = Own(Config.Bind(SecBuild, "No double tap dodge while building", false,
                "Turns on no double tap dodge while building. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FreeBuilding = Bind(SecBuild, "Free building", false,
                "Turns on free building. Off is the game's own way. This is a server setting.");
            IgnoreStability = Bind(SecBuild, "Ignore stability", false,
                "Turns on ignore stability. Off is the game's own way. This is a server setting.");
            BuildInDungeons = Bind(SecBuild, "Build in dungeons", false,
                "Turns on build in dungeons. Off is the game's own way. This is a server setting.");
            BuildRangeMultiplier = Bind(SecBuild, "Build range multiplier", 1f,
                "Multiplies build range. 1 is the game's own. This is a server setting.");
            WorldGridOnGround = Own(Config.Bind(SecBuild, "World grid on ground", false,
                "Turns on world grid on ground. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            OreSupportKey = Config.Bind(SecBuild, "Ore support key", KeyboardShortcut.Empty,
                "The key for ore support. Empty turns the key off.");
            HammerRepairsShipsAnywhere = Bind(SecBuild, "Hammer repairs ships anywhere", false,
                "Turns on hammer repairs ships anywhere. Off is the game's own way. This is a server setting.");
            BoatRepairNeedsWorkbench = Bind(SecBuild, "Boat repair needs workbench", false,
                "Turns on boat repair needs workbench. Off is the game's own way. This is a server setting.");
            CultivatorClearsWild = Bind(SecBuild, "Cultivator clears wild", false,
                "Turns on cultivator clears wild. Off is the game's own way. This is a server setting.");
            GlassAndRoundPiecesEnabled = Bind(SecBuild, "Glass and round pieces enabled", false,
                "Turns on glass and round pieces enabled. Off is the game's own way. This is a server setting.");
            DvergrAndMarblePiecesEnabled = Bind(SecBuild, "Dvergr and marble pieces enabled", false,
                "Turns on dvergr and marble pieces enabled. Off is the game's own way. This is a server setting.");
            AreaRepairRadius = Bind(SecBuild, "Area repair radius", 0f,
                "Sets area repair radius (0 is the default). This is a server setting.");
            BuildCameraAllowed = Bind(SecBuild, "Build camera allowed", false,
                "Turns on build camera allowed. Off is the game's own way. This is a server setting.");
            BuildCameraPlacement = Bind(SecBuild, "Build camera placement", false,
                "Turns on build camera placement. Off is the game's own way. This is a server setting.");
            BuildCameraReach = Bind(SecBuild, "Build camera reach", 0f,
                "Sets build camera reach (0 is the default). This is a server setting.");
            GroundCollectEnabled = Bind(SecBuild, "Ground collect enabled", false,
                "Turns on ground collect enabled. Off is the game's own way. This is a server setting.");
            GroundCollectRange = Bind(SecBuild, "Ground collect range", 0f,
                "Sets ground collect range (0 is the default). This is a server setting.");
            GroundCollectOnlyHeld = Bind(SecBuild, "Ground collect only held", false,
                "Turns on ground collect only held. Off is the game's own way. This is a server setting.");
            GroundCollectDelay = Bind(SecBuild, "Ground collect delay", 0f,
                "Sets ground collect delay (0 is the default). This is a server setting.");
            BuildCameraDistance = Bind(SecBuild, "Build camera distance", 0f,
                "Sets build camera distance (0 is the default). This is a server setting.");
            BuildCameraSpeed = Bind(SecBuild, "Build camera speed", 0f,
                "Sets build camera speed (0 is the default). This is a server setting.");
            BuildCameraWheelTurns = Own(Config.Bind(SecBuild, "Build camera wheel turns", false,
                "Turns on build camera wheel turns. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoeRadiusMultiplier = Range(SecBuild, "Hoe radius multiplier", 1f, 1f, 10f,
                "Multiplies hoe radius. 1 is the game's own. This is a server setting.");
            WorldGridEnabled = Bind(SecBuild, "World grid enabled", false,
                "Turns on world grid enabled. Off is the game's own way. This is a server setting.");
            WorldGridSize = Config.Bind(SecBuild, "World grid size", 1f, new ConfigDescription(
                "Sets world grid size (1 is the default).",
                new AcceptableValueRange<float>(0.25f, 8f)));
            CropGridSize = Config.Bind(SecBuild, "Crop grid size", 1f, new ConfigDescription(
                "Sets crop grid size (1 is the default).",
                new AcceptableValueRange<float>(0.25f, 4f)));
            WorldGridKey = Config.Bind(SecBuild, "World grid key", KeyboardShortcut.Empty,
                "The key for world grid. Empty turns the key off.");
            WorldGridSizeKey = Config.Bind(SecBuild, "World grid size key", KeyboardShortcut.Empty,
                "The key for world grid size. Empty turns the key off.");
            ZoneBordersEnabled = Bind(SecBuild, "Zone borders enabled", false,
                "Turns on zone borders enabled. Off is the game's own way. This is a server setting.");
            ZoneBordersKey = Config.Bind(SecBuild, "Zone borders key", KeyboardShortcut.Empty,
                "The key for zone borders. Empty turns the key off.");
            SquareGroundTools = Bind(SecBuild, "Square ground tools", false,
                "Turns on square ground tools. Off is the game's own way. This is a server setting.");
            ResetGroundEnabled = Bind(SecBuild, "Reset ground enabled", false,
                "Turns on reset ground enabled. Off is the game's own way. This is a server setting.");
            GroundHigherKey = Config.Bind(SecBuild, "Ground higher key", KeyboardShortcut.Empty,
                "The key for ground higher. Empty turns the key off.");
            GroundLowerKey = Config.Bind(SecBuild, "Ground lower key", KeyboardShortcut.Empty,
                "The key for ground lower. Empty turns the key off.");
            GroundHeightStep = Config.Bind(SecBuild, "Ground height step", 0.25f, new ConfigDescription(
                "Sets ground height step (0.25 is the default).",
                new AcceptableValueRange<float>(0.01f, 2f)));
            ExcavationEnabled = Bind(SecBuild, "Excavation enabled", false,
                "Turns on excavation enabled. Off is the game's own way. This is a server setting.");
            ExcavationMaxSize = Range(SecBuild, "Excavation max size", 100f, 4f, 100f,
                "Sets excavation max size (100 is the default). This is a server setting.");
            ExcavationMaxDepth = Range(SecBuild, "Excavation max depth", 8f, 8f, 30f,
                "Sets excavation max depth (8 is the default). This is a server setting.");
            TerrainHeightLimit = Bind(SecBuild, "Terrain height limit", 0f,
                "Sets terrain height limit (0 is the default). This is a server setting.");
            SeaLevelOffset = Range(SecBuild, "Sea level offset", 0f, -4f, 4f,
                "Sets sea level offset (0 is the default). This is a server setting.");
            ShoreWaveTaper = Range(SecBuild, "Shore wave taper", 0f, 0f, 20f,
                "Sets shore wave taper (0 is the default). This is a server setting.");
            WaveRiseLimit = Range(SecBuild, "Wave rise limit", 0f, 0f, 8f,
                "Sets wave rise limit (0 is the default). This is a server setting.");
            WaveFallLimit = Range(SecBuild, "Wave fall limit", 0f, 0f, 8f,
                "Sets wave fall limit (0 is the default). This is a server setting.");
            ExcavationKey = Config.Bind(SecBuild, "Excavation key", KeyboardShortcut.Empty,
                "The key for excavation. Empty turns the key off.");
            ExcavationRotateLeftKey = Config.Bind(SecBuild, "Excavation rotate left key", KeyboardShortcut.Empty,
                "The key for excavation rotate left. Empty turns the key off.");
            ExcavationRotateRightKey = Config.Bind(SecBuild, "Excavation rotate right key", KeyboardShortcut.Empty,
                "The key for excavation rotate right. Empty turns the key off.");
            ExtraSnapPointsMode = Own(Config.Bind(SecBuild, "Extra snap points mode", "Off",
                "Sets extra snap points mode. On a server that controls player options, the server's value is used while you are connected."), "Off");
            SignSnapPointsEnabled = Bind(SecBuild, "Sign snap points enabled", false,
                "Turns on sign snap points enabled. Off is the game's own way. This is a server setting.");
            TargetSnapPointsEnabled = Bind(SecBuild, "Target snap points enabled", false,
                "Turns on target snap points enabled. Off is the game's own way. This is a server setting.");
            TargetSnapPointKey = Config.Bind(SecBuild, "Target snap point key", KeyboardShortcut.Empty,
                "The key for target snap point. Empty turns the key off.");
            FreeRotationEnabled = Bind(SecBuild, "Free rotation enabled", false,
                "Turns on free rotation enabled. Off is the game's own way. This is a server setting.");
            RotationStep = Bind(SecBuild, "Rotation step", 0f,
                "Sets rotation step (0 is the default). This is a server setting.");
            TiltForwardKey = Config.Bind(SecBuild, "Tilt forward key", KeyboardShortcut.Empty,
                "The key for tilt forward. Empty turns the key off.");
            TiltBackKey = Config.Bind(SecBuild, "Tilt back key", KeyboardShortcut.Empty,
                "The key for tilt back. Empty turns the key off.");
            RollLeftKey = Config.Bind(SecBuild, "Roll left key", KeyboardShortcut.Empty,
                "The key for roll left. Empty turns the key off.");
            RollRightKey = Config.Bind(SecBuild, "Roll right key", KeyboardShortcut.Empty,
                "The key for roll right. Empty turns the key off.");
            ResetRotationKey = Config.Bind(SecBuild, "Reset rotation key", KeyboardShortcut.Empty,
                "The key for reset rotation. Empty turns the key off.");
            ArrowsPassThroughCages = Bind(SecBuild, "Arrows pass through cages", false,
                "Turns on arrows pass through cages. Off is the game's own way. This is a server setting.");
            SmallerCrouchBody = Bind(SecBuild, "Smaller crouch body", false,
                "Turns on smaller crouch body. Off is the game's own way. This is a server setting.");
            AreaWiderKey = Config.Bind(SecBuild, "Area wider key", KeyboardShortcut.Empty,
                "The key for area wider. Empty turns the key off.");
            AreaNarrowerKey = Config.Bind(SecBuild, "Area narrower key", KeyboardShortcut.Empty,
                "The key for area narrower. Empty turns the key off.");
            AreaLongerKey = Config.Bind(SecBuild, "Area longer key", KeyboardShortcut.Empty,
                "The key for area longer. Empty turns the key off.");
            AreaShorterKey = Config.Bind(SecBuild, "Area shorter key", KeyboardShortcut.Empty,
                "The key for area shorter. Empty turns the key off.");
            AreaSideKey = Config.Bind(SecBuild, "Area side key", KeyboardShortcut.Empty,
                "The key for area side. Empty turns the key off.");
            ShowAreaSize = Own(Config.Bind(SecBuild, "Show area size", false,
                "Turns on show area size. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            WorkbenchRangeMultiplier = Bind(SecBuild, "Workbench range multiplier", 1f,
                "Multiplies workbench range. 1 is the game's own. This is a server setting.");
            StationsAnywhere = Bind(SecBuild, "Stations anywhere", false,
                "Turns on stations anywhere. Off is the game's own way. This is a server setting.");
            BuildingsDecayInRain = Bind(SecBuild, "Buildings decay in rain", false,
                "Turns on buildings decay in rain. Off is the game's own way. This is a server setting.");
            RainWearMultiplier = Bind(SecBuild, "Rain wear multiplier", 1f,
                "Multiplies rain wear. 1 is the game's own. This is a server setting.");
            WaterproofEnabled = Bind(SecBuild, "Waterproof enabled", false,
                "Turns on waterproof enabled. Off is the game's own way. This is a server setting.");
            WaterproofHolds = Bind(SecBuild, "Waterproof holds", false,
                "Turns on waterproof holds. Off is the game's own way. This is a server setting.");
            WaterproofCost = Bind(SecBuild, "Waterproof cost", 1,
                "Sets waterproof cost (1 is the default). This is a server setting.");
            WaterproofKey = Config.Bind(SecBuild, "Waterproof key", KeyboardShortcut.Empty,
                "The key for waterproof. Empty turns the key off.");
            AutoDoorOpen = Bind(SecBuild, "Auto door open", false,
                "Turns on auto door open. Off is the game's own way. This is a server setting.");
            AutoDoorRange = Bind(SecBuild, "Auto door range", 2.5f,
                "Sets auto door range (2.5 is the default). This is a server setting.");
            AutoDoorClose = Bind(SecBuild, "Auto door close", false,
                "Turns on auto door close. Off is the game's own way. This is a server setting.");
            AutoDoorCloseDelay = Bind(SecBuild, "Auto door close delay", 3f,
                "Sets auto door close delay (3 is the default). This is a server setting.");
            DoubleDoors = Bind(SecBuild, "Double doors", false,
                "Turns on double doors. Off is the game's own way. This is a server setting.");
            WardRangeMultiplier = Range(SecBuild, "Ward range multiplier", 1f, 0.5f, 10f,
                "Multiplies ward range. 1 is the game's own. This is a server setting.");
            SupporterNames = Bind(SecBuild, "Supporter names", false,
                "Turns on supporter names. Off is the game's own way. This is a server setting.");
            BuildAreaWidth = Bind(SecBuild, "Build area width", 0,
                "Sets build area width (0 is the default). This is a server setting.");
            BuildAreaLength = Bind(SecBuild, "Build area length", 0,
                "Sets build area length (0 is the default). This is a server setting.");
            TerrainAreaWidth = Bind(SecBuild, "Terrain area width", 0,
                "Sets terrain area width (0 is the default). This is a server setting.");
            TerrainAreaLength = Bind(SecBuild, "Terrain area length", 0,
                "Sets terrain area length (0 is the default). This is a server setting.");
            PlantAnythingEnabled = Bind(SecBuild, "Plant anything enabled", false,
                "Turns on plant anything enabled. Off is the game's own way. This is a server setting.");
            RainCropBoost = Bind(SecBuild, "Rain crop boost", 0f,
                "Sets rain crop boost (0 is the default). This is a server setting.");
            SmokePassesOpenPieces = Bind(SecBuild, "Smoke passes open pieces", false,
                "Turns on smoke passes open pieces. Off is the game's own way. This is a server setting.");
            StructuralSupportMultiplier = Range(SecBuild, "Structural support multiplier", 1f, 1f, 5f,
                "Multiplies structural support. 1 is the game's own. This is a server setting.");
            PlanModeKey = Config.Bind(SecBuild, "Plan mode key", KeyboardShortcut.Empty,
                "The key for plan mode. Empty turns the key off.");
            HoverStatsPieces = Own(Config.Bind(SecBuild, "Hover stats pieces", false,
                "Turns on hover stats pieces. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            BuildCameraKey = Config.Bind(SecBuild, "Build camera key", KeyboardShortcut.Empty,
                "The key for build camera. Empty turns the key off.");
            HudLayoutSnap = Config.Bind(SecBuild, "HUD layout snap", false,
                "Turns on hUD layout snap. Off is the game's own way.");
            TurnLeftKey = Config.Bind(SecBuild, "Turn left key", KeyboardShortcut.Empty,
                "The key for turn left. Empty turns the key off.");
            TurnRightKey = Config.Bind(SecBuild, "Turn right key", KeyboardShortcut.Empty,
                "The key for turn right. Empty turns the key off.");
        }

        private void BindSettingsProduction()
        {
            PlainCraftingWindow = Config.Bind(SecCraft, "Plain crafting window", false,
                "Turns on plain crafting window. Off is the game's own way.");
            RemoveWithoutStation = Bind(SecCraft, "Remove without station", false,
                "Turns on remove without station. Off is the game's own way. This is a server setting.");
            SmelterSpeedMultiplier = Bind(SecCraft, "Smelter speed multiplier", 1f,
                "Multiplies smelter speed. 1 is the game's own. This is a server setting.");
            FermenterSpeedMultiplier = Bind(SecCraft, "Fermenter speed multiplier", 1f,
                "Multiplies fermenter speed. 1 is the game's own. This is a server setting.");
            BeehiveSpeedMultiplier = Bind(SecCraft, "Beehive speed multiplier", 1f,
                "Multiplies beehive speed. 1 is the game's own. This is a server setting.");
            BeehiveHoneyMultiplier = Bind(SecCraft, "Beehive honey multiplier", 1,
                "Multiplies beehive honey. 1 is the game's own. This is a server setting.");
            BeehiveCapacity = Bind(SecCraft, "Beehive capacity", 4,
                "Sets beehive capacity (4 is the default). This is a server setting.");
            FireplaceFuelMultiplier = Bind(SecCraft, "Fireplace fuel multiplier", 1f,
                "Multiplies fireplace fuel. 1 is the game's own. This is a server setting.");
            InfiniteFireplaceFuel = Bind(SecCraft, "Infinite fireplace fuel", false,
                "Turns on infinite fireplace fuel. Off is the game's own way. This is a server setting.");
            QuickFillStations = Bind(SecCraft, "Quick fill stations", false,
                "Turns on quick fill stations. Off is the game's own way. This is a server setting.");
            CropsNeedRoom = Bind(SecCraft, "Crops need room", false,
                "Turns on crops need room. Off is the game's own way. This is a server setting.");
            TreeReplanting = Bind(SecCraft, "Tree replanting", false,
                "Turns on tree replanting. Off is the game's own way. This is a server setting.");
            TreeReplantChance = Bind(SecCraft, "Tree replant chance", 100,
                "Sets tree replant chance (100 is the default). This is a server setting.");
            TreeReplantTrigger = Bind(SecCraft, "Tree replant trigger", "",
                "Sets tree replant trigger (empty is the game's own). This is a server setting.");
            TreeReplantDelayMinutes = Bind(SecCraft, "Tree replant delay minutes", 0,
                "Sets tree replant delay minutes (0 is the default). This is a server setting.");
            ExtraRecipesEnabled = Bind(SecCraft, "Extra recipes enabled", false,
                "Turns on extra recipes enabled. Off is the game's own way. This is a server setting.");
            HideSkyTree = Own(Config.Bind(SecCraft, "Hide sky tree", false,
                "Turns on hide sky tree. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            RecipeDiscovery = Bind(SecCraft, "Recipe discovery", "",
                "Sets recipe discovery (empty is the game's own). This is a server setting.");
            ResourceYieldMultiplier = Bind(SecCraft, "Resource yield multiplier", 1f,
                "Multiplies resource yield. 1 is the game's own. This is a server setting.");
            PickupYieldMultiplier = Bind(SecCraft, "Pickup yield multiplier", 1f,
                "Multiplies pickup yield. 1 is the game's own. This is a server setting.");
            CreatureLootMultiplier = Bind(SecCraft, "Creature loot multiplier", 1f,
                "Multiplies creature loot. 1 is the game's own. This is a server setting.");
            AllTamesCanFollow = Bind(SecCraft, "All tames can follow", false,
                "Turns on all tames can follow. Off is the game's own way. This is a server setting.");
            MultiCraftAmount = Bind(SecCraft, "Multi craft amount", 0,
                "Sets multi craft amount (0 is the default). This is a server setting.");
            RepairEverythingAtOnce = Bind(SecCraft, "Repair everything at once", false,
                "Turns on repair everything at once. Off is the game's own way. This is a server setting.");
            ItemDurabilityLossMultiplier = Bind(SecCraft, "Item durability loss multiplier", 1f,
                "Multiplies item durability loss. 1 is the game's own. This is a server setting.");
            GearBreaksAtZero = Bind(SecCraft, "Gear breaks at zero", false,
                "Turns on gear breaks at zero. Off is the game's own way. This is a server setting.");
            BrokenGearMaterialReturn = Bind(SecCraft, "Broken gear material return", 0,
                "Sets broken gear material return (0 is the default). This is a server setting.");
            RepairCost = Bind(SecCraft, "Repair cost", 0f,
                "Sets repair cost (0 is the default). This is a server setting.");
            ForgeKeepsGear = Bind(SecCraft, "Forge keeps gear", false,
                "Turns on forge keeps gear. Off is the game's own way. This is a server setting.");
            ForgeSureIdols = Range(SecCraft, "Forge sure idols", 0, 0, 10,
                "Sets forge sure idols (0 is the default). This is a server setting.");
            ForgeChanceMultiplier = Range(SecCraft, "Forge chance multiplier", 1f, 0.1f, 1f,
                "Multiplies forge chance. 1 is the game's own. This is a server setting.");
            CraftingQueueAmount = Range(SecCraft, "Crafting queue amount", 1, 1, 100,
                "Sets crafting queue amount (1 is the default). This is a server setting.");
            ToolsNeverWearOut = Bind(SecCraft, "Tools never wear out", false,
                "Turns on tools never wear out. Off is the game's own way. This is a server setting.");
            ToolsCostNoStamina = Bind(SecCraft, "Tools cost no stamina", false,
                "Turns on tools cost no stamina. Off is the game's own way. This is a server setting.");
            ExtraUpgradeLevels = Bind(SecCraft, "Extra upgrade levels", 0,
                "Sets extra upgrade levels (0 is the default). This is a server setting.");
            RepairOnOpeningAStation = Bind(SecCraft, "Repair on opening a station", false,
                "Turns on repair on opening a station. Off is the game's own way. This is a server setting.");
            TamingRopesEnabled = Bind(SecCraft, "Taming ropes enabled", false,
                "Turns on taming ropes enabled. Off is the game's own way. This is a server setting.");
            PlantingRowLength = Bind(SecCraft, "Planting row length", 0,
                "Sets planting row length (0 is the default). This is a server setting.");
            CropGrowTimes = Bind(SecCraft, "Crop grow times", "",
                "Sets crop grow times (empty is the game's own). This is a server setting.");
            BushRegrowTimes = Bind(SecCraft, "Bush regrow times", "",
                "Sets bush regrow times (empty is the game's own). This is a server setting.");
            PlantingRowWidth = Bind(SecCraft, "Planting row width", 0,
                "Sets planting row width (0 is the default). This is a server setting.");
            SmelterOutput = Bind(SecCraft, "Smelter output", 0,
                "Sets smelter output (0 is the default). This is a server setting.");
            BronzePerCraft = Bind(SecCraft, "Bronze per craft", 0,
                "Sets bronze per craft (0 is the default). This is a server setting.");
            PlantGrowTimeMultiplier = Bind(SecCraft, "Plant grow time multiplier", 1f,
                "Multiplies plant grow time. 1 is the game's own. This is a server setting.");
            BeehiveCropBoost = Bind(SecCraft, "Beehive crop boost", 0f,
                "Sets beehive crop boost (0 is the default). This is a server setting.");
            BeehivePollinationRange = Bind(SecCraft, "Beehive pollination range", 10f,
                "Sets beehive pollination range (10 is the default). This is a server setting.");
            ShowBeehivePollinationRange = Own(Config.Bind(SecCraft, "Show beehive pollination range", false,
                "Turns on show beehive pollination range. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FireNeedsOpenSpace = Bind(SecCraft, "Fire needs open space", 1f,
                "Sets fire needs open space (1 is the default). This is a server setting.");
            SmokeSize = Bind(SecCraft, "Smoke size", 1f,
                "Sets smoke size (1 is the default). This is a server setting.");
            TamingTimeMultiplier = Bind(SecCraft, "Taming time multiplier", 1f,
                "Multiplies taming time. 1 is the game's own. This is a server setting.");
            AnimalFoodAttractionRange = Bind(SecCraft, "Animal food attraction range", 1f,
                "Sets animal food attraction range (1 is the default). This is a server setting.");
            TamePantryRange = Bind(SecCraft, "Tame pantry range", 0f,
                "Sets tame pantry range (0 is the default). This is a server setting.");
            CropsGrowAnywhere = Bind(SecCraft, "Crops grow anywhere", false,
                "Turns on crops grow anywhere. Off is the game's own way. This is a server setting.");
            ExtraCropBiomes = Bind(SecCraft, "Extra crop biomes", "",
                "Sets extra crop biomes (empty is the game's own). This is a server setting.");
            EnchantRerollKey = Config.Bind(SecCraft, "Enchant reroll key", KeyboardShortcut.Empty,
                "The key for enchant reroll. Empty turns the key off.");
            EnchantRaiseKey = Config.Bind(SecCraft, "Enchant raise key", KeyboardShortcut.Empty,
                "The key for enchant raise. Empty turns the key off.");
            EnchantCleanseKey = Config.Bind(SecCraft, "Enchant cleanse key", KeyboardShortcut.Empty,
                "The key for enchant cleanse. Empty turns the key off.");
            EnchantFocusKey = Config.Bind(SecCraft, "Enchant focus key", KeyboardShortcut.Empty,
                "The key for enchant focus. Empty turns the key off.");
            ObliteratorYieldMultiplier = Range(SecCraft, "Obliterator yield multiplier", 1, 1, 10,
                "Multiplies obliterator yield. 1 is the game's own. This is a server setting.");
            ObliteratorPassiveMode = Bind(SecCraft, "Obliterator passive mode", "",
                "Sets obliterator passive mode (empty is the game's own). This is a server setting.");
            ObliteratorPassiveItems = Bind(SecCraft, "Obliterator passive items", "",
                "Sets obliterator passive items (empty is the game's own). This is a server setting.");
            ObliteratorShrineRange = Bind(SecCraft, "Obliterator shrine range", 0f,
                "Sets obliterator shrine range (0 is the default). This is a server setting.");
            UpgradeTreeKey = Config.Bind(SecCraft, "Upgrade tree key", KeyboardShortcut.Empty,
                "The key for upgrade tree. Empty turns the key off.");
        }

        private void BindSettingsCombat()
        {
            WeaponsInWater = Bind(SecCombat, "Weapons in water", false,
                "Turns on weapons in water. Off is the game's own way. This is a server setting.");
            EnemyHealthMultiplier = Bind(SecCombat, "Enemy health multiplier", 1f,
                "Multiplies enemy health. 1 is the game's own. This is a server setting.");
            EnemyDamageMultiplier = Bind(SecCombat, "Enemy damage multiplier", 1f,
                "Multiplies enemy damage. 1 is the game's own. This is a server setting.");
            PlayerDamageMultiplier = Bind(SecCombat, "Player damage multiplier", 1f,
                "Multiplies player damage. 1 is the game's own. This is a server setting.");
            HrodvitnirDrawsBlood = Own(Config.Bind(SecCombat, "Hrodvitnir draws blood", false,
                "Turns on hrodvitnir draws blood. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            DualWieldEnabled = Bind(SecCombat, "Dual wield enabled", false,
                "Turns on dual wield enabled. Off is the game's own way. This is a server setting.");
            FlashbangsEnabled = Bind(SecCombat, "Flashbangs enabled", false,
                "Turns on flashbangs enabled. Off is the game's own way. This is a server setting.");
            FlashbangStrength = Config.Bind(SecCombat, "Flashbang strength", 1f,
                "Sets flashbang strength (1 is the default).");
            FlashbangDaze = Bind(SecCombat, "Flashbang daze", 0f,
                "Sets flashbang daze (0 is the default). This is a server setting.");
            FlashbangDazeBosses = Bind(SecCombat, "Flashbang daze bosses", false,
                "Turns on flashbang daze bosses. Off is the game's own way. This is a server setting.");
            DualWieldTwoHanded = Bind(SecCombat, "Dual wield two handed", false,
                "Turns on dual wield two handed. Off is the game's own way. This is a server setting.");
            DualWieldPickaxes = Bind(SecCombat, "Dual wield pickaxes", false,
                "Turns on dual wield pickaxes. Off is the game's own way. This is a server setting.");
            DualWieldDamageMultiplier = Bind(SecCombat, "Dual wield damage multiplier", 1f,
                "Multiplies dual wield damage. 1 is the game's own. This is a server setting.");
            DualWieldStaminaMultiplier = Bind(SecCombat, "Dual wield stamina multiplier", 1f,
                "Multiplies dual wield stamina. 1 is the game's own. This is a server setting.");
            ShieldFollowsWeapon = Bind(SecCombat, "Shield follows weapon", false,
                "Turns on shield follows weapon. Off is the game's own way. This is a server setting.");
            AxeCombosOnTrees = Bind(SecCombat, "Axe combos on trees", false,
                "Turns on axe combos on trees. Off is the game's own way. This is a server setting.");
            KeepCrossbowsLoaded = Bind(SecCombat, "Keep crossbows loaded", false,
                "Turns on keep crossbows loaded. Off is the game's own way. This is a server setting.");
            SlopeCombatHelp = Bind(SecCombat, "Slope combat help", false,
                "Turns on slope combat help. Off is the game's own way. This is a server setting.");
            OffHandKey = Config.Bind(SecCombat, "Off hand key", KeyboardShortcut.Empty,
                "The key for off hand. Empty turns the key off.");
            WeaponReadoutEnabled = Own(Config.Bind(SecCombat, "Weapon readout enabled", false,
                "Turns on weapon readout enabled. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            WeaponReadoutPosition = Own(Config.Bind(SecCombat, "Weapon readout position", "Right of crosshair",
                "Sets weapon readout position. On a server that controls player options, the server's value is used while you are connected."), "Right of crosshair");
            WeaponReadoutAcross = Config.Bind(SecCombat, "Weapon readout across", 0f,
                "Sets weapon readout across (0 is the default).");
            WeaponReadoutUp = Config.Bind(SecCombat, "Weapon readout up", 0f,
                "Sets weapon readout up (0 is the default).");
            AmmoSwitchKey = Config.Bind(SecCombat, "Ammo switch key", KeyboardShortcut.Empty,
                "The key for ammo switch. Empty turns the key off.");
            LootingSkillEnabled = Bind(SecCombat, "Looting skill enabled", false,
                "Turns on looting skill enabled. Off is the game's own way. This is a server setting.");
            LootingBonusAt100 = Range(SecCombat, "Looting bonus at 100", 0, 0, 200,
                "Sets looting bonus at 100 (0 is the default). This is a server setting.");
            LootingOnTamed = Bind(SecCombat, "Looting on tamed", 0f,
                "Sets looting on tamed (0 is the default). This is a server setting.");
            LootingOnWild = Bind(SecCombat, "Looting on wild", 0f,
                "Sets looting on wild (0 is the default). This is a server setting.");
            LootingOnHumanoids = Bind(SecCombat, "Looting on humanoids", 0f,
                "Sets looting on humanoids (0 is the default). This is a server setting.");
            LootingKnifeBonus = Range(SecCombat, "Looting knife bonus", 0, 0, 200,
                "Adds this much looting knife. 0 is the game's own. This is a server setting.");
            HuntingSkillEnabled = Bind(SecCombat, "Hunting skill enabled", false,
                "Turns on hunting skill enabled. Off is the game's own way. This is a server setting.");
            HuntingGlowAllowed = Bind(SecCombat, "Hunting glow allowed", false,
                "Turns on hunting glow allowed. Off is the game's own way. This is a server setting.");
            HuntingGlowRange = Bind(SecCombat, "Hunting glow range", 0f,
                "Sets hunting glow range (0 is the default). This is a server setting.");
            CreatureStarChanceMultiplier = Bind(SecCombat, "Creature star chance multiplier", 1f,
                "Multiplies creature star chance. 1 is the game's own. This is a server setting.");
            FallDamageMultiplier = Range(SecCombat, "Fall damage multiplier", 1f, 0f, 5f,
                "Multiplies fall damage. 1 is the game's own. This is a server setting.");
            FallDamageCap = Bind(SecCombat, "Fall damage cap", 0,
                "Sets fall damage cap (0 is the default). This is a server setting.");
            NewSettingsStartOff = Bind(SecCombat, "New settings start off", false,
                "Turns on new settings start off. Off is the game's own way. This is a server setting.");
            InstantEnemyLoot = Bind(SecCombat, "Instant enemy loot", false,
                "Turns on instant enemy loot. Off is the game's own way. This is a server setting.");
            HolsterWeaponPositions = Own(Config.Bind(SecCombat, "Holster weapon positions", false,
                "Turns on holster weapon positions. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            CarriedWeaponsOnBody = Own(Config.Bind(SecCombat, "Carried weapons on body", false,
                "Turns on carried weapons on body. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            TransmogKey = Config.Bind(SecCombat, "Transmog key", KeyboardShortcut.Empty,
                "The key for transmog. Empty turns the key off.");
            AmmoSlot = Own(Config.Bind(SecCombat, "Ammo slot", false,
                "Turns on ammo slot. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        private void BindSettingsCompanions()
        {
            CompanionLimit = Bind(SecContent, "Companion limit", 1,
                "Sets companion limit (1 is the default). This is a server setting.");
            CompanionLimitPerKind = Bind(SecContent, "Companion limit per kind", 0,
                "Sets companion limit per kind (0 is the default). This is a server setting.");
            DismissOneCompanion = Bind(SecContent, "Dismiss one companion", false,
                "Turns on dismiss one companion. Off is the game's own way. This is a server setting.");
            CompanionHealthMultiplier = Bind(SecContent, "Companion health multiplier", 1f,
                "Multiplies companion health. 1 is the game's own. This is a server setting.");
            CompanionLevel = Bind(SecContent, "Companion level", 1,
                "Sets companion level (1 is the default). This is a server setting.");
            CompanionGear = Bind(SecContent, "Companion gear", "",
                "Sets companion gear (empty is the game's own). This is a server setting.");
            CompanionRecallDistance = Bind(SecContent, "Companion recall distance", 0f,
                "Sets companion recall distance (0 is the default). This is a server setting.");
            CompanionScaleToSkill = Bind(SecContent, "Companion scale to skill", false,
                "Turns on companion scale to skill. Off is the game's own way. This is a server setting.");
            CompanionBowsFollowSkill = Bind(SecContent, "Companion bows follow skill", false,
                "Turns on companion bows follow skill. Off is the game's own way. This is a server setting.");
            CompanionMinimumStrength = Bind(SecContent, "Companion minimum strength", 1f,
                "Sets companion minimum strength (1 is the default). This is a server setting.");
            GathererReach = Bind(SecContent, "Gatherer reach", 0f,
                "Sets gatherer reach (0 is the default). This is a server setting.");
            GathererChestRange = Bind(SecContent, "Gatherer chest range", 0f,
                "Sets gatherer chest range (0 is the default). This is a server setting.");
            GathererStacksOntoMatchingChests = Bind(SecContent, "Gatherer stacks onto matching chests", false,
                "Turns on gatherer stacks onto matching chests. Off is the game's own way. This is a server setting.");
            GathererCombatStrength = Bind(SecContent, "Gatherer combat strength", 1f,
                "Sets gatherer combat strength (1 is the default). This is a server setting.");
            BuilderWorkRange = Bind(SecContent, "Builder work range", 0f,
                "Sets builder work range (0 is the default). This is a server setting.");
            CompanionsEnabled = Bind(SecContent, "Companions enabled", false,
                "Turns on companions enabled. Off is the game's own way. This is a server setting.");
            HealerCompanion = Bind(SecContent, "Healer companion", false,
                "Turns on healer companion. Off is the game's own way. This is a server setting.");
            HealerHealAmount = Bind(SecContent, "Healer heal amount", 0f,
                "Sets healer heal amount (0 is the default). This is a server setting.");
            HealerHealSeconds = Bind(SecContent, "Healer heal seconds", 0f,
                "Sets healer heal seconds (0 is the default). This is a server setting.");
            HealerHealRange = Bind(SecContent, "Healer heal range", 0f,
                "Sets healer heal range (0 is the default). This is a server setting.");
            HealerHealsToFull = Bind(SecContent, "Healer heals to full", false,
                "Turns on healer heals to full. Off is the game's own way. This is a server setting.");
            HealerHealExtraSeconds = Bind(SecContent, "Healer heal extra seconds", 0f,
                "Sets healer heal extra seconds (0 is the default). This is a server setting.");
            CompanionBody = Bind(SecContent, "Companion body", "",
                "Sets companion body (empty is the game's own). This is a server setting.");
            CompanionCombatLog = Own(Config.Bind(SecContent, "Companion combat log", false,
                "Turns on companion combat log. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            BuilderPlansEnabled = Bind(SecContent, "Builder plans enabled", false,
                "Turns on builder plans enabled. Off is the game's own way. This is a server setting.");
            GathererIgnoreList = Bind(SecContent, "Gatherer ignore list", "",
                "Sets gatherer ignore list (empty is the game's own). This is a server setting.");
            GathererLeavesAnimalFood = Bind(SecContent, "Gatherer leaves animal food", false,
                "Turns on gatherer leaves animal food. Off is the game's own way. This is a server setting.");
            CompanionsLeaveTrays = Bind(SecContent, "Companions leave trays", false,
                "Turns on companions leave trays. Off is the game's own way. This is a server setting.");
            CompanionTalk = Own(Config.Bind(SecContent, "Companion talk", "Normal",
                "Sets companion talk. On a server that controls player options, the server's value is used while you are connected."), "Normal");
            BuildersLoadKilns = Bind(SecContent, "Builders load kilns", false,
                "Turns on builders load kilns. Off is the game's own way. This is a server setting.");
            GuardRadius = Bind(SecContent, "Guard radius", 0f,
                "Sets guard radius (0 is the default). This is a server setting.");
            GuardLeash = Bind(SecContent, "Guard leash", 0f,
                "Sets guard leash (0 is the default). This is a server setting.");
            FeederRange = Range(SecContent, "Feeder range", 20f, 5f, 50f,
                "Sets feeder range (20 is the default). This is a server setting.");
            FeederLook = Bind(SecContent, "Feeder look", "Table",
                "Sets feeder look. This is a server setting.");
            CompanionUnstuck = Bind(SecContent, "Companion unstuck", false,
                "Turns on companion unstuck. Off is the game's own way. This is a server setting.");
            CompanionRetreatHealth = Bind(SecContent, "Companion retreat health", 0f,
                "Sets companion retreat health (0 is the default). This is a server setting.");
            CompanionSmartFight = Bind(SecContent, "Companion smart fight", false,
                "Turns on companion smart fight. Off is the game's own way. This is a server setting.");
            CompanionFoodDurationMultiplier = Bind(SecContent, "Companion food duration multiplier", 1f,
                "Multiplies companion food duration. 1 is the game's own. This is a server setting.");
            CompanionLevelsEnabled = Bind(SecContent, "Companion levels enabled", false,
                "Turns on companion levels enabled. Off is the game's own way. This is a server setting.");
            CompanionXpMultiplier = Bind(SecContent, "Companion XP multiplier", 1f,
                "Multiplies companion XP. 1 is the game's own. This is a server setting.");
            CompanionMaxLevel = Bind(SecContent, "Companion max level", 0,
                "Sets companion max level (0 is the default). This is a server setting.");
            CompanionGearByLevel = Bind(SecContent, "Companion gear by level", false,
                "Turns on companion gear by level. Off is the game's own way. This is a server setting.");
            CompanionKeepLevels = Bind(SecContent, "Companion keep levels", false,
                "Turns on companion keep levels. Off is the game's own way. This is a server setting.");
            CompanionKeepGear = Bind(SecContent, "Companion keep gear", false,
                "Turns on companion keep gear. Off is the game's own way. This is a server setting.");
            CompanionNameFilter = Bind(SecContent, "Companion name filter", false,
                "Turns on companion name filter. Off is the game's own way. This is a server setting.");
            CompanionDeathXpLoss = Bind(SecContent, "Companion death XP loss", 0,
                "Sets companion death XP loss (0 is the default). This is a server setting.");
            CookStockTarget = Bind(SecContent, "Cook stock target", 10,
                "Sets cook stock target (10 is the default). This is a server setting.");
            CookOrders = Bind(SecContent, "Cook orders", false,
                "Turns on cook orders. Off is the game's own way. This is a server setting.");
            AlchemistJob = Bind(SecContent, "Alchemist job", false,
                "Turns on alchemist job. Off is the game's own way. This is a server setting.");
            GuardPatrols = Bind(SecContent, "Guard patrols", false,
                "Turns on guard patrols. Off is the game's own way. This is a server setting.");
            GuardWatchSeconds = Bind(SecContent, "Guard watch seconds", 0,
                "Sets guard watch seconds (0 is the default). This is a server setting.");
            GathererCarts = Bind(SecContent, "Gatherer carts", false,
                "Turns on gatherer carts. Off is the game's own way. This is a server setting.");
            CompanionCrew = Bind(SecContent, "Companion crew", false,
                "Turns on companion crew. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsContainers()
        {
            CraftFromNearbyChests = Bind(SecChests, "Craft from nearby chests", false,
                "Turns on craft from nearby chests. Off is the game's own way. This is a server setting.");
            ChestSearchRange = Bind(SecChests, "Chest search range", 20f,
                "Sets chest search range (20 is the default). This is a server setting.");
            StationsUseNearbyChests = Bind(SecChests, "Stations use nearby chests", false,
                "Turns on stations use nearby chests. Off is the game's own way. This is a server setting.");
            StationChestTypes = Bind(SecChests, "StationChestTypes", "",
                "Sets stationChestTypes (empty is the game's own). This is a server setting.");
            WoodChestSize = Bind(SecChests, "Wood chest size", "",
                "Sets wood chest size (empty is the game's own). This is a server setting.");
            PersonalChestSize = Bind(SecChests, "Personal chest size", "",
                "Sets personal chest size (empty is the game's own). This is a server setting.");
            ReinforcedChestSize = Bind(SecChests, "Reinforced chest size", "",
                "Sets reinforced chest size (empty is the game's own). This is a server setting.");
            BlackMetalChestSize = Bind(SecChests, "Black metal chest size", "",
                "Sets black metal chest size (empty is the game's own). This is a server setting.");
            BarrelSize = Bind(SecChests, "Barrel size", "",
                "Sets barrel size (empty is the game's own). This is a server setting.");
            CartSize = Bind(SecChests, "Cart size", "",
                "Sets cart size (empty is the game's own). This is a server setting.");
            ReinforcedChestEnabled = Bind(SecChests, "Reinforced chest enabled", false,
                "Turns on reinforced chest enabled. Off is the game's own way. This is a server setting.");
            QuickStackRange = Bind(SecChests, "Quick stack range", 0f,
                "Sets quick stack range (0 is the default). This is a server setting.");
            SmeltersFillChests = Bind(SecChests, "Smelters fill chests", false,
                "Turns on smelters fill chests. Off is the game's own way. This is a server setting.");
            SmelterChestRange = Range(SecChests, "Smelter chest range", 10f, 5f, 50f,
                "Sets smelter chest range (10 is the default). This is a server setting.");
            SharedChestsEnabled = Bind(SecChests, "Shared chests enabled", false,
                "Turns on shared chests enabled. Off is the game's own way. This is a server setting.");
            ChestSnapPointsEnabled = Bind(SecChests, "Chest snap points enabled", false,
                "Turns on chest snap points enabled. Off is the game's own way. This is a server setting.");
            TamesEatFromChests = Bind(SecChests, "Tames eat from chests", false,
                "Turns on tames eat from chests. Off is the game's own way. This is a server setting.");
            QuickStackKey = Config.Bind(SecChests, "Quick stack key", KeyboardShortcut.Empty,
                "The key for quick stack. Empty turns the key off.");
            QuickStackOnlyWhenOpen = Own(Config.Bind(SecChests, "Quick stack only when open", false,
                "Turns on quick stack only when open. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickStackHotbar = Own(Config.Bind(SecChests, "Quick stack hotbar", false,
                "Turns on quick stack hotbar. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            SortKey = Config.Bind(SecChests, "Sort key", KeyboardShortcut.Empty,
                "The key for sort. Empty turns the key off.");
            FavouriteItems = Bind(SecChests, "Favourite items", false,
                "Turns on favourite items. Off is the game's own way. This is a server setting.");
            FavouriteItemKey = Config.Bind(SecChests, "Favourite item key", KeyboardShortcut.Empty,
                "The key for favourite item. Empty turns the key off.");
            TrashItemKey = Config.Bind(SecChests, "Trash item key", KeyboardShortcut.Empty,
                "The key for trash item. Empty turns the key off.");
            RecycleItemKey = Config.Bind(SecChests, "Recycle item key", KeyboardShortcut.Empty,
                "The key for recycle item. Empty turns the key off.");
            RecyclingEnabled = Bind(SecChests, "Recycling enabled", false,
                "Turns on recycling enabled. Off is the game's own way. This is a server setting.");
            StoreAllKey = Config.Bind(SecChests, "Store all key", KeyboardShortcut.Empty,
                "The key for store all. Empty turns the key off.");
            RestockKey = Config.Bind(SecChests, "Restock key", KeyboardShortcut.Empty,
                "The key for restock. Empty turns the key off.");
            RestockFoodTo = Own(Config.Bind(SecChests, "Restock food to", 0,
                "Sets restock food to (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0);
            HouseChests = Bind(SecChests, "House chests", false,
                "Turns on house chests. Off is the game's own way. This is a server setting.");
            TidyHouseKey = Config.Bind(SecChests, "Tidy house key", KeyboardShortcut.Empty,
                "The key for tidy house. Empty turns the key off.");
            ChestsPassToNeighbours = Bind(SecChests, "Chests pass to neighbours", false,
                "Turns on chests pass to neighbours. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsSailing()
        {
            SeaSerpentAlert = Own(Config.Bind("10 - Sailing", "Sea serpent alert", false,
                "Turns on sea serpent alert. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            SeeThroughSails = Own(Config.Bind("10 - Sailing", "See through sails", 0f,
                "Sets see through sails (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0f);
            SailingZoomOut = Own(Config.Bind("10 - Sailing", "Sailing zoom out", 0f,
                "Sets sailing zoom out (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0f);
        }

        private void BindSettingsCraftingAndInventory()
        {
            ArmourDurabilityLossMultiplier = Bind("9 - Crafting and inventory", "Armour durability loss multiplier", 1f,
                "Multiplies armour durability loss. 1 is the game's own. This is a server setting.");
            ExtraInventoryRows = Bind("9 - Crafting and inventory", "Extra inventory rows", 0,
                "Sets extra inventory rows (0 is the default). This is a server setting.");
            Transmog = Bind("9 - Crafting and inventory", "Transmog", false,
                "Turns on transmog. Off is the game's own way. This is a server setting.");
            TransmogOnlyForAllies = Bind("9 - Crafting and inventory", "Transmog only for allies", false,
                "Turns on transmog only for allies. Off is the game's own way. This is a server setting.");
            WeaponTransmog = Bind("9 - Crafting and inventory", "Weapon transmog", false,
                "Turns on weapon transmog. Off is the game's own way. This is a server setting.");
            EquipmentAndQuickSlotsAllowed = Bind("9 - Crafting and inventory", "Equipment and quick slots allowed", false,
                "Turns on equipment and quick slots allowed. Off is the game's own way. This is a server setting.");
            EquipmentAndQuickSlots = Own(Config.Bind("9 - Crafting and inventory", "Equipment and quick slots", false,
                "Turns on equipment and quick slots. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FoodSlots = Own(Config.Bind("9 - Crafting and inventory", "Food slots", 3, new ConfigDescription(
                "Sets food slots (3 is the default). On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 3))), 3);
            TrashItems = Bind("9 - Crafting and inventory", "Trash items", false,
                "Turns on trash items. Off is the game's own way. This is a server setting.");
            RecycleReturn = Bind("9 - Crafting and inventory", "Recycle return", 0f,
                "Sets recycle return (0 is the default). This is a server setting.");
            RestockAmmoTo = Own(Config.Bind("9 - Crafting and inventory", "Restock ammo to", 0,
                "Sets restock ammo to (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0);
            RestockOnlyFavourites = Own(Config.Bind("9 - Crafting and inventory", "Restock only favourites", false,
                "Turns on restock only favourites. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            SortBy = Own(Config.Bind("9 - Crafting and inventory", "Sort by", "Type",
                "Sets sort by. On a server that controls player options, the server's value is used while you are connected."), "Type");
            StorageButtons = Own(Config.Bind("9 - Crafting and inventory", "Storage buttons", false,
                "Turns on storage buttons. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            TrashRecycles = Bind("9 - Crafting and inventory", "Trash recycles", false,
                "Turns on trash recycles. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsFeatures()
        {
            LootChestsPerPlayer = Bind("0 - Features", "Loot chests per player", false,
                "Turns on loot chests per player. Off is the game's own way. This is a server setting.");
            StepAsideForOtherMods = Own(Config.Bind("0 - Features", "Step aside for other mods", false,
                "Turns on step aside for other mods. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            NeverStepAsideFor = Own(Config.Bind("0 - Features", "Never step aside for", "",
                "Sets never step aside for (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            CompanionJobs = Bind("0 - Features", "Companion jobs", false,
                "Turns on companion jobs. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsDiscord()
        {
            DiscordWebhookUrl = Config.Bind(SecDiscord, "Discord webhook URL", "",
                "Sets discord webhook URL (empty is the game's own).");
            DiscordJoins = Config.Bind(SecDiscord, "Discord joins", false,
                "Turns on discord joins. Off is the game's own way.");
            DiscordBosses = Config.Bind(SecDiscord, "Discord bosses", false,
                "Turns on discord bosses. Off is the game's own way.");
            DiscordDeaths = Config.Bind(SecDiscord, "Discord deaths", false,
                "Turns on discord deaths. Off is the game's own way.");
            DiscordMilestones = Config.Bind(SecDiscord, "Discord milestones", false,
                "Turns on discord milestones. Off is the game's own way.");
            DiscordOnlineMinutes = Config.Bind(SecDiscord, "Discord online minutes", 0, new ConfigDescription(
                "Sets discord online minutes (0 is the default).",
                new AcceptableValueRange<int>(0, 1440)));
            DiscordServerName = Config.Bind(SecDiscord, "Discord server name", "",
                "Sets discord server name (empty is the game's own).");
        }
    }
}
