using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CysaRa.Patches;
using UnityEngine;
using static ItemDrop;

namespace CysaRa.Content
{
    /// <summary>
    /// Makes stations fuel themselves from the chests around them, so a smelter and its kiln keep going
    /// while the person running them is off on something else.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>Fuel is written straight into the station's fuel level, and ore and cooking items are added
    /// through the station's own calls.</description></item>
    /// <item><description>Each unit taken leaves the configured amount behind in the chests.</description></item>
    /// <item><description>Whether a station takes part, and how far its search reaches, is asked of
    /// <see cref="StationRules"/>.</description></item>
    /// <item><description>Finished goods are collected back into the same chests when collecting is switched on;
    /// and the kiln is not refilled once the chests already hold the configured number of its products.</description></item>
    /// </list>
    /// Only the owner of the station's network object runs it for a given station, so nothing is added twice.
    /// </remarks>
    [HarmonyPatch]
    internal static class StationAutomation
    {
        private static readonly Dictionary<int, float> NextLook = new Dictionary<int, float>();
        private static readonly List<int> Stale = new List<int>();
        private static readonly List<Container> Found = new List<Container>();
        private static readonly Dictionary<int, KeyValuePair<float, bool>> Tending = new Dictionary<int, KeyValuePair<float, bool>>();

        // The ward list and the ward's own checks are private, so they are looked up rather than called directly.
        private static readonly System.Reflection.FieldInfo AreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        /// <summary>
        /// These lookups can come back null. Every use checks for null first and falls back to
        /// letting the chest through or to skipping the step.
        /// </summary>
        private static readonly System.Func<PrivateArea, bool> AreaEnabled = SafeAccess.Call<System.Func<PrivateArea, bool>>(typeof(PrivateArea), "IsEnabled", System.Type.EmptyTypes);
        private static readonly System.Func<PrivateArea, long, bool> AreaPermits = SafeAccess.Call<System.Func<PrivateArea, long, bool>>(typeof(PrivateArea), "IsPermitted", typeof(long));

        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView = SafeAccess.FieldRef<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView = SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView = SafeAccess.FieldRef<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = SafeAccess.FieldRef<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Beehive, ZNetView> HiveView = SafeAccess.FieldRef<Beehive, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<SapCollector, ZNetView> SapView = SafeAccess.FieldRef<SapCollector, ZNetView>("m_nview");
        private static readonly System.Action<Smelter, string, bool> QueueOre = SafeAccess.Call<System.Action<Smelter, string, bool>>(typeof(Smelter), "QueueOre");
        private static readonly System.Func<CookingStation, bool> FireLit = SafeAccess.Call<System.Func<CookingStation, bool>>(typeof(CookingStation), "IsFireLit");
        private static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");

        private static bool _broken;

        /// <summary>
        /// Whether stations tend themselves at all.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// How many of one product the chests may hold before a kiln is no longer fed.
        /// </summary>
        internal static Synced<int> KilnStopsAt;

        /// <summary>
        /// How much to leave in the chests the station takes from, summed across them.
        /// </summary>
        internal static Synced<int> LeaveInChests;

        /// <summary>
        /// Seconds between scans of a station's surroundings.
        /// </summary>
        private const float Every = 4f;
        /// <summary>
        /// These are the cooking slot status values for a finished dish and a burnt one. Both kinds
        /// are collected.
        /// </summary>
        private const int Done = 1;
        private const int Burnt = 2;

        /// <summary>
        /// Whether the whole patch is switched on and has not been turned off because it failed once.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && !_broken;

        /// <summary>
        /// Whether finished goods are drawn back into the chests rather than left inside the station.
        /// </summary>
        private static bool Collect => On && Plugin.SmeltersFillChests != null && Plugin.SmeltersFillChests.Value;

        /// <summary>
        /// How far a station reaches for chests, in metres - never less than 5 nor more than 50.
        /// </summary>
        internal static float BaseReach => Reach;

        /// <summary>
        /// With no setting, the reach is 10 m. Otherwise it is held between 5 m and 50 m.
        /// </summary>
        private static float Reach => Plugin.SmelterChestRange == null ? 10f : UnityEngine.Mathf.Clamp(Plugin.SmelterChestRange.Value, 5f, 50f);

        /// <summary>
        /// A negative reserve counts as 0.
        /// </summary>
        private static int Keep => LeaveInChests == null ? 0 : Mathf.Max(0, LeaveInChests.Value);

