// The plug-in's own BasinLake, written from its users: one lake a water basin filled.
namespace CysaRa.Content
{
    /// <summary>
    /// A lake: the level it stands at, the floor under it, where its cells start in the basin's
    /// cell list and how many there are, and whether it was capped by the water budget.
    /// </summary>
    internal struct BasinLake
    {
        internal float Level;
        internal float Bottom;
        internal int First;
        internal int Count;
        internal bool Capped;
    }
}
