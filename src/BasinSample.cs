// The plug-in's own BasinSample, written from its users: what WaterColumn.Resolve finds in one column of ground.
namespace CysaRa.Content
{
    /// <summary>
    /// One column a water basin is built over: whether it was read at all, the floor water would
    /// stand on, the roof over it (float.MaxValue when open to the sky), whether the floor holds
    /// water (sealed above the sea), and whether there is no room for water at all.
    /// </summary>
    internal struct BasinSample
    {
        internal bool Known;
        internal float Ground;
        internal float Ceiling;
        internal bool Tight;
        internal bool Solid;
    }
}
