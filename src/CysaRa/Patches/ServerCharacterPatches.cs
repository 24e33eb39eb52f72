/*
 * Harmony hooks that forward game lifecycle events to ServerCharacters: new connections, server
 * start, peer info, disconnects, spawn-point search, player data loading, spawning, each Game
 * frame, game teardown and the main menu's start. Two hooks can stop the game's own step.
 * FindSpawnPoint is held while ServerCharacters says so, and LoadPlayerData is skipped when
 * ServerCharacters loads the data itself. Gone and Menu have no try/catch, so their exceptions are
 * not caught here. The per-frame tick is timed under its own Timing part.
 */
using System;
using HarmonyLib;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    // Small hooks, each doing nothing but calling ServerCharacters. Most
    // hooks catch and log their own failures, so a problem here does not
    // take a game step down with it.
    [HarmonyPatch]
    internal static class ServerCharacterPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static void Connected(ZNet __instance, ZNetPeer peer)
        {
            try { ServerCharacters.OnConnection(__instance, peer); }
            catch (Exception e) { Plugin.Log.LogError("Server characters: could not set up for a new connection: " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "OpenServer")]
        private static void ServerOpened(ZNet __instance)
        {
            try { ServerCharacters.ServerOpened(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Server characters: could not check the character folders when the server opened: " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static void PeerInfo(ZNet __instance)
        {
            try { ServerCharacters.AfterPeerInfo(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Server characters: could not ask the server about this character: " + e.Message); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) })]
        private static void Left(ZNet __instance, ZNetPeer peer)
        {
            // As a prefix, this runs before the game's Disconnect handles the peer. Failures here
            // are logged only at debug level.
            try { ServerCharacters.OnDisconnect(__instance, peer); }
            catch (Exception e) { Plugin.Log.LogDebug("Server characters: could not note a leave: " + e.Message); }
        }

        private static readonly int TickTiming = Timing.Part("Server characters after Game.Update");

        // While ServerCharacters holds the spawn, no spawn point is found
        // and spawning waits; a failed check waits too.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        private static bool HoldSpawn(ref bool __result, ref Vector3 point, ref bool usedLogoutPoint)
        {
            // When hold is false, the game searches normally. When it is true, or the check
            // throws, point and usedLogoutPoint are zeroed, false is returned as the result, and
            // the game's search is skipped.
            bool hold;
            try { hold = ServerCharacters.HoldSpawn(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: the spawn check hit a problem, so spawning waits: " + e.Message);
                hold = true;
            }
            if (!hold) return true;
            point = Vector3.zero;
            usedLogoutPoint = false;
            __result = false;
            return false;
        }

        // A server-held character's data is loaded by ServerCharacters
        // instead of the game's own load.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
        private static bool LoadServerCopy(PlayerProfile __instance, Player player)
        {
            // A true LoadInto means the server copy was loaded, so the game's load is skipped.
            try { return !ServerCharacters.LoadInto(__instance, player); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Server characters: loading hit a problem: " + e.Message);
                // On failure, the game's load is skipped for a profile ServerCharacters owns, so
                // local data is not loaded into it.
                return !ServerCharacters.OwnsProfile(__instance);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            try { ServerCharacters.OnSpawned(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Server characters: after spawning: " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Update")]
        private static void Tick()
        {
            long start = Timing.Begin();
            // Errors are logged at debug level because this runs every frame. The time is recorded
            // in the finally either way.
            try { ServerCharacters.Tick(); } catch (Exception e) { Plugin.Log.LogDebug("Server characters: tick: " + e.Message); } finally { Timing.Add(TickTiming, start); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "OnDestroy")]
        private static void Gone()
        {
            // This call has no try/catch, so an exception reaches the game's OnDestroy.
            ServerCharacters.GameDestroyed();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static void Menu()
        {
            ServerCharacters.MenuStarted();
        }
    }
}
