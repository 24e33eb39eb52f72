// Tests of AutobuildMath: limits, budgets, seating, job needs, paging, names and the box merging of autobuilt bodies.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class AutobuildMathTests
    {
        /// <summary>
        /// Builds a box whose X, Y and Z act as its centre and whose SX, SY and SZ act as full
        /// sizes, as the union and merge numbers below show. The group defaults to 0, so only the
        /// different-group case sets it.
        /// </summary>
        private static AutobuildMath.Box Box(float x, float y, float z, float sx, float sy, float sz, int group = 0) =>
            new AutobuildMath.Box { Group = group, X = x, Y = y, Z = z, SX = sx, SY = sy, SZ = sz };

        [Fact]
        public void LimitsFollowTheSettingAndABodyAtItsLimitIsBuildable()
        {
            // The second argument can pull the limit down: with the setting on, 200 allows 128 but
            // 5 gives only 16. With the setting off, 200 gives 32.
            Assert.Equal(128, AutobuildMath.PartLimit(true, 200));
            Assert.Equal(16, AutobuildMath.PartLimit(true, 5));
            Assert.Equal(32, AutobuildMath.PartLimit(false, 200));
            Assert.Equal(16f, AutobuildMath.SizeLimit(false));

            // Fits is strict, so 63 passes under 64 but 64 does not. Allowed takes a count equal
            // to the limit, refuses one above it, and also refuses a count of 1.
            Assert.True(AutobuildMath.Fits(63, 64));
            Assert.False(AutobuildMath.Fits(64, 64));
            Assert.True(AutobuildMath.Allowed(64, 64));
            Assert.False(AutobuildMath.Allowed(65, 64));
            Assert.False(AutobuildMath.Allowed(1, 64));
            // Within accepts a value equal to its bound and refuses NaN, so a failed measurement
            // never counts as inside.
            Assert.True(AutobuildMath.Within(32f, 32f));
            Assert.False(AutobuildMath.Within(float.NaN, 32f));
        }

        [Fact]
        public void HeavyBodiesAreScaledDownAndRunningBodiesAreCapped()
        {
            // A light body keeps a scale of 1 and 8000 halves it. NaN gives 1, which leaves the
            // body unscaled.
            Assert.Equal(1f, AutobuildMath.MassScale(3000f));
            Assert.Equal(0.5f, AutobuildMath.MassScale(8000f));
            Assert.Equal(1f, AutobuildMath.MassScale(float.NaN));

            // RunCap never drops below 1, even for 0. MayRun wants a count strictly under the cap
            // and refuses a negative count, yet it allows 0 against a cap of 0.
            Assert.Equal(1, AutobuildMath.RunCap(0));
            Assert.Equal(10, AutobuildMath.RunCap(50));
            Assert.True(AutobuildMath.MayRun(2, 3));
            Assert.False(AutobuildMath.MayRun(3, 3));
            Assert.True(AutobuildMath.MayRun(0, 0));
            Assert.False(AutobuildMath.MayRun(-1, 3));
        }

        [Fact]
        public void CostIsModelledPerPartAndCheckedAgainstBodyAndFrameBudgets()
        {
            // Counts of 20, 10, 4 and 2 cost 0.096 ms. Negative counts leave only the fixed
            // BaseMs, so they add nothing.
            float ms = AutobuildMath.EstimateMs(20, 10, 4, 2);
            Assert.Equal(0.096f, ms, 4);
            Assert.Equal(AutobuildMath.BaseMs, AutobuildMath.EstimateMs(-5, -5, -5, -5), 5);
            Assert.True(AutobuildMath.UnderBudget(ms));
            // A single body at 0.6 ms fails its budget, and so does NaN. The frame check passes
            // 0.5 ms with 0 bodies but fails it with 9.
            Assert.False(AutobuildMath.UnderBudget(0.6f));
            Assert.False(AutobuildMath.UnderBudget(float.NaN));
            Assert.True(AutobuildMath.AllUnderBudget(ms, 5));
            Assert.False(AutobuildMath.AllUnderBudget(0.5f, 9));
            Assert.True(AutobuildMath.AllUnderBudget(0.5f, 0));
        }

        [Fact]
        public void SeatingBuryingAndClearance()
        {
            // Against a surface at 10, a height 0.3 below counts as buried, 0.1 below does not,
            // and NaN never does.
            Assert.True(AutobuildMath.Buried(9.7f, 10f));
            Assert.False(AutobuildMath.Buried(9.9f, 10f));
            Assert.False(AutobuildMath.Buried(float.NaN, 10f));
            // The inset is no fixed share of the size: 0.5 gives 0.3, while 0.1 gives 0.02. A seat
            // at 10 with offset -1.5 is raised to 11.55.
            Assert.Equal(0.3f, AutobuildMath.Inset(0.5f), 4);
            Assert.Equal(0.02f, AutobuildMath.Inset(0.1f), 4);
            Assert.Equal(11.55f, AutobuildMath.SeatHeight(10f, -1.5f), 4);
            Assert.Equal(2f, AutobuildMath.Clearance(0.5f));
            Assert.Equal(5f, AutobuildMath.Clearance(4f));
        }

        [Fact]
        public void JobsTakeOnlyWhatIsShortAndWhatTheBagHolds()
        {
            // Short is the gap up to the need and is never negative. Holding 7 of 10 leaves 3
            // short, 12 leaves 0, and -4 counts as nothing held, so all 10 are short. FromBag
            // takes the lesser of bag and need, and gives 0 when the need is negative.
            Assert.Equal(3, AutobuildMath.Short(7, 10));
            Assert.Equal(0, AutobuildMath.Short(12, 10));
            Assert.Equal(10, AutobuildMath.Short(-4, 10));
            Assert.Equal(4, AutobuildMath.FromBag(4, 10));
            Assert.Equal(10, AutobuildMath.FromBag(25, 10));
            Assert.Equal(0, AutobuildMath.FromBag(5, -2));
        }

        [Fact]
        public void PagesHoldEightAndAPageOutOfRangeIsPulledBack()
        {
            // Eight entries fit on a page and there is at least one page: 0 and 8 give 1 page, 9
            // gives 2. With 9 entries the last page index is 1, so page 5 is pulled back to 1 and
            // page -3 up to 0.
            Assert.Equal(1, AutobuildMath.Pages(0));
            Assert.Equal(1, AutobuildMath.Pages(8));
            Assert.Equal(2, AutobuildMath.Pages(9));
            Assert.Equal(1, AutobuildMath.Page(5, 9));
            Assert.Equal(0, AutobuildMath.Page(-3, 9));
        }

        [Fact]
        public void RecordKeysCarryTheNameAndOtherKeysAreNotOurs()
        {
            // A key made from a name reads back that name. An empty name makes no key. The bare
            // prefix, a key without the prefix, and null all give no name.
            Assert.Equal("Tower", AutobuildMath.NameOf(AutobuildMath.KeyOf("Tower")));
            Assert.Null(AutobuildMath.KeyOf(""));
            Assert.Null(AutobuildMath.NameOf(AutobuildMath.ProfilePrefix));
            Assert.Null(AutobuildMath.NameOf("other_mod_key"));
            Assert.Null(AutobuildMath.NameOf(null));
        }

        [Fact]
        public void UnusedNamesGetTheFirstFreeNumberWithinFortyCharacters()
        {
            // Taken names are compared without regard to case. Here "tower" and "TOWER_2" block
            // both Tower and Tower_2, so the first free number is 3.
            Assert.Equal("Tower", AutobuildMath.Unused("Tower", new List<string> { "Wall" }));
            Assert.Equal("Tower_3", AutobuildMath.Unused("Tower", new List<string> { "tower", "TOWER_2" }));
            Assert.Null(AutobuildMath.Unused("", new List<string>()));

            // The 39-character name is taken. Adding "_2" would make 41 characters, so the base is
            // cut to 38 to keep the result at 40.
            string name = new string('a', 39);
            string unused = AutobuildMath.Unused(name, new List<string> { name });
            Assert.Equal(new string('a', 38) + "_2", unused);

            // With X and X_2 through X_999 all taken, the answer is null rather than X_1000, so no
            // number of 1000 or above is tried.
            var all = new List<string> { "X" };
            for (int n = 2; n < 1000; n++) all.Add("X_" + n);
            Assert.Null(AutobuildMath.Unused("X", all));
        }

        [Fact]
        public void AlignedFramesReadSizesOnTheirAxesAndLeaningOrSharedOnesAreRefused()
        {
            float ax, ay, az;
            // Read each row as a local axis. Row (0,2,0) carries the 1.5 size onto y, doubled to
            // 3. Row (-1,0,0) carries 5 onto x, its sign ignored. Row (0,0,1) keeps 4 on z.
            Assert.True(AutobuildMath.Aligned(new float[] { 0f, 2f, 0f, -1f, 0f, 0f, 0f, 0f, 1f }, 1.5f, 5f, 4f, out ax, out ay, out az));
            Assert.Equal(5f, ax);
            Assert.Equal(3f, ay);
            Assert.Equal(4f, az);

            // These frames are refused: a row leaning off its axis (which also zeroes the
            // outputs), two rows on the same axis, an all-zero row, a zero size, and an array of
            // only three values.
            Assert.False(AutobuildMath.Aligned(new float[] { 1f, 0.1f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }, 1f, 1f, 1f, out ax, out ay, out az));
            Assert.Equal(0f, ax);
            Assert.False(AutobuildMath.Aligned(new float[] { 1f, 0f, 0f, 2f, 0f, 0f, 0f, 0f, 1f }, 1f, 1f, 1f, out ax, out ay, out az));
            Assert.False(AutobuildMath.Aligned(new float[] { 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }, 1f, 1f, 1f, out ax, out ay, out az));
            Assert.False(AutobuildMath.Aligned(new float[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }, 1f, 0f, 1f, out ax, out ay, out az));
            Assert.False(AutobuildMath.Aligned(new float[] { 1f, 0f, 0f }, 1f, 1f, 1f, out ax, out ay, out az));
        }

        [Fact]
        public void BoxesMergeWhenNestedOrWhenTheyMeetAlongTheOneAxisOnWhichTheyDiffer()
        {
            // The 4-wide box spans -2..2 and holds the 1-wide box at 0..1. Two 2-wide boxes at 0
            // and 2.03 leave a 0.03 gap and still merge. At 2.5 the 0.5 gap blocks them, and so do
            // a second differing axis and a different group.
            Assert.True(AutobuildMath.Mergeable(Box(0, 0, 0, 4, 4, 4), Box(0.5f, 0, 0, 1, 1, 1)));
            Assert.True(AutobuildMath.Mergeable(Box(0, 0, 0, 2, 1, 1), Box(2.03f, 0, 0, 2, 1, 1)));
            Assert.False(AutobuildMath.Mergeable(Box(0, 0, 0, 2, 1, 1), Box(2.5f, 0, 0, 2, 1, 1)));
            Assert.False(AutobuildMath.Mergeable(Box(0, 0, 0, 2, 1, 1), Box(2f, 1f, 0, 2, 1, 1)));
            Assert.False(AutobuildMath.Mergeable(Box(0, 0, 0, 2, 1, 1), Box(0, 0, 0, 2, 1, 1, 1)));

            // Spans -1..1 and 1..3 join into -1..3, which gives centre 1, size 4 and two members.
            AutobuildMath.Box union = AutobuildMath.Union(Box(0, 0, 0, 2, 1, 1), Box(2, 0, 0, 2, 1, 1));
            Assert.Equal(1f, union.X);
            Assert.Equal(4f, union.SX);
            Assert.Equal(2, union.Members);
        }

        [Fact]
        public void MergeJoinsChainsDropsBadBoxesAndLeavesTheInputAlone()
        {
            // Six unit boxes along x are out of order, so merging must join them as a chain
            // whatever the order. The zero-size, NaN and null entries must be dropped.
            var row = new List<AutobuildMath.Box>
            {
                Box(0, 0, 0, 1, 1, 1),
                Box(5, 0, 0, 1, 1, 1),
                Box(2, 0, 0, 1, 1, 1),
                Box(1, 0, 0, 1, 1, 1),
                Box(3, 0, 0, 1, 1, 1),
                Box(4, 0, 0, 1, 1, 1),
                Box(9, 9, 9, 0, 1, 1),
                Box(9, 9, float.NaN, 1, 1, 1),
                null,
            };
            // The chain spans -0.5..5.5, so the single result has centre 2.5, size 6 and six
            // members. The first input box still has size 1, so the input is left unchanged, and
            // null input gives an empty list.
            List<AutobuildMath.Box> merged = AutobuildMath.Merge(row);
            Assert.Single(merged);
            Assert.Equal(6f, merged[0].SX, 4);
            Assert.Equal(2.5f, merged[0].X, 4);
            Assert.Equal(6, merged[0].Members);
            Assert.Equal(1f, row[0].SX);
            Assert.Empty(AutobuildMath.Merge(null));
        }

        [Fact]
        public void NearestIsTheBoxWithTheSmallestGapAndTheFirstOnATie()
        {
            // Point 0.5 lies inside both box 0 (-1..1) and box 2 (-0.5..1.5), a gap of zero for
            // each, so the tie goes to the earlier index 0. The null at index 1 is skipped. Point
            // 8 is 1 from box 3 (9..11) but 6.5 from box 2, so index 3 wins.
            var boxes = new List<AutobuildMath.Box> { Box(0, 0, 0, 2, 2, 2), null, Box(0.5f, 0, 0, 2, 2, 2), Box(10, 0, 0, 2, 2, 2) };
            Assert.Equal(0, AutobuildMath.Nearest(boxes, 0.5f, 0, 0));
            Assert.Equal(3, AutobuildMath.Nearest(boxes, 8f, 0, 0));
            Assert.Equal(-1, AutobuildMath.Nearest(null, 0, 0, 0));
            Assert.Equal(-1, AutobuildMath.Nearest(new List<AutobuildMath.Box>(), 0, 0, 0));
        }
    }
}
