/*
 * Registers the configuration entries for build protection, material support, the Dvergr rune
 * devices and their batteries, contraptions, dragons, camps and crafting stations. Each entry is
 * stored on the holder named to its left, where other code can read it. The feature switches and
 * text settings go through the plugin's Bind, Range and Choice helpers, each with a section, a
 * key, a default and a description. Every keyboard shortcut is bound straight through BepInEx's
 * Config.Bind with KeyboardShortcut.Empty as its default. Every boolean switch here defaults to
 * false and the guard choice defaults to "Off". Apart from binding, the only call is
 * DragonNest.Init, made after its switch is stored.
 */
using BepInEx;
using BepInEx.Configuration;
using CysaRa.Content;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds ten entries in the build section. BuildGuard receives six of them, MaterialSupport
        /// two, and HearthFloor and AreaRepairPatches one each. Every one defaults to the game's
        /// own behaviour: false for the switches, "Off" for the choice and an empty string for the
        /// two material lists.
        /// </summary>
        private void BindPackBuildGuard()
        {
            // Choice gets the default "Off" followed by the five allowed labels, and the default
            // is the first of those labels. Renaming a label here changes the value written for
            // it, so anything matching on the old text would stop matching. The description keeps
            // hammer removal and wear (rain, water, support) outside every option.
            BuildGuard.Pieces = Choice(SecBuild, "Protect built pieces from", "Off",
                new[] { "Off", "Creatures", "Players", "Creatures and players", "Everything" },
                "Which hits the pieces players built shrug off. Off is the game's own way, but for tames and companions, whose hits never hurt a built piece whatever this says. Creatures: monsters and " +
                "animals cannot hurt a built piece, whoever built it, raids included, while players still can. Players: no player can " +
                "break a built piece with a weapon, a tool or magic, you included, while monsters still can. " +
                "Creatures and players: neither can. Everything: nothing hurts a built piece at all, fire, falling " +
                "trees, lightning and the Ashlands included. Taking a piece down with the hammer always works. Wear " +
                "is not a hit, so rain, water and missing support still go the way Buildings decay in the rain, Wood " +
                "in water stays sound and Ignore structural stability say. It goes further than Monster damage in " +
                "wards, which only softens monsters inside a ward. Boats and carts have their own settings. This is " +
                "a server setting.");
            // This is the wider of the two boat switches and covers every source of harm the
            // description lists. BoatsWaterproof below covers only slamming and wetness, and its
            // own text points back to this switch for rocks, the sea floor, monsters and
            // capsizing.
            BuildGuard.BoatsUnhurt = Bind(SecBuild, "Boats take no damage", false,
                "Boats players built take no damage from anything: monsters, players, rocks, the sea floor, waves, " +
                "capsizing and the boiling Ashlands sea. Off is the game's own way, but for tames and companions, whose hits never hurt " +
                "a boat players built whatever this says. This is a server setting.");
            // This is kept apart from BoatsUnhurt, so it can stop wave knocks and water wear alone
            // while rocks, monsters and the Ashlands sea still hurt a boat the game's way.
            BuildGuard.BoatsWaterproof = Bind(SecBuild, "Boats take no water damage", false,
                "Boats no longer take a knock each time they slam down hard on the water in rough seas, and never " +
                "wear down from being wet. Rocks, the sea floor, monsters, capsizing and the Ashlands sea still " +
                "hurt them the game's way, and Boats take no damage stops those too. Off is the game's own way. " +
                "This is a server setting.");
            // Carts mirror the boat pair. This switch covers every hit, and CartsWaterproof below
            // covers only the knocks and wear that come from standing in water.
            BuildGuard.CartsUnhurt = Bind(SecBuild, "Carts take no damage", false,
                "Carts players built take no damage from anything: monsters, players, rocks, falls and bumps. Off " +
                "is the game's own way, but for tames and companions, whose hits never hurt a cart players built whatever " +
                "this says. This is a server setting.");
            // This only matters while the cart sits in water, floating or sunk. On dry ground the
            // description leaves bumps and breaking to the game, and hits from monsters and
            // players anywhere to CartsUnhurt.
            BuildGuard.CartsWaterproof = Bind(SecBuild, "Carts take no water damage", false,
                "A cart standing in water, floating or sunk, takes no knocks from the river bed or the shore and " +
                "never wears down from being wet. Out of the water it bumps and breaks the game's way, and monsters " +
                "and players can still hurt it anywhere; Carts take no damage stops those too. Off is the game's " +
                "own way. This is a server setting.");
            // The string is a comma-separated list of material:number pairs. With "stone:2,
            // wood:1.5", stone carries twice its usual weight and wood half as much again, while
            // the other seven named materials stay as they are. The description promises a range
            // of 0.25 to 5 and names nine materials, so any change to how this string is read has
            // to keep both.
            MaterialSupport.Strength = Bind(SecBuild, "Support strength by material", "",
                "How much weight each material carries where it stands on firm ground, one material at a time. Write " +
                "material:number split with commas, like stone:2, wood:1.5. The materials are wood, corewood, stone, iron, " +
                "marble, grausten, ancient, ice and timber. 2 is twice as strong, so a tower of it stands taller and heavier " +
                "pieces can rest on it, and 0.5 is half. Numbers run from 0.25 to 5. Empty changes nothing. It works on top " +
                "of Structural support multiplier, and Ignore structural stability still switches support off entirely. This " +
                "is a server setting.");
            // This uses the same material:number form as Strength but is a separate string, so a
            // material can carry more weight without reaching further. For example, "wood:1.5"
            // here lets wood span half as far again and "wood:0.5" halves the span. Both lists sit
            // on top of the general Structural support multiplier named in the text.
            MaterialSupport.Reach = Bind(SecBuild, "Support reach by material", "",
                "How far each material carries weight before it needs something under it, one material at a time, on top of " +
                "Structural support multiplier. Write material:number split with commas, like wood:1.5, iron:2. The materials " +
                "are wood, corewood, stone, iron, marble, grausten, ancient, ice and timber. 1.5 lets that material reach half " +
                "as far again and 0.5 half as far. Numbers run from 0.25 to 5. Empty changes nothing. This is a server setting.");
            // This switch only changes where a fire may be placed. The description leaves whether
            // a fire under a roof keeps burning to the Fire needs open space and Smoke size
            // settings.
            BuildGuard.FiresOnWood = Bind(SecBuild, "Fires on wooden floors", false,
                "Every fire the game keeps off wood, the campfire and bonfire among them, can be built on wooden floors and pieces. Only " +
                "where they may stand changes: Fire needs open space and Smoke size still decide whether a fire under a roof " +
                "keeps burning. Off is the game's own way. This is a server setting.");
            // This is independent of FiresOnWood, because the description lets a fire stand on the
            // hearth floor even with that switch off. Turning this off only takes the piece out of
            // the build menu, and floors already built remain.
            HearthFloor.Enabled = Bind(SecBuild, "Raised hearth floor", false,
                "Adds a raised hearth floor to the hammer, in the furniture tab: a 2 by 2 bed of stone half a metre high for 10 " +
                "stone and 2 wood at a workbench. Lay it on a wooden floor and a campfire, bonfire or hearth can stand on it, even " +
                "with Fires on wooden floors off, so a longhouse gets its fire pit without a stonecutter. It counts as stone for " +
                "fires but bears its weight like wood, so it stays up on a wooden floor where plain stone would crack. Off takes " +
                "it out of the build menu; ones already built stay. This is a server setting.");
            // The description's limits combine as follows: one press walks at most 2000 pieces and
            // mends at most 200. A joined hall with 500 damaged pieces would need three presses
            // (200, 200, then 100) if stamina and eitr last. Crouching keeps the single-piece
            // repair, and a press can also run the Area repair radius sweep.
            Patches.AreaRepairPatches.RepairJoined = Bind(SecBuild, "Repair connected pieces", false,
                "One press of repair with the hammer, unless you crouch, also mends every damaged piece joined to the one you repair, walking from " +
                "piece to any piece whose centre is within 2.5 m, up to 2000 pieces walked and 200 mended a press. Each piece " +
                "costs the same stamina, eitr and hammer wear as repairing it on its own, needs a crafting station of the kind it was " +
                "built at in range, and is never touched inside somebody else's ward. The sweep stops when you run out of stamina or eitr. " +
                "It works alongside Area repair radius, and one press does both. Off is one piece per press, as the game does, unless Area repair radius is above 0. " +
                "This is a server setting.");
        }

        // The Rune water mouth and the Rune cannon.
        private void BindPackRuneWater()
        {
            // The water mouth switch is bound in "0 - Features", the cannon below in SecCombat and
            // both keys in "10 - Sailing", so the rune weapon settings are spread over three
            // sections. At 2 units a second for four seconds, one spray costs 8 units per mouth. A
            // 120-unit Device Battery therefore feeds 15 sprays from a single mouth, or 7 full
            // sprays from two mouths at 16 units each.
            RuneArms.Water = Bind("0 - Features", "Rune water mouth", false,
                "Adds the Vatnsmunnr, a Dvergr water mouth made at a forge once Bonemass is dead. Use it on a ship's helm while " +
                "you look where you want it: the bow on a karve, or the bow, port or starboard side on a longship. Press the Rune " +
                "spray key while you steer and each water mouth on the ship sprays for four seconds, burning 2 units a second from " +
                "the battery in the power socket. On a ship it needs Rune spray key set, as it is empty at first. You can also build it with the hammer as a standing water mouth next to a " +
                "Battery Post and use it to spray. The water puts out spreading fire, fires that can be turned off go out like in " +
                "rain, and a campfire or hearth loses its fuel, but only where you can use the ward. Creatures it hits get wet, " +
                "which puts out burning, and your foes are pushed back gently without harm. Players, tames, peaceful animals and village folk that are not your foes are never pushed. " +
                "Needs Dvergr rune devices and Device batteries on. Off hides the recipe and the piece and the water mouths do " +
                "nothing, but fitted ones stay on the ship. This is a server setting.");
            // At 8 units a shot, a 120-unit Device Battery gives 15 shots and a 400-unit Big
            // Device Battery gives 50. With the 2-second rest between shots, 15 shots take at
            // least 28 seconds, because there are 14 gaps. Whether rocks hurt buildings and ships
            // is left to the switch below.
            RuneArms.Cannon = Bind(SecCombat, "Rune cannon", false,
                "Adds the Skotbelgr, a Dvergr rock cannon made at a level 2 forge once Bonemass is dead. Use it on a ship's helm " +
                "while you look where you want it: the bow on a karve, or the bow, port or starboard side on a longship. Look the " +
                "way a cannon faces and press the Rune cannon key while you steer to fire a rock. Each shot burns 8 units from the " +
                "battery in the power socket, and the cannon rests 2 seconds between shots. A rock hits for 45 blunt damage and " +
                "knocks back. Other players are only hit when both of you have PvP on, the same as with arrows. " +
                "Buildings and ships take no damage unless Rune cannon hits buildings is on. Needs Rune cannon key set, as it is empty at first, and Dvergr rune devices and Device " +
                "batteries on. Off hides the recipe and the cannons do nothing, but fitted ones stay on the ship. This is a " +
                "server setting.");
            // This switch only has effect alongside Cannon. It is separate so that rock hits on
            // creatures, and on players with PvP, can stay on while buildings and ships take
            // nothing.
            RuneArms.Buildings = Bind(SecCombat, "Rune cannon hits buildings", false,
                "On, Skotbelgr rocks damage buildings and ships like any other hit. Off, a rock that lands on a building or a " +
                "ship does it no damage. Needs Rune cannon, Dvergr rune devices and Device batteries on. This is a server setting.");
            // This key is bound straight through BepInEx's Config.Bind with
            // KeyboardShortcut.Empty, so it does nothing until a player picks a key. Unlike the
            // switches, its description does not call it a server setting. Per the text, the same
            // press also sets off emitters when Rune emitters is on.
            RuneArms.SprayKey = Config.Bind("10 - Sailing", "Rune spray key", KeyboardShortcut.Empty,
                "Press it while you steer a ship with a Vatnsmunnr to spray water for four seconds. Each water mouth burns " +
                "2 units a second from the battery in the power socket. With Rune emitters on it also sets off the emitters fitted to the ship. Spraying needs Rune water mouth, Dvergr rune devices and Device batteries. Empty turns the key off.");
            // This key has the same empty default as SprayKey. Its text gives it a second use on
            // foot: it fires the nearest contraption's cannon when Contraptions and Grab and glue
            // are on.
            RuneArms.ShootKey = Config.Bind("10 - Sailing", "Rune cannon key", KeyboardShortcut.Empty,
                "Press it while you steer a ship with a Skotbelgr to fire the cannon that faces where you look. Each shot burns " +
                "8 units from the battery in the power socket. On foot, with Contraptions and Grab and glue on, it fires the cannon of the nearest contraption instead. Needs Rune cannon, Dvergr rune devices and Device batteries. Empty turns the key off.");
        }

        // Rune rockets and the device batteries, the rune lights and the rune stakes.
        private void BindPackRunes()
        {
            // This is the master switch for the rune pieces. Nearly every entry below names it as
            // a requirement in its text. The Leapshield figures mean one Surtling core lasts three
            // jumps, and the Eldflaug also needs Device batteries before it fires.
            RuneDevices.Enabled = Bind("0 - Features", "Dvergr rune devices", false,
                "Adds Dvergr rune devices that run on Surtling cores and Device Batteries. The Leapshield, made at a forge with one " +
                "upgrade once Bonemass is dead: hold block with it and press the Leapshield key to jump high into the air, then keep " +
                "holding block to glide down slowly with no fall damage. One Surtling core gives three jumps and it takes them from " +
                "your bag by itself. The Eldflaug, a rune rocket made at the forge once the Elder is dead: use it on a ship's helm to " +
                "fit it at the stern, seat a Device Battery there too, and press the Rune burst key while you steer for a three " +
                "second push. The rocket needs Device batteries on to fire. Needs Leapshield key and Rune burst key set, as they are empty at first. Off hides the recipes and the devices do nothing, but " +
                "fitted rockets and seated batteries stay on the ship. This is a server setting.");
            // Range gets the default 12 followed by 6 and 20, which bracket it. The description
            // reads the value as metres of height per jump.
            RuneDevices.LeapHeight = Range(SecPlayer, "Leapshield height", 12f, 6f, 20f,
                "How high, in metres, one Leapshield jump throws you. Needs Dvergr rune devices on and Leapshield key set, as it is empty at first. This is a server setting.");
            // This key is bound in SecPlayer beside the height above, not in "10 - Sailing" with
            // the other rune keys. It starts as KeyboardShortcut.Empty, so the Leapshield cannot
            // jump until a key is set.
            RuneDevices.LeapKey = Config.Bind(SecPlayer, "Leapshield key", KeyboardShortcut.Empty,
                "Press it while you hold block with the Leapshield to jump. Empty turns the key off. Needs Dvergr rune devices.");
            // One number scales several pushes: the Eldflaug on ships, carts and contraptions, and
            // the Rune bellows blast, so changing it moves all of them together. The default of 1
            // sits inside 0.25 to 2. At 2 a push is twice as hard, and at 0.25 it is a quarter as
            // hard.
            RuneDevices.RocketStrength = Range("10 - Sailing", "Rune rocket strength", 1f, 0.25f, 2f,
                "How hard the Eldflaug pushes a ship, a cart or, with Contraptions and Grab and glue on, a contraption during a burst, and how hard a Rune bellows blast shoves, with Rune bellows and Rune bellows blast on. 2 pushes twice as hard as 1. Needs Dvergr rune devices and Device batteries on. This is a server setting.");
            // The default is 14 within 6 to 24 metres a second. The text caps a cart at 12, so for
            // a cart any value above 12, the default of 14 included, comes to 12. Below the cap
            // the devices keep pushing, and at or above it they stop adding speed.
            RuneDevices.TopSpeed = Range("10 - Sailing", "Rune device top speed", 14f, 6f, 24f,
                "The fastest, in metres a second, rune devices push a ship, cart or, with Contraptions and Grab and glue on, contraption (a cart 12 at most). Once it goes this fast they stop pushing " +
                "it any faster. Needs Dvergr rune devices on. This is a server setting.");
            // A burst costs 20 units, so a 120-unit Device Battery gives 6 bursts and a 400-unit
            // Big Device Battery gives 20. A contraption pays 20 per Eldflaug up to a ceiling of
            // 80. Four Eldflaugs cost 80, and a fifth adds nothing to the price.
            RuneDevices.BurstKey = Config.Bind("10 - Sailing", "Rune burst key", KeyboardShortcut.Empty,
                "Press it while you steer a ship with an Eldflaug, or within 20 metres of a cart or contraption with one, to fire a burst. A burst burns 20 units, a contraption's 20 for each Eldflaug up to 80, from the battery in " +
                "its power socket. Needs Dvergr rune devices and Device batteries, and Contraptions and Grab and glue for a contraption. Empty turns the key off.");
            // The capacities here tie the other costs together: 120 units for the Device Battery,
            // 400 for the Big one, and 60 added per Surtling core at a Battery Post. Two cores
            // therefore fill an empty Device Battery. Nothing recharges by itself, and with this
            // off, seated batteries keep whatever charge they had.
            DeviceBattery.Enabled = Bind("0 - Features", "Device batteries", false,
                "Adds batteries that power the Dvergr rune devices, with nothing shared with the Lantern Ring. The Device Battery " +
                "holds 120 units and is made at a level 2 forge once Bonemass is dead. The Big Device Battery holds 400 units and " +
                "needs a level 3 forge once Moder is dead. Use a battery on a ship's helm or on a cart to seat it in the power " +
                "socket. Using another one swaps them and gives you the old one back with what is left in it. Each Eldflaug burst " +
                "burns 20 units, and with no battery or too little charge it does not fire. The Battery Post is built with the " +
                "hammer at a workbench and holds two batteries. Use a Surtling core on it to add 60 units, and use the post to " +
                "take a battery out. Nothing charges by itself. Needs Dvergr rune devices on. Off hides the recipes and the post, " +
                "and seated batteries keep their charge. This is a server setting.");
            // Drawing 0.2 units a second against 60 units per core gives 300 seconds, the five
            // minutes in the text. A full 120-unit Device Battery at the post would keep one light
            // lit for 600 seconds. The 8-metre reach means a light farther from any post goes dark
            // by itself.
            RuneLights.Enabled = Bind("0 - Features", "Rune lights", false,
                "Adds the Runaljos, a rune light built with the hammer at a workbench once Bonemass is dead. It takes its power from " +
                "a Battery Post within 8 m and burns 0.2 units a second while it is lit, so one Surtling core at the post keeps it " +
                "lit for 5 minutes. With no power nearby it goes dark by itself, and you can switch it off by hand to save the " +
                "battery. Needs Dvergr rune devices and Device batteries on. Off hides it from the hammer, and lights already built " +
                "go dark. This is a server setting.");
            // The stake draws no power, so unlike most rune pieces its text asks only for Dvergr
            // rune devices and not for batteries. It holds a raft, karve, skiff or cart within 3
            // metres. With this off, stakes already built stay but hold nothing.
            RuneStakes.Enabled = Bind("0 - Features", "Rune stakes", false,
                "Adds the Stikill, a stake built with the hammer at a workbench once the Elder is dead. Build it within 3 m of a " +
                "raft, a karve, a skiff or a cart and it holds that boat or cart where it is, so nothing drifts off or rolls away. " +
                "It needs no power. A cart you hitch up can still be pulled away, and a boat stays put until you take the stake down " +
                "with the hammer. Needs Dvergr rune devices on. Off hides it from the hammer, and stakes already built hold nothing. " +
                "This is a server setting.");
            // At 1 unit a second, a 120-unit Device Battery runs the bellows for 120 seconds, the
            // two minutes in the text. A 400-unit Big Device Battery runs it for 400 seconds,
            // about six and a half minutes. It never adds speed past Rune device top speed and
            // does nothing while the ship is anchored, moored or staked.
            RuneFan.Enabled = Bind("0 - Features", "Rune bellows", false,
                "Adds the Vindbelgr, wind bellows made at a forge once the Elder is dead. Use it on a ship's helm or on a cart to " +
                "fit it at the back, where the Eldflaug goes, and seat a Device Battery there too. Press the Rune bellows key to " +
                "start it and again to stop it. It gives a steady push with no wind and burns 1 unit a second, so a full Device " +
                "Battery runs it for 2 minutes, and it stops by itself when the battery is empty. It never pushes past Rune device " +
                "top speed, and does nothing while the ship is anchored, moored or held by a stake. Needs Rune bellows key set, as it is empty at first. Needs Dvergr rune devices and " +
                "Device batteries on. Off hides the recipe, and fitted bellows stay on the ship but do nothing. This is a server " +
                "setting.");
            // This is a toggle, so one press starts the bellows and the next stops them. The
            // contraption fallback applies only when no ship or cart with a Vindbelgr is at hand,
            // so a nearby fitted cart takes precedence.
            RuneFan.Key = Config.Bind("10 - Sailing", "Rune bellows key", KeyboardShortcut.Empty,
                "Press it while you steer or stand on a ship, or stand by a cart, with a Vindbelgr to start or stop it. It burns 1 unit a " +
                "second from the battery in its power socket. With Contraptions and Grab and glue on and no such ship or cart at hand, it runs the nearest contraption instead. Needs Rune bellows, Dvergr rune devices and Device batteries. Empty turns the key off.");
            // The blast only exists while a Vindbelgr runs, so it needs Rune bellows on as well.
            // Each power it carries costs battery on top of the base 1 unit a second. Which powers
            // travel down the wind depends on Rune emitters and Rune water mouth, and whether
            // buildings burn depends on Rune flame burns buildings.
            RuneGust.Enabled = Bind("0 - Features", "Rune bellows blast", false,
                "On, a running Vindbelgr on a ship or cart also blows a cone of wind out of its back, about 8 m long. The wind shoves foes, loose " +
                "items and light carts away, and it never pushes players, tames or villagers. A Rune mouth fitted on the same ship, " +
                "or standing within 3 m of the bellows, sends its power down the wind: fire burns, frost chills, lightning shocks, " +
                "the light beam burns the dead harder, and water puts out fires and soaks foes. With water, fire only makes " +
                "steam, and water makes the lightning reach further. Each carried power costs extra battery on top of the 1 unit a " +
                "second. The mouths' powers are carried only with Rune emitters on, and water only with Rune water mouth on. Buildings only burn when Rune flame burns buildings is on. Needs Rune bellows, Dvergr rune devices and Device batteries on. This is a server setting.");
            // This switch has the widest dependency list here: Grab and glue, Dvergr rune devices
            // and Device batteries, plus one further switch for each part type. With three
            // Eldflaugs, a burst costs 60 units by the burst key's rule. The description limits a
            // contraption to 32 parts within 16 metres. The console commands save and spawn
            // contraptions by name.
            Contraptions.Enabled = Bind("0 - Features", "Contraptions", false,
                "Lets the Rune Hand glue things together into a contraption that moves as one, like the constructs in Zelda. Put " +
                "down a piece you carry so it touches another piece and the two become a contraption. Glue on more planks, beams, " +
                "stone, or the new part pieces from the hammer: a wheel, a battery cradle, a bellows, a lift bladder, a glider " +
                "wing, a fuse bomb, a water mouth and a shock stone. Seat a Device Battery in the cradle and use the contraption, " +
                "or, with Rune bellows on, press the Rune bellows key near it, to run everything on it at once: bellows push the way they face, water " +
                "mouths spray, shock stones strike nearby foes and the Runaljos lights come on. Hold the Rune lift key near one with " +
                "lift bladders to lift it. Wings make it glide once it is in the air and moving, wheels let it roll, wood floats and " +
                "stone sinks, and a hard knock sets off any fuse bomb on it, bigger with a fuller battery and tamed by a running " +
                "water mouth. Aim the Rune Hand at a part and press the Grab and glue key to take it off again. Type contraption save <name> " +
                "in the console while you look at one to keep it, and contraption spawn <name> to build it again for its " +
                "materials. A contraption holds at most 32 parts within 16 m. The lift needs Rune lift key set and taking a part off by key needs Grab and glue key set, as they are empty at first. Needs Grab and glue and Dvergr rune devices on, and " +
                "the devices need Device batteries; the bellows push only with Rune bellows on, the water mouths with Rune water mouth, the lights with Rune lights, the lift with Rune lift bladders and the fuse bombs with Rune fuse bombs. This is a server setting.");
            // The stones' draws add up when they share one battery. Steering at 0.5, hover at 1,
            // level at 0.2 and homing at 0.5 together burn 2.2 units a second, so a 120-unit
            // Device Battery lasts about 54 seconds. With this off, the four stones go idle but
            // runners and the Hvel keep working, since they need no power.
            RuneMove.Enabled = Bind("0 - Features", "Rune motion stones", false,
                "Adds six more parts for contraptions, built with the hammer at a workbench. The Leidarsteinn is a steering stone: " +
                "stand on the contraption while it runs and it turns the way you look, or press the game's left and right keys near it, for half a unit a " +
                "second while you steer. The Svifsteinn is a hover stone that holds the contraption 1.5 m over the ground for 1 unit " +
                "a second, but only near the ground, so it is no balloon. The Jafnsteinn is a level stone that calms pitch and roll " +
                "on any contraption, in the air too, for 0.2 units a second. The Fylgivagn is a homing crate that makes the " +
                "contraption follow the player who made it and stop 4 m away, for half a unit a second. The sled runner is a low friction " +
                "floor, so a contraption slides along on one or two runners, and the big Hvel is a wheel 1.6 times the size of the " +
                "small one. Needs Grab and glue, Contraptions, Dvergr rune devices and Device batteries on. Off hides the parts from the hammer, " +
                "and the four stones already glued on do nothing, though glued runners still slide and a glued Hvel still rolls. This is a server setting.");
            // Each wheel on the ground draws a quarter unit a second, so four grounded wheels burn
            // 1 unit a second, the same as one bellows. Two thrusters facing straight opposite
            // ways cancel out by the description. A weapon or arrow hit toggles the contraption on
            // and off.
            RuneFeel.Lively = Bind("0 - Features", "Lively contraptions", false,
                "Makes contraptions act more like real machines. Bellows and rockets push from where they sit, so one on the side " +
                "turns the body as it pushes, though two on their own facing straight opposite ways cancel out and push nothing. Wheels grip the ground so the body goes where they point instead of " +
                "sliding sideways, and while the body runs on a battery, with Device batteries on, the wheels drive it, a quarter unit a second for " +
                "each wheel on the ground. Hit a contraption with a weapon or an arrow to start or stop it. Let a piece go with the Ultrahand to glue " +
                "it and it squares up with what you glue it to and closes the gap, so planks line up flush. Needs Contraptions, Grab and glue and Dvergr rune devices on. " +
                "This is a server setting.");
            // One switch covers two parts with different boss gates: the spring opens after the
            // Elder and the stake after Eikthyr. The spring rests 2 seconds between throws and
            // draws no power itself. Starting the contraption still needs a battery.
            RuneFeel.Parts = Bind("0 - Features", "Rune springs and stakes", false,
                "Adds two more parts for contraptions, built with the hammer at a workbench. The Fjodr is a spring: start the " +
                "contraption, or hit it with Lively contraptions on, and the plate shoots out, so it throws the contraption off the ground or a wall it faces, and " +
                "throws you up about 4 m if you stand on the plate. It draws no power itself, though starting a contraption needs a battery, and it rests 2 s between throws. A light " +
                "contraption goes about 6 m up, a heavy one less, more springs throw more. The Stikill part is a stake: when its " +
                "point touches the ground, a wall or a building it holds the contraption there, and the contraption can only turn " +
                "round the stake, so a stake and a bellows make a windmill, with Rune bellows and Device batteries on. Lift the contraption with the Ultrahand to pull it " +
                "loose. Needs Contraptions, Grab and glue and Dvergr rune devices on. The spring comes once the Elder is dead, the stake once Eikthyr is dead. Off hides " +
                "the parts from the hammer, and ones already glued on do nothing. This is a server setting.");
            // At 1 unit a second while following, a 120-unit Device Battery keeps the head going
            // for two minutes and a 400-unit one for about six and a half. A knock of 15 blunt
            // every 2 seconds works out to 7.5 damage a second. The head needs all four switches
            // named in its text.
            RuneRest.Heads = Bind("0 - Features", "Rune construct heads", false,
                "Adds the Smidshofud, a stone construct head built with the hammer at a workbench once Bonemass is dead, for 8 " +
                "stone, 4 copper and 2 Surtling cores. Glue it onto a contraption that has a Device Battery in its cradle and start " +
                "the contraption: it rolls or drifts after the player who made the contraption, keeps about 3 m back, and goes after the nearest monster within 12 m " +
                "of that player, giving it a light knock of 15 blunt every 2 seconds. It carries a hold of 10 slots, as much as a wood chest: hold " +
                "the alternate place key and press use on the contraption to open it. Only a Device Battery powers it, never a ring. It never " +
                "touches players or tames, and it stops when the battery runs dry. It burns 1 unit a second while it follows. " +
                "Taking the head off spills the hold onto the ground. Needs Contraptions, Grab and glue, Dvergr rune devices and Device batteries on. This is a server setting.");
        }

        // The incubator, the dragon rides and raising and the tents, nest and stations.
        private void BindPackIncubator()
        {
            // Riding chains to other switches: NoQueen below, Mounts, Baby dragons and, for a
            // young dragon, Dragon raising with a bond of 50. It also opens saddle breath and
            // claws, per the Tame dragon breath text.
            WildDragonRide.Enabled = Bind("0 - Features", "Dragon riding", false,
                "A grown dragon whelp takes a Dragon saddle, forged at a level 4 forge from carapace, linen thread, black metal " +
                "and eitr once this world has beaten the Queen, or before with Dragon saddle without the Queen on. Use the saddle on the grown whelp and climb on with the use key. " +
                "Hold jump and it takes off and climbs, steer with the camera and forward, let go of jump and it glides along, hold " +
                "crouch to come down, and it lands by itself close to the ground. Flying costs saddle stamina and climbing costs " +
                "more, so an empty mount sinks back to the ground. Getting off in the air puts you down on the ground below, at its side. A " +
                "whelp still growing will not take it, save a young dragon of bond 50 with Dragon raising on, which flies as that setting says. Off, as it starts, keeps the saddle out of the forge. Needs " +
                "Mounts and Baby dragons on. This is a server setting.");
            // This switch only moves when the saddle can be forged. Cost, forge level and the
            // riding rules stay with Enabled above, and this entry does nothing without it.
            WildDragonRide.NoQueen = Bind("0 - Features", "Dragon saddle without the Queen", false,
                "Lets the Dragon saddle be forged before this world has beaten the Queen, so riders can take a grown whelp up into " +
                "the sky sooner. The cost, the forge level and everything else about the saddle stay the same. Off, as it starts, " +
                "keeps the Queen as the gate. Needs Dragon riding, Mounts and Baby dragons on. This is a server setting.");
            // Each stage takes three in-game days at Dragon growth speed 1. Wrong weather halves
            // the pace, so a stage then takes six days, and Speed below scales on top of that. A
            // bond of 50 gates growing past the whelp stage and taking the saddle, and a bond of
            // 75 gates flying.
            DragonRaise.Enabled = Bind("0 - Features", "Dragon raising", false,
                "Turns raising a dragon whelp into a long project. A whelp grows through five stages, hatchling, whelp, juvenile, " +
                "young dragon and grown, and each stage takes three in-game days while it is fed. It grows at half pace in the wrong " +
                "weather for its kind: Black Forest and Plains whelps want it dry and warm, Swamp whelps want it warm, Frost whelps " +
                "want no fire close by and no Ashlands, Mistlands whelps hate freezing weather and Ashlands whelps want a fire close by " +
                "or the Ashlands. Pet it with the use key once a day and that day it grows faster. Feeding and petting build its " +
                "bond, hunger wears the bond down, and a whelp left hungry for a whole day loses some of its growth but never a " +
                "stage. It needs a bond of 50 to grow past the whelp stage and to take the Dragon saddle, and 75 to fly. With Dragon riding and Mounts on, a young " +
                "dragon glides when you jump off a height, a grown one climbs, and every hour in the air lets it fly higher and " +
                "faster, from 20 up to 80 metres. Off, as it starts, keeps the old quick growth. Needs Baby dragons on. This is a " +
                "server setting.");
            // Each riding level adds 5 percent, so level 3 gives 15 percent more health and damage
            // and level 5 reaches the 25 percent cap. Health at the grown stage is half the wild
            // kind's, and bites, claws and breath go up to twice as hard.
            DragonMight.Enabled = Bind("0 - Features", "Dragons grow stronger", false,
                "A tame dragon whelp gets stronger as it grows, not only bigger. Its health climbs from a whelp's to half of its " +
                "wild kind's by the time it is grown, its bites, claws and breath hit up to twice as hard, and its bites and claws " +
                "reach as far as its grown body does. Every riding level it earns under the saddle adds 5 percent more health and " +
                "damage, up to 25 percent at level 5. Off, as it starts, leaves a whelp with a whelp's health, damage and reach at " +
                "every size. Needs Baby dragons on. This is a server setting.");
            // The cooldowns by stage are 16, 10 and 8 seconds. With Dragon raising off, only two
            // stages breathe, at 16 and 8 seconds. A saddled dragon's breath and claws work
            // whether this is on or off, as long as Dragon riding and Mounts are on, and each
            // breath costs 15 saddle stamina.
            DragonBreath.Enabled = Bind("0 - Features", "Tame dragon breath", false,
                "A tame dragon from the Juvenile stage on breathes its kind's breath at the foes it fights, following you or not: fire, poison, " +
                "frost, lightning, or the wind wyvern's gust. A Juvenile breathes weakly every 16 seconds, a Young one every 10 " +
                "seconds and a grown one every 8 seconds and hardest; without Dragon raising only a whelp's last two stages breathe, weakly every 16 seconds and, grown, hardest every 8. Dragons grow stronger adds to it. A saddled dragon " +
                "breathes where you look on the attack key and bites or claws on the secondary attack whether this is on or off, " +
                "as long as Dragon riding and Mounts are on; a breath costs 15 saddle stamina and waits for its cooldown. It never hurts " +
                "players or other tames. Off, as it starts, leaves a following dragon with bites and claws as before. Needs Baby " +
                "dragons on. This is a server setting.");
            // The default is 1 within 0.1 to 5, and a stage takes three in-game days divided by
            // this value. At 0.5 a stage takes six days, at 5 it takes 0.6 days, and at the 0.1
            // floor it takes thirty days. Growth only follows this value while Dragon raising and
            // Baby dragons are on.
            DragonRaise.Speed = Range(SecWorld, "Dragon growth speed", 1f, 0.1f, 5f,
                "How fast a whelp grows while Dragon raising and Baby dragons are on. 1 is three in-game days a stage, 2 is twice as fast and 0.5 is " +
                "half as fast. This is a server setting.");
            // Catch-up is capped twice, by how long the last meal would have lasted and by one
            // stage per load. A whelp away for many days therefore gains at most one stage when
            // its area loads again. This switch works without Tames live on while you are away.
            WhelpsAway.Enabled = Bind(SecWorld, "Whelps grow while you are away", false,
                "A dragon whelp only grows while someone is close enough for its area to be loaded, so it stands still while you " +
                "are out exploring. With this on, when its area loads again it catches up on the growth it would have had, but only " +
                "for as long as its last meal would have lasted, the same rule Tames live on while you are away uses, and never " +
                "more than one stage at a time. It works without Tames live on while you are away and never tames or breeds " +
                "anything. Off leaves whelps growing only while someone is near. Needs Baby dragons on. This is a server setting.");
            // Half an hour of warmth hatches an egg. Warmth already gained is kept through a cold
            // fire and through taking the egg out, so time is added up and never reset.
            DragonIncubator.Enabled = Bind("0 - Features", "Dragon egg incubator", false,
                "Adds the Dragon Egg Incubator to the hammer, built at a workbench: a standing brazier on a stone base with a " +
                "pillar beside it. Lay a wild dragon egg in its fire and keep the fire fed with wood, coal or Surtling cores. The " +
                "egg glows brighter as it grows, a small figure of its dragon stands on the pillar, and the whelp hatches right " +
                "there after half an hour of warmth. If the fire goes out the egg just waits and never starts over, and an egg you take " +
                "out keeps its warmth for later. Look at it to see if the egg is warm and how long is left. Needs Baby dragons " +
                "on. This is a server setting.");
            // The bundle has four levels, each building on the one before: comfort and fire
            // shelter at 2, a mending kit at 3 and a calm ward at 4. Packing keeps the level, one
            // camp is allowed per player, and turning this off hides every pitched camp.
            CampTents.Enabled = Bind("0 - Features", "Camp tents", false,
                "Adds the camp bundle, made at a workbench. Use it on open ground and it unpacks a small tent with a cooking " +
                "fire and a bedroll in one go, no building materials needed. The tent counts as a roof, so you can rest, cook and " +
                "sleep in the rain, and the bedroll sets your spawn. Upgrade the bundle at the workbench like gear, up to level 4, " +
                "each level asking for pricier materials from later biomes: level 2 gives more comfort and keeps the fire side " +
                "sheltered too, level 3 adds a mending kit that repairs workbench and forge gear up to its level, level 4 adds a " +
                "calm ward so creatures leave whoever sleeps in the camp alone, though raids and bosses still come. Hold use on " +
                "the tent to pack it back into the bundle at the same level. Food left on the spit drops, a full bag drops the " +
                "bundle beside the tent, and it won't pack while someone sleeps there. One camp per player, and only its owner or an " +
                "admin can pack it. Off hides the recipe and every pitched camp. This is a server setting.");
            // Healing is three times the usual rate only while the dragon is fed and not fighting.
            // The stay-near-nest rule applies within 8 metres. Rain growth on the nest also needs
            // Dragon raising.
            DragonNest.Enabled = Bind("0 - Features", "Dragon nest", false,
                "Adds a dragon nest to the hammer, under Furniture, for 12 wood and 4 deer hide at a workbench: a straw bed inside " +
                "a ring of logs, wide enough for a grown dragon. A tame dragon resting on it heals three times as fast as anywhere " +
                "else, as long as it is fed and not fighting, and, with Dragon raising on, a whelp on its nest grows in the rain as if it had a roof over " +
                "it. Tell a dragon to stay within 8 metres of a nest and it keeps to the nest instead of the spot where you left it. " +
                "Needs Baby dragons on. Off takes it out of the build menu and nests already built go quiet. This is a server " +
                "setting.");
            // Init is called only after DragonNest.Enabled has been assigned, so that entry is
            // already in place when it runs. Moving the call above the Bind would run Init before
            // this method has set Enabled.
            DragonNest.Init();
            // Both station switches are stored on CraftStations. The chart table's sea charts also
            // need Sea charts, per the text.
            CraftStations.ChartEnabled = Bind("0 - Features", "Chart table", false,
                "Adds the Chart Table to the hammer, built at a workbench: a pale table with a hide map, a quill and ink on it. " +
                "With Sea charts on it makes sea charts from deer hide, coal and chitin. This is a server setting.");
            // The Rune Bench makes the Leapshield and the Eldflaug with the forge's materials and
            // boss gates, so it adds a second place to craft them rather than new items.
            CraftStations.BenchEnabled = Bind("0 - Features", "Rune bench", false,
                "Adds the Rune Bench to the hammer, built at a workbench: a dark table with Surtling cores and a soft blue glow. It " +
                "makes the Leapshield and the Eldflaug from the same things as the forge, once the same bosses are dead. Needs " +
                "Dvergr rune devices on. This is a server setting.");
        }

        // The rune balloon pieces and the fuse bomb.
        private void BindPackRuneAir()
        {
            // Rising 3 metres a second to the 12-metre ceiling takes 4 seconds and costs 2 units
            // at half a unit a second. A 120-unit Device Battery covers 240 seconds of holding the
            // key.
            RuneAir.LiftEnabled = Bind("0 - Features", "Rune lift bladders", false,
                "Adds the Loftbelgr, a lift bladder made at a level 2 forge once Moder is dead. Use it on a ship's helm or a cart " +
                "to fit it, seat a Device Battery there, then hold the Rune lift key to rise 3 metres a second, up to 12 metres " +
                "over the ground or the sea. It burns half a unit a second and stops when you let go or the battery runs dry, then " +
                "sinks back down slowly. Needs Rune lift key set, as it is empty at first, and Dvergr rune devices and Device batteries on. This is a server setting.");
            // This is a hold key rather than a toggle, and lift stops when it is released.
            // Contraptions are lifted only when no fitted ship or cart is at hand.
            RuneAir.LiftKey = Config.Bind("10 - Sailing", "Rune lift key", KeyboardShortcut.Empty,
                "Hold it while you steer or stand on a ship with a Loftbelgr, or next to a cart with one, to lift it; with Contraptions and Grab and glue on and none of those at hand, it lifts the nearest contraption. Needs Dvergr rune devices, Device batteries and Rune lift bladders. Empty turns " +
                "the key off.");
            // Each throw takes 10 units from a Device Battery in the bag, so a full 120-unit
            // battery pays for 12 throws. The blast breaks rock and wood within 4 metres and, per
            // the text, never hurts anything listed as spared.
            RuneAir.BombEnabled = Bind("0 - Features", "Rune fuse bombs", false,
                "Adds the Eldkoll, a fuse bomb made at a level 2 forge once Bonemass is dead. Throw it and it takes 10 units from " +
                "a Device Battery in your bag, burns for 3 seconds, then breaks rock and wood within 4 metres. It never hurts " +
                "players, creatures, tames, companions, villagers, ships, carts or anything built. Needs Dvergr rune devices and " +
                "Device batteries on. This is a server setting.");
        }
    }
}
