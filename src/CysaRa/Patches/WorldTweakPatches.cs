// What the world's tweaks share: a pickable that never gives anything (one that stands in a plan), and whether a plant has room to
// grow at a spot, as the game's own grow check asks.
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Patches
{
    internal static class WorldTweakPatches
    {
        private static int _roomMask;
        private static int _roofMask;

        // A pickable standing in a plan is only a picture of one: nothing to find and nothing to take.
        internal static bool NeverGives(Pickable pickable)
        {
            return pickable != null && Plans.IsPlan(pickable);
        }

        // Nothing solid within the plant's grow radius (the ignored object and its children aside, and triggers that are not plants),
        // and, when sky is asked for, no roof overhead.
        internal static bool HasRoom(Plant plant, Vector3 at, Transform ignore, bool sky)
        {
            if (plant == null)
            {
                return false;
            }
            if (_roomMask == 0)
            {
                _roomMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }
            float radius = Mathf.Max(plant.m_growRadius, 0.1f);
            foreach (Collider hit in Physics.OverlapSphere(at, radius, _roomMask))
            {
                if (hit == null || (ignore != null && hit.transform.IsChildOf(ignore)))
                {
                    continue;
                }
                if (hit.isTrigger && hit.GetComponentInParent<Plant>() == null)
                {
                    continue;
                }
                return false;
            }
            // The ray starts a little above the spot, so the ground itself is no roof.
            return !sky || !Physics.Raycast(at + Vector3.up * 0.3f, Vector3.up, 100f, _roofMask);
        }
    }
}
