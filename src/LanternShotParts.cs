/*
 * Builds or reuses a pooled projectile visual. Take pulls an instance of the given kind from
 * LanternPool. It builds the core, halo, light and trail only when that instance lacks this
 * component, then reapplies position, tone, sizes, light and trail settings on every call before
 * activating it. Hide turns off the two spheres while the trail stays. Done stops emission and
 * hands the object back under the kind recorded in Take.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // A glowing round: a core, a translucent halo, a light, and a trail in the round's tone.
    // Pooled (see LanternPool) - the pieces are built once at first use and the per-firing
    // values re-apply at take time.
    internal sealed class LanternShotParts : MonoBehaviour
    {
        private MeshRenderer _core;
        private MeshRenderer _halo;
        private Light _lamp;
        private TrailRenderer _trail;
        private int _pool;

        internal static LanternShotParts Take(int pool, string name, Vector3 from, Color tone,
            float core, float halo, float range, float width, float time)
        {
            GameObject instance = LanternPool.Take(pool);
            LanternShotParts parts = instance != null ? instance.GetComponent<LanternShotParts>() : null;
            if (parts == null)
            {
                // A pooled object without this component cannot be reused, so it is destroyed and
                // a fresh one is built.
                if (instance != null) Destroy(instance);
                instance = new GameObject(name);
                // The object is built inactive, so nothing shows until the per-firing values below
                // are applied.
                instance.SetActive(false);
                parts = instance.AddComponent<LanternShotParts>();

                parts._core = LanternLooks.Part(instance.transform, LanternLooks.Primitive(PrimitiveType.Sphere),
                    LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.4f), 1f),
                    Vector3.zero, Quaternion.identity, Vector3.one * core).GetComponent<MeshRenderer>();
                parts._halo = LanternLooks.Part(instance.transform, LanternLooks.Primitive(PrimitiveType.Sphere),
                    LanternLooks.Glow(tone, 0.5f), Vector3.zero, Quaternion.identity, Vector3.one * halo)
                    .GetComponent<MeshRenderer>();
                parts._lamp = LanternLooks.Lamp(instance.transform, Vector3.zero, tone, range, 0.9f, true);
                parts._trail = LanternLooks.Trail(instance.transform, tone, width, time);
            }

            // Recorded so that Done returns the object to the same pool it came from.
            parts._pool = pool;
            instance.transform.position = from;
            parts._core.sharedMaterial = LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.4f), 1f);
            parts._core.transform.localScale = Vector3.one * core;
            parts._core.enabled = true;
            parts._halo.sharedMaterial = LanternLooks.Glow(tone, 0.5f);
            parts._halo.transform.localScale = Vector3.one * halo;
            parts._halo.enabled = true;
            parts._lamp.color = LanternLooks.Warm(tone);
            // The light covers 60% of the given range, so a range of 5 gives 3.
            parts._lamp.range = range * 0.6f;
            parts._lamp.intensity = 0.495f * LanternCalm.Level;
            parts._trail.sharedMaterial = LanternLooks.Glow(tone, 0.6f);
            parts._trail.time = time;
            parts._trail.startWidth = width;
            // The trail fades from the full tone at its head to the same colour with zero alpha at
            // its tail.
            Color seen = tone;
            seen.a = 0f;
            parts._trail.startColor = tone;
            parts._trail.endColor = seen;
            instance.SetActive(true);
            // A recycled trail still holds the last firing's points.
            parts._trail.Clear();
            // Emission is turned back on because Done switched it off before pooling.
            parts._trail.emitting = true;
            return parts;
        }

        internal void Hide()
        {
            if (_core != null) _core.enabled = false;
            if (_halo != null) _halo.enabled = false;
        }

        // The round returns to its pool instead of being destroyed - see Take above.
        internal void Done()
        {
            if (_trail != null) _trail.emitting = false;
            LanternPool.Give(_pool, gameObject);
        }
    }
}
