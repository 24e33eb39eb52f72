// Tests of RuneDeckMath: rune deck sockets, the speed-capped push, leaps and glides, charges and the cart's lift.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class RuneDeckMathTests
    {
        [Fact]
        public void EachSocketHoldsFourBitsWithoutTouchingItsNeighbours()
        {
            // Sockets 0 through 7 hold 4 bits each, so writing sockets 7 and 0 leaves socket 1 as
            // None.
            int packed = RuneDeckMath.WithKind(0, 7, RuneDeckMath.Vindbelgr);
            packed = RuneDeckMath.WithKind(packed, 0, RuneDeckMath.Eldflaug);
            Assert.Equal(RuneDeckMath.Vindbelgr, RuneDeckMath.KindAt(packed, 7));
            Assert.Equal(RuneDeckMath.Eldflaug, RuneDeckMath.KindAt(packed, 0));
            Assert.Equal(RuneDeckMath.None, RuneDeckMath.KindAt(packed, 1));

            // 0x1F is cut to its low 4 bits, 15, and socket 1 is left untouched.
            int spilled = RuneDeckMath.WithKind(packed, 0, 0x1F);
            Assert.Equal(15, RuneDeckMath.KindAt(spilled, 0));
            Assert.Equal(RuneDeckMath.None, RuneDeckMath.KindAt(spilled, 1));

            // Writing the same kind again changes nothing. Socket 8 leaves the packed value as it
            // is, and a negative socket reads None.
            Assert.Equal(RuneDeckMath.Eldflaug, RuneDeckMath.KindAt(RuneDeckMath.WithKind(packed, 0, RuneDeckMath.Eldflaug), 0));
            Assert.Equal(packed, RuneDeckMath.WithKind(packed, 8, RuneDeckMath.Eldflaug));
            Assert.Equal(RuneDeckMath.None, RuneDeckMath.KindAt(-1, -1));
        }

        [Fact]
        public void OnlyTheSternTakesARuneAndOnlyWhenEmpty()
        {
            // Only the Stern takes a rune, and None never fits. CanFit accepts the packed value 0
            // but refuses the nonzero value given here.
            Assert.True(RuneDeckMath.Fits(RuneDeckMath.Stern, RuneDeckMath.Vindbelgr));
            Assert.False(RuneDeckMath.Fits(RuneDeckMath.Bow, RuneDeckMath.Eldflaug));
            Assert.False(RuneDeckMath.Fits(RuneDeckMath.Stern, RuneDeckMath.None));
            Assert.True(RuneDeckMath.CanFit(0, RuneDeckMath.Stern, RuneDeckMath.Eldflaug));
            Assert.False(RuneDeckMath.CanFit(RuneDeckMath.Vindbelgr, RuneDeckMath.Stern, RuneDeckMath.Eldflaug));
        }

        [Fact]
        public void PushTapersOverTheLastUnitBelowTheCap()
        {
            // The full push of 6 applies well below the cap of 14. At 13.5, half a unit short of
            // the cap, it tapers to 3, and above the cap it is 0.
            Assert.Equal(6f, RuneDeckMath.Allowed(10f, 14f, 6f));
            Assert.Equal(3f, RuneDeckMath.Allowed(13.5f, 14f, 6f), 4);
            Assert.Equal(0f, RuneDeckMath.Allowed(15f, 14f, 6f));
            // A cap of 0 or a negative push gives 0.
            Assert.Equal(0f, RuneDeckMath.Allowed(0f, 0f, 6f));
            Assert.Equal(0f, RuneDeckMath.Allowed(0f, 14f, -1f));
        }

        [Fact]
        public void LeapsRiseByEnergyAndGlidesOnlyCapTheFall()
        {
            // Launch speed is √(2·20·12) = √480 ≈ 21.909, and Apex turns it back into the height
            // of 12. A negative height, or no gravity for Apex, gives 0.
            Assert.Equal(21.909f, RuneDeckMath.LaunchSpeed(-20f, 12f), 2);
            Assert.Equal(0f, RuneDeckMath.LaunchSpeed(-20f, -1f));
            Assert.Equal(12f, RuneDeckMath.Apex(-20f, RuneDeckMath.LaunchSpeed(-20f, 12f)), 3);
            Assert.Equal(0f, RuneDeckMath.Apex(0f, 10f));
            // Glide limits a fall to −2.5 and leaves a rise of 4 alone.
            Assert.Equal(-2.5f, RuneDeckMath.Glide(-9f));
            Assert.Equal(4f, RuneDeckMath.Glide(4f));
            // Toward moves by at most the step: 4.5 reaches 5, and 5 moves to 3 on its way to 0.
            Assert.Equal(5f, RuneDeckMath.Toward(4.5f, 5f, 1f));
            Assert.Equal(3f, RuneDeckMath.Toward(5f, 0f, 2f));
        }

        [Fact]
        public void LaunchesSpendChargesAndOpenACoreWhenEmpty()
        {
            bool took;
            // A launch spends one charge (2 becomes 1). When empty, a core is opened, giving 2
            // with took set, and with no core the result is −1.
            Assert.Equal(1, RuneDeckMath.ChargesAfterLaunch(2, 0, out took));
            Assert.False(took);
            Assert.Equal(2, RuneDeckMath.ChargesAfterLaunch(0, 1, out took));
            Assert.True(took);
            Assert.Equal(-1, RuneDeckMath.ChargesAfterLaunch(0, 0, out took));
            Assert.False(took);
            // Wear of 200 gives 4, and a negative input gives 0.
            Assert.Equal(4f, RuneDeckMath.Wear(200f), 4);
            Assert.Equal(0f, RuneDeckMath.Wear(-10f));
        }

        [Fact]
        public void CartsNeedTheirWheelsDownAndCannotClimbPastTheCeiling()
        {
            // CartTop is held at 12. WheelsDown needs 2 of 4 wheels, or the single wheel of 1, and
            // 0 of 0 fails. NearEnough includes 20.
            Assert.Equal(12f, RuneDeckMath.CartTop(30f));
            Assert.Equal(8f, RuneDeckMath.CartTop(8f));
            Assert.True(RuneDeckMath.WheelsDown(2, 4));
            Assert.False(RuneDeckMath.WheelsDown(1, 4));
            Assert.True(RuneDeckMath.WheelsDown(1, 1));
            Assert.False(RuneDeckMath.WheelsDown(0, 0));
            Assert.True(RuneDeckMath.NearEnough(20f));
            Assert.False(RuneDeckMath.NearEnough(20.5f));

            // A rise of 0.9 is limited to 0.342, and a descent at height 30 is limited to −0.342.
            // 0.1 passes, but above the top of 12 an upward 0.1 becomes 0.
            Assert.Equal(0.342f, RuneDeckMath.CartLift(0.9f, 1f), 3);
            Assert.Equal(-0.342f, RuneDeckMath.CartLift(-0.9f, 30f), 3);
            Assert.Equal(0.1f, RuneDeckMath.CartLift(0.1f, 1f), 4);
            Assert.Equal(0f, RuneDeckMath.CartLift(0.1f, 13f));

            // The third flag zeroes the rise. A descent of −0.2 is kept even at height 13.
            Assert.Equal(0.342f, RuneDeckMath.CartRise(0f, 1f, false), 3);
            Assert.Equal(0f, RuneDeckMath.CartRise(0f, 1f, true));
            Assert.Equal(-0.2f, RuneDeckMath.CartRise(-0.2f, 13f, false), 4);
        }
    }
}
