using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        // BindPackHallow, BindPackRuneEmit, BindPackAutobuild, BindPackStability and BindPackItemSafe
        // repeat Plugin.PacksHallow.cs, which is built, so they stay out of the build.
#if PLUGIN_PACKS_HALLOW_REPEATS
        // The Hallow Hunt, on or off as one:
        private void BindPackHallow()
        {
            // The master switch for the whole hunt. It sits under "0 - Features" with the other
            // feature switches, while its tuning values go to SecWorld. Every Hallow setting below
            // says it needs this one on, so turning it off stops new hunts without touching the
            // numbers.
            HallowSettings.Enabled = Bind("0 - Features", "Hallow Hunt", false,
                "Adds the Hallow Hunt for Halloween, in the Black Forest once this world has beaten Eikthyr. The Hallow King, a huge tree with a jack-o'-lantern head in blue fire, a rusted scythe and a spiked mace, comes when you lay a Lost Head on a Hallow Shrine at night. Greydwarfs killed at night in the Black Forest drop the Hallow pumpkins you need for the head and the shrine. Build the shrine with the hammer, and make the Hallow Crown and the Rusted Scythe from the embers the King drops. Admins can call him with cysara hallow king. Off stops anything new, and what you already have stays yours. This is a server setting.");
            // Health is for one player, and boss scaling adds to it per extra player nearby. The
            // default of 4000 sits between the Elder's 2500 and Mosskin's 5000, as the text says.
            // The range runs from 10 to 100000.
            HallowSettings.KingHealth = Range(SecWorld, "Hallow King health", 4000f, 10f, 100000f, "How much health the Hallow King has, for one player. The Elder has 2500 and Mosskin 5000, so the 4000 he starts at keeps him at the Elder's tier. Boss scaling adds to it for every extra player nearby. Needs Hallow Hunt on. This is a server setting.");
            // This is the scythe's damage before armour. The mace slam is described as a little
            // harder, so it is set relative to this value and not here.
            HallowSettings.KingDamage = Range(SecWorld, "Hallow King damage", 70f, 1f, 2000f, "How hard one swing of the Hallow King's scythe lands, before your armour. His mace slam lands a little harder. 70 is a bit over a troll's blow, so bronze or troll leather and a shield up are what he expects. Needs Hallow Hunt on. This is a server setting.");
            // Size scales from the Elder's body, where 1 is the Elder's own height, so the default
            // of 1.2 makes him a fifth taller. His scythe and reach scale with it.
            HallowSettings.KingSize = Range(SecWorld, "Hallow King size", 1.2f, 0.5f, 3f, "Scales the Hallow King, his scythe and his reach with him. 1 is the Elder's own height, the body he is built on, and he starts a fifth taller than that. Needs Hallow Hunt on. This is a server setting.");
            // Weakness and resistance must offer the same list of damage kinds, because the resist
            // text promises that the weakness wins when both name the same kind. "None" comes
            // first in both lists and means no change.
            HallowSettings.KingWeakTo = Choice(SecWorld, "Hallow King weak to", "Fire",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage bites deeper into the Hallow King. He is old dry wood, and fire takes him fast. None leaves him evenly armoured against everything. Needs Hallow Hunt on. This is a server setting.");
            // If this option list changes, change the weak-to list above in the same way, or the
            // "same kind, weakness wins" rule in the text no longer lines up.
            HallowSettings.KingResists = Choice(SecWorld, "Hallow King shrugs off", "Pierce",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage barely troubles him. Arrows and spears go through his hollow body and out the other side. Set it to the same kind as Hallow King weak to and the weakness wins. Needs Hallow Hunt on. This is a server setting.");
            // This switch turns stages on and off as a whole. The two percentages below and the
            // minions all depend on it. The minions say they start from his second stage, so with
            // this off none are ever called.
            HallowSettings.KingStages = Bind(SecWorld, "Hallow King stages", false,
                "As the Hallow King loses health he grows more heads: a second one at the second stage and five in all at the third, each burning blue, and his scythe lands harder each time. Off, he keeps one head to the end. Needs Hallow Hunt on. This is a server setting.");
            // The value is health in percent, from 5 to 95. With the defaults of 65 and 30, the
            // second head comes at 65% health and all five heads at 30%.
            HallowSettings.KingSecondStage = Range(SecWorld, "Hallow King second stage health", 65, 5, 95, "The health, in percent, at which the Hallow King grows his second head. Needs Hallow King stages on. This is a server setting.");
            // The range is the same 5 to 95 as the second stage. The text promises this value is
            // never above the second stage, so keep the defaults ordered as 30 below 65.
            HallowSettings.KingThirdStage = Range(SecWorld, "Hallow King third stage health", 30, 5, 95, "The health, in percent, at which the Hallow King grows all five heads. Never above the second stage. Needs Hallow King stages on. This is a server setting.");
            HallowSettings.KingRoots = Bind(SecWorld, "Hallow King roots", false,
                "The Hallow King calls roots up under whoever he is hunting, the way the Elder does, and sends vines through the ground at anyone who keeps their distance. Needs Hallow Hunt on. This is a server setting.");
            // This needs both the hunt and the stages on. The minion limit below caps how many of
            // his minions stand at once, and Hallow night reuses that same limit for its own dead.
            HallowSettings.KingMinions = Bind(SecWorld, "Hallow King minions", false,
                "From his second stage the Hallow King calls skeletons and greydwarfs with pumpkin heads out of the ground, a few more for every extra player nearby. They crumble when he falls or leaves. Needs Hallow Hunt and Hallow King stages on. This is a server setting.");
            // This caps how many minions stand at once, not how many he calls in total, because he
            // calls more as they fall. Hallow night also uses it as the per-player cap on the dead
            // that rise at dusk.
            HallowSettings.KingMinionLimit = Range(SecWorld, "Hallow King minion limit", 6, 1, 30, "The most of his own minions the Hallow King can have standing at once. He calls more as they fall. Needs Hallow King minions on. This is a server setting.");
            // This is a second feature switch under "0 - Features", kept apart from the hunt
            // itself. It still needs Hallow Hunt on. The rules in the text are: one King at a
            // time, never inside a ward, never in a world's first 3 days, and he rises 80 to 160 m
            // away when there is no shrine near. The date check uses the server's clock, so
            // players' own clocks play no part.
            HallowNight.Enabled = Bind("0 - Features", "Hallow night", false,
                "On Halloween, 31 October and 1 November by the server's clock, the Hallow King and his dead come out on their own. At dusk skeletons and greydwarfs with pumpkin heads rise around every player, never more than the Hallow King minion limit each, and once a night the King rises at a Hallow Shrine near you, or 80 to 160 m away, and walks to you with his boss bar. One King at a time, and after he falls or walks off he comes again the next night, never inside a ward and never in a world's first 3 days. The dead crumble at dawn. Admins can start it with cysara hallow night. Needs Hallow Hunt on. This is a server setting.");
            // This only lifts the date check and leaves every other night rule in place. It has no
            // effect unless Hallow night is on.
            HallowNight.Always = Bind(SecWorld, "Hallow night always", false,
                "Lets Hallow night run on any date, not just 31 October and 1 November. Handy for admins to try it out. Needs Hallow night on. This is a server setting.");
            // This is a percent chance per qualifying kill, from 0 to 100. A Lost Head and a
            // Shrine take 3 pumpkins each, so 6 in all, and at 30% that is about 6 / 0.3 = 20
            // kills. At 0 no pumpkins drop at all.
            HallowSettings.PumpkinChance = Range(SecWorld, "Hallow pumpkin chance", 30f, 0f, 100f, "The chance, in percent, that a Greydwarf killed at night in the Black Forest drops a Hallow pumpkin. A Lost Head and a Hallow Shrine take 3 each, so at 30 about twenty kills bring the first King. 0 means none drop. Needs Hallow Hunt on. This is a server setting.");
        }

        // Rune emitters:
        private void BindPackRuneEmit()
        {
            // The feature switch for all four emitters. It depends on Dvergr rune devices and
            // Device batteries. Off hides the recipes and makes the mouths inert, but fitted ones
            // are kept on ships. The text gives the drain rates: 4 units a second for a mouth and
            // 3 for the beam, over a four second burst.
            RuneEmit.Enabled = Bind("0 - Features", "Rune emitters", false,
                "Adds the Dvergr mouths and the light beam. The mouths are made at a level 2 forge once Bonemass is dead, the beam at a level 3 forge once Moder is dead. Eldmunnr breathes a short calm cone of fire that burns foes, Hrimmunnr a cone of frost that slows them, Gneistmunnr throws an arc of lightning ahead, and Ljosgeisli shines a bright beam that only hurts things of the dark like skeletons and ghosts, the undead most. Fit them on a ship's helm like the Vatnsmunnr, the bow on a karve or the bow and sides on a longship, and press the Rune spray key while you steer to fire them for four seconds: a mouth burns 4 units a second and the beam 3 from the battery in the power socket. Glued to a contraption as part pieces they run while it runs. A Spegill mirror piece turns the beam and the lightning the way it faces, up to two mirrors in a row. A bellows on the same contraption makes the fire reach further, a running water mouth makes the frost bite harder and turns the fire to steam. Players, tames and village folk are never hurt. Needs Dvergr rune devices and Device batteries on. Off hides the recipes and the mouths do nothing, but fitted ones stay on the ship. This is a server setting.");
            // This sits under SecCombat because it decides whether the fire cone harms buildings.
            // It is off by default, so buildings are spared unless a server opts in. It only
            // matters while Rune emitters is on.
            RuneEmit.Burns = Bind(SecCombat, "Rune flame burns buildings", false,
                "On, the Eldmunnr fire also scorches wooden buildings standing in its cone, like any fire. Off, buildings take no harm from it. Needs Rune emitters on. This is a server setting.");
        }

        // Autobuild:
        private void BindPackAutobuild()
        {
            // The feature switch for Autobuild. It needs Contraptions on. Besides the schematic
            // window, turning it on also changes the contraption part limit and the running cap
            // below, so those two only apply while this is on.
            Autobuild.Enabled = Bind("0 - Features", "Autobuild", false,
                "Adds Autobuild, the Zelda way to build a contraption again from a saved plan. Press the Autobuild key to open your schematics. Look at a contraption and press Save current to keep it, and you get a Construct scroll for it that you can give to a friend, who reads it to add it to their own list. Pick Build and a ghost copy follows where you look, green where it fits and red where it would go into the ground or into another piece. Left click builds it and pays the materials from your bag and, with Craft from nearby chests on, from the chests around you. Right click cancels, the mouse wheel turns it and the alternate place key with the wheel raises it. Rename and Delete tidy the list. Schematics are kept on your character, so they stay through a reinstall. It also lifts the contraption limits to Contraption part limit parts within 32 m, joins planks that touch into fewer colliders so big builds stay smooth, and Running contraptions per player caps how many run at once. Typing contraption save, spawn and list in the console still works. Needs Contraptions on. This is a server setting.");
            // The range is 16 to 128 parts within 32 m. With Autobuild off the limit falls back to
            // 32 parts. The default of 64 doubles that old limit.
            Autobuild.PartLimitSetting = Range(SecBuild, "Contraption part limit", 64, 16, 128, "How many parts one contraption can hold while Autobuild is on, from 16 to 128. 64 is the Zelda feel. More parts cost the player who drives it a little more frame time. With Autobuild off a contraption holds 32 parts, as before. This is a server setting.");
            // The limit is counted per builder, not per world. Starting one more than this asks
            // the player to stop one first, rather than stopping one for them.
            Autobuild.RunningCap = Range(SecBuild, "Running contraptions per player", 3, 1, 10, "How many contraptions built by one player can run at the same time while Autobuild is on. Starting one more tells them to stop one first. This is a server setting.");
            // Bound with Config.Bind directly and not through Bind, and its text carries no server
            // note, so it is each player's own key. It defaults to Empty, which means no key until
            // a player sets one.
            Autobuild.Key = Config.Bind(SecBuild, "Autobuild key", KeyboardShortcut.Empty, "Press it to open your Autobuild schematics, and again to close them. Needs Autobuild on. Empty turns the key off.");
        }

        // Stability and save fixes, on or off one by one:
        private void BindPackStability()
        {
            // Each of these fixes is its own switch, and all of them default to off. This one
            // waits for 2 minutes with nobody on, or gives up waiting after 12 hours. The text
            // says only a dedicated server acts on it.
            StabilityFixes.HourlyCleanup = Bind(SecWorld, "Fix hourly cleanup stall", false,
            "Once an hour a dedicated server frees memory it no longer uses, and that can freeze it for half a second while people play. On, the server waits until nobody has been on for 2 minutes, and does it anyway after 12 hours. It writes how long the cleanup took and how much memory it freed to the log. Only a dedicated server does anything with this. This is a server setting.");
            // The text says this drops a tenth-of-a-second stall for each Steam disconnect.
            // Players need nothing on their side for it.
            StabilityFixes.LeavePause = Bind(SecWorld, "Fix pause when a player leaves", false,
            "Every time a Steam player leaves or drops, the game holds the whole server still for a tenth of a second while it closes the connection. On, the connection closes without that wait, and Steam still delivers the last messages. Crossplay connections never had the wait. Players need nothing for this. This is a server setting.");
            // The text says the same portals pair up with the same chances, so turning this on
            // should not change which portals end up linked.
            StabilityFixes.PortalPairing = Bind(SecWorld, "Fix slow portal pairing", false,
            "Every 5 seconds the server looks for a partner for each portal that has none, and for each one it checks every portal in the world, which slows down on worlds with many unpaired portals. On, it sorts the portals by name once per check, so each portal only looks at portals with its own name. The same portals pair up, with the same chances. This is a server setting.");
            // The text says this can make saves write a little more, because changes that come
            // from players' games are also marked for the next save.
            StabilityFixes.PlayerChanges = Bind(SecWorld, "Fix unsaved player changes", false,
            "Since 1.0 the world save only writes the parts of the world that changed. The server does not count changes that come from players' games, like pieces built or creatures moved where a player looks after the area, so some of them can be missing after a restart. On, those changes are marked for the next save too. Saves can write a little more. This is a server setting.");
            // The save format stays the same, so turning this off again leaves worlds loadable.
            // The text pairs it with the unsaved-changes fix above.
            StabilityFixes.SpawnerLinks = Bind(SecWorld, "Fix broken spawner links", false,
            "Spawners remember the creature they made through a link number in the save. The game gives every link a new number at each save but only writes the parts that changed, so a spawner and its creature can end up with numbers that no longer match, and after a restart the spawner makes a second one. On, a link keeps its number for as long as it does not change. The save files keep the same format. Pairs well with Fix unsaved player changes. This is a server setting.");
            // The text says only worlds in the old save format can hold the same id twice. When
            // that happens, the first object keeps the saved details and the second gets a new id.
            StabilityFixes.DoubledObjects = Bind(SecWorld, "Fix doubled objects on load", false,
            "A world saved in Valheim's old save format can hold two objects with the same id, and the game then stops loading it and turns saving off. On, the second object gets a new id and the world loads and saves as normal. Its saved details, like what a chest held, stay with the first one. Worlds already saved in the 1.0 format cannot have this. This is a server setting.");
            // The text says this works for vanilla and console players too, so nothing is needed
            // on their side.
            StabilityFixes.TeleportGhosts = Bind(SecWorld, "Fix teleport ghosts", false,
            "After someone goes far through a portal, players near that portal can keep seeing them standing there, because the server checks where they were instead of where they went. On, the server checks again where they landed and tells those players to drop the old picture. Works for vanilla and console players too. This is a server setting.");
            // The text says the merge waits until nobody is looking after that ground, so no
            // player's game is holding the compiler while it happens.
            StabilityFixes.TerrainEdits = Bind(SecWorld, "Fix doubled terrain edits", false,
            "Sometimes a player's game makes a second terrain compiler for ground that already has one, most often in the Deep North. The game later keeps only the one with the most edits and throws the other away, with all its digging, levelling and paint. On, the server merges them into one as soon as nobody is looking after that ground, so every edit stays. This is a server setting.");
            // The text gives the retry rule: ask again every 3 seconds, and after 10 tries, about
            // 30 seconds, get a new join code. Only crossplay servers use it.
            StabilityFixes.JoinCode = Bind(SecWorld, "Fix crossplay join code", false,
            "On a crossplay server, PlayFab sometimes answers the join code check with half an answer. The game then stops halfway and the server stays offline until a restart. On, the server asks again every 3 seconds, and after 10 tries it gets a new join code. Only crossplay servers use this. This is a server setting.");
            // The text names the stations covered: smelter, kiln, furnace, fire, oven, fermenter
            // and turret. It says an item sent to a station is passed on to whoever looks after
            // that station now.
            StabilityFixes.StationItems = Bind(SecWorld, "Fix lost station items", false,
            "Ore or fuel you put in a smelter, kiln, furnace, fire, oven, fermenter or turret leaves your bag and goes to the player whose game looks after that station. If that changed just then, the game drops it and the item is gone. On, the server sends it on to whoever looks after the station now. Works for vanilla and console players too. This is a server setting.");
            // The text says the first line of each kind still shows, and a count of held-back
            // lines is written once a minute.
            StabilityFixes.LogSpam = Bind(SecWorld, "Fix log spam", false,
            "Quiets lines the game writes to the log over and over: failed sends on a busy connection, objects from mods that are gone, temporary objects cleared when someone leaves, chest open lines and the biome check. The first of each still shows, and once a minute one line says how many were held back. This is a server setting.");
        }

        // Items kept safe past the game's own bag rows:
        private void BindPackItemSafe()
        {
            // This is a per-player setting through Config.Bind, and the text says a server cannot
            // turn it off. The text says it only takes effect when a character is saved, and that
            // off, as it starts, means the game's own saving, where these items are lost.
            ItemSafe.Keep = Config.Bind("9 - Crafting and inventory", "Keep items safe without CysaRa", false,
                "When your character is saved, whatever only CysaRa can hold is written into a part of your character the game leaves alone: items in bag rows past the game's 9, and items CysaRa adds, such as Jarl weapons or the backpack. Play without CysaRa and the game never drops or deletes them, they just wait there, and the next time you play with CysaRa they are back in their cells and still worn. While CysaRa runs you notice nothing. To keep the bag rows' items without CysaRa for good, type mp_itemsafe chest first and they go into a chest at your feet. While another slot mod owns your bag rows, only CysaRa items are kept this way. Off, as it starts, saves the game's own way, where those items are dropped or lost. This is your own setting, a server cannot turn it off.");
            // Unlike the setting above, this goes through Bind and is marked as a server setting.
            // The text says it needs 30 seconds on solid ground, never acts at sea or while
            // swimming, and leaves worn gear and CysaRa items in the bag.
            ItemSafe.EmptyIntoChest = Bind("9 - Crafting and inventory", "Rows that go away empty into a chest", false,
                "When a bag row past the game's 9 goes away because Bag rows past 9 was lowered or turned off, CysaRa keeps that row until it is empty, so nothing is dropped. With this on, once a player has stood on solid ground for 30 seconds, whatever still sits in those rows goes into a chest at their feet instead and the bag shrinks right away. Worn gear and CysaRa items stay in the bag. It never happens at sea, while swimming or on a server without CysaRa. Off keeps the rows until they are empty. This is a server setting.");
        }
#endif

        // The Ultrahand, on or off as one:
        private void BindPackUltrahand()
        {
            // The feature switch for the Ultrahand. It needs Contraptions on. The text says it
            // also adds the three rune keys, whose bindings below default to Empty.
            Ultrahand.Enabled = Bind("0 - Features", "Ultrahand", false,
                "Turns the Rune Hand into the Ultrahand from Zelda. Hold attack with the Rune Hand out to lift almost anything in reach: dropped items, logs, carts, boats, contraptions and pieces you may move. Creatures stay where they are. Scroll to push it away or pull it in, the turn keys spin it, Shift and scroll tilts it. Let go while a piece or a contraption next to it glows and it glues on, let go anywhere else and it drops. The Grab and glue key still picks up a piece the old way. It also adds three rune keys: Rune Recall rewinds something that moved, Rune Ascend takes you up through a roof, and Rune Fuse puts a monster part on a melee weapon for 10 to 30 percent more damage; their keys are empty at first, so each needs its key set. Needs Contraptions, Grab and glue and Dvergr rune devices on. This is a server setting.");
            // The limit is in kilograms, from 10 to 20000. The text adds a separate rule that
            // nothing wider than 20 metres lifts, whatever it weighs.
            Ultrahand.Weight = Range(SecBuild, "Ultrahand weight limit", 800f, 10f, 20000f, "The heaviest thing, in kilograms, the Ultrahand can lift. Nothing more than 20 metres long, wide or tall lifts at all. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on. This is a server setting.");
            // The cost is stamina per second for every 100 kg held. For example, 5 while holding
            // 400 kg drains 20 a second. At 0, holding is free.
            Ultrahand.Stamina = Range(SecBuild, "Ultrahand stamina cost", 0f, 0f, 20f, "How much stamina a second the Ultrahand takes for every 100 kg you hold. 0 holds things for free. Run out and you drop it. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on. This is a server setting.");
            // The turn keys default to Q and E, and the snap key to LeftControl. With snap held,
            // each press turns 15 degrees.
            Ultrahand.TurnLeftKey = Config.Bind(SecBuild, "Ultrahand turn left key", new KeyboardShortcut(KeyCode.Q), "While you hold something with the Ultrahand, hold it to turn the thing left. With the Ultrahand snap key held, each press turns it 15 degrees. Empty turns the key off. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on.");
            Ultrahand.TurnRightKey = Config.Bind(SecBuild, "Ultrahand turn right key", new KeyboardShortcut(KeyCode.E), "While you hold something with the Ultrahand, hold it to turn the thing right. With the Ultrahand snap key held, each press turns it 15 degrees. Empty turns the key off. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on.");
            Ultrahand.SnapKey = Config.Bind(SecBuild, "Ultrahand snap key", new KeyboardShortcut(KeyCode.LeftControl), "While you hold something with the Ultrahand, hold it to snap the thing to steps of 15 degrees. Empty turns the key off. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on.");
            // This defaults to LeftAlt. The text says the camera stays still while it is held.
            Ultrahand.FreeKey = Config.Bind(SecBuild, "Ultrahand free turn key", new KeyboardShortcut(KeyCode.LeftAlt), "While you hold something with the Ultrahand, hold it and move the mouse to turn the thing any way you like. The camera stays still while you do. Empty turns the key off. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on.");
            // The text says this reaches back up to 8 seconds on a path, and only for things moved
            // in the last 10 seconds. It costs 10 stamina and has a 4 second cooldown.
            Ultrahand.RecallKey = Config.Bind(SecBuild, "Rune Recall key", KeyboardShortcut.Empty, "With the Rune Hand out, aim at a contraption or at a loose thing you moved with the Ultrahand, such as an item, a log, a cart or a boat, not a built piece, that has moved in the last 10 seconds, and press it to rewind it along its path, up to 8 seconds back. It costs 10 stamina and needs 4 seconds to cool down. Press it again to stop. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on. Empty turns the key off.");
            // The text says this needs a roof within 12 m, room up there, and a 3 second cooldown,
            // and it does not work in dungeons.
            Ultrahand.AscendKey = Config.Bind(SecBuild, "Rune Ascend key", KeyboardShortcut.Empty, "With the Rune Hand out and a roof up to 12 metres above you, press it to rise up through the roof and stand on top. It needs room up there and 3 seconds to cool down, and it does not work in dungeons. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on. Empty turns the key off.");
            // The text gives the rules: one fuse per weapon, 10 to 30 percent more damage, and the
            // weapon used is the one held last or else the first one in the bag.
            Ultrahand.FuseKey = Config.Bind(SecBuild, "Rune Fuse key", KeyboardShortcut.Empty, "With the Rune Hand out, press it to fuse a monster part lying near you, or one you hold with the Ultrahand, onto your melee weapon: the one you held last, or the first one in your bag. It then hits 10 to 30 percent harder, in the monster's element or, from a monster with none, in the weapon's own main kind of damage, and bigger monsters and trophies give more. One fuse per weapon, press it again to take the fuse off. Needs Ultrahand, Contraptions, Grab and glue and Dvergr rune devices on. Empty turns the key off.");
        }

        /// <summary>
        /// These settings are grouped here without a feature switch of their own. Each one's text
        /// names what it depends on.
        /// </summary>
        private void BindPackOrphans()
        {
            // The list is comma-separated. A leading ! lets that one name through. The text says
            // Autobuild and the other windows that build from chests use the same list, and an
            // empty list takes anything.
            CraftPullRules.NeverTakes = Bind(SecChests, "Crafting never takes", "",
                "Things Craft from nearby chests never takes from the chests around you, with commas between. Write an item's name as the game shows it or its prefab name, a kind word from House chests signs like Food, Meads, Seeds, Trophies or Valuables, or a kind of chest, like piece_chest_private or Cart, to leave that chest out. Put ! in front of a name to let that one through, like Food, !Honey. Autobuild, construction sites, plans and the other CysaRa windows that build from chests follow the same list. A crafting cart's hold is not held to it: crafting takes anything from that hold. Empty takes anything. This is a server setting.");
            // This needs Locked chests on. It only affects building, crafting and repairing from
            // nearby chests. Players still open locked chests as before.
            CraftPullRules.LockedKeepOut = Bind(SecChests, "Locked chests keep crafting out", false,
                "Chests locked with Lock chest key are also passed by when you build, craft and repair from nearby chests, the same as stations, collectors and companions pass them by. Players still open and use them as always, and the chest says so when you look at it. Needs Locked chests and Craft from nearby chests on. This is a server setting.");
            // This is per player and defaults to Empty. The text says it only works while Craft
            // from nearby chests is on.
            CraftPullRules.PauseKey = Config.Bind(SecChests, "Crafting from chests pause key", KeyboardShortcut.Empty, "Press it to stop building with the hammer and crafting at stations from nearby chests for yourself, and press it again to carry on, so a chest of good wood stays put while you build a shed; repair costs, Autobuild, plans, construction sites and CysaRa's other windows that build from chests still take from them. Only works when Craft from nearby chests is on, and only for you. Empty turns it off.");
            // The text says that on a server that controls player options, the server's value is
            // used while the player is connected.
            CraftPullRules.SayPulls = Own(Config.Bind(SecQoL, "Say what crafting took from chests", false,
                "After you build or craft with things from nearby chests, or from a crafting cart's hold, a line at the top left says what came out of them and how many. Needs Craft from nearby chests, or Crafting carts for a cart's hold. On a server that controls player options, the server's value is used while you are connected."), false);
            // The text says the server's value is used while connected, as above. Stacking runs
            // every ten seconds and only inside a ward that lets the player in. Worn gear,
            // favourites and Jarl weapons always stay.
            HomeStack.Enabled = Own(Config.Bind("9 - Crafting and inventory", "Quick-stack at home", false,
                "While you stand inside a ward that lets you in, your own, one that lists you or one shared with your party or guild, quick stack runs by itself every ten seconds and puts what you carry into the chests within Quick stack range that hold it, or that House chests signs, labels or chest names ask for; in multiplayer, chests another player's game runs are left out. Your hotbar stays unless Quick-stack takes the hotbar is on, and what you wear, favourites and Jarl weapons always stay. A line at the top left says what was put away, and out in the wild nothing moves. Needs Quick stack range above 0. On a server that controls player options, the server's value is used while you are connected."), false);
            // This is a per-player key that defaults to Empty. The text says it needs two presses,
            // and that favourites, Jarl weapons and gear carrying other data are skipped.
            ChestRecycle.Key = Config.Bind("9 - Crafting and inventory", "Recycle chest key", KeyboardShortcut.Empty, "With a chest open near your crafting stations, press it twice to recycle everything in the chest that the stations around you can break down. What comes back goes into the same chest, so a salvage chest by the forge works. Favourites, Jarl weapons and gear with marks, runes or other mods' data on it are left alone. Needs Recycling on, and Recycle return sets how much comes back. Empty turns it off.");
        }

        /// <summary>
        /// Each trait here is its own opt-in switch into the pool. All of them need Creature traits
        /// on. Their unlock step under "Traits follow bosses beaten" matches the step named in each
        /// one's text.
        /// </summary>
        private void BindPackTraits1121()
        {
            // Swift and Regenerating are in the mild group. With the boss rule on, that group is
            // open from the start.
            TraitPool.Swift = Bind(SecCombat, "Swift trait", false, "Adds Swift to the traits a creature can be given: it runs about a third faster, so you cannot simply walk away from it. A mild one, it can turn up from the start. Needs Creature traits on. This is a server setting.");
            TraitPool.Regenerating = Bind(SecCombat, "Regenerating trait", false, "Adds Regenerating: once it has gone five seconds without being hurt it heals a fiftieth of its health every second, so stepping back to catch your breath gives it time to mend too. A mild one, it can turn up from the start. Needs Creature traits on. This is a server setting.");
            TraitPool.Burning = Bind(SecCombat, "Burning trait", false, "Adds Burning: a quarter more of every blow it lands comes as fire and sets you alight the game's own way, so fire resistance pays. With Traits follow bosses beaten on it waits for the first boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Venomous = Bind(SecCombat, "Venomous trait", false, "Adds Venomous: a quarter more of every blow it lands comes as poison, so poison resistance pays. With Traits follow bosses beaten on it waits for the first boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Vampiric = Bind(SecCombat, "Vampiric trait", false, "Adds Vampiric: it heals by about a third of the damage its blows do to whoever they hit, you, tames or other creatures, never more than a tenth of its own health from one blow. Blocking and armour starve it. With Traits follow bosses beaten on it waits for the first boss. Needs Creature traits on. This is a server setting.");
            // The recoil is capped at a twelfth of the player's health per blow, so one swing
            // alone cannot kill from it. Ranged hits are exempt.
            TraitPool.Thorned = Bind(SecCombat, "Thorned trait", false, "Adds Thorned: hitting it up close pricks you for a twentieth of its health, never more than a twelfth of your own health from one blow (both at Creature trait strength 1; they grow with it, the cap to at most a quarter), so it can sting but never fell you from full health in one swing. Arrows, bolts and spells are safe. With Traits follow bosses beaten on it waits for the first boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Frostbound = Bind(SecCombat, "Frostbound trait", false, "Adds Frostbound: cold hangs around it, and within 5 m you are chilled, moving about a seventh slower with a fifth less stamina coming back, until you step away or stand by a fire. With Traits follow bosses beaten on it waits for the second boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Ironhide = Bind(SecCombat, "Ironhide trait", false, "Adds Ironhide: blades and arrows do two fifths less to it, but blunt weapons do a quarter more, so bring a club or a mace. With Traits follow bosses beaten on it waits for the second boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Draining = Bind(SecCombat, "Draining trait", false, "Adds Draining: every blow that gets through to you also takes 10 stamina and 5 eitr. With Traits follow bosses beaten on it waits for the second boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Warder = Bind(SecCombat, "Warder trait", false, "Adds Warder: creatures on its side within 8 m of it take a quarter less from every blow while it stands. The Warder itself is not covered, so take it down first. With Traits follow bosses beaten on it waits for the second boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Berserk = Bind(SecCombat, "Berserk trait", false, "Adds Berserk: below a third of its health it runs about a third faster and cannot be staggered, so finish it quickly. With Traits follow bosses beaten on it waits for the third boss. Needs Creature traits on. This is a server setting.");
            // The cloud deals a tenth of the creature's health, capped at 60. A creature with 1000
            // health would deal 100, which the cap cuts to 60.
            TraitPool.Plaguebearer = Bind(SecCombat, "Plaguebearer trait", false, "Adds Plaguebearer: when it dies it leaves a poison cloud reaching 4 m around for 5 seconds, and a player who walks into it takes a tenth of its health as poison, at least 5 and never more than 60. Step back after the last blow. With Traits follow bosses beaten on it waits for the third boss. Needs Creature traits on. This is a server setting.");
            // Summoner, Splitting and Mirrored are only given to creatures of up to 800 health, so
            // large creatures cannot multiply.
            TraitPool.Summoner = Bind(SecCombat, "Summoner trait", false, "Adds Summoner: once it is fighting it calls two lesser kin every 30 seconds, never more than two at once. They keep the full health of their kind but hit half as hard, drop nothing and fade after 45 seconds or when it falls. Only creatures up to 800 health take it. With Traits follow bosses beaten on it waits for the third boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Splitting = Bind(SecCombat, "Splitting trait", false, "Adds Splitting: when it falls it splits into two halves that keep the full health of its kind and hit at three fifths. The halves drop nothing and never split again. Only creatures up to 800 health take it. With Traits follow bosses beaten on it waits for the third boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Blinking = Bind(SecCombat, "Blinking trait", false, "Adds Blinking: in a fight it steps through the air and lands right beside whoever it is fighting, you, a tame or another creature, about every ten seconds, whenever they are 5 to 25 m away, so running and shooting from afar stop working. Flying creatures never take it. With Traits follow bosses beaten on it waits for the fourth boss. Needs Creature traits on. This is a server setting.");
            TraitPool.Mirrored = Bind(SecCombat, "Mirrored trait", false, "Adds Mirrored: the first time it drops below half health two echoes of it step out beside it for 12 seconds. They keep the full health of its kind, hit at a quarter and drop nothing. Only creatures up to 800 health take it. With Traits follow bosses beaten on it waits for the fourth boss. Needs Creature traits on. This is a server setting.");
            // Each star adds 10 to the trait chance for that creature. A second trait needs two
            // stars and a third needs four, and both stay capped by Most traits on one creature.
            Affixes.FollowStars = Bind(SecCombat, "Traits follow stars", false, "Stars bring traits: each star adds 10 to Creature trait chance for that creature, a creature with two stars can carry a second trait and one with four stars a third, never more than Most traits on one creature allows. The more traits it carries, the more it drops with Creature traits pay better on. Off means stars and traits have nothing to do with each other. Needs Creature traits on. This is a server setting.");
            // The range is 1 to 3. The default of 1 keeps a single trait, and higher values only
            // matter with Traits follow stars on.
            Affixes.MostTraits = Range(SecCombat, "Most traits on one creature", 1, 1, 3, "The most traits one creature can carry at once. 1 is how it always was. More than one only comes with Traits follow stars on, from two stars up. Needs Creature traits on. This is a server setting.");
            // Any change to the tier order here must match the boss step named in each trait's own
            // text above.
            Affixes.FollowBosses = Bind(SecCombat, "Traits follow bosses beaten", false, "Harsher traits only open up as the world beats bosses, and a creature only takes traits as harsh as its own land, so the Meadows keep the mild ones for good. Shielded, Hardy, Enraged, Reflective, Swift and Regenerating come from the start, then each boss down opens the next step: Burning, Venomous, Vampiric and Thorned, then Frostbound, Ironhide, Draining and Warder, then Berserk, Plaguebearer, Summoner and Splitting, and last Blinking and Mirrored. Off lets any trait that is on turn up anywhere. Needs Creature traits on. This is a server setting.");

            // The text says that while this is on, bosses no longer roll creature traits, so the
            // two systems never stack on one boss. It needs Creature traits on.
            BossAffixes.Enabled = Bind(SecCombat, "Boss affixes", false, "Every boss fight draws affixes from a pool of ten, two for the first four bosses and three from Yagluth on, and shows them under the boss bar with what they do, like Hrimkaldr, rime cold, which chills and slows you near the boss. None of them makes a boss unfair: each adds a little, such as 15% off the blows it takes, 15% harder blows below half health or four thralls over a whole fight. A boss keeps the affixes it was given, and with Creature traits pay better on each one adds a little more of the boss's own drops. Bosses no longer roll creature traits while it is on. Needs Creature traits on. This is a server setting.");
        }
    }
}
