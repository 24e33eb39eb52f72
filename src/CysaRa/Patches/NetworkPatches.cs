/*
 * Sets up CysaRa's routed messages and guards the server's routed-message entry point. When a
 * client receives peer info it starts a remote session and sends the settings request without a
 * payload. The server marks that sender and replies to it alone with the built settings package.
 * The client applies that package only when it did not come from itself as server and ConfigSync
 * accepts the sender, then refreshes world patches and start values. On the server, each routed
 * message is checked against the connection it arrived on before the game handles it, and server
 * settings are dropped at shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class NetworkPatches
    {
        /// <summary>
        /// Used both to register the handler and to send the request from OnPeerInfo, so the two
        /// sides always agree on the name.
        /// </summary>
        private const string RequestRpc = "CysaRa_ConfigRequest";
        /// <summary>
        /// Uids of peers already reported for a mismatched sender id. Entries are only added, so
        /// each uid is warned about at most once per process, across sessions.
        /// </summary>
        private static readonly HashSet<long> Spoofers = new HashSet<long>();

        /// <summary>
        /// Postfix, so registration happens after Game.Start has run, each time it runs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no router, nothing below is registered and none of these messages are answered
            // this session.
            if (rpc == null)
            {
                Plugin.Log.LogWarning("No ZRoutedRpc at Game.Start; config sync unavailable this session.");
                return;
            }

            // Each registration is tried on its own, so one that fails leaves the rest working.
            Add(rpc, "CysaRa_ConfigSync", OnConfigReceived);
            // The request has no payload, so it uses the sender-only Register form and calls Try
            // directly, since Add only takes handlers with a package.
            Try(RequestRpc, () => rpc.Register(RequestRpc, OnConfigRequested));

            Add(rpc, "CysaRa_DismissLost", CysaRa.Content.CompanionDismiss.OnRequest);
            Add(rpc, "CysaRa_DismissResult", CysaRa.Content.CompanionDismiss.OnResult);
            Add(rpc, "CysaRa_PortalList", CysaRa.Content.PortalPicker.OnRequest);
            Add(rpc, "CysaRa_PortalListResult", CysaRa.Content.PortalPicker.OnResult);
            Add(rpc, "CysaRa_PortalSetupList", CysaRa.Content.PortalSetup.OnList);
            Add(rpc, "CysaRa_PortalSetupListResult", CysaRa.Content.PortalSetup.OnListResult);
            Add(rpc, "CysaRa_PortalSetupSave", CysaRa.Content.PortalSetup.OnSave);
            Add(rpc, "CysaRa_PortalSetupSaved", CysaRa.Content.PortalSetup.OnSaved);
            Add(rpc, "CysaRa_PortalRename", CysaRa.Content.PortalSetup.OnRename);
            Add(rpc, "CysaRa_MapMarkers", CysaRa.Content.MapMarkers.OnRequest);
            Add(rpc, "CysaRa_MapMarkersResult", CysaRa.Content.MapMarkers.OnResult);
            Add(rpc, "CysaRa_FactionMarkers", CysaRa.Content.FactionMarkers.OnRequest);
            Add(rpc, "CysaRa_FactionMarkersResult", CysaRa.Content.FactionMarkers.OnResult);
            Add(rpc, "CysaRa_FactionReport", CysaRa.Content.Factions.OnReport);
            Add(rpc, "CysaRa_FactionNotice", CysaRa.Content.Factions.OnNotice);
            Add(rpc, "CysaRa_FactionStanding", CysaRa.Content.Factions.OnStanding);
            Add(rpc, "CysaRa_FactionClear", CysaRa.Content.Factions.OnClearRequest);
            Add(rpc, "CysaRa_FactionClearResult", CysaRa.Content.Factions.OnClearResult);
            Add(rpc, "CysaRa_AdminSet2", CysaRa.Content.AdminPanel.OnSetRequest);
            Add(rpc, "CysaRa_AdminSet", CysaRa.Content.AdminPanel.OnOldSetRequest);
            Add(rpc, "CysaRa_AdminSetResult", CysaRa.Content.AdminPanel.OnSetResult);
            Add(rpc, "CysaRa_AdminLogRequest", CysaRa.Content.AdminPanel.OnAuditRequest);
            Add(rpc, "CysaRa_AdminLogResult", CysaRa.Content.AdminPanel.OnAuditResult);
            Add(rpc, "CysaRa_AdminPreset", CysaRa.Content.AdminPanel.OnPresetRequest);
            Add(rpc, "CysaRa_StartValues", CysaRa.Content.AdminPanel.OnStartRequest);
            Add(rpc, "CysaRa_StartValuesResult", CysaRa.Content.AdminPanel.OnStartResult);
            Add(rpc, "CysaRa_AdminCommand", CysaRa.Content.AdminTools.OnCommand);
            Add(rpc, "CysaRa_AdminCommandResult", CysaRa.Content.AdminTools.OnCommandResult);
            Add(rpc, "CysaRa_AdminCommandLog", CysaRa.Content.AdminTools.OnLog);
            Add(rpc, "CysaRa_AdminWeather", CysaRa.Content.AdminTools.OnWeather);
            Add(rpc, "CysaRa_RegaliaAsk", CysaRa.Content.AdminRegalia.OnAsk);
            Add(rpc, "CysaRa_RegaliaGo", CysaRa.Content.AdminRegalia.OnGo);
            Add(rpc, "CysaRa_AdminMapAsk", CysaRa.Content.AdminTools.OnMapAsk);
            Add(rpc, "CysaRa_AdminMapList", CysaRa.Content.AdminTools.OnMapList);
            Add(rpc, "CysaRa_StatEvent", CysaRa.Content.Leaderboard.OnEvent);
            Add(rpc, "CysaRa_BoardRequest", CysaRa.Content.Leaderboard.OnRequest);
            Add(rpc, "CysaRa_BoardResult", CysaRa.Content.Leaderboard.OnResult);
            Add(rpc, "CysaRa_AdminPlayers", CysaRa.Content.AdminPlayers.OnRequest);
            Add(rpc, "CysaRa_AdminPlayersResult", CysaRa.Content.AdminPlayers.OnResult);
            Add(rpc, "CysaRa_PassiveGranted", CysaRa.Content.ObliteratorPassives.OnGranted);
            Add(rpc, "CysaRa_Flashbang", CysaRa.Content.Flashbang.OnFlash);
            Add(rpc, "CysaRa_WaterCount", CysaRa.Content.FlowingWater.OnCountRequest);
            Add(rpc, "CysaRa_WaterCountResult", CysaRa.Content.FlowingWater.OnCountResult);
            Add(rpc, "CysaRa_WaterClear", CysaRa.Content.FlowingWater.OnClearRequest);
            Add(rpc, "CysaRa_WaterClearResult", CysaRa.Content.FlowingWater.OnClearResult);
            Add(rpc, "CysaRa_WaterTell", CysaRa.Content.FlowingWater.OnTellRequest);
            Add(rpc, "CysaRa_WaterTellResult", CysaRa.Content.FlowingWater.OnTellResult);
            Add(rpc, "CysaRa_WaterRetry", CysaRa.Content.FlowingWater.OnRetryRequest);
            Add(rpc, "CysaRa_LimitNotice", CysaRa.Content.ServerLimits.OnNotice);
        }

        /// <summary>
        /// Registers a handler that takes the sender id and a package, with failures logged by Try
        /// instead of thrown.
        /// </summary>
        private static void Add(ZRoutedRpc rpc, string name, Action<long, ZPackage> handler)
        {
            Try(name, () => rpc.Register<ZPackage>(name, handler));
        }

        private static void Try(string name, Action register)
        {
            try
            {
                register();
            }
            catch (Exception e)
            {
                // The log names the message, so a maintainer can tell which feature stopped
                // answering.
                Plugin.Log.LogError("Could not set up the " + name + " message, so that part of CysaRa " +
                    "will not answer this session. The rest is set up. " + e.Message);
            }
        }

        private static void OnConfigRequested(long sender)
        {
            // Only the server answers, and a sender id of 0 is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == 0)
            {
                return;
            }

            // A session that sends this request has announced itself, which is what lets the
            // server stop offering it version checks it would not answer.
            ServerOnlyMode.Mark(sender);

            Plugin.Log.LogInfo("Sending CysaRa settings to peer " + sender + ".");
            // Routed to the requester only, not broadcast to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "CysaRa_ConfigSync", ConfigSync.BuildPackage());
        }

        private static void OnConfigReceived(long sender, ZPackage pkg)
        {
            // && binds tighter than ||, so this returns when this machine is the server or when
            // ConfigSync.FromServer rejects the sender.
            if (ZNet.instance != null && ZNet.instance.IsServer() ||
                !ConfigSync.FromServer(sender))
            {
                return;
            }

            ConfigSync.ApplyPackage(pkg);
            // Runs only after ApplyPackage, followed by the start values, so both act on the
            // package just applied.
            WorldPatches.Apply();
            CysaRa.Content.AdminPanel.StartValuesAfterConfig();
        }

        /// <summary>
        /// A routed message carries its sender id inside the package, so a client could claim to be
        /// another peer. On the server this reads that id and compares it with the peer the message
        /// actually came from, drops the message when they differ and names the peer once.
        ///
        /// The package position is put back where it was, so the handlers that follow see exactly
        /// what they would without this.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
        private static bool CheckRoutedSender(ZRpc rpc, ZPackage pkg)
        {
            // Returning true lets the game's RPC_RoutedRPC run unchanged, as on clients or for
            // null arguments.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || rpc == null || pkg == null)
            {
                return true;
            }

            ZNetPeer sender = null;
            // The peer is found by reference to its connection object, which is what the game
            // passed in here.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (ReferenceEquals(peer.m_rpc, rpc))
                {
                    sender = peer;
                    break;
                }
            }

            if (sender == null)
            {
                // Returning false from a Harmony prefix skips the game's handler, so messages from
                // a connection matching no peer are dropped without a log.
                return false;
            }

            // The package starts with the message id, followed by the sender id.
            int start = pkg.GetPos();
            long claimed;
            try
            {
                // Skips the message id, leaving the next long as the claimed sender.
                pkg.ReadLong();
                claimed = pkg.ReadLong();
            }
            catch (System.Exception)
            {
                // A package too short to hold both ids is dropped; the finally block still
                // restores the position.
                return false;
            }
            finally
            {
                // Runs on both the success and failure paths, so later readers always start from
                // the original position.
                pkg.SetPos(start);
            }

            // For example, a peer with uid 42 that claims 17 is dropped; the first time logs a
            // warning, and later ones are dropped silently because Spoofers.Add returns false.
            if (claimed != sender.m_uid)
            {
                if (Spoofers.Add(sender.m_uid))
                {
                    Plugin.Log.LogWarning("Peer " + sender.m_uid + " (" + sender.m_playerName +
                        ") sent a message pretending to be " + claimed + ". Tossed it, and any more like it.");
                }
                return false;
            }

            // This is the routed-RPC receive point on the server: the one place a message that a
            // peer genuinely sent can be read before anything acts on it.
            ServerOnlyMode.Heard(sender, pkg);
            return true;
        }


        /// <summary>
        /// Postfix on peer info, the point where a client knows it is connected.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static void OnPeerInfo()
        {
            // Servers and sessions without a router send nothing.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            Plugin.Log.LogInfo("Connected as client; requesting CysaRa settings from server.");
            // The session is started before the request goes out, ahead of the server's reply.
            ConfigSync.BeginRemoteSession();
            // Sent without a target or payload, matching the sender-only handler registered for
            // RequestRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc);
        }

        /// <summary>
        /// Drops the server's settings when the session ends. Shutdown covers both a player's solo
        /// world and a dedicated server shutting down.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void OnShutdown()
        {
            // A prefix, so the values are cleared before the game's own shutdown runs.
            ConfigSync.ClearServerValues();
        }
    }
}
