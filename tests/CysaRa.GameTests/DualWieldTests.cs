// Dual wielding in the one start of the host in this process: the off-hand key held as the player takes a weapon, and
// the swings of the pair.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class DualWieldTests
    {
        internal const string Settings = "[0 - Features]\nDual wielding = true\n[4 - Combat]\nOff hand key = RightAlt\n";

        private static object Player => HostRun.Field(Game("Player"), "m_localPlayer");

        private static object Give(string name)
        {
            object prefab = Invoke(HostRun.Field(Game("ObjectDB"), "instance"), "GetItemPrefab", name);
            return Invoke(Player, "PickupPrefab", prefab, 0, false);
        }

        // The player takes the item with the off-hand key held, as a click or hotbar key toggles it.
        private static void TakeWithOffHandKey(object item)
        {
            Type engine = Type("UnityEngine", "UnityEngine.EngineStandIn");
            object key = Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), "RightAlt");
            Invoke(engine, "Press", key);
            Invoke(engine, "RunFrames", 1, 0.02f);
            try
            {
                Invoke(Player, "ToggleEquipped", item);
            }
            finally
            {
                Invoke(engine, "Release", key);
                Invoke(engine, "RunFrames", 1, 0.02f);
            }
        }

        private static void TakeAway(params object[] items)
        {
            foreach (object item in items)
            {
                Invoke(Player, "UnequipItem", item, false);
                Invoke(Invoke(Player, "GetInventory"), "RemoveItem", item);
            }
        }

        // With a one-handed weapon in the main hand, a second one taken with the off-hand key goes in the left hand.
        [Fact]
        public void ASecondWeaponTakenWithTheOffHandKeyGoesInTheLeftHand()
        {
            object sword = Give("SwordIron");
            object axe = Give("AxeIron");
            try
            {
                Invoke(Player, "EquipItem", sword, false);
                TakeWithOffHandKey(axe);
                Assert.Same(sword, HostRun.Field(Player, "m_rightItem"));
                Assert.Same(axe, HostRun.Field(Player, "m_leftItem"));
            }
            finally
            {
                TakeAway(sword, axe);
            }
        }

        // Primary swings in a row alternate hands: the second swing is the left weapon's.
        [Fact]
        public void PrimarySwingsAlternateHands()
        {
            object sword = Give("SwordIron");
            object axe = Give("AxeIron");
            try
            {
                Invoke(Player, "EquipItem", sword, false);
                TakeWithOffHandKey(axe);
                MethodInfo attack = Game("Humanoid").GetMethod("StartAttack");
                Assert.True((bool)attack.Invoke(Player, new object[] { null, false }));
                Assert.Same(sword, HostRun.Field(HostRun.Field(Player, "m_currentAttack"), "m_weapon"));
                Game("Humanoid").GetField("m_timeSinceLastAttack").SetValue(Player, 0f);
                Assert.True((bool)attack.Invoke(Player, new object[] { null, false }));
                Assert.Same(axe, HostRun.Field(HostRun.Field(Player, "m_currentAttack"), "m_weapon"));
            }
            finally
            {
                Game("Humanoid").GetField("m_timeSinceLastAttack").SetValue(Player, 999f);
                TakeAway(sword, axe);
            }
        }

        // With Dual wield two handed off, a two-handed weapon taken with the off-hand key goes to the main hand, and the
        // player is told why.
        [Fact]
        public void ATwoHanderIsRefusedTheOffHand()
        {
            object sword = Give("SwordIron");
            object battleaxe = Give("Battleaxe");
            var log = (IEnumerable)HostRun.Field(HostRun.Field(Game("MessageHud"), "instance"), "m_messageLog");
            int before = log.Cast<string>().Count(line => line.Contains("cannot go in the off hand"));
            try
            {
                Invoke(Player, "EquipItem", sword, false);
                TakeWithOffHandKey(battleaxe);
                Assert.Same(battleaxe, HostRun.Field(Player, "m_rightItem"));
                Assert.Null(HostRun.Field(Player, "m_leftItem"));
                Assert.Equal(before + 1, log.Cast<string>().Count(line => line.Contains("cannot go in the off hand")));
            }
            finally
            {
                TakeAway(sword, battleaxe);
            }
        }
    }
}
