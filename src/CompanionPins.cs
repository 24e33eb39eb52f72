/*
 * Tick must be called repeatedly. At most every half second it walks the loaded characters, adds a
 * pin for each companion it has no pin for yet, and moves the pins it already holds. It then
 * sweeps the table of pins. The table, the reused Gone list, the last map seen and the next due
 * time are kept between calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// One minimap pin per living companion, moved along with it twice a
    /// second. The pins of the dead and the gone, and all of them while the
    /// option is off, are taken down.
    internal static class CompanionPins
    {
        private const float Interval = 0.5f;

        private static readonly Dictionary<Character, Minimap.PinData> Pins =
            new Dictionary<Character, Minimap.PinData>();

        private static readonly List<Character> Gone = new List<Character>();
        private static Minimap _map;
        /// <summary>
        /// Starts at zero, so the first call does a pass at once.
        /// </summary>
        private static float _next;

        internal static void Tick()
        {
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + Interval;

            Minimap map = Minimap.instance;
            if (map != _map)
            {
                // A new map object takes its pins with it.
                Pins.Clear();
                _map = map;
            }
            if (map == null)
            {
                return;
            }

            // When this is false no pin is added or moved, and the sweep below removes every pin
            // still held.
            bool show = Plugin.CompanionMapIcons != null && Plugin.CompanionMapIcons.Value
                && Player.m_localPlayer != null;
            if (show)
            {
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null || character.IsDead()
                        || character.m_group != "CysaRaCompanion")
                    {
                        continue;
                    }

                    Minimap.PinData existing;
                    if (Pins.TryGetValue(character, out existing))
                    {
                        // A pin that already exists is moved by writing its position rather than
                        // being removed and added again.
                        existing.m_pos = character.transform.position;
                    }
                    else
                    {
                        Pins[character] = map.AddPin(character.transform.position,
                            Minimap.PinType.Icon1, character.GetHoverName(),
                            save: false, isChecked: false);
                    }
                }
            }

            // Keys are gathered first and removed afterwards, because a dictionary cannot be
            // changed while it is being enumerated.
            Gone.Clear();
            foreach (KeyValuePair<Character, Minimap.PinData> pair in Pins)
            {
                // A destroyed companion compares equal to null through Unity's overloaded
                // operator, so its entry is swept here too.
                if (!show || pair.Key == null || pair.Key.IsDead())
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (Character character in Gone)
            {
                Minimap.PinData data;
                if (Pins.TryGetValue(character, out data) && data != null)
                {
                    map.RemovePin(data);
                }
                Pins.Remove(character);
            }
        }
    }
}
