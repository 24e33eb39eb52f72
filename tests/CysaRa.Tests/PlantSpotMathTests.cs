// Tests of PlantSpotMath: the candidate spots round an aimed plant, and the circle geometry that spaces plants apart.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class PlantSpotMathTests
    {
        [Fact]
        public void ThePatternHoldsEveryGridPointInReachNearestFirst()
        {
            var xs = new float[200];
            var zs = new float[200];
            // Radius 2 at a step of 0.5 is 4 cells. The pattern holds 49 points, sorted by squared
            // distance with the centre first.
            int count = PlantSpotMath.Pattern(2f, 0.5f, xs, zs);
            // Radius 4 cells holds 49 grid points, the ones on the edge included.
            Assert.Equal(49, count);
            Assert.Equal(0f, xs[0]);
            Assert.Equal(0f, zs[0]);
            bool edge = false;
            for (int i = 1; i < count; i++)
            {
                // Squared distances never fall from one point to the next.
                Assert.True(xs[i - 1] * xs[i - 1] + zs[i - 1] * zs[i - 1] <= xs[i] * xs[i] + zs[i] * zs[i]);
                // The point (2, 0), lying exactly on the radius, is included.
                edge |= xs[i] == 2f && zs[i] == 0f;
            }
            Assert.True(edge);

            // Radius 1 at step 1 gives the centre and its four neighbours.
            Assert.Equal(5, PlantSpotMath.Pattern(1f, 1f, xs, zs));
            // Arrays too small for the circle keep the nearest points, the middle first.
            var three = new float[3];
            var threeZ = new float[3];
            // When the arrays are shorter than the pattern, it is cut to the array length, keeping
            // the nearest points. The third point sits at distance 1.
            Assert.Equal(3, PlantSpotMath.Pattern(2f, 1f, three, threeZ));
            Assert.Equal(0f, three[0]);
            Assert.Equal(0f, threeZ[0]);
            Assert.Equal(1f, three[2] * three[2] + threeZ[2] * threeZ[2]);
            // Radius 0 gives only the centre. A negative radius, a zero step or a null array give
            // 0.
            Assert.Equal(1, PlantSpotMath.Pattern(0f, 1f, xs, zs));
            Assert.Equal(0, PlantSpotMath.Pattern(-1f, 1f, xs, zs));
            Assert.Equal(0, PlantSpotMath.Pattern(1f, 0f, xs, zs));
            Assert.Equal(0, PlantSpotMath.Pattern(1f, 1f, null, zs));
        }

        [Fact]
        public void TheNearestEdgePointLiesTowardTheOtherPoint()
        {
            // The point on the radius-2 circle round the origin toward (3, 4) is 2·(0.6, 0.8) =
            // (1.2, 1.6).
            PlantSpotMath.Nearest(0f, 0f, 2f, 3f, 4f, out float x, out float z);
            Assert.Equal(1.2f, x, 4);
            Assert.Equal(1.6f, z, 4);
            // When the other point is the centre itself, the direction falls back to +x, giving
            // (7, 5).
            PlantSpotMath.Nearest(5f, 5f, 2f, 5f, 5f, out x, out z);
            Assert.Equal(7f, x, 4);
            Assert.Equal(5f, z, 4);
        }

        [Fact]
        public void CirclesCrossAtTwoPointsOnlyWhenTheyReallyMeet()
        {
            // Circles of radius 5 centred 8 apart meet at x = 4 and z = ±3, since 3² + 4² = 5².
            Assert.Equal(2, PlantSpotMath.Cross(0f, 0f, 5f, 8f, 0f, 5f, out float x1, out float z1, out float x2, out float z2));
            Assert.Equal(4f, x1, 4);
            Assert.Equal(4f, x2, 4);
            Assert.Equal(6f, System.Math.Abs(z1 - z2), 4);
            Assert.Equal(0f, z1 + z2, 4);

            // Touching circles still return 2, with both points at (1, 0).
            Assert.Equal(2, PlantSpotMath.Cross(0f, 0f, 1f, 2f, 0f, 1f, out x1, out z1, out x2, out z2));
            Assert.Equal(1f, x1, 4);
            Assert.Equal(x1, x2, 4);
            Assert.Equal(z1, z2, 4);

            // Circles too far apart, one circle inside the other, and two identical circles all
            // return 0.
            Assert.Equal(0, PlantSpotMath.Cross(0f, 0f, 1f, 5f, 0f, 1f, out x1, out z1, out x2, out z2));
            Assert.Equal(0, PlantSpotMath.Cross(0f, 0f, 5f, 1f, 0f, 1f, out x1, out z1, out x2, out z2));
            Assert.Equal(0, PlantSpotMath.Cross(3f, 3f, 2f, 3f, 3f, 2f, out x1, out z1, out x2, out z2));
        }

        [Fact]
        public void SpacingHoldsFromEitherSide()
        {
            // Swapping the two pairs gives the same 2.5, so the order of the plants does not
            // matter.
            Assert.Equal(2.5f, PlantSpotMath.Apart(1f, 0.5f, 2f, 0.2f), 4);
            Assert.Equal(2.5f, PlantSpotMath.Apart(2f, 0.2f, 1f, 0.5f), 4);
        }

        [Fact]
        public void AnOffsetSplitsIntoAheadAndRightOfTheFacing()
        {
            // Facing +z, the offset (1, 0) is 1 to the right and 0 ahead. The facing (0, −2) is
            // normalised, so (0, −3) is 3 ahead.
            PlantSpotMath.Split(1f, 0f, 0f, 1f, out float ahead, out float right);
            Assert.Equal(0f, ahead, 4);
            Assert.Equal(1f, right, 4);
            PlantSpotMath.Split(0f, -3f, 0f, -2f, out ahead, out right);
            Assert.Equal(3f, ahead, 4);
            Assert.Equal(0f, right, 4);
            // A zero facing falls back to +z, so (2, 5) splits into 5 ahead and 2 right.
            PlantSpotMath.Split(2f, 5f, 0f, 0f, out ahead, out right);
            Assert.Equal(5f, ahead, 4);
            Assert.Equal(2f, right, 4);
        }

        [Fact]
        public void OffsetsAreCutBackAndValuesSnapToTheirStep()
        {
            float x = 3f, z = 4f;
            // The offset (3, 4), of length 5, is cut to length 2.5 and keeps its direction,
            // becoming (1.5, 2).
            PlantSpotMath.Limit(ref x, ref z, 2.5f);
            Assert.Equal(1.5f, x, 4);
            Assert.Equal(2f, z, 4);
            x = 1f;
            z = 0f;
            // An offset already shorter than the limit is left unchanged. A negative limit leaves
            // a zero offset at zero.
            PlantSpotMath.Limit(ref x, ref z, 2f);
            Assert.Equal(1f, x);
            x = 0f;
            z = 0f;
            PlantSpotMath.Limit(ref x, ref z, -1f);
            Assert.Equal(0f, x);
            Assert.Equal(0f, z);

            // Values snap to the nearest multiple of the step: 0.3 becomes 0.5 and −0.8 becomes
            // −1. A step of 0 leaves the value as it is.
            Assert.Equal(0.5f, PlantSpotMath.Round(0.3f, 0.5f), 4);
            Assert.Equal(-1f, PlantSpotMath.Round(-0.8f, 0.5f), 4);
            Assert.Equal(0.7f, PlantSpotMath.Round(0.7f, 0f));
        }
    }
}
