using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Turns the written name toward the camera, around the vertical axis only,
    /// so its letters never tilt against the ground.
    /// </summary>
    internal sealed class GungnirFacing : MonoBehaviour
    {
        internal float Turn = 30f;

        private void LateUpdate()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            Vector3 toCamera = transform.position - camera.transform.position;
            toCamera.y = 0f;
            if (toCamera.sqrMagnitude < 0.01f)
            {
                return;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                Quaternion.LookRotation(toCamera.normalized), Turn * Time.deltaTime);
        }
    }
}
