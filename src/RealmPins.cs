using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///   The realms on the minimap: a hall's label names the realm that owns it, and each marching
    ///   band gets a pin of its own. Every pin here goes through Minimap.AddPin unsaved, so walking
    ///   away takes the pins with you.
    /// </summary>
    internal static class RealmPins
    {
        // Redraw when marked dirty, and on a slow timer after that.
        private const float DrawEvery = 10f;

        /// <summary>
        /// _for is the minimap instance that Made's pins belong to; a different instance means
        /// those pins are already gone.
        /// </summary>
        private static bool _dirty;
        private static float _next;
        private static Minimap _for;

        // The labels made for each key, and the plain label each was made from.
        private static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Bases = new Dictionary<string, string>();

        // The pins our module put on the minimap, so a redraw takes back only its own.
        private static readonly List<Minimap.PinData> Made = new List<Minimap.PinData>();

        internal static void Dirty()
        {
            // Dropping the label caches makes Label rebuild the text, so a change of owner shows
            // at once.
            _dirty = true;
            Labels.Clear();
            Bases.Clear();
        }

        internal static void Clear()
        {
            Minimap map = Minimap.instance;
            // Pins are removed only from the minimap they were added to; a newer instance never
            // held them.
            if (map != null && map == _for)
            {
                foreach (Minimap.PinData pin in Made)
                {
                    if (pin != null)
                    {
                        map.RemovePin(pin);
                    }
                }
            }
            Made.Clear();
            Labels.Clear();
            Bases.Clear();
            _for = null;
            // With _next at 0 and _for cleared, the next Tick draws again at once.
            _next = 0f;
        }

        // The word a sign, or a bit of lore, names a realm's hall by: the name given, and which
        // realm owns it. A key no known realm owns keeps the name given.
        internal static string Label(string key, string label)
        {
            // With lore off, an empty key, or no known owner, the label passes through unchanged
            // and nothing is cached.
            if (!Realms.HeardOn || string.IsNullOrEmpty(key))
            {
                return label;
            }

            Realms.Seen owner = Realms.SeenOwner(key);
            if (owner == null)
            {
                return label;
            }

            string lang = Loc.Current();
            // The cached labels hold text in the old language, so a language change clears them.
            if (lang != _language)
            {
                _language = lang;
                Labels.Clear();
                Bases.Clear();
            }

            string told;
            string was;
            // A cached label is reused only if it was made from the same plain label; a renamed
            // hall gets a new one.
            if (Labels.TryGetValue(key, out told) && Bases.TryGetValue(key, out was) && was == label)
            {
                return told;
            }
            string made = Loc.T("village_realm_pin", label, owner.Name);
            Labels[key] = made;
            Bases[key] = label;
            return made;
        }
        private static string _language;

        // Puts the marching bands on the minimap and keeps them there, redrawn when dirty and on a
        // slow timer.
        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }

            if (map != _for)
            {
                // the minimap we drew on went away: its pins went with it.
                Made.Clear();
                _for = map;
                _dirty = true;
            }

            if (!_dirty && Time.time < _next)
            {
                return;
            }
            _dirty = false;
            _next = Time.time + DrawEvery;

            // Every draw takes back all of its own pins first, so bands that have stopped marching
            // lose their pins.
            foreach (Minimap.PinData pin in Made)
            {
                if (pin != null)
                {
                    map.RemovePin(pin);
                }
            }
            Made.Clear();

            // Checked after the old pins are removed, so turning lore off or showing the carried
            // map leaves no band pins behind.
            if (!Realms.HeardOn || CarriedMap.Showing)
            {
                return;
            }

            // A band that is fighting is drawn at its target; any other is drawn between where it
            // set out and its target, further along as the day goes on.
            float days = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            foreach (Realms.SeenBand band in Realms.Marching)
            {
                Realms.Seen at = Realms.SeenOf(band.Realm);
                // A band with an unknown realm, or with no known target (Vector3.zero), gets no
                // pin.
                if (at == null || band.To == Vector3.zero)
                {
                    continue;
                }
                // With no known start, the band is drawn at its target.
                Vector3 start = band.From == Vector3.zero ? band.To : band.From;
                // The band's progress runs from 0.3 to 0.9 of the way over the day fraction; for
                // example, a day fraction of 0.5 puts it 0.6 of the way.
                Vector3 spot = band.Live ? band.To : Vector3.Lerp(start, band.To, Mathf.Clamp01(0.3f + 0.6f * days));
                // The small offset keeps the band's pin from covering a pin at the same spot, such
                // as its target.
                spot += new Vector3(6f, 0f, 6f);

                Minimap.PinData pin = map.AddPin(spot, Minimap.PinType.Icon3, Loc.T(
                    band.Live ? "village_realm_band_pin_fight" : "village_realm_band_pin", at.Name, band.Target),
                    false, false, 0L, default(PlatformUserID));
                if (pin != null)
                {
                    Made.Add(pin);
                }
            }
        }
    }
}
