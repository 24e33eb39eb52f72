/*
 * Drives a timed fade on one effect object. Begin records the start time, the duration, the peak
 * light and an optional transform to shrink. Update turns the elapsed time into a fraction t that
 * sets the light and the scale, and when t reaches 1 it returns the object to its pool or destroys
 * it.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // A short-lived effect: its light fades and, near the end, its scale shrinks; then it is
    // returned to its pool or destroyed.
    internal sealed class LanternFade : MonoBehaviour
    {
        private float _born;
        private float _life;
        private float _light;
        private Light _lamp;
        private Transform _shrink;
        private Vector3 _size;
        private int _pool;

        internal void Begin(float life, float light, Transform shrink, int pool = 0)
        {
            _pool = pool;
            _born = Time.time;
            // The life is clamped to at least 0.05 s, so the division in Update stays finite; a
            // life of 0 becomes 0.05.
            _life = Mathf.Max(0.05f, life);
            _light = light;
            _lamp = GetComponent<Light>();
            _shrink = shrink;
            if (_shrink != null) _size = _shrink.localScale;
        }

        private void Update()
        {
            float t = (Time.time - _born) / _life;
            if (t >= 1f)
            {
                if (_pool != 0) LanternPool.Give(_pool, gameObject);
                else Destroy(gameObject);
                return;
            }

            // The falloff is quadratic: at t = 0.5 the light is a quarter of its starting value.
            if (_lamp != null) _lamp.intensity = _light * (1f - t) * (1f - t);
            // Shrinking covers only the last 40% of the life. At t = 0.8 the lerp factor is 0.5,
            // so the scale is about 0.505 of its original size.
            if (_shrink != null && t > 0.6f)
                _shrink.localScale = _size * Mathf.Lerp(1f, 0.01f, (t - 0.6f) / 0.4f);
        }
    }
}
