// The engine's plain stand-in: Screen, Cursor and SystemInfo, holding the values set on them.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Screen, Cursor and SystemInfo hold plain values. The screen starts at 1920 by 1080 rather
    /// than the real display's size, and SetResolution takes effect at once, where Unity applies it
    /// when the frame ends.
    /// </summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;

        public static int height { get; private set; } = 1080;

        public static bool fullScreen { get; set; }

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
            fullScreen = false;
            fullScreenMode = FullScreenMode.Windowed;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        /// <summary>
        /// The preferred refresh rate is ignored here.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            SetResolution(width, height, fullscreen);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            SetResolution(width, height, fullscreenMode);
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class SystemInfo
    {
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => EngineStandIn.GraphicsDeviceType;

        public static string graphicsDeviceName => graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ? "Null Device" : graphicsDeviceType + " stand-in";

        public static bool graphicsMultiThreaded => false;

        public static string operatingSystem => Environment.OSVersion.ToString();

        public static string deviceName => Environment.MachineName;
    }
}