        /// <summary>
        /// Whether this station's surroundings should be worked over now. A station is looked at at most
        /// once every four to five and a half seconds, and only by the owner of its network object.
        /// </summary>
        private static bool Due(Component station, ZNetView view, string kind)
        {
            // Only the owner of the network object does the work. This keeps two clients from
            // taking items from the chests for the same station.
            if (station == null || view == null || !view.IsValid() || !view.IsOwner() || !StationFillPatches.KindListed(kind))
            {
                return false;
            }

            // The Unity instance ID is only valid for this session. A station that is reloaded
            // gets a new ID and starts with no entry.
            int handle = station.GetInstanceID();
            float now = Time.time;

            if (NextLook.TryGetValue(handle, out float due) && now < due)
            {
                return false;
            }

            // A random extra of up to 1.5 seconds spreads stations out, so many stations loaded
            // together do not all scan on the same frame.
            NextLook[handle] = now + Every + UnityEngine.Random.Range(0f, 1.5f);

            // Once more than 4096 stations are tracked, entries whose next look was due over a
            // minute ago are dropped. Those stations have most likely unloaded, so their instance
            // IDs are not updated any more.
            if (NextLook.Count > 4096)
            {
                // Stale is a shared list, reused here, so the dictionary is not changed while it
                // is being iterated.
                Stale.Clear();
                foreach (KeyValuePair<int, float> pair in NextLook)
                {
                    if (pair.Value < now - 60f)
                    {
                        Stale.Add(pair.Key);
                    }
                }

                foreach (int key in Stale)
                {
                    NextLook.Remove(key);
                }
            }

            // The timer is moved forward before the rules are checked, so a station that is not
            // allowed is also only rechecked on this schedule.
            return StationRules.Allowed(station, view);
        }

        /// <summary>
        /// Runs one station's work and switches the whole feature off for the rest of this session if it
        /// throws, so one failing station does not spam the log.
        /// </summary>
        private static void Guard(System.Action work)
        {
            try
            {
                work();
            }
            catch (System.Exception e)
            {
                // The flag is static and is never reset, so one exception stops every station
                // until the game restarts.
                _broken = true;
                Plugin.Log.LogError("Stations fuel themselves tripped up and is off until the game restarts. " + e);
            }
        }

        /// <summary>
        /// Who built the station, or 0 when it is not a piece.
        /// </summary>
        private static long Builder(Component station)
        {
            // The Piece can be on the station or on a parent of it, for stations built as part of
            // a larger piece.
            Piece piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();

            return piece == null ? 0L : piece.GetCreator();
        }

        /// <summary>
        /// Whether a smelter or fire is tended by this feature: listed, not paused, allowed and with at least
        /// one chest in reach. The answer is cached for ten seconds per station.
        /// </summary>
        internal static bool Tends(Component station)
        {
            if (!On || station == null || (!(station is global::Smelter) && !(station is Fireplace)))
            {
                return false;
            }

            ZNetView view = station.GetComponent<ZNetView>();

            if (view == null || !view.IsValid())
            {
                return false;
            }

            if (!StationFillPatches.KindListed(station is Fireplace ? "fires" : StationFillPatches.KindOf(view)))
            {
                return false;
            }

            int handle = station.GetInstanceID();
            float now = Time.time;

            if (Tending.TryGetValue(handle, out KeyValuePair<float, bool> cached) && now < cached.Key)
            {
                return cached.Value;
            }

            // A paused station counts as not tended.
            bool alive = !StationPause.Paused(view) && StationRules.Allowed(station, view) && Chests(station).Count > 0;

            // The whole cache is cleared at this size instead of being pruned. Each station is
            // then simply worked out again on its next query.
            if (Tending.Count > 2048)
            {
                Tending.Clear();
            }

            Tending[handle] = new KeyValuePair<float, bool>(now + 10f, alive);

            return alive;
        }

