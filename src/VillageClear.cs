/*
 * Removes the networked pieces of villages within a radius of a point while keeping anything that
 * still has a use. Run reads the reach and the confirm word from the arguments, then Build fills
 * the two prefab hash sets once, and every later call reuses them. Look then scans the zone
 * sectors round the point and sorts each matching object into kept as owned, kept as living, or
 * doomed. Without the confirm word Run only reports that plan. With it, Remove destroys the doomed
 * objects. Build must run before Look, because Look filters by those sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{

// Getting rid of village leftovers the game has already placed.
//
// This removes the physical pieces of villages round the player: the
// buildings, the banners and the villagers.
//
// It keeps anything somebody still makes a living from. Anything a player
// built, tamed or put things in stays. So does a piece standing inside a
// location, and a villager whose home is a village that is still there.
// Without the confirm word it only reports what it would take away.
internal static class VillageClear
{
    // How far to look round the player.
    internal const float LeastReach = 5f;
    internal const float MostReach = 100f;
    internal const float FirstReach = 30f;
    /// <summary>
    /// Added to a location's exterior radius, which is raised to at least 10, so a location of
    /// radius 25 covers 33 and one of radius 3 covers 18.
    /// </summary>
    internal const float LocationMargin = 8f;
    /// <summary>
    /// A villager counts as living when its stored home lies within this distance of a village
    /// location.
    /// </summary>
    internal const float VillagerHomeReach = 80f;
    /// <summary>
    /// Look stops scanning once this many are doomed, so anything found after that point is neither
    /// removed nor counted as kept.
    /// </summary>
    internal const int MostRemoved = 2000;
    internal const string ConfirmWord = "confirm";

    /// <summary>
    /// Build runs again if the village set came out empty, so a run before the prefabs were ready
    /// does not leave the sets empty for good.
    /// </summary>
    private static bool _built;

    private static readonly HashSet<int> VillagePrefabs = new HashSet<int>();
    private static readonly HashSet<int> PeoplePrefabs = new HashSet<int>();
    private static readonly int CreatorHash = ZDOVars.s_creator;
    private static readonly int ItemsHash = ZDOVars.s_items;
    private static readonly int TamedHash = ZDOVars.s_tamed;
    /// <summary>
    /// Home holds a villager's home position, and a zero vector means none is stored. Any object
    /// with Add above zero is treated as a village object even when its prefab is not in the set.
    /// </summary>
    private static readonly int HomeHash = "MP_VillageHome".GetStableHashCode();
    private static readonly int AddHash = "MP_VillageAdd".GetStableHashCode();

    // The first number among the words, held between the least and the
    // most reach.
    internal static float ReachOf(string arg)
    {
        // The first word that parses as a number wins, then it is clamped: "confirm 50" gives 50,
        // "500" gives 100, "2" gives 5, and no number gives 30.
        var reach = FirstReach;
        foreach (var word in (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            float value;
            if (float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                reach = value;
                break;
            }
        }
        return Mathf.Clamp(reach, LeastReach, MostReach);
    }

    internal static bool Confirmed(string arg)
    {
        // The confirm word may stand anywhere among the words and is matched without regard to
        // case.
        foreach (var word in (arg ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            if (string.Equals(word, ConfirmWord, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    internal static void Run(long sender, string arg, Vector3 where)
    {
        var reach = ReachOf(arg);
        var confirmed = Confirmed(arg);
        var shown = Mathf.RoundToInt(reach).ToString(CultureInfo.InvariantCulture);
        // Build and Look read these instances directly, so without a running world the command
        // stops here.
        if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
        {
            VillageLife.TellPeer(sender, 3, "villages_cmd_no_world", 0);
            return;
        }
        Build();
        var plan = Look(where, reach);
        // With nothing to remove, the command only reports how much was kept as living, whether or
        // not the command was confirmed.
        if (plan.Doomed.Count == 0)
        {
            VillageLife.TellPeer(sender, 3, "villages_clear_none", 0,
                shown, plan.KeptLiving.ToString(CultureInfo.InvariantCulture));
            return;
        }
        var counts = new List<string>();
        foreach (var entry in plan.ByPrefab)
            counts.Add(entry.Key + " x" + entry.Value.ToString(CultureInfo.InvariantCulture));
        // Ordinal sorting keeps the listing in the same order from run to run.
        counts.Sort(StringComparer.Ordinal);
        var listed = string.Join(", ", counts.ToArray());
        var total = plan.Doomed.Count.ToString(CultureInfo.InvariantCulture);
        // A dry run lists what would go and tells how to confirm, and it changes nothing.
        if (!confirmed)
        {
            VillageLife.TellPeer(sender, 3, "villages_clear_dry", 0,
                total, shown, listed, plan.KeptLiving.ToString(CultureInfo.InvariantCulture));
            VillageLife.TellPeer(sender, 3, "villages_clear_how", 0, shown);
            return;
        }
        // Only the plan read during this call is removed, so the report and the removal cover the
        // same objects.
        var removed = Remove(plan);
        Plugin.Log.LogInfo("Admin peer " + sender + " ran villages clear " + shown + " at " +
            Mathf.RoundToInt(where.x) + ", " + Mathf.RoundToInt(where.z) + " and took away " + removed +
            " village leftovers: " + listed + ". Kept " + plan.KeptLiving +
            " that belong to a living village or another place, and " + plan.KeptOwned +
            " that a player built or holds things.");
        VillageLife.TellPeer(sender, 3, "villages_clear_done", 0,
            removed.ToString(CultureInfo.InvariantCulture), shown);
    }

    // The prefabs that make up a village: the trader, the banner, every
    // villager and every networked piece inside a village location.
    private static void Build()
    {
        if (_built && VillagePrefabs.Count > 0) return;
        _built = true;
        VillagePrefabs.Clear();
        PeoplePrefabs.Clear();
        // Traders and villagers go into the people set so the home check can keep them. They are
        // also merged into the village set below so Look picks them up.
        AddPrefab(PeoplePrefabs, "MP_VillageTrader");
        AddPrefab(VillagePrefabs, "MP_VillageBanner");
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.name.StartsWith("MP_Villager", StringComparison.Ordinal))
                AddPrefab(PeoplePrefabs, prefab.name);
        foreach (var location in ZoneSystem.instance.m_locations)
        {
            var name = location?.m_prefabName ?? "";
            if (!VillageLife.IsVillageLocation(name)) continue;
            // Every networked child of the village location's prefab, inactive ones included,
            // counts as a village piece. The prefab root itself is skipped.
            var root = ZoneManager.Instance.GetCustomLocation(name)?.Prefab;
            if (root == null) continue;
            foreach (var view in root.GetComponentsInChildren<ZNetView>(true))
                if (view != null && view.gameObject != root)
                    AddPrefab(VillagePrefabs, Utils.GetPrefabName(view.gameObject));
        }
        foreach (var hash in PeoplePrefabs)
            VillagePrefabs.Add(hash);
        Plugin.Log.LogInfo("Villages clear knows " + VillagePrefabs.Count + " kinds of village objects.");
    }

    private static void AddPrefab(HashSet<int> into, string name)
    {
        if (!string.IsNullOrEmpty(name))
            into.Add(name.GetStableHashCode());
    }

    // The locations near enough to matter, each with the radius it covers,
    // and apart from them the village locations a villager may call home.
    private static List<KeyValuePair<Vector3, float>> Places(Vector3 where, float reach, out List<Vector3> villages)
    {
        var places = new List<KeyValuePair<Vector3, float>>();
        villages = new List<Vector3>();
        foreach (var entry in ZoneSystem.instance.m_locationInstances)
        {
            var instance = entry.Value;
            if (instance.m_location == null) continue;
            var apart = Utils.DistanceXZ(instance.m_position, where);
            // Village locations are gathered out to reach plus 160, a wider ring than the reach
            // itself, because only a villager's home position is compared with them.
            if (VillageLife.IsVillageLocation(instance.m_location.m_prefabName ?? "") && apart <= reach + 160f)
                villages.Add(instance.m_position);
            // A location is kept in the list when its covered circle can overlap the search
            // circle.
            var radius = Mathf.Max(instance.m_location.m_exteriorRadius, 10f) + LocationMargin;
            if (apart <= reach + radius)
                places.Add(new KeyValuePair<Vector3, float>(instance.m_position, radius));
        }
        return places;
    }

    // A plan read off the world but not removed. Held apart so a word reads
    // before anything is changed.
    internal static Plan Look(Vector3 where, float reach)
    {
        var plan = new Plan();
        List<Vector3> villages;
        var places = Places(where, reach, out villages);
        var found = new List<ZDO>();
        var zone = ZoneSystem.GetZone(where);
        // The sectors are stepped by 64 units with one extra ring. A reach of 30 gives a span of
        // 2, which scans a 5 by 5 block of zones, and a reach of 100 gives a 7 by 7 block.
        var span = Mathf.CeilToInt(reach / 64f) + 1;
        for (var x = -span; x <= span; x++)
            for (var z = -span; z <= span; z++)
                ZDOMan.instance.FindSectorObjects(new Vector2s(zone.x + x, zone.y + z),
                    new SimulationDistance(0, 0, false), found, null);
        var seen = new HashSet<ZDOID>();
        foreach (var zdo in found)
        {
            // The seen set makes sure an object listed more than once is counted only once.
            if (zdo == null || !zdo.IsValid() || !seen.Add(zdo.m_uid)) continue;
            if (Utils.DistanceXZ(zdo.GetPosition(), where) > reach) continue;
            var prefab = zdo.GetPrefab();
            var added = zdo.GetInt(AddHash, 0) > 0;
            if (!VillagePrefabs.Contains(prefab) && !added) continue;
            // Ownership is checked first: a creator, a tamed flag or stored items keep the piece
            // even when it stands outside every location.
            if (zdo.GetLong(CreatorHash, 0L) != 0L || zdo.GetBool(TamedHash, false) || zdo.GetString(ItemsHash, "").Length > 0)
            {
                plan.KeptOwned++;
            }
            else if (Living(zdo, prefab, places, villages))
            {
                plan.KeptLiving++;
            }
            else
            {
                if (plan.Doomed.Count >= MostRemoved) break;
                plan.Doomed.Add(zdo);
                var known = ZNetScene.instance.GetPrefab(prefab);
                var name = known != null ? known.name : prefab.ToString(CultureInfo.InvariantCulture);
                int count;
                // The tally is kept under the prefab name, or under the hash number when the scene
                // does not know the prefab.
                plan.ByPrefab[name] = (plan.ByPrefab.TryGetValue(name, out count) ? count : 0) + 1;
            }
        }
        return plan;
    }

    // Whether a piece still belongs somewhere: it stands inside a location,
    // or it is a villager whose home is a village nearby.
    private static bool Living(ZDO zdo, int prefab, List<KeyValuePair<Vector3, float>> places, List<Vector3> villages)
    {
        var at = zdo.GetPosition();
        foreach (var place in places)
            if (Utils.DistanceXZ(place.Key, at) <= place.Value)
                return true;
        // Standing inside a location keeps any piece. Only villagers and traders get the further
        // home check.
        if (!PeoplePrefabs.Contains(prefab)) return false;
        var home = zdo.GetVec3(HomeHash, Vector3.zero);
        if (home == Vector3.zero) return false;
        foreach (var village in villages)
            if (Utils.DistanceXZ(village, home) <= VillagerHomeReach)
                return true;
        return false;
    }

    private static int Remove(Plan plan)
    {
        var session = ZDOMan.GetSessionID();
        var removed = 0;
        foreach (var zdo in plan.Doomed)
        {
            if (zdo == null || !zdo.IsValid()) continue;
            var view = ZNetScene.instance.FindInstance(zdo);
            // The object is taken over by this session before it is destroyed, so the destroy is
            // issued as owner. The scene instance is destroyed when one exists, and otherwise the
            // object is destroyed directly.
            zdo.SetOwnerInternal(session);
            if (view != null)
                ZNetScene.instance.Destroy(view.gameObject);
            else
                ZDOMan.instance.DestroyZDO(zdo);
            removed++;
        }
        return removed;
    }

    internal sealed class Plan
    {
        public readonly List<ZDO> Doomed = new List<ZDO>();
        public readonly Dictionary<string, int> ByPrefab = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Owned objects are tested before living ones, so each kept object is counted in only one
        /// of these two.
        /// </summary>
        public int KeptLiving, KeptOwned;
    }
}
}
