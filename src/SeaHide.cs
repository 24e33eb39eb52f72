using UnityEngine;

namespace CysaRa.Content {
    /// <summary>
    /// Hides the game's own renderers under an object and keeps what our <see cref="SeaRig"/>
    /// draws, checking again while the object is new and whenever its hierarchy changes.
    /// </summary>
    internal sealed class SeaHide : MonoBehaviour {
        private float _next;
        private int _hidden;
        private int _tidied;
        /// <summary>
        /// -1 never equals a real hierarchy count, so the first check after the warm-up always
        /// compares fresh.
        /// </summary>
        private int _shape = -1;

        /// <summary>
        /// Sets how the animators under this object are culled: completely on the kraken,
        /// always animated elsewhere.
        /// </summary>
        private void Awake() {
            // Only objects carrying a KrakenBrain get CullCompletely; everything else under
            // SeaHide keeps animating off screen.
            bool ships = GetComponent<KrakenBrain>() != null;
            foreach (Animator animator in GetComponentsInChildren<Animator>(true)) {
                if (animator != null) {
                    AnimatorCullingMode wanted = ships ? AnimatorCullingMode.CullCompletely : AnimatorCullingMode.AlwaysAnimate;
                    if (animator.cullingMode != wanted) {
                        animator.cullingMode = wanted;
                    }
                }
            }

            Tidy();
        }

        private void Start() => Tidy();

        private void Update() {
            if (Time.time < _next) {
                return;
            }

            // Often at first, because what has just come in is what needs clearing; later
            // only when the hierarchy has changed.
            if (_tidied < 5) {
                // The first five passes run every 1.5 s, about 7.5 s in all, whether or not
                // anything changed.
                _next = Time.time + 1.5f;
                Tidy();
            } else {
                _next = Time.time + 3f;
                // After the warm-up, only a change in the number of transforms triggers a rescan.
                // A renderer swapped in with no such change goes unseen.
                if (transform.hierarchyCount != _shape) {
                    Tidy();
                }
            }
        }

        /// <summary>True when this part belongs to one of our own rigs.</summary>
        internal static bool Ours(Transform t) => t != null && t.GetComponentInParent<SeaRig>() != null;

        private void Tidy() {
            _tidied++;
            // The hierarchy count is recorded even on headless machines, so the cheap check keeps
            // working there.
            _shape = transform.hierarchyCount;
            if (BossFx.NoScreen()) {
                return;
            }

            int hidden = 0;
            foreach (LODGroup lod in GetComponentsInChildren<LODGroup>(true)) {
                if (lod != null && lod.enabled && !Ours(lod.transform)) {
                    // The renderers below are what counts, so no LOD switches them back on.
                    lod.enabled = false;
                }
            }

            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) {
                if (renderer == null) {
                    continue;
                }

                // Our own renderers are switched back on in case something above hid them.
                if (Ours(renderer.transform)) {
                    if (renderer.forceRenderingOff) {
                        renderer.forceRenderingOff = false;
                    }
                } else if (!renderer.forceRenderingOff) {
                    // forceRenderingOff keeps renderers enabled, so other code that toggles
                    // enabled does not bring them back into view.
                    renderer.forceRenderingOff = true;
                    hidden++;
                }
            }

            if (hidden > 0) {
                _hidden += hidden;
                Plugin.Detail($"Living Water: hid {hidden} serpent parts under {name}, {_hidden} in all.");
            }
        }
    }
}
