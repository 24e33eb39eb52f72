using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using static CysaRa.Content.Supporters;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The legendaries that changed address.
///
/// Some legendaries that used to come from a vault slot now have their own prefab in the mod.
/// The list of them is shipped as a resource. An item that is already in the world or on a
/// player still points at the old prefab, so it is pointed at the new one when its inventory
/// is loaded, when a stand shows it, or when it lies on the ground.
/// </summary>
[HarmonyPatch]
internal static class VaultMoves
{
    /// <summary>
    /// One moved legendary, indexed three ways so an inventory item, a stand value and a ground
    /// item can each find it by what it holds.
    /// </summary>
    internal sealed class Move
    {
        internal int Slot;
        internal string Id;
        internal string Prefab;
        internal string From;
        internal int FromHash;
    }

    /// <summary>
    /// A later row for the same slot, old prefab name or hash replaces the earlier one in that map
    /// only.
    /// </summary>
    private static readonly Dictionary<int, Move> BySlot = new Dictionary<int, Move>();
    private static readonly Dictionary<string, Move> ByFrom = new Dictionary<string, Move>(StringComparer.Ordinal);
    private static readonly Dictionary<int, Move> ByHash = new Dictionary<int, Move>();

    /// <summary>
    /// Set before reading, so a missing or broken resource is tried once per session and every
    /// lookup then finds nothing.
    /// </summary>
    private static bool _read;

    private const string Resource = "CysaRa.Vault.moved_slots.json";

