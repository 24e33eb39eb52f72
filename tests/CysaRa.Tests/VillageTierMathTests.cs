// Tests of VillageTierMath: danger and the tier it calls for, each tier's numbers, the plot geometry and the stronghold's ring.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class VillageTierMathTests
    {
        [Fact]
        public void DangerIsTheBiomeRankPlusTheDistanceShareOfTheWorld()
        {
            // The biome ranks are AshLands 6, Ocean 2, BlackForest 1 and Meadows 0. A mask of
            // Plains with Meadows ranks 3.5.
            Assert.Equal(6f, VillageTierMath.Rank(VillageTierMath.AshLands));
            Assert.Equal(3.5f, VillageTierMath.Rank(VillageTierMath.Plains | VillageTierMath.Meadows));
            Assert.Equal(2f, VillageTierMath.Rank(VillageTierMath.Ocean));
            Assert.Equal(1f, VillageTierMath.Rank(VillageTierMath.BlackForest));
            Assert.Equal(0f, VillageTierMath.Rank(VillageTierMath.Meadows));

            // The cases fit a danger equal to the rank plus twice the distance over the world
            // radius, clamped between 0 and 2. When the radius is 0 or NaN, 10000 is used. Two
            // traced cases: Plains at 5000 gives 3.5 + 1 = 4.5, and Meadows at 2500 with a radius
            // of 5000 gives 1.
            Assert.Equal(4.5f, VillageTierMath.Danger(VillageTierMath.Plains, 5000f), 4);
            Assert.Equal(0f, VillageTierMath.Danger(VillageTierMath.Meadows, -100f));
            Assert.Equal(2f, VillageTierMath.Danger(VillageTierMath.Meadows, 20000f));
            Assert.Equal(1f, VillageTierMath.Danger(VillageTierMath.Meadows, 2500f, 5000f), 4);
            Assert.Equal(0.5f, VillageTierMath.Danger(VillageTierMath.Meadows, 2500f, 0f), 4);
            Assert.Equal(0.5f, VillageTierMath.Danger(VillageTierMath.Meadows, 2500f, float.NaN), 4);
        }

        [Fact]
        public void TiersHaveExactBandEdgesAndBandsThatOverlapBySlack()
        {
            // Each tier starts exactly at its edge: 0.99 is still Hamlet, 1 is Village, 2.5 is
            // Town and 4 is Stronghold.
            Assert.Equal(VillageTier.Hamlet, VillageTierMath.TierOf(0.99f));
            Assert.Equal(VillageTier.Village, VillageTierMath.TierOf(1f));
            Assert.Equal(VillageTier.Town, VillageTierMath.TierOf(2.5f));
            Assert.Equal(VillageTier.Stronghold, VillageTierMath.TierOf(4f));

            // Fits widens every band by a slack. A danger of 0.9 fits both Hamlet and Village, 3.8
            // fits Stronghold but 3.7 does not, and 1.25 leaves Hamlet. That puts the slack at
            // least 0.2 and under 0.25.
            Assert.True(VillageTierMath.Fits(VillageTier.Hamlet, 0.9f));
            Assert.True(VillageTierMath.Fits(VillageTier.Village, 0.9f));
            Assert.False(VillageTierMath.Fits(VillageTier.Hamlet, 1.25f));
            Assert.True(VillageTierMath.Fits(VillageTier.Town, 2.6f));
            Assert.False(VillageTierMath.Fits(VillageTier.Village, 0.7f));
            Assert.True(VillageTierMath.Fits(VillageTier.Stronghold, 3.8f));
            Assert.False(VillageTierMath.Fits(VillageTier.Stronghold, 3.7f));

            // A Village may stand in Meadows or BlackForest.
            Assert.Equal(VillageTierMath.Meadows | VillageTierMath.BlackForest, VillageTierMath.Biomes(VillageTier.Village));
            // An out-of-range tier such as 9 clamps to the last index, 3.
            Assert.Equal(3, VillageTierMath.Index((VillageTier)9));
            Assert.True(VillageTierMath.HasThirdHut(VillageTier.Town));
            Assert.False(VillageTierMath.HasThirdHut(VillageTier.Hamlet));
            Assert.True(VillageTierMath.StoneRing(VillageTier.Stronghold));
            Assert.False(VillageTierMath.StoneRing(VillageTier.Town));
        }

        [Fact]
        public void EachTierScalesItsPickupsFolkFoesAndLootWithinTheirBounds()
        {
            // Quantity scales the pickup count by tier. Stronghold turns 3 into 1 and Hamlet turns
            // 5 into 4. A base of 1 stays 1 and a base of 0 stays 0.
            Assert.Equal(1, VillageTierMath.Quantity(VillageTier.Stronghold, 3));
            Assert.Equal(4, VillageTierMath.Quantity(VillageTier.Hamlet, 5));
            Assert.Equal(1, VillageTierMath.Quantity(VillageTier.Town, 1));
            Assert.Equal(0, VillageTierMath.Quantity(VillageTier.Town, 0));

            // Folk adds people in the larger tiers: Town turns 4 into 6 and Stronghold turns 10
            // into 11. Zero stays zero.
            Assert.Equal(1, VillageTierMath.Folk(VillageTier.Hamlet, 1));
            Assert.Equal(6, VillageTierMath.Folk(VillageTier.Town, 4));
            Assert.Equal(11, VillageTierMath.Folk(VillageTier.Stronghold, 10));
            Assert.Equal(0, VillageTierMath.Folk(VillageTier.Village, 0));

            // Count takes a tier, a danger and a base. Stronghold at danger 5 with base 3 gives 8.
            // At danger 60 with base 10 it gives only 16, so the result is capped. A Hamlet at
            // negative danger still gives 1.
            Assert.Equal(8, VillageTierMath.Count(VillageTier.Stronghold, 5f, 3));
            Assert.Equal(3, VillageTierMath.Count(VillageTier.Village, 6f, 1));
            Assert.Equal(1, VillageTierMath.Count(VillageTier.Hamlet, -3f, 1));
            Assert.Equal(16, VillageTierMath.Count(VillageTier.Stronghold, 60f, 10));

            // The third argument caps Strength: Stronghold's 4 lifts only to 5 under a cap of 5. A
            // negative cap gives 0.
            Assert.Equal(3, VillageTierMath.Strength(VillageTier.Town, 2, 5));
            Assert.Equal(5, VillageTierMath.Strength(VillageTier.Stronghold, 4, 5));
            Assert.Equal(0, VillageTierMath.Strength(VillageTier.Hamlet, 1, -2));
            // Loot lifts a Stronghold's 10 to 14 and never drops below 1, even for -5.
            Assert.Equal(14, VillageTierMath.Loot(VillageTier.Stronghold, 10));
            Assert.Equal(1, VillageTierMath.Loot(VillageTier.Hamlet, -5));
            // A Stronghold raises its loot tier by one, from 2 to 3, but not past the cap of 5. A
            // Town keeps its tier.
            Assert.Equal(3, VillageTierMath.LootTier(VillageTier.Stronghold, 2, 5));
            Assert.Equal(2, VillageTierMath.LootTier(VillageTier.Town, 2, 5));
            Assert.Equal(5, VillageTierMath.LootTier(VillageTier.Stronghold, 5, 5));
        }

        [Fact]
        public void CoinsRaidsDefenceAndSeats()
        {
            // Coins gives a Hamlet 2 for 3 and a Stronghold 6 for 3. A negative input gives 0.
            Assert.Equal(2, VillageTierMath.Coins(VillageTier.Hamlet, 3));
            Assert.Equal(6, VillageTierMath.Coins(VillageTier.Stronghold, 3));
            Assert.Equal(0, VillageTierMath.Coins(VillageTier.Town, -4));
            // A Town's raid distance is raised to 32 when asked for 10, while 40 is kept.
            Assert.Equal(32f, VillageTierMath.RaidDistance(VillageTier.Town, 10f));
            Assert.Equal(40f, VillageTierMath.RaidDistance(VillageTier.Town, 40f));
            // Stronghold defence at 5 is 5.25, and at 20 it is capped at 6. A Hamlet at 0 drops to
            // -1.
            Assert.Equal(5.25f, VillageTierMath.Defence(VillageTier.Stronghold, 5f), 4);
            Assert.Equal(6f, VillageTierMath.Defence(VillageTier.Stronghold, 20f), 4);
            Assert.Equal(-1f, VillageTierMath.Defence(VillageTier.Hamlet, 0f), 4);
            Assert.Equal(0, VillageTierMath.SeatRank(VillageTier.Village));
            Assert.Equal(2, VillageTierMath.SeatRank(VillageTier.Stronghold));
        }

        [Fact]
        public void StarsComeFromTheRollAgainstTheDangerThresholdsAndAChampionAddsOne()
        {
            // The one-star chance is 0 at 1.5, 0.5 at 4 and caps at 0.6. The two-star chance is 0
            // at 3.5, 0.25 at 5 and caps at 0.4.
            Assert.Equal(0f, VillageTierMath.OneStar(1.5f));
            Assert.Equal(0.5f, VillageTierMath.OneStar(4f), 4);
            Assert.Equal(0.6f, VillageTierMath.OneStar(10f), 4);
            Assert.Equal(0f, VillageTierMath.TwoStars(3.5f));
            Assert.Equal(0.25f, VillageTierMath.TwoStars(5f), 4);
            Assert.Equal(0.4f, VillageTierMath.TwoStars(20f), 4);

            // Stars takes a danger, a roll and a champion flag, and lower rolls give more stars.
            // At danger 5, a roll of 0.2 falls under the two-star chance of 0.25 and gives 3. A
            // roll of 0.5 gives 2 and 0.9 gives 1. A champion adds one but never goes past 3.
            Assert.Equal(3, VillageTierMath.Stars(5f, 0.2, false));
            Assert.Equal(2, VillageTierMath.Stars(5f, 0.5, false));
            Assert.Equal(1, VillageTierMath.Stars(5f, 0.9, false));
            Assert.Equal(2, VillageTierMath.Stars(5f, 0.9, true));
            Assert.Equal(3, VillageTierMath.Stars(5f, 0.1, true));
            // At danger 1 even a roll of 0 gives only the base single star.
            Assert.Equal(1, VillageTierMath.Stars(1f, 0.0, false));
        }

        [Fact]
        public void PlotsTurnByTheirYawAndRectsMeasureFromTheCentre()
        {
            // The plot sits at x 10, z 0 with a yaw of 90 and sizes 2 and 1. Box returns minX,
            // maxX, minZ and maxZ as 9, 11, -2 and 2, so the turn moves the 2 onto z and the 1
            // onto x, and both sizes act as half extents.
            var plot = new VillageTierMath.Plot(VillageTierMath.Hut, 10f, 0f, 90f, 2f, 1f);
            float[] box = VillageTierMath.Box(plot);
            Assert.Equal(9f, box[0], 4);
            Assert.Equal(11f, box[1], 4);
            Assert.Equal(-2f, box[2], 4);
            Assert.Equal(2f, box[3], 4);
            // Reach is the distance from the centre to the farthest corner: the square root of 11
            // squared plus 2 squared, which is 11.180.
            Assert.Equal(11.180f, VillageTierMath.Reach(plot), 3);
            // Nearest gives the box's closest distance to the centre, 9 here, and 0 for a box that
            // contains the centre.
            Assert.Equal(9f, VillageTierMath.Nearest(box), 4);
            Assert.Equal(0f, VillageTierMath.Nearest(new[] { -1f, 1f, -1f, 1f }));

            // Overlap needs shared area. Boxes that only touch along x = 2 do not overlap.
            Assert.True(VillageTierMath.Overlap(new[] { 0f, 2f, 0f, 2f }, new[] { 1f, 3f, 1f, 3f }));
            Assert.False(VillageTierMath.Overlap(new[] { 0f, 2f, 0f, 2f }, new[] { 2f, 3f, 0f, 2f }));
        }

        [Fact]
        public void EveryTiersPlotsStandInsideItsGroundAndApartFromEachOther()
        {
            // Every tier's layout must keep each plot inside its tier's ground and no two plot
            // boxes overlapping.
            foreach (VillageTier tier in new[] { VillageTier.Hamlet, VillageTier.Village, VillageTier.Town, VillageTier.Stronghold })
            {
                VillageTierMath.Plot[] plots = VillageTierMath.PlotsOf(tier);
                Assert.NotNull(plots);
                for (int i = 0; i < plots.Length; i++)
                {
                    Assert.True(VillageTierMath.Inside(plots[i], tier), tier + " plot " + i + " stands outside its ground");
                    for (int j = i + 1; j < plots.Length; j++)
                    {
                        Assert.False(VillageTierMath.Overlap(VillageTierMath.Box(plots[i]), VillageTierMath.Box(plots[j])),
                            tier + " plots " + i + " and " + j + " overlap");
                    }
                }
            }
            // A 2 by 2 hut at x 17 falls outside a Hamlet's ground, while a wall tower of the same
            // size at 27 fits a Town's.
            Assert.False(VillageTierMath.Inside(new VillageTierMath.Plot(VillageTierMath.Hut, 17f, 0f, 0f, 2f, 2f), VillageTier.Hamlet));
            Assert.True(VillageTierMath.Inside(new VillageTierMath.Plot(VillageTierMath.WallTower, 27f, 0f, 0f, 2f, 2f), VillageTier.Town));
        }

        [Fact]
        public void TheRingGoesRoundLeavingTheGateAndTheDiagonalTowersOpen()
        {
            // RingCount takes a radius and a spacing. At 27.5 the circumference of about 172.8
            // divided by 4 is 43.2, which rounds up to 44. Radius 1 still gives 8, and radius 0
            // gives none.
            Assert.Equal(44, VillageTierMath.RingCount(27.5f, 4f));
            Assert.Equal(8, VillageTierMath.RingCount(1f, 4f));
            Assert.Equal(0, VillageTierMath.RingCount(0f, 4f));

            // AngleGap is the short way round: 10 and 350 are 20 apart, and -90 and 90 are 180
            // apart.
            Assert.Equal(20f, VillageTierMath.AngleGap(10f, 350f), 4);
            Assert.Equal(180f, VillageTierMath.AngleGap(-90f, 90f), 4);

            // At radius 27.5 the gate opening at 180 covers 165 but not 160. The spots near the
            // diagonals at 50 and 320 are skipped too, while 0 and 90 are kept.
            Assert.True(VillageTierMath.RingSkips(180f, 27.5f, 4f));
            Assert.True(VillageTierMath.RingSkips(165f, 27.5f, 4f));
            Assert.False(VillageTierMath.RingSkips(160f, 27.5f, 4f));
            Assert.True(VillageTierMath.RingSkips(50f, 27.5f, 4f));
            Assert.True(VillageTierMath.RingSkips(320f, 27.5f, 4f));
            Assert.False(VillageTierMath.RingSkips(0f, 27.5f, 4f));
            Assert.False(VillageTierMath.RingSkips(90f, 27.5f, 4f));
            // At radius 5, even 100 degrees is skipped.
            Assert.True(VillageTierMath.RingSkips(100f, 5f, 0.1f));
        }
    }
}
