// The plug-in's own enum VillageTier, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The size a village is built at, from a hamlet up to a stronghold; None (-1) for a place with no tier.
    /// </summary>
    public enum VillageTier
    {
        None = -1,
        Hamlet = 0,
        Village = 1,
        Town = 2,
        Stronghold = 3
    }
}
