// The plug-in's own enum FishWhen, written from its users.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The time of day a fish bites, one bit each: day, night, or the turn at dawn and dusk;
    /// Any (no bit) for all day. A place's time is tested against the fish's with &.
    /// </summary>
    [Flags]
    internal enum FishWhen
    {
        Any = 0,
        Day = 1 << 0,
        Night = 1 << 1,
        Turn = 1 << 2
    }
}
