using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>While a food is running low the player eats the same food again from the bag. If the bag
    /// has none of it left, the player is told so. While the player stands by a crafting station or is
    /// aboard a ship, the food timer stands still. The food on the plate can also be kept after death.</summary>
    [HarmonyPatch]
    internal static class AutoEat
    {
        internal static PlayerOption<bool> Enabled;
        internal static PlayerOption<int> WarnPercent;
        internal static PlayerOption<int> EatPercent;
        internal static PlayerOption<bool> PauseNearStations;

        /// <summary>Kept apart from auto eat, so it also works for a player who eats by hand. The foods on
        /// the plate at death are put back on the next body with the time each of them still had.</summary>
        internal static Synced<bool> KeepFoodAfterDeath;

        /// <summary>
        /// SafeAccess may give null here; every use checks for that first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> FoodUpdateTimer =
            SafeAccess.FieldRef<Player, float>("m_foodUpdateTimer");

        private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations =
            SafeAccess.StaticFieldRef<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");

        private static readonly Action<Player, float, bool> RefreshFood =
            SafeAccess.Call<Action<Player, float, bool>>(typeof(Player), "UpdateFood",
                new Type[] { typeof(float), typeof(bool) });

        private sealed class Watch
        {
            internal string SharedName;
            internal float LastTime;
            internal bool Warned;
            internal bool ToldNone;
        }

        /// <summary>
        /// Keyed by the food's name, or by the shared name when it has none.
        /// </summary>
        private static readonly Dictionary<string, Watch> _watched = new Dictionary<string, Watch>();
        private static readonly List<string> _gone = new List<string>();
        private static readonly List<Player.Food> _plate = new List<Player.Food>();

        /// <summary>
        /// This is false until the option exists.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value && !Enabled.Aside;

        /// <summary>The percent of a food's time at which the player is warned. Five when not set,
        /// otherwise held between one and fifty.</summary>
        internal static int Warn => WarnPercent == null ? 5 : Mathf.Clamp(WarnPercent.Value, 1, 50);

        /// <summary>The percent of a food's time at which it is eaten again from the bag. Never above
        /// the warning point; zero waits until the food has run out.</summary>
        internal static int Eat => EatPercent == null ? Mathf.Min(2, Warn) : Mathf.Clamp(EatPercent.Value, 0, Warn);

        internal static bool Pausing => On && PauseNearStations != null && PauseNearStations.Value;

        internal static bool KeepFood => KeepFoodAfterDeath != null && KeepFoodAfterDeath.Value;

        private static string NameOf(string sharedName)
        {
            // Without a localization instance the raw shared name is shown.
            return Localization.instance == null ? sharedName : Localization.instance.Localize(sharedName);
        }

        private static string KeyOf(Player.Food food)
        {
            return string.IsNullOrEmpty(food.m_name) ? food.m_item.m_shared.m_name : food.m_name;
        }

        // Time since the player's surroundings were last checked for a station or a ship.
        private static float _pauseCheck;

        // How long after serving the kept foods the plate is still watched for them.
        private const float PlateWatch = 10f;

        private static bool _paused;

        // How often the foods on the plate are read, to keep for the next body.
        private const float PlateLook = 0.5f;
        private static float _lastLook;
        private static readonly List<Plate> _lastPlate = new List<Plate>();

        private static List<Plate> _keptFoods;
        /// <summary>
        /// The player ID the kept foods belong to, so another character never gets them.
        /// </summary>
        private static long _keptFor;
        /// <summary>
        /// The body the kept foods were last served to, and the time of that serving, which starts
        /// the watch time.
        /// </summary>
        private static Player _servedTo;
        private static float _servedAt;
        private static bool _servedAgain;

        // Set when the player dies, so the first body to stand afterwards is checked.
        private static bool _died;

        internal static bool NearStationOrAboard(Player player)
        {
            if (player == null)
            {
                return false;
            }
            if (Ship.GetLocalShip() != null)
            {
                return true;
            }
            List<CraftingStation> stations = AllStations == null ? null : AllStations.Invoke();
            if (stations == null)
            {
                return false;
            }
            Vector3 at = player.transform.position;
            foreach (CraftingStation station in stations)
            {
                if (station == null)
                {
                    continue;
                }
                Vector3 level = at;
                level.y = station.transform.position.y;
                if (Vector3.Distance(station.transform.position, level) < station.GetStationBuildRange())
                {
                    return true;
                }
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static void HoldWhileSafe(Player __instance, float dt, bool forceUpdate)
        {
            // A forced update is skipped so that the refresh run from Serve and MatchPlate gives
            // no time back. A zero or negative dt is skipped because no time passes.
            if (forceUpdate || dt <= 0f || __instance == null || __instance != Player.m_localPlayer ||
                FoodUpdateTimer == null || !Pausing || __instance.IsDead())
            {
                return;
            }
            _pauseCheck += dt;
            // The surroundings are checked at most once per second of food time, and _paused keeps
            // the last answer in between.
            if (_pauseCheck >= 1f)
            {
                _pauseCheck = 0f;
                _paused = NearStationOrAboard(__instance);
            }
            // Standing still gives back the second the food timer is about to take away.
            if (_paused && FoodUpdateTimer.Invoke(__instance) + dt * Game.m_foodRate >= 1f)
            {
                StandStill(__instance.GetFoods());
            }
        }

        // Adds one second to each food, the amount one tick of the food timer takes.
        internal static void StandStill(List<Player.Food> foods)
        {
            if (foods == null)
            {
                return;
            }
            foreach (Player.Food food in foods)
            {
                if (food != null)
                {
                    food.m_time++;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static void EatAgain(Player __instance, bool forceUpdate)
        {
            if (forceUpdate || !FoodTick.Now || _eating || __instance == null || __instance != Player.m_localPlayer ||
                !On || __instance.IsDead())
            {
                return;
            }
            List<Player.Food> foods = __instance.GetFoods();
            if (foods == null)
            {
                return;
            }
            int warn = Warn;
            int eat = Eat;

            _gone.Clear();
            // Gone names are gathered first and removed in the next loop, because removing from
            // _watched while its Keys are being enumerated would throw.
            foreach (string name in _watched.Keys)
            {
                bool onPlate = false;
                foreach (Player.Food food in foods)
                {
                    if (food?.m_item?.m_shared != null && KeyOf(food) == name)
                    {
                        onPlate = true;
                        break;
                    }
                }
                if (onPlate == false)
                {
                    _gone.Add(name);
                }
            }
            // A food that ran out and left the plate is eaten again when there is no eat point.
            foreach (string name in _gone)
            {
                Watch watch = _watched[name];
                _watched.Remove(name);
                // A last seen time of about one tick or less means the food ran out. A food that
                // left the plate with more time, such as at death, is not eaten again here.
                if (eat == 0 && watch.LastTime <= 1.01f)
                {
                    TryEat(__instance, watch);
                }
            }

            _plate.Clear();
            // The plate is copied because eating from the bag can change the player's food list,
            // which would break the loop.
            _plate.AddRange(foods);
            foreach (Player.Food food in _plate)
            {
                if (food?.m_item?.m_shared == null)
                {
                    continue;
                }
                float full = food.m_item.m_shared.m_foodBurnTime;
                // A food with no burn time is skipped; the percent below would otherwise divide by
                // zero.
                if (full <= 0f)
                {
                    continue;
                }
                string key = KeyOf(food);
                if (_watched.TryGetValue(key, out Watch watch) == false)
                {
                    watch = new Watch { LastTime = food.m_time };
                    _watched[key] = watch;
                }
                else if (food.m_time > watch.LastTime + 0.5f)
                {
                    watch.Warned = false;
                    watch.ToldNone = false;
                }
                watch.LastTime = food.m_time;
                watch.SharedName = food.m_item.m_shared.m_name;

                // For example, 36 seconds left of a 1800 second food is 2 percent.
                float percent = food.m_time / full * 100f;
                // At the eat point the food is eaten again from the bag; otherwise the player is warned once.
                if (eat > 0 && percent <= eat && TryEat(__instance, watch))
                {
                    continue;
                }
                // This is reached when the eat point is not yet reached or nothing could be eaten,
                // and it warns only once per serving.
                if (percent <= warn && watch.Warned == false)
                {
                    watch.Warned = true;
                    __instance.Message(MessageHud.MessageType.TopLeft, Loc.T(
                        "autoeat_warning", NameOf(watch.SharedName), Mathf.Max(0, Mathf.RoundToInt(percent))));
                }
            }
        }

        private static bool TryEat(Player player, Watch watch)
        {
            if (watch == null || string.IsNullOrEmpty(watch.SharedName))
            {
                return false;
            }
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }
            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData candidate in inventory.GetAllItems())
            {
                // The first stack with the same shared name that is a food is used.
                if (candidate?.m_shared != null && candidate.m_shared.m_name == watch.SharedName &&
                    candidate.m_shared.m_food > 0f)
                {
                    item = candidate;
                    break;
                }
            }
            string name = NameOf(watch.SharedName);
            if (item == null)
            {
                // Said once, and again only once this food has been eaten again.
                if (watch.ToldNone == false)
                {
                    watch.ToldNone = true;
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("autoeat_none", name));
                    Plugin.Log.LogInfo("Auto eat: " + name + " is running out and the bag has none left.");
                }
                return false;
            }
            // Left alone when the player cannot eat it now.
            if (player.CanEat(item, false) == false)
            {
                return false;
            }
            // The flag is cleared in finally, so a throw from ConsumeItem cannot leave auto eat
            // switched off.
            _eating = true;
            try
            {
                // Through the player, so the game's own eating takes care of the rest.
                if (player.ConsumeItem(inventory, item, true) == false)
                {
                    return false;
                }
            }
            finally
            {
                _eating = false;
            }
            // After eating, the food may warn and report none left again the next time it runs
            // low.
            watch.Warned = false;
            watch.ToldNone = false;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("autoeat_ate", name));
            Plugin.Log.LogInfo("Auto eat: ate " + name + " from the bag.");
            return true;
        }

        // Set while an item is being eaten, so the food update it causes is not handled again.
        private static bool _eating;

        /// <summary>Remembers the foods on the local player's plate when it dies, with the time each had
        /// left, so they can be put back on the next body.</summary>
        [HarmonyPrefix]
        [HarmonyPriority(900)]
        [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void RememberPlate(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // This is set even when food is not kept, so the next body still gets its food stats
            // matched to the empty plate.
            _died = true;
            if (KeepFood == false)
            {
                _keptFoods = null;
                return;
            }
            List<Plate> plate = ReadPlate(__instance.GetFoods());
            string source = "on the plate";

            // When the plate is already empty at this moment, the last reading is used instead.
            if (plate.Count == 0 && _lastPlate.Count > 0)
            {
                // This is a copy, because _lastPlate is cleared when the next body stands up.
                plate = new List<Plate>(_lastPlate);
                source = "on the plate a moment before, which was already empty when the death was counted";
            }

            // With nothing to remember, the foods kept from the death before stay if they are this player's.
            if (plate.Count == 0)
            {
                // Kept foods are only carried over for the same player ID; for any other player
                // they are dropped.
                if (_keptFoods != null && _keptFoods.Count > 0 && _keptFor == __instance.GetPlayerID())
                {
                    Plugin.Log.LogInfo("Keep food after death: the plate was empty at this death, so the " +
                        _keptFoods.Count + " foods remembered from the death before it are kept.");
                    return;
                }
                _keptFoods = null;
                Plugin.Log.LogInfo("Keep food after death: the plate was empty when you died, so there is nothing to put back.");
                return;
            }
            _keptFoods = plate;
            _keptFor = __instance.GetPlayerID();
            // The new foods have not been served to any body yet, and the one extra serving is
            // allowed again.
            _servedTo = null;
            _servedAgain = false;
            Plugin.Log.LogInfo("Keep food after death remembered " + plate.Count + " foods " + source + ": " +
                string.Join(", ", plate.ConvertAll(delegate (Plate one) {
                    return one.Name + " " + Mathf.RoundToInt(one.Time) + "s";
                })) + ".");
        }

        /// <summary>The name and the time each food on a plate is left with, copied out before the game
        /// takes it off, so the time is put back rather than reset.</summary>
        private static List<Plate> ReadPlate(List<Player.Food> foods)
        {
            List<Plate> result = new List<Plate>();
            if (foods == null)
            {
                return result;
            }
            foreach (Player.Food food in foods)
            {
                // Foods with no time left are not remembered.
                if (food?.m_item?.m_shared == null || food.m_time <= 0f)
                {
                    continue;
                }
                // The name is later looked up with ObjectDB.GetItemPrefab, so the drop prefab name
                // is the fallback.
                string name = string.IsNullOrEmpty(food.m_name) ? food.m_item.m_dropPrefab?.name : food.m_name;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                result.Add(new Plate { Name = name, Time = food.m_time });
            }
            return result;
        }

        /// <summary>The first body the local player stands up with gets the remembered foods back, with
        /// the time each of them still had. Kept foods that belong to another player, or that are no
        /// longer wanted, are dropped.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void StartFresh(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // All per-body state is reset, so times from the old body are not read as foods that
            // ran out.
            _watched.Clear();
            _paused = false;
            _pauseCheck = 0f;
            _lastPlate.Clear();
            _lastLook = 0f;
            // The death flag is read and cleared, so only the first body after a death is matched
            // to an empty plate.
            bool died = _died;
            _died = false;

            if (_keptFoods != null)
            {
                // Kept foods are dropped when the option is off, when the list is empty, or when
                // they belong to another player.
                if (KeepFood == false || _keptFoods.Count == 0 || _keptFor != __instance.GetPlayerID())
                {
                    _keptFoods = null;
                }
            }
            if (_keptFoods == null)
            {
                // After a death with nothing kept, the food stats are brought in line with the empty plate.
                if (died)
                {
                    MatchPlate(__instance);
                }
                return;
            }
            Serve(__instance, "when you stood up");
        }

        /// <summary>Before the game's own food update, the kept foods are served to a body that does not
        /// have them yet, and served once more if they went missing within the watch time. The plate is
        /// also read now and then, to be remembered at death.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static void WatchPlate(Player __instance, float dt, bool forceUpdate)
        {
            if (forceUpdate || dt <= 0f || __instance == null || __instance != Player.m_localPlayer ||
                __instance.IsDead())
            {
                return;
            }
            if (_keptFoods != null)
            {
                if (KeepFood == false || _keptFor != __instance.GetPlayerID())
                {
                    _keptFoods = null;
                }
                else if (_servedTo != __instance)
                {
                    Serve(__instance, "on a body that stood up without them");
                }
                // Once the watch time has passed, the kept foods are let go.
                else if (Time.time - _servedAt >= PlateWatch)
                {
                    _keptFoods = null;
                    _servedTo = null;
                }
                // A kept food that went missing from the plate within the watch time is served once more.
                else if (_servedAgain == false && Missing(__instance.GetFoods(), _keptFoods))
                {
                    _servedAgain = true;
                    Serve(__instance, "after something emptied the plate again");
                }
            }

            if (KeepFood == false)
            {
                return;
            }
            // The plate is read every half second, so the reading used at death can be up to half
            // a second old.
            _lastLook += dt;
            if (_lastLook < PlateLook)
            {
                return;
            }
            _lastLook = 0f;
            _lastPlate.Clear();
            _lastPlate.AddRange(ReadPlate(__instance.GetFoods()));
        }

        private static bool OnPlate(List<Player.Food> foods, string name)
        {
            foreach (Player.Food food in foods)
            {
                if (food?.m_item?.m_shared != null && KeyOf(food) == name)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Missing(List<Player.Food> foods, List<Plate> kept)
        {
            // With three foods on the plate nothing is counted as missing, matching the limit of
            // three that Serve keeps.
            if (foods == null || kept == null || foods.Count >= 3)
            {
                return false;
            }
            foreach (Plate food in kept)
            {
                // A food with little time left is not counted, since it may simply have run out.
                if (string.IsNullOrEmpty(food.Name) == false && food.Time > PlateWatch * 1.2f &&
                    OnPlate(foods, food.Name) == false)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Serve(Player player, string when)
        {
            List<Plate> kept = _keptFoods;
            List<Player.Food> foods = player.GetFoods();
            if (kept == null || foods == null || ObjectDB.instance == null)
            {
                return;
            }
            _servedTo = player;
            _servedAt = Time.time;

            // Full health is read before any food is added, allowing 0.01 for rounding.
            bool full = player.GetHealth() >= player.GetMaxHealth() - 0.01f;
            List<string> brought = new List<string>();
            foreach (Plate food in kept)
            {
                // No food is added twice, and no more than three foods are put on the plate.
                if (string.IsNullOrEmpty(food.Name) || foods.Count >= 3 || OnPlate(foods, food.Name))
                {
                    continue;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(food.Name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_foodBurnTime <= 0f)
                {
                    continue;
                }
                // The kept time never goes past the food's burn time. For example, 2000 kept
                // seconds with a burn time of 1800 becomes 1800.
                Player.Food served = new Player.Food
                {
                    m_name = food.Name,
                    m_item = drop.m_itemData,
                    m_time = Mathf.Clamp(food.Time, 0f, drop.m_itemData.m_shared.m_foodBurnTime)
                };
                foods.Add(served);
                brought.Add(NameOf(drop.m_itemData.m_shared.m_name) + " " + Mathf.RoundToInt(food.Time) + "s");
            }
            // When nothing was added, max health is still brought down if the plate is empty.
            if (brought.Count == 0)
            {
                MatchPlate(player);
                return;
            }

            // The game's own update brings the food stats in line with the plate. A body that had full
            // health is kept at full health.
            RefreshFood?.Invoke(player, 0f, true);
            if (full)
            {
                player.SetHealth(player.GetMaxHealth());
            }
            Plugin.Log.LogInfo("Keep food after death put " + brought.Count + " foods back on the plate " + when +
                ", with the time they had: " + string.Join(", ", brought) + ".");
        }

        /// <summary>When the plate is empty, the game's own food update is run at once, so max health
        /// follows the empty plate instead of the foods from before.</summary>
        private static void MatchPlate(Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            if (foods == null || foods.Count > 0 || RefreshFood == null)
            {
                return;
            }
            float before = player.GetMaxHealth();
            // forceUpdate is true, so every prefix and the postfix in this class return at once.
            // No pause second is added, nothing is eaten, and nothing is served again during this
            // call.
            RefreshFood(player, 0f, true);
            float after = player.GetMaxHealth();
            // This is logged only when max health fell by more than half a point.
            if (after < before - 0.5f)
            {
                Plugin.Log.LogInfo("After death the plate was empty but max health still read " + Mathf.RoundToInt(before) +
                    " from before, so it now follows the empty plate at " + Mathf.RoundToInt(after) + ".");
            }
        }

        private sealed class Plate
        {
            internal string Name;
            internal float Time;
        }
    }
}
