using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Recycles every recyclable item in the open chest in one go. What comes back goes into the chest first,
    /// then into the player's bag, and whatever still does not fit onto the ground beside them.
    /// The first press names what would go, the second one does it.
    /// </summary>
    [HarmonyPatch]
    internal static class ChestRecycle
    {
        internal static ConfigEntry<KeyboardShortcut> Key;

        /// <summary>
        /// How long the first press stays armed, in seconds of game time.
        /// </summary>
        private const float ArmSeconds = 4f;

        internal static bool On => Plugin.RecyclingEnabled != null && Plugin.RecyclingEnabled.Value
                                   && StepAside.AsideMod("recycle") == null;
        private static bool KeySet => Key != null && Key.Value.MainKey != KeyCode.None;
        private static Container _armed;
        private static float _armedUntil;

        /// <summary>
        /// Once set by an exception, the key is ignored for the rest of the session, so the error
        /// is logged only once.
        /// </summary>
        private static bool _failed;

        /// <summary>Whether the player may recycle this item.</summary>
        internal static bool Takes(Player player, ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || TrashAndRecycle.Protected(item)) return false;

            // An item carrying custom data is left alone.
            if (item.m_customData != null && item.m_customData.Count > 0) return false;

            return TrashAndRecycle.CanRecycle(player, item);
        }

        /// <summary>
        /// The summary names at most this many materials and counts the rest.
        /// </summary>
        private const int Named = 4;

        internal static List<ItemDrop.ItemData> Recyclable(Player player, Container chest)
        {
            List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
            Inventory box = chest != null ? chest.GetInventory() : null;
            if (box == null || player == null) return found;

            foreach (ItemDrop.ItemData item in box.GetAllItems())
                if (Takes(player, item)) found.Add(item);
            return found;
        }

        /// <summary>
        /// Recycles every recyclable item in the chest. Returns how many stacks were consumed and fills
        /// <paramref name="got"/> with the materials recovered, accumulated across those stacks.
        /// </summary>
        internal static int RecycleAll(Player player, Container chest, Dictionary<string, int> got, out bool spilled)
        {
            spilled = false;
            Inventory box = chest != null ? chest.GetInventory() : null;
            // Nothing is recycled unless this client can write to the chest first.
            if (box == null || player == null || ObjectDB.instance == null || !Nearby.OwnForWrite(chest))
                return 0;

            int did = 0;
            // The list is built before anything is removed, so taking items out of the chest does
            // not disturb this loop.
            foreach (ItemDrop.ItemData item in Recyclable(player, chest))
            {
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe == null) continue;

                // Only whole crafts are undone. A recipe making 3 on a stack of 10 takes 9 and
                // leaves 1, and a stack smaller than one craft is skipped.
                int craft = Mathf.Max(1, recipe.m_amount);
                int whole = item.m_stack / craft;
                if (whole <= 0) continue;

                List<(ItemDrop prefab, int amount)> yield = TrashAndRecycle.Yield(recipe, item, whole);
                // A stack that is used up completely is removed as a whole, anything else only by
                // the count used.
                bool consumed = whole * craft >= item.m_stack
                    ? box.RemoveItem(item)
                    : box.RemoveItem(item, whole * craft);
                // The materials are only handed out once the removal succeeded, so a failed
                // removal yields nothing.
                if (!consumed) continue;

                did++;
                foreach ((ItemDrop prefab, int amount) in yield)
                {
                    if (prefab == null || prefab.m_itemData?.m_shared == null || amount <= 0) continue;
                    if (!Put(player, box, prefab, amount)) spilled = true;

                    string name = prefab.m_itemData.m_shared.m_name;
                    // A material is counted even when it had to go to the bag or the ground.
                    got.TryGetValue(name, out int already);
                    got[name] = already + amount;
                }
            }
            return did;
        }

        /// <summary>
        /// The materials go into the chest first, then into the bag, and only then onto the ground.
        /// Returns whether all of it fitted in the chest.
        /// </summary>
        private static bool Put(Player player, Inventory box, ItemDrop prefab, int amount)
        {
            // Materials are added one stack at a time, at most a full stack each. 250 with a stack
            // size of 100 goes as 100, 100 and 50.
            int cap = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            Inventory bag = player.GetInventory();
            bool measured = true;

            while (amount > 0)
            {
                int one = Mathf.Min(amount, cap);
                amount -= one;
                if (box.CanAddItem(prefab.gameObject, one) && box.AddItem(prefab.gameObject, one)) continue;
                // Once any part misses the chest, the result reports it, even if the bag took the
                // rest.
                measured = false;

                if (bag != null && bag.CanAddItem(prefab.gameObject, one) && bag.AddItem(prefab.gameObject, one))
                    continue;

                Transform at = player.transform;
                GameObject dropped = UnityEngine.Object.Instantiate(prefab.gameObject,
                    at.position + at.forward + Vector3.up, Quaternion.identity);
                ItemDrop drop = dropped != null ? dropped.GetComponent<ItemDrop>() : null;
                if (drop != null) drop.SetStack(one);
            }
            return measured;
        }

        private static string Listed(Dictionary<string, int> got)
        {
            List<string> bits = (from kv in got
                                  orderby kv.Value descending
                                  select Loc.T("qs_item",
                                      Localization.instance != null ? Localization.instance.Localize(kv.Key) : kv.Key,
                                      kv.Value)).ToList();
            string text = String.Join(", ", bits.Take(Named));
            // With more than four materials, the first four are listed followed by how many more
            // there are.
            return bits.Count > Named ? Loc.T("qs_more", text, bits.Count - Named) : text;
        }

        /// <summary>The key on a chest with things in it, or the reason pressing it does nothing.</summary>
        internal static void Press(Player player)
        {
            if (!On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("featb_recycle_off"));
                return;
            }

            Container chest = InventoryTools.OwnOpenChest();
            if (chest == null)
            {
                // Having no open chest or nothing to recycle disarms any earlier press.
                _armed = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("orph_recycle_open_chest"));
                return;
            }

            List<ItemDrop.ItemData> items = Recyclable(player, chest);
            if (items.Count == 0)
            {
                _armed = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("orph_recycle_nothing"));
                return;
            }

            // The first press just names what it sees and the second one does it. Another chest, or waiting
            // it out, cancels.
            if (_armed != chest || Time.time > _armedUntil)
            {
                _armed = chest;
                _armedUntil = Time.time + ArmSeconds;
                player.Message(MessageHud.MessageType.Center,
                    Loc.Plural("orph_recycle_again", items.Count, Key.Value.ToString()));
                return;
            }
            // Disarmed before recycling, so the next press starts with a fresh confirmation.
            _armed = null;

            Dictionary<string, int> got = new Dictionary<string, int>(StringComparer.Ordinal);
            int did = RecycleAll(player, chest, got, out bool spilled);
            // The items seen by the first press may be gone by now, or no stack may hold a whole
            // craft.
            if (did <= 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("orph_recycle_nothing"));
                return;
            }

            string message = Loc.Plural("orph_recycle_done", did, Listed(got));
            if (spilled) message += "\n" + Loc.T("orph_recycle_spilled");
            player.Message(MessageHud.MessageType.Center, message);
            Plugin.Log.LogInfo("Recycled " + did + " stack(s) from a chest: "
                + String.Join(", ", got.Select(kv => kv.Value + " " + kv.Key))
                + (spilled ? ", some of it into the bag or onto the ground." : "."));
        }

        /// <summary>Every local frame, without waiting to be aimed at anything.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void ReadKey(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || _failed) return;
            if (!KeySet || !Shortcuts.Down(Key.Value) || !InventoryTools.KeysFree()) return;

            try
            {
                Press(__instance);
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Recycling a chest tripped up. The game carries on, and this is only logged once. " + e);
            }
        }
    }
}
