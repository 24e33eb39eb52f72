// Tests of SlotMath: the equipment grid's cells, unlocks and wanted rows, placing panels beside the bag, and snap point names.
using System.Collections.Generic;
using CysaRa.Content;
using UnityEngine;
using Xunit;

namespace CysaRa.Tests
{
    public class SlotMathTests
    {
        /// <summary>
        /// Shorthand so the box, fit and free tests can read each box as x, y, width, height in one
        /// call.
        /// </summary>
        private static SlotMath.Box Box(float x, float y, float w, float h) => new SlotMath.Box(x, y, w, h);

        [Fact]
        public void EveryCellIsFoundOnceAndOnlyTheThirdFoodCellMovesOnAWideBar()
        {
            // Keys are "X,Row" strings, so HashSet.Add returns false, and the test fails at that
            // spot, when two spots share a grid cell.
            var seen = new HashSet<string>();
            for (int i = 0; i < SlotMath.Spots.Length; i++)
            {
                SlotMath.Spot spot = SlotMath.Spots[i];
                Assert.True(seen.Add(spot.X + "," + spot.Row));
                // Find must give back each spot's own array position. This also shows no (Kind,
                // Index) pair is listed twice, since one lookup cannot equal two positions.
                Assert.Equal(i, SlotMath.Find(spot.Kind, spot.Index));
            }
            // An index with no spot gives -1 rather than throwing.
            Assert.Equal(-1, SlotMath.Find(SlotMath.Quick, 6));

            SlotMath.Spot food = SlotMath.Spots[SlotMath.Find(SlotMath.Food, 2)];
            // With 9 columns the third food cell (index 2) moves to X 8 on row 0. With 8 columns
            // it stays at X 0 on row 1.
            Assert.Equal(8, SlotMath.WideX(food, 9));
            Assert.Equal(0, SlotMath.WideRow(food, 9));
            Assert.Equal(0, SlotMath.WideX(food, 8));
            Assert.Equal(1, SlotMath.WideRow(food, 8));
            SlotMath.Spot quick = SlotMath.Spots[SlotMath.Find(SlotMath.Quick, 4)];
            // A quick-bar cell keeps its row on the 9-column bar, so only the food cell is
            // expected to move.
            Assert.Equal(quick.Row, SlotMath.WideRow(quick, 9));
        }

        [Fact]
        public void UnlocksNameABossLevelWithinTheBossList()
        {
            // Each value is a position in the boss list. A quick index of 40 gives the same 6 as
            // index 5, so indexes past the listed ones do not run past the list.
            Assert.Equal(0, SlotMath.Unlock(SlotMath.Food, 1));
            Assert.Equal(1, SlotMath.Unlock(SlotMath.Food, 2));
            Assert.Equal(1, SlotMath.Unlock(SlotMath.Ammo, 1));
            Assert.Equal(2, SlotMath.Unlock(SlotMath.Trinket, 0));
            Assert.Equal(1, SlotMath.Unlock(SlotMath.Quick, 0));
            Assert.Equal(6, SlotMath.Unlock(SlotMath.Quick, 5));
            Assert.Equal(6, SlotMath.Unlock(SlotMath.Quick, 40));
            Assert.Equal(3, SlotMath.Unlock(SlotMath.Utility, 1));
            Assert.Equal(2, SlotMath.Unlock(SlotMath.Misc, 0));
            Assert.Equal(4, SlotMath.Unlock(SlotMath.Misc, 1));
            Assert.Equal(0, SlotMath.Unlock(SlotMath.Helmet, 0));
            // The key and name lists must stay the same length, so any unlock position names a
            // boss in both.
            Assert.Equal(SlotMath.BossKeys.Length, SlotMath.BossNames.Length);
        }

        [Fact]
        public void WantedCellsFollowTheClampedSettings()
        {
            // The values after the index are settings that are clamped before use. A count of -1
            // leaves even food cell 0 unwanted, while 9 still wants food cell 2.
            Assert.True(SlotMath.Wanted(SlotMath.Food, 2, 9, 0, false, 0, 0, 0));
            Assert.False(SlotMath.Wanted(SlotMath.Food, 0, -1, 0, false, 0, 0, 0));
            Assert.False(SlotMath.Wanted(SlotMath.Ammo, 1, 0, 1, false, 0, 0, 0));
            Assert.True(SlotMath.Wanted(SlotMath.Utility, 0, 0, 0, false, 0, 0, 0));
            Assert.False(SlotMath.Wanted(SlotMath.Utility, 1, 0, 0, false, 1, 0, 0));
            Assert.True(SlotMath.Wanted(SlotMath.Trinket, 0, 0, 0, true, 0, 0, 0));
            Assert.True(SlotMath.Wanted(SlotMath.Quick, 5, 0, 0, false, 0, 6, 0));
            Assert.False(SlotMath.Wanted(SlotMath.Misc, 1, 0, 0, false, 0, 0, 1));
            // The backpack cell is expected to stay unwanted with every setting at 9 and the flag
            // on.
            Assert.False(SlotMath.Wanted(SlotMath.Backpack, 0, 9, 9, true, 9, 9, 9));
            // The cape cell is wanted with every setting at zero, as is utility cell 0.
            Assert.True(SlotMath.Wanted(SlotMath.Cape, 0, 0, 0, false, 0, 0, 0));
        }

