// Tests of RuneFeelMath: the spring pad's throw, wheel drive and grip, squaring a swing and the stake's gap.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// KindOf, Mine, the speed helpers and the gap are tested as pure functions with fixed numbers.
    /// </summary>
    public class RuneFeelMathTests
    {
        [Fact]
        public void OnlyTheSpringAndTheStakeAreItsParts()
        {
            // An unknown part name such as "MP_Part_Hvel" gives -1, and Mine rejects -1.
            Assert.Equal(RuneFeelMath.Spring, RuneFeelMath.KindOf(RuneFeelMath.SpringPart));
            Assert.Equal(RuneFeelMath.Stake, RuneFeelMath.KindOf(RuneFeelMath.StakePart));
            Assert.Equal(-1, RuneFeelMath.KindOf("MP_Part_Hvel"));
            Assert.True(RuneFeelMath.Mine(RuneFeelMath.Stake));
            Assert.False(RuneFeelMath.Mine(-1));
        }

        [Fact]
        public void SpringSpeedGrowsWithSpringsOverMassAndIsCapped()
        {
            // Two springs on 1000 give about 9.699, and the 14 at gravity -25 is the cap. A zero
            // first value still gives 10.844 with gravity +9.8, so the sign of gravity does not
            // matter. Zero springs, zero gravity or a NaN first value give 0.
            Assert.Equal(9.699f, RuneFeelMath.SpringSpeed(1000f, 2, -9.8f), 2);
            Assert.Equal(14f, RuneFeelMath.SpringSpeed(100f, 1, -25f));
            Assert.Equal(10.844f, RuneFeelMath.SpringSpeed(0f, 1, 9.8f), 2);
            Assert.Equal(0f, RuneFeelMath.SpringSpeed(100f, 0, -9.8f));
            Assert.Equal(0f, RuneFeelMath.SpringSpeed(100f, 1, 0f));
            Assert.Equal(0f, RuneFeelMath.SpringSpeed(float.NaN, 1, -9.8f));

            // With no argument PlayerApex gives about 3.92, and a NaN argument gives 0.
            Assert.Equal(3.92f, RuneFeelMath.PlayerApex(), 3);
            Assert.Equal(0f, RuneFeelMath.PlayerApex(float.NaN));
        }

        [Fact]
        public void TimingAndSharing()
        {
            // Due reaches true at equality and is never true for NaN. Share splits 10 four ways
            // into 2.5 and gives 0 for zero shares instead of dividing by zero.
            Assert.True(RuneFeelMath.Due(5f, 5f));
            Assert.False(RuneFeelMath.Due(4.9f, 5f));
            Assert.False(RuneFeelMath.Due(float.NaN, 0f));
            Assert.Equal(2.5f, RuneFeelMath.Share(10f, 4));
            Assert.Equal(0f, RuneFeelMath.Share(10f, 0));
            // HitStarts needs both flags true and the first number to reach the second.
            Assert.True(RuneFeelMath.HitStarts(true, true, 5f, 5f));
            Assert.False(RuneFeelMath.HitStarts(true, false, 5f, 5f));
            Assert.False(RuneFeelMath.HitStarts(true, true, 4f, 5f));
        }

        [Fact]
        public void WheelsDriveOnlyOnTheGroundAndGripTakesOffSidewaysSpeedWithoutReversingIt()
        {
            // WheelPush gives 4 with two wheels and 0 with none. WheelCostOf charges 0.25 per
            // wheel, so 3 wheels cost 0.75, and a negative count costs 0.
            Assert.Equal(4f, RuneFeelMath.WheelPush(0f, 10f, 2));
            Assert.Equal(0f, RuneFeelMath.WheelPush(0f, 10f, 0));
            Assert.Equal(0.75f, RuneFeelMath.WheelCostOf(3), 4);
            Assert.Equal(0f, RuneFeelMath.WheelCostOf(-1));

            // DriveSign has a dead band: ±0.5 gives ±1, while 0.2 and NaN give 0.
            Assert.Equal(1f, RuneFeelMath.DriveSign(0.5f));
            Assert.Equal(-1f, RuneFeelMath.DriveSign(-0.5f));
            Assert.Equal(0f, RuneFeelMath.DriveSign(0.2f));
            Assert.Equal(0f, RuneFeelMath.DriveSign(float.NaN));

            // SideFix removes sideways speed but never reverses it: 5 with 0.1 gives -2, -5 with 2
            // gives back exactly +5 to cancel it, and a zero second value does nothing.
            Assert.Equal(-2f, RuneFeelMath.SideFix(5f, 0.1f), 4);
            Assert.Equal(5f, RuneFeelMath.SideFix(-5f, 2f), 4);
            Assert.Equal(0f, RuneFeelMath.SideFix(5f, 0f));
        }

        [Fact]
        public void SwingsNearAQuarterTurnSnapToItAndOthersStay()
        {
            // Square first wraps into [0,360), so -30 becomes 330 and 810 becomes 90. It then
            // snaps values near a quarter turn, so 80 becomes 90, 350 becomes 0 and -170 becomes
            // 180, while 45 stays. Infinity gives 0.
            Assert.Equal(90f, RuneFeelMath.Square(80f));
            Assert.Equal(0f, RuneFeelMath.Square(350f));
            Assert.Equal(45f, RuneFeelMath.Square(45f));
            Assert.Equal(330f, RuneFeelMath.Square(-30f));
            Assert.Equal(180f, RuneFeelMath.Square(-170f));
            Assert.Equal(90f, RuneFeelMath.Square(810f));
            Assert.Equal(0f, RuneFeelMath.Square(float.PositiveInfinity));
        }

        [Fact]
        public void TheGapBetweenTwoBoxesIsSignedAndZeroWhereTheyMeet()
        {
            // Box (0,1) lies 2 below box (3,4), and swapping them gives -2. Overlapping boxes and
            // NaN give 0.
            Assert.Equal(2f, RuneFeelMath.CloseGap(0f, 1f, 3f, 4f));
            Assert.Equal(-2f, RuneFeelMath.CloseGap(3f, 4f, 0f, 1f));
            Assert.Equal(0f, RuneFeelMath.CloseGap(0f, 2f, 1f, 3f));
            Assert.Equal(0f, RuneFeelMath.CloseGap(float.NaN, 2f, 5f, 6f));
        }
    }
}
