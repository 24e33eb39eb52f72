/*
 * Harmony patches that hand game events to the map-share code: RPC registration after Game.Start,
 * a reset before ZNet.Shutdown, a save after each world save, a note of each removed pin, and a
 * hook after a map-table read. AddSharedMapData is wrapped three ways, with prefix, postfix and
 * finalizer sharing one list through Harmony's __state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class MapSharePatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        static void RegisterMapShareRpcs() { MapShare.RegisterRpcs(); }

        // Let go of the shared map for the world as the game ends it.
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Shutdown")]
        static void ForgetTheSharedMap()
        {
            // A failure is logged as a warning rather than thrown out of ZNet.Shutdown.
            try { MapShare.Reset(); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The server map share could not tidy up on the way out: " + exception.Message);
            }
        }

        // Saved whenever the world is saved.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "SaveWorld")]
        static void SaveTheSharedMap()
        {
            try { MapShareStore.Saved(); }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The server map share could not save with the world: " + exception.Message);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "RemovePin", new Type[] { typeof(Minimap.PinData) })]
        static void NoteRemovedPin(Minimap.PinData pin) { MapShare.PinRemoved(pin); }

        /// <summary>
        /// The list returned here reaches PutSharedPinsBack through __state; low priority places
        /// this prefix after most other prefixes.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "AddSharedMapData"), HarmonyPriority(Priority.Low)]
        static void KeepSharedPinsAtTheTable(ref List<Minimap.PinData> __state)
        {
            __state = MapShare.BeforeTable();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
        static void PutSharedPinsBack(List<Minimap.PinData> __state)
        {
            MapShare.AfterTable(__state);
        }

        // Runs whichever way the method has ended.
        [HarmonyFinalizer, HarmonyPatch(typeof(Minimap), "AddSharedMapData")]
        static Exception TableDone(Exception __exception)
        {
            // Finalizers run even when the method throws, so TableFinished follows every
            // BeforeTable call.
            MapShare.TableFinished();
            // Returning the exception unchanged rethrows it; null means nothing went wrong.
            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MapTable), "OnRead", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) })]
        static void LandTheSharedMap(Humanoid user)
        {
            MapShare.ReadAtTable(user);
        }
    }
}