        /// <summary>
        /// Every container worth taking from that is in reach, nearest first. Only player-built chests
        /// that are public or built by the station's builder, that the builder may use, and that are not
        /// in use or locked count; a chest inside somebody else's ward is left out unless the ward permits
        /// the builder.
        /// </summary>
        internal static List<Container> Chests(Component station)
        {
            // Found is a shared list that every call reuses. Callers must use the result before
            // they call Chests again, and must not keep it.
            Found.Clear();

            Vector3 at = station.transform.position;
            // Distances are compared as squares so no square root is needed. A reach of 10 m
            // becomes a limit of 100.
            float edge = StationRules.Reach(station, Reach, null);
            float range = edge * edge;
            long user = Builder(station);

            foreach (Container chest in ContainerRegistry.Live())
            {
                if (chest == null || !chest.isActiveAndEnabled)
                {
                    continue;
                }

                if ((chest.transform.position - at).sqrMagnitude > range)
                {
                    continue;
                }

                ZNetView view = chest.GetComponent<ZNetView>();

                // Never a companion's feed chest, a creature's inventory or a tombstone.
                if (view == null || !view.IsValid() || chest.GetInventory() == null || chest.GetComponent<Character>() != null || chest.GetComponent<TombStone>() != null || CompanionFeeder.IsFeeder(chest))
                {
                    continue;
                }

                // Only pieces a player placed are used, so chests found in the world are never
                // emptied.
                Piece material = chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>();

                if (material == null || !material.IsPlacedByPlayer())
                {
                    continue;
                }

                // Not while somebody has it open or it is locked.
                if (chest.IsInUse() || SharedChests.InUseAnywhere(chest) || ChestLock.Locked(chest))
                {
                    continue;
                }

                // Only ours - or, for a public one, anybody's.
                if (chest.m_privacy != Container.PrivacySetting.Public && material.GetCreator() != user)
                {
                    continue;
                }

                if (!PieceAccess.MayUse(chest, user))
                {
                    continue;
                }

                if (chest.m_checkGuardStone && !WardAllows(chest.transform.position, at, user))
                {
                    continue;
                }

                Found.Add(chest);
            }

            // Nearest first. Take works from the end of this list, and Put re-sorts its own copy
            // by deposit rank.
            Found.Sort((Container a, Container b) =>
            {
                Vector3 x = a.transform.position - at;
                float ax = x.sqrMagnitude;
                return ax.CompareTo((b.transform.position - at).sqrMagnitude);
            });

            return Found;
        }

        private static bool WardAllows(Vector3 chest, Vector3 station, long builder)
        {
            // If the ward list or its enabled check cannot be reached, no ward blocks any chest.
            if (AreaEnabled == null || !(AreasField?.GetValue(null) is List<PrivateArea> areas))
            {
                return true;
            }

            foreach (PrivateArea area in areas)
            {
                // Only wards that cover the chest and do not also cover the station are looked at.
                // A ward around both is taken to already allow the station to reach the chest.
                if (area == null || !AreaEnabled(area) || Utils.DistanceXZ(area.transform.position, chest) >= area.m_radius || Utils.DistanceXZ(area.transform.position, station) < area.m_radius)
                {
                    continue;
                }

                Piece material = area.GetComponent<Piece>();

                // A ward built by the station's own builder never blocks.
                if (builder != 0L && material != null && material.GetCreator() == builder)
                {
                    continue;
                }

                // Someone else's ward: only a known builder the ward permits may take from it.
                if (builder == 0L || AreaPermits == null || !AreaPermits(area, builder))
                {
                    return false;
                }
            }

            return true;
        }

        private static int Count(List<Container> chests, string shared)
        {
            int total = 0;

            foreach (Container chest in chests)
            {
                total += chest.GetInventory().CountItems(shared);
            }

            return total;
        }

        private static int Take(List<Container> chests, string shared, int wanted)
        {
            // What the rules say must stay behind is never taken.
            int stock = Count(chests, shared) - StationRules.Keep(shared, Keep);

            wanted = Mathf.Min(wanted, stock);

            if (wanted <= 0)
            {
                return 0;
            }

            int taken = 0;

            // Chests are emptied from the end of the list, and the list is sorted nearest first,
            // so the farthest chests give up their stock before the near ones do.
            for (int i = chests.Count - 1; i >= 0 && taken < wanted; i--)
            {
                Container chest = chests[i];
                Inventory inventory = chest.GetInventory();
                int held = inventory.CountItems(shared);

                // A chest whose network object this client cannot take over for writing is
                // skipped. The loop can then end with less taken than the stock count promised, so
                // callers have to use the returned amount.
                if (held <= 0 || !Nearby.OwnForWrite(chest))
                {
                    continue;
                }

                int grabbed = Mathf.Min(held, wanted - taken);

                inventory.RemoveItem(shared, grabbed);
                taken += grabbed;
            }

            return taken;
        }

