// The plug-in's own enum FxLevel, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// How much the legendary effects show. Light, Tame and Full are the settings' words in that order; Off shows none.
    /// </summary>
    internal enum FxLevel
    {
        Light = 0,
        Tame = 1,
        Full = 2,
        Off = 3
    }
}
