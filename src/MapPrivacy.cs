using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // The map shows you only your own party's and guild's players.
    //
    // On a server, ZNet.SendPlayerList is replaced by one package per peer, in which every player
    // outside that peer's party and guild has their position hidden. Admins keep everyone. If that
    // stumbles once, it steps aside for the session and the game's own broadcast runs.
    //
    // Client side, while the party forces the map on, the map's "public position" toggle is held
    // on and locked, and handed back when that ends.
    [HarmonyPatch]
    internal static class MapPrivacy
    {
        /// <summary>
        /// Server-synced option. Null counts as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Set on the first failure and never cleared, so the rest of the session uses the game's
        /// broadcast.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Remembers that the toggle was locked, so it is handed back only once after the party
        /// stops forcing the map.
        /// </summary>
        private static bool _locked;

        internal static bool On => Enabled != null && Enabled.Value;

        // The three pieces this runs on. If any one is missing, Ready is false and the game's own
        // code runs instead.
        private static readonly Action<ZNet> Refresh = SafeAccess.Call<Action<ZNet>>(typeof(ZNet), "UpdatePlayerList");
        private static readonly Func<ZNet, List<ZNet.PlayerInfo>, ZPackage> Pack = SafeAccess.Call<Func<ZNet, List<ZNet.PlayerInfo>, ZPackage>>(typeof(ZNet), "WritePlayerInfo", typeof(List<ZNet.PlayerInfo>));
        private static readonly AccessTools.FieldRef<ZNet, List<ZNet.PlayerInfo>> Players = SafeAccess.FieldRef<ZNet, List<ZNet.PlayerInfo>>("m_players");

        private static readonly List<long> Ids = new List<long>();
        private static readonly List<ZNet.PlayerInfo> Shown = new List<ZNet.PlayerInfo>();

        private static bool Ready => Refresh != null && Pack != null && Players != null;

        /// <summary>
        /// 0 means unknown: no character, no ZDO manager, or a ZDO that is not loaded.
        /// </summary>
        private static long IdOf(ZDOID character)
        {
            if (character.IsNone() || ZDOMan.instance == null)
            {
                return 0L;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(character);
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        // Whether two players share a group: the same player, the same party or the same guild.
        // Two unknown players share nothing, so a 0 on either side is never a match.
        internal static bool Shares(long a, long b)
        {
            if (a == 0L || b == 0L)
            {
                return false;
            }
            return a == b || Parties.SameParty(a, b) || Guilds.SameGuild(a, b);
        }

        // Stands in for the broadcast on servers only. The refresh still runs as the game wrote it.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "SendPlayerList")]
        private static bool SendEachTheirOwn(ZNet __instance)
        {
            if (!On || _failed || !Ready || __instance == null || !__instance.IsServer())
            {
                // Off, failed, or not the server: the game's own code, untouched.
                return true;
            }

            try
            {
                Send(__instance);
                // Returning false skips the game's own broadcast, which would otherwise send
                // everyone to everyone.
                return false;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("Map shows only your groups stood down for this session and the map works the game's way: " + ex.Message);
                return true;
            }
        }

        private static void Send(ZNet net)
        {
            // Runs first so the list being filtered is current.
            Refresh(net);
            List<ZNetPeer> peers = net.GetPeers();
            if (peers == null || peers.Count == 0)
            {
                return;
            }
            List<ZNet.PlayerInfo> players = Players(net);

            // Who each player is, looked up once instead of once per recipient.
            Ids.Clear();
            // Ids[j] must stay in line with players[j], because the loop below reads them by the
            // same index.
            foreach (ZNet.PlayerInfo info in players)
            {
                Ids.Add(IdOf(info.m_characterID));
            }

            // Admins all get the same unchanged package, built once.
            ZPackage unchanged = null;
            foreach (ZNetPeer peer in peers)
            {
                // Peers that are not ready get no list this round.
                if (peer == null || !peer.IsReady())
                {
                    continue;
                }
                if (PieceAccess.PeerAdmin(peer))
                {
                    if (unchanged == null)
                    {
                        // Built lazily, so nothing is packed when no admin is connected.
                        unchanged = Pack(net, players);
                    }
                    peer.m_rpc.Invoke("PlayerList", unchanged);
                    continue;
                }
                // An unknown id of 0 matches nobody in Shares, so that peer sees public positions
                // only for its own entry.
                long mine = IdOf(peer.m_characterID);
                Shown.Clear();
                for (int j = 0; j < players.Count; j++)
                {
                    ZNet.PlayerInfo info = players[j];
                    // The peer's own entry is always kept, and players who are already private are
                    // left alone.
                    if (info.m_publicPosition && info.m_characterID != peer.m_characterID && !Shares(mine, Ids[j]))
                    {
                        info.m_publicPosition = false;
                        // The position is zeroed as well as the flag, so a hidden player's
                        // coordinates are not sent.
                        info.m_position = Vector3.zero;
                    }
                    // Listed either way, only the position is hidden.
                    Shown.Add(info);
                }
                peer.m_rpc.Invoke("PlayerList", Pack(net, Shown));
            }
            // Left empty so the static list holds no entries between calls.
            Shown.Clear();
        }

        // Before the map updates, the "public position" toggle is set to the game's current
        // setting without firing its events. A no-op on every frame the toggle is already right.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void QuietVisibleToggle(Minimap __instance)
        {
            Toggle visible = __instance != null ? __instance.m_publicPosition : null;
            if (visible != null && ZNet.instance != null)
            {
                bool now = ZNet.instance.IsReferencePositionPublic();
                if (visible.isOn != now)
                {
                    // Without notify, so setting the toggle does not run its callbacks and change
                    // the player's setting.
                    visible.SetIsOnWithoutNotify(now);
                }
            }
        }

        // While the party forces the map on, the toggle is held on and cannot be clicked. Once that
        // ends, it is made clickable again and set back to the game's current setting.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static void LockVisibleToggle(Minimap __instance)
        {
            Toggle visible = __instance != null ? __instance.m_publicPosition : null;
            if (visible == null)
            {
                return;
            }
            if (Parties.ForceMap)
            {
                if (!visible.isOn)
                {
                    visible.SetIsOnWithoutNotify(true);
                }
                if (visible.interactable)
                {
                    visible.interactable = false;
                }
                _locked = true;
            }
            else if (_locked)
            {
                _locked = false;
                // Runs only once after a lock ends, so the toggle's clickable state is otherwise
                // left as the game has it.
                visible.interactable = true;
                if (ZNet.instance != null)
                {
                    visible.SetIsOnWithoutNotify(ZNet.instance.IsReferencePositionPublic());
                }
            }
        }
    }
}
