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
            // BepInEx tells entries apart by section and key alone, so the order of these calls
            // neither moves nor resets a saved value. Each setting field gets its entry when its
            // group's call below runs, so code that reads these entries has to run after this
            // method.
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

        /// <summary>
        /// Binds the first and largest group, under SecQoL. It mixes three shapes of call. Bind is
        /// used for settings whose text calls them server settings. Own wraps a direct Config.Bind
        /// for personal options whose text speaks of a server that controls player options. A bare
        /// Config.Bind is used for keys and purely local choices, which pass through neither
        /// helper. A new entry belongs in the shape that matches its kind.
        /// </summary>
        private void BindSettingsQualityOfLife()
        {
            // The 1f literal makes this a float setting, so a fractional multiplier such as 1.5 is
            // kept as written. No range object is attached, so BepInEx keeps any number here, zero
            // and negative values included. Any limit on it belongs to the code that reads it.
            StackSizeMultiplier = Bind(SecQoL, "Stack size multiplier", 1f,
                "Multiplies how many of an item that stacks, or of a mead base, fit in one stack; items that hold one to a slot stay at one. 1 is the game's own. This is a server setting.");
            // The key text is what users see and edit in cysara.cfg. Changing it creates a new
            // entry at the default false, while BepInEx keeps the old line in the file as an
            // orphan. A player's saved true would therefore not carry over.
            HornCallsThemOver = Bind(SecQoL, "Horn calls them over", false,
                "Sounding a companion horn, unless you crouch, also calls your companions over to you. Needs Companions. This is a server setting.");
            // Nothing in this binding ties it to the setting above. BepInEx stores true here even
            // while Horn calls them over is false, so the pairing has to be checked where the two
            // are read.
            HornLeavesStayers = Bind(SecQoL, "Horn leaves stayers", false,
                "Companions told to stay keep their place when a horn calls them over. Needs Horn calls them over and Companions. This is a server setting.");
            // Bound straight with Config.Bind, not through Bind or Own, so neither helper's
            // handling reaches it. KeyboardShortcut.Empty has no main key, and BepInEx reports
            // such a shortcut as never pressed. Quick fill therefore stays idle until a player
            // writes a key here.
            QuickFillKey = Config.Bind(SecQoL, "Quick fill key", KeyboardShortcut.Empty,
                "Hold this key while you use a station to fill it with as much of its fuel, or of what it works on, as fits, from your bag and then, with Stations use nearby chests on, from chests nearby, when Quick fill stations is on. Empty turns the key off.");
            // Own takes the entry from Config.Bind and, as its second argument, the same default
            // again. Every Own call in this file passes matching values, false and false here, so
            // a changed default has to change in both places.
            ShowOreSupport = Own(Config.Bind(SecQoL, "Show ore support", false,
                "While a pickaxe is in hand, the ore deposit you look at shows how each piece is held up: green on the ground, amber held by its neighbours, red hanging from nothing. On a server that controls player options, the server's value is used while you are connected."), false);
            // Another empty shortcut bound directly. It lives in this group, although the server
            // settings it needs are bound in the World and Features groups further down.
            PaintRoadKey = Config.Bind(SecQoL, "Paint road key", KeyboardShortcut.Empty,
                "Hold this key on a carried map to paint roads on it. Empty turns the key off. Needs Paint roads on carried maps and Carried maps.");
            PlacedPickablesNotFarmable = Bind(SecQoL, "Placed pickables not farmable", false,
                "Meant to let berries, mushrooms and other pickables placed by players be picked for their loot only by the player who placed them; nothing treats placed pickables apart, so it has no effect. This is a server setting.");
            // Unlike most float settings here, this one carries an AcceptableValueRange, so
            // BepInEx clamps the value whenever it is loaded or set. A file value of 10 reads back
            // as 5, and 0.1 reads back as 0.25. The file also shows the range beside the entry.
            // The range constructor throws unless its low end is below its high end. Swapping
            // 0.25f and 5f would therefore throw here and leave every later entry of this method
            // unbound.
            TieredPortalGlow = Own(Config.Bind(SecQoL, "Tiered portal glow", 1f, new ConfigDescription(
                "How bright the glow of tiered portals is, with Tiered portals enabled on, and of the game's own portals with Glow on game portals on (0.25 to 5). 1 is as made. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0.25f, 5f))), 1f);
            // The only brightness entry with a range object. The value 0 lies inside 0 to 3 and
            // survives loading, while a file value of 4 loads as 3.
            NightBrightness = Own(Config.Bind(SecQoL, "Night brightness", 1f, new ConfigDescription(
                "How bright nights are (0 to 3). 1 is the game's own. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 3f))), 1f);
            // No range object is attached, though the text names 0 to 1, so BepInEx keeps a file
            // value such as 1.5 as written. Any bound on it belongs to the code that reads the
            // entry.
            FogDensity = Own(Config.Bind(SecQoL, "Fog density", 1f,
                "How thick fog is (0 to 1): 0.5 is half as thick, 0 clears it. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            // First of nine biome entries of one shape: a key of its own, a float default of 1, no
            // range object, and Own repeating 1. Because none has a range, a file value of 0 or 10
            // is kept, even though both lie outside the 0.5 to 3 the text names.
            MeadowsBrightness = Own(Config.Bind(SecQoL, "Meadows brightness", 1f,
                "How bright the Meadows are (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            BlackForestBrightness = Own(Config.Bind(SecQoL, "Black Forest brightness", 1f,
                "How bright the Black Forest is (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            SwampBrightness = Own(Config.Bind(SecQoL, "Swamp brightness", 1f,
                "How bright the Swamp is (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            MountainBrightness = Own(Config.Bind(SecQoL, "Mountain brightness", 1f,
                "How bright the Mountains are (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            PlainsBrightness = Own(Config.Bind(SecQoL, "Plains brightness", 1f,
                "How bright the Plains are (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            MistlandsBrightness = Own(Config.Bind(SecQoL, "Mistlands brightness", 1f,
                "How bright the Mistlands are (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            AshlandsBrightness = Own(Config.Bind(SecQoL, "Ashlands brightness", 1f,
                "How bright the Ashlands are (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            DeepNorthBrightness = Own(Config.Bind(SecQoL, "Deep North brightness", 1f,
                "How bright the Deep North is (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            OceanBrightness = Own(Config.Bind(SecQoL, "Ocean brightness", 1f,
                "How bright the Ocean is (0.5 to 3); the fog there brightens or dims with it, by half as much. 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 1f);
            // Paired with Tiered portal glow above, whose brightness its text also covers. Each is
            // bound on its own, so either can be set without the other.
            GlowOnGamePortals = Own(Config.Bind(SecQoL, "Glow on game portals", false,
                "The game's own portals glow like tiered portals do. On a server that controls player options, the server's value is used while you are connected."), false);
            // The server-wide switch for the picker. The personal Portal picker on E, bound near
            // the end of this method, only chooses which input opens it.
            PortalDestinationPicker = Bind(SecQoL, "Portal destination picker", false,
                "Use while holding the alternate place key on a portal opens a list of the portals in the world to choose where you go, or plain use with Portal picker on E. This is a server setting.");
            // Its text names two server settings, Hunting skill and Hunting glow allowed, which
            // are bound in the Combat group. This personal entry is stored on its own regardless
            // of them.
            HuntingGlow = Own(Config.Bind(SecQoL, "Hunting glow", false,
                "With the Hunting skill, creatures you can hunt nearby glow so you can find them, unless Hunting glow off for me is on. Needs Hunting skill and Hunting glow allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            // Default 1 with no range object. The text's 0.25 to 3 is not enforced by BepInEx, so
            // 0 or a negative value would load as written.
            HuntingGlowStrength = Own(Config.Bind(SecQoL, "Hunting glow strength", 1f,
                "How bright the hunting glow is (0.25 to 3), before it grows with your Hunting skill. Needs Hunting glow, Hunting skill and Hunting glow allowed. On a server that controls player options, the server's value is used while you are connected."), 1f);
            // A float multiplier with no range object. Under the text's rule, 0.5 halves how many
            // tames may crowd together before breeding stops, and 2 doubles it.
            BreedingLimitMultiplier = Bind(SecQoL, "Breeding limit multiplier", 1f,
                "Multiplies how many tame animals may live near each other before they stop breeding. 1 is the game's own. This is a server setting.");
            // The hitch switch and its range are server settings. The key bound two entries down
            // is bound directly, as each player's own.
            CartHitchEnabled = Bind(SecQoL, "Cart hitch enabled", false,
                "Lets you hitch a nearby cart with the cart hitch key, without walking into its shafts. Needs Cart hitch key set, as it is empty at first. This is a server setting.");
            // Range takes the default and then the low and high ends: 5, then 2 and 10 here,
            // matching the (2 to 10) in the text. When changing any of these numbers, keep the
            // text in step, since the text is what the file shows.
            CartHitchRange = Range(SecQoL, "Cart hitch range", 5f, 2f, 10f,
                "How far, in metres, the cart hitch key reaches for a cart (2 to 10). Needs Cart hitch enabled, and Cart hitch key set, as it is empty at first. This is a server setting.");
            // Bound directly, so each player picks their own key, while the server decides through
            // Cart hitch enabled whether hitching is allowed at all.
            CartHitchKey = Config.Bind(SecQoL, "Cart hitch key", KeyboardShortcut.Empty,
                "The key that hitches or unhitches a cart near you. Empty turns the key off. Needs Cart hitch enabled.");
            // A float offset in metres with default 0 and no range. A value of -0.1 lowers the
            // seat by ten centimetres, and 0 keeps the worked out seat; Own is passed 0 to match.
            SaddleSeatHeight = Own(Config.Bind(SecQoL, "Saddle seat height", 0f,
                "Lifts or lowers where you sit on a mount, in metres, to fit the saddle. 0 keeps the worked out seat. On a server that controls player options, the server's value is used while you are connected."), 0f);
            // The intro and title screen entries concern the start of the game, before any world
            // is joined. They are bound directly with no helper.
            SkipIntroEnabled = Config.Bind(SecQoL, "Skip intro", false,
                "Skips the logos and the intro film when the game starts.");
            ThemedTitleScreen = Config.Bind(SecQoL, "Themed title screen", false,
                "Shows CysaRa's own picture behind the title screen.");
            YuleTitleScreen = Config.Bind(SecQoL, "Yule title screen", false,
                "Shows the Yule picture behind the title screen at Yule, from the 1st of December to the 6th of January.");
            // Bound directly, so each machine decides for itself. Nothing in this binding consults
            // the server settings.
            KeepAchievements = Config.Bind(SecQoL, "Keep achievements", false,
                "Keeps the game's achievements, and CysaRa's saga deeds, working in a world where cheats or devcommands have been used, and lets cheat commands run without the confirmcheats step.");
            DetailedLog = Config.Bind(SecQoL, "Detailed log", false,
                "Writes every repeated line to the log instead of only the first of each kind. Useful when reporting a problem.");
            DeathCounterEnabled = Own(Config.Bind(SecQoL, "Death counter", false,
                "Counts your deaths and shows the count on the HUD. On a server that controls player options, the server's value is used while you are connected."), false);
            ClockHudEnabled = Own(Config.Bind(SecQoL, "Clock", false,
                "Shows a clock on the HUD: the day and the time of day in the game, then the time on this machine. On a server that controls player options, the server's value is used while you are connected."), false);
            // A free string rather than an enum, so any text is stored as written. With no
            // AcceptableValueList attached, BepInEx neither lists the presets in the file nor
            // refuses a misspelt one.
            LighterGraphics = Config.Bind(SecQoL, "Lighter graphics", "",
                "A preset that lowers graphics for slow machines: Balanced, Low end, or Keep for the game's own. Lighter shadows, grass and detail follow it while they are empty or Preset, and Lighter effects too at Low end.");
            // Empty is one of the values the text gives to following Lighter graphics, so an
            // untouched entry follows the preset. Keep, Least and any other word each mean
            // something different, and the entry accepts all of them.
            LighterShadows = Config.Bind(SecQoL, "Lighter shadows", "",
                "How much shadows are lowered: Keep leaves them, Least switches them off, any other word eases them, and empty or Preset follows Lighter graphics.");
            LighterGrass = Config.Bind(SecQoL, "Lighter grass", "",
                "How much grass is thinned: Keep leaves it, Least takes it away, any other word halves it and draws it less far, and empty or Preset follows Lighter graphics.");
            LighterDetail = Config.Bind(SecQoL, "Lighter detail", "",
                "How much far detail is lowered: Keep leaves it, Least lowers it most, any other word eases it, and empty or Preset follows Lighter graphics.");
            // The one lighter entry whose empty value does not simply follow the preset. By its
            // text it lowers effects only at Low end, so Balanced leaves effects alone.
            LighterEffects = Config.Bind(SecQoL, "Lighter effects", "",
                "How much effects such as particles are lowered: Keep leaves them, Least lowers them most, any other word eases them, and empty or Preset lowers them only when Lighter graphics is Low end.");
            ShowMeadLine = Own(Config.Bind(SecQoL, "Show the mead line", false,
                "Meant to show a line on the HUD with the meads and their time left; it is only listed among the personal choices and nothing draws the line, so it has no effect. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowGuideHint = Own(Config.Bind(SecQoL, "Show the guide hint on join", false,
                "Tells you on joining a world how to open the guide to what this world has switched on. On a server that controls player options, the server's value is used while you are connected."), false);
            // Each hint shows once per join of a world, not once ever. A player who leaves and
            // rejoins sees a hint again when it matters again.
            ShowFeatureHints = Own(Config.Bind(SecQoL, "Show feature hints", false,
                "Shows short hints about CysaRa's features in the middle of the screen, each once each time you join a world, when they first matter. On a server that controls player options, the server's value is used while you are connected."), false);
            NorseMeanings = Own(Config.Bind(SecQoL, "Norse meanings", false,
                "Writes the meaning of CysaRa's Norse names beside them in brackets, in your language, map pins too. On a server that controls player options, the server's value is used while you are connected."), false);
            // Gated by a Farming level setting bound elsewhere. Turning this on while that level
            // is above the player's skill shows nothing yet.
            ShowGrowTimers = Own(Config.Bind(SecQoL, "Show grow timers", false,
                "Crops and saplings show how long they still need to grow, and picked bushes how long until they grow back, when you look at them, once your Farming skill reaches Grow timers need Farming level. On a server that controls player options, the server's value is used while you are connected."), false);
            // The first of three thresholds built on Tame info by Ranching skill. This one uses
            // that value as it stands.
            ShowTamingProgress = Own(Config.Bind(SecQoL, "Show taming progress", false,
                "A creature being tamed shows how far its taming has come when you look at it, once your Ranching skill reaches Tame info by Ranching skill while that and Ranching skill are set. On a server that controls player options, the server's value is used while you are connected."), false);
            // The threshold is Tame info by Ranching skill plus 15, capped at 100. With that set
            // to 50, breeding status shows from 65; set to 90, it shows from 100, not 105.
            ShowBreedingStatus = Own(Config.Bind(SecQoL, "Show breeding status", false,
                "Tame creatures show whether they can breed and how near they are to it when you look at them, once your Ranching skill reaches 15 above Tame info by Ranching skill (100 at most) while that and Ranching skill are set. On a server that controls player options, the server's value is used while you are connected."), false);
            // Plus 30 here, with the same cap of 100. A base of 50 needs Ranching 80, while every
            // base from 70 up needs 100.
            ShowTameInfo = Own(Config.Bind(SecQoL, "Show tame info", false,
                "Looking at a creature that can be tamed shows what it eats and, until it is tamed, which saddle it is ridden with, once your Ranching skill reaches 30 above Tame info by Ranching skill (100 at most) while that and Ranching skill are set. On a server that controls player options, the server's value is used while you are connected."), false);
            // The 40 m reach and the cap of 24 animals are fixed in the text, not settings. Only
            // the on and off switch is stored here.
            TameLabelsFromAfar = Own(Config.Bind(SecQoL, "Tame labels from afar", false,
                "The taming and breeding labels show over the animals within 40 m at once, at most 24, not only the one you look right at. Needs Show taming progress or Show breeding status. On a server that controls player options, the server's value is used while you are connected."), false);
            HideDustClouds = Own(Config.Bind(SecQoL, "Hide dust clouds", false,
                "Placing, removing and repairing pieces and working the ground make no dust clouds. On a server that controls player options, the server's value is used while you are connected."), false);
            // Holds a written offset such as 2,0,-1|0,90,0: two centimetres along x and minus one
            // along z, then a 90 degree yaw. Either half may be left out, so 0,0,5 alone only
            // moves the weapon and |0,0,15 alone only turns it. The empty default is passed to
            // both Config.Bind and Own.
            HolsterOffsetOneHanded = Own(Config.Bind(SecQoL, "Holster offset one-handed", "",
                "How far a holstered one-handed weapon, or a torch holstered on the right, is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetTwoHanded = Own(Config.Bind(SecQoL, "Holster offset two-handed", "",
                "How far a holstered two-handed weapon is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetBow = Own(Config.Bind(SecQoL, "Holster offset bow", "",
                "How far a holstered bow is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetShield = Own(Config.Bind(SecQoL, "Holster offset shield", "",
                "How far a holstered shield is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            HolsterOffsetTool = Own(Config.Bind(SecQoL, "Holster offset tool", "",
                "How far a holstered tool, or a torch holstered on the left, is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            // The six holster offset entries share one written format and one empty default. By
            // their text, each takes effect only while Holstered weapon positions, bound near the
            // end of this method, is on and Carried weapons on the body is off.
            HolsterOffsetAtgeir = Own(Config.Bind(SecQoL, "Holster offset atgeir", "",
                "How far a holstered atgeir is moved from its built-in place, as x, y, z in centimetres, then a bar and how far it is turned, as pitch, yaw, roll in degrees (either part may be left out), when Holstered weapon positions is on and Carried weapons on the body is off. Empty keeps the built-in place. On a server that controls player options, the server's value is used while you are connected."), "");
            // The three crafting window extras, search, sort and tabs, all yield to Plain crafting
            // window, a bare Config.Bind in the Production group. A player who keeps the plain
            // window sees none of them, whatever these say.
            CraftingSearch = Own(Config.Bind(SecQoL, "Crafting search", false,
                "Adds a search box to the crafting window to find a recipe by name; the Hall interface style has it even with this off. Not while Plain crafting window is on. On a server that controls player options, the server's value is used while you are connected."), false);
            CraftSortButton = Own(Config.Bind(SecQoL, "Craft sort button", false,
                "Adds a button to the crafting window that sorts the recipe list. Not while Plain crafting window is on. On a server that controls player options, the server's value is used while you are connected."), false);
            // By the text, the Hall interface style brings tabs and search by itself, so false
            // here does not hide them under that style.
            CraftCategoryTabs = Own(Config.Bind(SecQoL, "Craft category tabs", false,
                "Splits the crafting window's recipe list into tabs by kind (weapons, armour, food and so on); the Hall interface style has them even with this off. Not while Plain crafting window is on. On a server that controls player options, the server's value is used while you are connected."), false);
            FermenterTimer = Own(Config.Bind(SecQoL, "Fermenter timer", false,
                "A fermenter shows how long until its mead is done when you look at it. On a server that controls player options, the server's value is used while you are connected."), false);
            // The string default Both is passed to Config.Bind and again to Own. The text names
            // three values, and the entry also covers the Production timers, so a change here
            // affects more than the fermenter.
            FermenterTimerStyle = Own(Config.Bind(SecQoL, "Fermenter timer style", "Both",
                "How the fermenter timer and the Production timers show: Text in words, Bar as a bar, Both as both. On a server that controls player options, the server's value is used while you are connected."), "Both");
            // The master switch for hover stats. By their text, the Hover stats entries below, and
            // Hover stats build pieces near the end of this method, each choose one kind of target
            // and do nothing while this is off.
            HoverStats = Own(Config.Bind(SecQoL, "Hover stats", false,
                "Looking at items, pickables, chests, stations, creatures and building pieces shows more about them; the Hover stats settings below choose which. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsItems = Own(Config.Bind(SecQoL, "Hover stats items", false,
                "With Hover stats on, items lying on the ground show their weight, and their stack, quality and durability where they have them, when you look at them. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsPickables = Own(Config.Bind(SecQoL, "Hover stats pickables", false,
                "With Hover stats on, berries, mushrooms and other pickables ready to pick show what they give and how long they take to grow back once picked. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsContainers = Own(Config.Bind(SecQoL, "Hover stats containers", false,
                "With Hover stats on, chests show how full they are and what they hold most of. On a server that controls player options, the server's value is used while you are connected."), false);
            // An int range clamped by BepInEx: a file value of 9 loads as 5, and -1 loads as 0.
            // The same count also sets the chest's item icons, so 0 still leaves one icon by the
            // text.
            HoverStatsTopItems = Own(Config.Bind(SecQoL, "Hover stats top items", 3, new ConfigDescription(
                "How many of the items a chest holds most of show when you look at it (0 to 5), in its hover stats, with Hover stats and Hover stats containers on, and in its Item icons on hover. 0 shows only how full it is, and one icon. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 5))), 3);
            HoverStatsStations = Own(Config.Bind(SecQoL, "Hover stats stations", false,
                "With Hover stats on, crafting stations show their level and how many extensions they have. On a server that controls player options, the server's value is used while you are connected."), false);
            HoverStatsCreatures = Own(Config.Bind(SecQoL, "Hover stats creatures", false,
                "With Hover stats on, creatures show their health when you look at them. On a server that controls player options, the server's value is used while you are connected."), false);
            ShowBugSmashers = Bind(SecQoL, "Show bug smashers", false,
                "Sets up a stone at the start for the players who helped find and fix CysaRa's bugs; this build carries no names, so it says nobody yet. This is a server setting.");
            // Gated twice. It needs Admin devcommands, bound in the World group, and the host's
            // own standing depends on Admin panel Steam IDs, bound further down.
            AdminConsoleCommands = Bind(SecQoL, "Admin console commands", false,
                "Lets admins use CysaRa's console commands while Admin devcommands is on. The host of a world may always use them, unless Admin panel Steam IDs is filled in and leaves the host out. This is a server setting.");
            MapCursorCoordinates = Own(Config.Bind(SecQoL, "Map cursor coordinates", false,
                "For admins, the big map shows the world coordinates under the mouse. On a server that controls player options, the server's value is used while you are connected."), false);
            // The server switch that shows coordinates to every player. Map cursor coordinates
            // above is the personal, admin-only one, so either can show them.
            MapCoordinatesForPlayers = Bind(SecQoL, "Map coordinates for players", false,
                "The big map shows every player the world coordinates under the mouse. This is a server setting.");
            CommandPaletteKey = Config.Bind(SecQoL, "Command palette key", KeyboardShortcut.Empty,
                "The key that opens the admin panel's console line straight away, to type a command. Empty turns the key off.");
            // Applies only to an admin in god mode, so for any other player its value makes no
            // difference.
            GodModeExtras = Own(Config.Bind(SecQoL, "God mode extras", false,
                "For an admin in god mode, using stamina and eitr costs nothing and nothing staggers you. On a server that controls player options, the server's value is used while you are connected."), false);
            CompanionMapIcons = Own(Config.Bind(SecQoL, "Companion map icons", false,
                "Every companion around you, not only yours, is marked on the map. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bound directly, not through Own, so moving HUD pieces is each player's own choice.
            // It works with HUD layout key below and with HUD layout snap in the Building group.
            HudLayoutEnabled = Config.Bind(SecQoL, "Move HUD pieces", false,
                "Lets you move the parts of the HUD where you want them with the HUD layout key. Needs HUD layout key set, as it is empty at first.");
            HudLayoutKey = Config.Bind(SecQoL, "HUD layout key", KeyboardShortcut.Empty,
                "The key that opens the HUD layout editor, to move the parts of the HUD. Empty turns the key off. Needs Move HUD pieces.");
            RadialMenuPage = Own(Config.Bind(SecQoL, "Radial menu page", false,
                "Adds a page to the radial menu with buttons for CysaRa's keys and settings. On a server that controls player options, the server's value is used while you are connected."), false);
            // The text gives 0.25 to 3, yet no range object is attached. One would change the
            // meaning here: AcceptableValueRange(0.25f, 3f) would clamp the default 0, which means
            // size by the screen, up to 0.25.
            PanelScaleSetting = Config.Bind(SecQoL, "Panel scale", 0f,
                "How big CysaRa's windows are drawn (0.25 to 3). 0 sizes them by the screen.");
            // Default 400 pixels with no range object. The 128 to 2000 in the text is not enforced
            // by BepInEx, so a file value of 50 is kept as written.
            HudBarLongest = Config.Bind(SecQoL, "HUD bar longest", 400f,
                "The longest, in pixels, the health, stamina and eitr bars may grow (128 to 2000); a longer bar is cut to it.");
            // A personal list of buttons, bound directly, with pairs split by semicolons. By the
            // text, any method: action written here is still subject to the server's Radial menu
            // allowed methods, bound next, unless the player is the host or an admin.
            RadialMenuExtras = Config.Bind(SecQoL, "Radial menu extras", "",
                "Buttons of your own for the radial menu's CysaRa page, as Label=action pairs apart by semicolons, where the action is key: a key to press, method: a method to run, toggle: or step: a setting, or command: an admin panel command. Needs Radial menu page.");
            // A server-side list matched by full name, or by a type followed by .*. It is split by
            // commas, while Radial menu extras splits its pairs by semicolons, so the two lists
            // use different separators.
            RadialMenuAllowedMethods = Bind(SecQoL, "Radial menu allowed methods", "",
                "Methods, by full name or by type followed by .*, apart by commas, that players' radial menu buttons may run on this server. The host and admins may run any. Needs Radial menu page and Radial menu extras. This is a server setting.");
            // Empty lets everyone on adminlist.txt in. Once any ID is written, the host too has to
            // be listed to keep the admin console commands above, by that setting's text.
            AdminPanelSteamIds = Bind(SecQoL, "Admin panel Steam IDs", "",
                "Steam IDs (or other platform or PlayFab IDs), apart by commas, of the admins who may use CysaRa's admin powers on this server: the admin panel and its settings, the admin tools and commands, and admin access to locked chests and doors. Empty lets everyone on adminlist.txt use them. This is a server setting.");
            // Shapes how the Holster offset entries apply: by their text, they take effect only
            // while this is off.
            CarriedWeaponsOnBody = Own(Config.Bind(SecQoL, "Carried weapons on the body", false,
                "Weapons and tools you carry but are not holding show on your body, on your back and belt. On a server that controls player options, the server's value is used while you are connected."), false);
            // The server switch for double-tap dodging. Players can still opt out with No double
            // tap dodge for me in the Player group, bound directly, or No double tap dodge while
            // building in the Building group, bound through Own.
            DoubleTapDodge = Bind(SecQoL, "Double tap to dodge", false,
                "Tapping a direction key twice quickly dodges that way, unless the player turns it off with No double tap dodge for me (or, while building, No double tap dodge while building). This is a server setting.");
            HideSkyTree = Own(Config.Bind(SecQoL, "Hide the sky tree", false,
                "Hides Yggdrasil, the great tree in the sky. On a server that controls player options, the server's value is used while you are connected."), false);
            // Turns on the six Holster offset entries above. It is bound after them, which does
            // not matter, since binding order has no effect on what is read.
            HolsterWeaponPositions = Own(Config.Bind(SecQoL, "Holstered weapon positions", false,
                "Lets you set where each kind of holstered weapon sits on your body with the Holster offset settings. On a server that controls player options, the server's value is used while you are connected."), false);
            // The seventh hover stats kind, bound here rather than with the others. It still needs
            // Hover stats on.
            HoverStatsPieces = Own(Config.Bind(SecQoL, "Hover stats build pieces", false,
                "With Hover stats on, building pieces show their health and support. On a server that controls player options, the server's value is used while you are connected."), false);
            LetStaffHelp = Bind(SecQoL, "Let CysaRa staff help here", false,
                "Lets CysaRa's staff past the Admin panel Steam IDs list on this server while they play here, so they can help when they are admins; this build lists no staff, so it lets no one past. This is a server setting.");
            PortalPickerOnUse = Own(Config.Bind(SecQoL, "Portal picker on E", false,
                "Using a portal opens the destination picker, when Portal destination picker is on; with this off, the picker opens with use while holding the alternate place key instead. On a server that controls player options, the server's value is used while you are connected."), false);
            // The cap of 500 marks, with ships and carts first, is fixed in the text. In a world
            // with many craft, some portals go unmarked once ships and carts fill the cap.
            MapShipsAndPortals = Bind(SecQoL, "Ships and portals on the map", false,
                "Ships, carts and portals in the world are marked on the map, not only yours, up to 500 marks, ships and carts first. This is a server setting.");
            ShowAreaSize = Own(Config.Bind(SecQoL, "Show area size while building", false,
                "Meant to show the size of the build or ground area while you build; it is only listed among the personal choices and nothing shows the size, so it has no effect. On a server that controls player options, the server's value is used while you are connected."), false);
            // Works with Tame pantry range, bound in the Production group, which sets how far a
            // hungry tame looks for a chest.
            TamesEatFromChests = Bind(SecQoL, "Tames eat from nearby chests", false,
                "Hungry tame creatures eat food from chests near them. This is a server setting.");
        }

        /// <summary>
        /// Binds the Player group under SecPlayer. It is mostly server multipliers and bonuses
        /// through Bind and Range. A few keys and the No double tap dodge for me switch are bound
        /// directly, and there is one Own option.
        /// </summary>
        private void BindSettingsPlayer()
        {
            // Multiplies every item's weight. At 0.5, a stack weighing 40 counts as 20. It is a
            // float with no range object.
            ItemWeightMultiplier = Bind(SecPlayer, "Item weight multiplier", 1f,
                "Multiplies how much every item weighs. 1 is the game's own. This is a server setting.");
            AutoPickupRangeMultiplier = Bind(SecPlayer, "Auto pickup range multiplier", 1f,
                "Multiplies how far around you items are picked up by themselves. 1 is the game's own. This is a server setting.");
            // 0 loses nothing, by the text. As a float without a range, a negative value is also
            // stored as written.
            SkillLossOnDeathMultiplier = Bind(SecPlayer, "Skill loss on death multiplier", 1f,
                "Multiplies how much skill you lose when you die: 0 loses nothing. 1 is the game's own. This is a server setting.");
            // Additive, so the default is 0 rather than 1. A value of 100 adds 100 to every
            // player's carry limit.
            CarryWeightBonus = Bind(SecPlayer, "Carry weight bonus", 0f,
                "Adds this much to how much every player can carry. 0 is the game's own. This is a server setting.");
            // No range object, so values above 1 stay in the file as written, and the text treats
            // them the same as 1. BepInEx does not clamp values below 0.25 either.
            CarryWeightScale = Bind(SecPlayer, "Carry weight scale", 1f,
                "Scales how much a player can carry, between 0.25 and 1: 0.5 is half. 1 or more leaves it as it is. This is a server setting.");
            // Changes what Carry weight scale acts on. Take a base of 300 plus 150 from a belt
            // with a scale of 0.5. With this on, the result is 150 plus 150, 300. With it off, the
            // result is half of 450, 225.
            CarryWeightScaleBaseOnly = Bind(SecPlayer, "Carry weight scale base only", false,
                "Carry weight scale lowers only the base carry weight, not what belts and bonuses add on top. This is a server setting.");
            // The three regeneration multipliers are independent floats, each 1 by default. Under
            // the text's rule, 2 doubles that pool's return rate and 0 stops it.
            StaminaRegenMultiplier = Bind(SecPlayer, "Stamina regen multiplier", 1f,
                "Multiplies how fast stamina comes back. 1 is the game's own. This is a server setting.");
            HealthRegenMultiplier = Bind(SecPlayer, "Health regen multiplier", 1f,
                "Multiplies how fast health comes back. 1 is the game's own. This is a server setting.");
            SmoothHealthRegen = Bind(SecPlayer, "Smooth health regen", false,
                "Health comes back a little every moment instead of in a lump every ten seconds, as the game does. This is a server setting.");
            EitrRegenMultiplier = Bind(SecPlayer, "Eitr regen multiplier", 1f,
                "Multiplies how fast eitr comes back. 1 is the game's own. This is a server setting.");
            // The three base bonuses are additive, default 0, with no range object, so negative
            // values that lower the base are stored as written.
            BaseHealthBonus = Bind(SecPlayer, "Base health bonus", 0f,
                "Adds this much to every player's base health. 0 is the game's own. This is a server setting.");
            BaseStaminaBonus = Bind(SecPlayer, "Base stamina bonus", 0f,
                "Adds this much to every player's base stamina. 0 is the game's own. This is a server setting.");
            BaseEitrBonus = Bind(SecPlayer, "Base eitr bonus", 0f,
                "Adds this much to every player's base eitr. 0 is the game's own. This is a server setting.");
            // Range with a float default of 1 between 0.5 and 10. The text's numbers match these
            // arguments.
            ComfortRangeMultiplier = Range(SecPlayer, "Comfort range multiplier", 1f, 0.5f, 10f,
                "Multiplies how far around you comfort pieces count while resting (0.5 to 10). 1 is the game's own. This is a server setting.");
            // An int between 0 and 20, unlike the float ranges around it, so only whole comfort
            // levels can be added.
            ComfortLevelBonus = Range(SecPlayer, "Comfort level bonus", 0, 0, 20,
                "Adds this much to every player's comfort level while resting (0 to 20). 0 is the game's own. This is a server setting.");
            // Range 0.1 to 10 around a default of 1. A value of 2 doubles how long rested lasts,
            // and 0.5 halves it.
            RestedDurationMultiplier = Range(SecPlayer, "Rested duration multiplier", 1f, 0.1f, 10f,
                "Multiplies how long the rested bonus lasts (0.1 to 10). 1 is the game's own. This is a server setting.");
            WakeFullyRestored = Bind(SecPlayer, "Wake fully restored", false,
                "Waking up from sleep refills what Wake restores names. This is a server setting.");
            // String default Everything. By the text, any of Health, Stamina and Eitr may be
            // listed instead, so Health, Stamina leaves eitr as it was. It matters only while Wake
            // fully restored, just above, is on.
            WakeRestores = Bind(SecPlayer, "Wake restores", "Everything",
                "What waking up refills, when Wake fully restored is on: Everything, or any of Health, Stamina and Eitr. This is a server setting.");
            // The server switch. Dive key, bound directly two entries down, is each player's own
            // and starts empty, so diving needs both.
            UnderwaterDiving = Bind(SecPlayer, "Underwater diving", false,
                "Lets players dive under water with the dive key and swim there while their breath lasts. Needs Dive key set, as it is empty at first. This is a server setting.");
            // 45 seconds of base breath, a float with no range. Skill, gear and potions lengthen
            // it further by the text, so this is the floor, not the total.
            DivingBreathSeconds = Bind(SecPlayer, "Diving breath seconds", 45f,
                "How many seconds a player can hold their breath under water while diving, before skill, diving gear and potions lengthen it. Needs Underwater diving. This is a server setting.");
            DiveKey = Config.Bind(SecPlayer, "Dive key", KeyboardShortcut.Empty,
                "The key that dives under water while swimming, when Underwater diving is on. Empty turns the key off.");
            // A separate dodge key, independent of the double tap setting. It starts empty, so it
            // does nothing until set.
            DodgeKey = Config.Bind(SecPlayer, "Dodge key", KeyboardShortcut.Empty,
                "A key of its own that dodges the way you are moving. Empty turns the key off.");
            // Bound directly with no helper, so it stays the player's own switch. It only matters
            // where the server has Double tap to dodge on.
            NoDoubleTapDodgeForMe = Config.Bind(SecPlayer, "No double tap dodge for me", false,
                "Turns double tap to dodge off for you alone, even where the server has it on.");
            UseItemsInWater = Bind(SecPlayer, "Use items in water", false,
                "Lets players eat and drink while swimming in deep water. Off refuses it there. This is a server setting.");
            // A float with no range: 0 makes every action free, and values above 1 raise costs.
            // For example, 0.5 turns a 20 stamina swing into 10.
            StaminaCostMultiplier = Bind(SecPlayer, "Stamina cost multiplier", 1f,
                "Multiplies the stamina every action costs: 0.5 halves it, 0 makes every action free. 1 is the game's own. This is a server setting.");
            RunSpeedMultiplier = Bind(SecPlayer, "Run speed multiplier", 1f,
                "Multiplies how fast players run. 1 is the game's own. This is a server setting.");
            // By its text, values of 1 or less add nothing, so this can only speed players up on
            // paved ground.
            PathSpeedMultiplier = Bind(SecPlayer, "Path speed multiplier", 1f,
                "Players jog and run this much faster on paved ground, such as the hoe's paved road, but not on dirt paths: 1.2 is a fifth faster. 1 or less adds nothing. This is a server setting.");
            // A free string whose empty default keeps the game's own behaviour. BepInEx accepts
            // any text, so No penalty and Never applied must be written exactly as the text gives
            // them.
            WetEffect = Bind(SecPlayer, "Wet effect", "",
                "What being wet does: No penalty keeps the wet status but takes away what it does to your speed and stamina, though not its slower health regeneration, Never applied means you never get wet. Empty is the game's own. This is a server setting.");
            ArmourNeverSlowsYou = Bind(SecPlayer, "Armour never slows you", false,
                "Armour, shields and any other equipped gear never lower your movement speed. This is a server setting.");
            // The server switch for flowing water. Its limits are Water flow seconds, Water cells
            // per source, Water spread distance, Water cells in world and Water sources per
            // player, all in the World group.
            FlowingWaterEnabled = Bind(SecPlayer, "Flowing water", false,
                "Adds flowing water: water sources you place spread, a metre at a time, over the ground around them that lies no higher than their own surface, filling it level with the source. This is a server setting.");
            SkillXpMultiplier = Bind(SecPlayer, "Skill XP multiplier", 1f,
                "Multiplies how fast every skill rises. 1 is the game's own. This is a server setting.");
            NewSkillsEnabled = Bind(SecPlayer, "New skills enabled", false,
                "Adds CysaRa's own skills, Mining, Foraging, Sailing, Packhorse and Breathing, which rise as you use them and help what they name. This is a server setting.");
            // Range 0.25 to 3 around 1, applied on top of each skill's own strength setting. By
            // its text it does not reach Looting or Blacksmithing, so those keep their own
            // strength whatever this says.
            NewSkillStrength = Range(SecPlayer, "New skill strength", 1f, 0.25f, 3f,
                "How strong the effects of CysaRa's own skills, and of the bonuses it adds to the game's skills such as Sneak, are (0.25 to 3), on top of each skill's own strength setting; the effects those settings do not scale, and the Looting and Blacksmithing skills, do not follow it either. 1 is as made. This is a server setting.");
            // An empty shortcut bound directly. Whistling also needs Mounts, a switch in the
            // Features group.
            MountWhistleKey = Config.Bind(SecPlayer, "Mount whistle key", KeyboardShortcut.Empty,
                "The key that whistles for your mount to come to you. Empty turns the key off. Needs Mounts.");
            // Default 0.7 of standing height, a float with no range, though the text names 0.5 to
            // 1. A standing height of 1.8 m gives 1.26 m. It takes effect only with Smaller body
            // when crouching, bound at the end of this method.
            CrouchHeight = Bind(SecPlayer, "Crouch height", 0.7f,
                "How tall your body is while crouching, as a share of standing height (0.5 to 1), when Smaller body when crouching is on. This is a server setting.");
            WaterWorkedOutBy = Bind(SecPlayer, "Water worked out by", "",
                "Meant to choose how water's depth and flow are worked out for swimming and diving, empty for the game's own way; nothing works out water another way, so it has no effect. This is a server setting.");
            // A float multiplier: 2 makes a meal that would last 1200 seconds last 2400.
            FoodDurationMultiplier = Bind(SecPlayer, "Food duration multiplier", 1f,
                "Multiplies how long food lasts: 2 makes each meal last twice as long. 1 is the game's own. This is a server setting.");
            // Range 0.1 to 3. It scales health, stamina and eitr from food together, with no
            // separate control for one of them.
            FoodStatsMultiplier = Range(SecPlayer, "Food stats multiplier", 1f, 0.1f, 3f,
                "Multiplies the health, stamina and eitr food gives (0.1 to 3). 1 is the game's own. This is a server setting.");
            // The only Own option in the Player group.
            ShowEverySkill = Own(Config.Bind(SecPlayer, "Show every skill from the start", false,
                "The skills window lists every skill from the start, not only those you have raised. On a server that controls player options, the server's value is used while you are connected."), false);
            // The three quick food keys match the up to three food slots that Food slots allows.
            // With Food slots set to 2, the third key has no slot to eat from.
            QuickFood1Key = Config.Bind(SecPlayer, "Quick food 1 key", KeyboardShortcut.Empty,
                "The key that eats the food in the equipment panel's first food slot. Empty turns the key off. Needs Equipment and quick slots allowed and Equipment and quick slots.");
            QuickFood2Key = Config.Bind(SecPlayer, "Quick food 2 key", KeyboardShortcut.Empty,
                "The key that eats the food in the equipment panel's second food slot. Empty turns the key off. Needs Equipment and quick slots allowed and Equipment and quick slots.");
            QuickFood3Key = Config.Bind(SecPlayer, "Quick food 3 key", KeyboardShortcut.Empty,
                "The key that eats the food in the equipment panel's third food slot. Empty turns the key off. Needs Equipment and quick slots allowed and Equipment and quick slots.");
            SmallerCrouchBody = Bind(SecPlayer, "Smaller body when crouching", false,
                "Your body gets shorter while crouching, so you fit through low gaps. Standing up waits until there is room. This is a server setting.");
            WeaponsInWater = Bind(SecPlayer, "Weapons in water", false,
                "Lets players keep their weapons and tools in hand while swimming in deep water. This is a server setting.");
        }

        /// <summary>
        /// Binds the World group under SecWorld: portals, ships, water, world content, map rules
        /// and admin settings. It mixes server Bind and Range calls with directly bound keys and
        /// admin lines, plus two Own options.
        /// </summary>
        private void BindSettingsWorld()
        {
            // Covers ores and metals too, yet Items portals never carry, further down, still holds
            // items back while this is on.
            PortalsCarryEverything = Bind(SecWorld, "Portals carry everything", false,
                "Portals let every item through, ores and metals too, except those named in Items portals never carry. This is a server setting.");
            // An int of seconds, where 0 means the game's own 1800. A value of 900 makes a full
            // day and night last fifteen minutes, and 3600 makes it last an hour.
            DayLengthSeconds = Bind(SecWorld, "Day length seconds", 0,
                "How long one whole day and night lasts, in real seconds. 0 keeps the game's own length (1800 seconds). This is a server setting.");
            // Int minutes, with a default of 30 that matches the game's own. A value of 10 saves
            // three times as often.
            WorldSaveIntervalMinutes = Bind(SecWorld, "World save interval minutes", 30,
                "How often, in minutes, the world is saved. 30 is the game's own. This is a server setting.");
            NoFloatingOre = Bind(SecWorld, "No floating ore", false,
                "When part of an ore deposit or other rock of many pieces is mined away, the pieces left hanging from nothing break off and drop, instead of floating in the air. This is a server setting.");
            FlametalNeverSinks = Bind(SecWorld, "Flametal ore never sinks", false,
                "The lava leviathans that carry flametal ore neither react to hits nor sink away while you mine them. This is a server setting.");
            // An int count where 0 copies none. By the text, 3 keeps this run's log and two
            // earlier ones.
            ServerLogsToKeep = Bind(SecWorld, "Server logs to keep", 0,
                "How many runs' logs, this run's among them, a dedicated server keeps copies of in BepInEx's logs folder. 0 copies none and leaves older copies as they are. This is a server setting.");
            // 0 to 1 by the text, though no range object limits it. A value of 0.25 leaves a
            // quarter of the mist.
            MistlandsMist = Bind(SecWorld, "Mistlands mist", 1f,
                "How much of the Mistlands mist there is (0 to 1): 0.5 is half, 0 clears it. 1 is the game's own. This is a server setting.");
            // Ties map access to map tables, with Carried maps, a Features switch, as the one way
            // round it.
            MapOnlyAtTables = Bind(SecWorld, "Map only at cartography tables", false,
                "The world map only opens while you stand at a map table; a carried map, with Carried maps on, still opens it anywhere. This is a server setting.");
            CarriedMapRoads = Bind(SecWorld, "Paint roads on carried maps", false,
                "Lets players paint roads on carried maps with the paint road key. Needs Carried maps, and Paint road key set, as it is empty at first. This is a server setting.");
            VehiclesComeApartWithCargo = Bind(SecWorld, "Vehicles come apart with cargo", false,
                "Meant to let carts and ships be taken apart with the hammer with their cargo still in them, not only once they are empty; the guide describes it, but nothing lets the hammer take a ship or cart apart, so it has no effect. This is a server setting.");
            // Items that sink, bound elsewhere, is the exception list for this switch.
            EverythingFloats = Bind(SecWorld, "Everything floats", false,
                "Every item dropped in water floats, not only those the game lets float, apart from those listed in Items that sink. This is a server setting.");
            // A plain string in columns x rows form: 6x4 asks for six columns and four rows. By
            // the text, columns only widen the hold, up to 8, and rows stay within 1 to 20.
            // BepInEx does not check the form, so a malformed string is stored too.
            KarveSize = Bind(SecWorld, "Karve size", "",
                "The karve's cargo hold, as columns x rows (for example 6x4): columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            LongshipSize = Bind(SecWorld, "Longship size", "",
                "The longship's cargo hold, as columns x rows (for example 8x4): columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            // The three ship holds are separate entries, so changing one leaves the others at the
            // game's own size.
            DrakkarSize = Bind(SecWorld, "Drakkar size", "",
                "The drakkar's cargo hold, as columns x rows (for example 8x5): columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            // Helpful and Always behind are the two non-empty choices. Both act only while the
            // sail is up, so rowing gets no help from either.
            TailwindWhenSailing = Bind(SecWorld, "Tailwind when sailing", "",
                "Helpful takes away the part of the wind that blows against your heading, so it comes from the side at worst; Always behind puts it straight behind you. Both work only while the sail is up. Empty is the game's own wind. This is a server setting.");
            // Applies to every ship, and each ship kind also has its own speed and turning pair
            // below. No range object enforces the text's 0.5 to 3.
            ShipSpeedMultiplier = Bind(SecWorld, "Ship speed multiplier", 1f,
                "Multiplies the speed of every ship under sail and at the oars (0.5 to 3). 1 is the game's own. This is a server setting.");
            RaftSpeedMultiplier = Bind(SecWorld, "Raft speed multiplier", 1f,
                "Multiplies the raft's speed under sail and at the oars (0.5 to 3). 1 is the game's own. This is a server setting.");
            RaftTurningMultiplier = Bind(SecWorld, "Raft turning multiplier", 1f,
                "Multiplies how fast the raft turns (0.5 to 3). 1 is the game's own. This is a server setting.");
            KarveSpeedMultiplier = Bind(SecWorld, "Karve speed multiplier", 1f,
                "Multiplies the karve's speed under sail and at the oars (0.5 to 3). 1 is the game's own. This is a server setting.");
            KarveTurningMultiplier = Bind(SecWorld, "Karve turning multiplier", 1f,
                "Multiplies how fast the karve turns (0.5 to 3). 1 is the game's own. This is a server setting.");
            LongshipSpeedMultiplier = Bind(SecWorld, "Longship speed multiplier", 1f,
                "Multiplies the longship's speed under sail and at the oars (0.5 to 3). 1 is the game's own. This is a server setting.");
            LongshipTurningMultiplier = Bind(SecWorld, "Longship turning multiplier", 1f,
                "Multiplies how fast the longship turns (0.5 to 3). 1 is the game's own. This is a server setting.");
            DrakkarSpeedMultiplier = Bind(SecWorld, "Drakkar speed multiplier", 1f,
                "Multiplies the drakkar's speed under sail and at the oars (0.5 to 3). 1 is the game's own. This is a server setting.");
            DrakkarTurningMultiplier = Bind(SecWorld, "Drakkar turning multiplier", 1f,
                "Multiplies how fast the drakkar turns (0.5 to 3). 1 is the game's own. This is a server setting.");
            SkiffSpeedMultiplier = Bind(SecWorld, "Skiff speed multiplier", 1f,
                "Multiplies the skiff's speed under sail and at the oars (0.5 to 3). 1 is as made. This is a server setting.");
            SkiffTurningMultiplier = Bind(SecWorld, "Skiff turning multiplier", 1f,
                "Multiplies how fast the skiff turns (0.5 to 3). 1 is as made. This is a server setting.");
            SeaSerpentAlertAllowed = Bind(SecWorld, "Sea serpent alert allowed", false,
                "Lets players who turn on Sea serpent alert be warned when a sea serpent comes within Sea serpent alert range of them while they are on a ship. This is a server setting.");
            // Default 80 metres, and no range object enforces the 20 to 200 in the text. The
            // personal Sea serpent alert in the Sailing group must also be on.
            SeaSerpentAlertRange = Bind(SecWorld, "Sea serpent alert range", 80f,
                "How near, in metres, a sea serpent comes before the sea serpent alert warns you (20 to 200). Needs Sea serpent alert allowed and Sea serpent alert. This is a server setting.");
            // By the text, only this route makes the Sailing skill widen how much of the map is
            // uncovered at sea; New skills enabled does not.
            SailingSkillEnabled = Bind(SecWorld, "Sailing skill enabled", false,
                "Adds the Sailing skill on its own, even with New skills enabled off, and only this way does the skill also widen how far the map is uncovered at sea. This is a server setting.");
            ExploreRadiusSea = Bind(SecWorld, "Explore radius sea", 1f,
                "Multiplies how far around you the map is uncovered while aboard or steering a ship. 1 is the game's own. This is a server setting.");
            // Separate from the sea radius. Swimming counts as land here, so a swimmer uses this
            // one.
            ExploreRadiusLand = Bind(SecWorld, "Explore radius on land", 1f,
                "Multiplies how far around you the map is uncovered when not aboard a ship, swimming included. 1 is the game's own. This is a server setting.");
            // A comma list drawn from four words: Dungeon, Vegvisir, Altar and Ore. Dungeon,Ore
            // adds two kinds, and Wishbone target key steps through them one by one.
            WishboneFindTargets = Bind(SecWorld, "Wishbone find targets", "",
                "Which other kinds of find the wishbone can also point to, apart by commas: Dungeon, Vegvisir, Altar and Ore. Empty keeps the game's own finds. This is a server setting.");
            // 0 means the game's widest reach. The text asks for at least 20, and no range object
            // is attached, since one starting at 20 would clamp the 0 away.
            WishboneReach = Bind(SecWorld, "Wishbone reach", 0f,
                "How far, in metres, the wishbone looks for the kinds Wishbone find targets adds (at least 20); the game's own finds keep their own reach. 0 uses the game's widest reach. This is a server setting.");
            // With Wishbone find targets empty, this key does nothing. With two kinds listed,
            // presses cycle through all finds, then the first kind, then the second, keeping the
            // game's own finds in each step.
            WishboneTargetKey = Config.Bind(SecWorld, "Wishbone target key", KeyboardShortcut.Empty,
                "The key that steps what the wishbone points to between all its finds and each kind Wishbone find targets adds in turn, the game's own finds kept in every step; with that list empty it does nothing. Empty turns the key off.");
            TieredPortalsEnabled = Bind(SecWorld, "Tiered portals enabled", false,
                "Adds portals of higher tiers, built from better materials, each tier letting through more of what the game keeps out of portals, such as ores and metals, shown when you look at it; other perks by tier need Portal perks follow tiers. This is a server setting.");
            // Only matters with Tiered portals enabled. Off, silver and higher portals carry
            // everything, so turning it on can only hold items back.
            SilverPortalFollowsItsTier = Bind(SecWorld, "Silver portal follows its tier", false,
                "Silver and higher portals carry only the metals and ores their tier allows; off, they let every item through. Needs Tiered portals enabled. This is a server setting.");
            // 0 keeps the built-in speed rather than making the flow instant.
            WaterFlowSeconds = Bind(SecWorld, "Water flow seconds", 0f,
                "How many seconds flowing water takes to spread one step. 0 keeps the built-in speed. Needs Flowing water. This is a server setting.");
            // Int cells, default 200 per source, against 5000 for the whole world. At full spread,
            // 25 sources reach the world's cap.
            WaterCellsPerSource = Bind(SecWorld, "Water cells per source", 200,
                "How much water one flowing water source can spread, in cells. Needs Flowing water. This is a server setting.");
            // Metres, as an int. 0 sets no distance limit, leaving only the two cell caps.
            WaterSpreadDistance = Bind(SecWorld, "Water spread distance", 0,
                "How far, in metres, flowing water may spread from its source. 0 sets no limit besides Water cells per source and Water cells in world. Needs Flowing water. This is a server setting.");
            WaterCellsInWorld = Bind(SecWorld, "Water cells in world", 5000,
                "The most cells of flowing water the whole world can hold at once. Needs Flowing water. This is a server setting.");
            // Int, default 10 per player. Here 0 means no limit rather than none allowed.
            WaterSourcesPerPlayer = Bind(SecWorld, "Water sources per player", 10,
                "How many flowing water sources each player may place. 0 sets no limit. Needs Flowing water. This is a server setting.");
            WaterfallsEnabled = Bind(SecWorld, "Waterfalls enabled", false,
                "Adds a waterfall piece: built at an edge, it pours a sheet of water down to whatever is below. This is a server setting.");
            // Range 5 to 100 metres around a default of 40.
            WaterfallMaxDrop = Range(SecWorld, "Waterfall max drop", 40f, 5f, 100f,
                "The furthest, in metres, a waterfall falls (5 to 100). Needs Waterfalls enabled. This is a server setting.");
            // The portal rules for tames form a set: this switch and Tames through portals for
            // which tames go. Then come the three species switches, Portal travel radius, Portal
            // creature limit and Creatures left at portals.
            TamesFollowThroughPortals = Bind(SecWorld, "Tames follow through portals", false,
                "Tames that follow you go through a portal with you, and any tame can be told to follow you or stay. Wolves, boars and lox go only with Portals take wolves, Portals take boars and Portals take lox on, and with Portal perks follow tiers on tames go only through iron portals and up. This is a server setting.");
            // String default Following. The text's other two choices, Following and named and All
            // tamed, must be written in full.
            TamesThroughPortals = Bind(SecWorld, "Tames through portals", "Following",
                "Which tames go through a portal with you, when Tames follow through portals is on: Following (those following you), Following and named, or All tamed (every tame near the portal that follows no one else). Wolves, boars and lox go only with Portals take wolves, Portals take boars and Portals take lox on, and with Portal perks follow tiers on tames go only through iron portals and up. This is a server setting.");
            // Range 5 to 50 around 15. Companions ignore it and use Companion recall distance in
            // the Companions group.
            PortalTravelRadius = Range(SecWorld, "Portal travel radius", 15f, 5f, 50f,
                "How far, in metres, from you at a portal tames and enemies are taken through with you, and enemies counted (5 to 50); companions come by their own reach. Needs Tames follow through portals for tames, and Enemies at portals set to Come through or Block the portal for enemies. This is a server setting.");
            // An int that counts tames and enemies separately. A limit of 3 lets three tames and
            // three enemies through on one trip, with companions not counted.
            PortalCreatureLimit = Bind(SecWorld, "Portal creature limit", 0,
                "The most tames, and apart from them the most enemies, that go through a portal with you on one trip; companions do not count. 0 sets no limit. Needs Tames follow through portals for tames, and Enemies at portals set to Come through for enemies. This is a server setting.");
            PortalsTakeWolves = Bind(SecWorld, "Portals take wolves", false,
                "Tame wolves may go through portals with you, when Tames follow through portals is on. Off keeps them back. This is a server setting.");
            PortalsTakeBoars = Bind(SecWorld, "Portals take boars", false,
                "Tame boars may go through portals with you, when Tames follow through portals is on. Off keeps them back. This is a server setting.");
            // Each species switch defaults to false. Wolves, boars and lox therefore stay behind
            // until their switch is on, even with Tames follow through portals on.
            PortalsTakeLox = Bind(SecWorld, "Portals take lox", false,
                "Tame lox may go through portals with you, when Tames follow through portals is on. Off keeps them back. This is a server setting.");
            // Matched by prefab name or a part of one, so a short entry such as Wolf also holds
            // back any prefab whose name contains Wolf.
            CreaturesLeftAtPortals = Bind(SecWorld, "Creatures left at portals", "",
                "Creatures, by prefab name or a part of one, apart by commas, that never go through a portal with you; companions still come. Needs Tames follow through portals or Enemies at portals set to Come through. This is a server setting.");
            // An int percent from 0 to 90, rounded up per item kind. A toll of 10 on a stack of 25
            // takes 3, since 2.5 rounds up. By the text, the Packhorse skill and tier perks lower
            // it further.
            PortalToll = Range(SecWorld, "Portal toll", 0, 0, 90,
                "Each trip through a portal takes this percent, rounded up, of every item kind you and a cart you bring carry that a portal would not let through (0 to 90); the Packhorse skill cuts it by up to half, and Portal perks follow tiers halves it at iron and lifts it from silver. 0 takes nothing. This is a server setting.");
            // A comma list of prefab names exempt from the toll. It only matters while Portal toll
            // is above 0.
            PortalTollFreeItems = Bind(SecWorld, "Portal toll free items", "",
                "Items, by prefab name apart by commas, that Portal toll never takes. Needs Portal toll above 0. This is a server setting.");
            // Applies even when Portals carry everything is on. By the text, only the game's stone
            // portal ignores it.
            ItemsPortalsNeverCarry = Bind(SecWorld, "Items portals never carry", "",
                "Items, by prefab name apart by commas, that no portal but the game's stone portal, which takes everything, lets through, even when Portals carry everything is on. This is a server setting.");
            CartsThroughPortals = Bind(SecWorld, "Carts through portals", false,
                "A cart you pull goes through a portal with you, though not by travel stone, and with Portal perks follow tiers on only through the silver portal and better. This is a server setting.");
            // Empty keeps the game's own behaviour. Block the portal and Come through are the two
            // choices, and the tier rule applies only with Portal perks follow tiers on.
            EnemiesAtPortals = Bind(SecWorld, "Enemies at portals", "",
                "What alerted enemies near a portal do: Block the portal stops it opening while they are near, Come through lets them follow you, and with Portal perks follow tiers on only through the iron portal and better. Empty is the game's own. This is a server setting.");
            // Each perk still needs its own setting. This switch only adds the tier requirement:
            // iron for tames and enemies, silver for carts. It also halves the toll at iron and
            // removes it from silver.
            PortalPerksFollowTiers = Bind(SecWorld, "Portal perks follow tiers", false,
                "Each tier of portal brings its own perks, shown when you look at it: tames and enemies follow from iron, carts from silver, and Portal toll is halved at iron and gone from silver; lower portals, the game's own too, leave them behind. Each perk still needs its own setting: Tames follow through portals, Enemies at portals set to Come through, Carts through portals; iron and silver portals are built only with Tiered portals enabled. This is a server setting.");
            // String default Off, with Quick and By portal tier as the other choices. By portal
            // tier leaves the game's own portal and the Black metal portal at the game's timing.
            FasterPortalTravel = Bind(SecWorld, "Faster portal travel", "Off",
                "Shortens the fade and the wait at the far side of a portal trip: Quick for every portal and every other far teleport too, By portal tier more for each higher tier from the Bronze portal up to the Portal station (a travel stone trip to a portal goes by that portal's tier, a map table trip paid with a Bronze, Iron or Silver travel stone as the Bronze, Iron or Silver portal), leaving the game's own portal, the Black metal portal and other teleports as the game makes them, Off is the game's own. Either choice also cuts the fade of a near teleport to a tenth of a second. The tiers need Tiered portals enabled. This is a server setting.");
            // Off, Stations, or Stations and travel stone. The travel stone cooldown below matters
            // only for the last.
            PortalStations = Bind(SecWorld, "Portal stations", "Off",
                "Off is the game's own. Stations adds a portal tier that works as a station, when Tiered portals enabled is on; Stations and travel stone adds the travel stone too, which opens the portal picker wherever you are, to travel to a portal you choose. This is a server setting.");
            // Int minutes, 1 to 240 around 15; 240 is four hours.
            TravelStoneCooldown = Range(SecWorld, "Travel stone cooldown", 15, 1, 240,
                "How many minutes the travel stone waits after a trip before it works again (1 to 240). Needs Portal stations set to Stations and travel stone. This is a server setting.");
            ServerListEnabled = Config.Bind(SecWorld, "Server list enabled", false,
                "Meant to list this server on CysaRa's server list, so players can find and join it; there is no server list to join, so it has no effect.");
            ServerListName = Config.Bind(SecWorld, "Server list name", "",
                "Meant to be the name this server shows on the server list, empty for the server's own name; there is no server list to join, so it has no effect.");
            ServerListAddress = Config.Bind(SecWorld, "Server list address", "",
                "Meant to be the address players join this server by from the server list, empty to find it by itself; there is no server list to join, so it has no effect.");
            ServerListDescription = Config.Bind(SecWorld, "Server list description", "",
                "Meant to be a few words about this server, shown on the server list; there is no server list to join, so it has no effect.");
            SagaStonesEnabled = Bind(SecWorld, "Saga stones enabled", false,
                "Puts saga stones around the world, old stones that each tell a tale, kept in the Saga Book when Saga Book is on, and the Red One's Rest in the Ashlands, with his chest to find. This is a server setting.");
            WorldFindsEnabled = Bind(SecWorld, "World finds enabled", false,
                "Puts things to find around the world: forgotten caches whose stone shows the way to the next, abandoned camps and coin hoards. This is a server setting.");
            // The server switch that every Own entry's text refers to. It is itself an ordinary
            // Bind server setting, and Players choose their own, bound next, lists the exceptions.
            ServerControlsPlayerOptions = Bind(SecWorld, "Server controls player options", false,
                "On a server, players' own options follow the values in this server's file while they are connected, except those the server lets them choose for themselves. This is a server setting.");
            // Names here can be the key text or section/key, so a key renamed later would no
            // longer match a name written before.
            PlayersChooseTheirOwn = Bind(SecWorld, "Players choose their own", "",
                "Player options, by name or section/key apart by commas, that this server lets its players choose for themselves while the server controls player options. All lets them choose every choosable one but the brightness options, Fog density, Hunting glow and its strength, Loot rarity glow, Mark ore on your map, Ore mark range, Auto pin dungeons and caves and Sea serpent alert, which must each be named. This is a server setting.");
            // Bound with Bind like the server settings, while its text says each machine uses its
            // own value.
            LockSettings = Bind(SecWorld, "Lock settings between updates", false,
                "Keeps every setting's value in cysara.lock.txt beside this file, so a setting the file no longer holds starts at the value the lock kept for it instead of its default. Each machine uses its own value, not the server's.");
            // Name=amount pairs split by commas: a plain number multiplies the time, and a leading
            // + adds seconds. Boar=0.5,Wolf=+600 halves the boar's time and adds ten minutes to
            // the wolf's.
            AnimalGrowUpTimes = Bind(SecWorld, "Animal grow up times", "",
                "How long young animals take to grow up, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time (Boar=0.5) and +seconds adds to it (Wolf=+600). Kinds not listed keep the game's own time. This is a server setting.");
            // Same form as Animal grow up times. Kinds not listed use only Taming time multiplier
            // from the Production group.
            TamingTimes = Bind(SecWorld, "Taming times", "",
                "How long taming takes, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time (Wolf=0.5) and +seconds adds to it. Kinds not listed take only Taming time multiplier. This is a server setting.");
            BreedingTimes = Bind(SecWorld, "Breeding times", "",
                "How long tame animals take to breed, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time and +seconds adds to it. Kinds not listed keep the game's own time. This is a server setting.");
            // Bound directly. By its text, the panel shows the world's switches to everyone and
            // lets admins change them, with admin rights checked against Admin panel Steam IDs in
            // the first group.
            AdminPanelKey = Config.Bind(SecWorld, "Admin panel key", KeyboardShortcut.Empty,
                "The key that opens the admin panel, which shows what this world has switched on and lets admins change it. Empty turns the key off.");
            AdminPanelRemoteMods = Bind(SecWorld, "Admin panel remote mods", "",
                "Meant to name the mods, apart by commas, that the admin panel may change settings of on this server; nothing reads the list, so it has no effect. This is a server setting.");
            AdminChangeLog = Bind(SecWorld, "Admin change log", false,
                "Keeps a log of every setting admins change from the admin panel. This is a server setting.");
            // By the text the host may always use these commands, so this switch governs the other
            // admins.
            AdminDevcommands = Bind(SecWorld, "Admin devcommands", false,
                "Lets admins use CysaRa's own admin commands: the admin panel's added commands and aliases, and the commands the server runs for them. The host of a world may always use them. This is a server setting.");
            // Split by commas or spaces, so one,two and one two name the same two commands.
            AdminCommandsOff = Bind(SecWorld, "Admin commands off", "",
                "CysaRa's own admin commands, apart by commas or spaces, that its admin tools never run here; the game's own console commands are not stopped. This is a server setting.");
            // Bound directly as each player's own. The lines run five seconds after joining, and
            // only for a host or for an admin with Admin devcommands on.
            AdminCommandsOnJoin = Config.Bind(SecWorld, "Admin commands on join", "",
                "Console lines, one after another, that run for you five seconds after you join a world, when you are an admin with Admin devcommands on or you host it.");
            // Empty by default, which leaves Ctrl and click as the only way. That way itself works
            // only while the admin map's click to teleport is on.
            MapTeleportKey = Config.Bind(SecWorld, "Map teleport key", KeyboardShortcut.Empty,
                "Hold this key and click the map to teleport there, for admins. Empty leaves only Ctrl and click, which works while the admin map's click to teleport is on.");
            CopyMapTableMarkers = Bind(SecWorld, "Copy map table markers", false,
                "Reading a map table also copies the markers others have written on it into your map, for players with Take others map table markers on; off, only the explored land is copied. This is a server setting.");
            // The personal half of a pair. Both this and the server's Copy map table markers must
            // be on for others' markers to be taken.
            TakeOthersMapTableMarkers = Own(Config.Bind(SecWorld, "Take others map table markers", false,
                "Reading a map table takes the markers other players wrote on it into your own map, when Copy map table markers is on. On a server that controls player options, the server's value is used while you are connected."), false);
            // By the text the board needs a key to open it, and both Leaderboard key and Admin
            // panel key start empty. The leaderboard is therefore kept but unseen until one is
            // set.
            ServerLeaderboard = Bind(SecWorld, "Server leaderboard", false,
                "Keeps a leaderboard of what each player has done in this world, which everyone can open. Needs Leaderboard key or Admin panel key set, as they are empty at first. This is a server setting.");
            LeaderboardKey = Config.Bind(SecWorld, "Leaderboard key", KeyboardShortcut.Empty,
                "The key that opens the server leaderboard, which lists players only with Server leaderboard on. With Contraptions, Grab and glue and Dvergr rune devices on, pressed while you hold the Rune Hand or look at a contraption, it starts the Rune Hand tutorial instead. Empty turns the key off.");
            // One key for two windows: diplomacy when Diplomacy is on, otherwise realms when
            // Realms is on.
            DiplomacyKey = Config.Bind(SecWorld, "Diplomacy key", KeyboardShortcut.Empty,
                "The key that opens the diplomacy table when Diplomacy is on, or else the realms window when Realms is on. Empty turns the key off.");
            // Players choose their own lists Loot rarity glow by this key text. The key must stay
            // as written for that list to match.
            RarityGlow = Own(Config.Bind(SecWorld, "Loot rarity glow", false,
                "Loot of a higher rarity glows in its rarity's colour, lying on the ground and in your and other players' hands, and the best such piece you wear gives off a small light beside you, white or in its element's colour. Needs Loot rarity. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds the Building group under SecBuild: build limits, tools, the build camera, grids,
        /// snap points, rotation keys, doors, rain and smoke. Many features here pair a server
        /// switch with a directly bound key, and both must be set.
        /// </summary>
        private void BindSettingsBuilding()
        {
            // Range 1 to 10 around 1, so it can only lengthen the reach. It covers every crafting
            // station's extensions.
            WorkbenchExtensionRangeMultiplier = Range(SecBuild, "Workbench extension range multiplier", 1f, 1f, 10f,
                "Multiplies how far an extension of any crafting station, not only the workbench, may stand from its station (1 to 10). 1 is the game's own. This is a server setting.");
            // Own-wrapped and bound here beside the building tools it concerns, while the server's
            // Double tap to dodge is in the first group.
            NoDoubleTapDodgeWhileBuilding = Own(Config.Bind(SecBuild, "No double tap dodge while building", false,
                "Double tap to dodge does nothing while you hold the hammer, hoe or cultivator, fly the build camera or hold Left Alt. On a server that controls player options, the server's value is used while you are connected."), false);
            // By the text, lines laid by Drag to build are still paid for and still need a
            // station, so free building does not cover them.
            FreeBuilding = Bind(SecBuild, "Free building", false,
                "Placing pieces costs no materials and needs no workbench, pieces can be taken apart without one, and with Copy piece with the hammer on any piece of the tool in hand can be copied, even one not yet learned. A line laid by Drag to build is still paid for and still needs its station. Crafting still costs as usual. This is a server setting.");
            IgnoreStability = Bind(SecBuild, "Ignore structural stability", false,
                "Every building piece counts as fully supported, so you can build as high and far out as you like. This is a server setting.");
            // Boss rooms stay closed to building while their fight is on.
            BuildInDungeons = Bind(SecBuild, "Build in dungeons", false,
                "Lets players build inside dungeons, caves and crypts, except in a boss room while its fight is on. This is a server setting.");
            BuildRangeMultiplier = Bind(SecBuild, "Build range multiplier", 1f,
                "Multiplies how far from you pieces can be placed. 1 is the game's own. This is a server setting.");
            // A personal choice that needs the server's World grid enabled and a way to show the
            // grid: the World grid key or the radial menu button.
            WorldGridOnGround = Own(Config.Bind(SecBuild, "World grid on ground", false,
                "The world grid lies on the ground for every piece, not only for ground pieces and crops. Needs World grid enabled, with the grid shown by the World grid key, which is empty at first, or by its button on Radial menu page. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bound here, although Show ore support is in the first group. By its text, the key
            // only toggles the display while that option is on.
            OreSupportKey = Config.Bind(SecBuild, "Ore support key", KeyboardShortcut.Empty,
                "The key that shows or hides how ore deposits are held up, when Show ore support is on. Empty turns the key off.");
            HammerRepairsShipsAnywhere = Bind(SecBuild, "Hammer repairs ships anywhere", false,
                "Meant to let ships be repaired with the hammer anywhere, not only near a workbench; only a test pilot reads it, so it has no effect. This is a server setting.");
            // By its text, it only matters with Free building or Remove without station on, since
            // otherwise repairs already need a station.
            BoatRepairNeedsWorkbench = Bind(SecBuild, "Boat repair needs workbench", false,
                "A ship still needs a workbench nearby to be repaired, even where building needs no station; taking one apart still needs none. Needs Free building or Remove without station. This is a server setting.");
            // 0 keeps single-piece repairs. The text allows up to 200 metres, with no range object
            // attached. Each extra piece costs a lone repair's stamina and eitr, so a large radius
            // can stop partway when they run out.
            AreaRepairRadius = Bind(SecBuild, "Area repair radius", 0f,
                "One repair with the hammer, unless you crouch, also mends the damaged pieces within this many metres of you, up to 200, each at a lone repair's cost while your stamina and eitr last, skipping those you could not repair alone for a ward or a missing station. 0 repairs one piece at a time, as the game does, unless Repair connected pieces is on. This is a server setting.");
            // By the text, the player is in god mode while the camera flies. Build camera key,
            // near the end of this method, starts empty.
            BuildCameraAllowed = Bind(SecBuild, "Build camera", false,
                "Lets players fly a free camera around their building with the build camera key, to look at it from anywhere; while it flies, the player is in god mode. Needs Build camera key set, as it is empty at first. This is a server setting.");
            BuildCameraPlacement = Bind(SecBuild, "Build camera placement", false,
                "Lets you place and remove pieces while looking through the build camera. Needs Build camera. This is a server setting.");
            // Default 50 metres, which is a floor rather than a cap: a player's own longer reach
            // is kept.
            BuildCameraReach = Bind(SecBuild, "Build camera reach", 50f,
                "How far, in metres, you can at least place and remove pieces from the build camera (10 to 100), when Build camera and Build camera placement are on; a longer reach of your own is kept. This is a server setting.");
            // Default 10 metres. No range object stands behind the text's 1 to 20.
            GroundCollectRange = Bind(SecBuild, "Ground collect range", 10f,
                "How far, in metres, a chest reaches for items on the ground (1 to 20), when Chests collect items on the ground is on. This is a server setting.");
            // Dropped items tidy into chests, another setting, can still place an item in any
            // chest with room, so this switch does not stop every such move.
            GroundCollectOnlyHeld = Bind(SecBuild, "Ground collect only held", false,
                "Chests only pick up items of kinds they already hold, when Chests collect items on the ground is on; Dropped items tidy into chests still puts an item whose time is up into any chest with room when none holds its kind. This is a server setting.");
            // Default 10 seconds. The text's 2 to 900 spans up to fifteen minutes.
            GroundCollectDelay = Bind(SecBuild, "Ground collect delay", 10f,
                "How many seconds an item lies on the ground before a chest picks it up (2 to 900), when Chests collect items on the ground is on. This is a server setting.");
            // 0 means no distance limit, which lies below the text's 5 to 1000, so no range object
            // is attached.
            BuildCameraDistance = Bind(SecBuild, "Build camera distance", 0f,
                "How far, in metres, the build camera may move from your character (5 to 1000). 0 sets no limit. Needs Build camera. This is a server setting.");
            // The default of 100 equals the top of the text's 2 to 100, so by default no free
            // camera speed is slowed.
            BuildCameraSpeed = Bind(SecBuild, "Build camera speed", 100f,
                "The fastest the build camera flies (2 to 100); a faster free camera is slowed to it and a slower one is left as it is. Needs Build camera. This is a server setting.");
            BuildCameraWheelTurns = Own(Config.Bind(SecBuild, "Build camera wheel turns pieces", false,
                "While placing from the build camera, the mouse wheel turns the piece in your hand instead of changing how fast the camera flies. Needs Build camera and Build camera placement. On a server that controls player options, the server's value is used while you are connected."), false);
            // Range 1 to 10. A value of 2 doubles how wide the hoe works, which covers four times
            // the area of a circle.
            HoeRadiusMultiplier = Range(SecBuild, "Hoe radius multiplier", 1f, 1f, 10f,
                "Multiplies how wide the hoe levels, raises and paints the ground (1 to 10). 1 is the game's own. This is a server setting.");
            WorldGridEnabled = Bind(SecBuild, "World grid enabled", false,
                "Lets players show a grid laid over the world with the world grid key, to line up pieces and ground work. Needs World grid key set, as it is empty at first, or Radial menu page on for its button. This is a server setting.");
            // A range object clamps this one: a file value of 0.1 loads as 0.25, and 16 loads as
            // 8. It is bound directly as each player's own.
            WorldGridSize = Config.Bind(SecBuild, "World grid size", 1f, new ConfigDescription(
                "The size, in metres, of one square of the world grid (0.25 to 8). Needs World grid enabled.",
                new AcceptableValueRange<float>(0.25f, 8f)));
            // Clamped to 0.25 to 4. With World grid mode on Crop rows, a crop near planted ones
            // uses their spacing instead of this size.
            CropGridSize = Config.Bind(SecBuild, "Crop grid size", 1f, new ConfigDescription(
                "The size, in metres, of one square of the grid that crops snap to while the world grid is shown (0.25 to 4); with World grid mode on Crop rows, a crop near planted ones snaps to rows at the crops' own spacing instead. Needs World grid enabled.",
                new AcceptableValueRange<float>(0.25f, 4f)));
            WorldGridKey = Config.Bind(SecBuild, "World grid key", KeyboardShortcut.Empty,
                "The key that shows and hides the world grid, when World grid enabled is on. Empty turns the key off.");
            // Steps through world grid sizes while the grid shows, or through crop grid sizes with
            // a crop in hand.
            WorldGridSizeKey = Config.Bind(SecBuild, "World grid size key", KeyboardShortcut.Empty,
                "The key that, while the world grid shows, steps through world grid sizes, or through crop grid sizes with a crop in hand. Empty turns the key off.");
            ZoneBordersEnabled = Bind(SecBuild, "Zone borders enabled", false,
                "Lets players show the borders of the world's zones on the ground with the zone borders key. Needs Zone borders key set, as it is empty at first, or Radial menu page on for its button. This is a server setting.");
            ZoneBordersKey = Config.Bind(SecBuild, "Zone borders key", KeyboardShortcut.Empty,
                "The key that shows and hides the borders of the world's zones on the ground, when Zone borders enabled is on. Empty turns the key off.");
            SquareGroundTools = Bind(SecBuild, "Hoe and cultivator work in squares", false,
                "The hoe and the cultivator work on a square instead of a circle, lined up with the world grid. This is a server setting.");
            ResetGroundEnabled = Bind(SecBuild, "Reset ground on the hoe", false,
                "Adds a reset ground piece to the hoe that puts worked ground back as the world made it. This is a server setting.");
            GroundHigherKey = Config.Bind(SecBuild, "Ground higher key", KeyboardShortcut.Empty,
                "The key that raises the ground tool's height by one Ground height step. Empty turns the key off.");
            GroundLowerKey = Config.Bind(SecBuild, "Ground lower key", KeyboardShortcut.Empty,
                "The key that lowers the ground tool's height by one Ground height step. Empty turns the key off.");
            // Clamped to 0.01 to 2 metres. With the default 0.25, four presses of Ground higher
            // key raise the height by one metre, and a file value of 0 loads as 0.01.
            GroundHeightStep = Config.Bind(SecBuild, "Ground height step", 0.25f, new ConfigDescription(
                "How many metres one press of the ground higher or lower key moves the height (0.01 to 2).",
                new AcceptableValueRange<float>(0.01f, 2f)));
            // Range 4 to 100 with the default at the top, so by default the largest shape is
            // allowed.
            ExcavationMaxSize = Range(SecBuild, "Excavation max size", 100f, 4f, 100f,
                "The most, in metres, a shape from the excavation window may be long or wide, dug or raised (4 to 100). Needs Excavation. This is a server setting.");
            // Range 8 to 30 with the default at the bottom. Terrain height limit still bounds the
            // ground: 30 here with that limit at 8 moves the ground no more than 8 metres.
            ExcavationMaxDepth = Range(SecBuild, "Excavation max depth", 8f, 8f, 30f,
                "The deepest, in metres, the excavation window can dig, and the highest it can raise a mound, hill, dome, terrace or ramp (8 to 30), though the ground never moves further than Terrain height limit allows. Needs Excavation. This is a server setting.");
            // 0 means the game's 8 metres, which lies below the text's 8 to 64, so no range object
            // is attached. A value of 16 doubles the allowed change.
            TerrainHeightLimit = Bind(SecBuild, "Terrain height limit", 0f,
                "How far, in metres, the ground may be raised or lowered from where it was made (8 to 64). 0 keeps the game's own 8. This is a server setting.");
            // Range -4 to 4, the only range in this group that goes negative. A value of -1 lowers
            // the sea by a metre.
            SeaLevelOffset = Range(SecBuild, "Sea level offset", 0f, -4f, 4f,
                "Lifts or lowers the sea's surface by this many metres (-4 to 4). 0 is the game's own. This is a server setting.");
            ShoreWaveTaper = Range(SecBuild, "Shore wave taper", 0f, 0f, 20f,
                "The water depth, in metres, below which waves die down toward the shore (0 to 20). 0 is the game's own. This is a server setting.");
            // For both wave limits, 0 means no limit, so their range ends work in opposite senses:
            // 0.5 caps waves tightly, while 8 hardly caps them at all.
            WaveRiseLimit = Range(SecBuild, "Wave rise limit", 0f, 0f, 8f,
                "The most, in metres, waves may rise above the sea's level (0 to 8). 0 sets no limit. This is a server setting.");
            WaveFallLimit = Range(SecBuild, "Wave fall limit", 0f, 0f, 8f,
                "The most, in metres, waves may sink below the sea's level (0 to 8). 0 sets no limit. This is a server setting.");
            // Acts with a pickaxe in hand and only while the Excavation switch, a Features
            // setting, is on.
            ExcavationKey = Config.Bind(SecBuild, "Excavation key", KeyboardShortcut.Empty,
                "The key that, with a pickaxe in hand, opens the excavation window to dig out or raise ground in a chosen shape, and closes it again, when Excavation is on. Empty turns the key off.");
            ExcavationRotateLeftKey = Config.Bind(SecBuild, "Excavation rotate left key", KeyboardShortcut.Empty,
                "While the excavation window is open, the key that turns its room to the left. Empty turns the key off. Needs Excavation.");
            ExcavationRotateRightKey = Config.Bind(SecBuild, "Excavation rotate right key", KeyboardShortcut.Empty,
                "While the excavation window is open, the key that turns its room to the right. Empty turns the key off. Needs Excavation.");
            // String default Off, passed again to Own. Middles and Quarters are the other values,
            // and Quarters adds everything Middles does plus the quarter points.
            ExtraSnapPointsMode = Own(Config.Bind(SecBuild, "Extra snap points mode", "Off",
                "Adds snap points to the game's building pieces: Middles adds the middle between the two snap points of a beam or pole, and the middle of each side and the centre of a flat piece with four, such as a wall or floor; Quarters adds the same and the quarter points along two-point pieces too; Off none. On a server that controls player options, the server's value is used while you are connected."), "Off");
            // Left Shift is the alternate place key unless changed, and holding it places pieces
            // freely.
            SignSnapPointsEnabled = Bind(SecBuild, "Sign snap points", false,
                "Signs, item stands and other wall pieces turn to face out of the wall they are aimed at, sit flush against it and line up with its snap points. Hold the alternate place key, Left Shift unless you changed it, to place them freely. This is a server setting.");
            TargetSnapPointsEnabled = Bind(SecBuild, "Target snap points enabled", false,
                "Lets you choose which snap point of the piece you aim at the piece in your hand snaps to, with the target snap point key. Needs Target snap point key set, as it is empty at first. This is a server setting.");
            // After the last snap point, the next press returns to the game's own choice. A target
            // with four snap points therefore cycles through five states.
            TargetSnapPointKey = Config.Bind(SecBuild, "Target snap point key", KeyboardShortcut.Empty,
                "The key that steps through the snap points of the piece you aim at, nearest first, marking the chosen one; after the last, the game's own choice comes back. Needs Target snap points enabled. Empty turns the key off.");
            FreeRotationEnabled = Bind(SecBuild, "Free rotation enabled", false,
                "Lets you turn pieces by Rotation step instead of the game's fixed step, and tilt and roll them on the other axes with the tilt and roll keys while building; those keys are empty at first, so tilting and rolling need them set. This is a server setting.");
            // The default 22.5 degrees matches the game's. 22.5 times 16 is 360, so a full turn
            // takes sixteen steps, while 15 would take twenty-four. No range object stands behind
            // the text's 1 to 90.
            RotationStep = Bind(SecBuild, "Rotation step", 22.5f,
                "How many degrees one turn of the mouse wheel rotates a piece while Free rotation enabled is on (1 to 90). The game's is 22.5. This is a server setting.");
            TiltForwardKey = Config.Bind(SecBuild, "Tilt forward key", KeyboardShortcut.Empty,
                "The key that tilts the piece in your hand forward, when Free rotation enabled is on. Empty turns the key off.");
            TiltBackKey = Config.Bind(SecBuild, "Tilt back key", KeyboardShortcut.Empty,
                "The key that tilts the piece in your hand back, when Free rotation enabled is on. Empty turns the key off.");
            RollLeftKey = Config.Bind(SecBuild, "Roll left key", KeyboardShortcut.Empty,
                "The key that rolls the piece in your hand to the left, when Free rotation enabled is on. Empty turns the key off.");
            RollRightKey = Config.Bind(SecBuild, "Roll right key", KeyboardShortcut.Empty,
                "The key that rolls the piece in your hand to the right, when Free rotation enabled is on. Empty turns the key off.");
            // Also resets a scaled piece's size when Piece scaling is on, so one key undoes both
            // rotation and scale.
            ResetRotationKey = Config.Bind(SecBuild, "Reset rotation key", KeyboardShortcut.Empty,
                "The key that turns the piece in your hand back to its first rotation, when Free rotation enabled is on, and a scaled piece back to its own size, when Piece scaling is on. Empty turns the key off.");
            ArrowsPassThroughCages = Bind(SecBuild, "Arrows pass through cages", false,
                "Arrows, bolts and other projectiles fly through cages, grates, fences, bars and decorative walls instead of stopping on them. This is a server setting.");
            AreaWiderKey = Config.Bind(SecBuild, "Area wider key", KeyboardShortcut.Empty,
                "Meant to be the key that makes the build or ground area one wider; the guide's area hints name it, but nothing acts on a press, so it has no effect.");
            AreaNarrowerKey = Config.Bind(SecBuild, "Area narrower key", KeyboardShortcut.Empty,
                "Meant to be the key that makes the build or ground area one narrower; the guide's area hints name it, but nothing acts on a press, so it has no effect.");
            AreaLongerKey = Config.Bind(SecBuild, "Area longer key", KeyboardShortcut.Empty,
                "Meant to be the key that makes the build or ground area one longer; the guide's area hints name it, but nothing acts on a press, so it has no effect.");
            AreaShorterKey = Config.Bind(SecBuild, "Area shorter key", KeyboardShortcut.Empty,
                "Meant to be the key that makes the build or ground area one shorter; the guide's area hints name it, but nothing acts on a press, so it has no effect.");
            AreaSideKey = Config.Bind(SecBuild, "Area side key", KeyboardShortcut.Empty,
                "Meant to be the key that runs the build or ground area out to the other side; the guide's area hints name it, but nothing acts on a press, so it has no effect.");
            // By the text, values below 1 count as 1, so this can only widen a station's build
            // range.
            WorkbenchRangeMultiplier = Bind(SecBuild, "Workbench range multiplier", 1f,
                "Multiplies how far around a workbench or any other crafting station you can build; less than 1 counts as 1. 1 is the game's own. This is a server setting.");
            StationsAnywhere = Bind(SecBuild, "Stations without roof or fire", false,
                "Crafting stations work without a roof over them or a fire beside them. This is a server setting.");
            BuildingsDecayInRain = Bind(SecBuild, "Buildings decay in the rain", false,
                "Wooden pieces out in the rain, not under a roof, are worn down by it over time. Off spares them from the rain. This is a server setting.");
            // A share from 0 to 1 with no range object. A value of 0.5 halves the wear, and it
            // only matters while Buildings decay in the rain is on.
            RainWearMultiplier = Bind(SecBuild, "Rain wear multiplier", 1f,
                "The share of rain's wear that pieces left out in it take (0 to 1): 0.5 is half, 0 none. 1 is the game's own. Needs Buildings decay in the rain. This is a server setting.");
            WaterproofEnabled = Bind(SecBuild, "Waterproof pieces with tar or resin", false,
                "Lets players waterproof built pieces with tar or resin, so rain no longer wears them down, using the waterproof key. Needs Waterproof key set, as it is empty at first, or Waterproof by using tar or resin on. Rain wears pieces only while Buildings decay in the rain is on. This is a server setting.");
            WaterproofHolds = Bind(SecBuild, "Waterproof holds", false,
                "Meant to keep waterproofed pieces waterproof for good, instead of losing it over time; waterproofing is a flag on the piece that never wears off and nothing reads this, so it has no effect. This is a server setting.");
            // An int count of tar or resin per piece; 0 makes waterproofing free.
            WaterproofCost = Bind(SecBuild, "Waterproof cost", 1,
                "How much tar or resin waterproofing one piece costs. 0 makes it free. Needs Waterproof pieces with tar or resin. This is a server setting.");
            WaterproofKey = Config.Bind(SecBuild, "Waterproof key", KeyboardShortcut.Empty,
                "The key that waterproofs the built piece you look at with tar or resin while the hammer is out, when Waterproof pieces with tar or resin is on. Empty turns the key off.");
            AutoDoorOpen = Bind(SecBuild, "Doors open as you walk up", false,
                "Doors open by themselves as you walk up to them. This is a server setting.");
            // Default 2.5 metres. With Doors close behind you on, the same distance sets how far
            // off everyone must be before the door closes again.
            AutoDoorRange = Bind(SecBuild, "Auto door range", 2.5f,
                "How near, in metres, you come to a door before it opens by itself (1 to 5), and, with Doors close behind you on, how far off everyone must be before it closes behind you. Needs Doors open as you walk up. This is a server setting.");
            AutoDoorClose = Bind(SecBuild, "Doors close behind you", false,
                "Doors that opened by themselves as you walked up close behind you once no one is near them. Needs Doors open as you walk up. This is a server setting.");
            // Default 3 seconds after no one is near; 1 to 30 by the text.
            AutoDoorCloseDelay = Bind(SecBuild, "Auto door close delay", 3f,
                "How many seconds after no one is near it a door closes behind you (1 to 30), when Doors close behind you and Doors open as you walk up are on. This is a server setting.");
            DoubleDoors = Bind(SecBuild, "Double doors open together", false,
                "Opening or closing one leaf of a pair of doors side by side swings the other leaf too. This is a server setting.");
            // Range 0.5 to 10. Values below 1 shrink a ward's protected area.
            WardRangeMultiplier = Range(SecBuild, "Ward range multiplier", 1f, 0.5f, 10f,
                "Multiplies how far a ward protects around it (0.5 to 10). 1 is the game's own. This is a server setting.");
            SupporterNames = Bind(SecBuild, "Supporter names", false,
                "Places a mead stone at the start naming the people who support CysaRa (the hall of mead), and marks supporters, and companions named after them, as mead givers. This is a server setting.");
            BuildAreaWidth = Bind(SecBuild, "Build area width", 0,
                "Meant to set the most pieces across that one hammer click may place at once; it caps the build size a player picks, but nothing picks one above a single piece, so it has no effect. This is a server setting.");
            BuildAreaLength = Bind(SecBuild, "Build area length", 0,
                "Meant to set the most pieces along that one hammer click may place at once; it caps the build size a player picks, but nothing picks one above a single piece, so it has no effect. This is a server setting.");
            TerrainAreaWidth = Bind(SecBuild, "Terrain area width", 0,
                "Meant to set the most hoe or cultivator spots across that one click may work at once; it caps the ground size a player picks, but nothing picks one above a single spot, so it has no effect. This is a server setting.");
            TerrainAreaLength = Bind(SecBuild, "Terrain area length", 0,
                "Meant to set the most hoe or cultivator spots along that one click may work at once; it caps the ground size a player picks, but nothing picks one above a single spot, so it has no effect. This is a server setting.");
            // By the text, a berry bush costs 5 berries, and mushrooms and flowers cost 3 of what
            // grows.
            PlantAnythingEnabled = Bind(SecBuild, "Plant anything enabled", false,
                "Lets the cultivator plant berry bushes, mushrooms and flowers, each costing some of what it grows: 5 berries, or 3 of the others. This is a server setting.");
            // A value of 0.5 grows healthy crops under open sky half as fast again while it rains.
            // With Beehives speed up crops also at 0.5, the two together reach the twice-as-fast
            // cap.
            RainCropBoost = Bind(SecBuild, "Rain crop boost", 0f,
                "Makes healthy crops and saplings under open sky grow this much faster while it rains: 0.5 is half as fast again, and together with Beehives speed up crops at most twice as fast. 0 adds nothing. This is a server setting.");
            SmokePassesOpenPieces = Bind(SecBuild, "Smoke passes open pieces", false,
                "Smoke from fires rises through open pieces such as fences, grates, cages and gates instead of gathering under them. This is a server setting.");
            // Range 1 to 5. At 2, each piece up or out loses half the support it otherwise would,
            // so a line of pieces reaches roughly twice as far.
            StructuralSupportMultiplier = Range(SecBuild, "Structural support multiplier", 1f, 1f, 5f,
                "Makes support reach further: each piece up or out loses this many times less support, so you can build higher and further out (1 to 5). 1 is the game's own. This is a server setting.");
            // Empty by default. Plan mode also needs Builder plans enabled in the Companions
            // group.
            PlanModeKey = Config.Bind(SecBuild, "Plan mode key", KeyboardShortcut.Empty,
                "The key that switches plan mode on and off, to lay pieces down as plans, when Builder plans enabled is on. Empty turns the key off.");
            BuildCameraKey = Config.Bind(SecBuild, "Build camera key", KeyboardShortcut.Empty,
                "The key that switches the build camera on and off, when Build camera is on. Empty turns the key off.");
            // Bound in the Building group, though it belongs to the HUD layout editor from the
            // first group.
            HudLayoutSnap = Config.Bind(SecBuild, "HUD layout snap", false,
                "Parts of the HUD snap to the screen's edges and middle, and to the edges and middles of the two parts nearest them, while you move them in the HUD layout editor. Needs Move HUD pieces.");
            TurnLeftKey = Config.Bind(SecBuild, "Turn left key", KeyboardShortcut.Empty,
                "The key that turns the piece in your hand one step to the left, when Free rotation enabled is on. Empty turns the key off.");
            TurnRightKey = Config.Bind(SecBuild, "Turn right key", KeyboardShortcut.Empty,
                "The key that turns the piece in your hand one step to the right, when Free rotation enabled is on. Empty turns the key off.");
            HammerRemovesShipsAndCarts = Bind(SecBuild, "Hammer takes apart ships and carts", false,
                "Meant to let the hammer take apart carts and ships, once they are empty, like any other piece; the guide describes it, but nothing lets the hammer take a ship or cart apart, so it has no effect. This is a server setting.");
        }

        /// <summary>
        /// Binds the Production group under SecCraft, a different section from the 9 - Crafting and
        /// inventory entries bound later. It covers stations, crops, trees, crafting, the forge,
        /// taming and the obliterator.
        /// </summary>
        private void BindSettingsProduction()
        {
            // Bound directly as each player's own. It switches off the crafting window extras,
            // search, tabs and sort, whatever their own values, while the Repair and Recycle tabs
            // can still show.
            PlainCraftingWindow = Config.Bind(SecCraft, "Plain crafting window", false,
                "Keeps the game's own plain crafting window: no search box, category tabs, sort button, item preview, pinned recipes or Hall style crafting. The Repair and Recycle tabs still show while they are on.");
            RemoveWithoutStation = Bind(SecCraft, "Remove without station", false,
                "Lets players take apart and repair pieces without a crafting station nearby, ships too unless Boat repair needs workbench is on. This is a server setting.");
            SmelterSpeedMultiplier = Bind(SecCraft, "Smelter speed multiplier", 1f,
                "Multiplies how fast smelters, kilns and other stations turn their input into output. 1 is the game's own. This is a server setting.");
            FermenterSpeedMultiplier = Bind(SecCraft, "Fermenter speed multiplier", 1f,
                "Multiplies how fast fermenters turn mead bases into mead. 1 is the game's own. This is a server setting.");
            BeehiveSpeedMultiplier = Bind(SecCraft, "Beehive speed multiplier", 1f,
                "Multiplies how fast beehives make honey. 1 is the game's own. This is a server setting.");
            // The 1 literal makes this a whole-number multiplier: 2 doubles the honey from
            // emptying a hive.
            BeehiveHoneyMultiplier = Bind(SecCraft, "Beehive honey multiplier", 1,
                "Multiplies how much honey a beehive gives when it is emptied. 1 is the game's own. This is a server setting.");
            // The default of 4 matches the game's own. A value of 8 lets a hive hold twice as much
            // before it must be emptied.
            BeehiveCapacity = Bind(SecCraft, "Beehive capacity", 4,
                "The most honey a beehive holds before it must be emptied. 4 is the game's own. This is a server setting.");
            FireplaceFuelMultiplier = Bind(SecCraft, "Fireplace fuel multiplier", 1f,
                "Multiplies how long one piece of fuel burns in fires, torches and braziers. 1 is the game's own. This is a server setting.");
            // Fires then burn for ever, so Fireplace fuel multiplier above has nothing to act on
            // while this is on.
            InfiniteFireplaceFuel = Bind(SecCraft, "Infinite fireplace fuel", false,
                "Fires, torches and braziers burn for ever without using fuel. This is a server setting.");
            QuickFillStations = Bind(SecCraft, "Quick fill stations", false,
                "Lets you fill a station at once with as much of its fuel, or of what it works on, as fits by holding the quick fill key as you use it: from your bag, and with Stations use nearby chests on from chests nearby too. Needs Quick fill key set, as it is empty at first. This is a server setting.");
            CropsNeedRoom = Bind(SecCraft, "Crops need room to be planted", false,
                "A crop can only be planted where it can grow: in a biome it grows in, under open sky and neither too hot nor too cold. The player is told why a spot is refused. This is a server setting.");
            TreeReplanting = Bind(SecCraft, "Felled trees replant themselves", false,
                "A felled tree leaves a sapling of its kind that grows into a new tree, where one can be planted: a kind with a sapling, land that suits it, room, building allowed and no ward that refuses the feller. This is a server setting.");
            // An int percent: 50 leaves a sapling after about half of felled trees.
            TreeReplantChance = Bind(SecCraft, "Tree replant chance", 100,
                "The chance, in percent, that a felled tree leaves a sapling that grows again, when Felled trees replant themselves is on. This is a server setting.");
            // The two named choices must be written as the text gives them. Any other value, the
            // empty default included, plants at both moments, and with Tree stumps set to No stump
            // the fall always wins.
            TreeReplantTrigger = Bind(SecCraft, "Tree replant trigger", "",
                "When the sapling is planted: When the tree falls, or When the stump is cleared. Anything else plants one at each. With Tree stumps set to No stump, whatever the choice, it is planted at the fall. Needs Felled trees replant themselves. This is a server setting.");
            // Int minutes; 0 lets the sapling grow at once.
            TreeReplantDelayMinutes = Bind(SecCraft, "Tree replant delay minutes", 0,
                "How many minutes a replanted sapling waits before it starts to grow. 0 lets it grow at once. Needs Felled trees replant themselves. This is a server setting.");
            ExtraRecipesEnabled = Bind(SecCraft, "Extra recipes enabled", false,
                "Meant to add CysaRa's extra recipes and change what some of the game's recipes cost or make; the list of such recipes is empty, so it has no effect. This is a server setting.");
            // Empty keeps the game's own discovery. Hard is the only other value the text names.
            RecipeDiscovery = Bind(SecCraft, "Recipe discovery", "",
                "Hard makes a new recipe or piece show only once you have all of its materials in full, instead of once you have picked up each of them. Empty is the game's own. This is a server setting.");
            ResourceYieldMultiplier = Bind(SecCraft, "Resource yield multiplier", 1f,
                "Multiplies the drops of trees, rocks, ore and anything else that drops loot when broken. 1 is the game's own. This is a server setting.");
            PickupYieldMultiplier = Bind(SecCraft, "Pickup yield multiplier", 1f,
                "Multiplies what berries, mushrooms and other pickables give. 1 is the game's own. This is a server setting.");
            AllTamesCanFollow = Bind(SecCraft, "All tames can follow", false,
                "Any tame creature can be told to follow you or stay, not only those the game lets follow. This is a server setting.");
            // An int whose default of 5 matches the game. No range object stands behind the text's
            // 2 to 100, and each of the crafts pays for and makes what one craft does.
            MultiCraftAmount = Bind(SecCraft, "Multi craft amount", 5,
                "How many times holding the craft button crafts the recipe at once (2 to 100), each time paying for and making what one craft does. The game's own is 5. This is a server setting.");
            RepairEverythingAtOnce = Bind(SecCraft, "Repair everything at once", false,
                "One press of repair at a station mends every item it can repair, instead of one at a time. This is a server setting.");
            GearBreaksAtZero = Bind(SecCraft, "Gear breaks at zero", false,
                "Gear worn down to zero durability breaks and is taken from your inventory. Gear already at zero when this is switched on is left alone. This is a server setting.");
            // An int percent, used only while Gear breaks at zero is on. A value of 50 gives back
            // half of each material.
            BrokenGearMaterialReturn = Bind(SecCraft, "Broken gear material return", 0,
                "The percent of its materials that broken gear gives back (0 to 100), when Gear breaks at zero is on. 0 gives nothing. This is a server setting.");
            // A share of the recipe from 0 to 1. At 0.5, a sword made from 10 iron asks 5 iron per
            // repair, while 0 repairs for free.
            RepairCost = Bind(SecCraft, "Repair cost", 0f,
                "What repairing costs, as a share of the item's recipe (0 to 1). 0 repairs for free, as the game does. This is a server setting.");
            ForgeKeepsGear = Bind(SecCraft, "Forge keeps gear", false,
                "A failed upgrade at the Forge of Potential spends its materials but leaves the gear as it was. This is a server setting.");
            // An int range from 0 to 10, where 0 switches sure upgrades off. A value of 3 makes a
            // sure upgrade cost three times the idols.
            ForgeSureIdols = Range(SecCraft, "Forge sure idols", 0, 0, 10,
                "How many times the idols a sure upgrade at the Forge of Potential costs, holding the alternate place key as you craft for a roll that cannot fail (0 to 10). 0 turns sure upgrades off. This is a server setting.");
            // Range 0.1 to 1 with the default at the top, so this can only lower the forge's
            // chance. A value of 0.5 turns a 60 percent chance into 30.
            ForgeChanceMultiplier = Range(SecCraft, "Forge chance multiplier", 1f, 0.1f, 1f,
                "Multiplies the chance an upgrade at the Forge of Potential succeeds (0.1 to 1). 1 is as made. This is a server setting.");
            // Range 1 to 100. An amount above 1 picked on the crafting window takes precedence,
            // and upgrades stay one at a time.
            CraftingQueueAmount = Range(SecCraft, "Crafting queue amount", 1, 1, 100,
                "How many of an item one press of Craft makes, one after another (1 to 100), unless an amount above 1 is picked on the crafting window itself; upgrades are made one at a time. 1 is the game's own. This is a server setting.");
            ToolsNeverWearOut = Bind(SecCraft, "Tools never wear out", false,
                "The building tools (the hammer, hoe and cultivator) never lose durability. This is a server setting.");
            ToolsCostNoStamina = Bind(SecCraft, "Tools cost no stamina", false,
                "Using a building tool (hammer, hoe, cultivator) costs no stamina. This is a server setting.");
            // Int levels past the highest quality, at most 50 by the text, with no range object.
            ExtraUpgradeLevels = Bind(SecCraft, "Extra upgrade levels", 0,
                "Lets gear be upgraded this many levels past its highest quality in the game (at most 50), each level costing more. 0 keeps the game's own limit. This is a server setting.");
            RepairOnOpeningAStation = Bind(SecCraft, "Repair on opening a station", false,
                "Opening a crafting station repairs all the gear it can repair at once. This is a server setting.");
            PlantingRowLength = Bind(SecCraft, "Planting row length", 0,
                "The most crops along that one cultivator click may plant at once, within the size a player picks with the mouse wheel while Hoe size key is held. 0 plants one, as the game does. Needs Scroll to size the hoe and cultivator, and Hoe size key set, as it is empty at first. This is a server setting.");
            CropGrowTimes = Bind(SecCraft, "Crop grow times", "",
                "How long crops take to grow, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time and +seconds adds to it. Plant grow time multiplier applies on top, and alone to crops not listed; Farming skill and Seasons change crops can still change any crop's time. This is a server setting.");
            BushRegrowTimes = Bind(SecCraft, "Bush regrow times", "",
                "How long berry bushes and other pickables take to grow back, for each kind: Name=amount pairs apart by commas, where a plain number multiplies the time and +seconds adds to it. This is a server setting.");
            // Pairs with Planting row length. With length 3 and width 2, one click may plant up to
            // six crops within the size picked.
            PlantingRowWidth = Bind(SecCraft, "Planting row width", 0,
                "The most crops across that one cultivator click may plant at once, within the size a player picks with the mouse wheel while Hoe size key is held. 0 plants one, as the game does. Needs Scroll to size the hoe and cultivator, and Hoe size key set, as it is empty at first. This is a server setting.");
            // 0 means the game's own, which lies below the text's 1 to 5, so no range object is
            // attached; 0 and 1 behave alike.
            SmelterOutput = Bind(SecCraft, "Smelter output", 0,
                "How many of their product smelters, kilns and other such stations give for each thing put in, such as bars for each ore (1 to 5). 0 or 1 is the game's own. This is a server setting.");
            // Same sentinel as Smelter output: 0 and 1 both keep the game's count, and 3 triples
            // the bars each bronze recipe makes.
            BronzePerCraft = Bind(SecCraft, "Bronze per craft", 0,
                "Multiplies how many bronze bars each bronze recipe makes (1 to 5). 0 or 1 is the game's own. This is a server setting.");
            // A value of 0.5 halves grow time, so crops grow twice as fast, while 2 makes them
            // take twice as long.
            PlantGrowTimeMultiplier = Bind(SecCraft, "Plant grow time multiplier", 1f,
                "Multiplies how long every crop and sapling takes to grow, and berry bushes and other pickables to grow back: 0.5 grows them twice as fast. 1 is the game's own. This is a server setting.");
            // A boost of 0.5 means half as fast again. Alone or together with Rain crop boost, the
            // total is capped at twice as fast, so 1 here already reaches the cap.
            BeehiveCropBoost = Bind(SecCraft, "Beehives speed up crops", 0f,
                "Makes healthy crops and saplings within Beehive pollination range of a beehive grow this much faster: 0.5 is half as fast again, and alone or together with Rain crop boost at most twice as fast. 0 adds nothing. This is a server setting.");
            // Default 10 metres. It only matters while Beehives speed up crops is above 0.
            BeehivePollinationRange = Bind(SecCraft, "Beehive pollination range", 10f,
                "How far, in metres, a beehive speeds up crops around it, when Beehives speed up crops is above 0. This is a server setting.");
            // By the text the ring shows even while the boost is 0, so seeing it does not mean
            // crops are being sped up.
            ShowBeehivePollinationRange = Own(Config.Bind(SecCraft, "Show beehive pollination range", false,
                "Looking at a beehive a player built draws a ring on the ground at Beehive pollination range, the area in which it speeds up crops while Beehives speed up crops is above 0; the ring shows even at 0. On a server that controls player options, the server's value is used while you are connected."), false);
            // 0 asks for no open space. No range object stands behind the text's 0 to 1.
            FireNeedsOpenSpace = Bind(SecCraft, "Fire needs open space", 1f,
                "How much room around a fire the game asks for before it burns (0 to 1): 1 is the game's own check, 0 asks for none, so a fire burns however closed in it is. This is a server setting.");
            // 0 removes smoke, and 2 doubles its size.
            SmokeSize = Bind(SecCraft, "Smoke size", 1f,
                "How big the smoke from fires is (0 to 2). 0 makes fires give no smoke; 1 is the game's own. This is a server setting.");
            TamingTimeMultiplier = Bind(SecCraft, "Taming time multiplier", 1f,
                "Multiplies how long taming takes for every creature. 1 is the game's own. This is a server setting.");
            // By the text, 1 or less is the game's own and the widening stops at six times. Values
            // below 1 therefore do not shrink the range, and 8 acts like 6.
            AnimalFoodAttractionRange = Bind(SecCraft, "Animal food attraction range", 1f,
                "Widens how far animals notice food to eat, wild ones being tamed as well as tames: 2 doubles it, up to six times. 1 or less is the game's own. This is a server setting.");
            // Default 5 metres for a hungry tame's chest search; 1 to 20 by the text.
            TamePantryRange = Bind(SecCraft, "Tame pantry range", 5f,
                "How far, in metres, hungry tames look for a chest to eat from (1 to 20), when Tames eat from nearby chests is on. This is a server setting.");
            CropsGrowAnywhere = Bind(SecCraft, "Crops grow anywhere", false,
                "Crops can be planted and grow in every biome, and stand cold and heat there. This is a server setting.");
            // A comma list of biomes added for every crop. Crops grow anywhere, above, already
            // covers every biome.
            ExtraCropBiomes = Bind(SecCraft, "Extra crop biomes", "",
                "Biomes, apart by commas, where every crop may also be planted and grow, on top of its own. Empty adds none. This is a server setting.");
            EnchantRerollKey = Config.Bind(SecCraft, "Enchant reroll key", KeyboardShortcut.Empty,
                "The key that picks reroll on the enchanting table, as its button does; the reroll still waits for the confirm button, and pressing it again clears the pick. Needs Enchanting and Loot rarity. Empty turns the key off.");
            EnchantRaiseKey = Config.Bind(SecCraft, "Enchant raise key", KeyboardShortcut.Empty,
                "The key that picks raise on the enchanting table, as its button does; the raise still waits for the confirm button, and pressing it again clears the pick. Needs Enchanting and Loot rarity. Empty turns the key off.");
            EnchantCleanseKey = Config.Bind(SecCraft, "Enchant cleanse key", KeyboardShortcut.Empty,
                "The key that picks cleanse on the enchanting table, as its button does; the cleanse still waits for the confirm button, and pressing it again clears the pick. Needs Enchanting, Loot rarity and a Loot rarity curse chance above 0. Empty turns the key off.");
            // The four enchant keys only pick an action. The confirm button still has to be
            // pressed, and a second press of the same key clears the pick.
            EnchantFocusKey = Config.Bind(SecCraft, "Enchant focus key", KeyboardShortcut.Empty,
                "The key that picks focus on the enchanting table, as its button does; the focus still waits for the confirm button, and pressing it again clears the pick. Needs Enchanting, Focus runes, Loot rarity and Spell marks. Empty turns the key off.");
            // An int range from 1 to 10 with the default at the bottom, so this can raise the
            // yield but never lower it.
            ObliteratorYieldMultiplier = Range(SecCraft, "Obliterator yield multiplier", 1, 1, 10,
                "Multiplies what the obliterator gives back for what it destroys (1 to 10). 1 is the game's own. This is a server setting.");
            // Empty, Used up or Shrine. Shrine keeps the items from burning and lends their powers
            // to players within Obliterator shrine range.
            ObliteratorPassiveMode = Bind(SecCraft, "Obliterator passive mode", "",
                "What the obliterator does with Obliterator passive items: Used up burns them and gives their passive powers for good to whoever pulled the lever, Shrine keeps them from burning and gives their powers to players near it. Empty is the game's own. This is a server setting.");
            ObliteratorPassiveItems = Bind(SecCraft, "Obliterator passive items", "",
                "Items, by name apart by commas, whose passive powers the obliterator gives in Obliterator passive mode. This is a server setting.");
            // Default 30 metres; 5 to 100 by the text, and used only in Shrine mode.
            ObliteratorShrineRange = Bind(SecCraft, "Obliterator shrine range", 30f,
                "How far, in metres, from an obliterator you have the passive powers of the Obliterator passive items it holds, in Shrine mode of Obliterator passive mode (5 to 100). This is a server setting.");
            UpgradeTreeKey = Config.Bind(SecCraft, "Upgrade tree key", KeyboardShortcut.Empty,
                "The key that opens and closes the upgrade tree, or the Great tree in its place when that is on. Needs Upgrade tree. Empty turns the key off.");
            CultivatorClearsWild = Bind(SecCraft, "Cultivator clears wild spawners", false,
                "The cultivator can also clear wild berry bushes, mushrooms and other pickables that grow back outside any active ward, not only those placed by players or inside a ward. This is a server setting.");
        }

        /// <summary>
        /// Binds the Combat group under SecCombat: damage and health multipliers, flashbangs, dual
        /// wielding, looting and hunting, fall damage, and a few keys and readout options.
        /// </summary>
        private void BindSettingsCombat()
        {
            // Applies to every creature but players and companions, so tames and animals get the
            // extra health too.
            EnemyHealthMultiplier = Bind(SecCombat, "Enemy health multiplier", 1f,
                "Multiplies the health of every creature but players and companions, tames and animals too. 1 is the game's own. This is a server setting.");
            EnemyDamageMultiplier = Bind(SecCombat, "Enemy damage multiplier", 1f,
                "Multiplies the damage creatures do to players. 1 is the game's own. This is a server setting.");
            // The mirror of Enemy damage multiplier: 2 here and 2 there doubles the damage on both
            // sides.
            PlayerDamageMultiplier = Bind(SecCombat, "Player damage multiplier", 1f,
                "Multiplies the damage players do to creatures. 1 is the game's own. This is a server setting.");
            HrodvitnirDrawsBlood = Own(Config.Bind(SecCombat, "Hrodvitnir draws blood", false,
                "Hrodvitnir, the bow, uses your arrows while you carry any and otherwise costs health for each shot, never the last point; off, it looses its own shaft for free. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bound directly, so each player softens flashbangs on their own machine. No range
            // object stands behind the text's 0 to 1.
            FlashbangStrength = Config.Bind(SecCombat, "Flashbang strength", 1f,
                "How strongly a flashbang's burst reaches you on your own machine, the flash on your screen and the lowered game sound alike (0 to 1). 1 is as made. Needs Flashbangs.");
            // Float seconds, where 0 is off. Bosses are dazed only with Flashbang daze bosses also
            // on.
            FlashbangDaze = Bind(SecCombat, "Flashbang daze", 0f,
                "How many seconds a flashbang dazes the creatures it catches, tames aside and bosses only with Flashbang daze bosses on. 0 turns the daze off. Needs Flashbangs. This is a server setting.");
            FlashbangDazeBosses = Bind(SecCombat, "Flashbang daze bosses", false,
                "Flashbangs daze bosses too. Needs Flashbangs and Flashbang daze above 0. This is a server setting.");
            DualWieldTwoHanded = Bind(SecCombat, "Dual wield two handed", false,
                "Lets two-handed weapons be paired too while dual wielding. Needs Dual wielding. This is a server setting.");
            DualWieldPickaxes = Bind(SecCombat, "Dual wield pickaxes", false,
                "Lets a pickaxe be held in each hand while dual wielding. Needs Dual wielding. This is a server setting.");
            // Default 1, as made; 0.8 cuts paired attacks to four fifths.
            DualWieldDamageMultiplier = Bind(SecCombat, "Dual wield damage multiplier", 1f,
                "Multiplies the damage of attacks made with a weapon in each hand. 1 is as made. Needs Dual wielding. This is a server setting.");
            DualWieldStaminaMultiplier = Bind(SecCombat, "Dual wield stamina multiplier", 1f,
                "Multiplies the stamina attacks cost with a weapon in each hand. 1 is as made. Needs Dual wielding. This is a server setting.");
            ShieldFollowsWeapon = Bind(SecCombat, "Shield follows weapon", false,
                "Equipping a one-handed weapon with the off hand empty puts your last shield back on, if you still carry it unbroken. This is a server setting.");
            AxeCombosOnTrees = Bind(SecCombat, "Axe combos on trees", false,
                "Axe combos carry on when they hit a tree, instead of starting over with each chop. This is a server setting.");
            KeepCrossbowsLoaded = Bind(SecCombat, "Keep crossbows loaded", false,
                "A loaded crossbow remembers its bolt when you put it away or swap weapons, and is still loaded when you take it out again. This is a server setting.");
            // The 45 degree limit is fixed by the text, and pickaxes are left out.
            SlopeCombatHelp = Bind(SecCombat, "Slope combat help", false,
                "Your melee swings, pickaxes aside, follow your aim up or down a slope, up to 45 degrees, so they reach creatures above and below you instead of passing over or under them. This is a server setting.");
            // Empty by default, so dual wielding cannot start until a key is set.
            OffHandKey = Config.Bind(SecCombat, "Off hand key", KeyboardShortcut.Empty,
                "Hold this key while you equip a second one-handed weapon to take it into your off hand, when Dual wielding is on. Empty turns the key off.");
            WeaponReadoutEnabled = Own(Config.Bind(SecCombat, "Weapon readout", false,
                "Shows a small readout near the crosshair: the name and count of the ammo stack the held weapon shoots from, or how many shots your Eitr or swings your stamina still allow. On a server that controls player options, the server's value is used while you are connected."), false);
            // Right of crosshair is the default string, passed twice. Custom uses Weapon readout
            // across and Weapon readout up, bound next, and any other text puts the readout low in
            // the middle.
            WeaponReadoutPosition = Own(Config.Bind(SecCombat, "Weapon readout position", "Right of crosshair",
                "Where the weapon readout sits: Right of crosshair beside it, Custom where Weapon readout across and Weapon readout up put it, and any other value low in the middle of the screen, below the crosshair. Needs Weapon readout. On a server that controls player options, the server's value is used while you are connected."), "Right of crosshair");
            WeaponReadoutAcross = Config.Bind(SecCombat, "Weapon readout across", 0f,
                "How far across the screen the weapon readout sits when Weapon readout position is Custom. Needs Weapon readout.");
            // Both offsets are bare floats with default 0, and by the text they are used only
            // while the position is Custom.
            WeaponReadoutUp = Config.Bind(SecCombat, "Weapon readout up", 0f,
                "How far up the screen the weapon readout sits when Weapon readout position is Custom. Needs Weapon readout.");
            AmmoSwitchKey = Config.Bind(SecCombat, "Ammo switch key", KeyboardShortcut.Empty,
                "The key that switches to the next kind of arrow or bolt you carry. Empty turns the key off.");
            // Looting bonus at 100, Looting knife bonus and the three Looting on shares all start
            // at 0, so turning this on alone adds no loot.
            LootingSkillEnabled = Bind(SecCombat, "Looting skill enabled", false,
                "Adds the Looting skill: creatures you kill may drop extra loot, more as the skill rises, at the chance Looting bonus at 100 and Looting knife bonus set and by each kind's Looting on wild, humanoids or tamed share. All of those are 0 as made, so it adds no loot until they are raised. This is a server setting.");
            // An int percent from 0 to 200. With a bonus of 100 and a wild share of 0.5, a wild
            // kill at skill 100 has a 50 percent chance.
            LootingBonusAt100 = Range(SecCombat, "Looting bonus at 100", 0, 0, 200,
                "The chance, in percent, of extra loot at Looting skill 100 (0 to 200) from a kind that counts in full; it grows with the skill from 0 and is scaled by that kind's Looting on wild, humanoids or tamed, which are 0 as made, so it adds nothing until one is raised. Needs Looting skill enabled. This is a server setting.");
            LootingOnTamed = Bind(SecCombat, "Looting on tamed", 0f,
                "How much the Looting chance counts for tame creatures you kill: 1 in full, 0 not at all. Needs Looting skill enabled. This is a server setting.");
            LootingOnWild = Bind(SecCombat, "Looting on wild", 0f,
                "How much the Looting chance counts for untamed creatures you kill that are not humanoids: 1 in full, 0 not at all. Needs Looting skill enabled. This is a server setting.");
            // The three shares split kills into tame, untamed humanoid and other untamed
            // creatures. Each kill falls under exactly one of them.
            LootingOnHumanoids = Bind(SecCombat, "Looting on humanoids", 0f,
                "How much the Looting chance counts for untamed humanoids you kill, such as Greydwarfs and Fulings: 1 in full, 0 not at all. Needs Looting skill enabled. This is a server setting.");
            // Added to the bonus at 100 before the share scales both. A bonus of 100 plus a knife
            // bonus of 50, with a wild share of 1, gives 150 percent at skill 100.
            LootingKnifeBonus = Range(SecCombat, "Looting knife bonus", 0, 0, 200,
                "Extra chance, in percent, of extra loot when an animal is killed with a knife (0 to 200), added to Looting bonus at 100 and, like it, scaled by the kind's Looting on wild, humanoids or tamed, which are 0 as made. Needs Looting skill enabled. This is a server setting.");
            HuntingSkillEnabled = Bind(SecCombat, "Hunting skill", false,
                "Adds the Hunting skill, raised by bow and crossbow hits on wild animals and by killing them; with Sneak skill bonuses on it quickens your crouched walk with a bow, crossbow, spear or knife. This is a server setting.");
            HuntingGlowAllowed = Bind(SecCombat, "Hunting glow allowed", false,
                "Lets players turn on the hunting glow, which lights up animals near them with the Hunting skill. Needs Hunting skill. This is a server setting.");
            // Metres at full skill, growing from a quarter of that at skill 0: 40 gives 10 metres
            // at skill 0. The default 0 lies below the text's at least 15, so no range object is
            // attached.
            HuntingGlowRange = Bind(SecCombat, "Hunting glow range", 0f,
                "How far, in metres, the hunting glow reaches at full Hunting skill (at least 15). It grows from a quarter of that at skill 0. Needs Hunting skill, Hunting glow allowed and the player's own Hunting glow. This is a server setting.");
            // Capped at 100 percent: a 10 percent star chance times 15 would still be 100.
            CreatureStarChanceMultiplier = Bind(SecCombat, "Creature star chance multiplier", 1f,
                "Multiplies the chance that a creature spawns with stars (at most 100 percent). 1 is the game's own. This is a server setting.");
            // Range 0 to 5; 0 removes fall damage altogether.
            FallDamageMultiplier = Range(SecCombat, "Fall damage multiplier", 1f, 0f, 5f,
                "Multiplies the damage players take from falling (0 to 5). 1 is the game's own. This is a server setting.");
            // An int percent of maximum health. With 200 health and a cap of 25, no fall does more
            // than 50; 100 sets no cap.
            FallDamageCap = Bind(SecCombat, "Fall damage cap", 100,
                "The most damage one fall can do to a player, after Fall damage multiplier, as a percent of the player's maximum health (0 to 100). 100 sets no limit and 0 takes fall damage away. This is a server setting.");
            // Bound with Bind like the server settings, though by its text each machine uses its
            // own value. It affects only entries that an update adds to cysara.cfg.
            NewSettingsStartOff = Bind(SecCombat, "Settings added by updates start off", false,
                "Server settings that an update adds to cysara.cfg are written at the game's own value, off, instead of their defaults, so an update switches nothing new on. Each machine uses its own value, not the server's.");
            InstantEnemyLoot = Bind(SecCombat, "Instant enemy loot", false,
                "Killed enemies drop their loot at once, without waiting for the body to fade. This is a server setting.");
            // Hold the key and right-click a bag item to wear its look; right-clicking a worn item
            // clears it.
            TransmogKey = Config.Bind(SecCombat, "Transmog key", KeyboardShortcut.Empty,
                "Hold this key and right-click an item in your bag to wear its look over that slot's gear, or right-click what you wear to clear it, when Transmog is on. Empty turns the key off.");
            AmmoSlot = Own(Config.Bind(SecCombat, "Ammo slot", false,
                "Adds an ammo slot to the equipment panel, for the arrows or bolts you shoot. Needs Equipment and quick slots and Equipment and quick slots allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            CreatureLootMultiplier = Bind(SecCombat, "Creature loot multiplier", 1f,
                "Multiplies what creatures drop when killed. 1 is the game's own. This is a server setting.");
        }

        /// <summary>
        /// Binds the Companions group under SecContent: limits, levels and gear, plus gatherer,
        /// builder, healer, guard and cook settings.
        /// </summary>
        private void BindSettingsCompanions()
        {
            // An int per player, default 1. Companion limit per kind, next, further caps each
            // role.
            CompanionLimit = Bind(SecContent, "Companions per player", 1,
                "How many companions each player may have at once. Needs Companions. This is a server setting.");
            // 0 means no per-kind limit. With 3 companions allowed and a per-kind limit of 1, a
            // player may keep three, each of a different role.
            CompanionLimitPerKind = Bind(SecContent, "Companion limit per kind", 0,
                "How many companions of one kind (role) each player may have at once. 0 sets no limit per kind. Needs Companions. This is a server setting.");
            DismissOneCompanion = Bind(SecContent, "Dismiss one companion", false,
                "Lets you dismiss one companion at a time, the nearest, instead of all together. Needs Companions. This is a server setting.");
            // Applied when a companion is hired, so one hired earlier keeps its health after a
            // change here.
            CompanionHealthMultiplier = Bind(SecContent, "Companion health multiplier", 1f,
                "Multiplies companions' health, as they are hired; ones hired before keep theirs. 1 is as made. Needs Companions. This is a server setting.");
            // An int level, where 1 is plain. Companion keep levels can override it with a level
            // kept for that kind.
            CompanionLevel = Bind(SecContent, "Companion level", 1,
                "The level a newly hired companion starts at. 1 is a plain companion with no stars. Not used when Companion keep levels brings back a level kept for that kind of companion. Needs Companions. This is a server setting.");
            // A comma list of item names. Empty leaves each kind its own gear.
            CompanionGear = Bind(SecContent, "Companion gear", "",
                "Items, by name apart by commas, every new companion is given. Empty gives each kind its own gear, or the gear of its level with Companion gear by level and Companion levels on. This is a server setting.");
            // At least 15 metres when set. 0 leaves companions behind unless Tames follow through
            // portals brings those within 15.
            CompanionRecallDistance = Bind(SecContent, "Companion recall distance", 0f,
                "Companions following you within this many metres, at least 15, come through a portal with you; their owner's Companion recall reach can bring this in, never below 15. 0 leaves them behind unless Tames follow through portals is on, which brings those within 15 metres. This is a server setting.");
            CompanionScaleToSkill = Bind(SecContent, "Scale companion to player skill", false,
                "With Companion bows follow skill on, a companion's bow and crossbow rolls follow its owner's skill instead of its own level. This is a server setting.");
            // This switch decides whether bow rolls scale at all. Scale companion to player skill,
            // just above, switches their basis from the companion's level to its owner's skill.
            CompanionBowsFollowSkill = Bind(SecContent, "Companion bows follow skill", false,
                "A companion's bow and crossbow hits are rolled from its level, as a player's are from skill, so they hit harder as it levels up (from its owner's skill when Companion levels is off or Scale companion to player skill is on). This is a server setting.");
            CompanionMinimumStrength = Bind(SecContent, "Companion minimum strength", 1f,
                "Meant to set the least strength companions fight with, as a share of their full strength, whatever their level; a companion's strength starts at full and only grows, and nothing reads this, so it has no effect. This is a server setting.");
            // 0 keeps the built-in 3 metres.
            GathererReach = Bind(SecContent, "Gatherer reach", 0f,
                "How far around itself, in metres, a gatherer companion picks up loose items after each swing at its work. 0 keeps the built-in 3 metres. This is a server setting.");
            // 0 falls back to Chest search range in the Chests group.
            GathererChestRange = Bind(SecContent, "Gatherer chest range", 0f,
                "How far from its home, in metres, a gatherer companion looks for a chest to carry what it gathered to. 0 uses Chest search range. This is a server setting.");
            GathererStacksOntoMatchingChests = Bind(SecContent, "Gatherer stacks onto matching chests", false,
                "Gatherer companions put what they gather into chests that already hold the same items. This is a server setting.");
            // Changes damage only, never health. 1 means as made, without a warrior's level bonus.
            GathererCombatStrength = Bind(SecContent, "Gatherer combat strength", 1f,
                "Multiplies the damage gatherer companions deal in a fight; their health is not changed. Their bow and crossbow hits are left as they are while Companion bows follow skill is on. 1 is as made, without a warrior's level bonus. This is a server setting.");
            // 0 keeps the built-in 20 metres.
            BuilderWorkRange = Bind(SecContent, "Builder work range", 0f,
                "How far, in metres, builder companions look for work: plans to build and fires and stations to fill around them, and pieces to repair around their home. 0 keeps the built-in 20 metres. This is a server setting.");
            HealerCompanion = Bind(SecContent, "Healer companion", false,
                "Lets players hire a healer companion, who heals the most hurt player or companion near it instead of fighting. Needs Companions. This is a server setting.");
            // Most healer numbers treat 0 as keep the built-in amount, range or wait. Healer heal
            // extra seconds is the exception: there, 0 gives no heal over time.
            HealerHealAmount = Bind(SecContent, "Healer heal amount", 0f,
                "How much health a healer companion gives with each heal. 0 keeps the built-in amount. This is a server setting.");
            HealerHealSeconds = Bind(SecContent, "Healer heal seconds", 0f,
                "How many seconds a healer companion waits between heals. 0 keeps the built-in wait. This is a server setting.");
            HealerHealRange = Bind(SecContent, "Healer heal range", 0f,
                "How far, in metres, a healer companion reaches to heal. 0 keeps the built-in range. This is a server setting.");
            HealerHealsToFull = Bind(SecContent, "Healer heals to full", false,
                "A healer companion keeps healing until its target is at full health. This is a server setting.");
            HealerHealExtraSeconds = Bind(SecContent, "Healer heal extra seconds", 0f,
                "How many seconds a heal over time from a healer companion lasts. 0 gives none. This is a server setting.");
            // Viking or Fuling; any other text, empty included, makes a Dvergr.
            CompanionBody = Bind(SecContent, "Companion body", "",
                "The body new companions are made with: Viking, Fuling, or anything else for a Dvergr. Needs Companions. This is a server setting.");
            CompanionCombatLog = Own(Config.Bind(SecContent, "Companion combat log", false,
                "Writes what companions do in a fight to the log: the ones this game runs, most often those near you, whoever they belong to. On a server that controls player options, the server's value is used while you are connected."), false);
            BuilderPlansEnabled = Bind(SecContent, "Builder plans enabled", false,
                "Lets you lay pieces down as plans with the plan mode key. A plan costs nothing to place; anyone, builder companions too, fills it in with the materials later. Needs Plan mode key set, as it is empty at first, or Radial menu page on for its button. This is a server setting.");
            GathererIgnoreList = Bind(SecContent, "Gatherer ignore list", "",
                "Items, by name apart by commas, that gatherer and gardener companions never pick up. This is a server setting.");
            // The 12 metre reach is fixed by the text.
            GathererLeavesAnimalFood = Bind(SecContent, "Gatherer leaves animal food alone", false,
                "Gatherer and gardener companions leave a dropped item alone when a tame animal within 12 metres eats that kind of item. This is a server setting.");
            CompanionsLeaveTrays = Bind(SecContent, "Companions leave serving trays alone", false,
                "Gatherer companions leave alone a feast set out on a serving tray. This is a server setting.");
            // Sparse talks every 5 minutes, Normal every 2.5 and Chatty every minute, so Chatty
            // talks five times as often as Sparse.
            CompanionTalk = Own(Config.Bind(SecContent, "Companion talk", "Normal",
                "How often companions talk when idle: Sparse (every 5 minutes), Normal (every 2.5 minutes) or Chatty (every minute). On a server that controls player options, the server's value is used while you are connected."), "Normal");
            BuildersLoadKilns = Bind(SecContent, "Builders load kilns", false,
                "Builder companions also carry wood from chests to kilns, and then leave a reserve of wood in the chests that they never take. This is a server setting.");
            GuardRadius = Bind(SecContent, "Guard radius", 0f,
                "How far, in metres, a guard companion watches around its post. 0 keeps the built-in radius. Needs Guard patrols, Companion jobs and Companions. This is a server setting.");
            GuardLeash = Bind(SecContent, "Guard leash", 0f,
                "How far, in metres, a guard companion chases a foe before going back to its post. 0 keeps the built-in leash. Needs Guard patrols, Companion jobs and Companions. This is a server setting.");
            // Range 5 to 50 around 20, shared by companions and by tames that eat from feeders.
            FeederRange = Range(SecContent, "Feeder range", 20f, 5f, 50f,
                "How far, in metres, companions, and tames that eat from feeders, go to eat from a feeder (5 to 50). This is a server setting.");
            // Table, Small table or Chest, written as text.
            FeederLook = Bind(SecContent, "Feeder look", "Table",
                "What the companion feeder looks like: Table, Small table or Chest. Needs Companions. This is a server setting.");
            CompanionUnstuck = Bind(SecContent, "Companion unstuck", false,
                "A companion that has not moved for a while on its way to a feeder or to gathering or building work round its home sidesteps to get free; one on a job from Companion jobs does not. Needs Companions. This is a server setting.");
            // A share from 0 to 1: 0.25 backs off below a quarter of health. The owner's own
            // Companion retreat at, when not 0, takes precedence.
            CompanionRetreatHealth = Bind(SecContent, "Companion retreat health", 0f,
                "The share of its health below which a companion backs off from a fight (0 to 1), used where its owner's Companion retreat at is 0. 0 never backs off unless the owner's is set. This is a server setting.");
            CompanionSmartFight = Bind(SecContent, "Companions fight smarter", false,
                "A companion with a loaded bow or other ranged weapon keeps it in hand when a foe comes too close to shoot, instead of switching to its fists, unless it carries another weapon it can use that close. This is a server setting.");
            CompanionFoodDurationMultiplier = Bind(SecContent, "Companion food duration multiplier", 1f,
                "Multiplies how long the food companions eat lasts. 1 is the game's own. This is a server setting.");
            CompanionLevelsEnabled = Bind(SecContent, "Companion levels", false,
                "Companions earn experience and level up as they fight and work, growing stronger with each level. Needs Companions. This is a server setting.");
            CompanionXpMultiplier = Bind(SecContent, "Companion XP multiplier", 1f,
                "Multiplies the experience companions earn. 1 is as made. Needs Companion levels. This is a server setting.");
            // An int from 1 to 30 by the text, with no range object; default 10.
            CompanionMaxLevel = Bind(SecContent, "Companion max level", 10,
                "The highest level companions can reach (1 to 30). Needs Companion levels. This is a server setting.");
            CompanionGearByLevel = Bind(SecContent, "Companion gear by level", false,
                "Companions with no gear given are handed better gear as they level up. Needs Companion levels. This is a server setting.");
            CompanionKeepLevels = Bind(SecContent, "Companion keep levels", false,
                "Your next companion of a kind starts at the best level and XP one of that kind reached, so a fall costs only Companion death XP loss. Needs Companion levels. This is a server setting.");
            CompanionKeepGear = Bind(SecContent, "Companion keep gear", false,
                "When a companion falls, the gear it carried and wore is kept for your next companion of the same kind. Needs Companions. This is a server setting.");
            CompanionNameFilter = Bind(SecContent, "Companion name filter", false,
                "Filters rude words out of the names players give their companions. This is a server setting.");
            // An int percent of the XP toward the next level. At 50, a record of level 5 with 400
            // of 800 XP drops to 200, and stays at level 5.
            CompanionDeathXpLoss = Bind(SecContent, "Companion death XP loss", 0,
                "The percent of the experience towards the next level that the best record kept for a companion's kind loses when a companion of that kind falls, when Companion keep levels is on (0 to 100); your next companion of that kind starts from that record. Needs Companion levels and Companions. This is a server setting.");
            // The default of 10 has a meaning of its own here. By the text, a cooking station uses
            // this target only in the Jobs in order way or once it is set away from 10. Changing
            // the default therefore also changes what untouched files do there.
            CookStockTarget = Bind(SecContent, "Cook stock target", 10,
                "How many of each meal or mead, counted in the chests nearby, cook companions keep stocked before they stop: always at a cauldron; at a cooking station only in the Jobs in order way of Cook orders or once set away from 10, and at a barrel only in that way. Where Station max production sets a count for cooking stations or barrels, that count is used there instead. Needs Companion jobs and Companions. This is a server setting.");
            CookOrders = Bind(SecContent, "Cook orders", false,
                "Binding a cook companion again at its kitchen switches how it works: the whole kitchen, only that station, or the kitchen's jobs in a set order. Needs Companion jobs and Companions. This is a server setting.");
            AlchemistJob = Bind(SecContent, "Alchemist job", false,
                "Adds the alchemist job, for companions who brew at the mead ketill and the herb table and fill and tap fermenters. Needs Companion jobs and Companions. This is a server setting.");
            GuardPatrols = Bind(SecContent, "Guard patrols", false,
                "Guard companions walk a patrol between the waypoints you set. Needs Companion jobs and Companions. This is a server setting.");
            // Int seconds, 5 to 300 by the text, default 20.
            GuardWatchSeconds = Bind(SecContent, "Guard watch seconds", 20,
                "How many seconds a guard stands watch at each waypoint of its patrol (5 to 300). Needs Guard patrols, Companion jobs and Companions. This is a server setting.");
            GathererCarts = Bind(SecContent, "Gatherer carts", false,
                "A gatherer companion given a cart hitches to it by day, and once the cart is full pulls it to a chest nearby and unloads it there. Needs Companion jobs and Companions. This is a server setting.");
            CompanionCrew = Bind(SecContent, "Companions crew ships", false,
                "Companions that follow you ride the ship you are on while it moves, under sail or oars, each on a free seat or a spot by the mast; they do not row or steer it. Needs Companions. This is a server setting.");
        }

        /// <summary>
        /// Binds the Chests group under SecChests: chest ranges and sizes, station chests, quick
        /// stack, sorting and their keys.
        /// </summary>
        private void BindSettingsContainers()
        {
            CraftFromNearbyChests = Bind(SecChests, "Craft from nearby chests", false,
                "Crafting, building, the forge and paid repairs also use materials from chests within Chest search range, not only from your bag. This is a server setting.");
            // The default of 20 metres is shared by crafting, building, repairs, the forge,
            // station filling and companions, so raising it widens all of them at once.
            ChestSearchRange = Bind(SecChests, "Chest search range", 20f,
                "How far, in metres, crafting, building, paid repairs, the forge, station filling and companions look for chests to take materials from or put things in. Crafting, building, repairs and the forge need Craft from nearby chests, station filling needs Stations use nearby chests, and companions' jobs need Companion jobs and Companions. This is a server setting.");
            StationsUseNearbyChests = Bind(SecChests, "Stations use nearby chests", false,
                "Using a smelter, kiln, fire or other station with none of its fuel or ore in your bag takes one from a chest within Chest search range, and Quick fill stations draws on those chests too. This is a server setting.");
            // The key is written StationChestTypes, without spaces, unlike its neighbours. A line
            // in the file must use that exact text. Empty or all means every station.
            StationChestTypes = Bind(SecChests, "StationChestTypes", "",
                "Which kinds of station take fuel and ore from nearby chests, apart by commas (smelter, kiln, fireplace, torch and so on), when Stations use nearby chests or Stations fuel themselves is on. Empty or all means every station. This is a server setting.");
            // Same columns x rows form as the ship holds: 6x4 asks for six columns and four rows.
            WoodChestSize = Bind(SecChests, "Wood chest size", "",
                "The wood chest's size, as columns x rows (for example 6x4): columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            PersonalChestSize = Bind(SecChests, "Personal chest size", "",
                "The personal chest's size, as columns x rows: columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            ReinforcedChestSize = Bind(SecChests, "Reinforced chest size", "",
                "The reinforced chest's size, as columns x rows: columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            BlackMetalChestSize = Bind(SecChests, "Black metal chest size", "",
                "The black metal chest's size, as columns x rows: columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            BarrelSize = Bind(SecChests, "Barrel size", "",
                "The size of barrels and CysaRa's food, seed, meat and mead barrels, as columns x rows: columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            CartSize = Bind(SecChests, "Cart size", "",
                "The cart's cargo space, as columns x rows: columns only ever widen it, up to 8, and rows go from 1 to 20. Empty is the game's own. This is a server setting.");
            // Default 0, so quick stack, restock and tidy reach only the chest you have open until
            // this is raised. Chests pass to neighbours also needs it above 0.
            QuickStackRange = Bind(SecChests, "Quick stack range", 0f,
                "How far, in metres, quick stack, restock and tidy look for chests around you, and, with Chests pass to neighbours on, how far a chest passes items on to its neighbours. At 0, as it starts, they reach no chest around you. This is a server setting.");
            SmeltersFillChests = Bind(SecChests, "Smelters fill chests", false,
                "What smelters, kilns and other stations make goes into a chest nearby instead of dropping on the ground. This is a server setting.");
            // Range 5 to 50 around 10. It is shared by putting output into chests and by Stations
            // fuel themselves.
            SmelterChestRange = Range(SecChests, "Smelter chest range", 10f, 5f, 50f,
                "How far, in metres, a station looks for a chest to put what it makes into, when Smelters fill chests is on, and for the chests it takes fuel and work from and fills, when Stations fuel themselves is on (5 to 50). This is a server setting.");
            SharedChestsEnabled = Bind(SecChests, "Shared chests enabled", false,
                "Lets players reach into a chest another player is using to take and put things, as far as the chest's ward allows; carts, ships and graves are left out, and so are the world's loot chests while Loot chests per player is on. This is a server setting.");
            ChestSnapPointsEnabled = Bind(SecChests, "Chest snap points", false,
                "Gives the game's chests a snap point at each corner, so one chest sits square on top of another. This is a server setting.");
            QuickStackKey = Config.Bind(SecChests, "Quick stack key", KeyboardShortcut.Empty,
                "The key that puts the stacks in your bag into the chest you have open and chests within Quick stack range that already hold the same items. Empty turns the key off.");
            SortKey = Config.Bind(SecChests, "Sort key", KeyboardShortcut.Empty,
                "The key that sorts your bag, or the open chest. Empty turns the key off.");
            FavouriteItems = Bind(SecChests, "Favourite items", false,
                "Lets players star items in their own bag with Favourite item key. Starred items have a gold frame, stay behind when stacking into a chest and are never trashed. Needs Favourite item key set, as it is empty at first. This is a server setting.");
            FavouriteItemKey = Config.Bind(SecChests, "Favourite item key", KeyboardShortcut.Empty,
                "Hold this key and click an item in your bag to star or unstar it, when Favourite items is on. Empty turns the key off.");
            // Needs two presses, so one stray press destroys nothing.
            TrashItemKey = Config.Bind(SecChests, "Trash item key", KeyboardShortcut.Empty,
                "The key that, pressed twice, destroys the item under the mouse in your open bag, when Trash items is on. Empty turns the key off.");
            RecycleItemKey = Config.Bind(SecChests, "Recycle item key", KeyboardShortcut.Empty,
                "The key that breaks the item under the mouse in your open bag back down into materials, when Recycling is on. Empty turns the key off.");
            StoreAllKey = Config.Bind(SecChests, "Store all key", KeyboardShortcut.Empty,
                "The key that empties your bag into the open chest, passing items on to a chest nearby that suits them better when Chests pass to neighbours is on; what the bag keeps stays. Empty turns the key off.");
            // Only ammo, food and mead are topped up. How far each is filled is set by the Restock
            // settings in the Crafting and inventory group.
            RestockKey = Config.Bind(SecChests, "Restock key", KeyboardShortcut.Empty,
                "The key that tops up the ammo, food and mead stacks your bag already holds from the chest you have open and chests within Quick stack range; other items are not restocked. Empty turns the key off.");
            HouseChests = Bind(SecChests, "House chests", false,
                "Chests marked by a sign or name with the kind of things they hold (ore, food, wood and so on) are where quick stack and tidy send those things, and store all too while Chests pass to neighbours is on. Needs Quick stack range above 0 for any chest but the one you have open. This is a server setting.");
            TidyHouseKey = Config.Bind(SecChests, "Tidy house key", KeyboardShortcut.Empty,
                "The key that takes stray items out of nearby marked chests and puts them in the chests whose sign or name says they belong there, or else in one that already holds them. Needs House chests or Label station, and Quick stack range above 0, as it is 0 at first. Empty turns the key off.");
            // Needs Quick stack range above 0. At the default 0, a chest has no neighbours to pass
            // items to.
            ChestsPassToNeighbours = Bind(SecChests, "Chests pass to neighbours", false,
                "A chest that is full, or that another chest within Quick stack range suits better, passes items on to that chest when you store or quick stack. Needs Quick stack range above 0. This is a server setting.");
            // The range, only-held and delay settings for ground collection are in the Building
            // group.
            GroundCollectEnabled = Bind(SecChests, "Chests collect items on the ground", false,
                "Chests pick up items lying on the ground near them. This is a server setting.");
        }

        /// <summary>
        /// The section name is written out three times here instead of coming from a constant. A
        /// difference in any copy, even one space, would put that entry in a section of its own.
        /// Compared as text, 10 - Sailing sorts before 9 - Crafting and inventory, since 1 comes
        /// before 9.
        /// </summary>
        private void BindSettingsSailing()
        {
            // The personal half of the serpent alert. The server's Sea serpent alert allowed and
            // Sea serpent alert range are in the World group.
            SeaSerpentAlert = Own(Config.Bind("10 - Sailing", "Sea serpent alert", false,
                "Warns you when a sea serpent comes within Sea serpent alert range while you are on a ship. Needs Sea serpent alert allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            // 0 is the game's solid sails, and 0.9 is the most the text allows. No range object
            // clamps a higher value.
            SeeThroughSails = Own(Config.Bind("10 - Sailing", "See through sails", 0f,
                "How much of the view a ship's sails let through, from 0, the game's own solid sails, to 0.9, so the sea ahead shows past them. On a server that controls player options, the server's value is used while you are connected."), 0f);
            // 0 and 1 both mean the game's own zoom, and 0 lies below the text's 1 to 3, so no
            // range object is attached. A value of 2 lets the camera pull back twice as far.
            SailingZoomOut = Own(Config.Bind("10 - Sailing", "Sailing zoom out", 0f,
                "How much further the camera may zoom out while you steer a ship or sit on one (1 to 3 times). 0 or 1 is the game's own. On a server that controls player options, the server's value is used while you are connected."), 0f);
        }

        /// <summary>
        /// Uses the literal section name 9 - Crafting and inventory for every entry, so each copy
        /// must match exactly.
        /// </summary>
        private void BindSettingsCraftingAndInventory()
        {
            // Applies to armour on top of Item durability loss multiplier, bound near the end of
            // this method.
            ArmourDurabilityLossMultiplier = Bind("9 - Crafting and inventory", "Armour durability loss multiplier", 1f,
                "Multiplies how fast armour loses durability, on top of Item durability loss multiplier: 0.5 is half as fast, 0 never. Armour named in Items left out of durability changes keeps the world's own rate. 1 is the game's own. This is a server setting.");
            // Int rows, at most 4, or up to 3 more with Bag rows past 9. Four extra rows on the
            // game's four make eight.
            ExtraInventoryRows = Bind("9 - Crafting and inventory", "Extra inventory rows", 0,
                "Adds this many rows to every player's bag, at most 4, or up to 3 more with Bag rows past 9. 0 keeps the game's four rows. This is a server setting.");
            Transmog = Bind("9 - Crafting and inventory", "Transmog", false,
                "Lets you make your gear look like another piece with the transmog key, keeping its stats. Needs Transmog key set, as it is empty at first, or Transmog wardrobe on. This is a server setting.");
            TransmogOnlyForAllies = Bind("9 - Crafting and inventory", "Transmog only for allies", false,
                "Only players in your party or guild, with Parties or Guilds on, see your transmogged look; everyone else sees the gear you really wear. Needs Transmog. This is a server setting.");
            WeaponTransmog = Bind("9 - Crafting and inventory", "Weapon transmog", false,
                "Transmog also works on weapons, bows, shields and torches held in hand. Needs Transmog. This is a server setting.");
            EquipmentAndQuickSlotsAllowed = Bind("9 - Crafting and inventory", "Equipment and quick slots allowed", false,
                "Lets players show an equipment and quick slots panel at the bottom of the bag, with slots for their armour, trinkets, food, ammo and quick items. This is a server setting.");
            // The personal switch behind the server's Equipment and quick slots allowed, just
            // above; both must be on.
            EquipmentAndQuickSlots = Own(Config.Bind("9 - Crafting and inventory", "Equipment and quick slots", false,
                "Shows the equipment and quick slots panel in rows of its own at the bottom of your bag. Needs Equipment and quick slots allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            // Clamped to 0 to 3 by its range object, so a file value of 5 loads as 3. Own gets 3
            // again as its default.
            FoodSlots = Own(Config.Bind("9 - Crafting and inventory", "Food slots", 3, new ConfigDescription(
                "How many food slots the equipment panel has (0 to 3). Needs Equipment and quick slots allowed and Equipment and quick slots. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 3))), 3);
            TrashItems = Bind("9 - Crafting and inventory", "Trash items", false,
                "Lets players destroy the item under the mouse in their open bag by pressing Trash item key twice; worn and favourite items and legendaries are refused. Needs Trash item key set, as it is empty at first. This is a server setting.");
            // A share from 0 to 1 that starts at 0, so recycling and Trash recycles give nothing
            // back until it is raised.
            RecycleReturn = Bind("9 - Crafting and inventory", "Recycle return", 0f,
                "The share of an item's materials recycling gives back (0 to 1): 0.5 is half, and 0, as it starts, gives nothing back. Needs Recycling. This is a server setting.");
            // Bound with Config.Bind and an int default, so BepInEx reads a whole number. A file
            // value of 2.5 fails to parse: a warning is logged and the entry keeps its value, 0 on
            // a fresh start.
            RestockAmmoTo = Own(Config.Bind("9 - Crafting and inventory", "Restock ammo to", 0,
                "How many arrows or bolts restock fills each ammo stack to. 0 fills it to a full stack. Needs Restock key or Storage buttons. On a server that controls player options, the server's value is used while you are connected."), 0);
            RestockOnlyFavourites = Own(Config.Bind("9 - Crafting and inventory", "Restock only favourites", false,
                "Restock only tops up stacks you have starred as favourites. Needs Restock key or Storage buttons, and Favourite items. On a server that controls player options, the server's value is used while you are connected."), false);
            // Type by default. The other orders, Weight, Rarity, Name, Value and the three food
            // ones, are free text, so a misspelt value is stored as written.
            SortBy = Own(Config.Bind("9 - Crafting and inventory", "Sort by", "Type",
                "How the sort key orders items: Type, Weight, Rarity, Name, Value, Food health, Food stamina, or Food duration. On a server that controls player options, the server's value is used while you are connected."), "Type");
            StorageButtons = Own(Config.Bind("9 - Crafting and inventory", "Storage buttons", false,
                "Shows store all, restock, tidy and trash as a row of buttons above your bag in the inventory, for clicking instead of keys. On a server that controls player options, the server's value is used while you are connected."), false);
            // Needs Recycling and Recycle return above 0, and that return starts at 0, so by
            // default trashing still destroys.
            TrashRecycles = Bind("9 - Crafting and inventory", "Trash recycles", false,
                "Throwing an item away with the trash button of Storage buttons gives back its materials, as recycling does, instead of destroying it, where it can be recycled. Needs Recycling, and Recycle return above 0, as it is 0 at first. This is a server setting.");
            // Int rows, at most 3 past the game's limit of 9, so the bag can reach 12 rows.
            BagRowsBeyondNine = Bind("9 - Crafting and inventory", "Bag rows past 9", 0,
                "How many more rows, at most 3, pockets, backpacks and Extra inventory rows may give the bag past the game's limit of 9. Rows that still hold items are kept until emptied. This is a server setting.");
            // 0 stops wear on everything but the listed exceptions. By default, torches burn out
            // at the world's own rate.
            ItemDurabilityLossMultiplier = Bind("9 - Crafting and inventory", "Item durability loss multiplier", 1f,
                "Multiplies how fast weapons, tools and armour lose durability: 0.5 is half as fast, 0 never. Items left out of durability changes and Items that burn out, torches by default, keep the world's own rate. 1 is the game's own. This is a server setting.");
            QuickSlotsAnyItem = Own(Config.Bind("9 - Crafting and inventory", "Quick slots take any item", false,
                "The food slots of the equipment panel take any item, not only food; the quick slots take any item either way. Needs Equipment and quick slots and Equipment and quick slots allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickStackOnlyWhenOpen = Own(Config.Bind("9 - Crafting and inventory", "Quick-stack only with a bag or chest open", false,
                "The quick stack key only works while your bag or a chest is open, so it does nothing by mistake in play; Quick-stack at home still runs with the bag shut. On a server that controls player options, the server's value is used while you are connected."), false);
            QuickStackHotbar = Own(Config.Bind("9 - Crafting and inventory", "Quick-stack takes the hotbar", false,
                "Quick stack also puts away matching items from your hotbar, the top row of your bag. Needs Quick stack key set, or Quick-stack at home. On a server that controls player options, the server's value is used while you are connected."), false);
            RecyclingEnabled = Bind("9 - Crafting and inventory", "Recycling", false,
                "Lets you break crafted items back down into part of their materials, with the Recycle item key, the Recycle chest key or, with Recycle tab on, the Recycle tab at a crafting station. Needs one of those keys set, as they are empty at first, or Recycle tab on, and Recycle return above 0, as it is 0 at first. This is a server setting.");
            // Same int form as Restock ammo to; 0 fills to a full stack.
            RestockFoodTo = Own(Config.Bind("9 - Crafting and inventory", "Restock food and meads to", 0,
                "How many of each food and mead restock fills a stack to. 0 fills it to a full stack. Needs Restock key or Storage buttons. On a server that controls player options, the server's value is used while you are connected."), 0);
        }

        /// <summary>
        /// Binds the Features group under the literal section 0 - Features. It holds the main
        /// switches that other groups' settings need, such as Companions, Carried maps, Mounts,
        /// Dual wielding and Excavation.
        /// </summary>
        private void BindSettingsFeatures()
        {
            LootChestsPerPlayer = Bind("0 - Features", "Loot chests per player", false,
                "Every player finds their own loot in the world's chests: a chest one player empties is still full for the next. This is a server setting.");
            StepAsideForOtherMods = Own(Config.Bind("0 - Features", "Step aside for other mods", false,
                "When another loaded mod does the same job as a CysaRa feature, CysaRa switches its own off and leaves the job to that mod. On a server that controls player options, the server's value is used while you are connected."), false);
            // A comma list of rule ids. A job listed here stays with CysaRa even with Step aside
            // for other mods on.
            NeverStepAsideFor = Own(Config.Bind("0 - Features", "Never step aside for", "",
                "Jobs, by rule id apart by commas, that CysaRa keeps doing itself even when another mod does them too. On a server that controls player options, the server's value is used while you are connected."), "");
            // Cook and gardener come with this switch. Alchemist, guard and carter each also need
            // their own switch in the Companions group.
            CompanionJobs = Bind("0 - Features", "Companion jobs", false,
                "Lets companions be given a job at a station of your base: cook or gardener, and alchemist, guard or carter when Alchemist job, Guard patrols or Gatherer carts is on. Needs Companions on. This is a server setting.");
            CarriedMaps = Bind("0 - Features", "Carried maps", false,
                "Adds a map made from leather scraps at a cartography table, drawn there with what you have explored and redrawn there later, that you carry and read in your hands. This is a server setting.");
            // By the text, turning this off stops new hires and horns, but companions already
            // called stay and keep working, so it does not clear a world of them.
            CompanionsEnabled = Bind("0 - Features", "Companions", false,
                "Lets players hire companions who follow them, fight, gather and build, called by sounding a horn made at a workbench. Off: the horns cannot be made or sounded and every feature that needs Companions stops, but companions already called stay and go on following, fighting and working. This is a server setting.");
            DualWieldEnabled = Bind("0 - Features", "Dual wielding", false,
                "Lets players take a second one-handed weapon in the off hand, by holding Off hand key as they equip it, and fight with both. Needs Off hand key set, as it is empty at first. This is a server setting.");
            ExcavationEnabled = Bind("0 - Features", "Excavation", false,
                "Lets players reshape the ground with a pickaxe in hand, using the excavation key: dig a pit, trench or room, or raise a mound, ramp or stairs. Needs Excavation key set, as it is empty at first, or Radial menu page on for its button. This is a server setting.");
            FlashbangsEnabled = Bind("0 - Features", "Flashbangs", false,
                "Adds flashbangs, thrown bombs whose burst blinds the players near it that nothing shields from it, those looking at it most, and, for the seconds Flashbang daze sets, dazes the untamed creatures near it, bosses only with Flashbang daze bosses on. Off takes their recipes away. This is a server setting.");
            GlassAndRoundPiecesEnabled = Bind("0 - Features", "Glass and round pieces", false,
                "Meant to add glass and round building pieces to the hammer; only its guide card and the admin panel's list read it and nothing adds those pieces, so it has no effect. This is a server setting.");
            DvergrAndMarblePiecesEnabled = Bind("0 - Features", "Dvergr and marble pieces", false,
                "Adds Dvergr and marble building pieces to the hammer. This is a server setting.");
            HideOwnMapMarker = Bind("0 - Features", "Hide your marker on carried maps", false,
                "Your own marker is hidden on carried maps and on the big map read at a table, so a map shows the land, not where you stand. Needs Carried maps or Map only at cartography tables, except in a world set to have no map, where it works alone. This is a server setting.");
            MountsEnabled = Bind("0 - Features", "Mounts", false,
                "Lets players saddle tame creatures and ride them, and whistle for their mount with the mount whistle key, which needs Mount whistle key set, as it is empty at first. This is a server setting.");
            ReinforcedChestEnabled = Bind("0 - Features", "Reinforced chest", false,
                "Adds the reinforced chest, a bigger chest made with iron. This is a server setting.");
            // Only the first rope tier comes with this switch; the other tiers need Taming rope
            // tiers.
            TamingRopesEnabled = Bind("0 - Features", "Taming ropes", false,
                "Adds the first taming rope, used on a wild creature within 6 metres to calm it for a while and take off part of its taming time; the other tiers need Taming rope tiers. This is a server setting.");
        }

        /// <summary>
        /// Binds the Discord group under SecDiscord. Every entry is bound directly with
        /// Config.Bind, none through Bind or Own.
        /// </summary>
        private void BindSettingsDiscord()
        {
            // Empty posts nothing, so the other Discord switches have no effect until an address
            // is written.
            DiscordWebhookUrl = Config.Bind(SecDiscord, "Discord webhook URL", "",
                "The address of the Discord webhook that this server posts to: its list of players online every Discord online minutes, and joins and leaves, bosses beaten and deaths while Discord joins, Discord bosses and Discord deaths are on. Empty posts nothing.");
            DiscordJoins = Config.Bind(SecDiscord, "Discord joins", false,
                "Posts to Discord when a player joins or leaves. Needs Discord webhook URL.");
            DiscordBosses = Config.Bind(SecDiscord, "Discord bosses", false,
                "Posts to Discord when a boss is beaten. Needs Discord webhook URL.");
            DiscordDeaths = Config.Bind(SecDiscord, "Discord deaths", false,
                "Posts to Discord when a player dies. Needs Discord webhook URL.");
            DiscordMilestones = Config.Bind(SecDiscord, "Discord milestones", false,
                "Meant to post to Discord when a player reaches a milestone, such as a skill level or a new biome; nothing writes those posts, so it has no effect.");
            // Clamped to 0 to 1440 by its range object. 1440 is 24 times 60, so the slowest
            // setting posts once a day, and a file value of 2000 loads as 1440.
            DiscordOnlineMinutes = Config.Bind(SecDiscord, "Discord online minutes", 0, new ConfigDescription(
                "How often, in minutes, the list of players online is posted to Discord (at most 1440). 0 posts no list. Needs Discord webhook URL.",
                new AcceptableValueRange<int>(0, 1440)));
            // Only matters with Discord online minutes above 0. When empty, the server's own name
            // is used, or else the world's.
            DiscordServerName = Config.Bind(SecDiscord, "Discord server name", "",
                "The server name used in the list of players online posted to Discord. Empty uses the server's own name, or else the world's. Needs Discord webhook URL and Discord online minutes above 0.");
        }
    }
}
