// Tests of DragonRaiseMath: how a whelp grows through her stages, what bond and hunger do, and what she may carry and bear.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class DragonRaiseMathTests
    {
        /// <summary>
        /// One day is 1800 seconds, the same value Day falls back to, and a stage is three days,
        /// 5400 seconds.
        /// </summary>
        private const float Day = 1800f;
        private const float Stage = 3f * Day;

        [Fact]
        public void StagesCountThreeDaysEachAndABadDayLengthFallsBack()
        {
            // Zero, NaN and infinity all fall back to 1800, while a real 1200 is kept. Growing up
            // takes four stages, 21600 seconds here.
            Assert.Equal(Day, DragonRaiseMath.Day(0f));
            Assert.Equal(Day, DragonRaiseMath.Day(float.NaN));
            Assert.Equal(Day, DragonRaiseMath.Day(float.PositiveInfinity));
            Assert.Equal(1200f, DragonRaiseMath.Day(1200f));
            Assert.Equal(4f * Stage, DragonRaiseMath.GrowTime(Day));

            // Stages start at multiples of 5400. One second short is still Hatchling, 5400 is
            // Whelp, 16200 is Young, and anything far past the last stage is Grown. NaN counts as
            // the start.
            Assert.Equal(DragonRaiseMath.Hatchling, DragonRaiseMath.StageOf(float.NaN, Day));
            Assert.Equal(DragonRaiseMath.Hatchling, DragonRaiseMath.StageOf(Stage - 1f, Day));
            Assert.Equal(DragonRaiseMath.Whelp, DragonRaiseMath.StageOf(Stage, Day));
            Assert.Equal(DragonRaiseMath.Young, DragonRaiseMath.StageOf(3f * Stage, Day));
            Assert.Equal(DragonRaiseMath.Grown, DragonRaiseMath.StageOf(100f * Stage, Day));

            // Left is the time to the next stage: 1000 seconds before 5400 leaves 1000. Grown has
            // nothing left, and a negative clock is read as 0, leaving a full stage.
            Assert.Equal(1000f, DragonRaiseMath.Left(Stage - 1000f, Day), 2);
            Assert.Equal(0f, DragonRaiseMath.Left(4f * Stage, Day));
            Assert.Equal(Stage, DragonRaiseMath.Left(-50f, Day), 2);
        }

        [Fact]
        public void SizeRisesTowardTheAdultsButNeverShrinksBelowTheStage()
        {
            // With an adult scale of 1.8, a Hatchling is 0.15, a Grown one reaches 1.8, and Young
            // lands in between. An adult scale of 0.3 still gives 0.9, the Grown stage's own size.
            Assert.Equal(0.15f, DragonRaiseMath.RaisedScale(DragonRaiseMath.Hatchling, 1.8f), 4);
            Assert.Equal(1.8f, DragonRaiseMath.RaisedScale(DragonRaiseMath.Grown, 1.8f), 4);
            Assert.Equal(1.09375f, DragonRaiseMath.RaisedScale(DragonRaiseMath.Young, 1.8f), 4);
            Assert.Equal(0.9f, DragonRaiseMath.RaisedScale(DragonRaiseMath.Grown, 0.3f), 4);
            // ScaleOf clamps the stage: 12 reads as Grown (0.9) and -3 as Hatchling (0.15).
            Assert.Equal(0.9f, DragonRaiseMath.ScaleOf(12), 4);
            Assert.Equal(0.15f, DragonRaiseMath.ScaleOf(-3), 4);
        }

        [Fact]
        public void GrowthIsHeldShortOfJuvenileWithoutBondAndNeverPastGrown()
        {
            // Juvenile begins two stages in, at 10800 seconds.
            float juvenile = 2f * Stage;
            // Adding 1000 seconds from 100 short of the line with a bond of 10 stops one second
            // before it, still Whelp. With a bond of 60, the full 1000 is added.
            Assert.Equal(juvenile - 1f, DragonRaiseMath.Grow(juvenile - 100f, 1000f, 1f, 10f, Day));
            Assert.Equal(DragonRaiseMath.Whelp, DragonRaiseMath.StageOf(DragonRaiseMath.Grow(juvenile - 100f, 1000f, 1f, 10f, Day), Day));
            Assert.Equal(juvenile + 900f, DragonRaiseMath.Grow(juvenile - 100f, 1000f, 1f, 60f, Day));
            // Growth stops at four stages, the start of Grown.
            Assert.Equal(4f * Stage, DragonRaiseMath.Grow(4f * Stage - 10f, 1000f, 1f, 60f, Day));
            // No elapsed time, or a negative rate, leaves the clock as it was, so growth never
            // runs backward.
            Assert.Equal(500f, DragonRaiseMath.Grow(500f, 0f, 1f, 60f, Day));
            Assert.Equal(500f, DragonRaiseMath.Grow(500f, 100f, -1f, 60f, Day));
            // Already within the last second before the line, she is held there and loses nothing.
            Assert.Equal(juvenile - 0.5f, DragonRaiseMath.Grow(juvenile - 0.5f, 5f, 1f, 0f, Day));
        }

        [Fact]
        public void PaceComfortAndPettingScaleTheRate()
        {
            // At pace 1 and comfortable, the rate is the base of 1. Discomfort halves it and
            // petting adds a quarter.
            Assert.Equal(1f, DragonRaiseMath.Rate(1f, true, false, 1f), 4);
            Assert.Equal(0.5f, DragonRaiseMath.Rate(1f, false, false, 1f), 4);
            Assert.Equal(1.25f, DragonRaiseMath.Rate(1f, true, true, 1f), 4);
            // The pace divides the rate, so pace 2 gives 0.5. Pace 0 is read like pace 1 rather
            // than dividing by zero, and a base of 90 with a NaN pace comes out as 5.
            Assert.Equal(0.5f, DragonRaiseMath.Rate(1f, true, false, 2f), 4);
            Assert.Equal(1f, DragonRaiseMath.Rate(1f, true, false, 0f), 4);
            Assert.Equal(5f, DragonRaiseMath.Rate(90f, true, false, float.NaN), 4);
            // Speed reads NaN as 1 and raises 0 to 0.1.
            Assert.Equal(1f, DragonRaiseMath.Speed(float.NaN));
            Assert.Equal(0.1f, DragonRaiseMath.Speed(0f), 4);
        }

        [Fact]
        public void StarvingCostsATenthOfAStageButNeverTheStage()
        {
            // A tenth of a 5400 stage is 540, taken from 6400. From 5500 the loss stops at 5400,
            // the start of the stage, and a clock at the start of Grown loses nothing.
            Assert.Equal(Stage + 1000f - 540f, DragonRaiseMath.Starve(Stage + 1000f, Day), 2);
            Assert.Equal(Stage, DragonRaiseMath.Starve(Stage + 100f, Day), 2);
            Assert.Equal(4f * Stage, DragonRaiseMath.Starve(4f * Stage, Day));

            // Feeding at 99 gives 100, petting at 7 gives 12, and a NaN bond reads as 0.
            Assert.Equal(100f, DragonRaiseMath.Fed(99f));
            Assert.Equal(12f, DragonRaiseMath.Petted(7f));
            Assert.Equal(0f, DragonRaiseMath.Bond(float.NaN));
            // Hunger falls by 10 a day: half a day takes 20 to 15, ten days take 5 to 0 and no
            // lower, and negative elapsed time changes nothing.
            Assert.Equal(15f, DragonRaiseMath.Hunger(20f, Day / 2f, Day), 3);
            Assert.Equal(0f, DragonRaiseMath.Hunger(5f, 10f * Day, Day));
            Assert.Equal(20f, DragonRaiseMath.Hunger(20f, -5f, Day));
        }

        [Fact]
        public void AFreshWhelpMayBePettedOnDayZeroAndOnceADay()
        {
            // A stored 0 is due on day 0, yet the mark PetMark(0) returns is not, so that mark
            // cannot be 0.
            Assert.True(DragonRaiseMath.PetDue(0, 0));
            int mark = DragonRaiseMath.PetMark(0);
            Assert.False(DragonRaiseMath.PetDue(mark, 0));
            Assert.True(DragonRaiseMath.PetToday(mark, 0));
            // On day 1 the day-0 mark is due again and no longer counts as today.
            Assert.True(DragonRaiseMath.PetDue(mark, 1));
            Assert.False(DragonRaiseMath.PetToday(mark, 1));
        }

        [Fact]
        public void SaddleFlightAndRiderWeightNeedStageBondAndSkill()
        {
            // A saddle needs at least Young: Juvenile is refused even with a bond of 100, and
            // Young is allowed at 50.
            Assert.False(DragonRaiseMath.SaddleOk(DragonRaiseMath.Juvenile, 100f));
            Assert.True(DragonRaiseMath.SaddleOk(DragonRaiseMath.Young, 50f));
            // Gliding as Young needs a bond of 75, with 74 refused. Climbing needs Grown, where 75
            // is enough, and Young is refused even at 100.
            Assert.False(DragonRaiseMath.MayGlide(DragonRaiseMath.Young, 74f));
            Assert.True(DragonRaiseMath.MayGlide(DragonRaiseMath.Young, 75f));
            Assert.False(DragonRaiseMath.MayClimb(DragonRaiseMath.Young, 100f));
            Assert.True(DragonRaiseMath.MayClimb(DragonRaiseMath.Grown, 75f));

            // The ceiling starts at 20 with no skill, reaches 50 at 2.5 and is held at 80.
            // SpeedFactor reads NaN as 0.6.
            Assert.Equal(20f, DragonRaiseMath.Ceiling(0f));
            Assert.Equal(50f, DragonRaiseMath.Ceiling(2.5f), 3);
            Assert.Equal(80f, DragonRaiseMath.Ceiling(50f));
            Assert.Equal(0.6f, DragonRaiseMath.SpeedFactor(float.NaN), 4);
            // A Young dragon with no skill carries a rider of up to 120; Grown with skill 9 allows
            // 330.
            Assert.Equal(120f, DragonRaiseMath.RiderLimit(DragonRaiseMath.Young, 0f));
            Assert.Equal(330f, DragonRaiseMath.RiderLimit(DragonRaiseMath.Grown, 9f), 3);
            // The limit is inclusive: 120 passes and 121 fails, while a NaN weight is let through.
            Assert.True(DragonRaiseMath.Light(120f, DragonRaiseMath.Young, 0f));
            Assert.False(DragonRaiseMath.Light(121f, DragonRaiseMath.Young, 0f));
            Assert.True(DragonRaiseMath.Light(float.NaN, DragonRaiseMath.Young, 0f));
        }

        [Fact]
        public void EachKindMindsItsOwnWeather()
        {
            // Each kind reads its own flags among the six, so the same flags can be fine for one
            // kind and too cold for another. Ash wants heat until its fourth flag is set, and an
            // unknown kind is Fine even with three flags set.
            Assert.Equal(DragonRaiseMath.TooCold, DragonRaiseMath.Comfort("Forest", true, false, true, false, false, false));
            Assert.Equal(DragonRaiseMath.TooWet, DragonRaiseMath.Comfort("Plains", true, false, true, true, false, false));
            Assert.Equal(DragonRaiseMath.Fine, DragonRaiseMath.Comfort("Plains", false, false, true, false, true, false));
            Assert.Equal(DragonRaiseMath.Fine, DragonRaiseMath.Comfort("Swamp", false, false, true, false, false, false));
            Assert.Equal(DragonRaiseMath.TooCold, DragonRaiseMath.Comfort("Swamp", false, true, false, false, false, false));
            Assert.Equal(DragonRaiseMath.TooWarm, DragonRaiseMath.Comfort("Frost", false, false, false, false, false, true));
            Assert.Equal(DragonRaiseMath.Fine, DragonRaiseMath.Comfort("Dusk", true, false, false, false, false, false));
            Assert.Equal(DragonRaiseMath.TooCold, DragonRaiseMath.Comfort("Dusk", false, true, false, false, false, false));
            Assert.Equal(DragonRaiseMath.WantsHeat, DragonRaiseMath.Comfort("Ash", false, false, false, false, false, false));
            Assert.Equal(DragonRaiseMath.Fine, DragonRaiseMath.Comfort("Ash", false, false, false, true, false, false));
            Assert.Equal(DragonRaiseMath.Fine, DragonRaiseMath.Comfort("Unknown", true, true, true, false, false, false));

            // Fine and a code outside the known ones both give an empty key. Stage keys clamp, so
            // 7 reads as grown and -1 as hatchling.
            Assert.Equal("", DragonRaiseMath.ComfortKey(DragonRaiseMath.Fine));
            Assert.Equal("dragonraise_wet", DragonRaiseMath.ComfortKey(DragonRaiseMath.TooWet));
            Assert.Equal("", DragonRaiseMath.ComfortKey(9));
            Assert.Equal("dragonraise_stage_grown", DragonRaiseMath.StageKey(7));
            Assert.Equal("dragonraise_stage_hatchling", DragonRaiseMath.StageKey(-1));
        }

        [Fact]
        public void AnOldClockCarriesOverAsAShareAndBack()
        {
            // An old clock of 50 out of 100 becomes half the full grow time, 500 out of 100 is
            // capped at the full time, and an old maximum of 0 gives 0. OldClock turns half the
            // grow time back into 50.
            float grow = DragonRaiseMath.GrowTime(Day);
            Assert.Equal(grow / 2f, DragonRaiseMath.Migrate(50f, 100f, Day), 2);
            Assert.Equal(grow, DragonRaiseMath.Migrate(500f, 100f, Day), 2);
            Assert.Equal(0f, DragonRaiseMath.Migrate(50f, 0f, Day));
            Assert.Equal(50f, DragonRaiseMath.OldClock(grow / 2f, 100f, Day), 3);
            // Migrated bond follows the stage: Whelp starts at 0, Young at 50 and Grown at 75.
            Assert.Equal(0f, DragonRaiseMath.MigratedBond(DragonRaiseMath.Whelp));
            Assert.Equal(50f, DragonRaiseMath.MigratedBond(DragonRaiseMath.Young));
            Assert.Equal(75f, DragonRaiseMath.MigratedBond(DragonRaiseMath.Grown));
        }

        [Fact]
        public void PastTheEdgeSheIsTurnedBackInward()
        {
            // Only distance from the origin counts. (6000, 7000) is about 9220 away, inside 9900,
            // while (7000, 7500) is about 10260 away, outside it.
            Assert.False(DragonRaiseMath.Outside(6000f, 7000f, 9900f));
            Assert.True(DragonRaiseMath.Outside(7000f, 7500f, 9900f));
            // Inward gives a unit vector back toward the origin: from (30, -40), length 50, it is
            // (-0.6, 0.8). At the origin there is no direction, so it returns false with zeros.
            Assert.True(DragonRaiseMath.Inward(30f, -40f, out float ix, out float iz));
            Assert.Equal(-0.6f, ix, 4);
            Assert.Equal(0.8f, iz, 4);
            Assert.False(DragonRaiseMath.Inward(0f, 0f, out ix, out iz));
            Assert.Equal(0f, ix);
        }
    }
}
