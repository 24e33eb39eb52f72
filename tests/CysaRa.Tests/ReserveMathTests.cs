// Tests of ReserveMath: the typed reserve list, which row an item falls under, and what the chests may spare.
using System.Collections.Generic;
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class ReserveMathTests
    {
        [Fact]
        public void NamesSquashToLowerLettersAndDigitsWithoutTheCloneMark()
        {
            // Squash drops "(Clone)" and every character but letters and digits, then lowercases.
            // Null and a bare "(Clone)" give "".
            Assert.Equal("finewood", ReserveMath.Squash("Fine Wood(Clone)"));
            Assert.Equal("bronzenails2", ReserveMath.Squash("Bronze-Nails_2"));
            Assert.Equal("", ReserveMath.Squash(null));
            Assert.Equal("", ReserveMath.Squash("(Clone)"));
        }

        [Fact]
        public void TheListReadsEveryPairAndHandsBackWhatItCannotRead()
        {
            var unread = new List<string>();
            // Pairs split on commas, semicolons and newlines, using ':' or '='. A later Wood
            // replaces the earlier one and 250000 is held at 100000. "Odd:Name=3" becomes key
            // oddname. Zero is kept, while a blank name, a missing value, a negative value and a
            // non-number go to the unread list.
            Dictionary<string, int> table = ReserveMath.Parse("Eitr=0, Wood=100; Ooze:5\nWood = 250000, Odd:Name=3, =4, Stone, Tin=-1, Iron=lots", unread);
            Assert.Equal(0, table["eitr"]);
            Assert.Equal(100000, table["wood"]);
            Assert.Equal(5, table["ooze"]);
            Assert.Equal(3, table["oddname"]);
            Assert.Equal(4, table.Count);
            Assert.Equal(new[] { "=4", "Stone", "Tin=-1", "Iron=lots" }, unread);

            // Blank text gives an empty table, empty pieces are skipped, and the unread list may
            // be null.
            Assert.Empty(ReserveMath.Parse("  ", unread));
            Assert.Single(ReserveMath.Parse("Coal=2,,;", null));
        }

        [Fact]
        public void TheFirstNameWithARowGivesTheAmountElseTheFallback()
        {
            var table = ReserveMath.Parse("Wood=20, FineWood=5", null);
            // Names are squashed before lookup and the first name with a row wins. An empty name
            // is passed over.
            Assert.Equal(5, ReserveMath.Keep(table, 9, "Fine Wood", "Wood"));
            Assert.Equal(20, ReserveMath.Keep(table, 9, "", "Wood(Clone)", "FineWood"));
            // With no row, the fallback is used. A negative fallback becomes 0, and a null table
            // returns the fallback.
            Assert.Equal(9, ReserveMath.Keep(table, 9, "Stone"));
            Assert.Equal(0, ReserveMath.Keep(table, -3, "Stone"));
            Assert.Equal(7, ReserveMath.Keep(null, 7, "Wood"));
        }

        [Fact]
        public void OnlyWhatLiesBeyondTheReserveIsSpared()
        {
            // Spare is what lies above the reserve, floored at 0, and a negative reserve counts as
            // none. The three-argument form also caps the first value at 50 − 20 = 30.
            Assert.Equal(30, ReserveMath.Spare(50, 20));
            Assert.Equal(0, ReserveMath.Spare(10, 20));
            Assert.Equal(50, ReserveMath.Spare(50, -5));
            Assert.Equal(12, ReserveMath.Spare(12, 50, 20));
            Assert.Equal(30, ReserveMath.Spare(99, 50, 20));
            Assert.Equal(0, ReserveMath.Spare(-4, 50, 20));
            // Kept is the smaller of the held amount and the reserve, floored at 0.
            Assert.Equal(10, ReserveMath.Kept(10, 20));
            Assert.Equal(20, ReserveMath.Kept(50, 20));
            Assert.Equal(0, ReserveMath.Kept(-3, 20));
        }
    }
}
