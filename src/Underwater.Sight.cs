/*
 * Keeps Live, a static list of every enabled UnderwaterMark, so callers can ask how far away the
 * nearest marked piece is or whether a mark flagged Merchant lies within reach. Each component
 * adds itself on enable and removes itself on disable; both queries also drop entries whose
 * objects were destroyed.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class UnderwaterMark : MonoBehaviour
    {
        internal bool Merchant;
        internal static readonly List<UnderwaterMark> Live = new List<UnderwaterMark>();

        private void OnEnable()
        {
            Live.Add(this);
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// Returns float.MaxValue when no live marks exist. The list is walked backwards so that
        /// removing a destroyed entry does not skip the next one.
        /// </summary>
        internal static float Nearest(Vector3 at)
        {
            float best = float.MaxValue;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                UnderwaterMark m = Live[i];
                if (m == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                float d = Vector3.Distance(m.transform.position, at);
                if (d < best)
                {
                    best = d;
                }
            }
            return best;
        }

        internal static bool MerchantNear(Vector3 at, float reach)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                UnderwaterMark m = Live[i];
                if (m == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                // A mark exactly at the reach distance counts as near.
                if (m.Merchant && Vector3.Distance(m.transform.position, at) <= reach)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
