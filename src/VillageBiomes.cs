using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{

// Villages in every biome.
//
// The later lands get village locations of their own: stilt villages in the
// swamp, stone halls in the mountains, timber forts on the plains, outposts
// in the mistlands, fortresses in the ashlands and ice halls in the deep
// north. How many the generator places follows the village rarity, and
// while this is off none of them is placed in new land.
internal static class VillageBiomes
{
    // Where the server keeps it. The settings file picks it up like the rest.
    internal static Synced<bool> Enabled;
    /// <summary>
    /// Needs the village switch as well as its own, so turning villages off also stops the biome
    /// ones.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value && Village.On;

    internal static Synced<bool> ExploredLand;
    internal static bool Explored => ExploredLand != null && ExploredLand.Value;

    /// <summary>
    /// -1 never equals a real stamp, so the next Sync always applies the counts after a reset.
    /// </summary>
    internal static void Reset() => _synced = -1;

    internal static bool IsBiomeLocation(string location) => VillageBiomeMath.KindOf(location) >= 0;

    internal static bool Holds(VillageLife.Place place) => On && place != null && VillageBiomeMath.Valid(place.Kind);

    // The kind of biome village whose location stands at a point, or -1
    // where there is none.
    internal static int KindAt(Vector3 at)
    {
        try
        {
            // Any failure to find a location reads as no village, so callers only need to check
            // for -1.
            var location = Location.GetLocation(at, false);
            return location == null ? -1 : VillageBiomeMath.KindOf(Utils.GetPrefabName(location.gameObject));
        }
        catch (Exception)
        {
            return -1;
        }
    }

    internal static int Want(int kind)
    {
        // The rarity is held to 0..200 here, but the Sync stamp uses the unclamped value.
        var rarity = Mathf.Clamp(Village.Rarity != null ? Village.Rarity.Value : 0, 0, 200);
        return VillageBiomeMath.Quantity(kind, rarity);
    }

    // The generator places as many of each location as its quantity says.
    // The biome villages get their count from the rarity while this is on
    // and none while it is off.
    internal static void Sync()
    {
        var zones = ZoneSystem.instance;
        if (zones == null) return;
        var on = On ? 1 : 0;
        var rarity = Village.Rarity != null ? Village.Rarity.Value : 0;
        // Packs on/off and rarity into one number: on with rarity 40 gives 100040, off with 40
        // gives 40. A rarity of 100000 or more could collide with the other state.
        var stamp = on * 100000 + rarity;
        // Only the state is compared, so locations added to the list later are left alone until
        // the state changes.
        if (stamp == _synced) return; // settled only on a change of value

        _synced = stamp;
        var changed = 0;
        foreach (var location in zones.m_locations)
        {
            var kind = location != null ? VillageBiomeMath.KindOf(location.m_prefabName) : -1;
            if (kind < 0) continue;
            var quantity = on == 1 ? Want(kind) : 0;
            // Counts only locations whose quantity changes, so the log line appears only when
            // something was set.
            if (location.m_quantity == quantity) continue;
            location.m_quantity = quantity;
            changed++;
        }
        if (changed > 0) Plugin.Log.LogInfo("Villages in every biome " +
            (on == 1
                ? "on: new land gets stilt villages in the swamp (" + Want(0) + "), stone halls in the mountains (" + Want(1) +
                  "), timber forts on the plains (" + Want(2) + "), Dvergr outposts in the mistlands (" + Want(3) +
                  "), fortresses in the ashlands (" + Want(4) + ") and ice halls in the deep north (" + Want(5) + ")."
                : "off: no village of the later lands is placed in new land."));
    }

    // A roll taken from the place's own position, so the same village rolls
    // the same way every time.
    private static uint Roll(VillageLife.Place place, uint salt)
    {
        // The centre is rounded to whole units first, so small drifts in the stored centre keep
        // the same roll. Each salt gives a separate roll from the same seed.
        return VillageLore.Mix(
            VillageLore.Seed(Mathf.RoundToInt(place.Centre.x), Mathf.RoundToInt(place.Centre.z)), salt);
    }

    // The clan a village starts under: the ashen raiders on a share of the
    // biome villages while assaults are on, otherwise the first clan. Start
    // places never roll.
    internal static int FirstClan(VillageLife.Place place)
    {
        // 1 is the first clan and 2 the ashen raiders. Null places fall back to 1.
        if (place == null || place.Start || !SettlementSiege.AssaultsOn) return 1;
        var share = SettlementSiege.AshenShare != null
            ? Mathf.Clamp(SettlementSiege.AshenShare.Value, 0, 100) : 0;
        // The share is taken as a percentage held to 0..100. Without a share option it is 0.
        return VillageBiomeMath.StartsAshen(place.Kind, Roll(place, 517u), share)
            ? 2 : 1;
    }

    internal static int NewHolder(VillageLife.Place place)
    {
        // 0 means no new holder: the feature is off, the kind is not a biome kind, or it is a
        // start place.
        if (!Holds(place) || place.Start) return 0;
        // A coastal village counts as one only outside the ashlands.
        var coastal = place.Kind != 4 && FactionWar.Coastal(place);
        return VillageBiomeMath.NewHolder(place.Kind, Roll(place, 303u), coastal);
    }

    internal static int GearFor(Vector3 centre, int tier)
    {
        if (!On) return tier;
        // Only a village within 96 units of the centre changes the tier. Otherwise the tier passes
        // through as given.
        var place = VillageLife.Near(centre, 96f);
        return Holds(place) ? VillageBiomeMath.GearTier(place.Kind, tier, 6) : tier;
    }

    internal static int Coins(VillageLife.Place place, int coins)
    {
        return Holds(place) ? VillageBiomeMath.Coins(place.Kind, coins) : coins;
    }

    // A biome village asks for the things of its own land, up to its level,
    // only those already unlocked and only items the game knows.
    internal static VillageErrands.Want WantFor(VillageLife.Place place, uint seed, int day, int level,
        System.Func<string, bool> unlocked)
    {
        // A day's pick of 0 out of 3 means no biome errand on that day. The day shifts the salt,
        // so the answer changes day by day.
        if (!Holds(place) || unlocked == null ||
            VillageLore.Pick(seed, (uint)(650 + day), 3) == 0) return null;
        var kind = place.Kind;
        var candidates = new List<int>();
        var items = VillageBiomeMath.WantItems[kind];
        for (var i = 0; i < items.Length; i++)
            if (VillageBiomeMath.WantLevels[kind][i] <= level && unlocked(VillageBiomeMath.WantKeys[kind][i]))
            {
                // Items missing from the object database are dropped, so a wish never names an
                // item the game cannot make.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(items[i]) : null;
                if (prefab != null) candidates.Add(i);
            }
        if (candidates.Count == 0) return null;
        // Uses a different salt from the gate above, so whether there is a wish and which item it
        // is are rolled apart.
        var pick = candidates[VillageLore.Pick(seed, (uint)(700 + day), candidates.Count)];
        return new VillageErrands.Want(VillageBiomeMath.WantLevels[kind][pick], items[pick],
            VillageBiomeMath.WantCounts[kind][pick], VillageBiomeMath.WantKeys[kind][pick]);
    }

    // The human name a land's villages are introduced as.
    internal static string Name(int kind)
    {
        // Kinds outside the table give an empty name, not a missing key.
        return VillageBiomeMath.Valid(kind) ? Loc.T("vbiome_kind_" + kind.ToString(CultureInfo.InvariantCulture)) : "";
    }

    private static readonly string[][] Clothes =
    {
        new[] { "ArmorRootChest", "ArmorRootLegs" },
        new[] { "ArmorWolfChest", "ArmorWolfLegs" },
        new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
        new[] { "ArmorMageChest", "ArmorMageLegs" },
        new[] { "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" },
        new[] { "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs" },
    };

    // The hash of the chest or leg piece a land's villagers wear, 0 when the
    // land has none or the game does not know the item.
    internal static int ClothesFor(int kind, bool legs)
    {
        if (kind < 0 || kind >= Clothes.Length) return 0;
        var name = Clothes[kind][legs ? 1 : 0];
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null ? name.GetStableHashCode() : 0;
    }

    internal static readonly string[] North =
    {
        "Skeleton_DeepNorth", "Skeleton_DeepNorth", "Draugr_Elite",
        "BlobFrost", "TrollFrost",
    };

    // Per biome: how many villages are placed, how many are only seeded, how
    // many the rarity asks for, and the nearest one.
    internal static void Command(long sender, Vector3 where)
    {
        if (!On)
        {
            VillageLife.TellPeer(sender, 3, "villages_cmd_biomes_off", 0);
            return;
        }
        var zones = ZoneSystem.instance;
        var placed = new int[6];
        var seeded = new int[6];
        if (zones != null)
        {
            // Instances not yet placed count as seeded. Both are shown, so the totals can be
            // checked against the quantity the rarity asks for.
            foreach (var instance in zones.m_locationInstances.Values)
            {
                var kind = instance.m_location != null ? VillageBiomeMath.KindOf(instance.m_location.m_prefabName) : -1;
                if (kind < 0) continue;
                if (instance.m_placed) placed[kind]++;
                else seeded[kind]++;
            }
        }
        for (var kind = 0; kind < 6; kind++)
        {
            VillageLife.Place nearest = null;
            var reach = float.MaxValue;
            foreach (var place in VillageLife.List)
                if (place.Kind == kind)
                {
                    var span = Utils.DistanceXZ(place.Centre, where);
                    if (span < reach) { reach = span; nearest = place; }
                }
            // Passed with a leading # so the receiving peer translates it in its own language.
            var title = "#vbiome_kind_" + kind.ToString(CultureInfo.InvariantCulture);
            if (nearest == null)
                VillageLife.TellPeer(sender, 3, "villages_cmd_biome_none", 0,
                    title, placed[kind].ToString(CultureInfo.InvariantCulture), seeded[kind].ToString(CultureInfo.InvariantCulture),
                    Want(kind).ToString(CultureInfo.InvariantCulture));
            else
                VillageLife.TellPeer(sender, 3, "villages_cmd_biome_line", 0,
                    title, placed[kind].ToString(CultureInfo.InvariantCulture), seeded[kind].ToString(CultureInfo.InvariantCulture),
                    Want(kind).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(nearest.Centre.x).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(nearest.Centre.z).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(reach).ToString(CultureInfo.InvariantCulture),
                    "%" + VillageLife.ClanOf(nearest).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static int _synced = -1;

    [HarmonyPatch]
    private static class Patches
    {
        // While this is off, a biome village already seeded in a zone is not
        // built when the zone is made.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static bool NoBiomeVillagesWhenOff(ZoneSystem __instance, Vector2s zoneID)
        {
            ZoneSystem.LocationInstance instance;
            // Lets the game run normally unless this is off and the zone holds a biome village
            // that is not yet built.
            if (On || !__instance.m_locationInstances.TryGetValue(zoneID, out instance) || instance.m_placed ||
                instance.m_location == null) return true;
            // Returning false skips building this zone's location, so the seeded instance stays
            // unplaced.
            return !IsBiomeLocation(instance.m_location.m_prefabName ?? "");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
        private static void BiomesBeforeLand()
        {
            try
            {
                // Runs before generation so the quantities are already set when the locations are
                // spread.
                Sync();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Villages in every biome could not set its counts before the land was made, so the last ones stand. " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Forget()
        {
            // Clears the stamp so the next world or session applies its own settings again.
            Reset();
        }
    }
}

}
