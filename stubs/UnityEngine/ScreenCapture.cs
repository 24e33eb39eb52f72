// The engine's plain stand-in: screen capture; nothing is drawn here, so no picture is written.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
