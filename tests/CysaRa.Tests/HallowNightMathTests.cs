// Tests of HallowNightMath: when the October night is on, when the King may rise, how big the horde gets and where he is reported.
using System;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class HallowNightMathTests
    {
        [Fact]
        public void TheNightFallsOnTheLastOfOctoberOrTheFirstOfNovemberOnEitherClock()
        {
            // Only 31 October and 1 November count. HallowDate is true when either of its two
            // dates counts, so 2 November paired with 1 November passes.
            Assert.True(HallowNightMath.Hallow(new DateTime(2026, 10, 31)));
            Assert.True(HallowNightMath.Hallow(new DateTime(2026, 11, 1)));
            Assert.False(HallowNightMath.Hallow(new DateTime(2026, 10, 30)));
            Assert.False(HallowNightMath.Hallow(new DateTime(2026, 11, 2)));
            Assert.True(HallowNightMath.HallowDate(new DateTime(2026, 11, 2), new DateTime(2026, 11, 1)));
            Assert.False(HallowNightMath.HallowDate(new DateTime(2026, 12, 31), new DateTime(2026, 10, 1)));

            // Active needs its first two flags and at least one of the last two.
            Assert.True(HallowNightMath.Active(true, true, false, true));
            Assert.True(HallowNightMath.Active(true, true, true, false));
            Assert.False(HallowNightMath.Active(true, true, false, false));
            Assert.False(HallowNightMath.Active(false, true, true, true));
            Assert.False(HallowNightMath.Active(true, false, true, true));
        }

        [Fact]
        public void NightsBelongToTheDayBeforeUntilMiddayAndNewWorldsAreSpared()
        {
            // Before midday, 0.3 of day 5 belongs to night 4; from 0.5 on it is day 5. Worlds
            // under 3 days old are spared.
            Assert.Equal(4, HallowNightMath.NightOf(5, 0.3f));
            Assert.Equal(5, HallowNightMath.NightOf(5, 0.5f));
            Assert.False(HallowNightMath.Settled(2));
            Assert.True(HallowNightMath.Settled(3));
        }

        [Fact]
        public void TheFallenKingRestsHalfADayOrUntilALaterNight()
        {
            // -1 means he has not fallen, and a time before the fall counts as cooled.
            Assert.True(HallowNightMath.Cooled(100d, -1d, 1800d));
            Assert.True(HallowNightMath.Cooled(50d, 100d, 1800d));
            // Half of an 1800-second day is 900: 899 seconds after the fall is too soon and 900 is
            // enough.
            Assert.False(HallowNightMath.Cooled(999d, 100d, 1800d));
            Assert.True(HallowNightMath.Cooled(1000d, 100d, 1800d));
            // With a day length of 0, half a second is still too soon and a full second passes.
            Assert.False(HallowNightMath.Cooled(100.5d, 100d, 0d));
            Assert.True(HallowNightMath.Cooled(101d, 100d, 0d));

            // Only 100 seconds have passed, so rest can come only from a later night. Night 5
            // after a fall on night 4 passes, the same night does not, and NoNight as the fall
            // night does not.
            Assert.False(HallowNightMath.Rested(200d, 100d, 1800d, 4, 4));
            Assert.True(HallowNightMath.Rested(200d, 100d, 1800d, 5, 4));
            Assert.False(HallowNightMath.Rested(200d, 100d, 1800d, 5, HallowNightMath.NoNight));
        }

        [Fact]
        public void TheFirstRuleBrokenIsTheReasonGiven()
        {
            // Reasons are checked in order and the first that applies is given: TooSoon, then
            // Standing while the count is above 0, then Cooling, then Tonight, else Allowed.
            Assert.Equal(HallowNightMath.TooSoon, HallowNightMath.KingRefusal(false, false, 1, true));
            Assert.Equal(HallowNightMath.Standing, HallowNightMath.KingRefusal(true, false, 1, true));
            Assert.Equal(HallowNightMath.Cooling, HallowNightMath.KingRefusal(true, false, 0, true));
            Assert.Equal(HallowNightMath.Tonight, HallowNightMath.KingRefusal(true, true, 0, true));
            Assert.Equal(HallowNightMath.Allowed, HallowNightMath.KingRefusal(true, true, 0, false));
        }

        [Fact]
        public void TheHordeFillsTheRoomLeftAndRisesAtMostThreeTimes()
        {
            // 4 and 3 with 9 present leave room for 3. With none present, the room is held to the
            // last argument, 5. 10 present gives 0, not a negative, and even zeros with a negative
            // count leave room for 1.
            Assert.Equal(3, HallowNightMath.HordeRoom(4, 3, 9, 5));
            Assert.Equal(5, HallowNightMath.HordeRoom(4, 3, 0, 5));
            Assert.Equal(0, HallowNightMath.HordeRoom(4, 1, 10, 5));
            Assert.Equal(1, HallowNightMath.HordeRoom(0, 0, -3, 5));
            // A wave is due once the elapsed time reaches the interval (100 of 100) but not at 99,
            // and not after three waves even at 500.
            Assert.True(HallowNightMath.WaveDue(2, 100f, 100f));
            Assert.False(HallowNightMath.WaveDue(2, 99f, 100f));
            Assert.False(HallowNightMath.WaveDue(3, 500f, 100f));
            // The ring includes its inner edge of 80 and ends at 160; 5000 is underground and 40
            // is not.
            Assert.True(HallowNightMath.InRing(80d, 80d, 160d));
            Assert.False(HallowNightMath.InRing(160.1d, 80d, 160d));
            Assert.True(HallowNightMath.Underground(5000f));
            Assert.False(HallowNightMath.Underground(40f));
        }

        [Fact]
        public void HeadingsCountEighthsClockwiseFromNorth()
        {
            // The first argument is east and the second north: (1, 0) is 2, due south is 4, due
            // west is 6 and north-west is 7.
            Assert.Equal(0, HallowNightMath.Heading(0d, 1d));
            Assert.Equal(2, HallowNightMath.Heading(1d, 0d));
            Assert.Equal(4, HallowNightMath.Heading(0d, -1d));
            Assert.Equal(6, HallowNightMath.Heading(-1d, 0d));
            Assert.Equal(7, HallowNightMath.Heading(-1d, 1d));
            // A heading about 10 degrees west of north falls in the north eighth and wraps to 0,
            // not 8.
            Assert.Equal(0, HallowNightMath.Heading(-0.17d, 1d));
        }

        [Fact]
        public void WhereIsSentAgainAfterThirtySecondsOrTenOnceHeHasMoved()
        {
            // 12 seconds after the last report, a move of 9 makes a report due and a move of 3
            // does not. At 30 seconds it is due without moving, while 9 seconds is too soon even
            // after moving 100. With the first time below the second, it is due at once.
            Assert.True(HallowNightMath.WhereDue(12f, 0f, 9d));
            Assert.False(HallowNightMath.WhereDue(12f, 0f, 3d));
            Assert.True(HallowNightMath.WhereDue(30f, 0f, 0d));
            Assert.False(HallowNightMath.WhereDue(9f, 0f, 100d));
            Assert.True(HallowNightMath.WhereDue(5f, 20f, 0d));
        }
    }
}
