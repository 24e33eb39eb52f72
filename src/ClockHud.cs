// A clock in the top-left pile: the world's day and hour, and the real time beside it.
using System;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static class ClockHud
    {
        private static GameObject _label;
        private static Text _text;
        private static RectTransform _rect;
        // _wrote and _screenWas belong to TopLeftStack.Place, as in DeathCounter.
        private static Vector2 _wrote;
        private static int _screenWas;
        private static string _shown;
        private static float _next;

        // Each frame from the plugin's loop, as DeathCounter.
        internal static void Tick()
        {
            if (Plugin.ClockHudEnabled == null || !Plugin.ClockHudEnabled.Value || Player.m_localPlayer == null || Hud.instance == null
                || EnvMan.instance == null || GUIManager.IsHeadless())
            {
                if (_label != null && _label.activeSelf) _label.SetActive(false);
                return;
            }
            if (_label == null || _text == null) { Create(); if (_label == null || _text == null) return; }
            if (!_label.activeSelf) _label.SetActive(true);

            TopLeftStack.Place(_rect, new Vector2(120f, TopLeftStack.Centre("clock", -52f)), ref _wrote, ref _screenWas);

            // The game's minutes move fast; a few reads a second are enough.
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            string now = Text();
            if (now == _shown) return;
            _shown = now;
            _text.text = now;
        }

        internal static bool Showing { get { return _label != null && _label.activeSelf; } }

        internal static RectTransform LayoutRect { get { return _label != null ? _rect : null; } }

        // "Day 12, 14:30   21:05": the world's day and its hour of the day, then the time on this machine.
        private static string Text()
        {
            string real = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (EnvMan.instance == null)
            {
                return real;
            }
            float fraction = EnvMan.instance.GetDayFraction();
            int minutes = Mathf.Clamp(Mathf.FloorToInt(fraction * 24f * 60f), 0, 24 * 60 - 1);
            string world = (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
            return Loc.T("clockhud_day", EnvMan.instance.GetDay(), world) + "   " + real;
        }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance.m_rootObject == null) return;
            Vector2 topLeft = new Vector2(0f, 1f);
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, topLeft, topLeft, new Vector2(120f, -52f), gui.AveriaSerif, 18, gui.ValheimBeige, true, Color.black, 220f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            _rect = _label != null ? _label.GetComponent<RectTransform>() : null;
            _wrote = new Vector2(float.NaN, float.NaN);
            _screenWas = 0;
            if (_text != null) _text.alignment = TextAnchor.MiddleLeft;
            _shown = null;
            _next = 0f;
        }
    }
}
