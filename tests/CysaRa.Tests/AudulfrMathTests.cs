// Tests of AudulfrMath: Auðúlfr's stages, toll payout, prize pity, blows and the road he charges down.
using CysaRa.Content;
using UnityEngine;
using Xunit;

namespace CysaRa.Tests
{
    public class AudulfrMathTests
    {
        [Fact]
        public void StagesFollowHealthAndTheThirdNeverBeginsAboveTheSecond()
        {
            // Stage takes health and two thresholds. At 100 it is stage 1. A health equal to a
            // threshold already counts as the next stage: 65 gives 2 and 30 gives 3.
            Assert.Equal(1, AudulfrMath.Stage(100f, 65, 30));
            Assert.Equal(2, AudulfrMath.Stage(65f, 65, 30));
            Assert.Equal(3, AudulfrMath.Stage(30f, 65, 30));
            // Crossed thresholds: the third stage starts where the second does.
            Assert.Equal(1, AudulfrMath.Stage(50f, 40, 60));
            Assert.Equal(3, AudulfrMath.Stage(35f, 40, 60));
            // Thresholds out of 5..95 are held inside it.
            Assert.Equal(1, AudulfrMath.Stage(96f, 100, 0));
            Assert.Equal(2, AudulfrMath.Stage(6f, 100, 0));
            Assert.Equal(3, AudulfrMath.Stage(5f, 100, 0));
        }

        [Fact]
        public void PayoutAddsInterestWithinItsLimitsAndStacksRoundUp()
        {
            // 150 with 50% interest gives 150 + 75 = 225. Amounts of 0 or below pay 0.
            Assert.Equal(225, AudulfrMath.Payout(150, 50));
            Assert.Equal(0, AudulfrMath.Payout(0, 50));
            Assert.Equal(0, AudulfrMath.Payout(-20, 50));
            // Negative interest counts as none, so 40 stays 40.
            Assert.Equal(40, AudulfrMath.Payout(40, -25));
            // Interest is held to 1000%: 10 + 10 × 10 = 110. The payout itself is held to 100000,
            // even from int.MaxValue.
            Assert.Equal(110, AudulfrMath.Payout(10, 5000));
            Assert.Equal(100000, AudulfrMath.Payout(int.MaxValue, 1000));

            // Counts round up as if stacks hold 999: 999 → 1, 1000 → 2, 2500 → 3.
            Assert.Equal(0, AudulfrMath.Stacks(0));
            Assert.Equal(1, AudulfrMath.Stacks(1));
            Assert.Equal(1, AudulfrMath.Stacks(999));
            Assert.Equal(2, AudulfrMath.Stacks(1000));
            Assert.Equal(3, AudulfrMath.Stacks(2500));
        }

        [Fact]
        public void TheFourthDryRollIsSureButAnOwnerRollsAtAQuarterWithNoPity()
        {
            // Won takes a roll, a chance, a dry count and an owner flag. A roll under the chance
            // wins: 0.1 < 0.2. After three dry rolls the fourth wins even at 0.99, and a chance of
            // 5 always wins.
            Assert.True(AudulfrMath.Won(0.1f, 0.2f, 0, false));
            Assert.False(AudulfrMath.Won(0.99f, 0.2f, 2, false));
            Assert.True(AudulfrMath.Won(0.99f, 0.2f, 3, false));
            Assert.True(AudulfrMath.Won(0.99f, 5f, 0, false));
            // An owner rolls at a quarter of the chance, 0.2 / 4 = 0.05. So 0.04 wins, and 0.1
            // still loses after three dry rolls.
            Assert.True(AudulfrMath.Won(0.04f, 0.2f, 0, true));
            Assert.False(AudulfrMath.Won(0.1f, 0.2f, 3, true));

            // Left counts the rolls until the sure one: 4 from none dry. Negative counts are
            // treated as 0, and from 3 dry onward there is 1 left.
            Assert.Equal(4, AudulfrMath.Left(0));
            Assert.Equal(4, AudulfrMath.Left(-2));
            Assert.Equal(1, AudulfrMath.Left(3));
            Assert.Equal(1, AudulfrMath.Left(10));
        }

        [Fact]
        public void BlowsGrowByStageAndTheSwordSplitsItsThrust()
        {
            // Each stage multiplies by the growth: 10, 15, then 22.5. Stages are held to 1..3, so
            // 9 acts as 3 and 0 as 1.
            Assert.Equal(10f, AudulfrMath.Hit(10f, 1.5f, 1), 3);
            Assert.Equal(15f, AudulfrMath.Hit(10f, 1.5f, 2), 3);
            Assert.Equal(22.5f, AudulfrMath.Hit(10f, 1.5f, 3), 3);
            Assert.Equal(22.5f, AudulfrMath.Hit(10f, 1.5f, 9), 3);
            Assert.Equal(10f, AudulfrMath.Hit(10f, 1.5f, 0), 3);
            // Growth is held to 1..3: 8 acts as 3, giving 10 × 3² = 90, and 0.5 acts as 1, giving
            // 10.
            Assert.Equal(90f, AudulfrMath.Hit(10f, 8f, 3), 3);
            Assert.Equal(10f, AudulfrMath.Hit(10f, 0.5f, 3), 3);

            // Of 100, 90 is dealt: 15% spirit (13.5) and 85% slash (76.5). A negative thrust deals
            // nothing.
            HitData.DamageTypes blade = AudulfrMath.Blade(100f);
            Assert.Equal(13.5f, blade.m_spirit, 3);
            Assert.Equal(76.5f, blade.m_slash, 3);
            HitData.DamageTypes none = AudulfrMath.Blade(-10f);
            Assert.Equal(0f, none.m_spirit + none.m_slash, 3);

            // Near gives 2.2 at 3 and is held between 1.6 and 4. Keep is 0.8 times its input (2 →
            // 1.6), with 0 below zero.
            Assert.Equal(2.2f, AudulfrMath.Near(3f), 3);
            Assert.Equal(1.6f, AudulfrMath.Near(1f), 3);
            Assert.Equal(4f, AudulfrMath.Near(10f), 3);
            Assert.Equal(1.6f, AudulfrMath.Keep(2f), 3);
            Assert.Equal(0f, AudulfrMath.Keep(-1f), 3);

            // Coins is 2 × stage + 1, with the stage held to 1..3: 0 acts as 1 (3 coins) and 8 as
            // 3 (7 coins).
            Assert.Equal(3, AudulfrMath.Coins(1));
            Assert.Equal(5, AudulfrMath.Coins(2));
            Assert.Equal(7, AudulfrMath.Coins(3));
            Assert.Equal(3, AudulfrMath.Coins(0));
            Assert.Equal(7, AudulfrMath.Coins(8));
        }

