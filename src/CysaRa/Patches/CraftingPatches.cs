/*
 * Lets items in containers near the local player, and in a cart hold when there is one, count
 * toward crafting and building costs, and moves or takes those items when a cost is paid.
 * Postfixes on HaveRequirementItems and HaveRequirements turn a false result into true when the
 * bag plus nearby items cover every cost. UI postfixes rewrite the requirement amount labels and
 * tooltips to show the combined count. Payment runs in two steps around ConsumeResources: the
 * prefix moves each shortfall into the bag and records in Owed what it could not move, and the
 * postfix takes that remainder straight from the containers. Per-name counts are cached for half a
 * second in CountedBy, and every pull clears that cache so later reads see fresh numbers.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using CysaRa;
using CysaRa.Content;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace CysaRa.Patches
{
    // Lets crafting and building count what nearby chests hold. The recipe and build rows show the
    // combined count, and paying for a craft pulls the shortfall in from those containers.
    [HarmonyPatch]
    internal static class CraftingPatches
    {
        /// <summary>
        /// Null until the first Announce, so the first call always logs; after that it logs only
        /// when Enabled flips.
        /// </summary>
        private static bool? _announced;
        /// <summary>
        /// Name of the extra text object under a build requirement row. It is used both to find an
        /// existing line and to name a new one, so each row gets at most one.
        /// </summary>
        private const string ChestLineName = "mp_chest_more";

        /// <summary>
        /// Enabled needs the config switch on and CraftPullRules not paused. Active is also true
        /// whenever the local player has a cart hold, so the hold can be counted with the setting
        /// off.
        /// </summary>
        private static bool Enabled => Plugin.CraftFromNearbyChests.Value && !CraftPullRules.Paused;
        private static float Range => Plugin.ChestSearchRange.Value;
        private static bool Active => Enabled || CraftingCarts.HoldFor(Player.m_localPlayer) != null;

        // The cart's hold counts on its own only when it is not already one of the nearby crafting containers.
        private static Container CartBed(Vector3 position)
        {
            Container bed = CraftingCarts.HoldFor(Player.m_localPlayer);
            if (bed == null) return null;
            if (Enabled && Nearby.ForCrafting(position, Range).Contains(bed)) return null;
            return bed;
        }

        /// <summary>
        /// Sums CraftReserve.Count over the search range, only when Enabled, plus the cart hold's
        /// matching items. Callers pass -1 when no single quality is wanted, and the value goes
        /// unchanged to both counts.
        /// </summary>
        private static int Extra(Vector3 position, string name, int quality)
        {
            int extra = Enabled ? CraftReserve.Count(position, Range, name, quality) : 0;
            var bed = CartBed(position);
            if (bed != null) extra += bed.GetInventory().CountItems(name, quality);
            return extra;
        }

        // Counts per item name, kept for half a second.
        private static readonly Dictionary<string, Counted> CountedBy = new Dictionary<string, Counted>();
        /// <summary>
        /// Until is an expiry in unscaled seconds. Tip caches the tooltip together with the three
        /// numbers it was built from, which start at -1.
        /// </summary>
        private sealed class Counted { public float Until; public int Extra, Kept; public string Tip;
            public int TipCarried = -1, TipExtra = -1, TipKept = -1; }
        /// <summary>
        /// Drops every cached count, so the next CountsFor call recomputes.
        /// </summary>
        internal static void Forget() => CountedBy.Clear();

        /// <summary>
        /// Returns the cached container count for a name at the player's position, or 0 when the
        /// player or name is missing or nothing is Active. Mathf.Max keeps the result from going
        /// below zero.
        /// </summary>
        internal static int ChestExtra(Player player, string name)
        {
            if (player == null || string.IsNullOrEmpty(name) || !Active) return 0;
            return Mathf.Max(0, CountsFor(player.transform.position, name).Extra);
        }

        /// <summary>
        /// The cache is keyed by name only, not by position, so a player who moves within the half
        /// second still sees the old counts.
        /// </summary>
        private static Counted CountsFor(Vector3 position, string name)
        {
            float now = Time.unscaledTime;
            // When more than 256 names are cached, the whole cache is cleared rather than trimmed.
            // A new entry has Until 0, so it always falls through to the fill below.
            if (!CountedBy.TryGetValue(name, out var c)) { if (CountedBy.Count > 256) CountedBy.Clear(); CountedBy[name] = c = new Counted(); }
            else if (now < c.Until) return c;
            // Example: filled at t=10.0, it lasts until 10.5; a call at 10.3 gets the same
            // numbers, while a call at 10.6 refills the same object. Setting Tip to null forces
            // the tooltip to be rebuilt.
            c.Until = now + 0.5f; c.Extra = Extra(position, name, -1); c.Kept = Enabled ? CraftReserve.Kept(position, Range, name) : 0; c.Tip = null; return c;
        }

        /// <summary>
        /// Rebuilds the localized tooltip only when carried, extra or kept has changed. The kept
        /// variant is used only when kept is above zero.
        /// </summary>
        private static string Tip(Counted c, string name, int carried, int extra, int kept)
        {
            if (c.Tip != null && c.TipCarried == carried && c.TipExtra == extra && c.TipKept == kept) return c.Tip;
            c.TipCarried = carried; c.TipExtra = extra; c.TipKept = kept;
            c.Tip = kept > 0 ? Loc.T("rest_craft_tip_kept", Shown(name), carried, extra, kept) : Loc.T("rest_craft_tip", Shown(name), carried, extra);
            return c.Tip;
        }

        // Cached labels, so the rows do not build a new string every time they are drawn.
        private static readonly Dictionary<long, string> PairText = new Dictionary<long, string>();
        private static readonly Dictionary<int, string> NeedText = new Dictionary<int, string>();

        private static string Pair(int have, int need)
        {
            // Packs have into the upper 32 bits and need into the lower 32. Casting need to uint
            // stops a negative need from sign-extending over the have bits. Example: have 3, need
            // 5 gives 0x0000000300000005.
            long key = ((long)have << 32) | (uint)need;
            // Both label caches are cleared wholesale once they exceed 512 entries.
            if (!PairText.TryGetValue(key, out var text)) { if (PairText.Count > 512) PairText.Clear(); PairText[key] = text = have + "/" + need; }
            return text;
        }

        private static string NeedOnly(int need)
        {
            if (!NeedText.TryGetValue(need, out var text)) { if (NeedText.Count > 512) NeedText.Clear(); NeedText[need] = text = need.ToString(); }
            return text;
        }

        /// <summary>
        /// Takes items after the game has paid, so nothing goes into the bag. It clears the count
        /// cache first, takes up to wanted through CraftReserve.Take, and then, if that falls short
        /// and write ownership is granted, takes the rest from the cart hold. Example: wanted 10,
        /// the reserve gives 6 and the hold has 3, so more is min(4, 3) = 3 and 9 is returned.
        /// </summary>
        private static int TakeExtra(Vector3 position, string name, int wanted)
        {
            CountedBy.Clear();
            int pulled = Enabled ? CraftReserve.Take(position, Range, name, wanted) : 0;
            var bed = pulled < wanted ? CartBed(position) : null;
            if (bed != null && Nearby.OwnForWrite(bed))
            {
                var carried = bed.GetInventory();
                // The hold is counted by name alone, with no quality filter.
                int more = Mathf.Min(wanted - pulled, carried.CountItems(name));
                if (more > 0) { carried.RemoveItem(name, more, -1, true); pulled += more; }
            }
            // Every pull is reported to CraftPullRules, even when it is zero.
            CraftPullRules.Note(name, pulled);
            return pulled;
        }

        /// <summary>
        /// Logs the on or off state, together with the range and the number of registered
        /// containers.
        /// </summary>
        private static void Announce()
        {
            bool on = Enabled;
            if (_announced == on) return;
            _announced = on;
            Plugin.Log.LogInfo(on
                ? "Craft from nearby chests is on: search range " + Range + " m, " + ContainerRegistry.Count + " containers loaded."
                : "Craft from nearby chests is off. Turn it on under 8 - Containers to craft from chests.");
        }

        /// <summary>
        /// With no station, only rows not flagged as upgrader resources apply.
        /// </summary>
        private static bool AppliesAt(Piece.Requirement requirement, CraftingStation station)
        {
            // Upgrader-only costs count only at an upgrader station, and the other costs only elsewhere.
            return station != null ? station.m_upgrader == requirement.m_upgraderResource : !requirement.m_upgraderResource;
        }

        private static string Shown(string sharedName)
        {
            // Falls back to the raw shared name when localization is not ready yet.
            return Localization.instance == null ? sharedName : Localization.instance.Localize(sharedName);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void RecipeAffordableFromChests(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Only the local player's checks are widened. Announce runs before the other early
            // returns, so the state gets logged even when the game already said yes.
            if (__instance != Player.m_localPlayer) return;
            Announce();
            // A true result is never touched, and discover checks are left to the game.
            if (__result || discover || !Active || piece == null || piece.m_resources == null) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;

            var station = __instance.GetCurrentCraftingStation();
            var position = __instance.transform.position;
            if (piece.m_requireOnlyOneIngredient)
            {
                // A one-ingredient recipe is affordable as soon as PickSingle finds any row it can
                // pay.
                __result = PickSingle(inventory, piece, station, position, qualityLevel, Mathf.Max(1, amount),
                    out _, out _, out _) != null;
                return;
            }

            // Set once any ingredient's best total includes container items, and it stays set for
            // the later ingredients. Explain uses it to choose between an info and a debug
            // message.
            bool outranked = false;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r == null || r.m_resItem == null || !AppliesAt(r, station)) continue;
                // The craft amount is floored to 1, so a zero or negative amount still checks one
                // craft.
                int needAmount = r.GetAmount(qualityLevel) * Mathf.Max(1, amount);
                if (needAmount <= 0) continue;
                ItemDrop.ItemData.SharedData shared = r.m_resItem.m_itemData.m_shared;
                int best = 0, at = 0;
                // Qualities are not added together: each quality from 1 up is counted on its own,
                // and the quality with the largest bag plus container total wins, with at
                // recording the bag's share there. Example: need 5, quality 1 has 2 in the bag and
                // 1 in containers, quality 2 has 0 and 4, so best is 4 and at is 0, which fails.
                for (int q = 1; q <= Mathf.Max(1, shared.m_maxQuality); q++)
                {
                    int inBag = inventory.CountItems(shared.m_name, q);
                    int total = inBag + Extra(position, shared.m_name, q);
                    if (total > best) { best = total; at = inBag; }
                }

                if (best > at) outranked = true;
                // The first ingredient that falls short ends the check and leaves the result
                // false.
                if (best < needAmount)
                {
                    if (AskedByGame(amount)) Explain(piece.name, shared.m_name, needAmount, at, best - at, outranked);
                    return;
                }
            }

            __result = true;
            return;
        }

        // For one-ingredient recipes: the first row, at the first quality, that bag and chests together can pay for.
        private static Piece.Requirement PickSingle(Inventory inventory, Recipe recipe, CraftingStation station,
            Vector3 position, int qualityLevel, int multiplier, out int quality, out int need, out int carried)
        {
            // The outs are zeroed first, so a null return still hands back zeros. Each row tries
            // qualities from 0 up to m_maxQuality.
            quality = 0; need = 0; carried = 0;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r == null || r.m_resItem == null || !AppliesAt(r, station)) continue;
                int needed = r.GetAmount(qualityLevel) * multiplier;
                ItemDrop.ItemData.SharedData shared = r.m_resItem.m_itemData.m_shared;
                for (int q = 0; q <= shared.m_maxQuality; q++)
                {
                    int inBag = inventory.CountItems(shared.m_name, q);
                    if (inBag + Extra(position, shared.m_name, q) < needed) continue;
                    quality = q; need = needed; carried = inBag;
                    return r;
                }
            }

            return null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
        private static void FetchSingleIngredient(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel,
            ref int amount, ref int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result)
        {
            // Acts only when the game found no item, and only for a one-ingredient recipe paid
            // from the local player's own inventory.
            if (__result != null || !Active || __instance != Player.m_localPlayer
                || inventory == null || inventory != __instance.GetInventory()
                || recipe == null || !recipe.m_requireOnlyOneIngredient || recipe.m_resources == null) return;

            var position = __instance.transform.position;
            var r = PickSingle(inventory, recipe, __instance.GetCurrentCraftingStation(), position,
                qualityLevel, Mathf.Max(1, craftMultiplier), out int quality, out int need, out int carried);
            if (r == null) return;

            string name = r.m_resItem.m_itemData.m_shared.m_name;
            // Only the part the bag lacks at the chosen quality is pulled.
            int wanted = need - carried;
            int pulled = PullQuality(position, name, quality, wanted, inventory);
            // On a short pull the result stays null, but whatever was already moved remains in the
            // bag.
            if (pulled < wanted) return;

            Plugin.Log.LogInfo("Took " + pulled + " " + Shown(name) + " from chests nearby.");
            // The item is looked up again now that the pulled stacks are in the bag. amount and
            // extraAmount are set only when it is found.
            __result = inventory.GetItem(name, quality);
            if (__result != null) { amount = need; extraAmount = r.m_extraAmountOnlyOneIngredient; }
        }

        // Moves items of one quality into the bag: nearby crafting containers first, then the cart's hold.
        private static int PullQuality(Vector3 position, string name, int quality, int wanted, Inventory into)
        {
            // From nearby containers it asks for no more than CraftReserve.Count allows at this
            // quality, and the cart hold makes up the rest. Example: wanted 8 with a reserve count
            // of 5 asks the containers for 5, and if all 5 arrive, the hold is asked for 3.
            int pulled = 0;
            if (Enabled)
                pulled += Move(Nearby.ForCrafting(position, Range), name, quality,
                    Mathf.Min(wanted, CraftReserve.Count(position, Range, name, quality)), into);
            var bed = pulled < wanted ? CartBed(position) : null;
            if (bed != null) pulled += Move(new List<Container> { bed }, name, quality, wanted - pulled, into);
            CraftPullRules.Note(name, pulled);
            return pulled;
        }

        /// <summary>
        /// Clears the count cache, then walks containers and items through ToArray copies, because
        /// removing items changes the live lists. Containers without write ownership are skipped,
        /// and a quality below zero matches any quality.
        /// </summary>
        private static int Move(List<Container> containers, string name, int quality, int wanted, Inventory into)
        {
            CountedBy.Clear();
            int moved = 0;
            foreach (Container container in containers.ToArray())
            {
                if (moved >= wanted) break;
                var source = container != null ? container.GetInventory() : null;
                if (source == null || !Nearby.OwnForWrite(container)) continue;
                foreach (ItemDrop.ItemData item in source.GetAllItems().ToArray())
                {
                    if (moved >= wanted) break;
                    if (item == null || item.m_shared == null || item.m_shared.m_name != name) continue;
                    if (quality >= 0 && item.m_quality != quality) continue;
                    // Items that Nearby.Spendable rejects stay where they are.
                    if (!Nearby.Spendable(item)) continue;
                    int count = Mathf.Min(wanted - moved, item.m_stack);
                    // A clone of the stack, cut to count, goes into the bag, and the source loses
                    // only what actually landed.
                    var copy = item.Clone();
                    copy.m_stack = count;
                    int before = Nearby.Stacked(into, name);
                    bool added = into.AddItem(copy);
                    // When AddItem fails, the landed amount is measured from the rise in the bag's
                    // stacked count. Example: wanted 10 from a stack of 20 with room for 4 gives
                    // landed 4, so the source loses 4.
                    int landed = added ? count : Mathf.Clamp(Nearby.Stacked(into, name) - before, 0, count);
                    if (landed > 0) { source.RemoveItem(item, landed); moved += landed; }
                    // A failed add ends the move at once and returns what landed so far.
                    if (!added) return moved;
                }
            }

            return moved;
        }

        // Only a single craft or the amount the crafting menu asks for gets an explanation in the log.
        private static bool AskedByGame(int amount)
        {
            // Any other amount returns false, and then the refusal is not explained.
            if (amount <= 1) return true;
            InventoryGui gui = InventoryGui.instance;
            return gui != null && amount == gui.m_multiCraftAmount;
        }

        // The same refusal is asked again and again; only a changed reason is logged.
        private struct Reason { public string Ingredient; public int Needed, Carried, InChests, Usable, Registry, Skips; public float Range;
            /// <summary>
            /// Every field is compared, Range with exact float equality, so a changed range or skip
            /// stamp logs again.
            /// </summary>
            public bool Same(Reason o) => Ingredient == o.Ingredient && Needed == o.Needed && Carried == o.Carried && InChests == o.InChests && Usable == o.Usable && Registry == o.Registry && Range == o.Range && Skips == o.Skips; }
        /// <summary>
        /// Keyed by recipe or piece name plus the needed amount, so each amount asked for has its
        /// own last reason. Cleared wholesale past 512 entries.
        /// </summary>
        private static readonly Dictionary<string, Reason> LastReason = new Dictionary<string, Reason>();
        private static void Explain(string what, string ingredient, int needed, int carried, int inChests, bool chestsHelped)
        {
            what = what ?? "?";
            string subject = what + "|" + needed;
            var player = Player.m_localPlayer;
            // The count of usable containers is recomputed on every call, but the result is logged
            // only when something changed.
            int usable = player == null ? 0 : Nearby.Containers(player.transform.position, Range).Count;
            var why = new Reason { Ingredient = ingredient, Needed = needed, Carried = carried, InChests = inChests,
                Usable = usable, Registry = ContainerRegistry.Count, Range = Range, Skips = Nearby.SkipStamp };
            if (LastReason.TryGetValue(subject, out var seen) && seen.Same(why)) return;
            // The size check and the store are two statements: the store always runs, and the
            // clear runs only past 512.
            if (LastReason.Count > 512) LastReason.Clear(); LastReason[subject] = why;

            string shown = Shown(ingredient);
            string detail = shown + " needs " + needed + ", carrying " + carried
                + ", in chests " + inChests + " (range " + Range + " m; " + usable + " of " + ContainerRegistry.Count
                + " containers usable, " + Nearby.LastSkipSummary + ")";

            // Refusals where the containers did help are logged as info; the others are logged
            // only at debug level.
            if (chestsHelped) Plugin.Log.LogInfo("Cannot craft " + what + " even with chests: " + detail);
            else Plugin.Log.LogDebug("Cannot craft " + what + ": " + detail);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        private static void PieceAffordableFromChests(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // As with recipes, only the local player is handled, and Announce runs first.
            if (__instance != Player.m_localPlayer) return;
            Announce();
            // Only the CanBuild mode is widened; other modes keep the game's answer.
            if (__result || mode != Player.RequirementMode.CanBuild || !Active || piece == null || piece.m_resources == null) return;
            // The station in range (or the world key that waives it) and the DLC come first, as in the game's own check.
            if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position)
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                return;
            // A piece that needs an uninstalled DLC stays unaffordable.
            if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;

            var inventory = __instance.GetInventory();
            if (inventory == null) return;

            var position = __instance.transform.position;
            bool outranked = false;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                // Build costs use m_amount as it stands, with no quality scaling, and are counted
                // across all qualities.
                if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int bag = inventory.CountItems(name);
                int inChests = Extra(position, name, -1);
                // Marks the check as helped by containers when they hold some of an item the bag
                // cannot cover.
                if (inChests > 0 && bag < r.m_amount) outranked = true;
                if (bag + inChests >= r.m_amount) continue;
                // The first unaffordable material is explained and ends the check with the result
                // left false.
                Explain(piece.name, name, r.m_amount, bag, inChests, outranked);
                return;
            }

            __result = true;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static void ShowChestsInRequirements(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
        {
            // Runs after other postfixes so its label is the one left on the row.
            if (!Active || elementRoot == null || req == null || req.m_resItem == null || player == null || player != Player.m_localPlayer) return;
            int need = req.GetAmount(quality) * Mathf.Max(1, craftMultiplier);
            if (need <= 0) return;
            var inventory = player.GetInventory();
            if (inventory == null) return;

            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int carried = inventory.CountItems(name);
            // When the bag already covers the row, the game's own label and tooltip stay.
            if (carried >= need) return;

            Counted counted = CountsFor(player.transform.position, name);
            int extra = counted.Extra, kept = counted.Kept;
            var tooltip = elementRoot.GetComponent<UITooltip>();
            // With nothing usable in the containers, the label is left alone; only the tooltip
            // changes, to mention kept items.
            if (extra <= 0)
            {
                if (kept > 0 && tooltip != null) tooltip.m_text = Tip(counted, name, carried, 0, kept);
                return;
            }

            Transform amount = elementRoot.Find("res_amount");
            TMP_Text text = amount != null ? amount.GetComponent<TMP_Text>() : null;
            if (text != null)
            {
                // The row is stamped with the current frame so KeepChestCounts can write it again
                // after the game rewrites the label.
                var row = new ShownRow { Text = text, Have = carried + extra, Need = need, Frame = Time.frameCount };
                WriteRow(row);
                // The list holds only rows from one frame: the first row of a new frame drops
                // those of older frames.
                if (ShownRows.Count > 0 && ShownRows[0].Frame != row.Frame) ShownRows.Clear();
                ShownRows.Add(row);
            }

            if (tooltip != null) tooltip.m_text = Tip(counted, name, carried, extra, kept);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static void ShowChestsInBuildMenu(Hud __instance, Piece piece)
        {
            // Rows line up by index with piece.m_resources, and rows past the end get no
            // requirement, so any chest line on them is hidden.
            GameObject[] rows = __instance != null ? __instance.m_requirementItems : null;
            if (rows == null) return;

            Player player = Player.m_localPlayer;
            // A free placement shows no chest line. The null checks come first so that
            // FreeBuildKey and GetGlobalKey are never called on null.
            bool free = piece == null || player == null || player.NoCostCheat() || RuneHearthFree.Applies(player, piece)
                || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)
                || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            Piece.Requirement[] requirements = piece != null ? piece.m_resources : null;
            for (int i = 0; i < rows.Length; i++)
            {
                GameObject row = rows[i];
                if (row == null) continue;
                Piece.Requirement r = requirements != null && i < requirements.Length ? requirements[i] : null;
                int extra = 0, carried = 0, need = 0;
                if (!free && Active && r != null && r.m_resItem != null)
                {
                    // Build costs are read at quality 0.
                    need = r.GetAmount(0);
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    carried = player.GetInventory().CountItems(name);
                    // Container counts are looked up only for rows the bag cannot cover.
                    if (need > 0 && carried < need) extra = CountsFor(player.transform.position, name).Extra;
                }

                Transform line = row.transform.Find(ChestLineName);
                if (extra <= 0)
                {
                    if (line != null && line.gameObject.activeSelf) line.gameObject.SetActive(false);
                    continue;
                }

                // An existing chest line is reused; otherwise one is made, and a row without an
                // amount text gets none.
                TMP_Text text = line != null ? line.GetComponent<TMP_Text>() : MakeChestLine(row.transform);
                if (text == null) continue;
                if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
                string label = Loc.T("rest_build_chest_more", extra);
                // The text is assigned only when it changed.
                if (text.text != label) text.text = label;

                Transform amount = row.transform.Find("res_amount");
                TMP_Text amountText = amount != null ? amount.GetComponent<TMP_Text>() : null;
                // Build rows are written once here and are not added to ShownRows.
                if (amountText != null)
                    WriteRow(new ShownRow { Text = amountText, Have = carried + extra, Need = need, Frame = Time.frameCount });
            }
        }

        // A small line under a build requirement, copied from its amount text.
        private static TMP_Text MakeChestLine(Transform row)
        {
            // Copies the row's amount text so the new line inherits its font.
            Transform amount = row.Find("res_amount");
            TMP_Text source = amount != null ? amount.GetComponent<TMP_Text>() : null;
            var rowRect = row as RectTransform;
            if (source == null || rowRect == null) return null;

            GameObject copy = Object.Instantiate(source.gameObject, row, false);
            copy.name = ChestLineName;
            // The copy's children are destroyed so only the text itself remains.
            foreach (Transform child in copy.transform) Object.Destroy(child.gameObject);

            TMP_Text text = copy.GetComponent<TMP_Text>();
            var rect = copy.transform as RectTransform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            // Anchored at the row's bottom centre, hanging 2 units below it, and at least 104
            // wide. Example: a row 50 wide gives 64 + 40 = 104, and a row 80 wide gives 120.
            rect.sizeDelta = new Vector2(Mathf.Max(rowRect.rect.width, 64f) + 40f, 20f);
            // Example: a 18-point source gives 13.5, while a 12-point source gives 11 because 9 is
            // below the floor.
            text.fontSize = Mathf.Max(11f, source.fontSize * 0.75f);
            text.enableAutoSizing = false;
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = FromChestsColor;
            // With raycastTarget off, the line does not catch pointer events.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Frame is Time.frameCount at the moment the row was written.
        /// </summary>
        private struct ShownRow { public TMP_Text Text; public int Have, Need, Frame; }
        private static readonly List<ShownRow> ShownRows = new List<ShownRow>();
        private static readonly Color FromChestsColor = new Color(1f, 0.80f, 0.36f);

        private static void WriteRow(ShownRow row)
        {
            if (row.Text == null) return;
            // A label that reads as have/need, once its tags are stripped, is replaced by the
            // combined pair. A label with only the need is rewritten, to the need alone, only when
            // the combined count covers it. Example: "2/5" with have 7 becomes "7/5"; "5" with
            // have 3 stays as it is.
            bool enough = row.Have >= row.Need;
            if (Plain(row.Text.text).IndexOf('/') >= 0)
            {
                string pair = Pair(row.Have, row.Need);
                if (row.Text.text != pair) row.Text.text = pair;
            }
            else if (enough)
            {
                string need = NeedOnly(row.Need);
                if (row.Text.text != need) row.Text.text = need;
            }

            // The colour changes only when bag plus containers cover the need; otherwise the
            // game's colour stays.
            if (enough) row.Text.color = FromChestsColor;
        }

        // The text without its rich-text tags.
        private static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
            var plain = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char ch in text)
            {
                if (ch == '<') inTag = true;
                else if (ch == '>' && inTag) inTag = false;
                else if (!inTag) plain.Append(ch);
            }

            return plain.ToString();
        }

        // The game rewrites the amount texts after SetupRequirement; the rows of this frame get our count back.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        private static void KeepChestCounts()
        {
            // Rewrites only rows stamped with the current frame, and only while Active, then
            // always empties the list.
            if (ShownRows.Count == 0) return;
            int now = Time.frameCount;
            foreach (ShownRow row in ShownRows)
                if (row.Frame == now && Active) WriteRow(row);
            ShownRows.Clear();
        }

        // No chest pulls while placing a piece that costs nothing: free building, the no-cost cheat,
        // or an active builder plan.
        private static bool CostIsWaived
        {
            get
            {
                // Nothing is waived unless a piece is being placed. BuilderPlansEnabled is checked
                // for null before its Value is read.
                if (!BuildPatches.PlacingPiece) return false;
                if (Plugin.FreeBuilding.Value) return true;
                if (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat()) return true;
                if (Plans.Active && Plugin.BuilderPlansEnabled != null && Plugin.BuilderPlansEnabled.Value) return true;
                return false;
            }
        }

        // ---- Bring the shortfall into the bag BEFORE the game charges it -----------------------------
        //
        // The game only spends from the bag, so what is missing is moved in from the chests first, and
        // whatever could not be moved is remembered and taken from the chests once the game has paid.
        private static readonly Dictionary<string, int> Owed = new Dictionary<string, int>();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static void NoteWhatIsCarried(Player __instance, Piece.Requirement[] requirements, int qualityLevel,
            int itemQuality, int multiplier, bool __runOriginal)
        {
            // Cleared at the start of every payment, so an earlier remainder can never be charged
            // again.
            Owed.Clear();
            // __runOriginal is false when an earlier prefix skipped the original, and then nothing
            // is moved.
            if (!__runOriginal || !Active || CostIsWaived || RuneHearthFree.Skipping || requirements == null
                || __instance != Player.m_localPlayer) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            BringShortfallIntoBag(__instance, inventory, requirements, qualityLevel, itemQuality, multiplier);
        }

        private static void BringShortfallIntoBag(Player player, Inventory inventory, Piece.Requirement[] requirements,
            int qualityLevel, int itemQuality, int multiplier)
        {
            // The station is read at payment time so the AppliesAt filter matches the one used by
            // the checks.
            var chargedAt = player.GetCurrentCraftingStation();

            // One pile per material, however many rows ask for it.
            var owed = new Dictionary<string, int>();
            // Rows asking for the same material are summed. Example: two rows of 4 and 6 wood
            // become one entry of 10.
            foreach (Piece.Requirement r in requirements)
            {
                if (r == null || r.m_resItem == null || !AppliesAt(r, chargedAt)) continue;
                int need = r.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (need <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                owed.TryGetValue(name, out int have);
                owed[name] = have + need;
            }

            Vector3 position = player.transform.position;
            foreach (KeyValuePair<string, int> kv in owed)
            {
                // What the bag already holds at this quality is paid; only the real shortfall is asked for.
                int short_ = kv.Value - inventory.CountItems(kv.Key, itemQuality);
                if (short_ > 0)
                {
                    int pulled = PullQuality(position, kv.Key, itemQuality, short_, inventory);
                    if (pulled > 0) Plugin.Log.LogInfo("Took " + pulled + " " + Shown(kv.Key) + " from chests nearby.");

                    // Example: a shortfall of 6 with 4 pulled records 2 in Owed for the postfix.
                    int still = StillOwed(short_, pulled);
                    if (still > 0) Owed[kv.Key] = still;
                }
            }
        }

        // Never below zero.
        internal static int StillOwed(int missing, int moved) => Mathf.Max(0, missing - Mathf.Max(0, moved));

        // Takes what could not be brought into the bag beforehand from the chests, after the game has paid.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static void PayRemainderFromChests(Player __instance, bool __runOriginal)
        {
            // Always cleared, so a skipped or cancelled payment leaves nothing owed for the next one.
            if (Owed.Count == 0) return;
            // The entries are copied before clearing, so the loop below still has them after Owed
            // is emptied.
            var owed = new List<KeyValuePair<string, int>>(Owed);
            Owed.Clear();

            // When the original was skipped the game charged nothing, so there is nothing to make up.
            if (!__runOriginal || !Active || __instance != Player.m_localPlayer || CostIsWaived) return;

            var position = __instance.transform.position;
            foreach (KeyValuePair<string, int> kv in owed)
            {
                // TakeExtra takes by name only, with no quality filter. A short take is logged as
                // a warning, because the game has already completed the craft.
                int paid = TakeExtra(position, kv.Key, kv.Value);
                if (paid >= kv.Value) Plugin.Log.LogInfo("Took " + paid + " " + Shown(kv.Key) + " from chests nearby.");
                else Plugin.Log.LogWarning("Needed " + kv.Value + " " + Shown(kv.Key) + " from chests nearby but found only "
                    + paid + ". The craft had already gone through.");
            }
        }
    }
}
