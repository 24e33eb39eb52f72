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
        /// <summary>The work at the target with nothing to fetch first, which is the delivery's step.</summary>
        Work = Deliver,
        Store,
        Return,
        Done,
        Failed
    }
}
