using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content {

    /// <summary>
    /// How much of the light the plugin throws, set on the client. Flashes and
    /// lamps near the eye are held to the player's chosen level; far away they
    /// keep their full strength.
    /// </summary>
    internal static class LanternCalm {
        internal static ConfigEntry<float> Brightness;
        internal static bool Bypass;
        internal static bool Heavy;

        // When `Heavy` is set, the level above is scaled to this share.
        internal const float HeavyShare = 0.7f;

        // Used only if the option is missing, so the light never comes back at
        // full strength for want of a number.
        internal const float Fallback = 0.35f;

        // Within this distance of the eye a particle effect is shrunk the most.
        internal const float NearFade = 2.5f;

        // Largest on-screen size a watched particle may take.
        internal const float MostScreenSize = 0.09f;

        internal const float MostLineWidth = 0.45f;
        internal const int MostLines = 24;

        private const float MostIntensity = 1.2f;
        private const float MostRange = 10f;
        private const float LongestFlash = 0.45f;
        private const float SoftIntensity = 0.35f;

        // No more than this many flashes inside one short window; the rest are
        // declined rather than stacked.
        private const int MostFlashes = 3;
        private const float FlashWindow = 0.3f;
        private static int _windowCount;
        private static float _windowStart = -1f;

        internal static float Level {
            get {
                if (Bypass) return 1f;
                // The player's level is held between 0.10 and 1, so the option can never put the
                // light out entirely.
                float v = Brightness == null ? Fallback : Mathf.Clamp(Brightness.Value, 0.10f, 1f);
                // With the default 0.35 and `Heavy` set, the level is 0.35 * 0.7 = 0.245.
                return Heavy ? v * HeavyShare : v;
            }
        }

        // The level in twenty steps, for caches that rebuild a material when it changes.
        internal static int Bucket => Mathf.RoundToInt(Level * 20f);

        internal static bool Eye(out Vector3 at) {
            GameCamera cam = GameCamera.instance;
            if (cam != null) { at = cam.transform.position; return true; }
            at = Vector3.zero;
            return false;
        }

        // How much a flash at this point should keep. Close up it is held to
        // `Level`; from far away nothing is lost.
        internal static float Scale(Vector3 at) {
            float s = Level;
            if (Bypass || !Eye(out Vector3 eye)) return s;
            float d = Vector3.Distance(eye, at);
            // Full `Level` up to 12 units away, rising evenly to 1 at 37; at 24.5 units it is
            // halfway between.
            return Mathf.Lerp(s, 1f, Mathf.Clamp01((d - 12f) / 25f));
        }

        /// <summary>
        /// How much of an effect is kept at this distance from the eye: nothing
        /// right at the eye, all of it from `NearFade` on.
        /// </summary>
        internal static float Fade(float far) {
            // Zero up to 0.6 units, one from 2.5 on; at 1.55 units half is kept.
            return Mathf.Clamp01((far - 0.6f) / 1.9f);
        }

        // Admits a flash and trims its range, strength and life near the eye.
        // Returns false when too many flashes have already come in this window.
        internal static bool Light(Vector3 at, ref float range, ref float intensity, ref float life) {
            if (Bypass) return true;

            float now = Time.time;
            // A clock that went backwards, as after a scene reload, also restarts the window.
            if (now - _windowStart > FlashWindow || now < _windowStart) { _windowStart = now; _windowCount = 0; }
            // The count is raised before any trimming, so an admitted flash counts even if it is
            // far away.
            if (_windowCount >= MostFlashes) return false;
            _windowCount++;

            intensity *= Scale(at);

            if (!Eye(out Vector3 eye)) return true;
            float d = Vector3.Distance(eye, at);
            // An eye outside the flash's reach keeps only the distance scale; range and life are
            // trimmed only when it is inside.
            if (d >= range) return true;

            range = Mathf.Min(range, MostRange);
            life = Mathf.Min(life, LongestFlash);
            // Measured against the already-capped range, so a flash larger than `MostRange` counts
            // as nearer than it is.
            float near = Mathf.Clamp01(d / Mathf.Max(0.01f, range));
            // Squared, so the cap stays near the soft end for most of the range: at half range it
            // is a quarter of the way up.
            float cap = Mathf.Lerp(SoftIntensity * Level, MostIntensity * Level, near * near);
            intensity = Mathf.Min(intensity, cap);
            return true;
        }

        internal static float Lamp(Vector3 at, float range, float intensity) {
            if (Bypass) return intensity;
            // Dimmer than the flashes: a lamp burns steadily.
            intensity *= Scale(at) * 0.55f;
            if (!Eye(out Vector3 eye)) return intensity;
            float d = Vector3.Distance(eye, at);
            if (d >= range) return intensity;
            float near = Mathf.Clamp01(d / Mathf.Max(0.01f, range));
            // The same curve as a flash, but without the window count or trimming of range and
            // life.
            return Mathf.Min(intensity, Mathf.Lerp(SoftIntensity, MostIntensity, near * near) * Level);
        }

        internal static float Glare(Vector3 at, float reach) {
            if (Bypass) return 1f;
            float s = Scale(at);
            if (Eye(out Vector3 eye)) {
                float d = Vector3.Distance(eye, at);
                // Inside `reach` the value falls to 45% at the eye itself.
                if (d < reach) s *= Mathf.Lerp(0.45f, 1f, d / reach);
            }
            return s;
        }

        // Same shape as Glare but for a flash that is a circle in the ground
        // rather than a point in the air: how distant is the nearest part of it.
        internal static float DiscFade(Vector3 center, float radius, float reach) {
            if (Bypass || !Eye(out Vector3 eye)) return 1f;
            Vector3 v = eye - center;
            // Horizontal distance to the rim of the disc, zero when the eye is over it.
            float h = Mathf.Max(0f, new Vector2(v.x, v.z).magnitude - radius);
            float d = Mathf.Sqrt(h * h + v.y * v.y);
            // Reach is floored at 0.9 so the divisor never falls below 0.1.
            return Mathf.Clamp01((d - 0.8f) / Mathf.Max(0.1f, reach - 0.8f));
        }

        // Distance from the eye to the nearest point of a segment, for a flash
        // that runs from a caster to a target.
        internal static float SegmentFar(Vector3 eye, Vector3 from, Vector3 to) {
            Vector3 seg = to - from;
            float len2 = seg.sqrMagnitude;
            // A segment shorter than 0.01 units is treated as its start point.
            float f = len2 > 1e-4f ? Mathf.Clamp01(Vector3.Dot(eye - from, seg) / len2) : 0f;
            return Vector3.Distance(eye, from + seg * f);
        }

        // Hands a particle renderer to `LanternNear`, which limits its on-screen
        // particle size by distance from the eye.
        internal static void Watch(ParticleSystemRenderer skin) {
            LanternNear.Add(skin);
        }
    }

    /// <summary>
    /// Keeps watched particle renderers small on screen, the more so the nearer
    /// they are to the eye. Checked ten times a second; renderers that are gone
    /// are dropped.
    /// </summary>
    internal sealed class LanternNear : MonoBehaviour {
        private const float Every = 0.1f;
        private static GameObject _keeper;
        private float _next;

        internal static int Count => Skins.Count;

        internal static void Add(ParticleSystemRenderer skin) {
            if (skin == null || LanternCalm.Bypass) return;
            // Clamped to the largest size at once, before the first check shrinks it by distance.
            skin.maxParticleSize = LanternCalm.MostScreenSize;
            Skins.Add(skin);
            // One keeper object for all watched renderers, kept across scene loads.
            if (_keeper == null) {
                _keeper = new GameObject("MP_LanternNear");
                Object.DontDestroyOnLoad(_keeper);
                _keeper.AddComponent<LanternNear>();
            }
        }

        private void Update() {
            float now = Time.time;
            if (now < _next) return;
            _next = now + Every;
            bool known = LanternCalm.Eye(out Vector3 eye);
            for (int i = Skins.Count - 1; i >= 0; i--) {
                ParticleSystemRenderer skin = Skins[i];
                // Swap-remove: the last item fills the gap, which is why the loop walks backwards.
                if (skin == null) { Skins[i] = Skins[Skins.Count - 1]; Skins.RemoveAt(Skins.Count - 1); continue; }
                // With no camera the sizes stay as they were, but dead renderers are still
                // dropped.
                if (!known) continue;
                float d = Vector3.Distance(eye, skin.transform.position);
                // Never below 2% of the largest size, so a particle at the eye stays faintly
                // visible.
                skin.maxParticleSize = LanternCalm.MostScreenSize * Mathf.Max(0.02f, LanternCalm.Fade(d));
            }
        }

        private static readonly List<ParticleSystemRenderer> Skins = new List<ParticleSystemRenderer>();
    }

    /// <summary>
    /// Holds a light this plugin did not build to the same `Lamp` curve, writing
    /// its intensity each frame from the value it was last given.
    /// </summary>
    internal sealed class LanternLightCap : MonoBehaviour {
        private Light _light;
        private float _written = -1f;
        private float _source;

        private void Awake() { _light = GetComponent<Light>(); }

        private void LateUpdate() {
            if (_light == null || !_light.enabled || LanternCalm.Bypass) return;

            // Something else moved the intensity since this script last looked,
            // and that value is the new baseline.
            float now = _light.intensity;
            // `_written` starts at -1, so the first frame always takes the light's own intensity
            // as the baseline.
            if (Mathf.Abs(now - _written) > 1e-4f) _source = now;

            // The result never exceeds the baseline, so this only ever dims.
            _written = Mathf.Min(_source, LanternCalm.Lamp(transform.position, _light.range, _source));
            _light.intensity = _written;
        }
    }
}
