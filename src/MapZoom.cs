using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    // The map of the world zooms closer in. Minimap.m_minZoom is divided by the setting,
    // which is kept between one and four; the map's own value is remembered per map.
    internal static class MapZoom
    {
        internal const string SettingKey = "1 - Quality of Life/Map zooms closer";

        internal static ConfigEntry<float> Closer;

        private static Minimap _map;
        private static float _vanilla;

        internal static void Tick()
        {
            var map = Minimap.instance;
            if (map == null)
            {
                _map = null;
                return;
            }

            // A new map instance, as after a new session, has its own value remembered before it
            // is changed, so the division never compounds.
            if (map != _map)
            {
                _map = map;
                _vanilla = map.m_minZoom;
            }

            // A set-aside setting or an unbound one puts the game's own zoom back.
            var scale = Closer == null || StepAside.IsAside(SettingKey)
                ? 1f
                : Mathf.Clamp(Closer.Value, 1f, 4f);
            // With a remembered 0.01 and a setting of 2, the closest zoom becomes 0.005; a setting
            // of 10 is held at 4, giving 0.0025.
            var wanted = _vanilla / scale;
            // The value is only written when it differs, so the map keeps its own until the
            // setting changes.
            if (!Mathf.Approximately(map.m_minZoom, wanted))
            {
                map.m_minZoom = wanted;
            }
        }
    }
}
