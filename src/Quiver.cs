/*
 * Shows a bar of four cells above the HUD with the ammo kinds that fit the equipped weapon, and
 * lets bound keys choose one. Tick, given the player and HUD, first checks Ready. It passes the
 * kind matching a pressed key to AmmoReadout.Pick, builds the bar the first time it can be shown,
 * and refills it through Fill at most every 0.2 seconds. Kinds collects one item per ammo name
 * into a shared list, ordered by grid position with equipment-slot items first. The KeepTheHotbar
 * prefix stops the game's hotbar use while a quiver key is down, so one press does not also use a
 * hotbar item.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UI = UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class Quiver
    {
        /// <summary>
        /// Number of cells and key bindings; Keys and Cells are sized by it.
        /// </summary>
        internal const int Size = 4;

        private const float CellSize = 52f;
        private const float Gap = 6f;
        /// <summary>
        /// Seconds between refills; setting _next to 0 forces a refill on the next Tick.
        /// </summary>
        private const float RefreshEvery = 0.2f;

        internal static readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[Size];

        internal static PlayerOption<bool> Shown;

        private static readonly Color Plain = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Chosen = new Color(0.85f, 0.62f, 0.2f, 0.85f);
        /// <summary>
        /// Reused by every Kinds call, so a returned list is overwritten by the next call.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Found = new List<ItemDrop.ItemData>();
        private static readonly Cell[] Cells = new Cell[Size];

        private sealed class Cell
        {
            internal GameObject Root;
            internal UI.Image Back;
            internal UI.Image Icon;
            internal UI.Text Count;
            internal UI.Text Key;
            internal UI.Text Odds;
        }

        private static GameObject _bar;
        private static RectTransform _rect;
        private static float _next;
        /// <summary>
        /// Keeps the failure warning to the first occurrence.
        /// </summary>
        private static bool _toldTrouble;

        internal static RectTransform LayoutRect => _bar != null ? _rect : null;

        /// <summary>
        /// False while Archery.Stood is set, or when Shown is unset or off.
        /// </summary>
        internal static bool On => !Archery.Stood && Shown != null && Shown.Value;

        /// <summary>
        /// Filters the inventory to ammo of the weapon's ammo type, sorts it by Order, and keeps
        /// the first item of each name.
        /// </summary>
        internal static List<ItemDrop.ItemData> Kinds(Player player, ItemDrop.ItemData weapon)
        {
            Found.Clear();
            var inventory = player?.GetInventory();
            string ammo = weapon?.m_shared?.m_ammoType;
            // No inventory or no ammo type gives the cleared, empty list.
            if (inventory == null || string.IsNullOrEmpty(ammo)) return Found;

            var held = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_stack <= 0) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                if (item.m_shared.m_ammoType != ammo) continue;
                held.Add(item);
            }

            held.Sort((a, b) => Order(inventory, a).CompareTo(Order(inventory, b)));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in held)
            {
                // Several stacks of the same arrow share one cell, represented by the stack with
                // the lowest Order.
                if (seen.Add(item.m_shared.m_name)) Found.Add(item);
            }
            return Found;
        }

        private static int Order(Inventory inventory, ItemDrop.ItemData item)
        {
            // Example: an item at x 3, y 2 gives 203 when it is in an equipment slot and 100203
            // otherwise, so slotted items sort before the rest.
            int seat = item.m_gridPos.y * 100 + item.m_gridPos.x;
            return EquipmentSlots.InSlots(inventory, item) ? seat : seat + 100000;
        }

        /// <summary>
        /// Sums every ammo stack with the kind's name, so a cell shows the total and not just one
        /// stack.
        /// </summary>
        private static int CountOf(Inventory inventory, ItemDrop.ItemData kind)
        {
            int total = 0;
            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_shared.m_name != kind.m_shared.m_name) continue;
                if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                total += item.m_stack;
            }
            return total;
        }

        private static bool Ready(Player player, out ItemDrop.ItemData weapon)
        {
            weapon = null;
            // Only the living local player with the bar turned on gets the quiver.
            if (!On || player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            weapon = player.GetCurrentWeapon();
            return weapon?.m_shared != null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType);
        }

        private static int PressedKey()
        {
            for (int i = 0; i < Size; i++)
            {
                var entry = Keys[i];
                if (entry == null) continue;
                var shortcut = entry.Value;
                // Bindings without a main key are ignored, and the lowest index that is pressed
                // wins.
                if (shortcut.MainKey != KeyCode.None && Shortcuts.Down(shortcut)) return i;
            }
            return -1;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
        private static bool KeepTheHotbar(Player __instance)
        {
            // The game's hotbar use runs normally when the quiver is not ready or the UI is busy.
            // Otherwise it is skipped only while a quiver key is pressed.
            return !Ready(__instance, out _) || Ui.Busy() ? true : PressedKey() < 0;
        }

        internal static void Tick(Player player, Hud hud)
        {
            try
            {
                if (!Ready(player, out var weapon))
                {
                    Hide();
                    return;
                }

                // Keys are ignored while the UI is busy.
                int key = Ui.Busy() ? -1 : PressedKey();
                if (key >= 0)
                {
                    var clicked = Kinds(player, weapon);
                    // A key beyond the kinds found does nothing.
                    if (key < clicked.Count)
                    {
                        AmmoReadout.Pick(player, clicked[key], null);
                        // Forces a refill so the highlight moves this frame.
                        _next = 0f;
                    }
                }

                // Hidden while the HUD is hidden, the game runs headless, or the UI is busy. The
                // layout editor is the one exception, so the bar stays visible while it is being
                // positioned.
                if (hud == null || Hud.IsUserHidden() || GUIManager.IsHeadless() ||
                    (Ui.Busy() && !HudLayoutEditor.IsOpen))
                {
                    Hide();
                    return;
                }

                if (_bar == null)
                {
                    Build(hud);
                    // Build can leave _bar null, in which case it is tried again on the next Tick.
                    if (_bar == null) return;
                }
                if (!_bar.activeSelf)
                {
                    _bar.SetActive(true);
                    // A bar that reappears is refilled at once instead of showing stale contents.
                    _next = 0f;
                }

                if (Time.time < _next) return;
                _next = Time.time + RefreshEvery;

                Fill(player, weapon, Kinds(player, weapon));
            }
            catch (Exception e)
            {
                // Any exception hides the bar, and only the first one is logged.
                Hide();
                if (!_toldTrouble)
                {
                    _toldTrouble = true;
                    Plugin.Log.LogWarning("The quiver bar stumbled and hid itself. " + e);
                }
            }
        }

        private static void Hide()
        {
            if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
        }

        private static void Build(Hud hud)
        {
            var gui = GUIManager.Instance;
            if (gui == null || hud.m_rootObject == null) return;

            _bar = new GameObject("MP_QuiverBar", typeof(RectTransform));
            _bar.transform.SetParent(hud.m_rootObject.transform, false);
            _rect = _bar.GetComponent<RectTransform>();

            // Anchored at bottom centre and raised by 150. Its width is 4 × 52 + 3 × 6 = 226.
            var corner = new Vector2(0.5f, 0f);
            _rect.anchorMin = corner;
            _rect.anchorMax = corner;
            _rect.pivot = corner;
            float width = Size * CellSize + (Size - 1) * Gap;
            _rect.sizeDelta = new Vector2(width, CellSize);
            _rect.anchoredPosition = new Vector2(0f, 150f);

            // The pitch is 58, so cells start at 0, 58, 116 and 174, and the last ends at 226,
            // matching the width.
            float pitch = CellSize + Gap;
            for (int i = 0; i < Size; i++)
            {
                var cell = new Cell { Root = new GameObject("Cell" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), typeof(RectTransform)) };
                cell.Root.transform.SetParent(_bar.transform, false);
                var rect = cell.Root.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(CellSize, CellSize);
                rect.anchoredPosition = new Vector2(i * pitch, 0f);

                cell.Back = cell.Root.AddComponent<UI.Image>();
                cell.Back.color = Plain;
                // Not a raycast target, so the bar does not catch clicks meant for the HUD.
                cell.Back.raycastTarget = false;

                var iconObject = new GameObject("Icon", typeof(RectTransform));
                iconObject.transform.SetParent(cell.Root.transform, false);
                var icon = iconObject.GetComponent<RectTransform>();
                icon.anchorMin = new Vector2(0.5f, 0.5f);
                icon.anchorMax = new Vector2(0.5f, 0.5f);
                icon.sizeDelta = new Vector2(40f, 40f);
                icon.anchoredPosition = Vector2.zero;
                cell.Icon = iconObject.AddComponent<UI.Image>();
                cell.Icon.preserveAspect = true;
                cell.Icon.raycastTarget = false;

                // Count sits at bottom-right, key at top-left, and recovery odds at top-right.
                cell.Count = Label(gui, cell.Root, new Vector2(1f, 0f), new Vector2(-3f, 2f), TextAnchor.LowerRight, 13);
                cell.Key = Label(gui, cell.Root, new Vector2(0f, 1f), new Vector2(3f, -2f), TextAnchor.UpperLeft, 11);
                cell.Odds = Label(gui, cell.Root, new Vector2(1f, 1f), new Vector2(-3f, -2f), TextAnchor.UpperRight, 10);

                Cells[i] = cell;
            }
            _next = 0f;
        }

        private static UI.Text Label(GUIManager gui, GameObject parent, Vector2 corner, Vector2 offset, TextAnchor anchor, int size)
        {
            var o = gui.CreateText("", parent.transform, corner, corner, offset,
                gui.AveriaSerifBold, size, gui.ValheimBeige, true, Color.black, CellSize, 18f, false);
            // The pivot matches the anchor corner, so the offset is measured from that corner of
            // the cell.
            o.GetComponent<RectTransform>().pivot = corner;
            var text = o.GetComponent<UI.Text>();
            text.alignment = anchor;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        private static void Fill(Player player, ItemDrop.ItemData weapon, List<ItemDrop.ItemData> kinds)
        {
            var inventory = player.GetInventory();
            // The highlight compares by name against the ammo currently resolved for the weapon.
            string chosen = AmmoReadout.ResolveAmmo(player, weapon)?.m_shared?.m_name;

            for (int i = 0; i < Size; i++)
            {
                var cell = Cells[i];
                if (cell == null) continue;
                var kind = i < kinds.Count ? kinds[i] : null;
                cell.Key.text = KeyText(i);

                // Empty cells still show their key label.
                if (kind == null)
                {
                    cell.Icon.enabled = false;
                    cell.Count.text = "";
                    cell.Odds.text = "";
                    cell.Back.color = Plain;
                    continue;
                }

                cell.Icon.enabled = true;
                cell.Icon.sprite = kind.GetIcon();
                cell.Count.text = CountOf(inventory, kind).ToString(System.Globalization.CultureInfo.InvariantCulture);
                float odds = ArrowRetrieval.Odds(player, kind);
                // Rounded to a whole percent, for example 37.6 becomes "38%". Zero or less shows
                // nothing.
                cell.Odds.text = odds > 0f ? Mathf.RoundToInt(odds).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%" : "";
                cell.Back.color = chosen != null && kind.m_shared.m_name == chosen ? Chosen : Plain;
            }
        }

        private static string KeyText(int i)
        {
            var entry = Keys[i];
            if (entry == null || entry.Value.MainKey == KeyCode.None) return "";
            var k = entry.Value.MainKey;
            // Digit keys show the digit, so Alpha3 gives "3". Other key names are cut to four
            // characters, so Mouse3 gives "Mous".
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return (k - KeyCode.Alpha0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string name = k.ToString();
            return name.Length <= 4 ? name : name.Substring(0, 4);
        }
    }
}
