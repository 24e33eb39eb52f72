using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Another mod's equipment, food, ammo and pet slots. CysaRa has
    /// the same kind of panel itself, and when another mod holds bag rows
    /// back CysaRa keeps quick stack, sort and Place stacks away from them.
    /// </summary>
    internal static class ForeignSlots
    {
        private const string RuleId = "equipment_slots";
        private const string ApiType = "ExtraSlots.API";
        private const string QuickSlotsApiType = "EquipmentAndQuickSlots.API";
        private const string ArcheryGuid = "someauthor.mods.betterarchery";
        private static bool _looked;

        /// <summary>
        /// Which rows belong to another mod, or null. Cached separately so the
        /// look happens once.
        /// </summary>
        private static bool _lookedRows;
        private static string _rowMod;
        /// <summary>
        /// Said once per session.
        /// </summary>
        private static bool _toldRowMod;
        private static Func<ItemDrop.ItemData, bool> _inSlot;
        private static Func<int> _bagRows;
        private static SlotCell _slotCell;
        /// <summary>
        /// Which mod was asked about, so the line is said once and not again
        /// every frame the Backpacks tab is open.
        /// </summary>
        private static string _toldAbout;
        /// <summary>
        /// Said once when the slot layout cannot be read and the fallback is used.
        /// </summary>
        private static bool _guessed;
        /// <summary>
        /// The last player whose invrows key was put back, so the reset happens
        /// once per character and not every frame.
        /// </summary>
        private static Player _resetFor;
        /// <summary>Said once when something else owns the rows but there is nothing stray to put back.</summary>
        private static bool _toldOwners;

        internal static string Mod
        {
            get
            {
                foreach (var hit in StepAside.Current)
                {
                    if (string.Equals(hit.Id, RuleId, StringComparison.Ordinal))
                    {
                        return hit.Mod;
                    }
                }
                return null;
            }
        }

        internal static bool Loaded => Mod != null;

        /// <summary>
        /// The name and version of a loaded mod that owns some of the bag rows,
        /// or null if none does.
        /// </summary>
        internal static string RowMod
        {
            get
            {
                if (!_lookedRows)
                {
                    _lookedRows = true;
                    // Checked once per session, so a mod that loads after the first read is never
                    // seen.
                    _rowMod = Named(ArcheryGuid);
                }
                return _rowMod;
            }
        }

        /// <summary>
        /// True when something else is holding some of the bag rows, which the
        /// invrows key shows as its number not being what the bag ended up being.
        /// </summary>
        internal static bool OwnsRows(Player player, Inventory inventory)
        {
            if (player == null || inventory == null)
            {
                return false;
            }
            if (!player.TryGetUniqueKeyValue("invrows", out var raw) || !int.TryParse(raw, out var saved))
            {
                return false;
            }
            // The saved count is clamped to 0..max(MostRows, current height) before comparing, so
            // a negative or oversized key still yields a usable number. Example: saved 12,
            // MostRows 8, height 6 gives 8, which differs from 6.
            var expected = Mathf.Clamp(saved, 0, Mathf.Max(EquipmentSlots.MostRows, inventory.GetHeight()));
            if (expected == inventory.GetHeight())
            {
                return false;
            }
            // A stale key from a removed mod is rewritten here and reported as no conflict, so the
            // slots and extra rows are not held back for it.
            if (Leftover(player, raw, inventory.GetHeight()))
            {
                return false;
            }
            // Only reached when the key and the bag height disagree and the key was not reset, so
            // the warning says who most likely caused it.
            ExplainRows(saved, inventory.GetHeight());
            return true;
        }

        /// <summary>
        /// When invrows disagrees with the bag height, no mod that could own the
        /// rows is loaded and nothing else patches Player.SetInventorySize, the
        /// number was left behind by a removed mod. CysaRa then sets the key
        /// to the bag's own height, once per character. Nothing moves and nothing
        /// drops.
        /// </summary>
        private static bool Leftover(Player player, string saved, int height)
        {
            // The reset is skipped whenever a known row owner is loaded, for any character but the
            // local one, and for a character already reset this session. That keeps it from
            // overwriting a live mod's count or repeating every frame.
            if (RowMod != null || Mod != null || player != Player.m_localPlayer || ReferenceEquals(_resetFor, player))
            {
                return false;
            }
            var owners = SizeOwners();
            // Another patch on SetInventorySize may be the one setting the height, so the key is
            // left alone. The warning is logged only once, but this check still runs on every
            // call.
            if (owners.Length > 0)
            {
                if (!_toldOwners)
                {
                    _toldOwners = true;
                    Plugin.Log.LogWarning(
                        "The game's invrows key says " + saved + " and your bag is " + height + " rows, and " + owners +
                        " also changes the bag size, so CysaRa leaves the rows to it.");
                }
                return false;
            }
            // Marked before writing, so the next call for the same character returns early even if
            // the write does not change the comparison.
            _resetFor = player;
            player.AddUniqueKeyValue("invrows", height.ToString());
            Plugin.Log.LogWarning(
                "The game's invrows key said " + saved + " while your bag is " + height + " rows, and no other mod that changes the bag size is loaded, so " +
                "that number was left behind by a mod that was removed. invrows is set to " + height + " to match the bag, nothing moves or drops, and " +
                "CysaRa equipment, food and ammo slots and Extra inventory rows work again.");
            return true;
        }

        /// <summary>
        /// Who is patching Player.SetInventorySize, from Harmony itself. Empty
        /// when nobody but CysaRa is, which is when the reset is safe.
        /// </summary>
        private static string SizeOwners()
        {
            var mine = new List<string>();
            var method = AccessTools.Method(typeof(Player), "SetInventorySize");
            // A missing method or a method with no patches both end up as the empty string, which
            // counts as nobody else owning the size.
            var info = method == null ? null : Harmony.GetPatchInfo(method);
            if (info == null)
            {
                return "";
            }
            foreach (var owner in info.Owners)
            {
                // Owners whose IDs start with cysara or megin, case-insensitively, are left
                // out. Duplicates and empty IDs are dropped too, so each foreign owner is named
                // once.
                if (!string.IsNullOrEmpty(owner) && !owner.StartsWith("cysara", StringComparison.OrdinalIgnoreCase) &&
                    !owner.StartsWith("megin", StringComparison.OrdinalIgnoreCase) && !mine.Contains(owner))
                {
                    mine.Add(owner);
                }
            }
            return string.Join(", ", mine);
        }

        /// <summary>
        /// Said once per session, naming the mod that owns the rows when it is known.
        /// </summary>
        private static void ExplainRows(int saved, int height)
        {
            if (_toldRowMod)
            {
                return;
            }
            _toldRowMod = true;
            var archery = RowMod;
            if (archery != null)
            {
                Plugin.Log.LogWarning(
                    archery +
                    " takes over Player.SetInventorySize so its quiver can sit in two extra rows at the bottom of your bag, and it writes the base row count " +
                    "into the invrows key while the bag is two rows taller than that. The game keeps invrows and the bag height the same, and CysaRa " +
                    "reads invrows to tell when another mod owns your bag rows, so CysaRa equipment, food and ammo slots and Extra inventory rows stand down while that mod's " +
                    "quiver is on. CysaRa has its own quiver bar, ammo slot and archery features, so removing that mod brings all of them back. To keep " +
                    "that mod, set Enable Quiver to false in its own config instead, and the CysaRa ammo slot does the quiver's job. Right now invrows " +
                    "says " + saved + " and your bag is " + height + " rows.");
                return;
            }
            if (Mod != null)
            {
                Plugin.Log.LogWarning(
                    Mod + " sets your bag to " + height + " rows while the game's own invrows key says " + saved + ". The game keeps those two the same, so that " +
                    "mod is deciding how many rows you get. CysaRa equipment, food and ammo slots and Extra inventory rows stand down rather than fight it for the same " +
                    "rows. Remove that mod and both come back on their own.");
                return;
            }
            Plugin.Log.LogWarning(
                "Another mod sets your bag to " + height + " rows while the game's own invrows key says " + saved + ". The game keeps those two the same, " +
                "so a mod is deciding how many rows you get. CysaRa equipment, food and ammo slots and Extra inventory rows stand down rather than fight it for the same " +
                "rows. Remove that mod and both come back on their own.");
        }

        /// <summary>
        /// The name and version of either mod, for the panel to say which one is
        /// cutting the inventory short, or null when neither is loaded.
        /// </summary>
        internal static string Others()
        {
            var archery = RowMod;
            var slots = Mod;
            // Both can be loaded at once: one holds rows through the size patch, the other through
            // the slot rule.
            if (archery != null && slots != null)
            {
                return archery + " and " + slots;
            }
            return archery ?? slots;
        }

        private static string Named(string guid)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info == null || info.Metadata == null)
            {
                return null;
            }
            return info.Metadata.Name + " " + info.Metadata.Version;
        }

        /// <summary>
        /// The local character's own inventory.
        /// </summary>
        private static bool Mine(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            // Only the local player's own inventory object counts, so chests and other players'
            // bags are never guarded.
            return player != null && inventory != null && ReferenceEquals(player.GetInventory(), inventory);
        }

        /// <summary>True when another mod's rows are the ones CysaRa is holding back.</summary>
        internal static bool Guarding(Inventory inventory)
        {
            return Loaded && Mine(inventory);
        }

        private static void Look()
        {
            if (_looked)
            {
                return;
            }
            _looked = true;
            // The API is only looked up when StepAside reports this rule as held by one mod alone.
            // Otherwise every delegate stays null and the row fallback is used.
            if (!StepAside.Alone(RuleId))
            {
                return;
            }
            var api = AccessTools.TypeByName(ApiType);
            if (api != null)
            {
                // ExtraSlots.API, when present, takes precedence, and the quick-slot API is never
                // looked up after it. The item check there is per item, not per cell.
                _inSlot = SafeAccess.ModCall<Func<ItemDrop.ItemData, bool>>(
                    api, "IsItemInSlot", Mod ?? ApiType, typeof(ItemDrop.ItemData));
                _bagRows = SafeAccess.ModCall<Func<int>>(
                    api, "GetInventoryHeightPlayer", Mod ?? ApiType);
                return;
            }
            // Without ExtraSlots.API, EquipmentAndQuickSlots can still say how
            // many rows are visible and which cells are its slots, which lets
            // CysaRa read the slot layout instead of guessing it.
            var quick = AccessTools.TypeByName(QuickSlotsApiType);
            if (quick == null)
            {
                return;
            }
            _bagRows = SafeAccess.ModCall<Func<int>>(
                quick, "GetVisibleRows", Mod ?? QuickSlotsApiType);
            _slotCell = SafeAccess.ModCall<SlotCell>(
                quick, "IsSlotCell", Mod ?? QuickSlotsApiType, typeof(int), typeof(int), typeof(string).MakeByRefType());
            // Both calls must resolve before the layout counts as read, since ReadsQuickSlots
            // needs the row count and the cell check together.
            if (_bagRows != null && _slotCell != null)
            {
                Plugin.Log.LogInfo(
                    "Read the slot layout from " + (Mod ?? QuickSlotsApiType) +
                    ", so quick stack, sort and Place stacks keep working beside it.");
            }
        }

        /// <summary>
        /// Whether the other mod's drawer can be asked where each of its rows
        /// belongs, which is what lets quick stack and sort leave its rows
        /// alone.
        /// </summary>
        internal static bool ReadsQuickSlots(Inventory inventory)
        {
            if (!Guarding(inventory))
            {
                return false;
            }
            Look();
            return _bagRows != null && _slotCell != null;
        }

        /// <summary>
        /// Where the other mod's drawer ends, which is where the bag proper ends.
        /// int.MaxValue when no other mod's rows are in the way, -1 when it
        /// cannot be told.
        /// </summary>
        internal static int Bag(Inventory inventory)
        {
            if (!Guarding(inventory))
            {
                return int.MaxValue;
            }
            Look();
            // Without a row count from the other mod, the rows CysaRa accounts for itself are
            // used as the boundary.
            if (_bagRows == null)
            {
                return OwnRows(inventory);
            }
            int rows;
            try
            {
                rows = _bagRows();
            }
            catch (Exception ex)
            {
                // After one throw, all three delegates are dropped, so no later call tries the
                // other mod again this session.
                _bagRows = null;
                _inSlot = null;
                _slotCell = null;
                Plugin.Log.LogWarning(
                    "CysaRa asked " + (Mod ?? "the other slots mod") + " where your bag ends and got nothing back, so it falls back to its own bag rows. " + ex.Message);
                return OwnRows(inventory);
            }
            // A count outside 1..height cannot be a real boundary, so it is reported as unknown
            // (-1) rather than clamped.
            if (rows < 1 || rows > inventory.GetHeight())
            {
                return -1;
            }
            return rows;
        }

        /// <summary>
        /// The rows CysaRa itself accounts for: the four base rows, its
        /// extra rows and any bag rows, or -1 when that leaves nothing past them.
        /// </summary>
        private static int OwnRows(Inventory inventory)
        {
            // The configured extra rows are clamped to 0..MostExtra, matching the most rows
            // CysaRa itself would add.
            var extra = Plugin.ExtraInventoryRows != null
                ? Math.Max(0, Math.Min(EquipmentSlots.MostExtra, Plugin.ExtraInventoryRows.Value))
                : 0;
            var bags = BagRows.Pockets(Player.m_localPlayer);
            // Example: 2 extra rows and 1 bag row give 4+2+1 = 7. On a 9-row inventory the
            // boundary is 7 and rows 7 and 8 are left alone. On a 7-row inventory the result is
            // -1.
            var rows = 4 + extra + bags;
            if (inventory == null || rows >= inventory.GetHeight())
            {
                return -1;
            }
            if (!_guessed)
            {
                _guessed = true;
                Plugin.Log.LogInfo(
                    "Could not read the slot layout from " + (Mod ?? "the other slots mod") + ", so CysaRa keeps to its own " + rows +
                    " bag rows and leaves the " + (inventory.GetHeight() - rows) + " rows past them alone. Quick stack, sort and Place stacks keep working.");
            }
            return rows;
        }

        /// <summary>True when CysaRa cannot say where its bag ends on this inventory.</summary>
        internal static bool Unreadable(Inventory inventory)
        {
            return Guarding(inventory) && Bag(inventory) < 0;
        }

        /// <summary>
        /// Whether the other mod has that grid cell open as one of its slots.
        /// An item in one of those cells is the other mod's to show and move.
        /// </summary>
        internal static bool Owns(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item == null || !Guarding(inventory))
            {
                return false;
            }
            Look();
            if (_inSlot != null)
            {
                // A true answer ends the check, but a false one still falls through to the cell
                // check and the row boundary, so any one signal claiming the item is enough.
                try
                {
                    if (_inSlot(item))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // If the other mod's call throws, the item is treated as the other mod's, and
                    // the delegate is dropped so later items go straight to the next check.
                    _inSlot = null;
                    return true;
                }
            }
            if (_slotCell != null)
            {
                try
                {
                    // The slot id written back is not used; only whether the cell is a slot
                    // matters.
                    if (_slotCell(item.m_gridPos.x, item.m_gridPos.y, out var id))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    _slotCell = null;
                    return true;
                }
            }
            var bag = Bag(inventory);
            if (bag >= 0)
            {
                // Rows at or past the boundary belong to the other mod. When nothing guards the
                // inventory, Bag is int.MaxValue, but that case has already returned above.
                return item.m_gridPos.y >= bag;
            }
            // No way to tell which rows the other mod holds, so the item is
            // treated as the other mod's.
            return true;
        }

        /// <summary>
        /// Stops a quick stack, sort or Place stacks when CysaRa can't tell
        /// where its own rows end.
        /// </summary>
        internal static bool Held(Player player, Inventory inventory)
        {
            // Only blocks when a guarded inventory has no readable boundary. Any boundary of zero
            // or more lets the action go ahead, leaving the other rows to Owns.
            if (!Guarding(inventory) || Bag(inventory) >= 0)
            {
                return false;
            }
            // An unknown mod is passed to the message as the empty string.
            var mod = Mod ?? "";
            if (player != null)
            {
                // The on-screen message shows on every blocked action, while the log line below is
                // written once per mod name.
                player.Message(global::MessageHud.MessageType.Center, Loc.T("rest_slots_other", mod));
            }
            // Compared against the last mod named, so a different mod taking over the rows is
            // logged again.
            if (!string.Equals(_toldAbout, mod, StringComparison.Ordinal))
            {
                _toldAbout = mod;
                Plugin.Log.LogWarning(Loc.En("rest_slots_other", mod));
            }
            return true;
        }

        /// <summary>
        /// Matches IsSlotCell's signature with the out parameter, which a Func cannot express.
        /// </summary>
        private delegate bool SlotCell(int x, int y, out string slotId);
    }
}
