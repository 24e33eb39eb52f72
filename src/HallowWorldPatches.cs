using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // Patches that tie the Hallow Hunt into the world. They add a pumpkin to wild drops, open the
    // shrine's answer channel, keep the decor pieces in step with the event, and explain why the
    // shrine will not stand outside its biome.
    [HarmonyPatch]
    internal static class HallowWorldPatches
    {
        // A creature that counts as wild drops one pumpkin while the hunt is on and the season is open.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void PumpkinFromTheDark(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __instance == null || !HallowHunt.On || !HallowSeason.Open)
            {
                return;
            }

            // WildPumpkin decides what counts as wild. Only one pumpkin is added per drop list, on
            // top of the normal drops.
            if (!HallowLoot.WildPumpkin(__instance.GetComponent<Character>()))
            {
                return;
            }

            GameObject pumpkin = HallowLoot.Find("MP_HallowPumpkin");
            if (pumpkin != null)
            {
                __result.Add(new KeyValuePair<GameObject, int>(pumpkin, 1));
            }
        }

        // The shrine's answer, registered once the game's RPCs are.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void ShrineIsHeard()
        {
            // This is registered on every Game start, which includes each new session.
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }

            try
            {
                // A failure here is logged and does not stop the rest of Game.Start.
                routed.Register<ZPackage>("MP_HallowShrineAnswer", HallowShrine.OnAnswer);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("Could not set up the MP_HallowShrineAnswer message, so the Hallow Shrine will not hear the server this session. The rest of CysaRa is set up. " + error.Message);
            }
        }

        // The decor follows the event. It is applied again when the global keys arrive or change,
        // and when the local player spawns.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
        private static void DecorKeysArrived()
        {
            HallowPieces.Apply();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZoneSystem), "GlobalKeyAdd")]
        private static void DecorKeyAdded()
        {
            HallowPieces.Apply();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void DecorOnSpawn(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                HallowPieces.Apply();
            }
        }

        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status = SafeAccess.FieldRef<Player, Player.PlacementStatus>("m_placementStatus");

        // The stone will not be set down away from the Black Forest. The piece's own biome
        // restriction refuses it, and this names the reason.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static bool ShrineOnlyInTheForest(Player __instance, Piece piece, ref bool __result)
        {
            // When any check fails, the original runs as usual. The original only gets replaced
            // for the shrine when placement status says wrong biome.
            if (Status == null || __instance == null || !HallowShrine.IsShrine(piece)
                || Status(__instance) != Player.PlacementStatus.WrongBiome)
            {
                return true;
            }

            __instance.Message(MessageHud.MessageType.Center, Loc.T("hallow_shrine_biome"));
            // The original is skipped, so its generic message does not appear, and the piece is
            // not placed.
            __result = false;
            return false;
        }
    }
}
