// The plug-in's own enum FishSpecial, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// Something other than a fish that can come up on the hook.
    /// </summary>
    internal enum FishSpecial
    {
        None,
        Chest,
        Bottle,
        Seaweed,
        Oyster,
        Pearl
    }
}
