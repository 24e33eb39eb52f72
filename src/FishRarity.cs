// The plug-in's own enum FishRarity, written from its users.

namespace CysaRa.Content
{
    /// <summary>
    /// How rare a fish is, from common up; compared in this order.
    /// </summary>
    internal enum FishRarity
    {
        Common,
        Uncommon,
        Rare,
        Legendary
    }
}
