/*
 * Checks capacity presets: lookup is case-sensitive, and Pick clamps a request into range (900
 * falls to the input cap, -4 rises to 1). A request equal to the game default returns the
 * station's own value, even 0.
 */
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class CapacityTests
    {
        [Fact]
        public void PresetIsClampedToTheMostAllowedAndGameDefaultKeepsTheStationsOwn()
        {
            Assert.Same(CapacityMath.Smelter, CapacityMath.Find("smelter"));
            Assert.Null(CapacityMath.Find("Smelter"));
            Assert.Equal(500, CapacityMath.Pick(900, 10, 10, CapacityMath.MostInput));
            Assert.Equal(25, CapacityMath.Pick(10, 10, 25, CapacityMath.MostInput));
            Assert.Equal(0, CapacityMath.Pick(30, 10, 0, CapacityMath.MostFuel));
            Assert.Equal(1, CapacityMath.Pick(-4, 10, 10, CapacityMath.MostPer));
        }
    }
}
