// Tests of HallowLegendMath: the Hallow King's weapon odds, the sure weapon after empty falls and which weapon is given.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class HallowLegendMathTests
    {
        /// <summary>
        /// Three weapon names in order; the first, Scythe, is the one given first.
        /// </summary>
        private static readonly string[] Three = { "Scythe", "Lantern", "Crown" };

        [Fact]
        public void UsualOddsThenSureOnTheThirdFallAndRareOnceAllAreOwned()
        {
            // With no empty falls, a roll of 0.2 wins and 0.5 loses. After two empty falls, even
            // 0.99 wins on the third.
            Assert.True(HallowLegendMath.Won(0.2f, 0, false));
            Assert.False(HallowLegendMath.Won(0.5f, 0, false));
            Assert.False(HallowLegendMath.Won(0.99f, 1, false));
            Assert.True(HallowLegendMath.Won(0.99f, 2, false));
            // Once all are owned the odds drop: 0.05 wins, 0.2 loses, and 50 empty falls still do
            // not make a win sure.
            Assert.True(HallowLegendMath.Won(0.05f, 0, true));
            Assert.False(HallowLegendMath.Won(0.2f, 0, true));
            Assert.False(HallowLegendMath.Won(0.99f, 50, true));
        }

        [Fact]
        public void FallsLeftCountDownToTheSureOneAndNeverBelowOne()
        {
            // Left is 3 minus the empty falls, never under 1, with a negative count read as 0.
            Assert.Equal(3, HallowLegendMath.Left(0));
            Assert.Equal(2, HallowLegendMath.Left(1));
            Assert.Equal(1, HallowLegendMath.Left(2));
            Assert.Equal(1, HallowLegendMath.Left(10));
            Assert.Equal(3, HallowLegendMath.Left(-4));
        }

        [Fact]
        public void OwnsAllOnlyWhenEveryOneIsHeld()
        {
            Assert.True(HallowLegendMath.OwnsAll(Three, new HashSet<string>(Three)));
            Assert.False(HallowLegendMath.OwnsAll(Three, new HashSet<string> { "Scythe", "Crown" }));
            // An empty list and a null owned set both give false.
            Assert.False(HallowLegendMath.OwnsAll(new string[0], new HashSet<string>()));
            Assert.False(HallowLegendMath.OwnsAll(Three, null));
        }

        [Fact]
        public void TheFirstWeaponComesFirstThenOnesNotHeldThenAny()
        {
            // While the first weapon is not held, it comes first whatever the roll. With only
            // Crown not held, Crown comes. With only Scythe held, a negative roll still picks
            // Lantern. With all held, any weapon may come, and a null list gives null.
            Assert.Equal("Scythe", HallowLegendMath.Pick(Three, new HashSet<string>(), 2));
            Assert.Equal("Scythe", HallowLegendMath.Pick(Three, null, 1));
            Assert.Equal("Crown", HallowLegendMath.Pick(Three, new HashSet<string> { "Scythe", "Lantern" }, 5));
            Assert.Equal("Lantern", HallowLegendMath.Pick(Three, new HashSet<string> { "Scythe" }, -2));
            Assert.Equal("Lantern", HallowLegendMath.Pick(Three, new HashSet<string>(Three), 4));
            Assert.Null(HallowLegendMath.Pick(null, null, 0));
        }

        [Fact]
        public void TheStoredRecordSplitsIntoItsNames()
        {
            // Commas split the record, the empty entry is dropped and the repeated Scythe is
            // counted once. Null gives an empty set.
            HashSet<string> set = HallowLegendMath.Split("Scythe,,Crown,Scythe");
            Assert.Equal(2, set.Count);
            Assert.Contains("Crown", set);
            Assert.Empty(HallowLegendMath.Split(null));
        }
    }
}
