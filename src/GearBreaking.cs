using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using CysaRa;

namespace CysaRa.Content;

// Gear worn down to zero durability breaks: it is removed from the inventory,
// optionally handing back a configurable part of its materials. Repairs at a
// crafting station can also be made to cost materials.
internal static class GearBreaking
{
    private static float _next;
    // Whether each item has been seen worn with durability above zero. Gear that
    // was already at zero when first seen is left alone; only dropping to zero
    // after that breaks it.
    private static readonly Dictionary<ItemDrop.ItemData, bool> Seen = new Dictionary<ItemDrop.ItemData, bool>();
    private static readonly List<ItemDrop.ItemData> Broken = new List<ItemDrop.ItemData>();
    private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>();
    private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

    // The localized name: shared names are keys like $item_helmet_roots, and a
    // message with the raw key in it reads as a bug. Falls back to the key when
    // the game's Localization singleton isn't up yet.
    private static string Name(ItemDrop.ItemData item)
    {
        string shared = item.m_shared.m_name;
        return Localization.instance == null ? shared : Localization.instance.Localize(shared);
    }

    // A material's display name from its shared name, falling back to the key.
    private static string Shown(string sharedName)
    {
        return Localization.instance == null ? sharedName : Localization.instance.Localize(sharedName);
    }

    internal static void Tick(Player player)
    {
        if (player == null || player != Player.m_localPlayer) return;

        // Turning the feature off forgets everything seen, so turning it back on never breaks gear
        // that sat at zero meanwhile.
        if (!(Plugin.GearBreaksAtZero?.Value == true))
        {
            Seen.Clear();
            return;
        }
        // Runs at most four times a second.
        if (Time.time < _next) return;
        _next = Time.time + 0.25f;
        if (player.IsDead()) return;

        Inventory inventory = player.GetInventory();
        if (inventory == null) return;
        List<ItemDrop.ItemData> all = inventory.GetAllItems();

        // Forget items that are no longer in the inventory (otherwise the
        // dictionary would also keep old item instances indefinitely).
        Gone.Clear();
        // Keys are collected into Gone first because removing from the dictionary while
        // enumerating its keys throws.
        foreach (ItemDrop.ItemData seen in Seen.Keys)
            if (!all.Contains(seen)) Gone.Add(seen);
        foreach (ItemDrop.ItemData gone in Gone) Seen.Remove(gone);

        Broken.Clear();
        foreach (ItemDrop.ItemData item in all)
        {
            if (item == null || item.m_shared == null) continue;
            if (!item.m_shared.m_useDurability) continue;
            if (item.GetMaxDurability() <= 0f) continue;

            // An item never equipped stays unseen and never breaks, even at zero.
            bool wasWorn = Seen.TryGetValue(item, out bool sawWorn);
            if (item.m_equipped)
            {
                // It was worn when at least one tick saw it above zero.
                sawWorn = sawWorn || item.m_durability > 0f;
                Seen[item] = sawWorn;
                wasWorn = true;
            }
            // Broken now after having been seen worn with > 0 at least once.
            if (wasWorn && sawWorn && item.m_durability <= 0f) Broken.Add(item);
        }

        foreach (ItemDrop.ItemData item in Broken) Break(player, inventory, item);
        Broken.Clear();
    }

    private static void Break(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        string name = Name(item);
        // The return percentage is clamped to 0..100; at 0 Materials() returns nothing and only
        // the broken message is shown.
        int pct = Mathf.Clamp(Plugin.BrokenGearMaterialReturn?.Value ?? 0, 0, 100);

        // Resolve the materials before removing the item. 0 = no materials.
        var returns = Materials(item, pct / 100f, false);

        // Unequip it whether the flag or the player says it is worn.
        if (item.m_equipped || player.IsItemEquiped(item)) player.UnequipItem(item, false);
        // Removed from Seen before the inventory so a failed removal cannot break it again next
        // tick unless re-seen worn.
        Seen.Remove(item);
        // If the inventory refuses the removal nothing is handed back, so materials are never
        // given for gear that remains.
        if (!inventory.RemoveItem(item)) return;

        if (returns.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_gear_broke", name));
            return;
        }
        bool dropped = false;
        foreach (var r in returns)
            if (!Give(player, inventory, r.Prefab, r.Amount)) dropped = true;
        player.Message(MessageHud.MessageType.Center,
            Loc.T(dropped ? "rest_gear_broke_back_full" : "rest_gear_broke_back", name, List(returns)));
    }

