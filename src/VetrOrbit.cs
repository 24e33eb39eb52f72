/*
 * Spins the object about its local Y axis at Speed degrees per second. It also bobs the object
 * 0.15 units around its starting local position with a random phase per instance. It disables
 * itself on headless processes.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrOrbit : MonoBehaviour
    {
        public float Speed = 40f;

        private Vector3 _home;

        private float _seed;

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            _home = base.transform.localPosition;
            _seed = Random.value * 6f;
        }

        private void Update()
        {
            base.transform.Rotate(0f, Speed * Time.deltaTime, 0f, Space.Self);
            // Position is rewritten every frame from _home, so moves made elsewhere to the local
            // position do not last.
            base.transform.localPosition = _home + Vector3.up * (Mathf.Sin(Time.time * 0.9f + _seed) * 0.15f);
        }
    }
}
