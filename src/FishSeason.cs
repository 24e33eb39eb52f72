// The plug-in's own enum FishSeason, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The season a fish bites in; Any for all year.
    /// </summary>
    internal enum FishSeason
    {
        Any,
        Spring,
        Summer,
        Autumn,
        Winter
    }
}
