// Tests of SeaOreMath: which ore lies on the sea floor at a spot, by the depth and a roll fixed by the world seed and place.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Pick is checked at each depth edge, and Roll is checked for repeatability.
    /// </summary>
    public class SeaOreMathTests
    {
        [Fact]
        public void DeeperGroundHoldsBetterOre()
        {
            // Below a depth of 14 the ore is copper under a roll of 0.5 and tin from 0.5. From 14,
            // a low roll gives iron. From 22, a roll of 0.44 gives silver and 0.6 gives iron,
            // while high rolls fall back to copper and then tin.
            Assert.Equal(SeaOreMath.Copper, SeaOreMath.Pick(-0.5f, 5f));
            Assert.Equal(SeaOreMath.Copper, SeaOreMath.Pick(0.49f, 13.9f));
            Assert.Equal(SeaOreMath.Tin, SeaOreMath.Pick(0.5f, 13.9f));
            Assert.Equal(SeaOreMath.Iron, SeaOreMath.Pick(0.49f, 14f));
            Assert.Equal(SeaOreMath.Copper, SeaOreMath.Pick(0.6f, 14f));
            Assert.Equal(SeaOreMath.Tin, SeaOreMath.Pick(0.8f, 21.9f));
            Assert.Equal(SeaOreMath.Silver, SeaOreMath.Pick(0.44f, 22f));
            Assert.Equal(SeaOreMath.Iron, SeaOreMath.Pick(0.6f, 22f));
            Assert.Equal(SeaOreMath.Copper, SeaOreMath.Pick(0.8f, 25f));
            Assert.Equal(SeaOreMath.Tin, SeaOreMath.Pick(0.95f, 25f));
        }

        [Fact]
        public void TheRollIsFixedBySeedAndWholeUnitOfPlace()
        {
            // 10.2 and 9.8 share a roll, as do -40.3 and -39.7, so place is rounded to the nearest
            // whole unit. A change of seed or of a whole unit changes the roll, and so does using
            // UnderwaterGearMath.Hash01 on the same cell.
            float roll = SeaOreMath.Roll(1234, 10.2f, -40.3f);
            Assert.InRange(roll, 0f, 1f);
            Assert.Equal(roll, SeaOreMath.Roll(1234, 9.8f, -39.7f));
            Assert.Equal(roll, SeaOreMath.Roll(1234, 10.2f, -40.3f));
            Assert.NotEqual(roll, SeaOreMath.Roll(1235, 10.2f, -40.3f));
            Assert.NotEqual(roll, SeaOreMath.Roll(1234, 11.2f, -40.3f));
            Assert.NotEqual(roll, UnderwaterGearMath.Hash01(10, -40, 1234));
        }
    }
}
