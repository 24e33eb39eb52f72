using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks the local player and connected peers against the configured list of admin IDs.
    /// An empty list allows everyone. IDs may be platform IDs, bare Steam digits or PlayFab IDs.
    /// </summary>
    [HarmonyPatch]
    internal static class AdminLock
    {
        internal static string Locked
        {
            get { return Loc.T("tabs_locked"); }
        }

        /// <summary>
        /// The IDs, trimmed and empty entries dropped. Cached against the text it was parsed
        /// from, so an edit takes effect on the spot.
        /// </summary>
        internal static List<string> Ids
        {
            get
            {
                string text = Plugin.AdminPanelSteamIds != null ? (Plugin.AdminPanelSteamIds.Value ?? "") : "";
                string key = text;
                // The cache is checked by reference, not by value. An equal but newly assigned
                // string still reparses, and Forget nulls the key to force a reparse.
                if (_idsFrom == null || !ReferenceEquals(key, _idsFrom))
                {
                    // Splits on commas, semicolons, spaces and line breaks, so "1, 2;3" gives
                    // three IDs.
                    _ids = text.Split(Separators).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    _idsFrom = key;
                }
                return _ids;
            }
        }

        internal static bool IsSet
        {
            get { return Ids.Count > 0; }
        }

        internal static bool LocalAllowed()
        {
            List<string> ids = Ids;
            if (ids.Count == 0) return true;
            if (Staff.HelpOnForUs && Staff.LocalIs()) return true;
            // A player matches when either the platform ID or the PlayFab ID is listed.
            return CrossplayIds.Listed(ids, LocalFullId(), LocalPlayFabId());
        }

        internal static bool PeerAllowed(string hostName)
        {
            List<string> ids = Ids;
            if (ids.Count == 0) return true;
            // With a non-empty list, a peer with no host name is refused.
            if (string.IsNullOrEmpty(hostName)) return false;
            if (Staff.HelpsHere && Staff.Is(hostName)) return true;
            return CrossplayIds.Listed(ids, hostName, PlayFabOf(hostName));
        }

        internal static string PlayFabOf(string hostName)
        {
            ZNet net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(hostName)) return "";
            try
            {
                foreach (ZNetPeer peer in net.GetPeers())
                {
                    // Host names are matched exactly, with case counting; the first matching
                    // peer's PlayFab ID is used.
                    if (peer != null && peer.m_socket != null && string.Equals(peer.m_socket.GetHostName(), hostName, StringComparison.Ordinal))
                        return peer.m_playfabId ?? "";
                }
            }
            catch (Exception) { }
            // An empty string when no peer matches or the lookup throws, so callers never receive
            // null.
            return "";
        }

        internal static string LocalPlayFabId()
        {
            try { return PlayFabManager.instance != null ? (PlayFabManager.instance.PlayFabUniqueId ?? "") : ""; }
            catch (Exception) { return ""; }
        }

        internal static string LocalAuditId()
        { return CrossplayIds.Describe(LocalFullId(), LocalPlayFabId()); }

        const string SteamPrefix = "Steam_";

        /// <summary>
        /// The full platform form of an ID. Bare digits are taken as a Steam ID; anything else that
        /// does not parse stays as it is.
        /// </summary>
        internal static string FullId(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return null;
            try
            {
                PlatformUserID user;
                if (PlatformUserID.TryParse(hostName, out user) && user.IsValid) return user.ToString();
            }
            catch (Exception) { }
            // Digits only, like "123", become "Steam_123"; an empty string is never treated as
            // digits.
            return AllDigits(hostName) ? (SteamPrefix + hostName) : hostName;
        }

        static bool AllDigits(string text)
        {
            if (text.Length > 0)
                return text.All(char.IsDigit);
            return false;
        }

        /// <summary>The local ID, with the Steam prefix dropped. Other IDs stay as they are.</summary>
        internal static string LocalIdText()
        {
            string id = LocalFullId();
            if (string.IsNullOrEmpty(id)) return "";
            // The prefix is matched ignoring case.
            return id.StartsWith(SteamPrefix, StringComparison.OrdinalIgnoreCase) ? id.Substring(SteamPrefix.Length) : id;
        }

        static string _idsFrom;
        static bool _haveLocalId;
        static string _localId;

        internal static string LocalFullId()
        {
            if (_haveLocalId) return _localId;
            try
            {
                PlatformUserID user = UserInfo.GetLocalUser().UserId;
                // Nothing is cached while the ID is invalid, so later calls ask again.
                if (!user.IsValid) return null; // nobody logged in yet - ask again later
                _localId = user.ToString();
                _haveLocalId = true;
                return _localId;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not read your own player ID: " + e.Message); return null; }
        }

        /// <summary>Called when the world goes away, so both the parse cache and the ID are rechecked.</summary>
        internal static void Forget()
        {
            _haveLocalId = false;
            _localId = null;
            _idsFrom = null;
            Staff.Forget();
        }

        /// <summary>
        /// Cleared both on game start and on network shutdown, so a world never sees the previous
        /// one's ID or parsed list.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        static void ForgetOnStart()
        {
            Forget();
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPrefix]
        static void ForgetOnShutdown()
        {
            Forget();
        }

        static readonly char[] Separators = { ',', ';', ' ', '\n', '\r' };
        static List<string> _ids = new List<string>();
    }
}
