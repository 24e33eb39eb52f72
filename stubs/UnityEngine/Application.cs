// The engine's plain stand-in: Application, facts about the running game (folders inside EngineStandIn.GameFolder, platform, version) and its log and quit events.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event LogCallback logMessageReceivedThreaded;

        public static event Action quitting;

        public static string dataPath => Path.Combine(EngineStandIn.GameFolder, "valheim_Data");

        public static string persistentDataPath => Path.Combine(EngineStandIn.GameFolder, "persistent");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>
        /// A fixed string in this stub, whereas Unity reports the version of the engine that is
        /// actually running.
        /// </summary>
        public static string unityVersion => "6000.0.0f1";

        public static string version { get; set; } = "0.0.0";

        public static string identifier { get; set; } = "com.irongate.valheim";

        /// <summary>
        /// Settable in this stub, unlike Unity, where platform is read-only and reflects the build
        /// that is running.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = DetectPlatform();

        public static bool isBatchMode { get; set; }

        public static bool isPlaying => true;

        public static bool isFocused { get; set; } = true;

        public static int targetFrameRate { get; set; } = -1;

        public static bool HasQuit { get; private set; }

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored in this stub, unlike Unity, which hands it back to the system
        /// when a Windows, Mac or Linux player quits.
        /// </summary>
        public static void Quit(int exitCode)
        {
            HasQuit = true;
            EngineStandIn.Quit();
        }

        internal static void Reset()
        {
            HasQuit = false;
            isFocused = true;
            targetFrameRate = -1;
        }

        internal static void RaiseQuitting()
        {
            quitting?.Invoke();
        }

        [ThreadStatic]
        private static bool _raisingLogMessage;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            if (_raisingLogMessage)
            {
                return;
            }
            _raisingLogMessage = true;
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
                logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            }
            catch (Exception exception)
            {
                System.Console.Error.WriteLine(exception);
            }
            finally
            {
                _raisingLogMessage = false;
            }
        }

        private static RuntimePlatform DetectPlatform()
        {
            if (OperatingSystem.IsWindows())
            {
                return RuntimePlatform.WindowsPlayer;
            }
            if (OperatingSystem.IsMacOS())
            {
                return RuntimePlatform.OSXPlayer;
            }
            return RuntimePlatform.LinuxPlayer;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        PS4 = 25,
        XboxOne = 27,
        Switch = 32,
        GameCoreXboxSeries = 36,
        GameCoreXboxOne = 37,
        PS5 = 38,
        LinuxServer = 41,
        WindowsServer = 42,
        OSXServer = 43
    }

    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        High = 4
    }
}
