// What the archery features share: whether another archery mod has the bow, and whether the great tree's Hlaupskot lets you run while drawing.
namespace CysaRa.Content
{
    internal static class Archery
    {
        // The great tree's own stat that Hlaupskot (ranged_volley_n3) gives.
        private const string DrawRun = "draw_run";

        // True while another archery mod is loaded (ForeignSlots finds it once per session): CysaRa then leaves the bow to it.
        internal static bool Stood
        {
            get { return ForeignSlots.RowMod != null; }
        }

        internal static bool RunEarned
        {
            get { return GreatTree.Stat(DrawRun) > 0f; }
        }
    }
}
