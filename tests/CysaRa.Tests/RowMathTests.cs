// Tests of RowMath: how many bag rows the pockets, a backpack and the equipment panel give.
using CysaRa.Content;
using Xunit;

namespace CysaRa.Tests
{
    public class RowMathTests
    {
        [Fact]
        public void FloorAndWantAddPocketsOnTopAndStayWithinTheirLimit()
        {
            Assert.Equal(4, RowMath.Floor(0, 0));
            Assert.Equal(9, RowMath.Floor(2, 5));
            Assert.Equal(4, RowMath.Floor(-3, -1));

            Assert.Equal(8, RowMath.Want(6, 1, 2, 9));
            Assert.Equal(7, RowMath.Want(2, 1, 2, 9));
            Assert.Equal(12, RowMath.Want(4, 3, 5, 12));
            Assert.Equal(9, RowMath.Want(4, 3, 5, 9));
            Assert.Equal(1, RowMath.Want(4, 0, 0, 0));
        }

        [Fact]
        public void BagGivesThePackOnlyTheRowsTheHeldRowsAndThePanelLeave()
        {
            int adds;
            Assert.Equal(8, RowMath.Bag(4, 0, 0, 4, 0, 0, 9, out adds));
            Assert.Equal(4, adds);

            // Panel 1 with the pack on row 2 keeps 3 rows; 5 held rows leave one for the pack.
            Assert.Equal(6, RowMath.Bag(4, 1, 0, 3, 1, 2, 9, out adds));
            Assert.Equal(1, adds);

            // An open panel costs the held rows one of the limit and leaves no room for the pack.
            Assert.Equal(8, RowMath.Bag(4, 4, 2, 2, 2, 0, 9, out adds));
            Assert.Equal(0, adds);
        }

        [Fact]
        public void PocketAddsOnlyWhileThereIsRoomLeft()
        {
            Assert.True(RowMath.PocketAdds(4, 0, 0, 0, 9));
            Assert.False(RowMath.PocketAdds(4, 0, 5, 1, 9));
        }

        [Fact]
        public void ForeignRowsAreWhatIsVisiblePastTheSavedCount()
        {
            Assert.Equal(2, RowMath.ForeignExtra(9, 11));
            Assert.Equal(2, RowMath.ForeignExtra(14, 11));
            Assert.Equal(0, RowMath.ForeignExtra(7, 5));
            Assert.Equal(0, RowMath.ForeignExtra(5, 0));
        }

        [Fact]
        public void SettledCutsTowardTheFloorButKeepsRowsThatHoldItems()
        {
            Assert.Equal(5, RowMath.Settled(5, 6, 9, 0));
            Assert.Equal(6, RowMath.Settled(12, 6, 3, 0));
            Assert.Equal(8, RowMath.Settled(12, 6, 8, 0));
            Assert.Equal(8, RowMath.Settled(12, 6, 10, 2));
            Assert.Equal(12, RowMath.Settled(12, 6, 14, 0));
        }

        [Fact]
        public void KeptGrowsToTheTopRowAndNeverShrinks()
        {
            Assert.Equal(5, RowMath.Kept(5, 3, 9));
            Assert.Equal(11, RowMath.Kept(9, 11, 12));
            Assert.Equal(12, RowMath.Kept(12, 10, 9));
        }
    }
}
