// Tests of MooringMath: how far a hull lies from a post, who can reach it, and how the mooring pulls, turns and snaps.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class MooringMathTests
    {
        [Fact]
        public void TheGapIsMeasuredFromTheHullsFacesAndIsZeroInside()
        {
            // The point at 1, -1 lies within half-sizes of 2, so the gap is 0; at 5, 0 it is 5 - 2
            // = 3, and at -5, 6 the offsets 3 and 4 past the faces give 5.
            Assert.Equal(0f, MooringMath.Gap(1f, -1f, 2f, 2f));
            Assert.Equal(3f, MooringMath.Gap(5f, 0f, 2f, 2f), 4);
            Assert.Equal(5f, MooringMath.Gap(-5f, 6f, 2f, 2f), 4);
            // Negative half-sizes act as 0, so the gap is the plain distance, 5.
            Assert.Equal(5f, MooringMath.Gap(3f, 4f, -1f, -1f), 4);
            // Reach ends between 8 and 9 normally and between 11 and 11.5 when the flag is set.
            Assert.True(MooringMath.InReach(8f, false));
            Assert.False(MooringMath.InReach(9f, false));
            Assert.True(MooringMath.InReach(11f, true));
            Assert.False(MooringMath.InReach(11.5f, true));
        }

        [Fact]
        public void ThePullGrowsWithTheGapAndIsCappedWithoutTurning()
        {
            // The pull is the gap times 1.2, 2.4 here, under the cap of 3.
            MooringMath.Wanted(2f, 0f, 1.2f, 3f, out float vx, out float vz);
            Assert.Equal(2.4f, vx, 4);
            Assert.Equal(0f, vz);
            // A gap of 5 would pull at 6, so the pull is cut to the cap of 3 along the direction
            // 0.6, 0.8, giving 1.8 and 2.4.
            MooringMath.Wanted(3f, 4f, 1.2f, 3f, out vx, out vz);
            Assert.Equal(1.8f, vx, 4);
            Assert.Equal(2.4f, vz, 4);
            // No gap gives no pull.
            MooringMath.Wanted(0f, 0f, 1.2f, 0f, out vx, out vz);
            Assert.Equal(0f, vx);
            Assert.Equal(0f, vz);
        }

        [Fact]
        public void EasingAndTurningTakeTheShortWayWithinBounds()
        {
            // Ease moves the given fraction of the way, with the fraction held between 0 and 1.
            Assert.Equal(3.5f, MooringMath.Ease(0f, 10f, 0.35f), 4);
            Assert.Equal(10f, MooringMath.Ease(0f, 10f, 4f));
            Assert.Equal(0f, MooringMath.Ease(0f, 10f, -1f));
            // Turn gives the shortest signed angle; a half turn either way comes out as +180, and
            // -720 counts as 0.
            Assert.Equal(-20f, MooringMath.Turn(10f, 350f), 3);
            Assert.Equal(20f, MooringMath.Turn(350f, 10f), 3);
            Assert.Equal(180f, MooringMath.Turn(0f, 180f), 3);
            Assert.Equal(180f, MooringMath.Turn(0f, -180f), 3);
            Assert.Equal(90f, MooringMath.Turn(-720f, 90f), 3);
            // Spin holds the turn to 0.4 either way; 10 degrees, about 0.1745 in radians, stays
            // under the cap.
            Assert.Equal(0.4f, MooringMath.Spin(90f, 1f, 0.4f), 4);
            Assert.Equal(-0.4f, MooringMath.Spin(-90f, 1f, 0.4f), 4);
            Assert.Equal(0.1745f, MooringMath.Spin(10f, 1f, 0.4f), 3);
        }

        [Fact]
        public void TheLineSnapsOnlyPastItsLengthAndPostsMatchNearby()
        {
            // 20 keeps the line; 20.1 snaps it.
            Assert.False(MooringMath.Snapped(15f, 20f));
            Assert.True(MooringMath.Snapped(15f, 20.1f));
            // Posts 0.3 apart on every axis match; 0.7 apart on one axis do not.
            Assert.True(MooringMath.Same(0f, 0f, 0f, 0.3f, 0.3f, 0.3f));
            Assert.False(MooringMath.Same(0f, 0f, 0f, 0f, 0.7f, 0f));
        }
    }
}
