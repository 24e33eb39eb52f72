using System;
using UnityEngine;

namespace CysaRa.Content
{
    // Marks the first village near the start on the map and the compass once
    // the world has placed it.
    internal static class VillageMarker
    {
        private const string MarkerId = "village-start";
        private const float Every = 5f;
        private const float Patience = 30f;

        private static Minimap.PinData _pin;
        private static bool _looked;
        private static float _next;
        private static float _giveUpAt;
        /// <summary>
        /// Zero stands for not found, so a village placed exactly at the world origin would count
        /// as unknown.
        /// </summary>
        private static Vector3 _where = Vector3.zero;

        /// <summary>
        /// Known is true as soon as a position has been stored.
        /// </summary>
        internal static bool Known => _where != Vector3.zero;

        // The place has been looked up, whether or not anything was found.
        internal static bool Settled => _looked || Known;

        // The world offered a first village, the lookup is over and none was
        // found.
        internal static bool Missing => _looked && !Known && VillageStart.Offered;

        internal static Vector3 Where => _where;

        /// <summary>
        /// Calling this can start the patience timer, the same as a tick does.
        /// </summary>
        internal static bool Locate() => Found();

        // Called when a different world is loaded, so the previous world's
        // pin is not kept.
        internal static void Reset()
        {
            _looked = false;
            _where = Vector3.zero;
            _next = 0;
            _giveUpAt = 0;
            // RemovePin may throw while the map is being torn down; the pin reference is dropped
            // either way.
            if (_pin != null && Minimap.instance != null)
            {
                try { Minimap.instance.RemovePin(_pin); } catch (Exception) { }
            }

            _pin = null;
            Compass.RemoveMarker(MarkerId);
        }

        // Checked every few seconds rather than once on spawn, because the
        // location may not be known yet when the player first appears.
        internal static void Tick()
        {
            if (Time.time < _next)
            {
                return;
            }

            // This uses the literal 5, not the Every constant, so changing Every has no effect
            // here.
            _next = Time.time + 5;
            // Runs only when villages are on and the start village option is set.
            if (!Village.On || Village.NearTheStart == null || !Village.NearTheStart.Value)
            {
                return;
            }

            if (Player.m_localPlayer == null || Minimap.instance == null)
            {
                return;
            }

            if (!Found())
            {
                return;
            }

            Sprite icon = Art.Sprite("MP_Village");
            // Where the village is already pinned elsewhere, no second pin is
            // added.
            if (VillageLife.StartPinned)
            {
                if (_pin != null)
                {
                    try { Minimap.instance.RemovePin(_pin); } catch (Exception) { }
                    _pin = null;
                }
            }
            else
            {
                if (_pin == null)
                {
                    _pin = Minimap.instance.AddPin(_where, Minimap.PinType.Icon3,
                        Loc.T("village_name"), false, false);
                    if (_pin != null && icon != null)
                    {
                        _pin.m_icon = icon;
                    }
                }
            }

            // The compass marker is set on every tick, with the pin's icon when there is a pin and
            // the art sprite otherwise.
            Compass.SetMarker(MarkerId, _where, _pin != null ? _pin.m_icon : icon, new Color(0.45f, 0.85f, 0.45f, 1f), true);
        }

        private static bool Found()
        {
            if (_looked)
            {
                // Once looked up, the answer is cached; a lookup that gave up is never retried
                // until Reset.
                return _where != Vector3.zero;
            }

            if (ZoneSystem.instance == null)
            {
                return false;
            }

            try
            {
                // A located village ends the search at once, with no wait.
                if (ZoneSystem.instance.GetLocationIcon("MP_VillageStart", out Vector3 at))
                {
                    _looked = true;
                    _where = at;
                    Plugin.Log.LogInfo($"The first {Loc.T("village_name")} sits at {Mathf.RoundToInt(at.x)}, {Mathf.RoundToInt(at.z)}, and is marked on the map and compass.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not look up the first village: {e.Message}");
            }

            // Give it a while before saying it never was going to appear.
            if (_giveUpAt == 0)
            {
                _giveUpAt = Time.time + Patience;
                return false;
            }

            if (Time.time < _giveUpAt)
            {
                return false;
            }

            // From here on Missing can be true, and Found returns false for good.
            _looked = true;
            if (VillageStart.Offered)
            {
                Plugin.Log.LogWarning($"This world was made with Village near the start on, but no flat meadows clearing was found near where you wake, so there is no first {Loc.T("village_name")} in it. Nothing else is affected and Hugin says so in game.");
            }
            else
            {
                Plugin.Log.LogInfo($"This world was made before Village near the start, or with it off, so no first {Loc.T("village_name")} was laid out. Run genloc once in the console with devcommands on to put one into ground nobody has explored yet.");
            }

            return false;
        }
    }
}
