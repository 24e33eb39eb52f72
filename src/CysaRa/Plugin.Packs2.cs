// The plug-in's own binding of settings declared in other classes that no other Bind method binds (second part).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the building and container helpers: Locked chests (the key the pilots and
        /// HookGate name) with its Lock chest key, Drag to build and Item drawers. Readers clamp a drag to 1 to
        /// DragBuildMath.Farthest pieces and a drawer to 1 to 64 stacks.
        /// </summary>
        private void BindPackBuildHelpers()
        {
            // Its text names Lock chest key as needed, and that key is bound next with an empty
            // default. On a fresh config this switch alone locks nothing until someone sets the
            // key.
            CysaRa.Content.ChestLock.Enabled = Bind(SecChests, "Locked chests", false,
                "A chest can be marked locked with Lock chest key, and then stations that fill from chests, companions and the collectors pass it by, and crafting, building and repairing from nearby chests too with Locked chests keep crafting out on. Off: every chest is open to them, as in the game. Needs Lock chest key set, as it is empty at first. This is a server setting.");
            // Bound with Config.Bind directly rather than the Bind helper, and its text does not
            // call it a server setting, so each player picks their own key. KeyboardShortcut.Empty
            // is BepInEx's unbound shortcut.
            CysaRa.Content.ChestLock.Key = Config.Bind(SecChests, "Lock chest key", KeyboardShortcut.Empty,
                "Press it while you look at a built chest you may open to lock it, so stations that fill from chests, companions and the collectors pass it by, and press it again to unlock it. Empty turns it off. Needs Locked chests.");
            // Crops, ground work, ships and carts are left out. Each piece laid is paid for, so a
            // long drag costs as much as laying the same pieces one by one.
            CysaRa.Content.DragBuild.Enabled = Bind(SecBuild, "Drag to build", false,
                "Hold the drag key, press attack on a piece you can place, other than a crop, ground work, a ship or a cart, and drag: letting go lays a line or a grid of that piece, each one paid for. Off builds one piece at a time, as in the game. Needs Drag to build key set, as it is empty at first. This is a server setting.");
            // The ceiling is DragBuildMath.Farthest, so the setting and the drag math share one
            // limit. Most counts per side, so at 20 a grid can reach 20 by 20, or 400 pieces.
            CysaRa.Content.DragBuild.Most = Range(SecBuild, "Drag to build most pieces", 20, 1, CysaRa.Content.DragBuildMath.Farthest,
                "The most pieces one drag lays along each side. Needs Drag to build. This is a server setting.");
            // KeyCode.None gives an empty shortcut, so the drag key starts unbound until a
            // player sets one.
            CysaRa.Content.DragBuild.Key = Config.Bind(SecBuild, "Drag to build key", new KeyboardShortcut(KeyCode.None),
                "Hold it while you press attack on a piece and drag to lay many at once. Empty turns dragging off for you. Needs Drag to build.");
            CysaRa.Content.ItemDrawers.Enabled = Bind(SecChests, "Item drawers", false,
                "Meant to add drawers, containers with a drawer front that hold stacks of one item and remember it when emptied; only its guide card reads it and no piece is made a drawer, so it has no effect. This is a server setting.");
            CysaRa.Content.ItemDrawers.Capacity = Range(SecChests, "Item drawer stacks", 4, 1, 64,
                "How many stacks of its item one drawer holds. Needs Item drawers. This is a server setting.");
            CysaRa.Content.ItemDrawers.HideEmpty = Bind(SecChests, "Item drawers hide empty", false,
                "A drawer with nothing in it shows no item on its front. This is a server setting.");
        }

        /// <summary>
        /// Binds the compass and the character preview, player options whose keys are the ones
        /// PersonalChoice and the pilots name; clear sails read See through sails, held to 0 to 0.9.
        /// </summary>
        private void BindPackCompass()
        {
            // Each Own call in this method passes the entry's default again as its second
            // argument, false here. A changed default belongs in both places.
            CysaRa.Content.Compass.Enabled = Own(Config.Bind(SecQoL, "Compass", false,
                "Shows a compass bar at the top or bottom of the screen. On a server that controls player options, the server's value is used while you are connected."), false);
            // The AcceptableValueList keeps this entry to Top or Bottom, compared exactly, so
            // BepInEx does not accept text such as "top". Own again receives "Top", the entry's
            // default.
            CysaRa.Content.Compass.Position = Own(Config.Bind(SecQoL, "Compass position", "Top", new ConfigDescription(
                "Where the compass bar sits: at the Top or the Bottom of the screen. Needs Compass. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("Top", "Bottom"))), "Top");
            // Pins show on the bar only while Compass is on. How far they reach is set by the next
            // entry.
            CysaRa.Content.Compass.Markers = Own(Config.Bind(SecQoL, "Compass markers", false,
                "The map's pins near you show on the compass bar too. Needs Compass. On a server that controls player options, the server's value is used while you are connected."), false);
            // A float in metres: at the default 300, a pin 250 m away shows on the bar and one 350
            // m away does not.
            CysaRa.Content.Compass.MarkerRange = Own(Config.Bind(SecQoL, "Compass marker range", 300f,
                "How far away, in metres, a map pin still shows on the compass. Needs Compass and Compass markers. On a server that controls player options, the server's value is used while you are connected."), 300f);
            // This is not a new binding. ClearSails.Amount receives whatever SeeThroughSails holds
            // when this line runs, so that entry has to be bound earlier. Binding it afterwards
            // would leave Amount with the earlier value.
            CysaRa.Content.ClearSails.Amount = SeeThroughSails;
            // The preview sits in the equipment panel's portrait, so it waits on the two equipment
            // switches its text names unless the HUD layout key moved it.
            CysaRa.Content.CharacterPreview.Enabled = Own(Config.Bind(SecQoL, "Character preview", false,
                "The bag screen shows your character turning slowly in the gear you wear, in the equipment panel's portrait. Needs Equipment and quick slots allowed and Equipment and quick slots, unless it was moved with the HUD layout key. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds the auto pins, player options with the keys PersonalChoice names. Readers hold
        /// the reach to 5 to 200 metres and the spacing to 0 or more.
        /// </summary>
        private void BindPackAutoPins()
        {
            // The master switch defaults off while each kind below defaults on, so switching this
            // one on pins every kind at once.
            CysaRa.Content.AutoPins.Enabled = Own(Config.Bind(SecQoL, "Auto map pins", false,
                "Puts a pin on the map for the things you pass, of the kinds turned on below. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.AutoPins.Berries = Own(Config.Bind(SecQoL, "Auto pin berry bushes", true,
                "Auto map pins marks berry bushes. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Mushrooms = Own(Config.Bind(SecQoL, "Auto pin mushrooms", true,
                "Auto map pins marks mushrooms. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Thistle = Own(Config.Bind(SecQoL, "Auto pin thistle", true,
                "Auto map pins marks thistle. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Dungeons = Own(Config.Bind(SecQoL, "Auto pin dungeons and caves", true,
                "Auto map pins marks dungeon and cave entrances. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Portals = Own(Config.Bind(SecQoL, "Auto pin portals", true,
                "Auto map pins marks portals. On a server that controls player options, the server's value is used while you are connected."), true);
            // The one kind that ignores Auto pin range: the spot where you step off a ship is
            // pinned however far away it lies.
            CysaRa.Content.AutoPins.Ships = Own(Config.Bind(SecQoL, "Auto pin ships you leave", true,
                "Auto map pins marks a ship where you step off it. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Beehives = Own(Config.Bind(SecQoL, "Auto pin wild beehives", true,
                "Auto map pins marks wild beehives. On a server that controls player options, the server's value is used while you are connected."), true);
            CysaRa.Content.AutoPins.Deposits = Own(Config.Bind(SecQoL, "Auto pin other deposits", true,
                "Auto map pins marks other deposits. On a server that controls player options, the server's value is used while you are connected."), true);
            // The AcceptableValueRange has BepInEx clamp the stored value: 300 in the file reads
            // as 200 and 2 reads as 5. The default 30 lies inside the range, and Own gets 30f to
            // match.
            CysaRa.Content.AutoPins.Reach = Own(Config.Bind(SecQoL, "Auto pin range", 30f, new ConfigDescription(
                "How near, in metres, a thing must be for Auto map pins to mark it; a ship you leave is marked however far away it lies. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(5f, 200f))), 30f);
            // No range is given in a ConfigDescription here, so the file can hold any float. At
            // 50, a berry bush 30 m from an existing berry pin gets no pin, while one 60 m away
            // gets its own.
            CysaRa.Content.AutoPins.Spacing = Own(Config.Bind(SecQoL, "Auto pin spacing", 0f,
                "A new spot within this many metres of a pin of its kind gets no pin of its own. 0 pins every spot. Needs Auto map pins. On a server that controls player options, the server's value is used while you are connected."), 0f);
        }

        /// <summary>
        /// Binds the world switches of Realms, World recovery, bosses again, tame stars and the
        /// NPC factions. "World recovery days per place" and "World recovery tells players" are
        /// bound elsewhere. Readers hold recovery days to 1 or more, tame kills to 5 to 200 and
        /// the Ashen numbers and strength to 0.1 to 5 and 0 to 3.
        /// </summary>
        private void BindPackWorld2()
        {
            // Village alone does not meet Realms' needs. One of the combinations listed in its
            // text must be on as well.
            CysaRa.Content.Realms.Enabled = Bind(SecWorld, "Realms", false,
                "Villages belong to realms with a jarl and a seat, which keep standing with each other, march bands against each other and trade on their own terms. Needs Village, and one of: Village growth; Village oaths, More factions or Faction war, each with NPC factions; Village raids with NPC factions and Upgraded sieges; or Settlement assaults with Village oaths, NPC factions and Upgraded sieges. Off: no realms. This is a server setting.");
            // Spares built pieces, graves, tames and player items, as well as the start, traders,
            // the game's boss altars and the meteorite. Only the server or host runs it.
            CysaRa.Content.WorldRecovery.Enabled = Bind(SecWorld, "World recovery", false,
                "Places a player has been to come back fresh, the way the game first built them, once nobody has been near them for World recovery days, or a place's own wait from World recovery days per place; the start, the traders, the game's own boss altars and the meteorite never do. Nothing a player built is touched, nor graves, tames or items a player dropped or made. Off: places stay as they were left, as in the game. This is a server setting, and only the server or host runs it.");
            // Bound with Bind, not Range, so no bounds are given at this point. At 7, a place last
            // visited on day 10 can be made fresh from day 17 on.
            CysaRa.Content.WorldRecovery.Days = Bind(SecWorld, "World recovery days", 7,
                "How many in-game days nobody must come near a place before World recovery makes it fresh, at least 1; a place listed in World recovery days per place waits its own days instead. Needs World recovery on. This is a server setting.");
            // Take a power again works only while this is on, so turning this off also stops
            // powers being retaken.
            CysaRa.Content.Bosses.Enabled = Bind(SecWorld, "Fight bosses again", false,
                "The guide gains a card on fighting beaten bosses again, and Take a power again works only while this is on. This is a server setting.");
            CysaRa.Content.Bosses.PowerEnabled = Bind(SecWorld, "Take a power again", false,
                "A Forsaken power you already hold can be taken again at its stand, which starts it afresh. Needs Fight bosses again, and Forsaken power stands or Boss trophy powers. This is a server setting.");
            // Placed in "0 - Features" rather than SecWorld. It turns on every CysaRa boss except
            // the Hallow King, whatever their own switches say.
            CysaRa.Content.Bosses.All = Bind("0 - Features", "All CysaRa bosses", false,
                "Every one of CysaRa's own bosses but the Hallow King is on, whatever its own switch says. This is a server setting.");
            // Another plain Bind with no bounds. At 3, a power taken on day 5 can be taken again
            // from day 8. 0 removes the wait.
            CysaRa.Content.Bosses.PowerDays = Bind(SecWorld, "Take a power again days", 1,
                "A power is taken again at most once in this many in-game days. 0 sets no wait. Needs Fight bosses again, Take a power again, and Forsaken power stands or Boss trophy powers. This is a server setting.");
            CysaRa.Content.TameStars.Enabled = Bind(SecWorld, "Tames earn stars", false,
                "Tamed creatures earn stars from the kills they make. Off: tames keep the stars they were born with, as in the game. This is a server setting.");
            // At 20, the first star comes after 20 counted kills and the second after 40. Each
            // kill is weighed: a foe with the tame's health counts 1, a stronger one up to 1.5,
            // and a kill it only helped with half, so 10 helped kills of equal foes count 5.
            CysaRa.Content.TameStars.Kills = Range(SecWorld, "Tame star kills", 20, 5, 200,
                "How many kills a tame needs for its first star, a foe with as much health as the tame counting one, a weaker foe less and a stronger one up to one and a half, and a kill it only helped with half; the second star takes twice as many. Needs Tames earn stars. This is a server setting.");
            CysaRa.Content.Factions.Enabled = Bind(SecWorld, "NPC factions", false,
                "The world holds NPC factions that stand with or against each other and against you, as the world's progress opens them up. Off: no factions. This is a server setting.");
            // The default 0 stages no events. At 30, two warring factions meet at most every 30
            // minutes and fight for at most 30 minutes. Events never fall within 300 m of the
            // start and never run more than three at once.
            CysaRa.Content.Factions.EventMinutes = Bind(SecWorld, "NPC faction event minutes", 0,
                "At most every this many minutes two factions at war that the world's progress has opened meet and fight 60 to 100 m from a player, for at most as many minutes; none comes while a raid is on, while three such fights are already going, or where the spot would fall within 300 m of the start. 0 stages none. Needs NPC factions. This is a server setting.");
            // Fame is what moves standing, which Village prices follow standing reads.
            CysaRa.Content.Factions.FameEnabled = Bind(SecWorld, "Faction fame", false,
                "What you do for or against a faction earns fame or ill will with it, which changes how it meets you. Needs NPC factions. This is a server setting.");
            // At 2 the Ashen send twice as many fighters, except the escorts that Sieges follow
            // your base adds, which stay as made.
            CysaRa.Content.Factions.AshenNumbers = Range(SecWorld, "Ashen faction numbers", 1f, 0.1f, 5f,
                "How many fighters the Ashen send, as a multiplier: 1 is as made, though the Ashen escorts Sieges follow your base adds to a raid are not changed. It also sets how many come in the Ashen Host of Faction sieges. Needs NPC factions, or Faction sieges and Upgraded sieges. This is a server setting.");
            // Multiplies each star's chance, not the star count: at 0 no Ashen fighter gets a
            // star, and at 2 each star chance is doubled.
            CysaRa.Content.Factions.AshenStrength = Range(SecWorld, "Ashen faction strength", 1f, 0f, 3f,
                "How hard the Ashen fighters are, as a multiplier on their chance of each star: 1 is as made, 0 gives them none. It also sets how soon the Ashen Host of Faction sieges gains stars as bosses fall. Needs NPC factions, or Faction sieges and Upgraded sieges. This is a server setting.");
            CysaRa.Content.FactionBook.More = Bind(SecWorld, "More factions", false,
                "Adds more factions to the world beside the first ones. Needs NPC factions. This is a server setting.");
        }

        /// <summary>
        /// Binds weapon swing stamina (the key the pilots name, in "2 - Player") and the hip and
        /// bright lanterns. Readers hold swing factors to 0 to 10 and the lantern reach to 0.5 to 3.
        /// </summary>
        private void BindPackPlayerGear()
        {
            // An empty string default, read as a list by skill. "Swords=0.8, Axes=1.2" makes sword
            // swings cost 80 percent of their stamina and axe swings 120 percent. A factor of 15
            // is held to 10.
            CysaRa.Content.StaminaActions.Swings = Bind(SecPlayer, "Weapon swing stamina", "",
                "Changes the stamina a weapon swing costs by its skill, as a comma list of Skill=factor, like Swords=0.8, Axes=1.2. A factor is held between 0 and 10; a skill left out costs as in the game. Empty changes nothing. This is a server setting.");
            // Bound under SecCraft, not SecPlayer. Hanging the lantern at the belt needs the
            // separate Hip lantern on the belt switch its text names.
            CysaRa.Content.Lanterns.HipLantern = Bind(SecCraft, "Hip lantern", false,
                "Lets the hip lantern, a lantern held in the hand like the game's own, burn resin and flame as its own settings say; with Hip lantern on the belt on it can also hang lit at the belt and light the way with both hands free. Off, it is a plain lantern. This is a server setting.");
            // Warms only at quality 2 or more. In the Mountain and the Deep North it warms only
            // while frost is resisted.
            CysaRa.Content.Lanterns.HipFlame = Bind(SecCraft, "Hip lantern flame", false,
                "A burning hip lantern of quality 2 or more warms you as a fire does; in the Mountain and the Deep North only while you resist frost. Needs Hip lantern. This is a server setting.");
            // Multiplies the 6 m of the game's lantern: the default 1.75 gives 10.5 m, and the
            // bounds 0.5 and 3 give 3 m and 18 m.
            CysaRa.Content.Lanterns.BrightReach = Range(SecCraft, "Bright lantern reach", 1.75f, 0.5f, 3f,
                "How far the bright lanterns reach, times the 6 m of the game's lantern. This is a server setting.");
        }
    }
}
