// Tests of RuneAirMath: fitting the Loftbelgr lift, how it climbs, floats and rights a construct, what it costs, and the bomb.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class RuneAirMathTests
    {
        [Fact]
        public void TheLiftFitsOnlyAnEmptySocketAndLeavesTheOthersAlone()
        {
            // An empty deck takes the lift, and WithLift leaves the low 24 bits (0x7 here)
            // unchanged. Another kind in LiftSlot blocks fitting and is not read as the lift.
            Assert.True(RuneAirMath.CanFitLift(0));
            Assert.False(RuneAirMath.HasLift(0));
            int fitted = RuneAirMath.WithLift(0x7);
            Assert.True(RuneAirMath.HasLift(fitted));
            Assert.False(RuneAirMath.CanFitLift(fitted));
            Assert.Equal(0x7, fitted & 0xFFFFFF);
            int other = RuneDeckMath.WithKind(0, RuneAirMath.LiftSlot, 5);
            Assert.False(RuneAirMath.CanFitLift(other));
            Assert.False(RuneAirMath.HasLift(other));
        }

        [Fact]
        public void TheFloorIsTheHigherSurfaceThatIsThere()
        {
            // NaN stands for "no surface". The higher surface that is present wins, and if both
            // are NaN the result stays NaN.
            Assert.Equal(30f, RuneAirMath.Floor(float.NaN, 30f));
            Assert.Equal(12f, RuneAirMath.Floor(12f, float.NaN));
            Assert.Equal(30f, RuneAirMath.Floor(25f, 30f));
            Assert.True(float.IsNaN(RuneAirMath.Floor(float.NaN, float.NaN)));
        }

        [Fact]
        public void LiftingEasesTowardTheCeilingAndAFallAloftIsSoftened()
        {
            // While lifting, the climb target falls with height: 3 at 9, 1.5 at 11.25, and −3 at
            // 14.
            Assert.Equal(3f, RuneAirMath.Target(true, true, 9f, 0f), 4);
            Assert.Equal(1.5f, RuneAirMath.Target(true, true, 11.25f, 0f), 4);
            Assert.Equal(-3f, RuneAirMath.Target(true, true, 14f, 0f), 4);
            // When not lifting but with the second flag set, a fall of −10 is softened to −3 at
            // height 5 but not at 0.5. Without the flag it stays −10, and −2, already slower, is
            // kept.
            Assert.Equal(-3f, RuneAirMath.Target(false, true, 5f, -10f));
            Assert.Equal(-10f, RuneAirMath.Target(false, true, 0.5f, -10f));
            Assert.Equal(-10f, RuneAirMath.Target(false, false, 5f, -10f));
            Assert.Equal(-2f, RuneAirMath.Target(false, true, 5f, -2f));

            // The first flag alone keeps the lift aloft. Otherwise, with the second flag set, (−1,
            // 5) and (0, 0.5) stay aloft, (0, 1) does not, and with both flags off nothing does.
            Assert.True(RuneAirMath.StillAloft(true, false, 0f, 0f));
            Assert.True(RuneAirMath.StillAloft(false, true, -1f, 5f));
            Assert.True(RuneAirMath.StillAloft(false, true, 0f, 0.5f));
            Assert.False(RuneAirMath.StillAloft(false, true, 0f, 1f));
            Assert.False(RuneAirMath.StillAloft(false, false, -5f, 0f));
        }

        [Fact]
        public void TheKickClosesTheGapAndCancelsGravityWithinItsCap()
        {
            // Targets of 3 and −3 give kicks of the same size, 0.64, and a small target of 0.1
            // still gives 0.5. A time step of 0 or a NaN velocity gives no kick.
            Assert.Equal(0.64f, RuneAirMath.Kick(0f, 3f, -20f, 0.02f), 4);
            Assert.Equal(-0.64f, RuneAirMath.Kick(0f, -3f, -20f, 0.02f), 4);
            Assert.Equal(0.5f, RuneAirMath.Kick(0f, 0.1f, -20f, 0.02f), 4);
            Assert.Equal(0f, RuneAirMath.Kick(0f, 3f, -20f, 0f));
            Assert.Equal(0f, RuneAirMath.Kick(float.NaN, 3f, -20f, 0.02f));
        }

        [Fact]
        public void UprightLeaningAndRightingFollowTheTilt()
        {
            // Upstanding starts at 0.5 inclusive. Leaning holds at 0.99 but not at 0.995 or NaN.
            Assert.True(RuneAirMath.Upstanding(0.5f));
            Assert.False(RuneAirMath.Upstanding(0.49f));
            Assert.True(RuneAirMath.Leaning(0.99f));
            Assert.False(RuneAirMath.Leaning(0.995f));
            Assert.False(RuneAirMath.Leaning(float.NaN));
            // RightRate gives 1 at 0.5, 1.5 at 2, and 0 for NaN.
            Assert.Equal(1f, RuneAirMath.RightRate(0.5f), 4);
            Assert.Equal(1.5f, RuneAirMath.RightRate(2f), 4);
            Assert.Equal(0f, RuneAirMath.RightRate(float.NaN));
            // Toward moves by at most the step. A NaN start or a step of 0 jumps straight to the
            // target.
            Assert.Equal(3f, RuneAirMath.Toward(0f, 10f, 3f));
            Assert.Equal(-3f, RuneAirMath.Toward(0f, -10f, 3f));
            Assert.Equal(10f, RuneAirMath.Toward(9f, 10f, 3f));
            Assert.Equal(10f, RuneAirMath.Toward(float.NaN, 10f, 3f));
            Assert.Equal(10f, RuneAirMath.Toward(0f, 10f, 0f));
        }

        [Fact]
        public void TheFirstMissingConditionIsTheReasonTheLiftIsRefused()
        {
            // The first false flag in order names the refusal. The last two flags choose between
            // "empty" (both false) and "tilted" (only the seventh true), and "" means the lift is
            // allowed.
            Assert.Equal("unfitted", RuneAirMath.Why(false, false, false, false, false, false, false));
            Assert.Equal("notowner", RuneAirMath.Why(true, false, false, false, false, false, false));
            Assert.Equal("off", RuneAirMath.Why(true, true, false, false, false, false, false));
            Assert.Equal("nokey", RuneAirMath.Why(true, true, true, false, false, false, false));
            Assert.Equal("unattended", RuneAirMath.Why(true, true, true, true, false, false, false));
            Assert.Equal("empty", RuneAirMath.Why(true, true, true, true, true, false, false));
            Assert.Equal("tilted", RuneAirMath.Why(true, true, true, true, true, false, true));
            Assert.Equal("", RuneAirMath.Why(true, true, true, true, true, true, true));
        }

        [Fact]
        public void TheLiftRunsUpADebtThatTheBatteryPaysWhileItLasts()
        {
            // Owe adds a positive cost only, ignoring negative and NaN costs.
            Assert.Equal(2f, RuneAirMath.Owe(1f, 2f));
            Assert.Equal(1f, RuneAirMath.Owe(1f, -1f));
            Assert.Equal(1f, RuneAirMath.Owe(1f, float.NaN));

            // Drain subtracts and reports true only while charge is left. Exactly using up the
            // charge, or a negative charge, gives false and 0, and a NaN cost leaves 5 untouched.
            Assert.True(RuneAirMath.Drain(10f, 4f, out float left));
            Assert.Equal(6f, left);
            Assert.False(RuneAirMath.Drain(4f, 4f, out left));
            Assert.Equal(0f, left);
            Assert.False(RuneAirMath.Drain(-1f, 2f, out left));
            Assert.Equal(0f, left);
            Assert.True(RuneAirMath.Drain(5f, float.NaN, out left));
            Assert.Equal(5f, left);

            // CanLift needs at least one battery and charge strictly above the cost. NaN charge
            // fails.
            Assert.False(RuneAirMath.CanLift(0, 10f, 0f));
            Assert.True(RuneAirMath.CanLift(1, 10f, 9.99f));
            Assert.False(RuneAirMath.CanLift(1, 5f, 5f));
            Assert.False(RuneAirMath.CanLift(1, float.NaN, 0f));
            // Held is strict, and LiftSeconds turns 10 into 20 and NaN into 0.
            Assert.True(RuneAirMath.Held(1f, 2f));
            Assert.False(RuneAirMath.Held(2f, 2f));
            Assert.Equal(20f, RuneAirMath.LiftSeconds(10f));
            Assert.Equal(0f, RuneAirMath.LiftSeconds(float.NaN));
        }

        [Fact]
        public void TheFullestBatteryThatCoversTheCostIsPicked()
        {
            // Pick returns the first of the fullest batteries that cover the cost, so index 1 wins
            // the tie at 12 and NaN is skipped. 9.99995 counts as covering 10.
            Assert.Equal(1, RuneAirMath.Pick(new[] { 3f, 12f, 12f, float.NaN }, 10f));
            Assert.Equal(1, RuneAirMath.Pick(new[] { 3f, 9.99995f }, 10f));
            // If no battery covers the cost, the input is null or the cost is NaN, Pick returns
            // −1.
            Assert.Equal(-1, RuneAirMath.Pick(new[] { 1f, 2f }, 10f));
            Assert.Equal(-1, RuneAirMath.Pick(null, 10f));
            Assert.Equal(-1, RuneAirMath.Pick(new[] { 20f }, float.NaN));
            // The fuse is done from 3 inclusive, and the blast reaches 4 inclusive.
            Assert.True(RuneAirMath.FuseDone(3f));
            Assert.False(RuneAirMath.FuseDone(2.9f));
            Assert.True(RuneAirMath.InBlast(4f));
            Assert.False(RuneAirMath.InBlast(4.1f));
        }
    }
}
