// The plug-in's own enum HallHands, written from its users.
using System;

namespace CysaRa.Content
{
    /// <summary>
    /// The kinds of hall job a worker's hands take on, one bit each, so a worker can hold several.
    /// </summary>
    [Flags]
    internal enum HallHands
    {
        None = 0,
        Lights = 1 << 0,
        Furnace = 1 << 1,
        Kitchen = 1 << 2,
        Fuel = 1 << 3,
        Fields = 1 << 4,
        Tames = 1 << 5,
        Repairs = 1 << 6,
        Haul = 1 << 7
    }
}
