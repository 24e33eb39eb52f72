/*
 * Draws a flat ring of line segments around a character every frame and pulses its colour, width
 * and size with a two-stroke beat whose pace follows the character's health. The caller sets Who,
 * Wide and Lift, then calls Dress once to add the LineRenderer; if LateUpdate ran before Dress, it
 * would find no line and destroy the object. Warn switches the ring to a brighter, thicker, wider
 * look for 0.7 seconds.
 */
using UnityEngine;

namespace CysaRa.Content
{
    /// A bright ring drawn level around a monster, beating slowly with its heart.
    /// It follows where the body stands, stepped up by a fixed lift.
    internal sealed class HeartBeat : MonoBehaviour
    {
        private const int Points = 24;

        internal Character Who;
        internal float Wide = 0.6f;
        internal float Lift = 1.0f;

        private LineRenderer _line;
        private float _warnedUntil;
        private float _phase;

        private readonly Vector3[] _ring = new Vector3[Points];

        internal void Dress(UnityEngine.Material paint)
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.loop = true;
            _line.positionCount = Points;
            _line.widthMultiplier = 0.05f;
            _line.numCapVertices = 0;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.sharedMaterial = paint;
            _line.startColor = Ridill.Heart;
            _line.endColor = Ridill.Heart;
            // A random start point keeps rings made in the same frame from beating in unison.
            _phase = UnityEngine.Random.value;
        }

        internal void Warn() { _warnedUntil = Time.time + 0.7f; }

        private void LateUpdate()
        {
            // The ring destroys itself once its character is gone or dead, so no owner has to
            // clean it up.
            if (Who == null || Who.IsDead() || _line == null) { Destroy(gameObject); return; }
            float hp = Mathf.Clamp01(Who.GetHealthPercentage());
            // Seconds per beat cycle: 0.42 at zero health, 1.32 at full, so a hurt monster beats
            // faster; at half health it is 0.87.
            float rate = 0.42f + 0.9f * hp;
            _phase += Time.deltaTime / rate;
            // The fraction of the way through the current cycle, always in [0, 1).
            float at = _phase % 1f;
            // Two quick strokes and a rest.
            float beat = Mathf.Max(Mathf.Exp(-Mathf.Pow((at - 0.08f) / 0.05f, 2f)),
                                   0.7f * Mathf.Exp(-Mathf.Pow((at - 0.26f) / 0.05f, 2f)));
            bool warned = Time.time < _warnedUntil;
            Color c = warned ? Ridill.Warned : Color.Lerp(new Color(0.45f, 0.02f, 0.02f, 0.55f), Ridill.Heart, beat);
            _line.startColor = c;
            _line.endColor = c;
            _line.widthMultiplier = (warned ? 0.11f : 0.035f) + 0.05f * beat;

            Vector3 centre = Who.transform.position + Vector3.up * Lift;
            // At a full stroke the ring grows by 18%, and a warning adds 35% more; with Wide 1
            // that peaks at 1 × 1.18 × 1.35 ≈ 1.59.
            float w = Wide * (1f + 0.18f * beat) * (warned ? 1.35f : 1f);
            for (int i = 0; i < Points; i++)
            {
                float a = (Mathf.PI * 2f) * i / Points;
                _ring[i] = centre + new Vector3(Mathf.Cos(a) * w, 0f, Mathf.Sin(a) * w);
            }
            _line.SetPositions(_ring);
        }
    }
}
