// Tests of UnderwaterGearMath: the diving set's effects, fair prices, the sea-site table, compass quarters, nearest-site keeping and the seabed noise.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class UnderwaterGearMathTests
    {
        /// <summary>
        /// Returns a fresh site kind that passes Spread. Each case in the spread test changes one
        /// field from this known-good baseline, so a failure points at that field alone.
        /// </summary>
        private static UnderwaterGearMath.Spot Spot()
        {
            return new UnderwaterGearMath.Spot { Name = "x", Quantity = 10, Apart = 400f, Shallowest = -6f, Deepest = -30f, Radius = 14f, MinDistance = 150f };
        }

        [Fact]
        public void TheFullSetReplacesTheHelmetsBreathAndAddsSpeed()
        {
            // Going by the results, the first argument is the helmet flag and the second the count
            // of set pieces. With neither, breath stays at the plain factor of 1.
            Assert.Equal(1f, UnderwaterGearMath.Breath(false, 0));
            // The helmet with two pieces gives 1.5. Three pieces give 2 with or without the
            // helmet, so the full set takes the helmet's place rather than stacking on it.
            Assert.Equal(1.5f, UnderwaterGearMath.Breath(true, 2));
            Assert.Equal(2f, UnderwaterGearMath.Breath(true, 3));
            Assert.Equal(2f, UnderwaterGearMath.Breath(false, 3));
            // Dive speed rises only at three pieces: 1.25 against 1 for two.
            Assert.Equal(1.25f, UnderwaterGearMath.DiveSpeed(3));
            Assert.Equal(1f, UnderwaterGearMath.DiveSpeed(2));
            // TridentFactor reaches 1.5 only when both flags are true. Either flag alone leaves it
            // at 1.
            Assert.Equal(1.5f, UnderwaterGearMath.TridentFactor(true, true));
            Assert.Equal(1f, UnderwaterGearMath.TridentFactor(true, false));
            Assert.Equal(1f, UnderwaterGearMath.TridentFactor(false, true));
        }

        [Fact]
        public void AnOfferIsFairAtTwiceItsWorthAndTheStockIsAllFair()
        {
            // In the value table a pearl is worth 15 and coral 0.
            Assert.Equal(15, UnderwaterGearMath.ValueOf(UnderwaterGearMath.Pearl));
            Assert.Equal(0, UnderwaterGearMath.ValueOf(UnderwaterGearMath.Coral));
            var pearl = new UnderwaterGearMath.Offer { Prefab = UnderwaterGearMath.Pearl, Stack = 1, Price = 30 };
            // A price of 30 is exactly twice the pearl's 15 and passes. Lowering it to 29 fails,
            // which makes the bound inclusive.
            Assert.True(UnderwaterGearMath.Fair(pearl));
            pearl.Price = 29;
            Assert.False(UnderwaterGearMath.Fair(pearl));
            // Five sea glass at 29 is refused, so the worth is weighed against the whole stack
            // rather than one item.
            Assert.False(UnderwaterGearMath.Fair(new UnderwaterGearMath.Offer { Prefab = UnderwaterGearMath.SeaGlass, Stack = 5, Price = 29 }));
            // Chitin at a price of 1 passes, but a price of 0 or a stack of 0 fails. An offer
            // therefore needs a positive price and a positive stack whatever its worth.
            Assert.True(UnderwaterGearMath.Fair(new UnderwaterGearMath.Offer { Prefab = "Chitin", Stack = 1, Price = 1 }));
            Assert.False(UnderwaterGearMath.Fair(new UnderwaterGearMath.Offer { Prefab = "Chitin", Stack = 1, Price = 0 }));
            Assert.False(UnderwaterGearMath.Fair(new UnderwaterGearMath.Offer { Prefab = "Chitin", Stack = 0, Price = 5 }));
            // A null offer is rejected instead of throwing.
            Assert.False(UnderwaterGearMath.Fair(null));
            // Every offer in the shipped stock must itself pass Fair.
            Assert.All(UnderwaterGearMath.Stock, offer => Assert.True(UnderwaterGearMath.Fair(offer)));
        }

        [Fact]
        public void ASiteKindMustSpreadWithoutOverlapAtSaneDepths()
        {
            Assert.True(UnderwaterGearMath.Spread(Spot()));
            Assert.False(UnderwaterGearMath.Spread(null));
            UnderwaterGearMath.Spot spot = Spot();
            // At a radius of 200, sites spaced 400 apart would touch, so Spread refuses it.
            spot.Radius = 200f;
            Assert.False(UnderwaterGearMath.Spread(spot));
            spot = Spot();
            // A deepest depth of -5 is shallower than the shallowest of -6, so the depth band is
            // upside down and refused.
            spot.Deepest = -5f;
            Assert.False(UnderwaterGearMath.Spread(spot));
            spot = Spot();
            // A shallowest depth of 0 sits at the surface and is refused.
            spot.Shallowest = 0f;
            Assert.False(UnderwaterGearMath.Spread(spot));
            spot = Spot();
            // A count of 101 is refused, while the baseline's 10 passes.
            spot.Quantity = 101;
            Assert.False(UnderwaterGearMath.Spread(spot));
            spot = Spot();
            // MinDistance 99 and Apart 299 both fail, while 150 and 400 pass, so each spacing has
            // a floor between those values.
            spot.MinDistance = 99f;
            Assert.False(UnderwaterGearMath.Spread(spot));
            spot = Spot();
            spot.Apart = 299f;
            Assert.False(UnderwaterGearMath.Spread(spot));

            // These checks run on the shipped table itself: it must pass Sane, its Total is pinned
            // at 205 and its FirstReef at 150.
            Assert.True(UnderwaterGearMath.Sane());
            Assert.Equal(205, UnderwaterGearMath.Total());
            Assert.Equal(150f, UnderwaterGearMath.FirstReef());
            // KindOf gives a prefab's index in the table, with Wreck at 2. Unknown names and null
            // both give -1.
            Assert.Equal(2, UnderwaterGearMath.KindOf(UnderwaterGearMath.Wreck));
            Assert.Equal(-1, UnderwaterGearMath.KindOf("MP_UW_Nothing"));
            Assert.Equal(-1, UnderwaterGearMath.KindOf(null));
        }

        [Fact]
        public void QuartersRunClockwiseFromNorth()
        {
            // Quarter takes x then z and returns one of eight indices running clockwise from north
            // at 0. For example, (1,1) is 1, east is 2, south is 4 and west is 6.
            Assert.Equal(0, UnderwaterGearMath.Quarter(0f, 1f));
            Assert.Equal(1, UnderwaterGearMath.Quarter(1f, 1f));
            Assert.Equal(2, UnderwaterGearMath.Quarter(1f, 0f));
            Assert.Equal(4, UnderwaterGearMath.Quarter(0f, -1f));
            Assert.Equal(6, UnderwaterGearMath.Quarter(-1f, 0f));
            // A small lean to the west still counts as north, so each quarter is centred on its
            // direction instead of starting at it.
            Assert.Equal(0, UnderwaterGearMath.Quarter(-0.1f, 1f));
            // Quarters is the name table indexed by Quarter. The point (-1,-1) lands on southwest.
            Assert.Equal("southwest", UnderwaterGearMath.Quarters[UnderwaterGearMath.Quarter(-1f, -1f)]);
        }

        [Fact]
        public void TheNearestFewAreKeptInOrder()
        {
            // Keep holds a list sorted by distance in best, with the matching ids in slot. It
            // returns the new count, which never exceeds the capacity passed as the fourth
            // argument.
            var best = new float[3];
            var slot = new int[3];
            int count = 0;
            // Distances inserted as 5, 2 and 3 come back sorted as 2, 3, 5, and their slots follow
            // them.
            count = UnderwaterGearMath.Keep(best, slot, count, 3, 5f, 50);
            count = UnderwaterGearMath.Keep(best, slot, count, 3, 2f, 20);
            count = UnderwaterGearMath.Keep(best, slot, count, 3, 3f, 30);
            Assert.Equal(3, count);
            Assert.Equal(new[] { 2f, 3f, 5f }, best);
            Assert.Equal(new[] { 20, 30, 50 }, slot);
            // When the list is full, another 5 does not displace the existing 5, so a tie with the
            // last entry loses.
            count = UnderwaterGearMath.Keep(best, slot, count, 3, 5f, 51);
            Assert.Equal(new[] { 20, 30, 50 }, slot);
            // A 3 with slot 31 goes after the existing 3 and pushes the 5 out. Equal distances
            // keep their insertion order.
            count = UnderwaterGearMath.Keep(best, slot, count, 3, 3f, 31);
            Assert.Equal(3, count);
            Assert.Equal(new[] { 2f, 3f, 3f }, best);
            Assert.Equal(new[] { 20, 30, 31 }, slot);
            // A new nearest distance of 1 shifts everything down one place and drops the tail
            // entry, slot 31.
            UnderwaterGearMath.Keep(best, slot, count, 3, 1f, 10);
            Assert.Equal(new[] { 10, 20, 30 }, slot);
        }

        [Fact]
        public void TheNoiseIsRepeatableBoundedAndMeetsItsLatticeValues()
        {
            // Hash01 maps a lattice point and a seed into 0..1. It repeats for the same input and
            // changes when a coordinate flips sign, so -1 and 1 are not folded together.
            float a = UnderwaterGearMath.Hash01(3, -7, 42);
            Assert.InRange(a, 0f, 1f);
            Assert.Equal(a, UnderwaterGearMath.Hash01(3, -7, 42));
            Assert.NotEqual(a, UnderwaterGearMath.Hash01(3, 7, 42));
            Assert.NotEqual(UnderwaterGearMath.Hash01(-1, 0, 42), UnderwaterGearMath.Hash01(1, 0, 42));

            // At integer points Value returns the lattice hash there, negative points included.
            // Just short of x=3 it is already within 1e-3 of the hash at 3, so the blend eases
            // into each lattice point.
            Assert.Equal(UnderwaterGearMath.Hash01(2, 5, 42), UnderwaterGearMath.Value(2f, 5f, 42), 5);
            Assert.Equal(UnderwaterGearMath.Hash01(-1, -1, 42), UnderwaterGearMath.Value(-1f, -1f, 42), 5);
            Assert.Equal(UnderwaterGearMath.Hash01(3, 5, 42), UnderwaterGearMath.Value(2.9999f, 5f, 42), 3);
            // Fbm is sampled at 50 scattered points with seed 7, reaching into negative
            // coordinates, and every sample must stay within 0..1.
            for (int i = 0; i < 50; i++)
            {
                float fbm = UnderwaterGearMath.Fbm(i * 0.37f - 9f, i * 1.13f - 20f, 7);
                Assert.InRange(fbm, 0f, 1f);
            }

            // Smooth gives 0.5 at the midpoint and clamps inputs outside the edges to 0 and 1.
            Assert.Equal(0.5f, UnderwaterGearMath.Smooth(0f, 1f, 0.5f));
            Assert.Equal(0f, UnderwaterGearMath.Smooth(0f, 1f, -1f));
            Assert.Equal(1f, UnderwaterGearMath.Smooth(0f, 1f, 2f));
        }

        [Fact]
        public void DyedColoursStayInRangeAndRepeat()
        {
            // The inputs are deliberately out of range (r is 5, g is -1) to show that Dye's output
            // still lands inside 0..1.
            float r = 5f, g = -1f, b = 0.5f;
            UnderwaterGearMath.Dye(ref r, ref g, ref b, 0.31f, 0.77f, 9);
            Assert.InRange(r, 0f, 1f);
            Assert.InRange(g, 0f, 1f);
            Assert.InRange(b, 0f, 1f);
            float r2 = 5f, g2 = -1f, b2 = 0.5f;
            // The same colour, coordinates and seed must give exactly the same dyed colour again.
            UnderwaterGearMath.Dye(ref r2, ref g2, ref b2, 0.31f, 0.77f, 9);
            Assert.Equal(new[] { r, g, b }, new[] { r2, g2, b2 });
        }
    }
}
