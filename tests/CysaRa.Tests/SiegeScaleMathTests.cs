// Tests of SiegeScaleMath: the realm's threat score and tier, how each tier scales a raid, and the envy, tribute and raid weights of the folk.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// These facts build the threat score from its parts, turn it into a tier, and check the raid,
    /// envy, tribute and pick helpers that use it.
    /// </summary>
    public class SiegeScaleMathTests
    {
        [Fact]
        public void OnlyListedValuablesAndBossTrophiesCount()
        {
            // Only listed item names have value; an unlisted name and null give 0. MaterialWeight
            // gives 4 for 5 and drops to 1 for 99.
            Assert.Equal(30, SiegeScaleMath.ValueOf("SilverNecklace"));
            Assert.Equal(0, SiegeScaleMath.ValueOf("coins"));
            Assert.Equal(0, SiegeScaleMath.ValueOf(null));
            Assert.True(SiegeScaleMath.IsBossTrophy("TrophyFader"));
            Assert.False(SiegeScaleMath.IsBossTrophy("TrophyDeer"));
            Assert.False(SiegeScaleMath.IsBossTrophy(null));
            Assert.Equal(4f, SiegeScaleMath.MaterialWeight(5));
            Assert.Equal(1f, SiegeScaleMath.MaterialWeight(99));
        }

        [Fact]
        public void EachPartOfTheScoreGrowsWithinItsCap()
        {
            // WealthPart gives 15 for 1800, 0 for a negative value and caps at 35. SizePart gives
            // 7 for 450 and caps at 20.
            Assert.Equal(15f, SiegeScaleMath.WealthPart(1800f), 3);
            Assert.Equal(0f, SiegeScaleMath.WealthPart(-50f));
            Assert.Equal(35f, SiegeScaleMath.WealthPart(1e9f));
            Assert.Equal(7f, SiegeScaleMath.SizePart(450f), 3);
            Assert.Equal(20f, SiegeScaleMath.SizePart(1e9f));
            // ProgressPart gives 13 for (3,2,10), caps at 25 and treats negatives as 0.
            Assert.Equal(13f, SiegeScaleMath.ProgressPart(3, 2, 10), 3);
            Assert.Equal(25f, SiegeScaleMath.ProgressPart(99, 99, 99));
            Assert.Equal(0f, SiegeScaleMath.ProgressPart(-1, -1, -1));
            // The second fame value adds 2 each, so 90 with 3 gives 5 + 6 = 11.
            Assert.Equal(5f, SiegeScaleMath.FamePart(90, 0), 3);
            Assert.Equal(11f, SiegeScaleMath.FamePart(90, 3), 3);
            Assert.Equal(0f, SiegeScaleMath.FamePart(-10, -1));
            // UsersPart gives 0 for one user or for zero users, 6 for three and caps at 10.
            Assert.Equal(0f, SiegeScaleMath.UsersPart(1));
            Assert.Equal(6f, SiegeScaleMath.UsersPart(3));
            Assert.Equal(10f, SiegeScaleMath.UsersPart(9));
            Assert.Equal(0f, SiegeScaleMath.UsersPart(0));

            // The parts add up: 15 + 7 + 13 + 5 + 0 from the values above gives 40. Huge inputs
            // clamp the score to 100.
            Assert.Equal(0, SiegeScaleMath.Score(0f, 0f, 0, 0, 0, 0, 0, 1));
            Assert.Equal(40, SiegeScaleMath.Score(1800f, 450f, 3, 2, 10, 90, 0, 1));
            Assert.Equal(100, SiegeScaleMath.Score(1e9f, 1e9f, 9, 9, 99, 100000, 9, 9));
        }

        [Fact]
        public void TiersFollowTheScoreAndAreCappedByBossesBeaten()
        {
            // Scores below 20 are Quiet, 20 starts Noticed and 45 is Coveted. Large scores reach
            // Infamous, and negative scores stay Quiet.
            Assert.Equal(SiegeScaleMath.Quiet, SiegeScaleMath.TierOf(-5));
            Assert.Equal(SiegeScaleMath.Quiet, SiegeScaleMath.TierOf(19));
            Assert.Equal(SiegeScaleMath.Noticed, SiegeScaleMath.TierOf(20));
            Assert.Equal(SiegeScaleMath.Coveted, SiegeScaleMath.TierOf(45));
            Assert.Equal(SiegeScaleMath.Infamous, SiegeScaleMath.TierOf(500));

            // TierCap rises with the count: 0 (or a negative) gives Noticed, 1 or 2 give Coveted,
            // 3 gives Hunted and 5 gives Infamous. CappedTier takes the lower of the tier and the
            // cap, and a negative tier becomes Quiet.
            Assert.Equal(SiegeScaleMath.Noticed, SiegeScaleMath.TierCap(0));
            Assert.Equal(SiegeScaleMath.Coveted, SiegeScaleMath.TierCap(1));
            Assert.Equal(SiegeScaleMath.Coveted, SiegeScaleMath.TierCap(2));
            Assert.Equal(SiegeScaleMath.Hunted, SiegeScaleMath.TierCap(3));
            Assert.Equal(SiegeScaleMath.Infamous, SiegeScaleMath.TierCap(5));
            Assert.Equal(SiegeScaleMath.Noticed, SiegeScaleMath.TierCap(-3));
            Assert.Equal(SiegeScaleMath.Noticed, SiegeScaleMath.CappedTier(SiegeScaleMath.Infamous, 0));
            Assert.Equal(SiegeScaleMath.Coveted, SiegeScaleMath.CappedTier(SiegeScaleMath.Coveted, 9));
            Assert.Equal(SiegeScaleMath.Quiet, SiegeScaleMath.CappedTier(-2, 9));
        }

        [Fact]
        public void ATierScalesTheRaidByStrengthWithinItsCaps()
        {
            // The third argument caps the result, so 1.5 limits Hunted's 2. Quiet stays at 1, a
            // low cap of 0.2 still gives at least 1, a strength of 0.01 gives 1.1875, and the
            // unknown tier 99 gives 1.75.
            Assert.Equal(2f, SiegeScaleMath.NumbersFor(SiegeScaleMath.Hunted, 2f, 3f), 4);
            Assert.Equal(1.5f, SiegeScaleMath.NumbersFor(SiegeScaleMath.Hunted, 2f, 1.5f), 4);
            Assert.Equal(1f, SiegeScaleMath.NumbersFor(SiegeScaleMath.Quiet, 2f, 3f), 4);
            Assert.Equal(1f, SiegeScaleMath.NumbersFor(SiegeScaleMath.Infamous, 1f, 0.2f), 4);
            Assert.Equal(1.1875f, SiegeScaleMath.NumbersFor(SiegeScaleMath.Infamous, 0.01f, 3f), 4);
            Assert.Equal(1.75f, SiegeScaleMath.NumbersFor(99, 1f, 3f), 4);

            // Infamous gives 2 stars at strength 1 or 2 and 0 at 0.25, while Coveted gives 1 at
            // strength 1.
            Assert.Equal(2, SiegeScaleMath.StarsFor(SiegeScaleMath.Infamous, 1f));
            Assert.Equal(2, SiegeScaleMath.StarsFor(SiegeScaleMath.Infamous, 2f));
            Assert.Equal(0, SiegeScaleMath.StarsFor(SiegeScaleMath.Infamous, 0.25f));
            Assert.Equal(1, SiegeScaleMath.StarsFor(SiegeScaleMath.Coveted, 1f));

            // Infamous gives an escort of 12 at (2,3) and 4 at (1,1), Noticed gives 2 and Quiet
            // gives none. Only Hunted and above get a leader.
            Assert.Equal(12, SiegeScaleMath.EscortFor(SiegeScaleMath.Infamous, 2f, 3f));
            Assert.Equal(4, SiegeScaleMath.EscortFor(SiegeScaleMath.Infamous, 1f, 1f));
            Assert.Equal(2, SiegeScaleMath.EscortFor(SiegeScaleMath.Noticed, 1f, 3f));
            Assert.Equal(0, SiegeScaleMath.EscortFor(SiegeScaleMath.Quiet, 2f, 3f));
            Assert.True(SiegeScaleMath.LeaderFor(SiegeScaleMath.Hunted));
            Assert.False(SiegeScaleMath.LeaderFor(SiegeScaleMath.Coveted));

            // Spawned scales 4 by 1.5 to 6, gives at least 1 and caps at 100.
            Assert.Equal(6, SiegeScaleMath.Spawned(4, 1.5f));
            Assert.Equal(1, SiegeScaleMath.Spawned(0, 1f));
            Assert.Equal(100, SiegeScaleMath.Spawned(90, 3f));
            // RaisedStars adds up to a cap of 3 and never lowers a base that is already higher (5
            // stays 5). A negative raise from 0 still gives 1.
            Assert.Equal(3, SiegeScaleMath.RaisedStars(1, 2));
            Assert.Equal(3, SiegeScaleMath.RaisedStars(2, 5));
            Assert.Equal(5, SiegeScaleMath.RaisedStars(5, 1));
            Assert.Equal(1, SiegeScaleMath.RaisedStars(0, -2));
        }

        [Fact]
        public void EnvyDriftsStandingDownAndWarnsBeforeItTurnsHostile()
        {
            // The flag doubles the threshold from 11200 to 22400. A negative third value floors
            // the threshold at 2000, and 500 tops it at 6000.
            Assert.Equal(11200f, SiegeScaleMath.EnvyThreshold(2, 4, 50, false), 1);
            Assert.Equal(22400f, SiegeScaleMath.EnvyThreshold(2, 4, 50, true), 1);
            Assert.Equal(2000f, SiegeScaleMath.EnvyThreshold(0, 0, -80, false), 1);
            Assert.Equal(6000f, SiegeScaleMath.EnvyThreshold(0, 0, 500, false), 1);

            // A zero threshold or a value equal to it gives no drift. Just over the threshold
            // gives 1, double gives 3 and the drift caps at 4.
            Assert.Equal(0, SiegeScaleMath.EnvyDrift(100f, 0f));
            Assert.Equal(0, SiegeScaleMath.EnvyDrift(100f, 100f));
            Assert.Equal(1, SiegeScaleMath.EnvyDrift(101f, 100f));
            Assert.Equal(3, SiegeScaleMath.EnvyDrift(200f, 100f));
            Assert.Equal(4, SiegeScaleMath.EnvyDrift(1000f, 100f));

            // From -38, a drift of 4 would reach -42. Without the third flag it stops at -39 and
            // sets warn; with the flag it goes through and sets hostile.
            Assert.Equal(-39, SiegeScaleMath.Envied(-38, 4, false, out bool warn, out bool hostile));
            Assert.True(warn);
            Assert.False(hostile);
            Assert.Equal(-42, SiegeScaleMath.Envied(-38, 4, true, out warn, out hostile));
            Assert.False(warn);
            Assert.True(hostile);
            // From -28 both cases reach -32, and only the unflagged call warns.
            Assert.Equal(-32, SiegeScaleMath.Envied(-28, 4, false, out warn, out hostile));
            Assert.True(warn);
            Assert.Equal(-32, SiegeScaleMath.Envied(-28, 4, true, out warn, out hostile));
            Assert.False(warn);
            // Standing floors at -60. A drift of 0 changes nothing, and a drift of 9 still only
            // lowers 10 to 6.
            Assert.Equal(-60, SiegeScaleMath.Envied(-58, 4, true, out warn, out hostile));
            Assert.Equal(-60, SiegeScaleMath.Envied(-60, 4, true, out warn, out hostile));
            Assert.Equal(10, SiegeScaleMath.Envied(10, 0, false, out warn, out hostile));
            Assert.Equal(6, SiegeScaleMath.Envied(10, 9, false, out warn, out hostile));
        }

        [Fact]
        public void TributeRaisesStandingTwiceADayUpToItsTop()
        {
            // With a count of 0, 7 rises to 10 and 12 stays at 12, so tribute never lowers
            // standing. With a count of 1, 0 rises to 5, and with a count of 2 nothing is added.
            Assert.Equal(10, SiegeScaleMath.Tribute(7, 0));
            Assert.Equal(5, SiegeScaleMath.Tribute(0, 1));
            Assert.Equal(0, SiegeScaleMath.Tribute(0, 2));
            Assert.Equal(12, SiegeScaleMath.Tribute(12, 0));
        }

        [Fact]
        public void RaidersArePickedByWeightFromHostileNearbyEnviousFolk()
        {
            // A standing of -40 nearby with the last flag set weighs 8. Setting the second flag or
            // a standing of 40 gives 0. Standing 10 at 2000 gives 1, and standing 0 at 1000 gives
            // 2.
            Assert.Equal(8f, SiegeScaleMath.RaidWeight(-40, false, 500f, true));
            Assert.Equal(0f, SiegeScaleMath.RaidWeight(-40, true, 500f, true));
            Assert.Equal(0f, SiegeScaleMath.RaidWeight(40, false, 500f, true));
            Assert.Equal(1f, SiegeScaleMath.RaidWeight(10, false, 2000f, false));
            Assert.Equal(2f, SiegeScaleMath.RaidWeight(0, false, 1000f, false));

            // The roll is scaled over the total weight: 0.5 of 4 lands past the first weight of 1.
            // Rolls of -1 and 1 clamp to the first and last slots. Negative weights are skipped,
            // and all-zero weights or null give -1.
            Assert.Equal(1, SiegeScaleMath.Pick(new[] { 1f, 3f }, 0.5f));
            Assert.Equal(0, SiegeScaleMath.Pick(new[] { 1f, 3f }, -1f));
            Assert.Equal(1, SiegeScaleMath.Pick(new[] { 1f, 3f }, 1f));
            Assert.Equal(1, SiegeScaleMath.Pick(new[] { -5f, 2f }, 0f));
            Assert.Equal(-1, SiegeScaleMath.Pick(new[] { 0f, 0f }, 0.5f));
            Assert.Equal(-1, SiegeScaleMath.Pick(null, 0.5f));
        }
    }
}
