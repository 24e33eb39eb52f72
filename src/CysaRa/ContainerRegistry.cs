using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa
{
    /// <summary>
    /// Every Container that has woken, kept here so containers can be found without
    /// searching the loaded world for them. Containers Unity has destroyed are pruned
    /// from the set.
    /// </summary>
    internal static class ContainerRegistry
    {
        /// <summary>
        /// Destroyed containers compare equal to null through Unity's overloaded check but stay in
        /// the set until pruned.
        /// </summary>
        static readonly HashSet<Container> All = new HashSet<Container>();
        static readonly List<Container> Gone = new List<Container>();
        static int _prunedFrame = -1;
        static int _pruneAt = 256;

        internal static int Count { get { return All.Count; } }

        /// <summary>
        /// Registers a container. When the set reaches the prune threshold it is pruned
        /// and the threshold set to twice what is left, at least 256.
        /// </summary>
        internal static void Add(Container container)
        {
            if (container != null) All.Add(container);
            // A new container makes the set out of date, so the next Live call prunes even within
            // the same frame.
            _prunedFrame = -1;
            if (All.Count >= _pruneAt)
            {
                Live();
                // Doubling what is left keeps pruning rare as the set grows: 300 live after a
                // prune sets the next at 600.
                _pruneAt = Math.Max(256, All.Count * 2);
            }
        }

        /// <summary>The registered containers, with destroyed ones removed at most once a frame.</summary>
        internal static HashSet<Container> Live()
        {
            int frame = Time.frameCount;
            if (frame == _prunedFrame) return All;
            _prunedFrame = frame;
            Gone.Clear();
            foreach (Container c in All)
            {
                // Collected first because the set cannot be changed while it is being walked.
                if (c == null) Gone.Add(c);
            }
            foreach (Container c in Gone) All.Remove(c);
            return All;
        }
    }

    /// <summary>
    /// Registers each Container as it wakes, except those on a companion rack.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegistryPatch
    {
        static void Postfix(Container __instance)
        {
            // Containers on a companion rack are left out of the registry.
            if (__instance != null && __instance.GetComponent<CysaRa.Content.CompanionRack>() != null) return;
            ContainerRegistry.Add(__instance);
        }
    }
}
