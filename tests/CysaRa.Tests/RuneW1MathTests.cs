// Tests of RuneW1Math: the rune light's state and draw, the fan's billing, and which hulls a hitching stake holds.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// These facts cover how the light's packed state and the fan's banked seconds behave at their
    /// edges.
    /// </summary>
    public class RuneW1MathTests
    {
        [Fact]
        public void ALightHandedOffIsNeverLitAndDrawsOnlyWhileWanted()
        {
            // A light that is handed off is never lit, even when lighting is asked for. Both flags
            // false gives state 0, and WantsPower needs both its flag and a lit state.
            int off = RuneW1Math.LightState(true, true);
            Assert.True(RuneW1Math.HandOff(off));
            Assert.False(RuneW1Math.Lit(off));
            int lit = RuneW1Math.LightState(false, true);
            Assert.True(RuneW1Math.Lit(lit));
            Assert.False(RuneW1Math.HandOff(lit));
            Assert.Equal(0, RuneW1Math.LightState(false, false));
            Assert.True(RuneW1Math.WantsPower(true, lit));
            Assert.False(RuneW1Math.WantsPower(true, off));
            Assert.False(RuneW1Math.WantsPower(false, lit));

            // LightDraw gives 0.1 at 0.5, caps at 0.4 and gives 0 for NaN. LightIntensity clamps
            // to the range 0 to 1.1.
            Assert.Equal(0.1f, RuneW1Math.LightDraw(0.5f), 4);
            Assert.Equal(0.4f, RuneW1Math.LightDraw(60f), 4);
            Assert.Equal(0f, RuneW1Math.LightDraw(float.NaN));
            Assert.Equal(0.8f, RuneW1Math.LightIntensity(0.8f));
            Assert.Equal(1.1f, RuneW1Math.LightIntensity(3f));
            Assert.Equal(0f, RuneW1Math.LightIntensity(-1f));
        }

        [Fact]
        public void TheFanBanksSecondsAndIsBilledAWholeOneAtATime()
        {
            // A negative bank counts as 0 before adding, and NaN gives 0. FanDue counts 0.99995 as
            // a whole second but not 0.9.
            Assert.Equal(0.5f, RuneW1Math.FanOwed(0f, 0.5f));
            Assert.Equal(0.5f, RuneW1Math.FanOwed(-3f, 0.5f));
            Assert.Equal(0f, RuneW1Math.FanOwed(-3f, float.NaN));
            Assert.False(RuneW1Math.FanDue(0.9f));
            Assert.True(RuneW1Math.FanDue(0.99995f));
            Assert.True(RuneW1Math.FanDue(1.5f));

            // Drain floors at 0, ignores a negative draw and gives 0 for NaN.
            Assert.Equal(4f, RuneW1Math.Drain(5f, 1f));
            Assert.Equal(0f, RuneW1Math.Drain(0.5f, 1f));
            Assert.Equal(5f, RuneW1Math.Drain(5f, -1f));
            Assert.Equal(0f, RuneW1Math.Drain(float.NaN, 1f));

            // FanRuns needs the on flag, a battery and enough charge, so a big battery at 0.0001
            // fails. Ten units give 10 fan seconds or 50 light seconds, and a negative amount
            // gives 0.
            Assert.True(RuneW1Math.FanRuns(true, DeviceBatteryMath.Small, 1f));
            Assert.False(RuneW1Math.FanRuns(false, DeviceBatteryMath.Small, 1f));
            Assert.False(RuneW1Math.FanRuns(true, DeviceBatteryMath.None, 1f));
            Assert.False(RuneW1Math.FanRuns(true, DeviceBatteryMath.Big, 0.0001f));
            Assert.Equal(10f, RuneW1Math.FanSeconds(10f));
            Assert.Equal(50f, RuneW1Math.LightSeconds(10f), 3);
            Assert.Equal(0f, RuneW1Math.LightSeconds(-1f));
        }

        [Fact]
        public void AStakeHoldsSmallHullsInReachUntilTheySlipOrAreForgotten()
        {
            // Hull names match case-sensitively ("karve" fails), and null is rejected.
            Assert.True(RuneW1Math.PinsShip("Karve"));
            Assert.True(RuneW1Math.PinsShip("MP_Skiff"));
            Assert.False(RuneW1Math.PinsShip("karve"));
            Assert.False(RuneW1Math.PinsShip("VikingShip"));
            Assert.False(RuneW1Math.PinsShip(null));
            // Reach ends at 3. Slipped is false for (0,-6) and true for (6.1,0). A memory is kept
            // 1.5 past the first value, and Hush scales 1 down to 0.4.
            Assert.True(RuneW1Math.InReach(3f));
            Assert.False(RuneW1Math.InReach(3.1f));
            Assert.False(RuneW1Math.InReach(float.NaN));
            Assert.False(RuneW1Math.Slipped(0f, -6f));
            Assert.True(RuneW1Math.Slipped(6.1f, 0f));
            Assert.True(RuneW1Math.Remembered(10f, 11.5f));
            Assert.False(RuneW1Math.Remembered(10f, 11.6f));
            Assert.Equal(0.4f, RuneW1Math.Hush(1f), 4);
        }
    }
}