        /// <summary>
        /// How many of that item the chests can take, up to <paramref name="wanted"/>, found per chest by
        /// asking the inventory whether a given amount fits.
        /// </summary>
        internal static int Room(List<Container> chests, ItemData item, int wanted)
        {
            int room = 0;

            foreach (Container chest in chests)
            {
                Inventory inventory = chest.GetInventory();

                if (inventory == null || !inventory.CanAddItem(item, 1))
                {
                    continue;
                }

                // This searches for the largest amount between 1 and what is still wanted that
                // this inventory says it can take. The check just above has already shown that 1
                // fits, so low starts as a known good answer.
                int low = 1;
                // If an earlier chest already covered everything wanted, high can be 0 or less.
                // The loop is then skipped, and low still adds 1 for this chest.
                int high = wanted - room;

                while (low < high)
                {
                    // The +1 rounds the midpoint up, so low = mid always moves forward. With low 3
                    // and high 4, mid is 4 rather than 3, and the search cannot get stuck.
                    int mid = low + (high - low + 1) / 2;

                    if (inventory.CanAddItem(item, mid))
                    {
                        low = mid;
                    }
                    else
                    {
                        high = mid - 1;
                    }
                }

                room += low;

                if (room >= wanted)
                {
                    return wanted;
                }
            }

            return room;
        }

        private static bool Put(List<Container> chests, GameObject prefab, int amount)
        {
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();

            if (drop == null || amount <= 0)
            {
                return false;
            }

            // The item data is cloned so the prefab's shared ItemData is never changed. The stack
            // size and world level are set on the copy only.
            ItemData fancy = drop.m_itemData.Clone();

            fancy.m_dropPrefab = prefab;
            fancy.m_stack = 1;
            fancy.m_worldLevel = (byte) Game.m_worldLevel;

            string shared = fancy.m_shared.m_name;

            // The chests ranked highest for this item are filled first.
            List<Container> ranked = new List<Container>(chests);

            ranked.Sort((Container a, Container b) => Rank(b, shared).CompareTo(Rank(a, shared)));

            // Nothing goes in unless the whole amount fits across the chests. This keeps a batch
            // from being split between the chests and the station.
            if (Room(ranked, fancy, amount) < amount)
            {
                return false;
            }

            int left = amount;
            int perStack = Mathf.Max(1, fancy.m_shared.m_maxStackSize);
            Dictionary<Inventory, int> added = new Dictionary<Inventory, int>();

            foreach (Container chest in ranked)
            {
                if (left <= 0)
                {
                    break;
                }

                Inventory inventory = chest.GetInventory();

                // Each round adds no more than one full stack. With a max stack of 50 and 120 to
                // store, this adds 50, then 50, then 20, as long as the chest keeps taking them.
                while (left > 0 && inventory.CanAddItem(fancy, 1) && Nearby.OwnForWrite(chest))
                {
                    // The one-chest room check caps this stack at what this chest can hold right
                    // now, so AddItem is never asked to take more than fits.
                    int s = Room(new List<Container>() { chest }, fancy, Mathf.Min(left, perStack));

                    if (s <= 0)
                    {
                        break;
                    }

                    ItemData stack = fancy.Clone();

                    stack.m_stack = s;

                    if (!inventory.AddItem(stack))
                    {
                        break;
                    }

                    left -= s;
                    added[inventory] = (added.TryGetValue(inventory, out int had) ? had : 0) + s;
                }
            }

            // A batch that did not fully fit is taken back out, so it stays whole in the station.
            if (left > 0)
            {
                foreach (KeyValuePair<Inventory, int> pair in added)
                {
                    pair.Key.RemoveItem(shared, pair.Value);
                }

                return false;
            }

            // Whether the whole amount was put away.
            return true;
        }

        private static int Rank(Container chest, string shared)
        {
            return StorageRoutes.DepositRank(chest, shared);
        }

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static void FeedSmelter(Smelter __instance)
        {
            if (!On || SmelterView == null)
            {
                return;
            }

            ZNetView view = SmelterView(__instance);

            if (view == null || !view.IsValid())
            {
                return;
            }

            string kind = StationFillPatches.KindOf(view);

            if (!Due(__instance, view, kind))
            {
                return;
            }

            Guard(() => Smelter(__instance, view, kind));
        }

