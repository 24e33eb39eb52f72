// The loader's plain stand-in: ManualLogSource, the named log a plug-in writes to (its Logger).
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        /// <summary>
        /// Unlike BepInEx's ManualLogSource, this stub has no LogFatal or LogMessage; those levels
        /// need Log.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
            LogEvent = null;
        }
    }
}
