using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Keeps the rune ring turning slowly around its center.
    /// </summary>
    internal sealed class GungnirSpin : MonoBehaviour
    {
        private void Update()
        {
            transform.Rotate(Vector3.up, 20f * Time.deltaTime, Space.World);
        }
    }
}
