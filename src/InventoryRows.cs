using UnityEngine;

namespace CysaRa.Content
{
    // Settles the number of inventory rows: when a character is logged in, and after
    // anything in the inventory or the Extra inventory rows setting changes.
    internal static class InventoryRows
    {
        /// <summary>
        /// Stored in the character's custom data, so the base row count travels with the character.
        /// </summary>
        private const string Key = "MP_RowsBase";
        private const int Vanilla = 4;

        // The last state the work was done for, and until when it is trusted. While neither the
        // data nor the display has changed, there is nothing to do.
        private static float _next;
        /// <summary>
        /// Compared by reference, so a new Player object after a respawn or relog counts as a new
        /// character.
        /// </summary>
        private static Player _seenFor;
        private static int _state;
        private static float _stateUntil;
        /// <summary>
        /// Seconds a state that did not move is trusted before the work runs again anyway.
        /// </summary>
        private const float Recheck = 12f;

        private static int State(Player player, Inventory inventory)
        {
            int worn = Backpack.Rows(player);
            int h = player.GetInstanceID();
            // Each field is folded in with a multiply by 31. Overflow just wraps, since this is
            // only compared for equality and a collision at worst delays the work until the
            // recheck.
            h = h * 31 + worn;
            h = h * 31 + (worn > 0 ? Backpack.WornRow(player) : -1);
            // The settings, because what they say is what differs between runs of the game where
            // the character is the same.
            h = h * 31 + Plugin.ExtraInventoryRows.Value;
            h = h * 31 + BagRows.Most;
            h = h * 31 + BagRows.Haldor(player);
            h = h * 31 + EquipmentSlots.PanelRows(inventory.GetWidth());
            h = h * 31 + (ForeignSlots.Loaded ? 1 : 0);
            h = h * 31 + (EquipmentPanel.Down ? 1 : 0);
            // The rows the bag has, because something else may change them.
            h = h * 31 + inventory.GetHeight();
            h = h * 31 + EquipmentSlots.BaseRow(player);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null) continue;
                // Position and equipped flag are what moving or equipping an item changes. Item
                // kind and stack size are left out.
                h = h * 31 + item.m_gridPos.x * 97 + item.m_gridPos.y * 7
                    + (item.m_equipped ? 1 : 0);
            }
            return h;
        }

        // The row below the lowest item. What the bag comes down no further than.
        private static int Top(Player player, Inventory inventory)
        {
            int top = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items this add-on places in its own slots do not count, so they never hold rows
                // open.
                if (!EquipmentSlots.Ours(player, item)) top = Mathf.Max(top, item.m_gridPos.y + 1);
            }
            return top;
        }

        // Settles at once, without waiting out the second or the recheck.
        internal static void Now()
        {
            // Clearing both timers makes the Tick below pass both of its gates.
            _next = 0f;
            _stateUntil = 0f;
            Tick();
        }

        // Runs at most once a second, and does the work only when the state has changed or
        // the recheck has run out.
        internal static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            // Runs before the player checks, so it keeps ticking even with no player.
            ItemSafe.Tick();
            // No player yet, or no inventory screen: next tick it is settled again.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsDead() || Plugin.ExtraInventoryRows == null
                || InventoryGui.instance == null)
            {
                return;
            }
            Inventory inventory = localPlayer.GetInventory();
            if (inventory == null) return;
            int state = State(localPlayer, inventory);
            // Nothing this settles has changed since it was last checked, and the recheck
            // has not run out. Anything it acted on moves the state.
            if (state == _state && Time.time < _stateUntil) return;
            Work(localPlayer, inventory);
            // The state is read again after the work, because the work itself moves items and
            // rows.
            int after = State(localPlayer, inventory);
            // If the work changed the state, the recheck is zeroed so the next tick works again;
            // otherwise the state is trusted for the recheck period.
            _stateUntil = after == state ? Time.time + Recheck : 0f;
            _state = after;
        }

        private static void Work(Player localPlayer, Inventory inventory)
        {
            BagRows.Settle(localPlayer, inventory);
            // Logged once when this character comes in.
            if (_seenFor != localPlayer)
            {
                _seenFor = localPlayer;
                Plugin.Detail("Bag rows when this character came in: " + BagRows.Seen(localPlayer) + ".");
            }
            bool trinkets = EquipmentSlots.Arrange(localPlayer);
            SideUtility.Refresh(localPlayer);
            // When the trinket arrangement did anything, sizing waits for the next pass, which
            // sees the new layout.
            if (trinkets) return;
            // When another mod's slots are loaded or own rows, the row count is left to them.
            if (ForeignSlots.Loaded || ForeignSlots.OwnsRows(localPlayer, inventory)) return;

            // The setting is clamped, so a negative or oversized value counts as 0 or the most
            // allowed.
            int extra = Mathf.Clamp(Plugin.ExtraInventoryRows.Value, 0, EquipmentSlots.MostExtra);
            int pockets = BagRows.Pockets(localPlayer);
            int worn = Backpack.Rows(localPlayer);
            // With no extras, no stored base and no backpack rows owed, the game's own rows
            // stand.
            int base_ = 0;
            bool had = localPlayer.m_customData.TryGetValue(Key, out string stored)
                       && int.TryParse(stored, out base_);
            if (extra == 0 && !had && !Backpack.Owed(localPlayer, worn))
            {
                if (worn == 0
                    || inventory.GetHeight() >= Vanilla + pockets)
                {
                    Backpack.Settled(localPlayer, worn,
                        inventory.GetHeight() == Vanilla + pockets);
                    return;
                }
            }
            int vanilla, height;
            if (had)
            {
                // A stored base is held to between 1 and the game's 4 rows, and it is written back
                // when clamping changed it.
                int reduced = Mathf.Clamp(base_, 1, Vanilla);
                if (reduced != base_)
                {
                    base_ = reduced;
                    localPlayer.m_customData[Key] = base_.ToString();
                }
            }
            else
            {
                // The bag's own rows rather than the preferences: they are what taking the
                // extras back returns to.
                base_ = Mathf.Clamp(inventory.GetHeight(), 1, Vanilla);
                localPlayer.m_customData[Key] = base_.ToString();
            }

            // The rows the plan asks for.
            vanilla = BagRows.Plan(localPlayer, base_, extra, 0);

            // The rows the items reach.
            height = Top(localPlayer, inventory);
            // Items below the planned rows are tidied into them where they fit.
            if (height > vanilla && EquipmentSlots.Tidy(localPlayer, inventory, vanilla))
            {
                height = Top(localPlayer, inventory);
            }
            // Never fewer rows than the items reach, so nothing is left out of reach.
            int target = Mathf.Max(1, Mathf.Max(vanilla, height));
            // One warning for each planned count. Raising the setting later to, say, 6 rows warns
            // again, but ticking at 6 does not.
            if (target > vanilla && _warnedFor != vanilla)
            {
                _warnedFor = vanilla;
                // For example, with 5 rows planned and items on row 7, 2 rows are kept beyond the
                // plan.
                int kept = target - vanilla;
                localPlayer.Message(MessageHud.MessageType.TopLeft,
                    Backpack.Owed(localPlayer, worn)
                        ? Loc.T("backpack_rows_kept")
                        : Loc.Plural("rest_rows_keep", kept, target));
            }
            if (inventory.GetHeight() != target)
            {
                Plugin.Detail("Extra inventory rows sizes the bag from " + inventory.GetHeight()
                    + " to " + target + " rows: base " + base_ + ", Extra inventory rows " + extra
                    + ", pocket rows " + pockets + ", items reach row " + height + ", limit "
                    + BagRows.Most + ".");
                BagRows.Resize(localPlayer, target);
            }
            // Reports whether the bag came out at exactly the plan, that is, no rows were kept for
            // items.
            Backpack.Settled(localPlayer, worn, target == vanilla);
            // With no extras and nothing kept, the stored base is dropped, so the game's rows
            // stand again next time.
            if (extra == 0 && target == vanilla) localPlayer.m_customData.Remove(Key);
        }

        // The planned row count the player was last warned about. The player is not told a
        // second time for the same one.
        private static int _warnedFor = -1;
    }
}
