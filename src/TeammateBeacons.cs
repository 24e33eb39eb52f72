using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Marks party members on the compass.
    /// The roster position is used, replaced by the character's live position when it is loaded nearby; a mate who is dead or badly hurt is marked red. Markers of mates who drop out are removed, other compass markers are left alone.
    /// </summary>
    [HarmonyPatch]
    internal static class TeammateBeacons
    {
        internal static PlayerOption<bool> Enabled;
        private const string Prefix = "mate-";
        private const float Every = 0.5f;

        // Below this share of health a mate is marked red.
        private const float Hurt = 0.3f;
        private static float _next;
        private static bool _failed;

        /// <summary>
        /// Needs the compass and party features on as well as this option.
        /// </summary>
        private static bool On { get { return Enabled != null && Enabled.Value && Parties.On && Compass.Enabled != null && Compass.Enabled.Value; } }

        [HarmonyPostfix, HarmonyPatch(typeof(Hud), "Update")]
        private static void Beacons()
        {
            // The refresh runs twice a second rather than every frame.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Every;
            try { Refresh(); }
            catch (Exception ex)
            {
                // On any error every marker this class placed is removed, so no stale ones stay.
                Clear();
                if (!_failed) { _failed = true; Plugin.Log.LogError("Teammate beacons tripped up. The game carries on, and this is only logged once. " + ex); }
            }
        }

        private static void Refresh()
        {
            Player me = Player.m_localPlayer;
            if (!On || me == null || !Parties.InParty) { Clear(); return; }
            long mine = me.GetPlayerID();
            Seen.Clear();
            foreach (Parties.Mate m in Parties.Roster)
            {
                // Skips the local player, empty ids and mates who are offline.
                if (m.Id == mine || m.Id == 0L || !m.Online) continue;
                // The live character, when it is loaded nearby.
                Vector3 at = m.Position;
                Color colour = Tint(m.Id);
                // Health is known only when the mate's character is in this client's scene;
                // otherwise the roster position and tint are used.
                GameObject mate = ZNetScene.instance != null && !m.Character.IsNone() ? ZNetScene.instance.FindInstance(m.Character) : null;
                Player player = mate != null ? mate.GetComponent<Player>() : null;
                if (player != null)
                {
                    at = player.transform.position;
                    if (player.IsDead() || player.GetHealthPercentage() < Hurt) colour = new Color(1f, 0.25f, 0.2f, 1f);
                }
                // A position near the origin is taken as not reported yet.
                if (at.sqrMagnitude < 1f) continue;    // no known position yet
                // The prefix keeps these keys apart from other compass markers, which are never
                // removed here.
                string key = Prefix + m.Id;
                Seen.Add(key);
                Placed.Add(key);
                Compass.SetMarker(key, at, Compass.PinIcon(Minimap.PinType.Player), colour, true, m.Name);
            }
            Gone.Clear();
            // Collected first, because Placed cannot be changed while it is being enumerated.
            foreach (string key in Placed) if (!Seen.Contains(key)) Gone.Add(key);
            foreach (string key in Gone) { Placed.Remove(key); Compass.RemoveMarker(key); }
        }

        private static void Clear()
        {
            if (Placed.Count == 0) return;
            foreach (string key in Placed) Compass.RemoveMarker(key);
            Placed.Clear();
        }

        private static Color Tint(long id)
        {
            // A steady hue per player id.
            return Color.HSVToRGB((float)(unchecked((ulong)(id * 2654435761L)) % 1000UL) / 1000f, 0.55f, 1f);
        }

        private static readonly HashSet<string> Placed = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<string> Gone = new List<string>();
    }
}
