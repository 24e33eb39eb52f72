// Tests of DeviceBatteryMath: battery kinds, stored charge, spending, pouring between tanks and waystone seats.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    /// <summary>
    /// Each fact calls DeviceBatteryMath's static helpers with fixed inputs.
    /// </summary>
    public class DeviceBatteryMathTests
    {
        [Fact]
        public void KindsMapToTheirItemsAndSizesAndAnythingElseIsNone()
        {
            // KindOf and ItemOf translate both ways between kind codes and item names: an unknown
            // item gives None, and an unknown code gives a null item.
            Assert.Equal(DeviceBatteryMath.Big, DeviceBatteryMath.KindOf(DeviceBatteryMath.BigItem));
            Assert.Equal(DeviceBatteryMath.None, DeviceBatteryMath.KindOf("Wood"));
            Assert.Equal(DeviceBatteryMath.SmallItem, DeviceBatteryMath.ItemOf(DeviceBatteryMath.Small));
            Assert.Null(DeviceBatteryMath.ItemOf(7));
            Assert.Equal(400f, DeviceBatteryMath.Size(DeviceBatteryMath.Big));
            // An out-of-range kind has size 0, and ValidKind reduces it to None.
            Assert.Equal(0f, DeviceBatteryMath.Size(3));
            Assert.Equal(DeviceBatteryMath.None, DeviceBatteryMath.ValidKind(3));
        }

        [Fact]
        public void StoredChargeIsClampedAndAMissingOrBrokenOneReadsFull()
        {
            // Missing, non-numeric and NaN text all read as the full capacity given as the second
            // argument, while numbers are clamped to 0..capacity.
            Assert.Equal(120f, DeviceBatteryMath.Parse(null, 120f));
            Assert.Equal(120f, DeviceBatteryMath.Parse("lots", 120f));
            Assert.Equal(120f, DeviceBatteryMath.Parse("NaN", 120f));
            Assert.Equal(37.5f, DeviceBatteryMath.Parse("37.5", 120f));
            Assert.Equal(120f, DeviceBatteryMath.Parse("500", 120f));
            Assert.Equal(0f, DeviceBatteryMath.Parse("-3", 120f));
            // A capacity of 0 clamps any charge to 0.
            Assert.Equal(0f, DeviceBatteryMath.Clamp(50f, 0f));
            // Write keeps the decimals shown here and writes negatives as 0, and its output parses
            // back to the same value.
            Assert.Equal("37.125", DeviceBatteryMath.Write(37.125f));
            Assert.Equal("0", DeviceBatteryMath.Write(-2f));
            Assert.Equal(37.125f, DeviceBatteryMath.Parse(DeviceBatteryMath.Write(37.125f), 120f));
        }

        [Fact]
        public void SpendingPaysOnlyWhenAllIsThereAllowingRounding()
        {
            float left;
            // Spend succeeds only when the charge covers the cost, yet 19.99995 counts as 20 and
            // leaves exactly 0.
            Assert.True(DeviceBatteryMath.Spend(30f, 20f, out left));
            Assert.Equal(10f, left);
            Assert.True(DeviceBatteryMath.Spend(19.99995f, 20f, out left));
            Assert.Equal(0f, left);
            // A failed spend leaves the charge as it was and a negative cost is refused, but a NaN
            // charge reports 0 left.
            Assert.False(DeviceBatteryMath.Spend(15f, 20f, out left));
            Assert.Equal(15f, left);
            Assert.False(DeviceBatteryMath.Spend(15f, -1f, out left));
            Assert.False(DeviceBatteryMath.Spend(float.NaN, 5f, out left));
            Assert.Equal(0f, left);
        }

        [Fact]
        public void ShownChargeIsWholeUnitsAndAHairUnderCountsAsTheWholeNumber()
        {
            // Shown rounds down unless the value is within a hair of the next whole unit;
            // negatives and NaN show 0.
            Assert.Equal(19, DeviceBatteryMath.Shown(19.7f));
            Assert.Equal(20, DeviceBatteryMath.Shown(19.99995f));
            Assert.Equal(0, DeviceBatteryMath.Shown(-4f));
            Assert.Equal(0, DeviceBatteryMath.Shown(float.NaN));
        }

        [Fact]
        public void PourFillsTheFirstTankFirstAndReturnsWhatWentIn()
        {
            float a, b;
            // The arguments are each tank's charge and capacity, then the amount: 20 of the 50
            // fill the first tank to 120, the other 30 go to the second, and all 50 are returned.
            Assert.Equal(50f, DeviceBatteryMath.Pour(100f, 120f, 0f, 120f, 50f, out a, out b));
            Assert.Equal(120f, a);
            Assert.Equal(30f, b);
            // With 5 room in each tank only 10 of the 40 go in, and a negative amount moves
            // nothing.
            Assert.Equal(10f, DeviceBatteryMath.Pour(115f, 120f, 115f, 120f, 40f, out a, out b));
            Assert.Equal(120f, b);
            Assert.Equal(0f, DeviceBatteryMath.Pour(10f, 120f, 0f, 120f, -5f, out a, out b));
            Assert.Equal(10f, a);
        }

        [Fact]
        public void DrawTakesFromTheFirstTankThenTheSecondAndOnlyWhenAllCanBePaid()
        {
            float a, b;
            // The 20 is paid with all 15 from the first tank and 5 from the second, leaving 0 and
            // 25.
            Assert.True(DeviceBatteryMath.Draw(15f, 30f, 20f, out a, out b));
            Assert.Equal(0f, a);
            Assert.Equal(25f, b);
            // When the two tanks together cannot pay, neither changes.
            Assert.False(DeviceBatteryMath.Draw(5f, 10f, 20f, out a, out b));
            Assert.Equal(5f, a);
            Assert.Equal(10f, b);
            // The same rounding allowance as Spend lets a total of 19.99995 pay 20, emptying the
            // second tank.
            Assert.True(DeviceBatteryMath.Draw(10f, 9.99995f, 20f, out a, out b));
            Assert.Equal(0f, b);
        }

        [Fact]
        public void SeatsPackFourBitsEachAndFindTheFreeAndTheFullest()
        {
            // Seat kinds are packed four bits apiece; a seat index beyond the packed ones reads
            // None, and so does the invalid kind 9.
            int packed = DeviceBatteryMath.PackSeats(DeviceBatteryMath.Small, DeviceBatteryMath.Big);
            Assert.Equal(DeviceBatteryMath.Small, DeviceBatteryMath.SeatKind(packed, 0));
            Assert.Equal(DeviceBatteryMath.Big, DeviceBatteryMath.SeatKind(packed, 1));
            Assert.Equal(DeviceBatteryMath.None, DeviceBatteryMath.SeatKind(packed, 2));
            Assert.Equal(DeviceBatteryMath.None, DeviceBatteryMath.SeatKind(DeviceBatteryMath.PackSeats(9, 0), 0));

            // FreeSeat gives the first empty seat index, or -1 when both are filled.
            Assert.Equal(-1, DeviceBatteryMath.FreeSeat(packed));
            Assert.Equal(0, DeviceBatteryMath.FreeSeat(DeviceBatteryMath.PackSeats(0, DeviceBatteryMath.Big)));
            Assert.Equal(1, DeviceBatteryMath.FreeSeat(DeviceBatteryMath.PackSeats(DeviceBatteryMath.Big, 0)));

            // FullestSeat compares the charges given for seats 0 and 1, picks seat 0 on a tie,
            // skips an empty seat whatever its charge, and gives -1 when no seat is filled.
            Assert.Equal(1, DeviceBatteryMath.FullestSeat(packed, 10f, 50f));
            Assert.Equal(0, DeviceBatteryMath.FullestSeat(packed, 50f, 50f));
            Assert.Equal(1, DeviceBatteryMath.FullestSeat(DeviceBatteryMath.PackSeats(0, DeviceBatteryMath.Small), 90f, 1f));
            Assert.Equal(-1, DeviceBatteryMath.FullestSeat(0, 1f, 1f));
        }
    }
}
