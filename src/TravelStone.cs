using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Travel Stone — an item that opens the portal picker anywhere in the
    /// world, on a cooldown.
    ///
    /// Cloned from the game's Thunderstone where that exists, otherwise from the
    /// Wishbone.
    /// </summary>
    internal static class TravelStone
    {
        internal const string Prefab = "MP_TravelStone";

        private const string UsedKey = "MP_TravelStoneAt";
        private const string Station = "piece_magetable";

        /// <summary>Build one travel stone and its craft.</summary>
        internal static void Register()
        {
            // The base prefab is chosen at registration; the Thunderstone is also charged as an
            // ingredient only when it is the base.
            string material = PrefabManager.Instance.GetPrefab("Thunderstone") != null ? "Thunderstone" : "Wishbone";
            List<RequirementConfig> cost = new List<RequirementConfig>
            {
                new RequirementConfig { Item = "BlackMetal", Amount = 10 },
                new RequirementConfig { Item = "Eitr",       Amount = 20 },
                new RequirementConfig { Item = "Crystal",    Amount = 5 },
            };
            if (material == "Thunderstone")
            {
                cost.Add(new RequirementConfig { Item = "Thunderstone", Amount = 1 });
            }
            ItemConfig config = new ItemConfig
            {
                Name = Loc.Token("portals_stone_name"),
                Description = Loc.Token("portals_stone_desc"),
                Icons = Art.Icons(Prefab),
                CraftingStation = Station,
                MinStationLevel = 1,
                Requirements = cost.ToArray(),
            };

            CustomItem custom = new CustomItem(Prefab, material, config);
            // The clone inherits the base's behaviour, so its type, stacking and effects are
            // overwritten here.
            ItemDrop.ItemData.SharedData shared = custom.ItemDrop?.m_itemData?.m_shared;
            if (shared != null)
            {
                // A single, teleportable material with no effects of its own.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_teleportable = true;
                // A stack size of one makes every stone a separate item.
                shared.m_maxStackSize = 1;
                shared.m_equipStatusEffect = null;
                shared.m_attackStatusEffect = null;
            }

            // Tracked before the item is added, regardless of whether AddItem succeeds.
            Features.TrackStoneRecipe(custom.Recipe);
            if (ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogInfo("Registered the travel stone, made from the game's " + material + ".");
            }
        }

        /// <summary>Whether an item is a travel stone.</summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            // Matched by drop prefab name, which is the registered Prefab constant.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;
        }

        internal static void Use(Player player)
        {
            if (player == null || player.IsDead() || player.IsTeleporting())
            {
                return;
            }
            if (!PortalTravel.StoneOn)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("portals_stone_off"));
                return;
            }
            // Use opens only the picker; the cooldown begins when Spent is called, not here.
            double left = Left(player);
            if (left > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("portals_stone_wait", Wait(left)));
                return;
            }
            PortalPicker.OpenStone();
        }

        /// <summary>Whether the cooldown has run out.</summary>
        internal static bool Ready(Player player)
        {
            return Left(player) <= 0;
        }

        /// <summary>
        /// The world's network time in seconds, so logging off does not beat the
        /// cooldown; zero before the network is up.
        /// </summary>
        private static double Now
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; }
        }

        /// <summary>Gets the configured cooldown, seconds.</summary>
        private static double Cooldown
        {
            // Config minutes clamped to 1..240, default 15; e.g. 15 gives 900 seconds.
            get { return (Plugin.TravelStoneCooldown == null ? 15 : Mathf.Clamp(Plugin.TravelStoneCooldown.Value, 1, 240)) * 60.0; }
        }

        /// <summary>
        /// What stands between the player and the next use: the configured
        /// cooldown, minus how long ago the last stone was spent.  Zero is a free one.
        ///
        /// A stamp that lies in the future means the world was wound back or
        /// recreated, and the player keeps the use rather than sitting out a
        /// clock running in reverse.
        /// </summary>
        internal static double Left(Player player)
        {
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(UsedKey, out string at))
            {
                return 0;
            }
            if (!double.TryParse(at, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double spent))
            {
                return 0;
            }
            double left = spent + Cooldown - Now;
            // A remainder above the full cooldown means the stamp is in the future, so it is
            // treated as ready.
            return left <= 0 || left > Cooldown ? 0 : left;
        }

        /// <summary>Starts the cooldown.</summary>
        internal static void Spent(Player player)
        {
            if (player != null && player.m_customData != null)
            {
                // Round-trip "R" with the invariant culture so Left parses the exact stamp back in
                // any locale.
                player.m_customData[UsedKey] = Now.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static string Wait(double seconds)
        {
            int s = Mathf.CeilToInt((float)seconds);
            // Minutes round up: 61 seconds shows as 2 minutes, 60 as 1.
            return s >= 60 ? Loc.Plural("portals_minutes", Mathf.CeilToInt(s / 60f)) : Loc.Plural("portals_seconds", s);
        }
    }
}
