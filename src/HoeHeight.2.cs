using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Raises or lowers the hoe's target height. While the key is held, the wheel changes the height instead of
    ///     zooming the camera.
    /// </summary>
    [HarmonyPatch]
    internal static class HoeHeight
    {
        /// <summary>The wheel must turn at least this far before the height changes, so one notch of the wheel is one step.</summary>
        private const float Threshold = 0.1f;

        /// <summary>
        /// The shortcut that turns the wheel into height steps; with no main key set, the feature
        /// never holds the wheel.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        private static int _frame = -1;
        private static bool _holding;
        private static bool _reading;
        private static float _wheel;

        /// <summary>
        /// Worked out once per frame, so the patch on the wheel and Tick agree within a frame
        /// however often each asks.
        /// </summary>
        internal static bool Holding()
        {
            int now = Time.frameCount;
            if (now != _frame) { _frame = now; _holding = Compute(); }
            return _holding;
        }

        private static bool Compute()
        {
            if (Key == null) return false;
            var shortcut = Key.Value;
            if (shortcut.MainKey == KeyCode.None) return false;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode()) return false;
            if (Ui.Busy() || Hud.IsPieceSelectionVisible() || KeyActions.Typing() || CraftSearch.Typing) return false;

            // While the size key has the wheel, the height leaves it alone.
            if (HoeSize.Holding() || !Shortcuts.Held(shortcut)) return false;
            return GroundTools.HoeOpSelected(player);
        }

        /// <summary>Called every frame: turns the held key's own wheel input into height changes.</summary>
        internal static void Tick()
        {
            // The leftover turn is dropped on release, so a half notch never carries into the next
            // hold.
            if (!Holding()) { _wheel = 0f; return; }

            // Raised around the read so the patch below lets this feature's own read through while
            // zeroing everyone else's.
            _reading = true;
            float scroll;
            try { scroll = ZInput.GetMouseScrollWheel(); }
            finally { _reading = false; }

            // Small turns add up: two turns of 0.05 reach the threshold and give one step; the
            // remainder is discarded rather than kept.
            _wheel += scroll;
            if (_wheel >= Threshold || _wheel <= -Threshold)
            {
                int dir = _wheel > 0f ? 1 : -1;
                _wheel = 0f;
                GroundTools.Nudge(Player.m_localPlayer, dir);
            }
        }

        /// <summary>Stops the wheel having a second meaning while the key is held, so the game is not also zooming the camera.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        private static void KeepTheWheel(ref float __result)
        {
            // Only while the key is held and only when something else is reading; a zero result is
            // left as it is.
            if (!_reading && __result != 0f && Holding()) __result = 0f;
        }
    }
}
