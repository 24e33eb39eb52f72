using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content {

    // The beam's mirror. Every live mirror registers itself while enabled,
    // so a beam can find the nearest one in its way.
    internal sealed class RuneMirror : MonoBehaviour {
        /// <summary>
        /// Kept only while enabled; `Nearest` still skips null or inactive entries.
        /// </summary>
        internal static readonly List<RuneMirror> All = new List<RuneMirror>();

        // A bounce from just inside the plate's box must not fall through a
        // ray start the collider does not contain: the box grows by this.
        internal const float Slack = 0.4f;

        private BoxCollider _plate;

        private void OnEnable() {
            // Read at enable, so the box must already be on the object; `Plate` adds it first.
            _plate = GetComponent<BoxCollider>();
            All.Add(this);
        }

        private void OnDisable() {
            All.Remove(this);
        }

        // The plate's box, or a default box above the piece without one.
        internal Bounds Box {
            get {
                if (_plate != null) return _plate.bounds;
                // Without a collider, a 1.4 m cube centred 0.7 m up, resting on the piece origin.
                return new Bounds(transform.position + Vector3.up * 0.7f, new Vector3(1.4f, 1.4f, 1.4f));
            }
        }

        // Every enabled mirror's box a ray would strike, and the nearest
        // distance along it. Null, `most` untouched: no ricochet, the beam
        // goes on.
        internal static Transform Nearest(Vector3 from, Vector3 way, float most, out float gap) {
            gap = most;
            Transform best = null;
            Ray ray = new Ray(from, way);
            foreach (RuneMirror mirror in All) {
                if (mirror == null || !mirror.isActiveAndEnabled) continue;
                Bounds box = mirror.Box;
                box.Expand(Slack * 2f);
                float along;
                // Hits within 0.05 m are ignored so a ray leaving a mirror does not strike it
                // again.
                if (!box.IntersectRay(ray, out along) || along <= 0.05f) continue;
                // Strictly nearer than `most`, so a mirror exactly at the limit is not taken.
                if (along < gap) {
                    gap = along;
                    best = mirror.transform;
                }
            }
            return best;
        }
    }
}