        private static void Smelter(Smelter station, ZNetView view, string kind)
        {
            // A paused station is neither refuelled nor given more ore.
            if (StationPause.Paused(view))
            {
                return;
            }

            List<Container> chests = Chests(station);

            if (chests.Count == 0 || AllMade(station, chests, kind))
            {
                return;
            }

            ZDO zdo = view.GetZDO();

            if (station.m_maxFuel > 0 && station.m_fuelItem != null && !StationRules.Leaves(station, view, station.m_fuelItem))
            {
                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                // The fuel gap is rounded down, so part of a unit is never filled. With a max of
                // 10 and 7.6 in the station, 2 are wanted, not 3.
                int wanted = Mathf.FloorToInt(station.m_maxFuel - fuel);
                int taken = Take(chests, station.m_fuelItem.m_itemData.m_shared.m_name, wanted);

                if (taken > 0)
                {
                    // This fuel write is not clamped. It depends on Take never returning more than
                    // wanted.
                    zdo.Set(ZDOVars.s_fuel, fuel + taken);
                    station.m_fuelAddedEffects.Create(station.transform.position, station.transform.rotation, station.transform, 1f);
                }
            }

            if (station.m_maxOre <= 0 || QueueOre == null)
            {
                return;
            }

            // Queued ore is read from the ZDO, so what is already waiting counts against the
            // station's capacity.
            int room = station.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0);

            if (room <= 0 || KilnFull(station, chests, kind))
            {
                return;
            }

            // With a queue set, only the input the queue names next is fed.
            bool steered = StationQueue.Steer(view, station, out StationQueue.Head head);

            if (steered && head.Finished)
            {
                return;
            }

            bool added = false;

            foreach (Smelter.ItemConversion conversion in station.m_conversion)
            {
                if (room <= 0)
                {
                    break;
                }

                if (conversion == null || !conversion.m_from || !conversion.m_to)
                {
                    continue;
                }

                if (steered && conversion.m_from.gameObject.name != head.Input.gameObject.name)
                {
                    continue;
                }

                // The kiln's refused woods and the rules' reserved inputs are skipped, but later
                // conversions may still be fed.
                if (KilnWood.Refuses(station, conversion.m_from.gameObject.name) || StationRules.Leaves(station, view, conversion.m_from))
                {
                    continue;
                }

                // Nothing more of a product the chests already hold enough of.
                if (Made(chests, conversion.m_to, kind))
                {
                    continue;
                }

                // With a queue set, no more than the queue still needs is taken. The pass stops
                // after the first input that is fed, so Advance sees a single batch.
                int wanted = steered ? Mathf.Min(room, head.Left) : room;
                int taken = Take(chests, conversion.m_from.m_itemData.m_shared.m_name, wanted);

                // QueueOre is called once for each item, so each unit taken from the chests
                // becomes exactly one queued unit.
                for (int i = 0; i < taken; i++)
                {
                    QueueOre(station, conversion.m_from.gameObject.name, false);
                }

                if (taken > 0)
                {
                    room -= taken;
                    added = true;

                    if (steered)
                    {
                        StationQueue.Advance(view, station, taken);

                        break;
                    }
                }
            }

            // One effect a pass, and only when something was added.
            if (added)
            {
                station.m_oreAddedEffects.Create(station.transform.position, station.transform.rotation, null, 1f);
            }
        }

        /// <summary>
        /// Whether the chests already hold as much of what a conversion makes as the rules allow.
        /// </summary>
        private static bool Made(List<Container> chests, ItemDrop product, string kind)
        {
            int most = StationRules.MostFor(kind);

            return most > 0 && product?.m_itemData?.m_shared != null && StationRuleMath.Reached(Count(chests, product.m_itemData.m_shared.m_name), most);
        }

