// The plug-in's own enum DragonElement, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The element a wild dragon breathes.
    /// </summary>
    internal enum DragonElement
    {
        Fire,
        Frost,
        Poison,
        Wind,
        Lightning
    }
}
