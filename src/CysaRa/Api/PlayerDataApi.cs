using System;

namespace CysaRa.Api
{
    /// <summary>
    /// Values an add-on keeps on a character, in the character's own saved data.
    /// Every key an add-on uses begins with the prefix MPL_, so another mod's
    /// values are never read or touched.
    /// </summary>
    public static class PlayerDataApi
    {
        /// <summary>
        /// Ordinal comparison, so "mpl_" in lowercase is not ours.
        /// </summary>
        private const string Prefix = "MPL_";

        /// <summary>
        /// A key outside the prefix, or no player, reads as empty rather than null.
        /// </summary>
        public static string Get(Player player, string key)
            => player != null && Mine(key) ? Content.SagaRecord.Get(player, key) : "";

        public static void Set(Player player, string key, string value)
        {
            if (player != null && Mine(key)) Content.SagaRecord.Set(player, key, value);
        }

        /// <summary>
        /// Reads the custom data directly rather than through SagaRecord, so an empty stored value
        /// still counts as present.
        /// </summary>
        public static bool Has(Player player, string key)
            => player != null && Mine(key) && player.m_customData != null && player.m_customData.ContainsKey(key);

        // The bare prefix alone is not a valid key.
        private static bool Mine(string key)
            => MidgardApi.Active && !string.IsNullOrEmpty(key) && key.Length > Prefix.Length && key.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>
        /// Raised when the character is saved, so an add-on can write what it ties
        /// to the character into the same save. It sets what is saved, never
        /// whether it is.
        /// </summary>
        public static event Action<Player> Saving;

        /// <summary>
        /// Each handler runs under its own guard, so one throwing does not stop the save or the
        /// others.
        /// </summary>
        internal static void RaiseSaving(Player player)
        {
            var handlers = Saving;
            if (handlers == null || player == null) return;
            foreach (Action<Player> one in handlers.GetInvocationList())
                try { one(player); } catch (Exception ex) { MidgardApi.Tripped("saving the character", ex); }
        }
    }
}
