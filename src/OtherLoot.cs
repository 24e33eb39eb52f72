using System.Collections.Generic;

namespace CysaRa.Content
{
    /// <summary>
    /// Yields to a whole loot rolling mod the player is running on their own, and
    /// to Midgard's <see cref="LootRarity"/> itself when it stands aside for them.
    /// </summary>
    /// <remarks>
    /// Two ways to notice one: the step aside switch and rule, and a read of the roll
    /// stamps an item already has under the other mod's keys.
    /// </remarks>
    internal static class OtherLoot
    {
        internal const string SettingKey = "6 - World/Another mod handles loot rarity";

        /// <summary>
        /// Matched anywhere in a key, ignoring case.
        /// </summary>
        private static readonly string[] Words = { "magic", "rarity", "enchant", "affix", "epicloot" };

        /// <summary>
        /// Whether a custom data key looks like the other mod's: never one starting
        /// with <c>MP</c> or <c>CysaRa</c>, and never an empty one.
        /// </summary>
        internal static bool Theirs(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            // Checked before the word list, so a key of this mod's own that contains one of the
            // words is never taken as the other mod's.
            if (key.StartsWith("MP", System.StringComparison.OrdinalIgnoreCase)) return false;
            if (key.StartsWith("CysaRa", System.StringComparison.OrdinalIgnoreCase)) return false;
            foreach (string word in Words)
            {
                if (key.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>The step aside switch, null until the configuration is bound.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>The step aside switch, without touching the file twice.</summary>
        internal static bool Manual
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// Whether Cysara stands back as a second rolling mod: never while its
        /// own <c>LootRarity</c> is on, always when the switch says so, and otherwise
        /// when the loot rarity rule stands aside beside others.
        /// </summary>
        internal static bool Plain
        {
            get
            {
                // While this mod's own rarity is on it never counts as standing back, whatever the
                // switch says.
                if (LootRarity.On) return false;
                if (Manual) return true;
                return LootSets.BesideOthers != null && LootSets.BesideOthers.Value
                    && StepAside.IsAside("6 - World/Loot rarity");
            }
        }

        /// <summary>Whether an item already carries a roll the other mod made.</summary>
        /// <remarks>
        /// Either a magic item as the other mod reads it, or, while the switch is on,
        /// a magic value under one of the other mod's own keys.
        /// </remarks>
        internal static bool Rolled(ItemDrop.ItemData item)
        {
            if (EpicLootTogether.Magic(item)) return true;
            Dictionary<string, string> custom = item == null ? null : item.m_customData;
            // Keys are only read while the switch is on; without it, only the other mod's own
            // magic check counts.
            if (custom == null || custom.Count == 0 || !Manual) return false;
            foreach (KeyValuePair<string, string> pair in custom)
            {
                if (Theirs(pair.Key) && EpicLootTogether.IsMagicValue(pair.Value)) return true;
            }
            return false;
        }
    }
}
