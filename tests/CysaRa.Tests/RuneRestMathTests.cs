// Tests of RuneRestMath: rocket bursts, aiming cannons and the smithing head that follows and guards its owner.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// RuneRestMath's helpers are checked with fixed numbers, including empty, negative, null and
    /// NaN cases.
    /// </summary>
    public class RuneRestMathTests
    {
        [Fact]
        public void RestKindsAreTheirOwnBlock()
        {
            // IsRest must reject kinds from RuneMoveMath, so the two kind blocks must not overlap.
            Assert.True(RuneRestMath.IsRest(RuneRestMath.Cannon));
            Assert.False(RuneRestMath.IsRest(RuneMoveMath.Steer));
        }

        [Fact]
        public void BurstsCostUpFrontUpToFourRocketsAndRestBeforeTheNext()
        {
            // A burst is billed at 20 per rocket, and at most 4 rockets are counted, so 6 rockets
            // cost 80.
            Assert.Equal(60f, RuneRestMath.BurstTotal(3));
            Assert.Equal(80f, RuneRestMath.BurstTotal(6));
            Assert.Equal(0f, RuneRestMath.BurstTotal(0));

            // CanBurst needs the charge to reach the cost and the rest to be over: 10 against 12
            // fails, a remaining rest of 1 fails, and NaN fails.
            Assert.True(RuneRestMath.CanBurst(10f, 10f, 0f));
            Assert.False(RuneRestMath.CanBurst(10f, 12f, 0f));
            Assert.False(RuneRestMath.CanBurst(20f, 10f, 1f));
            Assert.False(RuneRestMath.CanBurst(float.NaN, 0f, 0f));

            // BurstLeft floors at 0, and a negative step leaves the time unchanged.
            Assert.Equal(2f, RuneRestMath.BurstLeft(3f, 1f));
            Assert.Equal(0f, RuneRestMath.BurstLeft(0.5f, 1f));
            Assert.Equal(0f, RuneRestMath.BurstLeft(3f, -1f));

            // Three rockets from standstill give 18. Eight rockets at a step of 0.5 give 12, the
            // same as four would. Close to the top speed (29.5 of 30) the push falls to 9, and
            // zero rockets or a zero step give 0.
            Assert.Equal(18f, RuneRestMath.BurstPush(0f, 30f, 3, 1f));
            Assert.Equal(12f, RuneRestMath.BurstPush(0f, 30f, 8, 0.5f));
            Assert.Equal(9f, RuneRestMath.BurstPush(29.5f, 30f, 3, 1f), 4);
            Assert.Equal(0f, RuneRestMath.BurstPush(0f, 30f, 0, 1f));
            Assert.Equal(0f, RuneRestMath.BurstPush(0f, 30f, 3, 0f));
        }

        [Fact]
        public void TheAimedCannonIsTheOneClosestToTheLookWithinTheCone()
        {
            // Angles wrap, so 350 is 15° from 5 and is picked. No cannon within 30° gives -1, yet
            // a lone cannon is picked anyway. On a tie (10 and -10 against 0) the first index
            // wins, and a null list gives -1.
            Assert.Equal(1, RuneRestMath.Aimed(new[] { 0f, 170f, 200f }, 175f, 30f));
            Assert.Equal(0, RuneRestMath.Aimed(new[] { 350f, 90f }, 5f, 30f));
            Assert.Equal(-1, RuneRestMath.Aimed(new[] { 0f, 90f }, 180f, 30f));
            Assert.Equal(0, RuneRestMath.Aimed(new[] { 0f }, 180f, 30f));
            Assert.Equal(0, RuneRestMath.Aimed(new[] { 10f, -10f }, 0f, 30f));
            Assert.Equal(-1, RuneRestMath.Aimed(null, 0f, 30f));
        }

        [Fact]
        public void TheHeadPullsAndWantsSpeedOnlyBetweenNearAndLost()
        {
            // The pull is 6 between the stop distance and the lost distance. At 3 or at 61 it is
            // 0, and a smaller stop of 1.8 lets 2 still pull.
            Assert.Equal(6f, RuneRestMath.HeadPull(10f, 0f));
            Assert.Equal(0f, RuneRestMath.HeadPull(3f, 0f));
            Assert.Equal(0f, RuneRestMath.HeadPull(61f, 0f));
            Assert.Equal(6f, RuneRestMath.HeadPull(2f, 0f, 1.8f));

            // WantSpeed at 4 with a stop of 3 is about 3.464, at 10 it is capped at 6, and it is 0
            // inside the stop or past the lost distance (70).
            Assert.Equal(3.464f, RuneRestMath.WantSpeed(4f, 3f), 3);
            Assert.Equal(6f, RuneRestMath.WantSpeed(10f, 3f));
            Assert.Equal(0f, RuneRestMath.WantSpeed(2f, 3f));
            Assert.Equal(0f, RuneRestMath.WantSpeed(70f, 3f));

            // A zero step gives 0. StopAt picks the near stop of 1.8 when the flag is true and 3
            // otherwise.
            Assert.Equal(8f, RuneRestMath.Servo(5f, 3f, 0.1f));
            Assert.Equal(-12f, RuneRestMath.Servo(0f, 6f, 0.1f));
            Assert.Equal(0f, RuneRestMath.Servo(5f, 3f, 0f));
            Assert.Equal(1.8f, RuneRestMath.StopAt(true));
            Assert.Equal(3f, RuneRestMath.StopAt(false));
        }

        [Fact]
        public void HoldsSpillWhenBrokenOrEmptiedAndHeadsGuardStrikeAndRunOnTheirCharge()
        {
            // An empty hold (0) never spills. With 3 items it spills when the third flag is false,
            // or when the second value is 0 even with the flag true.
            Assert.Equal(10, RuneRestMath.HoldSlots());
            Assert.True(RuneRestMath.Spills(3, 2, false));
            Assert.True(RuneRestMath.Spills(3, 0, true));
            Assert.False(RuneRestMath.Spills(3, 2, true));
            Assert.False(RuneRestMath.Spills(0, 0, false));

            // Guards rejects NaN. Strikes is true for (2,10,8) and false once the third value is 9
            // or is 0.
            Assert.True(RuneRestMath.Guards(12f));
            Assert.False(RuneRestMath.Guards(float.NaN));
            Assert.True(RuneRestMath.Strikes(2f, 10f, 8f));
            Assert.False(RuneRestMath.Strikes(2f, 10f, 9f));
            Assert.False(RuneRestMath.Strikes(3f, 10f, 0f));

            // HeadOwed adds the rate only when the count is positive and the rate is not negative.
            Assert.Equal(1.5f, RuneRestMath.HeadOwed(1f, 0.5f, 1));
            Assert.Equal(1f, RuneRestMath.HeadOwed(1f, 0.5f, 0));
            Assert.Equal(1f, RuneRestMath.HeadOwed(1f, -0.5f, 1));
            // HeadRuns needs a battery and a charge strictly above the need: 10 against 9 runs, 10
            // against 10 does not, and DeviceBatteryMath.None never runs.
            Assert.True(RuneRestMath.HeadRuns(true, DeviceBatteryMath.Small, 10f, 9f));
            Assert.False(RuneRestMath.HeadRuns(true, DeviceBatteryMath.Small, 10f, 10f));
            Assert.False(RuneRestMath.HeadRuns(true, DeviceBatteryMath.None, 10f, 0f));
            // LookDue is true at 1 against 0.5 and false at 0.6.
            Assert.True(RuneRestMath.LookDue(1f, 0.5f));
            Assert.False(RuneRestMath.LookDue(1f, 0.6f));
        }
    }
}
