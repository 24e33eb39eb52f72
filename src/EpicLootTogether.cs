/*
 * Reports whether Epic Loot is loaded and whether an item carries its magic data. Loaded caches
 * the OtherMods lookup and refreshes it only when the loaded plugin count changes. Magic reads the
 * custom-data entry under MagicKey and treats a missing, empty or "null" value as not magic.
 */
using BepInEx.Bootstrap;

namespace CysaRa.Content
{
    internal static class EpicLootTogether
    {
        internal const string Guid = "randyknapp.mods.epicloot";
        internal const string MagicKey = Guid + "#EpicLoot.MagicItemComponent";
        internal const string RuleId = "epic_loot";

        internal static Synced<bool> Enabled;
        private static bool _loaded;

        internal static bool Wanted => Enabled != null && Enabled.Value;

        internal static bool Loaded
        {
            get
            {
                int now = Chainloader.PluginInfos.Count;
                if (now != _counted) { _counted = now; _loaded = OtherMods.Loaded(Guid); }
                return _loaded;
            }
        }

        internal static bool BossOnly => Wanted && StepAside.AsideMod(RuleId) != null;

        internal static bool Magic(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || item.m_customData.Count == 0)
                return false;
            if (!Loaded)
                return false;
            return IsMagicValue(!item.m_customData.TryGetValue(MagicKey, out var raw) ? null : raw);
        }

        internal static bool IsMagicValue(string raw)
            => !string.IsNullOrEmpty(raw) && raw != "null";

        /// <summary>
        /// Starts at -1, which no plugin count can equal, so the first Loaded read always runs the
        /// lookup.
        /// </summary>
        private static int _counted = -1;
    }
}