        /// <summary>
        /// Whether the chests already hold enough of every product this station makes. A station with
        /// no limit set for its kind is never judged done.
        /// </summary>
        private static bool AllMade(Smelter station, List<Container> chests, string kind)
        {
            // With no limit set for the kind, the station is never judged done. Without this, an
            // empty list of conversions would count as done.
            if (StationRules.MostFor(kind) <= 0 || station.m_conversion == null || station.m_conversion.Count == 0)
            {
                return false;
            }

            foreach (Smelter.ItemConversion conversion in station.m_conversion)
            {
                if (conversion != null && conversion.m_to != null && !Made(chests, conversion.m_to, kind))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether this is a kiln while the chests already hold at least the configured number of any of
        /// its products; 0 never stops it.
        /// </summary>
        private static bool KilnFull(Smelter station, List<Container> chests, string kind)
        {
            int enough = KilnStopsAt != null ? KilnStopsAt.Value : 0;

            // This check is only for the kiln, and a limit of 0 or less turns it off.
            if (kind != "kiln" || enough <= 0)
            {
                return false;
            }

            foreach (Smelter.ItemConversion conversion in station.m_conversion)
            {
                // One product over the limit stops the kiln, even if another of its products is
                // still below it.
                if (conversion != null && conversion.m_to != null && Count(chests, conversion.m_to.m_itemData.m_shared.m_name) >= enough)
                {
                    return true;
                }
            }

            return false;
        }

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        private static void FeedFire(Fireplace __instance)
        {
            // A fire with endless fuel, or one that cannot be refilled, is left as it is.
            if (!On || FireView == null || __instance.m_fuelItem == null || !__instance.m_canRefill || __instance.m_infiniteFuel)
            {
                return;
            }

            ZNetView view = FireView(__instance);

            if (!Due(__instance, view, "fires") || FireKeeping.Resting(view) || StationPause.Paused(view))
            {
                return;
            }

            Guard(() =>
            {
                ZDO zdo = view.GetZDO();
                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int wanted = Mathf.FloorToInt(__instance.m_maxFuel - fuel);

                if (wanted <= 0 || StationRules.Leaves(__instance, view, __instance.m_fuelItem))
                {
                    return;
                }

                List<Container> chests = Chests(__instance);

                if (chests.Count == 0)
                {
                    return;
                }

                int taken = Take(chests, __instance.m_fuelItem.m_itemData.m_shared.m_name, wanted);

                if (taken > 0)
                {
                    // Fires are clamped to their maximum fuel; smelters and cooking stations are
                    // not.
                    zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + taken, 0f, __instance.m_maxFuel));
                    __instance.m_fuelAddedEffects.Create(__instance.transform.position, __instance.transform.rotation, null, 1f);
                }
            });
        }

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static void FeedCooking(CookingStation __instance)
        {
            if (!On || CookView == null)
            {
                return;
            }

            ZNetView view = CookView(__instance);

            if (!Due(__instance, view, "cookingstation"))
            {
                return;
            }

            Guard(() => Cooking(__instance, view));
        }

        private static void Cooking(CookingStation station, ZNetView view)
        {
            // A companion tending this station takes care of it instead.
            if (CompanionJobs.CookTends(station.transform.position))
            {
                return;
            }

            List<Container> chests = Chests(station);

            if (chests.Count == 0)
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            bool paused = StationPause.Paused(view);

            if (!paused && station.m_useFuel && station.m_fuelItem != null && !FireKeeping.OvenForever() && !StationRules.Leaves(station, view, station.m_fuelItem))
            {
                float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int wanted = Mathf.FloorToInt(station.m_maxFuel - fuel);
                int taken = wanted > 0 ? Take(chests, station.m_fuelItem.m_itemData.m_shared.m_name, wanted) : 0;

                if (taken > 0)
                {
                    zdo.Set(ZDOVars.s_fuel, fuel + taken);
                    station.m_fuelAddedEffects.Create(station.transform.position, station.transform.rotation, station.transform, 1f);
                }
            }

            // Finished or burnt slots go back into the same chests; without collecting nothing more is done here.
            if (!Collect || station.m_slots == null || ObjectDB.instance == null)
            {
                return;
            }

            // Finished or burnt dishes are collected even while the station is paused. Only adding
            // new fuel and ingredients stops during a pause.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string dish = zdo.GetString("slot" + i, "");
                int state = zdo.GetInt("slotstatus" + i, 0);

                // An empty slot name, or any state other than done or burnt, means the slot is
                // empty or still cooking.
                if (dish.Length == 0 || (state != Done && state != Burnt))
                {
                    continue;
                }

                if (Put(chests, ObjectDB.instance.GetItemPrefab(dish), 1))
                {
                    // The slot's name, its timer and its status are all cleared, so the station
                    // sees an empty slot. A matching visual update is then sent to every client.
                    zdo.Set("slot" + i, "");
                    zdo.Set("slot" + i, 0f);
                    zdo.Set("slotstatus" + i, 0);

                    view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", new object[] { i, "" });
                }
            }

