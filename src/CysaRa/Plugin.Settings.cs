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
                "While a pickaxe is in hand, the ore deposit you look at shows how each piece is held up: green on the ground, amber held by its neighbours, red hanging from nothing. On a server that controls player options, the server's value is used while you are connected."), false);
            PaintRoadKey = Config.Bind(SecQoL, "Paint road key", KeyboardShortcut.Empty,
                "Hold this key on a carried map to paint roads on it. Empty turns the key off.");
            PlacedPickablesNotFarmable = Bind(SecQoL, "Placed pickables not farmable", false,
                "Turns on placed pickables not farmable. Off is the game's own way. This is a server setting.");
            TieredPortalGlow = Own(Config.Bind(SecQoL, "Tiered portal glow", 1f, new ConfigDescription(
                "How bright the glow of tiered portals is (0.25 to 5). 1 is as made. On a server that controls player options, the server's value is used while you are connected.",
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
                "Using a portal opens a list of the portals in the world to choose where you go; Alt and use keeps the game's own rename. This is a server setting.");
            HuntingGlow = Own(Config.Bind(SecQoL, "Hunting glow", false,
                "With the Hunting skill, creatures you can hunt nearby glow so you can find them. On a server that controls player options, the server's value is used while you are connected."), false);
            HuntingGlowStrength = Own(Config.Bind(SecQoL, "Hunting glow strength", 1f,
                "Sets hunting glow strength (1 is the default). On a server that controls player options, the server's value is used while you are connected."), 1f);
            BreedingLimitMultiplier = Bind(SecQoL, "Breeding limit multiplier", 1f,
                "Multiplies breeding limit. 1 is the game's own. This is a server setting.");
            CartHitchEnabled = Bind(SecQoL, "Cart hitch enabled", false,
                "Lets you hitch a nearby cart with the cart hitch key, without walking into its shafts. This is a server setting.");
            CartHitchRange = Range(SecQoL, "Cart hitch range", 5f, 2f, 10f,
                "How far, in metres, the cart hitch key reaches for a cart (2 to 10). This is a server setting.");
            CartHitchKey = Config.Bind(SecQoL, "Cart hitch key", KeyboardShortcut.Empty,
                "The key that hitches or unhitches a cart near you. Empty turns the key off.");
            SaddleSeatHeight = Own(Config.Bind(SecQoL, "Saddle seat height", 0f,
                "Sets saddle seat height (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0f);
            SkipIntroEnabled = Config.Bind(SecQoL, "Skip intro", false,
                "Turns on skip intro enabled. Off is the game's own way.");
            ThemedTitleScreen = Config.Bind(SecQoL, "Themed title screen", false,
                "Shows CysaRa's own picture behind the title screen.");
            YuleTitleScreen = Config.Bind(SecQoL, "Yule title screen", false,
                "Turns on yule title screen. Off is the game's own way.");
            KeepAchievements = Config.Bind(SecQoL, "Keep achievements", false,
                "Turns on keep achievements. Off is the game's own way.");
            DetailedLog = Config.Bind(SecQoL, "Detailed log", false,
                "Writes every repeated line to the log instead of only the first of each kind. Useful when reporting a problem.");
            DeathCounterEnabled = Own(Config.Bind(SecQoL, "Death counter", false,
                "Counts your deaths and shows the count on the HUD. On a server that controls player options, the server's value is used while you are connected."), false);
            ClockHudEnabled = Own(Config.Bind(SecQoL, "Clock", false,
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
            ShowMeadLine = Own(Config.Bind(SecQoL, "Show the mead line", false,
                "Turns on show mead line. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowGuideHint = Own(Config.Bind(SecQoL, "Show the guide hint on join", false,
                "Turns on show guide hint. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowFeatureHints = Own(Config.Bind(SecQoL, "Show feature hints", false,
                "Turns on show feature hints. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            NorseMeanings = Own(Config.Bind(SecQoL, "Norse meanings", false,
                "Writes the meaning of CysaRa's Norse names beside them in brackets, in your language, map pins too. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowGrowTimers = Own(Config.Bind(SecQoL, "Show grow timers", false,
                "Crops, saplings, fermenters and stations show how long they still need when you look at them. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowTamingProgress = Own(Config.Bind(SecQoL, "Show taming progress", false,
                "A creature being tamed shows how far its taming has come when you look at it. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowBreedingStatus = Own(Config.Bind(SecQoL, "Show breeding status", false,
                "Tame creatures show whether they can breed and how near they are to it when you look at them. On a server that controls player options, the server's value is used while you are connected."), false);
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
                "Adds a search box to the crafting window to find a recipe by name. On a server that controls player options, the server's value is used while you are connected."), false);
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
                "How many of the items a chest holds most of show when you look at it (0 to 5). 0 shows only how full it is. On a server that controls player options, the server's value is used while you are connected.",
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
            HudLayoutEnabled = Config.Bind(SecQoL, "Move HUD pieces", false,
                "Lets you move the parts of the HUD where you want them with the HUD layout key.");
            HudLayoutKey = Config.Bind(SecQoL, "HUD layout key", KeyboardShortcut.Empty,
                "The key that opens the HUD layout editor, to move the parts of the HUD. Empty turns the key off.");
            RadialMenuPage = Own(Config.Bind(SecQoL, "Radial menu page", false,
                "Turns on radial menu page. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            PanelScaleSetting = Config.Bind(SecQoL, "Panel scale", 0f,
                "Sets panel scale setting (0 is the default).");
            HudBarLongest = Config.Bind(SecQoL, "HUD bar longest", 0f,
                "Sets hUD bar longest (0 is the default).");
            RadialMenuExtras = Config.Bind(SecQoL, "Radial menu extras", "",
                "Sets radial menu extras (empty is the game's own).");
            RadialMenuAllowedMethods = Bind(SecQoL, "Radial menu allowed methods", "",
                "Sets radial menu allowed methods (empty is the game's own). This is a server setting.");
            AdminPanelSteamIds = Bind(SecQoL, "Admin panel Steam IDs", "",
                "Steam IDs, apart by commas, of the admins who may change this server's CysaRa settings from the admin panel. Empty lets everyone on adminlist.txt change them. This is a server setting.");
            CarriedWeaponsOnBody = Own(Config.Bind(SecQoL, "Carried weapons on the body", false,
                "Turns on carried weapons on body. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            DoubleTapDodge = Bind(SecQoL, "Double tap to dodge", false,
                "Tapping a direction key twice quickly dodges that way. This is a server setting.");
            HideSkyTree = Own(Config.Bind(SecQoL, "Hide the sky tree", false,
                "Turns on hide sky tree. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HolsterWeaponPositions = Own(Config.Bind(SecQoL, "Holstered weapon positions", false,
                "Turns on holster weapon positions. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsPieces = Own(Config.Bind(SecQoL, "Hover stats build pieces", false,
                "Turns on hover stats pieces. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            LetStaffHelp = Bind(SecQoL, "Let CysaRa staff help here", false,
                "Lets CysaRa's staff (Hallvard Stone, Brironor and TorraRex) count as admins on this server while they play here, so they can help. This is a server setting.");
            PortalPickerOnUse = Own(Config.Bind(SecQoL, "Portal picker on E", false,
                "Using a portal opens the destination picker; with this off, the picker opens with Alt and use instead. On a server that controls player options, the server's value is used while you are connected."), false);
            MapShipsAndPortals = Bind(SecQoL, "Ships and portals on the map", false,
                "Turns on map ships and portals. Off is the game's own way. This is a server setting.");
            ShowAreaSize = Own(Config.Bind(SecQoL, "Show area size while building", false,
                "Turns on show area size. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            TamesEatFromChests = Bind(SecQoL, "Tames eat from nearby chests", false,
                "Hungry tame creatures eat food from chests near them. This is a server setting.");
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
                "Health comes back a little every moment instead of in a lump every ten seconds, as the game does. This is a server setting.");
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
            UnderwaterDiving = Bind(SecPlayer, "Underwater diving", false,
                "Lets players dive under water with the dive key and swim there while their breath lasts. This is a server setting.");
            DivingBreathSeconds = Bind(SecPlayer, "Diving breath seconds", 45f,
                "How many seconds a player can hold their breath under water while diving. This is a server setting.");
            DiveKey = Config.Bind(SecPlayer, "Dive key", KeyboardShortcut.Empty,
                "The key for dive. Empty turns the key off.");
            DodgeKey = Config.Bind(SecPlayer, "Dodge key", KeyboardShortcut.Empty,
                "The key for dodge. Empty turns the key off.");
            NoDoubleTapDodgeForMe = Config.Bind(SecPlayer, "No double tap dodge for me", false,
                "Turns on no double tap dodge for me. Off is the game's own way.");
            UseItemsInWater = Bind(SecPlayer, "Use items in water", false,
                "Lets players eat, drink and use items while swimming in deep water. Off refuses them there, as the game does. This is a server setting.");
            StaminaCostMultiplier = Bind(SecPlayer, "Stamina cost multiplier", 1f,
                "Multiplies the stamina every action costs: 0.5 halves it, 0 makes every action free. 1 is the game's own. This is a server setting.");
            RunSpeedMultiplier = Bind(SecPlayer, "Run speed multiplier", 1f,
                "Multiplies run speed. 1 is the game's own. This is a server setting.");
            PathSpeedMultiplier = Bind(SecPlayer, "Path speed multiplier", 1f,
                "Multiplies path speed. 1 is the game's own. This is a server setting.");
            WetEffect = Bind(SecPlayer, "Wet effect", "",
                "What being wet does: No penalty keeps the wet status but takes away its penalty, Never applied means you never get wet. Empty is the game's own. This is a server setting.");
            ArmourNeverSlowsYou = Bind(SecPlayer, "Armour never slows you", false,
                "Armour never lowers your movement speed. This is a server setting.");
            FlowingWaterEnabled = Bind(SecPlayer, "Flowing water", false,
                "Adds flowing water: water sources you place run downhill and spread over the ground, filling hollows. This is a server setting.");
            SkillXpMultiplier = Bind(SecPlayer, "Skill XP multiplier", 1f,
                "Multiplies skill XP. 1 is the game's own. This is a server setting.");
            NewSkillsEnabled = Bind(SecPlayer, "New skills enabled", false,
                "Adds CysaRa's own skills (mining, foraging, sailing, packhorse, breathing and others), which rise as you use them and help what they name. This is a server setting.");
            NewSkillStrength = Range(SecPlayer, "New skill strength", 1f, 0.25f, 3f,
                "Sets new skill strength (1 is the default). This is a server setting.");
            MountWhistleKey = Config.Bind(SecPlayer, "Mount whistle key", KeyboardShortcut.Empty,
                "The key for mount whistle. Empty turns the key off.");
            CrouchHeight = Bind(SecPlayer, "Crouch height", 0f,
                "Sets crouch height (0 is the default). This is a server setting.");
            WaterWorkedOutBy = Bind(SecPlayer, "Water worked out by", "",
                "Sets water worked out by (empty is the game's own). This is a server setting.");
            FoodDurationMultiplier = Bind(SecPlayer, "Food duration multiplier", 1f,
                "Multiplies how long food lasts: 2 makes each meal last twice as long. 1 is the game's own. This is a server setting.");
            FoodStatsMultiplier = Range(SecPlayer, "Food stats multiplier", 1f, 0.1f, 3f,
                "Multiplies food stats. 1 is the game's own. This is a server setting.");
            ShowEverySkill = Own(Config.Bind(SecPlayer, "Show every skill from the start", false,
                "Turns on show every skill. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickFood1Key = Config.Bind(SecPlayer, "Quick food 1 key", KeyboardShortcut.Empty,
                "The key that eats the food in your first food slot. Empty turns the key off.");
            QuickFood2Key = Config.Bind(SecPlayer, "Quick food 2 key", KeyboardShortcut.Empty,
                "The key that eats the food in your second food slot. Empty turns the key off.");
            QuickFood3Key = Config.Bind(SecPlayer, "Quick food 3 key", KeyboardShortcut.Empty,
                "The key that eats the food in your third food slot. Empty turns the key off.");
            SmallerCrouchBody = Bind(SecPlayer, "Smaller body when crouching", false,
                "Turns on smaller crouch body. Off is the game's own way. This is a server setting.");
            WeaponsInWater = Bind(SecPlayer, "Weapons in water", false,
                "Lets players keep their weapons and tools in hand while swimming in deep water. This is a server setting.");
        }

        private void BindSettingsWorld()
        {
            PortalsCarryEverything = Bind(SecWorld, "Portals carry everything", false,
                "Portals let every item through, ores and metals too, except those named in Items portals never carry. This is a server setting.");
            DayLengthSeconds = Bind(SecWorld, "Day length seconds", 0,
                "Sets day length seconds (0 is the default). This is a server setting.");
            WorldSaveIntervalMinutes = Bind(SecWorld, "World save interval minutes", 0,
                "Sets world save interval minutes (0 is the default). This is a server setting.");
            NoFloatingOre = Bind(SecWorld, "No floating ore", false,
                "When part of an ore deposit is mined away, the pieces left hanging from nothing break off and drop, instead of floating in the air. This is a server setting.");
            FlametalNeverSinks = Bind(SecWorld, "Flametal ore never sinks", false,
                "Turns on flametal never sinks. Off is the game's own way. This is a server setting.");
            ServerLogsToKeep = Bind(SecWorld, "Server logs to keep", 0,
                "Sets server logs to keep (0 is the default). This is a server setting.");
            MistlandsMist = Bind(SecWorld, "Mistlands mist", 1f,
                "Sets mistlands mist (1 is the default). This is a server setting.");
            MapOnlyAtTables = Bind(SecWorld, "Map only at cartography tables", false,
                "Turns on map only at tables. Off is the game's own way. This is a server setting.");
            CarriedMapRoads = Bind(SecWorld, "Paint roads on carried maps", false,
                "Turns on carried map roads. Off is the game's own way. This is a server setting.");
            VehiclesComeApartWithCargo = Bind(SecWorld, "Vehicles come apart with cargo", false,
                "Turns on vehicles come apart with cargo. Off is the game's own way. This is a server setting.");
            EverythingFloats = Bind(SecWorld, "Everything floats", false,
                "Every item dropped in water floats, not only those the game lets float. This is a server setting.");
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
                "Lets players be warned when a sea serpent comes within Sea serpent alert range of them at sea. This is a server setting.");
            SeaSerpentAlertRange = Bind(SecWorld, "Sea serpent alert range", 80f,
                "How near, in metres, a sea serpent comes before the sea serpent alert warns you. This is a server setting.");
            SailingSkillEnabled = Bind(SecWorld, "Sailing skill enabled", false,
                "Turns on sailing skill enabled. Off is the game's own way. This is a server setting.");
            ExploreRadiusSea = Bind(SecWorld, "Explore radius sea", 1f,
                "Sets explore radius sea (1 is the default). This is a server setting.");
            ExploreRadiusLand = Bind(SecWorld, "Explore radius on land", 1f,
                "Sets explore radius land (1 is the default). This is a server setting.");
            WishboneFindTargets = Bind(SecWorld, "Wishbone find targets", "",
                "Sets wishbone find targets (empty is the game's own). This is a server setting.");
            WishboneReach = Bind(SecWorld, "Wishbone reach", 0f,
                "Sets wishbone reach (0 is the default). This is a server setting.");
            WishboneTargetKey = Config.Bind(SecWorld, "Wishbone target key", KeyboardShortcut.Empty,
                "The key for wishbone target. Empty turns the key off.");
            TieredPortalsEnabled = Bind(SecWorld, "Tiered portals enabled", false,
                "Adds portals of higher tiers, built from better materials, each tier bringing perks of its own that show when you look at it. This is a server setting.");
            SilverPortalFollowsItsTier = Bind(SecWorld, "Silver portal follows its tier", false,
                "The silver portal carries metals and ores, as its tier allows, even when portals otherwise do not. This is a server setting.");
            WaterFlowSeconds = Bind(SecWorld, "Water flow seconds", 0f,
                "How many seconds flowing water takes to spread one step. 0 keeps the built-in speed. This is a server setting.");
            WaterCellsPerSource = Bind(SecWorld, "Water cells per source", 200,
                "How much water one flowing water source can spread, in cells. This is a server setting.");
            WaterSpreadDistance = Bind(SecWorld, "Water spread distance", 0,
                "Sets water spread distance (0 is the default). This is a server setting.");
            WaterCellsInWorld = Bind(SecWorld, "Water cells in world", 5000,
                "The most cells of flowing water the whole world can hold at once. This is a server setting.");
            WaterSourcesPerPlayer = Bind(SecWorld, "Water sources per player", 10,
                "How many flowing water sources each player may place. This is a server setting.");
            WaterfallsEnabled = Bind(SecWorld, "Waterfalls enabled", false,
                "Turns on waterfalls enabled. Off is the game's own way. This is a server setting.");
            WaterfallMaxDrop = Range(SecWorld, "Waterfall max drop", 40f, 5f, 100f,
                "The furthest, in metres, a waterfall falls (5 to 100). This is a server setting.");
            TamesFollowThroughPortals = Bind(SecWorld, "Tames follow through portals", false,
                "Tames that follow you go through a portal with you. This is a server setting.");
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
                "Each trip through a portal takes this percent of every item kind you carry that a portal would not let through (0 to 90). 0 takes nothing. This is a server setting.");
            PortalTollFreeItems = Bind(SecWorld, "Portal toll free items", "",
                "Sets portal toll free items (empty is the game's own). This is a server setting.");
            ItemsPortalsNeverCarry = Bind(SecWorld, "Items portals never carry", "",
                "Sets items portals never carry (empty is the game's own). This is a server setting.");
            CartsThroughPortals = Bind(SecWorld, "Carts through portals", false,
                "A cart you pull goes through a portal with you. This is a server setting.");
            EnemiesAtPortals = Bind(SecWorld, "Enemies at portals", "",
                "Sets enemies at portals (empty is the game's own). This is a server setting.");
            PortalPerksFollowTiers = Bind(SecWorld, "Portal perks follow tiers", false,
                "Each tier of portal brings its own perks (carts, tames, lower toll and faster travel), shown when you look at it. This is a server setting.");
            FasterPortalTravel = Bind(SecWorld, "Faster portal travel", "Off",
                "Shortens the fade and the wait at the far side of a portal trip: Quick for every portal, By portal tier more for higher tiers, Off is the game's own. This is a server setting.");
            PortalStations = Bind(SecWorld, "Portal stations", "Off",
                "Off is the game's own. Stations adds a portal tier that works as a station; Stations and travel stone adds the travel stone too, which takes you home. This is a server setting.");
            TravelStoneCooldown = Range(SecWorld, "Travel stone cooldown", 15, 1, 240,
                "How many minutes the travel stone waits after taking you home before it works again (1 to 240). This is a server setting.");
            ServerListEnabled = Config.Bind(SecWorld, "Server list enabled", false,
                "Turns on server list enabled. Off is the game's own way.");
            ServerListName = Config.Bind(SecWorld, "Server list name", "",
                "Sets server list name (empty is the game's own).");
            ServerListAddress = Config.Bind(SecWorld, "Server list address", "",
                "Sets server list address (empty is the game's own).");
            ServerListDescription = Config.Bind(SecWorld, "Server list description", "",
                "Sets server list description (empty is the game's own).");
            SagaStonesEnabled = Bind(SecWorld, "Saga stones enabled", false,
                "Puts saga stones around the world, old places that tell a tale in the saga book and have something to find. This is a server setting.");
            WorldFindsEnabled = Bind(SecWorld, "World finds enabled", false,
                "Puts things to find around the world, shown in the saga book once found. This is a server setting.");
            ServerControlsPlayerOptions = Bind(SecWorld, "Server controls player options", false,
                "On a server, players' own options follow the values in this server's file while they are connected, except those the server lets them choose for themselves. This is a server setting.");
            PlayersChooseTheirOwn = Bind(SecWorld, "Players choose their own", "",
                "Settings, by section/key apart by commas, that this server lets its players choose for themselves while the server controls player options. All lets them choose every player option. This is a server setting.");
            LockSettings = Bind(SecWorld, "Lock settings between updates", false,
                "Keeps every setting's value in cysara.lock.txt beside this file, so a setting an update adds or the file loses starts at the locked value instead of its default. This is a server setting.");
            AnimalGrowUpTimes = Bind(SecWorld, "Animal grow up times", "",
                "How long young animals take to grow up, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time (Boar=0.5) and +seconds adds to it (Wolf=+600). Kinds not listed keep the game's own time. This is a server setting.");
            TamingTimes = Bind(SecWorld, "Taming times", "",
                "Sets taming times (empty is the game's own). This is a server setting.");
            BreedingTimes = Bind(SecWorld, "Breeding times", "",
                "Sets breeding times (empty is the game's own). This is a server setting.");
            AdminPanelKey = Config.Bind(SecWorld, "Admin panel key", KeyboardShortcut.Empty,
                "The key that opens the admin panel, which shows what this world has switched on and lets admins change it. Empty turns the key off.");
            AdminPanelRemoteMods = Bind(SecWorld, "Admin panel remote mods", "",
                "Sets admin panel remote mods (empty is the game's own). This is a server setting.");
            AdminChangeLog = Bind(SecWorld, "Admin change log", false,
                "Turns on admin change log. Off is the game's own way. This is a server setting.");
            AdminDevcommands = Bind(SecWorld, "Admin devcommands", false,
                "Turns on admin devcommands. Off is the game's own way. This is a server setting.");
            AdminCommandsOff = Bind(SecWorld, "Admin commands off", "",
                "Sets admin commands off (empty is the game's own). This is a server setting.");
            AdminCommandsOnJoin = Config.Bind(SecWorld, "Admin commands on join", "",
                "Sets admin commands on join (empty is the game's own).");
            MapTeleportKey = Config.Bind(SecWorld, "Map teleport key", KeyboardShortcut.Empty,
                "The key for map teleport. Empty turns the key off.");
            CopyMapTableMarkers = Bind(SecWorld, "Copy map table markers", false,
                "Reading a map table also copies the markers others have written on it into your map. This is a server setting.");
            TakeOthersMapTableMarkers = Own(Config.Bind(SecWorld, "Take others map table markers", false,
                "Turns on take others map table markers. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            ServerLeaderboard = Bind(SecWorld, "Server leaderboard", false,
                "Keeps a leaderboard of what each player has done in this world, which everyone can open. This is a server setting.");
            LeaderboardKey = Config.Bind(SecWorld, "Leaderboard key", KeyboardShortcut.Empty,
                "The key that opens the server leaderboard. Empty turns the key off.");
            DiplomacyKey = Config.Bind(SecWorld, "Diplomacy key", KeyboardShortcut.Empty,
                "The key for diplomacy. Empty turns the key off.");
            RarityGlow = Own(Config.Bind(SecWorld, "Loot rarity glow", false,
                "Turns on rarity glow. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        private void BindSettingsBuilding()
        {
            WorkbenchExtensionRangeMultiplier = Range(SecBuild, "Workbench extension range multiplier", 1f, 1f, 10f,
                "Multiplies workbench extension range. 1 is the game's own. This is a server setting.");
            NoDoubleTapDodgeWhileBuilding = Own(Config.Bind(SecBuild, "No double tap dodge while building", false,
                "Turns on no double tap dodge while building. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FreeBuilding = Bind(SecBuild, "Free building", false,
                "Building pieces costs no materials and needs no workbench, and every piece can be placed and copied. Crafting still costs as usual. This is a server setting.");
            IgnoreStability = Bind(SecBuild, "Ignore stability", false,
                "Turns on ignore stability. Off is the game's own way. This is a server setting.");
            BuildInDungeons = Bind(SecBuild, "Build in dungeons", false,
                "Lets players build inside dungeons and other places where the game forbids it. This is a server setting.");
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
            AreaRepairRadius = Bind(SecBuild, "Area repair radius", 0f,
                "One repair with the hammer mends every damaged piece within this many metres. 0 repairs one piece at a time, as the game does. This is a server setting.");
            BuildCameraAllowed = Bind(SecBuild, "Build camera", false,
                "Lets players fly a free camera around their building with the build camera key, to look at it from anywhere. This is a server setting.");
            BuildCameraPlacement = Bind(SecBuild, "Build camera placement", false,
                "Lets you place and remove pieces while looking through the build camera. This is a server setting.");
            BuildCameraReach = Bind(SecBuild, "Build camera reach", 0f,
                "Sets build camera reach (0 is the default). This is a server setting.");
            GroundCollectRange = Bind(SecBuild, "Ground collect range", 0f,
                "Sets ground collect range (0 is the default). This is a server setting.");
            GroundCollectOnlyHeld = Bind(SecBuild, "Ground collect only held", false,
                "Turns on ground collect only held. Off is the game's own way. This is a server setting.");
            GroundCollectDelay = Bind(SecBuild, "Ground collect delay", 0f,
                "Sets ground collect delay (0 is the default). This is a server setting.");
            BuildCameraDistance = Bind(SecBuild, "Build camera distance", 0f,
                "How far, in metres, the build camera may move from your character. 0 sets no limit. This is a server setting.");
            BuildCameraSpeed = Bind(SecBuild, "Build camera speed", 0f,
                "Sets build camera speed (0 is the default). This is a server setting.");
            BuildCameraWheelTurns = Own(Config.Bind(SecBuild, "Build camera wheel turns pieces", false,
                "Turns on build camera wheel turns. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            HoeRadiusMultiplier = Range(SecBuild, "Hoe radius multiplier", 1f, 1f, 10f,
                "Multiplies how wide the hoe levels, raises and paints the ground (1 to 10). 1 is the game's own. This is a server setting.");
            WorldGridEnabled = Bind(SecBuild, "World grid enabled", false,
                "Lets players show a grid laid over the world with the world grid key, to line up pieces and ground work. This is a server setting.");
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
                "The key that shows and hides the borders of the world's zones on the ground. Empty turns the key off.");
            SquareGroundTools = Bind(SecBuild, "Hoe and cultivator work in squares", false,
                "The hoe and the cultivator work on a square instead of a circle, lined up with the world grid. This is a server setting.");
            ResetGroundEnabled = Bind(SecBuild, "Reset ground on the hoe", false,
                "Turns on reset ground enabled. Off is the game's own way. This is a server setting.");
            GroundHigherKey = Config.Bind(SecBuild, "Ground higher key", KeyboardShortcut.Empty,
                "The key for ground higher. Empty turns the key off.");
            GroundLowerKey = Config.Bind(SecBuild, "Ground lower key", KeyboardShortcut.Empty,
                "The key for ground lower. Empty turns the key off.");
            GroundHeightStep = Config.Bind(SecBuild, "Ground height step", 0.25f, new ConfigDescription(
                "Sets ground height step (0.25 is the default).",
                new AcceptableValueRange<float>(0.01f, 2f)));
            ExcavationMaxSize = Range(SecBuild, "Excavation max size", 100f, 4f, 100f,
                "The biggest room, in metres across, the excavation window can dig out at once (4 to 100). This is a server setting.");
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
                "The key that, with a pickaxe in hand, opens the excavation window to dig out a room. Empty turns the key off.");
            ExcavationRotateLeftKey = Config.Bind(SecBuild, "Excavation rotate left key", KeyboardShortcut.Empty,
                "The key for excavation rotate left. Empty turns the key off.");
            ExcavationRotateRightKey = Config.Bind(SecBuild, "Excavation rotate right key", KeyboardShortcut.Empty,
                "The key for excavation rotate right. Empty turns the key off.");
            ExtraSnapPointsMode = Own(Config.Bind(SecBuild, "Extra snap points mode", "Off",
                "Sets extra snap points mode. On a server that controls player options, the server's value is used while you are connected."), "Off");
            SignSnapPointsEnabled = Bind(SecBuild, "Sign snap points", false,
                "Signs, item stands and other wall pieces turn to face out of the wall they are aimed at, sit flush against it and line up with its snap points. Hold Alt to place them freely. This is a server setting.");
            TargetSnapPointsEnabled = Bind(SecBuild, "Target snap points enabled", false,
                "Lets you pick which snap point of the piece in your hand and of the piece you aim at join, with the target snap point key. This is a server setting.");
            TargetSnapPointKey = Config.Bind(SecBuild, "Target snap point key", KeyboardShortcut.Empty,
                "The key for target snap point. Empty turns the key off.");
            FreeRotationEnabled = Bind(SecBuild, "Free rotation enabled", false,
                "Lets you turn pieces by Rotation step instead of the game's fixed step, and tilt them on the other axes with a rotation gizmo while building. This is a server setting.");
            RotationStep = Bind(SecBuild, "Rotation step", 0f,
                "How many degrees one turn of the mouse wheel rotates a piece while Free rotation enabled is on (1 to 90). 0 keeps the game's 22.5. This is a server setting.");
            TiltForwardKey = Config.Bind(SecBuild, "Tilt forward key", KeyboardShortcut.Empty,
                "The key for tilt forward. Empty turns the key off.");
            TiltBackKey = Config.Bind(SecBuild, "Tilt back key", KeyboardShortcut.Empty,
                "The key for tilt back. Empty turns the key off.");
            RollLeftKey = Config.Bind(SecBuild, "Roll left key", KeyboardShortcut.Empty,
                "The key for roll left. Empty turns the key off.");
            RollRightKey = Config.Bind(SecBuild, "Roll right key", KeyboardShortcut.Empty,
                "The key for roll right. Empty turns the key off.");
            ResetRotationKey = Config.Bind(SecBuild, "Reset rotation key", KeyboardShortcut.Empty,
                "The key that turns the piece in your hand back to its first rotation. Empty turns the key off.");
            ArrowsPassThroughCages = Bind(SecBuild, "Arrows pass through cages", false,
                "Turns on arrows pass through cages. Off is the game's own way. This is a server setting.");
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
            WorkbenchRangeMultiplier = Bind(SecBuild, "Workbench range multiplier", 1f,
                "Multiplies workbench range. 1 is the game's own. This is a server setting.");
            StationsAnywhere = Bind(SecBuild, "Stations anywhere", false,
                "Turns on stations anywhere. Off is the game's own way. This is a server setting.");
            BuildingsDecayInRain = Bind(SecBuild, "Buildings decay in the rain", false,
                "Wooden pieces out in the rain, not under a roof, are worn down by it over time. Off spares them from the rain. This is a server setting.");
            RainWearMultiplier = Bind(SecBuild, "Rain wear multiplier", 1f,
                "Multiplies how fast rain wears down pieces left out in it. 1 is the game's own. This is a server setting.");
            WaterproofEnabled = Bind(SecBuild, "Waterproof pieces with tar or resin", false,
                "Turns on waterproof enabled. Off is the game's own way. This is a server setting.");
            WaterproofHolds = Bind(SecBuild, "Waterproof holds", false,
                "Turns on waterproof holds. Off is the game's own way. This is a server setting.");
            WaterproofCost = Bind(SecBuild, "Waterproof cost", 1,
                "Sets waterproof cost (1 is the default). This is a server setting.");
            WaterproofKey = Config.Bind(SecBuild, "Waterproof key", KeyboardShortcut.Empty,
                "The key for waterproof. Empty turns the key off.");
            AutoDoorOpen = Bind(SecBuild, "Doors open as you walk up", false,
                "Turns on auto door open. Off is the game's own way. This is a server setting.");
            AutoDoorRange = Bind(SecBuild, "Auto door range", 2.5f,
                "Sets auto door range (2.5 is the default). This is a server setting.");
            AutoDoorClose = Bind(SecBuild, "Doors close behind you", false,
                "Turns on auto door close. Off is the game's own way. This is a server setting.");
            AutoDoorCloseDelay = Bind(SecBuild, "Auto door close delay", 3f,
                "Sets auto door close delay (3 is the default). This is a server setting.");
            DoubleDoors = Bind(SecBuild, "Double doors", false,
                "Opening or closing one leaf of a pair of doors side by side swings the other leaf too. This is a server setting.");
            WardRangeMultiplier = Range(SecBuild, "Ward range multiplier", 1f, 0.5f, 10f,
                "Multiplies ward range. 1 is the game's own. This is a server setting.");
            SupporterNames = Bind(SecBuild, "Supporter names", false,
                "Places a mead stone at the start naming the people who support CysaRa (the hall of mead). This is a server setting.");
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
                "Makes healthy crops under open sky grow this much faster while it rains: 0.5 is half as fast again. 0 adds nothing. This is a server setting.");
            SmokePassesOpenPieces = Bind(SecBuild, "Smoke passes open pieces", false,
                "Turns on smoke passes open pieces. Off is the game's own way. This is a server setting.");
            StructuralSupportMultiplier = Range(SecBuild, "Structural support multiplier", 1f, 1f, 5f,
                "Multiplies structural support. 1 is the game's own. This is a server setting.");
            PlanModeKey = Config.Bind(SecBuild, "Plan mode key", KeyboardShortcut.Empty,
                "The key that switches plan mode on and off, to lay pieces down as plans. Empty turns the key off.");
            BuildCameraKey = Config.Bind(SecBuild, "Build camera key", KeyboardShortcut.Empty,
                "The key that switches the build camera on and off. Empty turns the key off.");
            HudLayoutSnap = Config.Bind(SecBuild, "HUD layout snap", false,
                "Turns on hUD layout snap. Off is the game's own way.");
            TurnLeftKey = Config.Bind(SecBuild, "Turn left key", KeyboardShortcut.Empty,
                "The key for turn left. Empty turns the key off.");
            TurnRightKey = Config.Bind(SecBuild, "Turn right key", KeyboardShortcut.Empty,
                "The key for turn right. Empty turns the key off.");
            HammerRemovesShipsAndCarts = Bind(SecBuild, "Hammer takes apart ships and carts", false,
                "Turns on hammer removes ships and carts. Off is the game's own way. This is a server setting.");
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
                "Fires, torches and braziers burn for ever without using fuel. This is a server setting.");
            QuickFillStations = Bind(SecCraft, "Quick fill stations", false,
                "Lets you fill a station with fuel and ore from your bag at once with the quick fill key. This is a server setting.");
            CropsNeedRoom = Bind(SecCraft, "Crops need room to be planted", false,
                "A crop can only be planted where it can grow: in a biome it grows in, under open sky and neither too hot nor too cold. The player is told why a spot is refused. This is a server setting.");
            TreeReplanting = Bind(SecCraft, "Felled trees replant themselves", false,
                "A felled tree leaves a sapling of its kind that grows into a new tree. This is a server setting.");
            TreeReplantChance = Bind(SecCraft, "Tree replant chance", 100,
                "The chance, in percent, that a felled tree leaves a sapling that grows again, when Felled trees replant themselves is on. This is a server setting.");
            TreeReplantTrigger = Bind(SecCraft, "Tree replant trigger", "",
                "When the sapling is planted: When the tree falls, or When the stump is cleared. Anything else plants at whichever comes first. This is a server setting.");
            TreeReplantDelayMinutes = Bind(SecCraft, "Tree replant delay minutes", 0,
                "How many minutes after a tree is felled its sapling is planted. 0 plants it at once. This is a server setting.");
            ExtraRecipesEnabled = Bind(SecCraft, "Extra recipes enabled", false,
                "Turns on extra recipes enabled. Off is the game's own way. This is a server setting.");
            RecipeDiscovery = Bind(SecCraft, "Recipe discovery", "",
                "Sets recipe discovery (empty is the game's own). This is a server setting.");
            ResourceYieldMultiplier = Bind(SecCraft, "Resource yield multiplier", 1f,
                "Multiplies resource yield. 1 is the game's own. This is a server setting.");
            PickupYieldMultiplier = Bind(SecCraft, "Pickup yield multiplier", 1f,
                "Multiplies pickup yield. 1 is the game's own. This is a server setting.");
            AllTamesCanFollow = Bind(SecCraft, "All tames can follow", false,
                "Any tame creature can be told to follow you or stay, not only those the game lets follow. This is a server setting.");
            MultiCraftAmount = Bind(SecCraft, "Multi craft amount", 0,
                "How many items holding the craft button makes at once (2 to 100). 0 keeps the game's own 5. This is a server setting.");
            RepairEverythingAtOnce = Bind(SecCraft, "Repair everything at once", false,
                "Turns on repair everything at once. Off is the game's own way. This is a server setting.");
            GearBreaksAtZero = Bind(SecCraft, "Gear breaks at zero", false,
                "Turns on gear breaks at zero. Off is the game's own way. This is a server setting.");
            BrokenGearMaterialReturn = Bind(SecCraft, "Broken gear material return", 0,
                "Sets broken gear material return (0 is the default). This is a server setting.");
            RepairCost = Bind(SecCraft, "Repair cost", 0f,
                "What repairing costs, as a share of the item's recipe (0 to 1). 0 repairs for free, as the game does. This is a server setting.");
            ForgeKeepsGear = Bind(SecCraft, "Forge keeps gear", false,
                "Turns on forge keeps gear. Off is the game's own way. This is a server setting.");
            ForgeSureIdols = Range(SecCraft, "Forge sure idols", 0, 0, 10,
                "Sets forge sure idols (0 is the default). This is a server setting.");
            ForgeChanceMultiplier = Range(SecCraft, "Forge chance multiplier", 1f, 0.1f, 1f,
                "Multiplies forge chance. 1 is the game's own. This is a server setting.");
            CraftingQueueAmount = Range(SecCraft, "Crafting queue amount", 1, 1, 100,
                "How many crafts you can queue at a station with one press (1 to 100). 1 is the game's own. This is a server setting.");
            ToolsNeverWearOut = Bind(SecCraft, "Tools never wear out", false,
                "Tools (axes, pickaxes, the hoe, hammer and cultivator) never lose durability. This is a server setting.");
            ToolsCostNoStamina = Bind(SecCraft, "Tools cost no stamina", false,
                "Swinging a tool (axe, pickaxe, hoe, hammer, cultivator) costs no stamina. This is a server setting.");
            ExtraUpgradeLevels = Bind(SecCraft, "Extra upgrade levels", 0,
                "Lets gear be upgraded this many levels past its highest quality in the game (at most 50), each level costing more. 0 keeps the game's own limit. This is a server setting.");
            RepairOnOpeningAStation = Bind(SecCraft, "Repair on opening a station", false,
                "Opening a crafting station repairs all the gear it can repair at once. This is a server setting.");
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
            BeehiveCropBoost = Bind(SecCraft, "Beehives speed up crops", 0f,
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
                "Crops can be planted and grow in every biome, and stand cold and heat there. This is a server setting.");
            ExtraCropBiomes = Bind(SecCraft, "Extra crop biomes", "",
                "Biomes, apart by commas, where every crop may also be planted and grow, on top of its own. Empty adds none. This is a server setting.");
            EnchantRerollKey = Config.Bind(SecCraft, "Enchant reroll key", KeyboardShortcut.Empty,
                "The key for enchant reroll. Empty turns the key off.");
            EnchantRaiseKey = Config.Bind(SecCraft, "Enchant raise key", KeyboardShortcut.Empty,
                "The key for enchant raise. Empty turns the key off.");
            EnchantCleanseKey = Config.Bind(SecCraft, "Enchant cleanse key", KeyboardShortcut.Empty,
                "The key for enchant cleanse. Empty turns the key off.");
            EnchantFocusKey = Config.Bind(SecCraft, "Enchant focus key", KeyboardShortcut.Empty,
                "The key for enchant focus. Empty turns the key off.");
            ObliteratorYieldMultiplier = Range(SecCraft, "Obliterator yield multiplier", 1, 1, 10,
                "Multiplies what the obliterator gives back for what it destroys (1 to 10). 1 is the game's own. This is a server setting.");
            ObliteratorPassiveMode = Bind(SecCraft, "Obliterator passive mode", "",
                "What the obliterator does on its own: Used up sends items you use up to it, Shrine works on items near an obliterator shrine. Empty is the game's own. This is a server setting.");
            ObliteratorPassiveItems = Bind(SecCraft, "Obliterator passive items", "",
                "Sets obliterator passive items (empty is the game's own). This is a server setting.");
            ObliteratorShrineRange = Bind(SecCraft, "Obliterator shrine range", 0f,
                "How far, in metres, from an obliterator items are sent to it in Shrine mode of Obliterator passive mode. This is a server setting.");
            UpgradeTreeKey = Config.Bind(SecCraft, "Upgrade tree key", KeyboardShortcut.Empty,
                "The key that opens the upgrade tree. Empty turns the key off.");
            CultivatorClearsWild = Bind(SecCraft, "Cultivator clears wild spawners", false,
                "Turns on cultivator clears wild. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsCombat()
        {
            EnemyHealthMultiplier = Bind(SecCombat, "Enemy health multiplier", 1f,
                "Multiplies enemy health. 1 is the game's own. This is a server setting.");
            EnemyDamageMultiplier = Bind(SecCombat, "Enemy damage multiplier", 1f,
                "Multiplies enemy damage. 1 is the game's own. This is a server setting.");
            PlayerDamageMultiplier = Bind(SecCombat, "Player damage multiplier", 1f,
                "Multiplies player damage. 1 is the game's own. This is a server setting.");
            HrodvitnirDrawsBlood = Own(Config.Bind(SecCombat, "Hrodvitnir draws blood", false,
                "Turns on hrodvitnir draws blood. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            FlashbangStrength = Config.Bind(SecCombat, "Flashbang strength", 1f,
                "Sets flashbang strength (1 is the default).");
            FlashbangDaze = Bind(SecCombat, "Flashbang daze", 0f,
                "Sets flashbang daze (0 is the default). This is a server setting.");
            FlashbangDazeBosses = Bind(SecCombat, "Flashbang daze bosses", false,
                "Turns on flashbang daze bosses. Off is the game's own way. This is a server setting.");
            DualWieldTwoHanded = Bind(SecCombat, "Dual wield two handed", false,
                "Lets two-handed weapons be paired too while dual wielding. This is a server setting.");
            DualWieldPickaxes = Bind(SecCombat, "Dual wield pickaxes", false,
                "Lets a pickaxe be held in each hand while dual wielding. This is a server setting.");
            DualWieldDamageMultiplier = Bind(SecCombat, "Dual wield damage multiplier", 1f,
                "Multiplies dual wield damage. 1 is the game's own. This is a server setting.");
            DualWieldStaminaMultiplier = Bind(SecCombat, "Dual wield stamina multiplier", 1f,
                "Multiplies dual wield stamina. 1 is the game's own. This is a server setting.");
            ShieldFollowsWeapon = Bind(SecCombat, "Shield follows weapon", false,
                "Turns on shield follows weapon. Off is the game's own way. This is a server setting.");
            AxeCombosOnTrees = Bind(SecCombat, "Axe combos on trees", false,
                "Turns on axe combos on trees. Off is the game's own way. This is a server setting.");
            KeepCrossbowsLoaded = Bind(SecCombat, "Keep crossbows loaded", false,
                "A loaded crossbow stays loaded when you put it away or swap weapons. This is a server setting.");
            SlopeCombatHelp = Bind(SecCombat, "Slope combat help", false,
                "Melee swings reach creatures above and below you on a slope, instead of passing over or under them. This is a server setting.");
            OffHandKey = Config.Bind(SecCombat, "Off hand key", KeyboardShortcut.Empty,
                "The key for off hand. Empty turns the key off.");
            WeaponReadoutEnabled = Own(Config.Bind(SecCombat, "Weapon readout", false,
                "Shows a small readout near the crosshair with the ammo you carry and what your weapon's next swing or shot costs. On a server that controls player options, the server's value is used while you are connected."), false);
            WeaponReadoutPosition = Own(Config.Bind(SecCombat, "Weapon readout position", "Right of crosshair",
                "Where the weapon readout sits: Right of crosshair beside it, Custom where Weapon readout across and Weapon readout up put it, and any other value below the crosshair. On a server that controls player options, the server's value is used while you are connected."), "Right of crosshair");
            WeaponReadoutAcross = Config.Bind(SecCombat, "Weapon readout across", 0f,
                "How far across the screen the weapon readout sits when Weapon readout position is Custom.");
            WeaponReadoutUp = Config.Bind(SecCombat, "Weapon readout up", 0f,
                "How far up the screen the weapon readout sits when Weapon readout position is Custom.");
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
            HuntingSkillEnabled = Bind(SecCombat, "Hunting skill", false,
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
            NewSettingsStartOff = Bind(SecCombat, "Settings added by updates start off", false,
                "Server settings that an update adds to cysara.cfg are written at the game's own value, off, instead of their defaults, so an update switches nothing new on. This is a server setting.");
            InstantEnemyLoot = Bind(SecCombat, "Instant enemy loot", false,
                "Turns on instant enemy loot. Off is the game's own way. This is a server setting.");
            TransmogKey = Config.Bind(SecCombat, "Transmog key", KeyboardShortcut.Empty,
                "The key for transmog. Empty turns the key off.");
            AmmoSlot = Own(Config.Bind(SecCombat, "Ammo slot", false,
                "Adds an ammo slot to the equipment panel, for the arrows or bolts you shoot. On a server that controls player options, the server's value is used while you are connected."), false);
            CreatureLootMultiplier = Bind(SecCombat, "Creature loot multiplier", 1f,
                "Multiplies creature loot. 1 is the game's own. This is a server setting.");
        }

        private void BindSettingsCompanions()
        {
            CompanionLimit = Bind(SecContent, "Companions per player", 1,
                "How many companions each player may have at once. This is a server setting.");
            CompanionLimitPerKind = Bind(SecContent, "Companion limit per kind", 0,
                "How many companions of one kind (role) each player may have at once. 0 sets no limit per kind. This is a server setting.");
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
            CompanionScaleToSkill = Bind(SecContent, "Scale companion to player skill", false,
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
            HealerCompanion = Bind(SecContent, "Healer companion", false,
                "Lets players hire a healer companion, who heals you and the others in your group instead of fighting. This is a server setting.");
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
                "Lets you lay pieces down as plans with the plan mode key. A plan costs nothing to place; anyone, builder companions too, fills it in with the materials later. This is a server setting.");
            GathererIgnoreList = Bind(SecContent, "Gatherer ignore list", "",
                "Sets gatherer ignore list (empty is the game's own). This is a server setting.");
            GathererLeavesAnimalFood = Bind(SecContent, "Gatherer leaves animal food", false,
                "Turns on gatherer leaves animal food. Off is the game's own way. This is a server setting.");
            CompanionsLeaveTrays = Bind(SecContent, "Companions leave serving trays alone", false,
                "Turns on companions leave trays. Off is the game's own way. This is a server setting.");
            CompanionTalk = Own(Config.Bind(SecContent, "Companion talk", "Normal",
                "How often companions talk when idle: Sparse (every 5 minutes), Normal (every 2.5 minutes) or Chatty (every minute). On a server that controls player options, the server's value is used while you are connected."), "Normal");
            BuildersLoadKilns = Bind(SecContent, "Builders load kilns", false,
                "Builder companions also carry wood to kilns and keep enough wood back for them. This is a server setting.");
            GuardRadius = Bind(SecContent, "Guard radius", 0f,
                "Sets guard radius (0 is the default). This is a server setting.");
            GuardLeash = Bind(SecContent, "Guard leash", 0f,
                "Sets guard leash (0 is the default). This is a server setting.");
            FeederRange = Range(SecContent, "Feeder range", 20f, 5f, 50f,
                "How far, in metres, companions go to eat from a feeder (5 to 50). This is a server setting.");
            FeederLook = Bind(SecContent, "Feeder look", "Table",
                "What the companion feeder looks like: Table, Small table or Chest. This is a server setting.");
            CompanionUnstuck = Bind(SecContent, "Companion unstuck", false,
                "Turns on companion unstuck. Off is the game's own way. This is a server setting.");
            CompanionRetreatHealth = Bind(SecContent, "Companion retreat health", 0f,
                "Sets companion retreat health (0 is the default). This is a server setting.");
            CompanionSmartFight = Bind(SecContent, "Companions fight smarter", false,
                "Turns on companion smart fight. Off is the game's own way. This is a server setting.");
            CompanionFoodDurationMultiplier = Bind(SecContent, "Companion food duration multiplier", 1f,
                "Multiplies companion food duration. 1 is the game's own. This is a server setting.");
            CompanionLevelsEnabled = Bind(SecContent, "Companion levels", false,
                "Companions earn experience and level up as they fight and work, growing stronger with each level. This is a server setting.");
            CompanionXpMultiplier = Bind(SecContent, "Companion XP multiplier", 1f,
                "Multiplies companion XP. 1 is the game's own. This is a server setting.");
            CompanionMaxLevel = Bind(SecContent, "Companion max level", 0,
                "Sets companion max level (0 is the default). This is a server setting.");
            CompanionGearByLevel = Bind(SecContent, "Companion gear by level", false,
                "Companions with no gear given are handed better gear as they level up. This is a server setting.");
            CompanionKeepLevels = Bind(SecContent, "Companion keep levels", false,
                "Turns on companion keep levels. Off is the game's own way. This is a server setting.");
            CompanionKeepGear = Bind(SecContent, "Companion keep gear", false,
                "Turns on companion keep gear. Off is the game's own way. This is a server setting.");
            CompanionNameFilter = Bind(SecContent, "Companion name filter", false,
                "Turns on companion name filter. Off is the game's own way. This is a server setting.");
            CompanionDeathXpLoss = Bind(SecContent, "Companion death XP loss", 0,
                "Sets companion death XP loss (0 is the default). This is a server setting.");
            CookStockTarget = Bind(SecContent, "Cook stock target", 10,
                "How many of each meal cook companions keep made at a cooking station or cauldron before they stop. This is a server setting.");
            CookOrders = Bind(SecContent, "Cook orders", false,
                "Lets you tell a cook companion what to cook, instead of the cook choosing from what the kitchen has. This is a server setting.");
            AlchemistJob = Bind(SecContent, "Alchemist job", false,
                "Turns on alchemist job. Off is the game's own way. This is a server setting.");
            GuardPatrols = Bind(SecContent, "Guard patrols", false,
                "Turns on guard patrols. Off is the game's own way. This is a server setting.");
            GuardWatchSeconds = Bind(SecContent, "Guard watch seconds", 0,
                "Sets guard watch seconds (0 is the default). This is a server setting.");
            GathererCarts = Bind(SecContent, "Gatherer carts", false,
                "Turns on gatherer carts. Off is the game's own way. This is a server setting.");
            CompanionCrew = Bind(SecContent, "Companions crew ships", false,
                "Turns on companion crew. Off is the game's own way. This is a server setting.");
        }

        private void BindSettingsContainers()
        {
            CraftFromNearbyChests = Bind(SecChests, "Craft from nearby chests", false,
                "Crafting, building and the forge also use materials from chests within Chest search range, not only from your bag. This is a server setting.");
            ChestSearchRange = Bind(SecChests, "Chest search range", 20f,
                "How far, in metres, crafting, building, station filling and builder companions look for chests to take materials from. This is a server setting.");
            StationsUseNearbyChests = Bind(SecChests, "Stations use nearby chests", false,
                "Smelters, kilns, fires and other stations take their fuel and ore from chests nearby by themselves. This is a server setting.");
            StationChestTypes = Bind(SecChests, "StationChestTypes", "",
                "Which kinds of station take fuel and ore from nearby chests, apart by commas (smelter, kiln, fireplace, torch and so on). Empty or all means every station. This is a server setting.");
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
            QuickStackRange = Bind(SecChests, "Quick stack range", 0f,
                "How far, in metres, quick stack looks for chests to put your stacks into. This is a server setting.");
            SmeltersFillChests = Bind(SecChests, "Smelters fill chests", false,
                "What smelters, kilns and other stations make goes into a chest nearby instead of dropping on the ground. This is a server setting.");
            SmelterChestRange = Range(SecChests, "Smelter chest range", 10f, 5f, 50f,
                "How far, in metres, a station looks for a chest to put what it makes into, when Smelters fill chests is on (5 to 50). This is a server setting.");
            SharedChestsEnabled = Bind(SecChests, "Shared chests enabled", false,
                "Lets players reach into other players' wooden chests to take and put things, as far as the chest's ward allows. This is a server setting.");
            ChestSnapPointsEnabled = Bind(SecChests, "Chest snap points", false,
                "Gives the game's chests a snap point at each corner, so one chest sits square on top of another. This is a server setting.");
            QuickStackKey = Config.Bind(SecChests, "Quick stack key", KeyboardShortcut.Empty,
                "The key that puts the stacks in your bag into nearby chests that already hold the same items. Empty turns the key off.");
            SortKey = Config.Bind(SecChests, "Sort key", KeyboardShortcut.Empty,
                "The key for sort. Empty turns the key off.");
            FavouriteItems = Bind(SecChests, "Favourite items", false,
                "Lets players star items in their own bag. Starred items have a gold frame and stay behind when stacking into a chest. This is a server setting.");
            FavouriteItemKey = Config.Bind(SecChests, "Favourite item key", KeyboardShortcut.Empty,
                "The key for favourite item. Empty turns the key off.");
            TrashItemKey = Config.Bind(SecChests, "Trash item key", KeyboardShortcut.Empty,
                "The key for trash item. Empty turns the key off.");
            RecycleItemKey = Config.Bind(SecChests, "Recycle item key", KeyboardShortcut.Empty,
                "The key for recycle item. Empty turns the key off.");
            StoreAllKey = Config.Bind(SecChests, "Store all key", KeyboardShortcut.Empty,
                "The key for store all. Empty turns the key off.");
            RestockKey = Config.Bind(SecChests, "Restock key", KeyboardShortcut.Empty,
                "The key for restock. Empty turns the key off.");
            HouseChests = Bind(SecChests, "House chests", false,
                "Turns on house chests. Off is the game's own way. This is a server setting.");
            TidyHouseKey = Config.Bind(SecChests, "Tidy house key", KeyboardShortcut.Empty,
                "The key for tidy house. Empty turns the key off.");
            ChestsPassToNeighbours = Bind(SecChests, "Chests pass to neighbours", false,
                "Turns on chests pass to neighbours. Off is the game's own way. This is a server setting.");
            GroundCollectEnabled = Bind(SecChests, "Chests collect items on the ground", false,
                "Chests pick up items lying on the ground near them. This is a server setting.");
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
                "Adds this many rows to every player's bag. 0 keeps the game's four rows. This is a server setting.");
            Transmog = Bind("9 - Crafting and inventory", "Transmog", false,
                "Lets you make your gear look like another piece with the transmog key, keeping its stats. This is a server setting.");
            TransmogOnlyForAllies = Bind("9 - Crafting and inventory", "Transmog only for allies", false,
                "Turns on transmog only for allies. Off is the game's own way. This is a server setting.");
            WeaponTransmog = Bind("9 - Crafting and inventory", "Weapon transmog", false,
                "Turns on weapon transmog. Off is the game's own way. This is a server setting.");
            EquipmentAndQuickSlotsAllowed = Bind("9 - Crafting and inventory", "Equipment and quick slots allowed", false,
                "Lets players show an equipment and quick slots panel below the bag, with slots for their gear, food and ammo. This is a server setting.");
            EquipmentAndQuickSlots = Own(Config.Bind("9 - Crafting and inventory", "Equipment and quick slots", false,
                "Shows the equipment and quick slots panel below your bag, where the server allows it. On a server that controls player options, the server's value is used while you are connected."), false);
            FoodSlots = Own(Config.Bind("9 - Crafting and inventory", "Food slots", 3, new ConfigDescription(
                "Sets food slots (3 is the default). On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 3))), 3);
            TrashItems = Bind("9 - Crafting and inventory", "Trash items", false,
                "Lets players destroy the item they hold with the trash key. This is a server setting.");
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
            BagRowsBeyondNine = Bind("9 - Crafting and inventory", "Bag rows past 9", 0,
                "Sets bag rows beyond nine (0 is the default). This is a server setting.");
            ItemDurabilityLossMultiplier = Bind("9 - Crafting and inventory", "Item durability loss multiplier", 1f,
                "Multiplies item durability loss. 1 is the game's own. This is a server setting.");
            QuickSlotsAnyItem = Own(Config.Bind("9 - Crafting and inventory", "Quick slots take any item", false,
                "Turns on quick slots any item. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickStackOnlyWhenOpen = Own(Config.Bind("9 - Crafting and inventory", "Quick-stack only with a bag or chest open", false,
                "Quick stack only works while your bag or a chest is open, so the key does nothing by mistake in play. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickStackHotbar = Own(Config.Bind("9 - Crafting and inventory", "Quick-stack takes the hotbar", false,
                "Turns on quick stack hotbar. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            RecyclingEnabled = Bind("9 - Crafting and inventory", "Recycling", false,
                "Lets you break crafted items back down into part of their materials, with the recycle key or in a chest's recycle tab. This is a server setting.");
            RestockFoodTo = Own(Config.Bind("9 - Crafting and inventory", "Restock food and meads to", 0,
                "Sets restock food to (0 is the default). On a server that controls player options, the server's value is used while you are connected."), 0);
        }

        private void BindSettingsFeatures()
        {
            LootChestsPerPlayer = Bind("0 - Features", "Loot chests per player", false,
                "Every player finds their own loot in the world's chests: a chest one player empties is still full for the next. This is a server setting.");
            StepAsideForOtherMods = Own(Config.Bind("0 - Features", "Step aside for other mods", false,
                "Turns on step aside for other mods. Off is the game's own way. On a server that controls player options, the server's value is used while you are connected."), false);
            NeverStepAsideFor = Own(Config.Bind("0 - Features", "Never step aside for", "",
                "Sets never step aside for (empty is the game's own). On a server that controls player options, the server's value is used while you are connected."), "");
            CompanionJobs = Bind("0 - Features", "Companion jobs", false,
                "Turns on companion jobs. Off is the game's own way. This is a server setting.");
            CarriedMaps = Bind("0 - Features", "Carried maps", false,
                "Turns on carried maps. Off is the game's own way. This is a server setting.");
            CompanionsEnabled = Bind("0 - Features", "Companions", false,
                "Lets players hire companions who follow them, fight, gather and build. Off takes every companion feature out. This is a server setting.");
            DualWieldEnabled = Bind("0 - Features", "Dual wielding", false,
                "Lets players take a second one-handed weapon in the off hand and fight with both. This is a server setting.");
            ExcavationEnabled = Bind("0 - Features", "Excavation", false,
                "Lets players dig out a room in the ground or rock with a pickaxe, using the excavation key. This is a server setting.");
            FlashbangsEnabled = Bind("0 - Features", "Flashbangs", false,
                "Adds flashbangs, thrown bombs that blind and daze creatures near where they burst. Off takes their recipes away. This is a server setting.");
            GlassAndRoundPiecesEnabled = Bind("0 - Features", "Glass and round pieces", false,
                "Turns on glass and round pieces enabled. Off is the game's own way. This is a server setting.");
            DvergrAndMarblePiecesEnabled = Bind("0 - Features", "Dvergr and marble pieces", false,
                "Adds Dvergr and marble building pieces to the hammer. This is a server setting.");
            HideOwnMapMarker = Bind("0 - Features", "Hide your marker on carried maps", false,
                "Turns on hide own map marker. Off is the game's own way. This is a server setting.");
            MountsEnabled = Bind("0 - Features", "Mounts", false,
                "Turns on mounts enabled. Off is the game's own way. This is a server setting.");
            ReinforcedChestEnabled = Bind("0 - Features", "Reinforced chest", false,
                "Turns on reinforced chest enabled. Off is the game's own way. This is a server setting.");
            TamingRopesEnabled = Bind("0 - Features", "Taming ropes", false,
                "Turns on taming ropes enabled. Off is the game's own way. This is a server setting.");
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
