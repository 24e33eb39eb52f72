// The plug-in's own enum CastKind, written from its users.

namespace CysaRa.Api
{
    /// <summary>
    /// Whether a power shoots something or only shows itself.
    /// </summary>
    public enum CastKind
    {
        Shot,
        Show
    }
}
