// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 5).
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks5()
        {
            // Each call below assigns the static setting fields of one content class from the
            // plugin's Config. The calls mostly follow the class names in alphabetical order.
            BindPackLegendGrowth();
            BindPackLegendHeirloom();
            BindPackLegendHeirloomLook();
            BindPackLegendPresence();
            BindPackLegendRumours();
            BindPackLegendSound();
            BindPackLegendWaking();
            BindPackLivingWater();
            BindPackLoadingScreen();
            BindPackLootAwaken();
            BindPackLootGamble();
            BindPackLootMarks();
            BindPackLootMarksBody();
            BindPackLootMarksWards();
            BindPackLootRunes();
            BindPackLootSets();
            BindPackLootTonic();
            BindPackLumberjackSkill();
            BindPackMapIcons();
            BindPackMapLooks();
            BindPackMapMarkers();
            BindPackMapPinNames();
            BindPackMapPinSearch();
            BindPackMapZoom();
            BindPackMarkNotes();
            BindPackMeginBounties();
            BindPackMelbelioSassbreaker();
            BindPackMelbelioSparkleguard();
            BindPackMessageTime();
            BindPackMidgardCape();
            BindPackMidgardSkills();
            BindPackMinimapWheel();
            BindPackMooringPost();
            BindPackMosskin();
            BindPackMosskinMusic();
            BindPackMosskinPowers();
            // The Red One's two bindings sit here, beside Mosskin's, rather than in name order, so
            // the boss settings come one after another.
            BindPackRedOne();
            BindPackRedOnePowers();
            BindPackMountBarding();
            BindPackMountDismount();
            BindPackMountGuard();
            BindPackMountSize();
            BindPackMoveAside();
            BindPackMounts();
            BindPackMountsBySize();
            BindPackMountsFight();
            BindPackOaths();
            BindPackOdinStones();
            BindPackOdinsAlfodr();
            BindPackOdinsGungnirGifts();
            BindPackOdinsGungnirName();
            BindPackOldPlaces();
            BindPackOldWorlds();
            BindPackOneFurnace();
            BindPackOrePins();
            BindPackOtherLoot();
            BindPackPackhorseCarry();
            BindPackPassivePowers();
            BindPackPetPacks();
            BindPackPieceChoice();
            BindPackPieceNudge();
            BindPackPieceScale();
            BindPackPieceTilt();
            BindPackPinnedRecipes();
            BindPackPlantRoom();
            BindPackPlanting();
            BindPackPlantingGuide();
            BindPackPlayerTweaks();
            BindPackPortalFrames();
            BindPackPortalLinks();
            BindPackPortalMapPick();
            BindPackPortalSetup();
            BindPackProximityVoice();
            BindPackQueuedWeaponChanges();
            BindPackQuickBar();
            BindPackQuiver();
            BindPackRanchingSkill();
            BindPackRecipes();
            BindPackRedHugin();
            BindPackReequipAfterSwim();
            BindPackRevive();
        }

        /// <summary>
        /// Binds the growth of supporter legendaries. "Legendary balance" and "Legendary finisher
        /// needs growth" are the keys the pilots name. Readers hold the custom strength to 25 to
        /// 300 percent and the late road's worth to 1 to 25 percent.
        /// </summary>
        private void BindPackLegendGrowth()
        {
            // The last allowed name is read from LegendHeirloom.Mode rather than written out here,
            // so the Heirloom option is spelled however that class spells it. The default "As
            // made" is the first name in the list.
            CysaRa.Content.LegendGrowth.Balance = Choice(SecWorld, "Legendary balance", "As made",
                new[] { "As made", "Progression", "Gentle", "Mighty", "Custom", CysaRa.Content.LegendHeirloom.Mode },
                "How strong supporter legendaries hit. As made keeps them as they were made; Progression opens their strength as the world beats bosses and as each weapon is fed kills; Gentle is 60 percent, Mighty 150 percent, Custom takes Legendary custom strength, and Heirloom scales them to the best ordinary weapon of their skill you have carried, times Heirloom power. This is a server setting.");
            // A float percent with a default of 100, inside the 25 to 300 bounds passed to Range.
            // Per the description, 100 is the strength as made, so 150 would mean one and a half
            // times that. Players are told it only counts while Legendary balance is Custom.
            CysaRa.Content.LegendGrowth.Strength = Range(SecWorld, "Legendary custom strength", 100f, 25f, 300f,
                "How strong supporter legendaries hit and block, their powers too, in percent, when Legendary balance is Custom. 100 is as made. This is a server setting.");
            // Off by default. The description ties it to Legendaries start dormant, which
            // BindPackLegendWaking binds with a default of true, and explains which of the two
            // decides when the finisher opens.
            CysaRa.Content.LegendGrowth.FinisherGrows = Bind(SecWorld, "Legendary finisher needs growth", false,
                "A growing legendary's finisher opens only once the weapon has been fed the kills to the top of its road. While Legendaries start dormant is on, it opens with the special instead, whatever this says; with both off, the finisher is there from the start. This is a server setting.");
            // Off by default. The LateBonus entry below matters to players only once this switch
            // is on, as its description says.
            CysaRa.Content.LegendGrowth.KeepsGrowing = Bind(SecWorld, "Legendaries keep growing", false,
                "A legendary that has reached the top of its road keeps growing on a late road of its own, fed by more kills. This is a server setting.");
            // A float percent with a default of 10, between the bounds 1 and 25. At the default,
            // the end of the late road adds a tenth to damage, block and worn armour, per the
            // description.
            CysaRa.Content.LegendGrowth.LateBonus = Range(SecWorld, "Legendary late growth percent", 10f, 1f, 25f,
                "How much more a legendary's damage, block and worn armour are at the end of its late road, in percent. Needs Legendaries keep growing. This is a server setting.");
        }

        /// <summary>
        /// Binds the Heirloom balance. Readers hold the power to 100 to 300 percent and the
        /// learning boost to 0 to 50 percent, taking 150 and 25 when unbound.
        /// </summary>
        private void BindPackLegendHeirloom()
        {
            // A float percent from 100 to 300, default 150. The description caps Heirloom damage
            // at the weapon's own damage times this percent, so the low bound of 100 keeps that
            // cap from ever falling below the weapon's own damage. The default 150 caps it at 1.5
            // times.
            CysaRa.Content.LegendHeirloom.Power = Range(SecWorld, "Heirloom power", 150f, 100f, 300f,
                "With Legendary balance on Heirloom, a legendary hits as hard as the best ordinary weapon of its skill you have carried, or a share of its own damage that grows with the bosses beaten if that is more, times this percent, and never more than its own damage times this percent, save the late bonus that Legendaries keep growing adds on top. This is a server setting.");
            // A float percent from 0 to 50, default 25. The low bound 0 is inside the range and,
            // per the description, gives no boost at all; lower tiers get only part of the value.
            CysaRa.Content.LegendHeirloom.SkillBoost = Range(SecWorld, "Heirloom skill boost", 25f, 0f, 50f,
                "With Legendary balance on Heirloom, how much faster, in percent, you learn skills while you hold a legendary at its top tier; lower tiers give a share of it. 0 gives no boost. This is a server setting.");
        }

        /// <summary>Binds the heirloom looks; the key is the one the pilots name.</summary>
        private void BindPackLegendHeirloomLook()
        {
            // Bound straight through Config.Bind, with no Own wrapper and no server-setting note.
            // The description says the effect shows only on the player's own screen and is hidden
            // while legendary effects are set to Light.
            CysaRa.Content.LegendHeirloomLook.Wanted = Config.Bind(SecWorld, "Heirloom looks", false,
                "Your held legendary shows what its record has earned, on your own screen only: a trail where the edge swings from the third tier, and mist along the blade from the fourth. Nothing shows while your legendary effects come out Light (see My legendary effects).");
        }

        /// <summary>Binds the legendary presence; an unbound entry leaves the presence on.</summary>
        private void BindPackLegendPresence()
        {
            // Defaults to true, unlike most switches in this part. The description notes that the
            // Light level of legendary effects hides the same effects this switch controls.
            CysaRa.Content.LegendPresence.Wanted = Config.Bind(SecWorld, "Legendary presence", true,
                "An awake legendary you wield bursts with its element where it hits, glows at the weapon hand from the second tier, and from the fourth tier rings the ground where it lands. Off hides these effects, and so does the Light level of legendary effects.");
        }

        /// <summary>Binds the raven's rumours of where the supporter legendaries sleep.</summary>
        private void BindPackLegendRumours()
        {
            // Off by default. Its need, Supporter legendaries in loot, is not bound in this
            // method, and the description makes each supporter legendary four times likelier to
            // drop in its stretch of the world.
            CysaRa.Content.LegendRumours.Enabled = Bind(SecWorld, "Legendary rumours", false,
                "Each supporter legendary gets a stretch of the world where it is four times likelier to drop, and a raven tells each character once, as they travel, the land, quarter and place to search for it; in a game you host or play alone a saga stone of its land names it too. Needs Supporter legendaries in loot. This is a server setting.");
            // A second switch layered on the one above. Its description asks for both Legendary
            // rumours and Supporter legendaries in loot to be on.
            CysaRa.Content.LegendRumours.OnMap = Bind(SecWorld, "Legendary rumours on the map", false,
                "The raven also draws the search area on the map. Needs Legendary rumours and Supporter legendaries in loot. This is a server setting.");
        }

        /// <summary>Binds the legendaries' sounds; readers hold the volume to 0 to 1.</summary>
        private void BindPackLegendSound()
        {
            // A float share rather than a percent. BepInEx's AcceptableValueRange bounds it to 0
            // to 1, and the default of 1 is the top of that range, so the sounds cannot be made
            // louder than their own level.
            CysaRa.Content.LegendSound.Volume = Config.Bind(SecWorld, "Legendary sound volume", 1f, new ConfigDescription(
                "How loud the legendaries' sounds play, as a share of each sound's own level: 1 is full, 0 silent.",
                new AcceptableValueRange<float>(0f, 1f)));
            // A plain bool with no range. The description says it lowers both the loudness and the
            // pitch of the sharp sounds, on top of the volume share above.
            CysaRa.Content.LegendSound.Soften = Config.Bind(SecWorld, "Legendary sounds play quieter", false,
                "The legendaries' sharp sounds play quieter still and at a lower pitch.");
        }

        /// <summary>
        /// Binds the legendaries' waking; "Legendaries start dormant" is the key the pilots name,
        /// and an unbound switch reads as on. Readers hold the special to 25 to 100 percent.
        /// </summary>
        private void BindPackLegendWaking()
        {
            // Defaults to true, so a new legendary starts asleep unless a server turns this off.
            // The key descriptions for the Sassbreaker, Sparkleguard, Alfodr and Gungnir in this
            // part name this switch as the gate on their powers.
            CysaRa.Content.LegendWaking.StartDormant = Bind(SecWorld, "Legendaries start dormant", true,
                "A new legendary starts asleep and wakes once a boss it has struck falls near you; from then it opens its powers one by one as it is fed kills: the projectile at once, then the secondary, combo, area and special. Off: every power is there from the start. This is a server setting.");
            // The default of 100 equals the upper bound, so by default the special opens only when
            // the legendary is fully awake. The low bound of 25 stops it opening earlier than a
            // quarter of the way.
            CysaRa.Content.LegendWaking.SpecialAt = Range(SecWorld, "Legendary special opens at percent", 100f, 25f, 100f,
                "How far awake, in percent, a waking legendary is when it opens its special; waking runs ahead of its kills, so 50 opens it at about two fifths of them. 100 opens it at the end. Needs Legendaries start dormant. This is a server setting.");
        }

        /// <summary>
        /// Binds Living Water; the switch is the one the pilots name ("0 - Features/Living
        /// Water"). Readers hold the event rate to 0 to 5, the raider strength to 0.25 to 3, the
        /// Kraken's health to 1000 to 200000 and its hit to 1 to 1000.
        /// </summary>
        private void BindPackLivingWater()
        {
            // The master switch uses the literal section "0 - Features". The sea numbers below go
            // under "10 - Sailing", and the Kraken's health and damage go under SecWorld.
            CysaRa.Content.LivingWater.Enabled = Bind("0 - Features", "Living Water", false,
                "Adds the Kraken and its spawn and sea events, with the items they give; sea hazards and sea life also need Sea hazards and Sea gets busier. Off adds nothing to the sea. This is a server setting.");
            // A multiplier from 0 to 5, default 1. Zero is inside the range, and the description
            // says it gives no sea events; 2 doubles how often they come.
            CysaRa.Content.LivingWater.EventRate = Range("10 - Sailing", "Sea event rate", 1f, 0f, 5f,
                "How often sea events come, as a multiplier: 1 as made, 2 twice as often, 0 none. Needs Living Water. This is a server setting.");
            // Off by default. The description gates the raiders on Bonemass having fallen and on a
            // distance of 2,500 m from the world's centre, which busier seas can bring nearer.
            CysaRa.Content.LivingWater.Raiders = Bind("10 - Sailing", "Sea King raiders", false,
                "Sea King raiders and merchants can come at sea once Bonemass has fallen, 2,500 m or more from the world's centre, or nearer where Sea gets busier has made the sea busy enough. Needs Living Water. This is a server setting.");
            // A multiplier from 0.25 to 3, default 1. The description applies it both to how many
            // raiders crew a ship and to how hard its shots and rams hit.
            CysaRa.Content.LivingWater.RaiderStrength = Range("10 - Sailing", "Sea King raider strength", 1f, 0.25f, 3f,
                "How many raiders crew a raider ship and how hard its shots and rams hit, as a multiplier. Needs Living Water and Sea King raiders. This is a server setting.");
            // A float with a default of 16000, bounded to 1000 through 200000.
            CysaRa.Content.LivingWater.KrakenHealth = Range(SecWorld, "Kraken health", 16000f, 1000f, 200000f,
                "How much health the Kraken has. Needs Living Water. This is a server setting.");
            // A default of 125, within 1 to 1000. The Kraken's other blows and its hits on ships
            // are worked out from this value. With each stage past the first adding 15 percent,
            // the slam at the second stage is 125 × 1.15 = 143.75 before armour.
            CysaRa.Content.LivingWater.KrakenDamage = Range(SecWorld, "Kraken damage", 125f, 1f, 1000f,
                "How hard the Kraken's heaviest slam lands, before armour; its other blows and its hits on ships are worked out from it, and each stage past its first adds 15 percent. Needs Living Water. This is a server setting.");
        }

        /// <summary>Binds the loading screen tips, a player option with the key PersonalChoice names.</summary>
        private void BindPackLoadingScreen()
        {
            // A player option wrapped in Own. The second argument, false, matches the Config.Bind
            // default. The tips it adds come from config/CysaRa/Loading or from the server.
            CysaRa.Content.LoadingScreen.Enabled = Own(Config.Bind(SecQoL, "Loading screen tips", false,
                "The loading screen also shows tips about switched on features and the supporter legendaries, and the tips and pictures in config/CysaRa/Loading or the server's. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the waking of rarity marks; the key is the one the pilots name.</summary>
        private void BindPackLootAwaken()
        {
            // Off by default. It needs both Loot rarity and Loot rarity more marks; the latter is
            // bound in BindPackLootMarks.
            CysaRa.Content.LootAwaken.Enabled = Bind(SecWorld, "Marks awaken", false,
                "A piece of Epic or Legendary rarity gear can come with one mark asleep, which wakes after enough kills with the piece on and then grows a rank every hundred kills up to its cap. Needs Loot rarity and Loot rarity more marks. This is a server setting.");
        }

        /// <summary>Binds Haldor's sealed bundles; the key is the one the pilots name.</summary>
        private void BindPackLootGamble()
        {
            // Off by default. The description ties the lands a bundle draws from to the bosses the
            // world has beaten, starting at the Meadows and going one land further with each boss.
            CysaRa.Content.LootGamble.Enabled = Bind(SecWorld, "Haldor gambles", false,
                "Haldor and Hildir sell a sealed bundle that opens into a piece of rarity gear from the lands the world's beaten bosses have opened: the Meadows at first, and one land further with each boss. Needs Loot rarity. This is a server setting.");
        }

        /// <summary>Binds the rarity marks; the keys are the ones the loot pilots name.</summary>
        private void BindPackLootMarks()
        {
            // Turns on marks of its own for rarity gear. The ward marks it lists also depend on
            // Protection marks, which BindPackLootMarksWards binds.
            CysaRa.Content.LootMarks.Enabled = Bind(SecWorld, "Loot rarity more marks", false,
                "Rarity gear rolls marks of its own, such as warmth, comfort and, with Protection marks on, wards, on top of its tier. Needs Loot rarity. This is a server setting.");
            // Gives rarity gear a name. The description says the name is most often made from the
            // piece's strongest mark, otherwise after an old owner.
            CysaRa.Content.LootMarks.Names = Bind(SecWorld, "Loot rarity names", false,
                "Rarity gear gets a name of its own, most often made from its strongest mark, else after an old owner. Needs Loot rarity. This is a server setting.");
        }

        /// <summary>Binds the held marks; the key is the one the pilots name.</summary>
        private void BindPackLootMarksBody()
        {
            // Off by default. In that case the description says only worn gear carries warmth and
            // comfort marks; on, held weapons, tools and shields carry them too.
            CysaRa.Content.LootMarksBody.Held = Bind(SecWorld, "Weapon marks keep you warm", false,
                "Warmth and comfort marks also roll on weapons, tools and shields and count while they are held, so a warm axe in hand turns freezing to cold. Off: only worn gear carries them. Needs Loot rarity and Loot rarity more marks. This is a server setting.");
        }

        /// <summary>Binds the ward marks; the key is the one HookGate names.</summary>
        private void BindPackLootMarksWards()
        {
            // Off by default. Its description lists both Loot rarity more marks and Loot rarity as
            // needs, and neither is bound in this method.
            CysaRa.Content.LootMarksWards.Enabled = Bind(SecWorld, "Protection marks", false,
                "Rarity armour can carry a ward mark that resists one kind of elemental damage, more so from the higher tiers, or a mark that adds to its heat resistance. Needs Loot rarity more marks and Loot rarity. This is a server setting.");
        }

        /// <summary>Binds the rune sockets; "Rune sockets" is the key HookGate and the pilots name.</summary>
        private void BindPackLootRunes()
        {
            // Off by default. The description gives rare, epic and legendary pieces one, two and
            // three sockets, and has Elder Runes drop only with Enchanting on as well.
            CysaRa.Content.LootRunes.Enabled = Bind(SecWorld, "Rune sockets", false,
                "Rare, epic and legendary weapons and armour get one, two and three rune sockets, and, with Enchanting on too, Elder Runes drop that set a power in them. Needs Loot rarity. This is a server setting.");
            // Bound beside the sockets, but its description names Enchanting and Loot rarity as
            // its needs rather than Rune sockets. Runes already set in the piece are given back.
            CysaRa.Content.LootRunes.Salvage = Bind(SecWorld, "Enchanting breaks down gear", false,
                "At the enchanting table a piece of rarity gear can be broken down into runestones by its tier, giving back any runes set in it. Needs Enchanting and Loot rarity. This is a server setting.");
        }

        /// <summary>Binds the loot sets; the keys are the ones the pilots name.</summary>
        private void BindPackLootSets()
        {
            // Its description lists three ways its need can be met. One of them is the Loot sets
            // beside Epic Loot switch bound on the next line.
            CysaRa.Content.LootSets.Enabled = Bind(SecWorld, "Loot sets", false,
                "A boss that falls can leave a piece of gear from its named set, whose worn pieces add bonuses and, for most sets, a power once the set is full. Needs Loot rarity, or Another mod handles loot rarity, or Loot sets beside Epic Loot while Loot rarity stands aside for another mod. This is a server setting.");
            // Off by default. It is meant for worlds where Another mod handles loot rarity, which
            // BindPackOtherLoot binds, is on and Loot rarity stands aside.
            CysaRa.Content.LootSets.BesideOthers = Bind(SecWorld, "Loot sets beside Epic Loot", false,
                "While another mod such as Epic Loot rolls the loot and Loot rarity stands aside, set pieces still drop beside it. Needs Loot sets. This is a server setting.");
        }

        /// <summary>Binds the hunting tonic; the key is the one HookGate names.</summary>
        private void BindPackLootTonic()
        {
            // Bound under SecCraft rather than SecWorld. "Half again, and at least one more" means
            // a drop of 4 becomes 6 and a drop of 1 becomes at least 2. Creatures run by another
            // player's game are left out.
            CysaRa.Content.LootTonic.Enabled = Bind(SecCraft, "Hunting tonic", false,
                "Adds the hunting tonic, brewed at the herb table: while it is on you, each drop of an untamed creature you kill comes half again as large, and at least one more; in multiplayer, a creature another player's game runs drops no more. Needs Herbalist skill. This is a server setting.");
        }

        /// <summary>Binds the woodcutting skill; the key is the one HookGate names.</summary>
        private void BindPackLumberjackSkill()
        {
            // Bound under SecPlayer. Felled trees replant themselves and Farming skill are named
            // only in the description and are not bound here.
            CysaRa.Content.LumberjackSkill.Enabled = Bind(SecPlayer, "Lumberjacking", false,
                "Your woodcutting skill brings harder chops, more wood, less harm from falling trees, a little more speed in forests and, with Felled trees replant themselves and Farming skill on, faster growth for the saplings your felled trees leave. This is a server setting.");
        }

        /// <summary>
        /// Binds the extra map icons; the switch is the player option PersonalChoice and HookGate
        /// name. MapIcons.MoveOffTheMapKey moves an old Left Shift + M to Left Shift + P, so that
        /// is the key.
        /// </summary>
        private void BindPackMapIcons()
        {
            // A player option wrapped in Own with a false fallback. The cycle key on the next line
            // is not wrapped, so each player keeps their own key.
            CysaRa.Content.MapIcons.Enabled = Own(Config.Bind(SecQoL, "Extra map icons", false,
                "Adds more icons to place pins with on the map. On a server that controls player options, the server's value is used while you are connected."), false);
            // A KeyboardShortcut with P as the main key and LeftShift as its modifier, so the
            // default is Left Shift + P. Unlike most keys in this part, it starts bound.
            CysaRa.Content.MapIcons.CycleKey = Config.Bind(SecQoL, "Extra map icon key", new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift),
                "Steps through the extra map icons that the pins you place from then on take, back to the map's own. Needs Extra map icons.");
        }

        /// <summary>
        /// Binds the map looks with the keys MapLooks names. Missing or stepped aside looks are the
        /// game's own.
        /// </summary>
        private void BindPackMapLooks()
        {
            // BepInEx's AcceptableValueList limits the stored string to exactly Game, Shadow or
            // Plate. The default "Game" is the first listed value.
            CysaRa.Content.MapLooks.Style = Config.Bind(SecQoL, "Map pin style", "Game", new ConfigDescription(
                "How map pins are drawn: Game as the game draws them, Shadow with a shadow under each, Plate on a small plate.",
                new AcceptableValueList<string>("Game", "Shadow", "Plate")));
            // Two listed values, "Game" and "By kind". The space in "By kind" is part of the
            // value. The legend on the map comes only with By kind.
            CysaRa.Content.MapLooks.Colours = Config.Bind(SecQoL, "Map pin colours", "Game", new ConfigDescription(
                "Game keeps the pins' own colours; By kind tints each pin by its kind and shows a legend on the map.",
                new AcceptableValueList<string>("Game", "By kind")));
            // The first of three plain bool switches, all off by default and bound without Own, so
            // each player's own config decides them. This one affects the large map only.
            CysaRa.Content.MapLooks.Clusters = Config.Bind(SecQoL, "Map pin clusters", false,
                "On the large map, pins close together gather into one.");
            // Another local switch, off by default; it draws the view cone on the map.
            CysaRa.Content.MapLooks.Cone = Config.Bind(SecQoL, "View cone on the map", false,
                "The map shows which way you are looking with a cone in front of you.");
            // Another local switch, off by default; it swaps the square small map for a round one
            // with a rim.
            CysaRa.Content.MapLooks.Round = Config.Bind(SecQoL, "Round minimap", false,
                "The small map is round, with a rim, instead of square.");
        }

        /// <summary>Binds the carts on the map; the key is the one the pilots name.</summary>
        private void BindPackMapMarkers()
        {
            // A server switch placed under SecQoL. Its need, Ships and portals on the map, is not
            // bound in this method.
            CysaRa.Content.MapMarkers.Carts = Bind(SecQoL, "Carts on the map", false,
                "Carts show on the map beside ships and portals. Needs Ships and portals on the map. This is a server setting.");
        }

        /// <summary>Binds the pin name switch, a player option with the key PersonalChoice names.</summary>
        private void BindPackMapPinNames()
        {
            // A player option wrapped in Own with a false fallback. The description says the
            // hidden or shown state is remembered between sessions.
            CysaRa.Content.MapPinNames.Enabled = Own(Config.Bind(SecQoL, "Map pin name switch", false,
                "Adds a switch on the large map that hides or shows the pins' names, remembered between sessions. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the pin search, a player option with the key Step aside names.</summary>
        private void BindPackMapPinSearch()
        {
            // A player option wrapped in Own with a false fallback. The description says the
            // search keeps only pins whose name holds the typed text.
            CysaRa.Content.MapPinSearch.On = Own(Config.Bind(SecQoL, "Map pin search", false,
                "Adds a search box at the top of the large map that shows only the pins whose name holds what you type. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the closer map zoom; the key is MapZoom.SettingKey and readers hold it to 1 to 4.</summary>
        private void BindPackMapZoom()
        {
            // A zoom factor from 1 to 4, default 1, which is the low bound, so by default the
            // game's own zoom limit is kept. A value of 2 lets the map zoom twice as close as the
            // game allows.
            CysaRa.Content.MapZoom.Closer = Config.Bind(SecQoL, "Map zooms closer", 1f, new ConfigDescription(
                "How much closer the map zooms in than the game lets it: 1 is the game's own, 4 four times closer.",
                new AcceptableValueRange<float>(1f, 4f)));
        }

        /// <summary>Binds the mark explanations, a player option with the key HookGate names.</summary>
        private void BindPackMarkNotes()
        {
            // A player option wrapped in Own. The description lists ten combat marks, plus the
            // ward and heat marks and a piece's spell, that get notes, and it adds a journal page.
            CysaRa.Content.MarkNotes.Shown = Own(Config.Bind(SecQoL, "Mark explanations", false,
                "Short notes under the combat marks (life steal, critical hits, opener, bleeding, frost, chain lightning, fire, sunder, eitr on hit and thorns), the ward and heat marks and a piece's spell say what they do, and the journal gets a page of the marks on what you wear. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds Haldor's Megin bounties; the key is the one HookGate names.</summary>
        private void BindPackMeginBounties()
        {
            // Off by default. It needs Bounties and Saga Book, neither of which is bound here. The
            // reward is coin and an oath rune.
            CysaRa.Content.MeginBounties.Enabled = Bind(SecWorld, "Haldor Megin bounties", false,
                "Every few days Haldor may offer a hunt on a strong creature from the last boss's tier, paying coin and an oath rune. Needs Bounties and Saga Book. This is a server setting.");
        }

        /// <summary>Binds the Sassbreaker's called gifts; each key starts unbound.</summary>
        private void BindPackMelbelioSassbreaker()
        {
            // The first of three Sassbreaker keys, each defaulting to KeyboardShortcut.Empty.
            // While Legendaries start dormant is on, each needs a different waking stage: the
            // secondary for this horn.
            CysaRa.Content.MelbelioSassbreaker.HornKey = Config.Bind(SecWorld, "Sassbreaker horn key", KeyboardShortcut.Empty,
                "With the Sassbreaker in hand, press it to blow a horn that staggers and slows the foes round you; while Legendaries start dormant is on, only once it has woken as far as its secondary. Empty leaves it unbound.");
            // The herd key needs the area stage under dormant legendaries, one step later than the
            // horn's secondary.
            CysaRa.Content.MelbelioSassbreaker.HerdKey = Config.Bind(SecWorld, "Sassbreaker herd key", KeyboardShortcut.Empty,
                "With the Sassbreaker in hand, press it to send a herd of unicorns charging down a lane ahead; while Legendaries start dormant is on, only once it has woken as far as its area stage. Empty leaves it unbound.");
            // The finish key needs the special, the last stage, and the description says it spends
            // a full charge.
            CysaRa.Content.MelbelioSassbreaker.FinishKey = Config.Bind(SecWorld, "Sassbreaker finish key", KeyboardShortcut.Empty,
                "With the Sassbreaker in hand, press it for the fireworks finish, waves of strikes round where you stand, which spends a full charge; while Legendaries start dormant is on, only once it has woken to its special. Empty leaves it unbound.");
        }

        /// <summary>Binds the Sparkleguard's shout; the key starts unbound.</summary>
        private void BindPackMelbelioSparkleguard()
        {
            // The Sparkleguard is worn rather than held. Under dormant legendaries its shout needs
            // only that the piece has woken, not a particular stage.
            CysaRa.Content.MelbelioSparkleguard.LookKey = Config.Bind(SecWorld, "Sparkleguard look at me key", KeyboardShortcut.Empty,
                "While you wear the Sparkleguard, press it to shout: foes near you turn on you and hit softer for a while; while Legendaries start dormant is on, only once it has woken. Empty leaves it unbound.");
        }

        /// <summary>Binds how long HUD messages stay; readers hold it to the game's 4 to 12 seconds.</summary>
        private void BindPackMessageTime()
        {
            // The default and the low bound are both MessageTime.Game, and the high bound is
            // MessageTime.Longest, so by default messages stay for the game's own time and can
            // only be lengthened.
            CysaRa.Content.MessageTime.Seconds = Config.Bind(SecQoL, "Message seconds", CysaRa.Content.MessageTime.Game, new ConfigDescription(
                "How many seconds messages in the middle and corner of the screen stay before they fade. 4 is the game's own.",
                new AcceptableValueRange<float>(CysaRa.Content.MessageTime.Game, CysaRa.Content.MessageTime.Longest)));
        }

        /// <summary>
        /// Binds the CysaRa cape with the names the cape pilot gives its settings. Readers hold the
        /// boost to 0 to MidgardCape.MaxBoost percent; the pilot says it starts at 0.
        /// </summary>
        private void BindPackMidgardCape()
        {
            // Bound under SecPlayer. The description says the cape is given once per character,
            // only when the character spawns with a free bag slot, and goes into the bag when the
            // shoulders are taken.
            CysaRa.Content.MidgardCape.GiveOnFirstLogin = Bind(SecPlayer, "Give the CysaRa cape on first login", false,
                "Every character not yet given the CysaRa cape is given it once, when it spawns with a free bag slot, worn when the shoulders are free, in the bag otherwise. This is a server setting.");
            // An integer Range whose default and low bound are both 0, so no boost is given until
            // a server raises it. The ceiling is MidgardCape.MaxBoost.
            CysaRa.Content.MidgardCape.SkillBoost = Range(SecPlayer, "CysaRa cape skill boost", 0, 0, CysaRa.Content.MidgardCape.MaxBoost,
                "How much faster, in percent, its wearer learns skills while the CysaRa cape is worn. 0 teaches nothing. This is a server setting.");
        }

        /// <summary>
        /// Binds the five new skills one by one under New skills enabled; an unbound switch reads
        /// as on, so each starts on.
        /// </summary>
        private void BindPackMidgardSkills()
        {
            // The first of five skill switches, each defaulting to true under SecPlayer. All of
            // them need New skills enabled, which is not bound in this method.
            CysaRa.Content.MidgardSkills.MiningOn = Bind(SecPlayer, "Mining skill", true,
                "The Mining skill rises as you mine and shows in the skills list. Needs New skills enabled. This is a server setting.");
            // Foraging rises from picking, per the description.
            CysaRa.Content.MidgardSkills.ForagingOn = Bind(SecPlayer, "Foraging skill", true,
                "The Foraging skill rises as you pick and shows in the skills list. Needs New skills enabled. This is a server setting.");
            // The description says widening what you see at sea is a separate setting, Sailing
            // skill enabled. This switch only lets the skill rise and show in the list.
            CysaRa.Content.MidgardSkills.SailingOn = Bind(SecPlayer, "Sailing skill", true,
                "The Sailing skill rises as you steer a ship under way and shows in the skills list; it widens what you see at sea only with Sailing skill enabled. Needs New skills enabled. This is a server setting.");
            // The skill rises only while carrying at least half of what you can, so with a carry
            // limit of 300 the load must be 150 or more. A pet travelling with a loaded pack also
            // counts.
            CysaRa.Content.MidgardSkills.PackhorseOn = Bind(SecPlayer, "Packhorse skill", true,
                "The Packhorse skill rises as you walk, or with Mounts on ride, carrying at least half of what you can and as a pet with a loaded pack travels with you, and adds to what you can carry. Needs New skills enabled. This is a server setting.");
            // The only one of the five that also needs Underwater diving, per the description.
            CysaRa.Content.MidgardSkills.BreathingOn = Bind(SecPlayer, "Breath holding skill", true,
                "The Breath holding skill rises while your head is under water and adds to how long you can hold your breath. Needs New skills enabled and Underwater diving. This is a server setting.");
        }

        /// <summary>Binds the minimap wheel zoom, a player option with the key PersonalChoice and HookGate name.</summary>
        private void BindPackMinimapWheel()
        {
            // A player option wrapped in Own. The wheel zooms the small map either while the
            // pointer is shown over it or while the zoom key on the next line is held.
            CysaRa.Content.MinimapWheel.Enabled = Own(Config.Bind(SecQoL, "Minimap mouse wheel zoom", false,
                "With the small map shown, the mouse wheel zooms the small map instead of the camera: over the small map while the pointer is shown, or with the minimap zoom key held, once Minimap zoom key is set, as it is empty at first. On a server that controls player options, the server's value is used while you are connected."), false);
            // Empty by default and not wrapped in Own. While it stays empty, only the
            // shown-pointer case from the switch above applies.
            CysaRa.Content.MinimapWheel.Modifier = Config.Bind(SecQoL, "Minimap zoom key", KeyboardShortcut.Empty,
                "Hold it while the pointer is hidden to zoom the small map with the mouse wheel. Needs Minimap mouse wheel zoom.");
        }

        /// <summary>Binds the mooring posts; the key is the one the pilots name.</summary>
        private void BindPackMooringPost()
        {
            // Uses the literal section "10 - Sailing", the same section as the sea settings in
            // BindPackLivingWater.
            CysaRa.Content.MooringPost.Enabled = Bind("10 - Sailing", "Mooring posts", false,
                "Adds a post to tie a boat to, which keeps it in place for everyone without anyone staying near. This is a server setting.");
        }

        /// <summary>
        /// Binds Mosskin, in the style of the other bosses: the switch in 0 - Features, the rest in
        /// 6 - World. "Mosskin size" is the key Plugin.MigrateMosskinSize reads, and 1.4 the size
        /// it moved him to. Readers hold his health to 10 to 100000, his damage to 1 to 2000, his
        /// size to 0.2 to 4 and his arrival to 0 to 90 metres.
        /// </summary>
        private void BindPackMosskin()
        {
            // The master switch goes under "0 - Features". All CysaRa bosses, which the
            // description also lets add him, is not bound in this method.
            CysaRa.Content.Mosskin.Enabled = Bind("0 - Features", "Mosskin boss", false,
                "Adds Mosskin, a boss built on the troll with his own body and drops and his own copies of the troll's weapons, set to his own damage: once Eikthyr has fallen, a Mossheart put into the Moss Ring raises him, and he walks in to the stone. Off adds nothing unless All CysaRa bosses is on. This is a server setting.");
            // A float with a default of 5000, bounded to 10 through 100000. Per the description,
            // it is read at game start, so a server's value does not change it.
            CysaRa.Content.Mosskin.Health = Range(SecWorld, "Mosskin health", 5000f, 10f, 100000f,
                "How much health Mosskin has. With more players nearby it takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Mosskin boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Damage per blow, default 90, within 1 to 2000. It also sets the damage of his own
            // copies of the troll's weapons.
            CysaRa.Content.Mosskin.Damage = Range(SecWorld, "Mosskin damage", 90f, 1f, 2000f,
                "How hard one of Mosskin's blows lands, before armour. Needs Mosskin boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // A float from 0.2 to 4, default 1.4. Per the description, 1 is a troll's size, so 2
            // would make him twice a troll.
            CysaRa.Content.Mosskin.Size = Range(SecWorld, "Mosskin size", 1.4f, 0.2f, 4f,
                "Scales Mosskin; 1 is a troll's size. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
            // Arrival in metres, default 24, within 0 to 90. Zero is inside the range and puts him
            // beside the stone.
            CysaRa.Content.Mosskin.Arrive = Range(SecWorld, "Mosskin arrival distance", 24f, 0f, 90f,
                "How far from the Moss Ring Mosskin rises, in metres, before he walks in to the stone. 0 puts him beside the stone. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
            // The weakness is drawn from BossWeakness.Kinds with a default of Fire. The same list
            // feeds Mosskin shrugs off and the Red One's two choices.
            CysaRa.Content.Mosskin.WeakTo = Choice(SecWorld, "Mosskin weak to", "Fire", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage bites deeper into Mosskin. None adds no weakness to those of the creature he is built on, and Mosskin shrugs off still holds. Needs Mosskin boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The resistance defaults to Pierce. When both choices name the same kind, the
            // description says the weakness wins.
            CysaRa.Content.Mosskin.Resists = Choice(SecWorld, "Mosskin shrugs off", "Pierce", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage barely troubles Mosskin. Set to the same kind as Mosskin weak to and the weakness wins. Needs Mosskin boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
        }

        /// <summary>Binds Mosskin's music; an unbound switch reads as off.</summary>
        private void BindPackMosskinMusic()
        {
            // Off by default. The description names Cinematic boss fights, Cinematic boss music
            // and Mosskin rage as deciding which music plays.
            CysaRa.Content.MosskinMusic.Enabled = Bind(SecWorld, "Mosskin music", false,
                "Mosskin's fight plays his own music: one piece with Cinematic boss fights and Cinematic boss music, another from his first rage with Mosskin rage. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>
        /// Binds Mosskin's powers, each off by default so the fight is as it was. Readers hold the
        /// stages to 5 to 95 percent, the steps to 1 to 3 (the speed to 1 to 2), the quake's damage
        /// to 0 to 500 and its reach to 2 to 30 metres, the vines' reach to 5 to 60 metres, and
        /// both rests to 3 to 120 seconds.
        /// </summary>
        private void BindPackMosskinPowers()
        {
            // Off by default. With the three step multipliers below at their default of 1, turning
            // rage on changes no damage, speed or attack rate.
            CysaRa.Content.MosskinPowers.Rage = Bind(SecWorld, "Mosskin rage", false,
                "As Mosskin loses health he rages twice: at each step his swings land harder, come more often and he runs faster by Mosskin rage damage step, Mosskin rage attack rate step and Mosskin rage speed step, which change nothing at their default of 1. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
            // An integer percent, default 50, within 5 to 95.
            CysaRa.Content.MosskinPowers.SecondPhase = Range(SecWorld, "Mosskin second stage health", 50, 5, 95,
                "The health, in percent, at which Mosskin rages the first time, and his second stage begins. Needs Mosskin boss or All CysaRa bosses, and Mosskin rage or Cinematic boss fights. This is a server setting.");
            // Default 30, below the second stage's default of 50, so at the defaults the first
            // rage comes at 50 percent health and the second at 30.
            CysaRa.Content.MosskinPowers.ThirdPhase = Range(SecWorld, "Mosskin third stage health", 30, 5, 95,
                "The health, in percent, at which Mosskin rages the second time, and his third stage begins. Never above the second stage. Needs Mosskin boss or All CysaRa bosses, and Mosskin rage or Cinematic boss fights. This is a server setting.");
            // A damage multiplier per rage step, from 1 to 3. The low bound of 1 means rage can
            // never make his blows weaker.
            CysaRa.Content.MosskinPowers.DamageStep = Range(SecWorld, "Mosskin rage damage step", 1f, 1f, 3f,
                "How much harder Mosskin's blows land at each rage step, as a multiplier: 1.2 is a fifth harder a step. Needs Mosskin boss or All CysaRa bosses, and Mosskin rage. This is a server setting.");
            // The speed step is capped at 2, lower than the cap of 3 on the damage and rate steps.
            CysaRa.Content.MosskinPowers.SpeedStep = Range(SecWorld, "Mosskin rage speed step", 1f, 1f, 2f,
                "How much faster Mosskin moves at each rage step, as a multiplier. Needs Mosskin boss or All CysaRa bosses, and Mosskin rage. This is a server setting.");
            // Besides attack rate, the description divides the earthquake and vine cage rests by
            // this step. With the 18-second quake rest and a step of 1.5, one rage step leaves 12
            // seconds between quakes.
            CysaRa.Content.MosskinPowers.RateStep = Range(SecWorld, "Mosskin rage attack rate step", 1f, 1f, 3f,
                "How much more often Mosskin attacks and uses his powers at each rage step, as a multiplier. Needs Mosskin boss or All CysaRa bosses, and Mosskin rage. This is a server setting.");
            // Off by default. Per the description, the quake triggers when one of his overhead
            // blows lands.
            CysaRa.Content.MosskinPowers.Quake = Bind(SecWorld, "Mosskin earthquake", false,
                "The ground round Mosskin shakes and hurts those on it when one of his overhead blows lands. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
            // Quake damage, default 60. Zero is allowed, which leaves the quake doing no damage.
            CysaRa.Content.MosskinPowers.QuakeBite = Range(SecWorld, "Mosskin earthquake damage", 60f, 0f, 500f,
                "How much damage Mosskin's earthquake does. Needs Mosskin boss or All CysaRa bosses, and Mosskin earthquake. This is a server setting.");
            // Quake radius in metres, default 8, within 2 to 30.
            CysaRa.Content.MosskinPowers.QuakeReach = Range(SecWorld, "Mosskin earthquake radius", 8f, 2f, 30f,
                "How far round Mosskin, in metres, his earthquake reaches. Needs Mosskin boss or All CysaRa bosses, and Mosskin earthquake. This is a server setting.");
            // The least wait between quakes, default 18 seconds, within 3 to 120. It is divided by
            // the rate step while Mosskin rage is on.
            CysaRa.Content.MosskinPowers.QuakeRest = Range(SecWorld, "Mosskin earthquake seconds", 18f, 3f, 120f,
                "The least time, in seconds, between two of Mosskin's earthquakes, divided at each rage step by Mosskin rage attack rate step while Mosskin rage is on. Needs Mosskin boss or All CysaRa bosses, and Mosskin earthquake. This is a server setting.");
            // Off by default. The ring of roots holds whoever stands in it still.
            CysaRa.Content.MosskinPowers.Vines = Bind(SecWorld, "Mosskin vine cage", false,
                "Mosskin raises a ring of roots under a player near him, which holds whoever stands in it still. Needs Mosskin boss or All CysaRa bosses. This is a server setting.");
            // Reach in metres, default 20, within 5 to 60.
            CysaRa.Content.MosskinPowers.VineReach = Range(SecWorld, "Mosskin vine cage reach", 20f, 5f, 60f,
                "How near Mosskin, in metres, a player must be for the vines to come up under them. Needs Mosskin boss or All CysaRa bosses, and Mosskin vine cage. This is a server setting.");
            // The least wait between cages, default 25 seconds. With a rate step of 2, one rage
            // step leaves 12.5 seconds.
            CysaRa.Content.MosskinPowers.VineRest = Range(SecWorld, "Mosskin vine cage seconds", 25f, 3f, 120f,
                "The least time, in seconds, between two of Mosskin's vine cages, divided at each rage step by Mosskin rage attack rate step while Mosskin rage is on. Needs Mosskin boss or All CysaRa bosses, and Mosskin vine cage. This is a server setting.");
        }

        /// <summary>
        /// Binds the Red One with the keys the Red One pilot names; the other numbers follow the
        /// other bosses. Readers hold his health to 10 to 200000, his damage to 1 to 2000, his
        /// size to 0.5 to 3 and his arrival to 0 to 90 metres.
        /// </summary>
        private void BindPackRedOne()
        {
            // The master switch goes under "0 - Features". The description says the stone that
            // calls him is placed only while Saga stones enabled is on, which is not bound here.
            CysaRa.Content.RedOne.Enabled = Bind("0 - Features", "Red One boss", false,
                "Adds the Red One, a boss built on the Charred warrior: a Wanderer's Eye, crafted at the black forge once Fader is down, laid on the saga stone of the Red One's Rest calls him; that stone is only placed while Saga stones enabled is on. He drops Gungnir, his trophy and materials. Off, as it starts, adds nothing unless All CysaRa bosses is on. This is a server setting.");
            // Health defaults to 30000, and its ceiling of 200000 is twice Mosskin's. It is read
            // at game start.
            CysaRa.Content.RedOne.Health = Range(SecWorld, "Red One health", 30000f, 10f, 200000f,
                "How much health the Red One has. With more players nearby he takes less damage from each blow: by Boss scaling's share while it is on, else by the game's own scaling. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Spear damage, default 140. The throw, beam and lightning are worked out from it. The
            // sky spears instead use Red One sky spear damage from BindPackRedOnePowers.
            CysaRa.Content.RedOne.Damage = Range(SecWorld, "Red One damage", 140f, 1f, 2000f,
                "How hard the Red One's spear lands, before armour; his throw, beam and lightning are worked out from it, but not the spears he calls from the sky. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it, bar his lightning, worked out from the value in force as he takes it up.");
            // Size from 0.5 to 3, default 1.4, a narrower range than Mosskin's 0.2 to 4.
            CysaRa.Content.RedOne.Size = Range(SecWorld, "Red One size", 1.4f, 0.5f, 3f,
                "Scales the Red One; 1 is the Charred warrior's size. Needs Red One boss or All CysaRa bosses. This is a server setting.");
            // Arrival in metres, default 26, within 0 to 90.
            CysaRa.Content.RedOne.Arrive = Range(SecWorld, "Red One arrival distance", 26f, 0f, 90f,
                "How far from the saga stone the Red One appears, in metres, before he comes to it. Needs Red One boss or All CysaRa bosses. This is a server setting.");
            // The weakness defaults to Frost, from the same BossWeakness.Kinds list Mosskin uses.
            CysaRa.Content.RedOne.WeakTo = Choice(SecWorld, "Red One weak to", "Frost", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage bites deeper into the Red One. None adds no weakness to those of the creature he is built on, and Red One shrugs off still holds. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The resistance defaults to Lightning. When it matches the weakness, the weakness
            // wins.
            CysaRa.Content.RedOne.Resists = Choice(SecWorld, "Red One shrugs off", "Lightning", CysaRa.Content.BossWeakness.Kinds,
                "Which kind of damage barely troubles the Red One. Set to the same kind as Red One weak to and the weakness wins. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Off by default and read at game start, like his damage.
            CysaRa.Content.RedOne.Throws = Bind(SecWorld, "Red One throws his spear", false,
                "The Red One also throws his spear at you. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // The beam is off by default and also read at game start.
            CysaRa.Content.RedOne.Beam = Bind(SecWorld, "Red One spear beam", false,
                "The Red One also casts a beam of lightning out of his spear. Needs Red One boss or All CysaRa bosses. Read as the game starts, from that game's own values, so a server's value does not change it.");
            // Off by default. Unlike the throw and the beam, its description carries no game-start
            // note.
            CysaRa.Content.RedOne.Lightning = Bind(SecWorld, "Red One lightning", false,
                "The Red One also strikes from afar with a red lightning wave. Needs Red One boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>
        /// Binds the Red One's powers with the keys the Red One pilot names, each off by default so
        /// the fight is as it was. Readers hold the stages to 5 to 95 percent, the damage step to 1
        /// to 3, the wolves' health to 10 to 20000, the sky fall's damage to 1 to 1000 and its rest
        /// to 3 to 120 seconds.
        /// </summary>
        private void BindPackRedOnePowers()
        {
            // Off by default. The damage step, wolves and sky fall below all name this switch as a
            // need.
            CysaRa.Content.RedOnePowers.Stages = Bind(SecWorld, "Red One stages", false,
                "As the Red One loses health he steps up into a second and a third stage, at each of which his weapons' damage is multiplied by Red One stage damage step; at its default of 1 they hit no harder. Needs Red One boss or All CysaRa bosses. This is a server setting.");
            // An integer percent, default 65, within 5 to 95.
            CysaRa.Content.RedOnePowers.SecondPhase = Range(SecWorld, "Red One second stage health", 65, 5, 95,
                "The health, in percent, at which the Red One steps up to his second stage. Needs Red One boss or All CysaRa bosses, and Red One stages or Cinematic boss fights. This is a server setting.");
            // Default 30, so at the defaults he steps up at 65 and then at 30 percent health.
            CysaRa.Content.RedOnePowers.ThirdPhase = Range(SecWorld, "Red One third stage health", 30, 5, 95,
                "The health, in percent, at which the Red One steps up to his third stage. Never above the second stage. Needs Red One boss or All CysaRa bosses, and Red One stages or Cinematic boss fights. This is a server setting.");
            // A damage multiplier per stage, from 1 to 3. At 1 his weapons hit no harder.
            CysaRa.Content.RedOnePowers.DamageStep = Range(SecWorld, "Red One stage damage step", 1f, 1f, 3f,
                "How much harder the Red One's weapons hit at each stage, as a multiplier. Needs Red One boss or All CysaRa bosses, and Red One stages. This is a server setting.");
            // Off by default. The description calls Geri and Freki from the second stage, up to
            // four a stage.
            CysaRa.Content.RedOnePowers.Wolves = Bind(SecWorld, "Red One wolves", false,
                "From his second stage the Red One calls two full-grown wolves, Geri and Freki, to him, up to four a stage. Needs Red One boss or All CysaRa bosses, and Red One stages. This is a server setting.");
            // Health for each wolf, default 900, within 10 to 20000.
            CysaRa.Content.RedOnePowers.WolfHealth = Range(SecWorld, "Red One wolf health", 900f, 10f, 20000f,
                "How much health each of the Red One's wolves, Geri and Freki, has. Needs Red One boss or All CysaRa bosses, Red One stages and Red One wolves. This is a server setting.");
            // Off by default. The description starts the sky fall at the third stage only, with
            // each spot marked before the spears land.
            CysaRa.Content.RedOnePowers.SkyFall = Bind(SecWorld, "Red One calls the sky", false,
                "At his third stage the Red One brings spears down out of the sky with lightning where the players stand, each spot marked first. Needs Red One boss or All CysaRa bosses, and Red One stages. This is a server setting.");
            // Damage for each sky spear, default 105. This value is separate from Red One damage,
            // and the description adds some pierce.
            CysaRa.Content.RedOnePowers.SkyFallDamage = Range(SecWorld, "Red One sky spear damage", 105f, 1f, 1000f,
                "How much lightning damage a spear from the sky does, with some pierce besides. Needs Red One boss or All CysaRa bosses, Red One stages and Red One calls the sky. This is a server setting.");
            // The wait between falls, default 12 seconds. Unlike Mosskin's rests, no rate step
            // divides it in its description.
            CysaRa.Content.RedOnePowers.SkyFallRest = Range(SecWorld, "Red One sky spear seconds", 12f, 3f, 120f,
                "The time, in seconds, between two falls of spears from the sky. Needs Red One boss or All CysaRa bosses, Red One stages and Red One calls the sky. This is a server setting.");
            // Off by default. Its need lists only the boss switches, not Red One stages.
            CysaRa.Content.RedOnePowers.Ravens = Bind(SecWorld, "Red One ravens", false,
                "Two ravens wheel above the Red One. Needs Red One boss or All CysaRa bosses. This is a server setting.");
            // Off by default and likewise not tied to stages. The description says the feathers
            // fall the whole time he is out.
            CysaRa.Content.RedOnePowers.Aura = Bind(SecWorld, "Red One raven feathers", false,
                "Dark feathers keep drifting down off the Red One the whole time he is out, walking or standing still. Needs Red One boss or All CysaRa bosses. This is a server setting.");
        }

        /// <summary>Binds barding; the key is the one HookGate names.</summary>
        private void BindPackMountBarding()
        {
            // Off by default and needs Mounts, which is not bound in this method.
            CysaRa.Content.MountBarding.Allowed = Bind(SecPlayer, "Mount barding", false,
                "A ride can wear barding, a coat buckled on whose armour softens every blow the ride takes. Needs Mounts. This is a server setting.");
        }

        /// <summary>Binds the safe dismount; the key is the one HookGate and the pilots name.</summary>
        private void BindPackMountDismount()
        {
            // Goes under "0 - Features". The description says the first spot tried is the one the
            // game would pick, before others round the mount.
            CysaRa.Content.MountDismount.Enabled = Bind("0 - Features", "Safe dismount", false,
                "Leaving the saddle puts you on the first spot round the mount, trying where the game puts you first, that has a floor, room to stand and a clear way to it. Off: you get off where the game puts you. This is a server setting.");
        }

        /// <summary>Binds the mounts' guarding and perks.</summary>
        private void BindPackMountGuard()
        {
            // Off by default. The description has the mount keep guarding for a while after the
            // ride ends.
            CysaRa.Content.MountGuard.FightBack = Bind(SecPlayer, "Mounts fight for their rider", false,
                "A ridden mount bites the nearest foe in front of it or what last struck you, and keeps guarding you for a while after the ride. Needs Mounts. This is a server setting.");
            // Off by default. Per the description, wolf, boar, deer, troll and heavy mounts get
            // perks, while horses and dragons get none.
            CysaRa.Content.MountGuard.Perks = Bind(SecPlayer, "Mount perks", false,
                "Wolf, boar, deer and troll mounts and heavy ones such as the lox each get a perk of their own, such as a wolf healing from its bites or a heavy hide softening blows; other mounts, such as horses and dragons, get none. Needs Mounts. This is a server setting.");
        }

        /// <summary>
        /// Binds the mounts' size; an unbound growth reads as on, and readers hold the
        /// multiplier to 0.5 to 2.
        /// </summary>
        private void BindPackMountSize()
        {
            // Defaults to true. The description names level 5 as the level at which a growing
            // mount reaches full size.
            CysaRa.Content.MountSize.Growth = Bind(SecPlayer, "Mounts grow with their level", true,
                "A mount that can grow gets bigger as it levels up, up to its full size at level 5. Off keeps each at its starting size. Needs Mounts. This is a server setting.");
            // A float from 0.5 to 2, default 1. The description says the mount is never shrunk
            // below the creature's own size, so values below 1 only reduce mounts made bigger than
            // their creature.
            CysaRa.Content.MountSize.Multiplier = Range(SecPlayer, "Mount size multiplier", 1f, 0.5f, 2f,
                "Scales the size of saddled mounts of the kinds made bigger than their creature, never below the creature's own size. 1 is as made. Needs Mounts. This is a server setting.");
        }

        /// <summary>Binds the stepping aside key; it starts unbound.</summary>
        private void BindPackMoveAside()
        {
            // Bound under SecPlayer, empty by default. The description says companions step aside
            // for a few seconds.
            CysaRa.Content.MoveAside.Key = Config.Bind(SecPlayer, "Move aside key", KeyboardShortcut.Empty,
                "Press it and your tames and companions standing in your path step out of your way for a few seconds. Empty leaves it unbound.");
        }

        /// <summary>
        /// Binds the riding numbers and the host's list of creatures nobody rides. Readers hold
        /// the stamina drain to 0 to 2 and the fed regen to 1 to 5.
        /// </summary>
        private void BindPackMounts()
        {
            // A scale from 0 to 2, default 1. The description applies it to the game's own mounts
            // too, whether Mounts is on or not; 0.5 halves the drain.
            CysaRa.Content.Mounts.StaminaDrain = Range(SecPlayer, "Mount stamina drain", 1f, 0f, 2f,
                "Scales the stamina every saddled ride uses while ridden, the game's own as well, whether Mounts is on or not. 1 is the game's own, 0 rides for free. This is a server setting.");
            // A multiplier from 1 to 5. The low bound of 1 means fed mounts never regain stamina
            // slower than the game's own rate.
            CysaRa.Content.Mounts.FedRegen = Range(SecPlayer, "Fed mount stamina regen", 1f, 1f, 5f,
                "How much faster any fed saddled mount gets its stamina back, as a multiplier, whether Mounts is on or not. 1 is the game's own. This is a server setting.");
            // A comma-separated string defaulting to empty. Per the description, names match by
            // containment in any case, so "Boar" also stops any prefab whose name contains "boar".
            CysaRa.Content.Mounts.NotRidden = Bind(SecPlayer, "Creatures nobody rides", "",
                "Creature prefab names, separated by commas, that nobody can ride on this server, such as Wolf, Boar; a name also stops every creature whose prefab name contains it, in any case. Empty lets every mount be ridden. It holds with Mounts off too, for the game's own mounts. This is a server setting.");
        }

        /// <summary>Binds riding any tame big enough; readers hold the size factor to 0.5 to 3.</summary>
        private void BindPackMountsBySize()
        {
            // Off by default. The description gives qualifying tames the boar's saddle, scaled to
            // the creature's width, and leaves out creatures that fly or have their own saddle.
            CysaRa.Content.MountsBySize.Allowed = Bind(SecPlayer, "Ride any big tame", false,
                "Every tame creature that does not fly and has no saddle of its own, at least as big as a boar times Ride any big tame size, takes the boar's saddle, scaled to its width. Needs Mounts. This is a server setting.");
            // A share of a boar's size, from 0.5 to 3, default 1. It is shared with Tame any
            // creature, so 2 needs twice a boar's size for both riding and taming.
            CysaRa.Content.MountsBySize.MinSize = Range(SecPlayer, "Ride any big tame size", 1f, 0.5f, 3f,
                "How big a creature must be, as a share of a boar's size, for a tame to be ridden with Ride any big tame and for a wild one to be tamed with Tame any creature: 1 is a boar, 2 twice that. Needs Ride any big tame and Mounts, or Tame any creature. This is a server setting.");
        }

        /// <summary>Binds fighting from the saddle, under the section the pilots name.</summary>
        private void BindPackMountsFight()
        {
            // Goes under "0 - Features". The description turns the rider to face where they look.
            CysaRa.Content.MountsFight.Allowed = Bind("0 - Features", "Fight from the saddle", false,
                "A rider can swing, aim and shoot while riding, turned to face where they look. This is a server setting.");
        }

        /// <summary>Binds the village oaths.</summary>
        private void BindPackOaths()
        {
            // Off by default. It needs Village, Village talk and NPC factions, none of which is
            // bound here.
            CysaRa.Content.Oaths.Enabled = Bind(SecWorld, "Village oaths", false,
                "A player can swear a loyalty oath to the faction that holds a village, or renounce it, by talking to a villager near the village's middle, kept by the server for this world. Needs Village, Village talk and NPC factions. This is a server setting.");
        }

        /// <summary>Binds Odin at the spawn stones; the key is the one HookGate names, and an unbound entry reads as on.</summary>
        private void BindPackOdinStones()
        {
            // Defaults to true and is bound through Config.Bind without Own. The 22-metre trigger
            // distance appears only in the description text.
            CysaRa.Content.OdinStones.Wanted = Config.Bind(SecQoL, "Odin at the spawn stones", true,
                "The first time each character comes within 22 metres of the spawn stones, Odin the Red comes down from the sky beside them, speaks, and leaves again; after that, using a boss stone or the rune stone near them while holding the game's alternate place key opens his pages. Off leaves the stones as the game has them.");
        }

        /// <summary>Binds Odin's Alfodr's raven key; it starts unbound.</summary>
        private void BindPackOdinsAlfodr()
        {
            // Empty by default. Under dormant legendaries it needs only that the ravens' piece has
            // woken.
            CysaRa.Content.OdinsAlfodr.RavensKey = Config.Bind(SecWorld, "Alfodr ravens key", KeyboardShortcut.Empty,
                "While you wear the piece of Odin's Alfodr that holds the ravens, press it to fly or rest the ravens that mark nearby foes and what you hit; while Legendaries start dormant is on, only once that piece has woken. Empty leaves it unbound.");
        }

        /// <summary>Binds Gungnir's gifts, each on its own key; they start unbound.</summary>
        private void BindPackOdinsGungnirGifts()
        {
            // The first of three Gungnir keys. Like the Sassbreaker's, they need the secondary,
            // area and special stages in turn while Legendaries start dormant is on; this one
            // needs the secondary.
            CysaRa.Content.OdinsGungnirGifts.EyeKey = Config.Bind(SecWorld, "Gungnir eye key", KeyboardShortcut.Empty,
                "With Gungnir in hand, press it for Odin's Eye, which marks and slows foes near you; while Legendaries start dormant is on, only once it has woken as far as its secondary. Empty leaves it unbound.");
            // The call key needs the area stage.
            CysaRa.Content.OdinsGungnirGifts.CallKey = Config.Bind(SecWorld, "Gungnir call key", KeyboardShortcut.Empty,
                "With Gungnir in hand, press it to call warriors to fight beside you for a while; while Legendaries start dormant is on, only once it has woken as far as its area stage. Empty leaves it unbound.");
            // The storm key needs the special stage.
            CysaRa.Content.OdinsGungnirGifts.StormKey = Config.Bind(SecWorld, "Gungnir storm key", KeyboardShortcut.Empty,
                "With Gungnir in hand, press it for Ragnarok, waves of lightning round where you stand; while Legendaries start dormant is on, only once it has woken to its special. Empty leaves it unbound.");
        }

        /// <summary>Binds the keys held to write a weapon's name in lights; they start unbound.</summary>
        private void BindPackOdinsGungnirName()
        {
            // The first of four hold keys, all empty by default. Unlike the gift keys, none of
            // these is gated by waking in its description.
            CysaRa.Content.OdinsGungnirName.NameKey = Config.Bind(SecWorld, "Gungnir name key", KeyboardShortcut.Empty,
                "Hold it with Gungnir in hand to write its name in lights in the air ahead of you. Empty leaves it unbound.");
            // The key for Tordafen.
            CysaRa.Content.OdinsGungnirName.TordafenKey = Config.Bind(SecWorld, "Tordafen name key", KeyboardShortcut.Empty,
                "Hold it with Tordafen in hand to write its name in lights in the air ahead of you. Empty leaves it unbound.");
            // This one key serves two items, the Sassbreaker in hand or the Sparkleguard helm
            // worn, and always writes the same word.
            CysaRa.Content.OdinsGungnirName.LantenoKey = Config.Bind(SecWorld, "Lanteno name key", KeyboardShortcut.Empty,
                "Hold it with the Sassbreaker in hand or the Sparkleguard helm on to write LANTENO in lights in the air ahead of you. Empty leaves it unbound.");
            // The key for the creator's weapon.
            CysaRa.Content.OdinsGungnirName.CreatorKey = Config.Bind(SecWorld, "Creator name key", KeyboardShortcut.Empty,
                "Hold it with the creator's weapon in hand to write the creator's name in lights in the air ahead of you. Empty leaves it unbound.");
        }

        /// <summary>Binds the catch up of new places; the key is the one the village pilot names.</summary>
        private void BindPackOldPlaces()
        {
            // Off by default. It puts places into both unwalked and explored land. Villages of the
            // later lands go into explored land only with Villages in every biome in explored land
            // on.
            CysaRa.Content.OldPlaces.Enabled = Bind(SecWorld, "New places in old worlds", false,
                "The villages, boss altars, Red One shrine and undersea places CysaRa adds are put into a world made without them: registered in land nobody has walked, and set down in explored land once nobody is near, keeping their spacing. The villages of the later lands go only into new land unless Villages in every biome in explored land is on. Places already standing are left alone. This is a server setting.");
        }

        /// <summary>Binds the seeding of old worlds when they are hosted.</summary>
        private void BindPackOldWorlds()
        {
            // A narrower switch than the one above: per the description, it seeds only ungenerated
            // zones, once per world, and never touches explored land.
            CysaRa.Content.OldWorlds.Enabled = Bind(SecWorld, "New places in unexplored land of old worlds", false,
                "When you host a world made before CysaRa's places existed, the places it is missing are put into zones nobody has generated yet, once per world, with the game's own placing checks. Explored land and buildings are never touched. This is a server setting.");
        }

        /// <summary>
        /// Binds one furnace; the speed's key is the one the pilots name. Readers hold the speed
        /// to 0.01 or more and set no cap.
        /// </summary>
        private void BindPackOneFurnace()
        {
            // Off by default. Per the description, the smelter keeps working beside the furnace.
            CysaRa.Content.OneFurnace.Enabled = Bind(SecCraft, "One furnace", false,
                "The blast furnace also takes every ore the smelter takes, giving the same bars; the smelter keeps working. This is a server setting.");
            // Passed to Bind as a plain default with no bounds, unlike the Range calls around it.
            // The description multiplies it on top of the smelter speed multiplier, so 2 doubles
            // the furnace's rate over whatever that sets.
            CysaRa.Content.OneFurnace.BlastFurnaceSpeed = Bind(SecCraft, "Blast furnace speed multiplier", 1f,
                "The blast furnace's own speed, on top of the smelter speed multiplier: 1 is the normal rate, 2 twice as fast. This is a server setting.");
        }

        /// <summary>
        /// Binds the ore marks, player options with the keys PersonalChoice names. Readers hold
        /// the range to 5 to 200 metres and take 40 when unbound.
        /// </summary>
        private void BindPackOrePins()
        {
            // The first of four ore options wrapped in Own, each with a fallback matching its own
            // default.
            CysaRa.Content.OrePins.Enabled = Own(Config.Bind(SecQoL, "Mark ore on your map", false,
                "Ore rocks you come near are marked on your map with a pin of their ore. On a server that controls player options, the server's value is used while you are connected."), false);
            // Bounded to 5 to 200 metres by AcceptableValueRange inside Config.Bind, then wrapped
            // in Own with a fallback of 40, the same as the default.
            CysaRa.Content.OrePins.Reach = Own(Config.Bind(SecQoL, "Ore mark range", 40f, new ConfigDescription(
                "How near, in metres, an ore rock must be to be marked. Needs Mark ore on your map. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(5f, 200f))), 40f);
            // Pairs such as CopperOre=Copper: "=" joins the ore to its name and commas separate
            // the pairs. An empty string keeps the game's names.
            CysaRa.Content.OrePins.Labels = Own(Config.Bind(SecQoL, "Your own ore names", "",
                "Names of your own for the ore pins, as pairs separated by commas, such as CopperOre=Copper, TinOre=Tin. Empty keeps the game's names. Needs Mark ore on your map. On a server that controls player options, the server's value is used while you are connected."), "");
            // A comma-separated list of ore names never marked. The empty default marks every ore.
            CysaRa.Content.OrePins.LeftOut = Own(Config.Bind(SecQoL, "Ore left unmarked", "",
                "Ore names, separated by commas, that are never marked on your map. Empty marks every ore. Needs Mark ore on your map. On a server that controls player options, the server's value is used while you are connected."), "");
            // Bound without Own, unlike the four entries above it. The description says it holds
            // whatever the server says.
            CysaRa.Content.OrePins.Skip = Config.Bind(SecQoL, "Never mark ore for me", false,
                "Keeps ore marks off for you even while Mark ore on your map is on, whatever the server says.");
        }

        /// <summary>Binds the switch that yields to another loot mod; the key is OtherLoot.SettingKey.</summary>
        private void BindPackOtherLoot()
        {
            // Off by default. The description sets the rules both ways: gear another mod has
            // marked never gets a CysaRa rarity, and with Loot sets on, plain set pieces still
            // drop beside it.
            CysaRa.Content.OtherLoot.Enabled = Bind(SecWorld, "Another mod handles loot rarity", false,
                "Another mod, such as Epic Loot or Path of Valheiman, gives gear its rarity on this server, so CysaRa leaves that mod's rolls alone: gear it has marked never gets a CysaRa rarity or counts as a set piece, even while Loot rarity is on. While Loot rarity is off, CysaRa stands back, and with Loot sets on, set pieces still drop, plain, beside it. This is a server setting.");
        }

        /// <summary>Binds the Packhorse carry bonuses.</summary>
        private void BindPackPackhorseCarry()
        {
            // An empty string by default. The description's example "Run:20; Swim=10" shows both
            // ":" and "=" between a skill and its weight, and ";" between entries.
            CysaRa.Content.PackhorseCarry.FromSkills = Bind(SecPlayer, "Carry weight from skills", "",
                "Skills that add to what you can carry, each with the weight it adds at its top level, such as Run:20; Swim=10. With Packhorse skill and New skills enabled on, the Packhorse skill raises the sum. Empty adds nothing. This is a server setting.");
            // The cart weighs base carry ÷ raised carry of itself, never below a half. Base 300
            // raised to 450 gives 300/450 = two thirds. Raised to 900 gives a third, held up at a
            // half.
            CysaRa.Content.PackhorseCarry.EasierCarts = Bind(SecPlayer, "Carts are lighter for a strong back", false,
                "A cart you pull weighs only your base carry weight's share of your raised carry weight: at half again your base it weighs two thirds as much, never less than half. This is a server setting.");
        }

        /// <summary>
        /// Binds the passive boss powers with the keys the pilots name. Readers hold the strength
        /// to 0.05 to 1 (0.25 when unbound) and the burst to 5 to 300 seconds (30 when unbound).
        /// </summary>
        private void BindPackPassivePowers()
        {
            // Off by default. While on, the description says the power key is refused unless the
            // burst switch below is also on.
            CysaRa.Content.PassivePowers.Enabled = Bind(SecWorld, "Passive boss powers", false,
                "The guardian power you have earned is worn all the time as a weakened copy whenever the real power is not running. While this is on, the power key is refused unless Passive boss power burst is on. This is a server setting.");
            // A fraction from 0.05 to 1, default 0.25. Resistances drop one rank below 0.75 and
            // two below 0.35, so the default drops them two ranks.
            CysaRa.Content.PassivePowers.Strength = Range(SecWorld, "Passive boss power strength", 0.25f, 0.05f, 1f,
                "How much of the real power's numbers a passive power keeps: 0.25 is a quarter, 1 all of it, save that its one-off and over-time amounts are always dropped, and its resistances fall one rank below 0.75 and two below 0.35. Needs Passive boss powers. This is a server setting.");
            // Off by default. It only matters while Passive boss powers is on.
            CysaRa.Content.PassivePowers.Burst = Bind(SecWorld, "Passive boss power burst", false,
                "The power key still starts a short burst of the real power while passives are on. Needs Passive boss powers. This is a server setting.");
            // Integer seconds from 5 to 300, default 30. A power whose own length is 20 seconds
            // keeps 20, since a burst runs for the shorter of the two.
            CysaRa.Content.PassivePowers.BurstSeconds = Range(SecWorld, "Passive boss power burst seconds", 30, 5, 300,
                "How long, in seconds, a burst of the real power runs at most; a power that runs shorter keeps its own length. Needs Passive boss power burst and Passive boss powers. This is a server setting.");
        }

        /// <summary>Binds the pet packs.</summary>
        private void BindPackPetPacks()
        {
            // Off by default. The description limits opening the cargo to players a ward lets in,
            // and holds it to each portal's tier.
            CysaRa.Content.PetPacks.Enabled = Bind(SecPlayer, "Pet packs", false,
                "Adds a craftable pack a tame can wear, which carries cargo that any player a ward lets in opens by holding the use key on the tame. Portals hold the cargo to their own tier. This is a server setting.");
        }

        /// <summary>Binds the pieces left out; the key is PieceChoice.Key, the one the pilots name.</summary>
        private void BindPackPieceChoice()
        {
            // The key comes from PieceChoice.Key rather than a literal string. The empty default
            // takes no piece off the menus. The description lists which pieces can be removed and
            // which always stay.
            CysaRa.Content.PieceChoice.LeftOut = Bind(SecBuild, CysaRa.Content.PieceChoice.Key, "",
                "CysaRa's building pieces, by prefab or shown name and separated by commas, that are taken off the build menus. Only some can be: portals, roof and contraption pieces, rune pieces but the Rune lamp and the Hitching stake, mooring posts, Yule pieces (the Yule lantern too) and the like; its crafting stations, doors and other lanterns stay in whatever is named. Empty leaves every piece in. This is a server setting.");
        }

        /// <summary>
        /// Binds raising and lowering pieces; the switch is the one HookGate names. Readers hold
        /// the step to 0.01 to 1 metres and take 0.1 when unbound; the keys start unbound.
        /// </summary>
        private void BindPackPieceNudge()
        {
            // Off by default. The description caps the move at 2 metres either way, so with the
            // 0.1-metre step 20 presses reach the limit.
            CysaRa.Content.PieceNudge.Enabled = Bind(SecBuild, "Raise and lower pieces", false,
                "While placing a piece other than a plant, ground work or one bound to the ground, water, a ceiling or a portal's area, Raise piece key and Lower piece key, both empty at first, move it up or down, up to 2 metres either way; choosing another piece starts again at its own height. This is a server setting.");
            // Empty by default. Press or hold raises a piece by one step.
            CysaRa.Content.PieceNudge.UpKey = Config.Bind(SecBuild, "Raise piece key", KeyboardShortcut.Empty,
                "Press or hold it while placing a piece to raise it a step. Empty leaves it unbound. Needs Raise and lower pieces.");
            // Empty by default. Press or hold lowers a piece by one step.
            CysaRa.Content.PieceNudge.DownKey = Config.Bind(SecBuild, "Lower piece key", KeyboardShortcut.Empty,
                "Press or hold it while placing a piece to lower it a step. Empty leaves it unbound. Needs Raise and lower pieces.");
            // A step from 0.01 to 1 metre through AcceptableValueRange. At the top value of 1, two
            // presses reach the 2-metre limit; at 0.01 it takes 200.
            CysaRa.Content.PieceNudge.Step = Config.Bind(SecBuild, "Raise and lower step", 0.1f, new ConfigDescription(
                "How far, in metres, one press of the raise or lower key moves a piece. Needs Raise and lower pieces.",
                new AcceptableValueRange<float>(0.01f, 1f)));
        }

        /// <summary>
        /// Binds piece scaling. Readers hold the limit to 1 to 4 and take 2 when unbound; the keys
        /// start unbound.
        /// </summary>
        private void BindPackPieceScale()
        {
            // Off by default. The description leaves out ships, carts, plants, ground work and
            // pieces set on water, and needs both keys below set.
            CysaRa.Content.PieceScale.Enabled = Bind(SecBuild, "Piece scaling", false,
                "While placing a piece other than a ship, cart, plant, ground work or a piece set on water, the Bigger piece key and Smaller piece key scale it in steps, and it is built at that size. Needs Bigger piece key and Smaller piece key set, as they are empty at first. This is a server setting.");
            // A limit from 1 to 4, default 2. The smallest size is one over the limit: 2 gives
            // half to double, 4 a quarter to four times, and 1 allows no scaling.
            CysaRa.Content.PieceScale.Limit = Range(SecBuild, "Piece scaling limit", 2f, 1f, 4f,
                "How far a piece can be scaled either way: 2 lets it go from half to twice its size. Needs Piece scaling. This is a server setting.");
            // Empty by default. Press or hold makes the piece bigger.
            CysaRa.Content.PieceScale.BiggerKey = Config.Bind(SecBuild, "Bigger piece key", KeyboardShortcut.Empty,
                "Press or hold it while placing a piece to make it bigger. Empty leaves it unbound. Needs Piece scaling.");
            // Empty by default. Press or hold makes the piece smaller.
            CysaRa.Content.PieceScale.SmallerKey = Config.Bind(SecBuild, "Smaller piece key", KeyboardShortcut.Empty,
                "Press or hold it while placing a piece to make it smaller. Empty leaves it unbound. Needs Piece scaling.");
        }

        /// <summary>
        /// Binds free rotation's gizmo and keys; the gizmo is the player option PersonalChoice
        /// names. The keys start unbound.
        /// </summary>
        private void BindPackPieceTilt()
        {
            // A player option wrapped in Own with a false fallback. It needs Free rotation
            // enabled, which is not bound here.
            CysaRa.Content.PieceTilt.Gizmo = Own(Config.Bind(SecBuild, "Rotation gizmo", false,
                "While you place a piece that can turn, rings on it show its axes and the one last turned. Needs Free rotation enabled. On a server that controls player options, the server's value is used while you are connected."), false);
            // Empty by default. Held while scrolling, it tilts the piece instead of turning it.
            CysaRa.Content.PieceTilt.TiltScrollKey = Config.Bind(SecBuild, "Tilt scroll key", KeyboardShortcut.Empty,
                "Hold it while scrolling to tilt the piece you place instead of turning it. Empty leaves it unbound. Needs Free rotation enabled.");
            // Empty by default. Held while scrolling, it rolls the piece instead.
            CysaRa.Content.PieceTilt.RollScrollKey = Config.Bind(SecBuild, "Roll scroll key", KeyboardShortcut.Empty,
                "Hold it while scrolling to roll the piece you place instead of turning it. Empty leaves it unbound. Needs Free rotation enabled.");
            // The description steps the turn size from 90 down to 1 degree.
            CysaRa.Content.PieceTilt.StepKey = Config.Bind(SecBuild, "Rotation step key", KeyboardShortcut.Empty,
                "Press it while placing to step through the turn sizes, from 90 down to 1 degree. Empty leaves it unbound. Needs Free rotation enabled.");
            // This key lines the tilt up with the placement marker's facing.
            CysaRa.Content.PieceTilt.AlignKey = Config.Bind(SecBuild, "Align tilt key", KeyboardShortcut.Empty,
                "Press it while placing to line the tilt up with the way the placement marker faces. Empty leaves it unbound. Needs Free rotation enabled.");
        }

        /// <summary>Binds pinned recipes; the key is PinnedRecipes.SettingKey.</summary>
        private void BindPackPinnedRecipes()
        {
            // A plain Config.Bind, not a server setting. The description says it does nothing
            // while Plain crafting window is on.
            CysaRa.Content.PinnedRecipes.Enabled = Config.Bind(SecQoL, "Pinned recipes", false,
                "You can pin the recipes you use so they stay at the top of the crafting list. Not while Plain crafting window is on.");
        }

        /// <summary>Binds the room plants need; the key is the one the pilots name, and readers hold it to PlantRoom.Least to 1.</summary>
        private void BindPackPlantRoom()
        {
            // The low bound is PlantRoom.Least, and the high bound and the default are both 1, so
            // the room can only be reduced from the game's own. A value of 0.5 asks for half.
            CysaRa.Content.PlantRoom.Share = Range(SecCraft, "Room plants need", 1f, CysaRa.Content.PlantRoom.Least, 1f,
                "How much of the free room the game asks for round a plant it needs to grow: 1 is the game's own, 0.5 half of it. This is a server setting.");
        }

        /// <summary>Binds the planting preview, a player option with the key PersonalChoice names.</summary>
        private void BindPackPlanting()
        {
            // A player option wrapped in Own. It needs row length or width above 1 and a hoe size
            // key set; grow times show only with Show grow timers.
            CysaRa.Content.Planting.Preview = Own(Config.Bind(SecQoL, "Planting preview", false,
                "While planting a row, pale copies of the plant stand on the other spots of the row, red where it will not take, with a count of how many spots take; how long the crop takes to grow is shown only with Show grow timers on. Needs Planting row length or Planting row width above 1, and Scroll to size the hoe and cultivator with Hoe size key set. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>
        /// Binds the planting guide, player options with the keys PersonalChoice names. Readers
        /// hold the step to 0.01 to 0.5 metres and take 0.1 when unbound.
        /// </summary>
        private void BindPackPlantingGuide()
        {
            // The first of four planting options wrapped in Own. This one draws green and red
            // rings for where crops take.
            CysaRa.Content.PlantingGuide.Show = Own(Config.Bind(SecQoL, "Planting guide", false,
                "While placing a crop, rings on the ground show where it and the plants round it grow: green where the spot takes, red where it does not. On a server that controls player options, the server's value is used while you are connected."), false);
            // Snapping goes to the nearest spot where the crop grows. The nudge step on the last
            // of these lines sets how far each nudge moves it.
            CysaRa.Content.PlantingGuide.Snap = Own(Config.Bind(SecQoL, "Planting snap", false,
                "A crop being placed snaps to the nearest spot where it grows, and can be nudged from there in steps. On a server that controls player options, the server's value is used while you are connected."), false);
            // Off by default. The description blocks planting where the crop would not grow or
            // would stunt a neighbour, and shows a message saying why.
            CysaRa.Content.PlantingGuide.Restrict = Own(Config.Bind(SecQoL, "Planting restriction", false,
                "A crop is not planted where the game would let you place it but it would not grow, or where it would stunt a growing plant beside it, and a message says why when you try. On a server that controls player options, the server's value is used while you are connected."), false);
            // A step from 0.01 to 0.5 metres. The Own fallback of 0.1 matches the default.
            CysaRa.Content.PlantingGuide.Step = Own(Config.Bind(SecQoL, "Planting nudge step", 0.1f, new ConfigDescription(
                "How far, in metres, one nudge moves a snapped crop. Needs Planting snap. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(0.01f, 0.5f))), 0.1f);
        }

        /// <summary>
        /// Binds the gear tweaks. "Hide your helmet" is the player option PersonalChoice names;
        /// its key starts unbound.
        /// </summary>
        private void BindPackPlayerTweaks()
        {
            // The first of four server switches, all off by default. This one makes weapon and
            // tool changes instant.
            CysaRa.Content.PlayerTweaks.InstantWeapons = Bind(SecPlayer, "Instant weapon changes", false,
                "Weapons and tools are equipped and put away at once, without the game's wind-up. This is a server setting.");
            // The same for armour, capes, utility items and trinkets.
            CysaRa.Content.PlayerTweaks.InstantArmour = Bind(SecPlayer, "Instant armour changes", false,
                "Armour, capes, utility items and trinkets are put on and taken off at once, without the game's wind-up. This is a server setting.");
            // This keeps full running speed while a weapon is equipped or put away.
            CysaRa.Content.PlayerTweaks.EquipWhileRunning = Bind(SecPlayer, "Run while changing weapons", false,
                "You keep running at full speed while a weapon is equipped or put away. This is a server setting.");
            // A server gate for the player option below. The description says other players still
            // see the helmet.
            CysaRa.Content.PlayerTweaks.HideHelmetAllowed = Bind(SecPlayer, "Players may hide their helmet", false,
                "Players can choose to hide their helmet from their own view while still wearing it; other players still see it. Off shows every helmet. This is a server setting.");
            // The stored string is limited to Never, Indoors or Always. The Own fallback "Never"
            // matches the default.
            CysaRa.Content.PlayerTweaks.HideHelmet = Own(Config.Bind(SecPlayer, "Hide your helmet", "Never", new ConfigDescription(
                "When your helmet is hidden while you wear it: Never, Indoors or Always. Needs Players may hide their helmet. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueList<string>("Never", "Indoors", "Always"))), "Never");
            // Empty by default, not wrapped in Own. It switches between showing and hiding the
            // helmet.
            CysaRa.Content.PlayerTweaks.HideHelmetKey = Config.Bind(SecPlayer, "Hide your helmet key", KeyboardShortcut.Empty,
                "Press it to switch between showing and hiding your helmet. Empty leaves it unbound. Needs Players may hide their helmet.");
        }

        /// <summary>Binds the tiered portal frames, a player option with the key PersonalChoice and HookGate name.</summary>
        private void BindPackPortalFrames()
        {
            // A player option wrapped in Own. It needs Tiered portals enabled, which is not bound
            // here.
            CysaRa.Content.PortalFrames.Enabled = Own(Config.Bind(SecQoL, "Tiered portal frames", false,
                "The frame of each metal portal is tinted in its own metal, and the portal station's in gold. Needs Tiered portals enabled. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the portal links on the map; the key is PortalLinks.SettingKey.</summary>
        private void BindPackPortalLinks()
        {
            // A plain Config.Bind, off by default. The lines appear while the pointer is near a
            // portal on the large map.
            CysaRa.Content.PortalLinks.Enabled = Config.Bind(SecQoL, "Portal links on the map", false,
                "With the pointer near a portal on the large map, lines show which portals it links to.");
        }

        /// <summary>Binds picking a portal on the map, a player option with the key PersonalChoice and HookGate name.</summary>
        private void BindPackPortalMapPick()
        {
            // A player option wrapped in Own. It needs Portal destination picker or Portal
            // stations.
            CysaRa.Content.PortalMapPick.Enabled = Own(Config.Bind(SecQoL, "Pick a portal on the map", false,
                "The portal destination panel gets a button that opens the map, where a click on a portal picks it. Needs Portal destination picker or Portal stations. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds choosing portal links.</summary>
        private void BindPackPortalSetup()
        {
            // Off by default. The description has the server keep the links and check ward access.
            CysaRa.Content.PortalSetup.Enabled = Bind(SecWorld, "Choose portal links", false,
                "A player can choose which portal a portal links to, or mark one as the default new portals link to, instead of pairing by matching names; the server keeps the links and checks ward access. This is a server setting.");
        }

        /// <summary>
        /// Binds proximity voice. "Proximity voice" is the key the pilots and HookGate name; the
        /// device and activation keys are the ones ProximityVoice and PersonalChoice name. The
        /// bounds are VoiceMath's.
        /// </summary>
        private void BindPackProximityVoice()
        {
            // Off by default. A player talks only with Voice microphone on and either the talk key
            // or voice activation.
            CysaRa.Content.ProximityVoice.Enabled = Bind(SecWorld, "Proximity voice", false,
                "Players near each other can talk by voice, heard louder the closer they are; the server relays it. A player talks only with Voice microphone on, and Voice talk key or Voice activation. This is a server setting.");
            // The default, low bound and high bound all come from VoiceMath, so the range is
            // changed there, not here.
            CysaRa.Content.ProximityVoice.Range = Range(SecWorld, "Proximity voice range", CysaRa.Content.VoiceMath.StartRange, CysaRa.Content.VoiceMath.LeastRange, CysaRa.Content.VoiceMath.MostRange,
                "How far, in metres, a voice carries. Needs Proximity voice. This is a server setting.");
            // A server-wide mute list as a comma-separated string, separate from each player's own
            // list further down.
            CysaRa.Content.ProximityVoice.ServerMutes = Bind(SecWorld, "Proximity voice server mutes", "",
                "Names of players, separated by commas, that nobody on this server can hear. Needs Proximity voice. This is a server setting.");
            // A local Config.Bind, off by default, so a player only listens until they turn it on.
            CysaRa.Content.ProximityVoice.UseMicrophone = Config.Bind(SecQoL, "Voice microphone", false,
                "Your microphone is used for proximity voice: it sends while Voice talk key is held, which is empty at first, or whenever you speak with Voice activation on. Off: you only listen. Needs Proximity voice.");
            // Empty by default. It is used only while voice activation is off.
            CysaRa.Content.ProximityVoice.TalkKey = Config.Bind(SecQoL, "Voice talk key", KeyboardShortcut.Empty,
                "Hold it to talk when Voice activation is off. Empty leaves it unbound. Needs Proximity voice and Voice microphone.");
            // A player option wrapped in Own with a false fallback.
            CysaRa.Content.ProximityVoice.VoiceActivation = Own(Config.Bind(SecQoL, "Voice activation", false,
                "Your microphone sends whenever you speak above the activation level, instead of while the talk key is held. Needs Proximity voice and Voice microphone. On a server that controls player options, the server's value is used while you are connected."), false);
            // Decibels from VoiceMath.MeterFloorDb up to 0, default -40. Since 0 is the loudest
            // end, raising the value toward 0 needs louder speech before anything is sent.
            CysaRa.Content.ProximityVoice.ActivationLevel = Own(Config.Bind(SecQoL, "Voice activation level", -40f, new ConfigDescription(
                "How loud, in decibels, you must speak for voice activation to send. Needs Voice activation, Proximity voice and Voice microphone. On a server that controls player options, the server's value is used while you are connected.",
                new AcceptableValueRange<float>(CysaRa.Content.VoiceMath.MeterFloorDb, 0f))), -40f);
            // Empty by default; per the description, empty lets a microphone be picked.
            CysaRa.Content.ProximityVoice.Device = Config.Bind(SecQoL, "Voice microphone device", "",
                "The name of the microphone to use. Empty picks one. Needs Proximity voice and Voice microphone.");
            // Empty by default; per the description, empty uses the game's own output.
            CysaRa.Content.ProximityVoice.OutputDevice = Config.Bind(SecQoL, "Voice output device", "",
                "The name of the device voices play on. Empty uses the game's own. Needs Proximity voice.");
            // A volume from 0 up to VoiceMath.MostVolume, default 1, as sent.
            CysaRa.Content.ProximityVoice.Volume = Config.Bind(SecQoL, "Voice volume", 1f, new ConfigDescription(
                "How loud the voices you hear play: 1 is as sent, 0 silent. Needs Proximity voice.",
                new AcceptableValueRange<float>(0f, CysaRa.Content.VoiceMath.MostVolume)));
            // Both gain bounds come from VoiceMath. A value of 2 doubles the level before sending.
            CysaRa.Content.ProximityVoice.MicGain = Config.Bind(SecQoL, "Voice microphone gain", 1f, new ConfigDescription(
                "Scales your microphone before it is sent: 1 is as recorded, 2 twice as loud. Needs Proximity voice and Voice microphone.",
                new AcceptableValueRange<float>(CysaRa.Content.VoiceMath.LeastMicGain, CysaRa.Content.VoiceMath.MostMicGain)));
            // Off by default. Per the description, it is applied on top of the gain above.
            CysaRa.Content.ProximityVoice.AutoGain = Config.Bind(SecQoL, "Voice automatic gain", false,
                "Your microphone's level is evened out by itself before it is sent, on top of Voice microphone gain. Needs Proximity voice and Voice microphone.");
            // From 0 up to VoiceMath.MostDucking, default 0, which leaves the game's sound alone.
            CysaRa.Content.ProximityVoice.Ducking = Config.Bind(SecQoL, "Voice ducking", 0f, new ConfigDescription(
                "How much the game's sound is lowered while someone else talks: 0 not at all, 0.9 nearly silent. Needs Proximity voice.",
                new AcceptableValueRange<float>(0f, CysaRa.Content.VoiceMath.MostDucking)));
            // Off by default. Per the description, the server echoes the player's own voice back.
            CysaRa.Content.ProximityVoice.HearMyself = Config.Bind(SecQoL, "Hear your own voice", false,
                "The server sends your own voice back to you, to check how you sound. Needs Proximity voice and Voice microphone.");
            // A local mute list as a comma-separated string, separate from the server mutes.
            CysaRa.Content.ProximityVoice.MutedPlayers = Config.Bind(SecQoL, "Voice muted players", "",
                "Names of players, separated by commas, whose voices you do not hear. Needs Proximity voice.");
            // name=volume pairs separated by commas. Players not listed play at 1.
            CysaRa.Content.ProximityVoice.PlayerVolumes = Config.Bind(SecQoL, "Voice player volumes", "",
                "Your own volume for single players, as name=volume pairs separated by commas, such as Astrid=0.5. Players not listed play at 1. Needs Proximity voice.");
        }

        /// <summary>
        /// Binds queued weapon changes; the switch is the one HookGate names. Readers hold the
        /// window to 0.1 to 5 seconds and take 1 when unbound.
        /// </summary>
        private void BindPackQueuedWeaponChanges()
        {
            // Bound under SecCombat. The window is set by the seconds entry on the next line.
            CysaRa.Content.QueuedWeaponChanges.Enabled = Bind(SecCombat, "Queue weapon changes", false,
                "A weapon change pressed while you are still finishing a swing is remembered and done when the attack ends, instead of being ignored, if the attack ends within Queue weapon changes seconds of the press. This is a server setting.");
            // A float from 0.1 to 5 seconds, default 1. A change pressed 2 seconds before the
            // attack ends is dropped at the default but kept at 3.
            CysaRa.Content.QueuedWeaponChanges.Window = Range(SecCombat, "Queue weapon changes seconds", 1f, 0.1f, 5f,
                "How long, in seconds, a weapon change pressed during an attack is remembered. Needs Queue weapon changes. This is a server setting.");
        }

        /// <summary>Binds the quick slot bar, a player option.</summary>
        private void BindPackQuickBar()
        {
            // A player option wrapped in Own. Its description lists two settings it needs,
            // Equipment and quick slots allowed and Equipment and quick slots.
            CysaRa.Content.QuickBar.Enabled = Own(Config.Bind(SecQoL, "Quick slot bar", false,
                "Shows a row of your quick and food equipment slots on the HUD next to the hotbar. Needs Equipment and quick slots allowed and Equipment and quick slots. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds the ammo quiver bar, a player option with the key PersonalChoice and HookGate name.</summary>
        private void BindPackQuiver()
        {
            // A player option wrapped in Own. The per-place keys from the loop below and the Ammo
            // switch key pick ammo from this bar.
            CysaRa.Content.Quiver.Shown = Own(Config.Bind(SecCombat, "Ammo quiver bar", false,
                "While a weapon that shoots ammo is held, a bar shows up to four kinds of ammo you carry, the one in use lit; Ammo quiver key 1 to 4 pick the kind in that place of the bar, and Ammo switch key steps through your kinds in the bar's order, each once set, as they are empty at first. On a server that controls player options, the server's value is used while you are connected."), false);
            // Binds one key for each place up to Quiver.Size. Quiver.Keys must hold at least that
            // many slots, or the indexing throws.
            for (int place = 0; place < CysaRa.Content.Quiver.Size; place++)
            {
                // Keys are numbered from 1 while the array index starts at 0, so place 0 is bound
                // as "Ammo quiver key 1". Each key starts as KeyboardShortcut.Empty.
                CysaRa.Content.Quiver.Keys[place] = Config.Bind(SecCombat, "Ammo quiver key " + (place + 1), KeyboardShortcut.Empty,
                    "The key that picks the kind of ammo in place " + (place + 1) + " of the ammo quiver bar, counted from the left. Needs Ammo quiver bar. Empty turns the key off.");
            }
        }

        /// <summary>Binds the Ranching skill; the key is the one HookGate names.</summary>
        private void BindPackRanchingSkill()
        {
            // Off by default. The description has the skill bring faster taming, bigger yields, a
            // wider pantry reach and a higher breeding limit.
            CysaRa.Content.RanchingSkill.Enabled = Bind(SecPlayer, "Ranching skill", false,
                "Raising and slaughtering animals trains a Ranching skill that brings faster taming, bigger yields, a wider pantry reach and a higher breeding limit. This is a server setting.");
        }

        /// <summary>Binds the recipe settings; the key is the one HookGate names.</summary>
        private void BindPackRecipes()
        {
            // Off by default. The description says no recipe is added and the antler pickaxe is
            // left as it is.
            CysaRa.Content.Recipes.StoneAndAntlerPickaxes = Bind(SecCraft, "Stone and antler pickaxes", false,
                "Hits of the game's stone pickaxe on ore rocks, veins and giant remains do nothing, so it only breaks stone; no recipe is added and the antler pickaxe is left as it is. This is a server setting.");
        }

        /// <summary>
        /// Binds Red Hugin, a player option with the key PersonalChoice and
        /// Plugin.MigrateRedHugin name; it ships on.
        /// </summary>
        private void BindPackRedHugin()
        {
            CysaRa.Content.RedHugin.Enabled = Own(Config.Bind(SecQoL, "Red Hugin for CysaRa messages", true,
                "Meant to give CysaRa's own raven messages a red Hugin, so they are told apart from the game's lessons; nothing reads it but a settings migration that switches it on once, so it has no effect. On a server that controls player options, the server's value is used while you are connected."), false);
        }

        /// <summary>Binds re-equipping after a swim; the key is the one HookGate names.</summary>
        private void BindPackReequipAfterSwim()
        {
            // Off by default. The weapons held when going swimming are taken back in hand once on
            // one's feet.
            CysaRa.Content.ReequipAfterSwim.Enabled = Bind(SecPlayer, "Re-equip after swimming", false,
                "The weapons you held when you went swimming are taken back in hand once you are on your feet again. This is a server setting.");
        }

        /// <summary>
        /// Binds reviving a downed friend. Readers hold the downed time to 5 to 600 seconds, the
        /// hold to 0.5 to 30 seconds, the health to 1 to 100 percent and the reach to 8 to 256
        /// metres. The give up key starts unbound.
        /// </summary>
        private void BindPackRevive()
        {
            // Off by default. A dying player goes down only with a player up within the friend
            // range, or with a companion when Companions revive you is on.
            CysaRa.Content.Revive.Enabled = Bind(SecPlayer, "Revive", false,
                "A player about to die with another player up within Revive friend range, or with Companions revive you on one of their companions, goes down instead, and another player brings them back by holding interact near them, or that companion by staying beside them. This is a server setting.");
            // How long a downed player lasts, default 45 seconds, within 5 to 600.
            CysaRa.Content.Revive.DownedSeconds = Range(SecPlayer, "Revive downed seconds", 45f, 5f, 600f,
                "How long, in seconds, a downed player lasts before they die. Needs Revive. This is a server setting.");
            // How long the helper holds interact, default 5 seconds, within 0.5 to 30.
            CysaRa.Content.Revive.HoldSeconds = Range(SecPlayer, "Revive hold seconds", 5f, 0.5f, 30f,
                "How long, in seconds, another player holds interact, or with Companions revive you on a companion tends them, to bring a downed player back. Needs Revive. This is a server setting.");
            // A percent from 1 to 100, default 30. A revived player with 200 maximum health comes
            // back with 60.
            CysaRa.Content.Revive.HealthPercent = Range(SecPlayer, "Revive health percent", 30f, 1f, 100f,
                "How much of their health, in percent, a revived player comes back with. Needs Revive. This is a server setting.");
            // Metres from 8 to 256, default 64. The companion case also needs the companion within
            // 40 metres, a number that appears only in the description.
            CysaRa.Content.Revive.FriendRange = Range(SecPlayer, "Revive friend range", 64f, 8f, 256f,
                "How near, in metres, another player who is not down must be for a dying player to go down instead, or, with Companions revive you on and no such player near, one of their own companions, which must also be within 40 metres. Needs Revive. This is a server setting.");
            // Off by default. In that case, the description says a hit while down makes the player
            // bleed out.
            CysaRa.Content.Revive.DownedSafe = Bind(SecPlayer, "Revive downed are safe", false,
                "No hit reaches a downed player. Off: a hit while down makes them bleed out. Needs Revive. This is a server setting.");
            // Off by default. A companion can bring a player back only when no other player is
            // near.
            CysaRa.Content.Revive.CompanionsRevive = Bind(SecPlayer, "Companions revive you", false,
                "With no player near, a companion of yours can be the one who brings you back. Needs Revive. This is a server setting.");
            // A string defaulting to "cower". The description says an empty value also means
            // cower.
            CysaRa.Content.Revive.Pose = Bind(SecPlayer, "Revive downed pose", "cower",
                "The game's emote a downed player is shown in, such as cower or sit. Empty is cower. Needs Revive. This is a server setting.");
            // Empty by default and bound without Own. Pressing it while down gives up and dies at
            // once.
            CysaRa.Content.Revive.GiveUpKey = Config.Bind(SecPlayer, "Revive give up key", KeyboardShortcut.Empty,
                "Press it while down to give up and die at once. Empty leaves it unbound. Needs Revive.");
        }
    }
}
