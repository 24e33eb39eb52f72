using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // a player puts something in a station, but by the time the request arrives another player has
    // taken over looking after that station, so the player it was aimed at drops it and the item is
    // lost. this sends such a request to the player the station is saved to now, and on a dedicated
    // server passes on requests aimed at the server for a station it has not loaded.
    // Fix lost station items
    [HarmonyPatch]
    internal static class StabilityStationItems
    {
        internal static readonly string[] StationCalls = { "RPC_AddOre", "RPC_AddFuel", "RPC_AddFuelAmount", "RPC_AddItem", "RPC_AddAmmo" };
        private static readonly HashSet<int> Hashes = new HashSet<int>();

        private static readonly FieldInfo Peers = AccessTools.Field(typeof(ZDOMan), "m_peers");
        private static readonly MethodInfo Route = AccessTools.Method(typeof(ZRoutedRpc), "RouteRPC", null, null);
        private static FieldInfo _peerField;
        private static FieldInfo _zdosField;
        private static FieldInfo _ownerRevisionField;

        internal static int Redirected;
        internal static int FromServer;

        static StabilityStationItems()
        {
            foreach (string call in StationCalls) Hashes.Add(StringExtensionMethods.GetStableHashCode(call));
        }

        internal static bool Applies
        {
            get { return StabilityFixes.On(StabilityFixes.StationItems) && StabilityFixes.Server && Peers != null; }
        }

        internal static bool IsStationCall(int hash)
        {
            return Hashes.Contains(hash);
        }

        // hands the request to the player who is looking after the station when that is not the player it
        // was aimed at, and that player is reachable and knows about the station. a request is never
        // redirected to the server.
        internal static bool ShouldRedirect(long target, long keeper, long server, bool keeperReady, bool keeperKnows, bool targetReady, bool targetKnows)
        {
            // A zero keeper means the station has no owner. A keeper equal to the target needs no
            // change. The server is never chosen as the new destination.
            if (keeper == 0L || keeper == target || keeper == server) return false;
            if (!keeperReady || !keeperKnows) return false;
            // If the original target is still reachable but does not yet know the station, the
            // request is left alone. It goes on to the redirect only when that target is gone or
            // is already up to date.
            return !targetReady || targetKnows;
        }

        private static object PeerFor(ZNetPeer peer)
        {
            if (peer == null || ZDOMan.instance == null) return null;
            IList peers = Peers.GetValue(ZDOMan.instance) as IList;
            if (peers == null) return null;
            foreach (object candidate in peers)
            {
                if (candidate == null) continue;
                // The field lookups are cached from the first peer entry found. This assumes every
                // entry in the list is of the same type.
                if (_peerField == null)
                {
                    _peerField = AccessTools.Field(candidate.GetType(), "m_peer");
                    _zdosField = AccessTools.Field(candidate.GetType(), "m_zdos");
                }
                if (_peerField != null && _peerField.GetValue(candidate) == (object)peer) return candidate;
            }
            return null;
        }

        private static bool Knows(ZNetPeer peer, ZDO zdo)
        {
            object data = PeerFor(peer);
            IDictionary known = (data != null && _zdosField != null) ? _zdosField.GetValue(data) as IDictionary : null;
            if (known == null || !known.Contains(zdo.m_uid)) return false;
            object entry = known[zdo.m_uid];
            if (entry == null) return false;
            if (_ownerRevisionField == null) _ownerRevisionField = AccessTools.Field(entry.GetType(), "m_ownerRevision");
            // The peer must have seen at least the station's current owner revision. A peer
            // holding an older revision may not yet know it is the owner.
            return _ownerRevisionField != null && Convert.ToInt32(_ownerRevisionField.GetValue(entry)) >= zdo.OwnerRevision;
        }

        // the player the station can be handed to, or nobody: the one it is saved to has to be reachable
        // and up to date on the station, and the one it was aimed at, when there is one, has to be out of
        // reach or already up to date on who looks after it. the station has to be known to the world, or
        // there is no owner to trust.
        internal static long Keeper(ZRoutedRpc.RoutedRPCData data, bool targetIsServer)
        {
            var net = ZNet.instance;
            var world = ZDOMan.instance;
            if (net == null || world == null) return 0L;

            ZDO zdo = world.GetZDO(data.m_targetZDO);
            if (zdo == null) return 0L;
            long keeper = zdo.GetOwner();

            ZNetPeer keeperPeer = keeper != 0L ? net.GetPeer(keeper) : null;
            ZNetPeer target = targetIsServer ? null : net.GetPeer(data.m_targetPeerID);
            bool keeperReady = keeperPeer != null && keeperPeer.IsReady();
            bool keeperKnows = keeperReady && Knows(keeperPeer, zdo);
            bool targetReady = !targetIsServer && target != null && target.IsReady();
            bool targetKnows = targetReady && Knows(target, zdo);

            if (!ShouldRedirect(data.m_targetPeerID, keeper, ZDOMan.GetSessionID(), keeperReady, keeperKnows, targetReady, targetKnows)) return 0L;
            return keeper;
        }

        // where the request is packed up and sent.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        private static void SendToKeeper(ZRoutedRpc.RoutedRPCData rpcData)
        {
            // Broadcast requests, where the target is zero, and requests with no station are left
            // untouched.
            if (rpcData == null || rpcData.m_targetPeerID == 0L || rpcData.m_targetZDO.IsNone()) return;
            if (!IsStationCall(rpcData.m_methodHash) || !Applies) return;

            try
            {
                long keeper = Keeper(rpcData, false);
                if (keeper == 0L) return;
                rpcData.m_targetPeerID = keeper;
                Redirected += 1;
                StabilityFixes.TellOnce("station_items", "A player put something in a station just as another player took over looking after it. The game would have dropped that and the item would be gone. Fix lost station items sent it on to the player who looks after the station now. This line shows once.");
            }
            catch (Exception ex)
            {
                StabilityFixes.WarnOnce("station_items_fail", "Fix lost station items could not check who looks after a station, so the request goes the game's way: " + ex.Message);
            }
        }

        // on a dedicated server, a request aimed at the server for a station the server has not loaded
        // is passed on to the player who looks after the station. returning false keeps the game from
        // handling the request here.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
        private static bool PassOnFromServer(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData data)
        {
            if (data == null || data.m_targetZDO.IsNone()) return true;
            if (!IsStationCall(data.m_methodHash) || !Applies || !StabilityFixes.Dedicated || Route == null) return true;

            try
            {
                long session = ZDOMan.GetSessionID();
                if (data.m_targetPeerID != session || ZDOMan.instance == null) return true;
                ZDO zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
                // If the server has the station loaded, it can handle the request itself, so only
                // stations the server has not loaded are passed on.
                if (zdo == null || (ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null)) return true;

                long keeper = Keeper(data, true);
                if (keeper == 0L) return true;

                // send the call on, aimed at the player who looks after the station, then put the
                // target back as it arrived.
                data.m_targetPeerID = keeper;
                try { Route.Invoke(__instance, new object[] { data }); }
                finally { data.m_targetPeerID = session; }

                FromServer += 1;
                Redirected += 1;
                // Both counters go up, so Redirected covers redirects made while sending and
                // redirects passed on from the server.
                return false;
            }
            catch (Exception ex)
            {
                StabilityFixes.WarnOnce("station_items_server", "Fix lost station items could not pass a request on from the server, so it goes the game's way: " + ex.Message);
                return true;
            }
        }
    }
}
