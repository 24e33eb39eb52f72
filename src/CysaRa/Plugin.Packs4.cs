// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 4).
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Creates this part's configuration entries and hands each one to a static field on a
        /// CysaRa.Content class, where that feature reads it. BindPacks4 runs one BindPack method
        /// per class, and each of those only creates entries and stores them. Entries are made
        /// either with BepInEx's Config.Bind directly or with the Bind, Range, Choice and Own
        /// helpers; the direct ones are player-side keys and looks whose text claims no server
        /// control. The only logic besides storing is a local damage kind array per boss and the
        /// Lantern Ring key loop. Packs4Inventory names the section for the durability and
        /// equipment slot entries.
        /// </summary>
        private const string Packs4Inventory = "9 - Crafting and inventory";

        /// <summary>
        /// Appended to the description of every entry this part passes through Own. It starts with
        /// a space so that it follows the sentence before it cleanly, as in "Needs Weapon readout."
        /// becoming "Needs Weapon readout. On a server that controls...". Editing it changes the
        /// help text of all of those entries at once.
        /// </summary>
        private const string Packs4OptionNote =
            " On a server that controls player options, the server's value is used while you are connected.";

        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks4()
        {
            // Each call is independent and touches only Config and its own class's fields, so the
            // order here does not matter to the values. A class whose BindPack method is not
            // listed here never gets its entries created by this part.
            BindPackCraftPreview();
            BindPackCraftReserve();
            BindPackCraftingCarts();
            BindPackCreatureBarNumbers();
            BindPackCreatureFear();
            BindPackDamageMeter();
            BindPackDeathPenalty();
            BindPackDiplomacy();
            BindPackDoorFlip();
            BindPackDragonFury();
            BindPackDrawBar();
            BindPackDurabilityLeftOut();
            BindPackEdgeWarnings();
            BindPackEpicLootTogether();
            BindPackEquipmentSlots();
            BindPackExplorationSkill();
            BindPackExtraPieces();
            BindPackExtraSnapPoints();
            BindPackFactionWar();
            BindPackFameHud();
            BindPackFarmingSkill();
            BindPackFireKeeping();
            BindPackFireReach();
            BindPackFirstPerson();
            BindPackFlyWater();
            BindPackFocusRunes();
            BindPackFollowerPass();
            BindPackFoodBarrels();
            BindPackForaging();
            BindPackForge();
            BindPackForgivingHits();
            BindPackForsakenStands();
            BindPackGlue();
            BindPackGrabCarry();
            BindPackGravejarl();
            BindPackGravejarlPowers();
            BindPackGreatTree();
            BindPackGrowTimerGate();
            BindPackGrudgeRope();
            BindPackHallStyle();
            BindPackHallowSettings();
            BindPackHammerCopy();
            BindPackHarvest();
            BindPackHerbalism();
            BindPackHerbWard();
            BindPackHoeCraft();
            BindPackHoeGrid();
            BindPackHoeHeight();
            BindPackHoeSize();
            BindPackHoeUndo();
            BindPackHonestLoot();
            BindPackHorses();
            BindPackHouseholdControl();
            BindPackHoverIcons();
            BindPackHoverSkill();
            BindPackHraevengr();
            BindPackHraevengrPowers();
            BindPackHudToggles();
            BindPackHuntingGlow();
            BindPackHuntingTracks();
            BindPackIdolDrops();
            BindPackItemBrowser();
            BindPackItemMagnet();
            BindPackJarlsBench();
            BindPackKeepGear();
            BindPackKeyActions();
            BindPackKilnWood();
            BindPackLabelStation();
            BindPackLadders();
            BindPackLanternRing();
            BindPackLanternBelt();
            BindPackLanternBody();
            BindPackLanternCalm();
            BindPackLanternCharge();
            BindPackLanternGrowth();
            BindPackLanternPowers();
            BindPackLanternTeam();
            BindPackLeapStones();
            BindPackLegendCaches();
            BindPackLegendFinds();
            BindPackLegendForms();
            BindPackLegendFx();
        }

        /// <summary>Binds the crafting item preview; the key is the one Step aside names.</summary>
        private void BindPackCraftPreview()
        {
            // Bound with Config.Bind itself rather than a helper, so this is a plain
            // ConfigEntry<bool> whose text claims no server control. In BepInEx, a second bind of
            // the same section and key hands back this entry, keeping the default and description
            // given here.
            CysaRa.Content.CraftPreview.Enabled = Config.Bind(SecQoL, "Crafting item preview", false,
                "A pane beside the crafting panel shows the item you picked to make, worn or held, before you craft it. Crafting itself does not change, and the plain crafting window leaves the pane out.");
        }

        /// <summary>
        /// Binds what crafting from nearby chests leaves behind; readers clamp the amount to 0 to
        /// 100000.
        /// </summary>
        private void BindPackCraftReserve()
        {
            // The three numbers are the default, then the bounds that match the summary's clamp
            // range. At the default of 0, crafting from nearby chests may empty them completely.
            CysaRa.Content.CraftReserve.LeaveInChests = Range(SecChests, "Crafting leaves in chests", 0, 0, 100000,
                "How many of each item crafting and building from nearby chests leave behind in the chests. 0 lets them take everything. This is a server setting.");
            // Per-item amounts win over the flat amount above. For example, with the flat amount
            // at 10 and this set to "Wood=50", crafting leaves 50 wood and 10 of every other item
            // in each chest.
            CysaRa.Content.CraftReserve.LeavePerItem = Bind(SecChests, "Crafting leaves in chests per item", "",
                "Amounts for single items that crafting and building from nearby chests leave behind, written as Name=amount and set apart by commas, such as Wood=50, Resin=20. These win over Crafting leaves in chests. Empty sets none. This is a server setting.");
        }

        /// <summary>Binds the crafting carts.</summary>
        private void BindPackCraftingCarts()
        {
            // Turning this off only removes the cart pieces from the build menu, going by the
            // text. Carts already built stay in the world and keep working, so readers cannot
            // treat off as "no carts exist".
            CysaRa.Content.CraftingCarts.Enabled = Bind(SecCraft, "Crafting carts", false,
                "Players can build workbenches, forges, black forges, cauldrons, stonecutters and artisan tables on a cart, drag them around and work from them, and the cart's hold counts toward crafting from nearby chests. Off takes them out of the build menu, but carts already built keep working. This is a server setting.");
        }

        /// <summary>
        /// Binds the numbers on creature health bars; the key is the one Step aside names, and a
        /// word other than Numbers or Percent reads as off.
        /// </summary>
        private void BindPackCreatureBarNumbers()
        {
            // The AcceptableValueList limits the stored word to Off, Numbers or Percent, and the
            // default "Off" is one of them. Any word a reader does not know is read as off.
            CysaRa.Content.CreatureBarNumbers.Mode = Config.Bind(SecQoL, "Health on creature bars", "Off",
                new ConfigDescription("Writes a creature's health on its health bar: Numbers shows its health points, Percent the share left. Off leaves the bars as the game draws them.",
                    new AcceptableValueList<string>("Off", "Numbers", "Percent")));
        }

        /// <summary>Binds creature fear; readers clamp the gap to 1 to 6 and take 2 when unbound.</summary>
        private void BindPackCreatureFear()
        {
            // The master switch for fear. The gap setting below has no effect while this is false.
            CysaRa.Content.CreatureFear.Enabled = Bind(SecCombat, "Creature fear", false,
                "Creatures that stand far enough below a player's gear tier flee instead of fighting. Bosses, tames, folk, bounties and creatures near a home never flee. Off: creatures fight as they always have. This is a server setting.");
            // The default gap is 2, within bounds of 1 and 6. Going by the text, creatures of two
            // stars or more count one tier higher, so they need a wider lead in gear before they
            // flee than an unstarred creature of the same tier.
            CysaRa.Content.CreatureFear.Gap = Range(SecCombat, "Creature fear tier gap", 2, 1, 6,
                "How many tiers the power of a player's armour and weapon must stand above a creature's own tier before it flees; creatures of two stars or more count one tier higher. Needs Creature fear. This is a server setting.");
        }

        /// <summary>Binds the damage meter.</summary>
        private void BindPackDamageMeter()
        {
            // Wrapped in Own with false, and its text ends with Packs4OptionNote. Both the key
            // entry and the sharing switch below depend on this one.
            CysaRa.Content.DamageMeter.Enabled = Own(Config.Bind(SecQoL, "Damage meter", false,
                "Keeps a record of each fight, the damage you and your pets dealt, the damage you took, what was healed and the kills, and shows it on the meter panel." + Packs4OptionNote), false);
            // KeyboardShortcut.Empty as the default means no key is set until the player picks
            // one. Until then, the panel has no key to hide or show it.
            CysaRa.Content.DamageMeter.Key = Config.Bind(SecQoL, "Damage meter key", KeyboardShortcut.Empty,
                "The key that hides and shows the damage meter panel. Needs Damage meter. Empty turns the key off.");
            // Sits under SecCombat while the meter's own switch and key sit under SecQoL. This is
            // the host-side sharing switch, so it is placed with the server's combat settings
            // rather than the player's.
            CysaRa.Content.DamageMeter.Shares = Bind(SecCombat, "Damage meter shared", false,
                "The host passes each player's damage meter totals on to players nearby or in the same party, so the meter shows the whole group. Needs Damage meter. This is a server setting.");
        }

        /// <summary>
        /// Binds the price of dying; the game's own values are 600 seconds without skill loss and
        /// a 50 second corpse run, and readers clamp the times to 0 to 3600 and the floor to 0 to 100.
        /// </summary>
        private void BindPackDeathPenalty()
        {
            // The f suffixes select the float form of Range, unlike the whole-number skill floor
            // below. The default is 600 seconds, the same as the game's, and the range is 0 to
            // 3600.
            CysaRa.Content.DeathPenalty.NoSkillLossSeconds = Range(SecPlayer, "No skill loss after death seconds", 600f, 0f, 3600f,
                "How many seconds after a death another death takes no skill. 600 is the game's own. This is a server setting.");
            // At 0 there is no corpse run at all; at 50, the default, the game's own length is
            // kept. The upper bound of 3600 matches the skill loss window above.
            CysaRa.Content.DeathPenalty.CorpseRunSeconds = Range(SecPlayer, "Corpse run seconds", 50f, 0f, 3600f,
                "How many seconds the corpse run lasts after you take back your tombstone. 0 gives no corpse run at all; 50 is the game's own. This is a server setting.");
            // An int Range from 0 to 100. At 30, a death can lower a skill at 35 only to 30, and
            // cannot lower a skill at 20 at all.
            CysaRa.Content.DeathPenalty.SkillFloor = Range(SecPlayer, "Death skill floor", 0, 0, 100,
                "The skill level a death never drops a skill below. 0 is the game's own. This is a server setting.");
        }

        /// <summary>Binds diplomacy; it also needs the factions and their fame.</summary>
        private void BindPackDiplomacy()
        {
            // Stored only as a switch. The factions and faction fame it depends on are separate
            // settings, which this part neither binds nor checks.
            CysaRa.Content.Diplomacy.Enabled = Bind(SecWorld, "Diplomacy", false,
                "Your standing with each faction goes beyond fame to trade, pacts, alliances, tribute and war, kept by the server for each character. Needs NPC factions and Faction fame. This is a server setting.");
        }

        /// <summary>Binds the door flip; the keys are the ones the door pilots name.</summary>
        private void BindPackDoorFlip()
        {
            // The flip key defaults to empty. The Hold switch below needs this key to be set
            // before it does anything.
            CysaRa.Content.DoorFlip.Key = Config.Bind(SecBuild, "Door direction key", KeyboardShortcut.Empty,
                "The key that makes the door you look at, one placed by a player, swing the other way for everyone. With Hold the door direction key, the door swings the other way only while the key is held. Empty turns the key off.");
            // Hold changes the key's meaning from a lasting flip to a flip that applies only while
            // the key is held. It is wrapped in Own, with false, like the other player options in
            // this part.
            CysaRa.Content.DoorFlip.Hold = Own(Config.Bind(SecBuild, "Hold the door direction key", false,
                "Doors you open while holding the door direction key swing the other way, and a press no longer turns a door for good. Needs Door direction key set, as it is empty at first." + Packs4OptionNote), false);
        }

        /// <summary>Binds the wild dragons' fury.</summary>
        private void BindPackDragonFury()
        {
            // A single switch for every wild dragon element. It depends on the Wild dragons
            // setting, which is bound elsewhere.
            CysaRa.Content.DragonFury.Enabled = Bind(SecWorld, "Wild dragon fury", false,
                "Wild dragons attack with a volley of elemental breath, then meteors or lightning (the swamp dragon's poison has neither), then a ring of the element's ground effects around their target, which hurt and push their foes in reach. Needs Wild dragons. This is a server setting.");
        }

        /// <summary>Binds the bow draw bar, under the key PersonalChoice names.</summary>
        private void BindPackDrawBar()
        {
            // Placed under SecCombat beside the weapon readout it depends on, rather than under
            // SecQoL.
            CysaRa.Content.DrawBar.Shown = Own(Config.Bind(SecCombat, "Weapon readout draw bar", false,
                "Shows a bar under the middle of the screen that fills while you draw a bow. Needs Weapon readout." + Packs4OptionNote), false);
        }

        /// <summary>
        /// Binds the items left out of durability changes; the keys are the names the class
        /// gives, and the items that burn out start with the ones it names.
        /// </summary>
        private void BindPackDurabilityLeftOut()
        {
            // The key comes from DurabilityLeftOut.SettingName, not a literal. Changing that
            // constant changes which config line is read, so an existing value under the old key
            // is no longer used and the default applies.
            CysaRa.Content.DurabilityLeftOut.Names = Bind(Packs4Inventory, CysaRa.Content.DurabilityLeftOut.SettingName, "",
                "Items, by prefab name, name token or name, set apart by commas, that wear at the world's own rate while held or used to attack, block, build or repair, or worn as armour a hit wears, whatever the durability multipliers say. Empty leaves none out. This is a server setting.");
            // Both the key and the default come from constants on DurabilityLeftOut. The default
            // list of burn-out items therefore lives in that class, not here.
            CysaRa.Content.DurabilityLeftOut.BurnOut = Bind(Packs4Inventory, CysaRa.Content.DurabilityLeftOut.BurnOutName, CysaRa.Content.DurabilityLeftOut.BurnOutDefault,
                "Items that burn out, such as torches, set apart by commas, that also wear at the world's own rate whatever the durability multipliers say. This is a server setting.");
        }

        /// <summary>Binds the screen edge warnings; the key is the one Step aside names.</summary>
        private void BindPackEdgeWarnings()
        {
            // A plain client-side switch made with Config.Bind, so each player decides for
            // themselves.
            CysaRa.Content.EdgeWarnings.Enabled = Config.Bind(SecQoL, "Screen edge warnings", false,
                "The edges of the screen pulse red when your health runs low, flash yellow when your stamina runs out and glow pale blue while you are freezing.");
        }

        /// <summary>Binds loot rarity beside Epic Loot; the key is the one the Epic Loot pilot names.</summary>
        private void BindPackEpicLootTogether()
        {
            // Bound as a server setting under SecWorld. Going by its own text, only test pilots
            // read it.
            CysaRa.Content.EpicLootTogether.Enabled = Bind(SecWorld, "Boss sets with Epic Loot", false,
                "Meant to have Loot rarity, with Epic Loot loaded, keep to boss sets and rewards instead of standing aside, and leave the rest of the loot to Epic Loot; only test pilots read the switch, so it has no effect. This is a server setting.");
        }

        /// <summary>
        /// Binds the equipment and quick slots beside the panel's own switches. "Slots unlock as
        /// you progress" is the key the slots name; readers clamp the quick slots to 0 to 6 and
        /// the misc slots to 0 to 2. The trinket slot has been on by default since 1.46.
        /// </summary>
        private void BindPackEquipmentSlots()
        {
            // Each slot switch is client-side through Own. Going by the text, each one also needs
            // the two equipment and quick slot switches, which this part does not bind.
            CysaRa.Content.EquipmentSlots.TrinketSlot = Own(Config.Bind(Packs4Inventory, "Trinket slot", true,
                "The equipment panel has a slot of its own for a trinket beside the utility slot; it needs Equipment and quick slots and Equipment and quick slots allowed. Off: a trinket is worn in the utility slot." + Packs4OptionNote), false);
            // Going by the text, this also needs the separate Ammo slot setting on top of the two
            // equipment switches.
            CysaRa.Content.EquipmentSlots.SecondAmmoSlot = Own(Config.Bind(Packs4Inventory, "Second ammo slot", false,
                "The equipment panel has a second ammo slot beside the first. Needs Ammo slot, Equipment and quick slots and Equipment and quick slots allowed." + Packs4OptionNote), false);
            // This adds a second utility slot, not a trinket slot. Both can be on at once.
            CysaRa.Content.EquipmentSlots.SecondUtilitySlot = Own(Config.Bind(Packs4Inventory, "Second utility slot", false,
                "The equipment panel has a second utility slot, so two different utility items can be worn at once. Needs Equipment and quick slots and Equipment and quick slots allowed." + Packs4OptionNote), false);
            // A ConfigDescription with an AcceptableValueRange of 0 to 6 makes BepInEx clamp the
            // stored count, and the int 0 passed to Own matches the entry's default. The six quick
            // slot keys further down map one to one onto these slots.
            CysaRa.Content.EquipmentSlots.QuickSlots = Own(Config.Bind(Packs4Inventory, "Quick slots", 0, new ConfigDescription(
                "How many quick slots the equipment panel has, each used with its own key, once that key is set, as the Quick slot keys are empty at first. 0 gives none. Needs Equipment and quick slots allowed and Equipment and quick slots." + Packs4OptionNote,
                new AcceptableValueRange<int>(0, 6))), 0);
            // Held to 0 to 2 by the AcceptableValueRange, the same way the quick slot count is
            // held to 0 to 6.
            CysaRa.Content.EquipmentSlots.MiscSlots = Own(Config.Bind(Packs4Inventory, "Misc slots", 0, new ConfigDescription(
                "How many slots the equipment panel has for trophies, fish, coins and other odds and ends. 0 gives none. Needs Equipment and quick slots and Equipment and quick slots allowed." + Packs4OptionNote,
                new AcceptableValueRange<int>(0, 2))), 0);
            // A refill draws from a matching stack in the bag. Nothing refills when no matching
            // stack is there.
            CysaRa.Content.EquipmentSlots.RefillFromBag = Own(Config.Bind(Packs4Inventory, "Refill slots from the bag", false,
                "A stack used up from a food, ammo or quick slot is filled again from a matching stack in your bag. Needs Equipment and quick slots and Equipment and quick slots allowed." + Packs4OptionNote), false);
            // Going by the text, this needs Quick slots at 1 or more, and either a quick slot key
            // set or the radial menu page, because both the keys and the count start empty or at
            // 0.
            CysaRa.Content.EquipmentSlots.QuickSwapBack = Own(Config.Bind(Packs4Inventory, "Quick slots swap back", false,
                "Using a quick slot again to put away a weapon or tool drawn from it puts back what you held before. Needs Equipment and quick slots allowed, Equipment and quick slots and Quick slots at 1 or more, and a Quick slot key set, as they are empty at first, or Radial menu page on for its quick slot buttons." + Packs4OptionNote), false);
            // The one server setting among the slot options. It gates the extra slots behind boss
            // kills, while the switches above decide which slots exist at all.
            CysaRa.Content.EquipmentSlots.UnlockAsYouProgress = Bind(Packs4Inventory, "Slots unlock as you progress", false,
                "The extra equipment slots stay shut until the boss each one waits for has fallen. Off: every slot is open from the start. Needs Equipment and quick slots allowed and Equipment and quick slots. This is a server setting.");
            // Each quick slot key is its own entry, numbered 1 to 6. A key whose number is above
            // the Quick slots count does nothing; for example, with Quick slots at 3, the key for
            // slot 4 is idle.
            CysaRa.Content.EquipmentSlots.Quick1Key = Config.Bind(Packs4Inventory, "Quick slot 1 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 1. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 1 or more.");
            // Needs Quick slots at 2 or more.
            CysaRa.Content.EquipmentSlots.Quick2Key = Config.Bind(Packs4Inventory, "Quick slot 2 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 2. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 2 or more.");
            // Needs Quick slots at 3 or more.
            CysaRa.Content.EquipmentSlots.Quick3Key = Config.Bind(Packs4Inventory, "Quick slot 3 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 3. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 3 or more.");
            // Needs Quick slots at 4 or more.
            CysaRa.Content.EquipmentSlots.Quick4Key = Config.Bind(Packs4Inventory, "Quick slot 4 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 4. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 4 or more.");
            // Needs Quick slots at 5 or more.
            CysaRa.Content.EquipmentSlots.Quick5Key = Config.Bind(Packs4Inventory, "Quick slot 5 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 5. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 5 or more.");
            // The last key. Quick slots is capped at 6, so no seventh key would ever be used.
            CysaRa.Content.EquipmentSlots.Quick6Key = Config.Bind(Packs4Inventory, "Quick slot 6 key", KeyboardShortcut.Empty,
                "The key that uses the item in quick slot 6. Empty turns the key off. Needs Equipment and quick slots allowed, Equipment and quick slots, and Quick slots at 6 or more.");
            // A key separate from the quick slot keys. It acts on every food slot at once, and
            // needs only the two equipment switches, not a quick slot count.
            CysaRa.Content.EquipmentSlots.EatFoodSlotsKey = Config.Bind(Packs4Inventory, "Eat from every food slot key", KeyboardShortcut.Empty,
                "The key that eats the food in every food slot at once. Empty turns the key off. Needs Equipment and quick slots allowed and Equipment and quick slots.");
        }

        /// <summary>
        /// Binds the Exploration skill; the key is the one Hook gate names, and the skill also
        /// needs its skills pack switch.
        /// </summary>
        private void BindPackExplorationSkill()
        {
            // Turns the skill itself on. The sight setting below only shapes how far the map
            // reveal reaches.
            CysaRa.Content.ExplorationSkill.Enabled = Bind(SecPlayer, "Exploration skill", false,
                "Adds the Exploration skill, which rises as you find new ground and gives more speed and a wider map reveal. This is a server setting.");
            // When off, the reveal is a plain ring. When on, light, weather, height and nearby
            // trees shape how far it reaches.
            CysaRa.Content.ExplorationSkill.Sight = Bind(SecPlayer, "Exploration skill sight", false,
                "How far the map reveals around you also follows the light, the weather, your height and the trees around you. Off: the reveal is a plain ring. This is a server setting.");
        }

        /// <summary>Binds the extra building pieces.</summary>
        private void BindPackExtraPieces()
        {
            // A server switch for the added darkwood and tilted flametal pieces.
            CysaRa.Content.ExtraPieces.Enabled = Bind(SecBuild, "Extra building pieces", false,
                "Adds building pieces made from the game's own: darkwood walls, floors and stairs, and flametal pillars tilted at about 26, 45 and 63 degrees. This is a server setting.");
        }

        /// <summary>Binds the snap points on fence ends beside Extra snap points mode.</summary>
        private void BindPackExtraSnapPoints()
        {
            // Only pieces that have fewer than two snap points of their own get the corner points.
            // Pieces that already have two or more are left as the game made them.
            CysaRa.Content.ExtraSnapPoints.FenceSnaps = Own(Config.Bind(SecBuild, "Fence snap points", false,
                "Fences, stakes and palisades with fewer than two snap points of their own get snap points at the four corners of their ends, so a panel can be set between two ends." + Packs4OptionNote), false);
        }

        /// <summary>Binds the war between the factions; it also needs the villages and the factions.</summary>
        private void BindPackFactionWar()
        {
            // Needs the Village and NPC factions settings, going by the text.
            CysaRa.Content.FactionWar.Enabled = Bind(SecWorld, "Faction war", false,
                "The factions fight over the villages: each side holds villages, plans pushes against the others, wins influence through the folk and takes tribute at its banners. Needs Village and NPC factions. This is a server setting.");
            // Night guards need More factions as well, on top of what Faction war needs. It is
            // still stored as its own switch.
            CysaRa.Content.FactionWar.Turning = Bind(SecWorld, "Faction war night guards", false,
                "The folk of villages held by the wolves turn into guards at night. Needs More factions, NPC factions and Village. This is a server setting.");
        }

        /// <summary>Binds the fame readout's own switch; on hides it.</summary>
        private void BindPackFameHud()
        {
            // The sense is reversed compared with most switches here: true hides the fame line and
            // false shows it.
            CysaRa.Content.FameHud.Hidden = Own(Config.Bind(SecQoL, "Hide fame bar", false,
                "Hides the line at the top left that shows your fame and reputation while NPC factions and Faction fame are on." + Packs4OptionNote), false);
        }

        /// <summary>Binds the Farming skill.</summary>
        private void BindPackFarmingSkill()
        {
            // One switch covers faster growth, the extra crop chance and the wider bulk harvest
            // reach. The last of these applies only while Bulk harvest is on.
            CysaRa.Content.FarmingSkill.Enabled = Bind(SecPlayer, "Farming skill", false,
                "Gives the game's own Farming skill more to do: planting and picking crops train it further, and with it what you plant grows faster, crops you pick may give one more and, with Bulk harvest on, your bulk harvest reaches further. This is a server setting.");
        }

        /// <summary>
        /// Binds the timed torches. The keys are the ones the torch pilot names; readers clamp the
        /// lighting hour to 14 to 22 and the going out hour to 2 to 10.
        /// </summary>
        private void BindPackFireKeeping()
        {
            // The three words, spaces included, are the values stored in the file. "In the dark"
            // also covers weather that is always dark, which "At night" does not.
            CysaRa.Content.FireKeeping.TimedTorches = Choice(SecCraft, "Timed torches", "Off", new[] { "Off", "At night", "In the dark" },
                "Torches, sconces, braziers, candles and jack-o-turnips burn only At night, or In the dark, which also lights them in weather that is always dark, and rest the rest of the time without using fuel. Off: they burn as in the game, unless Timed torches per light gives one its own. This is a server setting.");
            // The default comes from FireKeeping.DuskHour, and the bounds are 14 to 22. Because
            // this range never overlaps the going out range of 2 to 10, the burning window always
            // crosses midnight. For example, lighting at 20 and going out at 4 gives eight hours
            // of light.
            CysaRa.Content.FireKeeping.LightAt = Range(SecCraft, "Timed torches light at", CysaRa.Content.FireKeeping.DuskHour, 14, 22,
                "The hour timed torches light at. At 18, with going out at 6, they follow the game's own night. Needs Timed torches other than Off, or a light set to burn at night or in the dark with Timed torches per light. This is a server setting.");
            // The default comes from FireKeeping.DawnHour. Together with lighting at 18, going out
            // at 6 follows the game's own night.
            CysaRa.Content.FireKeeping.OutAt = Range(SecCraft, "Timed torches go out at", CysaRa.Content.FireKeeping.DawnHour, 2, 10,
                "The hour timed torches go out at. Needs Timed torches other than Off, or a light set to burn at night or in the dark with Timed torches per light. This is a server setting.");
            // Unlike timed torches, this has no schedule. Fuelled cooking stations are simply kept
            // full.
            CysaRa.Content.FireKeeping.OvenFuel = Bind(SecCraft, "Ovens never run out of fuel", false,
                "Ovens and other cooking stations that use fuel are kept full, so they never go out. This is a server setting.");
        }

        /// <summary>Binds the reach of a fire's warmth; readers clamp it to 1 to 5.</summary>
        private void BindPackFireReach()
        {
            // The lower bound of 1 means the warm ring can only grow, never shrink. At 2, a fire
            // warms twice as far as the game's own ring.
            CysaRa.Content.FireReach.Multiplier = Range(SecCraft, "Fire warmth reach multiplier", 1f, 1f, 5f,
                "How far a fire warms you, as a multiple of the game's own ring. 1 is the game's own. This is a server setting.");
        }

        /// <summary>Binds first person; the head height is read by nothing and is left unbound.</summary>
        private void BindPackFirstPerson()
        {
            // Client-side through Own. It takes effect when the camera is scrolled all the way in.
            CysaRa.Content.FirstPerson.Enabled = Own(Config.Bind(SecQoL, "First person view", false,
                "Scrolling the camera all the way in puts the view behind your own eyes, with your head hidden while it is there." + Packs4OptionNote), false);
        }

        /// <summary>Binds the clear view under water while flying.</summary>
        private void BindPackFlyWater()
        {
            // This only matters while flying in debug mode, going by the text.
            CysaRa.Content.FlyWater.Setting = Own(Config.Bind(SecPlayer, "See underwater while flying", false,
                "Thins the fog under water while you fly in debug mode, so you can see where you go." + Packs4OptionNote), false);
        }

        /// <summary>Binds the focus runes; readers clamp the stone cost to 1 to 99 and take 8 when unbound.</summary>
        private void BindPackFocusRunes()
        {
            // Needs Enchanting, Loot rarity and Spell marks, none of which are bound in this part.
            CysaRa.Content.FocusRunes.Enabled = Bind(SecWorld, "Focus runes", false,
                "The enchanting table can make focus runes, each tied to one spell. Needs Enchanting, Loot rarity and Spell marks. This is a server setting.");
            // The default of 8 stones is within 1 to 99. The cost is fixed once as each game
            // starts, so changing it mid-session or through a server does not reprice the runes.
            CysaRa.Content.FocusRunes.StoneCost = Range(SecWorld, "Focus rune stone cost", 8, 1, 99,
                "How many runestones each focus rune costs, beside its own ingredient. Needs Focus runes, Enchanting, Loot rarity and Spell marks. The cost is set once as each game starts, from that game's own value, so a server's value does not change it.");
        }

        /// <summary>Binds walking through your followers; the key is the one the ride pilot names.</summary>
        private void BindPackFollowerPass()
        {
            // A server switch covering both tames and companions that follow the player.
            CysaRa.Content.FollowerPass.Enabled = Bind(SecQoL, "Walk through your followers", false,
                "Tames and companions following you no longer block your way; you walk through them. This is a server setting.");
        }

        /// <summary>Binds the food barrels; the key is the one the memory pilot names.</summary>
        private void BindPackFoodBarrels()
        {
            // The section is the literal "0 - Features", not a shared constant. The same literal
            // is repeated in several methods below, so renaming that section means editing each of
            // them.
            CysaRa.Content.FoodBarrels.Enabled = Bind("0 - Features", "Food barrels", false,
                "Adds a seed barrel that takes only seeds, a meat barrel that takes only raw meat and fish, and a food barrel that takes any food or produce, seeds and meat too. This is a server setting.");
            // A separate switch from the food barrels. Either kind of barrel can be added without
            // the other.
            CysaRa.Content.FoodBarrels.MeadsEnabled = Bind("0 - Features", "Mead barrels", false,
                "Adds barrels that take only mead bases, and barrels that take only drinks. This is a server setting.");
        }

        /// <summary>Binds the wild herbs and mushrooms.</summary>
        private void BindPackForaging()
        {
            // A single server switch for all four wild herbs and mushrooms.
            CysaRa.Content.Foraging.Enabled = Bind(SecWorld, "Foraging", false,
                "Four Norse mushrooms and herbs grow wild in their own lands, turn up beside the game's own pickables now and then, can be planted and are sold by the Bog Witch; each gives a short effect and then an aftermath. This is a server setting.");
        }

        /// <summary>Binds the forge; "Part crafting" is the key Hook gate names for its benches.</summary>
        private void BindPackForge()
        {
            // The key is "Part crafting", although the class is named Forge. Readers that look the
            // key up by name must use that string.
            CysaRa.Content.Forge.Enabled = Bind(SecCraft, "Part crafting", false,
                "Adds a weaponsmith's bench, an armourer's bench, a carpenter's bench and a furnace to the hammer; use one of the benches to pick a design and seat materials in its slots, which change the item's numbers, some up and some down, within fixed limits from its tier in the game. This is a server setting.");
        }

        /// <summary>
        /// Binds forgiving hits; the key is the one Hook gate names. Readers clamp the window to 0
        /// to 250 milliseconds and the margin to 0 to 1 metre.
        /// </summary>
        private void BindPackForgivingHits()
        {
            // Applies only to melee swings against hostile creatures run by another machine.
            CysaRa.Content.ForgivingHits.Enabled = Bind(SecCombat, "Forgiving hits", false,
                "Your melee swings also hit a hostile creature another machine runs where it stood a moment ago, so lag does not make you miss. This is a server setting.");
            // An int Range in milliseconds, from 0 to 250. The look-back never goes further than
            // the player's ping, so with a window of 200 and a ping of 80, a swing looks 80 ms
            // back. On the host, where ping reads 0, the full window is used.
            CysaRa.Content.ForgivingHits.Window = Range(SecCombat, "Forgiving hits window", 0, 0, 250,
                "How many milliseconds back a swing may look for where its targets were, never further back than your ping; on the host, whose ping reads 0, the whole window. 0 still tries where the network last placed them, but no earlier spot. Needs Forgiving hits. This is a server setting.");
            // A float Range in metres, from 0 to 1. At 0.5, a creature is treated as half a metre
            // wider, both where it stands and where it stood a moment ago.
            CysaRa.Content.ForgivingHits.Margin = Range(SecCombat, "Forgiving hits margin", 0f, 0f, 1f,
                "How many metres wider a hostile creature another machine runs is taken to be, where it stands or where it stood a moment ago, when your swing would otherwise miss it. 0 widens nothing. Needs Forgiving hits. This is a server setting.");
        }

        /// <summary>Binds the boss powers from trophies on item stands.</summary>
        private void BindPackForsakenStands()
        {
            // Going by the text, stands that hold trophies of CysaRa's own bosses also need Boss
            // trophy powers.
            CysaRa.Content.ForsakenStands.Enabled = Bind(SecWorld, "Forsaken power stands", false,
                "Pressing use, not holding it, on an item stand a player built with one of the game's bosses' trophies on it gives you that boss's power, once the boss has fallen; the trophies of CysaRa's bosses do that only with Boss trophy powers on. This is a server setting.");
            // An extra condition on top of either stand feature. It is a separate switch.
            CysaRa.Content.ForsakenStands.NeedWorkbench = Bind(SecWorld, "Forsaken power stands need a workbench", false,
                "A trophy stand only gives a power near a workbench. Needs Forsaken power stands or Boss trophy powers. This is a server setting.");
        }

        /// <summary>
        /// Binds grab and glue; the keys and words are the ones the move pilots name. Readers
        /// clamp the reach to 4 to 64 metres.
        /// </summary>
        private void BindPackGlue()
        {
            // The key entry is bound in BindPackGrabCarry, not here. The text points players
            // there, because the key starts empty.
            CysaRa.Content.Glue.Enabled = Bind(SecBuild, "Grab and glue", false,
                "Players can pick up placed pieces and set them down elsewhere, checked by the server. Needs Grab and glue key set, as it is empty at first. This is a server setting.");
            // Glue.Own here is a member of the Glue class, not the plug-in's Own helper; the
            // qualified name keeps the two apart. All three choices come from Glue's constants, so
            // their spelling is set in that class.
            CysaRa.Content.Glue.Who = Choice(SecBuild, "Grab and glue pieces", CysaRa.Content.Glue.Own,
                new[] { CysaRa.Content.Glue.Own, CysaRa.Content.Glue.WhereYouBuild, CysaRa.Content.Glue.AdminsOnly },
                "Which pieces players may move with grab and glue: Your own pieces, Pieces where you may build, counting only pieces a player built, or none at all with Admins only. Admins may move any piece grab and glue can move, whoever built it. Needs Grab and glue. This is a server setting.");
            // The default is 32 metres, within 4 to 64. One value limits three distances: how far
            // a piece moves in one go, how far it may be from the player, and how near the player
            // must be to a contraption.
            CysaRa.Content.Glue.Reach = Range(SecBuild, "Grab and glue reach", 32f, 4f, 64f,
                "How many metres a piece may be moved in one go, and how far from you it and its new place may be; with Contraptions on, also how near you must be to a contraption to glue a part to it or take one off. Needs Grab and glue. This is a server setting.");
        }

        /// <summary>Binds the grab and glue key.</summary>
        private void BindPackGrabCarry()
        {
            // Placed in its own method and class, apart from Glue's switches, but it is the key
            // the Grab and glue text tells players to set.
            CysaRa.Content.GrabCarry.Key = Config.Bind(SecBuild, "Grab and glue key", KeyboardShortcut.Empty,
                "The key that picks up the piece the rune hand is aimed at, to carry it as the build ghost, or puts a carried piece back. Attack sets it down. Empty turns the key off. Needs Grab and glue.");
        }

        /// <summary>
        /// Binds the Gravejarl; "Gravejarl boss" is the key the Odin stones and the boss reward
        /// pilot name. Readers clamp his health to 10 to 100000, his damage to 1 to 2000, his size
        /// to 0.5 to 3, his arrival to 0 to 90 metres and the axe's share to 5 to 95, and the
        /// damage kinds follow the other bosses' lists.
        /// </summary>
        private void BindPackGravejarl()
        {
            // A local array shared by the weakness and resistance choices below. Both defaults,
            // "Spirit" and "Poison", are in it, and "None" comes first. Hraevengr keeps his own
            // copy, so editing one list does not change the other.
            string[] kinds = { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" };
            // Bound under the literal "0 - Features" section, while his tuning lives under
            // SecWorld.
            CysaRa.Content.Gravejarl.Enabled = Bind("0 - Features", "Gravejarl boss", false,
                "Adds the Gravejarl, a draugr boss with his own body and loot, called up at his altar once Bonemass has fallen; he carries his own weapons only with Gravejarl weapons on. Off, unless All CysaRa bosses is on, his altar is not placed in new land, his offering has no recipe and nothing calls him up. This is a server setting.");
            // The default health is 10000, within 10 to 100000. It is read as the game starts, so
            // a changed value applies from the next game, not the current fight.
            CysaRa.Content.Gravejarl.Health = Range(SecWorld, "Gravejarl health", 10000f, 10f, 100000f,
                "How much health the Gravejarl has. Needs Gravejarl boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The sword's damage is the base, and the other weapons scale from it. At the default
            // of 60, the grave axe hits for 81 (1.35 × 60) and the bow for 33 (0.55 × 60).
            CysaRa.Content.Gravejarl.Damage = Range(SecWorld, "Gravejarl damage", 60f, 1f, 2000f,
                "How hard the Gravejarl's sword, or his draugr weapon without Gravejarl weapons, hits; his grave axe hits 1.35 times as hard and his bow 0.55 times. Needs Gravejarl boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Size is a share of a draugr's frame, so the default of 1.1 makes him a tenth taller
            // than a draugr. Unlike health and damage, this is a server setting.
            CysaRa.Content.Gravejarl.Size = Range(SecWorld, "Gravejarl size", 1.1f, 0.5f, 3f,
                "How tall the Gravejarl stands, as a share of a draugr's frame. 1 is a draugr's own size. Needs Gravejarl boss or All CysaRa bosses. This is a server setting.");
            // The default is "Spirit", chosen from the shared kinds array. "None" adds no weakness
            // beyond what his base creature already has.
            CysaRa.Content.Gravejarl.WeakTo = Choice(SecWorld, "Gravejarl weak to", "Spirit", kinds,
                "Which kind of damage bites deeper into the Gravejarl. None adds no weakness to those of the creature he is built on, and Gravejarl shrugs off still holds. Needs Gravejarl boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // When this is the same kind as his weakness, the weakness wins. For example, setting
            // both to Spirit leaves him weak to Spirit.
            CysaRa.Content.Gravejarl.Resists = Choice(SecWorld, "Gravejarl shrugs off", "Poison", kinds,
                "Which kind of damage barely troubles the Gravejarl. Set it to the same kind as Gravejarl weak to and the weakness wins. Needs Gravejarl boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The default is 18 metres, within 0 to 90. At 0.5 or less, he rises right beside the
            // altar instead of walking in.
            CysaRa.Content.Gravejarl.Arrive = Range(SecWorld, "Gravejarl rises from", 18f, 0f, 90f,
                "How many metres from his altar the Gravejarl rises before he walks in to it. At half a metre or less he rises right beside it. Needs Gravejarl boss or All CysaRa bosses. This is a server setting.");
            // Also decides whether the grave axe exists at all. Without it, he carries copies of
            // the draugr elite's weapons instead.
            CysaRa.Content.Gravejarl.Rack = Bind(SecWorld, "Gravejarl weapons", false,
                "The Gravejarl carries his own copies of a draugr's sword and axe, the axe as his grave axe, which hits harder and is drawn only below Gravejarl grave axe health, instead of copies of the weapons of the draugr elite he is built on. Needs Gravejarl boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Needs Gravejarl weapons as well, going by the text, so turning this on alone does
            // not arm him with a bow.
            CysaRa.Content.Gravejarl.Bowman = Bind(SecWorld, "Gravejarl bow", false,
                "The Gravejarl also carries his own bow and shoots at those who keep their distance. Needs Gravejarl boss or All CysaRa bosses, and Gravejarl weapons. Whether he carries it is read as the game starts, from that game's own values, so a server's value does not change it.");
            // A percentage from 5 to 95. At the default of 50 and 10000 health, he draws the grave
            // axe once he falls below 5000.
            CysaRa.Content.Gravejarl.WoundedAt = Range(SecWorld, "Gravejarl grave axe health", 50, 5, 95,
                "The health, in percent, below which the Gravejarl draws his grave axe. Needs Gravejarl boss or All CysaRa bosses, and Gravejarl weapons. Read as the game starts, from that game's own values, so a server's value does not change it.");
        }

        /// <summary>
        /// Binds the Gravejarl's stages; readers clamp both to 5 to 95 and keep the third never
        /// above the second.
        /// </summary>
        private void BindPackGravejarlPowers()
        {
            // The default is 60 percent. With 10000 health, the second stage begins at 6000.
            CysaRa.Content.GravejarlPowers.SecondPhase = Range(SecWorld, "Gravejarl second stage health", 60, 5, 95,
                "The health, in percent, at which the Gravejarl's second stage begins. Needs Gravejarl boss or All CysaRa bosses. This is a server setting.");
            // The default is 25 percent, which is 2500 at 10000 health. Readers never let this
            // stand above the second stage, so a third stage of 70 with a second stage of 60 is
            // treated as 60.
            CysaRa.Content.GravejarlPowers.ThirdPhase = Range(SecWorld, "Gravejarl third stage health", 25, 5, 95,
                "The health, in percent, at which the Gravejarl's third stage begins. Never above the second stage. Needs Gravejarl boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>
        /// Binds the great tree. "Great tree", "Great tree map", "Great tree free undo minutes",
        /// "Great tree nodes off" and "Great tree point ceilings" are the keys the tree pilots and
        /// the admin panel name; readers clamp the rest to the ranges given here.
        /// </summary>
        private void BindPackGreatTree()
        {
            // The master switch. Every other great tree setting below also needs Upgrade tree,
            // which this part does not bind.
            CysaRa.Content.GreatTree.Enabled = Bind(SecWorld, "Great tree", false,
                "The upgrade tree becomes the great tree, whose points the server works out from your levels, the bosses beaten and your deeds, and keeps the nodes you spend them on. Needs Upgrade tree. This is a server setting.");
            // Changes only the layout, from pages to one wide map. It does not change points or
            // nodes.
            CysaRa.Content.GreatTree.MapEnabled = Bind(SecWorld, "Great tree map", false,
                "The great tree is laid out as one wide map with several starts, instead of its pages. Needs Upgrade tree and Great tree. This is a server setting.");
            // Three fixed words. Path and Stronger only change something with a server tree file
            // that defines those presets, going by the text.
            CysaRa.Content.GreatTree.Balance = Choice(SecWorld, "Great tree balance", "Vanilla", new[] { "Vanilla", "Path", "Stronger" },
                "Which balance the great tree's node values and caps follow: Vanilla as the tree is written, or the Path or Stronger preset of the tree file. The mod's own tree has no presets, so Path and Stronger change something only with a server tree file that sets them. Needs Upgrade tree and Great tree. This is a server setting.");
            // A float from 0.25 to 4. At 2, levels come twice as fast against the skill total; at
            // 0.5, half as fast.
            CysaRa.Content.GreatTree.LevelSpeed = Range(SecWorld, "Great tree level speed", 1f, 0.25f, 4f,
                "How fast great tree levels come against your skill total. 1 is the tree's own pace. Needs Upgrade tree and Great tree. This is a server setting.");
            // A comma-separated list of numbers, one for each count of bosses beaten. An empty
            // string keeps the tree's own ceilings rather than setting none.
            CysaRa.Content.GreatTree.PointCeilings = Bind(SecWorld, "Great tree point ceilings", "",
                "The most points a character may spend for each number of bosses beaten, as numbers set apart by commas, such as 15, 45, 80. Empty keeps the tree's own ceilings. Needs Upgrade tree and Great tree. This is a server setting.");
            // An int from 0 to 50. At the default of 10, three of the game's bosses beaten give 30
            // points.
            CysaRa.Content.GreatTree.PerBoss = Range(SecWorld, "Great tree points per boss", 10, 0, 50,
                "How many great tree points each of the game's bosses beaten gives. Needs Upgrade tree and Great tree. This is a server setting.");
            // Counted once per boss per character, and only for characters within 60 metres of the
            // fall. With the default of 3, all eight named bosses would give 24 points.
            CysaRa.Content.GreatTree.PerMidgardBoss = Range(SecWorld, "Great tree points per CysaRa boss", 3, 0, 20,
                "How many great tree points Mosskin, Vordr, Gravejarl, Ulfarr, Bokr, Thogn, the Red One and Hraevengr each give every character within 60 metres of their fall, each boss once for each character. Needs Upgrade tree and Great tree. This is a server setting.");
            // At 2, ten deeds are worth five points. At 0, deeds give no points.
            CysaRa.Content.GreatTree.DeedsPerPoint = Range(SecWorld, "Great tree deeds per point", 2, 0, 50,
                "How many deeds earn one great tree point. 0 gives no points for deeds. Needs Upgrade tree, Great tree, Deeds and Saga Book. This is a server setting.");
            // Acts only on floor counts already kept in the tree's records, going by the text.
            CysaRa.Content.GreatTree.FloorsPerPoint = Range(SecWorld, "Great tree tower floors per point", 10, 0, 100,
                "How many tower floors earn one great tree point. Nothing in CysaRa counts tower floors, so this acts only on floors already kept in the great tree's records. 0 gives no points for floors. Needs Upgrade tree and Great tree. This is a server setting.");
            // Caps all free points from other sources together, including the claimed points that
            // the switch below allows.
            CysaRa.Content.GreatTree.FreeCap = Range(SecWorld, "Great tree free points cap", 50, 0, 500,
                "The most free points a character can be credited from all other sources together. Needs Upgrade tree and Great tree. This is a server setting.");
            // When off, claims from add-ons are turned down. When on, they are still held to the
            // free points cap.
            CysaRa.Content.GreatTree.AcceptsImports = Bind(SecWorld, "Great tree accepts claimed points", false,
                "The server credits free points that add-ons claim for a character through CysaRa's tree API, up to Great tree free points cap; nothing in CysaRa itself claims any. Off: such claims are turned down. Needs Upgrade tree and Great tree. This is a server setting.");
            // Charged per point of the node's cost, once the free undo minutes have passed. At 5,
            // taking back a node that cost 3 points costs 15 coins.
            CysaRa.Content.GreatTree.RefundCoins = Range(SecWorld, "Great tree refund coins", 5, 0, 100,
                "How many coins taking a node back costs for each point the node cost, once its free undo minutes are over. Needs Upgrade tree and Great tree. This is a server setting.");
            // The first reset is free. Each reset after that costs this many coins, 200 by
            // default.
            CysaRa.Content.GreatTree.ResetCoins = Range(SecWorld, "Great tree reset coins", 200, 0, 5000,
                "How many coins starting the great tree over costs, after the first time, which is free. Needs Upgrade tree and Great tree. This is a server setting.");
            // At 5 minutes, a node taken at 12:00 can be taken back free until 12:05; after that,
            // the refund coins apply. At 0, every take-back costs coins.
            CysaRa.Content.GreatTree.UndoMinutes = Range(SecWorld, "Great tree free undo minutes", 5, 0, 60,
                "For how many minutes after taking a node it can be taken back for free. 0 gives no free undo. Needs Upgrade tree and Great tree. This is a server setting.");
            // Ids may name single nodes or whole clusters, pages or regions, separated by commas.
            // Empty leaves every node on.
            CysaRa.Content.GreatTree.NodesOff = Bind(SecWorld, "Great tree nodes off", "",
                "Great tree nodes the server switches off, by their ids, or every node of a cluster, page or region by its id, set apart by commas. Empty leaves every node on. Needs Upgrade tree and Great tree. This is a server setting.");
        }

        /// <summary>Binds the Farming level that growth timers need.</summary>
        private void BindPackGrowTimerGate()
        {
            // At 0, the timers show to everyone. At 40, only players with Farming 40 or more see
            // them.
            CysaRa.Content.GrowTimerGate.Level = Range(SecQoL, "Grow timers need Farming level", 0, 0, 100,
                "The Farming skill level a player needs before the timers of Show grow timers, regrowth as well as growth, show to them. 0 shows them to everyone. This is a server setting.");
        }

        /// <summary>Binds the grudge rope.</summary>
        private void BindPackGrudgeRope()
        {
            // A server switch for the grudge rope item.
            CysaRa.Content.GrudgeRope.Enabled = Bind(SecCraft, "Grudge rope", false,
                "Adds the grudge rope, which tames a wild animal by sheer stubbornness. Such a tame follows and fights beside you, but it is weaker, hits softer and now and then bites you. This is a server setting.");
        }

        /// <summary>Binds the interface style; the key and words are the ones Step aside and the crafting pilot name.</summary>
        private void BindPackHallStyle()
        {
            // The default and both allowed words come from HallStyle's constants. Renaming either
            // constant changes the stored word, and an existing file's value may no longer match.
            CysaRa.Content.HallStyle.Style = Config.Bind(SecQoL, "Interface style", CysaRa.Content.HallStyle.Classic,
                new ConfigDescription("The look of the inventory, the crafting window and the tame window: Classic is the game's own look, Hall a stone and bone one, which the crafting window leaves out while Plain crafting window is on. Hall gives way to Classic while SeneaL UI draws the interface.",
                    new AcceptableValueList<string>(CysaRa.Content.HallStyle.Classic, CysaRa.Content.HallStyle.Hall)));
        }

        /// <summary>Binds the Hallow King's night sky beside the other Hallow Hunt settings.</summary>
        private void BindPackHallowSettings()
        {
            // A server switch under SecWorld, bound here apart from the other Hallow Hunt
            // settings.
            CysaRa.Content.HallowSettings.Evernight = Bind(SecWorld, "Hallow King night sky", false,
                "While the Hallow King is up, his fight asks for a night sky of its own that this build never adds, so on its own this changes nothing. Needs Hallow Hunt on. This is a server setting.");
        }

        /// <summary>Binds copying a piece with the hammer; the key is the one Hook gate names.</summary>
        private void BindPackHammerCopy()
        {
            // The switch sits in the server's build settings, while the key below is each player's
            // own.
            CysaRa.Content.HammerCopy.Enabled = Bind(SecBuild, "Copy piece with the hammer", false,
                "Point at a placed piece and press the copy key to pick the same piece in your hammer. Needs Copy piece with the hammer key set, as it is empty at first. This is a server setting.");
            // The key starts empty, so the feature does nothing for a player until they set it.
            CysaRa.Content.HammerCopy.Key = Config.Bind(SecBuild, "Copy piece with the hammer key", KeyboardShortcut.Empty,
                "The key that picks the piece you point at in your hammer. Needs Copy piece with the hammer. Empty turns the key off.");
        }

        /// <summary>
        /// Binds bulk harvest and replanting; "Replant after harvest" is the key the farm pilot
        /// names, and readers clamp the radius to 1 to 20 metres and take 5 when unbound.
        /// </summary>
        private void BindPackHarvest()
        {
            // Bulk picking happens only while the alternate place key is held. A plain pick still
            // takes one.
            CysaRa.Content.Harvest.Bulk = Bind(SecCraft, "Bulk harvest", false,
                "Picking anything ripe, such as a crop, berries or mushrooms, or a beehive, while holding the alternate place key also picks the ripe ones around it. This is a server setting.");
            // The default is 5 metres, within 1 to 20. This is the base reach, and the Farming
            // skill's bonus is added on top.
            CysaRa.Content.Harvest.Radius = Range(SecCraft, "Bulk harvest radius", 5f, 1f, 20f,
                "How many metres around the one you pick bulk harvest reaches, before the Farming skill's bonus. Needs Bulk harvest. This is a server setting.");
            // Wrapped in Own, with SameKind as its value, the same constant as the entry's
            // default. The two allowed words come from Harvest's constants.
            CysaRa.Content.Harvest.Picks = Own(Config.Bind(SecCraft, "Bulk harvest picks", CysaRa.Content.Harvest.SameKind,
                new ConfigDescription("What bulk harvest picks around the one you picked: Same kind as it, or Everything ripe. Needs Bulk harvest." + Packs4OptionNote,
                    new AcceptableValueList<string>(CysaRa.Content.Harvest.SameKind, CysaRa.Content.Harvest.Everything))), CysaRa.Content.Harvest.SameKind);
            // The seed is paid from the inventory first, and from the crop's own drop only when
            // the inventory has none.
            CysaRa.Content.Harvest.Replant = Bind(SecCraft, "Replant after harvest", false,
                "A crop you harvest is planted again from its own seed, paid from your inventory or, when you have none, from the seed the crop drops. This is a server setting.");
            // A toggle key: one press pauses replanting and the next resumes it.
            CysaRa.Content.Harvest.ReplantKey = Config.Bind(SecCraft, "Replant after harvest pause key", KeyboardShortcut.Empty,
                "The key that pauses replanting after harvest, and starts it again. Needs Replant after harvest. Empty turns the key off.");
        }

        /// <summary>Binds the Herbalist skill; the key is the one Hook gate names.</summary>
        private void BindPackHerbalism()
        {
            // The skill's switch. The herb ward and the forage hover lines depend on it.
            CysaRa.Content.Herbalism.Enabled = Bind(SecPlayer, "Herbalist skill", false,
                "Adds the Herbalist skill, which rises as you pick herbs, gives an extra herb now and then and shortens potion effects. This is a server setting.");
        }

        /// <summary>Binds the herb ward; it also needs the Herbalist skill.</summary>
        private void BindPackHerbWard()
        {
            // Going by the text, the repel effect also needs Hunting tonic, which this part does
            // not bind.
            CysaRa.Content.HerbWard.Enabled = Bind(SecWorld, "Herb ward", false,
                "Adds the herb ward, a smouldering bundle of herbs built at the herb table that calms, warms or, with Hunting tonic on, repels by the tonic burnt in it. Needs Herbalist skill. This is a server setting.");
        }

        /// <summary>Binds the hoe height lock and slope; the key is the one Step aside and the hoe pilot name.</summary>
        private void BindPackHoeCraft()
        {
            // One switch covers both the height lock and the slope. The two keys below start
            // empty, so neither works until it is set.
            CysaRa.Content.HoeCraft.Enabled = Own(Config.Bind(SecBuild, "Hoe height lock and slope", false,
                "Lock the hoe's level tool to a height, or cut a slope between two points you mark. Needs Hoe height lock key and Hoe slope key set, as they are empty at first." + Packs4OptionNote), false);
            // Locks the level tool to the height under the pointer.
            CysaRa.Content.HoeCraft.LockKey = Config.Bind(SecBuild, "Hoe height lock key", KeyboardShortcut.Empty,
                "The key that locks the level tool to the height you point at. Needs Hoe height lock and slope. Empty turns the key off.");
            // Pressed twice: once to mark the start of the slope and once to mark its end.
            CysaRa.Content.HoeCraft.SlopeKey = Config.Bind(SecBuild, "Hoe slope key", KeyboardShortcut.Empty,
                "The key that marks the start and then the end of a slope for the level tool. Needs Hoe height lock and slope. Empty turns the key off.");
        }

        /// <summary>Binds the hoe and cultivator grid; the key is the one Step aside and the hoe pilot name.</summary>
        private void BindPackHoeGrid()
        {
            // A client-side drawing aid that does not change what the tool does.
            CysaRa.Content.HoeGrid.Enabled = Own(Config.Bind(SecBuild, "Hoe and cultivator grid", false,
                "Draws the ground the hoe or cultivator is about to work as a grid." + Packs4OptionNote), false);
        }

        /// <summary>Binds the hoe height key.</summary>
        private void BindPackHoeHeight()
        {
            // Has no switch of its own here; the key alone enables it.
            CysaRa.Content.HoeHeight.Key = Config.Bind(SecBuild, "Hoe height key", KeyboardShortcut.Empty,
                "While this key is held with a hoe tool picked, the mouse wheel raises or lowers the tool's height. Empty turns the key off.");
        }

        /// <summary>
        /// Binds scrolling to size the hoe and cultivator; the keys are the ones Step aside and the
        /// hoe pilot name, and readers clamp the biggest size to 0 to 20 metres.
        /// </summary>
        private void BindPackHoeSize()
        {
            // Client-side through Own. The size key below starts empty.
            CysaRa.Content.HoeSize.Enabled = Own(Config.Bind(SecBuild, "Scroll to size the hoe and cultivator", false,
                "While the hoe size key is held, the mouse wheel makes the hoe's or cultivator's tool bigger or smaller. Needs Hoe size key set, as it is empty at first." + Packs4OptionNote), false);
            // The wheel changes size only while this key is held.
            CysaRa.Content.HoeSize.Key = Config.Bind(SecBuild, "Hoe size key", KeyboardShortcut.Empty,
                "While this key is held with a hoe or cultivator tool picked, the mouse wheel sizes the tool. Needs Scroll to size the hoe and cultivator. Empty turns the key off.");
            // Each press swaps the picked tool between round and square.
            CysaRa.Content.HoeSize.ShapeKey = Config.Bind(SecBuild, "Hoe shape key", KeyboardShortcut.Empty,
                "The key that turns the picked hoe or cultivator tool between round and square. Needs Scroll to size the hoe and cultivator. Empty turns the key off.");
            // A float in metres, from 0 to 20. At 0, the radius multiplier is the only limit. At
            // 12, when the multiplier would allow 8, the tool can be scrolled up to 12.
            CysaRa.Content.HoeSize.Biggest = Range(SecBuild, "Biggest hoe and cultivator size", 0f, 0f, 20f,
                "The biggest radius, in metres, the hoe and cultivator may be scrolled to, when that is more than Hoe radius multiplier allows. 0 leaves the multiplier as the only limit. Needs Scroll to size the hoe and cultivator. This is a server setting.");
        }

        /// <summary>Binds the hoe undo; the key is the one Step aside and the hoe pilot name.</summary>
        private void BindPackHoeUndo()
        {
            // Keeps the last ten strokes. Undo works only within 40 metres and where wards allow
            // it.
            CysaRa.Content.HoeUndo.Enabled = Own(Config.Bind(SecBuild, "Hoe undo", false,
                "Your last ten strokes with the hoe and cultivator can be undone with Hoe undo key, one at a time, within 40 metres of you and where the ward lets you. Needs Hoe undo key set, as it is empty at first." + Packs4OptionNote), false);
            // Each press undoes one stroke, most recent first.
            CysaRa.Content.HoeUndo.Key = Config.Bind(SecBuild, "Hoe undo key", KeyboardShortcut.Empty,
                "The key that undoes your last stroke with the hoe or cultivator. Needs Hoe undo. Empty turns the key off.");
        }

        /// <summary>Binds honest loot; the key is the one Hook gate names, and readers take 20 metres when unbound.</summary>
        private void BindPackHonestLoot()
        {
            // Bosses are left out. Any one of a player's hit, a last blow from a player's side, or
            // a player nearby is enough for loot to drop.
            CysaRa.Content.HonestLoot.Enabled = Bind(SecCombat, "Honest loot", false,
                "A creature other than a boss that dies with no player's hit, no last blow from a player's side and no player near drops nothing, so traps and stray deaths give no loot. This is a server setting.");
            // Bound with the plain Bind helper and a float default, with no Range, so these bounds
            // do not come from this call. At 0, only hits count.
            CysaRa.Content.HonestLoot.Reach = Bind(SecCombat, "Honest loot reach", 20f,
                "How many metres from a dying creature a player counts as having taken part. 0 leaves only the hits to count. Needs Honest loot. This is a server setting.");
        }

        /// <summary>Binds the horses; the key is the one the horse pilots name.</summary>
        private void BindPackHorses()
        {
            // Riding also needs Mounts, going by the text. This switch alone only adds tameable
            // horses.
            CysaRa.Content.Horses.Enabled = Bind("0 - Features", "Horses", false,
                "Adds horses that can be tamed and, with Mounts on, saddled with their own saddle and ridden. This is a server setting.");
        }

        /// <summary>Binds the household wheel; the key is the one Hook gate names.</summary>
        private void BindPackHouseholdControl()
        {
            // Under SecContent, not SecQoL. The companion pages need Companions and the work area
            // page needs Work area markers.
            CysaRa.Content.HouseholdControl.Allowed = Bind(SecContent, "Companion and tame commands", false,
                "One key brings up a wheel to give orders to your companions and tames: call them, keep them where they are, set them to guard, give them a stance or a job, or send them to a work area. The companion pages need Companions, and the work area page needs Work area markers. Needs Companion and tame commands key set, as it is empty at first. This is a server setting.");
            // The wheel's key starts empty.
            CysaRa.Content.HouseholdControl.Key = Config.Bind(SecContent, "Companion and tame commands key", KeyboardShortcut.Empty,
                "The key that brings up the wheel of orders for your companions and tames. Needs Companion and tame commands. Empty turns the key off.");
        }

        /// <summary>Binds the item icons on hover; the key is the one Step aside names.</summary>
        private void BindPackHoverIcons()
        {
            // Shows at most six icons beside the crosshair.
            CysaRa.Content.HoverIcons.Enabled = Own(Config.Bind(SecQoL, "Item icons on hover", false,
                "Shows up to six item icons with their counts beside the crosshair for what you look at." + Packs4OptionNote), false);
        }

        /// <summary>
        /// Binds the hover lines that skills unlock; "Forage info by Herbalist skill" is the key
        /// Hook gate names. Breeding needs 15 levels more than taming and the tame's info 30, at
        /// most 100.
        /// </summary>
        private void BindPackHoverSkill()
        {
            // The lines unlock at Herbalist levels 10, 30 and 50.
            CysaRa.Content.HoverSkill.Forage = Bind(SecPlayer, "Forage info by Herbalist skill", false,
                "Looking at a plant that grows back tells you, as your Herbalist skill rises, how many it gives (at 10), when it grows back (at 30) and what extra it may drop (at 50). Needs Herbalist skill. This is a server setting.");
            // Breeding needs 15 levels more than this and full info 30 more, held to at most 100.
            // At 20, those are 35 and 50; at 80, they are 95 and 100.
            CysaRa.Content.HoverSkill.TameLevel = Range(SecQoL, "Tame info by Ranching skill", 0, 0, 100,
                "The Ranching skill level needed before taming progress shows on animals; breeding status needs 15 more and a tame's full info 30 more. 0 shows them as the other settings say. Needs Ranching skill. This is a server setting.");
        }

        /// <summary>
        /// Binds Hraevengr; "Hraevengr boss" is the key the Odin stones name. Readers clamp his
        /// health to 10 to 200000, his damage to 1 to 2000, his size to 0.5 to 3 and his arrival to
        /// 0 to 90 metres, and the damage kinds follow the other bosses' lists.
        /// </summary>
        private void BindPackHraevengr()
        {
            // Hraevengr's own copy of the kinds list, kept separate from the Gravejarl's. His
            // defaults, "Spirit" and "Frost", are both in it.
            string[] kinds = { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" };
            // Bound under the literal "0 - Features" section, while his tuning below uses
            // SecWorld.
            CysaRa.Content.Hraevengr.Enabled = Bind("0 - Features", "Hraevengr boss", false,
                "Adds Hraevengr, a frost boss with glaive blows and a frost bolt, called up by laying an Unpaid Ring on the Cold High Seat once Moder has fallen. Off, unless All CysaRa bosses is on, his seat is not placed in new land, the Unpaid Ring has no recipe and nothing calls him up. This is a server setting.");
            // The upper bound is 200000, twice the Gravejarl's. The default is 15000.
            CysaRa.Content.Hraevengr.Health = Range(SecWorld, "Hraevengr health", 15000f, 10f, 200000f,
                "How much health Hraevengr has. Needs Hraevengr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Unlike the Gravejarl's damage, this is a server setting, not read once at game
            // start.
            CysaRa.Content.Hraevengr.Damage = Range(SecWorld, "Hraevengr damage", 110f, 1f, 2000f,
                "How hard Hraevengr's blows land, before your armour. Needs Hraevengr boss or All CysaRa bosses. This is a server setting.");
            // His size is a server setting, but his reach is read at game start. Reach scales only
            // above 1, so at 0.8 his reach stays as it is at 1.
            CysaRa.Content.Hraevengr.Size = Range(SecWorld, "Hraevengr size", 1.5f, 0.5f, 3f,
                "Scales Hraevengr, and his reach with him above 1 (below 1 it stays as at 1). 1 is the size of the frame he is built on. Needs Hraevengr boss or All CysaRa bosses. His size is a server setting; his reach is read as the game starts, from that game's own values, so a server's value does not change it.");
            // "None" leaves him with no weakness at all, while the resistance still holds.
            CysaRa.Content.Hraevengr.WeakTo = Choice(SecWorld, "Hraevengr weak to", "Spirit", kinds,
                "Which kind of damage bites deeper into Hraevengr. None leaves him with no weakness, though Hraevengr shrugs off still holds. Needs Hraevengr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // If both are set to the same kind, the weakness wins. Setting both to Frost leaves
            // him weak to Frost.
            CysaRa.Content.Hraevengr.Resists = Choice(SecWorld, "Hraevengr shrugs off", "Frost", kinds,
                "Which kind of damage barely troubles Hraevengr. Set it to the same kind as Hraevengr weak to and the weakness wins. Needs Hraevengr boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The default is 20 metres from the Cold High Seat, within 0 to 90.
            CysaRa.Content.Hraevengr.Arrive = Range(SecWorld, "Hraevengr rises from", 20f, 0f, 90f,
                "How many metres from the Cold High Seat Hraevengr rises before he walks in to it. Needs Hraevengr boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>
        /// Binds Hraevengr's powers; the switches' keys are the ones the Hraevengr pilots name.
        /// Readers clamp the stages to 5 to 95 (the third never above the second), the damage step
        /// to 1 to 3, the aura to 3 to 60 metres, a wave to 1 to 10, the oathsworn to 1 to 20 and
        /// the hall's rest to 15 to 300 seconds.
        /// </summary>
        private void BindPackHraevengrPowers()
        {
            // The stages switch. The damage step, rimefall, oathsworn and hallfall depend on it.
            CysaRa.Content.HraevengrPowers.Stages = Bind(SecWorld, "Hraevengr stages", false,
                "Hraevengr fights in three stages set by his health, his blows growing harder at each. Needs Hraevengr boss or All CysaRa bosses. This is a server setting.");
            // The default is 65 percent. The stage thresholds are also used when Cinematic boss
            // fights is on, going by the text.
            CysaRa.Content.HraevengrPowers.SecondPhase = Range(SecWorld, "Hraevengr second stage health", 65, 5, 95,
                "The health, in percent, at which Hraevengr's second stage begins. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages or Cinematic boss fights. This is a server setting.");
            // The default is 30 percent. A value above the second stage is treated as the second
            // stage.
            CysaRa.Content.HraevengrPowers.ThirdPhase = Range(SecWorld, "Hraevengr third stage health", 30, 5, 95,
                "The health, in percent, at which Hraevengr's third stage begins. Never above the second stage. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages or Cinematic boss fights. This is a server setting.");
            // A float from 1 to 3. At the default of 1.2, a blow of 110 in the first stage lands
            // for 132 in the second.
            CysaRa.Content.HraevengrPowers.DamageStep = Range(SecWorld, "Hraevengr damage step", 1.2f, 1f, 3f,
                "How much harder Hraevengr's blows land with each stage, as a multiplier. 1 keeps them the same. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages. This is a server setting.");
            // A server switch for the chilling aura.
            CysaRa.Content.HraevengrPowers.Aura = Bind(SecWorld, "Hraevengr aura", false,
                "Hraevengr gives off a chilling aura that chills every player who stands near him. Needs Hraevengr boss or All CysaRa bosses. This is a server setting.");
            // The default is 12 metres. With stages on, the second stage reaches a quarter
            // further, 15 metres, and a larger Hraevengr reaches further still.
            CysaRa.Content.HraevengrPowers.AuraReach = Range(SecWorld, "Hraevengr aura reach", 12f, 3f, 60f,
                "How many metres Hraevengr's chilling aura reaches at his first stage; with Hraevengr stages on it reaches a quarter further at each later stage, and further on a larger Hraevengr. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr aura. This is a server setting.");
            // Needs only his boss switch, not the stages.
            CysaRa.Content.HraevengrPowers.Nova = Bind(SecWorld, "Hraevengr frost nova", false,
                "Hraevengr now and then bursts with a frost nova around him, after a warning. Needs Hraevengr boss or All CysaRa bosses. This is a server setting.");
            // Starts from the second stage and targets at most six players within 35 metres.
            CysaRa.Content.HraevengrPowers.Rimefall = Bind(SecWorld, "Hraevengr rimefall", false,
                "From his second stage, rime falls where up to six players within 35 metres of him stand, after a warning. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages. This is a server setting.");
            // The wave size and limit below apply only while this is on.
            CysaRa.Content.HraevengrPowers.Oathsworn = Bind(SecWorld, "Hraevengr oathsworn", false,
                "Hraevengr calls up his oathsworn to fight beside him. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages. This is a server setting.");
            // An int from 1 to 10. At the default of 2, he calls two at a time, or four in his
            // third stage, before Boss scaling adjusts the count.
            CysaRa.Content.HraevengrPowers.OathSize = Range(SecWorld, "Hraevengr oathsworn wave", 2, 1, 10,
                "How many oathsworn Hraevengr calls up at once, two more in his third stage, scaled for the players near while Boss scaling is on. Needs Hraevengr boss or All CysaRa bosses, Hraevengr stages and Hraevengr oathsworn. This is a server setting.");
            // At the default of 5, at most five stand at once, or eight in his third stage.
            CysaRa.Content.HraevengrPowers.OathLimit = Range(SecWorld, "Hraevengr oathsworn limit", 5, 1, 20,
                "The most of his oathsworn Hraevengr can have standing at once, three more in his third stage. Needs Hraevengr boss or All CysaRa bosses, Hraevengr stages and Hraevengr oathsworn. This is a server setting.");
            // Reaches about 20 metres, more on a larger Hraevengr. Players in the lit places are
            // spared.
            CysaRa.Content.HraevengrPowers.Hallfall = Bind(SecWorld, "Hraevengr hallfall", false,
                "In his third stage Hraevengr brings the hall down on every player within about 20 m of him, further on a larger Hraevengr, but those standing in the few lit places. Needs Hraevengr boss or All CysaRa bosses, and Hraevengr stages. This is a server setting.");
            // A float from 15 to 300 seconds. At the default of 40, he waits 40 seconds between
            // hallfalls, and 24 (0.6 × 40) once he rages.
            CysaRa.Content.HraevengrPowers.HallRest = Range(SecWorld, "Hraevengr hallfall rest seconds", 40f, 15f, 300f,
                "How many seconds Hraevengr waits between bringing the hall down; once he rages near the end, 0.6 of that. Needs Hraevengr boss or All CysaRa bosses, Hraevengr stages and Hraevengr hallfall. This is a server setting.");
        }

        /// <summary>Binds the HUD buttons on the radial menu.</summary>
        private void BindPackHudToggles()
        {
            // Each HUD button shows only while the feature it controls is on, such as Seasons for
            // the season sign.
            CysaRa.Content.HudToggles.Buttons = Own(Config.Bind(SecQoL, "HUD buttons on the radial menu", false,
                "The CysaRa page of the radial menu gets switches for the compass, clock, season sign (while Seasons is on), fame bar (while NPC factions and Faction fame are on) and death counter, so you can clear the HUD without the config. Needs Radial menu page." + Packs4OptionNote), false);
        }

        /// <summary>Binds the hunting glow's switch for this player alone, beside the glow's own settings.</summary>
        private void BindPackHuntingGlow()
        {
            // A plain local entry, not a server setting. It wins over whatever the server allows,
            // for this player alone.
            CysaRa.Content.HuntingGlow.OffForMe = Config.Bind(SecQoL, "Hunting glow off for me", false,
                "Turns the hunting glow on wild prey off for you alone, whatever the server allows. The hunting glow key flips it.");
            // The key flips the entry above rather than keeping state of its own, so the player's
            // choice is saved in the config file.
            CysaRa.Content.HuntingGlow.Key = Config.Bind(SecQoL, "Hunting glow key", KeyboardShortcut.Empty,
                "The key that turns the hunting glow off and on again for you, by flipping Hunting glow off for me. Needs Hunting glow, Hunting glow allowed and Hunting skill. Empty turns the key off.");
        }

        /// <summary>Binds what the Hunting rank adds; both also need the Hunting skill.</summary>
        private void BindPackHuntingTracks()
        {
            // Marks one to three prey, and reaches further, as the Hunting rank grows.
            CysaRa.Content.HuntingTracks.Tracks = Bind(SecCombat, "Hunting tracks on the minimap", false,
                "The nearest wild prey is marked on the minimap with its name and distance, one to three of them and further out as your Hunting rank grows. Needs Hunting skill. This is a server setting.");
            // Only prey run by this player's own game drops more. Prey another player's game runs
            // drops as usual.
            CysaRa.Content.HuntingTracks.PreyYield = Bind(SecCombat, "Hunting more meat from starred prey", false,
                "Starred prey you kill drops more of everything that stacks, meat, hides and trophies alike, as your Hunting rank grows; in multiplayer, prey another player's game runs drops no more. Needs Hunting skill. This is a server setting.");
        }

        /// <summary>
        /// Binds the idols bosses and strong creatures leave; readers clamp the boss count to 0 to
        /// 5 and the chance to 0 to 100.
        /// </summary>
        private void BindPackIdolDrops()
        {
            // The upper bound is IdolDrops.MostFromBosses rather than a literal, so the bound and
            // the class's own limit cannot drift apart.
            CysaRa.Content.IdolDrops.FromBosses = Range(SecWorld, "Idols from bosses", 0, 0, CysaRa.Content.IdolDrops.MostFromBosses,
                "How many upgrader idols from its land's tiers a beaten boss leaves. 0 leaves none. This is a server setting.");
            // A float percent from 0 to 100. At 25, about one in four creatures of two stars or
            // more leaves an idol.
            CysaRa.Content.IdolDrops.FromStrong = Range(SecWorld, "Idols from two star creatures", 0f, 0f, 100f,
                "The chance, in percent, that a creature of two stars or more leaves an upgrader idol from the land it stands in. 0 leaves none. This is a server setting.");
        }

        /// <summary>Binds the item and recipe browser; the key is the one Step aside names.</summary>
        private void BindPackItemBrowser()
        {
            // Client-side through Own. The key below starts empty.
            CysaRa.Content.ItemBrowser.Enabled = Own(Config.Bind(SecQoL, "Item and recipe browser", false,
                "A panel, opened with Item and recipe browser key, that shows every item and recipe, and from each one what it is made of, what it goes into, where it comes from and what it fits. Needs Item and recipe browser key set, as it is empty at first." + Packs4OptionNote), false);
            // The same key opens and shuts the browser. With the pointer over an item, it opens
            // that item instead.
            CysaRa.Content.ItemBrowser.Key = Config.Bind(SecQoL, "Item and recipe browser key", KeyboardShortcut.Empty,
                "The key that opens and shuts the item and recipe browser, or, with the pointer over an item in your inventory or an open chest, opens that item in it. Needs Item and recipe browser. Empty turns the key off.");
            // The server limits what the browser shows, so players cannot see items before they
            // have found them.
            CysaRa.Content.ItemBrowser.OnlyKnown = Bind(SecQoL, "Item and recipe browser only known", false,
                "The item and recipe browser shows only what the player already knows of, so nothing is given away before it is found. Needs Item and recipe browser. This is a server setting.");
        }

        /// <summary>Binds the item magnet; readers clamp the radius to 0 to 40 metres, and 0 turns it off.</summary>
        private void BindPackItemMagnet()
        {
            // A float from 0 to 40 metres, where 0 turns the magnet off. It pulls only beyond the
            // game's own pickup range.
            CysaRa.Content.ItemMagnet.Radius = Range(SecQoL, "Item magnet radius", 0f, 0f, 40f,
                "Items on the ground within this many metres are drawn towards you to be picked up, when that is further than the game's own pickup range. 0 turns the magnet off. This is a server setting.");
            // Needs a radius above 0. The key switches the magnet off and on for this player only.
            CysaRa.Content.ItemMagnet.Key = Config.Bind(SecQoL, "Item magnet key", KeyboardShortcut.Empty,
                "The key that turns the item magnet off and on again for you. Needs Item magnet radius above 0. Empty turns the key off.");
            // Client-side through Own. It narrows the magnet to kinds of items the player already
            // carries.
            CysaRa.Content.ItemMagnet.OnlyCarried = Own(Config.Bind(SecQoL, "Item magnet only what you carry", false,
                "The item magnet only draws in items of kinds you already carry. Needs Item magnet radius above 0." + Packs4OptionNote), false);
        }

        /// <summary>Binds Jarl's Bench; "CysaRa stations" is the name the bench's own log lines give it.</summary>
        private void BindPackJarlsBench()
        {
            // Off hands the moved recipes back to the game's tables, so turning it off does not
            // strand them.
            CysaRa.Content.JarlsBench.Enabled = Bind(SecCraft, "CysaRa stations", false,
                "Adds Jarl's Bench and its four pillars, the runes, the enchanting table, the anvil and the altar. Once what it waits for is beaten, CysaRa's runes, most altar offerings, legendaries, vault gear and some of its kit move off the game's tables onto it. Off hands them back. This is a server setting.");
            // A string default of "none". Both "none" and an empty string mean nothing is
            // required; otherwise it names a boss, such as Eikthyr.
            CysaRa.Content.JarlsBench.Needs = Bind(SecCraft, "CysaRa stations wait for", "none",
                "The boss that must be beaten before Jarl's Bench can be built and takes CysaRa's runes, most altar offerings, legendaries, vault gear and some of its kit, by name such as Eikthyr or The Elder. none, or empty, needs nothing. Needs CysaRa stations. This is a server setting.");
            // Adds the basic kit to what the bench takes. Off leaves that kit on the game's own
            // tables.
            CysaRa.Content.JarlsBench.TakesBasics = Bind(SecCraft, "CysaRa stations take the basic kit", false,
                "Jarl's Bench also takes the basic kit: the flashbang, the lantern, the backpack, the first taming rope, the rough and fine whetstones, the boar and wolf saddles and the mossheart. Off leaves those where they are. Needs CysaRa stations. This is a server setting.");
        }

        /// <summary>Binds keeping gear on death.</summary>
        private void BindPackKeepGear()
        {
            // Equippable items and ammo stay in the bag, and worn items are worn again. Everything
            // else goes to the tombstone.
            CysaRa.Content.KeepGear.Enabled = Bind(SecPlayer, "Keep gear on death", false,
                "Whatever can be equipped, and ammo that cannot, stays in your bag when you die, and what you wore is worn again; everything else goes to the tombstone. Off: death works as in the game. This is a server setting.");
        }

        /// <summary>Binds the custom key actions; the key is the name the actions' own log lines give.</summary>
        private void BindPackKeyActions()
        {
            // A local string. Entries are separated by semicolons, not the commas used by other
            // lists in this part, because an entry such as "F7 + LeftControl = toggle: x" can
            // itself hold spaces and plus signs.
            CysaRa.Content.KeyActions.CustomKeys = Config.Bind(SecQoL, "Custom key actions", "",
                "Keys that run a radial menu entry at once, without opening the wheel, written as key = what to do and set apart by semicolons, such as F7 + LeftControl = toggle: x. Empty sets none.");
        }

        /// <summary>Binds the kilns that burn only wood; the key is the one Hook gate names.</summary>
        private void BindPackKilnWood()
        {
            // Applies only to kilns that already take plain wood among their inputs.
            CysaRa.Content.KilnWood.Enabled = Bind(SecCraft, "Kilns burn only wood", false,
                "A kiln that takes plain wood among its inputs takes only plain wood and burns nothing else. Off: kilns take what the game lets them. This is a server setting.");
        }

        /// <summary>Binds the label station; the key is the one Hook gate names.</summary>
        private void BindPackLabelStation()
        {
            // The station's key is bound just below, in the same section, SecChests.
            CysaRa.Content.LabelStation.Enabled = Bind(SecChests, "Label station", false,
                "Adds the label station, whose drawers hold the labels the chests near it can be given. Needs Label station key set, as it is empty at first. This is a server setting.");
            // Uses the nearest label station within 50 metres of the chest being looked at.
            CysaRa.Content.LabelStation.Key = Config.Bind(SecChests, "Label station key", KeyboardShortcut.Empty,
                "The key that opens the label picker for the chest you look at, with the labels of the nearest label station within 50 m. Needs Label station. Empty turns the key off.");
        }

        /// <summary>Binds the ladder climb; "Comfortable ladders" is the key Hook gate names. Readers clamp the speed to 1 to 2.</summary>
        private void BindPackLadders()
        {
            // Takes over the climb at the ledge. The speed and quiet settings below need it.
            CysaRa.Content.Ladders.Enabled = Bind(SecPlayer, "Comfortable ladders", false,
                "CysaRa takes over the climb at a ladder's ledge from the game, at the ledge's own speeds times Ladder climb speed. This is a server setting.");
            // A float from 1 to 2. At 1.5, the climb runs one and a half times the ledge's own
            // speed.
            CysaRa.Content.Ladders.ClimbSpeed = Range(SecPlayer, "Ladder climb speed", 1f, 1f, 2f,
                "How fast you climb a ladder, as a multiplier: 1 is the game's own and 2 twice as fast. Needs Comfortable ladders. This is a server setting.");
            // Client-side through Own. It only silences the jump sound.
            CysaRa.Content.Ladders.Quiet = Own(Config.Bind(SecPlayer, "Quiet ladders", false,
                "Climbing a ladder makes no jump sound. Needs Comfortable ladders." + Packs4OptionNote), false);
        }

        /// <summary>
        /// Binds the Lantern Ring; the keys are the ones the ring pilots name. Readers clamp the
        /// colour change rest to 0 to 10080 minutes and the flight drain to 0.1 to 20.
        /// </summary>
        private void BindPackLanternRing()
        {
            // The ring's master switch. Every other Lantern Ring entry needs it.
            CysaRa.Content.LanternRing.Enabled = Bind("0 - Features", "Lantern Ring", false,
                "Adds the Lantern Ring, a ring that wakes to one of seven colours. This is a server setting.");
            // Adds the forge recipe. The ring may exist without it.
            CysaRa.Content.LanternRing.ForgeRecipe = Bind("0 - Features", "Lantern Ring forge recipe", false,
                "The Lantern Ring can be made at the forge. Needs Lantern Ring. This is a server setting.");
            // A server switch for the glow on the wearer's armour.
            CysaRa.Content.LanternRing.ArmourGlow = Bind("0 - Features", "Lantern Ring armour glow", false,
                "The armour of whoever wears an awake Lantern Ring glows in its colour. Needs Lantern Ring. This is a server setting.");
            // Flight's switch. The drain and key below need it.
            CysaRa.Content.LanternRing.Flight = Bind("0 - Features", "Lantern Ring flight", false,
                "An awake Lantern Ring can lift its wearer in open air and fly on its charge. Needs Lantern Ring. This is a server setting.");
            // A float from 0.1 to 20 per second. With the default drain of 2 and the default
            // charge of 200, powered flight lasts 100 seconds, or 40 seconds while speeding up at
            // 5 per second. Gliding spends nothing.
            CysaRa.Content.LanternRing.FlightDrain = Range(SecWorld, "Lantern Ring flight drain", 2f, 0.1f, 20f,
                "How much charge the Lantern Ring spends each second of powered flight, two and a half times that while speeding up; gliding spends none. Needs Lantern Ring and Lantern Ring flight. This is a server setting.");
            // A float of minutes from 0 to 10080. At 0, the colour can change at any time.
            CysaRa.Content.LanternRing.ChangeRest = Range(SecWorld, "Lantern Ring colour change rest", 0f, 0f, 10080f,
                "How many minutes a player must wait after changing their Lantern Ring colour before changing it again. 0 lets it change at any time. Needs Lantern Ring. This is a server setting.");
            // Bound with Config.Bind under SecWorld, so the key is each player's own despite the
            // section.
            CysaRa.Content.LanternRing.FlightKey = Config.Bind(SecWorld, "Lantern Ring flight key", KeyboardShortcut.Empty,
                "The key that starts and stops flying on the Lantern Ring. Needs Lantern Ring and Lantern Ring flight. Empty turns the key off.");
            // A player-side switch placed under SecCombat, not with the ring's other entries.
            CysaRa.Content.LanternRing.JumpLands = Config.Bind(SecCombat, "Double tap jump ends Lantern Ring flight", false,
                "Pressing jump twice quickly while flying on the Lantern Ring lands you.");
        }

        /// <summary>
        /// Binds the belt lantern beside the hip lantern's own switches; the colours are the ones
        /// the belt lantern knows.
        /// </summary>
        private void BindPackLanternBelt()
        {
            // Shows the lit lantern on the belt to every player. Needs Hip lantern.
            CysaRa.Content.LanternBelt.OnBelt = Bind(SecCraft, "Hip lantern on the belt", false,
                "The hip lantern can be worn lit on the belt, where every player sees it. Needs Hip lantern. This is a server setting.");
            // A plain Bind with a float default and no Range. At 30, one piece of resin lasts 30
            // in-game minutes, or 15 for a flaming lantern. At 0, it burns without fuel.
            CysaRa.Content.LanternBelt.ResinMinutes = Bind(SecCraft, "Hip lantern resin minutes", 0f,
                "How many in-game minutes one piece of resin keeps the hip lantern burning, worn or lit on the belt, taken from your inventory as it burns; a flaming one burns it twice as fast. Out of resin you are told so and its light still shows, but it counts as out and warms you no more. 0 burns without fuel. Needs Hip lantern. This is a server setting.");
            // The allowed words come from LanternBelt.ColourNames, and "Warm" is passed both as
            // the entry's default and to Own.
            CysaRa.Content.LanternBelt.Colour = Own(Config.Bind(SecCraft, "Hip lantern colour", "Warm",
                new ConfigDescription("The colour of the light of your belt lantern, as every player sees it." + Packs4OptionNote,
                    new AcceptableValueList<string>(CysaRa.Content.LanternBelt.ColourNames))), "Warm");
        }

        /// <summary>Binds the size of the worn Ring; readers hold it to 0.8 to 2.</summary>
        private void BindPackLanternBody()
        {
            // An AcceptableValueRange between LanternBody's SmallestHand and LargestHand constants
            // keeps the stored size within those bounds. The default is 1.
            CysaRa.Content.LanternBody.HandSize = Config.Bind(SecQoL, "Lantern Ring size on the hand", 1f,
                new ConfigDescription("How large a worn Lantern Ring is drawn on the hand, yours and other players' alike in your game, as a multiple of its usual size. Needs Lantern Ring.",
                    new AcceptableValueRange<float>(CysaRa.Content.LanternBody.SmallestHand, CysaRa.Content.LanternBody.LargestHand)));
        }

        /// <summary>Binds how bright the plug-in's own light is near the eye; readers hold it to 0.1 to 1 and start at 0.35.</summary>
        private void BindPackLanternCalm()
        {
            // The default is LanternCalm.Fallback, and the AcceptableValueRange holds the value to
            // 0.1 through 1. Flashes and lamps far from the eye keep full strength.
            CysaRa.Content.LanternCalm.Brightness = Config.Bind(SecQoL, "Light effects brightness", CysaRa.Content.LanternCalm.Fallback,
                new ConfigDescription("How bright the Lantern Ring's flashes, lamps and glows are, from 0.1 to 1; flashes and lamps far from your eyes keep their full strength.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
        }

        /// <summary>Binds the Lantern Ring's charge; the key is the one the ring pilot names, and readers clamp it to 10 to 1000.</summary>
        private void BindPackLanternCharge()
        {
            // A float from 10 to 1000 at the first level, and each later level adds a tenth of it.
            // At 200, a third-level ring holds 240 (200 plus two steps of 20).
            CysaRa.Content.LanternCharge.Most = Range(SecWorld, "Lantern Ring charge", 200f, 10f, 1000f,
                "The most charge a Lantern Ring holds for its powers and flight at its first level; each level the ring grows adds a tenth of this. Needs Lantern Ring. This is a server setting.");
        }

        /// <summary>Binds the Lantern Ring's growth; the keys and words are the ones the ring pilots name.</summary>
        private void BindPackLanternGrowth()
        {
            // When off, the ring's level is set by the pace chosen below rather than grown through
            // use.
            CysaRa.Content.LanternGrowth.Enabled = Bind("0 - Features", "Lantern Ring grows", false,
                "The Lantern Ring begins as an ordinary ring and what it gives back grows as it is used. Needs Lantern Ring. This is a server setting.");
            // Both words come from LanternGrowth's constants, and VanillaPace is the default. Fast
            // lifts the cap and opens every power from the first level.
            CysaRa.Content.LanternGrowth.Pace = Choice(SecWorld, "Ring growth", CysaRa.Content.LanternGrowth.VanillaPace,
                new[] { CysaRa.Content.LanternGrowth.VanillaPace, CysaRa.Content.LanternGrowth.FastPace },
                "How fast the Lantern Ring grows: Vanilla feel at the pace of the game's own progress, its level held to the bosses beaten, or set by them while Lantern Ring grows is off; or Fast, with no cap and every power open from the first level, at which the ring stays while Lantern Ring grows is off. Needs Lantern Ring. This is a server setting.");
        }

        /// <summary>
        /// Binds the Lantern Ring's powers; the keys are the ones Hook gate and the ring pilots
        /// name. Readers clamp the cost and damage to 0 to 5 and the rest to 0.1 to 5.
        /// </summary>
        private void BindPackLanternPowers()
        {
            // The switch for casting. The scales and keys below need it.
            CysaRa.Content.LanternPowers.Enabled = Bind("0 - Features", "Lantern Ring powers", false,
                "The Lantern Ring casts powers from its slots, each on its own key (Lantern Ring power 1 key to Lantern Ring power 10 key and Lantern Ring great power key), spending its charge. Needs Lantern Ring. This is a server setting.");
            // A float from 0 to 5, where 0 makes every power free. At 2, a power that costs 30
            // charge costs 60.
            CysaRa.Content.LanternPowers.CostScale = Range(SecWorld, "Lantern Ring power cost", 1f, 0f, 5f,
                "How much charge the Lantern Ring's powers cost, as a multiplier. 1 is as made, 0 makes them free. Needs Lantern Ring and Lantern Ring powers. This is a server setting.");
            // One multiplier covers both damage and heals.
            CysaRa.Content.LanternPowers.DamageScale = Range(SecWorld, "Lantern Ring power damage", 1f, 0f, 5f,
                "How hard the Lantern Ring's powers hit and how much their heals mend, as a multiplier. 1 is as made. Needs Lantern Ring and Lantern Ring powers. This is a server setting.");
            // The lower bound is 0.1 rather than 0, so the rest between casts can shrink to a
            // tenth but never vanish.
            CysaRa.Content.LanternPowers.RestScale = Range(SecWorld, "Lantern Ring power rest", 1f, 0.1f, 5f,
                "How long the Lantern Ring's powers rest between casts, as a multiplier. 1 is as made. Needs Lantern Ring and Lantern Ring powers. This is a server setting.");
            // Binds the ten numbered power keys into Keys[0] to Keys[9], while index 10 holds the
            // great power key below. Keys must therefore hold at least eleven entries.
            for (int slot = 0; slot < 10; slot++)
            {
                // The parentheses around slot + 1 make it add the numbers before joining the text.
                // Without them, slot 0 would produce "Lantern Ring power 01 key".
                CysaRa.Content.LanternPowers.Keys[slot] = Config.Bind(SecWorld, "Lantern Ring power " + (slot + 1) + " key", KeyboardShortcut.Empty,
                    "The key that casts power " + (slot + 1) + " of the Lantern Ring's colour, in the order its tooltip lists them; while you fly, power 2's key dives instead. Needs Lantern Ring and Lantern Ring powers. Empty turns the key off.");
            }
            // Stored after the loop, at index 10, for the great power, which the tooltip lists
            // last.
            CysaRa.Content.LanternPowers.Keys[10] = Config.Bind(SecWorld, "Lantern Ring great power key", KeyboardShortcut.Empty,
                "The key that casts the great power of the Lantern Ring's colour, the last its tooltip lists. Needs Lantern Ring and Lantern Ring powers. Empty turns the key off.");
        }

        /// <summary>Binds the Lantern Rings working together; the keys and words are the ones the ring pilots name.</summary>
        private void BindPackLanternTeam()
        {
            // Gives back three fifths of the cost, at most once every five seconds. A power
            // costing 30 charge gives the friend's ring 18.
            CysaRa.Content.LanternTeam.Support = Bind("0 - Features", "Ring support", false,
                "A Lantern Ring power cast within 12 metres of a friend's lasting power gives their ring three fifths of its cost in charge, at most once every five seconds. Needs Lantern Ring and Lantern Ring powers, and Parties or Guilds unless Ring support reaches is Anyone. This is a server setting.");
            // Pairs any players, friends or not, whatever the scope below says.
            CysaRa.Content.LanternTeam.Team = Bind("0 - Features", "Ring team attacks", false,
                "Lantern Ring powers cast by different players, friends or not, close together and within a few seconds join into stronger team attacks. Needs Lantern Ring powers and Lantern Ring. This is a server setting.");
            // "Party or guild" is the default. "Anyone" drops the need for Parties or Guilds for
            // Ring support.
            CysaRa.Content.LanternTeam.Scope = Choice("0 - Features", "Ring support reaches", "Party or guild", new[] { "Party or guild", "Anyone" },
                "Who counts as a friend for Ring support: only your party while Parties is on or your guild while Guilds is on, or Anyone. Ring team attacks pair any two players whatever this says. Needs Ring support, Lantern Ring powers and Lantern Ring. This is a server setting.");
        }

        /// <summary>Binds the leap stones; the key is the one the leap stone pilot and the Odin stones name.</summary>
        private void BindPackLeapStones()
        {
            // The throw height is picked by using the stone, among 4, 8 and 12 metres. It is not a
            // setting here.
            CysaRa.Content.LeapStones.Enabled = Bind(SecBuild, "Leap stones", false,
                "Adds the leap stone, which throws a player or a cart standing on it up into the air, as high as you set by using it: 4, 8 or 12 m. This is a server setting.");
        }

        /// <summary>
        /// Binds the legendary caches; the key is the one the cache pilots name. Readers hold the
        /// days to 1 to 100 and the circle to 30 to 700 metres.
        /// </summary>
        private void BindPackLegendCaches()
        {
            // While on, world chests and creatures other than bosses roll no legendaries; the
            // caches give them instead.
            CysaRa.Content.LegendCaches.Enabled = Bind(SecWorld, "Legendary caches", false,
                "A legendary with a home in the world can lie in a cache near it, a chest guarded by that land's own creatures, which gives each player the legendary once; while it is on, world chests and creatures other than bosses roll no legendaries. Needs Supporter legendaries in loot. This is a server setting.");
            // An int of days from 1 to 100. At the default of 5, a cache moves after five days.
            CysaRa.Content.LegendCaches.MoveDays = Range(SecWorld, "Legendary caches move after days", 5, 1, 100,
                "How many days a legendary cache stands before it is taken up and laid somewhere else. Needs Legendary caches and Supporter legendaries in loot. This is a server setting.");
            // An int radius from 30 to 700 metres. At the default of 120, the circle is 48 metres
            // (0.4 × 120) close by, and each stone read shrinks it further.
            CysaRa.Content.LegendCaches.CircleSize = Range(SecWorld, "Legendary caches search circle", 120, 30, 700,
                "The radius, in metres, of the circle that shows roughly where a legendary cache lies, seen from afar; close by it is down to 0.4 of that, and it shrinks with each stone read. Needs Legendary caches, Legendary rumours, Legendary rumours on the map and Supporter legendaries in loot. This is a server setting.");
        }

        /// <summary>Binds where legendaries are found; readers hold the share to 1 to 100 and take 100 when unbound.</summary>
        private void BindPackLegendFinds()
        {
            // A float percent from 1 to 100. At 50, an item listed at 2 percent drops at 1 percent
            // away from home and at 8 percent (four times) in its home stretch. Boss drops keep
            // their listed chance.
            CysaRa.Content.LegendFinds.OutsidePercent = Range(SecWorld, "Legendary finds outside their home", 100f, 1f, 100f,
                "The chance of finding a legendary away from its home stretch of the world, in percent of its listed chance. Below 100, or with Legendary rumours, its home stretch gives four times its listed chance. Boss and mini-boss drops keep their listed chance either way. Needs Supporter legendaries in loot. This is a server setting.");
        }

        /// <summary>Binds the key that turns a legend; the pilots take the middle mouse button when it is unbound.</summary>
        private void BindPackLegendForms()
        {
            // The default is a shortcut on KeyCode.Mouse2, the middle mouse button. Clearing it
            // turns the key off.
            CysaRa.Content.LegendForms.TurnKey = Config.Bind(SecCombat, "Legendary turn key", new KeyboardShortcut(UnityEngine.KeyCode.Mouse2),
                "The key that turns a legendary weapon to its other form, and, held with a full charge, winds up its finisher; while Legendaries start dormant is on, the finisher only once the weapon has woken to its special. Empty turns the key off.");
        }

        /// <summary>
        /// Binds how big the legendaries' effects are; "Legendary effects" is the key the legend
        /// pilots name, and the levels are the ones the effects know.
        /// </summary>
        private void BindPackLegendFx()
        {
            // Two choices share the LegendFx.Levels list. This one is what players get when they
            // leave the level to the server.
            CysaRa.Content.LegendFx.ServerLevel = Choice(SecWorld, "Legendary effects", "Tame", CysaRa.Content.LegendFx.Levels,
                "How big the legendaries' effects are for players who leave it to the server: Light, Tame or Full. This is a server setting.");
            // The highest level players may pick. With this set to Tame, a player who picks Full
            // gets Tame.
            CysaRa.Content.LegendFx.MostLevel = Choice(SecWorld, "Legendary effects at most", "Full", CysaRa.Content.LegendFx.Levels,
                "The biggest level of the legendaries' effects a player may pick for themselves. This is a server setting.");
            // Its allowed words come from LegendFx.Picks, not Levels, and the default is "Server".
            // "Server" follows the Legendary effects setting, and any other pick is held to the
            // server's highest level.
            CysaRa.Content.LegendFx.MyLevel = Config.Bind(SecWorld, "My legendary effects", "Server",
                new ConfigDescription("How big the legendaries' effects are for you: Server follows Legendary effects, or pick Light, Tame or Full, never above what the server allows.",
                    new AcceptableValueList<string>(CysaRa.Content.LegendFx.Picks)));
        }
    }
}