    /// <summary>
    /// One sentence per old address and place, not per item. A player carrying three old rings should not
    /// be told three times.
    /// </summary>
    private static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);

    private static void Read()
    {
        if (_read)
        {
            return;
        }

        // Marked read up front so a throw partway through does not retry; rows read before the
        // throw stay usable.
        _read = true;
        try
        {
            using var stream = typeof(VaultMoves).Assembly.GetManifestResourceStream(Resource);
            if (stream == null)
            {
                return;
            }
            using var reader = new StreamReader(stream, Encoding.UTF8);

            var root = MiniJson.Parse(reader.ReadToEnd()) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("moved", out var moved) || !(moved is List<object> list))
            {
                return;
            }
            foreach (var entry in list)
            {
                // The JSON parser gives numbers as doubles, so a slot written as text or left out
                // skips the row.
                if (!(entry is Dictionary<string, object> row) || !row.TryGetValue("slot", out var slotObject) || !(slotObject is double slotNumber))
                {
                    continue;
                }

                // The cast drops any fraction: a slot of 7.9 becomes 7.
                var slot = (int)slotNumber;
                var id = row.TryGetValue("id", out var idObject) ? idObject as string ?? "" : "";
                var prefab = row.TryGetValue("prefab", out var prefabObject) ? prefabObject as string ?? "" : "";
                // Only slots 1 to 100 with both an id and a target prefab are kept.
                if (slot < 1 || slot > 100 || id.Length == 0 || prefab.Length == 0)
                {
                    continue;
                }

                var from = LegendDefinitions.SlotPrefab(slot);
                // The hash is kept so stands, which store only a hash, can be matched without a
                // name.
                var move = new Move { Slot = slot, Id = id, Prefab = prefab, From = from, FromHash = from.GetStableHashCode() };
                BySlot[slot] = move;
                ByFrom[from] = move;
                ByHash[move.FromHash] = move;
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Supporter legendaries: the list of legendaries that moved into the mod could not be read: " + exception.Message);
        }
    }

    internal static Move ForSlot(int slot)
    {
        Read();
        return BySlot.TryGetValue(slot, out var move) ? move : null;
    }

    /// <summary>The prefab a vault slot's old prefab moved to, or null when that prefab did not move.</summary>
    internal static string MovedTo(string from)
    {
        if (string.IsNullOrEmpty(from))
        {
            return null;
        }
        Read();
        return ByFrom.TryGetValue(from, out var move) ? move.Prefab : null;
    }

    private static Move ForPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return null;
        }
        Read();
        return ByFrom.TryGetValue(prefab.name, out var move) ? move : null;
    }

    /// <summary>The prefab the item moved to, if the game knows it as an item.</summary>
    private static GameObject Home(Move move)
    {
        if (move == null || ObjectDB.instance == null)
        {
            return null;
        }
        var value = ObjectDB.instance.GetItemPrefab(move.Prefab);
        var drop = value != null ? value.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? value : null;
    }

    private static void Tell(Move move, string where)
    {
        // Both the once-per-place rule and the cap of 50 lines bound the log; past 50 nothing more
        // is logged.
        if (Told.Count >= 50 || !Told.Add(move.From + ":" + where))
        {
            return;
        }
        Plugin.Log.LogInfo("Supporter legendaries: a " + move.From + " " + where + " was the " + move.Id
            + " from vault slot " + move.Slot + ", so it is now " + move.Prefab + ".");
    }

    /// <summary>
    /// Points each item of an inventory at its new address, in place.
    /// </summary>
    private static void Rehome(Inventory inventory)
    {
        if (inventory == null)
        {
            return;
        }
        // Items are changed in place, so their stack, quality and other data stay as they were.
        foreach (var item in inventory.GetAllItems())
        {
            var move = ForPrefab(item?.m_dropPrefab);
            // No home means the target prefab is not a registered item yet; the item is left on
            // its old prefab and tried again on a later load.
            var home = Home(move);
            if (home == null)
            {
                continue;
            }
            item.m_dropPrefab = home;
            item.m_shared = home.GetComponent<ItemDrop>().m_itemData.m_shared;
            Tell(move, "in " + inventory.GetName());
        }
    }

    /// <summary>
    /// Both Load overloads are patched so an inventory is rehomed whichever one reads it.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new Type[] { typeof(ZPackage) })]
    [HarmonyPostfix]
    private static void Loaded(Inventory __instance)
    {
        Rehome(__instance);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new Type[] { typeof(ZPackage), typeof(bool) })]
    [HarmonyPostfix]
    private static void LoadedToo(Inventory __instance)
    {
        Rehome(__instance);
    }

    /// <summary>
    /// Swaps the item hash an item-holding object stores under the given key.
    /// </summary>
    private static bool Swap(ZNetView view, int key)
    {
        // Only the owner writes the stored value; other clients see the change once it syncs.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return false;
        }

        var zdo = view.GetZDO();
        var hash = zdo.GetInt(key);
        // Zero is an empty key, which no move can match.
        if (hash == 0)
        {
            return false;
        }
        Read();
        if (!ByHash.TryGetValue(hash, out var move) || Home(move) == null)
        {
            return false;
        }
        // Stored as the hash of the new prefab name, the same form the lookup used for the old
        // one.
        zdo.Set(key, move.Prefab.GetStableHashCode());
        Tell(move, "on a stand");
        return true;
    }

    // An item stand.
    [HarmonyPatch(typeof(ItemStand), "UpdateVisual")]
    [HarmonyPrefix]
    private static void StandFirst(ItemStand __instance)
    {
        if (__instance != null)
        {
            Swap(__instance.GetComponent<ZNetView>(), ZDOVars.s_item);
        }
    }

    private static readonly List<int> StandKeys = new List<int>();

    /// <summary>The hash of a slot's key never changes, so it is worth remembering.</summary>
    private static int StandKey(int slot)
    {
        // Fills the cache up to the slot, so slot 2 first computes "0_item", "1_item" and
        // "2_item".
        while (StandKeys.Count <= slot)
        {
            StandKeys.Add((StandKeys.Count + "_item").GetStableHashCode());
        }
        return StandKeys[slot];
    }

    // A suit stand.
    [HarmonyPatch(typeof(ArmorStand), "UpdateVisual")]
    [HarmonyPrefix]
    private static void ArmorStandFirst(ArmorStand __instance)
    {
        if (__instance == null || __instance.m_slots == null)
        {
            return;
        }
        var view = __instance.GetComponent<ZNetView>();
        for (var slot = 0; slot < __instance.m_slots.Count; slot++)
        {
            Swap(view, StandKey(slot));
        }
    }

    // On the ground.
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    [HarmonyPostfix]
    private static void Dropped(ItemDrop __instance)
    {
        var data = __instance != null ? __instance.m_itemData : null;
        var move = ForPrefab(data?.m_dropPrefab);
        var home = Home(move);
        if (home == null)
        {
            return;
        }

        var view = __instance.GetComponent<ZNetView>();
        // Items placed as part of a build are left alone.
        if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(ZDOVars.s_piece))
        {
            return;
        }

        // A new drop is made rather than changing this one, so the world stores the new prefab;
        // the clone keeps stack and quality.
        var item = data.Clone();
        item.m_dropPrefab = home;
        item.m_shared = home.GetComponent<ItemDrop>().m_itemData.m_shared;
        var transform = __instance.transform;
        // If nothing was spawned, the old drop stays, so the item is never lost.
        if (ItemDrop.DropItem(item, 0, transform.position, transform.rotation) == null)
        {
            return;
        }
        // Destroyed only after the replacement exists.
        view.Destroy();
        Tell(move, "on the ground");
    }
}
