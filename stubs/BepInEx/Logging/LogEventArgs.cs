// The loader's plain stand-in: LogEventArgs, one log line with its level and source.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; protected set; }

        public LogLevel Level { get; protected set; }

        public ILogSource Source { get; protected set; }

        public override string ToString()
        {
            return "[" + LevelName(Level) + ":" + (Source?.SourceName ?? "") + "] " + Data;
        }

        /// <summary>
        /// Names only the most serious flag of a combined level, where BepInEx prints the whole
        /// flags value.
        /// </summary>
        private static string LevelName(LogLevel level)
        {
            foreach (LogLevel single in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
            {
                if ((level & single) != 0)
                {
                    return single.ToString().PadRight(7);
                }
            }
            return level.ToString();
        }
    }
}