        [Fact]
        public void RowsReachTheLowestWantedCell()
        {
            // The first value is the column count and the rest match Wanted's settings. Eight
            // columns with nothing extra still give one row.
            Assert.Equal(1, SlotMath.RowsFor(8, 0, 0, false, 0, 0, 0));
            Assert.Equal(2, SlotMath.RowsFor(8, 3, 1, false, 1, 0, 0));
            // These are the same settings as the line above but with 9 columns. The result is
            // consistent with the third food cell moving up to row 0 on the wider bar, so no
            // second row is needed.
            Assert.Equal(1, SlotMath.RowsFor(9, 3, 1, false, 1, 0, 0));
            Assert.Equal(2, SlotMath.RowsFor(8, 2, 1, false, 1, 4, 0));
            // Raising the fifth setting from 4 to 5 adds a third row.
            Assert.Equal(3, SlotMath.RowsFor(8, 2, 1, false, 1, 5, 0));
            // The last setting alone reaches a third row, even at 9 columns.
            Assert.Equal(3, SlotMath.RowsFor(9, 0, 0, false, 0, 0, 1));
        }

        [Fact]
        public void BoxesOverlapOnlyWhenTheyShareArea()
        {
            // Edges that only meet, as at x = 10, share no area. The overlapping pair shares a 5
            // by 5 square, giving 25.
            Assert.True(Box(0, 0, 10, 10).Overlaps(Box(5, 5, 10, 10)));
            Assert.False(Box(0, 0, 10, 10).Overlaps(Box(10, 0, 5, 5)));
            Assert.Equal(25f, Box(0, 0, 10, 10).Shared(Box(5, 5, 10, 10)));
            Assert.Equal(0f, Box(0, 0, 10, 10).Shared(Box(10, 0, 5, 5)));

            // With a margin of 1, a box inset by exactly 1 on every side is inside, but an inset
            // of only 0.5 on the left is not.
            Assert.True(SlotMath.Inside(Box(0, 0, 100, 100), Box(1, 1, 98, 98), 1f));
            Assert.False(SlotMath.Inside(Box(0, 0, 100, 100), Box(0.5f, 1, 10, 10), 1f));
            var busy = new List<SlotMath.Box> { Box(10, 0, 5, 5) };
            // A box ending 0.4 short of the busy one counts as touching at margin 1, while one 0.6
            // short does not. A null busy list touches nothing.
            Assert.True(SlotMath.Touches(busy, Box(0, 0, 9.6f, 5), 1f));
            Assert.False(SlotMath.Touches(busy, Box(0, 0, 9.4f, 5), 1f));
            Assert.False(SlotMath.Touches(null, Box(0, 0, 50, 50), 1f));
        }

        [Fact]
        public void FitTakesTheFirstClearCornerAtTheLargestScale()
        {
            var room = Box(0, 0, 100, 100);
            var player = Box(40, 10, 10, 20);
            System.Func<int, SlotMath.Box> size = columns => Box(0, 0, 20, 10);

            // With no busy boxes, corner 0 is taken at full scale. Left 51 is one past the
            // player's right edge (40 + 10), and Top 30 is the player's lower edge (10 + 20).
            SlotMath.Pick pick = SlotMath.Fit(room, player, 50f, 70f, 10f, new List<SlotMath.Box>(), new[] { 4 }, size, 1f, 0.5f, 1f);
            Assert.True(pick.Clear);
            Assert.Equal(0, pick.Corner);
            Assert.Equal(51f, pick.Left);
            Assert.Equal(30f, pick.Top);
            Assert.Equal(1f, pick.Scale);
            Assert.Equal(4, pick.Columns);

            // A busy box spanning x 50 to 80 and y 15 to 35 covers corner 0, so corner 1 is
            // chosen, with Top 11, one more than the player's top at 10.
            pick = SlotMath.Fit(room, player, 50f, 70f, 10f, new List<SlotMath.Box> { Box(50, 15, 30, 20) }, new[] { 4 }, size, 1f, 0.5f, 1f);
            Assert.True(pick.Clear);
            Assert.Equal(1, pick.Corner);
            Assert.Equal(11f, pick.Top);
        }

