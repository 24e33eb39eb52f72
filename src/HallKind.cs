// The plug-in's own enum HallKind, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The kind of job posted on a hall board; None is never saved, the others are saved as 1 to 8.
    /// </summary>
    internal enum HallKind
    {
        None = 0,
        Haul = 1,
        Furnace = 2,
        Kitchen = 3,
        Tames = 4,
        Fields = 5,
        Fuel = 6,
        Lights = 7,
        Repairs = 8
    }
}
