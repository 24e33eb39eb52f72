using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // <summary>
    // The supporter legendary test kit: forge one of the supporter weapons by name,
    // or all of them, at top quality, fully grown, already woken and at full
    // durability, so the ability, its description and its growth can all be seen
    // without grinding. What does not fit in the inventory goes into chests placed
    // in front of the player. Test pieces fade when dropped or on death and are
    // never counted as valuables.
    // </summary>
    [HarmonyPatch]
    internal static class LegendTest
    {
        private static readonly Action<Inventory, bool, bool> Changed = SafeAccess.Call<Action<Inventory, bool, bool>>(typeof(Inventory), "Changed", typeof(bool), typeof(bool));
        internal const string Mark = "MP_legend_test";
        // Set in the local player's ZDO, so other clients can tell that a test
        // piece is wielded.
        private const string WieldKey = "MP_legend_test_wield";
        private const string ChestPrefab = "piece_chest_blackmetal";
        private const string TestColour = "#ffb347";
        // How often the wield mark is checked, in seconds.
        private const float LookEvery = 0.5f;
        private static bool _wrote;
        private static float _lookedAt = -10f;

        internal static bool Is(ItemDrop.ItemData item)
            => item != null && item.m_customData != null && item.m_customData.ContainsKey(Mark)
                && SupporterLegendaries.Of(item) != null;

        // A legend the kit may forge: not held back, with a prefab, and not itself
        // a test prefab.
        internal static bool Offered(Legend legend)
            => legend != null && !legend.Held && !string.IsNullOrEmpty(legend.Prefab) && !legend.Prefab.EndsWith("_Test", StringComparison.Ordinal);

        // The legend's shown name, marked as a test piece.
        internal static string Name(string shown)
            => Loc.T("legend_test_name", shown);

        // The coloured line a test piece carries in its description.
        internal static string Line()
            => "<color=" + TestColour + ">" + Loc.T("legend_test_line") + "</color>";

        // Whether the player wields a test piece: for the local player, in either
        // hand or in the air as a throw; for anyone else, the mark in their ZDO.
        internal static bool Holding(Player player)
        {
            if (player == null) return false;
            if (player == Player.m_localPlayer)
                return Is(player.RightItem) || Is(player.LeftItem) || Is(ReturningThrow.Flying(player));
            var view = player.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(WieldKey, false);
        }

        // Keeps the local player's wield mark in step with what they hold, checked
        // every LookEvery seconds and written only when it changes.
        internal static void Tick()
        {
            // _lookedAt starts at -10, so the first tick always checks.
            if (Time.time - _lookedAt < LookEvery) return;
            _lookedAt = Time.time;
            var player = Player.m_localPlayer;
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                // Cleared while the player is missing or not owned, so the mark is written afresh
                // once ownership returns.
                _wrote = false;
                return;
            }
            var holding = Holding(player);
            var zdo = view.GetZDO();
            // No write while both the last written value and the ZDO already match; a changed or
            // reset ZDO is written again.
            if (holding == _wrote && zdo.GetBool(WieldKey, false) == holding) return;
            zdo.Set(WieldKey, holding);
            _wrote = holding;
        }

        // A name to match, or "all" for every offered legend. Says what was forged,
        // which names matched when there were several, or which names there are
        // when none matched.
        internal static string Command(string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return Loc.T("legend_test_usage");
            // "all" is matched after trimming and ignoring case; every other name goes to the
            // search unchanged.
            if (string.Equals(wanted.Trim(), "all", StringComparison.OrdinalIgnoreCase)) return GiveAll();
            var find = SupporterLegendaries.Find(wanted).FindAll(Offered);
            if (find.Count == 0) return Loc.T("legend_command_missing", wanted, Listed());
            // Several matches forge nothing and list them, so the player can narrow the name.
            if (find.Count > 1)
            {
                var names = new StringBuilder();
                foreach (var legend in find)
                {
                    if (names.Length > 0) names.Append(", ");
                    names.Append(SupporterLegendaries.NameOf(legend));
                }
                return Loc.T("legend_command_many", wanted, names.ToString());
            }
            var found = find[0];
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return Loc.T("legend_test_none");
            Container chest = null;
            var chests = 0;
            switch (Give(player, inventory, found, ref chest, ref chests))
            {
                case 1: return Loc.T("legend_test_given", Name(SupporterLegendaries.NameOf(found)));
                case 2: return Loc.T("legend_test_chest", Name(SupporterLegendaries.NameOf(found)));
                default: return Loc.T("legend_test_none");
            }
        }

        // Every offered legend, carried or stored as room allows. The chests are
        // shared across the whole batch.
        private static string GiveAll()
        {
            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return Loc.T("legend_test_none");
            int placed = 0, stored = 0;
            Container current = null;
            var chests = 0;
            // The list is copied before the loop, so forging cannot change the set being walked.
            foreach (var legend in SupporterLegendaries.All.ToArray())
            {
                if (!Offered(legend)) continue;
                switch (Give(player, inventory, legend, ref current, ref chests))
                {
                    case 1: placed++; break;
                    case 2: stored++; break;
                }
            }
            return placed + stored == 0
                ? Loc.T("legend_test_none")
                : Loc.T("legend_test_all",
                    (placed + stored).ToString(CultureInfo.InvariantCulture),
                    placed.ToString(CultureInfo.InvariantCulture),
                    stored.ToString(CultureInfo.InvariantCulture));
        }

        // Carries the item when room allows, else stores it in the current chest or
        // a new one. Returns 0 when nothing was given, 1 when carried, 2 when stored.
        private static int Give(Player player, Inventory bag, Legend legend, ref Container chest, ref int chests)
        {
            var quality = Top(legend);
            // AddItem can still return null with a free slot, for example for an unknown prefab,
            // and then the chest path is tried.
            if (bag.HaveEmptySlot())
            {
                var carried = bag.AddItem(legend.Prefab, 1, quality, 0, 0L, "");
                if (carried != null)
                {
                    Max(carried);
                    // The inventory is told it changed so its view and save pick up the altered
                    // item.
                    Changed?.Invoke(bag, false, false);
                    return 1;
                }
            }
            // No room on the player: use the current chest, or place a new one when
            // there is none or it is full. A chest that still takes nothing is
            // dropped and a new one tried once more.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (chest == null || chest.GetInventory() == null || !chest.GetInventory().HaveEmptySlot())
                {
                    chest = Chest(player, chests);
                    if (chest == null) return 0;
                    // The count sets where the next chest stands, so each new chest is placed a
                    // step further to the side.
                    chests++;
                }
                var box = chest.GetInventory();
                var stored = box != null ? box.AddItem(legend.Prefab, 1, quality, 0, 0L, "") : null;
                if (stored != null)
                {
                    Max(stored);
                    Changed?.Invoke(box, false, false);
                    return 2;
                }
                // A chest that refused the item is dropped, so the next attempt always places a
                // new one.
                chest = null;
            }
            return 0;
        }

        // The highest quality the legend's item can reach, at least 1.
        private static int Top(Legend legend)
        {
            var drop = legend.Made != null ? legend.Made.GetComponent<ItemDrop>() : null;
            var top = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_maxQuality : 1;
            // A max quality of zero or less still forges at quality 1.
            return Mathf.Max(1, top);
        }

        // Marks the forged piece as a test piece, fully grown and at full durability.
        private static void Max(ItemDrop.ItemData item)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Mark] = "1";
            // Already woken, so the first strike on it does not show the awakening.
            item.m_customData["MP_legend_woke"] = "1";
            LegendGrowth.Set(item, 1f);
            item.m_durability = item.GetMaxDurability();
        }

        // A new chest placed in front of the player, each further one a step to
        // the side.
        private static Container Chest(Player player, int count)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ChestPrefab) : null;
            if (prefab == null) return null;
            var ground = player.transform.forward;
            ground.y = 0f;
            // Looking straight up or down leaves almost no flat forward, so world forward is used
            // instead.
            ground = ground.sqrMagnitude > 0.01f ? ground.normalized : Vector3.forward;
            var aside = Vector3.Cross(Vector3.up, ground);
            // Chest n stands 1.4 ahead and 1.3 times n to the side; the third chest (n = 2) is 2.6
            // aside.
            var place = player.transform.position + ground * 1.4f + aside * (1.3f * count);
            // Turned to face back toward the player.
            var made = UnityEngine.Object.Instantiate(prefab, place, Quaternion.LookRotation(-ground, Vector3.up));
            return made != null ? made.GetComponent<Container>() : null;
        }

        // Every offered legend's display name and id, comma separated.
        private static string Listed()
        {
            var text = new StringBuilder();
            foreach (var legend in SupporterLegendaries.All)
            {
                if (!Offered(legend)) continue;
                if (text.Length > 0) text.Append(", ");
                text.Append(SupporterLegendaries.NameOf(legend)).Append(" (").Append(legend.Id).Append(')');
            }
            return text.ToString();
        }

        // Unequips the test piece if needed and removes it from the inventory.
        private static void Fade(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (item.m_equipped) player.UnequipItem(item, false);
            inventory.RemoveItem(item);
        }

        // Dropping a test piece fades it instead of leaving it on the ground.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "DropItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int))]
        private static bool FadeWhenDropped(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || inventory == null
                || !Is(item) || !inventory.ContainsItem(item)) return true;
            var legend = SupporterLegendaries.Of(item);
            Fade(player, inventory, item);
            player.Message(MessageHud.MessageType.Center,
                Loc.T("legend_test_faded", Name(SupporterLegendaries.NameOf(legend))));
            // Reports the drop as done and skips the game's drop, so no item is left on the
            // ground.
            __result = true;
            return false;
        }

        // On death, test pieces fade before the tombstone is made, so they do not
        // end up in it.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "CreateTombStone"), HarmonyPriority(Priority.High)]
        private static void FadeOnDeath(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            var inventory = __instance.GetInventory();
            if (inventory == null) return;
            // Copied first, because fading removes items from the list being walked.
            foreach (var item in inventory.GetAllItems().ToArray())
                if (Is(item)) Fade(__instance, inventory, item);
        }

        // Test pieces are never counted among the inventory's valuables.
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "GetValuableItems", typeof(List<ItemDrop.ItemData>))]
        private static void NeverSold(List<ItemDrop.ItemData> items)
        {
            // Removes after the game has built the list, whatever it put in it.
            items?.RemoveAll(Is);
        }
    }
}
