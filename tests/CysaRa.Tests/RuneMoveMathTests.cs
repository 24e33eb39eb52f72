// Tests of RuneMoveMath: the rune motion parts and how they steer, hover, level, follow and slide a construct.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// These facts cover how part names map to kinds and how the steer, hover, level, follow and
    /// sled helpers react to normal, edge and NaN input.
    /// </summary>
    public class RuneMoveMathTests
    {
        [Fact]
        public void PartsMapToKindsAndKindsToWhatTheyDo()
        {
            // Unknown names map to 0, which IsMove rejects, as it also rejects 16. Rolls also
            // accepts ContraptionMath.Wheel.
            Assert.Equal(RuneMoveMath.Steer, RuneMoveMath.KindOf(RuneMoveMath.SteerPart));
            Assert.Equal(RuneMoveMath.BigWheel, RuneMoveMath.KindOf(RuneMoveMath.BigWheelPart));
            Assert.Equal(0, RuneMoveMath.KindOf("MP_Part_Other"));
            Assert.False(RuneMoveMath.IsMove(0));
            Assert.True(RuneMoveMath.IsMove(RuneMoveMath.Sled));
            Assert.False(RuneMoveMath.IsMove(16));
            Assert.True(RuneMoveMath.Rolls(ContraptionMath.Wheel));
            Assert.True(RuneMoveMath.Rolls(RuneMoveMath.BigWheel));
            Assert.False(RuneMoveMath.Rolls(RuneMoveMath.Sled));
            Assert.True(RuneMoveMath.Powered(RuneMoveMath.Follow));
            Assert.False(RuneMoveMath.Powered(RuneMoveMath.Sled));
            // Density is 0.5 for Sled, 0.9 for BigWheel and 1.2 for Hover. LookScale enlarges only
            // BigWheel.
            Assert.Equal(0.5f, RuneMoveMath.Density(RuneMoveMath.Sled));
            Assert.Equal(0.9f, RuneMoveMath.Density(RuneMoveMath.BigWheel));
            Assert.Equal(1.2f, RuneMoveMath.Density(RuneMoveMath.Hover));
            Assert.Equal(1.6f, RuneMoveMath.LookScale(RuneMoveMath.BigWheel));
            Assert.Equal(1f, RuneMoveMath.LookScale(RuneMoveMath.Sled));
            // WheelRadius has a floor of 0.2, which it also returns for NaN and for a kind that is
            // not BigWheel. Above the floor it passes the value through, so 0.7 stays 0.7.
            Assert.Equal(0.2f, RuneMoveMath.WheelRadius(RuneMoveMath.BigWheel, float.NaN));
            Assert.Equal(0.2f, RuneMoveMath.WheelRadius(-1, 0.5f));
            Assert.Equal(0.2f, RuneMoveMath.WheelRadius(RuneMoveMath.BigWheel, 0.1f));
            Assert.Equal(0.7f, RuneMoveMath.WheelRadius(RuneMoveMath.BigWheel, 0.7f));
        }

        [Fact]
        public void SteeringCostsOnceAndTheOtherPartsByCount()
        {
            // A single steer part with nothing else costs 0.5, the mix (3,2,3,1) costs 3.6, and
            // all-negative counts cost 0.
            Assert.Equal(3.6f, RuneMoveMath.RunCost(3, 2, 3, 1), 4);
            Assert.Equal(0.5f, RuneMoveMath.RunCost(1, 0, 0, 0), 4);
            Assert.Equal(0f, RuneMoveMath.RunCost(-1, -2, -3, -4));
        }

        [Fact]
        public void SteeringComesFromTheKeysElseFromTheCameraPastItsDeadBand()
        {
            // Keys win over the camera: pressing both keys cancels to 0, and one key gives ±1
            // whatever the camera angle. With no key pressed, 3° falls inside the dead band, 15°
            // gives 0.5, -45° clamps to -1 and NaN gives 0.
            Assert.Equal(0f, RuneMoveMath.SteerInput(true, true, 30f));
            Assert.Equal(-1f, RuneMoveMath.SteerInput(true, false, 30f));
            Assert.Equal(1f, RuneMoveMath.SteerInput(false, true, -30f));
            Assert.Equal(0f, RuneMoveMath.SteerInput(false, false, 3f));
            Assert.Equal(0.5f, RuneMoveMath.SteerInput(false, false, 15f), 4);
            Assert.Equal(-1f, RuneMoveMath.SteerInput(false, false, -45f));
            Assert.Equal(0f, RuneMoveMath.SteerInput(false, false, float.NaN));

            // Wrap maps angles into (-180,180]: -200 becomes 160, 190 becomes -170 and 540 becomes
            // +180. Infinity gives 0.
            Assert.Equal(160f, RuneMoveMath.Wrap(-200f), 3);
            Assert.Equal(-170f, RuneMoveMath.Wrap(190f), 3);
            Assert.Equal(180f, RuneMoveMath.Wrap(540f), 3);
            Assert.Equal(0f, RuneMoveMath.Wrap(float.PositiveInfinity));
        }

        [Fact]
        public void TheSteeringKickClosesTheSpinGapACappedStepAtATime()
        {
            // Zero input or a zero time step gives no kick. An input of 1 at a step of 0.02 gives
            // 0.03, and 5 is capped to the same 0.03. With spin already at 1.19 only 0.01 is left
            // to add.
            Assert.Equal(0f, RuneMoveMath.SteerKick(0f, 1f, 0.02f));
            Assert.Equal(0f, RuneMoveMath.SteerKick(1f, 0f, 0f));
            Assert.Equal(0.03f, RuneMoveMath.SteerKick(1f, 0f, 0.02f), 4);
            Assert.Equal(0.03f, RuneMoveMath.SteerKick(5f, 0f, 0.02f), 4);
            Assert.Equal(-0.03f, RuneMoveMath.SteerKick(-1f, 0f, 0.02f), 4);
            Assert.Equal(0.01f, RuneMoveMath.SteerKick(1f, 1.19f, 0.02f), 4);
            // KeelBlend doubles the step (0.02 becomes 0.04), caps at 1 and gives 0 for a zero
            // step.
            Assert.Equal(0.04f, RuneMoveMath.KeelBlend(0.02f), 4);
            Assert.Equal(1f, RuneMoveMath.KeelBlend(0.5f));
            Assert.Equal(0f, RuneMoveMath.KeelBlend(0f));
        }

        [Fact]
        public void HoveringHoldsTheWeightAtRideHeightWithinItsBounds()
        {
            // HoverHolds accepts values up to and including 3.
            Assert.True(RuneMoveMath.HoverHolds(3f));
            Assert.False(RuneMoveMath.HoverHolds(3.1f));
            Assert.False(RuneMoveMath.HoverHolds(float.NaN));
            // At 1.5 with no vertical speed, the kick is exactly gravity times the step. At 0.5
            // rising at 1 it adds 3 more to the gravity term. Falling at 10 from 0 it caps at
            // twice gravity, and at 3 rising at 10 it pushes down by gravity. Outside the bounds
            // (4) or with NaN speed there is no kick.
            Assert.Equal(9.81f * 0.02f, RuneMoveMath.HoverKick(1.5f, 0f, -9.81f, 0.02f), 4);
            Assert.Equal(12.81f * 0.02f, RuneMoveMath.HoverKick(0.5f, 1f, -9.81f, 0.02f), 4);
            Assert.Equal(2f * 9.81f * 0.02f, RuneMoveMath.HoverKick(0f, -10f, -9.81f, 0.02f), 4);
            Assert.Equal(-9.81f * 0.02f, RuneMoveMath.HoverKick(3f, 10f, -9.81f, 0.02f), 4);
            Assert.Equal(0f, RuneMoveMath.HoverKick(4f, 0f, -9.81f, 0.02f));
            Assert.Equal(0f, RuneMoveMath.HoverKick(1.5f, float.NaN, -9.81f, 0.02f));
        }

        [Fact]
        public void LevellingDampsSpinAndPullsHarderWithTheLean()
        {
            // At a step of 0.02 LevelKeep gives 0.86, which is 1 minus 7 times the step. It floors
            // at 0 for 0.2 and gives 1 for a zero step.
            Assert.Equal(0.86f, RuneMoveMath.LevelKeep(0.02f), 4);
            Assert.Equal(0f, RuneMoveMath.LevelKeep(0.2f));
            Assert.Equal(1f, RuneMoveMath.LevelKeep(0f));
            // LevelPull gives nothing for a negative lean, 6 for 0.5 and caps at 12 for 2.
            Assert.Equal(0f, RuneMoveMath.LevelPull(-0.5f));
            Assert.Equal(6f, RuneMoveMath.LevelPull(0.5f), 4);
            Assert.Equal(12f, RuneMoveMath.LevelPull(2f));
        }

        [Fact]
        public void AFollowerPushesPastItsStopAndBrakesOnlyWhatItCannotStop()
        {
            // No push inside the stop distance (4), past 60 (61) or for NaN. At 6 the push is 4,
            // at 30 it rises to 8, and at a speed of 14 it drops to 0.
            Assert.Equal(0f, RuneMoveMath.FollowPush(4f, 0f, 14f));
            Assert.Equal(0f, RuneMoveMath.FollowPush(61f, 0f, 14f));
            Assert.Equal(0f, RuneMoveMath.FollowPush(float.NaN, 0f, 14f));
            Assert.Equal(4f, RuneMoveMath.FollowPush(6f, 0f, 14f), 4);
            Assert.Equal(8f, RuneMoveMath.FollowPush(30f, 0f, 14f), 4);
            Assert.Equal(0f, RuneMoveMath.FollowPush(30f, 14f, 14f));

            // Braking applies only to the overshoot: a negative or exactly matched speed gives 0,
            // 8.5 against 8 over one second gives 0.5, and 10 against 8 at a step of 0.02 is
            // capped at 16. The far case (61) and a zero step give 0.
            Assert.Equal(0f, RuneMoveMath.FollowBrake(8f, -3f, 0.02f));
            Assert.Equal(0f, RuneMoveMath.FollowBrake(8f, 8f, 0.02f));
            Assert.Equal(0.5f, RuneMoveMath.FollowBrake(8f, 8.5f, 1f), 4);
            Assert.Equal(16f, RuneMoveMath.FollowBrake(8f, 10f, 0.02f));
            Assert.Equal(0f, RuneMoveMath.FollowBrake(61f, 30f, 0.02f));
            Assert.Equal(0f, RuneMoveMath.FollowBrake(8f, 30f, 0f));

            // FollowSettled accepts distances up to 6 and rejects NaN.
            Assert.True(RuneMoveMath.FollowSettled(6f));
            Assert.False(RuneMoveMath.FollowSettled(6.1f));
            Assert.False(RuneMoveMath.FollowSettled(float.NaN));
        }

        [Fact]
        public void ASledLowersFrictionButNeverRaisesIt()
        {
            // A sled lowers damping to 0.2 but never raises it, so a base of 0.1 stays 0.1.
            Assert.Equal(0.5f, RuneMoveMath.Damping(0.5f, 0));
            Assert.Equal(0.2f, RuneMoveMath.Damping(0.5f, 1));
            Assert.Equal(0.1f, RuneMoveMath.Damping(0.1f, 2));
        }
    }
}
