/*
 * Each LateUpdate positions the object relative to its parent joint, using the owning Character's
 * axes or the hierarchy root's when there is none. It adds a gentle bob and spins the object about
 * world Y. On a headless process the object is destroyed rather than disabled.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrWispFloat : MonoBehaviour
    {
        private Transform _joint;

        private Transform _body;

        private float _seed;

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                Object.Destroy(base.gameObject);
                return;
            }
            _joint = base.transform.parent;
            Character componentInParent = GetComponentInParent<Character>();
            // Without a Character above it, the hierarchy root supplies the right, up and forward
            // axes.
            _body = ((componentInParent != null) ? componentInParent.transform : base.transform.root);
            _seed = Random.value * 6f;
        }

        private void LateUpdate()
        {
            if (!(_joint == null) && !(_body == null))
            {
                // The bob is plus or minus 0.06 units with a random phase per instance.
                float num = Mathf.Sin(Time.time * 1.6f + _seed) * 0.06f;
                // The offset is 0.32 right, 0.3 up plus the bob, and 0.12 back. Running in
                // LateUpdate places the object after the joint has moved this frame.
                base.transform.position = _joint.position + _body.right * 0.32f + _body.up * (0.3f + num) - _body.forward * 0.12f;
                base.transform.Rotate(0f, 50f * Time.deltaTime, 0f, Space.World);
            }
        }
    }
}
