using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa.Content;
using System;
using System.IO;
using System.Linq;
using UnityEngine;


namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the ward, bed, rest bench, tombstone and early-biome settings. Each entry is
        /// stored in a static field on the content class named to its left. An entry is found in
        /// the config file by its section and key, so renaming a key leaves values users saved
        /// under the old name behind. Several descriptions here name other entries by their key,
        /// such as Sleep without setting spawn, and must be updated when those keys change.
        /// </summary>
        private void BindPackWards()
        {
            // Every ward entry in this group defaults to off, so an existing world keeps the
            // game's own ward behaviour until a server turns each one on.
            CysaRa.Content.GuildWards.Enabled = Bind(SecWorld, "Guild wards", false, "A ward can belong to a guild. On a ward you built, the game's alternate place key held with use, Shift and E by default, steps its access through your group, just you, and your guild. A guild ward lets in everyone in that guild for as long as they are in it, even when the builder leaves, and the guild leader and officers can switch it on and off with the use key as if they had built it. Guild members who leave or are kicked lose access at once. Needs Guilds on. Off: wards work as before and any guild a ward was given to is kept for when it is back on. This is a server setting.");
            CysaRa.Content.WardGuard.Portals = Bind(SecWorld, "Wards guard portals", false, "Nobody but the portal's own builder can step through a portal that stands inside an active ward they have no access to, and the portal destination picker stays shut for them too. Whoever the ward lets in through party or guild sharing, or as a guild ward, counts as having access, like everywhere else. Off: anyone can use any portal, as in the game. This is a server setting.");
            CysaRa.Content.WardGuard.Stations = Bind(SecWorld, "Wards guard stations and beds", false, "Inside an active ward you have no access to, you cannot use workbenches, forges and other crafting stations, feed or empty smelters, kilns, furnaces, windmills and spinning wheels, use cooking stations and ovens, or lie down in a bed. Anything you built yourself stays yours even inside somebody else's ward. Off: only chests, doors and the few things the game already guards are locked, as in the game. This is a server setting.");
            CysaRa.Content.WardGuard.Crops = Bind(SecWorld, "Wards guard crops", false, "Crops, berry bushes and anything else you can pick inside an active ward can only be picked by players the ward lets in, so nobody harvests your fields while you are away. Off: anyone can pick anything, as in the game. This is a server setting.");
            CysaRa.Content.WardGuard.Rides = Bind(SecWorld, "Wards guard boats and carts", false, "Inside an active ward you have no access to, you cannot steer a boat or hitch yourself to a cart. Your own boat or cart stays yours, even parked in somebody else's ward. Off: anyone can take any boat or cart, as in the game. This is a server setting.");
            // The default equals the upper limit of 1, so this can only lower monster damage,
            // never raise it. 0.5 halves it and 0 removes it.
            CysaRa.Content.WardGuard.MonsterDamage = Range(SecWorld, "Monster damage in wards", 1f, 0f, 1f, "How much damage monsters do to building pieces inside an active ward, as a share of the usual. 0.5 is half, 0 means monsters cannot hurt your warded buildings at all. Players, tames, fire and the weather are not affected, so raids still hurt the people in them. 1 is the game's own damage. This is a server setting.");
            CysaRa.Content.BedRest.SleepWithoutSpawn = Bind(SecPlayer, "Sleep without setting spawn", false, "Hold the alternate place key, Left Shift unless you changed it, and press the use key on a bed to lie down and sleep in it without claiming it or making it your spawn point. Your own spawn stays where it was. The game's own rules for sleeping still apply: it has to be night, with a roof, a fire nearby, no enemies around and you dry. Any bed works, even one another player claimed, unless Sleep only in unclaimed beds is on. Off is the game's own way. This is a server setting.");
            // Only has meaning while Sleep without setting spawn is on. Its description names that
            // entry by key.
            CysaRa.Content.BedRest.UnclaimedOnly = Bind(SecPlayer, "Sleep only in unclaimed beds", false, "While Sleep without setting spawn is on, you can only sleep that way in a bed nobody has claimed, or in one of your own, never in a bed another player claimed. This is a server setting.");
            // The default "Off" must stay spelled exactly as one of the listed options. The
            // options are plain strings, so any change in spelling makes a different choice.
            CysaRa.Content.RestBench.Mode = Choice(SecPlayer, "Rest bench", "Off", new[] { "Off", "Everyone nearby", "Vote" }, "Adds a Rest bench to the hammer, under Furniture. Sit by a burning fire on a full stomach, with three meals eaten, and use it while holding the build alternate key to let the day move on to its next part: morning to midday, midday to evening, evening to nightfall. Your meals wear down as if you had lived through that time. At night use a bed. With more than one player online, Everyone nearby needs every player within 20 m of the bench, and Vote asks everyone and rests when more than half agree within 30 seconds. Alone it always works. Off hides the bench. This is a server setting.");
            // A chance from 0 to 1. The default of 0.15 cuts short about 15 of every 100 rests.
            CysaRa.Content.RestBench.AmbushChance = Range(SecPlayer, "Rest bench ambush chance", 0.15f, 0f, 1f, "The chance that something from the dark cuts your rest short while Rest bench is on. Half the time passes, half the meal is used and two or three creatures of the biome come at you. 0 means you always rest in peace. This is a server setting.");
            // The upper limit of 3 lets a rest cost up to three times the meals of the time
            // skipped. 1 matches that time and 0.5 halves it.
            CysaRa.Content.RestBench.FoodCost = Range(SecPlayer, "Rest bench food cost", 1f, 0f, 3f, "How much of your meals a rest uses while Rest bench is on. 1 wears them down as if you had lived through the time you skipped, 0.5 is half that and 0 costs nothing. This is a server setting.");
            // Bound straight through Config.Bind rather than the Bind helper, and its description
            // does not call it a server setting. The first KeyCode is the key and the rest are
            // modifiers, so the default is V held with Left Alt.
            CysaRa.Content.RestBench.VoteKey = Config.Bind(SecPlayer, "Rest vote key", new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt), "When someone asks to rest at a Rest bench on a server set to Vote, press it within 30 seconds to agree. Empty turns the key off.");
            // The first option, Anyone, is the default and leaves tombstones as the game has them.
            CysaRa.Content.TombLock.Who = Choice(SecWorld, "Who can open a tombstone", "Anyone", new[] { "Anyone", "Owner and group", "Owner only" }, "Who may open the tombstone you leave when you die. Owner and group lets in you, your party while Parties is on and your guild while Guilds is on. Owner only is just you. Players in god mode can always open it, so an admin can help. Anyone is the game's own way. This is a server setting.");
            // An int range of 0 to 600 minutes, so the longest timed lock is ten hours. 0 is not a
            // short lock: its description makes it a lock with no end.
            CysaRa.Content.TombLock.Minutes = Range(SecWorld, "Tombstone lock minutes", 0, 0, 600, "How many minutes after a death the tombstone stays locked by Who can open a tombstone, before anyone may open it. Its hover shows how long is left. Nothing is ever destroyed; the tombstone only opens up. 0 keeps it locked for as long as it stands. This is a server setting.");
            CysaRa.Content.TombLock.OnlyGive = Bind(SecWorld, "Tombstones only give", false, "Nothing can be put into a tombstone, not by dragging, not by quick moving and not with place stacks, so nobody can keep one as free storage that never breaks. Taking your things out still works, save a drag onto another item that would swap that item in, and an emptied tombstone still goes away on its own. Off: tombstones take items like any chest, as in the game. This is a server setting.");
            CysaRa.Content.EarlyBiomes.Enabled = Bind(SecWorld, "Early biomes stay early", false, "Creatures that only start to spawn once a later boss is dead stay out of the earlier biomes, so a new player in the Meadows or the Black Forest does not meet what the old hands woke up. A biome keeps the spawns of its own boss and the ones before it: the Meadows block anything that needs the Elder or later, the Black Forest anything that needs Bonemass or later, and so on up to the Mistlands. Raids are trimmed only with Upgraded sieges on: raids from the game and from other mods are not touched unless Siege book gives them creatures of its own, but the sieges CysaRa adds, the Ashen Host siege from Faction sieges and the seasonal ones, leave out creatures from any land whose boss still stands, and one with nobody left does not come. To stop a raid altogether, list it in Sieges switched off. Creatures already in the world stay. Off: every spawn follows the world, as in the game. This is a server setting.");
            // Measured in metres from the world centre, from 0 to 12000. 0 applies the rules
            // everywhere rather than nowhere. The value does nothing while Early biomes stay early
            // is off.
            CysaRa.Content.EarlyBiomes.Radius = Range(SecWorld, "Early biomes safe radius", 0, 0, 12000, "How far from the middle of the world, in metres, Early biomes stay early holds back spawns, so the land around the start stays gentle and further out the world grows with you. 0 means the whole world. The sieges it trims are trimmed everywhere, whatever this says. Only matters while Early biomes stay early is on. This is a server setting.");
        }

        /// <summary>
        /// Binds the collector and extra building piece settings, plus Haldor's plans, which only
        /// matter while Hidden game pieces need finding first is on.
        /// </summary>
        private void BindPackCollectors()
        {
            // Each collector has its own switch, but all three share Capacity and FillChests
            // below.
            CysaRa.Content.Collectors.TarOn = Bind(SecCraft, "Tar collector", false, "The Tar collector in the hammer, in the crafting tab, for 10 wood and 2 iron at a forge. Build it within 10 metres of a tar pit in the Plains and it slowly fills with tar by itself, even while nobody is near. Press use on it to take what it holds. It stops if the tar pit is gone. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
            CysaRa.Content.Collectors.FeatherOn = Bind(SecCraft, "Feather collector", false, "The Feather collector in the hammer, in the crafting tab, for 6 wood and 2 feathers at a workbench. Build it on a living tree in the Meadows, the Black Forest or the Plains and birds slowly leave feathers in it, even while nobody is near. Nothing comes while it rains, and if the tree is cut down it stops. With Seasons on, birds bring more in spring and fewer in autumn and winter. Press use on it to take what it holds. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
            CysaRa.Content.Collectors.GuckOn = Bind(SecCraft, "Guck collector", false, "The Guck collector in the hammer, in the crafting tab, for 4 ancient bark and 1 iron at a forge. Build it in the Swamp within 12 metres of a guck sack hanging on a tree and it slowly drips full of guck, even while nobody is near. Burst the sack and it stops. Press use on it to take what it holds. Off takes it out of the build menu, and ones already built stop collecting. This is a server setting.");
            // Minutes per item range from 0.5 to 1440, and 1440 is 24 × 60, one whole day. With
            // the default of 30 minutes and a capacity of 10, a tar collector fills in 300 game
            // minutes, five game hours.
            CysaRa.Content.Collectors.TarMinutes = Range(SecCraft, "Tar collector minutes", 30f, 0.5f, 1440f, "How many minutes of game time the Tar collector takes to gather one tar. Needs Tar collector. This is a server setting.");
            // With the defaults, 20 × 10 = 200 game minutes to fill, before the season changes the
            // pace.
            CysaRa.Content.Collectors.FeatherMinutes = Range(SecCraft, "Feather collector minutes", 20f, 0.5f, 1440f, "How many minutes of game time the Feather collector takes to gather one feather, before the season changes it. Needs Feather collector. This is a server setting.");
            CysaRa.Content.Collectors.GuckMinutes = Range(SecCraft, "Guck collector minutes", 30f, 0.5f, 1440f, "How many minutes of game time the Guck collector takes to gather one guck. Needs Guck collector. This is a server setting.");
            // An int from 1 to 100, so a collector always holds at least one item.
            CysaRa.Content.Collectors.Capacity = Range(SecCraft, "Collector capacity", 10, 1, 100, "How much a Tar, Feather or Guck collector holds before it is full and waits to be emptied, by you or, with Collectors fill a chest beside them on, into a chest beside it. This is a server setting.");
            CysaRa.Content.Collectors.FillChests = Bind(SecCraft, "Collectors fill a chest beside them", false, "A Tar, Feather or Guck collector puts what it gathers straight into a chest within 2.5 metres of it, or what Station chest range gives collector, as long as nobody has that chest open and it has room. Only when no chest beside it can take more does the collector fill up and wait. Private and locked chests, and chests on carts or ships, are left alone. This is a server setting.");
            CysaRa.Content.HiddenPieces.MoreOn = Bind(SecBuild, "More hidden game pieces", false, "About thirty-five more of the game's own pieces that you normally only find out in the world, now in the hammer: Dvergr tables, chairs, stools, beds, shelves, banners, curtains, lanterns, poles, beams and stake walls at the black forge, Fuling roofs, fences, poles, stairs, walls, banners and beds at the workbench, a wooden ledge, and Ashlands stone walls, floors and stairs at the stonecutter. Pieces the game already lets you build are never touched. Taking one down with the hammer gives back what it cost, and one you built never drops anything more. Off takes them out of the build menu. Pieces already built stay standing. This is a server setting.");
            CysaRa.Content.HiddenPieces.PieceList = Bind(SecBuild, "Extra piece list", "", "Your own changes to the extra pieces, for Dvergr and marble pieces and More hidden game pieces. Split entries with ; and write each as the prefab name, a colon, then the cost, like goblin_fence: Wood 4, BoneFragments 2 at piece_workbench. The station after at is optional and is the workbench if left out. A prefab that is not on either list is added too, with More hidden game pieces on, if it is a real building piece that drops no loot. Write off instead of a cost to take a piece out, like goblin_banner: off. Empty keeps the lists as they are. This is a server setting.");
            CysaRa.Content.HiddenPieces.NeedFinding = Bind(SecBuild, "Hidden game pieces need finding first", false, "The extra pieces from Dvergr and marble pieces and More hidden game pieces only show in your hammer once you have found where they come from, or bought their plans with Haldor sells building plans. Stand within 30 metres of a Fuling village or Fuling tower in the Plains and every Fuling piece unlocks. Any Dvergr building in the Mistlands or the Ashlands unlocks every Dvergr piece, doors too. Black marble ruins in the Mistlands unlock the black marble, and the old stone ruins of the Ashlands unlock the grausten pieces. The wooden ledge needs no finding. A piece from Extra piece list that fits none of these unlocks when you stand near one. Each character remembers what it has found. Off shows them all as soon as you have the materials. This is a server setting.");
            // Depends on NeedFinding above, and its description names that entry by key.
            CysaRa.Content.HiddenPlans.Enabled = Bind(SecBuild, "Haldor sells building plans", false, "While Hidden game pieces need finding first is on, Haldor sells building plans, so you do not have to clear village after village. Fuling plans cost 300 coins once Moder is dead, black marble plans 400 and Dvergr plans 500 once Yagluth is dead, and Ashlands stone plans 600 once the Queen is dead. A plan unlocks every piece of its kind for the character that buys it, the same as finding them, and he sells each one once to each character. Plans you already found the pieces for are not offered, and he offers a kind only while Dvergr and marble pieces or More hidden game pieces has put it in the hammer. Off: Haldor sells only his own goods. This is a server setting.");
        }

        /// <summary>
        /// Binds the training yard, fishing, spearfishing and ground effect settings. The fishing
        /// entries sit in SecWorld alongside the world settings.
        /// </summary>
        private void BindPackSkills()
        {
            // 0 turns the training yard off, so the default leaves dummies and targets as the game
            // has them. XpMultiplier only matters above 0.
            CysaRa.Content.TrainingYard.SkillCap = Range(SecCombat, "Training yard skill cap", 0, 0, 100, "Turns the training dummy and the archery target into a real training yard, up to this skill level. Hits on them teach at the pace of Training yard XP multiplier, a counter above the dummy shows your damage per second, and you get a summary when you stop. Past the cap they teach nothing, and they teach nothing while you stand idle, so no farming them overnight. Swing after swing wears you out and teaches less, so rest now and then. Blocking the dummy teaches blocking, and warrior companions spar with it, up to the same share of their top level. 0 is off. This is a server setting.");
            // The lower limit of 1 means the yard can speed learning but never slow it. 3 triples
            // the pace.
            CysaRa.Content.TrainingYard.XpMultiplier = Range(SecCombat, "Training yard XP multiplier", 1f, 1f, 5f, "How much faster skills rise at the training yard while it is on. 1 is the normal pace, 3 is three times as fast. Needs Training yard skill cap. This is a server setting.");

            // Defaults to off, which keeps the game's own fishing. Every other fishing entry below
            // says it needs this one.
            CysaRa.Content.Fishing.Enabled = Bind(SecWorld, "Fishing minigame", false, "A real fight after the bite. Answer the bite in time, then hold block to reel and let go to give line, keep the line in the gold zone, steer against runs with the strafe keys and let go when the fish jumps. Too tight and the line snaps, too slack and the fish throws the hook. Your Fishing skill widens the zone. Adds new fish in every biome with sizes and records, legendary fish, fishing spots with ripples and gulls, a fish journal, fish food, bait from your catches and a trophy plaque. With Living Water on it also brings deep sea fish, nets and trawls for ships, crab pots and bottles with wrecks in them. The rod can be made and upgraded at the workbench, legendary fish fight in three rounds, a small fish can stay on the hook as live bait, with Seasons on some fish bite far less out of their season, and fishing close to friends can bring up a shoal. Off is the game's own fishing. This is a server setting.");
            CysaRa.Content.Fishing.Difficulty = Choice(SecWorld, "Fishing difficulty", "Relaxed", new[] { "Relaxed", "Normal", "Hard" }, "How hard the fish fight in the fishing minigame. Relaxed has a wide gold zone, a slow line, gentle runs and jumps, one free save a fight when the line would snap or the fish would throw the hook, and a common fish comes in within about 5 to 10 seconds; rare and legendary fish still put up a long fight. Normal is a narrower zone and longer fights, Hard pulls harder with a narrow zone and no second chances. Keeping the needle in the gold reels faster and tires the fish quicker on every setting. Needs Fishing minigame on. This is a server setting.");
            CysaRa.Content.Fishing.Rewards = Bind(SecWorld, "Fishing rewards", false, "Makes fishing pay a bit more. A small common fish sometimes comes up two at once, more often with Fishing skill and a better rod. Your Fishing skill rises faster from fights. A perfect or quick catch can bring up something with it: bait, a few coins, amber, an amber pearl, a ruby, a legend lure, chitin or a message in a bottle at sea, picked by the biome. The fish journal gives a small gift the first time you find 3, 6, 10, 15 and 20 kinds and your first legendary: bait, legend lures, the makings of a trophy plaque. Rarer fish sell to Haldor for a little more, live bait and shoals bring up rare fish a bit more often, sunken chests come up a little more, the derby pays more and gives everyone on the board a few coins, and a legendary catch is told to everyone on the server. None of it outclasses the gear of the biome you fish in. Needs Fishing minigame on. This is a server setting.");
            // KeyCode.None gives an empty shortcut, so the journal key starts unbound until a
            // player sets one.
            CysaRa.Content.Fishing.JournalKey = Config.Bind(SecWorld, "Fish journal key", new KeyboardShortcut(KeyCode.None), "Press it to open your fish journal: every fish, how many you caught and your biggest. It also opens from a fish trophy plaque and sits in the Saga Book. Needs Saga Book and Fishing minigame: with fishing off the key opens the Saga Book at its creatures page.");
            // From 0 to 30 in-game days between derbies. 0 holds none, and 7 holds one every
            // seventh day.
            CysaRa.Content.Fishing.DerbyEvery = Range(SecWorld, "Fishing derby every", 0, 0, 30, "Every this many in-game days the server holds a fishing derby from morning to sundown. Each fish scores against the biggest of its own kind, so a fat perch can beat a small tuna. Everyone sees who leads, and at sundown the top three get 150, 75 and 40 coins, or 200, 100 and 50 with Fishing rewards on. 0 is off. Needs Fishing minigame on. This is a server setting.");
            // This entry and the next are per-player choices bound straight through Config.Bind.
            // Their descriptions promise the server never changes them. Moving them to the Bind
            // helper would put them among the entries described as server settings.
            CysaRa.Content.Fishing.TapToReel = Config.Bind(SecWorld, "Fishing tap to reel", false, "Tap block once to start reeling and tap it again to stop, so you never hold the button through a fight. Answering the bite is still one tap. Needs Fishing minigame on. This is your own setting, the server never changes it.");
            CysaRa.Content.Fishing.SteerAssist = Config.Bind(SecWorld, "Fishing steer assist", false, "Leans the rod against every run for you and lets the line go while a fish is in the air, so the fight is only about keeping the needle in the gold. Made for hands that can't do it all at once. Needs Fishing minigame on. This is your own setting, the server never changes it.");
            CysaRa.Content.Fishing.Recipes = Bind(SecWorld, "Fish recipes", false, "Thirteen dishes for the new fish, at least one for every biome and the sea. They cook at the cauldron, the cooking station and the oven, each at the station level of its biome, with that biome's own vegetables and mushrooms. Grilled brook trout on the cooking station, bog eel broth, ice char chowder, sunbream barley bake, glowgill in sap glaze, cinder eel pie from the oven, frost cod chowder and more. A legendary fish cuts into four fillets for two feasts that feed the whole table. Each dish sits next to the game's own food of its biome and never beats the best of it, it just leans its own way. Swordfish steaks need Living Water. Needs Fishing minigame on. This is a server setting.");
            CysaRa.Content.Spearfishing.Enabled = Bind(SecWorld, "Spearfishing", false, "Throw a spear or a harpoon, or shoot an arrow or a bolt, at a fish in the water to catch it. The fish goes into your bag, or lands at your feet when the bag is full. A catch raises your Fishing skill and the skill of the weapon. The higher your Fishing, the wider your strike and the surer your catch, and bigger fish slip away more often. This is a server setting.");
            // A float from 0 to 3, where 0 is off, 1 is modest and 2 is twice as strong. Its
            // description leaves paved road speed to Path speed multiplier whenever that is above
            // 1.
            CysaRa.Content.GroundEffects.Strength = Range(SecPlayer, "Ground effects", 0f, 0f, 3f, "The ground under your feet changes how you move. Paved roads and dirt paths are fast, easy on stamina and let you carry more, and carts roll lighter on them. Stone and wood floors are a little quicker. Snow, deep snow and swamp mud slow you, cut your jump and tire you, and ash wears you down. Fields you have tilled are soft going. In the Meadows, Black Forest, Plains and Mistlands, rain turns dirt and fields to mud, and with Seasons and Seasons change the weather on, winter grass in the Meadows and Black Forest counts as snow. 1 gives modest effects, 2 twice as strong. 0 is off. Path speed multiplier still sets the speed on paved road when it is above 1. This is a server setting.");
        }

        /// <summary>
        /// Binds the world save, fire, snow, stand swap and trophy display settings, then
        /// initialises the trophy displays.
        /// </summary>
        private void BindPackHearth()
        {
            CysaRa.Content.HearthSave.Smooth = Bind(SecWorld, "Smooth world saves", false, "Makes the hitch when the world saves shorter on big worlds. The game only writes the parts of the world that changed since the last save, but it still copies the extra data of every object in the world before it starts. On, only the objects that are about to be written are copied, so the file on disk is exactly the same and the game is held still for less time. Pairs well with a lower World save interval minutes. Turn on Detailed log to see how long each save held the game. Only the host or server saves, so this is a server setting.");
            CysaRa.Content.HearthFires.AnyWood = Bind(SecCraft, "Fires burn any wood", false, "Fires that take wood also take fine wood, core wood, elder bark, yggdrasil wood, blackwood and coal from your hotbar, and the better wood lasts longer: two pieces of fuel for fine wood, core wood, elder bark and coal, three for yggdrasil wood and blackwood. Pressing use still only adds plain wood, so you never burn good wood by accident. Off, fires take plain wood only, as the game does. This is a server setting.");
            CysaRa.Content.HearthFires.NeedLighting = Bind(SecCraft, "Fires need lighting", false, "A fire you build, or one that has burnt out, stays cold until you light it, even with wood in it. Put fuel in, then press use with a torch in your hand, with another fire burning close by, or with a flint in your bag, which it uses up. Builder companions light the fires they feed. Fires in the Ashlands light themselves. Only fires players built are touched, and fires you can switch on and off work as always. Off, fuel burns the moment it goes in, as the game does. This is a server setting.");
            CysaRa.Content.HearthFires.RefillCandles = Bind(SecCraft, "Refill candles", false, "Candles you built take fuel again after they burn down, the same as a torch, so you no longer have to break and rebuild them. With Stations use nearby chests on for fires, they fill from your chests too. Off, a burnt out candle stays out, as the game does. This is a server setting.");
            // AcceptableValueList limits this string entry to the four listed values, compared as
            // exact strings. BepInEx replaces any other value read from the file with the first
            // entry, Preset. It is bound in SecQoL through Config.Bind as a local choice, which
            // its description says no server sets.
            CysaRa.Content.HearthSnow.Snow = Config.Bind(SecQoL, "Lighter graphics snow", "Preset", new ConfigDescription("How many flakes a snowstorm draws, for machines that slow down in the mountains. Preset follows Lighter graphics and only thins the snow on Low end. Keep leaves snowstorms as the game has them. Less draws half the flakes. Least draws a fifth. The storm, the cold and what you can see through it do not change, only how many flakes are drawn on your screen. It is yours alone: it is never sent to anyone and no server can set it.", new AcceptableValueList<string>("Preset", "Keep", "Less", "Least")));
            CysaRa.Content.HearthStands.Swap = Bind(SecBuild, "Swap gear with stands", false, "Point at an armour stand and press Stand swap key to trade the helmet, chest, legs and cape you wear for what the stand holds, all in one go, and wear what you took. Point at an item stand or weapon rack to trade what is in your hand for the weapon, shield, tool or torch on it. An empty stand takes your gear and a stand with gear fills empty hands. Nothing is ever lost: if your bag has no room the swap does not start, and if something still does not fit it lands at your feet. Rarity, enchantments and quality stay on every piece. With Item stands take any item on, racks hold any hand item. Stands inside a ward follow the ward. This is a server setting.");
            // T alone, with no modifier.
            CysaRa.Content.HearthStands.SwapKey = Config.Bind(SecBuild, "Stand swap key", new KeyboardShortcut(KeyCode.T), "Press it while you point at an armour stand, item stand or weapon rack to swap your gear with it. Only works when Swap gear with stands is on. Empty turns the key off.");
            CysaRa.Content.TrophyDisplays.Enabled = Bind(SecBuild, "Trophy displays", false, "Three trophy pieces in the hammer, in the furniture tab, built at a workbench: a Trophy plaque for a wall (6 wood, 2 bronze nails), a Trophy pedestal of stone with a glowing rune band (12 stone, 4 iron nails, 1 surtling core) and a Trophy rack, a long wall shelf that holds four trophies (10 fine wood, 4 bronze nails). They take trophies and nothing else, like an item stand. A nameplate on each shows the creature's name, on the plaque and pedestal also who put the trophy up and on which day; on the rack that shows when you look at the trophy. Forsaken power stands works with them too. Off takes them out of the build menu, and ones already built keep working. This is a server setting.");
            // Called after TrophyDisplays.Enabled is assigned. Moved above that bind, it would run
            // while the field is still unset.
            CysaRa.Content.TrophyDisplays.Init();
        }

        /// <summary>
        /// Binds chest and door access modes, their key and the map privacy setting. ApplyExisting
        /// and CartsAndShips only take effect while Access modes is on.
        /// </summary>
        private void BindPackAccess()
        {
            CysaRa.Content.PieceAccess.Enabled = Bind(SecBuild, "Access modes", false, "Every chest and door a player builds gets an access mode its builder picks: Private for the builder alone, Party, Guild, Party and guild, or Public for everyone. The builder looks at it and presses Access key to change it, and anyone looking at it sees the mode and who built it. Nobody else can open it, take from it, stack into it, swing the door or take the piece down, and the server checks every request as well. A Public piece opens for all, but only its builder takes it down. Admins can always open and change any of them. Companions and stations only use chests their owner may open, and auto doors, double doors and pressure plates never open a door for someone who may not use it. Personal chests stay their builder's alone, as in the game, but admins can open them too. Party goes by Parties and Guild by Guilds. Off is the game's own way. This is a server setting.");
            // Private is the default and the first option, so a chest built with Access modes on
            // is closed to others until its builder cycles the mode.
            CysaRa.Content.PieceAccess.DefaultMode = Choice(SecBuild, "Default access", "Private", new[] { "Private", "Party", "Guild", "Party and guild", "Public" }, "The access mode a chest or door gets when it is built while Access modes is on: Private, Party, Guild, Party and guild or Public. Its builder can change it any time with Access key. This is a server setting.");
            CysaRa.Content.PieceAccess.ApplyExisting = Bind(SecBuild, "Apply access to existing pieces", false, "Chests and doors built before Access modes was on follow Default access too. Off, they stay open to everyone as before, until their builder picks a mode with Access key. Needs Access modes. This is a server setting.");
            CysaRa.Content.PieceAccess.CartsAndShips = Bind(SecBuild, "Access on carts and ships", false, "Carts and the storage on ships get an access mode too, the same as chests, so only the players it allows can open them or take them down. Off, anyone can open them, the game's own way. Needs Access modes. This is a server setting.");
            // The default is K with Left Alt. The Left Shift hold that locks doors, promised in
            // the description, is not part of this shortcut.
            CysaRa.Content.PieceAccess.Key = Config.Bind(SecBuild, "Access key", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt), "Look at a chest or door you built and press it to change who may use it: Private, Party, Guild, Party and guild, Public, then round again. Admins can change any chest or door. Hold Left Shift as you press it on a door to lock that door so it only opens by hand: it never opens as you walk up, pressure plates leave it and companions leave it shut, which keeps tames in their pen. Do the same again to unlock it. Only works when Access modes is on. Empty turns the key off.");
            CysaRa.Content.MapPrivacy.Enabled = Bind(SecWorld, "Map shows only group members", false, "Players see each other on the map only when they share a party or a guild. Admins still see everyone, when Admin panel Steam IDs is empty or lists them. The map's own switch for showing your position still counts, so a player who hides stays hidden from everyone, and Parties show on the map shows each player to their own party and guild only. This is a server setting.");
        }

        /// <summary>
        /// Binds the Hall Board and Bryti settings, then initialises the Hall Board once all of
        /// them are bound.
        /// </summary>
        private void BindPackHall()
        {
            CysaRa.Content.HallBoard.Allowed = Bind(SecContent, "Hall Board", false, "Adds the Hall Board to the hammer, in the misc tab: a big wooden board full of pinned notes for 12 wood, 2 resin and 2 leather scraps at a workbench. It looks after the area around it, 8 to 40 m, or the whole work area marker it stands in. Press Use on it to write the jobs for your base: Lights (light every torch, sconce and brazier at dusk, put them out at dawn and keep them fuelled), Furnace work (feed smelters and blast furnaces from the chests until they made the bars you asked for), Kitchen (cook so many of one dish and leave a stock of the raw food alone), Fuel (fires, ovens, kilns and the hearth), Fields (harvest, plant again and fill the seed chest), Tames (fill feeders and troughs and pick up what lies around the pens), Repairs (mend damaged pieces with materials from the chests) and Haul (move items from one chest to another). Each job gets a priority, a time of day, its progress and what it is missing, and a stuck job puts a pin on your map. A Bryti hired at the board, with Bryti on, works the Lights, Fuel, Tames and Haul jobs; nothing else takes the jobs up. Jobs only use chests inside the area, never locked ones, and leave paused stations alone. Station queues, barracks orders and Stations fuel themselves keep working as before. This is a server setting.");

            CysaRa.Content.Bryti.Allowed = Bind(SecContent, "Bryti", false, "Lets you hire a Bryti at a Hall Board, the old Norse steward who runs a farm for its owner. Open the board and hire him for 50 coins from your bag. He lives at the board and does the light jobs himself: lights, fuel, feeders and hauling. He is not free: every morning he takes his wage in coins from the chests in the board's area, or two pieces of food when they hold too few coins, and with neither he sits on his hands until you pay. He can't be hurt. Let him go from the board. Only matters when Hall Board is on. This is a server setting.");
            // An int from 1 to 100. The lower limit of 1 means a hired Bryti always costs
            // something each morning.
            CysaRa.Content.Bryti.Wage = Range(SecContent, "Bryti daily wage", 10, 1, 100, "How many coins the Bryti takes from the chests in the board's area each morning. When they hold fewer coins than that, he takes two pieces of food instead. Needs Bryti and Hall Board on. This is a server setting.");

            // Stays after both Allowed entries and Wage are assigned. Running it earlier would see
            // those fields unset.
            CysaRa.Content.HallBoard.Init();
        }
    }
}
