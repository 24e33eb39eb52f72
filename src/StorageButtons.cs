// The plug-in's own StorageButtons, written from its users: the storage tools as buttons above the bag.
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Store all, Restock, Tidy and Trash as a row of buttons standing on top of the player's bag in the
    /// inventory, for those who would rather click than press their keys. The row shows while the
    /// storage buttons are on (StorageTools.ButtonsOn) and another mod does not do the same.
    /// HallInventory leaves RowHeight free above the bag for it.
    /// </summary>
    [HarmonyPatch]
    internal static class StorageButtons
    {
        /// <summary>The height of the row, above the bag.</summary>
        internal const float RowHeight = 34f;

        private const string RowName = "MP_StorageButtons";
        private const float ButtonWidth = 110f;
        private const float Gap = 6f;

        private static GameObject _row;
        private static bool _failed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Keep(InventoryGui __instance)
        {
            if (__instance == null || _failed) return;
            try
            {
                bool wanted = StorageTools.ButtonsOn && __instance.m_player != null && !GUIManager.IsHeadless();
                if (!wanted)
                {
                    if (_row != null) _row.SetActive(false);
                    return;
                }
                if (_row == null) Build(__instance);
                if (_row != null && !_row.activeSelf) _row.SetActive(true);
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("The storage buttons tripped up. The keys still work, and this is only logged once. " + ex);
            }
        }

        private static void Build(InventoryGui gui)
        {
            if (GUIManager.Instance == null) return;
            Transform old = gui.m_player.Find(RowName);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            _row = new GameObject(RowName, typeof(RectTransform));
            var area = (RectTransform)_row.transform;
            area.SetParent(gui.m_player, false);
            area.anchorMin = new Vector2(0f, 1f);
            area.anchorMax = new Vector2(1f, 1f);
            area.pivot = new Vector2(0.5f, 0f);
            area.anchoredPosition = Vector2.zero;
            area.sizeDelta = new Vector2(0f, RowHeight);

            Add(area, 0, Loc.T("stor_button_store"), () => Act(StorageTools.StoreAll));
            Add(area, 1, Loc.T("stor_button_restock"), () => Act(StorageTools.Restock));
            Add(area, 2, Loc.T("stor_button_tidy"), () => Act(StorageTools.Tidy));
            Add(area, 3, Loc.T("stor_button_trash"), Trash);
        }

        private static void Add(RectTransform row, int index, string text, Action pressed)
        {
            var left = new Vector2(0f, 0.5f);
            GameObject button = GUIManager.Instance.CreateButton(text, row, left, left,
                new Vector2(ButtonWidth * 0.5f + index * (ButtonWidth + Gap), 0f), ButtonWidth, RowHeight - 4f);
            Text label = button.GetComponentInChildren<Text>();
            if (label != null) label.fontSize = 15;
            button.GetComponent<Button>()?.onClick.AddListener(() => pressed());
        }

        private static void Act(Action<Player> action)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !StorageTools.ButtonsOn) return;
            action(player);
        }

        /// <summary>Throws away what is being dragged, asking first as the trash does.</summary>
        private static void Trash()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (player == null || gui == null || !StorageTools.ButtonsOn) return;
            if (!StorageTools.Dragging(gui))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("stor_trash_hint"));
                return;
            }
            StorageTools.TrashDragged(gui);
        }
    }
}