            // A station that needs fire checks for it only when it does not burn its own fuel. A
            // station that burns fuel is checked against its fuel level below.
            if (paused || station.m_requireFire && !station.m_useFuel && !FireUnder(station))
            {
                return;
            }

            // A station that burns fuel does not cook without it.
            if (station.m_useFuel && zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f && !FireKeeping.OvenForever())
            {
                return;
            }

            // Each empty slot gets at most one item per pass. The first slot that cannot be filled
            // ends the pass, because later slots would fail for the same reasons.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                if (zdo.GetString("slot" + i, "").Length > 0)
                {
                    continue;
                }

                bool done = false;

                // With a queue set, the station takes what the queue names next.
                bool steered = StationQueue.Steer(view, station, out StationQueue.Head head);

                if (steered && head.Finished)
                {
                    break;
                }

                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    if (conversion == null || !conversion.m_from || !conversion.m_to)
                    {
                        continue;
                    }

                    if (steered && conversion.m_from.gameObject.name != head.Input.gameObject.name)
                    {
                        continue;
                    }

                    if (StationRules.Leaves(station, view, conversion.m_from))
                    {
                        continue;
                    }

                    if (Made(chests, conversion.m_to, "cookingstation"))
                    {
                        continue;
                    }

                    ItemData made = conversion.m_to.m_itemData.Clone();

                    made.m_dropPrefab = conversion.m_to.gameObject;

