// The plug-in's own enum AreaKind, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// What a work area marks out. Saved as a number.
    /// </summary>
    internal enum AreaKind
    {
        Pasture = 0,
        Gatherers = 1,
        Builders = 2,
        Gardeners = 3,
        Healers = 4,
        Guards = 5
    }
}
