// The content parts the plug-in adds (pieces, items, creatures, places), hooked up at start and made once the game's prefabs are there.
using System;
using Jotunn.Managers;

namespace CysaRa.Content
{
    /// <summary>
    /// Starts every content part: the parts that hook themselves up run their Init at once, and
    /// the parts that clone the game's prefabs run their Register once those prefabs are
    /// available. A part that throws is left out with a warning and the others still run.
    /// </summary>
    internal static class CustomContent
    {
        /// <summary>
        /// Set at the start of Init, so a second call to Init neither runs the parts' Init methods
        /// again nor adds a second Register handler to OnVanillaPrefabsAvailable.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Register stays subscribed after it runs, so if the event is raised again this flag keeps
        /// every part from cloning its prefabs a second time.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Runs the parts that need no game prefabs, in the listed order, then subscribes Register.
        /// Every call goes through Safe, which swallows exceptions, so the subscription at the end
        /// is reached even when some parts fail.
        /// </summary>
        internal static void Init()
        {
            if (_hooked)
            {
                return;
            }
            // Set before any part runs, so a part that calls Init again while being started gets
            // an immediate return instead of starting the whole list twice.
            _hooked = true;
            // BossRewards and HallowHunt appear here and again in Register: their Init runs now
            // and their Register later, and a failure in one stage does not stop the other.
            Safe("BossRewards", BossRewards.Init);
            Safe("BountyBoard", BountyBoard.Init);
            Safe("FoodBarrels", FoodBarrels.Init);
            Safe("GreatTree", GreatTree.Init);
            Safe("Guilds", Guilds.Init);
            Safe("HallowHunt", HallowHunt.Init);
            Safe("MooringPost", MooringPost.Init);
            Safe("ProximityVoice", ProximityVoice.Init);
            // Seasons, ServerCharacters and SiegeWatch join through RegisterCommand rather than
            // Init, behind the same Safe wrapper.
            Safe("Seasons", Seasons.RegisterCommand);
            Safe("ServerCharacters", ServerCharacters.RegisterCommand);
            Safe("SiegeWatch", SiegeWatch.RegisterCommand);
            Safe("SpearsForward", SpearsForward.Init);
            Safe("TwoHandsAsOne", TwoHandsAsOne.Init);
            Safe("UnderwaterPlaces", UnderwaterPlaces.Init);
            Safe("Village", Village.Init);
            // VillageLife also joins through RegisterCommand rather than Init.
            Safe("VillageLife", VillageLife.RegisterCommand);
            Safe("WeaponStances", WeaponStances.Init);
            Safe("WorldFinds", WorldFinds.Init);
            // Subscribed only after every Init above has run. Register is a method group, so
            // calling Init a second time would add the same handler again, but the _hooked guard
            // prevents that.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Runs each content part's Register in the listed order, one after another. A part that
        /// throws midway keeps whatever it had already done before the exception, and the parts
        /// after it still run.
        /// </summary>
        private static void Register()
        {
            if (_registered)
            {
                return;
            }
            // Set before the parts run, so a part that failed here is not retried when the event
            // fires again. It stays left out until the game restarts.
            _registered = true;
            // Each boss's altar or toll part is listed right after the boss itself, as with
            // Audulfr and AudulfrToll.
            Safe("Audulfr", Audulfr.Register);
            Safe("AudulfrToll", AudulfrToll.Register);
            Safe("Autobuild", Autobuild.Register);
            Safe("Backpack", Backpack.Register);
            Safe("BatteryPosts", BatteryPosts.Register);
            Safe("Blueprints", Blueprints.Register);
            Safe("Bokr", Bokr.Register);
            Safe("BokrAltar", BokrAltar.Register);
            // BossRewards' second stage; its Init already ran when Init was called.
            Safe("BossRewards", BossRewards.Register);
            Safe("BuildSites", BuildSites.Register);
            Safe("CampTents", CampTents.Register);
            Safe("CarriedMap", CarriedMap.Register);
            Safe("Companions", Companions.Register);
            Safe("CompanionBarracks", CompanionBarracks.Register);
            Safe("CompanionFeeder", CompanionFeeder.Register);
            Safe("CompanionJobs", CompanionJobs.Register);
            Safe("Contraptions", Contraptions.Register);
            Safe("CraftStations", CraftStations.Register);
            Safe("DeviceBattery", DeviceBattery.Register);
            Safe("DragonIncubator", DragonIncubator.Register);
            Safe("Enchanting", Enchanting.Register);
            Safe("ExtraPieces", ExtraPieces.Register);
            Safe("Fishing", Fishing.Register);
            Safe("Flashbang", Flashbang.Register);
            Safe("FocusRunes", FocusRunes.Register);
            Safe("ForgeStations", ForgeStations.Register);
            Safe("Gravejarl", Gravejarl.Register);
            Safe("GravejarlAltar", GravejarlAltar.Register);
            Safe("GroundTools", GroundTools.Register);
            Safe("GrudgeRope", GrudgeRope.Register);
            // HallowHunt's second stage; its Init already ran when Init was called.
            Safe("HallowHunt", HallowHunt.Register);
            Safe("Herbalism", Herbalism.Register);
            Safe("Horses", Horses.Register);
            Safe("Hraevengr", Hraevengr.Register);
            Safe("HraevengrAltar", HraevengrAltar.Register);
            Safe("Ideas56", Ideas56.Register);
            Safe("JarlsBench", JarlsBench.Register);
            Safe("LabelStation", LabelStation.Register);
            Safe("LanternColours", LanternColours.Register);
            Safe("LanternConstructs", LanternConstructs.Register);
            Safe("LanternRing", LanternRing.Register);
            Safe("Lanterns", Lanterns.Register);
            Safe("LeapStones", LeapStones.Register);
            Safe("LivingWater", LivingWater.Register);
            Safe("LootRunes", LootRunes.Register);
            Safe("MeginBounties", MeginBounties.Register);
            Safe("MidgardCape", MidgardCape.Register);
            Safe("MiningCommand", MiningCommand.Register);
            Safe("Mosskin", Mosskin.Register);
            Safe("MosskinAltar", MosskinAltar.Register);
            Safe("Mounts", Mounts.Register);
            Safe("OdinStones", OdinStones.Register);
            Safe("PackCollectors", PackCollectors.Register);
            Safe("PackDoors", PackDoors.Register);
            Safe("PackHearth", PackHearth.Register);
            Safe("PackMap", PackMap.Register);
            Safe("PackSkills", PackSkills.Register);
            Safe("PackWards", PackWards.Register);
            Safe("PackWorld", PackWorld.Register);
            Safe("PaintTable", PaintTable.Register);
            Safe("PetPacks", PetPacks.Register);
            Safe("Plantables", Plantables.Register);
            Safe("RedOne", RedOne.Register);
            Safe("RedOneShrine", RedOneShrine.Register);
            Safe("RestBench", RestBench.Register);
            Safe("RingBattery", RingBattery.Register);
            Safe("RingTutorial", RingTutorial.Register);
            Safe("RoofPieces", RoofPieces.Register);
            Safe("RuneAir", RuneAir.Register);
            Safe("RuneArms", RuneArms.Register);
            Safe("RuneDevices", RuneDevices.Register);
            Safe("RuneFan", RuneFan.Register);
            Safe("RuneGuide", RuneGuide.Register);
            Safe("RuneHand", RuneHand.Register);
            Safe("RuneHearth", RuneHearth.Register);
            Safe("RuneLights", RuneLights.Register);
            Safe("RuneStakes", RuneStakes.Register);
            Safe("Saga", Saga.Register);
            Safe("SeedBed", SeedBed.Register);
            Safe("ShipArms", ShipArms.Register);
            Safe("ShipCombat", ShipCombat.Register);
            Safe("ShipLamp", ShipLamp.Register);
            Safe("Shipyard", Shipyard.Register);
            Safe("SiegeShrine", SiegeShrine.Register);
            Safe("Structures", Structures.Register);
            Safe("SupporterLegendaries", SupporterLegendaries.Register);
            Safe("SupporterPerks", SupporterPerks.Register);
            Safe("TameFamily", TameFamily.Register);
            Safe("TamePens", TamePens.Register);
            Safe("TamerSteward", TamerSteward.Register);
            Safe("Thogn", Thogn.Register);
            Safe("ThognAltar", ThognAltar.Register);
            Safe("TieredPortals", TieredPortals.Register);
            Safe("TravelStone", TravelStone.Register);
            Safe("Ulfarr", Ulfarr.Register);
            Safe("UlfarrAltar", UlfarrAltar.Register);
            Safe("Underwater", Underwater.Register);
            Safe("UnderwaterGear", UnderwaterGear.Register);
            Safe("Vehicles", Vehicles.Register);
            Safe("VendorUnlocks", VendorUnlocks.Register);
            Safe("Vetr", Vetr.Register);
            Safe("VillageFolk", VillageFolk.Register);
            Safe("Vordr", Vordr.Register);
            Safe("VordrAltar", VordrAltar.Register);
            Safe("Waterfall", Waterfall.Register);
            Safe("Whetstones", Whetstones.Register);
            Safe("WildDragons", WildDragons.Register);
            Safe("WorkAreas", WorkAreas.Register);
            // The last part. After this, Register has done all its work and returns.
            Safe("YulePieces", YulePieces.Register);
        }

        /// <summary>
        /// Runs one part and catches any exception it throws. The exception is written to the log
        /// as a warning naming the part, and nothing is rethrown, so the caller always goes on to
        /// the next line.
        /// </summary>
        private static void Safe(string part, Action run)
        {
            try
            {
                run();
            }
            catch (Exception e)
            {
                // Joining the exception to the string calls its ToString, so the log line carries
                // the exception type, message and stack trace, not just the message.
                Plugin.Log.LogWarning(part + " could not be made, so it is left out. Everything else is unaffected. " + e);
            }
        }
    }
}
