using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class InventoryTools
{
    /// <summary>True while storage carries out moves of its own; a quick stack run then asks no
    /// remote chests.</summary>
    internal static bool Quietly;

    private static readonly MethodInfo InventoryChanged =
        AccessTools.Method(typeof(Inventory), "Changed");

    private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
        SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");

    private static readonly int ReadKeysTiming = Timing.Part("Inventory keys after Player.Update");

    private static string _sortBy = "Type";

    private static bool _keysFailed;
    private static bool _toldNoStack;
    private static string _heldSaid;

    /// <summary>The game's own Inventory.Changed is not public, so it cannot be called directly;
    /// this reaches it so an inventory changed out of our hands redraws the panel too.</summary>
    internal static void Touch(Inventory inventory)
    {
        // Inventory.Changed is called with two false arguments; when the method cannot be found,
        // the call is skipped.
        InventoryChanged?.Invoke(inventory, new object[] { false, false });
    }

    /// <summary>Reads the two keys for the local player, but acts only when the game has nothing
    /// else on them: the menu, minimap, console, chat and text entry all close them off. An error
    /// here is logged once rather than once a frame.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Update")]
    private static void ReadKeys(Player __instance)
    {
        long tick = Timing.Begin();

        try
        {
            if (__instance == Player.m_localPlayer)
            {
                // Pending chest answers are processed every frame for the local player, even when
                // no key is pressed.
                QuickStackAsk.Tick();
            }

            if (__instance != Player.m_localPlayer || Plugin.QuickStackKey == null
                                                   || Plugin.SortKey == null || StorageTools.Aside)
            {
                return;
            }

            bool quick = Shortcuts.Down(Plugin.QuickStackKey.Value);
            // Quick stack takes priority, so when both keys are down in the same frame only quick
            // stack runs.
            bool sort = !quick && Shortcuts.Down(Plugin.SortKey.Value);
            if ((quick || sort) && KeysFree())
            {
                if (quick)
                {
                    if (StackAllowedNow())
                    {
                        QuickStack(__instance);
                    }
                    else
                    {
                        WhyNoStack(__instance);
                    }
                }
                else
                {
                    Sort(__instance);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged once, not once a frame - a broken key would otherwise fill the log.
            if (!_keysFailed)
            {
                _keysFailed = true;
                Plugin.Log.LogError("Quick stack or sort tripped up. The game carries on, "
                                    + "and this is only logged once. " + ex);
            }
        }
        finally
        {
            Timing.Add(ReadKeysTiming, tick);
        }
    }

    private static void WhyNoStack(Player player)
    {
        // This is true only when the server's rule is in force against a local setting that has
        // the option off, so the message can explain why it is on.
        bool onServer = Plugin.QuickStackOnlyWhenOpen != null
                        && Plugin.QuickStackOnlyWhenOpen.FollowsServer
                        && !Plugin.QuickStackOnlyWhenOpen.LocalValue;

        player.Message(MessageHud.MessageType.Center,
                       Loc.T(onServer ? "rest_stack_closed_server" : "rest_stack_closed"));

        // Logged only once per session; the on-screen message still shows on every press.
        if (!_toldNoStack)
        {
            _toldNoStack = true;
            Plugin.Log.LogInfo("The quick-stack key was pressed with no bag or chest open and "
                + "Quick-stack only with a bag or chest open is on"
                + (onServer
                    ? " on the server, which controls player options, so the server's value wins over your own off."
                    : ", so nothing was put away."));
        }
    }

    private static bool StackAllowedNow()
    {
        // When the option is missing or off, quick stack is always allowed.
        return Plugin.QuickStackOnlyWhenOpen == null || !Plugin.QuickStackOnlyWhenOpen.Value
             || InventoryGui.IsVisible();
    }

    /// <summary>True when nothing else is reading the keyboard.</summary>
    internal static bool KeysFree()
    {
        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return false;
        }

        if (KeyActions.Typing() || CraftSearch.Typing)
        {
            return false;
        }

        if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
        {
            return false;
        }

        return TextViewer.instance == null || !TextViewer.instance.IsVisible();
    }

    /// <summary>An item the player decided to keep: equipped, a favourite, a quest item, on the
    /// hotbar unless that is included, or one sitting in an equipment or reserved slot.</summary>
    internal static bool Stays(Inventory inventory, ItemDrop.ItemData item, bool hotbarToo)
    {
        if (item?.m_shared == null || item.m_equipped || item.m_shared.m_questItem
            || Favourites.Is(item) || SupporterLegendaries.Is(item))
        {
            return true;
        }

        // Row 0 is the hotbar, and it stays unless hotbar items are included.
        if (!hotbarToo && item.m_gridPos.y == 0)
        {
            return true;
        }

        Player player = Player.m_localPlayer;
        if (player != null && player.IsItemEquiped(item))
        {
            return true;
        }

        // Worn equipment never comes along, and neither does anything parked on the rows a grid
        // mod keeps back for its own slots.
        return EquipmentSlots.InSlots(inventory, item) || ForeignSlots.Owns(inventory, item);
    }

    /// <summary>The chest the player has open, when they are not a guest at it and it is neither
    /// a tombstone nor a creature's pack.</summary>
    internal static Container OwnOpenChest()
    {
        Container container = OpenContainer != null && InventoryGui.instance != null
                              && InventoryGui.IsVisible()
            ? OpenContainer(InventoryGui.instance)
            : null;

        if (container == null || container.GetInventory() == null || SharedChests.IsGuest(container)
            || container.GetComponent<TombStone>() != null || container.GetComponent<Character>() != null)
        {
            return null;
        }

        return container;
    }

    /// <summary>The chest the player has open right now, whoever owns it.</summary>
    internal static Container OpenChest()
    {
        return OpenContainer != null && InventoryGui.instance != null && InventoryGui.IsVisible()
            ? OpenContainer(InventoryGui.instance)
            : null;
    }

    internal static void QuickStack(Player player)
    {
        Inventory playerInventory = player.GetInventory();

        // A bag another mod holds for its own slots is left as it is.
        if (ForeignSlots.Held(player, playerInventory))
        {
            return;
        }

        List<Container> chests = new List<Container>(Nearby.Containers(player.transform.position,
                                                                       Plugin.QuickStackRange.Value));

        // The chest open right now joins first, even when it is out of range.
        Container open = OwnOpenChest();
        // The open chest goes first so it gets the first chance at every stack, and it still joins
        // when Nearby leaves it out by range.
        if (open != null && !chests.Contains(open))
        {
            chests.Insert(0, open);
        }

        bool hotbar = Plugin.QuickStackHotbar != null && Plugin.QuickStackHotbar.Value;
        // The value is captured before the run begins; during a quiet run remote chests are
        // skipped and not asked.
        bool wasQuiet = Quietly;

        SayHeldRows(player, playerInventory);
        QuickStackAsk.Run run = QuickStackAsk.Begin(player, chests, hotbar);
        run.Quiet = wasQuiet;

        HashSet<Container> joining = new HashSet<Container>();
        foreach (Container chest in chests)
        {
            // A chest someone is using elsewhere is skipped, but the chest the player has open
            // always stays.
            if (chest == null || chest.GetInventory() == null
                || (chest != open && SharedChests.InUseAnywhere(chest)))
            {
                continue;
            }

            // Remote chests are never filled here directly; they are asked, and the answer is
            // handled later by the QuickStackAsk run.
            if (chest != open && QuickStackAsk.Remote(chest))
            {
                if (!wasQuiet)
                {
                    QuickStackAsk.Ask(chest, run);
                }
                continue;
            }

            joining.Add(chest);
        }

        // Each joined chest takes what already matches its contents.
        foreach (Container chest in chests)
        {
            if (!joining.Contains(chest))
            {
                continue;
            }

            StackHolding(run, chest);
        }

        // Anything still on you then goes to its home, when that home joined this run.
        StackHomes(run, joining);
        QuickStackAsk.Settle(run);
    }

    /// <summary>Says how far down the backpack the stacks that quick stack leaves in reserved rows
    /// reach, once each time the answer changes.</summary>
    private static void SayHeldRows(Player player, Inventory inventory)
    {
        try
        {
            int panel = EquipmentSlots.SlotRowsFrom(inventory);
            int foreign = ForeignSlots.Guarding(inventory) ? ForeignSlots.Bag(inventory) : -1;

            int panels = 0;
            int others = 0;
            int deepest = -1;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null)
                {
                    continue;
                }

                if (EquipmentSlots.InSlots(inventory, item))
                {
                    ++panels;
                }
                else if (ForeignSlots.Owns(inventory, item))
                {
                    ++others;
                }
                else
                {
                    continue;
                }

                // Despite its name, deepest keeps the smallest row index among the held items.
                if (deepest < 0 || item.m_gridPos.y < deepest)
                {
                    deepest = item.m_gridPos.y;
                }
            }

            if (panels + others == 0)
            {
                return;
            }

            // The summary is only written again when this key changes, so pressing the key over
            // and over does not flood the log.
            string said = panel + "/" + foreign + "/" + panels + "/" + others + "/" + deepest + "/"
                          + inventory.GetHeight();
            if (said == _heldSaid)
            {
                return;
            }
            _heldSaid = said;

            Plugin.Detail("Quick stack leaves " + panels + " stack(s) in the equipment panel rows, "
                          + "which start at row " + panel + ", and " + others + " in rows "
                          + (ForeignSlots.Mod ?? "another slots mod") + " keeps, which start at row "
                          + foreign + ". The highest of them sits in row " + deepest
                          + ", counting the hotbar as row 0. " + BagRows.Seen(player) + ".");
        }
        catch (Exception ex)
        {
            // A failure stores its message as the key, so the same failure is not retried and
            // logged each time.
            _heldSaid = ex.Message;
        }
    }

    /// <summary>Puts away, into the one chest, every stack in the bag whose item the chest already
    /// holds by name.</summary>
    internal static void StackHolding(QuickStackAsk.Run run, Container chest)
    {
        Inventory playerInventory = run.Player.GetInventory();
        Inventory chestInventory = chest?.GetInventory();
        if (playerInventory == null || chestInventory == null)
        {
            return;
        }

        // ToList copies the items because Put removes them from the inventory during the loop.
        foreach (ItemDrop.ItemData item in playerInventory.GetAllItems().ToList())
        {
            if (Stays(playerInventory, item, run.Hotbar) || !chestInventory.ContainsItemByName(item.m_shared.m_name))
            {
                continue;
            }

            // Ownership is taken before each Put so that writing to the chest happens on the
            // owning client.
            ClaimOwnership(chest);
            run.Note(chest, item.m_shared.m_name, Put(chestInventory, playerInventory, item));
        }
    }

    /// <summary>Puts each remaining stack into its home chest - the routed one, else the one
    /// named for it, else a related one when neighbours are on - as long as that chest joined
    /// this run.</summary>
    internal static void StackHomes(QuickStackAsk.Run run, HashSet<Container> into)
    {
        Inventory inventory = run.Player.GetInventory();
        if (inventory == null)
        {
            return;
        }

        // Copied for the same reason: Put removes items while the loop runs.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (Stays(inventory, item, run.Hotbar))
            {
                continue;
            }

            Container home = StorageRoutes.HomeFor(item, run.Chests);

            if (home == null)
            {
                home = StorageRoutes.NamedHome(item, run.Chests);
            }

            if (home == null && StorageRoutes.NeighboursOn)
            {
                home = StorageRoutes.Related(item, run.Chests);
            }

            // A home chest that was not joined in this run, such as a remote or busy one, is never
            // written to.
            if (home == null || !into.Contains(home))
            {
                continue;
            }

            ClaimOwnership(home);
            run.Note(home, item.m_shared.m_name, Put(home.GetInventory(), inventory, item));
        }
    }

    /// <summary>Moves as much of an item as the chest has room for and returns how many moved.
    /// Used by quick stack and sort alike.</summary>
    internal static int Put(Inventory into, Inventory from, ItemDrop.ItemData item)
    {
        int roomFor = Room(into, item);

        int amount = Mathf.Min(item.m_stack, roomFor);
        if (amount <= 0)
        {
            return 0;
        }

        // The moved part is a clone with the moved count and not marked as equipped, so an
        // equipped flag never ends up on an item inside the chest.
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = amount;
        part.m_equipped = false;

        // When the chest refuses the item, nothing is removed from the bag and 0 is returned.
        if (!into.AddItem(part))
        {
            return 0;
        }

        // The whole stack goes when it all fits, otherwise only the moved amount is taken off it.
        if (amount >= item.m_stack)
        {
            from.RemoveItem(item);
        }
        else
        {
            from.RemoveItem(item, amount);
        }

        return amount;
    }

    /// <summary>The most of an item a chest can take: what is already there and stacks with it, plus
    /// its spare slots times the stack size - and none at all for a container that refuses the
    /// item.</summary>
    internal static int Room(Inventory into, ItemDrop.ItemData item)
    {
        if (FoodBarrels.Refuses(into, item))
        {
            return 0;
        }

        int stack = item.m_shared.m_maxStackSize;

        // Items that do not stack need one empty slot each, so room is simply the count of empty
        // slots.
        if (stack <= 1)
        {
            return into.GetEmptySlots();
        }

        // Example: with 2 empty slots, a stack size of 50 and a matching stack of 35 already
        // there, room is 2 * 50 + 15 = 115. Existing stacks add only when name, quality and world
        // level all match.
        int room = into.GetEmptySlots() * stack;
        foreach (ItemDrop.ItemData existing in into.GetAllItems())
        {
            if (existing?.m_shared != null && existing.m_shared.m_name == item.m_shared.m_name
                                          && existing.m_quality == item.m_quality
                                          && existing.m_worldLevel == item.m_worldLevel)
            {
                // Max keeps an over-full stack from taking room away.
                room += Mathf.Max(0, stack - existing.m_stack);
            }
        }

        return room;
    }

    /// <summary>Takes ownership of the chest when someone else owns it, then has its inventory
    /// read back from the world right away.</summary>
    internal static void ClaimOwnership(Container chest)
    {
        // Nothing happens when the view is gone, not valid, or already owned by this client.
        ZNetView view = chest.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.IsOwner())
        {
            return;
        }

        view.ClaimOwnership();

        if (SharedChests.RefreshFromWorld != null)
        {
            SharedChests.RefreshFromWorld(chest);
        }
    }

    /// <summary>Sorts the chest the player has open, or else their own bag, left to right.</summary>
    internal static void Sort(Player player)
    {
        Container open = OpenContainer != null && InventoryGui.instance != null
                         && InventoryGui.IsVisible()
            ? OpenContainer(InventoryGui.instance)
            : null;

        if (open != null)
        {
            // A guest does not rewrite someone else's chest; the sort is asked of the chest's side
            // instead.
            if (SharedChests.IsGuest(open))
            {
                SharedChests.AskForSort(open);
                player.Message(MessageHud.MessageType.Center,
                               Loc.T("rest_sort_asked"));
                return;
            }

            // Ownership is claimed before the sort so the rewritten grid belongs to this client.
            ClaimOwnership(open);

            SortInventory(open.GetInventory(), 0);
            player.Message(MessageHud.MessageType.Center, Loc.T("rest_sort_chest"));
            return;
        }

        // Sorting rewrites the player's own bag, so one a grid mod keeps for its slots is left
        // alone.
        if (ForeignSlots.Held(player, player.GetInventory()))
        {
            return;
        }

        // Row 0 is the hotbar, so sorting the bag starts at row 1 and leaves the hotbar as it is;
        // a chest is sorted from row 0.
        SortInventory(player.GetInventory(), 1);
        player.Message(MessageHud.MessageType.Center, Loc.T("rest_sort_bag"));
    }

    /// <summary>Merges stacks of the same item, then puts the contents in order, left to right and
    /// top to bottom, from the first row up to the rows an equipment panel or another slots mod
    /// keeps. Items held in place keep their cells.</summary>
    internal static void SortInventory(Inventory inventory, int firstRow)
    {
        if (inventory == null)
        {
            return;
        }

        // A negative value means there are no panel rows, so the sorted area runs to the bottom of
        // the grid.
        int stop = EquipmentSlots.SlotRowsFrom(inventory);
        if (stop < 0)
        {
            stop = int.MaxValue;
        }

        // The rows another mod keeps back for its own slots never come forward either.
        int foreign = ForeignSlots.Bag(inventory);
        // A negative answer from ForeignSlots.Bag stops the sort without moving anything, unlike
        // the panel value above, which only means no limit.
        if (foreign < 0)
        {
            return;
        }

        if (foreign < stop)
        {
            stop = foreign;
        }

        // Worn, equipped, favourite and reserved items are left where they are.
        List<ItemDrop.ItemData> items = inventory.GetAllItems()
            .Where(i => i?.m_shared != null && i.m_gridPos.y >= firstRow && i.m_gridPos.y < stop
                        && !Held(inventory, i)).ToList();

        // A held item keeps the cell it is in.
        HashSet<(int x, int y)> slotted = new HashSet<(int, int)>(
            inventory.GetAllItems().Where(i => i?.m_shared != null && i.m_gridPos.y >= firstRow
                                               && i.m_gridPos.y < stop && Held(inventory, i))
                .Select(i => (i.m_gridPos.x, i.m_gridPos.y)));

        // Stacks of the same item, quality, world level and variant without custom data are
        // merged before ordering, so the sort uses the merged totals.
        foreach (IGrouping<(string name, int quality, int level, int variant), ItemDrop.ItemData> group in
                 items.Where(i => i.m_shared.m_maxStackSize > 1
                                  && (i.m_customData == null || i.m_customData.Count == 0))
                     .GroupBy(i => (i.m_shared.m_name, i.m_quality, i.m_worldLevel, i.m_variant))
                     .ToList())
        {
            List<ItemDrop.ItemData> stacks = group.ToList();
            if (stacks.Count < 2)
            {
                continue;
            }

            int total = stacks.Sum(i => i.m_stack);
            int max = stacks[0].m_shared.m_maxStackSize;
            foreach (ItemDrop.ItemData stack in stacks)
            {
                // Pours the group's total into its stacks in order, each filled up to max.
                // Example: max 50 and stacks of 30, 40 and 10 make a total of 80, which becomes
                // 50, 30, 0; the emptied stack is then removed.
                total -= stack.m_stack = Mathf.Min(max, total);
            }
            // The list is copied first because RemoveItem and items.Remove change collections
            // while they are being walked.
            foreach (ItemDrop.ItemData stack in stacks.Where(i => i.m_stack <= 0).ToList())
            {
                inventory.RemoveItem(stack);
                items.Remove(stack);
            }
        }

        // Compare and FoodValue read _sortBy, so it has to be set before items.Sort runs.
        _sortBy = Plugin.SortBy?.Value ?? "Type";

        items.Sort(Compare);

        int width = inventory.GetWidth();
        int cell = 0;
        foreach (ItemDrop.ItemData item in items)
        {
            // Cells held by items that stay in place are skipped, so a moved item never lands on
            // top of one. A cell number turns into a grid position as x = cell % width and y =
            // firstRow + cell / width; with width 8 and firstRow 1, cell 10 is (2, 2).
            while (slotted.Contains((cell % width, firstRow + cell / width)))
            {
                ++cell;
            }

            item.m_gridPos = new Vector2i(cell % width, firstRow + cell / width);
            ++cell;
        }

        // Called with the same arguments as Touch so the panel redraws after stacks and cells have
        // been changed in place.
        InventoryChanged?.Invoke(inventory, new object[] { false, false });
    }

    /// <summary>Whether an item stays in place when sorting: a favourite, one in an equipment
    /// panel's rows or another slots mod's rows, or one the local player has equipped.</summary>
    private static bool Held(Inventory inventory, ItemDrop.ItemData item)
    {
        if (Favourites.Is(item)
            || ForeignSlots.Owns(inventory, item) || EquipmentSlots.InSlots(inventory, item))
        {
            return true;
        }

        Player player = Player.m_localPlayer;
        return player != null && player.GetInventory() == inventory
               && (item.m_equipped || player.IsItemEquiped(item));
    }

    private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        int result = 0;
        switch (_sortBy)
        {
            case "Weight":
                // Weight, rarity and value put the highest first, because b is compared to a.
                result = b.m_shared.m_weight.CompareTo(a.m_shared.m_weight);
                break;
            case "Rarity":
                result = LootRarity.TierOf(b).CompareTo(LootRarity.TierOf(a));
                break;
            case "Name":
                result = string.CompareOrdinal(Localized(a), Localized(b));
                break;
            case "Value":
                result = b.m_shared.m_value.CompareTo(a.m_shared.m_value);
                break;
            case "Food health":
            case "Food stamina":
            case "Food duration":
                // Food orders also group by kind first, and among foods the highest chosen value
                // comes first.
                result = FoodOrder(a, b);
                break;
        }

        if (result != 0)
        {
            return result;
        }

        result = Kind(a).CompareTo(Kind(b));
        if (result != 0)
        {
            return result;
        }

        int byName = string.CompareOrdinal(Localized(a), Localized(b));
        if (byName != 0)
        {
            return byName;
        }

        // The last tiebreaks are higher quality and then the larger stack first.
        result = b.m_quality.CompareTo(a.m_quality);
        return result != 0 ? result : b.m_stack.CompareTo(a.m_stack);
    }

    /// <summary>Whether an item is food - something that restores health, stamina or eitr.</summary>
    private static bool IsFood(ItemDrop.ItemData item)
    {
        return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f
                                         || item.m_shared.m_foodEitr > 0f;
    }

    /// <summary>An item's value for whichever food number is being sorted by; the fallback is
    /// the duration.</summary>
    private static float FoodValue(ItemDrop.ItemData item)
    {
        return _sortBy switch
        {
            "Food health" => item.m_shared.m_food,
            "Food stamina" => item.m_shared.m_foodStamina,
            _ => item.m_shared.m_foodBurnTime
        };
    }

    /// <summary>Orders by kind first; between two foods, the higher value of the chosen food
    /// number comes first.</summary>
    private static int FoodOrder(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        int kind = Kind(a).CompareTo(Kind(b));
        // When either item is not food, only kind is compared, so a non-food of the same kind ties
        // and falls through to the shared tiebreaks.
        if (kind != 0 || !IsFood(a) || !IsFood(b))
        {
            return kind;
        }

        return FoodValue(b).CompareTo(FoodValue(a));
    }

    private static string Localized(ItemDrop.ItemData item)
    {
        // Without a Localization instance, names are compared as their raw tokens.
        return Localization.instance != null
            ? Localization.instance.Localize(item.m_shared.m_name)
            : item.m_shared.m_name;
    }

    private static int Kind(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return 0;
            case ItemDrop.ItemData.ItemType.Shield:
                return 1;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                return 2;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return 3;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                return 4;
            case ItemDrop.ItemData.ItemType.Consumable:
                return 5;
            case ItemDrop.ItemData.ItemType.Material:
                return 6;
            case ItemDrop.ItemData.ItemType.Trophy:
                return 7;
            // Any item type not listed here sorts last.
            default:
                return 8;
        }
    }
}
