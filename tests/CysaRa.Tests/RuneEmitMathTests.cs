// Tests of RuneEmitMath: the emitter heads and their elements, what a run and a burst cost, and the cone, beam and mirror.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Every fact calls only static members of RuneEmitMath, plus RuneDeckMath.WithKind to build a
    /// packed layout, so the facts share no state and can run in any order.
    /// </summary>
    public class RuneEmitMathTests
    {
        [Fact]
        public void HeadsAndPartsNameTheirElements()
        {
            // IsArm is expected to accept both named heads and to reject 11 and 16, so changing
            // the range of head ids will break these asserts.
            Assert.True(RuneEmitMath.IsArm(RuneEmitMath.Eldmunnr) && RuneEmitMath.IsArm(RuneEmitMath.Ljosgeisli));
            Assert.False(RuneEmitMath.IsArm(11));
            Assert.False(RuneEmitMath.IsArm(16));
            // Mouth splits the heads: Gneistmunnr counts as one and Ljosgeisli does not.
            Assert.True(RuneEmitMath.Mouth(RuneEmitMath.Gneistmunnr));
            Assert.False(RuneEmitMath.Mouth(RuneEmitMath.Ljosgeisli));
            Assert.Equal(Element.Fire, RuneEmitMath.Element(RuneEmitMath.Eldmunnr));
            Assert.Equal(Element.Frost, RuneEmitMath.Element(RuneEmitMath.Hrimmunnr));
            Assert.Equal(Element.Light, RuneEmitMath.Element(RuneEmitMath.Ljosgeisli));
            Assert.Equal(Element.None, RuneEmitMath.Element(0));
            // PartKind maps part names to elements, and an unknown name gives Element.None rather
            // than an error.
            Assert.Equal(Element.Spark, RuneEmitMath.PartKind(RuneEmitMath.SparkPart));
            Assert.Equal(Element.Mirror, RuneEmitMath.PartKind(RuneEmitMath.MirrorPart));
            Assert.Equal(Element.None, RuneEmitMath.PartKind("MP_Part_Other"));
            // Emits is true for Light and false for Mirror, and Bends is true for Spark and Light
            // and false for Fire.
            Assert.True(RuneEmitMath.Emits(Element.Light));
            Assert.False(RuneEmitMath.Emits(Element.Mirror));
            Assert.True(RuneEmitMath.Bends(Element.Spark) && RuneEmitMath.Bends(Element.Light));
            Assert.False(RuneEmitMath.Bends(Element.Fire));
        }

        [Fact]
        public void EachHeadCostsItsTollForARunAndABurst()
        {
            // Mirror costs nothing, Light costs 3 and Frost costs 4.
            Assert.Equal(3f, RuneEmitMath.Cost(Element.Light));
            Assert.Equal(4f, RuneEmitMath.Cost(Element.Frost));
            Assert.Equal(0f, RuneEmitMath.Cost(Element.Mirror));
            // A negative count must not lower the total: RunCost(-3,0,0,2) is expected to be 6.
            Assert.Equal(11f, RuneEmitMath.RunCost(1, 1, 0, 1));
            Assert.Equal(6f, RuneEmitMath.RunCost(-3, 0, 0, 2));

            // The layout starts from the empty value 0, and each WithKind call writes one head
            // kind into one socket of the packed int.
            int packed = RuneDeckMath.WithKind(0, 1, RuneEmitMath.Eldmunnr);
            packed = RuneDeckMath.WithKind(packed, 2, RuneEmitMath.Ljosgeisli);
            // Socket 0 is not one of the wheel's arm sockets.
            packed = RuneDeckMath.WithKind(packed, 0, RuneEmitMath.Hrimmunnr);
            // Only the Eldmunnr in socket 1 and the Ljosgeisli in socket 2 are counted, giving a
            // count of 2 and a burst cost of 28. An empty layout counts 0 and costs 0.
            Assert.Equal(2, RuneEmitMath.Count(packed));
            Assert.Equal(28f, RuneEmitMath.BurstCost(packed));
            Assert.Equal(0, RuneEmitMath.Count(0));
            Assert.Equal(0f, RuneEmitMath.BurstCost(0));
        }

        [Fact]
        public void AnEmissionLastsFourSecondsAndTicksWhenDue()
        {
            // Only the difference between now and EmitEnd is checked, so the starting tick value
            // itself does not matter.
            long now = 638000000000000000L;
            long end = RuneEmitMath.EmitEnd(now);
            Assert.Equal(4L * RuneEmitMath.TicksPerSecond, end - now);
            // Emitting is half-open: it is true at the start tick and false once now reaches end.
            Assert.True(RuneEmitMath.Emitting(now, end));
            Assert.False(RuneEmitMath.Emitting(end, end));
            // Due is true when the first value reaches the second (5 against 5) and false just
            // below it. NaN is never due, even against 0.
            Assert.True(RuneEmitMath.Due(5f, 5f));
            Assert.False(RuneEmitMath.Due(4.9f, 5f));
            Assert.False(RuneEmitMath.Due(float.NaN, 0f));
        }

        [Fact]
        public void ReachAndHitsDependOnWindWetAndUndead()
        {
            // With the second argument true, Fire's reach of 6 becomes 9 while Frost stays at 6.
            // Light reaches 20 and Mirror reaches 0.
            Assert.Equal(20f, RuneEmitMath.Reach(Element.Light, false));
            Assert.Equal(9f, RuneEmitMath.Reach(Element.Fire, true), 4);
            Assert.Equal(6f, RuneEmitMath.Reach(Element.Fire, false));
            Assert.Equal(6f, RuneEmitMath.Reach(Element.Frost, true));
            Assert.Equal(0f, RuneEmitMath.Reach(Element.Mirror, true));
            // Quenched is true only when both counts are above zero: (1,1) is true, while a zero
            // in either slot is false.
            Assert.True(RuneEmitMath.Quenched(1, 1));
            Assert.False(RuneEmitMath.Quenched(1, 0));
            Assert.False(RuneEmitMath.Quenched(0, 2));

            // The two flags change the Hit result per element: Fire with both flags set gives 5,
            // Frost gives 9 with only the first and 6 with only the second, Light gives 8 with
            // only the first and 12 with only the second, Spark gives 12.25, and None gives 0.
            Assert.Equal(5f, RuneEmitMath.Hit(Element.Fire, true, true));
            Assert.Equal(9f, RuneEmitMath.Hit(Element.Frost, true, false), 4);
            Assert.Equal(6f, RuneEmitMath.Hit(Element.Frost, false, true), 4);
            Assert.Equal(12.25f, RuneEmitMath.Hit(Element.Spark, true, false), 4);
            Assert.Equal(12f, RuneEmitMath.Hit(Element.Light, false, true), 4);
            Assert.Equal(8f, RuneEmitMath.Hit(Element.Light, true, false), 4);
            Assert.Equal(0f, RuneEmitMath.Hit(Element.None, true, true));
        }

        [Fact]
        public void TheConeTakesPointsAheadWithinReachAndTwentyFiveDegrees()
        {
            // The first three arguments act as the facing and the next three as the point, so
            // (0,0,6) lies straight ahead at exactly the reach of 6. A point at 6.1, a point
            // behind, a point at the origin, a zero facing and a zero reach all miss.
            Assert.True(RuneEmitMath.InCone(0f, 0f, 1f, 0f, 0f, 6f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 1f, 0f, 0f, 6.1f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 1f, 0f, 0f, -1f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 1f, 0f, 0f, 0f, 6f));
            // The facing (0,0,5) need not have unit length. (1,0,4) is about 14° off the axis and
            // is taken, while (2,0,4) is about 26.6° off and is rejected; the very near
            // (0.5,0,0.2) is still expected inside.
            Assert.True(RuneEmitMath.InCone(0f, 0f, 5f, 1f, 0f, 4f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 1f, 2f, 0f, 4f, 6f));
            Assert.True(RuneEmitMath.InCone(0f, 0f, 1f, 0.5f, 0f, 0.2f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 0f, 0f, 0f, 1f, 6f));
            Assert.False(RuneEmitMath.InCone(0f, 0f, 1f, 0f, 0f, 1f, 0f));
        }

        [Fact]
        public void TheBeamTakesPointsAheadWithinItsRadius()
        {
            // At a distance of 10, an offset of 0.5 from the axis is inside the beam and 0.9 is
            // not. A point at 21 is past the reach of 20, a point at -1 is behind, and a zero
            // facing hits nothing.
            Assert.True(RuneEmitMath.InBeam(0f, 0f, 2f, 0.5f, 0f, 10f, 20f));
            Assert.False(RuneEmitMath.InBeam(0f, 0f, 2f, 0.9f, 0f, 10f, 20f));
            Assert.False(RuneEmitMath.InBeam(0f, 0f, 2f, 0f, 0f, 21f, 20f));
            Assert.False(RuneEmitMath.InBeam(0f, 0f, 2f, 0f, 0f, -1f, 20f));
            Assert.False(RuneEmitMath.InBeam(0f, 0f, 0f, 0f, 0f, 1f, 20f));
        }

        [Fact]
        public void AMirrorBouncesTheSameFromEitherFaceAndOnlyTwice()
        {
            // The incoming (1,-1,0) off a normal along y comes back as (1,1,0). The normal
            // (0,-3,0) gives the same result, so its sign and length do not matter.
            Assert.True(RuneEmitMath.Reflect(1f, -1f, 0f, 0f, 1f, 0f, out float x, out float y, out float z));
            Assert.Equal(new[] { 1f, 1f, 0f }, new[] { x, y, z });
            Assert.True(RuneEmitMath.Reflect(1f, -1f, 0f, 0f, -3f, 0f, out x, out y, out z));
            Assert.Equal(new[] { 1f, 1f, 0f }, new[] { x, y, z });
            // A zero normal makes Reflect return false and leaves the direction unchanged in the
            // outputs. A NaN in the normal also gives false.
            Assert.False(RuneEmitMath.Reflect(1f, -1f, 0f, 0f, 0f, 0f, out x, out y, out z));
            Assert.Equal(new[] { 1f, -1f, 0f }, new[] { x, y, z });
            Assert.False(RuneEmitMath.Reflect(1f, 0f, 0f, float.NaN, 1f, 0f, out x, out y, out z));

            // Level accepts 0.2 and rejects -0.3 and NaN. MayBounce allows only 0 and 1, so a
            // third bounce and a negative count are refused.
            Assert.True(RuneEmitMath.Level(0.2f));
            Assert.False(RuneEmitMath.Level(-0.3f));
            Assert.False(RuneEmitMath.Level(float.NaN));
            Assert.True(RuneEmitMath.MayBounce(0) && RuneEmitMath.MayBounce(1));
            Assert.False(RuneEmitMath.MayBounce(2));
            Assert.False(RuneEmitMath.MayBounce(-1));
            // Left subtracts the used amount and floors at 0. A NaN or negative amount leaves the
            // full 20.
            Assert.Equal(15f, RuneEmitMath.Left(20f, 5f));
            Assert.Equal(0f, RuneEmitMath.Left(20f, 25f));
            Assert.Equal(20f, RuneEmitMath.Left(20f, float.NaN));
            Assert.Equal(20f, RuneEmitMath.Left(20f, -3f));
        }
    }
}
