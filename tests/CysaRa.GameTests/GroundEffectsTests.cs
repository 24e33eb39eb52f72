// The ground underfoot in the one start of the host in this process: what kind of ground a footstep material reads as.
using System;
using Xunit;

using static CysaRa.Tests.HostRun;

namespace CysaRa.Tests
{
    [Collection(HostRun.InProcess)]
    public class GroundEffectsTests
    {
        // Light snow is ordinary snow, not the deep snow that slows and tires the most.
        [Fact]
        public void LightSnowReadsAsSnow()
        {
            object ground = Invoke(Type("CysaRa", "CysaRa.Content.GroundEffects"), "FromMaterial",
                Enum.Parse(Game("FootStep+GroundMaterial"), "SnowLight"));
            Assert.Equal("Snow", ground.ToString());
        }
    }
}
