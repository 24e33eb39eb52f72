// The loader's plain stand-in: Paths, the folders of the game and of the loader under it.
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        private static string _executablePath;

        /// <summary>
        /// Sets every path from the game's executable (it need not exist): the game folder is its folder and the
        /// loader's folders lie in BepInEx under it. The host calls this before loading plug-ins.
        /// </summary>
        public static void SetExecutablePath(string executablePath)
        {
            _executablePath = Path.GetFullPath(executablePath);
        }

        public static string ExecutablePath => _executablePath ?? Path.Combine(EngineStandIn.GameFolder, "valheim.exe");

        public static string ProcessName => Path.GetFileNameWithoutExtension(ExecutablePath);

        public static string GameRootPath => Path.GetDirectoryName(ExecutablePath);

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
