using System;
using HarmonyLib;

namespace CysaRa.Patches
{
    /// <summary>
    /// Reports kills, deaths, joins and leaves to the leaderboard.
    /// </summary>
    [HarmonyPatch]
    internal static class StatPatches
    {
        /// <summary>
        /// Runs before the game handles the death, while the last hit is still readable.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void CreatureDied(Character __instance, ZNetView ___m_nview,
            HitData ___m_lastHit)
        {
            try
            {
                // Only the owner of the creature reports, so each kill is counted once across
                // clients.
                if (__instance is Player || ___m_lastHit == null ||
                    ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() ||
                    ZNet.instance == null)
                    return;

                ZDOID attacker = ___m_lastHit.m_attacker;
                if (attacker.IsNone())
                    return;

                // Only kills made by a player, or by an attacker no longer present, count.
                Character standing = ___m_lastHit.GetAttacker();
                // A creature killing another is never a player's kill.
                if (standing != null && !(standing is Player))
                    return;

                // A kill by a player who passes LegendTest.Holding is neither awarded nor
                // reported.
                if (Content.LegendTest.Holding(standing as Player))
                    return;

                Content.Factions.AwardFromDeath(standing as Player, __instance);

                Content.Leaderboard.Report("kill", __instance.GetZDOID(), attacker,
                    Utils.GetPrefabName(__instance.gameObject), __instance.IsBoss());
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Stats: couldn't report a kill: " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void PlayerDied(Player __instance, ZNetView ___m_nview,
            HitData ___m_lastHit)
        {
            try
            {
                // Each player reports only their own death.
                if (__instance != Player.m_localPlayer || ___m_nview == null ||
                    !___m_nview.IsValid() || !___m_nview.IsOwner() ||
                    ZNet.instance == null)
                    return;

                ZDOID attacker = ___m_lastHit != null ? ___m_lastHit.m_attacker : ZDOID.None;
                Content.Leaderboard.Report("death", __instance.GetZDOID(), attacker, "", false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Stats: couldn't report a death: " + e.Message);
            }
        }

        /// <summary>
        /// Counted on the server once a peer has sent its peer info and is ready,
        /// rather than whenever a connection is made.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void PeerJoined(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (!__instance.IsServer() || rpc == null)
                    return;
                foreach (var peer in __instance.GetPeers())
                {
                    // Matched on the connection that sent the info, and only once it is ready.
                    if (peer.m_rpc == rpc && peer.IsReady())
                    {
                        Content.Leaderboard.PeerJoined(peer);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Stats: couldn't note a join: " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Disconnect", new[] { typeof(ZNetPeer) })]
        private static void PeerLeft(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // A peer without an id was never counted, so there is nothing to undo.
                if (__instance.IsServer() && peer != null && peer.m_uid != 0)
                    Content.Leaderboard.PeerLeft(peer.m_uid);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Stats: couldn't note a leave: " + e.Message);
            }
        }

        /// <summary>
        /// Saves the board when the world closes, so nothing since the last write is lost.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static void Shutdown()
        {
            try
            {
                // Failure is a warning rather than debug, since unsaved rankings are lost.
                Content.Leaderboard.Shutdown();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Stats: couldn't save on shutdown: " + e.Message);
            }
        }
    }
}
