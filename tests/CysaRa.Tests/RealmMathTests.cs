// Tests of RealmMath: realm names and jarls, how clans split into realms, the war and truce cycle, standing bands and favour.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class RealmMathTests
    {
        [Fact]
        public void NamesAreTheSameForAWorldAndSkipTakenOnes()
        {
            // The same seed and index always give the same name, made of one entry from Starts and
            // one from Ends.
            string first = RealmMath.NameOf(1234, 0, null);
            Assert.Equal(first, RealmMath.NameOf(1234, 0, null));
            Assert.Contains(RealmMath.Starts, start => first.StartsWith(start));
            Assert.Contains(RealmMath.Ends, end => first.EndsWith(end));

            // A taken test that rejects the first name forces a different name.
            string second = RealmMath.NameOf(1234, 0, name => name == first);
            Assert.NotEqual(first, second);

            // When the taken test rejects every name, seed 1234 at index 17 gives "Ulfheim".
            Assert.Equal("Ulfheim", RealmMath.NameOf(1234, 17, name => true));

            // JarlOf is repeatable. The given name comes from Jarls, and a name at an odd position
            // there ends in "sdottir" while one at an even position ends in "sson".
            string jarl = RealmMath.JarlOf(1234, 2);
            Assert.Equal(jarl, RealmMath.JarlOf(1234, 2));
            int given = System.Array.IndexOf(RealmMath.Jarls, jarl.Split(' ')[0]);
            Assert.True(given >= 0);
            Assert.EndsWith(given % 2 == 1 ? "sdottir" : "sson", jarl);
        }

        [Fact]
        public void ClansSplitIntoAboutOneRealmPerSixVillagesWithinTheirLimit()
        {
            // No villages give no realm, 8 villages give one and 9 give two. The same 40 villages
            // give 2 with a first argument of 3 and 4 with a first argument of 1.
            Assert.Equal(0, RealmMath.RealmsFor(1, 0));
            Assert.Equal(1, RealmMath.RealmsFor(2, 1));
            Assert.Equal(1, RealmMath.RealmsFor(2, 8));
            Assert.Equal(2, RealmMath.RealmsFor(2, 9));
            Assert.Equal(2, RealmMath.RealmsFor(3, 40));
            Assert.Equal(4, RealmMath.RealmsFor(1, 40));
        }

        [Fact]
        public void HostileClansBeginInAFeudThatNeverCycles()
        {
            // Equal clans start at Peace. The pair (1, 2) starts in a Feud that never cycles, and
            // (1, 4) starts at Peace and does cycle.
            Assert.Equal(RealmMath.Peace, RealmMath.BaseState(3, 3));
            Assert.Equal(RealmMath.Feud, RealmMath.BaseState(1, 2));
            Assert.Equal(RealmMath.Peace, RealmMath.BaseState(1, 4));
            Assert.False(RealmMath.Cycles(1, 2));
            Assert.True(RealmMath.Cycles(1, 4));
            // Feud counts as fighting and Truce does not.
            Assert.True(RealmMath.Fighting(RealmMath.Feud));
            Assert.False(RealmMath.Fighting(RealmMath.Truce));
        }

        [Fact]
        public void WarChanceGrowsWithBordersUntilCappedOrEitherSideIsAtItsLimit()
        {
            // No borders give no chance, one border gives 9, and 20 borders are held at 24. A
            // second or third argument of 2 blocks war.
            Assert.Equal(0, RealmMath.WarChance(0, 0, 0));
            Assert.Equal(9, RealmMath.WarChance(1, 0, 1));
            Assert.Equal(24, RealmMath.WarChance(20, 0, 0));
            Assert.Equal(0, RealmMath.WarChance(3, 2, 0));
            Assert.Equal(0, RealmMath.WarChance(3, 0, 2));
        }

        [Fact]
        public void WarsEndInATruceThatTurnsToPeaceAndPeaceTurnsToWarOnlyAfterItsDays()
        {
            int until;
            // After 2 days a War holds and the out value is −1.
            Assert.Equal(RealmMath.War, RealmMath.Next(RealmMath.War, 2, 0, 10, 0, out until));
            Assert.Equal(-1, until);
            // With a fifth argument of 2, War turns to Truce after only 1 day, and the out value
            // is TruceDays.
            Assert.Equal(RealmMath.Truce, RealmMath.Next(RealmMath.War, 1, 99, 10, 2, out until));
            Assert.Equal(RealmMath.TruceDays, until);
            // After 4 days, a third argument of 19 ends the War and 20 keeps it. After 8 days it
            // ends whatever the third argument.
            Assert.Equal(RealmMath.Truce, RealmMath.Next(RealmMath.War, 4, 19, 10, 0, out until));
            Assert.Equal(RealmMath.War, RealmMath.Next(RealmMath.War, 4, 20, 10, 0, out until));
            Assert.Equal(RealmMath.Truce, RealmMath.Next(RealmMath.War, 8, 99, 10, 0, out until));

            // A Truce holds through 2 days and becomes Peace on day 3.
            Assert.Equal(RealmMath.Truce, RealmMath.Next(RealmMath.Truce, 2, 0, 10, 0, out until));
            Assert.Equal(RealmMath.Peace, RealmMath.Next(RealmMath.Truce, 3, 0, 10, 0, out until));

            // Peace holds through 2 days. On day 3, a third argument of 9, below the fourth
            // argument of 10, brings War and 10 does not. A fourth argument of 0 never does.
            Assert.Equal(RealmMath.Peace, RealmMath.Next(RealmMath.Peace, 2, 0, 10, 0, out until));
            Assert.Equal(RealmMath.War, RealmMath.Next(RealmMath.Peace, 3, 9, 10, 0, out until));
            Assert.Equal(RealmMath.Peace, RealmMath.Next(RealmMath.Peace, 3, 10, 10, 0, out until));
            Assert.Equal(RealmMath.Peace, RealmMath.Next(RealmMath.Peace, 30, 0, 0, 0, out until));

            // A Feud stays a Feud whatever the other arguments are.
            Assert.Equal(RealmMath.Feud, RealmMath.Next(RealmMath.Feud, 30, 0, 25, 5, out until));
        }

        [Fact]
        public void StandingBandsShiftPricesBothWays()
        {
            // Band edges pinned here: −50 is tier 0, −49 and −15 are tier 1, 24 is tier 2, 25 up
            // to 59 is tier 3, and 60 is tier 4.
            Assert.Equal(0, RealmMath.Tier(-50));
            Assert.Equal(1, RealmMath.Tier(-49));
            Assert.Equal(1, RealmMath.Tier(-15));
            Assert.Equal(2, RealmMath.Tier(24));
            Assert.Equal(3, RealmMath.Tier(25));
            Assert.Equal(3, RealmMath.Tier(59));
            Assert.Equal(4, RealmMath.Tier(60));

            // Buy and sell shifts move opposite ways: −20 gives +0.1 and −0.1, 30 gives −0.05 and
            // +0.05, 80 gives −0.1 to buy, and −80 and 0 give 0.
            Assert.Equal(0.1f, RealmMath.BuyShift(-20));
            Assert.Equal(-0.1f, RealmMath.SellShift(-20));
            Assert.Equal(-0.05f, RealmMath.BuyShift(30));
            Assert.Equal(0.05f, RealmMath.SellShift(30));
            Assert.Equal(-0.1f, RealmMath.BuyShift(80));
            Assert.Equal(0f, RealmMath.BuyShift(-80));
            Assert.Equal(0f, RealmMath.SellShift(0));
        }

        [Fact]
        public void StandingAndFavourStayInTheirBoundsAndFavourFadesTowardNothing()
        {
            // 30 + 12.6 rounds to 43, and the sum is kept within −100 to 100.
            Assert.Equal(43, RealmMath.Standing(30, 12.6f));
            Assert.Equal(100, RealmMath.Standing(90, 40f));
            Assert.Equal(-100, RealmMath.Standing(-50, -90f));

            // Favour gains stop at 60 (50 + 30 gives 60) and losses at −100. 10 + 5 is simply 15.
            Assert.Equal(60f, RealmMath.AddFavour(50f, 30f));
            Assert.Equal(-100f, RealmMath.AddFavour(-80f, -30f));
            Assert.Equal(15f, RealmMath.AddFavour(10f, 5f));

            // Fade takes 10 down to 9.5 and −10 up to −9. Small values such as 0.3 and −0.4 drop
            // to 0.
            Assert.Equal(9.5f, RealmMath.Fade(10f));
            Assert.Equal(0f, RealmMath.Fade(0.3f));
            Assert.Equal(-9f, RealmMath.Fade(-10f));
            Assert.Equal(0f, RealmMath.Fade(-0.4f));
        }

        [Fact]
        public void BattleSizeGrowsWithLevelAndTierWithinTwoToSeven()
        {
            // BattleSize gives 7 for level 5 and tier 3, and 4 for level 2 and tier 1. It is held
            // at 2 from below and at 7 from above.
            Assert.Equal(7, RealmMath.BattleSize(5, 3));
            Assert.Equal(4, RealmMath.BattleSize(2, 1));
            Assert.Equal(2, RealmMath.BattleSize(0, -3));
            Assert.Equal(7, RealmMath.BattleSize(20, 4));
        }
    }
}
