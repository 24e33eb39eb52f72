/*
 * Harmony prefixes on the smelter, kiln, cooking station, fireplace and fermenter methods read
 * each station's private network view and state through the field and method handles at the end of
 * the class. They turn its recipe or fuel into a deduplicated feed list and work out how much room
 * the station has left. When the local player holds the quick-fill chord, Fill empties matching
 * items from the bag and then from unlocked nearby chests, sending one station RPC per item, and
 * QuickFill reports the totals. Otherwise a single item is fetched from chests only when the bag
 * holds none of any feed, and the stock method runs whenever a prefix returns true. Two static
 * tables are shared: the parsed station-kind list, rebuilt only when its config string changes,
 * and the per-station time of the last quick fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // Lets smelters, kilns, fireplaces, cooking stations and fermenters take what they are missing
    // from nearby chests when the player has none of it in the bag. While the quick-fill chord is
    // held, a station is filled up to the room it has in one go: first from the bag, then from the
    // chests. The player is told what was added and how much of it came from the chests.
    [HarmonyPatch]
    internal static class StationFillPatches
    {
        /// <summary>
        /// Config key handed to StepAside.IsAside; while that check reports it as set aside, no
        /// station fetches from chests at all.
        /// </summary>
        private const string CraftChestsKey = "8 - Containers/Craft from nearby chests";
        /// <summary>
        /// The config string the Kinds set was last built from, so the list is reparsed only when
        /// the setting text actually changes.
        /// </summary>
        private static string _kindsFrom;

        /// <summary>
        /// Chest search radius from config, with 20 used when the config entry was never bound.
        /// </summary>
        private static float Range
        {
            get { return Plugin.ChestSearchRange != null ? Plugin.ChestSearchRange.Value : 20f; }
        }

        // Whether this station kind may fetch from nearby chests.
        private static bool ChestsFor(string kind)
        {
            // All three conditions must hold: the global station toggle is on, the shared
            // chest-crafting key is not set aside, and this kind passes the StationChestTypes
            // list.
            return Plugin.StationsUseNearbyChests != null && Plugin.StationsUseNearbyChests.Value
                && !StepAside.IsAside(CraftChestsKey) && KindListed(kind);
        }

        /// <summary>
        /// Adds the per-station rule check on top of the kind check; the station is passed and the
        /// second argument is left null.
        /// </summary>
        private static bool ChestsFor(Component station, string kind)
        {
            return ChestsFor(kind) && Content.StationRules.Allowed(station, null);
        }

        // The feeds this station may fetch from chests.
        private static List<Feed> FromChests(Component station, List<Feed> feeds)
        {
            // The view may be null when the station is; Leaves still receives it together with the
            // feed's prefab and item name.
            ZNetView view = station != null ? station.GetComponent<ZNetView>() : null;
            // A feed is kept only when StationRules.Leaves returns false for it, so this may
            // return fewer feeds than it was given, or none.
            return feeds.Where(f => !Content.StationRules.Leaves(station, view, f.Prefab, f.Shared)).ToList();
        }

        // Maps the tokens accepted in the "StationChestTypes" list onto their group names.
        internal static string Alias(string token)
        {
            // Tokens arrive already lowercased and stripped of spaces and punctuation, so
            // "Charcoal Kiln" reaches this switch as "charcoalkiln" and maps to "kiln".
            switch (token)
            {
                // Both the singular and the plural form are accepted.
                case "furnace":
                case "smelters":
                    return "smelter";
                case "charcoalkiln":
                case "kilns":
                    return "kiln";
                case "torches":
                case "sconces":
                case "bonfire":
                case "torch":
                case "fire":
                case "fireplace":
                case "fireplaces":
                case "sconce":
                case "hearth":
                    return "fires";
                case "cooking":
                case "ovens":
                case "oven":
                case "cookingstations":
                    return "cookingstation";
                case "spinning":
                    return "spinningwheel";
                case "refinery":
                case "eitr":
                    return "eitrrefinery";
                case "meadbase":
                case "fermenters":
                    return "fermenter";
                case "beehives":
                case "hives":
                case "hive":
                case "bees":
                    return "beehive";
                case "sap":
                case "sapcollectors":
                    return "sapcollector";
                // Bathtubs are fed like fires.
                case "bathtub":
                case "hottubs":
                case "hottub":
                    return "fires";
                // Anything not listed, such as "blastfurnace", "windmill" or "all", passes through
                // unchanged and must then match a KindOf result exactly.
                default:
                    return token;
            }
        }

        // Whether a station kind is in the "StationChestTypes" list. Tokens are lowercased with
        // everything but letters and digits removed; an empty list or "all" means every station.
        internal static bool KindListed(string kind)
        {
            // A missing config entry is treated like an empty list, which allows every kind.
            string config = Plugin.StationChestTypes != null ? Plugin.StationChestTypes.Value : "";
            string a = config ?? "";
            if (!string.Equals(a, _kindsFrom, StringComparison.Ordinal))
            {
                // The cache string is stored before the set is refilled; both are only touched
                // from here.
                _kindsFrom = a;
                Kinds.Clear();
                // Commas, semicolons and newlines all separate entries, so "Smelters; Hot tubs"
                // yields "smelters" and "hottubs", which Alias turns into "smelter" and "fires".
                foreach (string raw in a.Split(new[] { ',', ';', '\n' }))
                {
                    string token = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                    // Entries made only of punctuation or spaces come out empty and are dropped
                    // rather than added as an empty kind.
                    if (token.Length > 0) Kinds.Add(Alias(token));
                }
            }
            // The match is ordinal against the aliased names, so kind strings passed in must
            // already be in that lowercase group form.
            return Kinds.Count == 0 || Kinds.Contains("all") || Kinds.Contains(kind);
        }
        /// <summary>
        /// Parsed and aliased station kinds; an empty set means no restriction.
        /// </summary>
        private static readonly HashSet<string> Kinds
            = new HashSet<string>(StringComparer.Ordinal);

        // Which kind a smelter-type station is, from its prefab name.
        internal static string KindOf(ZNetView view)
        {
            // The prefab name is lowercased so the substring checks below do not depend on case.
            string pn = Utils.GetPrefabName(view.gameObject).ToLowerInvariant();
            // Order matters: tubs are checked first so they count as fires, and "blastfurnace" is
            // tested before the catch-all so it gets its own kind; a prefab matching none of these
            // is treated as a plain "smelter".
            if (pn.Contains("bathtub") || pn.Contains("hottub"))
            {
                return "fires";
            }
            if (pn.Contains("kiln"))
            {
                return "kiln";
            }
            if (pn.Contains("blastfurnace"))
            {
                return "blastfurnace";
            }
            if (pn.Contains("windmill"))
            {
                return "windmill";
            }
            if (pn.Contains("spinning"))
            {
                return "spinningwheel";
            }
            if (pn.Contains("eitr") || pn.Contains("refinery"))
            {
                return "eitrrefinery";
            }
            return "smelter";
        }

        // The last quick-fill time per station instance, so a held chord fills a station at most
        // once a second.
        private static readonly Dictionary<int, float> LastQuickFill = new Dictionary<int, float>();

        // Whether the local player holds the quick-fill chord.
        private static bool QuickHeld(Humanoid user)
        {
            // Only the local player can trigger a quick fill; a disabled feature or an unbound
            // config entry means a normal click.
            if (user == null || user != (Humanoid)Player.m_localPlayer || Plugin.QuickFillStations == null
                || !Plugin.QuickFillStations.Value || Plugin.QuickFillKey == null)
            {
                return false;
            }
            KeyboardShortcut chord = Plugin.QuickFillKey.Value;
            // A chord whose main key is None is treated as unbound, so quick fill can never fire
            // from it.
            if (chord.MainKey == KeyCode.None || !Keys.Held(chord.MainKey))
            {
                return false;
            }
            // Every modifier must be down as well; with no modifiers the main key alone is enough.
            foreach (KeyCode modifier in chord.Modifiers)
            {
                if (!Keys.Held(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the user only when they are the local player and have an inventory; remote
        /// players and other humanoids get null, which makes each patch fall back to the stock
        /// method.
        /// </summary>
        private static Player Local(Humanoid user)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer || player.GetInventory() == null) return null;
            return player;
        }

        // One pass over the recipe, dropping the repeats (the blast furnace can take the same coke from
        // two recipes) and anything that is not an item.
        private static List<Feed> Feeds(IEnumerable<ItemDrop> froms)
        {
            // Prefab keeps the game object name, which the add RPCs need, while Shared is the item
            // name used for counting and removing.
            List<Feed> feeds = new List<Feed>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDrop from in froms)
            {
                // Recipe entries with no item or no shared data are skipped instead of failing the
                // whole list.
                if (from == null || from.m_itemData?.m_shared == null)
                {
                    continue;
                }
                string shared = from.m_itemData.m_shared.m_name;
                // Entries with an empty item name are dropped too, since the later counts and
                // removals go by that name.
                if (string.IsNullOrEmpty(shared) || !seen.Add(shared))
                {
                    continue;
                }
                feeds.Add(new Feed { Prefab = from.gameObject.name, Shared = shared });
            }
            return feeds;
        }

        /// <summary>
        /// One thing a station accepts: the prefab name sent over RPC and the shared item name used
        /// for inventory lookups.
        /// </summary>
        private sealed class Feed
        {
            public string Prefab;
            public string Shared;
        }

        // Narrows the feeds to the item being used, if any.
        private static List<Feed> Only(List<Feed> feeds, ItemDrop.ItemData item)
        {
            // With no item in hand the whole list is returned; with an item that no recipe uses
            // the result is empty, which callers treat as nothing to do.
            if (item?.m_shared == null)
            {
                return feeds;
            }
            return feeds.Where(f => f.Shared == item.m_shared.m_name).ToList();
        }

        /// <summary>
        /// Falls back to the raw token when localization is not up yet, so the message still lists
        /// something.
        /// </summary>
        private static string Shown(string shared)
        {
            return Localization.instance != null ? Localization.instance.Localize(shared) : shared;
        }

        // What a quick-fill added, item by item, and how much of it came from chests.
        private sealed class Tally
        {
            /// <summary>
            /// Item names in the order they were first counted; Counts holds their running totals.
            /// </summary>
            public readonly List<string> Order = new List<string>();
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
            public int Total;
            public int FromChests;

            public void Note(string shared, int amount, bool fromChests)
            {
                // Zero or negative amounts are ignored, so a feed that yielded nothing never shows
                // up in the message.
                if (amount <= 0)
                {
                    return;
                }
                if (!Counts.ContainsKey(shared))
                {
                    // First appearance wins, so the message is in the order the items were added.
                    Counts[shared] = 0;
                    Order.Add(shared);
                }
                Counts[shared] += amount;
                Total += amount;
                if (fromChests)
                {
                    FromChests += amount;
                }
            }
        }

        // The radius a given station's fill uses.
        private static float RangeFor(string kind)
        {
            // StationRules gets the global radius as its default and may return a different one
            // for this kind.
            return Content.StationRules.Range(kind, Range);
        }

        /// <summary>
        /// Containers are found around the player, not the station, within the kind's radius.
        /// </summary>
        private static List<Container> Chests(Player player, string kind)
        {
            List<Container> chests = new List<Container>();
            foreach (Container c in Nearby.Containers(player.transform.position, RangeFor(kind)))
            {
                // Locked chests are skipped.
                if (c != null && !Content.ChestLock.Locked(c))
                {
                    chests.Add(c);
                }
            }
            return chests;
        }

        // How many of this item your chests hold beyond the kept number.
        private static int ChestCount(Player player, string kind, string shared)
        {
            int total = 0;
            foreach (Container c in Chests(player, kind))
            {
                Inventory inv = c.GetInventory();
                if (inv != null)
                {
                    // Counts are summed by shared item name across every unlocked chest in range.
                    total += inv.CountItems(shared);
                }
            }
            // The kept number comes off the combined total, not per chest: 30 in chests with 10
            // kept leaves 20 available; 8 with 10 kept gives 0 rather than -2.
            return Mathf.Max(0, total - Content.StationRules.Keep(shared, 0));
        }

        // Removes up to the wanted number of an item from the bag and reports whether any of that
        // item was spawned.
        private static int TakeFromBag(Inventory bag, string shared, int wanted, out bool cheated)
        {
            cheated = false;
            if (bag == null || wanted <= 0)
            {
                return 0;
            }
            // Taking the lower of what is held and what is wanted means a request for 10 with 4 in
            // the bag removes 4.
            int had = bag.CountItems(shared);
            int take = Mathf.Min(had, wanted);
            if (take <= 0)
            {
                return 0;
            }
            // The ITEM's cheated flag, not the inventory's: it is passed on with the add RPC.
            cheated = bag.GetAllItems().Any(i => i?.m_shared != null && i.m_shared.m_name == shared && i.m_cheated);
            bag.RemoveItem(shared, take);
            // The amount taken is measured by recounting after removal, so a partial removal is
            // reported correctly and the clamp keeps it inside 0 to take.
            int taken = had - bag.CountItems(shared);
            return Mathf.Clamp(taken, 0, take);
        }

        private static int TakeFromChests(Player player, string kind, string shared, int wanted)
        {
            // Capping at ChestCount keeps the kept reserve in place: with 20 available and 30
            // wanted, at most 20 are removed across all chests.
            wanted = Mathf.Min(wanted, ChestCount(player, kind, shared));
            if (wanted <= 0) { return 0; }

            // Ownership is asked per chest inside the loop; a chest that cannot be written is skipped.
            int taken = 0;
            // The chest list is gathered again here, and chests are drained in the order
            // Nearby.Containers returns them until the wanted amount is reached.
            foreach (Container chest in Chests(player, kind))
            {
                if (taken >= wanted) break;
                Inventory inv = chest.GetInventory();
                if (inv == null) continue;
                int had = inv.CountItems(shared);
                // Chests without the item are skipped before ownership is asked for.
                if (had <= 0 || !Nearby.OwnForWrite(chest)) continue;
                int grab = Mathf.Min(had, wanted - taken);
                inv.RemoveItem(shared, grab);
                // Each removal is measured by recount, as in the bag, so a chest that gives up
                // less than asked only counts what actually left it.
                taken += Mathf.Clamp(had - inv.CountItems(shared), 0, grab);
            }
            return taken;
        }

        // Feeds the station from the bag first and then from nearby chests, up to the room it had
        // when the chord was pressed.
        private static Tally Fill(Player player, Component station, string kind, List<Feed> feeds, int room, bool chests, Action<Feed, bool> send)
        {
            Tally tally = new Tally();
            Inventory bag = player.GetInventory();
            foreach (Feed feed in feeds)
            {
                // Room is shared by all feeds in list order: with room 10, 4 copper and 3 tin in
                // the bag use 7, and the chest pass may then add at most 3 more.
                if (tally.Total >= room) break;
                int fromBag = TakeFromBag(bag, feed.Shared, room - tally.Total, out bool cheated);
                // send is called once per item, because every add RPC puts in a single item.
                for (int i = 0; i < fromBag; i++)
                {
                    send(feed, cheated);
                }
                tally.Note(feed.Shared, fromBag, fromChests: false);
            }
            // Every feed is tried from the bag before any chest is touched, and the chest pass
            // uses only the feeds FromChests lets through.
            if (chests)
            {
                foreach (Feed feed in FromChests(station, feeds))
                {
                    if (tally.Total >= room) break;
                    int taken = TakeFromChests(player, kind, feed.Shared, room - tally.Total);
                    for (int i = 0; i < taken; i++)
                    {
                        // Items from chests are always sent as not spawned.
                        send(feed, false);
                    }
                    tally.Note(feed.Shared, taken, fromChests: true);
                }
            }
            return tally;
        }

        // A station is quick-filled at most once a second; stale entries are dropped once the
        // table grows.
        private static bool TooSoon(Component station)
        {
            // Keyed by Unity instance ID; using time since level load means a second press within
            // 1 second of the last one is refused.
            int id = station.GetInstanceID();
            float now = Time.time;
            if (LastQuickFill.TryGetValue(id, out float last) && now - last < 1f)
            {
                return true;
            }
            // Pruning runs only once the table has more than 64 entries, and then removes entries
            // older than 5 seconds.
            if (LastQuickFill.Count > 64)
            {
                foreach (int stale in LastQuickFill.Where(e => now - e.Value > 5f).Select(e => e.Key).ToList())
                {
                    LastQuickFill.Remove(stale);
                }
            }
            // The time is stored before any filling happens, so even a press that finds nothing to
            // add blocks the next second.
            LastQuickFill[id] = now;
            return false;
        }

        // Every station this mod fills goes through here once the quick-fill chord is held.
        private static bool QuickFill(Humanoid user, Player player, Component station, string kind,
            int room, List<Feed> feeds, bool chests, Action<Feed, bool> send,
            string emptyMessage, string fullMessage, ref bool result)
        {
            // Every path returns false, so the stock method never runs while the chord is held;
            // result reports whether anything went in.
            result = false;
            if (TooSoon(station))
            {
                return false;
            }
            // A station with no room left gets the stock "full" message.
            if (room <= 0)
            {
                user.Message(MessageHud.MessageType.Center, fullMessage);
                return false;
            }
            // Fill takes from the bag and chests and sends the items; nothing is sent when room is
            // zero, since that case returns above.
            Tally tally = Fill(player, station, kind, feeds, room, chests, send);
            if (tally.Total <= 0)
            {
                user.Message(MessageHud.MessageType.Center, emptyMessage);
                return false;
            }
            // Builds text such as "4 Copper, 2 Tin" from the tally in the order items were added,
            // with localized item names.
            string items = string.Join(", ", tally.Order.Select(s => tally.Counts[s] + " " + Shown(s)).ToArray());
            // The chest-count variant is shown only when at least one item came from chests.
            user.Message(MessageHud.MessageType.Center, tally.FromChests > 0
                ? Loc.T("stations_added_chests", items, tally.FromChests)
                : Loc.T("stations_added", items));
            result = true;
            return false;
        }

        // How many fuel items fit before the station counts as full (it refuses fuel above max - 1).
        private static int FuelRoom(float fuel, int max)
        {
            // Counts whole items while the level before each one is still at most max - 1: fuel
            // 2.5 and max 10 allow 7 (the last goes in at 8.5), and fuel 0 allows 10; the loop
            // stops at 1000.
            int room = 0;
            while (room < 1000 && fuel + room <= max - 1)
            {
                room++;
            }
            return room;
        }

        // The fireplace's own ceiling, rounded up.
        private static int FireRoom(float fuel, float max)
        {
            // Counts whole items while the rounded-up level stays below max: fuel 2.5 and max 10
            // allow 7, since ceil(9.5) = 10 stops the loop; capped at 1000 like FuelRoom.
            int room = 0;
            while (room < 1000 && Mathf.CeilToInt(fuel + room) < max)
            {
                room++;
            }
            return room;
        }

        private static bool AddOneFromChests(Humanoid user, Player player, Component station, string kind,
            List<Feed> feeds, Action<Feed> send, string message)
        {
            // Takes the first feed in list order that chests hold beyond the kept number; feeds
            // blocked by station rules are never chosen.
            Feed one = FromChests(station, feeds).FirstOrDefault(f => ChestCount(player, kind, f.Shared) > 0);
            if (one == null) return false;
            // Nothing is sent unless an item was really removed, so a chest emptied or left
            // unwritable since the count does not yield a free item.
            if (TakeFromChests(player, kind, one.Shared, 1) < 1) return false;
            send(one);
            if (message != null)
            {
                // The placeholder gets the shared item name, not a localized display name.
                user.Message(MessageHud.MessageType.Center, message.Replace("{item}", one.Shared));
            }
            return true;
        }

        /// <summary>
        /// Returning true runs the stock OnAddOre; returning false skips it and hands back
        /// __result.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static bool SmelterOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = Local(user);
            ZNetView view = SmelterView != null ? SmelterView(__instance) : null;
            // A missing view handle, an invalid view or no recipe list leaves everything to the
            // stock method.
            if (player == null || view == null || !view.IsValid() || __instance.m_conversion == null)
            {
                return true;
            }
            bool woodOnly = Content.KilnWood.Strict(__instance);
            // A wood-only kiln turns away a held item whose drop prefab it refuses, before any
            // feed is built.
            if (woodOnly && item != null && Content.KilnWood.Refuses(__instance, item.m_dropPrefab?.name))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("stations_kiln_wood_only"));
                __result = false;
                return false;
            }
            // A held item narrows the recipe inputs to that item alone; with no item all inputs
            // remain.
            List<Feed> feeds = Only(Feeds(__instance.m_conversion.Select(c => c?.m_from)), item);
            if (woodOnly)
            {
                // A wood-only kiln is further limited to the "Wood" prefab.
                feeds = feeds.Where(f => f.Prefab == "Wood").ToList();
            }
            Inventory bag = player.GetInventory();
            if (feeds.Count == 0)
            {
                return WoodOnly(__instance, user, bag, item, ref __result);
            }
            string kind = KindOf(view);
            bool chests = ChestsFor(__instance, kind);
            // Room is the ore limit minus what the station's ZDO already has queued, never below
            // zero.
            int room = Mathf.Max(0, __instance.m_maxOre - view.GetZDO().GetInt(ZDOVars.s_queued, 0));
            if (QuickHeld(user))
            {
                // Ore is sent by prefab name with the bag item's spawned flag; the empty message
                // names the wood-only rule when the kiln turned the bag away.
                return QuickFill(user, player, __instance, kind, room, feeds, chests,
                    (f, cheated) => view.InvokeRPC("RPC_AddOre", f.Prefab, cheated),
                    Content.KilnWood.TurnedAway(__instance, bag) ? Loc.T("stations_kiln_wood_only") : "$msg_noprocessableitems",
                    "$msg_itsfull", ref __result);
            }
            // A normal click fetches from chests only when nothing is held, chests are allowed,
            // there is room, and the bag has none of any feed; otherwise the stock path runs, as
            // the next line shows.
            if (item != null || !chests || room <= 0 || feeds.Any(f => bag.HaveItem(f.Shared)))
            {
                return WoodOnly(__instance, user, bag, item, ref __result);
            }
            // A successful single fetch reports "$msg_added" with the item name and skips the
            // stock method.
            if (!AddOneFromChests(user, player, __instance, kind, feeds,
                f => view.InvokeRPC("RPC_AddOre", f.Prefab, false), "$msg_added {item}"))
            {
                return WoodOnly(__instance, user, bag, item, ref __result);
            }
            __result = true;
            return false;
        }

        // A kiln set to take wood only says so instead of the stock message.
        private static bool WoodOnly(Smelter station, Humanoid user, Inventory bag, ItemDrop.ItemData item, ref bool result)
        {
            // The stock method runs unless no item is held and the kiln turns away what the bag
            // offers; only then is the wood-only message shown.
            if (item != null || !Content.KilnWood.TurnedAway(station, bag))
            {
                return true;
            }
            user.Message(MessageHud.MessageType.Center, Loc.T("stations_kiln_wood_only"));
            result = false;
            return false;
        }

        /// <summary>
        /// Shared prefix body for smelter and oven fuel: one fuel item type, room from FuelRoom and
        /// the same quick-fill or single-fetch choice as ore.
        /// </summary>
        private static bool FuelSwitch(Component station, ZNetView view, string kind, ItemDrop fuelItem, int maxFuel,
            Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            Player player = Local(user);
            if (player == null || view == null || !view.IsValid() || fuelItem?.m_itemData?.m_shared == null)
            {
                return true;
            }
            string shared = fuelItem.m_itemData.m_shared.m_name;
            // A held item that is not this station's fuel goes to the stock method.
            if (item != null && item.m_shared.m_name != shared)
            {
                return true;
            }
            List<Feed> feeds = new List<Feed> { new Feed { Prefab = fuelItem.gameObject.name, Shared = shared } };
            bool chests = ChestsFor(station, kind);
            // Current fuel is read from the station's ZDO, with 0 when unset.
            int room = FuelRoom(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), maxFuel);
            if (QuickHeld(user))
            {
                return QuickFill(user, player, station, kind, room, feeds, chests,
                    (f, cheated) => view.InvokeRPC("RPC_AddFuel"),
                    "$msg_donthaveany " + shared, "$msg_itsfull", ref result);
            }
            // Unlike ore, a held fuel item does not stop the chest fetch here; only a bag already
            // holding fuel, no room or chests being off does.
            if (!chests || room <= 0 || player.GetInventory().HaveItem(shared))
            {
                return true;
            }
            if (!AddOneFromChests(user, player, station, kind, feeds,
                f => view.InvokeRPC("RPC_AddFuel"), "$msg_added {item}"))
            {
                return true;
            }
            result = true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static bool SmelterFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // The view is fetched here only to derive the kind from its prefab name; FuelSwitch
            // checks it again.
            ZNetView view = SmelterView != null ? SmelterView(__instance) : null;
            if (view == null || !view.IsValid())
            {
                return true;
            }
            return FuelSwitch(__instance, view, KindOf(view), __instance.m_fuelItem, __instance.m_maxFuel, user, item, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static bool OvenFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Ovens always use the "cookingstation" kind, and a missing view handle gives a null
            // view, which makes FuelSwitch defer to the stock method.
            return FuelSwitch(__instance, CookingView != null ? CookingView(__instance) : null, "cookingstation",
                __instance.m_fuelItem, __instance.m_maxFuel, user, item, ref __result);
        }

        private static bool FireAdd(Fireplace fire, ZNetView view, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            Player player = Local(user);
            // Fires that cannot be refilled or burn forever are left to the stock method, as are
            // fires without a fuel item.
            if (player == null || view == null || !view.IsValid() || !fire.m_canRefill || fire.m_infiniteFuel
                || fire.m_fuelItem?.m_itemData?.m_shared == null)
            {
                return true;
            }
            string shared = fire.m_fuelItem.m_itemData.m_shared.m_name;
            if (item != null && item.m_shared.m_name != shared)
            {
                return true;
            }
            List<Feed> feeds = new List<Feed> { new Feed { Prefab = fire.m_fuelItem.gameObject.name, Shared = shared } };
            bool chests = ChestsFor(fire, "fires");
            int room = FireRoom(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), fire.m_maxFuel);
            if (QuickHeld(user))
            {
                // Ownership is claimed when the fire has no owner before any fuel RPCs go out.
                if (!view.HasOwner())
                {
                    view.ClaimOwnership();
                }
                return QuickFill(user, player, fire, "fires", room, feeds, chests,
                    (f, cheated) => view.InvokeRPC("RPC_AddFuel"),
                    "$msg_outof " + shared, Localization.instance.Localize("$msg_cantaddmore", shared), ref result);
            }
            // A held item always takes the stock path outside quick fill; single fetch applies
            // only to empty-handed interaction.
            if (item != null || !chests || room <= 0 || player.GetInventory().HaveItem(shared))
            {
                return true;
            }
            if (!view.HasOwner())
            {
                view.ClaimOwnership();
            }
            // No message is passed so the stock "adding" message can be shown below with the fuel
            // name instead.
            if (!AddOneFromChests(user, player, fire, "fires", feeds, f => view.InvokeRPC("RPC_AddFuel"), null))
            {
                return true;
            }
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", shared));
            result = true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static bool FireInteract(Fireplace __instance, Humanoid user, bool hold, bool alt, ref bool __result, bool __runOriginal)
        {
            // If an earlier prefix has already skipped the stock method, this one keeps it skipped
            // and does nothing.
            if (!__runOriginal)
            {
                return false;
            }
            ZNetView view = FireplaceView != null ? FireplaceView(__instance) : null;
            // Holding interact on a fire with no repeat interval goes to the stock method.
            if (view == null || !view.IsValid() || hold && __instance.m_holdRepeatInterval <= 0f)
            {
                return true;
            }
            // A lit fire that can be turned off keeps its stock toggle.
            if (__instance.m_canTurnOff && !hold && !alt && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f)
            {
                return true;
            }
            return FireAdd(__instance, view, user, null, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "UseItem")]
        private static bool FireUseItem(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            if (item == null || !QuickHeld(user))
            {
                return true;
            }
            return FireAdd(__instance, FireplaceView != null ? FireplaceView(__instance) : null, user, item, ref __result);
        }

        // The number of empty cooking slots.
        private static int CookRoom(CookingStation station, ZNetView view)
        {
            // A station without slots reports no room, which makes quick fill show the "no room"
            // message.
            if (station.m_slots == null)
            {
                return 0;
            }
            int room = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                // A slot counts as free when its ZDO string key "slot" plus index is empty: three
                // slots with one occupied give a room of 2.
                if (view.GetZDO().GetString("slot" + i, "") == "")
                {
                    room++;
                }
            }
            return room;
        }

        private static bool FireOk(CookingStation station)
        {
            // Stations that need no fire pass, and so does every station when the IsFireLit handle
            // could not be found.
            if (!station.m_requireFire || CookingFireLit == null)
            {
                return true;
            }
            return (bool)CookingFireLit.Invoke(station, null);
        }

        private static void CookSend(CookingStation station, ZNetView view, Player player, Feed feed, bool cheated)
        {
            view.InvokeRPC("RPC_AddItem", feed.Prefab, cheated);
            // Each item sent raises the station's skill by 0.4, so a quick fill of 3 items raises
            // it three times.
            if (station.m_skill != Skills.SkillType.None)
            {
                player.RaiseSkill(station.m_skill, 0.4f);
            }
        }

        /// <summary>
        /// Checks fire first, then claims ownership if none is set, then fills every free slot;
        /// sends go through CookSend so skills rise per item.
        /// </summary>
        private static bool CookQuick(CookingStation station, ZNetView view, Humanoid user, Player player, List<Feed> feeds, ref bool result)
        {
            result = false;
            if (!FireOk(station))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_needfire");
                return false;
            }
            if (!view.HasOwner())
            {
                view.ClaimOwnership();
            }
            return QuickFill(user, player, station, "cookingstation", CookRoom(station, view), feeds,
                ChestsFor(station, "cookingstation"),
                (f, cheated) => CookSend(station, view, player, f, cheated),
                station.m_noCookableItemsMessage, "$msg_nocookroom", ref result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static bool CookInteract(CookingStation __instance, Humanoid user, ref bool __result)
        {
            Player player = Local(user);
            ZNetView view = CookingView != null ? CookingView(__instance) : null;
            if (player == null || view == null || !view.IsValid() || __instance.m_conversion == null)
            {
                return true;
            }
            // A finished item is taken off by the stock method.
            if (CookingHaveDone == null || (bool)CookingHaveDone.Invoke(__instance, null))
            {
                return true;
            }
            List<Feed> feeds = Feeds(__instance.m_conversion.Select(c => c?.m_from));
            if (feeds.Count == 0)
            {
                return true;
            }
            if (QuickHeld(user))
            {
                return CookQuick(__instance, view, user, player, feeds, ref __result);
            }
            Inventory bag = player.GetInventory();
            // The single fetch runs only when chests are allowed, the bag has none of the inputs,
            // and some input usable from chests is in stock beyond its kept number.
            if (!ChestsFor(__instance, "cookingstation") || feeds.Any(f => bag.HaveItem(f.Shared))
                || !FromChests(__instance, feeds).Any(f => ChestCount(player, "cookingstation", f.Shared) > 0))
            {
                return true;
            }
            // The fire and room checks come only after chest stock is confirmed, so their messages
            // appear only when a fetch would otherwise happen.
            if (!FireOk(__instance))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_needfire");
                __result = false;
                return false;
            }
            if (CookRoom(__instance, view) <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
                __result = false;
                return false;
            }
            if (!view.HasOwner())
            {
                view.ClaimOwnership();
            }
            // A local copy is captured by the lambda below.
            CookingStation station = __instance;
            if (!AddOneFromChests(user, player, station, "cookingstation", feeds,
                f => CookSend(station, view, player, f, false), null))
            {
                return true;
            }
            __result = true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
        private static bool CookUseItem(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Using an item without the chord always runs the stock method.
            if (item == null || !QuickHeld(user))
            {
                return true;
            }
            Player player = Local(user);
            ZNetView view = CookingView != null ? CookingView(__instance) : null;
            if (player == null || view == null || !view.IsValid() || __instance.m_conversion == null)
            {
                return true;
            }
            // Only the held item's feed is used, so the fill never adds other cookable items.
            List<Feed> feeds = Only(Feeds(__instance.m_conversion.Select(c => c?.m_from)), item);
            if (feeds.Count == 0)
            {
                return true;
            }
            return CookQuick(__instance, view, user, player, feeds, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fermenter), "Interact")]
        private static bool FermenterInteract(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
        {
            Player player = Local(user);
            ZNetView view = FermenterView != null ? FermenterView(__instance) : null;
            // Holding interact, a missing reflection handle, or fermenters not allowed to use
            // chests all leave the click to the stock method.
            if (hold || player == null || view == null || !view.IsValid() || __instance.m_conversion == null
                || FermenterStatus == null || FermenterRoof == null || FermenterExposed == null
                || !ChestsFor(__instance, "fermenter"))
            {
                return true;
            }
            // The private-area check and a status other than Empty also defer to the stock method,
            // which then gives its own response.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)
                || (Fermenter.Status)FermenterStatus.Invoke(__instance, null) != Fermenter.Status.Empty)
            {
                return true;
            }
            // UpdateCover is called, when found, with 0 and true before the roof and exposure
            // fields are read below.
            FermenterCover?.Invoke(__instance, new object[] { 0f, true });
            if (!FermenterRoof(__instance) || FermenterExposed(__instance))
            {
                return true;
            }
            List<Feed> feeds = Feeds(__instance.m_conversion.Select(c => c?.m_from));
            Inventory bag = player.GetInventory();
            // Only an empty-handed player with none of any recipe input in the bag gets a chest
            // fetch.
            if (feeds.Count == 0 || feeds.Any(f => bag.HaveItem(f.Shared)))
            {
                return true;
            }
            if (!AddOneFromChests(user, player, __instance, "fermenter", feeds,
                f => view.InvokeRPC("RPC_AddItem", f.Prefab.GetStableHashCode(), false), null))
            {
                return true;
            }
            __result = true;
            return false;
        }

        /// <summary>
        /// Private field handles from SafeAccess; each use checks for null, so a handle that could
        /// not be made sends that station back to its stock method.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmelterView = SafeAccess.FieldRef<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireplaceView = SafeAccess.FieldRef<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookingView = SafeAccess.FieldRef<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermenterView = SafeAccess.FieldRef<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, bool> FermenterRoof = SafeAccess.FieldRef<Fermenter, bool>("m_hasRoof");
        private static readonly AccessTools.FieldRef<Fermenter, bool> FermenterExposed = SafeAccess.FieldRef<Fermenter, bool>("m_exposed");
        /// <summary>
        /// Method handles for private station methods, invoked by reflection; each use also checks
        /// for null.
        /// </summary>
        private static readonly MethodInfo FermenterCover = AccessTools.Method(typeof(Fermenter), "UpdateCover");
        private static readonly MethodInfo FermenterStatus = AccessTools.Method(typeof(Fermenter), "GetStatus");
        private static readonly MethodInfo CookingFireLit = AccessTools.Method(typeof(CookingStation), "IsFireLit");
        private static readonly MethodInfo CookingHaveDone = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
    }
}
