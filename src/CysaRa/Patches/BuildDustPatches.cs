using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Patches
{
    // Removes the dust cloud that rises each time a piece is placed, removed or
    // repaired, or the ground is shaped. With Hide dust clouds on, every vfx_ effect
    // that carries particles and is created during one of those calls has its
    // particles stopped and its renderers and lights switched off.
    [HarmonyPatch]
    internal static class BuildDustPatches
    {
        // A depth counter, so nested placement and removal calls do not end the
        // window for the outer one.
        private static int _depth;

        /// <summary>
        /// Each effect name is logged once per session; the set keeps growing with every distinct
        /// name hidden.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        private static void Enter()
        {
            _depth++;
        }

        /// <summary>
        /// A Harmony finalizer that returns the exception it was given lets the game's own error
        /// through unchanged; the guard keeps a stray Leave from pushing the depth below zero.
        /// </summary>
        private static Exception Leave(Exception error)
        {
            if (_depth > 0)
            {
                _depth--;
            }

            return error;
        }

        // Placing a piece has the dust cloud; TerrainOp.OnPlaced is the terrain
        // tool's cultivator.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static void PlaceEnter()
        {
            Enter();
        }

        /// <summary>
        /// A finalizer, not a postfix, so the depth drops even when the game method throws and the
        /// hiding window never stays open.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static Exception PlaceLeave(Exception __exception)
        {
            return Leave(__exception);
        }

        // Removing a piece splashes the object's own effects.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static void RemoveEnter()
        {
            Enter();
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static Exception RemoveLeave(Exception __exception)
        {
            return Leave(__exception);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static void RepairEnter()
        {
            Enter();
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static Exception RepairLeave(Exception __exception)
        {
            return Leave(__exception);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.OnPlaced))]
        private static void TerrainOpEnter()
        {
            Enter();
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainOp), nameof(TerrainOp.OnPlaced))]
        private static Exception TerrainOpLeave(Exception __exception)
        {
            return Leave(__exception);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.OnPlaced))]
        private static void TerrainModifierEnter()
        {
            Enter();
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(TerrainModifier), nameof(TerrainModifier.OnPlaced))]
        private static Exception TerrainModifierLeave(Exception __exception)
        {
            return Leave(__exception);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        private static void HideDust(GameObject[] __result)
        {
            // Outside a placement, removal, repair or terrain call, every effect plays as normal.
            if (_depth <= 0 || __result == null) return;
            if (Plugin.HideDustClouds == null || !Plugin.HideDustClouds.Value) return;

            foreach (GameObject made in __result)
            {
                if (made == null) continue;

                // The clone suffix is trimmed so the prefab name is matched.
                string name = made.name.Replace("(Clone)", "").Trim();
                // A name match is needed because the same EffectList.Create call can also spawn
                // sounds or other objects.
                if (!name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)) continue;

                // Only effects with particles are hidden, so a sound by itself
                // is never taken.
                ParticleSystem[] systems = made.GetComponentsInChildren<ParticleSystem>(true);
                if (systems.Length == 0) continue;

                foreach (ParticleSystem system in systems)
                {
                    // StopEmittingAndClear also removes particles already emitted in the spawning
                    // frame, so nothing flashes for one frame.
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var renderer = system.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = false;
                }

                // A dust cloud can carry a light flash, which is switched off too.
                foreach (Light light in made.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = false;
                }

                // HashSet.Add returns false for a name already seen, so each prefab is reported
                // once.
                if (Logged.Add(name))
                {
                    Plugin.Log.LogInfo($"Hide dust clouds hides {name} while building.");
                }
            }
        }
    }
}
