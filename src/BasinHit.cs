// The plug-in's own BasinHit, written from its users: one probe up or down a column for WaterColumn.Resolve.
namespace CysaRa.Content
{
    /// <summary>
    /// What a probe met: whether it hit at all, the height it hit at, whether that was the terrain,
    /// and whether the surface is sealed so water stands on it.
    /// </summary>
    internal struct BasinHit
    {
        internal bool Hit;
        internal float Y;
        internal bool Terrain;
        internal bool Sealed;
    }
}
