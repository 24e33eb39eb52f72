// Loot rarity: the tiers magic gear rolls in, and what each tier carries.
namespace CysaRa.Content
{
    internal static class LootRarity
    {
        internal sealed class MarkLine
        {
        }

        internal sealed class Option
        {
        }

        internal sealed class Outcome
        {
        }
    }
}
