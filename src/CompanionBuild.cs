/*
 * Chooses and carries out a companion builder's next chore: repairing damaged player-built pieces,
 * fuelling fires and smelter-type stations, loading station inputs and completing build plans.
 * Find runs first with the companion, its bag, a work range and an anchor. It records the owner,
 * gathers the chests that owner may use into Supply, and then ranks the jobs: badly damaged
 * repairs, then empty fires and idle stations, then any repair, plans, and top-ups of fires and
 * stations. Do carries out the returned Task, taking items from the bag first and from chests
 * second, and leaves a reserve in the chests. The owner id, give-up timers, damaged-piece cache
 * and diagnostic strings are static, so every companion's calls share them.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The build-support jobs, plus smelter and kiln upkeep.
    internal static class CompanionBuild
    {
        /// <summary>
        /// Kind of chore a Task holds; None is what default(Task) carries when nothing is worth
        /// doing.
        /// </summary>
        internal enum Job
        {
            None,
            Repair,
            FireFuel,
            StationFuel,
            StationInput,
            Build
        }

        /// <summary>
        /// Do casts Target to WearNTear, Fireplace, Smelter or Piece according to Job, so a Task
        /// must pair each job with a target of the matching type.
        /// </summary>
        internal struct Task
        {
            internal Job Job;
            internal Component Target;
        }

        /// <summary>
        /// Base radius Do passes to GatherSupply when it rebuilds the chest list around the
        /// companion itself.
        /// </summary>
        internal const float Reach = 3.5f;
        /// <summary>
        /// Read from the config entry on each use, so a changed setting takes effect on the next
        /// search.
        /// </summary>
        private static float ChestRange => Plugin.ChestSearchRange.Value;
        /// <summary>
        /// The target whose colliders are cached in _colliders; DistanceTo reuses the array until
        /// it is handed a different target.
        /// </summary>
        private static Component _collidersOf;
        private static Collider[] _colliders;

        /// <summary>
        /// Removes every entry whose expiry time has passed. Keys are collected first because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        internal static void DropExpired(Dictionary<int, float> map)
        {
            List<int> list = new List<int>();
            foreach (KeyValuePair<int, float> item in map)
            {
                if (item.Value <= Time.time)
                {
                    list.Add(item.Key);
                }
            }
            foreach (int item2 in list)
            {
                map.Remove(item2);
            }
        }

        /// <summary>
        /// Rebuilds Supply with the containers within range plus ChestRange of the position, then
        /// keeps only those _owner may use, so _owner must be set before this runs. For example, a
        /// range of 20 and a ChestRange of 10 search a radius of 30.
        /// </summary>
        private static void GatherSupply(Vector3 position, float range)
        {
            Supply.Clear();
            Supply.AddRange(Nearby.Containers(position, range + ChestRange));
            Supply.RemoveAll((Container chest) => !CompanionSense.OwnerCanUse(chest, _owner));
        }

        /// <summary>
        /// Counts items with this shared name across the gathered chests that lie within ChestRange
        /// of near, comparing squared distances so no square root is taken.
        /// </summary>
        private static int SupplyCount(Vector3 near, string sharedName)
        {
            float num = ChestRange * ChestRange;
            int num2 = 0;
            foreach (Container item in Supply)
            {
                if ((Object)item != (Object)null && !((((Component)item).transform.position - near).sqrMagnitude > num))
                {
                    Inventory inventory = item.GetInventory();
                    if (inventory != null)
                    {
                        num2 += inventory.CountItems(sharedName, -1, true);
                    }
                }
            }
            return num2;
        }

        /// <summary>
        /// Takes network ownership of the station when its view is valid and not already owned
        /// here; Do calls it before feeding the station through RPCs.
        /// </summary>
        private static void Claim(Component station)
        {
            ZNetView component = station.GetComponent<ZNetView>();
            if ((Object)component != (Object)null && component.IsValid() && !component.IsOwner())
            {
                component.ClaimOwnership();
            }
        }

        /// <summary>
        /// Returns the smaller of the distance to the target's pivot and the distance to the
        /// nearest point on any enabled collider's bounds, so a large piece counts as close when
        /// the companion stands by its edge. For example, a pivot 5 away with a collider bound 1.2
        /// away gives 1.2.
        /// </summary>
        internal static float DistanceTo(Component target, Vector3 from)
        {
            float num = Vector3.Distance(from, target.transform.position);
            if ((Object)_collidersOf != (Object)target || _colliders == null)
            {
                _collidersOf = target;
                _colliders = target.GetComponentsInChildren<Collider>();
            }
            Collider[] colliders = _colliders;
            foreach (Collider collider in colliders)
            {
                if (!((Object)collider == (Object)null) && collider.enabled)
                {
                    float num2 = Vector3.Distance(from, collider.bounds.ClosestPoint(from));
                    if (num2 < num)
                    {
                        num = num2;
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Number of items HasSupply and TakeOne must leave in chests. Wood uses the lumberjack
        /// reserve only while builders load kilns, Barley and Flax keep 20 each, and anything else
        /// keeps 0. With 20 Barley in the chests none is taken; with 21, one may be.
        /// </summary>
        private static int Reserve(ItemDrop item)
        {
            if (((Object)((Component)item).gameObject).name == "Wood" && Plugin.BuildersLoadKilns != null && Plugin.BuildersLoadKilns.Value)
            {
                return LumberjackSkill.WoodReserve(50);
            }
            return KeepInChests.TryGetValue(((Object)((Component)item).gameObject).name, out var value) ? value : 0;
        }

        /// <summary>
        /// Keeps the target out of the searches for the given seconds, keyed by instance id. Once
        /// the map holds more than 512 entries, the expired ones are pruned before adding.
        /// </summary>
        internal static void GiveUp(Component target, float seconds)
        {
            if (!((Object)target == (Object)null))
            {
                if (GiveUpUntil.Count > 512)
                {
                    DropExpired(GiveUpUntil);
                }
                GiveUpUntil[((Object)target).GetInstanceID()] = Time.time + seconds;
            }
        }

        /// <summary>
        /// True while the target's timer runs; an expired entry is removed here lazily, so lookups
        /// also tidy the map.
        /// </summary>
        internal static bool GivenUp(Component target)
        {
            int instanceID = ((Object)target).GetInstanceID();
            if (GiveUpUntil.TryGetValue(instanceID, out var value))
            {
                if (Time.time < value)
                {
                    return true;
                }
                GiveUpUntil.Remove(instanceID);
            }
            return false;
        }

        /// <summary>
        /// Rescans all wear-and-tear instances at most once every 2 seconds and keeps those under
        /// 99.9% health. Between scans the list can hold pieces already repaired or destroyed,
        /// which is why BestRepair checks each piece again.
        /// </summary>
        private static List<WearNTear> DamagedPieces()
        {
            if (Time.time >= _nextDamagedScan)
            {
                _nextDamagedScan = Time.time + 2f;
                Damaged.Clear();
                foreach (WearNTear allInstance in WearNTear.GetAllInstances())
                {
                    if ((Object)allInstance != (Object)null && !(allInstance.GetHealthPercentage() >= 0.999f))
                    {
                        Damaged.Add(allInstance);
                    }
                }
            }
            return Damaged;
        }

        /// <summary>
        /// Picks the damaged piece with the lowest score, health plus up to 0.25 for distance, and
        /// returns its health through the out value, which stays 1 when nothing qualifies.
        /// </summary>
        private static WearNTear BestRepair(Vector3 position, Vector3 anchor, float range, long ownerId, out float health)
        {
            health = 1f;
            WearNTear result = null;
            float num = float.MaxValue;
            float num2 = range * range;
            foreach (WearNTear item in DamagedPieces())
            {
                if ((Object)item == (Object)null)
                {
                    continue;
                }
                float healthPercentage = item.GetHealthPercentage();
                if (healthPercentage >= 0.999f)
                {
                    continue;
                }
                Vector3 position2 = ((Component)item).transform.position;
                // A piece outside the work range of the anchor still counts when it lies within
                // 3.5 of the companion, since 12.25 is 3.5 squared.
                if ((position2 - anchor).sqrMagnitude > num2 && (position2 - position).sqrMagnitude > 12.25f)
                {
                    continue;
                }
                // Example with range 20: a piece at 40% health standing 20 away scores 0.4 + 0.25
                // = 0.65, and a piece at 50% right beside the companion scores 0.5, so the nearer
                // piece wins. Distance shifts the score by at most 0.25.
                float num3 = healthPercentage + 0.25f * Mathf.Clamp01(Vector3.Distance(position, position2) / Mathf.Max(range, 1f));
                // The give-up and permission checks run only for a candidate that would beat the
                // current best, which spares the costlier checks for most pieces.
                if (!(num3 >= num) && !GivenUp(item) && CanRepair(item, ownerId))
                {
                    result = item;
                    num = num3;
                    health = healthPercentage;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the one task to do next, in a fixed priority order. Each group picks its nearest
        /// eligible target, and the first group that finds one ends the search.
        /// </summary>
        internal static Task Find(Character self, Container bag, float range, Vector3 anchor, long ownerId)
        {
            Vector3 position = ((Component)self).transform.position;
            float num = range * range;
            Component component = null;
            float num2 = float.MaxValue;
            // Stored for GatherSupply, BoardFeeds and TakeOne, which read the owner from this
            // static field.
            _owner = ownerId;
            GatherSupply(position, range);
            float health;
            WearNTear wearNTear = BestRepair(position, anchor, range, ownerId, out health);
            // A piece below half health outranks every other job, including refuelling an empty
            // fire.
            if ((Object)wearNTear != (Object)null && health < 0.5f)
            {
                return new Task
                {
                    Job = Job.Repair,
                    Target = wearNTear
                };
            }
            // Urgent handles fires that are out and stations that are empty or out of fuel; it
            // also fills the diagnostic strings when it finds nothing.
            Task result = Urgent(position, num, bag);
            if (result.Job != Job.None)
            {
                return result;
            }
            if ((Object)wearNTear != (Object)null)
            {
                return new Task
                {
                    Job = Job.Repair,
                    Target = wearNTear
                };
            }
            // Plans get the nearest piece whose materials are all at hand. num2 starts at MaxValue
            // here, so the only distance limit is the radius given to GetAllPiecesInRadius.
            if (Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value)
            {
                List<Piece> list = new List<Piece>();
                Piece.GetAllPiecesInRadius(position, range, list);
                foreach (Piece item in list)
                {
                    if ((Object)item == (Object)null || !Plans.IsPlan(item) || GivenUp(item) || !CompanionSense.OwnerCanAccess(((Component)item).transform.position, ownerId))
                    {
                        continue;
                    }
                    float sqrMagnitude = (((Component)item).transform.position - position).sqrMagnitude;
                    if (sqrMagnitude >= num2)
                    {
                        continue;
                    }
                    // A plan short of materials is skipped for 60 seconds and reported with the
                    // missing item, so it is not re-checked on every search.
                    if (!Plans.HasAll(item, bag, ChestRange, out var missing))
                    {
                        GiveUp(item, 60f);
                        Report(Job.Build, self, "is waiting on " + missing + " for " + NameOf(item));
                        continue;
                    }
                    component = item;
                    num2 = sqrMagnitude;
                }
                if ((Object)component != (Object)null)
                {
                    return new Task
                    {
                        Job = Job.Build,
                        Target = component
                    };
                }
            }
            // Top-up pass: FireFuelWanted with topUpOnly returns 0 unless the fire is at or below
            // half its maximum fuel. num2 is still MaxValue here, because a found plan returns
            // above.
            if (!Plugin.InfiniteFireplaceFuel.Value)
            {
                foreach (Fireplace fire in StationRegistry.Fires())
                {
                    float sqrMagnitude2 = (((Component)fire).transform.position - position).sqrMagnitude;
                    if (sqrMagnitude2 > num || sqrMagnitude2 >= num2 || GivenUp(fire) || StationAutomation.Tends(fire) || FireFuelWanted(fire, topUpOnly: true) <= 0 || !HasSupply(bag, ((Component)fire).transform.position, fire.m_fuelItem))
                    {
                        continue;
                    }
                    component = fire;
                    num2 = sqrMagnitude2;
                }
                if ((Object)component != (Object)null)
                {
                    return new Task
                    {
                        Job = Job.FireFuel,
                        Target = component
                    };
                }
            }
            // For each station, fuel is tried before input, and the nearest station with either
            // need wins. job records which need the chosen station had.
            Job job = Job.None;
            foreach (Smelter station in StationRegistry.Smelters())
            {
                float sqrMagnitude3 = (((Component)station).transform.position - position).sqrMagnitude;
                if (!(sqrMagnitude3 > num) && !(sqrMagnitude3 >= num2) && !GivenUp(station) && !StationAutomation.Tends(station) && !BoardFeeds(station) && !CompanionOptions.BuilderSkips(station) && PlayerBuilt(station))
                {
                    if (StationFuelWanted(station, topUpOnly: true) > 0 && HasSupply(bag, ((Component)station).transform.position, station.m_fuelItem))
                    {
                        component = station;
                        num2 = sqrMagnitude3;
                        job = Job.StationFuel;
                    }
                    else if (InputWanted(station, topUpOnly: true) > 0 && (Object)NextInput(station, bag) != (Object)null)
                    {
                        component = station;
                        num2 = sqrMagnitude3;
                        job = Job.StationInput;
                    }
                }
            }
            if ((Object)component != (Object)null)
            {
                return new Task
                {
                    Job = job,
                    Target = component
                };
            }
            // No target anywhere: Job None with a null Target.
            return default(Task);
        }

        /// <summary>
        /// Finds the nearest fire with under 1 fuel or the nearest station out of fuel or with an
        /// empty queue. While doing so it counts why the stations were passed over, so that when
        /// nothing is found LastWhy and LastLook can explain it.
        /// </summary>
        private static Task Urgent(Vector3 position, float rangeSqr, Container bag)
        {
            Component component = null;
            float num = float.MaxValue;
            Job job = Job.None;
            int seen = 0;
            int tooFar = 0;
            int notOurs = 0;
            int restingOn = 0;
            int working = 0;
            int kilnsOff = 0;
            int optedOut = 0;
            string text = "";
            string text2 = "";
            // Cleared on each call, so a found task leaves the diagnostics empty.
            LastWhy = "";
            LastWhyArg = "";
            if (!Plugin.InfiniteFireplaceFuel.Value)
            {
                foreach (Fireplace fire in StationRegistry.Fires())
                {
                    if ((Object)fire == (Object)null)
                    {
                        continue;
                    }
                    float sqrMagnitude = (((Component)fire).transform.position - position).sqrMagnitude;
                    if (sqrMagnitude > rangeSqr || sqrMagnitude >= num || GivenUp(fire) || StationAutomation.Tends(fire))
                    {
                        continue;
                    }
                    ZDO zDO = ZdoOf(fire);
                    // Fuel below 1 means the fire has run out. A fire with no network data is
                    // skipped.
                    if (zDO != null && !(zDO.GetFloat(ZDOVars.s_fuel, 0f) >= 1f) && FireFuelWanted(fire, topUpOnly: false) > 0 && HasSupply(bag, ((Component)fire).transform.position, fire.m_fuelItem))
                    {
                        component = fire;
                        num = sqrMagnitude;
                        job = Job.FireFuel;
                    }
                }
            }
            foreach (Smelter station in StationRegistry.Smelters())
            {
                if ((Object)station == (Object)null)
                {
                    continue;
                }
                // seen counts every live station. The skip counters are checked in order and each
                // station falls into at most one of them, so a station out of range is never also
                // counted as opted out.
                seen++;
                float sqrMagnitude2 = (((Component)station).transform.position - position).sqrMagnitude;
                if (sqrMagnitude2 > rangeSqr)
                {
                    tooFar++;
                    continue;
                }
                if (CompanionOptions.BuilderSkips(station))
                {
                    optedOut++;
                    continue;
                }
                if (!PlayerBuilt(station))
                {
                    notOurs++;
                    continue;
                }
                if (GivenUp(station) || StationAutomation.Tends(station) || BoardFeeds(station))
                {
                    restingOn++;
                    continue;
                }
                // A station farther than the best target so far is skipped without being counted
                // under any reason.
                if (sqrMagnitude2 >= num)
                {
                    continue;
                }
                ZDO zDO2 = ZdoOf(station);
                if (zDO2 != null)
                {
                    // flag: the station burns fuel and holds under one unit of it. flag2: its
                    // input queue is empty.
                    bool flag = ((Object)station.m_fuelItem != (Object)null && station.m_maxFuel > 0 && zDO2.GetFloat(ZDOVars.s_fuel, 0f) < 1f);
                    bool flag2 = zDO2.GetInt(ZDOVars.s_queued, 0) <= 0;
                    if (flag && StationFuelWanted(station, topUpOnly: false) > 0 && HasSupply(bag, ((Component)station).transform.position, station.m_fuelItem))
                    {
                        component = station;
                        num = sqrMagnitude2;
                        job = Job.StationFuel;
                    }
                    else if (flag2 && InputWanted(station, topUpOnly: false) > 0 && (Object)NextInput(station, bag) != (Object)null)
                    {
                        component = station;
                        num = sqrMagnitude2;
                        job = Job.StationInput;
                    }
                    else if (!flag2)
                    {
                        working++;
                    }
                    else if (KilnWaitingOnSetting(station))
                    {
                        kilnsOff++;
                    }
                    else if (text.Length == 0)
                    {
                        text = NameOfInput(station);
                        text2 = TokenOfInput(station);
                    }
                }
            }
            if ((Object)component == (Object)null)
            {
                // The reason key follows this precedence: a missing input item, then busy
                // stations, then kilns held back by the setting, then nothing to do. For example,
                // working 2, kilnsOff 1 and no missing item give the busy key.
                LastWhy = ((text2.Length > 0) ? "cai_why_build_short" : ((working > 0) ? "cai_why_build_busy" : ((kilnsOff <= 0) ? "cai_why_build_nothing" : "cai_why_build_kilns")));
                LastWhyArg = text2;
                // The longer text lists every counter; opted-out stations are appended separately
                // because Looked takes no count for them.
                LastLook = Looked(seen, tooFar, notOurs, restingOn, working, kilnsOff, text);
                if (optedOut > 0)
                {
                    LastLook = LastLook + ", and it leaves " + optedOut + " smelter(s) alone because Builders only load kilns is on";
                }
                return default(Task);
            }
            return new Task
            {
                Job = job,
                Target = component
            };
        }

        /// <summary>
        /// First input the station converts that is not on NeverFeed, as its raw shared name, which
        /// goes into LastWhyArg. It returns empty when there is none.
        /// </summary>
        private static string TokenOfInput(Smelter station)
        {
            if ((((object)station != null) ? station.m_conversion : null) == null)
            {
                return "";
            }
            foreach (Smelter.ItemConversion item in station.m_conversion)
            {
                ItemDrop val = item?.m_from;
                if ((((object)val != null) ? val.m_itemData?.m_shared : null) != null && !NeverFeed.Contains(((Object)((Component)val).gameObject).name))
                {
                    return val.m_itemData.m_shared.m_name ?? "";
                }
            }
            return "";
        }

        /// <summary>
        /// Same choice as TokenOfInput, but localized for the LastLook text; it falls back to the
        /// prefab name when no localization instance exists.
        /// </summary>
        private static string NameOfInput(Smelter station)
        {
            if ((((object)station != null) ? station.m_conversion : null) == null)
            {
                return "";
            }
            foreach (Smelter.ItemConversion item in station.m_conversion)
            {
                ItemDrop val = item?.m_from;
                if ((((object)val != null) ? val.m_itemData?.m_shared : null) != null && !NeverFeed.Contains(((Object)((Component)val).gameObject).name))
                {
                    return (((object)Localization.instance != null) ? Localization.instance.Localize(val.m_itemData.m_shared.m_name) : ((Object)((Component)val).gameObject).name);
                }
            }
            return "";
        }

        /// <summary>
        /// Builds the LastLook sentence from the counters, leaving out any that are zero. For
        /// example, seen 3, tooFar 1 and working 2 give "of 3 station(s): 1 out of its work range,
        /// 2 already has something in it, and it only loads an empty one".
        /// </summary>
        private static string Looked(int seen, int tooFar, int notOurs, int restingOn, int working, int kilnsOff, string shortOf)
        {
            if (seen == 0)
            {
                return "there are no smelters, kilns or furnaces loaded near it";
            }
            List<string> list = new List<string>();
            if (tooFar > 0)
            {
                list.Add(tooFar + " out of its work range");
            }
            if (notOurs > 0)
            {
                list.Add(notOurs + " the game does not count as player built");
            }
            if (restingOn > 0)
            {
                list.Add(restingOn + " it gave up on a moment ago and will try again");
            }
            if (working > 0)
            {
                list.Add(working + " already has something in it, and it only loads an empty one");
            }
            if (kilnsOff > 0)
            {
                list.Add(kilnsOff + " a kiln it could fill, but the setting Builders load wood into kilns is off");
            }
            if (shortOf.Length > 0)
            {
                list.Add("and it has no " + shortOf + " in its bag or in a chest it may open");
            }
            return "of " + seen + " station(s): " + ((list.Count == 0) ? "every one is fed" : string.Join(", ", list.ToArray()));
        }

        /// <summary>
        /// True for a fuel-less station that converts Wood while the kiln-loading setting is off,
        /// which Urgent counts as a kiln left alone.
        /// </summary>
        private static bool KilnWaitingOnSetting(Smelter station)
        {
            if ((Object)station == (Object)null || (Object)station.m_fuelItem != (Object)null || station.m_conversion == null)
            {
                return false;
            }
            if (Plugin.BuildersLoadKilns != null && Plugin.BuildersLoadKilns.Value)
            {
                return false;
            }
            foreach (Smelter.ItemConversion itemConversion in station.m_conversion)
            {
                if ((Object)((itemConversion != null) ? itemConversion.m_from : null) != (Object)null && ((Object)((Component)itemConversion.m_from).gameObject).name == "Wood")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The one exception to NeverFeed: Wood may go into a station that takes no fuel, only
        /// while the kiln-loading setting is on.
        /// </summary>
        private static bool KilnTakesWood(Smelter station, ItemDrop input)
        {
            if (Plugin.BuildersLoadKilns == null || !Plugin.BuildersLoadKilns.Value || (Object)station == (Object)null || (Object)input == (Object)null)
            {
                return false;
            }
            if ((Object)station.m_fuelItem != (Object)null || ((Object)((Component)input).gameObject).name != "Wood")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Carries out a task from Find. A null target ends the call at once, which also covers
        /// default(Task).
        /// </summary>
        internal static void Do(Task task, Character self, Container bag)
        {
            if ((Object)task.Target == (Object)null)
            {
                return;
            }
            // The owner is read again from the companion's own view, so Do does not depend on the
            // _owner left by the last Find call.
            _owner = CompanionSense.OwnerId(((Component)self).GetComponent<ZNetView>());
            Job job = task.Job;
            if (job == Job.FireFuel || job == Job.StationFuel || job == Job.StationInput)
            {
                Claim(task.Target);
                // FeedInput checks chests through NextInput and HasSupply, which read Supply, so
                // Supply is rebuilt around the companion's current position.
                GatherSupply(((Component)self).transform.position, Reach);
            }
            switch (job)
            {
                case Job.Repair:
                    {
                        WearNTear wearNTear = (WearNTear)(object)task.Target;
                        // A repair that fails keeps the piece out of the searches for 120 seconds.
                        if (wearNTear.Repair())
                        {
                            HammerSwing(self, ((Component)wearNTear).transform.position);
                            Piece component = ((Component)wearNTear).GetComponent<Piece>();
                            if ((Object)component != (Object)null)
                            {
                                component.m_placeEffect.Create(((Component)wearNTear).transform.position, ((Component)wearNTear).transform.rotation);
                            }
                            Report(Job.Repair, self, "repaired " + NameOf(task.Target));
                            CompanionLevels.Earn(self, 4f);
                        }
                        else
                        {
                            GiveUp(wearNTear, 120f);
                        }
                        break;
                    }
                case Job.FireFuel:
                    {
                        Fireplace fireplace = (Fireplace)(object)task.Target;
                        // Feeding is not limited to a top-up: it asks for every whole unit up to
                        // maximum fuel and stops early when supplies run out.
                        int num = Feed(fireplace, fireplace.m_fuelItem, FireFuelWanted(fireplace, topUpOnly: false), bag);
                        if (num > 0)
                        {
                            // After a successful feed the fire is skipped for 10 seconds, so the
                            // next search moves on to other work. The reward is min(5, 1 + 0.5 per
                            // item): 3 fuel earn 2.5, and 8 or more earn 5.
                            GiveUp(fireplace, 10f);
                            HearthFires.CompanionLights(fireplace);
                            Report(Job.FireFuel, self, "added " + num + " fuel to " + NameOf(fireplace));
                            CompanionLevels.Earn(self, Mathf.Min(5f, 1f + (float)num * 0.5f));
                        }
                        break;
                    }
                case Job.StationFuel:
                    {
                        Smelter smelter2 = (Smelter)(object)task.Target;
                        int num2 = Feed(smelter2, smelter2.m_fuelItem, StationFuelWanted(smelter2, topUpOnly: false), bag);
                        if (num2 > 0)
                        {
                            GiveUp(smelter2, 10f);
                            Report(Job.StationFuel, self, "added " + num2 + " fuel to " + NameOf(smelter2));
                            CompanionLevels.Earn(self, Mathf.Min(5f, 1f + (float)num2 * 0.5f));
                        }
                        break;
                    }
                case Job.Build:
                    {
                        Piece piece = (Piece)(object)task.Target;
                        // Materials are taken only while the piece is still a plan; a failure to
                        // take them puts the plan aside for 60 seconds.
                        if (Plans.IsPlan(piece) && Plans.Take(piece, bag, ChestRange))
                        {
                            Plans.Complete(piece);
                            Report(Job.Build, self, "built " + NameOf(piece));
                            CompanionLevels.Earn(self, 6f);
                        }
                        else
                        {
                            GiveUp(piece, 60f);
                        }
                        break;
                    }
                case Job.StationInput:
                    {
                        Smelter smelter = (Smelter)(object)task.Target;
                        // FeedInput chooses the input again for each item, so one load may mix
                        // different inputs.
                        int num3 = FeedInput(smelter, bag);
                        if (num3 > 0)
                        {
                            GiveUp(smelter, 10f);
                            Report(Job.StationInput, self, "loaded " + num3 + " into " + NameOf(smelter));
                            CompanionLevels.Earn(self, Mathf.Min(5f, 1f + (float)num3 * 0.5f));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Wood-type prefabs never loaded as station input, except Wood into a fuel-less station
        /// through KilnTakesWood.
        /// </summary>
        private static readonly HashSet<string> NeverFeed = new HashSet<string> { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
        /// <summary>
        /// Chest reserves by prefab name, read by Reserve.
        /// </summary>
        private static readonly Dictionary<string, int> KeepInChests = new Dictionary<string, int> { { "Barley", 20 }, { "Flax", 20 } };
        /// <summary>
        /// Diagnostics from the last Urgent call that found nothing; they are cleared when a call
        /// begins.
        /// </summary>
        internal static string LastLook = "";
        internal static string LastWhy = "";
        internal static string LastWhyArg = "";
        /// <summary>
        /// Instance id to the time until which that target is skipped.
        /// </summary>
        private static readonly Dictionary<int, float> GiveUpUntil = new Dictionary<int, float>();
        /// <summary>
        /// Jobs already logged once; the first report of each job goes to Info and later ones go to
        /// Debug.
        /// </summary>
        private static readonly HashSet<Job> Announced = new HashSet<Job>();
        /// <summary>
        /// Chests gathered by GatherSupply, shared by Find, Urgent and Do through SupplyCount.
        /// </summary>
        private static readonly List<Container> Supply = new List<Container>();
        private static readonly List<WearNTear> Damaged = new List<WearNTear>();
        private static long _owner;
        private static float _nextDamagedScan;

        /// <summary>
        /// Whole units of fuel missing from a player-built, non-infinite fire. For example, max 10
        /// with 3.6 in it gives floor(6.4) = 6. With topUpOnly, anything above 5 there returns 0.
        /// </summary>
        private static int FireFuelWanted(Fireplace fire, bool topUpOnly)
        {
            if (fire.m_infiniteFuel || (Object)fire.m_fuelItem == (Object)null || !PlayerBuilt(fire))
            {
                return 0;
            }
            ZDO zDO = ZdoOf(fire);
            if (zDO == null)
            {
                return 0;
            }
            float @float = zDO.GetFloat(ZDOVars.s_fuel, 0f);
            if (topUpOnly && @float > fire.m_maxFuel * 0.5f)
            {
                return 0;
            }
            return Mathf.FloorToInt((float)fire.m_maxFuel - @float);
        }

        /// <summary>
        /// Same rule as FireFuelWanted for a station's fuel; a station without a fuel item wants
        /// none.
        /// </summary>
        private static int StationFuelWanted(Smelter station, bool topUpOnly)
        {
            if ((Object)station.m_fuelItem == (Object)null)
            {
                return 0;
            }
            ZDO zDO = ZdoOf(station);
            if (zDO == null)
            {
                return 0;
            }
            float @float = zDO.GetFloat(ZDOVars.s_fuel, 0f);
            if (topUpOnly && @float > (float)station.m_maxFuel * 0.5f)
            {
                return 0;
            }
            return Mathf.FloorToInt((float)station.m_maxFuel - @float);
        }

        /// <summary>
        /// Free input slots, never negative. The top-up check halves with integer division: with
        /// max 10, a queue of 5 still wants 5, while a queue of 6 returns 0.
        /// </summary>
        private static int InputWanted(Smelter station, bool topUpOnly)
        {
            ZDO zDO = ZdoOf(station);
            if (zDO == null)
            {
                return 0;
            }
            int @int = zDO.GetInt(ZDOVars.s_queued, 0);
            if (topUpOnly && @int > station.m_maxOre / 2)
            {
                return 0;
            }
            return Mathf.Max(0, station.m_maxOre - @int);
        }

        /// <summary>
        /// First conversion input that is allowed, that the kiln rules in KilnWood accept, and that
        /// is in the bag or in chests above their reserve; null when none is.
        /// </summary>
        private static ItemDrop NextInput(Smelter station, Container bag)
        {
            if (station.m_conversion == null)
            {
                return null;
            }
            foreach (Smelter.ItemConversion itemConversion in station.m_conversion)
            {
                if (!((Object)((itemConversion != null) ? itemConversion.m_from : null) == (Object)null) && (!NeverFeed.Contains(((Object)((Component)itemConversion.m_from).gameObject).name) || KilnTakesWood(station, itemConversion.m_from)) && !KilnWood.Refuses(station, ((Object)((Component)itemConversion.m_from).gameObject).name) && HasSupply(bag, ((Component)station).transform.position, itemConversion.m_from))
                {
                    return itemConversion.m_from;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds one item per RPC_AddFuel call and stops when TakeOne fails, returning how many went
        /// in; a view that is missing or invalid adds nothing.
        /// </summary>
        private static int Feed(Component station, ItemDrop fuel, int wanted, Container bag)
        {
            ZNetView component = station.GetComponent<ZNetView>();
            if ((Object)component == (Object)null || !component.IsValid() || (Object)fuel == (Object)null)
            {
                return 0;
            }
            int num;
            for (num = 0; num < wanted; num++)
            {
                if (!TakeOne(bag, station.transform.position, fuel))
                {
                    break;
                }
                component.InvokeRPC("RPC_AddFuel");
            }
            return num;
        }

        /// <summary>
        /// Loads up to the free slot count, sending one RPC_AddOre per item taken, and stops when
        /// no input is available.
        /// </summary>
        private static int FeedInput(Smelter station, Container bag)
        {
            ZNetView component = ((Component)station).GetComponent<ZNetView>();
            if ((Object)component == (Object)null || !component.IsValid())
            {
                return 0;
            }
            int num = InputWanted(station, topUpOnly: false);
            int num2 = 0;
            while (num2 < num)
            {
                ItemDrop val = NextInput(station, bag);
                if ((Object)val == (Object)null || !TakeOne(bag, ((Component)station).transform.position, val))
                {
                    break;
                }
                component.InvokeRPC("RPC_AddOre", ((Object)((Component)val).gameObject).name, false);
                num2++;
            }
            return num2;
        }

        /// <summary>
        /// Any amount in the bag counts; chests count only with more than the reserve, and they are
        /// read through the gathered Supply list.
        /// </summary>
        private static bool HasSupply(Container bag, Vector3 near, ItemDrop item)
        {
            if ((Object)item == (Object)null)
            {
                return false;
            }
            string name = item.m_itemData.m_shared.m_name;
            Inventory inventory = ((!((Object)bag != (Object)null)) ? null : bag.GetInventory());
            if (inventory != null && inventory.CountItems(name, -1, true) > 0)
            {
                return true;
            }
            return SupplyCount(near, name) > Reserve(item);
        }

        /// <summary>
        /// Takes one item from the bag if it holds any. Otherwise it searches chests within
        /// ChestRange of near, found fresh and not from Supply, and takes one only when their total
        /// exceeds the reserve.
        /// </summary>
        private static bool TakeOne(Container bag, Vector3 near, ItemDrop item)
        {
            string name = item.m_itemData.m_shared.m_name;
            Inventory inventory = ((!((Object)bag != (Object)null)) ? null : bag.GetInventory());
            if (inventory != null && inventory.CountItems(name, -1, true) > 0)
            {
                inventory.RemoveItem(name, 1, -1, true);
                return true;
            }
            List<Container> list = Nearby.Containers(near, ChestRange).FindAll((Container chest) => CompanionSense.OwnerCanUse(chest, _owner));
            if (Nearby.CountIn(list, name) <= Reserve(item))
            {
                return false;
            }
            return Nearby.TakeFrom(list, name, 1) == 1;
        }

        /// <summary>
        /// A smelter in the area of a hall board whose plan has its companions and a Furnace job on is fed by the board's
        /// errands, up to the job's target.
        /// </summary>
        private static bool BoardFeeds(Smelter station)
        {
            // The board is looked up by the station's position and the current _owner.
            HallBoardPost board = HallBoard.Covering(((Component)station).transform.position, _owner);
            return board != null && board.Plan.Companions && board.Plan.Jobs.Exists((HallJob job) => job.Kind == HallKind.Furnace && job.On);
        }

        /// <summary>
        /// Looks for the Piece on the object, then on its parents, and returns false when neither
        /// has one.
        /// </summary>
        private static bool PlayerBuilt(Component c)
        {
            Piece piece = c.GetComponent<Piece>();
            if ((Object)piece == (Object)null)
            {
                piece = c.GetComponentInParent<Piece>();
            }
            return (Object)piece != (Object)null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// Turns the companion to face the target across the ground plane, leaving the rotation as
        /// it is within 0.1 of the target. It then fires the hammer trigger, or the combat swing
        /// when the animator has no such trigger.
        /// </summary>
        private static void HammerSwing(Character self, Vector3 at)
        {
            if ((Object)self == (Object)null)
            {
                return;
            }
            Vector3 vector = at - ((Component)self).transform.position;
            vector.y = 0f;
            if (vector.sqrMagnitude > 0.01f)
            {
                ((Component)self).transform.rotation = Quaternion.LookRotation(vector.normalized);
            }
            ZSyncAnimation zAnim = self.GetZAnim();
            if ((Object)zAnim != (Object)null)
            {
                zAnim.SetTrigger(zAnim.HasParameter("swing_hammer", AnimatorControllerParameterType.Trigger) ? "swing_hammer" : CompanionCombat.SwingAnimation);
            }
        }

        /// <summary>
        /// Localized one-line description of a task for display; null when there is no target or no
        /// matching job.
        /// </summary>
        internal static string Describe(Task task)
        {
            if ((Object)task.Target == (Object)null)
            {
                return null;
            }
            Piece component = task.Target.GetComponent<Piece>();
            string text = (((Object)component != (Object)null) ? CompanionSense.Plain(component.m_name) : CompanionSense.Tidy(((Object)task.Target.gameObject).name));
            return task.Job switch
            {
                Job.Repair => Loc.T("compb_task_repair", new object[2]
                {
                    CompanionSense.A(text),
                    text
                }),
                Job.FireFuel => Loc.T("compb_task_firefuel", new object[1] { text }),
                Job.StationFuel => Loc.T("compb_task_stationfuel", new object[1] { text }),
                Job.StationInput => Loc.T("compb_task_stationinput", new object[1] { text }),
                Job.Build => Loc.T("compb_task_build", new object[2]
                {
                    CompanionSense.A(text),
                    text
                }),
                _ => null,
            };
        }

        /// <summary>
        /// A piece is repairable only when it is player placed, is not a plan, is accessible to the
        /// owner, is not in lava, and has its build station in range. The station check is skipped
        /// under the no-workbench global key.
        /// </summary>
        private static bool CanRepair(WearNTear piece, long ownerId)
        {
            Piece component = ((Component)piece).GetComponent<Piece>();
            if ((Object)component == (Object)null || !component.IsPlacedByPlayer() || Plans.IsPlan(component))
            {
                return false;
            }
            if (!CompanionSense.OwnerCanAccess(((Component)piece).transform.position, ownerId))
            {
                return false;
            }
            if ((Object)ZoneSystem.instance != (Object)null && ZoneSystem.instance.IsLava(((Component)piece).transform.position, false))
            {
                return false;
            }
            if ((Object)component.m_craftingStation != (Object)null && !(bool)CraftingStation.HaveBuildStationInRange(component.m_craftingStation.m_name, ((Component)piece).transform.position) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return false;
            }
            // The ward check runs only when a local player exists; otherwise the earlier checks
            // decide alone.
            if ((Object)Player.m_localPlayer != (Object)null)
            {
                return PrivateArea.CheckAccess(((Component)piece).transform.position, 0f, false, false);
            }
            return true;
        }

        /// <summary>
        /// Network data of the component's object, or null when it has no valid view.
        /// </summary>
        private static ZDO ZdoOf(Component c)
        {
            ZNetView component = c.GetComponent<ZNetView>();
            if (!(component != null) || !component.IsValid())
            {
                return null;
            }
            return component.GetZDO();
        }

        /// <summary>
        /// Piece display name or prefab name, localized when a localization instance exists.
        /// </summary>
        private static string NameOf(Component c)
        {
            Piece component = c.GetComponent<Piece>();
            string text = ((component != null) ? component.m_name : ((Object)c.gameObject).name);
            if (((object)Localization.instance != null))
            {
                return Localization.instance.Localize(text);
            }
            return text;
        }

        /// <summary>
        /// Logs one line per finished chore, at Info for the first report of each job and at Debug
        /// afterwards.
        /// </summary>
        private static void Report(Job job, Character self, string what)
        {
            string text = "Builder " + self.m_name + " " + what + ".";
            if (Announced.Add(job))
            {
                Plugin.Log.LogInfo((object)text);
            }
            else
            {
                Plugin.Log.LogDebug((object)text);
            }
        }
    }
}
