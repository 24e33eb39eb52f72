// The plug-in's own enum FishStyle, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// How a hooked fish fights the line.
    /// </summary>
    internal enum FishStyle
    {
        Steady,
        Darting,
        Diving,
        Runner,
        Jumper
    }
}
