// Tests of DiplomacyMath: treaty days, trade prices, how willing a faction is, and the saved bond line.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each fact calls DiplomacyMath's static helpers, building fresh Bond and Situation objects
    /// each time.
    /// </summary>
    public class DiplomacyMathTests
    {
        [Fact]
        public void ATreatyHoldsThroughItsLastDayAndWarOverridesPeace()
        {
            // Active(until, day) holds through the last day itself and never for -1; DaysLeft
            // counts today, so an end of 12 on day 10 leaves 3, and a past end leaves 0.
            Assert.False(DiplomacyMath.Active(-1, 0));
            Assert.True(DiplomacyMath.Active(12, 12));
            Assert.False(DiplomacyMath.Active(12, 13));
            Assert.Equal(3, DiplomacyMath.DaysLeft(12, 10));
            Assert.Equal(0, DiplomacyMath.DaysLeft(5, 10));

            // Pact, alliance and trade all last through day 10, so on day 5 the buy scale is 0.20
            // and the sell scale 0.15.
            var bond = new DiplomacyMath.Bond { PactUntil = 10, AllyUntil = 10, TradeUntil = 10 };
            Assert.True(DiplomacyMath.Peace(bond, 5));
            Assert.True(DiplomacyMath.Allied(bond, 5));
            Assert.Equal(0.20f, DiplomacyMath.BuyScale(bond, 5), 4);
            Assert.Equal(0.15f, DiplomacyMath.SellScale(bond, 5), 4);
            // A war running to day 6 cancels peace, alliance, trade and the buy scale on day 5,
            // even though those bonds last longer; by day 7 peace returns.
            bond.WarUntil = 6;
            Assert.True(DiplomacyMath.AtWar(bond, 5));
            Assert.False(DiplomacyMath.Peace(bond, 5));
            Assert.False(DiplomacyMath.Allied(bond, 5));
            Assert.False(DiplomacyMath.Trading(bond, 5));
            Assert.Equal(0f, DiplomacyMath.BuyScale(bond, 5));
            Assert.True(DiplomacyMath.Peace(bond, 7));
            // A null bond is never at peace.
            Assert.False(DiplomacyMath.Peace(null, 5));
        }

        [Fact]
        public void ProposalsCostsAndDemandsFollowTheirTables()
        {
            // A demand counts as a proposal, but a gift or a declaration of war does not.
            Assert.True(DiplomacyMath.Proposal(DiplomacyMath.Demand));
            Assert.False(DiplomacyMath.Proposal(DiplomacyMath.Gift));
            Assert.False(DiplomacyMath.Proposal(DiplomacyMath.War));
            Assert.Equal(600, DiplomacyMath.Cost(DiplomacyMath.Alliance));
            Assert.Equal(0, DiplomacyMath.Cost(DiplomacyMath.War));
            Assert.Equal(5, DiplomacyMath.Days(DiplomacyMath.War));
            Assert.Equal(0, DiplomacyMath.Days(DiplomacyMath.Gift));
            // DemandCoins is 50 plus 1.25 per point, with points held to 0..100: -40 gives 50, 60
            // gives 125, and both 100 and 5000 give 175.
            Assert.Equal(50, DiplomacyMath.DemandCoins(-40));
            Assert.Equal(125, DiplomacyMath.DemandCoins(60));
            Assert.Equal(175, DiplomacyMath.DemandCoins(100));
            Assert.Equal(175, DiplomacyMath.DemandCoins(5000));
        }

        [Fact]
        public void WillingnessListsItsReasonsAndDecidesAcceptance()
        {
            // Both lists start with a stale 99 to show that Willingness clears them before
            // filling.
            var codes = new List<int> { 99 };
            var values = new List<int> { 99 };
            // A null situation scores -100 and a gift scores 100, and neither records any reasons.
            Assert.Equal(-100, DiplomacyMath.Willingness(DiplomacyMath.Trade, null, codes, values));
            Assert.Empty(codes);
            Assert.Equal(100, DiplomacyMath.Willingness(DiplomacyMath.Gift, new DiplomacyMath.Situation(), codes, values));
            Assert.Empty(values);

            // A plain trade scores its base of 10 with the base as its only reason, and 10 is
            // enough to accept.
            int trade = DiplomacyMath.Willingness(DiplomacyMath.Trade, new DiplomacyMath.Situation(), codes, values);
            Assert.Equal(10, trade);
            Assert.Equal(new[] { DiplomacyMath.WhyBase }, codes);
            Assert.True(DiplomacyMath.Accepts(trade));

            int refused = DiplomacyMath.Willingness(DiplomacyMath.Demand, new DiplomacyMath.Situation(), null, null);
            Assert.False(DiplomacyMath.Accepts(refused));

            // A demand's base of -40 is raised by 30 for fame 90 and by 23 for a share of 0.5,
            // giving 13; codes and values line up entry by entry.
            var weakAndFamous = new DiplomacyMath.Situation { Fame = 90, Share = 0.5f };
            int demand = DiplomacyMath.Willingness(DiplomacyMath.Demand, weakAndFamous, codes, values);
            Assert.Equal(13, demand);
            Assert.Equal(new[] { DiplomacyMath.WhyBase, DiplomacyMath.WhyFame, DiplomacyMath.WhyWeak }, codes);
            Assert.Equal(new[] { -40, 30, 23 }, values);

            // Half points round away from zero.
            Assert.Equal(13, DiplomacyMath.Willingness(DiplomacyMath.Trade, new DiplomacyMath.Situation { Standing = 5 }, null, null));
        }

        [Fact]
        public void SwornBondsPressureAndBetrayalsMoveTheScoreWithinItsBounds()
        {
            // A pact starts at -5 and being sworn adds 30; pressure of 2 takes a help request to
            // -4; two foe pacts move a demand from -40 to -30.
            Assert.Equal(-5, DiplomacyMath.Willingness(DiplomacyMath.Pact, new DiplomacyMath.Situation(), null, null));
            Assert.Equal(25, DiplomacyMath.Willingness(DiplomacyMath.Pact, new DiplomacyMath.Situation { Sworn = true }, null, null));
            Assert.Equal(-4, DiplomacyMath.Willingness(DiplomacyMath.Help, new DiplomacyMath.Situation { Pressed = 2 }, null, null));
            Assert.Equal(-30, DiplomacyMath.Willingness(DiplomacyMath.Demand, new DiplomacyMath.Situation { FoePacts = 2 }, null, null));
            // Stacking every penalty pins the score at -100, and stacking every bonus pins it at
            // 100.
            var hated = new DiplomacyMath.Situation { SwornFoe = true, Broken = 5, FoeAlliances = 3, Envy = 1f, Raids = 1f };
            Assert.Equal(-100, DiplomacyMath.Willingness(DiplomacyMath.Alliance, hated, null, null));
            var loved = new DiplomacyMath.Situation { Sworn = true, Standing = 100, Fame = 1000, Pressed = 9, Share = 0f };
            Assert.Equal(100, DiplomacyMath.Willingness(DiplomacyMath.Pact, loved, null, null));
        }

        [Fact]
        public void EnvyShareAndPowerAreMeasuredAgainstTheirLines()
        {
            // EnvyPart is how far the first value passes the line, as a fraction of the line: 150
            // against 100 gives 0.5, capped at 1, and it is 0 below the line or with a zero line.
            Assert.Equal(0.5f, DiplomacyMath.EnvyPart(150f, 100f), 4);
            Assert.Equal(1f, DiplomacyMath.EnvyPart(300f, 100f));
            Assert.Equal(0f, DiplomacyMath.EnvyPart(80f, 100f));
            Assert.Equal(0f, DiplomacyMath.EnvyPart(150f, 0f));
            // Share is the first value over the second, capped at 1, and a zero total counts as a
            // full share.
            Assert.Equal(0.5f, DiplomacyMath.Share(4f, 8f), 4);
            Assert.Equal(1f, DiplomacyMath.Share(4f, 0f));
            Assert.Equal(1f, DiplomacyMath.Share(10f, 8f));
            // Negative counts give a power of 0.
            Assert.Equal(13f, DiplomacyMath.Power(3, 4, true));
            Assert.Equal(0f, DiplomacyMath.Power(-2, -1, false));
        }

        [Fact]
        public void ABondLineReadsBackAndDamagedFieldsFallBack()
        {
            var bond = new DiplomacyMath.Bond { TradeUntil = 4, PactUntil = 7, AllyUntil = -1, WarUntil = 12, Broken = 2 };
            // Ledger is indexed by reason and Ready by proposal kind, and both arrays must survive
            // the round trip.
            bond.Ledger[DiplomacyMath.ReasonTribute] = -15;
            bond.Ready[DiplomacyMath.Gift] = 9;
            string line = DiplomacyMath.Write("world:42", 3, bond);

            // Fields after the last known one, such as the trailing |extra, are ignored.
            Assert.True(DiplomacyMath.Read(line + "|extra", out string key, out int faction, out DiplomacyMath.Bond back));
            Assert.Equal("world:42", key);
            Assert.Equal(3, faction);
            Assert.Equal(new[] { 4, 7, -1, 12, 2 }, new[] { back.TradeUntil, back.PactUntil, back.AllyUntil, back.WarUntil, back.Broken });
            Assert.Equal(bond.Ledger, back.Ledger);
            Assert.Equal(bond.Ready, back.Ready);

            Assert.False(DiplomacyMath.Read(null, out key, out faction, out back));
            // Replacing the first character breaks the leading tag, so the read fails.
            Assert.False(DiplomacyMath.Read("x" + line.Substring(1), out key, out faction, out back));
            // An empty key, a non-numeric faction, or too few fields also make the read fail.
            Assert.False(DiplomacyMath.Read("b||1|1|1|1|1|0||", out key, out faction, out back));
            Assert.False(DiplomacyMath.Read("b|k|one|1|1|1|1|0||", out key, out faction, out back));
            Assert.False(DiplomacyMath.Read("b|k|1|1|1", out key, out faction, out back));

            // This line holds tag b, key k and faction 1, then the trade, pact, ally and war ends,
            // the broken count, the ledger and the ready days; bad values in these later fields
            // fall back instead of failing the read.
            Assert.True(DiplomacyMath.Read("b|k|1|zz|5|5|5|500|1;2|", out key, out faction, out back));
            // The unreadable trade end becomes -1, and a broken count of 500 is capped at 99.
            Assert.Equal(-1, back.TradeUntil);
            Assert.Equal(99, back.Broken);
            // A short ledger is padded with zeros to eight reasons, and an empty ready field
            // leaves every kind at -1.
            Assert.Equal(new[] { 1, 2, 0, 0, 0, 0, 0, 0 }, back.Ledger);
            Assert.All(back.Ready, ready => Assert.Equal(-1, ready));
        }

        [Fact]
        public void ABondIsWorthKeepingWhileAnythingInItStillCounts()
        {
            // A bond is worth keeping while an end or ready day is today or later, a ledger entry
            // is set, or a break is recorded; a null bond never is.
            Assert.False(DiplomacyMath.Worth(null, 5));
            var bond = new DiplomacyMath.Bond { TradeUntil = 4 };
            Assert.False(DiplomacyMath.Worth(bond, 5));
            Assert.True(DiplomacyMath.Worth(bond, 4));
            bond.Ready[DiplomacyMath.Help] = 4;
            Assert.False(DiplomacyMath.Worth(bond, 5));
            bond.Ready[DiplomacyMath.Help] = 5;
            Assert.True(DiplomacyMath.Worth(bond, 5));
            var owed = new DiplomacyMath.Bond();
            owed.Ledger[DiplomacyMath.ReasonKills] = 3;
            Assert.True(DiplomacyMath.Worth(owed, 5));
            Assert.True(DiplomacyMath.Worth(new DiplomacyMath.Bond { Broken = 1 }, 5));
        }
    }
}
