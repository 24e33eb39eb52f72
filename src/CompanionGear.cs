/*
 * Sets up a companion's pack as a container and decides what it wears from that pack. Items the
 * player gives are tagged with a custom-data marker. Those tagged pieces on the body are saved to
 * the ZDO as a base64 inventory and later matched back by prefab and quality. SyncGear works slot
 * by slot: EquipSlot picks the highest Rank item from the pack for each slot group, with weapons
 * first, then the off-hand, then each armour type. Every swapped-out piece goes back to the pack
 * as a Plain copy. Death, loot and forget paths drop or clear the pack and the tagged body pieces,
 * and the static LastHeld map holds the last logged loadout per creature instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

// The companion's pack, and the gear it chooses to wear from it.

namespace CysaRa.Content
{
    internal static class CompanionGear
    {
        /// <summary>
        /// Default pack size used by the one-argument AddBag, giving 5 × 3 = 15 slots.
        /// </summary>
        internal const int BagWidth = 5;
        internal const int BagHeight = 3;

        // Item types a companion can wear or hold.
        private static readonly ItemDrop.ItemData.ItemType[] Wearable =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Hands,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Torch
        };

        /// <summary>
        /// A linear scan of the Wearable list. Ammo, consumables and tools are not in it;
        /// IsKeptGear adds ammo and tools separately.
        /// </summary>
        internal static bool IsWearable(ItemDrop.ItemData.ItemType type)
        {
            return Array.IndexOf(Wearable, type) >= 0;
        }

        // ---- Shared pack shape ------------------------------------------------

        internal static void AddBag(GameObject prefab)
        {
            AddBag(prefab, BagWidth, BagHeight);
        }

        /// <summary>
        /// Reuses a Container already on the prefab, so calling this twice leaves one pack. Either
        /// way it overwrites the name, size and flags, and replaces the close effects with an empty
        /// list.
        /// </summary>
        internal static void AddBag(GameObject prefab, int width, int height)
        {
            Container bag = prefab.GetComponent<Container>();
            if (bag == null)
            {
                bag = prefab.AddComponent<Container>();
            }

            bag.m_name = Loc.Token("compa_role_companion");
            bag.m_width = width;
            bag.m_height = height;
            bag.m_checkGuardStone = false;
            bag.m_autoDestroyEmpty = false;
            bag.m_closeEffects = new EffectList();
        }

        // Items lying outside the grid are put back into it; whatever does not fit is dropped
        // on the ground. Only the owner repairs the bag.
        internal static bool ValidateGrid(Container bag)
        {
            // Returns true when there is nothing to repair or the bag is not this client's to
            // repair. Returns false only after it has rebuilt the grid.
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            ZNetView nview = bag.GetComponent<ZNetView>();
            if (nview == null || nview.IsValid() == false || nview.IsOwner() == false)
            {
                return true;
            }

            int width = inventory.GetWidth();
            int height = inventory.GetHeight();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // All() is true for an empty list, so an empty bag passes. A null entry fails the
            // check, which forces a rebuild that discards it.
            if (items.All(i => i != null && i.m_gridPos.x >= 0 && i.m_gridPos.x < width && i.m_gridPos.y >= 0 && i.m_gridPos.y < height))
            {
                return true;
            }

            // The non-null items are copied out before RemoveAll, so clearing the inventory does
            // not lose them.
            List<ItemDrop.ItemData> saved = new List<ItemDrop.ItemData>(items.Where(i => i != null));
            inventory.RemoveAll();

            int replaced = 0;
            List<ItemDrop.ItemData> overflow = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in saved)
            {
                // The position is reset so no out-of-range coordinate carries over into AddItem.
                // For example, with a 5×3 bag and 17 unstackable items, 15 are re-added and 2 end
                // up in overflow.
                item.m_gridPos = new Vector2i(0, 0);
                if (inventory.AddItem(item))
                {
                    ++replaced;
                }
                else
                {
                    overflow.Add(item);
                }
            }

            foreach (ItemDrop.ItemData item in overflow)
            {
                // Each piece that did not fit is scattered near the bag by Drop.
                Drop(item, bag.transform.position);
            }

            Plugin.Log.LogWarning("Repaired companion bag: " + replaced.ToString() + " items placed back in the grid, " + overflow.Count.ToString() + " dropped on the ground because they did not fit");
            return false;
        }

        // ---- Gear -------------------------------------------------------------

        // A piece you gave the companion carries the given marker.
        internal static bool IsGiven(ItemDrop.ItemData item)
        {
            // Only the presence of the key counts, not its value. A null item or missing custom
            // data gives false.
            return item?.m_customData != null && item.m_customData.ContainsKey(GivenKey);
        }

        // Kit: anything on it that was neither given nor is the creature's own.
        internal static bool IsKit(ItemDrop.ItemData item)
        {
            // Kit is what EquipSlot and SyncGear remove from the body without putting it back into
            // the pack.
            return item != null && !IsGiven(item) && !CompanionCombat.IsNativePrefab(item);
        }

        // A copy with the prefab's shared data and without the given marker.
        internal static ItemDrop.ItemData Plain(ItemDrop.ItemData item)
        {
            // Works on a clone, leaving the passed item as it is. The shared data is swapped for
            // the drop prefab's only when that prefab has an ItemDrop with item data; otherwise
            // the clone keeps its own.
            ItemDrop.ItemData plain = item.Clone();
            ItemDrop dropComponent = plain.m_dropPrefab != null ? plain.m_dropPrefab.GetComponent<ItemDrop>() : null;
            if (dropComponent != null)
            {
                if (((dropComponent.m_itemData != null) ? dropComponent.m_itemData.m_shared : null) != null)
                {
                    plain.m_shared = dropComponent.m_itemData.m_shared;
                }
            }
            plain.m_customData.Remove(GivenKey);
            return plain;
        }

        // `Plain` plus unequipped.
        private static ItemDrop.ItemData Loot(ItemDrop.ItemData item)
        {
            // Used for every copy that leaves the companion, whether dropped on the ground or put
            // into the pack by RestoreWorn.
            ItemDrop.ItemData loot = Plain(item);
            loot.m_equipped = false;
            return loot;
        }

        // Writes the given pieces on the body to the ZDO, so they can be restored later.
        internal static void SaveWorn(ZNetView nview, Humanoid humanoid)
        {
            // Only the valid owner writes, so non-owners never overwrite the saved set.
            if (nview == null || nview.IsValid() == false || nview.IsOwner() == false || humanoid == null)
            {
                return;
            }

            Inventory body = humanoid.GetInventory();
            if (body == null)
            {
                return;
            }

            // A temporary 8×4 inventory (32 slots) is used only as a container for serialization.
            Inventory worn = new Inventory("worn", null, 8, 4);
            foreach (ItemDrop.ItemData item in body.GetAllItems())
            {
                if (item?.m_shared != null && IsGiven(item))
                {
                    ItemDrop.ItemData gear = item.Clone();
                    // Saved copies are stored unequipped, so loading them never carries an equip
                    // state.
                    gear.m_equipped = false;
                    worn.AddItem(gear);
                }
            }

            ZPackage package = new ZPackage();
            worn.Save(package);
            string value = package.GetBase64();
            ZDO zdo = nview.GetZDO();
            // Skips the write when the stored string already matches, so an unchanged set causes
            // no ZDO update.
            if (zdo.GetString(WornKey, string.Empty) != value)
            {
                zdo.Set(WornKey, value);
            }
        }

        // Brings the given pieces on the body in line with the saved set: extras come off,
        // missing ones are worn again or go into the pack.
        internal static void RestoreWorn(ZNetView nview, Container bag, Humanoid humanoid, Vector3 position)
        {
            // Owner-only, like SaveWorn. An empty saved string, which Forget writes, means there
            // is nothing to restore.
            if (nview == null || nview.IsValid() == false || nview.IsOwner() == false || bag == null || humanoid == null)
            {
                return;
            }

            string value = nview.GetZDO().GetString(WornKey, string.Empty);
            Inventory inventory = bag.GetInventory();
            Inventory body = humanoid.GetInventory();
            if (string.IsNullOrEmpty(value) == true || inventory == null || body == null)
            {
                return;
            }

            Inventory worn = new Inventory("worn", null, 8, 4);
            // A saved value that cannot be read is logged and the body is left untouched.
            try
            {
                worn.Load(new ZPackage(value));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read the gear saved on companion " + ((Character)humanoid).m_name + ": " + ex.Message);
                return;
            }

            // Treated as a multiset: each tagged body piece consumes one saved entry with the same
            // prefab and quality.
            List<ItemDrop.ItemData> saved = worn.GetAllItems().Where(s => ((s != null) ? s.m_shared : null) != null).ToList();

            int removed = 0;
            // Tagged pieces with no saved counterpart are unequipped and taken off the body, not
            // dropped or bagged. For example, if the saved set is {sword q2, helmet q1} and the
            // body has two q2 swords, the first consumes the saved sword and the second is
            // removed.
            foreach (ItemDrop.ItemData piece in body.GetAllItems().Where(IsGiven).ToList())
            {
                ItemDrop.ItemData item = saved.FirstOrDefault(s => s.m_dropPrefab == piece.m_dropPrefab && s.m_quality == piece.m_quality);
                if (item != null)
                {
                    saved.Remove(item);
                }
                else
                {
                    humanoid.UnequipItem(piece, false);
                    body.RemoveItem(piece);
                    ++removed;
                }
            }

            if (removed > 0)
            {
                Plugin.Log.LogInfo("Companion " + ((Character)humanoid).m_name + " put down " + removed.ToString() + " piece(s) it wasn't meant to be wearing.");
            }

            // Second pass, from the saved side. Each saved entry consumes one matching tagged
            // piece still on the body. Continuing the example, the remaining sword matches and the
            // helmet is unmatched.
            List<ItemDrop.ItemData> approved = body.GetAllItems().Where(IsGiven).ToList();
            bool manual = CompanionLoadout.Manual(humanoid);
            int restored = 0;
            foreach (ItemDrop.ItemData item in worn.GetAllItems().ToList())
            {
                if (item?.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData match = approved.FirstOrDefault(w => w.m_dropPrefab == item.m_dropPrefab && w.m_quality == item.m_quality);
                if (match != null)
                {
                    approved.Remove(match);
                }
                else if (manual && WearAgain(humanoid, body, item))
                {
                    ++restored;
                }
                else
                {
                    ItemDrop.ItemData gear = Loot(item);
                    if (!inventory.AddItem(gear))
                    {
                        Drop(gear, position);
                    }

                    // Counted whether the piece went to the pack or was dropped.
                    ++restored;
                }
            }

            if (restored > 0)
            {
                Plugin.Log.LogInfo("Companion " + ((Character)humanoid).m_name + " got back " + restored.ToString() + " piece(s) of gear you gave it.");
            }

            if (restored > 0 || removed > 0)
            {
                // Re-saves so the ZDO matches the body after changes; SaveWorn itself skips an
                // identical write.
                SaveWorn(nview, humanoid);
            }
        }

        /// <summary>
        /// Returns false if the body inventory is full, and RestoreWorn then falls back to the
        /// pack. The clone is a single, unequipped, tagged piece.
        /// </summary>
        private static bool WearAgain(Humanoid humanoid, Inventory body, ItemDrop.ItemData saved)
        {
            ItemDrop.ItemData gear = saved.Clone();
            gear.m_stack = 1;
            gear.m_equipped = false;
            gear.m_customData[GivenKey] = "1";
            if (!body.AddItem(gear))
            {
                return false;
            }

            if (CompanionCombat.IsWeapon(gear.m_shared.m_itemType))
            {
                // Weapons go through MakeUsable with the creature's own weapons before they are
                // equipped.
                CompanionCombat.MakeUsable(humanoid, gear, CompanionCombat.NativeWeapons(humanoid));
            }

            humanoid.EquipItem(gear, false);
            return true;
        }

        internal static void Drop(ItemDrop.ItemData item, Vector3 position)
        {
            // Items without shared data and creature-only items are not dropped.
            if (((item != null) ? item.m_shared : null) == null || CompanionCombat.IsCreatureOnly(item))
            {
                return;
            }

            // The drop point is 0.6 above the position, offset randomly by up to ±0.6 on x and z.
            // For example, from (10, 0, 5) it lands at y 0.6, x between 9.4 and 10.6, and z
            // between 4.4 and 5.6. Removing the item from any inventory is the caller's job.
            Vector3 spot = position + (Vector3.up * 0.6f) + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
            ItemDrop.DropItem(Loot(item), item.m_stack, spot, Quaternion.identity);
        }

        // Empties the pack, takes the given pieces off the body and clears the saved worn set.
        internal static void Forget(ZNetView view, Container bag, Humanoid humanoid)
        {
            // The pack contents are deleted, not dropped, and the same goes for the tagged pieces
            // on the body below.
            Inventory inventory = bag != null ? bag.GetInventory() : null;
            if (inventory != null)
            {
                inventory.RemoveAll();
            }

            Inventory body = humanoid != null ? humanoid.GetInventory() : null;
            if (body != null)
            {
                foreach (ItemDrop.ItemData item in body.GetAllItems().Where(IsGiven).ToList())
                {
                    humanoid.UnequipItem(item, false);
                    body.RemoveItem(item);
                }
            }

            // ZDO writes need a valid view held by this owner.
            ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;
            if (zdo != null && view.IsOwner() == true)
            {
                if (inventory == null)
                {
                    // With no pack inventory to clear, the stored item data is overwritten with an
                    // empty byte array directly.
                    zdo.Set(ZDOVars.s_items, new byte[0]);
                }

                // An empty string makes RestoreWorn return without changing anything.
                zdo.Set(WornKey, string.Empty);
            }
        }

        // A bag counts as ready once its revision is no longer `uint.MaxValue`.
        internal static bool BagReady(Container bag)
        {
            // A missing bag or a missing field accessor counts as ready.
            if (bag == null || BagRevision == null)
            {
                return true;
            }

            try
            {
                return BagRevision(bag) != uint.MaxValue;
            }
            catch (Exception)
            {
                // Never gate a pack off on the strength of something that could not be read.
                return true;
            }
        }

        // What it wears, its tools and its ammunition are its gear and stay in the pack;
        // the rest is what it collected.
        internal static bool IsKeptGear(ItemDrop.ItemData item)
        {
            // Anything that is not wearable, ammo or a tool, including food, counts as collected
            // loot for DropLoot.
            if (((item != null) ? item.m_shared : null) == null)
            {
                return false;
            }

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return IsWearable(type) || type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable || type == ItemDrop.ItemData.ItemType.Tool;
        }

        internal static int DropLoot(Inventory inventory, Vector3 position)
        {
            if (inventory == null)
            {
                return 0;
            }

            int dropped = 0;
            // Iterates over a copy because items are removed inside the loop.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (((item != null) ? item.m_shared : null) == null || IsKeptGear(item) || CompanionCombat.IsCreatureOnly(item))
                {
                    continue;
                }

                Vector3 spot = position + (Vector3.up * 0.6f) + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
                ItemDrop.DropItem(Loot(item), item.m_stack, spot, Quaternion.identity);
                inventory.RemoveItem(item);
                // Counts stacks, not units: a stack of 20 counts as 1. Kept gear and creature-only
                // items stay in the pack.
                ++dropped;
            }

            return dropped;
        }

        // On death: everything in the pack, plus the pieces on the body it was given; both are emptied.
        internal static void DropAll(Container bag, Humanoid humanoid, Vector3 position)
        {
            // The pack drops everything it can. The body drops only the pieces tagged as given.
            DropFrom(bag != null ? bag.GetInventory() : null, position, false);
            DropFrom(humanoid != null ? humanoid.GetInventory() : null, position, true);
        }

        private static void DropFrom(Inventory inventory, Vector3 position, bool givenOnly)
        {
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (((item != null) ? item.m_shared : null) == null || CompanionCombat.IsCreatureOnly(item))
                {
                    continue;
                }

                if (givenOnly && !IsGiven(item))
                {
                    continue;
                }

                Vector3 spot = position + (Vector3.up * 0.6f) + new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0f, UnityEngine.Random.Range(-0.6f, 0.6f));
                ItemDrop.DropItem(Loot(item), item.m_stack, spot, Quaternion.identity);
            }

            // RemoveAll clears the whole inventory, including entries skipped in the loop above.
            inventory.RemoveAll();
        }

        internal static float Rank(ItemDrop.ItemData item)
        {
            if (((item != null) ? item.m_shared : null) == null)
            {
                return -1f;
            }

            // Damage outweighs armour tenfold, and quality breaks near-ties. For example, 35 total
            // damage at quality 2 gives 352, and 20 armour at quality 3 gives 23. Items without
            // shared data rank -1.
            return (item.m_shared.m_damages.GetTotalDamage() * 10f) + item.m_shared.m_armor + item.m_quality;
        }

        // Heals the companion with food from its own pack.
        internal static bool TryEat(Character character, Container bag, Tameable tameable)
        {
            // A companion at 99.9% health or more does not eat.
            if (character == null || bag == null || character.GetHealthPercentage() >= 0.999f)
            {
                return false;
            }

            Inventory inventory = bag.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // Takes the first consumable with a food value above zero, in pack order.
            ItemDrop.ItemData food = inventory.GetAllItems().FirstOrDefault(i => i != null && i.m_shared != null && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && i.m_shared.m_food > 0f);
            if (food == null)
            {
                return false;
            }

            // Heals by the food value, with a floor of 1, so food worth 0.5 still heals 1. One
            // unit is taken from the stack and the companion earns 1 toward its level.
            float amount = Mathf.Max(1f, food.m_shared.m_food);
            inventory.RemoveItem(food, 1);
            character.Heal(amount, true);
            CompanionLevels.Earn(character, 1f);
            return true;
        }

        // Marks an item the player gave the companion.
        internal const string GivenKey = "MP_Given";
        // ZDO key of the saved given pieces (see `SaveWorn`).
        internal const string WornKey = "MP_Worn";

        /// <summary>
        /// The four weapon types form one slot group, so at most one of them is kept equipped by
        /// EquipSlot.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] WeaponSlot =
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow
        };

        /// <summary>
        /// Shield and torch share the off-hand slot group.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] OffhandSlot =
        {
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Torch
        };

        /// <summary>
        /// SyncGear passes each of these types on its own, so every armour type is its own slot.
        /// </summary>
        private static readonly ItemDrop.ItemData.ItemType[] ArmourSlots =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Hands,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility
        };

        // What a companion prefers in each slot: the strongest thing in its pack that will
        // actually go there.
        private static void EquipSlot(Inventory bagInv, Inventory bodyInv, Humanoid humanoid, ItemDrop.ItemData.ItemType[] types, List<ItemDrop.ItemData> nativeWeapons, bool ignoreNative)
        {
            // When ignoreNative is set, the creature's own weapons are not candidates. A ranged
            // weapon is a candidate only if the pack holds ammo for it.
            bool Usable(ItemDrop.ItemData i)
            {
                if (ignoreNative && CompanionCombat.IsWeapon(i.m_shared.m_itemType) && CompanionCombat.IsNative(i))
                {
                    return false;
                }

                return !CompanionCombat.IsRangedWeapon(i) || CompanionCombat.HasAmmo(bagInv, i);
            }

            // The highest Rank candidate in the pack. Because the ordering is stable, ties go to
            // the earlier item in pack order.
            ItemDrop.ItemData best = bagInv.GetAllItems().Where(i => i != null && i.m_shared != null && Array.IndexOf(types, i.m_shared.m_itemType) >= 0).Where(Usable).OrderByDescending(Rank).FirstOrDefault();
            List<ItemDrop.ItemData> worn = bodyInv.GetAllItems().Where(i => i != null && ((i.m_shared != null) ? i.m_shared : null) != null && Array.IndexOf(types, i.m_shared.m_itemType) >= 0 && i.m_equipped).ToList();

            // The strongest piece already equipped in this slot group on the body.
            ItemDrop.ItemData top = worn.OrderByDescending(Rank).FirstOrDefault();

            // Only the strongest worn piece stays on. The others go back in the pack; kit is
            // simply taken off, and what fits nowhere is put back on.
            foreach (ItemDrop.ItemData item in worn.Where(i => i != top).ToList())
            {
                // Because of the short-circuit, kit is removed without being put into the pack. A
                // non-kit piece that does not fit in the pack is equipped again.
                humanoid.UnequipItem(item, false);
                ItemDrop.ItemData put = Plain(item);
                if (IsKit(item) || bagInv.AddItem(put))
                {
                    bodyInv.RemoveItem(item);
                }
                else
                {
                    humanoid.EquipItem(item, false);
                }
            }

            // The current piece stays when it ranks at least as high as the best pack item, for
            // example top 352 against best 300.
            if (best == null || (top != null && Rank(top) >= Rank(best)))
            {
                return;
            }

            // The current piece is swapped out first. If it cannot go back into the pack, it is
            // re-equipped and nothing else changes.
            if (top != null)
            {
                humanoid.UnequipItem(top, false);
                // What goes back in the pack is the plain item, without the given marker.
                ItemDrop.ItemData put = Plain(top);
                if (IsKit(top) || bagInv.AddItem(put))
                {
                    bodyInv.RemoveItem(top);
                }
                else
                {
                    humanoid.EquipItem(top, false);
                    return;
                }
            }

            // A single tagged copy is what gets worn. One unit leaves the pack only after the body
            // accepts the copy.
            ItemDrop.ItemData kept = best.Clone();
            kept.m_stack = 1;
            kept.m_customData[GivenKey] = "1";
            if (!bodyInv.AddItem(kept))
            {
                return;
            }

            if (CompanionCombat.IsWeapon(kept.m_shared.m_itemType))
            {
                // Uses the native weapons captured by the caller before any slot was changed.
                CompanionCombat.MakeUsable(humanoid, kept, nativeWeapons);
            }

            bagInv.RemoveItem(best, 1);
            humanoid.EquipItem(kept, false);
        }

        /// <summary>
        /// Read access to the container's private m_lastRevision field; BagReady copes with it
        /// being null.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, uint> BagRevision = SafeAccess.FieldRef<Container, uint>("m_lastRevision");

        /// <summary>
        /// Holds the last logged loadout summary per Unity instance ID, so ReportHeld logs only on
        /// a change.
        /// </summary>
        private static readonly Dictionary<int, string> LastHeld = new Dictionary<int, string>();

        // Fits the companion out from its pack, slot by slot, unless its unarm state or a
        // manual loadout says otherwise.
        internal static void SyncGear(Container bag, Humanoid humanoid)
        {
            if (bag == null || humanoid == null)
            {
                return;
            }

            Inventory bagInv = bag.GetInventory();
            Inventory bodyInv = humanoid.GetInventory();
            if (bagInv == null || bodyInv == null)
            {
                return;
            }

            // Any nonzero unarm state hands items back and ends the sync. States 1 and 3 still fit
            // armour, unless the loadout is manual, and state 3 also strips weapons.
            int unarm = CompanionUnarm.State(humanoid);
            bool manual = CompanionLoadout.Manual(humanoid);
            if (unarm != 0)
            {
                CompanionUnarm.HandBack(bag, humanoid, unarm);
                if (unarm == 3)
                {
                    CompanionLoadout.StripWeapons(humanoid);
                }

                if (manual)
                {
                    CompanionLoadout.Keep(bag, humanoid);
                }
                else if (unarm == 1 || unarm == 3)
                {
                    // Armour only; the weapon slots are left alone.
                    List<ItemDrop.ItemData> naked = CompanionCombat.NativeWeapons(humanoid);
                    foreach (ItemDrop.ItemData.ItemType type in ArmourSlots)
                    {
                        EquipSlot(bagInv, bodyInv, humanoid, new[] { type }, naked, false);
                    }
                }

                ReportHeld(humanoid, bodyInv);
                return;
            }

            // A manual loadout is kept as it is, with no automatic choice made.
            if (manual)
            {
                CompanionLoadout.Keep(bag, humanoid);
                ReportHeld(humanoid, bodyInv);
                return;
            }

            // The creature's own weapons, captured before `EquipSlot` displaces anything.
            List<ItemDrop.ItemData> native = CompanionCombat.NativeWeapons(humanoid);
            // When PlayerArmed is true, this value is passed as ignoreNative, so the creature's
            // own weapons are left out of weapon selection.
            bool armed = CompanionCombat.PlayerArmed(humanoid);

            // A locked slot is never filled.
            if (CompanionArmoury.Locked(humanoid, CompanionLoadout.Slot.Right) == false && CompanionArmoury.Locked(humanoid, CompanionLoadout.Slot.Ranged) == false)
            {
                // The weapon group is filled only when neither the Right nor the Ranged slot is
                // locked.
                EquipSlot(bagInv, bodyInv, humanoid, WeaponSlot, native, armed);
            }

            // A locked Left slot ends the sync here, so the armour slots below are skipped as
            // well.
            if (CompanionArmoury.Locked(humanoid, CompanionLoadout.Slot.Left))
            {
                ReportHeld(humanoid, bodyInv);
                return;
            }

            // A two-handed weapon needs both hands, so the off-hand is emptied.
            if (IsTwoHanded(bodyInv.GetAllItems().FirstOrDefault(i => i != null && i.m_equipped && CompanionCombat.IsWeapon(i.m_shared.m_itemType))))
            {
                // Checks the first equipped weapon. If it is two-handed or a bow, every equipped
                // shield or torch comes off, going back into the pack or being removed if it is
                // kit.
                foreach (ItemDrop.ItemData item in bodyInv.GetAllItems().Where(i => ((i != null) ? i.m_shared : null) != null && i.m_equipped && Array.IndexOf(OffhandSlot, i.m_shared.m_itemType) >= 0).ToList())
                {
                    humanoid.UnequipItem(item, false);
                    ItemDrop.ItemData put = Plain(item);
                    if (IsKit(item) || bagInv.AddItem(put))
                    {
                        bodyInv.RemoveItem(item);
                    }
                    else
                    {
                        humanoid.EquipItem(item, false);
                    }
                }
            }
            else
            {
                // Otherwise the off-hand is chosen like any other slot.
                EquipSlot(bagInv, bodyInv, humanoid, OffhandSlot, native, armed);
            }

            // Each armour type is handled separately and skipped when it is locked.
            foreach (ItemDrop.ItemData.ItemType type in ArmourSlots)
            {
                ItemDrop.ItemData.ItemType[] slot = new[] { type };
                if (CompanionArmoury.AnyLocked(humanoid, slot))
                {
                    continue;
                }

                EquipSlot(bagInv, bodyInv, humanoid, slot, native, armed);
            }

            ReportHeld(humanoid, bodyInv);
        }

        // What is in the hands and on the body, logged once when it changes.
        private static void ReportHeld(Humanoid humanoid, Inventory bodyInv)
        {
            // Names are sorted so that a change in inventory order alone does not count as a
            // change. The creature's own items are marked "(native)".
            List<string> held = bodyInv.GetAllItems().Where(i => ((i != null) ? i.m_shared : null) != null && i.m_equipped).Select(i => i.m_shared.m_name + (CompanionCombat.IsNative(i) ? "(native)" : "")).OrderBy(n => n).ToList();
            string summary = ((held.Count > 0) ? string.Join(", ", held) : "nothing");
            int id = humanoid.GetInstanceID();
            if (LastHeld.TryGetValue(id, out string last) == true && last == summary)
            {
                return;
            }

            // The map is cleared entirely once it passes 512 entries, which keeps it bounded.
            if (LastHeld.Count > 512)
            {
                LastHeld.Clear();
            }

            LastHeld[id] = summary;
            Plugin.Log.LogDebug("Companion loadout now: " + summary);
        }

        private static bool IsTwoHanded(ItemDrop.ItemData item)
        {
            if (((item != null) ? item.m_shared : null) == null)
            {
                return false;
            }

            // A bow counts as two-handed here, so holding one empties the off-hand.
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
        }
    }
}
