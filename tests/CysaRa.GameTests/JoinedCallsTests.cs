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
    [Collection(HostRun.InProcess)]
    public class JoinedCallsTests
    {
        internal const string Settings = "[0 - Features]\nCompanions = true\nCreature traits = true\n"
            + "[2 - Player]\nUnderwater diving = true\n"
            + "[6 - World]\nNPC factions = true\nFaction fame = true\nDiplomacy = true\n";

        private static Type Ours(string name) => Type("CysaRa", name);

        private static int Said(string words)
        {
            var log = (IEnumerable)HostRun.Field(HostRun.Field(Game("MessageHud"), "instance"), "m_messageLog");
            return log.Cast<string>().Count(line => line.Contains(words));
        }

        // A neighbour whose overlap is on is told to the player as the player spawns.
        [Fact]
        public void SpawningTellsTheOverlapsWithOtherMods()
        {
            var plugins = (IDictionary)HostRun.Field(Type("BepInEx", "BepInEx.Bootstrap.Chainloader"), "PluginInfos");
            object info = Activator.CreateInstance(Type("BepInEx", "BepInEx.PluginInfo"));
            info.GetType().GetProperty("Metadata").SetValue(info,
                Activator.CreateInstance(Type("BepInEx", "BepInEx.BepInPlugin"), "com.damia.ageofjarls", "AgeOfJarls", "1.0.0"));
            plugins["com.damia.ageofjarls"] = info;
            try
            {
                int before = Said("AgeOfJarls");
                Invoke(LocalPlayer, "OnSpawned", false);
                Assert.Equal(before + 1, Said("AgeOfJarls"));
            }
            finally
            {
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
            if (HostRun.Field(shared, "m_attack") == null) SetField(shared, "m_attack", Activator.CreateInstance(Game("Attack")));
            Type diving = Ours("CysaRa.Content.Diving");
            SetField(diving, "HeadUnder", true);
            try
            {
                int before = Said("You cannot draw a bow under water.");
                Assert.False((bool)Game("Humanoid").GetMethod("StartAttack").Invoke(player, new object[] { null, false }));
                Assert.Equal(before + 1, Said("You cannot draw a bow under water."));
            }
            finally
            {
                SetField(diving, "HeadUnder", false);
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
            SetField(bond, "PactUntil", 100000);
            try
            {
                object events = HostRun.Field(Game("RandEventSystem"), "instance");
                object zdo = Activator.CreateInstance(Game("ZDO"));
                Invoke(zdo, "SetPosition", Invoke(HostRun.Field(Game("ZNet"), "instance"), "GetReferencePosition"));
                IList characters = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(Game("ZDO")));
                characters.Add(zdo);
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
            object nowhere = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.Vector3"), 0f, 0f, 0f);
            try
            {
                object raid = Raid("army_eikthyr");
                SetField(raid, "m_nearBaseOnly", true);
                SetField(raid, "m_eventRange", 100f);
                int before = Said("Your allies come to help!");
                Invoke(events, "SetRandomEvent", raid, Invoke(HostRun.Field(Game("ZNet"), "instance"), "GetReferencePosition"));
                Assert.Equal(before + 1, Said("Your allies come to help!"));
            }
            finally
            {
                SetField(bond, "AllyUntil", -1);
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
            Invoke(zdo, "Set", "MP_Affix", (int)Enum.Parse(Ours("CysaRa.Content.Affix"), "Burning"));
            object foe = Invoke(scene, "CreateObject", zdo);
            object struck = Invoke(scene, "CreateObject", Invoke(zdos, "CreateNewZDO", Vector(-322f, 0f, -300f), Hash("Greydwarf")));
            object victim = Component(struck, Game("Character"));
            try
            {
                object hit = Activator.CreateInstance(Game("HitData"));
                object damage = Field(hit, "m_damage");
                SetField(damage, "m_blunt", 8f);
                SetField(hit, "m_damage", damage);
                Invoke(hit, "SetAttacker", Component(foe, Game("Character")));
                float had = (float)Invoke(victim, "GetHealth");
                Invoke(victim, "Damage", hit);
                Assert.Equal(2f, (float)Field(Field(hit, "m_damage"), "m_fire"), 3);
                Assert.Equal(10f, had - (float)Invoke(victim, "GetHealth"), 3);
            }
            finally
            {
                Invoke(scene, "Destroy", foe);
                Invoke(scene, "Destroy", struck);
            }
        }

        private static object Raid(string name)
        {
            object raid = Activator.CreateInstance(Game("RandomEvent"));
            SetField(raid, "m_name", name);
            return raid;
        }
    }
}
