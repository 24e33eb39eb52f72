using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// Keeps a boss from being knocked around more than its vanilla counterpart: its rigidbody never carries
    /// less mass than the vanilla prefab's, or than the fallback when that prefab has none.
    internal static class BossFooting
    {
        /// <summary>
        /// Only ever raises the mass; a made boss already heavier than the template keeps its own
        /// weight.
        /// </summary>
        internal static void Hold(GameObject made, string vanilla, float fallback)
        {
            Rigidbody rb = made != null ? made.GetComponent<Rigidbody>() : null;
            if (rb == null)
            {
                return;
            }
            GameObject original = PrefabManager.Instance.GetPrefab(vanilla);
            Rigidbody template = original != null ? original.GetComponent<Rigidbody>() : null;
            // A template with zero or negative mass counts as absent, so the fallback applies.
            float mass = template != null && template.mass > 0f ? template.mass : fallback;
            if (rb.mass < mass)
            {
                rb.mass = mass;
            }
        }
    }
}
