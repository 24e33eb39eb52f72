// Tests of LivingWater: what the sea's creatures and raider ships share, here the check that one was left behind by every
// player.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class LivingWaterTests
    {
        // A player who comes back to a thing last seen long ago has not left it behind.
        [Fact]
        public void AThingAPlayerComesBackToIsNotLeftBehind()
        {
            object thing = Activator.CreateInstance(Type("UnityEngine", "UnityEngine.GameObject"), "MP_LivingWaterTest");
            try
            {
                object view = Invoke(thing, "AddComponent", Game("ZNetView"));
                Invoke(Invoke(view, "GetZDO"), "Set", "MP_lw_seen", 1L);
                object at = Field(Field(LocalPlayer, "transform"), "position");

                Assert.False((bool)Invoke(Type("CysaRa", "CysaRa.Content.LivingWater"), "LeftBehind", view, at, 20f, 60f),
                    "a thing with its player beside it was left behind");
            }
            finally
            {
                Invoke(Field(Game("ZNetScene"), "instance"), "Destroy", thing);
            }
        }
    }
}
