/*
 * Registers the settings for several feature packs (wards, beds, rest bench, tombstones, early
 * biomes, collectors, hidden pieces, training yard, fishing, ground effects, hearth, stands,
 * trophies, access modes, map privacy and the Hall Board) and stores each resulting config entry
 * in a static member of the class that owns that feature. Nothing is returned: the feature classes
 * hold the entries. Most entries go through the Bind, Range and Choice helpers. Key shortcuts and
 * the toggles described as a player's own go straight to BepInEx's Config.Bind. Within these
 * methods, the one ordering that matters is that TrophyDisplays.Init and HallBoard.Init come after
 * the entries of their own pack are assigned.
 */
using BepInEx;
using BepInEx.Configuration;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the protection settings: guild wards, what an active ward guards, bed rest, the
        /// rest bench, tombstone locks and early-biome spawns. Each call's result is assigned
        /// straight to a static member, so the only effect of this method is filling those members.
        /// </summary>
        private void BindPackWards()
        {
            // Defaults to false, so guild-owned wards stay inactive until turned on. The text says
            // this needs Guilds, but nothing here reads that setting.
            GuildWards.Enabled = Bind(SecWorld, "Guild wards", false,
                "A ward can belong to a guild. On a ward you built, the alternate use key and use, " +
                "Shift and E by default, steps its access through your group, just you, and your " +
                "guild. A guild ward lets in everyone in that guild for as long as they are in it, " +
                "even when the builder leaves, and the guild leader and officers can switch it on " +
                "and off with the use key as if they had built it. Guild members who leave or are " +
                "kicked lose access at once. Needs Guilds on. Off: wards work as before and any " +
                "guild a ward was given to is kept for when it is back on. This is a server setting.");

            // The four WardGuard switches are separate booleans, each false by default, so
            // portals, stations, crops and rides can be guarded in any combination.
            WardGuard.Portals = Bind(SecWorld, "Wards guard portals", false,
                "Nobody can step through a portal that stands inside an active ward they have no " +
                "access to, and the portal destination picker stays shut for them too. Your party, " +
                "your guild and guild wards count as access, like everywhere else. Off: anyone can " +
                "use any portal, as in the game. This is a server setting.");
            // One entry covers both crafting and production stations and beds, so through this
            // setting beds cannot be guarded apart from workbenches and smelters.
            WardGuard.Stations = Bind(SecWorld, "Wards guard stations and beds", false,
                "Inside an active ward you have no access to, you cannot use workbenches, forges and " +
                "other crafting stations, feed or empty smelters, kilns, furnaces, windmills and " +
                "spinning wheels, use cooking stations and ovens, or lie down in a bed. Anything you " +
                "built yourself stays yours even inside somebody else's ward. Off: only chests, doors " +
                "and the few things the game already guards are locked, as in the game. This is a " +
                "server setting.");
            // Bound on its own like the other guards. Turning crops on does not turn on any of the
            // other WardGuard entries.
            WardGuard.Crops = Bind(SecWorld, "Wards guard crops", false,
                "Crops, berry bushes and anything else you can pick inside an active ward can only be " +
                "picked by players the ward lets in, so nobody harvests your fields while you are " +
                "away. Off: anyone can pick anything, as in the game. This is a server setting.");
            // Boats and carts share this single switch. The text's exception for a player's own
            // boat or cart is not expressed in the binding itself.
            WardGuard.Rides = Bind(SecWorld, "Wards guard boats and carts", false,
                "Inside an active ward you have no access to, you cannot steer a boat or hitch yourself " +
                "to a cart. Your own boat or cart stays yours, even parked in somebody else's ward. " +
                "Off: anyone can take any boat or cart, as in the game. This is a server setting.");
            // The numbers line up with the text as default 1, lowest 0 and highest 1. Because the
            // top of the range is the game's own damage, this setting can only lessen monster
            // damage to warded pieces, never raise it.
            WardGuard.MonsterDamage = Range(SecWorld, "Monster damage in wards", 1f, 0f, 1f,
                "How much damage monsters do to building pieces inside an active ward, as a share " +
                "of the usual. 0.5 is half, 0 means monsters cannot hurt your warded buildings at " +
                "all. Players, tames, fire and the weather are not affected, so raids still hurt " +
                "the people in them. 1 is the game's own damage. This is a server setting.");

            // Bound in the player section even though its text calls it a server setting. The
            // section only decides where the entry sits in the config file.
            BedRest.SleepWithoutSpawn = Bind(SecPlayer, "Sleep without setting spawn", false,
                "Hold the alternate place key, Left Shift unless you changed it, and press the use key on a bed " +
                "to lie down and sleep in it without claiming it or making it your spawn point. Your own spawn " +
                "stays where it was. The game's own rules for sleeping still apply: it has to be night, with a " +
                "roof, a fire nearby, no enemies around and you dry. Any bed works, even one another player claimed, " +
                "unless Sleep only in unclaimed beds is on. Off is the game's own way. This is a server setting.");
            // Its text says it only acts while Sleep without setting spawn is on, but the two
            // booleans are bound separately and nothing here links them.
            BedRest.UnclaimedOnly = Bind(SecPlayer, "Sleep only in unclaimed beds", false,
                "While Sleep without setting spawn is on, you can only sleep that way in a bed nobody has claimed, " +
                "or in one of your own, never in a bed another player claimed. This is a server setting.");

            // The stored value is one of these three strings, with the default "Off" first.
            // Renaming an option means a config file still holding the old spelling would match
            // none of them.
            RestBench.Mode = Choice(SecPlayer, "Rest bench", "Off",
                new[] { "Off", "Everyone nearby", "Vote" },
                "Adds a Rest bench to the hammer, under Furniture. Sit by a burning fire on a " +
                "full stomach, with three meals eaten, and use it while holding the build " +
                "alternate key to let the day move on to its next part: morning to midday, " +
                "midday to evening, evening to nightfall. Your meals wear down as if you had " +
                "lived through that time. At night use a bed. With more than one player online, " +
                "Everyone nearby needs every player within 20 m of the bench, and Vote asks " +
                "everyone and rests when more than half agree within 30 seconds. Alone it " +
                "always works. Off hides the bench. This is a server setting.");
            // A probability from 0 to 1 with a default of 0.15. That is roughly one rest in seven
            // cut short, and at 1 every rest would be ambushed.
            RestBench.AmbushChance = Range(SecPlayer, "Rest bench ambush chance", 0.15f, 0f, 1f,
                "The chance that something from the dark cuts your rest short while Rest bench is " +
                "on. Half the time passes, half the meal is used and two or three creatures of the " +
                "biome come at you. 0 means you always rest in peace. This is a server setting.");
            // The range runs up to 3, so a rest can cost up to three times the time-based wear.
            // The default of 1 matches the time skipped exactly.
            RestBench.FoodCost = Range(SecPlayer, "Rest bench food cost", 1f, 0f, 3f,
                "How much of your meals a rest uses while Rest bench is on. 1 wears them down as if you " +
                "had lived through the time you skipped, 0.5 is half that and 0 costs nothing. This is " +
                "a server setting.");
            // Bound with Config.Bind directly rather than the server helpers, and its text carries
            // no server-setting line, so each player keeps their own key. In a BepInEx
            // KeyboardShortcut the first key is the main key and the rest are modifiers, so the
            // default is Left Alt plus V.
            RestBench.VoteKey = Config.Bind(SecPlayer, "Rest vote key", new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt),
                "When someone asks to rest at a Rest bench on a server set to Vote, press it within 30 seconds to agree. " +
                "Empty turns the key off.");

            // Default "Anyone" keeps the game's behaviour. The three options run from least to
            // most restrictive.
            TombLock.Who = Choice(SecWorld, "Who can open a tombstone", "Anyone",
                new[] { "Anyone", "Owner and group", "Owner only" },
                "Who may open the tombstone you leave when you die. Owner and group lets in you, your party and your " +
                "guild. Owner only is just you. Players in god mode can always open it, so an admin can help. " +
                "Anyone is the game's own way. This is a server setting.");
            // An integer count of minutes from 0 to 600, which is ten hours at most. Zero does not
            // unlock at once: by its text it keeps the tombstone locked for as long as it stands,
            // so a short lock needs at least 1.
            TombLock.Minutes = Range(SecWorld, "Tombstone lock minutes", 0, 0, 600,
                "How many minutes after a death the tombstone stays locked by Who can open a tombstone, before " +
                "anyone may open it. Its hover shows how long is left. Nothing is ever destroyed; the tombstone only " +
                "opens up. 0 keeps it locked for as long as it stands. This is a server setting.");
            // Independent of Who can open a tombstone and Tombstone lock minutes. Blocking
            // deposits can be switched on with tombstones left open to anyone.
            TombLock.OnlyGive = Bind(SecWorld, "Tombstones only give", false,
                "Nothing can be put into a tombstone, not by dragging, not by quick moving and not with place stacks, " +
                "so nobody can keep one as free storage that never breaks. Taking your things out works exactly as " +
                "before, and an emptied tombstone still goes away on its own. Off: tombstones take items like any " +
                "chest, as in the game. This is a server setting.");

            // Master switch for the spawn filtering. The radius below only matters while this is
            // true, though the two are bound with no link between them here.
            EarlyBiomes.Enabled = Bind(SecWorld, "Early biomes stay early", false,
                "Creatures that only start to spawn once a later boss is dead stay out of the earlier biomes, so a " +
                "new player in the Meadows or the Black Forest does not meet what the old hands woke up. A biome " +
                "keeps the spawns of its own boss and the ones before it: the Meadows block anything that needs the " +
                "Elder or later, the Black Forest anything that needs Bonemass or later, and so on up to the Mistlands. " +
                "Raids from the game and from other mods are not touched, but the sieges CysaRa adds, the Ashen " +
                "Host siege from Faction sieges and the seasonal ones, leave out creatures from any land whose boss " +
                "still stands, and one with nobody left does not come. To stop a raid altogether, list it in Disabled " +
                "sieges. Creatures already in the world stay. Off: every spawn follows the world, as in the game. " +
                "This is a server setting.");
            // An integer distance in metres from 0 to 12000. Zero is a special case meaning the
            // whole world, not an empty area. By its text, 2000 would keep the rules only within
            // 2000 m of the world's middle.
            EarlyBiomes.Radius = Range(SecWorld, "Early biomes safe radius", 0, 0, 12000,
                "How far from the middle of the world, in metres, Early biomes stay early keeps its rules, so the " +
                "land around the start stays gentle and further out the world grows with you. 0 means the whole " +
                "world. Only matters while Early biomes stay early is on. This is a server setting.");
        }

        /// <summary>
        /// Binds the three collectors and the hidden game pieces. Each collector has its own on
        /// switch and gather time, while capacity and the chest option are shared by all three.
        /// </summary>
        private void BindPackCollectors()
        {
            // Each collector has its own boolean, so tar, feather and guck collectors can be
            // offered independently.
            Collectors.TarOn = Bind(SecCraft, "Tar collector", false,
                "The Tar collector in the hammer, in the crafting tab, for 10 wood and 2 iron " +
                "at a forge. Build it within 10 metres of a tar pit in the Plains and it slowly " +
                "fills with tar by itself, even while nobody is near. Press E on it to take what " +
                "it holds. It stops if the tar pit is gone. Off takes it out of the build menu, " +
                "and ones already built stop collecting. This is a server setting.");
            // Off by default like the other two collectors. The seasonal change its text mentions
            // is not part of this entry; Feather collector minutes holds only the base time.
            Collectors.FeatherOn = Bind(SecCraft, "Feather collector", false,
                "The Feather collector in the hammer, in the crafting tab, for 6 wood and 2 " +
                "feathers at a workbench. Build it on a living tree in the Meadows, the Black " +
                "Forest or the Plains and birds slowly leave feathers in it, even while nobody " +
                "is near. Nothing comes while it rains, and if the tree is cut down it stops. " +
                "With Seasons on, birds bring more in spring and fewer in autumn and winter. " +
                "Press E on it to take what it holds. Off takes it out of the build menu, and " +
                "ones already built stop collecting. This is a server setting.");
            // Bound like the tar and feather switches. Nothing here requires any other collector
            // to be on.
            Collectors.GuckOn = Bind(SecCraft, "Guck collector", false,
                "The Guck collector in the hammer, in the crafting tab, for 4 ancient bark and " +
                "1 iron at a forge. Build it in the Swamp within 12 metres of a guck sack " +
                "hanging on a tree and it slowly drips full of guck, even while nobody is near. " +
                "Burst the sack and it stops. Press E on it to take what it holds. Off takes it " +
                "out of the build menu, and ones already built stop collecting. This is a " +
                "server setting.");
            // Game minutes per item, from 0.5 up to 1440, with a default of 30. The lower bound
            // keeps the interval above zero. With the default Capacity of 10, an untouched tar
            // collector would take about 10 × 30 = 300 game minutes to fill.
            Collectors.TarMinutes = Range(SecCraft, "Tar collector minutes", 30f, 0.5f, 1440f,
                "How many minutes of game time the Tar collector takes to gather one tar. " +
                "This is a server setting.");
            // Default 20 is the base time before seasons change it, so with Capacity 10 a feather
            // collector fills in about 200 game minutes at that base rate.
            Collectors.FeatherMinutes = Range(SecCraft, "Feather collector minutes", 20f, 0.5f, 1440f,
                "How many minutes of game time the Feather collector takes to gather one " +
                "feather, before the season changes it. This is a server setting.");
            // Same range and default as the tar collector, so out of the box guck and tar gather
            // at the same pace.
            Collectors.GuckMinutes = Range(SecCraft, "Guck collector minutes", 30f, 0.5f, 1440f,
                "How many minutes of game time the Guck collector takes to gather one guck. " +
                "This is a server setting.");
            // An integer from 1 to 100 shared by all three collectors. The lower bound of 1 means
            // a collector can always hold at least one item.
            Collectors.Capacity = Range(SecCraft, "Collector capacity", 10, 1, 100,
                "How much a Tar, Feather or Guck collector holds before it is full and waits for you to empty it. " +
                "This is a server setting.");
            // A single switch for all three collectors. Turning it on does not change Capacity,
            // which still applies once the chests beside a collector are full.
            Collectors.FillChests = Bind(SecCraft, "Collectors fill a chest beside them", false,
                "A Tar, Feather or Guck collector puts what it gathers straight into a chest within 2.5 " +
                "metres of it, as long as nobody has that chest open and it has room. Only when every chest " +
                "beside it is full does the collector fill up and wait. Private chests are left alone. " +
                "This is a server setting.");

            // Off by default. Its text says pieces already built stay standing when it is turned
            // off, so switching it off only affects the build menu.
            HiddenPieces.MoreOn = Bind(SecBuild, "More hidden game pieces", false,
                "About forty more of the game's own pieces that you normally only find out in the world, now in " +
                "the hammer: Dvergr tables, chairs, stools, beds, shelves, banners, curtains, lanterns, poles, " +
                "beams and stake walls at the black forge, Fuling roofs, fences, poles, stairs, walls, banners " +
                "and beds at the workbench, a wooden ledge, more black marble, and Ashlands stone walls, floors " +
                "and stairs at the stonecutter. Pieces the game already lets you build are never touched. " +
                "Taking one down with the hammer gives back what it cost. Off takes them out of the build " +
                "menu. Pieces already built stay standing. This is a server setting.");
            // Bound as a plain string with no acceptable-value list, so BepInEx accepts any text
            // here. The entry format in its description is not enforced when the entry is bound.
            HiddenPieces.PieceList = Bind(SecBuild, "Extra piece list", "",
                "Your own changes to the extra pieces, for Dvergr and marble pieces and More hidden game " +
                "pieces. Split entries with ; and write each as the prefab name, a colon, then the " +
                "cost, like goblin_fence: Wood 4, BoneFragments 2 at piece_workbench. The station after " +
                "at is optional and is the workbench if left out. A prefab that is not on either list is " +
                "added too, if it is a real building piece that drops no loot. Write off instead of a cost " +
                "to take a piece out, like goblin_totempole: off. Empty keeps the lists as they are. " +
                "This is a server setting.");
            // Applies to pieces from both Dvergr and marble pieces and More hidden game pieces, so
            // it matters only while at least one of those supplies extra pieces.
            HiddenPieces.NeedFinding = Bind(SecBuild, "Hidden game pieces need finding first", false,
                "The extra pieces from Dvergr and marble pieces and More hidden game pieces only show in " +
                "your hammer once you have stood within 30 metres of one out in the world, so a Fuling roof " +
                "unlocks at a Fuling village and a Dvergr lantern in the Mistlands. Each character remembers " +
                "what it has found. Off shows them all as soon as you have the materials. This is a server setting.");
        }

        /// <summary>
        /// Binds the skill-related packs: the training yard, the fishing minigame with its extras,
        /// spearfishing and ground effects.
        /// </summary>
        private void BindPackSkills()
        {
            // An integer level from 0 to 100 that both switches the feature and limits it: 0 turns
            // the training yard off, and any other value is the highest level it will train.
            TrainingYard.SkillCap = Range(SecCombat, "Training yard skill cap", 0, 0, 100,
                "Turns the training dummy and the archery target into a real training yard, up to this skill " +
                "level. Hits on them teach faster, a counter above the dummy shows your damage per second, and " +
                "you get a summary when you stop. Past the cap they teach nothing, and they teach nothing while " +
                "you stand idle, so no farming them overnight. Swing after swing wears you out and teaches less, " +
                "so rest now and then. Blocking the dummy teaches blocking, and warrior companions spar with it, " +
                "up to the same share of their top level. 0 is off. This is a server setting.");
            // The range starts at 1, so the multiplier can speed skill gain up to five times but
            // never slow it. It is bound on its own, and its text ties it to a non-zero skill cap.
            TrainingYard.XpMultiplier = Range(SecCombat, "Training yard XP multiplier", 1f, 1f, 5f,
                "How much faster skills rise at the training yard while it is on. 1 is the normal pace, 3 is three " +
                "times as fast. Needs Training yard skill cap. This is a server setting.");

            // Master switch for the minigame. Difficulty, rewards, the journal key, the derby, the
            // two assists and recipes all say they need it, yet each is bound independently here.
            Fishing.Enabled = Bind(SecWorld, "Fishing minigame", false,
                "A real fight after the bite. Answer the bite in time, then hold block to reel and let go to " +
                "give line, keep the line in the gold zone, steer against runs with A and D and let go when the " +
                "fish jumps. Too tight and the line snaps, too slack and the fish throws the hook. Your Fishing " +
                "skill widens the zone. Adds new fish in every biome with sizes and records, legendary fish, " +
                "fishing spots with ripples and gulls, a fish journal, fish food, bait from your catches and a " +
                "trophy plaque. With Living Water on it also brings deep sea fish, nets and trawls for ships, " +
                "crab pots and bottles with wrecks in them. The rod can be made and upgraded at the workbench, " +
                "legendary fish fight in three rounds, a small fish can stay on the hook as live bait, with Seasons " +
                "on some fish only bite in their season, and fishing close to friends can bring up a shoal. Off is " +
                "the game's own fishing. This is a server setting.");
            // Default "Relaxed" is the first and easiest of the three options. The stored value is
            // the option's exact string.
            Fishing.Difficulty = Choice(SecWorld, "Fishing difficulty", "Relaxed",
                new[] { "Relaxed", "Normal", "Hard" },
                "How hard the fish fight in the fishing minigame. Relaxed has a wide gold zone, a slow line, gentle " +
                "runs and jumps, one free save a fight when the line would snap or the fish would throw the hook, " +
                "and a common fish comes in within about 5 to 10 seconds; rare and legendary fish still put up a long " +
                "fight. Normal is a narrower zone and longer fights, Hard pulls harder with a narrow zone and no " +
                "second chances. Keeping the needle in the gold reels faster and tires the fish quicker on every " +
                "setting. Needs Fishing minigame on. This is a server setting.");
            // Off by default, so the minigame runs without the extra payouts unless this is turned
            // on separately.
            Fishing.Rewards = Bind(SecWorld, "Fishing rewards", false,
                "Makes fishing pay a bit more. A small common fish sometimes comes up two at once, more often " +
                "with Fishing skill and a better rod. Your Fishing skill rises faster from fights. A perfect or " +
                "quick catch can bring up something with it: bait, a coin pouch, amber, an amber pearl, a ruby, " +
                "chitin or a message in a bottle at sea, picked by the biome. The fish journal gives a small gift " +
                "the first time you find 3, 6, 10, 15 and 20 kinds and your first legendary: bait, legend lures, " +
                "the makings of a trophy plaque. Rarer fish sell to Haldor for a little more, live bait and " +
                "shoals bring up rare fish a bit more often, sunken chests come up a little more, the derby pays " +
                "more and gives everyone on the board a few coins, and a legendary catch is told to everyone on " +
                "the server. None of it outclasses the gear of the biome you fish in. Needs Fishing minigame on. " +
                "This is a server setting.");
            // Default KeyCode.None gives an empty shortcut, so no key opens the journal until a
            // player sets one. Bound with Config.Bind directly, so it is kept per player.
            Fishing.JournalKey = Config.Bind(SecWorld, "Fish journal key", new KeyboardShortcut(KeyCode.None),
                "Press it to open your fish journal: every fish, how many you caught and your biggest. It also " +
                "opens from a fish trophy plaque and sits in the Saga Book. Only works when Fishing minigame is on.");
            // An integer count of in-game days from 0 to 30, where 0 disables the derby. A value
            // of 7, for example, would hold a derby once every seven in-game days.
            Fishing.DerbyEvery = Range(SecWorld, "Fishing derby every", 0, 0, 30,
                "Every this many in-game days the server holds a fishing derby from morning to sundown. Each fish " +
                "scores against the biggest of its own kind, so a fat perch can beat a small tuna. Everyone sees " +
                "who leads, and at sundown the top three get 150, 75 and 40 coins. 0 is off. Needs Fishing " +
                "minigame on. This is a server setting.");
            // Bound straight through Config.Bind as a plain boolean, matching its text that each
            // player sets it and the server never changes it.
            Fishing.TapToReel = Config.Bind(SecWorld, "Fishing tap to reel", false,
                "Tap block once to start reeling and tap it again to stop, so you never hold the button through " +
                "a fight. Answering the bite is still one tap. Needs Fishing minigame on. This is your own " +
                "setting, the server never changes it.");
            // Personal like Fishing tap to reel, and bound the same way. The two assists are
            // separate, so either can be used without the other.
            Fishing.SteerAssist = Config.Bind(SecWorld, "Fishing steer assist", false,
                "Leans the rod against every run for you and lets the line go while a fish is in the air, so " +
                "the fight is only about keeping the needle in the gold. Made for hands that can't do it all " +
                "at once. Needs Fishing minigame on. This is your own setting, the server never changes it.");
            // Off by default. Like the other fishing extras, it is a separate switch from the
            // minigame itself.
            Fishing.Recipes = Bind(SecWorld, "Fish recipes", false,
                "Thirteen dishes for the new fish, at least one for every biome and the sea. They cook at the cauldron, the " +
                "cooking station and the oven, each at the station level of its biome, with that biome's own " +
                "vegetables and mushrooms. Grilled brook trout on the cooking station, bog eel broth, ice char " +
                "chowder, sunscale barley bake, glowgill in sap glaze, cinder eel pie from the oven, frost cod " +
                "chowder and more. A legendary fish cuts into four fillets for two feasts that feed the whole " +
                "table. Each dish sits next to the game's own food of its biome and never beats the best of it, " +
                "it just leans its own way. Swordfish steaks need Living Water. Needs Fishing minigame on. " +
                "This is a server setting.");

            // Unlike the fishing extras, its text does not say it needs the minigame, and nothing
            // here links it to Fishing.Enabled.
            Spearfishing.Enabled = Bind(SecWorld, "Spearfishing", false,
                "Throw a spear or a harpoon, or shoot an arrow or a bolt, at a fish in the water to catch it. " +
                "The fish goes into your bag, or lands at your feet when the bag is full. A catch raises your " +
                "Fishing skill and the skill of the weapon. The higher your Fishing, the wider your strike and " +
                "the surer your catch, and bigger fish slip away more often. This is a server setting.");

            // A float strength from 0 to 3 with a default of 0, so ground effects are off out of
            // the box. Its text makes 2 twice as strong as 1, so 3 is three times the modest
            // level.
            GroundEffects.Strength = Range(SecPlayer, "Ground effects", 0f, 0f, 3f,
                "The ground under your feet changes how you move. Paved roads and dirt paths are fast, easy on " +
                "stamina and let you carry more, and carts roll lighter on them. Stone and wood floors are a " +
                "little quicker. Snow, deep snow and swamp mud slow you, cut your jump and tire you, and ash " +
                "wears you down. Fields you have tilled are soft going. Rain turns dirt and fields to mud, and " +
                "with Seasons change the weather on, winter grass counts as snow. 1 gives modest effects, 2 twice " +
                "as strong. 0 is off. Path speed multiplier still sets the speed on paved road when it is above " +
                "1. This is a server setting.");
        }

        /// <summary>
        /// Binds the hearth pack (world saves, fires, candles and snow), then gear-swapping stands
        /// and trophy displays, and starts the trophy displays once their switch is bound.
        /// </summary>
        private void BindPackHearth()
        {
            // Off by default. Its text states that the saved file is unchanged and only the pause
            // shrinks, so turning it on should not change what is saved.
            HearthSave.Smooth = Bind(SecWorld, "Smooth world saves", false,
                "Makes the hitch when the world saves shorter on big worlds. The game only writes the parts " +
                "of the world that changed since the last save, but it still copies the extra data of every " +
                "object in the world before it starts. On, only the objects that are about to be written are " +
                "copied, so the file on disk is exactly the same and the game is held still for less time. " +
                "Pairs well with a lower World save interval minutes. Turn on Detailed log to see how long " +
                "each save held the game. Only the host or server saves, so this is a server setting.");
            // Off by default, and separate from Fires need lighting, so wider fuel choice and
            // lighting can be turned on independently.
            HearthFires.AnyWood = Bind(SecCraft, "Fires burn any wood", false,
                "Fires that take wood also take fine wood, core wood, elder bark, yggdrasil wood, blackwood and " +
                "coal from your hotbar, and the better wood lasts longer: two pieces of fuel for fine wood, core " +
                "wood, elder bark and coal, three for yggdrasil wood and blackwood. Pressing use still only adds " +
                "plain wood, so you never burn good wood by accident. Off, fires take plain wood only, as the "
                + "game does. This is a server setting.");
            // Its text limits this to fires players built and leaves switchable fires alone. The
            // binding itself is a single boolean with no such split.
            HearthFires.NeedLighting = Bind(SecCraft, "Fires need lighting", false,
                "A fire you build, or one that has burnt out, stays cold until you light it, even with wood in it. Put "
                + "fuel in, then press use with a torch in your hand, with another fire burning close by, or with a "
                + "flint in your bag, which it uses up. Builder companions light the fires they feed. Fires in the "
                + "Ashlands light themselves. Only fires players built are touched, and fires you can switch on and "
                + "off work as always. Off, fuel burns the moment it goes in, as the game does. This is a server "
                + "setting.");
            // Its text ties refilling from chests to another setting, Stations use nearby chests.
            // This entry only turns refilling on.
            HearthFires.RefillCandles = Bind(SecCraft, "Refill candles", false,
                "Candles you built take fuel again after they burn down, the same as a torch, so you no longer have "
                + "to break and rebuild them. With Stations use nearby chests on for fires, they fill from your "
                + "chests too. Off, a burnt out candle stays out, as the game does. This is a server setting.");
            // Bound with a full ConfigDescription so it can carry an AcceptableValueList. BepInEx
            // replaces any text outside the list with the list's first value, so a hand-typed
            // "Half" would become "Preset". It sits in the quality-of-life section, and by its
            // text it is never sent to anyone.
            HearthSnow.Snow = Config.Bind(SecQoL, "Lighter graphics snow", "Preset",
                new BepInEx.Configuration.ConfigDescription(
                    "How many flakes a snowstorm draws, for machines that slow down in the mountains. "
                    + "Preset follows Lighter graphics and only thins the snow on Low end. Keep leaves "
                    + "snowstorms as the game has them. Less draws half the flakes. Least draws a fifth. "
                    + "The storm, the cold and what you can see through it do not change, only how many "
                    + "flakes are drawn on your screen. It is yours alone: it is never sent to anyone and "
                    + "no server can set it.",
                    new BepInEx.Configuration.AcceptableValueList<string>(
                        "Preset", "Keep", "Less", "Least")));

            // Off by default. Whether the swap happens is set here, while which key triggers it is
            // the separate per-player entry that follows.
            HearthStands.Swap = Bind(SecBuild, "Swap gear with stands", false,
                "Point at an armour stand and press Stand swap key to trade the helmet, chest, legs and cape "
                + "you wear for what the stand holds, all in one go, and wear what you took. Point at an item "
                + "stand or weapon rack to trade what is in your hand for the weapon, shield, tool or torch on it. "
                + "An empty stand takes your gear and a stand with gear fills empty hands. Nothing is ever lost: "
                + "if your bag has no room the swap does not start, and if something still does not fit it lands "
                + "at your feet. Rarity, enchantments and quality stay on every piece. With Item stands take any "
                + "item on, racks hold any hand item. Stands inside a ward follow the ward. This is a server setting.");
            // Default is T with no modifier. Bound per player with Config.Bind, and its text says
            // clearing it disables the swap key.
            HearthStands.SwapKey = Config.Bind(SecBuild, "Stand swap key", new KeyboardShortcut(KeyCode.T),
                "Press it while you point at an armour stand, item stand or weapon rack to swap your gear with it. "
                + "Only works when Swap gear with stands is on. Empty turns the key off.");

            // Its text says pieces already built keep working when this is off, so the switch only
            // controls the build menu.
            TrophyDisplays.Enabled = Bind(SecBuild, "Trophy displays", false,
                "Three trophy pieces in the hammer, in the furniture tab, built at a workbench: a Trophy plaque for "
                + "a wall (6 wood, 2 bronze nails), a Trophy pedestal of stone with a glowing rune band (12 stone, 4 "
                + "iron nails, 1 surtling core) and a Trophy rack, a long wall shelf that holds four trophies (10 "
                + "fine wood, 4 bronze nails). They take trophies and nothing else, like an item stand. A nameplate "
                + "on each shows the creature's name, who put the trophy up and on which day. Forsaken powers from "
                + "trophies on item stands works with them too. Off takes them out of the build menu, and ones "
                + "already built keep working. This is a server setting.");
            // Called only after Enabled is assigned above, so anything Init reads from it is
            // already bound. Moving the call higher would run it before that.
            TrophyDisplays.Init();
        }

        /// <summary>
        /// Binds access modes for chests, doors, carts and ships, with their default, the change
        /// key, and map privacy.
        /// </summary>
        private void BindPackAccess()
        {
            // Master switch for access modes. Default access, Apply access to existing pieces,
            // Access on carts and ships and Access key all say they need it, yet each is bound on
            // its own.
            PieceAccess.Enabled = Bind(SecBuild, "Access modes", false,
                "Every chest and door a player builds gets an access mode its builder picks: Private for " +
                "the builder alone, Party, Guild, Party and guild, or Public for everyone. The builder " +
                "looks at it and presses Access key to change it, and anyone looking at it sees the mode " +
                "and who built it. Nobody else can open it, take from it, stack into it, swing the door " +
                "or take the piece down, and the server checks every request as well. A Public piece " +
                "opens for all, but only its builder takes it down. Admins can always open and change any " +
                "of them. Companions and stations only use chests their owner may open, and auto doors, " +
                "double doors and pressure plates never open a door for someone who may not use it. Personal chests keep the " +
                "game's own rule. Party goes by Parties and Guild by Guilds. Off is the game's own way. " +
                "This is a server setting.");
            // Five options with "Private", the most restrictive, as the default. By its text,
            // Access key cycles through the same modes in this same order.
            PieceAccess.DefaultMode = Choice(SecBuild, "Default access", "Private",
                new[] { "Private", "Party", "Guild", "Party and guild", "Public" },
                "The access mode a chest or door gets when it is built while Access modes is on: Private, " +
                "Party, Guild, Party and guild or Public. Its builder can change it any time with Access " +
                "key. This is a server setting.");
            // Off by default, so pieces built before Access modes was turned on stay open until
            // their builder picks a mode.
            PieceAccess.ApplyExisting = Bind(SecBuild, "Apply access to existing pieces", false,
                "Chests and doors built before Access modes was on follow Default access too. Off, they " +
                "stay open to everyone as before, until their builder picks a mode with Access key. " +
                "Needs Access modes. This is a server setting.");
            // Off by default, which leaves carts and ship storage open even while chests and doors
            // are restricted.
            PieceAccess.CartsAndShips = Bind(SecBuild, "Access on carts and ships", false,
                "Carts and the storage on ships get an access mode too, the same as chests, so only the " +
                "players it allows can open them or take them down. Off, anyone can open them, the game's " +
                "own way. Needs Access modes. This is a server setting.");
            // The default is Left Alt plus K, bound per player. Its text gives holding Left Shift
            // with it a second meaning on doors (locking to hand-only); that modifier is not part
            // of this shortcut.
            PieceAccess.Key = Config.Bind(SecBuild, "Access key", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt),
                "Look at a chest or door you built and press it to change who may use it: Private, " +
                "Party, Guild, Party and guild, Public, then round again. Admins can change any chest or " +
                "door. Hold Left Shift as you press it on a door to lock that door so it only opens by hand: " +
                "it never opens as you walk up, pressure plates leave it and companions leave it shut, which keeps tames in their pen. Do the same again to unlock it. Only works when Access modes is on. Empty turns the key off.");
            // Off by default. Its text says it works alongside the map visibility settings rather
            // than replacing them.
            MapPrivacy.Enabled = Bind(SecWorld, "Map shows only group members", false,
                "Players see each other on the map only when they share a party or a guild. Admins still see " +
                "everyone. Visible on map still counts, so a player who hides stays hidden from everyone, and " +
                "Force map visibility shows each player to their own party and guild only. This is a server setting.");
        }

        /// <summary>
        /// Binds the Hall Board and its hired steward, then starts the Hall Board once all three
        /// entries exist.
        /// </summary>
        private void BindPackHall()
        {
            // Off by default. Bryti depends on it per its text, but the two switches are bound
            // separately.
            HallBoard.Allowed = Bind(SecContent, "Hall Board", false,
                "Adds the Hall Board to the hammer, in the misc tab: a big wooden board full of pinned notes for 12 "
                + "wood, 2 resin and 2 leather scraps at a workbench. It looks after the area around it, 8 to 40 m, "
                + "or the whole work area marker it stands in. Press Use on it to write the jobs for your base: "
                + "Lights (light every torch, sconce and brazier at dusk, put them out at dawn and keep them fuelled), "
                + "Furnace work (feed smelters and blast furnaces from the chests until they made the bars you asked for), "
                + "Kitchen (cook so many of one dish and leave a stock of the raw food alone), Fuel (fires, ovens, kilns and "
                + "the hearth), Fields (harvest, plant again and fill the seed chest), Tames (fill feeders and troughs and "
                + "pick up what lies around the pens), Repairs (mend damaged pieces with materials from the chests) and "
                + "Haul (move items from one chest to another). Each job gets a priority, a time of day, its progress and "
                + "what it is missing, and a stuck job puts a pin on your map. Your companions in the area take the jobs "
                + "that fit them: gatherers haul, fuel, light and feed, builders repair and run the furnaces, gardeners "
                + "work the fields and cooks the kitchen. Jobs only use chests inside the area, never locked ones, and leave "
                + "paused stations alone. Station queues, barracks orders and Stations fuel themselves keep working as "
                + "before. This is a server setting.");

            // Off by default and separate from Hall Board. Its text says it only matters while
            // Hall Board is on.
            Bryti.Allowed = Bind(SecContent, "Bryti", false,
                "Lets you hire a Bryti at a Hall Board, the old Norse steward who runs a farm for its owner. Open the "
                + "board and hire him for 50 coins from your bag. He lives at the board and does the light jobs himself: "
                + "lights, fuel, feeders and hauling. He is not free: every morning he takes his wage in coins from the "
                + "chests in the board's area, or two meals when there are no coins, and with neither he sits on his hands "
                + "until you pay. He can't be hurt. Let him go from the board. Only matters when Hall Board is on. "
                + "This is a server setting.");
            // An integer from 1 to 100 coins, so the wage can never be set to zero. At the default
            // of 10, the 50-coin hire in Bryti's text equals five mornings of wages.
            Bryti.Wage = Range(SecContent, "Bryti daily wage", 10, 1, 100,
                "How many coins the Bryti takes from the chests in the board's area each morning. With no coins there he "
                + "takes two meals instead. This is a server setting.");
            // Runs after HallBoard.Allowed, Bryti.Allowed and Bryti.Wage are all assigned, so
            // every entry of this pack is already bound when Init runs.
            HallBoard.Init();
        }
    }
}
