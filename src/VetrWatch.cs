/*
 * Turns a Head child toward the nearest player within 12 units, re-picking the target every 0.3
 * seconds and rotating at most 70 degrees per second. With no target it eases back to rest, then
 * stops writing the rotation. Yaw is measured in the head's parent space and offset by a facing
 * angle taken from an Eyes child and snapped to 90 degrees. The component disables itself when
 * headless or when no distinct Head exists.
 */
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class VetrWatch : MonoBehaviour
    {
        private Transform _head;

        private Quaternion _rest;

        private float _face;

        private Transform _target;

        private float _nextLook;

        private void Start()
        {
            if (VetrLooks.Headless())
            {
                base.enabled = false;
                return;
            }
            _head = VetrLooks.FindDeep(base.transform, "Head");
            // FindDeep tests the root first, so an object that is itself named Head is rejected
            // here.
            if (_head == null || _head == base.transform)
            {
                base.enabled = false;
            }
            else
            {
                _rest = _head.localRotation;
                _face = FaceYaw();
                _nextLook = Random.value * 0.3f;
            }
        }

        private void Update()
        {
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.3f;
                _target = Nearest();
            }
            Quaternion quaternion = _rest;
            if (_target != null && _head.parent != null)
            {
                Vector3 vector = _target.position - _head.position;
                // The target direction is flattened in parent space so only yaw changes. The
                // length check keeps a player standing straight above or below from causing a
                // degenerate angle.
                Vector3 vector2 = _head.parent.InverseTransformDirection(vector);
                vector2.y = 0f;
                if (vector2.sqrMagnitude > 0.0001f)
                {
                    // Atan2(x, z) measures yaw from the parent's +Z, and subtracting _face makes
                    // the eyes, rather than +Z, point at the target. For example, a target on +X
                    // with _face 90 gives 0, which is the rest pose.
                    float num = Mathf.Atan2(vector2.x, vector2.z) * 57.29578f;
                    quaternion = Quaternion.Euler(0f, num - _face, 0f) * _rest;
                }
            }
            else if (_head.localRotation == _rest)
            {
                return;
            }
            _head.localRotation = Quaternion.RotateTowards(_head.localRotation, quaternion, 70f * Time.deltaTime);
        }

        private float FaceYaw()
        {
            Transform transform = VetrLooks.FindDeep(_head, "Eyes");
            if (transform == null || transform == _head || _head.parent == null)
            {
                return 0f;
            }
            Vector3 vector = _head.parent.InverseTransformDirection(transform.position - _head.position);
            vector.y = 0f;
            if (vector.sqrMagnitude < 0.0001f)
            {
                return 0f;
            }
            // The angle snaps to the nearest multiple of 90, so 80 degrees becomes 90 and 30
            // degrees becomes 0.
            return Mathf.Round(Mathf.Atan2(vector.x, vector.z) * 57.29578f / 90f) * 90f;
        }

        private Transform Nearest()
        {
            Transform result = null;
            // 144 is 12 squared, and the strict comparison excludes players at exactly 12 units.
            float num = 144f;
            Vector3 position = base.transform.position;
            foreach (Player allPlayer in Player.GetAllPlayers())
            {
                if (!(allPlayer == null))
                {
                    float sqrMagnitude = (allPlayer.transform.position - position).sqrMagnitude;
                    if (sqrMagnitude < num)
                    {
                        num = sqrMagnitude;
                        result = allPlayer.transform;
                    }
                }
            }
            return result;
        }
    }
}
