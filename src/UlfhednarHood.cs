// The plug-in's own UlfhednarHood, written from its users: which of the Ulfhednar helm's two looks shows.
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Sits on the Ulfhednar helm's grip with the helm and the hood behind it (AllarixUlfhednar makes
    /// both; the hood starts off). While Enabled, the hood comes up when the wearer crouches and the
    /// helm goes; otherwise the helm shows.
    /// </summary>
    public sealed class UlfhednarHood : MonoBehaviour
    {
        /// <summary>Whether a crouch pulls the hood up.</summary>
        public static bool Enabled;

        public GameObject Helm;
        public GameObject Hood;

        private Character _wearer;

        private void LateUpdate()
        {
            if (_wearer == null) _wearer = GetComponentInParent<Character>();
            bool up = Enabled && Hood != null && _wearer != null && _wearer.IsCrouching();
            if (Hood != null && Hood.activeSelf != up) Hood.SetActive(up);
            if (Helm != null && Helm.activeSelf == up) Helm.SetActive(!up);
        }
    }
}
