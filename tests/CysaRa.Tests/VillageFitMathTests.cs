// Tests of VillageFitMath: the reasons a village found no spot, how close villages may stand, and splitting counts by largest remainder.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class VillageFitMathTests
    {
        [Fact]
        public void RefusalsAreToldMostCommonFirst()
        {
            // When every count is zero, Reasons says that no spot was tried.
            Assert.Equal("no spot was tried", VillageFitMath.Reasons(0, 0, 0, 0, 0));
            // The arguments carry the land, steep and wet counts in that order. The text lists the
            // counts largest first, 7 wet, then 3 land, then 1 steep, and names the largest after
            // "mostly".
            Assert.Equal("mostly " + VillageFitMath.Wet + " (7 " + VillageFitMath.Wet + ", 3 " + VillageFitMath.Land + ", 1 " + VillageFitMath.Steep + ")",
                VillageFitMath.Reasons(3, 1, 7, 0, 0));
            // The negative -4 is left out just like a zero, and a single reason still gets the
            // "mostly" lead.
            Assert.Equal("mostly " + VillageFitMath.Similar + " (2 " + VillageFitMath.Similar + ")", VillageFitMath.Reasons(0, 0, 0, -4, 2));

            // TooClose is true below 600 and false at 600 itself.
            Assert.True(VillageFitMath.TooClose(599f));
            Assert.False(VillageFitMath.TooClose(600f));
            // Steep and lava ask for a nudge, while similar and null do not.
            Assert.True(VillageFitMath.Nudges("steep"));
            Assert.True(VillageFitMath.Nudges("lava"));
            Assert.False(VillageFitMath.Nudges("similar"));
            Assert.False(VillageFitMath.Nudges(null));
        }

        [Fact]
        public void ASplitAddsUpExactlyAndGivesTiesToTheEarlierKind()
        {
            // Split(total, weights) gives largest remainders. For 10 over 1, 1, 2 the quotas are
            // 2.5, 2.5 and 5, which floor to 2, 2 and 5. The one unit left over goes to the
            // earlier of the tied remainders, giving 3, 2, 5.
            Assert.Equal(new[] { 3, 2, 5 }, VillageFitMath.Split(10, 1, 1, 2));
            // For 3 over 5 and 5, the quotas are 1.5 each, and the spare unit goes to the first.
            Assert.Equal(new[] { 2, 1 }, VillageFitMath.Split(3, 5, 5));
            Assert.Equal(new[] { 1, 1, 1 }, VillageFitMath.Split(3, 1, 1, 1));
            // A negative weight counts as zero, so all 7 go to the only positive weight.
            Assert.Equal(new[] { 0, 7, 0 }, VillageFitMath.Split(7, -3, 2, 0));
            // When every weight is zero, the whole total goes to the first kind. A zero total
            // gives zeros, and no weights or a null array gives an empty result.
            Assert.Equal(new[] { 5, 0 }, VillageFitMath.Split(5, 0, 0));
            Assert.Equal(new[] { 0, 0 }, VillageFitMath.Split(0, 3, 4));
            Assert.Empty(VillageFitMath.Split(5));
            Assert.Empty(VillageFitMath.Split(5, null));
            // For 100 over 7, 11, 13 and 17 (sum 48), the quotas are 14.58, 22.92, 27.08 and
            // 35.42. They floor to a sum of 98, and the two spare units go to the largest
            // remainders, 0.92 and 0.58, giving 15, 23, 27, 35.
            int[] parts = VillageFitMath.Split(100, 7, 11, 13, 17);
            Assert.Equal(100, parts[0] + parts[1] + parts[2] + parts[3]);
            Assert.Equal(new[] { 15, 23, 27, 35 }, parts);
        }
    }
}
