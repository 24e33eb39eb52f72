// The plug-in's own enum FishWhen, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The time of day a fish bites: any time, day, night, or the turn at dawn and dusk.
    /// </summary>
    internal enum FishWhen
    {
        Any,
        Day,
        Night,
        Turn
    }
}
