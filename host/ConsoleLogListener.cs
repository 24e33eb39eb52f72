// The start: ConsoleLogListener, which prints the plug-ins' log lines (not the engine's, which prints its own).
using System;
using BepInEx.Logging;

namespace Host
{
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>The log source that carries the engine's own log lines to the listeners.</summary>
        public const string UnityLogSourceName = "Unity Log";

        private readonly object _writeLock = new object();

        public LogLevel DisplayedLevels { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (eventArgs == null || (eventArgs.Level & DisplayedLevels) == 0 || eventArgs.Source?.SourceName == UnityLogSourceName)
            {
                return;
            }
            lock (_writeLock)
            {
                if ((eventArgs.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0)
                {
                    System.Console.Error.WriteLine(eventArgs.ToString());
                }
                else
                {
                    System.Console.Out.WriteLine(eventArgs.ToString());
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
