// The plug-in's own enum FishSky, written from its users.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The weather a fish bites in, one bit each; Any (no bit) for all weather.
    /// A place's sky is tested against the fish's with &.
    /// </summary>
    [Flags]
    internal enum FishSky
    {
        Any = 0,
        Clear = 1 << 0,
        Rain = 1 << 1,
        Fog = 1 << 2,
        Snow = 1 << 3,
        Storm = 1 << 4
    }
}