    // What `item`'s crafting recipe costs, scaled by `fraction`, summed over
    // every quality level up to the item's own. Upgrade-only ingredients don't
    // count.
    // roundUp: repair costs round *up* (a repair must not come out for free
    // through rounding); breaking gear back rounds down the other way.
    private static List<Cost> Materials(ItemDrop.ItemData item, float fraction, bool roundUp)
    {
        var result = new List<Cost>();
        if (fraction <= 0f || ObjectDB.instance == null) return result;
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        if (recipe == null || recipe.m_resources == null || recipe.m_requireOnlyOneIngredient) return result;

        int quality = Mathf.Max(1, item.m_quality);
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement?.m_resItem == null || requirement.m_upgraderResource) continue;
            int full = 0;
            // Costs add up over every quality level, e.g. 10 at level 1 and 5 per upgrade make 20
            // at quality 3.
            for (int q = 1; q <= quality; q++) full += requirement.GetAmount(q);
            if (full <= 0) continue;
            // A repair costs at least 1 of each base material.
            int amount = roundUp
                ? Mathf.Max(1, Mathf.CeilToInt(full * fraction - 0.0001f))
                : Mathf.FloorToInt(full * fraction + 0.0001f);
            // A rounded-down amount of zero is left out rather than listed as "0 Wood".
            if (amount > 0)
                result.Add(new Cost { Prefab = requirement.m_resItem, Name = requirement.m_resItem.m_itemData.m_shared.m_name, Amount = amount });
        }
        return result;
    }

    // "12 Wood, 10 Blackmetal" — for chat messages.
    private static string List(List<Cost> costs)
    {
        var parts = new StringBuilder();
        foreach (Cost c in costs)
        {
            if (parts.Length > 0) parts.Append(", ");
            parts.Append(c.Amount).Append(' ').Append(Shown(c.Name));
        }
        return parts.ToString();
    }

    // Hands the materials to the player one stack at a time, dropping at their
    // feet whatever does not fit; false if anything was dropped.
    private static bool Give(Player player, Inventory inventory, ItemDrop prefab, int amount)
    {
        // A max stack of 0 is treated as 1 so the loop always advances.
        int stack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
        bool all = true;
        while (amount > 0)
        {
            int now = Mathf.Min(amount, stack);
            amount -= now;
            // Each stack is tried separately, so part of the materials may be added and the rest
            // dropped.
            if (inventory.CanAddItem(prefab.gameObject, now) && inventory.AddItem(prefab.gameObject, now)) continue;
            all = false;
            Transform t = player.transform;
            // Dropped one unit ahead of and above the player so the stack does not spawn inside
            // them.
            var dropped = UnityEngine.Object.Instantiate(prefab.gameObject, t.position + t.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
            if (dropped != null) dropped.SetStack(now);
        }
        return all;
    }

    // --- Repair cost ---------------------------------------------------------

    private static bool ChestsHelp =>
        Plugin.CraftFromNearbyChests?.Value == true && Plugin.ChestSearchRange != null;

    private static int Available(Player player, string name)
    {
        int carried = player.GetInventory().CountItems(name);
        // Chest items count only when chest crafting is on, matching what Pay() can take.
        return ChestsHelp ? carried + CraftReserve.Count(player.transform.position, Plugin.ChestSearchRange.Value, name) : carried;
    }

    // The part of a cost that neither the inventory nor - when permitted - the
    // reachable chests can cover; null when the costs can be paid at all.
    private static string Missing(Player player, List<Cost> costs)
    {
        var short_ = new List<Cost>();
        foreach (Cost c in costs)
        {
            int short_amount = c.Amount - Available(player, c.Name);
            if (short_amount > 0) short_.Add(new Cost { Prefab = c.Prefab, Name = c.Name, Amount = short_amount });
        }
        return short_.Count == 0 ? null : List(short_);
    }

    // Inventory first, then the reachable chests — the same pools Missing()
    // counted.
    private static void Pay(Player player, List<Cost> costs)
    {
        Inventory inventory = player.GetInventory();
        foreach (Cost c in costs)
        {
            // The inventory pays first; only what it lacks is taken from chests, which Missing()
            // already confirmed are enough.
            int paid = Mathf.Min(inventory.CountItems(c.Name), c.Amount);
            if (paid > 0) inventory.RemoveItem(c.Name, paid);
            int short_amount = c.Amount - paid;
            if (short_amount > 0 && ChestsHelp)
                CraftReserve.Take(player.transform.position, Plugin.ChestSearchRange.Value, c.Name, short_amount);
        }
    }

    // Whether the repair window should charge at all right now.
    internal static bool CostsApply(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        if (Blacksmithing.RepairFraction(Mathf.Clamp01(Plugin.RepairCost?.Value ?? 0f)) <= 0f ||
            gui == null || player == null || player.NoCostCheat() || CanRepairMethod == null) return false;
        CraftingStation station = player.GetCurrentCraftingStation();
        return station != null && station.CheckUsable(player, false);
    }

    // Repairs one worn item per call, like the game's own repair, and charges
    // its materials. Items the game's CanRepair() refuses are skipped.
    // Returns true when the game should go on with its own repair, false when
    // this handled the press: either an item was repaired and paid for, or
    // nothing repairable could be paid for and the first shortfall is reported.
    internal static bool RepairOne(InventoryGui gui)
    {
        if (!CostsApply(gui)) return true;
        float fraction = Blacksmithing.RepairFraction(Mathf.Clamp01(Plugin.RepairCost?.Value ?? 0f));

        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        Worn.Clear();
        player.GetInventory().GetWornItems(Worn);

        // The first item that could not be paid for, named in the refusal.
        ItemDrop.ItemData unpaid = null;
        string shortfall = null;
        foreach (ItemDrop.ItemData item in Worn)
        {
            // Only items the game itself would repair are charged for.
            if (!(bool)CanRepairMethod.Invoke(gui, new object[] { item })) continue;

            var costs = Materials(item, fraction, true);
            string missing = Missing(player, costs);
            // An item that cannot be paid for is skipped so a cheaper worn item may still be
            // repaired this press.
            if (missing != null)
            {
                if (unpaid == null) { unpaid = item; shortfall = missing; }
                continue;
            }
            Pay(player, costs);

            // Skill gain scales with the missing durability, e.g. 25 of 100 gives 0.75.
            player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
            item.m_durability = item.GetMaxDurability();
            station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center,
                costs.Count == 0
                    ? Localization.instance.Localize("$msg_repaired", item.m_shared.m_name)
                    : Loc.T("rest_repair_paid", Name(item), List(costs)));
            Worn.Clear();
            // Returning false stops the game's own repair, which would otherwise fix a second item
            // without cost.
            return false;
        }
        Worn.Clear();

        if (unpaid != null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_repair_missing", Name(unpaid), shortfall));
            return false;
        }

        // Nothing repairable was found, so the game handles the press as usual.
        return true;
    }

    // The game's CanRepair(ItemData) is private.
    private static readonly MethodInfo CanRepairMethod = AccessTools.Method(typeof(InventoryGui), "CanRepair");

    // A material, its shared name and how many of it.
    private struct Cost
    {
        public ItemDrop Prefab;
        public string Name;
        public int Amount;
    }
}
