using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Shortcuts = CysaRa.Shortcuts;

namespace CysaRa.Content
{
    /// <summary>
    /// Pings the spot under the crosshair in the world rather than a point on the map, using the
    /// game's own chat ping – the yellow icon above the spot. Pings can also be shown on the
    /// compass.
    /// </summary>
    /// <remarks>
    /// The ping is sent as a routed chat message of the ping type, carrying the position hit and,
    /// when a creature is under the crosshair, its name as the text.
    /// </remarks>
    internal static class WorldPing
    {
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<bool> OnCompass;

        /// <summary>
        /// Marker ids are this prefix plus the ping's index, so they can all be removed by prefix.
        /// </summary>
        private const string Prefix = "mp_ping_";
        private const float Reach = 250f;

        // The layers the crosshair ray can land on.
        private static int _mask;

        private static float _nextSend;
        private static float _nextLook;
        private static int _shown;

        private static readonly List<Chat.WorldTextInstance> Pings = new List<Chat.WorldTextInstance>();
        private static readonly Color PingColour = new Color(1f, 0.86f, 0.35f, 1f);

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Without the chat or RPC systems any compass markers are cleared and nothing is sent.
            if (player == null || Chat.instance == null || ZRoutedRpc.instance == null) { Clear(); return; }

            Send(player);
            Follow();
        }

        private static void Send(Player player)
        {
            // Pressed and not held: the ping goes out once, when the key goes down.
            if (Key == null || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value)) { return; }

            // Half a second at least between pings, and none while a menu, the map or chat is up.
            if (Time.time < _nextSend || KeyActions.Typing() || Ui.Busy() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || player.IsDead() || player.InCutscene())
            {
                return;
            }

            Camera camera = Utils.GetMainCamera();
            if (camera == null) { return; }

            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "Water");
            }

            // RaycastAll does not return hits in order, so they are sorted to find the nearest
            // first.
            RaycastHit[] hits = Physics.RaycastAll(camera.transform.position, camera.transform.forward,
                Reach, _mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                // Hits on the player's own colliders are skipped so the ping goes past them.
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform)) { continue; }

                Character character = hit.collider.GetComponentInParent<Character>();
                string text = "";
                if (character != null && character != player)
                {
                    text = Localization.instance != null ? Localization.instance.Localize(character.GetHoverName()) : character.GetHoverName();
                    // Angle brackets are taken out so the name cannot open rich-text tags.
                    text = text.Replace('<', ' ').Replace('>', ' ').Trim();
                }

                _nextSend = Time.time + 0.5f;
                // Sent to everyone (0) as a chat message whose type is the ping. The same send
                // time is used whether the ping goes out or there is nothing to hit.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ChatMessage", hit.point, 3, UserInfo.GetLocalUser(), text);
                return;
            }

            player.Message(MessageHud.MessageType.TopLeft, Loc.T("ping_nothing"));
            _nextSend = Time.time + 0.5f;
        }

        private static void Follow()
        {
            if (OnCompass == null || !OnCompass.Value) { Clear(); return; }
            // The ping list is read at most four times a second.
            if (Time.time < _nextLook) { return; }
            _nextLook = Time.time + 0.25f;

            // The pings currently shown in the world, mirrored as compass markers.
            Pings.Clear();
            Chat.instance.GetPingWorldTexts(Pings);

            // The compass's ping icon where it has one, the minimap's ping icon otherwise.
            Sprite icon = Compass.PinIcon(Minimap.PinType.Ping);
            if (icon == null && Minimap.instance != null) { icon = Minimap.instance.m_pingIcon; }

            for (int i = 0; i < Pings.Count; i++)
            {
                Chat.WorldTextInstance ping = Pings[i];
                // Pings without user info are listed with no name.
                string who = ping.m_userInfo != null ? ping.m_name : "";
                string hover = string.IsNullOrEmpty(ping.m_text) ? who : who + ": " + ping.m_text;

                Compass.SetMarker(Prefix + i, ping.m_position, icon, PingColour, true, hover);
            }

            // Markers past the current count are removed, so pings that have ended leave the
            // compass.
            for (int i = Pings.Count; i < _shown; i++) { Compass.RemoveMarker(Prefix + i); }
            _shown = Pings.Count;
        }

        private static void Clear()
        {
            // Nothing is removed when no markers are shown, so calling this every frame costs
            // little.
            if (_shown == 0) { return; }
            Compass.RemoveMarkers(Prefix);
            _shown = 0;
        }
    }
}
