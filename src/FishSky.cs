// The plug-in's own enum FishSky, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// The weather a fish bites in; Any for all weather.
    /// </summary>
    internal enum FishSky
    {
        Any,
        Clear,
        Rain,
        Fog,
        Snow,
        Storm
    }
}
