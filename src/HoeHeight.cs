/*
 * Lets a held key turn the scroll wheel into height nudges for the hoe. Holding decides once per
 * frame whether the gesture is live. Tick then accumulates the wheel and calls GroundTools.Nudge
 * each time the total reaches 0.1 either way, discarding the rest. A Harmony postfix on ZInput's
 * scroll read returns zero to every other caller while the key is held.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace CysaRa.Content
{
    // While the key is held with a hoe tool selected, the scroll wheel nudges the tool's height
    // instead of reaching the game.
    [HarmonyPatch]
    internal static class HoeHeight
    {
        internal static ConfigEntry<KeyboardShortcut> Key;

        private const float Threshold = 0.1f;

        /// <summary>
        /// Holding's result is cached per frame, so Compute runs once a frame and Tick and the
        /// postfix agree.
        /// </summary>
        private static int _frame = -1;
        private static bool _holding;
        /// <summary>
        /// Set only around Tick's own read, so the postfix lets that read through.
        /// </summary>
        private static bool _reading;
        private static float _wheel;

        internal static bool Holding()
        {
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                _holding = Compute();
            }
            return _holding;
        }

        private static bool Compute()
        {
            if (Key == null) return false;

            KeyboardShortcut shortcut = Key.Value;
            if (shortcut.MainKey == KeyCode.None) return false;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode() || Ui.Busy() || Hud.IsPieceSelectionVisible()) return false;
            if (KeyActions.Typing() || CraftSearch.Typing) return false;

            // The size gesture's hold takes precedence.
            if (HoeSize.Holding()) return false;

            if (!Shortcuts.Held(shortcut)) return false;
            return GroundTools.HoeOpSelected(player);
        }

        internal static void Tick()
        {
            if (!Holding())
            {
                // Letting go drops any partial scroll.
                _wheel = 0f;
                return;
            }

            _reading = true;
            float wheel;
            try { wheel = ZInput.GetMouseScrollWheel(); }
            finally { _reading = false; }

            _wheel += wheel;

            if (_wheel >= Threshold || _wheel <= -Threshold)
            {
                int direction = _wheel > 0f ? 1 : -1;
                // Two frames of 0.05 reach 0.1 and give one nudge up; any amount past the
                // threshold is dropped.
                _wheel = 0f;
                GroundTools.Nudge(Player.m_localPlayer, direction);
            }
        }

        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
        [HarmonyPostfix]
        private static void KeepTheWheel(ref float __result)
        {
            // Only non-zero reads by others are zeroed, and only while the gesture is live.
            if (!_reading && __result != 0f && Holding()) __result = 0f;
        }
    }
}
