// The plug-in's own enum JobStep, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The step a companion at a station job is on; None between steps.
    /// </summary>
    internal enum JobStep
    {
        None,
        Collect,
        Store,
        Plant,
        Harvest,
        Fuel,
        Fill,
        Load,
        Brew,
        Tap
    }
}
