// The plug-in's own enum JobKind, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The station a companion can be bound to work at; None when it has no job. Saved as 1 to 5.
    /// </summary>
    internal enum JobKind
    {
        None = 0,
        Cook = 1,
        Alchemist = 2,
        Gardener = 3,
        Guard = 4,
        Carter = 5
    }
}
