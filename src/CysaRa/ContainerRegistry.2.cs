using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Every container standing in the world, one entry each, the complete set at every moment in
    /// place of asking the world for one.
    /// </summary>
    internal static class ContainerRegistry
    {
        internal static int Count => All.Count;

        internal static void Add(Container container)
        {
            if (container != null) All.Add(container);
            // Any addition forces the next Live call to prune again even within the same frame.
            _prunedFrame = -1;
        }

        /// <summary>The registered containers, with any destroyed since the last frame taken out.</summary>
        internal static HashSet<Container> Live()
        {
            int frame = Time.frameCount;
            // Pruning happens at most once a frame; destroyed containers found later in that frame
            // stay in the set until the next one.
            if (frame == _prunedFrame) return All;

            _prunedFrame = frame;
            Gone.Clear();
            foreach (var container in All)
            {
                // Unity's overloaded equality makes a destroyed container compare equal to null
                // even though the reference is still held.
                if (container == null) Gone.Add(container);
            }
            // Removal is done after the scan, because a HashSet cannot be changed while it is
            // being enumerated.
            foreach (var container in Gone) All.Remove(container);
            return All;
        }

        private static readonly HashSet<Container> All = new HashSet<Container>();
        private static readonly List<Container> Gone = new List<Container>();
        private static int _prunedFrame = -1;
    }

    /// <summary>Registers each container as it wakes, except the ones that belong to a companion rack.</summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegistryPatch
    {
        private static void Postfix(Container __instance)
        {
            // Containers on a companion rack are never registered, so Live never returns them.
            if (__instance != null && __instance.GetComponent<CysaRa.Content.CompanionRack>() != null) return;

            ContainerRegistry.Add(__instance);
        }
    }
}
