using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Traces a projectile's actual in-flight path for Pilot reports.
    ///
    /// It samples the projectile's position as the game moved it and notes whether it hit.
    /// </summary>
    internal sealed class PilotAimTrace : MonoBehaviour
    {
        internal PilotReports1128.Record Into;
        private Projectile _shot;
        /// <summary>
        /// Resolved once per type; may be null, which Note tolerates.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Projectile, bool> DidHit =
            SafeAccess.FieldRef<Projectile, bool>("m_didHit");

        private void Start()
        {
            _shot = GetComponent<Projectile>();
            // Seeds the path with the launch position before any movement.
            Note();
        }

        private void FixedUpdate() => Note();

        private void LateUpdate() => Note();

        private void OnDestroy()
        {
            Note();
            // Done is set only after the final sample, so a finished record already holds the last
            // position.
            if (Into != null) Into.Done = true;
        }

        private void Note()
        {
            if (Into == null) return;
            var here = transform.position;
            // Every position change is one sample.
            if (Into.Path.Count == 0 ||
                (Into.Path[Into.Path.Count - 1] - here).sqrMagnitude > 1e-6f)
                Into.Path.Add(here);
            // Hit is sticky: once the flag reads true it stays set, even if later samples read
            // false. Skipped while the Projectile component or field accessor is missing.
            if (_shot != null && DidHit != null && DidHit(_shot)) Into.Hit = true;
        }
    }
}
