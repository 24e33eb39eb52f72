// The plug-in's own enum DragonPartFit, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// How a part is fitted onto a wild dragon's bone: a spike, a crown, a beard, a knob, or an effect.
    /// </summary>
    internal enum DragonPartFit
    {
        Spike,
        Crown,
        Beard,
        Knob,
        Fx
    }
}
