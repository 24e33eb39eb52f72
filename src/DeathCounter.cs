using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// A small count of how many times the player has died, shown near the top of the screen. The game keeps the number; this only shows it.
    /// </summary>
    internal static class DeathCounter
    {
        private static GameObject _label;
        private static Text _text;
        // Its rect, placed by the shared top-left stack.
        private static RectTransform _rect;
        /// <summary>
        /// _wrote and _screenWas belong to TopLeftStack.Place and are reset whenever the label is
        /// made again. _wrote starts as NaN, so it never equals a real position.
        /// </summary>
        private static Vector2 _wrote;
        private static int _screenWas;
        // The count currently in the text, and when to check again, so the number is read twice a second rather than every frame.
        private static int _shown = -1;
        private static float _next;

        internal static void Tick()
        {
            // This needs a player, the HUD and a game with a profile to read the count from. A headless server has no screen at all.
            if (Plugin.DeathCounterEnabled == null || !Plugin.DeathCounterEnabled.Value || Player.m_localPlayer == null || Hud.instance == null || Game.instance == null || GUIManager.IsHeadless())
            {
                // The label is hidden, not destroyed, so it can come back without being built
                // again.
                if (_label != null && _label.activeSelf) _label.SetActive(false);
                return;
            }

            // Create can fail while the GUI manager or HUD root is missing. Returning here lets a
            // later tick try again.
            if (_label == null || _text == null) { Create(); if (_label == null || _text == null) return; }
            if (!_label.activeSelf) _label.SetActive(true);

            // The shared top-left stack works out where the count goes.
            TopLeftStack.Place(_rect, new Vector2(120f, TopLeftStack.Centre("deaths", -26f)), ref _wrote, ref _screenWas);

            // Placement runs every frame before this check, so the label follows screen changes
            // even between reads.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            int count = Deaths();
            // The text is rewritten only when the count changes.
            if (count == _shown) return;
            _shown = count;
            _text.text = Loc.T("rest_deaths", count);
        }

        /// <summary>
        /// The number of deaths recorded in the player's profile. Zero if it cannot be read.
        /// </summary>
        internal static int Deaths()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The count comes only from the first stats entry. Any gap on the way there reads as
            // zero.
            if (profile == null || profile.m_playerStats == null || profile.m_playerStats.Length == 0 || profile.m_playerStats[0] == null) return 0;
            float deaths;
            if (!profile.m_playerStats[0].m_stats.TryGetValue(PlayerStatType.Deaths, out deaths)) return 0;
            // The game stores the count as a float, so it is rounded to a whole number.
            return Mathf.RoundToInt(deaths);
        }

        /// <summary>Whether the count is on screen right now.</summary>
        internal static bool Showing { get { return _label != null && _label.activeSelf; } }

        /// <summary>
        /// Where the count goes. Null until the label exists, which needs the game loaded and the HUD there.
        /// </summary>
        internal static RectTransform LayoutRect { get { return _label != null ? _rect : null; } }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            // Tick has already checked Hud.instance, so only the root object needs checking here.
            if (gui == null || Hud.instance.m_rootObject == null) return;
            Vector2 topLeft = new Vector2(0f, 1f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, topLeft, topLeft, new Vector2(120f, -26f), gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 220f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            _wrote = new Vector2(float.NaN, float.NaN);
            _screenWas = 0;
            if (_text != null) _text.alignment = TextAnchor.MiddleLeft;
            // Clearing _shown and _next makes the first tick after creation write the count into
            // the new label at once.
            _shown = -1;
            _next = 0f;
        }
    }
}
