// Tests of CraftPreviewMath: how the crafting preview frames, zooms, turns and tints the item on show.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each fact calls CraftPreviewMath's static helpers with fixed inputs, so the facts share no
    /// state.
    /// </summary>
    public class CraftPreviewMathTests
    {
        [Fact]
        public void ItemTypesMapToTheSlotTheyAreWornIn()
        {
            // A shoulder item maps to the back and a utility item to the waist; weapons and null
            // go to Loose.
            Assert.Equal(CraftPreviewMath.Head, CraftPreviewMath.SlotOf("Helmet"));
            Assert.Equal(CraftPreviewMath.Back, CraftPreviewMath.SlotOf("Shoulder"));
            Assert.Equal(CraftPreviewMath.Waist, CraftPreviewMath.SlotOf("Utility"));
            Assert.Equal(CraftPreviewMath.Loose, CraftPreviewMath.SlotOf("OneHandedWeapon"));
            Assert.Equal(CraftPreviewMath.Loose, CraftPreviewMath.SlotOf(null));
            // Worn is true for body slots such as Legs, but not for Loose or the out-of-range
            // value 6.
            Assert.True(CraftPreviewMath.Worn(CraftPreviewMath.Legs));
            Assert.False(CraftPreviewMath.Worn(CraftPreviewMath.Loose));
            Assert.False(CraftPreviewMath.Worn(6));
            // A cape shows its back; everything else its front.
            Assert.Equal(200f, CraftPreviewMath.StartYaw(CraftPreviewMath.Back));
            Assert.Equal(25f, CraftPreviewMath.StartYaw(CraftPreviewMath.Head));
        }

        [Fact]
        public void ZoomStepsByTheWheelAndStaysInItsRange()
        {
            // Each wheel step multiplies the zoom by 1.15, so two steps from 1 give 1.15² =
            // 1.3225.
            Assert.Equal(1.3225f, CraftPreviewMath.Zoom(1f, 2f), 3);
            // The result is clamped to 1..3: 1.1 taken down three steps would drop below 1, and
            // 2.9 taken up one step would pass 3.
            Assert.Equal(1f, CraftPreviewMath.Zoom(1.1f, -3f));
            Assert.Equal(3f, CraftPreviewMath.Zoom(2.9f, 1f));
            // A zero or NaN zoom is treated as 1 before stepping, and a NaN or infinite wheel
            // leaves the zoom as it was.
            Assert.Equal(1.15f, CraftPreviewMath.Zoom(0f, 1f), 4);
            Assert.Equal(1.15f, CraftPreviewMath.Zoom(float.NaN, 1f), 4);
            Assert.Equal(2f, CraftPreviewMath.Zoom(2f, float.NaN));
            Assert.Equal(2f, CraftPreviewMath.Zoom(2f, float.PositiveInfinity));
            // Clamp sends NaN to the lower bound.
            Assert.Equal(1f, CraftPreviewMath.Clamp(float.NaN, 1f, 3f));
        }

        [Fact]
        public void TheCameraAimsFromTheBodyToThePartAsItZoomsIn()
        {
            // The values fit (zoom − 1) / 2 held to 0..1: 0 at 1, 0.5 at 2, and 5 capped at 1.
            Assert.Equal(0f, CraftPreviewMath.Closeness(1f));
            Assert.Equal(0.5f, CraftPreviewMath.Closeness(2f), 4);
            Assert.Equal(1f, CraftPreviewMath.Closeness(5f));
            // AimHeight blends by closeness from BodyAim to the slot's height: 1.315 at zoom 2
            // lies halfway to 1.68, which puts BodyAim at 0.95.
            Assert.Equal(CraftPreviewMath.BodyAim, CraftPreviewMath.AimHeight(CraftPreviewMath.Head, 1f), 4);
            Assert.Equal(1.68f, CraftPreviewMath.AimHeight(CraftPreviewMath.Head, 3f), 4);
            Assert.Equal(1.315f, CraftPreviewMath.AimHeight(CraftPreviewMath.Head, 2f), 3);
            // At zoom 2 the body distance is 1.8, half of the 3.6 given at 0.2.
            Assert.Equal(1.8f, CraftPreviewMath.BodyDistance(2f), 4);
            Assert.Equal(3.6f, CraftPreviewMath.BodyDistance(0.2f), 4);
        }

        [Fact]
        public void AnItemFitsTheViewWithItsMarginAndTheCameraStaysOutsideIt()
        {
            float distance = CraftPreviewMath.ItemDistance(1f, 2f, 30f, 1.5f, 1f);
            // At the fitted distance the item fills the view short of the margin.
            Assert.Equal(1f / CraftPreviewMath.Margin, CraftPreviewMath.Fits(1f, 2f, distance, 30f, 1.5f), 3);
            // Zooming in brings it nearer but never inside the item's front.
            float closer = CraftPreviewMath.ItemDistance(1f, 2f, 30f, 1.5f, 3f);
            Assert.True(closer < distance);
            // Even a very thin item at full zoom keeps the camera at 2.03.
            Assert.Equal(2.03f, CraftPreviewMath.ItemDistance(4f, 0.1f, 120f, 5f, 3f), 3);
            // Fits grows steeply as the camera closes in, passing 100 at half a unit here.
            Assert.True(CraftPreviewMath.Fits(1f, 1f, 0.5f, 30f, 1f) > 100f);
            // Size floors both NaN and negative sizes at 0.02.
            Assert.Equal(0.02f, CraftPreviewMath.Size(float.NaN));
            Assert.Equal(0.02f, CraftPreviewMath.Size(-3f));
            // Longest returns an axis index: a tie between the first and last axes gives 0, and
            // three equal axes give 1.
            Assert.Equal(1, CraftPreviewMath.Longest(1f, 1f, 1f));
            Assert.Equal(0, CraftPreviewMath.Longest(3f, 1f, 3f));
            Assert.Equal(2, CraftPreviewMath.Longest(1f, 1f, 3f));
            // 3 and 4 give the hypotenuse 5, while a negative second side adds nothing.
            Assert.Equal(5f, CraftPreviewMath.Across(3f, 4f), 4);
            Assert.Equal(3f, CraftPreviewMath.Across(3f, -4f), 4);
        }

        [Fact]
        public void TheItemTurnsOnlyAfterAPauseAndTiltIsHeld()
        {
            // Wrap brings any angle into 0..360, so -10 becomes 350 and 730 becomes 10, and NaN
            // becomes 0.
            Assert.Equal(350f, CraftPreviewMath.Wrap(-10f), 3);
            Assert.Equal(10f, CraftPreviewMath.Wrap(730f), 3);
            Assert.Equal(0f, CraftPreviewMath.Wrap(float.NaN));
            // Spin leaves the yaw alone when the third argument is 1 or the second is 0, and turns
            // it by 9 at 3 and by 18 at 9.
            Assert.Equal(10f, CraftPreviewMath.Spin(10f, 1f, 1f));
            Assert.Equal(10f, CraftPreviewMath.Spin(10f, 0f, 9f));
            Assert.Equal(19f, CraftPreviewMath.Spin(10f, 1f, 3f), 3);
            Assert.Equal(28f, CraftPreviewMath.Spin(10f, 1f, 9f), 3);
            // 350 plus the same 18 wraps round to 8.
            Assert.Equal(8f, CraftPreviewMath.Spin(350f, 1f, 9f), 3);
            // When not held, the 15 and 30 add up to 45 and 0 with -80 is held to -50; when held,
            // the 15 and 30 give 20 instead.
            Assert.Equal(20f, CraftPreviewMath.Tilt(15f, 30f, true));
            Assert.Equal(-50f, CraftPreviewMath.Tilt(0f, -80f, false));
            Assert.Equal(45f, CraftPreviewMath.Tilt(15f, 30f, false));
        }

        [Fact]
        public void TierAndQualityTintTheItemUpToTheirCaps()
        {
            // GlowAlpha is 0 at tier 0, 0.15 at tier 1, rises 0.05 per tier to 0.25 at 3, and caps
            // at 0.3.
            Assert.Equal(0f, CraftPreviewMath.GlowAlpha(0));
            Assert.Equal(0.15f, CraftPreviewMath.GlowAlpha(1), 4);
            Assert.Equal(0.25f, CraftPreviewMath.GlowAlpha(3), 4);
            Assert.Equal(0.3f, CraftPreviewMath.GlowAlpha(9), 4);
            // RimPower and HaloAlpha each take two values and stop at their caps of 1.8 and 0.2
            // once the inputs are large.
            Assert.Equal(1.1f, CraftPreviewMath.RimPower(0, 1), 4);
            Assert.Equal(1.8f, CraftPreviewMath.RimPower(4, 6), 4);
            Assert.Equal(1.8f, CraftPreviewMath.RimPower(9, 9), 4);
            Assert.Equal(0.04f, CraftPreviewMath.HaloAlpha(0, 1), 4);
            Assert.Equal(0.14f, CraftPreviewMath.HaloAlpha(2, 3), 4);
            Assert.Equal(0.2f, CraftPreviewMath.HaloAlpha(9, 9), 4);
        }

        [Fact]
        public void PixelsRoundThenClampAndTheStackSitsLeftOfThePanel()
        {
            // Pixels rounds value × scale, so 150 × 2 gives 300, and clamps the result to the min
            // and max; NaN or a zero scale gives the minimum.
            Assert.Equal(64, CraftPreviewMath.Pixels(float.NaN, 1f, 64, 512));
            Assert.Equal(64, CraftPreviewMath.Pixels(100f, 0f, 64, 512));
            Assert.Equal(300, CraftPreviewMath.Pixels(150f, 2f, 64, 512));
            Assert.Equal(512, CraftPreviewMath.Pixels(400f, 2f, 64, 512));
            Assert.Equal(64, CraftPreviewMath.Pixels(10f, 2f, 64, 512));
            // The stack's left edge sits Gap to the left of the panel's left at 100, less the
            // stack's own width of 260.
            Assert.Equal(100f - CraftPreviewMath.Gap - 260f, CraftPreviewMath.WantLeft(100f, 260f));
        }
    }
}
