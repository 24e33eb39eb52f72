/*
 * Passes other mods' HUD spots to HudLayout under a prefixed id, so Add, Remove and Moved must be
 * given the same unprefixed id.
 */
using System;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Api
{
    // Spots other mods add to the HUD layout.
    public static class HudApi
    {
        /// <summary>
        /// Keeps add-on spot ids apart from the layout's own spots. For example, id "map" is stored
        /// as addon_hud_map.
        /// </summary>
        private const string SpotPrefix = "addon_hud_";

        public static void Add(string id, string labelToken, Func<RectTransform> find)
        {
            // Rejected input is dropped silently, with no error returned.
            if (!MidgardApi.Active || string.IsNullOrEmpty(id) || find == null)
            {
                return;
            }

            HudLayout.Add(new HudLayout.Spot
            {
                Id = SpotPrefix + id,
                NameKey = ApiBars.KeyOf(labelToken),
                Find = find
            });
        }

        public static void Remove(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                HudLayout.Drop(SpotPrefix + id);
            }
        }

        public static bool Moved(string id)
        {
            // False for an empty id or while the layout is off, without asking HudLayout.
            return !string.IsNullOrEmpty(id) && HudLayout.On && HudLayout.Moved(SpotPrefix + id);
        }
    }
}