                    // Only when the result will fit in the chests and the ingredient could be taken.
                    if (Room(chests, made, 1) >= 1 && Take(chests, conversion.m_from.m_itemData.m_shared.m_name, 1) >= 1)
                    {
                        view.InvokeRPC("RPC_AddItem", new object[] { conversion.m_from.gameObject.name, false });

                        if (steered)
                        {
                            StationQueue.Advance(view, station, 1);
                        }

                        done = true;

                        break;
                    }
                }

                if (!done)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Whether a station that needs fire under it is being given any.
        /// </summary>
        private static bool FireUnder(CookingStation station) => !station.m_requireFire || FireLit == null || FireLit(station);

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), "SlowUpdate")]
        private static void TendFermenter(Fermenter __instance)
        {
            if (!On || FermenterView == null || FermenterStatus == null)
            {
                return;
            }

            ZNetView view = FermenterView(__instance);

            if (!Due(__instance, view, "fermenter"))
            {
                return;
            }

            Guard(() => Fermenter(__instance, view));
        }

        private static void Fermenter(Fermenter fermenter, ZNetView view)
        {
            // A companion tending this fermenter takes care of it instead.
            if (CompanionJobs.CookTends(fermenter.transform.position))
            {
                return;
            }

            // The status is read through reflection as a raw number. 3 is taken as finished and
            // ready to tap, and 0 as empty. Both values are what this method depends on.
            int raw = System.Convert.ToInt32(FermenterStatus.Invoke(fermenter, null));

            ZDO zdo = view.GetZDO();

            // Empty the finished run into the chests first: a fermenter holds one run at a time, so until
            // it is collected it will not take anything new.
            if (raw == 3 && Collect)
            {
                int content = zdo.GetInt(ZDOVars.s_content, 0);
                Fermenter.ItemConversion conv = null;

                foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                {
                    // The ZDO stores the input's name as a stable hash, so conversions are matched
                    // by hashing each input prefab name.
                    if (c != null && c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content)
                    {
                        conv = c;

                        break;
                    }
                }

                List<Container> storage = Chests(fermenter);

                // Whole runs or not at all.
                if (conv?.m_to != null && storage.Count > 0 && Put(storage, conv.m_to.gameObject, Mathf.Max(1, conv.m_producedItems)))
                {
                    zdo.Set(ZDOVars.s_content, 0);
                    zdo.Set(ZDOVars.s_startTime, 0);
                    zdo.Set(ZDOVars.s_cheatedQueued, false);

                    fermenter.m_tapEffects.Create(fermenter.transform.position, fermenter.transform.rotation, null, 1f);

                    // Setting raw to 0 after a successful tap lets the same pass load a new input
                    // right away.
                    raw = 0;
                }
            }

            if (raw != 0 || StationPause.Paused(view))
            {
                return;
            }

            List<Container> chests = Chests(fermenter);

            if (chests.Count == 0)
            {
                return;
            }

            // One thing at a time, and the one the queue names next when a queue is set.
            bool steered = StationQueue.Steer(view, fermenter, out StationQueue.Head head);

            if (steered && head.Finished)
            {
                return;
            }

            foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
            {
                if (conversion == null || !conversion.m_from)
                {
                    continue;
                }

                if (steered && conversion.m_from.gameObject.name != head.Input.gameObject.name)
                {
                    continue;
                }

                if (StationRules.Leaves(fermenter, view, conversion.m_from))
                {
                    continue;
                }

                if (Made(chests, conversion.m_to, "fermenter"))
                {
                    continue;
                }

                if (Take(chests, conversion.m_from.m_itemData.m_shared.m_name, 1) != 1)
                {
                    continue;
                }

                // The fermenter's RPC takes the hash of the prefab name, while the cooking
                // station's RPC takes the name itself.
                view.InvokeRPC("RPC_AddItem", new object[] { conversion.m_from.gameObject.name.GetStableHashCode(), false });

                if (steered)
                {
                    StationQueue.Advance(view, fermenter, 1);
                }

                // A fermenter takes one input per run, so the loop ends after the first one added.
                break;
            }
        }

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), "UpdateBees")]
        private static void EmptyHive(Beehive __instance)
        {
            if (!Collect || HiveView == null || __instance.m_honeyItem == null || Game.instance == null)
            {
                return;
            }

            ZNetView view = HiveView(__instance);

            if (!Due(__instance, view, "beehive"))
            {
                return;
            }

            Guard(() =>
            {
                ZDO zdo = view.GetZDO();
                int held = zdo.GetInt(ZDOVars.s_level, 0);

                if (held <= 0)
                {
                    return;
                }

                // The configured honey multiplier is applied to what is stored.
                int multiplier = Plugin.BeehiveHoneyMultiplier != null ? Mathf.Max(1, Plugin.BeehiveHoneyMultiplier.Value) : 1;

                // Drops are scaled the way the game scales a normal harvest, and the level is only
                // reset once the whole scaled amount has been stored.
                int amount = Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, held * multiplier);
                List<Container> chests = Chests(__instance);

                if (chests.Count > 0 && Put(chests, __instance.m_honeyItem.gameObject, amount))
                {
                    zdo.Set(ZDOVars.s_level, 0);
                }
            });
        }

        // ----------------------------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(SapCollector), "UpdateTick")]
        private static void EmptySap(SapCollector __instance)
        {
            if (!Collect || SapView == null || __instance.m_spawnItem == null || Game.instance == null)
            {
                return;
            }

            ZNetView view = SapView(__instance);

            if (!Due(__instance, view, "sapcollector"))
            {
                return;
            }

            Guard(() =>
            {
                ZDO zdo = view.GetZDO();
                int held = zdo.GetInt(ZDOVars.s_level, 0);

                if (held <= 0)
                {
                    return;
                }

                int amount = Game.instance.ScaleDrops(__instance.m_spawnItem.m_itemData, held);
                List<Container> chests = Chests(__instance);

                if (chests.Count > 0 && Put(chests, __instance.m_spawnItem.gameObject, amount))
                {
                    zdo.Set(ZDOVars.s_level, 0);
                    // Clients are told to refresh the collector's visuals once its level has been
                    // cleared.
                    view.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
                }
            });
        }

        /// <summary>
        /// Whether the chests around a station hold more of an item than must be left behind; always true
        /// while the feature is off.
        /// </summary>
        internal static bool ChestsHold(Component station, string shared)
        {
            // This is true while the feature is off, so callers that look at chest stock act as if
            // no feature were in the way.
            return !On || station == null || Count(Chests(station), shared) > StationRules.Keep(shared, Keep);
        }

        /// <summary>
        /// How many chests feed this station right now, or 0 if the feature is off, the station is paused
        /// or not allowed.
        /// </summary>
        internal static int FeedingChests(Component station)
        {
            if (!On || station == null || !StationPause.Counts(station, out ZNetView view) || StationPause.Paused(view) || !StationRules.Allowed(station, view))
            {
                return 0;
            }

            return Chests(station).Count;
        }
    }
}
