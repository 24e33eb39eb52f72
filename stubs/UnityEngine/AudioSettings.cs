// The engine's plain stand-in: the sound settings.
namespace UnityEngine
{
    public sealed class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }
}
