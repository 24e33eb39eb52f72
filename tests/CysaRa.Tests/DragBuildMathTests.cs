// Tests of DragBuildMath: the counts, caps, layout and ray geometry behind building pieces by dragging.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class DragBuildMathTests
    {
        [Fact]
        public void StepsRoundAwayFromZeroAndAreHeldWithinTheFarthest()
        {
            // 5 over a step of 2 is 2.5, which comes out as 3, and the mirrored case gives -3, so
            // halves round away from zero rather than to even.
            Assert.Equal(3, DragBuildMath.Steps(5f, 0f, 0f, 2f, 0f, 0f));
            Assert.Equal(-3, DragBuildMath.Steps(-5f, 0f, 0f, 2f, 0f, 0f));
            // Only the part along the step direction counts: the 7 across it is ignored, and 2
            // over a step of 2 gives 1.
            Assert.Equal(1, DragBuildMath.Steps(2f, 7f, 0f, 2f, 0f, 0f));
            // A step this short gives 0 rather than the thousands of steps it would divide into. A
            // huge distance is clamped to Farthest rather than overflowing, and NaN yields 0.
            Assert.Equal(0, DragBuildMath.Steps(5f, 0f, 0f, 0.001f, 0f, 0f));
            Assert.Equal(DragBuildMath.Farthest, DragBuildMath.Steps(1e9f, 0f, 0f, 1f, 0f, 0f));
            Assert.Equal(0, DragBuildMath.Steps(float.NaN, 0f, 0f, 1f, 0f, 0f));
        }

        [Fact]
        public void CapGivesTheLargerCapToTheLongerCount()
        {
            // The cap counts the starting piece, so a cap of 5 leaves 4 steps: here 7 shrinks to
            // 4, while -2 is within its cap of 3 and is untouched.
            int a = 7, b = -2;
            Assert.True(DragBuildMath.Cap(ref a, ref b, 5, 3));
            Assert.Equal(4, a);
            Assert.Equal(-2, b);

            // Now b is the longer count, so it takes the larger cap of 5 and drops to -4, keeping
            // its sign. The returned bool says whether anything was cut.
            a = 1;
            b = -9;
            Assert.True(DragBuildMath.Cap(ref a, ref b, 3, 5));
            Assert.Equal(1, a);
            Assert.Equal(-4, b);

            // 3 and 2 already fit caps of 5 and 3 (4 and 3 pieces with the start), so nothing
            // changes and false comes back.
            a = 3;
            b = 2;
            Assert.False(DragBuildMath.Cap(ref a, ref b, 5, 3));

            // Caps of zero or below collapse both counts to 0.
            a = 4;
            b = 4;
            Assert.True(DragBuildMath.Cap(ref a, ref b, 0, -2));
            Assert.Equal(0, a);
            Assert.Equal(0, b);
        }

        [Fact]
        public void TotalCountsTheStartingPieceInBothDirections()
        {
            Assert.Equal(1, DragBuildMath.Total(0, 0));
            // Each count adds the starting piece: (2 + 1) times (3 + 1) is 12.
            Assert.Equal(12, DragBuildMath.Total(-2, 3));
        }

        [Fact]
        public void RowsRunAlongTheFlatterDirectionOrElseTheLongerCount()
        {
            // When the two directions differ clearly (0 against 1, or 0.9 against 0), the flatter
            // one decides. When they differ by only 0.1, the counts decide: |-5| beats 1, and a
            // tie of 3 and 3 goes to A.
            Assert.True(DragBuildMath.AFirst(0f, 1f, 1, 5));
            Assert.False(DragBuildMath.AFirst(0.9f, 0f, 5, 1));
            Assert.False(DragBuildMath.AFirst(0.1f, 0.2f, 1, -5));
            Assert.True(DragBuildMath.AFirst(0.1f, 0.2f, -3, 3));
        }

        [Fact]
        public void OffsetsFillARowThenStepToTheNextWithTheCountsSigns()
        {
            int i, j;
            // Rows along A hold |2| + 1 = 3 pieces, so index 4 is column 1 of row 1, and the row
            // step takes b's sign to give -1.
            DragBuildMath.Offset(4, 2, -1, true, out i, out j);
            Assert.Equal(1, i);
            Assert.Equal(-1, j);
            // Rows along B hold |1| + 1 = 2 pieces, so index 3 is 1 along B in row 1 along A, and
            // a's sign turns that row into -1.
            DragBuildMath.Offset(3, -2, 1, false, out i, out j);
            Assert.Equal(-1, i);
            Assert.Equal(1, j);
        }

        [Fact]
        public void AffordIsTheScarcestNeededResource()
        {
            // 10/3 and 7/2 both floor to 3, and a resource needed 0 times limits nothing. A
            // negative stock gives 0, and needing nothing or a null stock gives int.MaxValue.
            Assert.Equal(3, DragBuildMath.Afford(new[] { 10, 7, 0 }, new[] { 3, 2, 0 }));
            Assert.Equal(0, DragBuildMath.Afford(new[] { -5, 100 }, new[] { 1, 1 }));
            Assert.Equal(int.MaxValue, DragBuildMath.Afford(new[] { 5 }, new[] { 0 }));
            Assert.Equal(int.MaxValue, DragBuildMath.Afford(null, new[] { 1 }));
        }

        [Fact]
        public void MeetFindsAPlaneAheadWithinReachAndNotAlongIt()
        {
            float t;
            // t is measured in lengths of the direction: moving by (0,-2,0) from height 5 meets y
            // = 0 at t = 2.5.
            Assert.True(DragBuildMath.Meet(0, 5, 0, 0, -2, 0, 0, 0, 0, 0, 1, 0, 20f, out t));
            Assert.Equal(2.5f, t, 4);
            // At unit speed the plane is 5 away, past the reach of 4.
            Assert.False(DragBuildMath.Meet(0, 5, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 4f, out t));
            Assert.False(DragBuildMath.Meet(0, 5, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 20f, out t));
            // Nearly flat to the plane, the hit lies about 100 away, within the reach of 200, yet
            // it is still refused as grazing.
            Assert.False(DragBuildMath.Meet(0, 5, 0, 1, -0.05f, 0, 0, 0, 0, 0, 1, 0, 200f, out t));
        }

        [Fact]
        public void AlongFindsTheClosestPointOnALineToARay()
        {
            float s;
            // A ray down from (2, 5, 0) and the x axis: the closest point is 2 along the axis.
            Assert.True(DragBuildMath.Along(2, 5, 0, 0, -1, 0, 0, 0, 0, 1, 0, 0, 20f, out s));
            Assert.Equal(2f, s, 4);
            // A ray pointing up, away from the line, gives no point. A reach of 3 falls short of
            // the 5 to the axis, and a ray parallel to the line has no single closest point.
            Assert.False(DragBuildMath.Along(2, 5, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 20f, out s));
            Assert.False(DragBuildMath.Along(2, 5, 0, 0, -1, 0, 0, 0, 0, 1, 0, 0, 3f, out s));
            Assert.False(DragBuildMath.Along(0, 5, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 20f, out s));
        }

        [Fact]
        public void FacingPicksTheRidgeMostSquareToTheRayOnEitherSide()
        {
            // Ridge 1 lies along (0,0,1) and beats ridge 0, which runs across it, and ridge 2,
            // which leans mostly along y.
            Assert.Equal(1, DragBuildMath.Facing(0, 0, 1, new[] { 1f, 0f, 0f }, new[] { 0f, 0f, 1f }, new[] { 0f, -2f, 0.5f }));
            // +z and -z tie because the side does not matter, and the earlier index is kept. A
            // zero-length ridge or null arrays give -1.
            Assert.Equal(0, DragBuildMath.Facing(0, 0, 1, new[] { 0f, 0f }, new[] { 0f, 0f }, new[] { 1f, -1f }));
            Assert.Equal(-1, DragBuildMath.Facing(0, 0, 1, new[] { 0f }, new[] { 0f }, new[] { 0f }));
            Assert.Equal(-1, DragBuildMath.Facing(0, 0, 1, null, null, null));
        }

        [Fact]
        public void CollinearPointsGiveOneDirectionTurnedUpZThenYThenX()
        {
            float dx, dy, dz;
            // (0,0,3), (1,0,2) and (3,0,0) lie on one line. Its span from (3,0,0) to (0,0,3) is
            // (-3,0,3), turned so that z is positive.
            Assert.True(DragBuildMath.Collinear(new[] { 0f, 1f, 3f }, new[] { 0f, 0f, 0f }, new[] { 3f, 2f, 0f }, out dx, out dy, out dz));
            Assert.Equal(-3f, dx, 4);
            Assert.Equal(0f, dy, 4);
            Assert.Equal(3f, dz, 4);

            // With y and z both 0, x decides, so the span from 0 to 4 comes out as +4.
            Assert.True(DragBuildMath.Collinear(new[] { 4f, 0f }, new[] { 0f, 0f }, new[] { 0f, 0f }, out dx, out dy, out dz));
            Assert.Equal(4f, dx, 4);

            // (2,1,0) is off the line through the other two points. Points 0.05 apart are too
            // close to fix a direction, and a single point gives none.
            Assert.False(DragBuildMath.Collinear(new[] { 0f, 4f, 2f }, new[] { 0f, 0f, 1f }, new[] { 0f, 0f, 0f }, out dx, out dy, out dz));
            Assert.False(DragBuildMath.Collinear(new[] { 0f, 0.05f }, new[] { 0f, 0f }, new[] { 0f, 0f }, out dx, out dy, out dz));
            Assert.False(DragBuildMath.Collinear(new[] { 0f }, new[] { 0f }, new[] { 0f }, out dx, out dy, out dz));
        }
    }
}
