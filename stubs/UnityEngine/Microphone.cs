// The engine's plain stand-in: the microphone; there is no recording device here.
namespace UnityEngine
{
    public static class Microphone
    {
        /// <summary>
        /// Always empty here, unlike Unity, which lists the connected microphones.
        /// </summary>
        public static string[] devices => new string[0];

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;

        public static void End(string deviceName)
        {
        }

        public static bool IsRecording(string deviceName) => false;

        public static int GetPosition(string deviceName) => 0;
    }
}
