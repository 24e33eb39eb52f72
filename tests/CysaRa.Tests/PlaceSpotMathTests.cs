// Tests of PlaceSpotMath: how a spot for an old place is judged, sampled and kept within its zone and reach.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class PlaceSpotMathTests
    {
        [Fact]
        public void RingPointsScaleWithTheRadiusWithinEightToSixteen()
        {
            // RingPoints pins the count of points on a ring of a given radius. Radius 0 gives
            // none, radius 3 is raised to the floor of 8, 22 gives 10, and 100 is held at the top
            // of 16.
            Assert.Equal(0, PlaceSpotMath.RingPoints(0f));
            Assert.Equal(8, PlaceSpotMath.RingPoints(3f));
            Assert.Equal(10, PlaceSpotMath.RingPoints(22f));
            Assert.Equal(16, PlaceSpotMath.RingPoints(100f));
        }

        [Fact]
        public void RingPointsGoRoundAndOddRingsSitHalfAStepOver()
        {
            float x, z;
            // RingPoint(radius, index, count, ring) starts on +z at (0, 10) and turns toward +x,
            // so the second of 4 points lands a quarter turn on at (10, 0).
            PlaceSpotMath.RingPoint(10f, 0, 4, 0, out x, out z);
            Assert.Equal(0f, x, 4);
            Assert.Equal(10f, z, 4);
            PlaceSpotMath.RingPoint(10f, 1, 4, 0, out x, out z);
            Assert.Equal(10f, x, 4);
            Assert.Equal(0f, z, 4);
            // Ring 1 is turned half a step, which is 45 degrees on a 4-point ring, giving 10·cos
            // 45° ≈ 7.0711 on both axes.
            PlaceSpotMath.RingPoint(10f, 0, 4, 1, out x, out z);
            Assert.Equal(7.0711f, x, 3);
            Assert.Equal(7.0711f, z, 3);
            // A count of 0 returns x = 0 instead of dividing by zero.
            PlaceSpotMath.RingPoint(10f, 0, 0, 0, out x, out z);
            Assert.Equal(0f, x);
        }

        [Fact]
        public void DryGroundStandsAtLeastTwoMetresUpAndDrownsBelowWater()
        {
            // For Dry, Lowest lifts the floor to at least 2 (−5 becomes 2, while 4 stays 4). Shore
            // keeps the given −5.
            Assert.Equal(2f, PlaceSpotMath.Lowest(PlaceSpotMath.Dry, -5f));
            Assert.Equal(4f, PlaceSpotMath.Lowest(PlaceSpotMath.Dry, 4f));
            Assert.Equal(-5f, PlaceSpotMath.Lowest(PlaceSpotMath.Shore, -5f));
            // With ground at 29 under a water level of 30, a Dry spot is drowned and a Land spot
            // is not.
            Assert.True(PlaceSpotMath.Drowned(PlaceSpotMath.Dry, 29f, 30f));
            Assert.False(PlaceSpotMath.Drowned(PlaceSpotMath.Land, 29f, 30f));
        }

        [Fact]
        public void JudgeChecksHeightThenWetRingThenSlope()
        {
            float[] flat = { 40f, 40.5f, 39.5f };
            // A centre of 31 is judged low and one of 140 high, before the ring is looked at. A
            // centre of 40 with a ring near 40 is Fine.
            Assert.Equal(PlaceSpotMath.LowCentre, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 31f, flat, 3, 30f, 2f, 100f, 4f));
            Assert.Equal(PlaceSpotMath.HighCentre, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 140f, flat, 3, 30f, 2f, 100f, 4f));
            Assert.Equal(PlaceSpotMath.Fine, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 40f, flat, 3, 30f, 2f, 100f, 4f));

            float[] wet = { 40f, 30.2f, 40f };
            // For Dry, the ring point at 30.2 near water 30 gives WetRing even with a slope limit
            // of 40, so the wet check runs before the slope check.
            Assert.Equal(PlaceSpotMath.WetRing, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 40f, wet, 3, 30f, 2f, 100f, 40f));
            // Land skips the wet check, but the 9.8 drop on the same ring is over the limit of 4,
            // so it is Steep. A limit of −1 turns the slope check off.
            Assert.Equal(PlaceSpotMath.Steep, PlaceSpotMath.Judge(PlaceSpotMath.Land, 40f, wet, 3, 30f, 2f, 100f, 4f));
            Assert.Equal(PlaceSpotMath.Fine, PlaceSpotMath.Judge(PlaceSpotMath.Land, 40f, wet, 3, 30f, 2f, 100f, -1f));
            // Shore passes the same wet ring at a limit of 4.
            Assert.Equal(PlaceSpotMath.Fine, PlaceSpotMath.Judge(PlaceSpotMath.Shore, 40f, wet, 3, 30f, 2f, 100f, 4f));
            // Only the first count ring heights are read, so with count 1 only 40 is seen. A null
            // ring skips the ring checks.
            Assert.Equal(PlaceSpotMath.Fine, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 40f, wet, 1, 30f, 2f, 100f, 4f));
            Assert.Equal(PlaceSpotMath.Fine, PlaceSpotMath.Judge(PlaceSpotMath.Dry, 40f, null, 3, 30f, 2f, 100f, 4f));
        }

        [Fact]
        public void WantedAndMissingCounts()
        {
            // Wanted returns the first count when it is positive and otherwise falls back to the
            // second. A negative fallback gives 0.
            Assert.Equal(3, PlaceSpotMath.Wanted(3, 10));
            Assert.Equal(10, PlaceSpotMath.Wanted(0, 10));
            Assert.Equal(0, PlaceSpotMath.Wanted(0, -2));
            // Missing is wanted minus found, floored at 0 (10 − 6 = 4, and 3 − 6 gives 0). A
            // negative found count is treated as none.
            Assert.Equal(4, PlaceSpotMath.Missing(10, 6));
            Assert.Equal(0, PlaceSpotMath.Missing(3, 6));
            Assert.Equal(3, PlaceSpotMath.Missing(3, -1));
        }

        [Fact]
        public void ReachIsBoundedOnlyByTheLimitsThatAreSet()
        {
            // InReach(distance, min, max) treats 0 as "no limit" on that side. 50 is under the
            // minimum of 100, 5000 passes with no maximum set, and 5000 fails against a maximum of
            // 4000.
            Assert.False(PlaceSpotMath.InReach(50f, 100f, 0f));
            Assert.True(PlaceSpotMath.InReach(5000f, 100f, 0f));
            Assert.False(PlaceSpotMath.InReach(5000f, 0f, 4000f));
            Assert.True(PlaceSpotMath.InReach(50f, 0f, 4000f));
        }

        [Fact]
        public void AnnulusSpreadsByAreaAndCentreReachWidensWithTries()
        {
            // Annulus at t = 0.5 with inner radius 0 gives 10·√0.5 ≈ 7.071, not 5, so points
            // spread evenly by area. t = 0 gives the inner radius, t = 1.5 is held at the outer
            // radius, and an outer radius below the inner one returns the inner.
            Assert.Equal(7.071f, PlaceSpotMath.Annulus(0.5, 0f, 10f), 3);
            Assert.Equal(5f, PlaceSpotMath.Annulus(0.0, 5f, 10f), 4);
            Assert.Equal(10f, PlaceSpotMath.Annulus(1.5, 5f, 10f), 4);
            Assert.Equal(5f, PlaceSpotMath.Annulus(0.7, 5f, 2f), 4);

            // Three tries widen the reach from 10 to 13 when the cap is 0 (unset). A cap of 12
            // holds it at 12.
            Assert.Equal(13f, PlaceSpotMath.CentreReach(10f, 0f, 3));
            Assert.Equal(12f, PlaceSpotMath.CentreReach(10f, 12f, 3));
        }

        [Fact]
        public void ZoneAndSpacingRules()
        {
            // With centre 100 and third argument 10, the values 200 and 0 are both brought to 22
            // from the centre, and 110 already lies inside and is left alone. With 50, the value
            // goes to the centre.
            Assert.Equal(122f, PlaceSpotMath.IntoZone(200f, 100f, 10f));
            Assert.Equal(78f, PlaceSpotMath.IntoZone(0f, 100f, 10f));
            Assert.Equal(110f, PlaceSpotMath.IntoZone(110f, 100f, 10f));
            Assert.Equal(100f, PlaceSpotMath.IntoZone(140f, 100f, 50f));

            // The cut sits at 20, which equals 8 + 10 + 2. A distance of 20 passes and 19 fails.
            Assert.True(PlaceSpotMath.Spaced(20f, 8f, 10f, 2f));
            Assert.False(PlaceSpotMath.Spaced(19f, 8f, 10f, 2f));
            // A second argument of 0 makes TooSimilar false.
            Assert.True(PlaceSpotMath.TooSimilar(10f, 50f));
            Assert.False(PlaceSpotMath.TooSimilar(10f, 0f));
            // A difference of 1 is within 2, but a difference of exactly 2 is not.
            Assert.True(PlaceSpotMath.Within(11f, 10f, 2f));
            Assert.False(PlaceSpotMath.Within(12f, 10f, 2f));

            // Span never drops below 1, even for 0.
            Assert.Equal(3, PlaceSpotMath.Span(100f));
            Assert.Equal(1, PlaceSpotMath.Span(0f));
        }
    }
}
