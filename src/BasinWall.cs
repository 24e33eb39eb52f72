// The plug-in's own BasinWall, written from its users: the wall WaterColumn.Band and Rim find in one column.
namespace CysaRa.Content
{
    /// <summary>
    /// Whether anything stands in the way in one column, how high it holds (float.MaxValue: up to
    /// the roof), and whether it is sealed so water stays behind it.
    /// </summary>
    internal struct BasinWall
    {
        internal bool Any;
        internal float Top;
        internal bool Sealed;
    }
}
