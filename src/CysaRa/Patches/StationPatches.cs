/*
 * Scales crafting-station build range, ward radius and player fall damage from plugin settings,
 * and can send smelter output into nearby chests instead of spawning it. The first values seen on
 * each station and ward are kept in dictionaries keyed by the component, so every reapplication
 * multiplies the original and never an already-scaled value. Init hooks ApplyAll to
 * ConfigSync.Changed, so a settings change reaches objects already spawned. Destroyed Unity
 * objects compare equal to null, which is how the prune methods find stale entries. Smelter output
 * is only diverted once a planning pass shows the whole stack fits in the chests in range.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class StationPatches
    {
        /// <summary>
        /// The station's own values before any change, so the range multiplier and the roof and
        /// fire switch can be reapplied from scratch each time.
        /// </summary>
        private struct StationBase
        {
            public float Range;
            public bool Roof;
            public bool Fire;
        }

        private static readonly Dictionary<CraftingStation, StationBase> Stations =
            new Dictionary<CraftingStation, StationBase>();

        private static readonly Dictionary<PrivateArea, float> Wards =
            new Dictionary<PrivateArea, float>();

        /// <summary>
        /// Dictionary size at which the next new entry first triggers a prune; afterwards it
        /// becomes twice the surviving count with a floor of 256, so 300 live stations after a
        /// prune push the next prune to 600.
        /// </summary>
        private static int _stationPrune = 256;
        private static int _wardPrune = 256;

        /// <summary>
        /// Must run during startup for setting changes to be pushed onto stations and wards that
        /// already exist.
        /// </summary>
        internal static void Init()
        {
            ConfigSync.Changed += ApplyAll;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), "Start")]
        private static void StationStart(CraftingStation __instance) =>
            ApplyStation(__instance);

        /// <summary>
        /// The multiplier is clamped below at 1, so range can grow but never shrink: a base of 20
        /// with 0.5 stays 20, with 1.5 becomes 30. Roof and fire requirements are only cleared
        /// while StationsAnywhere is on, and go back to the station's own values when it is off.
        /// </summary>
        private static void ApplyStation(CraftingStation station)
        {
            if (station == null || Plugin.WorkbenchRangeMultiplier == null)
                return;
            if (!Stations.TryGetValue(station, out StationBase original))
            {
                original = new StationBase
                {
                    Range = station.m_rangeBuild,
                    Roof = station.m_craftRequireRoof,
                    Fire = station.m_craftRequireFire
                };
                // Pruning happens only when a new station is added, before the insert, so stale
                // entries cannot grow the table without bound.
                if (Stations.Count >= _stationPrune)
                {
                    PruneStations();
                    _stationPrune = Mathf.Max(256, Stations.Count * 2);
                }

                Stations[station] = original;
            }

            station.m_rangeBuild = original.Range *
                Mathf.Max(1f, Plugin.WorkbenchRangeMultiplier.Value);

            bool anywhere = Plugin.StationsAnywhere.Value;
            station.m_craftRequireRoof = original.Roof && !anywhere;
            station.m_craftRequireFire = original.Fire && !anywhere;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CraftingStation), "GetStationBuildRange")]
        private static void RingMatchesRange(CraftingStation __instance, float __result)
        {
            if (__instance == null || __instance.m_areaMarker == null || __result <= 0f)
                return;
            // Placement ring is resized to the range the game just computed, so it matches any
            // scaling done in ApplyStation.
            var circle = __instance.m_areaMarker.GetComponent<CircleProjector>();
            if (circle == null)
                return;
            circle.m_radius = __result;

            // Roughly one segment per half metre of range keeps the drawing round
            // instead of obviously made of straight lines.
            int segments = Mathf.Clamp(Mathf.CeilToInt(__result * 2f), 20, 240);
            // For example 15 m of range gives 30 segments, anything under 10 m stays at the floor
            // of 20, and from 120 m on the count stays at 240.
            if (circle.m_nrOfSegments != segments)
                circle.m_nrOfSegments = segments;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        private static void WardAwake(PrivateArea __instance) => ApplyWard(__instance);

        /// <summary>
        /// The multiplier is clamped to 0.5 to 10, so a stored radius of 32 becomes 64 at 2 and 16
        /// at 0.2.
        /// </summary>
        private static void ApplyWard(PrivateArea ward)
        {
            if (ward == null || Plugin.WardRangeMultiplier == null)
                return;
            if (!Wards.TryGetValue(ward, out float original))
            {
                original = ward.m_radius;
                if (Wards.Count >= _wardPrune)
                {
                    PruneWards();
                    _wardPrune = Mathf.Max(256, Wards.Count * 2);
                }

                Wards[ward] = original;
            }

            ward.m_radius = original * Mathf.Clamp(Plugin.WardRangeMultiplier.Value, 0.5f, 10f);

            // The visual marker is drawn from its own copy of the radius, so the
            // circle you see would stay the old size while the ward itself grows.
            if (ward.m_areaMarker != null)
                ward.m_areaMarker.m_radius = ward.m_radius;
        }

        /// <summary>
        /// Unity's overloaded == reports a destroyed component as null even though the dictionary
        /// still holds the reference; keys are gathered first because removing from a dictionary
        /// while enumerating it throws.
        /// </summary>
        private static void PruneStations()
        {
            var dead = new List<CraftingStation>();
            foreach (var station in Stations.Keys)
                if (station == null)
                    dead.Add(station);
            foreach (var station in dead)
                Stations.Remove(station);
        }

        private static void PruneWards()
        {
            var dead = new List<PrivateArea>();
            foreach (var ward in Wards.Keys)
                if (ward == null)
                    dead.Add(ward);
            foreach (var ward in dead)
                Wards.Remove(ward);
        }

        /// <summary>
        /// Prunes first, then reapplies from copies of the key lists so the dictionaries are not
        /// being enumerated while ApplyStation and ApplyWard run.
        /// </summary>
        internal static void ApplyAll()
        {
            PruneStations();
            foreach (var station in new List<CraftingStation>(Stations.Keys))
                ApplyStation(station);

            PruneWards();
            foreach (var ward in new List<PrivateArea>(Wards.Keys))
                ApplyWard(ward);
        }

        /// <summary>
        /// Only fall hits on players are changed. The multiplier is clamped to 0 to 5 before the
        /// cap: 80 damage at 1.5 becomes 120, and a 50 percent cap on 100 max health lowers it to
        /// 50.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void ScaleFallDamage(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_hitType != HitData.HitType.Fall || __instance == null ||
                !__instance.IsPlayer() || Plugin.FallDamageMultiplier == null)
                return;

            float multiplier = Mathf.Clamp(Plugin.FallDamageMultiplier.Value, 0f, 5f);
            if (multiplier != 1f)
                hit.m_damage.m_damage *= multiplier;
            if (Plugin.FallDamageCap != null)
                hit.m_damage.m_damage = CapFall(hit.m_damage.m_damage, __instance.GetMaxHealth(),
                    Plugin.FallDamageCap.Value);
        }

        /// <summary>
        /// Limits fall damage to a percentage of maximum health; 100 or more leaves it as it is.
        /// </summary>
        internal static float CapFall(float damage, float maxHealth, int percent)
        {
            // A percent of 0 removes all fall damage; a player with max health of 0 or less keeps
            // the damage unchanged. With 200 max health and 25 percent, any fall above 50 is cut
            // to 50.
            int cap = Mathf.Clamp(percent, 0, 100);
            if (cap >= 100 || maxHealth <= 0f)
                return damage;
            return Mathf.Min(damage, maxHealth * cap / 100f);
        }

        /// <summary>
        /// Whether a station pours its output into nearby chests.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "Spawn")]
        private static bool SpawnIntoChest(Smelter __instance, string ore, ref int stack) =>
            IntoChests(__instance, ore, ref stack);

        /// <summary>
        /// Harmony prefix result: true lets Smelter.Spawn run with the possibly reduced stack,
        /// false skips it. The conversion chosen is the first non-null entry whose source is null
        /// or whose source object name equals the ore.
        /// </summary>
        internal static bool IntoChests(Smelter __instance, string ore, ref int stack)
        {
            if (__instance == null || Plugin.SmeltersFillChests == null ||
                !Plugin.SmeltersFillChests.Value || stack <= 0)
                return true;

            Smelter.ItemConversion conversion = null;
            foreach (var entry in __instance.m_conversion)
            {
                if (entry == null)
                    continue;
                if (entry.m_from == null || entry.m_from.gameObject.name == ore)
                {
                    conversion = entry;
                    break;
                }
            }
            if (conversion == null || conversion.m_to == null || conversion.m_to.m_itemData == null)
                return true;

            Vector3 from = __instance.m_outputPoint != null
                ? __instance.m_outputPoint.position
                : __instance.transform.position;
            // Range setting is clamped to 5 to 50 m and then passed through StationRules for this
            // kind of station.
            float range = Content.StationRules.Range(Content.StationRules.KindOf(__instance),
                Mathf.Clamp(Plugin.SmelterChestRange.Value, 5f, 50f));
            List<Container> chests = Nearby.Containers(from, range);
            if (chests == null || chests.Count == 0)
                return true;

            // Locked chests are removed only while the lock feature is on; if none remain the
            // output spawns as usual.
            if (Content.ChestLock.On)
            {
                chests = chests.FindAll(c => !Content.ChestLock.Locked(c));
                if (chests.Count == 0)
                    return true;
            }

            // A single template carries the output prefab, stack and world level; each chest gets
            // its own clone so inventories never share one item object.
            var template = conversion.m_to.m_itemData.Clone();
            template.m_dropPrefab = conversion.m_to.gameObject;
            template.m_stack = stack;
            template.m_worldLevel = (byte)Game.m_worldLevel;

            // Chests that already rank higher for this item first, then the nearest.
            string itemName = template.m_shared.m_name;
            // Descending by DepositRank, since rb is compared to ra; equal ranks fall back to
            // nearest first.
            chests.Sort((a, b) =>
            {
                int ra = Content.StorageRoutes.DepositRank(a, itemName);
                int rb = Content.StorageRoutes.DepositRank(b, itemName);
                if (ra != rb)
                    return rb.CompareTo(ra);
                return Vector3.Distance(a.transform.position, from)
                    .CompareTo(Vector3.Distance(b.transform.position, from));
            });

            // Work out whether the whole stack fits before touching any chest.
            int planned = 0;
            // Each chest is asked only for what is still unplanned, so with a stack of 10, chests
            // taking 6 and 4 complete the plan.
            foreach (var chest in chests)
            {
                planned += RoomFor(chest, template, stack - planned);
                if (planned >= stack)
                    break;
            }
            if (planned < stack)
                return true;

            // Second pass does the real adds; a failed AddItem leaves remaining unchanged, so the
            // result can fall short of the plan.
            int remaining = stack;
            foreach (var chest in chests)
            {
                if (remaining <= 0)
                    break;
                int room = RoomFor(chest, template, remaining);
                if (room <= 0)
                    continue;
                var nview = chest.GetComponent<ZNetView>();
                // Ownership is claimed before the inventory is changed so the write is made by the
                // object's owner.
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                    nview.ClaimOwnership();
                var copy = template.Clone();
                copy.m_stack = room;
                if (chest.GetInventory().AddItem(copy))
                    remaining -= room;
            }

            // Nothing placed at all: no effect is played and the game spawns the full stack.
            if (remaining >= stack)
                return true;

            // A stack of 5 with 3 placed leaves stack 2 for the game to spawn; all 5 placed
            // returns false and the game's spawn is skipped.
            __instance.m_produceEffects.Create(__instance.transform.position,
                __instance.transform.rotation);

            // Whatever did not fit is left for the game to spawn as usual.
            if (remaining > 0)
            {
                stack = remaining;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Largest amount of this item, up to the wanted count, that fits in one chest.
        /// </summary>
        private static int RoomFor(Container container, ItemDrop.ItemData item, int wanted)
        {
            if (container == null || wanted <= 0)
                return 0;
            var inventory = container.GetInventory();
            if (inventory == null || !inventory.CanAddItem(item, 1))
                return 0;

            // Binary search for the largest count CanAddItem accepts, knowing 1 fits: wanted 10
            // where 6 fit tries 6 (fits), 8 (no), 7 (no) and returns 6.
            int low = 1, high = wanted;
            while (low < high)
            {
                // The +1 rounds mid upward so low = mid always moves; rounding down would loop
                // forever at low 1, high 2.
                int mid = low + (high - low + 1) / 2;
                if (inventory.CanAddItem(item, mid))
                    low = mid;
                else
                    high = mid - 1;
            }
            return low;
        }
    }
}
