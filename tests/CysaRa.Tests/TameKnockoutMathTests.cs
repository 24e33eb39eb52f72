// Tests of TameKnockoutMath: which tames are knocked out instead of killed, for how long, and how they wake.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class TameKnockoutMathTests
    {
        /// <summary>
        /// Times here are in ticks, so whole seconds multiplied by this keep the expected values
        /// exact.
        /// </summary>
        private const long Second = TameKnockoutMath.TicksPerSecond;

        [Fact]
        public void SettingsReadTheirModeAndStayInRange()
        {
            // Mode text is read loosely, as "pets ONLY" and "All tames" show, while unknown text
            // and null both give Off.
            Assert.Equal(TameKnockoutMath.Pets, TameKnockoutMath.ModeOf("pets ONLY"));
            Assert.Equal(TameKnockoutMath.All, TameKnockoutMath.ModeOf("All tames"));
            Assert.Equal(TameKnockoutMath.Off, TameKnockoutMath.ModeOf("Everything"));
            Assert.Equal(TameKnockoutMath.Off, TameKnockoutMath.ModeOf(null));
            // Seconds are held to 10 through 600, with NaN giving 60. Limit is held to 0 through
            // 20.
            Assert.Equal(60f, TameKnockoutMath.Seconds(float.NaN));
            Assert.Equal(10f, TameKnockoutMath.Seconds(1f));
            Assert.Equal(600f, TameKnockoutMath.Seconds(float.MaxValue));
            Assert.Equal(0, TameKnockoutMath.Limit(-3));
            Assert.Equal(20, TameKnockoutMath.Limit(50));
            // RoomFor is true only while the first count is below the second, and a negative
            // second value allows none.
            Assert.True(TameKnockoutMath.RoomFor(2, 3));
            Assert.False(TameKnockoutMath.RoomFor(3, 3));
            Assert.False(TameKnockoutMath.RoomFor(0, -1));
        }

        [Fact]
        public void CoveredTamesAreSparedUnlessAnAdminOrTheButcherEndsThem()
        {
            // Under Pets the second flag decides cover, and Off covers nothing.
            Assert.True(TameKnockoutMath.Covered(TameKnockoutMath.All, false));
            Assert.True(TameKnockoutMath.Covered(TameKnockoutMath.Pets, true));
            Assert.False(TameKnockoutMath.Covered(TameKnockoutMath.Pets, false));
            Assert.False(TameKnockoutMath.Covered(TameKnockoutMath.Off, true));

            // Off lets the tame die. Under All the cases run: (false, false, false) is spared,
            // (false, true, false) dies, (true, false, true) dies, and (true, true, false) is
            // spared.
            Assert.True(TameKnockoutMath.LetDie(TameKnockoutMath.Off, true, false, false));
            Assert.True(TameKnockoutMath.LetDie(TameKnockoutMath.All, true, false, true));
            Assert.False(TameKnockoutMath.LetDie(TameKnockoutMath.All, false, false, false));
            Assert.True(TameKnockoutMath.LetDie(TameKnockoutMath.All, false, true, false));
            Assert.False(TameKnockoutMath.LetDie(TameKnockoutMath.All, true, true, false));
        }

        [Fact]
        public void ATameStaysDownForItsTimeButNoLongerThanTheSetting()
        {
            long now = 1000L * Second;
            // Until adds the clamped time: 60 s lands 60 s ahead, and 0 s is raised to the 10 s
            // floor.
            long until = TameKnockoutMath.Until(now, 60f);
            Assert.Equal(now + 60L * Second, until);
            Assert.Equal(now + 10L * Second, TameKnockoutMath.Until(now, 0f));
            Assert.True(TameKnockoutMath.Down(until, now));
            // Down is true only before the end tick, so the tick it ends on counts as awake.
            Assert.False(TameKnockoutMath.Down(until, until));
            Assert.False(TameKnockoutMath.Down(0L, -5L));
            // Left reports the seconds remaining as a double and gives 0 once the end has passed.
            Assert.Equal(30d, TameKnockoutMath.Left(until, now + 30L * Second), 6);
            Assert.Equal(0d, TameKnockoutMath.Left(until, until + Second));
            // An end stored 900 s ahead is cut back to now plus the 60 s setting, while one 20 s
            // ahead is kept.
            Assert.Equal(now + 60L * Second, TameKnockoutMath.Held(now + 900L * Second, now, 60f));
            Assert.Equal(now + 20L * Second, TameKnockoutMath.Held(now + 20L * Second, now, 60f));
        }

        [Fact]
        public void ItWakesWithAtLeastAQuarterOfItsHealth()
        {
            // Wake health is at least a quarter of the maximum (50 of 200) and at most the
            // maximum. NaN takes the quarter, and a zero maximum still gives 1.
            Assert.Equal(50f, TameKnockoutMath.WakeHealth(1f, 200f));
            Assert.Equal(120f, TameKnockoutMath.WakeHealth(120f, 200f));
            Assert.Equal(200f, TameKnockoutMath.WakeHealth(500f, 200f));
            Assert.Equal(50f, TameKnockoutMath.WakeHealth(float.NaN, 200f));
            Assert.Equal(1f, TameKnockoutMath.WakeHealth(0f, 0f));
        }
    }
}
