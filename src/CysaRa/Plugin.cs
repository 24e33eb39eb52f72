/*
 * Declares the BepInEx plugin class for the game and the static fields that hold its settings, key
 * bindings and runtime bookkeeping. This part has no methods, so each static field gets its value,
 * if any, from code elsewhere, while the constants are fixed here. The attributes make BepInEx
 * load the plugin only under the game client or dedicated server executables, and only after
 * Jotunn. When one further optional plugin is present, BepInEx loads that plugin first. Jotunn's
 * network check requires the mod on both ends of a connection with matching major and minor
 * versions. Settings use three kinds of holder: Synced<T>, PlayerOption<T> and plain BepInEx
 * ConfigEntry<T>, and every reader depends on which one a field uses.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace CysaRa
{
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("thema.forsakenascension", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this id and by default names its config file after it
        /// (cysara.cfg). Changing it leaves saved settings behind in the old file, and plugins that
        /// declare a dependency on this id would no longer find it.
        /// </summary>
        public const string Guid = "cysara";
        /// <summary>
        /// Human-readable name that BepInEx shows when it loads the plugin; only Guid identifies
        /// the plugin.
        /// </summary>
        public const string DisplayName = "CysaRa";
        /// <summary>
        /// Feeds the BepInPlugin attribute, so it is the version Jotunn compares between peers
        /// under Minor strictness: 1.66.1 can join 1.66.9 but not 1.67.0. As a public const it is
        /// copied into any other assembly that reads it when that assembly is compiled.
        /// </summary>
        public const string Version = "1.66.1";

        /// <summary>
        /// Public const string, so other assemblies that read it keep the old value until they are
        /// rebuilt.
        /// </summary>
        public const string DevBuildKey = "CysaRaDevBuild";

        /// <summary>
        /// Static so any class can log without holding a Plugin reference. ManualLogSource is a
        /// class, so this field is null until assigned and logging through it before then throws.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Private static flag, false at load, shared by every Plugin instance and readable only
        /// inside this class.
        /// </summary>
        private static bool _detailToldQuiet;

        /// <summary>
        /// Static handle to a BepInEx ConfigFile, null until assigned. Each ConfigEntry field below
        /// stays tied to the file that bound it, and saving or reloading happens through that file,
        /// not through the entries.
        /// </summary>
        internal static BepInEx.Configuration.ConfigFile Settings;

        /// <summary>
        /// Instance field, so each Plugin object holds its own Harmony reference. The patches it
        /// applies still take effect process-wide, whichever object holds it.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Private const, so only code of this class reads it; it is a dotted three-part version
        /// string.
        /// </summary>
        private const string MinimumJotunn = "2.30.0";

        /// <summary>
        /// Internal static strings, null until some code assigns them, so readers have to allow for
        /// null.
        /// </summary>
        internal static string DependencyWarning;

        internal static string DependencyFound;

        /// <summary>
        /// Section names for the config file. BepInEx writes sections sorted by name, so the
        /// leading number keeps them in this order. BepInEx keys every entry by section plus key,
        /// so renaming a section moves its entries to new defaults and leaves the saved values
        /// orphaned.
        /// </summary>
        private const string SecQoL = "1 - Quality of Life";
        private const string SecPlayer = "2 - Player";
        private const string SecBuild = "3 - Building";
        private const string SecCombat = "4 - Combat";
        private const string SecCraft = "5 - Production";
        private const string SecWorld = "6 - World";
        private const string SecContent = "7 - Companions";
        private const string SecChests = "8 - Containers";

        /// <summary>
        /// One holder per setting. A field's declared type is the contract with every reader, so
        /// moving a setting between Synced&lt;T&gt;, PlayerOption&lt;T&gt; and ConfigEntry&lt;T&gt;
        /// changes how all its readers get its value.
        /// </summary>
        public static Synced<float> StackSizeMultiplier;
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
        /// <summary>
        /// A string rather than a bool or number, so the holder puts no limit on its contents and
        /// readers must interpret the text.
        /// </summary>
        public static Synced<string> WakeRestores;
        public static Synced<float> WorkbenchExtensionRangeMultiplier;
        public static Synced<bool> DoubleTapDodge;
        public static Synced<bool> UnderwaterDiving;
        public static Synced<float> DivingBreathSeconds;
        /// <summary>
        /// KeyboardShortcut is BepInEx's binding type: one main key plus optional modifier keys,
        /// stored as text in the config file. Key bindings throughout are plain ConfigEntry fields,
        /// not Synced or PlayerOption holders.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> DiveKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> DodgeKey;
        /// <summary>
        /// PlayerOption, Synced and ConfigEntry fields are interleaved rather than grouped by kind,
        /// so only the declared type, not the position, tells which kind a setting is.
        /// </summary>
        public static PlayerOption<bool> NoDoubleTapDodgeWhileBuilding;
        public static BepInEx.Configuration.ConfigEntry<bool> NoDoubleTapDodgeForMe;
        public static BepInEx.Configuration.ConfigEntry<bool> PlainCraftingWindow;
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
        /// <summary>
        /// Float multipliers. The field type itself allows zero, negative or huge values, so any
        /// range limit has to come from the holder or the reader.
        /// </summary>
        public static Synced<float> EnemyHealthMultiplier;
        public static Synced<float> EnemyDamageMultiplier;
        public static Synced<float> PlayerDamageMultiplier;
        public static Synced<float> SmelterSpeedMultiplier;
        public static Synced<float> FermenterSpeedMultiplier;
        public static Synced<float> BeehiveSpeedMultiplier;
        public static Synced<int> BeehiveHoneyMultiplier;
        public static Synced<int> BeehiveCapacity;
        public static Synced<float> FireplaceFuelMultiplier;
        public static Synced<bool> InfiniteFireplaceFuel;
        /// <summary>
        /// Whole seconds and minutes as int, so fractional values can't be stored here.
        /// </summary>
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickFillKey;
        public static PlayerOption<bool> WorldGridOnGround;
        public static PlayerOption<bool> ShowOreSupport;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> OreSupportKey;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PaintRoadKey;
        public static Synced<bool> HammerRemovesShipsAndCarts;
        public static Synced<bool> HammerRepairsShipsAnywhere;
        public static Synced<bool> BoatRepairNeedsWorkbench;
        public static Synced<bool> CultivatorClearsWild;
        public static Synced<bool> VehiclesComeApartWithCargo;
        public static Synced<bool> EverythingFloats;
        /// <summary>
        /// One size string per container kind; the string type puts no limit on the format, so an
        /// entry that doesn't match what readers expect is still stored as given.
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
        /// <summary>
        /// A PlayerOption beside the Synced alert settings above. They are separate fields, so each
        /// keeps its own value.
        /// </summary>
        public static PlayerOption<bool> SeaSerpentAlert;
        public static PlayerOption<bool> HrodvitnirDrawsBlood;
        public static Synced<bool> SailingSkillEnabled;
        public static Synced<float> ExploreRadiusSea;
        public static Synced<float> ExploreRadiusLand;
        public static Synced<string> WishboneFindTargets;
        public static Synced<float> WishboneReach;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> WishboneTargetKey;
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
        /// <summary>
        /// A plain ConfigEntry among Synced flashbang settings, so this one value uses a different
        /// holder type from its neighbours.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<float> FlashbangStrength;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> OffHandKey;
        public static PlayerOption<bool> WeaponReadoutEnabled;
        public static PlayerOption<string> WeaponReadoutPosition;
        public static BepInEx.Configuration.ConfigEntry<float> WeaponReadoutAcross;
        public static BepInEx.Configuration.ConfigEntry<float> WeaponReadoutUp;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AmmoSwitchKey;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> CartHitchKey;
        public static Synced<bool> MountsEnabled;
        public static Synced<bool> TamingRopesEnabled;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> MountWhistleKey;
        public static PlayerOption<float> SaddleSeatHeight;
        /// <summary>
        /// Plain ConfigEntry&lt;bool&gt; values, read and written through the ConfigFile that bound
        /// them rather than through a Synced or PlayerOption holder.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> SkipIntroEnabled;
        public static BepInEx.Configuration.ConfigEntry<bool> ThemedTitleScreen;
        public static BepInEx.Configuration.ConfigEntry<bool> YuleTitleScreen;
        public static BepInEx.Configuration.ConfigEntry<bool> KeepAchievements;
        public static BepInEx.Configuration.ConfigEntry<bool> DetailedLog;
        public static PlayerOption<bool> DeathCounterEnabled;
        public static PlayerOption<bool> ClockHudEnabled;
        /// <summary>
        /// Graphics choices held as free strings, not enums, so the entry accepts any text.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> LighterGraphics;
        public static BepInEx.Configuration.ConfigEntry<string> LighterShadows;
        public static BepInEx.Configuration.ConfigEntry<string> LighterGrass;
        public static BepInEx.Configuration.ConfigEntry<string> LighterDetail;
        public static BepInEx.Configuration.ConfigEntry<string> LighterEffects;
        public static Synced<bool> WorldGridEnabled;
        public static BepInEx.Configuration.ConfigEntry<float> WorldGridSize;
        public static BepInEx.Configuration.ConfigEntry<float> CropGridSize;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> WorldGridKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> WorldGridSizeKey;
        public static Synced<bool> ZoneBordersEnabled;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ZoneBordersKey;
        public static Synced<bool> SquareGroundTools;
        public static Synced<bool> ResetGroundEnabled;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> GroundHigherKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> GroundLowerKey;
        public static BepInEx.Configuration.ConfigEntry<float> GroundHeightStep;
        public static Synced<bool> ExcavationEnabled;
        public static Synced<float> ExcavationMaxSize;
        public static Synced<float> ExcavationMaxDepth;
        public static Synced<float> TerrainHeightLimit;
        public static Synced<float> SeaLevelOffset;
        public static Synced<float> ShoreWaveTaper;
        public static Synced<float> WaveRiseLimit;
        public static Synced<float> WaveFallLimit;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ExcavationKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ExcavationRotateLeftKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ExcavationRotateRightKey;
        public static PlayerOption<string> ExtraSnapPointsMode;
        public static Synced<bool> SignSnapPointsEnabled;
        public static Synced<bool> TargetSnapPointsEnabled;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TargetSnapPointKey;
        public static Synced<bool> FreeRotationEnabled;
        public static Synced<float> RotationStep;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TiltForwardKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TiltBackKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> RollLeftKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> RollRightKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ResetRotationKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TurnLeftKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TurnRightKey;
        public static Synced<bool> ArrowsPassThroughCages;
        public static Synced<bool> SmallerCrouchBody;
        public static Synced<float> CrouchHeight;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AreaWiderKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AreaNarrowerKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AreaLongerKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AreaShorterKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AreaSideKey;
        public static PlayerOption<bool> ShowAreaSize;
        /// <summary>
        /// Server-list details are plain ConfigEntry fields and keep the value in this machine's
        /// config file.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<bool> ServerListEnabled;
        public static BepInEx.Configuration.ConfigEntry<string> ServerListName;
        public static BepInEx.Configuration.ConfigEntry<string> ServerListAddress;
        public static BepInEx.Configuration.ConfigEntry<string> ServerListDescription;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> WaterproofKey;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PlanModeKey;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> AdminPanelKey;
        /// <summary>
        /// A single string holding the ids. The type gives no separator or format rule, so readers
        /// decide how to split it.
        /// </summary>
        public static Synced<string> AdminPanelSteamIds;
        public static Synced<string> AdminPanelRemoteMods;
        public static Synced<bool> AdminChangeLog;
        public static Synced<bool> AdminDevcommands;
        public static Synced<bool> LetStaffHelp;
        public static Synced<bool> AdminConsoleCommands;
        public static Synced<string> AdminCommandsOff;
        public static BepInEx.Configuration.ConfigEntry<string> AdminCommandsOnJoin;
        public static PlayerOption<bool> MapCursorCoordinates;
        public static Synced<bool> MapCoordinatesForPlayers;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> MapTeleportKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> CommandPaletteKey;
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
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> BuildCameraKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickStackKey;
        public static PlayerOption<bool> QuickStackOnlyWhenOpen;
        public static PlayerOption<bool> QuickStackHotbar;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SortKey;
        public static Synced<bool> FavouriteItems;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> FavouriteItemKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> EnchantRerollKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> EnchantRaiseKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> EnchantCleanseKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> EnchantFocusKey;
        public static Synced<bool> Transmog;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TransmogKey;
        public static Synced<bool> TransmogOnlyForAllies;
        public static Synced<bool> WeaponTransmog;
        public static Synced<bool> EquipmentAndQuickSlotsAllowed;
        public static PlayerOption<bool> EquipmentAndQuickSlots;
        public static PlayerOption<int> FoodSlots;
        public static PlayerOption<bool> AmmoSlot;
        public static PlayerOption<bool> QuickSlotsAnyItem;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickFood1Key;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickFood2Key;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> QuickFood3Key;
        public static Synced<bool> CopyMapTableMarkers;
        public static PlayerOption<bool> TakeOthersMapTableMarkers;
        public static Synced<bool> TrashItems;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TrashItemKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> RecycleItemKey;
        public static Synced<bool> RecyclingEnabled;
        public static Synced<float> RecycleReturn;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> StoreAllKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> RestockKey;
        public static PlayerOption<int> RestockAmmoTo;
        public static PlayerOption<int> RestockFoodTo;
        public static PlayerOption<bool> RestockOnlyFavourites;
        public static PlayerOption<string> SortBy;
        public static PlayerOption<bool> StorageButtons;
        public static Synced<bool> TrashRecycles;
        public static Synced<bool> HouseChests;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> TidyHouseKey;
        public static Synced<bool> ChestsPassToNeighbours;
        public static Synced<int> ObliteratorYieldMultiplier;
        public static Synced<string> ObliteratorPassiveMode;
        public static Synced<string> ObliteratorPassiveItems;
        public static Synced<float> ObliteratorShrineRange;
        public static Synced<bool> ServerLeaderboard;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> LeaderboardKey;
        public static BepInEx.Configuration.ConfigEntry<bool> HudLayoutEnabled;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> HudLayoutKey;
        public static BepInEx.Configuration.ConfigEntry<bool> HudLayoutSnap;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> UpgradeTreeKey;
        public static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> DiplomacyKey;
        public static PlayerOption<bool> RadialMenuPage;
        public static BepInEx.Configuration.ConfigEntry<float> PanelScaleSetting;
        public static BepInEx.Configuration.ConfigEntry<float> HudBarLongest;
        public static BepInEx.Configuration.ConfigEntry<string> RadialMenuExtras;
        public static Synced<string> RadialMenuAllowedMethods;
        /// <summary>
        /// A plain ConfigEntry&lt;string&gt;, so on save BepInEx writes this value as plain text
        /// into the config file like every other entry.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<string> DiscordWebhookUrl;
        public static BepInEx.Configuration.ConfigEntry<bool> DiscordJoins;
        public static BepInEx.Configuration.ConfigEntry<bool> DiscordBosses;
        public static BepInEx.Configuration.ConfigEntry<bool> DiscordDeaths;
        public static BepInEx.Configuration.ConfigEntry<bool> DiscordMilestones;
        /// <summary>
        /// Minutes as an int entry, so only whole minutes can be set.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> DiscordOnlineMinutes;
        public static BepInEx.Configuration.ConfigEntry<string> DiscordServerName;

        /// <summary>
        /// Continues the numbered section names after 8. It is internal, unlike the private section
        /// names above, so other classes in the assembly can bind entries into this section.
        /// WebhookKey lets them use the same key for the webhook entry.
        /// </summary>
        internal const string SecDiscord = "9 - Discord";
        internal const string WebhookKey = "Discord webhook URL";

        /// <summary>
        /// By default a FileSystemWatcher raises its events on thread-pool threads, so any state
        /// its handlers write is shared with Unity's main thread.
        /// </summary>
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Volatile so a write from a watcher thread is seen by the main thread's next read without
        /// a lock. Without it, a plain bool read could be cached and never seen to change.
        /// </summary>
        private volatile bool _configDirty;
        private bool _settingsDirty;
        private bool _rememberOwnSave;
        private bool _unsavedDirty;
        private float _unsavedDue;
        private bool _toldUnsaved;
        private bool _lockDirty;
        private float _lockDue;
        /// <summary>
        /// Const float, so its value is folded in wherever it is read and can't change at runtime.
        /// </summary>
        private const float LockQuiet = 1f;
        private long _configChangedTicks;
        /// <summary>
        /// DateTime defaults to DateTime.MinValue, so before the first assignment any real file
        /// write time compares as later.
        /// </summary>
        private DateTime _configSeenWrite;
        private float _nextConfigPoll;
        private bool _reloading;
        private int _reloadChanges;
        /// <summary>
        /// Static, unlike _harmony, so one reference is shared by all Plugin instances and outlives
        /// any single one; null until assigned.
        /// </summary>
        private static Harmony _lateHarmony;
        private int _polling;
        /// <summary>
        /// Volatile for the same cross-thread reason as _configDirty: a string reference written on
        /// one thread is seen by the next read on another.
        /// </summary>
        private volatile string _pollTrouble;
        /// <summary>
        /// Static timing fields shared by every instance. _slowestMs starts at 0.0, so any positive
        /// measured time compares greater. _tickNames and _slowestTick start null.
        /// </summary>
        private static bool _timed;
        private static string[] _tickNames;
        private static string _slowestTick;
        private static double _slowestMs;
        /// <summary>
        /// Static reference to one Plugin instance, null until set. While it holds an instance,
        /// that instance stays reachable and can't be collected.
        /// </summary>
        private static Plugin _watching;
    }
}
