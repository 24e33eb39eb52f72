using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    // A stale world entry is one in the scene's instance list whose view is gone or has
    // no ZDO left; every later removal that meets it ends in a null reference.
    [HarmonyPatch]
    internal static class WorldCleanupPatches
    {
        internal const float SweepEvery = 2f;

        /// <summary>
        /// Private fields reached by name; a rename in the game makes these accessors fail when
        /// built.
        /// </summary>
        private static readonly AccessTools.FieldRef<TimedDestruction, ZNetView> TimerView =
            AccessTools.FieldRefAccess<TimedDestruction, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Shared buffer reused by every sweep; entries are collected first because the dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<ZDO> Stale = new List<ZDO>();

        // A timed effect whose network view is no longer valid is just destroyed locally.
        [HarmonyPatch(typeof(TimedDestruction), nameof(TimedDestruction.DestroyNow))]
        [HarmonyPrefix]
        private static bool FadeLocalCopies(TimedDestruction __instance)
        {
            try
            {
                var view = TimerView(__instance);
                if (view != null && !view.IsValid())
                {
                    // An invalid view cannot be destroyed over the network, so the object is
                    // removed only on this machine and the game's method is skipped.
                    UnityEngine.Object.Destroy(__instance.gameObject);

                    return false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Cleanup: a timed effect could not be checked: " + ex.Message);
            }

            return true;
        }

        // Skips the reset when the view has no ZDO to reset.
        [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
        [HarmonyPrefix]
        private static bool NothingToReset(ZNetView __instance)
        {
            // Runs the game's reset only when there is a ZDO; a null instance is left to the game.
            return __instance == null || __instance.GetZDO() != null;
        }

        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyPrefix]
        private static void DropBrokenEntries(ZNetScene __instance)
        {
            var now = Time.realtimeSinceStartup;
            // Sweeps at most once every SweepEvery seconds of real time, however often
            // RemoveObjects runs.
            if (now < _nextSweep)
            {
                return;
            }

            _nextSweep = now + SweepEvery;
            Sweep(__instance);
        }

        // A null reference out of RemoveObjects is swallowed when a sweep found stale
        // entries to clear.
        [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
        [HarmonyFinalizer]
        private static Exception SweepOnBrokenEntry(ZNetScene __instance, Exception __exception)
        {
            if (__exception == null || !(__exception is NullReferenceException) || __instance == null)
            {
                return __exception;
            }

            // Clearing at least one stale entry lets the exception be dropped; with none cleared
            // it is rethrown unchanged.
            return Sweep(__instance) > 0 ? null : __exception;
        }

        // Removes the entries whose view is gone or has no ZDO, destroys what is left of
        // their objects, and tells the log the first few times.
        private static int Sweep(ZNetScene scene)
        {
            try
            {
                var instances = Instances(scene);
                if (instances == null)
                {
                    return 0;
                }

                Stale.Clear();
                foreach (var pair in instances)
                {
                    if (pair.Value == null || pair.Value.GetZDO() == null)
                    {
                        Stale.Add(pair.Key);
                    }
                }

                var count = Stale.Count;
                if (count == 0)
                {
                    return 0;
                }

                var names = new List<string>();
                foreach (var dead in Stale)
                {
                    // The view is read before removal so its object can still be destroyed
                    // afterwards.
                    var view = instances[dead];

                    instances.Remove(dead);

                    // Only the first six names go into the warning, so a large sweep keeps the
                    // line short.
                    if (names.Count < 6)
                    {
                        var prefab = dead != null ? scene.GetPrefab(dead.GetPrefab()) : null;
                        // Falls back to the prefab hash when no prefab matches, and "none" for a
                        // null key.
                        names.Add(prefab != null ? prefab.name : (dead != null ? dead.GetPrefab().ToString() : "none"));
                    }

                    if (view != null)
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                }

                Stale.Clear();

                // The warning is written at most MostTold times per session; later sweeps still
                // clear entries silently.
                if (_toldStale < MostTold)
                {
                    _toldStale++;
                    Plugin.Log.LogWarning("Cleanup: " + count + " object(s) had lost their world entry and "
                        + "were blocking everything nearby from loading, so they were cleared: "
                        + string.Join(", ", names.ToArray()) + ".");
                }

                return count;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Cleanup: the scene check hit a problem: " + ex.Message);

                // Any failure reports nothing cleared, so the finalizer rethrows the original
                // exception.
                return 0;
            }
        }

        private static float _nextSweep;

        private const int MostTold = 5;

        private static int _toldStale;
    }
}
