// The plug-in's own enum HallPhase, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// Where an errand from the hall board stands.
    /// </summary>
    internal enum HallPhase
    {
        Fetch,
        Deliver,
        Work,
        Store,
        Return,
        Done,
        Failed
    }
}
