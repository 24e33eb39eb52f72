/*
 * Decides which gear a companion wears. Each companion's ZDO stores a mode (Auto or AsGiven) and
 * an unarmed state. Give moves one item from the player, or from a container, onto the companion
 * as a copy tagged "MP_Given", and hands back whatever given gear it displaces. Take returns a
 * given item, and Keep runs each cycle to wear the best given item per slot and stow the rest in
 * the bag. StripWeapons and FilterDefaults enforce the unarmed state 3 on live inventory and on
 * spawn defaults. The player-facing methods return a localization key on refusal and null on
 * success; Give and Take then force the mode to AsGiven and save what is worn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class CompanionLoadout
    {
        /// <summary>
        /// None (-1) is what SlotOf returns for items that go in no slot; SlotName turns the other
        /// names into "lout_slot_" keys.
        /// </summary>
        internal enum Slot
        {
            None = -1,
            Helmet = 0,
            Chest = 1,
            Legs = 2,
            Cape = 3,
            Utility = 4,
            Right = 5,
            Left = 6,
            Ranged = 7
        }

        internal static readonly Slot[] Slots =
        {
            Slot.Right, Slot.Left, Slot.Ranged, Slot.Helmet, Slot.Chest, Slot.Legs, Slot.Cape, Slot.Utility
        };

        internal const string ModeKey = "MP_Loadout";
        internal const int Auto = 0;
        internal const int AsGiven = 1;

        internal static bool On => Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;

        /// <summary>
        /// Returns Auto when the feature is off or there is no ZDO. Otherwise it returns AsGiven if
        /// the stored key is AsGiven or the prefs have AutoGear off. For example, a stored 0 with
        /// AutoGear false still yields AsGiven.
        /// </summary>
        internal static int Mode(ZDO zdo)
        {
            if (!On || zdo == null) return Auto;
            if (zdo.GetInt(ModeKey) != AsGiven && CompanionPrefs.Of(zdo).AutoGear) return Auto;
            return AsGiven;
        }

        internal static int Mode(Component body)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            return Mode(view != null && view.IsValid() ? view.GetZDO() : null);
        }

        internal static bool Manual(Component body) => Mode(body) == AsGiven;

        internal static bool NoWeapons(Component body) =>
            CompanionUnarm.State(body) == 3;

        /// <summary>
        /// Every weapon type maps to Ranged or Right, so melee weapons never land in Left. Shields
        /// and torches both map to Left.
        /// </summary>
        internal static Slot SlotOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return Slot.None;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (CompanionCombat.IsWeapon(type)) return CompanionCombat.IsRangedWeapon(item) ? Slot.Ranged : Slot.Right;
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return Slot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return Slot.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return Slot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return Slot.Cape;
                case ItemDrop.ItemData.ItemType.Utility: return Slot.Utility;
                case ItemDrop.ItemData.ItemType.Shield: return Slot.Left;
                case ItemDrop.ItemData.ItemType.Torch: return Slot.Left;
                default: return Slot.None;
            }
        }

        internal static bool IsHand(Slot slot) => slot == Slot.Right || slot == Slot.Left || slot == Slot.Ranged;

        /// <summary>
        /// Bows count as two-handed here, so a bow in Right also clears the Left slot in Give and
        /// Keep.
        /// </summary>
        internal static bool TwoHanded(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default: return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
            }
        }

        /// <summary>
        /// An item fits only if it has a slot, is not creature-only and has an icon.
        /// </summary>
        internal static bool Fits(ItemDrop.ItemData item) =>
            SlotOf(item) != Slot.None && !CompanionCombat.IsCreatureOnly(item) && CompanionCombat.HasIcon(item);

        /// <summary>
        /// Looks only at given items in the slot. It prefers an equipped one and otherwise keeps
        /// the first one found in inventory order.
        /// </summary>
        internal static ItemDrop.ItemData Worn(Humanoid humanoid, Slot slot)
        {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null) return null;
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!CompanionGear.IsGiven(item) || SlotOf(item) != slot) continue;
                if (best == null || (item.m_equipped && !best.m_equipped)) best = item;
            }
            return best;
        }

        /// <summary>
        /// Finds the companion's own equipped item for the slot, skipping given items and quivers;
        /// Take uses it to tell "its own" from "empty".
        /// </summary>
        internal static ItemDrop.ItemData Own(Humanoid humanoid, Slot slot)
        {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null) return null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped || CompanionGear.IsGiven(item) ||
                    CompanionCombat.IsQuiver(item)) continue;
                if (SlotOf(item) == slot) return item;
            }
            return null;
        }

        /// <summary>
        /// Any mode other than AsGiven is stored as Auto, and the ZDO is written only when the
        /// value changes.
        /// </summary>
        internal static void SetMode(ZNetView view, int mode)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            int next = mode == AsGiven ? AsGiven : Auto;
            if (zdo.GetInt(ModeKey) != next) zdo.Set(ModeKey, next);
        }

        /// <summary>
        /// The unarmed state is written before the bag and behaviour checks, so the flag sticks
        /// even when the gear can't be moved yet.
        /// </summary>
        internal static void SetWeapons(ZNetView view, Container bag, Humanoid humanoid, bool none)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            int next = none ? 3 : 0;
            view.GetZDO().Set("MP_CompanionUnarmed", next);

            CompanionBehaviour behaviour = humanoid != null ? humanoid.GetComponent<CompanionBehaviour>() : null;
            if (bag == null || humanoid == null || SharedChests.InUseAnywhere(bag)) return;
            if (behaviour == null || !behaviour.InCharge) return;

            // Turning weapons off hands things back through CompanionUnarm and strips hand items;
            // both cases then resync and save the worn gear.
            if (none)
            {
                CompanionUnarm.HandBack(bag, humanoid, next);
                StripWeapons(humanoid);
            }
            CompanionGear.SyncGear(bag, humanoid);
            CompanionGear.SaveWorn(view, humanoid);
        }

        /// <summary>
        /// Checks run in order: the item is still in the source, the chest is free, the item fits,
        /// the companion is idle and in charge, and weapons are allowed for hand slots. The first
        /// failure returns its key and nothing is moved.
        /// </summary>
        internal static string Give(Player player, Humanoid humanoid, ItemDrop.ItemData item, Container from = null)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            Inventory theirs = humanoid != null ? humanoid.GetInventory() : null;
            ZNetView view = humanoid != null ? humanoid.GetComponent<ZNetView>() : null;
            Inventory pack = from != null ? from.GetInventory() : inventory;
            if (inventory == null || pack == null || theirs == null || view == null || !view.IsValid() ||
                !view.IsOwner() || item == null || !pack.ContainsItem(item))
                return "lout_lost_track";
            if (from != null && (SharedChests.InUseAnywhere(from) || !Nearby.OwnForWrite(from)))
                return "stew_chest_busy";
            Slot slot = SlotOf(item);
            if (slot == Slot.None || !Fits(item)) return "lout_cannot_wear";

            CompanionBehaviour behaviour = humanoid.GetComponent<CompanionBehaviour>();
            if (humanoid.InAttack() || humanoid.IsDead() || behaviour == null || !behaviour.InCharge)
                return "lout_busy";
            if (IsHand(slot) && NoWeapons(humanoid)) return "lout_weapons_off";

            // Gathers the given gear that has to come off. That is the current item in the slot,
            // plus the off-hand for a two-handed main hand, plus a two-handed main hand when the
            // item goes in Left.
            List<ItemDrop.ItemData> returning = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData worn = Worn(humanoid, slot);
            if (worn != null) returning.Add(worn);
            if (slot == Slot.Right && TwoHanded(item))
            {
                ItemDrop.ItemData off = Worn(humanoid, Slot.Left);
                if (off != null) returning.Add(off);
            }
            if (slot == Slot.Left)
            {
                ItemDrop.ItemData right = Worn(humanoid, Slot.Right);
                if (right != null && TwoHanded(right)) returning.Add(right);
            }

            // Giving a single item from the player's own inventory frees one slot, which counts as
            // reserve. Example: 0 empty slots, 1 item returning and a stack of 1 gives 1 - 1 = 0,
            // which is not more than 0, so the give goes ahead.
            int room = inventory.GetEmptySlots();
            int reserve = from == null && item.m_stack <= 1 ? 1 : 0;
            if (returning.Count - reserve > room) return "lout_bag_full";

            // The companion gets a clone of one unit, unequipped and tagged "MP_Given"; the source
            // loses one from its stack or the whole item.
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            copy.m_customData["MP_Given"] = "1";
            // The item is unequipped before removal only when it comes from the player's own
            // inventory.
            if (from == null && item.m_equipped) player.UnequipItem(item, false);

            bool removed = item.m_stack > 1 ? pack.RemoveItem(item, 1) : pack.RemoveItem(item);
            if (!removed) return "lout_lost_track";

            // Displaced gear goes back first, which frees space on the companion before the copy
            // is added.
            foreach (ItemDrop.ItemData old in returning) ReturnTo(player, humanoid, old);
            // If the companion has no room, the removed unit is restored as a plain copy to the
            // source, then to the player, and is otherwise dropped above the player.
            if (!theirs.AddItem(copy))
            {
                ItemDrop.ItemData plain = CompanionGear.Plain(copy);
                plain.m_equipped = false;
                if (!pack.AddItem(plain) && !inventory.AddItem(plain))
                    ItemDrop.DropItem(plain, plain.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                return "lout_no_room_on_it";
            }
            if (CompanionCombat.IsWeapon(copy.m_shared.m_itemType))
                CompanionCombat.MakeUsable(humanoid, copy, CompanionCombat.NativeWeapons(humanoid));

            // A ranged item is worn at once only if no given right-hand weapon exists. Two-handed
            // melee also clears the companion's own hand items.
            bool ranged = slot == Slot.Ranged;
            ClearOwn(humanoid, slot, !ranged && TwoHanded(copy));
            if (!ranged || Worn(humanoid, Slot.Right) == null) humanoid.EquipItem(copy, false);

            SetMode(view, AsGiven);
            CompanionGear.SaveWorn(view, humanoid);
            return null;
        }

        /// <summary>
        /// The player needs at least one empty slot, but ReturnTo would still drop the item if
        /// adding it failed.
        /// </summary>
        internal static string Take(Player player, Humanoid humanoid, Slot slot)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            ZNetView view = humanoid != null ? humanoid.GetComponent<ZNetView>() : null;
            if (inventory == null || view == null || !view.IsValid() || !view.IsOwner()) return "lout_lost_track";

            CompanionBehaviour behaviour = humanoid.GetComponent<CompanionBehaviour>();
            if (humanoid.InAttack() || humanoid.IsDead() || behaviour == null || !behaviour.InCharge)
                return "lout_busy";

            ItemDrop.ItemData worn = Worn(humanoid, slot);
            // An empty given slot reports "its own" when the companion's own item is equipped
            // there.
            if (worn == null) return Own(humanoid, slot) != null ? "lout_its_own" : "lout_slot_empty";
            if (inventory.GetEmptySlots() < 1) return "lout_bag_full";

            ReturnTo(player, humanoid, worn);
            SetMode(view, AsGiven);
            CompanionGear.SaveWorn(view, humanoid);
            return null;
        }

        /// <summary>Hands <paramref name="worn"/> back to the player, or drops it at their feet.</summary>
        private static void ReturnTo(Player player, Humanoid humanoid, ItemDrop.ItemData worn)
        {
            Inventory theirs = humanoid.GetInventory();
            if (worn.m_equipped) humanoid.UnequipItem(worn, false);
            theirs.RemoveItem(worn);

            // A plain copy of the item is what reaches the player's inventory, or is dropped above
            // the player.
            ItemDrop.ItemData plain = CompanionGear.Plain(worn);
            plain.m_equipped = false;
            if (!player.GetInventory().AddItem(plain))
                ItemDrop.DropItem(plain, plain.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
        }

        /// <summary>Her own gear in that slot steps aside - given gear comes first.</summary>
        private static void ClearOwn(Humanoid humanoid, Slot slot, bool bothHands)
        {
            Inventory inventory = humanoid.GetInventory();
            // Iterates a snapshot because kit items are removed inside the loop. Non-kit items are
            // only unequipped and stay in inventory.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (item == null || CompanionGear.IsGiven(item) || CompanionCombat.IsQuiver(item)) continue;
                Slot theirs = SlotOf(item);
                if (theirs != slot && !(bothHands && IsHand(theirs))) continue;
                if (item.m_equipped) humanoid.UnequipItem(item, false);
                if (CompanionGear.IsKit(item)) inventory.RemoveItem(item);
            }
        }

        /// <summary>The cycle's gear step: her given gear is worn instead of her own; extras go to the bag.</summary>
        internal static void Keep(Container bag, Humanoid humanoid)
        {
            Inventory pack = bag != null ? bag.GetInventory() : null;
            Inventory theirs = humanoid != null ? humanoid.GetInventory() : null;
            if (pack == null || theirs == null || humanoid.InAttack()) return;

            // All kit items except quivers are removed before any given gear is chosen.
            foreach (ItemDrop.ItemData kit in theirs.GetAllItems().ToList())
            {
                if (kit == null || !CompanionGear.IsKit(kit) || CompanionCombat.IsQuiver(kit)) continue;
                if (kit.m_equipped) humanoid.UnequipItem(kit, false);
                theirs.RemoveItem(kit);
            }

            Dictionary<Slot, ItemDrop.ItemData> best = new Dictionary<Slot, ItemDrop.ItemData>();
            // Given items are ordered equipped first, then by CompanionGear.Rank. The first item
            // per slot wins and later ones are stowed in the bag.
            IEnumerable<ItemDrop.ItemData> given = theirs.GetAllItems().Where(CompanionGear.IsGiven)
                .OrderByDescending(i => i.m_equipped).ThenByDescending(CompanionGear.Rank);
            foreach (ItemDrop.ItemData item in given.ToList())
            {
                Slot slot = SlotOf(item);
                if (slot == Slot.None) continue;
                if (!best.ContainsKey(slot)) best[slot] = item; else Stow(pack, humanoid, item);
            }

            // A two-handed main hand sends the chosen off-hand item to the bag.
            if (best.TryGetValue(Slot.Right, out ItemDrop.ItemData main) && TwoHanded(main) &&
                best.TryGetValue(Slot.Left, out ItemDrop.ItemData off))
            {
                Stow(pack, humanoid, off);
                best.Remove(Slot.Left);
            }

            // While the MonsterAI has a target, hand slots are not re-equipped; armor still is.
            MonsterAI ai = humanoid.GetBaseAI() as MonsterAI;
            bool fighting = ai != null && ai.GetTargetCreature() != null;
            bool hasRight = best.ContainsKey(Slot.Right);
            foreach (KeyValuePair<Slot, ItemDrop.ItemData> pick in best)
            {
                if (pick.Value.m_equipped) continue;
                if (IsHand(pick.Key) && fighting) continue;
                // Ranged stays unequipped whenever a right-hand pick exists, matching Give.
                if (pick.Key == Slot.Ranged && hasRight) continue;
                humanoid.EquipItem(pick.Value, false);
            }
        }

        /// <summary>
        /// The bag receives a plain copy, or it is dropped at the companion. The given original is
        /// then removed from the companion.
        /// </summary>
        private static void Stow(Inventory pack, Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (item.m_equipped) humanoid.UnequipItem(item, false);
            ItemDrop.ItemData plain = CompanionGear.Plain(item);
            plain.m_equipped = false;
            if (!pack.AddItem(plain)) CompanionGear.Drop(plain, humanoid.transform.position);
            humanoid.GetInventory().RemoveItem(item);
        }

        /// <summary>
        /// Removes every non-given hand item, remembering native ones through
        /// CompanionCombat.RememberNative before removal. Afterwards every quiver is removed, given
        /// or not.
        /// </summary>
        internal static void StripWeapons(Humanoid humanoid)
        {
            Inventory inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null || humanoid.InAttack()) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (item?.m_shared == null || CompanionGear.IsGiven(item) || !IsHand(SlotOf(item))) continue;
                if (item.m_equipped) humanoid.UnequipItem(item, false);
                if (CompanionCombat.IsNative(item) || CompanionCombat.IsNativePrefab(item))
                    CompanionCombat.RememberNative(humanoid, item);
                inventory.RemoveItem(item);
            }
            foreach (ItemDrop.ItemData quiver in inventory.GetAllItems().Where(CompanionCombat.IsQuiver).ToList())
                inventory.RemoveItem(quiver);
        }

        /// <summary>
        /// This changes the prefab's default item lists and only acts in AsGiven mode or unarmed
        /// state 3. AsGiven keeps only native defaults, and the unarmed state drops hand-slot
        /// defaults.
        /// </summary>
        internal static void FilterDefaults(Humanoid humanoid, ZDO zdo)
        {
            if (humanoid == null || zdo == null || !On) return;
            bool given = Mode(zdo) == AsGiven;
            bool noWeapons = zdo.GetInt("MP_CompanionUnarmed", 0) == 3;
            if (!given && !noWeapons) return;

            List<GameObject> kept = new List<GameObject>();
            foreach (GameObject entry in humanoid.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData data = drop != null ? drop.m_itemData : null;
                if (data?.m_shared == null) continue;
                bool native = CompanionCombat.IsNative(data);
                if (given && !native) continue;
                if (noWeapons && IsHand(SlotOf(data))) continue;
                kept.Add(entry);
            }
            humanoid.m_defaultItems = kept.ToArray();

            // The unarmed state also empties every random weapon, shield, set and item list, so
            // none of them add gear.
            if (noWeapons)
            {
                humanoid.m_randomWeapon = new GameObject[0];
                humanoid.m_randomShield = new GameObject[0];
                humanoid.m_randomSets = new Humanoid.ItemSet[0];
                humanoid.m_randomItems = new Humanoid.RandomItem[0];
            }
        }

        /// <summary>
        /// Returns empty text when the feature is off, and in Auto mode with weapons allowed.
        /// </summary>
        internal static string HoverLine(ZDO zdo)
        {
            if (zdo == null || !On) return string.Empty;
            bool none = zdo.GetInt("MP_CompanionUnarmed", 0) == 3;
            bool given = Mode(zdo) == AsGiven;
            if (none) return Loc.T(given ? "lout_hover_given_none" : "lout_hover_none");
            return given ? Loc.T("lout_hover_given") : string.Empty;
        }

        /// <summary>
        /// Builds the key from the lower-cased enum name, for example Slot.Right gives
        /// "lout_slot_right".
        /// </summary>
        internal static string SlotName(Slot slot) => Loc.T("lout_slot_" + slot.ToString().ToLowerInvariant());
    }
}
