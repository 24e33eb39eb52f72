using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// Where a guard keeps watch on patrol. A new torch takes a number of its
    /// own when it is first placed.
    internal class GuardWaypoint : MonoBehaviour
    {
        internal static readonly List<GuardWaypoint> All = new List<GuardWaypoint>();

        private void OnEnable()
        {
            // Registered while enabled so Route and FirstFreeNumber only scan live torches.
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only the owner numbers the torch, so two clients do not write different numbers.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // A number already stored, from a save or another client, is kept.
            if (zdo == null || zdo.GetInt(CompanionPatrol.NumberKey, 0) != 0)
            {
                return;
            }
            zdo.Set(CompanionPatrol.NumberKey,
                CompanionPatrol.FirstFreeNumber(transform.position, this));
        }
    }
}