        [Fact]
        public void FitShrinksUntilAPanelFitsAndOtherwiseTakesTheLeastOverlap()
        {
            var room = Box(0, 0, 100, 100);
            // The 120-wide panel cannot fit the 100-wide room at scale 1. At 0.8 it is 96 wide,
            // and corner 4 is clear.
            SlotMath.Pick pick = SlotMath.Fit(room, Box(2, 40, 10, 20), 12f, 12f, 40f, null, new[] { 3 },
                columns => Box(0, 0, 120, 10), 1f, 0.5f, 1f);
            Assert.True(pick.Clear);
            Assert.Equal(4, pick.Corner);
            Assert.Equal(0.8f, pick.Scale, 3);
            Assert.Equal(3, pick.Columns);

            // The first busy box covers the whole room, so no corner can be clear, and the pick is
            // marked not clear at corner 1.
            var busy = new List<SlotMath.Box> { Box(0, 0, 100, 100), Box(50, 50, 20, 10) };
            pick = SlotMath.Fit(room, Box(40, 40, 10, 20), 50f, 50f, 40f, busy, new[] { 4 },
                columns => Box(0, 0, 20, 10), 1f, 1f, 0f);
            Assert.False(pick.Clear);
            Assert.Equal(1, pick.Corner);
        }

        [Fact]
        public void FitWithNowhereInsideFallsBackToTheFirstCornerLiftedIntoTheRoom()
        {
            // A 200-wide panel is still 100 wide at the smallest scale of 0.5, twice the 50-wide
            // room. The pick therefore keeps corner 0 and scale 0.5, with Left 21 one past the
            // player's right edge at 20.
            SlotMath.Pick pick = SlotMath.Fit(Box(0, 0, 50, 50), Box(10, 0, 10, 5), 20f, 20f, 0f, null, new[] { 2 },
                columns => Box(0, 0, 200, 20), 1f, 0.5f, 1f);
            Assert.False(pick.Clear);
            Assert.Equal(0, pick.Corner);
            Assert.Equal(2, pick.Columns);
            Assert.Equal(21f, pick.Left);
            Assert.Equal(0.5f, pick.Scale);
            Assert.Equal(11f, pick.Top);
        }

        [Fact]
        public void FreeKeepsTheDropWhenClearAndOtherwiseMovesToTheNearestClearSpot()
        {
            var room = Box(0, 0, 100, 100);
            // A 20 by 10 panel dropped at (10, 90) meets nothing, so it keeps its place at scale
            // 1.
            SlotMath.Pick pick = SlotMath.Free(room, 10f, 90f, 20f, 10f, null, 0.5f, 1f);
            Assert.True(pick.Clear);
            Assert.Equal(10f, pick.Left);
            Assert.Equal(90f, pick.Top);
            Assert.Equal(1f, pick.Scale);

            // The busy box starts at y 75. The panel moves to Top 74, one less than that edge, and
            // its Left is unchanged.
            pick = SlotMath.Free(room, 10f, 90f, 20f, 10f, new List<SlotMath.Box> { Box(5, 75, 30, 20) }, 0.5f, 1f);
            Assert.True(pick.Clear);
            Assert.Equal(10f, pick.Left);
            Assert.Equal(74f, pick.Top);

            // A 5 by 5 room cannot hold the panel at any scale. The pick is not clear, keeps Left
            // 10, and drops to scale 0.5.
            pick = SlotMath.Free(Box(0, 0, 5, 5), 10f, 90f, 20f, 10f, null, 0.5f, 1f);
            Assert.False(pick.Clear);
            Assert.Equal(10f, pick.Left);
            Assert.Equal(0.5f, pick.Scale);
        }

        [Fact]
        public void SnapPointsAreNamedByWhereTheyLieAndRepeatsAreNumbered()
        {
            // Only x differs among these points, so each name has only a left, right or centre
            // part.
            string[] names = SnapPointNames.Positions(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0.5f, 0, 0) });
            Assert.Equal(new[] { "Left", "Right", "Centre" }, names);

            // The two identical points share the name TopLeftBack and are numbered 1 and 2, while
            // the single other point gets no number.
            names = SnapPointNames.Positions(new List<Vector3> { new Vector3(0, 1, 0), new Vector3(0, 1, 0), new Vector3(1, 0, 1) });
            Assert.Equal(new[] { "TopLeftBack1", "TopLeftBack2", "BottomRightFront" }, names);
            Assert.Empty(SnapPointNames.Positions(null));

            // Bare drops the snap point prefix, the hyphen and the ü, leaving Top2. The prefix
            // written lowercase and run together leaves nothing.
            Assert.Equal("Top2", SnapPointNames.Bare("Snap_Point_Top-2ü"));
            Assert.Equal("", SnapPointNames.Bare("snappoint"));
        }
    }
}
