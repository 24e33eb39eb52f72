// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 7).
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks7()
        {
            BindPackStationPause();
            BindPackStationQueue();
            BindPackStationRules();
            BindPackStationTabs();
            BindPackStationTimers();
            BindPackStatusFollow();
            BindPackStatusList();
            BindPackSteepBeams();
            BindPackSummerHeat();
            BindPackSupporterLegendaries();
            BindPackSupporterPerks();
            BindPackSwimHop();
            BindPackSwimming();
            BindPackTameAny();
            BindPackTameDeer();
            BindPackTameFeast();
            BindPackTameKnockout();
            BindPackTameLead();
            BindPackTameMercy();
            BindPackTameNeck();
            BindPackTamePens();
            BindPackTamePets();
            BindPackTameSkills();
            BindPackTameSpacing();
            BindPackTameTroll();
            BindPackTameWindow();
            BindPackTamerSteward();
            BindPackTamesAway();
            BindPackTamingRope();
            BindPackTankardToast();
            BindPackTeammateBeacons();
            BindPackThogn();
            BindPackThognPowers();
            BindPackUlfarr();
            BindPackUlfarrPowers();
            BindPackVordr();
            BindPackVordrPowers();
            BindPackUiTweaks();
            BindPackUnderwater();
            BindPackUnderwaterGuardians();
            BindPackUnderwaterSonar();
            BindPackUnlockLog();
            BindPackUpgradeTree();
            BindPackVaultGear();
            BindPackVaultPack();
            BindPackVehicles();
            BindPackVeinMining();
            BindPackVetr();
            BindPackVillageBiomes();
            BindPackVillageLooks();
            BindPackVillageReturn();
            BindPackVillageStyles();
            BindPackVillageTalk();
            BindPackVillageTiers();
            BindPackTorchModes();
            BindPackTraderLots();
            BindPackTrajectory();
            BindPackTransmogWardrobe();
            BindPackTrophyBait();
            BindPackTwoHandsAsOne();
            BindPackWardSpawns();
            BindPackWaterproofing();
            BindPackWeaponStances();
            BindPackWeatherForecast();
            BindPackWhetstones();
            BindPackWhiteWinter();
            BindPackWhoAddedThis();
            BindPackWildDragonBabies();
            BindPackWildDragonPack();
            BindPackWildDragons();
            BindPackWildStars();
            BindPackWorkAreas();
            BindPackWorldGrid();
            BindPackWorldPing();
            BindPackWorldPregen();
            BindPackWorldResources();
            BindPackWorldSpawnRate();
            BindPackWornPaths();
            BindPackYulePieces();
            BindPackHookGate();
            BindPackFoodCurve();
            BindPackServerOnlyMode();
        }

        /// <summary>
        /// Binds the key that pauses one station's refilling. The hint on a station shows it only
        /// once Stations fuel themselves is on.
        /// </summary>
        private void BindPackStationPause()
        {
            CysaRa.Content.StationPause.Key = Config.Bind(SecCraft, "Pause station key", KeyboardShortcut.Empty,
                "Press it while looking at a station to stop Stations fuel themselves from refilling that one station, and again to let it refill. Empty leaves every station to refill. Needs Stations fuel themselves.");
        }

        /// <summary>
        /// Binds the station make lists and their key. The key shows on a station only once Stations
        /// fuel themselves is on, and the lists need it too.
        /// </summary>
        private void BindPackStationQueue()
        {
            CysaRa.Content.StationQueue.Enabled = Bind(SecCraft, "Station make lists", false,
                "A station that fuels itself can be given a list of what to make, in order and how many of each, kept on the station for every player, chosen in the window Station make list key opens. Off: it takes whatever it finds, bar what the station's choices leave out. Needs Stations fuel themselves, and Station make list key set, as it is empty at first. This is a server setting.");
            CysaRa.Content.StationQueue.Key = Config.Bind(SecCraft, "Station make list key", KeyboardShortcut.Empty,
                "Press it while looking at a station to open its window, where you choose what that station takes from chests and, with Station make lists on, what it makes; press it again to close it. Empty opens no window. Needs Stations fuel themselves.");
        }

        /// <summary>
        /// Binds the station sheets by kind. "Stations fuel themselves by kind" and "Your stations by
        /// kind" are the keys the station window writes (in "5 - Production"); the other names are
        /// the ones the readers give in their warnings. Readers hold a reach to 1 to 100 metres.
        /// </summary>
        private void BindPackStationRules()
        {
            CysaRa.Content.StationRules.Ranges = Bind(SecCraft, "Station chest range", "",
                "How far, in metres, each kind of station reaches for chests, as a comma list of kind:metres like kiln:15, smelter:20, all:10: the chests it fuels itself from and the one it fills with Smelters fill chests, and, with Stations use nearby chests, how far around you chests are drawn from when you fill it; collector sets a collector's reach for its chest. A reach is held between 1 and 100; a kind left out keeps its own reach. Empty changes nothing. Needs Stations fuel themselves, Stations use nearby chests, Smelters fill chests or Collectors fill a chest beside them. This is a server setting.");
            CysaRa.Content.StationRules.Keeps = Bind(SecCraft, "Station keeps in chests", "",
                "How many of an item stay in the chests when stations fuel themselves from them, when Stations use nearby chests fills a station, and when companion cooks, with Companion jobs and Companions on, and Hall Board jobs take from them, as a comma list of item:count like Wood:50, Coal:20. For stations that fuel themselves, an item left out follows Stations leave in chests. Empty changes nothing. Needs Stations fuel themselves, Stations use nearby chests, Companion jobs or Hall Board. This is a server setting.");
            CysaRa.Content.StationRules.MostMade = Bind(SecCraft, "Station max production", "",
                "A kind of station stops filling itself once the chests it uses hold this many of what it makes, as a comma list of kind:count like kiln:200; companion cooks and alchemists stop filling cooking stations and barrels there too. 0 or a kind left out sets no limit of its own, though companion cooks can still stop at Cook stock target. Empty changes nothing. Needs Stations fuel themselves, or Companion jobs and Companions for the companions. This is a server setting.");
            CysaRa.Content.StationRules.ByKind = Bind(SecCraft, "Stations fuel themselves by kind", "",
                "Which kinds of station fuel themselves, and with what, for everyone, as a comma list like Smelter=on 20, Cooking station=off, Oven=on !RawMeat. A kind left out follows Stations fuel themselves. Empty changes nothing. The fuelling needs Stations fuel themselves; a kind turned off here, and the items it leaves out, also hold for Stations use nearby chests. This is a server setting.");
            CysaRa.Content.StationRules.YourByKind = Own(Config.Bind(SecCraft, "Your stations by kind", "",
                "Your own choice of which kinds of station fuel themselves, written like Stations fuel themselves by kind, on top of the server's. It follows the choice of whichever player's game runs the station, so in multiplayer yours holds for the stations your game runs, whoever built them. A station set on its own panel to run anyway ignores yours, and a kind you turn off also holds for Stations use nearby chests. Empty keeps the server's choice. Needs Stations fuel themselves or Stations use nearby chests. On a server that controls player options, the server's value is used while you are connected."), "");
        }

        /// <summary>
        /// Binds the repair and recycle tabs at a crafting station. "Recycle tab" is the key Step
        /// aside names in "9 - Crafting and inventory"; the recycle tab also needs Recycling.
        /// </summary>
        private void BindPackStationTabs()
        {
            CysaRa.Content.StationTabs.RepairTab = Bind("9 - Crafting and inventory", "Repair tab", false,
                "Adds a Repair tab at a crafting station's side that lists the worn gear this station can mend, most worn first, and repairs one piece at a click. Off: only the game's own repair. This is a server setting.");
            CysaRa.Content.StationTabs.RecycleTab = Bind("9 - Crafting and inventory", "Recycle tab", false,
                "Adds a Recycle tab at a crafting station's side: click a row once to arm it and again to break that item back down into materials. Needs Recycling, and Recycle return above 0, as it is 0 at first. This is a server setting.");
        }

        /// <summary>Binds the production timers; the key is the one the pilots name.</summary>
        private void BindPackStationTimers()
        {
            CysaRa.Content.StationTimers.Enabled = Own(Config.Bind(SecQoL, "Production timers", false,
                "Adds the time left, and on smelters, beehives and sap collectors a progress bar, as Fermenter timer style picks, to the hover text of smelters, cooking stations, fires, beehives and sap collectors, and, with Stations fuel themselves on, how many chests feed the station. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the status icons that move out from under the minimap (the key other mods' overlap list names).</summary>
        private void BindPackStatusFollow()
        {
            CysaRa.Content.StatusFollow.Enabled = Own(Config.Bind(SecQoL, "Status icons follow the minimap", false,
                "Moves the row of status effect icons out from under the small minimap so it sits just below it, lined up with the map's outer edge. Off leaves the row where the game puts it. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds the compact status list; the keys are the ones Step aside and the player option
        /// list name. Readers hold the icon size to 0.5 to 1.5 and take 0.75 when unbound.
        /// </summary>
        private void BindPackStatusList()
        {
            CysaRa.Content.StatusList.Compact = Own(Config.Bind(SecQoL, "Compact status effects", false,
                "Shows the status effects as a single list, one line each with icon, name and time left, sorted by time left. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.StatusList.TextOnly = Own(Config.Bind(SecQoL, "Compact status effects as text", false,
                "The compact status list shows names and times only, without the icons. Needs Compact status effects. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.StatusList.IconSize = Config.Bind(SecQoL, "Compact status effects size", 0.75f, new ConfigDescription(
                "How big the lines of the compact status list are, from 0.5 to 1.5. Needs Compact status effects.",
                new AcceptableValueRange<float>(0.5f, 1.5f)));
            CysaRa.Content.StatusList.Hidden = Config.Bind(SecQoL, "Hidden status effects", "",
                "Status effects never shown on the HUD, as a comma list of their names, like Rested, Shelter. Empty hides nothing.");
        }

        /// <summary>Binds the sturdy steep beams; the key is the one the pilots and HookGate name.</summary>
        private void BindPackSteepBeams()
        {
            CysaRa.Content.SteepBeams.Enabled = Bind(SecBuild, "Sturdy steep beams", false,
                "Beams, poles and logs at 67° take their support as a 1 m upright pole would, and pieces resting on them hold as on a pole. Off: steep beams hold as in the game. This is a server setting.");
        }

        /// <summary>Binds the summer heat; the key is the one the seasons pilot names ("6 - World/Summer heat").</summary>
        private void BindPackSummerHeat()
        {
            CysaRa.Content.SummerHeat.Enabled = Bind(SecWorld, "Summer heat", false,
                "In summer, standing in the midday sun of the Meadows, Plains or Ashlands makes you warm, which slows your stamina refill. Needs Seasons. This is a server setting.");
        }

        /// <summary>Binds supporter legendaries in loot; the key is the one the pilots name.</summary>
        private void BindPackSupporterLegendaries()
        {
            CysaRa.Content.SupporterLegendaries.InLoot = Bind(SecWorld, "Supporter legendaries in loot", false,
                "The legendary weapons made for CysaRa's supporters can turn up in loot. Off keeps them out of loot. This is a server setting.");
        }

        /// <summary>Binds the supporter perks: the gold names and chat and the supporter cloak.</summary>
        private void BindPackSupporterPerks()
        {
            CysaRa.Content.SupporterPerks.Enabled = Bind(SecWorld, "Supporter perks", false,
                "Adds the supporter cloak recipe, and while Supporter names is on shows the names of CysaRa's supporters in gold, over them and at the start of their chat lines. This is a server setting.");
        }

        /// <summary>Binds the hop out of water; the key is the one HookGate names.</summary>
        private void BindPackSwimHop()
        {
            CysaRa.Content.SwimHop.Enabled = Bind(SecPlayer, "Hop out of water", false,
                "Jump while swimming leaps you onto the nearest ledge just ahead of where you look, like a dock or a hull, reaching higher and costing less stamina as your swim skill grows. Off: the jump key does nothing in water, as in the game. This is a server setting.");
        }

        /// <summary>
        /// Binds the swimming skill rewards ("Swimming skill rewards" is the key HookGate names).
        /// Readers hold the speed to 1 to 3, the stamina drain to 0.1 to 1 and the regeneration to
        /// 0 to 1; all three grow with the swim skill from the game's own values.
        /// </summary>
        private void BindPackSwimming()
        {
            CysaRa.Content.Swimming.Enabled = Bind(SecPlayer, "Swimming skill rewards", false,
                "Your swim skill makes you swim faster, tire slower and get stamina back while treading water, growing from the game's own values at skill 0 to the values below at skill 100. The values below start at the game's own, so it changes nothing until one of them is set. This is a server setting.");
            CysaRa.Content.Swimming.SpeedAtMaxSkill = Range(SecPlayer, "Swimming speed at top skill", 1f, 1f, 3f,
                "How fast you swim at swim skill 100, times the game's own speed. 1 changes nothing. Needs Swimming skill rewards. This is a server setting.");
            CysaRa.Content.Swimming.StaminaAtMaxSkill = Range(SecPlayer, "Swimming stamina drain at top skill", 1f, 0.1f, 1f,
                "How much stamina swimming drains at swim skill 100, times the game's own drain. 1 changes nothing. Needs Swimming skill rewards. This is a server setting.");
            CysaRa.Content.Swimming.RegenAtMaxSkill = Range(SecPlayer, "Swimming stamina regen at top skill", 0f, 0f, 1f,
                "The share of your normal stamina regeneration you get back while treading water at swim skill 100. 0 gives none, as in the game. Needs Swimming skill rewards. This is a server setting.");
        }

        /// <summary>Binds Tame any creature; the key is the one HookGate and the overlap list name ("6 - World/Tame any creature").</summary>
        private void BindPackTameAny()
        {
            CysaRa.Content.TameAny.Enabled = Bind(SecWorld, "Tame any creature", false,
                "Big four legged and flying wild creatures can be tamed with food like a boar, with a taming time that grows with their health. Bosses, sea serpents and leviathans, and some kinds it leaves alone, such as Ulvs, Morgens, Gjalls, deer and hares, are left out. Off: only the game's own tameables. This is a server setting.");
        }

        /// <summary>Binds the tameable deer and hares; the keys are the ones the pilots and Odin's wake list name.</summary>
        private void BindPackTameDeer()
        {
            CysaRa.Content.TameDeer.Enabled = Bind(SecWorld, "Tameable deer", false,
                "Deer can be tamed by feeding them berries, mushrooms, carrots and dandelions. Off: deer stay wild, as in the game. This is a server setting.");
            CysaRa.Content.TameDeer.Hares = Bind(SecWorld, "Tameable hares", false,
                "Hares can be tamed by feeding them carrots, turnips, dandelions, cloudberries, jotun puffs or barley. Off: hares stay wild, as in the game. This is a server setting.");
        }

        /// <summary>Binds the tame feast; the key is the one HookGate names.</summary>
        private void BindPackTameFeast()
        {
            CysaRa.Content.TameFeast.Enabled = Bind(SecWorld, "Tame feast", false,
                "Adds the tame feast, a dish that takes a quarter off an animal's growing, taming or pregnancy time, or brings it closer to breeding; an animal takes one feast every ten minutes. This is a server setting.");
        }

        /// <summary>
        /// Binds the knocked out tames; the keys are the ones the tame care pilot names. Readers
        /// hold the time to 10 to 600 seconds and take 60 when unbound.
        /// </summary>
        private void BindPackTameKnockout()
        {
            CysaRa.Content.TameKnockout.Mode = Choice(SecQoL, "Tames get knocked out", CysaRa.Content.TameKnockoutMath.OffName,
                CysaRa.Content.TameKnockoutMath.Names,
                "Which tames fall down knocked out instead of dying when their health runs out: Off, Pets only or All tames; the butcher knife still kills a tame that is not a pet, and companions and summoned creatures are never spared; pets are marked in the window Tame window key opens, which is empty at first. Off: tames die, as in the game. This is a server setting.");
            CysaRa.Content.TameKnockout.DownSeconds = Range(SecQoL, "Knocked out tames get up after", CysaRa.Content.TameKnockoutMath.SecondsDefault,
                CysaRa.Content.TameKnockoutMath.SecondsMin, CysaRa.Content.TameKnockoutMath.SecondsMax,
                "How many seconds a knocked out tame stays down before it gets up. Needs Tames get knocked out. This is a server setting.");
            CysaRa.Content.TameKnockout.WakeHome = Bind(SecQoL, "Knocked out tames wake in their pasture", false,
                "A knocked out tame that belongs to a pasture gets up back in it instead of where it fell, if it fell more than 8 metres from it; one that fell over 60 metres away wearing a pack whose cargo may not travel stays where it fell. Needs Tames get knocked out and Work area markers. This is a server setting.");
        }

        /// <summary>Binds leading tames with a key; readers hold the radius to 0 to 50 metres and take 0, which turns the key off, when unbound.</summary>
        private void BindPackTameLead()
        {
            CysaRa.Content.TameLead.Radius = Range(SecContent, "Lead tames radius", 0f, 0f, 50f,
                "How near, in metres, tames must be for the lead tames key to reach them, whoever tamed them. 0 turns the key off. Needs Lead tames key set, as it is empty at first. This is a server setting.");
            CysaRa.Content.TameLead.Key = Config.Bind(SecContent, "Lead tames key", KeyboardShortcut.Empty,
                "Press it to have the free tames within Lead tames radius follow you, whoever tamed them, or, when none is free, to tell the ones following you to stay; only tames that can follow count: those the game lets follow, saddled mounts, and any tame while All tames can follow or Tames follow through portals is on. Needs Lead tames radius above 0. Empty leaves tames to the game's own commands.");
        }

        /// <summary>Binds the butcher knife rule; the key is the one HookGate and the tame care pilot name.</summary>
        private void BindPackTameMercy()
        {
            CysaRa.Content.TameMercy.OnlyTheButcher = Bind(SecQoL, "Tames only die to the butcher knife", false,
                "Tames, but for companions and summoned creatures, can be killed only with the butcher knife; any other blow leaves them standing. Off: tames die as in the game. This is a server setting.");
        }

        /// <summary>Binds the tameable neck.</summary>
        private void BindPackTameNeck()
        {
            CysaRa.Content.TameNeck.Enabled = Bind(SecWorld, "Tameable necks", false,
                "Necks can be tamed, so a tame neck comes when you call it and stays where you put it, like a boar. Off puts the wild neck back. This is a server setting.");
        }

        /// <summary>Binds the tame pen pieces; the keys are the ones HookGate and the pilots name.</summary>
        private void BindPackTamePens()
        {
            CysaRa.Content.TamePens.Enabled = Bind(SecQoL, "Tame pen pieces", false,
                "Adds pen pieces for tames: a feeder, a water trough and a hay bale. Tames near a water trough stay fed longer and eggs near a hay bale hatch sooner. This is a server setting.");
            CysaRa.Content.TamePens.Separate = Bind(SecQoL, "Separate tame and companion feeders", false,
                "Tames stop eating from companion feeders and keep to tame feeders and chests; companions never eat from tame feeders anyway. Needs Tame pen pieces and Tames eat from nearby chests. This is a server setting.");
            CysaRa.Content.TamePens.FeederLook = Choice(SecQoL, "Tame feeder look", "Trough", new[] { "Trough", "Chest" },
                "Whether the tame feeder looks like a trough or a chest. Needs Tame pen pieces. This is a server setting.");
        }

        /// <summary>Binds the pet limit; the key is the one the tame care pilot names, and readers hold it to 0 to 20 and take 3 when unbound.</summary>
        private void BindPackTamePets()
        {
            CysaRa.Content.TamePets.Limit = Range(SecQoL, "Pets per player", CysaRa.Content.TameKnockoutMath.LimitDefault,
                CysaRa.Content.TameKnockoutMath.LimitMin, CysaRa.Content.TameKnockoutMath.LimitMax,
                "How many of their tames each player may mark as pets, in the window Tame window key opens, which is empty at first. Needs Tames get knocked out. This is a server setting.");
        }

        /// <summary>
        /// Binds the tame skills; "Tame skills" and "Tame skills pass to offspring" are the keys the
        /// pilots name. Readers hold the strength to 0 to 2 and the parent share to 0 to 1.
        /// </summary>
        private void BindPackTameSkills()
        {
            CysaRa.Content.TameSkills.Enabled = Bind(SecWorld, "Tame skills", false,
                "Tamed creatures grow skills through what you do with them: feeding, petting, riding and fighting beside you. Off: tames stay as the game makes them. This is a server setting.");
            CysaRa.Content.TameSkills.Strength = Range(SecWorld, "Tame skills strength", 1f, 0f, 2f,
                "How much the tame skills do for a creature, as a multiplier: 1 is as made, 0 gives nothing. Needs Tame skills. This is a server setting.");
            CysaRa.Content.TameSkills.PassOn = Bind(SecWorld, "Tame skills pass to offspring", false,
                "A young one is born with its parents' skills blended, plus or minus a bit, and each of their traits by chance. Needs Tame skills. This is a server setting.");
            CysaRa.Content.TameSkills.Share = Range(SecWorld, "Tame skills mother's share", 0.5f, 0f, 1f,
                "How much of a young one's skills come from its mother, from 0 to 1; the rest comes from the father. 0.5 weighs both the same. Needs Tame skills and Tame skills pass to offspring. This is a server setting.");
            CysaRa.Content.TameSkills.Mutations = Bind(SecWorld, "Tame skills mutations", false,
                "One young in twenty is also given a trait picked at random, which can be one neither parent had or one it already has. Needs Tame skills and Tame skills pass to offspring. This is a server setting.");
        }

        /// <summary>Binds the tame spacing; the keys are the ones the field comments and pilots name. Readers hold the distance to 0 to 30 metres.</summary>
        private void BindPackTameSpacing()
        {
            CysaRa.Content.TameSpacing.Distance = Own(Config.Bind(SecQoL, "Tame follow distance", 0f, new ConfigDescription(
                "How far, in metres, a following tame keeps behind you. 0 is the game's own distance. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 30f))), 0f);
            CysaRa.Content.TameSpacing.BigKeepBack = Own(Config.Bind(SecQoL, "Big tames keep their distance", false,
                "Every tame that follows you keeps back by its own size (its width plus 3 metres), so big ones do not walk into you; in multiplayer, a tame another player's game runs does not keep back. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the tameable troll; the key is the one the tames pilot waits on ("0 - Features/Troll shoulder ride").</summary>
        private void BindPackTameTroll()
        {
            CysaRa.Content.TameTroll.Enabled = Bind("0 - Features", "Troll shoulder ride", false,
                "Trolls can be tamed by feeding them, with the boar's taming, and, with Mounts on, ridden on the shoulder. Off: trolls stay wild and eat as in the game. This is a server setting.");
        }

        /// <summary>Binds the tame window's key and its long text.</summary>
        private void BindPackTameWindow()
        {
            CysaRa.Content.TameWindow.Key = Config.Bind(SecQoL, "Tame window key", KeyboardShortcut.Empty,
                "Press it while looking at a tame, or riding one, to open its window: what it eats, its care, skills, traits and kin, with buttons to order it or rename it and, while Tames get knocked out is not Off, to mark your own tame as a pet. Empty opens no window. Needs Tame skills.");
            CysaRa.Content.TameWindow.LongText = Config.Bind(SecQoL, "Tame window long text", false,
                "A tame's hover text and its animal label list each skill in full instead of the short line that points to the tame window. Needs Tame skills.");
        }

        /// <summary>Binds the tamer steward; "Tamer steward" is the key HookGate names.</summary>
        private void BindPackTamerSteward()
        {
            CysaRa.Content.TamerSteward.Allowed = Bind(SecContent, "Tamer steward", false,
                "Players can build the tamer steward, who lists the tames each player owns, turns breeding off for a kind and, with Work area markers on, sends a tame to a pasture. This is a server setting.");
            CysaRa.Content.TamerSteward.Caps = Bind(SecContent, "Tamer steward breeding caps", "",
                "The breeding limit of each kind, as a comma list of kind=count like Boar=10, Wolf=0: an animal of that kind stops breeding once that many of its kind and their young are near it. A kind left out keeps the usual limit. Empty sets none. This is a server setting.");
        }

        /// <summary>Binds tames living on while you are away; the key is the one HookGate and the pilots name.</summary>
        private void BindPackTamesAway()
        {
            CysaRa.Content.TamesAway.Enabled = Bind(SecWorld, "Tames live on while you are away", false,
                "When a player comes back near tames, the time nobody was near them, up to a day, counts for the taming and breeding they were fed for. Off: tames only tame and breed while someone is near, as in the game. This is a server setting.");
        }

        /// <summary>Binds the taming rope tiers, beside Taming ropes; the key is the one HookGate names.</summary>
        private void BindPackTamingRope()
        {
            CysaRa.Content.TamingRope.Tiers = Bind(SecCraft, "Taming rope tiers", false,
                "Adds the better taming ropes past the first; they hold a creature calm for longer than the first and take more off its taming time, the best one all of it. Needs Taming ropes. This is a server setting.");
        }

        /// <summary>
        /// Binds the tankard toasts; "Tankard toasts" is the key HookGate names and "Tipsy blur" the
        /// one the player option list names. Readers hold the blur to 0 to 2.
        /// </summary>
        private void BindPackTankardToast()
        {
            CysaRa.Content.TankardToast.Enabled = Bind(SecPlayer, "Tankard toasts", false,
                "Raising a tankard with tasty mead in your pack drinks one, and for about two minutes your walk sways and your view blurs; raised again while that mead still works, it comes back up instead. This is a server setting.");
            CysaRa.Content.TankardToast.Blur = Own(Config.Bind(SecQoL, "Tipsy blur", 1f, new ConfigDescription(
                "How strongly a tankard toast sways your walk and blurs your view, from 0 to 2: 1 is as made and already the strongest, above it the full sway and blur only come sooner and start to fade later, still ending when the toast does, 0 turns it off for you. Needs Tankard toasts. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0f, 2f))), 1f);
        }

        /// <summary>Binds the teammate beacons; the key is the one HookGate and the player option list name.</summary>
        private void BindPackTeammateBeacons()
        {
            CysaRa.Content.TeammateBeacons.Enabled = Own(Config.Bind(SecQoL, "Teammate beacons", false,
                "Marks your party members on the compass, in red when one near enough to be loaded here is dead or below 30% health. Needs Parties and Compass. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds Thogn, in the style of the Audulfr pack: the switch is the key Odin's champions
        /// name ("0 - Features/Thogn boss"), the rest sits in 6 - World. Readers hold health to
        /// 10 to 200000, damage to 1 to 2000, size to 0.5 to 3 and arrival to 0 to 90 metres, and
        /// take 24000, 150, 1.6, 14, Poison and Frost when unbound.
        /// </summary>
        private void BindPackThogn()
        {
            CysaRa.Content.Thogn.Enabled = Bind("0 - Features", "Thogn boss", false,
                "Adds Thogn the Unanswering, a Dverger mage boss in his own body, called once the Queen has fallen by laying a Fourth Horn, made at a black forge, at his rune stone. Off, as it starts, adds nothing unless All CysaRa bosses is on: no horn and no boss. This is a server setting.");
            CysaRa.Content.Thogn.Health = Range(SecWorld, "Thogn health", 24000f, 10f, 200000f,
                "How much health Thogn has. With more players nearby he takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Thogn boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Thogn.Damage = Range(SecWorld, "Thogn damage", 150f, 1f, 2000f,
                "How hard Thogn's attacks land before your armour; each of his spells takes its share of this one number. Needs Thogn boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.Thogn.Size = Range(SecWorld, "Thogn size", 1.6f, 0.5f, 3f,
                "Scales Thogn's body; 1 is a Dverger's height. Needs Thogn boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.Thogn.WeakTo = Choice(SecWorld, "Thogn weak to", "Poison",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage bites deeper into Thogn. None adds no weakness to those of the creature he is built on, and Thogn shrugs off still holds. Needs Thogn boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Thogn.Resists = Choice(SecWorld, "Thogn shrugs off", "Frost",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage barely troubles Thogn. Set it to the same kind as Thogn weak to and the weakness wins. Needs Thogn boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Thogn.Arrive = Range(SecWorld, "Thogn arrival distance", 14f, 0f, 90f,
                "How far from his rune stone Thogn appears, in metres. 0 brings him at the stone itself. Needs Thogn boss or All CysaRa bosses on. This is a server setting.");
        }

        /// <summary>
        /// Binds Thogn's stages and powers, all off by default so the fight starts as it did.
        /// Readers hold the stages to 5 to 95 percent (the third never above the second), the
        /// damage step to 1 to 3, the towers to 1 to 8, mending to 0 to 5 percent, the ward rest
        /// to 15 to 300 seconds and its share to 10 to 100, the seekers to 1 to 30 and the
        /// silence to 5 to 100 metres.
        /// </summary>
        private void BindPackThognPowers()
        {
            CysaRa.Content.ThognPowers.Stages = Bind(SecWorld, "Thogn stages", false,
                "As Thogn loses health he goes through three stages, hitting harder at each and telling everyone near. What happens in each stage has its own settings. Off, as it starts, leaves him one stage from full health to dead, but for the stages Cinematic boss fights gives him. Needs Thogn boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.ThognPowers.SecondPhase = Range(SecWorld, "Thogn second stage health", 65, 5, 95,
                "The health, in percent, at which Thogn's second stage starts. Needs Thogn boss or All CysaRa bosses, and Thogn stages or Cinematic boss fights on. This is a server setting.");
            CysaRa.Content.ThognPowers.ThirdPhase = Range(SecWorld, "Thogn third stage health", 30, 5, 95,
                "The health, in percent, at which Thogn's third stage starts. Never above the second stage. Needs Thogn boss or All CysaRa bosses, and Thogn stages or Cinematic boss fights on. This is a server setting.");
            CysaRa.Content.ThognPowers.DamageStep = Range(SecWorld, "Thogn damage step", 1.2f, 1f, 3f,
                "Each stage past the first multiplies Thogn's hits by this: at 1.2 the second stage hits 1.2 times as hard and the third 1.44 times. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.Towers = Bind(SecWorld, "Thogn towers answer", false,
                "At his second stage Dverger appear around Thogn to fight for him, with menders among them who heal him while they stand near him; at his third stage they leave him. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.TowerCount = Range(SecWorld, "Thogn tower Dverger", 3, 1, 8,
                "How many Dverger appear around Thogn to fight for him at his second stage; with Boss scaling on, more players can raise it, up to 12. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn towers answer on. This is a server setting.");
            CysaRa.Content.ThognPowers.Mending = Range(SecWorld, "Thogn mending", 0.3f, 0f, 5f,
                "The percent of Thogn's full health he heals each second in his second stage while at least one mender stands within 25 metres of him, however many do. 0 heals nothing. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn towers answer on. This is a server setting.");
            CysaRa.Content.ThognPowers.Ward = Bind(SecWorld, "Thogn ward", false,
                "From his second stage, while he has a foe, Thogn every so often raises a ward that takes away part of every blow for a while. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.WardRest = Range(SecWorld, "Thogn ward rest", 45f, 15f, 300f,
                "How many seconds Thogn waits between raising his ward. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn ward on. This is a server setting.");
            CysaRa.Content.ThognPowers.WardShare = Range(SecWorld, "Thogn ward share", 70, 10, 100,
                "The percent of each blow Thogn's ward takes away: at 70 three tenths still land, at 100 nothing does. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn ward on. This is a server setting.");
            CysaRa.Content.ThognPowers.Seekers = Bind(SecWorld, "Thogn seekers", false,
                "At his third stage, every thirty seconds, Thogn calls a wave of seekers on whoever he is fighting. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.SeekerLimit = Range(SecWorld, "Thogn seeker limit", 6, 1, 30,
                "The most seekers Thogn has standing, and calls in one stage. Boss scaling can raise it. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn seekers on. This is a server setting.");
            CysaRa.Content.ThognPowers.Late = Bind(SecWorld, "Thogn late attacks", false,
                "From his third stage Thogn also rains fire and throws his ice ring. Off: he all but never uses them. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.Silence = Bind(SecWorld, "Thogn silence", false,
                "At his third stage players near Thogn fall silent: their Forsaken power does not answer. Needs Thogn boss or All CysaRa bosses, and Thogn stages on. This is a server setting.");
            CysaRa.Content.ThognPowers.SilenceReach = Range(SecWorld, "Thogn silence reach", 30f, 5f, 100f,
                "How near Thogn, in metres, a player falls silent. Needs Thogn boss or All CysaRa bosses, Thogn stages and Thogn silence on. This is a server setting.");
        }

        /// <summary>
        /// Binds Ulfarr, in the style of the Audulfr pack: the switch is the key Odin's champions
        /// name ("0 - Features/Ulfarr boss"). Readers hold health to 10 to 200000, damage to 1 to
        /// 2000, size to 0.5 to 3 and arrival to 0 to 90 metres, and take 14000, 110, 1.5, 22, Fire
        /// and Frost when unbound.
        /// </summary>
        private void BindPackUlfarr()
        {
            CysaRa.Content.Ulfarr.Enabled = Bind("0 - Features", "Ulfarr boss", false,
                "Adds Ulfarr the Unfed, a boss built on the Fenring cultist in his own body, called once Moder has fallen by laying an Unfed Portion, cooked at a cauldron, on his Feeding Stone. Off, as it starts, adds nothing unless All CysaRa bosses is on: no portion and no boss. This is a server setting.");
            CysaRa.Content.Ulfarr.Health = Range(SecWorld, "Ulfarr health", 14000f, 10f, 200000f,
                "How much health Ulfarr has. With more players nearby he takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Ulfarr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Ulfarr.Damage = Range(SecWorld, "Ulfarr damage", 110f, 1f, 2000f,
                "How hard Ulfarr's claws land before your armour; his other attacks are worked out from this one number. Needs Ulfarr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.Ulfarr.Size = Range(SecWorld, "Ulfarr size", 1.5f, 0.5f, 3f,
                "Scales Ulfarr, and his reach with him once he is well above 1; his reach never shrinks below what it is at 1, a Fenring's height. Needs Ulfarr boss or All CysaRa bosses on. His size is a server setting; his reach is read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Ulfarr.WeakTo = Choice(SecWorld, "Ulfarr weak to", "Fire",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage bites deeper into Ulfarr. None leaves him with no weakness, though Ulfarr shrugs off still holds. Needs Ulfarr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Ulfarr.Resists = Choice(SecWorld, "Ulfarr shrugs off", "Frost",
                new[] { "None", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Blunt", "Slash", "Pierce", "Chop", "Pickaxe" },
                "Which kind of damage barely troubles Ulfarr. Set it to the same kind as Ulfarr weak to and the weakness wins. Needs Ulfarr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Ulfarr.Arrive = Range(SecWorld, "Ulfarr arrival distance", 22f, 0f, 90f,
                "How far from the Feeding Stone Ulfarr comes down, in metres, facing it, before he walks in to it. 0 brings him at the stone itself. Needs Ulfarr boss or All CysaRa bosses on. This is a server setting.");
        }

        /// <summary>
        /// Binds Ulfarr's stages and powers, all off by default so the fight starts as it did. The
        /// pounce needs only the boss; the rest need the stages. Readers hold the stages to 5 to 95
        /// percent (the third never above the second), the damage step to 1 to 3, the pounce rest
        /// to 4 to 120 seconds, the burst rest to 5 to 120, the pack to 1 to 10 a howl and 1 to 20
        /// standing.
        /// </summary>
        private void BindPackUlfarrPowers()
        {
            CysaRa.Content.UlfarrPowers.Stages = Bind(SecWorld, "Ulfarr stages", false,
                "As Ulfarr loses health he goes through three stages, hitting harder at each and telling everyone near. What happens in each stage has its own settings. Off, as it starts, leaves him one stage from full health to dead, but for the stages Cinematic boss fights gives him. Needs Ulfarr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.SecondPhase = Range(SecWorld, "Ulfarr second stage health", 65, 5, 95,
                "The health, in percent, at which Ulfarr's second stage, the Pack, starts. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages or Cinematic boss fights. This is a server setting.");
            CysaRa.Content.UlfarrPowers.ThirdPhase = Range(SecWorld, "Ulfarr third stage health", 30, 5, 95,
                "The health, in percent, at which Ulfarr's third stage, the Fires Go Out, starts. Never above the second stage. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages or Cinematic boss fights on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.DamageStep = Range(SecWorld, "Ulfarr damage step", 1.2f, 1f, 3f,
                "Each stage past the first multiplies Ulfarr's hits by this: at 1.2 the second stage hits 1.2 times as hard and the third 1.44 times. Needs Ulfarr stages on, and Ulfarr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Pounce = Bind(SecWorld, "Ulfarr pounce", false,
                "Ulfarr leaps at the farthest player 8 to 32 metres from him and strikes where he lands, more often at each stage while Ulfarr stages is on. Needs Ulfarr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.PounceRest = Range(SecWorld, "Ulfarr pounce rest", 14f, 4f, 120f,
                "How many seconds Ulfarr rests between pounces at his first stage; with Ulfarr stages on, each later stage divides the rest by 1.15. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr pounce on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Pack = Bind(SecWorld, "Ulfarr pack", false,
                "From his second stage Ulfarr howls and his pack, wolves with every third an Ulv, comes out of the snow to fight with him. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.PackSize = Range(SecWorld, "Ulfarr pack size", 3, 1, 10,
                "How many of his pack, wolves with every third an Ulv, come at each howl, never more than Ulfarr pack limit leaves room for. Boss scaling can raise it. Needs Ulfarr boss or All CysaRa bosses, Ulfarr stages and Ulfarr pack on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.PackLimit = Range(SecWorld, "Ulfarr pack limit", 6, 1, 20,
                "The most of Ulfarr's pack, wolves and Ulvs, standing at once. Needs Ulfarr boss or All CysaRa bosses, Ulfarr stages and Ulfarr pack on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Breath = Bind(SecWorld, "Ulfarr frost breath", false,
                "From his second stage Ulfarr breathes frost. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Burst = Bind(SecWorld, "Ulfarr burst", false,
                "At his third stage Ulfarr bursts with frost around him every so often. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.BurstRest = Range(SecWorld, "Ulfarr burst rest", 18f, 5f, 120f,
                "How many seconds Ulfarr waits between bursts. Needs Ulfarr boss or All CysaRa bosses, Ulfarr stages and Ulfarr burst on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Cold = Bind(SecWorld, "Ulfarr cold", false,
                "At his third stage players within 20 metres of Ulfarr are gripped by cold, which a campfire or burning takes off. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages on. This is a server setting.");
            CysaRa.Content.UlfarrPowers.Storm = Bind(SecWorld, "Ulfarr snowstorm", false,
                "At his third stage a snowstorm blows over the fight for players outdoors within 80 metres of him, until he falls or they leave. Needs Ulfarr boss or All CysaRa bosses, and Ulfarr stages on. This is a server setting.");
        }

        /// <summary>
        /// Binds Vordr: the switch is the key Odin's champions name ("0 - Features/Vordr boss").
        /// Readers hold health to 10 to 100000, damage to 1 to 2000 and size to 0.2 to 4, and take
        /// 8000, 135 and 1 when unbound.
        /// </summary>
        private void BindPackVordr()
        {
            CysaRa.Content.Vordr.Enabled = Bind("0 - Features", "Vordr boss", false,
                "Adds Vordr, the drowned king, a boss built on the abomination in his own body, called once the Elder has fallen by laying a Drowned Ember, worked at a forge, at his altar. Off, as it starts, adds nothing unless All CysaRa bosses is on: no ember and no boss. This is a server setting.");
            CysaRa.Content.Vordr.Health = Range(SecWorld, "Vordr health", 8000f, 10f, 100000f,
                "How much health Vordr has. With more players nearby he takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Vordr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Vordr.Damage = Range(SecWorld, "Vordr damage", 135f, 1f, 2000f,
                "How hard Vordr's hardest blow lands before your armour; his other weapons are scaled against it. Needs Vordr boss or All CysaRa bosses on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.Vordr.Size = Range(SecWorld, "Vordr size", 1f, 0.2f, 4f,
                "Scales Vordr; 1 is an abomination's frame. Needs Vordr boss or All CysaRa bosses on. This is a server setting.");
        }

        /// <summary>
        /// Binds Vordr's stages and powers, all off by default so the fight starts as it did. The
        /// reed wall needs only the boss; the rest need the stages. Readers hold the stages to 5 to
        /// 95 percent (the third never above the second), the pool bite to 1 to 200, the creatures
        /// to 1 to 30, the reeds to 4 to 24 and their rest to 10 to 300 seconds.
        /// </summary>
        private void BindPackVordrPowers()
        {
            CysaRa.Content.VordrPowers.Stages = Bind(SecWorld, "Vordr stages", false,
                "As Vordr loses health he goes through three stages, the third only with Vordr fire on, telling everyone near. What happens in each stage has its own settings. Off, as it starts, leaves him one stage from full health to dead, but for the stages Cinematic boss fights gives him. Needs Vordr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.VordrPowers.SecondPhase = Range(SecWorld, "Vordr second stage health", 60, 5, 95,
                "The health, in percent, at which Vordr's second stage starts. Needs Vordr boss or All CysaRa bosses, and Vordr stages or Cinematic boss fights on. This is a server setting.");
            CysaRa.Content.VordrPowers.ThirdPhase = Range(SecWorld, "Vordr third stage health", 30, 5, 95,
                "The health, in percent, at which Vordr's third stage starts. Never above the second stage. Read for Vordr fire, with Vordr stages on, and for his stages in Cinematic boss fights. Needs Vordr boss or All CysaRa bosses. This is a server setting.");
            CysaRa.Content.VordrPowers.Pools = Bind(SecWorld, "Vordr poison pools", false,
                "From his second stage Vordr's slams leave a poison pool where they land, for ten seconds. Needs Vordr boss or All CysaRa bosses, and Vordr stages on. This is a server setting.");
            CysaRa.Content.VordrPowers.PoolBite = Range(SecWorld, "Vordr poison pool damage", 15f, 1f, 200f,
                "How much poison a pool of Vordr's deals. Needs Vordr boss or All CysaRa bosses, Vordr stages and Vordr poison pools on. Read as the game starts, from that game's own values, so a server's value does not change it.");
            CysaRa.Content.VordrPowers.Soak = Bind(SecWorld, "Vordr soaks players", false,
                "From his second stage Vordr soaks the players near him every few seconds. Needs Vordr boss or All CysaRa bosses, and Vordr stages on. This is a server setting.");
            CysaRa.Content.VordrPowers.Water = Bind(SecWorld, "Vordr calls from the water", false,
                "From his second stage, while he fights, Vordr calls creatures up around him every thirty seconds: leeches out of deep water, blobs out of the ground elsewhere. Needs Vordr boss or All CysaRa bosses, and Vordr stages on. This is a server setting.");
            CysaRa.Content.VordrPowers.WaterLimit = Range(SecWorld, "Vordr water creature limit", 6, 1, 30,
                "The most creatures Vordr has called standing at once, and the most he calls in each stage. Needs Vordr boss or All CysaRa bosses, Vordr stages and Vordr calls from the water on. This is a server setting.");
            CysaRa.Content.VordrPowers.Fire = Bind(SecWorld, "Vordr fire", false,
                "At his third stage every blow of Vordr's carries fire; fire hurts him less and frost more. Needs Vordr boss or All CysaRa bosses, and Vordr stages on. This is a server setting.");
            CysaRa.Content.VordrPowers.Reeds = Bind(SecWorld, "Vordr reed wall", false,
                "On a rest Vordr raises a ring of roots around the fight, cleared the moment he dies. It does not need Vordr stages. Needs Vordr boss or All CysaRa bosses on. This is a server setting.");
            CysaRa.Content.VordrPowers.ReedCount = Range(SecWorld, "Vordr reed count", 12, 4, 24,
                "The most of Vordr's roots standing at once: each ring raises as many as still fit under it, and none when fewer than four fit. Needs Vordr boss or All CysaRa bosses, and Vordr reed wall on. This is a server setting.");
            CysaRa.Content.VordrPowers.ReedRest = Range(SecWorld, "Vordr reed rest", 40f, 10f, 300f,
                "How many seconds Vordr waits before raising his roots again. Needs Vordr boss or All CysaRa bosses, and Vordr reed wall on. This is a server setting.");
        }

        /// <summary>Binds the interface tweaks; the keys are the ones the player option list and the overlap list name.</summary>
        private void BindPackUiTweaks()
        {
            CysaRa.Content.UiTweaks.BiomeNotices = Own(Config.Bind(SecQoL, "Biome notices", false,
                "Announces the name of a land on screen when you stay in it after crossing into it. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UiTweaks.DurabilityColours = Own(Config.Bind(SecQoL, "Coloured durability bars", false,
                "Colours the wear bars of gear in your bag, in an open chest and on the hotbar from green through yellow to red, pulsing orange once a piece is nearly worn out, if Gear breaks at zero is on. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UiTweaks.FoodColours = Own(Config.Bind(SecQoL, "Coloured food bars", false,
                "Tints each food on the HUD by what it gives most: red for health, yellow for stamina, blue for eitr and pink for both health and stamina. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UiTweaks.HotbarAmmo = Own(Config.Bind(SecQoL, "Ammo count on the hotbar", false,
                "Items on the hotbar that use ammo, such as bows and crossbows, show how much of their ammo you carry. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UiTweaks.InstantInventory = Own(Config.Bind(SecQoL, "Inventory opens instantly", false,
                "Your inventory opens and closes at once instead of sliding in. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the underwater world switch; the key is the one the pilots and Odin's wake list name.</summary>
        private void BindPackUnderwater()
        {
            CysaRa.Content.Underwater.Enabled = Bind("0 - Features", "Underwater world", false,
                "Adds the underwater world: sunken places to dive to, set with ruin, coral and kelp pieces, and hoards in the wreck chests. Off, as it starts, leaves the sea as in the game. This is a server setting.");
        }

        /// <summary>Binds the sea guardians; the key is the one the underwater pilots name ("10 - Sailing/Sea guardians").</summary>
        private void BindPackUnderwaterGuardians()
        {
            CysaRa.Content.UnderwaterGuardians.Enabled = Bind("10 - Sailing", "Sea guardians", false,
                "Lampreys and serpent whelps live down in the sea and guard the wreck chests, pearls and coral, and wreck chests refill with a chance of deep mead, or, with Sea charts on, of a treasure chart or a sea chart. Needs Underwater world. Off: no guardians come and wreck chests do not refill. This is a server setting.");
        }

        /// <summary>
        /// Binds the sonar and the sea charts; "2 - Player/Underwater sonar", "Sonar key", "Dive
        /// readout" and "10 - Sailing/Sea charts" are the keys the underwater pilots name.
        /// </summary>
        private void BindPackUnderwaterSonar()
        {
            CysaRa.Content.UnderwaterSonar.Enabled = Own(Config.Bind(SecPlayer, "Underwater sonar", false,
                "With the diving gear on, the Sonar key sends out an echo that pins the sunken sites near you on the map. Needs Underwater world, and Sonar key set, as it is empty at first. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UnderwaterSonar.Key = Config.Bind(SecPlayer, "Sonar key", KeyboardShortcut.Empty,
                "Press it with the diving gear on to send out the sonar echo. Empty sends none. Needs Underwater world and Underwater sonar.");
            CysaRa.Content.UnderwaterSonar.Readout = Own(Config.Bind(SecPlayer, "Dive readout", false,
                "While your head is under water, a line over the breath bar shows the depth, the air left and the nearest known site, and with Sea guardians on the nearest sea chest. Needs Underwater diving. On a server that controls player options, the server's value is used while you are connected."), false);
            CysaRa.Content.UnderwaterSonar.Charts = Bind("10 - Sailing", "Sea charts", false,
                "Sea charts can be read: one pins the nearest sunken sites on the map, and a treasure chart, with Sea guardians on, a distant treasure site. Needs Underwater world. This is a server setting.");
        }

        /// <summary>Binds the unlock book; the key is the one Step aside and the pilots name.</summary>
        private void BindPackUnlockLog()
        {
            CysaRa.Content.UnlockLog.Enabled = Config.Bind(SecQoL, "Unlocks in the Saga Book", false,
                "Keeps a page in the Saga Book of the recipes, build pieces, materials and stations you unlock, with the newest first, up to 300 for each character. Needs Saga Book.");
        }

        /// <summary>
        /// Binds the upgrade tree. "Upgrade tree" and "Upgrade tree respec cooldown minutes" are the
        /// keys Step aside and the pilots name ("6 - World"). Readers hold points a level and a
        /// boss to 0 to 10, the skill total a level to 1 to 1000, the most points to 0 to 200, the
        /// respec cost to 0 to 50, its wait to 0 to 1440 minutes and the strength to 0 to 2.
        /// </summary>
        private void BindPackUpgradeTree()
        {
            CysaRa.Content.UpgradeTree.Enabled = Bind(SecWorld, "Upgrade tree", false,
                "Each character earns points as their skills grow and as bosses fall, and spends them on upgrades in a tree of five branches. Off: no tree, as in the game. This is a server setting.");
            CysaRa.Content.UpgradeTree.SkillTotalPerLevel = Range(SecWorld, "Upgrade tree skill total per level", 50, 1, 1000,
                "How many skill levels, added up over all your skills, make one level of the upgrade tree. Needs Upgrade tree on and Great tree off. This is a server setting.");
            CysaRa.Content.UpgradeTree.PointsPerLevel = Range(SecWorld, "Upgrade tree points per level", 1, 0, 10,
                "How many points each level of the upgrade tree gives. Needs Upgrade tree on and Great tree off. This is a server setting.");
            CysaRa.Content.UpgradeTree.PointsPerMilestone = Range(SecWorld, "Upgrade tree points per boss", 1, 0, 10,
                "How many points each of the game's seven bosses the world has beaten gives. Needs Upgrade tree on and Great tree off. This is a server setting.");
            CysaRa.Content.UpgradeTree.MaxPoints = Range(SecWorld, "Upgrade tree most points", 20, 0, 200,
                "The most points one character can hold in the upgrade tree. Needs Upgrade tree on and Great tree off. This is a server setting.");
            CysaRa.Content.UpgradeTree.RespecCost = Range(SecWorld, "Upgrade tree respec cost", 1, 0, 50,
                "How many points are lost each time a character takes back what they spent in the upgrade tree. 0 costs nothing. Needs Upgrade tree on and Great tree off. This is a server setting.");
            CysaRa.Content.UpgradeTree.RespecCooldownMinutes = Range(SecWorld, "Upgrade tree respec cooldown minutes", 10, 0, 1440,
                "How many minutes a character waits before taking back their upgrade tree points again. 0 sets no wait. Needs Upgrade tree. This is a server setting.");
            CysaRa.Content.UpgradeTree.Strength = Range(SecWorld, "Upgrade tree strength", 1f, 0f, 2f,
                "How much each upgrade in the tree, and each node of the Great tree, is worth, as a multiplier: 1 is as made, 0 gives nothing but the upgrade tree's comfort upgrade, whose 1 comfort is never scaled. Needs Upgrade tree. This is a server setting.");
        }

        /// <summary>Binds the crafting of the vault's armour pieces.</summary>
        private void BindPackVaultGear()
        {
            CysaRa.Content.VaultGear.Crafting = Bind(SecCraft, "Vault gear crafting", false,
                "The helmets, chest and leg pieces, capes and shields of the vault's content pack can be crafted at their stations. Off: their recipes stay hidden. This is a server setting.");
        }

        /// <summary>Binds the vault's offline mode.</summary>
        private void BindPackVaultPack()
        {
            CysaRa.Content.VaultPack.Offline = Config.Bind(SecWorld, "Vault offline", false,
                "The vault never asks the website for a newer pack of legendaries or downloads its bundles, and uses only the built-in legendaries and the pack it has saved, or on a server the server's pack.");
        }

        /// <summary>Binds the skiff and the wain.</summary>
        private void BindPackVehicles()
        {
            CysaRa.Content.Vehicles.Enabled = Bind("10 - Sailing", "Skiff and wain", false,
                "Adds the skiff and the wain, an updated karve and cart that can be built from scratch. Off: neither can be built. This is a server setting.");
        }

        /// <summary>
        /// Binds vein mining; "Vein mining" is the key HookGate names. Readers hold the reach to
        /// 2 to 20 metres and the stamina to 0 to 200 percent, and take 8 and 50 when unbound.
        /// </summary>
        private void BindPackVeinMining()
        {
            CysaRa.Content.VeinMining.Enabled = Bind(SecWorld, "Vein mining", false,
                "Striking a deposit with a pickaxe while you hold the game's alternate place key, or always if Vein mining key says so, goes on mining the rest of it, one hit at a time, with the game's own drops, wear and skill. It stops when you let go of the key, when no piece is left within Vein mining reach, at a ward you may not use, when your stamina runs out, when the pickaxe wears out, or after 400 hits. Off: one hit breaks one piece, as in the game. This is a server setting.");
            CysaRa.Content.VeinMining.Radius = Range(SecWorld, "Vein mining reach", 8f, 2f, 20f,
                "How far, in metres, vein mining reaches: each further hit goes to the nearest piece of the deposit within this many metres of you, and the run stops once none is. It also reaches this far for the next rock of the same kind once a lone rock is gone; the vein a lone rock breaks open into is followed only where the rock stood. Needs Vein mining. This is a server setting.");
            CysaRa.Content.VeinMining.StaminaPercent = Range(SecWorld, "Vein mining stamina percent", 50, 0, 200,
                "The stamina each further hit of vein mining costs, in percent of the pickaxe's own swing. Needs Vein mining. This is a server setting.");
            CysaRa.Content.VeinMining.Key = Own(Config.Bind(SecWorld, "Vein mining key",
                CysaRa.Content.VeinMining.Hold, new ConfigDescription(
                "Whether vein mining needs the alternate key held while you strike, or goes on always. Needs Vein mining. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>(CysaRa.Content.VeinMining.Hold, CysaRa.Content.VeinMining.Always))),
                CysaRa.Content.VeinMining.Hold);
        }

        /// <summary>Binds Vetrnætr; the key is the one the Vetrnætr pilot names.</summary>
        private void BindPackVetr()
        {
            CysaRa.Content.Vetr.Enabled = Bind("0 - Features", "Vetrnætr", false,
                "Lets Vetrnætr, the October season, hold through October by the server's clock, or whenever an admin forces it with cysara vetr force on: while it holds, kills drop soul candles, bosses leave keepsakes the traders sell for candles, and who finds every keepsake is given the trophy. Off: no season. This is a server setting.");
        }

        /// <summary>Binds the villages of the later lands; they need Village too.</summary>
        private void BindPackVillageBiomes()
        {
            CysaRa.Content.VillageBiomes.Enabled = Bind(SecWorld, "Villages in every biome", false,
                "The later lands get villages of their own, as many as Village rarity gives: stilt villages in the swamp, stone halls in the mountains, timber forts on the plains, outposts in the mistlands, fortresses in the ashlands and ice halls in the deep north. Needs Village. This is a server setting.");
            CysaRa.Content.VillageBiomes.ExploredLand = Bind(SecWorld, "Villages in every biome in explored land", false,
                "The villages of the later lands are also placed in land already explored, not only in new land. Needs Village, Villages in every biome and New places in old worlds. This is a server setting.");
        }

        /// <summary>Binds the village walls; they need Village, and Village growth or Settlement assaults.</summary>
        private void BindPackVillageLooks()
        {
            CysaRa.Content.VillageLooks.Walls = Bind(SecWorld, "Village walls", false,
                "A village that has grown enough, and any Ashen village or faction capital, raises a wall of its clan's pieces around it, with a gate, mends it daily and takes it down again when it no longer wants one; a village whose layout already has walls of its own keeps those instead. Needs Village, and Village growth or Settlement assaults with Village oaths, Upgraded sieges and NPC factions. This is a server setting.");
        }

        /// <summary>Binds what happens to villagers who fall; readers hold the wait to 1 to 120 minutes and take 10 when unbound.</summary>
        private void BindPackVillageReturn()
        {
            CysaRa.Content.VillageReturn.Mode = Choice(SecWorld, "Villagers who fall",
                CysaRa.Content.VillageReturn.Off,
                new[] { CysaRa.Content.VillageReturn.Off, CysaRa.Content.VillageReturn.Respawn, CysaRa.Content.VillageReturn.Immortal },
                "What happens to a villager who falls. Off: they stay dead. Respawn: a fresh villager with their home, role, name and level comes back after Villager return minutes, when no player is near. Immortal: a killing blow is stopped, and they flee when badly hurt and mend. Needs Village. This is a server setting.");
            CysaRa.Content.VillageReturn.ReturnMinutes = Range(SecWorld, "Villager return minutes", 10, 1, 120,
                "How many minutes a fallen villager takes to come back. Needs Village, and Villagers who fall set to Respawn. This is a server setting.");
        }

        /// <summary>Binds the village styles; they need Village.</summary>
        private void BindPackVillageStyles()
        {
            CysaRa.Content.VillageStyles.Enabled = Bind(SecWorld, "Village styles", false,
                "Villages are shared out evenly among five building styles, Plain, Longhouse, Highland, Stilt and Fort, and built in that style's look, so a fifth stay plain. Off: every village stays plain. Needs Village. This is a server setting.");
        }

        /// <summary>Binds asking villagers about their home; it needs Village.</summary>
        private void BindPackVillageTalk()
        {
            CysaRa.Content.VillageTalk.Enabled = Bind(SecWorld, "Village talk", false,
                "You can talk with a villager: ask about their home and, with Village growth on, what it needs now to grow, hear rumours of places around, and take on errands. Needs Village. This is a server setting.");
            CysaRa.Content.VillageTalk.RumourPins = Bind(SecWorld, "Village rumour pins", false,
                "A rumour a villager tells you, or the camp of an errand they offer you, puts a pin on your map, roughly where the thing is, once. Needs Village talk and Village. This is a server setting.");
        }

        /// <summary>Binds the village sizes; they need Village.</summary>
        private void BindPackVillageTiers()
        {
            CysaRa.Content.VillageTiers.Enabled = Bind(SecWorld, "Village sizes", false,
                "Villages come in sizes by how dangerous the land is: hamlets, villages, towns and strongholds, each with its own foes, loot, coins and walls. Off: every village is a plain village, but those Villages in every biome adds keep the size their kind gives, with its foes, loot, coins and walls. Needs Village. This is a server setting.");
        }

        /// <summary>Binds the timed torches per light, beside Timed torches; the key is the one HookGate names.</summary>
        private void BindPackTorchModes()
        {
            CysaRa.Content.TorchModes.Enabled = Bind(SecCraft, "Timed torches per light", false,
                "Use while holding the alternate place key on a timed fire any player built, outside wards that keep you out, chooses when that one burns: always, at night or in the dark. Off: every timed fire follows Timed torches. This is a server setting.");
        }

        /// <summary>Binds buying several at traders; the key is the one TraderLots, the pilots and the overlap list name.</summary>
        private void BindPackTraderLots()
        {
            CysaRa.Content.TraderLots.Enabled = Own(Config.Bind(SecQoL, "Buy several at traders", false,
                "At a trader, Shift and click the buy button buys five and Ctrl and click up to twenty, stopping when the coins run out. A plain click buys one, as in the game. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the aim trajectory; "Aim trajectory" is the key the player option list names.</summary>
        private void BindPackTrajectory()
        {
            CysaRa.Content.Trajectory.Allowed = Bind(SecCombat, "Aim trajectory allowed", false,
                "Players may turn on Aim trajectory. Off: nobody sees the arc. This is a server setting.");
            CysaRa.Content.Trajectory.Shown = Own(Config.Bind(SecCombat, "Aim trajectory", false,
                "While you draw a bow or hold a loaded crossbow, an arc shows where the shot flies and a mark where it lands, longer as your Hunting skill grows while Hunting skill is on. Needs Aim trajectory allowed. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the transmog wardrobe, beside Transmog, which it needs.</summary>
        private void BindPackTransmogWardrobe()
        {
            CysaRa.Content.TransmogWardrobe.Enabled = Bind("9 - Crafting and inventory", "Transmog wardrobe", false,
                "Adds a wardrobe you can build to choose and save outfit looks for helmet, chest, legs and cape. Needs Transmog. This is a server setting.");
        }

        /// <summary>
        /// Binds the trophy bait; "Trophy bait at a fire" is the key HookGate names. Readers hold
        /// the failure to 0 to 90 percent and the frenzy to 0 to 50, and take 25 and 10 when unbound.
        /// </summary>
        private void BindPackTrophyBait()
        {
            CysaRa.Content.TrophyBait.Enabled = Bind(SecWorld, "Trophy bait at a fire", false,
                "A trophy burnt at a lit fire in the land its kind lives in calls that kind: a few moments later some of them come out 18 to 26 metres from the fire to hunt you. This is a server setting.");
            CysaRa.Content.TrophyBait.FailChance = Range(SecWorld, "Trophy bait fail chance", 25f, 0f, 90f,
                "The chance in a hundred that nothing answers a burnt trophy. Needs Trophy bait at a fire. This is a server setting.");
            CysaRa.Content.TrophyBait.FrenzyChance = Range(SecWorld, "Trophy bait frenzy chance", 10f, 0f, 50f,
                "The chance in a hundred that the kind called comes in a frenzy. Needs Trophy bait at a fire. This is a server setting.");
        }

        /// <summary>Binds two handed weapons in one hand; the key is the one HookGate and the stance pilots name.</summary>
        private void BindPackTwoHandsAsOne()
        {
            CysaRa.Content.TwoHandsAsOne.Enabled = Bind(SecCombat, "Two handed weapons in one hand", false,
                "Greatswords, battleaxes, sledges and atgeirs become one-handed and swing like their one-handed kin, leaving the other hand free. Off: they take both hands, as in the game. This is a server setting.");
        }

        /// <summary>Binds keeping spawns out of wards; readers hold the margin to 0 to 100 metres.</summary>
        private void BindPackWardSpawns()
        {
            CysaRa.Content.WardSpawns.NoSpawns = Bind(SecWorld, "No spawns in active wards", false,
                "Creatures of the world's own spawning do not spawn inside an active ward, or within Ward spawn margin of it. Nests and other spawners, raids and other events still bring theirs. Off: creatures spawn as in the game. This is a server setting.");
            CysaRa.Content.WardSpawns.Margin = Range(SecWorld, "Ward spawn margin", 0f, 0f, CysaRa.Content.WardSpawns.MostMargin,
                "How many metres beyond a ward's own reach spawns are kept out too. Needs No spawns in active wards. This is a server setting.");
        }

        /// <summary>Binds waterproofing by using tar or resin, beside the Waterproof settings it needs.</summary>
        private void BindPackWaterproofing()
        {
            CysaRa.Content.Waterproofing.ByUsing = Bind(SecBuild, "Waterproof by using tar or resin", false,
                "Using tar or resin from the hotbar on a built piece waterproofs it, paid with that material only, never the other. Needs Waterproof pieces with tar or resin. This is a server setting.");
        }

        /// <summary>
        /// Binds the weapon stances; "Weapon stances", "Two hand grip damage" and "One hand grip
        /// damage" are the keys Step aside and the stance pilots name in "4 - Combat". Readers hold
        /// both factors to 0.5 to 2.
        /// </summary>
        private void BindPackWeaponStances()
        {
            CysaRa.Content.WeaponStances.Enabled = Bind(SecCombat, CysaRa.Content.WeaponStances.SettingName, false,
                "A one-handed weapon of a fitting skill can be held in both hands, and with Two handed weapons in one hand on a two-handed one in one, chosen with the stance key and remembered for each weapon; a stowed shield is carried on the back. Needs Weapon stance key set, as it is empty at first. Off: weapons are held as made. This is a server setting.");
            CysaRa.Content.WeaponStances.TwoHandDamage = Range(SecCombat, "Two hand grip damage", 1.5f,
                CysaRa.Content.WeaponStances.Least, CysaRa.Content.WeaponStances.Most,
                "The damage of a one-handed weapon held in both hands, as a multiplier. Needs Weapon stances. This is a server setting.");
            CysaRa.Content.WeaponStances.OneHandDamage = Range(SecCombat, "One hand grip damage", 0.75f,
                CysaRa.Content.WeaponStances.Least, CysaRa.Content.WeaponStances.Most,
                "The damage of a two-handed weapon held in one hand, as a multiplier. Needs Weapon stances and Two handed weapons in one hand. This is a server setting.");
            CysaRa.Content.WeaponStances.Key = Config.Bind(SecCombat, "Weapon stance key", KeyboardShortcut.Empty,
                "Press it with a weapon in hand to change the grip it is held in. Empty changes no grip. Needs Weapon stances.");
        }

        /// <summary>Binds the weather forecast; the key is the one Step aside and the player option list name.</summary>
        private void BindPackWeatherForecast()
        {
            CysaRa.Content.WeatherForecast.Enabled = Own(Config.Bind(SecQoL, "Weather forecast", false,
                "Shows what weather comes next and when, worked out from the game's own rolls, with a warning when a storm or a blizzard is close. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the whetstones; readers hold both factors to 0.25 to 3 and take 1 when unbound.</summary>
        private void BindPackWhetstones()
        {
            CysaRa.Content.Whetstones.Enabled = Bind(SecCombat, "Whetstones", false,
                "Adds craftable whetstones: use one standing still with a melee weapon in hand to sharpen it, and the honed edge adds damage for a number of hits and a while. This is a server setting.");
            CysaRa.Content.Whetstones.EdgeStrength = Range(SecCombat, "Whetstone edge strength", 1f, 0.25f, 3f,
                "How much damage a honed edge adds, as a multiplier: 1 is as made. Needs Whetstones. This is a server setting.");
            CysaRa.Content.Whetstones.EdgeLength = Range(SecCombat, "Whetstone edge length", 1f, 0.25f, 3f,
                "How many hits and how long a honed edge lasts, as a multiplier: 1 is as made. Needs Whetstones. This is a server setting.");
        }

        /// <summary>Binds the white winters; the key is the one the winter pilots name.</summary>
        private void BindPackWhiteWinter()
        {
            CysaRa.Content.WhiteWinter.Enabled = Bind(SecWorld, "White winters", false,
                "In winter, building pieces out in the open, outside the Ashlands and the sea, keep their snow and the ground turns towards the mountains' white, all put back when winter ends. Needs Seasons. This is a server setting.");
        }

        /// <summary>Binds saying which mod added a thing; the key is the one HookGate, the pilots and the player option list name.</summary>
        private void BindPackWhoAddedThis()
        {
            CysaRa.Content.WhoAddedThis.Enabled = Own(Config.Bind(SecQoL, "Say which mod added a thing", false,
                "Item tooltips say which mod added the item. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the baby dragons; the key is the one the dragon pilots name.</summary>
        private void BindPackWildDragonBabies()
        {
            CysaRa.Content.WildDragonBabies.Enabled = Bind("0 - Features", "Baby dragons", false,
                "Wild dragon eggs hatch into whelps that can be tamed and raised, one kind for each wild dragon. Needs Wild dragons. This is a server setting.");
        }

        /// <summary>Binds the pack dragon bodies; the key is the one the dragon pilots name.</summary>
        private void BindPackWildDragonPack()
        {
            CysaRa.Content.WildDragonPack.Enabled = Bind("0 - Features", "Pack dragons", false,
                "Dresses the wild dragons and their young in the bodies of the dragon pack, fitted to the dragon's length. Off: they keep Moder's look. Needs Wild dragons. This is a server setting.");
        }

        /// <summary>Binds the wild dragons; the key is the one the pilots and Odin's wake list name.</summary>
        private void BindPackWildDragons()
        {
            CysaRa.Content.WildDragons.Enabled = Bind("0 - Features", "Wild dragons", false,
                "Six kinds of wild dragon roam the world, one for each land from the Black Forest to the Ashlands, each with its own loot and an element (two share fire), each let loose when the boss of the land before it falls. Off: no wild dragons. This is a server setting.");
        }

        /// <summary>Binds wild creatures earning stars; the key is the one the pilots name.</summary>
        private void BindPackWildStars()
        {
            CysaRa.Content.WildStars.Enabled = Bind(SecWorld, "Wild creatures earn stars", false,
                "A wild creature other than a boss that kills a player, a tame or a companion earns a star, up to two, and players near are told. Off: creatures keep the stars they spawned with. This is a server setting.");
        }

        /// <summary>Binds the work area markers; the key is the one HookGate names.</summary>
        private void BindPackWorkAreas()
        {
            CysaRa.Content.WorkAreas.Allowed = Bind(SecContent, "Work area markers", false,
                "Players can build work area markers, a post with a banner or a carved stone, with a kind, a reach and a name, and send companions and tames to work or stay there. Sending companions needs Companions. This is a server setting.");
        }

        /// <summary>Binds where the world grid lines up, beside the World grid settings.</summary>
        private void BindPackWorldGrid()
        {
            CysaRa.Content.WorldGrid.GridMode = Own(Config.Bind(SecBuild, "World grid mode", "World", new ConfigDescription(
                "Where the building grid lines up: World on world zero, Nearest piece on the closest piece so a run already started is picked up, or Crop rows along the rows being planted. Needs World grid enabled. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("World", "Nearest piece", "Crop rows"))), "World");
        }

        /// <summary>Binds the world ping; "Pings on the compass" is the key the pilots name.</summary>
        private void BindPackWorldPing()
        {
            CysaRa.Content.WorldPing.Key = Config.Bind(SecQoL, "World ping key", KeyboardShortcut.Empty,
                "Press it to ping the spot under your crosshair in the world for those Map pings lets see it, with the game's own yellow ping, naming the creature there if there is one. Empty sends no pings.");
            CysaRa.Content.WorldPing.OnCompass = Config.Bind(SecQoL, "Pings on the compass", false,
                "Pings from players show on the compass too. Needs Compass.");
        }

        /// <summary>Binds the pregeneration's frame budget; readers hold it to 2 to 50 milliseconds and take 8 when unbound.</summary>
        private void BindPackWorldPregen()
        {
            CysaRa.Content.WorldPregen.Budget = Range(SecWorld, "World pregeneration milliseconds a frame", 8, 2, 50,
                "How many milliseconds of each frame the server spends making the zones ahead of time while a world pregeneration runs. More finishes sooner, less keeps the server smoother. This is a server setting.");
        }

        /// <summary>Binds the world resource amounts; the key is the one WorldResources names and the pilots set.</summary>
        private void BindPackWorldResources()
        {
            CysaRa.Content.WorldResources.Amounts = Bind(SecWorld, CysaRa.Content.WorldResources.SettingName, "",
                "How much of each resource the world scatters over new land, as a comma list of name=factor, like Flint=2, Raspberry bush=0.5; the name can be the prefab or the name shown. 0 leaves that one out. Empty changes nothing. This is a server setting.");
        }

        /// <summary>Binds the world spawn rate; the key is the one the pilots name, and readers hold it to 0.1 to 5.</summary>
        private void BindPackWorldSpawnRate()
        {
            CysaRa.Content.WorldSpawnRate.Rate = Range(SecWorld, "World spawn rate multiplier", 1f, 0.1f, 5f,
                "How often wild creatures spawn, as a multiplier: 2 spawns twice as often, 0.5 half as often. Raids keep their own pace. 1 is the game's own. This is a server setting.");
        }

        /// <summary>Binds the worn paths; "Worn paths" is the key the pilots name, and readers hold the speed to 0.1 to 10.</summary>
        private void BindPackWornPaths()
        {
            CysaRa.Content.WornPaths.Enabled = Bind(SecWorld, "Worn paths", false,
                "Ground walked often enough wears into a path painted on the ground, plainer and wider the more feet go over it, and the server keeps it for the world. It never touches water, the Ashlands or ground already cultivated or paved. This is a server setting.");
            CysaRa.Content.WornPaths.Speed = Range(SecWorld, "Worn paths speed", 1f, 0.1f, 10f,
                "How fast walked ground wears into a path, as a multiplier: 1 is as made. Needs Worn paths. This is a server setting.");
            CysaRa.Content.WornPaths.Cap = Bind(SecWorld, "Worn paths most patches", 2000,
                "The most patches of ground that may wear through in a world. 0 lets no new path wear through. Needs Worn paths. This is a server setting.");
        }

        /// <summary>Binds the Yule decorations; the key is the one HookGate and the Yule pilot name.</summary>
        private void BindPackYulePieces()
        {
            CysaRa.Content.YulePieces.Enabled = Bind(SecBuild, "Yule decorations", false,
                "Adds six Yule decorations to the hammer, among them a wreath that hangs on walls and a tree that gives comfort. Off: they are not in the hammer. This is a server setting.");
        }

        /// <summary>Binds Load only what you use and Leave switched off features unhooked, with the section and keys HookGate names.</summary>
        private void BindPackHookGate()
        {
            CysaRa.HookGate.Setting = Bind(CysaRa.HookGate.Section, CysaRa.HookGate.Key, false,
                "Legendary looks load the first time one is needed instead of all at the start; that part is read as the game starts, from that game's own value, so a server's value does not change it. With Leave switched off features unhooked, parts of CysaRa whose feature is off stay out of the game, and switching this off while playing brings them back in. This is a server setting.");
            CysaRa.HookGate.LeaveOut = Bind(CysaRa.HookGate.Section, CysaRa.HookGate.LeaveOutKey, false,
                "Parts of CysaRa whose feature is switched off wait outside the game and hook in when it is switched on, and a part whose feature has been off for a while is taken out again. Needs Load only what you use. This is a server setting.");
        }

        /// <summary>Binds the food decay curve; the key is the one Step aside and the overlap list name ("2 - Player/Food decay curve").</summary>
        private void BindPackFoodCurve()
        {
            CysaRa.Patches.FoodCurvePatches.Curve = Choice(SecPlayer, "Food decay curve", "Vanilla", new[] { "Vanilla", "Gentle", "Flat" },
                "How food wears off: Vanilla as in the game, Gentle keeps more of its strength until late, Flat keeps it at full until it runs out. This is a server setting.");
        }

        /// <summary>Binds server-only mode, with the section and key ServerOnlyMode names.</summary>
        private void BindPackServerOnlyMode()
        {
            CysaRa.ServerOnlyMode.Setting = Bind(CysaRa.ServerOnlyMode.Section, CysaRa.ServerOnlyMode.Key, false,
                "Holds every setting that only works when every player has CysaRa at the game's own value, and leaves the ones that work from the server alone, so players without the mod, on console or PC, can join. This is a server setting.");
        }
    }
}
