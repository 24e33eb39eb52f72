// The plug-in's own enum FishSeason, written from its users.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The seasons a fish bites in, one bit each, so a fish can keep several; Any (no bit) for all year.
    /// A place's season is one bit, tested against the fish's with &.
    /// </summary>
    [Flags]
    internal enum FishSeason
    {
        Any = 0,
        Spring = 1 << 0,
        Summer = 1 << 1,
        Autumn = 1 << 2,
        Winter = 1 << 3
    }
}
