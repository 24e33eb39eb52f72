// The engine's plain stand-in: a low-pass sound filter; it holds its cut-off.
namespace UnityEngine
{
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
