using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa
{
    /// <summary>Whether a window or a text box has the player's keys and mouse.</summary>
    internal static class Ui
    {
        /// <summary>The game's own windows that take the keys and the mouse.</summary>
        private static bool GameWindow()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                || TextInput.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        }

        /// <summary>
        /// One of this plug-in's windows holds the input: the player takes none while no window of the game's
        /// own is the reason.
        /// </summary>
        private static bool OwnWindow()
        {
            Player player = Player.m_localPlayer;
            return player != null && !player.IsDead() && !player.TakeInput() && !GameWindow();
        }

        /// <summary>A text box has the keyboard: the game's text input, or a focused input field.</summary>
        internal static bool TextBoxUp()
        {
            if (TextInput.IsVisible())
            {
                return true;
            }
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected == null)
            {
                return false;
            }
            InputField field = selected.GetComponent<InputField>();
            if (field != null && field.isActiveAndEnabled && field.isFocused)
            {
                return true;
            }
            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();
            return tmp != null && tmp.isActiveAndEnabled && tmp.isFocused;
        }

        /// <summary>A window, the game's or this plug-in's, holds the keys and the mouse.</summary>
        internal static bool Blocking()
        {
            return GameWindow() || OwnWindow();
        }

        /// <summary>The player's keys belong to something else: a window or a text box.</summary>
        internal static bool Busy()
        {
            return Blocking() || TextBoxUp();
        }

        /// <summary>A window over the whole screen: the map, the menu, the trader, or one of this plug-in's windows.</summary>
        internal static bool FullWindowOpen()
        {
            return Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible() || OwnWindow();
        }
    }
}
