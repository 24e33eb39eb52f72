using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Per-kind free list for effect GameObjects, so they are reused instead of being created and
    // destroyed on every firing. A reused instance keeps its components; per-firing values are
    // re-applied by whoever takes it.
    internal static class LanternPool
    {
        /// <summary>
        /// At most 24 idle objects per kind; extras handed back are destroyed.
        /// </summary>
        private const int Most = 24;
        private static readonly Dictionary<int, Stack<GameObject>> Shelves =
            new Dictionary<int, Stack<GameObject>>();

        internal static GameObject Take(int kind)
        {
            Stack<GameObject> shelf;
            if (Shelves.TryGetValue(kind, out shelf))
                while (shelf.Count > 0)
                {
                    GameObject one = shelf.Pop();
                    // Pooled objects may have been destroyed meanwhile, for example on scene
                    // change; those are skipped.
                    if (one != null) return one;
                }
            // Null means the caller must build a fresh instance.
            return null;
        }

        internal static void Give(int kind, GameObject one)
        {
            if (one == null) return;
            Stack<GameObject> shelf;
            if (!Shelves.TryGetValue(kind, out shelf)) { shelf = new Stack<GameObject>(); Shelves[kind] = shelf; }
            if (shelf.Count >= Most) { Object.Destroy(one); return; }
            // Deactivated before shelving so idle objects neither render nor update.
            one.SetActive(false);
            shelf.Push(one);
        }
    }
}
