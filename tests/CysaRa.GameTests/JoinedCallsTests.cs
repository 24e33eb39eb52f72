// Tests of first-commit methods that nothing called before: each is reached where the program now joins it, in the one
// start of the host in this process.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    /// <summary>
    /// Runs in the shared in-process host's collection, which has parallel runs turned off, so
    /// these tests take turns with every other test that changes the one running game.
    /// </summary>
    [Collection(HostRun.InProcess)]
    public class JoinedCallsTests
    {
        /// <summary>
        /// These lines are joined with the other in-process tests' settings before the single
        /// start, so the features they turn on stay on for every test in this process.
        /// </summary>
        internal const string Settings = "[0 - Features]\nCompanions = true\nCreature traits = true\n"
            + "[2 - Player]\nUnderwater diving = true\n"
            + "[6 - World]\nNPC factions = true\nFaction fame = true\nDiplomacy = true\nVillage = true\nVillage talk = true\n";

        /// <summary>
        /// Looks a type up by full name in the CysaRa assembly loaded into the shared start's own
        /// context.
        /// </summary>
        private static Type Ours(string name) => Type("CysaRa", name);

        /// <summary>
        /// Counts the message log's lines that contain the words. Each test compares against a
        /// count taken before it acts, so earlier lines in the long-running game do not matter.
        /// </summary>
        private static int Said(string words)
        {
            var log = (IEnumerable)HostRun.Field(HostRun.Field(Game("MessageHud"), "instance"), "m_messageLog");
            return log.Cast<string>().Count(line => line.Contains(words));
        }

        // A neighbour whose overlap is on is told to the player as the player spawns.
        [Fact]
        public void SpawningTellsTheOverlapsWithOtherMods()
        {
            // The chainloader's plugin table, keyed by plugin id; an entry is added here so the
            // host finds a neighbour plugin it knows of.
            var plugins = (IDictionary)HostRun.Field(Type("BepInEx", "BepInEx.Bootstrap.Chainloader"), "PluginInfos");
            object info = Activator.CreateInstance(Type("BepInEx", "BepInEx.PluginInfo"));
            info.GetType().GetProperty("Metadata").SetValue(info,
                Activator.CreateInstance(Type("BepInEx", "BepInEx.BepInPlugin"), "com.damia.ageofjarls", "AgeOfJarls", "1.0.0"));
            plugins["com.damia.ageofjarls"] = info;
            try
            {
                int before = Said("AgeOfJarls");
                // OnSpawned is called directly with false; exactly one new line naming the
                // neighbour is expected.
                Invoke(LocalPlayer, "OnSpawned", false);
                Assert.Equal(before + 1, Said("AgeOfJarls"));
            }
            finally
            {
                // The fake entry is taken out and OtherMods' Refresh is called, since the game and
                // the table go on for the later tests.
                plugins.Remove("com.damia.ageofjarls");
                Invoke(Ours("CysaRa.OtherMods"), "Refresh");
            }
        }

        // A bow is not drawn while the diver's head is under water, and the player is told why.
        [Fact]
        public void ABowIsNotDrawnUnderWater()
        {
            object player = LocalPlayer;
            object prefab = Invoke(HostRun.Field(Game("ObjectDB"), "instance"), "GetItemPrefab", "Bow");
            object bow = Invoke(player, "PickupPrefab", prefab, 0, true);
            object shared = HostRun.Field(bow, "m_shared");
            // If the bow's shared data has no attack, one is given, so StartAttack is called on a
            // bow that has one.
            if (HostRun.Field(shared, "m_attack") == null) SetField(shared, "m_attack", Activator.CreateInstance(Game("Attack")));
            Type diving = Ours("CysaRa.Content.Diving");
            // HeadUnder is a static flag on Diving, set here directly rather than by moving the
            // player into water; finally clears it again.
            SetField(diving, "HeadUnder", true);
            try
            {
                int before = Said("You cannot draw a bow under water.");
                // StartAttack is reached through GetMethod because HostRun.Invoke picks the
                // overload from each argument's GetType(), which a null argument cannot give.
                Assert.False((bool)Game("Humanoid").GetMethod("StartAttack").Invoke(player, new object[] { null, false }));
                Assert.Equal(before + 1, Said("You cannot draw a bow under water."));
            }
            finally
            {
                SetField(diving, "HeadUnder", false);
                // The bow is unequipped before it is removed, leaving the inventory as it was.
                Invoke(player, "UnequipItem", bow, false);
                Invoke(Invoke(player, "GetInventory"), "RemoveItem", bow);
            }
        }

        // The Ashen Host's raid passes over a player with a pact with it; another raid still finds the player.
        [Fact]
        public void AFactionsRaidPassesOverAPlayerAtPeaceWithIt()
        {
            Type diplomacy = Ours("CysaRa.Content.Diplomacy");
            string key = (string)Invoke(Ours("CysaRa.Content.Fame"), "KeyOf", LocalPlayer);
            object bond = Invoke(diplomacy, "BondOf", key, 2, true);
            // The pact is set to a high until-value for this test and put back to -1 in finally.
            SetField(bond, "PactUntil", 100000);
            try
            {
                object events = HostRun.Field(Game("RandEventSystem"), "instance");
                object zdo = Activator.CreateInstance(Game("ZDO"));
                Invoke(zdo, "SetPosition", Invoke(HostRun.Field(Game("ZNet"), "instance"), "GetReferencePosition"));
                // A List<ZDO> is made with MakeGenericType because ZDO is only known at run time
                // from the start's context; Invoke matches GetValidEventPoints by this exact
                // argument type.
                IList characters = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(Game("ZDO")));
                characters.Add(zdo);
                // With the same one character, the Ashen Host's raid finds no point while another
                // raid finds one, so only the raid of the side with the pact passes over the
                // player.
                Assert.Empty((IList)Invoke(events, "GetValidEventPoints", Raid("mp_siege_ashen_host"), characters));
                Assert.Single((IList)Invoke(events, "GetValidEventPoints", Raid("army_eikthyr"), characters));
            }
            finally
            {
                SetField(bond, "PactUntil", -1);
            }
        }

        // A raid near a base that starts by a player allied with the Hearthguard brings their band, and the player is told.
        [Fact]
        public void ARaidThatStartsBringsTheAlliesBand()
        {
            string key = (string)Invoke(Ours("CysaRa.Content.Fame"), "KeyOf", LocalPlayer);
            object bond = Invoke(Ours("CysaRa.Content.Diplomacy"), "BondOf", key, 1, true);
            SetField(bond, "AllyUntil", 100000);
            object events = HostRun.Field(Game("RandEventSystem"), "instance");
            // The zero vector is used only in finally, to clear the running event.
            object nowhere = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Vector3"), 0f, 0f, 0f);
            try
            {
                object raid = Raid("army_eikthyr");
                // Near-base-only and a 100 range are set on the raid, making it the kind of raid
                // near a base that this test is about.
                SetField(raid, "m_nearBaseOnly", true);
                SetField(raid, "m_eventRange", 100f);
                int before = Said("Your allies come to help!");
                Invoke(events, "SetRandomEvent", raid, Invoke(HostRun.Field(Game("ZNet"), "instance"), "GetReferencePosition"));
                Assert.Equal(before + 1, Said("Your allies come to help!"));
            }
            finally
            {
                SetField(bond, "AllyUntil", -1);
                // Clearing the event passes a null raid, so the method is found with GetMethod for
                // the same reason as StartAttack above.
                Game("RandEventSystem").GetMethod("SetRandomEvent").Invoke(events, new object[] { null, nowhere });
            }
        }

        // A Burning creature's blow comes with a quarter of it more as fire.
        [Fact]
        public void ABurningCreaturesBlowAddsFire()
        {
            object scene = Field(Game("ZNetScene"), "instance");
            object zdos = Field(Game("ZDOMan"), "instance");
            object zdo = Invoke(zdos, "CreateNewZDO", Vector(-320f, 0f, -300f), Hash("Greydwarf"));
            // The affix is written to the ZDO before CreateObject, so the creature built from it
            // starts out Burning.
            Invoke(zdo, "Set", "MP_Affix", (int)Enum.Parse(Ours("CysaRa.Content.Affix"), "Burning"));
            object foe = Invoke(scene, "CreateObject", zdo);
            object struck = Invoke(scene, "CreateObject", Invoke(zdos, "CreateNewZDO", Vector(-322f, 0f, -300f), Hash("Greydwarf")));
            object victim = Component(struck, Game("Character"));
            try
            {
                // The damage is read, changed and written back, since for a value type the read
                // gives a boxed copy and changing it alone would not reach the hit.
                object hit = Activator.CreateInstance(Game("HitData"));
                object damage = Field(hit, "m_damage");
                SetField(damage, "m_blunt", 8f);
                SetField(hit, "m_damage", damage);
                Invoke(hit, "SetAttacker", Component(foe, Game("Character")));
                float had = (float)Invoke(victim, "GetHealth");
                Invoke(victim, "Damage", hit);
                // 8 blunt times a quarter gives 2 fire, and the victim's health falls by 8 + 2 =
                // 10.
                Assert.Equal(2f, (float)Field(Field(hit, "m_damage"), "m_fire"), 3);
                Assert.Equal(10f, had - (float)Invoke(victim, "GetHealth"), 3);
            }
            finally
            {
                Invoke(scene, "Destroy", foe);
                Invoke(scene, "Destroy", struck);
            }
        }

        // A kill the server hears of counts toward the killer's hunt errand near its place, not far off, with the leaderboard off.
        [Fact]
        public void AReportedKillCountsTowardAHuntErrand()
        {
            Type errands = Ours("CysaRa.Content.VillageErrands");
            string key = (string)Invoke(Ours("CysaRa.Content.Fame"), "KeyOf", LocalPlayer);
            // EnsureLoaded runs first so the Active table is in place before the errand is put in
            // it under the player's key.
            Invoke(errands, "EnsureLoaded");
            object errand = Activator.CreateInstance(Ours("CysaRa.Content.VillageErrands+Errand"));
            SetField(errand, "Kind", 1);
            SetField(errand, "Target", "near");
            SetField(errand, "Need", 2);
            SetField(errand, "At", Vector(900f, 0f, 900f));
            var active = (IDictionary)HostRun.Field(errands, "Active");
            active[key] = errand;
            // The stand-in's Greydwarf is of the forest's monsters, as the game's is.
            object greydwarf = Component(Invoke(HostRun.Field(Game("ZNetScene"), "instance"), "GetPrefab", "Greydwarf"), Game("Character"));
            object faction = HostRun.Field(greydwarf, "m_faction");
            // The prefab's faction is saved and restored in finally, since later spawns in this
            // game share the prefab.
            SetField(greydwarf, "m_faction", Enum.Parse(Game("Character+Faction"), "ForestMonsters"));
            bool board = Leaderboard(false);
            try
            {
                // Distances from the errand's place at (900, 900): 10 counts, 300 does not, and
                // about 11.2 brings Done to the Need of 2.
                Slay(Spawned("Greydwarf", 910f, 900f));
                Assert.Equal(1, HostRun.Field(errand, "Done"));
                Slay(Spawned("Greydwarf", 1200f, 900f));
                Assert.Equal(1, HostRun.Field(errand, "Done"));
                Slay(Spawned("Greydwarf", 890f, 905f));
                Assert.Equal(2, HostRun.Field(errand, "Done"));
            }
            finally
            {
                active.Remove(key);
                SetField(greydwarf, "m_faction", faction);
                Leaderboard(board);
            }
        }

        // Slaying a villager lowers the killer's Hearthguard reputation, noted in the ledger; slaying a fighter of a
        // side the killer has a pact with breaks it.
        [Fact]
        public void SlayingAVillagerOrAFighterOfASideAtPeaceCostsTheKiller()
        {
            Type fame = Ours("CysaRa.Content.Fame");
            Type diplomacy = Ours("CysaRa.Content.Diplomacy");
            string key = (string)Invoke(fame, "KeyOf", LocalPlayer);
            int reputation = (int)Invoke(fame, "Reputation", key);
            // The ledger array is held by reference, so the later read of kept[2] sees what the
            // kill changed; the villager's death is expected to take 8 from it.
            var kept = (int[])HostRun.Field(Invoke(diplomacy, "BondOf", key, 1, true), "Ledger");
            int slain = kept[2];
            object bond = Invoke(diplomacy, "BondOf", key, 3, true);
            SetField(bond, "PactUntil", 100000);
            int broken = (int)HostRun.Field(bond, "Broken");
            object fighter = Spawned("Greydwarf", 950f, -920f);
            // The fighter is marked with side 3 on its ZDO, the same side the pact above is with.
            Invoke(Invoke(Component(fighter, Game("ZNetView")), "GetZDO"), "Set", "MP_FactionSide", 3);
            bool board = Leaderboard(false);
            try
            {
                Slay(Spawned("MP_Villager", 950f, -900f));
                // At most, not exactly, 8 lower, as the kill may lower the reputation by more.
                Assert.True((int)Invoke(fame, "Reputation", key) <= reputation - 8, "the villager's death cost no reputation");
                Assert.Equal(slain - 8, kept[2]);
                Slay(fighter);
                Assert.Equal(broken + 1, HostRun.Field(bond, "Broken"));
                Assert.True((int)HostRun.Field(bond, "PactUntil") < 100000, "the pact outlived the kill");
            }
            finally
            {
                // Both PactUntil and WarUntil are put back to -1 whatever the kill changed.
                SetField(bond, "PactUntil", -1);
                SetField(bond, "WarUntil", -1);
                Leaderboard(board);
            }
        }

        // The kills here are handed on with "Server leaderboard" off, and stay off its rows; it was on or off before.
        private static bool Leaderboard(bool on)
        {
            // The setting's private entry is reached by reflection; its Value is set and the
            // earlier value returned so finally can restore it.
            object entry = HostRun.Field(HostRun.Field(Ours("CysaRa.Plugin"), "ServerLeaderboard"), "_entry");
            bool was = (bool)entry.GetType().GetProperty("Value").GetValue(entry);
            entry.GetType().GetProperty("Value").SetValue(entry, on);
            return was;
        }

        /// <summary>
        /// Spawns at (x, 0, z) by creating a ZDO keyed by the game's stable hash of the prefab name
        /// and then building the object from it.
        /// </summary>
        private static object Spawned(string prefab, float x, float z)
        {
            object zdo = Invoke(HostRun.Field(Game("ZDOMan"), "instance"), "CreateNewZDO", Vector(x, 0f, z), Hash(prefab));
            return Invoke(HostRun.Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
        }

        // The local player's blow that kills.
        private static void Slay(object creature)
        {
            // A hit of 1e10 damage outweighs any creature's health, and the local player is its
            // attacker so the kill is counted as theirs.
            object hit = Activator.CreateInstance(Game("HitData"), 1e10f);
            Invoke(hit, "SetAttacker", LocalPlayer);
            Invoke(Component(creature, Game("Character")), "Damage", hit);
        }

        /// <summary>
        /// A bare RandomEvent carrying only its name; the tests set any further fields they need on
        /// it.
        /// </summary>
        private static object Raid(string name)
        {
            object raid = Activator.CreateInstance(Game("RandomEvent"));
            SetField(raid, "m_name", name);
            return raid;
        }
    }
}
