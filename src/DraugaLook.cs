// The plug-in's own enum DraugaLook, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// Which grave-light DraugaLooks shows; sent to the other players as its number.
    /// </summary>
    internal enum DraugaLook
    {
        Pulse,
        Circle,
        Speak,
        Spike,
        Rise,
        Muster,
        Crumble
    }
}
