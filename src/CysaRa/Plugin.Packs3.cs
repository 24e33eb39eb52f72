// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 3).
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks3()
        {
            // Runs this part's binders in alphabetical order of the class each one feeds. Each
            // call only binds entries and stores them in static fields of its own class. None of
            // them reads a field that another call stores, so the order changes no value. A new
            // binder still has to be called from here, or the fields it would set keep their
            // default.
            BindPackAchievementGoals();
            BindPackAdminBuildZones();
            BindPackAdminRegalia();
            BindPackAffixes();
            BindPackArmourPaint();
            BindPackArrowFlight();
            BindPackArrowRetrieval();
            BindPackAttackWalls();
            BindPackAutoEat();
            BindPackAutoPinToggle();
            BindPackBackpack();
            BindPackBagFill();
            BindPackBeehiveSpace();
            BindPackBlacksmithing();
            BindPackBlueprints();
            BindPackBoatFirstPerson();
            BindPackBodySkills();
            // Bokr's base entries are bound just before his stages and powers. Nothing in either
            // method reads the other's fields, so swapping the two calls would change no value.
            BindPackBokr();
            BindPackBokrPowers();
            BindPackBoneMeal();
            BindPackBossChest();
            // BossDirector binds Boss arena size. Boss domains, bound by the next call, also leans
            // on it in its text, but neither call reads the other's fields.
            BindPackBossDirector();
            BindPackBossDomains();
            BindPackBossOfferings();
            BindPackBossProgress();
            BindPackBossRewards();
            BindPackBossScaling();
            BindPackBowCraft();
            BindPackBowStrength();
            BindPackBuildCamera();
            BindPackBuildModCompat();
            BindPackBuildNearPlaces();
            BindPackBuildPaint();
            BindPackBuildPanel();
            BindPackBuildSites();
            BindPackBuildSupportReadout();
            BindPackBuildUndo();
            BindPackBuildingSkill();
            BindPackCarriedOnBody();
            BindPackCartoTravel();
            BindPackCaveDust();
            BindPackChairGuard();
            BindPackCharacterImport();
            BindPackChatWindow();
            BindPackChestNames();
            BindPackChestSnapPoints();
            BindPackChestTrails();
            BindPackCoinWallet();
            BindPackCollateral();
            BindPackCombatSkills();
            BindPackCombatTweaks();
            BindPackCompanionArmour();
            BindPackCompanionBarracks();
            BindPackCompanionBedRest();
            BindPackCompanionBodySwap();
            BindPackCompanionOptions();
            BindPackCompanionPrefs();
            BindPackCompanionSmoke();
            BindPackCompanionSteward();
            BindPackCompanionUnarm();
            BindPackCookingSkill();
        }

        /// <summary>Binds the achievement goals board; the key is the one PersonalChoice names.</summary>
        private void BindPackAchievementGoals()
        {
            // Config.Bind is BepInEx's own. The section and key together name the entry, so a
            // value already saved under that pair is loaded in place of the default false. The
            // entry then goes through Own with false again as its second argument, the pattern
            // every player option in this file follows. Renaming the key string starts a fresh
            // entry and leaves what players had saved under the old name unread.
            CysaRa.Content.AchievementGoals.Enabled = Own(Config.Bind(SecQoL, "Achievement goals", false,
                "Pin up to three of the game's achievements and a board at the right of the screen keeps score of them for this character. Needs Achievement goals key set, as it is empty at first. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bound with Config.Bind alone, not through Own or Bind, so it stays a choice of the
            // local machine. It starts as KeyboardShortcut.Empty. The switch above tells the
            // player to set this key, since the list of achievements to pin is opened only through
            // it.
            CysaRa.Content.AchievementGoals.Key = Config.Bind(SecQoL, "Achievement goals key", KeyboardShortcut.Empty,
                "Opens and closes the list of achievements to pin. Needs Achievement goals. Empty turns the key off.");
        }

        /// <summary>
        /// Binds the admin build zones; the switch is the key HookGate names. Readers hold the
        /// radius to 5 to 100 metres and take 30 when unbound.
        /// </summary>
        private void BindPackAdminBuildZones()
        {
            // Uses the plug-in's Bind helper rather than Config.Bind. In this file every entry
            // bound through Bind, Range or Choice carries the server-setting note in its text.
            // Entries left as bare Config.Bind, such as keys, carry no such note.
            CysaRa.Content.AdminBuildZones.Enabled = Bind(SecBuild, "Only admins build near spawn and boss altars", false,
                "Only admins can build or remove pieces near the spawn stone and the boss altars; others are told why. Off lets everyone build there, as in the game. This is a server setting.");
            // Range takes the default, the least and the most, in that order. The float literals
            // pick its float form: 30 metres by default, allowed from 5 to 100. The radius has
            // meaning only while the switch above is on.
            CysaRa.Content.AdminBuildZones.Radius = Range(SecBuild, "Admin only build radius", 30f, 5f, 100f,
                "How far, in metres, around the spawn stone and each boss altar only admins may build. Needs Only admins build near spawn and boss altars. This is a server setting.");
        }

        /// <summary>Binds the keys of the admin regalia's powers, in the order of its powers.</summary>
        private void BindPackAdminRegalia()
        {
            // The nine regalia keys share SecWorld and all start as KeyboardShortcut.Empty, so no
            // power answers a key until the player sets one. Each is a separate Config.Bind with
            // no Own wrapper, so every key stays a local choice of the player.
            CysaRa.Content.AdminRegalia.FlyKey = Config.Bind(SecWorld, "Admin regalia fly key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to start or stop flying. Empty turns the key off.");
            CysaRa.Content.AdminRegalia.BlinkKey = Config.Bind(SecWorld, "Admin regalia blink key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to blink to where you aim. Empty turns the key off.");
            // Heal, mend and clear reach past the wearer to players, pieces or creatures nearby.
            // Only their texts say how far, and no entry bound here sets that reach.
            CysaRa.Content.AdminRegalia.HealKey = Config.Bind(SecWorld, "Admin regalia heal key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to heal yourself and the players near you fully. Empty turns the key off.");
            CysaRa.Content.AdminRegalia.MendKey = Config.Bind(SecWorld, "Admin regalia mend key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to repair the built pieces near you and your worn down gear. Empty turns the key off.");
            CysaRa.Content.AdminRegalia.SmiteKey = Config.Bind(SecWorld, "Admin regalia smite key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to smite the creature you aim at. Empty turns the key off.");
            CysaRa.Content.AdminRegalia.FreezeKey = Config.Bind(SecWorld, "Admin regalia freeze key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to freeze the creature you aim at, or let it go. Empty turns the key off.");
            CysaRa.Content.AdminRegalia.GhostKey = Config.Bind(SecWorld, "Admin regalia ghost key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to turn ghost mode on or off. Empty turns the key off.");
            // The only regalia key whose text gives it two uses: a tap picks a player and a hold
            // summons them. A press alone does not tell the two apart.
            CysaRa.Content.AdminRegalia.SummonKey = Config.Bind(SecWorld, "Admin regalia summon key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, tap it to pick another player and hold it to summon them to you. Empty turns the key off.");
            // The 40 metre reach and the sparing of bosses and tames are stated only in this
            // description. No entry bound here sets them, so the text has to follow any change
            // made where the power is carried out.
            CysaRa.Content.AdminRegalia.ClearKey = Config.Bind(SecWorld, "Admin regalia clear key", KeyboardShortcut.Empty,
                "While you wear the admin regalia's crown as an admin, press it to kill the hostile creatures within 40 metres, sparing bosses and tames. Empty turns the key off.");
        }

        /// <summary>
        /// Binds the creature traits. The keys are the ones the trait pilots name ("0 - Features/
        /// Creature traits" and "4 - Combat/Creature trait chance", ...). Readers hold the chance
        /// to 0 to 100, the strength to 0 or more and the four weights to 0 to 100, full when
        /// unbound.
        /// </summary>
        private void BindPackAffixes()
        {
            // This switch sits under the literal section "0 - Features", while the rest of the
            // class binds under SecCombat. BepInEx names an entry by section and key together, so
            // moving it to another section would start it afresh at false and leave the saved
            // value unread.
            CysaRa.Content.Affixes.Enabled = Bind("0 - Features", "Creature traits", false,
                "Creatures can be born with a trait, such as Shielded, Enraged, Reflective or Hardy, that makes them harder to fight. Off: no traits, as in the game. Needs Creature trait chance above 0, or Traits follow stars for creatures with stars; a creature a bounty calls up gets one even so. This is a server setting.");
            // The int literals bind an int range of 0 to 100 with default 0. At that default, by
            // its text, a creature gets a trait only through Traits follow stars (10 a star) or a
            // bounty. So turning on Creature traits alone gives plain, starless creatures none.
            CysaRa.Content.Affixes.Chance = Range(SecCombat, "Creature trait chance", 0, 0, 100,
                "The chance in a hundred that a creature is born with a trait. 0 gives none unless Traits follow stars adds its 10 a star; a creature a bounty calls up with Bounties on always gets one. Needs Creature traits. This is a server setting.");
            // Float range 0 to 5, default 1. Its text names the traits whose effects this
            // multiplier leaves as they are, and a floor and ceiling of 5 and 60 for the death
            // cloud's poison. Those limits live only in the description, not in this range.
            CysaRa.Content.Affixes.Strength = Range(SecCombat, "Creature trait strength", 1f, 0f, 5f,
                "How strong creature traits are, as a multiplier on what they add to health, damage, speed, healing and the like: 1 is as made, 0 takes that away. Frostbound's chill and the helpers, copies and blinks of Summoner, Splitting, Mirrored and Blinking stay as they are, and Plaguebearer's death cloud still poisons for at least 5, never more than 60. Needs Creature traits. This is a server setting.");
            // Going by its text, one trait gives half again, and each further trait adds a quarter
            // more. That is 1.5 times the drops for one trait, 1.75 for two and 2 for three.
            CysaRa.Content.Affixes.BetterLoot = Bind(SecCombat, "Creature traits pay better", false,
                "A creature with traits drops more: half again for one trait and a quarter more for each further one, and with Boss affixes on a boss's affixes add to its drops. Needs Creature traits. This is a server setting.");
            // The four weights are drawn against one another, so by this wording only their ratios
            // count. With Shielded at 100 and the other three at 50, Shielded comes up 100 times
            // in 250, or two draws in five. All four share the int range 0 to 100 with default
            // 100.
            CysaRa.Content.Affixes.ShieldedWeight = Range(SecCombat, "Shielded trait weight", 100, 0, 100,
                "How often Shielded is drawn against the other traits, from 0, never, to 100, full weight. Needs Creature traits. This is a server setting.");
            CysaRa.Content.Affixes.EnragedWeight = Range(SecCombat, "Enraged trait weight", 100, 0, 100,
                "How often Enraged is drawn against the other traits, from 0, never, to 100, full weight. Needs Creature traits. This is a server setting.");
            CysaRa.Content.Affixes.ReflectiveWeight = Range(SecCombat, "Reflective trait weight", 100, 0, 100,
                "How often Reflective is drawn against the other traits, from 0, never, to 100, full weight. Needs Creature traits. This is a server setting.");
            CysaRa.Content.Affixes.HardyWeight = Range(SecCombat, "Hardy trait weight", 100, 0, 100,
                "How often Hardy is drawn against the other traits, from 0, never, to 100, full weight. Needs Creature traits. This is a server setting.");
        }

        /// <summary>
        /// Binds armour painting; the switch is the key HookGate names. The paint key is shared
        /// with building painting.
        /// </summary>
        private void BindPackArmourPaint()
        {
            // The armour switch is a server setting bound through Bind. The cost and key below
            // only matter while it, or Building painting, is on.
            CysaRa.Content.ArmourPaint.Enabled = Bind(SecCombat, "Armour painting", false,
                "Helmets, chest and leg pieces, capes and shields in your bag can be painted at an armour paint table with a main colour, an accent and a pattern that every player sees while they are worn. Off: armour keeps its own colours, as in the game. This is a server setting.");
            // Choice takes the default and then the list of allowed names; the default, Free, is
            // the first of the six. This one cost also prices each coat laid with Building
            // painting, whose binder binds no cost of its own.
            CysaRa.Content.ArmourPaint.Cost = Choice(SecCombat, "Armour painting cost", "Free",
                new[] { "Free", "Raspberries", "Blueberries", "Resin", "Coal", "Guck" },
                "What one coat of paint costs, on a piece of armour or shield at the armour paint table and on each built piece painted with Building painting: nothing, or one of the item named. This is a server setting.");
            // The key string is plain "Paint key", with no armour in it. This matches the Building
            // painting text, which tells players to set Paint key; renaming it would leave that
            // text pointing at a setting that no longer exists. It is bare Config.Bind, so each
            // player picks their own key.
            CysaRa.Content.ArmourPaint.Key = Config.Bind(SecCombat, "Paint key", KeyboardShortcut.Empty,
                "Hold it while you open the build menu on a built piece to paint the piece instead, when Building painting is on. Empty turns the key off.");
        }

        /// <summary>
        /// Binds the arrow flight settings; readers take 1 for the numbers and off for the
        /// crosshair when unbound. The recovery chance is the key Step aside names, held to 0 to
        /// 100 by its reader.
        /// </summary>
        private void BindPackArrowFlight()
        {
            // The switch and all four numbers below are server settings. Each number is a
            // multiplier where 1 leaves the game's own behaviour.
            CysaRa.Content.ArrowFlight.FollowCrosshair = Bind(SecCombat, "Arrows follow the crosshair", false,
                "Your arrows fly to the point under the crosshair instead of along the way you face. This is a server setting.");
            // Speed's floor is 0.1 rather than 0, so arrows can be slowed to a tenth but never
            // held still. Drop and spread below allow 0; by their texts that gives a flight with
            // no fall and a shot with no stray.
            CysaRa.Content.ArrowFlight.ArrowSpeed = Range(SecCombat, "Arrow speed multiplier", 1f, 0.1f, 5f,
                "Multiplies how fast the arrows you shoot fly. 1 is the game's own. This is a server setting.");
            CysaRa.Content.ArrowFlight.ArrowDrop = Range(SecCombat, "Arrow drop multiplier", 1f, 0f, 5f,
                "Multiplies how fast the arrows you shoot fall: below 1 they fly flatter. 1 is the game's own. This is a server setting.");
            // Worked by its text: at 0.5 a bow whose shots would stray by some angle stray by half
            // that angle. At 0 they follow the aim exactly.
            CysaRa.Content.ArrowFlight.ArrowSpread = Range(SecCombat, "Arrow spread multiplier", 1f, 0f, 5f,
                "Multiplies how far your bow shots stray from where you aim: 0.5 halves it. 1 is the game's own. This is a server setting.");
            // The recovery chance is bound with ArrowFlight, though the two switches in
            // ArrowRetrieval build on it. Both of those say they need it above 0, so at its
            // default of 0 they have nothing to act on. It is an int range from 0 to 100.
            CysaRa.Content.ArrowFlight.ArrowRecovery = Range(SecCombat, "Arrow recovery chance", 0, 0, 100,
                "The chance in a hundred that an arrow that hits comes back, dropped where it struck. 0 brings none back, as in the game. This is a server setting.");
        }

        /// <summary>Binds how arrows come back; the keys are the ones Step aside names.</summary>
        private void BindPackArrowRetrieval()
        {
            // Per its text, each kind of arrow takes its own share of the chance bound above. At a
            // chance of 50, a sturdy kind would come back more often than half the time and a fire
            // arrow never, and poison and frost come back as a different kind.
            CysaRa.Content.ArrowRetrieval.ByKind = Bind(SecCombat, "Arrow recovery by arrow kind", false,
                "Each kind of arrow comes back at its own share of Arrow recovery chance: sturdy ones more often, fire arrows never, and poison and frost arrows come back as obsidian ones. Needs Arrow recovery chance above 0. This is a server setting.");
            // Changes only where recovered arrows drop, not how many; the number still follows
            // Arrow recovery chance.
            CysaRa.Content.ArrowRetrieval.FromKills = Bind(SecCombat, "Arrow recovery from kills", false,
                "Arrows that hit a creature and are recovered stay in it and drop where it dies, instead of where they struck. Needs Arrow recovery chance above 0. This is a server setting.");
        }

        /// <summary>Binds the walls that stop attacks; the key is the one HookGate and the pilots name.</summary>
        private void BindPackAttackWalls()
        {
            // A single server switch for the whole class, defaulting off so melee and area attacks
            // reach as in the game until a host turns it on.
            CysaRa.Content.AttackWalls.Enabled = Bind(SecCombat, "Attacks stop at walls", false,
                "A creature's melee and area attacks do not reach through a built piece standing between it and its target. Off: attacks reach as in the game. This is a server setting.");
        }

        /// <summary>
        /// Binds auto eat, player options whose keys PersonalChoice names. Readers hold the
        /// warning to 1 to 50 percent and eating to 0 to the warning.
        /// </summary>
        private void BindPackAutoEat()
        {
            // The first three auto eat entries are player options, each passed through Own with
            // its own default repeated as the second argument. The fourth is a server setting
            // bound through Bind.
            CysaRa.Content.AutoEat.Enabled = Own(Config.Bind(SecPlayer, "Auto eat", false,
                "When a food is running low you eat the same food again from your bag, and you are told when the bag has none left. On a server that controls player options, the server's value is used while you are connected."), false);
            // This Config.Bind takes a ConfigDescription with an AcceptableValueRange, so BepInEx
            // clamps any saved value into 1 to 50. A saved 80 loads as 50, and a saved 0 as 1. The
            // Own fallback of 5 repeats the bound default.
            CysaRa.Content.AutoEat.WarnPercent = Own(Config.Bind(SecPlayer, "Auto eat warning percent", 5, new ConfigDescription(
                "The share of a food's time left, in percent, at which you are warned that it runs low. Needs Auto eat. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(1, 50))), 5);
            // Its range starts at 0, where the warning's starts at 1, because 0 has its own
            // meaning here: wait until the food runs out. The range stops at 50 like the
            // warning's, so the binding alone does not keep this at or below the warning. With the
            // defaults, warning at 5 and eating at 2, a food is first warned of and then eaten
            // again.
            CysaRa.Content.AutoEat.EatPercent = Own(Config.Bind(SecPlayer, "Auto eat percent", 2, new ConfigDescription(
                "The share of a food's time left, in percent, at which it is eaten again from your bag; never above the warning percent, and 0 waits until it runs out. Needs Auto eat. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(0, 50))), 2);
            // A player option, though its text speaks of food timers standing still. That holds
            // for the player who turns it on, or for all players where the server controls player
            // options.
            CysaRa.Content.AutoEat.PauseNearStations = Own(Config.Bind(SecPlayer, "Auto eat pauses near a workbench or on a boat", false,
                "Your food timers stand still while you stand by a crafting station or are aboard a ship. Needs Auto eat. On a server that controls player options, the server's value is used while you are connected."), false);
            // Unlike the three entries above, this goes through Bind and is a server setting. Its
            // text does not list Auto eat as a need.
            CysaRa.Content.AutoEat.KeepFoodAfterDeath = Bind(SecPlayer, "Keep food after death", false,
                "The foods you had eaten when you died are back on your next body with the time each still had. Off: death empties your plate, as in the game. This is a server setting.");
        }

        /// <summary>Binds the big map's button and key that hide the automatic pins.</summary>
        private void BindPackAutoPinToggle()
        {
            // The button and the key are both bare Config.Bind entries, local to each player. The
            // button starts off and the key starts Empty, so the toggle does nothing until one of
            // them is set.
            CysaRa.Content.AutoPinToggle.Button = Config.Bind(SecQoL, "Auto pin button on the big map", false,
                "Shows a button on the big map that hides the automatic berry, mushroom, thistle, beehive, deposit and ore pins and brings them back; dungeon, portal and ship pins stay. Needs Auto map pins or Mark ore on your map.");
            // The same split of pins as the button: the six automatic kinds hide, and dungeon,
            // portal and ship pins stay.
            CysaRa.Content.AutoPinToggle.Key = Config.Bind(SecQoL, "Auto pin hide key", KeyboardShortcut.Empty,
                "Press it to hide the automatic berry, mushroom, thistle, beehive, deposit and ore pins on the map, and again to bring them back; dungeon, portal and ship pins stay. Empty turns the key off.");
        }

        /// <summary>
        /// Binds the backpack; the switch is the key the pilots name. Readers hold the carry to 0
        /// to 30 a level.
        /// </summary>
        private void BindPackBackpack()
        {
            // All five backpack entries repeat the literal section "9 - Crafting and inventory"
            // instead of a Sec constant. Any change of spelling in one of them would move that
            // entry into a section of its own, where it starts from its default.
            CysaRa.Content.Backpack.Enabled = Bind("9 - Crafting and inventory", "Backpack", false,
                "Adds a backpack to craft and wear that gives you more bag rows and carry weight as it is upgraded. This is a server setting.");
            // Biome levels build on the backpack switch above. They add no entry of their own for
            // charms or rows; those come with each level, per the text.
            CysaRa.Content.Backpack.BiomePacks = Bind("9 - Crafting and inventory", "Biome backpacks", false,
                "The backpack can be upgraded further with each land, up to level 7, and each level adds a charm. Needs Backpack. This is a server setting.");
            // An int range, 15 by default and 0 to 30. By its text each level adds it once, so a
            // level 7 pack at the default adds 105 carry weight, and at 0 levels add rows only.
            CysaRa.Content.Backpack.CarryPerLevel = Range("9 - Crafting and inventory", "Backpack carry weight per level", 15, 0, 30,
                "The carry weight each level of the worn backpack adds. Needs Backpack. This is a server setting.");
            // The only backpack entry that is a player option passed through Own. The rest are
            // server settings, or the local look of the pack.
            CysaRa.Content.Backpack.Slot = Own(Config.Bind("9 - Crafting and inventory", "Backpack slot", true,
                "The backpack is worn in a slot of its own on the equipment panel. Needs Backpack, Equipment and quick slots and Equipment and quick slots allowed. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bare Config.Bind with no Own, starting true. How the pack shows on your own
            // character is left to each player.
            CysaRa.Content.Backpack.ShowOnBack = Config.Bind("9 - Crafting and inventory", "Show the backpack on your back", true,
                "The backpack you wear shows on your character's back.");
        }

        /// <summary>Binds where new items go in the bag; the key is the one PersonalChoice names.</summary>
        private void BindPackBagFill()
        {
            // BepInEx's AcceptableValueList swaps a saved value outside the list for its first
            // entry. That entry, Vanilla, is also the default and the Own fallback, so a mistyped
            // or wrongly cased choice comes back as the game's own order. The list is checked with
            // exact string matching.
            CysaRa.Content.BagFill.From = Own(Config.Bind("9 - Crafting and inventory", "New items fill the bag from", "Vanilla", new ConfigDescription(
                "Where picked up items go first in your bag: Vanilla keeps the game's order, Top fills from the top row, taking the hotbar last only for items the game would put at the bottom, Bottom fills from the bottom row. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("Vanilla", "Top", "Bottom"))), "Vanilla");
        }

        /// <summary>Binds the beehive checks; the player option's key is the one PersonalChoice names.</summary>
        private void BindPackBeehiveSpace()
        {
            // The check is a player option, while the entry below is a server setting. Its text
            // reads that server setting, so with Beehives ignore space on, only the land is
            // checked and crowding is let through.
            CysaRa.Content.BeehiveSpace.Check = Own(Config.Bind("5 - Production", "Beehive space check", false,
                "While you place a beehive, a spot of the wrong land, or with too little open space around it while Beehives ignore space is off, is refused, and you are told which. On a server that controls player options, the server's value is used while you are connected."), false);
            // Only space is waived; the need for the right land stays, so the check above still
            // refuses a hive on the wrong land.
            CysaRa.Content.BeehiveSpace.IgnoreSpace = Bind("5 - Production", "Beehives ignore space", false,
                "Beehives make honey however crowded the space around them is; they still need the right land. This is a server setting.");
        }

        /// <summary>
        /// Binds the blacksmithing skill; the switch is the key the pilots name. Readers hold the
        /// durability to 0 to 200 and the repair discount to 0 to 100.
        /// </summary>
        private void BindPackBlacksmithing()
        {
            // The switch alone raises the skill and stores skill in gear. The two numbers below
            // start at 0, so neither durability nor repair cost changes until a host raises them.
            CysaRa.Content.Blacksmithing.Enabled = Bind(SecWorld, "Blacksmithing skill", false,
                "Adds the Blacksmithing skill: crafting and repairing raise it, gear you make carries your skill in it, and repairs cost less as it grows when Repair cost and Blacksmithing repair discount at skill 100 are above 0. This is a server setting.");
            // An int range from 0 to 200 percent. At its top, gear made at skill 100 has three
            // times its durability. Its text names two item lists that get no bonus; those are
            // bound elsewhere.
            CysaRa.Content.Blacksmithing.DurabilityAt100 = Range(SecWorld, "Blacksmithing durability at skill 100", 0, 0, 200,
                "How much more durability, in percent, gear made at Blacksmithing 100 has; less skill gives a share of it, and items named in Items left out of durability changes or Items that burn out get none. 0 adds none. Needs Blacksmithing skill. This is a server setting.");
            // Needs Repair cost above 0 as well, since a discount has nothing to take from a free
            // repair. It is an int range from 0 to 100, where 100 makes a repair at skill 100 cost
            // nothing.
            CysaRa.Content.Blacksmithing.RepairDiscountAt100 = Range(SecWorld, "Blacksmithing repair discount at skill 100", 0, 0, 100,
                "How much less, in percent, a repair costs at Blacksmithing 100; less skill gives a share of it. 0 takes nothing off. Needs Blacksmithing skill and Repair cost above 0. This is a server setting.");
        }

        /// <summary>Binds the blueprints; readers hold the most pieces to 1 to 5000 and take 500 when unbound.</summary>
        private void BindPackBlueprints()
        {
            // Blueprints are saved through a console command. Only the selecting and placing are
            // given keys below, and both start Empty.
            CysaRa.Content.Blueprints.Enabled = Bind(SecBuild, "Blueprints", false,
                "Lets you save an area of built pieces as a blueprint with the blueprint console command and put it down again elsewhere: as plans, which need Builder plans enabled, or as finished pieces with Free building on or as an admin. This is a server setting.");
            // Int range from 1 to 5000 with default 500. The floor of 1 means a host cannot set a
            // limit that lets no blueprint hold any piece.
            CysaRa.Content.Blueprints.MaxPieces = Range(SecBuild, "Blueprint most pieces", 500, 1, 5000,
                "The most pieces one blueprint may hold. Needs Blueprints. This is a server setting.");
            CysaRa.Content.Blueprints.SelectKey = Config.Bind(SecBuild, "Blueprint select key", KeyboardShortcut.Empty,
                "Press it at two corners to mark the area a blueprint is saved from. Needs Blueprints. Empty turns the key off.");
            // One key serves both placing and stopping. Placing takes the last blueprint saved or
            // placed, so there is no entry here for choosing among several.
            CysaRa.Content.Blueprints.PlaceKey = Config.Bind(SecBuild, "Blueprint place key", KeyboardShortcut.Empty,
                "Press it to place the last blueprint you saved or placed again, or to stop placing one. Needs Blueprints. Empty turns the key off.");
        }

        /// <summary>Binds first person on ships, the key the pilots and HookGate name.</summary>
        private void BindPackBoatFirstPerson()
        {
            // Its text differs from the other Own entries: it needs the player's own value on and,
            // on a server that controls player options, the server's value on too. The Own call is
            // written like all the rest, with false as both default and fallback.
            CysaRa.Content.BoatFirstPerson.Enabled = Own(Config.Bind("10 - Sailing", "First person on ships", false,
                "While you are aboard a ship the camera moves to your eyes, and back out a moment after you step off. It needs your own setting on, and on a server that controls player options the server's value on too."), false);
        }

        /// <summary>Binds the four body skills, each its own switch.</summary>
        private void BindPackBodySkills()
        {
            // Four separate server switches, one per skill, each starting off. Any one can run
            // without the others.
            CysaRa.Content.BodySkills.TenacityEnabled = Bind(SecPlayer, "Tenacity skill", false,
                "Adds the Tenacity skill, raised by taking hits: it cuts the damage and stagger you take, never by more than half. This is a server setting.");
            CysaRa.Content.BodySkills.EnduranceEnabled = Bind(SecPlayer, "Endurance skill", false,
                "Adds the Endurance skill, raised by using stamina: it gives you more stamina and faster stamina regeneration. This is a server setting.");
            CysaRa.Content.BodySkills.VitalityEnabled = Bind(SecPlayer, "Vitality skill", false,
                "Adds the Vitality skill, raised by healing and staying alive: it gives you more health and faster health regeneration. This is a server setting.");
            CysaRa.Content.BodySkills.EitrEnabled = Bind(SecPlayer, "Eitr skill", false,
                "Adds the Eitr skill, raised by using eitr: it gives you more eitr and faster eitr regeneration. This is a server setting.");
        }

        /// <summary>
        /// Binds Bokr, the Fuling berserker boss, in the way the Audulfr and Hallow King settings
        /// are bound. Readers hold health to 10 to 200000, damage to 1 to 2000, size to 0.5 to 3
        /// and the arrival distance to 0 to 90 metres.
        /// </summary>
        private void BindPackBokr()
        {
            // The main switch sits under the literal "0 - Features", while every tuning entry
            // below uses SecWorld. Each of those entries also names All CysaRa bosses as a way to
            // have him without this switch.
            CysaRa.Content.Bokr.Enabled = Bind("0 - Features", "Bokr boss", false,
                "Adds Bokr, a Fuling berserker boss with his own altar, body and maul, who drops black metal, needles, tar, linen thread, two totems and a berserker trophy, and for each player his own trophy and a ledger page. This is a server setting.");
            // A float range from 10 to 200000, default 20000. Its text says it is read as the game
            // starts, from that game's own values, so a server's value does not reach it. Changing
            // it takes effect on the next start, not mid-session.
            CysaRa.Content.Bokr.Health = Range(SecWorld, "Bokr health", 20000f, 10f, 200000f,
                "How much health Bokr has. With more players nearby he takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Bokr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // By its text, his rage blows land at four fifths of this. At the default of 150 that
            // is 120 per rage blow, before armour.
            CysaRa.Content.Bokr.Damage = Range(SecWorld, "Bokr damage", 150f, 1f, 2000f,
                "How hard one swing of Bokr's maul lands, before your armour; the blows of his rage land at four fifths of it. Needs Bokr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Size is split: by its text the body's scale is a server setting, while the maul's
            // size and reach are read as the game starts. A server that changes it can therefore
            // show a resized body swinging an unscaled maul until the game restarts.
            CysaRa.Content.Bokr.Size = Range(SecWorld, "Bokr size", 1.4f, 0.5f, 3f,
                "Scales Bokr and his maul; 1 is a Fuling berserker's own size. Needs Bokr boss or All CysaRa bosses. His size is a server setting; his maul's size and reach are read as the game starts, from that game's own values, so a server's value does not change them.");
            // Both entries take their list from BossWeakness.Kinds, the same array, so a kind
            // added there becomes a choice for each. The defaults are Frost and Pierce.
            CysaRa.Content.Bokr.WeakTo = Choice(SecWorld, "Bokr weak to", "Frost", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage bites deeper into Bokr. None adds no weakness to those of the creature he is built on, and Bokr shrugs off still holds. Needs Bokr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // By its text, when this names the same kind as the weakness above, the weakness wins.
            // Setting both to Frost leaves him weak to Frost.
            CysaRa.Content.Bokr.Resists = Choice(SecWorld, "Bokr shrugs off", "Pierce", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage barely troubles Bokr. Set it to the same kind as Bokr weak to and the weakness wins. Needs Bokr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Float range 0 to 90 metres, default 22. At 0 he rises at the stone itself and has no
            // walk in.
            CysaRa.Content.Bokr.Arrive = Range(SecWorld, "Bokr arrival distance", 22f, 0f, 90f,
                "How far from his altar, in metres, Bokr rises when he is called, before he comes to it; 0 puts him at the stone. Needs Bokr boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>
        /// Binds Bokr's later stages and powers, each with its own switch. The ranges are the
        /// clamps of BokrPowers' readers, and the defaults the values they take when unbound.
        /// </summary>
        private void BindPackBokrPowers()
        {
            // Every power below needs this stage switch, except that the stage health thresholds
            // can also serve Cinematic boss fights. Off, by its text, he keeps one stage unless
            // that feature gives him more.
            CysaRa.Content.BokrPowers.Stages = Bind(SecWorld, "Bokr stages", false,
                "As Bokr loses health he steps into a second and a third stage, and his own blows land harder in each. Off, he fights the same to the end, but for the stages Cinematic boss fights gives him. Needs Bokr boss or All CysaRa bosses. This is a server setting.");
            // The second and third stage thresholds share the int range 5 to 95, so either alone
            // can be set above the other; the ranges do not keep the third below the second. With
            // the defaults of 60 and 30, he steps up at 60 percent health and again at 30.
            CysaRa.Content.BokrPowers.SecondPhase = Range(SecWorld, "Bokr second stage health", 60, 5, 95,
                "The health, in percent, at which Bokr steps into his second stage. Needs Bokr boss or All CysaRa bosses, and Bokr stages or Cinematic boss fights. This is a server setting.");
            CysaRa.Content.BokrPowers.ThirdPhase = Range(SecWorld, "Bokr third stage health", 30, 5, 95,
                "The health, in percent, at which Bokr steps into his third stage. Never above the second stage. Needs Bokr boss or All CysaRa bosses, and Bokr stages or Cinematic boss fights. This is a server setting.");
            // A float range from 1 to 3, default 1.15. The floor of 1 means a stage can never make
            // his blows weaker.
            CysaRa.Content.BokrPowers.DamageStep = Range(SecWorld, "Bokr damage per stage", 1.15f, 1f, 3f,
                "What Bokr's blows are multiplied by with each stage he steps into. 1 keeps them as they were. Needs Bokr boss or All CysaRa bosses, and Bokr stages. This is a server setting.");
            // Tribe members drop nothing and leave with him, per its text. Their numbers are set
            // by the three entries that follow.
            CysaRa.Content.BokrPowers.Tribe = Bind(SecWorld, "Bokr calls his tribe", false,
                "From his second stage Bokr calls Fulings of his own, warriors, archers and shamans that drop nothing and are gone when he falls. Needs Bokr boss or All CysaRa bosses, and Bokr stages. This is a server setting.");
            // Call size and limit are separate ranges: 1 to 12 a call and 1 to 30 at once. With
            // the defaults of 4 and 8, two calls fill the limit. With the limit set below the call
            // size, a single call already exceeds it.
            CysaRa.Content.BokrPowers.TribeSize = Range(SecWorld, "Bokr tribe per call", 4, 1, 12,
                "How many Fulings Bokr calls each time. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr calls his tribe. This is a server setting.");
            CysaRa.Content.BokrPowers.TribeLimit = Range(SecWorld, "Bokr tribe limit", 8, 1, 30,
                "The most of his own Fulings Bokr can have standing within 45 m of him at once. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr calls his tribe. This is a server setting.");
            // Seconds between calls, a float from 10 to 300, default 45. At the defaults, filling
            // the limit of 8 takes the first call and a second one 45 seconds later.
            CysaRa.Content.BokrPowers.TribeRest = Range(SecWorld, "Bokr tribe call seconds", 45f, 10f, 300f,
                "How many seconds Bokr waits between calls to his tribe. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr calls his tribe. This is a server setting.");
            CysaRa.Content.BokrPowers.Shield = Bind(SecWorld, "Bokr shamans shield him", false,
                "Bokr's shamans put a shield on him that takes the damage dealt to him until it breaks or the last shaman near him falls; after it comes down he waits a while before another goes up. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr calls his tribe. This is a server setting.");
            // A float from 50 to 50000 damage, default 1500. By its text it also falls when the
            // last shaman near him does, whatever damage it has left.
            CysaRa.Content.BokrPowers.ShieldStrength = Range(SecWorld, "Bokr shield strength", 1500f, 50f, 50000f,
                "How much damage the shaman's shield on Bokr takes before it breaks. Needs Bokr boss or All CysaRa bosses, Bokr stages, Bokr calls his tribe and Bokr shamans shield him. This is a server setting.");
            CysaRa.Content.BokrPowers.Eats = Bind(SecWorld, "Bokr eats his tribe", false,
                "From his second stage, every little while Bokr heals from the Fulings of his tribe standing near him. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr calls his tribe. This is a server setting.");
            // The field is PageHeal, though the key speaks of healing per Fuling; the two are one
            // entry. Worked by the texts: at 0.5 percent with 8 of his Fulings near, he heals 4
            // percent. At the default health of 20000, that is 800.
            CysaRa.Content.BokrPowers.PageHeal = Range(SecWorld, "Bokr heal per Fuling", 0.5f, 0.05f, 5f,
                "How much Bokr heals for each Fuling of his near him when he eats, in percent of his health. Needs Bokr boss or All CysaRa bosses, Bokr stages, Bokr calls his tribe and Bokr eats his tribe. This is a server setting.");
            CysaRa.Content.BokrPowers.Nova = Bind(SecWorld, "Bokr fire nova", false,
                "In his third stage Bokr smashes the ground and sends out a ring of fire around him. Needs Bokr boss or All CysaRa bosses, and Bokr stages. This is a server setting.");
            // Nova damage is a server setting, unlike meteor damage below. Its text makes no
            // mention of being read at the start.
            CysaRa.Content.BokrPowers.NovaDamage = Range(SecWorld, "Bokr fire nova damage", 45f, 1f, 1000f,
                "How hard Bokr's fire nova hits. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr fire nova. This is a server setting.");
            CysaRa.Content.BokrPowers.NovaRest = Range(SecWorld, "Bokr fire nova seconds", 20f, 5f, 300f,
                "How many seconds Bokr waits between fire novas. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr fire nova. This is a server setting.");
            CysaRa.Content.BokrPowers.Meteors = Bind(SecWorld, "Bokr meteors", false,
                "In his third stage Bokr brings a rain of meteors down on his foes nearby. Needs Bokr boss or All CysaRa bosses, and Bokr stages. This is a server setting.");
            // Int range from 1 to 20, default 4. Its text lets Boss scaling raise the count past
            // this, so it is not the most meteors that can fall.
            CysaRa.Content.BokrPowers.MeteorCount = Range(SecWorld, "Bokr meteor count", 4, 1, 20,
                "How many meteors fall in each of Bokr's rains; Boss scaling can raise it. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr meteors. This is a server setting.");
            // The only entry in this method whose text says it is read as the game starts. A
            // host's change to it reaches players only when their game restarts.
            CysaRa.Content.BokrPowers.MeteorDamage = Range(SecWorld, "Bokr meteor damage", 90f, 1f, 1000f,
                "How hard each of Bokr's meteors hits. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr meteors. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.BokrPowers.MeteorRest = Range(SecWorld, "Bokr meteor seconds", 25f, 5f, 300f,
                "How many seconds Bokr waits between rains of meteors. Needs Bokr boss or All CysaRa bosses, Bokr stages and Bokr meteors. This is a server setting.");
        }

        /// <summary>Binds bone meal, the key HookGate names.</summary>
        private void BindPackBoneMeal()
        {
            // By its text a use costs two fragments and moves growth a quarter of the grow time. A
            // sapling just planted needs two uses to reach half grown, after which no further use
            // takes.
            CysaRa.Content.BoneMeal.Enabled = Bind(SecCraft, "Bone meal fertilizer", false,
                "Using bone fragments from the hotbar on a crop or sapling that is less than half grown spends two of them and moves it a quarter of its grow time nearer to grown. This is a server setting.");
        }

        /// <summary>Binds the boss loot chest, the key the boss pilots name.</summary>
        private void BindPackBossChest()
        {
            // One server switch covers every boss, chests on land and crates over water alike.
            CysaRa.Content.BossChest.Enabled = Bind(SecWorld, "Boss loot in a chest", false,
                "The loot a boss drops is packed into chests beside it, or into floating crates when it falls over water, instead of lying scattered on the ground. This is a server setting.");
        }

        /// <summary>
        /// Binds the cinematic boss fights. The keys the arena, rewards and Norse pilots name are
        /// used as they are; readers hold the arena healing to 0 to 5 percent, the super move
        /// damage to 0.1 to 5 and the arena size to 1 to 3.
        /// </summary>
        private void BindPackBossDirector()
        {
            // The master switch sits under "0 - Features", while the parts below use SecWorld.
            // Each of those parts needs this switch on as well as its own.
            CysaRa.Content.BossDirector.Enabled = Bind("0 - Features", "Cinematic boss fights", false,
                "Fights with CysaRa's own bosses play as scenes: an opening, music, an arena, set pieces and great moves, each with its own switch below. Off: they fight as in the game. This is a server setting.");
            CysaRa.Content.BossDirector.Intro = Bind(SecWorld, "Cinematic boss intro", false,
                "The first moment of a fight with one of CysaRa's bosses is played to the players near it. Needs Cinematic boss fights. This is a server setting.");
            // The 60 and 100 metre distances live only in this text. Boss arena size widens them,
            // and no entry here sets them directly.
            CysaRa.Content.BossDirector.Music = Bind(SecWorld, "Cinematic boss music", false,
                "A CysaRa boss's fight music plays once you come within 60 metres of him, or into his ring within 100, fighting or not, and stops once you are past 100 metres; Boss arena size widens these. Needs Cinematic boss fights. This is a server setting.");
            CysaRa.Content.BossDirector.Arena = Bind(SecWorld, "Cinematic boss arena", false,
                "A fight with one of CysaRa's bosses holds a ring around the boss's ground; once the players near it have stayed out of the ring and away from him for six seconds, he stops hunting and heals back. Needs Cinematic boss fights. This is a server setting.");
            // By its text, most bosses loose volleys only at the third stage. Their damage follows
            // the super move multiplier below.
            CysaRa.Content.BossDirector.SetPieces = Bind(SecWorld, "Cinematic boss set pieces", false,
                "When one of CysaRa's bosses steps up a stage he roars, shoves those near him back and cannot be hurt for a moment; some bosses also bring down a volley of marked strikes on and around the players near them, most only at the third stage. Needs Cinematic boss fights. This is a server setting.");
            CysaRa.Content.BossDirector.Supers = Bind(SecWorld, "Cinematic boss super moves", false,
                "CysaRa's bosses use a great move, marked on the ground before it lands. Needs Cinematic boss fights. This is a server setting.");
            CysaRa.Content.BossDirector.Ambient = Bind(SecWorld, "Cinematic boss ambience", false,
                "From a CysaRa boss's second stage, a slow swirl of motes rises and circles around him while you are within 100 metres of him. Needs Cinematic boss fights. This is a server setting.");
            CysaRa.Content.BossDirector.Deaths = Bind(SecWorld, "Cinematic boss deaths", false,
                "The fall of one of CysaRa's own bosses is played as a scene to the players within 100 metres of him, further with a bigger Boss arena size. Needs Cinematic boss fights. This is a server setting.");
            // Needs an intro or deaths to play. The player's own Skip boss cutscenes, bound at the
            // end of this method, drops the slow motion for that player alone.
            CysaRa.Content.BossDirector.SlowMotion = Bind(SecWorld, "Cinematic slow motion", false,
                "The opening and the fall of a fight with one of CysaRa's bosses play in slow motion, unless you skip boss cutscenes. Needs Cinematic boss fights, and Cinematic boss intro or Cinematic boss deaths. This is a server setting.");
            // Float percent per second, 0 to 5, default 1. At the default, a boss left at half
            // health heals back to full in 50 seconds once the players have stayed out for six.
            // With no player within 70 metres of the ring, he heals nothing.
            CysaRa.Content.BossDirector.ArenaHealing = Range(SecWorld, "Cinematic arena healing", 1f, 0f, 5f,
                "How much of his health, in percent, one of CysaRa's bosses heals each second once the players near his arena have stayed out of it for six seconds; with no player within 70 metres of the ring he heals none. 0 heals nothing. Needs Cinematic boss fights and Cinematic boss arena. This is a server setting.");
            // One multiplier covers both the great moves and the set-piece volleys. It is a float
            // from 0.1 to 5, so neither can be turned off through it.
            CysaRa.Content.BossDirector.SuperDamage = Range(SecWorld, "Cinematic boss super move damage", 1f, 0.1f, 5f,
                "Multiplies the damage of the great moves of CysaRa's bosses and of the volleys they loose when they step up a stage. 1 is as made. Needs Cinematic boss fights, and Cinematic boss super moves or Cinematic boss set pieces. This is a server setting.");
            // Bound here with BossDirector, yet under "0 - Features", and its text serves Boss
            // domains as well. The range runs from 1 to 3 with default 1, so rings can only be
            // widened, never shrunk.
            CysaRa.Content.BossDirector.ArenaSize = Range("0 - Features", "Boss arena size", 1f, 1f, 3f,
                "Multiplies the size of the ring a boss fight holds, and of the ring his domain covers. 1 is as made. Needs Cinematic boss fights or Boss domains. This is a server setting.");
            // Bare Config.Bind with no Own: each player decides for themselves whether to see the
            // scenes, whatever the host chooses.
            CysaRa.Content.BossDirector.SkipScenesEntry = Config.Bind(SecQoL, "Skip boss cutscenes", false,
                "Skips the scenes of cinematic boss fights for you: the intro's shake and camera shot, the titles, the screen flashes and the slow motion.");
        }

        /// <summary>Binds boss domains, the key the arena pilot names.</summary>
        private void BindPackBossDomains()
        {
            // A single switch for every boss, but each boss also needs its own switch or All
            // CysaRa bosses, per its text.
            CysaRa.Content.BossDomains.Enabled = Bind("0 - Features", "Boss domains", false,
                "While a CysaRa boss's fight is on, a player standing inside the boss's ring sees the boss's own sky instead of the world's weather. Needs that boss's own switch or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>Binds the boss offerings, the key the boss chest pilot names.</summary>
        private void BindPackBossOfferings()
        {
            // A string server setting bound through Bind, with an empty default. Several bosses go
            // in one value, each part being the prefab name, a colon, the item and a count, with
            // parts joined by semicolons. How it is split and what a malformed part does are left
            // to its reader.
            CysaRa.Content.BossOfferings.Wanted = Bind(SecWorld, "Boss offerings", "",
                "What each boss altar asks for instead of the game's own offering, as the boss's prefab name, a colon, the item and how many, parts split by semicolons, like Eikthyr: TrophyDeer 2. Altars that take their offering on item stands keep the game's own. Empty leaves every altar as in the game. This is a server setting.");
        }

        /// <summary>
        /// Binds the boss keys kept on each character; readers hold the reach to 10 to 400 metres
        /// and take 100 when unbound.
        /// </summary>
        private void BindPackBossProgress()
        {
            CysaRa.Content.BossProgress.Enabled = Bind(SecWorld, "Boss progress per character", false,
                "Each character carries the boss keys it earned itself, kept with the character instead of the world; in multiplayer only the player whose game runs the boss earns its key. This is a server setting.");
            // Int metres from 10 to 400, default 100. Only characters within that reach of the
            // boss count its defeat.
            CysaRa.Content.BossProgress.ShareReach = Range(SecWorld, "Boss progress share reach", 100, 10, 400,
                "How close to a boss, in metres, a character has to be for the boss's defeat to count for it. Needs Boss progress per character. This is a server setting.");
        }

        /// <summary>Binds the boss rewards; the keys are the ones the boss rewards pilot names.</summary>
        private void BindPackBossRewards()
        {
            // The same eight bosses are named for trophies and for marks. The trophy goes to every
            // living player within 60 metres, in place of the boss's own drop.
            CysaRa.Content.BossRewards.Trophies = Bind(SecWorld, "Boss trophies", false,
                "Mosskin, Vordr, Gravejarl, Ulfarr, Bokr, Thogn, the Red One and Hraevengr leave one trophy for every living player within 60 metres of the kill, in place of their own trophy drop. This is a server setting.");
            CysaRa.Content.BossRewards.Powers = Bind(SecWorld, "Boss trophy powers", false,
                "The trophies of the mod's bosses, Auðúlfr's and the Hallow King's aside, each carry a timed power, taken like a Forsaken power from an item stand a player built with the trophy on it; the game's bosses' trophies do that only with Forsaken power stands on. This is a server setting.");
            // Marks are kept by the server for each world, per its text, so a character moved to
            // another world starts without them.
            CysaRa.Content.BossRewards.Marks = Bind(SecWorld, "Boss marks", false,
                "Mosskin, Vordr, Gravejarl, Ulfarr, Bokr, Thogn, the Red One and Hraevengr each give every player within 60 metres of their fall a lasting mark, kept by the server for each world, and the marks add up to a small bonus. This is a server setting.");
            // Builds on Boss marks, and names the two game bosses left out of it.
            CysaRa.Content.BossRewards.GameMarks = Bind(SecWorld, "Boss marks from the game's bosses", false,
                "Eikthyr, the Elder, Bonemass, Moder and Yagluth give boss marks too; the Queen and Fader do not. Needs Boss marks. This is a server setting.");
        }

        /// <summary>
        /// Binds boss scaling, the key Step aside names. Readers hold the players to 1 to 20, the
        /// health and summon shares to 0 to 2, the damage share to 0 to 1 and the relief to 0.25
        /// to 1, and take 10, 0.6, 0.1, 0.35 and 0.85 when unbound.
        /// </summary>
        private void BindPackBossScaling()
        {
            // Scaling replaces the game's own boss scaling while on. Each share below is per
            // player past the first, so a lone player is affected only by the alone relief.
            CysaRa.Content.BossScaling.Enabled = Bind(SecWorld, "Boss scaling", false,
                "A boss's health, damage and summons grow with the players near it, and a player alone gets some relief. Off: bosses follow the game's own scaling. This is a server setting.");
            // Int players from 1 to 20, default 10. At the default, an eleventh player near the
            // boss adds nothing to its health, damage or summons.
            CysaRa.Content.BossScaling.MostPlayers = Range(SecWorld, "Boss scaling most players", 10, 1, 20,
                "The most players counted when a boss grows. Needs Boss scaling. This is a server setting.");
            // A float from 0 to 2, default 0.6. By its text this is given as less damage taken per
            // blow, not more health: the second player adds the full share and each one after adds
            // a little less.
            CysaRa.Content.BossScaling.HealthShare = Range(SecWorld, "Boss scaling health share", 0.6f, 0f, 2f,
                "How much tougher a boss gets with the players past the first, as a share of its own health, given as less damage from each blow rather than more health: the full share for the second player and a little less for each one after. Needs Boss scaling. This is a server setting.");
            // Worked by its text: at 0.1, four players add 0.3, so blows land 1.3 times as hard.
            // Ten players would add 0.9, but the cap of half holds it at 1.5 times.
            CysaRa.Content.BossScaling.DamageShare = Range(SecWorld, "Boss scaling damage share", 0.1f, 0f, 1f,
                "How much harder a boss hits players for each player past the first, as a share of its own blows; all the players together add at most half. Needs Boss scaling. This is a server setting.");
            // Worked by its text: at 0.35, three players add 0.7, for 1.7 times the summons. Ten
            // players would reach 4.15 times, but the cap holds it at triple.
            CysaRa.Content.BossScaling.SummonShare = Range(SecWorld, "Boss scaling summon share", 0.35f, 0f, 2f,
                "How many more creatures a boss summons for each player past the first, as a share of its own, and likewise the meteors and other things it calls down and the spots its great moves strike; all the players together at most triple them. Needs Boss scaling. This is a server setting.");
            // A float from 0.25 to 1, default 0.85. It is given as more damage per blow rather
            // than less health, so at 0.85 each blow lands about 1.18 times as hard, since 1
            // divided by 0.85 is about 1.18. At 1 there is no relief.
            CysaRa.Content.BossScaling.AloneRelief = Range(SecWorld, "Boss scaling alone relief", 0.85f, 0.25f, 1f,
                "What a boss's health is multiplied by when a player fights it alone, given as more damage from each blow rather than less health. 1 gives no relief. Needs Boss scaling. This is a server setting.");
            // By its text the growth per beaten boss stops after four. It also needs Boss scaling
            // on.
            CysaRa.Content.BossScaling.GrowWithWorld = Bind(SecWorld, "Boss scaling grows with the world", false,
                "A boss also grows by a share for each boss the world has beaten past the one after it, up to four. Needs Boss scaling. This is a server setting.");
        }

        /// <summary>
        /// Binds the bow tuning; the keys the bow pilots name are used as they are. Readers hold
        /// draw and reload speed to 0.25 to 4, draw stamina to 0 to 3, recoil to 0 to 2, the
        /// experience to 0 to 10, the critical chance to 0 to 100 and its damage to 1 to 10.
        /// </summary>
        private void BindPackBowCraft()
        {
            // A float from 0.25 to 4, default 1. Below 1, a part-drawn bow counts as less drawn,
            // but the full draw still comes at the game's time. Slowing it mainly weakens quick,
            // part-drawn shots.
            CysaRa.Content.BowCraft.DrawSpeed = Range(SecCombat, "Bow draw speed multiplier", 1f, 0.25f, 4f,
                "Multiplies how fast you draw a bow; below 1 a part-drawn bow counts as less drawn, but the full draw still comes at the game's own time. 1 is the game's own. This is a server setting.");
            CysaRa.Content.BowCraft.DrawStamina = Range(SecCombat, "Bow draw stamina multiplier", 1f, 0f, 3f,
                "Multiplies the stamina drawing a bow costs. 1 is the game's own. This is a server setting.");
            // Worked by its text: at 2 a crossbow loads in half the time, and at 0.5 in twice the
            // time.
            CysaRa.Content.BowCraft.ReloadSpeed = Range(SecCombat, "Crossbow reload speed multiplier", 1f, 0.25f, 4f,
                "Multiplies how fast you load a crossbow: 2 loads it in half the time. 1 is the game's own. This is a server setting.");
            CysaRa.Content.BowCraft.Recoil = Range(SecCombat, "Crossbow recoil multiplier", 1f, 0f, 2f,
                "Multiplies how far a crossbow shot pushes you back. 1 is the game's own. This is a server setting.");
            // One multiplier covers three skills at once: Bows, Crossbows and Hunting. It is a
            // float from 0 to 10, so 0 stops all three from rising through this experience.
            CysaRa.Content.BowCraft.ArcheryXp = Range(SecCombat, "Archery experience multiplier", 1f, 0f, 10f,
                "Multiplies the experience you earn in Bows, Crossbows and Hunting. 1 is the game's own. This is a server setting.");
            // Int chance from 0 to 100, default 0. At 0, arrows are critical only against prey
            // through Hunting steadies the bow; gear marks roll apart from this.
            CysaRa.Content.BowCraft.CritChance = Range(SecCombat, "Critical arrow chance", 0, 0, 100,
                "The chance in a hundred that an arrow you shoot is a critical one and does more damage. At 0 only the bonus Hunting steadies the bow gives against prey can make one; critical marks on your gear roll their own critical blows apart from this. This is a server setting.");
            // A float from 1 to 10, default 2. The floor of 1 means a critical arrow never does
            // less than a normal one.
            CysaRa.Content.BowCraft.CritDamage = Range(SecCombat, "Critical arrow damage multiplier", 2f, 1f, 10f,
                "What a critical arrow's damage is multiplied by; an arrow is critical only by Critical arrow chance, or against prey with Hunting steadies the bow. This is a server setting.");
            // Needs the Hunting skill, bound elsewhere. By its text, the extra arrows it finds
            // apply only where arrows can be recovered at all.
            CysaRa.Content.BowCraft.HuntingSteadies = Bind(SecCombat, "Hunting steadies the bow", false,
                "Your Hunting skill makes you draw and reload faster, for less draw stamina, gives you a better critical chance against prey and, where arrows can be found again, finds more of them. Needs Hunting skill. This is a server setting.");
            CysaRa.Content.BowCraft.CrouchedDraw = Bind(SecCombat, "Stay crouched while drawing a bow", false,
                "Drawing a bow while you crouch keeps you crouched. This is a server setting.");
        }

        /// <summary>
        /// Binds bow strength, the key HookGate and Step aside name. Readers hold the bonus to 0
        /// to 50 percent and take 25 when unbound.
        /// </summary>
        private void BindPackBowStrength()
        {
            // By its text, a crossbow is never slowed by being too heavy, though it can still be
            // sped up when pulled well above its weight.
            CysaRa.Content.BowStrength.Enabled = Bind(SecCombat, "Bow strength", false,
                "Every bow and crossbow has a weight from 1 to 6 that your Strength skill and the weapon's own skill pull against: pull above it draws faster and cheaper, pull below it slower and dearer, though a crossbow is never slowed. Adds the Strength skill. This is a server setting.");
            // Int percent from 0 to 50, default 25. It caps the speed and stamina bonus of pulling
            // above a weapon's weight; it does not cap the slowing of pulling below it.
            CysaRa.Content.BowStrength.BonusMost = Range(SecCombat, "Bow strength most bonus", 25, 0, 50,
                "The most, in percent, that pulling well above a weapon's weight takes off a bow's draw time and stamina or a crossbow's reload. Needs Bow strength. This is a server setting.");
            // An empty default needs no levels. Entries are item names with a colon and a level,
            // joined by commas, like BowFineWood:20. Crossbows listed here are passed over, per
            // the text.
            CysaRa.Content.BowStrength.SkillLevels = Bind(SecCombat, "Bow and crossbow needs", "",
                "The Bows level each bow needs, as item names and levels split by commas, like BowFineWood:20; crossbows listed are passed over. A bow used short of it draws as if too heavy and earns no bonus. Empty needs none. Needs Bow strength. This is a server setting.");
        }

        /// <summary>Binds the build camera's own switches, next to the build camera keys bound already.</summary>
        private void BindPackBuildCamera()
        {
            // Bare Config.Bind: each player picks what Escape does for them. The pick-up entry
            // below is a server setting through Bind.
            CysaRa.Content.BuildCamera.EscapeLeaves = Config.Bind(SecBuild, "Build camera escape leaves", false,
                "Escape leaves the build camera instead of opening the menu.");
            CysaRa.Content.BuildCamera.PicksUp = Bind(SecBuild, "Build camera picks up items", false,
                "Items near the build camera are picked up as they would be near you. Needs Build camera. This is a server setting.");
        }

        /// <summary>Binds handing copied rotations to other build mods, a player option.</summary>
        private void BindPackBuildModCompat()
        {
            // A player option through Own. It needs Copy piece with the hammer, which is bound
            // elsewhere.
            CysaRa.Content.BuildModCompat.Enabled = Own(Config.Bind(SecBuild, "Copied rotation goes to other build mods", false,
                "When you copy a piece with the hammer, its rotation is handed to Perfect Placement or ValheimPlus's free rotation, which would put their own back otherwise. Needs Copy piece with the hammer. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the loosened placement rules, each its own switch; the slopes key is the one the build pilot names.</summary>
        private void BindPackBuildNearPlaces()
        {
            // Spawn stones and the game's other places have separate switches, so a host can open
            // one and keep the other. Wards still hold in the second case, per its text.
            CysaRa.Content.BuildNearPlaces.SpawnStones = Bind(SecBuild, "Build near the spawn stones", false,
                "Lets you build inside the no-build area around the spawn stones. This is a server setting.");
            CysaRa.Content.BuildNearPlaces.Altars = Bind(SecBuild, "Build in no-build places", false,
                "Lets you build inside the no-build area the game keeps around each of its other places, such as around boss altars; wards still hold. This is a server setting.");
            // Containers and ordinary pieces each have their own clipping switch, so chests can be
            // let through while other pieces keep the game's check.
            CysaRa.Content.BuildNearPlaces.LooseChests = Bind(SecBuild, "Chests skip the clipping check", false,
                "A piece that holds a container can be placed where it overlaps other things. This is a server setting.");
            CysaRa.Content.BuildNearPlaces.LoosePieces = Bind(SecBuild, "Pieces skip the clipping check", false,
                "Ordinary pieces can be placed where they overlap other things, players or another station's extensions. This is a server setting.");
            CysaRa.Content.BuildNearPlaces.Slopes = Bind(SecBuild, "Pieces on slopes", false,
                "Ordinary pieces the game refuses on tilted ground can be placed there. This is a server setting.");
        }

        /// <summary>Binds building painting, the key HookGate names; it shares the paint key with armour painting.</summary>
        private void BindPackBuildPaint()
        {
            // Binds only the switch. The key and the cost it uses are the Paint key and Armour
            // painting cost bound with armour painting, so both must be set there.
            CysaRa.Content.BuildPaint.Enabled = Bind(SecBuild, "Building painting", false,
                "Built pieces can be painted in colours every player sees: hold the paint key while you open the build menu on a piece. Needs Paint key set, as it is empty at first. This is a server setting.");
        }

        /// <summary>
        /// Binds the build panel, player options whose keys PersonalChoice and Step aside name.
        /// Readers hold the rows to the game's 6 to 12.
        /// </summary>
        private void BindPackBuildPanel()
        {
            // The two build panel entries are player options through Own. Movable starts off, and
            // each tool keeps its own place once it is moved.
            CysaRa.Content.BuildPanel.Movable = Own(Config.Bind(SecQoL, "Movable build panel", false,
                "You can drag the build menu where you like, and each tool keeps its own place. On a server that controls player options, the server's value is used while you are connected."), false);
            // The lower bound equals the default, 6, so the panel can only grow. BepInEx loads a
            // saved 4 as 6 and a saved 20 as 12.
            CysaRa.Content.BuildPanel.Rows = Own(Config.Bind(SecQoL, "Build panel rows", 6, new ConfigDescription(
                "How many rows of pieces the build menu shows; the game shows 6. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<int>(6, 12))), 6);
        }

        /// <summary>Binds the build sites.</summary>
        private void BindPackBuildSites()
        {
            // One server switch adds both hut and wall sites; neither can be turned on alone here.
            CysaRa.Content.BuildSites.Enabled = Bind(SecBuild, "Build sites", false,
                "Adds hut and wall sites: someone stakes one out, anyone can bring materials to it and help build it, and it becomes a real building. This is a server setting.");
        }

        /// <summary>Binds the support readout, the key HookGate names.</summary>
        private void BindPackBuildSupportReadout()
        {
            // A player option through Own, starting off, so support numbers show only for players
            // who ask for them.
            CysaRa.Content.BuildSupportReadout.Shown = Own(Config.Bind(SecBuild, "Support numbers while building", false,
                "Shows a piece's structural support as a number while you build. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the build undo key.</summary>
        private void BindPackBuildUndo()
        {
            // Starts Empty like the other keys. By its text, one press takes back a whole drag,
            // however many pieces it laid.
            CysaRa.Content.BuildUndo.Key = Config.Bind(SecBuild, "Build undo key", KeyboardShortcut.Empty,
                "Press it to take back your last drag to build, however many pieces it laid, or your last move of a piece. Needs Drag to build or Grab and glue. Empty turns the key off.");
        }

        /// <summary>Binds the Building skill, decided by the host.</summary>
        private void BindPackBuildingSkill()
        {
            // One switch covers piece health, stamina cost and repair reach. There are no separate
            // numbers for them here.
            CysaRa.Content.BuildingSkill.Enabled = Bind(SecBuild, "Building skill", false,
                "Adds the Building skill: pieces you place get more health with your level, building costs less stamina and repairs reach further. This is a server setting.");
        }

        /// <summary>Binds the items kept off the body, beside Carried weapons on the body.</summary>
        private void BindPackCarriedOnBody()
        {
            // A player option holding a comma-split string of item names or kinds. Both the
            // default and the Own fallback are empty, which leaves nothing off the body.
            CysaRa.Content.CarriedOnBody.LeftOff = Own(Config.Bind(SecQoL, "Carried weapons left off the body", "",
                "Items that Carried weapons on the body leaves off your character, split by commas: item names, or kinds such as tool, pickaxe or fishing. Empty leaves nothing off. On a server that controls player options, the server's value is used while you are connected."), "");
        }

        /// <summary>Binds cartography travel, the key HookGate names.</summary>
        private void BindPackCartoTravel()
        {
            // Travel here costs one way stone, per its text. No entry here sets that price.
            CysaRa.Content.CartoTravel.Enabled = Bind(SecWorld, "Cartography travel", false,
                "Trophies upgrade the cartography table tier by tier, and using the table while holding the alternate place key opens the map to pick a spot and travel there for one way stone. This is a server setting.");
        }

        /// <summary>
        /// Binds the cave dust, the key the fix pilot names; readers hold it to 0 to 1 and take 1
        /// when unbound.
        /// </summary>
        private void BindPackCaveDust()
        {
            // A float from 0 to 1 with default 1, the game's own, so it can only thin the dust,
            // never add to it. It is a server setting even though it changes only what each player
            // sees.
            CysaRa.Content.CaveDust.Amount = Range(SecQoL, "Cave dust and haze", 1f, 0f, 1f,
                "How much of the dust, fog and haze in caves is shown, from 1, the game's own, to 0, none. This is a server setting.");
        }

        /// <summary>Binds the chair guard, the key HookGate names.</summary>
        private void BindPackChairGuard()
        {
            // Its text covers both sides of sitting: hits knock you out of the chair, and standing
            // puts you on a clear spot by it.
            CysaRa.Content.ChairGuard.Enabled = Bind(SecCombat, "Chairs are no shelter", false,
                "A hostile hit that does damage or pushes knocks you out of the chair you sit on, and standing up puts you on a clear spot by the chair. This is a server setting.");
        }

        /// <summary>Binds the character importer, the key the importer pilot names.</summary>
        private void BindPackCharacterImport()
        {
            // One switch for every source it imports from. By its text, the server's record is
            // what lets an import be undone.
            CysaRa.Content.CharacterImport.Enabled = Bind(SecWorld, "Character importer", false,
                "Brings a character's progress across from Path of Valheiman, EpicMMO and the skills of mods no longer loaded; the server keeps a record so it can be undone. This is a server setting.");
        }

        /// <summary>Binds the better chat window, the key PersonalChoice and HookGate name.</summary>
        private void BindPackChatWindow()
        {
            // Needs Move HUD pieces, bound elsewhere. It is a player option through Own, starting
            // off.
            CysaRa.Content.ChatWindow.Enabled = Own(Config.Bind(SecQoL, "Better chat window", false,
                "The chat window becomes a piece of the HUD layout that you can move and scale. Needs Move HUD pieces. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds chest names and colours; the switches are the keys the pilots and HookGate name.</summary>
        private void BindPackChestNames()
        {
            // Names and colours each pair a server switch with a local key, and both keys start
            // Empty. A host turning on names alone changes nothing for a player who has set no
            // key.
            CysaRa.Content.ChestNames.Enabled = Bind(SecChests, "Chest names", false,
                "Chests can be given a name of their own with Chest name key, shown in place of the usual one. Needs Chest name key set, as it is empty at first. This is a server setting.");
            CysaRa.Content.ChestNames.Key = Config.Bind(SecChests, "Chest name key", KeyboardShortcut.Empty,
                "Press it while you look at a chest to name it. Needs Chest names. Empty turns the key off.");
            // By its text the colour is kept on the chest itself, so it travels with the chest,
            // not with the player who set it.
            CysaRa.Content.ChestNames.Colours = Bind(SecChests, "Chest name colours", false,
                "A chest's name can be given a colour, kept on the chest itself and shown when you look at the chest and on its panel. Needs Chest colour key set, as it is empty at first. This is a server setting.");
            CysaRa.Content.ChestNames.ColourKey = Config.Bind(SecChests, "Chest colour key", KeyboardShortcut.Empty,
                "Press it while you look at a chest to change the colour of its name. Needs Chest name colours. Empty turns the key off.");
        }

        /// <summary>Binds the chest snap points' player option, beside Chest snap points.</summary>
        private void BindPackChestSnapPoints()
        {
            // Needs Chest snap points, bound elsewhere. With this on, a held chest snaps only to
            // other chests.
            CysaRa.Content.ChestSnapPoints.OnlyChests = Own(Config.Bind(SecChests, "Chests sit on the floor", false,
                "A chest in your hand snaps only to the snap points of another chest, so it sits on the floor instead of on the snap points of floors and walls. Needs Chest snap points. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the chest trails, the key ChestTrails names.</summary>
        private void BindPackChestTrails()
        {
            // Bare Config.Bind, local to each player. The cap of 24 chests lives only in the text,
            // and no entry here sets it.
            CysaRa.Content.ChestTrails.Enabled = Config.Bind(SecQoL, "Show chests used for crafting", false,
                "Draws a line from the crafting station you use to each nearby chest crafting can take from, at most 24: gold when it holds something the selected recipe needs. Needs Craft from nearby chests.");
        }

        /// <summary>
        /// Binds the coin wallet, the key the wallet pilots name. An unbound weight switch counts
        /// as on.
        /// </summary>
        private void BindPackCoinWallet()
        {
            // The wallet switch and the weight switch are independent. Weightless coins work with
            // the wallet off, per its text.
            CysaRa.Content.CoinWallet.Enabled = Bind("9 - Crafting and inventory", "Coin wallet", false,
                "Coins you pick up go into a wallet instead of your bag, and traders are paid from it. This is a server setting.");
            // The only entry bound through the Bind helper in this file that starts true, so coins
            // weigh nothing unless a host turns it off.
            CysaRa.Content.CoinWallet.Weightless = Bind("9 - Crafting and inventory", "Coins weigh nothing", true,
                "Coins weigh nothing, in the bag as in the wallet, whether Coin wallet is on or not. This is a server setting.");
        }

        /// <summary>
        /// Binds the blows that smash the area, the key HookGate names. Readers hold the share to
        /// 0.1 to 2 and take 0.5 when unbound.
        /// </summary>
        private void BindPackCollateral()
        {
            CysaRa.Content.Collateral.Enabled = Bind(SecCombat, "Trolls and bosses smash the area", false,
                "A troll's or a boss's blow also hits the built pieces and standing trees in front of it; anything inside an active ward is left alone. This is a server setting.");
            // A float from 0.1 to 2, default 0.5. Worked: a troll blow of 100 deals 50 to each
            // piece and tree in front of it at the default, and 200 at the top. Anything inside an
            // active ward takes none.
            CysaRa.Content.Collateral.Share = Range(SecCombat, "Trolls and bosses smash damage share", 0.5f, 0.1f, 2f,
                "How much of the blow's damage the pieces and trees around take, from a tenth to twice. Needs Trolls and bosses smash the area. This is a server setting.");
        }

        /// <summary>
        /// Binds the skill driven combat tweaks; the dodge and block keys are the ones Step aside
        /// names.
        /// </summary>
        private void BindPackCombatSkills()
        {
            // The dodge and sneak bonuses sit under "0 - Features", while Reliable block uses
            // SecCombat. These are three independent server switches.
            CysaRa.Content.CombatSkills.DodgeEnabled = Bind("0 - Features", "Dodge skill bonuses", false,
                "Dodging costs less stamina, and with Double tap to dodge on the double tap waits a little longer, as your Dodge skill rises. This is a server setting.");
            CysaRa.Content.CombatSkills.SneakEnabled = Bind("0 - Features", "Sneak skill bonuses", false,
                "You crouch walk faster as your Sneak skill rises, more so with a bow, crossbow, spear or knife while the Hunting skill is on. This is a server setting.");
            // By its text, a blocked hit that would stagger you is held only while stamina
            // remains. It does not say what happens once stamina runs out.
            CysaRa.Content.CombatSkills.ReliableBlock = Bind(SecCombat, "Reliable block", false,
                "A blocked hit that would stagger you is held as long as you still have stamina. This is a server setting.");
        }

        /// <summary>
        /// Binds the combat options; the damage numbers key is the one PersonalChoice names.
        /// Readers hold knockback to 0 to 2 and the damage to pieces to 0 to 1.
        /// </summary>
        private void BindPackCombatTweaks()
        {
            // The choices are Everyone, Mine and None, and Everyone is the default and the Own
            // fallback. BepInEx's list check turns a saved value not in the list into Everyone.
            CysaRa.Content.CombatTweaks.DamageNumbers = Own(Config.Bind(SecCombat, "Damage numbers", "Everyone", new ConfigDescription(
                "Which damage numbers you see: Everyone's, as in the game, only Mine, the hits you deal and take, or None. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("Everyone", "Mine", "None"))), "Everyone");
            // Players and creatures each get their own multiplier, both floats from 0 to 2,
            // default 1. At 0 hits push nothing, and at 2 twice as far.
            CysaRa.Content.CombatTweaks.KnockbackOnPlayers = Range(SecCombat, "Knockback on players multiplier", 1f, 0f, 2f,
                "Multiplies how far hits push players back: 0 takes knockback away, 2 doubles it. 1 is the game's own. This is a server setting.");
            CysaRa.Content.CombatTweaks.KnockbackOnCreatures = Range(SecCombat, "Knockback on creatures multiplier", 1f, 0f, 2f,
                "Multiplies how far hits push creatures back: 0 takes knockback away, 2 doubles it. 1 is the game's own. This is a server setting.");
            // Bare fists and fist weapons are treated alike. It spares built pieces, tames and
            // companions, but not other creatures.
            CysaRa.Content.CombatTweaks.FistsSpareYourThings = Own(Config.Bind(SecCombat, "Fists spare your things", false,
                "Your unarmed hits, bare fists and fist weapons alike, do no damage to built pieces, tamed creatures or companions. On a server that controls player options, the server's value is used while you are connected."), false);
            // A player option clamped to 0 to 1. Worked: at 0.25, a hit that would do 100 to a
            // built piece does 25, and at 0 none.
            CysaRa.Content.CombatTweaks.PieceDamage = Own(Config.Bind(SecCombat, "Your damage to built pieces", 1f, new ConfigDescription(
                "The share of your damage that pieces players built take from you, from 1, all of it as in the game, to 0, none. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 1f))), 1f);
        }

        /// <summary>
        /// Binds companion armour, the key HookGate names. Readers hold the strength to 10 to 100
        /// percent and take 50 when unbound.
        /// </summary>
        private void BindPackCompanionArmour()
        {
            CysaRa.Content.CompanionArmour.Enabled = Bind(SecContent, "Companion armour protects", false,
                "The armour a companion wears takes a share off the hits it takes, after its resistances. This is a server setting.");
            // Int percent from 10 to 100, default 50. It applies after the companion's
            // resistances, so at 50 only half its worn armour counts against what gets through
            // them.
            CysaRa.Content.CompanionArmour.Strength = Range(SecContent, "Companion armour strength", 50, 10, 100,
                "The share of its worn armour, in percent, that counts against the hits a companion takes, the way your armour counts against yours. Needs Companion armour protects. This is a server setting.");
        }

        /// <summary>
        /// Binds the barracks; the house rule is the key the pilots name. Readers hold the
        /// companions per house to 1 to 10 and take 2 when unbound.
        /// </summary>
        private void BindPackCompanionBarracks()
        {
            // The small barracks and the rack are separate switches, each adding one way to house
            // companions. The house rule below counts whichever are built.
            CysaRa.Content.CompanionBarracks.SmallAllowed = Bind(SecContent, "Small barracks", false,
                "Adds the small barracks, a bed that houses companions. Needs Companions. This is a server setting.");
            CysaRa.Content.CompanionBarracks.RackAllowed = Bind(SecContent, "Barracks rack", false,
                "Adds the barracks rack, a weapon rack that houses companions. Needs Companions. This is a server setting.");
            CysaRa.Content.CompanionBarracks.NeedsHouse = Bind(SecContent, "Companions need a barracks", false,
                "A household can only keep as many companions as its barracks house. Needs Companions. This is a server setting.");
            // Int from 1 to 10, default 2. Worked: with the house rule on and two barracks built,
            // a household keeps up to 4 companions, never more than Companions per player.
            CysaRa.Content.CompanionBarracks.PerHouse = Range(SecContent, "Companions per barracks", 2, 1, 10,
                "How many companions each barracks houses; a household never keeps more than Companions per player. Needs Companions and Companions need a barracks. This is a server setting.");
        }

        /// <summary>Binds companions resting in beds, the key HookGate and the class name.</summary>
        private void BindPackCompanionBedRest()
        {
            // By its text, food, a healer and a level up still heal a companion away from a bed.
            // Only regeneration stops.
            CysaRa.Content.CompanionBedRest.NeedsBed = Bind(SecContent, "Companions rest in beds", false,
                "Companions only regenerate by a bed, a stone work marker or a small barracks; away from one they do not regenerate, though what they eat, a healer companion and a level up still heal them. This is a server setting.");
        }

        /// <summary>Binds changing a companion's body.</summary>
        private void BindPackCompanionBodySwap()
        {
            CysaRa.Content.CompanionBodySwap.Enabled = Bind(SecContent, "Companion body swap", false,
                "A companion's body can be changed from its own menu, keeping everything stored for it. This is a server setting.");
        }

        /// <summary>
        /// Binds what builders, gardeners and cooks may use. Readers hold the garden sign reach to
        /// 8 to 64 metres and take 16 when unbound.
        /// </summary>
        private void BindPackCompanionOptions()
        {
            // Builders still keep fires fuelled with this on. Kilns are loaded only with Builders
            // load kilns also on.
            CysaRa.Content.CompanionOptions.BuildersOnlyKilns = Bind(SecContent, "Builders only load kilns", false,
                "Builder companions load only kilns, and those only with Builders load kilns on, leaving smelters, furnaces and the other such stations alone; they still keep fires fuelled. This is a server setting.");
            CysaRa.Content.CompanionOptions.GardenersChestSeedsOnly = Bind(SecContent, "Gardeners plant only chest seeds", false,
                "Gardener companions leave the seeds in their own bag, and plant from the chests within Garden sign reach of their garden, or from seed dropped where they replant. Needs Companion jobs and Companions. This is a server setting.");
            // Alchemists are held by the same rule only while Alchemist job is on. Chests named
            // for an item count along with food and meat barrels.
            CysaRa.Content.CompanionOptions.CooksFoodBarrelsOnly = Bind(SecContent, "Cooks use only food barrels", false,
                "Cook companions, and alchemist companions with Alchemist job on, take what they cook and brew with, beyond what they carry, only from food and meat barrels or from a chest named for that item. Needs Companion jobs and Companions. This is a server setting.");
            // A float from 8 to 64 metres, default 16. It sets both the tended ground and the
            // reach for seed chests, so changing it moves both.
            CysaRa.Content.CompanionOptions.GardenSignReach = Range(SecContent, "Garden sign reach", 16f, 8f, 64f,
                "How far, in metres, a garden sign marks the ground a gardener companion tends, and the chests it takes seeds from. Needs Companion jobs and Companions. This is a server setting.");
        }

        /// <summary>
        /// Binds every per-player companion setting, with the keys PersonalChoice names. A reach
        /// of 0 leaves the server's own; the follow distance is held to 2 to 20 metres and the
        /// retreat to 0 to 1.
        /// </summary>
        private void BindPackCompanionPrefs()
        {
            // CompanionPrefs.DefaultFollow serves as both the bound default and the Own fallback,
            // so the two cannot drift apart. The value is clamped to 2 to 20 metres by the range.
            CysaRa.Content.CompanionPrefs.FollowDistance = Own(Config.Bind(SecContent, "Companion follow distance", CysaRa.Content.CompanionPrefs.DefaultFollow, new ConfigDescription(
                "How far behind you, in metres, your companions follow. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(2f, 20f))), CysaRa.Content.CompanionPrefs.DefaultFollow);
            // The reach entries start at 0, which means keep the server's or built-in reach, and
            // each can only pull it in. None of these reach entries carries a range in its
            // binding.
            CysaRa.Content.CompanionPrefs.WorkReach = Own(Config.Bind(SecContent, "Companion work reach", 0f,
                "How far, in metres, your gatherer and builder companions go for their work; it can only bring their reach in, Builder work range for builders and 20 metres for gatherers. 0 keeps it. On a server that controls player options, the server's value is used while you are connected."), 0f);
            CysaRa.Content.CompanionPrefs.ChestReach = Own(Config.Bind(SecContent, "Companion chest reach", 0f,
                "How far from home, in metres, your gatherer companions look for a chest to carry what they gathered to; it can only bring the server's reach in. 0 keeps the server's. On a server that controls player options, the server's value is used while you are connected."), 0f);
            CysaRa.Content.CompanionPrefs.GuardReach = Own(Config.Bind(SecContent, "Companion guard radius", 0f,
                "How far, in metres, your guarding companions watch around their post; it can only bring the server's radius in. 0 keeps the server's. Needs Guard patrols, Companion jobs and Companions. On a server that controls player options, the server's value is used while you are connected."), 0f);
            // By its text, this never brings the reach below 15 metres, and does nothing while the
            // server's Companion recall distance is 0.
            CysaRa.Content.CompanionPrefs.RecallReach = Own(Config.Bind(SecContent, "Companion recall reach", 0f,
                "How far from you, in metres, your companions come through a portal with you; it can only bring the server's Companion recall distance in, never below 15 m, and does nothing while that is 0. 0 keeps the server's. On a server that controls player options, the server's value is used while you are connected."), 0f);
            // Clamped to 0 to 1. Worked: at 0.25 a companion draws back at a quarter of its
            // health, while 0 keeps the server's value instead of meaning never.
            CysaRa.Content.CompanionPrefs.RetreatAt = Own(Config.Bind(SecContent, "Companion retreat at", 0f, new ConfigDescription(
                "The share of its health, from 0 to 1, at which your companion draws back from a fight. 0 keeps the server's. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 1f))), 0f);
            CysaRa.Content.CompanionPrefs.FeederReach = Own(Config.Bind(SecContent, "Companion feeder reach", 0f,
                "How far, in metres, your companions that are not following you go to a feeder; it can only bring the server's reach in. 0 keeps the server's. On a server that controls player options, the server's value is used while you are connected."), 0f);
            // The default, the Own fallback and the list all come from the FightChoices array, and
            // the default is its first entry. A saved choice outside that array is turned back
            // into the first.
            CysaRa.Content.CompanionPrefs.FightChoice = Own(Config.Bind(SecContent, "Companion fighters take on", CysaRa.Content.CompanionPrefs.FightChoices[0], new ConfigDescription(
                "What your companions that follow you go for when they have no foe: what goes for you and them, or anything close to you, within their alert range of you. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>(CysaRa.Content.CompanionPrefs.FightChoices))), CysaRa.Content.CompanionPrefs.FightChoices[0]);
            // Built like the fight choice, on the EatChoices array and its first entry.
            CysaRa.Content.CompanionPrefs.EatChoice = Own(Config.Bind(SecContent, "Companion meals", CysaRa.Content.CompanionPrefs.EatChoices[0], new ConfigDescription(
                "When your companions go to a feeder to eat: when they have no meal in them, or when they are hurt and a meal is missing or half gone; or whenever a meal is missing or half gone, to keep them fed. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>(CysaRa.Content.CompanionPrefs.EatChoices))), CysaRa.Content.CompanionPrefs.EatChoices[0]);
            CysaRa.Content.CompanionPrefs.SleepAtNight = Own(Config.Bind(SecContent, "Companions sleep at night", false,
                "At night your companions that follow nobody and have no job or duty leave their work and go to the bed near their home, or home when no bed is near. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.CompanionPrefs.Quiet = Own(Config.Bind(SecContent, "Your companions keep quiet", false,
                "Your companions do not talk. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.CompanionPrefs.OnlyGiven = Own(Config.Bind(SecContent, "Companions wear only what you give", false,
                "Your companions wear only the gear you give them, and never pick up better gear themselves. Needs Companions. On a server that controls player options, the server's value is used while you are connected."), false);
            // Companion and tame nameplates share the PlateChoices array and both default to its
            // first entry. Their texts place it within 30 metres.
            CysaRa.Content.CompanionPrefs.CompanionPlates = Own(Config.Bind(SecContent, "Companion nameplates", CysaRa.Content.CompanionPrefs.PlateChoices[0], new ConfigDescription(
                "When companions' nameplates show, other players' companions as well as yours: as in the game, always within 30 m of you, or never. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>(CysaRa.Content.CompanionPrefs.PlateChoices))), CysaRa.Content.CompanionPrefs.PlateChoices[0]);
            CysaRa.Content.CompanionPrefs.TamePlates = Own(Config.Bind(SecContent, "Tame nameplates", CysaRa.Content.CompanionPrefs.PlateChoices[0], new ConfigDescription(
                "When the nameplates of other tamed creatures show: as in the game, always within 30 m of you, or never. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>(CysaRa.Content.CompanionPrefs.PlateChoices))), CysaRa.Content.CompanionPrefs.PlateChoices[0]);
            // Starts at 0, which keeps the server's Lead tames radius. It needs that radius above
            // 0 too, since this can only pull it in.
            CysaRa.Content.CompanionPrefs.LeadReach = Own(Config.Bind(SecContent, "Your lead tames radius", 0f,
                "How far, in metres, the Lead tames key reaches for tames, whoever tamed them; it can only bring the server's Lead tames radius in. 0 keeps the server's. Needs Lead tames radius above 0. On a server that controls player options, the server's value is used while you are connected."), 0f);
        }

        /// <summary>Binds keeping smoke off companions, the key HookGate names.</summary>
        private void BindPackCompanionSmoke()
        {
            // By its text, it spares only barracks companions. Players and other creatures still
            // take smoke damage.
            CysaRa.Content.CompanionSmoke.Enabled = Bind(SecContent, "Companions shrug off smoke", false,
                "Smoke does not hurt the barracks companions; players and other creatures are untouched. This is a server setting.");
        }

        /// <summary>Binds the barracks steward.</summary>
        private void BindPackCompanionSteward()
        {
            // The steward houses companions like a barracks, so he counts toward what a household
            // may keep when Companions need a barracks is on.
            CysaRa.Content.CompanionSteward.Allowed = Bind(SecContent, "Barracks steward", false,
                "Adds the barracks steward, a viking built with the hammer who stands where he was placed and houses companions like a barracks; talk to him to see them. Needs Companions. This is a server setting.");
        }

        /// <summary>Binds unarming companions; the switch is the key HookGate names.</summary>
        private void BindPackCompanionUnarm()
        {
            // The switch is a server setting, and the key is local and starts Empty. Its text has
            // one key cycle through weapons, gear and fetching back.
            CysaRa.Content.CompanionUnarm.Allowed = Bind(SecContent, "Companions can be unarmed", false,
                "A key puts your own companion's weapons away, then its gear, and fetches them back. Needs Companions, and Companion unarm key set, as it is empty at first. This is a server setting.");
            CysaRa.Content.CompanionUnarm.Key = Config.Bind(SecContent, "Companion unarm key", KeyboardShortcut.Empty,
                "Press it while you look at your companion to put its weapons away, then its gear, then fetch them back. Needs Companions can be unarmed and Companions. Empty turns the key off.");
        }

        /// <summary>Binds the Cooking skill bonuses; the switch is the key Step aside names.</summary>
        private void BindPackCookingSkill()
        {
            // The three cooking entries are spread over "0 - Features", SecCraft and SecPlayer.
            // Brewing needs the bonuses switch, and the stamina entry is stronger with it on.
            CysaRa.Content.CookingSkill.Enabled = Bind("0 - Features", "Cooking skill bonuses", false,
                "Cooked food gives more health, stamina and eitr, mends faster and lasts longer as your Cooking skill rises. This is a server setting.");
            CysaRa.Content.CookingSkill.Fermenter = Bind(SecCraft, "Cooking skill brewing", false,
                "A fermenter filled by a good cook brews faster and gives more, and brewing raises Cooking. Needs Cooking skill bonuses. This is a server setting.");
            // By its text, any eaten food's stamina speeds stamina regeneration. Only the extra
            // for cooked food depends on Cooking skill bonuses.
            CysaRa.Content.CookingSkill.FoodRegen = Bind(SecPlayer, "Food feeds stamina regeneration", false,
                "The stamina of the food you have eaten speeds up your stamina regeneration, and cooked food more so as your Cooking skill rises, while Cooking skill bonuses is on. This is a server setting.");
        }
    }
}