        [Fact]
        public void TheRoadAxisIsTheSpokeWithItsOppositeAndNeighbours()
        {
            bool[] paved = new bool[16];
            // An all-false ring, null, or a ring not 16 long has no axis and gives -1.
            Assert.Equal(-1, AudulfrMath.Axis(paved));
            Assert.Equal(-1, AudulfrMath.Axis(null));
            Assert.Equal(-1, AudulfrMath.Axis(new[] { true }));

            // Spoke 4, its opposite 12, and its neighbour 3 are paved, so 4 is named.
            paved[4] = true;
            paved[12] = true;
            paved[3] = true;
            Assert.Equal(4, AudulfrMath.Axis(paved));

            // A road seen on one side only still names the spoke in the first half.
            bool[] oneSide = new bool[16];
            oneSide[12] = true;
            Assert.Equal(4, AudulfrMath.Axis(oneSide));

            // Two equal roads: the earlier spoke is kept.
            bool[] two = new bool[16];
            // Spokes 0/8 and 2/10 each hold a road with its opposite. They tie, and the lower
            // index, 0, wins.
            two[0] = two[8] = two[2] = two[10] = true;
            Assert.Equal(0, AudulfrMath.Axis(two));
        }

        [Fact]
        public void SpokesStartAtPlusZAndTurnTowardPlusX()
        {
            // Spoke 0 of 16 points to +z. Spoke 4 is a quarter turn, pointing to +x. A count of 0
            // still gives +z.
            Vector3 north = AudulfrMath.Spoke(0, 16);
            Assert.Equal(1f, north.z, 4);
            Vector3 east = AudulfrMath.Spoke(4, 16);
            Assert.Equal(1f, east.x, 4);
            Assert.Equal(0f, east.z, 4);
            Vector3 lone = AudulfrMath.Spoke(1, 0);
            Assert.Equal(1f, lone.z, 4);
        }

        [Fact]
        public void TheChargeKeepsToTheRoadOnlyWhenTheTargetLiesAlongIt()
        {
            Vector3 road = new Vector3(1f, 0f, 0f);
            // A target behind: the road is turned to face it.
            Vector3 back = AudulfrMath.Along(road, Vector3.zero, new Vector3(-10f, 0f, 1f));
            Assert.Equal(-1f, back.x, 4);
            Assert.Equal(0f, back.z, 4);
            // A target across the road: straight at it.
            Vector3 across = AudulfrMath.Along(road, Vector3.zero, new Vector3(1f, 0f, 10f));
            Assert.True(Vector3.Angle(across, new Vector3(1f, 0f, 10f)) < 0.5f);
            // No chord: the road alone, flattened; neither: forward.
            Vector3 still = AudulfrMath.Along(new Vector3(0f, 5f, 3f), Vector3.one, Vector3.one);
            Assert.Equal(1f, still.z, 4);
            Assert.Equal(Vector3.forward, AudulfrMath.Along(Vector3.zero, Vector3.one, Vector3.one));
            // No road: the chord.
            Vector3 chord = AudulfrMath.Along(Vector3.up, Vector3.zero, new Vector3(0f, 0f, -4f));
            Assert.Equal(-1f, chord.z, 4);
        }

        [Fact]
        public void DistanceOffTheChargeLineIsFlatAndHeldToTheSegment()
        {
            Vector3 end = new Vector3(10f, 0f, 0f);
            // Height is ignored, so (5, 7, 5) is 5 from the x axis. Points past either end measure
            // to that end: (14, 0, 3) is 4 and 3 from (10, 0, 0), which is 5. A zero-length
            // segment measures to its point.
            Assert.Equal(5f, AudulfrMath.Off(new Vector3(5f, 7f, 5f), Vector3.zero, end), 3);
            Assert.Equal(5f, AudulfrMath.Off(new Vector3(14f, 0f, 3f), Vector3.zero, end), 3);
            Assert.Equal(5f, AudulfrMath.Off(new Vector3(-3f, 0f, -4f), Vector3.zero, end), 3);
            Assert.Equal(5f, AudulfrMath.Off(new Vector3(3f, 0f, 4f), Vector3.zero, Vector3.zero), 3);
        }
    }
}
