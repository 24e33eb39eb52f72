using UnityEngine;

namespace CysaRa.Content
{
    /// Server-synced options for what builders, gardeners and cooks may use.
    internal static class CompanionOptions
    {
        internal static Synced<bool> BuildersOnlyKilns;
        internal static Synced<bool> GardenersChestSeedsOnly;
        internal static Synced<bool> CooksFoodBarrelsOnly;
        /// <summary>
        /// Read through GardenReach, which clamps it.
        /// </summary>
        internal static Synced<float> GardenSignReach;

        /// 16 while the setting is not there, and otherwise kept between 8
        /// and 64, so a value typed into the file cannot turn a garden into a
        /// world scan.
        internal static float GardenReach
        {
            get
            {
                // Example: a file value of 200 is read as 64, and 3 is read as 8.
                return GardenSignReach == null
                    ? 16f
                    : Mathf.Clamp(GardenSignReach.Value, 8f, 64f);
            }
        }

        /// While the server said nothing, the option is off.
        internal static bool OnlyKilns
        {
            get { return BuildersOnlyKilns != null && BuildersOnlyKilns.Value; }
        }

        internal static bool ChestSeedsOnly
        {
            get { return GardenersChestSeedsOnly != null && GardenersChestSeedsOnly.Value; }
        }

        internal static bool FoodBarrelsOnly
        {
            get { return CooksFoodBarrelsOnly != null && CooksFoodBarrelsOnly.Value; }
        }
        /// Food and meat barrels count on their own; any other chest only
        /// when it is named for the item.
        internal static bool FoodSource(Container chest, string sharedName)
        {
            if (chest == null)
            {
                return false;
            }

            FoodBarrels.Kind kind = FoodBarrels.KindOf(chest);
            // Food and meat barrels take any item, without a check on their name.
            if (kind == FoodBarrels.Kind.Food || kind == FoodBarrels.Kind.Meat)
            {
                return true;
            }

            // Without an item name, only a barrel can serve.
            return !string.IsNullOrEmpty(sharedName)
                && StorageRoutes.NamedFor(chest, sharedName);
        }
        /// A kiln is told by what it takes in: wood.
        internal static bool IsKiln(Smelter station)
        {
            // A null station or a null conversion list counts as not a kiln.
            if (station?.m_conversion == null)
            {
                return false;
            }

            foreach (Smelter.ItemConversion conversion in station.m_conversion)
            {
                // The match is made on the prefab name of the input item, so a smelter that also
                // takes wood counts as a kiln.
                if (conversion?.m_from != null
                    && conversion.m_from.gameObject.name == "Wood")
                {
                    return true;
                }
            }

            return false;
        }
        /// With the option on, a builder leaves every station but a kiln
        /// alone.
        internal static bool BuilderSkips(Smelter station)
        {
            // A null station is never skipped.
            return OnlyKilns && station != null && !IsKiln(station);
        }
    }
}
