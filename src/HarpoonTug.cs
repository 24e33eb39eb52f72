using UnityEngine;

namespace CysaRa.Content
{
    // HARPOON TUG. Pulls the attached rigidbody toward Point across the water
    // at Speed until the time Until, then removes itself.
    internal sealed class HarpoonTug : MonoBehaviour
    {
        internal Vector3 Point;
        internal float Speed;
        internal float Until;

        private Rigidbody _body;

        private void FixedUpdate()
        {
            // The expiry check comes before the body lookup, so the tug removes itself on time
            // even on an object with no Rigidbody.
            if (Time.time >= Until)
            {
                Destroy(this);
                return;
            }
            if (_body == null)
            {
                _body = GetComponent<Rigidbody>();
                if (_body == null) return;
            }
            Vector3 to = Point - _body.position;
            to.y = 0f; // sailing over the water, not at it
            if (to.magnitude < 3f) return; // close enough
            // This moves the position directly rather than adding force. At Speed 10 and a fixed
            // step of 0.02 s, the body moves 0.2 m per step.
            _body.position += to.normalized * Speed * Time.fixedDeltaTime;
        }
    }
}
