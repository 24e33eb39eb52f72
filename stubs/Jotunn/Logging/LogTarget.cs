// A small working replacement of the modding library Jotunn: where its logger writes, the loader's log of Jotunn's own plug-in or the standard output before it is loaded.
using System;
using BepInEx.Logging;

namespace Jotunn.Logging
{
    public static class LogTarget
    {
        public static ManualLogSource Source => Main.Log;

        public static void Write(string level, object data)
        {
            ManualLogSource source = Source;
            if (source == null)
            {
                System.Console.WriteLine("[" + level.PadRight(7) + ":   Jotunn] " + data);
                return;
            }
            switch (level)
            {
                case "Debug":
                    source.LogDebug(data);
                    break;
                case "Warning":
                    source.LogWarning(data);
                    break;
                case "Error":
                    source.LogError(data);
                    break;
                default:
                    source.LogInfo(data);
                    break;
            }
        }
    }
}
