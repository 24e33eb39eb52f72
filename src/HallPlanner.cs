using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Turns the Board's job list into what its crew is asked to do.
    //
    // A job says what the hall should KEEP; the planner says what each task needs
    // and fetches it. A furnace job asks for a standing target of bars, so the
    // planner feeds ore and fuel to whatever furnaces the hall owns until there
    // are that many bars — which is queueing, which is the game's job, not the
    // Board's.
    //
    // Supplies are counted in the hall's own chests and by the player's OWN
    // belt. The crew serves the player, and what the player is already carrying
    // belongs to that same purpose.
    internal static class HallPlanner
    {
        /// <summary>
        /// This may come back null. Heated then treats a fire-needing station as unlit rather than
        /// failing.
        /// </summary>
        static readonly Func<CookingStation, bool> FireLit =
            SafeAccess.Call<Func<CookingStation, bool>>(typeof(CookingStation), "IsFireLit");

        // Objects already assigned to a crewman, so two of them are not sent for
        // the same pebble or the same bar. Time-limited: a crewman who dies or
        // never arrives must not strand its share of the hall as "busy" forever.
        static readonly Dictionary<int, float> Taken = new Dictionary<int, float>();
        // Things that refused what the crew offered them, with the time to leave
        // them alone.
        static readonly Dictionary<int, float> Skipped = new Dictionary<int, float>();

        // The food a trough the player built is fed with, refilled for each trough.
        static readonly HashSet<string> Food = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Which crew hands serve a job of this kind.
        /// </summary>
        internal static HallHands HandsFor(HallKind kind)
        {
            switch (kind)
            {
                case HallKind.Lights:   return HallHands.Lights;
                case HallKind.Furnace:  return HallHands.Furnace;
                case HallKind.Kitchen:  return HallHands.Kitchen;
                case HallKind.Fuel:     return HallHands.Fuel;
                case HallKind.Fields:   return HallHands.Fields;
                case HallKind.Tames:    return HallHands.Tames;
                case HallKind.Repairs:  return HallHands.Repairs;
                case HallKind.Haul:     return HallHands.Haul;
                default:                return HallHands.None;
            }
        }

        /// <summary>
        /// Set by every Supply call. It is shared by all plans, so it only holds for the most
        /// recent call.
        /// </summary>
        static bool _refused;

        /// <summary>
        /// Holds other crewmen off this thing for a while. It is called once, by
        /// the errand that is about to take it, and released through Free.
        /// </summary>
        internal static void Hold(UnityEngine.Component target, float seconds)
        {
            if (target == null) return;
            // The dictionaries are only pruned once they pass 512 entries. Below that, expired
            // entries stay and Busy ignores them by their time.
            if (Taken.Count > 512) CompanionBuild.DropExpired(Taken);
            Taken[target.GetInstanceID()] = Time.time + seconds;
        }

        internal static void Free(UnityEngine.Component target)
        {
            if (target != null) Taken.Remove(target.GetInstanceID());
        }

        internal static void Skip(UnityEngine.Component target, float seconds)
        {
            if (target == null) return;
            if (Skipped.Count > 512) CompanionBuild.DropExpired(Skipped);
            Skipped[target.GetInstanceID()] = Time.time + seconds;
        }

        static bool Busy(UnityEngine.Component target)
        {
            // A destroyed or missing component counts as busy, so the loops skip it.
            if (target == null) return true;
            int id = target.GetInstanceID();
            // Held and skipped are tested separately, and either one in force keeps the object off
            // the list.
            return (Taken.TryGetValue(id, out float t) && Time.time < t)
                || (Skipped.TryGetValue(id, out float u) && Time.time < u);
        }

        /// <summary>
        /// Orders the jobs for a crewman by priority. Jobs of equal priority keep
        /// the order the player gave them.
        /// </summary>
        internal static List<HallJob> Ordered(HallPlan plan)
        {
            List<HallJob> list = new List<HallJob>(plan.Jobs);
            // List.Sort is not stable, so jobs of equal priority need an explicit tie-break to
            // keep the player's order.
            list.Sort((a, b) =>
            {
                if (a.Priority != b.Priority) return a.Priority.CompareTo(b.Priority);
                // IndexOf on the original list restores the order the player gave. It costs a
                // linear scan per comparison, which is fine while job lists stay short.
                return plan.Jobs.IndexOf(a).CompareTo(plan.Jobs.IndexOf(b));
            });
            return list;
        }

        /// <summary>
        /// Finds the job a given crewman should work on, in the order of the list —
        /// priority order.
        /// </summary>
        internal static HallErrand Next(HallBoardPost board, HallHands hands,
            UnityEngine.Vector3 from, Inventory carry)
        {
            // Nothing is planned while the post is down or the Board is switched off globally.
            if (board == null || !board.Standing || !HallBoard.On) return null;
            foreach (HallJob job in Ordered(board.Plan))
            {
                // A crewman only serves the jobs its hands are for; fields jobs
                // are not planned here.
                if ((hands & HandsFor(job.Kind)) == 0 || job.Kind == HallKind.Fields)
                    continue;
                // A job the Board does not run is skipped, but a finished or
                // switched-off job must not keep showing its last note.
                if (!HallBoard.Runs(job))
                {
                    // Only a job that already shows a note and is finished or switched off is
                    // cleared. Other non-running jobs keep their note.
                    if (job.Need.Length > 0 && (job.Finished || !job.On)) board.Report(job.Id, 0, "");
                    continue;
                }
                string why = "";
                HallErrand e = null;
                // A planner error on any job must not abort the whole pass for
                // the crewman: everything after this one — every other job,
                // including the cheap ones like Lights — would not be planned.
                try { e = Plan(board, job, from, carry, out why); }
                catch (Exception ex) { TamerSteward.Warn("A Hall Board job could not be planned", ex); }
                // This is reported even when empty, so the reason from an earlier pass is wiped
                // once the job can be planned again.
                board.Report(job.Id, 0, why ?? "");
                if (e != null)
                {
                    e.Board = board;
                    e.JobId = job.Id;
                    e.Kind = job.Kind;
                    e.Started = Time.time;
                    e.ProgressAt = Time.time;
                    // If this hand's own pack does not already hold what the job
                    // is for, the first step is to fetch it.
                    e.Phase = (e.From != null && Have(carry, e.Shared) < e.Count)
                        ? HallPhase.Fetch : HallPhase.Work;
                    // This claims the target before returning, so the next crewman planning in the
                    // same frame picks something else. After 45 seconds the claim lapses on its
                    // own if Free is never called.
                    Hold(e.Target, 45f);
                    return e;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Plans
        // ---------------------------------------------------------------

        /// <summary>
        /// How many of an item this hand's pack holds.
        /// </summary>
        internal static int Have(Inventory carry, string shared)
        {
            // A missing pack or an empty item name counts as none held.
            if (carry == null || string.IsNullOrEmpty(shared)) return 0;
            int n = carry.CountItems(shared);
            return n;
        }

        static HallErrand Plan(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            switch (job.Kind)
            {
                case HallKind.Lights:  return Lights(board, job, from, carry, out need);
                case HallKind.Furnace: return Furnace(board, job, from, carry, out need);
                case HallKind.Kitchen: return Kitchen(board, job, from, carry, out need);
                case HallKind.Fuel:    return Fuel(board, job, from, carry, out need);
                case HallKind.Tames:   return Tames(board, job, from, carry, out need);
                case HallKind.Repairs: return Repairs(board, job, from, carry, out need);
                case HallKind.Haul:    return Haul(board, job, from, carry, out need);
                default:               return null;
            }
        }

        /// <summary>
        /// How much of an item the board may count on: what the hall's chests hold
        /// beyond what must stay there, plus what the pack carries.
        /// </summary>
        static int Spare(HallBoardPost board, string shared, int keep, Inventory carry)
        {
            List<Container> stores = HallChests.Of(board);
            // Only the chest part is clamped at zero. A chest short of its keep adds nothing, but
            // it does not cancel what the pack carries.
            return Mathf.Max(0, HallChests.Count(stores, shared) - HallChests.Keep(shared, keep))
                + Have(carry, shared);
        }

        // An errand to bring a count of an item to a station. Enough in the pack
        // needs no fetching; otherwise the chests' spare beyond what they keep is
        // added and the nearest chest holding it is the source. Null when the
        // station refuses the item or nothing is to hand.
        static HallErrand Supply(HallBoardPost board, string prefab, string shared, int count,
            int keep, Inventory carry, Vector3 near, UnityEngine.Component station = null)
        {
            // Supply leaves the static _refused flag set for its caller. A null result with
            // _refused true means the station would not take the item; a null with _refused false
            // means none is to hand. Callers read it straight after the call, before the next
            // Supply call overwrites it.
            _refused = station != null && !HallRules.MayFeed(station, prefab, shared);
            if (_refused) return null;
            int have = Have(carry, shared);
            HallErrand e = new HallErrand { Item = prefab, Shared = shared, Count = count };
            // Enough is already in the pack, so From stays null. Next then sends the crewman
            // straight to the Work phase with no chest visit.
            if (have >= count) return e;
            List<Container> chests = HallChests.Of(board);
            // Unlike Spare, this is not clamped at zero, so the spare <= 0 branch above catches
            // chests holding less than their keep.
            int spare = HallChests.Count(chests, shared) - HallChests.Keep(shared, keep);
            if (spare <= 0)
            {
                // The chests have nothing beyond what they keep. The crewman still goes with
                // whatever the pack holds, e.g. count 8 with 3 in the pack gives an errand for 3.
                if (have <= 0) return null;
                e.Count = have;
                return e;
            }
            // The request is capped by pack plus chest spare. With count 10, 3 in the pack and 4
            // spare in the chests, Count is 7.
            e.Count = Mathf.Min(count, have + spare);
            e.From = HallChests.Holding(chests, shared, near);
            // If no chest can be found but the pack holds some, the errand still stands.
            if (e.From == null && have <= 0) return null;
            return e;
        }

        static string Missing(string prefab)
        {
            return "hall_need_item:" + prefab;
        }

        static string PrefabOf(ItemDrop drop)
        {
            if (drop == null) return "";
            return drop.gameObject.name;
        }

        static float Fuel(ZNetView view)
        {
            return view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }

        // ---------------------------------------------------------------
        // Lights
        // ---------------------------------------------------------------

        // Timed lights are fuelled and lit at night and put out by day.
        static HallErrand Lights(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            bool night = !HallBoard.Daytime();
            HallScan scan = HallScan.Of(board);
            HallErrand best = null;
            float bestD = float.MaxValue;
            string missing = null;
            int timed = 0;

            foreach (Fireplace fire in scan.Fires)
            {
                if (!HallLights.Timed(fire) || Busy(fire)) continue;
                timed++;
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                // A fire whose state was never written reads as lit.
                bool lit = view.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;
                float now = Fuel(view);

                HallErrand e = null;
                if (night)
                {
                    // Refuelling only happens below half full. The CeilToInt check also keeps a
                    // nearly full fractional fire from being topped up.
                    if (now < fire.m_maxFuel * 0.5f && Mathf.CeilToInt(now) < fire.m_maxFuel
                        && fire.m_fuelItem != null)
                    {
                        string fShared = fire.m_fuelItem.m_itemData.m_shared.m_name;
                        // This fills to the brim, rounded down. With maxFuel 10 and 4.5 burning, 5
                        // is asked for. It is at least 1.
                        int count = Mathf.Max(1, Mathf.FloorToInt(fire.m_maxFuel - now));
                        e = Supply(board, PrefabOf(fire.m_fuelItem), fShared, count, job.Keep,
                            carry, fire.transform.position, fire);
                        if (e == null)
                        {
                            // A refusal is not reported as missing, since more of the item would
                            // not help.
                            if (!_refused) missing = PrefabOf(fire.m_fuelItem);
                            // Out of wood, but what is left still lights it.
                            if (!lit && now >= 1f) e = new HallErrand();
                        }
                    }
                    else if (!lit && now > 0f) e = new HallErrand();
                    // An errand carrying fuel to a lit fire is a refuel. Anything else, including
                    // an empty errand or fuel for an unlit fire, lights it.
                    if (e != null) e.Act = lit && e.Count > 0 ? HallAct.FuelFire : HallAct.Light;
                }
                else if (lit && now > 0f)
                {
                    // By day only a lit fire that still has fuel is put out. An empty one goes out
                    // by itself.
                    e = new HallErrand { Act = HallAct.PutOut };
                }

                if (e != null)
                {
                    float d = Vector3.Distance(from, fire.transform.position);
                    if (d < bestD) { bestD = d; e.Target = fire; best = e; }
                }
            }

            if (best == null)
            {
                // "No lights" is only reported when the scan found no fires at all, not when every
                // timed fire is busy.
                if (timed == 0 && scan.Fires.Count == 0) need = "hall_need_lights";
                else if (missing != null) need = Missing(missing);
            }
            return best;
        }

        /// <summary>
        /// How many of a station's slots hold this dish's raw ingredient, or the
        /// dish itself while its slot status is still zero.
        /// </summary>
        internal static int OnFire(CookingStation station, ZDO zdo, string raw, string dish)
        {
            int n = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string slot = zdo.GetString("slot" + i, "");
                if (slot.Length == 0) continue;
                // A slot holding the finished dish with status 0 is still counted as on the fire.
                // Status non-zero slots are left to the take-out loop in Kitchen.
                if (slot == raw || (slot == dish
                    && zdo.GetInt("slotstatus" + i, 0) == 0)) n++;
            }
            return n;
        }

        // ---------------------------------------------------------------
        // Furnace / Kitchen
        // ---------------------------------------------------------------

        static HallErrand Furnace(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            // A furnace job with no item chosen cannot be planned. It reports that instead.
            if (string.IsNullOrEmpty(job.Item)) { need = "hall_need_pick"; return null; }
            HallScan scan = HallScan.Of(board);
            string shared = HallBoard.SharedOf(job.Item);

            // A bar lying by a furnace's output is put away in a chest before any
            // ore or fuel is fetched.
            foreach (ItemDrop drop in scan.Drops)
            {
                // Spawned drops carry "(Clone)" in their name, so it is stripped before comparing
                // with the job's prefab name.
                if (drop == null || PrefabOf(drop).Replace("(Clone)", "").Trim() != job.Item) continue;
                if (Busy(drop)) continue;
                bool cooking = false;
                foreach (Smelter s in scan.Smelters)
                {
                    // Only bars within 4 units of a furnace's output point, or of its body when it
                    // has none, are tidied. Bars dropped elsewhere are left alone.
                    if (Vector3.Distance(s.m_outputPoint != null
                            ? s.m_outputPoint.position : s.transform.position,
                            drop.transform.position) < 4f) { cooking = true; break; }
                }
                if (!cooking) continue;
                Container room = HallChests.Room(HallChests.Of(board), drop.m_itemData,
                    drop.transform.position);
                // With no chest room, tidying stops and ore feeding is still planned. The note
                // survives because the later need checks only fill an empty need.
                if (room == null) { need = "hall_need_room"; break; }
                return new HallErrand { Act = HallAct.Tidy, Target = drop, StoreTo = room,
                    Item = job.Item, Shared = shared };
            }

            // A target of 0 means keep feeding without limit. A target already met leaves wanted
            // at 0 or below, so only stoking of queued ore remains.
            int wanted = job.Target > 0 ? job.Target - job.Done : int.MaxValue;
            bool any = false;
            string missing = null, fuel = null;
            HallErrand best = null;
            float bestD = float.MaxValue;

            foreach (Smelter smelter in scan.Smelters)
            {
                List<Smelter.ItemConversion> makes = Makes(smelter, job.Item);
                if (makes.Count == 0 || Busy(smelter)) continue;
                any = true;

                ZNetView view = smelter.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                int queued = view.GetZDO().GetInt(ZDOVars.s_queued);
                // A furnace without a fuel item reads as always fuelled, so both fuel branches
                // skip it.
                float fuelNow = smelter.m_fuelItem != null ? Fuel(view) : float.MaxValue;

                // Fuel first when the furnace is nearly out and there is still
                // something to burn — ore with no fuel cooks nothing.
                HallErrand e = null;
                // Fuel is only brought when there is queued ore or more is wanted. An idle empty
                // furnace is not filled.
                if (smelter.m_fuelItem != null && fuelNow < 1f && (queued > 0 || wanted > 0))
                {
                    string fShared = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                    // Fuel fetches pass keep 0, so a job's keep only guards ore in the chests, not
                    // fuel.
                    e = Supply(board, PrefabOf(smelter.m_fuelItem), fShared,
                        Mathf.Max(1, smelter.m_maxFuel - Mathf.CeilToInt(fuelNow)), 0, carry,
                        smelter.transform.position, smelter);
                    if (e == null) { if (!_refused) fuel = PrefabOf(smelter.m_fuelItem); }
                    else e.Act = HallAct.SmelterFuel;
                }

                // Ore up to what is wanted, and no more than the furnace holds.
                if (e == null && wanted > 0 && queued < smelter.m_maxOre)
                {
                    foreach (Smelter.ItemConversion conv in makes)
                    {
                        string fromShared = conv.m_from.m_itemData.m_shared.m_name;
                        // Ore is limited by free room, what is wanted, and 10 per trip. With
                        // maxOre 10, queued 7 and 50 wanted, 3 are fetched.
                        int need2 = Mathf.Min(smelter.m_maxOre - queued, Mathf.Min(wanted, 10));
                        e = Supply(board, PrefabOf(conv.m_from), fromShared, need2, job.Keep,
                            carry, smelter.transform.position, smelter);
                        if (e != null) { e.Act = HallAct.Ore; break; }
                        // The first missing ore is kept, so the note names one input even when a
                        // bar has several.
                        if (!_refused) missing = missing ?? PrefabOf(conv.m_from);
                    }
                }

                // Stoking between batches.
                if (e == null && smelter.m_fuelItem != null && queued > 0
                    && fuelNow < smelter.m_maxFuel * 0.5f)
                {
                    string fShared = smelter.m_fuelItem.m_itemData.m_shared.m_name;
                    e = Supply(board, PrefabOf(smelter.m_fuelItem), fShared,
                        smelter.m_maxFuel - Mathf.CeilToInt(fuelNow), 0, carry,
                        smelter.transform.position, smelter);
                    if (e != null) e.Act = HallAct.SmelterFuel;
                    else if (!_refused) fuel = PrefabOf(smelter.m_fuelItem);
                }

                if (e != null)
                {
                    float d = Vector3.Distance(from, smelter.transform.position);
                    if (d < bestD) { bestD = d; e.Target = smelter; best = e; }
                }
            }

            // An earlier "no room" note takes precedence over the station and item notes.
            if (best == null && need.Length == 0)
            {
                if (!any) need = "hall_need_station";
                else if (fuel != null) need = Missing(fuel);
                else if (missing != null && wanted > 0) need = Missing(missing);
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Kitchen
        // ---------------------------------------------------------------

        static List<Smelter.ItemConversion> Makes(Smelter smelter, string bar)
        {
            List<Smelter.ItemConversion> list = new List<Smelter.ItemConversion>();
            if (smelter.m_conversion == null) return list;
            foreach (Smelter.ItemConversion c in smelter.m_conversion)
            {
                if (c != null && c.m_from != null && c.m_to != null
                    && c.m_to.gameObject.name == bar) list.Add(c);
            }
            return list;
        }

        // A station is heated when its own fuel burns, or when it needs a fire
        // and that fire is lit.
        internal static bool Heated(CookingStation station, ZNetView view)
        {
            // Heated reads the fuel key, so it expects a valid view.
            if (station.m_useFuel && Fuel(view) > 0f) return true;
            // When FireLit could not be bound, a station that needs a fire is never taken as
            // heated.
            return station.m_requireFire && FireLit != null && FireLit(station);
        }

        static CookingStation.ItemConversion Cooks(CookingStation station, string dish)
        {
            if (station.m_conversion == null) return null;
            foreach (CookingStation.ItemConversion c in station.m_conversion)
            {
                if (c != null && c.m_from != null && c.m_to != null
                    && c.m_to.gameObject.name == dish) return c;
            }
            return null;
        }

        static HallErrand Kitchen(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            if (string.IsNullOrEmpty(job.Item)) { need = "hall_need_pick"; return null; }
            HallScan scan = HallScan.Of(board);
            List<Container> chests = HallChests.Of(board);

            bool any = false, unheated = false;
            string missing = null;
            int cooking = 0;
            foreach (CookingStation station in scan.Cookers)
            {
                ZNetView view = station.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                CookingStation.ItemConversion conv = Cooks(station, job.Item);
                if (conv != null)
                {
                    any = true;
                    // Slots holding the dish or its raw input are counted before the busy check,
                    // so a held station still counts against the target.
                    cooking += OnFire(station, view.GetZDO(), PrefabOf(conv.m_from), job.Item);
                }
                if (Busy(station)) continue;

                // Anything done in any of them goes to a chest.
                ZDO zdo = view.GetZDO();
                for (int i = 0; i < station.m_slots.Length; i++)
                {
                    string dish = zdo.GetString("slot" + i);
                    if (dish.Length == 0) continue;
                    // Status 0 means the slot is still cooking and is not taken out.
                    if (zdo.GetInt("slotstatus" + i, 0) == 0) continue; // still cooking
                    if (ObjectDB.instance == null) continue;
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(dish);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    Container room = drop != null
                        ? HallChests.Room(chests, drop.m_itemData, station.transform.position) : null;
                    // A full chest does not stop the search. Another station's dish may fit a
                    // different chest, and the note records the lack of room.
                    if (room == null) { need = "hall_need_room"; continue; }
                    // Taking out a finished dish comes before any new cooking.
                    return new HallErrand { Act = HallAct.CookTake, Target = station,
                        StoreTo = room, Item = job.Item };
                }
            }
            if (!any) { need = "hall_need_station"; return null; }

            // Dishes already on the fire count toward the target. With target 10, 6 done and 3
            // cooking, 1 more is started.
            int wanted = job.Target > 0 ? job.Target - job.Done - cooking : int.MaxValue;
            if (wanted <= 0) return null;

            HallErrand best = null;
            float bestD = float.MaxValue;
            foreach (CookingStation station in scan.Cookers)
            {
                CookingStation.ItemConversion conv = Cooks(station, job.Item);
                if (conv == null) continue;
                ZNetView view = station.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Busy(station)) continue;
                ZDO zdo = view.GetZDO();

                int free = 0;
                for (int i = 0; i < station.m_slots.Length; i++)
                    if (zdo.GetString("slot" + i).Length == 0) free++;
                if (free == 0) continue;

                HallErrand e = null;
                string fShared = conv.m_from.m_itemData.m_shared.m_name;
                // This counts the chest spare beyond keep plus the pack, so an oven is only
                // fuelled if its ingredient exists.
                bool hasIngredient = Spare(board, fShared, job.Keep, carry) > 0;
                if (!Heated(station, view))
                {
                    // An oven is only fuelled when there is something to cook in it.
                    if (station.m_useFuel && station.m_fuelItem != null && hasIngredient)
                    {
                        e = Supply(board, PrefabOf(station.m_fuelItem),
                            station.m_fuelItem.m_itemData.m_shared.m_name,
                            Mathf.Max(1, station.m_maxFuel - Mathf.CeilToInt(Fuel(view))),
                            0, carry, station.transform.position, station);
                        if (e == null)
                        {
                            // A refused fuel moves on to the next station without a note.
                            if (_refused) continue;
                            missing = PrefabOf(station.m_fuelItem);
                            continue;
                        }
                        e.Act = HallAct.OvenFuel;
                    }
                    else { unheated = true; continue; }
                }
                if (e == null)
                {
                    e = Supply(board, PrefabOf(conv.m_from), fShared,
                        Mathf.Min(free, wanted), job.Keep, carry, station.transform.position, station);
                    if (e == null)
                    {
                        if (_refused) continue;
                        missing = PrefabOf(conv.m_from);
                        continue;
                    }
                    e.Act = HallAct.CookAdd;
                }
                float d = Vector3.Distance(from, station.transform.position);
                if (d < bestD) { bestD = d; e.Target = station; best = e; }
            }
            if (best == null && need.Length == 0)
            {
                if (missing != null) need = Missing(missing);
                else if (unheated) need = "hall_need_fire";
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Fuel
        // ---------------------------------------------------------------

        // A plain smelter is a kiln the Board keeps charcoal in: it has no fuel
        // item of its own, and its "ore" is wood, which makes coal.
        static bool Kiln(Smelter smelter)
        {
            if (smelter == null || smelter.m_fuelItem != null || smelter.m_conversion == null)
                return false;
            foreach (Smelter.ItemConversion c in smelter.m_conversion)
            {
                // A kiln is recognised by a conversion to a prefab named "Coal" while having no
                // fuel item.
                if (c != null && c.m_to != null && c.m_to.gameObject.name == "Coal") return true;
            }
            return false;
        }

        static HallErrand Fuel(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            HallScan scan = HallScan.Of(board);
            HallErrand best = null;
            float bestD = float.MaxValue;
            string missing = null;
            bool any = false;

            foreach (Fireplace fire in scan.Fires)
            {
                // Endless fires never need wood.
                if (fire.m_infiniteFuel) continue;
                // Lit and put out on a schedule is not a wood job — filling it would
                // only light it for the rest of the night.
                if (FireKeeping.Timed(fire)) continue;
                // Fires with no fuel item cannot be fed and do not count as present.
                if (fire.m_fuelItem == null) continue;
                any = true;
                ZNetView view = fire.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Busy(fire)) continue;
                float now = Fuel(view);
                // Fires are topped up below 60 percent, ovens below 50 percent.
                if (now >= fire.m_maxFuel * 0.6f) continue;

                HallErrand e = Supply(board, PrefabOf(fire.m_fuelItem),
                    fire.m_fuelItem.m_itemData.m_shared.m_name,
                    Mathf.Max(1, Mathf.FloorToInt(fire.m_maxFuel - now)), job.Keep, carry,
                    fire.transform.position, fire);
                if (e == null)
                {
                    if (!_refused) missing = PrefabOf(fire.m_fuelItem);
                    continue;
                }
                e.Act = HallAct.FuelFire;
                float d = Vector3.Distance(from, fire.transform.position);
                if (d < bestD) { bestD = d; e.Target = fire; best = e; }
            }

            foreach (CookingStation oven in scan.Cookers)
            {
                if (!oven.m_useFuel || oven.m_fuelItem == null) continue;
                any = true;
                ZNetView view = oven.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Busy(oven)) continue;
                float now = Fuel(view);
                if (now >= oven.m_maxFuel * 0.5f) continue;

                HallErrand e = Supply(board, PrefabOf(oven.m_fuelItem),
                    oven.m_fuelItem.m_itemData.m_shared.m_name,
                    Mathf.Max(1, oven.m_maxFuel - Mathf.CeilToInt(now)), job.Keep, carry,
                    oven.transform.position, oven);
                if (e == null)
                {
                    if (!_refused) missing = PrefabOf(oven.m_fuelItem);
                    continue;
                }
                e.Act = HallAct.OvenFuel;
                float d = Vector3.Distance(from, oven.transform.position);
                if (d < bestD) { bestD = d; e.Target = oven; best = e; }
            }

            foreach (Smelter kiln in scan.Smelters)
            {
                if (!Kiln(kiln)) continue;
                any = true;
                ZNetView view = kiln.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Busy(kiln)) continue;
                int queued = view.GetZDO().GetInt(ZDOVars.s_queued);
                // A kiln is only loaded once it is at most half full. With maxOre 20 that means 10
                // or fewer queued. Each trip brings at most 10.
                if (queued > kiln.m_maxOre / 2) continue;

                HallErrand e = null;
                foreach (Smelter.ItemConversion c in kiln.m_conversion)
                {
                    if (c == null || c.m_from == null) continue;
                    e = Supply(board, PrefabOf(c.m_from), c.m_from.m_itemData.m_shared.m_name,
                        Mathf.Min(10, kiln.m_maxOre - queued), job.Keep, carry,
                        kiln.transform.position, kiln);
                    if (e != null) break;
                    if (!_refused) missing = missing ?? PrefabOf(c.m_from);
                }
                if (e == null) continue;
                e.Act = HallAct.Ore;
                float d = Vector3.Distance(from, kiln.transform.position);
                if (d < bestD) { bestD = d; e.Target = kiln; best = e; }
            }

            if (best == null)
            {
                if (!any) need = "hall_need_fires";
                else if (missing != null) need = Missing(missing);
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Tames
        // ---------------------------------------------------------------

        // How much of what this trough will take is its food now.
        static int Served(Container feeder, HashSet<string> wanted, bool companion)
        {
            Inventory inv = feeder.GetInventory();
            int have = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || it.m_shared == null) continue;
                bool food = companion
                    ? CompanionFeeder.IsFood(it)
                    : wanted.Contains(it.m_shared.m_name);
                if (food) have += it.m_stack;
            }
            return have;
        }

        static HallErrand Tames(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            HallScan scan = HallScan.Of(board);
            List<Container> chests = HallChests.Of(board);
            // A target of 0 means 20 of food per trough. Targets are clamped to 1–200.
            int level = Mathf.Clamp(job.Target > 0 ? job.Target : 20, 1, 200);

            HallErrand best = null;
            float bestD = float.MaxValue;
            bool short_ = false;

            // Pens first.
            foreach (Container feeder in scan.Feeders)
            {
                if (Busy(feeder)) continue;
                // Feeders of the companion kind, other than tame-pen feeders, are fed anything the
                // companion counts as food. Other troughs are fed only what nearby tames eat.
                bool mine = CompanionFeeder.IsFeeder(feeder) && !TamePens.IsTameFeeder(feeder);
                // Food is one shared set, so it is cleared for each trough before the foods near
                // that trough are gathered.
                Food.Clear();
                if (!mine)
                {
                    // A trough the player built themselves: feed it what the tames
                    // around it eat.
                    TamePantry.FoodNear(feeder.transform.position, 20f, Food);
                    // A player trough with no known eaters nearby is left alone.
                    if (Food.Count == 0) continue;
                }
                int have = Served(feeder, Food, mine);
                if (have >= level) continue;

                HallErrand e = null;
                // Food anywhere in the hall's chests.
                foreach (Container c in chests)
                {
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems())
                    {
                        if (it == null || it.m_shared == null || it.m_dropPrefab == null) continue;
                        bool ok = mine
                            ? CompanionFeeder.IsFood(it)
                            : Food.Contains(it.m_shared.m_name);
                        if (!ok) continue;
                        e = Supply(board, it.m_dropPrefab.name, it.m_shared.m_name,
                            Mathf.Min(level - have, it.m_shared.m_maxStackSize), job.Keep,
                            carry, feeder.transform.position, null);
                        if (e != null) break;
                    }
                    if (e != null) break;
                }
                if (e == null) { short_ = true; continue; }
                e.Act = HallAct.Feed;
                float d = Vector3.Distance(from, feeder.transform.position);
                if (d < bestD) { bestD = d; e.Target = feeder; best = e; }
            }
            // Any trough needing food comes before tidying up around the pens.
            if (best != null) return best;

            // Then what lies about near a tame or a tame pen goes to a chest.
            foreach (ItemDrop drop in scan.Drops)
            {
                if (drop == null || Busy(drop)) continue;
                // Eggs and fish are not tidied, since moving them into a chest would change them.
                if (drop.GetComponent<EggGrow>() != null || drop.GetComponent<Fish>() != null)
                    continue;
                if (CompanionSense.PickupHazard(drop.transform.position)) continue;
                bool eaten = false;
                foreach (Character tame in scan.Tames)
                {
                    if (tame != null && Vector3.Distance(tame.transform.position,
                        drop.transform.position) < 10f)
                    { eaten = true; break; }
                }
                if (!eaten)
                    foreach (Container pen in scan.Feeders)
                    {
                        if (TamePens.IsTameFeeder(pen)
                            && Vector3.Distance(pen.transform.position,
                                drop.transform.position) < 8f)
                        { eaten = true; break; }
                    }
                // Only drops within 10 units of a tame or 8 units of a tame-pen feeder are treated
                // as fallen food.
                if (!eaten) continue;
                Container store = HallChests.Room(chests, drop.m_itemData, drop.transform.position);
                if (store == null) { need = "hall_need_room"; continue; }
                float d = Vector3.Distance(from, drop.transform.position);
                if (d >= bestD) continue;
                bestD = d;
                best = new HallErrand { Act = HallAct.Tidy, Target = drop, StoreTo = store };
            }

            if (best == null && short_ && need.Length == 0) need = "hall_need_tame_food";
            return best;
        }

        // ---------------------------------------------------------------
        // Repairs
        // ---------------------------------------------------------------

        static HallErrand Repairs(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            HallScan scan = HallScan.Of(board);
            HallErrand best = null;
            float bestD = float.MaxValue;
            string missing = null;

            foreach (WearNTear wnt in scan.Damaged)
            {
                if (wnt == null || Busy(wnt)) continue;
                Piece piece = wnt.GetComponent<Piece>();
                HallErrand e = null;
                // One unit of the first resource to hand is brought per trip. Each repair errand
                // carries a single item.
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                    e = Supply(board, PrefabOf(r.m_resItem), r.m_resItem.m_itemData.m_shared.m_name,
                        1, job.Keep, carry, wnt.transform.position, null);
                    if (e != null) break;
                    if (!_refused) missing = missing ?? PrefabOf(r.m_resItem);
                }
                if (e == null) continue;
                e.Act = HallAct.Repair;
                float d = Vector3.Distance(from, wnt.transform.position);
                if (d < bestD) { bestD = d; e.Target = wnt; best = e; }
            }

            if (best == null && missing != null) need = Missing(missing);
            return best;
        }

        // ---------------------------------------------------------------
        // Haul
        // ---------------------------------------------------------------

        // Moves a chosen item, or whatever the destination already holds, from one
        // chest to another.
        static HallErrand Haul(HallBoardPost board, HallJob job, Vector3 from, Inventory carry,
            out string need)
        {
            need = "";
            Container from_ = HallChests.ById(board, job.From);
            Container to = HallChests.ById(board, job.To);
            // The same chest as source and destination is treated like a missing chest.
            if (from_ == null || to == null || from_ == to) { need = "hall_need_chests"; return null; }
            // Only the destination is held. Two hauls from one chest to different chests may run
            // together.
            if (Busy(to)) return null;

            int wanted = job.Target > 0 ? job.Target - job.Done : int.MaxValue;
            if (wanted <= 0) return null;

            Inventory dest = to.GetInventory();
            Inventory src = from_.GetInventory();

            HashSet<string> want = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(job.Item))
            {
                string s = HallBoard.SharedOf(job.Item);
                if (s.Length > 0) want.Add(s);
            }
            else
            {
                // With no item chosen, only kinds the destination already holds are moved. An
                // empty destination gets nothing.
                foreach (ItemDrop.ItemData it in dest.GetAllItems())
                {
                    if (it != null && it.m_shared != null) want.Add(it.m_shared.m_name);
                }
            }

            bool full = false;
            foreach (ItemDrop.ItemData it in src.GetAllItems())
            {
                if (it == null || it.m_shared == null || it.m_dropPrefab == null) continue;
                if (!want.Contains(it.m_shared.m_name)) continue;
                // An equipped item in the source is never taken.
                if (it.m_equipped) continue;
                // What the source holds beyond what it keeps, plus what is
                // already in hand.
                int spare = src.CountItems(it.m_shared.m_name) - job.Keep
                    + Have(carry, it.m_shared.m_name);
                if (spare <= 0) continue;
                // A destination with no room for even one of this kind is noted as full, and other
                // kinds are still tried.
                if (!dest.CanAddItem(it, 1)) { full = true; continue; }

                return new HallErrand
                {
                    Act = HallAct.Haul,
                    From = from_,
                    Item = it.m_dropPrefab.name,
                    Shared = it.m_shared.m_name,
                    Count = Mathf.Min(Mathf.Min(spare, wanted),
                        Mathf.Max(1, it.m_shared.m_maxStackSize)),
                    Target = to,
                };
            }
            if (full) need = "hall_need_room";
            return null;
        }
    }
}
