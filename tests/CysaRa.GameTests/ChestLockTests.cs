// Locked chests, tried in the one start of the host in this process: the lock key, pressed while looking at a chest,
// locks it, its hover says so and crafting and stations pass it by; a second press unlocks it; with the feature off the
// key does nothing.
using System;
using System.Collections;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class ChestLockTests
    {
        internal const string Settings = "[8 - Containers]\nLocked chests = true\nLock chest key = F10\n"
            + "Locked chests keep crafting out = true\n";

        private static void Press()
        {
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "Tap", Enum.Parse(Type("UnityEngine", "UnityEngine.KeyCode"), "F10"));
            Invoke(Type("UnityEngine", "UnityEngine.EngineStandIn"), "RunFrames", 6, 0.02f);
        }

        // Whether crafting and the stations would draw from the chest.
        private static bool Drawn(object chest, object at, string from) =>
            ((IList)Invoke(Type("CysaRa", "CysaRa.Nearby"), from, at, 5f)).Contains(chest);

        [Fact]
        public void TheKeyLocksTheHoveredChestItsHoverSaysSoCraftingAndStationsPassItByAndASecondPressUnlocksIt()
        {
            object player = LocalPlayer;
            object at = Vector(40f, 0f, 40f);
            object zdo = Invoke(Field(Game("ZDOMan"), "instance"), "CreateNewZDO", at, Hash("piece_chest_wood"));
            Invoke(zdo, "Set", Hash("creator"), Invoke(player, "GetPlayerID"));
            object made = Invoke(Field(Game("ZNetScene"), "instance"), "CreateObject", zdo);
            object chest = Component(made, Game("Container"));
            SetField(player, "m_hovering", made);
            try
            {
                Press();
                Assert.True((bool)Invoke(zdo, "GetBool", "MP_ChestLocked", false), "the key did not lock the chest");
                Assert.Contains("\nLocked\nF10 to unlock", (string)Invoke(chest, "GetHoverText"));
                Assert.False(Drawn(chest, at, "ForCrafting"), "crafting draws from a locked chest");
                Assert.False(Drawn(chest, at, "ForMachines"), "a station draws from a locked chest");

                Press();
                Assert.False((bool)Invoke(zdo, "GetBool", "MP_ChestLocked", false), "a second press did not unlock the chest");
                Assert.True(Drawn(chest, at, "ForMachines"), "a station passes an unlocked chest by");

                object entry = Field(Field(Type("CysaRa", "CysaRa.Content.ChestLock"), "Enabled"), "Entry");
                var on = entry.GetType().GetProperty("BoxedValue");
                on.SetValue(entry, false);
                try
                {
                    Press();
                    Assert.False((bool)Invoke(zdo, "GetBool", "MP_ChestLocked", false), "the key locked a chest with Locked chests off");
                }
                finally
                {
                    on.SetValue(entry, true);
                }
            }
            finally
            {
                SetField(player, "m_hovering", null);
            }
        }
    }
}
