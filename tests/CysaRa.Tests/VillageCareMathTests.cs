// Tests of VillageCareMath: why a village refuses trade, the nearest village, raids ending and whether a village is enclosed.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class VillageCareMathTests
    {
        [Fact]
        public void ClanReasonsComeBeforeTheRealmAndAshenBeforeTheOath()
        {
            // The cases show the first flag selecting the clan reasons. With it set, HeldAshen
            // wins over OathFoe when the second flag is also set, and OathFoe applies when only
            // the third is set. With no further flag set the answer is Outsider. With the first
            // flag clear and the rest set, the answer is RealmWary.
            Assert.Equal(VillageCareMath.HeldAshen, VillageCareMath.Refusal(true, true, true, true));
            Assert.Equal(VillageCareMath.OathFoe, VillageCareMath.Refusal(true, false, true, true));
            Assert.Equal(VillageCareMath.Outsider, VillageCareMath.Refusal(true, false, false, false));
            Assert.Equal(VillageCareMath.RealmWary, VillageCareMath.Refusal(false, true, true, true));
            // With no flag set the village is Open.
            Assert.Equal(VillageCareMath.Open, VillageCareMath.Refusal(false, false, false, false));

            // RefusalKey maps each reason to a text key. Open and codes outside the known range,
            // such as 9 or -1, map to an empty string.
            Assert.Equal("village_trade_enemy", VillageCareMath.RefusalKey(VillageCareMath.OathFoe));
            Assert.Equal("village_trade_realm", VillageCareMath.RefusalKey(VillageCareMath.RealmWary));
            Assert.Equal("", VillageCareMath.RefusalKey(VillageCareMath.Open));
            Assert.Equal("", VillageCareMath.RefusalKey(9));
            Assert.Equal("", VillageCareMath.RefusalKey(-1));
        }

        [Fact]
        public void PinSlotJoinsItsPartsInvariantly()
        {
            // The name and three integers are joined with pipes, and the negative keeps its minus
            // sign.
            Assert.Equal("Eikheim|3|-2|1", VillageCareMath.PinSlot("Eikheim", 3, -2, 1));
        }

        [Fact]
        public void NearestIsWithinReachSkippingNegativesWithTheLaterWinningATie()
        {
            // Nearest returns the index of the smallest non-negative distance within reach. Here
            // that is 12 at index 2: the -1 is skipped and 50 lies beyond the reach of 40.
            Assert.Equal(2, VillageCareMath.Nearest(new List<float> { 30f, -1f, 12f, 50f }, 40f));
            // Reach is inclusive: a distance of exactly 40 counts.
            Assert.Equal(0, VillageCareMath.Nearest(new List<float> { 40f }, 40f));
            // With two equal distances of 5, the later index, 2, wins.
            Assert.Equal(2, VillageCareMath.Nearest(new List<float> { 5f, 9f, 5f }, 40f));
            // When nothing is within reach the answer is -1, and a null list also gives -1.
            Assert.Equal(-1, VillageCareMath.Nearest(new List<float> { 41f, -3f }, 40f));
            Assert.Equal(-1, VillageCareMath.Nearest(null, 40f));
        }

        [Fact]
        public void RaidsEndWhenLootedOrASideIsBeaten()
        {
            // Looted holds when the second count is below the first. Equal counts, including 0 and
            // 0, do not count as looted.
            Assert.True(VillageCareMath.Looted(5, 4));
            Assert.False(VillageCareMath.Looted(5, 5));
            Assert.False(VillageCareMath.Looted(0, 0));
            // A side is beaten here only when the first count is positive, the second is zero and
            // the flag is clear.
            Assert.True(VillageCareMath.SideBeaten(4, 0, false));
            Assert.False(VillageCareMath.SideBeaten(4, 0, true));
            Assert.False(VillageCareMath.SideBeaten(0, 0, false));
            Assert.False(VillageCareMath.SideBeaten(4, 1, false));
            // Among these cases, the waves end only when the third flag is set, and the area stops
            // being spared once its third flag is set.
            Assert.True(VillageCareMath.WavesOver(false, false, true));
            Assert.False(VillageCareMath.WavesOver(false, false, false));
            Assert.True(VillageCareMath.AreaSpares(true, true, false));
            Assert.False(VillageCareMath.AreaSpares(true, true, true));
        }

        [Fact]
        public void SectorsRunCounterClockwiseFromPlusX()
        {
            // SectorOf cuts the circle into n equal sectors counter-clockwise from +x. Just above
            // +x is sector 0, +z is 2 of 8, just below -x is 4, and just below +x wraps round to
            // 7.
            Assert.Equal(0, VillageCareMath.SectorOf(1f, 0.1f, 8));
            Assert.Equal(2, VillageCareMath.SectorOf(0f, 1f, 8));
            Assert.Equal(4, VillageCareMath.SectorOf(-1f, -0.1f, 8));
            Assert.Equal(7, VillageCareMath.SectorOf(1f, -0.1f, 8));
        }

        [Fact]
        public void EnclosedNeedsPointsInEnoughSeparateDirectionsWithinReach()
        {
            var dx = new List<float>();
            var dz = new List<float>();
            // Seven points at radius 10 sit at the centres of sectors 0 to 6 of eight, at (i +
            // 0.5) times 45 degrees, which leaves sector 7 empty.
            for (int i = 0; i < 7; i++)
            {
                double angle = (i + 0.5) * System.Math.PI / 4;
                dx.Add((float)System.Math.Cos(angle) * 10f);
                dz.Add((float)System.Math.Sin(angle) * 10f);
            }
            // With a reach of 40, seven of eight sectors are filled and the count needed is met. A
            // reach of 5 is shorter than the radius of 10, so every point drops out.
            Assert.True(VillageCareMath.Enclosed(dx, dz, 40f, 8, 7));
            Assert.False(VillageCareMath.Enclosed(dx, dz, 5f, 8, 7));

            // The last point is swapped for a copy of the first and a point at the origin. There
            // are still eight entries, but they cover only six sectors, so the repeat and the
            // directionless origin point add nothing.
            var crowded = new List<float>(dx) { dx[0], 0f };
            var crowdedZ = new List<float>(dz) { dz[0], 0f };
            crowded.RemoveAt(6);
            crowdedZ.RemoveAt(6);
            Assert.False(VillageCareMath.Enclosed(crowded, crowdedZ, 40f, 8, 7));
            Assert.False(VillageCareMath.Enclosed(null, dz, 40f, 8, 7));
        }

        [Fact]
        public void HandOverAndStranded()
        {
            // In these cases HandOver holds only with the first flag clear and the count at zero.
            Assert.True(VillageCareMath.HandOver(false, true, 0, true));
            Assert.False(VillageCareMath.HandOver(true, true, 0, true));
            Assert.False(VillageCareMath.HandOver(false, true, 1, true));
            // Setting the third flag stops Stranded from holding.
            Assert.True(VillageCareMath.Stranded(true, false, false));
            Assert.False(VillageCareMath.Stranded(true, false, true));
        }
    }
}
