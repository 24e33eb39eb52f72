/*
 * Registers the plugin's settings for traders, dungeon size, rain wear, stacks and weights,
 * networking, player count, creature stars, skill caps, loot, daylight, recipes, doors and lifts,
 * world recovery, dropped items, tree replanting, floating items and map sharing. Four private
 * methods on the partial Plugin class each make a straight run of calls, with no branching. The
 * calls go to the Bind, Range and Choice helpers, or straight to BepInEx's Config.Bind, and every
 * returned entry is stored in a static member of another type. Each entry is identified in the
 * config file by its section and key, and its default, bounds and description text are fixed here.
 * The members receive their entries when the methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the trader, vendor recipe, tame dung, dungeon size, rain, stack and weight,
        /// network, player cap, star, skill cap, loot, daylight and recipe settings one after
        /// another, so every one of them gets its entry each time the method runs.
        /// </summary>
        private void BindWorldPack()
        {
            // Free text with an empty default, and nothing in this call checks its shape; the
            // description asks for colon-separated Trader:Item:Stack:Price entries, with an
            // optional boss as a fifth part, as in Haldor:BlackMetal:10:300:Yagluth.
            CysaRa.Content.TraderLedger.ExtraGoods = Bind(SecWorld, "Trader extra goods", "",
                "More things for Haldor, Hildir and the Bog Witch to sell, on top of their own stock. Write each one as Trader:Item:Stack:Price and split them with commas, like Haldor:Wood:50:25, Hildir:Tar:10:120, BogWitch:Honey:5:40. Put a boss on the end, like Haldor:BlackMetal:10:300:Yagluth, and it only shows once that boss has fallen: for the whole world, or for each player on their own when Boss progress per character is on. All in place of the trader name sells it everywhere. Items are prefab names. The village trader keeps its own server run stock. Empty adds nothing. This is a server setting.");
            // Another free-text list with an empty default, in the same section as the extra
            // goods, but with only two colon parts per entry, item then boss, as in
            // Wishbone:Elder.
            CysaRa.Content.TraderLedger.BossLocks = Bind(SecWorld, "Trader goods wait for bosses", "",
                "Hold back things the traders already sell until a boss falls, so the shop grows with the world. Write each one as Item:Boss and split them with commas, like Wishbone:Elder, MeadTasty:Bonemass, BeltStrength:Eikthyr. Boss names are Eikthyr, Elder, Bonemass, Moder, Yagluth, Queen and Fader, or any game key. It follows Boss progress per character like everything else that waits for a boss. Empty changes nothing. This is a server setting.");
            // Bool entry defaulting to off. Unlike most bool binds in this method, it passes a
            // trailing false to Bind, as the loom and barrel hoop entries do, so keep that
            // argument alike on all three when editing them.
            CysaRa.Content.VendorUnlocks.Spices = Bind(SecWorld, "Bog Witch spice recipes", false,
                "Buying a spice from the Bog Witch teaches you to grind it yourself at the cauldron from what its land grows: forest spice from thistle, blueberries and yellow mushrooms, ocean spice from chitin and a serpent scale, mountain spice from onions and a freeze gland, plains spice from barley and cloudberries, Mistlands spice from jotun puffs and magecaps, and Ashlands spice from vineberries, smoke puffs and fiddlehead. Each spice is learned on its own, the first time you buy it. Off takes the recipes out of the cauldron, and what you bought is still remembered for when it comes back on. This is a server setting.", false);
            // Same call shape as the spice entry, a false default plus the trailing false, and it
            // is stored on the same VendorUnlocks type.
            CysaRa.Content.VendorUnlocks.Loom = Bind(SecWorld, "Hildir loom", false,
                "Adds Hildir's loom to the hammer, built beside the artisan table from fine wood, linen thread and bronze, so it needs a spinning wheel first. With the loom beside it, the artisan table weaves any of Hildir's hats, dresses, tunics and capes that you have bought from her once, from linen thread, leather scraps and deer hide. Off takes the loom out of the hammer and the clothes out of the artisan table, and what you bought is still remembered. This is a server setting.", false);
            // Stored on TameDung.Enabled. The corked vial toggle below lands on the same TameDung
            // type, so both settings are reached through one type.
            CysaRa.Content.TameDung.Enabled = Bind(SecWorld, "Tame dung", false,
                "Well fed tames that can breed, like boars, wolves, lox and chickens, leave a pile of dung now and then, about every twenty minutes. Pick it up within ten minutes or it rots away, and no more than eight piles lie around in one spot. Three piles and a stone make pungent pebbles at the cauldron, so you don't have to buy them from the Bog Witch. Off: tames leave nothing, as in the game. This is a server setting.");
            // Bool entry defaulting to off, bound without the trailing argument that the
            // VendorUnlocks toggles pass.
            CysaRa.Content.TameDung.Vials = Bind(SecWorld, "Corked vials from crystal", false,
                "Lets you make corked vials yourself at the forge, two from a crystal and a resin, instead of only buying them. Off: corked vials come only from the Bog Witch, as in the game. This is a server setting.");
            // Third of the VendorUnlocks toggles bound with the trailing false argument; its
            // default is off.
            CysaRa.Content.VendorUnlocks.Hoops = Bind(SecWorld, "Haldor barrel hoop recipe", false,
                "Buying barrel hoops from Haldor once teaches you to forge them yourself from 1 iron and 1 fine wood. Off takes the recipe out of the forge, and what you bought is still remembered. This is a server setting.", false);
            // Integer range 0 to 240 with a default of 0, the lowest value allowed, which the
            // description ties to the game's own behaviour; the top value of 240 minutes holds a
            // sale for four hours.
            CysaRa.Content.TraderLedger.BuybackMinutes = Range(SecWorld, "Trader buyback minutes", 0, 0, 240,
                "Something you sell to Haldor, Hildir or the Bog Witch stays on their shelf for you for this many minutes, at exactly what they paid you, in case you sold the wrong thing; only your last 24 sales are kept. Only you see it, and it goes when you buy it back, when the time runs out or when you leave the game. 0 is the game's own way: sold is sold. This is a server setting.");
            // Range 0 to 1000 coins with a default of 0. By the description the cost scales with
            // quality, so at 50 coins a quality 3 piece costs 150.
            CysaRa.Content.TraderLedger.RepairCoins = Range(SecWorld, "Trader repair coins", 0, 0, 1000,
                "Haldor, Hildir and the Bog Witch mend your gear for coin. A Mend button sits over the Sell button, and each worn piece costs this many coins times its quality, what you wear first. If your purse runs short they mend what it covers. 0 is the game's own way, no mending at traders. This is a server setting.");
            // Range 0 to 200 rooms with a default of 0. Following the description, a value of 80
            // tries 80 rooms and keeps going until it has 60, three quarters of 80.
            CysaRa.Content.DungeonRooms.BurialChambers = Range(SecWorld, "Burial chamber rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Black Forest burial chamber tries to lay out. The game tries 40 and stops once it has 20 and every room it must have, so most come out small. A bigger number here tries that many and keeps going to three quarters of it. 0 is the game's own, which Dungeons grow with each boss still grows. Big dungeons take longer to load on a slow machine. This is a server setting.");
            // Same 0 to 200 range and 0 default as the burial chamber entry; with 40 set, the
            // description's three-quarter rule keeps going until 30 rooms.
            CysaRa.Content.DungeonRooms.SunkenCrypts = Range(SecWorld, "Sunken crypt rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a swamp sunken crypt tries to lay out. The game tries 30 and stops once it has 20. A bigger number here tries that many and keeps going to three quarters of it. 0 is the game's own, which Dungeons grow with each boss still grows. This is a server setting.");
            // A single key that the description applies to both frost caves and Hildir's caves, so
            // the two cannot be given different sizes through this setting.
            CysaRa.Content.DungeonRooms.FrostCaves = Range(SecWorld, "Frost cave rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a mountain frost cave, or a cave of Hildir's, tries to lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own, which Dungeons grow with each boss still grows. This is a server setting.");
            // Same 0 to 200 shape and 0 default; the description puts the infested mines and the
            // Queen's citadel under this one key.
            CysaRa.Content.DungeonRooms.InfestedMines = Range(SecWorld, "Infested mine rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Mistlands infested mine, or the Queen's infested citadel, tries to lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own, which Dungeons grow with each boss still grows. This is a server setting.");
            // Last of the five room-count entries on DungeonRooms. All five use the same bounds, 0
            // to 200, and a default of 0, so a change to the limits made on one alone would leave
            // them out of step.
            CysaRa.Content.DungeonRooms.AshlandsForts = Range(SecWorld, "Ashlands fortress rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms an Ashlands fortress or ruin tries to lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own, which Dungeons grow with each boss still grows. This is a server setting.");
            // Range 0 to 50 with a default of 0, which the description names as off. The value is
            // a percentage for each beaten boss, not a room count like the five entries above it.
            CysaRa.Content.DungeonRooms.GrowthPerBoss = Range(SecWorld, "Dungeons grow with each boss", 0, 0, 50,
                "Dungeons generated after a boss falls come out bigger, by this many percent for each of the game's own bosses the world has beaten, on top of the room numbers above. So an early crypt stays small and one you find after Moder is a real delve. Only ground generated after the kill counts, and what is already there stays as it is. 0 turns it off. This is a server setting.");
            // Free-text list in SecBuild rather than SecWorld; one comma list may mix material
            // words and prefab names, such as wood, wood_wall_roof.
            CysaRa.Content.Waterproofing.RainSpares = Bind(SecBuild, "Rain spares these pieces", "",
                "Pieces rain never wears down, even under the open sky, while everything else still weathers the way Rain wear multiplier says. Write materials or piece names split with commas: wood, corewood, stone, iron, marble, ashstone, ancient or timber, or a prefab name like wood_wall_roof. Waterproofed pieces are spared too while Waterproof pieces with tar or resin is on. Empty spares nothing. Needs Buildings decay in the rain. This is a server setting.");
            // Bool in SecBuild defaulting to off, stored on the same Waterproofing type as the
            // rain spares list and the wood-in-water toggle.
            CysaRa.Content.Waterproofing.FiresKeepRainOff = Bind(SecBuild, "Fires keep the rain off", false,
                "A piece inside the warmth of a burning fire, a hearth, a brazier or a torch takes no rain wear, so a campfire under the stars keeps the posts around it dry. Once the fire goes out the rain gets to work again. Off is the game's own way. Needs Buildings decay in the rain. This is a server setting.");
            // Defaults to off. According to its description, wet wear then falls to the Buildings
            // decay in the rain setting, so turning this off does not by itself bring wear back.
            CysaRa.Content.Waterproofing.DryDocks = Bind(SecBuild, "Wood in water stays sound", false,
                "The game wears down any piece standing in water, a little every minute until it sits at half health, rain or shine, so dock posts, pier legs and stilts rot out from under you. Turn this on and wood, core wood, fine wood and every other wooden piece that stands in the water or sits right at the waterline takes no wet wear at all. Stone and metal wear the way they always have, and rain on dry land still wears down unroofed wood the way Buildings decay in the rain and Rain wear multiplier say. Off leaves them to Buildings decay in the rain: the game's way while that is on, no wet wear while it is off. This is a server setting.");
            // Defaults to off. Traced from the description, and assuming the twentieth is of full
            // health: at a Rain wear multiplier of 1, a piece takes ten minutes to go from half
            // health to breaking, and at 2 it takes five.
            CysaRa.Content.RainWreck.Enabled = Bind(SecBuild, "Rain can wreck wood", false,
                "The game stops rain wear at half health, so an open wooden wall looks worn but never breaks. Turn this on and a wooden piece the game's rain wear reaches, soaked under the open sky, keeps losing a twentieth of its health each minute past half, times Rain wear multiplier, until it breaks. Put a roof over it and it is safe, the same as with the game's own rain wear. Rain spares these pieces and Wood in water stays sound still keep it off, and so do Tar or Resin with Waterproof pieces with tar or resin on and fires with Fires keep the rain off on. Inside a ward, rain only takes a piece past half while a player that ward lets in is the one looking after the area, so a base never falls apart because a stranger walked by. Boats, carts, stone and metal, pieces that cannot be taken down, pieces in places the game keeps free of building and worlds without build damage are never touched. Looking at a piece shows Soaked, or Soaked and rotting at half health or below, while the rain gets at it. Needs Buildings decay in the rain. Off is the game's own way. This is a server setting.");
            // Second RainWreck toggle, defaulting to off. Per the description, on its own it stops
            // at half health and reaches breaking only together with Rain can wreck wood, so the
            // two act as a pair.
            CysaRa.Content.RainWreck.NoImmunity = Bind(SecBuild, "Wood pieces lose their water immunity", false,
                "The game lets rain wear only some wooden pieces and never touches the rest. Turn this on and every other wooden piece out in wet weather with no roof over it, outside a shield generator's dome, weathers too, a twentieth of its health each minute times Rain wear multiplier, down to half health, or all the way to breaking with Rain can wreck wood on. Looking at one shows Soaked, or Soaked and rotting at half health or below with Rain can wreck wood on. Ships, carts and pieces in places the game keeps free of building are never touched, and a roof, Rain spares these pieces, and waterproofing and fires with their own settings on keep it off. Needs Buildings decay in the rain. Off is the game's own way. This is a server setting.");
            // Free-text kind:number pairs in SecQoL. Per the description the number multiplies on
            // top of Stack size multiplier, so with that at 2, materials:2 turns a stack of 50
            // into 200.
            ItemTuning.StackByKind = Bind(SecQoL, "Stack size by kind", "",
                "Stack sizes for one kind of item at a time, on top of Stack size multiplier. Write kind:number split with commas, like materials:2, food:1.5, ammo:3, ore:4. Kinds are materials, ore, food, meads, ammo, trophies, fish, valuables and everything, and an item's prefab name works too, like Wood:5. Mead bases count as meads and start from a stack of 1, so meads:5 puts five in a slot, and Stack size multiplier counts for them too. The most exact one wins: a name before ore, ore before materials. Weapons, armour and tools never stack. Empty changes nothing. This is a server setting.");
            // Same pair format as the stack entry. A 0 is allowed here, so Coins:0 makes coins
            // weightless, where a 0 stack size would make no sense.
            ItemTuning.WeightByKind = Bind(SecQoL, "Item weight by kind", "",
                "Weights for one kind of item at a time, on top of Item weight multiplier. Write kind:number split with commas, like ore:0.5, Coins:0, trophies:0.25. The kinds are the same as Stack size by kind, and an item's prefab name works too. 0 weighs nothing. Empty changes nothing. This is a server setting.");
            // Bound with Config.Bind straight into the literal section "0 - Features" instead of a
            // Sec constant and the Range helper. BepInEx's AcceptableValueRange keeps the integer
            // within 0 to 80, so a file value of 200 is read as 80.
            Patches.NetworkPacing.QueueKilobytes = Config.Bind("0 - Features", "Network queue size", 0, new ConfigDescription(
                "How much world data, in KB, this machine lets wait for each connection before it holds back more updates. The game uses 10. A server with a good line can try 32 to 64 so players far apart see each other move more smoothly; a player on a weak line should leave it at 0. It only changes how much this machine sends at once, never what is sent, so players and servers without it still join. 0 is the game's own, and 80 is the most.",
                new AcceptableValueRange<int>(0, 80)));
            // Range 50 to 100 with the default of 100 at the top, so the rate can only be lowered.
            // At 50, updates go out ten times a second instead of the twenty the description
            // names.
            Patches.NetworkPacing.UpdateRatePercent = Config.Bind("0 - Features", "Network update rate", 100, new ConfigDescription(
                "How often this machine sends world updates, in percent of the game's own twenty times a second. 100 is the game's own. Lower it to 75 or 50 when your upload is what lags: things arrive a touch later, but far less gets stuck. It never goes above the game's own rate, and players and servers without it still join.",
                new AcceptableValueRange<int>(50, 100)));
            // Range 10 to 64 with the default of 10 at the bottom, so the value can only raise the
            // cap. The description's crossplay limit of 31 players sits below the 64 this range
            // allows.
            Patches.PlayerCap.MostPlayers = Config.Bind("0 - Features", "Most players", 10, new ConfigDescription(
                "How many players a dedicated server lets in at once. 10 is the game's own. Raise it for a big community server, up to 64. It is read only on the server itself, so players need nothing extra to join, and a host playing in their own game keeps the game's 10. On a crossplay server the PlayFab network holds 32 devices with the server, so 31 players is the most there. More players means more work for the server and more upload, so watch the server log and its frame time when you raise it.",
                new AcceptableValueRange<int>(10, 64)));
            // Plain Config.Bind with no range and a default of off; its description says no server
            // sets it for the player.
            Content.SupporterLegendaries.Upgraded = Config.Bind("0 - Features", "Upgraded legend models", false,
                "Puts the new models on Xiuhcoatl, Draugadrottinn, Ulfrinn's Fang, NightGod's Crescent and Hringmaekir in your own game once it starts again, so you can judge them next to the old ones. Off keeps the models they have always had, and no server sets it for you.");

            // Integer range 2 to 10, with the default at the minimum. Following the description,
            // at the best chance of one in two per extra star, a two-star creature reaches three
            // stars half the time and four stars a quarter of the time.
            Content.StarLevels.MostStars = Range(SecCombat, "Most creature stars", 2, 2, 10,
                "The most stars a creature can spawn with, unless Most stars by biome gives its biome more. The game stops at 2. Past that, a creature that already rolled two stars keeps rolling with the same chance for each star after, never better than one in two, so three and four stars are rare and ten is a legend even when the star chance is turned right up. Each star adds health, damage and loot the game's own way. Creatures past two stars wear the two star look and show a gold +1, +2 and so on by their stars. Bosses, tames and players are never touched. 2 is the game's own. This is a server setting.");
            // Free-text biome:stars pairs in SecCombat with an empty default. Per the description
            // a pair can only raise a biome above Most creature stars, so Plains:4 with Most
            // creature stars at 6 changes nothing.
            Content.StarLevels.MostStarsByBiome = Bind(SecCombat, "Most stars by biome", "",
                "A higher star limit for some biomes, over Most creature stars. Write biome:stars split with commas, like Plains:4, Mistlands:5, Ashlands:6. Biomes are Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth and Ocean. Empty uses Most creature stars everywhere. This is a server setting.");
            // Defaults to off. Traced from the description: with Most creature stars at 5 and two
            // bosses beaten, stars stop at 4, two past the game's two; from three bosses on, the
            // limit of 5 holds.
            Content.StarLevels.FollowBosses = Bind(SecCombat, "Stars follow bosses beaten", false,
                "Stars past two only open up as the world beats bosses: one more star allowed for each of the game's own bosses down, never past Most creature stars or the biome's own limit. A fresh world plays like the game, and the wilds get meaner as you go. Off lets the limits apply from day one. Needs Most creature stars above 2 or Most stars by biome set, as Most creature stars is 2 at first. This is a server setting.");
            // Float range 0 to 0.5 with a default of 0. At 0.1, a four-star creature is two stars
            // past two and grows by 0.2, a fifth. At 0.5, three stars past two already gives 1 + 3
            // × 0.5 = 2.5, so five stars and up sit at the cap.
            Content.StarLevels.SizePerStar = Range(SecCombat, "Size per extra star", 0f, 0f, 0.5f,
                "How much bigger a creature grows for each star past two, as a share of its size. 0.1 makes a four star creature a fifth bigger than a two star one. It stops at two and a half times. 0 keeps every creature past two stars at the two star size. This is a server setting.");
            // boss progression caps the skills
            Content.SkillCaps.CapsByBoss = Bind(SecWorld, "Skill caps by bosses beaten", "",
                "Skills stop rising at a cap that lifts as bosses fall. Write the caps in order split with commas, the first for no boss beaten, the next for one boss, and so on, like 20, 30, 40, 50, 60, 70, 85, 100. Past the end of the list skills are free again. With Boss progress per character on each player counts their own bosses, so someone who skipped a fight stays capped until they win it. It covers every skill, the CysaRa ones too, and never takes a level away. Empty is the game's own way. This is a server setting.");

            // Float range 0 to 10 with a default of 1 in SecCombat; 0 is allowed, which by the
            // description's scaling leaves animals dropping nothing.
            Content.LootMultipliers.AnimalLoot = Range(SecCombat, "Animal loot multiplier", 1f, 0f, 10f,
                "Scales what creatures of the game's own animal faction, like deer and boar, drop when they die, on top of Creature loot multiplier. 2 is twice as much. 1 is the game's own. This is a server setting.");
            // Same 0 to 10 shape and default of 1. The description includes trophies in what is
            // scaled, so a value of 0 reaches boss trophies too.
            Content.LootMultipliers.BossLoot = Range(SecCombat, "Boss loot multiplier", 1f, 0f, 10f,
                "Scales what a boss drops when it dies, trophies included, on top of Creature loot multiplier. It counts the game's bosses and the CysaRa ones alike. 1 is the game's own. This is a server setting.");
            // Bound in SecWorld, not SecCombat like the two loot entries above it. The description
            // keeps each scaled stack between one and a full stack, so even 0 leaves one of each
            // stackable item.
            Content.LootMultipliers.ChestLoot = Range(SecWorld, "Found chest loot multiplier", 1f, 0f, 10f,
                "Scales stacks in chests the world made, in dungeons, camps and ruins, the first time they fill. With Loot chests per player on it scales each player's own copy. Only things that stack are scaled, so gear and its loot rarity stay one of each, and a stack never drops below one or past a full stack. 1 is the game's own. This is a server setting.");
            // Bound in SecCraft, apart from the combat loot entries. Per the description it
            // multiplies on top of Resource yield multiplier, so at 2 with that at 1.5, a rock
            // giving 2 ore gives 6.
            Content.LootMultipliers.OreYield = Range(SecCraft, "Ore yield multiplier", 1f, 0f, 10f,
                "Scales ore and scrap from deposits and rocks, copper, tin, iron, silver, black metal and flametal, on top of Resource yield multiplier and the Mining skill. Wood and stone are left to Resource yield multiplier. 1 is the game's own. This is a server setting.");

            // day and night lengths
            Content.Daylight.NightPercent = Range(SecWorld, "Night length percent", 30, 10, 60,
                "How much of each day is night, in percent. The game gives night 30. 20 makes long days and short nights, 45 long nights. With Seasons on, Seasons change daylight or Daylight follows the year moves it up to 12 points with the season. The whole day still lasts Day length seconds, and sleeping still wakes you at dawn. 30 is the game's own. This is a server setting.");
            // Defaults to off. With Night length percent at 30, the description gives summer
            // nights 18 and winter nights 42; when this and Daylight follows the year are both on,
            // the latter takes over.
            Content.Daylight.SeasonsChangeDaylight = Bind(SecWorld, "Seasons change daylight", false,
                "With Seasons on, summer nights are 12 points shorter and winter nights 12 points longer than Night length percent, the way the north really turns. Spring and autumn keep it as set. Daylight follows the year takes over when both are on, and only with both off does every season keep the same night. This is a server setting.");
            // Defaults to off. With Night length percent at 30, the description's swing of up to
            // 12 points moves night between 18 at midsummer and 42 at midwinter, crossing 30 in
            // spring and autumn.
            Content.Daylight.FollowsYear = Bind(SecWorld, "Daylight follows the year", false,
                "With Seasons on, the day grows and shrinks a little every day through the year instead of jumping at each new season: the longest day falls in the middle of summer and the longest night in the middle of winter, up to 12 points either side of Night length percent, and spring and autumn pass right through it. The whole day still lasts Day length seconds and sleeping still wakes you at dawn. It works on its own and takes over from Seasons change daylight when both are on. Off, the night keeps to Night length percent, or steps with the seasons while Seasons change daylight is on. This is a server setting.");

            // recipes you can change
            RecipeTuning.RecipeChanges = Bind("9 - Crafting and inventory", "Recipe changes", "",
                "Change what a recipe costs, makes or needs. Split recipes with semicolons. Write the item's prefab name, then x and how many one craft makes, then a colon and what it takes, then @ and the station and its level: ArrowWood x30: Wood 10 @ workbench 2; IronNails x20: Iron 1; BronzeNails @ forge 2; ArrowFlint: off. Give Item 4+2 to also set how many more each upgrade costs. Off takes a recipe out. Stations are workbench, forge, stonecutter, artisan, cauldron, blackforge, galdr, preptable, meadcauldron or none. It changes only recipes that exist, CysaRa's too, and adds none; clearing it puts every recipe back at once. Empty changes nothing. This is a server setting.");
        }

        /// <summary>
        /// Binds three bool entries in SecBuild, each defaulting to off and stored on PackDoors.
        /// Their descriptions link them: the strangers switch needs plates on, and plates call
        /// lifts when both are on.
        /// </summary>
        private void BindPackDoors()
        {
            // Defaults to off. The description names Double doors open together, Lifts and
            // Pressure plates let strangers in as further settings that change what a plate does.
            Content.PackDoors.Plates = Bind(SecBuild, "Pressure plates", false,
                "Adds a pressure plate to the hammer. Step on it and the doors around it swing open, then close again once it has been left alone for a moment. Press the use key on a plate to set how close you step, how far it reaches, how long it holds, a delay, toggle mode, doors that start open, and who counts: players, companions (for their owner), tames (for the plate's builder). It never opens a door that needs a key, nor a locked door or a door behind a ward whoever stepped on it could not open, unless its builder switched Strangers on for it with Pressure plates let strangers in on; a mirrored pair of doors swings together when Double doors open together is on. With Lifts on, a plate near a lift calls the lift to its floor. This is a server setting.");
            // Per the description this only lets a plate's builder turn Strangers on, so with this
            // off no plate opens doors for players the ward keeps out.
            Content.PackDoors.PlateStrangers = Bind(SecBuild, "Pressure plates let strangers in", false,
                "Lets whoever built a pressure plate switch on Strangers for it, so players the ward does not let in can open its doors too, for a shop or a guest hall. Off keeps every plate to the players and companions its ward already trusts, and guild and party members count when their ward sharing is on. Needs Pressure plates on. This is a server setting.");
            // Defaults to off. The plate-calls-lift behaviour described here also needs Pressure
            // plates on.
            Content.PackDoors.Lifts = Bind(SecBuild, "Lifts", false,
                "Adds a lift to the hammer: a floor with a platform that rides straight up to a height you set and back down. Press the use key on it or on the platform to send it, or, with Pressure plates on, step on a pressure plate beside it to call it to your floor, and hold the alternate place key with use to set its height and speed. Whoever the game gives the lift to moves it for everyone, every player sees it glide the same way, and anyone standing on it, companions and tames included, rides along. It stops rather than come down on someone standing under it. Only players the ward lets in can send it. This is a server setting.");
        }

        /// <summary>
        /// Binds the leviathan return, world recovery, dropped item, tree replant, stump and
        /// floating item settings as straight-line calls, with entries going to Content and Patches
        /// types alike.
        /// </summary>
        private void BindPackWorld()
        {
            // Defaults to off. Per the description only leviathans that go down while this is on
            // are noted, so switching it on later does not bring back ones already gone.
            Content.LeviathanReturn.Enabled = Bind(SecWorld, "World recovery leviathans", false,
                "Leviathans come back. When one dives away or is mined out, World recovery notes the spot, and once World recovery days, or its own World recovery days per place, have passed since it went, it rises again right where it was, with all its ore, the way the game first set it down. The flametal in the Ashlands lava counts too. It never rises under a ship, a dock or anything else a player built within 30 metres, or near a grave, and never while a player is close enough to watch it happen. Only leviathans that go down while this is on are noted, so ones that sank before stay gone. Needs World recovery on. This is a server setting, and only the server or host runs it.");
            // Free-text name=days pairs with an empty default. A huge value such as 100000 keeps a
            // place from coming back, and Leviathan and LeviathanLava are the names used for
            // leviathans.
            Content.WorldRecovery.PlaceDays = Bind(SecWorld, "World recovery days per place", "",
                "Gives some places their own wait instead of World recovery days, as a comma list of name=days, like SunkenCrypt4=3, GoblinCamp2=14, Leviathan=5. Use the places' own prefab names, and Leviathan or LeviathanLava for the leviathans, which come back only with World recovery leviathans on. A place you leave out waits World recovery days. A huge number like 100000 means that place never comes back. Needs World recovery on. This is a server setting.");
            // Defaults to off and is stored on WorldRecovery next to the per-place days list.
            Content.WorldRecovery.TellPlayers = Bind(SecWorld, "World recovery tells players", false,
                "The first player to come back to a place World recovery made fresh is told it has woken again, with its dead walking and its chests full. The first time ever, Hugin lands and explains. Needs World recovery on. This is a server setting.");
            // Range 0 to 10080 minutes with a default of 60 inside it; 10080 minutes is seven
            // days. The bottom value, 0, means never vanishing rather than vanishing at once.
            Content.DroppedItems.VanishMinutes = Range(SecWorld, "Dropped items vanish after", 60, 0, 10080,
                "How many minutes an item lies on the ground before it vanishes. The game uses 60. The game's own rules still hold: nothing vanishes while a player is within 25 metres, inside a player base, stuck in tar, or when it is a placed piece. 0 means dropped items never vanish, which keeps everything but lets the ground fill up. This is a server setting.");
            // Defaults to off. Per its description it only adds places and items that never
            // vanish; everything else keeps the timer from Dropped items vanish after.
            Content.DroppedItems.SafePlaces = Bind(SecWorld, "Dropped items stay in safe places", false,
                "Dropped items never vanish inside an active ward, near a player base fire or workbench, within 20 metres of a grave, and gear a player crafted or loot with a rarity step never vanishes anywhere, so a lost sword or an Epic drop waits for you however long you are gone. Everything else follows Dropped items vanish after. This is a server setting.");
            // Defaults to off. Per the description, an item whose time is up first looks for a
            // chest with room within 10 metres, and vanishes only if none is found.
            Content.DroppedItems.IntoChests = Bind(SecWorld, "Dropped items tidy into chests", false,
                "When a dropped item's time is up and a chest with room stands within 10 metres, it goes into that chest instead of vanishing. The same chests as Chests collect items on the ground: never a private chest, a cart, a ship or a chest someone has open. This is a server setting.");

            // Range 0 to 100 metres with a default of 0, stored on Patches.TreeReplantPatches
            // rather than a Content type. The description makes it matter only while Felled trees
            // replant themselves is on.
            Patches.TreeReplantPatches.KeepClear = Range(SecCraft, "Tree replant keep clear", 0, 0, 100,
                "No sapling is planted within this many metres of a workbench, forge or any other crafting station, so the trees you clear around your base stay cleared while the forest further out grows back. 0 plants right up to the stations. Only matters while Felled trees replant themselves is on. This is a server setting.");
            // The default, Same tree, is the first of the two option strings passed to Choice, so
            // a fresh config starts with the game-like choice.
            Patches.TreeReplantPatches.Species = Choice(SecCraft, "Tree replant species", "Same tree", new[] { "Same tree", "Any tree that grows here" },
                "Which sapling a felled tree leaves behind. Same tree plants the kind that stood there. Any tree that grows here draws one at random from every sapling that suits the land at that spot, so a birch wood can come back mixed with beech and oak, and a tree with no sapling of its own gets one that suits the land, if there is one, as it falls, but none when its stump is cleared. Only matters while Felled trees replant themselves is on. This is a server setting.");
            // Defaults to off. With both Seasons and replanting on, the description makes a Tree
            // replant chance of 20 percent count as 40 in spring and plants nothing in winter.
            Patches.TreeReplantPatches.FollowSeasons = Bind(SecCraft, "Tree replanting follows the seasons", false,
                "With Seasons on, the forest grows back with the year: in spring Tree replant chance counts twice, in summer and autumn it counts as set, and in winter no sapling is planted at all, the ground is frozen. Needs Seasons and Felled trees replant themselves on. This is a server setting.");

            // what a felled tree leaves behind
            Content.TreeStumps.Mode = Choice(SecCraft, "Tree stumps", "As in the game", new[] { "As in the game", "Break in one hit", "No stump" },
                "What a felled tree leaves behind. As in the game leaves a stump you chop away. Break in one hit makes every stump, old ones too, go with a single hit from a tool that can cut it. No stump means a tree you fell leaves no stump at all, so you also miss the bit of wood a stump gives, and Felled trees replant themselves plants the sapling as soon as the tree falls. This is a server setting.",
                "As in the game");

            // which things float and which sink
            Content.FloatRules.Floats = Bind(SecWorld, "Items that float", "",
                "Items that float on water even with Everything floats off, as a comma list of item prefab names, like SerpentScale, IronNails, and these group words: trophies, meat, hides, gear, treasure, ores, bars and rarity. Gear is weapons, armour, tools and trinkets, treasure is coins, rubies, amber, amber pearls and silver necklaces, and rarity is any piece with a loot rarity step or a Jarl weapon or piece of Jarl gear. Empty adds nothing. Read when an item is dropped. This is a server setting.");
            // Free text with an empty default. Per the description this list wins over Everything
            // floats and Items that float, so an item named both here and in the float list sinks.
            Content.FloatRules.Sinks = Bind(SecWorld, "Items that sink", "",
                "Items that sink in water, as a comma list of item prefab names and the same group words as Items that float. This wins over Everything floats and Items that float, so you can float everything but the ore, or sink the wood that the game lets float. Empty sinks nothing extra. Read when an item is dropped. This is a server setting.");
        }

        /// <summary>
        /// Binds the map sharing, marker, personal map, arrival, unlock pop-up, trader pin, PvP and
        /// ping settings. It mixes server entries made with Choice and Bind with personal ones made
        /// straight through Config.Bind, some of which are then passed through Own.
        /// </summary>
        private void BindPackMap()
        {
            // A Choice with Off as the default and the first of five options. Unlike the other
            // Choice calls in this method, it passes no trailing argument after the description.
            Content.MapShare.Mode = Choice(SecWorld, "Server map share", "Off", new[] { "Off", "Everyone", "Guild", "Party", "Guild and party" },
                "The server keeps one shared map for the world. What each player explores goes to the server, which saves it in its own file beside the world save and hands it back to everyone on the list when they join and as they play, so the land your friends found shows on your map the way land from a cartography table does. Everyone shares with all players, Guild with your guild, Party with your party, and Guild and party with both; Guild needs Guilds on and Party needs Parties on. Map only at cartography tables holds the shared land back until you read a table. It never takes explored land off anyone's map, and a player who turns Keep my map to myself on, or leaves, keeps their map as it is. Off: as in the game, maps are only shared at cartography tables. This is a server setting.");
            // Defaults to off; per its description it has effect only with Server map share set to
            // something other than Off.
            Content.MapShare.Markers = Bind(SecWorld, "Server map shares markers", false,
                "With Server map share on, the markers players place are kept on the server too and shared with the same people. The server never forgets a marker by itself: only the player who placed it can take it away, so a lost map gets its markers back on the next join. Removing someone else's marker only takes it off your own map. Copy map table markers off, or a player's own Take others map table markers off, keeps other players' markers off that map. Death markers are never shared. Off: only the explored land is shared. This is a server setting.");
            // Bound with Config.Bind straight into SecQoL and, unlike the two entries after it,
            // not passed through Own; its description keeps it each player's own choice.
            Content.MapShare.KeepMine = Config.Bind(SecQoL, "Keep my map to myself", false,
                "On a server with Server map share, your explored land and markers stay on your own map and are not sent, and nothing shared comes in. Your map keeps everything it already has. This one always stays your own choice, even on a server that controls player options.");
            // The Config.Bind result is handed to Own together with false, the same value as the
            // entry's own default.
            Content.MultiplayerTweaks.SkipValkyrie = Own(Config.Bind(SecQoL, "Skip the Valkyrie ride", false,
                "A new character starts standing at the start stone instead of riding in on the Valkyrie, and the opening text and film for a new world are left out too. On a server that controls player options, the server's value is used while you are connected."), false);
            // The same Own wrapping, with false matching the default. Per the description,
            // CysaRa's own Hugin news is left unmarked except the world recovery tip.
            Content.MultiplayerTweaks.TutorialsRead = Own(Config.Bind(SecQoL, "Tutorials you turned off count as read", false,
                "While Hugin's tutorials are turned off in the game's settings, every tutorial you run into is marked as read, so turning them back on later does not bring a flock of old lessons. CysaRa's own news from Hugin, like boss warnings, legendary rumours and the first village, is never marked, so it waits for you; only the world recovery tip is marked like the game's. On a server that controls player options, the server's value is used while you are connected."), false);
            // String entry held by BepInEx's AcceptableValueList to the four listed strings, then
            // passed to Own with "As in the game", which matches the default given to Config.Bind.
            Content.UnlockPopups.Mode = Own(Config.Bind(SecQoL, "New unlock pop ups", "As in the game", new ConfigDescription(
                "The pop up in the corner when you learn something new. As in the game shows them all. Hide build pieces skips the ones for new build pieces and crafting stations, so a stack of wood does not bury you in them. Hide all skips the new item, recipe, material and trophy ones too. Bundle together shows everything you learn within a moment as one pop up for each kind, with the names in it, and every entry still goes to your log. You still learn everything, the pop up just stays away. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("As in the game", "Bundle together", "Hide build pieces", "Hide all"))), "As in the game");
            // Four options, with the default as the first; the trailing argument repeats that
            // default, as it does for the pin, PvP and ping choices below. Group only needs
            // Parties or Guilds, per the description.
            Content.MultiplayerTweaks.Arrival = Choice(SecWorld, "Arrival message", "As in the game",
                new[] { "As in the game", "No shout", "Group only", "Off" },
                "What happens when a player joins and shouts I have arrived. As in the game: everyone hears the shout and sees it on the map. No shout: it is said out loud for those nearby only, with no mark on the map. Group only: only your party and guild members hear it and see where you came in; it needs Parties or Guilds. Off: nothing is said. This is a server setting.",
                "As in the game");
            // Default is the first of three options and is repeated after the description; the
            // middle option is tied by the description to walking within 50 metres of the place.
            Content.MultiplayerTweaks.PlacePins = Choice(SecWorld, "Trader and start stone pins", "As in the game",
                new[] { "As in the game", "Once you have been there", "Hidden" },
                "The map icons for Haldor, Hildir, the Bog Witch and the start stone. As in the game: they show for everyone as soon as the place exists. Once you have been there: each player sees one only after walking within 50 metres of it, so finding a trader means something again. Hidden: they never show. Markers players place themselves are never touched. This is a server setting.",
                "As in the game");
            // Default "Players choose" is the first of three options. Per the description, Always
            // on together with Groups no friendly fire turns guilds and parties into sides.
            Content.MultiplayerTweaks.Pvp = Choice(SecWorld, "Player versus player", "Players choose",
                new[] { "Players choose", "Always on", "Always off" },
                "Players choose: as in the game, each player ticks PvP in the inventory. Always on or Always off sets it for everyone and locks the tick box. Always on with Groups no friendly fire on makes guilds and parties fight everyone but their own. This is a server setting.",
                "Players choose");
            // Three options with the default first. The description applies the same rule to World
            // ping key, so Off also stops pings sent with that key.
            Content.MultiplayerTweaks.Pings = Choice(SecWorld, "Map pings", "As in the game",
                new[] { "As in the game", "Group only", "Off" },
                "Pings from the map, and by the same rule those of World ping key. As in the game: everyone sees them. Group only: a ping reaches only your party and guild members, so it needs Parties or Guilds. Off: nobody can ping the map, and nobody sees another player's pings. This is a server setting.",
                "As in the game");
        }
    }
}
