/*
 * Registers the settings for seven feature packs, with one private method for each pack: the
 * Hallow Hunt with Hallow night, the rune emitters, Autobuild, item safekeeping, the world tools
 * and runaway watch, the save and world fixes, and the Auðúlfr boss. Each method calls Bind,
 * Range, Choice or Config.Bind once per entry and stores the returned entry in a field under
 * Content or GameGuard. Four packs open with an on/off entry in "0 - Features" and put their
 * tunables in the SecWorld, SecCombat or SecBuild sections. The methods share no state. None of
 * them checks the "Needs ... on" dependencies that the descriptions list; each line only assigns
 * one entry.
 */
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// --- Hallow Hunt (Halloween, Black Forest), 0 - Features and 6 - World
        private void BindPackHallow()
        {
            // the master toggle, default off
            Content.HallowSettings.Enabled = Bind("0 - Features", "Hallow Hunt", false,
                "Adds the Hallow Hunt for Halloween, in the Black Forest once this world has beaten Eikthyr. "
                + "The Hallow King, a huge tree with a jack-o'-lantern head in blue fire, a rusted scythe and a spiked "
                + "mace, comes when you lay a Lost Head on a Hallow Shrine at night. Greydwarfs killed at night in the "
                + "Black Forest from 10 October to 2 November drop the Hallow pumpkins you need for the head and the shrine; outside those dates the Hunt's own creatures, the King too, drop nothing. Build the shrine with "
                + "the hammer, and make the Hallow Crown and the Rusted Scythe from the embers the King drops. Admins "
                + "can call him with cysara hallow king. Off stops anything new, and what you already have stays "
                + "yours. This is a server setting.");
            // The Elder-relative default keeps the King at the Elder's tier. The float range runs
            // from 10 to 100000.
            Content.HallowSettings.KingHealth = Range(SecWorld, "Hallow King health", 4000f, 10f, 100000f,
                "How much health the Hallow King has. The Elder has 2500 and Mosskin 5000, so the 4000 "
                + "he starts at keeps him at the Elder's tier. With more players nearby he takes less damage from "
                + "each blow: by Boss scaling's share while it is on, else by the game's own scaling. "
                + "Needs Hallow Hunt on. This is a server setting.");
            // Float base, default 70, bounded 1 to 2000. The description says the stages scale
            // from this base, so 70 becomes about 77 in the second stage and 84 in the third. The
            // mace slam is only called a little harder, and no factor for it appears here.
            Content.HallowSettings.KingDamage = Range(SecWorld, "Hallow King damage", 70f, 1f, 2000f,
                "How hard one swing of the Hallow King's scythe lands in his first stage, before your armour; his second stage hits a tenth harder and his third a fifth. His mace slam lands a "
                + "little harder. 70 is a bit over a troll's blow, so bronze or troll leather and a shield up are what "
                + "he expects. Needs Hallow Hunt on. This is a server setting.");
            // A multiplier, not metres. The default 1.2 is measured against the 1 of the Elder
            // body, and the 0.5 to 3 bound lets the King shrink to half that height or grow to
            // three times it.
            Content.HallowSettings.KingSize = Range(SecWorld, "Hallow King size", 1.2f, 0.5f, 3f,
                "Scales the Hallow King, his scythe and his reach with him. 1 is the Elder's own height, the body he "
                + "is built on, and he starts a fifth taller than that. Needs Hallow Hunt on. This is a server setting.");
            // Choice takes the default string and then the allowed values, and the default "Fire"
            // is one of the eleven names listed. The same eleven-name array, with "None" first, is
            // written out again for the three other weakness and resistance choices. A new damage
            // kind has to be added to all four arrays.
            Content.HallowSettings.KingWeakTo = Choice(SecWorld, "Hallow King weak to", "Fire",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage bites deeper into the Hallow King. He is old dry wood, and fire takes him fast. "
                + "None adds no weakness to those of the Elder he is built on, and Hallow King shrugs off still holds. Needs Hallow Hunt on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Defaults to "Pierce". The description says that when this names the same kind as
            // Hallow King weak to, the weakness wins. This call only registers the choice and
            // applies no such rule itself.
            Content.HallowSettings.KingResists = Choice(SecWorld, "Hallow King shrugs off", "Pierce",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage barely troubles him. As made it is Pierce, so arrows and spears do him little harm. "
                + "Set it to the same kind as Hallow King weak to and the weakness wins. Needs Hallow Hunt "
                + "on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Off by default. Its key text is quoted by name in the descriptions of both stage
            // thresholds and of the minions. Renaming it means rewording those descriptions too.
            Content.HallowSettings.KingStages = Bind(SecWorld, "Hallow King stages", false,
                "As the Hallow King loses health he grows more heads: a second one at the second stage and five in all "
                + "at the third, each burning blue, and his scythe lands harder each time. Off, he keeps one head to "
                + "the end. Needs Hallow Hunt on. This is a server setting.");
            // A whole-number percent, default 65, within 5 to 95. With the default 4000 health,
            // the King enters his second stage at 4000 × 0.65 = 2600 health.
            Content.HallowSettings.KingSecondStage = Range(SecWorld, "Hallow King second stage health", 65, 5, 95,
                "The health, in percent, at which the Hallow King's second stage starts; he grows his second head there only with Hallow King stages on. Needs Hallow Hunt, and Hallow King stages or Cinematic boss fights on. "
                + "This is a server setting.");
            // Defaults to 30, so with 4000 health the third stage starts at 1200. Its range is the
            // same 5 to 95 as the second stage. The bounds passed here therefore do not keep it
            // below the second stage's value.
            Content.HallowSettings.KingThirdStage = Range(SecWorld, "Hallow King third stage health", 30, 5, 95,
                "The health, in percent, at which the Hallow King reaches his third stage, growing all five heads with Hallow King stages on. Never above the second stage. "
                + "Needs Hallow Hunt, and Hallow King stages or Cinematic boss fights on. This is a server setting.");
            // Off by default. Its description names only Hallow Hunt as needed, unlike the
            // minions, which also need the stages toggle.
            Content.HallowSettings.KingRoots = Bind(SecWorld, "Hallow King roots", false,
                "The Hallow King calls roots up under whoever he is hunting, the way the Elder does, and sends vines "
                + "through the ground at anyone who keeps their distance. Needs Hallow Hunt on. This is a server setting.");
            // Off by default. The minions appear only from the second stage on, so this needs
            // Hallow King stages as well as Hallow Hunt. Its text says the count grows with extra
            // players only while Boss scaling is on.
            Content.HallowSettings.KingMinions = Bind(SecWorld, "Hallow King minions", false,
                "From his second stage the Hallow King calls skeletons and greydwarfs with pumpkin heads out of the "
                + "ground, a few more for every extra player nearby while Boss scaling is on. They crumble when he falls or leaves. Needs "
                + "Hallow Hunt and Hallow King stages on. This is a server setting.");
            // An integer cap, default 6, within 1 to 30. Its description gives it two jobs: the
            // King's own standing minions, and the risen dead that Hallow night allows per player.
            // Raising it for one raises the other. At the default, two players standing together
            // on Hallow night could face up to 2 × 6 = 12 risen dead.
            Content.HallowSettings.KingMinionLimit = Range(SecWorld, "Hallow King minion limit", 6, 1, 30,
                "The most of his own minions the Hallow King can have standing at once; he calls more as they fall. Hallow "
                + "night also lets this many of its risen dead stand for each player near. His minions need Hallow Hunt, Hallow King stages and Hallow King minions on. This is a server setting.");
            // Hallow night, with its own master toggle
            Content.HallowNight.Enabled = Bind("0 - Features", "Hallow night", false,
                "On Halloween, 31 October and 1 November by the server's clock, the Hallow King and his dead come out "
                + "on their own. At dusk skeletons and greydwarfs with pumpkin heads rise around every player not in a dungeon or over water, never "
                + "more than the Hallow King minion limit each, and once a night the King rises at a Hallow Shrine "
                + "near you, or 80 to 160 m away, and walks to you with his boss bar. One King at a time, and after "
                + "he falls or walks off he comes again the next night, never inside a ward and never before the "
                + "world's day 3, nor before Eikthyr falls unless Boss progress per character is on. The dead crumble at dawn. Admins can start it with cysara hallow night. Needs "
                + "Hallow Hunt on. This is a server setting.");
            // Registered under SecWorld, while its parent toggle, Hallow night, sits in "0 -
            // Features". The date override therefore lives in a different section from the feature
            // it widens.
            Content.HallowNight.Always = Bind(SecWorld, "Hallow night always", false,
                "Lets Hallow night run on any date, not just 31 October and 1 November. "
                + "Handy for admins to try it out. Needs Hallow Hunt and Hallow night on. This is a server setting.");
            // A float percent from 0 to 100, default 30. A Lost Head and a Shrine need 3 pumpkins
            // each, 6 in all. At 30 that is 6 / 0.30 = 20 kills on average, the "about twenty" in
            // the text; at 10 it would be about 60 kills. 0 stops the drop, and 100 makes every
            // qualifying Greydwarf drop one.
            Content.HallowSettings.PumpkinChance = Range(SecWorld, "Hallow pumpkin chance", 30f, 0f, 100f,
                "The chance, in percent, that a wild Greydwarf killed at night in the Black Forest, from 10 October to 2 November once Eikthyr has fallen, drops a Hallow "
                + "pumpkin. A Lost Head and a Hallow Shrine take 3 each, so at 30 about twenty kills bring the first "
                + "King. 0 means none drop. Needs Hallow Hunt on. This is a server setting.");
        }

        // --- Dvergr rune emitters, 0 - Features, 4 - Combat
        private void BindPackRuneEmit()
        {
            // The master toggle for the emitters, default off, with its companion entry in
            // SecCombat just below. The description's burn rates mean one four-second firing costs
            // a mouth 4 × 4 = 16 units and the beam 4 × 3 = 12 units from the battery.
            Content.RuneEmit.Enabled = Bind("0 - Features", "Rune emitters", false,
                "Adds the Dvergr mouths and the light beam. The mouths are made at a level 2 forge once Bonemass is "
                + "dead, the beam at a level 3 forge once Moder is dead. Eldmunnr breathes a short calm cone of fire "
                + "that burns foes, Hrimmunnr a cone of frost that slows them, Gneistmunnr throws an arc of "
                + "lightning ahead, and Ljosgeisli shines a bright beam that only hurts things of the dark like "
                + "skeletons and ghosts, the undead most. Fit them on a ship's helm like the Vatnsmunnr, the bow on a "
                + "karve or the bow and sides on a longship, and press the Rune spray key while you steer to fire "
                + "them for four seconds: a mouth burns 4 units a second and the beam 3 from the battery in the "
                + "power socket. On a ship they need Rune spray key set, as it is empty at first. Glued to a contraption, with Contraptions on, they run while it runs. A Spegill mirror "
                + "piece turns the beam and the lightning the way it faces, up to two mirrors in a row. A bellows on "
                + "the same contraption makes the fire reach further, a running water mouth makes the frost bite "
                + "harder and turns the fire to steam (the bellows needs Rune bellows on, the water mouth Rune water mouth). Players and tames are never hurt, nor village folk unless they are your foes. Needs Dvergr "
                + "rune devices and Device batteries on. Off hides the recipes and the mouths do nothing, but fitted "
                + "ones stay on the ship. This is a server setting.");
            // Off by default and registered in SecCombat rather than "0 - Features". By its text
            // it covers only the Eldmunnr fire, and never the pieces of a contraption itself.
            Content.RuneEmit.Burns = Bind(SecCombat, "Rune flame burns buildings", false,
                "On, the Eldmunnr fire also scorches built pieces standing in its cone, never a contraption's own. Off, "
                + "buildings take no harm from it. Needs Rune emitters, Dvergr rune devices and Device batteries on. This is a server setting.");
        }

        // --- Autobuild and its schematics, 0 - Features, 3 - Building
        private void BindPackAutobuild()
        {
            // The master toggle for Autobuild, default off. Its description names Contraption part
            // limit, Running contraptions per player and Autobuild key, the three entries bound
            // after it in this method. Their key texts must stay in step with this description.
            Content.Autobuild.Enabled = Bind("0 - Features", "Autobuild", false,
                "Adds Autobuild, the Zelda way to build a contraption again from a saved plan. Press the Autobuild "
                + "key, once set, as it is empty at first, or type contraption menu in the console, to open your schematics. Look at a contraption and press Save the one in front of you to keep it, and you get "
                + "an Autobuild scroll for it that you can give to a friend, who reads it to add it to their own "
                + "list. Pick Build it and a ghost copy follows where you look, green where it fits and red where it "
                + "would go into the ground or into another piece. Left click builds it and pays the materials from "
                + "your bag and, with Craft from nearby chests on, from the chests around you; the host, a solo player and admins build it free. Right click cancels, "
                + "the mouse wheel turns it and the alternate place key with the wheel raises it. Rename and Delete "
                + "tidy the list. Schematics are kept on your character, so they stay through a reinstall. It also "
                + "lifts the contraption limits to Contraption part limit parts within 32 m, joins planks that touch "
                + "into fewer colliders so big builds stay smooth, and Running contraptions per player caps how many "
                + "run at once. Typing contraption save, spawn and list in the console still works. Needs "
                + "Contraptions, Grab and glue and Dvergr rune devices on. This is a server setting.");
            // An integer, default 64, within 16 to 128. The 32-part count with Autobuild off and
            // the 32 m radius appear only in the text. Neither is a setting registered here.
            Content.Autobuild.PartLimitSetting = Range(SecBuild, "Contraption part limit", 64, 16, 128,
                "How many parts one contraption can hold while Autobuild is on, from 16 to 128. 64 is the Zelda "
                + "feel. More parts cost the player who drives it a little more frame time. With Autobuild off a "
                + "contraption holds 32 parts, as before. Needs Contraptions, Grab and glue and Dvergr rune devices on. This is a server setting.");
            // Defaults to 3, bounded 1 to 10, so 0 is outside the range this call passes. Unlike
            // the part limit, its text also lists Device batteries among the toggles it needs.
            Content.Autobuild.RunningCap = Range(SecBuild, "Running contraptions per player", 3, 1, 10,
                "How many contraptions built by one player can run at the same time while Autobuild is on. "
                + "Starting one more tells them to stop one first. Needs Autobuild, Contraptions, Grab and glue, Dvergr rune devices and Device batteries on. This is a server setting.");
            // the key, prefs
            Content.Autobuild.Key = Config.Bind(SecBuild, "Autobuild key", KeyboardShortcut.Empty,
                "Press it to open your Autobuild schematics, and again to close them; while you place a ghost copy it drops the ghost and opens them again. Needs Autobuild, Contraptions, Grab and glue and Dvergr rune devices on. Empty turns the key off.");
        }

        // --- Item safe, 9 - Crafting and inventory
        private void BindPackItemSafe()
        {
            // Bound with Config.Bind directly, like the Autobuild key, rather than through Bind
            // like the server settings around it. Its section is the literal "9 - Crafting and
            // inventory", not one of the Sec constants. It defaults to true, one of only two
            // toggles in these packs that start on; the other is Runaway item guard.
            Content.ItemSafe.Keep = Config.Bind("9 - Crafting and inventory", "Keep items safe without CysaRa", true,
                "When your character is saved, whatever only CysaRa can hold is written into a part of your "
                + "character the game leaves alone: items in bag rows past the game's 9, and items CysaRa "
                + "adds, such as Jarl weapons or the backpack. Play without CysaRa and the game never drops "
                + "or deletes them, they just wait there, and the next time you play with CysaRa they are "
                + "back in their cells and still worn. While CysaRa runs you notice nothing. To keep the bag "
                + "rows' items without CysaRa for good, type mp_itemsafe chest first and they go into a chest "
                + "at your feet. While another slot mod owns your bag rows, only CysaRa items in the game's "
                + "own rows are kept this way, and that mod's slots are left to it. On, as it starts. Off saves "
                + "the game's own way, where those items are dropped or lost. This is your own setting, a server "
                + "cannot turn it off.");
            // Uses the same "9 - Crafting and inventory" literal as Keep, but goes through Bind.
            // Off by default, so rows removed by lowering Bag rows past 9 stay until they are
            // empty. When on, the text's 30 seconds on solid ground gate the move into a chest.
            Content.ItemSafe.EmptyIntoChest = Bind("9 - Crafting and inventory", "Rows that go away empty into a chest", false,
                "When a bag row past the game's 9 goes away because Bag rows past 9 was lowered or turned off, "
                + "CysaRa keeps that row until it is empty, so nothing is dropped. With this on, once a "
                + "player has stood on solid ground for 30 seconds, whatever still sits in those rows goes into a "
                + "chest at their feet instead and the bag shrinks right away. Worn gear and CysaRa items "
                + "stay in the bag. It never happens at sea, while swimming or on a server without CysaRa. "
                + "Off keeps the rows until they are empty. This is a server setting.");
        }

        // --- World tools and the runaway item watch, 6 - World
        private void BindPackWorldTools()
        {
            // Off by default and placed in SecWorld, not "0 - Features". Its text lists the
            // console verbs under cysara world. By the Watch description below, fix, confirm and
            // undo stay usable with Watch on even when this toggle is off.
            Content.WorldTools.Enabled = Bind(SecWorld, "World tools", false,
                "Gives admins tools to repair the world from the F5 console. "
                + "cysara world count shows what is around you, find lists where a thing is, remove takes a "
                + "thing away in a radius or your zone, reset makes your zone fresh again, and places sets "
                + "dungeons and camps down again. Graves always stay; player builds, tames and owned items are kept "
                + "unless you add builds. Remove, reset and places show a preview first and need "
                + "cysara world confirm, and unless you add nobackup the world is saved with a backup right before. cysara "
                + "world undo puts back what the last remove took. Admins only. This is a server setting.");
            // Off by default. The 10-second count is fixed in its text; only the growth threshold,
            // Runaway objects limit, is a setting.
            Content.WorldTools.Watch = Bind(SecWorld, "Runaway objects watch", false,
                "The server counts what is in the zones around each player every 10 seconds and tells admins "
                + "when one thing starts multiplying in a zone, like a spawner gone wild near the spawn stones. "
                + "It names the thing, the zone and how fast it grows, and cysara world fix in the console "
                + "takes away the new copies in just that zone after a preview and a confirm, keeping as many as "
                + "were there before. Player builds never count. Admins can use fix, confirm and undo with this on "
                + "even when World tools is off. This is a server setting.");
            // An integer count of new copies per zone per minute, default 300, within 50 to 20000.
            // With the 10-second count in Watch's text, 300 a minute averages 50 new copies
            // between counts. The two-minute grace for new or reset zones is not adjustable here.
            Content.WorldTools.Limit = Range(SecWorld, "Runaway objects limit", 300, 50, 20000,
                "How many new copies of one thing a zone may gain within a minute before Runaway objects watch "
                + "speaks up. A zone the game has just made, or one that was just reset, is left alone for two "
                + "minutes. Needs Runaway objects watch on. This is a server setting.");
        }

        // --- Save and world fixes, 6 - World
        private void BindPackStability()
        {
            // The first of the stability toggles, all off by default except Runaway item guard.
            // The 2-minute idle wait and the 12-hour cap appear only in the text and have no
            // setting of their own.
            Content.StabilityFixes.HourlyCleanup = Bind(SecWorld, "Fix hourly cleanup stall", false,
                "Once an hour a dedicated server frees memory it no longer uses, and that can freeze it for half a "
                + "second while people play. On, the server waits until nobody has been on for 2 minutes, and does "
                + "it anyway after 12 hours. It writes how long the cleanup took and how much memory it freed to "
                + "the log, on any machine with this on. Only a dedicated server holds the cleanup back. This is a server setting.");
            // Off by default. By its text the tenth-of-a-second hold comes with each Steam leave
            // or drop, so ten such leaves would add about a second of stalls without it.
            Content.StabilityFixes.LeavePause = Bind(SecWorld, "Fix pause when a player leaves", false,
                "Every time a Steam player leaves or drops, the game holds the whole server still for a tenth of a "
                + "second while it closes the connection. On, the connection closes without that wait, and Steam "
                + "still delivers the last messages. Crossplay connections never had the wait. Players need "
                + "nothing for this. This is a server setting.");
            // Off by default. As a worked case of the text: with 200 unpaired portals, checking
            // each against every portal means on the order of 200 × 200 = 40000 comparisons every
            // 5 seconds. Sorting by name first leaves each portal only its same-named ones to
            // check.
            Content.StabilityFixes.PortalPairing = Bind(SecWorld, "Fix slow portal pairing", false,
                "Every 5 seconds the server looks for a partner for each portal that has none, and for each one it "
                + "checks every portal in the world, which slows down on worlds with many unpaired portals. On, "
                + "it sorts the portals by name once per check, so each portal only looks at portals with its own "
                + "name. The same portals pair up, with the same chances. This is a server setting.");
            // Off by default. Its text says saves may grow a little while it is on, and Fix broken
            // spawner links refers to it by this exact key text.
            Content.StabilityFixes.PlayerChanges = Bind(SecWorld, "Fix unsaved player changes", false,
                "Since 1.0 the world save only writes the parts of the world that changed. The server does not count "
                + "changes that come from players' games, like pieces built or creatures moved where a player looks "
                + "after the area, so some of them can be missing after a restart. On, those changes are marked "
                + "for the next save too. Saves can write a little more. This is a server setting.");
            // Off by default. The text only recommends pairing it with Fix unsaved player changes;
            // this call sets nothing on that other entry.
            Content.StabilityFixes.SpawnerLinks = Bind(SecWorld, "Fix broken spawner links", false,
                "Spawners remember the creature they made through a link number in the save. The game gives every "
                + "link a new number at each save but only writes the parts that changed, so a spawner and its "
                + "creature can end up with numbers that no longer match, and after a restart the spawner makes a "
                + "second one. On, a link keeps its number for as long as it does not change. The save files keep "
                + "the same format. Pairs well with Fix unsaved player changes. This is a server setting.");
            // Off by default. By its text it acts only on worlds in the old save format; a world
            // already in the 1.0 format gives it nothing to do.
            Content.StabilityFixes.DoubledObjects = Bind(SecWorld, "Fix doubled objects on load", false,
                "A world saved in Valheim's old save format can hold two objects with the same id, and the game "
                + "then stops loading it and turns saving off. On, the second object gets a new id and the world "
                + "loads and saves as normal. Its saved details, like what a chest held, stay with the first one. "
                + "Worlds already saved in the 1.0 format cannot have this. This is a server setting.");
            // Off by default. This key is named in the untested-version description further down
            // among the hooks that sit out when the Valheim version is untested.
            Content.StabilityFixes.TeleportGhosts = Bind(SecWorld, "Fix teleport ghosts", false,
                "After someone goes far through a portal, players near that portal can keep seeing them standing "
                + "there, because the server checks where they were instead of where they went. On, the server "
                + "checks again where anything that moves into another part of the world lands, by portal or otherwise, and tells those players to drop the old picture. Works for "
                + "vanilla and console players too. This is a server setting.");
            // Off by default. The merge keeps the edits of both compilers, except where both
            // touched the same spot; there only one of the two changes survives.
            Content.StabilityFixes.TerrainEdits = Bind(SecWorld, "Fix doubled terrain edits", false,
                "Sometimes a player's game makes a second terrain compiler for ground that already has one, most "
                + "often in the Deep North. The game later keeps only the one with the most edits and throws the "
                + "other away, with all its digging, levelling and paint. On, the server merges them into one as "
                + "soon as the world loads or that ground comes into view on the server, so the edits of both stay; where both changed the same spot, only one of those changes is kept. This is a server setting.");
            // Off by default. With a retry every 3 seconds and a new join code after 10 tries, the
            // server keeps asking for about 3 × 10 = 30 seconds before it switches codes.
            Content.StabilityFixes.JoinCode = Bind(SecWorld, "Fix crossplay join code", false,
                "On a crossplay server, PlayFab sometimes answers the join code check with half an answer. The "
                + "game then stops halfway and the server stays offline until a restart. On, the server asks "
                + "again every 3 seconds, and after 10 tries it gets a new join code. Only crossplay servers use "
                + "this. This is a server setting.");
            // Off by default. Its text covers seven station kinds and has the server forward the
            // item to whichever player looks after the station at that moment.
            Content.StabilityFixes.StationItems = Bind(SecWorld, "Fix lost station items", false,
                "Ore or fuel you put in a smelter, kiln, furnace, fire, oven, fermenter or turret leaves your bag "
                + "and goes to the player whose game looks after that station. If that changed just then, the game "
                + "drops it and the item is gone. On, the server sends it on to whoever looks after the station "
                + "now. Works for vanilla and console players too. This is a server setting.");
            // Defaults to true, and it is the only call in these packs that passes a further
            // argument, another true, after the description; what that flag does is decided inside
            // Bind. The 120-frame rule in its text is fixed, not a setting: the same item made on
            // one spot in 121 frames within a minute is held back.
            Content.StabilityFixes.RunawayItems = Bind(SecWorld, "Runaway item guard", true,
                "Stops items from piling up where nobody can see them. When a mod makes an item over and over "
                + "without saying where, the game drops it at the centre of the world, under the ground near the "
                + "spawn stones, and thousands of them slow everyone to a crawl there. On, such items stay off the "
                + "world and are never saved, the same item made on one spot in more than 120 frames within a "
                + "minute is held back too, and the server clears items already buried at the centre. The log "
                + "names what made them. Off: every item is kept, as in the game. This is a server setting.", true);
            // The description says which quieted lines still show and the once-a-minute count of
            // what was held back.
            Content.StabilityFixes.LogSpam = Bind(SecWorld, "Fix log spam", false,
                "Quiets lines the game writes to the log over and over: failed sends on a busy connection, "
                + "objects from mods that are gone, temporary objects cleared when someone leaves, chest open "
                + "lines and the biome check. The first line about each missing object or biome still shows, a "
                + "failed send shows at most once every ten seconds, chest lines never show and the cleared "
                + "temporary objects get one line in all, and once a minute a line for each kind says how "
                + "many of it were held back. This is a server setting.");
            // one toggle for every hook into world saving, world loading and the game's object data.
            // Off lasts one session; a CysaRa updated for the new Valheim switches them back on.
            GameGuard.RunUntested = Bind(SecWorld, "Run world hooks on untested game versions", false,
                "When Valheim updates to a version this CysaRa was not tested on, CysaRa leaves "
                + "its hooks into world saving, world loading and the game's object data off for that "
                + "session, so a changed game cannot cost you your world, and says so at the top left. "
                + "Smooth world saves, the save and load stability fixes, Fix teleport ghosts, Fix log spam, worn paths, the server map share, "
                + "the companion limit watch and network pacing sit out until a "
                + "CysaRa update tested on that Valheim; everything else works. On, they run anyway. "
                + "Only turn it on if you are sure the update left those parts alone. This is a server setting.");
        }

        // --- Auðúlfr the Gold-Road King, 0 - Features and 6 - World
        private void BindPackAudulfr()
        {
            // the master toggle, default off
            Content.Audulfr.Enabled = Bind("0 - Features", "Audulfr boss", false,
                "Adds Auðúlfr the Gold-Road King, a jarl and merchant king half again a man's size in dented gold "
                + "plate, a wolf-head helm and a grey wolf cloak, made in honour of Ketil Brandsson, our biggest "
                + "supporter. He is built on the player body, so he walks, thrusts and falls like one of us, and "
                + "he wears his own model: a wolf head, gold and grey plate and a long dark cloak. Raise a "
                + "Tollsteinn with the hammer at a stonecutter from twenty stone and two silver, set it beside a "
                + "road you have paved, and once this world has beaten Bonemass pay the toll in coin: he comes "
                + "down the road to collect. He fights with Gullsproti, his wolf-headed sceptre, and when he "
                + "falls he leaves the toll back with interest, his wolf-head helm as a trophy and a Gráfeldr pelt for every "
                + "player on the server, wolf fangs and pelts, and sometimes Gullsproti itself or Úlfbrandr, his wolf "
                + "blade. He never breaks your walls, and one toll is one fight. Admins can also call him with "
                + "cysara audulfr in the console. His stages and powers have their own settings in 6 - World. "
                + "Off, as it starts, adds nothing, no stone and no boss, unless All CysaRa bosses is on. This is a server setting.");
            // 6 - World, shown and sent to clients
            Content.Audulfr.Health = Range(SecWorld, "Audulfr health", 12000f, 10f, 200000f,
                "How much health Auðúlfr the Gold-Road King has. Bonemass has 5000 and the "
                + "Gravejarl 10000, so the 12000 he starts at puts him a little past the Gravejarl: he is fought "
                + "after Bonemass, by someone already wearing what the mountain gives. With more players nearby he "
                + "takes less damage from each blow: by Boss scaling's share while it is on, else by the game's "
                + "own scaling. Needs Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // Float base, default 85, within 1 to 2000. By the text, the last-stage thrust near
            // 112 is about 85 × 1.32. A hail coin lands at a little over 42, the charge at about
            // 85 × 4/3 ≈ 113, and Úlfbrandr at 85 × 0.9 ≈ 77. The great move is the one blow not
            // worked out from this number.
            Content.Audulfr.Damage = Range(SecWorld, "Audulfr damage", 85f, 1f, 2000f,
                "How hard one thrust of Auðúlfr's sceptre lands, before your armour. Every blow he lands himself but his great move (Cinematic boss super moves) is "
                + "worked out from this one number. With Audulfr stages on, each gold coin of his hail (Audulfr gold hail) lands at a little over half of "
                + "it, his charge down the road (Audulfr road charge) at about a third more, and Úlfbrandr, the sword he draws from his "
                + "second stage, at nine tenths of a thrust, mostly slash with a little spirit, and "
                + "staggers. He starts at 85, and with Audulfr stages on his last stage lands near 112. His "
                + "sceptre is his own copy, so nobody else's spear is made stronger by this. Needs Audulfr boss "
                + "or All CysaRa bosses on. This is a server setting.");
            // Defaults to 1.5, within 0.5 to 3. Reach follows size only above 1, so at 0.5 he is
            // half a man's height but keeps the reach he has at 1.
            Content.Audulfr.Size = Range(SecWorld, "Audulfr size", 1.5f, 0.5f, 3f,
                "Scales Auðúlfr, and his reach with him above 1 (below 1 it stays as at 1). 1 is a man's height; the 1.5 he starts at is half again "
                + "a man's size, so he looks down on you without filling the road. Needs Audulfr boss or All CysaRa bosses on. This is "
                + "a server setting.");
            // Defaults to "Blunt", from the same eleven names as the Hallow King arrays. This
            // array and the resist array below need the same names, because the text lets an equal
            // value in both resolve with the weakness winning.
            Content.Audulfr.WeakTo = Choice(SecWorld, "Audulfr weak to", "Blunt",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage bites deeper into Auðúlfr. His gold plate is old and dented, and a mace or "
                + "a sledge dents it further. None gives him no weak spot, though Audulfr shrugs off still holds. Needs Audulfr "
                + "boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Defaults to "Frost". Like the other three weakness and resistance choices, its text
            // says it is read at game start from that game's own values, so a server's value does
            // not change it.
            Content.Audulfr.Resists = Choice(SecWorld, "Audulfr shrugs off", "Frost",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage barely troubles him. He has walked the mountain roads in his wolf cloak for "
                + "a long time, and the cold has nothing left to tell him. Set it to the same kind as Audulfr weak "
                + "to and the weakness wins. None leaves him with nothing he shrugs off, though Audulfr weak to still holds. Needs Audulfr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value "
                + "does not change it.");
            // Metres along the road, as a float, default 30, within 0 to 90. At 0 he appears at
            // the stone itself, so there is no walk in.
            Content.Audulfr.Arrive = Range(SecWorld, "Audulfr arrival distance", 30f, 0f, 90f,
                "How far down the road from the Tollsteinn Auðúlfr appears, in metres, before he walks in to "
                + "collect. He comes along the road the stone stands by, facing it, so you see him coming. 0 "
                + "brings him at the stone itself. Needs Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // Whole coins, default 150, within 0 to 5000. At 0 the text says he comes for free and
            // pays back nothing, so Audulfr interest then has nothing to add to.
            Content.Audulfr.Toll = Range(SecWorld, "Audulfr toll", 150, 0, 5000,
                "How many coins the Tollsteinn takes to call Auðúlfr. He pays it back with interest when he "
                + "falls, so a good fight earns more than it costs. 0 calls him for free and he pays back "
                + "nothing. Needs Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // Percent on top of the toll, 0 to 300. Following the text's own example, the return
            // is toll × (1 + interest / 100). So 150 at 300 gives 600 coins, and the top of both
            // ranges, 5000 at 300, gives 20000 coins in one pile.
            Content.Audulfr.Interest = Range(SecWorld, "Audulfr interest", 50, 0, 300,
                "How much more than the toll Auðúlfr leaves when he falls, in percent. At 50, a toll of 150 "
                + "comes back as 225 coins, in one pile where he fell. 0 gives the toll back and nothing more. "
                + "Needs Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // Integer percent, default 20, rolled for each player close by. The count makes the
            // fourth fall in a row a sure drop. At 20, the chance of a drop within the first three
            // falls is 1 − 0.8³, about 49 percent. Once a player has had one, the chance is a
            // quarter, 5 at the default, and no fall is sure.
            Content.Audulfr.SceptreChance = Range(SecWorld, "Audulfr Gullsproti chance", 20, 0, 100,
                "The chance, in percent, that Auðúlfr leaves Gullsproti, his sceptre, for each player close by "
                + "when he falls. Every fall that leaves nothing counts, and the fourth one in a row is sure. "
                + "Once you carry one or have had one, the chance drops to a quarter and no fall is sure. 0 means only the sure fourth fall gives "
                + "it. Needs Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // The same shape and defaults as Gullsproti's entry, but with its own count. At 20,
            // both can drop on the same fall with a chance of 0.2 × 0.2, 4 percent, before either
            // count makes a fall sure.
            Content.Audulfr.SwordChance = Range(SecWorld, "Audulfr Úlfbrandr chance", 20, 0, 100,
                "The chance, in percent, that Auðúlfr leaves Úlfbrandr, his wolf blade, for each player close by "
                + "when he falls. It is rolled on its own, apart from Gullsproti, with its own count: every fall "
                + "that leaves no Úlfbrandr counts, and the fourth one in a row is sure. Once you carry one or have had one, no fall is sure and the "
                + "chance drops to a quarter. 0 means only the sure fourth fall gives it. Needs Audulfr boss or All CysaRa bosses on. "
                + "This is a server setting.");
            // the three stages and their powers, default off so the fight starts as it did
            Content.AudulfrPowers.Stages = Bind(SecWorld, "Audulfr stages", false,
                "As Auðúlfr loses health he goes through his three stages: the Toll, then the Pack Runs the Road, "
                + "then Every Coin Comes Due. At each step his thrusts land harder and everyone close enough to "
                + "see him is told. From his second stage he also draws Úlfbrandr, his wolf blade, and swings it "
                + "wide at anyone who comes close, keeping the sceptre for reach. What happens in each stage has "
                + "its own settings: Audulfr gold hail, Audulfr spirit wolves and Audulfr road charge. Off, as it "
                + "starts, leaves him fighting with his sceptre alone from full health to dead. Needs Audulfr "
                + "boss or All CysaRa bosses on. This is a server setting.");
            // Defaults to 65, within 5 to 95. With the default 12000 health he steps into his
            // second stage at 12000 × 0.65 = 7800 health.
            Content.AudulfrPowers.SecondPhase = Range(SecWorld, "Audulfr second stage health", 65, 5, 95,
                "The health, in percent, at which Auðúlfr steps into his second stage. Needs Audulfr boss or All CysaRa bosses, and Audulfr stages or Cinematic boss fights. This is "
                + "a server setting.");
            // Defaults to 30, which is 3600 of the default 12000 health. It shares the 5 to 95
            // bound with the second stage, so the range itself does not keep it below that stage.
            Content.AudulfrPowers.ThirdPhase = Range(SecWorld, "Audulfr third stage health", 30, 5, 95,
                "The health, in percent, at which every coin comes due. Never above the second stage. Needs Audulfr boss or All CysaRa bosses on, and Cinematic boss fights or "
                + "Audulfr stages on. This is a server setting.");
            // Off by default, and it also needs Audulfr stages. The coin counts in its text rise
            // 3, 5, 7 by stage, two more coins at each step.
            Content.AudulfrPowers.Hail = Bind(SecWorld, "Audulfr gold hail", false,
                "From his first stage, every so often Auðúlfr throws a hail of gold coins: a soft gold ring "
                + "marks the ground under the players near him, one for each coin, and a little way round him, and a moment later "
                + "the coins come down there. Step out of the ring and they miss. Three coins at first, five at "
                + "the second stage and seven at the third, a little quicker each stage. Off, as it starts, "
                + "keeps his coins in his purse. Needs Audulfr boss or All CysaRa bosses, and Audulfr stages on. This is a server setting.");
            // Off by default. By its text the wolves come at most twice a fight, at the second and
            // the third stage. Each wolf lasts 45 seconds or until he falls.
            Content.AudulfrPowers.Pack = Bind(SecWorld, "Audulfr spirit wolves", false,
                "At his second stage, and again at his third, Auðúlfr howls and spirit wolves rise out of the "
                + "road to run with him. They bite softer than a mountain wolf, drop nothing and fade after 45 "
                + "seconds or when he falls. Off, as it starts, leaves him to fight alone. Needs Audulfr boss or "
                + "All CysaRa bosses, and Audulfr stages on. This is a server setting.");
            // An integer, default 3, within 1 to 8. The text lets Boss scaling's summon share add
            // wolves per extra player but caps them at twelve at once. With this set to 8, the
            // share can add at most four.
            Content.AudulfrPowers.PackSize = Range(SecWorld, "Audulfr spirit wolf count", 3, 1, 8,
                "How many spirit wolves come each time Auðúlfr howls. With Boss scaling on, the summon share "
                + "raises it for every extra player nearby, never past twelve at once. Needs Audulfr spirit "
                + "wolves, Audulfr stages, and Audulfr boss or All CysaRa bosses on. This is a server setting.");
            // Off by default, and it also needs Audulfr stages. The charge begins only at his
            // second stage. The interval of about twenty seconds and the quicker third-stage
            // rhythm are fixed in the text, not settings here.
            Content.AudulfrPowers.Charge = Bind(SecWorld, "Audulfr road charge", false,
                "From his second stage, every twenty seconds or so, Auðúlfr howls, a gold line shows on the "
                + "ground where he will go, and a moment later he charges along it and tramples anyone still "
                + "standing on it. When you are along the road from him he charges down the road itself, "
                + "otherwise straight at you. At his third stage he charges more often. Off, as it starts, keeps "
                + "him walking. Needs Audulfr boss or All CysaRa bosses, and Audulfr stages on. This is a server setting.");
        }
    }
}
