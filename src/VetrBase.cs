/*
 * Keeps every renderer in Hidden out of view by disabling it and setting forceRenderingOff, and
 * does so on Awake, OnEnable and Start. When Watch is set and the process draws graphics,
 * LateUpdate repeats the hiding every two seconds, so renderers switched back on elsewhere are
 * hidden again. Otherwise the component disables itself at the end of Start.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrBase : MonoBehaviour
    {
        public Renderer[] Hidden = new Renderer[0];

        public bool Watch;

        private float _next;

        private void Awake()
        {
            Hide();
        }

        private void OnEnable()
        {
            Hide();
        }

        private void Start()
        {
            Hide();
            if (!Watch || VetrLooks.Headless())
            {
                base.enabled = false;
            }
            else
            {
                // The random offset of up to two seconds staggers the first recheck across
                // instances.
                _next = Time.time + Random.value * 2f;
            }
        }

        private void LateUpdate()
        {
            if (!(Time.time < _next))
            {
                _next = Time.time + 2f;
                Hide();
            }
        }

        internal void Hide()
        {
            if (Hidden == null)
            {
                return;
            }
            Renderer[] hidden = Hidden;
            foreach (Renderer renderer in hidden)
            {
                // Null entries are skipped, and so are renderers that already have both flags in
                // the hidden state, so only renderers with a wrong flag are rewritten.
                if (!(renderer == null) && (renderer.enabled || !renderer.forceRenderingOff))
                {
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                }
            }
        }
    }
}
