using System;

namespace CysaRa.Content
{
    /// <summary>
    /// How many rows a bag can possibly have, worked out as a pure function so a test can check it
    /// without loading Valheim.
    /// </summary>
    internal static class RowMath
    {
        /// <summary>Rows the game allocates for an inventory.</summary>
        internal const int Game = 9;
        internal const int Vanilla = 4;

        /// <summary>How many rows the bag starts with, given the original and any pockets.</summary>
        internal static int Floor(int extra, int pockets)
        {
            // Pockets count in full up to the 9 rows the game allocates. For example, 4 + 2 + 5 =
            // 11 is capped to 9.
            return Math.Max(1, Math.Min(Game, Vanilla + Math.Max(0, extra) + Math.Max(0, pockets)));
        }

        /// <summary>How many rows a grid wants for a count that has not taken pockets into account yet.</summary>
        internal static int Want(int rowsBase, int extra, int pockets, int most)
        {
            // Pockets are added on top of the larger of the grid's own count and the base count,
            // and the total is then capped at most.
            return Math.Max(1, Math.Min(most, Math.Max(rowsBase, Vanilla + Math.Max(0, extra)) + Math.Max(0, pockets)));
        }

        /// <summary>
        /// The most rows the bag ends up with, and how many pack rows are added on top.
        /// </summary>
        internal static int Bag(int rowsBase, int extra, int pockets, int pack, int panel, int packRow,
            int most, out int adds)
        {
            // While a panel is open it takes room at the bottom, so the held rows and the pack get less.
            int heldRows = Want(rowsBase, extra, pockets, panel > 0 ? most - 1 : most);
            // The panel covers at least the pack row and the rows above it. Panel 1 with packRow 2
            // takes up 3 rows.
            int onPanel = panel > 0 ? Math.Max(panel, packRow + 1) : 0;
            // Pack rows fill only the space left over. With most 9, panel taking 3 and 5 held
            // rows, one pack row is added.
            adds = Math.Max(0, Math.Min(Math.Max(0, pack), most - onPanel - heldRows));
            return heldRows + adds;
        }

        /// <summary>Whether taking one more pocket load from a full bag can change the row count.</summary>
        internal static bool PocketAdds(int rowsBase, int extra, int pockets, int adds, int most)
        {
            int now = Want(rowsBase, extra, pockets, most);
            // At least one pocket is always tried, so an adds of 0 still tests a change.
            int more = Want(rowsBase, extra, pockets + Math.Max(1, adds), most);
            return more > now;
        }

        /// <summary>
        /// The rows one other mod added between loads, worked out from the last value this one wrote.
        /// Zero when no rows are visible.
        /// </summary>
        internal static int ForeignExtra(int saved, int visible)
        {
            // The saved count never counts for more than the rows the game allocates.
            return visible < 1 ? 0 : Math.Max(0, visible - Math.Min(saved, Game));
        }

        /// <summary>
        /// The row count to write for a merge that did not happen, from the saved size, the floor and
        /// what the bag being looked at holds.
        /// </summary>
        internal static int Settled(int saved, int floor, int bagTop, int foreignExtra)
        {
            // A saved size at or below the floor is kept as it is.
            if (saved <= floor) return saved;
            int want = Math.Max(Math.Max(1, floor), bagTop - Math.Max(0, foreignExtra));
            return want < saved ? want : saved;
        }

        /// <summary>
        /// The rows to keep: the given count when the top row fits within it, otherwise enough to
        /// reach the top row.
        /// </summary>
        internal static int Kept(int rows, int top, int most)
        {
            int gameRows = Math.Max(0, Math.Min(rows, most));
            // The top row is compared against rows capped at most. A top row beyond that grows the
            // count to reach it, and the count never shrinks.
            return top <= gameRows ? rows : Math.Max(rows, top);
        }
    }
}
