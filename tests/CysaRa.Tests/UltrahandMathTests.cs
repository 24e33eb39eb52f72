// Tests of UltrahandMath: what the hand may lift and what it costs, holding and turning, the recall log, the step up and the fuse.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class UltrahandMathTests
    {
        [Fact]
        public void SettingsFallBackOrClampAndLiftingNeedsWeightAndSizeWithinLimits()
        {
            // Non-finite limits fall back to 800, and finite ones are held to 10 through 20000.
            Assert.Equal(800f, UltrahandMath.WeightLimit(float.NaN));
            Assert.Equal(800f, UltrahandMath.WeightLimit(float.PositiveInfinity));
            Assert.Equal(10f, UltrahandMath.WeightLimit(1f));
            Assert.Equal(20000f, UltrahandMath.WeightLimit(1e9f));
            // The stamina rate is held to 0 through 20, and infinity gives 0 rather than the top.
            Assert.Equal(0f, UltrahandMath.StaminaRate(float.PositiveInfinity));
            Assert.Equal(0f, UltrahandMath.StaminaRate(-3f));
            Assert.Equal(20f, UltrahandMath.StaminaRate(50f));

            // Lifting needs a weight above 0 and no more than the limit, plus a size of at most
            // 20. A NaN size is refused.
            Assert.True(UltrahandMath.Liftable(800f, 20f, 800f));
            Assert.False(UltrahandMath.Liftable(801f, 5f, 800f));
            Assert.False(UltrahandMath.Liftable(100f, 20.5f, 800f));
            Assert.False(UltrahandMath.Liftable(0f, 1f, 800f));
            Assert.False(UltrahandMath.Liftable(100f, float.NaN, 800f));
        }

        [Fact]
        public void HoldingCostsStaminaPerHundredKilosForAtMostASecond()
        {
            // Cost is per 100 kg: 800 kg is 8 units, times rate 5, times 0.02 s, gives 0.8. A 3 s
            // frame counts as 1 s, giving 40.
            Assert.Equal(0.8f, UltrahandMath.StaminaCost(800f, 5f, 0.02f), 4);
            Assert.Equal(40f, UltrahandMath.StaminaCost(800f, 5f, 3f), 4);
            Assert.Equal(0f, UltrahandMath.StaminaCost(0f, 5f, 0.02f));
            Assert.Equal(0f, UltrahandMath.StaminaCost(800f, 5f, 0f));
            // An infinite weight costs 0.
            Assert.Equal(0f, UltrahandMath.StaminaCost(float.PositiveInfinity, 5f, 0.02f));
        }

        [Fact]
        public void HoldDistanceStaysBetweenItsFloorAndMostAndTheWheelStepsIt()
        {
            // The result stays between the second value (never under 2) and 16. So 1 with 4 gives
            // 4, 1 with 0 gives 2, and both 30 and a floor of 50 give 16.
            Assert.Equal(5f, UltrahandMath.HoldDistance(5f, 2f));
            Assert.Equal(4f, UltrahandMath.HoldDistance(1f, 4f));
            Assert.Equal(2f, UltrahandMath.HoldDistance(1f, 0f));
            Assert.Equal(16f, UltrahandMath.HoldDistance(30f, 2f));
            Assert.Equal(16f, UltrahandMath.HoldDistance(3f, 50f));
            Assert.Equal(2f, UltrahandMath.HoldDistance(float.NaN, float.NaN));

            // Each wheel move steps 0.5 in its direction whatever its size, so 3 and -1 step
            // alike, and the result is held to the same top of 16.
            Assert.Equal(5.5f, UltrahandMath.Scroll(5f, 3f, 2f));
            Assert.Equal(4.5f, UltrahandMath.Scroll(5f, -1f, 2f));
            Assert.Equal(16f, UltrahandMath.Scroll(40f, 0f, 2f));

            // Gap adds 0.8 to its value after holding it to 0 through 20, so -1 gives 0.8 and 100
            // gives 20.8.
            Assert.Equal(0.8f, UltrahandMath.Gap(-1f));
            Assert.Equal(3.8f, UltrahandMath.Gap(3f), 4);
            Assert.Equal(20.8f, UltrahandMath.Gap(100f), 4);
        }

        [Fact]
        public void ThePullIsADampedSpringCappedAsAWholeVector()
        {
            Assert.Equal(0f, UltrahandMath.Pull(2f, 0f, 2f));
            // Written as 36 - 12 to show a spring gain of 36 less a damping of 12 acting on a unit
            // gap and unit speed.
            Assert.Equal(36f - 12f, UltrahandMath.Pull(0f, 1f, 1f));

            float ax, ay, az;
            // An offset of (3, 4, 0), length 5, would pull 180 at gain 36. The whole vector is
            // capped at 60 keeping its direction, giving 36 and 48.
            UltrahandMath.Pull3(0, 0, 0, 0, 0, 0, 3, 4, 0, out ax, out ay, out az);
            Assert.Equal(36f, ax, 3);
            Assert.Equal(48f, ay, 3);
            // Half a unit stays under the cap and pulls 36 × 0.5 = 18.
            UltrahandMath.Pull3(0, 0, 0, 0, 0, 0, 0.5f, 0, 0, out ax, out ay, out az);
            Assert.Equal(18f, ax, 3);
            // A NaN input gives a zero pull.
            UltrahandMath.Pull3(0, 0, 0, float.NaN, 0, 0, 1, 0, 0, out ax, out ay, out az);
            Assert.Equal(0f, ax);
        }

        [Fact]
        public void SpinTurnsTheShortWayRoundAtACappedRate()
        {
            float wx, wy, wz;
            float half = (float)System.Math.Sqrt(0.5);
            // A quarter turn about y is asked for at 12.57 rad/s and capped at 10.
            UltrahandMath.Spin(0f, half, 0f, half, out wx, out wy, out wz);
            Assert.Equal(10f, wy, 3);
            // The same quaternion negated is the same turn.
            UltrahandMath.Spin(0f, -half, 0f, -half, out wx, out wy, out wz);
            Assert.Equal(10f, wy, 3);
            // A small turn of 0.2 rad about x runs at 1.6 rad/s.
            UltrahandMath.Spin((float)System.Math.Sin(0.1), 0f, 0f, (float)System.Math.Cos(0.1), out wx, out wy, out wz);
            // The rate is 8 times the angle: 0.2 × 8 = 1.6, and π/2 × 8 ≈ 12.57 before the cap.
            Assert.Equal(1.6f, wx, 3);
            // The identity quaternion asks for no turn.
            UltrahandMath.Spin(0f, 0f, 0f, 1f, out wx, out wy, out wz);
            Assert.Equal(0f, wx);
        }

        [Fact]
        public void TurningSnapsToFifteenDegreesAndKeysTurnPerFrame()
        {
            // Snap rounds to the nearest 15° and wraps into 0 to 360, so -8 gives 345 and 359
            // gives 0. The ties 7.5 and 22.5 go to 0 and 30, the even multiples, and NaN gives 0.
            Assert.Equal(345f, UltrahandMath.Snap(-8f));
            Assert.Equal(0f, UltrahandMath.Snap(7.5f));
            Assert.Equal(30f, UltrahandMath.Snap(22.5f));
            Assert.Equal(0f, UltrahandMath.Snap(359f));
            Assert.Equal(0f, UltrahandMath.Snap(float.NaN));

            // With the third and fourth flags set, one -15° step comes back, and setting the fifth
            // flag as well gives 0.
            Assert.Equal(-15f, UltrahandMath.TurnStep(false, false, true, true, false, 0.02f));
            Assert.Equal(0f, UltrahandMath.TurnStep(false, false, true, true, true, 0.02f));
            // The second flag alone turns at 90° a second, so 1.8 in 0.02 s. The first flag alone
            // turns the other way, and 0.5 s gives -9, as if the frame lasted 0.1 s. Both flags
            // together cancel.
            Assert.Equal(1.8f, UltrahandMath.TurnStep(false, true, false, false, false, 0.02f), 4);
            Assert.Equal(-9f, UltrahandMath.TurnStep(true, false, false, false, false, 0.5f), 4);
            Assert.Equal(0f, UltrahandMath.TurnStep(true, true, false, false, false, 0.02f));

            // Tilt gives one 15° step in its input's sign and 0 for none. Free scales by 0.3 and
            // caps at 45 either way, so -200 gives -45 rather than -60.
            Assert.Equal(-15f, UltrahandMath.Tilt(-0.1f));
            Assert.Equal(0f, UltrahandMath.Tilt(0f));
            Assert.Equal(30f, UltrahandMath.Free(100f), 4);
            Assert.Equal(-45f, UltrahandMath.Free(-200f));
        }

        [Fact]
        public void GlueNearnessFollowAndBoxGaps()
        {
            // A gap of 0.6 is close, while 0.7 and any negative gap are not.
            Assert.True(UltrahandMath.CloseEnough(0.6f));
            Assert.False(UltrahandMath.CloseEnough(-0.1f));
            Assert.False(UltrahandMath.CloseEnough(0.7f));

            // 0.1813 matches 1 - e^(-12 × 1/60), and two 0.01 s steps compound to one 0.02 s step,
            // so the result does not depend on frame rate. Frames of 1 s and 5 s give the same
            // value, and NaN gives 0.
            Assert.Equal(0.1813f, UltrahandMath.Follow(1f / 60f), 3);
            Assert.Equal(UltrahandMath.Follow(1f), UltrahandMath.Follow(5f));
            Assert.Equal(0f, UltrahandMath.Follow(float.NaN));
            float twoHalves = 1f - (1f - UltrahandMath.Follow(0.01f)) * (1f - UltrahandMath.Follow(0.01f));
            Assert.Equal(UltrahandMath.Follow(0.02f), twoHalves, 5);

            // Intervals that just touch have a gap of 0, and [3, 4] and [0, 2] are 1 apart.
            Assert.Equal(0f, UltrahandMath.AxisGap(0f, 2f, 2f, 3f));
            Assert.Equal(1f, UltrahandMath.AxisGap(3f, 4f, 0f, 2f));
            // The boxes are 3 apart in x and 4 in y and touch in z, so the gap is √(9 + 16) = 5. A
            // NaN corner gives float.MaxValue.
            Assert.Equal(5f, UltrahandMath.BoxGap(0, 0, 0, 1, 1, 1, 4, 5, 0, 5, 6, 1), 4);
            Assert.Equal(float.MaxValue, UltrahandMath.BoxGap(float.NaN, 0, 0, 1, 1, 1, 4, 5, 0, 5, 6, 1));
        }

        [Fact]
        public void TheRecallLogIsARingOfEightySlots()
        {
            // Indexes wrap at 80, so 79 steps to 0 and -1 also starts at 0. Grow adds one to a
            // count up to 80 and holds negatives at 0.
            Assert.Equal(0, UltrahandMath.Next(-1));
            Assert.Equal(6, UltrahandMath.Next(5));
            Assert.Equal(0, UltrahandMath.Next(79));
            Assert.Equal(80, UltrahandMath.Grow(80));
            Assert.Equal(4, UltrahandMath.Grow(3));
            Assert.Equal(0, UltrahandMath.Grow(-5));

            // In a full log, 5 back from 2 wraps to 77, while with 5 entries, 50 back stops at 0.
            // An empty log or an index of -1 gives -1.
            Assert.Equal(2, UltrahandMath.Back(2, 10, 0));
            Assert.Equal(77, UltrahandMath.Back(2, 80, 5));
            Assert.Equal(0, UltrahandMath.Back(4, 5, 50));
            Assert.Equal(-1, UltrahandMath.Back(4, 0, 1));
            Assert.Equal(-1, UltrahandMath.Back(-1, 5, 1));

            // Counts are held to 80 and each slot after the first adds 0.1 s, so 200 gives 79 ×
            // 0.1 = 7.9 and one slot gives 0.
            Assert.Equal(7.9f, UltrahandMath.RewindSpan(200), 4);
            Assert.Equal(0f, UltrahandMath.RewindSpan(1));
            // The cursor moves 10 slots a second, so 0.25 s moves it 2.5. 8 + 10 is held to the
            // last slot, 9 of 10, and NaN or an empty log gives 0.
            Assert.Equal(2.5f, UltrahandMath.Cursor(0f, 0.25f, 80), 4);
            Assert.Equal(9f, UltrahandMath.Cursor(8f, 1f, 10), 4);
            Assert.Equal(0f, UltrahandMath.Cursor(float.NaN, 0f, 80));
            Assert.Equal(0f, UltrahandMath.Cursor(3f, 1f, 0));
        }

        [Fact]
        public void RecallTimingRules()
        {
            // Movement counts above 0.02 but not at it.
            Assert.True(UltrahandMath.Moved(0.03f));
            Assert.False(UltrahandMath.Moved(0.02f));
            // Fresh holds when the first time is 0 to 10 after the second, so 15 against 5 is
            // fresh but 15.5 and 4 are not. A NaN second value makes Ready true.
            Assert.True(UltrahandMath.Fresh(15f, 5f));
            Assert.False(UltrahandMath.Fresh(15.5f, 5f));
            Assert.False(UltrahandMath.Fresh(4f, 5f));
            Assert.True(UltrahandMath.Ready(1f, float.NaN));
            Assert.False(UltrahandMath.Ready(1f, 2f));
        }

        [Fact]
        public void TheStepUpNeedsANearRoofAndALedgeOnIt()
        {
            // A roof is near up to 12 above and never below. Standable needs more than 0.5. OnTop
            // refuses both 0.04 above and 8.5 above.
            Assert.True(UltrahandMath.RoofNear(10f, 22f));
            Assert.False(UltrahandMath.RoofNear(10f, 22.5f));
            Assert.False(UltrahandMath.RoofNear(10f, 9f));
            Assert.True(UltrahandMath.Standable(0.6f));
            Assert.False(UltrahandMath.Standable(0.5f));
            Assert.True(UltrahandMath.OnTop(20f, 21f));
            Assert.False(UltrahandMath.OnTop(20f, 20.04f));
            Assert.False(UltrahandMath.OnTop(20f, 28.5f));
            Assert.Equal(10.2f, UltrahandMath.ProbeHeight(), 4);
        }

        [Fact]
        public void TheGuideFadesInAndOut()
        {
            // Alpha rises from 0 to 1 over 0.3 s and falls back to 0 at 0.6, so 0.15 and 0.45 are
            // both half.
            Assert.Equal(0.5f, UltrahandMath.FadeAlpha(0.15f), 4);
            Assert.Equal(1f, UltrahandMath.FadeAlpha(0.3f), 4);
            Assert.Equal(0.5f, UltrahandMath.FadeAlpha(0.45f), 4);
            Assert.Equal(0f, UltrahandMath.FadeAlpha(0.6f));
            Assert.Equal(0f, UltrahandMath.FadeAlpha(0f));
        }

        [Fact]
        public void FusePercentGrowsWithHealthAndATrophyWithinItsWindow()
        {
            // 500 health gives 20 percent and a trophy adds 5. The result is held to 10 through
            // 30, so 2000 gives 30 and NaN or negative health gives 10.
            Assert.Equal(20, UltrahandMath.Percent(500f, false));
            Assert.Equal(25, UltrahandMath.Percent(500f, true));
            Assert.Equal(30, UltrahandMath.Percent(2000f, false));
            Assert.Equal(10, UltrahandMath.Percent(float.NaN, false));
            Assert.Equal(10, UltrahandMath.Percent(-300f, false));
        }

        [Fact]
        public void TheWorstDamageTypeWinsWithTiesToTheEarlierOrToBlunt()
        {
            // The largest of the five wins, with ties going to the earlier. NaN and negatives
            // count as nothing, so 0.5 in fifth place wins, and all zeros give None.
            Assert.Equal(UltrahandMath.Lightning, UltrahandMath.Element(1f, 2f, 5f, 5f, 0f));
            Assert.Equal(UltrahandMath.Fire, UltrahandMath.Element(3f, 3f, 0f, 0f, 0f));
            Assert.Equal(UltrahandMath.Spirit, UltrahandMath.Element(float.NaN, -1f, 0f, 0f, 0.5f));
            Assert.Equal(UltrahandMath.None, UltrahandMath.Element(0f, 0f, 0f, 0f, 0f));

            // Ties among the three go to the earlier, with Blunt first. With all three at 0 the
            // result is Slash.
            Assert.Equal(UltrahandMath.Blunt, UltrahandMath.Physical(5f, 5f, 5f));
            Assert.Equal(UltrahandMath.Slash, UltrahandMath.Physical(1f, 5f, 5f));
            Assert.Equal(UltrahandMath.Pierce, UltrahandMath.Physical(1f, 2f, 5f));
            Assert.Equal(UltrahandMath.Slash, UltrahandMath.Physical(0f, 0f, 0f));
        }

        [Fact]
        public void TheFuseRecordReadsBackClampedAndBadRecordsAreRefused()
        {
            // Encoding holds 50 to 30, removes the pipe characters from the source and trims its
            // ends, keeping both inner spaces, so the record still splits into three fields.
            string text = UltrahandMath.Encode(UltrahandMath.Frost, 50, " Troll | hide ");
            Assert.Equal("2|30|Troll  hide", text);
            int element, percent;
            string source;
            Assert.True(UltrahandMath.Decode(text, out element, out percent, out source));
            Assert.Equal(UltrahandMath.Frost, element);
            Assert.Equal(30, percent);
            Assert.Equal("Troll  hide", source);

            // An element outside the known set encodes to an empty string. A low percent is raised
            // to 10, and a null source is written as empty.
            Assert.Equal("", UltrahandMath.Encode(9, 20, "x"));
            Assert.Equal("8|10|", UltrahandMath.Encode(UltrahandMath.Pierce, 3, null));
            // A record with two fields decodes, raising the percent to 10 with an empty source.
            // Element 0, a non-number and an empty record are refused, and the first refusal
            // leaves the element None.
            Assert.True(UltrahandMath.Decode("7|5", out element, out percent, out source));
            Assert.Equal(10, percent);
            Assert.Equal("", source);
            Assert.False(UltrahandMath.Decode("0|20|x", out element, out percent, out source));
            Assert.Equal(UltrahandMath.None, element);
            Assert.False(UltrahandMath.Decode("fire|20|x", out element, out percent, out source));
            Assert.False(UltrahandMath.Decode("", out element, out percent, out source));

            // Bonus is the clamped percent of the base: 20% of 40 is 8, 90 held to 30 gives 12,
            // and a negative base gives 0.
            Assert.Equal(8f, UltrahandMath.Bonus(40f, 20), 4);
            Assert.Equal(12f, UltrahandMath.Bonus(40f, 90), 4);
            Assert.Equal(0f, UltrahandMath.Bonus(-40f, 20));
        }

        [Fact]
        public void OnlyMeleeWeaponTypesWithMeleeSkillsCount()
        {
            // Both numbers must be on their accepted lists, so 3 with 7 passes while 3 with 8 and
            // 4 with 1 do not.
            Assert.True(UltrahandMath.Melee(3, 7));
            Assert.True(UltrahandMath.Melee(22, 11));
            Assert.False(UltrahandMath.Melee(3, 8));
            Assert.False(UltrahandMath.Melee(4, 1));
        }
    }
}
