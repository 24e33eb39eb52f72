// The fame readout: the local player's fame and reputation in a small line at the top left, in the shared pile beside the death count. Shown while factions and fame are on, unless the player hides it.
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class FameHud
    {
        /// <summary>The player's own switch that hides the readout (so false shows it).</summary>
        internal static PlayerOption<bool> Hidden;

        private const float Home = -42f;
        private const float Left = 120f;
        private const float BesideLeft = 340f;

        private static GameObject _label;
        private static Text _text;
        private static RectTransform _rect;
        private static Vector2 _wrote;
        private static int _screenWas;
        private static int _shownPoints = -1, _shownReputation = -1;
        private static float _next;

        /// <summary>Whether the readout is on screen right now.</summary>
        internal static bool Showing => _label != null && _label.activeSelf;

        /// <summary>Where it goes; null until it exists.</summary>
        internal static RectTransform LayoutRect => _label != null ? _rect : null;

        private static bool Wanted =>
            Factions.On && Factions.FameEnabled != null && Factions.FameEnabled.Value
            && (Hidden == null || !Hidden.Value) && Player.m_localPlayer != null && Hud.instance != null && !GUIManager.IsHeadless();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void Tick()
        {
            if (!Wanted)
            {
                if (_label != null && _label.activeSelf) _label.SetActive(false);
                return;
            }
            if (_label == null || _text == null)
            {
                Create();
                if (_label == null || _text == null) return;
            }
            if (!_label.activeSelf) _label.SetActive(true);

            TopLeftStack.Place(_rect, new Vector2(TopLeftStack.Beside ? BesideLeft : Left, TopLeftStack.Centre("fame", Home)), ref _wrote, ref _screenWas);

            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            Player player = Player.m_localPlayer;
            int points = Fame.Points(player);
            int reputation = Fame.Reputation(player);
            if (points == _shownPoints && reputation == _shownReputation) return;
            _shownPoints = points;
            _shownReputation = reputation;
            _text.text = Loc.T("famehud_line", points, reputation);
        }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance.m_rootObject == null) return;
            Vector2 topLeft = new Vector2(0f, 1f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, topLeft, topLeft, new Vector2(Left, Home), gui.AveriaSerif, 18, gui.ValheimOrange, true, Color.black, 220f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            _wrote = new Vector2(float.NaN, float.NaN);
            _screenWas = 0;
            if (_text != null) _text.alignment = TextAnchor.MiddleLeft;
            _shownPoints = -1;
            _shownReputation = -1;
            _next = 0f;
        }
    }
}
