/*
 * Keeps items the base game could not hold out of the character's normal inventory save. While a
 * character saves, stacks added by CysaRa or by mods that hard-depend on it are lifted out of the
 * bag, and so are stacks at cells outside the game's own rows when no other slot mod is loaded.
 * Each lifted stack is packed into a base64 entry, the entries are listed under one custom-data
 * key, and the stacks go straight back into the bag. The expected order is Saving, Strip, Unstrip,
 * Saved, and static fields carry the character, bag, lifted stacks and the key's earlier value
 * between those calls. Restore, when a character is loaded, puts stored stacks into free cells,
 * and Tick retries the ones still waiting every few seconds. Such items can also be moved into a
 * chest built from the tombstone prefab: automatically after a wait, by console command, or for
 * every player through a server-checked RPC pair.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
namespace CysaRa.Content
{
    internal static class ItemSafe
    {
        /// <summary>
        /// Custom-data key holding the joined list of packed entries; Write removes it when nothing
        /// is left to store.
        /// </summary>
        internal const string Key = "MP_ItemSafe";
        /// <summary>
        /// ZDO flag set on chests made by MakeChest, which both IsChest overloads test.
        /// </summary>
        internal const string ChestMark = "MP_ItemSafeChest";
        internal const string CommandName = "mp_itemsafe";
        internal const string AskRpc = "CysaRa_ItemSafeAsk";
        internal const string GoRpc = "CysaRa_ItemSafeGo";
        internal const string KeepSetting = "Keep items safe without CysaRa";
        internal const string ChestSetting = "Rows that go away empty into a chest";
        /// <summary>
        /// Version tag given to ItemSafeMath.Join and Split; Known only accepts stored text that
        /// starts with this tag followed by a colon.
        /// </summary>
        internal const string Format = "1";
        private const string RowsKey = "invrows";
        private const string PanelKey = "MP_SlotsBase";
        /// <summary>
        /// Seconds between TryWaiting passes in Tick; Soon zeroes the timer so the next Tick runs
        /// one at once.
        /// </summary>
        private const float RetryEvery = 5f;
        /// <summary>
        /// Seconds a sender must wait between AskRpc calls before OnAsk acts on another one.
        /// </summary>
        private const float AskCooldown = 2f;
        /// <summary>
        /// Width and height of the scratch inventories in Pack and Read; both must use the same
        /// size for an entry to round-trip.
        /// </summary>
        private const int Wide = 256;
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = SafeAccess.FieldRef<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<TombStone, ZNetView> TombView = SafeAccess.FieldRef<TombStone, ZNetView>("m_nview");
        private static readonly Action<Inventory, bool, bool> Changed = SafeAccess.Call<Action<Inventory, bool, bool>>(typeof(Inventory), "Changed", typeof(bool), typeof(bool));
        private static readonly Action<Inventory> Reweigh = SafeAccess.Call<Action<Inventory>>(typeof(Inventory), "UpdateTotalWeight");
        internal static ConfigEntry<bool> Keep;
        internal static Synced<bool> EmptyIntoChest;
        internal static bool Hold;
        internal static string LastSaved;
        internal static int LastStripped;
        internal static int LastBack;
        /// <summary>
        /// Seconds that Auto's conditions must hold without a break before items move into a chest.
        /// </summary>
        internal static float AutoWait = 30f;
        /// <summary>
        /// The fields from here to _entries are per-save state: Saving sets them, Strip and Unstrip
        /// use them, and Saved clears them in a finally block.
        /// </summary>
        private static Player _saving;
        private static Inventory _savingBag;
        /// <summary>
        /// The key's raw value from before the save, or null when absent; Saved puts it back after
        /// Unstrip has overwritten the key.
        /// </summary>
        private static string _before;
        private static bool _wroteKey;
        /// <summary>
        /// Stacks lifted by Strip, each paired with its index in the bag's item list so PutBack can
        /// reinsert it where it was.
        /// </summary>
        private static List<KeyValuePair<int, ItemDrop.ItemData>> _out;
        private static List<string> _entries;
        private static float _nextTry;
        /// <summary>
        /// Start time of Auto's countdown, or -1 when no countdown is running.
        /// </summary>
        private static float _autoSince = -1f;
        /// <summary>
        /// Character that has already been shown TryWaiting's waiting messages, so they appear once
        /// per character until Soon clears it.
        /// </summary>
        private static Player _toldFor;
        private static bool _toldNewer;
        /// <summary>
        /// Cached result of Ready: 0 means not checked yet, 1 means all hooks are present, -1 means
        /// one is missing.
        /// </summary>
        private static int _ready;
        /// <summary>
        /// Per mod GUID, whether that mod hard-depends on CysaRa; filled lazily by Needs.
        /// </summary>
        private static readonly Dictionary<string, bool> NeedsUs = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Last AskRpc time per sender id, used by OnAsk for rate limiting.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        internal static bool On => (Keep != null) && Keep.Value;

        /// <summary>
        /// True when another slot mod is loaded or owns the bag rows. In that case, stacks are
        /// never lifted by row position, and nothing is placed back or emptied into chests by row.
        /// </summary>
        internal static bool Foreign()
        {
            return ForeignSlots.Loaded || (ForeignSlots.RowMod != null);
        }

        /// <summary>
        /// A null value, or one written under another format tag, is treated as unknown. Every
        /// caller then leaves it untouched and calls TellNewer.
        /// </summary>
        internal static bool Known(string raw)
        {
            return (raw != null) && raw.StartsWith("1:", StringComparison.Ordinal);
        }

        /// <summary>
        /// The store is only used when this class's own patches sit on the three game methods;
        /// otherwise items would be lifted on save but never brought back on load.
        /// </summary>
        internal static bool Ready()
        {
            if (_ready != 0) return _ready > 0;
            // BringBack must be a prefix on Player.EquipInventoryItems, while InventorySaveEnds
            // and SaveEnds must be finalizers. That way they run even when Inventory.Save or
            // Player.Save throws.
            bool all = Has(AccessTools.Method(typeof(Player), "EquipInventoryItems"), "BringBack")
                && Has(AccessTools.Method(typeof(Inventory), "Save", new[] { typeof(ZPackage) }), "InventorySaveEnds", true)
                && Has(AccessTools.Method(typeof(Player), "Save", new[] { typeof(ZPackage) }), "SaveEnds", true);
            _ready = all ? 1 : -1;
            if (!all) Plugin.Log.LogWarning("The item-safe store could not hook the game's save and load, so characters are saved the game's own way this session. Nothing already in the store is touched.");
            return all;
        }

        /// <summary>
        /// Looks through Harmony's patch info for a patch on the method that belongs to
        /// ItemSafePatches and has the given name. It checks finalizers when finalizer is true and
        /// prefixes otherwise. A missing method or one with no patches counts as not hooked.
        /// </summary>
        private static bool Has(System.Reflection.MethodBase method, string name, bool finalizer = false)
        {
            if (method == null) return false;
            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            IEnumerable<Patch> list = finalizer ? info.Finalizers : info.Prefixes;
            foreach (Patch patch in list)
            {
                if (patch.PatchMethod != null && patch.PatchMethod.DeclaringType == typeof(ItemSafePatches) && patch.PatchMethod.Name == name) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the integer stored under the unique key "invrows" and gives it to
        /// ItemSafeMath.VanillaRows. A missing player, a missing key or a value that is not a
        /// number falls back to VanillaRows(false, 0).
        /// </summary>
        internal static int VanillaRows([CanBeNull] Player player)
        {
            string raw;
            if (player != null && player.TryGetUniqueKeyValue(RowsKey, out raw) && int.TryParse(raw, out int rows)) return ItemSafeMath.VanillaRows(true, rows);
            return ItemSafeMath.VanillaRows(false, 0);
        }

        /// <summary>
        /// Row count stored under MP_SlotsBase in custom data; anything missing, non-numeric, zero
        /// or negative gives 0.
        /// </summary>
        private static int PanelBase([CanBeNull] Player player)
        {
            string raw;
            if (player?.m_customData != null && player.m_customData.TryGetValue(PanelKey, out raw) && int.TryParse(raw, out int rows) && rows > 0) return rows;
            return 0;
        }

        /// <summary>
        /// An item is bound when its drop prefab was registered through Jotunn by CysaRa or by a
        /// mod that hard-depends on it.
        /// </summary>
        internal static bool Bound(ItemDrop.ItemData item)
        {
            return (item?.m_dropPrefab != null) && BoundName(item.m_dropPrefab.name);
        }

        /// <summary>
        /// A prefab with no Jotunn CustomItem, no source mod, or an empty GUID is not bound. A
        /// lookup that throws is logged and also counts as not bound.
        /// </summary>
        internal static bool BoundName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            try
            {
                CustomItem custom = ItemManager.Instance.GetItem(prefab);
                BepInEx.BepInPlugin source = custom?.SourceMod;
                if (source == null || string.IsNullOrEmpty(source.GUID)) return false;
                if (string.Equals(source.GUID, "cysara", StringComparison.Ordinal)) return true;
                return Needs(source.GUID);
            }
            catch (Exception err)
            {
                Plugin.Detail("The item-safe store could not tell who added " + prefab + ": " + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Mods absent from the Chainloader, and mods that only soft-depend on CysaRa, are cached
        /// as false. A hard dependency is cached as true.
        /// </summary>
        private static bool Needs(string guid)
        {
            if (NeedsUs.TryGetValue(guid, out bool known)) return known;
            bool mine = false;
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) && info?.Dependencies != null)
            {
                foreach (BepInDependency dep in info.Dependencies)
                {
                    if (dep == null || !string.Equals(dep.DependencyGUID, "cysara", StringComparison.Ordinal)) continue;
                    if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    {
                        mine = true;
                        break;
                    }
                }
            }
            NeedsUs[guid] = mine;
            return mine;
        }

        /// <summary>
        /// Decides what Strip lifts out. Bound items always go, whatever their cell. When rows is
        /// true, so are items whose cell the game's own rows would not hold. For example, with 4
        /// vanilla rows, a stack at y 5 goes only if ItemSafeMath.GameHolds rejects that cell.
        /// Items with no prefab or shared data are always left.
        /// </summary>
        internal static bool Stashes(ItemDrop.ItemData item, int vanillaRows, bool rows)
        {
            if (item?.m_dropPrefab == null || item.m_shared == null) return false;
            if (Bound(item)) return true;
            return rows && !ItemSafeMath.GameHolds(item.m_gridPos.x, item.m_gridPos.y, vanillaRows);
        }

        /// <summary>
        /// Serializes one stack with the game's own Inventory.Save by adding it to an empty scratch
        /// inventory. The item keeps its grid position and equipped flag in the entry.
        /// </summary>
        internal static string Pack(ItemDrop.ItemData item)
        {
            Inventory copy = new Inventory("", null, Wide, Wide);
            // The list is cleared in finally, so the scratch inventory never keeps the real item
            // even if Save throws.
            copy.GetAllItems().Add(item);
            ZPackage pkg = new ZPackage();
            try
            {
                copy.Save(pkg);
            }
            finally
            {
                copy.GetAllItems().Clear();
            }
            return pkg.GetBase64();
        }

        /// <summary>
        /// Inverse of Pack: loads the entry into a scratch inventory and detaches the first item it
        /// produces. It returns null when the load yields no item.
        /// </summary>
        internal static ItemDrop.ItemData Read(string entry)
        {
            Inventory copy = new Inventory("", null, Wide, Wide);
            copy.Load(new ZPackage(entry));
            List<ItemDrop.ItemData> items = copy.GetAllItems();
            if (items.Count == 0) return null;
            ItemDrop.ItemData item = items[0];
            items.Clear();
            return item;
        }

        /// <summary>
        /// Reads the entry's header and first item by hand, without Inventory.Load, to get the
        /// prefab hash and saved cell. It returns false for a zero item count, a zero hash or any
        /// read error.
        /// </summary>
        internal static bool Peek(string entry, out int hash, out int x, out int y)
        {
            hash = 0;
            x = -1;
            y = -1;
            try
            {
                ZPackage pkg = new ZPackage(entry);
                // The entry begins with the inventory format version, then the item count, then
                // the item data, following the layout Inventory.Save wrote in Pack.
                Version.Item format = (Version.Item)pkg.ReadInt();
                if (pkg.ReadUShort() < 1) return false;
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                hash = ItemDrop.ItemData.Load(pkg, item, format);
                x = item.m_gridPos.x;
                y = item.m_gridPos.y;
                return hash != 0;
            }
            catch (Exception err)
            {
                Plugin.Detail("The item-safe store could not peek at a saved item: " + err.Message);
            }
            return false;
        }

        [CanBeNull]
        internal static GameObject PrefabOf(int hash)
        {
            // Returns null when ObjectDB is not up yet or the hash is unknown. Callers treat that
            // as "the mod that makes this item is not loaded".
            if (hash == 0 || ObjectDB.instance == null) return null;
            return ObjectDB.instance.GetItemPrefab(hash);
        }

        /// <summary>
        /// Occupied cells of the bag as ItemSafeMath.Cell keys, so Place can test and claim free
        /// cells without scanning the item list.
        /// </summary>
        private static HashSet<int> Taken([NotNull] Inventory bag)
        {
            HashSet<int> taken = new HashSet<int>();
            List<ItemDrop.ItemData> items = bag.GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item != null) taken.Add(ItemSafeMath.Cell(item.m_gridPos.x, item.m_gridPos.y));
            }
            return taken;
        }

        /// <summary>
        /// Entries currently stored for the character. An absent key, or one in an unknown format,
        /// gives an empty list, so a newer store is never split or rewritten.
        /// </summary>
        internal static List<string> Waiting([CanBeNull] Player player)
        {
            string raw;
            if (player?.m_customData == null || !player.m_customData.TryGetValue(Key, out raw) || !Known(raw)) return new List<string>();
            return ItemSafeMath.Split(raw, Format);
        }

        /// <summary>
        /// Joins the entries and stores them under Key. When Join returns null, which callers rely
        /// on for an empty list, the key is removed instead of being left stale.
        /// </summary>
        private static void Write([CanBeNull] Player player, [CanBeNull] List<string> entries)
        {
            if (player?.m_customData == null) return;
            string raw = ItemSafeMath.Join(entries, Format);
            if (raw == null) player.m_customData.Remove(Key);
            else player.m_customData[Key] = raw;
        }

        /// <summary>
        /// First step of a save. It records the character and bag and keeps the key's current value
        /// so Saved can undo Unstrip's write. It also clears leftovers from any earlier save.
        /// </summary>
        internal static void Saving([CanBeNull] Player player)
        {
            _saving = player;
            _savingBag = player?.GetInventory();
            _before = null;
            _wroteKey = false;
            _out = null;
            _entries = null;
            string raw;
            if (player?.m_customData != null && player.m_customData.TryGetValue(Key, out raw)) _before = raw;
        }

        /// <summary>
        /// Runs at the start of the bag's save. It lifts every stack Stashes picks out of the item
        /// list, so the game writes the bag without them. The packed entries wait in _entries for
        /// Unstrip.
        /// </summary>
        internal static void Strip(Inventory bag)
        {
            _out = null;
            _entries = null;
            Player player = _saving;
            // Only the bag recorded by Saving is stripped; other inventories saving in between
            // keep all their items.
            if (player == null || bag == null || bag != _savingBag || player.m_customData == null || !On || !Ready()) return;
            // A stored list in an unknown format means the store was written by a newer release.
            // In that case, nothing is lifted, so that list stays exactly as it is.
            if (_before != null && !Known(_before))
            {
                TellNewer();
                return;
            }
            try
            {
                List<ItemDrop.ItemData> items = bag.GetAllItems();
                // With another slot mod present, only bound items are lifted; that mod's row items
                // stay for it to save.
                bool rows = !Foreign();
                int vanillaRows = VanillaRows(player);
                List<KeyValuePair<int, ItemDrop.ItemData>> taken = new List<KeyValuePair<int, ItemDrop.ItemData>>();
                List<string> entries = new List<string>();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (!Stashes(item, vanillaRows, rows)) continue;
                    string entry = Pack(item);
                    if (string.IsNullOrEmpty(entry)) continue;
                    taken.Add(new KeyValuePair<int, ItemDrop.ItemData>(i, item));
                    entries.Add(entry);
                }
                // Nothing to lift: _out stays null, so Unstrip and Saved do nothing for this save.
                if (taken.Count == 0) return;
                _out = taken;
                _entries = entries;
                // Indices were gathered in ascending order, so removing from the last one
                // backwards keeps the earlier indices valid. For example, lifting indices 1 and 3
                // from [A,B,C,D] removes D then B, leaving [A,C].
                for (int i = taken.Count - 1; i >= 0; i--) items.RemoveAt(taken[i].Key);
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("The item-safe store could not set items aside for this save, so the character is saved the game's own way: " + err.Message);
                // If the loop threw, _out is still null and nothing was removed. If removal threw,
                // _out is already set, so PutBack returns the stacks.
                PutBack(bag);
            }
        }

        /// <summary>
        /// Runs when the bag's save ends; wrote tells whether that save succeeded. The stacks
        /// always go back. The entries are only added to the store when the save succeeded, so a
        /// failed save cannot record items that are also still in the bag.
        /// </summary>
        internal static void Unstrip(Inventory bag, bool wrote)
        {
            if (_out == null || bag == null || bag != _savingBag) return;
            List<string> entries = _entries;
            int count = _out.Count;
            PutBack(bag);
            if (!wrote || entries == null || _saving?.m_customData == null) return;
            // New entries are appended after those still waiting from earlier loads, so stacks
            // that could not be placed yet are carried into this save too.
            List<string> keep = new List<string>(Waiting(_saving));
            keep.AddRange(entries);
            string raw = ItemSafeMath.Join(keep, Format);
            if (raw == null) return;
            _saving.m_customData[Key] = raw;
            // Marks that Key now differs from the value Saving saw, so Saved knows to restore it.
            _wroteKey = true;
            LastSaved = raw;
            LastStripped = count;
        }

        /// <summary>
        /// Reinserts the lifted stacks at their old indices in ascending order, which rebuilds the
        /// original order. With [A,C] and B at 1 and D at 3, inserting gives [A,B,C] and then
        /// [A,B,C,D]. Indices past the end are clamped, and stacks already present are skipped.
        /// </summary>
        private static void PutBack(Inventory bag)
        {
            List<KeyValuePair<int, ItemDrop.ItemData>> taken = _out;
            _out = null;
            _entries = null;
            if (taken == null || bag == null) return;
            List<ItemDrop.ItemData> items = bag.GetAllItems();
            foreach (KeyValuePair<int, ItemDrop.ItemData> pair in taken)
            {
                if (!items.Contains(pair.Value)) items.Insert(Mathf.Clamp(pair.Key, 0, items.Count), pair.Value);
            }
        }

        /// <summary>
        /// Last step of a save. It returns any stacks still lifted and puts Key back to its
        /// pre-save value, or removes it if there was none. The finally block resets all per-save
        /// state even if that throws.
        /// </summary>
        internal static void Saved([CanBeNull] Player player)
        {
            try
            {
                if (_out != null && _savingBag != null) PutBack(_savingBag);
                if (_wroteKey && player != null && player == _saving && player.m_customData != null)
                {
                    if (_before == null) player.m_customData.Remove(Key);
                    else player.m_customData[Key] = _before;
                }
            }
            finally
            {
                _saving = null;
                _savingBag = null;
                _before = null;
                _wroteKey = false;
                _out = null;
                _entries = null;
            }
        }

        /// <summary>
        /// Logs the newer-store warning once per session, however many times it is reached.
        /// </summary>
        private static void TellNewer()
        {
            if (_toldNewer) return;
            _toldNewer = true;
            Plugin.Log.LogWarning("This character's item-safe store was written by a newer CysaRa, so this one leaves it exactly as it is and saves the rest the game's own way.");
        }

        /// <summary>
        /// Puts stored stacks back into the bag of a character being loaded. Hold skips the whole
        /// pass. Entries that cannot be placed, or whose item prefab is not loaded, are written
        /// back to wait for TryWaiting.
        /// </summary>
        internal static void Restore([CanBeNull] Player player)
        {
            LastBack = 0;
            string raw;
            if (Hold || player?.m_customData == null || !player.m_customData.TryGetValue(Key, out raw)) return;
            if (!Known(raw))
            {
                TellNewer();
                return;
            }
            Inventory bag = player.GetInventory();
            if (bag == null) return;
            List<string> entries = ItemSafeMath.Split(raw, Format);
            List<string> keep = new List<string>();
            bool foreign = Foreign();
            int vanillaRows = VanillaRows(player);
            // Rows open to restored stacks come from ItemSafeMath.PlainRows, using the equipment
            // panel's base row only when EquipmentSlots wants the panel.
            int usable = ItemSafeMath.PlainRows(EquipmentSlots.Wanted ? PanelBase(player) : 0, vanillaRows);
            // Without another slot mod, stacks may go back up to row 32. With one, they are kept
            // within the game's own row count.
            int keepRows = foreign ? vanillaRows : 32;
            int width = Mathf.Max(1, bag.GetWidth());
            HashSet<int> taken = Taken(bag);
            int back = 0;
            foreach (string entry in entries)
            {
                // wear is true here, so a stack saved while equipped comes back still flagged as
                // equipped.
                if (Place(bag, entry, taken, width, usable, keepRows, wear: true)) back++;
                else keep.Add(entry);
            }
            Write(player, keep);
            LastBack = back;
            if (back > 0)
            {
                // Weight is recalculated only when something was added, because the stacks were
                // added to the item list directly.
                Reweigh?.Invoke(bag);
                Plugin.Log.LogInfo("The item-safe store put " + back + " item stack(s) back into the bag of " + (string.IsNullOrEmpty(player.GetPlayerName()) ? "a character being loaded" : player.GetPlayerName()) + (keep.Count > 0 ? ", and " + keep.Count + " wait for a free cell or for the part of CysaRa that makes them." : "."));
            }
        }

        /// <summary>
        /// Places one entry into the bag. The prefab must exist, and ItemSafeMath.Spot must find a
        /// cell using the saved x and y, the bag width and the two row limits. The chosen cell is
        /// claimed in taken so later entries in the same pass cannot land on it. Any error keeps
        /// the entry back and returns false.
        /// </summary>
        private static bool Place(Inventory bag, string entry, HashSet<int> taken, int width, int plain, int keep, bool wear)
        {
            try
            {
                if (!Peek(entry, out int hash, out int x, out int y) || PrefabOf(hash) == null) return false;
                if (!ItemSafeMath.Spot(taken, x, y, width, plain, keep, out int packedX, out int packedY)) return false;
                ItemDrop.ItemData item = Read(entry);
                if (item == null) return false;
                item.m_gridPos = new Vector2i(packedX, packedY);
                // For late placements, the equipped flag is cleared so a stack put into the bag
                // mid-play is not marked as worn without being equipped.
                if (!wear) item.m_equipped = false;
                bag.GetAllItems().Add(item);
                taken.Add(ItemSafeMath.Cell(packedX, packedY));
                return true;
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("The item-safe store kept one item back, it could not be read: " + err.Message);
            }
            return false;
        }

        /// <summary>
        /// Makes the next Tick retry waiting entries at once and lets the waiting messages show
        /// again.
        /// </summary>
        internal static void Soon()
        {
            _nextTry = 0f;
            _toldFor = null;
        }

        /// <summary>
        /// Skips the check while the local character is missing, dead or has no bag or custom data.
        /// Errors are logged and the next Tick tries again.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.m_customData == null || player.GetInventory() == null) return;
            try
            {
                // Waiting entries are retried at most once every RetryEvery seconds; Auto runs on
                // every Tick.
                if (Time.time >= _nextTry)
                {
                    _nextTry = Time.time + RetryEvery;
                    TryWaiting(player);
                }
                Auto(player);
            }
            catch (Exception err)
            {
                Plugin.Log.LogWarning("The item-safe store check hit a problem and tries again shortly: " + err.Message);
            }
        }

        /// <summary>
        /// Retries the waiting entries while the character is in play. Entries whose prefab is not
        /// loaded count as bound. Placeable ones go into free cells, and the rest stay as held. The
        /// store is only rewritten when at least one stack went back.
        /// </summary>
        private static void TryWaiting(Player player)
        {
            string raw;
            if (!player.m_customData.TryGetValue(Key, out raw)) return;
            if (!Known(raw))
            {
                TellNewer();
                return;
            }
            Inventory bag = player.GetInventory();
            bool foreign = Foreign();
            List<string> entries = ItemSafeMath.Split(raw, Format);
            List<string> keep = new List<string>();
            int back = 0;
            int held = 0;
            int bound = 0;
            int width = Mathf.Max(1, bag.GetWidth());
            // When the equipment panel reserves rows starting at some row, placed stacks stay
            // above that row; otherwise the whole bag height is open.
            int reserved = EquipmentSlots.ReservedFrom(bag);
            int readOnly = reserved >= 0 ? reserved : bag.GetHeight();
            HashSet<int> taken = Taken(bag);
            foreach (string entry in entries)
            {
                if (!Peek(entry, out int hash, out _, out _) || PrefabOf(hash) == null)
                {
                    bound++;
                    keep.Add(entry);
                    continue;
                }
                // With another slot mod present, nothing is placed, so every loadable entry counts
                // as held.
                if (!foreign && Place(bag, entry, taken, width, readOnly, bag.GetHeight(), wear: false)) back++;
                else
                {
                    held++;
                    keep.Add(entry);
                }
            }
            if (back > 0)
            {
                Write(player, keep);
                // Changed is raised so the game refreshes the bag after items were added to its
                // list directly.
                Changed?.Invoke(bag, false, false);
                player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("itemsafe1121_back", back));
                Plugin.Log.LogInfo("The item-safe store put " + back + " waiting item stack(s) into free bag cells.");
            }
            if ((held > 0 || bound > 0) && _toldFor != player)
            {
                _toldFor = player;
                if (held > 0) player.Message(MessageHud.MessageType.TopLeft, Loc.Plural(foreign ? "itemsafe1121_waiting_foreign" : "itemsafe1121_waiting", held));
                if (bound > 0) player.Message(MessageHud.MessageType.TopLeft, Loc.Plural("itemsafe1121_waiting_mod", bound));
                Plugin.Log.LogInfo("The item-safe store holds " + (held + bound) + " item stack(s) for this character: " + held + " wait for a free bag cell" + (foreign ? " (another slot mod owns the bag rows)" : "") + " and " + bound + " for the part of CysaRa that makes them.");
            }
        }

        /// <summary>
        /// The character counts as steady only when alive, on the ground, and not teleporting, in a
        /// cutscene, swimming, attached or on a ship. No item may be mid-drag in the inventory
        /// screen, and that test is skipped when the drag field could not be reached.
        /// </summary>
        internal static bool Steady(Player player)
        {
            if (player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene() || !player.IsOnGround() || player.IsSwimming() || player.IsAttached() || player.IsAttachedToShip() || player.GetStandingOnShip() != null) return false;
            InventoryGui gui = InventoryGui.instance;
            return gui == null || DragItem == null || DragItem(gui) == null;
        }

        /// <summary>
        /// Stacks the game's own rows could not hold: unbound items at cells GameHolds rejects.
        /// This is empty when another slot mod is loaded.
        /// </summary>
        internal static List<ItemDrop.ItemData> Unheld([CanBeNull] Player player)
        {
            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            Inventory bag = player?.GetInventory();
            if (bag == null || Foreign()) return taken;
            int vanillaRows = VanillaRows(player);
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_shared == null || Bound(item)) continue;
                if (!ItemSafeMath.GameHolds(item.m_gridPos.x, item.m_gridPos.y, vanillaRows)) taken.Add(item);
            }
            return taken;
        }

        /// <summary>
        /// Stacks left in rows past BagRows.Most. Equipped and bound items are skipped, so only
        /// loose unbound stacks are returned. This is empty when another slot mod is loaded.
        /// </summary>
        internal static List<ItemDrop.ItemData> Gone([CanBeNull] Player player)
        {
            List<ItemDrop.ItemData> empty = new List<ItemDrop.ItemData>();
            Inventory bag = player?.GetInventory();
            if (bag == null || Foreign()) return empty;
            int limit = BagRows.Most;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                if (!ItemSafeMath.PastLimit(item.m_gridPos.y, limit) || item.m_equipped || player.IsItemEquiped(item) || Bound(item)) continue;
                empty.Add(item);
            }
            return empty;
        }

        /// <summary>
        /// Waiting entries that could go into a chest now: the prefab is loaded and the item is not
        /// bound. Entries that cannot be peeked are skipped.
        /// </summary>
        internal static List<string> Restorable([CanBeNull] Player player)
        {
            List<string> ok = new List<string>();
            foreach (string entry in Waiting(player))
            {
                if (!Peek(entry, out int hash, out _, out _)) continue;
                GameObject prefab = PrefabOf(hash);
                if (prefab == null || BoundName(prefab.name)) continue;
                ok.Add(entry);
            }
            return ok;
        }

        /// <summary>
        /// Empties rows past the limit into a chest once the conditions have held for AutoWait
        /// seconds in a row. Any failed condition, or an empty Gone list, resets the countdown. For
        /// example, if items appear at time 100, the first Tick only starts the countdown. The move
        /// happens on the first Tick where ItemSafeMath.Waited accepts 100, the current time and
        /// 30.
        /// </summary>
        private static void Auto(Player player)
        {
            if (EmptyIntoChest == null || !EmptyIntoChest.Value || Foreign() || !Steady(player))
            {
                _autoSince = -1f;
                return;
            }
            List<ItemDrop.ItemData> items = Gone(player);
            if (items.Count == 0)
            {
                _autoSince = -1f;
                return;
            }
            if (_autoSince < 0f)
            {
                _autoSince = Time.time;
                return;
            }
            // The countdown ends before the move, so a failed move does not retry on every Tick
            // and instead starts a new wait.
            if (!ItemSafeMath.Waited(_autoSince, Time.time, AutoWait)) return;
            _autoSince = -1f;
            int moved = MoveToChest(player, items, null, out Container chest);
            if (moved > 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.Plural("itemsafe1121_auto", moved, BagRows.Most));
                Plugin.Log.LogInfo("Rows that go away empty into a chest: " + moved + " item stack(s) left in rows past " + BagRows.Most + " went into a chest at " + player.transform.position.ToString("F0") + ".");
            }
            else if (moved < 0) Plugin.Log.LogWarning("Rows that go away empty into a chest could not make a chest here, so the items stay in the kept rows.");
        }

        /// <summary>
        /// Console and RPC path: moves both unheld bag stacks and restorable stored entries into
        /// one chest. It returns the text to show, which includes refusals for a dead, missing or
        /// unsteady character.
        /// </summary>
        internal static string Chest([CanBeNull] Player player)
        {
            if (player == null || player.IsDead()) return Loc.T("itemsafe1121_not_now");
            if (!Steady(player)) return Loc.T("itemsafe1121_not_here");
            List<ItemDrop.ItemData> held = Unheld(player);
            List<string> waiting = Restorable(player);
            if (held.Count + waiting.Count == 0) return Loc.T("itemsafe1121_nothing");
            int moved = MoveToChest(player, held, waiting, out Container chest);
            if (moved < 0) return Loc.T("itemsafe1121_no_chest");
            string message = Loc.Plural("itemsafe1121_moved", moved);
            player.Message(MessageHud.MessageType.Center, message);
            Plugin.Log.LogInfo("mp_itemsafe chest: " + moved + " item stack(s) the game cannot hold without CysaRa went into a chest at " + player.transform.position.ToString("F0") + ".");
            return message;
        }

        /// <summary>
        /// Returns the number of stacks moved, or -1 when the character has no bag or no chest
        /// could be made. Bag items are unequipped, stripped of MP_Slot and moved. Entries are read
        /// and added. Entries that made it into the chest are removed from the store.
        /// </summary>
        internal static int MoveToChest(Player player, List<ItemDrop.ItemData> items, List<string> entries, out Container chest)
        {
            chest = null;
            Inventory mine = player?.GetInventory();
            if (mine == null) return -1;
            chest = MakeChest(player);
            if (chest == null) return -1;
            Inventory box = chest.GetInventory();
            int width = Mathf.Max(1, box.GetWidth());
            // Each new stack goes to the cell after the chest's current item count, laid out by
            // ItemSafeMath.Packed across the chest width.
            int cells = box.GetAllItems().Count;
            int moved = 0;
            List<string> used = new List<string>();
            try
            {
                if (items != null)
                {
                    foreach (ItemDrop.ItemData item in items)
                    {
                        if (item == null || !mine.ContainsItem(item)) continue;
                        // Equipment effects are skipped because the item leaves the character
                        // immediately.
                        if (item.m_equipped || player.IsItemEquiped(item)) player.UnequipItem(item, triggerEquipEffects: false);
                        item.m_customData?.Remove("MP_Slot");
                        mine.GetAllItems().Remove(item);
                        ItemSafeMath.Packed(cells, width, out int packedX, out int packedY);
                        item.m_gridPos = new Vector2i(packedX, packedY);
                        item.m_equipped = false;
                        box.GetAllItems().Add(item);
                        cells++;
                        moved++;
                    }
                }
                if (entries != null)
                {
                    foreach (string entry in entries)
                    {
                        ItemDrop.ItemData item = Read(entry);
                        if (item == null) continue;
                        ItemSafeMath.Packed(cells, width, out int packedX, out int packedY);
                        item.m_gridPos = new Vector2i(packedX, packedY);
                        item.m_equipped = false;
                        item.m_customData?.Remove("MP_Slot");
                        box.GetAllItems().Add(item);
                        used.Add(entry);
                        cells++;
                        moved++;
                    }
                }
            }
            finally
            {
                // In finally, the chest grows to fit every cell used so far and both inventories
                // are refreshed. The store drops the entries already moved, so a throw partway
                // through neither loses nor duplicates them.
                box.SetHeight(Mathf.Max(box.GetHeight(), ItemSafeMath.RowsFor(cells, width)));
                Changed?.Invoke(box, false, false);
                Changed?.Invoke(mine, false, false);
                if (used.Count > 0)
                {
                    List<string> keep = Waiting(player);
                    foreach (string entry in used) keep.Remove(entry);
                    Write(player, keep);
                }
            }
            return moved;
        }

        /// <summary>
        /// Builds the chest by instantiating the player's tombstone prefab at the character's
        /// centre. It returns null, after destroying the copy, when the prefab, Container,
        /// TombStone or a valid ZNetView is missing.
        /// </summary>
        [CanBeNull]
        private static Container MakeChest(Player player)
        {
            GameObject prefab = player.m_tombstone;
            if (prefab == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(prefab, player.GetCenterPoint(), player.transform.rotation);
            Container box = copy.GetComponent<Container>();
            TombStone stone = copy.GetComponent<TombStone>();
            ZNetView nview = copy.GetComponent<ZNetView>();
            if (box == null || stone == null || nview == null || !nview.IsValid() || box.GetInventory() == null)
            {
                // A valid network view is destroyed through ZNetView so its ZDO goes too;
                // otherwise only the local object is removed.
                if (nview != null && nview.IsValid()) nview.Destroy();
                else UnityEngine.Object.Destroy(copy);
                return null;
            }
            // The mark is set on the ZDO so IsChest can tell these chests apart from real death
            // tombstones.
            nview.GetZDO().Set(ChestMark, true);
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // The tombstone is owned by the profile's name and ID when a game profile exists,
            // otherwise by the character's own.
            stone.Setup(profile != null ? profile.GetName() : player.GetPlayerName(), profile != null ? profile.GetPlayerID() : player.GetPlayerID());
            return box;
        }

        /// <summary>
        /// Reads the tombstone's network view through the field accessor. It returns false when
        /// that accessor is missing or the view is not valid.
        /// </summary>
        internal static bool IsChest([CanBeNull] TombStone stone)
        {
            ZNetView nview = stone != null ? TombView?.Invoke(stone) : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(ChestMark, false);
        }

        /// <summary>
        /// Requires both a TombStone and the ZDO mark, so an ordinary container that happens to
        /// carry the flag does not count.
        /// </summary>
        internal static bool IsChest([CanBeNull] Container container)
        {
            ZNetView nview = container != null ? container.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() && container.GetComponent<TombStone>() != null && nview.GetZDO().GetBool(ChestMark, false);
        }

        /// <summary>
        /// Lines for the status subcommand: whether the store is on, counts of unheld, bound-in-bag
        /// and waiting stacks, a note when another slot mod is loaded, and a hint.
        /// </summary>
        internal static List<string> Status([CanBeNull] Player player)
        {
            List<string> lines = new List<string>();
            if (player == null)
            {
                lines.Add(Loc.T("itemsafe1121_not_now"));
                return lines;
            }
            int held = Unheld(player).Count;
            int bound = 0;
            Inventory bag = player.GetInventory();
            if (bag != null)
            {
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    if (Bound(item)) bound++;
                }
            }
            int waiting = Waiting(player).Count;
            lines.Add(Loc.T(On ? "itemsafe1121_status_on" : "itemsafe1121_status_off"));
            lines.Add(Loc.T("itemsafe1121_status_counts", held, bound, waiting));
            if (Foreign()) lines.Add(Loc.T("itemsafe1121_status_foreign"));
            lines.Add(Loc.T(On ? "itemsafe1121_status_hint" : "itemsafe1121_status_hint_off"));
            return lines;
        }

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal context = args?.Context;
            // The first argument after the command name picks the subcommand, case-insensitively;
            // anything else or nothing prints the status.
            string sub = args != null && args.Length > 1 ? args[1].Trim().ToLowerInvariant() : "";
            Player player = Player.m_localPlayer;
            switch (sub)
            {
                case "chest":
                    context?.AddString(Chest(player));
                    break;
                case "all":
                    context?.AddString(AskEveryone());
                    break;
                default:
                    foreach (string line in Status(player)) context?.AddString(line);
                    break;
            }
        }

        /// <summary>
        /// Starts the request that sends every online player's unheld items into chests. A server
        /// broadcasts GoRpc directly, while a client asks the server through AskRpc so the server
        /// can check admin rights.
        /// </summary>
        internal static string AskEveryone()
        {
            if (!AdminPanel.AdminAvailable) return Loc.T("admin_not_admin");
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return Loc.T("itemsafe1121_no_world");
            if (net.IsServer())
            {
                Plugin.Log.LogInfo("mp_itemsafe all: asking every player online to put what the game cannot hold without CysaRa into a chest at their feet.");
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, GoRpc, new ZPackage());
                return Loc.T("itemsafe1121_asked");
            }
            // A client without a server peer has no world to ask, so it gets the no-world message.
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return Loc.T("itemsafe1121_no_world");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new ZPackage());
            return Loc.T("itemsafe1121_asked");
        }

        /// <summary>
        /// Server-side handler for AskRpc. It drops requests from a sender who asked within
        /// AskCooldown seconds, then refuses senders who are not admins or whose host name fails
        /// AdminLock. Only then does it broadcast GoRpc.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;
            float now = Time.realtimeSinceStartup;
            // The timestamp is stored before the admin checks, so refused senders are rate limited
            // too.
            if (LastAsk.TryGetValue(sender, out float previous) && now - previous < AskCooldown) return;
            LastAsk[sender] = now;
            ZNetPeer peer = net.GetPeer(sender);
            string name = peer == null ? sender.ToString() : peer.m_playerName ?? sender.ToString();
            if (!AdminPanel.IsAdmin(sender))
            {
                Plugin.Log.LogWarning("Peer " + sender + " (" + name + ") asked every player to empty their item-safe rows into chests without being an admin, so nothing happened.");
                return;
            }
            if (peer != null && peer.m_socket != null && !AdminLock.PeerAllowed(peer.m_socket.GetHostName()))
            {
                Plugin.Log.LogWarning("Peer " + sender + " (" + name + ") is an admin but isn't on Admin panel Steam IDs, so their item-safe request was refused.");
                return;
            }
            Plugin.Log.LogInfo(name + " asked every player online to put what the game cannot hold without CysaRa into a chest at their feet.");
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, GoRpc, new ZPackage());
        }

        /// <summary>
        /// Client handler for GoRpc. It acts only on calls that ConfigSync accepts as coming from
        /// the server, then runs Chest for the local character and shows the result at the top
        /// left.
        /// </summary>
        internal static void OnGo(long sender, ZPackage package)
        {
            if (!ConfigSync.FromServer(sender)) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string message = Chest(player);
            player.Message(MessageHud.MessageType.TopLeft, message);
        }
    }
}
