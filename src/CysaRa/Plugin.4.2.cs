/*
 * Declares the settings for one part of the partial Plugin class, grouped into four private
 * methods: world, trader, build, stack and network rules; pressure plates and lifts; world
 * recovery, dropped items, trees and floating; and map and multiplayer options. Each statement
 * creates one config entry, either through the helpers Bind, Range, Choice and Own or straight
 * through BepInEx's Config.Bind. It then assigns the entry to a member of the feature type that
 * uses it. Nothing here reads a value back. In BepInEx the section and key strings identify an
 * entry in the config file, so renaming either one starts a fresh entry at its default and leaves
 * the old line behind.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Fills entries under several headings at once: SecWorld, SecBuild, SecQoL, SecCombat and
        /// SecCraft, plus the literal sections "0 - Features" and "9 - Crafting and inventory".
        /// Each statement is independent of the others, so one can be moved or removed without
        /// touching the rest. The descriptions often name other settings by their key text, for
        /// example Per player boss progression and Rain wear multiplier, so renaming a key here
        /// also means updating every description that mentions it.
        /// </summary>
        private void BindWorldPack()
        {
            // The default is the empty string, and the description says that adds nothing. Each
            // comma-separated entry has four colon fields, as in Haldor:Wood:50:25. It can take an
            // optional fifth boss field, as in Haldor:BlackMetal:10:300:Yagluth. All in the trader
            // field stands for every trader. The value is stored here only as the raw string.
            Content.TraderLedger.ExtraGoods = Bind(SecWorld, "Trader extra goods", "",
                "More things for Haldor, Hildir and the Bog Witch to sell, on top of their own stock. Write each one as Trader:Item:Stack:Price and " +
                "split them with commas, like Haldor:Wood:50:25, Hildir:Tar:10:120, BogWitch:Honey:5:40. Put a boss on the end, like " +
                "Haldor:BlackMetal:10:300:Yagluth, and it only shows once that boss has fallen: for the whole world, or for each player on their own " +
                "when Per player boss progression is on. All in place of the trader name sells it everywhere. Items are prefab names. The " +
                "village trader keeps its own server run stock. Empty adds nothing. This is a server setting.");
            // Each entry is an Item:Boss pair with two colon fields, as in Wishbone:Elder. The
            // boss part can be one of the listed boss names or any game key. It follows the same
            // per-player switch as ExtraGoods, so both settings lock items in the same way.
            Content.TraderLedger.BossLocks = Bind(SecWorld, "Trader goods wait for bosses", "",
                "Hold back things the traders already sell until a boss falls, so the shop grows with the world. Write each one as Item:Boss and split " +
                "them with commas, like Wishbone:Elder, MeadTasty:Bonemass, BeltStrength:Eikthyr. Boss names are Eikthyr, Elder, Bonemass, Moder, " +
                "Yagluth, Queen and Fader, or any game key. It follows Per player boss progression like everything else that waits for a boss. " +
                "Empty changes nothing. This is a server setting.");
            // Off by default. This call passes one more trailing false after the description, and
            // so do the loom and hoop calls below it. The other bool settings in this method leave
            // that argument out. Turning it off keeps each player's purchase record, so turning it
            // on again brings back exactly the spices already bought.
            Content.VendorUnlocks.Spices = Bind(SecWorld, "Bog Witch spice recipes", false,
                "Buying a spice from the Bog Witch teaches you to grind it yourself at the cauldron from what its land grows: forest spice from thistle, " +
                "blueberries and yellow mushrooms, ocean spice from chitin and a serpent scale, mountain spice from onions and a freeze gland, plains " +
                "spice from barley and cloudberries, Mistlands spice from jotun puffs and magecaps, and Ashlands spice from vineberries, smoke puffs " +
                "and fiddlehead. Each spice is learned on its own, the first time you buy it. Off takes the recipes out of the cauldron, and what you " +
                "bought is still remembered for when it comes back on. This is a server setting.", false);
            // This setting and the next two share a pattern: a purchase from a trader unlocks
            // crafting. Hats and clothes are woven only after one buy of that item. The loom needs
            // a spinning wheel to be built first, so the chain is spinning wheel, then loom, then
            // artisan-table clothes.
            Content.VendorUnlocks.Loom = Bind(SecWorld, "Hildir loom", false,
                "Adds Hildir's loom to the hammer, built beside the artisan table from fine wood, linen thread and bronze, so it needs a spinning wheel " +
                "first. With the loom beside it, the artisan table weaves any of Hildir's hats, dresses, tunics and capes that you have bought from her " +
                "once, from linen thread, leather scraps and deer hide. Off takes the loom out of the hammer and the clothes out of the artisan table, " +
                "and what you bought is still remembered. This is a server setting.", false);
            // The description sets fixed numbers that this entry does not expose: a drop about
            // every twenty minutes, a ten-minute rot time and at most eight piles in one spot.
            // Changing those means editing the feature code, not this setting.
            Content.TameDung.Enabled = Bind(SecWorld, "Tame dung", false,
                "Well fed tames that can breed, like boars, wolves, lox and chickens, leave a pile of dung now and then, about every twenty minutes. " +
                "Pick it up within ten minutes or it rots away, and no more than eight piles lie around in one spot. Three piles and a stone make " +
                "pungent pebbles at the cauldron, so you don't have to buy them from the Bog Witch. Off: tames leave nothing, as in the game. This is " +
                "a server setting.");
            // The cost is fixed by the description at one crystal and one resin for two vials at
            // the forge. Unlike the spice, loom and hoop settings, no purchase is needed first.
            Content.TameDung.Vials = Bind(SecWorld, "Corked vials from crystal", false,
                "Lets you make corked vials yourself at the forge, two from a crystal and a resin, instead of only buying them. Off: corked vials come " +
                "only from the Bog Witch, as in the game. This is a server setting.");
            // Uses the same trailing false as the spice and loom calls. The recipe is fixed at 1
            // iron and 1 fine wood and unlocks after one purchase of barrel hoops from Haldor.
            Content.VendorUnlocks.Hoops = Bind(SecWorld, "Haldor barrel hoop recipe", false,
                "Buying barrel hoops from Haldor once teaches you to forge them yourself from 1 iron and 1 fine wood. Off takes the recipe out of the " +
                "forge, and what you bought is still remembered. This is a server setting.", false);
            // Integer minutes from 0 to 240, default 0. At 0 selling works as in the game. At 30,
            // for example, a sold item can be bought back for 30 minutes at the price paid. The
            // buyback also ends when the player buys it, when the time runs out or when the player
            // leaves.
            Content.TraderLedger.BuybackMinutes = Range(SecWorld, "Trader buyback minutes", 0, 0, 240,
                "Something you sell to Haldor, Hildir or the Bog Witch stays on their shelf for you for this many minutes, at exactly what they paid " +
                "you, in case you sold the wrong thing. Only you see it, and it goes when you buy it back, when the time runs out or when you leave " +
                "the game. 0 is the game's own way: sold is sold. This is a server setting.");
            // Integer coins from 0 to 1000, default 0, where 0 turns mending off. The cost per
            // piece is this value times its quality, so at 20 coins a quality-3 helmet costs 60.
            // Worn pieces come first, and the repair stops at what the purse covers.
            Content.TraderLedger.RepairCoins = Range(SecWorld, "Trader repair coins", 0, 0, 1000,
                "Haldor, Hildir and the Bog Witch mend your gear for coin. A Mend button sits over the Sell button, and each worn piece costs this many " +
                "coins times its quality, what you wear first. If your purse runs short they mend what it covers. 0 is the game's own way, no mending " +
                "at traders. This is a server setting.");
            // Rooms from 0 to 200, where 0 keeps the game's count. Going by the description, a
            // setting of 120 tries 120 rooms and keeps going until it reaches 90, three quarters
            // of 120. The game's own is 40 tries with a stop at 20. It only affects ground
            // generated after the change.
            Content.DungeonRooms.BurialChambers = Range(SecWorld, "Burial chamber rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Black Forest burial chamber tries to lay out. The game tries 40 and stops once it has 20 and every room it " +
                "must have, so most come out small. A bigger number here tries that many and keeps going to three quarters of it. 0 is the game's own. Big dungeons take longer to load on a slow machine. This is a server setting.");
            // Same rules as the burial chambers. The description gives the game's own numbers as
            // 30 tries with a stop at 20, so a value of 30 or below is not described as growing
            // the crypt.
            Content.DungeonRooms.SunkenCrypts = Range(SecWorld, "Sunken crypt rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a swamp sunken crypt tries to lay out. The game tries 30 and stops once it has 20. A bigger number here tries that many and keeps going to three " +
                "quarters of it. 0 is the game's own. This is a server setting.");
            // No game number is stated for this dungeon. The description only says a value above
            // the game's own grows it, so a small nonzero value may change nothing.
            Content.DungeonRooms.FrostCaves = Range(SecWorld, "Frost cave rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a mountain frost cave tries to " +
                "lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the game's own. This is a server setting.");
            // Same pattern as the frost caves: the range is 0 to 200, 0 keeps the game's count,
            // and only values above the game's own are described as growing the mine.
            Content.DungeonRooms.InfestedMines = Range(SecWorld, "Infested mine rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms a Mistlands infested mine tries to lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the " +
                "game's own. This is a server setting.");
            // One setting covers both the Ashlands fortress and the ruin layouts. The range and
            // the three-quarters stopping point match the other room settings above.
            Content.DungeonRooms.AshlandsForts = Range(SecWorld, "Ashlands fortress rooms", 0, 0, 200,
                "New world needed: this only changes dungeons in ground nobody has generated yet. How many rooms an Ashlands fortress or ruin tries to lay out. A bigger number than the game's own tries that many and keeps going to three quarters of it. 0 is the " +
                "game's own. This is a server setting.");
            // Percent per boss beaten, from 0 to 50, where 0 turns it off. It stacks on top of the
            // room settings above. The description counts bosses the world has beaten and says
            // only ground generated after a kill grows.
            Content.DungeonRooms.GrowthPerBoss = Range(SecWorld, "Dungeons grow with each boss", 0, 0, 50,
                "Dungeons generated after a boss falls come out bigger, by this many percent for every boss the world has beaten, on top of the room " +
                "numbers above. So an early crypt stays small and one you find after Moder is a real delve. Only ground generated after the kill counts, " +
                "and what is already there stays as it is. 0 turns it off. This is a server setting.");
            // Comma list of material words or prefab names, such as wood or wood_wall_roof.
            // Waterproofed pieces are spared whatever this holds. Empty spares nothing, and the
            // rest of the pieces still follow Rain wear multiplier.
            Content.Waterproofing.RainSpares = Bind(SecBuild, "Rain spares these pieces", "",
                "Pieces rain never wears down, even under the open sky, while everything else still weathers the way Rain wear multiplier says. Write " +
                "materials or piece names split with commas: wood, corewood, stone, iron, marble, ashstone, ancient or timber, or a prefab name like " +
                "wood_wall_roof. Waterproofed pieces are always spared. Empty spares nothing. This is a server setting.");
            // Bound under SecBuild like the other wear settings. A piece counts as protected only
            // while the fire is burning, so protection stops as soon as the fire goes out.
            Content.Waterproofing.FiresKeepRainOff = Bind(SecBuild, "Fires keep the rain off", false,
                "A piece inside the warmth of a burning fire, a hearth, a brazier or a torch takes no rain wear, so a campfire under the stars keeps the posts around it dry. Once the fire goes out the rain gets to work again. Off is the game's own way. This is a server setting.");
            // Covers the water wear the game applies even without rain. Per the description, that
            // wear drops a piece to half health. Only wooden pieces in the water or at the
            // waterline are spared. Rain wear on dry land is left to the rain settings.
            Content.Waterproofing.DryDocks = Bind(SecBuild, "Wood in water stays sound", false,
                "The game wears down any piece standing in water, a little every minute until it sits at half health, rain or shine, so dock posts, " +
                "pier legs and stilts rot out from under you. Turn this on and wood, core wood, fine wood and every other wooden piece that stands in " +
                "the water or sits right at the waterline takes no wet wear at all. Stone and metal wear the way they always have, and rain on dry land " +
                "still wears down unroofed wood the way Buildings decay in the rain and Rain wear multiplier say. Off is the game's own way. This is a " +
                "server setting.");
            // Comma list of kind:multiplier pairs such as materials:2 or ore:4. A prefab name such
            // as Wood:5 also works. The most exact match wins, so a name beats ore and ore beats
            // materials. Meads start from a stack of 1, so meads:5 gives five per slot, before
            // Stack size multiplier is applied.
            ItemTuning.StackByKind = Bind(SecQoL, "Stack size by kind", "",
                "Stack sizes for one kind of item at a time, on top of Stack size multiplier. Write kind:number split with commas, like " +
                "materials:2, food:1.5, ammo:3, ore:4. Kinds are materials, ore, food, meads, ammo, trophies, fish, valuables and everything, and " +
                "an item's prefab name works too, like Wood:5. Mead bases count as meads and start from a stack of 1, so meads:5 puts five in a slot, " +
                "and Stack size multiplier counts for them too. The most exact one wins: a name before ore, ore before materials. Weapons, armour and tools never stack. Empty " +
                "changes nothing. This is a server setting.");
            // Uses the same kind words and prefab names as StackByKind. Here the number scales
            // weight on top of Item weight multiplier, so 0.5 halves it and 0 makes the item
            // weightless, as in Coins:0.
            ItemTuning.WeightByKind = Bind(SecQoL, "Item weight by kind", "",
                "Weights for one kind of item at a time, on top of Item weight multiplier. Write kind:number split with commas, like " +
                "ore:0.5, Coins:0, trophies:0.25. The kinds are the same as Stack size by kind, and an item's prefab name works too. 0 weighs nothing. " +
                "Empty changes nothing. This is a server setting.");
            // Bound straight on the BepInEx config file under the literal section "0 - Features",
            // not through the helpers, so it does not carry the server-setting wording the others
            // have. The AcceptableValueRange keeps it between 0 and 80 KB. 0 means the game's own
            // 10 KB, not zero.
            Patches.NetworkPacing.QueueKilobytes = Config.Bind("0 - Features", "Network queue size", 0, new ConfigDescription(
                "How much world data, in KB, this machine lets wait for each connection before it holds back more updates. The game uses 10. A server " +
                "with a good line can try 32 to 64 so players far apart see each other move more smoothly; a player on a weak line should leave it at " +
                "0. It only changes how much this machine sends at once, never what is sent, so players and servers without it still join. 0 is the " +
                "game's own, and 80 is the most.", new AcceptableValueRange<int>(0, 80)));
            // Percent of the game's 20 sends a second, limited to 50 to 100 by the
            // AcceptableValueRange, with a default of 100. At 50 the machine sends 10 times a
            // second. The range stops at 100, so the rate can only go down.
            Patches.NetworkPacing.UpdateRatePercent = Config.Bind("0 - Features", "Network update rate", 100, new ConfigDescription(
                "How often this machine sends world updates, in percent of the game's own twenty times a second. 100 is the game's own. Lower it to 75 " +
                "or 50 when your upload is what lags: things arrive a touch later, but far less gets stuck. It never goes above the game's own rate, " +
                "and players and servers without it still join.", new AcceptableValueRange<int>(50, 100)));
            // The range is 10 to 64 with a default of 10, so the cap can never drop below the
            // game's own. The description says only a dedicated server reads it, a hosted game
            // keeps 10, and crossplay allows 31 at most, since the network holds 32 devices
            // including the server.
            Patches.PlayerCap.MostPlayers = Config.Bind("0 - Features", "Most players", 10, new ConfigDescription(
                "How many players a dedicated server lets in at once. 10 is the game's own. Raise it for a big community server, up to 64. It is read " +
                "only on the server itself, so players need nothing extra to join, and a host playing in their own game keeps the game's 10. On a " +
                "crossplay server the PlayFab network holds 32 devices with the server, so 31 players is the most there. More players means more work " +
                "for the server and more upload, so watch the server log and its frame time when you raise it.", new AcceptableValueRange<int>(10, 64)));
            // Bound straight on the config file, and its description says no server sets it. The
            // player chooses. The change takes effect after the game restarts.
            Content.SupporterLegendaries.Upgraded = Config.Bind("0 - Features", "Upgraded legend models", false,
                "Puts the new models on Xiuhcoatl, Draugadrottinn, Ulfrinn's Fang, Duskwarden's Crescent and Hringmaekir in your own game once it starts " +
                "again, so you can judge them next to the old ones. Off keeps the models they have always had, and no server sets it for you.");
            // The minimum and the default are both 2, so this setting can only raise the star
            // limit. Going by the description, each star past two has at most a one-in-two chance.
            // A creature that rolled two stars therefore reaches four at best one time in four.
            // Bosses, tames and players are excluded.
            Content.StarLevels.MostStars = Range(SecCombat, "Most creature stars", 2, 2, 10,
                "The most stars a creature can spawn with. The game stops at 2. Past that, a creature that already rolled two stars keeps rolling with the same chance for each star after, never better than one in two, so three and four stars are rare and ten is a legend even when the star chance is turned right up. Each star adds health, damage and loot the game's own way, one more share of each. Creatures past two stars wear the two star look and show a gold +1, +2 and so on by their stars. Bosses, tames and players are never touched. 2 is the game's own. This is a server setting.");
            // Comma list of biome:stars pairs using the nine listed biome names. A biome entry
            // raises the limit above Most creature stars for that biome. Empty uses the global
            // limit everywhere.
            Content.StarLevels.MostStarsByBiome = Bind(SecCombat, "Most stars by biome", "",
                "A higher star limit for some biomes, over Most creature stars. Write biome:stars split with commas, like Plains:4, Mistlands:5, " +
                "Ashlands:6. Biomes are Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth and Ocean. Empty uses Most " +
                "creature stars everywhere. This is a server setting.");
            // Going by the description, each boss beaten allows one more star past two, capped by
            // the global and biome limits. With Most creature stars at 5 and two bosses down,
            // creatures top out at 4. Off applies the full limits from the start.
            Content.StarLevels.FollowBosses = Bind(SecCombat, "Stars follow bosses beaten", false,
                "Stars past two only open up as the world beats bosses: one more star allowed for every boss down, never past Most creature stars or " +
                "the biome's own limit. A fresh world plays like the game, and the wilds get meaner as you go. Off lets the limits apply from day one. " +
                "This is a server setting.");
            // A fraction from 0 to 0.5 per star past two. At 0.1 a four-star creature has two
            // extra stars, so it is 1.2 times the two-star size. The description caps growth at
            // 2.5 times, so 0.5 reaches the cap at five stars and above.
            Content.StarLevels.SizePerStar = Range(SecCombat, "Size per extra star", 0f, 0f, 0.5f,
                "How much bigger a creature grows for each star past two, as a share of its size. 0.1 makes a four star creature a fifth bigger than a " +
                "two star one. It stops at two and a half times. 0 keeps every creature past two stars at the two star size. This is a server setting.");
            // Comma list of caps in boss order: the first entry applies with no boss beaten, the
            // next with one, and so on. With the eight-value example, a world with eight or more
            // bosses down runs past the end, and skills are uncapped. Per the description, a cap
            // never takes levels away.
            Content.SkillCaps.CapsByBoss = Bind(SecWorld, "Skill caps by bosses beaten", "",
                "Skills stop rising at a cap that lifts as bosses fall. Write the caps in order split with commas, the first for no boss beaten, the " +
                "next for one boss, and so on, like 20, 30, 40, 50, 60, 70, 85, 100. Past the end of the list skills are free again. With Per player " +
                "boss progression on each player counts their own bosses, so someone who skipped a fight stays capped until they win it. It covers every skill, the CysaRa ones too, " +
                "and never takes a level away. Empty is the game's own way. This is a server setting.");
            // Float from 0 to 10 with a default of 1, multiplied on top of Creature loot
            // multiplier. At 2 animals drop twice as much.
            Content.LootMultipliers.AnimalLoot = Range(SecCombat, "Animal loot multiplier", 1f, 0f, 10f,
                "Scales what animals drop when they die, deer, boar, lox, wolves and the rest, on top of Creature loot multiplier. 2 is twice as much. 1 " +
                "is the game's own. This is a server setting.");
            // Same range and default as AnimalLoot. It applies to bosses and stacks on Creature
            // loot multiplier, and trophies are included.
            Content.LootMultipliers.BossLoot = Range(SecCombat, "Boss loot multiplier", 1f, 0f, 10f,
                "Scales what a boss drops when it dies, trophies included, on top of Creature loot multiplier. It counts the game's bosses and the " +
                "CysaRa ones alike. 1 is the game's own. This is a server setting.");
            // Float from 0 to 10 with a default of 1, bound under SecWorld rather than SecCombat.
            // Only stackable items scale. Each scaled stack stays between one and a full stack,
            // and only the first fill of a world-made chest is touched.
            Content.LootMultipliers.ChestLoot = Range(SecWorld, "Found chest loot multiplier", 1f, 0f, 10f,
                "Scales stacks in chests the world made, in dungeons, camps and ruins, the first time they fill. With Loot chests per player on it " +
                "scales each player's own copy. Only things that stack are scaled, so gear and its loot rarity stay one of each, and a stack never " +
                "drops below one or past a full stack. 1 is the game's own. This is a server setting.");
            // Bound under SecCraft. It scales only ore and scrap from deposits, on top of Resource
            // yield multiplier and the Mining skill. Wood and stone are left out.
            Content.LootMultipliers.OreYield = Range(SecCraft, "Ore yield multiplier", 1f, 0f, 10f,
                "Scales ore and scrap from deposits and rocks, copper, tin, iron, silver, black metal and flametal, on top of Resource yield multiplier " +
                "and the Mining skill. Wood and stone are left to Resource yield multiplier. 1 is the game's own. This is a server setting.");
            // Integer percent from 10 to 60 with a default of 30, the game's own. The whole day
            // keeps its length, so 20 gives longer days and 45 gives longer nights in the same
            // time.
            Content.Daylight.NightPercent = Range(SecWorld, "Night length percent", 30, 10, 60,
                "How much of each day is night, in percent. The game gives night 30. 20 makes long days and short nights, 45 long nights. The whole " +
                "day still lasts Day length in seconds, and sleeping still wakes you at dawn. 30 is the game's own. This is a server setting.");
            // Only matters with Seasons on. With Night length percent at 30, summer nights become
            // 18 and winter nights 42, while spring and autumn stay at 30.
            Content.Daylight.SeasonsChangeDaylight = Bind(SecWorld, "Seasons change daylight", false,
                "With Seasons on, summer nights are 12 points shorter and winter nights 12 points longer than Night length percent, the way the north " +
                "really turns. Spring and autumn keep it as set. Off keeps every season the same. This is a server setting.");
            // Bound under the literal section "9 - Crafting and inventory". Semicolons split
            // recipes and commas split ingredients. Tar x6: Resin 8, Coal 4 @ workbench 2 makes
            // six tar from eight resin and four coal at a level-2 workbench. Item 4+2 also sets
            // the extra cost per upgrade, and off removes the recipe. Clearing the field puts
            // every recipe back at once.
            RecipeTuning.RecipeChanges = Bind("9 - Crafting and inventory", "Recipe changes", "",
                "Change what a recipe costs, makes or needs. Split recipes with semicolons. Write the item's prefab name, then x and how many one craft makes, " +
                "then a colon and what it takes, then @ and the station and its level: Tar x6: Resin 8, Coal 4 @ workbench 2; IronNails x20: Iron 1; " +
                "Chain @ forge 1; ArrowFlint: off. Give Item 4+2 to also set how many more each upgrade costs. Off takes a recipe out. Stations are workbench, " +
                "forge, stonecutter, artisan, cauldron, blackforge, galdr, preptable, meadcauldron or none. It works on CysaRa recipes too, and " +
                "clearing it puts every recipe back at once. Empty changes nothing. This is a server setting.");
        }

        /// <summary>
        /// Binds three build settings under SecBuild. Per their descriptions, PlateStrangers needs
        /// Plates on, and lifts answer a plate placed beside them. The three features are therefore
        /// linked through these entries.
        /// </summary>
        private void BindPackDoors()
        {
            // Off by default. Per the description, a plate never opens a locked door, a door that
            // needs a key, or a door behind a ward that would keep out whoever stepped on it. It
            // works together with Double doors open together and with the lift below.
            Content.PackDoors.Plates = Bind(SecBuild, "Pressure plates", false,
                "Adds a pressure plate to the hammer. Step on it and the doors around it swing open, then close again once it has been left alone for a moment. " +
                "Press the use key on a plate to set how close you step, how far it reaches, how long it holds, a delay, toggle mode, doors that start open, " +
                "and who counts: players, your companions, your tames. It never opens a locked door, a door that needs a key, or a door behind a ward whoever " +
                "stepped on it could not open, and a mirrored pair of doors swings together when Double doors open together is on. A plate near a lift calls the lift to its floor. This is a server setting.");
            // Only adds an option the plate's builder can switch on; it does not open plates to
            // strangers by itself. With it off, a plate follows its ward's trust, and guild and
            // party members count when ward sharing is on.
            Content.PackDoors.PlateStrangers = Bind(SecBuild, "Pressure plates let strangers in", false,
                "Lets whoever built a pressure plate switch on Strangers for it, so players the ward does not let in can open its doors too, for a " +
                "shop or a guest hall. Off keeps every plate to the players and companions its ward already trusts, and guild and party members count " +
                "when their ward sharing is on. Needs Pressure plates on. This is a server setting.");
            // Off by default. Per the description, whoever the game assigns the lift to moves it
            // for everyone, it stops rather than come down on someone underneath, and only players
            // the ward lets in can send it.
            Content.PackDoors.Lifts = Bind(SecBuild, "Lifts", false,
                "Adds a lift to the hammer: a floor with a platform that rides straight up to a height you set and back down. Press the use key on it or " +
                "on the platform to send it, or step on a pressure plate beside it to call it to your floor, and hold the alternate place key with use to " +
                "set its height and speed. Whoever the game gives the lift to moves it for everyone, every player sees it glide the same way, and anyone " +
                "standing on it, companions and tames included, rides along. It stops rather than come down on someone standing under it. Only players " +
                "the ward lets in can send it. This is a server setting.");
        }

        /// <summary>
        /// Binds world recovery, dropped-item, tree and floating settings under SecWorld and
        /// SecCraft. Several descriptions depend on other switches, such as World recovery, Felled
        /// trees replant themselves and Seasons, so these entries do nothing without them.
        /// </summary>
        private void BindPackWorld()
        {
            // Needs World recovery on. Only leviathans that go down while this is on are recorded.
            // The description lists what blocks a return: player builds within 30 metres, a grave
            // nearby, or a player close enough to watch.
            Content.LeviathanReturn.Enabled = Bind(SecWorld, "World recovery leviathans", false,
                "Leviathans come back. When one dives away or is mined out, World recovery notes the spot, and once nobody has been near for World " +
                "recovery days it rises again right where it was, with all its ore, the way the game first set it down. The flametal in the Ashlands lava " +
                "counts too. It never rises under a ship, a dock or anything else a player built within 30 metres, or near a grave, and never while a " +
                "player is close enough to watch it happen. Only leviathans that go down while this is on are noted, so ones that sank before stay " +
                "gone. Needs World recovery on. This is a server setting, and only the server or host runs it.");
            // Comma list of name=days pairs such as GoblinCamp2=14, with Leviathan and
            // LeviathanLava as extra names. A name left out waits World recovery days, and a value
            // such as 100000 keeps that place from ever returning.
            Content.WorldRecovery.PlaceDays = Bind(SecWorld, "World recovery days per place", "",
                "Gives some places their own wait instead of World recovery days, as a comma list of name=days, like SunkenCrypt4=3, GoblinCamp2=14, " +
                "Leviathan=5. Use the same names as World recovery places, and Leviathan or LeviathanLava for the leviathans. A place you leave out waits " +
                "World recovery days. A huge number like 100000 means that place never " +
                "comes back. Needs World recovery on. This is a server setting.");
            // Off by default and needs World recovery on. The description says the first player to
            // return is told, and Hugin explains the first time ever.
            Content.WorldRecovery.TellPlayers = Bind(SecWorld, "World recovery tells players", false,
                "The first player to come back to a place World recovery made fresh is told it has woken again, with its dead walking and its chests full. The first time ever, Hugin lands and explains. Needs World recovery on. This is a server setting.");
            // Integer minutes from 0 to 10080, which is seven days. The default of 60 matches the
            // game. 0 means items never vanish. The game's own exceptions, such as a player within
            // 25 metres, still hold.
            Content.DroppedItems.VanishMinutes = Range(SecWorld, "Dropped items vanish after", 60, 0, 10080,
                "How many minutes an item lies on the ground before it vanishes. The game uses 60. The game's own rules still hold: nothing vanishes " +
                "while a player is within 25 metres, inside a player base, stuck in tar, or when it is a placed piece. 0 means dropped items never " +
                "vanish, which keeps everything but lets the ground fill up. This is a server setting.");
            // Applies on top of Dropped items vanish after. Items in a ward, near a base fire or
            // workbench, within 20 metres of a grave, crafted gear and rarity loot are kept
            // however long the timer runs.
            Content.DroppedItems.SafePlaces = Bind(SecWorld, "Dropped items stay in safe places", false,
                "Dropped items never vanish inside an active ward, near a player base fire or workbench, within 20 metres of a grave, and gear a player " +
                "crafted or loot with a rarity step never vanishes anywhere, so a lost sword or an Epic drop waits for you however long you are gone. " +
                "Everything else follows Dropped items vanish after. This is a server setting.");
            // Only acts when an item's time is up. It moves the item into a chest with room within
            // 10 metres, skipping private chests, carts, ships and chests someone has open.
            Content.DroppedItems.IntoChests = Bind(SecWorld, "Dropped items tidy into chests", false,
                "When a dropped item's time is up and a chest with room stands within 10 metres, it goes into that chest instead of vanishing. The " +
                "same chests as Chests collect items on the ground: never a private chest, a cart, a ship or a chest someone has open. This is a " +
                "server setting.");
            // Integer metres from 0 to 100, default 0. At 30 no sapling grows within 30 metres of
            // any crafting station. Only matters with replanting on.
            Patches.TreeReplantPatches.KeepClear = Range(SecCraft, "Tree replant keep clear", 0, 0, 100,
                "No sapling is planted within this many metres of a workbench, forge or any other crafting station, so the trees you clear around your " +
                "base stay cleared while the forest further out grows back. 0 plants right up to the stations. Only matters while Felled trees replant " +
                "themselves is on. This is a server setting.");
            // Two options, default "Same tree". Unlike the Choice calls further down, it passes no
            // extra argument after the description. Any tree that grows here can give a sapling to
            // a tree that has none.
            Patches.TreeReplantPatches.Species = Choice(SecCraft, "Tree replant species", "Same tree",
                new string[] { "Same tree", "Any tree that grows here" },
                "Which sapling a felled tree leaves behind. Same tree plants the kind that stood there. Any tree that grows here draws one at random " +
                "from every sapling that suits the land at that spot, so a birch wood can come back mixed with beech and oak, and a tree with no " +
                "sapling of its own gets one that suits the land, if there is one. Only matters while Felled trees replant themselves is on. This is a server setting.");
            // Only matters with Seasons and replanting both on. Spring doubles Tree replant
            // chance, summer and autumn keep it as set, and winter plants nothing.
            Patches.TreeReplantPatches.FollowSeasons = Bind(SecCraft, "Tree replanting follows the seasons", false,
                "With Seasons on, the forest grows back with the year: in spring Tree replant chance counts twice, in summer and autumn it counts as " +
                "set, and in winter no sapling is planted at all, the ground is frozen. Needs Seasons and Felled trees replant themselves on. This is a server setting.");
            // Three options, with the default repeated as a trailing argument. Break in one hit
            // also affects old stumps. No stump removes the stump's wood and plants the sapling as
            // soon as the tree falls.
            Content.TreeStumps.Mode = Choice(SecCraft, "Tree stumps", "As in the game",
                new string[] { "As in the game", "Break in one hit", "No stump" },
                "What a felled tree leaves behind. As in the game leaves a stump you chop away. Break in one hit makes every stump, old ones too, go " +
                "with a single hit from a tool that can cut it. No stump means a tree you fell leaves no stump at all, so you also miss the bit of wood " +
                "a stump gives, and Felled trees replant themselves plants the sapling as soon as the tree falls. This is a server setting.", "As in the game");
            // Comma list of prefab names and group words, read when an item is dropped, so
            // changing it does not affect items already on the ground. Treasure and rarity have
            // the meanings given here, and they also apply to Items that sink.
            Content.FloatRules.Floats = Bind(SecWorld, "Items that float", "",
                "Items that float on water even with Everything floats off, as a comma list of item prefab names, like SerpentScale, IronNails, and these " +
                "group words: trophies, meat, hides, gear, treasure, ores, bars and rarity. Gear is weapons, armour, tools and trinkets, treasure is " +
                "coins, rubies, amber, amber pearls and silver necklaces, and rarity is any piece with a loot rarity step or a Jarl weapon or piece of Jarl gear. Empty adds nothing. " +
                "Read when an item is dropped. This is a server setting.");
            // Takes the same names and group words as Items that float and wins over both float
            // settings, so ores sinks ore even when everything floats. Empty sinks nothing extra.
            Content.FloatRules.Sinks = Bind(SecWorld, "Items that sink", "",
                "Items that sink in water, as a comma list of item prefab names and the same group words as Items that float. This wins over Everything " +
                "floats and Items that float, so you can float everything but the ore, or sink the wood that the game lets float. Empty sinks nothing " +
                "extra. Read when an item is dropped. This is a server setting.");
        }

        /// <summary>
        /// Binds the map and multiplayer settings. Server settings use the Choice or Bind helpers
        /// under SecWorld. The player's own choices sit under SecQoL, and three of them are wrapped
        /// in Own.
        /// </summary>
        private void BindPackMap()
        {
            // Five options, default "Off". The server keeps its own shared map file beside the
            // world save. Sharing only adds land to maps and never removes any. Map only at
            // cartography tables holds shared land back until a table is read.
            Content.MapShare.Mode = Choice(SecWorld, "Server map share", "Off",
                new string[] { "Off", "Everyone", "Guild", "Party", "Guild and party" },
                "The server keeps one shared map for the world. What each player explores goes to the server, which saves it in its own file beside the world " +
                "save and hands it back to everyone on the list when they join and as they play, so the land your friends found shows on your map the way " +
                "land from a cartography table does. Everyone shares with all players, Guild with your guild, Party with your party, and Guild and party " +
                "with both. Map only at cartography tables holds the shared land back until you read a table. It only adds to maps: nothing on anyone's " +
                "own map is ever taken away, and a player who turns Keep my map to myself on, or leaves, keeps their map as it is. Off: as in the game, " +
                "maps are only shared at cartography tables. This is a server setting.");
            // Only matters with Server map share on. A marker is removed from the server only by
            // the player who placed it. Death markers are never shared, and the map-table options
            // keep other players' markers off a given map.
            Content.MapShare.Markers = Bind(SecWorld, "Server map shares markers", false,
                "With Server map share on, the markers players place are kept on the server too and shared with the same people. The server never " +
                "forgets a marker by itself: only the player who placed it can take it away, so a lost map gets its markers back on the next join. " +
                "Removing someone else's marker only takes it off your own map. Copy markers from map tables off, or a player's own Take markers " +
                "other players left on map tables off, keeps other players' markers off that map. Death markers are never shared. Off: only the " +
                "explored land is shared. This is a server setting.");
            // Bound with Config.Bind alone, not wrapped in Own like the three settings after it.
            // Its description says it always stays the player's own choice, even on a server that
            // controls player options.
            Content.MapShare.KeepMine = Config.Bind(SecQoL, "Keep my map to myself", false,
                "On a server with Server map share, your explored land and markers stay on your own map and are not sent, and nothing shared comes in. Your map keeps everything it already has. This one always stays your own choice, even on a server that controls player options.");
            // Wrapped in Own with a second argument of false, matching the bound default. Per the
            // description, a server that controls player options overrides it while connected.
            Content.MultiplayerTweaks.SkipValkyrie = Own(Config.Bind(SecQoL, "Skip the Valkyrie ride", false,
                "A new character starts standing at the start stone instead of riding in on the Valkyrie, and the opening text and film for a new world are left out too. On a server that controls player options, the server's value is used while you are connected."), false);
            // Same Own wrapping, with false matching the default. Per the description, CysaRa's
            // own Hugin news is never marked as read, so it still appears.
            Content.MultiplayerTweaks.TutorialsRead = Own(Config.Bind(SecQoL, "Tutorials you turned off count as read", false,
                "While Hugin's tutorials are turned off in the game's settings, every tutorial you run into is marked as read, so turning them back on later does not bring a flock of old lessons. " +
                "CysaRa's own news from Hugin, like boss warnings, legendary rumours and the first village, is never marked, so it waits for you. On a server that controls player options, the server's value is used while you are connected."), false);
            // The AcceptableValueList limits the entry to its four strings, and Own gets "As in
            // the game" again, matching the bound default. Bundle together still writes every
            // entry to the log. Every option only changes the pop up, not what the player learns.
            Content.UnlockPopups.Mode = Own(Config.Bind(SecQoL, "New unlock pop ups", "As in the game",
                new ConfigDescription("The pop up in the corner when you learn something new. As in the game shows them all. Hide build pieces skips the " +
                "ones for new build pieces and crafting stations, so a stack of wood does not bury you in them. Hide all skips the new item, recipe, " +
                "material and trophy ones too. Bundle together shows everything you learn within a moment as one pop up for each kind, with the names " +
                "in it, and every entry still goes to your log. You still learn everything, the pop up just stays away. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("As in the game", "Bundle together", "Hide build pieces", "Hide all"))), "As in the game");
            // Four options with the default repeated as a trailing argument. No shout keeps the
            // shout local with no map mark. Group only limits it to party and guild. Off says
            // nothing.
            Content.MultiplayerTweaks.Arrival = Choice(SecWorld, "Arrival message", "As in the game",
                new string[] { "As in the game", "No shout", "Group only", "Off" },
                "What happens when a player joins and shouts I have arrived. As in the game: everyone hears the shout and sees it on the map. No shout: it " +
                "is said out loud for those nearby only, with no mark on the map. Group only: only your party and guild members hear it and " +
                "see where you came in. Off: nothing is said. This is a server setting.", "As in the game");
            // Three options. Once you have been there shows each pin only after the player walks
            // within 50 metres. Markers players place are never touched.
            Content.MultiplayerTweaks.PlacePins = Choice(SecWorld, "Trader and start stone pins", "As in the game",
                new string[] { "As in the game", "Once you have been there", "Hidden" },
                "The map icons for Haldor, Hildir, the Bog Witch and the start stone. As in the game: they show for everyone as soon as the place " +
                "exists. Once you have been there: each player sees one only after walking within 50 metres of it, so finding a trader means something " +
                "again. Hidden: they never show. Markers players place themselves are never touched. This is a server setting.", "As in the game");
            // Always on and Always off set PvP for everyone and lock the tick box. Combined with
            // No friendly fire in groups, Always on spares guild and party members.
            Content.MultiplayerTweaks.Pvp = Choice(SecWorld, "Player versus player", "Players choose",
                new string[] { "Players choose", "Always on", "Always off" },
                "Players choose: as in the game, each player ticks PvP in the inventory. Always on or Always off sets it for everyone and locks the tick " +
                "box. Always on with No friendly fire in groups on makes guilds and parties fight everyone but their own. This is a server setting.", "Players choose");
            // Three options, default "As in the game". Group only sends a ping to party and guild
            // members only, and Off blocks pinging the map.
            Content.MultiplayerTweaks.Pings = Choice(SecWorld, "Map pings", "As in the game",
                new string[] { "As in the game", "Group only", "Off" },
                "Pings from the map. As in the game: everyone sees them. Group only: a ping reaches only your party and guild members. Off: nobody can " +
                "ping the map. This is a server setting.", "As in the game");
        }
    }
}
