// The plug-in's own enum HallTime, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// When a hall job may be done: at any time, by day or by night. Saved as 0 to 2 and stepped round in that order.
    /// </summary>
    internal enum HallTime
    {
        Any = 0,
        Day = 1,
        Night = 2
    }
}
