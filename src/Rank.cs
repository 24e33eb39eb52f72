// The plug-in's own enum Rank, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// Standing with a faction, from hated to kinsworn. Index i matches Renown's floors and keys.
    /// </summary>
    internal enum Rank
    {
        Hated,
        Hostile,
        Unfriendly,
        Neutral,
        Friendly,
        Honoured,
        Revered,
        Kinsworn
    }
}
