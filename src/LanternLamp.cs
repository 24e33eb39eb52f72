/*
 * Keeps a static registry of lamps and limits how many of their lights are on. OnEnable adds a
 * lamp and marks the set dirty, and OnDisable removes it. A keeper object, created on the first
 * registration, calls Choose from LateUpdate. Choose reruns at most once per interval unless the
 * set has changed. It scores each lamp by squared camera distance over squared range and enables
 * only the lowest-scoring few.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // Point lights made by this kit register here with their shadows turned off. Every short
    // while a shared keeper object picks the few lamps closest to the camera, relative to their
    // range, and leaves only those enabled; all others are switched off.
    internal sealed class LanternLamp : MonoBehaviour
    {
        internal const int Most = 3;
        private const float Every = 0.2f;

        private static readonly List<LanternLamp> All = new List<LanternLamp>();
        /// <summary>
        /// These are scratch buffers reused by every Choose pass; they are cleared at its end so no
        /// lamp references stay held between passes.
        /// </summary>
        private static readonly LanternLamp[] Best = new LanternLamp[Most];
        private static readonly float[] BestScore = new float[Most];
        private static GameObject _keeper;
        private static bool _dirty;
        private static float _next;

        private Light _light;

        internal static int Count { get { return All.Count; } }

        // How many registered lamps are enabled right now.
        internal static int Lit
        {
            get
            {
                int n = 0;
                for (int i = 0; i < All.Count; i++)
                {
                    LanternLamp l = All[i];
                    if (l != null && l._light != null && l._light.enabled) n++;
                }
                return n;
            }
        }

        private void Awake()
        {
            _light = GetComponent<Light>();
        }

        private void OnEnable()
        {
            if (_light == null) _light = GetComponent<Light>();
            // A GameObject without a Light is never registered, so every entry that is added had a
            // Light when it was added.
            if (_light == null) return;
            _light.shadows = LightShadows.None;
            All.Add(this);
            _dirty = true;
            Keep();
        }

        private void OnDisable()
        {
            int i = All.IndexOf(this);
            if (i >= 0)
            {
                int last = All.Count - 1;
                // Order in All does not matter, so the removed slot is filled by the last entry
                // instead of shifting the whole list.
                All[i] = All[last];
                All.RemoveAt(last);
            }
            _dirty = true;
        }

        // Creates the shared object that runs the choice every frame, once.
        private static void Keep()
        {
            if (_keeper != null) return;
            _keeper = new GameObject("MP_LanternLampKeeper");
            UnityEngine.Object.DontDestroyOnLoad(_keeper);
            _keeper.AddComponent<LanternLampKeeper>();
        }

        internal static void Choose()
        {
            float now = Time.time;
            // _dirty forces an immediate pass after any register or unregister; otherwise passes
            // are spaced by Every.
            if (!_dirty && now < _next) return;
            _dirty = false;
            _next = now + Every;

            Camera cam = Utils.GetMainCamera();
            // With no camera the pass is skipped, but _dirty is already cleared and _next already
            // set, so the next attempt waits for the interval.
            if (cam == null) return;
            Vector3 eye = cam.transform.position;

            int n = 0;
            for (int i = 0; i < Most; i++) { Best[i] = null; BestScore[i] = float.MaxValue; }

            // The loop walks backwards so that RemoveAt on a dead entry does not skip the entry
            // after it.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                LanternLamp l = All[i];
                if (l == null || l._light == null) { All.RemoveAt(i); continue; }
                Light lamp = l._light;
                // Dim or zero-range lights are never picked, so the final loop switches them off.
                if (lamp.intensity <= 0.01f || lamp.range <= 0.01f) continue;

                // A lamp 10 units away with range 5 scores 100/25 = 4, while one 4 away with range
                // 1 scores 16, so the farther but wider lamp wins.
                float score = (lamp.transform.position - eye).sqrMagnitude / (lamp.range * lamp.range);
                if (n < Most) { Best[n] = l; BestScore[n] = score; n++; continue; }

                int worst = 0;
                // Once all slots are full, a new lamp replaces the current worst slot only if it
                // scores lower.
                for (int k = 1; k < Most; k++) if (BestScore[k] > BestScore[worst]) worst = k;
                if (score < BestScore[worst]) { Best[worst] = l; BestScore[worst] = score; }
            }

            for (int i = 0; i < All.Count; i++)
            {
                LanternLamp l = All[i];
                bool on = false;
                for (int k = 0; k < n; k++) if (Best[k] == l) { on = true; break; }
                // The light is written only when its state actually changes.
                if (l._light.enabled != on) l._light.enabled = on;
            }

            for (int i = 0; i < Most; i++) Best[i] = null;
        }
    }

    internal sealed class LanternLampKeeper : MonoBehaviour
    {
        private void LateUpdate()
        {
            LanternLamp.Choose();
        }
    }
}
