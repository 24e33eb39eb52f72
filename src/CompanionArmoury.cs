using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The companion's kit. Slot locks and care flags are set by the owner and
    /// kept on the companion's own ZDO. Pieces are scored and described by the
    /// slot they fill and the companion's role. The companion is armed from the
    /// player's inventory and nearby chests, refills its ammunition, and can
    /// take up named kits saved to the player.
    /// </summary>
    internal static class CompanionArmoury
    {
        internal const string LockKey = "MP_GearLock";
        internal const string CareKey = "MP_GearCare";
        internal const string SetsKey = "MP_CompanionSets";

        internal const int RefillAmmo = 1 << 0;
        internal const int MendGear = 1 << 1;
        internal const int MaxSets = 8;
        internal const float MendBelow = 0.60f;
        internal const int AmmoLow = 20;

        // ------------------------------------------------------------------
        // Locks and care - read, they live on the companion's own ZDO.
        // ------------------------------------------------------------------

        /// <summary>The companion's own ZDO, or null off the ground or off its body.</summary>
        internal static ZDO ZdoOf(Component body)
        {
            ZNetView view = body != null ? body.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        /// <summary>The locked gear slots, as flags, or zero.</summary>
        internal static int Locks(ZDO zdo) => zdo != null ? zdo.GetInt(LockKey, 0) : 0;

        /// <summary>True if the owner has pinned this gear slot.</summary>
        internal static bool Locked(ZDO zdo, CompanionLoadout.Slot slot) =>
            slot != CompanionLoadout.Slot.None && (Locks(zdo) & (1 << (int)slot)) != 0;

        /// <summary>True if the owner has pinned this gear slot.</summary>
        internal static bool Locked(Component body, CompanionLoadout.Slot slot) =>
            Locked(ZdoOf(body), slot);

        /// <summary>Pin or free a gear slot. Owner only; quiet otherwise.</summary>
        internal static void SetLock(ZNetView view, CompanionLoadout.Slot slot, bool on)
        {
            // Only the ZDO owner writes. Anyone else returns quietly and the lock stays as it was.
            if (view == null || !view.IsValid() || !view.IsOwner() ||
                slot == CompanionLoadout.Slot.None)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            int cur = Locks(zdo);
            int bit = 1 << (int)slot;
            // The lock word holds one bit per slot, at the slot's enum value. The ZDO is only
            // written when the word changes, which saves a sync of an unchanged value.
            int next = on ? cur | bit : cur & ~bit;
            if (next != cur)
            {
                zdo.Set(LockKey, next);
            }
        }

        /// <summary>True if the owner has pinned this nicety.</summary>
        internal static bool Cares(ZDO zdo, int flag) =>
            zdo != null && (zdo.GetInt(CareKey, 0) & flag) != 0;

        /// <summary>Pin or free a nicety. Owner only; quiet otherwise.</summary>
        internal static void SetCare(ZNetView view, int flag, bool on)
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            int cur = zdo.GetInt(CareKey, 0);
            // Care flags share one int, like the locks. RefillAmmo is bit 0 and MendGear is bit 1.
            int next = on ? cur | flag : cur & ~flag;
            if (next != cur)
            {
                zdo.Set(CareKey, next);
            }
        }

        /// <summary>The gear slot a piece of kit belongs in, or None.</summary>
        internal static CompanionLoadout.Slot SlotOfType(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // Every melee weapon, one-handed or two-handed, goes in the right hand. The
                    // left hand takes only shields and torches.
                    return CompanionLoadout.Slot.Right;
                case ItemDrop.ItemData.ItemType.Bow:
                    return CompanionLoadout.Slot.Ranged;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                    return CompanionLoadout.Slot.Left;
                case ItemDrop.ItemData.ItemType.Helmet:
                    return CompanionLoadout.Slot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:
                    return CompanionLoadout.Slot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:
                    return CompanionLoadout.Slot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return CompanionLoadout.Slot.Cape;
                case ItemDrop.ItemData.ItemType.Utility:
                    return CompanionLoadout.Slot.Utility;
                default:
                    return CompanionLoadout.Slot.None;
            }
        }

        /// <summary>True if any locked slot holds kit of one of these kinds.</summary>
        internal static bool AnyLocked(Component body, ItemDrop.ItemData.ItemType[] types)
        {
            ZDO zdo = ZdoOf(body);
            // When no slot is locked, the list is not walked at all.
            if (zdo == null || Locks(zdo) == 0 || types == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData.ItemType type in types)
            {
                if (Locked(zdo, SlotOfType(type)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>What it wears in a slot - its own kit where it wears its own.</summary>
        internal static ItemDrop.ItemData Wearing(Humanoid humanoid, CompanionLoadout.Slot slot) =>
            CompanionLoadout.Worn(humanoid, slot) ?? CompanionLoadout.Own(humanoid, slot);

        // ------------------------------------------------------------------
        // Stats as the player reads them in the inventory grid.
        // ------------------------------------------------------------------

        internal static float Damage(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            // The game's own getter, which accounts for quality, is tried first. If it throws, the
            // base shared stat is returned, so a score is always produced.
            try { return item.GetDamage().GetTotalDamage(); }
            catch (Exception) { return item.m_shared.m_damages.GetTotalDamage(); }
        }

        internal static float Armour(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            try { return item.GetArmor(); }
            catch (Exception) { return item.m_shared.m_armor; }
        }

        internal static float Block(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            try { return item.GetBaseBlockPower(); }
            catch (Exception) { return item.m_shared.m_blockPower; }
        }

        /// <summary>How well a piece of kit serves the slot, by this companion's role.</summary>
        internal static float Score(ItemDrop.ItemData item, CompanionLoadout.Slot slot, Role role,
            bool guarding)
        {
            if (item == null || item.m_shared == null)
            {
                // Scores -1 so that no piece is ever ranked below an empty slot.
                return -1f;
            }
            switch (slot)
            {
                case CompanionLoadout.Slot.Right:
                    float reach = Damage(item);
                    bool sword = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
                    if (guarding && sword)
                    {
                        // A one-handed weapon gains 15% while guarding, so it can be chosen over a
                        // stronger two-hander. For example, 40 damage scores 46, which beats a 45
                        // two-hander.
                        reach *= 1.15f; // keep the shield arm free
                    }
                    // Outside the Guard role, anything but a one-handed weapon loses 10%. For
                    // example, 50 becomes 45.
                    if (role != Role.Guard && !sword)
                    {
                        reach *= 0.9f;
                    }
                    // Quality adds 0.1 per level. That only breaks ties between pieces whose stats
                    // are nearly the same.
                    return reach + item.m_quality * 0.1f;
                case CompanionLoadout.Slot.Ranged:
                    return Damage(item) + item.m_quality * 0.1f;
                case CompanionLoadout.Slot.Left:
                    float ward = Block(item) + Armour(item);
                    return ward + item.m_quality * 0.1f;
                default:
                    return Armour(item) + item.m_quality * 0.1f;
            }
        }

        /// <summary>One line of what the piece does, in the player's font.</summary>
        internal static string Stats(ItemDrop.ItemData item, CompanionLoadout.Slot slot)
        {
            if (item == null || item.m_shared == null)
            {
                return string.Empty;
            }
            switch (slot)
            {
                case CompanionLoadout.Slot.Right:
                case CompanionLoadout.Slot.Ranged:
                    return Loc.T("cai_stat_damage", Mathf.RoundToInt(Damage(item)));
                case CompanionLoadout.Slot.Left:
                    return Loc.T("cai_stat_block", Mathf.RoundToInt(Block(item)));
                default:
                    return Loc.T("cai_stat_armour", Mathf.RoundToInt(Armour(item)));
            }
        }

        /// <summary>How the piece would change what it wears. Rich text, honest colour.</summary>
        internal static string Compare(ItemDrop.ItemData candidate, ItemDrop.ItemData worn,
            CompanionLoadout.Slot slot)
        {
            if (candidate == null || candidate.m_shared == null)
            {
                return string.Empty;
            }
            float now = 0f;
            float was;
            string key;
            switch (slot)
            {
                case CompanionLoadout.Slot.Right:
                case CompanionLoadout.Slot.Ranged:
                    was = Damage(candidate);
                    now = worn != null ? Damage(worn) : 0f;
                    key = "cai_stat_damage_delta";
                    break;
                case CompanionLoadout.Slot.Left:
                    was = Block(candidate);
                    now = worn != null ? Block(worn) : 0f;
                    key = "cai_stat_block_delta";
                    break;
                default:
                    was = Armour(candidate);
                    now = worn != null ? Armour(worn) : 0f;
                    key = "cai_stat_armour_delta";
                    break;
            }
            // The delta is candidate minus worn, rounded. It is green when positive, red when
            // negative and grey at zero, and a positive value gets an explicit plus sign. With
            // nothing worn, the delta is simply the candidate's stat.
            int delta = Mathf.RoundToInt(was - now);
            string text = (delta > 0 ? "+" : string.Empty) +
                delta.ToString(CultureInfo.InvariantCulture);
            string colour = delta > 0 ? "#8FD36B" : delta < 0 ? "#E07060" : "#B8AFC0";
            return "<color=" + colour + ">" + Loc.T(key, text) + "</color>";
        }

        /// <summary>The piece's own condition, in the player's font.</summary>
        internal static string Durability(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability)
            {
                return string.Empty;
            }
            float max = item.GetMaxDurability();
            // A maximum of zero or less would divide by zero, so nothing is shown.
            if (max <= 0f)
            {
                return string.Empty;
            }
            // Clamped to 0..100, since durability can be above its maximum. It is red below 30%,
            // amber below 60%, and grey otherwise.
            int pct = Mathf.Clamp(Mathf.RoundToInt(item.m_durability / max * 100f), 0, 100);
            string colour = pct < 30 ? "#E07060" : pct < 60 ? "#E8A060" : "#B8AFC0";
            return "<color=" + colour + ">" + Loc.T("cai_durability", pct) + "</color>";
        }

        /// <summary>True if the piece has worn below the mark where it should be mended.</summary>
        internal static bool Worn(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || !item.m_shared.m_useDurability)
            {
                return false;
            }
            float max = item.GetMaxDurability();
            // Mend is due below 60% of the maximum. For example, with a maximum of 200, anything
            // under 120 counts.
            return max > 0f && item.m_durability < max * MendBelow;
        }

        // ------------------------------------------------------------------
        // Ammunition.
        // ------------------------------------------------------------------

        internal static bool IsAmmo(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null &&
                (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                 item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
        }

        /// <summary>The arrow or bolt this companion's bow fires, if it has one.</summary>
        internal static string AmmoType(Humanoid humanoid, Container bag)
        {
            // The companion's own inventory is searched before its bag. The first ranged weapon
            // that names an ammo type decides, so carrying two bows uses the first one found.
            foreach (Inventory inv in new[] { humanoid?.GetInventory(), bag?.GetInventory() })
            {
                if (inv == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (CompanionCombat.IsRangedWeapon(item) &&
                        !string.IsNullOrEmpty(item.m_shared.m_ammoType))
                    {
                        return item.m_shared.m_ammoType;
                    }
                }
            }
            return null;
        }

        /// <summary>How many such arrows or bolts it is already carrying.</summary>
        internal static int AmmoCount(Container bag, string ammoType)
        {
            Inventory inv = bag?.GetInventory();
            if (inv == null || string.IsNullOrEmpty(ammoType))
            {
                return 0;
            }
            int n = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Counts stacks of the matching ammo type in the bag only, not in the companion's
                // inventory.
                if (item != null && item.m_shared != null &&
                    item.m_shared.m_ammoType == ammoType && IsAmmo(item))
                {
                    n += item.m_stack;
                }
            }
            return n;
        }

        /// <summary>
        /// Carry more arrows or bolts from a nearby chest it may draw from that no
        /// one is using. Returns the stack it moved, 0 if there was none to be had.
        /// </summary>
        internal static int Refill(Container bag, Humanoid humanoid, Vector3 around,
            float range, long ownerId)
        {
            string ammoType = AmmoType(humanoid, bag);
            Inventory mine = bag?.GetInventory();
            // A refill only runs below AmmoLow (20) arrows of the bow's type. With 20 or more it
            // stops, as it also does when there is no bow, no bag, no range, or the bag is open
            // somewhere.
            if (mine == null || ammoType == null || range <= 0f ||
                AmmoCount(bag, ammoType) >= AmmoLow || SharedChests.InUseAnywhere(bag))
            {
                return 0;
            }
            foreach (Container chest in Nearby.Containers(around, range))
            {
                Inventory inv = chest?.GetInventory();
                // Skips chests open in any session, chests the owner may not use, and chests that
                // carry a CompanionRack, so a refill never draws from them.
                if (inv == null || chest.IsInUse() || SharedChests.InUseAnywhere(chest) ||
                    !CompanionSense.OwnerCanUse(chest, ownerId) ||
                    chest.GetComponent<CompanionRack>() != null)
                {
                    continue;
                }
                ItemDrop.ItemData arrow = inv.GetAllItems()
                    .Where(i => IsAmmo(i) && i.m_shared.m_ammoType == ammoType)
                    .OrderByDescending(Damage)
                    .FirstOrDefault();
                // Taking write ownership of the chest comes after a suitable stack is found, so
                // chests with nothing to offer are never claimed.
                if (arrow == null || !Nearby.OwnForWrite(chest))
                {
                    continue;
                }
                // Moves at most one full stack per call: the whole stack when it is smaller than
                // the item's maximum stack size, otherwise just the maximum. The Max with 1 keeps
                // a stack size of zero from turning this into a take of nothing.
                int take = Mathf.Min(arrow.m_stack, Mathf.Max(1, arrow.m_shared.m_maxStackSize));
                ItemDrop.ItemData copy = arrow.Clone();
                copy.m_stack = take;
                copy.m_equipped = false;
                // The bag is checked for room before anything is added. The chest loses its arrows
                // only after the add succeeds, so a full bag leaves the chest as it was.
                if (!mine.CanAddItem(copy) || !mine.AddItem(copy))
                {
                    return 0;
                }
                // The chest is changed last, once write ownership has been taken and the bag
                // already holds the copy.
                inv.RemoveItem(arrow, take);
                return take;
            }
            return 0;
        }

        /// <summary>
        /// Move a stack of ammunition from the player's inventory, or from a chest,
        /// into the companion's bag. Returns an error key, or null.
        /// </summary>
        internal static string GiveAmmo(Player player, Container bag, ItemDrop.ItemData item,
            Container from)
        {
            // With no chest given, the player's own inventory is the source.
            Inventory source = from != null ? from.GetInventory() : ((Humanoid)player)?.GetInventory();
            Inventory mine = bag?.GetInventory();
            // The item must still be in the source, since a chest or inventory may have changed
            // after the choice list was built.
            if (source == null || mine == null || item == null || !source.ContainsItem(item) ||
                !IsAmmo(item))
            {
                return "lout_lost_track";
            }
            if (from != null)
            {
                // A chest must be free everywhere and held for writing before items leave it. The
                // player's own inventory needs neither.
                if (SharedChests.InUseAnywhere(from) || !Nearby.OwnForWrite(from))
                {
                    return "stew_chest_busy";
                }
            }
            ItemDrop.ItemData copy = item.Clone();
            copy.m_equipped = false;
            if (!mine.CanAddItem(copy))
            {
                return "cai_bag_full";
            }
            // An equipped stack in the player's own inventory is unequipped before it is moved.
            // Chest items are never equipped, so this applies only to the player.
            if (item.m_equipped && from == null)
            {
                ((Humanoid)player).UnequipItem(item, false);
            }
            // The stack size is read before AddItem, so RemoveItem takes exactly the amount that
            // was copied into the bag.
            int stack = item.m_stack;
            if (!mine.AddItem(copy))
            {
                return "cai_bag_full";
            }
            source.RemoveItem(item, stack);
            return null;
        }

        /// <summary>
        /// The prefab a piece of kit drops as. It names the piece, not the copy of
        /// it, so a set can find any copy of the piece it called for.
        /// </summary>
        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            // The drop prefab name is stable across copies and qualities. The shared name is only
            // a fallback when there is no prefab.
            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            return item.m_shared?.m_name ?? string.Empty;
        }

        /// <summary>
        /// The kits saved to this player, in the player's custom data. One line per
        /// kit: a name, then a tab-separated list of SLOT,prefab,quality.
        /// </summary>
        internal static List<GearSet> Sets(Player player)
        {
            List<GearSet> list = new List<GearSet>();
            if (player == null || player.m_customData == null ||
                !player.m_customData.TryGetValue(SetsKey, out string raw) ||
                string.IsNullOrEmpty(raw))
            {
                return list;
            }
            foreach (string line in raw.Split('\n'))
            {
                string[] bits = line.Split('\t');
                // Blank lines and lines with an empty name are dropped. Each later field is
                // "SLOT,prefab,quality".
                if (bits.Length < 1 || bits[0].Trim().Length == 0)
                {
                    continue;
                }
                GearSet set = new GearSet { Name = bits[0] };
                for (int i = 1; i < bits.Length; i++)
                {
                    string[] pair = bits[i].Split(',');
                    CompanionLoadout.Slot slot;
                    // Entries with an unknown slot, the None slot or an empty prefab are skipped,
                    // and the rest of the set is kept.
                    if (pair.Length < 2 ||
                        !Enum.TryParse(pair[0], out slot) ||
                        slot == CompanionLoadout.Slot.None || pair[1].Length == 0)
                    {
                        continue;
                    }
                    set.Items[slot] = pair[1];
                    // A missing or unreadable quality reads as 1.
                    set.Quality[slot] = pair.Length > 2 && int.TryParse(pair[2], out int q) ? q : 1;
                }
                list.Add(set);
            }
            return list;
        }

        private static void Write(Player player, List<GearSet> sets)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            // At most MaxSets (8) kits are written, and any beyond that are dropped.
            foreach (GearSet set in sets.Take(MaxSets))
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }
                sb.Append(Clean(set.Name));
                foreach (var kv in set.Items)
                {
                    int q;
                    q = set.Quality.TryGetValue(kv.Key, out int qu) ? qu : 1;
                    sb.Append('\t').Append(kv.Key.ToString()).Append(',').Append(kv.Value)
                        .Append(',').Append(q.ToString(CultureInfo.InvariantCulture));
                }
            }
            // With no kits left, the key is removed rather than stored as empty text.
            if (sb.Length == 0)
            {
                player.m_customData.Remove(SetsKey);
            }
            else
            {
                player.m_customData[SetsKey] = sb.ToString();
            }
        }

        internal static string Clean(string name)
        {
            // Tabs, newlines and commas are the format's separators, so they become spaces. Names
            // are cut to 24 characters and trimmed again after the cut.
            string c = (name ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ')
                .Replace('\r', ' ').Replace(',', ' ').Trim();
            return c.Length > 24 ? c.Substring(0, 24).Trim() : c;
        }

        /// <summary>Save what the companion is wearing as a named kit. Returns an error key, or null.</summary>
        internal static string SaveSet(Player player, Humanoid humanoid, string name)
        {
            string clean = Clean(name);
            if (player == null || humanoid == null)
            {
                return "lout_lost_track";
            }
            if (clean.Length == 0)
            {
                return "cai_set_needs_name";
            }
            GearSet set = new GearSet { Name = clean };
            foreach (CompanionLoadout.Slot slot in CompanionLoadout.Slots)
            {
                ItemDrop.ItemData item = CompanionLoadout.Worn(humanoid, slot);
                if (item != null)
                {
                    set.Items[slot] = PrefabOf(item);
                    set.Quality[slot] = item.m_quality;
                }
            }
            // A companion wearing nothing cannot be saved as a kit.
            if (set.Items.Count == 0)
            {
                return "cai_set_nothing";
            }
            List<GearSet> sets = Sets(player);
            // An existing kit with the same name, ignoring case, is replaced in place. A new name
            // is refused once 8 kits are saved.
            int at = sets.FindIndex(s => string.Equals(s.Name, clean, StringComparison.CurrentCultureIgnoreCase));
            if (at >= 0)
            {
                sets[at] = set;
            }
            else
            {
                if (sets.Count >= MaxSets)
                {
                    return "cai_set_full";
                }
                sets.Add(set);
            }
            Write(player, sets);
            return null;
        }

        internal static void DeleteSet(Player player, string name)
        {
            List<GearSet> sets = Sets(player);
            // Names here are matched exactly, with case, unlike SaveSet.
            sets.RemoveAll(s => s.Name == name);
            Write(player, sets);
        }

        // ------------------------------------------------------------------
        // Wearing a saved set from what the player owns.
        // ------------------------------------------------------------------

        /// <summary>
        /// Every piece of kit or ammunition on offer: the player's own inventory,
        /// paired with null, and the given chests, paired with the chest it sits in.
        /// </summary>
        internal static List<KeyValuePair<ItemDrop.ItemData, Container>> Choices(Player player, List<Container> chests)
        {
            List<KeyValuePair<ItemDrop.ItemData, Container>> list =
                new List<KeyValuePair<ItemDrop.ItemData, Container>>();
            // Player items are paired with null, and chest items with their chest. The pick and
            // give code uses that null to tell the two sources apart.
            if (player != null && ((Humanoid)player).GetInventory() != null)
            {
                foreach (ItemDrop.ItemData item in ((Humanoid)player).GetInventory().GetAllItems())
                {
                    if (CompanionLoadout.Fits(item) || IsAmmo(item))
                    {
                        list.Add(new KeyValuePair<ItemDrop.ItemData, Container>(item, null));
                    }
                }
            }
            // A null chest list counts as no chests.
            foreach (Container chest in chests ?? new List<Container>())
            {
                Inventory inv = chest?.GetInventory();
                if (inv == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (CompanionLoadout.Fits(item) || IsAmmo(item))
                    {
                        list.Add(new KeyValuePair<ItemDrop.ItemData, Container>(item, chest));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Put a saved kit on the companion from the player's inventory and the
        /// given chests, skipping locked slots and pieces it already wears. Returns
        /// how many pieces it took up; missing counts those it could not get.
        /// </summary>
        internal static int WearSet(Player player, Humanoid humanoid, GearSet set,
            List<Container> chests, out int missing)
        {
            missing = 0;
            int given = 0;
            if (player == null || humanoid == null || set == null)
            {
                return 0;
            }
            ZDO zdo = ZdoOf(humanoid);
            foreach (CompanionLoadout.Slot slot in CompanionLoadout.Slots)
            {
                // Slots the set does not name, and slots the owner has locked, are skipped without
                // counting as missing.
                if (!set.Items.TryGetValue(slot, out string prefab) || Locked(zdo, slot))
                {
                    continue;
                }
                ItemDrop.ItemData worn = CompanionLoadout.Worn(humanoid, slot);
                int quality = set.Quality.TryGetValue(slot, out int q) ? q : 1;
                // A slot is left alone when it already wears the same prefab at the saved quality
                // or better, so wearing a set twice moves nothing.
                if (worn != null && PrefabOf(worn) == prefab && worn.m_quality >= quality)
                {
                    continue;
                }
                // Candidates must match the saved prefab and fit this slot. The player's equipped
                // items are left out, while anything in a chest may be taken. An exact quality
                // match wins first, then the highest quality. For example, with quality 2 saved,
                // copies at 3, 2 and 1 are tried in the order 2, 3, 1.
                KeyValuePair<ItemDrop.ItemData, Container> pick = Choices(player, chests)
                    .Where(c => (c.Value != null || !c.Key.m_equipped) &&
                        PrefabOf(c.Key) == prefab && CompanionLoadout.SlotOf(c.Key) == slot)
                    .OrderByDescending(c => c.Key.m_quality == quality)
                    .ThenByDescending(c => c.Key.m_quality)
                    .FirstOrDefault();
                if (pick.Key == null)
                {
                    missing++;
                }
                else if (CompanionLoadout.Give(player, humanoid, pick.Key, pick.Value) == null)
                {
                    given++;
                }
                else
                {
                    missing++;
                }
            }
            return given;
        }

        // ------------------------------------------------------------------
        // The gear round itself.
        // ------------------------------------------------------------------

        /// <summary>
        /// Arm it from the player's inventory and the given chests: for each free
        /// slot, the best-scoring piece if it beats what it wears, then ammunition.
        /// </summary>
        internal static int Best(Player player, Humanoid humanoid, Role role, bool guarding,
            List<Container> chests)
        {
            if (player == null || humanoid == null)
            {
                return 0;
            }
            ZDO zdo = ZdoOf(humanoid);
            int made = 0;
            bool none = CompanionLoadout.NoWeapons(humanoid);
            foreach (CompanionLoadout.Slot slot in CompanionLoadout.Slots)
            {
                // Locked slots are never touched. When NoWeapons holds for this companion, the
                // hand slots are skipped as well.
                if (Locked(zdo, slot) || (none && CompanionLoadout.IsHand(slot)))
                {
                    continue;
                }
                // The right hand is read again for the Left slot inside the loop. That way a
                // two-handed weapon given earlier in the same round is already seen here.
                if (slot == CompanionLoadout.Slot.Left)
                {
                    ItemDrop.ItemData main = CompanionLoadout.Worn(
                        humanoid, CompanionLoadout.Slot.Right);
                    if (main != null && CompanionLoadout.TwoHanded(main))
                    {
                        continue; // a two-handed weapon leaves nothing for the other hand
                    }
                }
                // The current score uses what it wears, falling back to its own kit, so a
                // companion in its own gear is compared against that.
                ItemDrop.ItemData worn = Wearing(humanoid, slot);
                float was = worn != null ? Score(worn, slot, role, guarding) : -1f;
                KeyValuePair<ItemDrop.ItemData, Container> pick = Choices(player, chests)
                    .Where(c => !IsAmmo(c.Key) &&
                        (c.Value != null || !c.Key.m_equipped) &&
                        CompanionLoadout.SlotOf(c.Key) == slot &&
                        (slot != CompanionLoadout.Slot.Ranged ||
                            HasAmmoFor(player, chests, c.Key)))
                    .OrderByDescending(c => Score(c.Key, slot, role, guarding))
                    .FirstOrDefault();
                // A candidate must beat the current score by more than 0.01, so near-equal pieces
                // are not swapped back and forth on every round. An empty slot scores -1, so any
                // piece fills it.
                if (pick.Key == null ||
                    Score(pick.Key, slot, role, guarding) <= was + 0.01f)
                {
                    continue;
                }
                if (CompanionLoadout.Give(player, humanoid, pick.Key, pick.Value) == null)
                {
                    made++;
                }
            }
            // Ammunition comes after the slots, so a bow handed over in this round gets its arrows
            // in the same round.
            made += AmmoUp(player, humanoid, chests);
            return made;
        }

        /// <summary>
        /// If it carries a ranged weapon but none of its ammunition, give it the
        /// strongest matching stack from the player's inventory or the given chests.
        /// Returns 1 when it did, 0 otherwise.
        /// </summary>
        internal static int AmmoUp(Player player, Humanoid humanoid, List<Container> chests)
        {
            Container bag = humanoid != null ? humanoid.GetComponent<Container>() : null;
            string ammo = AmmoType(humanoid, bag);
            // Only an empty quiver triggers this. Topping up a low stack is left to Refill.
            if (bag == null || ammo == null || AmmoCount(bag, ammo) > 0)
            {
                return 0; // no bag, no ranged weapon, or still carrying some
            }
            var pick = Choices(player, chests)
                .Where(c => IsAmmo(c.Key) && c.Key.m_shared.m_ammoType == ammo &&
                    (c.Value != null || !c.Key.m_equipped))
                .OrderByDescending(c => Damage(c.Key))
                .FirstOrDefault();
            if (pick.Key == null)
            {
                return 0;
            }
            return GiveAmmo(player, bag, pick.Key, pick.Value) == null ? 1 : 0;
        }

        private static bool HasAmmoFor(Player player, List<Container> chests, ItemDrop.ItemData weapon)
        {
            // A weapon with no ammo type needs none, so it passes.
            string ammo = weapon?.m_shared?.m_ammoType;
            if (string.IsNullOrEmpty(ammo))
            {
                return true;
            }
            return Choices(player, chests).Any(c => IsAmmo(c.Key) && c.Key.m_shared.m_ammoType == ammo);
        }

        /// <summary>A kit as the player set it down: a name, and for each slot the prefab and its quality.</summary>
        internal sealed class GearSet
        {
            internal string Name = "";
            /// <summary>
            /// Quality is keyed by the same slots as Items. A slot with no quality entry is read as
            /// 1.
            /// </summary>
            internal readonly Dictionary<CompanionLoadout.Slot, string> Items =
                new Dictionary<CompanionLoadout.Slot, string>();
            internal readonly Dictionary<CompanionLoadout.Slot, int> Quality =
                new Dictionary<CompanionLoadout.Slot, int>();
        }
    }
}
