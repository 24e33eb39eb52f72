// The plug-in's own SheetHit, written from its users: one cast along a water sheet's edge.
namespace CysaRa.Content
{
    /// <summary>
    /// What a sideways cast from a water sheet met: whether it hit, how far along, and whether it
    /// was the terrain (a bank) rather than a built piece. The default value means nothing was hit.
    /// </summary>
    internal struct SheetHit
    {
        internal bool Hit;
        internal float Distance;
        internal bool Terrain;
    }
}
