// Tests of GlueMath: the checks on a grabbed piece's pose and the frame arithmetic that keeps glued pieces in place.
using System;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class GlueMathTests
    {
        /// <summary>
        /// Half is the sine and cosine of 45 degrees, so (0, Half, 0, Half) is a quarter turn about
        /// +y.
        /// </summary>
        private static readonly float Half = (float)Math.Sqrt(0.5);

        [Fact]
        public void OnlyFiniteModestNumbersAndUnitTurnsAreTakenFromAPeer()
        {
            // 999999 passes and 2e6 does not, so the limit lies between them. NaN, infinity and a
            // null list fail.
            Assert.True(GlueMath.Finite(1f, -2f, 999999f));
            Assert.False(GlueMath.Finite(1f, float.NaN));
            Assert.False(GlueMath.Finite(float.NegativeInfinity));
            Assert.False(GlueMath.Finite(2e6f));
            Assert.False(GlueMath.Finite(null));
            // A turn must have length 1: the quarter turn passes, while zero, length 2 and NaN
            // fail.
            Assert.True(GlueMath.Unit(0f, Half, 0f, Half));
            Assert.False(GlueMath.Unit(0f, 0f, 0f, 0f));
            Assert.False(GlueMath.Unit(0f, 0f, 0f, 2f));
            Assert.False(GlueMath.Unit(float.NaN, 0f, 0f, 1f));
        }

        [Fact]
        public void ReachIsHeldToItsRangeAndMovesArePaced()
        {
            // NaN gives the default, 1 is raised to the least, 1000 is lowered to the most, and 10
            // lies inside the range.
            Assert.Equal(GlueMath.ReachDefault, GlueMath.Reach(float.NaN));
            Assert.Equal(GlueMath.ReachLeast, GlueMath.Reach(1f));
            Assert.Equal(GlueMath.ReachMost, GlueMath.Reach(1000f));
            Assert.Equal(10f, GlueMath.Reach(10f));
            // A move 0.2 after the last one is too soon and 0.5 is enough, and a time earlier than
            // the last also passes.
            Assert.False(GlueMath.Paced(10.2f, 10f, GlueMath.Gap));
            Assert.True(GlueMath.Paced(10.5f, 10f, GlueMath.Gap));
            Assert.True(GlueMath.Paced(3f, 10f, GlueMath.Gap));
        }

        [Fact]
        public void PosesMatchWithinTheirSlackAndATurnEqualsItsNegative()
        {
            // A 3-4-5 triangle gives 5.
            Assert.Equal(5f, GlueMath.Distance(0f, 0f, 0f, 3f, 0f, 4f), 4);
            // A turn and its negative are one pose, so the angle between them is 0. A quarter turn
            // differs by 90, and a zero-length turn reads as the full 180.
            Assert.Equal(0f, GlueMath.Angle(0f, 0f, 0f, 1f, 0f, 0f, 0f, -1f), 2);
            Assert.Equal(90f, GlueMath.Angle(0f, 0f, 0f, 1f, 0f, Half, 0f, Half), 2);
            Assert.Equal(180f, GlueMath.Angle(0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f));
            // Positions 0.03 apart count as the same and 0.1 apart do not.
            Assert.True(GlueMath.Same(1f, 2f, 3f, 0f, 0f, 0f, 1f, 1.03f, 2f, 3f, 0f, 0f, 0f, 1f));
            Assert.False(GlueMath.Same(1f, 2f, 3f, 0f, 0f, 0f, 1f, 1.1f, 2f, 3f, 0f, 0f, 0f, 1f));
            // Turns of 1 and 5 degrees about y, built from the sine and cosine of half the angle:
            // 1 degree is within the slack and 5 is not.
            float small = (float)Math.Sin(1.0 * Math.PI / 180.0 / 2.0);
            float smallW = (float)Math.Cos(1.0 * Math.PI / 180.0 / 2.0);
            float large = (float)Math.Sin(5.0 * Math.PI / 180.0 / 2.0);
            float largeW = (float)Math.Cos(5.0 * Math.PI / 180.0 / 2.0);
            Assert.True(GlueMath.Same(0f, 0f, 0f, 0f, small, 0f, smallW, 0f, 0f, 0f, 0f, 0f, 0f, 1f));
            Assert.False(GlueMath.Same(0f, 0f, 0f, 0f, large, 0f, largeW, 0f, 0f, 0f, 0f, 0f, 0f, 1f));
        }

        [Fact]
        public void RotatingAndCombiningTurnsFollowQuaternionRules()
        {
            // A quarter turn about +y takes +x to -z, as the engine's own turns do.
            GlueMath.Rotate(0f, Half, 0f, Half, 1f, 0f, 0f, out float x, out float y, out float z);
            Assert.Equal(0f, x, 4);
            Assert.Equal(0f, y, 4);
            Assert.Equal(-1f, z, 4);
            // Two quarter turns make a half turn.
            GlueMath.Multiply(0f, Half, 0f, Half, 0f, Half, 0f, Half, out float qx, out float qy, out float qz, out float qw);
            // The half turn about y is (0, ±1, 0, 0), so only the size of qy is checked.
            Assert.Equal(1f, Math.Abs(qy), 4);
            Assert.Equal(0f, qw, 4);
            // A turn about +z then one about +x, applied to +x, differs from the other order.
            GlueMath.Multiply(Half, 0f, 0f, Half, 0f, 0f, Half, Half, out qx, out qy, out qz, out qw);
            GlueMath.Rotate(qx, qy, qz, qw, 1f, 0f, 0f, out x, out y, out z);
            Assert.Equal(0f, x, 4);
            Assert.Equal(0f, y, 4);
            Assert.Equal(1f, z, 4);
        }

        [Fact]
        public void AnOffsetAppliedToTheSameFrameGivesBackThePose()
        {
            // The frame turn is a unit quaternion with no zero part, so every component of the
            // rotation is exercised.
            float fx = 10f, fy = 2f, fz = -4f;
            float fqx = 0.1825742f, fqy = 0.3651484f, fqz = 0.5477226f, fqw = 0.7302967f;
            float px = 12f, py = 3f, pz = -1f;
            float qx = 0f, qy = Half, qz = 0f, qw = Half;
            GlueMath.Offset(fx, fy, fz, fqx, fqy, fqz, fqw, px, py, pz, qx, qy, qz, qw,
                out float ox, out float oy, out float oz, out float oqx, out float oqy, out float oqz, out float oqw);
            // The pose lies (2, 1, 3) from the frame, length √14. The offset is that difference
            // turned into the frame, so its length is unchanged.
            Assert.Equal(Math.Sqrt(4 + 1 + 9), Math.Sqrt(ox * ox + oy * oy + oz * oz), 3);
            // Apply undoes Offset with the same frame, so the pose comes back within Same's slack,
            // with an angle near 0.
            GlueMath.Apply(fx, fy, fz, fqx, fqy, fqz, fqw, ox, oy, oz, oqx, oqy, oqz, oqw,
                out float bx, out float by, out float bz, out float bqx, out float bqy, out float bqz, out float bqw);
            Assert.True(GlueMath.Same(px, py, pz, qx, qy, qz, qw, bx, by, bz, bqx, bqy, bqz, bqw));
            Assert.Equal(px, bx, 3);
            Assert.Equal(pz, bz, 3);
            Assert.Equal(0f, GlueMath.Angle(qx, qy, qz, qw, bqx, bqy, bqz, bqw), 1);

            // With the frame unturned the offset is the plain difference.
            GlueMath.Offset(1f, 1f, 1f, 0f, 0f, 0f, 1f, 4f, 5f, 6f, 0f, 0f, 0f, 1f,
                out ox, out oy, out oz, out oqx, out oqy, out oqz, out oqw);
            // (4,5,6) minus (1,1,1) is (3,4,5), and with both turns the identity, the relative
            // turn keeps w = 1.
            Assert.Equal(new[] { 3f, 4f, 5f, 1f }, new[] { ox, oy, oz, oqw });
        }
    }
}
