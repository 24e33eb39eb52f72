/*
 * Declares the mod's BepInEx entry class, its load metadata, and the static handles that the rest
 * of this partial class uses to read settings. The attributes control loading. The plugin loads
 * only in the two Valheim executables and only when Jotunn is present. If the soft dependency is
 * installed, it loads after that. Jotunn's network check then requires every peer to run the mod
 * at the same major and minor version. None of the static setting fields (Synced<T>,
 * PlayerOption<T> or BepInEx ConfigEntry<T>) is assigned here, so each stays null until other code
 * binds it. The fields at the end hold per-instance and static bookkeeping for other parts of the
 * class, including a FileSystemWatcher and fields marked volatile for reads across threads.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;

namespace CysaRa
{
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("thema.forsakenascension", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInPlugin takes this value as the plugin's identity. Other plugins' BepInDependency
        /// entries and Jotunn's compatibility check match against it, so changing it makes the mod
        /// look like a different plugin. Because it is a public const, any assembly compiled
        /// against it keeps the old text until rebuilt.
        /// </summary>
        public const string Guid = "cysara";
        /// <summary>
        /// This is the name BepInEx shows for the plugin in its log and load list. Unlike Guid, it
        /// can change without changing the plugin's identity.
        /// </summary>
        public const string DisplayName = "CysaRa";
        /// <summary>
        /// Jotunn's network check uses VersionStrictness.Minor, so peers on 1.63.0 and 1.63.4 can
        /// join each other, but 1.64.0 against 1.63.0 is refused. Bumping the middle number
        /// therefore makes every client and the server update together.
        /// </summary>
        public const string Version = "1.63.0";

        public const string DevBuildKey = "CysaRaDevBuild";

        /// <summary>
        /// This is static so any code in the mod can log without holding a Plugin reference. It is
        /// null until assigned, so logging from anything that runs before that assignment throws.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// This is static, so it keeps its value across every Plugin instance for as long as the
        /// assembly stays loaded.
        /// </summary>
        static bool _detailToldQuiet;

        /// <summary>
        /// This is held apart from the inherited BaseUnityPlugin.Config property. A ConfigEntry
        /// stays tied to the ConfigFile it was bound on, so saving or reloading a different file
        /// does not touch it.
        /// </summary>
        internal static ConfigFile Settings;
        /// <summary>
        /// This is an instance field, unlike _lateHarmony below, so it belongs to this Plugin
        /// object rather than to the class.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// This is dotted version text. Compared as plain strings, "2.4.0" sorts after "2.30.0", so
        /// only a parsed comparison such as System.Version orders such values correctly.
        /// </summary>
        const string MinimumJotunn = "2.30.0";

        /// <summary>
        /// This is a static string left null until some code assigns it, so any reader must handle
        /// null.
        /// </summary>
        internal static string DependencyWarning;

        /// <summary>
        /// Like DependencyWarning, this is static and null until assigned.
        /// </summary>
        internal static string DependencyFound;

        /// <summary>
        /// These are section names for the config file. BepInEx writes sections sorted by name, so
        /// the leading number sets their order on disk: "1 - Quality of Life" comes first, "8 -
        /// Containers" last among these, and SecDiscord's "9 - Discord" after it. A section
        /// numbered "10 - ..." would sort between 1 and 2 as text. BepInEx finds stored values by
        /// section plus key, so renaming a constant moves its entries to a new section and leaves
        /// values saved under the old name unread.
        /// </summary>
        const string SecQoL = "1 - Quality of Life";
        const string SecPlayer = "2 - Player";
        const string SecBuild = "3 - Building";
        const string SecCombat = "4 - Combat";
        const string SecCraft = "5 - Production";
        const string SecWorld = "6 - World";
        const string SecContent = "7 - Companions";
        const string SecChests = "8 - Containers";

        /// <summary>
        /// Each handle is a static field of one of three kinds: Synced&lt;T&gt;,
        /// PlayerOption&lt;T&gt; or a bare BepInEx ConfigEntry&lt;T&gt;. The declared value type
        /// also decides how the text already in the config file is parsed. For example, "1.5" saved
        /// for an entry later changed from float to int cannot be read as an int.
        /// </summary>
        public static Synced<float> StackSizeMultiplier;
        /// <summary>
        /// The float multipliers carry no range in their declarations. Any limit comes from where
        /// the entry is bound, such as a BepInEx AcceptableValueRange, or from the code that reads
        /// it.
        /// </summary>
        public static Synced<float> ItemWeightMultiplier;
        public static Synced<float> AutoPickupRangeMultiplier;
        public static Synced<bool> PortalsCarryEverything;
        public static Synced<float> SkillLossOnDeathMultiplier;
        public static Synced<float> CarryWeightBonus;
        public static Synced<float> CarryWeightScale;
        public static Synced<bool> CarryWeightScaleBaseOnly;
        public static Synced<float> StaminaRegenMultiplier;
        public static Synced<float> HealthRegenMultiplier;
        public static Synced<bool> SmoothHealthRegen;
        public static Synced<float> EitrRegenMultiplier;
        public static Synced<float> BaseHealthBonus;
        public static Synced<float> BaseStaminaBonus;
        public static Synced<float> BaseEitrBonus;
        public static Synced<float> ComfortRangeMultiplier;
        public static Synced<int> ComfortLevelBonus;
        public static Synced<float> RestedDurationMultiplier;
        public static Synced<bool> WakeFullyRestored;
        public static Synced<string> WakeRestores;
        public static Synced<float> WorkbenchExtensionRangeMultiplier;
        public static Synced<bool> DoubleTapDodge;
        public static Synced<bool> UnderwaterDiving;
        public static Synced<float> DivingBreathSeconds;
        /// <summary>
        /// BepInEx's KeyboardShortcut pairs a main key with optional modifier keys. This and every
        /// other shortcut here is held as a bare ConfigEntry rather than through one of the wrapper
        /// types.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> DiveKey;
        public static ConfigEntry<KeyboardShortcut> DodgeKey;
        /// <summary>
        /// This and the next field are separate entries of different holder types, so changing one
        /// does not change the other.
        /// </summary>
        public static PlayerOption<bool> NoDoubleTapDodgeWhileBuilding;
        public static ConfigEntry<bool> NoDoubleTapDodgeForMe;
        public static ConfigEntry<bool> PlainCraftingWindow;
        public static Synced<bool> UseItemsInWater;
        public static Synced<bool> WeaponsInWater;
        public static Synced<float> StaminaCostMultiplier;
        public static Synced<float> RunSpeedMultiplier;
        public static Synced<float> PathSpeedMultiplier;
        public static Synced<bool> FreeBuilding;
        public static Synced<bool> RemoveWithoutStation;
        public static Synced<bool> IgnoreStability;
        public static Synced<bool> BuildInDungeons;
        public static Synced<float> BuildRangeMultiplier;
        public static Synced<float> EnemyHealthMultiplier;
        public static Synced<float> EnemyDamageMultiplier;
        public static Synced<float> PlayerDamageMultiplier;
        public static Synced<float> SmelterSpeedMultiplier;
        public static Synced<float> FermenterSpeedMultiplier;
        public static Synced<float> BeehiveSpeedMultiplier;
        /// <summary>
        /// This multiplier is an int, so only whole factors such as 2 or 3 can be stored, unlike
        /// the float multipliers around it.
        /// </summary>
        public static Synced<int> BeehiveHoneyMultiplier;
        public static Synced<int> BeehiveCapacity;
        public static Synced<float> FireplaceFuelMultiplier;
        public static Synced<bool> InfiniteFireplaceFuel;
        public static Synced<int> DayLengthSeconds;
        public static Synced<int> WorldSaveIntervalMinutes;
        public static Synced<int> CompanionLimit;
        public static Synced<int> CompanionLimitPerKind;
        public static Synced<bool> HornCallsThemOver;
        public static Synced<bool> HornLeavesStayers;
        public static Synced<bool> DismissOneCompanion;
        public static Synced<float> CompanionHealthMultiplier;
        public static Synced<int> CompanionLevel;
        public static Synced<string> CompanionGear;
        public static Synced<float> CompanionRecallDistance;
        public static Synced<bool> CompanionScaleToSkill;
        public static Synced<bool> CompanionBowsFollowSkill;
        public static Synced<float> CompanionMinimumStrength;
        public static Synced<float> GathererReach;
        public static Synced<float> GathererChestRange;
        public static Synced<bool> GathererStacksOntoMatchingChests;
        public static Synced<float> GathererCombatStrength;
        public static Synced<float> BuilderWorkRange;
        public static Synced<bool> CraftFromNearbyChests;
        public static Synced<float> ChestSearchRange;
        public static Synced<bool> StationsUseNearbyChests;
        public static Synced<string> StationChestTypes;
        public static Synced<bool> QuickFillStations;
        public static ConfigEntry<KeyboardShortcut> QuickFillKey;
        public static PlayerOption<bool> WorldGridOnGround;
        public static PlayerOption<bool> ShowOreSupport;
        public static ConfigEntry<KeyboardShortcut> OreSupportKey;
        public static Synced<bool> NoFloatingOre;
        public static Synced<bool> FlametalNeverSinks;
        public static Synced<int> ServerLogsToKeep;
        public static Synced<float> MistlandsMist;
        public static Synced<bool> CropsNeedRoom;
        public static Synced<bool> TreeReplanting;
        public static Synced<int> TreeReplantChance;
        public static Synced<string> TreeReplantTrigger;
        public static Synced<int> TreeReplantDelayMinutes;
        public static Synced<bool> MapShipsAndPortals;
        public static Synced<bool> MapOnlyAtTables;
        public static Synced<bool> CarriedMaps;
        public static Synced<bool> CarriedMapRoads;
        public static Synced<bool> HideOwnMapMarker;
        public static ConfigEntry<KeyboardShortcut> PaintRoadKey;
        public static Synced<bool> HammerRemovesShipsAndCarts;
        public static Synced<bool> HammerRepairsShipsAnywhere;
        public static Synced<bool> BoatRepairNeedsWorkbench;
        public static Synced<bool> CultivatorClearsWild;
        public static Synced<bool> VehiclesComeApartWithCargo;
        public static Synced<bool> EverythingFloats;
        /// <summary>
        /// Container and vehicle sizes are held as text, so their format is checked only by the
        /// code that parses them, not by the config type.
        /// </summary>
        public static Synced<string> WoodChestSize;
        public static Synced<string> PersonalChestSize;
        public static Synced<string> ReinforcedChestSize;
        public static Synced<string> BlackMetalChestSize;
        public static Synced<string> BarrelSize;
        public static Synced<string> CartSize;
        public static Synced<string> KarveSize;
        public static Synced<string> LongshipSize;
        public static Synced<string> DrakkarSize;
        public static Synced<string> TailwindWhenSailing;
        public static Synced<float> ShipSpeedMultiplier;
        public static Synced<float> RaftSpeedMultiplier;
        public static Synced<float> RaftTurningMultiplier;
        public static Synced<float> KarveSpeedMultiplier;
        public static Synced<float> KarveTurningMultiplier;
        public static Synced<float> LongshipSpeedMultiplier;
        public static Synced<float> LongshipTurningMultiplier;
        public static Synced<float> DrakkarSpeedMultiplier;
        public static Synced<float> DrakkarTurningMultiplier;
        public static Synced<float> SkiffSpeedMultiplier;
        public static Synced<float> SkiffTurningMultiplier;
        public static Synced<bool> SeaSerpentAlertAllowed;
        public static Synced<float> SeaSerpentAlertRange;
        public static PlayerOption<bool> SeaSerpentAlert;
        public static PlayerOption<bool> HrodvitnirDrawsBlood;
        public static Synced<bool> SailingSkillEnabled;
        public static Synced<float> ExploreRadiusSea;
        public static Synced<float> ExploreRadiusLand;
        public static Synced<string> WishboneFindTargets;
        public static Synced<float> WishboneReach;
        public static ConfigEntry<KeyboardShortcut> WishboneTargetKey;
        public static Synced<bool> PlacedPickablesNotFarmable;
        public static Synced<bool> CompanionsEnabled;
        public static Synced<bool> ReinforcedChestEnabled;
        public static Synced<bool> ExtraRecipesEnabled;
        public static Synced<bool> TieredPortalsEnabled;
        public static Synced<bool> SilverPortalFollowsItsTier;
        public static PlayerOption<float> TieredPortalGlow;
        public static PlayerOption<float> NightBrightness;
        public static PlayerOption<float> FogDensity;
        public static PlayerOption<float> SeeThroughSails;
        public static Synced<string> WetEffect;
        public static Synced<bool> ArmourNeverSlowsYou;
        public static PlayerOption<float> MeadowsBrightness;
        public static PlayerOption<float> BlackForestBrightness;
        public static PlayerOption<float> SwampBrightness;
        public static PlayerOption<float> MountainBrightness;
        public static PlayerOption<float> PlainsBrightness;
        public static PlayerOption<float> MistlandsBrightness;
        public static PlayerOption<float> AshlandsBrightness;
        public static PlayerOption<float> DeepNorthBrightness;
        public static PlayerOption<float> OceanBrightness;
        public static PlayerOption<bool> HideSkyTree;
        public static PlayerOption<bool> GlowOnGamePortals;
        public static Synced<bool> GlassAndRoundPiecesEnabled;
        public static Synced<bool> DvergrAndMarblePiecesEnabled;
        public static Synced<bool> FlowingWaterEnabled;
        public static Synced<float> WaterFlowSeconds;
        public static Synced<int> WaterCellsPerSource;
        public static Synced<int> WaterSpreadDistance;
        public static Synced<int> WaterCellsInWorld;
        public static Synced<int> WaterSourcesPerPlayer;
        public static Synced<bool> WaterfallsEnabled;
        public static Synced<float> WaterfallMaxDrop;
        public static Synced<bool> DualWieldEnabled;
        public static Synced<bool> FlashbangsEnabled;
        public static ConfigEntry<float> FlashbangStrength;
        public static Synced<float> FlashbangDaze;
        public static Synced<bool> FlashbangDazeBosses;
        public static Synced<bool> DualWieldTwoHanded;
        public static Synced<bool> DualWieldPickaxes;
        public static Synced<float> DualWieldDamageMultiplier;
        public static Synced<float> DualWieldStaminaMultiplier;
        public static Synced<bool> ShieldFollowsWeapon;
        public static Synced<bool> AxeCombosOnTrees;
        public static Synced<bool> KeepCrossbowsLoaded;
        public static Synced<bool> SlopeCombatHelp;
        public static ConfigEntry<KeyboardShortcut> OffHandKey;
        public static PlayerOption<bool> WeaponReadoutEnabled;
        public static PlayerOption<string> WeaponReadoutPosition;
        public static ConfigEntry<float> WeaponReadoutAcross;
        public static ConfigEntry<float> WeaponReadoutUp;
        public static ConfigEntry<KeyboardShortcut> AmmoSwitchKey;
        public static Synced<bool> PortalDestinationPicker;
        public static Synced<string> RecipeDiscovery;
        public static Synced<float> SkillXpMultiplier;
        public static Synced<float> ResourceYieldMultiplier;
        public static Synced<float> PickupYieldMultiplier;
        public static Synced<float> CreatureLootMultiplier;
        public static Synced<bool> LootingSkillEnabled;
        public static Synced<int> LootingBonusAt100;
        public static Synced<float> LootingOnTamed;
        public static Synced<float> LootingOnWild;
        public static Synced<float> LootingOnHumanoids;
        public static Synced<int> LootingKnifeBonus;
        public static Synced<bool> HuntingSkillEnabled;
        public static Synced<bool> HuntingGlowAllowed;
        public static Synced<float> HuntingGlowRange;
        public static PlayerOption<bool> RarityGlow;
        public static PlayerOption<bool> HuntingGlow;
        public static PlayerOption<float> HuntingGlowStrength;
        public static Synced<float> CreatureStarChanceMultiplier;
        public static Synced<bool> TamesFollowThroughPortals;
        public static Synced<string> TamesThroughPortals;
        public static Synced<float> PortalTravelRadius;
        public static Synced<int> PortalCreatureLimit;
        public static Synced<bool> PortalsTakeWolves;
        public static Synced<bool> PortalsTakeBoars;
        public static Synced<bool> PortalsTakeLox;
        public static Synced<string> CreaturesLeftAtPortals;
        public static Synced<int> PortalToll;
        public static Synced<string> PortalTollFreeItems;
        public static Synced<string> ItemsPortalsNeverCarry;
        public static Synced<bool> CartsThroughPortals;
        public static Synced<string> EnemiesAtPortals;
        public static Synced<bool> PortalPerksFollowTiers;
        public static Synced<string> FasterPortalTravel;
        public static Synced<string> PortalStations;
        public static Synced<int> TravelStoneCooldown;
        public static Synced<bool> AllTamesCanFollow;
        public static Synced<int> MultiCraftAmount;
        public static Synced<bool> RepairEverythingAtOnce;
        public static Synced<float> ItemDurabilityLossMultiplier;
        public static Synced<float> ArmourDurabilityLossMultiplier;
        public static Synced<bool> GearBreaksAtZero;
        public static Synced<int> BrokenGearMaterialReturn;
        public static Synced<float> RepairCost;
        public static Synced<bool> ForgeKeepsGear;
        public static Synced<int> ForgeSureIdols;
        public static Synced<float> ForgeChanceMultiplier;
        public static Synced<float> AreaRepairRadius;
        public static Synced<int> CraftingQueueAmount;
        public static Synced<bool> ToolsNeverWearOut;
        public static Synced<bool> ToolsCostNoStamina;
        public static Synced<int> ExtraUpgradeLevels;
        public static Synced<bool> RepairOnOpeningAStation;
        public static Synced<float> BreedingLimitMultiplier;
        public static Synced<float> QuickStackRange;
        public static Synced<bool> BuildCameraAllowed;
        public static Synced<bool> BuildCameraPlacement;
        public static Synced<float> BuildCameraReach;
        public static Synced<bool> GroundCollectEnabled;
        public static Synced<float> GroundCollectRange;
        public static Synced<bool> GroundCollectOnlyHeld;
        public static Synced<float> GroundCollectDelay;
        public static Synced<bool> NewSkillsEnabled;
        public static Synced<float> NewSkillStrength;
        public static Synced<float> BuildCameraDistance;
        public static Synced<float> BuildCameraSpeed;
        public static PlayerOption<bool> BuildCameraWheelTurns;
        public static Synced<float> HoeRadiusMultiplier;
        public static Synced<bool> CartHitchEnabled;
        public static Synced<float> CartHitchRange;
        public static ConfigEntry<KeyboardShortcut> CartHitchKey;
        public static Synced<bool> MountsEnabled;
        public static Synced<bool> TamingRopesEnabled;
        public static ConfigEntry<KeyboardShortcut> MountWhistleKey;
        public static PlayerOption<float> SaddleSeatHeight;
        public static ConfigEntry<bool> SkipIntroEnabled;
        public static ConfigEntry<bool> ThemedTitleScreen;
        public static ConfigEntry<bool> KeepAchievements;
        public static ConfigEntry<bool> DetailedLog;
        public static PlayerOption<bool> DeathCounterEnabled;
        public static PlayerOption<bool> ClockHudEnabled;
        /// <summary>
        /// These are strings rather than enums, so BepInEx does not reject unknown text on load.
        /// The accepted values are whatever the reading code recognises.
        /// </summary>
        public static ConfigEntry<string> LighterGraphics;
        public static ConfigEntry<string> LighterShadows;
        public static ConfigEntry<string> LighterGrass;
        public static ConfigEntry<string> LighterDetail;
        public static ConfigEntry<string> LighterEffects;
        public static Synced<bool> WorldGridEnabled;
        public static ConfigEntry<float> WorldGridSize;
        public static ConfigEntry<float> CropGridSize;
        public static ConfigEntry<KeyboardShortcut> WorldGridKey;
        public static ConfigEntry<KeyboardShortcut> WorldGridSizeKey;
        public static Synced<bool> ZoneBordersEnabled;
        public static ConfigEntry<KeyboardShortcut> ZoneBordersKey;
        public static Synced<bool> SquareGroundTools;
        public static Synced<bool> ResetGroundEnabled;
        public static ConfigEntry<KeyboardShortcut> GroundHigherKey;
        public static ConfigEntry<KeyboardShortcut> GroundLowerKey;
        public static ConfigEntry<float> GroundHeightStep;
        public static Synced<bool> ExcavationEnabled;
        public static Synced<float> ExcavationMaxSize;
        public static Synced<float> ExcavationMaxDepth;
        public static Synced<float> TerrainHeightLimit;
        public static Synced<float> SeaLevelOffset;
        public static Synced<float> ShoreWaveTaper;
        public static Synced<float> WaveRiseLimit;
        public static Synced<float> WaveFallLimit;
        public static ConfigEntry<KeyboardShortcut> ExcavationKey;
        public static ConfigEntry<KeyboardShortcut> ExcavationRotateLeftKey;
        public static ConfigEntry<KeyboardShortcut> ExcavationRotateRightKey;
        public static PlayerOption<string> ExtraSnapPointsMode;
        public static Synced<bool> SignSnapPointsEnabled;
        public static Synced<bool> TargetSnapPointsEnabled;
        public static ConfigEntry<KeyboardShortcut> TargetSnapPointKey;
        public static Synced<bool> FreeRotationEnabled;
        public static Synced<float> RotationStep;
        public static ConfigEntry<KeyboardShortcut> TiltForwardKey;
        public static ConfigEntry<KeyboardShortcut> TiltBackKey;
        public static ConfigEntry<KeyboardShortcut> RollLeftKey;
        public static ConfigEntry<KeyboardShortcut> RollRightKey;
        public static ConfigEntry<KeyboardShortcut> ResetRotationKey;
        public static ConfigEntry<KeyboardShortcut> TurnLeftKey;
        public static ConfigEntry<KeyboardShortcut> TurnRightKey;
        public static Synced<bool> ArrowsPassThroughCages;
        public static Synced<bool> SmallerCrouchBody;
        public static Synced<float> CrouchHeight;
        public static ConfigEntry<KeyboardShortcut> AreaWiderKey;
        public static ConfigEntry<KeyboardShortcut> AreaNarrowerKey;
        public static ConfigEntry<KeyboardShortcut> AreaLongerKey;
        public static ConfigEntry<KeyboardShortcut> AreaShorterKey;
        public static ConfigEntry<KeyboardShortcut> AreaSideKey;
        public static PlayerOption<bool> ShowAreaSize;
        public static ConfigEntry<bool> ServerListEnabled;
        public static ConfigEntry<string> ServerListName;
        public static ConfigEntry<string> ServerListAddress;
        public static ConfigEntry<string> ServerListDescription;
        public static Synced<bool> SagaStonesEnabled;
        public static Synced<float> WorkbenchRangeMultiplier;
        public static Synced<bool> StationsAnywhere;
        public static Synced<bool> BuildingsDecayInRain;
        public static Synced<float> RainWearMultiplier;
        public static Synced<bool> WaterproofEnabled;
        public static Synced<bool> HealerCompanion;
        public static Synced<float> HealerHealAmount;
        public static Synced<float> HealerHealSeconds;
        public static Synced<float> HealerHealRange;
        public static Synced<bool> HealerHealsToFull;
        public static Synced<float> HealerHealExtraSeconds;
        public static Synced<string> WaterWorkedOutBy;
        public static Synced<bool> WaterproofHolds;
        public static Synced<int> WaterproofCost;
        public static ConfigEntry<KeyboardShortcut> WaterproofKey;
        public static Synced<bool> AutoDoorOpen;
        public static Synced<float> AutoDoorRange;
        public static Synced<bool> AutoDoorClose;
        public static Synced<float> AutoDoorCloseDelay;
        public static Synced<bool> DoubleDoors;
        public static Synced<float> WardRangeMultiplier;
        public static Synced<float> FallDamageMultiplier;
        public static Synced<int> FallDamageCap;
        public static Synced<float> FoodDurationMultiplier;
        public static Synced<float> FoodStatsMultiplier;
        public static Synced<bool> SmeltersFillChests;
        public static Synced<float> SmelterChestRange;
        public static Synced<string> CompanionBody;
        public static PlayerOption<bool> CompanionCombatLog;
        public static Synced<bool> BuilderPlansEnabled;
        public static Synced<bool> SupporterNames;
        public static Synced<bool> WorldFindsEnabled;
        public static Synced<bool> NewSettingsStartOff;
        public static Synced<bool> ServerControlsPlayerOptions;
        public static Synced<string> PlayersChooseTheirOwn;
        public static Synced<bool> LockSettings;
        public static Synced<int> PlantingRowLength;
        public static Synced<string> CropGrowTimes;
        public static Synced<string> BushRegrowTimes;
        public static Synced<string> AnimalGrowUpTimes;
        public static Synced<string> TamingTimes;
        public static Synced<string> BreedingTimes;
        public static Synced<int> PlantingRowWidth;
        public static Synced<int> BuildAreaWidth;
        public static Synced<int> BuildAreaLength;
        public static Synced<int> TerrainAreaWidth;
        public static Synced<int> TerrainAreaLength;
        public static Synced<int> ExtraInventoryRows;
        public static Synced<int> BagRowsBeyondNine;
        public static Synced<bool> SharedChestsEnabled;
        public static Synced<bool> LootChestsPerPlayer;
        public static Synced<bool> PlantAnythingEnabled;
        public static Synced<int> SmelterOutput;
        public static Synced<int> BronzePerCraft;
        public static Synced<float> PlantGrowTimeMultiplier;
        public static Synced<float> RainCropBoost;
        public static Synced<float> BeehiveCropBoost;
        public static Synced<float> BeehivePollinationRange;
        public static PlayerOption<bool> ShowBeehivePollinationRange;
        public static Synced<float> FireNeedsOpenSpace;
        public static Synced<float> SmokeSize;
        public static Synced<bool> SmokePassesOpenPieces;
        public static Synced<bool> InstantEnemyLoot;
        public static Synced<float> TamingTimeMultiplier;
        public static Synced<string> GathererIgnoreList;
        public static Synced<bool> GathererLeavesAnimalFood;
        public static Synced<bool> CompanionsLeaveTrays;
        public static Synced<float> StructuralSupportMultiplier;
        public static Synced<bool> ChestSnapPointsEnabled;
        public static ConfigEntry<KeyboardShortcut> PlanModeKey;
        public static PlayerOption<string> CompanionTalk;
        public static PlayerOption<bool> ShowMeadLine;
        public static PlayerOption<bool> ShowGuideHint;
        public static PlayerOption<bool> ShowFeatureHints;
        public static PlayerOption<bool> NorseMeanings;
        public static PlayerOption<bool> ShowGrowTimers;
        public static PlayerOption<bool> ShowTamingProgress;
        public static PlayerOption<bool> ShowBreedingStatus;
        public static PlayerOption<bool> ShowTameInfo;
        public static PlayerOption<bool> TameLabelsFromAfar;
        public static Synced<float> AnimalFoodAttractionRange;
        public static Synced<bool> TamesEatFromChests;
        public static Synced<float> TamePantryRange;
        public static PlayerOption<float> SailingZoomOut;
        public static PlayerOption<bool> HideDustClouds;
        public static PlayerOption<bool> HolsterWeaponPositions;
        public static PlayerOption<string> HolsterOffsetOneHanded;
        public static PlayerOption<string> HolsterOffsetTwoHanded;
        public static PlayerOption<string> HolsterOffsetBow;
        public static PlayerOption<string> HolsterOffsetShield;
        public static PlayerOption<string> HolsterOffsetTool;
        public static PlayerOption<string> HolsterOffsetAtgeir;
        public static PlayerOption<bool> CarriedWeaponsOnBody;
        public static PlayerOption<bool> CraftingSearch;
        public static PlayerOption<bool> CraftSortButton;
        public static PlayerOption<bool> CraftCategoryTabs;
        public static PlayerOption<bool> FermenterTimer;
        public static PlayerOption<string> FermenterTimerStyle;
        public static PlayerOption<bool> HoverStats;
        public static PlayerOption<bool> HoverStatsItems;
        public static PlayerOption<bool> HoverStatsPickables;
        public static PlayerOption<bool> HoverStatsContainers;
        public static PlayerOption<int> HoverStatsTopItems;
        public static PlayerOption<bool> HoverStatsStations;
        public static PlayerOption<bool> HoverStatsCreatures;
        public static PlayerOption<bool> HoverStatsPieces;
        public static Synced<bool> ShowBugSmashers;
        public static ConfigEntry<KeyboardShortcut> AdminPanelKey;
        /// <summary>
        /// This is one string holding possibly several IDs. How they are separated is decided by
        /// the code that splits it.
        /// </summary>
        public static Synced<string> AdminPanelSteamIds;
        public static Synced<string> AdminPanelRemoteMods;
        public static Synced<bool> AdminChangeLog;
        public static Synced<bool> AdminDevcommands;
        public static Synced<bool> LetStaffHelp;
        public static Synced<bool> AdminConsoleCommands;
        public static Synced<string> AdminCommandsOff;
        public static ConfigEntry<string> AdminCommandsOnJoin;
        public static PlayerOption<bool> MapCursorCoordinates;
        public static Synced<bool> MapCoordinatesForPlayers;
        public static ConfigEntry<KeyboardShortcut> MapTeleportKey;
        public static ConfigEntry<KeyboardShortcut> CommandPaletteKey;
        public static PlayerOption<bool> GodModeExtras;
        public static PlayerOption<bool> ShowEverySkill;
        public static PlayerOption<bool> StepAsideForOtherMods;
        public static PlayerOption<string> NeverStepAsideFor;
        public static PlayerOption<bool> CompanionMapIcons;
        public static PlayerOption<bool> PortalPickerOnUse;
        public static Synced<bool> CropsGrowAnywhere;
        public static Synced<string> ExtraCropBiomes;
        public static Synced<bool> BuildersLoadKilns;
        public static Synced<float> GuardRadius;
        public static Synced<float> GuardLeash;
        public static Synced<float> FeederRange;
        public static Synced<string> FeederLook;
        public static Synced<bool> CompanionUnstuck;
        public static Synced<float> CompanionRetreatHealth;
        public static Synced<bool> CompanionSmartFight;
        public static Synced<float> CompanionFoodDurationMultiplier;
        public static Synced<bool> CompanionLevelsEnabled;
        public static Synced<float> CompanionXpMultiplier;
        public static Synced<int> CompanionMaxLevel;
        public static Synced<bool> CompanionGearByLevel;
        public static Synced<bool> CompanionKeepLevels;
        public static Synced<bool> CompanionKeepGear;
        public static Synced<bool> CompanionNameFilter;
        public static Synced<int> CompanionDeathXpLoss;
        public static Synced<bool> CompanionJobs;
        public static Synced<int> CookStockTarget;
        public static Synced<bool> CookOrders;
        public static Synced<bool> AlchemistJob;
        public static Synced<bool> GuardPatrols;
        public static Synced<int> GuardWatchSeconds;
        public static Synced<bool> GathererCarts;
        public static Synced<bool> CompanionCrew;
        public static ConfigEntry<KeyboardShortcut> BuildCameraKey;
        public static ConfigEntry<KeyboardShortcut> QuickStackKey;
        public static PlayerOption<bool> QuickStackOnlyWhenOpen;
        public static PlayerOption<bool> QuickStackHotbar;
        public static ConfigEntry<KeyboardShortcut> SortKey;
        public static Synced<bool> FavouriteItems;
        public static ConfigEntry<KeyboardShortcut> FavouriteItemKey;
        public static ConfigEntry<KeyboardShortcut> EnchantRerollKey;
        public static ConfigEntry<KeyboardShortcut> EnchantRaiseKey;
        public static ConfigEntry<KeyboardShortcut> EnchantCleanseKey;
        public static ConfigEntry<KeyboardShortcut> EnchantFocusKey;
        public static Synced<bool> Transmog;
        public static ConfigEntry<KeyboardShortcut> TransmogKey;
        public static Synced<bool> TransmogOnlyForAllies;
        public static Synced<bool> WeaponTransmog;
        public static Synced<bool> EquipmentAndQuickSlotsAllowed;
        public static PlayerOption<bool> EquipmentAndQuickSlots;
        public static PlayerOption<int> FoodSlots;
        public static PlayerOption<bool> AmmoSlot;
        public static PlayerOption<bool> QuickSlotsAnyItem;
        public static ConfigEntry<KeyboardShortcut> QuickFood1Key;
        public static ConfigEntry<KeyboardShortcut> QuickFood2Key;
        public static ConfigEntry<KeyboardShortcut> QuickFood3Key;
        public static Synced<bool> CopyMapTableMarkers;
        public static PlayerOption<bool> TakeOthersMapTableMarkers;
        public static Synced<bool> TrashItems;
        public static ConfigEntry<KeyboardShortcut> TrashItemKey;
        public static ConfigEntry<KeyboardShortcut> RecycleItemKey;
        public static Synced<bool> RecyclingEnabled;
        public static Synced<float> RecycleReturn;
        public static ConfigEntry<KeyboardShortcut> StoreAllKey;
        public static ConfigEntry<KeyboardShortcut> RestockKey;
        public static PlayerOption<int> RestockAmmoTo;
        public static PlayerOption<int> RestockFoodTo;
        public static PlayerOption<bool> RestockOnlyFavourites;
        public static PlayerOption<string> SortBy;
        public static PlayerOption<bool> StorageButtons;
        public static Synced<bool> TrashRecycles;
        public static Synced<bool> HouseChests;
        public static ConfigEntry<KeyboardShortcut> TidyHouseKey;
        public static Synced<bool> ChestsPassToNeighbours;
        /// <summary>
        /// Like the beehive honey multiplier, this is an int, so fractional factors cannot be
        /// stored.
        /// </summary>
        public static Synced<int> ObliteratorYieldMultiplier;
        public static Synced<string> ObliteratorPassiveMode;
        public static Synced<string> ObliteratorPassiveItems;
        public static Synced<float> ObliteratorShrineRange;
        public static Synced<bool> ServerLeaderboard;
        public static ConfigEntry<KeyboardShortcut> LeaderboardKey;
        public static ConfigEntry<bool> HudLayoutEnabled;
        public static ConfigEntry<KeyboardShortcut> HudLayoutKey;
        public static ConfigEntry<bool> HudLayoutSnap;
        public static ConfigEntry<KeyboardShortcut> UpgradeTreeKey;
        public static ConfigEntry<KeyboardShortcut> DiplomacyKey;
        public static PlayerOption<bool> RadialMenuPage;
        public static ConfigEntry<float> PanelScaleSetting;
        public static ConfigEntry<float> HudBarLongest;
        public static ConfigEntry<string> RadialMenuExtras;
        public static Synced<string> RadialMenuAllowedMethods;
        /// <summary>
        /// This is a bare ConfigEntry, so whatever is entered is written into the config file as
        /// plain text like every other entry, and any copy of that file carries it.
        /// </summary>
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<bool> DiscordJoins;
        public static ConfigEntry<bool> DiscordBosses;
        public static ConfigEntry<bool> DiscordDeaths;
        public static ConfigEntry<bool> DiscordMilestones;
        public static ConfigEntry<int> DiscordOnlineMinutes;
        public static ConfigEntry<string> DiscordServerName;

        /// <summary>
        /// This is internal rather than private like the other section names, so other classes in
        /// the assembly can name it.
        /// </summary>
        internal const string SecDiscord = "9 - Discord";
        /// <summary>
        /// This is the key text of the webhook entry under SecDiscord. Changing it leaves a value
        /// saved under the old key unread, and the entry starts again from its default.
        /// </summary>
        internal const string WebhookKey = "Discord webhook URL";

        /// <summary>
        /// FileSystemWatcher raises its events on thread-pool threads, not Unity's main thread, so
        /// its handlers cannot safely call most Unity APIs directly. It also holds an
        /// operating-system handle until disposed.
        /// </summary>
        FileSystemWatcher _configWatcher;
        /// <summary>
        /// volatile makes each write visible to other threads at once and stops the JIT keeping the
        /// field in a register, which a flag set on one thread and polled on another needs. It does
        /// not make a read followed by a clear atomic.
        /// </summary>
        volatile bool _configDirty;
        bool _settingsDirty;
        bool _rememberOwnSave;
        bool _unsavedDirty;
        float _unsavedDue;
        bool _toldUnsaved;
        bool _lockDirty;
        float _lockDue;
        const float LockQuiet = 1f;
        /// <summary>
        /// This is a 64-bit field. C# guarantees atomic reads and writes only for 32-bit and
        /// smaller values and references, so on a 32-bit runtime a read racing a write from another
        /// thread can see a torn value.
        /// </summary>
        long _configChangedTicks;
        /// <summary>
        /// DateTime is a struct, so this starts as DateTime.MinValue rather than null, and every
        /// real file time compares as later than it.
        /// </summary>
        DateTime _configSeenWrite;
        /// <summary>
        /// This starts at 0, so any comparison against a running clock treats it as already reached
        /// on the first check.
        /// </summary>
        float _nextConfigPoll;
        bool _reloading;
        int _reloadChanges;
        /// <summary>
        /// This is static, unlike _harmony, so it belongs to the class and is shared across Plugin
        /// instances rather than owned by one.
        /// </summary>
        static Harmony _lateHarmony;
        int _polling;
        /// <summary>
        /// volatile on a reference makes a newly assigned string visible to other threads. Strings
        /// are immutable, so a reader that gets the reference always sees complete text.
        /// </summary>
        volatile string _pollTrouble;
        /// <summary>
        /// These timing fields are static and shared by the whole class. _slowestMs starts at 0 and
        /// _slowestTick and _tickNames at null until assigned.
        /// </summary>
        static bool _timed;
        static string[] _tickNames;
        static string _slowestTick;
        static double _slowestMs;
        /// <summary>
        /// A static reference keeps the referenced Plugin reachable while the field holds it, even
        /// after Unity destroys the component. Unity's overloaded == then reports that destroyed
        /// object as null although the C# reference is still set.
        /// </summary>
        static Plugin _watching;
    }
}
