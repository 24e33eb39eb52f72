// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 6).
using BepInEx;
using BepInEx.Configuration;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks6()
        {
            // Each call assigns only fields of the class it names. The calls run in alphabetical
            // order of class name. BepInEx finds a saved value by its section and key strings, so
            // a renamed key or section starts again from its default, and the old entry stays in
            // the file.
            BindPackRingBattery();
            BindPackRingOath();
            BindPackRingTutorial();
            BindPackRoofPieces();
            BindPackRuneHearth();
            BindPackSagaBook();
            BindPackSagaBounties();
            BindPackSagaDeeds();
            BindPackSailingWind();
            BindPackSeaAltar();
            BindPackSeaOre();
            BindPackSeaTime();
            BindPackSeaTopo();
            BindPackSeasonIce();
            BindPackSeasons();
            BindPackSeedBed();
            BindPackServerCharacters();
            BindPackSettingActions();
            BindPackSettlementSiege();
            BindPackSharedMeal();
            BindPackShelter();
            BindPackShieldBash();
            BindPackShipAnchor();
            BindPackShipArms();
            BindPackShipCombat();
            BindPackShipHandling();
            BindPackShipHull();
            BindPackShipKit();
            BindPackShipLamp();
            BindPackShipPlanks();
            BindPackShipPlatform();
            BindPackShipyard();
            BindPackSiegeScale();
            BindPackSieges();
            BindPackSkillGates();
            BindPackSkillGrowth();
            BindPackSkillTuning();
            BindPackSneakDamage();
            BindPackSpawnHint();
            BindPackSpawnerTiming();
            BindPackSpearsForward();
            BindPackSpellMarks();
            BindPackStationAutomation();
            BindPackStationCapacity();
        }

        /// <summary>Binds the ring battery; readers hold the levels per charge to 1 to 10 and take 5 when unbound.</summary>
        private void BindPackRingBattery()
        {
            // The section here is the literal "0 - Features" rather than a Sec field. The default
            // false keeps the battery out of the world until the entry is turned on.
            CysaRa.Content.RingBattery.Enabled = Bind("0 - Features", "Ring batteries", false,
                "Adds the ring battery, a stone made at the forge that stores Lantern Ring charge and pours it back into the ring you wear. Needs Lantern Ring. This is a server setting.");
            // An int default and int bounds make this a whole-number setting. By the description's
            // rule, a level 7 ring falls in 6 to 10 and fills two charges at 5. At 10 the same
            // ring fills one. At 1 each level holds its own charge, so level 7 fills seven.
            CysaRa.Content.RingBattery.LevelsPerCharge = Range(SecWorld, "Ring battery levels per charge", 5, 1, 10,
                "A ring battery holds one full ring charge for every this many levels of the ring: at 5, a ring of level 1 to 5 fills one charge and 6 to 10 two. Needs Ring batteries and Lantern Ring. This is a server setting.");
        }

        /// <summary>
        /// Binds the ring oath. "Ring oath" is the key its pilot names in "0 - Features" and
        /// "Oath microphone sensitivity" the one PersonalChoice names. Readers hold the minutes
        /// to 1 to 30, the drain cut to 0 to 50, the power up to 0 to 25, the shout bonus to 0
        /// to 1 and the sensitivity to -70 to -20 dB.
        /// </summary>
        private void BindPackRingOath()
        {
            // The four ring oath numbers below are bound whether or not this switch is on. Their
            // values therefore sit in the config file even while the oath is off.
            CysaRa.Content.RingOath.Enabled = Bind("0 - Features", "Ring oath", false,
                "At a rune hearth you can swear the ring oath, four lines spoken into your microphone; once sworn, your ring drains less charge for a while. Needs Lantern Ring, and Proximity voice with your own Voice microphone on to speak the lines. This is a server setting.");
            // Range is called with both int and float literals in this file, so the literal types
            // choose the kind of setting. The f suffixes on the default and both bounds make this
            // a float. At the default 10, a bond sworn now lasts ten minutes. The bounds allow one
            // minute up to half an hour.
            CysaRa.Content.RingOath.Minutes = Range(SecWorld, "Ring oath minutes", 10f, 1f, 30f,
                "How many minutes the bond of a sworn ring oath lasts. Needs Ring oath and Lantern Ring, and Proximity voice with Voice microphone on. This is a server setting.");
            // Percent less drain: at the default 30, a ring that would drain 10 charge drains 7
            // while bound. At the upper bound 50 it drains 5, and at 0 the oath leaves drain as it
            // is.
            CysaRa.Content.RingOath.DrainCut = Range(SecWorld, "Ring oath drain cut", 30f, 0f, 50f,
                "How many percent less charge a ring drains while its bearer is bound by the oath. Needs Ring oath and Lantern Ring, and Lantern Ring flight or Lantern Ring powers, and Proximity voice with Voice microphone on. This is a server setting.");
            // The shout bonus works on top of this value. At the default 10 with shout bonus 1, a
            // fully loud oath reaches 15 percent more damage, because half of 10 is added again.
            // With shout bonus 0 it stays at 10.
            CysaRa.Content.RingOath.PowerUp = Range(SecWorld, "Ring oath power up", 10f, 0f, 25f,
                "How many percent more damage ring powers do while their bearer is bound by the oath, before Ring oath shout bonus adds up to half as much again for a loud oath. Needs Ring oath, Lantern Ring and Lantern Ring powers, and Proximity voice with Voice microphone on. This is a server setting.");
            // The default sits at the top of its own range, so a loud oath counts fully unless the
            // setting is lowered.
            CysaRa.Content.RingOath.ShoutBonus = Range(SecWorld, "Ring oath shout bonus", 1f, 0f, 1f,
                "How much a loudly spoken oath adds to its power up, from 0, where loudness counts for nothing, to 1, where a shouted oath adds up to half as much again. Needs Ring oath, Lantern Ring and Lantern Ring powers, and Proximity voice with Voice microphone on to speak the oath. This is a server setting.");
            // This is not bound through Range. BepInEx's own AcceptableValueRange keeps the value
            // within -70 to -20. The default -45 is passed twice, to Config.Bind and to Own, and
            // the shown calls keep both the same. A lower value such as -60 lets a quieter voice
            // count than -45 does.
            CysaRa.Content.RingOath.Sensitivity = Own(Config.Bind(SecQoL, "Oath microphone sensitivity", -45f, new ConfigDescription(
                "The level, in dB, your voice must reach to count as speaking a line of the ring oath; lower hears a quieter voice. A noisy room raises it on its own. Needs Ring oath and Lantern Ring, and Proximity voice with Voice microphone on. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(-70f, -20f))), -45f);
        }

        /// <summary>Binds the Lantern Ring walkthrough under RingTutorial.SettingKey; its pilot expects it on.</summary>
        private void BindPackRingTutorial()
        {
            // The key comes from RingTutorial.SettingKey rather than a literal, so the string
            // lives in one place. The default is true, so the walkthrough plays unless the player
            // turns it off. This is bound with Config.Bind directly, with neither Bind nor Own.
            CysaRa.Content.RingTutorial.Wanted = Config.Bind(SecQoL, CysaRa.Content.RingTutorial.SettingKey, true,
                "The first time you wear a Lantern Ring, a walkthrough of the ring plays. Off skips it. Needs Lantern Ring.");
        }

        /// <summary>Binds the roof pieces; the key is the one the pilots name in "3 - Building".</summary>
        private void BindPackRoofPieces()
        {
            // The section is SecBuild. The key string must stay the one the pilots look up, or
            // they read a different entry.
            CysaRa.Content.RoofPieces.Enabled = Bind(SecBuild, "Flat and small roof pieces", false,
                "Adds roof pieces made from the game's roofs: flat roofs with trims for their edges, half and quarter roofs at a share of the cost, and untarred darkwood roofs. This is a server setting.");
        }

        /// <summary>Binds the rune hearth; readers hold the time to 1 to 60 seconds and take 5 when unbound.</summary>
        private void BindPackRuneHearth()
        {
            // A float in seconds, 5 by default. Going by the description, a ring at half charge
            // takes 2.5 seconds to top up at the default. At the upper bound of 60, the same half
            // takes 30 seconds.
            CysaRa.Content.RuneHearth.Seconds = Range(SecWorld, "Rune hearth fill seconds", 5f, 1f, 60f,
                "How many seconds the rune hearth takes to fill an empty Lantern Ring; topping up takes its share of that. Needs Lantern Ring. This is a server setting.");
        }

        /// <summary>Binds the Saga Book; the key is the one Step aside and the pilots name ("0 - Features/Saga Book").</summary>
        private void BindPackSagaBook()
        {
            // Bounties and Deeds, bound further down, name this switch in their descriptions,
            // though each is bound as its own entry.
            CysaRa.Content.SagaBook.Enabled = Bind("0 - Features", "Saga Book", false,
                "Adds the Saga Book, one panel that reads back the creatures, items, lands, bosses and skills your character has met, and your deeds with Deeds on, and holds the bounties with Bounties on. This is a server setting.");
            // KeyboardShortcut.Empty as the default means no key opens the book until a player
            // sets one. Its description carries no server wording, unlike the switch above it.
            CysaRa.Content.SagaBook.Key = Config.Bind(SecQoL, "Saga Book key", KeyboardShortcut.Empty,
                "Opens and closes the Saga Book. Empty leaves the book to the boards that open it. Needs Saga Book.");
        }

        /// <summary>
        /// Binds the bounties; "Bounties" is the key HookGate hooks the bounty board to. Readers
        /// hold the reward strength to 0 to 5, the creature strength to 0.5 to 5, the time limit to
        /// 10 to 240 minutes (45 when unbound) and the cooldown to 0 to 240 minutes (10 when unbound).
        /// </summary>
        private void BindPackSagaBounties()
        {
            // The section is SecWorld even though the feature belongs to the Saga Book, which sits
            // in "0 - Features". The key string "Bounties" must match what the bounty board hooks
            // look up.
            CysaRa.Content.SagaBounties.Enabled = Bind(SecWorld, "Bounties", false,
                "The Hearthguard post bounties on a board: take one, a pin marks where the beast roams, and it walks into the world when you come near. Needs Saga Book. This is a server setting.");
            // Coins scale directly. A bounty listing 100 coins pays 300 at 3 and 0 at 0. The
            // description makes a Megin bounty's rune the one thing still given at 0.
            CysaRa.Content.SagaBounties.RewardStrength = Range(SecWorld, "Bounty reward strength", 1f, 0f, 5f,
                "How much a bounty pays: its coins are multiplied by it and its goods grow at half that rate; 1 pays as listed, 0 pays no coins, goods or gear, though a Megin bounty still gives its rune. Needs Bounties and Saga Book. This is a server setting.");
            // The lower bound is 0.5, not 0. Whatever the multiplier, the beast's health is held
            // between the creature's own health and 50 times it. For a creature with 100 health,
            // that means 100 to 5000.
            CysaRa.Content.SagaBounties.CreatureStrength = Range(SecWorld, "Bounty creature strength", 1f, 0.5f, 5f,
                "How much health a bounty's beast has, as a multiplier on its listed strength, held between the creature's own health and 50 times it. Needs Bounties and Saga Book. This is a server setting.");
            // An int in whole minutes, 45 by default. The bounds allow 10 minutes up to four
            // hours.
            CysaRa.Content.SagaBounties.TimeLimit = Range(SecWorld, "Bounty time limit minutes", 45, 10, 240,
                "How many minutes you have to take down a bounty's beast before the bounty runs out. Needs Bounties and Saga Book. This is a server setting.");
            // At the default 10, a finished bounty blocks the next for 10 minutes. A bounty given
            // up or run out blocks it for 5. At 0 there is no wait either way.
            CysaRa.Content.SagaBounties.Cooldown = Range(SecWorld, "Bounty cooldown minutes", 10, 0, 240,
                "How many minutes you wait after a bounty is done before taking the next; half as long after one given up or run out. Needs Bounties and Saga Book. This is a server setting.");
        }

        /// <summary>Binds the deeds; readers hold the reward strength to 0 to 5 and take 1 when unbound.</summary>
        private void BindPackSagaDeeds()
        {
            // Bound in SecWorld like Bounties. Its description names the Saga Book as the switch
            // this one depends on.
            CysaRa.Content.SagaDeeds.Enabled = Bind(SecWorld, "Deeds", false,
                "The Saga Book writes down the deeds your character does, from hunts to lands walked, paying a reward and telling of each the first time; deeds already done when a character's saga starts are written in without rewards. Needs Saga Book. This is a server setting.");
            // A multiplier on each thing a deed gives. A deed listing 10 items gives 20 at 2 and
            // none at 0, though the title is still earned.
            CysaRa.Content.SagaDeeds.RewardStrength = Range(SecWorld, "Deed reward strength", 1f, 0f, 5f,
                "How much a deed pays, as a multiplier on each thing it gives: 1 pays as listed, 0 pays nothing, though a deed's title is still earned. Needs Deeds and Saga Book. This is a server setting.");
        }
        /// <summary>
        /// Binds the sailing skill's hold on the wind. Readers hold the angle share to 0 to 1
        /// (0.5 when unbound) and the top speed share to 0 to 0.5 (0.1 when unbound).
        /// </summary>
        private void BindPackSailingWind()
        {
            // The section here and in every sailing entry below is the literal "10 - Sailing", not
            // a Sec field. Moving these entries means changing each literal.
            CysaRa.Content.SailingWind.Enabled = Bind("10 - Sailing", "Sailing wind handling", false,
                "As the captain's sailing skill grows, the sail pulls better with the wind at an awkward angle and pulls harder in any wind. Needs the Sailing skill: Sailing skill enabled, or New skills enabled with Sailing skill on. This is a server setting.");
            // A share from 0 to 1 of the pull lost to an awkward wind. If a bad angle costs 40
            // percent of the pull, a skill 100 captain wins back 20 points of it at 0.5 and all 40
            // at 1.
            CysaRa.Content.SailingWind.AngleShare = Range("10 - Sailing", "Sailing wind angle share", 0.5f, 0f, 1f,
                "How much of the pull lost to an awkward wind a captain of sailing skill 100 wins back, from 0, none, to 1, all of it. Lower levels win back their share of it. Needs Sailing wind handling and the Sailing skill: Sailing skill enabled, or New skills enabled with Sailing skill on. This is a server setting.");
            // A share of the sail's pull added at skill 100. At the default 0.1 the sail pulls 1.1
            // times as hard. At the upper bound 0.5 it pulls 1.5 times as hard.
            CysaRa.Content.SailingWind.TopSpeedPerLevel = Range("10 - Sailing", "Sailing wind top speed share", 0.1f, 0f, 0.5f,
                "How much harder the sail pulls under a captain of sailing skill 100, as a share of its pull: 0.1 is a tenth harder. Lower levels get their share of it. Needs Sailing wind handling and the Sailing skill. This is a server setting.");
        }

        /// <summary>Binds the kraken's altar, which also needs Living Water.</summary>
        private void BindPackSeaAltar()
        {
            // Off by default. The description ties the altar to Living Water and to Moder having
            // fallen before bait is accepted.
            CysaRa.Content.SeaAltar.Enabled = Bind("10 - Sailing", "Kraken altars", false,
                "Places the kraken's altar on the sea, a slab floating on the water: offer kraken bait at it once Moder is dead and the kraken rises. Needs Living Water. This is a server setting.");
        }

        /// <summary>Binds the ore on the sea floor; the key is the one the pilots name in "10 - Sailing".</summary>
        private void BindPackSeaOre()
        {
            // The key "Underwater ore" must stay as the pilots name it in "10 - Sailing". The ore
            // kinds follow bosses: copper and tin after Eikthyr, iron after the Elder, silver
            // after Moder.
            CysaRa.Content.SeaOre.Enabled = Bind("10 - Sailing", "Underwater ore", false,
                "Ore lies at spots on the sea floor, its kind set by how deep the water is, each kind once its boss has fallen (Eikthyr for copper and tin, the Elder for iron, Moder for silver), and comes back some days after it is taken. Needs Underwater world. This is a server setting.");
        }

        /// <summary>
        /// Binds the time at sea: "Sea gets busier" and "Sea hazards" are the keys the pilots name
        /// in "10 - Sailing". Readers hold the rates to 0 to 5 and take 1 when unbound.
        /// </summary>
        private void BindPackSeaTime()
        {
            // This switch and the one below are separate entries. Busier seas and hazards can be
            // turned on one without the other.
            CysaRa.Content.SeaTime.Busier = Bind("10 - Sailing", "Sea gets busier", false,
                "The longer a ship stays out on the open sea, the more it meets: sea events, shoals of fish and gulls come more often. Needs Living Water. This is a server setting.");
            // The four rate settings below act only on hazards. They are bound whatever this
            // switch holds.
            CysaRa.Content.SeaTime.Hazards = Bind("10 - Sailing", "Sea hazards", false,
                "Once Bonemass is dead, the longer a ship stays out on the open sea, the more hazards rise in deep water: big waves, drifting timber and ice, whirlpools and, after Moder, spouts in a storm. Needs Living Water. This is a server setting.");
            // A rate multiplier from 0 to 5. At 2 big waves rise twice as often, and at 0 none
            // rise.
            CysaRa.Content.SeaTime.WaveRate = Range("10 - Sailing", "Sea hazard wave rate", 1f, 0f, 5f,
                "How often big waves rise, as a multiplier: 1 is as made, 0 none. Needs Living Water and Sea hazards. This is a server setting.");
            // Bound like the wave rate. Spouts also need Moder dead and a storm, so a high rate
            // still gives none in calm weather.
            CysaRa.Content.SeaTime.SpoutRate = Range("10 - Sailing", "Sea hazard spout rate", 1f, 0f, 5f,
                "How often water spouts rise in a storm once Moder is dead, as a multiplier: 1 is as made, 0 none. Needs Living Water and Sea hazards. This is a server setting.");
            // A multiplier from 0 to 5 on how often whirlpools open. At 0.5 they open half as
            // often as made.
            CysaRa.Content.SeaTime.PoolRate = Range("10 - Sailing", "Sea hazard whirlpool rate", 1f, 0f, 5f,
                "How often whirlpools open, as a multiplier: 1 is as made, 0 none. Needs Living Water and Sea hazards. This is a server setting.");
            // One rate covers both drifting timber and ice. Which one turns up depends on the
            // water's cold, not on a separate setting.
            CysaRa.Content.SeaTime.DebrisRate = Range("10 - Sailing", "Sea hazard drift rate", 1f, 0f, 5f,
                "How often drifting timber, or ice in cold water, turns up, as a multiplier: 1 is as made, 0 none. Needs Living Water and Sea hazards. This is a server setting.");
        }

        /// <summary>Binds the sea depth map, a player option whose key the pilots and HookGate name ("2 - Player").</summary>
        private void BindPackSeaTopo()
        {
            // A player option bound with Config.Bind in SecPlayer and then passed to Own. The
            // default false is given to both. The description makes a connected server's value win
            // over the player's own.
            CysaRa.Content.SeaTopo.Enabled = Own(Config.Bind(SecPlayer, "Sea topo map", false,
                "Shades the sea on your map and minimap by how deep it is, in the parts you have explored. On a server that controls player options, the server's value is used while you are connected."), false);
            // Empty is the default. With no key set the shading never hides, so this key only adds
            // a way to toggle it.
            CysaRa.Content.SeaTopo.Key = Config.Bind(SecPlayer, "Sea topo map key", KeyboardShortcut.Empty,
                "Hides and shows the sea depth shading on the map. Empty leaves it always shown. Needs Sea topo map.");
        }

        /// <summary>Binds the winter lake ice; the key is the one the seasons pilot and HookGate name ("6 - World").</summary>
        private void BindPackSeasonIce()
        {
            // Off by default. The freezing covers shallow inland water near the player only. Sea
            // water and the cold and hot lands are left out.
            CysaRa.Content.SeasonIce.Enabled = Bind(SecWorld, "Lakes freeze in winter", false,
                "In winter, shallow inland water around you freezes over with ice you can walk on, away from the sea and the cold and hot lands; it melts in spring. Needs Seasons. This is a server setting.");
        }

        /// <summary>
        /// Binds the seasons. "Seasons" and "Torch keeps off the freeze" are the keys the pilots
        /// and OtherMods name in "6 - World"; "Show season on the HUD" and "Season position" are
        /// the ones PersonalChoice names. Readers hold the days to 1 to 1000 (10 when unbound) and
        /// the custom place to 0 to 1 of the screen.
        /// </summary>
        private void BindPackSeasons()
        {
            // Every Seasons entry below is bound whatever this switch holds. Turning Seasons on
            // brings in all the ones that default to true at once.
            CysaRa.Content.Seasons.Enabled = Bind(SecWorld, "Seasons", false,
                "The game's days are grouped into spring, summer, autumn and winter, which repeat; the other Seasons settings choose what each season changes. Off: no seasons, as in the game. This is a server setting.");
            // An int in in-game days per season. With four seasons, the default 10 makes a 40-day
            // year. The bounds run from a 4-day year at 1 to a 4000-day year at 1000.
            CysaRa.Content.Seasons.DaysPerSeason = Range(SecWorld, "Days per season", 10, 1, 1000,
                "How many in-game days each season lasts. Needs Seasons. This is a server setting.");
            // The default is Names[0] and the allowed values are Names itself, so the default is
            // always one of the choices. Reordering Names changes which season a new world starts
            // in.
            CysaRa.Content.Seasons.StartingSeason = Choice(SecWorld, "Starting season", CysaRa.Content.Seasons.Names[0], CysaRa.Content.Seasons.Names,
                "The season the world's first day falls in. Needs Seasons. This is a server setting.");
            // Defaults to true, so crops change with the seasons as soon as Seasons is on.
            CysaRa.Content.Seasons.Crops = Bind(SecWorld, "Seasons change crops", true,
                "Crops and everything else planted, saplings too, grow faster in summer and slower in autumn, and in winter a plant out in the cold rests and stops growing. Needs Seasons. This is a server setting.");
            // Defaults to true. Snow replaces rain only in a temperate winter; other lands keep
            // their weather.
            CysaRa.Content.Seasons.Weather = Bind(SecWorld, "Seasons change the weather", true,
                "The weather follows the season: more rain in spring and autumn, less in summer, and snow instead of rain in a temperate winter. Needs Seasons. This is a server setting.");
            // Defaults to true. Cold is milder than the freezing bound below, and these are
            // separate switches.
            CysaRa.Content.Seasons.Cold = Bind(SecWorld, "Winter is cold", true,
                "In winter the temperate lands are cold at night and while it snows. Needs Seasons. This is a server setting.");
            // Defaults to false, unlike the switches above, so freezing has to be chosen on its
            // own.
            CysaRa.Content.Seasons.Freezes = Bind(SecWorld, "Seasons bring freezing", false,
                "Out in the open, outside the Ashlands, it is freezing in the season set by Freezing season. Needs Seasons. This is a server setting.");
            // The three allowed words are the Seasons constants, with FreezeWinter as the default.
            // With 10-day seasons, the shoulders choice freezes about 3.3 days of autumn, all 10
            // of winter and about 3.3 of spring, close to 16.7 days in all.
            CysaRa.Content.Seasons.FreezingSeason = Choice(SecWorld, "Freezing season", CysaRa.Content.Seasons.FreezeWinter,
                new[] { CysaRa.Content.Seasons.FreezeWinter, CysaRa.Content.Seasons.FreezeShoulders, CysaRa.Content.Seasons.FreezeNights },
                "When Seasons bring freezing makes it freeze: all winter, from the last third of autumn to the first third of spring, or only on winter nights. Needs Seasons and Seasons bring freezing. This is a server setting.");
            // Only a torch in hand, or a burning hip lantern while Hip lantern is on, counts. The
            // freeze is turned into cold, not removed.
            CysaRa.Content.Seasons.TorchWarms = Bind(SecWorld, "Torch keeps off the freeze", false,
                "A torch in your hand, or a burning hip lantern while Hip lantern is on, turns the seasons' freezing into mere cold for you. Needs Seasons and Seasons bring freezing. This is a server setting.");
            // Defaults to true, so grass colours change as soon as Seasons is on.
            CysaRa.Content.Seasons.GrassColours = Bind(SecWorld, "Seasons colour the grass", true,
                "The grass takes the colour of the season, turning golden in autumn and pale in winter. Needs Seasons. This is a server setting.");
            // A separate entry from grass, so trees and grass can be coloured one without the
            // other.
            CysaRa.Content.Seasons.TreeColours = Bind(SecWorld, "Seasons colour the trees", true,
                "The leaves of trees take the colour of the season. Needs Seasons. This is a server setting.");
            // Defaults to true. The Ashlands are left out, so plants there still grow back in
            // winter.
            CysaRa.Content.Seasons.Pickables = Bind(SecWorld, "Seasons stop berries and mushrooms in winter", true,
                "In winter, berry bushes and mushrooms outside the Ashlands do not grow back. Needs Seasons. This is a server setting.");
            // Wrapped in Own with the default true passed twice. A server that controls player
            // options can switch the readout off for everyone connected.
            CysaRa.Content.Seasons.ShowOnHud = Own(Config.Bind(SecQoL, "Show season on the HUD", true,
                "Shows the season and the days left in it on your screen while Seasons are on. On a server that controls player options, the server's value is used while you are connected."), true);
            // BepInEx's AcceptableValueList allows only the three words. A value outside the list
            // is replaced by the list's first entry, "Top left", which is also the default given
            // to Own.
            CysaRa.Content.Seasons.HudPosition = Own(Config.Bind(SecQoL, "Season position", "Top left", new ConfigDescription(
                "Where the season readout sits: Top left with the other readouts, Bottom left, or Custom at the place set by Season position across and up. Needs Seasons and Show season on the HUD. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("Top left", "Bottom left", "Custom"))), "Top left");
            // A fraction of screen width that counts only when Season position is Custom. On a
            // 1920-pixel-wide screen, the default 0.1 places the readout 192 pixels from the left.
            // This entry is not wrapped in Own.
            CysaRa.Content.Seasons.HudAcross = Config.Bind(SecQoL, "Season position across", 0.1f, new ConfigDescription(
                "With Season position set to Custom, how far across the screen the season readout sits, from 0 at the left edge to 1 at the right. Needs Seasons and Show season on the HUD.",
                new AcceptableValueRange<float>(0f, 1f)));
            // A fraction of screen height measured from the bottom. The default 0.9 puts the
            // readout near the top. With 0.1 across, that is close to the top-left place.
            CysaRa.Content.Seasons.HudUp = Config.Bind(SecQoL, "Season position up", 0.9f, new ConfigDescription(
                "With Season position set to Custom, how far up the screen the season readout sits, from 0 at the bottom to 1 at the top. Needs Seasons and Show season on the HUD.",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>Binds the seed bed.</summary>
        private void BindPackSeedBed()
        {
            // In SecCraft, off by default. Its description keeps Seasons' winter rest even inside
            // a seed bed unless the bed is kept warm.
            CysaRa.Content.SeedBed.Enabled = Bind(SecCraft, "Seed beds", false,
                "Adds the seed bed to the hammer, a bed of wood and stone: a crop planted in it grows without tilled ground, sun, the right land or warmth, though Seasons still rest it in winter unless it is kept warm. This is a server setting.");
        }

        /// <summary>Binds the characters kept on a dedicated server; the keys are the ones Step aside names ("6 - World").</summary>
        private void BindPackServerCharacters()
        {
            // Both server character entries sit in SecWorld. Their key strings must stay the ones
            // Step aside names.
            CysaRa.Content.ServerCharacters.Keep = Bind(SecWorld, "Server keeps characters", false,
                "A dedicated server keeps each player's character and hands it back when they join, and play there is never saved to the player's own files; on a first join the player brings their own character unless Server characters start fresh is on. This is a server setting.");
            // Counts only for a player the server has no character for yet. Later joins use the
            // kept character either way.
            CysaRa.Content.ServerCharacters.StartFresh = Bind(SecWorld, "Server characters start fresh", false,
                "A player the server keeps no character for yet starts with a new one rather than bringing their own. Needs Server keeps characters. This is a server setting.");
        }

        /// <summary>Binds the list of settings the radial menu's buttons may change on a server.</summary>
        private void BindPackSettingActions()
        {
            // A string setting, empty by default, so no button may change server settings for
            // anyone but an admin. For example, "6 - World/Seasons; Sea gets busier" allows one
            // entry by section and key, and one by bare key.
            CysaRa.Content.SettingActions.AllowedSettings = Bind(SecQoL, "Radial menu allowed settings", "",
                "The server settings a radial menu button may ask the server to flip or step, split by commas or semicolons, each as Section/Key or a bare key. The server still makes the change only for an admin, who needs no list, and refuses everyone else. Empty lets none through. This is a server setting.");
        }

        /// <summary>
        /// Binds the settlement sieges; "Settlement assaults" and "Village raids" are the keys
        /// OtherMods names in "4 - Combat". Readers hold the cooldown to 5 to 1440 minutes (60
        /// when unbound) and the shares to 0 to 100.
        /// </summary>
        private void BindPackSettlementSiege()
        {
            // Off by default. The description lists four other switches this needs, none of which
            // is read here.
            CysaRa.Content.SettlementSiege.Assaults = Bind(SecCombat, "Settlement assaults", false,
                "A player sworn to one side can sound a war horn at a village held by another to start an assault, and the village's defenders come out in three waves. Needs Village oaths, Upgraded sieges, Village and NPC factions. This is a server setting.");
            // An int in minutes of world time, counted from the war horn, with 60 as the default.
            // The upper bound 1440 is a full day.
            CysaRa.Content.SettlementSiege.CooldownMinutes = Range(SecCombat, "Settlement assault cooldown minutes", 60, 5, 1440,
                "How many minutes of world time a village rests, counted from the war horn that starts an assault, before it can be called on again. Needs Settlement assaults, Village oaths, Upgraded sieges, Village and NPC factions. This is a server setting.");
            // Chances in a hundred, 0 by default, so no village starts ashen. At 50, about half
            // the eligible villages may start held, before each kind's own share is applied.
            CysaRa.Content.SettlementSiege.AshenShare = Range(SecCombat, "Villages that start ashen", 0, 0, 100,
                "How many villages of the later lands in a hundred may start held by the Ashen, to be taken back by assault; each kind of them takes its own share of it, from three in ten to all. 0 starts none so. Needs Settlement assaults, Village oaths, Upgraded sieges, Village, NPC factions and Villages in every biome. This is a server setting.");
            // Raids stay off unless both this switch is on and the chance below is above 0. The
            // chance starts at 0.
            CysaRa.Content.SettlementSiege.Raids = Bind(SecCombat, "Village raids", false,
                "Raiders can fall on a village the Hearthguard hold while a player not sworn to the raiders is near, at the odds of Village raid chance. Needs Village, NPC factions, Upgraded sieges and Village raid chance above 0, as it is 0 at first. This is a server setting.");
            // A daily roll per village in a hundred. At 20 a village has a one in five chance each
            // day. A running war's raids do not depend on this value; they come at no less than
            // even odds.
            CysaRa.Content.SettlementSiege.RaidChance = Range(SecCombat, "Village raid chance", 0, 0, 100,
                "The chance in a hundred, rolled at most once a day for each village the first clan holds, that it is raided while a defender is near; a running war's raids come at no less than even odds. 0 raids none but those. The daily roll needs Village raids, Village, NPC factions and Upgraded sieges. This is a server setting.");
        }

        /// <summary>Binds shared meals; the key is the one HookGate names.</summary>
        private void BindPackSharedMeal()
        {
            // In SecPlayer. If foods have 10 and 20 minutes left and a new one of 30 is eaten, the
            // 60 minutes are shared out to 20 each.
            CysaRa.Content.SharedMeal.Enabled = Bind(SecPlayer, "Your food runs out together", false,
                "When you eat while other foods are still running down, the time left in all of them is shared out evenly, so they run out at the same moment. This is a server setting.");
        }

        /// <summary>Binds the cover rules; "Item stands take any item" is the key the pilots and HookGate name ("3 - Building").</summary>
        private void BindPackShelter()
        {
            // Both shelter rules sit in SecBuild as separate entries. Only "Item stands take any
            // item" is named elsewhere.
            CysaRa.Content.Shelter.FloorsAreRoofs = Bind(SecBuild, "Floors count as a roof", false,
                "Anything solid overhead counts as a roof, built or not, such as a floor, a deck or an overhanging rock: a spot under it keeps the rain off, gives shelter and lets a crafting station work. This is a server setting.");
            // Only stands that players build are affected. Stands in the world's own places keep
            // the game's rule.
            CysaRa.Content.Shelter.StandsTakeAnything = Bind(SecBuild, "Item stands take any item", false,
                "Item stands that players build take any item, not only the ones the game lets hang on them; stands in the world's own places keep the game's rule. This is a server setting.");
        }

        /// <summary>
        /// Binds the tower shield bash; the keys are the ones OtherMods and the importer name in
        /// "4 - Combat". Readers hold the damage to 0.25 to 3.
        /// </summary>
        private void BindPackShieldBash()
        {
            // Off by default. A foe run by another player's game takes the hit and the push but
            // not the slow.
            CysaRa.Content.ShieldBash.Enabled = Bind(SecCombat, "Tower shield bash", false,
                "Attacking while blocking with a tower shield bashes instead: a blunt hit on every foe in a short arc ahead that pushes them back and slows them a moment; in multiplayer, a foe another player's game runs is not slowed. This is a server setting.");
            // A multiplier on the base hit the description sets out. At the bounds a bash hits
            // from a quarter to three times that base.
            CysaRa.Content.ShieldBash.Damage = Range(SecCombat, "Tower shield bash damage", 1f, 0.25f, 3f,
                "How hard a shield bash hits, as a multiplier on a quarter of your armour and the shield's block power added together. Needs Tower shield bash. This is a server setting.");
        }
        /// <summary>Binds the ship anchor and its key.</summary>
        private void BindPackShipAnchor()
        {
            // The switch and the key below are both needed. The switch is off and the key empty by
            // default, so the anchor does nothing until both are set.
            CysaRa.Content.ShipAnchor.Enabled = Bind("10 - Sailing", "Ship anchor", false,
                "The anchor key drops a ship's anchor, holding her to the spot where it went down, and weighs it again. Needs Ship anchor key set, as it is empty at first. This is a server setting.");
            // Bound with Config.Bind directly in "10 - Sailing". The entry is not a server
            // setting, so each player picks their own key.
            CysaRa.Content.ShipAnchor.Key = Config.Bind("10 - Sailing", "Ship anchor key", KeyboardShortcut.Empty,
                "Drops or weighs the anchor of the ship you steer or stand on. Empty turns the key off. Needs Ship anchor.");
        }

        /// <summary>
        /// Binds the ship weapons; "Viking ship weapons" is the key the pilots and HookGate name
        /// in "10 - Sailing".
        /// </summary>
        private void BindPackShipArms()
        {
            // The harpoon and sling also need Sea combat to fire. The war horn does not, so with
            // this on and Sea combat off only the horn works.
            CysaRa.Content.ShipArms.Enabled = Bind("10 - Sailing", "Viking ship weapons", false,
                "Ships from the shipyard can carry weapons: a harpoon on a line that hooks a creature or another ship it hits within 40 metres, a sling that lobs clay pots that burn where they break, and a war horn that spurs every player aboard and the companions following them. Their hits spare tames and players, but a pot that breaks on another ship leaves fires on her deck that burn whoever stands in them, tames and players too. Needs Shipyard, and Sea combat to fire the harpoon and sling. This is a server setting.");
            // Empty by default. Until a key is set the line cannot be wound in by key.
            CysaRa.Content.ShipArms.ReelKey = Config.Bind("10 - Sailing", "Harpoon reel key", KeyboardShortcut.Empty,
                "Winds a hooked harpoon line in, or holds it. Empty turns the key off. Needs Viking ship weapons, Shipyard and Sea combat.");
            // Empty by default. Jump still cuts the line, so leaving this empty never traps a
            // player on a line.
            CysaRa.Content.ShipArms.CutKey = Config.Bind("10 - Sailing", "Harpoon cut key", KeyboardShortcut.Empty,
                "Cuts a harpoon line; jump cuts it too. Empty leaves only jump. Needs Viking ship weapons, Shipyard and Sea combat.");
        }

        /// <summary>Binds sea combat; the key is the one the pilots and HookGate name in "10 - Sailing".</summary>
        private void BindPackShipCombat()
        {
            // A single switch for ballistae, hooks, plank, the Viking weapons' firing and the
            // repair kit. None of these have separate switches here.
            CysaRa.Content.ShipCombat.Enabled = Bind("10 - Sailing", "Sea combat", false,
                "Ballistae on the rail of a ship from the shipyard can be manned and fired, her boarding hooks thrown to pull another ship alongside and her plank lowered, the harpoon and sling of Viking ship weapons fired, and a ship repair kit made at the workbench patches a hull out at sea. This is a server setting.");
        }

        /// <summary>
        /// Binds ship handling; "Ship handling" and "Battle oars" are the keys the pilots and
        /// HookGate name in "10 - Sailing". Readers hold the rudder to 1 to 3, the steering speed
        /// to 0 to 4, the sail quickness and keel grip to 1 to 4 and the oar strength to 0 to 3.
        /// </summary>
        private void BindPackShipHandling()
        {
            // Every handling number below is bound whether or not this switch is on, and each
            // works only while it is on.
            CysaRa.Content.ShipHandling.Enabled = Bind("10 - Sailing", "Ship handling", false,
                "Ships keep going the way they are pointed: the rudder bites harder, sails fill quicker, the keel holds against drifting sideways, and the kind of boat counts, as does the helmsman's Sailing skill while that skill is on (Sailing skill enabled, or New skills enabled with Sailing skill). Off: ships handle as in the game. This is a server setting.");
            // A multiplier from 1 to 3 on the game's turn rate. At the default 1.5 a turn that
            // takes 10 seconds takes about 6.7. The lower bound 1 is the game's own.
            CysaRa.Content.ShipHandling.Rudder = Range("10 - Sailing", "Ship rudder", 1.5f, 1f, 3f,
                "How quickly a ship comes round at full rudder, as a multiplier on the game's turn: 1.5 turns half again as fast. Needs Ship handling. This is a server setting.");
            // A floor on the speed used for steering. At 1.5, a ship moving 0.5 metres a second
            // steers as if at 1.5. A ship at 3 steers by its true 3. At 0 the floor is gone.
            CysaRa.Content.ShipHandling.SteeringSpeed = Range("10 - Sailing", "Ship steering speed", 1.5f, 0f, 4f,
                "With a speed set, the rudder steers as though the ship moved at least this many metres a second, so a slow ship still answers the helm. 0 steers by the true speed alone. Needs Ship handling. This is a server setting.");
            // A multiplier from 1 to 4. At the default 2, a sail that takes 4 seconds to fill
            // takes 2.
            CysaRa.Content.ShipHandling.SailQuickness = Range("10 - Sailing", "Ship sail quickness", 2f, 1f, 4f,
                "How much faster sails fill and drop, as a multiplier: 1 is the game's own. Needs Ship handling. This is a server setting.");
            // A multiplier from 1 to 4. At 1 the keel holds as in the game; at the default 2 it
            // holds twice as hard.
            CysaRa.Content.ShipHandling.KeelGrip = Range("10 - Sailing", "Ship keel grip", 2f, 1f, 4f,
                "How hard the keel holds against drifting sideways, as a multiplier on the game's own: 1 is the game's. Needs Ship handling. This is a server setting.");
            // A separate switch under Ship handling. OarStrength below works only with both on.
            CysaRa.Content.ShipHandling.BattleOars = Bind("10 - Sailing", "Battle oars", false,
                "The crew rows: a ship gets more push astern and at slow speed and a forward push at half speed, more with Shipyard seats and for a helmsman skilled in Sailing (Sailing skill enabled, or New skills enabled with Sailing skill). Needs Ship handling. This is a server setting.");
            // At 0 the oars add nothing even with Battle oars on. At 2 the push astern and at slow
            // speed grows with it. The half-speed forward push stays below that push astern.
            CysaRa.Content.ShipHandling.OarStrength = Range("10 - Sailing", "Battle oar strength", 1f, 0f, 3f,
                "How hard the battle oars row: the ship's push astern and at slow speed grows with it, and at half speed they add a forward push that stays below that push astern. 0 adds no rowing. Needs Ship handling and Battle oars. This is a server setting.");
        }

        /// <summary>
        /// Binds the hull's toughness and its bar; "Ship health bar" is the key PersonalChoice
        /// names. Readers hold the toughness to 0.25 to 4.
        /// </summary>
        private void BindPackShipHull()
        {
            // Every hit is divided by this. A 100-point hit does 50 at 2, 25 at the upper bound 4
            // and 400 at the lower bound 0.25.
            CysaRa.Content.ShipHull.Toughness = Range("10 - Sailing", "Ship toughness", 1f, 0.25f, 4f,
                "How many times over a ship's hull holds against a hit: every hit on a ship is divided by it, so 2 halves the damage and 1 is the game's own. This is a server setting.");
            // A player option in "10 - Sailing", wrapped in Own with false passed twice. A server
            // that controls player options decides it while connected.
            CysaRa.Content.ShipHull.Shown = Own(Config.Bind("10 - Sailing", "Ship health bar", false,
                "Shows the health of the ship you are on in a bar on your screen, and ships show their damage as worn boards and holes. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds the longship upgrades; "Longship upgrades", "Longship upgrade cost", "Longship
        /// shield colours" and "Surtling boost" are the keys the pilots name in "10 - Sailing".
        /// Readers hold the cost to 0 to 3, the boost seconds to 30 to 1800 (300 when unbound) and
        /// the boost strength to 0.1 to 2 (0.5 when unbound).
        /// </summary>
        private void BindPackShipKit()
        {
            // Its description says materials paid come back in crates when the ship is lost or
            // taken apart. CostScale below sets how much is paid.
            CysaRa.Content.ShipKit.Enabled = Bind("10 - Sailing", "Longship upgrades", false,
                "A plain longship can be fitted with parts, such as a mast that lowers, a lantern, new sails, a tent, shields, a hold and a brazier, paid in materials and gated by the Sailing skill while that skill is on. What was paid comes back in crates when the ship is lost or taken apart. This is a server setting.");
            // At 1.5 an upgrade listing 10 wood costs 15. At 0 it is free.
            CysaRa.Content.ShipKit.CostScale = Range("10 - Sailing", "Longship upgrade cost", 1f, 0f, 3f,
                "What longship upgrades cost, as a multiplier on their materials: 1 is as listed, 0 makes them free. Needs Longship upgrades. This is a server setting.");
            // A separate switch that counts only with Longship upgrades on.
            CysaRa.Content.ShipKit.ShieldPaint = Bind("10 - Sailing", "Longship shield colours", false,
                "The shields fitted to a longship can be painted in a choice of colour schemes. Needs Longship upgrades. This is a server setting.");
            // The boost switch and its key are separate entries. The key is empty by default, so
            // the boost cannot be switched on until a player sets one.
            CysaRa.Content.ShipKit.BoostEnabled = Bind("10 - Sailing", "Surtling boost", false,
                "A ship you steer can burn surtling cores, from a fitted longship's brazier or else from her hold, to drive her on, switched on and off with Surtling boost key, which has no key until you set one. This is a server setting.");
            // A float in seconds per core at full sail, 300 by default. With the Sailing skill it
            // can stretch up to half again, 450 at the default. Slower sail settings burn a core
            // more slowly.
            CysaRa.Content.ShipKit.BoostSeconds = Range("10 - Sailing", "Surtling boost seconds", 300f, 30f, 1800f,
                "How many seconds one surtling core burns in the boost at full sail (slower settings burn it more slowly), up to half again as long with the Sailing skill (Sailing skill enabled, or New skills enabled with Sailing skill). Needs Surtling boost. This is a server setting.");
            // A share of the sail's pull. At the default 0.5 the boost adds half the sail's pull;
            // at 2 it adds twice that pull.
            CysaRa.Content.ShipKit.BoostStrength = Range("10 - Sailing", "Surtling boost strength", 0.5f, 0.1f, 2f,
                "How hard the boost drives the ship, as a share of its sail's pull. Needs Surtling boost. This is a server setting.");
            // Bound directly with Config.Bind and not marked a server setting, so each player
            // chooses it. Empty leaves the boost unable to be switched.
            CysaRa.Content.ShipKit.BoostKeyEntry = Config.Bind("10 - Sailing", "Surtling boost key", KeyboardShortcut.Empty,
                "Turns the surtling boost of the ship you steer on and off. Empty turns the key off. Needs Surtling boost.");
        }

        /// <summary>Binds the ship lamp piece.</summary>
        private void BindPackShipLamp()
        {
            // In SecBuild, not "10 - Sailing", since the lamp is a hammer piece rather than a ship
            // setting.
            CysaRa.Content.ShipLamp.Enabled = Bind(SecBuild, "Ship lamp", false,
                "Adds the ship lamp to the hammer: a smaller copy of the dvergr lantern pole with a warmer light, built at the workbench. This is a server setting.");
        }

        /// <summary>Binds the plank by plank wear of fitted hulls.</summary>
        private void BindPackShipPlanks()
        {
            // Needs Shipyard ships. Leaks from holes in the lower half stop at a quarter of
            // health, so a leak alone never sinks her below that.
            CysaRa.Content.ShipPlanks.Enabled = Bind("10 - Sailing", "Ship hull planks", false,
                "A ship from the shipyard wears plank by plank: holes slow her under sail, those in the lower half of her sides leak her health down to a quarter, and a repair, or wood and resin in her hold when she is fitted with Stores, mend them. Needs Shipyard. This is a server setting.");
        }

        /// <summary>
        /// Binds building on ships; readers hold the limit to 1 to 100 pieces and take 40 when
        /// unbound. ShipPlatform.On is false in the code for now, so the switch only records the wish.
        /// </summary>
        private void BindPackShipPlatform()
        {
            // Both entries are bound so their values stay in the file, whatever ShipPlatform.On
            // holds.
            CysaRa.Content.ShipPlatform.Enabled = Bind("10 - Sailing", "Build on ships", false,
                "Does nothing in this version, where building on ships is switched off in the code: turning it on only writes a warning to the log, and pieces already fixed to a deck stay where they stand. This is a server setting.");
            // An int from 1 to 100 with 40 as the default.
            CysaRa.Content.ShipPlatform.Limit = Range("10 - Sailing", "Build on ships piece limit", 40, 1, 100,
                "The most building pieces one ship would carry; it changes nothing in this version, where Build on ships is switched off in the code. This is a server setting.");
        }

        /// <summary>
        /// Binds the shipyard; "Shipyard" and "Shipyard cost" are the keys the pilots and HookGate
        /// name in "10 - Sailing". Readers hold the cost to 0 to 3.
        /// </summary>
        private void BindPackShipyard()
        {
            // The switch and cost are the keys the pilots and HookGate name. Ship parts' speed and
            // toughness come from the design, not from this file.
            CysaRa.Content.Shipyard.Enabled = Bind("10 - Sailing", "Shipyard", false,
                "Adds a shipwright's yard where you design a ship part by part, lay its hull down in stages and launch it. The parts chosen set how fast she sails, turns and rows and how much damage she can take. This is a server setting.");
            // Like Longship upgrade cost, a multiplier on materials. A part listing 20 wood costs
            // 40 at 2 and nothing at 0.
            CysaRa.Content.Shipyard.CostScale = Range("10 - Sailing", "Shipyard cost", 1f, 0f, 3f,
                "What the shipyard's ship parts cost, as a multiplier on their materials: 1 is as listed, 0 makes them free. Needs Shipyard. This is a server setting.");
        }
        /// <summary>
        /// Binds the sieges that follow a base's threat. Readers hold the strength to 0.25 to 2
        /// and the cap to 1 to 3, and take 1 and 2 when unbound.
        /// </summary>
        private void BindPackSiegeScale()
        {
            // Every siege scale entry sits in SecCombat. The threat tier is built from wealth,
            // size, bosses, fame and head count.
            CysaRa.Content.SiegeScale.Enabled = Bind(SecCombat, "Sieges follow your base", false,
                "A raid on a base comes as hard as the base draws it: its wealth, size, the bosses beaten, the fame of those who live there and how many they are raise its tier, which brings more raiders with more stars, escorts (with NPC factions on) and, at the top, a warlord. Needs Upgraded sieges. This is a server setting.");
            // A float from 0.25 to 2. Above 1, only raider numbers and escorts grow, never stars.
            // Below 1 the tier adds less of everything.
            CysaRa.Content.SiegeScale.Strength = Range(SecCombat, "Siege threat strength", 1f, 0.25f, 2f,
                "How much a base's threat tier adds to its raids, as a multiplier: 1 is as made, and above 1 only the numbers and, with NPC factions on, the escorts grow, not the stars. Needs Sieges follow your base and Upgraded sieges. This is a server setting.");
            // A cap on how far the tier can multiply raider numbers. At the default 2, a raid of 6
            // grows to at most 12. At 3 it can reach 18.
            CysaRa.Content.SiegeScale.Cap = Range(SecCombat, "Siege threat most raiders", 2f, 1f, 3f,
                "The most a base's threat tier multiplies the number of raiders by. Needs Sieges follow your base and Upgraded sieges. This is a server setting.");
            // Off by default, and needs four other switches. Tribute is paid in a village or
            // through Diplomacy.
            CysaRa.Content.SiegeScale.EnvyEnabled = Bind(SecCombat, "Siege envy", false,
                "The factions grow envious of a hoard past what they tolerate: your standing with them falls and their raids turn on you, unless you pay them tribute in one of their villages with Village on, or through Diplomacy with it on. Needs Upgraded sieges, Sieges follow your base, NPC factions and Faction fame. This is a server setting.");
        }

        /// <summary>
        /// Binds the upgraded sieges; "Upgraded sieges" is the key OtherMods names in "0 - Features".
        /// Readers hold the multipliers to 0.25 to 5 (the chance to 0 to 5), the check minutes to 0
        /// to 240, the warning to 0 to 120 seconds and the shrine rest to 1 to 240 minutes (20
        /// when unbound). The rewards are the words SiegeWatch.Reward reads.
        /// </summary>
        private void BindPackSieges()
        {
            // The switch sits in "0 - Features" while every siege number below sits in SecCombat.
            // All of them are bound whatever the switch holds.
            CysaRa.Content.Sieges.Enabled = Bind("0 - Features", "Upgraded sieges", false,
                "The raids the game sends on bases can be made harder and longer with the Siege settings, and the sieges CysaRa adds can come. Steps aside while Custom Raids is loaded. This is a server setting.");
            // A multiplier on how many of each raider kind may gather at once. A kind the game
            // caps at 4 may reach 6 at 1.5.
            CysaRa.Content.Sieges.Strength = Range(SecCombat, "Siege strength", 1f, 0.25f, 5f,
                "How many raiders of each kind may gather at once, as a multiplier: 1 is the game's own. Needs Upgraded sieges. This is a server setting.");
            // A multiplier on how often new raiders come in. At 2 they come twice as often; at 0.5
            // half as often.
            CysaRa.Content.Sieges.Waves = Range(SecCombat, "Siege waves", 1f, 0.25f, 5f,
                "How quickly new raiders are brought in, as a multiplier: 2 brings them twice as often, 1 is the game's own. Needs Upgraded sieges. This is a server setting.");
            // Stretches only the fighting part. At 2 a 3-minute fight lasts 6, while the warning
            // before it keeps its length.
            CysaRa.Content.Sieges.Length = Range(SecCombat, "Siege length", 1f, 0.25f, 5f,
                "How long the fighting part of a raid lasts, as a multiplier; the warning before it stays as it is. 1 is the game's own. Needs Upgraded sieges. This is a server setting.");
            // Each of the game's own bosses beaten adds 12 percent to strength and length.
            // CysaRa's own bosses add nothing.
            CysaRa.Content.Sieges.GrowWithWorld = Bind(SecCombat, "Sieges grow with the world", false,
                "Raids grow in strength and length by 12 percent for each of the game's own bosses the world has beaten; CysaRa's bosses do not count. Needs Upgraded sieges. This is a server setting.");
            // An int in minutes. At 0 the game's own interval stays; at 30 a roll comes every 30
            // minutes.
            CysaRa.Content.Sieges.CheckMinutes = Range(SecCombat, "Siege check minutes", 0, 0, 240,
                "Every this many minutes the game rolls whether a raid comes. 0 keeps the game's own interval. Needs Upgraded sieges. This is a server setting.");
            // A multiplier on the game's chance, held to at most 100 percent. A 40 percent chance
            // becomes 80 at 2 and is held to 100 at 3. Raids with their own timers ignore it.
            CysaRa.Content.Sieges.Chance = Range(SecCombat, "Siege chance", 1f, 0f, 5f,
                "The chance of a raid at each roll, as a multiplier on the game's own chance, held to at most 100 percent. 0 brings none at the rolls; raids with a timer of their own, such as the equinox and Yule of Seasonal sieges or timed ones in the Siege book, keep their own chance. Needs Upgraded sieges. This is a server setting.");
            // Added before the fight, so the fighting time is unchanged. At 30 a rolled raid gives
            // half a minute of warning.
            CysaRa.Content.Sieges.WarningSeconds = Range(SecCombat, "Siege warning seconds", 0, 0, 120,
                "How many seconds of warning come before a raid the game rolls, added before the fight so the fighting time stays the same. 0 gives no extra warning. Needs Upgraded sieges. This is a server setting.");
            // Reads both a shared file and a per-world file, cysara-sieges-<world>.json. A
            // template is written only the first time the shared one is missing.
            CysaRa.Content.Sieges.Book = Bind(SecCombat, "Siege book", false,
                "Reads the raids from cysara-sieges.json beside the other CysaRa configs, writing a template of it the first time, and from cysara-sieges-<world>.json for one world, where raids can be changed, added or switched off by name. Needs Upgraded sieges. This is a server setting.");
            // A string split by commas or semicolons. Empty switches no raid off. Names must match
            // the raids' names to take effect.
            CysaRa.Content.Sieges.Disabled = Bind(SecCombat, "Sieges switched off", "",
                "The raids, by name, that never come, split by commas or semicolons. Empty switches none off. Needs Upgraded sieges. This is a server setting.");
            // Adds one raid, the Ashen Host's siege. It does not change the existing raids.
            CysaRa.Content.Sieges.FactionSieges = Bind(SecCombat, "Faction sieges", false,
                "Adds the Ashen Host's siege to the raids. Needs Upgraded sieges. This is a server setting.");
            // Adds the wolves, the equinox and Yule. The equinox and Yule keep their own chance,
            // not Siege chance.
            CysaRa.Content.Sieges.SeasonalSieges = Bind(SecCombat, "Seasonal sieges", false,
                "Adds the seasonal raids: the wolves, the equinox and Yule. Needs Upgraded sieges. This is a server setting.");
            // With scoring on, a score under 40 loses the siege. A war horn shrine challenge
            // ignores the score: it is held while anyone defends and at most one raider stands.
            CysaRa.Content.Sieges.Scoring = Bind(SecCombat, "Siege scoring", false,
                "A siege is scored from its defenders, wards, guards, villagers, kills and the raiders left standing, and only a score of 40 or more holds it. Off: a siege is held while anyone still defends. Either way a war horn shrine challenge is held while anyone defends and at most one raider stands. Needs Upgraded sieges. This is a server setting.");
            // The four words are written here as literals and are the same words SiegeWatch.Reward
            // reads. A word changed here must change there too. "Off" is the default.
            CysaRa.Content.Sieges.Rewards = Choice(SecCombat, "Siege rewards", "Off", new[] { "Off", "Chest", "Rarity drops", "Chest and rarity drops" },
                "What a held siege gives: nothing, a chest of loot, rarity gear dropped where it was held, or both; a war horn shrine challenge always gives both. Rarity drops need Loot rarity and Loot rarity rewards. Needs Upgraded sieges. This is a server setting.");
            // Off by default, and bound separately from the siege switch. The shrine builds a
            // challenge siege of a chosen level next to itself.
            CysaRa.Content.Sieges.Shrine = Bind(SecCombat, "War horn shrine", false,
                "Adds a war horn shrine to build, which starts a challenge siege of a chosen level next to it. Needs Upgraded sieges. Steps aside while Valheim Fortress is loaded. This is a server setting.");
            // An int in minutes, 20 by default. The bounds allow 1 minute up to 4 hours between
            // soundings of one shrine.
            CysaRa.Content.Sieges.ShrineCooldown = Range(SecCombat, "War horn shrine rest minutes", 20, 1, 240,
                "How many minutes a war horn shrine rests before it can be sounded again. Needs War horn shrine and Upgraded sieges. This is a server setting.");
        }

        /// <summary>Binds the skill gates; the words are SkillGates.Off, Gentle and Strict, and any other word counts as Off.</summary>
        private void BindPackSkillGates()
        {
            // The allowed words are the SkillGates constants, with Off as the default. Under
            // Gentle, a 40-damage blow below the gate lands for 10. Under Strict it does not land
            // at all.
            CysaRa.Content.SkillGates.Mode = Choice(SecPlayer, "Skill gates", CysaRa.Content.SkillGates.Off,
                new[] { CysaRa.Content.SkillGates.Off, CysaRa.Content.SkillGates.Gentle, CysaRa.Content.SkillGates.Strict },
                "Whether ore rocks, trees and seeds need a skill level: below it, Gentle lets a pickaxe or axe blow land for a quarter of its damage, and Strict refuses the blow and the planting. Off: no gates, as in the game. This is a server setting.");
        }

        /// <summary>
        /// Binds smart skill gain and the professions; "Professions" is the key Step aside names
        /// in "0 - Features". Readers hold the slots to 1 to 20 (2 when unbound) and the cap to 0
        /// to 100 (30 when unbound).
        /// </summary>
        private void BindPackSkillGrowth()
        {
            // Its description gives fixed rates: twice as fast back toward a skill's best. No
            // number here tunes them.
            CysaRa.Content.SkillGrowth.SmartGain = Bind(SecPlayer, "Smart skill gain", false,
                "A skill that has fallen below its best climbs back twice as fast, a weapon skill that lags behind your best weapon catches up faster, and being rested adds a little more. This is a server setting.");
            // Sits in "0 - Features" while slots, skills and cap sit in SecPlayer. All four are
            // bound whatever the switch holds.
            CysaRa.Content.SkillGrowth.Professions = Bind("0 - Features", "Professions", false,
                "The skills listed in Profession skills rise freely up to the profession cap. Past it, a character takes a skill up as a profession while they have free slots; once the slots are full, the other listed skills stop at the cap. This is a server setting.");
            // An int from 1 to 20. With the default 2 and three listed skills, the first two taken
            // past the cap become professions, and the third stops at the cap.
            CysaRa.Content.SkillGrowth.ProfessionSlots = Range(SecPlayer, "Profession slots", 2, 1, 20,
                "How many professions one character can take up. Needs Professions. This is a server setting.");
            // A string split by commas or semicolons, empty by default. With none listed,
            // Professions changes no skill.
            CysaRa.Content.SkillGrowth.ProfessionSkills = Bind(SecPlayer, "Profession skills", "",
                "The skills that are professions, by name, split by commas or semicolons, like Cooking, Farming. Empty lists none. Needs Professions. This is a server setting.");
            // An int from 0 to 100 with 30 as the default. At 0 a listed skill does not rise at
            // all unless taken up. At 100 no listed skill is ever stopped.
            CysaRa.Content.SkillGrowth.ProfessionCap = Range(SecPlayer, "Profession cap", 30, 0, 100,
                "The level a listed skill stops at unless the character has taken it up as a profession. Needs Professions. This is a server setting.");
        }

        /// <summary>
        /// Binds the tuning of every skill effect. Each is a multiplier held to 0 to
        /// SkillTuning.Most (3), taking 1 when unbound, and multiplies with New skill strength and,
        /// for an effect, with its skill's own setting.
        /// </summary>
        private void BindPackSkillTuning()
        {
            // Each call in this method writes 0f and 3f as literal bounds, matching the 3 of
            // SkillTuning.Most. At 2, a piece that gives 10 stone at 1 gives 20 instead of 15. A
            // rock that breaks whole is never raised.
            CysaRa.Content.SkillTuning.Mining = Range(SecPlayer, "Mining skill strength", 1f, 0f, 3f,
                "How strong the Mining skill's effect is: at skill 100 and 1, your hits on rocks and deposits that break away piece by piece give half as much again of what they chiefly drop, stone as well as ore; a lone rock that breaks whole in one go is not raised. 1 is as made, 0 turns it off, 3 is the most. Needs Mining skill and New skills enabled. This is a server setting.");
            // A parent multiplier over both Foraging effects. At 2 here and 0.5 on a child, that
            // child ends at 1 overall.
            CysaRa.Content.SkillTuning.Foraging = Range(SecPlayer, "Foraging skill strength", 1f, 0f, 3f,
                "How strong the Foraging skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Foraging skill and New skills enabled. This is a server setting.");
            // The chance of an extra pick scales. One in two at 1 becomes certain at 2.
            CysaRa.Content.SkillTuning.ForagingPick = Range(SecPlayer, "Foraging skill extra pick strength", 1f, 0f, 3f,
                "How strong the Foraging skill's extra picks are: at skill 100 and 1, a pick has a one in two chance of giving as much again. 1 is as made, 0 turns it off, 3 is the most. Needs Foraging skill and New skills enabled. This is a server setting.");
            // Half the time at 1, so 50 percent sooner. At 1.5 it reaches 75 percent, and above
            // that the three-quarters limit holds.
            CysaRa.Content.SkillTuning.ForagingRegrow = Range(SecPlayer, "Foraging skill regrow strength", 1f, 0f, 3f,
                "How strong the Foraging skill's quicker regrowth is: at skill 100 and 1, what you pick grows back in half the time, at most three quarters sooner. 1 is as made, 0 turns it off, 3 is the most. Needs Foraging skill and New skills enabled. This is a server setting.");
            // Scales the sail, sight, handling and wind effects. It does not scale the longer burn
            // of surtling cores.
            CysaRa.Content.SkillTuning.Sailing = Range(SecPlayer, "Sailing skill strength", 1f, 0f, 3f,
                "How strong the Sailing skill's sail, sight, handling and wind effects are: the helmsman's stronger sail with New skills enabled and Sailing skill on, wider sight at sea with Sailing skill enabled, quicker turning and rowing with Ship handling (rowing with Battle oars too), and Sailing wind handling all scale by it. 1 is as made, 0 turns these off, 3 is the most; the longer burn of Surtling boost cores does not scale by it. This is a server setting.");
            // At skill 100, carry grows by 100 at 1 and by 200 at 2. The portal toll cut still
            // stops at half.
            CysaRa.Content.SkillTuning.Packhorse = Range(SecPlayer, "Packhorse skill strength", 1f, 0f, 3f,
                "How strong the Packhorse skill's effects are: at skill 100 and 1, you carry 100 more, mounts carry more with Mounts on, carts pull lighter with Carts are lighter for a strong back, and a Portal toll is cut by up to half. 1 is as made, 0 turns it off, 3 is the most. Needs Packhorse skill and New skills enabled. This is a server setting.");
            // Twice the breath is already the most at 1. Higher settings up to 3 give no more,
            // while lower ones give less.
            CysaRa.Content.SkillTuning.Breathing = Range(SecPlayer, "Breathing skill strength", 1f, 0f, 3f,
                "How strong the Breathing skill's effect is: at skill 100 and 1, your breath under water lasts twice as long, which is also the most. 1 is as made, 0 turns it off, 3 is the most. Needs Breath holding skill, New skills enabled and Underwater diving. This is a server setting.");
            // A parent multiplier over each Farming effect setting below, multiplied in with each
            // one.
            CysaRa.Content.SkillTuning.Farming = Range(SecPlayer, "Farming skill strength", 1f, 0f, 3f,
                "How strong the Farming skill's effects are, as a multiplier on each of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Farming skill. This is a server setting.");
            // The chance of one more crop at skill 100: one in four at 1, one in two at 2, three
            // in four at 3.
            CysaRa.Content.SkillTuning.FarmingCrop = Range(SecPlayer, "Farming skill extra crop strength", 1f, 0f, 3f,
                "How strong the Farming skill's bigger harvest is: at skill 100 and 1, a picked crop has a one in four chance of giving one more. 1 is as made, 0 turns it off, 3 is the most. Needs Farming skill. This is a server setting.");
            CysaRa.Content.SkillTuning.FarmingStamina = Range(SecPlayer, "Farming skill stamina strength", 1f, 0f, 3f,
                "Meant to set how strong the Farming skill's stamina saving is: at skill 100 and 1, farming work would cost a quarter less stamina, at most three quarters less; only the farming guide card reads it, so it has no effect. 1 is as made, 3 is the most. This is a server setting.");
            CysaRa.Content.SkillTuning.FarmingRows = Range(SecPlayer, "Farming skill rows strength", 1f, 0f, 3f,
                "Meant to set how strong the Farming skill's rows are: at skill 100 and 1, you would plant two rows at once; only the farming guide card reads it, so it has no effect. 1 is as made, 3 is the most. This is a server setting.");
            // Reach at skill 100: a 10-metre bulk harvest reaches 15 metres at 1 and 20 at 2.
            CysaRa.Content.SkillTuning.FarmingReach = Range(SecPlayer, "Farming skill reach strength", 1f, 0f, 3f,
                "How strong the Farming skill's reach is: at skill 100 and 1, a bulk harvest reaches half again as far. Needs Farming skill and Bulk harvest. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
            // A quarter less growing time at 1 and three quarters less at 3. With Farming at 3
            // too, 225 percent would follow, so the nine-tenths limit holds.
            CysaRa.Content.SkillTuning.FarmingGrowth = Range(SecPlayer, "Farming skill growth strength", 1f, 0f, 3f,
                "How strong the Farming skill's quicker growth is: at skill 100 and 1, what you plant takes a quarter less time to grow, at most nine tenths less. 1 is as made, 0 turns it off, 3 is the most. Needs Farming skill. This is a server setting.");
            // A parent multiplier over each Cooking effect setting below.
            CysaRa.Content.SkillTuning.Cooking = Range(SecPlayer, "Cooking skill strength", 1f, 0f, 3f,
                "How strong the Cooking skill's effects are, as a multiplier on each of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill bonuses. This is a server setting.");
            // At skill 100 and 1, a dish giving 40 health gives 50. At 2 it gives 60.
            CysaRa.Content.SkillTuning.CookingStats = Range(SecPlayer, "Cooking skill food stats strength", 1f, 0f, 3f,
                "How strong the Cooking skill's richer food is: at your Cooking skill 100 and 1, any cooked dish you eat gives a quarter more health, stamina and eitr. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill bonuses. This is a server setting.");
            // Healing half again as fast at 1 and twice as fast at 2, for any cooked dish eaten.
            CysaRa.Content.SkillTuning.CookingRegen = Range(SecPlayer, "Cooking skill food regeneration strength", 1f, 0f, 3f,
                "How strong the Cooking skill's better healing is: at your Cooking skill 100 and 1, any cooked dish you eat heals half again as fast. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill bonuses. This is a server setting.");
            // A fifth longer at 1, so a 25-minute meal lasts 30. At 3 it lasts 40.
            CysaRa.Content.SkillTuning.CookingLength = Range(SecPlayer, "Cooking skill food length strength", 1f, 0f, 3f,
                "How strong the Cooking skill's longer meals are: at your Cooking skill 100 and 1, any cooked dish you eat lasts a fifth longer. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill bonuses. This is a server setting.");
            // Twice as fast at 1, so a 40-minute brew takes 20. This needs Cooking skill brewing
            // as well as the bonuses.
            CysaRa.Content.SkillTuning.CookingBrewSpeed = Range(SecPlayer, "Cooking skill brewing speed strength", 1f, 0f, 3f,
                "How strong the Cooking skill's quicker brewing is: at skill 100 and 1, your fermenters work twice as fast. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill brewing and Cooking skill bonuses. This is a server setting.");
            // Half as much again at 1, so a fermenter giving 6 gives 9. At 2 it gives 12.
            CysaRa.Content.SkillTuning.CookingBrewYield = Range(SecPlayer, "Cooking skill brewing yield strength", 1f, 0f, 3f,
                "How strong the Cooking skill's bigger brews are: at skill 100 and 1, a fermenter gives half as much again. 1 is as made, 0 turns it off, 3 is the most. Needs Cooking skill brewing and Cooking skill bonuses. This is a server setting.");
            // A parent multiplier over each Ranching effect setting below.
            CysaRa.Content.SkillTuning.Ranching = Range(SecPlayer, "Ranching skill strength", 1f, 0f, 3f,
                "How strong the Ranching skill's effects are, as a multiplier on each of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Ranching skill. This is a server setting.");
            // Twice as fast at 1 for creatures near the rancher. At 0 taming runs at the game's
            // pace.
            CysaRa.Content.SkillTuning.RanchingTaming = Range(SecPlayer, "Ranching skill taming strength", 1f, 0f, 3f,
                "How strong the Ranching skill's quicker taming is: at skill 100 and 1, creatures near you tame twice as fast. 1 is as made, 0 turns it off, 3 is the most. Needs Ranching skill. This is a server setting.");
            // Only stacking items grow. At 1, 4 leather become 6, and at 2 they become 8.
            CysaRa.Content.SkillTuning.RanchingYield = Range(SecPlayer, "Ranching skill yield strength", 1f, 0f, 3f,
                "How strong the Ranching skill's bigger yield is: at skill 100 and 1, tamed animals you kill drop half as much again of each stacking item. 1 is as made, 0 turns it off, 3 is the most. Needs Ranching skill. This is a server setting.");
            // Chest reach grows by half at 1. Feeders reach as far only where that passes Feeder
            // range.
            CysaRa.Content.SkillTuning.RanchingPantry = Range(SecPlayer, "Ranching skill pantry strength", 1f, 0f, 3f,
                "How strong the Ranching skill's pantry reach is: at skill 100 and 1, tames look for food in chests half again as far away, and in feeders as far as that only where it passes Feeder range. Needs Ranching skill, and Tames eat from nearby chests or Tame pen pieces. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
            // Four past the game's limit at 1, and eight past it at 2, for animals near a rancher.
            CysaRa.Content.SkillTuning.RanchingBreeding = Range(SecPlayer, "Ranching skill breeding strength", 1f, 0f, 3f,
                "How strong the Ranching skill's breeding is: at skill 100 and 1, animals near you breed until there are four more of them than the game's limit. 1 is as made, 0 turns it off, 3 is the most. Needs Ranching skill. This is a server setting.");
            // Also needs Tame skills. The speed-up applies only with a rancher near.
            CysaRa.Content.SkillTuning.RanchingTames = Range(SecPlayer, "Ranching skill tame growth strength", 1f, 0f, 3f,
                "How strong the Ranching skill's help to tames is: with a rancher near, tames raise their own skills faster by this much. 1 is as made, 0 turns it off, 3 is the most. Needs Ranching skill and Tame skills. This is a server setting.");
            // Scales each Lumberjacking effect and the wood builder companions leave. Saplings
            // replanted from felled trees keep their faster growth even at 0.
            CysaRa.Content.SkillTuning.Lumberjacking = Range(SecPlayer, "Lumberjacking skill strength", 1f, 0f, 3f,
                "How strong the Lumberjacking skill's effects are, as a multiplier on each of its effect settings and on how much less wood builder companions leave in chests while Builders load kilns is on. 1 is as made, 0 turns them off but for the faster growth of saplings replanted from felled trees, which needs Felled trees replant themselves and Farming skill, 3 is the most. Needs Lumberjacking. This is a server setting.");
            // Chops half again as hard at 1, so a 20-damage chop becomes 30. At 2 it becomes 40.
            CysaRa.Content.SkillTuning.LumberjackingChop = Range(SecPlayer, "Lumberjacking skill chop strength", 1f, 0f, 3f,
                "How strong the Lumberjacking skill's harder chops are: at skill 100 and 1, you hit trees half again as hard. 1 is as made, 0 turns it off, 3 is the most. Needs Lumberjacking. This is a server setting.");
            // A tree giving 10 wood gives 15 at 1 and 20 at 2.
            CysaRa.Content.SkillTuning.LumberjackingYield = Range(SecPlayer, "Lumberjacking skill yield strength", 1f, 0f, 3f,
                "How strong the Lumberjacking skill's bigger yield is: at skill 100 and 1, trees give half as much wood again. 1 is as made, 0 turns it off, 3 is the most. Needs Lumberjacking. This is a server setting.");
            // Half the hurt at 1. At 2 it would be all the hurt, so the nine-tenths limit holds.
            CysaRa.Content.SkillTuning.LumberjackingFalling = Range(SecPlayer, "Lumberjacking skill falling tree strength", 1f, 0f, 3f,
                "How strong the Lumberjacking skill's guard against falling trees is: at skill 100 and 1, a falling tree hurts you half as much, at most nine tenths less. 1 is as made, 0 turns it off, 3 is the most. Needs Lumberjacking. This is a server setting.");
            // A tenth faster at 1 and three tenths faster at 3, only while moving in forests.
            CysaRa.Content.SkillTuning.LumberjackingSpeed = Range(SecPlayer, "Lumberjacking skill forest speed strength", 1f, 0f, 3f,
                "How strong the Lumberjacking skill's ease in the woods is: at skill 100 and 1, you move a tenth faster in forests. 1 is as made, 0 turns it off, 3 is the most. Needs Lumberjacking. This is a server setting.");
            // A parent multiplier over each Building effect setting below.
            CysaRa.Content.SkillTuning.Building = Range(SecPlayer, "Building skill strength", 1f, 0f, 3f,
                "How strong the Building skill's effects are, as a multiplier on each of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Building skill. This is a server setting.");
            // A 400-health piece built at skill 100 gets 600 at 1 and 800 at 2.
            CysaRa.Content.SkillTuning.BuildingHealth = Range(SecPlayer, "Building skill piece health strength", 1f, 0f, 3f,
                "How strong the Building skill's sturdier pieces are: at skill 100 and 1, what you build has half as much health again. 1 is as made, 0 turns it off, 3 is the most. Needs Building skill. This is a server setting.");
            // A quarter less stamina at 1 and half at 2. At 3 it reaches three quarters, which is
            // also the limit.
            CysaRa.Content.SkillTuning.BuildingStamina = Range(SecPlayer, "Building skill stamina strength", 1f, 0f, 3f,
                "How strong the Building skill's stamina saving is: at skill 100 and 1, building costs a quarter less stamina, at most three quarters less. 1 is as made, 0 turns it off, 3 is the most. Needs Building skill. This is a server setting.");
            // Repair reach half again at 1, so 10 metres becomes 15.
            CysaRa.Content.SkillTuning.BuildingReach = Range(SecPlayer, "Building skill repair reach strength", 1f, 0f, 3f,
                "How strong the Building skill's repair reach is: at skill 100 and 1, you repair half again as far. 1 is as made, 0 turns it off, 3 is the most. Needs Building skill. This is a server setting.");
            // A parent multiplier over the two Tenacity settings below.
            CysaRa.Content.SkillTuning.Tenacity = Range(SecPlayer, "Tenacity skill strength", 1f, 0f, 3f,
                "How strong the Tenacity skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Tenacity skill. This is a server setting.");
            // 15 percent less damage at 1 and 45 at 3. With Tenacity at 2 as well, 90 would
            // follow, so the one-half limit holds.
            CysaRa.Content.SkillTuning.TenacityDamage = Range(SecPlayer, "Tenacity skill damage strength", 1f, 0f, 3f,
                "How strong the Tenacity skill's toughness is: at skill 100 and 1, you take 15 percent less damage, at most half. 1 is as made, 0 turns it off, 3 is the most. Needs Tenacity skill. This is a server setting.");
            // A quarter less stagger at 1. Anything from 2 upward reaches the one-half limit.
            CysaRa.Content.SkillTuning.TenacityStagger = Range(SecPlayer, "Tenacity skill stagger strength", 1f, 0f, 3f,
                "How strong the Tenacity skill's steadiness is: at skill 100 and 1, you are staggered a quarter less, at most half. 1 is as made, 0 turns it off, 3 is the most. Needs Tenacity skill. This is a server setting.");
            // A parent multiplier over the two Endurance settings below.
            CysaRa.Content.SkillTuning.Endurance = Range(SecPlayer, "Endurance skill strength", 1f, 0f, 3f,
                "How strong the Endurance skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Endurance skill. This is a server setting.");
            // Stamina rises by 50 at 1, 100 at 2 and 150 at 3.
            CysaRa.Content.SkillTuning.EnduranceStamina = Range(SecPlayer, "Endurance skill stamina strength", 1f, 0f, 3f,
                "How strong the Endurance skill's bigger stamina is: at skill 100 and 1, you have 50 more stamina. 1 is as made, 0 turns it off, 3 is the most. Needs Endurance skill. This is a server setting.");
            // Stamina comes back a quarter faster at 1 and half faster at 2.
            CysaRa.Content.SkillTuning.EnduranceRegen = Range(SecPlayer, "Endurance skill regeneration strength", 1f, 0f, 3f,
                "How strong the Endurance skill's quicker recovery is: at skill 100 and 1, stamina comes back a quarter faster. 1 is as made, 0 turns it off, 3 is the most. Needs Endurance skill. This is a server setting.");
            // A parent multiplier over the two Vitality settings below.
            CysaRa.Content.SkillTuning.Vitality = Range(SecPlayer, "Vitality skill strength", 1f, 0f, 3f,
                "How strong the Vitality skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Vitality skill. This is a server setting.");
            // Health rises by 50 at 1 and 25 at 0.5.
            CysaRa.Content.SkillTuning.VitalityHealth = Range(SecPlayer, "Vitality skill health strength", 1f, 0f, 3f,
                "How strong the Vitality skill's bigger health is: at skill 100 and 1, you have 50 more health. 1 is as made, 0 turns it off, 3 is the most. Needs Vitality skill. This is a server setting.");
            // Health comes back a fifth faster at 1 and three fifths faster at 3.
            CysaRa.Content.SkillTuning.VitalityRegen = Range(SecPlayer, "Vitality skill regeneration strength", 1f, 0f, 3f,
                "How strong the Vitality skill's quicker healing is: at skill 100 and 1, health comes back a fifth faster. 1 is as made, 0 turns it off, 3 is the most. Needs Vitality skill. This is a server setting.");
            // A parent multiplier over the two Eitr settings below.
            CysaRa.Content.SkillTuning.Eitr = Range(SecPlayer, "Eitr skill strength", 1f, 0f, 3f,
                "How strong the Eitr skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Eitr skill. This is a server setting.");
            // Eitr rises by 40 at 1 and 20 at 0.5.
            CysaRa.Content.SkillTuning.EitrPool = Range(SecPlayer, "Eitr skill pool strength", 1f, 0f, 3f,
                "How strong the Eitr skill's bigger pool is: at skill 100 and 1, you have 40 more eitr. 1 is as made, 0 turns it off, 3 is the most. Needs Eitr skill. This is a server setting.");
            // Eitr comes back a quarter faster at 1 and half faster at 2.
            CysaRa.Content.SkillTuning.EitrRegen = Range(SecPlayer, "Eitr skill regeneration strength", 1f, 0f, 3f,
                "How strong the Eitr skill's quicker recovery is: at skill 100 and 1, eitr comes back a quarter faster. 1 is as made, 0 turns it off, 3 is the most. Needs Eitr skill. This is a server setting.");
            // A parent multiplier over the two Exploration settings below.
            CysaRa.Content.SkillTuning.Exploration = Range(SecPlayer, "Exploration skill strength", 1f, 0f, 3f,
                "How strong the Exploration skill's effects are, as a multiplier on both of its effect settings. 1 is as made, 0 turns it off, 3 is the most. Needs Exploration skill. This is a server setting.");
            // The map reveals half again as far at 1 and twice as far at 2.
            CysaRa.Content.SkillTuning.ExplorationSight = Range(SecPlayer, "Exploration skill sight strength", 1f, 0f, 3f,
                "How strong the Exploration skill's wider sight is: at skill 100 and 1, the map reveals half again as far around you. 1 is as made, 0 turns it off, 3 is the most. Needs Exploration skill. This is a server setting.");
            // 8 percent faster at 1 and 24 percent at 3.
            CysaRa.Content.SkillTuning.ExplorationSpeed = Range(SecPlayer, "Exploration skill speed strength", 1f, 0f, 3f,
                "How strong the Exploration skill's quicker stride is: at skill 100 and 1, you walk 8 percent faster. 1 is as made, 0 turns it off, 3 is the most. Needs Exploration skill. This is a server setting.");
            // A parent multiplier over the herb and mead settings below.
            CysaRa.Content.SkillTuning.Herbalist = Range(SecPlayer, "Herbalist skill strength", 1f, 0f, 3f,
                "How strong the Herbalist skill's effects are, as a multiplier on both of its effect settings, the extra herbs and the quicker meads. 1 is as made, 0 turns them off, 3 is the most. Needs Herbalist skill. This is a server setting.");
            // A one in two chance of one more herb at 1. At 2 every pick gives one more.
            CysaRa.Content.SkillTuning.HerbalistHerb = Range(SecPlayer, "Herbalist skill extra herb strength", 1f, 0f, 3f,
                "How strong the Herbalist skill's extra herbs are: at skill 100 and 1, a picked herb has a one in two chance of giving one more. 1 is as made, 0 turns it off, 3 is the most. Needs Herbalist skill. This is a server setting.");
            // 30 percent sooner at 1. At 3 it would be 90, so the three-quarters limit holds.
            CysaRa.Content.SkillTuning.HerbalistMead = Range(SecPlayer, "Herbalist skill mead strength", 1f, 0f, 3f,
                "How strong the Herbalist skill's sooner draughts are: at skill 100 and 1, a potion's effect on you and the wait for the next run out 30 percent sooner, at most three quarters. 1 is as made, 0 turns it off, 3 is the most. Needs Herbalist skill. This is a server setting.");
            // A quarter less dodge stamina at 1. At 3 it would be 75 percent, so the 60 percent
            // limit holds. The double-tap wait grows only with Double tap to dodge on.
            CysaRa.Content.SkillTuning.Dodge = Range(SecPlayer, "Dodge skill strength", 1f, 0f, 3f,
                "How strong the Dodge skill's effects are: at skill 100 and 1, a dodge costs a quarter less stamina, at most 60 percent, and with Double tap to dodge on the double tap waits a tenth of a second longer. 1 is as made, 0 turns it off, 3 is the most. Needs Dodge skill bonuses. This is a server setting.");
            // Crouching speed half again at 1 and twice the base at 2.
            CysaRa.Content.SkillTuning.Sneak = Range(SecPlayer, "Sneak skill strength", 1f, 0f, 3f,
                "How strong the Sneak skill's effect is: at skill 100 and 1, you move half again as fast while crouching. 1 is as made, 0 turns it off, 3 is the most. Needs Sneak skill bonuses. This is a server setting.");
            // A parent multiplier over the bow, stalking and yield settings. Each of those also
            // needs its own switch.
            CysaRa.Content.SkillTuning.Hunting = Range(SecPlayer, "Hunting skill strength", 1f, 0f, 3f,
                "How strong the Hunting skill's bow, stalking and yield effects are, as a multiplier on each of their effect settings. 1 is as made, 0 turns them off, 3 is the most. Needs Hunting skill, and Hunting steadies the bow, Sneak skill bonuses or Hunting more meat from starred prey for the effect each one switches on. This is a server setting.");
            // Scales draw, stamina, reloading and critical arrows against prey. Arrows found again
            // grow only while Arrow recovery chance is above 0.
            CysaRa.Content.SkillTuning.HuntingBow = Range(SecPlayer, "Hunting skill bow strength", 1f, 0f, 3f,
                "How strong the Hunting skill's help with the bow is: its draw, stamina, reloading, critical arrows against prey and, with Arrow recovery chance above 0, arrows found again grow with the skill by this much. Needs Hunting skill and Hunting steadies the bow. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
            // A quarter faster at 1, only while crouching with a bow, crossbow, spear or knife.
            CysaRa.Content.SkillTuning.HuntingStalk = Range(SecPlayer, "Hunting skill stalking strength", 1f, 0f, 3f,
                "How strong the Hunting skill's stalking is: at skill 100 and 1, you move a quarter faster while crouching with a bow, crossbow, spear or knife. Needs Hunting skill and Sneak skill bonuses. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
            // A quarter more per star at 1. A two-star animal drops half as much again at 1, and
            // twice as much at 2.
            CysaRa.Content.SkillTuning.HuntingYield = Range(SecPlayer, "Hunting skill yield strength", 1f, 0f, 3f,
                "How strong the Hunting skill's bigger yield is: at skill 100 and 1, starred prey you kill drops a quarter more for each star it has. Needs Hunting skill and Hunting more meat from starred prey. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
            // Needs Bow strength. It tunes only how much harder bows and crossbows pull.
            CysaRa.Content.SkillTuning.Strength = Range(SecPlayer, "Strength skill strength", 1f, 0f, 3f,
                "How strong the Strength skill's effect is: how much harder your bows and crossbows pull as the skill grows. Needs Bow strength. 1 is as made, 0 turns it off, 3 is the most. This is a server setting.");
        }
        /// <summary>Binds the sneak hit readout under the key HookGate names.</summary>
        private void BindPackSneakDamage()
        {
            // Bound with Config.Bind directly, neither Bind nor Own. The description carries no
            // server wording, so each player chooses it. The hit itself is left unchanged.
            CysaRa.Content.SneakDamage.Readout = Config.Bind(SecCombat, "Sneak hit readout", false,
                "When a hit you land is a sneak attack, tells you its sneak bonus and the damage the hit dealt; in multiplayer, a hit on a creature another player's game runs gives no readout. The hit itself is not changed.");
        }

        /// <summary>Binds the spawn hint, a player option under the key PersonalChoice and HookGate name ("6 - World").</summary>
        private void BindPackSpawnHint()
        {
            // In SecWorld though it is a player option, and wrapped in Own with false passed
            // twice. Green shows only inside a base or near an active ward.
            CysaRa.Content.SpawnHint.Show = Own(Config.Bind(SecWorld, "Show where creatures spawn", false,
                "While you build, a coloured line on your screen says whether monsters can spawn where the piece would stand: green inside a base or, while No spawns in active wards is on, near an active ward, orange elsewhere. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the creature spawners' timing; readers hold the speed to 0.1 to 10 and the limit to 0.1 to 5.</summary>
        private void BindPackSpawnerTiming()
        {
            // A multiplier on how often a spawner brings a creature out. A nest that spawns every
            // 60 seconds spawns every 30 at 2 and every 600 at 0.1.
            CysaRa.Content.SpawnerTiming.Speed = Range(SecWorld, "Creature spawner speed", 1f, 0.1f, 10f,
                "How often creature spawners, such as greydwarf nests, bring out a new creature, as a multiplier: 2 is twice as often, 0.5 half as often, 1 the game's own. This is a server setting.");
            // A multiplier on a spawner's own numbers, never below one. A nest keeping 3 near it
            // keeps 1.5 at 0.5, and the floor still leaves at least one.
            CysaRa.Content.SpawnerTiming.Limit = Range(SecWorld, "Creature spawner limit", 1f, 0.1f, 5f,
                "How many creatures a creature spawner keeps alive near it and in all, as a multiplier on its own numbers, never fewer than one: 1 is the game's own. This is a server setting.");
        }

        /// <summary>Binds spear thrusting; the key is the one the pilots name in "4 - Combat".</summary>
        private void BindPackSpearsForward()
        {
            // One of the few switches in this file that defaults to true. Spears thrust forward
            // unless it is turned off.
            CysaRa.Content.SpearsForward.Enabled = Bind(SecCombat, "Spears thrust forward", true,
                "Every spear whose attack is the spear poke, legendaries too, thrusts straight ahead like a sword, held pointing forward, at a pace that quickens with the spear skill. This is a server setting.");
        }

        /// <summary>
        /// Binds the spell marks under the key HookGate names. Readers hold the chance to 0 to
        /// 100 (0 when unbound), the burst to 0.05 to 2, the rest to 0.5 to 60 seconds and the
        /// ward's blow to 5 to 100 percent of health.
        /// </summary>
        private void BindPackSpellMarks()
        {
            // A single switch for both the striking marks and the Ward mark. The chance and
            // percent below set how each one fires.
            CysaRa.Content.SpellMarks.Enabled = Bind(SecWorld, "Spell marks", false,
                "Ember, Frost, Fracture, Thunder and Rootbinder marks on the weapon you strike with can follow its blow with the matching staff's burst, as often as Spell mark chance says (at 0, as it starts, never), and a Ward mark you wear raises a shield around you when one blow at you comes to Ward mark blow percent of your health or more. The marks are set with focus runes at the enchanting table. Needs Loot rarity, Enchanting and Focus runes. This is a server setting.");
            // An int in a hundred, starting at 0, so no burst ever fires until it is raised. The
            // Ward mark's shield does not roll this.
            CysaRa.Content.SpellMarks.Chance = Range(SecWorld, "Spell mark chance", 0, 0, 100,
                "The chance in a hundred that a blow with a weapon bearing an Ember, Frost, Fracture, Thunder or Rootbinder mark casts its burst; a Ward mark's shield does not roll it. 0 casts no bursts. Needs Spell marks, Loot rarity, Enchanting and Focus runes. This is a server setting.");
            // A share of the mark's strength. A mark of strength 40 bursts for 20 at 0.5 and for
            // 80 at 2.
            CysaRa.Content.SpellMarks.Bite = Range(SecWorld, "Spell mark burst strength", 0.5f, 0.05f, 2f,
                "How much damage a spell mark's burst deals, as a share of the mark's strength: 0.5 is half. Needs Spell marks, Loot rarity and Spell mark chance above 0. This is a server setting.");
            // A float in seconds, 6 by default. The burst and the ward each keep their own wait,
            // so one firing does not hold back the other.
            CysaRa.Content.SpellMarks.Rest = Range(SecWorld, "Spell mark rest seconds", 6f, 0.5f, 60f,
                "How many seconds pass before a spell mark casts again; the burst and the ward each keep their own wait. Needs Spell marks and Loot rarity. This is a server setting.");
            // An int percent of most health. At 25 with 200 most health, a single blow of 50 or
            // more raises the shield.
            CysaRa.Content.SpellMarks.Hard = Range(SecWorld, "Ward mark blow percent", 25, 5, 100,
                "How many percent of your most health one blow must take before a Ward mark raises its shield. Needs Spell marks and Loot rarity. This is a server setting.");
        }

        /// <summary>
        /// Binds the stations that tend themselves; "Stations fuel themselves" is the key OtherMods
        /// names in "5 - Production". Readers take 0 or less as no kiln limit and hold what is left
        /// in the chests to 0 or more.
        /// </summary>
        private void BindPackStationAutomation()
        {
            // Two numbers below shape what is taken. Both are plain Bind calls rather than Range.
            CysaRa.Content.StationAutomation.Enabled = Bind(SecCraft, "Stations fuel themselves", false,
                "Smelters, kilns, fires, cooking stations and the like take their fuel and what they work on from the chests around them, and with Smelters fill chests on they put what they made back, so they keep going while you are away. This is a server setting.");
            // An int with no range. At 50, a kiln stops being fed once nearby chests hold 50
            // charcoal.
            CysaRa.Content.StationAutomation.KilnStopsAt = Bind(SecCraft, "Kiln stops at", 0,
                "A kiln is no longer fed once the chests around it hold this many of one of its products. 0 never stops it. Needs Stations fuel themselves. This is a server setting.");
            // An int counted over all chests together. At 5, with chests holding 3 and 4 wood, the
            // station takes 2.
            CysaRa.Content.StationAutomation.LeaveInChests = Bind(SecCraft, "Stations leave in chests", 0,
                "How many of each thing a station leaves behind, counted over all the chests it takes from; an item named in Station keeps in chests keeps that count instead. 0 takes everything it needs. Needs Stations fuel themselves. This is a server setting.");
        }

        /// <summary>
        /// Binds what each station holds. The defaults are the game's own numbers in CapacityMath,
        /// which leave a station as it is; readers hold what is held to 1 to 500 and the fuel for
        /// each thing made to 1 to 20.
        /// </summary>
        private void BindPackStationCapacity()
        {
            // Each default here is read from CapacityMath, so an unchanged setting leaves a
            // station as in the game. The "10 is the game's own" in the description is written out
            // and is not read from there.
            CysaRa.Content.StationCapacity.SmelterOre = Range(SecCraft, "Smelter ore capacity", CysaRa.Content.CapacityMath.Smelter.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much ore a smelter holds to work on. 10 is the game's own. This is a server setting.");
            // A default of 20 coal from CapacityMath.Smelter.Fuel. The upper bound is MostFuel,
            // not MostInput.
            CysaRa.Content.StationCapacity.SmelterCoal = Range(SecCraft, "Smelter coal capacity", CysaRa.Content.CapacityMath.Smelter.Fuel, 1, CysaRa.Content.CapacityMath.MostFuel,
                "How much coal a smelter holds. 20 is the game's own. This is a server setting.");
            // Coal per bar. At the default 2, 20 coal make 10 bars; at 4 the same coal makes 5.
            CysaRa.Content.StationCapacity.SmelterCoalPerBar = Range(SecCraft, "Smelter coal per bar", CysaRa.Content.CapacityMath.Smelter.Per, 1, CysaRa.Content.CapacityMath.MostPer,
                "How much coal a smelter burns for each bar. 2 is the game's own. This is a server setting.");
            // A separate entry from the smelter's, so the two stations can hold different amounts
            // of ore.
            CysaRa.Content.StationCapacity.FurnaceOre = Range(SecCraft, "Blast furnace ore capacity", CysaRa.Content.CapacityMath.BlastFurnace.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much ore a blast furnace holds to work on. 10 is the game's own. This is a server setting.");
            // A default of 20 from BlastFurnace.Fuel, bounded by MostFuel.
            CysaRa.Content.StationCapacity.FurnaceCoal = Range(SecCraft, "Blast furnace coal capacity", CysaRa.Content.CapacityMath.BlastFurnace.Fuel, 1, CysaRa.Content.CapacityMath.MostFuel,
                "How much coal a blast furnace holds. 20 is the game's own. This is a server setting.");
            // At 2, 20 coal make 10 bars; at 1 they make 20.
            CysaRa.Content.StationCapacity.FurnaceCoalPerBar = Range(SecCraft, "Blast furnace coal per bar", CysaRa.Content.CapacityMath.BlastFurnace.Per, 1, CysaRa.Content.CapacityMath.MostPer,
                "How much coal a blast furnace burns for each bar. 2 is the game's own. This is a server setting.");
            // A kiln has only an input entry here, with 25 wood from Kiln.Input as the default.
            CysaRa.Content.StationCapacity.KilnWood = Range(SecCraft, "Charcoal kiln wood capacity", CysaRa.Content.CapacityMath.Kiln.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much wood a charcoal kiln holds to work on. 25 is the game's own. This is a server setting.");
            // A default of 20 from Refinery.Input, bounded by MostInput.
            CysaRa.Content.StationCapacity.RefineryTissue = Range(SecCraft, "Eitr refinery soft tissue capacity", CysaRa.Content.CapacityMath.Refinery.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much soft tissue an eitr refinery holds to work on. 20 is the game's own. This is a server setting.");
            // A default of 20 from Refinery.Fuel, bounded by MostFuel.
            CysaRa.Content.StationCapacity.RefinerySap = Range(SecCraft, "Eitr refinery sap capacity", CysaRa.Content.CapacityMath.Refinery.Fuel, 1, CysaRa.Content.CapacityMath.MostFuel,
                "How much sap an eitr refinery holds. 20 is the game's own. This is a server setting.");
            // At 1, 20 sap make 20 eitr. At 2, the same sap makes 10.
            CysaRa.Content.StationCapacity.RefinerySapPerEitr = Range(SecCraft, "Eitr refinery sap per eitr", CysaRa.Content.CapacityMath.Refinery.Per, 1, CysaRa.Content.CapacityMath.MostPer,
                "How much sap an eitr refinery uses for each eitr. 1 is the game's own. This is a server setting.");
            // A default of 40 flax from Wheel.Input. The wheel has no fuel entry here.
            CysaRa.Content.StationCapacity.WheelFlax = Range(SecCraft, "Spinning wheel flax capacity", CysaRa.Content.CapacityMath.Wheel.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much flax a spinning wheel holds to work on. 40 is the game's own. This is a server setting.");
            // A default of 50 barley from Windmill.Input. The windmill has no fuel entry here.
            CysaRa.Content.StationCapacity.WindmillBarley = Range(SecCraft, "Windmill barley capacity", CysaRa.Content.CapacityMath.Windmill.Input, 1, CysaRa.Content.CapacityMath.MostInput,
                "How much barley a windmill holds to work on. 50 is the game's own. This is a server setting.");
            // The default comes from CapacityMath.HotTub.Fuel and the upper bound from MostFuel.
            CysaRa.Content.StationCapacity.HotTubWood = Range(SecCraft, "Hot tub wood capacity", CysaRa.Content.CapacityMath.HotTub.Fuel, 1, CysaRa.Content.CapacityMath.MostFuel,
                "Meant to set how much wood a hot tub holds, but the hot tub is a fire, not a smelter, so it has no effect; it holds the game's 10. This is a server setting.");
        }
    }
}
