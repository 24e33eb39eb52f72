// A small working replacement of the modding library Jotunn: its logger, writing through Jotunn's own plug-in log.
using Jotunn.Logging;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogDebug(object data)
        {
            LogTarget.Write("Debug", data);
        }

        public static void LogInfo(object data)
        {
            LogTarget.Write("Info", data);
        }

        public static void LogWarning(object data)
        {
            LogTarget.Write("Warning", data);
        }

        public static void LogError(object data)
        {
            LogTarget.Write("Error", data);
        }
    }
}
