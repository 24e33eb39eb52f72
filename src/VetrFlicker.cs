/*
 * Flickers every child Light, inactive ones included, around the intensity each had at Start. Each
 * light is scaled by one shared Perlin-noise factor and by Boost, which VetrSpirit writes through
 * Shine. Player distance and, for NightOnly, the day or night state are rechecked only about every
 * two seconds. Flicker runs only while the lights are lit and the local player is within 50 units.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrFlicker : MonoBehaviour
    {
        public bool NightOnly;

        /// <summary>
        /// This sets the size of the dip: with noise roughly in 0..1, a value of 0.2 keeps
        /// intensity between about 0.8 and 1.0 of base.
        /// </summary>
        public float Strength = 0.2f;

        /// <summary>
        /// This multiplier is applied on top of the flicker, so a value of 1.5 lifts the whole
        /// flicker range by half.
        /// </summary>
        internal float Boost = 1f;

        /// <summary>
        /// Starts true, so a NightOnly light checked during the day differs from the night flag on
        /// the first check and is switched off at once.
        /// </summary>
        private bool _lit = true;

        private Light[] _lights;

        private float[] _base;

        private float _seed;

        private bool _near;

        private float _nextCheck;

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            _lights = GetComponentsInChildren<Light>(true);
            _base = new float[_lights.Length];
            for (int i = 0; i < _lights.Length; i++)
            {
                _base[i] = _lights[i].intensity;
            }
            _seed = Random.value * 10f;
            // Zero makes the first Update run the distance and night check immediately.
            _nextCheck = 0f;
        }

        private void Update()
        {
            if (_lights == null || _lights.Length == 0)
            {
                return;
            }
            if (Time.time >= _nextCheck)
            {
                // _seed adds up to 0.5 seconds, so instances drift apart rather than all checking
                // in the same frame.
                _nextCheck = Time.time + 2f + _seed * 0.05f;
                _near = VetrLooks.Near(base.transform.position, 50f);
                if (NightOnly)
                {
                    bool flag = EnvMan.IsNight();
                    if (flag != _lit)
                    {
                        _lit = flag;
                        Light[] lights = _lights;
                        foreach (Light light in lights)
                        {
                            if (!(light == null))
                            {
                                light.enabled = flag;
                            }
                        }
                    }
                }
            }
            // While not lit or not near, intensities stay at the last values written.
            if (_lit && _near)
            {
                float num = Time.time * 6f + _seed;
                float num2 = 1f - Strength * Mathf.PerlinNoise(num, _seed);
                for (int j = 0; j < _lights.Length; j++)
                {
                    if (!(_lights[j] == null))
                    {
                        _lights[j].intensity = _base[j] * num2 * Boost;
                    }
                }
            }
        }
    }
}
