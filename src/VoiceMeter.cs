using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The bar underneath the microphone dropdown, showing how loud the microphone currently reads.
    /// </summary>
    internal sealed class VoiceMeter : MonoBehaviour
    {
        internal RectTransform Level;

        private void Update()
        {
            if (Level == null) return;
            ProximityVoice.Monitor();
            float meter = ProximityVoice.MeterLevel();
            // The layout is touched only when the bar moves by 1% or more. Because the shown value
            // starts at −1, the first frame always draws.
            if (Mathf.Abs(meter - _shown) < 0.01f) return;
            _shown = meter;
            Level.anchorMax = new Vector2(meter, 1f);
        }

        private float _shown = -1f;
    }
}
